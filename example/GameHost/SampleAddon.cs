using BepInEx;
using ModHub;
using UnityEngine;

namespace GameHost
{
    /// <summary>
    /// A short add-on loaded beside ModHub: one tile opens its own window drawn with HubUI, one
    /// shows an item icon from ObjectDB.
    /// </summary>
    [BepInPlugin("example.sample", "Sample", "1.0.0")]
    public class SampleAddon : BaseUnityPlugin
    {
        private const string BlockOwner = "example.sample";

        private bool _open;
        private string _name = "Ragnar";
        private bool _pvp;
        private float _count = 3f;

        private void Awake()
        {
            // Close and isOpen let the hub key close this window.
            ModHubAPI.Register("sample.window", "Sample", () => SetOpen(true), description: "Opens the sample add-on's window",
                close: () => SetOpen(false), isOpen: () => _open);
            ModHubAPI.Register("sample.wood", "Wood", () => Logger.LogInfo("Wood tile opened"), itemIcon: "Wood",
                description: "A tile with the icon of an ObjectDB item");
        }

        private void SetOpen(bool open)
        {
            _open = open;
            // Game input stays blocked under this add-on's own owner while its window is open.
            ModHubAPI.SetInputBlock(BlockOwner, open);
        }

        private void OnGUI()
        {
            if (!_open) return;
            Vector2 screen = HubUI.BeginScaled();
            try
            {
                Rect win = HubUI.Centered(screen, 460f, 320f);
                HubUI.Window(win, "Sample");
                if (HubUI.CloseButton(win)) SetOpen(false);
                HubUI.Label(new Rect(win.x + 40f, win.y + 90f, 160f, 34f), "Name");
                _name = HubUI.TextField(new Rect(win.x + 200f, win.y + 90f, 220f, 34f), _name);
                _pvp = HubUI.Toggle(new Rect(win.x + 40f, win.y + 140f, 380f, 34f), _pvp, "PvP");
                _count = HubUI.Stepper(new Rect(win.x + 40f, win.y + 190f, 380f, 34f), "Count", _count, 1f, 0f, 10f, "0");
            }
            finally
            {
                HubUI.EndScaled();
            }
        }
    }
}
