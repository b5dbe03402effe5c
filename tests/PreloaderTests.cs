using System.IO;
using System.Linq;
using PLL.Library;
using Xunit;

public class PreloaderTests
{
    static string Biomes => Path.Combine(Session.Plugins, "PLL_Biomes");
    static string Copy => Path.Combine(Biomes, "prototype-first-ridge.pll");
    static string Packaged => Path.Combine(Session.Plugins, "Mivanix", "PLL_Biomes", "prototype-first-ridge.pll");
    const string Loaded = "PLL loaded the Mivanix route before startup.";

    [Fact]
    public void EveryListingOfPllBiomesShowsThePackagedBundleInsteadOfAStrangeCopy()
    {
        string other = Path.Combine(Biomes, "alpine.pll");
        Game game = Session.Start(root => { Directory.CreateDirectory(Biomes); File.WriteAllText(Copy, "another mod's bundle"); File.WriteAllText(other, ""); });
        string[] expected = { Packaged, other };
        Assert.Equal(expected, Directory.GetFiles(Biomes, "*.pll").OrderBy(f => f));
        Assert.Equal(expected, Directory.EnumerateFiles(Biomes).OrderBy(f => f));
        Assert.Equal(expected, new DirectoryInfo(Biomes).GetFiles().Select(f => f.FullName).OrderBy(f => f));
        Assert.Equal(new[] { Packaged }, new DirectoryInfo(Biomes + "/").EnumerateFiles("PROTO*").Select(f => f.FullName));
        Assert.Empty(Directory.GetFiles(Biomes, "*.txt"));
        Assert.Equal(expected, PllPlugin.Biomes.OrderBy(f => f));
        Assert.Contains("[Mivanix] Ignored a different prototype-first-ridge.pll in PLL_Biomes. Delete " + Copy + " unless another mod needs it.", game.Log);
        Assert.Contains(Loaded, game.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LegacyCopyIsRemovedOnlyWhenItsMarkerHoldsItsHash(bool matching)
    {
        Game game = Session.Start(root =>
        {
            Directory.CreateDirectory(Biomes);
            File.Copy(Packaged, Copy);
            File.WriteAllText(Copy + ".mivanix-owned", matching ? Rooms.Hash(File.ReadAllBytes(Copy)).ToLowerInvariant() + "\n" : new string('0', 64));
        });
        Assert.Equal(!matching, File.Exists(Copy));
        Assert.Equal(!matching, File.Exists(Copy + ".mivanix-owned"));
        Assert.Equal(matching ? Packaged : Copy, Assert.Single(PllPlugin.Biomes));
        Assert.Contains(Loaded, game.Log);
    }

    [Theory]
    [InlineData("29", null)]
    [InlineData("28", "[Mivanix] The profile's saved PLL settings use PLL config schema 28 instead of 29. Mivanix uses PLL's defaults with its route for this session and leaves the saved file unchanged.")]
    public void RouteOverlayLeavesTheSavedConfigAndKeepsOnlyASameSchemaOnesOtherSettings(string schema, string notice)
    {
        string saved = "[Version]\nSchemaRevision = " + schema + "\n\n[Map]\nLayoutOrder = Beach > Alpine\nDoOrder = false\nLoadingScreens = off\n";
        string path = Path.Combine(Session.Root, "BepInEx", "config", "AF", "PLL_Library", "config.cfg");
        Game game = Session.Start(root => { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, saved); });
        Assert.Equal(saved, File.ReadAllText(path));
        Assert.Equal("Beach > Tropics > prototype/first-ridge > Volcano > Nadir", FileManager.LayoutOrder.Value);
        Assert.True(FileManager.DoOrder.Value && !FileManager.GenerativeMap.Value && !FileManager.InfiniteMap.Value);
        string overlay = FileManager.LayoutOrder.ConfigFile.ConfigFilePath;
        Assert.Matches(@"\.mivanix-route-[0-9a-f]{32}\.cfg$", overlay);
        Assert.Equal(notice == null, File.ReadAllText(overlay).Contains("LoadingScreens = off"));
        if (notice != null) Assert.Contains(notice, game.Log);
        Assert.Contains(Loaded, game.Log);
    }

    [Theory]
    [InlineData("damaged", "Could not prepare the PLL biome: Mivanix's biome bundle at ")]
    [InlineData("twice", "Found more than one Mivanix install in BepInEx/plugins (a manual install, Mivanix). Keep one and remove the other.")]
    [InlineData("no preloader", "Mivanix's preloader did not run. Install Mivanix with a mod manager, or copy its patchers folder into BepInEx/patchers.")]
    public void PreloaderProblemsReachThePluginsFailureNotice(string fault, string reason)
    {
        Game game = Session.Start(root =>
        {
            if (fault == "damaged") File.AppendAllText(Packaged, "!");
            if (fault == "twice") { Directory.CreateDirectory(Path.Combine(Session.Plugins, "MivanixSolo")); File.Copy(Path.Combine(Session.Plugins, "Mivanix", "MivanixSolo", "MilaLioSolo.dll"), Path.Combine(Session.Plugins, "MivanixSolo", "MilaLioSolo.dll")); Directory.CreateDirectory(Biomes); File.Copy(Packaged, Copy); }
            if (fault == "no preloader") Directory.Delete(Path.Combine(root, "BepInEx", "patchers"), true);
        });
        game.Load("Airport", 2);
        Assert.StartsWith("Mivanix 1.0.7 failed to load: Mivanix's PLL biome was not prepared. " + reason, Rooms.Notice);
    }
}
