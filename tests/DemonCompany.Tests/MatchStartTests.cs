/*
 * Takes two example hosts from the lobby to a landed level through MatchRun and checks that both
 * build the same level. B's generation line must report the same geometry and manifest hashes as
 * A's, and A must generate some scrap and some hazards. Both hosts must then reach Playing on the
 * picked moon with the round's seed and open doors. A mirror that generates differently must block
 * the match and keep its doors shut. The engine must refuse ready when a team has fewer than two
 * players.
 */
using System.Text.RegularExpressions;
using DemonCompany.Coordinator;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Two example hosts (teams A and B, one player each) and the coordinator, from the lobby to the landed level.</summary>
public sealed class MatchStartTests : MatchRun
{
    [Fact]
    public async Task Two_lobbies_reach_Playing_on_the_picked_moon_with_B_checksum_equal_to_A()
    {
        var (a, b, state) = await Launch();
        // This seed from the launch state must appear in both hosts' level lines.
        var seed = state.Rounds.Single().Seed;
        var reference = a.Expect(@"Generation team=A round=1 geometry=(\w+) manifest=(\w+) scrap=(\d+) hazards=(\d+)");
        var mirror = b.Expect(@"Generation team=B round=1 geometry=(\w+) manifest=(\w+) scrap=(\d+) hazards=(\d+)");
        Assert.Equal(reference.Groups[2].Value, mirror.Groups[2].Value);
        Assert.Equal(reference.Groups[1].Value, mirror.Groups[1].Value);
        Assert.NotEqual("0", reference.Groups[3].Value);
        Assert.NotEqual("0", reference.Groups[4].Value);
        Until(s => s.Phase == MatchPhase.Playing);
        foreach (var host in new[] { a, b }) host.Expect($@"\[level\] moon 2 2 Gamma, seed {seed}, landed, doors open, \d+ tiles", "level");
        // The diagnostics folder is named after the first 16 characters of the match id's manifest
        // hash. A writes the reference file for round 1, and B writes the mirror file.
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
        // Once round 1 exists, the match must not be Playing.
        Assert.NotEqual(MatchPhase.Playing, Until(s => s.Rounds.Count == 1).Phase);
    }

    [Fact]
    public async Task The_engine_refuses_ready_when_a_team_is_short_of_players()
    {
        // Only team A's host is started, with one player, short of the two per team.
        var a = Start("A", await Coordinator(false));
        Until(s => s.Teams["A"].Players.Count == 1);
        a.Send("press F6", "click Valider mon équipe");
        // The menu's confirm button is disabled, so the refusal is checked at the terminal
        // instead.
        a.Expect(@"\[host\] no enabled button: Valider mon équipe");
        a.Send("press F6", "type dvd ready", "leave", "press F6");
        a.Expect(@"Commande refusee : Exactly 2 players per team are required", "screen");
        // The predicate is always true, so the next state read is taken as it is.
        Assert.False(Until(_ => true).Teams["A"].Ready);
    }
}
