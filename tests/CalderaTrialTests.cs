using System;
using System.Linq;
using PLL.Library;
using UnityEngine;
using Xunit;

public class CalderaTrialTests
{
    // The loader's call; PLL_Library is loaded from the game folder once the game has started.
    static float Ceiling(Transform caldera) => NativeSegmentPorts.CalderaTideCeiling(caldera);
    const string Suppressed = "Suppressed the known Caldera tide compatibility check for this local run.";

    [Fact]
    public void FinalizerSwallowsOnlyTheUnsupportedTideOnceWarnedAndLetsOtherErrorsThrough()
    {
        Game game = Session.Start();
        game.Load("WilIsland", 1);
        Assert.Contains("Caldera trial active. Method returns System.Single.", game.Log);

        // The loader reads the ceiling of a caldera without the tide it knows, twice: no error, one warning.
        Transform caldera = new GameObject("Caldera").transform;
        Assert.Equal(0f, Ceiling(caldera));
        Assert.Equal(0f, Ceiling(caldera));
        Assert.Single(game.Log.Split('\n'), line => line.Contains(Suppressed));

        // Other failures still reach the loader: a tide with no stages, and no segment at all.
        Transform tide = World.Node("Tide", caldera).transform;
        Assert.Throws<InvalidOperationException>(() => Ceiling(caldera));
        Assert.Throws<ArgumentNullException>(() => Ceiling(null));
        World.Node("Stage", tide, new Vector3(0, 42f, 0));
        Assert.Equal(42f, Ceiling(caldera));
    }
}
