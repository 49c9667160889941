using System.Text.RegularExpressions;
using DemonCompany.Coordinator;
using DemonCompany.Shared;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Lobbies across processes: hosts and crewmates as example hosts, driven line by line, with the coordinator in the test.</summary>
public sealed class LobbyTests : IAsyncDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dc-lobby").FullName;
    readonly List<HostProcess> _players = [];
    CoordinatorServer? _server;

    public async ValueTask DisposeAsync()
    {
        foreach (var p in _players) p.Dispose();
        if (_server != null) await _server.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    HostProcess Start(string name, string config, params string[] args)
    {
        var player = new HostProcess(Path.Combine(_folder, name), "[Match]\nEnabled = true\n\n[Network]\n" + config, args);
        _players.Add(player);
        return player;
    }

    /// <summary>Team A's host, in token mode against the coordinator, once its view has arrived; returns its lobby's address.</summary>
    async Task<(HostProcess Host, string Address)> HostA()
    {
        var state = Path.Combine(_folder, "match.json");
        var match = CoordinatorServer.Init(state, new MatchOptions { AllowSoloDevelopment = true });
        _server = await CoordinatorServer.StartAsync(state, 0);
        var host = Start("a", $"Coordinator = ws://127.0.0.1:{_server.Port}\nMatchId = {match.State.MatchId}\nTeam = A\nTeamToken = {match.Tokens["A"]}\n");
        var address = host.Expect(@"lobby listens on (\S+)").Groups[1].Value;
        host.Expect("Coordinator connected.");
        host.Expect(@"\[notice\] DemonCompany.Screen: DEMON A");
        return (host, address);
    }

    [Fact]
    public async Task A_crewmate_joins_and_gets_the_hosts_answers_and_view()
    {
        var (host, address) = await HostA();
        var crew = Start("crew", "", "--join", address);
        crew.Expect(@"joined the lobby as client 1 in player slot 1");
        crew.Expect(@"\[notice\] DemonCompany.Screen: DEMON A");
        crew.Send("type dvd balance");
        crew.Expect(@"\[terminal\] Credits : 0");
        crew.Send("type dvd ready");
        host.Expect("Commande refusee : Seul le demon peut valider l'equipe.");
        crew.Send("press F6");
        crew.Expect(@"\[screen\] .*2 membres", "screen");
        // The host's answer reaches the crewmate with its next published state: look again until it is drawn.
        crew.Expect(@"\[screen\] .*Commande refusee : Seul le demon peut valider l'equipe\.", "screen");
    }

    [Fact]
    public async Task Ready_is_refused_while_a_connected_player_lacks_the_mod_and_accepted_once_that_player_has_left()
    {
        var (host, address) = await HostA();
        var bare = Start("bare", "", "--no-plugins", "--join", address);
        bare.Expect("joined the lobby as client 1");
        host.Send("type dvd ready");
        host.Expect("Commande refusee : Every connected player must have DemonCompany enabled.");
        Team(t => t.Players.Count == 2);
        bare.Quit();
        // Its slot is freed: the roster the coordinator holds is the demon alone again, whose ready is accepted.
        Team(t => t.Players.Count == 1);
        host.Send("type dvd ready");
        Assert.True(Team(t => t.Ready).Ready);
    }

    /// <summary>Team A as the coordinator has saved it, once it satisfies the condition (30 s at most).</summary>
    TeamState Team(Func<TeamState, bool> condition) =>
        MatchRun.Until(Path.Combine(_folder, "match.json"), s => condition(s.Teams["A"])).Teams["A"];

    [Fact]
    public async Task Trust_mode_hosts_save_their_rooms_and_become_A_then_B()
    {
        var state = Path.Combine(_folder, "match.json");
        CoordinatorServer.Init(state, new MatchOptions());
        _server = await CoordinatorServer.StartAsync(state, 0);
        var config = $"Coordinator = ws://127.0.0.1:{_server.Port}\nTrustMode = true\n";
        var a = Start("a", config);
        a.Expect("TRUST_ROOM_CONNECTED team=A");
        var b = Start("b", config);
        b.Expect("TRUST_ROOM_CONNECTED team=B");
        b.Expect(@"\[notice\] DemonCompany.Screen: DEMON B");
        var rooms = new[] { a, b }.Select(p => Regex.Match(File.ReadAllText(p.Config), @"RoomId = ([0-9a-f]{32})").Groups[1].Value).ToArray();
        Assert.All(rooms, room => Assert.Equal(32, room.Length));
        Assert.NotEqual(rooms[0], rooms[1]);
    }
}
