using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using EventArgs = System.EventArgs;
using Guid = System.Guid;
using Path = System.IO.Path;
using StringComparison = System.StringComparison;

namespace MilaLioSolo
{
    internal static class ReleaseRoute
    {
        private const string Layout = "Beach > Tropics > prototype/first-ridge > Volcano > Nadir";
        private const string ProfileRouteKey = "MIVANIX_PLL_ROUTE_CONFIG";
        private const string Schema = "29";
        private static string? original, overlay;

        internal static void Install(string configRoot)
        {
            original = Path.GetFullPath(Path.Combine(configRoot, "AF", "PLL_Library", "config.cfg"));
            string folder = Path.GetDirectoryName(original)!;
            Directory.CreateDirectory(folder);
            overlay = Path.Combine(folder, ".mivanix-route-" + Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                ConfigFile? settings = ProfileSettings();
                if (settings == null)
                {
                    settings = new ConfigFile(overlay, saveOnInit: false) { SaveOnConfigSet = false };
                    settings.Bind("Version", "SchemaRevision", Schema);
                }
                settings.Bind("Map", "LayoutOrder", Layout).Value = Layout;
                settings.Bind("Map", "DoOrder", true).Value = true;
                settings.Bind("Map", "Generative Map", false).Value = false;
                settings.Bind("Map", "InfiniteMap", false).Value = false;
                settings.Save();
                ConstructorInfo constructor = typeof(ConfigFile).GetConstructor(new[] { typeof(string), typeof(bool), typeof(BepInEx.BepInPlugin) })
                    ?? throw new MissingMethodException(typeof(ConfigFile).FullName, ".ctor");
                MethodInfo redirect = AccessTools.DeclaredMethod(typeof(ReleaseRoute), nameof(RedirectConfig));
                new Harmony("local.peak.mivanix.profile-route").Patch(constructor, prefix: new HarmonyMethod(redirect));
                Environment.SetEnvironmentVariable(ProfileRouteKey, overlay);
                AppDomain.CurrentDomain.ProcessExit += (_, __) => RemoveOverlay();
                Console.WriteLine("[Mivanix] Prepared the PLL route before plugin startup.");
            }
            catch
            {
                RemoveOverlay();
                throw;
            }
        }

        private static ConfigFile? ProfileSettings()
        {
            if (!File.Exists(original)) return null;
            string problem;
            try
            {
                File.Copy(original!, overlay!);
                File.SetAttributes(overlay!, FileAttributes.Normal);
                ConfigFile settings = new ConfigFile(overlay!, saveOnInit: false) { SaveOnConfigSet = false };
                string savedSchema = settings.Bind("Version", "SchemaRevision", Schema).Value;
                if (savedSchema == Schema) return settings;
                problem = "use PLL config schema " + savedSchema + " instead of " + Schema;
            }
            catch (Exception error)
            {
                problem = "could not be read (" + error.Message + ")";
            }
            RemoveOverlay();
            Console.WriteLine("[Mivanix] The profile's saved PLL settings " + problem + ". Mivanix uses PLL's defaults with its route for this session and leaves the saved file unchanged.");
            return null;
        }

        private static void RedirectConfig(ref string __0)
        {
            if (!string.IsNullOrEmpty(__0) && string.Equals(Path.GetFullPath(__0), original, StringComparison.OrdinalIgnoreCase)) __0 = overlay!;
        }

        internal static void Verify(ConfigEntry<string> layout, ConfigEntry<bool>? order, ConfigEntry<bool>? generative, ConfigEntry<bool>? infinite)
        {
            string? expected = Environment.GetEnvironmentVariable(ProfileRouteKey);
            if (!string.IsNullOrEmpty(expected) && layout?.ConfigFile.ConfigFilePath == expected && layout.Value == Layout && order?.Value == true && generative?.Value == false && infinite?.Value == false) return;
            throw new InvalidOperationException(PreloaderStatus.Describe("PLL did not load Mivanix's route."));
        }

        private static void RemoveOverlay()
        {
            if (overlay == null) return;
            try { File.Delete(overlay); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
