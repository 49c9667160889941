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
    }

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
}

public sealed class NetworkObject : MonoBehaviour
{
    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; internal set; }
    public bool IsSpawned { get; internal set; }
    public NetworkManager NetworkManager => NetworkManager.Singleton;
    public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager.ServerClientId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(clientId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn(bool destroy = true)
    {
        if (!IsSpawned) throw new InvalidOperationException("Object is not spawned.");
        Unspawn();
        if (destroy) Destroy(gameObject);
    }

    public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

    internal void SpawnInternal(ulong owner)
    {
        var manager = NetworkManager;
        if (manager == null || !manager.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects.");
        if (!manager.IsServer) throw new InvalidOperationException("Only server can spawn NetworkObjects.");
        if (IsSpawned) throw new InvalidOperationException("Object is already spawned.");
        NetworkObjectId = ++manager.SpawnManager.nextId;
        OwnerClientId = owner;
        IsSpawned = true;
        manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        foreach (var b in Behaviours()) b.OnNetworkSpawn();
    }

    internal void Unspawn()
    {
        if (!IsSpawned) return;
        IsSpawned = false;
        NetworkManager?.SpawnManager?.SpawnedObjects.Remove(NetworkObjectId);
        foreach (var b in Behaviours()) b.OnNetworkDespawn();
    }

    IEnumerable<NetworkBehaviour> Behaviours() =>
        GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray();

    void OnDestroy() => Unspawn();

    internal override Object CloneObject()
    {
        var o = (NetworkObject)base.CloneObject();
        o.IsSpawned = false; o.NetworkObjectId = 0; o.OwnerClientId = 0;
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
