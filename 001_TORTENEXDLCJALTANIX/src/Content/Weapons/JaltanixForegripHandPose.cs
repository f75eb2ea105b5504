/*
 * Moves the local player's left hand onto a weapon's foregrip and animates both hands on a rigged
 * weapon. The foregrip component builds a target under the grip from a donor weapon's finger pose.
 * A Harmony prefix on PlayerHands.MoveHandToItem then swaps the weapon's private left-hand
 * transforms between that set and the saved original. JaltanixHandRig captures rest poses in Bind,
 * then each LateUpdate resets the right hand and blends the left toward the magazine or cylinder
 * by reload progress.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
internal sealed class JaltanixForegripHandPose : MonoBehaviour {
 private Weapon? _item;
 private HandTransforms? _original,_gripping;
 private Transform? _target,_model;
 /// <summary>
 /// The prefix returns void, so MoveHandToItem still runs afterwards and sees forced as Follow left
 /// it.
 /// </summary>
 internal static void Install(Harmony harmony)=>harmony.Patch(AccessTools.Method(typeof(PlayerHands),"MoveHandToItem",null,null),prefix:new HarmonyMethod(typeof(JaltanixForegripHandPose),nameof(Follow)){priority=Priority.Last});
 /// <summary>
 /// A set _target ends it, and without a local player only item and grip are stored so Refresh can
 /// retry. The bones briefly take the donor pose, with the thumbs flipped as in FingerPose, to
 /// measure the index-to-pinky direction and grip centre. The target then puts that posed grip
 /// centre at (0, -0.064, -0.003) in grip space, and the rest pose is restored. gripPose is indexed
 /// in bone order.
 /// </summary>
 internal void Bind(Weapon item,Transform grip) {if(_target)return;_item=item;_model=grip;if(!Player.LocalPlayer||!Player.LocalPlayer.Hands)return;var hands=Player.LocalPlayer.Hands;_original=item.HandTransformsLeft;Weapon donor=GameInfo.GetSpawnable(70)!.GetComponent<Weapon>();Transform wrist=hands.HandBoneLeft;var handBones=wrist.GetComponentsInChildren<Transform>(true);Quaternion[] gripPose=(Quaternion[])donor.HandTransformsLeft.FingerRots.Clone();var fingers=handBones.Where(t=>t!=wrist&&!t.name.EndsWith("_end")).ToArray();var restPose=fingers.Select(t=>t.localRotation).ToArray();for(int i=0;i<fingers.Length;i++){if(fingers[i].name=="l_thumb_mid")gripPose[i]*=Quaternion.Euler(0,180,0);if(fingers[i].name=="l_thumb_tip")gripPose[i]=Quaternion.Euler(0,180,0)*gripPose[i];fingers[i].localRotation=gripPose[i];}Transform indexBase=handBones.First(t=>t.name=="l_index_low"),pinkyBase=handBones.First(t=>t.name=="l_pinky_low");Vector3 fwd=indexBase.position-pinkyBase.position,mid=JaltanixHandRig.GripCentre(wrist);Quaternion nativeRest=Quaternion.LookRotation(mid-wrist.position,fwd),rot=Quaternion.LookRotation(grip.right,grip.up)*Quaternion.Inverse(nativeRest)*wrist.rotation;Vector3 local=Quaternion.Inverse(wrist.rotation)*(mid-wrist.position);for(int i=0;i<fingers.Length;i++)fingers[i].localRotation=restPose[i];_target=new GameObject("Foregrip support hand target").transform;_target.SetParent(grip,false);_target.localRotation=Quaternion.Inverse(grip.rotation)*rot;_target.localPosition=new Vector3(0,-.064f,-.003f)-grip.InverseTransformVector(rot*local);_gripping=new HandTransforms(true,Vector3.zero,Quaternion.identity,gripPose,_target);}
 /// <summary>
 /// IDs 243 to 246 grip even while reloading, and 242 grips unless reloading. Any other ID releases
 /// while reloading or while Inspect plays.
 /// </summary>
 internal bool Active {get{if(!_item||!_target||!JaltanixVerticalForegrip.Equipped(_item))return false;if(_item.ID is>=243 and<=246)return true;if(WeaponPack.Read<bool>(_item,"_isReloading"))return false;if(_item.ID==242)return true;var anim=WeaponPack.Read<Animation>(_item,"_anim");return !anim||!anim.IsPlaying("Inspect");}}
 /// <summary>
 /// Runs on every MoveHandToItem call, so the left-hand set follows Active each time.
 /// </summary>
 internal void Refresh() {if(!_target&&_item&&_model)Bind(_item,_model);if(_item&&_original!=null)WeaponPack.Write(_item,"_handTransformsLeft",Active?_gripping!:_original);}
 static void Follow(PlayerHands __instance,ref bool forced,Item? itemOverride) {
  Player p=WeaponPack.Read<Player>(__instance,"_player");Item? item=itemOverride?itemOverride:p.Holding.HeldItem;var g=item?item.GetComponent<JaltanixForegripHandPose>():null;if(!g)return;g.Refresh();if(!g.Active)return;
  // Gripping hides the tool's hand mesh, shows the player's hand meshes and aims IK at the
  // player's hand bones.
  item!.Tool.HandsMesh.enabled=false;__instance.ToggleHandMeshes(true);p.Arms.SetIKTarget(__instance.HandBoneRight,__instance.HandBoneLeft);forced=true;
 }
 /// <summary>
 /// Restores the saved set so the weapon no longer points at the grip target.
 /// </summary>
 void OnDisable() {if(_item&&_original!=null)WeaponPack.Write(_item,"_handTransformsLeft",_original);}
}

/// <summary>
/// Order -40 runs this LateUpdate ahead of components at the default order 0.
/// </summary>
[DefaultExecutionOrder(-40)]
public sealed class JaltanixHandRig: MonoBehaviour {
 public Transform Visual=null!,Gun=null!,RightBone=null!,LeftBone=null!,RightTarget=null!,LeftTarget=null!;
 public Matrix4x4 GunToVisual;public Quaternion VisualBasis;public Vector3 RightRest,LeftRest;public Vector3 LeftNativeRest;public Quaternion RightRotation,LeftRotation;public Matrix4x4 GunInSway;public Quaternion GunRotationInSway;public Quaternion[] RightReady=null!,LeftReady=null!;
 JaltanixMechanicalVisual? _mechanics;Weapon? _weapon;
 /// <summary>
 /// Returns the box centre of the descendant bones, skipping the wrist and *_end bones, or the
 /// wrist position if there are none. Tips at x = 0.02 and 0.10 give x = 0.06.
 /// </summary>
 public static Vector3 GripCentre(Transform wrist){Bounds bounds=default;bool first=true;foreach(var t in wrist.GetComponentsInChildren<Transform>(true))if(t!=wrist&&!t.name.EndsWith("_end")){if(first){bounds=new(t.position,Vector3.zero);first=false;}else bounds.Encapsulate(t.position);}return first?wrist.position:bounds.center;}
 /// <summary>
 /// LeftRest shifts the wrist by LeftGrip minus the grip centre so the palm sits on LeftGrip. The
 /// weapon gets clones of the ready poses, so RightReady and LeftReady stay unchanged sources for
 /// LateUpdate and OnDisable.
 /// </summary>
 public void Bind(Weapon weapon,Transform visual){Visual=visual;Gun=visual.parent;RightBone=weapon.HandModelRight;LeftBone=weapon.HandModelLeft;GunInSway=weapon.SwayTransform.worldToLocalMatrix*Gun.localToWorldMatrix;GunRotationInSway=Quaternion.Inverse(weapon.SwayTransform.rotation)*Gun.rotation;GunToVisual=visual.worldToLocalMatrix*Gun.localToWorldMatrix;VisualBasis=Quaternion.Inverse(visual.rotation)*Gun.rotation;RightRest=visual.InverseTransformPoint(RightBone.position);LeftNativeRest=GunToVisual.MultiplyPoint3x4(Gun.InverseTransformPoint(LeftBone.position));LeftRest=visual.InverseTransformPoint(LeftBone.position+visual.Find("LeftGrip").position-GripCentre(LeftBone));RightRotation=Quaternion.Inverse(visual.rotation)*RightBone.rotation;LeftRotation=Quaternion.Inverse(visual.rotation)*LeftBone.rotation;RightTarget=Target("RightHandTarget",RightRest,RightRotation);LeftTarget=Target("LeftHandTarget",LeftRest,LeftRotation);foreach(bool right in new[]{true,false}){var src=right?weapon.HandTransformsRight:weapon.HandTransformsLeft;var pose=FingerPose(src.FingerRots,right?RightBone:LeftBone,right,weapon.GetComponent<JaltanixWeapon>().Automatic);if(right)RightReady=pose;else LeftReady=pose;WeaponPack.Write(weapon,right?"_handTransformsRight":"_handTransformsLeft",new HandTransforms(true,Vector3.zero,Quaternion.identity,(Quaternion[])pose.Clone(),right?RightTarget:LeftTarget));}}
 /// <summary>
 /// Each direct child of the wrist is walked three joints down its first children, so original
 /// needs three entries per finger.
 /// </summary>
 static Quaternion[] FingerPose(Quaternion[] original,Transform wrist,bool right,bool shotgun) {var pose=(Quaternion[])original.Clone();int n=0;foreach(Transform finger in wrist){var joint=finger;for(int depth=0;depth<3;depth++,n++) {
   Quaternion rot=pose[n];if(joint.name=="l_thumb_mid")rot*=Quaternion.Euler(0,180,0);if(joint.name=="l_thumb_tip")rot=Quaternion.Euler(0,180,0)*rot;
   // Adds extra X curl in degrees, where Automatic takes the first value, e.g. 16 rather than 9.
   float trigger=0;if(joint.name=="r_index_mid")trigger=shotgun?16:9;if(joint.name=="r_index_tip")trigger=shotgun?10:14;if(joint.name=="r_middle_mid")trigger=shotgun?7:13;if(joint.name=="l_index_mid"||joint.name=="l_middle_mid")trigger=shotgun?-9:-5;if(joint.name=="l_thumb_low")rot*=Quaternion.Euler(0,0,shotgun?8:4);
   pose[n]=(rot*Quaternion.Euler(trigger,0,0)).normalized;if(depth<2)joint=joint.GetChild(0);
  }}
  return pose;
 }
 Transform Target(string name,Vector3 pos,Quaternion rot){var t=new GameObject(name).transform;t.SetParent(Visual,false);t.localPosition=pos;t.localRotation=rot;return t;}
 void LateUpdate() {if(Visual==null)return;if(_weapon==null){_weapon=GetComponent<Weapon>();_mechanics=GetComponent<JaltanixMechanicalVisual>();}var weapon=_weapon;var mechanics=_mechanics;
  // Restore the reference right-hand pose every frame.
  RightTarget.localPosition=RightRest;RightTarget.localRotation=RightRotation;
  // support eases in over progress 0 to 0.18 and out over 0.9 to 1, and stays 0 at r = -1 when
  // there are no mechanics. r = 0.09 gives 0.5 and r = 0.5 gives 1. from moves to an edge of the
  // magazine or cylinder mesh.
  float r=mechanics==null?-1:mechanics.ReloadProgress,support=r<0?0f:Mathf.SmoothStep(0,1,r/.18f)*(1-Mathf.SmoothStep(0,1,(r-.9f)/.1f));bool shotgun=GetComponent<JaltanixWeapon>().Automatic;Transform cyl=Visual.Find("Cylinder");Vector3 from=shotgun?Visual.Find("MagazineVisual").localPosition:cyl.localPosition;var b=(shotgun?Visual.Find("MagazineVisual"):cyl).GetComponent<MeshFilter>().sharedMesh.bounds;from+=shotgun?new Vector3(0,-b.extents.y,b.min.z):Vector3.left*b.extents.x;
  // palmOffset lands the grip centre, not the wrist, on from. Automatic repeats six strokes over r
  // 0.2 to 0.78: at r ≈ 0.248 the phase is 0.5, so y dips 0.035 and z is -0.0275.
  Vector3 palmOffset=LeftRest-Visual.Find("LeftGrip").localPosition,cycle=shotgun?new Vector3(0,-.035f*Mathf.Sin(r<0?0:Mathf.Repeat((r-.2f)/.58f*6,1)*Mathf.PI),-.055f*(1-(r<0?0:Mathf.Repeat((r-.2f)/.58f*6,1)))):new Vector3(-.025f*Mathf.Sin(Mathf.Clamp01(r)*Mathf.PI),0,-.055f*(1-Mathf.SmoothStep(.38f,.76f,r)));
  // Over r 0.74 to 0.82 the hand moves to 0.035 right of Bolt, then pushes back with a sine
  // peaking near r = 0.865.
  if(shotgun&&r>.74f){float racked=Mathf.SmoothStep(0,1,(r-.74f)/.08f);from=Vector3.Lerp(from,Visual.Find("Bolt").localPosition+Vector3.right*.035f,racked);cycle=Vector3.Lerp(cycle,Vector3.back*(.035f*Mathf.Sin(Mathf.Clamp01((r-.78f)/.17f)*Mathf.PI)),racked);}
  LeftTarget.localPosition=Vector3.Lerp(LeftRest,from+palmOffset+cycle,support);LeftTarget.localRotation=LeftRotation*Quaternion.Euler((shotgun?-18:-12)*support,0,(shotgun?20:-28)*support);
  // Left fingers are rewritten only while parented to LeftTarget, leaving a set with another
  // parent alone. i % 3 == 1 curls each finger's middle joint by up to 12°.
  var rf=weapon.HandTransformsRight.FingerRots;var lf=weapon.HandTransformsLeft.FingerRots;for(int index=0;index<RightReady.Length;index++)rf[index]=RightReady[index];if(weapon.HandTransformsLeft.Parent==LeftTarget)for(int i=0;i<LeftReady.Length;i++)lf[i]=LeftReady[i]*Quaternion.Euler(i%3==1?-12*support:0,0,0);}
 /// <summary>
 /// Copies the ready poses back, dropping the reload curl.
 /// </summary>
 void OnDisable(){if(_weapon==null)return;Array.Copy(RightReady,_weapon.HandTransformsRight.FingerRots,RightReady.Length);if(_weapon.HandTransformsLeft.Parent==LeftTarget)Array.Copy(LeftReady,_weapon.HandTransformsLeft.FingerRots,LeftReady.Length);}
}
