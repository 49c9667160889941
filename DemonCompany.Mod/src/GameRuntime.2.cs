using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using DunGen;
using HarmonyLib;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;
using Unity.Netcode;
using UnityEngine;

namespace DemonCompany.Mod
{
    internal sealed class EnemyMarkerInfo
    {
        public ulong NetworkId { get; set; }
        public SpawnOrigin Origin { get; set; }
        public string EnemyId { get; set; } = "";
    }

    internal sealed class LocalState
    {
        public List<EnemyMarkerInfo> Enemies { get; set; } = new();
        public TeamView? View { get; set; }
        public bool Connected { get; set; }
        public bool Faulted { get; set; }
        public string Notice { get; set; } = "";
        public List<LocalEffect> Effects { get; set; } = new();
        public Dictionary<ulong, int> Lives { get; set; } = new();
        public Dictionary<ulong, string> TerminalCodes { get; set; } = new();
    }

    internal sealed class LocalRequest
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Action { get; set; } = "";
        public string Argument { get; set; } = "";
        public ulong Target { get; set; }
        public int Round { get; set; }
        public int Life { get; set; }
        public string EnemyId { get; set; } = "";
        public bool DirectEnemyKill { get; set; }
    }

    internal sealed class LocalNetwork : IDisposable
    {
        private const string RequestName = "DemonCompany.Request.1";
        private const string StateName = "DemonCompany.State.1";
        private const string VoiceName = "DemonCompany.Voice.1";
        private readonly NetworkManager _network;
        private readonly GameRuntime _runtime;
        public HashSet<ulong> ModClients { get; } = new();
        public LocalNetwork(NetworkManager network, GameRuntime runtime)
        {
            _network = network; _runtime = runtime;
            network.CustomMessagingManager.RegisterNamedMessageHandler(RequestName, OnRequest);
            network.CustomMessagingManager.RegisterNamedMessageHandler(StateName, OnState);
            network.CustomMessagingManager.RegisterNamedMessageHandler(VoiceName, OnVoice);
            ModClients.Add(network.LocalClientId);
            // The server already listed itself on the line above. A client must announce itself so
            // the server learns it runs the mod.
            if (!network.IsServer) Request(new LocalRequest { Action = "hello" });
        }
        private void OnRequest(ulong sender, FastBufferReader reader)
        {
            // Clients silently drop requests; only the server handles them.
            if (!_network.IsServer) return;
            try
            {
                reader.ReadValueSafe(out string payload);
                // The length is checked before decoding. The throw lands in the catch below, so an
                // oversize request is logged and dropped.
                if (payload.Length > 4096) throw new InvalidDataException("Oversize local request.");
                var request = Wire.Decode<LocalRequest>(payload);
                // A hello only marks the sender as running the mod. It never reaches the runtime.
                if (request.Action == "hello") { ModClients.Add(sender); return; }
                _runtime.HandleRequest(sender, request);
            }
            catch (Exception exception) { _runtime.Log.LogWarning("Rejected local request: " + exception.Message); }
        }
        private void OnState(ulong sender, FastBufferReader reader)
        {
            // Only clients accept state, and only from the server. The host never feeds its own
            // broadcast back into itself.
            if (sender != NetworkManager.ServerClientId || _network.IsServer) return;
            try { reader.ReadValueSafe(out string payload); _runtime.ReceiveLocalState(Wire.Decode<LocalState>(payload)); }
            catch (Exception exception) { _runtime.Log.LogError("Local state decode failed: " + exception.Message); }
        }
        public void Request(LocalRequest request)
        {
            // On the host, requests skip the network and go straight to the runtime under the
            // host's own client id.
            if (_network.IsServer) { _runtime.HandleRequest(_network.LocalClientId, request); return; }
            Send(RequestName, NetworkManager.ServerClientId, Wire.Encode(request));
        }
        public void Publish(LocalState state)
        {
            if (!_network.IsServer) return;
            string payload = Wire.Encode(state);
            foreach (ulong client in _network.ConnectedClientsIds)
                if (client != _network.LocalClientId) Send(StateName, client, payload);
        }
        private void Send(string channel, ulong target, string json)
        {
            // Netcode writes a string as a length header plus two bytes per char, so 1,000 chars
            // need 2,008 bytes. `checked` makes an overflowing length throw instead of wrapping.
            // The 1 MiB cap throws before any buffer is allocated.
            int capacity = checked(json.Length * 2 + 8);
            if (capacity > 1048576) throw new InvalidDataException("Local state exceeds message limit.");
            using var writer = new FastBufferWriter(capacity, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(json);
            _network.CustomMessagingManager.SendNamedMessage(channel, target, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        private void OnVoice(ulong sender, FastBufferReader reader)
        {
            // Voice packets must be exactly 664 bytes. Any other length is dropped without being
            // read.
            if (reader.Length != 664) return;
            byte[] bytes = new byte[664];
            reader.ReadBytesSafe(ref bytes, bytes.Length);
            // The host takes voice from any client. A client plays only voice that was sent by the
            // server.
            if (_network.IsServer) _runtime.AcceptLocalVoice(sender, bytes);
            else if (sender == NetworkManager.ServerClientId) _runtime.PlayRemoteVoice(bytes);
        }
        public void SendVoice(ulong target, byte[] data)
        {
            using var writer = new FastBufferWriter(data.Length, Unity.Collections.Allocator.Temp);
            writer.WriteBytesSafe(data);
            // Voice uses unreliable delivery, so lost or reordered packets are simply not played.
            _network.CustomMessagingManager.SendNamedMessage(VoiceName, target, writer, NetworkDelivery.Unreliable);
        }
        public void Dispose()
        {
            // The manager can already be gone during shutdown, and then there is nothing to
            // unregister.
            if (_network == null || _network.CustomMessagingManager == null) return;
            _network.CustomMessagingManager.UnregisterNamedMessageHandler(RequestName);
            _network.CustomMessagingManager.UnregisterNamedMessageHandler(StateName);
            _network.CustomMessagingManager.UnregisterNamedMessageHandler(VoiceName);
        }
    }

    internal static class UnityNetworkProbe
    {
        public static async System.Threading.Tasks.Task RunAsync(ModOptions options, ManualLogSource log)
        {
            try
            {
                // One 15-second budget covers connect, handshake receive and ping send together.
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var socket = new System.Net.WebSockets.ClientWebSocket();
                socket.Options.SetRequestHeader("Authorization", "Bearer " + options.Token.Value);
                await socket.ConnectAsync(new Uri(options.Coordinator.Value.TrimEnd('/') + "/ws/" + options.Team.Value), timeout.Token);
                var frame = Wire.Decode<ServerFrame>(await WebSocketWire.ReceiveAsync(socket, timeout.Token));
                // The first frame must carry protocol 1 and this instance's configured match id.
                if (frame.Protocol != 1 || frame.View?.MatchId != options.MatchId.Value) throw new InvalidDataException("Probe handshake mismatch.");
                await WebSocketWire.SendAsync(socket, "ping", timeout.Token);
                log.LogInfo("UNITY_WEBSOCKET_PROBE_OK protocol=" + frame.Protocol);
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

        private System.Collections.IEnumerator Start()
        {
            GameRuntime.Instance?.Log.LogInfo("UNITY_LOCAL_PROBE_BEGIN");
            var initialize = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync("InitSceneLANMode");
            yield return initialize;
            yield return new WaitForSecondsRealtime(2);
            var game = GameNetworkManager.Instance;
            if (game == null || !game.disableSteam) { Fail("Native LAN scene did not initialize."); yield break; }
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
            string directory = Path.Combine(Paths.ConfigPath, "DemonCompany", "probe-saves");
            Directory.CreateDirectory(directory);
            // Each probe run gets a fresh save file, so earlier credits or versions cannot satisfy
            // the checks.
            game.currentSaveFileName = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".es3");
            var transport = NetworkManager.Singleton.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
            // Team A listens on 18551 and any other team on 18552, so two local instances do not
            // collide.
            transport.ConnectionData.Port = GameRuntime.Instance.Options.Team.Value == "A" ? (ushort)18551 : (ushort)18552;
            transport.ConnectionData.Address = "127.0.0.1";
            transport.ConnectionData.ServerListenAddress = "127.0.0.1";
            game.lobbyHostSettings = new HostSettings(
                GameRuntime.Instance.PracticeEnabled ? "DemonCompany test solo" : "DemonCompany local diagnostic", false, "");
            game.StartHost();
            float deadline = Time.realtimeSinceStartup + 45;
            while (Time.realtimeSinceStartup < deadline)
            {
                var runtime = GameRuntime.Instance;
                if (runtime?.Faulted == true) { Fail(runtime.Notice); yield break; }
                if (runtime?.View != null && FindObjectOfType<Terminal>() != null && GameObject.Find("DemonCompany.Cabin") != null)
                {
                    var terminal = FindObjectOfType<Terminal>();
                    string screen = terminal.screenText.text; int typed = terminal.textAdded;
                    try
                    {
                        // The credits must be 100 both on the terminal and in the save file. The
                        // -1 default makes a missing key fail.
                        if (terminal.groupCredits != 100 ||
                            ES3.Load<int>("GroupCredits", game.currentSaveFileName, -1) != 100)
                            throw new InvalidOperationException("A new lobby did not initialize and save 100 terminal credits.");
                        if (ES3.Load<int>("FileGameVers", game.currentSaveFileName, 0) != game.gameVersionNum)
                            throw new InvalidOperationException("The lobby save has no native game version.");
                        // 11 is the length of "dvd balance", so the terminal patch extracts
                        // exactly this command.
                        terminal.screenText.text = "dvd balance"; terminal.textAdded = 11;
                        var parse = typeof(Terminal).GetMethod("ParsePlayerSentence",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        var node = (TerminalNode)parse.Invoke(terminal, null);
                        if (!node.displayText.Contains("Credits")) throw new InvalidOperationException("Custom terminal command did not return a balance.");
                        NativeLeverProbe.Run(runtime); runtime.Log.LogInfo("UNITY_LOCAL_PROTOTYPE_OK nativeLAN=true cabin=true coordinator=" + (!runtime.PracticeEnabled).ToString().ToLowerInvariant() + " terminalCommand=true gameVersion=" + game.gameVersionNum);
                    }
                    catch (Exception exception)
                    {
                        Fail(exception.ToString());
                    }
                    finally
                    {
                        // The player's screen text and typed count are restored even when a check
                        // fails.
                        terminal.screenText.text = screen; terminal.textAdded = typed;
                    }
                    if (Environment.GetCommandLineArgs().Contains("--dvd-practice-probe"))
                        yield return SoloPracticeProbe.Run(runtime);
                    if (Environment.GetCommandLineArgs().Contains("--dvd-cabin-probe"))
                        yield return CabinPhysicsProbe.Run(runtime);
                    if (Environment.GetCommandLineArgs().Contains("--dvd-match-probe"))
                        yield return MatchProbe(runtime);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(.5f);
            }
            Fail("Local prototype initialization timed out.");
        }

        private static void Fail(string error) { GameRuntime.Instance?.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED " + error); }

        private static System.Collections.IEnumerator MatchProbe(GameRuntime runtime)
        {
            bool threeRounds = Environment.GetCommandLineArgs().Contains("--dvd-three-round-probe");
            // The three-round run gets 450 s and the single-round run gets 150 s.
            float deadline = Time.realtimeSinceStartup + (threeRounds ? 450 : 150);
            bool ready = false; int pickedIndex = -1; bool launched = false; bool injected = false;
            int observedRound = 0; int proofRound = 0; int leftRound = 0; int retainedRound = 0;
            float proofAt = 0; string probeEnemy = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (runtime.Faulted) { Fail(runtime.Notice); yield break; }
                var view = runtime.View;
                // The probe acts only while the coordinator has no pending requests, so decisions
                // are based on settled state.
                if (view != null && view.Players.Count > 0 && runtime.Coordinator?.PendingCount == 0)
                {
                    if (observedRound != view.Round)
                    {
                        // A new round clears the per-round flags. A changed view round is what
                        // drives this.
                        observedRound = view.Round; pickedIndex = -1; injected = launched = false; probeEnemy = null;
                    }
                    if (threeRounds && view.Phase == MatchPhase.Finished && StartOfRound.Instance.inShipPhase)
                    {
                        // After the final round, no EnemyAI may remain once the ship phase is
                        // reached.
                        if (FindObjectsOfType<EnemyAI>().Length != 0) { Fail("Enemies survived the final native cleanup."); yield break; }
                        runtime.Log.LogInfo("UNITY_THREE_ROUND_PROBE_OK team=" + view.Team + " rounds=3 results=" + view.Results?.Count);
                        yield break;
                    }
                    if (view.Phase == MatchPhase.Lobby && !ready) { runtime.TerminalCommand("dvd ready"); ready = true; }
                    if (view.Phase == MatchPhase.Selection && view.SelectionTeam == view.Team)
                    {
                        int index = view.AvailableMoons.First();
                        // The command is resent only when the first available moon changes, not on
                        // every poll.
                        if (index != pickedIndex) { runtime.TerminalCommand("dvd moon " + index); pickedIndex = index; }
                    }
                    // Only team A pulls the launch.
                    if (view.Phase == MatchPhase.Loading && view.CanLaunch && view.Team == "A" && !launched)
                    { runtime.TerminalCommand("dvd launch"); launched = true; }
                    if (view.Phase == MatchPhase.Playing && !StartOfRound.Instance.inShipPhase)
                    {
                        if (view.Team == "A" && !injected)
                        {
                            var type = runtime.Spawns.FindType("Crawler");
                            var nodes = RoundManager.Instance.insideAINodes;
                            if (type != null && nodes != null && nodes.Length > 0)
                            {
                                NetworkObjectReference reference = RoundManager.Instance.SpawnEnemyGameObject(nodes[0].transform.position, 0, -1, type);
                                // The injected enemy is tracked by id, so team A's proof must come
                                // from that exact enemy.
                                if (reference.TryGet(out var networkObject)) probeEnemy = networkObject.GetComponent<EnemyTag>()?.Event.Id;
                                injected = true;
                            }
                        }
                        var natural = FindObjectsOfType<EnemyTag>().FirstOrDefault(tag =>
                            tag.Event.Origin == SpawnOrigin.Natural && tag.Event.EnemyType == "Crawler" &&
                            (probeEnemy == null || tag.Event.Id == probeEnemy));
                        // Team B may prove with any natural Crawler. Team A proves only after its
                        // injection. Each round is proven at most once.
                        if (natural != null && ((view.Team != "A") || injected) && proofRound != view.Round)
                        {
                            proofRound = view.Round; proofAt = Time.realtimeSinceStartup;
                            runtime.Log.LogInfo("UNITY_TWO_WORLD_PROBE_OK team=" + view.Team + " checksum=" + runtime.Generation.LastChecksum +
                                " natural=" + natural.Event.Id + " round=" + view.Round);
                            if (!threeRounds) yield break;
                        }
                        if (threeRounds && proofRound == view.Round && leftRound != view.Round &&
                            StartOfRound.Instance.shipHasLanded &&
                            Time.realtimeSinceStartup - proofAt >= (view.Team == "A" ? 1 : 30))
                        { runtime.TerminalCommand("dvd leave"); leftRound = view.Round; }
                        if (threeRounds && view.Team == "A" && view.FinishedOwnRound && runtime.HoldingReference &&
                            retainedRound != view.Round)
                        {
                            // After team A finishes, the second loaded scene and at least one
                            // inside AI node must still exist while the reference is held.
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
            Fail("Two-world generation / native spawn replication timed out.");
        }
    }

    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalCommandsPatch
    {
        private static readonly List<TerminalNode> Nodes = new();
        private static bool Prefix(Terminal __instance, ref TerminalNode __result)
        {
            var runtime = GameRuntime.Instance;
            if (runtime?.ModeEnabled != true) return true;
            string all = __instance.screenText.text;
            // textAdded counts the characters typed since the prompt, so only the newest input is
            // parsed. Math.Max keeps Substring in range if textAdded exceeds the text length.
            string command = all.Substring(Math.Max(0, all.Length - __instance.textAdded)).Trim();
            if (!command.Equals("dvd", StringComparison.OrdinalIgnoreCase) &&
                !command.StartsWith("dvd ", StringComparison.OrdinalIgnoreCase)) return true;
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            // Each reply is a new ScriptableObject that stays alive until destroyed. The node has
            // to live while the terminal shows it.
            node.displayText = runtime.TerminalCommand(command); node.clearPreviousText = true; node.maxCharactersToType = 80;
            Nodes.Add(node);
            // The oldest 32 nodes are kept alive and anything older is destroyed, so the number of
            // live nodes stays bounded.
            if (Nodes.Count > 32) { UnityEngine.Object.Destroy(Nodes[0]); Nodes.RemoveAt(0); }
            __result = node; return false;
        }
    }

    [HarmonyPatch(typeof(ShipBuildModeManager), "PlayerMeetsConditionsToBuild")]
    internal static class CabinBuildPatch
    {
        private static bool Prefix(ref bool __result)
        {
            if (GameRuntime.Instance?.ModeEnabled != true) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
    internal static class StartRoundPatch
    {
        private static bool Prefix(StartOfRound __instance)
        {
            var runtime = GameRuntime.Instance;
            if (runtime?.ModeEnabled != true) return true;
            // A blocked launch returns before ConfigureNativeRound. The native round is configured
            // and generation prepared before StartGame runs.
            if (!runtime.AllowNativeLaunch || runtime.Faulted) return false;
            runtime.ConfigureNativeRound(__instance);
            runtime.Generation.BeforeLanding();
            return true;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGameServerRpc))]
    internal static class NativeLeverPatch
    {
        private static bool Prefix()
        {
            var runtime = GameRuntime.Instance;
            if (runtime?.ModeEnabled != true || runtime.AllowNativeLaunch) return true;
            // The host cancels the lever start for every client, so a blocked pull does not stay
            // half-started on their screens.
            if (runtime.IsHost) UnityEngine.Object.FindObjectOfType<StartMatchLever>()?.CancelStartGameClientRpc();
            return false;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevelServerRpc))]
    internal static class MoonAuthorityPatch
    {
        private static bool Prefix(int levelID)
        {
            var runtime = GameRuntime.Instance;
            if (runtime?.ModeEnabled == true)
                return runtime.IsHost && runtime.View?.Phase == MatchPhase.Loading && runtime.View.Moon == levelID;
            return true;
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
    internal static class GenerationBarrierPatch
    {
        private static void Postfix(ref System.Collections.IEnumerator __result)
        {
            if (GameRuntime.Instance?.ModeEnabled == true) __result = WaitForVerifiedGeneration(__result);
        }

        private static System.Collections.IEnumerator WaitForVerifiedGeneration(System.Collections.IEnumerator original)
        {
            // The original door sequence does not start until generation is verified and no fault
            // is set. If either condition never holds, the doors stay shut. The original
            // enumerator is then replayed step by step, so its own yields still apply.
            yield return new WaitUntil(() => GameRuntime.Instance?.View?.GenerationVerified == true && GameRuntime.Instance.Faulted == false);
            while (original.MoveNext()) yield return original.Current;
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SyncScrapValuesClientRpc))]
    internal static class ScrapValuesPatch
    {
        private static void Postfix(RoundManager __instance)
        {
            if (__instance.IsServer && GameRuntime.Instance?.ModeEnabled == true)
                GameRuntime.Instance.Generation.ScrapValuesSynchronized();
        }
    }

    [HarmonyPatch]
    internal static class EnemyNetworkSpawnPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.Spawn), new[] { typeof(bool) });
            yield return AccessTools.Method(typeof(NetworkObject), nameof(NetworkObject.SpawnWithOwnership), new[] { typeof(ulong), typeof(bool) });
        }
        private static bool Prefix(NetworkObject __instance)
        {
            var runtime = GameRuntime.Instance;
            // Non-enemy objects, clients and a disabled mode pass through untouched.
            if (runtime?.ModeEnabled != true || !runtime.IsHost || __instance.GetComponentInChildren<EnemyAI>() == null) return true;
            // On a mirror host, an enemy spawned outside a SpawnScope is destroyed instead of
            // spawned. After a fault, every enemy spawn is suppressed the same way.
            if (runtime.Faulted || (runtime.IsMirror && SpawnScope.Current == null)) { UnityEngine.Object.Destroy(__instance.gameObject); return false; }
            return !runtime.Faulted;
        }
        private static void Postfix(NetworkObject __instance)
        {
            // Only objects that really ended up spawned are registered. IsSpawned is false when
            // the prefix above cancelled the spawn.
            if (GameRuntime.Instance?.ModeEnabled == true && GameRuntime.Instance.IsHost && __instance != null && __instance.IsSpawned)
                GameRuntime.Instance.Spawns.Register(__instance);
        }
    }

    [HarmonyPatch]
    internal static class MirrorSchedulersPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "SpawnEnemiesOutside", "SpawnDaytimeEnemiesOutside", "SpawnWeedEnemies", "SpawnEnemyFromVent", "SpawnEnemyGameObject" })
                yield return AccessTools.Method(typeof(RoundManager), name);
        }
        private static bool Prefix()
        {
            // On a mirror, native enemy schedulers are skipped unless a SpawnScope is active.
            // Without a mirror, they always run.
            return GameRuntime.Instance?.IsMirror != true || SpawnScope.Current != null;
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SubtractFromPowerLevel))]
    internal static class DemonPowerPatch
    {
        private static bool Prefix(EnemyAI __instance)
        {
            if (GameRuntime.Instance?.ModeEnabled != true) return true;
            // Demon-origin enemies never subtract from the level's power budget.
            var tag = __instance.GetComponent<EnemyTag>(); return tag == null || tag.Event.Origin != SpawnOrigin.Demon;
        }
    }

    [HarmonyPatch]
    internal static class DemonStartupRandomPatch
    {
        private sealed class Snapshot
        {
            public UnityEngine.Random.State Random;
            public int Count;
        }
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Each EnemyAI subclass is patched on its own declared Start. DeclaredOnly stops an
            // inherited Start from being listed once per subclass. A method with no body, such as
            // an abstract one, cannot be patched, so it is filtered out.
            return typeof(EnemyAI).Assembly.GetTypes()
                .Where(type => typeof(EnemyAI).IsAssignableFrom(type))
                .Select(type => type.GetMethod("Start", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                .Where(method => method?.GetMethodBody() != null).Cast<System.Reflection.MethodBase>();
        }
        private static void Prefix(EnemyAI __instance, out Snapshot __state)
        {
            // A demon-origin enemy's Start may draw from UnityEngine.Random and change
            // numberOfEnemiesInScene. The RNG state and the count are captured here so both can be
            // put back afterwards. Native spawn rolls then continue as if that enemy had never
            // started. Other enemies get a null snapshot and are left alone.
            __state = __instance.GetComponent<EnemyTag>()?.Event.Origin == SpawnOrigin.Demon && RoundManager.Instance != null
                ? new Snapshot { Random = UnityEngine.Random.state, Count = RoundManager.Instance.numberOfEnemiesInScene } : null;
        }
        private static Exception Finalizer(Exception __exception, Snapshot __state)
        {
            // Finalizer runs even when Start throws, so the restore always happens. The original
            // exception is returned unchanged, so it still propagates.
            if (__state != null) { UnityEngine.Random.state = __state.Random; RoundManager.Instance.numberOfEnemiesInScene = __state.Count; }
            return __exception;
        }
    }
}
