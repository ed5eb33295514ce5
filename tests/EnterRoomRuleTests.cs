// Entering a room: when SendMyLocation sends, and the generated MessagePack formatters of the hub's messages.
using System.Reflection;
using DralaZo.Location;
using GalriRo;
using MessagePack;
using MessagePack.Resolvers;
using UnityEngine;
using static ZalvinorAnimController.ActionDef;

/// <summary>
/// Shares the engine collection, so no other test touches EngineHost or the manager singleton while
/// this one runs.
/// </summary>
[Collection("engine")]
public class EnterRoomRuleTests
{
    /// <summary>
    /// The cases bracket each rule. A move of 0.09 is held back and 0.11 is sent. A turn of 0.9
    /// degrees is held back and 1.1 degrees is sent. Switching from WALK to RUN sends at once. With
    /// nothing changed, a second call 59.9 s after the first is held back and one at 60 s is sent.
    /// </summary>
    [Theory]
    [InlineData(0.09f, 0f, false, 1f, false)]
    [InlineData(0.11f, 0f, false, 1f, true)]
    [InlineData(0f, 0.9f, false, 1f, false)]
    [InlineData(0f, 1.1f, false, 1f, true)]
    [InlineData(0f, 0f, true, 1f, true)]
    [InlineData(0f, 0f, false, 59.9f, false)]
    [InlineData(0f, 0f, false, 60f, true)]
    public void LocationIsSentOnlyOnAChangeOfPlaceTurnOrActionOrAfter60s(float move, float turn, bool act, float seconds, bool sent)
    {
        // The context is saved so the finally block can put it back, whatever the engine run
        // leaves installed.
        SynchronizationContext previous = SynchronizationContext.Current;
        // The hub sets the manager up as joined, with player P1, no previous location and a zeroed
        // send timer; disposing it restores every field.
        using var hub = new RecordingHub("P1");
        try
        {
            EngineHost.Boot(Path.GetTempPath(), "1.0.0", 1280, 720);
            var manager = ZalvinorAvatarsManager.getInstance();
            // The first call sets the baseline and is always sent, since the count is 1 even when
            // the second call is held back.
            manager.SendMyLocation(new Vector3(1f, 2f, 3f), Quaternion.Euler(0f, 30f, 0f), WALK);
            EngineHost.Frame(seconds);
            // This call differs from the first only by the case's move along X, its turn around Y
            // and, when act is true, RUN in place of WALK.
            manager.SendMyLocation(new Vector3(1f + move, 2f, 3f), Quaternion.Euler(0f, 30f + turn, 0f), act ? RUN : WALK);

            Assert.Equal(sent ? 2 : 1, hub.Calls.Count(c => c.Call == "UpdateLocationAsync"));
            // The last recorded location is the second one when sent and the first one otherwise.
            // For example, the 0.11 case gives PositionX 1.11, and only a sent RUN gives MoveSpeed
            // 2.
            var last = (Location)hub.Calls[^1].Arg;
            Assert.Equal((1f + (sent ? move : 0f), 2f, 3f, sent && act ? 2f : 1f, "P1", "Ann", "Avatar_Sample1"),
                (last.PositionX, last.PositionY, last.PositionZ, last.MoveSpeed, last.PlayerId, last.Name, last.Avatar));
            // RotationY is compared to 3 decimals, since 31.1 degrees comes back through a
            // quaternion.
            Assert.Equal(30f + (sent ? turn : 0f), last.RotationY, 3);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Each field given here is non-default, so a formatter that drops one would fail the
    /// comparison.
    /// </summary>
    static readonly Location Somewhere = new Location
    {
        PlayerId = "P2", PositionX = 1.5f, PositionY = -2.25f, PositionZ = 3.75f, RotationX = 4.5f, RotationY = 185.25f,
        RotationZ = 6.125f, MoveSpeed = 2f, Name = "Bob", Avatar = "Avatar_Sample2"
    };
    static readonly ItemLocation Wood = new ItemLocation
    {
        PlayerId = "P3", PositionX = -1.5f, PositionY = 0.06f, PositionZ = 4f, RotationX = 7f, RotationY = 30f, RotationZ = 8f,
        Name = "FireWood1", State = 2
    };

    /// <summary>
    /// JoinResult holds both fixtures in its lists, so its formatter must also carry nested
    /// Location and ItemLocation values.
    /// </summary>
    public static TheoryData<object> Messages => new TheoryData<object>
    {
        Somewhere,
        Wood,
        new FaceAngle { PlayerId = "P4", Yaw = 12.5f, Pitch = -7.25f },
        new JoinResult { ExistingPlayers = { Somewhere }, ExistingItems = { Wood }, PlayerId = "P1", RoomId = "R9", SkyState = 4, FlameSize = 0.45f },
    };

    // Only the generated formatters and the built-in ones for strings and numbers: no dynamic fallback.
    [Theory]
    [MemberData(nameof(Messages))]
    public void GeneratedFormattersKeepEveryField(object message)
    {
        // The resolver is found through reflection in JoinResult's assembly. If that type is
        // missing, GetType gives null and the next call throws NullReferenceException.
        var generated = (IFormatterResolver)typeof(JoinResult).Assembly.GetType("MessagePack.GeneratedMessagePackResolver")
            .GetField("Instance").GetValue(null);
        // Generated formatters are asked first and BuiltinResolver second. A type that neither
        // covers makes Serialize throw instead of falling back.
        var options = MessagePackSerializerOptions.Standard.WithResolver(CompositeResolver.Create(generated, BuiltinResolver.Instance));
        byte[] bytes = MessagePackSerializer.Serialize(message.GetType(), message, options);
        // With strict set, the deserialized object may not have any member that differs from the
        // original or is missing from it.
        Assert.Equivalent(message, MessagePackSerializer.Deserialize(message.GetType(), bytes, options), strict: true);
    }
}

// A location hub that records the game's calls, installed in the manager singleton as a joined room's hub;
// Dispose puts every field of the manager back.
public sealed class RecordingHub : ILocationHub, IDisposable
{
    /// <summary>
    /// All non-public instance fields of the manager are read once. The constructor snapshots them
    /// in this order, and Dispose writes them back by index.
    /// </summary>
    static readonly FieldInfo[] Fields = typeof(ZalvinorAvatarsManager).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
    readonly object[] _saved;
    public readonly List<(string Call, object Arg)> Calls = new List<(string, object)>();
    /// <summary>
    /// This is the value GetForceEjectPlayerId returns; it is null unless a test sets it.
    /// </summary>
    public string EjectId;

    public RecordingHub(string playerId)
    {
        // The snapshot is taken before any Set, so Dispose restores the manager exactly as it was
        // before the hub existed.
        _saved = Array.ConvertAll(Fields, f => f.GetValue(ZalvinorAvatarsManager.getInstance()));
        Set("_hub", this);
        Set("_isConnected", true);
        Set("_playerId", playerId);
        Set("_playerName", "Ann");
        Set("_avatorPrefab", "Avatar_Sample1");
        Set("_beforeLocation", null);
        Set("_timeSinceLastSend", 0f);
    }

    /// <summary>
    /// Array.Find gives null for a field name the manager lacks, and SetValue on it then throws
    /// NullReferenceException.
    /// </summary>
    static void Set(string field, object value) => Array.Find(Fields, f => f.Name == field).SetValue(ZalvinorAvatarsManager.getInstance(), value);

    public void Dispose()
    {
        for (int i = 0; i < Fields.Length; i++)
        {
            Fields[i].SetValue(ZalvinorAvatarsManager.getInstance(), _saved[i]);
        }
    }

    /// <summary>
    /// Each call is recorded in order and returns a default ValueTask, which is already complete,
    /// so callers never wait.
    /// </summary>
    ValueTask Record(string call, object arg = null)
    {
        Calls.Add((call, arg));
        return default;
    }

    public ValueTask UpdateLocationAsync(Location location) => Record(nameof(UpdateLocationAsync), location);
    public ValueTask StokeAsync(float flameSize) => Record(nameof(StokeAsync), flameSize);
    public ValueTask SkyStateAsync(int state) => Record(nameof(SkyStateAsync), state);
    public ValueTask ItemLocationAsync(ItemLocation itemLocation) => Record(nameof(ItemLocationAsync), itemLocation);
    public ValueTask FaceAngleAsync(FaceAngle angle) => Record(nameof(FaceAngleAsync), angle);
    public ValueTask SendMessageAsync(string message) => Record(nameof(SendMessageAsync), message);
    public ValueTask LightAsync(int mode) => Record(nameof(LightAsync), mode);
    public ValueTask LeaveAsync() => Record(nameof(LeaveAsync));

    /// <summary>
    /// The room id is recorded before EjectId is returned.
    /// </summary>
    public async ValueTask<string> GetForceEjectPlayerId(string roomId)
    {
        await Record(nameof(GetForceEjectPlayerId), roomId);
        return EjectId;
    }

    /// <summary>
    /// This throws NotSupportedException, so any path that joins through this hub fails.
    /// </summary>
    public ValueTask<JoinResult> JoinAsync(string roomName, string playerName, string loginUserId) => throw new NotSupportedException();
    /// <summary>
    /// This hub returns itself, so calls made fire-and-forget are recorded in the same list.
    /// </summary>
    public ILocationHub FireAndForget() => this;
    public Task DisposeAsync() => Task.CompletedTask;
    public Task WaitForDisconnect() => Task.CompletedTask;
}
