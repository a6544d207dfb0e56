// Stand-in for Unity's Physics: gravity, ray/sphere casts and capsule overlaps against the live
// colliders (filtered by layer mask and triggers), collision ignoring, and Simulate(step), the fixed
// physics step the host's frame loop runs: wheels, integration of every Rigidbody, box contacts pushed
// apart along the shortest way with the into-surface velocity taken out, then OnCollisionEnter/Stay.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private const float Slop = 0.005f;

        private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null)
            {
                return;
            }
            if (ignore)
            {
                ignored.Add((collider1, collider2));
                ignored.Add((collider2, collider1));
            }
            else
            {
                ignored.Remove((collider1, collider2));
                ignored.Remove((collider2, collider1));
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Nearest(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Nearest(Cast(origin, direction, radius, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal), out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        // Colliders within radius of the segment point0-point1.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = new List<Collider>();
            float len = Vector3.Distance(point0, point1);
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / Mathf.Max(radius * 0.25f, 0.01f)));
            float r2 = radius * radius;
            foreach (Collider c in Query(layerMask, queryTriggerInteraction))
            {
                Obb b;
                if (!c.Shape(out b))
                {
                    continue;
                }
                for (int i = 0; i <= steps; i++)
                {
                    Vector3 p = Vector3.Lerp(point0, point1, (float)i / steps);
                    if ((b.Closest(p) - p).sqrMagnitude <= r2)
                    {
                        found.Add(c);
                        break;
                    }
                }
            }
            return found.ToArray();
        }

        // One fixed step of the whole physics world.
        public static void Simulate(float step)
        {
            if (step <= 0f)
            {
                return;
            }
            Collider.All.RemoveAll(c => c == null);
            Rigidbody.All.RemoveAll(r => r == null);
            List<Rigidbody> bodies = new List<Rigidbody>();
            foreach (Rigidbody rb in Rigidbody.All)
            {
                if (rb.Live)
                {
                    bodies.Add(rb);
                }
            }

            // Wheels push their bodies.
            Dictionary<Rigidbody, List<WheelCollider>> wheels = new Dictionary<Rigidbody, List<WheelCollider>>();
            foreach (Collider c in Collider.All)
            {
                WheelCollider w = c as WheelCollider;
                Rigidbody rb;
                if (w == null || !w.Live || (rb = w.attachedRigidbody) == null || !rb.Live || rb.isKinematic)
                {
                    continue;
                }
                List<WheelCollider> list;
                if (!wheels.TryGetValue(rb, out list))
                {
                    wheels[rb] = list = new List<WheelCollider>();
                }
                list.Add(w);
            }
            foreach (KeyValuePair<Rigidbody, List<WheelCollider>> kv in wheels)
            {
                int down = 0;
                foreach (WheelCollider w in kv.Value)
                {
                    w.Probe(kv.Key);
                    if (w.isGrounded)
                    {
                        down++;
                    }
                }
                float[] shares = SprungShares(kv.Key, kv.Value, down);
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    kv.Value[i].Drive(kv.Key, step, gravity, shares[i], Mathf.Max(down, 1));
                }
            }

            foreach (Rigidbody rb in bodies)
            {
                rb.Integrate(step, gravity);
            }

            // Contacts.
            List<Collider> solids = new List<Collider>();
            List<Rigidbody> owners = new List<Rigidbody>();
            foreach (Collider c in Collider.All)
            {
                if (c.Live && !c.isTrigger && !(c is WheelCollider))
                {
                    solids.Add(c);
                    owners.Add(c.attachedRigidbody);
                }
            }
            List<Bounds> boxes = new List<Bounds>();
            foreach (Collider c in solids)
            {
                boxes.Add(c.bounds);
            }
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            List<(Collider, Collision)> events = new List<(Collider, Collision)>();
            HashSet<Rigidbody> resting = new HashSet<Rigidbody>();
            List<Pair> pairs = new List<Pair>();
            for (int i = 0; i < solids.Count; i++)
            {
                Rigidbody ra = owners[i];
                if (ra == null || ra.isKinematic)
                {
                    continue;
                }
                for (int j = 0; j < solids.Count; j++)
                {
                    Rigidbody rb = owners[j];
                    if (i == j || rb == ra || (rb != null && !rb.isKinematic && j < i))
                    {
                        continue;
                    }
                    Collider a = solids[i];
                    Collider b = solids[j];
                    if (!Near(boxes[i], boxes[j]) || ignored.Contains((a, b)))
                    {
                        continue;
                    }
                    List<float> depth;
                    List<ContactPoint> cps = Contacts(a, b, out depth);
                    if (cps.Count == 0)
                    {
                        continue;
                    }
                    Vector3 rel = (rb != null ? rb.GetPointVelocity(cps[0].point) : Vector3.zero) - ra.GetPointVelocity(cps[0].point);
                    Pair pair = new Pair { a = ra, b = rb != null && !rb.isKinematic ? rb : null, other = rb, cps = cps, depth = depth };
                    pair.friction = Surface(a, b, true);
                    pair.bounce = Surface(a, b, false);
                    pairs.Add(pair);
                    resting.Add(ra);
                    if (rb != null)
                    {
                        resting.Add(rb);
                    }
                    now.Add((a, b));
                    now.Add((b, a));
                    events.Add((a, new Collision { collider = b, rigidbody = rb, contacts = cps.ToArray(), relativeVelocity = rel }));
                    ContactPoint[] flip = new ContactPoint[cps.Count];
                    for (int k = 0; k < cps.Count; k++)
                    {
                        flip[k] = new ContactPoint { point = cps[k].point, normal = -cps[k].normal, thisCollider = b, otherCollider = a };
                    }
                    events.Add((b, new Collision { collider = a, rigidbody = ra, contacts = flip, relativeVelocity = -rel }));
                }
            }
            Solve(pairs);
            foreach (Rigidbody rb in bodies)
            {
                rb.Settle(resting.Contains(rb));
            }
            HashSet<(Collider, Collider)> before = touching;
            touching = now;
            // Only OnCollisionEnter and OnCollisionStay are sent here: a pair found in touching
            // last step but not this one gets no OnCollisionExit, and triggers get no OnTrigger
            // messages, unlike Unity, which sends both.
            foreach ((Collider self, Collision col) in events)
            {
                string name = before.Contains((self, col.collider)) ? "OnCollisionStay" : "OnCollisionEnter";
                Send(self, name, col);
            }
        }

        // Contacts of a against b: one normal for the pair, the face axis of least overlap (pointing
        // from b toward a); the points are the corners of either box that reach past the other's face
        // along it, deepest first.
        private static List<ContactPoint> Contacts(Collider a, Collider b, out List<float> depth)
        {
            List<ContactPoint> list = new List<ContactPoint>();
            depth = new List<float>();
            Obb A, B;
            Vector3 n;
            float d;
            if (!a.Shape(out A) || !b.Shape(out B) || !Overlap(A, B, out n, out d))
            {
                return list;
            }
            float faceB = Vector3.Dot(B.c, n) + Reach(B, n);
            float faceA = Vector3.Dot(A.c, n) - Reach(A, n);
            for (int k = 0; k < 8; k++)
            {
                Vector3 p = A.Corner(k);
                float pd = faceB - Vector3.Dot(p, n);
                if (pd > 0f && Within(B, p, pd))
                {
                    Add(list, depth, new ContactPoint { point = p, normal = n, thisCollider = a, otherCollider = b }, Mathf.Min(pd, d));
                }
                Vector3 q = B.Corner(k);
                float qd = Vector3.Dot(q, n) - faceA;
                if (qd > 0f && Within(A, q, qd))
                {
                    Add(list, depth, new ContactPoint { point = q, normal = n, thisCollider = a, otherCollider = b }, Mathf.Min(qd, d));
                }
            }
            if (list.Count == 0)
            {
                // Edge across edge: no corner inside the other box.
                Vector3 p = (A.Closest(B.c) + B.Closest(A.c)) * 0.5f;
                Add(list, depth, new ContactPoint { point = p, normal = n, thisCollider = a, otherCollider = b }, d);
            }
            return list;
        }

        // Half the box's length along a unit direction.
        private static float Reach(Obb box, Vector3 n)
        {
            return box.h0 * Mathf.Abs(Vector3.Dot(box.a0, n)) + box.h1 * Mathf.Abs(Vector3.Dot(box.a1, n)) + box.h2 * Mathf.Abs(Vector3.Dot(box.a2, n));
        }

        // A point inside the box, give or take a small margin (and the depth it reaches in).
        private static bool Within(Obb box, Vector3 p, float slack)
        {
            Vector3 r = p - box.c;
            float m = 0.01f + slack;
            return Mathf.Abs(Vector3.Dot(r, box.a0)) <= box.h0 + m && Mathf.Abs(Vector3.Dot(r, box.a1)) <= box.h1 + m && Mathf.Abs(Vector3.Dot(r, box.a2)) <= box.h2 + m;
        }

        private static void Add(List<ContactPoint> list, List<float> depth, ContactPoint cp, float d)
        {
            int at = 0;
            while (at < depth.Count && depth[at] >= d)
            {
                at++;
            }
            list.Insert(at, cp);
            depth.Insert(at, d);
        }

        // Separating-axis test over the face axes (and edge pairs for separation); the face axis of
        // least overlap, pointing from b toward a.
        private static bool Overlap(Obb a, Obb b, out Vector3 n, out float d)
        {
            n = Vector3.zero;
            d = float.MaxValue;
            Vector3 t = a.c - b.c;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis;
                if (k < 3)
                {
                    axis = a.Ax(k);
                }
                else if (k < 6)
                {
                    axis = b.Ax(k - 3);
                }
                else
                {
                    axis = Vector3.Cross(a.Ax((k - 6) / 3), b.Ax((k - 6) % 3));
                    if (axis.sqrMagnitude < 1e-8f)
                    {
                        continue;
                    }
                    axis = axis.normalized;
                }
                float ra = a.h0 * Mathf.Abs(Vector3.Dot(a.a0, axis)) + a.h1 * Mathf.Abs(Vector3.Dot(a.a1, axis)) + a.h2 * Mathf.Abs(Vector3.Dot(a.a2, axis));
                float rb = b.h0 * Mathf.Abs(Vector3.Dot(b.a0, axis)) + b.h1 * Mathf.Abs(Vector3.Dot(b.a1, axis)) + b.h2 * Mathf.Abs(Vector3.Dot(b.a2, axis));
                float dist = Vector3.Dot(t, axis);
                float over = ra + rb - Mathf.Abs(dist);
                if (over <= 0f)
                {
                    return false;
                }
                if (k < 6 && over < d)
                {
                    d = over;
                    n = dist >= 0f ? axis : -axis;
                }
            }
            return true;
        }

        private static bool Near(Bounds p, Bounds q)
        {
            Vector3 d = p.center - q.center;
            Vector3 e = p.extents + q.extents;
            return Mathf.Abs(d.x) <= e.x && Mathf.Abs(d.y) <= e.y && Mathf.Abs(d.z) <= e.z;
        }

        // Two touching colliders of a step: body a (moving), body b (moving, else null), the other
        // collider's body as it is (for velocities), the contacts and their depths.
        private class Pair
        {
            public Rigidbody a;
            public Rigidbody b;
            public Rigidbody other;
            public List<ContactPoint> cps;
            public List<float> depth;
            public float friction;
            public float bounce;
            public float[] pn;
            public Vector3[] pt;
            public float[] vn0;
        }

        // Push the bodies apart, then rounds of impulses over all contacts together (each contact's
        // push kept as a running total that never pulls), taking out the velocity into the surfaces
        // and the sliding that friction can hold.
        private static void Solve(List<Pair> pairs)
        {
            foreach (Pair q in pairs)
            {
                float ia = q.a.InvMass;
                float ib = q.b != null ? q.b.InvMass : 0f;
                float total = ia + ib;
                q.pn = new float[q.cps.Count];
                q.pt = new Vector3[q.cps.Count];
                q.vn0 = new float[q.cps.Count];
                for (int k = 0; k < q.cps.Count; k++)
                {
                    q.vn0[k] = Vector3.Dot(Rel(q, q.cps[k].point), q.cps[k].normal);
                }
                if (total <= 0f)
                {
                    continue;
                }
                Vector3 push = Vector3.zero;
                for (int k = 0; k < q.cps.Count; k++)
                {
                    float left = q.depth[k] - Slop - Vector3.Dot(push, q.cps[k].normal);
                    if (left > 0f)
                    {
                        push += q.cps[k].normal * left;
                    }
                }
                q.a.transform.position = q.a.transform.position + push * (ia / total);
                if (q.b != null)
                {
                    q.b.transform.position = q.b.transform.position - push * (ib / total);
                }
            }
            // The impulse rounds are fixed at ten, unlike Unity, where the count comes from
            // Physics.defaultSolverIterations (6 by default) or the body's own solverIterations.
            for (int round = 0; round < 10; round++)
            {
                foreach (Pair q in pairs)
                {
                    for (int k = 0; k < q.cps.Count; k++)
                    {
                        Vector3 n = q.cps[k].normal;
                        Vector3 p = q.cps[k].point;
                        Vector3 v = Rel(q, p);
                        float vn = Vector3.Dot(v, n);
                        // A contact bounces only if it closed faster than 0.5 along the normal at
                        // the start of the step, unlike Unity, whose limit is
                        // Physics.bounceThreshold (2 by default).
                        float goal = q.vn0[k] < -0.5f ? -q.bounce * q.vn0[k] : 0f;
                        float add = (goal - vn) * Mass(q.a, q.b, p, n);
                        float was = q.pn[k];
                        q.pn[k] = Mathf.Max(was + add, 0f);
                        Impulse(q.a, q.b, p, n * (q.pn[k] - was));

                        v = Rel(q, p);
                        Vector3 vt = v - n * Vector3.Dot(v, n);
                        float st = vt.magnitude;
                        if (st < 1e-7f)
                        {
                            continue;
                        }
                        Vector3 tdir = vt / st;
                        Vector3 before = q.pt[k];
                        Vector3 total = before - tdir * (st * Mass(q.a, q.b, p, tdir));
                        float max = q.friction * q.pn[k];
                        if (total.magnitude > max)
                        {
                            total = total.normalized * max;
                        }
                        q.pt[k] = total;
                        Impulse(q.a, q.b, p, total - before);
                    }
                }
            }
        }

        // Velocity of body a relative to the other body at a point.
        private static Vector3 Rel(Pair q, Vector3 p)
        {
            return q.a.GetPointVelocity(p) - (q.other != null ? q.other.GetPointVelocity(p) : Vector3.zero);
        }

        // Average friction (or bounce) of the two colliders' materials; no material is friction 0.6, no bounce.
        private static float Surface(Collider a, Collider b, bool friction)
        {
            PhysicMaterial ma = a.sharedMaterial;
            PhysicMaterial mb = b.sharedMaterial;
            float fa = ma == null ? (friction ? 0.6f : 0f) : (friction ? ma.dynamicFriction : ma.bounciness);
            float fb = mb == null ? (friction ? 0.6f : 0f) : (friction ? mb.dynamicFriction : mb.bounciness);
            return (fa + fb) * 0.5f;
        }

        private static float Mass(Rigidbody a, Rigidbody b, Vector3 p, Vector3 dir)
        {
            float k = 0f;
            float ma = a.EffectiveMass(p, dir);
            if (ma > 0f)
            {
                k += 1f / ma;
            }
            if (b != null)
            {
                float mb = b.EffectiveMass(p, dir);
                if (mb > 0f)
                {
                    k += 1f / mb;
                }
            }
            return k > 0f ? 1f / k : 0f;
        }

        private static void Impulse(Rigidbody a, Rigidbody b, Vector3 p, Vector3 j)
        {
            a.velocity = a.FreezeLinear(a.velocity + j * a.InvMass);
            a.angularVelocity = a.FreezeAngular(a.angularVelocity + a.InvInertia(Vector3.Cross(p - a.WorldCom, j)));
            if (b != null)
            {
                b.velocity = b.FreezeLinear(b.velocity - j * b.InvMass);
                b.angularVelocity = b.FreezeAngular(b.angularVelocity - b.InvInertia(Vector3.Cross(p - b.WorldCom, j)));
            }
        }

        // Calls name(Collision) on the behaviours of the collider's object and, when it differs, of
        // its body's object.
        private static void Send(Collider self, string name, Collision col)
        {
            if (self == null)
            {
                return;
            }
            Rigidbody rb = self.attachedRigidbody;
            self.gameObject.HostSend(name, col);
            if (rb != null && rb.gameObject != self.gameObject)
            {
                rb.gameObject.HostSend(name, col);
            }
        }

        // The live colliders a query may hit.
        private static IEnumerable<Collider> Query(int layerMask, QueryTriggerInteraction q)
        {
            Collider.All.RemoveAll(c => c == null);
            foreach (Collider c in Collider.All.ToArray())
            {
                if (!c.Live || (c.isTrigger && q == QueryTriggerInteraction.Ignore) || (layerMask & (1 << c.gameObject.layer)) == 0)
                {
                    continue;
                }
                yield return c;
            }
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f)
            {
                return hits;
            }
            Vector3 dir = direction / len;
            foreach (Collider c in Query(layerMask, q))
            {
                RaycastHit h;
                if (c.RayHit(origin, dir, maxDistance, radius, out h))
                {
                    hits.Add(h);
                }
            }
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit h in hits)
            {
                if (!found || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        // The mass each grounded wheel carries, from where the centre of mass lies between them
        // (as the engine's sprung masses are): the least-squares split whose sum is the body's
        // mass and whose moments about the centre of mass cancel. Equal parts when the wheels
        // are fewer than three or in a line.
        private static float[] SprungShares(Rigidbody _rb, List<WheelCollider> _wheels, int _down)
        {
            int n = _wheels.Count;
            float[] m = new float[n];
            float[] x = new float[n];
            float[] z = new float[n];
            float equal = _rb.mass / Mathf.Max(_down, 1);
            double sx = 0, sz = 0, sxx = 0, sxz = 0, szz = 0;
            Vector3 com = _rb.centerOfMass;
            for (int i = 0; i < n; i++)
            {
                m[i] = equal;
                if (!_wheels[i].isGrounded)
                {
                    continue;
                }
                Vector3 at = _rb.transform.InverseTransformPoint(_wheels[i].transform.TransformPoint(_wheels[i].center)) - com;
                x[i] = at.x;
                z[i] = at.z;
                sx += at.x;
                sz += at.z;
                sxx += at.x * at.x;
                sxz += at.x * at.z;
                szz += at.z * at.z;
            }
            // [[n, sx, sz], [sx, sxx, sxz], [sz, sxz, szz]] l = [mass, 0, 0], by Cramer's rule.
            double d = _down * (sxx * szz - sxz * sxz) - sx * (sx * szz - sxz * sz) + sz * (sx * sxz - sxx * sz);
            if (_down < 3 || Math.Abs(d) < 1e-6)
            {
                return m;
            }
            double l0 = _rb.mass * (sxx * szz - sxz * sxz) / d;
            double l1 = -_rb.mass * (sx * szz - sxz * sz) / d;
            double l2 = _rb.mass * (sx * sxz - sxx * sz) / d;
            float sum = 0f;
            for (int i = 0; i < n; i++)
            {
                if (_wheels[i].isGrounded)
                {
                    m[i] = Mathf.Max(0f, (float)(l0 + l1 * x[i] + l2 * z[i]));
                    sum += m[i];
                }
            }
            for (int i = 0; i < n && sum > 0f; i++)
            {
                if (_wheels[i].isGrounded)
                {
                    m[i] *= _rb.mass / sum;
                }
            }
            return m;
        }
    }
}
