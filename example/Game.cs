// The host's part: the game process that BepInEx runs in. It lays out a game folder from the build,
// runs the preloader patchers and the chain loader, loads the game's assets (Natives.cs) and scenes
// with frames between them, and plays a solo climb on the island (World.cs). Tests reuse it to play
// the game.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Game
{
    // The game folder the build lays out (artifacts/game).
    public static readonly string Build = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GameBuild").Value;

    public string Root { get; }
    public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
    Game(string root) { Root = root; }

    // A fresh game folder: the built one, an empty config folder, and no saved data.
    public static void LayOut(string root)
    {
        if (Directory.Exists(root)) Directory.Delete(root, true);
        foreach (string file in Directory.GetFiles(Build, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(root, Path.GetRelativePath(Build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
    }

    // Starts the game as a new process would: fresh engine and Photon client, the Mivanix
    // environment cleared, then the preloader, the chain loader and the game's assets. The layout step
    // may be changed between laying out and starting (prepare).
    public static Game Start(string root, Action<string> prepare = null)
    {
        Stop();
        foreach (string key in Environment.GetEnvironmentVariables().Keys.Cast<string>().Where(k => k.StartsWith("MIVANIX_") && k != "MIVANIX_DIAGNOSTICS").ToList())
            Environment.SetEnvironmentVariable(key, null);
        LayOut(root);
        prepare?.Invoke(root);
        FreshStatics(root);
        Engine.Reset(Path.Combine(root, "AppData"));
        PhotonHost.Reset();
        Steamworks.SteamHost.Reset();
        Preloader.Run(root);
        Chainloader.Start();
        Natives.Load();
        return new Game(root);
    }

    // The game's and the mods' static state as a new process has it: every static field back to its
    // default, then each type's static initializer run again.
    static void FreshStatics(string root)
    {
        string mods = Path.GetFullPath(Path.Combine(root, "BepInEx")) + Path.DirectorySeparatorChar;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.IsDynamic || !(assembly.Location.StartsWith(mods))) continue;
            foreach (Type type in assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsLiteral && !field.IsInitOnly) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                type.TypeInitializer?.Invoke(null, null);
            }
        }
    }

    // Ends the process: every object is destroyed and every patch removed.
    public static void Stop()
    {
        Engine.Reset(Application.persistentDataPath);
        new Harmony("host").UnpatchAll();
    }

    public void Load(string scene, int frames = 30)
    {
        SceneManager.LoadScene(scene);
        Engine.Frames(frames);
    }

    // A solo climb as the game starts one: Title, Airport, an offline room, then the island scene with
    // its content, and frames until the prepared map is assembled.
    public Game Solo(int frames = 20)
    {
        Load("Title", 2);
        Load("Airport", 2);
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("solo");
        Load("WilIsland", 1);
        World.BuildIsland();
        Engine.Frames(frames);
        return this;
    }
}
