/*
 * Loads the plug-in inside the example host process against a fresh temporary game folder and
 * inspects its stdout. Run writes one config file under BepInEx/config, starts HostProcess on the
 * folder, sends the script lines and returns the output of Quit together with the folder for file
 * checks. TokenConfig aims the plug-in at a loopback port with no listener, so the coordinator
 * link stays pending and the terminal, the menu and the config import can be checked without a
 * coordinator. PracticeConfig turns on solo practice instead, which needs no coordinator.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace DemonCompany.Tests;

/// <summary>The plug-in as the example host loads it: a temp game folder, a config, a stdin script.</summary>
public class PluginTests
{
    static string TokenConfig()
    {
        // A coordinator address nobody listens on: the link keeps waiting.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "[Match]\nEnabled = true\n\n[Network]\nCoordinator = ws://127.0.0.1:" + port +
            "\nMatchId = plugin-test-match\nTeam = A\nTeamToken = " + new string('t', 40) + "\n";
    }

    const string PracticeConfig = "[Match]\nEnabled = true\n\n[Testing]\nSoloPractice = true\n";

    /// <summary>Writes the config file, runs the host with the script on stdin, returns stdout and the game folder.</summary>
    static (string Output, string Game) Run(string configFile, string config, params string[] script)
    {
        // A GUID in the folder name keeps parallel tests apart.
        var game = Path.Combine(Path.GetTempPath(), "dc-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(game, "BepInEx", "config", configFile), config);
        using var host = new HostProcess(game, null);
        return (host.Send(script).Quit(), game);
    }

    [Fact]
    public void Legacy_config_is_imported_and_read_on_load()
    {
        // The config is written under the legacy file name. The plug-in must import it into
        // DemonCompany.Mod.cfg, keeping its values and adding its own setting-type comments.
        var (output, game) = Run("DemonVsDemon.Mod.cfg", TokenConfig());
        Assert.Contains("Loading [DemonCompany 0.2.7]", output);
        Assert.Contains("Previous mod configuration imported", output);
        Assert.Contains("Competitive mode enabled", output);
        Assert.Contains("Plugin loaded successfully.", output);
        var current = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "DemonCompany.Mod.cfg"));
        Assert.Contains("Enabled = true", current);
        Assert.Contains("MatchId = plugin-test-match", current);
        Assert.Contains("# Setting type: Boolean", current);
    }

    [Fact]
    public void Terminal_answers_dvd_commands_before_a_coordinator_view()
    {
        // Three commands produce exactly two waiting lines. With no view yet, the terminal still
        // answers, and the match is not blocked.
        var (output, _) = Run("DemonCompany.Mod.cfg", TokenConfig(), "type dvd help", "type dvd shop", "type dvd balance");
        Assert.Contains("[terminal] DEMONCOMPANY", output);
        Assert.Contains("dvd shop", output);
        Assert.Equal(2, Regex.Matches(output, @"\[terminal\] Connexion en attente\.").Count);
        Assert.DoesNotContain("MATCH BLOQUE", output);
    }

    [Fact]
    public void F6_opens_the_menu_with_inputs_locked_and_closes_it_restoring_them()
    {
        var (output, _) = Run("DemonCompany.Mod.cfg", TokenConfig(), "look", "press F6", "screen", "look", "press F6", "screen", "look");
        // There are three looks: before the menu opens, while it is open, and after it closes.
        var looks = Regex.Matches(output, @"\[look\] inputs: (.*)").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(new[] { "look free, move free, interact free", "look locked, move locked, interact locked", "look free, move free, interact free" }, looks);
        // Splitting on the look marker puts segment 1 after the first look, where the menu was
        // opened and drawn. Segment 2 comes after the second look, where the menu was closed and
        // drawn again.
        var screens = output.Split("[look] inputs:");
        Assert.Contains("Votre poste vous attend.", screens[1]);
        Assert.Contains("F6  ·  Fermer la console", screens[1]);
        Assert.DoesNotContain("Votre poste vous attend.", screens[2]);
    }

    [Fact]
    public void Demon_cabin_is_built_past_the_terminal_with_its_screen()
    {
        var (output, _) = Run("DemonCompany.Mod.cfg", PracticeConfig, "wait 1", "look");
        // Z reads the third coordinate with the invariant culture, so a decimal point parses in
        // any locale.
        static float Z(Match m) => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var terminal = Regex.Match(output, @"\[look\] terminal at \([^,]+, [^,]+, ([-\d.]+)\)");
        var screen = Regex.Match(output, @"\[look\] DemonCompany\.Screen at \([^,]+, [^,]+, ([-\d.]+)\): (.*)");
        Assert.True(terminal.Success && screen.Success, output);
        // The ship's door lies toward +z: the cabin's screen stands between the terminal and the door.
        Assert.InRange(Z(screen) - Z(terminal), 1f, 4f);
        Assert.Contains("F6 / dvd shop", screen.Groups[2].Value);
        Assert.Contains("[notice] DemonCompany.Screen:", output);
    }
}
