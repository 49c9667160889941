/*
 * Runs solo practice through the example host. Game builds a temp game folder whose config enables
 * the match and solo practice, and Saves lists the files the plug-in writes to practice-saves. The
 * tests send script lines and wait for log lines, reading the demon screen notices, the screen
 * text and the terminal. They check the credits paid for scrap on the tray, saving and restarting,
 * the terminal's queued test commands and their value range, and a lobby whose extra player blocks
 * practice until that player leaves.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>Solo practice (Match/Enabled and Testing/SoloPractice) played through the example host, line by line.</summary>
public class PracticeTests
{
    static string Game()
    {
        var game = Path.Combine(Path.GetTempPath(), "dc-practice-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", "DemonCompany.Mod.cfg"), "[Match]\nEnabled = true\n\n[Testing]\nSoloPractice = true\n");
        return game;
    }

    /// <summary>
    /// Directory.GetFiles throws if the plug-in never created the practice-saves folder.
    /// </summary>
    static string[] Saves(string game) => Directory.GetFiles(Path.Combine(game, "BepInEx", "config", "DemonCompany", "practice-saves"));

    [Fact]
    public void Scrap_on_the_tray_credits_both_balances_once_and_is_saved_and_a_restart_practises_afresh()
    {
        var game = Game();
        using (var host = new HostProcess(game, null))
        {
            host.Expect(@"\[notice\] DemonCompany.Screen: DEMON TEST SOLO .* 0 credits");
            host.Send("screen").Expect(@"TEST SOLO · CREWMATE · 0 crédits .* TEST SOLO : F7 change de cote, F8 cree du butin\. Aucun coordinateur\.");
            host.Send("look").Expect(@"terminal at .*, 100 credits");
            // F8 creates scrap, and picking it up shows its value of 100.
            host.Send("press F8", "wait 0.5", "pick Big bolt").Expect(@"holding Big bolt \(value 100\)");
            host.Send("wait 0.5", "drop tray").Expect(@"\[notice\] DemonCompany.Screen: .* 100 credits");
            host.Send("wait 1.5", "look").Expect(@"terminal at .*, 200 credits");
            // The bolt was consumed by the tray, so it cannot be credited a second time.
            host.Send("pick Big bolt").Expect(@"no Big bolt here");
            host.Send("type dvd balance").Expect(@"\[terminal\] Credits : 100$");
            host.Send("leave", "save", "look").Expect(@"terminal at .*, 200 credits");
            // Over the whole run, the only distinct credit values on the screen are 0 and 100, so
            // the scrap was paid once.
            var shown = Regex.Matches(host.Quit(), @"Screen: .*\| (\d+) credits").Select(m => m.Groups[1].Value).Distinct();
            Assert.Equal(new[] { "0", "100" }, shown);
        }
        var saved = Assert.Single(Saves(game));
        Assert.Contains("GroupCredits\tv1\tv200", File.ReadAllText(saved));
        using (var host = new HostProcess(game, null))
        {
            host.Send("wait 1", "look").Expect(@"terminal at .*, 100 credits");
            host.Send("screen").Expect(@"TEST SOLO · CREWMATE · 0 crédits");
            host.Quit();
        }
        // The second run adds its own save file instead of overwriting the first.
        Assert.Equal(2, Saves(game).Length);
        Assert.Contains("GroupCredits\tv1\tv200", File.ReadAllText(saved));
    }

    [Fact]
    public void Practice_commands_queue_at_the_terminal_and_refuse_bad_values_and_scrap_on_the_demon_side()
    {
        using var host = new HostProcess(Game(), null);
        host.Expect(@"\[notice\] DemonCompany.Screen: DEMON TEST SOLO");
        host.Send("type dvd test help").Expect(@"dvd test item \[valeur\]");
        // The value 10001 is queued without complaint. It is checked only when the action runs
        // after leaving the terminal, which reports the range 1 to 10000.
        host.Send("type dvd test item 10001").Expect(@"action prete\. Quitte le terminal");
        host.Send("leave", "wait 0.5", "screen").Expect(@"CREWMATE .* Valeur autorisee : 1 a 10000\.");
        host.Send("type dvd test demon").Expect(@"action prete");
        // On the demon side, F8 makes no scrap and the screen says to switch sides with F7.
        host.Send("leave", "wait 0.5", "press F8", "wait 0.5", "screen").Expect(@"DÉMON .* Passe cote Crewmate avec F7 pour creer du butin\.");
        host.Send("press F6", "click Créer du butin").Expect(@"no enabled button: Créer du butin");
        host.Send("click Passer côté Crewmate · F7").Expect(@"clicked Passer");
        // A value of 0 keeps the create button disabled, and 42 enables it.
        host.Send("press F6", "fill 0", "click Créer du butin").Expect(@"no enabled button: Créer du butin");
        host.Send("fill 42", "click Créer du butin").Expect(@"clicked Créer du butin");
        host.Send("wait 0.5", "screen").Expect(@"CREWMATE .* objet cree, valeur 42\.");
        host.Send("press F7", "wait 0.5", "screen").Expect(@"DÉMON .* cote demon\.");
        host.Quit();
    }

    [Fact]
    public void A_lobby_with_another_player_is_refused_until_it_leaves()
    {
        using var host = new HostProcess(Game(), null);
        // The lobby address is read from the host's log so that a second host without plug-ins can
        // join it.
        var address = host.Expect(@"lobby listens on (\S+)").Groups[1].Value;
        host.Expect(@"\[notice\] DemonCompany.Screen: DEMON TEST SOLO");
        using (var crewmate = new HostProcess(Game(), null, "--no-plugins", "--join", address))
        {
            crewmate.Expect(@"joined the lobby");
            host.Send("wait 1", "press F6", "screen").Expect(@"Le test solo demande un lobby heberge avec un seul joueur\.");
            // While a second player is in the lobby, F8 creates no scrap.
            host.Send("press F6", "press F8", "wait 0.5", "pick Big bolt").Expect(@"no Big bolt here");
            crewmate.Quit();
        }
        // Once the other player has quit, the practice screen returns.
        host.Send("wait 1", "screen").Expect(@"TEST SOLO · CREWMATE .* Aucun coordinateur\.");
        host.Quit();
    }
}
