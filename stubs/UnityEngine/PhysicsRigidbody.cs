// Stand-in for Unity's Rigidbody: a rigid body that Physics.Simulate integrates each fixed step
// (gravity, the forces and torques added since the last step, drag, constraints) and that moves its
// transform. Centre of mass and inertia follow its colliders until they are set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // Every body on a GameObject, in the order they were added; removed when destroyed.
        internal static readonly List<Rigidbody> All = new List<Rigidbody>();

        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public bool useGravity = true;
        public bool isKinematic;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public RigidbodyInterpolation interpolation;
        public RigidbodyConstraints constraints;
        public Quaternion inertiaTensorRotation = Quaternion.identity;

        private Vector3 com;
        private bool comSet;
        private Vector3 inertia = Vector3.one;
        private bool inertiaSet;
        private bool autoStale = true;

        // Gathered between steps: accelerations (per second) and velocity changes (at once).
        private Vector3 linAcc;
        private Vector3 linDv;
        private Vector3 angAcc;
        private Vector3 angDv;

        private bool hasMovePos;
        private Vector3 movePos;
        private bool hasMoveRot;
        private Quaternion moveRot;
        private bool asleep;

        internal override void HostOnAdd()
        {
            All.Add(this);
        }

        internal override void HostOnRemove()
        {
            All.Remove(this);
        }

        // Local centre of mass: the volume-weighted centre of the body's colliders until set.
        public Vector3 centerOfMass
        {
            get
            {
                if (!comSet && autoStale)
                {
                    AutoMass();
                }
                return com;
            }
            set
            {
                com = value;
                comSet = true;
            }
        }

        // Principal moments in the inertiaTensorRotation frame: those of the colliders' box until set.
        public Vector3 inertiaTensor
        {
            get
            {
                if (!inertiaSet && autoStale)
                {
                    AutoMass();
                }
                return inertia;
            }
            set
            {
                inertia = value;
                inertiaSet = true;
            }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        internal Vector3 WorldCom
        {
            get { return transform.TransformPoint(centerOfMass); }
        }

        internal float InvMass
        {
            get { return isKinematic || mass <= 0f ? 0f : 1f / mass; }
        }

        internal bool Live
        {
            get { return this != null && gameObject != null && gameObject.activeInHierarchy; }
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            float m = Mathf.Max(mass, 1e-7f);
            switch (mode)
            {
                case ForceMode.Force:
                    linAcc += force / m;
                    break;
                case ForceMode.Acceleration:
                    linAcc += force;
                    break;
                case ForceMode.Impulse:
                    linDv += force / m;
                    break;
                default:
                    linDv += force;
                    break;
            }
            asleep = false;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force:
                    angAcc += InvInertia(torque);
                    break;
                case ForceMode.Acceleration:
                    angAcc += torque;
                    break;
                case ForceMode.Impulse:
                    angDv += InvInertia(torque);
                    break;
                default:
                    angDv += torque;
                    break;
            }
            asleep = false;
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AddTorque(transform.TransformDirection(torque), mode);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            Vector3 r = position - WorldCom;
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                AddTorque(Vector3.Cross(r, force), mode);
            }
            else
            {
                // An acceleration or velocity change at a point turns the body as the same per-mass push.
                AddTorque(Vector3.Cross(r, force) * Mathf.Max(mass, 1e-7f), mode == ForceMode.Acceleration ? ForceMode.Force : ForceMode.Impulse);
            }
        }

        // Velocity of the body at a world point, rotation included.
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            return velocity + Vector3.Cross(angularVelocity, worldPoint - WorldCom);
        }

        public void MovePosition(Vector3 position)
        {
            movePos = position;
            hasMovePos = true;
            asleep = false;
        }

        public void MoveRotation(Quaternion rot)
        {
            moveRot = rot;
            hasMoveRot = true;
            asleep = false;
        }

        public void WakeUp()
        {
            asleep = false;
        }

        // Asleep when its motion has died down while resting on something.
        public bool IsSleeping()
        {
            return asleep;
        }

        // World-frame inverse inertia times a world vector.
        internal Vector3 InvInertia(Vector3 v)
        {
            if (isKinematic)
            {
                return Vector3.zero;
            }
            Quaternion r = transform.rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(r) * v;
            Vector3 i = inertiaTensor;
            l = new Vector3(i.x > 1e-9f ? l.x / i.x : 0f, i.y > 1e-9f ? l.y / i.y : 0f, i.z > 1e-9f ? l.z / i.z : 0f);
            return r * l;
        }

        // The mass a push along dir at a world point meets (linear and turning together).
        internal float EffectiveMass(Vector3 point, Vector3 dir)
        {
            Vector3 rn = Vector3.Cross(point - WorldCom, dir);
            float k = InvMass + Vector3.Dot(rn, InvInertia(rn));
            return k > 1e-12f ? 1f / k : 0f;
        }

        // Centre and inertia of a solid box spanning the body's solid colliders (local space),
        // each collider weighted by its volume.
        private void AutoMass()
        {
            autoStale = false;
            Vector3 sum = Vector3.zero;
            float vol = 0f;
            bool any = false;
            Vector3 lo = Vector3.zero;
            Vector3 hi = Vector3.zero;
            Transform t = transform;
            foreach (Collider c in Collider.All)
            {
                Obb b;
                if (c == null || c.isTrigger || c is WheelCollider || c.attachedRigidbody != this || !c.Shape(out b))
                {
                    continue;
                }
                float v = Mathf.Max(8f * b.h0 * b.h1 * b.h2, 1e-6f);
                sum += t.InverseTransformPoint(b.c) * v;
                vol += v;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 p = t.InverseTransformPoint(b.Corner(k));
                    if (!any)
                    {
                        lo = p;
                        hi = p;
                        any = true;
                    }
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
            }
            if (!comSet)
            {
                com = vol > 0f ? sum / vol : Vector3.zero;
            }
            if (!inertiaSet)
            {
                Vector3 s = any ? hi - lo : Vector3.one;
                float m = Mathf.Max(mass, 1e-7f) / 12f;
                inertia = new Vector3(
                    Mathf.Max(m * (s.y * s.y + s.z * s.z), 1e-4f),
                    Mathf.Max(m * (s.x * s.x + s.z * s.z), 1e-4f),
                    Mathf.Max(m * (s.x * s.x + s.y * s.y), 1e-4f));
            }
        }

        // One fixed step of motion: forces into velocities, then velocities into the transform.
        internal void Integrate(float dt, Vector3 g)
        {
            autoStale = true;
            Transform t = transform;
            if (isKinematic)
            {
                // A kinematic body goes where MovePosition/MoveRotation put it, nothing else moves it.
                if (hasMovePos)
                {
                    t.position = movePos;
                }
                if (hasMoveRot)
                {
                    t.rotation = moveRot;
                }
                hasMovePos = false;
                hasMoveRot = false;
                ClearForces();
                return;
            }
            Vector3 v = velocity + linDv + linAcc * dt;
            if (useGravity)
            {
                v += g * dt;
            }
            Vector3 w = angularVelocity + angDv + angAcc * dt;
            ClearForces();
            v *= Mathf.Clamp01(1f - drag * dt);
            w *= Mathf.Clamp01(1f - angularDrag * dt);
            v = FreezeLinear(v);
            w = FreezeAngular(w);
            velocity = v;
            angularVelocity = w;

            Vector3 c = centerOfMass;
            if (hasMovePos)
            {
                t.position = movePos;
            }
            if (hasMoveRot)
            {
                t.rotation = moveRot;
            }
            hasMovePos = false;
            hasMoveRot = false;

            // Turn about the centre of mass, then carry the centre along the velocity.
            Vector3 wc = t.TransformPoint(c) + v * dt;
            float ang = w.magnitude * dt;
            if (ang > 1e-9f)
            {
                Quaternion q = Quaternion.AngleAxis(ang * Mathf.Rad2Deg, w / w.magnitude) * t.rotation;
                t.rotation = q;
            }
            t.position = t.position + (wc - t.TransformPoint(c));
        }

        internal Vector3 FreezeLinear(Vector3 v)
        {
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0)
            {
                v.x = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0)
            {
                v.y = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0)
            {
                v.z = 0f;
            }
            return v;
        }

        internal Vector3 FreezeAngular(Vector3 w)
        {
            if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0)
            {
                w.x = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0)
            {
                w.y = 0f;
            }
            if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0)
            {
                w.z = 0f;
            }
            return w;
        }

        // After the contacts of a step: a resting body whose motion has died down counts as asleep.
        internal void Settle(bool touching)
        {
            asleep = touching && velocity.sqrMagnitude + angularVelocity.sqrMagnitude < 0.01f;
        }

        private void ClearForces()
        {
            linAcc = Vector3.zero;
            linDv = Vector3.zero;
            angAcc = Vector3.zero;
            angDv = Vector3.zero;
        }
    }
}
