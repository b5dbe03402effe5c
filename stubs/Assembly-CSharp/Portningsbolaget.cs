// Stand-in for the game's platform library: the platform the game runs on, whether mods are loaded,
// and the random room names the game gives its Photon rooms (region, platform and mod flag, then a
// random code).
using System;
using System.Linq;
using Portningsbolaget.Platforms;

namespace Portningsbolaget.Platforms
{
    public enum Platform { Steam }

    public static class PlatformUtility
    {
        public static Platform CurrentPlatform => Platform.Steam;
    }
}

namespace Portningsbolaget
{
    public static class ModUtility
    {
        public static bool UsingMods => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BepInEx");
    }
}

namespace Portningsbolaget.Utilities
{
    public static class Utilities
    {
        const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        static readonly Random random = new Random();

        public static string CreateRandomName(string region, Platform platform, bool usingMods, bool privateRoom)
        {
            char[] code = new char[6];
            for (int i = 0; i < code.Length; i++) code[i] = Letters[random.Next(Letters.Length)];
            return region + "-" + platform.ToString().ToLowerInvariant() + (usingMods ? "-mods" : "") + (privateRoom ? "-private" : "") + "-" + new string(code);
        }
    }
}
