using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The frame rate in the screen's top-left corner, shown while SETTINGS' SHOW FRAME RATE is on
/// (SettingsDisplay.ShowFps). It averages the frames of each half second.
/// </summary>
public sealed class FrameRateReadout : MonoBehaviour
{
    private const float WindowSeconds = 0.5f;

    private Text label;
    private int windowFrames;
    private float elapsedSeconds;

    /// <summary>
    /// Runs before the first scene loads and survives scene loads, so the readout is there in every
    /// launch without being placed in a scene.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        GameObject go = new GameObject("FrameRateReadoutCanvas");
        DontDestroyOnLoad(go);
        UIHelper.AddOverlayCanvas(go, 1000, 0.5f);
        Text text = UIHelper.MakeRect("FrameRate", go.transform, new Vector2(0.005f, 0.95f), new Vector2(0.1f, 1f)).gameObject.AddComponent<Text>();
        text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize = 22;
        text.alignment = TextAnchor.MiddleLeft;
        text.raycastTarget = false;
        go.AddComponent<FrameRateReadout>().label = text;
    }

    private void Update()
    {
        label.enabled = SettingsDisplay.ShowFps;
        windowFrames++;
        // Unscaled time keeps the count going while the game is paused.
        elapsedSeconds += Time.unscaledDeltaTime;
        if (elapsedSeconds < WindowSeconds) return;
        label.text = Mathf.RoundToInt(windowFrames / elapsedSeconds) + " FPS";
        windowFrames = 0;
        elapsedSeconds = 0f;
    }
}
