/*
 * Describes expeditions. ExpeditionRun is the saved in-flight state with its party, difficulty and
 * timing. When the run lands it carries an ExpeditionReport with loot, gold, reputation and the
 * outcome.
 */
using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    public sealed class ExpeditionMember
    {
        /// <summary>
        /// An integer id, kept alongside a copy of the name and class and per-member flags for how
        /// each fared.
        /// </summary>
        public int Hero;
        public string Name;
        public string Class;
        public bool Dead;
        public bool Wounded;
        public bool Fled;
    }

    public sealed class ExpeditionReport
    {
        /// <summary>
        /// Loot uses the same ItemStack shape that shop output uses in a VillageEvent.
        /// </summary>
        public List<ItemStack> Loot = new List<ItemStack>();
        public int Gold;
        public int Reputation;
        public List<string> Events = new List<string>();       // Named moments from the fight.
        public ExpeditionOutcome Outcome;
        public string Narrative;
        public double PartyPower;
        public double SitePower;
    }

    // A run out and possibly back: the timer's state, who's out, and what's owed when it lands.
    public sealed class ExpeditionRun
    {
        public int Id;
        public string Node;
        public List<string> Conditions = new List<string>();
        public ExpeditionDifficulty Difficulty;
        public List<ExpeditionMember> Party = new List<ExpeditionMember>();
        public long StartedAt, CompletesAt;
        public double PartyPower, SitePower;  // Stamped at departure.
        public string Potion;
        public bool Recalled;
        public ExpeditionReport Report;  // Null until the run lands.
    }
}
