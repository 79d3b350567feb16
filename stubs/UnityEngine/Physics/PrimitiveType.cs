// Stand-in for Unity's PrimitiveType and GameObject.CreatePrimitive: an object named after the primitive with a
// MeshFilter holding the primitive's mesh, a MeshRenderer with the default lit material, and the collider Unity adds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = StandIn.PrimitiveMeshes.Create(type);
            // Each call makes its own Material, so no two primitives share one; Unity gives every
            // primitive the render pipeline's single default material asset.
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                // Unity gives these a MeshCollider; the game uses none, so a flat box stands in for it.
                case PrimitiveType.Plane:
                    go.AddComponent<BoxCollider>().size = new Vector3(10f, 0f, 10f);
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0f);
                    break;
            }
            return go;
        }
    }
}

namespace UnityEngine.StandIn
{
    // The primitives' meshes with Unity's dimensions: a unit cube, a sphere of radius 0.5, a cylinder and a capsule 2
    // high and 0.5 in radius along Y, a 10x10 plane facing +Y and a unit quad facing -Z. Front faces wind clockwise.
    internal static class PrimitiveMeshes
    {
        sealed class Data
        {
            public readonly List<Vector3> vertices = new List<Vector3>();
            public readonly List<Vector3> normals = new List<Vector3>();
            public readonly List<int> triangles = new List<int>();

            public int Add(Vector3 v, Vector3 n)
            {
                vertices.Add(v);
                normals.Add(n);
                return vertices.Count - 1;
            }

            // Winds the triangle so its face normal agrees with the given outward direction; degenerate ones are left out.
            public void Triangle(int a, int b, int c, Vector3 outward)
            {
                var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                if (face.sqrMagnitude < 1e-12f) return;
                if (Vector3.Dot(face, outward) < 0f) (b, c) = (c, b);
                triangles.Add(a);
                triangles.Add(b);
                triangles.Add(c);
            }

            // A quad of four vertex indices in ring order.
            public void Quad(int a, int b, int c, int d, Vector3 outward)
            {
                Triangle(a, b, c, outward);
                Triangle(a, c, d, outward);
            }
        }

        static readonly Dictionary<PrimitiveType, Data> cache = new Dictionary<PrimitiveType, Data>();

        public static Mesh Create(PrimitiveType type)
        {
            Data data;
            lock (cache)
            {
                if (!cache.TryGetValue(type, out data)) cache[type] = data = Build(type);
            }
            // A new Mesh is built from the cached data on every call, whereas in Unity all
            // primitives of a type share one built-in mesh. This mesh also has no UVs or tangents,
            // which Unity's primitives carry.
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = data.vertices.ToArray();
            mesh.normals = data.normals.ToArray();
            mesh.triangles = data.triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        static Data Build(PrimitiveType type)
        {
            switch (type)
            {
                case PrimitiveType.Cube: return Cube();
                // Sixteen segments by eight rings make the sphere and capsule coarser than Unity's
                // built-in meshes, so their vertex and triangle counts differ.
                case PrimitiveType.Sphere: return Round(0.5f, 0f, 16, 8);
                case PrimitiveType.Capsule: return Round(0.5f, 0.5f, 16, 8);
                case PrimitiveType.Cylinder: return Cylinder(16);
                case PrimitiveType.Plane: return Grid(10f, 10);
                case PrimitiveType.Quad: return Quad();
                default: throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        static Data Cube()
        {
            var d = new Data();
            Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in faces)
            {
                var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                var v = Vector3.Cross(u, n);
                var c = n * 0.5f;
                u *= 0.5f;
                v *= 0.5f;
                int a = d.Add(c - u - v, n), b = d.Add(c + u - v, n), e = d.Add(c + u + v, n), f = d.Add(c - u + v, n);
                d.Quad(a, b, e, f, n);
            }
            return d;
        }

        // A UV sphere of the radius, split at the equator and pulled apart by 2*halfSegment along Y (a capsule when
        // halfSegment > 0). The seam column is doubled, as in Unity's meshes.
        static Data Round(float radius, float halfSegment, int segments, int rings)
        {
            var d = new Data();
            int half = rings / 2;
            var rows = new List<int[]>();
            for (int ring = 0; ring <= rings; ring++)
            {
                // The equator ring is made twice for a capsule, once for each hemisphere.
                for (int copy = 0; copy < (halfSegment > 0f && ring == half ? 2 : 1); copy++)
                {
                    float theta = Mathf.PI * ring / rings;
                    float y = Mathf.Cos(theta), r = Mathf.Sin(theta);
                    float offset = ring < half || (ring == half && copy == 0) ? halfSegment : -halfSegment;
                    var row = new int[segments + 1];
                    for (int s = 0; s <= segments; s++)
                    {
                        float phi = 2f * Mathf.PI * s / segments;
                        var n = new Vector3(r * Mathf.Cos(phi), y, r * Mathf.Sin(phi));
                        row[s] = d.Add(n * radius + Vector3.up * offset, n);
                    }
                    rows.Add(row);
                }
            }
            for (int i = 0; i + 1 < rows.Count; i++)
            {
                for (int s = 0; s < segments; s++)
                {
                    int a = rows[i][s], b = rows[i][s + 1], c = rows[i + 1][s + 1], e = rows[i + 1][s];
                    var outward = d.vertices[a] + d.vertices[b] + d.vertices[c] + d.vertices[e];
                    d.Quad(a, b, c, e, outward);
                }
            }
            return d;
        }

        static Data Cylinder(int segments)
        {
            var d = new Data();
            const float r = 0.5f;
            for (int s = 0; s < segments; s++)
            {
                float p0 = 2f * Mathf.PI * s / segments, p1 = 2f * Mathf.PI * (s + 1) / segments;
                var n0 = new Vector3(Mathf.Cos(p0), 0f, Mathf.Sin(p0));
                var n1 = new Vector3(Mathf.Cos(p1), 0f, Mathf.Sin(p1));
                int a = d.Add(n0 * r + Vector3.down, n0), b = d.Add(n1 * r + Vector3.down, n1);
                int c = d.Add(n1 * r + Vector3.up, n1), e = d.Add(n0 * r + Vector3.up, n0);
                d.Quad(a, b, c, e, n0 + n1);
            }
            foreach (var n in new[] { Vector3.up, Vector3.down })
            {
                int center = d.Add(n, n);
                int first = d.vertices.Count;
                for (int s = 0; s < segments; s++)
                {
                    float p = 2f * Mathf.PI * s / segments;
                    d.Add(new Vector3(Mathf.Cos(p) * r, n.y, Mathf.Sin(p) * r), n);
                }
                for (int s = 0; s < segments; s++) d.Triangle(center, first + s, first + (s + 1) % segments, n);
            }
            return d;
        }

        static Data Grid(float size, int cells)
        {
            var d = new Data();
            for (int z = 0; z <= cells; z++)
            {
                for (int x = 0; x <= cells; x++)
                {
                    d.Add(new Vector3(size * ((float)x / cells - 0.5f), 0f, size * ((float)z / cells - 0.5f)), Vector3.up);
                }
            }
            for (int z = 0; z < cells; z++)
            {
                for (int x = 0; x < cells; x++)
                {
                    int a = z * (cells + 1) + x;
                    d.Quad(a, a + 1, a + cells + 2, a + cells + 1, Vector3.up);
                }
            }
            return d;
        }

        static Data Quad()
        {
            var d = new Data();
            var n = Vector3.back;
            int a = d.Add(new Vector3(-0.5f, -0.5f, 0f), n), b = d.Add(new Vector3(0.5f, -0.5f, 0f), n);
            int c = d.Add(new Vector3(0.5f, 0.5f, 0f), n), e = d.Add(new Vector3(-0.5f, 0.5f, 0f), n);
            d.Quad(a, b, c, e, n);
            return d;
        }
    }
}
