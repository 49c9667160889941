/*
 * A BepInEx plugin that imports older settings, binds the options and creates GameRuntime before
 * applying every Harmony patch in the assembly. It also starts diagnostic probes requested on the
 * command line, and undoes the background setting and patches on destroy. The spawn support types
 * work together: SpawnService.Apply replays a delivered SpawnEvent as a native spawn inside
 * SpawnScope. Register then tags each spawned enemy with EnemyTag and logs it. Untracked host
 * spawns on team "A" become new NaturalSpawn commands. MenuState carries menu data with no-op
 * default callbacks.
 */
using Dissonance;
using BepInEx;
using BepInEx.Configuration;
using DemonCompany.Shared;
using DemonCompany.Shared.Contracts;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace DemonCompany.Mod;

[BepInPlugin(PluginId, PluginName, PluginVersion)]
[BepInProcess("Lethal Company.exe")]
[BepInIncompatibility("DemonVsDemon.Mod")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginId = "DemonCompany.Mod";
    public const string PluginName = "DemonCompany";
    public const string PluginVersion = "0.2.7";

    private Harmony? _harmony;
    private ConfigEntry<bool>? _verboseLogging;
    private GameRuntime? _runtime;
    private bool _runInBackground;
    private bool _probeLoopLogged;
    private bool _probe;

    private void Awake()
    {
        // The config is reloaded after an import so that the Bind calls below read the imported
        // values.
        if (InstallationMigration.ImportLegacyProfile(Paths.ConfigPath))
        {
            Config.Reload();
            Logger.LogInfo(
                "Previous mod configuration imported; match settings and room identity preserved.");
        }
        _verboseLogging = Config.Bind(
            "General",
            "VerboseLogging",
            false,
            "Log additional environment information during development.");
        var options = new ModOptions(Config);

        // Any argument starting with "--dvd-" enables probe mode, which makes Update log
        // UNITY_PLAYER_LOOP_OK once.
        _probe = Environment.GetCommandLineArgs()
            .Any(arg => arg.StartsWith("--dvd-", StringComparison.Ordinal));
        // The game's own setting is saved so OnDestroy can restore it.
        _runInBackground = Application.runInBackground;
        if (options.Enabled.Value || _probe) Application.runInBackground = true;
        _runtime = gameObject.AddComponent<GameRuntime>();
        _runtime.Initialize(options, Logger);

        _harmony = new Harmony(PluginId);
        _harmony.PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("[DemonCompany] Plugin loaded successfully.");
        if (Environment.GetCommandLineArgs().Contains("--dvd-network-probe"))
            UnityNetworkProbe.RunAsync(options, Logger);
        if (Environment.GetCommandLineArgs().Contains("--dvd-local-probe"))
            gameObject.AddComponent<UnityLocalProbe>();
        if (Environment.GetCommandLineArgs().Contains("--dvd-ui-preview"))
            gameObject.AddComponent<MenuPreviewProbe>();
        if (_verboseLogging.Value)
            Logger.LogInfo($"Protocol {ProtocolInfo.CurrentVersion}; " +
                $"game {Application.version}; Unity {Application.unityVersion}; " +
                $"game API {typeof(StartOfRound).FullName}; NGO {typeof(NetworkManager).FullName}");
    }

    private void Update()
    {
        if (_probe && !_probeLoopLogged)
        {
            _probeLoopLogged = true;
            Logger.LogInfo("UNITY_PLAYER_LOOP_OK");
        }
    }

    private void OnDestroy()
    {
        // Teardown destroys the runtime, restores the background flag, and removes only the
        // patches registered under this plugin's Harmony id.
        if (_runtime != null) Destroy(_runtime);
        Application.runInBackground = _runInBackground;
        _harmony?.UnpatchAll(_harmony.Id);
    }
}

internal sealed class EnemyTag : MonoBehaviour
{
    public SpawnEvent Event = new();

    /// <summary>
    /// A per-enemy copy of EnemyType, made for demon-origin enemies only. It is destroyed together
    /// with the tag.
    /// </summary>
    public EnemyType? PrivateType;

    private void OnDestroy()
    {
        if (PrivateType != null) Destroy(PrivateType);
    }
}

internal sealed class ScrapTag : MonoBehaviour
{
    public string LogicalId = "";
}

internal static class SpawnScope
{
    [ThreadStatic]
    public static SpawnEvent? Current;

    public static IDisposable Enter(SpawnEvent spawn) => new Scope(spawn);

    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so _previous holds the value from
        /// before this scope. With using blocks, nested scopes therefore unwind in order.
        /// </summary>
        private readonly SpawnEvent? _previous = Current;

        public Scope(SpawnEvent spawn) => Current = spawn;

        public void Dispose() => Current = _previous;
    }
}

internal sealed class SpawnService
{
    private readonly GameRuntime _runtime;
    /// <summary>
    /// Maps each spawn Id to the frame in which its native spawn was requested.
    /// </summary>
    private readonly Dictionary<string, int> _created = new();

    public SpawnService(GameRuntime runtime) => _runtime = runtime;

    /// <summary>
    /// FindObjectsOfTypeAll also finds loaded assets that are not in a scene. The first EnemyType
    /// with a matching name and an EnemyAI prefab wins.
    /// </summary>
    public EnemyType? FindType(string name) => Resources.FindObjectsOfTypeAll<EnemyType>()
        .FirstOrDefault(type => type.enemyName == name && type.enemyPrefab != null &&
            type.enemyPrefab.GetComponent<EnemyAI>() != null);

    /// <summary>
    /// A false result means "try again later." The first successful call spawns the enemy, records
    /// the frame, and returns false; a call in a later frame finds the tag and returns true. A
    /// recorded Id with no tagged object is a fault. A tagged enemy that was never recorded uses
    /// -1, so the result is true.
    /// </summary>
    public bool Apply(Delivery delivery)
    {
        var round = RoundManager.Instance;
        var start = StartOfRound.Instance;
        var spawn = delivery.Spawn;
        if (round == null || start == null || spawn == null ||
            !round.dungeonFinishedGeneratingForAllPlayers) return false;

        var existingObject = Object.FindObjectsOfType<EnemyTag>()
            .FirstOrDefault(tag => tag.Event.Id == spawn.Id);
        if (existingObject != null)
            return Time.frameCount > (_created.TryGetValue(spawn.Id, out var created) ? created : -1);
        if (_created.ContainsKey(spawn.Id))
        {
            _runtime.SetFault("Enemy disappeared during native initialization: " + spawn.Id);
            return false;
        }

        // Natural spawns wait until the day clock is within 0.25 of the spawn's RoundTime.
        if (delivery.Kind == DeliveryKind.NaturalSpawn &&
            TimeOfDay.Instance.currentDayTime + 0.25f < spawn.RoundTime) return false;

        var type = FindType(spawn.EnemyType);
        if (type == null)
        {
            _runtime.SetFault("Unknown enemy prefab: " + spawn.EnemyType);
            return false;
        }
        var position = new Vector3(spawn.Position.X, spawn.Position.Y, spawn.Position.Z);
        if (spawn.Origin == SpawnOrigin.Demon)
        {
            var nodes = spawn.Outside ? round.outsideAINodes : round.insideAINodes;
            if (nodes == null || nodes.Length == 0) return false;
            // The node order is a shuffle seeded from the first 8 hex digits of the spawn Id's
            // hash, so the same Id and the same node array give the same order. The AND makes the
            // seed non-negative: "ffffffff" parses to -1, which becomes 2147483647.
            var selector = new System.Random(Convert.ToInt32(
                ManifestHash.Of(spawn.Id).Substring(0, 8), 16) & int.MaxValue);
            var found = false;
            var layer = round.GetLayermaskForEnemySizeLimit(type, false);
            foreach (var node in nodes.OrderBy(_ => selector.Next()))
            {
                // Outside nodes within 20 units of the ship landing point are skipped. A node is
                // accepted only if it samples the NavMesh within 3 units and has a free capsule of
                // radius 0.2 between 0.3 and 1.3 above the hit.
                if (node == null || (spawn.Outside &&
                    Vector3.Distance(node.transform.position,
                        start.shipLandingPosition.position) < 20f)) continue;
                if (NavMesh.SamplePosition(node.transform.position, out var hit,
                    3f, layer) && !Physics.CheckCapsule(
                        hit.position + Vector3.up * 0.3f,
                        hit.position + Vector3.up * 1.3f, 0.2f,
                        start.collidersAndRoomMaskAndDefault,
                        QueryTriggerInteraction.Ignore))
                {
                    position = hit.position;
                    found = true;
                    break;
                }
            }
            // When no node qualifies, nothing is recorded, so a later call tries again.
            if (!found) return false;
        }
        else if (!NavMesh.SamplePosition(position, out _, 3f,
            round.GetLayermaskForEnemySizeLimit(type, false)))
        {
            // Natural spawns keep their recorded position, which must lie within 3 units of the
            // NavMesh for this enemy size.
            _runtime.SetFault("Natural spawn position is not on the mirror NavMesh: " + spawn.Id);
            return false;
        }

        // The random state is restored even if the spawn throws, so the native spawn does not
        // advance the game's shared random sequence.
        var savedState = UnityEngine.Random.state;
        try
        {
            using (SpawnScope.Enter(spawn))
            {
                NetworkObjectReference reference = round.SpawnEnemyGameObject(position,
                    spawn.RotationY, -1, type);
                if (!reference.TryGet(out var networkObject))
                    throw new InvalidOperationException(
                        "Native enemy spawn returned no network object.");
                // The host's Spawn postfix may already have tagged the object, so Register is
                // called only when no tag exists yet.
                if (networkObject.GetComponent<EnemyTag>() == null) Register(networkObject);
            }
        }
        finally
        {
            UnityEngine.Random.state = savedState;
        }
        _created.Add(spawn.Id, Time.frameCount);
        return false;
    }

    public void Register(NetworkObject networkObject)
    {
        var enemy = networkObject.GetComponent<EnemyAI>() ??
            networkObject.GetComponentInChildren<EnemyAI>();
        if (enemy == null || enemy.GetComponent<EnemyTag>() != null) return;
        var spawn = SpawnScope.Current;
        if (spawn is null)
        {
            // A spawn with no scope is recorded only when a View exists and the team is "A". It
            // then gets a fresh natural SpawnEvent, which is queued as a command keyed "spawn-"
            // plus its Id.
            if (_runtime.View == null || _runtime.Team != "A") return;
            spawn = new SpawnEvent
            {
                Id = Guid.NewGuid().ToString("N"),
                Origin = SpawnOrigin.Natural,
                EnemyType = enemy.enemyType.enemyName,
                Position = ToVector(enemy.transform.position),
                RotationY = enemy.transform.eulerAngles.y,
                RoundTime = Math.Max(0f, TimeOfDay.Instance.currentDayTime),
                Outside = enemy.enemyType.isOutsideEnemy || enemy.enemyType.isDaytimeEnemy
            };
            _runtime.Enqueue(CommandKind.NaturalSpawn,
                new CommandBody { Spawn = spawn }, "spawn-" + spawn.Id);
        }
        var tag = enemy.gameObject.AddComponent<EnemyTag>();
        // The tag holds a clone, and its position is set to where the enemy actually stands.
        tag.Event = Wire.Clone(spawn);
        tag.Event.Position = ToVector(enemy.transform.position);
        if (spawn.Origin == SpawnOrigin.Demon)
        {
            // A demon-origin enemy gets its own EnemyType copy with zero power values, which
            // leaves the shared asset unchanged.
            tag.PrivateType = Object.Instantiate(enemy.enemyType);
            tag.PrivateType.PowerLevel = 0f;
            tag.PrivateType.DiversityPowerLevel = 0;
            enemy.enemyType = tag.PrivateType;
        }
        _runtime.Log.LogInfo($"Spawn origin={spawn.Origin} id={spawn.Id} enemy={spawn.EnemyType} " +
            $"network={networkObject.NetworkObjectId}");
        // One JSON line per spawn is appended to a per-round file, in a folder named by the first
        // 16 characters of the match Id's hash.
        var diagnostics = System.IO.Path.Combine(Paths.ConfigPath, "DemonCompany", "diagnostics",
            ManifestHash.Of(_runtime.View!.MatchId)[..16]);
        Directory.CreateDirectory(diagnostics);
        File.AppendAllText(Path.Combine(diagnostics,
            $"round-{_runtime.View?.Round}-spawns.jsonl"),
            Wire.Encode(tag.Event) + Environment.NewLine);
    }

    public static Vec3 ToVector(Vector3 value) => new()
    { X = value.x, Y = value.y, Z = value.z };
}

internal sealed class MenuState
{
    public TeamView? View;
    public bool IsDemon, Connected, Faulted, Preview, Practice;
    public string Notice = "";
    /// <summary>
    /// The defaults let callers invoke every delegate without null checks. IsDead returns null for
    /// unknown, and Send and Close do nothing.
    /// </summary>
    public Func<ulong, bool?> IsDead = _ => null;
    public Func<int, string> MoonName = id => "Lune " + id;
    public Action<string> Send = _ => { };
    public Action Close = () => { };
}
