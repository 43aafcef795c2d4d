/*
 * A modal editor lets the player drag tool icons across a ship floor diagram and save where each
 * tool should spawn. ToolLayoutPanel builds the card, keeps an editable draft of normalized
 * positions loaded from ToolLayout, and places one tile per slot from that draft. ToolLayoutDrag
 * moves a tile and reports its position, which ToolLayoutCoordinates turns back into a normalized
 * value stored in the draft; nothing persists until Save. ToolLayoutLifetime ties the draft's
 * lifetime to the panel's activation. A Harmony prefix keeps Escape from also closing the quick
 * menu while the panel claims it.
 */
using HarmonyLib;
using LCF.Game;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace LCF.UI
{
    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
    internal static class ToolLayoutMenuPatch
    {
        /// <summary>
        /// Returning false skips CloseQuickMenu. That happens only when Escape went down this frame
        /// and the lobby reports ToolLayoutOwnsEscape as true. If any link in either chain is null,
        /// the comparison is not true and the original method runs.
        /// </summary>
        static bool Prefix() =>
            Keyboard.current?.escapeKey.wasPressedThisFrame != true ||
            Core.I?.Ui?.Lobby?.ToolLayoutOwnsEscape != true;
    }

    public sealed class ToolLayoutPanel
    {
        const float IconSize = 36f;

        readonly RectTransform _root, _floor;
        /// <summary>
        /// Holds one tile per slot id and is filled once in the constructor. Add throws if two
        /// slots share an id.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, RectTransform> _tiles = new();
        readonly TextMeshProUGUI _selected, _status;
        readonly ShipFurnitureLayer _furniture;
        /// <summary>
        /// Null while the panel is hidden. The drag callback, SaveDraft and ResetDraft treat null
        /// as "not editing" and do nothing.
        /// </summary>
        System.Collections.Generic.Dictionary<string, Vector2> _draft;
        /// <summary>
        /// Realtime deadline for the next furniture refresh, so refreshes keep their pace when
        /// timeScale changes.
        /// </summary>
        float _nextFurniture;
        /// <summary>
        /// Starts at -1, so OwnsEscape cannot match a frame before the first Escape close.
        /// </summary>
        int _escapeFrame = -1;

        public bool Visible => _root.gameObject.activeInHierarchy;
        /// <summary>
        /// Stays true for the rest of the frame in which CloseOnEscape hid the panel. The Harmony
        /// prefix running later that frame therefore still blocks the quick menu close, even though
        /// Visible is already false.
        /// </summary>
        public bool OwnsEscape => Visible || _escapeFrame == Time.frameCount;

        public ToolLayoutPanel(RectTransform parent)
        {
            _root = UiKit.Fill(UiKit.Box(parent, UiKit.Bg, "ToolLayoutModal").rectTransform);
            var card = UiKit.Card(_root, "SHIP TOOL LAYOUT", 1280f, 900f);
            UiKit.At(UiKit.Label(card, "DRAG TOOL ICONS TO ARRANGE YOUR SHIP", 24f,
                UiKit.Text, TextAlignmentOptions.Center).rectTransform,
                .5f, 1f, 0f, -28f - 32f, 1160f, 44f);

            _floor = UiKit.At(UiKit.Rect("ToolFloor", card), .5f, .5f, -235f, -24f,
                700f * ShipFloor.AspectRatio, 700f);
            var diagram = _floor.gameObject.AddComponent<ShipFloorDiagram>();
            diagram.color = UiKit.Ink; diagram.EdgeColor = UiKit.Orange; diagram.raycastTarget = false;
            _furniture = new ShipFurnitureLayer(_floor);
            UiKit.At(UiKit.Label(_floor, "COCKPIT", 18f, UiKit.Muted,
                TextAlignmentOptions.Center).rectTransform, .5f, 1f, 0f, -8f, 200f, 28f);
            UiKit.At(UiKit.Label(_floor, "SHIP DOOR", 18f, UiKit.Text,
                TextAlignmentOptions.Center).rectTransform, .5f, 0f, 0f, -38f, 200f, 28f);

            _selected = UiKit.RawLabel(card, "", 30f, UiKit.Orange,
                TextAlignmentOptions.MidlineLeft, "SelectedTool");
            UiKit.At(_selected.rectTransform, 1f, 1f, -54f, -150f, 370f, 120f);
            UiKit.At(UiKit.Label(card, "SAVED POSITIONS APPLY WHEN TOOLS SPAWN. FURNITURE FOLLOWS YOUR SHIP LAYOUT.", 22f,
                UiKit.Muted, TextAlignmentOptions.TopLeft).rectTransform,
                1f, 1f, -54f, -290f, 370f, 160f);
            // Save feedback lives below the instructions.
            _status = UiKit.Label(card, "", 22f, UiKit.Text,
                TextAlignmentOptions.TopLeft, "LayoutStatus");
            UiKit.At(_status.rectTransform, 1f, 1f, -54f, -470f, 370f, 110f);

            // Tiles are built before any draft exists. Their positions are set later by
            // RenderDraft.
            foreach (var slot in ToolLayout.Slots) BuildTile(slot);
            UiKit.At(FitButton(UiKit.Btn(card, "SAVE", SaveDraft, UiKit.Orange, 25f, "SaveLayout")).GetComponent<RectTransform>(), 1f, 0f, -54f, 216f, 370f, 58f);
            UiKit.At(FitButton(UiKit.Btn(card, "DEFAULT LAYOUT", ResetDraft, UiKit.Text, 23f,
                "DefaultLayout")).GetComponent<RectTransform>(), 1f, 0f, -54f, 140f, 370f, 58f);
            UiKit.At(FitButton(UiKit.Btn(card, "CLOSE", Hide, UiKit.Text, 23f, "CloseLayout")).GetComponent<RectTransform>(), 1f, 0f, -54f, 64f, 370f, 58f);
            // Any deactivation of the root, including from a parent, drops the draft. Hide's own
            // SetActive(false) also lands here, which is why Hide checks activeSelf. The engine
            // refuses that SetActive while a parent deactivates, so a panel that comes back with
            // its parent reads the saved layout again, as Show does.
            var lifetime = _root.gameObject.AddComponent<ToolLayoutLifetime>();
            lifetime.Disabled = Hide;
            lifetime.Enabled = () => { if (_draft == null) Show(); };
            Hide();
        }

        void BuildTile(ToolLayout.Slot slot)
        {
            var tile = UiKit.At(UiKit.Box(_floor, UiKit.Item, slot.Id).rectTransform, .5f, .5f, 0f, 0f, IconSize, IconSize);
            UiKit.Frame(tile, UiKit.Orange, 1f);
            var icons = ToolCatalog.Icons(slot.Key);
            var icon = UiKit.Box(tile, Color.white, "Icon", false);
            // Picks the icon for this part index when there are enough icons, otherwise the first
            // icon, otherwise none. For example, with one icon and PartIndex 2 the tile shows
            // icons[0].
            icon.sprite = icons.Count > slot.PartIndex ? icons[slot.PartIndex] : icons.Count > 0 ? icons[0] : null;
            // An icon without a sprite stays transparent so it does not cover the fallback label.
            icon.color = icon.sprite != null ? Color.white : Color.clear;
            icon.preserveAspect = true;
            UiKit.Fill(icon.rectTransform, 4f, 3f, 4f, 12f);
            if (icon.sprite == null) UiKit.Fill(UiKit.Label(tile, slot.Name, 12f, UiKit.Text,
                TextAlignmentOptions.Center).rectTransform, 3f, 2f, 3f, 17f);
            UiKit.At(UiKit.RawLabel(tile, "×" + slot.Count, 17f, UiKit.Orange,
                TextAlignmentOptions.Center, "Quantity").rectTransform, .5f, 0f, 0f, 0f, IconSize, 20f);
            _tiles.Add(slot.Id, tile);
            // Pressing a tile selects it. Each drag step stores the tile's normalized position
            // under its slot id and clears the save status, so an old "LAYOUT SAVED" never
            // describes unsaved edits.
            tile.gameObject.AddComponent<ToolLayoutDrag>().Init(_floor, tile,
                () => Select(slot),
                p => { if (_draft == null) return; _draft[slot.Id] = ToolLayoutCoordinates.Normalized(_floor.rect, p); UiKit.SetLocalizedText(_status, ""); });
        }

        public void Show()
        {
            // Rereads the saved layout every time the panel opens, so edits dropped by a hide are
            // not carried over.
            _draft = ToolLayout.Read();
            _root.gameObject.SetActive(true);
            _root.SetAsLastSibling();
            // Clears UI focus so a button focused elsewhere does not react to keyboard input while
            // the modal is open.
            EventSystem.current?.SetSelectedGameObject(null);
            RenderDraft();
            _furniture.Refresh();
            // The furniture is refreshed right away, and after that Tick refreshes it at most
            // every half second.
            _nextFurniture = Time.realtimeSinceStartup + .5f;
            UiKit.SetLocalizedText(_status, "");
        }

        public void Tick()
        {
            // Expects to be called every frame by its owner. It returns early while hidden or
            // before the half-second deadline.
            if (!Visible || Time.realtimeSinceStartup < _nextFurniture) return;
            _nextFurniture = Time.realtimeSinceStartup + .5f;
            _furniture.Refresh();
        }

        public void Hide()
        {
            _draft = null;
            if (_root.gameObject.activeSelf) _root.gameObject.SetActive(false);
            var focused = EventSystem.current?.currentSelectedGameObject;
            // Drops focus only when it sits inside this panel, so keyboard navigation does not
            // stay on a control that is now hidden.
            if (focused != null && focused.transform.IsChildOf(_root))
                EventSystem.current.SetSelectedGameObject(null);
        }

        public void CloseOnEscape()
        {
            if (!Visible) return;
            // The frame is recorded before Hide so OwnsEscape stays true after Visible turns
            // false.
            _escapeFrame = Time.frameCount;
            Hide();
        }

        // Button text that does not fit steps down in size instead of spilling outside.
        internal static Button FitButton(Button button)
        {
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.enableAutoSizing = true;
            label.fontSizeMin = 16f;
            // The label's current size becomes the maximum, so auto-sizing can only shrink long
            // text, down to 16, and never enlarges short text.
            label.fontSizeMax = label.fontSize;
            return button;
        }

        void SaveDraft()
        {
            if (_draft == null) return;
            // One Save control persists the current draft; nothing is changed until pressed.
            UiKit.SetLocalizedText(_status, ToolLayout.Save(_draft)
                ? "LAYOUT SAVED"
                : "COULD NOT SAVE. YOUR CHANGES ARE STILL HERE.");
        }

        void ResetDraft()
        {
            if (_draft == null) return;
            // Reload the stock arrangement into the editor. It does not persist on its own;
            // press Save to keep it.
            _draft = ToolLayout.Defaults();
            RenderDraft();
            UiKit.SetLocalizedText(_status, "");
        }

        void RenderDraft()
        {
            // Expects the draft to contain every slot id. If a key is missing, the indexer throws
            // and the remaining tiles are left unplaced.
            foreach (var slot in ToolLayout.Slots)
                _tiles[slot.Id].anchoredPosition = ToolLayoutCoordinates.Local(
                    _floor.rect, _draft[slot.Id]);
            UiKit.SetLocalizedText(_selected, "SELECT A TOOL");
        }

        void Select(ToolLayout.Slot slot) =>
            UiKit.SetRawText(_selected, Localization.Text(slot.Name) + "  ×" + slot.Count);
    }

    internal static class ToolLayoutCoordinates
    {
        public static Vector2 Local(Rect floor, Vector2 normalized)
        {
            // Normalized layout value → ShipFloor local space → diagram fraction → rect position.
            // With width 1000, xMin -500 and a diagram x of 0.25, the tile lands at -250.
            var diagram = ShipFloor.ToDiagram(ShipFloor.ToLocal(normalized));
            return new Vector2(floor.xMin + floor.width * diagram.x,
                               floor.yMin + floor.height * diagram.y);
        }

        /// <summary>
        /// Inverse of Local. If the floor rect has zero width or height, that axis falls back to
        /// 0.5, the floor's center.
        /// </summary>
        public static Vector2 Normalized(Rect floor, Vector2 local) =>
            ShipFloor.FromLocal(ShipFloor.FromDiagram(new Vector2(
                floor.width > 0 ? (local.x - floor.xMin) / floor.width : .5f,
                floor.height > 0 ? (local.y - floor.yMin) / floor.height : .5f)));
    }

    public sealed class ToolLayoutDrag : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RectTransform _floor, _tile;
        System.Action _select;
        System.Action<Vector2> _move;
        /// <summary>
        /// _offset is the gap between the tile's position and the grab point, so the tile does not
        /// jump to the cursor when the drag starts.
        /// </summary>
        Vector2 _offset; bool _pressed, _dragging;

        public void Init(RectTransform floor, RectTransform tile, System.Action select, System.Action<Vector2> move)
        { _floor = floor; _tile = tile; _select = select; _move = move; }

        public void OnPointerDown(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            _select?.Invoke(); _pressed = CaptureOffset(e);
        }
        public void OnBeginDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            // If the press could not be mapped onto the floor plane, it is retried here. When that
            // also fails, _dragging stays false and OnDrag ignores the gesture.
            if (!_pressed) _pressed = CaptureOffset(e);
            _dragging = _pressed;
            _tile.SetAsLastSibling();
        }
        bool CaptureOffset(PointerEventData e)
        {
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _floor, e.position, e.pressEventCamera, out var p)) return false;
            _offset = _tile.anchoredPosition - p;
            return true;
        }
        public void OnDrag(PointerEventData e)
        {
            if (!_dragging || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _floor, e.position, e.pressEventCamera, out var p)) return;
            // Passing the point through Normalized and then back through Local makes the tile show
            // the same position that _move stores in the draft.
            var normalized = ToolLayoutCoordinates.Normalized(_floor.rect, p + _offset);
            _tile.anchoredPosition = ToolLayoutCoordinates.Local(_floor.rect, normalized);
            _move?.Invoke(_tile.anchoredPosition);
        }
        public void OnEndDrag(PointerEventData e) { _dragging = _pressed = false; }
        /// <summary>
        /// Resets the flags when the panel is hidden mid-drag, so a drag cannot carry over into the
        /// next time the panel opens.
        /// </summary>
        void OnDisable() { _dragging = _pressed = false; }
    }

    /// <summary>
    /// Forwards Unity's enable and disable events to callbacks. OnEnable that runs during
    /// AddComponent finds Enabled still unset and does nothing.
    /// </summary>
    public sealed class ToolLayoutLifetime : MonoBehaviour
    {
        public System.Action Disabled, Enabled;
        void OnEnable() => Enabled?.Invoke();
        void OnDisable() => Disabled?.Invoke();
    }
}
