using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ModHub;
using UnityEngine;

namespace GameHost
{
    /// <summary>
    /// The start: loads ModHub and the sample add-on as BepInEx does, sets up the game stand-in,
    /// then runs one command a line from standard input and prints what it did.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed whenever Run returns false: an unknown command, too few words, or a number or
        /// key name that does not parse.
        /// </summary>
        private const string Usage = "commands: frame [N] | key NAME [ctrl] [shift] [alt] | click X Y | move X Y | wheel X Y DY | type TEXT"
            + " | player on|off | ui chat|console|textinput|menu|inventory|store|map on|off | screen | state";

        /// <summary>
        /// Kept apart from Player.m_localPlayer so that "player on" can put the same player back
        /// after "player off" cleared it.
        /// </summary>
        private static Player _player;
        private static PlayerController _controller;

        public static void Main()
        {
            // The BepInEx folder sits in the current directory, so the config is kept between runs.
            Paths.GameRootPath = Directory.GetCurrentDirectory();
            // Built only for its side effect: every Object adds itself to Object.All, so
            // Resources.FindObjectsOfTypeAll<Font> can find it by name.
            new Font("AveriaSerifLibre-Bold");
            ObjectDB.instance = new ObjectDB();
            // These names are what ObjectDB.GetItemPrefab matches against, so an icon name such as
            // "Wood" resolves to one of these prefabs.
            foreach (string item in new[] { "Wood", "Stone", "Coins" }) ObjectDB.instance.m_items.Add(Item(item));
            Chat.instance = new Chat();
            var game = new GameObject("_GameMain");
            game.AddComponent<Menu>();
            game.AddComponent<GameCamera>();
            var playerObject = new GameObject("Player");
            _player = Player.m_localPlayer = playerObject.AddComponent<Player>();
            _controller = playerObject.AddComponent<PlayerController>();

            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<ModHubPlugin>();
            // ModHubPlugin is added first, so its Awake runs before SampleAddon's Awake calls
            // ModHubAPI.Register.
            loader.AddComponent<SampleAddon>();
            // One empty frame runs Update, LateUpdate and OnGUI once, so the cursor state and the
            // drawn list are set before the first command.
            Engine.Frame();

            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries lets words be split by several spaces, and a blank line gives
                // no words and is skipped without the usage text.
                string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The trimmed whole line goes along too, because "type" needs its text with the
                // inner spaces that splitting drops.
                if (a.Length > 0 && !Run(a, line.Trim())) Say(Usage);
            }
            // Destroying the loader also destroys its components and calls their OnDestroy.
            UnityEngine.Object.Destroy(loader);
        }

        /// <summary>
        /// Each prefab carries an ItemDrop whose single icon is a sprite over a 64x64 texture named
        /// "icon_" plus the item name, the sprite that ItemData.GetIcon returns.
        /// </summary>
        private static GameObject Item(string name)
        {
            var prefab = new GameObject(name);
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "icon_" + name };
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };
            return prefab;
        }

        /// <summary>
        /// Commands that drive a frame break out of the switch to print the summary line, while
        /// "ui", "screen" and "state" return straight away and run no frame.
        /// </summary>
        private static bool Run(string[] a, string line)
        {
            switch (a[0])
            {
                case "frame":
                    // A missing or unparsable count runs one frame, so "frame abc" runs 1, and
                    // "frame 0" or a negative count runs none but still prints the summary.
                    int n = a.Length > 1 && int.TryParse(a[1], out int count) ? count : 1;
                    for (int i = 0; i < n; i++) Engine.Frame();
                    break;
                case "key":
                    // The parse ignores case, so "key escape" works. The modifier words are looked
                    // up among all the words, so "key g shift ctrl" holds both.
                    if (a.Length < 2 || !Enum.TryParse(a[1], true, out KeyCode key)) return false;
                    Engine.Frame(new Event { type = EventType.KeyDown, keyCode = key, control = a.Contains("ctrl"), shift = a.Contains("shift"), alt = a.Contains("alt") });
                    break;
                case "click":
                case "move":
                case "wheel":
                    // "wheel" needs four words and the others need three. The invariant culture
                    // makes "12.5" parse the same under any locale.
                    if (a.Length < (a[0] == "wheel" ? 4 : 3) || !float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        || !float.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
                    // An unparsable DY scrolls by 0 instead of rejecting the command.
                    float dy = a[0] == "wheel" && float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float d) ? d : 0f;
                    var type = a[0] == "click" ? EventType.MouseDown : a[0] == "move" ? EventType.MouseMove : EventType.ScrollWheel;
                    Engine.Frame(new Event { type = type, mousePosition = new Vector2(x, y), delta = new Vector2(0f, dy) });
                    break;
                case "type":
                    // The text after "type " keeps its inner spaces, so "type a b" sends three
                    // characters. A bare "type" sends none but still runs one frame.
                    string text = line.Length > 5 ? line.Substring(5) : "";
                    Engine.Frame(text.Select(c => new Event { type = EventType.KeyDown, character = c }).ToArray());
                    break;
                case "player":
                    if (a.Length < 2) return false;
                    // Any word but "on" clears the local player, so "player foo" acts like "player
                    // off".
                    Player.m_localPlayer = a[1] == "on" ? _player : null;
                    Engine.Frame();
                    break;
                case "ui":
                    // Exactly three words are needed, and any last word other than "on" closes the
                    // screen. No frame runs, so the change shows at the next frame command.
                    return a.Length == 3 && SetScreen(a[1], a[2] == "on");
                case "screen":
                    // Shows what the last Repaint pass drew, since Engine.Drawn is cleared at the
                    // start of each Repaint.
                    foreach (var (kind, rect, txt) in Engine.Drawn) Say($"{kind,-9} {rect} {txt}");
                    return true;
                case "state":
                    var window = ModHubPlugin.Window;
                    Say($"hub open: {ModHubAPI.IsHubOpen}, settings page: {window.InSettings}, rebinding: {window.IsRebinding}");
                    Say($"input blocked: {ModHubAPI.IsInputBlocked}, cursor: {Cursor.lockState}, visible: {Cursor.visible}, pause menu open: {Menu.IsVisible()}");
                    // TakeInput is non-public on both classes, so TakesInput calls it through
                    // reflection. This line is skipped when no local player is set.
                    Say(Player.m_localPlayer == null ? "no local player" : $"player takes input: {TakesInput(typeof(Player), _player)}, controller: {TakesInput(typeof(PlayerController), _controller)}");
                    return true;
                default:
                    return false;
            }
            // For example, with the hub open on its settings page, this prints "hub open,
            // settings".
            Say($"frame {Time.frameCount}: hub {(ModHubAPI.IsHubOpen ? ModHubPlugin.Window.InSettings ? "open, settings" : "open, grid" : "closed")}, input {(ModHubAPI.IsInputBlocked ? "blocked" : "free")}, pause menu {(Menu.IsVisible() ? "open" : "closed")}");
            return true;
        }

        private static bool SetScreen(string name, bool on)
        {
            switch (name)
            {
                case "chat": Chat.instance.Focused = on; break;
                // The global:: prefix picks the game's Console class, which "using System" would
                // otherwise make ambiguous with System.Console.
                case "console": global::Console.Visible = on; break;
                case "textinput": TextInput.Visible = on; break;
                case "menu": Menu.Visible = on; break;
                case "inventory": InventoryGui.Visible = on; break;
                case "store": StoreGui.Visible = on; break;
                case "map": Minimap.Visible = on; break;
                default: return false;
            }
            Say($"{name} {(on ? "open" : "closed")}");
            return true;
        }

        private static object TakesInput(Type type, object target)
            => type.GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);

        /// <summary>
        /// System.Console is written out because the game's global Console class would clash with
        /// it.
        /// </summary>
        private static void Say(string text) => System.Console.WriteLine(text);
    }
}
