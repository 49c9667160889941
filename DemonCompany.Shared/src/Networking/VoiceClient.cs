/*
 * Relays voice packets over a WebSocket that reconnects on failure and discards any packet older
 * than 250 ms. The constructor starts the background loop at once. Send adds packets to a small
 * outgoing queue only while connected, and the loop sends the ones that are still fresh.
 * ReceiveAsync fills a capped incoming queue, and TryReceive returns the first fresh entry from
 * it. Every disconnect empties both queues and waits 2 seconds before the next connect.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using DemonCompany.Shared.Contracts;

namespace DemonCompany.Shared.Networking;

/// <summary>Thread-safe best-effort voice WebSocket client using already-encoded frames.</summary>
public sealed class VoiceClient : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Each packet is queued with its Stopwatch tick count, which Fresh uses to age it.
    /// </summary>
    private readonly ConcurrentQueue<(long At, byte[] Data)> _outgoing = new();
    private readonly ConcurrentQueue<(long At, byte[] Data)> _incoming = new();

    public bool Connected
    {
        get { return _connected; }
    }
    private readonly Uri _address;
    private readonly string _token;
    private readonly Action<string> _log;
    /// <summary>
    /// volatile, because caller threads read and write this flag while the background loop also
    /// sets it.
    /// </summary>
    private volatile bool _connected;

    public VoiceClient(Uri address, string token, Action<string> log)
    {
        _address = address;
        _token = token;
        _log = log;
        Task.Run(RunAsync);
    }

    /// <summary>
    /// Converts the elapsed ticks to seconds; at 10,000,000 ticks per second, a 2,000,000-tick age
    /// (0.2 s) is fresh and 3,000,000 (0.3 s) is stale.
    /// </summary>
    private static bool Fresh(long time) =>
        (Stopwatch.GetTimestamp() - time) / (double)Stopwatch.Frequency < 0.25;

    public void Send(byte[] data)
    {
        if (!_connected || !VoicePacket.Valid(data)) return;
        while (_outgoing.Count >= 8) _outgoing.TryDequeue(out _);
        _outgoing.Enqueue((Stopwatch.GetTimestamp(), data));
    }

    public bool TryReceive(out byte[] data)
    {
        // Stale entries are discarded on the way; with nothing fresh left it returns false and an
        // empty array.
        while (_incoming.TryDequeue(out var item))
        {
            if (!Fresh(item.At)) continue;
            data = item.Data;
            return true;
        }
        data = Array.Empty<byte>();
        return false;
    }

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                if (_token.Length > 0)
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
                using var session = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // The same linked source bounds the connect to 10 seconds and later cancels the
                // session, so its timer is turned off once connected.
                session.CancelAfter(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(_address, session.Token).ConfigureAwait(false);
                // Setup packets queued while connecting are stale and must not precede a fresh frame.
                session.CancelAfter(Timeout.Infinite);
                while (_outgoing.TryDequeue(out _)) { }
                _connected = true;
                _log("Dead voice relay connected.");
                var receive = ReceiveAsync(socket, session.Token);
                try
                {
                    // Runs until the receive task ends or the session is cancelled; a stale
                    // outgoing packet is dequeued and dropped, and an empty queue waits 5 ms.
                    while (!receive.IsCompleted && !session.IsCancellationRequested)
                    {
                        if (_outgoing.TryDequeue(out var item) && Fresh(item.At))
                        {
                            using var send = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                            // A send stuck for 2 seconds throws while _stop is still live, which
                            // the outer catch logs before reconnecting.
                            send.CancelAfter(TimeSpan.FromSeconds(2));
                            await socket.SendAsync(new ArraySegment<byte>(item.Data), WebSocketMessageType.Binary, true, send.Token).ConfigureAwait(false);
                        }
                        else
                        {
                            await Task.Delay(5, session.Token).ConfigureAwait(false);
                        }
                    }
                    // Awaiting the finished receive rethrows its failure, if any, so it reaches
                    // the log.
                    await receive.ConfigureAwait(false);
                }
                finally
                {
                    // Cancelling and aborting unblocks the receive; any error from it is ignored
                    // here.
                    session.Cancel();
                    socket.Abort();
                    try { await receive.ConfigureAwait(false); }
                    catch (Exception) { }
                }
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex) { _log("Dead voice relay unavailable: " + ex.Message); }
            finally
            {
                // Both queues are emptied so packets never carry over into the next connection.
                _connected = false;
                while (_outgoing.TryDequeue(out _)) { }
                while (_incoming.TryDequeue(out _)) { }
            }
            try { await Task.Delay(2000, _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var data = await VoicePacket.ReceiveAsync(socket, token).ConfigureAwait(false);
            if (data is null) return;
            // Incoming keeps at most 16 packets, dropping the oldest first.
            while (_incoming.Count >= 16)
                _incoming.TryDequeue(out _);
            _incoming.Enqueue((Stopwatch.GetTimestamp(), data));
        }
    }

    public void Dispose()
    {
        // Clearing the flag first makes Send ignore packets at once, before the loop notices the
        // cancellation.
        _connected = false;
        _stop.Cancel();
    }
}
