/*
 * Plays rounds between two example hosts, teams A and B, through the MatchRun base. Each test
 * drives host and crewmate processes with script lines, matches their log lines with regular
 * expressions, and waits on the coordinator's match state with Until. Options is edited before
 * Launch: every price is zeroed, and cooldowns, durations and limits are adjusted, so purchases
 * depend only on the rules under test. Each purchase is followed from a demon's terminal or menu
 * to its effect, either on the other team's level or on an ally. The results are checked both in
 * the hosts' logs and in the coordinator's scores, dead lists and purchase records.
 */
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Two example hosts and the coordinator in a round: purchases, deaths and kills.</summary>
public sealed class MatchPlayTests : MatchRun
{
    /// <summary>
    /// Single throws unless exactly one product has the id, so a missing catalogue entry fails the
    /// test during setup.
    /// </summary>
    ProductDefinition Product(string id) => Options.Products.Single(p => p.Id == id);

    [Fact]
    public async Task A_bought_monsters_spawn_in_B_and_killing_B_crewmate_counts_a_kill_for_A()
    {
        Options.Products.ForEach(p => p.Price = 0);
        var (a, b, _) = await Launch(crewA: "", crewB: "");
        Until(s => s.Phase == MatchPhase.Playing);
        a.Send("type dvd buy crawler");
        // Group 1 is the spawn id and group 2 the network id. The crewmate's log later shows the
        // same network id, which ties both installations to one enemy.
        var id = b.Expect(@"Spawn origin=Demon id=(\w+) enemy=Crawler network=(\d+)");
        var crew = Crew["B"];
        crew.Expect(@"\[enemy\] Crawler at");
        crew.Send("die Crawler");
        crew.Expect($@"\[player\] meets Crawler \(network id {id.Groups[2].Value}\)");
        crew.Expect(@"\[life\] slot 1 \(me\) dead");
        b.Expect(@"\[life\] slot 1 dead");
        // The state that shows A's kill in round 1 is also the one checked for B's death count and
        // dead list.
        var state = Until(s => s.Rounds[0].Scores["A"].Kills == 1);
        Assert.Equal(1, state.Rounds[0].Scores["B"].Deaths);
        Assert.Single(state.Teams["B"].DeadPlayers);
        // On B's crew page of the F6 menu, the dead crewmate's label must read as out of action.
        b.Send("press F6").Send("click Équipage").Send("screen");
        b.Expect(@"\[screen\] label .* HORS COMBAT$", "screen");
        // The outside monster, from the Arsenal's summons (the crawler's cooling down), comes at an outside AI node.
        a.Send("press F6", "click Invocations", "click Invoquer").Expect(@"\[host\] clicked Invoquer");
        b.Expect(@"Spawn origin=Demon id=\w+ enemy=MouthDog");
        // The second coordinate of the position must read 0.00.
        b.Expect(@"\[enemy\] MouthDog at \(\S+, 0\.00, ");
    }

    [Fact]
    public async Task Stamina_scales_the_crewmates_sprint_time_and_revive_brings_it_back_on_both_installations()
    {
        Options.Products.ForEach(p => p.Price = 0);
        // A zero cooldown lets stamina be tried again while the ally is dead, so the refusal comes
        // from the life state and not from the cooldown.
        Product("stamina").CooldownSeconds = 0;
        Product("boost").DurationSeconds = 6;
        var (a, b, _) = await Launch(crewA: "", crewB: "");
        Until(s => s.Phase == MatchPhase.Playing);
        var crew = Crew["B"];
        crew.Send("look").Expect(@"sprint time 5\.00 s");
        // Permanent stamina from the Arsenal page, for the ally chosen there; revive waits for a death.
        b.Send("press F6", "click Soutien", "click Player 2");
        // Before the purchase, one button on the support page is already disabled with the label
        // for an ally who is alive or unavailable.
        b.Expect(@"\[screen\] button .*\(off\) Allié vivant ou indisponible$", "screen");
        b.Send("click Acheter pour l’allié").Expect(@"\[host\] clicked Acheter pour l’allié");
        b.Send("press F6");
        crew.Expect(@"sprint time 6\.00 s", "look");
        b.Send("type dvd buy boost");
        crew.Expect(@"sprint time 9\.00 s", "look");
        crew.Expect(@"sprint time 6\.00 s", "look");
        a.Send("type dvd buy crawler");
        crew.Expect(@"\[enemy\] Crawler at");
        crew.Send("die Crawler").Expect(@"\[life\] slot 1 \(me\) dead");
        Until(s => s.Teams["B"].DeadPlayers.Count == 1);
        // Stamina is refused now because its target is dead, and the refusal is read from B's
        // screen.
        b.Send("type dvd buy stamina", "press F6");
        b.Expect("Commande refusee : Target is not in the required life state.", "screen");
        // Revive targets slot 1, the crewmate who died.
        b.Send("press F6", "type dvd buy revive 1");
        b.Expect(@"\[life\] slot 1 alive");
        crew.Expect(@"\[life\] slot 1 \(me\) alive");
        crew.Expect(@"stamina: sprint time 6\.00 s", "look");
        // The revived crewmate is back in the ship with empty hands.
        crew.Send("look").Expect(@"player holds nothing, in the ship");
        // The coordinator's dead list for B must also empty, not only the two hosts' logs.
        Until(s => s.Teams["B"].DeadPlayers.Count == 0);
    }

    [Fact]
    public async Task The_engine_and_the_menu_refuse_what_the_rules_forbid_and_the_journal_lists_the_purchases()
    {
        Options.Products.ForEach(p => p.Price = 0);
        // Only the dog costs anything, and the team has no credits for it. It is refused for
        // credits and later shows 500 CR missing.
        Product("dog").Price = 500;
        Product("stamina").CooldownSeconds = 0;
        // With a round cap of 5, the successful buys in the table are two staminas, a boost, a
        // teleporter and a crawler. The second crawler therefore meets the round cap.
        Options.MaximumPurchasesPerRound = 5;
        var (a, _, _) = await Launch(crewA: "");
        Until(s => s.Phase == MatchPhase.Playing);
        var crew = Crew["A"];
        crew.Send("press F6");
        // On the crewmate's own menu, the button is disabled as reserved for the demon.
        crew.Expect(@"\[screen\] button .*\(off\) Réservé au démon$", "screen");
        crew.Send("press F6", "type dvd buy crawler");
        // The crewmate's terminal buy is refused, and that refusal shows on host A's screen.
        a.Send("press F6").Expect("Commande refusee : Only the demon can buy.", "screen");
        a.Send("press F6");
        var bought = 0;
        // Each pair holds a buy argument and the refusal text expected. An empty text means the
        // buy must succeed. The third stamina meets the product's own round limit, and the second
        // boost meets its cooldown.
        foreach (var (buy, refusal) in new[] {
            ("dog", "Insufficient credits."), ("stamina 0", "Choose an allied crewmate."),
            ("revive", "Target is not in the required life state."), ("stamina", ""), ("stamina", ""),
            ("stamina", "Product round limit reached."), ("boost", ""), ("boost", "Product cooldown active."),
            ("teleporter", ""), ("teleporter", "Teleporter upgrade already owned."), ("crawler", ""),
            ("crawler", "Round purchase limit reached.") })
        {
            a.Send("type dvd buy " + buy);
            // Once its delivery is acknowledged, no later receipt overwrites the next refusal's notice.
            if (refusal.Length == 0) { bought++; Until(s => s.Teams["A"].Purchases.Count == bought && s.Deliveries.All(d => d.Team != "A")); continue; }
            a.Send("press F6").Expect("Commande refusee : " + refusal, "screen");
            a.Send("press F6");
        }
        // Buying the teleporter sets TeleporterRetention in team A's state.
        Assert.True(Until(s => s.Teams["A"].Purchases.Count == 5).Teams["A"].TeleporterRetention);
        a.Send("press F6", "click Tout le catalogue");
        // Each disabled catalogue button gives its reason: missing credits for the dog, a reached
        // limit, a cooldown with the seconds left, and an upgrade already owned.
        foreach (var label in new[] { "500 CR manquants", "Limite atteinte", @"Recharge · \d+s", "Amélioration acquise" })
            a.Expect($@"\[screen\] button .*\(off\) {label}$", "screen");
        // The journal page counts all five purchases.
        a.Send("click Journal").Expect(@"\[screen\] label .* 5 achats enregistrés\.", "screen");
        a.Send("press F6", "type dvd history");
        a.Expect(@"\[terminal\] Manche 1 : teleporter - 0");
        // The balance is still 0 because every product bought was free.
        a.Send("type dvd balance").Expect(@"\[terminal\] Credits : 0");
    }
}
