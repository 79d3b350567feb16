// Stand-in for Unity's Renderer kinds and MeshFilter: materials, property blocks and settings held, world bounds computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }

    public class Renderer : Component
    {
        Material[] materialArray = Array.Empty<Material>();
        // The materials this renderer copied for itself through `material`/`materials`, as Unity's instances.
        [NonSerialized] HashSet<Material> ownMaterials = new HashSet<Material>();
        [NonSerialized] MaterialPropertyBlock propertyBlock;

        protected Renderer() { }

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => materialArray.Length > 0 ? materialArray[0] : null;
            set
            {
                if (materialArray.Length == 0) materialArray = new Material[1];
                materialArray[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materialArray.Clone();
            set => materialArray = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        // Reading `material` gives this renderer its own copy of the shared material the first time, as Unity does.
        public Material material
        {
            get
            {
                if (materialArray.Length == 0 || materialArray[0] == null) return null;
                return OwnCopy(0);
            }
            set
            {
                sharedMaterial = value;
                if (value != null) ownMaterials.Add(value);
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < materialArray.Length; i++)
                {
                    if (materialArray[i] != null) OwnCopy(i);
                }
                return (Material[])materialArray.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (var m in materialArray)
                {
                    if (m != null) ownMaterials.Add(m);
                }
            }
        }

        Material OwnCopy(int index)
        {
            var m = materialArray[index];
            if (ownMaterials.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            ownMaterials.Add(copy);
            materialArray[index] = copy;
            return copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty)
            {
                propertyBlock = null;
                return;
            }
            propertyBlock ??= new MaterialPropertyBlock();
            propertyBlock.sheet.CopyFrom(properties.sheet);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (propertyBlock == null) dest.Clear();
            else dest.sheet.CopyFrom(propertyBlock.sheet);
        }

        // World-space box: the local bounds of what is drawn, carried through the transform (approximate, as an AABB).
        public Bounds bounds
        {
            get
            {
                if (!TryLocalBounds(out var local, out bool inWorld)) return new Bounds(transform.position, Vector3.zero);
                return inWorld ? local : TransformBounds(local, transform.localToWorldMatrix);
            }
        }

        internal virtual bool TryLocalBounds(out Bounds local, out bool inWorld)
        {
            inWorld = false;
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            local = mesh != null ? mesh.bounds : default;
            return mesh != null;
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var center = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var extents = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(center, extents * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        protected MeshRenderer() { }
    }

    public sealed class MeshFilter : Component
    {
        Mesh meshValue;
        [NonSerialized] bool ownMesh;

        MeshFilter() { }

        public Mesh sharedMesh
        {
            get => meshValue;
            set
            {
                meshValue = value;
                ownMesh = false;
            }
        }

        // Reading `mesh` gives this filter its own copy of a shared mesh, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (meshValue == null || ownMesh) return meshValue;
                var copy = new Mesh { name = meshValue.name + " Instance" };
                meshValue.CopyTo(copy);
                meshValue = copy;
                ownMesh = true;
                return copy;
            }
            set
            {
                meshValue = value;
                ownMesh = value != null;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();

        protected SkinnedMeshRenderer() { }

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index) => blendShapeWeights.TryGetValue(index, out float w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => blendShapeWeights[index] = value;

        // The pose is the bind pose: there is no skinning, so the baked mesh is the shared mesh's data.
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh != null) sharedMesh.CopyTo(mesh);
            else mesh.Clear();
        }

        internal override bool TryLocalBounds(out Bounds local, out bool inWorld)
        {
            inWorld = false;
            local = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        SpriteRenderer() { }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override bool TryLocalBounds(out Bounds local, out bool inWorld)
        {
            inWorld = false;
            local = sprite != null ? sprite.bounds : default;
            return sprite != null;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        LineRenderer() { }

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Mathf.Max(0, value));
        }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;

        /// <summary>
        /// An index outside 0 to positionCount - 1 throws IndexOutOfRangeException in this stub,
        /// where Unity logs an error instead.
        /// </summary>
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions)
        {
            Array.Copy(positions, points, Mathf.Min(positions.Length, points.Length));
        }

        internal override bool TryLocalBounds(out Bounds local, out bool inWorld)
        {
            inWorld = useWorldSpace;
            local = default;
            if (points.Length == 0) return false;
            // The box covers the points only, not the line's width, so a straight line gets a flat
            // box; Unity's bounds take in the drawn width.
            local = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) local.Encapsulate(p);
            return true;
        }
    }

    /// <summary>
    /// There is no bounds override, so the base looks for a MeshFilter: a trail without one reports
    /// a zero-size box at its position, while Unity's bounds cover the drawn trail.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
        TrailRenderer() { }

        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float minVertexDistance { get; set; } = 0.1f;
        public LineAlignment alignment { get; set; } = LineAlignment.View;

        // The trail is a drawn thing only; there are no points to clear.
        public void Clear() { }
    }
}
