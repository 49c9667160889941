using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using DemonCompany.Coordinator;
using DemonCompany.Shared;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Lobbies across processes: hosts and crewmates as example hosts, driven line by line, with the coordinator in the test.</summary>
public sealed class LobbyTests : IAsyncDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("dc-lobby").FullName;
    readonly List<Player> _players = [];
    CoordinatorServer? _server;

    public async ValueTask DisposeAsync()
    {
        foreach (var p in _players) p.Dispose();
        if (_server != null) await _server.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    sealed class Player : IDisposable
    {
        readonly Process _process;
        readonly BlockingCollection<string> _lines = [];
        readonly StringBuilder _all = new();
        public string Config { get; }

        public Player(string game, string config, params string[] args)
        {
            Config = Path.Combine(game, "BepInEx", "config", "DemonCompany.Mod.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
            File.WriteAllText(Config, config);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { PluginTests.ExampleHost(), "--game", game }.Concat(args)) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
        }

        public void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>The first output line (from now on) matching the pattern, within 30 seconds.</summary>
        public Match WaitFor(string pattern)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); _lines.TryTake(out var line, end - DateTime.UtcNow > TimeSpan.Zero ? end - DateTime.UtcNow : TimeSpan.Zero);)
            {
                _all.AppendLine(line);
                if (Regex.Match(line, pattern) is { Success: true } m) return m;
            }
            Assert.Fail("No line matched " + pattern + ":\n" + _all);
            return null!;
        }

        public void Dispose() { try { _process.Kill(true); } catch (InvalidOperationException) { } _process.Dispose(); }
    }

    Player Start(string name, string config, params string[] args)
    {
        var player = new Player(Path.Combine(_folder, name), "[Match]\nEnabled = true\n\n[Network]\n" + config, args);
        _players.Add(player);
        return player;
    }

    /// <summary>Team A's host, in token mode against the coordinator, once its view has arrived; returns its lobby's address.</summary>
    async Task<(Player Host, string Address)> HostA()
    {
        var state = Path.Combine(_folder, "match.json");
        var match = CoordinatorServer.Init(state, new MatchOptions { AllowSoloDevelopment = true });
        _server = await CoordinatorServer.StartAsync(state, 0);
        var host = Start("a", $"Coordinator = ws://127.0.0.1:{_server.Port}\nMatchId = {match.State.MatchId}\nTeam = A\nTeamToken = {match.Tokens["A"]}\n");
        var address = host.WaitFor(@"lobby listens on (\S+)").Groups[1].Value;
        host.WaitFor("Coordinator connected.");
        host.WaitFor(@"\[notice\] DemonCompany.Screen: DEMON A");
        return (host, address);
    }

    [Fact]
    public async Task A_crewmate_joins_and_gets_the_hosts_answers_and_view()
    {
        var (host, address) = await HostA();
        var crew = Start("crew", "", "--join", address);
        crew.WaitFor(@"joined the lobby as client 1 in player slot 1");
        crew.WaitFor(@"\[notice\] DemonCompany.Screen: DEMON A");
        crew.Send("type dvd balance");
        crew.WaitFor(@"\[terminal\] Credits : 0");
        crew.Send("type dvd ready");
        host.WaitFor("Commande refusee : Seul le demon peut valider l'equipe.");
        crew.Send("press F6");
        crew.Send("wait 0.5");
        crew.Send("screen");
        crew.WaitFor(@"\[screen\] .*2 membres");
        crew.WaitFor(@"\[screen\] .*Commande refusee : Seul le demon peut valider l'equipe\.");
    }

    [Fact]
    public async Task Ready_is_refused_while_a_connected_player_lacks_the_mod()
    {
        var (host, address) = await HostA();
        Start("bare", "", "--no-plugins", "--join", address).WaitFor("joined the lobby as client 1");
        host.Send("type dvd ready");
        host.WaitFor("Commande refusee : Every connected player must have DemonCompany enabled.");
    }

    [Fact]
    public async Task Trust_mode_hosts_save_their_rooms_and_become_A_then_B()
    {
        var state = Path.Combine(_folder, "match.json");
        CoordinatorServer.Init(state, new MatchOptions());
        _server = await CoordinatorServer.StartAsync(state, 0);
        var config = $"Coordinator = ws://127.0.0.1:{_server.Port}\nTrustMode = true\n";
        var a = Start("a", config);
        a.WaitFor("TRUST_ROOM_CONNECTED team=A");
        var b = Start("b", config);
        b.WaitFor("TRUST_ROOM_CONNECTED team=B");
        b.WaitFor(@"\[notice\] DemonCompany.Screen: DEMON B");
        var rooms = new[] { a, b }.Select(p => Regex.Match(File.ReadAllText(p.Config), @"RoomId = ([0-9a-f]{32})").Groups[1].Value).ToArray();
        Assert.All(rooms, room => Assert.Equal(32, room.Length));
        Assert.NotEqual(rooms[0], rooms[1]);
    }
}
