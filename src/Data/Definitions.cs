/*
 * Plain classes that Newtonsoft.Json fills from the rule and item files. Field initializers are
 * the fallback when a file leaves a field out. Expedition and Reputation therefore always exist,
 * while Food, Village, Gear, Endgame, Prestige and Power stay null unless present. Collections
 * start empty for the same reason, so code can iterate them without null checks.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class Rules
    {
        /// <summary>
        /// Created here so a rules file without an expedition section still yields every default in
        /// ExpeditionRules.
        /// </summary>
        public ExpeditionRules Expedition = new ExpeditionRules();
        public FoodRules Food;
        public VillageRules Village;
        public ReputationRules Reputation = new ReputationRules();
        public GearRules Gear;
        public EndgameRules Endgame;
        public PrestigeRules Prestige;
        public PowerRules Power;
    }

    public sealed class ReputationRules
    {
        public double PerDungeonPower = 1.0;
    }

    // Raw power -> multiplier, as configured.
    public sealed class PowerMultBand
    {
        /// <summary>
        /// A band that omits fields gets weight 1 and a range of exactly 1.
        /// </summary>
        public double Weight = 1.0;
        public double Min = 1.0;
        public double Max = 1.0;
    }

    public sealed class PowerRules
    {
        public double BaseCombat;
        public double BaseProductionRate;
        public double TraitMultMin;
        public double TraitMultMax;
        public List<PowerMultBand> PowerMultBands = new List<PowerMultBand>();
    }

    public sealed class ExpeditionRules
    {
        public int PartySize;
        public int MaxEventsFromTraits;
        public double RecommendedRarityPower = 1.0;
        public int SecondsPerMapStep = 45;
        public int SiteSeconds = 120;        // Time in the site.
        public int RationsPerHeroBase = 1;
        public double RationsPerHeroPerMapStep = 0.75;
        public double GoldPerRecommendedPower = 0.15;
        public int CooldownSeconds = 480;
        public PotionRules Potion = new PotionRules();
        /// <summary>
        /// Empty by default; each entry pairs an item id with an effect name and a value.
        /// </summary>
        public List<BrewRules> Brews = new List<BrewRules>();
        public double OutcomeLuck = 0.08;
        public double TriumphRatio = 1.25;              // Party power / effective site power.
        /// <summary>
        /// The defaults descend from TriumphRatio through HardWonRatio and PyrrhicRatio to
        /// FledRatio.
        /// </summary>
        public double HardWonRatio = 1.0;
        public double PyrrhicRatio = 0.75;
        public double FledRatio = 0.6;
        public double StartingSitePowerMult = 0.88;
        public CasualtyRules Casualty = new CasualtyRules();
    }

    public sealed class BrewRules
    {
        public string Item;
        public string Effect;
        public double Value;
    }

    public sealed class PotionRules
    {
        public string Item;
    }

    public sealed class CasualtyRules
    {
        /// <summary>
        /// Defaults for all casualty tuning, so JSON may override any single field and keep the
        /// rest.
        /// </summary>
        public double DeathLinear = 0.10, DeathQuadratic = 0.90, DeathMax = 0.60;
        public double WoundAtEven = 0.30, WoundFreeRatio = 1.5, WoundMax = 0.70, WoundMaxRatio = 0.6;
        public double FledEscape = 0.25, WipeEscape = 0.12, EarlyRegionDeathScale = 0.4;
    }

    public sealed class ClassDef
    {
        public string Id;
        public string Name;
        public string Role;
        public string Description;
        public string Gender;        // "male" or "female".
        public ClassArt Art;
        public string WeaponType;
    }

    public sealed class ClassArt
    {
        public string Portrait;
        public string Sprite;
        public string Icon;
    }

    public sealed class RarityDef
    {
        public string Id;
        public string Name;
        public string Color;
        public int Order;
    }

    public sealed class ItemDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Rarity;
        public string Icon;
        public string ItemType;
        /// <summary>
        /// Read from a snake_case name or an integer through the enum converter in GameJson.
        /// </summary>
        public ItemCategory Category;
        public int Tier;
        public int Value;
        public int ItemLevel;
    }

    public sealed class ItemStack
    {
        public string Item;
        public int Quantity;
        public string Label;
        public string Icon;

        /// <summary>
        /// The parameterless constructor lets the JSON reader create stacks. The other sets item
        /// and quantity and leaves Label and Icon null.
        /// </summary>
        public ItemStack() { }

        public ItemStack(string item, int quantity)
        {
            Item = item;
            Quantity = quantity;
        }
    }

    public sealed class TraitGenerationRules
    {
        /// <summary>
        /// These clamps have no initializer, so they are null when the traits file omits them.
        /// </summary>
        public Range PowerMultClamp;
        public Range ProductionMultClamp;
        public int MinTraits = 1;
        public int MaxTraits = 4;
        public List<double> CountWeights = new List<double>();
        public List<List<string>> Conflicts = new List<List<string>>();
    }

    public sealed class TraitDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Sign;             // blessing, curse or neutral.
        public double PowerMult;
        public double ProductionMult;
        public string Pool;             // Null is universal.
        public List<string> Conflicts = new List<string>();   // Direct conflicts beyond the groups.
        /// <summary>
        /// Values stay as whatever the JSON reader produces for an object-typed field, so callers
        /// must convert them.
        /// </summary>
        public Dictionary<string, object> Expedition = new Dictionary<string, object>();
        public Dictionary<string, string> SignOverrides = new Dictionary<string, string>();     // Per class.
        public Dictionary<string, double> PowerMultOverrides = new Dictionary<string, double>();
    }

    public sealed class TraitClassPool
    {
        /// <summary>
        /// Used as the key of TraitClassPools in GameData, so two pools for one class stop the
        /// load.
        /// </summary>
        public string ClassId;
        public List<string> Special = new List<string>();
        public List<string> Forbidden = new List<string>();
    }

    public sealed class TraitsFile
    {
        public TraitGenerationRules Generation;
        public List<TraitDef> Traits = new List<TraitDef>();
        public List<TraitClassPool> ClassPools = new List<TraitClassPool>();
    }

    /// <summary>
    /// The integer counterpart of Range.
    /// </summary>
    public sealed class IntRange
    {
        public int Min;
        public int Max;
    }
}
