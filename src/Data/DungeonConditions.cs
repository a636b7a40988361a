/*
 * Holds the dungeon-condition table. Each condition has a kind, a numeric value and optional
 * region and class lists, alongside Roll weights for none, bonus, penalty or both and a Clamp
 * range.
 */
using System.Collections.Generic;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class ConditionRollWeights
    {
        public double None;
        public double Bonus;
        public double Penalty;
        public double Both;
    }

    public sealed class DungeonConditionDef
    {
        public string Id;
        public string Name;
        public string Description;

        public string Kind;
        public double Value;
        public List<string> Regions = new List<string>();
        public List<string> Classes = new List<string>();

        /// <summary>
        /// Only the exact lowercase "bonus" counts, so any other Kind, including null, is not a
        /// bonus.
        /// </summary>
        public bool IsBonus { get { return Kind == "bonus"; } }
    }

    public sealed class DungeonConditionsFile
    {
        public Range Clamp;

        public ConditionRollWeights Roll = new ConditionRollWeights();
        public List<DungeonConditionDef> Conditions = new List<DungeonConditionDef>();
    }
}
