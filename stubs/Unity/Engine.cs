// Stand-in for Unity's Time, Input (keys the host presses for one frame), KeyCode, Debug, Application, Sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 30f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 30f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    /// <summary>Keys the host holds (Held) or presses for the next frame (Press).</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static void Press(KeyCode key) { down.Add(key); Held.Add(key); }
        internal static void EndFrame() { foreach (KeyCode key in down) Held.Remove(key); down.Clear(); }
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Debug
    {
        /// <summary>
        /// Log, LogWarning and LogError only write to the console and never raise
        /// Application.logMessageReceived, unlike Unity, where every logged message raises it; in
        /// this stub only LogException reports.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
            Application.Report(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public static string version { get; set; } = "0.221.4";
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Report(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public sealed class Sprite : Object
    {
        public Sprite() { }
        public Sprite(string name) { this.name = name; }
    }
}
