/*
 * Tests that build villages from shared test data, move their clocks with SyncTime or WorkShifts,
 * and check gold, stock, heroes, visitors and the event log. Save round trips are judged by
 * comparing SaveGame.Write text, so equal strings stand for equal state.
 */
using System.IO;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using Newtonsoft.Json;
using static HeroesHaveJobs.Tests.TestData;

namespace HeroesHaveJobs.Tests;

public class VillageTests
{
    [Fact]
    public void A_new_village_has_its_gold_items_buildings_armed_heroes_visitors_and_conditions()
    {
        var v = NewVillage(7);
        Assert.Equal(150, v.State.Gold);
        Assert.Equal(60, v.Count("item.ration"));
        Assert.Equal(20, v.Count("item.ore"));
        Assert.All(Data.BuildingList, b => Assert.Equal(b.StartingLevel, v.Level(b.Id)));

        Assert.Equal(Data.Rules.Village.StartingHeroes.Select(s => (s.Class, s.Profession)),
                     v.State.Heroes.Select(h => (h.Class, h.Profession)));
        Assert.All(v.State.Heroes, h =>
        {
            // Each starting hero carries a weapon matching its class, and a carried weapon is not
            // part of the stock count.
            Assert.Equal(Data.Classes[h.Class].WeaponType, v.State.Gear[h.Weapon].Type);
            Assert.Equal(0, v.Count(h.Weapon));
            Assert.Equal(HeroActivity.Idle, h.Activity);
        });

        Assert.Equal(2, v.VisitorSlots);
        Assert.Equal(new[] { 0, 1 }, v.State.Visitors.Select(x => x.Slot).OrderBy(s => s));
        Assert.All(v.State.Visitors, x => Assert.NotNull(x.Hero.Weapon));
        foreach (var node in Data.Map.Nodes.Where(n => n.IsDestination))
            Assert.All(v.ConditionsAt(node.Id), c => Assert.Contains(node.Region, c.Regions));
        // There is one conditions entry per destination node on the map.
        Assert.Equal(Data.Map.Nodes.Count(n => n.IsDestination), v.State.DungeonConditions.Count);

        // A blank name falls back to "Hearthvale", and a given name is trimmed.
        Assert.Equal("Hearthvale", Village.NewGame(Data, 7, Start, name: "  ").State.Name);
        Assert.Equal("Oakford", Village.NewGame(Data, 7, Start, name: " Oakford ").State.Name);
    }

    [Fact]
    public void A_saved_village_reads_back_the_same_and_rolls_on_as_the_original()
    {
        var v = NewVillage(3);
        // The state keeps step with the generator, so a shell may also keep the state itself.
        var kept = Village.Load(Data, JsonConvert.DeserializeObject<VillageState>(JsonConvert.SerializeObject(v.State)));
        // Both villages take the same steps, so any state left out of the JSON copy would show up
        // as different save text.
        foreach (var village in new[] { v, kept })
        {
            foreach (var h in village.State.Heroes.ToList()) village.Assign(h.Id, Data.Professions[h.Profession].Shop);
            village.SyncTime(Start + 400);
        }
        Assert.Equal(SaveGame.Write(v), SaveGame.Write(kept));

        var text = SaveGame.Write(v);
        var back = SaveGame.Read(Data, text);
        // Writing a village read back from text gives exactly the same text.
        Assert.Equal(text, SaveGame.Write(back));
        // Peek gets the name from the save text without loading a whole village.
        Assert.Equal(v.State.Name, SaveGame.Peek(text).Name);

        v.SyncTime(Start + 3000);
        back.SyncTime(Start + 3000);
        // After a further 3000 seconds of production the reloaded village is still in step with
        // the original.
        Assert.Equal(SaveGame.Write(v), SaveGame.Write(back));
    }

    [Theory]
    [InlineData("{ \"Version\": 7, ", "damaged")]
    [InlineData("", "empty")]
    [InlineData("null", "empty")]
    [InlineData("{ \"Version\": 8, \"Rng\": [1, 2, 3, 4] }", "newer")]
    [InlineData("{ \"Version\": 6, \"Rng\": [1, 2, 3, 4] }", "earlier")]
    public void A_bad_save_is_refused(string text, string why)
    {
        // Each broken save gives an InvalidDataException naming its reason: cut-off JSON is
        // "damaged", empty text or "null" is "empty", and version 8 or 6 is "newer" or "earlier",
        // which makes 7 the accepted version.
        var error = Assert.Throws<InvalidDataException>(() => SaveGame.Read(Data, text));
        Assert.Contains(why, error.Message);
    }

    [Fact]
    public void Time_runs_shop_ticks_eats_rations_and_collects_taxes()
    {
        var v = NewVillage();
        // Six shop ticks of 45 seconds each.
        v.SyncTime(Start + 6 * 45);
        Assert.Equal(60 - 3, v.Count("item.ration"));           // five heroes eat 0.1 a tick each
        Assert.Equal(150 + 10, v.State.Gold);                     // (0.4 * hall 1 + 0.25 * 5 heroes) * 6 ticks
        Assert.Equal(0, v.State.TaxTicks);

        // Far behind, the clock catches up at most 480 ticks.
        v.SyncTime(Start + 6 * 45 + 1000 * 45);
        Assert.Equal(Start + 6 * 45 + 480 * 45, v.State.LastShopTick);
    }

    [Fact]
    public void Working_shops_gather_and_craft_and_say_what_they_made()
    {
        var v = NewVillage();
        // Each hero is sent to the shop of its own profession, and every assignment must succeed.
        foreach (var h in v.State.Heroes.ToList()) Assert.True(v.Assign(h.Id, Data.Professions[h.Profession].Shop).Ok);
        var events = new System.Collections.Generic.List<VillageEvent>();
        v.EventRaised += events.Add;
        var gearBefore = v.GearStored;

        // One tick of work, with each event raised during the sync collected.
        v.SyncTime(Start + 45);
        Assert.Equal(5, events.Count(e => e.Kind == VillageEventKind.ShopProduced));
        // The stock here is the start plus the farm's output alone, so within this one tick no
        // whole ration is taken away.
        Assert.Equal(60 + events.Single(e => e.Definition == "building.farm").Items.Single().Quantity, v.Count("item.ration"));
        // The forge's one item goes into the gear store.
        Assert.Equal(gearBefore + 1, v.GearStored);
        var forge = events.Single(e => e.Definition == "building.forge");
        Assert.Matches(@"^Forge made 1 \w+ from \d+ Iron Ore\.$", forge.Text);
        // The ore spent is read from the text: for "Forge made 1 Sword from 3 Iron Ore." the part
        // after " from " begins with 3.
        var ore = int.Parse(forge.Text.Split(" from ")[1].Split(' ')[0]);
        var mined = events.Single(e => e.Definition == "building.mine").Items.Single().Quantity;
        // Ore ends as the 20 at start, plus what the mine dug, minus what the forge used.
        Assert.Equal(20 + mined - ore, v.Count("item.ore"));
        var lab = events.Single(e => e.Definition == "building.alchemy_lab");
        var made = lab.Items.Single();
        var option = Data.Professions["profession.alchemist"].Production.Items.Single(o => o.Item == made.Item);
        var herbs = events.Single(e => e.Definition == "building.herb_garden").Items.Single().Quantity;
        // Herbs start at 10 here; the garden's harvest is added and the cost of whichever option
        // the lab made is taken off.
        Assert.Equal(10 + herbs - option.Cost, v.Count("item.herb"));

        // Without its input a crafter stops and says so.
        v.RemoveItem("item.ore", v.Count("item.ore"));
        // The miner is set idle directly so that no new ore arrives on the next tick.
        HeroOf(v, "profession.miner").Activity = HeroActivity.Idle;
        events.Clear();
        v.SyncTime(Start + 90);
        Assert.Equal("Forge made nothing. Ran out of Iron Ore.", events.Single(e => e.Definition == "building.forge").Text);

        // A full storehouse stops the forge before its ore.
        v.AddItem("item.ore", 50);
        while (!v.StorageFull) Stored(v, "item_type.sword", 1);
        events.Clear();
        v.SyncTime(Start + 135);
        Assert.Equal("Forge made nothing. Storehouse is full.", events.Single(e => e.Definition == "building.forge").Text);
        // The ore is untouched, because the full-storage check comes before any input is used.
        Assert.Equal(50, v.Count("item.ore"));
    }

    [Fact]
    public void Work_shifts_produce_and_eat_without_the_clock_or_taxes()
    {
        var v = NewVillage();
        var farmer = HeroOf(v, "profession.farmer");
        farmer.Traits.Clear();
        // With its traits cleared, the farmer makes the base amount of 2 rations per shift.
        Assert.True(v.Assign(farmer.Id, "building.farm").Ok);
        v.WorkShifts(4);
        // Four shifts give 8 rations, while five heroes eating 0.1 each per shift for 4 shifts use
        // 2.
        Assert.Equal(60 + 4 * 2 - 2, v.Count("item.ration"));
        Assert.Equal(150, v.State.Gold);
        // Shifts leave the clock at Start.
        Assert.Equal(Start, v.Now);
        Assert.Equal("Farm made 8 Rations.", v.State.Log.Last().Text);
    }

    [Fact]
    public void Assigning_a_worker_swaps_the_weapon_for_the_best_stored_tool_and_unassigning_swaps_back()
    {
        var v = NewVillage();
        var miner = HeroOf(v, "profession.miner");
        var weapon = miner.Weapon;
        Stored(v, "item_type.pickaxe", 1);
        // Pickaxes stored with 1, 4 and 2; the one with 4 must be chosen even though it is not the
        // last stored.
        var best = Stored(v, "item_type.pickaxe", 4);
        Stored(v, "item_type.pickaxe", 2);

        Assert.True(v.Assign(miner.Id, "building.mine").Ok);
        Assert.Equal(HeroActivity.Working, miner.Activity);
        Assert.Equal("building.mine", miner.Building);
        Assert.Equal(best, miner.Tool);
        Assert.Null(miner.Weapon);
        // The weapon taken off the miner goes back into stock.
        Assert.Equal(1, v.Count(weapon));
        Assert.Single(v.Workers("building.mine"));

        Assert.True(v.Unassign(miner.Id).Ok);
        Assert.Equal(HeroActivity.Idle, miner.Activity);
        Assert.Null(miner.Building);
        Assert.Equal(weapon, miner.Weapon);
        Assert.Null(miner.Tool);
        // A second unassign is refused because the hero no longer works anywhere.
        Assert.Equal("Not working anywhere.", v.Unassign(miner.Id).Error);
    }

    [Fact]
    public void Assigning_is_refused_off_a_shop_off_the_profession_when_full_away_or_hurt()
    {
        var v = NewVillage();
        var miner = HeroOf(v, "profession.miner");
        Assert.Equal("Nobody works there.", v.CanAssign(miner.Id, "building.castle").Error);
        Assert.Equal("Only a Farmer can work at the Farm.", v.CanAssign(miner.Id, "building.farm").Error);
        Assert.Equal("Unknown hero.", v.CanAssign(999, "building.mine").Error);

        var second = v.CreateHero("class.rogue", "profession.miner");
        // The test adds the new hero to the roster itself before trying to assign it.
        v.State.Heroes.Add(second);
        Assert.True(v.Assign(miner.Id, "building.mine").Ok);
        Assert.Equal(miner.Name + " already works here.", v.CanAssign(miner.Id, "building.mine").Error);
        // At its starting level the mine has a single Miner place, and the first miner has taken
        // it.
        Assert.Equal("Every Miner place at the Mine is taken. Upgrade it for more.", v.CanAssign(second.Id, "building.mine").Error);

        // Each non-idle activity gives its own refusal; the wound check is made with the hero back
        // to Idle.
        second.Activity = HeroActivity.Adventure;
        Assert.EndsWith("is away.", v.CanAssign(second.Id, "building.mine").Error);
        second.Activity = HeroActivity.Resting;
        Assert.EndsWith("is in the Infirmary.", v.CanAssign(second.Id, "building.mine").Error);
        second.Activity = HeroActivity.Idle;
        second.Wounded = true;
        Assert.EndsWith("is wounded and waiting for a bed.", v.CanAssign(second.Id, "building.mine").Error);
    }

    [Fact]
    public void Visitors_are_replaced_when_their_slot_refreshes()
    {
        var v = NewVillage();
        var before = v.State.Visitors.Select(x => x.Hero.Id).ToList();
        v.SyncTime(Start + 100);
        // After 100 seconds no visitor slot has run out yet.
        Assert.Equal(before, v.State.Visitors.Select(x => x.Hero.Id));      // the shortest stay is 120 s

        v.SyncTime(Start + 301);
        Assert.Equal(2, v.State.Visitors.Count);
        Assert.Empty(v.State.Visitors.Select(x => x.Hero.Id).Intersect(before));
        // Both refreshed slots start new stays with between 1 and 300 seconds left.
        Assert.All(Enumerable.Range(0, 2), slot => Assert.InRange(v.VisitorSlotSecondsLeft(slot), 1, 300));
    }

    [Fact]
    public void Recruiting_costs_gold_by_strength_and_is_refused_when_gone_full_or_poor()
    {
        var v = NewVillage();
        var visitor = v.State.Visitors[0].Hero;
        visitor.PowerMult = 1;
        visitor.Traits.Clear();
        // With PowerMult 1 and no traits the cost is 55.
        Assert.Equal(30 + 5 * 5, v.RecruitCost(visitor));
        visitor.PowerMult = 1.2;
        Assert.Equal(87, v.RecruitCost(visitor));                          // 55 * 1.2^2.5

        v.State.Gold = 86;
        // 86 gold is one short of the 87 cost.
        Assert.Equal("Not enough gold.", v.Recruit(visitor.Id).Error);
        v.State.Gold = 100;
        Assert.True(v.Recruit(visitor.Id).Ok);
        // 100 minus 87 leaves 13.
        Assert.Equal(13, v.State.Gold);
        Assert.Contains(visitor, v.State.Heroes);
        Assert.DoesNotContain(v.State.Visitors, x => x.Hero == visitor);
        Assert.Equal(VillageEventKind.HeroRecruited, v.State.Log.Last().Kind);

        Assert.Equal("That visitor is gone.", v.Recruit(visitor.Id).Error);
        // With the recruit added, the roster is at the starting Castle's limit, so the next
        // visitor is refused.
        Assert.Equal("No room. Upgrade the Castle.", v.Recruit(v.State.Visitors[0].Hero.Id).Error);

        // The first heroes past a party come free.
        v.State.Heroes.RemoveRange(0, 3);
        // With three heroes removed the roster is small enough that the next recruit costs
        // nothing.
        Assert.Equal(0, v.RecruitCost(v.State.Visitors[0].Hero));
    }
}
