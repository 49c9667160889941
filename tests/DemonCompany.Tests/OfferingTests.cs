using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Offerings in a match round: a crewmate's installation gets the host's level and scrap, and its grab and drop go through the host.</summary>
public sealed class OfferingTests : MatchRun
{
    [Fact]
    public async Task A_crewmate_offers_level_scrap_on_the_tray_and_scrap_last_carried_by_the_demon_earns_nothing()
    {
        var (a, _, _) = await Launch(crewA: "");
        Until(s => s.Phase == MatchPhase.Playing);
        var crew = Crew["A"];
        var value = CarryScrapIntoShip(crew);
        Assert.InRange(value, 20, 60);
        crew.Send("drop tray").Expect(@"\[player\] dropped Big bolt");
        var state = Until(s => s.Offerings.Values.Any(o => o.Consumed));
        Assert.Equal(value, state.Teams["A"].Credits);
        a.Expect($@"\[notice\] DemonCompany.Screen: DEMON A \| MANCHE 1/3 \| {value} credits");
        foreach (var side in new[] { a, crew }) side.Expect($@"\[look\] terminal at .* {100 + value} credits", "look");
        foreach (var side in new[] { a, crew }) side.Expect(@"\[look\] scrap in the ship: $", "look");
        // The demon (A's host player) fetches scrap itself; confinement brings it back to its cabin with it (and may do so
        // between near and pick: then it goes again).
        for (var tries = 1; a.Send("near Big bolt", "pick Big bolt").Expect(@"\[player\] (holding|could not pick up) Big bolt").Groups[1].Value != "holding"; tries++)
            Assert.True(tries < 5);
        a.Send("wait 2", "drop tray").Expect(@"\[player\] dropped Big bolt");
        a.Send("wait 2", "look").Expect(@"\[look\] scrap in the ship: Big bolt \d+$");
        state = Until(_ => true);
        Assert.Single(state.Offerings);
        Assert.Equal(value, state.Teams["A"].Credits);
    }
}
