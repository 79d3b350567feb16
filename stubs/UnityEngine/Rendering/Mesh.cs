// Stand-in for Unity's Mesh: vertex data and sub-mesh triangle lists held, bounds and normals computed for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = Array.Empty<Vector3>();
        Vector3[] normalArray = Array.Empty<Vector3>();
        Vector2[] uvArray = Array.Empty<Vector2>();
        Color[] colorArray = Array.Empty<Color>();
        List<int[]> subMeshes = new List<int[]> { Array.Empty<int>() };
        Bounds meshBounds;

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = value == null ? Array.Empty<Vector2>() : (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = value == null ? Array.Empty<Color>() : (Color[])value.Clone(); }
        public Bounds bounds { get => meshBounds; set => meshBounds = value; }

        // Every sub-mesh's triangles, one after the other; setting them leaves one sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes = new List<int[]> { value == null ? Array.Empty<int>() : (int[])value.Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(Array.Empty<int>());
            }
        }

        // Meshes made at run time carry no blend shapes.
        public int blendShapeCount => 0;
        public int GetBlendShapeIndex(string blendShapeName) => -1;

        public void SetVertices(List<Vector3> inVertices) => vertexArray = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normalArray = inNormals.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Any channel other than 0 is ignored in this stub, so those UVs are lost, while Unity
            // keeps separate UV channels 0 to 7.
            if (channel == 0) uvArray = uvs.ToArray();
        }
        public void GetVertices(List<Vector3> inVertices)
        {
            inVertices.Clear();
            inVertices.AddRange(vertexArray);
        }
        public void GetNormals(List<Vector3> inNormals)
        {
            inNormals.Clear();
            inNormals.AddRange(normalArray);
        }

        public void SetTriangles(List<int> inTriangles, int submesh)
        {
            if (submesh >= subMeshes.Count) throw new ArgumentException($"Failed setting triangles. Submesh index is out of bounds. (submesh {submesh}, subMeshCount {subMeshes.Count})");
            // This stub does not check the indices against the vertex count, while Unity rejects
            // triangles that point past the last vertex; a bad index here surfaces later, when
            // RecalculateNormals reads the vertex array.
            subMeshes[submesh] = inTriangles.ToArray();
            RecalculateBounds();
        }

        public void Clear()
        {
            vertexArray = Array.Empty<Vector3>();
            normalArray = Array.Empty<Vector3>();
            uvArray = Array.Empty<Vector2>();
            colorArray = Array.Empty<Color>();
            subMeshes = new List<int[]> { Array.Empty<int>() };
            meshBounds = default;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                meshBounds = default;
                return;
            }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            meshBounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the area-weighted sum of the faces that use it (clockwise winding is the front).
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexArray.Length];
            foreach (var tris in subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++) sums[i] = sums[i].normalized;
            normalArray = sums;
        }

        internal void CopyTo(Mesh target)
        {
            target.vertexArray = (Vector3[])vertexArray.Clone();
            target.normalArray = (Vector3[])normalArray.Clone();
            target.uvArray = (Vector2[])uvArray.Clone();
            target.colorArray = (Color[])colorArray.Clone();
            target.subMeshes = subMeshes.ConvertAll(s => (int[])s.Clone());
            target.meshBounds = meshBounds;
        }
    }
}
