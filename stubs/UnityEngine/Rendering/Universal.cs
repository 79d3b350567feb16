// Stand-in for Unity's URP types (UnityEngine.Rendering.Universal): render scale, camera data, camera requests, held.
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Settings are only held and nothing renders; a camera request carries only its destination.
    /// </summary>
    public enum CameraRenderType { Base, Overlay }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        float scale = 1f;

        public float renderScale { get => scale; set => scale = Mathf.Clamp(value, 0.1f, 2f); }
    }

    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
    }
}
