/*
 * Collects every non-warning log message into a rolling text buffer and draws it in a box at the
 * top left on each GUI pass. The handler is attached on enable and detached on disable, so it
 * never runs while the component is off.
 */
using UnityEngine;

public class DebugView : MonoBehaviour
{
    private string logText = "";

    void Start()
    {
        enabled = true;
    }

    void OnEnable()
    {
        Application.logMessageReceived += Log;
    }

    void OnDisable()
    {
        Application.logMessageReceived -= Log;
    }

    void Log(string msg, string stack, LogType type)
    {
        if (type == LogType.Warning)
        {
            return;
        }
        logText += $"[{type}] {msg}\n";
        
        // Only the last 2000 characters are kept. For example, a 2100-character buffer drops its
        // first 100, which can cut a message in the middle.
        if (logText.Length > 2000)
            logText = logText.Substring(logText.Length - 2000);
    }

    void OnGUI()
    {
        Rect rect = new Rect(10, 10, 1024, 2048);
        GUI.Box(rect, "");
        GUILayout.BeginArea(rect);
        
        // ラベルの文字を白く大きく
        GUI.skin.label.fontSize = 12;
        GUI.color = Color.white;
        
        GUILayout.Label(logText);
        GUILayout.EndArea();
    }
}
