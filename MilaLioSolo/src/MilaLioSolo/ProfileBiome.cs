/*
 * Makes a bundle stored in a package folder appear inside BepInEx/plugins/PLL_Biomes without
 * copying it there. Install checks the packaged file's SHA-256 first. If the folder already holds
 * a copy with the same hash, or the package folder is that folder, Install only publishes the path
 * in an environment variable. Otherwise it adds Harmony postfixes to the Directory and
 * DirectoryInfo file-listing methods. When the listed folder and pattern match, these postfixes
 * drop a same-named foreign copy and append the managed path, using state set only after patching.
 * Verify later re-lists the folder to confirm the bundle is found exactly once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;

namespace MilaLioSolo;

internal static class ProfileBiome
{
    private const string BundleName = "prototype-first-ridge.pll";
    private const string Folder = "PLL_Biomes";
    private const string ExpectedHash = "C482F25F1BF3E26BF7B96DA9119422583D3380B56990ED9A2AAE5C6F3DB67EAA";
    /// <summary>
    /// Process-wide environment variable holding the path that the listing must contain; Install
    /// writes it and Verify reads it.
    /// </summary>
    private const string DiscoveryKey = "MIVANIX_PLL_PROFILE_BUNDLE";
    private const StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// Full path of the folder whose listings get rewritten; while it is null, Include returns
    /// false and the postfixes change nothing.
    /// </summary>
    private static string discoveryFolder;
    private static string bundle;
    /// <summary>
    /// A same-named file already in the folder whose hash differs from the managed bundle; listings
    /// skip it.
    /// </summary>
    private static string hidden;

    internal static void Install(string plugins, string package)
    {
        var main = RootFolder(plugins);
        var managed = Path.GetFullPath(Path.Combine(package, Folder, BundleName));
        RequireBundle(managed);
        var visible = Path.Combine(main, BundleName);
        // Either the package folder is the discovery folder, or a copy with the right hash is
        // already there, so no patch is needed.
        if (string.Equals(visible, managed, PathComparison) ||
            (File.Exists(visible) && Hash(visible) == ExpectedHash))
        {
            Environment.SetEnvironmentVariable(DiscoveryKey, visible);
            return;
        }
        // The original listing method throws on a missing folder before any postfix runs, so the
        // folder must exist for CheckVisible to succeed.
        Directory.CreateDirectory(main);
        var harmony = new Harmony("local.peak.mivanix.profile-biome");
        try
        {
            PatchQueries(harmony, typeof(Directory), "GetFiles", typeof(string[]), nameof(StaticFiles));
            PatchQueries(harmony, typeof(Directory), "EnumerateFiles",
                typeof(IEnumerable<string>), nameof(StaticEnumerable));
            PatchQueries(harmony, typeof(DirectoryInfo), "GetFiles", typeof(FileInfo[]), nameof(InfoFiles));
            PatchQueries(harmony, typeof(DirectoryInfo), "EnumerateFiles",
                typeof(IEnumerable<FileInfo>), nameof(InfoEnumerable));
            discoveryFolder = main;
            bundle = managed;
            // Reaching this line with the file present means its hash differed from ExpectedHash,
            // since a match returned earlier.
            hidden = File.Exists(visible) ? visible : null;
            // This Directory.GetFiles call already passes through the StaticFiles postfix, so it
            // tests the injection itself.
            CheckVisible(plugins, bundle);
            Environment.SetEnvironmentVariable(DiscoveryKey, bundle);
            if (hidden != null)
                Console.WriteLine("[Mivanix] Ignored a different prototype-first-ridge.pll in PLL_Biomes. Delete " + hidden + " unless another mod needs it.");
            Console.WriteLine("[Mivanix] Exposed the managed package bundle to PLL_Biomes without a copy.");
        }
        catch
        {
            // Any failure, including CheckVisible throwing, clears the state and removes every
            // patch this Harmony id applied.
            hidden = null;
            bundle = null;
            discoveryFolder = null;
            harmony.UnpatchSelf();
            throw;
        }
    }

    /// <summary>
    /// Patches every public overload with the given name and return type: static ones on Directory,
    /// instance ones on DirectoryInfo. The return type must match the ref parameter of the chosen
    /// postfix.
    /// </summary>
    private static void PatchQueries(Harmony harmony, Type owner, string name, Type result,
        string callback)
    {
        var access = System.Reflection.BindingFlags.Public |
            (owner == typeof(Directory)
                ? System.Reflection.BindingFlags.Static
                : System.Reflection.BindingFlags.Instance);
        var patch = new HarmonyMethod(AccessTools.DeclaredMethod(typeof(ProfileBiome), callback));
        foreach (var query in owner.GetMethods(access))
            if (query.Name == name && query.ReturnType == result)
                harmony.Patch(query, postfix: patch);
    }

    /// <summary>
    /// The queried path is made absolute and stripped of trailing separators before it is compared
    /// with discoveryFolder. For "*.pll", the escaped pattern becomes "^.*\.pll$", which matches
    /// the bundle name without regard to case. A "?" becomes a single-character wildcard.
    /// </summary>
    private static bool Include(string path, string pattern)
    {
        if (discoveryFolder == null || string.IsNullOrEmpty(path) ||
            !string.Equals(Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                discoveryFolder, PathComparison) || !File.Exists(bundle))
            return false;
        if (string.IsNullOrEmpty(pattern) || pattern == "*" || pattern == "*.*") return true;
        return Regex.IsMatch(BundleName, "^" + Regex.Escape(pattern)
            .Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Invalid path strings give false instead of letting GetFullPath throw inside a patched
    /// listing.
    /// </summary>
    private static bool Same(string path, string expected)
    {
        if (expected == null || string.IsNullOrEmpty(path)) return false;
        try { return string.Equals(Path.GetFullPath(path), expected, PathComparison); }
        catch (ArgumentException) { return false; }
        catch (NotSupportedException) { return false; }
    }

    /// <summary>
    /// Overloads without a search pattern pass fewer arguments, so this returns null, which Include
    /// treats as matching everything.
    /// </summary>
    private static string Pattern(object[] args, int index)
    {
        return args.Length > index ? args[index] as string : null;
    }

    /// <summary>
    /// Works as an iterator, so hidden and bundle are read when the caller enumerates. The bundle
    /// is appended at the end only if no listed entry already resolves to it.
    /// </summary>
    private static IEnumerable<T> WithBundle<T>(IEnumerable<T> files,
        Func<T, string> path, Func<string, T> create)
    {
        var present = false;
        foreach (var file in files)
        {
            var name = path(file);
            if (Same(name, hidden)) continue;
            present |= Same(name, bundle);
            yield return file;
        }
        if (!present) yield return create(bundle);
    }

    /// <summary>
    /// Static overloads pass the folder as argument 0 and the pattern as argument 1.
    /// </summary>
    private static void StaticFiles(object[] __args, ref string[] __result)
    {
        if (Include(__args[0] as string, Pattern(__args, 1)))
            __result = WithBundle(__result, x => x, x => x).ToArray();
    }

    private static void StaticEnumerable(object[] __args, ref IEnumerable<string> __result)
    {
        if (Include(__args[0] as string, Pattern(__args, 1)))
            __result = WithBundle(__result, x => x, x => x);
    }

    /// <summary>
    /// DirectoryInfo overloads take the folder from the instance, so the pattern is argument 0.
    /// </summary>
    private static void InfoFiles(DirectoryInfo __instance, object[] __args, ref FileInfo[] __result)
    {
        if (Include(__instance.FullName, Pattern(__args, 0)))
            __result = WithBundle(__result, x => x.FullName, x => new FileInfo(x)).ToArray();
    }

    private static void InfoEnumerable(DirectoryInfo __instance, object[] __args,
        ref IEnumerable<FileInfo> __result)
    {
        if (Include(__instance.FullName, Pattern(__args, 0)))
            __result = WithBundle(__result, x => x.FullName, x => new FileInfo(x));
    }

    /// <summary>
    /// Fails if Install never set the variable in this process.
    /// </summary>
    internal static void Verify(string plugins)
    {
        var expected = Environment.GetEnvironmentVariable(DiscoveryKey);
        if (string.IsNullOrEmpty(expected)) throw new InvalidOperationException(
            PreloaderStatus.Describe("Mivanix's PLL biome was not prepared."));
        CheckVisible(plugins, expected);
    }

    /// <summary>
    /// The expected path must appear in the *.pll listing, and exactly one entry may carry the
    /// bundle's file name. For example, a listing of other.pll plus the managed path passes, but a
    /// leftover copy listed beside it fails.
    /// </summary>
    private static void CheckVisible(string plugins, string expected)
    {
        var files = Directory.GetFiles(RootFolder(plugins), "*.pll");
        if (!files.Contains(expected, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Mivanix is missing from PLL's biome search in BepInEx/plugins/PLL_Biomes.");
        if (files.Count(file => string.Equals(Path.GetFileName(file), BundleName, PathComparison)) != 1)
            throw new InvalidOperationException(
                "PLL would load two copies of Mivanix's biome. Remove the extra prototype-first-ridge.pll.");
    }

    /// <summary>
    /// A ".mivanix-owned" marker holds the hash of a copy placed in the folder. The visible file is
    /// deleted only if it still has that hash. If the hash differs, both the file and the marker
    /// stay. Nothing is deleted when the package folder is the discovery folder.
    /// </summary>
    internal static void RemoveLegacyCopy(string plugins, string package)
    {
        var main = RootFolder(plugins);
        var visible = Path.Combine(main, BundleName);
        var owned = visible + ".mivanix-owned";
        if (!File.Exists(owned)) return;
        if (package != null &&
            string.Equals(visible, Path.GetFullPath(Path.Combine(package, Folder, BundleName)),
                PathComparison)) return;
        var expected = File.ReadAllText(owned).Trim();
        if (File.Exists(visible))
        {
            if (!string.Equals(Hash(visible), expected, PathComparison)) return;
            File.Delete(visible);
        }
        File.Delete(owned);
    }

    private static string RootFolder(string plugins)
    {
        return Path.GetFullPath(Path.Combine(plugins, Folder));
    }

    private static void RequireBundle(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException(
                "Mivanix's biome bundle is missing at " + path + ". Reinstall Mivanix.");
        if (Hash(path) != ExpectedHash)
            throw new InvalidDataException(
                "Mivanix's biome bundle at " + path + " is damaged or from another version. Reinstall Mivanix.");
    }

    /// <summary>
    /// Returns 64 uppercase hex characters with the dashes removed, the same form as ExpectedHash.
    /// </summary>
    private static string Hash(string path)
    {
        using (var validator = System.Security.Cryptography.SHA256.Create())
        using (var contents = File.OpenRead(path))
            return BitConverter.ToString(validator.ComputeHash(contents)).Replace("-", "");
    }
}
