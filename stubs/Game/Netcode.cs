// Stand-in for the network layer (Unity.Netcode) inside one process: a host and its guests are
// NetworkManagers that share one spawn table; named messages and server RPCs are delivered at once
// to the receiving manager, with the sender's client id.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private static readonly List<NetworkManager> Running = new();
        private static ulong lastClientId;

        public static NetworkManager Singleton { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        internal static NetworkManager Server => Running.Find(manager => manager.IsServer);

        public void SetSingleton() => Singleton = this;

        public bool StartHost()
        {
            IsHost = IsServer = IsClient = true;
            SpawnManager = new NetworkSpawnManager();
            Connect(ServerClientId, this);
            SetSingleton();
            return true;
        }

        public bool StartClient()
        {
            var server = Server ?? throw new InvalidOperationException("No host is running.");
            IsClient = true;
            SpawnManager = server.SpawnManager;
            Connect(++lastClientId, server);
            return true;
        }

        public void Shutdown()
        {
            Running.Remove(this);
            IsHost = IsServer = IsClient = false;
            if (Singleton == this) Singleton = null;
        }

        internal static NetworkManager Find(ulong clientId, NetworkManager except)
            => Running.Find(manager => manager != except && manager.LocalClientId == clientId);

        private void Connect(ulong clientId, NetworkManager server)
        {
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            server.ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };
            Running.Add(this);
        }
    }

    public sealed class NetworkClient
    {
        public ulong ClientId;
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong lastObjectId;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Spawn works from any manager that is Singleton and ignores destroyWithScene, unlike
        /// Netcode for GameObjects, which throws unless it runs on a listening server.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            NetworkObjectId = ++lastObjectId;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        /// <summary>
        /// Ownership changes with no checks, unlike Netcode for GameObjects, which throws when it
        /// is not the server or the object is not spawned.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkObject != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Delivers a server RPC: the call runs with the host as the current manager.</summary>
        protected static void RunOnServer(Action call)
        {
            var local = NetworkManager.Singleton;
            NetworkManager.Server.SetSingleton();
            try { call(); }
            finally { local.SetSingleton(); }
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream)
        {
            var target = NetworkManager.Find(clientId, owner);
            if (target != null && target.CustomMessagingManager.handlers.TryGetValue(messageName, out var handler))
                handler(owner.LocalClientId, new FastBufferReader(messageStream.ToArray()));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream bytes;
        private readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator)
        {
            capacity = size;
            bytes = new MemoryStream(size);
        }

        public void WriteBytesSafe(byte[] value)
        {
            if (bytes.Length + value.Length > capacity) throw new OverflowException("Writing past the end of the buffer");
            bytes.Write(value, 0, value.Length);
        }

        public byte[] ToArray() => bytes.ToArray();

        public void Dispose() => bytes.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] bytes;

        internal FastBufferReader(byte[] bytes) => this.bytes = bytes;

        public int Length => bytes.Length;

        public byte[] ToArray() => (byte[])bytes.Clone();
    }
}
