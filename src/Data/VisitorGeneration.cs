/*
 * Shared shapes for configured ranges and for the weighted entries that RandomExtensions.Weighted
 * draws from.
 */
namespace HeroesHaveJobs.Core.Data
{
    public sealed class Range
    {
        public double Min;
        public double Max;
    }

    public sealed class WeightedEntry<T>
    {
        public T Value;
        public double Weight;
    }
}
