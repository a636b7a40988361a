using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;

namespace HeroesHaveJobs.Tests;

/// <summary>The shipped data/ folder, and villages started on it as a shell starts them.</summary>
internal static class TestData
{
    public const long Start = 1_000_000;

    public static readonly string DataDir = FindDataDir();
    public static readonly GameData Data = GameData.Load(new DirectoryDataSource(DataDir));

    private static string FindDataDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var data = Path.Combine(dir.FullName, "data");
            if (File.Exists(Path.Combine(data, "rules.json"))) return data;
        }
        throw new DirectoryNotFoundException("No data folder above " + AppContext.BaseDirectory);
    }

    public static Village NewVillage(ulong seed = 1) => Village.NewGame(Data, seed, Start);

    public static Hero HeroOf(Village v, string profession) => v.State.Heroes.First(h => h.Profession == profession);

    /// <summary>A piece of gear rolled and put in storage.</summary>
    public static string Stored(Village v, string type, int level, string rarity = "rarity.common")
    {
        var id = v.RollGear(type, level, rarity);
        v.AddItem(id, 1);
        return id;
    }

    /// <summary>The first three heroes, plain (no traits, power multiplier 1) and holding epic
    /// top-level weapons, so that every site falls to them.</summary>
    public static List<int> StrongParty(Village v)
    {
        var party = v.State.Heroes.Take(Data.Rules.Expedition.PartySize).ToList();
        foreach (var h in party)
        {
            h.Traits.Clear();
            h.PowerMult = 1;
            Assert.True(v.EquipWeapon(h.Id, Stored(v, Data.Classes[h.Class].WeaponType, 10, "rarity.epic")).Ok);
        }
        return party.Select(h => h.Id).ToList();
    }

    /// <summary>Send the party and move the clock until it is home.</summary>
    public static ExpeditionRun Complete(Village v, List<int> party, string node)
    {
        Assert.True(v.StartExpedition(party, node, ExpeditionDifficulty.Normal).Ok);
        var run = v.State.ExpeditionRuns.Last();
        v.SyncTime(run.CompletesAt);
        Assert.NotNull(run.Report);
        return run;
    }
}
