// Stand-in for the game's own item classes: Item and AllItemsList (item assets), GrabbableObject
// and its kinds (PhysicsProp, RagdollGrabbableObject), and DeadBodyInfo. A held object follows the
// holder's hand; a dropped one falls straight down to the floor below it.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Grab turns off the object's colliders and keeps it at the holder's hand each LateUpdate. Discard
/// turns them back on and, unless placed, aims 0.05 above a downward raycast hit (up to 30 units,
/// layer mask 1). Update then lerps the object there over half a second.
/// </summary>
public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId, creditsWorth, minValue, maxValue;
    public bool isScrap, twoHanded;
    public float weight = 1f;
    public GameObject spawnPrefab = null!;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties = null!;
    public int scrapValue;
    public bool grabbable = true, isHeld, isHeldByEnemy, isInElevator, isInShipRoom, hasHitGround, reachedFloorTarget = true;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;
    public PlayerControllerB? playerHeldBy;

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    private void Update()
    {
        if (isHeld || reachedFloorTarget) return;
        fallTime = Math.Min(1f, fallTime + Time.deltaTime * 2f);
        transform.localPosition = startFallingPosition + (targetFloorPosition - startFallingPosition) * fallTime;
        if (fallTime >= 1f) hasHitGround = reachedFloorTarget = true;
    }

    private void LateUpdate()
    {
        if (isHeld && playerHeldBy != null) transform.position = playerHeldBy.HandPosition();
    }

    internal void Grab(PlayerControllerB player)
    {
        isHeld = true; playerHeldBy = player; hasHitGround = false;
        transform.SetParent(null, true);
        foreach (var collider in gameObject.GetComponentsInChildren<Collider>()) collider.enabled = false;
        transform.position = player.HandPosition();
    }

    /// <summary>Released at a point: left there when placed, else it falls to the floor found below it.</summary>
    internal void Discard(Vector3 from, bool placed)
    {
        isHeld = false; playerHeldBy = null;
        foreach (var collider in gameObject.GetComponentsInChildren<Collider>()) collider.enabled = true;
        transform.position = from;
        var floor = from;
        if (!placed && Physics.Raycast(from, -Vector3.up, out var hit, 30f, 1, QueryTriggerInteraction.Ignore)) floor = hit.point + Vector3.up * 0.05f;
        startFallingPosition = transform.localPosition;
        targetFloorPosition = transform.parent == null ? floor : transform.parent.InverseTransformPoint(floor);
        fallTime = placed ? 1f : 0f;
        hasHitGround = reachedFloorTarget = placed;
        Physics.SyncTransforms();
    }
}

public class PhysicsProp : GrabbableObject { }

public class RagdollGrabbableObject : GrabbableObject
{
    public int bodyID;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB? playerScript;
    public Vector3 velocity;
}
