// The start: lays out a game folder from the build, runs the preloader patchers, starts the chain
// loader, then loads the scenes Title, Airport and WilIsland in turn with frames between them. The
// BepInEx log goes to the console as it is written, and to <game>/BepInEx/LogOutput.log.
using System.IO;

public static class Program
{
    public static void Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "mivanix-game");
        Game game = Game.Start(root);
        foreach (string scene in new[] { "Title", "Airport", "WilIsland" }) game.Load(scene, 120);
        Game.Stop();
    }
}
