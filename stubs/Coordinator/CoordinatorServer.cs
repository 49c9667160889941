// Stands in for the project's match coordinator: WebSocket transport and persistence around MatchEngine.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;

namespace DemonCompany.Coordinator;

/// <summary>The state file: the match state and each team's token.</summary>
public sealed class MatchFile
{
    public MatchState State { get; set; } = new();
    public Dictionary<string, string> Tokens { get; set; } = [];
}

public sealed class CoordinatorServer : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1), _voiceGate = new(1, 1);
    private readonly ConcurrentDictionary<string, WebSocket> _peers = new();
    private readonly string _path;
    private readonly MatchFile _file;
    private readonly MatchEngine _engine;
    private WebApplication _app = null!;

    public int Port { get; private set; }
    public string MatchId => _file.State.MatchId;

    private CoordinatorServer(string path)
    {
        _path = path;
        _file = Wire.Decode<MatchFile>(File.ReadAllText(path));
        _engine = new MatchEngine(_file.State);
    }

    /// <summary>Creates a match (options checked by the engine) and writes it; an existing file is kept.</summary>
    public static MatchFile Init(string path, MatchOptions options)
    {
        if (File.Exists(path)) throw new IOException(path + " exists; remove it to start a new match.");
        static string Secret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        var file = new MatchFile
        {
            State = new MatchEngine(Secret(16), options).State,
            Tokens = new() { ["A"] = Secret(24), ["B"] = Secret(24) },
        };
        Write(path, file);
        return file;
    }

    /// <summary>Loads the match at path and serves it on 127.0.0.1:port (0 picks a free port).</summary>
    public static async Task<CoordinatorServer> StartAsync(string path, int port)
    {
        var server = new CoordinatorServer(path);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = server._app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws/{team}", (HttpContext context, string team) => server.Accept(context, team, "/ws/", server.HostSession));
        app.Map("/voice/{team}", (HttpContext context, string team) => server.Accept(context, team, "/voice/", server.VoiceSession));
        app.MapPost("/trust/rooms/{roomId}", (string roomId) => server.JoinRoom(roomId));
        await app.StartAsync();
        server.Port = new Uri(app.Urls.First()).Port;
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private async Task Accept(HttpContext context, string team, string kind, Func<WebSocket, string, CancellationToken, Task> session)
    {
        var request = context.Request;
        bool allowed;
        await _gate.WaitAsync();
        try
        {
            // Token mode sends the team's bearer token; trust mode sends the team's bound room id and no header.
            var header = (string?)request.Headers.Authorization;
            var room = (string?)request.Query["roomId"];
            allowed = team is "A" or "B" && context.WebSockets.IsWebSocketRequest
                && (kind == "/ws/" || request.Query["matchId"] == _engine.State.MatchId)
                && (header is not null ? header == "Bearer " + _file.Tokens[team] : room is { Length: 32 } && room == _engine.State.Teams[team].RoomId);
        }
        finally { _gate.Release(); }
        if (!allowed) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, _app.Lifetime.ApplicationStopping);
        try { await session(socket, team, stop.Token); }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException or IOException) { }
        finally
        {
            _peers.TryRemove(new(kind + team, socket));
            socket.Abort();
        }
    }

    private async Task HostSession(WebSocket socket, string team, CancellationToken token)
    {
        // Frames are built and sent under the gate, so each host sees its acks in order.
        await _gate.WaitAsync(token);
        try { _peers["/ws/" + team] = socket; await Send(socket, Frame(team)); }
        finally { _gate.Release(); }
        while (await WebSocketWire.ReceiveAsync(socket, token) is { } text)
        {
            await _gate.WaitAsync(token);
            try
            {
                if (text == "ping") { await Send(socket, Frame(team)); continue; }
                var message = Wire.Decode<ClientMessage>(text);
                Receipt receipt;
                try { receipt = _engine.Apply(team, message, DateTimeOffset.UtcNow); }
                catch (RuleViolation error)
                {
                    // No receipt exists (protocol, match, sequence or instance): the ack stays where it was.
                    receipt = new Receipt { Accepted = false, Error = error.Message };
                }
                if (receipt.Sequence > 0) Save();
                var frame = Frame(team);
                frame.Accepted = receipt.Accepted;
                frame.Error = receipt.Error;
                frame.EventId = message.EventId;
                await Send(socket, frame);
                var other = Other(team);
                if (receipt.Sequence > 0 && _peers.TryGetValue("/ws/" + other, out var peer)) await Send(peer, Frame(other));
            }
            finally { _gate.Release(); }
        }
    }

    private async Task VoiceSession(WebSocket socket, string team, CancellationToken token)
    {
        _peers["/voice/" + team] = socket;
        while (await VoicePacket.ReceiveAsync(socket, token) is { } packet)
        {
            if (!_peers.TryGetValue("/voice/" + Other(team), out var peer)) continue;
            await _voiceGate.WaitAsync(token);
            try { await Send(peer, packet, WebSocketMessageType.Binary); }
            finally { _voiceGate.Release(); }
        }
    }

    private async Task<IResult> JoinRoom(string roomId)
    {
        if (!Guid.TryParseExact(roomId, "N", out _)) return Results.Text("Invalid room identity.", statusCode: 400);
        await _gate.WaitAsync();
        try
        {
            // The first two distinct rooms become A then B; a known room gets its team back.
            var teams = _engine.State.Teams;
            var team = new[] { "A", "B" }.FirstOrDefault(id => teams[id].RoomId == roomId)
                ?? new[] { "A", "B" }.FirstOrDefault(id => teams[id].RoomId.Length == 0);
            if (team is null) return Results.Text("Both teams already have a room.", statusCode: 409);
            if (teams[team].RoomId.Length == 0) { teams[team].RoomId = roomId; Save(); }
            return Results.Text(Wire.Encode(new TrustSession { MatchId = _engine.State.MatchId, Team = team }), "application/json");
        }
        finally { _gate.Release(); }
    }

    private ServerFrame Frame(string team) => new()
    {
        AckSequence = _engine.State.Teams[team].LastSequence,
        View = _engine.View(team, DateTimeOffset.UtcNow),
        Deliveries = _engine.Pending(team),
    };

    /// <summary>A send that fails or takes over 5 s drops that connection; its host reconnects.</summary>
    private static Task Send(WebSocket socket, ServerFrame frame) =>
        Send(socket, Encoding.UTF8.GetBytes(Wire.Encode(frame)), WebSocketMessageType.Text);

    private static async Task Send(WebSocket socket, byte[] data, WebSocketMessageType type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await socket.SendAsync(data, type, true, timeout.Token); }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException or IOException) { socket.Abort(); }
    }

    private void Save()
    {
        _file.State = _engine.State;
        Write(_path, _file);
    }

    /// <summary>Writes a temporary file, flushes it, then renames it over the state, so a crash leaves one whole file.</summary>
    private static void Write(string path, MatchFile file)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(Encoding.UTF8.GetBytes(Wire.Encode(file)));
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    private static string Other(string team) => team == "A" ? "B" : "A";
}
