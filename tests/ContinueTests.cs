using System.IO;
using System.Linq;
using System.Security.Cryptography;
using MilaLioSolo;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ContinueTests
{
    static string Record(string name) => Path.Combine(Application.persistentDataPath, "Mivanix", name);
    static string Hash(byte[] bytes) => System.Convert.ToHexString(SHA256.HashData(bytes));
    // The plug-in's own members, reached once the chain loader has loaded it.
    static bool Ready() => SoloGenerationPlugin.LocalMapReady;
    static string Last() => ContinueCosmetics.Last;
    static CharacterCustomizationData Cosmetics => GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;

    // A solo climb saved on the custom biome with the player wearing skin 4 and hat 7; returns the game
    // back at the title with a fresh session's services (no cosmetics loaded yet).
    static Game SavedClimb()
    {
        Game game = Session.Solo();
        new GameObject("GameHandler").AddComponent<GameHandler>();
        World.Spawn();
        Engine.Frames(2);
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData = new CharacterCustomizationData { currentSkin = 4, currentHat = 7 };
        Quicksave.SaveNow();
        game.Load("Title", 2);
        new GameObject("GameHandler").AddComponent<GameHandler>();
        return game;
    }

    // Continue from the title: the island loads, the biome is built, the local player appears.
    static CharacterCustomization Continue()
    {
        Quicksave.LoadSavedGameScene();
        Engine.Frames(1);
        World.BuildIsland();
        Engine.Frames(20);
        Character scout = World.Spawn();
        Engine.Frames(3);
        return scout.refs.customization;
    }

    [Fact]
    public void SaveRecordsMapAndCosmeticsAndContinueRestoresThemWithoutTheSteamFetch()
    {
        try
        {
            Game game = SavedClimb();
            string save = Hash(File.ReadAllBytes(Quicksave.SavePath));
            string map = File.ReadAllText(Record("continue-map.json")), cosmetics = File.ReadAllText(Record("continue-cosmetics.json"));
            Assert.Contains("\"saveHash\":\"" + save + "\"", map);
            Assert.Contains("\"name\":\"Bundled Mivanix\"", map);
            Assert.Contains("\"saveHash\":\"" + save + "\"", cosmetics);
            Assert.Contains("\"currentSkin\":4", cosmetics);

            CharacterCustomization customization = Continue();
            Assert.True(Ready(), game.Log);
            Assert.Contains("Selected Mivanix map: Bundled Mivanix [" + Hash(Session.Data("manifest.pfm")) + "]", game.Log);
            Assert.Equal(0, customization.steamFetches);
            Assert.Equal((4, 7), (Cosmetics.currentSkin, Cosmetics.currentHat));
            Assert.Equal("restored native cosmetic snapshot; skin=4", Last());
        }
        finally { Quicksave.ShouldUseSaveData = false; }
    }

    // A save rewritten without the plug-in blocks Continue with a notice and keeps the native
    // appearance; a save with no records at all continues on the bundled map.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ContinueWithAForeignSaveBlocksOrFallsBack(bool rewritten)
    {
        try
        {
            Game game = SavedClimb();
            if (rewritten) File.AppendAllText(Quicksave.SavePath, " ");
            else { File.Delete(Record("continue-map.json")); File.Delete(Record("continue-cosmetics.json")); }
            CharacterCustomization customization = Continue();
            Assert.Equal(1, customization.steamFetches);
            Assert.Equal(0, Cosmetics.currentSkin);
            Text notice = Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(t => t.transform.parent.name == "Mivanix Load Notice");
            Assert.Equal(rewritten, !Ready());
            if (rewritten) Assert.Equal("Mivanix Continue map record does not match this save. Restore the matching save and map record, or start a new run.", notice.text);
            else Assert.Null(notice);
        }
        finally { Quicksave.ShouldUseSaveData = false; }
    }
}
