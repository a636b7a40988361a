namespace HeroesHaveJobs.Core.Util
{
    /// <summary>
    /// All simulation randomness goes through here, never through System.Random.
    /// </summary>
    public interface IRandom
    {
        double NextDouble();
        int Next(int maxExclusive);
    }
}
