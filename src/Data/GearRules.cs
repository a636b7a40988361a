/*
 * Gear tuning values: item budget base and per-level growth, level caps and spreads, rarity
 * weights and power, and crafting, binding and selling rates, several with defaults kept when the
 * data omits them.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class GearRarity
    {
        public string Rarity;
        public double Weight;
        public double Power;

        /// <summary>
        /// Stays 1.0 when a rarity gives no sell factor.
        /// </summary>
        public double Sell = 1.0;
    }

    /// <summary>The shape of the gear stream.</summary>
    public sealed class GearRules
    {
        public double BudgetBase;
        public double BudgetPerLevel;
        public int MaxItemLevel;

        public int CraftLevelSpread;

        public int LootLevelSpread;
        public double BindCostPerValue = 1.0;
        public List<GearRarity> Rarities = new List<GearRarity>();
        public double CraftCostBase = 2.0;
        public double CraftCostPerLevel = 1.0;
        public double SellPerLevel = 0.25;

        public int LootLevelHeroic = 2;
        public int LootLevelMythic = 4;
    }
}
