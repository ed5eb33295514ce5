// Stand-in for Unity's UnityEngine.Application, Screen, SleepTimeout and Time (engine core), written for this project.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static string _persistentDataPath = "";
        internal static string _version = "";

        public static string persistentDataPath => _persistentDataPath;
        public static string version => _version;
        public static int targetFrameRate { get; set; } = -1;

        public static event LogCallback logMessageReceived;
        public static event Action<string> deepLinkActivated;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);

        // As a browser would: the page is fetched once in the background; its answer is not looked at.
        public static void OpenURL(string url)
        {
            Debug.Log("Application.OpenURL: " + url);
            Task.Run(async () =>
            {
                try
                {
                    using var response = await UnityWebRequest.Http.GetAsync(url);
                }
                catch (Exception)
                {
                    // A browser shows its error page; nobody here reads it.
                }
            });
        }

        public static void Quit() => EngineHost.QuitRequested = true;
    }

    public static class Screen
    {
        public static int width { get; internal set; }
        public static int height { get; internal set; }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        /// <summary>
        /// Unlike Unity, where realtimeSinceStartup only counts from the application's start, this
        /// also restarts that clock, so it counts from the last Reset.
        /// </summary>
        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
            _clock.Restart();
        }

        /// <summary>
        /// Unlike Unity, this stub has no timeScale, so deltaTime is the step given here, unscaled.
        /// </summary>
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
        }
    }
}
