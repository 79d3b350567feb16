// Stand-in for Unity's Physics queries: overlaps and sweeps over the enabled colliders of active objects, as
// world-space shapes, filtered by layer mask and by whether triggers count.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Shape.Sphere(position, Mathf.Abs(radius)), results, layerMask, queryTriggerInteraction);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlap(Shape.Box(center, orientation, halfExtents), results, mask, queryTriggerInteraction);

        // Colliders the sphere already touches at the start are reported at distance 0, with a zero point and the
        // normal against the sweep, as Unity's NonAlloc sweeps do. Hits are in no particular order.
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            float length = direction.magnitude;
            if (length < 1e-9f || results == null) return 0;
            var dir = direction / length;
            radius = Mathf.Abs(radius);
            Bounds? swept = null;
            if (!float.IsInfinity(maxDistance))
            {
                var b = new Bounds();
                var r = new Vector3(radius, radius, radius);
                var end = origin + dir * maxDistance;
                b.SetMinMax(Vector3.Min(origin, end) - r, Vector3.Max(origin, end) + r);
                swept = b;
            }
            int n = 0;
            foreach (var c in PhysicsWorld.Colliders())
            {
                if (n >= results.Length) break;
                if (!Passes(c, layerMask, queryTriggerInteraction)) continue;
                // Each query reads the collider's current transform, so a move made this frame is
                // seen at once; in Unity, with autoSyncTransforms off, a query sees poses from the
                // last simulation step or SyncTransforms call.
                var shape = c.WorldShape();
                if (swept.HasValue && !swept.Value.Intersects(shape.Bounds)) continue;
                if (!shape.Sweep(origin, dir, radius, maxDistance, out float distance)) continue;
                if (distance <= 0f)
                {
                    results[n++] = new RaycastHit(c, Vector3.zero, -dir, 0f);
                    continue;
                }
                var at = origin + dir * distance;
                var point = shape.ClosestPoint(at);
                var normal = radius > 0f ? (at - point).normalized : shape.NormalAt(point);
                results[n++] = new RaycastHit(c, point, normal, distance);
            }
            return n;
        }

        static int Overlap(Shape query, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (results == null) return 0;
            var bounds = query.Bounds;
            int n = 0;
            foreach (var c in PhysicsWorld.Colliders())
            {
                if (n >= results.Length) break;
                if (!Passes(c, layerMask, queryTriggerInteraction)) continue;
                var shape = c.WorldShape();
                if (bounds.Intersects(shape.Bounds) && Shape.Overlap(query, shape)) results[n++] = c;
            }
            return n;
        }

        // UseGlobal follows Unity's default (queriesHitTriggers on): triggers are included.
        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            return !c.isTrigger || q != QueryTriggerInteraction.Ignore;
        }
    }
}
