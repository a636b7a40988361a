/*
 * Runs expeditions through a Village from start to report. It covers the checks CanStartExpedition
 * makes, what StartExpedition takes and records, how SyncTime brings a party home with a report,
 * recall, dungeon conditions on party power, and the endgame that feeds prestige into a new game.
 * Most tests use the first three heroes. Tests that must win use TestData.StrongParty, which
 * clears traits and arms each hero with epic top-level weapons, and TestData.Complete, which
 * starts a Normal run and syncs the clock to its CompletesAt. Times are counted from
 * TestData.Start.
 */
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using static HeroesHaveJobs.Tests.TestData;

namespace HeroesHaveJobs.Tests;

public class ExpeditionTests
{
    /// <summary>
    /// The rules ask for a party of 3, so the first three heroes make a valid party.
    /// </summary>
    private static List<int> FirstThree(Village v) => v.State.Heroes.Take(3).Select(h => h.Id).ToList();

    [Fact]
    public void Starting_an_expedition_takes_its_costs_and_the_party_leaves()
    {
        var v = NewVillage();
        var party = FirstThree(v);
        // Every site on the map except the village and the final dungeon's node accepts a fresh
        // party at Normal.
        foreach (var site in Data.Map.Nodes.Where(n => n.Type != NodeType.Village && n.Dungeon != v.FinalDungeon))
            Assert.True(v.CanStartExpedition(party, site.Id, ExpeditionDifficulty.Normal).Ok, site.Id);

        // The goblin cave at Normal for three heroes costs 8 rations and 9 gold, which the asserts
        // below subtract from the starting 60 and 150.
        Assert.Equal((8, 9), v.ExpeditionCost("node.goblin_cave", ExpeditionDifficulty.Normal, 3));
        // The conditions are copied before leaving because the run takes them over and the node's
        // entry is removed.
        var conditions = v.State.DungeonConditions["node.goblin_cave"].ToList();
        Assert.True(v.StartExpedition(party, "node.goblin_cave", ExpeditionDifficulty.Normal).Ok);

        Assert.Equal(150 - 9, v.State.Gold);
        Assert.Equal(60 - 8, v.Count("item.ration"));
        Assert.All(party, id => Assert.Equal(HeroActivity.Adventure, v.FindHero(id).Activity));
        var run = v.State.ExpeditionRuns.Single();
        Assert.Equal("node.goblin_cave", run.Node);
        Assert.Equal(Start + 360, run.CompletesAt);                   // 2 steps out and back, 180 s at the site
        Assert.Equal(conditions, run.Conditions);
        Assert.False(v.State.DungeonConditions.ContainsKey("node.goblin_cave"));
        // Expeditions counts started runs, and the departure is the newest log entry.
        Assert.Equal(1, v.State.Expeditions);
        Assert.Equal(VillageEventKind.ExpeditionDeparted, v.State.Log.Last().Kind);
        // A second party bound for the same place is refused while the first is still out.
        Assert.Equal("A party is already bound for that place.",
                     v.CanStartExpedition(party, "node.goblin_cave", ExpeditionDifficulty.Normal).Error);
    }

    [Fact]
    public void An_expedition_is_refused_for_its_party_site_purse_larder_and_potion()
    {
        var v = NewVillage();
        var party = FirstThree(v);
        var meadow = "node.meadow";
        // Check defaults to the meadow and the three-hero party, so each refusal below changes one
        // thing at a time.
        Result Check(string node = "node.meadow", string potion = null, List<int> heroes = null) =>
            v.CanStartExpedition(heroes ?? party, node, ExpeditionDifficulty.Normal, potion);

        // Party size is checked first, then duplicates: a repeated hero is refused even though the
        // list has three entries.
        Assert.Equal("Take a party of 3.", Check(heroes: party.Take(2).ToList()).Error);
        Assert.Equal("A hero cannot fill two places.", Check(heroes: new List<int> { party[0], party[0], party[1] }).Error);
        var miner = v.FindHero(party[0]);
        // A working hero is not free; the hero is then unassigned and unwounded again so that
        // later checks see a valid party.
        v.Assign(miner.Id, "building.mine");
        Assert.Equal(miner.Name + " is not free.", Check().Error);
        v.Unassign(miner.Id);
        miner.Wounded = true;
        Assert.EndsWith("is wounded — waiting for an Infirmary bed.", Check().Error);
        miner.Wounded = false;

        Assert.Equal("Unknown place.", Check("node.nowhere").Error);
        Assert.Equal("Nothing to do here.", Check("node.village").Error);
        Assert.Equal("Locked. Complete Bandit Fort first.", Check("node.dragon_lair").Error);
        // A cooldown ending one second after now still blocks the site.
        v.State.SiteCooldowns[meadow] = v.Now + 1;
        Assert.Equal("That place needs time to recover.", Check().Error);
        v.State.SiteCooldowns.Clear();

        // A healing potion belongs to the Infirmary, and swift brew is not in the starting
        // storage.
        Assert.Equal("That potion is for the Infirmary.", Check(potion: "item.healing_potion").Error);
        Assert.Equal("No such potion in storage.", Check(potion: "item.swift_brew").Error);

        var (rations, gold) = v.ExpeditionCost(meadow, ExpeditionDifficulty.Normal, 3);
        // One gold short fails, while exactly the cost passes, as the final Check shows.
        v.State.Gold = gold - 1;
        Assert.Equal("Not enough gold.", Check().Error);
        v.State.Gold = gold;
        // This leaves rations - 1 in storage, one short of the cost; adding one back makes the
        // check pass.
        v.RemoveItem("item.ration", v.Count("item.ration") - rations + 1);
        Assert.Equal("Not enough rations.", Check().Error);
        v.AddItem("item.ration", 1);
        Assert.True(Check().Ok);
    }

    [Fact]
    public void A_party_comes_home_with_its_outcome_loot_gold_reputation_and_a_cleared_dungeon()
    {
        var v = NewVillage();
        var party = StrongParty(v);
        var events = new List<VillageEvent>();
        // EventRaised is subscribed before the run, so the cleared and returned events are caught
        // as they are raised.
        v.EventRaised += events.Add;

        var run = Complete(v, party, "node.goblin_cave");
        var report = run.Report;
        Assert.Equal(ExpeditionOutcome.Triumph, report.Outcome);
        Assert.True(report.Gold > 0);
        Assert.Equal(150 - 9 + report.Gold + 10, v.State.Gold);               // and one tax collection
        Assert.Equal(32, report.Reputation);                                  // 54 power * 0.5 * 1.2
        Assert.Equal(32, v.State.Reputation);
        // Each loot item ends up either in storage or as some hero's weapon.
        Assert.All(report.Loot, l => Assert.True(v.Count(l.Item) >= 1 || v.State.Heroes.Any(h => h.Weapon == l.Item)));
        Assert.Contains("dungeon.goblin_cave", v.State.Cleared);
        // The party is idle again once it is home.
        Assert.All(party, id => Assert.Equal(HeroActivity.Idle, v.FindHero(id).Activity));
        // The site's cooldown runs 480 seconds past the return, not past the departure.
        Assert.Equal(run.CompletesAt + 480, v.State.SiteCooldowns["node.goblin_cave"]);
        Assert.Contains(events, e => e.Kind == VillageEventKind.DungeonCleared && e.Text == "Goblin Cave is cleared.");
        Assert.Contains(events, e => e.Kind == VillageEventKind.ExpeditionReturned
                                     && e.Text.StartsWith("The party returned from Goblin Cave in triumph."));

        // Acknowledging removes the run from the village, so a second acknowledgement has nothing
        // to clear.
        Assert.True(v.AcknowledgeExpedition(run.Id).Ok);
        Assert.Null(v.FindExpedition(run.Id));
        Assert.Equal("No report to clear.", v.AcknowledgeExpedition(run.Id).Error);
    }

    [Fact]
    public void A_recalled_party_turns_home_early_and_brings_nothing()
    {
        var v = NewVillage();
        var party = StrongParty(v);
        Assert.True(v.StartExpedition(party, "node.bandit_fort", ExpeditionDifficulty.Normal).Ok);
        var run = v.State.ExpeditionRuns.Single();
        // A run that is still out has no report, so it cannot be acknowledged.
        Assert.Equal("No report to clear.", v.AcknowledgeExpedition(run.Id).Error);

        v.SyncTime(Start + 100);                                  // a third of the way out
        Assert.True(v.RecallExpedition(run.Id).Ok);
        Assert.Equal(Start + 100 + 79, run.CompletesAt);          // back over the road walked so far
        // TryExpeditionMapSpot reports a recalled run's phase as Returning.
        Assert.True(v.TryExpeditionMapSpot(run, out var phase, out _, out _));
        Assert.Equal(ExpeditionPhase.Returning, phase);
        // A run already heading home cannot be recalled a second time.
        Assert.Equal("They are already coming home.", v.RecallExpedition(run.Id).Error);

        // Syncing to the new CompletesAt produces a Fled report with no loot and leaves the fort
        // uncleared.
        v.SyncTime(run.CompletesAt);
        Assert.Equal(ExpeditionOutcome.Fled, run.Report.Outcome);
        Assert.Empty(run.Report.Loot);
        Assert.DoesNotContain("dungeon.bandit_fort", v.State.Cleared);
        Assert.StartsWith("The party cut the trip to Bandit Fort short", run.Report.Narrative);
        // Once the party is home the run is no longer out, so recall is refused.
        Assert.Equal("That party is not out.", v.RecallExpedition(run.Id).Error);
    }

    [Theory]
    [InlineData(new[] { "condition.blessed_ground" }, null, 1.1)]
    [InlineData(new[] { "condition.warding_runes" }, null, 0.9)]                  // one mage in three
    [InlineData(new[] { "condition.thick_fog", "condition.blessed_ground" }, null, 1.0)]
    [InlineData(new[] { "condition.thick_fog", "condition.blessed_ground" }, "item.ward_brew", 1.1)]
    [InlineData(new[] { "condition.fair_winds", "condition.fair_winds" }, null, 1.25)]
    [InlineData(new[] { "condition.thick_fog", "condition.thick_fog", "condition.thick_fog" }, null, 0.8)]
    public void Dungeon_conditions_change_party_power_within_the_clamp(string[] conditions, string potion, double factor)
    {
        var v = NewVillage();
        var party = v.State.Heroes.Take(3).ToList();
        // The factors in the InlineData assume this class order, which seed 1 produces.
        Assert.Equal(new[] { "class.warrior", "class.mage", "class.rogue" }, party.Select(h => h.Class));
        // Conditions are set directly on the state for the fort, replacing whatever the new game
        // rolled there.
        v.State.DungeonConditions["node.bandit_fort"] = conditions.ToList();
        var plain = Power.PartyCombatPower(Data, v.State, party);
        var breakdown = new List<Village.ConditionEffect>();

        // The expected power is the plain party power times the row's factor; three fogs give 0.8
        // and two fair winds 1.25, the ends of the clamp.
        Assert.Equal(plain * factor, v.ExpeditionPartyPower("node.bandit_fort", party, breakdown, potion), 9);
        // The ward brew row expects one fewer entry and a factor of 1.1, the same as blessed
        // ground alone, so the brew takes out the fog's effect.
        Assert.Equal(conditions.Length - (potion == null ? 0 : 1), breakdown.Count);
        // A bonus condition always shows a positive value, and a penalty shows a value that is not
        // positive.
        Assert.All(breakdown, e => Assert.Equal(e.Condition.IsBonus, e.Value > 0));
    }

    [Fact]
    public void The_endgame_chain_unlocks_finishes_the_game_and_pays_prestige_into_the_next()
    {
        var v = NewVillage();
        var party = StrongParty(v);
        // The lair's recommended power at Normal is 81 * 1.2 = 97.2.
        Assert.Equal(81 * 1.2, v.RecommendedPower("node.dragon_lair", ExpeditionDifficulty.Normal), 9);
        Assert.Equal("The final boss still lives.", v.CanStartOver().Error);

        Assert.Equal(ExpeditionOutcome.Triumph, Complete(v, party, "node.bandit_fort").Report.Outcome);
        // After the fort falls the lair opens, but only at Normal; Heroic is refused.
        Assert.Equal("This lair has only one way in.",
                     v.CanStartExpedition(party, "node.dragon_lair", ExpeditionDifficulty.Heroic).Error);
        Assert.Equal(ExpeditionOutcome.Triumph, Complete(v, party, "node.dragon_lair").Report.Outcome);

        Assert.True(v.State.Finished);
        // FinishedAfter is 2, the number of expeditions started in this game.
        Assert.Equal(2, v.State.FinishedAfter);
        Assert.Contains(v.State.Log, e => e.Kind == VillageEventKind.GameFinished);
        Assert.True(v.CanStartOver().Ok);

        Assert.Equal(new[] { 20, 10, 0, 50, 36 }, v.PrestigeScore().Select(l => l.Points));   // 2 bosses, 5 heroes, par 20 - 2
        var next = v.NextPrestige();
        // The five lines above sum to 116; the next prestige is expected at level 1 with 116 - 50
        // = 66 xp, one run and a best of 2 expeditions.
        Assert.Equal((1, 116 - 50, 1, 2), (next.Level, next.Xp, next.Runs, next.BestExpeditions));

        // A new game given the prestige record starts with its bonuses applied.
        var again = Village.NewGame(Data, 9, Start, next);
        Assert.Equal(11, again.TaxPerCollection());                                            // 9.9 * 1.1
        var farmer = HeroOf(again, "profession.farmer");
        farmer.Traits.Clear();
        // With traits cleared, the farmer's output per shift in the prestige game is 2.2.
        Assert.Equal(2.2, again.PerShift(farmer), 9);
    }
}
