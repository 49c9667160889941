/*
 * Builds a physical partition inside the ship's command room, parented to the elevator. It
 * separates a demon side, which holds the native terminal standing point and its monitors, from
 * the crew side toward the ship door. The constructor parses the configured offset and calls
 * RefreshAnchor to fix the pose and width before it creates any blocks. It then adds an invisible
 * collider pane, visible frame pieces, an offering tray and a text screen. Contains,
 * IsOnDemonSide, CanStandAt and TryReturnPosition all work in the root's local frame, so their
 * answers follow the latest anchor. Dispose destroys the root and both materials.
 */
using System;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
namespace DemonCompany.Mod;
/// <summary>
/// _halfWidth is half the partition's extent along the root's right axis. _backDepth is the
/// distance from the partition plane back to the room's rear face along the root's forward axis.
/// Local +z points toward the ship door.
/// </summary>
internal sealed class Cabin:IDisposable{readonly TextMesh _screen;readonly Material _wall,_frame;readonly StartOfRound _ship;readonly Transform _standingNode;readonly Vector3 _offset;GameObject _pane,_lowerWall,_upperRail,_windowSill,_leftPost,_rightPost;float _halfWidth,_backDepth;public GameObject Root{get;}public Transform Tray{get;}public Vector3 PlayerPosition=>_standingNode.position+Root.transform.forward*0.35f+Root.transform.up*0.03f;
/// <summary>
/// _overlaps is the fixed buffer for the capsule overlap query, and a completely filled buffer
/// counts as blocked. _roomCorners holds the room box's eight world corners.
/// </summary>
readonly Collider[] _overlaps=new Collider[64];readonly Vector3[] _roomCorners=new Vector3[8];
/// <summary>
/// The constructor throws if the terminal has no InteractTrigger standing node, or if the offset is
/// not three invariant-culture floats such as "0,0,0.5". Either failure destroys Root before
/// rethrowing. RefreshAnchor runs here before any block exists, so _halfWidth is already set when
/// the blocks are sized below.
/// </summary>
public Cabin(StartOfRound ship,Terminal terminal,string configuredOffset){_ship=ship;_standingNode=terminal.GetComponent<InteractTrigger>()?.playerPositionNode??throw new InvalidOperationException("Native terminal standing position is unavailable.");Root=new("DemonCompany.Cabin");Root.transform.SetParent(ship.elevatorTransform,false);Shader shader;try{var parts=configuredOffset.Split(',');if(parts.Length!=3)throw new ArgumentException("CabinOffset requires x,y,z.");_offset=new(float.Parse(parts[0],CultureInfo.InvariantCulture),float.Parse(parts[1],CultureInfo.InvariantCulture),float.Parse(parts[2],CultureInfo.InvariantCulture));RefreshAnchor();shader=Shader.Find("HDRP/Lit")??Shader.Find("Standard")??throw new InvalidOperationException("No partition material shader available.");}catch{UnityEngine.Object.Destroy(Root);throw;}_wall=new(shader);SetColor(_wall,new(0.12f,0.13f,0.15f));_frame=new(shader);SetColor(_frame,new(0.12f,0.55f,0.6f));
 // One invisible physical pane separates the demon side.
 _pane=Block("Partition pane",new(0f,1.9f,0f),new(_halfWidth*2,4f,.1f),_wall);_pane.GetComponent<Renderer>().enabled=false;_lowerWall=Block("Partition lower wall",new(0f,.42f,0),new(_halfWidth*2,.84f,.11f),_wall);_upperRail=Block("Partition upper rail",new(0f,3.15f,0),new(_halfWidth*2,.06f,.13f),_frame);_leftPost=Block("Partition left post",new(-_halfWidth,1.6f,0),new(.07f,3.2f,.13f),_frame);_rightPost=Block("Partition right post",new(_halfWidth,1.6f,0),new(.07f,3.2f,.13f),_frame);_windowSill=Block("Partition window sill",new(0f,.86f,0),new(_halfWidth*2,.045f,.13f),_frame);Tray=Block("Offering receptacle",new(0,.65f,.65f),new(1.4f,.12f,.8f),_wall).transform;var text=new GameObject("DemonCompany.Screen");text.transform.SetParent(Root.transform,false);text.transform.localPosition=new(0,1.18f,.08f);text.transform.localRotation=Quaternion.Euler(0,180,0);_screen=text.AddComponent<TextMesh>();_screen.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");_screen.characterSize=.025f;_screen.fontSize=48;_screen.anchor=TextAnchor.MiddleCenter;_screen.alignment=TextAlignment.Center;_screen.color=new(.4f,1f,.65f);text.GetComponent<MeshRenderer>().sharedMaterial=_screen.font.material;_screen.text="DEMONCOMPANY\nF6 : boutique\ndvd help : terminal";}
/// <summary>
/// Recomputes the root pose from shipInnerRoomBounds. For example, if the terminal stands 4.0 along
/// forward and a monitor's far face reaches 4.6, the partition sits at 6.1. It is lifted to the
/// standing node's height, and the offset is applied in elevator-local space. A room 5 m wide gives
/// half = 2.55.
/// </summary>
internal void RefreshAnchor(){
 // Right/left doors and the house bounds require the vessel's own terminal-facing axis, not world axes.
 var bounds=_ship.shipInnerRoomBounds as BoxCollider??throw new InvalidOperationException("Ship command area requires the native room box collider.");
 // Use the longer native command-area dimension, then choose its sign from the terminal itself.
 var up=_ship.elevatorTransform.up;var xAxis=Vector3.ProjectOnPlane(bounds.transform.TransformVector(Vector3.right*bounds.size.x),up);var zAxis=Vector3.ProjectOnPlane(bounds.transform.TransformVector(Vector3.forward*bounds.size.z),up);var forward=(xAxis.sqrMagnitude>zAxis.sqrMagnitude?xAxis:zAxis).normalized;if(Vector3.Dot(forward,_ship.shipDoorNode.position-_standingNode.position)<0)forward=-forward;var right=Vector3.Cross(up,forward).normalized;
 // Measure the whole, possibly tilted, command room and place the partition past the terminal and its monitors.
 var extents=bounds.size*.5f;int c=0;for(int sx=-1;sx<=1;sx+=2)for(int sy=-1;sy<=1;sy+=2)for(int sz=-1;sz<=1;sz+=2)_roomCorners[c++]=bounds.transform.TransformPoint(bounds.center+Vector3.Scale(extents,new(sx,sy,sz)));float leftEdge=_roomCorners.Min(p=>Vector3.Dot(p,right));float rightEdge=_roomCorners.Max(p=>Vector3.Dot(p,right));float back=_roomCorners.Min(p=>Vector3.Dot(p,forward));float terminalDepth=Vector3.Dot(_standingNode.position,forward);foreach(var monitor in new[]{_ship.mapScreen?.mesh,_ship.mapScreen?.mesh2}){if(monitor==null)continue;var b=monitor.bounds;float radius=Math.Abs(forward.x)*b.extents.x+Math.Abs(forward.y)*b.extents.y+Math.Abs(forward.z)*b.extents.z;terminalDepth=Math.Max(terminalDepth,Vector3.Dot(b.center,forward)+radius);}float depth=terminalDepth+1.5f;var roomCenter=bounds.transform.TransformPoint(bounds.center);var pos=roomCenter+forward*(depth-Vector3.Dot(roomCenter,forward));pos+=up*Vector3.Dot(_standingNode.position-pos,up);pos+=_ship.elevatorTransform.TransformVector(_offset);var rot=Quaternion.LookRotation(forward,up);float half=(rightEdge-leftEdge)*.5f+.05f;_backDepth=Vector3.Dot(pos,forward)-back;
 // Keep the collider event at the single FixedUpdate boundary; repeated manual moves before Unity
 // synchronizes would otherwise feed disposable system transforms to the native overlap query.
 bool changed=(Root.transform.position-pos).sqrMagnitude>1e-6f||Quaternion.Angle(Root.transform.rotation,rot)>.01f||Math.Abs(half-_halfWidth)>.001f;_halfWidth=half;if(!changed)return;Root.transform.SetPositionAndRotation(pos,rot);
 // Only the width changes and each piece keeps its own height and depth. The null checks cover the
 // first call from the constructor, when no blocks exist yet.
 foreach(var wall in new[]{_pane,_lowerWall,_upperRail,_windowSill})if(wall!=null)wall.transform.localScale=new(_halfWidth*2,wall.transform.localScale.y,wall.transform.localScale.z);
 // The posts move to the new edges. SyncTransforms makes later CanStandAt and Contains queries in
 // the same frame see the moved colliders. An unchanged pose returns earlier and skips this.
 if(_leftPost!=null)_leftPost.transform.localPosition=new(-_halfWidth,1.6f,0);if(_rightPost!=null)_rightPost.transform.localPosition=new(_halfWidth,1.6f,0);Physics.SyncTransforms();
}
/// <summary>
/// Writes whichever colour property the chosen shader exposes: _BaseColor for HDRP/Lit, _Color for
/// Standard.
/// </summary>
static void SetColor(Material material,Color color){if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",color);if(material.HasProperty("_Color"))material.SetColor("_Color",color);}
/// <summary>
/// Cube primitives carry a BoxCollider, which is how the pane blocks movement, and names get a
/// "DemonCompany." prefix. Blocks share the material instance, so Dispose destroys each material
/// once.
/// </summary>
GameObject Block(string name,Vector3 position,Vector3 scale,Material material){var block=GameObject.CreatePrimitive(PrimitiveType.Cube);block.name="DemonCompany."+name;block.transform.SetParent(Root.transform,false);block.transform.localPosition=position;block.transform.localScale=scale;block.GetComponent<Renderer>().sharedMaterial=material;return block;}
 // Demons stand at negative local depth; humans remain on the positive side.
internal bool IsOnDemonSide(Vector3 point)=>Root.transform.InverseTransformPoint(point).z<=.12f;
/// <summary>
/// Local box test with margins. For example, with half 2.55, |x| must be at most 2.75. Depth must
/// run from the back wall minus 0.2 up to 0.12 past the pane, and height from 0.35 below to 2.3
/// above the root.
/// </summary>
public bool Contains(Vector3 point){var local=Root.transform.InverseTransformPoint(point);return Math.Abs(local.x)<=_halfWidth+.2f&&local.z>=-_backDepth-.2f&&local.z<=.12f&&local.y>=-.35f&&local.y<=2.3f;}
/// <summary>
/// With inside true, it tries the terminal pose, small shifts around it, then spots 0.9 and 1.5
/// behind the pane. With inside false, it tries spots 1.7 and 2.2 on the door side. The first
/// candidate whose Contains result matches inside and that passes CanStandAt wins.
/// </summary>
public bool TryReturnPosition(PlayerControllerB player,bool inside,out Vector3 position){var terminal=Root.transform.InverseTransformPoint(PlayerPosition);var backSpots=new Vector3[]{new(0,.03f,-.9f),new(.7f,.03f,-.9f),new(-.7f,.03f,-.9f),new(0,.03f,-1.5f)};var candidates=inside?new[]{terminal,terminal+Vector3.forward*.4f,terminal+Vector3.right*.45f,terminal-Vector3.right*.45f,backSpots[0],backSpots[1],backSpots[2],backSpots[3]}:new[]{new Vector3(0,.03f,1.7f),new(.9f,.03f,1.7f),new(-.9f,.03f,1.7f),new(0,.03f,2.2f)};foreach(var candidate in candidates){var world=Root.transform.TransformPoint(candidate);if(Contains(world)==inside&&CanStandAt(player,world)){position=world;return true;}}position=default;return false;}
/// <summary>
/// Requires floor and then a clear standing-height capsule. The ray starts 0.2 above the point and
/// reaches 0.6 below it, and it rejects slopes whose normal is more than about 45 degrees from up.
/// </summary>
internal bool CanStandAt(PlayerControllerB player,Vector3 position){
 // Uses the root's up, so a tilted ship is measured along its own vertical.
 var up=Root.transform.up;
 // Furniture is static scene geometry, not a parent of the player. Check the shared floor here.
 if(!Physics.Raycast(position+up*.2f,-up,out var ground,.8f,_ship.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore)||Vector3.Dot(ground.normal,up)<.7f)return false;
 // The height is floored at 2.5, so a crouched controller is still tested at standing size. With
 // radius 0.4 and scale 1, the capsule runs from 0.43 to 2.13 with radius 0.36. Its bottom then
 // sits 0.07 above the floor, and the player's own colliders are ignored.
 var playerTransform=player.transform;var scale=playerTransform.lossyScale;float radius=player.thisController.radius*Math.Max(Math.Abs(scale.x),Math.Abs(scale.z));float capsuleHeight=Math.Max(player.thisController.height,2.5f)*Math.Abs(scale.y);
 // Vanilla can leave the controller center on the floor while crouched; keep this return independent.
 var center=position+up*(1.28f*Math.Abs(scale.y));float half=Math.Max(0,capsuleHeight*.5f-radius);var count=Physics.OverlapCapsuleNonAlloc(center-up*half,center+up*half,Math.Max(.05f,radius-.04f),_overlaps,_ship.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore);if(count==_overlaps.Length)return false;for(int i=0;i<count;i++)if(!_overlaps[i].transform.IsChildOf(playerTransform)&&_overlaps[i]!=player.thisController)return false;return true;}
/// <summary>
/// Sphere of radius 0.9 centred 0.35 above the tray along world up.
/// </summary>
public bool InOfferingZone(Vector3 point)=>Vector3.Distance(point,Tray.position+Vector3.up*.35f)<=.9f;
/// <summary>
/// Replaces the whole screen text; the round is shown out of 3.
/// </summary>
public void Display(string team,long credits,int round)=>_screen.text=$"DEMON {team} | MANCHE {round}/3\n{credits} credits\nF6 / dvd shop";
/// <summary>
/// Destroying Root also removes the blocks and the screen. The two materials are separate assets
/// and need their own Destroy.
/// </summary>
public void Dispose(){UnityEngine.Object.Destroy(Root);UnityEngine.Object.Destroy(_wall);UnityEngine.Object.Destroy(_frame);}}
