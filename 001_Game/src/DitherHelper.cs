using UnityEngine;

/// <summary>
/// Dither silhouettes: the silhouette material is added as an extra material on every mesh
/// renderer under a root, so each mesh is drawn a second time with it and shows as a dithered
/// outline where walls or props hide it.
/// </summary>
public static class DitherHelper
{
    public static void ApplyTo(GameObject root, Material ditherMat)
    {
        if (root == null || ditherMat == null) return;
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Lines, trails, sprites and particles have no mesh to silhouette.
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            Material[] mats = r.sharedMaterials;
            // Applying twice must not add a second pass.
            if (System.Array.IndexOf(mats, ditherMat) >= 0) continue;
            Material[] withDither = new Material[mats.Length + 1];
            mats.CopyTo(withDither, 0);
            withDither[mats.Length] = ditherMat;
            r.sharedMaterials = withDither;
        }
    }
}
