using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Cheap fake ground shadows: a soft dark disc on the floor under each registered character and
/// under every live enemy (a soft square for the enemies that cast one). Real shadows are off
/// at every quality level, so these are what put characters in contact with the ground.
///
/// Every shadow of one shape goes out in one instanced draw a frame from a hidden runner, with
/// no GameObject per shadow.
/// </summary>
public static class BlobShadowRenderer
{
    private const int BatchLimit = 1023;   // DrawMeshInstanced's per-call ceiling
    private const int TextureSize = 64;

    private struct Caster
    {
        public Transform target;
        public float radius;
    }

    private static readonly List<Caster> casters = new List<Caster>();
    private static readonly List<Matrix4x4> roundShadows = new List<Matrix4x4>();
    private static readonly List<Matrix4x4> squareShadows = new List<Matrix4x4>();
    private static readonly Matrix4x4[] batch = new Matrix4x4[BatchLimit];
    private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static Mesh quad;
    private static Material roundMaterial;
    private static Material squareMaterial;
    private static BlobShadowRunner runner;

    /// <summary>
    /// Gives <paramref name="target"/> a shadow while it is active. A radius of 0 or less (no
    /// collider to measure) uses the configured fallback size.
    /// </summary>
    public static void Register(Transform target, float radius)
    {
        if (target == null) return;
        for (int i = 0; i < casters.Count; i++)
        {
            if (casters[i].target == target)
            {
                casters[i] = new Caster { target = target, radius = radius };
                return;
            }
        }
        casters.Add(new Caster { target = target, radius = radius });
        if (runner == null)
        {
            GameObject go = new GameObject("BlobShadowRenderer") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<BlobShadowRunner>();
        }
    }

    private static void DrawAll()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg != null && !cfg.blobShadowsEnabled) return;
        float groundY = cfg != null ? cfg.blobShadowGroundY : 0.02f;
        float opacity = cfg != null ? Mathf.Clamp01(cfg.blobShadowOpacity) : 0.5f;
        float sizeMult = cfg != null ? cfg.blobShadowRadiusMultiplier : 1.3f;
        float fallback = cfg != null ? cfg.blobShadowFallbackRadius : 1.5f;

        roundShadows.Clear();
        squareShadows.Clear();

        // Destroyed targets (a scene reload) drop out of the list.
        casters.RemoveAll(c => c.target == null);
        for (int i = 0; i < casters.Count; i++)
        {
            Caster c = casters[i];
            if (!c.target.gameObject.activeInHierarchy) continue;
            float radius = c.radius > 0f ? c.radius : fallback;
            roundShadows.Add(ShadowMatrix(c.target.position, Quaternion.identity, radius * sizeMult, groundY));
        }

        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.isActiveAndEnabled || !e.IsAlive()) continue;
            float radius = e.GetXZColliderRadius();
            if (radius <= 0f) radius = fallback;
            if (e.CastsSquareShadow)
            {
                // A square shadow turns with the body around the vertical axis only.
                Quaternion yaw = Quaternion.Euler(0f, e.transform.eulerAngles.y, 0f);
                squareShadows.Add(ShadowMatrix(e.transform.position, yaw, radius * sizeMult, groundY));
            }
            else
            {
                roundShadows.Add(ShadowMatrix(e.transform.position, Quaternion.identity, radius * sizeMult, groundY));
            }
        }

        if (roundShadows.Count == 0 && squareShadows.Count == 0) return;
        EnsureAssets();
        if (roundMaterial == null) return;

        Color tint = new Color(0f, 0f, 0f, opacity);
        block.SetColor(BaseColorId, tint);
        block.SetColor(ColorId, tint);
        Draw(roundShadows, roundMaterial);
        Draw(squareShadows, squareMaterial);
    }

    private static Matrix4x4 ShadowMatrix(Vector3 at, Quaternion rotation, float radius, float groundY)
    {
        float size = radius * 2f;
        return Matrix4x4.TRS(new Vector3(at.x, groundY, at.z), rotation, new Vector3(size, 1f, size));
    }

    private static void Draw(List<Matrix4x4> matrices, Material material)
    {
        for (int start = 0; start < matrices.Count; start += BatchLimit)
        {
            int count = Mathf.Min(BatchLimit, matrices.Count - start);
            matrices.CopyTo(start, batch, 0, count);
            Graphics.DrawMeshInstanced(quad, 0, material, batch, count, block, ShadowCastingMode.Off, false);
        }
    }

    private static void EnsureAssets()
    {
        if (quad == null) quad = BuildFloorQuad();
        if (roundMaterial == null) roundMaterial = BuildMaterial("BlobShadowRound", BuildFalloff(false));
        if (squareMaterial == null) squareMaterial = BuildMaterial("BlobShadowSquare", BuildFalloff(true));
    }

    /// <summary>A unit quad lying on the floor (XZ), facing up.</summary>
    private static Mesh BuildFloorQuad()
    {
        Mesh m = new Mesh { name = "BlobShadowQuad" };
        m.vertices = new[]
        {
            new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
            new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f),
        };
        m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
        m.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
        // Clockwise seen from above, so the face points up.
        m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        m.RecalculateBounds();
        return m;
    }

    /// <summary>
    /// White with an alpha falloff: full at the centre, eased to zero at the edge. The square
    /// one measures distance along the larger axis, so its corners stay square but soft.
    /// </summary>
    private static Texture2D BuildFalloff(bool square)
    {
        Texture2D tex = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        Color32[] pixels = new Color32[TextureSize * TextureSize];
        float half = (TextureSize - 1) * 0.5f;
        for (int y = 0; y < TextureSize; y++)
        {
            for (int x = 0; x < TextureSize; x++)
            {
                float dx = Mathf.Abs(x - half) / half;
                float dy = Mathf.Abs(y - half) / half;
                float d = square ? Mathf.Max(dx, dy) : Mathf.Sqrt(dx * dx + dy * dy);
                // Solid out to 40% of the radius, then a smooth fade.
                float a = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1f, d));
                pixels[y * TextureSize + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply(false, true);
        return tex;
    }

    private static Material BuildMaterial(string name, Texture2D falloff)
    {
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) return null;
        Material m = new Material(shader) { name = name };
        m.mainTexture = falloff;
        m.SetFloat("_Surface", 1f);
        m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.SetOverrideTag("RenderType", "Transparent");
        // Just after the opaque world and before every other transparent effect, so shadows sit
        // under telegraphs, pickups' glows and VFX.
        m.renderQueue = (int)RenderQueue.Transparent - 50;
        m.enableInstancing = true;
        return m;
    }

    private class BlobShadowRunner : MonoBehaviour
    {
        // LateUpdate, after everything has moved for the frame.
        private void LateUpdate()
        {
            DrawAll();
        }

        private void OnDestroy()
        {
            if (runner == this) runner = null;
        }
    }
}
