/*
 * Drives charging, tree charging, Storm Orb impacts and light setup for the custom items, on top
 * of ItemData. Only the owning client changes state, in Update, TryTreeCharge and Impact, and it
 * syncs afterwards. Every client refreshes the model view and handles OrbImpactRPC. Enabled
 * instances sit in Active with their lights registered in ItemLampAPI. Arm counts throws and
 * PickedUp resets that count, which becomes the impact serial.
 */
using System; using System.Collections.Generic; using UnityEngine; using Photon.Pun; using RenbeBex;
namespace LannoBex {
public sealed class ItemStateBehaviour : MonoBehaviourPun {
 public static readonly HashSet<ItemStateBehaviour> Active=new HashSet<ItemStateBehaviour>();
 public const float ColdlightMultiplier=1.5f;
 public const float OwlberryGlowRange=3f,OwlberryGlowIntensity=2f;
 Item source;ItemModelView visual;Lantern lantern;Light glow;float nextSync,nextFruit,nextVisual,sentCharge=float.NaN;bool impactUsed;int armed;float armAt;int shownImpact;
 void Awake(){source=GetComponent<Item>();visual=GetComponent<ItemModelView>();lantern=GetComponent<Lantern>();}
 void OnEnable(){Active.Add(this);if(glow) ItemLampAPI.RegisterFill(glow);if(lantern&&ItemData.KindOf(source)==Kind.ColdlightLantern)ItemLampAPI.Register(lantern.lanternLight,ColdlightMultiplier);nextSync=Time.unscaledTime+2;}
 void OnDisable(){Active.Remove(this);if(glow)ItemLampAPI.RemoveFill(glow);if(lantern)ItemLampAPI.Remove(lantern.lanternLight);}
 void Start(){
  // The lantern's intensity and range are scaled by 1.5 here.
  if(ItemData.KindOf(source)==Kind.ColdlightLantern&&lantern){ItemLampAPI.Register(lantern.lanternLight,ColdlightMultiplier);lantern.lightIntensity*=ColdlightMultiplier;lantern.lanternLight.range*=ColdlightMultiplier;}
  if(ItemData.KindOf(source)==Kind.Owlberry){
   // An existing child light is reused, so the glow is not duplicated. It starts disabled.
   var existing=transform.Find("Owlberry_SelfLight");var go=existing?existing.gameObject:new GameObject("Owlberry_SelfLight");
   go.transform.SetParent(transform,false);go.transform.localPosition=new Vector3(0,.12f,0);
   glow=go.GetComponent<Light>();if(!glow)glow=go.AddComponent<Light>();
   glow.enabled=false;glow.type=LightType.Point;glow.range=OwlberryGlowRange;glow.intensity=OwlberryGlowIntensity;
   glow.color=new Color(.58f,.66f,1);glow.shadows=LightShadows.None;glow.renderMode=LightRenderMode.ForcePixel;
   ItemLampAPI.RegisterFill(glow);visual?.Apply(ItemData.Charge(source),ItemData.Uses(source),true);
  }
 }
 void Update() {
  if (!source||!photonView||!ItemsTrial.Instance||!ItemsTrial.Instance.Ready) return;
  var kind=ItemData.KindOf(source);
  if(photonView.IsMine){
   var holder=source.holderCharacter;
   // Holding an Owlberry or Storm Fruit detaches it from its site or tree by writing -1, which is
   // synced at once.
   if(kind==Kind.Owlberry && holder && ItemData.Integer(source,ItemData.SiteKey,-1)>=0){ItemData.SetInteger(source,ItemData.SiteKey,-1);ItemData.Sync(source);}
   if(kind==Kind.StormFruit && holder && ItemData.Integer(source,ItemData.TreeKey,-1)>=0){ItemData.SetInteger(source,ItemData.TreeKey,-1);ItemData.Sync(source);}
   // Only a local, living holder feeds charge, and only what is actually taken from the player is
   // added. A full item syncs immediately.
   if (ItemRules.ManualCharge(kind) && holder && holder==Character.localCharacter && holder.photonView.IsMine && !holder.data.dead){
    float stored=ItemData.Charge(source);float player=MilaLio.ElectricalTrial.ChargeFor(holder);
    float moved=ItemRules.Transfer(stored,player,MilaLio.ElectricalTrial.NaturalDecayRate,Time.deltaTime);
    if(moved>0){float taken=MilaLio.ElectricalTrial.TakeCharge(holder,moved);if(taken>0){ItemData.SetCharge(source,stored+taken);if(ItemRules.Full(ItemData.Charge(source))){ItemData.Sync(source);ItemsTrial.Event("fully-charged",kind+" capacity=.30");}}}
   }
   if(kind==Kind.StormFruit && Time.unscaledTime>=nextFruit){nextFruit=Time.unscaledTime+.25f;TryTreeCharge(-1);}
   // sentCharge starts as NaN, which never matches, so the first check always syncs. Later checks
   // sync only when the charge has changed.
   if(Time.unscaledTime>=nextSync){nextSync=Time.unscaledTime+1;if(!Mathf.Approximately(sentCharge,ItemData.Charge(source)))Sync();}
  }
  // This runs on every client, about ten times a second.
  if(Time.unscaledTime>=nextVisual){nextVisual=Time.unscaledTime+.10f;visual?.Apply(ItemData.Charge(source),ItemData.Uses(source),false);}
 }
 public void Sync(){ItemData.Sync(source);sentCharge=ItemData.Charge(source);}
 public void TryTreeCharge(int struck){
  if(!source||!photonView||!photonView.IsMine||ItemData.KindOf(source)!=Kind.StormFruit||ItemRules.Full(ItemData.Charge(source))
   ||source.holderCharacter||!source.rig||!source.rig.isKinematic)return;
  int tree=ItemData.Integer(source,ItemData.TreeKey,-1);
  // The fruit must still be on a site, unheld, and resting on a kinematic body. A struck tree
  // index must equal the fruit's tree; with -1, the tree itself must hold charge.
  if(tree<0||ItemData.Integer(source,ItemData.SiteKey,-1)<0||(struck>=0&&tree!=struck)||(struck<0&&MilaLioLightning.ItemTreeAPI.Charge(tree)<=.000001f))return;
  ItemData.SetCharge(source,ItemRules.ChargeCost);ItemData.Sync(source);ItemsTrial.Event("tree-fruit-charged","tree="+tree+" strike="+struck);
 }
 public void PickedUp(){armed=0;impactUsed=false;}
 public void Arm(float power){
  if(!source||ItemData.KindOf(source)!=Kind.StormOrb||!ItemRules.Finite(power)||power<=0)return;
  armed++;armAt=Time.time;impactUsed=false;
  if(photonView&&photonView.IsMine)ItemsTrial.Event("orb-armed","power="+power+" dataPending="+(source.data==null));
 }
 void OnCollisionEnter(Collision collision){Impact(collision.collider,collision.contactCount>0?collision.GetContact(0).point:transform.position);}
 internal void Impact(Collider collider,Vector3 point){
  // The orb must be unheld, full, armed within the last 30 s and not yet used. Hits on the local
  // player's own character in the first 0.30 s after arming are ignored.
  if(!source||!photonView.IsMine||source.holderCharacter||ItemData.KindOf(source)!=Kind.StormOrb||!ItemRules.Full(ItemData.Charge(source))
   ||armed<=0||impactUsed||Time.time-armAt>30||collider.GetComponentInParent<Character>()==Character.localCharacter&&Time.time-armAt<.30f)return;
  // The serial is stored and synced before the object is destroyed on the network.
  impactUsed=true;ItemData.SetInteger(source,ItemData.ThrownKey,armed);ItemData.Sync(source);
  photonView.RPC("OrbImpactRPC",RpcTarget.All,armed,point);PhotonNetwork.Destroy(gameObject);
 }
 [PunRPC] public void OrbImpactRPC(int serial,Vector3 point,PhotonMessageInfo info){
  // The RPC is accepted only from the owner, or from the master client for a room view. It also
  // needs a serial above the last one shown and a finite point within 12 units, so each impact
  // shows once.
  if(info.Sender==null||info.Sender!=photonView.Owner&&!(photonView.IsRoomView&&info.Sender==PhotonNetwork.MasterClient)||serial<=shownImpact||serial<1||!ItemRules.Finite(point.x)||!ItemRules.Finite(point.y)||!ItemRules.Finite(point.z)||Vector3.Distance(point,transform.position)>12)return;
  shownImpact=serial;ItemsTrial.Instance?.Factory.Gravity(point);ItemsTrial.Event("orb-field","serial="+serial+" position="+point);
 }
}
}
