/*
 * Routes PUN's network instantiate and destroy through custom prefab factories. The transpiler
 * swaps the one IPunPrefabPool call in PhotonNetwork.NetworkInstantiate and RemoveInstantiatedGO
 * for the matching static PrefabDispatch method, which gets the original pool as its first
 * argument. Instantiate tries registered extension prefixes first, sends ids starting with
 * PFNativeProps/ to Handler, and passes anything else to the original pool. Destroy follows the
 * RoutedNativeItem tag or the OwnedNativeProp marker back to a factory. Creates and Deletes count
 * only objects handled by these custom paths.
 */
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MilaLioNativeProps;

public static class PrefabDispatch
{
    public static IPunPrefabPool Handler;
    public static int Creates, Deletes;
    /// <summary>
    /// Matching is ordinal. The first matching key in dictionary enumeration handles an id, so
    /// overlapping prefixes have no defined priority.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, IPunPrefabPool> extensions = new System.Collections.Generic.Dictionary<string, IPunPrefabPool>(System.StringComparer.Ordinal);

    public static void RegisterExtension(string prefix, IPunPrefabPool factory)
    {
        if (string.IsNullOrEmpty(prefix) || !prefix.StartsWith("0_Items/TFItems/", System.StringComparison.Ordinal)) throw new System.ArgumentException("Reserved Mivanix item prefix required");
        // Passing a null factory unregisters the prefix.
        if (factory == null) extensions.Remove(prefix); else extensions[prefix] = factory;
    }

    public static GameObject Instantiate(IPunPrefabPool current, string id, Vector3 position, Quaternion rotation)
    {
        if (id != null)
        {
            foreach (var extension in extensions)
            {
                if (!id.StartsWith(extension.Key, System.StringComparison.Ordinal)) continue;
                var item = extension.Value.Instantiate(id, position, rotation);
                if (!item) throw new System.InvalidOperationException("Mivanix item factory returned no object: " + id);
                var routed = item.GetComponent<RoutedNativeItem>();
                if (!routed) routed = item.AddComponent<RoutedNativeItem>();
                // The tag records which prefix created the object, so Destroy can return it to the
                // same factory.
                routed.prefix = extension.Key;
                Creates++;
                return item;
            }
        }
        if (id != null && id.StartsWith("PFNativeProps/", System.StringComparison.Ordinal))
        {
            if (Handler == null) throw new System.InvalidOperationException("Mivanix native prefab factory is not initialized: " + id);
            var instance = Handler.Instantiate(id, position, rotation);
            if (!instance) throw new System.InvalidOperationException("Mivanix native prefab factory returned no object: " + id);
            Creates++;
            return instance;
        }
        return current.Instantiate(id, position, rotation);
    }

    public static void Destroy(IPunPrefabPool current, GameObject obj)
    {
        var routed = obj ? obj.GetComponent<RoutedNativeItem>() : null;
        if (routed)
        {
            // If the prefix was unregistered after creation, plain Unity Destroy is used instead.
            if (extensions.TryGetValue(routed.prefix, out var factory)) factory.Destroy(obj); else UnityEngine.Object.Destroy(obj);
            Deletes++;
        }
        else if (obj && obj.GetComponent<OwnedNativeProp>())
        {
            if (Handler == null) throw new System.InvalidOperationException("Mivanix native prefab factory is not initialized for destruction");
            Handler.Destroy(obj); Deletes++;
        }
        else current.Destroy(obj);
    }
}

public sealed class RoutedNativeItem : MonoBehaviour
{
    public string prefix;
}

[HarmonyLib.HarmonyPatch]
public static class NativePrefabRouting
{
    public static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return ExactMethod("NetworkInstantiate", "Photon.Pun.InstantiateParameters", "System.Boolean", "System.Boolean");
        yield return ExactMethod("RemoveInstantiatedGO", "UnityEngine.GameObject", "System.Boolean");
    }

    static System.Reflection.MethodInfo ExactMethod(string name, params string[] parameters)
    {
        // Matches declared static methods of any visibility whose parameter type full names equal
        // the given list in order. Any count other than one throws.
        var methods = typeof(PhotonNetwork).GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Where(m => m.Name == name && m.GetParameters().Select(p => p.ParameterType.FullName).SequenceEqual(parameters)).ToArray();
        if (methods.Length != 1) throw new System.MissingMethodException("Expected one exact PUN " + name + " overload; found " + methods.Length);
        return methods[0];
    }

    // PhotonNetwork.Instantiate remains the native authority for view/operation
    // allocation, ownership, hooks, and RPC behavior. The sole change is the
    // prefab pool factory call.
    public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        // Only two methods are patched, so any method other than NetworkInstantiate is
        // RemoveInstantiatedGO and maps to Destroy.
        string name = original.Name == "NetworkInstantiate" ? "Instantiate" : "Destroy";
        var source = HarmonyLib.AccessTools.DeclaredMethod(typeof(IPunPrefabPool), name);
        var target = HarmonyLib.AccessTools.DeclaredMethod(typeof(PrefabDispatch), name);
        var output = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>();
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            // The interface call becomes a static call. The pool reference already on the stack
            // becomes the current argument, and the other arguments keep their order.
            if (instruction.Calls(source)) { instruction.opcode = System.Reflection.Emit.OpCodes.Call; instruction.operand = target; replaced++; }
            output.Add(instruction);
        }
        // The patched method must contain this factory call once. Zero or
        // multiple matches fail the transpilation instead of weakening dispatch.
        if (replaced != 1) throw new System.InvalidOperationException("PUN prefab routing changed: " + original.Name + " has " + replaced + " factory calls; expected one");
        return output;
    }
}
