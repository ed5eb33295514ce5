// The Player's `screen`: what the screen shows, read from the engine stand-in's state.
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

public static class ScreenReport
{
    public static string Describe()
    {
        var text = new StringBuilder("== screen ==\n");
        text.AppendLine(UIHost.Describe());
        var camera = Camera.main;
        text.AppendLine($"camera: {(camera != null ? camera.name : "none")}");
        text.AppendLine("== end ==");
        return text.ToString();
    }
}
