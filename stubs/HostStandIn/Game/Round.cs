// Stand-in for the game's own round classes: RoundManager (the landed level: its AI nodes, scrap,
// hazards and enemy spawning), TimeOfDay (the day clock), the moons (SelectableLevel,
// LevelWeatherType), the indoor hazards (IndoorMapHazard, IndoorMapHazardType, IIndoorMapHazard,
// Landmine, Turret, SpikeRoofTrap) and the enemies (EnemyType, EnemyAI, CrawlerAI, MouthDogAI).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1 }

public class SelectableLevel : ScriptableObject
{
    public int levelID, moldSpreadIterations, maxScrap = 6;
    public string PlanetName = "";
    public bool spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public IndoorMapHazard[] indoorMapHazards = Array.Empty<IndoorMapHazard>();
    public List<EnemyType> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
    public List<Item> spawnableScrap = new();
}

[Serializable]
public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType = null!;
}

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn = null!;
}

public interface IIndoorMapHazard
{
    IndoorMapHazardType GetMapHazardType();
}

public abstract class IndoorHazard : NetworkBehaviour, IIndoorMapHazard
{
    public IndoorMapHazardType mapHazardType = null!;
    public IndoorMapHazardType GetMapHazardType() => mapHazardType;
}

/// <summary>
/// These bodies are empty, so unlike the game's mine, turret and spike trap they never trigger,
/// fire or hurt a player; they only carry the hazard type that IndoorHazard returns.
/// </summary>
public class Landmine : IndoorHazard { }
public class Turret : IndoorHazard { }
public class SpikeRoofTrap : IndoorHazard { }

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; } = null!;
    public float currentDayTime, totalTime = 900f, globalTimeSpeedMultiplier = 1f, timeUntilDeadline = 2700f;
    public int daysUntilDeadline = 3, profitQuota = 150;

    private void Awake() => Instance = this;

    private void Update()
    {
        var round = StartOfRound.Instance;
        if (round != null && !round.inShipPhase && !round.shipIsLeaving) MoveTimeOfDay();
    }

    /// <summary>The day advances with game time; at its end the ship leaves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveTimeOfDay()
    {
        currentDayTime = Math.Min(totalTime, currentDayTime + Time.deltaTime * globalTimeSpeedMultiplier);
        timeUntilDeadline = Math.Max(0, timeUntilDeadline - Time.deltaTime * globalTimeSpeedMultiplier);
        if (currentDayTime >= totalTime && IsServer && StartOfRound.Instance.shipHasLanded) StartOfRound.Instance.ShipLeave();
    }
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab = null!;
    public bool isOutsideEnemy, isDaytimeEnemy;
    public float PowerLevel = 1f;
    public int DiversityPowerLevel;
}

/// <summary>An enemy: it counts itself into the level, and hurts the local player within reach once a second (each
/// installation's copy meets its own player, whose installation then tells the others).</summary>
public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType = null!;
    public bool isEnemyDead, isOutside;
    public float reach = 1.2f, attackCooldown = 1f;
    private float _nextAttack;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (RoundManager.Instance != null) { RoundManager.Instance.numberOfEnemiesInScene++; RoundManager.Instance.currentEnemyPower += enemyType.PowerLevel; }
    }

    public virtual void Update()
    {
        var target = GameNetworkManager.Instance?.localPlayerController;
        if (isEnemyDead || Time.unscaledTime < _nextAttack || target == null || !target.isPlayerControlled || target.isPlayerDead ||
            Vector3.Distance(target.transform.position, transform.position) > reach) return;
        _nextAttack = Time.unscaledTime + attackCooldown;
        HitPlayer(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void HitPlayer(PlayerControllerB player) => player.DamagePlayer(20);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubtractFromPowerLevel()
    {
        var round = RoundManager.Instance;
        if (round == null) return;
        round.currentEnemyPower = Math.Max(0, round.currentEnemyPower - enemyType.PowerLevel);
        round.numberOfEnemiesInScene = Math.Max(0, round.numberOfEnemiesInScene - 1);
    }

    public void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        SubtractFromPowerLevel();
        if (destroy && IsServer && NetworkObject.IsSpawned) NetworkObject.Despawn();
    }
}

public class CrawlerAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { reach = 1.5f; base.Start(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void HitPlayer(PlayerControllerB player) => player.DamagePlayer(40);
}

public class MouthDogAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start() { reach = 2f; isOutside = true; base.Start(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void HitPlayer(PlayerControllerB player) => player.KillPlayer(transform.forward * 5f);
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; } = null!;
    public SelectableLevel currentLevel = null!;
    public RuntimeDungeon dungeonGenerator = null!;
    public GameObject mapPropsContainer = null!;
    public GameObject[] insideAINodes = Array.Empty<GameObject>(), outsideAINodes = Array.Empty<GameObject>();
    public string[] possibleCodesForBigDoors = Array.Empty<string>();
    public bool dungeonFinishedGeneratingForAllPlayers, isSpawningEnemies;
    public int currentDungeonType, numberOfEnemiesInScene;
    public float currentEnemyPower, maxEnemyPower = 10f, spawnInterval = 60f;
    public EnemyType? weedEnemy;
    /// <summary>Builds the landed level's geometry and AI nodes from the seed (set by the scene builder).</summary>
    public Action<int, SelectableLevel>? buildLevel;
    public System.Random LevelRandom = new(0);
    private float _nextSpawnTime;

    private void Awake() => Instance = this;

    /// <summary>Makes the level from the seed: its ground and AI nodes, the dungeon's tiles, then (on the server) the doors'
    /// codes, the map hazards and the scrap at inside nodes; spawning starts when it has enemies.</summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel; LevelRandom = new System.Random(randomSeed);
        numberOfEnemiesInScene = 0; currentEnemyPower = 0; _nextSpawnTime = spawnInterval;
        buildLevel?.Invoke(randomSeed, newLevel);
        dungeonGenerator.Generator.Seed = randomSeed;
        dungeonGenerator.Generate();
        if (IsServer) { SetBigDoorCodes(); SpawnMapObjects(); }
        dungeonFinishedGeneratingForAllPlayers = true;
        isSpawningEnemies = newLevel.spawnEnemiesAndScrap;
        if (IsServer && newLevel.spawnEnemiesAndScrap) SpawnScrapInLevel();
    }

    /// <summary>The doors in the dungeon's tiles are spawned, each with a code drawn from the level's random.</summary>
    public void SetBigDoorCodes()
    {
        foreach (var door in dungeonGenerator.Generator.CurrentDungeon!.gameObject.GetComponentsInChildren<TerminalAccessibleObject>())
        {
            door.NetworkObject.Spawn(true);
            door.SetCodeTo(LevelRandom.Next(possibleCodesForBigDoors.Length));
        }
    }

    /// <summary>Each of the level's indoor hazards comes once or twice in random tiles, turned by quarter turns; those
    /// reachable from the terminal get a code.</summary>
    public void SpawnMapObjects()
    {
        var tiles = dungeonGenerator.Generator.CurrentDungeon!.AllTiles;
        foreach (var hazard in currentLevel.indoorMapHazards)
            for (int index = 0, count = LevelRandom.Next(1, 3); index < count; index++)
            {
                var at = tiles[LevelRandom.Next(tiles.Count)].transform.TransformPoint(new Vector3(LevelRandom.Next(-4, 5), 0, LevelRandom.Next(-4, 5)));
                var spawned = Instantiate(hazard.hazardType.prefabToSpawn, at, Quaternion.Euler(0, LevelRandom.Next(4) * 90, 0), mapPropsContainer.transform);
                spawned.GetComponent<NetworkObject>().Spawn(true);
                spawned.GetComponentInChildren<TerminalAccessibleObject>()?.SetCodeTo(LevelRandom.Next(possibleCodesForBigDoors.Length));
            }
    }

    public void SpawnScrapInLevel()
    {
        var scrap = new List<GrabbableObject>();
        for (var index = 0; index < currentLevel.maxScrap && insideAINodes.Length > 0 && currentLevel.spawnableScrap.Count > 0; index++)
        {
            var item = currentLevel.spawnableScrap[LevelRandom.Next(currentLevel.spawnableScrap.Count)];
            var node = insideAINodes[LevelRandom.Next(insideAINodes.Length)].transform.position;
            var spawned = Instantiate(item.spawnPrefab, node + Vector3.up * 0.2f, Quaternion.Euler(0, LevelRandom.Next(360), 0), mapPropsContainer.transform).GetComponent<GrabbableObject>();
            spawned.scrapValue = LevelRandom.Next(item.minValue, item.maxValue + 1);
            spawned.NetworkObject.Spawn();
            scrap.Add(spawned);
        }
        SyncScrapValuesClientRpc(scrap.Select(item => (NetworkObjectReference)item.NetworkObject).ToArray(), scrap.Select(item => item.scrapValue).ToArray());
    }

    /// <summary>
    /// Unlike a Netcode client RPC, which runs on the clients when the server calls it, this is a
    /// plain method. It sets the values on the side that calls it, and on the server it also
    /// forwards them to every other client as a named message, whose handler in OnNetworkSpawn
    /// calls it again there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (var index = 0; index < spawnedScrap.Length && index < allScrapValue.Length; index++)
            if (spawnedScrap[index].TryGet(out var networkObject)) networkObject.GetComponent<GrabbableObject>()?.SetScrapValue(allScrapValue[index]);
        if (!IsServer) return;
        using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp, 1 << 16);
        writer.WriteValueSafe(Math.Min(spawnedScrap.Length, allScrapValue.Length));
        for (var index = 0; index < spawnedScrap.Length && index < allScrapValue.Length; index++) { writer.WriteValueSafe(spawnedScrap[index].NetworkObjectId); writer.WriteValueSafe(allScrapValue[index]); }
        foreach (var id in NetworkManager.Others) NetworkManager.CustomMessagingManager.SendNamedMessage(ScrapValuesMessage, id, writer);
    }

    const string ScrapValuesMessage = "RoundManager.ScrapValues";

    /// <summary>A client takes the scrap values the server sends through the same call.</summary>
    public override void OnNetworkSpawn()
    {
        if (!IsServer) NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(ScrapValuesMessage, (_, reader) =>
        {
            reader.ReadValueSafe(out int count);
            var scrap = new NetworkObjectReference[count]; var values = new int[count];
            for (var index = 0; index < count; index++) { reader.ReadValueSafe(out ulong id); scrap[index].NetworkObjectId = id; reader.ReadValueSafe(out values[index]); }
            SyncScrapValuesClientRpc(scrap, values);
        });
    }

    /// <summary>Every spawnInterval seconds of the day, while the level spawns, one enemy comes inside and one outside.</summary>
    private void Update()
    {
        if (!IsServer || !isSpawningEnemies || StartOfRound.Instance.inShipPhase || TimeOfDay.Instance.currentDayTime < _nextSpawnTime) return;
        _nextSpawnTime += spawnInterval;
        if (currentEnemyPower >= maxEnemyPower) return;
        if (currentLevel.Enemies.Count > 0 && insideAINodes.Length > 0) SpawnEnemyFromVent(insideAINodes[LevelRandom.Next(insideAINodes.Length)].transform.position);
        SpawnEnemiesOutside();
        SpawnDaytimeEnemiesOutside();
        SpawnWeedEnemies();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemyFromVent(Vector3 ventPosition) =>
        SpawnEnemyGameObject(ventPosition, 0, LevelRandom.Next(currentLevel.Enemies.Count), null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside() => SpawnOutside(currentLevel.OutsideEnemies);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside() => SpawnOutside(currentLevel.DaytimeEnemies);

    /// <summary>Mold grows outside: one weed enemy per spread iteration of the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWeedEnemies()
    {
        for (var index = 0; index < currentLevel.moldSpreadIterations && weedEnemy != null && outsideAINodes.Length > 0; index++)
            SpawnEnemyGameObject(outsideAINodes[LevelRandom.Next(outsideAINodes.Length)].transform.position, 0, -1, weedEnemy);
    }

    private void SpawnOutside(List<EnemyType> types)
    {
        if (types.Count == 0 || outsideAINodes.Length == 0) return;
        var type = types[LevelRandom.Next(types.Count)];
        SpawnEnemyGameObject(outsideAINodes[LevelRandom.Next(outsideAINodes.Length)].transform.position, LevelRandom.Next(360), -1, type);
    }

    /// <summary>Spawns the given type (or the level's inside enemy number enemyNumber) at a position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType? enemyType = null)
    {
        var type = enemyType ?? (enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count ? currentLevel.Enemies[enemyNumber] : null);
        if (type == null || type.enemyPrefab == null) return default;
        var enemy = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0, yRot, 0));
        var networkObject = enemy.GetComponent<NetworkObject>();
        networkObject.Spawn(true);
        return networkObject;
    }

    /// <summary>All layers of the stand-in navigation mesh suit every enemy size.</summary>
    public int GetLayermaskForEnemySizeLimit(EnemyType enemyType, bool outside) => -1;

    /// <summary>The ship is running off: the level stops spawning and its enemies are despawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetectElevatorIsRunning()
    {
        if (!IsServer) return;
        isSpawningEnemies = false;
        foreach (var enemy in FindObjectsOfType<EnemyAI>())
            if (enemy.NetworkObject.IsSpawned) enemy.NetworkObject.Despawn(); else Destroy(enemy.gameObject);
    }

    /// <summary>The level's objects go: enemies, hazards, the scrap left outside the ship, the props container's content and the dungeon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly()
    {
        isSpawningEnemies = false; dungeonFinishedGeneratingForAllPlayers = false;
        foreach (var enemy in FindObjectsOfType<EnemyAI>()) Remove(enemy.gameObject);
        foreach (var hazard in FindObjectsOfType<IndoorHazard>()) Remove(hazard.gameObject);
        foreach (var item in FindObjectsOfType<GrabbableObject>()) if (!item.isHeld && !item.isInShipRoom) Remove(item.gameObject);
        foreach (Transform prop in mapPropsContainer.transform) Destroy(prop.gameObject);
        if (dungeonGenerator.Generator.CurrentDungeon != null) Destroy(dungeonGenerator.Generator.CurrentDungeon.gameObject);
        insideAINodes = Array.Empty<GameObject>(); outsideAINodes = Array.Empty<GameObject>();
    }

    private void Remove(GameObject target)
    {
        var networkObject = target.GetComponent<NetworkObject>();
        if (IsServer && networkObject != null && networkObject.IsSpawned) networkObject.Despawn(); else Destroy(target);
    }
}
