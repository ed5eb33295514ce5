// Jobs of connecting to the server stand-in, signing in and the main screen.
[Collection("game")]
public class ConnectTests(ServerProcess server)
{
    /// <summary>
    /// The screen that these checks read is the one returned once chunk_1_1 appears. The quality
    /// line, two more chunks and the model and thumbnail files of both sample avatars must all be
    /// present after one connect.
    /// </summary>
    [Fact]
    public void ConnectAppliesQualityLoadsChunksAndCachesAvatars()
    {
        using var player = new PlayerProcess(server: server);
        player.Connect();
        var screen = player.WaitForScreen("map/chunk_1_1");
        Assert.Contains("quality: 30 fps, render scale 0.7, MSAA 1, sun shadows None", screen);
        Assert.Contains("map/chunk_0_0", screen);
        Assert.Contains("map/chunk_-1_1", screen);
        var cache = Path.Combine(player.DataFolder, "CacheAvatars");
        foreach (var file in new[] { "Avatar_Sample1.vrm", "Avatar_Sample1.png", "Avatar_Sample2.vrm", "Avatar_Sample2.png" })
        {
            Assert.True(File.Exists(Path.Combine(cache, file)), file);
        }
    }

    /// <summary>
    /// The two cases bracket the server's version: player 0.9.5 gets the new-version message, and
    /// player 1.0.0 goes on to the main screen.
    /// </summary>
    [Theory]
    [InlineData("0.9.5", true)]
    [InlineData("1.0.0", false)]
    public void NewerServerVersionAsksToDownloadAndQuits(string playerVersion, bool asked)
    {
        using var player = new PlayerProcess(server: server, version: playerVersion);
        player.Send("set Server https://localhost:7114");
        player.Send("click StartButton");
        var screen = player.WaitForScreen(asked ? "MessageUI(Clone)" : "MainUI(Clone)");
        // For the up-to-date player, reaching MainUI is the whole check.
        if (!asked) return;
        Assert.Contains("新しいバージョンがあります。", screen);
        // Button1 on the message must make the player quit with exit code 0 after printing the
        // download address.
        player.Send("click Button1");
        Assert.Equal(0, player.WaitForExit());
        Assert.Contains("https://avatars.example", player.Output);
    }

    [Fact]
    public void MainScreenNamesAvatarsAndShowsTheChosenThumbnail()
    {
        // A second cached file of the same avatar is named once.
        var data = Directory.CreateTempSubdirectory("player-").FullName;
        // The copy has a new file name but the same content as Avatar_Sample1.vrm, so the choices
        // must still hold exactly two names.
        Directory.CreateDirectory(Path.Combine(data, "CacheAvatars"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "avatars", "Avatar_Sample1.vrm"), Path.Combine(data, "CacheAvatars", "Avatar_Copy.vrm"));
        using var player = new PlayerProcess(data, server);
        var screen = player.Connect();
        // The pattern accepts the two names in either order.
        Assert.Matches("choices=\\[Sample (One|Two) \\| Sample (One|Two)\\]", screen);
        Assert.Contains("TextField RoomField \"Free\"", screen);
        player.Send("set AvatarList Sample Two");
        // After Sample Two is chosen, the thumbnail element must show a 16x16 background image.
        Assert.Matches("AvatarImage.* bg=\\S+ 16x16", player.WaitForScreen("DropdownField AvatarList \"Sample Two\""));
    }

    /// <summary>
    /// A name that is only spaces is expected to be refused like an empty one. With an empty room
    /// as well, both warnings appear, each with a bullet.
    /// </summary>
    [Theory]
    [InlineData("", "R1", "名前を入力してください。")]
    [InlineData("  ", "", "・名前を入力してください。 ・位相名を指定してください。")]
    public void StartWithAnEmptyFieldWarnsAndSavesNothing(string name, string room, string warning)
    {
        using var player = new PlayerProcess(server: server);
        player.Connect();
        player.Send("set NameField " + name);
        player.Send("set RoomField " + room);
        // The server's output is measured before the click, so only lines written after it are
        // searched for a hub join.
        int from = server.Output.Length;
        player.Send("click StartButton");
        Assert.Contains(warning, player.WaitForScreen("MessageUI(Clone)"));
        player.Send("click Button1");
        // Half a second passes before reading, so the dismissed message has time to go away.
        player.Send("wait 0.5");
        var screen = player.Screen();
        Assert.Contains("MainUI(Clone)", screen);
        Assert.DoesNotContain("MessageUI", screen);
        Assert.DoesNotContain("hub JoinAsync", server.Output.Substring(from));
        Assert.False(File.Exists(Path.Combine(player.DataFolder, "user_settings.json")));
    }

    [Fact]
    public void SettingsPersistAcrossStarts()
    {
        string data;
        using (var player = new PlayerProcess(server: server))
        {
            player.Connect();
            player.Send("set NameField Alice");
            player.Send("set RoomField Garden");
            player.Send("click StartButton");
            data = player.DataFolder;
            var file = Path.Combine(data, "user_settings.json");
            // The first player is disposed only after the settings file holds the name, so the
            // second start finds the saved values.
            PlayerProcess.WaitUntil(() => File.Exists(file) && File.ReadAllText(file).Contains("Alice"));
        }
        // The second player reuses the same data folder, which is where the settings file lives.
        using var again = new PlayerProcess(data, server);
        var screen = again.Connect();
        Assert.Contains("TextField NameField \"Alice\"", screen);
        Assert.Contains("TextField RoomField \"Garden\"", screen);
    }

    [Theory]
    [InlineData("GoogleLoginButton")]
    [InlineData("LineLoginButton")]
    public void SignInConnectsWithTheUsersOwnAvatarFirst(string button)
    {
        using var player = new PlayerProcess(server: server);
        player.Send("set Server https://localhost:7114");
        player.Send("click " + button);
        // The own avatar's name is asked for after the main screen shows, so the list fills a little later.
        player.WaitForScreen("choices=[My Avatar | Sample ", 60);
        // Exactly one own-avatar file with the MyAvatar_ prefix must be cached.
        Assert.Single(Directory.GetFiles(Path.Combine(player.DataFolder, "CacheAvatars"), "MyAvatar_*.dat"));
        player.Send("click ExitButton");
        player.WaitForScreen("TopUI(Clone)");
        // Leaving must also reach the server, which logs a logout line.
        server.WaitFor("logout ");
    }

    [Fact]
    public void SignInWithNoServerFails()
    {
        // With no server given, sign-in must end in the authentication-failure message.
        using var player = new PlayerProcess();
        player.Send("click GoogleLoginButton");
        Assert.Contains("認証に失敗しました", player.WaitForScreen("MessageUI(Clone)"));
    }

    [Fact]
    public void ExitReturnsToTheTopScreenAndUnloadsChunks()
    {
        using var player = new PlayerProcess(server: server);
        player.Connect();
        player.WaitForScreen("map/chunk_1_1");
        player.Send("click ExitButton");
        player.Send("wait 0.5");
        var screen = player.WaitForScreen("TopUI(Clone)");
        // After the top screen returns, no map chunk may remain in the scene.
        Assert.DoesNotContain("map/chunk_", screen);
    }
}
