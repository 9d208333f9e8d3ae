// Stand-in for BepInEx.Logging: LogLevel, ManualLogSource and the Logger hub. Each line goes to the
// console as "[Level:Source] text" and into Logger.History, which tests read.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void Dispose() { }
    }

    public static class Logger
    {
        /// <summary>Every line logged, as "[Level:Source] text".</summary>
        public static List<string> History { get; } = new List<string>();
        public static bool WriteToConsole { get; set; } = true;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        /// <summary>
        /// Every level goes to History and the console in this stub, whereas BepInEx hands each log
        /// event to its registered listeners, which filter by level.
        /// </summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level}:{source}] {data}";
            lock (History) History.Add(line);
            if (WriteToConsole) Console.WriteLine(line);
        }
    }
}
