/*
 * Shared constants: the gold currency id and the enums for expedition difficulty, expedition
 * outcome and item category.
 */
namespace HeroesHaveJobs.Core.Data
{
    public static class Currencies
    {
        public const string Gold = "currency.gold";
    }

    public enum ExpeditionDifficulty { Normal = 0, Heroic = 1, Mythic = 2 }

    public enum ExpeditionOutcome
    {
        Triumph,
        HardWon,
        Pyrrhic,
        Fled,

        Wipe
    }

    public enum ItemCategory
    {
        Equipment,
        Material,
        Food,
        Supply
    }
}
