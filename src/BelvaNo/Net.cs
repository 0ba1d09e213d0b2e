/*
 * Tracks walkie power as a set of netIds that are off; a walkie not in the set is on. Init
 * registers the PowerMsg serializers and must run before any message is sent. Tick must be called
 * repeatedly: it polls whether the server and client are active, installs the handlers when either
 * becomes active, syncs ready connections, and resets state when both go inactive. A request
 * changes the local set first; the server checks it and rebroadcasts, and clients apply what
 * arrives.
 */
using System.Collections.Generic;
using Mirror;

namespace BelvaNo
{
    // Who has their walkie off. A holder asks the server; the server checks that the request comes from the walkie's
    // holder, then tells every client, and brings each newly ready connection up to date.
    internal static class Net
    {
        /// <summary>
        /// Storing only off entries lets a missing entry mean on.
        /// </summary>
        private static readonly HashSet<uint> off = new();
        /// <summary>
        /// Last seen active flags; a handler is installed only on a change to active.
        /// </summary>
        private static bool _server, _client;
        /// <summary>
        /// Connection ids that have already been sent the off set.
        /// </summary>
        private static readonly HashSet<int> synced = new();

        internal static bool IsOn(Megaphone w) => w != null && !off.Contains(w.netId);

        public static void Init()
        {
            Writer<PowerMsg>.write = (w, m) => { w.WriteUInt(m.Walkie); w.WriteBool(m.On); };
            Reader<PowerMsg>.read = r => new PowerMsg { Walkie = r.ReadUInt(), On = r.ReadBool() };
        }

        public static void Tick()
        {
            var s = NetworkServer.active;
            if (s != _server) { _server = s; if (s) NetworkServer.ReplaceHandler<PowerMsg>(OnRequest); }
            var c = NetworkClient.active;
            if (c != _client) { _client = c; if (c) NetworkClient.ReplaceHandler<PowerMsg>(m => Set(m.Walkie, m.On)); }
            // Leaving both roles forgets every off state, so the next session starts with all
            // walkies on.
            if (!_server && !_client) off.Clear();
            if (!_server) { synced.Clear(); return; }

            // Drops ids of closed connections, so a reused id gets synced again.
            synced.RemoveWhere(id => !NetworkServer.connections.ContainsKey(id));
            foreach (var conn in NetworkServer.connections.Values)
            {
                // Skips the host's own connection, connections not yet ready (retried on a later
                // Tick) and those already synced, for which Add returns false.
                if (conn is null || conn == NetworkServer.localConnection || !conn.isReady || !synced.Add(conn.connectionId)) continue;
                foreach (var netId in off) conn.Send(new PowerMsg { Walkie = netId, On = false }, Channels.Reliable);
            }
        }

        private static void Set(uint id, bool on)
        {
            if (on) off.Remove(id); else off.Add(id);
        }

        internal static void Request(Megaphone w, bool on)
        {
            Set(w.netId, on);
            // The local set changes first, so the prompt and the talk check follow the press at
            // once.
            if (NetworkClient.active) NetworkClient.Send(new PowerMsg { Walkie = w.netId, On = on });
        }

        private static void OnRequest(NetworkConnectionToClient conn, PowerMsg m)
        {
            if (!NetworkServer.spawned.TryGetValue(m.Walkie, out var ni) || ni == null) return;
            var w = ni.GetComponent<Megaphone>();
            var p = w != null && w.Holder != null ? w.Holder.GetComponentInParent<Player>() : null;
            // Rejects ids that aren't spawned or lack a Walkie component, and requests from any
            // connection other than that of the player holding the walkie.
            if (w == null || ni.GetComponent<Walkie>() == null || p == null || p.connectionToClient != conn) return;
            ServerSet(w, m.On);
        }

        internal static void ServerSet(Megaphone w, bool on)
        {
            Set(w.netId, on);
            NetworkServer.SendToAll(new PowerMsg { Walkie = w.netId, On = on });
        }
    }
}
