/*
 * A dungeon entry with its tier, its level range and a boss flag.
 */
namespace HeroesHaveJobs.Core.Data
{
    public sealed class DungeonDef
    {
        public string Id;
        public string Name;
        public string Description;
        public int Tier;
        public IntRange Level;
        public bool Boss;
    }
}
