/*
 * Drives two example hosts, A and B, and the coordinator through rounds, checking both the hosts'
 * printed lines and the coordinator's state through Until. A acts as the reference. Its natural
 * spawns are mirrored on B. Its dvd leave keeps its scene until B leaves too. Three rounds ended
 * by the day clock reach the final results, and an enemy B doesn't know blocks the match for both.
 * The clock command speeds up the day so rounds end in test time.
 */
using System.Globalization;
using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Two example hosts and the coordinator in a round: natural spawns, the round's end, three rounds to the results, a fault.</summary>
public sealed class RoundEndTests : MatchRun
{
    /// <summary>
    /// Uses the invariant culture so a printed day such as 65.5 parses the same under any machine
    /// locale.
    /// </summary>
    static float Day(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    [Fact]
    public async Task A_natural_spawn_is_mirrored_on_B_at_the_same_place_and_time_and_B_spawns_nothing_itself()
    {
        var (a, b, _) = await Launch();
        a.Send("clock 10"); b.Send("clock 10");
        // The captured spawn id is then required verbatim in B's spawn line, tying the mirror to
        // this exact spawn.
        var id = a.Expect(@"Spawn origin=Natural id=(\w+) enemy=Crawler").Groups[1].Value;
        var reference = a.Expect(@"\[enemy\] Crawler at (\(.*\)), day (\S+)");
        b.Expect($"Spawn origin=Natural id={id} enemy=Crawler");
        var mirror = b.Expect(@"\[enemy\] Crawler at (\(.*\)), day (\S+)");
        Assert.Equal(reference.Groups[1].Value, mirror.Groups[1].Value);
        // Each prints at the end of its frame (a frame is at most a day-second at speed 10); B waits for its clock, less 0.25,
        // or spawns as soon as the record arrives through the coordinator (up to 1.5 s later: 15 day-seconds at this speed).
        Assert.InRange(Day(mirror.Groups[2].Value), Day(reference.Groups[2].Value) - 1.25f, Day(reference.Groups[2].Value) + 15);
        // Between the first spawn time (day 60) and the next (120), each holds A's two enemies: B's own spawners are off.
        foreach (var host in new[] { a, b })
            Assert.Equal("2", host.Expect(@"\[clock\] day (6[5-9]|[7-9]\d|1[01]\d)\.\d+ of 900, speed 10, (\d+) enemies$", "clock").Groups[2].Value);
    }

    [Fact]
    public async Task Dvd_leave_on_A_keeps_its_scene_and_its_crewmate_s_until_B_leaves_from_the_menu_then_both_select_round_2()
    {
        var (a, b, _) = await Launch(crewA: "");
        Until(s => s.Phase == MatchPhase.Playing);
        foreach (var host in new[] { a, b }) host.Expect(@"\[level\] moon 2 .*landed, doors open", "level");
        a.Send("type dvd leave");
        a.Expect(@"REFERENCE_SCENE_RETAINED round=1");
        // The coordinator must mark A's round finished. A and its crewmate's host then still show
        // the landed moon with doors shut and at least one tile ([1-9]\d* rules out 0).
        Until(s => s.Teams["A"].FinishedRound);
        foreach (var host in new[] { a, Crew["A"] }) host.Expect(@"\[level\] moon 2 2 Gamma, seed \d+, landed, doors shut, [1-9]\d* tiles", "level");
        // F6 opens B's screen, the take-off button is clicked by its label, and F6 closes it
        // again. Only then may both end times be recorded and round 2 selection begin.
        b.Send("press F6");
        b.Expect(@"\[screen\] button \S+ \S+ Faire décoller le vaisseau$", "screen");
        b.Send("click Faire décoller le vaisseau");
        b.Expect(@"\[host\] clicked Faire décoller le vaisseau");
        b.Send("press F6");
        Until(s => s.Phase == MatchPhase.Selection && s.Round == 2 && s.Rounds[0].EndTimes.Count == 2);
        // A's retained scene is cleaned up only after both teams ended. After that, all three
        // hosts show the moon in orbit with 0 tiles.
        a.Expect(@"REFERENCE_CLEANUP_OK round=1");
        foreach (var host in new[] { a, b, Crew["A"] }) host.Expect(@"\[level\] moon 2 2 Gamma, seed \d+, in orbit, 0 tiles", "level");
        a.Send("press F6");
        a.Expect(@"\[screen\] button \S+ \S+ Bannir$", "screen");
    }

    [Fact]
    public async Task Three_rounds_ended_by_the_day_clock_lead_to_the_results_page_and_final_scores()
    {
        // Every product is made free so A can buy the Crawler without earning credits first.
        Options.Products.ForEach(p => p.Price = 0);
        var (a, b, _) = await Launch(crewB: "");
        // In round 1 A's bought Crawler kills B's crewmate, who is not revived: one death in the whole match.
        Until(s => s.Phase == MatchPhase.Playing);
        a.Send("type dvd buy crawler");
        Crew["B"].Expect(@"\[enemy\] Crawler at");
        Crew["B"].Send("die Crawler").Expect(@"\[life\] slot 1 \(me\) dead");
        Until(s => s.Rounds[0].Scores["B"].Deaths == 1);
        // At speed 300 a 900-second day passes in about 3 real seconds, so every following round
        // ends by the clock.
        a.Send("clock 300"); b.Send("clock 300");
        // Each pass first waits for the previous round's two end times. Round 4 never starts: the
        // loop breaks after round 3 ends, without selecting.
        for (var round = 2; ; round++)
        {
            Until(s => s.Rounds.Count == round - 1 && s.Rounds.Last().EndTimes.Count == 2);
            if (round == 4) break;
            foreach (var (team, host) in new[] { ("A", a), ("B", b) }) host.Expect($@"\[notice\] DemonCompany.Screen: DEMON {team} \| MANCHE {round}/3");
            a.Send("type dvd moon 0");
            Until(s => s.SelectionIndex == 1);
            b.Send("type dvd moon 1");
            Until(s => s.SelectionIndex == 2);
            // Picks go A, B, A. A's third pick (4 in round 2, 7 in round 3) becomes the round's
            // moon, checked below as [2, 4, 7].
            a.Send("type dvd moon " + (round == 2 ? 4 : 7));
            Until(s => s.Round == round && s.Phase == MatchPhase.Loading && s.Teams.Values.All(t => t.Prepared));
            a.Send("type dvd launch");
        }
        var state = Until(s => s.Phase == MatchPhase.Finished);
        Assert.Equal([2, 4, 7], state.Rounds.Select(r => r.Moon));
        // Every round ran out the clock, so both teams' end times equal the full 900 day-seconds,
        // compared at 0 decimal places.
        Assert.All(state.Rounds, r => Assert.All(r.EndTimes.Values, time => Assert.Equal(900, time, 0)));
        // Only round 1 had the Crawler kill, so B's deaths per round are 1, 0, 0, and the results
        // page shows "Morts  1".
        Assert.Equal([1, 0, 0], state.Rounds.Select(r => r.Scores["B"].Deaths));
        foreach (var host in new[] { a, b })
        {
            host.Send("leave", "press F6");
            host.Expect(@"\[screen\] .*SCORE FINAL", "screen");
            host.Expect(@"\[screen\] .*Victoire de l’équipe A\.", "screen");
            host.Expect(@"\[screen\] .*Morts  1", "screen");
        }
    }

    [Fact]
    public async Task A_natural_spawn_of_an_enemy_B_lacks_blocks_the_match_on_both_and_stops_their_clocks()
    {
        // B is told to forget the Crawler prefab, so the first natural spawn A publishes cannot be
        // built on B.
        var (a, b, _) = await Launch(b => b.Send("forget-enemy Crawler"));
        a.Send("clock 30"); b.Send("clock 30");
        // B reports the unknown prefab itself; A learns of the block only from the coordinator's
        // message.
        b.Expect(@"MATCH BLOQUE : Unknown enemy prefab: Crawler");
        a.Expect(@"MATCH BLOQUE : Le coordinateur a bloque le match");
        Assert.Equal(MatchPhase.Faulted, Until(s => s.Phase == MatchPhase.Faulted).Phase);
        foreach (var host in new[] { a, b })
        {
            // The same clock text before and after a one-second wait shows that the faulted match
            // froze each host's day clock.
            var clock = host.Send("clock").Expect(@"\[clock\] (.*)").Groups[1].Value;
            Assert.Equal(clock, host.Send("wait 1", "clock").Expect(@"\[clock\] (.*)").Groups[1].Value);
        }
        a.Send("press F6");
        a.Expect(@"\[screen\] .*Match interrompu", "screen");
    }
}
