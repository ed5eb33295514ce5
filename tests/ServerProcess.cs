// Test helper: the game server's stand-in, started once for the tests that need it, as the README starts it.
using System.Diagnostics;
using System.Text;

public sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// This 32-byte key is handed as base64 to the server here and to every Player through the same
    /// environment variable, so both sides use one key.
    /// </summary>
    public static readonly string Key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
    readonly Process _process;
    readonly StringBuilder _output = new();
    public string CertFile { get; }

    public ServerProcess()
    {
        // The server writes its certificate to this path under --cert. Players started with a
        // server get the same path as SSL_CERT_FILE.
        CertFile = Path.Combine(Directory.CreateTempSubdirectory("server-").FullName, "cert.pem");
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.Environment["VRM_ENCRYPTION_KEY_BASE64"] = Key;
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Server.dll"), "--cert", CertFile }) start.ArgumentList.Add(arg);
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The constructor blocks until the server prints "Server listening", so no test connects
        // too early. It throws if the server exits or 30 s pass first.
        WaitFor("Server listening");
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void WaitFor(string text, double seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            if (DateTime.UtcNow > deadline || _process.HasExited) throw new TimeoutException($"'{text}' not seen. Server output:\n{Output}");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        // Kill(true) also ends any processes the server has started.
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}

// One server for all tests; the tests run one after another, since they share its port.
[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<ServerProcess> { }
