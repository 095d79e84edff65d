/*
 * Starts the hub: Awake binds the config entries, creates the window and applies the Harmony
 * patches found in this assembly. Each frame, Update handles the hub key and Escape, LateUpdate
 * performs a deferred close and frees the cursor, and OnGUI draws the window. HubState is the
 * shared input lock: while any owner is in its set, the two TakeInput patches make the game's
 * input checks return false.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace ModHub
{
    // ===================================================================
    // INPUT LOCK - while the hub is open, nothing behind it reacts
    // ===================================================================
    internal static class HubState
    {
        // Имена модов (или несколько мелких систем от одного мода) — чтобы два разных плагина не перебивали друг друга.
        private static readonly HashSet<string> _blockers = new HashSet<string>();

        /// <summary>
        /// True while any owner holds a block; the hub window is only one possible owner.
        /// </summary>
        public static bool Blocked => _blockers.Count > 0;

        /// <summary>
        /// Adding an owner twice has no extra effect, and empty names are ignored. Only the removal
        /// that empties the set records the frame number, so releasing an owner that held nothing
        /// leaves LastReleaseFrame unchanged.
        /// </summary>
        public static void Set(string owner, bool on)
        {
            if (string.IsNullOrEmpty(owner)) return;
            if (on) _blockers.Add(owner);
            else if (_blockers.Remove(owner) && _blockers.Count == 0)
                LastReleaseFrame = Time.frameCount;
        }

        // Kadr, v kotorom snyata poslednyaya blokirovka: v etom kadre menyu pauzy
        // vsyo eshchyo podavlyaetsya.
        public static int LastReleaseFrame = -1;

        /// <summary>
        /// If the last block is released during frame 500, this stays true for the rest of frame
        /// 500 and turns false at 501.
        /// </summary>
        public static bool SuppressPauseMenu
            => Blocked || Time.frameCount == LastReleaseFrame;

        public static void Clear() => _blockers.Clear();
    }

    [BepInPlugin(GUID, NAME, VERSION)]
    public class ModHubPlugin : BaseUnityPlugin
    {
        public const string GUID = "fentafen.modhub";
        public const string NAME = "ModHub";
        public const string VERSION = "1.1.0";

        internal static ModHubPlugin Instance;
        internal static HubWindow Window;

        internal static ConfigEntry<KeyboardShortcut> HubKey;
        internal static ConfigEntry<string> HubTitle;
        internal static ConfigEntry<int> Columns;
        internal static ConfigEntry<int> MaxRows;
        internal static ConfigEntry<float> UiScale;
        internal static ConfigEntry<string> HiddenTiles;
        internal static ConfigEntry<bool> UseModIcons;

        private Harmony _harmony;

        // Esc zakryvaet hub ne srazu v Update, a v LateUpdate etogo zhe kadra.
        private bool _closeAtLateUpdate;

        private void Awake()
        {
            Instance = this;

            HubKey = Config.Bind("General", "HubKey", new KeyboardShortcut(KeyCode.F7), "Клавиша, открывающая общее меню модов");
            HubTitle = Config.Bind("UI", "Title", "MODS", "Надпись внизу окна хаба");
            // AcceptableValueRange makes BepInEx keep values within these limits; the settings
            // page steppers use the same limits.
            Columns = Config.Bind("UI", "Columns", 3, new ConfigDescription("Плиток в ряду", new AcceptableValueRange<int>(2, 6)));
            MaxRows = Config.Bind("UI", "MaxRows", 3, new ConfigDescription("Сколько рядов видно без прокрутки", new AcceptableValueRange<int>(1, 6)));
            UiScale = Config.Bind("UI", "Scale", 1.0f, new ConfigDescription("Масштаб всех меню, использующих ModHub", new AcceptableValueRange<float>(0.6f, 2.0f)));
            UseModIcons = Config.Bind("UI", "UseModIcons", true, "Показывать на плитках иконку самого мода (icon.png). Если выключено — иконка предмета или цветной кружок");
            HiddenTiles = Config.Bind("UI", "HiddenTiles", "", "id плиток через запятую, которые скрыты в хабе (удобнее менять в самом хабе через шестерёнку)");

            // Update uses Window without a null check, so it has to exist once Awake finishes.
            Window = new HubWindow();

            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(ModHubPlugin).Assembly);

            Logger.LogInfo($"{NAME} {VERSION} loaded");
        }

        private void Update()
        {
            // Without a local player the hub is closed, and none of the key handling below runs.
            if (Player.m_localPlayer == null)
            {
                if (Window.IsOpen) Window.Close();
                return;
            }

            // Poka idyot perenaznachenie klavishi, klavishi huba ne obrabatyvaem
            if (Window.IsRebinding) return;

            // The hub key toggles the window. When the hub is closed, the press first closes
            // another mod's open menu, and the hub opens only if none was open and CanOpen allows
            // it.
            if (HubKey.Value.IsDown())
            {
                if (Window.IsOpen) Window.Close();
                else
                {
                    // Otkryto okno drugogo moda - zakryvaem ego vmesto otkrytiya huba.
                    if (ModHubAPI.CloseOpenModMenu()) return;
                    if (CanOpen()) Window.Open();
                }
            }
            else if (Window.IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape steps back from settings to the grid. From the grid it defers closing to
                // LateUpdate, so the block holds through the rest of this frame's Update calls,
                // and the release frame makes SuppressPauseMenu true for this same frame.
                if (Window.InSettings) Window.ShowGrid();
                else _closeAtLateUpdate = true;
            }
        }

        private void LateUpdate()
        {
            if (_closeAtLateUpdate)
            {
                _closeAtLateUpdate = false;
                Window.Close();
            }

            // Poka vvod zablokirovan, kursor svoboden i viden
            if (HubState.Blocked)
            {
                // Runs every frame while any owner blocks, overriding cursor changes made earlier
                // in the frame.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        private void OnGUI()
        {
            Window?.Draw();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(GUID);
        }

        /// <summary>
        /// Refuses while chat has focus or any of the listed game windows is visible.
        /// </summary>
        internal static bool CanOpen()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible()) return false;
            if (TextInput.IsVisible()) return false;
            if (Menu.IsVisible()) return false;
            if (InventoryGui.IsVisible()) return false;
            if (StoreGui.IsVisible()) return false;
            if (Minimap.IsOpen()) return false;
            return true;
        }

        internal static void Log(string msg) => Instance?.Logger.LogInfo(msg);
        internal static void LogError(string msg) => Instance?.Logger.LogError(msg);
    }

    // ===================================================================
    // BLOCK GAME INPUT
    // ===================================================================
    [HarmonyPatch]
    internal static class PlayerTakeInputPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// Prepare skips the patch instead of failing when TakeInput is not found.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        /// <summary>
        /// Forces TakeInput to report false while anything blocks; otherwise the original result
        /// stands.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (HubState.Blocked) __result = false;
        }
    }

    [HarmonyPatch]
    internal static class PlayerControllerTakeInputPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(PlayerController), "TakeInput");

        /// <summary>
        /// Same guard as the Player patch, for the controller's TakeInput.
        /// </summary>
        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(ref bool __result)
        {
            if (HubState.Blocked) __result = false;
        }
    }
}
