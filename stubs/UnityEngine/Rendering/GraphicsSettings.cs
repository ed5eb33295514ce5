// Stand-in for Unity's UnityEngine.Rendering.GraphicsSettings and RenderPipelineAsset, and
// UnityEngine.QualitySettings (engine core), written for this project.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        // The quality level's pipeline when it has one, else the default, as in Unity.
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }
}

namespace UnityEngine
{
    public static class QualitySettings
    {
        public static Rendering.RenderPipelineAsset renderPipeline { get; set; }
    }
}
