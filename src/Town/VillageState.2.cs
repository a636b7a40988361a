namespace HeroesHaveJobs.Core.Town
{
    public enum HeroActivity
    {
        Idle,
        Working,
        Adventure,
        Resting
    }

    public enum ExpeditionPhase
    {
        Outbound,
        AtSite,
        Returning,
        Done
    }

    public enum GearShelf
    {
        Weapons,
        Tools,
        Jewelry
    }

    public enum VillageEventKind
    {
        ShopProduced,
        UpgradeFinished,
        HeroRecruited,
        HeroDied,
        DungeonCleared,
        ExpeditionDeparted,
        ExpeditionReturned,
        HeroRested,
        GameFinished,
        RareVisitorArrived
    }
}
