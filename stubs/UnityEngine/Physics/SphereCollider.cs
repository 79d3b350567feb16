// Stand-in for Unity's SphereCollider: a sphere around center, its radius scaled by the largest axis of lossyScale.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        Vector3 centerValue = Vector3.zero;
        float radiusValue = 0.5f;

        protected SphereCollider() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }
        public float radius { get => radiusValue; set => radiusValue = value; }

        internal override StandIn.Shape WorldShape()
        {
            var s = transform.lossyScale;
            return StandIn.Shape.Sphere(transform.TransformPoint(centerValue), Mathf.Abs(radiusValue) * MaxAbs(MaxAbs(s.x, s.y), s.z));
        }
    }
}
