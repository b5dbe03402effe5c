// The start: lays out a game folder from the build, runs the preloader patchers, starts the chain
// loader, then plays a solo climb: Title, Airport, an offline room, the island with its content, the
// local player spawned at the formation root, then 60 s of game time. The BepInEx log goes to the
// console as it is written, and to <game>/BepInEx/LogOutput.log.
using System.IO;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "mivanix-game");
        Game game = Game.Start(root);
        game.Solo();
        World.Spawn();
        Engine.Frames(1200, 0.05f);
        Game.Stop();
    }
}
