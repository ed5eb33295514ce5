// The top screen's version check (ZalvinorUIViewTop.IsExistsNewVersion) against a server that answers in the test.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using GalriRo;
using UnityEngine;

[Collection("engine")]
public class VersionCheckTests
{
    /// <summary>
    /// Each case gives the current version, the server's version and the expected answer. Only a
    /// higher major or minor counts; a higher patch does not, and either side having only two parts
    /// gives false.
    /// </summary>
    [Theory]
    [InlineData("1.2", "2.0.0", false)]
    [InlineData("1.2.3", "2.0", false)]
    [InlineData("1.2.3", "2.0.0", true)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.2.3", "1.3.0", true)]
    [InlineData("1.3.0", "1.2.9", false)]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("1.2.3", "1.2.4", false)]
    public void NewVersionOnlyWhenTheServersMajorOrMinorIsAhead(string current, string server, bool expected)
    {
        using var listener = Serve(200, server, out string url);
        Assert.Equal(expected, IsExistsNewVersion(current, url));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(500)]
    public void NoNewVersionWhenTheServerCannotAnswer(int status)
    {
        // With status 0 nothing listens on the free port, so the request fails. Otherwise the
        // listener answers with status 500 and a higher version, which must still give false.
        string url = $"http://127.0.0.1:{FreePort()}";
        using var listener = status == 0 ? null : Serve(status, "9.0.0", out url);
        Assert.False(IsExistsNewVersion("1.0.0", url));
    }

    /// <summary>
    /// The method boots the engine, points it at the URL, and calls the private method through
    /// reflection. It runs 16 ms frames every 5 ms for up to 10 s while waiting for the task, then
    /// asserts that the task has completed.
    /// </summary>
    static bool IsExistsNewVersion(string version, string serverUrl)
    {
        SynchronizationContext previous = SynchronizationContext.Current;
        try
        {
            EngineHost.Boot(Path.GetTempPath(), version, 1280, 720);
            ZalvinorAvatarsManager.getInstance().SetServerUrl(serverUrl);
            var view = EngineHost.CreatePrefab("TopUI").AddComponent<ZalvinorUIViewTop>();
            var task = (Task<bool>)typeof(ZalvinorUIViewTop)
                .GetMethod("IsExistsNewVersion", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(view, null);
            for (DateTime end = DateTime.UtcNow.AddSeconds(10); !task.IsCompleted && DateTime.UtcNow < end; Thread.Sleep(5))
            {
                EngineHost.Frame(0.016f);
            }
            Assert.True(task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    // Answers the version path once with the status and body; any other path gets 404.
    static HttpListener Serve(int status, string body, out string url)
    {
        // Each call gets its own free port, and the listener serves just one request before its
        // task ends.
        url = $"http://127.0.0.1:{FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            // The body is written whatever the status, including on a 404.
            context.Response.StatusCode = context.Request.Url.AbsolutePath == "/api/v1.0/version" ? status : 404;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });
        return listener;
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port, which is read back and released so a
    /// listener can take it.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
