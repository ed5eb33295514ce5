// Walking, swimming, sitting, drinking and the bonfire: the animation controller's actions, the play screen's
// action buttons, the bonfire's steps and the local avatar's gait and stuck push, in the Player's scene.
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UIElements;
using UniVRM10;
using static ZalvinorAnimController.ActionDef;
using ActionDef = ZalvinorAnimController.ActionDef;
using SkyState = ZalvinorUIController.SkyState;

/// <summary>
/// Tests in one xUnit collection do not run in parallel with each other. All of these drive the one
/// engine and the ZalvinorUI instance.
/// </summary>
[Collection("engine")]
public class WalkSwimSitRuleTests
{
    [Theory]
    [InlineData(SIT, IDLE, "Idle", false, false)]
    [InlineData(GROUND_SIT, IDLE, "Idle", false, false)]
    [InlineData(STOKE, WALK, "Walk", false, false)]
    [InlineData(SWIM, RUN, "Run", false, false)]
    [InlineData(IDLE, SIT, "Sitting", true, false)]
    [InlineData(IDLE, GROUND_SIT, "GroundSitting", false, true)]
    [InlineData(WALK, FLOAT, "Float", false, false)]
    [InlineData(WALK, SWIM, "Swim", false, false)]
    [InlineData(IDLE, DRINK, "Drink", false, false)]
    [InlineData(SIT, DRINK, "SittingDrink", true, false)]
    [InlineData(GROUND_SIT, DRINK, "GroundSitting", false, true)]
    [InlineData(IDLE, PICKUP, "PickUp", false, false)]
    [InlineData(IDLE, STOKE, "Stoke", false, false)]
    public void SetActionLeadsTheAnimatorToTheActionsState(ActionDef pose, ActionDef action, string state, bool sitChair, bool sitGround)
    {
        // Without a scene, only the engine is booted; an animator is all this test needs.
        using var play = new PlayScene(scene: false);
        var animator = new GameObject("Avatar").AddComponent<Animator>();
        animator.runtimeAnimatorController = World.AnimController();
        var anim = new ZalvinorAnimController();
        anim.SetAction(animator, pose);
        // A frame between the two calls lets the pose take effect before the action is set, as it
        // would in play.
        EngineHost.Frame(0.1f);
        anim.SetAction(animator, action);
        EngineHost.Frame(0.1f);
        var flags = ZalvinorStateManager.getInstance(animator);
        // A sitting pose followed by IDLE clears both sit flags. A drink keeps the pose's flag:
        // SIT gives SittingDrink with SitChair, and GROUND_SIT stays in GroundSitting with
        // SitGrand.
        Assert.Equal((state, sitChair, sitGround), (animator.stateName, flags.SitChair, flags.SitGrand));
    }

    [Theory]
    [InlineData(SIT, DRINK, SIT)]
    [InlineData(GROUND_SIT, DRINK, GROUND_SIT)]
    [InlineData(IDLE, DRINK, IDLE)]
    [InlineData(SIT, PICKUP, IDLE)]
    [InlineData(IDLE, SWIM, SWIM)]
    public void ResetTriggerEndsADrinkInItsPoseAndAPickupStanding(ActionDef pose, ActionDef action, ActionDef after)
    {
        using var play = new PlayScene(scene: false);
        var animator = new GameObject("Avatar").AddComponent<Animator>();
        // No controller is assigned and no frame runs, so only what GetAction reports after the
        // calls is checked. A drink returns to its pose, a pickup from SIT ends in IDLE, and SWIM
        // is left as it was.
        var anim = new ZalvinorAnimController();
        anim.SetAction(animator, pose);
        anim.SetAction(animator, action);
        anim.ResetTrigger(animator);
        Assert.Equal(after, anim.GetAction(animator));
    }

    // drinkSitPut: E enabled, D disabled, - left as it was.
    [Theory]
    [InlineData(IDLE, "", "EE-")]
    [InlineData(WALK, "", "DD-")]
    [InlineData(SWIM, "", "DD-")]
    [InlineData(STOKE, "", "---")]
    [InlineData(IDLE, "hold", "DEE")]
    [InlineData(IDLE, "drinking", "DE-")]
    [InlineData(SIT, "chair", "EDD")]
    [InlineData(SIT, "chair hold", "DDD")]
    [InlineData(SIT, "chair drinking", "DDD")]
    [InlineData(GROUND_SIT, "ground", "DDD")]
    public void UpdateActionSetsTheDrinkSitAndPutButtons(ActionDef action, string flags, string drinkSitPut)
    {
        // The play screen is needed here, so the full scene is built.
        using var play = new PlayScene();
        var animator = new GameObject("Avatar").AddComponent<Animator>();
        var state = ZalvinorStateManager.getInstance(animator);
        (state.HoldingItem, state.SitChair, state.SitGrand, state.Drinking) =
            (flags.Contains("hold"), flags.Contains("chair"), flags.Contains("ground"), flags.Contains("drinking"));
        var gui = (ZalvinorUIViewPlay)play.Controller.GetZalvinorUI("PlayUI");
        var root = gui.GetComponent<UIDocument>().rootVisualElement;
        // Each case runs twice, with all three buttons first disabled and then enabled. A '-' in
        // the expectation takes the starting state, so a button that UpdateAction leaves alone
        // reads D the first time and E the second. STOKE's "---" thus reads "DDD", then "EEE".
        foreach (bool before in new[] { false, true })
        {
            gui.Drinkable(before);
            gui.GrandSitable(before);
            gui.RelaseItem(before);
            ZalvinorUI.getInstance().UpdateAction(action, animator);
            // Letters are in the order Drink, Sitting, Put, matching the expectation string.
            string shown = string.Concat(new[] { "DrinkButton", "SittingButton", "PutButton" }.Select(b => root.Q<Button>(b).enabledSelf ? 'E' : 'D'));
            Assert.Equal(drinkSitPut.Replace('-', before ? 'E' : 'D'), shown);
        }
    }

    // The flame shrinks 0.0001 every 0.125 s; at its smallest it goes out after 60 s, but only at night.
    [Theory]
    [InlineData(SkyState.Night, 59.9f, true)]
    [InlineData(SkyState.Night, 60f, false)]
    [InlineData(SkyState.Dusk, 60f, true)]
    public void AtItsSmallestTheFireGoesOutAfter60sOnlyAtNight(SkyState sky, float seconds, bool lit)
    {
        using var play = new PlayScene();
        ZalvinorUI.getInstance().SetSkyState(sky, false);
        play.Bonfire.SetStoke(0.2f);
        // 0.1 s is short of the 0.125 s step, so the size has not changed yet.
        EngineHost.Frame(0.1f);
        Assert.Equal(0.2f, play.Bonfire.GetFlameSize());
        // At 0.15 s one step has passed: 0.2 − 0.0001 = 0.1999.
        EngineHost.Frame(0.05f);
        Assert.Equal(0.1999f, play.Bonfire.GetFlameSize(), 5);
        // One step from 0.00015 brings the flame to its smallest size, 0.0001, where it stays.
        // From there the 60 s count runs: 59.9 s at night leaves it lit, and 60 s puts it out with
        // size 0. At dusk it stays lit at 0.0001.
        play.Bonfire.SetStoke(0.00015f);
        EngineHost.Frame(0.125f);
        EngineHost.Frame(seconds);
        Assert.Equal((lit, lit ? 0.0001f : 0f), (play.Fire.isPlaying, play.Bonfire.GetFlameSize()));
        // Stoking a fire that went out lights it again at once.
        play.Bonfire.SetStoke(0.2f);
        Assert.True(play.Fire.isPlaying);
    }

    [Theory]
    [InlineData(0.2f, 0.4f)]
    [InlineData(0.4f, 0.5f)]
    public void StokingAdds02UpTo05TwoSecondsLaterAndTellsTheRoom(float before, float after)
    {
        using var play = new PlayScene();
        using var hub = new RecordingHub("P1");
        // 0.2 + 0.2 gives 0.4, while 0.4 + 0.2 is capped to 0.5. The size changes only between 1.9
        // s and 2.1 s after Stoke.
        play.Bonfire.SetStoke(before);
        play.Bonfire.Stoke();
        EngineHost.Frame(1.9f);
        Assert.Equal(before, play.Bonfire.GetFlameSize(), 3);
        EngineHost.Frame(0.2f);
        Assert.Equal(after, play.Bonfire.GetFlameSize(), 3);
        // Exactly one room call is made, carrying the new size.
        Assert.Equal("StokeAsync", Assert.Single(hub.Calls).Call);
        Assert.Equal(after, (float)hub.Calls[0].Arg, 3);
    }

    // 10 s after the fire went out the room names a player to eject; at the height of the white-out that player leaves.
    [Theory]
    [InlineData("P1", true)]
    [InlineData("P2", false)]
    public void TenSecondsAfterTheFireWentOutTheNamedPlayerLeaves(string ejected, bool leaves)
    {
        using var play = new PlayScene();
        using var hub = new RecordingHub("P1") { EjectId = ejected };
        ZalvinorUI.getInstance().SetSkyState(SkyState.Night, false);
        // The same path as above puts the fire out at night after the 0.125 s step and 60 s.
        play.Bonfire.SetStoke(0.00015f);
        EngineHost.Frame(0.125f);
        EngineHost.Frame(60f);
        EngineHost.Frame(9.5f);
        EngineHost.Frame(0.5f);
        // Even exactly 10 s after the fire went out, nothing has reached the room yet. The calls
        // show up within the next 3 s.
        Assert.Empty(hub.Calls);
        EngineHost.Frame(3f);
        // Only when the named player is the local one (P1) does LeaveAsync follow the query.
        Assert.Equal(leaves ? new[] { "GetForceEjectPlayerId", "LeaveAsync" } : new[] { "GetForceEjectPlayerId" }, hub.Calls.Select(c => c.Call));
    }

    // Idle or walking, the avatar runs from 10 m; running, it walks under 2 m; under 0.3 m it has arrived.
    [Theory]
    [InlineData(false, 10.1f, RUN)]
    [InlineData(false, 9.9f, WALK)]
    [InlineData(true, 2.1f, RUN)]
    [InlineData(true, 1.9f, WALK)]
    [InlineData(false, 0.35f, WALK)]
    [InlineData(true, 0.25f, IDLE)]
    public void RemainingDistancePicksTheGait(bool running, float distance, ActionDef gait)
    {
        using var play = new PlayScene();
        var avatar = play.Avatar();
        // To test the running thresholds, the avatar first sets off on a 20 m trip so that it is
        // already running.
        if (running)
        {
            Go(avatar, 20f);
            Assert.Equal(RUN, avatar.GetAction());
        }
        // The new destination is measured from where the avatar now is. For example, 0.35 m is
        // still beyond the 0.3 m arrival distance, so it walks.
        Go(avatar, distance);
        Assert.Equal(gait, avatar.GetAction());
    }

    static void Go(ZalvinorAvatarLocal avatar, float distance)
    {
        var agent = avatar.GetComponent<NavMeshAgent>();
        // nextPosition is the agent's simulated position, so the distance is taken from where the
        // agent itself stands.
        agent.SetDestination(agent.nextPosition + Vector3.forward * distance);
        EngineHost.Frame(0.01f);
    }

    // The check comes after 0.5 s of walking, when the animation has carried the avatar 0.375 s × speed.
    [Theory]
    [InlineData(0.75f, 0.2f)]
    [InlineData(0.85f, 0f)]
    public void AWalkerThatGainsUnder03mIn05sIsPushed02mForward(float walkSpeed, float push)
    {
        using var play = new PlayScene();
        // The Walk state's speed is set on the loaded controller before the avatar is created.
        Resources.Load<RuntimeAnimatorController>("KsSysAnimController").states.Find(s => s.name == "Walk").speed = walkSpeed;
        var avatar = play.Avatar();
        float start = avatar.transform.position.z;
        avatar.GetComponent<NavMeshAgent>().SetDestination(avatar.transform.position + Vector3.forward * 5f);
        // Four 0.125 s frames make the 0.5 s after which the check runs.
        for (int i = 0; i < 4; i++)
        {
            EngineHost.Frame(0.125f);
        }
        Assert.Equal(WALK, avatar.GetAction());
        // At 0.75 the animation has carried 0.75 × 0.375 = 0.28 m, under 0.3 m, so a 0.2 m push is
        // added, giving z = start + 0.375 + 0.2. At 0.85, 0.85 × 0.375 = 0.32 m, so there is no
        // push.
        Assert.Equal(start + walkSpeed * 0.5f + push, avatar.transform.position.z, 3);
    }
}

// The engine booted for one test, with the Player's scene built and ZalvinorUI pointed at its controller;
// Dispose puts ZalvinorUI's controller and the test's SynchronizationContext back.
sealed class PlayScene : IDisposable
{
    /// <summary>
    /// This is the private controller field of ZalvinorUI, swapped to the scene's controller and
    /// restored in Dispose.
    /// </summary>
    static readonly FieldInfo UiController = typeof(ZalvinorUI).GetField("_controller", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// The avatar's ground lies here, 1000 m out in x and z.
    /// </summary>
    static readonly Vector3 Field = new Vector3(1000f, 0f, 1000f);
    /// <summary>
    /// The nav mesh is static: it is baked once and reused by every PlayScene that asks for an
    /// avatar.
    /// </summary>
    static NavMeshData _field;
    /// <summary>
    /// This captures the context current when the scene is made, so Dispose can put it back after
    /// the engine has run.
    /// </summary>
    readonly SynchronizationContext _context = SynchronizationContext.Current;
    readonly object _ui;
    public readonly ZalvinorUIController Controller;

    public PlayScene(bool scene = true)
    {
        EngineHost.Boot(Path.GetTempPath(), "1.0.0", 1280, 720);
        // The controller is saved before it is replaced, so Dispose restores whatever was there.
        _ui = UiController.GetValue(ZalvinorUI.getInstance());
        if (scene)
        {
            // Without a scene, Controller stays null, and Bonfire and Fire find nothing.
            Scene.Build();
            Controller = GameObject.Find("ZalvinorUIController").GetComponent<ZalvinorUIController>();
            UiController.SetValue(ZalvinorUI.getInstance(), Controller);
        }
        // A zero-length frame lets the freshly built scene start before the test acts.
        EngineHost.Frame(0f);
    }

    /// <summary>
    /// Both are looked up by name on each access.
    /// </summary>
    public ZalvinorItemBonfire Bonfire => GameObject.Find("Bonfire").GetComponent<ZalvinorItemBonfire>();
    public ParticleSystem Fire => Bonfire.GetComponentInChildren<ParticleSystem>();

    // The local avatar as ZalvinorAvatarsManager builds it, standing on a baked field far from the Player's world.
    public ZalvinorAvatarLocal Avatar()
    {
        if (_field is null)
        {
            _field = new NavMeshData();
            // The bake covers 100 × 2 × 100 m around Field, with no build sources.
            NavMeshBuilder.UpdateNavMeshDataAsync(_field, default, new List<NavMeshBuildSource>(), new Bounds(Field, new Vector3(100f, 2f, 100f)));
            NavMesh.AddNavMeshData(_field);
        }
        var ground = new GameObject("FieldGround").AddComponent<BoxCollider>();
        // A 1 m thick box centred 0.5 m down puts its top at y = 0, level with Field.
        ground.center = Field + Vector3.down * 0.5f;
        ground.size = new Vector3(100f, 1f, 100f);
        var load = Vrm10.LoadPathAsync(Path.Combine(AppContext.BaseDirectory, "avatars", "Avatar_Sample1.vrm"), true, ControlRigGenerationOption.Generate, true);
        // This polls the load for up to 10 s of real time, running a zero-length frame every 5 ms
        // so the load can progress.
        for (DateTime end = DateTime.UtcNow.AddSeconds(10); !load.IsCompleted && DateTime.UtcNow < end; Thread.Sleep(5))
        {
            EngineHost.Frame(0f);
        }
        var avatar = load.Result.gameObject.AddComponent<ZalvinorAvatarLocal>();
        // These fields are set before the next frame, so the avatar's start sees the name, the id
        // and the starting pose.
        avatar._playerName = "Ann";
        avatar._playerId = "P1";
        avatar._firstPosition = Field;
        avatar._firstRotation = Quaternion.identity;
        EngineHost.Frame(0f);
        return avatar;
    }

    public void Dispose()
    {
        UiController.SetValue(ZalvinorUI.getInstance(), _ui);
        // This restores the context captured in the constructor.
        SynchronizationContext.SetSynchronizationContext(_context);
    }
}
