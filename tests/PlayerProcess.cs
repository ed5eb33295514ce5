// Test helper: starts the Player as the README does, sends it commands and reads its answers and log.
using System.Diagnostics;
using System.Text;

public sealed class PlayerProcess : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _output = new();
    public string DataFolder { get; }

    public PlayerProcess(string dataFolder = null, ServerProcess server = null, string version = null)
    {
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("player-").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
        };
        if (server != null)
        {
            start.Environment["SSL_CERT_FILE"] = server.CertFile;
            start.Environment["VRM_ENCRYPTION_KEY_BASE64"] = ServerProcess.Key;
        }
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        start.ArgumentList.Add("--data");
        start.ArgumentList.Add(DataFolder);
        if (version != null)
        {
            start.ArgumentList.Add("--version");
            start.ArgumentList.Add(version);
        }
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    // Waits until the output holds text (after the given position), and returns the output from there.
    public string WaitFor(string text, int from = 0, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var output = Output;
            int at = output.IndexOf(text, Math.Min(from, output.Length), StringComparison.Ordinal);
            if (at >= 0) return output.Substring(from);
            if (_process.HasExited) break;
            Thread.Sleep(50);
        }
        throw new TimeoutException($"'{text}' not seen. Output:\n{Output.Substring(Math.Min(from, Output.Length))}");
    }

    // The answer to one `screen` command.
    public string Screen()
    {
        int from = Output.Length;
        Send("screen");
        var text = WaitFor("== end ==", from);
        int start = text.IndexOf("== screen ==", StringComparison.Ordinal);
        int end = text.IndexOf("== end ==", start, StringComparison.Ordinal);
        return text.Substring(start, end - start);
    }

    // Polls `screen` until it shows text (or matches the pattern); returns that screen.
    public string WaitForScreen(string text, double seconds = 30, bool pattern = false) =>
        WaitForScreen(screen => pattern ? System.Text.RegularExpressions.Regex.IsMatch(screen, text) : screen.Contains(text), $"'{text}'", seconds);

    // Polls `screen` until shown(screen) holds; returns that screen.
    public string WaitForScreen(Func<string, bool> shown, string what, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        string screen;
        while (!shown(screen = Screen()))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{what} not shown. Screen:\n{screen}\nOutput:\n{Output}");
            Thread.Sleep(200);
        }
        return screen;
    }

    // Chooses the server stand-in and connects to it; returns the main screen.
    public string Connect()
    {
        Send("set Server https://localhost:7114");
        Send("click StartButton");
        return WaitForScreen("MainUI(Clone)");
    }

    // Connects, then enters the room with the avatar (the first of the list by default); returns the play screen.
    public string EnterRoom(string name, string room, string avatar = null)
    {
        Connect();
        if (avatar != null) Send("set AvatarList " + avatar);
        Send("set NameField " + name);
        Send("set RoomField " + room);
        Send("click StartButton");
        WaitForScreen($"位相名：{room} / ", 60);
        // The play screen is ready once its voice join has enabled the mic button.
        return WaitForScreen("Button MicButton(?![^\n]*disabled)", 30, pattern: true);
    }

    // Leaves the room by the menu's exit; returns the top screen.
    public string LeaveRoom()
    {
        Send("click CfgButton");
        Send("click ExitButton");
        return WaitForScreen("TopUI(Clone)");
    }

    // Enters the players, each under its name, into one room at once and waits until each sees all the others;
    // returns each one's screen once it shows the room's count.
    public static string[] EnterRoom(string room, params (PlayerProcess player, string name)[] entries)
    {
        Parallel.ForEach(entries, e => e.player.EnterRoom(e.name, room));
        return entries.Select(e =>
        {
            var screen = e.player.WaitForScreen($"/ {entries.Length}人");
            foreach (var other in entries.Where(o => o.name != e.name)) e.player.WaitForScreen($"avatar {other.name} remote");
            return screen;
        }).ToArray();
    }

    public static void WaitUntil(Func<bool> condition, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            Thread.Sleep(100);
        }
    }

    public int WaitForExit(double seconds = 20)
    {
        if (!_process.WaitForExit(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("Player did not end");
        _process.WaitForExit();
        return _process.ExitCode;
    }

    bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}
