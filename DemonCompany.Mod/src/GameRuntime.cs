/*
 * Runs the competitive mode inside a Unity MonoBehaviour. Update polls hotkeys every frame and
 * calls Tick every quarter second. Tick builds the session when the NGO NetworkManager and the
 * ship appear, and tears it down when they go away. On the host, Tick takes coordinator frames
 * into View and the pending deliveries, registers the roster, applies deliveries, collects
 * offerings and observes deaths. It then publishes a LocalState to clients through LocalNetwork.
 * Clients send LocalRequests, which HandleRequest turns into coordinator commands, and they
 * receive state in ReceiveLocalState. Solo practice puts a SoloPractice in place of the
 * coordinator behind the same Enqueue and ApplyDelivery calls. A dead-player voice relay runs
 * alongside, and ResetSession clears all of this shared state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Netcode;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using DemonCompany.Shared.Networking;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DemonCompany.Mod;

/// <summary>
/// Update does nothing until Initialize has set Options, because ModeEnabled checks Options for
/// null before it reads the Enabled setting.
/// </summary>
internal sealed class GameRuntime : MonoBehaviour
{
    /// <summary>
    /// Message channel between the host and clients. It is created in Tick for the current
    /// NetworkManager and disposed in ResetSession.
    /// </summary>
    private LocalNetwork? _local;
    /// <summary>
    /// The NetworkManager the current session was built for. When the singleton differs from this
    /// one, Tick resets and rebuilds the session.
    /// </summary>
    private NetworkManager? _manager;
    private Cabin? _cabin;
    private Terminal? _terminal;
    /// <summary>
    /// Unscaled time before which Update skips Tick. This spaces ticks 0.25 s apart.
    /// </summary>
    private float _nextTick;
    /// <summary>
    /// Set when the demon sends "ready". While it is set, RegisterRoster sends nothing. A rejected
    /// command during Lobby clears it, and so does ResetSession.
    /// </summary>
    private bool _rosterFrozen;
    /// <summary>
    /// Becomes true once the ship leaves ship phase during this team's round. RoundFinished is only
    /// sent after that has happened.
    /// </summary>
    private bool _landed;
    /// <summary>
    /// Last round number taken from View. A change clears the per-round tables in Tick.
    /// </summary>
    private int _round;
    private bool _showUi;
    private DemonMenu? _menu;
    private MenuState? _menuState;
    private bool _hostConnected;
    /// <summary>
    /// Network callbacks add log lines here, and Tick writes them to the BepInEx log at the start
    /// of each tick.
    /// </summary>
    private readonly ConcurrentQueue<string> _networkLogs = new();
    /// <summary>
    /// Pending deliveries keyed by delivery id. Each coordinator frame replaces the set, and an
    /// applied delivery is removed.
    /// </summary>
    private readonly Dictionary<string, Delivery> _deliveries = [];
    /// <summary>
    /// Maps an item's NetworkObjectId to the client id of the last player seen with it in an
    /// inventory slot. The offering is credited to that player.
    /// </summary>
    private readonly Dictionary<ulong, ulong> _lastCarrier = [];
    /// <summary>
    /// The sprintTime first seen for each player. Stamina multipliers are applied to this base
    /// value each tick, so they do not compound. It is cleared only on session reset.
    /// </summary>
    private readonly Dictionary<ulong, float> _baseStamina = [];
    /// <summary>
    /// True once a death has been reported for the player's current life. This stops the same death
    /// from being sent again each tick.
    /// </summary>
    private readonly Dictionary<ulong, bool> _dead = [];
    /// <summary>
    /// Number of revivals per player. It forms part of death ids and voice packets, so events from
    /// an earlier life no longer match.
    /// </summary>
    private readonly Dictionary<ulong, int> _life = [];
    /// <summary>
    /// Death reports sent by the dying client. They are kept only when round and life match, and
    /// ObserveDeaths uses them to credit a demon enemy.
    /// </summary>
    private readonly Dictionary<ulong, LocalRequest> _deathProof = [];
    /// <summary>
    /// Time the host first saw each player dead. It is used to wait up to 2 s for a client's death
    /// proof.
    /// </summary>
    private readonly Dictionary<ulong, float> _deathObserved = [];
    private readonly Dictionary<ulong, EnemyMarkerInfo> _markers = [];
    /// <summary>
    /// Item ids already sent as OfferPrepare this round, so an item resting on the tray is offered
    /// once.
    /// </summary>
    private readonly HashSet<string> _offered = [];
    /// <summary>
    /// Dedupe keys of the form "sender:requestId". More than 50,000 entries faults the match.
    /// </summary>
    private readonly HashSet<string> _seenRequests = [];
    /// <summary>
    /// Effect ids already applied on this machine, so a revival carried in every published state
    /// runs only once.
    /// </summary>
    private readonly HashSet<string> _appliedEffects = [];
    private readonly List<LocalEffect> _effects = [];
    /// <summary>
    /// Buffer for the tray overlap scan. At most 96 colliders are examined per scan.
    /// </summary>
    private readonly Collider[] _offeringColliders = new Collider[96];
    /// <summary>
    /// Pending trust-mode join. Tick polls it each tick instead of awaiting it.
    /// </summary>
    private System.Threading.Tasks.Task<TrustSession>? _trustJoin;
    private System.Threading.CancellationTokenSource? _trustStop;
    private TrustSession? _trustSession;
    private float _nextTrustJoin;
    private float _nextHello;
    /// <summary>
    /// _rosterHash holds the hash of the last roster body sent, to skip identical resends.
    /// _fingerprint holds the host's installation hash, computed once per session.
    /// </summary>
    private string _rosterHash = "", _fingerprint = "";
    /// <summary>
    /// Cursor and player input flags saved when the menu opens and restored exactly when it closes.
    /// </summary>
    private bool _cursorVisible;
    private CursorLockMode _cursorLock;
    private bool _savedLookDisabled, _savedMoveDisabled, _savedInteractDisabled;
    /// <summary>
    /// Departure bookkeeping: _departedRound and _departedAt start the 3-second RoundFinished wait,
    /// and _departureDayTime is sent as RoundTime.
    /// </summary>
    private int _departedRound;
    private float _departedAt;
    private double _departureDayTime;
    /// <summary>
    /// Round whose scene is kept after the native ship leaves, or 0 when none is kept. Tick unloads
    /// the scene once retention stops.
    /// </summary>
    private int _retainedReferenceRound;
    private bool _referenceWasSpawning;
    private bool _deferredDeparture;
    /// <summary>
    /// Unscaled time before which no new confinement teleport happens. This limits corrections to
    /// one per second.
    /// </summary>
    private float _nextConfinementCorrection;
    private SoloPractice? _practice;
    private GUIStyle? _practiceHint;
    /// <summary>
    /// A practice command typed in the terminal that must wait until the player has left the
    /// terminal.
    /// </summary>
    private string[]? _queuedPracticeCommand;

    public static GameRuntime? Instance { get; private set; }
    public ModOptions Options { get; private set; } = null!;
    public ManualLogSource Log { get; private set; } = null!;
    public TeamView? View { get; private set; }
    public ReliableHostClient? Coordinator { get; private set; }
    public SpawnService Spawns { get; private set; } = null!;
    public GenerationService Generation { get; private set; } = null!;
    public bool ModeEnabled => Options is not null && Options.Enabled.Value;
    /// <summary>
    /// Host means the server of the current NetworkManager singleton, so it includes a
    /// listen-server host that is also a player.
    /// </summary>
    public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    public bool AllowNativeLaunch { get; private set; }
    public bool PracticeEnabled { get; private set; }
    /// <summary>
    /// Team comes from the coordinator view when there is one, then from the trust session, then
    /// from the configured value.
    /// </summary>
    public string Team => View?.Team ?? _trustSession?.Team ?? Options.Team.Value;
    public bool IsMirror => ModeEnabled && Team == "B" && IsHost;
    public bool Faulted { get; private set; }
    public string Notice { get; private set; } = "";
    /// <summary>
    /// True while the team A host is keeping the current Playing round's scene loaded after its
    /// ship left.
    /// </summary>
    public bool HoldingReference => ShouldRetainReference(_retainedReferenceRound);
    internal Cabin? DemonCabin => _cabin;
    internal int ConfinementCorrections { get; private set; }
    internal bool MenuOpen => _showUi;
    internal int MenuFrames => _menu?.DrawnFrames ?? 0;

    public void Initialize(ModOptions options, ManualLogSource log)
    {
        Instance = this;
        Options = options;
        Log = log;
        // Practice mode is fixed at initialization from config. It takes effect only when the mode
        // itself is enabled.
        PracticeEnabled = options.Enabled.Value && options.SoloPractice.Value;
        Spawns = new SpawnService(this);
        Generation = new GenerationService(this);
        if (ModeEnabled) Log.LogInfo("Competitive mode enabled; waiting for the local NGO session.");
    }

    /// <summary>
    /// Voice is updated every frame. Session logic runs in Tick, which is throttled to 0.25 s. Any
    /// exception from Tick is logged and turned into a one-time match fault.
    /// </summary>
    private void Update()
    {
        if (!ModeEnabled) return;
        UpdateDeadVoice();
        if (Keyboard.current?.f6Key.wasPressedThisFrame == true) ToggleUi();
        // Practice hotkeys work only while the menu is closed and the player is not in the
        // terminal. The reply text of the command is discarded.
        if (PracticeEnabled && _practice is not null && !_showUi && GameNetworkManager.Instance?.localPlayerController?.inTerminalMenu != true)
        {
            if (Keyboard.current?.f7Key.wasPressedThisFrame == true) _ = PracticeCommand(["dvd", "test", "switch"]);
            if (Keyboard.current?.f8Key.wasPressedThisFrame == true) _ = PracticeCommand(["dvd", "test", "item", "100"]);
        }
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + .25f;
        try { Tick(); }
        catch (Exception ex) { Log.LogError(ex); SetFault("Runtime error: " + ex.Message); }
    }

    /// <summary>
    /// One pass of session logic, called from Update.
    /// </summary>
    private void Tick()
    {
        while (_networkLogs.TryDequeue(out var line)) Log.LogInfo(line);
        var manager = NetworkManager.Singleton;
        var ship = StartOfRound.Instance;
        // Without a listening NetworkManager, a messaging manager and the ship, there is no
        // session. An existing one is torn down so a later lobby starts clean.
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager is null || ship == null)
        {
            if (_local is not null) ResetSession();
            return;
        }
        // Practice replaces everything below, so no coordinator, roster or LocalState is used.
        if (PracticeEnabled) { TickPractice(manager, ship); return; }
        // A new or different NetworkManager starts a fresh session. Only the server connects to
        // the coordinator and computes the fingerprint. In trust mode the connection waits for
        // ConnectTrustCoordinator.
        if (_manager != manager || _local is null)
        {
            ResetSession();
            _manager = manager;
            _local = new LocalNetwork(manager, this);
            if (manager.IsServer)
            {
                if (!Options.TrustMode.Value)
                    ConnectCoordinator(Options.MatchId.Value, Options.Team.Value);
                _fingerprint = InstallationFingerprint(ship);
            }
        }
        // In trust mode, the host stops each tick here until discovery has produced a coordinator.
        // A failed attempt retries after 3 s.
        if (IsHost && Coordinator is null && Options.TrustMode.Value && !Faulted
            && !ConnectTrustCoordinator())
            return;
        // A faulted runtime still drains coordinator frames so they do not pile up, but applies
        // none of them.
        if (Faulted)
        { if (Coordinator is not null) while (Coordinator.Frames.TryDequeue(out _)) { } return; }
        // Clients send "hello" every 2 s. The host then lists them among the mod clients that
        // "ready" requires.
        if (!IsHost && Time.unscaledTime > _nextHello)
        { _nextHello = Time.unscaledTime + 2; _local.Request(new LocalRequest { Action = "hello" }); }
        if (IsHost)
        {
            // Each frame replaces the pending delivery set. Ids missing from the newest frame are
            // dropped even if never applied. For example, {a, b} followed by {b} leaves only b,
            // and a frame with no deliveries clears them all. A rejected command during Lobby
            // unfreezes the roster so the demon can ready again.
            while (Coordinator is not null && Coordinator.Frames.TryDequeue(out var frame))
            {
                // The frame's view replaces the local one before the accept or reject result is
                // shown in Notice.
                View = frame.View;
                if (!frame.Accepted) { Notice = "Commande refusee : " + frame.Error; if (View?.Phase == MatchPhase.Lobby) _rosterFrozen = false; }
                else if (frame.EventId.Length > 0) Notice = "Commande acceptee.";
                foreach (var d in frame.Deliveries) _deliveries[d.Id] = d;
                var pending = frame.Deliveries.Select(d => d.Id).ToHashSet();
                foreach (var stale in _deliveries.Keys.Where(id => !pending.Contains(id)).ToList()) _deliveries.Remove(stale);
            }
            // Registered after the frames are drained, so the phase check inside RegisterRoster
            // uses the newest view.
            RegisterRoster(ship);
        }
        // Nothing below runs before the first view arrives from the coordinator or the host.
        if (View is null) return;
        // Once retention stops holding (phase left Playing, the round changed, or a fault), the kept
        // scene is unloaded a single time. Any departure deferred while it was held is completed
        // only after that unload.
        if (_retainedReferenceRound > 0 && !ShouldRetainReference(_retainedReferenceRound))
        {
            // Cleared before unloading, so the unload happens only once.
            var retained = _retainedReferenceRound;
            _retainedReferenceRound = 0;
            RoundManager.Instance.UnloadSceneObjectsEarly();
            Log.LogInfo("REFERENCE_CLEANUP_OK round=" + retained);
            if (_deferredDeparture)
            {
                _deferredDeparture = false;
                ship.ShipHasLeft();
            }
        }
        // A new round clears the per-round tables and generation state. Stamina bases, markers,
        // applied effects and seen requests are cleared only by ResetSession.
        if (_round != View.Round)
        {
            _round = View.Round; _landed = false; _departedRound = 0;
            _offered.Clear(); _lastCarrier.Clear(); _dead.Clear(); _life.Clear();
            _deathProof.Clear(); _deathObserved.Clear(); _effects.Clear();
            Generation.Reset();
        }
        if (View.Phase == MatchPhase.Faulted) { SetFault("Le coordinateur a bloque le match. Consultez les journaux des hotes."); return; }
        // The terminal is looked up until found, and the cabin is built once from it with the
        // configured offset.
        if (_terminal == null) _terminal = FindObjectOfType<Terminal>();
        if (_terminal != null && _cabin is null)
            _cabin = new Cabin(ship, _terminal, Options.CabinOffset.Value);
        _cabin?.RefreshAnchor();
        // ConfineDemon can fault the match when no return point exists, so the fault is checked
        // right after it.
        ConfineDemon(ship);
        if (Faulted) return;
        ApplyStamina(ship);
        _cabin?.Display(View.Team, View.Credits, View.Round);
        if (IsHost && Coordinator is not null)
        {
            ApplyOfferingCredits();
            PrepareRound(ship);
            // Only deliveries for the current round are applied. Successful ones leave the table,
            // and the others are retried next tick. ToList allows removal during the loop.
            foreach (var delivery in _deliveries.Values.ToList())
                if (delivery.Round == View.Round && ApplyDelivery(delivery)) _deliveries.Remove(delivery.Id);
            Generation.Tick();
            // While the reference scene is held, enemy spawning is forced back on each tick if it
            // was on when the ship left.
            if (HoldingReference && RoundManager.Instance != null && _referenceWasSpawning)
                RoundManager.Instance.isSpawningEnemies = true;
            ObserveDeaths(ship);
            // Offerings and round completion count only during this team's own Playing round.
            if (View.Phase == MatchPhase.Playing && !View.FinishedOwnRound)
            {
                CollectOfferings(ship);
                if (!ship.inShipPhase) _landed = true;
                // RoundFinished needs a landing this round and no pending commands, plus either 3
                // seconds since departure or the ship back in orbit. The end-{round} event id
                // keeps repeats from counting twice.
                if (_landed && Coordinator.PendingCount == 0 &&
                    ((_departedRound == View.Round && Time.unscaledTime - _departedAt >= 3f) || ship.inShipPhase))
                    Enqueue(CommandKind.RoundFinished, new CommandBody { RoundTime = _departureDayTime }, $"end-{View.Round}");
            }
            // Enemy markers cover spawned EnemyTag objects only. Terminal codes are sent only once
            // generation is verified. Effects and lives are copied so later changes do not alter
            // the published state.
            var state = new LocalState
            {
                View = View, Notice = Notice, Connected = Coordinator.Connected,
                Enemies = FindObjectsOfType<EnemyTag>().Where(e => e.GetComponent<NetworkObject>()?.IsSpawned == true)
                    .Select(e => new EnemyMarkerInfo
                        { NetworkId = e.GetComponent<NetworkObject>().NetworkObjectId, EnemyId = e.Event.Id, Origin = e.Event.Origin }).ToList(),
                Effects = [.. _effects], Lives = new Dictionary<ulong, int>(_life), Faulted = Faulted,
                TerminalCodes = View.GenerationVerified ? Generation.TerminalCodes() : []
            };
            // The host does not take its own state through ReceiveLocalState, so it updates its
            // marker table from the same enemy list.
            _local.Publish(state); ReceiveMarkers(state.Enemies);
        }
    }

    private void ConnectCoordinator(
        string matchId, string team, string? roomId = null)
    {
        // Only teams "A" and "B" are allowed. Any other value throws, and Update turns that into a
        // fault.
        if (team is not "A" and not "B") throw new InvalidOperationException("Team must be A or B.");
        // Per-match file path in the BepInEx config folder, named by the hash of matchId plus
        // team. It is passed to ReliableHostClient.
        var path = Path.Combine(Paths.ConfigPath, "DemonCompany", ManifestHash.Of(matchId + team) + ".json");
        // The socket URL is the coordinator base with any trailing slash removed, plus "/ws/" and
        // the team. The configured token is sent only without a room id, and trust rooms send an
        // empty token.
        Coordinator = new ReliableHostClient(
            new Uri(Options.Coordinator.Value.TrimEnd('/') + "/ws/" + team),
            roomId is null ? Options.Token.Value : "", matchId, path, message =>
            _networkLogs.Enqueue(message), roomId);
        Coordinator.Start();
        // The voice relay uses the same match, team and room as the command connection.
        StartDeadVoiceRelay(matchId, team, roomId);
    }

    /// <summary>
    /// Returns true only on the tick the coordinator gets connected. While the join is pending or
    /// after a failure it returns false, and Tick stops before anything else runs.
    /// </summary>
    private bool ConnectTrustCoordinator()
    {
        if (_trustJoin is null)
        {
            if (Time.unscaledTime < _nextTrustJoin) return false;
            _trustStop ??= new();
            // A single cancellation source serves every retry. ResetSession cancels it, which
            // stops a pending join when the session ends.
            _trustJoin = TrustDiscovery.JoinAsync(
                new Uri(Options.Coordinator.Value), Options.GetOrCreateRoomId(), _trustStop.Token);
            Notice = "Connexion au match en mode confiance...";
        }
        if (!_trustJoin.IsCompleted) return false;
        try { _trustSession = _trustJoin.GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            Notice = "Connexion confiance : " + ex.Message;
            Log.LogWarning(Notice);
            // A failed join clears the task so the next attempt starts 3 s later.
            _trustJoin = null; _nextTrustJoin = Time.unscaledTime + 3;
            return false;
        }
        ConnectCoordinator(_trustSession.MatchId, _trustSession.Team, Options.RoomId.Value);
        Notice = "Room reliee automatiquement : equipe " + _trustSession.Team + ".";
        Log.LogInfo("TRUST_ROOM_CONNECTED team=" + _trustSession.Team
            + " match=" + _trustSession.MatchId);
        return true;
    }

    /// <summary>
    /// Combines hashes of the game assembly, the netcode assembly, the shared Wire assembly and
    /// every loaded plugin (GUID, version and file hash), followed by the level ids and names.
    /// Plugins are sorted by GUID so load order does not change the result. Any file difference
    /// gives a different fingerprint for the roster.
    /// </summary>
    private string InstallationFingerprint(StartOfRound ship)
    {
        var plugins = Chainloader.PluginInfos.Values.OrderBy(info => info.Metadata.GUID)
            .Select(info => info.Metadata.GUID + ":" + info.Metadata.Version + ":" + HashFile(info.Location));
        var exe = typeof(StartOfRound).Assembly.Location;
        return ManifestHash.Of(HashFile(exe) + "\n" + HashFile(typeof(NetworkManager).Assembly.Location) + "\n"
            + HashFile(typeof(Wire).Assembly.Location) + "\n" + string.Join("\n", plugins)
            + string.Join("|", ship.levels.Select(level => level.levelID + ":" + level.PlanetName)));
    }

    /// <summary>
    /// Returns the SHA-256 of the file as uppercase hex without dashes, 64 characters. A missing
    /// file throws out of the caller.
    /// </summary>
    private static string HashFile(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(path);
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    private void RegisterRoster(StartOfRound ship)
    {
        // The roster can change only before a view exists or during Lobby, and never once the
        // demon has frozen it.
        if (Coordinator is null || _rosterFrozen || (View is not null && View.Phase != MatchPhase.Lobby)) return;
        // Players count when they are controlled or dead, so a player who died in Lobby stays on
        // the roster.
        var players = ship.allPlayerScripts.Where(p => p != null && (p.isPlayerControlled || p.isPlayerDead))
            .Select(p => new PlayerInfo { Id = p.playerClientId, Name = p.playerUsername }).ToList();
        // The demon is whichever player script sits at the configured slot index. The roster is
        // sent only if that player is among the counted players.
        var demon = ship.allPlayerScripts.ElementAtOrDefault(Options.DemonSlot.Value);
        if (players.Count == 0 || demon == null || players.All(p => p.Id != demon.playerClientId)) return;
        var body = new CommandBody { Players = players, Demon = demon.playerClientId, Fingerprint = _fingerprint };
        // The hash covers players, demon and fingerprint. An unchanged roster is not re-enqueued,
        // while any change sends a new RegisterRoster.
        var hash = ManifestHash.Of(Wire.Encode(body));
        if (hash == _rosterHash) return;
        _rosterHash = hash;
        Enqueue(CommandKind.RegisterRoster, body);
    }

    /// <summary>
    /// Runs only in Loading, in orbit and not travelling. A moon that is missing or does not spawn
    /// enemies and scrap throws, and that faults the match. Otherwise the host first routes to the
    /// moon, but only when no commands are pending. On a later tick it sends HostPrepared once per
    /// round, using the prepared-{round} event id.
    /// </summary>
    private void PrepareRound(StartOfRound ship)
    {
        if (View?.Phase != MatchPhase.Loading || !ship.inShipPhase || ship.travellingToNewLevel) return;
        if (!ship.levels.Any(level => level.levelID == View.Moon && level.spawnEnemiesAndScrap))
            throw new InvalidOperationException("Configured moon is not an explorable level: " + View.Moon);
        if (ship.currentLevelID != View.Moon)
        { if (Coordinator.PendingCount == 0) ship.ChangeLevelServerRpc(View.Moon, _terminal?.groupCredits ?? 0); return; }
        Enqueue(CommandKind.HostPrepared, new CommandBody(), $"prepared-{View.Round}");
    }

    /// <summary>
    /// The coordinator seed is pinned so the level generates from that seed. Mold spread and the
    /// survival streak are zeroed, and the deadline is set to three days with a quota of 1,000,000.
    /// Without a view it throws.
    /// </summary>
    public void ConfigureNativeRound(StartOfRound ship)
    {
        if (View is null) throw new InvalidOperationException("No coordinator round.");
        ship.overrideRandomSeed = true;
        ship.overrideSeedNumber = View.Seed;
        ship.currentLevel.currentWeather = (LevelWeatherType)(-1);
        ship.currentLevel.moldSpreadIterations = 0;
        ship.daysPlayersSurvivedInARow = 0;
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.daysUntilDeadline = 3;
            TimeOfDay.Instance.timeUntilDeadline = TimeOfDay.Instance.totalTime * 3;
            TimeOfDay.Instance.profitQuota = 1000000;
        }
    }

    /// <summary>
    /// Only the team A host in Playing records the round to retain. It also records whether enemies
    /// were spawning, so Tick can keep spawning on.
    /// </summary>
    public void NativeShipLeaving()
    {
        if (!IsHost || Team != "A" || View?.Phase != MatchPhase.Playing) return;
        _retainedReferenceRound = View.Round;
        _referenceWasSpawning = RoundManager.Instance != null && RoundManager.Instance.isSpawningEnemies;
    }

    public bool ShouldRetainReference(int round) =>
        round > 0 && ModeEnabled && IsHost && Team == "A" && !Faulted
        && View?.Round == round && View.Phase == MatchPhase.Playing;

    /// <summary>
    /// Returns true when the caller must not finish the native departure now. The first call
    /// records the departure. The skipped ShipHasLeft is called later by Tick, after the retained
    /// scene is unloaded.
    /// </summary>
    public bool DeferReferenceDeparture()
    {
        if (!HoldingReference) return false;
        if (!_deferredDeparture)
        {
            _deferredDeparture = true;
            NativeShipDeparted();
            Log.LogInfo("REFERENCE_SCENE_RETAINED round=" + View!.Round);
        }
        return true;
    }

    /// <summary>
    /// Records the round and time of departure, and the day time clamped at 0, for RoundFinished.
    /// It also writes a diagnostics file, for example round-2-end.json, in a folder named by the
    /// first 16 hex characters of the match hash.
    /// </summary>
    public void NativeShipDeparted()
    {
        if (!IsHost || View?.Phase != MatchPhase.Playing) return;
        _departedRound = View.Round; _departedAt = Time.unscaledTime;
        _departureDayTime = Math.Max(0, TimeOfDay.Instance.currentDayTime);
        var directory = Path.Combine(Paths.ConfigPath, "DemonCompany", "diagnostics",
            ManifestHash.Of(View.MatchId)[..16]);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, $"round-{View.Round}-end.json"),
            Wire.Encode(new { Round = View.Round, RoundTime = _departureDayTime }));
    }

    /// <summary>
    /// Returns true when the delivery is finished and may leave the pending table, and false to
    /// retry it on a later tick. Practice deliveries go through the same path with _practice in
    /// place of the coordinator.
    /// </summary>
    private bool ApplyDelivery(Delivery delivery)
    {
        if ((Coordinator is null && _practice is null) || View is null) return false;
        // Once this team's round is finished, spawns, upgrades and supplies are marked applied and
        // acknowledged without taking effect.
        if (View.FinishedOwnRound && delivery.Kind is DeliveryKind.NaturalSpawn or DeliveryKind.ApplyUpgrade or DeliveryKind.Supplies)
        {
            MarkDeliveryApplied(delivery.Id); Acknowledge(delivery); return true;
        }
        // A delivery already recorded as applied is only acknowledged again.
        if (_practice?.WasApplied(delivery.Id) ?? Coordinator.WasApplied(delivery.Id)) { Acknowledge(delivery); return true; }
        switch (delivery.Kind)
        {
            case DeliveryKind.Launch:
                var ship = StartOfRound.Instance;
                // Launch waits until every connected player plus the host has fully loaded. For
                // example, connectedPlayersAmount 2 needs 3 loaded players.
                if (ship == null || !ship.inShipPhase || ship.travellingToNewLevel
                    || ship.fullyLoadedPlayers.Count < ship.connectedPlayersAmount + 1) return false;
                // AllowNativeLaunch is true only during this call, and finally clears it even if
                // the launch throws.
                AllowNativeLaunch = true;
                try { ConfigureNativeRound(ship); ship.StartGameServerRpc(); }
                finally { AllowNativeLaunch = false; }
                break;
            case DeliveryKind.ConsumeOffering:
                var item = FindObjectsOfType<GrabbableObject>().FirstOrDefault(item => ItemId(item) == delivery.ItemId);
                // When the item is gone, the result depends on whether this host consumed it
                // earlier in the round: OfferConsumed if it did, OfferCancelled
                // otherwise.
                if (item == null)
                {
                    // The item id is looked up in the round's consumed keys to tell an item this
                    // host despawned from one that disappeared otherwise.
                    Enqueue(_practice?.WasConsumed(ConsumedKey(delivery.ItemId)) ?? Coordinator.WasConsumed(ConsumedKey(delivery.ItemId))
                        ? CommandKind.OfferConsumed : CommandKind.OfferCancelled,
                        new CommandBody { ReferenceId = delivery.ReferenceId }, $"offer-result-{delivery.Id}");
                    MarkDeliveryApplied(delivery.Id); return true;
                }
                // An item being held or not spawned is left for a later tick rather than despawned
                // out of someone's hands.
                if (item.isHeld || item.isHeldByEnemy || !item.NetworkObject.IsSpawned) return false;
                item.NetworkObject.Despawn();
                // The consumed key records that this host removed the item. A later retry with the
                // item gone then reports OfferConsumed.
                MarkDeliveryApplied(delivery.Id, ConsumedKey(delivery.ItemId));
                Acknowledge(delivery); return true;
            case DeliveryKind.NaturalSpawn: case DeliveryKind.Supplies:
                if (!Spawns.Apply(delivery)) return false; break;
            case DeliveryKind.Generation:
                if (!Generation.Apply(delivery.Manifest)) return false; break;
            case DeliveryKind.ApplyUpgrade:
                if (delivery.Product?.Kind == ProductKind.Revive)
                {
                    // A revival raises the player's life count and marks them alive. Later deaths
                    // get new ids, and clients take the effect through the published state.
                    TargetedRevival.Apply(delivery.Target, IsHost);
                    var effect = new LocalEffect { Id = delivery.Id, Kind = ProductKind.Revive, Target = delivery.Target };
                    _effects.Add(effect); _appliedEffects.Add(delivery.Id);
                    _life[delivery.Target] = Life(delivery.Target) + 1; _dead[delivery.Target] = false;
                }
                break;
        }
        // Kinds without a case, and upgrades other than revival, are acknowledged without local
        // action.
        MarkDeliveryApplied(delivery.Id); Acknowledge(delivery); return true;
    }

    /// <summary>
    /// Offering consumptions are acknowledged with the reference id, others with the delivery id.
    /// ack-{id} dedupes resends.
    /// </summary>
    private void Acknowledge(Delivery delivery) => Enqueue(delivery.Kind == DeliveryKind.ConsumeOffering ? CommandKind.OfferConsumed : CommandKind.DeliveryApplied, new CommandBody { ReferenceId = delivery.Kind == DeliveryKind.ConsumeOffering ? delivery.ReferenceId : delivery.Id }, "ack-" + delivery.Id);

    /// <summary>
    /// Practice takes precedence over the coordinator. The round defaults to 1 without a view, and
    /// the call throws when neither backend exists.
    /// </summary>
    public string Enqueue(CommandKind kind, CommandBody body, string? eventId = null) =>
        _practice?.Enqueue(kind, body, eventId)
        ?? (Coordinator?.Enqueue(View?.Round ?? 1, kind, body, eventId)
        ?? throw new InvalidOperationException("No host coordinator connection."));

    private void MarkDeliveryApplied(string id, string? consumed = null)
    {
        if (_practice is not null) _practice.MarkApplied(id, consumed);
        else Coordinator!.MarkApplied(id, consumed);
    }

    /// <summary>
    /// Consumed key scoped by round. For example, round 3 and item "abc" give "3:abc".
    /// </summary>
    private string ConsumedKey(string id) => View!.Round + ":" + id;

    /// <summary>
    /// Items without a ScrapTag get an id from their network object id, so that id holds only while
    /// the object exists.
    /// </summary>
    public static string ItemId(GrabbableObject item) => item.GetComponent<ScrapTag>()?.LogicalId ?? "extra-" + item.NetworkObjectId;

    /// <summary>
    /// OfferingCredits is built once per session from the first view, the current save file name
    /// and the practice flag. ResetSession clears it.
    /// </summary>
    private void ApplyOfferingCredits()
    {
        if (_terminal == null || View is null) return;
        TerminalOfferingCredits ??= new OfferingCredits(
            View, GameNetworkManager.Instance.currentSaveFileName, PracticeEnabled);
        TerminalOfferingCredits.Apply(_terminal, View.OfferingTotal);
    }
    internal OfferingCredits? TerminalOfferingCredits { get; private set; }

    /// <summary>
    /// Records who carries each item and gives untagged held items a random logical id. It then
    /// scans a box above the tray for resting scrap. Each eligible item is offered once per round,
    /// credited to its last non-demon carrier.
    /// </summary>
    private void CollectOfferings(StartOfRound ship)
    {
        if (_cabin is null || View is null) return;
        foreach (var player in ship.allPlayerScripts.Where(p => p != null && p.isPlayerControlled))
            foreach (var item in player.ItemSlots.Where(i => i != null))
            {
                _lastCarrier[item.NetworkObjectId] = player.playerClientId;
                if (item.GetComponent<ScrapTag>() == null) item.gameObject.AddComponent<ScrapTag>().LogicalId = "extra-" + Guid.NewGuid().ToString("N");
            }
        // Box centred 0.45 above the tray with half extents 0.7 by 0.45 by 0.5, in the tray's
        // rotation. It checks all layers and includes triggers.
        var count = Physics.OverlapBoxNonAlloc(_cabin.Tray.position + Vector3.up * .45f,
            new(.7f, .45f, .5f), _offeringColliders, _cabin.Tray.rotation, Physics.AllLayers, QueryTriggerInteraction.Collide);
        for (var i = 0; i < count; i++)
        {
            var item = _offeringColliders[i].GetComponentInParent<GrabbableObject>();
            // Skips non-scrap, worthless, held or unspawned items.
            if (item == null || !item.itemProperties.isScrap || item.scrapValue <= 0 || item.isHeld || item.isHeldByEnemy || !item.NetworkObject.IsSpawned) continue;
            // Items never seen in a crew inventory, or last carried by the demon, earn no
            // offering.
            if (!_lastCarrier.TryGetValue(item.NetworkObjectId, out var actor) || actor == View.Demon) continue;
            var id = ItemId(item);
            if (!_offered.Add(id)) continue;
            Enqueue(CommandKind.OfferPrepare, new CommandBody { Actor = actor, ItemId = id, Value = item.scrapValue }, "offer-" + View.Round + "-" + id);
        }
    }

    /// <summary>
    /// Runs on each machine for its local player, except during Loading. Crew inside the cabin are
    /// pushed out, and a demon outside is pulled back, at most once a second. The demon is always
    /// flagged as inside the ship room.
    /// </summary>
    private void ConfineDemon(StartOfRound ship)
    {
        if (_cabin is null || View is null || View.Phase == MatchPhase.Loading) return;
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || player.isPlayerDead || !player.isPlayerControlled) return;
        if (player.playerClientId != View.Demon)
        {
            if (_cabin.Contains(player.transform.position) && Time.unscaledTime >= _nextConfinementCorrection
                && _cabin.TryReturnPosition(player, false, out var crewTarget))
            { player.TeleportPlayer(crewTarget); _nextConfinementCorrection = Time.unscaledTime + 1; }
            return;
        }
        if (!_cabin.Contains(player.transform.position) && Time.unscaledTime >= _nextConfinementCorrection)
        {
            // Without a standing return point the demon cannot be confined, so the match is
            // faulted instead of leaving the demon free.
            if (!_cabin.TryReturnPosition(player, true, out var target))
            { SetFault("Zone du demon obstruee : aucun point de retour ne permet de se tenir debout. Verifiez le placement du terminal et CabinOffset."); return; }
            ConfinementCorrections++;
            player.TeleportPlayer(target, false, 0f, true, true);
            _nextConfinementCorrection = Time.unscaledTime + 1;
        }
        player.isInHangarShipRoom = true;
        player.isInElevator = true;
        player.isInsideFactory = false;
    }

    /// <summary>
    /// Sets each player's sprint time to the base value times the product of their active upgrade
    /// magnitudes, capped at 10. For example, magnitudes 1.5 and 2 with base 5 give 15. An upgrade
    /// with no expiry never lapses.
    /// </summary>
    private void ApplyStamina(StartOfRound ship)
    {
        if (View is null) return;
        foreach (var player in ship.allPlayerScripts.Where(p => p != null))
        {
            if (!_baseStamina.ContainsKey(player.playerClientId)) _baseStamina.Add(player.playerClientId, player.sprintTime);
            var multiplier = View.Upgrades.Where(upgrade => upgrade.Target == player.playerClientId
                && (upgrade.Expires is null || upgrade.Expires > DateTimeOffset.UtcNow))
                .Aggregate(1f, (value, upgrade) => value * upgrade.Magnitude);
            player.sprintTime = _baseStamina[player.playerClientId] * Math.Min(multiplier, 10);
        }
    }

    /// <summary>
    /// Host side of client requests. The sender is matched by actual client id to a controlled or
    /// dead player. Ids over 128 characters and repeated ids are dropped. Any rule violation
    /// becomes a refusal notice and does not throw.
    /// </summary>
    public void HandleRequest(ulong sender, LocalRequest request)
    {
        if (!IsHost || Coordinator is null || Faulted) return;
        var ship = StartOfRound.Instance;
        var player = ship?.allPlayerScripts.FirstOrDefault(p => p != null && p.actualClientId == sender && (p.isPlayerControlled || p.isPlayerDead));
        if (player == null || request.Id.Length > 128 || !_seenRequests.Add(sender + ":" + request.Id)) return;
        if (_seenRequests.Count > 50_000) { SetFault("Local request limit exceeded."); return; }
        try
        {
            var body = new CommandBody { Actor = player.playerClientId, Target = request.Target };
            switch (request.Action)
            {
                case "ready":
                    if (View is null || player.playerClientId != View.Demon) throw new InvalidOperationException("Seul le demon peut valider l'equipe.");
                    // Ready also requires every connected client id to be among the clients
                    // LocalNetwork lists as running the mod.
                    if (NetworkManager.Singleton.ConnectedClientsIds.Any(id => !_local.ModClients.Contains(id))) throw new InvalidOperationException("Every connected player must have DemonCompany enabled.");
                    _rosterFrozen = true; Enqueue(CommandKind.Ready, body); break;
                case "moon":
                    // A moon argument that is not an integer throws, and the catch below reports
                    // it.
                    body.Moon = int.Parse(request.Argument, CultureInfo.InvariantCulture);
                    Enqueue(CommandKind.SelectMoon, body); break;
                case "launch": Enqueue(CommandKind.RequestLaunch, body); break;
                case "leave":
                    if (View?.Phase != MatchPhase.Playing || View.FinishedOwnRound || player.playerClientId != View.Demon) throw new InvalidOperationException("Seul le demon peut demander le depart pendant sa manche.");
                    (StartOfRound.Instance ?? throw new InvalidOperationException("Vaisseau indisponible."))
                        .EndGameServerRpc((int)player.playerClientId);
                    break;
                case "buy":
                    body.ProductId = request.Argument;
                    Enqueue(CommandKind.Purchase, body); break;
                case "death":
                    if (!player.isPlayerDead) break;
                    // A death proof is kept only for the current round and life, so a report from
                    // before a revival is ignored.
                    if (request.Round == View?.Round && request.Life == Life(player.playerClientId)) _deathProof[player.playerClientId] = request;
                    break;
                default: throw new InvalidOperationException("Unknown request.");
            }
        }
        catch (Exception ex) { Notice = "Commande refusee : " + ex.Message; Log.LogWarning(Notice); }
    }

    /// <summary>
    /// The first word is not checked. The second word selects the action, and test commands go to
    /// practice when it is enabled.
    /// </summary>
    public string TerminalCommand(string command)
    {
        var split = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (PracticeEnabled && split.Length > 1 && split[1].Equals("test", StringComparison.OrdinalIgnoreCase)) return PracticeCommand(split);
        if (split.Length < 2 || split[1].Equals("help", StringComparison.OrdinalIgnoreCase))
            return "DEMONCOMPANY\ndvd ready | dvd moon <id> | dvd launch | dvd leave\n" +
                "dvd shop | dvd buy <produit> [joueur]\ndvd balance | dvd history\n" +
                "F6 : interface. Les commandes natives restent disponibles.\n";
        var action = split[1].ToLowerInvariant();
        if (action == "shop") return View is null ? "Connexion en attente.\n" :
            string.Join("\n", View.Shop.Select(p => $"{p.Id} : {p.Price} credits ({p.Name})")) + "\n";
        if (action == "balance") return View is null ? "Connexion en attente.\n" :
            $"Credits : {View.Credits}\nScore provisoire : {View.VisibleScore} (bonus reveles en fin de match)\n";
        if (action == "history") return View is null ? "Connexion en attente.\n" :
            string.Join("\n", View.Purchases.Select(p => $"Manche {p.Round} : {p.ProductId} - {p.Price}")) + "\n";
        if (PracticeEnabled) return "TEST SOLO : F7 change de cote, F8 cree un objet de 100. "
            + "dvd test help pour les commandes. Les achats du demon sont indisponibles.\n";
        if (_local is null) return "Connexion a l'hote indisponible.\n";
        if (action is not ("ready" or "moon" or "launch" or "leave" or "buy")) return "Commande dvd inconnue ; dvd help.\n";
        if (action is "moon" or "buy")
        {
            if (split.Length < 3) return "Argument manquant ; dvd help.\n";
        }
        // The fourth word is the target when it parses as a ulong. Otherwise the first non-demon
        // player is used, or 1 without a view.
        var target = split.Length > 3 && ulong.TryParse(split[3], out var parsed) ? parsed
            : View?.Players.FirstOrDefault(p => p.Id != View.Demon)?.Id ?? 1UL;
        _local.Request(new LocalRequest { Action = action, Argument = split.Length > 2 ? split[2] : "", Target = target });
        return "Requete envoyee. Consultez F6 pour le resultat et le solde.\n";
    }

    /// <summary>
    /// Client side of the published host state. Lives are overwritten, and each revival effect is
    /// applied once per id.
    /// </summary>
    public void ReceiveLocalState(LocalState state)
    {
        View = state.View; Notice = state.Notice; ReceiveMarkers(state.Enemies); _hostConnected = state.Connected;
        Generation.ApplyTerminalCodes(state.TerminalCodes);
        Faulted = state.Faulted;
        foreach (var life in state.Lives) _life[life.Key] = life.Value;
        foreach (var effect in state.Effects) if (_appliedEffects.Add(effect.Id) && effect.Kind == ProductKind.Revive)
                TargetedRevival.Apply(effect.Target, false);
    }

    /// <summary>
    /// Markers are replaced entirely with each list, so enemies missing from it are forgotten.
    /// </summary>
    private void ReceiveMarkers(List<EnemyMarkerInfo> markers) { _markers.Clear(); foreach (var marker in markers) _markers[marker.NetworkId] = marker; }

    /// <summary>
    /// Called for the local owner's death. An enemy id is attached only when the killer is a
    /// demon-spawned enemy in the marker table.
    /// </summary>
    public void ReportLocalDeath(PlayerControllerB victim, EnemyAI? directEnemy)
    {
        if (_local is null || View is null || !victim.IsOwner || !victim.isPlayerDead) return;
        var enemy = "";
        if (directEnemy != null && _markers.TryGetValue(directEnemy.NetworkObjectId, out var marker) && marker.Origin == SpawnOrigin.Demon) enemy = marker.EnemyId;
        _local.Request(new LocalRequest { Action = "death", EnemyId = enemy, DirectEnemyKill = enemy.Length > 0, Round = View.Round, Life = Life(victim.playerClientId) });
    }

    private int Life(ulong player) => _life.TryGetValue(player, out var life) ? life : 0;

    /// <summary>
    /// Host-side death detection for roster players other than the demon. A death is reported once
    /// per life, after the client's proof arrives or after 2 s without it. The enemy kill counts
    /// only if the proof's demon enemy is within 20 units. For example, round 2, player 3, life 1
    /// gives death id "2:3:1".
    /// </summary>
    private void ObserveDeaths(StartOfRound ship)
    {
        if (View?.Phase != MatchPhase.Playing || View.FinishedOwnRound) return;
        foreach (var player in ship.allPlayerScripts.Where(p => p != null && View.Players.Any(info => info.Id == p.playerClientId)))
        {
            var id = player.playerClientId;
            // A living player's flag is reset, so a revived player's next death is reported.
            if (!player.isPlayerDead) { _dead[id] = false; continue; }
            if (id == View.Demon || (_dead.TryGetValue(id, out var wasDead) && wasDead)) continue;
            if (!_deathObserved.ContainsKey(id)) _deathObserved[id] = Time.unscaledTime;
            if (!_deathProof.ContainsKey(id) && Time.unscaledTime - _deathObserved[id] < 2) continue;
            _deathProof.TryGetValue(id, out var proof);
            var enemy = proof is null ? null : FindObjectsOfType<EnemyTag>().FirstOrDefault(e => e.Event.Id == proof.EnemyId && e.Event.Origin == SpawnOrigin.Demon && Vector3.Distance(e.transform.position, player.transform.position) < 20);
            Enqueue(CommandKind.Death, new CommandBody
            { Target = id, DeathId = $"{View.Round}:{id}:{Life(id)}", EnemyId = enemy?.Event.Id ?? "",
                DirectEnemyKill = (proof?.DirectEnemyKill ?? false) && enemy != null },
                $"death-{View.Round}-{id}-{Life(id)}");
            _dead[id] = true; _deathObserved.Remove(id); _deathProof.Remove(id);
        }
    }

    /// <summary>
    /// Only the first fault takes effect. It is reported to the coordinator unless the coordinator
    /// already faulted the match, and a host also pushes it to clients.
    /// </summary>
    public void SetFault(string message)
    {
        if (Faulted) return;
        Faulted = true; Notice = "MATCH BLOQUE : " + message; Log.LogError(Notice);
        if (Coordinator is not null && View?.Phase != MatchPhase.Faulted)
            try { Enqueue(CommandKind.Fault, new CommandBody(), "fault-" + (View?.Round ?? 1)); }
            catch (Exception ex) { Log.LogError("Could not report match fault: " + ex); }
        if (IsHost) _local?.Publish(new LocalState { View = View, Notice = Notice, Faulted = true });
    }

    private void ResetSession()
    {
        // Voice is stopped and the menu closed first, so cursor and input flags are restored
        // before the session state is cleared.
        StopDeadVoice();
        if (_showUi) ToggleUi();
        Coordinator?.Dispose(); Coordinator = null;
        _local?.Dispose(); _local = null;
        _manager = null;
        _trustStop?.Cancel(); _trustStop?.Dispose(); _trustStop = null;
        // A pending trust join is only cancelled here. If it later fails, the continuation writes
        // the error to the log queue.
        _trustJoin?.ContinueWith(task =>
            _networkLogs.Enqueue("Trust discovery stopped: "
                + task.Exception?.GetBaseException().Message),
            System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        _trustJoin = null; _trustSession = null; _nextTrustJoin = 0;
        _cabin?.Dispose(); _cabin = null; _terminal = null;
        View = null; TerminalOfferingCredits = null;
        _practice = null;
        _queuedPracticeCommand = null;
        _deliveries.Clear();
        _rosterFrozen = false; _rosterHash = "";
        _landed = false; _round = 0;
        _baseStamina.Clear(); _markers.Clear(); _appliedEffects.Clear(); _seenRequests.Clear();
        _retainedReferenceRound = _departedRound = 0; _deferredDeparture = false;
        _nextConfinementCorrection = 0;
        _hostConnected = false; _offered.Clear(); _lastCarrier.Clear();
        Faulted = false; Notice = "";
    }

    /// <summary>
    /// Clears this object as the instance only if it still is the instance.
    /// </summary>
    private void OnDestroy() { ResetSession(); _menu?.Dispose(); if (Instance == this) Instance = null; }

    /// <summary>
    /// Opening saves the cursor state and the player's look, move and interact flags, then disables
    /// input. Closing restores the exact saved values instead of forcing them on.
    /// </summary>
    internal void ToggleUi()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (!_showUi)
        {
            _cursorVisible = Cursor.visible;
            _cursorLock = Cursor.lockState;
            if (player != null)
            {
                _savedLookDisabled = player.disableLookInput;
                _savedMoveDisabled = player.disableMoveInput;
                _savedInteractDisabled = player.disableInteract;
                player.disableLookInput = player.disableMoveInput = player.disableInteract = true;
            }
            _showUi = true;
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
        }
        else
        {
            _showUi = false;
            Cursor.visible = _cursorVisible; Cursor.lockState = _cursorLock;
            if (player != null)
            {
                player.disableLookInput = _savedLookDisabled;
                player.disableMoveInput = _savedMoveDisabled;
                player.disableInteract = _savedInteractDisabled;
            }
        }
    }

    /// <summary>
    /// The practice hint shows only while the menu is closed. The menu is drawn from a MenuState
    /// built once and refreshed each call, and the cursor is set free again on every repaint while
    /// it is open.
    /// </summary>
    private void OnGUI()
    {
        if (PracticeEnabled && ModeEnabled && !_showUi && _practice is not null) DrawPracticeHint();
        if (!ModeEnabled || !_showUi) return;
        if (_menu is null) _menu = new();
        _menuState ??= new MenuState
        {
            IsDead = CrewDead,
            MoonName = MoonName,
            Send = command => TerminalCommand(command), Close = ToggleUi
        };
        _menuState.View = View;
        _menuState.IsDemon = View is not null &&
            GameNetworkManager.Instance?.localPlayerController?.playerClientId == View.Demon;
        _menuState.Practice = PracticeEnabled;
        // Connection status comes from practice, the coordinator or the host's published state,
        // depending on the role.
        _menuState.Connected = PracticeEnabled ? _practice is not null
            : IsHost ? Coordinator?.Connected == true : _hostConnected;
        _menuState.Faulted = Faulted; _menuState.Notice = Notice;
        _menu.Draw(_menuState);
        if (Event.current.type == EventType.Repaint)
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
    }

    /// <summary>
    /// Returns null when no controlled or dead player has that id, and otherwise whether that
    /// player is dead.
    /// </summary>
    private static bool? CrewDead(ulong id)
    {
        var player = StartOfRound.Instance?.allPlayerScripts
            .FirstOrDefault(p => p != null && p.playerClientId == id
                && (p.isPlayerControlled || p.isPlayerDead));
        return player == null ? null : player.isPlayerDead;
    }

    /// <summary>
    /// Falls back to "Lune" plus the id when the level is unknown.
    /// </summary>
    private static string MoonName(int id) =>
        StartOfRound.Instance?.levels
            .FirstOrDefault(level => level.levelID == id)?.PlanetName ?? "Lune " + id;

    // The practice match is local only: no roster, coordinator or opponent.
    internal SoloPractice? PracticeSession => _practice;

    /// <summary>
    /// Practice needs a hosted lobby with exactly one connected client. Otherwise any practice
    /// session is reset. The view is re-read after deliveries so the cabin shows the new credits.
    /// </summary>
    private void TickPractice(NetworkManager manager, StartOfRound ship)
    {
        if (!manager.IsServer || manager.ConnectedClientsIds.Count != 1)
        {
            if (_practice is not null) ResetSession();
            Notice = "Le test solo demande un lobby heberge avec un seul joueur.";
            return;
        }
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !player.isPlayerControlled) return;
        if (_manager != manager || _practice is null)
        {
            ResetSession();
            _manager = manager;
            _practice = new SoloPractice(player.playerClientId, player.playerUsername);
            Notice = "TEST SOLO : F7 change de cote, F8 cree du butin. Aucun coordinateur.";
        }
        if (_terminal == null) _terminal = FindObjectOfType<Terminal>();
        if (_terminal == null) return;
        // Marks the game as started for practice.
        GameNetworkManager.Instance.gameHasStarted = true;
        _cabin ??= new Cabin(ship, _terminal, Options.CabinOffset.Value);
        _cabin.RefreshAnchor();
        View = _practice.View();
        // A command queued from the terminal runs only once the player is out of the terminal and
        // not in a special interaction.
        if (_queuedPracticeCommand is not null
            && player.inTerminalMenu != true && player.inSpecialInteractAnimation != true)
        {
            var queued = _queuedPracticeCommand;
            _queuedPracticeCommand = null;
            _ = PracticeCommand(queued);
        }
        ConfineDemon(ship);
        if (Faulted) return;
        CollectOfferings(ship);
        foreach (var delivery in _practice.Pending()) ApplyDelivery(delivery);
        View = _practice.View();
        ApplyOfferingCredits();
        _cabin.Display("TEST SOLO", View.Credits, 1);
    }

    /// <summary>
    /// Role and item commands typed in the terminal are queued and run later. Errors return as the
    /// notice text and are not thrown.
    /// </summary>
    private string PracticeCommand(string[] parts)
    {
        try
        {
            if (_practice is null || _cabin is null) throw new InvalidOperationException("Heberge d'abord un lobby solo.");
            var action = parts.Length > 2 ? parts[2].ToLowerInvariant() : "help";
            if (action is ("crew" or "demon" or "switch" or "item")
                && GameNetworkManager.Instance.localPlayerController.inTerminalMenu)
            {
                _queuedPracticeCommand = parts;
                return "TEST SOLO : action prete. Quitte le terminal pour l'executer.\n";
            }
            switch (action)
            {
                case "crew":
                case "demon":
                case "switch":
                    if (_showUi) ToggleUi();
                    _practice.SwitchRole(action == "demon" || (action == "switch" && !_practice.IsDemon), _cabin);
                    View = _practice.View();
                    Notice = _practice.IsDemon ? "TEST SOLO : cote demon. La cloison reste solide."
                        : "TEST SOLO : cote Crewmate. Ramasse puis depose le butin sur le receptacle.";
                    break;
                case "item":
                    if (_showUi) ToggleUi();
                    // The item value defaults to 100. A non-numeric value throws with the usage
                    // text, and the 1 to 10000 range in that text is not checked here.
                    var value = parts.Length > 3 && int.TryParse(parts[3], out var parsed) ? parsed : 100;
                    if (parts.Length > 3 && !int.TryParse(parts[3], out _))
                        throw new ArgumentException("dvd test item <valeur de 1 a 10000>");
                    _practice.SpawnItem(value);
                    Notice = "TEST SOLO : objet cree, valeur " + value + ". Ramasse-le puis pose-le sur le receptacle.";
                    break;
                case "help":
                    return "TEST SOLO HORS LIGNE\n" +
                        "dvd test crew : cote Crewmate\ndvd test demon : cote demon\n" +
                        "dvd test item [valeur] : butin (100 par defaut)\n" +
                        "F7 : changer de cote | F8 : creer du butin\n" +
                        "Depose le butin sur le receptacle pour crediter le demon et le terminal.\n" +
                        "F6 affiche le solde du demon. Commande le materiel au terminal natif.\n";
                default: throw new ArgumentException("Commande inconnue : dvd test help.");
            }
            return Notice + "\n";
        }
        catch (Exception ex) { Notice = "Test solo : " + ex.Message; return Notice + "\n"; }
    }

    private void DrawPracticeHint()
    {
        _practiceHint ??= new GUIStyle(GUI.skin.box)
        { fontSize = 14, alignment = TextAnchor.UpperLeft, wordWrap = true,
          padding = new RectOffset(12, 12, 9, 9) };
        // The hint box is 590 pixels wide, or the screen width minus 24 when that is narrower.
        var width = Math.Min(590, Screen.width - 24);
        GUI.Box(new Rect(12, 12, width, 104),
            "TEST SOLO · " + (_practice!.IsDemon ? "DÉMON" : "CREWMATE")
            + " · " + (View?.Credits ?? 0) + " crédits\n" +
            "F7 : changer de côté    F8 : butin 100    F6 : aide et solde\n" + Notice,
            _practiceHint);
    }

    // Dissonance supplies the local microphone payload; the host relays it
    // between dead players only.
    private readonly Dictionary<ulong, DeadVoicePlayback> _voicePlayers = [];
    /// <summary>
    /// Per sender: the start of the current one-second window and the packets counted in it.
    /// </summary>
    private readonly Dictionary<ulong, (float Window, int Count)> _voiceRates = [];
    private VoiceClient? _voiceRelay;
    private DeadVoiceCapture? _voiceCapture;
    private Dissonance.DissonanceComms? _voiceComms;
    /// <summary>
    /// Round the playback table belongs to. A different round clears the table.
    /// </summary>
    private int _voiceRound;
    private float _nextVoicePresence;

    /// <summary>
    /// Voice URL is the coordinator base plus "/voice/" and the team, with matchId and an optional
    /// roomId escaped in the query. The token is sent only without a room id.
    /// </summary>
    private void StartDeadVoiceRelay(string matchId, string team, string? roomId)
    {
        if (!Options.DeadVoice.Value) return;
        var channelBase = new Uri(Options.Coordinator.Value.TrimEnd('/') + "/voice/" + team);
        var query = "matchId=" + Uri.EscapeDataString(matchId)
            + (roomId is null ? "" : "&roomId=" + Uri.EscapeDataString(roomId));
        var uri = new UriBuilder(channelBase) { Query = query }.Uri;
        _voiceRelay = new VoiceClient(uri, roomId is null ? Options.Token.Value : "", message => _networkLogs.Enqueue(message));
    }

    /// <summary>
    /// Voice runs only in a non-practice, unfaulted Playing round whose session still matches the
    /// live, listening NetworkManager.
    /// </summary>
    private bool DeadVoiceActive => Options.DeadVoice.Value && !PracticeEnabled && !Faulted
        && View?.Phase == MatchPhase.Playing && _local is not null
        && _manager != null && _manager == NetworkManager.Singleton
        && _manager.IsListening && StartOfRound.Instance != null;

    /// <summary>
    /// Every frame the host sends, every 0.5 s, a packet with the demon's round, id and life and a
    /// silent sample buffer. Its fourth value depends on whether the demon is dead. Local capture
    /// runs only while this player is dead with the mic on and unmuted. The host relays captured
    /// packets directly, and clients send them to the host. Relayed packets are played and
    /// forwarded to connected dead clients other than the host.
    /// </summary>
    private void UpdateDeadVoice()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (DeadVoiceActive && IsHost && (_voiceRelay?.Connected ?? false)
            && Time.unscaledTime >= _nextVoicePresence)
        {
            _nextVoicePresence = Time.unscaledTime + .5f;
            var demon = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(
                p => p != null && p.playerClientId == View!.Demon);
            if (demon != null)
                _voiceRelay.Send(VoicePacket.Create(
                    View!.Round, demon.playerClientId, Life(demon.playerClientId),
                    demon.isPlayerDead ? -int.MaxValue : int.MinValue, new short[VoicePacket.Samples]));
        }
        var deadComms = DeadVoiceActive && player != null && player.isPlayerDead;
        // Playback is dropped on a round change or while the local player is alive, so no voice
        // carries over.
        if (_voiceRound != (View?.Round ?? 0) || !deadComms)
        {
            foreach (var playback in _voicePlayers.Values) playback.Dispose();
            _voicePlayers.Clear();
            _voiceRound = View?.Round ?? 0;
        }
        // The Dissonance component is looked up until found, and then subscribed once for recorded
        // audio.
        if (DeadVoiceActive && _voiceComms == null)
        {
            _voiceComms = FindObjectOfType<Dissonance.DissonanceComms>();
            if (_voiceComms != null)
            {
                _voiceCapture = new DeadVoiceCapture();
                _voiceComms.SubscribeToRecordedAudio(_voiceCapture);
            }
        }
        var micEnabled = IngamePlayerSettings.Instance != null && IngamePlayerSettings.Instance.settings.micEnabled;
        _voiceCapture?.Configure(deadComms && _voiceComms != null && !_voiceComms.IsMuted && micEnabled,
            View?.Round ?? 0, player?.playerClientId ?? 0, player == null ? 0 : Life(player.playerClientId));
        byte[]? relayPacket = null;
        while (_voiceCapture?.TryReceive(out var packet) == true)
            if (deadComms && VoicePacket.Valid(packet) && VoicePacket.Round(packet) == (View?.Round ?? 0))
            { if (IsHost) AcceptLocalVoice(NetworkManager.Singleton.LocalClientId, packet); else _local?.SendVoice(0, packet); }
        // Only the host connects a relay, so this forwarding loop runs on the host.
        while (_voiceRelay?.TryReceive(out relayPacket) == true)
            if (DeadVoiceActive && VoicePacket.Round(relayPacket) == (View?.Round ?? 0) && StartOfRound.Instance != null)
            {
                PlayRemoteVoice(relayPacket);
                foreach (var target in StartOfRound.Instance.allPlayerScripts.Where(target => target != null && target.isPlayerDead
                    && target.actualClientId != NetworkManager.Singleton.LocalClientId
                    && NetworkManager.Singleton.ConnectedClients.ContainsKey(target.actualClientId)))
                    _local?.SendVoice(target.actualClientId, relayPacket);
            }
    }

    // Only dead senders of the current round and life are relayed, at a
    // limited rate per second.
    internal void AcceptLocalVoice(ulong sender, byte[] data)
    {
        // Within a window, packets are relayed while the earlier count is below 60, so 60 per
        // second. The 61st is dropped until a second has passed since the window started. The
        // speaker must be dead, and the packet's player and life must match the sender.
        if (!IsHost || !DeadVoiceActive || !VoicePacket.Valid(data) || VoicePacket.Round(data) != (View?.Round ?? 0)) return;
        var speaker = StartOfRound.Instance?.allPlayerScripts.FirstOrDefault(p =>
            p != null && p.actualClientId == sender);
        if (speaker == null || !speaker.isPlayerDead || speaker.playerClientId != VoicePacket.Player(data)
            || VoicePacket.Life(data) != Life(speaker.playerClientId)) return;
        _voiceRates.TryGetValue(sender, out var rate);
        if (Time.unscaledTime - rate.Window >= 1) rate = (Time.unscaledTime, 0);
        _voiceRates[sender] = (rate.Window, rate.Count + 1);
        if (rate.Count < 60) _voiceRelay?.Send(data);
    }

    /// <summary>
    /// Plays only for a dead local player. At most four distinct speakers get a playback. The
    /// configured volume is clamped to 0 through 1.
    /// </summary>
    internal void PlayRemoteVoice(byte[] data)
    {
        if (!DeadVoiceActive || GameNetworkManager.Instance?.localPlayerController?.isPlayerDead != true
            || !VoicePacket.Valid(data) || VoicePacket.Round(data) != (View?.Round ?? 0)) return;
        var player = VoicePacket.Player(data);
        if (!_voicePlayers.TryGetValue(player, out var playback))
        {
            if (_voicePlayers.Count >= 4) return;
            _voicePlayers[player] = playback = new DeadVoicePlayback();
        }
        playback.Add(data, Mathf.Clamp01(Options.DeadVoiceVolume.Value));
    }

    /// <summary>
    /// Unsubscribes capture from Dissonance and turns capture off. It also disposes the relay and
    /// every playback and clears the rate windows.
    /// </summary>
    private void StopDeadVoice()
    {
        if (_voiceCapture is not null && _voiceComms != null)
            _voiceComms.UnsubscribeFromRecordedAudio(_voiceCapture);
        _voiceCapture?.Configure(false, 0, 0, 0);
        _voiceCapture = null;
        _voiceComms = null;
        _voiceRelay?.Dispose();
        _voiceRelay = null;
        foreach (var playback in _voicePlayers.Values) playback.Dispose();
        _voicePlayers.Clear();
        _voiceRates.Clear();
        _voiceRound = 0;
    }
}
