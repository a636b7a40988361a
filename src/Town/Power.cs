using System;
using System.Collections.Generic;
using System.Linq;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town;

/// <summary>How strong a hero is, and how fast they work.</summary>
public static class Power
{
    /// <summary>
    ///     The hero's natural strength (traits only, not gear).
    /// </summary>
    public static double TraitMultiplier(GameData data, Hero hero)
    {
        var rules = data.Rules.Power;
        if (rules == null || hero?.Traits == null || hero.Traits.Count == 0) return 1.0;
        var sum = 0.0;
        foreach (var t in hero.Traits)
            if (data.Traits.TryGetValue(t, out var td))
                if (td.PowerMultOverrides != null && td.PowerMultOverrides.TryGetValue(hero.Class, out var clsMul))
                    sum += clsMul;
                else
                    sum += td.PowerMult;
        var min = rules.TraitMultMin;
        var max = rules.TraitMultMax;
        if (data.TraitsGeneration?.PowerMultClamp != null)
        {
            min = data.TraitsGeneration.PowerMultClamp.Min;
            max = data.TraitsGeneration.PowerMultClamp.Max;
        }

        return Math.Max(min, Math.Min(max, 1.0 + sum));
    }

    /// <summary>Power added by the hero's ready weapon (0 if none).</summary>
    public static double WeaponPower(GameData data, VillageState state, Hero hero)
    {
        if (string.IsNullOrEmpty(hero.Weapon)) return 0;
        return ItemCombatPower(data, state, hero.Weapon);
    }

    /// <summary>Combat power from one item id (weapon slot); 0 for work tools/amulets.</summary>
    public static double ItemCombatPower(GameData data, VillageState state, string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return 0;
        if (state?.Gear == null || !state.Gear.TryGetValue(itemId, out var gear)) return 0;
        return GearCombatPower(data, gear);
    }

    /// <summary>Work-speed bonus from a tool item (0 if unknown or wrong category).</summary>
    public static double ToolWorkBonus(GameData data, VillageState state, string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return 0;
        if (state.Gear == null || !state.Gear.TryGetValue(itemId, out var gear)) return 0;
        if (data?.ItemTypes == null || !data.ItemTypes.TryGetValue(gear.Type, out var tool) ||
            tool.Category != "tool")
            return 0;
        return WorkBonus(data, gear, tool);
    }

    /// <summary>Team work-speed bonus from an amulet item id.</summary>
    public static double AmuletWorkBonus(GameData data, VillageState state, string itemId)
    {
        if (string.IsNullOrEmpty(itemId)) return 0;
        if (state.Gear == null || !state.Gear.TryGetValue(itemId, out var gear)) return 0;
        if (data?.ItemTypes == null || !data.ItemTypes.TryGetValue(gear.Type, out var amu) ||
            amu.Category != "amulet")
            return 0;
        return WorkBonus(data, gear, amu);
    }

    private static double WorkBonus(GameData data, Gear gear, ItemTypeDef type)
    {
        var typePow = type.Power > 0 ? type.Power : 1.0;
        var rarMul = 1.0;
        var rar = data.Rules?.Gear?.Rarities?.FirstOrDefault(r => r.Rarity == gear.Rarity);
        if (rar != null && rar.Power > 0) rarMul = rar.Power;
        return gear.Level * 0.05 * typePow * rarMul;
    }

    /// <summary>
    ///     Combat power from an inventory gear row.
    ///     Tools and amulets contribute 0 so equipping them on a hero never
    ///     changes fight power.
    /// </summary>
    public static double GearCombatPower(GameData data, Gear gear)
    {
        if (gear == null) return 0;
        if (data?.ItemTypes != null && data.ItemTypes.TryGetValue(gear.Type, out var type) &&
            (type.Category == "tool" || type.Category == "amulet"))
            return 0;
        return gear.Power;
    }

    /// <summary>A hero's combat power.</summary>
    public static double CombatPower(GameData data, VillageState state, Hero hero)
    {
        var rules = data.Rules.Power;
        var baseCombat = rules == null ? 10.0 : rules.BaseCombat;
        var mult = hero != null && hero.PowerMult > 0 ? hero.PowerMult : 1.0;
        return (baseCombat + WeaponPower(data, state, hero) + BoundPower(data, state, hero)) *
               mult * TraitMultiplier(data, hero);
    }

    /// <summary>Power from rings the hero wears.</summary>
    public static double BoundPower(GameData data, VillageState state, Hero hero)
    {
        if (hero?.Bound == null || state?.Gear == null) return 0;
        var total = 0.0;
        foreach (var id in hero.Bound)
            if (state.Gear.TryGetValue(id, out var gear) && data.ItemTypes.TryGetValue(gear.Type, out var t) &&
                t.Category == "ring")
                total += gear.Power;
        return total;
    }

    /// <summary>Work-speed contributed by amulets the hero wears.</summary>
    public static double BoundWorkBonus(GameData data, VillageState state, Hero hero)
    {
        if (hero?.Bound == null) return 0;
        return hero.Bound.Sum(id => AmuletWorkBonus(data, state, id));
    }

    /// <summary>
    ///     Chip key ("rarity.common" … "rarity.legendary") for a hero's
    ///     personal power multiplier.
    /// </summary>
    public static string PowerMultRarityId(Hero hero)
    {
        return PowerMultRarityId(hero != null && hero.PowerMult > 0 ? hero.PowerMult : 1.0);
    }

    /// <summary>
    ///     Chip key ("rarity.common" … "rarity.legendary") for a raw power
    ///     multiplier.
    /// </summary>
    public static string PowerMultRarityId(double powerMult)
    {
        var m = powerMult > 0 ? powerMult : 1.0;
        if (m < 1.05) return "rarity.common";
        if (m < 1.20) return "rarity.uncommon";
        if (m < 1.40) return "rarity.rare";
        if (m < 1.65) return "rarity.epic";
        return "rarity.legendary";
    }

    /// <summary>Combined power of a party — what a fight compares.</summary>
    public static double PartyCombatPower(GameData data, VillageState state, IEnumerable<Hero> party)
    {
        var total = 0.0;
        foreach (var hero in party) total += CombatPower(data, state, hero);
        return total;
    }

    /// <summary>Job work per real-time second.</summary>
    public static double ProductionRate(GameData data, VillageState state, Hero hero)
    {
        return (data.Rules.Power?.BaseProductionRate ?? 1.0) *
               (1 + ToolWorkBonus(data, state, hero.Tool) + BoundWorkBonus(data, state, hero)) *
               TraitProductionMultiplier(data, hero);
    }

    /// <summary>Hero's production_mult from traits (work speed, not power_mult).</summary>
    public static double TraitProductionMultiplier(GameData data, Hero hero)
    {
        if (hero?.Traits == null || hero.Traits.Count == 0 || data.Traits == null) return 1.0;
        double sum = 0;
        foreach (var tid in hero.Traits)
            if (data.Traits.TryGetValue(tid, out var td))
                sum += td.ProductionMult;
        var min = 0.7;
        var max = 1.35;
        if (data.TraitsGeneration?.ProductionMultClamp != null)
        {
            min = data.TraitsGeneration.ProductionMultClamp.Min;
            max = data.TraitsGeneration.ProductionMultClamp.Max;
        }
        return Math.Max(min, Math.Min(max, 1.0 + sum));
    }

    /// <summary>Effective trait sign for a hero class.</summary>
    public static string EffectiveSign(TraitDef trait, string classId)
    {
        if (trait.SignOverrides != null &&
            trait.SignOverrides.TryGetValue(classId, out var sign))
            return sign;
        return trait.Sign;
    }

    /// <summary>Tooltip body: first sentence of trait description only.</summary>
    public static string TraitTooltip(TraitDef trait)
    {
        if (trait == null) return "";
        var d = trait.Description;
        if (string.IsNullOrWhiteSpace(d))
            d = trait.Name;
        d = d.Trim();
        var stop = d.IndexOfAny(new[] { '.', '!', '?' });
        if (stop >= 0) d = d.Substring(0, stop + 1);
        return d;
    }
}
