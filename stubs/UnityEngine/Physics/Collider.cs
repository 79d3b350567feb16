// Stand-in for Unity's Collider: a world-space shape from the transform, with bounds, ClosestPoint and Raycast.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool enabledFlag = true;
        bool trigger;

        static Collider() => PhysicsWorld.Subscribe();

        protected Collider() { }

        public bool enabled
        {
            get => enabledFlag;
            set => enabledFlag = value;
        }

        public bool isTrigger
        {
            get => trigger;
            set => trigger = value;
        }

        // Unity gives empty bounds for a collider that is disabled or on an inactive object.
        public Bounds bounds => IsLive ? WorldShape().Bounds : default;

        public Vector3 ClosestPoint(Vector3 position) => WorldShape().ClosestPoint(position);

        // A ray that starts inside the collider does not hit it, as in Unity.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive) return false;
            var shape = WorldShape();
            if (shape.Contains(ray.origin) || !shape.Sweep(ray.origin, ray.direction, 0f, maxDistance, out float distance)) return false;
            var point = ray.origin + ray.direction * distance;
            hitInfo = new RaycastHit(this, point, shape.NormalAt(point), distance);
            return true;
        }

        internal bool IsLive => IsAlive && enabledFlag && owner.activeInHierarchy;

        internal virtual Shape WorldShape() => Shape.Sphere(transform.position, 0f);

        internal static float MaxAbs(float x, float y) => Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));
    }
}
