// Jobs of the top screen: start, quit, choosing a server.
[Collection("game")]
public class TopScreenTests(ServerProcess server)
{
    [Fact]
    public void StartShowsTheTopScreenOnly()
    {
        // The player is started without a server, so the only thing checked is the top screen that
        // appears at start.
        using var player = new PlayerProcess();
        var screen = player.Screen();
        Assert.Contains("DropdownField Server", screen);
        Assert.Contains("choices=[https://avatars.example | https://192.168.0.7 | https://localhost:7114]", screen);
        Assert.Contains("Label Version \"ver.1.0.0\"", screen);
        foreach (var button in new[] { "StartButton", "GoogleLoginButton", "LineLoginButton", "QuitButton" })
        {
            Assert.Contains("Button " + button, screen);
        }
        // None of the later screens may be on it yet.
        foreach (var other in new[] { "MainUI", "PlayUI", "MenuUI", "AvatarListUI", "MessageUI" })
        {
            Assert.DoesNotContain(other, screen);
        }
    }

    [Fact]
    public void QuitEndsThePlayerWithExitCodeZero()
    {
        using var player = new PlayerProcess();
        player.Send("click QuitButton");
        // WaitForExit waits up to 20 s and returns the process's exit code.
        Assert.Equal(0, player.WaitForExit());
    }

    [Fact]
    public void ChosenServerIsTheOneConnectedTo()
    {
        using var player = new PlayerProcess(server: server);
        // The chosen server shows in the dropdown, and clicking Start must send the version
        // request that appears in the server's output.
        player.Send("set Server https://localhost:7114");
        Assert.Contains("DropdownField Server \"https://localhost:7114\"", player.Screen());
        int from = server.Output.Length;
        player.Send("click StartButton");
        server.WaitFor("GET /api/v1.0/version");
    }
}
