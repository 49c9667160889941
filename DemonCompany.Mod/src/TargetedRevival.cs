/*
 * Brings one dead player back to life inside the ship. Apply clears the death, injury, movement
 * and animation state, teleports the player to a ship spawn point, removes the old body and raises
 * the living-player count. On the server it also despawns the player's loose ragdoll. Only the
 * owning client restores its camera, HUD and audio listener.
 */
using System;
using System.Linq;
using DemonCompany.Shared.Contracts;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using Object = UnityEngine.Object;

namespace DemonCompany.Mod;

/// <summary>
/// Revives one dead player inside the Ship.
/// </summary>
internal static class TargetedRevival
{
    public static void Apply(ulong target, bool server)
    {
        var ship = StartOfRound.Instance ?? throw new InvalidOperationException("Ship is unavailable for revival.");
        // Matched by playerClientId; a target missing from the list throws.
        var player = ship.allPlayerScripts.FirstOrDefault(p => p != null && p.playerClientId == target)
            ?? throw new InvalidOperationException("Revival target disconnected.");
        // Living players are left alone, which also keeps a repeated call from counting the same
        // player twice.
        if (!player.isPlayerDead) return;
        player.ResetPlayerBloodObjects(true);
        player.isPlayerDead = false;
        player.isPlayerControlled = true;
        player.isInElevator = true;
        player.isInHangarShipRoom = true;
        player.isInsideFactory = false;
        player.health = 100;
        player.criticallyInjured = false;
        player.bleedingHeavily = false;
        player.hasBeenCriticallyInjured = false;
        player.disableMoveInput = player.disableLookInput = player.disableInteract = false;
        player.isClimbingLadder = player.inSpecialInteractAnimation = false;
        player.inAnimationWithEnemy = null;
        player.enemyWaitingForBodyRagdoll = null;
        player.isUnderwater = player.isSinking = false;
        player.sinkingValue = 0;
        player.hinderedMultiplier = 1;
        player.isMovementHindered = 0;
        player.sourcesCausingSinking = 0;
        player.carryWeight = 1;
        player.twoHanded = player.activatingItem = false;
        player.setPositionOfDeadPlayer = false;
        player.isInGameOverAnimation = 0;
        player.thisController.enabled = true;
        player.ResetZAndXRotation();
        player.DisablePlayerModel(player.gameObject, true, true);
        // The spawn point is the client id modulo the spawn count: id 5 with 4 points uses index
        // 1.
        player.TeleportPlayer(ship.playerSpawnPositions[(int)target % ship.playerSpawnPositions.Length].position,
            false, 0, false, true);
        player.playerBodyAnimator.SetBool("Limp", false);
        player.mapRadarDotAnimator.SetBool("dead", false);
        if (player.deadBody != null)
        {
            // The revived player is back in the Ship, so the old body is removed.
            Object.Destroy(player.deadBody.gameObject);
            player.deadBody = null;
        }
        // Reached only for a player who was dead, so the count rises once per revival.
        ship.livingPlayers++;
        ship.allPlayersDead = false;
        if (server)
        {
            // Despawn the target's ragdoll unless someone is carrying it.
            foreach (var ragdoll in Object.FindObjectsOfType<RagdollGrabbableObject>())
            {
                // Only spawned, loose ragdolls with this body id are despawned; one being carried
                // stays.
                if (ragdoll.bodyID == (int)target && ragdoll.NetworkObject.IsSpawned && !ragdoll.isHeld)
                    ragdoll.NetworkObject.Despawn(true);
            }
        }
        // The remaining steps change the local camera, HUD and listener, so only the owning client
        // runs them.
        if (!player.IsOwner) return;
        player.hasBegunSpectating = false;
        player.spectatedPlayerScript = null;
        player.thisPlayerModelArms.enabled = true;
        ship.SwitchCamera(player.gameplayCamera);
        ship.SetSpectateCameraToGameOverMode(false, player);
        HUDManager.Instance.RemoveSpectateUI();
        HUDManager.Instance.HideHUD(false);
        HUDManager.Instance.UpdateHealthUI(100, false);
        HUDManager.Instance.SetCracksOnVisor(100);
        HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
        player.ChangeAudioListenerToObject(player.gameplayCamera.gameObject);
    }
}
