using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using HarmonyLib;
using Environment = System.Environment;
using StringComparison = System.StringComparison;

namespace MilaLioSolo
{
    internal static class ProfileBiome
    {
        private const string BundleName = "prototype-first-ridge.pll";
        private const string Folder = "PLL_Biomes";
        private const string ExpectedHash = "C482F25F1BF3E26BF7B96DA9119422583D3380B56990ED9A2AAE5C6F3DB67EAA";
        private const string DiscoveryKey = "MIVANIX_PLL_PROFILE_BUNDLE";
        private const StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;
        private static string? discoveryFolder, bundle, hidden;

        internal static void Install(string plugins, string package)
        {
            string root = RootFolder(plugins);
            string source = Path.GetFullPath(Path.Combine(package, Folder, BundleName));
            RequireBundle(source);
            string conventional = Path.Combine(root, BundleName);
            if (string.Equals(conventional, source, PathComparison) || File.Exists(conventional) && Hash(conventional) == ExpectedHash)
            {
                Environment.SetEnvironmentVariable(DiscoveryKey, conventional);
                return;
            }
            Directory.CreateDirectory(root);
            Harmony harmony = new Harmony("local.peak.mivanix.profile-biome");
            try
            {
                PatchQueries(harmony, typeof(Directory), "GetFiles", typeof(string[]), nameof(StaticFiles));
                PatchQueries(harmony, typeof(Directory), "EnumerateFiles", typeof(IEnumerable<string>), nameof(StaticEnumerable));
                PatchQueries(harmony, typeof(DirectoryInfo), "GetFiles", typeof(FileInfo[]), nameof(InfoFiles));
                PatchQueries(harmony, typeof(DirectoryInfo), "EnumerateFiles", typeof(IEnumerable<FileInfo>), nameof(InfoEnumerable));
                discoveryFolder = root;
                bundle = source;
                hidden = File.Exists(conventional) ? conventional : null;
                CheckVisible(plugins, bundle);
                Environment.SetEnvironmentVariable(DiscoveryKey, bundle);
                if (hidden != null) Console.WriteLine("[Mivanix] Ignored a different prototype-first-ridge.pll in PLL_Biomes. Delete " + hidden + " unless another mod needs it.");
                Console.WriteLine("[Mivanix] Exposed the managed package bundle to PLL_Biomes without a copy.");
            }
            catch
            {
                hidden = null; bundle = null; discoveryFolder = null;
                harmony.UnpatchSelf();
                throw;
            }
        }

        private static void PatchQueries(Harmony harmony, System.Type owner, string name, System.Type result, string callback)
        {
            BindingFlags access = BindingFlags.Public | (owner == typeof(Directory) ? BindingFlags.Static : BindingFlags.Instance);
            HarmonyMethod patch = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(ProfileBiome), callback));
            foreach (MethodInfo method in owner.GetMethods(access))
                if (method.Name == name && method.ReturnType == result) harmony.Patch(method, postfix: patch);
        }

        private static bool Include(string? path, string? pattern)
        {
            if (discoveryFolder == null || string.IsNullOrEmpty(path) || !string.Equals(Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), discoveryFolder, PathComparison) || !File.Exists(bundle)) return false;
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || pattern == "*.*") return true;
            return Regex.IsMatch(BundleName, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static bool Same(string? path, string? expected)
        {
            if (expected == null || string.IsNullOrEmpty(path)) return false;
            try { return string.Equals(Path.GetFullPath(path), expected, PathComparison); }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        private static string? Pattern(object[] args, int index) => args.Length > index ? args[index] as string : null;

        private static IEnumerable<T> WithBundle<T>(IEnumerable<T> files, System.Func<T, string> path, System.Func<string, T> create)
        {
            bool present = false;
            foreach (T file in files)
            {
                string name = path(file);
                if (Same(name, hidden)) continue;
                present |= Same(name, bundle);
                yield return file;
            }
            if (!present) yield return create(bundle!);
        }

        private static void StaticFiles(object[] __args, ref string[] __result)
        {
            if (Include(__args[0] as string, Pattern(__args, 1))) __result = WithBundle(__result, file => file, path => path).ToArray();
        }

        private static void StaticEnumerable(object[] __args, ref IEnumerable<string> __result)
        {
            if (Include(__args[0] as string, Pattern(__args, 1))) __result = WithBundle(__result, file => file, path => path);
        }

        private static void InfoFiles(DirectoryInfo __instance, object[] __args, ref FileInfo[] __result)
        {
            if (Include(__instance.FullName, Pattern(__args, 0))) __result = WithBundle(__result, file => file.FullName, path => new FileInfo(path)).ToArray();
        }

        private static void InfoEnumerable(DirectoryInfo __instance, object[] __args, ref IEnumerable<FileInfo> __result)
        {
            if (Include(__instance.FullName, Pattern(__args, 0))) __result = WithBundle(__result, file => file.FullName, path => new FileInfo(path));
        }

        internal static void Verify(string plugins)
        {
            string? expected = Environment.GetEnvironmentVariable(DiscoveryKey);
            if (string.IsNullOrEmpty(expected)) throw new InvalidOperationException(PreloaderStatus.Describe("Mivanix's PLL biome was not prepared."));
            CheckVisible(plugins, expected);
        }

        private static void CheckVisible(string plugins, string expected)
        {
            string[] files = Directory.GetFiles(RootFolder(plugins), "*.pll");
            if (!files.Contains(expected, System.StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Mivanix is missing from PLL's biome search in BepInEx/plugins/PLL_Biomes.");
            if (files.Count(file => string.Equals(Path.GetFileName(file), BundleName, PathComparison)) != 1) throw new InvalidOperationException("PLL would load two copies of Mivanix's biome. Remove the extra prototype-first-ridge.pll.");
        }

        internal static void RemoveLegacyCopy(string plugins, string? package)
        {
            string root = RootFolder(plugins);
            string conventional = Path.Combine(root, BundleName), marker = conventional + ".mivanix-owned";
            if (!File.Exists(marker)) return;
            if (package != null && string.Equals(conventional, Path.GetFullPath(Path.Combine(package, Folder, BundleName)), PathComparison)) return;
            string recorded = File.ReadAllText(marker).Trim();
            if (File.Exists(conventional))
            {
                if (!string.Equals(Hash(conventional), recorded, StringComparison.OrdinalIgnoreCase)) return;
                File.Delete(conventional);
            }
            File.Delete(marker);
        }

        private static string RootFolder(string plugins) => Path.GetFullPath(Path.Combine(plugins, Folder));

        private static void RequireBundle(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Mivanix's biome bundle is missing at " + path + ". Reinstall Mivanix.");
            if (Hash(path) != ExpectedHash) throw new InvalidDataException("Mivanix's biome bundle at " + path + " is damaged or from another version. Reinstall Mivanix.");
        }

        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
    }
}
