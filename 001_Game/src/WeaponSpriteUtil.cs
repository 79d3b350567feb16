/*
 * Loads textures from Resources and makes near-white background connected to the image border
 * transparent with a flood fill, caching the resulting sprites by path. CreateSpriteVisual builds
 * sprite objects from them with one shared on-top material. The rotation helpers turn such visuals
 * toward the main camera, cached in Cam, or lay them flat on the ground.
 */
using System.Collections.Generic;
using UnityEngine;

public static class WeaponSpriteUtil
{
    static Camera cachedCam;
    static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
    static Material sharedSpriteOnTop;

    public static Sprite LoadEdgeKeyedSprite(string resourcePath)
    {
        if (string.IsNullOrEmpty(resourcePath)) return null;
        // Missing textures are cached as null too, so a bad path is never loaded twice.
        if (spriteCache.TryGetValue(resourcePath, out var cached)) return cached;

        var tex = Resources.Load<Texture2D>(resourcePath);
        if (tex == null)
        {
            spriteCache[resourcePath] = null;
            return null;
        }

        Sprite sprite;
        try
        {
            sprite = RuntimeAlphaKey(tex);
        }
        catch (System.ArgumentException)
        {
            sprite = Sprite.Create(tex,
                new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 100f);
        }

        spriteCache[resourcePath] = sprite;
        return sprite;
    }

    static Sprite RuntimeAlphaKey(Texture2D src)
    {
        Color32[] keyed = KeyPixels(src);
        int w = src.width, h = src.height;

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.SetPixels32(keyed);
        // With makeNoLongerReadable set to true, Apply uploads the pixels and drops the CPU copy,
        // so this texture can't be read back afterwards.
        tex.Apply(false, true);

        return Sprite.Create(tex,
            new Rect(0, 0, w, h),
            new Vector2(0.5f, 0.5f), 100f);
    }

    /// <summary>
    /// Uncached variant that returns the keyed pixels. Width and height stay 0, and null is
    /// returned, when the texture is missing or keying throws.
    /// </summary>
    public static Color32[] GetKeyedPixels(string resourcePath, out int width, out int height)
    {
        width = 0; height = 0;
        var tex = Resources.Load<Texture2D>(resourcePath);
        if (tex == null) return null;
        try
        {
            var pixels = KeyPixels(tex);
            width = tex.width; height = tex.height;
            return pixels;
        }
        catch (System.ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Breadth-first fill that starts from each border pixel that looks like background and spreads
    /// to 4-connected neighbours. Reached pixels get alpha 0, while light areas enclosed by the
    /// subject stay opaque.
    /// </summary>
    static Color32[] KeyPixels(Texture2D src)
    {
        int w = src.width, h = src.height;
        Color32[] px = src.GetPixels32();
        var visited = new bool[px.Length];
        var queue = new Queue<int>();

        void EnqueueIfBackground(int x, int y)
        {
            if (x < 0 || x >= w || y < 0 || y >= h) return;
            int idx = y * w + x;
            if (visited[idx]) return;
            if (!LooksLikeEdgeBackground(px[idx])) return;
            // Marked when enqueued, so each pixel enters the queue at most once.
            visited[idx] = true;
            queue.Enqueue(idx);
        }

        for (int x = 0; x < w; x++)
        {
            EnqueueIfBackground(x, 0);
            EnqueueIfBackground(x, h - 1);
        }
        // Rows 0 and h-1 already covered the corners, so the side columns skip them.
        for (int y = 1; y < h - 1; y++)
        {
            EnqueueIfBackground(0, y);
            EnqueueIfBackground(w - 1, y);
        }

        while (queue.Count > 0)
        {
            int idx = queue.Dequeue();
            px[idx].a = 0;
            int cx = idx % w, cy = idx / w;
            EnqueueIfBackground(cx + 1, cy);
            EnqueueIfBackground(cx - 1, cy);
            EnqueueIfBackground(cx, cy + 1);
            EnqueueIfBackground(cx, cy - 1);
        }

        return px;
    }

    public static GameObject CreateSpriteVisual(
        string name, string resourcePath,
        Transform parent, float scale, int sortingOrder)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localScale = Vector3.one * scale;

        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = LoadEdgeKeyedSprite(resourcePath);
        sr.sortingOrder = sortingOrder;
        sr.color = Color.white;

        var mat = SharedSpriteOnTopMaterial();
        if (mat != null) sr.sharedMaterial = mat;

        return go;
    }

    public static Camera Cam
    {
        get
        {
            // Unity's null check is also true for a destroyed camera, so the lookup runs again.
            if (cachedCam == null) cachedCam = Camera.main;
            return cachedCam;
        }
    }

    static Material SharedSpriteOnTopMaterial()
    {
        if (sharedSpriteOnTop == null)
            sharedSpriteOnTop = CreateSpriteOnTopMaterial();
        return sharedSpriteOnTop;
    }

    /// <summary>
    /// Tries the Resources copy first, then the shader name. Each call makes a new Material; only
    /// SharedSpriteOnTopMaterial reuses one.
    /// </summary>
    public static Material CreateSpriteOnTopMaterial()
    {
        var shader = Resources.Load<Shader>("Shaders/SpriteOnTop");
        if (shader == null) shader = Shader.Find("EDGE/SpriteOnTop");
        if (shader == null) return null;
        return new Material(shader);
    }

    public static void FaceCamera(Transform visual)
    {
        if (visual == null) return;
        var c = Cam;
        if (c == null) return;
        visual.rotation = Quaternion.LookRotation(
            visual.position - c.transform.position, c.transform.up);
    }

    public static void ApplyFlatGroundSprite(Transform visual, Vector3 direction)
    {
        if (visual == null) return;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f) return;
        direction.Normalize();
        // Forward points down so the sprite lies flat, and this up vector puts local +X along the
        // direction: heading +Z gives up -X and right +Z.
        visual.rotation = Quaternion.LookRotation(Vector3.down, Vector3.Cross(Vector3.down, direction));
    }

    public static void ApplyDirectionalBillboard(
        Transform visual, Vector3 direction, float spriteForwardAngleOffset = 0f)
    {
        if (visual == null) return;
        var c = Cam;
        if (c == null)
        {
            // Without a camera it simply faces the unflattened direction.
            if (direction.sqrMagnitude > 0.001f)
                visual.rotation = Quaternion.LookRotation(direction.normalized);
            return;
        }

        Quaternion billboardRot = Quaternion.LookRotation(visual.position - c.transform.position, c.transform.up);

        direction.y = 0f;
        if (direction.sqrMagnitude < 0.001f)
        {
            visual.rotation = billboardRot;
            return;
        }
        direction.Normalize();

        // Projects the flattened heading onto the camera's right and up axes and rolls the
        // billboard by that screen angle. A heading along camera right gives 0 degrees and along
        // camera up gives 90; the offset adjusts for art not drawn pointing right.
        float dotX = Vector3.Dot(direction, c.transform.right);
        float dotY = Vector3.Dot(direction, c.transform.up);
        float screenAngle = Mathf.Atan2(dotY, dotX) * Mathf.Rad2Deg;

        visual.rotation = billboardRot
            * Quaternion.AngleAxis(screenAngle + spriteForwardAngleOffset, Vector3.forward);
    }

    static bool LooksLikeEdgeBackground(Color32 p)
    {
        // Background means every channel is at least 232 and the spread is at most 18, with alpha
        // ignored: (240, 245, 250) qualifies, (255, 200, 200) does not.
        byte max = p.r; if (p.g > max) max = p.g; if (p.b > max) max = p.b;
        byte min = p.r; if (p.g < min) min = p.g; if (p.b < min) min = p.b;
        return min >= 232 && (max - min) <= 18;
    }
}
