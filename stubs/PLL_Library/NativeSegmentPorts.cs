// Stand-in for the level loader's ports of the game's native segments. The caldera's rising tide
// stops at its ceiling: the highest of the tide's stages (the children of the segment's "Tide"). A
// segment without that tide is one the loader does not support.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PLL.Library
{
    public static class NativeSegmentPorts
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float CalderaTideCeiling(Transform caldera)
        {
            if (caldera == null) throw new ArgumentNullException(nameof(caldera));
            Transform tide = caldera.Find("Tide");
            if (tide == null) throw new InvalidOperationException("PEAK's Caldera tide is unsupported. Update PLL_Library.");
            return tide.Cast<Transform>().Max(stage => stage.position.y);
        }
    }
}
