/*
 * Answers connection questions against the ZNet singleton: whether this instance is the server or
 * a remote client, which peer's RPC reaches the server, which peer owns a given RPC, and whether a
 * peer's host name is on the server admin list. The admin check reaches the private m_adminList
 * field and ListContainsId method through reflection, caching both in static fields on first use.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ModHub
{
    /// <summary>Connection and admin-check helpers (server admin list via reflection).</summary>
    public static class HubNet
    {
        /// <summary>
        /// Shared by both failure paths of IsAdmin, so across all calls only the first failure is
        /// logged; later failures return false silently.
        /// </summary>
        private static bool _warned;
        private static MethodInfo _listContainsId;
        private static FieldInfo _adminListField;

        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>RPC interface of the server, or null if not connected to a remote server.</summary>
        public static ZRpc ServerRpc()
        {
            // Only a client has a server to talk to; on a client the first peer that carries an
            // RPC is taken as the server connection.
            if (!IsRemoteClient) return null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_rpc != null) return peer.m_rpc;
            return null;
        }

        public static ZNetPeer FindPeer(ZRpc rpc)
        {
            if (ZNet.instance == null || rpc == null) return null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer != null && peer.m_rpc == rpc) return peer;
            return null;
        }

        /// <summary>True if the peer's socket is on the server admin list (adminlist.txt).</summary>
        public static bool IsAdmin(ZNetPeer peer)
        {
            if (peer == null || peer.m_socket == null || ZNet.instance == null) return false;
            try
            {
                string host = peer.m_socket.GetHostName();
                // Looked up once and cached; a lookup that returns null is retried on every later
                // call.
                if (_adminListField == null) _adminListField = AccessTools.Field(typeof(ZNet), "m_adminList");
                if (_listContainsId == null) _listContainsId = AccessTools.Method(typeof(ZNet), "ListContainsId");
                object list = _adminListField?.GetValue(ZNet.instance);
                // Falling past this block means the field, method, list or host name was null,
                // which leads to the one-time "not available" log and a false result.
                if (list != null && _listContainsId != null && host != null)
                    return (bool)_listContainsId.Invoke(ZNet.instance, new object[] { list, host });
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; ModHubPlugin.LogError("Admin check failed: " + e.Message); }
                return false;
            }
            if (!_warned) { _warned = true; ModHubPlugin.LogError("Admin check is not available on this game version."); }
            return false;
        }
    }
}
