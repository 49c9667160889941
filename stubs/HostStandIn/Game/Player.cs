// Stand-in for the game's own player class (GameNetcodeStuff.PlayerControllerB): a crew member's
// state, its inventory of four slots, grabbing and dropping, damage and death, teleports. Plain
// behaviour only; the public helpers at the end are the example host's player actions.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public string playerUsername = "Player";
    public ulong playerClientId, actualClientId;
    public bool isPlayerControlled, isPlayerDead, isCrouching, isClimbingLadder, isSinking, isUnderwater;
    public bool isInElevator, isInHangarShipRoom, isInsideFactory;
    public bool disableInteract, disableLookInput, disableMoveInput, inSpecialInteractAnimation, inTerminalMenu;
    public bool activatingItem, twoHanded, criticallyInjured, bleedingHeavily, hasBeenCriticallyInjured;
    public bool hasBegunSpectating, setPositionOfDeadPlayer;
    public int health = 100, isInGameOverAnimation, isMovementHindered, sourcesCausingSinking;
    public float sprintTime = 5f, carryWeight = 1f, hinderedMultiplier = 1f, sinkingValue, grabDistance = 5f;
    public Camera gameplayCamera = null!;
    public CharacterController thisController = null!;
    public Animator playerBodyAnimator = null!, mapRadarDotAnimator = null!;
    public MeshRenderer thisPlayerModelArms = null!;
    public DeadBodyInfo? deadBody;
    public EnemyAI? inAnimationWithEnemy, enemyWaitingForBodyRagdoll;
    public PlayerControllerB? spectatedPlayerScript;
    public GrabbableObject? currentlyHeldObjectServer;
    public GrabbableObject?[] ItemSlots = new GrabbableObject?[4];
    public int currentItemSlot;
    /// <summary>The object the audio listener follows (the camera while alive).</summary>
    public GameObject? audioListenerObject;
    public bool bloodShown, playerModelEnabled = true;
    private bool _wasInShipRoom;

    private void Update()
    {
        if (!isPlayerControlled || StartOfRound.Instance == null) return;
        // Entering or leaving the ship room carries the held items' flags along.
        var inRoom = !isInsideFactory && StartOfRound.Inside(StartOfRound.Instance.shipInnerRoomBounds, transform.position);
        if (inRoom == _wasInShipRoom) return;
        _wasInShipRoom = isInHangarShipRoom = isInElevator = inRoom;
        SetAllItemsInElevator(inRoom, inRoom);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0, bool allowInteractTrigger = false, bool enableController = true)
    {
        if (withRotation) transform.SetPositionAndRotation(pos, Quaternion.Euler(0, rot, 0));
        else transform.position = pos;
        if (enableController) thisController.enabled = true;
        Physics.SyncTransforms();
    }

    public void Crouch(bool crouch)
    {
        isCrouching = crouch;
        thisController.height = crouch ? 1.5f : 2.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamagePlayer(int damageNumber)
    {
        if (isPlayerDead || !isPlayerControlled) return;
        health = Math.Max(0, health - damageNumber);
        if (health == 0) { KillPlayer(new Vector3()); return; }
        criticallyInjured = health < 20;
        if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
    }

    /// <summary>Drops everything held, leaves a body where the player stood and counts one living player fewer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayer(Vector3 bodyVelocity)
    {
        if (isPlayerDead || !isPlayerControlled) return;
        DropAllHeldItems(true, false, isInHangarShipRoom, isInElevator, transform.position, new Vector3(), new Vector3(), new Vector3(), new Vector3());
        isPlayerDead = true; isPlayerControlled = false; health = 0;
        var body = new GameObject("Body of " + playerUsername);
        body.transform.position = transform.position;
        deadBody = body.AddComponent<DeadBodyInfo>();
        deadBody.playerScript = this; deadBody.velocity = bodyVelocity;
        // The owner tells the host (the host its clients) at once, as the game's kill RPC does.
        if (IsOwner || IsServer) GameNetworkManager.Instance?.SendLife(this);
        var round = StartOfRound.Instance;
        if (round == null) return;
        round.livingPlayers = Math.Max(0, round.livingPlayers - 1);
        // With nobody left alive on a moon, the ship leaves.
        if (round.livingPlayers == 0) { round.allPlayersDead = true; if (round.IsServer && round.shipHasLanded) round.ShipLeave(); }
    }

    public void SetAllItemsInElevator(bool inShipRoom, bool inElevator)
    {
        foreach (var item in ItemSlots) if (item != null) { item.isInShipRoom = inShipRoom; item.isInElevator = inElevator; }
    }

    /// <summary>Empties every slot; the items fall from the held position (or the player's) to the floor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllHeldItems(bool itemsFall, bool disconnecting, bool setInShip, bool setInElevator, Vector3 playerPosition, Vector3 heldPosition, Vector3 heldRotation, Vector3 cameraPosition, Vector3 cameraRotation)
    {
        for (var slot = 0; slot < ItemSlots.Length; slot++)
        {
            var item = ItemSlots[slot];
            if (item == null) continue;
            ItemSlots[slot] = null;
            item.isInShipRoom = setInShip; item.isInElevator = setInElevator;
            item.Discard(itemsFall ? HandPosition() : playerPosition, !itemsFall);
        }
        currentlyHeldObjectServer = null; twoHanded = false; carryWeight = 1f;
    }

    public void DropAllHeldItemsAndSync(Vector3 position, Vector3 heldPosition, Vector3 heldRotation, Vector3 cameraPosition, Vector3 cameraRotation) =>
        DropAllHeldItems(true, false, isInHangarShipRoom, isInElevator, position, heldPosition, heldRotation, cameraPosition, cameraRotation);

    /// <summary>Lets go of the held object: placed at placePosition, or dropped from the hand to the floor.</summary>
    public void DiscardHeldObject(bool placeObject = false, NetworkObject? parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
    {
        var item = currentlyHeldObjectServer;
        if (item == null) return;
        ItemSlots[currentItemSlot] = null; currentlyHeldObjectServer = null; twoHanded = false; carryWeight = 1f;
        item.isInShipRoom = isInHangarShipRoom; item.isInElevator = isInElevator;
        if (parentObjectTo != null) item.transform.SetParent(parentObjectTo.transform, true);
        item.Discard(placeObject ? placePosition : HandPosition(), placeObject);
        TellItem(item, false, placeObject, placePosition);
    }

    /// <summary>Grabs the object the gameplay camera looks at, within grabDistance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BeginGrabObject()
    {
        if (isPlayerDead || inTerminalMenu || inSpecialInteractAnimation || twoHanded) return;
        var eye = gameplayCamera.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out var hit, grabDistance, ~((1 << 2) | (1 << 3)), QueryTriggerInteraction.Collide)) return;
        var item = hit.collider.GetComponentInParent<GrabbableObject>();
        if (item != null && item.grabbable && !item.isHeld && !item.isHeldByEnemy) GrabObject(item);
    }

    private void GrabObject(GrabbableObject item)
    {
        var slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : Array.FindIndex(ItemSlots, held => held == null);
        if (slot < 0) return;
        currentItemSlot = slot; ItemSlots[slot] = item; currentlyHeldObjectServer = item;
        twoHanded = item.itemProperties.twoHanded; carryWeight += item.itemProperties.weight - 1f;
        item.Grab(this);
        TellItem(item, true, false, default);
    }

    const string ItemMessage = "PlayerControllerB.Item";

    public override void OnNetworkSpawn() => NetworkManager.CustomMessagingManager.RegisterNamedMessageHandler(ItemMessage, ReceiveItem);

    /// <summary>A grab or drop of a spawned item goes from the player's owner to the host, and from the host to the other clients.</summary>
    private void TellItem(GrabbableObject item, bool grab, bool placed, Vector3 at)
    {
        var network = NetworkManager;
        if (network is not { IsListening: true } || !item.IsSpawned || !(IsServer || IsOwner)) return;
        using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(Array.IndexOf(StartOfRound.Instance.allPlayerScripts, this)); writer.WriteValueSafe(item.NetworkObjectId);
        writer.WriteValueSafe(grab); writer.WriteValueSafe(placed); writer.WriteValueSafe(at);
        foreach (var id in network.Others.Where(id => !IsServer || id != actualClientId))
            network.CustomMessagingManager.SendNamedMessage(ItemMessage, id, writer);
    }

    /// <summary>The host applies the grab or drop a player's own installation sent (the item's truth is then the host's); a client the host's.</summary>
    private static void ReceiveItem(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int slot); reader.ReadValueSafe(out ulong id); reader.ReadValueSafe(out bool grab); reader.ReadValueSafe(out bool placed); reader.ReadValueSafe(out Vector3 at);
        var player = StartOfRound.Instance.allPlayerScripts[slot];
        if ((player.IsServer && player.actualClientId != sender) || !new NetworkObjectReference { NetworkObjectId = id }.TryGet(out var o) || o.GetComponent<GrabbableObject>() is not { } item) return;
        if (grab && !item.isHeld) player.GrabObject(item);
        else if (!grab && player.currentlyHeldObjectServer == item) player.DiscardHeldObject(placed, null, at);
    }

    internal Vector3 HandPosition() => transform.position + transform.up * 1.1f + transform.forward * 0.45f;

    public void ResetPlayerBloodObjects(bool resetBodyBlood = true) => bloodShown = false;
    public void ResetZAndXRotation() => transform.SetPositionAndRotation(transform.position, Quaternion.Euler(0, transform.eulerAngles.y, 0));
    public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
    {
        foreach (var renderer in playerObject.GetComponentsInChildren<MeshRenderer>()) renderer.enabled = enable;
        playerModelEnabled = enable;
        if (disableLocalArms && IsOwner) thisPlayerModelArms.enabled = false;
    }
    public void ChangeAudioListenerToObject(GameObject addToObject) => audioListenerObject = addToObject;

    // The example host's player actions.

    /// <summary>Walks by offset through the character controller in 0.1 steps (walls stop it); returns the new position.</summary>
    public Vector3 Walk(Vector3 offset)
    {
        if (isPlayerDead || !isPlayerControlled || disableMoveInput || inTerminalMenu) return transform.position;
        var steps = Math.Max(1, (int)Math.Ceiling(offset.magnitude / 0.1f));
        for (var step = 0; step < steps; step++) thisController.Move(offset * (1f / steps));
        Physics.SyncTransforms();
        return transform.position;
    }

    /// <summary>Aims the camera at the item (or keeps its aim) and grabs what it looks at; returns the held object.</summary>
    public GrabbableObject? PickUp(GrabbableObject? item = null)
    {
        if (item != null) gameplayCamera.transform.LookAt(item.GetComponentInChildren<Collider>().bounds.center);
        BeginGrabObject();
        return currentlyHeldObjectServer;
    }

    /// <summary>Drops the held object to the floor, or places it at a point.</summary>
    public void Drop(Vector3? at = null) => DiscardHeldObject(at.HasValue, null, at ?? default, true);

    /// <summary>Uses the ship's terminal through its trigger, as a player does; true when now at it.</summary>
    public bool UseTerminal()
    {
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal == null) return false;
        if (!inTerminalMenu && !disableInteract) terminal.GetComponent<InteractTrigger>()?.Interact(transform);
        return inTerminalMenu;
    }

    /// <summary>Uses the terminal if needed, types the text and submits it; returns the terminal's reply.</summary>
    public string TypeAtTerminal(string text) =>
        UseTerminal() ? UnityEngine.Object.FindObjectOfType<Terminal>()!.Submit(text) : "";

    public void LeaveTerminal() { if (inTerminalMenu) UnityEngine.Object.FindObjectOfType<Terminal>()?.QuitTerminal(true); }

    /// <summary>Interacts with a trigger (the lever's triggerScript, a teleporter button) when the player may interact.</summary>
    public bool Use(InteractTrigger trigger)
    {
        if (isPlayerDead || disableInteract || !trigger.interactable) return false;
        trigger.Interact(transform);
        return true;
    }
}
