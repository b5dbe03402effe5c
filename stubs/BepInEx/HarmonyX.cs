// Stand-in for the member that BepInEx's Harmony build (HarmonyX) adds over Lib.Harmony: UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
