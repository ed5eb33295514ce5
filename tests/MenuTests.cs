// Jobs of the play screen's menu: quality, sky, night, volumes, closing; the debug view and translucent lighting.
using UnityEngine;

/// <summary>
/// The primary constructor receives the single ServerProcess that the "game" collection fixture
/// creates, so every test here talks to that one server.
/// </summary>
[Collection("game")]
public class MenuTests(ServerProcess server)
{
    /// <summary>
    /// These are the exact texts the Player's screen shows for each quality choice. The waits match
    /// them as substrings, so any change to their wording breaks every wait that uses them.
    /// </summary>
    const string High = "quality: 60 fps, render scale 1, MSAA 8, sun shadows Hard";
    const string Low = "quality: 30 fps, render scale 0.7, MSAA 1, sun shadows None";

    /// <summary>
    /// The returned player is in the given room with the menu's MenuUI clone shown, and the caller
    /// must dispose it. The menu button is clicked only after EnterRoom returns, which the comment
    /// below explains.
    /// </summary>
    PlayerProcess InRoomWithMenu(string name, string room)
    {
        var player = new PlayerProcess(server: server);
        // EnterRoom waits for the play screen to be ready: a menu opened before is hidden again.
        player.EnterRoom(name, room);
        player.Send("click CfgButton");
        player.WaitForScreen("MenuUI(Clone)");
        return player;
    }

    [Fact]
    public void QualityChoiceAppliesAndIsUsedAtTheNextConnect()
    {
        string data;
        using (var player = InRoomWithMenu("Q", "MenuQ"))
        {
            // With a fresh data folder the selector starts on 低, and the screen that shows it must
            // also report the Low settings.
            Assert.Contains(Low, player.WaitForScreen("DropdownField QuaritySelect \"低\""));
            // Switching back and forth checks that every change applies, not only the first. The
            // sequence ends on 高 so the saved choice differs from the starting one.
            player.Send("set QuaritySelect 高");
            player.WaitForScreen(High);
            player.Send("set QuaritySelect 低");
            player.WaitForScreen(Low);
            player.Send("set QuaritySelect 高");
            player.WaitForScreen(High);
            // The player quits and is awaited before its data folder is reused, so the second
            // Player never starts while the first still holds it.
            player.Send("quit");
            player.WaitForExit();
            data = player.DataFolder;
        }
        // The second Player starts on the first one's data folder. Its main screen has to show
        // High before it even enters a room.
        using var again = new PlayerProcess(data, server);
        Assert.Contains(High, again.Connect());
    }

    [Fact]
    public void SkyChoiceSetsSkySunAndSoundForTheRoomAndNewcomers()
    {
        // Only a opens the menu. b just sits in the same room and watches for the changes a makes.
        using var a = InRoomWithMenu("A", "MenuSky");
        using var b = new PlayerProcess(server: server);
        b.EnterRoom("B", "MenuSky");
        Assert.Contains("DropdownField SkyStateSelect \"昼\"", a.Screen());
        string line = null;
        // Each pair gives a selector label and the sky line it should produce. The list ends on 昼,
        // which is the starting choice.
        foreach (var (label, sky) in new[]
        {
            ("暁", "dawnSkybox, sun #A3A6BF intensity 0.6 shadow strength 0.4, sound night"),
            ("曇", "cloudSkybox, sun #D6D6D6 intensity 0.6 shadow strength 0.4, sound noon"),
            ("茜", "duskSkybox, sun #FF8F70 intensity 0.8 shadow strength 1, sound evening"),
            ("昼", "noonSkybox, sun #FFFFFF intensity 1 shadow strength 1, sound noon"),
        })
        {
            a.Send("set SkyStateSelect " + label);
            // line is assigned inside the call so that b waits for exactly the same text that a
            // waited for.
            a.WaitForScreen(line = "sky: " + sky);
            b.WaitForScreen(line);
        }
        a.Send("set SkyStateSelect 茜");
        b.WaitForScreen("sky: duskSkybox");
        // c enters after the sky was set to 茜. The screen EnterRoom returns must already hold the
        // full dusk line, so a newcomer gets the room's current sky as it enters.
        using var c = new PlayerProcess(server: server);
        Assert.Contains("sky: duskSkybox, sun #FF8F70 intensity 0.8 shadow strength 1, sound evening", c.EnterRoom("C", "MenuSky"));
    }

    [Fact]
    public void NightAsksFirstThenLocksTheSkyOrPutsTheSelectorBack()
    {
        using var a = InRoomWithMenu("A", "MenuNight");
        using var b = new PlayerProcess(server: server);
        b.EnterRoom("B", "MenuNight");
        // Choosing 夜 does not apply it at once: a message appears saying that, once night is set,
        // the sky can no longer be changed.
        a.Send("set SkyStateSelect 夜");
        a.WaitForScreen("一度夜にすると以降は変更できなくなります。");
        // Button2 declines. After the short wait, the message is gone, the selector is back on 昼
        // and the sky is still noon.
        a.Send("click Button2");
        a.Send("wait 0.3");
        var screen = a.WaitForScreen("DropdownField SkyStateSelect \"昼\"");
        Assert.DoesNotContain("MessageUI", screen);
        Assert.Contains("sky: noonSkybox", screen);
        a.Send("set SkyStateSelect 夜");
        a.WaitForScreen("一度夜にすると以降は変更できなくなります。");
        // Button1 confirms. Night uses eveningSkybox with its own sun, and a's selector is then
        // shown disabled.
        a.Send("click Button1");
        const string night = "sky: eveningSkybox, sun #3852AB intensity 0.6 shadow strength 0.1, sound night";
        Assert.Contains("DropdownField SkyStateSelect \"夜\" choices=[暁 | 昼 | 曇 | 茜 | 夜] [disabled]", a.WaitForScreen(night));
        b.WaitForScreen(night);
        // b opens its own menu and finds its selector on 夜 and disabled too, so the lock holds for
        // the whole room.
        b.Send("click CfgButton");
        b.WaitForScreen("SkyStateSelect \"夜\" choices=[暁 | 昼 | 曇 | 茜 | 夜] [disabled]");
    }

    [Fact]
    public void VolumeSlidersSetMixerAndVoiceAndAreAppliedOnEnteringARoom()
    {
        // This is the mixer line expected once the four sliders below are set. It is checked both
        // before quitting and after entering the room again.
        const string mixer = "mixer: Master -80.0 dB, River -21.0 dB, Env -6.0 dB";
        string data;
        using (var player = InRoomWithMenu("V", "MenuVol"))
        {
            // These are the mixer values a fresh data folder starts with.
            Assert.Contains("mixer: Master 8.7 dB, River -34.9 dB, Env -20.0 dB", player.Screen());
            player.Send("set SpeakerVolumeSlider 0");
            player.Send("set SoundVolumeSlider 50");
            player.Send("set MicVolumeSlider 40");
            player.Send("set ChatVolumeSlider 80");
            // The voice levels "in -30 out -10" appear on the same screen as the expected mixer
            // line.
            Assert.Contains("in -30 out -10", player.WaitForScreen(mixer));
            player.Send("quit");
            player.WaitForExit();
            data = player.DataFolder;
        }
        // The same data folder is reused. Once in the room, the voice line is awaited first, and
        // the mixer on that screen must already hold the saved values.
        using var again = new PlayerProcess(data, server);
        var screen = again.EnterRoom("V", "MenuVol");
        screen = again.WaitForScreen("in -30 out -10");
        Assert.Contains(mixer, screen);
    }

    [Fact]
    public void CloseButtonClosesTheMenuAndTapsWaitUntilThen()
    {
        using var player = InRoomWithMenu("T", "MenuTap");
        // The tap comes while the menu is open. After 1.5 s the avatar is still idle at the
        // origin, so the tap was ignored.
        player.Send("tap 640 300");
        player.Send("wait 1.5");
        Assert.Contains("avatar T local (0.00, 0.00, 0.00) yaw 0 head 0 0 IDLE", player.Screen());
        // The half second gives the menu time to close before the screen is checked for the
        // CfgButton and for no MenuUI.
        player.Send("click CloseButton");
        player.Send("wait 0.5");
        Assert.DoesNotContain("MenuUI", player.WaitForScreen("Button CfgButton"));
        // With the menu closed, the same tap shows a touch effect. WaitUntil then polls the screen
        // every 100 ms for up to 30 s until the avatar has left the origin.
        player.Send("tap 640 300");
        player.WaitForScreen("touch effect");
        PlayerProcess.WaitUntil(() => !player.Screen().Contains("avatar T local (0.00, 0.00, 0.00)"));
    }
}

/// <summary>
/// The "engine" tests run the engine in this test process rather than starting Player processes.
/// </summary>
[Collection("engine")]
public class MenuEngineTests
{
    [Fact]
    public void DebugViewDrawsTheLogsTailButWarningsAndCollectsNothingWhileOff()
    {
        // The current SynchronizationContext is saved so the finally block can put it back,
        // whatever the boot and the frames set as current.
        var previous = SynchronizationContext.Current;
        try
        {
            EngineHost.Boot(Directory.CreateTempSubdirectory("debugview-").FullName, "1.0.0", 1280, 720);
            Scene.Build();
            var controller = EngineHost.Scene.Select(o => o.GetComponent<ZalvinorUIController>()).First(c => c != null);
            // Drawn advances one 16 ms frame and then describes the screen, so log entries show up
            // only in the next frame drawn.
            string Drawn()
            {
                EngineHost.Frame(0.016f);
                return ScreenReport.Describe();
            }
            Debug.Log("first");
            Debug.LogWarning("careful");
            Debug.LogError("bad");
            var screen = Drawn();
            // Entries appear as "[Type] message | " one after another, and the warning is left
            // out.
            Assert.Contains("[Log] first | [Error] bad | ", screen);
            Assert.DoesNotContain("careful", screen);
            // The first call turns the debug view off, so no gui label is drawn. The log sent
            // while it is off is never collected: after the second call, "unseen" is absent.
            controller.SetDebugView();
            Debug.Log("unseen");
            Assert.DoesNotContain("gui:", Drawn());
            controller.SetDebugView();
            Debug.Log("second");
            Assert.Contains("[Error] bad | [Log] second | ", Drawn());
            // A 2100-character message leaves only the end of the log in the label: 1999 x's and
            // the trailing separator, with nothing before them.
            Debug.Log(new string('x', 2100));
            Assert.Contains($"gui: Label \"{new string('x', 1999)} | \"\n", Drawn());
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [Fact]
    public void TranslucentLightingFadeSetsTheGlobalVector()
    {
        // With the arguments 10 and 0.25, the global vector must read x 81 and y 40.5, compared to
        // three decimal places.
        CTI.CTI_Utils.SetTranslucentLightingFade(10f, 0.25f);
        var fade = Shader.GetGlobalVector("_CTI_TransFade");
        Assert.Equal(81f, fade.x, 3);
        Assert.Equal(40.5f, fade.y, 3);
    }
}
