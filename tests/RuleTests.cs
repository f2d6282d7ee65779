/*
 * Checks the rules under the withdrawal chest without its panel: item classification, sort order
 * and search, capacity planning, cost preparation, rolled-back transfers, storage revisions and
 * access checks. xUnit makes a new instance for each test, so each test gets a freshly built Host
 * world. That is why starting counts, such as 80 wood and 20 stone in the first chest, hold at the
 * start of every test.
 */
using System.Collections.Generic;
using System.Linq;
using AllaRio.CopperGolem;
using AllaRio.CoreStorage;
using UnityEngine;
using Xunit;
using static AllaRio.CopperGolem.WithdrawCategory;

public class RuleTests
{
    private readonly Host host = new Host();
    /// <summary>
    /// The first chest of the host world, used as the nearest source; it starts with 80 wood, the
    /// stack at index 0.
    /// </summary>
    private Inventory Nearest => host.Chests[0].GetInventory();

    /// <summary>
    /// Keeps Host.Data's second argument at 1, so each test gives only the item name and its stack
    /// size.
    /// </summary>
    private static ItemDrop.ItemData Data(string name, int stack = 1) => Host.Data(name, 1, stack);

    [Fact]
    public void ClassifyGoesByTypeThenNameThenRecipes()
    {
        var expected = new Dictionary<string, WithdrawCategory> { ["ArrowFire"] = Arrows, ["Bow"] = Bows, ["HelmetIron"] = Armor, ["CapeLox"] = Capes, ["MaceSilver"] = Weapons, ["Cultivator"] = Tools, ["TrophyDeer"] = Trophies, ["FineWood"] = Wood, ["Bronze"] = Metals, ["Flint"] = Minerals, ["GemstoneRed"] = Gems, ["LeatherScraps"] = Hides, ["Resin"] = Engineering, ["Honey"] = MeadIngredients, ["Carrot"] = FoodIngredients, ["CarrotSoup"] = Food, ["GreydwarfEye"] = Monster, ["Coins"] = Misc };
        Assert.Equal(expected, expected.ToDictionary(p => p.Key, p => ItemCategories.Classify(Data(p.Key))));
        // Only the display name is set here, so these three cases check what Classify returns from
        // the name alone.
        WithdrawCategory Named(string name) => ItemCategories.Classify(new ItemDrop.ItemData { m_shared = { m_name = name } });
        Assert.Equal((Misc, Misc, Metals), (Named("$item_surtlingcore"), Named("$item_chitin"), Named("$item_copperore")));
    }

    [Fact]
    public void OrderAndSearchIgnoreAccentsAndCase()
    {
        Assert.True(ItemCategories.Order(Data("Wood")) < ItemCategories.Order(Data("Iron")));
        Assert.Equal(100, ItemCategories.Order(Data("Coins")));
        Localization.instance.AddWord("item_flint", "Pierre à feu");
        // The French name added just above is matched by an upper-case query without the accent,
        // so search ignores both case and accents.
        Assert.True(ItemCategories.Visible(Data("Flint"), Minerals, "PIERRE A"));
        // "flint" still matches after the French name is added, so the search reaches beyond the
        // localized name.
        Assert.True(ItemCategories.Visible(Data("Flint"), All, "flint"));
        Assert.False(ItemCategories.Visible(Data("Flint"), Wood, ""));
        Assert.False(ItemCategories.Visible(Data("Wood"), All, "bronze"));
    }

    [Fact]
    public void CapacityPlanCountsRoomOnStacksAndEmptySlotsLessWhatItTook()
    {
        var target = new Inventory("target", null, 2, 1);
        target.AddItem(Data("Wood", 45));
        var steps = new List<TransferStep>();
        var plan = new CapacityPlan(target);
        // The target has one slot holding 45 wood and one empty slot. With wood stacking to 50
        // there is room for 5 + 50 = 55, and 20 of that is taken here: 5 on the stack and 15 in
        // the empty slot.
        Assert.Equal(20, plan.Allocate(Nearest, target, Nearest.GetAllItems()[0], 20, steps));
        // The empty slot already holds part of the wood allocation, so a different item gets
        // nothing.
        Assert.Equal(0, plan.Allocate(Nearest, target, Nearest.GetAllItems()[2], 20, steps));
        // The plan remembers earlier allocations: 55 - 20 leaves 35 of the 100 asked.
        Assert.Equal(35, plan.Allocate(Nearest, target, Nearest.GetAllItems()[0], 100, steps));
        // The zero allocation added no step.
        Assert.Equal(new[] { 20, 35 }, steps.Select(s => s.Amount));
    }

    [Fact]
    public void PrepareMovesNothingShortOfRoomUnlessPartial()
    {
        host.Player.GetInventory().AddItem(Data("Coins", 999 * 30));
        var wood = new List<ResourceCost> { new ResourceCost { Name = "$item_wood", Quality = 1, Amount = 120 } };
        // The 120 wood does not fit the room left, so without the partial flag nothing moves and
        // the nearest chest keeps all 80.
        Assert.False(ResourceLedger.Prepare(host.Player, wood, 20, false));
        Assert.Equal(80, WithdrawalChestTests.Count(Nearest, "wood"));
        // With the partial flag it moves what fits: 50 wood leave the nearest chest, and 80 - 50 =
        // 30.
        Assert.True(ResourceLedger.Prepare(host.Player, wood, 20, true));
        Assert.Equal((30, 50), (WithdrawalChestTests.Count(Nearest, "wood"), WithdrawalChestTests.Count(host.Player.GetInventory(), "wood")));
        // A small cost that can be met succeeds without the partial flag.
        Assert.True(ResourceLedger.Prepare(host.Player, new List<ResourceCost> { new ResourceCost { Name = "$item_stone", Quality = 1, Amount = 5 } }, 20, false));
    }

    [Fact]
    public void SafeTransfersUndoTheStepsDoneWhenOneFails()
    {
        var target = new Inventory("target", null, 1, 1);
        var steps = new List<TransferStep> { new TransferStep { Source = Nearest, Target = target, Item = Nearest.GetAllItems()[0], Amount = 30 }, new TransferStep { Source = Nearest, Target = target, Item = Nearest.GetAllItems()[2], Amount = 20 } };
        // The single slot takes the wood but not the stone, so the second step fails whatever the
        // callback returns.
        Assert.False(SafeTransfers.Execute(steps, () => false));
        Assert.False(SafeTransfers.Execute(steps, () => true));
        // The wood step that had succeeded was undone, leaving the target empty and both counts as
        // they began.
        Assert.Empty(target.GetAllItems());
        Assert.Equal((80, 20), (WithdrawalChestTests.Count(Nearest, "wood"), WithdrawalChestTests.Count(Nearest, "stone")));
    }

    [Fact]
    public void StorageRevisionFollowsTheSourcesOnly()
    {
        long Revision() => ResourceLedger.Snapshot(host.Player, 20).StorageRevision;
        long first = Revision();
        // Chest 6 lies beyond the 20 range, so adding to it, or opening the withdrawal chest,
        // leaves the revision unchanged.
        host.Chests[6].GetInventory().AddItem(Data("Wood"));
        host.Do("open");
        Assert.Equal(first, Revision());
        // A change in a chest within range does change the revision.
        Nearest.RemoveItem("$item_stone", 1);
        long changed = Revision();
        Assert.NotEqual(first, changed);
        // Moving the player changes which chests are in range, and that also changes the revision.
        host.Player.transform.position = new Vector3(0, 0, -30);
        Assert.NotEqual(changed, Revision());
    }

    [Fact]
    public void AccessibleNeedsRangeAndAccess()
    {
        // The last source found within 100 is used as a chest that lies beyond 20.
        var far = ResourceLedger.Snapshot(host.Player, 100).Sources.Last();
        bool Accessible(float range) => StorageRegistry.Accessible(far, host.Player, host.Player.transform.position, range);
        Assert.Equal((false, true), (Accessible(20), Accessible(100)));
        // Range alone is not enough: a private chest is refused until the player is recorded as
        // its creator.
        far.Container.m_privacy = Container.PrivacySetting.Private;
        Assert.False(Accessible(100));
        far.Container.GetComponent<Piece>().m_creator = host.Player.GetPlayerID();
        Assert.True(Accessible(100));
    }
}
