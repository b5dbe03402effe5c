// Stand-in for the level-loader plug-in (BepInEx id af.pll.library): it reads its config
// (BepInEx/config/AF/PLL_Library/config.cfg) and exposes the route settings as FileManager.*, and it
// finds the biome bundles by listing BepInEx/plugins/PLL_Biomes/*.pll, accepting full paths that lie
// outside that folder. Building the biomes into the island is the game's part and is not done here.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PLL.Library
{
    [BepInPlugin("af.pll.library", "PLL Library", "5.9.10")]
    public sealed class PllPlugin : BaseUnityPlugin
    {
        public static readonly List<string> Biomes = new List<string>();

        void Awake()
        {
            ConfigFile config = new ConfigFile(Path.Combine(Paths.ConfigPath, "AF", "PLL_Library", "config.cfg"), true, Info.Metadata);
            config.Bind("Version", "SchemaRevision", "29");
            FileManager.LayoutOrder = config.Bind("Map", "LayoutOrder", "Beach > Tropics > Alpine > Volcano > Nadir");
            FileManager.DoOrder = config.Bind("Map", "DoOrder", false);
            FileManager.GenerativeMap = config.Bind("Map", "Generative Map", true);
            FileManager.InfiniteMap = config.Bind("Map", "InfiniteMap", false);
            Biomes.Clear();
            string folder = Path.Combine(Paths.PluginPath, "PLL_Biomes");
            if (Directory.Exists(folder))
                foreach (string bundle in Directory.GetFiles(folder, "*.pll")) { Biomes.Add(Path.GetFullPath(bundle)); Logger.LogInfo("Found biome bundle " + bundle); }
        }
    }

    public static class FileManager
    {
        public static ConfigEntry<string> LayoutOrder;
        public static ConfigEntry<bool> DoOrder, GenerativeMap, InfiniteMap;
    }

    public sealed class BiomeIdentifier
    {
        public BiomeIdentifier(string value) { Value = value; }
        public string Value { get; }
    }

    // A biome the loader knows; its title is the one shown on entering it.
    public sealed class PllBiomeDefinition : ScriptableObject
    {
        public BiomeIdentifier BiomeId { get; set; }
        public string title;
        public string DisplayTitle { [MethodImpl(MethodImplOptions.NoInlining)] get => title; }
    }
}
