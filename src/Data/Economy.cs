/*
 * Economy and visitor-generation settings read from JSON: currencies with starting amounts, a sell
 * ratio, recruitment pricing, and the weights, names and appearance options used for visitors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Data
{
    public sealed class CurrencyDef
    {
        public string Id;
        public string Name;
        public string Kind;
        public string Icon;
        public int StartingAmount;
    }

    public sealed class RecruitmentRules
    {
        public string Currency;
        public int BaseCost;
        public int CostPerHeroInVillage;

        /// <summary>
        /// Keeps 2.5 when the data leaves it out.
        /// </summary>
        public double PowerCostExponent = 2.5;
    }

    public sealed class EconomyDef
    {
        public List<CurrencyDef> Currencies;
        public double SellValueRatio;
        public RecruitmentRules Recruitment;
    }

    public sealed class VisitorArrival
    {
        /// <summary>
        /// A default window of 120 to 300 used when the data gives none.
        /// </summary>
        public Range RefreshSeconds = new Range { Min = 120, Max = 300 };
    }

    public sealed class NameRules
    {
        public List<string> Male = new List<string>();
        public List<string> Female = new List<string>();
        /// <summary>
        /// Has no initializer, so it stays null when absent, while Male and Female default to empty
        /// lists.
        /// </summary>
        public List<string> Epithets;
        public double EpithetChance;
    }

    public sealed class VisitorGenerationDef
    {
        public VisitorArrival Arrival;
        public List<WeightedEntry<string>> ClassWeights;
        public List<WeightedEntry<string>> ProfessionWeights;
        public NameRules Names;

        [JsonProperty("appearance")]
        public Dictionary<string, List<string>> Appearance;
    }
}
