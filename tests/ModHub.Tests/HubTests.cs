/*
 * Tests ModHub end to end through the fixture's loaded plugin: the config file it writes, the
 * patch on the player's input, when the hub key opens or closes the hub, Esc handling, tile hover
 * and click, settings saved and read back, and tile ordering. Input is fed as frames through
 * Engine with the fixture's Key, Type, Mouse and Click helpers, and asserts read ModHubAPI, the
 * plugin's config entries or what the frame drew. Click finds only controls drawn, unclipped, in
 * the previous frame, so a test first brings the control on screen.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ModHub.Tests
{
    public class HubTests : HubTest
    {
        [Fact]
        public void LoadBindsTheSettingsAndPatchesThePlayersInput()
        {
            // Loading wrote every setting with its default into the config file under Root.
            string cfg = File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "fentafen.modhub.cfg"));
            foreach (string line in new[] { "HubKey = F7", "Title = MODS", "Columns = 3", "MaxRows = 3", "Scale = 1", "UseModIcons = True", "HiddenTiles =" })
                Assert.Contains(line, cfg);

            ModHubAPI.OpenHub();
            // While the hub is open, the player's private TakeInput returns false.
            Assert.False(PlayerTakesInput());
            ModHubAPI.CloseHub();
            Assert.True(PlayerTakesInput());

            // Unloading removes the patches, so even a held block no longer reaches the player.
            UnityEngine.Object.Destroy(Loader);
            ModHubAPI.SetInputBlock("addon", true);
            Assert.True(PlayerTakesInput());
        }

        [Fact]
        public void HubKeyOpensTheHubOnlyWhenNoGameScreenHasFocusAndClosesIt()
        {
            // A focused chat, then a visible inventory, each keep F7 from opening the hub; only
            // with both cleared does it open, and a second press closes it.
            Chat.instance.Focused = true;
            Key(KeyCode.F7);
            Assert.False(ModHubAPI.IsHubOpen);
            Chat.instance.Focused = false;
            InventoryGui.Visible = true;
            Key(KeyCode.F7);
            Assert.False(ModHubAPI.IsHubOpen);
            InventoryGui.Visible = false;
            Key(KeyCode.F7);
            Assert.True(ModHubAPI.IsHubOpen);
            Key(KeyCode.F7);
            Assert.False(ModHubAPI.IsHubOpen);

            Key(KeyCode.F7);
            // With no local player left, the next frame closes the hub just opened.
            Player.m_localPlayer = null;
            Engine.Frame();
            Assert.False(ModHubAPI.IsHubOpen);
        }

        [Fact]
        public void HubKeyClosesAnOpenAddonWindowInsteadOfOpeningTheHub()
        {
            bool open = true;
            // The add-on reports itself open, so F7 runs its close callback instead of opening the
            // hub.
            ModHubAPI.Register("addon", "Addon", () => open = true, close: () => open = false, isOpen: () => open);
            Key(KeyCode.F7);
            Assert.False(open);
            Assert.False(ModHubAPI.IsHubOpen);
        }

        [Fact]
        public void EscLeavesSettingsForTheGridThenClosesTheHubWithoutThePauseMenu()
        {
            Key(KeyCode.F7);
            Mouse(EventType.MouseDown, Gear);
            Assert.True(ModHubPlugin.Window.InSettings);
            Key(KeyCode.Escape);
            Assert.True(ModHubAPI.IsHubOpen);
            Assert.False(ModHubPlugin.Window.InSettings);
            Assert.False(Menu.IsVisible());
            Key(KeyCode.Escape);
            Assert.False(ModHubAPI.IsHubOpen);
            Assert.False(Menu.IsVisible());
            // With the hub closed, Esc reaches the game and opens the pause menu.
            Key(KeyCode.Escape);
            Assert.True(Menu.IsVisible());
        }

        [Fact]
        public void WhileTheHubBlocksThePlayerTakesNoInputAndTheCursorStaysFree()
        {
            Key(KeyCode.F7);
            Assert.False(PlayerTakesInput());
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);
            Key(KeyCode.F7);
            Assert.True(PlayerTakesInput());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Cursor.visible);

            // The hub closing releases only its own block, not an add-on's.
            ModHubAPI.SetInputBlock("addon", true);
            // Opening and closing the hub again leaves the add-on's block in place.
            Key(KeyCode.F7);
            Key(KeyCode.F7);
            Assert.True(ModHubAPI.IsInputBlocked);
            Assert.False(PlayerTakesInput());
        }

        [Fact]
        public void HoveringATileShowsItsDescriptionAndAClickRunsItAfterTheHubCloses()
        {
            bool? hubOpenInCallback = null;
            ModHubAPI.Register("a", "Alpha", () => hubOpenInCallback = ModHubAPI.IsHubOpen, description: "First tile");
            Key(KeyCode.F7);
            Mouse(EventType.MouseMove, Drawn("Alpha").center);
            Assert.True(Shows("First tile"));
            Click("Alpha");
            Assert.False(ModHubAPI.IsHubOpen);
            // Assert.False fails on null, so this proves the callback ran and saw the hub already
            // closed.
            Assert.False(hubOpenInCallback);
        }

        [Fact]
        public void SettingsAreSavedAtOnceReadBackAtTheNextLoadAndReset()
        {
            ModHubAPI.Register("a", "Alpha", () => { });
            Key(KeyCode.F7);
            Mouse(EventType.MouseDown, Gear);
            // Clicking the key button "F7" starts capture, and Ctrl+G becomes the new key, later
            // read back as "LeftControl + G".
            Click("F7");
            Key(KeyCode.G, ctrl: true);
            // Clicking the tile in settings hides it, which later reads back as HiddenTiles "a".
            Click("Alpha");
            Click("MODS");
            Type(new string('x', 30));
            // Of 30 typed characters only 20 are kept after "MODS", so the title stops at 24.
            Assert.Equal("MODS" + new string('x', 20), ModHubPlugin.HubTitle.Value);
            Key(KeyCode.Escape);
            // With its only tile hidden, the grid shows the all-tiles-hidden message.
            Assert.True(Shows("Все плитки скрыты — включи их в настройках"));
            Key(KeyCode.Escape);
            // Plain G no longer opens the hub; only Ctrl+G does.
            Key(KeyCode.G);
            Assert.False(ModHubAPI.IsHubOpen);
            Key(KeyCode.G, ctrl: true);
            Assert.True(ModHubAPI.IsHubOpen);

            // Reloading reads back what each change saved at once.
            LoadPlugin();
            Assert.Equal("LeftControl + G", ModHubAPI.HubKey.ToString());
            Assert.Equal("a", ModHubPlugin.HiddenTiles.Value);

            ModHubAPI.OpenHub();
            Mouse(EventType.MouseDown, Gear);
            // Ten wheel steps at 20 units each scroll the settings 200 units, clamped to the
            // content, so the reset button is drawn and Click can find it.
            Mouse(EventType.ScrollWheel, new Vector2(960f, 500f), 10f);
            Click("Сбросить всё");
            Assert.Equal("F7", ModHubAPI.HubKey.ToString());
            Assert.Equal("", ModHubPlugin.HiddenTiles.Value);
            Assert.Equal("MODS", ModHubPlugin.HubTitle.Value);
        }

        [Fact]
        public void RegisterRefusesAnEmptyIdReplacesTheSameIdAndSortsByOrderThenTitle()
        {
            Assert.Throws<ArgumentException>(() => ModHubAPI.Register("", "Empty", null));
            ModHubAPI.Register("b", "beta", null, order: 1);
            ModHubAPI.Register("a", "Alpha", null, order: 1);
            ModHubAPI.Register("c", "Gamma", null, order: 0);
            ModHubAPI.Register("a", "Zeta", null, order: 1);
            // Order 0 comes first; among order 1, "beta" precedes "Zeta", so titles compare
            // ignoring case, and re-registering "a" replaced "Alpha".
            Assert.Equal(new[] { "Gamma", "beta", "Zeta" }, ModHubAPI.Entries.Select(e => e.Title));
        }
    }
}
