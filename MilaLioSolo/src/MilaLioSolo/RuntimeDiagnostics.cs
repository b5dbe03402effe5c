using System;

namespace MilaLioSolo
{
    /// <summary>
    /// The switch for the periodic diagnostic files every Mivanix plugin writes under
    /// persistentDataPath/Mivanix; set MIVANIX_DIAGNOSTICS=1 to turn them on.
    /// </summary>
    public static class RuntimeDiagnostics
    {
        public static bool PeriodicSnapshots => Environment.GetEnvironmentVariable("MIVANIX_DIAGNOSTICS") == "1";
    }
}
