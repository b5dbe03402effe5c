using System;
using static System.Environment;

namespace MilaLioSolo
{
    internal static class PreloaderStatus
    {
        private const string RanKey = "MIVANIX_PRELOADER_RAN";
        private const string IssueKey = "MIVANIX_PRELOADER_ISSUE";

        internal static void MarkStarted() => SetEnvironmentVariable(RanKey, "1");

        internal static void Report(string message)
        {
            Console.WriteLine("[Mivanix] " + message);
            string? previous = GetEnvironmentVariable(IssueKey);
            SetEnvironmentVariable(IssueKey, string.IsNullOrEmpty(previous) ? message : previous + " " + message);
        }

        internal static string Describe(string failure)
        {
            if (GetEnvironmentVariable(RanKey) != "1") return failure + " Mivanix's preloader did not run. Install Mivanix with a mod manager, or copy its patchers folder into BepInEx/patchers.";
            string? issue = GetEnvironmentVariable(IssueKey);
            return failure + " " + (string.IsNullOrEmpty(issue) ? "See the [Mivanix] lines near the top of BepInEx/LogOutput.log." : issue);
        }
    }
}
