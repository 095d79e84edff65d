using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

// The plugin's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModHub.Tests
{
    /// <summary>
    /// Loads ModHub as BepInEx does, with its BepInEx folder in a fresh temporary game folder, then
    /// the game's pause menu, camera and local player; each frame goes through the engine stand-in.
    /// </summary>
    public abstract class HubTest : IDisposable
    {
        // Where the hub's gear button sits while the grid has one row (default settings, 1920x1080).
        protected static readonly Vector2 Gear = new Vector2(737f, 424f);

        protected readonly string Root = Path.Combine(Path.GetTempPath(), "modhub-" + Guid.NewGuid().ToString("N"));
        protected readonly Player Player;
        private readonly GameObject _game;
        protected GameObject Loader;

        protected HubTest()
        {
            Paths.GameRootPath = Root;
            foreach (var e in ModHubAPI.Entries.ToArray()) ModHubAPI.Unregister(e.Id);
            Menu.Visible = InventoryGui.Visible = false;
            Chat.instance = new Chat();
            LoadPlugin();
            _game = new GameObject("game");
            _game.AddComponent<Menu>();
            _game.AddComponent<GameCamera>();
            Player = Player.m_localPlayer = _game.AddComponent<Player>();
        }

        protected void LoadPlugin()
        {
            if (Loader != null) UnityEngine.Object.Destroy(Loader);
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<ModHubPlugin>();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Loader);
            UnityEngine.Object.Destroy(_game);
            HubState.Clear();
            Directory.Delete(Root, true);
        }

        protected bool PlayerTakesInput()
            => (bool)typeof(Player).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Player, null);

        protected static void Key(KeyCode key, bool ctrl = false)
            => Engine.Frame(new Event { type = EventType.KeyDown, keyCode = key, control = ctrl });

        protected static void Type(string text)
            => Engine.Frame(text.Select(c => new Event { type = EventType.KeyDown, character = c }).ToArray());

        protected static void Mouse(EventType type, Vector2 at, float wheel = 0f)
            => Engine.Frame(new Event { type = type, mousePosition = at, delta = new Vector2(0f, wheel) });

        /// <summary>Clicks the middle of what the last frame drew with this text.</summary>
        protected static void Click(string text) => Mouse(EventType.MouseDown, Drawn(text).center);

        protected static Rect Drawn(string text) => Engine.Drawn.First(d => d.text == text).rect;
        protected static bool Shows(string text) => Engine.Drawn.Any(d => d.text == text);
    }
}
