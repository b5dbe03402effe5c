/*
 * Hooks two airport kiosk methods so that starting an island load resets resume and rotation
 * state, and a departure RPC notifies map rotation. MapSelection validates run identifiers, choice
 * arrays and inventory arrays. It also picks one map hash that every peer holds, using an index
 * derived from a SHA-256 of the date. ContentPaths finds content folders by searching plugin
 * directories for a marker file. NativeBarkTextures fills empty foliage texture slots from
 * textures the game has already loaded, and NativeCompatibility uses reflection to throw when
 * patch targets, fields or return types no longer match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Realtime;
using Peak;
using UnityEngine;

namespace MilaLioSolo
{
    /// <summary>
    /// Harmony prefix that runs before LoadIslandMaster(int, byte[]); it clears any pending resume
    /// request and then starts a fresh run in the map rotation, in that order.
    /// </summary>
    [HarmonyPatch(typeof(AirportCheckInKiosk), "LoadIslandMaster", new Type[] { typeof(int), typeof(byte[]) })]
    internal static class FreshRunMapLaunch
    {
        static void Prefix()
        {
            SoloGenerationPlugin.ClearResumeRequest();
            MapRotation.BeginFreshRun();
        }
    }

    /// <summary>
    /// Harmony prefix that runs before BeginIslandLoadRPC(string, int, byte[]) and only forwards
    /// the departure to the map rotation.
    /// </summary>
    [HarmonyPatch(typeof(AirportCheckInKiosk), "BeginIslandLoadRPC", new Type[] { typeof(string), typeof(int), typeof(byte[]) })]
    internal static class MapAirportDeparture
    {
        static void Prefix()
        {
            MapRotation.AirportDeparture();
        }
    }

    internal static partial class MapSelection
    {
        /// <summary>
        /// A run is exactly 34 characters: an "N:" or "C:" prefix followed by 32 hex digits that
        /// parse as a Guid in "N" format. Null or any other shape returns false.
        /// </summary>
        internal static bool IsRun(string run)
        {
            Guid id;
            return run != null
                && run.Length == 34
                && (run.StartsWith("N:", StringComparison.Ordinal) || run.StartsWith("C:", StringComparison.Ordinal))
                && Guid.TryParseExact(run.Substring(2), "N", out id);
        }
        /// <summary>
        /// A valid choice has exactly three entries: this same run id, a value that passes IsHash,
        /// and a non-empty third string.
        /// </summary>
        internal static bool IsChoice(string run, string[] choice)
        {
            return IsRun(run) && choice != null && choice.Length == 3 && choice[0] == run && IsHash(choice[1]) && !string.IsNullOrEmpty(choice[2]);
        }
        /// <summary>
        /// The first entry must be the run id, followed by 1 to max hashes. For example, max = 3
        /// allows lengths 2 to 4, and any max below 1 rejects every array.
        /// </summary>
        internal static bool IsInventory(string run, string[] inventory, int max)
        {
            return IsRun(run) && inventory != null && inventory.Length >= 2 && inventory.Length <= max + 1
                && inventory[0] == run && inventory.Skip(1).All(IsHash);
        }
        /// <summary>
        /// Intersects the local hashes with each peer's list, so the result is only what everyone
        /// holds. With no peers the local set is used alone, and duplicates collapse in the set. An
        /// empty intersection returns null.
        /// </summary>
        internal static string Pick(DateTime utc, IEnumerable<string> local, IEnumerable<string[]> peers)
        {
            var set = new HashSet<string>(local, StringComparer.Ordinal);
            foreach (string[] peer in peers) set.IntersectWith(peer);
            // Ordinal sorting gives every machine the same order for the same set, so the same
            // index selects the same hash.
            string[] hashes = set.OrderBy(h => h, StringComparer.Ordinal).ToArray();
            if (hashes.Length == 0) return null;
            // Only the date part of the given value is hashed, with the invariant culture, so the
            // pick stays fixed through a day and every machine hashes the same bytes.
            string day = utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(day));
                // Reads the first four digest bytes big-endian as an unsigned value and takes it
                // modulo the count. For example, a value of 10 with 4 hashes selects index 2.
                uint value = ((uint)hash[0] << 24) | ((uint)hash[1] << 16) | ((uint)hash[2] << 8) | hash[3];
                return hashes[value % (uint)hashes.Length];
            }
        }
    }

    public static class ContentPaths
    {
        static string PluginRoot { get { return Path.GetFullPath(Paths.PluginPath); } }
        static string OwnHome { get { return Path.GetDirectoryName(typeof(SoloGenerationPlugin).Assembly.Location); } }
        /// <summary>
        /// Search order: this assembly's folder, its parent, the BepInEx plugin root, then each
        /// direct subfolder of the root sorted case-insensitively. The same path can come up twice,
        /// for example when the parent is the plugin root, so callers remove duplicates.
        /// </summary>
        static IEnumerable<string> CandidateParents()
        {
            yield return OwnHome;
            DirectoryInfo parent = Directory.GetParent(OwnHome);
            if (parent != null) yield return parent.FullName;
            yield return PluginRoot;
            foreach (string package in Directory.EnumerateDirectories(PluginRoot).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                yield return package;
        }
        /// <summary>
        /// Returns the first candidate whose name/marker file exists, comparing paths
        /// case-insensitively to skip repeats. If no candidate has the marker, it throws
        /// FileNotFoundException.
        /// </summary>
        public static string FindFolder(string name, string marker)
        {
            foreach (string parent in CandidateParents().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string folder = Path.Combine(parent, name);
                if (File.Exists(Path.Combine(folder, marker))) return folder;
            }
            throw new FileNotFoundException("Mivanix content folder missing: " + name + "/" + marker);
        }
        /// <summary>
        /// Each access repeats the directory search because nothing is cached. Bundle returns the
        /// path of the .pll file itself, not its folder.
        /// </summary>
        public static string Baseline { get { return FindFolder("MilaLioGeneratedData", "manifest.pfm"); } }
        public static string Bundle { get { return Path.Combine(FindFolder("PLL_Biomes", "prototype-first-ridge.pll"), "prototype-first-ridge.pll"); } }
        /// <summary>
        /// Yields every subfolder of each MivanixMaps directory found under the candidates. The
        /// seen set, keyed by full path, stops a root reached twice from being listed twice. The
        /// search is deferred and only runs as the caller iterates.
        /// </summary>
        public static IEnumerable<string> MapFolders()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string parent in CandidateParents())
            {
                string root = Path.Combine(parent, "MivanixMaps");
                if (!Directory.Exists(root) || !seen.Add(Path.GetFullPath(root))) continue;
                foreach (string folder in Directory.EnumerateDirectories(root).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    yield return folder;
            }
        }
    }

    public static class NativeBarkTextures
    {
        const string Noise = "_NoiseTex", Detail = "_DetailTex", First = "A_Texture 30", Second = "A_Texture 70";
        static Texture first, second;
        /// <summary>
        /// Unscaled time before which Resolve will not search again, so an unresolved lookup scans
        /// at most once every 2 seconds.
        /// </summary>
        static float nextLookup;
        /// <summary>
        /// Throws if the material is null or lacks either slot. If both slots already hold textures
        /// other than the default gray, it leaves them and returns true. Otherwise it returns false
        /// until Resolve succeeds; bark puts the first texture in the noise slot, and non-bark
        /// swaps the two.
        /// </summary>
        public static bool Bind(Material material, bool bark = false)
        {
            if (material == null || !material.HasProperty(Noise) || !material.HasProperty(Detail))
                throw new ArgumentException("Mivanix foliage material is missing its texture slots.");
            Texture noise = material.GetTexture(Noise), detail = material.GetTexture(Detail);
            if (noise != null && detail != null && noise != Texture2D.grayTexture && detail != Texture2D.grayTexture) return true;
            if (!Resolve()) return false;
            material.SetTexture(Noise, bark ? first : second);
            material.SetTexture(Detail, bark ? second : first);
            return true;
        }
        static bool Resolve()
        {
            if (first != null && second != null) return true;
            // For example, a failed search at time 5.0 blocks any new search until 7.0.
            if (Time.unscaledTime < nextLookup) return false;
            nextLookup = Time.unscaledTime + 2f;
            // First choice: a material named RedWood whose _Texture1 and _Texture2 carry the two
            // expected texture names.
            foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (material == null || material.name != "RedWood" || !material.HasProperty("_Texture1") || !material.HasProperty("_Texture2")) continue;
                Texture one = material.GetTexture("_Texture1"), two = material.GetTexture("_Texture2");
                if (one != null && two != null && one.name == First && two.name == Second) return Cache(one, two);
            }
            // Fallback search by name over all loaded textures. Take(2) is enough to tell one
            // match from several, and ambiguous duplicates are rejected.
            Texture2D[] loaded = Resources.FindObjectsOfTypeAll<Texture2D>();
            Texture2D[] firsts = loaded.Where(texture => texture != null && texture.name == First).Take(2).ToArray();
            Texture2D[] seconds = loaded.Where(texture => texture != null && texture.name == Second).Take(2).ToArray();
            return firsts.Length == 1 && seconds.Length == 1 && Cache(firsts[0], seconds[0]);
        }
        /// <summary>
        /// Returns true so Resolve can return the call directly.
        /// </summary>
        static bool Cache(Texture firstTexture, Texture secondTexture)
        {
            first = firstTexture;
            second = secondTexture;
            Debug.Log("Mivanix bound the installed PEAK bark textures.");
            return true;
        }
    }

    public static class NativeCompatibility
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// DeclaredOnly ignores inherited methods and ExactBinding requires exact parameter types.
        /// A null result skips the return type check, and property getters are looked up by their
        /// get_ name.
        /// </summary>
        public static MethodInfo Require(Type owner, string name, Type result, params Type[] args)
        {
            MethodInfo method = owner.GetMethod(name, Members | BindingFlags.DeclaredOnly | BindingFlags.ExactBinding, null, args, null);
            if (method == null || result != null && method.ReturnType != result)
                throw new MissingMethodException(owner.FullName, name + "(" + string.Join(", ", args.Select(t => t.FullName)) + ")");
            return method;
        }
        /// <summary>
        /// A missing field yields null through ?., which never equals fieldType, so it throws. The
        /// type must match exactly; assignability is not enough.
        /// </summary>
        public static void RequireField(Type owner, string name, Type fieldType)
        {
            if (owner.GetField(name, Members)?.FieldType != fieldType) throw new MissingFieldException(owner.FullName, name);
        }
        /// <summary>
        /// Checks each type carrying its own HarmonyPatch attribute and returns the number of
        /// distinct target methods, so two patches on one method count once.
        /// </summary>
        public static int CheckPatches(Assembly assembly)
        {
            HashSet<MethodBase> targets = new HashSet<MethodBase>();
            foreach (Type patch in assembly.GetTypes())
            {
                if (!patch.IsDefined(typeof(HarmonyPatch), false)) continue;
                MethodInfo dynamicSingle = patch.GetMethod("TargetMethod", Members | BindingFlags.DeclaredOnly);
                MethodInfo dynamicMany = patch.GetMethod("TargetMethods", Members | BindingFlags.DeclaredOnly);
                if (dynamicSingle != null || dynamicMany != null)
                {
                    // When both TargetMethod and TargetMethods exist, TargetMethod wins; both are
                    // invoked with no instance and no arguments.
                    MethodBase[] dynamicTargets = dynamicSingle != null
                        ? new[] { (MethodBase)dynamicSingle.Invoke(null, null) }
                        : ((IEnumerable<MethodBase>)dynamicMany.Invoke(null, null)).ToArray();
                    if (dynamicTargets.Length == 0 || dynamicTargets.Any(method => method == null)) throw new MissingMethodException("Native target missing for " + patch.FullName);
                    foreach (MethodBase dynamicTarget in dynamicTargets)
                    {
                        CheckBindings(patch, dynamicTarget);
                        targets.Add(dynamicTarget);
                    }
                    continue;
                }
                // Single throws if a patch type carries more than one HarmonyPatch attribute.
                HarmonyMethod declared = ((HarmonyPatch)patch.GetCustomAttributes(typeof(HarmonyPatch), false).Single()).info;
                // An unset method type falls back to the enum default and so counts as Normal.
                if (declared.declaringType == null || declared.methodName == null || declared.argumentTypes == null || declared.methodType.GetValueOrDefault() != MethodType.Normal)
                    throw new InvalidOperationException("Specify an exact native patch target on " + patch.FullName);
                MethodInfo target = Require(declared.declaringType, declared.methodName, null, declared.argumentTypes);
                CheckBindings(patch, target);
                targets.Add(target);
            }
            return targets.Count;
        }
        /// <summary>
        /// Only Prefix, Postfix and Finalizer methods are inspected. A by-ref __result must match
        /// the return type exactly, while a by-value one only needs to accept it. Constructor
        /// targets skip the __result check.
        /// </summary>
        static void CheckBindings(Type patch, MethodBase target)
        {
            foreach (MethodInfo method in patch.GetMethods(Members | BindingFlags.DeclaredOnly))
            {
                if (method.Name != "Prefix" && method.Name != "Postfix" && method.Name != "Finalizer") continue;
                foreach (ParameterInfo parameter in method.GetParameters())
                {
                    Type wanted = parameter.ParameterType;
                    if (wanted.IsByRef) wanted = wanted.GetElementType();
                    // Strips the three underscores, so ___currentSize must be a field named
                    // currentSize of the unwrapped parameter type.
                    if (parameter.Name.StartsWith("___", StringComparison.Ordinal)) RequireField(target.DeclaringType, parameter.Name.Substring(3), wanted);
                    if (parameter.Name == "__result" && target is MethodInfo targetMethod
                        && (parameter.ParameterType.IsByRef ? wanted != targetMethod.ReturnType : !wanted.IsAssignableFrom(targetMethod.ReturnType)))
                        throw new InvalidOperationException("Native return type changed for " + target.DeclaringType.FullName + "." + target.Name);
                }
            }
        }
        /// <summary>
        /// Checks the patches first and then a fixed list of members; the first mismatch throws and
        /// stops the rest.
        /// </summary>
        public static void CheckCore()
        {
            CheckPatches(typeof(SoloGenerationPlugin).Assembly);
            Require(typeof(Quicksave), "get_SavePath", typeof(string));
            Require(typeof(CharacterCustomization), "GetCosmeticsFromSteamRoutine", typeof(IEnumerator));
            Require(typeof(PersistentPlayerDataService), "SetPlayerData", typeof(void), typeof(Photon.Realtime.Player), typeof(PersistentPlayerData));
            Require(typeof(MapHandler), "get_PreviousCampfire", typeof(Campfire));
            RequireField(typeof(CharacterCustomizationData), "currentSkin", typeof(int));
            foreach (string field in new[] { "currentStartHeight", "currentStartForward", "currentWaitTime", "maxWaitTime", "currentSize" })
                RequireField(typeof(OrbFogHandler), field, typeof(float));
            foreach (string field in new[] { "isMoving", "hasArrived" }) RequireField(typeof(OrbFogHandler), field, typeof(bool));
            RequireField(typeof(OrbFogHandler), "origins", typeof(FogSphereOrigin[]));
            RequireField(typeof(OrbFogHandler), "sphere", typeof(FogSphere));
        }
    }
}
