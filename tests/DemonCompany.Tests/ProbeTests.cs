/*
 * Runs the plug-in's two probe flags through a HostProcess over a throwaway game folder and checks
 * the marker lines each prints. The local probe must pass its player-loop line and end in an OK
 * prototype line. The UI preview must succeed once, then fail after its output folder is replaced
 * by a file.
 */
using Xunit;

namespace DemonCompany.Tests;

/// <summary>The plug-in's self-checks, started by their command-line flags through the example host.</summary>
public class ProbeTests
{
    [Fact]
    public void Local_probe_hosts_a_practice_lobby_and_ends_in_its_OK_line()
    {
        var game = Directory.CreateTempSubdirectory("probe").FullName;
        try
        {
            using var host = new HostProcess(game, "[Match]\nEnabled = true\n\n[Testing]\nSoloPractice = true\n", "--dvd-local-probe");
            host.Expect("UNITY_PLAYER_LOOP_OK");
            // The pattern accepts OK or FAILED, so a FAILED line also matches and then fails the
            // prefix check with its own text. The prefix requires native LAN and the cabin, with
            // no coordinator.
            Assert.StartsWith("UNITY_LOCAL_PROTOTYPE_OK nativeLAN=true cabin=true coordinator=false", host.Expect("UNITY_LOCAL_PROTOTYPE_(OK|FAILED).*").Value);
            host.Quit();
        }
        finally { Directory.Delete(game, true); }
    }

    [Fact]
    public void Ui_preview_ends_in_OK_after_its_pages_and_in_FAILED_when_its_folder_is_blocked()
    {
        var game = Directory.CreateTempSubdirectory("probe").FullName;
        try
        {
            using (var host = new HostProcess(game, null, "--dvd-ui-preview"))
            {
                host.Expect(@"UNITY_UI_PREVIEW_OK pages=8 ");
                // It has stopped drawing: the screen is empty.
                host.Send("screen").Expect(@"^\[screen\] $");
                host.Quit();
            }
            var previews = Path.Combine(game, "BepInEx", "config", "DemonCompany", "ui-previews");
            // An empty file now sits where the previews folder was, so the folder can't be made
            // again, and the second run must report FAILED.
            Directory.Delete(previews, true);
            File.WriteAllText(previews, "");
            using var blocked = new HostProcess(game, null, "--dvd-ui-preview");
            blocked.Expect(@"UNITY_UI_PREVIEW_FAILED ");
            blocked.Quit();
        }
        finally { Directory.Delete(game, true); }
    }
}
