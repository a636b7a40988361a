// One short run of the library as a game's shell drives it: load the data, start a village, put
// the heroes to work, send a party out, bring it home, then save the village and read it back.
// Run it from the repository root: dotnet run --project example [data folder]
using System;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;

var data = GameData.Load(new DirectoryDataSource(args.Length > 0 ? args[0] : "data"));
const long start = 1_000_000;
var now = start;
var village = Village.NewGame(data, seed: 42, now: now);
village.EventRaised += e => Console.WriteLine($"[{e.Time - start,5}s] {e.Text}");

Console.WriteLine($"{village.State.Name}: {village.State.Gold} gold, {village.State.Visitors.Count} visitors at the Inn.");
foreach (var hero in village.State.Heroes)
{
    var shop = data.Professions[hero.Profession].Shop;
    Console.WriteLine($"{hero.Name}, {data.Classes[hero.Class].Name}, to the {data.Buildings[shop].Name}: {village.Assign(hero.Id, shop)}");
}

now += 3 * data.Rules.Village.ShopTickSeconds;
village.SyncTime(now);

var party = village.State.Heroes.TakeLast(data.Rules.Expedition.PartySize).Select(h => h.Id).ToList();
foreach (var id in party) village.Unassign(id);
Console.WriteLine($"Expedition to Wolf Meadow: {village.StartExpedition(party, "node.meadow", ExpeditionDifficulty.Normal)}");
var run = village.State.ExpeditionRuns.Last();
while (run.Report == null)
{
    now += data.Rules.Village.ShopTickSeconds;
    village.SyncTime(now);
}
Console.WriteLine($"Outcome: {run.Report.Outcome}, {run.Report.Gold} gold, {run.Report.Reputation} reputation, {run.Report.Loot.Count} loot.");

var loaded = SaveGame.Read(data, SaveGame.Write(village));
Console.WriteLine($"Reloaded {loaded.State.Name}: {loaded.State.Gold} gold, {loaded.State.Reputation} reputation, "
                  + $"{loaded.State.Heroes.Count} heroes, {loaded.State.Expeditions} expedition, "
                  + string.Join(", ", loaded.State.Inventory.Where(kv => !loaded.IsGear(kv.Key)).Select(kv => $"{kv.Value} {loaded.Item(kv.Key).Name}"))
                  + $", {loaded.GearStored} pieces of gear.");
