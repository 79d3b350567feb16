using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-renderer material values written through a MaterialPropertyBlock, so renderers can keep
/// sharing one material (no per-renderer material copies), plus the shared materials the
/// procedural visuals use.
///
/// Each write reads the renderer's current block first, so values set by earlier calls on the
/// same renderer are kept.
/// </summary>
public static class MaterialHelper
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    // Telegraphs draw on top of the ground clutter but not over characters: occluders write this
    // stencil bit and the telegraph material skips pixels where it is set.
    private const int TelegraphStencilRef = 8;
    // CompareFunction and StencilOp values as Unity's shaders read them.
    private const float CompareNotEqual = 6f;
    private const float CompareAlways = 8f;
    private const float StencilReplace = 2f;
    // After the ordinary transparent queue so ground effects never paint over a telegraph, and
    // before the on-top attack visuals at 3040 and up.
    private const int TelegraphQueue = 3020;

    private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

    private static Material sharedSolid;
    private static Material sharedTelegraphOnTop;
    // Occluder variant per source material, so marking many enemies adds one material per look.
    private static readonly Dictionary<Material, Material> occluderVariants = new Dictionary<Material, Material>();
    private static readonly HashSet<Material> occluderMaterials = new HashSet<Material>();

    /// <summary>Base colour, written under both the URP and the legacy colour names.</summary>
    public static void SetBaseColor(Renderer r, Color color)
    {
        if (r == null) return;
        r.GetPropertyBlock(block);
        block.SetColor(BaseColorId, color);
        block.SetColor(ColorId, color);
        r.SetPropertyBlock(block);
    }

    public static void SetBaseAndEmission(Renderer r, Color baseColor, Color emission)
    {
        if (r == null) return;
        r.GetPropertyBlock(block);
        block.SetColor(BaseColorId, baseColor);
        block.SetColor(ColorId, baseColor);
        block.SetColor(EmissionColorId, emission);
        r.SetPropertyBlock(block);
    }

    public static void SetColor(Renderer r, int nameId, Color color)
    {
        if (r == null) return;
        r.GetPropertyBlock(block);
        block.SetColor(nameId, color);
        r.SetPropertyBlock(block);
    }

    public static void SetVector(Renderer r, int nameId, Vector4 value)
    {
        if (r == null) return;
        r.GetPropertyBlock(block);
        // A colour property holds the same four floats as a vector.
        block.SetColor(nameId, value);
        r.SetPropertyBlock(block);
    }

    public static void SetFloat(Renderer r, int nameId, float value)
    {
        if (r == null) return;
        r.GetPropertyBlock(block);
        block.SetFloat(nameId, value);
        r.SetPropertyBlock(block);
    }

    public static void SetFloat(Renderer r, string propertyName, float value)
    {
        SetFloat(r, Shader.PropertyToID(propertyName), value);
    }

    /// <summary>
    /// One opaque URP Lit material shared by every solid procedural part; null without the
    /// shader. Callers that need different settings copy it.
    /// </summary>
    public static Material SharedSolidMaterial()
    {
        if (sharedSolid != null) return sharedSolid;
        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null) return null;
        Material m = new Material(shader) { name = "Solid" };
        m.SetFloat("_Surface", 0f);
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        m.SetInt("_ZWrite", 1);
        m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_ALPHATEST_ON");
        m.SetOverrideTag("RenderType", "Opaque");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
        // Colours come from property blocks; instancing keeps many tinted parts in few draws.
        m.enableInstancing = true;
        sharedSolid = m;
        return sharedSolid;
    }

    /// <summary>
    /// The shared ground-telegraph material: unlit, alpha-blended (alpha comes from the colour
    /// each caller sets), never depth-tested against the ground, and hidden behind telegraph
    /// occluders. Null without the shader.
    /// </summary>
    public static Material SharedTelegraphOnTopMaterial()
    {
        if (sharedTelegraphOnTop != null) return sharedTelegraphOnTop;
        Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
        if (shader == null) return null;
        Material m = new Material(shader) { name = "TelegraphOnTop" };
        m.SetFloat("_Surface", 1f);
        m.SetFloat("_Blend", 0f);
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.SetFloat("_ZTest", CompareAlways);
        // Quads and flat discs are seen from either side.
        m.SetFloat("_Cull", 0f);
        m.SetFloat("_StencilRef", TelegraphStencilRef);
        m.SetFloat("_StencilComp", CompareNotEqual);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.SetOverrideTag("RenderType", "Transparent");
        m.renderQueue = TelegraphQueue;
        m.enableInstancing = true;
        sharedTelegraphOnTop = m;
        return sharedTelegraphOnTop;
    }

    /// <summary>
    /// Makes every mesh under the root hide ground telegraphs where it stands: each material slot
    /// is swapped for a variant that writes the telegraph stencil bit. Marking twice is harmless.
    /// </summary>
    public static void MarkTelegraphOccluder(GameObject root)
    {
        if (root == null) return;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            Material[] mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material src = mats[i];
                if (src == null || occluderMaterials.Contains(src)) continue;
                mats[i] = OccluderVariant(src);
                changed = true;
            }
            if (changed) r.sharedMaterials = mats;
        }
    }

    private static Material OccluderVariant(Material src)
    {
        if (occluderVariants.TryGetValue(src, out Material variant) && variant != null) return variant;
        variant = new Material(src) { name = src.name + " (TelegraphOccluder)" };
        variant.SetFloat("_StencilRef", TelegraphStencilRef);
        variant.SetFloat("_StencilComp", CompareAlways);
        variant.SetFloat("_StencilPass", StencilReplace);
        occluderVariants[src] = variant;
        occluderMaterials.Add(variant);
        return variant;
    }
}
