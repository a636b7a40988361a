/*
 * Holds the saved village as plain mutable data: gold, inventory, buildings, heroes, visitors, the
 * fallen, the event log, running expeditions and the generator's words. The only behaviour is
 * Result's success check. Events and expedition parties refer to heroes by integer id rather than
 * by reference.
 */
using System.Collections.Generic;
using HeroesHaveJobs.Core.Data;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>
    /// Error is null exactly when the operation succeeded, so default(Result), which Success
    /// returns, reads as Ok.
    /// </summary>
    public readonly struct Result
    {
        public readonly string Error;
        private Result(string error) => Error = error;
        public bool Ok => Error == null;
        public static Result Success => default;
        public static Result Fail(string error) => new Result(error);
        public override string ToString() => Ok ? "ok" : Error;
    }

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

    // --- village ---------------------------------------------------------------

    // A hero: in a profession, keeps a weapon.
    public sealed class Hero
    {
        public int Id;
        public string Name;
        public string Class;
        public string Profession;
        public List<string> Traits = new List<string>();
        public double PowerMult;
        public string Weapon;
        public string Tool;
        public Dictionary<string, string> Appearance = new Dictionary<string, string>();
        public HeroActivity Activity;
        public string Building;
        public bool Wounded;            // Too badly hurt to work; HealedAt is when it ends.
        public long HealedAt;
        public List<string> Bound = new List<string>();
    }

    // Here to sign up.
    public sealed class Visitor
    {
        public Hero Hero;
        public int Slot;
    }

    // A hero who died.
    public sealed class FallenHero
    {
        /// <summary>
        /// Name, class, profession and power are stored as values with no hero id, so the entry
        /// stands on its own.
        /// </summary>
        public string Name;
        public string Class;
        public string Profession;
        public string Place;
        public double Power;
        public double PowerMult;
        public long DiedAt;
    }

    // Equippable. Type is an item type id ("item_type.sword"), not an item id.
    public sealed class Gear
    {
        public string Type;
        public string Rarity;
        public int Level;
        public int Value;
        public double Power;
        public int Variant;          // Which of the type's icons this is.
    }

    /// <summary>
    /// One entry of the village Log. ShopReport.ToEvent fills Kind, Text, Items, Heroes and
    /// Definition (the building id) and leaves Time, Gold and Reputation at zero.
    /// </summary>
    public sealed class VillageEvent
    {
        public long Time;
        public VillageEventKind Kind;
        public string Text;
        public int Gold;
        public int Reputation;
        public List<ItemStack> Items;
        public List<int> Heroes;     // By-id, so reworded names stay joined up in the log.
        public string Definition;
    }

    public sealed class VillageState
    {
        /// <summary>
        /// New states take this number through the Version initializer. A state read back keeps the
        /// value it was saved with in Version, so the two can be compared.
        /// </summary>
        public const int CurrentVersion = 7;

        public int Version = CurrentVersion;
        public string Name;
        public long CreatedAt;
        public long Now;              // Clock cursor; drives the town's time.
        public double PlayedSeconds;  // Accumulated play time.
        /// <summary>
        /// Four words that must not be all zero, because the SeededRandom.State setter rejects
        /// anything else.
        /// </summary>
        public uint[] Rng;            // See SeededRandom.State.

        public int Gold;
        public int NextId = 1;
        public Dictionary<string, int> Inventory = new Dictionary<string, int>();
        public Dictionary<string, Gear> Gear = new Dictionary<string, Gear>();

        public Dictionary<string, int> Buildings = new Dictionary<string, int>();   // Building id to level.
        public List<Hero> Heroes = new List<Hero>();
        public List<Visitor> Visitors = new List<Visitor>();
        public List<FallenHero> Fallen = new List<FallenHero>();
        public PrestigeState Prestige = new PrestigeState();
        public List<string> Cleared = new List<string>();
        public List<VillageEvent> Log = new List<VillageEvent>();
        public List<ExpeditionRun> ExpeditionRuns = new List<ExpeditionRun>();

        // A dungeon's rolled copy of its conditions.
        public Dictionary<string, List<string>> DungeonConditions = new Dictionary<string, List<string>>();
        public Dictionary<string, long> SiteCooldowns = new Dictionary<string, long>();
        // When each visitor slot refreshes.
        public List<long> VisitorSlotRefreshAt = new List<long>();

        public int Expeditions;
        public bool Finished;
        public int FinishedAfter;
        public long LastShopTick;      // When the shop last ran.
        public int TaxTicks;
        public int Reputation;
        public double ReputationFraction;  // Carried as a fraction; rounding earlier would eat the small drains.
        public double TownHunger;
    }

    public sealed class PrestigeState
    {
        public int Level;
        public int Xp;
        public int Runs;
        public int BestExpeditions;
    }
}
