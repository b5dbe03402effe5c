/*
 * Maps the custom item IDs to Kind values and reads and writes each item's charge and integer
 * state, while ItemRules holds the charge capacity, transfer rate, names and food effects. Readers
 * accept missing or invalid data and return defaults. Setters throw unless the local client owns
 * the item's PhotonView. Sync then pushes the whole instance data to the other clients, so callers
 * change state first and sync after.
 */
using System;
using UnityEngine;
using Photon.Pun;

namespace LannoBex {
public static class ItemData {
 public const ushort FirstId=62101,LastId=62106;
 public const DataEntryKey ChargeKey=(DataEntryKey)240,TreeKey=(DataEntryKey)241,SiteKey=(DataEntryKey)242,ThrownKey=(DataEntryKey)243;
 public static bool IsCustom(Item item){return item&&item.itemID>=FirstId&&item.itemID<=LastId;}
 /// <summary>
 /// The offset makes kind 1 the first ID: item 62103 gives 62103-62100 = 3. Id below does the
 /// reverse.
 /// </summary>
 public static Kind KindOf(Item item){if(!IsCustom(item))throw new ArgumentException("Not a Mivanix item");return (Kind)(item.itemID-(FirstId-1));}
 public static ushort Id(Kind kind){return(ushort)((FirstId-1)+(int)kind);}
 public static string Prefab(Kind kind){return "TFItems/"+kind;}
 public static float Charge(Item item){return item?Charge(item.data):0;}
 /// <summary>
 /// A missing entry, NaN or infinity reads as 0, and any other value is clamped into 0..ChargeCost,
 /// so a stored 0.5 reads as 0.30.
 /// </summary>
 public static float Charge(ItemInstanceData data){FloatItemData value;return data!=null&&data.TryGetDataEntry(ChargeKey,out value)&&ItemRules.Finite(value.Value)?Mathf.Clamp(value.Value,0,ItemRules.ChargeCost):0;}
 public static void SetCharge(Item item,float charge){if(!item||!item.photonView||!item.photonView.IsMine)throw new InvalidOperationException("Only the item owner may change charge");item.GetData<FloatItemData>(ChargeKey).Value=Mathf.Clamp(charge,0,ItemRules.ChargeCost);}
 public static int Integer(Item item,DataEntryKey key,int fallback=0){IntItemData value;return item&&item.data!=null&&item.data.TryGetDataEntry(key,out value)?value.Value:fallback;}
 public static void SetInteger(Item item,DataEntryKey key,int value){if(!item||!item.photonView||!item.photonView.IsMine)throw new InvalidOperationException("Only the item owner may change item state");item.GetData<IntItemData>(key).Value=value;}
 public static int Cooked(Item item){return item?Cooked(item.data):0;}
 public static int Cooked(ItemInstanceData data){IntItemData value;return data!=null&&data.TryGetDataEntry(DataEntryKey.ItemCookedAmount,out value)?value.Value:0;}
 /// <summary>
 /// An ItemUses entry counts only when HasData is set. Otherwise the item's totalUses is used, and
 /// a null item gives 0.
 /// </summary>
 public static int Uses(Item item){OptionableIntItemData data;return item&&item.data!=null&&item.data.TryGetDataEntry(DataEntryKey.ItemUses,out data)&&data.HasData?data.Value:item?item.totalUses:0;}
 public static void Sync(Item item){
  // Nothing is sent unless the client is in a room and the item has a valid, locally owned view
  // and loaded data. Photon's registered view for that ID must also be this item's own view.
  if(!PhotonNetwork.InRoom||!item||!item.photonView||item.photonView.ViewID<1||!item.photonView.IsMine||item.data==null)return;if(PhotonNetwork.GetPhotonView(item.photonView.ViewID)!=item.photonView)return;
  item.photonView.RPC("SetItemInstanceDataRPC",RpcTarget.Others,item.data);
 }
}
public static class ItemRules {
 public const float ChargeCost=.30f,TransferMultiplier=5,OwlberryEffectSeconds=300,TakoyakiImmunitySeconds=180;
 public static bool ManualCharge(Kind kind){return kind==Kind.Milk||kind==Kind.StormOrb;}
 public static string Name(Kind kind,bool charged,bool chinese){string name;switch(kind){case Kind.Milk:if(charged)return chinese?"带电的羊奶":"Electric Milk";name=chinese?"羊奶":"Milk";break;case Kind.StormOrb:name=chinese?"雷暴球":"Storm Orb";break;case Kind.StormFruit:name=chinese?"风暴果":"Storm Fruit";break;case Kind.ColdlightLantern:return chinese?"冷光灯":"Coldlight Lantern";case Kind.Owlberry:return chinese?"夜猫莓":"Owlberry";case Kind.Takoyaki:return chinese?"章鱼小丸子":"Takoyaki";default:throw new ArgumentOutOfRangeException("kind");}return(chinese?(charged?"充电的":"未充电的"):(charged?"Charged ":"Uncharged "))+name;}
 /// <summary>
 /// The small tolerance lets a value just under 0.30 from float rounding count as full.
 /// </summary>
 public static bool Full(float stored){return stored>=ChargeCost-.000001f;}
 /// <summary>
 /// The amount is capped three ways: by the player's charge, by decay×5×dt with dt clamped to 0.25
 /// s, and by the room left. Example: stored .1, player 1, decay .02, dt .5 gives .02×5×.25 = .025,
 /// which is under the room of .2. Bad or negative input gives 0.
 /// </summary>
 public static float Transfer(float stored,float player,float decay,float dt){if(!(Finite(stored)&&Finite(player)&&Finite(decay)&&Finite(dt))||dt<=0||decay<0||stored<0||player<0)return 0;return Math.Max(0,Math.Min(ChargeCost-stored,Math.Min(player,decay*TransferMultiplier*Math.Min(dt,.25f))));}
 public static bool Finite(float n){return!float.IsNaN(n)&&!float.IsInfinity(n);}
 /// <summary>
 /// Entries written as ChargeCost below equal 0.30. Kinds with no case here throw.
 /// </summary>
 public static FoodEffect Food(Kind kind,bool cooked,bool charged){var r=new FoodEffect();switch(kind){case Kind.Milk:
   r.extraStamina=charged?(cooked?1:.85f):(cooked?.4f:ChargeCost);r.clearHeat=1;r.electrical=charged?.05f:0;break;
  case Kind.StormFruit:
   r.hunger=charged?(cooked?.45f:ChargeCost):(cooked?ChargeCost:.15f);r.extraStamina=charged?(cooked?ChargeCost:.2f):(cooked?.1f:0);
   r.electrical=charged?.1f:0;break;
  case Kind.Owlberry:
   r.hunger=cooked?.20f:.10f;
   r.extraStamina=cooked?.10f:0;
   r.poison=cooked?0f:.10f;
   r.eyeSeconds=OwlberryEffectSeconds;break;
  case Kind.Takoyaki:
   r.hunger=cooked?.20f:.10f;
   r.extraStamina=cooked?.05f:0;
   r.immunitySeconds=TakoyakiImmunitySeconds;break;
  default:throw new ArgumentOutOfRangeException("kind");
 }return r;}
 /// <summary>
 /// A negative duration is treated as zero, so the expiry never falls before now.
 /// </summary>
 public static double RefreshExpiry(double now,float seconds){return now+Math.Max(0,seconds);}
}
}
