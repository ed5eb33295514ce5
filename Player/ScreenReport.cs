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
        // Map chunks are the scene's root objects named after their address, map/chunk_X_Z.
        var chunks = EngineHost.Scene.Select(o => o.name).Where(n => n.StartsWith("map/")).OrderBy(n => n, System.StringComparer.Ordinal);
        text.AppendLine(("chunks: " + string.Join(" ", chunks)).TrimEnd());
        DescribeWorld(text, camera);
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
                $"yaw {mono.transform.eulerAngles.y:F0} {action} anim {animator.stateName ?? "none"}" +
                $"{(state.Drinking ? " drinking" : "")}{(state.HoldingItem ? " holding" : "")}");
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

    static string P(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"({v.x:F2}, {v.y:F2}, {v.z:F2})");
    static string A(Vector3 e) => string.Create(CultureInfo.InvariantCulture, $"{e.x:F0} {e.y:F0} {e.z:F0}");
}
