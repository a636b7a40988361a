using Newtonsoft.Json;

namespace HeroesHaveJobs.Core.Data
{
    /// <summary>
    /// A kind of thing that can be crafted — "sword", "staff".
    /// </summary>
    public sealed class ItemTypeDef
    {
        public string Id;
        public string Name;
        public string Category;
        public string Icon;
        public string Maker;
        public int MaterialCost;

        /// <summary>
        /// Which profession makes it.
        /// </summary>
        public string Profession;
        public int Variants;

        public bool IsJewelry { get { return Category == "ring" || Category == "amulet"; } }

        /// <summary>The icon name for a variant.</summary>
        public string IconFor(int variant)
        {
            if (Variants <= 1 || variant < 1 || string.IsNullOrEmpty(Icon)) { return Icon; }
            return Icon.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') + variant;
        }

        public double Power = 1.0;
    }
}
