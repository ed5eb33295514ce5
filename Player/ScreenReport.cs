// The Player's `screen`: what the screen shows, read from the engine stand-in's state.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

public static class ScreenReport
{
    public static string Describe()
    {
        var text = new StringBuilder("== screen ==\n");
        text.AppendLine(UIHost.Describe());
        var camera = Camera.main;
        text.AppendLine(camera != null ? $"camera: {camera.name} {P(camera.transform.position)} {A(camera.transform.eulerAngles)}" : "camera: none");
        var urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        var sun = RenderSettings.sun;
        text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"quality: {Application.targetFrameRate} fps, " +
            $"render scale {urp.renderScale}, MSAA {urp.msaaSampleCount}, sun shadows {(sun != null ? sun.shadows : "none")}"));
        DescribeSkyAndSound(text, sun);
        // Map chunks are the scene's root objects named after their address, map/chunk_X_Z.
        var chunks = EngineHost.Scene.Select(o => o.name).Where(n => n.StartsWith("map/")).OrderBy(n => n, System.StringComparer.Ordinal);
        text.AppendLine(("chunks: " + string.Join(" ", chunks)).TrimEnd());
        DescribeWorld(text, camera);
        DescribeVoice(text);
        foreach (var drawn in EngineHost.GuiDrawn) text.AppendLine("gui: " + GuiLines(drawn));
        text.AppendLine("== end ==");
        return text.ToString();
    }

    // The avatars, the touch effect, the items and the bonfire, with each item's point on the screen.
    static void DescribeWorld(StringBuilder text, Camera camera)
    {
        var roots = EngineHost.Scene.ToList();
        ZalvinorAvatarLocal local = null;
        foreach (var avatar in roots.Select(o => o.GetComponent<IZalvinorAvatarBase>()).Where(a => a != null))
        {
            var mono = (MonoBehaviour)avatar;
            var animator = mono.GetComponent<Animator>();
            var state = ZalvinorStateManager.getInstance(animator);
            var action = avatar is ZalvinorAvatarLocal l ? (local = l).GetAction() : ((ZalvinorAvatarRemote)avatar).GetAnimController().GetAction(animator);
            text.AppendLine($"avatar {avatar.GetPlayerName()} {(avatar.IsLocalPlayer() ? "local" : "remote")} {P(mono.transform.position)} " +
                $"yaw {mono.transform.eulerAngles.y:F0} head {Look(animator, mono.transform)} {action} anim {animator.stateName ?? "none"}" +
                $"{(state.Drinking ? " drinking" : "")}{(state.HoldingItem ? " holding" : "")} head light {HeadLight(mono)}");
        }
        var touch = roots.FirstOrDefault(o => o.name == "TouchEffect(Clone)" && o.activeSelf);
        if (touch != null) text.AppendLine($"touch effect {P(touch.transform.position)}");
        var slots = local == null ? null : (Dictionary<ZalvinorItem.ItemType, ZalvinorItem.ItemInfo>)typeof(ZalvinorAvatarLocal)
            .GetField("_item", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(local);
        foreach (var item in roots.SelectMany(o => o.GetComponentsInChildren<ZalvinorItem>(true)))
        {
            var collider = item.GetComponent<Collider>();
            var point = camera != null ? camera.WorldToScreenPoint(collider != null ? collider.bounds.center : item.transform.position) : Vector3.zero;
            var slot = slots != null && slots.TryGetValue(item.GetItemType(), out var info) && info._item == item ? info._state : ZalvinorItem.ItemState.None;
            var holder = item.transform.parent != null ? item.transform.root.GetComponent<IZalvinorAvatarBase>()?.GetPlayerName()
                : slot == ZalvinorItem.ItemState.Action ? local.GetPlayerName() : null;
            var renderer = item.GetComponent<Renderer>();
            text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"item {item.name} {P(item.transform.position)}" +
                $"{(point.z > 0 && point.x >= 0 && point.x <= Screen.width && point.y >= 0 && point.y <= Screen.height ? $" at {point.x:F0},{point.y:F0}" : "")}" +
                $" holder {holder ?? "none"} state {slot}{(item.IsOccupied() ? " occupied" : "")}{(renderer != null && !renderer.enabled ? " hidden" : "")}"));
            if (item is ZalvinorItemBonfire bonfire)
            {
                var fire = bonfire.GetComponentInChildren<ParticleSystem>(true);
                var fireState = typeof(ZalvinorItemBonfire).GetField("_fireState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(bonfire);
                text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"bonfire: flame {bonfire.GetFlameSize():F4} {fireState}, fire {(fire != null && fire.isPlaying ? "playing" : "stopped")}"));
            }
        }
        var jeep = roots.Select(o => o.GetComponent<JEEP>()).FirstOrDefault(j => j != null);
        var panel = jeep?.transform.Find("FrontPanel");
        if (panel != null) text.AppendLine($"jeep: front panel {A(panel.localEulerAngles)}");
    }

    // Where the head looks relative to the body: pitch (down positive) and yaw, in degrees.
    static string Look(Animator animator, Transform body)
    {
        var e = (Quaternion.Inverse(body.rotation) * animator.GetBoneTransform(HumanBodyBones.Head).rotation).eulerAngles;
        return $"{Mathf.RoundToInt(Mathf.DeltaAngle(0f, e.x))} {Mathf.RoundToInt(Mathf.DeltaAngle(0f, e.y))}";
    }

    static string HeadLight(MonoBehaviour avatar)
    {
        var light = avatar.GetComponentsInChildren<Light>(true).FirstOrDefault();
        if (light == null || !light.enabled) return "off";
        var c = light.color;
        return $"#{(int)(c.r * 255):X2}{(int)(c.g * 255):X2}{(int)(c.b * 255):X2}";
    }

    static void DescribeVoice(StringBuilder text)
    {
        var vivox = Unity.Services.Vivox.VivoxService.Instance;
        if (!vivox.IsLoggedIn) return;
        text.Append($"voice: logged in as {vivox.SignedInPlayerId}, muted {(vivox.IsInputDeviceMuted ? "yes" : "no")}, in {vivox.InputDeviceVolume} out {vivox.OutputDeviceVolume}, " +
            $"transmitting {string.Join(" ", vivox.TransmittingChannels)}");
        foreach (var (name, participants) in vivox.ActiveChannels)
        {
            var self = participants.FirstOrDefault(p => p.IsSelf);
            text.Append(string.Create(CultureInfo.InvariantCulture, $"; {name} {(Unity.Services.Vivox.VivoxService.Position3D(name) != null ? "3D" : "2D")} self energy {self?.AudioEnergy ?? 0:F1}"));
        }
        text.AppendLine();
    }

    // The sky and sun SetSkyState sets, the FPS camera's ambient sources that play, and the mixer's exposed values.
    static void DescribeSkyAndSound(StringBuilder text, Light sun)
    {
        var sound = EngineHost.Scene.Select(o => o.GetComponent<ZalvinorSoundController>()).FirstOrDefault(x => x != null);
        var playing = sound == null ? new string[0] : sound.GetComponentsInChildren<AudioSource>()
            .Where(s => s.isPlaying && !s.mute).Select(s => s.name.Replace("Sound", "").ToLowerInvariant()).ToArray();
        var c = sun != null ? sun.color : Color.black;
        text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"sky: {(RenderSettings.skybox != null ? RenderSettings.skybox.name : "none")}, " +
            $"sun #{Mathf.RoundToInt(c.r * 255):X2}{Mathf.RoundToInt(c.g * 255):X2}{Mathf.RoundToInt(c.b * 255):X2} intensity {sun?.intensity} " +
            $"shadow strength {sun?.shadowStrength}, sound {(playing.Length > 0 ? string.Join(" ", playing) : "none")}"));
        var controller = EngineHost.Scene.Select(o => o.GetComponent<ZalvinorUIController>()).FirstOrDefault(x => x != null);
        var mixer = controller == null ? null : (UnityEngine.Audio.AudioMixer)typeof(ZalvinorUIController)
            .GetField("_audioMixer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(controller);
        if (mixer == null) return;
        text.AppendLine("mixer: " + string.Join(", ", new[] { "Master", "River", "Env" }.Select(p =>
            string.Create(CultureInfo.InvariantCulture, $"{p} {(mixer.GetFloat("ExposedParam_" + p, out float db) ? db : 0f):F1} dB"))));
    }

    // What OnGUI drew, its lines joined by " | "; of a long text the first line and the last five.
    static string GuiLines(string drawn)
    {
        var lines = drawn.Split('\n');
        return string.Join(" | ", lines.Length <= 7 ? lines : lines.Take(1).Append($"({lines.Length - 6} lines)").Concat(lines.TakeLast(5)));
    }

    static string P(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"({v.x:F2}, {v.y:F2}, {v.z:F2})");
    static string A(Vector3 e) => string.Create(CultureInfo.InvariantCulture, $"{e.x:F0} {e.y:F0} {e.z:F0}");
}
