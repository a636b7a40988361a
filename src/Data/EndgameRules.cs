/*
 * Endgame and prestige settings: an ordered chain of dungeon steps with a named final dungeon,
 * point awards for bosses, heroes, building levels and expeditions, a list of level costs, and
 * per-level gold and production bonuses.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class EndgameChainStep
    {
        public string Dungeon;
        public string RequiresCleared;
        public string PowerFrom;
        public bool NormalOnly;
        /// <summary>
        /// Stays 1.0, and ShowPower stays true, when the data leaves them out.
        /// </summary>
        public double PowerMult = 1.0;

        public bool ShowPower = true;
    }

    public sealed class EndgameRules
    {
        public string FinalDungeon;
        public List<EndgameChainStep> Chain = new List<EndgameChainStep>();
    }

    public sealed class PrestigePoints
    {
        public int PerBoss;
        public int FinalBoss;
        public int PerHero;
        public int PerBuildingLevel;
        public int ExpeditionPar;
        public int PerExpeditionUnderPar;
    }

    public sealed class PrestigeBonuses
    {
        public double Gold;
        public double Production;
    }

    public sealed class PrestigeRules
    {
        public PrestigePoints Points;
        public List<int> LevelCosts;
        public PrestigeBonuses PerLevel;
    }
}
