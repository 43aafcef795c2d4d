// Stand-in for Unity Netcode for GameObjects (+ UTP transport, Unity.Collections): plain state for the plug-in's code; not the real package.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport { }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { ReliableSequenced = 2, ReliableFragmentedSequenced = 4 }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        // Stand-in: settable so a test can list prefabs.
        public IReadOnlyList<NetworkPrefab> Prefabs { get; set; } = new List<NetworkPrefab>();
    }

    public class NetworkConfig
    {
        public byte[] ConnectionData = new byte[0];
        public NetworkTransport NetworkTransport;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public struct NetworkContext
    {
        public ulong SenderId;
    }

    public struct ServerRpcMessage
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Deserialize(ref NetworkContext context) => true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Handle(ref NetworkContext context) { }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public struct ConnectionApprovalRequest
        {
            public ulong ClientNetworkId;
            public byte[] Payload;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public string Reason;
            public bool Pending;
        }

        // Stand-in: all state below is settable so the example or a test can set it up.
        public static NetworkManager Singleton { get; set; }
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public bool IsClient { get; set; }
        public bool IsListening { get; set; }
        public bool IsConnectedClient { get; set; }
        public bool ShutdownInProgress { get; set; }
        public ulong LocalClientId { get; set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public readonly Dictionary<ulong, NetworkClient> Clients = new Dictionary<ulong, NetworkClient>();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => Clients;

        private CustomMessagingManager _messaging;
        public CustomMessagingManager CustomMessagingManager => _messaging ??= new CustomMessagingManager(this);

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool StartHost()
        {
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            Clients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            return true;
        }

        // Stand-in: connecting never completes by itself; a test sets IsConnectedClient.
        public bool StartClient()
        {
            IsClient = IsListening = true;
            return true;
        }

        /// <summary>
        /// Everything is reset at once and ShutdownInProgress ends false, whereas real Netcode
        /// finishes shutting down over later updates.
        /// </summary>
        public void Shutdown()
        {
            IsServer = IsHost = IsClient = IsListening = IsConnectedClient = ShutdownInProgress = false;
            Clients.Clear();
            SpawnManager.SpawnedObjects.Clear();
            _messaging = null;
        }
    }

    // Named messages are delivered within this process to the handler registered under the name.
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>
        /// The target client and delivery mode are ignored. The message goes only to a handler
        /// registered in this same process, and that handler receives the local client id as the
        /// sender. A name with no handler is dropped.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (_handlers.TryGetValue(messageName, out var handler))
                handler(_owner.LocalClientId, new FastBufferReader(messageStream.ToArray()));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        // Held by reference: a `using` variable is read-only, so struct fields could not change.
        private readonly List<byte> _bytes;

        /// <summary>
        /// The size only sets the list's starting capacity and is never enforced, whereas the real
        /// writer's Safe writes throw when they would go past its capacity.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { _bytes = new List<byte>(Math.Max(size, 0)); }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            for (int i = 0; i < size; i++) _bytes.Add(value[offset + i]);
        }

        public void WriteValueSafe(in byte value) => _bytes.Add(value);

        internal byte[] ToArray() => _bytes?.ToArray() ?? new byte[0];

        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly byte[] _data;
        private readonly int[] _position;

        internal FastBufferReader(byte[] data) { _data = data; _position = new int[1]; }

        public int Length => _data?.Length ?? 0;
        public int Position => _position?[0] ?? 0;

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (size > Length - Position) throw new OverflowException("Reading past the end of the buffer");
            if (value == null) value = new byte[offset + size];
            Array.Copy(_data, Position, value, offset, size);
            _position[0] += size;
        }

        public void ReadValueSafe(out byte value)
        {
            if (Position >= Length) throw new OverflowException("Reading past the end of the buffer");
            value = _data[_position[0]++];
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        internal enum __RpcExecStage { None, Execute }

        internal __RpcExecStage __rpc_exec_stage;

        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId { get { var no = NetworkObject; return no != null ? no.NetworkObjectId : 0; } }
        public bool IsServer { get { var nm = NetworkManager; return nm != null && nm.IsServer; } }
        public bool IsOwner { get { var no = NetworkObject; return no != null && no.IsOwner; } }
        public bool IsOwnedByServer { get { var no = NetworkObject; return no != null && no.OwnerClientId == NetworkManager.ServerClientId; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void __endSendServerRpc() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        private static ulong _nextId = 1;

        // Stand-in: settable so a test can give an object an id or an owner.
        public ulong NetworkObjectId { get; set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }

        public bool IsOwner
        {
            get { var nm = NetworkManager.Singleton; return nm != null && OwnerClientId == nm.LocalClientId; }
        }

        /// <summary>
        /// There is no server check here, and an object spawns even with no NetworkManager, whereas
        /// real Netcode lets only the server spawn.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (NetworkObjectId == 0) NetworkObjectId = _nextId++;
            IsSpawned = true;
            var nm = NetworkManager.Singleton;
            if (nm != null) nm.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void Despawn()
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && !nm.IsServer) throw new InvalidOperationException("Only the server can despawn objects");
            IsSpawned = false;
            if (nm != null) nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            Destroy(gameObject);
        }

        internal static NetworkObject FindById(ulong id)
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawned) && spawned != null && spawned.IsSpawned) return spawned;
            foreach (var no in FindObjectsOfType<NetworkObject>())
                if (no != null && no.IsSpawned && no.NetworkObjectId == id) return no;
            return null;
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        /// <summary>
        /// There is no check that the object is spawned, unlike real Netcode, which refuses to make
        /// a reference from an unspawned object.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }

        /// <summary>
        /// Through FindById this falls back to scanning every NetworkObject in the scene, whereas
        /// the real lookup goes only through SpawnManager.SpawnedObjects.
        /// </summary>
        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = NetworkObject.FindById(NetworkObjectId);
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }

    /// <summary>
    /// This is a plain property with no syncing and no change event.
    /// </summary>
    public class NetworkVariable<T>
    {
        public virtual T Value { get; set; }
    }
}
