using System.Collections.Generic;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Data
{
    public enum ProfessionCategory
    {
        Gather,
        Craft
    }

    /// <summary>
    /// A choice to make when a recipe comes up. See ProductionDef.Items.
    /// </summary>
    public sealed class CraftOption
    {
        public string Item;

        public int Cost;

        /// <summary>Relative likelihood.</summary>
        public double Weight;
    }

    public sealed class ProductionDef
    {
        /// <summary>The item you get.</summary>
        public string Item;

        /// <summary>The material you spend. Null for a gathering profession.</summary>
        public string Input;

        /// <summary>How many items one shift produces.</summary>
        public double PerShift;

        /// <summary>A craft may offer a choice.</summary>
        [JsonProperty("itemTypes")]
        public List<string> ItemTypes = new List<string>();

        public List<CraftOption> Items = new List<CraftOption>();
    }

    public sealed class ProfessionDef
    {
        public string Id;
        public string Name;
        public string Description;

        /// <summary>The shop building this profession works in.</summary>
        public string Shop;

        public string Icon;
        public ProfessionCategory Category;
        public ProductionDef Production;
    }
}
