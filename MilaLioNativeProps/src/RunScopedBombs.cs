/*
 * Keeps one relay object per run that holds bomb hazards and defers network triggers until those
 * hazards exist. Create builds an inactive object that persists across scene loads and carries a
 * PhotonView, a TriggerRelay and run ownership tags. Populate later parents it under the frame and
 * spawns the template at each bomb site. It then replays triggers that arrived early. A Harmony
 * prefix on RPCA_Trigger asks AllowTrigger whether each incoming trigger runs.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace MilaLioNativeProps {
 public static class PropKind { public const int Bomb=1; }
 // A network prop is kept through the scene change that brings the map; it is parented under the
 // frame only when it is made while a frame is set, which moves it into the map's scene.
 internal static class SceneTransitionFence { public static void Preserve(GameObject go)=>Object.DontDestroyOnLoad(go); }
 internal sealed class DeferredBombGroup:MonoBehaviour {
  string run; Room room;
  public static DeferredBombGroup Create(string run,Room room,Vector3 position,Quaternion rotation){
   var go=new GameObject("PF_NativeBombRelay");
   go.SetActive(false);Object.DontDestroyOnLoad(go);go.transform.SetPositionAndRotation(position,rotation);
   go.AddComponent<PhotonView>();go.AddComponent<TriggerRelay>();
   OwnedNativeProp owner=go.AddComponent<OwnedNativeProp>();owner.epoch=run;owner.site="bombs";
   DeferredBombGroup group=go.AddComponent<DeferredBombGroup>();group.run=run;group.room=room;return group;
  }
  /// <summary>
  /// A null room never matches, and the room captured at creation must be the current one.
  /// </summary>
  public bool SameRoom=>room!=null&&room==PhotonNetwork.CurrentRoom;
  readonly HashSet<int> queuedTriggers=new HashSet<int>();
  public bool MatchesRun(string epoch)=>run==epoch;
  /// <summary>
  /// A null or empty epoch is accepted by any group.
  /// </summary>
  public bool CanBelongTo(string epoch)=>string.IsNullOrEmpty(epoch)||MatchesRun(epoch);
  public void Retire(){
   OwnedNativeProp owner=GetComponent<OwnedNativeProp>();
   if(owner)owner.SuppressNetworkCleanup();
   Destroy(gameObject);
  }
  bool populated;
  public void Populate(Transform frame,PropCatalog catalog,GameObject template){
   // The populated flag makes repeated calls no-ops.
   if(populated)return;if(gameObject.scene!=frame.gameObject.scene)SceneManager.MoveGameObjectToScene(gameObject,frame.gameObject.scene);
   transform.SetParent(frame,true);
   foreach(PropSite s in catalog.sites){
    if(s.kind!=PropKind.Bomb)continue;
    // Child order follows the catalog's bomb sites, and trigger indices refer to that order. Site
    // coordinates are in frame space, yaw adds to the frame's rotation, and scale multiplies the
    // template's own scale.
    GameObject o=Object.Instantiate(template,transform);o.transform.position=frame.TransformPoint(new Vector3(s.x,s.y,s.z));o.transform.rotation=frame.rotation*Quaternion.Euler(0,s.yaw,0);o.transform.localScale*=s.scale;
    o.SetActive(true);
   }
   populated=true;
   // Indices that came in before population run once each because of the set; indices past the
   // spawned count are dropped.
   foreach(int queued in queuedTriggers){
    if(queued>=transform.childCount)continue;
    if(transform.GetChild(queued).TryGetComponent<TriggerEvent>(out TriggerEvent trigger))trigger.Trigger();
   }
   queuedTriggers.Clear();
   Debug.Log("Mivanix bomb group ready: run="+run+" hazards="+transform.childCount);
  }
  public bool AllowTrigger(int index){
   // Indices outside 0–1999 are rejected and never queued.
   if(index<0||index>=2000)return false;
   if(populated)return index<transform.childCount;
   // Returns false before population so the RPC is skipped now and replayed later by Populate.
   queuedTriggers.Add(index);return false;
  }
 }
 [HarmonyPatch(typeof(TriggerRelay),"RPCA_Trigger",new[]{typeof(int)})]
 internal static class DeferredBombTrigger { static bool Prefix(TriggerRelay __instance,int __0)=>!__instance.TryGetComponent<DeferredBombGroup>(out DeferredBombGroup group)||group.AllowTrigger(__0);}
}
