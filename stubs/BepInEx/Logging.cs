// Stand-in for BepInEx.Logging: ManualLogSource writes "[Level:Source] message" lines to Console.Out and raises
// LogWritten (level, source, message) so the host and tests can read what was logged.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public static event Action<LogLevel, string, string> LogWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void Log(LogLevel level, object data)
        {
            string message = data?.ToString() ?? "";
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + message);
            LogWritten?.Invoke(level, SourceName, message);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
