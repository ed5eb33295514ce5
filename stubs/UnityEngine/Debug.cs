// Stand-in for Unity's UnityEngine.Debug and LogType (engine core), written for this project.
// Each message is one line on standard output, "[Level] message", and goes to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, Text(message), Environment.StackTrace);
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message), Environment.StackTrace);
        public static void LogError(object message) => Write(LogType.Error, Text(message), Environment.StackTrace);

        public static void LogException(Exception exception) =>
            Write(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");

        // Nothing is drawn here: a player build draws no debug lines either.
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest)
        {
        }

        static string Text(object message) => message?.ToString() ?? "Null";

        static void Write(LogType type, string condition, string stackTrace)
        {
            string line = $"[{type}] {condition.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ')}";
            lock (Console.Out)
            {
                Console.Out.WriteLine(line);
            }
            EngineHost.RunOnMainThread(() => Application.RaiseLog(condition, stackTrace, type));
        }
    }
}
