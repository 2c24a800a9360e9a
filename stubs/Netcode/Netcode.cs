// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which is not available here.
// Network managers in one process - each game in its own load context - reach each other by client
// id: a named message sent by one is queued with its bytes and, on the receiver's next frame, handed
// to the handler that the receiving manager registered under that name. The host's spawn and despawn
// of a copy of a registered network prefab go to each joined client the same way.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
        public bool IsOwner => NetworkObject != null && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        internal const string SpawnMessage = "Netcode.Spawn", DespawnMessage = "Netcode.Despawn";
        /// <summary>This game's network prefabs by name; a copy made from one keeps that name in PrefabName.</summary>
        internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        internal string PrefabName;
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }

        /// <summary>On the host, a copy of a network prefab is spawned on each joined client too.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            Register(nextId++);
            using var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(NetworkObjectId);
            w.WriteValueSafe(PrefabName);
            w.WriteValueSafe(transform.position);
            w.WriteValueSafe(transform.rotation);
            ToClients(SpawnMessage, w);
        }

        void Register(ulong id)
        {
            NetworkObjectId = id;
            IsSpawned = true;
            NetworkSpawnManager.Spawned[id] = this;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkSpawnManager.Spawned.Remove(NetworkObjectId);
            using var w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp);
            w.WriteValueSafe(NetworkObjectId);
            ToClients(DespawnMessage, w);
            if (destroy) Destroy(gameObject);
        }

        /// <summary>Sent from the host only, and only for a copy of a network prefab.</summary>
        void ToClients(string name, FastBufferWriter w)
        {
            var manager = NetworkManager.Singleton;
            if (PrefabName == null || manager == null || !manager.IsServer) return;
            foreach (ulong id in manager.ConnectedClientsIds)
                if (id != manager.LocalClientId) manager.CustomMessagingManager.SendNamedMessage(name, id, w);
        }

        /// <summary>On a client: its own copy of the named prefab, at the host's pose, with the host's id.</summary>
        internal static void SpawnCopy(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out string name);
            r.ReadValueSafe(out Vector3 position);
            r.ReadValueSafe(out Quaternion rotation);
            if (!Prefabs.TryGetValue(name, out var prefab)) return;
            var copy = Instantiate(prefab);
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.SetActive(true);
            copy.GetComponent<NetworkObject>().Register(id);
        }

        internal static void DespawnCopy(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            if (NetworkSpawnManager.Spawned.TryGetValue(id, out var copy)) copy.Despawn();
        }
    }

    public class NetworkSpawnManager
    {
        internal static readonly Dictionary<ulong, NetworkObject> Spawned = new Dictionary<ulong, NetworkObject>();
        public Dictionary<ulong, NetworkObject> SpawnedObjects => Spawned;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0UL;

        /// <summary>
        /// The wire: each running manager's inbox by client id, kept process-wide (in AppContext) so
        /// a game loaded in another load context of this process - a client - is reached too.
        /// </summary>
        internal static Dictionary<ulong, Queue<(ulong sender, string name, byte[] data)>> Wire
        {
            get
            {
                if (AppContext.GetData("Unity.Netcode.Wire") is not Dictionary<ulong, Queue<(ulong, string, byte[])>> wire)
                    AppContext.SetData("Unity.Netcode.Wire", wire = new Dictionary<ulong, Queue<(ulong, string, byte[])>>());
                return wire;
            }
        }

        /// <summary>The manager of this game.</summary>
        public static NetworkManager Singleton { get; set; }

        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        /// <summary>The ids of the running managers; read on the server.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => new List<ulong>(Wire.Keys);

        public bool StartHost() => Begin(ServerClientId, true);

        public bool StartClient()
        {
            ulong id = 1;
            while (Wire.ContainsKey(id)) id++;
            return Begin(id, false);
        }

        bool Begin(ulong id, bool server)
        {
            if (IsListening || Wire.ContainsKey(id)) return false;
            LocalClientId = id;
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            if (!server)
            {
                CustomMessagingManager.RegisterNamedMessageHandler(NetworkObject.SpawnMessage, NetworkObject.SpawnCopy);
                CustomMessagingManager.RegisterNamedMessageHandler(NetworkObject.DespawnMessage, NetworkObject.DespawnCopy);
            }
            Wire[id] = new Queue<(ulong, string, byte[])>();
            if (Singleton == null) Singleton = this;
            return true;
        }

        /// <summary>Each frame the messages that came in are handed to their handlers, in order.</summary>
        private void Update()
        {
            if (!IsListening || !Wire.TryGetValue(LocalClientId, out var inbox)) return;
            while (inbox.Count > 0 && CustomMessagingManager != null)
            {
                var (sender, name, data) = inbox.Dequeue();
                CustomMessagingManager.Handle(sender, name, data);
            }
        }

        public void Shutdown()
        {
            if (!IsListening) return;
            Wire.Remove(LocalClientId);
            IsListening = false;
            CustomMessagingManager = null;
            if (Singleton == this) Singleton = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        /// <summary>Puts a copy of the written bytes in the receiver's inbox, with this side's id as sender.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (NetworkManager.Wire.TryGetValue(clientId, out var inbox))
                inbox.Enqueue((owner.LocalClientId, messageName, messageStream.ToArray()));
        }

        internal void Handle(ulong sender, string name, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    /// <summary>Growing byte buffer; copies of the struct share it, as the real one shares its handle.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class Buffer { public byte[] Data; public int Length; }
        readonly Buffer buffer;

        public FastBufferWriter(int size, Unity.Collections.Allocator allocator)
        {
            buffer = new Buffer { Data = new byte[Math.Max(size, 16)] };
        }

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (buffer.Length + bytes.Length > buffer.Data.Length)
                Array.Resize(ref buffer.Data, Math.Max(buffer.Data.Length * 2, buffer.Length + bytes.Length));
            bytes.CopyTo(buffer.Data.AsSpan(buffer.Length));
            buffer.Length += bytes.Length;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        /// <summary>A uint character count, then the characters (one byte each, or two).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            WriteValueSafe((uint)s.Length);
            if (oneByteChars) foreach (char c in s) WriteValueSafe((byte)c);
            else foreach (char c in s) WriteValueSafe(c);
        }

        public byte[] ToArray() => buffer.Data.AsSpan(0, buffer.Length).ToArray();

        public void Dispose() { }
    }

    /// <summary>Reads back what a FastBufferWriter wrote; copies of the struct share the read position.</summary>
    public struct FastBufferReader
    {
        sealed class Cursor { public byte[] Data; public int Position; }
        readonly Cursor cursor;

        public FastBufferReader(byte[] data) { cursor = new Cursor { Data = data }; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (cursor.Position + size > cursor.Data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(cursor.Data.AsSpan(cursor.Position, size));
            cursor.Position += size;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            var sb = new StringBuilder((int)Math.Min(length, 4096u));
            for (uint i = 0; i < length; i++)
            {
                if (oneByteChars) { ReadValueSafe(out byte b); sb.Append((char)b); }
                else { ReadValueSafe(out char c); sb.Append(c); }
            }
            s = sb.ToString();
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
