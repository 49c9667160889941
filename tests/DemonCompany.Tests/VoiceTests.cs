using System.Globalization;
using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Dead players' voice: a crewmate's microphone in lobby A, through its host, the coordinator's relay and lobby B's host, to B's dead players.</summary>
public sealed class VoiceTests : MatchRun
{
    /// <summary>Both lobbies in the round, each with a crewmate; both hosts dead, each by a MouthDog it spawns, which stays for its crewmate
    /// (a crewmate's `die` is re-sent until it dies: the first one does not always kill).</summary>
    async Task<(HostProcess A, HostProcess B, HostProcess CrewA, HostProcess CrewB)> Round(string crewB = "")
    {
        var (a, b, _) = await Launch(crewA: "", crewB: crewB);
        Until(s => s.Phase == MatchPhase.Playing);
        foreach (var host in new[] { a, b }) host.Expect(@"\[level\] .*landed, doors open", "level");
        foreach (var host in new[] { a, b }) host.Send("die MouthDog").Expect(@"\[life\] slot 0 \(me\) dead");
        return (a, b, Crew["A"], Crew["B"]);
    }

    /// <summary>The speaker speaks for 3 s; each listener hears 2 s of it, from 0.6 s on (once the half second of audio a listener may still hold has played); the levels they print.</summary>
    static double[] Speak(HostProcess speaker, params HostProcess[] listeners)
    {
        speaker.Send("speak 3").Expect(@"\[player\] speaks");
        foreach (var l in listeners) l.Send("wait 0.6", "hear 2");
        var levels = listeners.Select(l => double.Parse(l.Expect(@"\[audio\] level (\S+)").Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
        speaker.Expect(@"\[player\] stopped speaking");
        return levels;
    }

    [Fact]
    public async Task A_dead_crewmate_in_A_is_heard_by_Bs_dead_host_and_crewmate_not_by_the_living()
    {
        var (_, b, crewA, crewB) = await Round();
        crewA.Expect(@"\[life\] slot 1 \(me\) dead", "die MouthDog");
        var heard = Speak(crewA, b, crewB);
        Assert.True(heard[0] > 0.05, "B's dead host heard " + heard[0]);
        Assert.Equal(0, heard[1]);
        crewB.Expect(@"\[life\] slot 1 \(me\) dead", "die MouthDog");
        Assert.True(Speak(crewA, crewB)[0] > 0.05);
    }

    [Fact]
    public async Task Living_speakers_mute_and_microphone_off_are_not_relayed_and_volume_scales_playback()
    {
        var (_, b, crewA, crewB) = await Round("[Voice]\nDeadChatVolume = 0.25\n");
        Assert.Equal(0, Speak(crewA, b)[0]);
        crewA.Expect(@"\[life\] slot 1 \(me\) dead", "die MouthDog");
        crewB.Expect(@"\[life\] slot 1 \(me\) dead", "die MouthDog");
        var heard = Speak(crewA, b, crewB);
        Assert.InRange(heard[1] / heard[0], 0.15, 0.35);
        crewA.Send("mute on").Expect(@"\[player\] mute on");
        Assert.Equal(0, Speak(crewA, b)[0]);
        crewA.Send("mute off", "mic off").Expect(@"\[player\] mic off");
        Assert.Equal(0, Speak(crewA, b)[0]);
    }
}
