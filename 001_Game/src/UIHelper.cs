using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// Small construction helpers shared by the code-built UI and the procedural world objects.
/// </summary>
public static class UIHelper
{
    private const string HudCanvasName = "UICanvas";

    private static Canvas hudCanvas;

    /// <summary>
    /// A primitive with its mesh, renderer and collider. Most callers drop the collider; the
    /// ones that block movement keep it.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        return GameObject.CreatePrimitive(type);
    }

    /// <summary>
    /// A lit sphere under parent with no collider, for the pets and guides that must never block movement or
    /// catch a shot or tap meant for something else.
    /// </summary>
    internal static GameObject CreateGlowSphere(string name, Transform parent, float scale, Color baseColor, Color emission)
    {
        GameObject sphere = CreatePrimitive(PrimitiveType.Sphere);
        sphere.name = name;
        sphere.transform.SetParent(parent, false);
        sphere.transform.localScale = Vector3.one * scale;
        Collider c = sphere.GetComponent<Collider>();
        if (c != null) Object.Destroy(c);
        Renderer r = sphere.GetComponent<Renderer>();
        if (r != null) MaterialHelper.SetBaseAndEmission(r, baseColor, emission);
        return sphere;
    }

    /// <summary>A white disc with a one-pixel soft edge, centred.</summary>
    internal static Sprite MakeCircleSprite()
    {
        const int n = 64;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[n * n];
        float r = n * 0.5f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dx = x + 0.5f - r, dy = y + 0.5f - r;
                float edge = r - Mathf.Sqrt(dx * dx + dy * dy);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(edge) * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// A white arrow pointing up the texture: a shaft (shaft times the width, each side of the middle) under a
    /// triangular head head pixels tall. Callers rotate it so "up" faces where it points.
    /// </summary>
    internal static Sprite MakeArrowSprite(int w, int h, int head, float shaft, Vector2 pivot)
    {
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color32[] px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float cx = Mathf.Abs(x + 0.5f - w * 0.5f);
                float d;
                if (y >= h - head) d = (h - (y + 0.5f)) / head * w * 0.5f - cx;   // head
                else d = w * shaft - cx;                                           // shaft
                px[y * w + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(d + 0.5f) * 255f));
            }
        }
        tex.SetPixels32(px);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, w, h), pivot);
    }

    /// <summary>
    /// The HUD canvas the scene holds. It is cached, so a HUD that is hidden later is still found.
    /// </summary>
    public static Canvas FindUICanvas(string requester)
    {
        if (hudCanvas != null) return hudCanvas;
        GameObject go = GameObject.Find(HudCanvasName);
        hudCanvas = go != null ? go.GetComponent<Canvas>() : null;
        if (hudCanvas == null)
            Debug.LogWarning($"[UIHelper] {requester}: no '{HudCanvasName}' canvas in the scene");
        return hudCanvas;
    }

    /// <summary>
    /// Makes go a screen-space overlay canvas scaled from the 1920x1080 reference. Callers that take clicks
    /// add their own GraphicRaycaster.
    /// </summary>
    internal static Canvas AddOverlayCanvas(GameObject go, int sortingOrder, float matchWidthOrHeight)
    {
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = sortingOrder;
        CanvasScaler scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = matchWidthOrHeight;
        return canvas;
    }

    /// <summary>
    /// Clicks need an EventSystem; one is made only when the scene has none, as a second would fight over input.
    /// </summary>
    internal static void EnsureEventSystem()
    {
        if (Object.FindFirstObjectByType<EventSystem>() == null)
        {
            GameObject esGo = new GameObject("EventSystem");
            esGo.AddComponent<EventSystem>();
            esGo.AddComponent<InputSystemUIInputModule>();
        }
    }

    /// <summary>Stretches rt over the whole of its parent.</summary>
    internal static void StretchFull(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    public static void SetLayerRecursive(GameObject go, int layer)
    {
        // NameToLayer gives -1 for a layer the project lacks; the objects then keep their layers.
        if (go == null || layer < 0) return;
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = layer;
    }

    /// <summary>
    /// Puts the renderer on the shared opaque material, so per-renderer colours go through
    /// property blocks instead of a material copy for every primitive.
    /// </summary>
    public static void MakeMaterialOpaque(Renderer r)
    {
        if (r == null) return;
        Material solid = MaterialHelper.SharedSolidMaterial();
        // Without the URP Lit shader the renderer keeps its own material.
        if (solid != null) r.sharedMaterial = solid;
    }

    /// <summary>
    /// A horizontal 0..1 slider filling the anchor box: track, fill and a round-ish handle.
    /// The starting value is set before the listener is added, so building does not fire it.
    /// </summary>
    public static Slider MakeVolumeSlider(string name, Transform parent, float xMin, float yMin, float xMax, float yMax,
        float value, UnityAction<float> onChanged, Color track, Color fill, Color handle)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(parent, false);
        RectTransform rootRt = root.AddComponent<RectTransform>();
        rootRt.anchorMin = new Vector2(xMin, yMin);
        rootRt.anchorMax = new Vector2(xMax, yMax);
        rootRt.offsetMin = Vector2.zero;
        rootRt.offsetMax = Vector2.zero;

        // The track is a thin band through the middle of the box, so the handle overhangs it.
        MakeImage("Background", root.transform, new Vector2(0f, 0.3f), new Vector2(1f, 0.7f), track);

        RectTransform fillArea = MakeRect("Fill Area", root.transform, new Vector2(0f, 0.3f), new Vector2(1f, 0.7f));
        Image fillImage = MakeImage("Fill", fillArea, Vector2.zero, Vector2.one, fill);

        // The handle area is inset by half a handle width so the handle stays inside the box at 0 and 1.
        RectTransform handleArea = MakeRect("Handle Slide Area", root.transform, Vector2.zero, Vector2.one);
        handleArea.offsetMin = new Vector2(10f, 0f);
        handleArea.offsetMax = new Vector2(-10f, 0f);
        Image handleImage = MakeImage("Handle", handleArea, Vector2.zero, new Vector2(0f, 1f), handle);
        RectTransform handleRt = handleImage.rectTransform;
        handleRt.sizeDelta = new Vector2(20f, 0f);

        Slider slider = root.AddComponent<Slider>();
        slider.targetGraphic = handleImage;
        slider.fillRect = fillImage.rectTransform;
        slider.handleRect = handleRt;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        slider.value = Mathf.Clamp01(value);
        if (onChanged != null) slider.onValueChanged.AddListener(onChanged);
        return slider;
    }

    /// <summary>An empty rect filling the anchor box inside parent.</summary>
    internal static RectTransform MakeRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>An image filling the anchor box inside parent.</summary>
    internal static Image MakeImage(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
    {
        RectTransform rt = MakeRect(name, parent, anchorMin, anchorMax);
        Image img = rt.gameObject.AddComponent<Image>();
        img.color = color;
        return img;
    }
}
