/*
 * Covers the Village calls that move heroes and goods: Infirmary beds and the waiting queue,
 * equipping from storage, binding rings and amulets, building upgrades and selling. Each test
 * starts a fresh seed-1 village and rolls gear into storage with TestData.Stored. It then checks
 * both the Result of each call, Ok or its exact Error text, and the state the call leaves in gold,
 * storage counts and hero fields. Gold figures start from the new game's 150.
 */
using System.Linq;
using HeroesHaveJobs.Core.Data;
using HeroesHaveJobs.Core.Town;
using static HeroesHaveJobs.Tests.TestData;

namespace HeroesHaveJobs.Tests;

/// <summary>The Infirmary, equipment, binding, upgrades and selling.</summary>
public class GoodsTests
{
    [Fact]
    public void The_infirmary_beds_heals_in_time_queues_the_wounded_and_takes_potions()
    {
        var v = NewVillage();
        var a = v.State.Heroes[0];
        var b = v.State.Heroes[1];
        // Resting lasts 120 seconds, and after that no bed is left for a second hero.
        Assert.True(v.SendToRest(a.Id).Ok);
        Assert.Equal(HeroActivity.Resting, a.Activity);
        Assert.Equal(Start + 120, a.HealedAt);
        Assert.Equal(a.Name + " is already in the Infirmary.", v.SendToRest(a.Id).Error);
        Assert.Equal("Every bed at the Infirmary is taken.", v.SendToRest(b.Id).Error);

        // AdmitWounded puts a hero in the waiting queue, left idle, when no bed is free.
        v.AdmitWounded(b);
        Assert.Equal(new[] { b }, v.WaitingWounded);
        Assert.Equal(HeroActivity.Idle, b.Activity);

        // At 119 seconds the hero is still resting; healing happens at exactly HealedAt.
        v.SyncTime(Start + 119);
        Assert.Equal(HeroActivity.Resting, a.Activity);
        v.SyncTime(Start + 120);
        Assert.Equal(HeroActivity.Idle, a.Activity);
        Assert.False(a.Wounded);
        Assert.Contains(v.State.Log, e => e.Text == a.Name + " left the Infirmary healed.");
        // The freed bed goes to the waiting hero in the same sync, with a full 120 seconds counted
        // from when the bed was freed.
        Assert.Equal(HeroActivity.Resting, b.Activity);
        Assert.Equal(Start + 240, b.HealedAt);

        // A potion ends rest at once and uses one potion, leaving one.
        Assert.True(v.UsePotion(b.Id).Ok);
        Assert.Equal(HeroActivity.Idle, b.Activity);
        Assert.False(b.Wounded);
        Assert.Equal(1, v.Potions);
        Assert.Equal("Nobody to heal.", v.UsePotion(b.Id).Error);
        // With the last potion removed, healing by potion is refused and the message names how
        // many are needed.
        v.RemoveItem("item.healing_potion", 1);
        v.SendToRest(a.Id);
        Assert.Equal("It takes 1 healing potions. The Alchemy Lab brews them.", v.UsePotion(a.Id).Error);
    }

    [Fact]
    public void Weapons_and_tools_are_equipped_from_storage_and_unequipped_into_it()
    {
        var v = NewVillage();
        // The miner here is the sword user, as the class message below confirms.
        var warrior = HeroOf(v, "profession.miner");
        var mage = HeroOf(v, "profession.herbalist");
        var old = warrior.Weapon;
        var sword = Stored(v, "item_type.sword", 3);
        var pick = Stored(v, "item_type.pickaxe", 2);

        Assert.True(v.EquipWeapon(warrior.Id, sword).Ok);
        Assert.Equal(sword, warrior.Weapon);
        // Equipping swaps: the old weapon returns to storage and the new one leaves it.
        Assert.Equal((1, 0), (v.Count(old), v.Count(sword)));
        Assert.Equal("Not in storage.", v.EquipWeapon(warrior.Id, sword).Error);
        Assert.Equal("Only a Sword fits this class.", v.EquipWeapon(warrior.Id, Stored(v, "item_type.staff", 1)).Error);
        // A weapon of another type, a tool given as a weapon, and a plain item that is not gear
        // each get their own refusal.
        Assert.Equal("That is not a weapon.", v.EquipWeapon(warrior.Id, pick).Error);
        Assert.Equal("That is not equipment.", v.EquipWeapon(warrior.Id, "item.ore").Error);

        // Tools are tied to professions, so the pickaxe is refused to the herbalist.
        Assert.Equal("Only a Herbalist can use that.", v.EquipTool(mage.Id, pick).Error);
        Assert.Equal("That is not a tool.", v.EquipTool(warrior.Id, old).Error);
        Assert.True(v.EquipTool(warrior.Id, pick).Ok);                       // a weapon or a tool, not both
        Assert.Equal((pick, (string)null), (warrior.Tool, warrior.Weapon));
        // The sword pushed out by the tool went back into storage.
        Assert.Equal(1, v.Count(sword));

        Assert.True(v.UnequipTool(warrior.Id).Ok);
        Assert.Equal(1, v.Count(pick));
        // With no tool and no weapon left, both unequips report that nothing is equipped.
        Assert.Equal("Nothing equipped.", v.UnequipTool(warrior.Id).Error);
        Assert.Equal("Nothing equipped.", v.UnequipWeapon(warrior.Id).Error);

        while (!v.StorageFull) Stored(v, "item_type.bow", 1);
        Assert.Equal("Storehouse is full.", v.UnequipWeapon(mage.Id).Error);
        // A hero out adventuring can neither equip nor unequip.
        mage.Activity = HeroActivity.Adventure;
        Assert.Equal("The hero is away.", v.EquipTool(mage.Id, pick).Error);
        Assert.Equal("The hero is away.", v.UnequipWeapon(mage.Id).Error);
    }

    [Fact]
    public void Equip_best_all_hands_the_strongest_stored_gear_to_whoever_can_use_it()
    {
        var v = NewVillage();
        var sword = Stored(v, "item_type.sword", 2);
        var bestSword = Stored(v, "item_type.sword", 4);
        var staff = Stored(v, "item_type.staff", 3);
        var pick = Stored(v, "item_type.pickaxe", 3);
        Stored(v, "item_type.pickaxe", 1);
        var miner = HeroOf(v, "profession.miner");
        // Putting the miner to work in the mine makes EquipBestAll hand it a tool instead of a
        // weapon.
        miner.Activity = HeroActivity.Working;
        miner.Building = "building.mine";

        Assert.True(v.EquipBestAll().Ok);
        // The level 3 pickaxe wins over the level 1 one, and taking it clears the weapon slot.
        Assert.Equal((pick, (string)null), (miner.Tool, miner.Weapon));          // a worker takes the tool
        Assert.Equal(bestSword, HeroOf(v, "profession.blacksmith").Weapon);
        // The level 4 sword goes to the blacksmith, which leaves the level 2 sword in storage.
        Assert.Equal(1, v.Count(sword));
        Assert.Contains(v.State.Heroes, h => h.Weapon == staff);
        // A second call finds nothing better and fails.
        Assert.Equal("No better gear in the storehouse.", v.EquipBestAll().Error);
    }

    [Fact]
    public void Binding_takes_a_ring_or_amulet_and_gold_and_breaking_destroys_it()
    {
        var v = NewVillage();
        var hero = v.State.Heroes[0];
        var ring = Stored(v, "item_type.ring", 3, "rarity.rare");
        Assert.Equal(8, v.BindCost(ring));                                   // 2.5 * 1.5 / 0.5 = 7.5
        v.State.Gold = 7;
        // Seven gold is one short of the cost of 8.
        Assert.Equal("Not enough gold.", v.Bind(hero.Id, ring).Error);
        v.State.Gold = 100;
        Assert.Equal("Only rings and amulets can be bound.", v.Bind(hero.Id, Stored(v, "item_type.sword", 1)).Error);

        Assert.True(v.Bind(hero.Id, ring).Ok);
        // The cost is paid on binding: 100 - 8 = 92.
        Assert.Equal(92, v.State.Gold);
        Assert.Equal(new[] { ring }, hero.Bound);
        // The bound ring has left storage, so it cannot be bound again.
        Assert.Equal("That piece is not in storage.", v.Bind(hero.Id, ring).Error);
        v.Bind(hero.Id, Stored(v, "item_type.amulet", 1));
        v.Bind(hero.Id, Stored(v, "item_type.ring", 1));
        // After the two further binds, a fourth piece is refused for lack of a slot.
        Assert.Equal(hero.Name + " has no free bind slot.", v.Bind(hero.Id, Stored(v, "item_type.ring", 1)).Error);

        Assert.True(v.BreakBound(hero.Id, ring).Ok);
        Assert.DoesNotContain(ring, hero.Bound);
        // Breaking destroys the piece: it is gone from Gear, not returned to storage.
        Assert.False(v.State.Gear.ContainsKey(ring));
        Assert.Equal("That piece is not bound to this hero.", v.BreakBound(hero.Id, ring).Error);
        hero.Activity = HeroActivity.Adventure;
        // A hero who is away cannot break a bond.
        Assert.Equal(hero.Name + " is away.", v.BreakBound(hero.Id, hero.Bound[0]).Error);
    }

    [Fact]
    public void Upgrades_are_refused_for_requirements_reputation_gold_items_and_the_top_level()
    {
        var v = NewVillage();
        Assert.Equal("Unknown building.", v.CanUpgrade("building.nowhere").Error);
        // Each refusal names its shortfall, and the reputation, gold and item refusals also give
        // the amount held.
        Assert.Equal("Needs Castle level 2.", v.CanUpgrade("building.town_hall").Error);
        Assert.Equal("Needs 20 reputation (have 0).", v.CanUpgrade("building.castle").Error);
        v.State.Gold = 79;
        Assert.Equal("Need 80 gold (have 79).", v.CanUpgrade("building.storehouse").Error);
        v.State.Gold = 500;
        // Starting ore is 20: taking 15 leaves 5, half of the 10 needed, and adding 5 brings it to
        // exactly 10.
        v.RemoveItem("item.ore", 15);
        Assert.Equal("Needs 10 Iron Ore (have 5).", v.CanUpgrade("building.storehouse").Error);
        v.AddItem("item.ore", 5);

        Assert.True(v.Upgrade("building.storehouse").Ok);
        // Level 2 costs 80 gold and all 10 ore (500 - 80 = 420) and raises storage capacity to 40.
        Assert.Equal((2, 420, 0, 40), (v.Level("building.storehouse"), v.State.Gold, v.Count("item.ore"), v.StoreCapacity));
        // The storehouse tops out at level 2.
        Assert.Equal("Already at max level.", v.CanUpgrade("building.storehouse").Error);
        Assert.Contains(v.State.Log, e => e.Kind == VillageEventKind.UpgradeFinished && e.Text == "Storehouse reached level 2.");
    }

    [Fact]
    public void Upgrading_the_inn_opens_a_visitor_slot_and_a_bed_for_the_waiting_wounded()
    {
        var v = NewVillage();
        // The only free bed is taken, so the second hero has to wait.
        v.SendToRest(v.State.Heroes[0].Id);
        var waiting = v.State.Heroes[1];
        v.AdmitWounded(waiting);
        // Visitor slot 2 opens at Inn level 2.
        Assert.Equal(2, v.VisitorSlotOpensAt(2));

        Assert.True(v.Upgrade("building.inn").Ok);
        // The Inn upgrade costs 60 gold.
        Assert.Equal(150 - 60, v.State.Gold);
        Assert.Equal(3, v.VisitorSlots);
        // The new slot is filled straight away, giving slots 0 to 2.
        Assert.Equal(new[] { 0, 1, 2 }, v.State.Visitors.Select(x => x.Slot).OrderBy(s => s));
        // The upgrade adds a bed, and the waiting hero moves into it at once.
        Assert.Equal(HeroActivity.Resting, waiting.Activity);
    }

    [Fact]
    public void Selling_pays_the_market_value_by_item_rarity_type_and_tier()
    {
        var v = NewVillage();
        Assert.True(v.Sell("item.herb", 4).Ok);
        // Four herbs pay 2 gold and leave 6 of the starting 10.
        Assert.Equal((152, 6), (v.State.Gold, v.Count("item.herb")));
        Assert.Equal("Sell at least one.", v.Sell("item.herb", 0).Error);
        // A request for more than the 6 held is refused in full.
        Assert.Equal("Not in storage.", v.Sell("item.herb", 7).Error);

        var sword = Stored(v, "item_type.sword", 5, "rarity.rare");             // 2.5 * 2 / 0.5 = 10, half of it paid
        Assert.True(v.Sell(sword).Ok);
        // Half of the sword's value of 10 is paid, so 152 + 5 = 157.
        Assert.Equal(157, v.State.Gold);
        Assert.False(v.State.Gear.ContainsKey(sword));

        var rareBow = Stored(v, "item_type.bow", 9, "rarity.rare");
        var rarePick = Stored(v, "item_type.pickaxe", 9, "rarity.rare");
        var commonRing = Stored(v, "item_type.ring", 9);
        var epicRing = Stored(v, "item_type.ring", 4, "rarity.epic");
        var staff = Stored(v, "item_type.staff", 4, "rarity.epic");
        var pick = Stored(v, "item_type.pickaxe", 4);

        // The rare pickaxe is the only rare item on the Tools shelf, and its 7.5 is paid as 7,
        // while the bind cost of 7.5 above was asked as 8.
        Assert.Equal(7, v.SellAllPriceOfRarity("rarity.rare", GearShelf.Tools));   // 2.5 * 3 / 0.5 / 2 = 7.5
        Assert.True(v.SellAllOfRarity("rarity.rare", GearShelf.Tools).Ok);
        // 157 + 7 = 164; the rare bow stays because it is a weapon.
        Assert.Equal((164, 0, 1), (v.State.Gold, v.Count(rarePick), v.Count(rareBow)));
        Assert.Equal("No rare tools in storage.", v.SellAllOfRarity("rarity.rare", GearShelf.Tools).Error);
        Assert.Equal("Unknown rarity.", v.SellAllOfRarity("rarity.nope").Error);

        // The price is read before selling so the gold can be checked against it afterwards.
        var rings = v.SellAllPriceOfType("item_type.ring");
        Assert.True(v.SellAllOfType("item_type.ring").Ok);
        Assert.Equal(164 + rings, v.State.Gold);
        // Selling by type takes every rarity, so the common and the epic ring both go.
        Assert.Equal((0, 0), (v.Count(commonRing), v.Count(epicRing)));
        Assert.Equal("None in storage.", v.SellAllOfType("item_type.ring").Error);

        Assert.True(v.SellAllOfTier(4, GearShelf.Weapons).Ok);
        // The level 4 staff is sold, while the level 9 bow and the level 4 pickaxe on the Tools
        // shelf stay.
        Assert.Equal((0, 1, 1), (v.Count(staff), v.Count(rareBow), v.Count(pick)));
        Assert.Equal("No tier 4 weapons in storage.", v.SellAllOfTier(4, GearShelf.Weapons).Error);
        // Tier 0 is refused as an unknown tier.
        Assert.Equal("Unknown tier.", v.SellAllOfTier(0).Error);
    }
}
