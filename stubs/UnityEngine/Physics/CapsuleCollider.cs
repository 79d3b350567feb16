// Stand-in for Unity's CapsuleCollider: a segment along the local X, Y or Z axis (direction 0, 1, 2) grown by radius;
// height is the whole length, caps included.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        Vector3 centerValue = Vector3.zero;
        float radiusValue = 0.5f;
        float heightValue = 2f;
        int directionValue = 1;

        protected CapsuleCollider() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }
        public float radius { get => radiusValue; set => radiusValue = value; }
        public float height { get => heightValue; set => heightValue = value; }
        public int direction { get => directionValue; set => directionValue = value; }

        internal override StandIn.Shape WorldShape()
        {
            var t = transform;
            var s = t.lossyScale;
            int axis = directionValue is >= 0 and <= 2 ? directionValue : 1;
            float along = Mathf.Abs(s[axis]);
            float across = axis == 0 ? MaxAbs(s.y, s.z) : axis == 1 ? MaxAbs(s.x, s.z) : MaxAbs(s.x, s.y);
            return Capsule(t.TransformPoint(centerValue), t.rotation * Axis(axis), radiusValue * across, heightValue * along);
        }

        internal static Vector3 Axis(int axis) => axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;

        internal static StandIn.Shape Capsule(Vector3 center, Vector3 axis, float radius, float height)
        {
            radius = Mathf.Abs(radius);
            float halfSegment = Mathf.Max(0f, Mathf.Abs(height) * 0.5f - radius);
            return StandIn.Shape.Capsule(center - axis * halfSegment, center + axis * halfSegment, radius);
        }
    }
}
