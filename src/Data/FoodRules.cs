/*
 * Food settings, filling the Food section of Rules.
 */
namespace HeroesHaveJobs.Core.Data
{
    public sealed class FoodRules
    {
        public string Item;
        public double RationsPerHeroPerShopTick;
    }
}
