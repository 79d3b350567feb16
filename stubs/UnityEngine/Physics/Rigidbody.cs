// Stand-in for Unity's Rigidbody: a non-kinematic body moves and turns its transform by its velocities each fixed
// step (UnityEngine.StandIn.PhysicsWorld); forces change the velocities. No gravity, no contacts.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Rigidbody : Component
    {
        // PhysX's default cap on angular speed, in radians per second.
        internal const float MaxAngularVelocity = 7f;

        float massValue = 1f;
        bool kinematic;
        bool gravity = true;
        RigidbodyConstraints constraintsValue;
        RigidbodyInterpolation interpolationValue;
        [NonSerialized] Vector3 velocityValue;
        [NonSerialized] Vector3 angularValue;

        static Rigidbody() => PhysicsWorld.Subscribe();

        protected Rigidbody() { }

        public float mass { get => massValue; set => massValue = Mathf.Max(value, 1e-7f); }
        public bool isKinematic { get => kinematic; set => kinematic = value; }
        // Held only: the stand-in has no gravity.
        public bool useGravity { get => gravity; set => gravity = value; }
        public RigidbodyConstraints constraints { get => constraintsValue; set => constraintsValue = value; }
        // Held only: there is no rendering between fixed steps to interpolate.
        public RigidbodyInterpolation interpolation { get => interpolationValue; set => interpolationValue = value; }
        public Vector3 linearVelocity { get => velocityValue; set => velocityValue = value; }
        public Vector3 angularVelocity { get => angularValue; set => angularValue = value; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!kinematic) velocityValue += Change(force, mode);
        }

        // The body's inertia is taken as its mass about every axis.
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!kinematic) angularValue += Change(torque, mode);
        }

        Vector3 Change(Vector3 amount, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return amount * (Time.fixedDeltaTime / massValue);
                case ForceMode.Acceleration: return amount * Time.fixedDeltaTime;
                case ForceMode.Impulse: return amount / massValue;
                default: return amount;
            }
        }

        // One fixed step of free motion: frozen axes are held, the spin is capped as PhysX caps it.
        internal void Integrate(float dt)
        {
            if (kinematic) return;
            var c = constraintsValue;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) velocityValue.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) velocityValue.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) velocityValue.z = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) angularValue.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) angularValue.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) angularValue.z = 0f;
            if (angularValue.magnitude > MaxAngularVelocity) angularValue = angularValue.normalized * MaxAngularVelocity;
            var t = transform;
            if (velocityValue != Vector3.zero) t.position += velocityValue * dt;
            float speed = angularValue.magnitude;
            if (speed > 0f) t.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, angularValue / speed) * t.rotation;
        }
    }
}
