/*
 * Clones the vanilla wood chest prefab into a separate build piece carrying a Withdrawer
 * component, registers it with the scene and the hammer, and uses Harmony patches to keep that
 * container's inventory out of the normal save, load, drop and transfer paths. When the inventory
 * GUI shows such a container, a WithdrawerUi component is added to the GUI object. It pins the
 * header widgets to the top, adds a filter strip, sizes the grid to at most six visible rows with
 * its own scrolling, and lets the panel be dragged. Item clicks and take-all on that GUI are sent
 * to Withdrawer methods instead of the vanilla handlers. Closing the UI, whether from
 * CloseContainer or from a later Show, puts back the rects it moved and sizes it changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AllaRio.CopperGolem
{
    /// <summary>
    /// Builds the withdrawer prefab once and keeps it in static fields, so later scene loads and
    /// hammer registrations reuse the same object.
    /// </summary>
    internal static class WithdrawerPrefab
    {
        internal const string PrefabName = "piece_withdrawer";
        internal const string SourcePrefabName = "piece_chest_wood";
        /// <summary>
        /// prefabRoot is an inactive parent. A clone instantiated under it is not active in the
        /// hierarchy, so the copied chest components do not wake up on the template itself.
        /// </summary>
        private static GameObject prefabRoot, prefab;

        /// <summary>
        /// Runs as a prefix to ZNetScene.Awake, so the prefab is already in m_prefabs before the
        /// scene's own Awake runs. On later scenes the existing prefab is added back only if it is
        /// missing, which avoids duplicate entries.
        /// </summary>
        internal static void RegisterBeforeSceneAwake(ZNetScene scene)
        {
            if (!scene) return;
            if (prefab)
            {
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                return;
            }
            // Matches by name and skips destroyed or null entries in the prefab list.
            var wood = scene.m_prefabs.FirstOrDefault(candidate => candidate && candidate.name == SourcePrefabName);
            if (!wood)
            {
                CopperGolemPlugin.Log.LogError("CopperGolem : coffre en bois Vanilla 'piece_chest_wood' introuvable.");
                return;
            }
            prefabRoot = new GameObject("CopperGolem_PrefabRoot");
            // DontDestroyOnLoad keeps the template alive across scene changes, because the static
            // field keeps pointing at it.
            UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
            prefabRoot.SetActive(false);
            prefab = UnityEngine.Object.Instantiate(wood, prefabRoot.transform, false);
            prefab.name = PrefabName;
            var piece = prefab.GetComponent<Piece>();
            var container = prefab.GetComponent<Container>();
            // If the chest lacks either component, the clone is destroyed and prefab is reset to
            // null, so the next scene Awake retries the whole build.
            if (!piece || !container)
            {
                CopperGolemPlugin.Log.LogError("CopperGolem : le coffre en bois Vanilla ne contient pas Piece et Container.");
                UnityEngine.Object.Destroy(prefab);
                prefab = null;
                return;
            }
            piece.m_name = "$piece_withdrawer";
            piece.m_description = "$piece_withdrawer_description";
            container.m_name = "$piece_withdrawer";
            // Declares a 10 by 1 grid. Once the Withdrawer has a Virtual inventory, the
            // Container.Awake postfix swaps that inventory in.
            container.m_width = 10;
            container.m_height = 1;
            // Turning off auto-destroy and clearing the destroyed-loot prefab stops the piece from
            // vanishing when empty or spilling a loot bag.
            container.m_autoDestroyEmpty = false;
            container.m_destroyedLootPrefab = null;
            // This component is the marker that every patch below tests with
            // GetComponent<Withdrawer>.
            prefab.AddComponent<Withdrawer>();
            Recolor(prefab);
            scene.m_prefabs.Add(prefab);
            CopperGolemPlugin.Log.LogInfo("Coffre de retrait créé depuis le coffre en bois Vanilla.");
        }

        /// <summary>
        /// Called from both the ZNetScene and the ObjectDB Awake postfixes, because either may run
        /// last. It needs both the prefab and an ObjectDB, and the Contains check makes repeated
        /// calls harmless.
        /// </summary>
        internal static void RegisterInHammer()
        {
            if (!prefab || !ObjectDB.instance) return;
            var hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            var hammer = hammerPrefab ? hammerPrefab.GetComponent<ItemDrop>() : null;
            var table = hammer ? hammer.m_itemData.m_shared.m_buildPieces : null;
            if (!table || table.m_pieces.Contains(prefab)) return;
            // Places the piece just after the wood chest in the hammer list. For example, with the
            // chest at index 4 the new piece goes to index 5; without the chest it is appended.
            var woodIndex = table.m_pieces.FindIndex(candidate => candidate && candidate.name == SourcePrefabName);
            if (woodIndex < 0) table.m_pieces.Add(prefab);
            else table.m_pieces.Insert(woodIndex + 1, prefab);
            CopperGolemPlugin.Log.LogInfo("Coffre de retrait ajouté au marteau à côté du coffre en bois.");
        }

        /// <summary>
        /// Reading renderer.materials yields per-renderer instances, and assigning the array back
        /// applies the edits without touching shared materials. Each color moves 68% toward the
        /// tint, so a channel of 1.0 becomes 1 + (0.38 - 1) * 0.68 ≈ 0.58. Inactive children are
        /// included.
        /// </summary>
        private static void Recolor(GameObject go)
        {
            var tint = new Color(.38f, .43f, .42f, 1f);
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.materials;
                foreach (var material in materials)
                    if (material && material.HasProperty("_Color")) material.color = Color.Lerp(material.color, tint, .68f);
                renderer.materials = materials;
            }
        }
    }

    /// <summary>
    /// The prefix registers the prefab before the scene initializes. The postfix retries the hammer
    /// entry in case ObjectDB was already awake.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class SceneRegistration
    {
        [HarmonyPrefix]
        private static void Prefix(ZNetScene __instance) => WithdrawerPrefab.RegisterBeforeSceneAwake(__instance);
        [HarmonyPostfix]
        private static void Postfix() => WithdrawerPrefab.RegisterInHammer();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectRegistration
    {
        [HarmonyPostfix]
        private static void Postfix() => WithdrawerPrefab.RegisterInHammer();
    }

    /// <summary>
    /// After Container.Awake, gives the Withdrawer a back-reference and replaces the private
    /// m_inventory with its Virtual inventory when one exists.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class WithdrawerAwake
    {
        /// <summary>
        /// A FieldRef delegate gives direct read and write access to the private field without a
        /// reflection call each time.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, Inventory> InventoryField = AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");

        [HarmonyPostfix]
        private static void Postfix(Container __instance)
        {
            var withdrawer = __instance.GetComponent<Withdrawer>();
            if (!withdrawer) return;
            withdrawer.Container = __instance;
            if (withdrawer.Virtual != null) InventoryField(__instance) = withdrawer.Virtual;
        }
    }

    /// <summary>
    /// Returning false skips the original, so a withdrawer container never writes its inventory
    /// through Container.Save.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class NoVirtualSave
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance) => !__instance.GetComponent<Withdrawer>();
    }

    /// <summary>
    /// Skips Container.Load for withdrawers, so stored data cannot overwrite the Virtual inventory.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Load")]
    internal static class NoVirtualLoad
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance) => !__instance.GetComponent<Withdrawer>();
    }

    /// <summary>
    /// Targets only the parameterless DropAllItems overload and skips it for withdrawers.
    /// </summary>
    [HarmonyPatch(typeof(Container), "DropAllItems", new Type[0])]
    internal static class NoVirtualDrop
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance) => !__instance.GetComponent<Withdrawer>();
    }

    /// <summary>
    /// Skips OnDestroyed for withdrawers, so destroying the piece runs no vanilla drop logic.
    /// </summary>
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class NoVirtualDestroyedLoot
    {
        [HarmonyPrefix]
        private static bool Prefix(Container __instance) => !__instance.GetComponent<Withdrawer>();
    }

    /// <summary>
    /// When the drop would come from the Virtual inventory, sets the result to false, shows a
    /// center message to the local player, and skips the original.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    internal static class NoVirtualWorldDrop
    {
        [HarmonyPrefix]
        private static bool Prefix(Inventory inventory, ref bool __result)
        {
            if (!Withdrawer.IsVirtual(inventory)) return true;
            __result = false;
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Retirez d’abord cet objet dans votre inventaire.");
            return false;
        }
    }

    /// <summary>
    /// TargetMethods picks every public instance overload of MoveItemToThis, MoveAll and StackAll
    /// whose first parameter is an Inventory. __0 binds that first argument, so any transfer where
    /// either side is virtual is cancelled.
    /// </summary>
    [HarmonyPatch]
    internal static class NoVirtualNativeTransfer
    {
        private static IEnumerable<MethodBase> TargetMethods()
            => typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => (m.Name == "MoveItemToThis" || m.Name == "MoveAll" || m.Name == "StackAll")
                         && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(Inventory));

        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, Inventory __0)
            => !Withdrawer.IsVirtual(__instance) && !Withdrawer.IsVirtual(__0);
    }

    /// <summary>
    /// Refreshes the withdrawer before the vanilla Interact opens it, but only when the local
    /// player is the one interacting.
    /// </summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class RefreshOnInteract
    {
        [HarmonyPrefix]
        private static void Prefix(Container __instance, Humanoid character)
        {
            if (character == Player.m_localPlayer) __instance.GetComponent<Withdrawer>()?.Refresh();
        }
    }

    /// <summary>
    /// Lives on the InventoryGui object for as long as a withdrawer is open. Build must run first;
    /// Close or OnDestroy undoes its layout changes.
    /// </summary>
    internal sealed class WithdrawerUi : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private static readonly string[] Labels = new[] { "Tous", "Flèches", "Armes", "Arcs", "Boucliers", "Équipement", "Outils", "Nourriture", "Matériaux", "Capes", "Bijoux", "Utilitaires", "Bois", "Minéraux", "Métaux", "Peaux", "Monstres", "Ingénierie", "Gemmes", "Cuisine", "Hydromel", "Trophées", "Divers" };
        /// <summary>
        /// Static, so the last dragged panel position is shared by all instances and applied at the
        /// next Build.
        /// </summary>
        private static Vector2? savedPosition;
        internal InventoryGui Gui;
        internal Withdrawer Withdrawer;
        private RectTransform panel, gridRect, dragHandle, backgroundRect;
        private InventoryGrid inventoryGrid;
        private AllaRio.CoreInventory.NativeFilterStrip controls;
        private readonly List<RectState> headerStates = new List<RectState>();
        private bool backgroundStretched;
        /// <summary>
        /// Vanilla sizes and positions captured in Build; Cleanup and the catch block restore them.
        /// </summary>
        private Vector2 originalPosition, originalSize, originalGridPosition, originalGridSize, originalBackgroundSize, originalBackgroundPosition, dragPosition, fixedGridPosition;
        private RectState gridState;
        /// <summary>
        /// appliedExtraHeight holds the growth currently applied, so LayoutRows shifts the
        /// container only by the change. scrollValue starts at 1, which ApplyScroll treats as the
        /// top.
        /// </summary>
        private float appliedExtraHeight, nextRefresh, canvasScale = 1, scrollValue = 1;
        /// <summary>
        /// -1 never matches a real row count, so the first unforced layout still runs.
        /// </summary>
        private int lastRows = -1;
        private int visibleRows = 1;
        private bool dragging, cleaned;
        private UnityEngine.Events.UnityAction<float> scrollChanged;
        internal bool Typing => controls && controls.IsTyping;

        /// <summary>
        /// BeginSession is called before anything can fail. If any step throws, the catch block
        /// ends the session and removes this component, so the vanilla chest UI stays usable.
        /// </summary>
        internal void Build(InventoryGui gui, Withdrawer withdrawer)
        {
            Gui = gui;
            Withdrawer = withdrawer;
            Withdrawer.BeginSession();
            try
            {
            // The vanilla position is captured before savedPosition is applied, so closing returns
            // the panel to its vanilla spot rather than the dragged one.
            originalPosition = gui.m_container.anchoredPosition;
            originalSize = gui.m_container.sizeDelta;
            if (savedPosition.HasValue) gui.m_container.anchoredPosition = savedPosition.Value;
            Canvas.ForceUpdateCanvases();

            // These fields are read by reflection and may be missing or null; only rects actually
            // found are pinned.
            var stackButtonField = AccessTools.Field(typeof(InventoryGui), "m_stackAllButton");
            var stackButton = stackButtonField != null ? stackButtonField.GetValue(gui) as Button : null;
            var header = new List<RectTransform>();
            foreach (var button in new[] { gui.m_takeAllButton, stackButton }) if (button) header.Add((RectTransform)button.transform);
            var containerField = AccessTools.Field(typeof(InventoryGui), "m_containerName");
            var containerName = containerField != null ? containerField.GetValue(gui) as Component : null;
            if (containerName && containerName.transform is RectTransform) header.Add((RectTransform)containerName.transform);
            // Header widgets are pinned to the top edge so they stay in place while the container
            // grows downward.
            foreach (var rect in header) headerStates.Add(PinToTop(rect));
            Canvas.ForceUpdateCanvases();
            // topEdge becomes the lowest bottom edge, in world space, of the first two header
            // rects (corners 0 and 3 are the bottom corners). If there are none it stays infinite,
            // and the strip keeps its default offset.
            float topEdge = float.PositiveInfinity;
            foreach (var rect in header.Take(2))
            {
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                topEdge = Mathf.Min(topEdge, Mathf.Min(corners[0].y, corners[3].y));
            }

            backgroundRect = gui.m_container.transform.Find("Bkg") as RectTransform;
            if (backgroundRect)
            {
                originalBackgroundSize = backgroundRect.sizeDelta;
                originalBackgroundPosition = backgroundRect.anchoredPosition;
                // The background counts as stretched when its vertical anchors differ, because
                // such a rect already resizes with its parent.
                backgroundStretched = !Mathf.Approximately(backgroundRect.anchorMin.y, backgroundRect.anchorMax.y);
            }
            inventoryGrid = gui.m_container.GetComponentInChildren<InventoryGrid>(true);
            gridRect = inventoryGrid ? (RectTransform)inventoryGrid.transform : null;
            if (gridRect)
            {
                originalGridPosition = gridRect.anchoredPosition;
                originalGridSize = gridRect.sizeDelta;
                // The grid gets a top pivot, so later height changes extend it downward from a
                // fixed top.
                gridState = PinToTop(gridRect, true);
            }
            if (inventoryGrid && inventoryGrid.m_scrollbar)
            {
                // The delegate is kept in a field so Cleanup can remove exactly this listener. A
                // value of 1 starts the view at the top.
                scrollChanged = value => { scrollValue = value; ApplyScroll(); };
                inventoryGrid.m_scrollbar.onValueChanged.AddListener(scrollChanged);
                inventoryGrid.m_scrollbar.value = 1f;
            }

            panel = new GameObject("CopperGolem Controls", typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(gui.m_container, false);
            // The strip is at least 220 units wide, otherwise the container width minus 20, and 94
            // units tall.
            panel.sizeDelta = new Vector2(Mathf.Max(220, originalSize.x - 20), 94);
            panel.anchorMin = panel.anchorMax = new Vector2(.5f, 1);
            panel.pivot = new Vector2(.5f, 1);
            panel.anchoredPosition = new Vector2(0, -90);
            panel.localScale = Vector3.one;
            if (!float.IsPositiveInfinity(topEdge))
            {
                var controlsPosition = panel.position;
                // The 8-unit gap is multiplied by the canvas scale factor because it is applied to
                // a world-space position.
                controlsPosition.y = topEdge - 8f * UiScale(gui.m_container);
                panel.position = controlsPosition;
            }
            controls = panel.gameObject.AddComponent<AllaRio.CoreInventory.NativeFilterStrip>();
            // A selected index of -1 is treated as 0, the first label. Layout is forced after a
            // filter change because the number of rows can change.
            controls.Build(gui, panel.sizeDelta.x, Labels, index => ItemCategories.Icon((WithdrawCategory)index),
                (value, selected) => { Withdrawer.SetFilter(value, (WithdrawCategory)(selected < 0 ? 0 : selected)); LayoutRows(true); },
                null, 11, 12);
            Canvas.ForceUpdateCanvases();
            // Puts the grid 8 scaled units below the bottom of the filter strip and stores that
            // anchored position; every LayoutRows call resets the grid to it.
            if (gridRect)
            {
                var corners = new Vector3[4];
                panel.GetWorldCorners(corners);
                var gridPosition = gridRect.position;
                gridPosition.y = Mathf.Min(corners[0].y, corners[3].y) - 8f * UiScale(gui.m_container);
                gridRect.position = gridPosition;
                fixedGridPosition = gridRect.anchoredPosition;
            }
            LayoutRows(true);

            // The fully transparent Image still gives the handle a raycast target. Its drag events
            // are forwarded to this component.
            dragHandle = new GameObject("CopperGolem Drag Handle", typeof(RectTransform), typeof(Image), typeof(WithdrawerUiDrag)).GetComponent<RectTransform>();
            dragHandle.SetParent(gui.m_container, false);
            dragHandle.anchorMin = dragHandle.anchorMax = new Vector2(.5f, 1);
            dragHandle.pivot = new Vector2(.5f, 1);
            dragHandle.sizeDelta = new Vector2(260, 32);
            dragHandle.anchoredPosition = new Vector2(0, -3);
            dragHandle.GetComponent<Image>().color = new Color(0, 0, 0, 0);
            dragHandle.GetComponent<WithdrawerUiDrag>().Owner = this;
            }
            catch (Exception exception)
            {
                // Une erreur Unity ne doit jamais bloquer l'interface Vanilla du coffre.
                CopperGolemPlugin.Log.LogError("Construction de l'interface du Coffre de retrait annulée : " + exception);
                // Undoes whatever Build had already changed before the failure, then ends the
                // session and removes this component.
                if (panel) Destroy(panel.gameObject);
                if (dragHandle) Destroy(dragHandle.gameObject);
                if (gridRect) gridRect.anchoredPosition = originalGridPosition;
                if (backgroundRect)
                {
                    backgroundRect.sizeDelta = originalBackgroundSize;
                    backgroundRect.anchoredPosition = originalBackgroundPosition;
                }
                if (gui && gui.m_container)
                {
                    gui.m_container.sizeDelta = originalSize;
                    gui.m_container.anchoredPosition = originalPosition;
                }
                Withdrawer.EndSession();
                Destroy(this);
            }
        }

        /// <summary>
        /// Falls back to 1 when there is no canvas or its scale factor is not positive.
        /// </summary>
        private static float UiScale(RectTransform rect)
        {
            var canvas = rect ? rect.GetComponentInParent<Canvas>() : null;
            return canvas && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
        }

        /// <summary>
        /// Records the full rect state for Restore, then moves both vertical anchors to the top.
        /// Reassigning the saved world position keeps the pivot point where it was on screen.
        /// </summary>
        private static RectState PinToTop(RectTransform rect, bool topPivot = false)
        {
            var state = new RectState { Rect = rect, AnchorMin = rect.anchorMin, AnchorMax = rect.anchorMax, Pivot = rect.pivot, Position = rect.anchoredPosition, Size = rect.sizeDelta };
            var world = rect.position;
            rect.anchorMin = new Vector2(rect.anchorMin.x, 1);
            rect.anchorMax = new Vector2(rect.anchorMax.x, 1);
            if (topPivot) rect.pivot = new Vector2(rect.pivot.x, 1);
            rect.position = world;
            return state;
        }

        /// <summary>
        /// Restore does nothing if the rect has been destroyed in the meantime.
        /// </summary>
        private sealed class RectState { internal RectTransform Rect; internal Vector2 AnchorMin, AnchorMax, Pivot, Position, Size; internal void Restore() { if (!Rect) return; Rect.anchorMin = AnchorMin; Rect.anchorMax = AnchorMax; Rect.pivot = Pivot; Rect.anchoredPosition = Position; Rect.sizeDelta = Size; } }

        /// <summary>
        /// Mouse-wheel scrolling applies only when the pointer is over the grid, the scrollbar is
        /// shown and the filter box is not being typed in. One notch moves the bar by 1/hiddenRows.
        /// For example, with 16 rows and 6 visible, hiddenRows is 10, so each notch moves 0.1,
        /// which is one row.
        /// </summary>
        private void Update()
        {
            if (!Gui || !Withdrawer || !InventoryGui.IsVisible()) return;
            if (!Typing && inventoryGrid && inventoryGrid.m_scrollbar && inventoryGrid.m_scrollbar.gameObject.activeSelf && Input.mouseScrollDelta.y != 0)
            {
                Camera camera = null;
                var canvas = Gui.GetComponentInParent<Canvas>();
                // A screen-space overlay canvas needs a null camera for the hit test.
                if (canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay) camera = canvas.worldCamera;
                if (RectTransformUtility.RectangleContainsScreenPoint(gridRect, Input.mousePosition, camera))
                {
                    int hiddenRows = Mathf.Max(1, Withdrawer.Virtual.GetHeight() - visibleRows);
                    inventoryGrid.m_scrollbar.value = Mathf.Clamp01(inventoryGrid.m_scrollbar.value + Input.mouseScrollDelta.y / hiddenRows);
                }
            }
            // Refresh and re-layout run at most once every 0.2 seconds of unscaled time, so they
            // continue while the game is paused.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .2f;
            Withdrawer.Refresh();
            LayoutRows(false);
        }

        /// <summary>
        /// Shows between 1 and 6 rows and grows the container to fit. Example: fixedGridPosition.y
        /// = -150, elementSpace 70 and 6 visible rows give a 420 viewport. max(230, 150 + 420 + 14)
        /// = 584, so with an original height of 500 the extra is 84. With pivot.y 0.5 the container
        /// moves down 42, which keeps its top edge in place.
        /// </summary>
        private void LayoutRows(bool force)
        {
            if (!Gui || !Withdrawer || !inventoryGrid || !gridRect) return;
            int rows = Math.Max(1, Withdrawer.Virtual.GetHeight());
            // Unless forced, nothing changes while the row count stays the same.
            if (!force && rows == lastRows) return;
            lastRows = rows;
            visibleRows = Mathf.Clamp(rows, 1, 6);
            float viewportHeight = visibleRows * inventoryGrid.m_elementSpace;
            float extra = Mathf.Max(230f, -fixedGridPosition.y + viewportHeight + 14f) - originalSize.y;
            float delta = extra - appliedExtraHeight;
            appliedExtraHeight = extra;
            Gui.m_container.sizeDelta = originalSize + new Vector2(0, extra);
            Gui.m_container.anchoredPosition += new Vector2(0, -(1f - Gui.m_container.pivot.y) * delta);
            if (backgroundRect)
            {
                // A stretched background already follows the container; otherwise
                // grow its bottom edge so the top stays under the fixed title/tabs.
                backgroundRect.sizeDelta = backgroundStretched ? originalBackgroundSize : originalBackgroundSize + new Vector2(0, extra);
                backgroundRect.anchoredPosition = backgroundStretched ? originalBackgroundPosition :
                    originalBackgroundPosition + new Vector2(0, -(1f - backgroundRect.pivot.y) * extra);
            }
            gridRect.anchoredPosition = fixedGridPosition;
            gridRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, viewportHeight);
            if (inventoryGrid.m_gridRoot)
            {
                inventoryGrid.m_gridRoot.pivot = new Vector2(inventoryGrid.m_gridRoot.pivot.x, 1f);
                ApplyScroll();
            }
            // The scrollbar appears only when some rows do not fit in the viewport.
            if (inventoryGrid.m_scrollbar) inventoryGrid.m_scrollbar.gameObject.SetActive(rows > visibleRows);
        }

        /// <summary>
        /// Shifts the grid content up by hiddenRows * elementSpace * (1 - scrollValue). Example: 10
        /// hidden rows, spacing 70 and a value of 0.5 give 350; a value of 1 gives 0, the top.
        /// </summary>
        internal void ApplyScroll()
        {
            if (!inventoryGrid || !inventoryGrid.m_gridRoot || !Withdrawer) return;
            int hiddenRows = Mathf.Max(0, Withdrawer.Virtual.GetHeight() - visibleRows);
            inventoryGrid.m_gridRoot.pivot = new Vector2(inventoryGrid.m_gridRoot.pivot.x, 1f);
            inventoryGrid.m_gridRoot.anchoredPosition = new Vector2(0, hiddenRows * inventoryGrid.m_elementSpace * (1f - scrollValue));
        }
        /// <summary>
        /// Only a left-button drag moves the panel. The canvas scale is captured so screen-pixel
        /// deltas can be converted to anchored units.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !Gui) return;
            dragging = true;
            dragPosition = Gui.m_container.anchoredPosition;
            var canvas = GetComponentInParent<Canvas>();
            canvasScale = canvas && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !Gui) return;
            dragPosition += eventData.delta / canvasScale;
            Gui.m_container.anchoredPosition = dragPosition;
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) return;
            dragging = false;
            // Stored statically, so the next withdrawer panel opens where this one was left.
            savedPosition = dragPosition;
        }
        /// <summary>
        /// Close runs Cleanup directly; the OnDestroy call that follows is then a no-op because of
        /// the cleaned flag.
        /// </summary>
        internal void Close() { Cleanup(); Destroy(this); }
        private void Cleanup()
        {
            if (cleaned) return;
            cleaned = true;
            // Pairs with the BeginSession call made in Build.
            if (Withdrawer) Withdrawer.EndSession();
            if (inventoryGrid && inventoryGrid.m_scrollbar && scrollChanged != null) inventoryGrid.m_scrollbar.onValueChanged.RemoveListener(scrollChanged);
            // The object is deactivated first because Destroy only takes effect at the end of the
            // frame; this hides it at once.
            if (panel) { panel.gameObject.SetActive(false); Destroy(panel.gameObject); }
            if (dragHandle) { dragHandle.gameObject.SetActive(false); Destroy(dragHandle.gameObject); }
            if (gridState != null) gridState.Restore();
            foreach (var state in headerStates) state.Restore();
            headerStates.Clear();
            if (backgroundRect)
            {
                backgroundRect.sizeDelta = originalBackgroundSize;
                backgroundRect.anchoredPosition = originalBackgroundPosition;
            }
            if (Gui && Gui.m_container) { Gui.m_container.sizeDelta = originalSize; Gui.m_container.anchoredPosition = originalPosition; }
        }
        private void OnDestroy() { Cleanup(); }
    }

    /// <summary>
    /// Sits on the transparent handle and forwards its drag events to the owning UI; a null Owner
    /// makes each call do nothing.
    /// </summary>
    internal sealed class WithdrawerUiDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal WithdrawerUi Owner;
        public void OnBeginDrag(PointerEventData eventData) => Owner?.OnBeginDrag(eventData);
        public void OnDrag(PointerEventData eventData) => Owner?.OnDrag(eventData);
        public void OnEndDrag(PointerEventData eventData) => Owner?.OnEndDrag(eventData);
    }

    /// <summary>
    /// Any previous UI is closed first, so its restore runs before a new Build captures the
    /// original sizes. A UI is built only for containers that carry a Withdrawer.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class WithdrawerShow
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance, Container container)
        {
            var old = __instance.GetComponent<WithdrawerUi>();
            if (old) old.Close();
            var withdrawer = container ? container.GetComponent<Withdrawer>() : null;
            if (!withdrawer) return;
            __instance.gameObject.AddComponent<WithdrawerUi>().Build(__instance, withdrawer);
        }
    }

    /// <summary>
    /// Runs before the vanilla close, so the layout is restored while the container panel is still
    /// set up.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    internal static class WithdrawerClose
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance)
        {
            var old = __instance.GetComponent<WithdrawerUi>();
            if (old) old.Close();
        }
    }

    /// <summary>
    /// A click in the Virtual grid withdraws at most one full stack (a stack of 250 with a maximum
    /// of 50 withdraws 50) and skips vanilla. A move-modified click in the player grid tries
    /// ReturnToOrigins first and falls back to Deposit. All other clicks go to vanilla.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class WithdrawerSelect
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            var ui = __instance.GetComponent<WithdrawerUi>();
            if (!ui || item == null || !Player.m_localPlayer) return true;
            if (grid.GetInventory() == ui.Withdrawer.Virtual)
            {
                ui.Withdrawer.Withdraw(item, Math.Min(item.m_stack, item.m_shared.m_maxStackSize));
                return false;
            }
            var player = Player.m_localPlayer.GetInventory();
            if (grid.GetInventory() != player || mod != InventoryGrid.Modifier.Move) return true;
            if (!ui.Withdrawer.ReturnToOrigins(item, item.m_stack)) ui.Withdrawer.Deposit(player, item, item.m_stack);
            return false;
        }
    }

    /// <summary>
    /// With a withdrawer UI open, take-all goes to WithdrawAll and the vanilla handler is skipped;
    /// otherwise vanilla runs.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    internal static class WithdrawerTakeAll
    {
        [HarmonyPrefix]
        private static bool Prefix(InventoryGui __instance)
        {
            var ui = __instance.GetComponent<WithdrawerUi>();
            if (!ui) return true;
            ui.Withdrawer.WithdrawAll();
            return false;
        }
    }
}
