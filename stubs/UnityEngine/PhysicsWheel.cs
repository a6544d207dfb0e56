// Stand-in for Unity's WheelCollider: a wheel that casts down its suspension against the other
// colliders each fixed step, pushes its Rigidbody (found in its parents) up with a spring and damper
// carrying its share of the body's weight, and grips the ground with tyre forces from motor torque,
// brake torque and steer angle, limited by load times friction stiffness.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class WheelCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        public float suspensionDistance = 0.3f;
        public JointSpring suspensionSpring = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { stiffness = 1f };
        public float mass = 20f;
        public float wheelDampingRate = 0.25f;
        public float motorTorque;
        public float brakeTorque;
        public float steerAngle;

        private bool grounded;
        private WheelHit ground;
        private float length = -1f;     // suspension length now: wheel centre below the mount
        private float omega;            // spin, radians per second
        private float roll;             // spin angle for the pose, degrees
        private float subSpeed = 5f;
        private int subBelow = 1;
        private int subAbove = 1;

        public bool isGrounded
        {
            get { return grounded; }
        }

        public float rpm
        {
            get { return omega * 60f / (2f * Mathf.PI); }
        }

        // Spin in degrees per second.
        public float rotationSpeed
        {
            get { return omega * Mathf.Rad2Deg; }
        }

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = ground;
            return grounded;
        }

        // Where the wheel is drawn: down the suspension, turned by steering and spin.
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            Transform t = transform;
            float l = length < 0f ? suspensionDistance : length;
            pos = t.TransformPoint(center) - t.up * l;
            quat = t.rotation * Quaternion.AngleAxis(steerAngle, Vector3.up) * Quaternion.AngleAxis(roll, Vector3.right);
        }

        // Kept as set; the stand-in steps each wheel once per fixed step.
        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
            subSpeed = speedThreshold;
            subBelow = stepsBelowThreshold;
            subAbove = stepsAboveThreshold;
        }

        internal override bool Shape(out Obb box)
        {
            Vector3 p;
            Quaternion q;
            GetWorldPose(out p, out q);
            box = new Obb { c = p, a0 = Vector3.right, a1 = Vector3.up, a2 = Vector3.forward, h0 = radius, h1 = radius, h2 = radius };
            return true;
        }

        // Rays pass through wheels; the wheels find the ground by themselves.
        internal override bool RayHit(Vector3 origin, Vector3 dir, float maxDistance, float r, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }

        // First half of a step: find the ground under the wheel.
        internal void Probe(Rigidbody rb)
        {
            Transform t = transform;
            Vector3 mount = t.TransformPoint(center);
            Vector3 down = -t.up;
            RaycastHit best = default(RaycastHit);
            bool found = false;
            float reach = suspensionDistance + radius;
            foreach (Collider c in Collider.All)
            {
                RaycastHit h;
                if (c == null || c is WheelCollider || c.isTrigger || !c.Live || c.attachedRigidbody == rb)
                {
                    continue;
                }
                if (c.RayHit(mount, down, reach, 0f, out h) && (!found || h.distance < best.distance))
                {
                    best = h;
                    found = true;
                }
            }
            grounded = found;
            ground = default(WheelHit);
            if (found)
            {
                ground.point = best.point;
                ground.normal = best.normal;
                ground.collider = best.collider;
            }
        }

        // Second half: suspension and tyre forces on the body; share is the body's mass over its
        // grounded wheels, count how many of them there are.
        internal void Drive(Rigidbody rb, float dt, Vector3 g, float share, int count)
        {
            Transform t = transform;
            Vector3 up = t.up;
            float inertia = Mathf.Max(0.5f * mass * radius * radius, 1e-4f);
            if (!grounded)
            {
                length = suspensionDistance;
                omega += motorTorque / inertia * dt;
                omega = Brake(omega, brakeTorque / inertia * dt);
                omega *= Mathf.Clamp01(1f - wheelDampingRate * dt);
                Spin(dt);
                return;
            }
            Vector3 mount = t.TransformPoint(center);
            float dist = Vector3.Dot(ground.point - mount, -up);
            float newLength = Mathf.Min(dist - radius, suspensionDistance);
            float rate = length < 0f ? 0f : (newLength - length) / dt;
            length = Mathf.Max(newLength, 0f);
            float target = suspensionDistance * (1f - suspensionSpring.targetPosition);
            float load = share * g.magnitude + suspensionSpring.spring * (target - newLength) - suspensionSpring.damper * rate;
            if (newLength < 0f)
            {
                // Bottomed out: the tyre itself is squeezed; push back hard enough to lift it out.
                load += -newLength / (dt * dt) * share * 0.5f;
            }
            load = Mathf.Max(load, 0f);
            Vector3 wheelPos = mount - up * length;

            // Tyre directions on the ground plane.
            Vector3 n = ground.normal;
            Vector3 fwd = Vector3.ProjectOnPlane(Quaternion.AngleAxis(steerAngle, up) * t.forward, n).normalized;
            Vector3 side = Vector3.Cross(n, fwd).normalized;
            Vector3 vel = rb.GetPointVelocity(ground.point);
            Rigidbody other = ground.collider != null ? ground.collider.attachedRigidbody : null;
            if (other != null)
            {
                vel -= other.GetPointVelocity(ground.point);
            }
            float vLong = Vector3.Dot(vel, fwd);
            float vLat = Vector3.Dot(vel, side);

            // Each grounded wheel takes its part of what it would take to stop the sliding.
            float mLong = rb.EffectiveMass(wheelPos, fwd) / count;
            float mLat = rb.EffectiveMass(wheelPos, side) / count;
            float maxLong = load * forwardFriction.stiffness;
            float maxLat = load * sidewaysFriction.stiffness;
            float fy = Mathf.Clamp(-vLat * mLat / dt, -maxLat, maxLat);
            float brakeF = brakeTorque / Mathf.Max(radius, 0.01f);
            float fx = motorTorque / Mathf.Max(radius, 0.01f) + Mathf.Clamp(-vLong * mLong / dt, -brakeF, brakeF);
            bool slipping = Mathf.Abs(fx) > maxLong;
            fx = Mathf.Clamp(fx, -maxLong, maxLong);
            // Grip is shared between the two directions (friction ellipse).
            float use = Mathf.Sqrt((maxLong > 0f ? fx * fx / (maxLong * maxLong) : 0f) + (maxLat > 0f ? fy * fy / (maxLat * maxLat) : 0f));
            if (use > 1f)
            {
                fx /= use;
                fy /= use;
            }

            // Spin: rolls with the ground, or spins up/locks when the torque beats the grip.
            float rolling = vLong / Mathf.Max(radius, 0.01f);
            if (!slipping)
            {
                omega = rolling;
            }
            else if (brakeF > Mathf.Abs(motorTorque) / Mathf.Max(radius, 0.01f))
            {
                omega = 0f;
            }
            else
            {
                omega += (motorTorque - fx * radius) / inertia * dt;
                if (Mathf.Sign(motorTorque) * (omega - rolling) < 0f)
                {
                    omega = rolling;
                }
            }
            Spin(dt);

            Vector3 f = up * load + fwd * fx + side * fy;
            rb.AddForceAtPosition(f, wheelPos);
            if (other != null && !other.isKinematic)
            {
                other.AddForceAtPosition(-f, ground.point);
            }
            ground.force = load;
            ground.forwardSlip = (omega * radius - vLong) / Mathf.Max(Mathf.Abs(vLong), 1f);
        }

        private static float Brake(float w, float dw)
        {
            if (Mathf.Abs(w) <= dw)
            {
                return 0f;
            }
            return w - Mathf.Sign(w) * dw;
        }

        private void Spin(float dt)
        {
            roll = (roll + omega * Mathf.Rad2Deg * dt) % 360f;
        }
    }
}
