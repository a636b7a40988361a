/*
 * Checks GameData.Load and the lookups built on it against the shipped data folder through the
 * shared TestData.Data. It then checks the code that reads that data: Routes, Power's combat and
 * production figures, TraitRoll and SeededRandom. The two load-failure tests write a broken file
 * into a throwaway copy made by CopyData and delete that copy in a finally block, so the shared
 * data is never changed. The Power tests start a village with NewVillage and put rolled gear into
 * storage with TestData.Stored before binding or equipping it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using HeroesHaveJobs.Core.Util;
using static HeroesHaveJobs.Tests.TestData;

namespace HeroesHaveJobs.Tests;

public class DataTests
{
    [Fact]
    public void Load_indexes_every_file_by_id_and_lays_roads_both_ways()
    {
        Assert.Equal(BuildingCategory.TownHall, Data.Buildings["building.town_hall"].Category);
        Assert.Equal(ProfessionCategory.Craft, Data.Professions["profession.blacksmith"].Category);
        Assert.Equal("item_type.staff", Data.Classes["class.mage"].WeaponType);
        Assert.Equal(ItemCategory.Food, Data.Items["item.ration"].Category);
        Assert.Equal(NodeType.Village, Data.Nodes[Data.Map.StartNode].Type);
        Assert.True(Data.Dungeons["dungeon.bandit_fort"].Boss);
        Assert.Equal("class.rogue", Data.TraitClassPools["class.rogue"].ClassId);
        Assert.Equal(0.3, Data.DungeonConditions["condition.warding_runes"].Value);
        Assert.Equal(Data.BuildingList.Count, Data.Buildings.Count);

        // Roads lists each neighbour with its step count, and both directions are expected to
        // appear; an unknown node gives an empty list rather than an error.
        Assert.Contains(("node.old_mine", 2), Data.Roads("node.village"));
        Assert.Contains(("node.village", 2), Data.Roads("node.old_mine"));
        Assert.Empty(Data.Roads("node.nowhere"));
        // The drawn road runs through its path point; the vertical counts 9/16.
        var expected = Math.Sqrt(0.25 + 0.45 * 0.45) + Math.Sqrt(0.25 + 0.39375 * 0.39375);
        // RoadLength must give the same value from either end, to nine decimal places.
        Assert.Equal(expected, Data.RoadLength("node.village", "node.old_mine"), 9);
        Assert.Equal(expected, Data.RoadLength("node.old_mine", "node.village"), 9);
        // Nodes with no direct road between them get double.MaxValue, even though Routes below
        // finds a path from the village to the bandit fort.
        Assert.Equal(double.MaxValue, Data.RoadLength("node.village", "node.bandit_fort"));
    }

    [Theory]
    [InlineData("classes.json", "{ \"classes\": [ { \"id\": ")]
    [InlineData("dungeons/goblin_cave.json", "{ \"id\": \"dungeon.goblin_cave\", \"boss\": maybe }")]
    public void A_malformed_file_fails_the_load_naming_the_file(string file, string text)
    {
        // Each case works on its own copy, so a broken file cannot reach the shared Data or the
        // other case.
        var copy = CopyData();
        try
        {
            File.WriteAllText(Path.Combine(copy, file), text);
            var error = Assert.Throws<InvalidDataException>(() => GameData.Load(new DirectoryDataSource(copy)));
            // The message must begin with the path relative to the data folder, exactly as given
            // in the InlineData.
            Assert.StartsWith(file, error.Message);
        }
        finally { Directory.Delete(copy, true); }
    }

    [Fact]
    public void A_repeated_id_fails_the_load()
    {
        var copy = CopyData();
        try
        {
            // The duplicate file carries the same id as the original, so loading must throw
            // ArgumentException rather than keep one of the two.
            File.Copy(Path.Combine(copy, "dungeons/goblin_cave.json"), Path.Combine(copy, "dungeons/goblin_cave_again.json"));
            Assert.Throws<ArgumentException>(() => GameData.Load(new DirectoryDataSource(copy)));
        }
        finally { Directory.Delete(copy, true); }
    }

    private static string CopyData()
    {
        // A fresh GUID on each call keeps repeated or parallel runs from sharing a folder; the
        // caller deletes it afterwards.
        var copy = Path.Combine(Path.GetTempPath(), "hhj-data-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(DataDir, "*.json", SearchOption.AllDirectories))
        {
            // Keeping relative paths leaves subfolders such as dungeons/ in place, which the
            // malformed-file cases rely on.
            var target = Path.Combine(copy, Path.GetRelativePath(DataDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return copy;
    }

    [Fact]
    public void Routes_take_the_shortest_road_and_count_its_steps()
    {
        // Find returns the nodes after the start, never the start itself.
        Assert.Equal(new[] { "node.old_mine", "node.standing_stones", "node.bandit_fort" },
                     Routes.Find(Data, "node.village", "node.bandit_fort"));
        // TravelSteps sums the roads' step counts rather than counting hops: three roads make 5
        // here, and the village to old mine road gives the 2 seen above.
        Assert.Equal(5, Routes.TravelSteps(Data, "node.village", "node.bandit_fort"));
        Assert.Equal(new[] { "node.meadow", "node.village" }, Routes.Find(Data, "node.goblin_cave", "node.village"));
        Assert.Equal(2, Routes.TravelSteps(Data, "node.goblin_cave", "node.village"));
        // The same node gives an empty route and 0 steps; an unreachable node gives null and -1.
        Assert.Empty(Routes.Find(Data, "node.meadow", "node.meadow"));
        Assert.Equal(0, Routes.TravelSteps(Data, "node.meadow", "node.meadow"));
        Assert.Null(Routes.Find(Data, "node.village", "node.nowhere"));
        Assert.Equal(-1, Routes.TravelSteps(Data, "node.village", "node.nowhere"));
    }

    [Fact]
    public void Combat_power_adds_weapon_and_rings_then_multiplies_by_the_hero_and_the_traits()
    {
        var v = NewVillage();
        var hero = v.State.Heroes.First(h => h.Class == "class.warrior");
        hero.PowerMult = 1.2;
        hero.Traits = new List<string> { "trait.strong" };
        var weapon = v.State.Gear[hero.Weapon].Power;
        // Worked example: with PowerMult 1.2 and the strong trait's 1.1, a weapon of power P gives
        // (10 + P) * 1.2 * 1.1, so the multipliers apply to the sum, not to each part.
        Assert.Equal((10 + weapon) * 1.2 * 1.1, Power.CombatPower(Data, v.State, hero), 9);

        var ring = Stored(v, "item_type.ring", 3);
        // Gold is raised first because binding costs gold; the bound ring's power then joins the
        // sum inside the brackets.
        v.State.Gold = 1000;
        Assert.True(v.Bind(hero.Id, ring).Ok);
        Assert.Equal((10 + weapon + v.State.Gear[ring].Power) * 1.2 * 1.1, Power.CombatPower(Data, v.State, hero), 9);

        // A tool or an amulet never adds to a fight.
        Assert.Equal(0, Power.ItemCombatPower(Data, v.State, Stored(v, "item_type.pickaxe", 5)));
        Assert.Equal(0, Power.ItemCombatPower(Data, v.State, Stored(v, "item_type.amulet", 5)));

        // Traits are clamped by the generation rules (0.8 to 1.3).
        hero.Traits = new List<string> { "trait.strong", "trait.strong", "trait.reckless", "trait.reckless" };
        // Two strong and two reckless would go past the top, so the result is pinned at 1.3.
        Assert.Equal(1.3, Power.TraitMultiplier(Data, hero), 9);
        hero.Traits = new List<string> { "trait.coward", "trait.cautious", "trait.coward", "trait.cautious", "trait.coward" };
        Assert.Equal(0.8, Power.TraitMultiplier(Data, hero), 9);
    }

    [Fact]
    public void Production_rate_grows_with_a_tool_a_bound_amulet_and_diligence()
    {
        var v = NewVillage();
        var miner = HeroOf(v, "profession.miner");
        miner.Traits.Clear();
        // With traits cleared and no tool or amulet, the rate starts at 1.
        Assert.Equal(1.0, Power.ProductionRate(Data, v.State, miner), 9);

        v.State.Gold = 1000;
        var pick = Stored(v, "item_type.pickaxe", 5);
        Assert.True(v.EquipTool(miner.Id, pick).Ok);
        Assert.Equal(1.25, Power.ProductionRate(Data, v.State, miner), 9);      // 5 levels * 0.05

        Assert.True(v.Bind(miner.Id, Stored(v, "item_type.amulet", 2, "rarity.rare")).Ok);
        // A rare level 2 amulet adds 2 * 0.05 * 1.3 = 0.13 on top of the tool, giving 1.38.
        Assert.Equal(1.25 + 2 * 0.05 * 1.3, Power.ProductionRate(Data, v.State, miner), 9);

        miner.Traits.Add("trait.diligent");
        // Diligence multiplies the whole sum: 1.38 * 1.15 = 1.587.
        Assert.Equal((1.25 + 0.13) * 1.15, Power.ProductionRate(Data, v.State, miner), 9);
    }

    [Fact]
    public void Trait_rolls_keep_to_the_class_pools_and_the_conflicts()
    {
        var rogueSpecial = false;
        // 300 seeds across every class give enough rolls for the rogue-only trait to turn up at
        // least once, which the final assert requires.
        for (ulong seed = 1; seed <= 300; seed++)
        {
            foreach (var cls in Data.Classes.Keys)
            {
                var traits = TraitRoll.Roll(Data, cls, new SeededRandom(seed));
                Assert.InRange(traits.Count, 1, 2);
                Assert.Equal(traits.Count, traits.Distinct().Count());
                // Coward and brave, and reckless and cautious, are pairs that must never be rolled
                // together.
                Assert.False(traits.Contains("trait.coward") && traits.Contains("trait.brave"));
                Assert.False(traits.Contains("trait.reckless") && traits.Contains("trait.cautious"));
                // Rogues never roll brave, and cutpurse is rolled only for rogues.
                if (cls == "class.rogue")
                {
                    Assert.DoesNotContain("trait.brave", traits);
                    rogueSpecial |= traits.Contains("trait.cutpurse");
                }
                else Assert.DoesNotContain("trait.cutpurse", traits);
            }
        }
        Assert.True(rogueSpecial);
    }

    [Fact]
    public void The_same_seed_gives_the_same_rolls_and_a_restored_state_carries_on()
    {
        var a = new SeededRandom(99);
        var b = new SeededRandom(99);
        var first = Enumerable.Range(0, 20).Select(_ => a.NextDouble()).ToList();
        // Two generators built from one seed give the same sequence, and a different seed gives a
        // different one.
        Assert.Equal(first, Enumerable.Range(0, 20).Select(_ => b.NextDouble()));
        Assert.NotEqual(first, Enumerable.Range(0, 20).Select(_ => new SeededRandom(100).NextDouble()));
        // Every draw stays below 1.
        Assert.All(first, x => Assert.InRange(x, 0, 0.9999999999));

        var saved = a.State;
        var next = Enumerable.Range(0, 20).Select(_ => a.Next(1000)).ToList();
        // Assigning a saved State overrides the seed given to the constructor, so the resumed
        // generator repeats what a drew after the save.
        var resumed = new SeededRandom(1) { State = saved };
        Assert.Equal(next, Enumerable.Range(0, 20).Select(_ => resumed.Next(1000)));

        Assert.Throws<ArgumentException>(() => new SeededRandom(1) { State = new uint[4] });
        // A bound of zero throws rather than returning a value.
        Assert.Throws<ArgumentOutOfRangeException>(() => a.Next(0));
    }
}
