// Stands in for Unity Netcode for GameObjects (manager, spawned objects, named messages, buffers, transport settings).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using HostStandIn;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Netcode;

public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

public sealed class NetworkClient
{
    public ulong ClientId { get; internal set; }
}

public sealed class NetworkSpawnManager
{
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    internal ulong nextId;
}

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    internal readonly Dictionary<ulong, NetworkClient> clients = new();
    public static NetworkManager Singleton { get; private set; } = null!;
    public bool IsServer { get; private set; }
    public bool IsClient { get; private set; }
    public bool IsHost => IsServer && IsClient;
    public bool IsListening { get; private set; }
    public ulong LocalClientId { get; internal set; }
    public CustomMessagingManager CustomMessagingManager { get; private set; } = null!;
    public NetworkSpawnManager SpawnManager { get; private set; } = null!;
    public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => clients;
    public IReadOnlyList<ulong> ConnectedClientsIds => clients.Keys.ToList();
    public event Action<ulong>? OnClientConnectedCallback;
    public event Action<ulong>? OnClientDisconnectCallback;

    void Awake() { if (Singleton == null) Singleton = this; }
    void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null!; }

    /// <summary>Starts as server and local client (id 0); objects placed in the loaded scenes are spawned.</summary>
    public bool StartHost()
    {
        if (IsListening || !Link(TcpLink.Listen)) return false;
        Begin(true, ServerClientId);
        ClientConnected(ServerClientId);
        SpawnSceneObjects();
        return true;
    }

    /// <summary>Joins the host at the transport's address and port through Net.Link; false when no host answers.</summary>
    public bool StartClient()
    {
        if (IsListening || !Link(TcpLink.Connect) || Net.Link == null) return false;
        Begin(false, Net.Link.LocalClientId);
        clients[LocalClientId] = new NetworkClient { ClientId = LocalClientId };
        OnClientConnectedCallback?.Invoke(LocalClientId);
        return true;
    }

    /// <summary>Opens the link through this object's transport (none: the host delivers to itself alone).</summary>
    bool Link(Func<UnityTransport, TcpLink> open)
    {
        var transport = GetComponent<UnityTransport>();
        if (transport == null || Net.Link != null) return true;
        try { Net.Link = open(transport); return true; }
        catch (Exception e) { Debug.LogError("Transport failure: " + e.Message); return false; }
    }

    void Begin(bool server, ulong localId)
    {
        IsServer = server; IsClient = true; IsListening = true; LocalClientId = localId;
        CustomMessagingManager = new CustomMessagingManager(this);
        SpawnManager = new NetworkSpawnManager();
        CustomMessagingManager.RegisterNamedMessageHandler(SpawnMessage, ReceiveSpawn);
        CustomMessagingManager.RegisterNamedMessageHandler(DespawnMessage, ReceiveDespawn);
        CustomMessagingManager.RegisterNamedMessageHandler(MoveMessage, ReceiveMoves);
    }

    /// <summary>
    /// discardMessageQueue is ignored. In Netcode, true discards queued incoming and outgoing
    /// messages instead of handling and sending them before the shutdown.
    /// </summary>
    public void Shutdown(bool discardMessageQueue = false)
    {
        if (!IsListening) return;
        foreach (var o in SpawnManager.SpawnedObjects.Values.ToArray()) if (Alive(o)) o.Unspawn();
        SpawnManager.SpawnedObjects.Clear();
        clients.Clear();
        Net.Link?.Dispose(); Net.Link = null;
        IsServer = IsClient = IsListening = false;
        CustomMessagingManager = null!;
    }

    /// <summary>Registers a remote client as connected (server side); used by the link.</summary>
    public void ClientConnected(ulong clientId)
    {
        clients[clientId] = new NetworkClient { ClientId = clientId };
        if (IsServer && clientId != LocalClientId) foreach (var o in SpawnManager.SpawnedObjects.Values.ToArray()) SendSpawn(o, clientId);
        OnClientConnectedCallback?.Invoke(clientId);
    }
    public void ClientDisconnected(ulong clientId)
    {
        if (clients.Remove(clientId)) OnClientDisconnectCallback?.Invoke(clientId);
    }

    internal void SpawnSceneObjects()
    {
        if (!IsServer) return;
        foreach (var o in FindObjectsOfType<NetworkObject>()) if (!o.IsSpawned) o.SpawnInternal(ServerClientId);
    }

    // Replication: the server tells its clients each object it spawns (and, to a client that connects, those already
    // spawned) and despawns; every tenth of a second each side sends the places of the spawned objects it owns (the
    // server: all but the receiver's) that moved.
    internal const string SpawnMessage = "NetworkObject.Spawn", DespawnMessage = "NetworkObject.Despawn", MoveMessage = "NetworkObject.Move";
    float _nextMove;

    /// <summary>The remote clients on the server; the server on a client.</summary>
    internal ulong[] Others => IsServer ? clients.Keys.Where(id => id != LocalClientId).ToArray() : new[] { ServerClientId };

    internal void Send(string name, ulong target, Action<FastBufferWriter> write)
    {
        using var writer = new FastBufferWriter(64, Allocator.Temp, 1 << 20);
        write(writer);
        CustomMessagingManager.SendNamedMessage(name, target, writer);
    }

    /// <summary>An object's id, owner, prefab and parent (or, built in the scene, its own place in it) and transform.</summary>
    internal void SendSpawn(NetworkObject o, ulong client) => Send(SpawnMessage, client, w =>
    {
        var t = o.transform;
        w.WriteValueSafe(o.NetworkObjectId); w.WriteValueSafe(o.OwnerClientId); w.WriteValueSafe(o.PrefabName);
        w.WriteValueSafe(PathOf(o.PrefabName.Length > 0 ? t.parent : t)); w.WriteValueSafe(t.position); w.WriteValueSafe(t.rotation);
    });

    /// <summary>The root's name, then each child's index under its parent.</summary>
    static string PathOf(Transform? t) => t == null ? "" : t.parent == null ? t.name : PathOf(t.parent) + "/" + t.parent.children.IndexOf(t);

    static Transform? Find(string path)
    {
        var parts = path.Split('/');
        var t = FindObjectsOfType<Transform>(true).FirstOrDefault(r => r.parent == null && r.name == parts[0]);
        foreach (var index in parts.Skip(1).Select(int.Parse)) t = t != null && index < t.children.Count ? t.children[index] : null;
        return t;
    }

    /// <summary>A client makes its copy: a new instance of the prefab, or the object it built itself at that place in the scene.</summary>
    void ReceiveSpawn(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong owner); r.ReadValueSafe(out string prefab); r.ReadValueSafe(out string path);
        r.ReadValueSafe(out Vector3 at); r.ReadValueSafe(out Quaternion turn);
        if (IsServer || SpawnManager.SpawnedObjects.ContainsKey(id)) return;
        // Prefabs are matched by asset name and scene objects by their place in the hierarchy.
        // Netcode matches registered network prefabs and in-scene objects by their
        // GlobalObjectIdHash, so renaming an asset or reordering siblings breaks the match here
        // only.
        var asset = prefab.Length == 0 ? null : Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.asset && g.name == prefab);
        var o = prefab.Length == 0 ? Find(path)?.GetComponent<NetworkObject>()
            : asset != null ? Instantiate(asset, at, turn, path.Length > 0 ? Find(path) : null).GetComponent<NetworkObject>() : null;
        if (o == null || o.IsSpawned) { Debug.LogError($"No object to spawn for network id {id} ({prefab} {path})"); return; }
        o.transform.SetPositionAndRotation(at, turn);
        o.Register(id, owner);
    }

    void ReceiveDespawn(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out ulong id); r.ReadValueSafe(out bool destroy);
        if (IsServer || !SpawnManager.SpawnedObjects.TryGetValue(id, out var o)) return;
        o.Unspawn();
        if (destroy && Alive(o)) Destroy(o.gameObject);
    }

    void Update()
    {
        if (!IsListening || Net.Link == null || Time.unscaledTime < _nextMove || Others is not { Length: > 0 } others) return;
        _nextMove = Time.unscaledTime + 0.1f;
        // Netcode itself syncs no transform after spawning; that takes a NetworkTransform. Here
        // every spawned object that moved is sent: all of them from the server, only its own from
        // a client, and each receiver is skipped for objects it owns.
        var moved = SpawnManager.SpawnedObjects.Values.Where(o => Alive(o) && (IsServer || o.OwnerClientId == LocalClientId) && o.Moved()).ToList();
        foreach (var client in moved.Count > 0 ? others : Array.Empty<ulong>())
            Send(MoveMessage, client, w =>
            {
                var sent = moved.Where(o => o.OwnerClientId != client).ToList();
                w.WriteValueSafe(sent.Count);
                foreach (var o in sent) { w.WriteValueSafe(o.NetworkObjectId); w.WriteValueSafe(o.transform.position); w.WriteValueSafe(o.transform.rotation); }
            });
    }

    /// <summary>Places from the objects' owners (the server takes a client's own objects only).</summary>
    void ReceiveMoves(ulong sender, FastBufferReader r)
    {
        r.ReadValueSafe(out int count);
        for (var index = 0; index < count; index++)
        {
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 at); r.ReadValueSafe(out Quaternion turn);
            if (SpawnManager.SpawnedObjects.TryGetValue(id, out var o) && Alive(o) && o.OwnerClientId != LocalClientId && (!IsServer || o.OwnerClientId == sender))
                o.transform.SetPositionAndRotation(at, turn);
        }
    }
}

public sealed class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; internal set; }
    public bool IsSpawned { get; internal set; }
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
    /// <summary>The prefab asset this object was instantiated from; empty for objects built in the scene.</summary>
    internal string PrefabName = "";
    Vector3 _sentAt;
    Quaternion _sentTurn;

    /// <summary>
    /// destroyWithScene is ignored here; in Netcode it decides whether the object is destroyed when
    /// its scene unloads.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId);

    /// <summary>
    /// As with Spawn, destroyWithScene is ignored and only the owner id is used.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn(bool destroy = true)
    {
        // Only the spawned state is checked, unlike Netcode, which refuses a despawn on a client.
        // Here a client can despawn and destroy its own copy, and since Unspawn messages only from
        // the server, nobody else is told.
        if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
        Unspawn(destroy);
        if (destroy) Destroy(gameObject);
    }

    /// <summary>
    /// Only sets the owner locally, with no server-only check, no message to other peers and no
    /// ownership callbacks. Netcode restricts this to the server, replicates the new owner and
    /// raises OnGainedOwnership and OnLostOwnership.
    /// </summary>
    public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

    internal void SpawnInternal(ulong owner)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
        if (!manager.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects.");
        if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
        Register(++manager.SpawnManager.nextId, owner);
        foreach (var client in manager.Others) manager.SendSpawn(this, client);
    }

    internal void Register(ulong id, ulong owner)
    {
        NetworkObjectId = id;
        OwnerClientId = owner;
        IsSpawned = true;
        NetworkManager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        foreach (var b in Behaviours()) b.OnNetworkSpawn();
    }

    /// <summary>Leaves the spawned objects; on the server, the clients' copies go too (destroyed, or only unspawned).</summary>
    internal void Unspawn(bool destroy = true)
    {
        if (!IsSpawned) return;
        IsSpawned = false;
        var manager = NetworkManager;
        manager?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
        if (manager != null && manager.IsServer)
            foreach (var client in manager.Others) manager.Send(NetworkManager.DespawnMessage, client, w => { w.WriteValueSafe(NetworkObjectId); w.WriteValueSafe(destroy); });
        foreach (var b in Behaviours()) b.OnNetworkDespawn();
    }

    /// <summary>Whether the transform changed since the last call.</summary>
    internal bool Moved()
    {
        if (transform.position == _sentAt && transform.rotation == _sentTurn) return false;
        (_sentAt, _sentTurn) = (transform.position, transform.rotation);
        return true;
    }

    IEnumerable<NetworkBehaviour> Behaviours() =>
        GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

    void OnDestroy() => Unspawn();

    internal override Object CloneObject()
    {
        var o = (NetworkObject)base.CloneObject();
        o.IsSpawned = false; o.NetworkObjectId = 0; o.OwnerClientId = 0;
        if (gameObject.asset) o.PrefabName = gameObject.name;
        return o;
    }
}

public abstract class NetworkBehaviour : MonoBehaviour
{
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
    public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    public bool IsOwner => NetworkObject is { } o && o != null ? o.IsOwner : IsServer;
    public bool IsSpawned => NetworkObject is { } o && o != null && o.IsSpawned;
    public ulong OwnerClientId => NetworkObject is { } o && o != null ? o.OwnerClientId : NetworkManager.ServerClientId;
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public virtual void OnNetworkSpawn() { }
    public virtual void OnNetworkDespawn() { }
}

public struct NetworkObjectReference
{
    public ulong NetworkObjectId { get; set; }
    public NetworkObjectReference(NetworkObject networkObject)
    {
        if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
        if (!networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
        NetworkObjectId = networkObject.NetworkObjectId;
    }
    public bool TryGet(out NetworkObject networkObject, NetworkManager? networkManager = null)
    {
        networkManager ??= NetworkManager.Singleton;
        networkObject = null!;
        return networkManager != null && networkManager.SpawnManager != null &&
            networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject!) && networkObject != null;
    }
    public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
    public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var o) ? o : null!;
}

public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

/// <summary>Named messages: to the local client delivered directly, to others through HostStandIn.Net.Link.</summary>
public class CustomMessagingManager
{
    readonly NetworkManager _manager;
    readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();
    internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
    {
        var payload = messageStream.ToArray();
        if (clientId == _manager.LocalClientId) Deliver(_manager.LocalClientId, messageName, payload);
        else Net.Link?.Send(clientId, messageName, payload, networkDelivery);
    }

    internal void Deliver(ulong sender, string name, byte[] payload)
    {
        if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload, Allocator.Temp));
    }
}

public struct FastBufferWriter : IDisposable
{
    sealed class Buffer { public byte[] Data = Array.Empty<byte>(); public int Position, Length, Max; }
    readonly Buffer _b;

    public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) =>
        _b = new Buffer { Data = new byte[size], Max = Math.Max(size, maxSize) };
    public int Length => _b.Length;

    void Put(ReadOnlySpan<byte> bytes)
    {
        var end = _b.Position + bytes.Length;
        if (end > _b.Max) throw new OverflowException("Writing past the end of the buffer");
        if (end > _b.Data.Length) Array.Resize(ref _b.Data, Math.Min(_b.Max, Math.Max(end, _b.Data.Length * 2)));
        bytes.CopyTo(_b.Data.AsSpan(_b.Position));
        _b.Position = end;
        _b.Length = Math.Max(_b.Length, end);
    }

    /// <summary>A uint length, then one byte per char (oneByteChars) or UTF-16 code units.</summary>
    public void WriteValueSafe(string s, bool oneByteChars = false)
    {
        WriteValueSafe((uint)s.Length);
        Put(oneByteChars ? s.Select(c => (byte)c).ToArray() : Encoding.Unicode.GetBytes(s));
    }
    public void WriteValueSafe<T>(in T value) where T : unmanaged
    {
        var copy = value;
        Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
    }
    public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => Put(value.AsSpan(offset, size < 0 ? value.Length - offset : size));
    public byte[] ToArray() => _b.Data.AsSpan(0, _b.Length).ToArray();
    /// <summary>
    /// Dispose frees nothing and the allocator argument is ignored, as the bytes live in a managed
    /// array. Netcode's writer holds native memory that must be disposed.
    /// </summary>
    public void Dispose() { }
}

public struct FastBufferReader : IDisposable
{
    sealed class Cursor { public int Position; }
    readonly byte[] _data;
    readonly Cursor _c;

    public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
    {
        _data = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray();
        _c = new Cursor();
    }
    public int Length => _data.Length;

    ReadOnlySpan<byte> Take(int count)
    {
        if (count < 0 || _c.Position + count > _data.Length) throw new OverflowException("Reading past the end of the buffer");
        var span = _data.AsSpan(_c.Position, count);
        _c.Position += count;
        return span;
    }
    public void ReadValueSafe(out string s, bool oneByteChars = false)
    {
        ReadValueSafe(out uint length);
        s = oneByteChars ? new string(Take((int)length).ToArray().Select(b => (char)b).ToArray()) : Encoding.Unicode.GetString(Take(checked((int)length * 2)).ToArray());
    }
    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        value = default;
        value = MemoryMarshal.Read<T>(Take(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).Length));
    }
    public void ReadBytesSafe(ref byte[] value, int bytesToRead, int offset = 0) => Take(bytesToRead).CopyTo(value.AsSpan(offset));
    public void Dispose() { }
}
