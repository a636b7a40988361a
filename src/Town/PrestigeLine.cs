namespace HeroesHaveJobs.Core.Town;

/// <summary>A count of something and the prestige it is worth.</summary>
public sealed class PrestigeLine
{
    public string Label;
    public int Count;
    public int Points;
}
