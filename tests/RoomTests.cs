// Jobs of entering a room: avatars, other players, chat, head light, voice chat and leaving.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

[Collection("game")]
public class RoomTests(ServerProcess server)
{
    [Fact]
    public void EnterBuildsTheAvatarAndJoinsVoiceMuted()
    {
        using var player = new PlayerProcess(server: server);
        // EnterRoom returns once the mic button is enabled. The room then counts one person, and
        // the local avatar stands at the origin.
        var screen = player.EnterRoom("Alice", "Meadow");
        Assert.Contains("位相名：Meadow / 1人", screen);
        Assert.Contains("avatar Alice local (0.00, 0.00, 0.00)", screen);
        // The name tag's label is the indented line right after the NameTagContainer line.
        Assert.Matches("NameTagContainer\n +Label \"Alice\"", screen);
        Assert.Contains("camera: FpsCamera", screen);
        // "2D self" shows up later than the play screen. Because ".*" does not cross line ends,
        // the login, the mute state and both self entries must all sit on one line, in this order.
        screen = player.WaitForScreen("2D self");
        Assert.Matches("voice: logged in as \\S+, muted yes.*_3D 3D self.*_2D 2D self", screen);
    }

    // The optional eye and upper chest bones missing: the camera sits at the head, the light on the chest.
    [Fact]
    public void AnAvatarWithoutEyeOrUpperChestBonesGetsItsCameraAndHeadLight()
    {
        // The prepared data folder holds the edited avatar, and the third argument picks it from
        // the AvatarList by the name written into it.
        using var player = new PlayerProcess(CacheWithoutEyesAndUpperChest(), server);
        var screen = player.EnterRoom("Alice", "Bones", "Eyeless");
        // Only the prefix is checked: the camera is at x 0 and at a height starting with "1.".
        Assert.Contains("camera: FpsCamera (0.00, 1.", screen);
        player.Send("click LightButton");
        // The first light click gives the warm colour. Having no "Exception" anywhere in the
        // output shows the missing bones caused no error while the avatar was built or lit.
        player.WaitForScreen("avatar Alice local [^\n]* head light #FFCC99\n", pattern: true);
        Assert.DoesNotContain("Exception", player.Output);
    }

    // A data folder whose cache holds the sample avatar named Eyeless, its rig without eye and upper chest bones.
    static string CacheWithoutEyesAndUpperChest()
    {
        // The binary glTF layout starts with a 12-byte header. The first chunk's length is at byte
        // 12 and its type at 16, and its JSON text begins at byte 20.
        var glb = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "avatars", "Avatar_Sample1.vrm"));
        int jsonLength = BitConverter.ToInt32(glb, 12);
        var json = JsonNode.Parse(glb.AsSpan(20, jsonLength));
        var vrm = json["extensions"]["VRMC_vrm"];
        vrm["meta"]["name"] = "Eyeless";
        foreach (var bone in new[] { "leftEye", "rightEye", "upperChest" }) vrm["humanoid"]["humanBones"].AsObject().Remove(bone);
        var jsonText = json.ToJsonString();
        // The JSON is padded with spaces to a multiple of 4, as chunks must be. For example, 1001
        // characters give (1004)/4*4 = 1004, which adds 3 spaces.
        var text = Encoding.UTF8.GetBytes(jsonText.PadRight((jsonText.Length + 3) / 4 * 4));
        // bin is everything after the old JSON text, including the binary chunk's own header.
        var bin = glb.AsSpan(20 + jsonLength).ToArray();
        // The file is rebuilt from the original first 8 header bytes, the new total length (12
        // header bytes + 8 chunk-header bytes + text + bin = 20 + text + bin), the new JSON
        // length, the copied chunk type, then the JSON text and bin.
        var file = glb.Take(8).Concat(BitConverter.GetBytes(20 + text.Length + bin.Length)).Concat(BitConverter.GetBytes(text.Length))
            .Concat(glb.Skip(16).Take(4)).Concat(text).Concat(bin).ToArray();
        var data = Directory.CreateTempSubdirectory("player-").FullName;
        Directory.CreateDirectory(Path.Combine(data, "CacheAvatars"));
        // The file goes into the CacheAvatars folder of a new data folder, which the Player is
        // then started on.
        File.WriteAllBytes(Path.Combine(data, "CacheAvatars", "Avatar_Eyeless.vrm"), file);
        return data;
    }

    [Fact]
    public void PlayersInOneRoomSeeEachOtherAndNoOneElse()
    {
        using var alice = new PlayerProcess(server: server);
        using var bob = new PlayerProcess(server: server);
        using var carol = new PlayerProcess(server: server);
        // Two players share Lake and the third enters Hill, so the check is both that the room is
        // shared and that the rooms stay apart.
        alice.EnterRoom("Alice", "Lake");
        bob.EnterRoom("Bob", "Lake");
        carol.EnterRoom("Carol", "Hill");
        Assert.Contains("avatar Bob remote", alice.WaitForScreen("位相名：Lake / 2人"));
        var screen = bob.WaitForScreen("avatar Alice remote");
        Assert.Contains("位相名：Lake / 2人", screen);
        // Two name tags are expected, each label on the line after its container, with no third
        // player's name.
        Assert.Matches("NameTagContainer(\n +Label \"(Alice|Bob)\"[^\n]*){2}", screen);
        Assert.DoesNotContain("Carol", screen);
        Assert.Contains("位相名：Hill / 1人", carol.Screen());
        // Clicking the room label opens the avatar list, where each player's row has a 16x16
        // coloured swatch followed by their name.
        alice.Send("click LayerName");
        screen = alice.WaitForScreen("AvatarListUI(Clone)");
        Assert.Matches("bg=#\\w+ 16x16[^\n]*\n +Label \"Alice\"", screen);
        Assert.Matches("bg=#\\w+ 16x16[^\n]*\n +Label \"Bob\"", screen);
        alice.Send("click CloseButton");
        alice.Send("wait 0.5");
        Assert.DoesNotContain("AvatarListUI", alice.Screen());
    }

    [Fact]
    public void ChatShowsUnderTheSendersNameInBothLogs()
    {
        using var alice = new PlayerProcess(server: server);
        using var bob = new PlayerProcess(server: server);
        // The static EnterRoom puts both players in at once and returns only when each sees the
        // other as remote.
        PlayerProcess.EnterRoom("Chat", (alice, "Alice"), (bob, "Bob"));
        alice.Send("set MessageField hello bob");
        alice.Send("click SendButton");
        // Bob's blank message adds no entry; the count of two labels checked later depends on it.
        bob.Send("set MessageField  ");
        bob.Send("click SendButton");
        bob.Send("set MessageField hi alice");
        // Shift+enter in the field sends the message too, since "hi alice" must still reach Alice.
        bob.Send("key MessageField shift+enter");
        // Each player shows their own name in one colour and everyone else's in the other.
        const string own = "color=#00FFFF", other = "color=#FFEB04";
        var screen = alice.WaitForScreen("\"hi alice\"");
        Assert.Contains($"Label \"Alice\" {own}", screen);
        Assert.Contains($"Label \"Bob\" {other}", screen);
        screen = bob.WaitForScreen("\"hello bob\"");
        Assert.Contains($"Label \"Alice\" {other}", screen);
        Assert.Contains($"Label \"Bob\" {own}", screen);
        Assert.Equal(2, Regex.Matches(screen, "Label \"(Alice|Bob)\" color=#(00FFFF|FFEB04)").Count);
        // Within 25 s Bob's screen reaches opacity=0.9 and still holds Alice's message.
        Assert.Contains("\"hello bob\"", bob.WaitForScreen("opacity=0.9", 25));
    }

    [Fact]
    public void ChatLogKeepsTheNewestTwenty()
    {
        using var player = new PlayerProcess(server: server);
        // What the log showed before leaving is gone on return, and the log trims as before.
        player.EnterRoom("Alice", "Talk");
        player.Send("set MessageField line 0");
        player.Send("click SendButton");
        player.WaitForScreen("\"line 0\"");
        player.LeaveRoom();
        player.EnterRoom("Alice", "Talk");
        Assert.DoesNotContain("\"line 0\"", player.Screen());
        for (int i = 1; i <= 21; i++)
        {
            player.Send($"set MessageField line {i}");
            player.Send("click SendButton");
        }
        var screen = player.WaitForScreen("\"line 21\"");
        Assert.DoesNotContain("\"line 1\"", screen);
        Assert.Contains("\"line 2\"", screen);
        Assert.Equal(20, Regex.Matches(screen, "Label \"Alice\" color=#00FFFF").Count);
    }

    [Fact]
    public void ChatCommandsChangeFontAndFlameAndAreNotSent()
    {
        using var alice = new PlayerProcess(server: server);
        using var bob = new PlayerProcess(server: server);
        PlayerProcess.EnterRoom("Fire", (alice, "Alice"), (bob, "Bob"));
        // Lines starting with "cmd>" act as commands and never appear in either chat log.
        alice.Send("set MessageField cmd> set fontsize 30");
        alice.Send("click SendButton");
        alice.Send("set MessageField cmd> set flamesize 0.4");
        alice.Send("click SendButton");
        // After font size 30, the message field uses 30, the name tags use 27 and the send button
        // becomes 76 wide.
        var screen = alice.WaitForScreen("NameTagContainer\n +Label \"\\w+\" color=#FFFFFF font=27", pattern: true);
        Assert.Contains("TextField MessageField font=30", screen);
        Assert.Contains("Button SendButton width=76", screen);
        // The flame check accepts 0.4000 or any 0.39xx value. Bob sees the same flame, so the
        // flame size reaches the other player while the command text does not.
        Assert.Matches("bonfire: flame 0\\.(4000|39\\d\\d)", screen);
        Assert.Matches("bonfire: flame 0\\.(4000|39\\d\\d)", bob.WaitForScreen("bonfire: flame 0.39"));
        Assert.DoesNotContain("cmd>", alice.Screen() + bob.Screen());
    }

    [Fact]
    public void HeadLightCyclesOffWarmWhiteOffForBoth()
    {
        using var alice = new PlayerProcess(server: server);
        using var bob = new PlayerProcess(server: server);
        PlayerProcess.EnterRoom("Night", (alice, "Alice"), (bob, "Bob"));
        // Each click moves the light one step, warm, then white, then off, and both players'
        // screens are checked after each step.
        foreach (var light in new[] { "#FFCC99", "#FFFFFF", "off" })
        {
            alice.Send("click LightButton");
            alice.WaitForScreen($"avatar Alice local [^\n]* head light {light}\n", pattern: true);
            bob.WaitForScreen($"avatar Alice remote [^\n]* head light {light}\n", pattern: true);
        }
    }

    [Fact]
    public void MicButtonCyclesNearWorldMutedAndTheMeterFollowsTheMic()
    {
        using var player = new PlayerProcess(server: server);
        player.EnterRoom("Alice", "Voice");
        // Voice must have joined, shown by "2D self", before the mic button is clicked.
        player.WaitForScreen("2D self");
        player.Send("click MicButton");
        // The first click selects near, transmitting on the _3D channel. A mic level of 0.6 moves
        // the meter to 25%, and a level of 0 moves it to 100%.
        Assert.Matches("muted no.*transmitting \\S+_3D;", player.WaitForScreen("bg=icon_mic_near"));
        player.Send("mic 0.6");
        Assert.Contains("3D self energy 0.6", player.WaitForScreen("MicLevel translate-y=25%"));
        player.Send("mic 0");
        player.WaitForScreen("MicLevel translate-y=100%");
        // The second click switches to world on the _2D channel, and the third mutes again.
        player.Send("click MicButton");
        Assert.Matches("muted no.*transmitting \\S+_2D;", player.WaitForScreen("bg=icon_mic_world"));
        player.Send("click MicButton");
        Assert.Contains("muted yes", player.WaitForScreen("bg=icon_mic_off"));

        // Left with the mic on, the room entered again starts muted, and the voice joins under the new player.
        player.Send("click MicButton");
        player.WaitForScreen("bg=icon_mic_near");
        player.LeaveRoom();
        player.EnterRoom("Alice", "Voice");
        player.WaitForScreen("2D self");
        player.Send("click MicButton");
        Assert.Matches("muted no.*transmitting \\S+_3D;", player.WaitForScreen("bg=icon_mic_near"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LeavingIsSeenByTheOther(bool byMenu)
    {
        using var alice = new PlayerProcess(server: server);
        using var bob = new PlayerProcess(server: server);
        // Each case uses its own room name so that the two runs never share a room.
        PlayerProcess.EnterRoom(byMenu ? "Exit" : "Kill", (alice, "Alice"), (bob, "Bob"));
        if (byMenu)
        {
            // After leaving by the menu and waiting 1 s, Alice's own screen holds no avatars and
            // no voice line.
            alice.LeaveRoom();
            alice.Send("wait 1");
            var screen = alice.Screen();
            Assert.DoesNotContain("avatar ", screen);
            Assert.DoesNotContain("voice:", screen);
        }
        else
        {
            // Disposing kills the Player process. The later Dispose from the using declaration
            // then does nothing, because of the disposed flag.
            alice.Dispose();
        }
        // Bob's count falls back to one, with Alice's avatar and name tag both gone.
        var seen = bob.WaitForScreen("/ 1人");
        Assert.DoesNotContain("avatar Alice", seen);
        Assert.DoesNotContain("Label \"Alice\"", seen);
    }
}
