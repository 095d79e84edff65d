// Stand-in for the game's own classes (global namespace, as in the game): only the members that
// ModHub calls, plus the switches that let a host open the game's screens. The four methods that
// ModHub patches do what the game does with them, so each patch has something to stop.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Menu.IsVisible();
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate() => UpdateMouseCapture();

    // While playing, the game holds the cursor locked and hidden; an open game menu frees it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool menu = Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen();
        Cursor.lockState = menu ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = menu;
    }
}

/// <summary>The pause menu: Esc opens and closes it.</summary>
public class Menu : MonoBehaviour
{
    public static bool Visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) Visible = !Visible;
    }

    public static bool IsVisible() => Visible;
}

public class Chat
{
    public static Chat instance;
    public bool Focused;
    public bool HasFocus() => Focused;
}

public static class Console
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class TextInput
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class InventoryGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class StoreGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Minimap
{
    public static bool Visible;
    public static bool IsOpen() => Visible;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Sprite GetIcon() => m_shared.m_icons[0];
    }

    public class SharedData
    {
        public Sprite[] m_icons;
    }
}

public interface ISocket
{
    string GetHostName();
}

/// <summary>A connection to one host, known by its host name (the id the admin list holds).</summary>
public class ZSocket : ISocket
{
    private readonly string _hostName;
    public ZSocket(string hostName) { _hostName = hostName; }
    public string GetHostName() => _hostName;
}

public class ZRpc
{
    public ZRpc(ISocket socket) { }
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}

public class ZNet
{
    public static ZNet instance;

    private readonly bool _isServer;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();

    /// <summary>A server reads its admin list: one id a line, blank lines and // comments skipped.</summary>
    public ZNet(bool isServer, string adminListPath = null)
    {
        instance = this;
        _isServer = isServer;
        if (!isServer || adminListPath == null || !File.Exists(adminListPath)) return;
        foreach (string line in File.ReadAllLines(adminListPath))
            if (line.Trim().Length > 0 && !line.Trim().StartsWith("//")) m_adminList.Add(line.Trim());
    }

    public bool IsServer() => _isServer;
    public List<ZNetPeer> GetPeers() => _peers;

    private bool ListContainsId(List<string> list, string id) => list.Contains(id);
}
