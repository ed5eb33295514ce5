// The Player's pointer: feeds the Input System's mouse over frames, one step a frame at each frame's end,
// so the scripts see a press, the moves and the release in the frames that follow. Each command returns how
// many seconds the frames must run before the next one.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public static class PlayerInput
{
    static readonly Queue<Action> steps = new Queue<Action>();
    static Mouse mouse;

    // Press and release at the screen point (pixels from the bottom left).
    public static double Tap(float x, float y)
    {
        Press(x, y);
        steps.Enqueue(() => mouse.press.SetValue(0f));
        return Pending();
    }

    // Press at the first point, move to the second in steps of about ten pixels, release.
    public static double Drag(float x1, float y1, float x2, float y2)
    {
        Press(x1, y1);
        var from = new Vector2(x1, y1);
        var to = new Vector2(x2, y2);
        int count = Math.Clamp((int)(Vector2.Distance(from, to) / 10f), 1, 30);
        for (int i = 1; i <= count; i++)
        {
            Vector2 point = from + (to - from) * ((float)i / count);
            steps.Enqueue(() => mouse.position.SetValue(point));
        }
        steps.Enqueue(() => mouse.press.SetValue(0f));
        return Pending();
    }

    // Turns the wheel for one frame.
    public static double Scroll(float dy)
    {
        Attach();
        steps.Enqueue(() => mouse.scroll.SetValue(new Vector2(0f, dy)));
        steps.Enqueue(() => mouse.scroll.SetValue(Vector2.zero));
        return Pending();
    }

    // The pointer moves to the point, then is held down for two frames.
    static void Press(float x, float y)
    {
        Attach();
        steps.Enqueue(() =>
        {
            mouse.position.SetValue(new Vector2(x, y));
            mouse.press.SetValue(1f);
        });
        steps.Enqueue(() => { });
    }

    static void Attach()
    {
        if (mouse != null) return;
        mouse = InputSystem.AddDevice<Mouse>();
        EngineHost.LateFrameHooks.Add(() =>
        {
            if (steps.Count > 0) steps.Dequeue()();
        });
    }

    static double Pending() => (steps.Count + 2) / (double)(Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
}
