// Helpers that play the game's part for the tests: one game folder per test process, started afresh
// by each test, with frames run as the engine would.
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Session
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "mivanix-tests-" + System.Environment.ProcessId);
    public static string Plugins => Path.Combine(Root, "BepInEx", "plugins");

    public static Game Start(System.Action<string> prepare = null) => Game.Start(Root, prepare);
    public static void Frames(int count = 1) => Engine.Frames(count);
}
