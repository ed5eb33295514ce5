// The Player: the start of the game here. It plays the engine's part: boots the engine stand-in, sets the
// project's settings, registers the Resources, builds the scene, runs frames in real time and reads the
// user's commands from standard input, one a line.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

public static class Program
{
    public const int ScreenWidth = 1280, ScreenHeight = 720;

    public static int Main(string[] args)
    {
        string data = Path.Combine(Path.GetTempPath(), "zalvinor-player"), version = "1.0.0";
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--data") data = args[i + 1];
            if (args[i] == "--version") version = args[i + 1];
        }
        Directory.CreateDirectory(data);

        EngineHost.Boot(Path.GetFullPath(data), version, ScreenWidth, ScreenHeight);
        EngineHost.RunRuntimeInitializers(typeof(ZalvinorUIController).Assembly);
        Scene.Build();

        var commands = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        var clock = Stopwatch.StartNew();
        double last = 0, waitUntil = 0;
        while (!EngineHost.QuitRequested)
        {
            if (clock.Elapsed.TotalSeconds >= waitUntil)
            {
                if (commands.IsCompleted) break;
                if (commands.TryTake(out var command))
                {
                    waitUntil = clock.Elapsed.TotalSeconds + Run(command.TrimStart().TrimEnd('\r', '\n'));
                    continue;
                }
            }
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double now = clock.Elapsed.TotalSeconds;
            EngineHost.Frame((float)(now - last));
            last = now;
            double rest = 1.0 / rate - (clock.Elapsed.TotalSeconds - now);
            if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }
        Console.Out.Flush();
        return 0;
    }

    // Runs one command; returns how many seconds the frames must run before the next one.
    static double Run(string line)
    {
        if (line.Length == 0) return 0;
        var parts = line.Split(' ', 2);
        string arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "click":
                if (!UIHost.Click(arg)) Answer($"no button {arg}");
                return 0;
            case "set":
                var nameText = arg.Split(' ', 2);
                if (!UIHost.Set(nameText[0], nameText.Length > 1 ? nameText[1] : "")) Answer($"no field {nameText[0]}");
                return 0;
            case "key":
                var field = arg.Split(' ', 2)[0];
                if (!UIHost.KeyShiftEnter(field)) Answer($"no field {field}");
                return 0;
            case "mic":
                Unity.Services.Vivox.VivoxService.SetMicrophoneEnergy(double.Parse(arg, CultureInfo.InvariantCulture));
                return 0;
            case "tap":
            case "drag":
            case "scroll":
                var n = Array.ConvertAll(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries), a => float.Parse(a, CultureInfo.InvariantCulture));
                return parts[0] == "tap" ? PlayerInput.Tap(n[0], n[1])
                    : parts[0] == "drag" ? PlayerInput.Drag(n[0], n[1], n[2], n[3]) : PlayerInput.Scroll(n[0]);
            case "wait":
                return double.Parse(arg, CultureInfo.InvariantCulture);
            case "screen":
                Answer(ScreenReport.Describe());
                return 0;
            case "quit":
                Application.Quit();
                return 0;
            default:
                Answer($"unknown command {parts[0]}");
                return 0;
        }
    }

    public static void Answer(string text)
    {
        lock (Console.Out) Console.Out.WriteLine(text);
    }
}
