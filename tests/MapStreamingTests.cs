// Map streaming: crossing into another 100 m cell releases the chunks out of view, loads the new ones and bakes
// the NavMesh again, against a catalog and chunks served in the test as the server stand-in serves them.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using GalriRo;
using UnityEngine;
using UnityEngine.AI;

[Collection("engine")]
public class MapStreamingTests
{
    /// <summary>
    /// From the origin, the 3x3 block from -1 to 1 loads. At (150, 0, 20), in 100 m cells, the
    /// player stands in cell x 1, z 0, so the block with x from 0 to 2 and z from -1 to 1 must be
    /// in view.
    /// </summary>
    [Fact]
    public void CrossingACellSwapsChunksAndBakesAroundThePlayer()
    {
        var previous = SynchronizationContext.Current;
        // A grid from -2 to 2 serves 25 chunks, more than the 9 in view, so both unloading and
        // loading show.
        using var listener = ServeGrid(-2, 2, out string url);
        try
        {
            EngineHost.Boot(Path.GetTempPath(), "1.0.0", 1280, 720);
            // Catalog and chunk downloads go to the local listener.
            ZalvinorAvatarsManager.getInstance().SetServerUrl(url);
            var player = new GameObject("StartingPoint").transform;
            var host = new GameObject("Streaming");
            host.AddComponent<ZalvinorNavMeshSurfaceManager>();
            var streaming = host.AddComponent<ZalvinorMapStreamingManager>();
            streaming.playerTransform = player;
            // LoadChunk is started by the test, and frames then run until it completes and nine
            // chunks exist.
            var load = streaming.LoadChunk();
            RunUntil(() => load.IsCompleted && Chunks().Count == 9);
            Assert.Contains("map/chunk_-1_-1", Chunks());

            player.position = new Vector3(150f, 0f, 20f);
            var inView = new[] { "map/chunk_0_-1", "map/chunk_0_0", "map/chunk_0_1", "map/chunk_1_-1", "map/chunk_1_0",
                "map/chunk_1_1", "map/chunk_2_-1", "map/chunk_2_0", "map/chunk_2_1" };
            // Chunks comes back ordinally sorted, which is the order inView is written in.
            RunUntil(() => Chunks().SequenceEqual(inView));
            Assert.Equal(inView, Chunks());
            // 280 m lies in cell x 2, which was loaded only after the move. A NavMesh sample
            // within 0.5 m there shows the bake covers the new chunks.
            RunUntil(() => NavMesh.SamplePosition(new Vector3(280f, 0f, 20f), out _, 0.5f, -1));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// In ordinal order, map/chunk_0_-1 comes before map/chunk_0_0 because '-' sorts before '0'.
    /// </summary>
    static List<string> Chunks() =>
        EngineHost.Scene.Select(o => o.name).Where(n => n.StartsWith("map/")).OrderBy(n => n, StringComparer.Ordinal).ToList();

    static void RunUntil(Func<bool> done)
    {
        // Frames of 16 ms run with 5 ms sleeps until done holds or 10 s pass. The final assert
        // checks done again, so a timeout fails the test.
        for (DateTime end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(5))
        {
            EngineHost.Frame(0.016f);
        }
        Assert.True(done());
    }

    // The catalog of an N x N chunk grid and its blank chunks, in the server stand-in's format.
    static HttpListener ServeGrid(int low, int high, out string url)
    {
        // Port 0 makes the system pick a free loopback port. The probe is stopped at once so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        Task.Run(async () =>
        {
            // The loop serves one request at a time until the listener stops.
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string path = context.Request.Url.AbsolutePath, body = null;
                var chunk = Regex.Match(path, @"^/addressables/map/chunk_(-?\d+)_(-?\d+)$");
                if (path == "/addressables/catalog.json")
                {
                    // For -2 to 2, each range has 5 values, giving 25 keys from map/chunk_-2_-2 to
                    // map/chunk_2_2.
                    var keys = from x in Enumerable.Range(low, high - low + 1) from z in Enumerable.Range(low, high - low + 1)
                               select $"{{\"key\":\"map/chunk_{x}_{z}\",\"internalId\":\"https://dummy/addressables/map/chunk_{x}_{z}\"}}";
                    body = "{\"locations\":[" + string.Join(",", keys) + "]}";
                }
                else if (chunk.Success)
                {
                    // A chunk's body names its own address, built from the two numbers in the
                    // path.
                    body = $"{{\"address\":\"map/chunk_{chunk.Groups[1].Value}_{chunk.Groups[2].Value}\"}}";
                }
                // Any other path gets 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
                context.Response.Close();
            }
        });
        return listener;
    }
}
