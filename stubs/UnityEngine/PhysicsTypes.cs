// Stand-in for Unity's small physics types: ForceMode, QueryTriggerInteraction, RigidbodyInterpolation,
// RigidbodyConstraints, LayerMask, PhysicMaterial, RaycastHit, ContactPoint, Collision, WheelHit,
// WheelFrictionCurve and JointSpring.
// Plain data filled in by the stand-in Physics, Rigidbody and WheelCollider.
using System;

namespace UnityEngine
{
    // How AddForce/AddTorque read their vector: a force (per second, divided by mass), an acceleration
    // (per second), an impulse (at once, divided by mass) or a velocity change (at once).
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    // Whether a query hits trigger colliders; UseGlobal hits them.
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    // Kept as set; the stand-in has no rendering frames between physics steps to smooth.
    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    // Axes a Rigidbody may not move or turn along; the integrator honours them.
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
        FreezeAll = 126
    }

    // A set of layers as bits (layer n is bit 1 << n); converts to and from int.
    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask)
        {
            return mask.value;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask m;
            m.value = intVal;
            return m;
        }
    }

    // A collider's surface: sliding friction and bounce, averaged between two touching colliders.
    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float bounciness;
    }

    // One hit of a ray or sphere cast.
    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;

        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }
    }

    // One point where two colliders touch; normal points from the other collider toward this one.
    public struct ContactPoint
    {
        public Vector3 point;
        public Vector3 normal;
        public Collider thisCollider;
        public Collider otherCollider;
    }

    // What OnCollisionEnter/OnCollisionStay receive: the other collider, its body, the contacts and
    // the other's velocity relative to this one at the first contact before the hit was resolved.
    public class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody;
        public ContactPoint[] contacts;
        public Vector3 relativeVelocity;

        public int contactCount
        {
            get { return contacts != null ? contacts.Length : 0; }
        }

        public ContactPoint GetContact(int index)
        {
            return contacts[index];
        }

        public GameObject gameObject
        {
            get { return collider != null ? collider.gameObject : null; }
        }

        public Transform transform
        {
            get { return collider != null ? collider.transform : null; }
        }
    }

    // Where a wheel touches the ground, with the suspension load and the rolling slip.
    public struct WheelHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float force;
        public float forwardSlip;
        public Collider collider;
    }

    // A tyre's grip in one direction: the grip is the suspension load times stiffness.
    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    // A suspension spring: spring and damper rates, and the rest point (0 extended, 1 compressed).
    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }
}
