/*
 * Exercises the coordinator server end to end over loopback WebSockets: a host client's reliable
 * command queue across a server restart, trust rooms turning into teams, and voice relay between
 * teams. Each test calls CoordinatorServer.Init on a state file in its own temp folder, which
 * returns the per-team tokens and the match id the clients must present, and then starts a server
 * on that file. Port 0 lets the system pick a free port. Until polls a probe until it yields a
 * value, and Frame uses it to wait for the server frame that acknowledges a given sequence.
 */
using DemonCompany.Coordinator;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;
using Xunit;

namespace DemonCompany.Tests;

public sealed class CoordinatorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder for the
    /// match state and the client journals.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("coordinator").FullName;
    private string StatePath => Path.Combine(_folder, "state.json");

    /// <summary>
    /// The delete is recursive, so the state file and the journal files go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// The probe's first non-null result is returned. The deadline is checked before each probe,
    /// and the 20 ms delay runs only after a miss. A probe with side effects, like the voice
    /// sender, therefore repeats about every 20 ms for up to 30 seconds.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(20))
            if (probe() is { } value) return value;
        throw new TimeoutException();
    }

    /// <summary>
    /// Frames whose AckSequence differs are dequeued and dropped. Waiting for ack 2 therefore
    /// discards any earlier frame still in the queue.
    /// </summary>
    private static Task<ServerFrame> Frame(ReliableHostClient client, long ack) =>
        Until(() => client.Frames.TryDequeue(out var frame) && frame.AckSequence == ack ? frame : null);

    [Fact]
    public async Task HostClientIsAckedAndReplaysAfterRestartWithoutDuplicates()
    {
        var match = CoordinatorServer.Init(StatePath, new MatchOptions { AllowSoloDevelopment = true });
        var server = await CoordinatorServer.StartAsync(StatePath, 0);
        // The port is kept so that the restarted server binds the same address the client keeps
        // retrying.
        var port = server.Port;
        var address = new Uri($"ws://127.0.0.1:{port}/ws/A");
        // Each client has its own journal file. The stranger presents team B's token on team A's
        // path.
        using var client = new ReliableHostClient(address, match.Tokens["A"], match.State.MatchId, Path.Combine(_folder, "a.json"), _ => { });
        using var stranger = new ReliableHostClient(address, match.Tokens["B"], match.State.MatchId, Path.Combine(_folder, "x.json"), _ => { });
        client.Start();
        stranger.Start();
        client.Enqueue(1, CommandKind.RegisterRoster, new CommandBody { Players = [new PlayerInfo { Id = 7, Name = "demon" }], Demon = 7, Fingerprint = "install" });
        var registered = await Frame(client, 1);
        Assert.True(registered.Accepted);
        Assert.Equal(7ul, registered.View!.Players.Single().Id);
        // The other team's token does not open team A's socket.
        Assert.Contains("401", await Until(() => stranger.LastError.Length > 0 ? stranger.LastError : null));

        // The server is down when Ready is queued. The restarted server, on the same port and
        // state file, must still acknowledge that command as sequence 2.
        await server.DisposeAsync();
        client.Enqueue(1, CommandKind.Ready, new CommandBody { Actor = 7 });
        await using (server = await CoordinatorServer.StartAsync(StatePath, port))
        {
            var ready = await Frame(client, 2);
            Assert.True(ready.Accepted, ready.Error);
            Assert.Equal(7ul, ready.View!.Demon);
        }
        // Two history entries on disk show that the registration was not applied twice. A pending
        // count of zero shows that the client dropped both commands once they were acknowledged.
        var saved = Wire.Decode<MatchFile>(File.ReadAllText(StatePath)).State;
        Assert.Equal(2, saved.History.Count);
        Assert.Equal(0, client.PendingCount);
    }

    [Fact]
    public async Task TrustRoomsBecomeTeamsAThenB()
    {
        var match = CoordinatorServer.Init(StatePath, new MatchOptions());
        await using var server = await CoordinatorServer.StartAsync(StatePath, 0);
        var address = new Uri($"ws://127.0.0.1:{server.Port}");
        // Random hex room names keep runs apart and give three distinct rooms.
        var rooms = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        Task<TrustSession> Join(string room) => TrustDiscovery.JoinAsync(address, room, CancellationToken.None);
        // The first room becomes team A. The second room becomes team B and also learns the match
        // id. Joining the first room again still gives A, and a third room finds no team left.
        Assert.Equal("A", (await Join(rooms[0])).Team);
        var second = await Join(rooms[1]);
        Assert.Equal(("B", match.State.MatchId), (second.Team, second.MatchId));
        Assert.Equal("A", (await Join(rooms[0])).Team);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Join(rooms[2]));
    }

    [Fact]
    public async Task VoiceIsRelayedToTheOtherTeam()
    {
        var match = CoordinatorServer.Init(StatePath, new MatchOptions());
        await using var server = await CoordinatorServer.StartAsync(StatePath, 0);
        // Each voice client connects to its own team's path, with that team's token and the match
        // id in the query string.
        VoiceClient Voice(string team) => new(new Uri($"ws://127.0.0.1:{server.Port}/voice/{team}?matchId={match.State.MatchId}"), match.Tokens[team], _ => { });
        using var a = Voice("A");
        using var b = Voice("B");
        // The payload holds VoicePacket.Samples increasing sample values, so a reordered or
        // truncated payload would not compare equal.
        var packet = VoicePacket.Create(1, 7, 1, 1, Enumerable.Range(0, VoicePacket.Samples).Select(i => (short)i).ToArray());
        // Sent again until both ends are connected and the packet arrives fresh.
        var received = await Until(() => { a.Send(packet); return b.TryReceive(out var data) ? data : null; });
        Assert.Equal(packet, received);
    }
}
