// Stand-in for the game's own ship classes: StartOfRound (the ship, its players and the round's
// course: launch, landing, leaving, moons, furniture), StartMatchLever, InteractTrigger,
// ManualCameraRenderer (the monitors), the unlockables and build mode, and ShipTeleporter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Runs a small ship round over Netcode. StartOfRound holds the ship's parts and players, gives
/// each joining client the first free player slot and frees it on leave. It moves from ship phase
/// to landing (StartGame picks a seed, Land loads the moon's scene additively, and the doors open a
/// second later), then leaving, then ShipHasLeft, which kills players outside the room box, revives
/// the dead and saves on the server. The server sends each step as one named message carrying kind,
/// level id and seed, and clients replay it. The lever toggles between StartGame and EndGame
/// through InteractTrigger callbacks; furniture state goes to and from ES3 keys per unlockable,
/// placed by AutoParentToShip offsets from the hull. Teleporter presses pass through the host as
/// named messages, and the peers that own the players move them and pass the moves on.
/// </summary>
public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; } = null!;
    public Transform elevatorTransform = null!, shipDoorNode = null!, shipLandingPosition = null!;
    public Transform[] playerSpawnPositions = Array.Empty<Transform>();
    public Collider shipInnerRoomBounds = null!;
    public ManualCameraRenderer mapScreen = null!, securityCameraScreen = null!;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public AllItemsList allItemsList = null!;
    public UnlockablesList unlockablesList = null!;
    public SelectableLevel[] levels = Array.Empty<SelectableLevel>();
    public SelectableLevel currentLevel = null!;
    public int currentLevelID, randomMapSeed, overrideSeedNumber, connectedPlayersAmount, livingPlayers, daysPlayersSurvivedInARow;
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8);
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, travellingToNewLevel, allPlayersDead, overrideRandomSeed, shipDoorsOpen;
    public AudioSource startGameWhir = null!;
    public List<ulong> fullyLoadedPlayers = new();
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new();
    public Camera? activeCamera;
    public bool spectateCameraInGameOverMode;

    private void Awake() => Instance = this;

    internal static bool Inside(Collider box, Vector3 point)
    {
        var bounds = box.bounds; var offset = point - bounds.center; var extents = bounds.extents;
        return Math.Abs(offset.x) <= extents.x && Math.Abs(offset.y) <= extents.y && Math.Abs(offset.z) <= extents.z;
    }

    /// <summary>The lobby is hosted: the save's credits are read, the furniture placed and the host takes a slot.</summary>
    public void OnHostStarted()
    {
        var game = GameNetworkManager.Instance;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = ES3.Load("GroupCredits", game.currentSaveFileName, 50);
        ChangeLevel(ES3.Load("CurrentPlanetID", game.currentSaveFileName, currentLevelID));
        LoadUnlockables();
        OnPlayerConnected(NetworkManager.Singleton.LocalClientId);
        NetworkManager.Singleton.OnClientConnectedCallback += OnPlayerConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnPlayerDC;
    }

    /// <summary>A client left: its player slot is freed (neither controlled nor dead) and the counts are taken again.</summary>
    public void OnPlayerDC(ulong clientId)
    {
        if (!fullyLoadedPlayers.Remove(clientId)) return;
        foreach (var player in allPlayerScripts.Where(p => p.actualClientId == clientId))
        {
            player.isPlayerControlled = false; player.isPlayerDead = false; player.actualClientId = 0;
            player.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
        }
        CountPlayers();
    }

    /// <summary>A client joined: it takes the first free player slot at its spawn position.</summary>
    public void OnPlayerConnected(ulong clientId)
    {
        var slot = Array.FindIndex(allPlayerScripts, player => !player.isPlayerControlled && !player.isPlayerDead);
        if (slot < 0 || fullyLoadedPlayers.Contains(clientId)) return;
        var player = allPlayerScripts[slot];
        player.playerClientId = (ulong)slot; player.actualClientId = clientId;
        player.isPlayerControlled = true; player.health = 100;
        player.NetworkObject.ChangeOwnership(clientId);
        player.TeleportPlayer(playerSpawnPositions[slot % playerSpawnPositions.Length].position);
        if (clientId == NetworkManager.Singleton.LocalClientId) GameNetworkManager.Instance.localPlayerController = player;
        fullyLoadedPlayers.Add(clientId);
        if (clientId != NetworkManager.Singleton.LocalClientId)
        {
            TellClients(0, clientId);
            if (FindObjectOfType<Terminal>() is { } terminal) terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, -1);
        }
        CountPlayers();
    }

    private void CountPlayers()
    {
        connectedPlayersAmount = fullyLoadedPlayers.Count - 1;
        livingPlayers = allPlayerScripts.Count(p => p.isPlayerControlled);
    }

    /// <summary>
    /// Unlike a Netcode ServerRpc, this method has no [ServerRpc] attribute, so a call runs only on
    /// the peer that makes it. On a client IsServer is false and the launch is dropped rather than
    /// sent to the server, so only the host's lever lands the ship, and clients land when
    /// TellClients(1) reaches them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGameServerRpc()
    {
        if (IsServer && inShipPhase && !travellingToNewLevel) StartGame();
    }

    /// <summary>Lands on the current moon: the level is made from the seed, then the doors open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (!inShipPhase) return;
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : new System.Random().Next(1, 100_000_000);
        TellClients(1);
        Land();
    }

    /// <summary>The landing itself, on the server and on each client (with the server's seed).</summary>
    private void Land()
    {
        inShipPhase = false; allPlayersDead = false;
        startGameWhir.Play();
        TimeOfDay.Instance.currentDayTime = 0;
        // The moon's scene (named after it) loads additively; the level is made in it from the seed.
        UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(currentLevel.PlanetName, UnityEngine.SceneManagement.LoadSceneMode.Additive).completed += _ =>
        {
            RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
            StartCoroutine(openingDoorsSequence());
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator openingDoorsSequence()
    {
        yield return new WaitForSecondsRealtime(1f);
        shipHasLanded = true; shipDoorsOpen = true;
        startGameWhir.Stop();
    }

    /// <summary>
    /// This is a plain method rather than a Netcode ServerRpc, so it runs on whichever peer calls
    /// it and has no IsServer check. On a client it changes the level only locally, because
    /// TellClients inside ChangeLevel returns without sending when the peer is not the server.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevelServerRpc(int levelID, int newGroupCreditsAmount)
    {
        if (!inShipPhase || travellingToNewLevel) return;
        FindObjectOfType<Terminal>()?.SyncGroupCreditsClientRpc(newGroupCreditsAmount, -1);
        ChangeLevel(levelID);
    }

    public void ChangeLevel(int levelID)
    {
        var level = levels.FirstOrDefault(candidate => candidate.levelID == levelID);
        if (level == null) return;
        currentLevelID = levelID; currentLevel = level;
        TellClients(0);
    }

    const string ShipMessage = "StartOfRound.Ship";

    /// <summary>A client plays the moon its server tells, the landing with the server's seed (1), the leaving (2) and the ship gone (3).</summary>
    public override void OnNetworkSpawn()
    {
        if (!IsServer) NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(ShipMessage, (_, reader) =>
        {
            reader.ReadValueSafe(out int kind); reader.ReadValueSafe(out int level); reader.ReadValueSafe(out int seed);
            ChangeLevel(level);
            if (kind == 1 && inShipPhase) { randomMapSeed = seed; Land(); }
            if (kind == 2) ShipLeave();
            if (kind == 3) ShipHasLeft();
        });
    }

    private void TellClients(int kind, ulong? only = null)
    {
        var network = NetworkManager;
        if (network == null || !network.IsServer) return;
        using var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(kind); writer.WriteValueSafe(currentLevelID); writer.WriteValueSafe(randomMapSeed);
        foreach (var id in network.Others)
            if ((only ?? id) == id) network.CustomMessagingManager.SendNamedMessage(ShipMessage, id, writer);
    }

    /// <summary>
    /// This is a plain method, not a Netcode ServerRpc, and playerClientId is ignored. A client's
    /// call does nothing since IsServer is false, so only the host's lever starts the leaving.
    /// </summary>
    public void EndGameServerRpc(int playerClientId)
    {
        if (IsServer && shipHasLanded && !shipIsLeaving) ShipLeave();
    }

    /// <summary>The ship takes off: the level's enemies are stopped, then the server's ship is gone after two seconds; a client's when its server's is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (shipIsLeaving || inShipPhase) return;
        shipIsLeaving = true; shipDoorsOpen = false;
        TellClients(2);
        RoundManager.Instance.DetectElevatorIsRunning();
        if (NetworkManager == null || IsServer) StartCoroutine(Leaving());
    }

    private IEnumerator Leaving()
    {
        yield return new WaitForSecondsRealtime(2f);
        ShipHasLeft();
    }

    /// <summary>Back in orbit: the level and its scene are unloaded, players left on the moon die, then every dead player is
    /// back in the ship for the next day; the game is saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        TellClients(3);
        shipIsLeaving = false; shipHasLanded = false; inShipPhase = true;
        foreach (var player in allPlayerScripts.Where(p => p.isPlayerControlled && !p.isPlayerDead && !Inside(shipInnerRoomBounds, p.transform.position)))
            player.KillPlayer(new Vector3());
        RoundManager.Instance.UnloadSceneObjectsEarly();
        UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(currentLevel.PlanetName);
        if (!allPlayersDead) daysPlayersSurvivedInARow++;
        for (var slot = 0; slot < allPlayerScripts.Length; slot++)
            if (allPlayerScripts[slot].isPlayerDead) Revive(allPlayerScripts[slot], playerSpawnPositions[slot % playerSpawnPositions.Length].position);
        if (IsServer) GameNetworkManager.Instance.SaveGameValues();
    }

    /// <summary>The player stands alive at that place, controlled, at full health; its body is gone.</summary>
    internal void Revive(PlayerControllerB player, Vector3 at)
    {
        player.TeleportPlayer(at);
        player.isPlayerDead = false; player.isPlayerControlled = true; player.health = 100;
        if (player.deadBody != null) { Destroy(player.deadBody.gameObject); player.deadBody = null; }
        livingPlayers++; allPlayersDead = false;
    }

    /// <summary>Spawns the unlocked furniture out of storage; what the save has bought, stored or moved is read first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadUnlockables()
    {
        var file = GameNetworkManager.Instance.currentSaveFileName;
        for (var index = 0; index < unlockablesList.unlockables.Count; index++)
        {
            var unlockable = unlockablesList.unlockables[index];
            var key = "ShipUnlock " + unlockable.unlockableName;
            unlockable.hasBeenUnlockedByPlayer |= ES3.Load(key + " bought", file, false);
            unlockable.inStorage = ES3.Load(key + " stored", file, unlockable.inStorage);
            unlockable.hasBeenMoved = ES3.Load(key + " moved", file, false);
            if ((unlockable.alreadyUnlocked || unlockable.hasBeenUnlockedByPlayer) && !unlockable.inStorage &&
                IsServer && !SpawnedShipUnlockables.ContainsKey(index))
                SpawnUnlockable(index, false);
            var placed = SpawnedShipUnlockables.TryGetValue(index, out var spawned) ? spawned.GetComponentInChildren<AutoParentToShip>() : null;
            if (!unlockable.hasBeenMoved || placed == null) continue;
            var offset = ES3.Load(key + " offset", file, "").Split(',').Select(n => float.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            placed.positionOffset = new Vector3(offset[0], offset[1], offset[2]);
            placed.MoveToOffset();
        }
    }

    /// <summary>Writes which furniture is bought, stored or moved, and where the moved pieces stand.</summary>
    internal void SaveUnlockables(string file)
    {
        for (var index = 0; index < unlockablesList.unlockables.Count; index++)
        {
            var unlockable = unlockablesList.unlockables[index];
            var key = "ShipUnlock " + unlockable.unlockableName;
            ES3.Save(key + " bought", unlockable.hasBeenUnlockedByPlayer, file);
            ES3.Save(key + " stored", unlockable.inStorage, file);
            ES3.Save(key + " moved", unlockable.hasBeenMoved, file);
            if (SpawnedShipUnlockables.TryGetValue(index, out var spawned) && spawned.GetComponentInChildren<AutoParentToShip>() is { } placed)
                ES3.Save(key + " offset", FormattableString.Invariant($"{placed.positionOffset.x},{placed.positionOffset.y},{placed.positionOffset.z}"), file);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShipFurniture()
    {
        foreach (var pair in SpawnedShipUnlockables)
        {
            var placeable = pair.Value == null ? null : pair.Value.GetComponentInChildren<PlaceableShipObject>();
            if (placeable == null || !unlockablesList.unlockables[pair.Key].hasBeenMoved) continue;
            ShipBuildModeManager.Instance.ResetShipObjectToDefaultPosition(placeable);
            placeable.parentObject.MoveToOffset();
        }
    }

    /// <summary>Places the unlockable's prefab in the ship at its offset and spawns it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnUnlockable(int unlockableIndex, bool spawnFromStorage)
    {
        var unlockable = unlockablesList.unlockables[unlockableIndex];
        var spawned = Instantiate(unlockable.prefabObject, elevatorTransform.position, elevatorTransform.rotation, elevatorTransform);
        spawned.GetComponentInChildren<AutoParentToShip>()?.MoveToOffset();
        var placeable = spawned.GetComponentInChildren<PlaceableShipObject>();
        if (placeable != null) placeable.unlockableID = unlockableIndex;
        spawned.GetComponent<NetworkObject>()?.Spawn();
        SpawnedShipUnlockables[unlockableIndex] = spawned;
        if (spawnFromStorage) unlockable.inStorage = false;
    }

    public void SwitchCamera(Camera newCamera) => activeCamera = newCamera;
    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer) => spectateCameraInGameOverMode = enableGameOver;
}

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "", disabledHoverTip = "";
    public Transform? playerPositionNode;
    /// <summary>What the trigger does, set by the object it belongs to.</summary>
    public Action<PlayerControllerB>? onInteract;

    public void Interact(Transform playerTransform)
    {
        var player = playerTransform.GetComponent<PlayerControllerB>();
        if (!interactable || player == null) return;
        if (playerPositionNode != null) player.TeleportPlayer(playerPositionNode.position);
        onInteract?.Invoke(player);
    }
}

public class StartMatchLever : NetworkBehaviour
{
    public InteractTrigger triggerScript = null!;
    public Animator leverAnimatorObject = null!;
    public bool leverHasBeenPulled, hasDisplayedTimeWarning;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (triggerScript != null) triggerScript.onInteract = _ => PullLever();
    }

    /// <summary>Holding the lever after noon on a moon shows the late-hour warning once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginHoldingInteractOnLever()
    {
        var round = StartOfRound.Instance;
        if (hasDisplayedTimeWarning || round.inShipPhase || TimeOfDay.Instance.currentDayTime < TimeOfDay.Instance.totalTime / 2) return;
        hasDisplayedTimeWarning = true;
        HUDManager.Instance.DisplayTip("Leaving", "The ship leaves when you pull the lever.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PullLever()
    {
        leverHasBeenPulled = !leverHasBeenPulled;
        LeverAnimation();
        if (leverHasBeenPulled) StartGame(); else EndGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeverAnimation() => leverAnimatorObject.SetBool("pullLever", leverHasBeenPulled);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (StartOfRound.Instance.inShipPhase) StartOfRound.Instance.StartGameServerRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndGame()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (StartOfRound.Instance.shipHasLanded && player != null) StartOfRound.Instance.EndGameServerRpc((int)player.playerClientId);
    }

    /// <summary>The launch was refused: the lever goes back up.</summary>
    public void CancelStartGameClientRpc()
    {
        leverHasBeenPulled = false;
        LeverAnimation();
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public MeshRenderer mesh = null!, mesh2 = null!;
    /// <summary>The player the monitor follows (and the return teleporter beams up).</summary>
    public PlayerControllerB? targetedPlayer;
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName = "";
    public GameObject prefabObject = null!;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, inStorage, hasBeenMoved;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new();
}

public class AutoParentToShip : MonoBehaviour
{
    public Vector3 positionOffset, rotationOffset, startingPositionOffset, startingRotationOffset;

    private void Awake() { startingPositionOffset = positionOffset; startingRotationOffset = rotationOffset; }

    public void MoveToOffset()
    {
        var ship = StartOfRound.Instance.elevatorTransform;
        transform.SetPositionAndRotation(ship.TransformPoint(positionOffset), Quaternion.Euler(ship.eulerAngles + rotationOffset));
        Physics.SyncTransforms();
    }
}

public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject = null!;
    public int unlockableID = -1;
    public bool inUse;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; } = null!;
    public bool InBuildMode;

    private void Awake() => Instance = this;

    /// <summary>Enters build mode when the local player may build.</summary>
    public bool EnterBuildMode()
    {
        InBuildMode = PlayerMeetsConditionsToBuild();
        return InBuildMode;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlayerMeetsConditionsToBuild()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        return player != null && !player.isPlayerDead && player.isInHangarShipRoom && !player.inTerminalMenu &&
            !player.twoHanded && StartOfRound.Instance.inShipPhase;
    }

    public void ResetShipObjectToDefaultPosition(PlaceableShipObject placeableShipObject)
    {
        var parent = placeableShipObject.parentObject;
        parent.positionOffset = parent.startingPositionOffset; parent.rotationOffset = parent.startingRotationOffset;
        if (placeableShipObject.unlockableID >= 0) StartOfRound.Instance.unlockablesList.unlockables[placeableShipObject.unlockableID].hasBeenMoved = false;
    }
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public InteractTrigger buttonTrigger = null!;
    public Transform teleportOutPosition = null!;

    private void Start() => buttonTrigger.onInteract = _ => PressTeleportButton();

    const string PressMessage = "ShipTeleporter.Press", OutMessage = "ShipTeleporter.Out";

    public override void OnNetworkSpawn()
    {
        NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(PressMessage, ReceivePress);
        NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(OutMessage, ReceiveOut);
    }

    /// <summary>A press goes to the host, and from the host to every installation (unlinked: it acts here alone).</summary>
    public void PressTeleportButton()
    {
        if (!IsSpawned || NetworkManager is not { IsListening: true } network) { Pressed(); return; }
        network.Send(PressMessage, NetworkManager.ServerClientId, w => w.WriteValueSafe(NetworkObjectId));
    }

    private static void ReceivePress(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong id);
        var network = NetworkManager.Singleton;
        if (network.IsServer) foreach (var client in network.Others) network.Send(PressMessage, client, w => w.WriteValueSafe(id));
        if (new NetworkObjectReference { NetworkObjectId = id }.TryGet(out var o) && o.GetComponent<ShipTeleporter>() is { } pad) pad.Pressed();
    }

    /// <summary>Each installation acts for the players it owns: the normal pad beams up the monitored player; the inverse one
    /// sends the players on its pad into the facility, and tells the others (through the host).</summary>
    private void Pressed()
    {
        var players = StartOfRound.Instance.allPlayerScripts;
        if (!isInverseTeleporter) { if (StartOfRound.Instance.mapScreen.targetedPlayer is { } p && (p.IsOwner || !IsSpawned)) StartCoroutine(beamUpPlayer()); return; }
        var nodes = RoundManager.Instance.insideAINodes;
        if (StartOfRound.Instance.inShipPhase || nodes.Length == 0) return;
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + Time.frameCount);
        for (var index = 0; index < players.Length; index++)
            if (players[index].isPlayerControlled && (players[index].IsOwner || !IsSpawned) && Vector3.Distance(players[index].transform.position, teleportOutPosition.position) < 1.5f)
            {
                var to = nodes[random.Next(nodes.Length)].transform.position;
                TeleportPlayerOutWithInverseTeleporter(index, to);
                if (IsSpawned) TellOut(index, to, NetworkManager.LocalClientId);
            }
    }

    private void TellOut(int index, Vector3 to, ulong from)
    {
        var network = NetworkManager;
        foreach (var client in network.Others.Where(c => c != from))
            network.Send(OutMessage, client, w => { w.WriteValueSafe(NetworkObjectId); w.WriteValueSafe(index); w.WriteValueSafe(to); });
    }

    /// <summary>The host applies the teleport of a player its owner sent and passes it on; a client the host's.</summary>
    private static void ReceiveOut(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out int index); reader.ReadValueSafe(out Vector3 to);
        var player = StartOfRound.Instance.allPlayerScripts[index];
        if ((player.IsServer && player.OwnerClientId != sender) || !new NetworkObjectReference { NetworkObjectId = id }.TryGet(out var o) || o.GetComponent<ShipTeleporter>() is not { } pad) return;
        pad.TeleportPlayerOutWithInverseTeleporter(index, to);
        if (pad.IsServer) pad.TellOut(index, to, sender);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void TeleportPlayerOutWithInverseTeleporter(int playerObj, Vector3 teleportPos)
    {
        var player = StartOfRound.Instance.allPlayerScripts[playerObj];
        if (player.isPlayerDead) return;
        player.DropAllHeldItems(true, false, false, false, player.transform.position, new Vector3(), new Vector3(), new Vector3(), new Vector3());
        player.isInElevator = player.isInHangarShipRoom = false;
        player.isInsideFactory = true;
        player.TeleportPlayer(teleportPos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator beamUpPlayer()
    {
        var player = StartOfRound.Instance.mapScreen.targetedPlayer;
        if (player == null || player.isPlayerDead) yield break;
        yield return new WaitForSecondsRealtime(1f);
        player.DropAllHeldItemsAndSync(player.transform.position, new Vector3(), new Vector3(), new Vector3(), new Vector3());
        player.isInsideFactory = false;
        player.isInElevator = player.isInHangarShipRoom = true;
        player.TeleportPlayer(teleportOutPosition.position, false, 0f, false, true);
    }
}
