using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>The ship teleporters in the competitive mode, through the plug-in as the example host loads it.</summary>
public sealed class TeleporterTests : MatchRun
{
    string Game => Path.Combine(Folder, "game");

    [Fact]
    public async Task A_crewmate_holding_scrap_keeps_it_through_the_inverse_teleporter()
    {
        var (a, _, _) = await Launch(crewA: "");
        Until(s => s.Phase == MatchPhase.Playing);
        var crew = Crew["A"];
        CarryScrapIntoShip(crew);
        var at = crew.Send("look").Expect(@"player at \((\S+), (\S+), (\S+)\)");
        crew.Send(Walk(2.4f - P(at, 1), 0, 1 - P(at, 3)), "look").Expect(@"\[look\] player holds Big bolt, in the ship");
        crew.Send("teleport inverse", "wait 1", "look").Expect(@"\[look\] player holds Big bolt, inside the facility");
        a.Expect(@"\[look\] slot 1 holds Big bolt, inside the facility", "look");
    }

    [Fact]
    public async Task The_return_beam_drops_held_scrap_until_the_team_buys_the_teleporter_upgrade()
    {
        Options.Products.ForEach(p => p.Price = 0);
        var (a, _, _) = await Launch();
        Until(s => s.Phase == MatchPhase.Playing);
        // A's only player (slot 0, whom the monitor follows) fetches scrap from the level.
        foreach (var upgrade in new[] { false, true })
        {
            // The demon's confinement may bring it back to its cabin between near and pick: then it goes again.
            for (var tries = 1; a.Send("leave", "near Big bolt", "pick Big bolt").Expect(@"\[player\] (holding|could not pick up) Big bolt").Groups[1].Value != "holding"; tries++)
                Assert.True(tries < 5);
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
