using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests
{
    [Fact]
    public void PreloaderPreparesBiomeAndRouteThenPluginLoadsTheRoute()
    {
        Game game = Session.Start();
        game.Load("Title");
        string log = game.Log;
        int exposed = log.IndexOf("[Mivanix] Exposed the managed package bundle to PLL_Biomes without a copy.");
        int route = log.IndexOf("[Mivanix] Prepared the PLL route before plugin startup.");
        int loaded = log.IndexOf("PLL loaded the Mivanix route before startup.");
        Assert.True(exposed >= 0 && route > exposed && loaded > route, log);
        Assert.DoesNotContain("failed to load", log);
        Assert.False(File.Exists(Path.Combine(Session.Plugins, "PLL_Biomes", "prototype-first-ridge.pll")));
    }

    [Fact]
    public void MissingBiomeBundleBecomesTheFailureNotice()
    {
        Game game = Session.Start(root => File.Delete(Session.PluginFile(root, "PLL_Biomes", "prototype-first-ridge.pll")));
        game.Load("Airport");
        Text notice = Object.FindObjectsByType<Text>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single(t => t.transform.parent.name == "Mivanix Load Notice");
        Assert.StartsWith("Mivanix 1.0.7 failed to load: Mivanix's PLL biome was not prepared. Could not find Mivanix's MivanixSolo and PLL_Biomes folders", notice.text);
        Assert.EndsWith("Details: BepInEx/LogOutput.log.", notice.text);
    }
}
