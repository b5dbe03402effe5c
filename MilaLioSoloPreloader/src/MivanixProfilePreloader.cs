using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mono.Cecil;

public static class MivanixProfilePreloader
{
    public static IEnumerable<string> TargetDLLs => Array.Empty<string>();

    public static void Patch(AssemblyDefinition assembly)
    {
    }

    public static void Initialize()
    {
        MilaLioSolo.PreloaderStatus.MarkStarted();
        string plugins = Paths.PluginPath;
        string? package;
        try { package = FindPackage(plugins); }
        catch (Exception error) { MilaLioSolo.PreloaderStatus.Report(error.Message); return; }
        if (package == null) MilaLioSolo.PreloaderStatus.Report("Could not find Mivanix's MivanixSolo and PLL_Biomes folders in BepInEx/plugins. Reinstall Mivanix.");
        try { MilaLioSolo.ProfileBiome.RemoveLegacyCopy(plugins, package); }
        catch (Exception error) { Console.WriteLine("[Mivanix] Could not remove the copy staged by Mivanix 1.0.3 or earlier: " + error.Message); }
        if (package == null) return;
        try { MilaLioSolo.ProfileBiome.Install(plugins, package); }
        catch (Exception error) { MilaLioSolo.PreloaderStatus.Report("Could not prepare the PLL biome: " + error.Message); }
        try { MilaLioSolo.ReleaseRoute.Install(Paths.ConfigPath); }
        catch (Exception error) { MilaLioSolo.PreloaderStatus.Report("Could not prepare the PLL route: " + error.Message); }
    }

    private static string? FindPackage(string plugins)
    {
        string[] found = new[] { plugins }.Concat(Directory.EnumerateDirectories(plugins))
            .Where(HasPackage).ToArray();
        if (found.Length > 1) throw new InvalidOperationException("Found more than one Mivanix install in BepInEx/plugins (" + string.Join(", ", found.Select(Describe)) + "). Keep one and remove the other.");
        return found.FirstOrDefault();
    }

    private static string Describe(string folder) => string.Equals(Path.GetFullPath(folder), Path.GetFullPath(Paths.PluginPath), StringComparison.OrdinalIgnoreCase) ? "a manual install" : Path.GetFileName(folder);

    private static bool HasPackage(string folder) => File.Exists(Path.Combine(folder, "MivanixSolo", "MilaLioSolo.dll")) && File.Exists(Path.Combine(folder, "PLL_Biomes", "prototype-first-ridge.pll"));
}
