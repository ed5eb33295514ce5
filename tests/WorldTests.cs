// Jobs of the room's world: walking, swimming, the chair, sitting and drinking, firewood and the bonfire, night,
// cameras, name plates and the JEEP. Each player starts at (0, 0, 0) looking north through the FPS camera.
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

[Collection("game")]
public class WorldTests(ServerProcess server)
{
    // Enters the room with the players (Ann, Bob) at once and waits until each sees the others.
    static void Enter(string room, params PlayerProcess[] players)
    {
        // Players are named by position, so at most two can be passed; a third index has no name.
        string[] names = { "Ann", "Bob" };
        foreach (var screen in PlayerProcess.EnterRoom(room, players.Select((p, i) => (p, names[i])).ToArray()))
        {
            // Every entrant's screen must show the FPS camera at the spawn view: (0.00, 1.55,
            // 0.08) with all angles 0.
            Assert.Contains("camera: FpsCamera (0.00, 1.55, 0.08) 0 0 0", screen);
        }
    }

    static Vector3 Pos(string screen, string what)
    {
        // The pattern matches the label, then anything up to a '(' on the same line, then a signed
        // decimal triple. For example, "avatar Ann local (1.00, 0.00, -2.50) yaw 0" gives (1, 0,
        // −2.5).
        var m = Regex.Match(screen, Regex.Escape(what) + @"[^(\n]* \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        Assert.True(m.Success, $"no {what} in\n{screen}");
        // Invariant culture parsing makes '.' the decimal point on any machine.
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return new Vector3(F(1), F(2), F(3));
    }

    // Waits until the screen shows the avatar (or item, or camera) with the text on its line, within reach of the point.
    static string WaitAt(PlayerProcess player, string what, string text, Vector3 point, float reach = 0.3f, double seconds = 30) =>
        player.WaitForScreen(screen => Regex.Match(screen, Regex.Escape(what) + "[^\n]*").Value.Contains(text) && Vector3.Distance(Pos(screen, what), point) <= reach,
            $"{what} {text} at {point}", seconds);

    /// <summary>
    /// The first match's first group is parsed. The pattern must match, since an empty group cannot
    /// be parsed.
    /// </summary>
    static float Number(string screen, string pattern) =>
        float.Parse(Regex.Match(screen, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

    // The tap on an item where the screen shows it.
    static string TapOn(string screen, string item)
    {
        // Screens list each item with the screen pixel where it appears, and that pixel becomes
        // the tap.
        var m = Regex.Match(screen, $@"item {item} \([^)]*\) at (\d+),(\d+)");
        Assert.True(m.Success, $"{item} not on\n{screen}");
        return $"tap {m.Groups[1]} {m.Groups[2]}";
    }

    [Fact]
    public void TapWalksOrRunsThereAndStandsAndTheOtherSeesTheSameActions()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Walk", a, b);
        // Over 10 m away it runs, and walks the last 2 m.
        a.Send("tap 1058 279");
        // The touch effect marks the goal 0.1 m above the ground, which is why the goals below
        // subtract 0.1 m in y.
        var goal = Pos(a.WaitForScreen(@"avatar Ann local [^\n]* RUN anim Run", pattern: true), "touch effect");
        Assert.InRange(Vector3.Distance(goal, new Vector3(8f, 0.1f, 12f)), 0f, 0.3f);
        b.WaitForScreen(@"avatar Ann remote [^\n]* RUN anim Run", pattern: true);
        var screen = a.WaitForScreen(@"avatar Ann local [^\n]* WALK anim Walk", pattern: true);
        // The switch to walking happens within 2 m of the goal, with 0.1 m of slack, and not yet
        // inside 0.3 m.
        Assert.InRange(Vector3.Distance(Pos(screen, "avatar Ann local"), goal), 0.3f, 2.1f);
        screen = WaitAt(a, "avatar Ann local", "IDLE anim Idle", goal - Vector3.up * 0.1f);
        // On arrival the touch effect is gone.
        Assert.DoesNotContain("touch effect", screen);
        var here = Pos(screen, "avatar Ann local");
        // The remote copy must settle within 0.05 m of the local one in 5 s.
        WaitAt(b, "avatar Ann remote", "IDLE anim Idle", here, 0.05f, 5);

        a.Send("tap 640 100");
        goal = Pos(a.WaitForScreen(@"avatar Ann local [^\n]* WALK anim Walk", pattern: true), "touch effect") - Vector3.up * 0.1f;
        // This goal is 3 to 4.5 m away, under 10 m, so only walking is expected.
        Assert.InRange(Vector3.Distance(goal, here), 3f, 4.5f);
        b.WaitForScreen(@"avatar Ann remote [^\n]* WALK anim Walk", pattern: true);
        here = Pos(WaitAt(a, "avatar Ann local", "IDLE anim Idle", goal), "avatar Ann local");
        WaitAt(b, "avatar Ann remote", "IDLE anim Idle", here, 0.05f, 5);

        // A drag turns the view but does not move the avatar.
        a.Send("drag 700 100 900 100");
        a.Send("wait 1");
        screen = a.Screen();
        // Exact equality holds because both positions are parsed from the same two-decimal text.
        Assert.Equal(here, Pos(screen, "avatar Ann local"));
        Assert.Contains("IDLE", Regex.Match(screen, "avatar Ann local[^\n]*").Value);
        Assert.DoesNotContain("touch effect", screen);
    }

    // The sample avatar is 1.98 m tall: it swims over the pond's floor (1.9 m under the water) raised by
    // 1.9 - 0.44 × 1.98 and floats there raised by 1.9 - 0.67 × 1.98; the 1.2 m terrace is walked.
    [Fact]
    public void DeepWaterTurnsWalkingIntoSwimmingAndStandingIntoFloating()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Pond", a, b);
        // Stops in the shallow ring first: running through it from the start lasts too short a time to be seen.
        a.Send("tap 640 311");
        // y = −1.40 is the shallow ring's floor, and the avatar stands there before going deeper.
        a.WaitForScreen(@"avatar Ann local \([-\d.]+, -1\.40, [^\n]* IDLE ", 30, true);
        a.Send("tap 640 322");
        // The second goal lies at z 27 to 31, past the shallow ring.
        Assert.InRange(Pos(a.WaitForScreen("touch effect"), "touch effect").z, 27f, 31f);
        a.WaitForScreen(@"avatar Ann local \([-\d.]+, -1\.40, [^\n]* (WALK|RUN) ", 30, true);
        // The swimming height (−1.07) and the floating height (−1.52) differ, so each line proves
        // both the state and the raised position, on both screens.
        a.WaitForScreen(@"avatar Ann local \([-\d.]+, -1\.07, [^\n]* SWIM anim Swim", 30, true);
        b.WaitForScreen(@"avatar Ann remote \([-\d.]+, -1\.07, [^\n]* SWIM anim Swim", 30, true);
        a.WaitForScreen(@"avatar Ann local \([-\d.]+, -1\.52, [^\n]* FLOAT anim Float", 30, true);
        b.WaitForScreen(@"avatar Ann remote \([-\d.]+, -1\.52, [^\n]* FLOAT anim Float", 30, true);
    }

    [Fact]
    public void ChairSeatsOneFacingItsWayAndATapElsewhereFreesIt()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Chair", a, b);
        a.Send(TapOn(a.Screen(), "Chair"));
        // The chair seats the avatar at (2.30, 0, 6.50) facing yaw 270. Sitting disables the Sit
        // button and enables Drink; the "\n" excludes a "[disabled]" suffix.
        var screen = a.WaitForScreen(@"avatar Ann local \(2\.30, 0\.00, 6\.50\) yaw 270 [^\n]* SIT anim Sitting", 30, true);
        Assert.Contains("Button SittingButton bg=icon_sit_dis 64x64 width=52 [disabled]", screen);
        Assert.Contains("Button DrinkButton bg=icon_drink 64x64 width=52\n", screen);
        var seen = b.WaitForScreen(@"avatar Ann remote [^\n]* SIT anim Sitting", 30, true);
        Assert.Contains("state None occupied", Regex.Match(seen, "item Chair[^\n]*").Value);
        // Bob taps the occupied chair: after 1.5 s he is still idle at the spawn point, with no
        // touch effect.
        b.Send(TapOn(seen, "Chair"));
        b.Send("wait 1.5");
        seen = b.Screen();
        Assert.Contains("avatar Bob local (0.00, 0.00, 0.00) yaw 0 head 0 0 IDLE", seen);
        Assert.DoesNotContain("touch effect", seen);

        // Ann taps elsewhere, which stands her up to walk, and Bob's screen then shows the chair
        // without "occupied".
        a.Send("tap 640 100");
        a.WaitForScreen(@"avatar Ann local [^\n]* WALK anim Walk", pattern: true);
        b.WaitForScreen(@"item Chair [^\n]* state None\n", pattern: true);

        // Leaving while seated frees the chair too.
        b.Send(TapOn(b.Screen(), "Chair"));
        b.WaitForScreen(@"avatar Bob local [^\n]* SIT anim Sitting", 30, true);
        a.WaitForScreen(@"item Chair [^\n]* state None occupied", 30, true);
        // Closing Bob's process while he is seated must both drop the head count to 1 and free the
        // chair on Ann's screen.
        b.Dispose();
        a.WaitForScreen("/ 1人");
        a.WaitForScreen(@"item Chair [^\n]* state None\n", pattern: true);
    }

    [Fact]
    public void GroundSitAndSeatedAndStandingDrinks()
    {
        using var a = new PlayerProcess(server: server);
        Enter("Drink", a);
        // The chair's tap is read now, from the spawn view, and sent after the ground sit.
        var chair = TapOn(a.Screen(), "Chair");
        // Sitting on the ground disables both the Sit and Drink buttons.
        a.Send("click SittingButton");
        var screen = a.WaitForScreen("GROUND_SIT anim GroundSitting");
        Assert.Contains("Button SittingButton bg=icon_sit_dis 64x64 width=52 [disabled]", screen);
        Assert.Contains("Button DrinkButton bg=icon_drink_dis 64x64 width=52 [disabled]", screen);

        a.Send(chair);
        a.WaitForScreen("SIT anim Sitting head");
        // The first round drinks seated on the chair and then stands up with a tap. The second
        // drinks standing.
        foreach (var (pose, state) in new[] { ("SIT", "SittingDrink"), ("IDLE", "Drink") })
        {
            a.WaitForScreen("Button DrinkButton bg=icon_drink 64x64 width=52\n");
            a.Send("click DrinkButton");
            screen = a.WaitForScreen($"{pose} anim {state} drinking");
            // While drinking, the FPS camera pitches to 20 and the Drink button is disabled.
            // Within 10 s the drink ends, and both the pitch and the button return.
            Assert.Matches(@"camera: FpsCamera \([^)]*\) 20 \d+ (0|360)\n", screen);
            Assert.Contains("Button DrinkButton bg=icon_drink_dis 64x64 width=52 [disabled]", screen);
            screen = a.WaitForScreen("Button DrinkButton bg=icon_drink 64x64 width=52\n", 10);
            Assert.DoesNotContain("drinking", screen);
            Assert.Matches(@"camera: FpsCamera \([^)]*\) (0|360) \d+ (0|360)\n", screen);
            a.Send("tap 640 150");
            a.WaitForScreen("IDLE anim Idle head");
        }
    }

    [Fact]
    public void FirewoodIsPickedUpIntoTheRightHandAndPutDown()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Wood", a, b);
        a.Send(TapOn(a.Screen(), "FireWood1"));
        var screen = a.WaitForScreen("IDLE anim Idle holding");
        // The held item names its holder and is in the Action state, and the Put button becomes
        // enabled.
        Assert.Matches(@"item FireWood1 [^\n]* holder Ann state Action", screen);
        Assert.Contains("Button PutButton bg=icon_release 64x64 width=52\n", screen);
        // The right hand of the sample avatar's rest pose: 0.8 m to the right at 1.3 m.
        var hand = Pos(screen, "item FireWood1") - Pos(screen, "avatar Ann local");
        Assert.Equal(1.3f, hand.y, 0.05f);
        // The hand offset is checked only as horizontal distance, so any facing passes.
        Assert.Equal(0.8f, new Vector2(hand.x, hand.z).magnitude, 0.05f);
        Assert.InRange(Pos(b.WaitForScreen("holder Ann"), "item FireWood1").y, 1.25f, 1.35f);

        a.Send("click PutButton");
        // Both screens must show the dropped wood on the ground at y 0.08, with no holder, within
        // 0.1 m of each other.
        var dropped = new[] { a, b }.Select(p => Pos(p.WaitForScreen(@"item FireWood1 \([-\d.]+, 0\.08, [^\n]* holder none state None", 10, true), "item FireWood1")).ToArray();
        Assert.InRange(Vector3.Distance(dropped[0], dropped[1]), 0f, 0.1f);
        Assert.Contains("Button PutButton bg=icon_release_dis 64x64 width=52 [disabled]", a.Screen());
    }

    // The firewood's return 300 s after the stoke is not waited for.
    [Fact]
    public void CarriedFirewoodStokesTheBonfireForBothAndVanishes()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Stoke", a, b);
        a.Send(TapOn(a.Screen(), "FireWood1"));
        a.WaitForScreen("IDLE anim Idle holding");
        a.Send("click ViewButton");
        // The bonfire's tap is taken from the top camera's screen.
        a.Send(TapOn(a.WaitForScreen("camera: TopCamera"), "Bonfire"));
        var screen = a.WaitForScreen("STOKE anim Stoke");
        float before = Number(screen, @"bonfire: flame ([\d.]+)");
        // The flame shrinks all the while, so "before" is whatever it was: wait for it to have grown, not for a fixed size.
        foreach (var player in new[] { a, b })
        {
            string grown = null;
            // The grown screen is kept so that the size is checked on the same text that ended the
            // wait: 0.2 more, within 0.01.
            PlayerProcess.WaitUntil(() => Number(grown = player.Screen(), @"bonfire: flame ([\d.]+)") >= before + 0.15f);
            Assert.Equal(before + 0.2f, Number(grown, @"bonfire: flame ([\d.]+)"), 0.01f);
        }
        b.WaitForScreen(@"avatar Ann remote [^\n]* STOKE anim Stoke", pattern: true);
        foreach (var player in new[] { a, b })
        {
            // Both players see the wood hidden, with no holder, at (−1.50, 0.06, 4.00).
            player.WaitForScreen(@"item FireWood1 \(-1\.50, 0\.06, 4\.00\)[^\n]* holder none state None hidden", 10, true);
        }
    }

    // Night from the menu with the flame at its least (the chat's flame command): a newcomer gets both; 60 s
    // later the fire goes out, 10 s later the first player in the room is whited out and sent to the top screen.
    [Fact]
    public void AtNightTheDyingFireEjectsTheLongestInTheRoom()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Ember", a);
        const string flame = @"bonfire: flame ([\d.]+)";
        // t0 and t1 bracket the first reading, and t2 and t3 below bracket the second.
        var (t0, f0, t1) = (DateTime.UtcNow, Number(a.Screen(), flame), DateTime.UtcNow);
        a.Send("click CfgButton");
        // Choosing night shows a warning in the menu, and Button1 confirms it; the sky then
        // becomes the evening skybox.
        a.Send("set SkyStateSelect 夜");
        a.WaitForScreen("一度夜にすると以降は変更できなくなります。");
        a.Send("click Button1");
        a.WaitForScreen("sky: eveningSkybox");
        a.Send("click CloseButton");
        var (t2, f2, t3) = (DateTime.UtcNow, Number(a.Screen(), flame), DateTime.UtcNow);
        // At 0.0001 per 0.125 s, the flame loses 0.0008 per second. The drop must lie between that
        // rate times the shortest possible gap (t2 − t1) and times the longest (t3 − t0), ±0.0002.
        // A 5 s gap means about 0.004.
        Assert.InRange(f0 - f2, 0.0008 * (t2 - t1).TotalSeconds - 0.0002, 0.0008 * (t3 - t0).TotalSeconds + 0.0002);
        // The chat command sets the flame to 0, which shows as the smallest size, 0.0001, with the
        // fire still playing.
        a.Send("set MessageField cmd> set flamesize 0");
        a.Send("click SendButton");
        a.WaitForScreen("bonfire: flame 0.0001 WaitingBeforeExtinguish, fire playing");

        // Bob, entering later, gets both the night sky and the dying flame.
        b.EnterRoom("Bob", "Ember");
        Assert.Contains("sky: eveningSkybox", b.WaitForScreen("avatar Ann remote"));
        b.WaitForScreen("bonfire: flame 0.0001 WaitingBeforeExtinguish, fire playing", 5);
        // Within 65 s the flame reaches 0 and the fire stops on both screens.
        a.WaitForScreen("bonfire: flame 0.0000 WaitingBeforeEvent, fire stopped", 65);
        b.WaitForScreen("fire stopped", 5);
        // The white-out shows as a sun intensity of three or more digits while Ann is still in
        // play. Her PlayUI then gives way to the TopUI, and intensity returns to 0.6. Bob, who
        // entered later, stays in play.
        Assert.Contains("PlayUI(Clone)", a.WaitForScreen(@"sky: eveningSkybox, sun #3852AB intensity \d{3,}", 15, true));
        Assert.DoesNotContain("PlayUI(Clone)", a.WaitForScreen("TopUI(Clone)", 5));
        a.WaitForScreen("intensity 0.6 ", 5);
        Assert.Contains("PlayUI(Clone)", b.Screen());
    }

    [Fact]
    public void ViewButtonSwitchesCamerasThatDragAndScrollMove()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Look", a, b);
        a.Send("drag 640 300 640 500");
        // A 200 px downward drag tilts the head to 40 with yaw 0, and Bob sees the same head pose.
        Assert.Contains("avatar Ann local (0.00, 0.00, 0.00) yaw 0 head 40 0 IDLE", a.WaitForScreen(@"camera: FpsCamera [^\n]* 40 (0|360) (0|360)\n", 10, true));
        b.WaitForScreen("avatar Ann remote (0.00, 0.00, 0.00) yaw 0 head 40 0 IDLE", 10);
        a.Send("drag 640 200 1040 700");
        // The larger drag ends at pitch 45 and yaw 280. Within 15 s the pitch returns to 0 while
        // the yaw stays 280, on both screens.
        var screen = a.WaitForScreen(@"camera: FpsCamera [^\n]* 45 280 (0|360)\n", 10, true);
        Assert.Contains("avatar Ann local (0.00, 0.00, 0.00) yaw 280 head 45 0 IDLE", screen);
        b.WaitForScreen("avatar Ann remote (0.00, 0.00, 0.00) yaw 280 head 45 0 IDLE", 10);
        a.WaitForScreen(@"camera: FpsCamera [^\n]* (0|360) 280 (0|360)\n", 15, true);
        b.WaitForScreen("yaw 280 head 0 0 IDLE", 5);

        a.Send("click ViewButton");
        screen = a.WaitForScreen("camera: TopCamera");
        Assert.Contains("Button ViewButton bg=icon_cam_tps", screen);
        // The top camera is measured from a point 1 m above the avatar and starts 5 m away.
        var eye = Pos(screen, "avatar Ann local") + Vector3.up;
        Assert.Equal(5f, Vector3.Distance(Pos(screen, "camera: TopCamera"), eye), 0.02f);
        // Scrolling 100 gives 2 m and −100 gives 15 m. A scroll of 3 then brings 15 m to 12 m.
        foreach (var (scroll, distance) in new[] { (100, 2f), (-100, 15f), (3, 12f) })
        {
            a.Send($"scroll {scroll}");
            a.Send("wait 0.2");
            Assert.Equal(distance, Vector3.Distance(Pos(a.Screen(), "camera: TopCamera"), eye), 0.02f);
        }
        a.Send("drag 640 360 840 360");
        a.Send("wait 0.5");
        screen = a.Screen();
        // A 200 px sideways drag turns the top camera to pitch 25 and yaw 140, keeping the 12 m
        // distance.
        Assert.Matches(@"camera: TopCamera \([^)]*\) 25 140 (0|360)", screen);
        Assert.Equal(12f, Vector3.Distance(Pos(screen, "camera: TopCamera"), eye), 0.02f);
        a.Send("click ViewButton");
        Assert.Contains("Button ViewButton bg=icon_cam_fps", a.WaitForScreen("camera: FpsCamera"));
    }

    // Bob goes to (-8, 0, 17): in Ann's view until she turns round, and behind the JEEP once she stands at (-6.5, 0, 8).
    [Fact]
    public void NamePlateHidesBehindTheCameraOrACollider()
    {
        using var a = new PlayerProcess(server: server);
        using var b = new PlayerProcess(server: server);
        Enter("Plate", a, b);
        // This tap sends Bob to (−8, 0, 17), where WaitAt checks Ann's view of him.
        b.Send("tap 345 303");
        const string plate = "Label \"Bob\"";
        Assert.Contains(plate, WaitAt(a, "avatar Bob remote", "IDLE", new Vector3(-8f, 0f, 17f)));
        a.Send("drag 100 360 1000 360");
        // Turned round to yaw 180, Ann no longer shows Bob's plate; turned back to 0, she shows it
        // again.
        Assert.DoesNotContain(plate, a.WaitForScreen(@"camera: FpsCamera [^\n]* (0|360) 180 (0|360)\n", 10, true));
        a.Send("drag 1000 360 100 360");
        Assert.Contains(plate, a.WaitForScreen(@"camera: FpsCamera \(-?0\.00, 1\.55, 0\.08\) (0|360) (0|360) (0|360)\n", 10, true));
        // From (−6.5, 0, 8), the JEEP stands between Ann and Bob, so the plate hides.
        a.Send("tap 128 238");
        Assert.DoesNotContain(plate, WaitAt(a, "avatar Ann local", "IDLE", new Vector3(-6.5f, 0f, 8f)));
    }
}

// The JEEP's front panel after each frame, in the Player's scene.
[Collection("engine")]
public class JeepTests
{
    [Theory]
    [InlineData(false, -62.566f)]
    [InlineData(true, -166f)]
    public void FrontPanelHoldsItsPoseAfterEachFrame(bool open, float angle)
    {
        using var play = new PlayScene();
        var jeep = GameObject.Find("JEEP").GetComponent<JEEP>();
        var panel = jeep.transform.Find("FrontPanel");
        // The JEEP's openFrontPanel field is set, choosing between the two poses.
        Scene.Inspect(jeep, "openFrontPanel", open);
        foreach (var other in new[] { Quaternion.identity, Quaternion.Euler(10f, 20f, 30f) })
        {
            // Whatever rotation the panel is given, the next frame must return it to the pose:
            // −166 open or −62.566 closed about x, with y and z fixed, to within 0.01°.
            panel.localRotation = other;
            EngineHost.Frame(0.1f);
            Assert.InRange(Quaternion.Angle(panel.localRotation, Quaternion.Euler(angle, 90.598f, -1.015f)), 0f, 0.01f);
        }
    }
}
