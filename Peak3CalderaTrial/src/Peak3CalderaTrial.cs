/*
 * Patches one library method at load so a single known exception from it is swallowed while other
 * exceptions still propagate. Awake finds the target by name, stops with a warning if the type or
 * method is missing, and otherwise attaches OnCalderaException as a Harmony finalizer.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;

[BepInPlugin("local.peak3.caldera.trial", "PEAK 3 Caldera Trial", "0.1.0")]
[BepInDependency("af.pll.library", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Peak3CalderaTrial : BaseUnityPlugin
{
    /// <summary>
    /// Matching uses the exact message text, so any change in the library's wording ends the
    /// suppression.
    /// </summary>
    private const string ExactError =
        "PEAK's Caldera tide is unsupported. Update PLL_Library.";
    private static ManualLogSource trialLog;
    private static int suppressed;
    private void Awake()
    {
        trialLog = Logger;
        var type = AccessTools.TypeByName("PLL.Library.NativeSegmentPorts");
        if (type == null)
        {
            Logger.LogWarning("Caldera trial inactive: target type not found.");
            return;
        }
        var method = AccessTools.DeclaredMethod(type, "CalderaTideCeiling");
        if (method == null)
        {
            Logger.LogWarning("Caldera trial inactive: target method not found.");
            return;
        }

        var finalizer = typeof(Peak3CalderaTrial).GetMethod(
            nameof(OnCalderaException),
            BindingFlags.Static | BindingFlags.NonPublic);
        var harmony = new Harmony("local.peak3.caldera.trial");
        harmony.Patch(method, finalizer: new HarmonyMethod(finalizer));
        Logger.LogInfo("Caldera trial active. Method returns " +
            method.ReturnType.FullName + ".");
    }

    /// <summary>
    /// Harmony passes the thrown exception, or null on a normal return; returning null swallows it,
    /// and returning it lets it be rethrown.
    /// </summary>
    private static Exception OnCalderaException(Exception __exception)
    {
        if (__exception == null || !(__exception is InvalidOperationException) ||
            __exception.Message != ExactError)
        {
            return __exception;
        }
        // The post-increment sees zero only on the first suppression, so the warning is logged
        // once per run.
        if (suppressed++ == 0)
        {
            trialLog.LogWarning("Suppressed the known Caldera tide " +
                "compatibility check for this local run. Caldera is absent " +
                "from the selected route.");
        }
        return null;
    }
}
