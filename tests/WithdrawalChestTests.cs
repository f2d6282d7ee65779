/*
 * Drives the withdrawal chest end to end in the host world: plug-in loading, localization, the
 * piece prefab and its hammer entry, the virtual inventory, and the panel's actions. Most tests
 * open the chest with host.Do commands, then check the view, the carried inventory and each
 * chest's counts. The view is built from the chests in range. Its counts therefore match theirs,
 * such as 120 wood across the first two chests, and each withdrawal comes out of a particular
 * chest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AllaRio.CopperGolem;
using AllaRio.CoreStorage;
using AllaRio.ValheimCore;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the example's world anew; the plug-ins and their patches are loaded once, as the game does.
public class WithdrawalChestTests
{
    private readonly Host host = new Host();
    /// <summary>
    /// The inventory shown by the container panel's grid; while the withdrawal chest is open, this
    /// is the chest's virtual inventory.
    /// </summary>
    private Inventory View => host.Gui.m_containerGrid.GetInventory();
    private Inventory Carried => host.Player.GetInventory();

    /// <summary>
    /// Captures what the action writes to the console. The finally block puts the previous writer
    /// back even when the action throws, so a failed assertion cannot leave later output
    /// redirected.
    /// </summary>
    private static string Output(Action action)
    {
        var writer = new StringWriter();
        var console = Console.Out;
        Console.SetOut(writer);
        try { action(); } finally { Console.SetOut(console); }
        return writer.ToString();
    }

    /// <summary>
    /// Sums stack sizes over every stack of the item, so wood split over several stacks is counted
    /// as one total.
    /// </summary>
    internal static int Count(Inventory inventory, string name) => inventory.GetAllItems().Where(i => i.m_shared.m_name == "$item_" + name).Sum(i => i.m_stack);

    /// <summary>
    /// Index of the first stack of that item, or -1 when there is none.
    /// </summary>
    private int Slot(Inventory inventory, string name) => inventory.GetAllItems().FindIndex(i => i.m_shared.m_name == "$item_" + name);

    [Fact]
    public void StartLoadsBothPluginsWithTheirPatches()
    {
        // The owners are sorted so the check does not depend on which plug-in patched first.
        Assert.Equal(new[] { "allario.coppergolem", "allario.valheimcore" }, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "Awake")).Owners.OrderBy(o => o));
        Assert.Equal(20f, CorePlugin.CopperGolemRange);
    }

    [Fact]
    public void LanguageChangeRenamesThePiece()
    {
        Localization.instance.SetLanguage("French");
        // A frame runs after each switch, so the language change is picked up before the name is
        // read.
        host.Frame();
        Assert.Equal("Coffre de retrait", Localization.instance.Localize("$piece_withdrawer"));
        Localization.instance.SetLanguage("English");
        host.Frame();
        Assert.Equal("Withdrawal Chest", Localization.instance.Localize("$piece_withdrawer"));
    }

    [Fact]
    public void PieceIsATintedVirtualCopyOfTheWoodChest()
    {
        var prefab = ZNetScene.instance.GetPrefab("piece_withdrawer");
        var container = prefab.GetComponent<Container>();
        // A 10 by 1 grid that is not destroyed when empty and drops no loot prefab.
        Assert.Equal((10, 1, false, "$piece_withdrawer"), (container.m_width, container.m_height, container.m_autoDestroyEmpty, prefab.GetComponent<Piece>().m_name));
        Assert.Null(container.m_destroyedLootPrefab);
        Assert.NotNull(prefab.GetComponent<Withdrawer>());
        // A differing red channel against the wood chest's first material shows that the copy is
        // tinted.
        Assert.NotEqual(host.WoodChest.GetComponentInChildren<Renderer>(true).materials[0].color.r, prefab.GetComponentInChildren<Renderer>(true).materials[0].color.r);

        // Clears the static prefab, so a new ZNetScene in a scene without the wood chest must
        // rebuild it and report the missing source. The finally block restores the built prefab
        // for later tests.
        var field = AccessTools.Field(typeof(WithdrawerPrefab), "prefab");
        var made = field.GetValue(null);
        field.SetValue(null, null);
        try { Assert.Contains("'piece_chest_wood' introuvable", Output(() => new GameObject("Empty scene").AddComponent<ZNetScene>())); }
        finally { field.SetValue(null, made); }
    }

    [Fact]
    public void HammerGetsThePieceOnceAfterTheWoodChestOrAtTheEnd()
    {
        var pieces = Host.Item("Hammer").m_itemData.m_shared.m_buildPieces.m_pieces;
        // The piece is already in the list from startup, so this call adds no second copy, and it
        // stays just after the wood chest.
        WithdrawerPrefab.RegisterInHammer();
        Assert.Equal(new[] { "piece_chest_wood", "piece_withdrawer", "Karve" }, pieces.Select(p => p.name));
        pieces.RemoveRange(0, 2);
        // Once the wood chest is gone from the list, the piece goes at the end.
        WithdrawerPrefab.RegisterInHammer();
        Assert.Equal(new[] { "Karve", "piece_withdrawer" }, pieces.Select(p => p.name));
    }

    [Fact]
    public void VirtualInventoryIsNeitherSavedDroppedNorMovedNatively()
    {
        host.Do("open");
        var chest = host.Withdrawal;
        var items = View.GetAllItems().Select(i => i.m_stack).ToList();
        var stone = Carried.GetAllItems()[0];
        // Save stores nothing, and dropping or destroying the chest spawns no item, as the last
        // assertion checks.
        chest.Save();
        Assert.Null(chest.GetComponent<ZNetView>().m_savedItems);
        chest.DropAllItems();
        chest.OnDestroyed();
        // Dropping from the view is refused with a message.
        Assert.Contains("Retirez", Output(() => Assert.False(host.Player.DropItem(View, View.GetAllItems()[0], 1))));
        // None of these native moves changes either inventory, as the two assertions below show.
        Carried.MoveItemToThis(View, View.GetAllItems()[0]);
        Carried.MoveAll(View);
        Carried.StackAll(View);
        View.MoveItemToThis(Carried, stone);
        // Loading, even from an empty saved list, leaves the view as it was.
        chest.GetComponent<ZNetView>().m_savedItems = new List<ItemDrop.ItemData>();
        chest.Load();
        Assert.Equal(items, View.GetAllItems().Select(i => i.m_stack));
        Assert.Equal(new[] { stone }, Carried.GetAllItems());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
    }

    [Fact]
    public void OpeningShowsTheStorageInRangeCountedAndSorted()
    {
        host.Withdrawal.Interact(host.Player, false, false);
        Assert.Same(host.Withdrawal.GetInventory(), View);
        // The view has 53 entries. Wood totals 120, from chests 0 and 1, and the four bows stay
        // four separate entries.
        Assert.Equal(53, View.GetAllItems().Count);
        Assert.Equal("$item_finewood", View.GetAllItems()[0].m_shared.m_name);
        Assert.Equal(120, Count(View, "wood"));
        Assert.Equal(4, View.GetAllItems().Count(i => i.m_shared.m_name == "$item_bow"));
        // A change in a chest shows after one frame: 120 - 10 = 110.
        host.Chests[1].GetInventory().RemoveItem("$item_wood", 10);
        host.Frame();
        Assert.Equal(110, Count(View, "wood"));
        Assert.NotNull(host.Gui.GetComponent<WithdrawerUi>());
        // Closing removes the panel's added component.
        host.Do("close");
        Assert.Null(host.Gui.GetComponent<WithdrawerUi>());
    }

    [Fact]
    public void TabsAndSearchNarrowTheView()
    {
        host.Do("open");
        // Tab indices follow WithdrawCategory, so tab 12 is Wood and shows only the two wood
        // items.
        host.Do("tab 12");
        Assert.Equal(new[] { "$item_finewood", "$item_wood" }, View.GetAllItems().Select(i => i.m_shared.m_name));
        host.Do("tab 0");
        // The query ignores case and accents, so "brONZÉ" finds the nine bronze items.
        host.Do("search brONZÉ");
        Assert.Equal(9, View.GetAllItems().Count);
        Assert.All(View.GetAllItems(), i => Assert.Contains("bronze", i.m_shared.m_name));
        var tabs = host.Search.transform.parent.GetComponentsInChildren<Button>();
        // Tab 0's icon is the wood chest, tab 12 (Wood) shows wood, and tab 17 (Engineering) shows
        // resin.
        Assert.Equal(new[] { "piece_chest_wood", "Wood", "Resin" }, new[] { 0, 12, 17 }.Select(t => tabs[t].GetComponent<Image>().sprite.name));
    }

    [Fact]
    public void ClickWithdrawsOneStackFromTheNearestChest()
    {
        host.Do("open");
        // The whole 50-wood stack comes from chest 0, the nearest: 80 - 50 = 30, and chest 1 keeps
        // its 40.
        host.Do("click " + Slot(View, "wood"));
        Assert.Equal(50, Count(Carried, "wood"));
        Assert.Equal((30, 40), (Count(host.Chests[0].GetInventory(), "wood"), Count(host.Chests[1].GetInventory(), "wood")));
        // Slot 60 lies past the 53 entries, so the click moves nothing, and the carried stone and
        // wood stay two stacks.
        host.Do("click 60");
        Assert.Equal(2, Carried.GetAllItems().Count);
        Assert.Equal(70, Count(View, "wood"));
    }

    [Fact]
    public void TakeAllFillsTheInventoryFromTheChestsInRange()
    {
        host.Do("open");
        // The first six chests are the ones in range; the 5 added is the stone the player carries.
        int total = host.Chests.Take(6).Sum(c => c.GetInventory().GetAllItems().Sum(i => i.m_stack)) + 5;
        host.Do("takeall");
        // The inventory ends with 32 stacks and the total is unchanged, so items only moved
        // between the chests and the player.
        Assert.Equal(32, Carried.GetAllItems().Count);
        Assert.Equal(total, host.Chests.Take(6).Sum(c => c.GetInventory().GetAllItems().Sum(i => i.m_stack)) + Carried.GetAllItems().Sum(i => i.m_stack));
        // Chest 6 is out of range and keeps its 50 wood.
        Assert.Equal(50, Count(host.Chests[6].GetInventory(), "wood"));
    }

    [Fact]
    public void MovePutsWithdrawnItemsBackAndOthersWithTheirLike()
    {
        host.Do("open");
        host.Do("click " + Slot(View, "wood"));
        // The withdrawn wood goes back to chest 0, where it came from, restoring 80.
        host.Do("move " + Slot(Carried, "wood"));
        Assert.Equal(80, Count(host.Chests[0].GetInventory(), "wood"));
        // The player's own stone joins the stone in chest 0: 20 + 5 = 25.
        host.Do("move 0");
        Assert.Empty(Carried.GetAllItems());
        Assert.Equal(25, Count(host.Chests[0].GetInventory(), "stone"));
    }

    [Fact]
    public void PanelGrowsScrollsDragsAndIsRestored()
    {
        // Size and position before opening, so the test can check that closing restores both.
        var closed = (host.Gui.m_container.sizeDelta, host.Gui.m_container.anchoredPosition);
        host.Do("open");
        var grid = host.Gui.m_containerGrid;
        var open = (host.Gui.m_container.sizeDelta, host.Gui.m_container.anchoredPosition);
        Assert.True(grid.m_scrollbar.gameObject.activeSelf);
        host.Do("scroll");
        // One scroll step moves the grid by one element's spacing.
        Assert.Equal(grid.m_elementSpace, grid.m_gridRoot.anchoredPosition.y);
        host.Do("drag 40 -25");
        Assert.Equal(open.anchoredPosition + new Vector2(40, -25), host.Gui.m_container.anchoredPosition);
        host.Do("search bronze");
        // The narrowed view needs no scrollbar, and the panel shrinks to fit.
        Assert.False(grid.m_scrollbar.gameObject.activeSelf);
        Assert.True(host.Gui.m_container.sizeDelta.y < open.sizeDelta.y);
        host.Do("close");
        Assert.Equal(closed, (host.Gui.m_container.sizeDelta, host.Gui.m_container.anchoredPosition));
        host.Do("open");
        // The dragged offset is kept across closing and reopening.
        Assert.Equal(open.anchoredPosition + new Vector2(40, -25), host.Gui.m_container.anchoredPosition);
    }
}
