// The stand-in's own machinery (not part of any product): the link between a host's process and its clients'
// processes over loopback TCP, behind the INetLink seam. A frame is an int32 length, then the message name and payload.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace HostStandIn;

/// <summary>The host listens and numbers each client from 1 (its first frame, unnamed, carries the id); a client
/// talks to the host only. Arrivals go to Net.Receive; connects and disconnects to the manager on the main thread.</summary>
internal sealed class TcpLink : INetLink
{
    readonly ConcurrentDictionary<ulong, NetworkStream> _peers = new();
    TcpListener? _listener;
    long _next;
    public ulong LocalClientId { get; private set; }

    /// <summary>Listens at the transport's ServerListenAddress and Port (0: any free port, written back to Port).</summary>
    internal static TcpLink Listen(UnityTransport transport)
    {
        var link = new TcpLink { _listener = new TcpListener(IPAddress.Parse(transport.ConnectionData.ServerListenAddress), transport.ConnectionData.Port) };
        link._listener.Start();
        transport.ConnectionData.Port = (ushort)((IPEndPoint)link._listener.LocalEndpoint).Port;
        Background(link.Accept);
        return link;
    }

    /// <summary>Connects to the host at the transport's Address and Port and waits (5 s at most) for its client id.</summary>
    internal static TcpLink Connect(UnityTransport transport)
    {
        var tcp = new TcpClient();
        if (!tcp.ConnectAsync(transport.ConnectionData.Address, transport.ConnectionData.Port).Wait(5000)) throw new TimeoutException("No host answered.");
        var stream = tcp.GetStream();
        stream.ReadTimeout = 5000;
        var (_, id) = Read(stream) ?? throw new IOException("The host closed the connection.");
        stream.ReadTimeout = Timeout.Infinite;
        var link = new TcpLink { LocalClientId = BitConverter.ToUInt64(id, 0) };
        link._peers[NetworkManager.ServerClientId] = stream;
        Background(() => link.Pump(NetworkManager.ServerClientId, stream));
        return link;
    }

    void Accept()
    {
        while (_listener is { } listener)
        {
            NetworkStream stream;
            try { stream = listener.AcceptTcpClient().GetStream(); } catch (Exception) { return; }
            var id = (ulong)Interlocked.Increment(ref _next);
            Write(stream, "", BitConverter.GetBytes(id));
            _peers[id] = stream;
            Loop.MainThread.Enqueue(() => NetworkManager.Singleton?.ClientConnected(id));
            Background(() => Pump(id, stream));
        }
    }

    void Pump(ulong peer, NetworkStream stream)
    {
        try { while (Read(stream) is { } frame) Net.Receive(peer, frame.Name, frame.Payload); }
        catch (Exception) { }
        if (!_peers.TryRemove(peer, out _)) return;
        if (_listener != null) Loop.MainThread.Enqueue(() => NetworkManager.Singleton?.ClientDisconnected(peer));
        else Loop.MainThread.Enqueue(() => NetworkManager.Singleton?.Shutdown());
    }

    public void Send(ulong target, string messageName, byte[] payload, NetworkDelivery delivery)
    {
        if (!_peers.TryGetValue(target, out var stream)) return;
        try { Write(stream, messageName, payload); } catch (Exception e) { Debug.LogError("Link to client " + target + " lost: " + e.Message); }
    }

    public void Dispose()
    {
        _listener?.Stop(); _listener = null;
        foreach (var peer in _peers.Keys) if (_peers.TryRemove(peer, out var stream)) stream.Dispose();
    }

    static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

    static void Write(NetworkStream stream, string name, byte[] payload)
    {
        var frame = new MemoryStream();
        using (var w = new BinaryWriter(frame)) { w.Write(0); w.Write(name); w.Write(payload.Length); w.Write(payload); }
        var bytes = frame.ToArray();
        BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
        lock (stream) stream.Write(bytes, 0, bytes.Length);
    }

    static (string Name, byte[] Payload)? Read(NetworkStream stream)
    {
        var head = Fill(stream, 4);
        if (head == null) return null;
        var body = Fill(stream, BitConverter.ToInt32(head, 0)) ?? throw new EndOfStreamException();
        using var r = new BinaryReader(new MemoryStream(body));
        var name = r.ReadString();
        return (name, r.ReadBytes(r.ReadInt32()));
    }

    static byte[]? Fill(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0) return read == 0 ? null : throw new EndOfStreamException();
        return buffer;
    }
}
