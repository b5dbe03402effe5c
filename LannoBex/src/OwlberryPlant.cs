/*
 * When an Owlberry item rests on the ground, a stalk built from a game mesh found among loaded
 * assets is attached, and the fruit model, collider center, center of mass and light are raised to
 * hang above it. Bind caches components and the unlifted offsets once. Apply decides whether the
 * item is on the ground, then calls Build and SetLift, and records a status string that
 * ItemModelView reads through Planted and Status. Build searches assets at most once per second
 * and owns copies of the stalk materials.
 */
using UnityEngine;
using System.Linq;
using UnityEngine.Rendering;
using Photon.Pun;
using RenbeBex;
namespace LannoBex{
public sealed class OwlberryPlant:MonoBehaviour{
 public const float GroundOffset=-.31f,FruitLift=.92f,NativeScale=.22213f;
 Item item;Transform model;BoxCollider body;[SerializeField]Vector3 baseModel,baseCenter,baseMass;[SerializeField]bool hasBase;bool bound,lifted;
 GameObject stalk;Material[] owned;string status="not planted";float nextFind;
 /// <summary>
 /// Planted needs the lift applied and the stalk active.
 /// </summary>
 public string Status=>status;public bool Waiting=>status=="waiting for native Napberry stalk";public bool Planted=>lifted&&stalk!=null&&stalk.activeSelf;
 /// <summary>
 /// The mesh is matched by name, vertex count, submesh count, and a bounds center within .01 of a
 /// fixed point.
 /// </summary>
 public static bool NativeMesh(Mesh m)=>m!=null&&m.name=="LineGen.002"&&m.vertexCount==400&&m.subMeshCount==2&&
  (m.bounds.center-new Vector3(.09708458f,.2946489f,3.449919f)).sqrMagnitude<.0001f;
 bool Bind(){
  if(bound)return true;item=GetComponent<Item>();var found=transform.Find("MivanixItemModel");
  body=GetComponent<BoxCollider>();if(item==null||found==null||body==null)return false;model=found;
  // Unlifted offsets are captured once and serialized, so an instantiated copy keeps them instead
  // of recording lifted values.
  if(!hasBase){baseModel=model.localPosition;baseCenter=body.center;baseMass=item.centerOfMass;hasBase=true;}
  // A leftover stalk child with the generated name is removed, so Build always creates its own
  // stalk.
  var nativePart=transform.Find("TF_Owlberry_NativeNapberryStalk");if(nativePart!=null){nativePart.gameObject.SetActive(false);Destroy(nativePart.gameObject);}
  bound=true;return true;
 }
 public void Prepare()=>Bind();
 bool Build(){
  // A failed search sets the next attempt one second later in unscaled time.
  if(stalk!=null)return true;if(Time.unscaledTime<nextFind)return false;nextFind=Time.unscaledTime+1;
  // A scene MeshFilter with the matching mesh and exactly two materials is preferred. Otherwise
  // the mesh and the two materials are looked up separately by name.
  var native=Resources.FindObjectsOfTypeAll<MeshFilter>().FirstOrDefault(f=>f!=null&&NativeMesh(f.sharedMesh)&&
      f.GetComponent<MeshRenderer>()!=null&&f.GetComponent<MeshRenderer>().sharedMaterials.Length==2);
  var mesh=native!=null?native.sharedMesh:Resources.FindObjectsOfTypeAll<Mesh>().FirstOrDefault(NativeMesh);
  var mats=native!=null?native.GetComponent<MeshRenderer>().sharedMaterials:new[]{
   Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m=>m!=null&&m.name=="M_NapBerry 1"),
   Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m=>m!=null&&m.name=="M_Rock_ice")};
  if(mesh==null||mats.Length!=2||mats.Any(m=>m==null)){status="waiting for native Napberry stalk";return false;}
  // Earlier copies are destroyed before new ones replace them.
  if(owned!=null)foreach(var m in owned)if(m)Destroy(m);
  // The copies are hidden and unsaved, and OnDestroy frees them.
  owned=mats.Select(m=>{var n=new Material(m);n.name="TF_OwlberryPlant_"+m.name;n.hideFlags=HideFlags.HideAndDontSave;return n;}).ToArray();
  stalk=new GameObject("TF_Owlberry_NativeNapberryStalk");stalk.transform.SetParent(transform,false);
  stalk.transform.localPosition=new Vector3(0,GroundOffset,0);
  stalk.transform.localRotation=Quaternion.Euler(-90,0,0);stalk.transform.localScale=Vector3.one*NativeScale;
  var f=stalk.AddComponent<MeshFilter>();f.sharedMesh=mesh;var r=stalk.AddComponent<MeshRenderer>();r.sharedMaterials=owned;
  r.shadowCastingMode=ShadowCastingMode.On;r.receiveShadows=true;return true;
 }
 public void Apply(){
  if(!Bind())return;
  var stem=model.Find("GroundStem");if(stem!=null)stem.gameObject.SetActive(false);
  // Counts as on the ground only when unheld, kinematic and its site is present and
  // non-negative.
  bool onGround=item.holderCharacter==null&&item.rig!=null&&item.rig.isKinematic&&ItemData.Integer(item,ItemData.SiteKey,-1)>=0;
  // A held or non-kinematic item, or one without a site value, hides the stalk and drops the fruit
  // back.
  if(!onGround){if(stalk!=null)stalk.SetActive(false);SetLift(false);status="picked or test fruit";return;}
  if(!Build()){SetLift(false);return;}
  stalk.SetActive(true);SetLift(true);
  status="native Napberry stalk, fruit hanging";
 }
 void SetLift(bool on){
  var lift=on?Vector3.up*FruitLift:Vector3.zero;
  model.localPosition=baseModel+lift;
  // The rigidbody's center of mass follows the item's value, so physics matches the lifted model.
  body.center=baseCenter+lift;item.centerOfMass=baseMass+lift;if(item.rig)item.rig.centerOfMass=item.centerOfMass;
  var light=transform.Find("Owlberry_SelfLight");
  // The light moves with the lift and is enabled only while lifted.
  if(light!=null){light.localPosition=new Vector3(0,.12f,0)+lift;var l=light.GetComponent<Light>();if(l!=null){l.enabled=on;RenbeBex.ItemLampAPI.RegisterFill(l);}}
  lifted=on;
 }
 void OnDestroy(){
  if(owned!=null)foreach(var m in owned)if(m)Destroy(m);
 }
}
}
