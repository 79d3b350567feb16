// Stand-in for the LANTALOR upscaler component, a renderer part. An upscaler needs a GPU that this machine does
// not have, so the requested upscaler never becomes active and GetActiveUpscaler reports None.
using UnityEngine;
using UnityEngine.Rendering;

namespace LANTALOR.Upscaling.Framework
{
    public enum UpscalerName { None, FSR, DLSS, XeSS }

    public class LANTALORUpscaler : MonoBehaviour
    {
        public UpscalerName upscaler = UpscalerName.FSR;

        UpscalerName active = UpscalerName.None;

        void OnEnable()
        {
            active = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? UpscalerName.None : upscaler;
        }

        void OnDisable()
        {
            active = UpscalerName.None;
        }

        public UpscalerName GetActiveUpscaler() => active;
    }
}
