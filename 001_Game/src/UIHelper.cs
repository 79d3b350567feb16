using UnityEngine;
using UnityEngine.Events;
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

    private static RectTransform MakeRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    private static Image MakeImage(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Color color)
    {
        RectTransform rt = MakeRect(name, parent, anchorMin, anchorMax);
        Image img = rt.gameObject.AddComponent<Image>();
        img.color = color;
        return img;
    }
}
