// Helpers that play the game's part for the tests: one game folder per test process, started afresh
// by each test, with frames run as the engine would.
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

    // The game's items are loaded with the game (Items.cs).
    public static Game Start(System.Action<string> prepare = null) { Game game = Game.Start(Root, prepare); Items.Natives(); return game; }
    public static void Frames(int count = 1) => Engine.Frames(count);

    // A test with the plug-ins' diagnostic files switched on (MIVANIX_DIAGNOSTICS), off again after.
    public static void Diagnosed(System.Action test)
    {
        System.Environment.SetEnvironmentVariable("MIVANIX_DIAGNOSTICS", "1");
        try { test(); } finally { System.Environment.SetEnvironmentVariable("MIVANIX_DIAGNOSTICS", null); }
    }
}
