using DemonCompany.Coordinator;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>The coordinator in the test and example hosts as its teams' lobbies (one player each), driven to a launched round.</summary>
public abstract class MatchRun : IAsyncLifetime
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("match-run").FullName;
    readonly List<HostProcess> _hosts = [];
    CoordinatorServer? _server;
    protected string StatePath => Path.Combine(Folder, "state.json");

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var host in _hosts) host.Dispose();
        if (_server != null) await _server.DisposeAsync();
        Directory.Delete(Folder, true);
    }

    protected async Task<MatchFile> Coordinator(bool solo)
    {
        Options.AllowSoloDevelopment = solo;
        var match = CoordinatorServer.Init(StatePath, Options);
        _server = await CoordinatorServer.StartAsync(StatePath, 0);
        return match;
    }

    /// <summary>The match's options (set before Launch); extra settings for the hosts' config.</summary>
    protected MatchOptions Options { get; } = new();
    protected string HostSettings = "";

    protected HostProcess Start(string team, MatchFile match)
    {
        var host = new HostProcess(Path.Combine(Folder, "game" + team), "[Match]\nEnabled = true\n\n[Network]\nCoordinator = ws://127.0.0.1:" + _server!.Port +
            "\nMatchId = " + match.State.MatchId + "\nTeam = " + team + "\nTeamToken = " + match.Tokens[team] + "\n" + HostSettings);
        _hosts.Add(host);
        Addresses[team] = host.Expect(@"lobby listens on (\S+)").Groups[1].Value;
        host.Expect(@"Coordinator connected\.");
        // The host answers its demon's commands once the coordinator's first view has named the demon.
        host.Expect(@"\[notice\] DemonCompany.Screen: DEMON " + team);
        return host;
    }

    /// <summary>Each started host's lobby address, by team.</summary>
    protected readonly Dictionary<string, string> Addresses = [];

    /// <summary>A crewmate's own installation (mode enabled, with these extra settings) joined to the team's lobby.</summary>
    protected HostProcess Join(string team, string settings = "")
    {
        var crew = new HostProcess(Path.Combine(Folder, "crew" + team + _hosts.Count), "[Match]\nEnabled = true\n" + settings, "--join", Addresses[team]);
        _hosts.Add(crew);
        crew.Expect(@"joined the lobby as client \d+");
        crew.Expect(@"\[notice\] DemonCompany.Screen: DEMON " + team);
        return crew;
    }

    /// <summary>Waits (30 s at most) until the coordinator's saved state satisfies the condition.</summary>
    protected MatchState Until(Func<MatchState, bool> condition) => Until(StatePath, condition);

    /// <summary>Waits (30 s at most) until the coordinator's state saved at that path satisfies the condition.</summary>
    internal static MatchState Until(string statePath, Func<MatchState, bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            MatchState state;
            try { state = Wire.Decode<MatchFile>(File.ReadAllText(statePath)).State; }
            catch (Exception) { continue; }
            if (condition(state)) return state;
        }
        throw new TimeoutException("The coordinator's state did not get there.");
    }

    /// <summary>The crewmates Launch joined, by team.</summary>
    protected readonly Dictionary<string, HostProcess> Crew = [];

    /// <summary>Both hosts join (with a crewmate for each team given its settings), register, ready, ban, ban and pick moon 2, and prepare; A's demon launches from the menu.</summary>
    protected async Task<(HostProcess A, HostProcess B, MatchState State)> Launch(Action<HostProcess>? beforeLaunch = null, string? crewA = null, string? crewB = null)
    {
        var match = await Coordinator(true);
        var a = Start("A", match); var b = Start("B", match);
        if (crewA != null) Crew["A"] = Join("A", crewA);
        if (crewB != null) Crew["B"] = Join("B", crewB);
        Until(s => s.Teams.All(t => t.Value.Players.Count == (Crew.ContainsKey(t.Key) ? 2 : 1)));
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

    /// <summary>A crewmate picks up the nearest Big bolt in the landed level and carries it into the ship: out of the
    /// facility past the floor's edge, up to the moon's ground, round to the ship's door and in. Returns its value.</summary>
    protected static int CarryScrapIntoShip(HostProcess crew)
    {
        crew.Expect(@"\[level\] moon 2 .*landed, doors open, [1-9]\d* tiles", "level");
        var at = crew.Send("near Big bolt").Expect(@"\[player\] at \((\S+), (\S+), (\S+)\)");
        var value = int.Parse(crew.Send("pick Big bolt").Expect(@"holding Big bolt \(value (\d+)\)").Groups[1].Value);
        crew.Send(Walk(55 - P(at, 1), 0, 30 - P(at, 3)), Walk(0, 0.1f - P(at, 2), 0), "walk -54.5 0 0", "walk 0 0 -28", "wait 1");
        crew.Send("look").Expect(@"\[look\] player holds Big bolt, in the ship");
        return value;
    }

    protected static float P(System.Text.RegularExpressions.Match m, int i) => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
    protected static string Walk(float x, float y, float z) => FormattableString.Invariant($"walk {x} {y} {z}");
}
