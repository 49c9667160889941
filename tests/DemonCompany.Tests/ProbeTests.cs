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
            Assert.StartsWith("UNITY_LOCAL_PROTOTYPE_OK nativeLAN=true cabin=true coordinator=false", host.Expect("UNITY_LOCAL_PROTOTYPE_(OK|FAILED).*").Value);
            host.Quit();
        }
        finally { Directory.Delete(game, true); }
    }
}
