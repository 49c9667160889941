using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>The ship teleporters in the competitive mode, through the plug-in as the example host loads it.</summary>
public sealed class TeleporterTests : MatchRun
{
    string Game => Path.Combine(Folder, "game");

    [Fact]
    public async Task The_return_beam_drops_held_scrap_until_the_team_buys_the_teleporter_upgrade()
    {
        Options.Products.ForEach(p => p.Price = 0);
        var (a, _, _) = await Launch();
        Until(s => s.Phase == MatchPhase.Playing);
        // A's only player (slot 0, whom the monitor follows) fetches scrap from the level.
        foreach (var upgrade in new[] { false, true })
        {
            a.Send("leave", "near Big bolt", "pick Big bolt");
            a.Expect(@"\[player\] holding Big bolt");
            a.Send("teleport return", "wait 2", "look");
            a.Expect(@"\[look\] player holds " + (upgrade ? "Big bolt" : "nothing") + ", in the ship");
            if (upgrade) break;
            a.Send("type dvd buy teleporter");
            Until(s => s.Teams["A"].TeleporterRetention);
        }
    }

    [Fact]
    public void Hosting_in_the_mode_places_both_teleporters_and_puts_a_moved_inverse_one_back()
    {
        using (var host = new HostProcess(Game, "[Match]\nEnabled = true\n"))
        {
            host.Send("look");
            host.Expect(@"\[look\] return teleporter at \(-2\.40, 0\.00, 1\.50\)");
            host.Expect(@"\[look\] inverse teleporter at \(2\.40, 0\.00, 1\.00\)");
            host.Send("save");
            host.Quit();
        }
        // Without the mode the save's teleporters can be moved, as in an ordinary game.
        using (var host = new HostProcess(Game, "[Match]\nEnabled = false\n"))
        {
            host.Send("move inverse 1 0 -1");
            host.Expect(@"\[player\] moved the inverse teleporter to \(3\.40, 0\.00, 0\.00\)");
            host.Send("move return 0 0 -1");
            host.Expect(@"\[player\] moved the return teleporter to \(-2\.40, 0\.00, 0\.50\)");
            host.Send("save");
            host.Quit();
        }
        using (var host = new HostProcess(Game, "[Match]\nEnabled = true\n"))
        {
            host.Send("look");
            host.Expect(@"\[look\] return teleporter at \(-2\.40, 0\.00, 0\.50\)");
            host.Expect(@"\[look\] inverse teleporter at \(2\.40, 0\.00, 1\.00\)");
            host.Quit();
        }
    }
}
