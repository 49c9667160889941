/*
 * Coroutine that drives the local player through scripted checks of the demon cabin, logging
 * geometry as it goes. It stops at the first failed stage with a UNITY_LOCAL_PROTOTYPE_FAILED
 * error. The stages run in order: partition layout, standing stability, a crouch cycle, free
 * movement, pushing into the pane, using the native terminal, escape return, obstruction
 * rejection, and the menu toggle. Most stages judge confinement by the change in
 * runtime.ConfinementCorrections against a baseline that is reset at chosen points. Each stage
 * starts from the position and crouch state the previous one left.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
namespace DemonCompany.Mod;
/// <summary>
/// Needs a local player, a Terminal in the scene and runtime.DemonCabin. It throws at once if the
/// map screen is absent.
/// </summary>
internal static class CabinPhysicsProbe{internal static IEnumerator Run(GameRuntime runtime){var player=GameNetworkManager.Instance.localPlayerController;var cabin=runtime.DemonCabin;var terminal=UnityEngine.Object.FindObjectOfType<Terminal>();var node=terminal.GetComponent<InteractTrigger>()?.playerPositionNode;var ship=StartOfRound.Instance;var monitor=ship.mapScreen?? throw new InvalidOperationException("Native command monitors are unavailable.");
 // Logs the bounds of every map and security screen mesh present, for comparison with the layout
 // line below.
 foreach(var candidate in new[]{ship.mapScreen?.mesh,ship.mapScreen?.mesh2,ship.securityCameraScreen?.mesh,ship.securityCameraScreen?.mesh2})if(candidate!=null)runtime.Log.LogInfo($"PARTITION_SCREEN name={candidate.name} center={candidate.bounds.center:F3} size={candidate.bounds.size:F3}");
 // Records root origin, root forward, door, room bounds and monitor centre in one line, so a
 // failed separation check can be read against them.
 runtime.Log.LogInfo($"PARTITION_LAYOUT origin={cabin.Root.transform.position:F3} towardDoor={cabin.Root.transform.forward:F3} door={ship.shipDoorNode.position:F3} roomCenter={ship.shipInnerRoomBounds.bounds.center:F3} roomSize={ship.shipInnerRoomBounds.bounds.size:F3} monitor={monitor.mesh.bounds.center:F3}");
 // The standing node and monitor centre must be on the demon side and the door node must not be.
 // Exactly one pane collider must exist, found by the prefixed name Block gives it.
 if(!cabin.IsOnDemonSide(node.position)||!cabin.IsOnDemonSide(monitor.mesh.bounds.center)||cabin.IsOnDemonSide(ship.shipDoorNode.position)||cabin.Root.GetComponentsInChildren<BoxCollider>().Count(c=>c.name=="DemonCompany.Partition pane")!=1){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Partition does not separate both workstations from the ship entrance.");yield break;}
 runtime.Log.LogInfo($"CABIN_PHYSICS_GEOMETRY root={cabin.Root.transform.position:F3} terminal={terminal.transform.position:F3} nativePose={node?.position:F3} player={player.transform.position:F3} center={player.thisController.center:F3} height={player.thisController.height:F3} radius={player.thisController.radius:F3} scale={player.transform.lossyScale:F3}");
 // After 3 s, one correction is tolerated as the initial settle. The player must then be inside
 // and able to stand where they are.
 int before=runtime.ConfinementCorrections;yield return new WaitForSecondsRealtime(3);runtime.Log.LogInfo($"CABIN_PHYSICS_STANDING corrections={runtime.ConfinementCorrections-before} player={player.transform.position:F3} local={cabin.Root.transform.InverseTransformPoint(player.transform.position):F3} height={player.thisController.height:F3}");if(runtime.ConfinementCorrections-before>1||!cabin.Contains(player.transform.position)||!cabin.CanStandAt(player,player.transform.position)){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Standing demon is repeatedly teleported by confinement.");yield break;}
 // Native crouch only changes the character controller half-height; it must not trigger cabin escape.
 player.Crouch(true);before=runtime.ConfinementCorrections;yield return new WaitForSecondsRealtime(2);player.Crouch(false);yield return new WaitForSecondsRealtime(2);if(runtime.ConfinementCorrections!=before||player.isCrouching||player.thisController.height<2.4f){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Crouch/stand cycle is blocked by the cabin.");yield break;}
 // A standing player may step in any direction; only a later confinement correction fails.
 var start=player.transform.position;bool moved=false;foreach(var direction in new[]{cabin.Root.transform.forward,cabin.Root.transform.right,-cabin.Root.transform.right}){player.TeleportPlayer(start,false,0,true,true);float until=Time.realtimeSinceStartup+.45f;for(;Time.realtimeSinceStartup<until;){player.thisController.Move(direction*(1.5f*Time.unscaledDeltaTime));yield return null;}float distance=Vector3.ProjectOnPlane(player.transform.position-start,Vector3.up).magnitude;runtime.Log.LogInfo($"CABIN_PHYSICS_MOVEMENT distance={distance:F3} corrections={runtime.ConfinementCorrections-before}");if(distance>=.3f&&cabin.Contains(player.transform.position)){moved=true;break;}}
 // The movement loop tried forward, right and left from the same start, each for 0.45 s at 1.5 m/s
 // (about 0.68 m). It stops at the first direction covering 0.3 m horizontally while staying
 // inside. Corrections are still counted from the crouch baseline.
 if(!moved||runtime.ConfinementCorrections!=before){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Standing character cannot move freely inside the cabin.");yield break;}
 // Press into the physical pane, first standing and then crouched. The character must stay on the
 // command side rather than pass through.
 var barrierApproach=cabin.Root.transform.TransformPoint(new(0f,.03f,-.95f));if(!cabin.CanStandAt(player,barrierApproach)){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Command-side approach to the partition is obstructed.");yield break;}player.TeleportPlayer(barrierApproach,false,0f,true,true);
 // For standing and then crouched, it waits 1 s and then pushes toward the door at 2 m/s for 0.9
 // s, about 1.8 m. The start point is 0.95 behind the pane, so crossing would be possible if the
 // pane let the player through.
 foreach(bool crouch in new[]{false,true}){player.Crouch(crouch);yield return new WaitForSecondsRealtime(1f);float until=Time.realtimeSinceStartup+.9f;for(;Time.realtimeSinceStartup<until;){player.thisController.Move(cabin.Root.transform.forward*(2f*Time.unscaledDeltaTime));yield return null;}if(!cabin.IsOnDemonSide(player.transform.position)||runtime.ConfinementCorrections!=before){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Standing or crouching character crossed the physical partition.");yield break;}}
 // Restores standing before the terminal stage, which uses the native pose.
 player.Crouch(false);
 // Uses the terminal's own trigger, so the native enter animation runs under confinement.
 player.TeleportPlayer(node.position,false,0,true,true);terminal.GetComponent<InteractTrigger>().Interact(player.transform);yield return new WaitForSecondsRealtime(2);
 // Captures the entered state before quitting. The player must then have left the menu with no
 // corrections and still be inside.
 bool enteredTerminal=player.inTerminalMenu&&terminal.terminalInUse;terminal.QuitTerminal(true);yield return new WaitForSecondsRealtime(1);if(!enteredTerminal||player.inTerminalMenu||runtime.ConfinementCorrections!=before||!cabin.Contains(player.transform.position)){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Native terminal animation conflicts with cabin confinement.");yield break;}
 // An escaped demon must be returned inside without grounding the player inside furniture.
 if(!cabin.TryReturnPosition(player,false,out var exit)||cabin.Contains(exit)){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Cabin has no unobstructed crew exit point.");yield break;}player.TeleportPlayer(exit,false,0f,true,true);before=runtime.ConfinementCorrections;yield return new WaitForSecondsRealtime(2);if(runtime.ConfinementCorrections!=before+1||!cabin.Contains(player.transform.position)||!cabin.CanStandAt(player,player.transform.position)){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Escaped demon was not safely returned exactly once.");yield break;}before=runtime.ConfinementCorrections;yield return new WaitForSecondsRealtime(2);if(runtime.ConfinementCorrections!=before){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Safe return caused repeated confinement teleports.");yield break;}
 // A small physical blocker must invalidate the requested standing and return placements.
 var blocker=GameObject.CreatePrimitive(PrimitiveType.Cube);blocker.transform.SetPositionAndRotation(cabin.PlayerPosition+Vector3.up*1.4f,cabin.Root.transform.rotation);blocker.transform.localScale=new(1.2f,2.8f,1.2f);Physics.SyncTransforms();bool obstructionRejected=!cabin.CanStandAt(player,cabin.PlayerPosition)&&(!cabin.TryReturnPosition(player,true,out var inset)||cabin.CanStandAt(player,inset));UnityEngine.Object.Destroy(blocker);if(!obstructionRejected){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Obstructed return points were accepted.");yield break;}
 // Snapshots the input flags so the check after closing compares against their prior values, not
 // against false.
 bool moveInput=player.disableMoveInput;bool lookInput=player.disableLookInput;bool interact=player.disableInteract;
 // Outside batch mode, it also requires the menu to have drawn frames. It saves a screenshot into
 // a fresh folder under the BepInEx config path, captured after the end of frame.
 int menuFrames=runtime.MenuFrames;runtime.ToggleUi();yield return new WaitForSecondsRealtime(1);bool menuOpened=runtime.MenuOpen&&player.disableMoveInput&&player.disableLookInput&&player.disableInteract;if(!Application.isBatchMode){menuOpened&=runtime.MenuFrames>menuFrames;var dir=Path.Combine(BepInEx.Paths.ConfigPath,"DemonCompany","ui-previews","live-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);yield return new WaitForEndOfFrame();ScreenCapture.CaptureScreenshot(Path.Combine(dir,"live-lobby.png"));yield return new WaitForSecondsRealtime(.4f);}
 // The second toggle must close the menu and return all three input flags to their snapshots.
 runtime.ToggleUi();if(!menuOpened||runtime.MenuOpen||player.disableMoveInput!=moveInput||player.disableLookInput!=lookInput||player.disableInteract!=interact){runtime.Log.LogError("UNITY_LOCAL_PROTOTYPE_FAILED Menu did not render or restore native player input correctly.");yield break;}
 runtime.Log.LogInfo("UNITY_LIVE_MENU_OK opened=true closed=true playerInputRestored=true");
 // Reached only after every stage above passed.
 runtime.Log.LogInfo("UNITY_CABIN_PHYSICS_OK singlePartition=true monitorsAndTerminalInside=true entranceOutside=true standing=true crouch=true movement=true physicalBarrierStandingAndCrouched=true terminal=true crewExit=true escapeReturn=once obstructionRejected=true");
}}
