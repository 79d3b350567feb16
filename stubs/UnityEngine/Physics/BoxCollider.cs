// Stand-in for Unity's BoxCollider: an oriented box of size around center, turned and scaled with the transform.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        Vector3 centerValue = Vector3.zero;
        Vector3 sizeValue = Vector3.one;

        protected BoxCollider() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }
        public Vector3 size { get => sizeValue; set => sizeValue = value; }

        internal override StandIn.Shape WorldShape()
        {
            var t = transform;
            return StandIn.Shape.Box(t.TransformPoint(centerValue), t.rotation, Vector3.Scale(sizeValue, t.lossyScale) * 0.5f);
        }
    }
}
