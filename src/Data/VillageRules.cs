/*
 * Village rules read from JSON: starting heroes and items, plus shop tick, tax and infirmary
 * timings, whose defaults here apply when the data leaves them out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class VillageRules
    {
        public List<StartingHero> StartingHeroes;
        public List<ItemStack> StartingItems;

        public int ShopTickSeconds = 45;
        public int ShopTickCatchUpTicks = 480;
        public double GatherBonusPerShopLevel = 0.15;

        public int TaxEveryTicks = 6;
        public double TaxPerTownHallLevel = 0.4;
        public double TaxPerHero = 0.25;

        public int InfirmaryHealSeconds = 120;
    }
}
