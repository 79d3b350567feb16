// Stand-in for Unity's physics simulation step, run on every fixed step after FixedUpdate: non-kinematic rigidbodies
// move by their velocities, then trigger pairs are found and OnTriggerEnter/Stay/Exit sent.
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static class PhysicsWorld
    {
        struct Entry
        {
            public Collider collider;
            public Shape shape;
            public Bounds bounds;
            public Component body;
        }

        static bool subscribed;
        // Overlapping (trigger, other) pairs as of the last step, the lower instance id first.
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        // Engine.Reset keeps the event's handlers, so subscribing once serves every later boot.
        internal static void Subscribe()
        {
            if (subscribed) return;
            subscribed = true;
            Engine.FixedStep += Step;
        }

        internal static IEnumerable<Collider> Colliders()
        {
            foreach (var o in Engine.EnumerateObjects(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (c.enabled) yield return c;
            }
        }

        static void Step()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var o in Engine.EnumerateObjects(typeof(Rigidbody), false)) ((Rigidbody)o).Integrate(dt);
            UpdateTriggers();
        }

        static void UpdateTriggers()
        {
            var entries = new List<Entry>();
            foreach (var c in Colliders())
            {
                var shape = c.WorldShape();
                entries.Add(new Entry { collider = c, shape = shape, bounds = shape.Bounds, body = BodyOf(c) });
            }
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < entries.Count; i++)
            {
                var t = entries[i];
                if (!t.collider.isTrigger) continue;
                for (int j = 0; j < entries.Count; j++)
                {
                    var o = entries[j];
                    if (j == i || (o.collider.isTrigger && j < i)) continue;
                    if (t.body is null && o.body is null) continue;
                    if (ReferenceEquals(t.body, o.body) || ReferenceEquals(t.collider.gameObject, o.collider.gameObject)) continue;
                    if (t.bounds.Intersects(o.bounds) && Shape.Overlap(t.shape, o.shape)) now.Add(Key(t.collider, o.collider));
                }
            }
            var previous = touching;
            touching = now;
            foreach (var pair in previous)
            {
                if (!now.Contains(pair)) Send(pair, "OnTriggerExit");
            }
            foreach (var pair in now)
            {
                if (!previous.Contains(pair)) Send(pair, "OnTriggerEnter");
            }
            foreach (var pair in now) Send(pair, "OnTriggerStay");
        }

        static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // The body a collider moves with: a Rigidbody on it or a parent, else an enabled CharacterController there.
        static Component BodyOf(Collider c)
        {
            var rb = c.GetComponentInParent<Rigidbody>();
            if (rb != null) return rb;
            for (var t = c.transform; t != null; t = t.parent)
            {
                var cc = t.GetComponent<CharacterController>();
                if (cc != null && cc.enabled) return cc;
            }
            return null;
        }

        static void Send((Collider, Collider) pair, string message)
        {
            SendTo(pair.Item1, pair.Item2, message);
            SendTo(pair.Item2, pair.Item1, message);
        }

        // To every script (enabled or not, as Unity does) on the collider's object and on its Rigidbody's object.
        static void SendTo(Collider receiver, Collider other, string message)
        {
            if (!receiver.IsAlive) return;
            var go = receiver.gameObject;
            SendToObject(go, other, message);
            var rb = receiver.GetComponentInParent<Rigidbody>();
            if (rb != null && rb.gameObject != go) SendToObject(rb.gameObject, other, message);
        }

        static void SendToObject(GameObject go, Collider other, string message)
        {
            if (!go.activeInHierarchy) return;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb.IsAlive) Engine.SendMessageTo(mb, message, other);
            }
        }
    }
}
