/*
 * Keeps a durable outbox of coordinator commands in a journal file and replays it over a WebSocket
 * that reconnects on failure. Enqueue gives each command the next sequence number and saves the
 * journal before returning. Start runs a background loop that connects, queues each received frame
 * in Frames, trims the outbox up to the frame's acknowledged sequence, and sends the oldest
 * unacknowledged command or a ping. Every read or change of the journal happens under _gate, and
 * every change calls Save, which swaps in a freshly written temporary file. TrustDiscovery
 * separately turns a room id into a trust session with one HTTP POST.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DemonCompany.Shared.Contracts;

namespace DemonCompany.Shared.Networking;

/// <summary>
/// NextSequence starts at 1 and LastAck at 0, so an acknowledgement of 0 is in range before
/// anything is sent; InstanceId is generated only for a new journal and otherwise comes back from
/// the saved file.
/// </summary>
public sealed class HostJournal
{
    public string MatchId { get; set; } = "";
    public string InstanceId { get; set; } = Guid.NewGuid().ToString("N");
    public long NextSequence { get; set; } = 1;
    public long LastAck { get; set; }
    public List<ClientMessage> Outbox { get; set; } = [];
    public HashSet<string> IssuedEvents { get; set; } = [];
    public HashSet<string> AppliedDeliveries { get; set; } = [];
    public HashSet<string> ConsumedItems { get; set; } = [];
}

/// <summary>Thread-safe persistent WebSocket client; Unity consumes only Frames on its main thread.</summary>
public sealed class ReliableHostClient : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly string _path;
    private readonly Uri _address;
    private readonly string _token;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly HostJournal _journal;
    private Task? _worker;

    public ConcurrentQueue<ServerFrame> Frames { get; } = new();
    public bool Connected { get; private set; }
    public string LastError { get; private set; } = "";
    public int PendingCount { get { lock (_gate) return _journal.Outbox.Count; } }

    public ReliableHostClient(Uri address, string token, string matchId, string journalPath, Action<string> log, string? roomId = null)
    {
        if (address.Scheme is not ("ws" or "wss"))
            throw new ArgumentException("A ws:// or wss:// coordinator URL is required.");
        // && binds tighter than ||, so an empty match id always fails, while a token shorter than
        // 32 characters fails only when there is no room id.
        if (matchId.Length == 0 || roomId is null && token.Length < 32)
            throw new ArgumentException("Configure the match ID and team token.");
        if (roomId is not null && !Guid.TryParseExact(roomId, "N", out _))
            throw new ArgumentException("Invalid room identity.");
        // With a room id, the whole query string of the address is replaced by roomId=<id>.
        _address = roomId is null ? address :
            new UriBuilder(address) { Query = "roomId=" + roomId }.Uri;
        _token = token;
        _path = Path.GetFullPath(journalPath);
        _log = log;
        _journal = File.Exists(_path)
            ? Wire.Decode<HostJournal>(File.ReadAllText(_path))
            : new HostJournal { MatchId = matchId };
        // The journal is written at once, so the directory and file exist before Start is called.
        if (_journal.MatchId != matchId) throw new InvalidDataException("Host journal belongs to another match.");
        Save();
    }

    public void Start()
    {
        // ??= makes repeated Start calls reuse the first worker instead of opening a second
        // connection loop.
        _worker ??= Task.Run(RunAsync);
    }

    /// <summary>Persists a command before it can influence deterministic match state.</summary>
    public string Enqueue(int round, CommandKind kind, CommandBody body, string? eventId = null)
    {
        lock (_gate)
        {
            eventId ??= Guid.NewGuid().ToString("N");
            // Enqueueing an event id that was already issued returns it without a new sequence
            // number, so a retried caller cannot duplicate a command.
            if (_journal.IssuedEvents.Contains(eventId)) return eventId;
            // Enqueue refuses new commands once 5000 are unacknowledged or 100000 event ids have
            // ever been issued, so the journal stops growing while the coordinator is unreachable.
            if (_journal.Outbox.Count >= 5000 || _journal.IssuedEvents.Count >= 100000)
                throw new InvalidOperationException("Host journal limit reached; resolve the connection before continuing.");
            var message = new ClientMessage
            {
                MatchId = _journal.MatchId,
                InstanceId = _journal.InstanceId,
                EventId = eventId,
                Sequence = _journal.NextSequence++,
                Round = round,
                Kind = kind,
                Body = Wire.Clone(body)
            };
            _journal.Outbox.Add(message);
            _journal.IssuedEvents.Add(eventId);
            Save();
            return eventId;
        }
    }

    public bool WasApplied(string id) { lock (_gate) return _journal.AppliedDeliveries.Contains(id); }
    public bool WasConsumed(string id) { lock (_gate) return _journal.ConsumedItems.Contains(id); }
    /// <summary>
    /// Records a delivery id, and optionally an item id, so WasApplied and WasConsumed stay true
    /// after a restart that reloads the journal.
    /// </summary>
    public void MarkApplied(string id, string? consumedItem = null)
    {
        lock (_gate)
        {
            _journal.AppliedDeliveries.Add(id);
            if (consumedItem is not null) _journal.ConsumedItems.Add(consumedItem);
            Save();
        }
    }

    /// <summary>
    /// Writes the whole journal to a .tmp file, flushes it to disk, then replaces the real file (or
    /// moves the temporary file into place the first time), so a crash leaves either the old
    /// journal or the new one.
    /// </summary>
    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        var bytes = Encoding.UTF8.GetBytes(Wire.Encode(_journal));
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(_path)) File.Replace(temporary, _path, null);
                else File.Move(temporary, _path);
                break;
            }
            catch (IOException) when (attempt < 4 && File.Exists(temporary))
            {
                // An IOException is retried up to four times, after sleeps of 20, 40, 80 and 160
                // ms; a fifth failure, or a missing temporary file, lets the exception escape.
                Thread.Sleep(20 << attempt);
            }
        }
    }

    /// <summary>
    /// The wait between attempts grows 1, 2, 4, 8, 10, 10 seconds and returns to 1 after any
    /// successful connect; only cancellation through _stop ends the loop.
    /// </summary>
    private async Task RunAsync()
    {
        var delay = 1;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                if (_token.Length > 0)
                    socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // A connect that takes over 10 seconds throws OperationCanceledException while
                // _stop is still live, so the general catch logs it and the loop retries.
                connect.CancelAfter(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(_address, connect.Token).ConfigureAwait(false);
                Connected = true;
                delay = 1;
                LastError = "";
                _log("Coordinator connected.");
                await SessionAsync(socket, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                LastError = ex.Message;
                _log("Coordinator connection interrupted: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally { Connected = false; }
            try { await Task.Delay(TimeSpan.FromSeconds(delay), _stop.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            delay = Math.Min(delay * 2, 10);
        }
    }

    /// <summary>
    /// Keeps one receive task pending and polls it and the outbox about every 100 ms until the
    /// socket closes, the token is cancelled, or a check throws.
    /// </summary>
    private async Task SessionAsync(ClientWebSocket socket, CancellationToken token)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        var receive = WebSocketWire.ReceiveAsync(socket, session.Token);
        var lastReceive = DateTimeOffset.UtcNow;
        var lastSend = DateTimeOffset.MinValue;
        var ready = false;
        var lastSentSequence = -1L;
        try
        {
        while (!token.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            // If no frame arrives for 15 seconds, the session throws and RunAsync reconnects.
            if ((DateTimeOffset.UtcNow - lastReceive).TotalSeconds > 15)
                throw new TimeoutException("Coordinator heartbeat expired.");
            if (receive.IsCompleted)
            {
                var text = await receive.ConfigureAwait(false);
                // A null message ends the session without an error, and RunAsync reconnects after
                // its delay.
                if (text is null) return;
                var frame = Wire.Decode<ServerFrame>(text);
                if (!ProtocolInfo.IsSupported(frame.Protocol))
                    throw new InvalidDataException("Coordinator protocol mismatch.");
                lock (_gate)
                {
                    // The acknowledgement must lie between LastAck and NextSequence - 1; with
                    // LastAck 3 and NextSequence 7, only 3 to 6 pass. Anything else throws on
                    // every reconnect until the journal changes.
                    if (frame.AckSequence < _journal.LastAck || frame.AckSequence >= _journal.NextSequence)
                        throw new InvalidDataException("Coordinator and host journal sequences diverged; automatic replay is blocked.");
                    if (!frame.Accepted)
                        _log("Command " + frame.EventId + " rejected: " + frame.Error);
                    if (frame.AckSequence > _journal.LastAck)
                    {
                        _journal.LastAck = frame.AckSequence;
                        // The acknowledgement is cumulative: every outbox entry up to and
                        // including that sequence is dropped.
                        _journal.Outbox.RemoveAll(message => message.Sequence <= frame.AckSequence);
                        Save();
                    }
                }
                // At 512 unread frames the session throws instead of letting Frames grow without
                // bound.
                if (Frames.Count >= 512)
                    throw new InvalidDataException("Unity main thread is not consuming coordinator frames.");
                Frames.Enqueue(frame);
                lastReceive = DateTimeOffset.UtcNow;
                ready = true;
                receive = WebSocketWire.ReceiveAsync(socket, session.Token);
            }
            // Nothing is sent in a session until the coordinator's first frame arrives and has
            // updated LastAck.
            if (ready)
            {
                ClientMessage? next;
                lock (_gate) next = _journal.Outbox.FirstOrDefault();
                // A new head of the outbox is sent at once, the same head is resent after 3
                // seconds without an acknowledgement, and a ping goes out after 5 idle seconds.
                // With sequences 5 and 6 queued, 6 goes out only after an acknowledgement of 5
                // trims the outbox.
                if ((next is not null && (next.Sequence != lastSentSequence || (DateTimeOffset.UtcNow - lastSend).TotalSeconds > 3))
                    || (DateTimeOffset.UtcNow - lastSend).TotalSeconds > 5)
                {
                    await WebSocketWire.SendAsync(socket, next is null ? "ping" : Wire.Encode(next), token).ConfigureAwait(false);
                    lastSentSequence = next?.Sequence ?? -1;
                    lastSend = DateTimeOffset.UtcNow;
                }
            }
            await Task.WhenAny(receive, Task.Delay(100, token)).ConfigureAwait(false);
        }
        }
        finally
        {
            // Cancelling and aborting ends the pending receive; awaiting it then observes its
            // exception, and only cancellation, WebSocket and IO failures are swallowed.
            session.Cancel();
            socket.Abort();
            try { await receive.ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException)
            { _log("Coordinator receive stopped: " + ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Dispose only signals cancellation and does not wait for the worker; a fault in the worker is
    /// logged through the continuation.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _worker?.ContinueWith(task => _log("Host worker failed: " + task.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
}

public static class TrustDiscovery
{
    /// <summary>Resolves a room identity into the team's trust session.</summary>
    public static async Task<TrustSession> JoinAsync(Uri coordinator, string roomId, CancellationToken token)
    {
        if (coordinator.Scheme is not ("ws" or "wss"))
            throw new ArgumentException("A ws:// or wss:// coordinator URL is required.");
        if (!Guid.TryParseExact(roomId, "N", out _)) throw new ArgumentException("Invalid room identity.");
        // ws maps to http and wss to https, keeping host and port; a path of /base/ becomes
        // /base/trust/rooms/ followed by the room id.
        var address = new UriBuilder(coordinator)
        {
            Scheme = coordinator.Scheme == "wss" ? "https" : "http"
        };
        address.Path = address.Path.TrimEnd('/') + "/trust/rooms/" + roomId;
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var response = await http.PostAsync(address.Uri,
            new System.Net.Http.StringContent(""), token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A failed status throws with the numeric code and the response body in the message.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("Trust connection refused (" + (int)response.StatusCode + "): " + text);
        var session = Wire.Decode<TrustSession>(text);
        // The session is accepted only with a supported protocol version, a match id that is not
        // blank, and team "A" or "B".
        if (!ProtocolInfo.IsSupported(session.Protocol) || string.IsNullOrWhiteSpace(session.MatchId) ||
            session.Team is not ("A" or "B")) throw new InvalidDataException("Invalid trust coordinator response.");
        return session;
    }
}
