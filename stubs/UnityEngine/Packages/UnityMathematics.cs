// Stand-in for Unity's float3 and float3x4 (Unity.Mathematics): plain column-vector storage for skin matrices.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is float3 f && Equals(f);
        /// <summary>
        /// The hash is a shift-and-XOR of the components, whereas Unity.Mathematics hashes with
        /// math.hash, so hash values differ from Unity's.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";
    }

    // Three rows by four columns, stored as four float3 columns.
    [Serializable]
    public struct float3x4 : IEquatable<float3x4>
    {
        public float3 c0;
        public float3 c1;
        public float3 c2;
        public float3 c3;

        public float3x4(float3 c0, float3 c1, float3 c2, float3 c3)
        {
            this.c0 = c0;
            this.c1 = c1;
            this.c2 = c2;
            this.c3 = c3;
        }

        public bool Equals(float3x4 other) => c0.Equals(other.c0) && c1.Equals(other.c1) && c2.Equals(other.c2) && c3.Equals(other.c3);
        public override bool Equals(object other) => other is float3x4 f && Equals(f);
        public override int GetHashCode() => c0.GetHashCode() ^ (c1.GetHashCode() << 1) ^ (c2.GetHashCode() << 2) ^ (c3.GetHashCode() << 3);
    }
}
