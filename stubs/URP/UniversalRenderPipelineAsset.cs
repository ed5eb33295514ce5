// Stand-in for URP's UniversalRenderPipelineAsset (UnityEngine.Rendering.Universal), written for this project:
// nothing is drawn, the asset keeps the settings as set.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        // A fresh asset renders at full scale without multisampling.
        public float renderScale { get; set; } = 1.0f;
        public int msaaSampleCount { get; set; } = 1;
    }
}
