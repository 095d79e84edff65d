/*
 * Exercises helpers the hub offers to add-ons: a float field and stepper drawn from an add-on
 * window's OnGUI, the icon a tile shows, and the HubNet lookups of peers, admins and the server
 * connection. Each test builds its own game objects, feeds frames through Engine with the
 * fixture's Key, Type and Click helpers, and checks the resulting values or what the last frame
 * drew.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace ModHub.Tests
{
    public class AddonTests : HubTest
    {
        private class FieldWindow : MonoBehaviour
        {
            /// <summary>
            /// Value starts at 2 so the field's first frame draws the text "2" that Click finds,
            /// and Count starts at 0, the stepper's lower bound.
            /// </summary>
            public float Value = 2f, Count;

            private void OnGUI()
            {
                HubUI.BeginScaled();
                Value = HubUI.FloatField(new Rect(100f, 100f, 200f, 30f), Value);
                Count = HubUI.Stepper(new Rect(100f, 200f, 300f, 30f), "Count", Count, 1f, 0f, 2f, "0");
                HubUI.EndScaled();
            }
        }

        [Fact]
        public void FloatFieldKeepsATypedCommaAndItsValueForBadTextAndStepperStopsAtItsBound()
        {
            var addon = new GameObject("addon");
            var window = addon.AddComponent<FieldWindow>();
            Engine.Frame();
            Click("2");
            Key(KeyCode.Backspace);
            // The empty field snapped back to "2"; the comma typed after it stays for the next frame.
            Type(",");
            Type("5");
            // "2,5" was read as 2.5, so a comma counts as the decimal point.
            Assert.Equal(2.5f, window.Value);
            Type("x");
            // "2,5x" does not parse, so the field keeps its last good value.
            Assert.Equal(2.5f, window.Value);
            // Three "+" clicks from 0 would reach 3, but Count stops at 2, the bound passed to
            // Stepper.
            for (int i = 0; i < 3; i++) Click("+");
            Assert.Equal(2f, window.Count);
            // The window is not under the fixture's objects, so the test removes it itself.
            UnityEngine.Object.Destroy(addon);
        }

        [Fact]
        public void ATileDrawsTheIconBesideItsDllAndItsItemIconWithModIconsOff()
        {
            string icon = Path.Combine(Path.GetDirectoryName(typeof(AddonTests).Assembly.Location), "icon.png");
            // A PNG header for a 16x16 image: the engine stand-in decodes no pixels.
            File.WriteAllBytes(icon, new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 16, 0, 0, 0, 16 });
            try
            {
                var wood = new GameObject("Wood");
                var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "wood" };
                wood.AddComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f)) };
                ObjectDB.instance = new ObjectDB();
                ObjectDB.instance.m_items.Add(wood);
                // The item icon is named by the item's GameObject name, "Wood", the object added
                // to ObjectDB above.
                ModHubAPI.Register("tile", "Tile", null, itemIcon: "Wood");
                Key(KeyCode.F7);
                // With mod icons on, the PNG beside the assembly is expected to be drawn under the
                // name tile_icon.
                Assert.True(Shows("tile_icon"));
                ModHubPlugin.UseModIcons.Value = false;
                // One more frame redraws the tile with the setting off, now showing the item
                // sprite's texture "wood".
                Engine.Frame();
                Assert.True(Shows("wood"));
            }
            finally
            {
                // The icon sits beside the assembly, outside Root, so Dispose would not remove it.
                File.Delete(icon);
            }
        }

        [Fact]
        public void HubNetFindsPeersTheServerConnectionAndAdminsOfTheAdminList()
        {
            string adminList = Path.Combine(Root, "adminlist.txt");
            // The comment line and the blank line must be skipped, leaving 1001 as the only admin.
            File.WriteAllText(adminList, "// admins\n\n1001\n");
            var server = new ZNet(true, adminList);
            ZNetPeer admin = new ZNetPeer(new ZSocket("1001")), other = new ZNetPeer(new ZSocket("1002"));
            server.GetPeers().AddRange(new[] { admin, other });
            // HubNet reads ZNet.instance, which the constructor set, and the test clears it at the
            // end.
            Assert.True(HubNet.IsServer);
            Assert.True(HubNet.IsAdmin(admin));
            Assert.False(HubNet.IsAdmin(other));
            Assert.False(HubNet.IsAdmin(null));
            Assert.Same(other, HubNet.FindPeer(other.m_rpc));
            // An rpc that belongs to no listed peer gives null.
            Assert.Null(HubNet.FindPeer(new ZRpc(null)));
            Assert.Null(HubNet.ServerRpc());

            // This ZNet replaces the server as the instance, so its one peer is taken as the
            // connection to the server.
            var client = new ZNet(false);
            var toServer = new ZNetPeer(new ZSocket("server"));
            client.GetPeers().Add(toServer);
            Assert.True(HubNet.IsRemoteClient);
            Assert.Same(toServer.m_rpc, HubNet.ServerRpc());
            ZNet.instance = null;
        }
    }
}
