// Stand-in for BepInEx.Logging: every source writes "[Level:Source] message" to the console and to
// BepInEx/LogOutput.log; Unity's Debug messages and the preloader's console lines go to the same log.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data?.ToString() ?? "null");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        static readonly object gate = new object();
        static TextWriter console = Console.Out;
        static string file;
        static bool captured;

        // Host side: starts a fresh LogOutput.log and sends console output there too, as BepInEx does.
        internal static void Start(string path)
        {
            lock (gate)
            {
                file = path;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "");
                if (!captured) { captured = true; console = Console.Out; Console.SetOut(new ConsoleCapture()); }
            }
            UnityEngine.Application.logMessageReceived -= UnityLog;
            UnityEngine.Application.logMessageReceived += UnityLog;
        }

        static void UnityLog(string condition, string stackTrace, UnityEngine.LogType type)
        {
            LogLevel level = type == UnityEngine.LogType.Warning ? LogLevel.Warning : type == UnityEngine.LogType.Log ? LogLevel.Info : LogLevel.Error;
            Write(level, "Unity Log", string.IsNullOrEmpty(stackTrace) ? condition : condition + Environment.NewLine + stackTrace);
        }

        internal static void Write(LogLevel level, string source, string text) => Raw("[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + text);

        static void Raw(string line)
        {
            lock (gate)
            {
                console.WriteLine(line);
                if (file != null) File.AppendAllText(file, line + Environment.NewLine);
            }
        }

        sealed class ConsoleCapture : TextWriter
        {
            readonly StringBuilder pending = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value)
            {
                lock (gate)
                {
                    if (value == '\n') { Raw(pending.ToString().TrimEnd('\r')); pending.Clear(); }
                    else pending.Append(value);
                }
            }
        }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
