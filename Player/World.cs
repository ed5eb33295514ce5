// The Player's world: the room's ground with a terraced pond under WaterBlock_50m, the bonfire, firewood, a
// chair and the JEEP, as the scene would hold them (placeholder art: colliders, plain materials), and the
// placeholder KsSysAnimController. Ground is on layer Default; the props on user layer 8, so that the
// scripts' ground checks and the NavMesh surface see only the ground.
using UnityEngine;

public static class World
{
    public const int PropLayer = 8;
    public static readonly Vector3 PondCenter = new Vector3(0f, 0f, 30f);

    public static void Build()
    {
        // Ground: square rings around the pond, each 0.7 m below the last, and the pond's floor.
        var ground = new GameObject("Ground");
        float[] edges = { 150f, 12f, 9f, 6f, 0f };
        for (int k = 0; k < 4; k++)
        {
            float top = -0.7f * k, outer = edges[k], inner = edges[k + 1];
            float side = (outer + inner) * 0.5f, width = outer - inner;
            if (inner == 0f)
            {
                Box(ground, new Vector3(0f, 0f, 0f), new Vector2(2f * outer, 2f * outer), top);
                continue;
            }
            Box(ground, new Vector3(0f, 0f, side), new Vector2(2f * outer, width), top);
            Box(ground, new Vector3(0f, 0f, -side), new Vector2(2f * outer, width), top);
            Box(ground, new Vector3(side, 0f, 0f), new Vector2(width, 2f * inner), top);
            Box(ground, new Vector3(-side, 0f, 0f), new Vector2(width, 2f * inner), top);
        }

        var water = new GameObject("WaterBlock_50m") { layer = LayerMask.NameToLayer("Water") };
        water.transform.position = PondCenter + new Vector3(0f, -0.2f, 0f);
        water.transform.localScale = new Vector3(50f, 1f, 50f);
        Art(water, "Water");

        var bonfire = Prop("Bonfire", new Vector3(0f, 0f, 6f), 180f);
        var bonfireBox = bonfire.AddComponent<BoxCollider>();
        bonfireBox.center = new Vector3(0f, 0.25f, 0f);
        bonfireBox.size = new Vector3(0.8f, 0.5f, 0.8f);
        var fire = new GameObject("Fire");
        fire.transform.SetParent(bonfire.transform, false);
        fire.AddComponent<ParticleSystem>();
        bonfire.AddComponent<ZalvinorItemBonfire>();

        // The seat's front is 0.2 m ahead of the chair's pivot and 0.2 m below it, where ZalvinorItemChair sits.
        var chair = Prop("Chair", new Vector3(2.5f, 0.2f, 6.5f), -90f);
        var seat = chair.AddComponent<BoxCollider>();
        seat.center = new Vector3(0f, 0.02f, 0.1f);
        seat.size = new Vector3(0.5f, 0.44f, 0.5f);
        chair.AddComponent<ZalvinorItemChair>();

        foreach (var (name, x, z) in new[] { ("FireWood1", -1.5f, 4f), ("FireWood2", -2f, 4.6f) })
        {
            var wood = Prop(name, new Vector3(x, 0.06f, z), 30f);
            var capsule = wood.AddComponent<CapsuleCollider>();
            capsule.radius = 0.06f;
            capsule.height = 0.6f;
            capsule.direction = 0;
            wood.AddComponent<Rigidbody>();
            Art(wood, "Wood");
            wood.AddComponent<ZalvinorItemWoods>();
        }

        var jeep = Prop("JEEP", new Vector3(-8f, 0f, 12f), 0f);
        var body = jeep.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(1.8f, 1.8f, 4f);
        var panel = new GameObject("FrontPanel");
        panel.transform.SetParent(jeep.transform, false);
        panel.transform.localPosition = new Vector3(0f, 1.2f, 1.6f);
        Scene.Inspect(jeep.AddComponent<JEEP>(), "boneFrontPanel", panel.transform);
    }

    // The placeholder controller: the states the game's triggers, bools and integers lead to.
    public static RuntimeAnimatorController AnimController()
    {
        var controller = new RuntimeAnimatorController { name = "KsSysAnimController" };
        controller.states.AddRange(new[]
        {
            new AnimatorState { name = "Drink", trigger = "Drink", length = 3f, behaviours = new StateMachineBehaviour[] { new AnimTriggerEventDrinking() } },
            new AnimatorState { name = "SittingDrink", trigger = "SittingDrink", length = 3f, behaviours = new StateMachineBehaviour[] { new AnimTriggerEventSittingDrink() } },
            new AnimatorState { name = "PickUp", trigger = "PickUp", length = 1f },
            new AnimatorState { name = "Sitting", parameter = "IsSitting", value = 1 },
            new AnimatorState { name = "GroundSitting", parameter = "IsGroundSitting", value = 1 },
            new AnimatorState { name = "Stoke", parameter = "IsStoke", value = 1 },
            new AnimatorState { name = "Swim", parameter = "Swim", value = 5, speed = 1f },
            new AnimatorState { name = "Float", parameter = "Swim", value = 3 },
            new AnimatorState { name = "Run", parameter = "Move", value = 5, speed = 4f },
            new AnimatorState { name = "Walk", parameter = "Move", value = 3, speed = 1.4f },
            new AnimatorState { name = "Idle" },
        });
        return controller;
    }

    // A box of the ground: its footprint around the pond's centre, from its top down to 10 m below zero.
    static void Box(GameObject ground, Vector3 offset, Vector2 footprint, float top)
    {
        var box = ground.AddComponent<BoxCollider>();
        box.center = PondCenter + offset + new Vector3(0f, (top - 10f) * 0.5f, 0f);
        box.size = new Vector3(footprint.x, top + 10f, footprint.y);
    }

    static GameObject Prop(string name, Vector3 position, float yaw)
    {
        var prop = new GameObject(name) { layer = PropLayer };
        prop.transform.position = position;
        prop.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return prop;
    }

    static void Art(GameObject target, string material)
    {
        target.AddComponent<MeshRenderer>().materials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = material } };
    }
}
