// Stand-in for Unity's CharacterController: an upright capsule collider that Move shifts by the motion it is given.
// There is no solver: nothing blocks it, so Move reports no collision.
using System;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, CollidedSides = 1, Above = 2, CollidedAbove = 2, Below = 4, CollidedBelow = 4 }

    public class CharacterController : Collider
    {
        Vector3 centerValue = Vector3.zero;
        float radiusValue = 0.5f;
        float heightValue = 2f;
        [NonSerialized] Vector3 velocityValue;

        protected CharacterController() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }
        public float radius { get => radiusValue; set => radiusValue = value; }
        public float height { get => heightValue; set => heightValue = value; }
        public Vector3 velocity => velocityValue;

        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsLive)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            // No skin width, step offset, slope limit or grounding is applied; Unity's Move slides
            // the capsule along what it hits and updates isGrounded.
            transform.position += motion;
            float dt = Time.deltaTime;
            velocityValue = dt > 0f ? motion / dt : Vector3.zero;
            return CollisionFlags.None;
        }

        internal override StandIn.Shape WorldShape()
        {
            var t = transform;
            var s = t.lossyScale;
            return CapsuleCollider.Capsule(t.TransformPoint(centerValue), Vector3.up, radiusValue * MaxAbs(s.x, s.z), heightValue * Mathf.Abs(s.y));
        }
    }
}
