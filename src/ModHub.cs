/*
 * Provides the hub's public registration API, the per-mod tile data and the window that draws
 * those tiles and a settings page. Mods call ModHubAPI.Register, which keeps one sorted list. On
 * each GUI event the window's Draw asks the API for the filtered entries and lays them out in a
 * scrolled grid. On a click it closes itself before invoking that entry's Open callback. Settings
 * edits write straight to the plugin's config entries, and hidden tiles are kept as a
 * comma-separated id string in one of them. Tile icons are resolved lazily and cached per entry:
 * the mod's own PNG first, then an explicit sprite or item icon, then a coloured dot.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ModHub
{
    // ---------------------------------------------------------------
    // The hub's own window: a grid of tiles, an icon in the middle and a
    // label under every one.
    // ---------------------------------------------------------------
    internal class HubWindow
    {
        /// <summary>
        /// Owner name under which the window registers its input block in HubState; Open adds it
        /// and Close removes it, so blocks held by other owners are unaffected.
        /// </summary>
        private const string BlockOwner = "modhub";

        /// <summary>
        /// Grid layout sizes: Tile is the side of each square tile, Gap the spacing between tiles,
        /// PadX the side margin, PadTop the space above the grid and BottomH the space left below
        /// it for the hint line.
        /// </summary>
        private const float Tile = 124f;
        private const float Gap = 18f;
        private const float PadX = 56f;
        private const float PadTop = 62f;
        private const float BottomH = 120f;

        private const float SettingsW = 600f;
        private const float SettingsH = 640f;
        private const float RowH = 34f;
        private const float RowGap = 10f;

        /// <summary>
        /// Scroll offsets are kept as fields because GUI.BeginScrollView returns the new position
        /// and needs it passed back on the next call; the grid and the settings page keep separate
        /// positions.
        /// </summary>
        private Vector2 _scroll;
        private Vector2 _settingsScroll;

        public bool IsOpen { get; private set; }
        public bool InSettings { get; private set; }
        public bool IsRebinding { get; private set; }

        /// <summary>
        /// Each state change also resets InSettings and IsRebinding, so the window reopens on the
        /// grid with no pending key rebind.
        /// </summary>
        public void Open()
        {
            IsOpen = true;
            InSettings = false;
            IsRebinding = false;
            HubState.Set(BlockOwner, true);
        }

        public void Close()
        {
            IsOpen = false;
            InSettings = false;
            IsRebinding = false;
            HubState.Set(BlockOwner, false);
        }

        public void ShowGrid()
        {
            InSettings = false;
            IsRebinding = false;
        }

        /// <summary>
        /// Called from the plugin's OnGUI, so it runs for every GUI event, several times per frame.
        /// </summary>
        public void Draw()
        {
            if (!IsOpen) return;
            // Key capture runs before any control is drawn, so a key event it consumes does not
            // reach the settings controls.
            if (IsRebinding) CaptureKey();

            // The try/finally pairs EndScaled with BeginScaled even when drawing throws.
            Vector2 screen = HubUI.BeginScaled();
            HubEntry clicked = null;
            try
            {
                if (InSettings) DrawSettings(screen);
                else clicked = DrawGrid(screen);
            }
            finally
            {
                HubUI.EndScaled();
            }

            // The callback runs after EndScaled and after Close, so scaling is restored and the
            // hub's input block is released before the mod opens its own menu. An exception from
            // the callback is logged instead of escaping OnGUI.
            if (clicked != null)
            {
                Close();
                try { clicked.Open?.Invoke(); }
                catch (Exception e) { ModHubPlugin.LogError($"[{clicked.Id}] open failed: {e}"); }
            }
        }

        // -------------------------- grid -----------------------------

        private HubEntry DrawGrid(Vector2 screen)
        {
            HubEntry clicked = null;

            var entries = ModHubAPI.VisibleEntries();
            // Example: 7 entries, Columns 3 and MaxRows 2 give rows = 3 and show = 2, so gridW =
            // 3·124 + 2·18 = 408, gridH = 266 and contentH = 408. The window is 520 by 448, and
            // the third row is reached by scrolling. Both rows and show are at least 1, so an
            // empty list still gets a one-row window.
            int cols = Mathf.Max(1, ModHubPlugin.Columns.Value);
            int rows = Mathf.Max(1, Mathf.CeilToInt(entries.Count / (float)cols));
            int show = Mathf.Min(rows, Mathf.Max(1, ModHubPlugin.MaxRows.Value));

            float gridW = cols * Tile + (cols - 1) * Gap;
            float gridH = show * Tile + (show - 1) * Gap;
            float contentH = rows * Tile + (rows - 1) * Gap;

            Rect win = HubUI.Centered(screen, gridW + PadX * 2f, PadTop + gridH + BottomH);
            HubUI.Window(win, ModHubPlugin.HubTitle.Value, true);

            // Returning null on close or gear stops drawing the rest of the grid for this event.
            if (HubUI.CloseButton(win))
            {
                Close();
                return null;
            }

            if (GearButton(win))
            {
                InSettings = true;
                return null;
            }

            // Default hint, replaced below by the description of the tile under the mouse.
            string hint = $"{ModHubPlugin.HubKey.Value} / Esc — закрыть";

            if (entries.Count == 0)
            {
                // The two messages separate "nothing registered" (Entries is empty) from
                // "everything registered is hidden or filtered out by its Visible callback".
                GUI.Label(new Rect(win.x + PadX, win.y + PadTop, gridW, gridH),
                    ModHubAPI.Entries.Count == 0
                        ? "Пока ни один мод не подключён к хабу"
                        : "Все плитки скрыты — включи их в настройках",
                    HubUI.LabelCenterStyle);
            }
            else
            {
                Rect viewport = new Rect(win.x + PadX, win.y + PadTop, gridW, gridH);
                Rect content = new Rect(0f, 0f, gridW, contentH);
                // Both scroll bars use GUIStyle.none, so they draw nothing.
                _scroll = GUI.BeginScrollView(viewport, _scroll, content, false, false, GUIStyle.none, GUIStyle.none);
                for (int i = 0; i < entries.Count; i++)
                {
                    var e = entries[i];
                    // Tiles fill row by row in scroll-view coordinates: with 3 columns, index 4
                    // sits in column 1, row 1, at (142, 142).
                    Rect r = new Rect((i % cols) * (Tile + Gap), (i / cols) * (Tile + Gap), Tile, Tile);
                    // Inside the scroll view the mouse position is local to it, matching the
                    // coordinates of r.
                    bool hover = r.Contains(Event.current.mousePosition);
                    DrawTile(r, e, hover);
                    if (hover && !string.IsNullOrEmpty(e.Description)) hint = e.Description;
                    // An invisible button over the whole tile takes the click; the chosen entry is
                    // acted on by Draw only after the scroll view and scaling end.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none)) clicked = e;
                }
                GUI.EndScrollView();
            }

            GUI.Label(new Rect(win.x + 24f, win.yMax - 40f, win.width - 48f, 22f), hint, HubUI.LabelCenterStyle);
            return clicked;
        }

        /// <summary>
        /// Draws the slot background, then one icon in priority order: the mod's own texture when
        /// UseModIcons is on, else the sprite from ResolveIcon, else a dot in DotColor. The title
        /// sits in the bottom 42 pixels in every case.
        /// </summary>
        private static void DrawTile(Rect r, HubEntry e, bool hover)
        {
            HubUI.Slot(r, false, hover);

            Texture2D modIcon = ModHubPlugin.UseModIcons.Value ? e.ResolveModIcon() : null;
            if (modIcon != null)
            {
                // The mod texture is 68 pixels square, 12 pixels below the tile top, scaled to fit
                // without distortion.
                GUI.DrawTexture(new Rect(r.center.x - 34f, r.y + 12f, 68f, 68f), modIcon, ScaleMode.ScaleToFit);
                GUI.Label(new Rect(r.x + 6f, r.yMax - 42f, r.width - 12f, 32f), e.Title, hover ? HubUI.TileLabelHoverStyle : HubUI.TileLabelStyle);
                return;
            }

            // The fallback icon area is smaller, 56 pixels, and its top offset reuses Gap (18).
            Rect icon = new Rect(r.center.x - 28f, r.y + Gap, 56f, 56f);
            Sprite sprite = e.ResolveIcon();
            if (sprite != null) HubUI.DrawSprite(icon, sprite);
            else HubUI.Dot(icon.center, 30f, e.DotColor);

            GUI.Label(new Rect(r.x + 6f, r.yMax - 42f, r.width - 12f, 32f), e.Title, hover ? HubUI.TileLabelHoverStyle : HubUI.TileLabelStyle);
        }

        private static bool GearButton(Rect win)
        {
            // The button is drawn with empty content and the gear texture is painted over it, so
            // the whole 30-pixel square is clickable.
            Rect r = new Rect(win.x + 22f, win.y + 22f, 30f, 30f);
            bool clicked = GUI.Button(r, GUIContent.none, HubUI.ButtonStyle);
            GUI.DrawTexture(new Rect(r.x + 4f, r.y + 4f, 22f, 22f), HubUI.GearIcon);
            return clicked;
        }

        // -------------------------- settings -----------------------------

        private void DrawSettings(Vector2 screen)
        {
            // The settings window has a fixed size; the top-left 30-pixel slot that holds the gear
            // on the grid becomes a back arrow here.
            Rect win = HubUI.Centered(screen, SettingsW, SettingsH);
            HubUI.Window(win, "Settings", true);

            if (HubUI.CloseButton(win))
            {
                Close();
                return;
            }
            if (GUI.Button(new Rect(win.x + 22f, win.y + 22f, 30f, 30f), "<", HubUI.ButtonStyle))
            {
                ShowGrid();
                return;
            }

            var entries = ModHubAPI.AllAvailableEntries();
            const float innerW = SettingsW - PadX * 2f;

            // Nine fixed rows (header, key, title, columns, rows, scale, icons toggle, spacer,
            // second header), then one row per entry or one for the empty message, then the reset
            // button. With 4 entries that is 14 rows, and contentH = 14·44 + 20 = 636. This count
            // has to match the NextRow calls below.
            int rowsCount = 9 + Mathf.Max(1, entries.Count) + 1;
            float contentH = rowsCount * (RowH + RowGap) + 20f;

            Rect viewport = new Rect(win.x + PadX, win.y + PadTop, innerW, SettingsH - PadTop - BottomH);
            Rect content = new Rect(0f, 0f, innerW, contentH);

            _settingsScroll = GUI.BeginScrollView(viewport, _settingsScroll, content, false, false, GUIStyle.none, GUIStyle.none);

            // Rows are laid out in scroll-view coordinates from y = 0, and each NextRow call
            // advances 44 pixels.
            var c = new Cursor { y = 0f, innerW = innerW };
            Rect r = NextRow(ref c);

            HubUI.Header(r, "Основное");

            r = NextRow(ref c);
            GUI.Label(new Rect(r.x, r.y, innerW * 0.5f, RowH), "Клавиша хаба", HubUI.LabelStyle);
            string keyLabel = IsRebinding ? "Нажми клавишу..." : ModHubPlugin.HubKey.Value.ToString();
            // Clicking toggles rebinding; while it is on, Draw sends the next key press to
            // CaptureKey.
            if (GUI.Button(new Rect(r.x + innerW * 0.5f, r.y, innerW * 0.5f, RowH), keyLabel, HubUI.ButtonStyle))
                IsRebinding = !IsRebinding;

            r = NextRow(ref c);
            GUI.Label(new Rect(r.x, r.y, innerW * 0.5f, RowH), "Надпись окна", HubUI.LabelStyle);
            string newTitle = HubUI.TextField(new Rect(r.x + innerW * 0.5f, r.y, innerW * 0.5f, RowH), ModHubPlugin.HubTitle.Value);
            // Config is written only when the text actually changes, and titles over 24 characters
            // are refused, so typing past the limit keeps the old value.
            if (newTitle != ModHubPlugin.HubTitle.Value && newTitle.Length <= 24) ModHubPlugin.HubTitle.Value = newTitle;

            r = NextRow(ref c);
            // Stepper takes step, minimum and maximum: columns 2–6, rows 1–6, scale 0.6–2.0 in
            // steps of 0.1. The result is cast back to int for the integer settings.
            int cols = (int)HubUI.Stepper(r, "Плиток в ряду", ModHubPlugin.Columns.Value, 1f, 2f, 6f, "0");
            if (cols != ModHubPlugin.Columns.Value) ModHubPlugin.Columns.Value = cols;

            r = NextRow(ref c);
            int rows = (int)HubUI.Stepper(r, "Рядов без прокрутки", ModHubPlugin.MaxRows.Value, 1f, 1f, 6f, "0");
            if (rows != ModHubPlugin.MaxRows.Value) ModHubPlugin.MaxRows.Value = rows;

            r = NextRow(ref c);
            float scale = HubUI.Stepper(r, "Масштаб меню", ModHubPlugin.UiScale.Value, 0.1f, 0.6f, 2f, "0.0");
            // Approximately keeps float rounding differences from rewriting the config on every
            // event.
            if (!Mathf.Approximately(scale, ModHubPlugin.UiScale.Value)) ModHubPlugin.UiScale.Value = scale;

            r = NextRow(ref c);
            bool modIcons = HubUI.Toggle(r, ModHubPlugin.UseModIcons.Value, "Иконки модов на плитках");
            if (modIcons != ModHubPlugin.UseModIcons.Value) ModHubPlugin.UseModIcons.Value = modIcons;

            // Empty row used as a spacer before the second section.
            NextRow(ref c);
            r = NextRow(ref c);

            HubUI.Header(r, "Плитки в хабе");

            if (entries.Count == 0)
            {
                var rr = NextRow(ref c);
                HubUI.LabelDim(rr, "Пока ни один мод не подключён");
            }
            else
            {
                foreach (var e in entries)
                {
                    // The toggle shows "visible" while the stored list holds "hidden", hence the
                    // negation both ways; the list is rewritten only when a toggle changes.
                    bool on = !ModHubAPI.IsHidden(e.Id);
                    var rr = NextRow(ref c);
                    bool now = HubUI.Toggle(rr, on, e.Title);
                    if (now != on) ModHubAPI.SetHidden(e.Id, !now);
                }
            }

            r = NextRow(ref c);
            if (GUI.Button(new Rect(r.x, r.y, innerW * 0.5f, RowH), "Сбросить всё", HubUI.ButtonStyle))
                ResetToDefaults();

            GUI.EndScrollView();

            string hint = IsRebinding ? "Нажми новую клавишу (можно с Ctrl/Shift/Alt). Esc — отмена" : "Изменения сохраняются сразу. Esc — назад";
            GUI.Label(new Rect(win.x + 24f, win.yMax - 40f, win.width - 48f, 22f), hint, HubUI.LabelCenterStyle);
        }

        /// <summary>
        /// Only key-down events with a real key code count. Escape cancels without changing the
        /// binding. A bare modifier press is consumed but ignored, so the player can hold Ctrl,
        /// Shift or Alt and then press the main key. That key is stored with the held modifiers,
        /// recorded as their left-hand variants.
        /// </summary>
        private void CaptureKey()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            if (e.keyCode == KeyCode.Escape)
            {
                IsRebinding = false;
            }
            else if (!IsModifier(e.keyCode))
            {
                var mods = new List<KeyCode>();
                if (e.control) mods.Add(KeyCode.LeftControl);
                if (e.shift) mods.Add(KeyCode.LeftShift);
                if (e.alt) mods.Add(KeyCode.LeftAlt);

                ModHubPlugin.HubKey.Value = new KeyboardShortcut(e.keyCode, mods.ToArray());
                IsRebinding = false;
            }
            // Use marks the event as consumed so nothing else in this GUI pass handles it.
            e.Use();
        }

        private static bool IsModifier(KeyCode k)
            => k == KeyCode.LeftShift || k == KeyCode.RightShift || k == KeyCode.LeftControl || k == KeyCode.RightControl
            || k == KeyCode.LeftAlt || k == KeyCode.RightAlt || k == KeyCode.LeftCommand || k == KeyCode.RightCommand;

        /// <summary>
        /// Restores the seven config entries the hub owns, including the hidden tile list. The
        /// untyped BoxedValue setter lets one loop cover every value type.
        /// </summary>
        private static void ResetToDefaults()
        {
            ConfigEntryBase[] all = { ModHubPlugin.HubKey, ModHubPlugin.HubTitle, ModHubPlugin.Columns, ModHubPlugin.MaxRows, ModHubPlugin.UiScale, ModHubPlugin.HiddenTiles, ModHubPlugin.UseModIcons };
            foreach (var e in all) e.BoxedValue = e.DefaultValue;
        }

        // scroll layout helpers (local to settings page, so rows scroll together)
        private struct Cursor { public float y; public float innerW; }
        /// <summary>
        /// Returns the full-width row at the cursor's current y and advances it by RowH + RowGap,
        /// so rows stack without overlapping.
        /// </summary>
        private static Rect NextRow(ref Cursor c)
        {
            var r = new Rect(0f, c.y, c.innerW, RowH);
            c.y += RowH + RowGap;
            return r;
        }
    }

    // ===================================================================
    // PUBLIC API
    // ===================================================================

    public static class ModHubAPI
    {
        public const string GUID = ModHubPlugin.GUID;
        /// <summary>
        /// Shared registry, kept sorted by Order and then by title, so every reader sees tiles in
        /// display order.
        /// </summary>
        private static readonly List<HubEntry> _entries = new List<HubEntry>();

        /// <summary>
        /// open - вызывается, когда игрок нажал на плитку.
        /// itemIcon - имя префаба предмета из ObjectDB ("FineWood"), чтобы взять иконку автоматически.
        /// icon - либо свой спрайт (приоритетнее).
        /// dotColor - цвет кружка, если не найдены ни мод-иконка, ни предмет.
        /// visible - условие показа плитки, null = всегда.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static HubEntry Register(string id, string title, Action open,
            string itemIcon = null, Sprite icon = null, Color? dotColor = null, string description = null, int order = 100,
            Func<bool> visible = null, Action close = null, Func<bool> isOpen = null)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("id is empty");

            // NoInlining on Register keeps GetCallingAssembly pointing at the registering mod's
            // assembly, which HubEntry later searches for the mod's icon.
            var asm = Assembly.GetCallingAssembly();

            var entry = new HubEntry
            {
                Id = id,
                Title = string.IsNullOrEmpty(title) ? id : title,
                Open = open,
                ItemIconPrefab = itemIcon,
                Icon = icon,
                DotColor = dotColor ?? HubUI.Gold,
                Description = description,
                Order = order,
                Visible = visible,
                Close = close,
                IsOpen = isOpen,
                ModAssembly = asm
            };

            // Re-registering an id replaces the old entry instead of adding a duplicate. After the
            // sort, order 10 "Zeta" comes before order 100 "Alpha", and two order-100 entries put
            // "alpha" before "Beta", ignoring case.
            _entries.RemoveAll(e => e.Id == id);
            _entries.Add(entry);
            _entries.Sort((a, b) =>
            {
                int c = a.Order.CompareTo(b.Order);
                return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            });

            ModHubPlugin.Log($"Registered hub entry '{id}'");
            return entry;
        }

        /// <summary>
        /// Закрывает открытое окно другого мода. false - никто из подключённых окошко не держит.
        /// </summary>
        internal static bool CloseOpenModMenu()
        {
            // Closes at most one menu: the first entry, in display order, whose IsOpen reports
            // true. Entries missing either callback, or whose IsOpen throws, are skipped. A
            // throwing Close is logged and still counts as handled, so the caller does not open
            // the hub on that press.
            foreach (var e in _entries)
            {
                if (e.IsOpen == null || e.Close == null) continue;

                bool open;
                try { open = e.IsOpen(); } catch { continue; }
                if (!open) continue;

                try { e.Close(); }
                catch (Exception ex) { ModHubPlugin.LogError($"[{e.Id}] close failed: {ex}"); }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removing an unknown id does nothing.
        /// </summary>
        public static void Unregister(string id) => _entries.RemoveAll(e => e.Id == id);

        public static IReadOnlyList<HubEntry> Entries => _entries;

        public static void OpenHub()
        {
            // Ignored when there is no local player, matching Update, which closes the hub in that
            // state; unlike the hub key, this does not check CanOpen.
            if (ModHubPlugin.Window != null && Player.m_localPlayer != null) ModHubPlugin.Window.Open();
        }

        public static void CloseHub()
        {
            ModHubPlugin.Window?.Close();
        }

        /// <summary>
        /// Falls back to an empty shortcut before Awake has bound the config.
        /// </summary>
        public static KeyboardShortcut HubKey => ModHubPlugin.HubKey != null ? ModHubPlugin.HubKey.Value : KeyboardShortcut.Empty;

        public static bool IsHubOpen => ModHubPlugin.Window != null && ModHubPlugin.Window.IsOpen;

        /// <summary>
        /// Other mods can take or release the same input block the hub uses, under their own owner
        /// name.
        /// </summary>
        public static void SetInputBlock(string owner, bool blocked) => HubState.Set(owner, blocked);
        public static bool IsInputBlocked => HubState.Blocked;

        public static bool CanOpenMenu() => Player.m_localPlayer != null && ModHubPlugin.CanOpen();

        // ---------------------------------------------------------------
        // plitka skryta v nastroykah hub'a
        // ---------------------------------------------------------------
        internal static bool IsHidden(string id)
        {
            // Each comma-separated part is trimmed and compared exactly and case-sensitively, so
            // "a, b" hides "a" and "b" but not "A".
            string raw = ModHubPlugin.HiddenTiles?.Value;
            if (string.IsNullOrEmpty(raw)) return false;
            foreach (string part in raw.Split(','))
                if (part.Trim() == id) return true;
            return false;
        }

        internal static void SetHidden(string id, bool hidden)
        {
            // Rebuilds the list each time: parts are trimmed, blanks dropped and duplicates
            // merged, so " a,,a" with "b" hidden saves "a" and "b". HashSet enumeration order is
            // not defined, so the saved order may differ from the typed one.
            var set = new HashSet<string>();
            string raw = ModHubPlugin.HiddenTiles.Value;
            if (!string.IsNullOrEmpty(raw))
                foreach (string part in raw.Split(','))
                    if (part.Trim().Length > 0) set.Add(part.Trim());

            if (hidden) set.Add(id); else set.Remove(id);
            ModHubPlugin.HiddenTiles.Value = string.Join(",", set);
        }

        internal static List<HubEntry> VisibleEntries() => Filter(skipHidden: true);
        internal static List<HubEntry> AllAvailableEntries() => Filter(skipHidden: false);

        /// <summary>
        /// The hidden check comes first, so a hidden entry's Visible callback is not called for the
        /// grid. A Visible callback that throws is logged, and the entry is shown anyway because
        /// show keeps its initial true.
        /// </summary>
        private static List<HubEntry> Filter(bool skipHidden)
        {
            var list = new List<HubEntry>(_entries.Count);
            foreach (var e in _entries)
            {
                if (skipHidden && IsHidden(e.Id)) continue;

                bool show = true;
                if (e.Visible != null)
                {
                    try { show = e.Visible(); }
                    catch (Exception ex) { ModHubPlugin.LogError($"[{e.Id}] visible() failed: {ex}"); }
                }
                if (show) list.Add(e);
            }
            return list;
        }
    }

    /// <summary>
    /// Data a mod registers for one tile, plus icons that are resolved lazily and cached per entry;
    /// Register writes the public fields and the window reads them.
    /// </summary>
    public class HubEntry
    {
        public string Id;
        public string Title;
        public string Description;
        public Action Open;
        public Sprite Icon;
        public string ItemIconPrefab;
        public Color DotColor;
        public int Order;
        public Func<bool> Visible;
        public Action Close;
        public Func<bool> IsOpen;
        public Assembly ModAssembly;

        /// <summary>
        /// Set as soon as resolution starts, so a missing or broken icon is not searched for again
        /// on later frames.
        /// </summary>
        private bool _modIconResolved;
        private Texture2D _modIcon;

        /// <summary>
        /// Looks first for an embedded resource, then for icon.png beside the mod's dll. The result
        /// is cached whatever happens, including an exception, so a null stays for this entry.
        /// </summary>
        internal Texture2D ResolveModIcon()
        {
            if (_modIconResolved) return _modIcon;
            _modIconResolved = true;

            if (ModAssembly == null) return null;

            try
            {
                // 1) icon.png, встроенный в сборку мода как ресурс
                byte[] png = ReadEmbeddedIcon(ModAssembly);
                string source = "embedded resource";

                // 2) иначе - icon.png рядом с самой dll
                if (png == null)
                {
                    png = ReadIconNextToDll(ModAssembly);
                    source = "icon.png next to dll";
                }

                if (png == null)
                {
                    ModHubPlugin.Log($"[{Id}] no mod icon: dll = {ModAssembly.Location} (no embedded icon.png, no icon.png in its folder)");
                    return null;
                }

                ModHubPlugin.Log($"[{Id}] mod icon from {source} ({png.Length} bytes)");

                // The texture starts at 2×2 because LoadImage resizes it to the PNG's size, and
                // mipmaps support trilinear filtering when the tile draws it smaller.
                // HideAndDontSave keeps it out of the hierarchy and out of
                // Resources.UnloadUnusedAssets.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                tex.name = Id + "_icon";
                tex.hideFlags = HideFlags.HideAndDontSave;

                // A failed decode destroys the texture so no empty texture lingers.
                if (!LoadPng(tex, png))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                tex.filterMode = FilterMode.Trilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 4;

                _modIcon = tex;
            }
            catch (Exception e)
            {
                ModHubPlugin.LogError($"[{Id}] mod icon load failed: {e.Message}");
            }

            return _modIcon;
        }

        // ---------------------------------------------------------------
        // PNG: UnityEngine.ImageConversion.LoadImage ishchem cherez refleksiyu -
        // s markNonReadable ili bez nego.
        // ---------------------------------------------------------------
        private static MethodInfo _loadImage3, _loadImage2;
        private static bool _loadImageSearched;

        /// <summary>
        /// The method lookup runs once. Both overloads are searched by reflection and the
        /// three-argument one wins, called with markNonReadable false so the texture stays
        /// CPU-readable. If neither is found, every call returns false and tiles fall back to other
        /// icons.
        /// </summary>
        private static bool LoadPng(Texture2D tex, byte[] bytes)
        {
            if (!_loadImageSearched)
            {
                _loadImageSearched = true;

                var conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (conv != null)
                {
                    _loadImage3 = conv.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
                    _loadImage2 = conv.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                }

                if (_loadImage3 == null && _loadImage2 == null)
                    ModHubPlugin.LogError("UnityEngine.ImageConversion.LoadImage not found — mod icons disabled");
            }

            if (_loadImage3 != null) return (bool)_loadImage3.Invoke(null, new object[] { tex, bytes, false });
            if (_loadImage2 != null) return (bool)_loadImage2.Invoke(null, new object[] { tex, bytes });
            return false;
        }

        // icon.png vstroennyy v dll kak embedded resource
        private static byte[] ReadEmbeddedIcon(Assembly asm)
        {
            // Returns the first manifest resource whose name ends with icon.png in any case, such
            // as "MyMod.Assets.icon.png"; a resource that yields no stream is skipped.
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (!name.EndsWith("icon.png", StringComparison.OrdinalIgnoreCase)) continue;

                using (var s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) continue;
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            return null;
        }

        // icon.png ryadom s dll (no ne v obschey papke plaginov,
        // inache odna kartinka dostalas by vsem)
        private static byte[] ReadIconNextToDll(Assembly asm)
        {
            // An assembly loaded from bytes can have an empty Location, which returns null here.
            string location = asm.Location;
            if (string.IsNullOrEmpty(location)) return null;

            string dir = Path.GetDirectoryName(location);
            if (string.IsNullOrEmpty(dir)) return null;

            // Both paths are made absolute and stripped of trailing slashes, so "plugins" and
            // "plugins/" compare equal; the comparison ignores case.
            string pluginRoot = Path.GetFullPath(Paths.PluginPath).TrimEnd('\\', '/');
            if (string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'), pluginRoot, StringComparison.OrdinalIgnoreCase))
                return null;

            string path = Path.Combine(dir, "icon.png");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private bool _iconResolved;
        private Sprite _itemIcon;

        /// <summary>
        /// An explicit Icon wins and is returned on each call. Otherwise the item icon is looked up
        /// once. If ObjectDB is not ready nothing is cached, but once the lookup runs, a missing
        /// prefab or an item without icons caches null for good.
        /// </summary>
        internal Sprite ResolveIcon()
        {
            if (Icon != null) return Icon;
            if (_iconResolved || string.IsNullOrEmpty(ItemIconPrefab)) return _itemIcon;

            var db = ObjectDB.instance;
            if (db == null) return null; // ne kesiruem poka baza ne gotova - poprobuem v sleduyuschem kadre

            _iconResolved = true;

            var prefab = db.GetItemPrefab(ItemIconPrefab);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // Every link is checked, and the icon array must be non-empty, before GetIcon is
            // called.
            if (drop != null && drop.m_itemData?.m_shared?.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                _itemIcon = drop.m_itemData.GetIcon();

            return _itemIcon;
        }
    }
}
