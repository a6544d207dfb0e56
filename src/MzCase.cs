/*
 * Simulates an ejected case without a Rigidbody. Each frame it applies gravity, raycasts along the
 * step to find the nearest surface and bounces with damping. After enough hits, or once it is slow
 * enough, it snaps into a resting pose on that surface, sized from mesh bounds measured once in
 * Start. The owner's Clink is called for the first hard impacts. The case shrinks and is destroyed
 * after a fixed lifetime, whether it is moving or at rest.
 */
using System;
using UnityEngine;

namespace BriteNor
{
    // a spent case: falls, tumbles, bounces, settles, then shrinks away and gets destroyed
    public class MzCase : MonoBehaviour
    {
        public Vector3 vel, spin;
        public Transform vehicle;             // owning vehicle — a case settling on it rides along
        public MzTurret owner;
        public MzTurretCfg cfg;
        float born;
        int hits;
        bool resting;
        Renderer[] rs;
        Vector3 axisLocal = Vector3.forward; float radius = 0.0188f, halfLen = 0.0685f;  // long axis of the mesh in local space, its radius and half length

        void Start()
        {
            born = Time.time;
            rs = GetComponentsInChildren<Renderer>();
            foreach (Renderer r in rs) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var mf = GetComponentInChildren<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                Vector3 e = mf.sharedMesh.bounds.extents;
                int axis = e.x >= e.y && e.x >= e.z ? 0 : (e.y >= e.z ? 1 : 2);  // axis of symmetry = LONGEST extent
                Vector3 localAxis = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);
                // The mesh may sit on a scaled or rotated child, so its extent is taken into world
                // space and back into this transform's space; the defaults stay when no mesh is
                // found or the result is near zero.
                Vector3 wA = mf.transform.TransformVector(localAxis * e[axis]);
                Vector3 pA = transform.InverseTransformVector(wA);
                if (pA.sqrMagnitude > 1e-8f) { axisLocal = pA.normalized; halfLen = pA.magnitude; }
                // off-axis extent: the larger of the two other extents
                float off = axis == 1 ? Mathf.Max(e.x, e.z) : (axis == 0 ? Mathf.Max(e.y, e.z) : Mathf.Max(e.x, e.y));
                // Measured along the mesh transform's up when the long axis is x, and along its
                // right otherwise.
                Vector3 perp = transform.InverseTransformVector(axis == 0 ? mf.transform.TransformVector(Vector3.up * off) : mf.transform.TransformVector(Vector3.right * off));
                if (perp.sqrMagnitude > 1e-8f) radius = perp.magnitude;
            }
            // Adds a random tumble of under 900 degrees per second, applied in Update through
            // Rotate in local space.
            spin += UnityEngine.Random.insideUnitSphere * 900f;
        }

        void Update()
        {
            // Capping dt at 0.05 s keeps one slow frame from producing a long step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float age = Time.time - born;
            // after 6s: shrink away rather than popping out
            if (age > 6f)
            {
                // Scale falls from 1 to 0 over 0.6 s, so age 6.3 gives 0.5, floored at 0.05 until
                // the case is destroyed at 6.6 s. This runs before the resting check, so settled
                // cases shrink too.
                float f = 1f - (age - 6f) / 0.6f;
                if (f <= 0f) { UnityEngine.Object.Destroy(gameObject); return; }
                transform.localScale = Vector3.one * Mathf.Max(0.05f, f);
            }
            if (resting) return;
            vel += Physics.gravity * dt;
            Vector3 step = vel * dt;
            float d = step.magnitude;
            if (d > 1e-5f)
            {
                // nearest crossing along the whole step
                RaycastHit hit = new RaycastHit();
                bool got = false;
                // RaycastAll returns hits in no set order, so the nearest one is picked; hits up
                // to 0.02 beyond the step also count.
                foreach (RaycastHit h in Physics.RaycastAll(transform.position, step / d, d + 0.02f, ~0, QueryTriggerInteraction.Ignore))
                    if (!got || h.distance < hit.distance) { hit = h; got = true; }
                if (got)
                {
                    // Lifting the case 2 cm off the surface keeps the next ray from starting
                    // inside it.
                    transform.position = hit.point + hit.normal * 0.02f;
                    // clink on the first couple of hard bounces
                    float imp = Vector3.Dot(vel, hit.normal);
                    // imp is negative when moving into the surface; 3 m/s into it passes 0.6 to
                    // Clink.
                    if (hits < 2 && owner != null && -imp > 0.6f) owner.Clink(cfg, hit.point, -imp / 5f);
                    hits++;
                    vel = Vector3.Reflect(vel, hit.normal);
                    float vn = Vector3.Dot(vel, hit.normal);
                    // Keeps 55% of the sliding speed and 30% of the rebound. For example, (2,-4,0)
                    // on flat ground reflects to (2,4,0) and leaves (1.1,1.2,0).
                    vel = (vel - hit.normal * vn) * 0.55f + hit.normal * vn * 0.3f;
                    spin *= 0.5f;
                    if (vel.magnitude < 0.5f || hits > 6)
                    {
                        resting = true;
                        // mostly lying with the long axis along the surface in a random direction;
                        // now and then standing on one end
                        Vector3 n = hit.normal;
                        Vector3 setUp;
                        float offAxis;
                        if (UnityEngine.Random.value < 1f / 12f)      // occasional odd one stands on end
                        {
                            setUp = UnityEngine.Random.value < 0.75f ? n : -n;
                            offAxis = halfLen;
                        }
                        else
                        {
                            // Crossing with up fails when the normal is nearly vertical, so right
                            // is used there; horiz and perp then span the surface plane.
                            Vector3 horiz = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                            Vector3 perp = Vector3.Cross(n, horiz);
                            float ang = UnityEngine.Random.value * 6.2832f;
                            setUp = (horiz * Mathf.Cos(ang) + perp * Mathf.Sin(ang));
                            offAxis = radius;                         // lying: rests on its radius
                        }
                        // Turns the case's current long axis onto setUp, then rolls it randomly
                        // about that axis.
                        Quaternion rot = Quaternion.FromToRotation(transform.TransformDirection(axisLocal), setUp) * transform.rotation;
                        transform.rotation = Quaternion.AngleAxis(UnityEngine.Random.value * 360f, setUp) * rot;  // random roll about the long axis
                        // Offsetting by radius or half length puts the side or the end on the
                        // surface.
                        transform.position = hit.point + n * offAxis;
                        if (vehicle != null && hit.transform.IsChildOf(vehicle)) transform.SetParent(hit.transform, true);  // rides along with the vehicle
                        return;
                    }
                }
                else transform.position += step;
            }
            transform.Rotate(spin * dt, Space.Self);
            // fell out of the world: gone
            Vector3 wp = transform.position; wp.y += Origin.position.y;
            // Height is tested after adding Origin.position.y to the local y.
            if (wp.y < -50f) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
