/*
 * Describes buildings as data read through Newtonsoft.Json. Each BuildingDef holds a list of
 * BuildingLevel entries, and each level carries its requirements, its cost and integer effects
 * keyed by the BuildingEffects constants. Callers look up a level with At and read a number from
 * it with Effect. They check staffing with AllowsProfession, which walks AllProfessions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Data
{
    public enum BuildingCategory
    {
        TownHall,
        Housing,
        Inn,
        Visitors,
        Graveyard,
        Shop,
        Storage
    }

    /// <summary>Effect keys are read by gameplay code.</summary>
    public static class BuildingEffects
    {
        public const string Workers = "workers";
        public const string PopulationCap = "populationCap";
        public const string InnBeds = "innBeds";
        public const string PotionsPerHeal = "potionsPerHeal";
        public const string VisitorSlots = "visitorSlots";
        public const string StoreCapacity = "storeCapacity";
    }

    public sealed class BuildingRequirement
    {
        public string Building;
        public int Level;
    }

    public sealed class Cost
    {
        public int Gold;
        public int Reputation;
        public List<ItemStack> Items = new List<ItemStack>();
    }

    public sealed class BuildingLevel
    {
        public int Level;
        public List<BuildingRequirement> Requires = new List<BuildingRequirement>();
        public Cost Cost;
        public Dictionary<string, int> Effects = new Dictionary<string, int>();

        /// <summary>
        /// Returns 0 both when Effects is null and when the key is absent, so a missing effect
        /// reads the same as a zero one.
        /// </summary>
        public int Effect(string key)
        {
            int value;
            return Effects != null && Effects.TryGetValue(key, out value) ? value : 0;
        }
    }

    public sealed class BuildingDef
    {
        public string Id;
        public string Name;
        public string Description;

        public string Profession;
        public string Icon;
        [JsonProperty("sprite")]
        public string Sprite;
        public BuildingCategory Category;
        public int StartingLevel;
        public List<BuildingLevel> Levels;

        public int MaxLevel { get { return Levels.Count; } }

        /// <summary>
        /// Yields Profession first, then each non-empty extra that differs from it. An extra listed
        /// twice is yielded twice, and a null extra list yields only Profession; for example,
        /// Profession "smith" with extras ["smith", "miner"] gives "smith" then "miner".
        /// </summary>
        public IEnumerable<string> AllProfessions
        {
            get
            {
                if (!string.IsNullOrEmpty(Profession)) { yield return Profession; }
                if (ExtraProfessions == null) { yield break; }
                foreach (string extra in ExtraProfessions)
                {
                    if (!string.IsNullOrEmpty(extra) && extra != Profession) { yield return extra; }
                }
            }
        }

        /// <summary>
        /// Extra professions a shop admits (data/buildings.json
        /// "extra-professions").
        /// </summary>
        [JsonProperty("extra-professions")]
        public List<string> ExtraProfessions = new List<string>();

        /// <summary>
        /// A linear scan over AllProfessions. A null or empty id never matches, because empty
        /// entries are never yielded.
        /// </summary>
        public bool AllowsProfession(string professionId)
        {
            foreach (string admitted in AllProfessions)
            {
                if (admitted == professionId) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Level n maps to index n-1, and levels above the top clamp to the last entry, so with
        /// three levels At(5) returns Levels[2]. Zero or a negative level returns null, as does a
        /// null or empty level list.
        /// </summary>
        public BuildingLevel At(int level)
        {
            if (level < 1 || Levels == null || Levels.Count == 0) { return null; }
            return Levels[Math.Min(level, Levels.Count) - 1];
        }
    }
}
