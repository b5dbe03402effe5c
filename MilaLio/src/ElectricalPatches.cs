/*
 * Harmony patches that splice electrical charge into the game's character systems and freeze a
 * locked character. Charge from ElectricalTrial.ChargeFor is added to the status sum and returned
 * for the bar status id. A locked local character has its sampled input masked and hotbar
 * selection refused, and a locked character is refused climbing, movement force, jumping and
 * held-item use. The stamina bar gets its electrical bar on Start, and the native stamina
 * diagnostic has the electrical entry filtered from its affliction reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using MilaLioSolo;

namespace MilaLio
{
    // Electrical charge is added to the status sum without adding an affliction;
    // the combined sum is capped at 2.
    [HarmonyPatch(typeof(CharacterAfflictions), "get_statusSum", new Type[0])]
    internal static class StatusSumPatch
    {
        static void Postfix(CharacterAfflictions __instance,ref float __result)
        {
            float charge=ElectricalTrial.ChargeFor(__instance.character);
            // Example: a sum of 1.8 with charge 0.5 yields 2.
            if(charge>0f)__result=Mathf.Min(2f,__result+charge);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions),nameof(CharacterAfflictions.GetCurrentStatus),new Type[]{typeof(CharacterAfflictions.STATUSTYPE)})]
    internal static class ElectricalQueryPatch
    {
        // Only the bar status id is answered here, skipping the original; other status types run
        // the original method.
        static bool Prefix(CharacterAfflictions __instance,CharacterAfflictions.STATUSTYPE __0,ref float __result)
        {
            if((int)__0!=ElectricalTrial.BarStatusId)return true;
            __result=ElectricalTrial.ChargeFor(__instance.character);
            return false;
        }
    }

    [HarmonyPatch(typeof(StaminaBar),"Start",new Type[0])]
    internal static class BarStartPatch
    {
        static void Postfix(StaminaBar __instance)
        {
            // Before the trial instance exists, no electrical bar is added.
            if(ElectricalTrial.Instance)ElectricalTrial.Instance.EnsureBar(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterInput),"Sample",new Type[]{typeof(bool)})]
    internal static class InputSamplePatch
    {
        static void Postfix(CharacterInput __instance)
        {
            Character c=Character.localCharacter;
            // Only the local character's own input object is touched; other input instances pass
            // through.
            if(c && c.input==__instance && ElectricalTrial.IsLocked(c)){
                // The sample is noted before masking.
                ElectricalTrial.NoteInputSample(__instance);
                ElectricalTrial.Mask(__instance);
            }
        }
    }

    [HarmonyPatch]
    internal static class HotbarPatch
    {
        /// <summary>
        /// Resolves four hotbar queries, each taking an int slot and returning bool.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods(){
            foreach(string name in new[]{"SelectSlotWasPressed","SelectSlotIsPressed","HotbarKeyWasPressed","HotbarKeyIsPressed"})
                yield return NativeCompatibility.Require(typeof(CharacterInput),name,typeof(bool),new[]{typeof(int)});
        }
        /// <summary>
        /// While locked, every slot query reports not pressed and the original is skipped.
        /// </summary>
        static bool Prefix(CharacterInput __instance,ref bool __result)
        {
            Character c=Character.localCharacter;
            if(c && c.input==__instance && ElectricalTrial.IsLocked(c)){
                __result=false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterClimbing),"CanClimb",new Type[0])]
    internal static class ClimbGatePatch
    {
        /// <summary>
        /// ___character is the patched instance's private character field.
        /// </summary>
        static bool Prefix(Character ___character,ref bool __result)
        {
            if(!ElectricalTrial.IsLocked(___character))return true;
            __result=false;return false;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement),"GetMovementForce",new Type[0])]
    internal static class MovementGatePatch
    {
        static bool Prefix(Character ___character,ref float __result)
        {
            if(!ElectricalTrial.IsLocked(___character))return true;
            // The gate is noted before the force is forced to zero.
            ElectricalTrial.NoteMovementGate();
            __result=0f;return false;
        }
    }

    [HarmonyPatch(typeof(CharacterMovement),nameof(CharacterMovement.TryToJump),new Type[0])]
    internal static class JumpGatePatch
    {
        /// <summary>
        /// Returning false skips the jump entirely while locked.
        /// </summary>
        static bool Prefix(Character ___character)=>!ElectricalTrial.IsLocked(___character);
    }

    [HarmonyPatch]
    internal static class ItemUseGatePatch
    {
        /// <summary>
        /// Resolves the five use and cast entry points, each void with no parameters.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods(){
            foreach(string name in new[]{nameof(Item.StartUsePrimary),nameof(Item.StartUseSecondary),
                nameof(Item.ContinueUsePrimary),nameof(Item.ContinueUseSecondary),nameof(Item.FinishCastPrimary)})
                yield return NativeCompatibility.Require(typeof(Item),name,typeof(void),Type.EmptyTypes);
        }
        static bool Prefix(Item __instance)=>!ElectricalTrial.IsLocked(__instance.holderCharacter);
    }

    // The electrical entry is filtered out of the affliction reads of the native
    // stamina bar diagnostic.
    [HarmonyPatch(typeof(CharacterAfflictions),"PrettyPrintStaminaBar",new Type[]{typeof(float[]),typeof(int),typeof(bool)})]
    public static class ElectricalBarCompatibility
    {
        public static int FilteredReads{get;private set;}
        // Returns the same array when no electrical entry is present, so only filtering calls are
        // counted and allocate; null entries are kept.
        public static BarAffliction[] NativeEntries(BarAffliction[] entries)
        {
            if(entries==null||!entries.Any(a=>a!=null&&(int)a.afflictionType==ElectricalTrial.BarStatusId))return entries;
            FilteredReads++;
            return entries.Where(a=>a==null||(int)a.afflictionType!=ElectricalTrial.BarStatusId).ToArray();
        }
        // After each load of the StaminaBar.afflictions field, a call to NativeEntries is inserted
        // so the loaded array is filtered in place on the stack. Exactly two such loads are
        // required; any other count throws, so patching fails instead of applying partially.
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var output=new List<CodeInstruction>();int replaced=0;var field=AccessTools.Field(typeof(StaminaBar),"afflictions");
            var method=AccessTools.Method(typeof(ElectricalBarCompatibility),nameof(NativeEntries));
            foreach(CodeInstruction i in instructions){output.Add(i);
                if(i.opcode==OpCodes.Ldfld&&Equals(i.operand,field)){output.Add(new CodeInstruction(OpCodes.Call,method));replaced++;}}
            if(replaced!=2)throw new InvalidOperationException("Native stamina diagnostic shape changed; expected two affliction reads, found "+replaced);
            return output;
        }
    }

}
