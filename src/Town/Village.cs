/*
 * Applies the game's rules to a VillageState in place, reading every number from GameData and
 * drawing the rolls made here from one seeded random source. NewGame or Load builds a village, and
 * SyncTime then moves it forward: due expeditions finish, shop ticks eat food, collect taxes and,
 * when anyone works, run work shifts, visitor slots turn over, healed heroes leave the Infirmary
 * and site conditions are rolled. Player actions pair a Can method that returns a failing Result
 * and message with an action that reruns that check before changing anything. Gear pieces live in
 * State.Gear and are counted in State.Inventory like items, and Raise logs events and notifies
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Util;
using Range = HeroesHaveJobs.Core.Data.Range;

namespace HeroesHaveJobs.Core.Town
{
    /// <summary>
    /// A running village, headless: all the rules of the game moving values between the fields
    /// of a 
    /// <see cref="VillageState"/>. 
    /// To run a village, first load the game's data:
    /// <code>
    /// var data = GameData.Load(new DirectoryDataSource("data"));
    /// </code>
    /// Now you can either create a village
    /// <code>
    /// var village = Village.NewGame(data, seed: 1234, now: DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    /// </code>
    /// or bring one back
    /// <code>
    /// var village = Village.Load(data, state);
    /// </code>
    /// For example...
    /// <list type="bullet">
    /// <item>
    /// <code>
    /// village.Upgrade("building.castle");
    /// </code>
    /// </item>
    /// <item>
    /// And listen to the village's events:
    /// <code>
    /// village.EventRaised += e => Console.WriteLine(e.Text);
    /// </code>
    /// </item>
    /// </list>
    /// </summary>
    public sealed partial class Village
    {
        /// <summary>Prefix of inventory ids that name individual gear. Everything else in the
        /// inventory is a stackable <see cref="ItemDef">item</see>.</summary>
        public const string GearPrefix = "gear.";

        /// <summary>How many rings and amulets a hero can have bound.</summary>
        public const int BoundSlots = 3;

        /// <summary>What a village is called when it is given no name.</summary>
        public const string DefaultName = "Hearthvale";

        /// <summary>The log keeps at most this many entries.</summary>
        public const int MaxLogEntries = 500;

        /// <summary>
        /// Cache behind PrestigeBonus. The bonuses are rebuilt only when State.Prestige.Level
        /// differs from bonusLevel. The starting -1 forces the first read to compute them for any
        /// non-negative level.
        /// </summary>
        private PrestigeBonuses bonus;
        private int bonusLevel = -1;

        /// <summary>Fires for every line written to the log, so a shell can show what is going on.
        /// The log already holds it.</summary>
        public event Action<VillageEvent> EventRaised;
        /// <summary>
        /// Per-gear-id cache of the ItemDef that Item() builds. The Gear object is stored beside it
        /// so Item() can see, by reference, whether State.Gear still holds that same piece.
        /// ForgetGear removes entries here together with their State.Gear entries.
        /// </summary>
        private readonly Dictionary<string, (Gear gear, ItemDef def)> gearDefs = new Dictionary<string, (Gear, ItemDef)>();

        /// <summary>
        /// Definitions and rules the village reads from. No method of this class writes to it; all
        /// changing values live in State.
        /// </summary>
        public readonly GameData Data;

        /// <summary>
        /// The state as the shell's save file keeps it. The shell saves this; it does not save the
        /// village.
        /// </summary>
        public readonly VillageState State;

        /// <summary>
        /// The only random source the methods here draw from. Every roll advances it, so the order
        /// of calls decides outcomes. SyncRng copies its position into State.Rng, which is how Load
        /// resumes the same sequence.
        /// </summary>
        private readonly SeededRandom rng;

        /// <summary>
        /// Private: villages come only from NewGame, which seeds a fresh source, or Load, which
        /// restores the saved source position.
        /// </summary>
        private Village(GameData data, VillageState state, SeededRandom rng)
        {
            Data = data;
            State = state;
            this.rng = rng;
        }
        /// <summary>The village's random source.</summary>
        public IRandom Random => rng;

        // ---------------- setup ----------------

        /// <param name="name">
        /// What the village is called; a blank name gives <see cref="DefaultName"/>.
        /// </param>
        public static Village NewGame(GameData data, ulong seed, long now,
                                      PrestigeState prestige = null, string name = null)
        {
            // The name is trimmed, and a null, empty or whitespace-only name becomes DefaultName.
            // For example "  Oakford " becomes "Oakford" and "   " becomes "Hearthvale". A missing
            // prestige gets a fresh PrestigeState.
            var state = new VillageState
            {
                CreatedAt = now,
                Now = now,
                Prestige = prestige ?? new PrestigeState(),
                Name = string.IsNullOrWhiteSpace(name) ? DefaultName : name.Trim()
            };
            // The Village object is created before the state is filled in, because AddItem,
            // CreateHero, RollGear and EquipWeapon are instance methods that write to this state
            // and draw from this rng.
            var village = new Village(data, state, new SeededRandom(seed));

            // Starting gold comes from the currency entry whose Id is Currencies.Gold. If several
            // entries match, the last one wins. If none matches, Gold keeps whatever VillageState
            // starts with.
            foreach (var currency in data.Economy.Currencies)
            {
                if (currency.Id == Currencies.Gold) state.Gold = currency.StartingAmount;
            }

            // AddItem ignores quantities of zero or less, so such starting entries add nothing.
            foreach (var start in data.Rules.Village.StartingItems)
                village.AddItem(start.Item, start.Quantity);

            // Every building starts at its starting level.
            foreach (var building in data.BuildingList)
                state.Buildings[building.Id] = building.StartingLevel;

            // Each starting hero gets a level-1 weapon of their class's type, if it has one.
            foreach (var start in data.Rules.Village.StartingHeroes)
            {
                // CreateHero takes an id from State.NextId and draws name, traits, power and looks
                // from rng, so heroes are numbered in the order the rules list them.
                state.Heroes.Add(village.CreateHero(start.Class, start.Profession));
            }
            foreach (var hero in state.Heroes)
            {
                // A hero whose class is unknown or has no WeaponType gets no weapon. Otherwise the
                // two-argument RollGear rolls a level-1 piece with legendary excluded. It is added
                // to storage first because EquipWeapon takes the piece out of storage and fails
                // with "Not in storage." when it is absent.
                if (!data.Classes.TryGetValue(hero.Class, out var cls) || string.IsNullOrEmpty(cls.WeaponType)) continue;
                var weapon = village.RollGear(cls.WeaponType, 1);
                village.AddItem(weapon, 1);
                village.EquipWeapon(hero.Id, weapon);
            }

            // Nothing has happened yet: the shop ticks start now and every visitor slot is seated.
            state.LastShopTick = now;
            // Visitors seated here are quiet, so a rare one at the start raises no log event. Site
            // conditions are rolled for every destination, and SyncRng then stores the rng
            // position reached after all the setup rolls.
            village.NewVisitors();
            village.RollDungeonConditions();
            village.SyncRng();
            return village;
        }

        /// <summary>
        /// Restore a village from its saved state.
        /// </summary>
        public static Village Load(GameData data, VillageState state)
        {
            // State is set from the save straight after construction, so rolls continue from where
            // the saved village stopped rather than from the seed given here.
            var rng = new SeededRandom(0) { State = state.Rng };
            // A state written before a building was added has nothing for it, and no level for it
            // means nothing it provides. Filling the gap in on load is what lets a new building
            // reach an old save without anyone writing a migration for it.
            foreach (var building in data.BuildingList)
            {
                if (!state.Buildings.ContainsKey(building.Id)) state.Buildings[building.Id] = building.StartingLevel;
            }
            // Nothing is advanced on load: expeditions, shop ticks and visitors wait until
            // SyncTime is called with the current time.
            return new Village(data, state, rng);
        }

        /// <summary>
        /// Write the RNG into the state, so that a serialization between two rolls replays the same
        /// rolls.
        /// </summary>
        public void SyncRng() => State.Rng = rng.State;

        // ---------------- access ----------------

        public long Now => State.Now;
        /// <summary>
        /// Unknown building ids read as level 0, the same as a building never built.
        /// </summary>
        public int Level(string buildingId) => State.Buildings.TryGetValue(buildingId, out var l) ? l : 0;

        /// <summary>Sum of an effect across every building at its current level.</summary>
        public int Effect(string key)
        {
            var total = 0;
            // b.At(level) can give null, for example at a level the building does not define. Such
            // buildings add 0. Effects are summed as integers, so a building at level 2 giving 4
            // and another giving 2 yield 6. Negative effects lower the total.
            foreach (var b in Data.BuildingList) total += b.At(Level(b.Id))?.Effect(key) ?? 0;
            return total;
        }

        /// <summary>
        /// Unlike StoreCapacity, these two are not clamped at zero.
        /// </summary>
        public int PopulationCap => Effect(BuildingEffects.PopulationCap);
        public int Beds => Effect(BuildingEffects.InnBeds);

        /// <summary>Heroes in an Infirmary bed.</summary>
        public List<Hero> Sleepers => State.Heroes.Where(h => h.Activity == HeroActivity.Resting).ToList();

        /// <summary>
        /// Sleepers builds a fresh list on each read, so every FreeBeds call rescans State.Heroes.
        /// For example 3 beds with 4 resting heroes gives 0, not -1.
        /// </summary>
        public int FreeBeds => Math.Max(0, Beds - Sleepers.Count);

        /// <summary>Wounded heroes at home who have no bed yet.</summary>
        public List<Hero> WaitingWounded => State.Heroes
            .Where(h => h.Wounded && h.Activity != HeroActivity.Resting && h.Activity != HeroActivity.Adventure)
            .ToList();

        /// <summary>Pieces of gear in storage.</summary>
        public int GearStored => State.Inventory.Where(kv => kv.Value > 0 && IsGear(kv.Key)).Sum(kv => kv.Value);

        /// <summary>Total storage capacity granted by built buildings' <c>storeCapacity</c> effect.</summary>
        public int StoreCapacity => Math.Max(0, Effect(BuildingEffects.StoreCapacity));

        /// <summary>StoreCapacity - GearStored, clamped at zero.</summary>
        public int FreeStoreSlots => Math.Max(0, StoreCapacity - GearStored);

        /// <summary>True when FreeStoreSlots &lt;= 0.</summary>
        public bool StorageFull => FreeStoreSlots <= 0;

        /// <summary>Units of an item in storage.</summary>
        public int Count(string itemId) => State.Inventory.TryGetValue(itemId, out var count) ? count : 0;

        /// <summary>
        /// Gives null for an unknown id; each caller here checks for null or guards before use.
        /// </summary>
        public Hero FindHero(int id) => State.Heroes.Find(h => h.Id == id);


        /// <summary>Anyone in the village who is not away, not asleep and not wounded can be sent on a job.</summary>
        public bool CanDepart(Hero hero) => !hero.Wounded
                                         && (hero.Activity == HeroActivity.Idle
                                         || hero.Activity == HeroActivity.Working);

        /// <summary>
        /// The highest level a crafter makes gear at: the Town Hall's level.
        /// </summary>
        public int CraftBand => Math.Max(1, Level("building.town_hall"));

        /// <summary>
        /// Fractions of a point accumulate in ReputationFraction until they make a whole point. For
        /// example 0.6 then 0.6: the first call adds 0 and keeps 0.6, the second reaches 1.2, adds
        /// 1 and keeps 0.2. Amounts of zero or less are ignored, so this never lowers reputation.
        /// It returns the whole points added.
        /// </summary>
        internal int AddReputation(double amount)
        {
            if (amount <= 0) return 0;

            State.ReputationFraction += amount;
            int whole = (int)Math.Floor(State.ReputationFraction);
            State.ReputationFraction -= whole;
            State.Reputation += whole;
            return whole;
        }

        // ---------------- storage ----------------

        /// <summary>The Town Hall's MAXIMUM level - not where the village is now, which
        /// <see cref="Level"/> gives.</summary>
        public int TownHallMaxLevel => Data.Buildings.TryGetValue("building.town_hall", out var def)
            ? def.MaxLevel : 8;

        /// <summary>
        /// Used for both stackable items and gear ids. No capacity check happens here; callers that
        /// care test StorageFull first.
        /// </summary>
        public void AddItem(string itemId, int quantity)
        {
            if (quantity <= 0) return;
            State.Inventory[itemId] = Count(itemId) + quantity;
        }

        /// <summary>
        /// Remove units from storage. True if the whole quantity was there, or nothing was asked
        /// for.
        /// </summary>
        public bool RemoveItem(string itemId, int quantity)
        {
            // All or nothing: when fewer units are stored than asked for, nothing is removed and
            // false is returned. A quantity of zero or less removes nothing and returns true.
            var have = Count(itemId);
            if (quantity <= 0 || have < quantity) return quantity <= 0;
            // A count that reaches zero removes the key, so the inventory never holds zero counts.
            // For example, with 5 stored, asking for 7 returns false and leaves 5, while asking
            // for 5 deletes the entry.
            if (have == quantity) State.Inventory.Remove(itemId);
            else State.Inventory[itemId] = have - quantity;
            return true;
        }

        // ---------------- the shops ----------------

        public void WorkShifts(int shifts)
        {
            // Runs extra shifts on demand. Each shift eats food first and then works every shop.
            // Unlike a timed tick it does not collect taxes or move LastShopTick. Reports from all
            // shifts merge into one per building, so three shifts log one line per shop with three
            // shifts' output.
            if (shifts <= 0) return;
            var reports = new Dictionary<string, ShopReport>();
            for (var i = 0; i < shifts; i++) { EatTownFood(); WorkShift(reports); }

            // The lines go out in catalogue order, so a replayed game logs the same village.
            foreach (var building in Data.BuildingList)
            {
                if (reports.TryGetValue(building.Id, out var report)) Raise(report.ToEvent(this, building));
            }
            SyncRng();
        }

        /// <summary>
        /// Gathering shops come first, so raw material gathered in a shift is already stored when
        /// crafters look for input in that same shift. OrderBy keeps catalogue order within each
        /// group.
        /// </summary>
        private IEnumerable<BuildingDef> Shops =>
            Data.BuildingList
                .Where(b => b.Category == BuildingCategory.Shop)
                .OrderBy(b => Data.Professions[b.Profession].Category == ProfessionCategory.Gather ? 0 : 1);

        /// <summary>
        /// 0 for an unknown building id.
        /// </summary>
        public int WorkerSlots(string buildingId, string professionId = null) =>
            Data.Buildings.TryGetValue(buildingId, out var building)
                ? WorkerSlotsAt(building, Level(buildingId), professionId) : 0;

        /// <summary>
        /// Gives the level's full Workers effect for each allowed profession, and CanAssign counts
        /// workers per profession. A level with Workers 2 and two allowed professions therefore
        /// takes up to two of each. It returns 0 when the building has no data at that level or
        /// does not allow the profession.
        /// </summary>
        public int WorkerSlotsAt(BuildingDef b, int level, string professionId = null)
        {
            var at = b.At(level);
            if (at == null || (professionId != null && !b.AllowsProfession(professionId))) return 0;
            return at.Effect(BuildingEffects.Workers);
        }

        public List<Hero> Workers(string buildingId, string professionId = null) =>
            State.Heroes.Where(h => h.Activity == HeroActivity.Working && h.Building == buildingId
                                 && (professionId == null || h.Profession == professionId)).ToList();

        /// <summary>
        /// Checks run in this order and the first failure's message is returned. A hero working at
        /// another shop passes, so Assign moves them over directly.
        /// </summary>
        public Result CanAssign(int heroId, string buildingId)
        {
            var h = FindHero(heroId);
            if (h == null) return Result.Fail("Unknown hero.");
            if (!Data.Buildings.TryGetValue(buildingId, out var building) || building.Category != BuildingCategory.Shop)
                return Result.Fail("Nobody works there.");
            if (!building.AllowsProfession(h.Profession))
            {
                var allowed = string.Join(" / ", building.AllProfessions.Select(id => Data.Professions[id].Name));
                return Result.Fail("Only a " + allowed + " can work at the " + building.Name + ".");
            }
            if (h.Activity == HeroActivity.Working && h.Building == buildingId) return Result.Fail(h.Name + " already works here.");
            if (h.Activity == HeroActivity.Adventure) return Result.Fail(h.Name + " is away.");
            if (h.Activity == HeroActivity.Resting) return Result.Fail(h.Name + " is in the Infirmary.");
            if (h.Wounded) return Result.Fail(h.Name + " is wounded and waiting for a bed.");
            if (Workers(buildingId, h.Profession).Count >= WorkerSlots(buildingId, h.Profession))
                return Result.Fail("Every " + Data.Professions[h.Profession].Name + " place at the " + building.Name
                                   + " is taken. Upgrade it for more.");
            return Result.Success;
        }

        /// <summary>
        /// After the move, PreferGearForActivity gives the worker the best stored tool for their
        /// profession, or sends their weapon back to storage when no tool fits.
        /// </summary>
        public Result Assign(int heroId, string buildingId)
        {
            var check = CanAssign(heroId, buildingId);
            if (!check.Ok) return check;
            var h = FindHero(heroId);
            h.Activity = HeroActivity.Working;
            h.Building = buildingId;
            PreferGearForActivity(h);
            return Result.Success;
        }

        /// <summary>
        /// Back at Idle, PreferGearForActivity swaps the tool for the best stored weapon, or stores
        /// the tool when no weapon fits.
        /// </summary>
        public Result Unassign(int heroId)
        {
            var h = FindHero(heroId);
            if (h == null || h.Activity != HeroActivity.Working) return Result.Fail("Not working anywhere.");
            h.Activity = HeroActivity.Idle;
            h.Building = null;
            PreferGearForActivity(h);
            return Result.Success;
        }

        /// <summary>Units a hero produces in one shift.</summary>
        public double PerShift(Hero h)
        {
            var profession = Data.Professions[h.Profession];
            var amount = profession.Production.PerShift * (1d + PrestigeBonus.Production) * Power.ProductionRate(Data, State, h);
            if (profession.Category == ProfessionCategory.Gather && h.Building != null)
                amount *= 1d + Data.Rules.Village.GatherBonusPerShopLevel * Math.Max(0, Level(h.Building) - 1);
            return amount;
        }

        /// <summary>Why a shop is not producing, or null when it is.</summary>
        public string ShopStallReason(string buildingId, bool gather = false)
        {
            if (!Data.Buildings.TryGetValue(buildingId, out var building) || building.Category != BuildingCategory.Shop) return null;
            var workers = Workers(buildingId);
            if (workers.Count == 0) return "No workers assigned.";
            if (gather) return null;

            var crafters = workers.Where(IsCrafter).ToList();
            if (crafters.Count == 0) return null;
            // Storage only blocks crafters whose profession makes gear; crafters of stackable
            // items carry on.
            if (StorageFull && crafters.Any(h => Data.Professions[h.Profession].Production.ItemTypes?.Count > 0)) return "Storehouse is full.";

            foreach (var group in crafters.GroupBy(h => h.Profession))
            {
                var production = Data.Professions[group.Key].Production;
                if (string.IsNullOrEmpty(production.Input)) return "No craft input.";
                var available = Count(production.Input);
                var canMake = false;
                foreach (var h in group)
                {
                    // Uses the lowest craft level, the cheapest case whenever cost rises with
                    // level. A group counts as stalled only if no member can afford any type even
                    // at that level.
                    var (min, _) = CraftLevels(h);
                    if (production.ItemTypes != null && production.ItemTypes.Count > 0)
                    {
                        if (production.ItemTypes.Select(t => Data.ItemTypes[t]).Any(t => CraftMaterialCost(t, min) <= available))
                            canMake = true;
                    }
                    else if (CraftOptions(h).Any(o => o.Cost <= available)) canMake = true;
                }
                if (!canMake)
                {
                    var inputName = Data.Items.TryGetValue(production.Input, out var input) ? input.Name : production.Input;
                    return "Need more " + inputName + ".";
                }
            }
            return null;
        }

        /// <summary>The lowest and highest level a crafter makes gear at.</summary>
        public (int min, int max) CraftLevels(Hero h)
        {
            var rules = Data.Rules.Gear;
            var top = ClampLevel(Math.Max(1, CraftBand));
            var spread = Math.Max(0, rules.CraftLevelSpread);
            return (ClampLevel(Math.Max(1, top - spread)), top);
        }

        /// <summary>Material a shop's crafters use up in one tick, on average.</summary>
        public int CraftInputPerTick(string buildingId)
        {
            var total = 0d;
            foreach (var h in Workers(buildingId).Where(IsCrafter))
            {
                var production = Data.Professions[h.Profession].Production;
                double perUnit;
                if (production.ItemTypes != null && production.ItemTypes.Count > 0)
                {
                    var (min, max) = CraftLevels(h);
                    perUnit = production.ItemTypes.Average(t => CraftMaterialCost(Data.ItemTypes[t], (min + max + 1) / 2));
                }
                else
                {
                    var options = CraftOptions(h);
                    if (options.Count == 0) continue;
                    // The 1e-09 floor keeps a set of options whose weights sum to zero from
                    // dividing by zero.
                    perUnit = options.Sum(o => o.Cost * o.Weight) / Math.Max(1e-09, options.Sum(o => o.Weight));
                }
                total += Math.Floor(PerShift(h)) * perUnit;
            }
            return (int)Math.Round(total);
        }

        /// <summary>
        /// Chooses which gear type a crafter makes. First it weights types by how many heroes need
        /// one now. If none do, it weights by how many heroes could use one. If still none, it
        /// picks uniformly. Each pass keeps only types with demand above zero.
        /// </summary>
        private ItemTypeDef PickCraftType(List<ItemTypeDef> types, int level)
        {
            var common = Data.Rules.Gear.Rarities.FirstOrDefault(r => r.Rarity == "rarity.common");

            // How many heroes could use a piece of this type; urgently, when they lack one or hold a
            // weaker one.
            int Demand(ItemTypeDef t, bool urgent)
            {
                // Jewelry demand counts heroes with a free bound slot. A ring is wanted by heroes
                // who are not working and any other jewelry by heroes who are, and urgent demand
                // also leaves out heroes who are away.
                if (t.IsJewelry)
                {
                    return State.Heroes.Count(h => h.Bound.Count < BoundSlots
                        && (t.Category == "ring" ? h.Activity != HeroActivity.Working : h.Activity == HeroActivity.Working)
                        && (!urgent || h.Activity != HeroActivity.Adventure));
                }
                // The bar an equipped piece must beat to count as good enough. For a tool it is
                // level × 0.05 × type power, where type power 0 counts as 1, so a level-4 tool
                // with power 1 gives 0.2. For a weapon it is the common-rarity power of this type
                // at this level.
                var baseline = t.Category == "tool"
                    ? level * 0.05 * (t.Power > 0d ? t.Power : 1d)
                    : GearPowerFor(t, level, common);
                return State.Heroes.Count(h =>
                {
                    if (t.Category == "tool")
                    {
                        return t.Profession == h.Profession
                            && (!urgent || (h.Activity == HeroActivity.Working
                                && (string.IsNullOrEmpty(h.Tool) || Power.ToolWorkBonus(Data, State, h.Tool) < baseline)));
                    }
                    // A weapon type is wanted by heroes whose class uses it. Urgently it is wanted
                    // only by idle, unwounded ones whose weapon is missing or weaker than the
                    // baseline.
                    return Data.Classes.TryGetValue(h.Class, out var cls) && cls.WeaponType == t.Id
                        && (!urgent || (h.Activity == HeroActivity.Idle && !h.Wounded
                            && (string.IsNullOrEmpty(h.Weapon) || Power.WeaponPower(Data, State, h) < baseline)));
                });
            }

            // The urgent pass runs first, so a type some hero lacks outweighs types that would
            // only be spares.
            foreach (var urgent in new[] { true, false })
            {
                var wanted = types.Select(t => (type: t, demand: Demand(t, urgent))).Where(x => x.demand > 0).ToList();
                if (wanted.Count > 0) return rng.WeightedBy(wanted, x => x.demand).type;
            }
            return rng.Choice(types);
        }

        /// <summary>
        /// One level per crafted piece, drawn by rng.Between over CraftLevels, so pieces within one
        /// shift can differ in level.
        /// </summary>
        private int CraftLevel(Hero h)
        {
            var (min, max) = CraftLevels(h);
            return rng.Between(min, max);
        }

        public List<CraftOption> CraftOptions(Hero h) => Data.Professions[h.Profession].Production.Items.ToList();

        private bool IsCrafter(Hero h) => Data.Professions[h.Profession].Category == ProfessionCategory.Craft;

        /// <summary>
        /// Each worker produces once per call, in Shops order and, within a shop, gatherers first.
        /// A report is created only for shops that have workers. The same dictionary can be passed
        /// across several calls so reports accumulate.
        /// </summary>
        private void WorkShift(Dictionary<string, ShopReport> reports)
        {
            foreach (var building in Shops)
            {
                var workers = Workers(building.Id);
                if (workers.Count == 0) continue;
                if (!reports.TryGetValue(building.Id, out var report)) reports[building.Id] = report = new ShopReport();
                foreach (var h in workers.OrderBy(x => Data.Professions[x.Profession].Category == ProfessionCategory.Gather ? 0 : 1))
                {
                    Produce(h, report);
                    report.Heroes.Add(h.Id);
                }
            }
        }

        /// <summary>
        /// Gatherers add their whole rounded output at once. Crafters make one piece per unit and
        /// stop at the first unit that cannot be made, flagging StorageFull or RanOut on the report
        /// so ToEvent can explain it.
        /// </summary>
        private void Produce(Hero h, ShopReport report)
        {
            void Made(string id, int quantity) =>
                report.Made[id] = (report.Made.TryGetValue(id, out var had) ? had : 0) + quantity;

            var production = Data.Professions[h.Profession].Production;
            // rng.Round turns the fractional PerShift into a whole count of units for this shift.
            var units = rng.Round(PerShift(h));
            if (Data.Professions[h.Profession].Category == ProfessionCategory.Gather)
            {
                AddItem(production.Item, units);
                if (units > 0) Made(production.Item, units);
                return;
            }

            var makesGear = production.ItemTypes != null && production.ItemTypes.Count > 0;
            for (var i = 0; i < units; i++)
            {
                if (makesGear && StorageFull)
                {
                    report.StorageFull = true;
                    return;
                }
                if (!string.IsNullOrEmpty(production.Input)) report.InputItem = production.Input;
                // Stock is reread for every unit because the previous unit used input; the level
                // and the affordable list are worked out against it.
                var stock = string.IsNullOrEmpty(production.Input) ? 0 : Count(production.Input);

                if (makesGear)
                {
                    if (string.IsNullOrEmpty(production.Input)) { report.RanOut = true; return; }
                    var level = CraftLevel(h);
                    var affordable = production.ItemTypes.Select(t => Data.ItemTypes[t])
                        .Where(t => CraftMaterialCost(t, level) <= stock).ToList();
                    // Only types affordable at the rolled level take part. If a high level roll
                    // prices everything out, the crafter stops for this shift even though a lower
                    // level might have been affordable.
                    if (affordable.Count == 0) { report.RanOut = true; return; }
                    var type = PickCraftType(affordable, level);
                    var cost = CraftMaterialCost(type, level);
                    if (!RemoveItem(production.Input, cost)) { report.RanOut = true; return; }
                    report.Used += cost;
                    var gear = RollGear(type.Id, level);
                    AddItem(gear, 1);
                    Made(gear, 1);
                }
                else
                {
                    if (string.IsNullOrEmpty(production.Input)) { report.RanOut = true; return; }
                    var options = CraftOptions(h).Where(o => o.Cost <= stock).ToList();
                    if (options.Count == 0) { report.RanOut = true; return; }
                    // An option is chosen by its Weight among those whose Cost fits current stock.
                    var option = rng.WeightedBy(options, x => x.Weight);
                    if (!RemoveItem(production.Input, option.Cost)) { report.RanOut = true; return; }
                    report.Used += option.Cost;
                    AddItem(option.Item, 1);
                    Made(option.Item, 1);
                }
            }
        }

        // ---------------- food and taxes ----------------

        /// <summary>Rations the village will eat at the next shop tick.</summary>
        public int ExpectedTownEatThisTick()
        {
            var perHero = Data.Rules.Food?.RationsPerHeroPerShopTick ?? 0d;
            if (perHero <= 0d) return 0;
            var eaters = State.Heroes.Count(h => h.Activity != HeroActivity.Adventure);
            if (eaters <= 0) return 0;
            return (int)Math.Floor(State.TownHunger + eaters * perHero + 1e-09);
        }

        /// <summary>
        /// Hunger builds by eaters × rate each tick and only whole rations are eaten, with the
        /// fraction carried in TownHunger. For example hunger 0.25 plus 3 × 0.5 gives 1.75, so 1
        /// ration is eaten and 0.75 carries over. When food runs short only what is stored is
        /// removed, and the hunger is reduced by the full whole amount all the same.
        /// </summary>
        private void EatTownFood()
        {
            var perHero = Data.Rules.Food?.RationsPerHeroPerShopTick ?? 0d;
            if (perHero <= 0d) return;
            var food = Data.Rules.Food.Item;
            var eaters = State.Heroes.Count(h => h.Activity != HeroActivity.Adventure);
            if (eaters <= 0) return;

            State.TownHunger += eaters * perHero;
            var whole = (int)Math.Floor(State.TownHunger + 1e-09);
            if (whole <= 0) return;
            State.TownHunger = Math.Max(0d, State.TownHunger - whole);
            var eaten = Math.Min(whole, Count(food));
            if (eaten > 0) RemoveItem(food, eaten);
        }

        /// <summary>
        /// Tax for one collection: per tick, TaxPerTownHallLevel times the Town Hall level (at
        /// least 1) plus TaxPerHero per hero, times the ticks between collections, rounded, then
        /// raised by the prestige gold bonus. For example 5 × 3 + 1 × 4 = 19 per tick, × 6 ticks =
        /// 114, × 1.1 = 125.4, giving 125.
        /// </summary>
        public int TaxPerCollection()
        {
            var rules = Data.Rules.Village;
            double perTick = rules.TaxPerTownHallLevel * Math.Max(1, Level("building.town_hall")) + rules.TaxPerHero * State.Heroes.Count;
            return WithGoldBonus((int)Math.Round(perTick * Math.Max(1, rules.TaxEveryTicks)));
        }

        /// <summary>
        /// Share of the way to the next collection, including the part of the current shop tick
        /// already gone. For example every 6 ticks, 3 counted and half a tick gone gives 3.5 / 6.
        /// </summary>
        public float TaxProgress()
        {
            var every = Math.Max(1, Data.Rules.Village.TaxEveryTicks);
            return Math.Min(1f, (State.TaxTicks + ShopTickProgress()) / every);
        }

        /// <summary>
        /// Called once per shop tick. Gold is paid on the tick that brings the counter to
        /// TaxEveryTicks, at least 1, and the counter then restarts at zero.
        /// </summary>
        private void CollectTaxes()
        {
            if (++State.TaxTicks < Math.Max(1, Data.Rules.Village.TaxEveryTicks)) return;
            State.TaxTicks = 0;
            State.Gold += TaxPerCollection();
        }

        // ---------------- time ----------------

        /// <summary>Move the village on to <paramref name="wallNow"/>: finish expeditions, run the
        /// shop ticks, refresh visitors and release healed heroes.</summary>
        public void SyncTime(long wallNow)
        {
            // The clock never moves backwards: an earlier wall time is treated as the current
            // State.Now.
            if (wallNow < State.Now) wallNow = State.Now;
            State.Now = wallNow;
            // States that lack these collections get empty ones. A LastShopTick of 0 is taken as
            // having no tick anchor yet, and shop ticks start counting from now.
            State.ExpeditionRuns ??= new List<ExpeditionRun>();
            State.SiteCooldowns ??= new Dictionary<string, long>();
            if (State.LastShopTick == 0) State.LastShopTick = wallNow;

            // Expeditions that came due finish first, in list order, and at State.Now, which is
            // already the wall time. Their cooldowns and log times therefore use the sync time,
            // not CompletesAt. The list is copied before completing them.
            foreach (var run in State.ExpeditionRuns.Where(e => e.Report == null && e.CompletesAt <= wallNow).ToList())
                CompleteExpedition(run);

            TickShops(wallNow);
            TickVisitors(wallNow);
            TickInfirmary(wallNow);
            RollDungeonConditions();
            SyncRng();
        }

        /// <summary>
        /// A resting hero with no heal time gets one counted from now, at least 15 seconds. Heroes
        /// whose time has passed go Idle and unwounded, and each gets a HeroRested event.
        /// </summary>
        private void TickInfirmary(long wallNow)
        {
            var healed = false;
            foreach (var h in State.Heroes.Where(x => x.Activity == HeroActivity.Resting).ToList())
            {
                if (h.HealedAt <= 0) h.HealedAt = wallNow + Math.Max(15, Data.Rules.Village.InfirmaryHealSeconds);
                if (h.HealedAt > wallNow) continue;
                h.Activity = HeroActivity.Idle;
                h.HealedAt = 0;
                h.Wounded = false;
                healed = true;
                Raise(new VillageEvent
                {
                    Kind = VillageEventKind.HeroRested,
                    Text = h.Name + " left the Infirmary healed.",
                    Heroes = new List<int> { h.Id }
                });
            }
            // Waiting wounded are admitted whenever any are waiting, not only after a healing,
            // because beds can also have freed up by other means between syncs.
            if (healed || WaitingWounded.Count > 0) AdmitWaitingWounded();
            if (healed) ArmIdleWithHeirlooms();
        }

        /// <summary>
        /// Runs one shop tick per whole tick length, at least 5 seconds, since LastShopTick. The
        /// number per call is capped at ShopTickCatchUpTicks, or 480 when that is not set. With
        /// 60-second ticks, 10 hours away is 600 ticks: 480 run now and LastShopTick stays 120
        /// ticks behind, so the rest run on later syncs.
        /// </summary>
        private void TickShops(long wallNow)
        {
            var tick = Math.Max(5, Data.Rules.Village.ShopTickSeconds);
            if (State.LastShopTick <= 0) State.LastShopTick = wallNow;
            var ticks = 0;
            var maxTicks = Math.Max(1, Data.Rules.Village.ShopTickCatchUpTicks > 0 ? Data.Rules.Village.ShopTickCatchUpTicks : 480);
            while (State.LastShopTick + tick <= wallNow && ticks < maxTicks)
            {
                State.LastShopTick += tick;
                ticks++;
                // Food and taxes happen every tick even when no one works. Unlike WorkShifts, each
                // tick raises its own shop lines, in catalogue order.
                EatTownFood();
                CollectTaxes();
                if (!State.Heroes.Any(h => h.Activity == HeroActivity.Working)) continue;

                var reports = new Dictionary<string, ShopReport>();
                WorkShift(reports);
                foreach (var building in Data.BuildingList)
                {
                    if (reports.TryGetValue(building.Id, out var report)) Raise(report.ToEvent(this, building));
                }
            }
        }

        /// <summary>
        /// Fraction of the current shop tick already gone, clamped to 0..1. It reads 0 before any
        /// tick anchor exists, and 1 when catch-up has left LastShopTick more than a tick behind.
        /// </summary>
        public float ShopTickProgress()
        {
            var tick = Math.Max(5, Data.Rules.Village.ShopTickSeconds);
            if (State.LastShopTick <= 0) return 0f;
            return (float)Math.Max(0d, Math.Min(1d, (double)(State.Now - State.LastShopTick) / tick));
        }

        /// <summary>
        /// Seconds until the next shop tick, never below 0.
        /// </summary>
        public int ShopTickSecondsLeft()
        {
            var tick = Math.Max(5, Data.Rules.Village.ShopTickSeconds);
            var next = State.LastShopTick + tick;
            return (int)Math.Max(0L, next - State.Now);
        }

        // ---------------- visitors ----------------

        /// <summary>How many visitors the village has room for: the visitorSlots effect, at least
        /// one.</summary>
        public int VisitorSlots => Math.Max(1, Effect(BuildingEffects.VisitorSlots));

        /// <summary>Top of the visitorSlots chain. 1 when the data has no such line.</summary>
        public int VisitorSlotsMax =>
            Data.BuildingList
                .Where(b => b.Category == BuildingCategory.Visitors)
                .SelectMany(b => b.Levels)
                .Select(l => l.Effect(BuildingEffects.VisitorSlots))
                .DefaultIfEmpty(1)
                .Max();

        /// <summary>The Inn level that first grants slot <paramref name="slot"/> — 0 when it is there
        /// from the start, 0 also when nothing grants it: it never opens.</summary>
        public int VisitorSlotOpensAt(int slot) =>
            Data.BuildingList
                .Where(b => b.Category == BuildingCategory.Visitors)
                .SelectMany(b => b.Levels)
                .Where(l => l.Effect(BuildingEffects.VisitorSlots) > slot)
                .Select(l => l.Level)
                .DefaultIfEmpty(0)
                .Min();

        /// <summary>The visitor standing in <paramref name="slot"/>, or null.</summary>
        public Visitor VisitorInSlot(int slot) => State.Visitors.Find(v => v.Slot == slot);

        /// <summary>Seconds until <paramref name="slot"/>'s visitor leaves; 0 when the slot has no
        /// clock yet.</summary>
        public int VisitorSlotSecondsLeft(int slot) =>
            slot < State.VisitorSlotRefreshAt.Count
                ? (int)Math.Max(0, State.VisitorSlotRefreshAt[slot] - State.Now) : 0;

        /// <summary>Sit a visitor in every slot that has none.</summary>
        public void NewVisitors()
        {
            EnsureVisitorSlots(State.Now);
            for (var slot = 0; slot < VisitorSlots; slot++)
            {
                if (VisitorInSlot(slot) == null) SeatVisitor(slot, quiet: true);
            }
        }

        /// <summary>
        /// Only appends clocks, each due one rolled refresh after now, until there is one per
        /// current slot. The list never shrinks, so after slots are lost it can be longer than
        /// VisitorSlots.
        /// </summary>
        private void EnsureVisitorSlots(long now)
        {
            State.VisitorSlotRefreshAt ??= new List<long>();
            while (State.VisitorSlotRefreshAt.Count < VisitorSlots)
                State.VisitorSlotRefreshAt.Add(now + RollSeconds(Data.Visitors.Arrival.RefreshSeconds));
        }

        /// <summary>
        /// For each slot whose clock has passed, the clock moves to the first time after now, the
        /// old visitor leaves and, while the slot still exists, a new one is seated and rare ones
        /// are announced.
        /// </summary>
        private void TickVisitors(long wallNow)
        {
            // Saves without per-slot clocks get them filled in from now.
            EnsureVisitorSlots(wallNow);

            // A clock further back than the longest refresh is pulled up to within one refresh of
            // now, so a long absence does not roll through every missed arrival.
            var maxRefresh = Data.Visitors.Arrival.RefreshSeconds;
            // capSeconds is the larger end of the refresh range, rounded up, so Min and Max may be
            // given in either order.
            var capSeconds = (long)Math.Ceiling(Math.Max(maxRefresh.Min, maxRefresh.Max));
            for (var slot = 0; slot < State.VisitorSlotRefreshAt.Count; slot++)
            {
                var at = State.VisitorSlotRefreshAt[slot];
                if (at > wallNow) continue;
                // For example, with refresh 300 to 600 and a clock 5000 seconds behind: a roll of
                // 450 puts it at now − 449, then rolls of 320 and 500 carry it to now − 129 and
                // then now + 371. The slot then changes visitor once, not once per missed arrival.
                if (at < wallNow - capSeconds) at = wallNow - RollSeconds(maxRefresh) + 1;
                while (at <= wallNow) at += RollSeconds(Data.Visitors.Arrival.RefreshSeconds);
                State.VisitorSlotRefreshAt[slot] = at;

                RemoveVisitors(v => v.Slot == slot);
                // A slot beyond the current count still has its clock moved forward, but no one is
                // seated there.
                if (slot < VisitorSlots) SeatVisitor(slot, quiet: false);
            }

            // A visitor still standing in a slot the village no longer has is dismissed with it.
            RemoveVisitors(v => v.Slot >= VisitorSlots);
        }

        /// <summary>
        /// Each leaving visitor's weapon is also dropped from State.Gear, since no village hero
        /// holds it and storage has none.
        /// </summary>
        private void RemoveVisitors(Predicate<Visitor> leaving)
        {
            foreach (var gone in State.Visitors.FindAll(leaving))
            {
                State.Visitors.Remove(gone);
                ForgetVisitorGear(gone);
            }
        }

        /// <summary>
        /// A visitor takes a hero id from NextId and a starter weapon entry in State.Gear whether
        /// or not they are ever recruited. Only non-quiet seating of an epic or legendary visitor
        /// raises an event.
        /// </summary>
        private void SeatVisitor(int slot, bool quiet)
        {
            var hero = RollVisitor();
            // A visitor arrives with a common starter weapon of their class.
            hero.Weapon = RollStarterWeapon(hero);
            State.Visitors.Add(new Visitor { Hero = hero, Slot = slot });

            // An epic or legendary visitor is announced in the log.
            var rarityId = Power.PowerMultRarityId(hero);
            if (!quiet && (rarityId == "rarity.epic" || rarityId == "rarity.legendary"))
            {
                var name = Data.Rarities.TryGetValue(rarityId, out var def) ? def.Name : "rare";
                Raise(new VillageEvent
                {
                    Kind = VillageEventKind.RareVisitorArrived,
                    Text = $"{hero.Name}, a {name.ToLowerInvariant()} {Data.Classes[hero.Class].Name}, is waiting at the Inn.",
                    Heroes = new List<int> { hero.Id }
                });
            }
        }

        /// <summary>
        /// Draws whole seconds uniformly between the range's ends, which may come in either order,
        /// rounded and never below 1. For example Min 600 and Max 300 still give 300..600.
        /// </summary>
        private long RollSeconds(Range range)
        {
            var low = Math.Min(range.Min, range.Max);
            var high = Math.Max(range.Min, range.Max);
            return Math.Max(1, (long)Math.Round(low + rng.NextDouble() * (high - low)));
        }

        /// <summary>
        /// Class and profession are drawn independently, each by its own weight table.
        /// </summary>
        private Hero RollVisitor()
        {
            var visitors = Data.Visitors;
            return CreateHero(rng.Weighted(visitors.ClassWeights), rng.Weighted(visitors.ProfessionWeights));
        }

        /// <summary>
        /// Draws in a fixed order: name, epithet chance, epithet if any, then traits and power in
        /// the initializer, then one choice per appearance part. The chance is rolled before the
        /// epithet list is checked, so the draw happens even when no epithets exist.
        /// </summary>
        public Hero CreateHero(string classId, string professionId)
        {
            var cls = Data.Classes[classId];
            var names = Data.Visitors.Names;
            var name = rng.Choice(NamesFor(cls));
            if (rng.Chance(names.EpithetChance) && names.Epithets != null && names.Epithets.Count > 0)
                name = name + " " + rng.Choice(names.Epithets);

            var hero = new Hero
            {
                Id = State.NextId++,
                Name = name,
                Class = classId,
                Profession = professionId,
                Traits = TraitRoll.Roll(Data, classId, rng),
                PowerMult = RollPowerMult()
            };
            foreach (var part in Data.Visitors.Appearance)
                hero.Appearance[part.Key] = rng.Choice(part.Value);
            return hero;
        }

        /// <summary>
        /// Only a class whose Gender is "female", in any letter case, uses the female list. Every
        /// other class, and a null class, uses the male list. Null or empty lists give an empty
        /// array.
        /// </summary>
        public IReadOnlyList<string> NamesFor(ClassDef cls)
        {
            var names = Data.Visitors.Names;
            var list = cls != null && string.Equals(cls.Gender, "female", StringComparison.OrdinalIgnoreCase)
                ? names.Female : names.Male;
            if (list != null && list.Count > 0) return list;
            return Array.Empty<string>();
        }

        public Visitor FindVisitor(int heroId) => State.Visitors.Find(v => v.Hero.Id == heroId);

        /// <summary>
        /// Recruiting is free while the village has no more than PartySize heroes. After that the
        /// base cost grows with the number of heroes and is multiplied by strength to the exponent,
        /// 2.5 by default. For example base 50 plus 10 × 4 heroes = 90, power 1.2 and trait
        /// multiplier 1 gives 90 × 1.2^2.5 ≈ 141.9, so 142.
        /// </summary>
        public int RecruitCost(Hero hero)
        {
            var partySize = Math.Max(1, Data.Rules.Expedition.PartySize);
            if (State.Heroes.Count < partySize + 1) return 0;

            var rules = Data.Economy.Recruitment;
            var baseCost = rules.BaseCost + rules.CostPerHeroInVillage * State.Heroes.Count;
            var powerMult = hero.PowerMult > 0d ? hero.PowerMult : 1d;
            var strength = Math.Max(0.01, powerMult * Power.TraitMultiplier(Data, hero));
            var exponent = rules.PowerCostExponent > 0d ? rules.PowerCostExponent : 2.5;
            return Math.Max(1, (int)Math.Round(baseCost * Math.Pow(strength, exponent)));
        }

        /// <summary>
        /// The population cap is checked before gold, so a full village reports "No room" even when
        /// gold is also short.
        /// </summary>
        public Result CanRecruit(int heroId)
        {
            var visitor = FindVisitor(heroId);
            if (visitor == null) return Result.Fail("That visitor is gone.");
            if (State.Heroes.Count >= PopulationCap) return Result.Fail("No room. Upgrade the Castle.");
            if (State.Gold < RecruitCost(visitor.Hero)) return Result.Fail("Not enough gold.");
            return Result.Success;
        }

        /// <summary>
        /// The price is worked out again before the visitor moves over. The roster has not changed
        /// since the check, so it matches what CanRecruit accepted. The freed slot stays empty
        /// until its clock comes due or NewVisitors runs.
        /// </summary>
        public Result Recruit(int heroId)
        {
            var check = CanRecruit(heroId);
            if (!check.Ok) return check;
            var visitor = FindVisitor(heroId);
            State.Gold -= RecruitCost(visitor.Hero);
            State.Visitors.Remove(visitor);
            State.Heroes.Add(visitor.Hero);
            // Idle heroes, the recruit among them if idle, may swap to a better stored weapon.
            ArmIdleWithHeirlooms();
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.HeroRecruited,
                Text = visitor.Hero.Name + " joined the village.",
                Heroes = new List<int> { visitor.Hero.Id }
            });
            return Result.Success;
        }

        /// <summary>
        /// Always common and at level 1. Null for a class without a weapon type.
        /// </summary>
        internal string RollStarterWeapon(Hero h)
        {
            if (!Data.Classes.TryGetValue(h.Class, out var cls) || string.IsNullOrEmpty(cls.WeaponType)) return null;
            return RollGear(cls.WeaponType, 1, "rarity.common");
        }

        /// <summary>
        /// Only the visitor's weapon is considered; ForgetGear keeps it if the village still stores
        /// or holds that id.
        /// </summary>
        internal void ForgetVisitorGear(Visitor v)
        {
            if (!string.IsNullOrEmpty(v?.Hero?.Weapon)) ForgetGear(new[] { v.Hero.Weapon });
        }

        /// <summary>
        /// Picks a band by weight, treating negative weights as 0, then a uniform value within it.
        /// The result is clamped to 0.85..2 and rounded to two places. For example weights 70, 25,
        /// 5 and a roll of 80 land in the second band: 80 − 70 = 10, then 10 − 25 &lt; 0. The last
        /// band is the fallback if rounding never brings the roll to zero. With no bands or zero
        /// total weight the result is 1.
        /// </summary>
        private double RollPowerMult()
        {
            var bands = Data.Rules.Power?.PowerMultBands;
            if (bands == null || bands.Count == 0) return 1d;

            var total = 0d;
            foreach (var band in bands) total += Math.Max(0d, band.Weight);
            if (total <= 0d) return 1d;

            var roll = rng.NextDouble() * total;
            var picked = bands[bands.Count - 1];
            foreach (var band in bands)
            {
                roll -= Math.Max(0d, band.Weight);
                if (roll <= 0d)
                {
                    picked = band;
                    break;
                }
            }
            var low = Math.Min(picked.Min, picked.Max);
            var high = Math.Max(picked.Min, picked.Max);
            var mult = low >= high ? low : low + rng.NextDouble() * (high - low);
            return Math.Round(Math.Min(2d, Math.Max(0.85, mult)), 2);
        }

        /// <summary>
        /// The combat power for the memorial is taken first, while the hero still carries gear.
        /// Weapon and tool then go back to storage without a capacity check.
        /// </summary>
        public void KillHero(int heroId, string place)
        {
            var hero = FindHero(heroId);
            if (hero == null) return;
            var power = Power.CombatPower(Data, State, hero);
            foreach (var gear in new[] { hero.Weapon, hero.Tool })
            {
                if (!string.IsNullOrEmpty(gear)) AddItem(gear, 1);
            }
            hero.Weapon = null;
            hero.Tool = null;
            // The hero leaves the roster before the bound pieces are forgotten. ForgetGear keeps
            // any piece a roster hero holds, so this order is what lets the bound jewelry be
            // removed.
            State.Heroes.Remove(hero);
            ForgetGear(hero.Bound);
            State.Fallen.Add(new FallenHero
            {
                Name = hero.Name,
                Class = hero.Class,
                Profession = hero.Profession,
                Power = power,
                PowerMult = hero.PowerMult > 0d ? hero.PowerMult : 1d,
                Place = place,
                DiedAt = State.Now
            });
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.HeroDied,
                Text = hero.Name + " fell at " + (place != null && Data.Nodes.TryGetValue(place, out var node) ? node.Name : place) + ".",
                Heroes = new List<int> { hero.Id },
                Definition = place
            });
        }

        // ---------------- the Infirmary ----------------

        /// <summary>Why a hero cannot be sent to the Infirmary, or Ok.</summary>
        public Result CanRest(Hero h)
        {
            // Being wounded is not required: any hero at home may take a free bed.
            if (h == null) return Result.Fail("Unknown hero.");
            if (h.Activity == HeroActivity.Resting) return Result.Fail(h.Name + " is already in the Infirmary.");
            if (h.Activity == HeroActivity.Adventure) return Result.Fail(h.Name + " is away.");
            return FreeBeds <= 0
                ? Result.Fail("Every bed at the Infirmary is taken.")
                : Result.Success;
        }

        /// <summary>Send a hero to rest on a bed, if one is free.</summary>
        public Result SendToRest(int heroId)
        {
            var h = FindHero(heroId);
            var check = CanRest(h);
            if (!check.Ok) return check;
            AdmitToBed(h);
            return Result.Success;
        }

        /// <summary>
        /// Admit a just-returned wounded hero. With a bed free they go to bed; with none they wait
        /// at home, idle and wounded, until one frees up.
        /// </summary>
        public void AdmitWounded(Hero h)
        {
            // Marks the hero wounded and off any shop. With no free bed they become Idle with no
            // heal time, which puts them in WaitingWounded until AdmitWaitingWounded finds a bed.
            if (h == null) return;
            h.Wounded = true;
            h.Building = null;
            if (FreeBeds > 0) AdmitToBed(h);
            else
            {
                h.Activity = HeroActivity.Idle;
                h.HealedAt = 0;
            }
        }

        /// <summary>
        /// The heal time counts from State.Now and is at least 15 seconds. TickInfirmary releases
        /// the hero once it has passed.
        /// </summary>
        private void AdmitToBed(Hero h)
        {
            h.Wounded = true;
            h.Activity = HeroActivity.Resting;
            h.Building = null;
            h.HealedAt = State.Now + Math.Max(15, Data.Rules.Village.InfirmaryHealSeconds);
        }

        /// <summary>Move waiting wounded heroes onto any beds that have since freed up.</summary>
        public void AdmitWaitingWounded()
        {
            // WaitingWounded is a snapshot, so admitting heroes during the loop is fine. Beds go
            // in roster order and the loop stops as soon as none are free.
            foreach (var h in WaitingWounded)
            {
                if (FreeBeds <= 0) return;
                AdmitToBed(h);
            }
        }

        // ---------------- healing ----------------

        /// <summary>Healing potions a use takes.</summary>
        public int PotionsPerHeal => Math.Max(1, Effect(BuildingEffects.PotionsPerHeal));

        /// <summary>Healing potions on hand.</summary>
        public int Potions => !string.IsNullOrEmpty(Exp.Potion?.Item) ? Count(Exp.Potion.Item) : 0;

        /// <summary>Use healing potions on a resting or wounded hero so they get up at once.</summary>
        public Result UsePotion(int heroId)
        {
            // Works on a resting hero or a wounded one waiting for a bed, never on one who is
            // away.
            var h = FindHero(heroId);
            if (h == null || (h.Activity != HeroActivity.Resting && !h.Wounded) || h.Activity == HeroActivity.Adventure)
                return Result.Fail("Nobody to heal.");

            if (Potions < PotionsPerHeal)
                return Result.Fail(
                    $"It takes {PotionsPerHeal} healing potions. The Alchemy Lab brews them.");

            // The count was checked above, so the full PotionsPerHeal is removed. A resting hero's
            // bed frees up, so waiting wounded are admitted before idle heroes are re-armed.
            RemoveItem(Exp.Potion.Item, PotionsPerHeal);
            if (h.Activity == HeroActivity.Resting) h.Activity = HeroActivity.Idle;
            h.HealedAt = 0;
            h.Wounded = false;
            AdmitWaitingWounded();
            ArmIdleWithHeirlooms();

            return Result.Success;
        }

        // ---------------- the endgame ----------------

        public string FinalDungeon => Data.Rules.Endgame.FinalDungeon;

        /// <summary>
        /// Empty when the rules have no endgame section or no chain, so callers can search it
        /// without null checks.
        /// </summary>
        public IReadOnlyList<EndgameChainStep> EndgameChain
        {
            get
            {
                IReadOnlyList<EndgameChainStep> chain = Data.Rules.Endgame?.Chain;
                return chain ?? Array.Empty<EndgameChainStep>();
            }
        }

        public EndgameChainStep ChainStepForDungeon(string dungeonId) =>
            EndgameChain.FirstOrDefault(s => s.Dungeon == dungeonId);

        public EndgameChainStep ChainStepForNode(string nodeId)
        {
            if (!Data.Nodes.TryGetValue(nodeId, out var node) || string.IsNullOrEmpty(node.Dungeon)) return null;
            return ChainStepForDungeon(node.Dungeon);
        }

        /// <summary>
        /// Sites not in the chain always show their power; chain steps show it only when ShowPower
        /// is set.
        /// </summary>
        public bool ShowExpeditionPower(string nodeId)
        {
            var step = ChainStepForNode(nodeId);
            return step == null || step.ShowPower;
        }

        /// <summary>
        /// Sites off the chain, and steps with no prerequisite, are always open. Otherwise the
        /// required dungeon must be in State.Cleared, and the failure message uses its name when
        /// the data has one.
        /// </summary>
        public Result CanEnterSite(string dungeonId)
        {
            var step = ChainStepForDungeon(dungeonId);
            if (step == null) return Result.Success;
            if (string.IsNullOrEmpty(step.RequiresCleared)) return Result.Success;
            if (State.Cleared.Contains(step.RequiresCleared)) return Result.Success;
            var name = Data.Dungeons.TryGetValue(step.RequiresCleared, out var dungeon) ? dungeon.Name : step.RequiresCleared;
            return Result.Fail("Locked. Complete " + name + " first.");
        }

        /// <summary>
        /// Runs once: later calls return at once, so FinishedAfter keeps the first expedition
        /// count.
        /// </summary>
        public void FinishGame(int expedition)
        {
            if (State.Finished) return;
            State.Finished = true;
            State.FinishedAfter = expedition;
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.GameFinished,
                Text = $"{Data.Dungeons[FinalDungeon].Name} is free. The tale ends after {expedition} expeditions.",
                Definition = FinalDungeon
            });
        }

        // ---------------- prestige ----------------

        public PrestigeBonuses PrestigeBonus
        {
            // The bonus is linear in prestige level. For example PerLevel.Gold 0.05 at level 3
            // gives a Gold bonus of 0.15.
            get
            {
                if (bonusLevel != State.Prestige.Level)
                {
                    var perLevel = Data.Rules.Prestige.PerLevel;
                    var level = State.Prestige.Level;
                    bonus = new PrestigeBonuses { Gold = perLevel.Gold * level, Production = perLevel.Production * level };
                    bonusLevel = level;
                }
                return bonus;
            }
        }

        /// <summary>
        /// For example 100 gold with a 0.15 bonus gives 115, rounded to the nearest whole.
        /// </summary>
        public int WithGoldBonus(int gold) => (int)Math.Round(gold * (1d + PrestigeBonus.Gold));

        public List<PrestigeLine> PrestigeScore()
        {
            var points = Data.Rules.Prestige.Points;
            var heroes = State.Heroes;
            var bosses = Data.Dungeons.Values.Count(d => d.Boss && State.Cleared.Contains(d.Id));
            // Upgrades count only levels above each building's starting level, and never
            // negatively per building.
            var upgrades = Data.BuildingList.Sum(b => Math.Max(0, Level(b.Id) - b.StartingLevel));
            var lines = new List<PrestigeLine>
            {
                new PrestigeLine { Label = "Bosses slain", Count = bosses, Points = bosses * points.PerBoss },
                new PrestigeLine { Label = "Heroes in the village", Count = heroes.Count, Points = heroes.Count * points.PerHero },
                new PrestigeLine { Label = "Building upgrades", Count = upgrades, Points = upgrades * points.PerBuildingLevel }
            };
            if (State.Finished)
            {
                lines.Add(new PrestigeLine { Label = "The final boss", Count = 1, Points = points.FinalBoss });
                // For example par 40 and a finish after 32 expeditions gives 8 under par, each
                // worth PerExpeditionUnderPar. Finishing at or over par gives 0.
                var underPar = Math.Max(0, points.ExpeditionPar - State.FinishedAfter);
                lines.Add(new PrestigeLine
                {
                    Label = $"Swiftness ({State.FinishedAfter} expeditions, par {points.ExpeditionPar})",
                    Count = underPar,
                    Points = underPar * points.PerExpeditionUnderPar
                });
            }
            return lines;
        }

        public int PrestigeGain => PrestigeScore().Sum(l => l.Points);

        /// <summary>Prestige xp needed to leave <paramref name="level"/>; 0 at the top.</summary>
        public int PrestigeToNext(int level)
        {
            // LevelCosts[level] is the xp needed to leave that level. A level at or past the end
            // of the list is the top and costs 0.
            var costs = Data.Rules.Prestige.LevelCosts;
            return level >= costs.Count ? 0 : costs[level];
        }

        /// <summary>The prestige the next run starts with.</summary>
        public PrestigeState NextPrestige()
        {
            // Builds the next run's prestige without touching State.Prestige; the caller hands it
            // to NewGame. Xp pays for levels while it can: with costs [100, 200], level 0, xp 50
            // and a gain of 280 make 330, which becomes level 1 with 230, then level 2 with 30. At
            // the top, xp is reset to 0.
            var current = State.Prestige;
            var next = new PrestigeState
            {
                Level = current.Level,
                Xp = current.Xp + PrestigeGain,
                Runs = current.Runs + 1,
                BestExpeditions = current.BestExpeditions
            };
            while (PrestigeToNext(next.Level) > 0 && next.Xp >= PrestigeToNext(next.Level))
            {
                next.Xp -= PrestigeToNext(next.Level);
                next.Level++;
            }
            if (PrestigeToNext(next.Level) == 0) next.Xp = 0;
            // A BestExpeditions of 0 means no finished run yet, so the first finish always sets
            // it.
            if (State.Finished && (next.BestExpeditions == 0 || State.FinishedAfter < next.BestExpeditions))
                next.BestExpeditions = State.FinishedAfter;
            return next;
        }

        public Result CanStartOver() =>
            State.Finished ? Result.Success : Result.Fail("The final boss still lives.");

        // ---------------- expeditions ----------------

        private ExpeditionRules Exp => Data.Rules.Expedition ?? new ExpeditionRules();

        /// <summary>
        /// Wounded heroes are idle while waiting for a bed but are not counted here.
        /// </summary>
        public IEnumerable<Hero> IdleHeroes() => State.Heroes.Where(h => h.Activity == HeroActivity.Idle && !h.Wounded);

        /// <summary>
        /// Whole parties only: 7 idle heroes with a party size of 3 allow 2 expeditions.
        /// </summary>
        public int MaxParallelExpeditions() => IdleHeroes().Count() / Math.Max(1, Exp.PartySize);

        /// <summary>
        /// The cooldown ends when State.Now reaches the stored time.
        /// </summary>
        public bool SiteOnCooldown(string nodeId) =>
            State.SiteCooldowns != null && State.SiteCooldowns.TryGetValue(nodeId, out var until) && until > State.Now;

        public long SiteCooldownRemaining(string nodeId) =>
            SiteOnCooldown(nodeId) ? State.SiteCooldowns[nodeId] - State.Now : 0L;

        /// <summary>
        /// A run with a report has returned, so only runs still out count.
        /// </summary>
        public bool SiteHasActiveExpedition(string nodeId) =>
            State.ExpeditionRuns != null && State.ExpeditionRuns.Any(e => e.Report == null && e.Node == nodeId);

        /// <summary>
        /// Only dungeon, point-of-interest, wilderness and resource nodes can be sent to; the
        /// village node never can.
        /// </summary>
        public bool ExpeditionSiteAllowed(MapNodeDef node) =>
            node != null && node.Type != NodeType.Village
            && (node.Type == NodeType.Dungeon || node.Type == NodeType.Poi
                || node.Type == NodeType.Wilderness || node.Type == NodeType.Resource);

        /// <summary>
        /// Normal and any other value fall to the default arm of each of these tables.
        /// </summary>
        public double DifficultyPowerMult(ExpeditionDifficulty d) => d switch
        {
            ExpeditionDifficulty.Heroic => 1.55,
            ExpeditionDifficulty.Mythic => 2.25,
            _ => 1d
        };

        public double DifficultyDurationMult(ExpeditionDifficulty d) => d switch
        {
            ExpeditionDifficulty.Heroic => 1.25,
            ExpeditionDifficulty.Mythic => 1.55,
            _ => 1d
        };

        public double DifficultyRarityLuck(ExpeditionDifficulty d) => d switch
        {
            ExpeditionDifficulty.Heroic => 1.45,
            ExpeditionDifficulty.Mythic => 1.75,
            _ => 1d
        };

        public double DifficultyGearChance(ExpeditionDifficulty d) => d switch
        {
            ExpeditionDifficulty.Heroic => 0.7,
            ExpeditionDifficulty.Mythic => 0.9,
            _ => 0.55
        };

        /// <summary>
        /// The base is at least 60 seconds and is truncated after scaling. For example 300 gives
        /// 300, 375 for Heroic and 480 for Mythic.
        /// </summary>
        public int DifficultyCooldown(ExpeditionDifficulty d)
        {
            var cooldown = Math.Max(60, Exp.CooldownSeconds);
            return d switch
            {
                ExpeditionDifficulty.Heroic => (int)(cooldown * 1.25),
                ExpeditionDifficulty.Mythic => (int)(cooldown * 1.6),
                _ => cooldown
            };
        }

        /// <summary>
        /// A chain step with PowerFrom is priced from the strongest land site: "max_non_sea_mythic"
        /// uses its Mythic power and any other value its Normal power, times the step's multiplier
        /// and the difficulty. For example basis 900, multiplier 1.5 and Heroic 1.55 give 2092.5.
        /// Other sites use their level, and an unknown node uses the level-less fallback.
        /// </summary>
        public double RecommendedPower(string nodeId, ExpeditionDifficulty difficulty)
        {
            var step = ChainStepForNode(nodeId);
            if (step != null && !string.IsNullOrEmpty(step.PowerFrom))
            {
                var mult = step.PowerMult > 0d ? step.PowerMult : 1d;
                var basis = step.PowerFrom == "max_non_sea_mythic" ? MaxNonSeaMythicPower() : MaxNonSeaNormalPower();
                return basis * mult * DifficultyPowerMult(difficulty);
            }
            if (!Data.Nodes.TryGetValue(nodeId, out var node)) return LevelBasedRecommendedPower(null, difficulty);
            return LevelBasedRecommendedPower(node, difficulty);
        }

        /// <summary>The strongest level-based site on land at <paramref name="difficulty"/>.</summary>
        public double MaxNonSeaPower(ExpeditionDifficulty difficulty)
        {
            var max = 0d;
            foreach (var node in Data.Map.Nodes)
            {
                if (string.Equals(node.Region, "sea", StringComparison.OrdinalIgnoreCase) || !ExpeditionSiteAllowed(node) || node.Level == null)
                    continue;
                var step = ChainStepForDungeon(node.Dungeon);
                if (step == null || string.IsNullOrEmpty(step.PowerFrom))
                    max = Math.Max(max, LevelBasedRecommendedPower(node, difficulty));
            }
            return max > 0d ? max : LevelBasedRecommendedPower(null, difficulty);
        }

        public double MaxNonSeaNormalPower() => MaxNonSeaPower(ExpeditionDifficulty.Normal);

        public double MaxNonSeaMythicPower() => MaxNonSeaPower(ExpeditionDifficulty.Mythic);

        /// <summary>
        /// Without a node level: party size × BaseCombat × difficulty. Otherwise per hero it is
        /// BaseCombat plus the gear budget at the site's minimum level times
        /// RecommendedRarityPower. For example party 3, base 10, budget 5 + 2 × (4 − 1) = 11,
        /// rarity 1.2 gives 3 × (10 + 13.2) = 69.6 on Normal. Level-1 sites are further scaled by
        /// StartingSitePowerMult when it is set and not 1.
        /// </summary>
        private double LevelBasedRecommendedPower(MapNodeDef node, ExpeditionDifficulty difficulty)
        {
            var baseCombat = Data.Rules.Power?.BaseCombat ?? 10d;
            var partySize = Math.Max(1, Exp.PartySize);
            if (node?.Level == null) return partySize * baseCombat * DifficultyPowerMult(difficulty);

            double level = node.Level.Min;
            var gear = Data.Rules.Gear;
            var budget = gear.BudgetBase + gear.BudgetPerLevel * Math.Max(0d, level - 1d);
            var rarity = Exp.RecommendedRarityPower > 0d ? Exp.RecommendedRarityPower : 1d;
            var perHero = baseCombat + budget * rarity;
            var power = partySize * perHero * DifficultyPowerMult(difficulty);
            if (level <= 1d && Exp.StartingSitePowerMult > 0d && Exp.StartingSitePowerMult != 1d)
                power *= Exp.StartingSitePowerMult;
            return power;
        }

        /// <summary>
        /// The start node is 0 steps away. When Routes.TravelSteps gives a negative count the
        /// distance is taken as 3 steps.
        /// </summary>
        public int TravelStepsTo(string nodeId)
        {
            var start = Data.Map.StartNode;
            if (nodeId == start) return 0;
            var steps = Routes.TravelSteps(Data, start, nodeId);
            return steps >= 0 ? steps : 3;
        }

        /// <summary>
        /// Travel out and back plus time at the site, where site time is at least 60 seconds plus
        /// 30 per step. For example 2 steps at 30 seconds each give 120 of travel, and SiteSeconds
        /// 90 gives 150 at the site. That is 270, × 1.25 for Heroic = 337.5, rounded to 338. A
        /// swift brew multiplies by its Value. The total is at least 60.
        /// </summary>
        public int DurationSeconds(string nodeId, ExpeditionDifficulty difficulty, string potion = null)
        {
            var steps = TravelStepsTo(nodeId);
            var travel = steps * 2 * Exp.SecondsPerMapStep;
            var atSite = Math.Max(60, Exp.SiteSeconds) + steps * 30;
            var swift = Brew(potion)?.Effect == "swift" ? Brew(potion).Value : 1d;
            return Math.Max(60, (int)Math.Round((travel + atSite) * DifficultyDurationMult(difficulty) * swift));
        }

        /// <summary>The expedition brew made from <paramref name="itemId"/>, or null.</summary>
        public BrewRules Brew(string itemId)
        {
            // Finds a brew by item id among the expedition rules; no id, or no matching brew,
            // gives null.
            if (string.IsNullOrEmpty(itemId)) return null;
            return Exp.Brews?.FirstOrDefault(b => b.Item == itemId);
        }

        /// <summary>
        /// Only brews with at least one unit stored.
        /// </summary>
        public List<string> BrewsInStock() =>
            (Exp.Brews ?? new List<BrewRules>()).Where(b => Count(b.Item) > 0).Select(b => b.Item).ToList();

        /// <summary>
        /// Rations: per hero, the base (at least 1) plus the per-step amount, scaled by the
        /// difficulty's duration factor and rounded up for the party, never below one per hero. For
        /// example 2 + 2 × 0.5 = 3, × 1.25 = 3.75, × 3 heroes = 11.25, so 12. Gold is the
        /// recommended power times GoldPerRecommendedPower, rounded up, at least 1.
        /// </summary>
        public (int rations, int gold) ExpeditionCost(string nodeId, ExpeditionDifficulty difficulty, int partySize)
        {
            var size = Math.Max(1, partySize);
            var steps = TravelStepsTo(nodeId);
            double perHero = Math.Max(1, Exp.RationsPerHeroBase) + steps * Math.Max(0d, Exp.RationsPerHeroPerMapStep);
            perHero *= DifficultyDurationMult(difficulty);
            var rations = Math.Max(size, (int)Math.Ceiling(size * perHero));
            var gold = Math.Max(1, (int)Math.Ceiling(RecommendedPower(nodeId, difficulty) * Exp.GoldPerRecommendedPower));
            return (rations, gold);
        }

        /// <summary>Where a party on the road is: its phase, the path it walks and how far along
        /// it.</summary>
        public bool TryExpeditionMapSpot(ExpeditionRun run, out ExpeditionPhase phase, out List<string> path, out float tAlong)
        {
            phase = ExpeditionPhase.Done;
            path = null;
            tAlong = 0f;
            if (run == null || run.Report != null) return false;

            var span = (double)Math.Max(1L, run.CompletesAt - run.StartedAt);
            var progress = Math.Max(0d, Math.Min(1d, (State.Now - run.StartedAt) / span));
            var start = Data.Map.StartNode;
            var outbound = new List<string> { start };
            outbound.AddRange(Routes.Find(Data, start, run.Node) ?? new List<string>());
            var homeward = new List<string> { run.Node };
            homeward.AddRange(Routes.Find(Data, run.Node, start) ?? new List<string>());

            if (progress < 0.4)
            {
                phase = ExpeditionPhase.Outbound;
                path = outbound;
                tAlong = (float)(progress / 0.4);
            }
            else if (progress < 0.6)
            {
                phase = ExpeditionPhase.AtSite;
                path = outbound;
                tAlong = 1f;
            }
            else
            {
                phase = ExpeditionPhase.Returning;
                path = homeward;
                tAlong = (float)((progress - 0.6) / 0.4);
            }
            return path != null && path.Count > 0;
        }

        /// <summary>
        /// The first failing check decides the message. A potion must be an expedition brew that is
        /// in storage. The site must be allowed, unlocked, off cooldown and free of other parties.
        /// The party must be exactly PartySize distinct heroes, each Idle and unwounded, and the
        /// village must afford the gold and rations for that party.
        /// </summary>
        public Result CanStartExpedition(IReadOnlyList<int> heroIds, string nodeId, ExpeditionDifficulty difficulty, string potion = null)
        {
            if (!string.IsNullOrEmpty(potion))
            {
                if (Brew(potion) == null) return Result.Fail("That potion is for the Infirmary.");
                if (Count(potion) <= 0) return Result.Fail("No such potion in storage.");
            }
            if (!Data.Nodes.TryGetValue(nodeId, out var node)) return Result.Fail("Unknown place.");
            if (!ExpeditionSiteAllowed(node)) return Result.Fail("Nothing to do here.");
            if (!string.IsNullOrEmpty(node.Dungeon))
            {
                var entry = CanEnterSite(node.Dungeon);
                if (!entry.Ok) return entry;
            }
            if (difficulty != ExpeditionDifficulty.Normal && (ChainStepForNode(nodeId)?.NormalOnly ?? false))
                return Result.Fail("This lair has only one way in.");
            if (SiteOnCooldown(nodeId)) return Result.Fail("That place needs time to recover.");
            if (SiteHasActiveExpedition(nodeId)) return Result.Fail("A party is already bound for that place.");
            if (heroIds == null || heroIds.Count != Exp.PartySize) return Result.Fail($"Take a party of {Exp.PartySize}.");
            if (heroIds.Distinct().Count() != heroIds.Count) return Result.Fail("A hero cannot fill two places.");
            foreach (var id in heroIds)
            {
                var h = FindHero(id);
                if (h == null) return Result.Fail("Unknown hero.");
                if (h.Activity != HeroActivity.Idle) return Result.Fail(h.Name + " is not free.");
                if (h.Wounded) return Result.Fail(h.Name + " is wounded — waiting for an Infirmary bed.");
            }
            var (rations, gold) = ExpeditionCost(nodeId, difficulty, heroIds.Count);
            if (State.Gold < gold) return Result.Fail("Not enough gold.");
            if (Count(Data.Rules.Food.Item) < rations) return Result.Fail("Not enough rations.");
            return Result.Success;
        }

        public Result StartExpedition(IReadOnlyList<int> heroIds, string nodeId, ExpeditionDifficulty difficulty, string potion = null)
        {
            // An empty potion string is treated as none, so it is neither checked nor consumed.
            if (string.IsNullOrEmpty(potion)) potion = null;
            var check = CanStartExpedition(heroIds, nodeId, difficulty, potion);
            if (!check.Ok) return check;

            var party = heroIds.Select(FindHero).ToList();
            var (rations, gold) = ExpeditionCost(nodeId, difficulty, party.Count);
            State.Gold -= gold;
            RemoveItem(Data.Rules.Food.Item, rations);
            // Party power, including any brew and the site's current conditions, is fixed here.
            // Later changes in gear or conditions do not alter how this run resolves.
            var partyPower = ExpeditionPartyPower(nodeId, party, null, potion);
            if (potion != null) RemoveItem(potion, 1);

            // The site's rolled conditions travel with the run and are removed from the site.
            // RollDungeonConditions skips occupied and cooling sites, so the site gets fresh
            // conditions only once its cooldown has passed.
            var conditions = State.DungeonConditions != null && State.DungeonConditions.TryGetValue(nodeId, out var rolled)
                ? rolled.ToList() : new List<string>();
            State.DungeonConditions?.Remove(nodeId);
            var sitePower = RecommendedPower(nodeId, difficulty);
            var duration = DurationSeconds(nodeId, difficulty, potion);
            State.ExpeditionRuns ??= new List<ExpeditionRun>();

            var run = new ExpeditionRun
            {
                Id = State.NextId++,
                Node = nodeId,
                Difficulty = difficulty,
                StartedAt = State.Now,
                CompletesAt = State.Now + duration,
                PartyPower = partyPower,
                SitePower = sitePower,
                Conditions = conditions,
                Potion = potion
            };
            // Party members leave their shops, so shop work stops for them until they return and
            // are assigned again.
            foreach (var h in party)
            {
                h.Activity = HeroActivity.Adventure;
                h.Building = null;
                run.Party.Add(new ExpeditionMember { Hero = h.Id, Name = h.Name, Class = h.Class });
            }
            State.ExpeditionRuns.Add(run);
            // Counts departures. FinishGame records this count when the final dungeon is cleared.
            State.Expeditions++;
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.ExpeditionDeparted,
                Text = $"{party.Count} heroes left for {Data.Nodes[nodeId].Name} ({difficulty}).",
                Heroes = heroIds.ToList(),
                Definition = nodeId
            });
            SyncRng();
            return Result.Success;
        }

        /// <summary>
        /// The conditions currently rolled for a site; none once a party has taken them away or
        /// before any are rolled.
        /// </summary>
        public IReadOnlyList<DungeonConditionDef> ConditionsAt(string nodeId)
        {
            if (State.DungeonConditions == null || !State.DungeonConditions.TryGetValue(nodeId, out var ids))
                return Array.Empty<DungeonConditionDef>();
            return Conditions(ids);
        }

        /// <summary>
        /// Party combat power times a power brew's boost, times the condition factor. For example
        /// 300 with a 0.2 power brew gives 360, and a 0.9 condition factor gives 324. A ward brew
        /// keeps penalties out of that factor. Passing a breakdown list collects each condition's
        /// part.
        /// </summary>
        public double ExpeditionPartyPower(string nodeId, IEnumerable<Hero> party, List<ConditionEffect> breakdown = null, string potion = null)
        {
            var heroes = party.ToList();
            var brew = Brew(potion);
            var boost = brew?.Effect == "power" ? 1d + brew.Value : 1d;
            return Power.PartyCombatPower(Data, State, heroes) * boost
                   * ConditionMultiplier(ConditionsAt(nodeId), heroes, breakdown, brew?.Effect == "ward");
        }

        /// <summary>
        /// Only destination nodes with no conditions yet, not cooling down and with no party bound
        /// there get a roll. Existing rolls stay until a party carries them off.
        /// </summary>
        private void RollDungeonConditions()
        {
            State.DungeonConditions ??= new Dictionary<string, List<string>>();
            foreach (var node in Data.Map.Nodes)
            {
                if (node.IsDestination && !State.DungeonConditions.ContainsKey(node.Id)
                    && !SiteOnCooldown(node.Id) && !SiteHasActiveExpedition(node.Id))
                    State.DungeonConditions[node.Id] = RollConditions(node.Region);
            }
        }

        /// <summary>
        /// First picks none, bonus, penalty or both by the configured weights, then draws at most
        /// one bonus and one penalty from conditions listed for the region. For example a "both"
        /// pick in a region with no penalty conditions yields a single bonus.
        /// </summary>
        private List<string> RollConditions(string region)
        {
            var weights = Data.ConditionRoll;
            var choices = new (bool bonus, bool penalty, double weight)[]
            {
                (false, false, weights.None),
                (true, false, weights.Bonus),
                (false, true, weights.Penalty),
                (true, true, weights.Both)
            };
            var pick = rng.WeightedBy(choices, c => c.weight);
            var picked = new List<string>();

            void Pick(bool bonus)
            {
                var pool = Data.DungeonConditions.Values.Where(c => c.IsBonus == bonus && c.Regions.Contains(region)).ToList();
                if (pool.Count > 0) picked.Add(rng.Choice(pool).Id);
            }

            if (pick.bonus) Pick(true);
            if (pick.penalty) Pick(false);
            return picked;
        }

        /// <summary>
        /// Only heroes still on the roster take part in resolving; a missing member is left out.
        /// The report is stored on the run, which stays in the list until AcknowledgeExpedition
        /// removes it. The cooldown starts at State.Now, not at CompletesAt.
        /// </summary>
        private void CompleteExpedition(ExpeditionRun run)
        {
            if (run.Report != null) return;
            var heroes = new List<Hero>();
            foreach (var member in run.Party)
            {
                var h = FindHero(member.Hero);
                if (h != null) heroes.Add(h);
            }
            var report = ResolveExpedition(run, heroes);
            run.Report = report;
            ApplyExpeditionResult(run, report);
            State.SiteCooldowns[run.Node] = State.Now + DifficultyCooldown(run.Difficulty);
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.ExpeditionReturned,
                Text = report.Narrative,
                Gold = report.Gold,
                Reputation = report.Reputation,
                Items = report.Loot.Count > 0 ? report.Loot.Select(SnapshotLoot).ToList() : null,
                Heroes = run.Party.Select(p => p.Hero).ToList(),
                Definition = run.Node
            });
            SyncRng();
        }

        /// <summary>A copy of a loot line with its label and icon, so the log still reads right
        /// after the gear is sold.</summary>
        private ItemStack SnapshotLoot(ItemStack s)
        {
            var snapshot = new ItemStack(s.Item, s.Quantity);
            var def = Item(s.Item);
            if (def == null)
            {
                snapshot.Label = IsGear(s.Item) ? "Gear" : s.Item;
                return snapshot;
            }
            snapshot.Icon = def.Icon;
            if (IsGear(s.Item))
            {
                var rarity = def.Rarity != null && Data.Rarities.TryGetValue(def.Rarity, out var r) ? r.Name : "";
                var power = Power.ItemCombatPower(Data, State, s.Item);
                snapshot.Label = $"{rarity} {def.Name} · lv {def.ItemLevel} · {power:0} power".Trim();
            }
            else snapshot.Label = def.Name;
            return snapshot;
        }

        /// <summary>
        /// The party-to-site ratio is jittered by up to ±OutcomeLuck. For example 300 against 250
        /// is 1.2, which becomes anywhere from 1.08 to 1.32 with luck 0.1, before being turned into
        /// an outcome. Site power below 1 counts as 1.
        /// </summary>
        private ExpeditionReport ResolveExpedition(ExpeditionRun run, List<Hero> heroes)
        {
            var report = new ExpeditionReport { PartyPower = run.PartyPower, SitePower = Math.Max(1d, run.SitePower) };
            var luck = Math.Max(0d, Exp.OutcomeLuck);
            var ratio = report.PartyPower / report.SitePower * (1d + (rng.NextDouble() * 2d - 1d) * luck);
            // A recalled run cannot win outright: it comes home as Fled when the jittered ratio
            // reaches HardWonRatio and as Pyrrhic otherwise.
            var outcome = run.Recalled
                ? (ratio >= Exp.HardWonRatio ? ExpeditionOutcome.Fled : ExpeditionOutcome.Pyrrhic)
                : TierFromRatio(ratio);

            // Trait effects are gathered hero by hero. A fleeing trait can break nerve only
            // outside the valley and forest regions, with a 35% chance, and each such event uses
            // up one of MaxEventsFromTraits. Once none are left the scan stops, so later heroes'
            // loot and death effects are not counted.
            var eventsLeft = Exp.MaxEventsFromTraits;
            var nerveBroke = false;
            var standFast = false;
            var lootScale = 1d;
            var deathBias = 0d;
            var region = Data.Nodes.TryGetValue(run.Node, out var node) ? node.Region : null;
            var earlyRegion = string.Equals(region, "valley", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(region, "forest", StringComparison.OrdinalIgnoreCase);

            foreach (var hero in heroes)
            {
                if (eventsLeft <= 0) break;
                foreach (var traitId in hero.Traits ?? Enumerable.Empty<string>())
                {
                    if (eventsLeft <= 0) break;
                    if (!Data.Traits.TryGetValue(traitId, out var trait)) continue;
                    if (!earlyRegion && TraitTriggersFlee(trait, hero.Class) && rng.Chance(0.35))
                    {
                        nerveBroke = true;
                        report.Events.Add(hero.Name + "'s " + trait.Name + " nearly broke their nerve.");
                        eventsLeft--;
                    }
                    if (TraitForbidsFlee(trait)) standFast = true;
                    lootScale *= TraitLootScale(trait, hero.Class);
                    deathBias += TraitDeathBias(trait);
                }
            }

            if (!run.Recalled)
            {
                // Broken nerve turns anything short of Triumph into Fled unless some hero stands
                // fast. Standing fast turns a Fled outcome into Pyrrhic when the jittered ratio
                // reaches PyrrhicRatio, and into Wipe otherwise.
                if (nerveBroke && !standFast && outcome != ExpeditionOutcome.Triumph) outcome = ExpeditionOutcome.Fled;
                if (standFast && outcome == ExpeditionOutcome.Fled)
                    outcome = ratio >= Exp.PyrrhicRatio ? ExpeditionOutcome.Pyrrhic : ExpeditionOutcome.Wipe;
            }

            // Casualties use the planned ratio without jitter, so luck shifts the outcome tier but
            // not the death and wound chances.
            ApplyCasualties(run, heroes, outcome, deathBias, report.PartyPower / report.SitePower, earlyRegion, report);
            // A party with no survivors is a Wipe whatever tier it had reached.
            if (run.Party.Count(m => !m.Dead) == 0) outcome = ExpeditionOutcome.Wipe;
            report.Outcome = outcome;

            // Gold and loot use the outcome scale times the traits' loot scale. Reputation uses
            // only the outcome scale: for example site power 400 × PerDungeonPower 0.05 × 1 for
            // HardWon gives 20. A Wipe earns none of the three.
            var scale = LootScaleFor(outcome) * lootScale;
            if (outcome != ExpeditionOutcome.Wipe)
            {
                report.Gold = RollGold(run, outcome, scale);
                report.Loot = RollExpeditionLoot(run, outcome, scale);
                report.Reputation = (int)Math.Round(run.SitePower * Data.Rules.Reputation.PerDungeonPower * LootScaleFor(outcome));
            }
            report.Narrative = BuildNarrative(run, report);
            return report;
        }

        private static double LootScaleFor(ExpeditionOutcome o) => o switch
        {
            ExpeditionOutcome.Triumph => 1.2,
            ExpeditionOutcome.HardWon => 1d,
            ExpeditionOutcome.Pyrrhic => 0.55,
            ExpeditionOutcome.Fled => 0.25,
            _ => 0d
        };

        /// <summary>
        /// Thresholds are tested from best to worst, so a ratio meeting TriumphRatio never reaches
        /// the lower tests.
        /// </summary>
        private ExpeditionOutcome TierFromRatio(double ratio)
        {
            if (ratio >= Exp.TriumphRatio) return ExpeditionOutcome.Triumph;
            if (ratio >= Exp.HardWonRatio) return ExpeditionOutcome.HardWon;
            if (ratio >= Exp.PyrrhicRatio) return ExpeditionOutcome.Pyrrhic;
            if (ratio >= Exp.FledRatio) return ExpeditionOutcome.Fled;
            return ExpeditionOutcome.Wipe;
        }

        /// <summary>Chance of each hero dying at a planned power ratio; none at even odds or
        /// better.</summary>
        public double DeathChance(double ratio)
        {
            if (ratio >= 1d) return 0d;
            var rules = Exp.Casualty ?? new CasualtyRules();
            var shortfall = Math.Min(1d, 1d - ratio);
            return Math.Min(rules.DeathMax, rules.DeathLinear * shortfall + rules.DeathQuadratic * shortfall * shortfall);
        }

        /// <summary>
        /// From even odds the chance falls linearly to 0 at WoundFreeRatio; below even it rises to
        /// WoundMax at WoundMaxRatio. For example WoundAtEven 0.2 and free ratio 1.5 at ratio 1.25
        /// give 0.2 × 0.25 / 0.5 = 0.1. With WoundMaxRatio 0.5 and WoundMax 0.6, ratio 0.75 gives
        /// 0.2 + 0.4 × 0.5 = 0.4.
        /// </summary>
        public double WoundChance(double ratio)
        {
            var rules = Exp.Casualty ?? new CasualtyRules();
            if (ratio >= 1d)
                return Math.Max(0d, rules.WoundAtEven * (rules.WoundFreeRatio - ratio) / Math.Max(0.01, rules.WoundFreeRatio - 1d));
            var shortfall = Math.Min(1d, (1d - ratio) / Math.Max(0.01, 1d - rules.WoundMaxRatio));
            return rules.WoundAtEven + (rules.WoundMax - rules.WoundAtEven) * shortfall;
        }

        /// <summary>
        /// An empty party has no risk. Otherwise the answer is whether DeathChance is above zero at
        /// the planned ratio, that is, whether the party's power falls below the site's.
        /// </summary>
        public bool HasDeathRisk(string nodeId, ExpeditionDifficulty difficulty, IEnumerable<Hero> party, string potion = null)
        {
            var heroes = party.ToList();
            if (heroes.Count == 0) return false;
            return DeathChance(ExpeditionPartyPower(nodeId, heroes, null, potion) / Math.Max(1d, RecommendedPower(nodeId, difficulty))) > 0d;
        }

        /// <summary>
        /// Every member rolls in turn: death first, then escape, then wounds, so each gets at most
        /// one result. The party's summed deathBias adds one percentage point per unit to each
        /// member, but only when the base death chance is above zero. Early regions scale death by
        /// EarlyRegionDeathScale, 0.4 by default, and death is capped at 0.95.
        /// </summary>
        private void ApplyCasualties(ExpeditionRun run, List<Hero> heroes, ExpeditionOutcome outcome, double deathBias,
                                     double planned, bool earlyRegion, ExpeditionReport report)
        {
            var rules = Exp.Casualty ?? new CasualtyRules();
            var death = DeathChance(planned);
            var wound = WoundChance(planned);
            foreach (var member in run.Party)
            {
                var h = heroes.Find(x => x.Id == member.Hero);
                if (h == null) continue;

                var dies = death > 0d ? death + deathBias * 0.01 : 0d;
                if (earlyRegion) dies *= rules.EarlyRegionDeathScale > 0d ? rules.EarlyRegionDeathScale : 0.4;

                // Escape is possible only on Wipe or Fled. A fleeing trait adds 0.25, and any
                // trait that forbids fleeing sets it back to 0.
                var escape = outcome == ExpeditionOutcome.Wipe ? rules.WipeEscape
                           : outcome == ExpeditionOutcome.Fled ? rules.FledEscape
                           : 0d;
                if (escape > 0d && h.Traits != null
                    && h.Traits.Any(t => Data.Traits.TryGetValue(t, out var trait) && TraitTriggersFlee(trait, h.Class)))
                    escape += 0.25;
                if (h.Traits != null && h.Traits.Any(t => Data.Traits.TryGetValue(t, out var trait) && TraitForbidsFlee(trait)))
                    escape = 0d;

                if (rng.Chance(Math.Max(0d, Math.Min(0.95, dies))))
                {
                    member.Dead = true;
                    report.Events.Add(h.Name + " died.");
                }
                else if (escape > 0d && rng.Chance(escape))
                {
                    member.Fled = true;
                    report.Events.Add(h.Name + " fled.");
                }
                else if (rng.Chance(wound))
                {
                    member.Wounded = true;
                    report.Events.Add(h.Name + " returned wounded.");
                }
            }
        }

        /// <summary>
        /// Base gold is site power × GoldPerRecommendedPower × 1.4 × loot scale × difficulty. For
        /// example 500 × 0.2 × 1.4 × 1 × 1.8 for Mythic gives 252, then a bonus of 0 to 84, a third
        /// of it, is added before the prestige bonus. A Fled party gets no bonus roll and can come
        /// home with 0.
        /// </summary>
        private int RollGold(ExpeditionRun run, ExpeditionOutcome outcome, double lootScale)
        {
            var difficulty = run.Difficulty switch
            {
                ExpeditionDifficulty.Heroic => 1.35,
                ExpeditionDifficulty.Mythic => 1.8,
                _ => 1d
            };
            var gold = (int)Math.Round(run.SitePower * Math.Max(0d, Exp.GoldPerRecommendedPower) * 1.4 * lootScale * difficulty);
            if (outcome == ExpeditionOutcome.Fled) return WithGoldBonus(Math.Max(0, gold));
            return WithGoldBonus(Math.Max(1, gold + rng.Between(0, Math.Max(1, gold / 3))));
        }

        /// <summary>
        /// Fled and Wipe bring no gear. The chance per roll is the difficulty's gear chance times
        /// loot scale, plus 0.15 at site power 800 or more, capped at 0.95. Mythic rolls twice,
        /// Heroic has an even chance of two, and site power 1200 or more ensures two. The fortune
        /// brew multiplies rarity luck.
        /// </summary>
        private List<ItemStack> RollExpeditionLoot(ExpeditionRun run, ExpeditionOutcome outcome, double lootScale)
        {
            var loot = new List<ItemStack>();
            if (outcome == ExpeditionOutcome.Fled || outcome == ExpeditionOutcome.Wipe) return loot;

            var chance = DifficultyGearChance(run.Difficulty) * lootScale;
            if (run.SitePower >= 800d) chance = Math.Min(0.95, chance + 0.15);
            var rolls = run.Difficulty == ExpeditionDifficulty.Mythic ? 2
                      : run.Difficulty == ExpeditionDifficulty.Heroic ? (rng.Chance(0.5) ? 2 : 1)
                      : 1;
            if (run.SitePower >= 1200d) rolls = Math.Max(rolls, 2);

            var center = DungeonLootLevel(run.Node, run.Difficulty);
            var rarityLuck = DifficultyRarityLuck(run.Difficulty);
            if (Brew(run.Potion)?.Effect == "fortune") rarityLuck *= Brew(run.Potion).Value;
            for (var i = 0; i < rolls; i++)
            {
                if (rng.Chance(Math.Min(0.95, chance)))
                    loot.Add(new ItemStack(RandomGear(LootLevel(center), rarityLuck), 1));
            }
            return loot;
        }

        /// <summary>
        /// Dead members are removed from the roster through KillHero. Survivors return Idle, and
        /// wounded ones go to a bed or wait for one. Gold, loot and reputation are paid only when
        /// someone survives. A Triumph, HardWon or Pyrrhic at an uncleared dungeon clears it, and
        /// clearing the final dungeon finishes the game.
        /// </summary>
        private void ApplyExpeditionResult(ExpeditionRun run, ExpeditionReport report)
        {
            var survivors = new List<Hero>();
            foreach (var member in run.Party)
            {
                var h = FindHero(member.Hero);
                if (h == null) continue;
                if (member.Dead)
                {
                    // The name and class are copied while the hero still exists, so the report
                    // names the fallen after KillHero removes them.
                    member.Name = h.Name;
                    member.Class = h.Class;
                    KillHero(h.Id, run.Node);
                    continue;
                }
                survivors.Add(h);
                h.Activity = HeroActivity.Idle;
                h.HealedAt = 0;
                if (member.Wounded) AdmitWounded(h);
                else h.Wounded = false;
            }

            if (survivors.Count > 0)
            {
                State.Gold += report.Gold;
                foreach (var stack in report.Loot) AddItem(stack.Item, stack.Quantity);
                AddReputation(report.Reputation);
            }
            else report.Reputation = 0;
            ArmIdleWithHeirlooms();

            if (report.Outcome != ExpeditionOutcome.Triumph && report.Outcome != ExpeditionOutcome.HardWon
                && report.Outcome != ExpeditionOutcome.Pyrrhic) return;
            if (!Data.Nodes.TryGetValue(run.Node, out var node) || string.IsNullOrEmpty(node.Dungeon)
                || State.Cleared.Contains(node.Dungeon)) return;

            State.Cleared.Add(node.Dungeon);
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.DungeonCleared,
                Text = node.Name + " is cleared.",
                Definition = node.Dungeon,
                Heroes = run.Party.Select(p => p.Hero).ToList()
            });
            // FinishedAfter records all departures so far, including any later expeditions still
            // out.
            if (node.Dungeon == FinalDungeon && !State.Finished) FinishGame(State.Expeditions);
        }

        /// <summary>
        /// One opening line per outcome; a recalled Fled run reads as cut short. Up to three of the
        /// report's events follow, separated by spaces.
        /// </summary>
        private string BuildNarrative(ExpeditionRun run, ExpeditionReport report)
        {
            var place = Data.Nodes.TryGetValue(run.Node, out var node) ? node.Name : "the wilds";
            var text = new StringBuilder();
            switch (report.Outcome)
            {
                case ExpeditionOutcome.Triumph:
                    text.Append("The party returned from " + place + " in triumph.");
                    break;
                case ExpeditionOutcome.HardWon:
                    text.Append("The party fought hard at " + place + " and came home wiser.");
                    break;
                case ExpeditionOutcome.Pyrrhic:
                    text.Append("They finished the work at " + place + ", but the cost was high.");
                    break;
                case ExpeditionOutcome.Fled:
                    text.Append(run.Recalled
                        ? "The party cut the trip to " + place + " short and came home."
                        : "The party fled " + place + " before the worst could take them.");
                    break;
                default:
                    text.Append("No one returned from " + place + ".");
                    break;
            }
            if (report.Events.Count > 0) text.Append(' ').Append(string.Join(" ", report.Events.Take(3)));
            return text.ToString();
        }

        private static bool TraitTriggersFlee(TraitDef trait, string classId)
        {
            // Coward and skittish always count. Treacherous counts unless its effective sign for
            // this class is "good".
            var sign = Power.EffectiveSign(trait, classId);
            return trait.Id == "trait.coward" || trait.Id == "trait.skittish"
                   || (trait.Id == "trait.treacherous" && sign != "good");
        }

        private static bool TraitForbidsFlee(TraitDef trait) =>
            trait.Id == "trait.brave" || trait.Id == "trait.stubborn" || trait.Id == "trait.oathbound" || trait.Id == "trait.rigid";

        /// <summary>
        /// The returned factors multiply across a party's traits in ResolveExpedition. For example
        /// greedy and unlucky together give 1.15 × 0.8 = 0.92. Sacrilegious helps only a rogue.
        /// </summary>
        private static double TraitLootScale(TraitDef trait, string classId)
        {
            if (trait.Id == "trait.greedy" || trait.Id == "trait.opportunist" || trait.Id == "trait.cutpurse") return 1.15;
            if (trait.Id == "trait.sacrilegious" && classId == "class.rogue") return 1.2;
            if (trait.Id == "trait.unlucky" || trait.Id == "trait.absent_minded") return 0.8;
            return 1d;
        }

        /// <summary>
        /// Each returned unit becomes one percentage point of death chance per member in
        /// ApplyCasualties; cautious traits subtract.
        /// </summary>
        private static double TraitDeathBias(TraitDef trait)
        {
            if (trait.Id == "trait.hotheaded" || trait.Id == "trait.reckless" || trait.Id == "trait.bloodthirsty") return 1d;
            if (trait.Id == "trait.cautious" || trait.Id == "trait.survivor" || trait.Id == "trait.merciful") return -1d;
            return 0d;
        }

        /// <summary>Clear a returned expedition's report.</summary>
        public Result AcknowledgeExpedition(int expeditionId)
        {
            // Only a returned run, one with a report, can be removed; a party still out fails.
            State.ExpeditionRuns ??= new List<ExpeditionRun>();
            var run = State.ExpeditionRuns.Find(e => e.Id == expeditionId);
            if (run == null || run.Report == null) return Result.Fail("No report to clear.");
            State.ExpeditionRuns.Remove(run);
            return Result.Success;
        }

        public ExpeditionRun FindExpedition(int id) => State.ExpeditionRuns?.Find(e => e.Id == id);

        /// <summary>Turn a party for home; the way back takes as long as the way they have come.</summary>
        public Result RecallExpedition(int expeditionId)
        {
            // Fails for an unknown run, one already back, one already recalled, or one already on
            // its way home.
            var run = FindExpedition(expeditionId);
            if (run == null || run.Report != null) return Result.Fail("That party is not out.");
            if (run.Recalled) return Result.Fail("They are already coming home.");
            if (!TryExpeditionMapSpot(run, out var phase, out _, out var along)) return Result.Fail("Cannot find that party.");
            if (phase == ExpeditionPhase.Returning) return Result.Fail("They are already coming home.");

            // How far the party got outward: the full leg when at the site, the walked share when
            // outbound.
            var outward = phase == ExpeditionPhase.AtSite ? 1f
                        : phase == ExpeditionPhase.Outbound ? along
                        : 1f - along;
            // The way back takes the same share of one leg, at least 15% of it and at least 20
            // seconds. The leg is at least one step long even for a site at the start node.
            var legSeconds = Math.Max(1, TravelStepsTo(run.Node)) * Exp.SecondsPerMapStep;
            var backSeconds = Math.Max(20, (int)Math.Ceiling(legSeconds * Math.Max(0.15f, outward)));
            // StartedAt and CompletesAt are rewritten so that TryExpeditionMapSpot puts the party
            // at the same place on the homeward path and walks it home. For example a 60-second
            // leg recalled halfway out gives 30 seconds back: progress must read 0.8, so the span
            // is 30 / 0.2 = 150, CompletesAt is now + 30 and StartedAt now − 120. Progress now is
            // 120/150 = 0.8, halfway along the return.
            var rest = 1f - outward;
            var startAt = 0.6 + 0.4 * rest;
            var left = 1d - startAt;
            // A recall right after leaving would leave 0 of the timeline, so at least 0.05 is kept
            // and the span stays finite.
            if (left < 0.05) left = 0.05;
            var span = (long)Math.Ceiling(backSeconds / left);

            run.Recalled = true;
            run.CompletesAt = State.Now + backSeconds;
            run.StartedAt = run.CompletesAt - span;
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.ExpeditionDeparted,
                Text = "The party was recalled from " + Data.Nodes[run.Node].Name + "; they turn for home.",
                Heroes = run.Party.Select(p => p.Hero).ToList(),
                Definition = run.Node
            });
            SyncRng();
            return Result.Success;
        }

        // ---------------- gear ----------------

        public bool IsGear(string id) => id != null && id.StartsWith(GearPrefix, StringComparison.Ordinal);

        /// <summary>The definition of an item, or of a piece of gear built from its type.</summary>
        public ItemDef Item(string id)
        {
            // Stackable definitions come first. Gear is built from its type and cached. The cache
            // is used only while State.Gear holds the very same Gear object, otherwise the def is
            // rebuilt. Ids in neither place give null.
            if (id == null) return null;
            if (Data.Items.TryGetValue(id, out var def)) return def;
            if (!State.Gear.TryGetValue(id, out var gear)) return null;
            if (gearDefs.TryGetValue(id, out var cached) && ReferenceEquals(cached.gear, gear)) return cached.def;

            var type = Data.ItemTypes[gear.Type];
            def = new ItemDef
            {
                Id = id,
                Name = type.Name,
                Description = $"Item level {gear.Level} {type.Name.ToLowerInvariant()}.",
                Rarity = gear.Rarity,
                Icon = type.IconFor(gear.Variant),
                ItemType = gear.Type,
                Category = ItemCategory.Equipment,
                Tier = gear.Level,
                ItemLevel = gear.Level,
                Value = gear.Value
            };
            gearDefs[id] = (gear, def);
            return def;
        }

        public ItemTypeDef TypeOf(string itemId)
        {
            // Null when the item or its type is unknown.
            var typeId = Item(itemId)?.ItemType;
            if (typeId == null || !Data.ItemTypes.TryGetValue(typeId, out var type)) return null;
            return type;
        }

        public bool IsTool(string itemId) => TypeOf(itemId)?.Category == "tool";

        public bool IsJewelry(string itemId) => TypeOf(itemId)?.IsJewelry ?? false;

        /// <summary>
        /// Keeps a level within 1..MaxItemLevel; the outer Max wins, so the result is at least 1
        /// even if MaxItemLevel is below 1. With a max of 20, 0 gives 1 and 25 gives 20.
        /// </summary>
        private int ClampLevel(int level) => Math.Max(1, Math.Min(Data.Rules.Gear.MaxItemLevel, level));

        /// <summary>The item level whose gear gives a party the power of a site.</summary>
        public int ItemLevelForPower(double sitePower)
        {
            // Inverts the level-based power formula without rarity or difficulty. For example site
            // power 63, party 3 and BaseCombat 10 give 11 per hero; with BudgetBase 5 and 2 per
            // level that is (11 − 5) / 2 + 1 = level 4, clamped.
            var gear = Data.Rules.Gear;
            var perHero = sitePower / Math.Max(1, Data.Rules.Expedition.PartySize) - (Data.Rules.Power?.BaseCombat ?? 10d);
            return ClampLevel((int)Math.Round((perHero - gear.BudgetBase) / Math.Max(0.01, gear.BudgetPerLevel)) + 1);
        }

        /// <summary>
        /// Loot level follows the site's Normal recommended power, plus LootLevelHeroic or
        /// LootLevelMythic levels for the harder difficulties.
        /// </summary>
        public int DungeonLootLevel(string nodeId, ExpeditionDifficulty difficulty)
        {
            var gear = Data.Rules.Gear;
            var bonusLevels = difficulty == ExpeditionDifficulty.Mythic ? gear.LootLevelMythic
                            : difficulty == ExpeditionDifficulty.Heroic ? gear.LootLevelHeroic
                            : 0;
            return ClampLevel(ItemLevelForPower(RecommendedPower(nodeId, ExpeditionDifficulty.Normal)) + bonusLevels);
        }

        /// <summary>
        /// The range LootLevel can roll around the centre, each end clamped, such as (3, 7) for
        /// centre 5 and spread 2.
        /// </summary>
        public (int min, int max) DungeonLootLevels(string nodeId, ExpeditionDifficulty difficulty)
        {
            var center = DungeonLootLevel(nodeId, difficulty);
            var spread = Data.Rules.Gear.LootLevelSpread;
            return (ClampLevel(center - spread), ClampLevel(center + spread));
        }

        private int LootLevel(int center)
        {
            var spread = Data.Rules.Gear.LootLevelSpread;
            return ClampLevel(center + rng.Between(-spread, spread));
        }

        /// <summary>Roll a random weapon or armour piece at <paramref name="level"/>.</summary>
        public string RandomGear(int level, double rarityLuck = 1d)
        {
            // Tools, jewelry and types with no Maker are left out. The ids are sorted ordinally so
            // that, for the same rng position, Choice picks the same type whatever order the
            // dictionary enumerates in.
            var types = Data.ItemTypes.Values
                .Where(t => t.Category != "tool" && !t.IsJewelry && !string.IsNullOrEmpty(t.Maker))
                .Select(t => t.Id)
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
            return RollGear(rng.Choice(types), level, true, rarityLuck);
        }

        /// <summary>Roll a piece of gear of a type. Only expedition loot can be legendary.</summary>
        public string RollGear(string typeId, int level, bool expeditionLoot = false, double rarityLuck = 1d)
        {
            // Each rarity's weight is multiplied by luck to the power of its index in the pool,
            // with luck at least 0.5. For example weights 60, 30, 10 with luck 1.45 become 60,
            // 43.5 and about 21.0, so later rarities gain. Without the expedition flag the
            // legendary rarity is removed before weighting.
            var rules = Data.Rules.Gear;
            var type = Data.ItemTypes[typeId];
            level = ClampLevel(level);
            var rarityPool = expeditionLoot
                ? rules.Rarities
                : rules.Rarities.Where(r => r.Rarity != "rarity.legendary").ToList();
            var luck = Math.Max(0.5, rarityLuck);
            var rarity = rng.WeightedBy(rarityPool, r =>
            {
                var rank = Math.Max(0, rarityPool.FindIndex(x => x.Rarity == r.Rarity));
                return r.Weight * Math.Pow(luck, rank);
            });
            return MakeGear(type, level, rarity);
        }

        public string RollGear(string typeId, int level, string rarityId)
        {
            // The rarity id must be one the gear rules list.
            var rarity = Data.Rules.Gear.Rarities.First(r => r.Rarity == rarityId);
            return MakeGear(Data.ItemTypes[typeId], ClampLevel(level), rarity);
        }

        private string MakeGear(ItemTypeDef type, int level, GearRarity rarity)
        {
            // Gear ids draw from the same NextId as heroes and expeditions, so no two share a
            // number. Power and value are fixed at creation. Variant is drawn between 1 and
            // Variants for types with several looks, and is 0 otherwise.
            var id = GearPrefix + State.NextId++;
            State.Gear[id] = new Gear
            {
                Type = type.Id,
                Rarity = rarity.Rarity,
                Level = level,
                Power = GearPowerFor(type, level, rarity),
                Value = GearMarketValueFor(level, rarity),
                Variant = type.Variants > 1 ? rng.Between(1, type.Variants) : 0
            };
            return id;
        }

        /// <summary>
        /// Budget at the clamped level times the type's power, times the rarity's power, where
        /// values of 0 or below count as 1. For example (5 + 2 × 3) × 1.5 × 1.2 = 19.8, rounded to
        /// 20. The result is at least 1.
        /// </summary>
        public double GearPowerFor(ItemTypeDef type, int level, GearRarity rarity)
        {
            var rules = Data.Rules.Gear;
            level = ClampLevel(level);
            var budget = (rules.BudgetBase + rules.BudgetPerLevel * (level - 1)) * (type != null && type.Power > 0d ? type.Power : 1d);
            var mult = rarity != null && rarity.Power > 0d ? rarity.Power : 1d;
            return Math.Max(1d, Math.Round(budget * mult, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// MaterialCost, at least 1, times CraftCostBase + CraftCostPerLevel × level, rounded and
        /// at least 1. For example 2 × (1 + 0.5 × 4) = 6.
        /// </summary>
        public int CraftMaterialCost(ItemTypeDef type, int level)
        {
            level = ClampLevel(level);
            var perPiece = Math.Max(1, type != null ? type.MaterialCost : 1);
            var rules = Data.Rules.Gear;
            return Math.Max(1, (int)Math.Round(perPiece * (rules.CraftCostBase + rules.CraftCostPerLevel * level)));
        }

        /// <summary>
        /// Rarity sell factor times level growth, divided by the sell ratio, 0.5 by default.
        /// Selling, which multiplies by that ratio, then gives the factor back: Sell 2 at level 6
        /// with SellPerLevel 0.1 gives 3, stored as 6, and sells for 3.
        /// </summary>
        private int GearMarketValueFor(int level, GearRarity rarity)
        {
            var rules = Data.Rules.Gear;
            var rarityMult = rarity != null && rarity.Sell > 0d ? rarity.Sell : 1d;
            var levelMult = 1d + rules.SellPerLevel * Math.Max(0, level - 1);
            var sell = rarityMult * levelMult;
            var ratio = Data.Economy != null && Data.Economy.SellValueRatio > 0d ? Data.Economy.SellValueRatio : 0.5;
            return Math.Max(1, (int)Math.Round(sell / ratio));
        }

        public int GearMarketValue(string itemId)
        {
            // Non-gear ids, and gear ids no longer in State.Gear, fall back to their item
            // definition's Value. Gear value is recomputed from current rules rather than read
            // from Gear.Value.
            if (!IsGear(itemId) || !State.Gear.TryGetValue(itemId, out var gear)) return Item(itemId)?.Value ?? 0;
            var rarity = Data.Rules.Gear.Rarities.FirstOrDefault(r => r.Rarity == gear.Rarity);
            return GearMarketValueFor(gear.Level, rarity);
        }

        /// <summary>Drop a piece of gear that nobody holds and storage no longer has.</summary>
        private void ForgetGear(string id)
        {
            // A piece is dropped from State.Gear and the cache only when storage has none and no
            // roster hero carries it as weapon or tool or has it bound. Visitors are not checked,
            // which is how ForgetVisitorGear removes a departing visitor's weapon.
            if (!IsGear(id) || Count(id) > 0) return;
            if (State.Heroes.Any(h => h.Weapon == id || h.Tool == id || h.Bound.Contains(id))) return;
            State.Gear.Remove(id);
            gearDefs.Remove(id);
        }

        internal void ForgetGear(IEnumerable<string> ids)
        {
            foreach (var id in ids.ToList()) ForgetGear(id);
        }

        // ---------------- binding ----------------

        public Result CanBind(Hero hero, string itemId)
        {
            // The first failing check decides the message. The hero must be home with a free slot,
            // the piece must be stored jewelry, and the village must afford the bind cost.
            if (hero == null) return Result.Fail("Unknown hero.");
            if (hero.Activity == HeroActivity.Adventure) return Result.Fail(hero.Name + " is away.");
            if (hero.Bound.Count >= BoundSlots) return Result.Fail(hero.Name + " has no free bind slot.");
            if (!IsJewelry(itemId)) return Result.Fail("Only rings and amulets can be bound.");
            if (Count(itemId) <= 0) return Result.Fail("That piece is not in storage.");
            if (State.Gold < BindCost(itemId)) return Result.Fail("Not enough gold.");
            return Result.Success;
        }

        /// <summary>
        /// For example a market value of 40 with BindCostPerValue 0.5 costs 20; never less than 1.
        /// </summary>
        public int BindCost(string itemId) =>
            Math.Max(1, (int)Math.Round(GearMarketValue(itemId) * Data.Rules.Gear.BindCostPerValue));

        /// <summary>
        /// The piece leaves storage for the hero's Bound list. It no longer counts as stored, and
        /// BreakBound is the only way to remove it.
        /// </summary>
        public Result Bind(int heroId, string itemId)
        {
            var hero = FindHero(heroId);
            var check = CanBind(hero, itemId);
            if (!check.Ok) return check;
            State.Gold -= BindCost(itemId);
            RemoveItem(itemId, 1);
            hero.Bound.Add(itemId);
            return Result.Success;
        }

        /// <summary>Break a bound piece; it is destroyed.</summary>
        public Result BreakBound(int heroId, string itemId)
        {
            // Once the id is off the hero's list and not in storage, ForgetGear deletes the piece
            // entirely.
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("Unknown hero.");
            if (hero.Activity == HeroActivity.Adventure) return Result.Fail(hero.Name + " is away.");
            if (!hero.Bound.Remove(itemId)) return Result.Fail("That piece is not bound to this hero.");
            ForgetGear(new[] { itemId });
            return Result.Success;
        }

        // ---------------- equipment ----------------

        public Result CanEquipWeapon(Hero hero, string itemId)
        {
            // Only the exact weapon type of the hero's class fits; tools and jewelry never do.
            var def = Item(itemId);
            if (def == null || def.Category != ItemCategory.Equipment) return Result.Fail("That is not equipment.");
            var type = TypeOf(itemId);
            if (type == null || type.Category == "tool" || type.IsJewelry) return Result.Fail("That is not a weapon.");
            if (!Data.Classes.TryGetValue(hero.Class, out var cls) || string.IsNullOrEmpty(cls.WeaponType))
                return Result.Fail("This class has no weapon type.");
            if (type.Id != cls.WeaponType)
                return Result.Fail("Only a " + Data.ItemTypes[cls.WeaponType].Name + " fits this class.");
            return Result.Success;
        }

        /// <summary>Equip a weapon from storage; a hero carries a weapon or a tool, not both.</summary>
        public Result EquipWeapon(int heroId, string itemId)
        {
            // The new weapon leaves storage, and any old weapon and any tool go back to storage
            // without a capacity check. A hero ends holding only this weapon.
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("Unknown hero.");
            if (hero.Activity == HeroActivity.Adventure) return Result.Fail("The hero is away.");
            if (Count(itemId) < 1) return Result.Fail("Not in storage.");
            var check = CanEquipWeapon(hero, itemId);
            if (!check.Ok) return check;

            RemoveItem(itemId, 1);
            if (!string.IsNullOrEmpty(hero.Weapon)) AddItem(hero.Weapon, 1);
            if (!string.IsNullOrEmpty(hero.Tool))
            {
                AddItem(hero.Tool, 1);
                hero.Tool = null;
            }
            hero.Weapon = itemId;
            return Result.Success;
        }

        public Result UnequipWeapon(int heroId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("Unknown hero.");
            if (hero.Activity == HeroActivity.Adventure) return Result.Fail("The hero is away.");
            if (string.IsNullOrEmpty(hero.Weapon)) return Result.Fail("Nothing equipped.");
            // Refused when storage is full, since the weapon would take a slot.
            if (StorageFull) return Result.Fail("Storehouse is full.");
            AddItem(hero.Weapon, 1);
            hero.Weapon = null;
            return Result.Success;
        }

        /// <summary>
        /// A tool fits only a hero of the tool type's profession.
        /// </summary>
        public Result CanEquipTool(Hero hero, string itemId)
        {
            var def = Item(itemId);
            if (def == null || def.Category != ItemCategory.Equipment) return Result.Fail("That is not equipment.");
            var type = TypeOf(itemId);
            if (type == null || type.Category != "tool") return Result.Fail("That is not a tool.");
            if (string.IsNullOrEmpty(type.Profession) || type.Profession != hero.Profession)
                return Result.Fail("Only a " + Data.Professions[hero.Profession].Name + " can use that.");
            return Result.Success;
        }

        /// <summary>Equip a tool from storage; a hero carries a weapon or a tool, not both.</summary>
        public Result EquipTool(int heroId, string itemId)
        {
            // Mirrors EquipWeapon: the new tool leaves storage, and the old tool and any weapon go
            // back, so the hero ends with only this tool.
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("Unknown hero.");
            if (hero.Activity == HeroActivity.Adventure) return Result.Fail("The hero is away.");
            if (Count(itemId) < 1) return Result.Fail("Not in storage.");
            var check = CanEquipTool(hero, itemId);
            if (!check.Ok) return check;

            RemoveItem(itemId, 1);
            if (!string.IsNullOrEmpty(hero.Tool)) AddItem(hero.Tool, 1);
            if (!string.IsNullOrEmpty(hero.Weapon))
            {
                AddItem(hero.Weapon, 1);
                hero.Weapon = null;
            }
            hero.Tool = itemId;
            return Result.Success;
        }

        public Result UnequipTool(int heroId)
        {
            var hero = FindHero(heroId);
            if (hero == null) return Result.Fail("Unknown hero.");
            if (hero.Activity == HeroActivity.Adventure) return Result.Fail("The hero is away.");
            if (string.IsNullOrEmpty(hero.Tool)) return Result.Fail("Nothing equipped.");
            if (StorageFull) return Result.Fail("Storehouse is full.");
            AddItem(hero.Tool, 1);
            hero.Tool = null;
            return Result.Success;
        }

        /// <summary>The strongest weapons the village owns, carried or stored.</summary>
        public HashSet<string> HeirloomWeaponIds(int keep = 4)
        {
            // Candidates are weapons carried by roster heroes plus stored non-tool, non-jewelry
            // gear with combat power above zero. They are sorted by combat power, then item level,
            // and the top keep, at least 1, are returned.
            var weapons = new List<string>();
            foreach (var hero in State.Heroes)
            {
                if (!string.IsNullOrEmpty(hero.Weapon)) weapons.Add(hero.Weapon);
            }
            foreach (var kv in State.Inventory)
            {
                if (kv.Value <= 0 || !IsGear(kv.Key) || weapons.Contains(kv.Key)) continue;
                var type = TypeOf(kv.Key);
                if (type != null && type.Category != "tool" && !type.IsJewelry && Power.ItemCombatPower(Data, State, kv.Key) > 0d)
                    weapons.Add(kv.Key);
            }
            return weapons
                .OrderByDescending(id => Power.ItemCombatPower(Data, State, id))
                .ThenByDescending(id => Item(id)?.ItemLevel ?? 0)
                .Take(Math.Max(1, keep))
                .ToHashSet();
        }

        /// <summary>
        /// Rebuilds the whole ranking on every call.
        /// </summary>
        public bool IsHeirloomWeapon(string itemId) =>
            !string.IsNullOrEmpty(itemId) && HeirloomWeaponIds(4).Contains(itemId);

        /// <summary>Give idle heroes, strongest first, the best stored gear for what they do.</summary>
        public void ArmIdleWithHeirlooms()
        {
            // Strongest heroes pick first. Each equip takes the piece out of storage, so weaker
            // heroes choose from what is left.
            foreach (var hero in State.Heroes
                         .Where(x => x.Activity == HeroActivity.Idle && !x.Wounded)
                         .OrderByDescending(x => Power.CombatPower(Data, State, x)))
                PreferGearForActivity(hero);
        }

        public Result EquipBestAll()
        {
            var changed = 0;
            // Idle, working and resting heroes are handled in name order. The result fails only
            // when no hero's gear changed.
            foreach (var hero in State.Heroes
                         .Where(x => x.Activity == HeroActivity.Idle || x.Activity == HeroActivity.Working || x.Activity == HeroActivity.Resting)
                         .OrderBy(x => x.Name))
            {
                if (PreferGearForActivity(hero)) changed++;
            }
            return changed <= 0 ? Result.Fail("No better gear in the storehouse.") : Result.Success;
        }

        /// <summary>A worker wants the best tool; anyone else at home the best weapon.</summary>
        internal bool PreferGearForActivity(Hero h)
        {
            // Workers take the best stored tool unless their own is at least as good and they hold
            // no weapon; with no fitting tool stored, a weapon is sent back to storage. Idle and
            // resting heroes do the same with weapons and tools swapped. For example a worker with
            // a 0.3 tool ignores a stored 0.2 tool. It returns true only when an equip or unequip
            // succeeded.
            if (h == null || h.Activity == HeroActivity.Adventure) return false;
            if (h.Activity == HeroActivity.Working)
            {
                var tool = BestStoredTool(h);
                if (tool != null)
                {
                    if (!string.IsNullOrEmpty(h.Tool) && ScoreTool(tool) <= ScoreTool(h.Tool) && string.IsNullOrEmpty(h.Weapon)) return false;
                    return EquipTool(h.Id, tool).Ok;
                }
                return !string.IsNullOrEmpty(h.Weapon) && UnequipWeapon(h.Id).Ok;
            }
            if (h.Activity == HeroActivity.Idle || h.Activity == HeroActivity.Resting)
            {
                var weapon = BestStoredWeapon(h);
                if (weapon != null)
                {
                    if (!string.IsNullOrEmpty(h.Weapon) && ScoreWeapon(weapon) <= ScoreWeapon(h.Weapon) && string.IsNullOrEmpty(h.Tool)) return false;
                    return EquipWeapon(h.Id, weapon).Ok;
                }
                return !string.IsNullOrEmpty(h.Tool) && UnequipTool(h.Id).Ok;
            }
            return false;
        }

        /// <summary>
        /// Only stored pieces this hero can equip, best combat power first and item level breaking
        /// ties; null when there are none.
        /// </summary>
        private string BestStoredWeapon(Hero h) =>
            State.Inventory
                .Where(kv => kv.Value > 0 && CanEquipWeapon(h, kv.Key).Ok)
                .Select(kv => kv.Key)
                .OrderByDescending(ScoreWeapon)
                .ThenByDescending(id => Item(id)?.ItemLevel ?? 0)
                .FirstOrDefault();

        /// <summary>
        /// Same as for weapons, ranked by work bonus.
        /// </summary>
        private string BestStoredTool(Hero h) =>
            State.Inventory
                .Where(kv => kv.Value > 0 && CanEquipTool(h, kv.Key).Ok)
                .Select(kv => kv.Key)
                .OrderByDescending(ScoreTool)
                .ThenByDescending(id => Item(id)?.ItemLevel ?? 0)
                .FirstOrDefault();

        private double ScoreWeapon(string itemId) => Power.ItemCombatPower(Data, State, itemId);

        private double ScoreTool(string itemId) => Power.ToolWorkBonus(Data, State, itemId);

        // ---------------- upgrades ----------------

        public BuildingLevel NextLevel(string buildingId)
        {
            // Levels is read with the current level as index, so a building at 0 gets Levels[0] as
            // its first level. It returns null at MaxLevel.
            var def = Data.Buildings[buildingId];
            var level = Level(buildingId);
            return level >= def.MaxLevel ? null : def.Levels[level];
        }

        /// <summary>
        /// Requirements, reputation, gold and items are checked in that order. Reputation is a
        /// threshold only: Upgrade spends gold and items but never reputation.
        /// </summary>
        public Result CanUpgrade(string buildingId)
        {
            if (!Data.Buildings.ContainsKey(buildingId)) return Result.Fail("Unknown building.");
            var next = NextLevel(buildingId);
            if (next == null) return Result.Fail("Already at max level.");
            foreach (var requirement in next.Requires)
            {
                if (Level(requirement.Building) < requirement.Level)
                    return Result.Fail($"Needs {Data.Buildings[requirement.Building].Name} level {requirement.Level}.");
            }
            var reputation = next.Cost?.Reputation ?? 0;
            if (State.Reputation < reputation) return Result.Fail($"Needs {reputation} reputation (have {State.Reputation}).");
            var gold = next.Cost?.Gold ?? 0;
            if (State.Gold < gold) return Result.Fail($"Need {gold} gold (have {State.Gold}).");
            foreach (var stack in UpgradeItemCost(buildingId))
            {
                if (Count(stack.Item) < stack.Quantity)
                    return Result.Fail($"Needs {stack.Quantity} {Item(stack.Item)?.Name ?? stack.Item} (have {Count(stack.Item)}).");
            }
            return Result.Success;
        }

        public Result Upgrade(string buildingId)
        {
            var check = CanUpgrade(buildingId);
            if (!check.Ok) return check;
            // The check above ensures the gold and items are there, so the payment is taken in
            // full.
            State.Gold -= NextLevel(buildingId).Cost?.Gold ?? 0;
            foreach (var stack in UpgradeItemCost(buildingId)) RemoveItem(stack.Item, stack.Quantity);

            // The slot count is read before the level-up, so exactly the slots this upgrade adds
            // get clocks and announced visitors.
            var slotsBefore = VisitorSlots;
            LevelUp(buildingId);
            EnsureVisitorSlots(State.Now);
            for (var slot = slotsBefore; slot < VisitorSlots; slot++)
            {
                if (VisitorInSlot(slot) == null) SeatVisitor(slot, quiet: false);
            }
            // Upgrading the Inn admits waiting wounded, since Inn levels can give beds.
            if (buildingId == "building.inn") AdmitWaitingWounded();
            SyncRng();
            return Result.Success;
        }

        public IReadOnlyList<ItemStack> UpgradeItemCost(string buildingId)
        {
            // Empty when there is no next level or it costs no items.
            IReadOnlyList<ItemStack> items = NextLevel(buildingId)?.Cost?.Items;
            return items ?? Array.Empty<ItemStack>();
        }

        // ---------------- selling ----------------

        public int SellPrice(string itemId, int quantity)
        {
            var value = IsGear(itemId) ? GearMarketValue(itemId) : Item(itemId)?.Value ?? 0;
            return (int)(quantity * value * Data.Economy.SellValueRatio);
        }

        /// <summary>
        /// Price is taken before removal. A gear id with no units left is forgotten, unless a hero
        /// still carries the same id.
        /// </summary>
        public Result Sell(string itemId, int quantity = 1)
        {
            if (quantity < 1) return Result.Fail("Sell at least one.");
            if (Count(itemId) < quantity) return Result.Fail("Not in storage.");
            var price = SellPrice(itemId, quantity);
            RemoveItem(itemId, quantity);
            State.Gold += price;
            if (Count(itemId) == 0) ForgetGear(itemId);
            return Result.Success;
        }

        public Result SellAllOfRarity(string rarityId, GearShelf? shelf = null)
        {
            if (string.IsNullOrEmpty(rarityId) || !Data.Rarities.ContainsKey(rarityId)) return Result.Fail("Unknown rarity.");
            // The ids are copied to a list before selling, because StoredGearIds reads
            // State.Inventory lazily and selling changes it.
            var ids = StoredGearIds(shelf).Where(id => Item(id)?.Rarity == rarityId).ToList();
            if (ids.Count == 0)
                return Result.Fail("No " + Data.Rarities[rarityId].Name.ToLowerInvariant() + " " + StoreKindName(shelf) + " in storage.");
            SellAll(ids);
            return Result.Success;
        }

        public Result SellAllOfType(string typeId)
        {
            var ids = StoredGearIds(null).Where(id => Item(id)?.ItemType == typeId).ToList();
            if (ids.Count == 0) return Result.Fail("None in storage.");
            var total = 0;
            // Each type's whole stack is sold and the gold paid at once. ForgetGear itself checks
            // that nothing remains stored or held.
            foreach (var id in ids)
            {
                var count = Count(id);
                total += SellPrice(id, count);
                RemoveItem(id, count);
                ForgetGear(id);
            }
            State.Gold += total;
            return Result.Success;
        }

        public int CountOfType(string typeId) =>
            StoredGearIds(null).Where(id => Item(id)?.ItemType == typeId).Sum(Count);

        public int SellAllPriceOfType(string typeId) =>
            StoredGearIds(null).Where(id => Item(id)?.ItemType == typeId).Sum(id => SellPrice(id, Count(id)));

        public int CountOfRarity(string rarityId, GearShelf? shelf = null) =>
            StoredGearIds(shelf).Where(id => Item(id)?.Rarity == rarityId).Sum(Count);

        public int SellAllPriceOfRarity(string rarityId, GearShelf? shelf = null) =>
            StoredGearIds(shelf).Where(id => Item(id)?.Rarity == rarityId).Sum(id => SellPrice(id, Count(id)));

        public int GearTier(string itemId)
        {
            var def = Item(itemId);
            if (def == null) return 0;
            // Uses ItemLevel, falling back to Tier when ItemLevel is 0 or below; unknown ids give
            // 0.
            return def.ItemLevel <= 0 ? def.Tier : def.ItemLevel;
        }

        public Result SellAllOfTier(int tier, GearShelf? shelf = null)
        {
            if (tier < 1) return Result.Fail("Unknown tier.");
            var ids = StoredGearIds(shelf).Where(id => GearTier(id) == tier).ToList();
            if (ids.Count == 0) return Result.Fail($"No tier {tier} {StoreKindName(shelf)} in storage.");
            SellAll(ids);
            return Result.Success;
        }

        public int SellAllPriceOfTier(int tier, GearShelf? shelf = null) =>
            StoredGearIds(shelf).Where(id => GearTier(id) == tier).Sum(id => SellPrice(id, Count(id)));

        /// <summary>
        /// Ids with nothing left stored are skipped, and the total is paid in one step at the end.
        /// </summary>
        private void SellAll(List<string> ids)
        {
            var total = 0;
            foreach (var id in ids)
            {
                var count = Count(id);
                if (count <= 0) continue;
                total += SellPrice(id, count);
                RemoveItem(id, count);
                if (Count(id) == 0) ForgetGear(id);
            }
            State.Gold += total;
        }

        /// <summary>
        /// A lazy query over State.Inventory: callers that change the inventory copy the ids first.
        /// A null shelf means every gear shelf.
        /// </summary>
        private IEnumerable<string> StoredGearIds(GearShelf? shelf) =>
            State.Inventory
                .Where(kv => kv.Value > 0 && IsGear(kv.Key) && (!shelf.HasValue || ShelfOf(kv.Key) == shelf.Value))
                .Select(kv => kv.Key);

        /// <summary>
        /// Tools are tested first, then jewelry, and anything else, armour included, counts as a
        /// weapon.
        /// </summary>
        public GearShelf ShelfOf(string id) =>
            IsTool(id) ? GearShelf.Tools : IsJewelry(id) ? GearShelf.Jewelry : GearShelf.Weapons;

        /// <summary>
        /// The shelf's enum name in lower case, such as "weapons", or "gear" when none is given.
        /// </summary>
        private static string StoreKindName(GearShelf? shelf) =>
            shelf.HasValue ? shelf.Value.ToString().ToLowerInvariant() : "gear";

        // ---------------- events ----------------

        internal void Raise(VillageEvent e)
        {
            // Stamped with the village's clock, not wall time. Listeners are notified after
            // trimming, so the log they read is already within MaxLogEntries.
            e.Time = State.Now;
            State.Log.Add(e);
            TrimLog();
            EventRaised?.Invoke(e);
        }

        /// <summary>Keep the log to the most recent entries, dropping other kinds before the ones
        /// <see cref="KeepInTownLog"/> names.</summary>
        private void TrimLog()
        {
            // Drops the oldest entries first, skipping kinds KeepInTownLog protects. For example
            // 505 entries with only 3 unprotected drop those 3. The last step then cuts the 2
            // oldest of what remains, protected or not.
            if (State.Log.Count <= MaxLogEntries) return;
            var toRemove = State.Log.Count - MaxLogEntries;
            for (var i = 0; i < State.Log.Count && toRemove > 0;)
            {
                if (KeepInTownLog(State.Log[i].Kind)) { i++; continue; }
                State.Log.RemoveAt(i);
                toRemove--;
            }
            if (State.Log.Count > MaxLogEntries) State.Log.RemoveRange(0, State.Log.Count - MaxLogEntries);
        }

        /// <summary>
        /// Deaths, upgrades, recruits, rare visitors and the end of the game outlive other entries
        /// when the log is trimmed.
        /// </summary>
        private static bool KeepInTownLog(VillageEventKind k) =>
            k == VillageEventKind.HeroDied || k == VillageEventKind.UpgradeFinished
            || k == VillageEventKind.HeroRecruited || k == VillageEventKind.RareVisitorArrived
            || k == VillageEventKind.GameFinished;

        private void LevelUp(string buildingId)
        {
            var def = Data.Buildings[buildingId];
            // Levels rise one at a time. A building reaching level 1 is announced as built; later
            // levels as reached.
            State.Buildings[def.Id] = Level(def.Id) + 1;
            Raise(new VillageEvent
            {
                Kind = VillageEventKind.UpgradeFinished,
                Text = Level(def.Id) == 1 ? $"{def.Name} is built." : $"{def.Name} reached level {Level(def.Id)}.",
                Definition = def.Id
            });
        }


        // ---------------- the environment ----------------

        private DungeonConditionDef ConditionById(string id) => Data.DungeonConditions[id];

        /// <summary>
        /// Every id must name a known condition in the data.
        /// </summary>
        private IReadOnlyList<DungeonConditionDef> Conditions(IEnumerable<string> ids) => ids.Select(ConditionById).ToList();

        /// <summary>The factor a site's conditions put on a party's power: each bonus raises it and each
        /// penalty lowers it by its value, a class's condition only by that class's share of the party,
        /// and a ward keeps the penalties off. Clamped to <see cref="GameData.ConditionClamp"/>.</summary>
        private double ConditionMultiplier(IReadOnlyList<DungeonConditionDef> conditions, List<Hero> heroes,
                                           List<ConditionEffect> breakdown, bool ward)
        {
            // Starts at 1. Each bonus adds, and each penalty subtracts, the absolute Value times
            // the share of the party it touches. A condition naming no classes touches everyone.
            // For example a +0.2 bonus for all and a 0.3 mage penalty with 1 mage in 3 give 1 +
            // 0.2 − 0.1 = 1.1, then clamped.
            var total = 1d;
            foreach (var condition in conditions)
            {
                if (ward && !condition.IsBonus) continue;
                var share = condition.Classes.Count == 0 ? 1d
                    : heroes.Count == 0 ? 0d
                    : (double)heroes.Count(h => condition.Classes.Contains(h.Class)) / heroes.Count;
                var change = (condition.IsBonus ? 1d : -1d) * Math.Abs(condition.Value) * share;
                // A condition that changes nothing, through zero value or no matching heroes, is
                // left out of the breakdown.
                if (change == 0d) continue;
                breakdown?.Add(new ConditionEffect(condition, change));
                total += change;
            }
            return Math.Max(Data.ConditionClamp.Min, Math.Min(Data.ConditionClamp.Max, total));
        }

        /// <summary>What one dungeon condition did to a party's power.</summary>
        public readonly struct ConditionEffect
        {
            public readonly DungeonConditionDef Condition;
            /// <summary>
            /// The signed change this condition added to the multiplier, such as −0.1 for a penalty
            /// that touched a third of the party.
            /// </summary>
            public readonly double Value;

            public ConditionEffect(DungeonConditionDef condition, double value)
            {
                Condition = condition;
                Value = value;
            }
        }
    }
}
