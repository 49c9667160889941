/*
 * These probes exercise the mod inside the running game and report only through log lines with
 * fixed prefixes. UnityNetworkProbe makes one WebSocket round trip to the coordinator and checks
 * the first frame it gets back. UnityLocalProbe, once Unity starts the component, loads the LAN
 * init scene and the main menu, hosts a lobby on loopback and checks the new save. It then runs a
 * custom terminal command by reflection and, depending on command-line flags, chains into further
 * probes. MatchProbe plays a match by issuing terminal commands as the TeamView phase advances.
 * Every wait polls in real time against a deadline, and every failure goes through Fail, which
 * only logs.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;
using Unity.Netcode;
using UnityEngine;

namespace DemonCompany.Mod;

internal static class UnityNetworkProbe
{
    /// <summary>
    /// One 15-second token covers connect, receive and send together. Any exception, including
    /// cancellation at the timeout, is caught and logged as a probe failure.
    /// </summary>
    public static async System.Threading.Tasks.Task RunAsync(ModOptions options, ManualLogSource log)
    {
        try
        {
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var socket = new System.Net.WebSockets.ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + options.Token.Value);
            // Trailing slashes are trimmed from the coordinator value, so a value ending in "/"
            // still gives exactly one slash before "ws".
            await socket.ConnectAsync(new Uri(options.Coordinator.Value.TrimEnd('/') + "/ws/" + options.Team.Value), timeout.Token);
            var frame = Wire.Decode<ServerFrame>(await WebSocketWire.ReceiveAsync(socket, timeout.Token));
            // The first frame must carry the current protocol and this instance's configured match id.
            if (frame.Protocol != ProtocolInfo.CurrentVersion || frame.View?.MatchId != options.MatchId.Value) throw new InvalidDataException("Probe handshake mismatch.");
            // Sending one message checks the outbound direction as well before success is logged.
            await WebSocketWire.SendAsync(socket, "ping", timeout.Token);
            log.LogInfo("UNITY_WEBSOCKET_PROBE_OK protocol=" + frame.Protocol);
            // Abort drops the socket at once, without a close handshake.
            socket.Abort();
        }
        catch (Exception exception) { log.LogError("UNITY_WEBSOCKET_PROBE_FAILED " + exception); }
    }
}

internal sealed class UnityLocalProbe : MonoBehaviour
{
    private void Awake()
    {
        GameRuntime.Instance?.Log.LogInfo("UNITY_LOCAL_PROBE_CREATED active=" + gameObject.activeInHierarchy + " enabled=" + enabled);
    }

    /// <summary>
    /// Returning IEnumerator makes Unity run Start as a coroutine, so the scene loads and timed
    /// waits below suspend it rather than block.
    /// </summary>
    private System.Collections.IEnumerator Start()
    {
        GameRuntime.Instance?.Log.LogInfo("UNITY_LOCAL_PROBE_BEGIN");
        yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("InitSceneLANMode");
        // Real-time waits ignore Time.timeScale, so they keep running even if the game pauses
        // time.
        yield return new WaitForSecondsRealtime(2);
        var game = GameNetworkManager.Instance;
        // The game manager must exist with disableSteam set; otherwise the probe logs a failure
        // and stops.
        if (game == null || !game.disableSteam) { Fail("Native LAN scene did not initialize."); yield break; }
        // If the loaded menu is still the init-scene menu, the main menu is loaded, followed by
        // another two-second wait.
        if (FindObjectOfType<MenuManager>()?.isInitScene == true)
        {
            yield return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("MainMenu");
            yield return new WaitForSecondsRealtime(2);
        }
        var menu = FindObjectOfType<MenuManager>();
        if (menu == null || menu.isInitScene || menu.menuButtons == null || menu.loadingScreen == null)
        {
            Fail("Native main menu is not ready for hosting."); yield break;
        }
        // Each run writes to a new GUID-named save file. The credit and version checks below
        // therefore read a save that this lobby just created.
        string directory = Path.Combine(Paths.ConfigPath, "DemonCompany", "probe-saves");
        Directory.CreateDirectory(directory);
        game.currentSaveFileName = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".es3");
        var transport = NetworkManager.Singleton.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
        // Team "A" listens on one port and any other team value on another, so an A instance and a
        // non-A instance can host side by side on 127.0.0.1.
        transport.ConnectionData.Port = GameRuntime.Instance.Options.Team.Value == "A" ? (ushort)18551 : (ushort)18552;
        transport.ConnectionData.Address = "127.0.0.1";
        transport.ConnectionData.ServerListenAddress = "127.0.0.1";
        game.lobbyHostSettings = new HostSettings(
            GameRuntime.Instance.PracticeEnabled ? "DemonCompany test solo" : "DemonCompany local diagnostic", false, "");
        game.StartHost();
        // Hosting has 45 real-time seconds to produce a view, a Terminal and the cabin object.
        float deadline = Time.realtimeSinceStartup + 45;
        while (Time.realtimeSinceStartup < deadline)
        {
            var runtime = GameRuntime.Instance;
            // A runtime fault ends the probe at once and logs the runtime's notice as the failure.
            if (runtime?.Faulted == true) { Fail(runtime.Notice); yield break; }
            if (runtime?.View != null && FindObjectOfType<Terminal>() != null && GameObject.Find("DemonCompany.Cabin") != null)
            {
                var terminal = FindObjectOfType<Terminal>();
                // The screen text and typed count are saved here so that the finally block
                // restores them, whichever check fails.
                string screen = terminal.screenText.text; int typed = terminal.textAdded;
                try
                {
                    // A new lobby must show 100 credits both in memory and in the save file. The
                    // -1 default makes a missing key fail the check too.
                    if (terminal.groupCredits != 100 ||
                        ES3.Load<int>("GroupCredits", game.currentSaveFileName, -1) != 100)
                        throw new InvalidOperationException("A new lobby did not initialize and save 100 terminal credits.");
                    if (ES3.Load<int>("FileGameVers", game.currentSaveFileName, 0) != game.gameVersionNum)
                        throw new InvalidOperationException("The lobby save has no native game version.");
                    // textAdded is 11 because "dvd balance" has 11 characters, so the parser sees
                    // the whole string as typed input.
                    terminal.screenText.text = "dvd balance"; terminal.textAdded = 11;
                    // ParsePlayerSentence is non-public and is invoked by reflection; the node it
                    // returns must mention "Credits".
                    var parse = typeof(Terminal).GetMethod("ParsePlayerSentence",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var node = (TerminalNode)parse.Invoke(terminal, null);
                    if (!node.displayText.Contains("Credits")) throw new InvalidOperationException("Custom terminal command did not return a balance.");
                    // The logged coordinator flag is true exactly when practice mode is off.
                    NativeLeverProbe.Run(runtime); runtime.Log.LogInfo("UNITY_LOCAL_PROTOTYPE_OK nativeLAN=true cabin=true coordinator=" + (!runtime.PracticeEnabled).ToString().ToLowerInvariant() + " terminalCommand=true gameVersion=" + game.gameVersionNum);
                }
                catch (Exception exception)
                {
                    Fail(exception.ToString());
                }
                finally
                {
                    terminal.screenText.text = screen; terminal.textAdded = typed;
                }
                // The catch only logs, so these flags are checked whether or not the checks above
                // passed. Each chosen probe finishes before the next one starts, and the coroutine
                // then ends without a timeout failure.
                if (Environment.GetCommandLineArgs().Contains("--dvd-practice-probe"))
                    yield return SoloPracticeProbe.Run(runtime);
                if (Environment.GetCommandLineArgs().Contains("--dvd-cabin-probe"))
                    yield return CabinPhysicsProbe.Run(runtime);
                if (Environment.GetCommandLineArgs().Contains("--dvd-match-probe"))
                    yield return MatchProbe(runtime);
                yield break;
            }
            // Polls every half second until the deadline.
            yield return new WaitForSecondsRealtime(.5f);
        }
        Fail("Local prototype initialization timed out.");
    }

    private static void Fail(string error) { GameRuntime.Instance?.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED " + error); }

    /// <summary>
    /// The per-round fields let each terminal command fire once per round. When view.Round changes,
    /// they reset, while ready and the proof, leave and retention rounds persist across rounds.
    /// </summary>
    private static System.Collections.IEnumerator MatchProbe(GameRuntime runtime)
    {
        bool threeRounds = Environment.GetCommandLineArgs().Contains("--dvd-three-round-probe");
        // The three-round run gets 450 seconds, and a single-round run gets 150.
        float deadline = Time.realtimeSinceStartup + (threeRounds ? 450 : 150);
        bool ready = false; int pickedMoon = -1; bool launched = false; bool injected = false;
        int observedRound = 0; int proofRound = 0; int leftRound = 0; int retainedRound = 0;
        float proofAt = 0; string probeEnemy = null;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (runtime.Faulted) { Fail(runtime.Notice); yield break; }
            var view = runtime.View;
            // The probe acts only when there are players and the coordinator has nothing pending.
            // With a null coordinator, the comparison `null == 0` is false, so the probe just
            // waits.
            if (view != null && view.Players.Count > 0 && runtime.Coordinator?.PendingCount == 0)
            {
                if (observedRound != view.Round)
                {
                    observedRound = view.Round; pickedMoon = -1; injected = launched = false; probeEnemy = null;
                }
                // A finished three-round match passes only if no EnemyAI is left after returning
                // to the ship.
                if (threeRounds && view.Phase == MatchPhase.Finished && StartOfRound.Instance.inShipPhase)
                {
                    if (FindObjectsOfType<EnemyAI>().Length != 0) { Fail("Enemies survived the final native cleanup."); yield break; }
                    runtime.Log.LogInfo("UNITY_THREE_ROUND_PROBE_OK team=" + view.Team + " rounds=3 results=" + view.Results?.Count);
                    yield break;
                }
                // Ready is sent once per probe run, not once per round, because ready is never
                // reset.
                if (view.Phase == MatchPhase.Lobby && !ready) { runtime.TerminalCommand("dvd ready"); ready = true; }
                if (view.Phase == MatchPhase.Selection && view.SelectionTeam == view.Team)
                {
                    // The first available moon is chosen. It is sent again only when a different
                    // moon heads the list.
                    int moon = view.AvailableMoons.First();
                    if (moon != pickedMoon) { runtime.TerminalCommand("dvd moon " + moon); pickedMoon = moon; }
                }
                // Only team A requests launch, once per round.
                if (view.Phase == MatchPhase.Loading && view.CanLaunch && view.Team == "A" && !launched)
                { runtime.TerminalCommand("dvd launch"); launched = true; }
                if (view.Phase == MatchPhase.Playing && !StartOfRound.Instance.inShipPhase)
                {
                    // Team A spawns one Crawler at the first inside AI node and records the id
                    // from its EnemyTag. injected is set only once a spawn is attempted, so a
                    // missing type or missing nodes lead to a retry on the next poll.
                    if (view.Team == "A" && !injected)
                    {
                        var type = runtime.Spawns.FindType("Crawler");
                        var nodes = RoundManager.Instance.insideAINodes;
                        if (type != null && nodes != null && nodes.Length > 0)
                        {
                            NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(nodes[0].transform.position, 0, -1, type);
                            if (reference.TryGet(out var networkObject)) probeEnemy = networkObject.GetComponent<EnemyTag>()?.Event.Id;
                            injected = true;
                        }
                    }
                    // When probeEnemy is known, only that Crawler counts. Otherwise, as on non-A
                    // teams, any natural-origin Crawler counts.
                    var natural = FindObjectsOfType<EnemyTag>().FirstOrDefault(tag =>
                        tag.Event.Origin == SpawnOrigin.Natural && tag.Event.EnemyType == "Crawler" &&
                        (probeEnemy == null || tag.Event.Id == probeEnemy));
                    // Proof is logged at most once per round. Team A needs its own spawn first,
                    // while other teams only need to see a matching Crawler.
                    if (natural != null && ((view.Team != "A") || injected) && proofRound != view.Round)
                    {
                        proofRound = view.Round; proofAt = Time.realtimeSinceStartup;
                        runtime.Log.LogInfo("UNITY_TWO_WORLD_PROBE_OK team=" + view.Team + " checksum=" + runtime.Generation.LastChecksum +
                            " natural=" + natural.Event.Id + " round=" + view.Round);
                        if (!threeRounds) yield break;
                    }
                    // After proof, once the ship has landed, the probe sends leave. Team A waits 1
                    // second after proof and other teams wait 30, and leftRound stops the command
                    // from repeating.
                    if (threeRounds && proofRound == view.Round && leftRound != view.Round &&
                        StartOfRound.Instance.shipHasLanded &&
                        Time.realtimeSinceStartup - proofAt >= (view.Team == "A" ? 1 : 30))
                    { runtime.TerminalCommand("dvd leave"); leftRound = view.Round; }
                    // For team A, once its own round is finished while the runtime holds a
                    // reference, the probe checks once per round that the reference world is still
                    // loaded.
                    if (threeRounds && view.Team == "A" && view.FinishedOwnRound && runtime.HoldingReference &&
                        retainedRound != view.Round)
                    {
                        // The sceneCount check comes first, so GetSceneAt(1) is never called when
                        // only one scene exists.
                        if (UnityEngine.SceneManagement.SceneManager.sceneCount < 2 || !UnityEngine.SceneManagement.SceneManager.GetSceneAt(1).isLoaded ||
                            RoundManager.Instance.insideAINodes == null ||
                            !RoundManager.Instance.insideAINodes.Any(node => node != null))
                        { Fail("Reference scene or AI nodes unloaded before the other team finished."); yield break; }
                        retainedRound = view.Round;
                        runtime.Log.LogInfo("UNITY_REFERENCE_RETENTION_OK round=" + view.Round + " sceneLoaded=true aiNodes=true");
                    }
                }
            }
            yield return new WaitForSecondsRealtime(.5f);
        }
        // Reached only if the deadline passes without any success or failure exit above.
        Fail("Two-world generation / native spawn replication timed out.");
    }
}
