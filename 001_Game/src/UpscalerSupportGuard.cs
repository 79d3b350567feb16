/*
 * Boot adds a standalone guard object before the first scene loads. Its Start coroutine then finds
 * the first LANTALORUpscaler, polls it frame by frame and destroys the guard whether or not it
 * intervened.
 */
using System.Collections;
using LANTALOR.Upscaling.Framework;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// If the scene's enabled LANTALORUpscaler has no active upscaler within a few frames,
/// this guard disables the component and resets the render scale to native.
/// </summary>
public sealed class UpscalerSupportGuard : MonoBehaviour
{
    private const int FramesToWaitForUpscaler = 30;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        var go = new GameObject("[UpscalerSupportGuard]");
        go.AddComponent<UpscalerSupportGuard>();
    }

    private IEnumerator Start()
    {
        LANTALORUpscaler upscaler = FindFirstObjectByType<LANTALORUpscaler>();
        // With no upscaler, or one already disabled, there is nothing to guard.
        if (upscaler == null || !upscaler.enabled)
        {
            Destroy(gameObject);
            yield break;
        }

        // Yielding before each check gives the upscaler up to 30 frames; the first non-None result
        // ends the wait without changes.
        for (int i = 0; i < FramesToWaitForUpscaler; i++)
        {
            yield return null;
            if (upscaler.GetActiveUpscaler() != UpscalerName.None)
            {
                Destroy(gameObject);
                yield break;
            }
        }

        DisableUpscaler(upscaler, $"nothing started after {FramesToWaitForUpscaler} frames");
        Destroy(gameObject);
    }

    private static void DisableUpscaler(LANTALORUpscaler upscaler, string reason)
    {
        upscaler.enabled = false;
        // Render scale is reset only under URP; otherwise only the component is disabled.
        var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
        if (asset != null)
        {
            asset.renderScale = 1f;
        }
    }
}
