// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator. One
// peer runs per process, as host or as client. Nothing goes over a wire: the messaging manager
// records what it sends, and the code that plays a remote peer hands messages to its handlers.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        Persistent = 4
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery
    {
        UnreliableSequenced = 1,
        ReliableSequenced = 3
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly List<ulong> connectedClients = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        // The stand-in lets the code that plays a client choose its id before StartClient.
        public ulong LocalClientId { get; set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds
        {
            get { return connectedClients; }
        }

        private void Awake()
        {
            Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>
        /// Calling this again while listening starts over here, whereas Netcode refuses to start a
        /// manager that is already running.
        /// </summary>
        public bool StartHost()
        {
            LocalClientId = ServerClientId;
            IsServer = true;
            return Listen();
        }

        public bool StartClient()
        {
            IsServer = false;
            return Listen();
        }

        private bool Listen()
        {
            IsClient = true;
            IsListening = true;
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager();
            connectedClients.Clear();
            connectedClients.Add(LocalClientId);
            return true;
        }

        // Stand-in: a remote client has joined this host.
        public void ConnectClient(ulong clientId)
        {
            connectedClients.Add(clientId);
        }

        public void Shutdown()
        {
            if (SpawnManager != null)
            {
                foreach (NetworkObject obj in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values)) obj.IsSpawned = false;
            }
            IsListening = IsServer = IsClient = false;
            SpawnManager = null;
            CustomMessagingManager = null;
            connectedClients.Clear();
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong nextId = 1;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; internal set; }

        // Ids are handed out in spawn order, so peers that spawn the same objects in the same
        // order agree on them. The stand-in lets a client spawn its own copies too.
        public void SpawnWithOwnership(ulong clientId)
        {
            NetworkSpawnManager spawner = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = spawner.nextId++;
            OwnerClientId = clientId;
            IsSpawned = true;
            spawner.SpawnedObjects[NetworkObjectId] = this;
        }

        private void OnDestroy()
        {
            if (IsSpawned) NetworkManager.Singleton?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get { return GetComponent<NetworkObject>(); }
        }

        public bool IsOwner
        {
            get { return NetworkObject != null && NetworkObject.IsSpawned && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId; }
        }

        public bool IsServer
        {
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; }
        }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    // Stand-in: one named message as it was sent.
    public sealed record SentNamedMessage(string Name, ulong ClientId, byte[] Payload, NetworkDelivery Delivery);

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        // Stand-in: what this peer sent, in order.
        public List<SentNamedMessage> Sent { get; } = new List<SentNamedMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            handlers.Remove(name);
        }

        /// <summary>
        /// Nothing goes out here, since the written bytes are only recorded in Sent, whereas
        /// Netcode hands them to its transport for the target client.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Sent.Add(new SentNamedMessage(messageName, clientId, messageStream.ToArray(), networkDelivery));
        }

        // Stand-in: a message from another peer arrives; false when no handler has its name.
        public bool Deliver(string messageName, ulong senderClientId, byte[] payload)
        {
            if (!handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return false;
            using (var reader = new FastBufferReader(payload, Allocator.Temp))
            {
                handler(senderClientId, reader);
            }
            return true;
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new byte[size];
            this.maxSize = Math.Max(size, maxSize);
        }

        public int Length { get; private set; }

        public byte[] ToArray()
        {
            return buffer.AsSpan(0, Length).ToArray();
        }

        public void WriteValueSafe(in byte value) { Reserve(1)[0] = value; }
        public void WriteValueSafe(in uint value) { BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value); }
        public void WriteValueSafe(in ulong value) { BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), value); }
        public void WriteValueSafe(in float value) { BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value); }

        public void WriteValueSafe(in Vector3 value)
        {
            WriteValueSafe(value.x);
            WriteValueSafe(value.y);
            WriteValueSafe(value.z);
        }

        private Span<byte> Reserve(int count)
        {
            if (Length + count > maxSize) throw new OverflowException("Writing past the end of the buffer");
            if (Length + count > buffer.Length) Array.Resize(ref buffer, Math.Min(maxSize, Math.Max(Length + count, buffer.Length * 2)));
            Span<byte> span = buffer.AsSpan(Length, count);
            Length += count;
            return span;
        }

        public void Dispose()
        {
            buffer = Array.Empty<byte>();
            Length = 0;
        }
    }

    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;
        private readonly int end;

        /// <summary>
        /// The allocator argument is ignored and the reader reads straight from the caller's array,
        /// whereas Netcode copies the array into its own buffer.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            this.buffer = buffer;
            Position = offset;
            end = length < 0 ? buffer.Length : offset + length;
        }

        public int Position { get; private set; }

        public void ReadValueSafe(out byte value) { value = Take(1)[0]; }
        public void ReadValueSafe(out uint value) { value = BinaryPrimitives.ReadUInt32LittleEndian(Take(4)); }
        public void ReadValueSafe(out ulong value) { value = BinaryPrimitives.ReadUInt64LittleEndian(Take(8)); }
        public void ReadValueSafe(out float value) { value = BinaryPrimitives.ReadSingleLittleEndian(Take(4)); }

        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (Position + count > end) throw new OverflowException("Reading past the end of the buffer");
            ReadOnlySpan<byte> span = buffer.AsSpan(Position, count);
            Position += count;
            return span;
        }

        /// <summary>
        /// Empty here, so the reader can still be read after Dispose; Netcode's reader releases its
        /// internal buffer.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
