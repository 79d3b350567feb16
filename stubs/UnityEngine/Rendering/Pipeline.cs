// Stand-in for Unity's UnityEngine.Rendering: render-state enums, GraphicsSettings and the render pipeline types, held only.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Always = 8 }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000, Overlay = 4000 }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        // The project's pipeline: URP, one asset for the whole run.
        static RenderPipelineAsset pipeline;

        public static RenderPipelineAsset defaultRenderPipeline
        {
            get => pipeline ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
            set => pipeline = value;
        }

        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    public abstract class RenderPipeline
    {
        // A camera render request is drawing, which the stand-in does not do; URP accepts its single-camera requests.
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => data is Universal.UniversalRenderPipeline.SingleCameraRequest;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}
