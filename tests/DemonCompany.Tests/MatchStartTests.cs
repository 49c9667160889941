using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using DemonCompany.Coordinator;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Two example hosts (teams A and B, one player each) and the coordinator, from the lobby to the landed level.</summary>
public sealed class MatchStartTests : IAsyncLifetime
{
    readonly string _folder = Directory.CreateTempSubdirectory("match-start").FullName;
    readonly List<Host> _hosts = [];
    CoordinatorServer? _server;
    string StatePath => Path.Combine(_folder, "state.json");

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var host in _hosts) host.Dispose();
        if (_server != null) await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    /// <summary>An example host process; its stdout lines are read as they come.</summary>
    sealed class Host : IDisposable
    {
        readonly Process _process;
        readonly BlockingCollection<string> _lines = [];
        readonly List<string> _seen = [];
        public readonly string Game;

        public Host(string game, string config)
        {
            Game = game;
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "DemonCompany.Mod.cfg"), config);
            var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            var configuration = dir.Parent!.Name;
            while (!File.Exists(Path.Combine(dir.FullName, "DemonCompany.slnx"))) dir = dir.Parent!;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(dir.FullName, "stubs", "ExampleHost", "bin", configuration, "net10.0", "ExampleHost.dll"), "--game", game }) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine(); _process.BeginErrorReadLine();
        }

        public void Send(params string[] lines) { foreach (var line in lines) _process.StandardInput.WriteLine(line); }

        /// <summary>Waits (30 s at most) for a line matching the pattern, re-sending the poll lines every half second.</summary>
        public Match Expect(string pattern, params string[] poll)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            for (var next = DateTime.UtcNow; DateTime.UtcNow < deadline;)
            {
                if (poll.Length > 0 && DateTime.UtcNow >= next) { Send(poll); next = DateTime.UtcNow.AddSeconds(0.5); }
                if (!_lines.TryTake(out var line, 100)) continue;
                _seen.Add(line);
                if (Regex.Match(line, pattern) is { Success: true } match) return match;
            }
            throw new TimeoutException("No line matched " + pattern + ":\n" + string.Join("\n", _seen.TakeLast(60)));
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(true); }
            finally { _process.Dispose(); }
        }
    }

    async Task<MatchFile> Coordinator(bool solo)
    {
        var match = CoordinatorServer.Init(StatePath, new MatchOptions { AllowSoloDevelopment = solo });
        _server = await CoordinatorServer.StartAsync(StatePath, 0);
        return match;
    }

    Host Start(string team, MatchFile match)
    {
        var host = new Host(Path.Combine(_folder, "game" + team), "[Match]\nEnabled = true\n\n[Network]\nCoordinator = ws://127.0.0.1:" + _server!.Port +
            "\nMatchId = " + match.State.MatchId + "\nTeam = " + team + "\nTeamToken = " + match.Tokens[team] + "\n");
        _hosts.Add(host);
        host.Expect(@"Coordinator connected\.");
        return host;
    }

    /// <summary>Waits (30 s at most) until the coordinator's saved state satisfies the condition.</summary>
    MatchState Until(Func<MatchState, bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            MatchState state;
            try { state = Wire.Decode<MatchFile>(File.ReadAllText(StatePath)).State; }
            catch (Exception) { continue; }
            if (condition(state)) return state;
        }
        throw new TimeoutException("The coordinator's state did not get there.");
    }

    /// <summary>Both hosts join, register, ready, ban, ban and pick moon 2, and prepare; A's demon launches from the menu.</summary>
    async Task<(Host A, Host B, MatchState State)> Launch(Action<Host>? beforeLaunch = null)
    {
        var match = await Coordinator(true);
        var a = Start("A", match); var b = Start("B", match);
        Until(s => s.Teams.Values.All(t => t.Players.Count == 1));
        a.Send("type dvd ready"); b.Send("type dvd ready");
        Until(s => s.Phase == MatchPhase.Selection);
        a.Send("type dvd moon 0");
        Until(s => s.SelectionIndex == 1);
        // B bans from the Moons page: its first moon left is 1.
        b.Send("press F6");
        b.Expect(@"\[screen\] button \S+ \S+ Bannir$", "screen");
        b.Send("click Bannir");
        b.Expect(@"\[host\] clicked Bannir");
        b.Send("press F6");
        Until(s => s.SelectionIndex == 2 && s.BannedMoons.SequenceEqual([0, 1]));
        a.Send("type dvd moon 2");
        var state = Until(s => s.Phase == MatchPhase.Loading && s.Teams.Values.All(t => t.Prepared));
        foreach (var host in new[] { a, b }) host.Expect(@"\[level\] moon 2 2 Gamma, seed 0, in orbit", "level");
        a.Send("leave", "lever");
        a.Expect(@"\[player\] the lever does not move: DemonCompany : utiliser F6");
        a.Expect(@"\[level\] moon 2 .*in orbit", "level");
        beforeLaunch?.Invoke(b);
        a.Send("press F6");
        a.Expect(@"\[screen\] button \S+ \S+ Lancer la manche$", "screen");
        a.Send("click Lancer la manche");
        a.Expect(@"\[host\] clicked Lancer la manche");
        a.Send("press F6");
        return (a, b, state);
    }

    [Fact]
    public async Task Two_lobbies_reach_Playing_on_the_picked_moon_with_B_checksum_equal_to_A()
    {
        var (a, b, state) = await Launch();
        var seed = state.Rounds.Single().Seed;
        var reference = a.Expect(@"Generation team=A round=1 geometry=(\w+) manifest=(\w+) scrap=(\d+) hazards=(\d+)");
        var mirror = b.Expect(@"Generation team=B round=1 geometry=(\w+) manifest=(\w+) scrap=(\d+) hazards=(\d+)");
        Assert.Equal(reference.Groups[2].Value, mirror.Groups[2].Value);
        Assert.Equal(reference.Groups[1].Value, mirror.Groups[1].Value);
        Assert.NotEqual("0", reference.Groups[3].Value);
        Assert.NotEqual("0", reference.Groups[4].Value);
        Until(s => s.Phase == MatchPhase.Playing);
        foreach (var host in new[] { a, b }) host.Expect($@"\[level\] moon 2 2 Gamma, seed {seed}, landed, doors open, \d+ tiles", "level");
        var diagnostics = Path.Combine("DemonCompany", "diagnostics", ManifestHash.Of(state.MatchId)[..16]);
        Assert.True(File.Exists(Path.Combine(a.Game, "BepInEx", "config", diagnostics, "round-1-reference.json")));
        Assert.True(File.Exists(Path.Combine(b.Game, "BepInEx", "config", diagnostics, "round-1-mirror.json")));
        // Each host keeps its coordinator journal under BepInEx/config/DemonCompany.
        Assert.Single(Directory.GetFiles(Path.Combine(a.Game, "BepInEx", "config", "DemonCompany"), "*.json"));
    }

    [Fact]
    public async Task A_mirror_whose_level_differs_faults_and_keeps_its_doors_shut()
    {
        // B's dungeon has four tiles where A's has six, as another game version's would.
        var (_, b, _) = await Launch(b => b.Send("dungeon 4"));
        b.Expect(@"MATCH BLOQUE : Generation mismatch \(layout / hazards / seed\)");
        b.Expect(@"\[level\] moon 2 .*landed, doors shut, 4 tiles", "level");
        Assert.NotEqual(MatchPhase.Playing, Until(s => s.Rounds.Count == 1).Phase);
    }

    [Fact]
    public async Task The_engine_refuses_ready_when_a_team_is_short_of_players()
    {
        var a = Start("A", await Coordinator(false));
        Until(s => s.Teams["A"].Players.Count == 1);
        a.Send("press F6", "click Valider mon équipe");
        a.Expect(@"\[host\] no enabled button: Valider mon équipe");
        a.Send("press F6", "type dvd ready", "leave", "press F6");
        a.Expect(@"Commande refusee : Exactly 2 players per team are required", "screen");
        Assert.False(Until(_ => true).Teams["A"].Ready);
    }
}
