// Helpers for the tests: one game folder per test process, where the start (example/Game.cs) plays
// the game afresh for each test, with frames run as the engine would.
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Session
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mivanix-tests-" + System.Environment.ProcessId);
    public static string Plugins => Path.Combine(Root, "BepInEx", "plugins");
    // A file of a part's plug-in folder in the game folder laid out at root.
    public static string PluginFile(string root, string part, string file) => Path.Combine(root, "BepInEx", "plugins", "Mivanix", part, file);

    // Plug-in types a test names are loaded from the test game folder, as the chain loader loads
    // them, even before the first game starts.
    [ModuleInitializer]
    internal static void ResolvePlugins() => AssemblyLoadContext.Default.Resolving += (context, name) =>
    {
        if (!Directory.Exists(Plugins)) Game.LayOut(Root);
        string dll = Directory.GetFiles(Path.Combine(Root, "BepInEx"), name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
        return dll == null ? null : context.LoadFromAssemblyPath(dll);
    };

    public static Game Start(System.Action<string> prepare = null) => Game.Start(Root, prepare);
    // The start's solo climb (Game.Solo) in the test game folder.
    public static Game Solo(int frames = 20, System.Action<string> prepare = null) => Start(prepare).Solo(frames);
    public static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(Plugins, "Mivanix", "MilaLioGeneratedData", name));
    public static void Frames(int count = 1) => Engine.Frames(count);

    // A test with the plug-ins' diagnostic files switched on (MIVANIX_DIAGNOSTICS), off again after.
    public static void Diagnosed(System.Action test)
    {
        System.Environment.SetEnvironmentVariable("MIVANIX_DIAGNOSTICS", "1");
        try { test(); } finally { System.Environment.SetEnvironmentVariable("MIVANIX_DIAGNOSTICS", null); }
    }
}
