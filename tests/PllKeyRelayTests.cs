using System.Collections.Generic;
using System.IO;
using Peak3PllKeyRelay;
using Xunit;

public class PllKeyRelayTests
{
    [Fact]
    public void EnabledRelayStaysInactiveOnAnotherPllBuildAndRecordsWhy()
    {
        Game game = Session.Start(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", "local.peak3.pll.keyrelay.cfg"),
            "[Relay]\nEnabled = true\nKeys = af.pll.library/admission, PhotonRoom\n"));
        Assert.Contains("PLL key relay inactive: different PLL build.", game.Log);
        string events = File.ReadAllText(Path.Combine(game.Root, "AppData", "Mivanix", "pll-key-relay.jsonl"));
        Assert.Contains("\"event\":\"rejected-keys\",\"key\":\"PhotonRoom\"", events);
        Assert.Contains("\"event\":\"inactive\",\"key\":\"different PLL build\"", events);
    }

    [Fact]
    public void MirrorAndReadRulesBehindTheBuildCheck()
    {
        Session.Start();
        Rules();
    }

    // Peak3PllKeyRelay is loaded from the game folder once the game has started.
    static void Rules()
    {
        List<string> rejected = new List<string>();
        HashSet<string> keys = KeyRelayPolicy.ParseKeys(" af.pll.library/admission,,af.pll.library/, af.pll.library/admission,other/key", rejected);
        Assert.Equal(new[] { "af.pll.library/admission" }, keys);
        Assert.Equal(new[] { "af.pll.library/", "other/key" }, rejected);
        Assert.False(KeyRelayPolicy.Eligible("af.pll.library/" + new string('k', 120)));

        Assert.Equal("relay_61662e706c6c2e6c6962726172792f61", KeyRelayPolicy.Alias("af.pll.library/a"));

        Assert.True(KeyRelayPolicy.MirrorLobbyWrite(true, true, true, 0));
        Assert.False(KeyRelayPolicy.MirrorLobbyWrite(true, false, true, 0));
        Assert.True(KeyRelayPolicy.MirrorMemberWrite(true, true, 0));
        Assert.False(KeyRelayPolicy.MirrorMemberWrite(true, false, 0));

        Assert.Equal(RelayRead.UseRelay, KeyRelayPolicy.Decide("", "open"));
        Assert.Equal(RelayRead.Missing, KeyRelayPolicy.Decide("", ""));
        Assert.Equal(RelayRead.UseNative, KeyRelayPolicy.Decide(null, "open"));
        Assert.Equal(RelayRead.UseNative, KeyRelayPolicy.Decide("open", "open"));
        Assert.Equal(RelayRead.MismatchKeepNative, KeyRelayPolicy.Decide("closed", "open"));
    }
}
