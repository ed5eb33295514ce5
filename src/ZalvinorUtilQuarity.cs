/*
 * Holds the process-wide rendering quality level and applies it to the active Universal Render
 * Pipeline asset, the sun light and the frame-rate target. SetQuality also stores the chosen level
 * in user settings, which saves to disk when the level changed.
 */
using GalriRo;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using static ZalvinorUtilQuarity;

public static class ZalvinorUtilQuarity
{
    public enum Quarity
    {
        Low,
        High
    }
    private static Quarity _currentQuarity;
    private static UniversalRenderPipelineAsset _urp;
    public static Quarity GetCurrentQuarity()
    {
        return _currentQuarity;
    }
    public static void SetQuality(Quarity quarity)
    {
        if(_urp == null)
        {
            // Cached on the first call. The active pipeline must be a URP asset, since otherwise
            // the cast leaves _urp null and the setters below dereference it.
            _urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        }
        switch (quarity)
        {
            case Quarity.Low:
                Application.targetFrameRate = 30;
                _urp.renderScale = 0.7f;
                if(RenderSettings.sun != null)
                    RenderSettings.sun.shadows = LightShadows.None;
                _urp.msaaSampleCount = 1;
                _currentQuarity = Quarity.Low;
                break;
            case Quarity.High:
                Application.targetFrameRate = 60;
                _urp.renderScale = 1.0f;
                if(RenderSettings.sun != null)
                    RenderSettings.sun.shadows = LightShadows.Hard;
                _urp.msaaSampleCount = 8;
                _currentQuarity = Quarity.High;
                break;
        }
        // A value matching neither case leaves _currentQuarity unchanged, so the stored setting
        // receives the previous level.
        ZalvinorUtilSetting.getInstance().Settings.Quority = _currentQuarity;
    }

}
