/*
 * Reaches game methods through reflection handles that are looked up once, to set up item physics
 * and apply food effects. Check throws if any handle was not found. Food acts only on the live
 * local character owned by this client and clamps stamina afterwards.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
namespace LannoBex{
public static class NativeEffects{
 static readonly MethodInfo extra=AccessTools.Method(typeof(Character),"AddExtraStamina",new[]{typeof(float)});
 static readonly MethodInfo subtract=AccessTools.Method(typeof(CharacterAfflictions),"SubtractStatus",new[]{typeof(CharacterAfflictions.STATUSTYPE),typeof(float),typeof(bool),typeof(bool)});
 public static void Check(){if(extra==null||subtract==null||addPhysics==null)throw new MissingMethodException("Native item/food initialization overloads changed");}
 static readonly MethodInfo addPhysics=AccessTools.Method(typeof(Item),"AddPhysics",Type.EmptyTypes);
 public static void InitializeTemplatePhysics(Item item)
 {
  // AddPhysics must leave item.rig equal to the item's own Rigidbody, or the item name is reported
  // in an exception.
  Check();addPhysics.Invoke(item,null);if(item.rig==null||item.rig!=item.GetComponent<Rigidbody>())
   throw new InvalidOperationException("Native item physics initialization failed: "+item.name);
 }
 public static void Food(Character c,FoodEffect e)
 {
  // Returns silently for remote, dead or incomplete characters, so each client changes only its
  // own character.
  if(c==null||c!=Character.localCharacter||c.photonView==null||!c.photonView.IsMine||c.data==null||c.data.dead||c.refs==null||c.refs.afflictions==null) return;
  // Only positive fields take effect, and both subtract calls pass false for the two trailing
  // flags.
  Check();if(e.hunger>0)subtract.Invoke(c.refs.afflictions,new object[]{CharacterAfflictions.STATUSTYPE.Hunger,e.hunger,false,false});
  // At least 2 heat is cleared, so a clearHeat of .5 still removes 2.
  if(e.clearHeat>0)subtract.Invoke(c.refs.afflictions,new object[]{CharacterAfflictions.STATUSTYPE.Hot,Math.Max(2f,e.clearHeat),false,false});
  if(e.extraStamina>0)extra.Invoke(c,new object[]{e.extraStamina});
  if(e.poison>0)c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison,e.poison);
  if(e.electrical>0)MilaLio.ElectricalTrial.AddCharge(c,e.electrical);
  if(e.immunitySeconds>0)MilaLio.ElectricalTrial.GrantStiffnessImmunity(c,e.immunitySeconds);
  c.ClampStamina();
 }
}
}
