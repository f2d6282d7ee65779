// The start: plays BepInEx's chainloader (both plug-ins, the core first) and the game (its objects, a frame of its player loop), then the player's actions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AllaRio.CopperGolem;
using AllaRio.ValheimCore;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds a small game world with items, a chest prefab, a player, an inventory panel and filled
/// chests. It then turns text actions into calls on that world, each followed by one simulated
/// frame.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Each comma-separated entry reads prefab name, item type, maximum stack and an optional food
    /// value. The type must name an ItemDrop.ItemData.ItemType member, or Enum.Parse throws.
    /// </summary>
    private const string Items = "Wood Material 50,FineWood Material 50,Stone Material 50,Flint Material 50,Iron Material 30,Bronze Material 30,DeerHide Material 50,LeatherScraps Material 50,GreydwarfEye Material 50,Resin Material 50,GemstoneRed Material 50,Carrot Material 50,Honey Consumable 50 8,CarrotSoup Consumable 10 15,TrophyDeer Trophy 20,Coins Misc 999,ArrowFire Ammo 100,Hammer Tool 1,Bow Bow 1,ShieldWood Shield 1,HelmetIron Helmet 1,Cultivator Tool 1,CapeLox Shoulder 1,Demister Utility 1,MaceSilver OneHandedWeapon 1,AxeBronze OneHandedWeapon 1,ArmorBronzeChest Chest 1";
    /// <summary>
    /// Each of these is placed once at every quality from 1 to 4, with one chest per quality.
    /// </summary>
    private static readonly string[] Equipment = { "Bow", "ShieldWood", "HelmetIron", "Cultivator", "CapeLox", "Demister", "MaceSilver", "AxeBronze", "ArmorBronzeChest" };
    /// <summary>
    /// Static, so the plug-in object is made once per process; a later Host reuses it and only
    /// rebuilds the world.
    /// </summary>
    private static GameObject bepInEx;
    /// <summary>
    /// Holds every root object a Host creates, so the next Host can destroy them all first.
    /// </summary>
    private static readonly List<GameObject> world = new List<GameObject>();
    public readonly Player Player;
    public readonly InventoryGui Gui;
    public readonly Container Withdrawal;
    public readonly List<Container> Chests = new List<Container>();
    public readonly GameObject WoodChest;

    public Host()
    {
        // CorePlugin is added first to an active object, so its Awake, which applies the Harmony
        // patches, runs before the second plug-in's.
        if (!bepInEx)
        {
            bepInEx = new GameObject("BepInEx_Manager");
            bepInEx.AddComponent<CorePlugin>();
            bepInEx.AddComponent<CopperGolemPlugin>();
        }
        foreach (var old in world) Object.Destroy(old);
        world.Clear();
        Localization.instance.SetLanguage("English");

        // Prefab returns inactive objects, so ObjectDB's Awake waits for SetActive below, after
        // every item is listed.
        var db = Prefab("ObjectDB").AddComponent<ObjectDB>();
        foreach (var spec in Items.Split(',').Select(s => s.Split(' ')))
        {
            var item = Prefab(spec[0]).AddComponent<ItemDrop>();
            var shared = item.m_itemData.m_shared;
            item.m_itemData.m_dropPrefab = item.gameObject;
            // Names become $-tokens; the word added below drops the $, so each token localizes
            // back to its prefab name.
            shared.m_name = "$item_" + spec[0].ToLowerInvariant();
            shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(spec[1]);
            shared.m_maxStackSize = int.Parse(spec[2]);
            shared.m_food = spec.Length > 3 ? float.Parse(spec[3]) : 0;
            shared.m_icons = new[] { new Sprite { name = spec[0] } };
            Localization.instance.AddWord(shared.m_name.Substring(1), spec[0]);
            db.m_items.Add(item.gameObject);
        }
        db.gameObject.SetActive(true);
        var cauldron = Prefab("piece_cauldron").AddComponent<CraftingStation>();
        cauldron.m_name = "$piece_cauldron";
        db.m_recipes.Add(new Recipe { name = "Recipe_CarrotSoup", m_item = Item("CarrotSoup"), m_craftingStation = cauldron, m_resources = Cost("Carrot") });
        db.m_recipes.Add(new Recipe { name = "Recipe_MeadBaseHealthMinor", m_craftingStation = cauldron, m_resources = Cost("Honey") });

        // Chest prefab with a 5×2 inventory, ten slots in all; every chest below is a copy of it.
        WoodChest = Prefab("piece_chest_wood");
        WoodChest.AddComponent<ZNetView>();
        var piece = WoodChest.AddComponent<Piece>();
        piece.m_name = "$piece_chest_wood";
        piece.m_icon = new Sprite { name = "piece_chest_wood" };
        piece.m_resources = Cost("Wood");
        var chest = WoodChest.AddComponent<Container>();
        chest.m_name = "$piece_chest_wood";
        chest.m_width = 5;
        chest.m_height = 2;
        var model = new GameObject("model");
        model.transform.SetParent(WoodChest.transform, false);
        model.AddComponent<Renderer>().materials = new[] { new Material { color = new Color(.55f, .38f, .2f) } };
        var karve = Prefab("Karve");
        karve.AddComponent<Ship>();
        karve.AddComponent<Piece>().m_resources = Cost("FineWood", "DeerHide", "Resin");
        var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.AddRange(new[] { WoodChest, karve });
        Item("Hammer").m_itemData.m_shared.m_buildPieces = table;
        // The scene holds the chest prefab and is activated before the withdrawal piece is looked
        // up in it.
        var scene = Prefab("_NetScene").AddComponent<ZNetScene>();
        scene.m_prefabs.Add(WoodChest);
        scene.gameObject.SetActive(true);

        // The local player must exist before BuildGui, which fills the player grid from
        // Player.m_localPlayer.
        Player = Root("Player").AddComponent<Player>();
        Player.m_playerID = 1;
        Player.m_localPlayer = Player;
        Player.GetInventory().AddItem(Data("Stone", 1, 5));
        Gui = BuildGui();
        // With the player at the origin, the first chest is about 1.4 m away and the second about
        // 2.8 m, both within 20 m.
        Chest(new Vector3(1, 0, 1), ("Wood", 1, 50), ("Wood", 1, 30), ("Stone", 1, 20), ("Flint", 1, 10), ("Resin", 1, 15), ("Carrot", 1, 12), ("Honey", 1, 6), ("CarrotSoup", 1, 3), ("ArrowFire", 1, 40), ("Coins", 1, 120));
        Chest(new Vector3(-2, 0, 2), ("Wood", 1, 40), ("FineWood", 1, 20), ("Iron", 1, 10), ("Bronze", 1, 8), ("DeerHide", 1, 12), ("LeatherScraps", 1, 9), ("GreydwarfEye", 1, 14), ("GemstoneRed", 1, 2), ("TrophyDeer", 1, 3));
        // Quality q goes to x = 3q − 7, so quality 1 is at x −4 and quality 4 at x 5, all at z −4.
        for (int quality = 1; quality <= 4; quality++) Chest(new Vector3(quality * 3 - 7, 0, -4), Equipment.Select(name => (name, quality, 1)).ToArray());
        Chest(new Vector3(60, 0, 0), ("Wood", 1, 50), ("Iron", 1, 30));
        // The copy stays inactive until SetActive, so its Awake runs there, one metre from the
        // player.
        var withdrawal = Object.Instantiate(scene.GetPrefab("piece_withdrawer"));
        withdrawal.transform.position = new Vector3(0, 0, -1);
        withdrawal.SetActive(true);
        world.Add(withdrawal);
        Withdrawal = withdrawal.GetComponent<Container>();
        Frame();
    }

    private static GameObject Root(string name)
    {
        var go = new GameObject(name);
        world.Add(go);
        return go;
    }

    /// <summary>
    /// Inactive prefabs keep Awake off the templates. Instantiated copies stay inactive too, so
    /// Chest and the withdrawal code activate each copy.
    /// </summary>
    private static GameObject Prefab(string name)
    {
        var go = Root(name);
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// Matches the GameObject name, such as Wood, not the $-token; an unknown name makes First
    /// throw.
    /// </summary>
    public static ItemDrop Item(string name) => ObjectDB.instance.m_items.First(i => i.name == name).GetComponent<ItemDrop>();

    private static Piece.Requirement[] Cost(params string[] names) => names.Select(n => new Piece.Requirement { m_resItem = Item(n) }).ToArray();

    /// <summary>
    /// Clones the prefab's data so each stack has its own quality and count and the prefab is left
    /// unchanged.
    /// </summary>
    public static ItemDrop.ItemData Data(string name, int quality, int stack)
    {
        var data = Item(name).m_itemData.Clone();
        data.m_quality = quality;
        data.m_stack = stack;
        return data;
    }

    /// <summary>
    /// Print numbers chests in the order they are added here: the two mixed chests are 1 and 2, the
    /// quality chests 3 to 6, and the far chest 7.
    /// </summary>
    public Container Chest(Vector3 position, params (string Name, int Quality, int Stack)[] items)
    {
        var go = Object.Instantiate(WoodChest);
        go.transform.position = position;
        go.SetActive(true);
        world.Add(go);
        var chest = go.GetComponent<Container>();
        foreach (var item in items) chest.GetInventory().AddItem(Data(item.Name, item.Quality, item.Stack));
        Chests.Add(chest);
        return chest;
    }

    private static RectTransform Ui(string name, Transform parent, float x, float y, float width, float height, params Type[] components)
    {
        var rect = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
        rect.SetParent(parent, false);
        rect.pivot = new Vector2(.5f, 1);
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    /// <summary>
    /// The root stays inactive while its children and InventoryGui's fields are set. It is
    /// activated last, so InventoryGui's Awake sees them.
    /// </summary>
    private static InventoryGui BuildGui()
    {
        var canvas = Ui("Canvas", null, 960, 1080, 1920, 1080, typeof(Canvas));
        world.Add(canvas.gameObject);
        var root = Ui("Inventory", canvas, 0, 0, 1920, 1080);
        root.gameObject.SetActive(false);
        var gui = root.gameObject.AddComponent<InventoryGui>();
        gui.m_container = Ui("Container", root, 0, -100, 570, 300);
        gui.m_container.gameObject.SetActive(false);
        Ui("Bkg", gui.m_container, 0, 0, 570, 300, typeof(Image));
        gui.m_takeAllButton = Ui("TakeAll", gui.m_container, 200, -10, 120, 30, typeof(Button)).GetComponent<Button>();
        gui.m_stackAllButton = Ui("StackAll", gui.m_container, 70, -10, 120, 30, typeof(Button)).GetComponent<Button>();
        gui.m_containerName = Ui("Name", gui.m_container, -150, -10, 220, 30, typeof(TMP_Text)).GetComponent<TMP_Text>();
        gui.m_containerGrid = Ui("ContainerGrid", gui.m_container, 0, -50, 560, 140, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        gui.m_containerGrid.m_gridRoot = Ui("Root", gui.m_containerGrid.transform, 0, 0, 560, 140);
        gui.m_containerGrid.m_scrollbar = Ui("Scrollbar", gui.m_containerGrid.transform, 285, 0, 10, 140, typeof(Scrollbar)).GetComponent<Scrollbar>();
        gui.m_playerGrid = Ui("PlayerGrid", root, 0, -600, 560, 280, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        gui.m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory());
        root.gameObject.SetActive(true);
        return gui;
    }

    /// <summary>
    /// Advances unscaled time by a quarter second, then calls Update on each active behaviour
    /// through reflection, private ones included. The list is taken first, so behaviours made
    /// during the frame wait for the next one, and ones destroyed in the meantime are skipped.
    /// </summary>
    public void Frame()
    {
        Time.unscaledTime += .25f;
        foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            if (behaviour) behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }

    public TMP_InputField Search => Gui.m_container.GetComponentInChildren<TMP_InputField>();

    /// <summary>
    /// Slots run row by row: in an 8-wide grid, slot 10 is x 2, y 1. An empty slot gives null.
    /// </summary>
    private static ItemDrop.ItemData At(InventoryGrid grid, int slot)
    {
        var inventory = grid.GetInventory();
        return inventory.GetAllItems().FirstOrDefault(i => i.m_gridPos.y * inventory.GetWidth() + i.m_gridPos.x == slot);
    }

    /// <summary>
    /// The first word picks the action and the rest is its argument. Errors pass to the caller, and
    /// only actions that succeed end with a frame.
    /// </summary>
    public void Do(string line)
    {
        var words = line.Trim().Split(' ', 2);
        string argument = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "open": Withdrawal.Interact(Player, false, false); break;
            // Focus is held while the text changes, so listeners see the field as typing. Setting
            // the same text again fires nothing.
            case "search": Search.ActivateInputField(); Search.text = argument; Search.DeactivateInputField(); break;
            // The index counts every Button under the search field's parent in child order; an
            // index past the end throws.
            case "tab": Search.transform.parent.GetComponentsInChildren<Button>()[int.Parse(argument)].onClick.Invoke(); break;
            case "click": Gui.OnSelectedItem(Gui.m_containerGrid, At(Gui.m_containerGrid, int.Parse(argument)), default, InventoryGrid.Modifier.Select); break;
            case "move": Gui.OnSelectedItem(Gui.m_playerGrid, At(Gui.m_playerGrid, int.Parse(argument)), default, InventoryGrid.Modifier.Move); break;
            case "takeall": Gui.OnTakeAll(); break;
            case "drop":
                // An empty slot makes item null, so reading its stack throws and the line fails.
                var item = At(Gui.m_containerGrid, int.Parse(argument));
                Console.WriteLine("  Dropped: " + Player.DropItem(Gui.m_containerGrid.GetInventory(), item, item.m_stack));
                break;
            case "scroll":
                // Points the mouse at the middle of the container grid and scrolls one notch down
                // for one frame. The delta is then cleared so later frames see no scroll.
                var corners = new Vector3[4];
                ((RectTransform)Gui.m_containerGrid.transform).GetWorldCorners(corners);
                Input.mousePosition = new Vector3((corners[0].x + corners[2].x) / 2, (corners[0].y + corners[2].y) / 2);
                Input.mouseScrollDelta = new Vector2(0, -1);
                Frame();
                Input.mouseScrollDelta = default;
                break;
            case "drag":
                // Expects two numbers, x and y. The same delta goes to begin, drag and end on the
                // handle found directly under the panel.
                var delta = argument.Split(' ').Select(float.Parse).ToArray();
                var handle = Gui.m_container.Find("CopperGolem Drag Handle");
                var data = new PointerEventData { delta = new Vector2(delta[0], delta[1]) };
                handle.GetComponent<IBeginDragHandler>().OnBeginDrag(data);
                handle.GetComponent<IDragHandler>().OnDrag(data);
                handle.GetComponent<IEndDragHandler>().OnEndDrag(data);
                break;
            case "language": Localization.instance.SetLanguage(argument); break;
            case "close": Gui.CloseContainer(); break;
            default: throw new FormatException("unknown action '" + words[0] + "'");
        }
        Frame();
    }

    /// <summary>
    /// Lists each item as its localized name, then a *quality suffix only above quality 1, then its
    /// count, such as Bow*2 x1.
    /// </summary>
    private static string Contents(Inventory inventory) => string.Join(", ", inventory.GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + (i.m_quality > 1 ? "*" + i.m_quality : "") + " x" + i.m_stack));

    public void Print()
    {
        if (InventoryGui.IsVisible()) Console.WriteLine("  " + Gui.m_containerName.text + ": " + Contents(Gui.m_containerGrid.GetInventory()));
        Console.WriteLine("  Player: " + Contents(Player.GetInventory()));
        for (int i = 0; i < Chests.Count; i++) Console.WriteLine("  Chest " + (i + 1) + ": " + Contents(Chests[i].GetInventory()));
        var grid = Gui.m_containerGrid;
        // Reports the panel's size and position, whether the grid's scroll bar shows, and how far
        // its rows are shifted.
        Console.WriteLine("  Panel: size " + Gui.m_container.sizeDelta + ", position " + Gui.m_container.anchoredPosition + ", scroll bar " + (grid.m_scrollbar.gameObject.activeSelf ? "shown" : "hidden") + ", rows offset " + grid.m_gridRoot.anchoredPosition.y);
        Console.WriteLine("  Piece: " + Localization.instance.Localize("$piece_withdrawer"));
    }
}
