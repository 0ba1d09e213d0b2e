// Stand-in for Mirror: one host process, a server with its host client beside it, and remote connections whose bytes
// the host hands in and reads out. Every message goes through its Writer and Reader as bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    public static class Channels
    {
        public const int Reliable = 0;
    }

    public static class Writer<T> { public static Action<NetworkWriter, T> write; }

    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public class NetworkWriter
    {
        readonly List<byte> bytes = new();
        public void WriteUInt(uint value) { for (var i = 0; i < 32; i += 8) bytes.Add((byte)(value >> i)); }
        public void WriteBool(bool value) => bytes.Add((byte)(value ? 1 : 0));
        public byte[] ToArray() => bytes.ToArray();
    }

    public class NetworkReader
    {
        readonly byte[] bytes;
        int _at;
        public NetworkReader(byte[] bytes) => this.bytes = bytes;

        public uint ReadUInt()
        {
            uint v = 0;
            for (var i = 0; i < 32; i += 8) v |= (uint)bytes[_at++] << i;
            return v;
        }

        public bool ReadBool() => bytes[_at++] != 0;
    }

    // A message on the wire: the id made from its type's name, then what its Writer writes.
    public static class MessagePacking
    {
        public static uint Id<T>() => typeof(T).FullName.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);

        public static byte[] Pack<T>(T message)
        {
            var w = new NetworkWriter();
            w.WriteUInt(Id<T>());
            Writer<T>.write(w, message);
            return w.ToArray();
        }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        uint _assetId;
        public uint assetId { get => _assetId; internal set => _assetId = value; }
        public uint netId { get; internal set; }
        // The connection of the client that owns this object.
        public NetworkConnectionToClient owner { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;
        public NetworkConnectionToClient connectionToClient => netIdentity.owner;
        // The host client owns what the local connection owns.
        public bool isOwned => NetworkClient.active && connectionToClient != null && connectionToClient == NetworkServer.localConnection;
    }

    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public bool isReady;
        // Host side: the bytes sent to this remote connection.
        public readonly List<byte[]> sent = new();

        public NetworkConnectionToClient(int networkConnectionId) => connectionId = networkConnectionId;

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            var bytes = MessagePacking.Pack(message);
            if (this == NetworkServer.localConnection) NetworkClient.Handle(bytes);
            else sent.Add(bytes);
        }
    }

    public static class NetworkServer
    {
        static readonly Dictionary<uint, Action<NetworkConnectionToClient, NetworkReader>> handlers = new();
        static uint _nextNetId = 1;
        static int _nextConnectionId = 1;

        public static bool active { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage => handlers[MessagePacking.Id<T>()] = (conn, r) => handler(conn, Reader<T>.read(r));

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false)
            where T : struct, NetworkMessage
        {
            foreach (var conn in connections.Values.ToList())
                if (!sendToReadyOnly || conn.isReady) conn.Send(message, channelId);
        }

        // Spawns the scene's networked objects that aren't spawned yet.
        public static void SpawnObjects()
        {
            foreach (var ni in Resources.FindObjectsOfTypeAll<NetworkIdentity>())
                if (ni.netId == 0 && ni.gameObject.activeInHierarchy) Spawn(ni.gameObject);
        }

        // Host side: starting and stopping, remote clients connecting, spawning, and bytes from a remote client.
        public static void Listen()
        {
            active = true;
            connections[0] = localConnection = new NetworkConnectionToClient(0) { isReady = true };
            SpawnObjects();
        }

        public static void Shutdown()
        {
            active = false;
            connections.Clear();
            spawned.Clear();
            localConnection = null;
        }

        public static NetworkConnectionToClient Connect()
        {
            var conn = new NetworkConnectionToClient(_nextConnectionId++);
            return connections[conn.connectionId] = conn;
        }

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            var ni = obj.GetComponent<NetworkIdentity>();
            ni.netId = _nextNetId++;
            ni.owner = ownerConnection;
            spawned[ni.netId] = ni;
        }

        public static void Receive(NetworkConnectionToClient from, byte[] bytes)
        {
            var r = new NetworkReader(bytes);
            if (handlers.TryGetValue(r.ReadUInt(), out var handler)) handler(from, r);
        }
    }

    public static class NetworkClient
    {
        static readonly Dictionary<uint, Action<NetworkReader>> handlers = new();
        static readonly Dictionary<uint, GameObject> prefabs = new();
        public static bool active { get; private set; }

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage => handlers[MessagePacking.Id<T>()] = r => handler(Reader<T>.read(r));

        // The host client's messages reach the server through the local connection.
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage =>
            NetworkServer.Receive(NetworkServer.localConnection, MessagePacking.Pack(message));

        public static void RegisterPrefab(GameObject prefab, uint newAssetId)
        {
            var ni = prefab.GetComponent<NetworkIdentity>();
            if (ni == null || ni.assetId != 0 && ni.assetId != newAssetId)
            {
                Debug.LogError($"Could not register '{prefab.name}' to {newAssetId}: it has no identity, or another asset id");
                return;
            }
            ni.assetId = newAssetId;
            prefabs[newAssetId] = prefab;
        }

        public static GameObject Prefab(uint assetId) => prefabs.GetValueOrDefault(assetId);

        // The host client spawns nothing from the scene here, so there is nothing to prepare; the plug-in hooks it.
        public static void PrepareToSpawnSceneObjects() { }

        internal static void Handle(byte[] bytes)
        {
            var r = new NetworkReader(bytes);
            if (handlers.TryGetValue(r.ReadUInt(), out var handler)) handler(r);
        }

        // Host side: the host client starts beside the server, and stops.
        public static void ConnectHost()
        {
            active = true;
            PrepareToSpawnSceneObjects();
        }

        public static void Disconnect() => active = false;
    }
}
