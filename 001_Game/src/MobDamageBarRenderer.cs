using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// HP bars over damaged mobs. A mob gets a bar on its first hit and keeps it until it dies or
/// leaves play; up to mobBarMaxCount bars exist at once, and past that newly hit mobs show none
/// until a slot frees.
///
/// Each bar is a dark backing pill, a ghost trail that lags behind the red fill (the chunk the
/// last hit tore off) and the fill itself; every hit pops the bar (scale punch and a white
/// blend). A mob with a shell (TryGetShield) shows it as a second strip above the HP bar.
/// Bars face the camera and are drawn with instanced quads from a hidden runner, no GameObjects.
/// </summary>
public static class MobDamageBarRenderer
{
    private const int BatchLimit = 1023;   // DrawMeshInstanced's per-call ceiling
    // The inner strips sit this fraction of the bar height inside the backing pill.
    private const float InsetFraction = 0.18f;
    private static readonly Color GhostColor = new Color(1f, 0.92f, 0.85f, 0.75f);

    private sealed class Bar
    {
        public BaseEnemyAI enemy;
        public CapsuleCollider capsule;
        public float fill = 1f;
        public float ghost = 1f;
        public float flashStart = float.NegativeInfinity;
    }

    private static readonly List<Bar> bars = new List<Bar>();
    private static readonly Dictionary<BaseEnemyAI, Bar> barByEnemy = new Dictionary<BaseEnemyAI, Bar>();

    private static readonly List<Matrix4x4> backs = new List<Matrix4x4>();
    private static readonly List<Matrix4x4> ghosts = new List<Matrix4x4>();
    private static readonly List<Matrix4x4> fills = new List<Matrix4x4>();
    // Strips with a colour of their own (a popping fill, a shell) go out one by one, last.
    private static readonly List<Matrix4x4> singles = new List<Matrix4x4>();
    private static readonly List<Color> singleColors = new List<Color>();
    private static readonly Matrix4x4[] batch = new Matrix4x4[BatchLimit];
    private static readonly Matrix4x4[] single = new Matrix4x4[1];
    private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static Mesh quad;
    private static Material material;
    private static BarRunner runner;

    public static void NotifyDamaged(BaseEnemyAI enemy, float amount)
    {
        if (enemy == null) return;
        if (!barByEnemy.TryGetValue(enemy, out Bar bar))
        {
            if (bars.Count >= MaxCount()) return;
            // A new bar starts full, so the first hit drains visibly from the top.
            bar = new Bar { enemy = enemy, capsule = enemy.GetComponent<CapsuleCollider>() };
            bars.Add(bar);
            barByEnemy[enemy] = bar;
            EnsureRunner();
        }
        // The pop re-fires on every hit, a 0-damage shell hit included.
        bar.flashStart = Time.unscaledTime;
    }

    /// <summary>World Y of the top of this mob's bar (its shell strip included); false if it has none.</summary>
    public static bool TryGetBarTopY(BaseEnemyAI enemy, out float topY)
    {
        topY = 0f;
        if (enemy == null || !barByEnemy.TryGetValue(enemy, out Bar bar)) return false;
        Layout(bar, GameBalanceConfig.Instance, out _, out float baseY, out _, out float height);
        bool shell = enemy.TryGetShield(out _, out _, out _);
        topY = baseY + height * (shell ? 2f : 1f);
        return true;
    }

    private static int MaxCount()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        return Mathf.Clamp(cfg != null ? cfg.mobBarMaxCount : 200, 0, BatchLimit);
    }

    private static void EnsureRunner()
    {
        if (runner != null) return;
        GameObject go = new GameObject("MobDamageBarRenderer") { hideFlags = HideFlags.HideAndDontSave };
        Object.DontDestroyOnLoad(go);
        runner = go.AddComponent<BarRunner>();
    }

    /// <summary>
    /// Bar size from the mob's body width (clamped), placed a gap above the top of its collider.
    /// baseY is the bottom edge of the HP bar.
    /// </summary>
    private static void Layout(Bar bar, GameBalanceConfig cfg, out Vector3 anchor, out float baseY, out float width, out float height)
    {
        float widthFraction = cfg != null ? cfg.mobBarWidthFraction : 0.8f;
        float minWidth = cfg != null ? cfg.mobBarMinWidth : 0.8f;
        float maxWidth = cfg != null ? cfg.mobBarMaxWidth : 4f;
        float heightFraction = cfg != null ? cfg.mobBarHeightFraction : 0.18f;
        float headGap = cfg != null ? cfg.mobBarHeadGap : 0.35f;

        Transform t = bar.enemy.transform;
        width = Mathf.Clamp(bar.enemy.GetXZColliderRadius() * 2f * widthFraction, minWidth, Mathf.Max(minWidth, maxWidth));
        height = width * heightFraction;
        float bodyTop = bar.capsule != null ? bar.capsule.bounds.max.y : t.position.y + t.lossyScale.y;
        baseY = bodyTop + headGap;
        anchor = new Vector3(t.position.x, baseY, t.position.z);
    }

    private static void UpdateAndDraw()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float smoothing = cfg != null ? cfg.mobBarFillSmoothing : 4.5f;
        float ghostFraction = cfg != null ? cfg.mobBarGhostSpeedFraction : 0.28f;
        float flashDuration = cfg != null ? cfg.mobBarFlashDuration : 0.18f;
        float flashScale = cfg != null ? cfg.mobBarFlashScaleAmount : 0.38f;
        float flashWhiten = cfg != null ? cfg.mobBarFlashWhiten : 0.72f;
        Color fillColor = cfg != null ? cfg.mobBarFillColor : new Color(0.835f, 0.122f, 0.122f, 1f);
        Color backColor = cfg != null ? cfg.mobBarBackColor : new Color(0f, 0f, 0f, 0.62f);

        // Real time, so bars keep draining through a hit-stop.
        float dt = Time.unscaledDeltaTime;
        float now = Time.unscaledTime;

        for (int i = bars.Count - 1; i >= 0; i--)
        {
            Bar bar = bars[i];
            // A dead, pooled or destroyed mob frees its slot.
            if (bar.enemy == null || !bar.enemy.gameObject.activeInHierarchy || !bar.enemy.IsAlive())
            {
                barByEnemy.Remove(bar.enemy);
                bars.RemoveAt(i);
                continue;
            }
            float target = Mathf.Clamp01(bar.enemy.GetHealthPercentage());
            bar.fill = Mathf.MoveTowards(bar.fill, target, smoothing * dt);
            bar.ghost = Mathf.Max(bar.fill, Mathf.MoveTowards(bar.ghost, target, smoothing * ghostFraction * dt));
        }

        Camera cam = Camera.main;
        if (bars.Count == 0 || cam == null) return;
        EnsureAssets();
        if (material == null) return;

        Quaternion facing = cam.transform.rotation;
        Vector3 right = facing * Vector3.right;
        Vector3 up = facing * Vector3.up;
        backs.Clear();
        ghosts.Clear();
        fills.Clear();
        singles.Clear();
        singleColors.Clear();

        for (int i = 0; i < bars.Count; i++)
        {
            Bar bar = bars[i];
            Layout(bar, cfg, out Vector3 anchor, out float baseY, out float width, out float height);

            // The pop: a sine bump over the flash window, scaling the bar about its centre.
            float flashT = flashDuration > 0f ? (now - bar.flashStart) / flashDuration : 1f;
            float pop = flashT >= 0f && flashT < 1f ? Mathf.Sin(flashT * Mathf.PI) : 0f;
            float scale = 1f + flashScale * pop;
            float w = width * scale;
            float h = height * scale;
            float inset = h * InsetFraction;
            float innerW = w - inset * 2f;
            float innerH = h - inset * 2f;
            Vector3 center = anchor + Vector3.up * (height * 0.5f);
            Vector3 innerLeft = center - right * (innerW * 0.5f);

            backs.Add(Quad(center, facing, w, h));
            if (bar.ghost > bar.fill)
                ghosts.Add(Strip(innerLeft, right, facing, innerW * bar.fill, innerW * (bar.ghost - bar.fill), innerH));

            Matrix4x4 fill = Strip(innerLeft, right, facing, 0f, innerW * bar.fill, innerH);
            if (pop > 0f)
            {
                singles.Add(fill);
                singleColors.Add(Color.Lerp(fillColor, Color.white, flashWhiten * pop));
            }
            else if (bar.fill > 0f)
            {
                fills.Add(fill);
            }

            if (bar.enemy.TryGetShield(out float shieldNow, out float shieldMax, out Color shieldColor))
            {
                // The shell strip sits one bar height above, the same size and inset.
                Vector3 shellCenter = center + up * h;
                Vector3 shellLeft = shellCenter - right * (innerW * 0.5f);
                float shellFill = shieldMax > 0f ? Mathf.Clamp01(shieldNow / shieldMax) : 0f;
                backs.Add(Quad(shellCenter, facing, w, h));
                if (shellFill > 0f)
                {
                    shieldColor.a = 1f;
                    singles.Add(Strip(shellLeft, right, facing, 0f, innerW * shellFill, innerH));
                    singleColors.Add(shieldColor);
                }
            }
        }

        // Back to front: the backing pills, then the ghost trails, then the fills.
        DrawBatch(backs, backColor);
        DrawBatch(ghosts, GhostColor);
        DrawBatch(fills, fillColor);
        for (int i = 0; i < singles.Count; i++)
            DrawOne(singles[i], singleColors[i]);
    }

    private static Matrix4x4 Quad(Vector3 center, Quaternion facing, float width, float height)
    {
        return Matrix4x4.TRS(center, facing, new Vector3(width, height, 1f));
    }

    /// <summary>A strip starting <paramref name="from"/> along the bar from its left inner edge.</summary>
    private static Matrix4x4 Strip(Vector3 left, Vector3 right, Quaternion facing, float from, float length, float height)
    {
        return Quad(left + right * (from + length * 0.5f), facing, length, height);
    }

    private static void DrawBatch(List<Matrix4x4> matrices, Color color)
    {
        if (matrices.Count == 0) return;
        SetColor(color);
        for (int start = 0; start < matrices.Count; start += BatchLimit)
        {
            int count = Mathf.Min(BatchLimit, matrices.Count - start);
            matrices.CopyTo(start, batch, 0, count);
            Graphics.DrawMeshInstanced(quad, 0, material, batch, count, block, ShadowCastingMode.Off, false);
        }
    }

    private static void DrawOne(Matrix4x4 matrix, Color color)
    {
        SetColor(color);
        single[0] = matrix;
        Graphics.DrawMeshInstanced(quad, 0, material, single, 1, block, ShadowCastingMode.Off, false);
    }

    private static void SetColor(Color color)
    {
        block.SetColor(BaseColorId, color);
        block.SetColor(ColorId, color);
    }

    private static void EnsureAssets()
    {
        if (quad == null) quad = BuildQuad();
        if (material != null) return;
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) return;
        material = new Material(shader) { name = "MobDamageBar" };
        material.SetFloat("_Surface", 1f);
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        // Bars are never hidden by the world they float over.
        material.SetFloat("_ZTest", (float)CompareFunction.Always);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.SetOverrideTag("RenderType", "Transparent");
        // After every world effect, so bars draw over VFX and telegraphs.
        material.renderQueue = (int)RenderQueue.Transparent + 100;
        material.enableInstancing = true;
    }

    /// <summary>A unit quad in the XY plane facing -Z, as a camera-aligned rotation wants it.</summary>
    private static Mesh BuildQuad()
    {
        Mesh m = new Mesh { name = "MobDamageBarQuad" };
        m.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f),
        };
        m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        // Clockwise seen from -Z, the side the camera looks from.
        m.triangles = new[] { 0, 3, 2, 0, 2, 1 };
        m.RecalculateBounds();
        return m;
    }

    private class BarRunner : MonoBehaviour
    {
        // LateUpdate, after the mobs and the camera have moved for the frame.
        private void LateUpdate()
        {
            UpdateAndDraw();
        }

        private void OnDestroy()
        {
            if (runner == this) runner = null;
        }
    }
}
