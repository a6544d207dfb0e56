// Stand-in for Unity's Collider, BoxCollider and MeshCollider: shapes placed by their transform that
// rays, overlaps and the stand-in physics step test against. A MeshCollider uses its mesh's triangles
// for rays and the mesh's bounds as a box for contacts.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Gives each collider a world-space oriented box through Shape: a BoxCollider's box, a
    /// MeshCollider's mesh-bounds box, or none for the base class. Bounds, ClosestPoint, sphere
    /// casts and contacts all work on that box, and only a MeshCollider ray with radius 0 tests the
    /// mesh's triangles.
    /// </summary>
    public class Collider : Component
    {
        // Every collider on a GameObject, in the order they were added; removed when destroyed.
        internal static readonly List<Collider> All = new List<Collider>();

        private bool on = true;

        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        internal override void HostOnAdd()
        {
            All.Add(this);
        }

        internal override void HostOnRemove()
        {
            All.Remove(this);
        }

        public bool enabled
        {
            get { return on; }
            set { on = value; }
        }

        // The nearest Rigidbody on this object or its parents.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        return rb;
                    }
                }
                return null;
            }
        }

        // World-space axis-aligned box around the collider.
        public Bounds bounds
        {
            get
            {
                Obb b;
                // Unlike Unity, which gives an empty box for a disabled collider or one on an
                // inactive object, this stub returns the shape's box whatever enabled and the
                // object's state are.
                if (!Shape(out b))
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return b.Aabb();
            }
        }

        // Alive, enabled and in an active object.
        internal bool Live
        {
            get { return this != null && on && gameObject != null && gameObject.activeInHierarchy; }
        }

        // The box that stands for this collider in contacts and overlaps.
        internal virtual bool Shape(out Obb box)
        {
            box = default(Obb);
            return false;
        }

        // A ray against this collider only; a ray starting inside does not hit it.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return RayHit(ray.origin, ray.direction, maxDistance, 0f, out hitInfo);
        }

        // The nearest point of the collider to position; a point inside is returned as it is.
        public Vector3 ClosestPoint(Vector3 position)
        {
            Obb b;
            if (!Shape(out b))
            {
                return position;
            }
            // For a MeshCollider this clamps to the mesh's bounds box, whereas Unity works on the
            // convex mesh itself.
            return b.Closest(position);
        }

        // A ray (radius 0) or a swept sphere along the unit direction dir.
        internal virtual bool RayHit(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Obb b;
            if (!Shape(out b))
            {
                return false;
            }
            float t;
            Vector3 n;
            if (!b.Ray(origin, dir, maxDistance, radius, out t, out n))
            {
                return false;
            }
            hit.distance = t;
            hit.collider = this;
            if (radius > 0f)
            {
                Vector3 c = origin + dir * t;
                hit.point = b.Closest(c);
                Vector3 d = c - hit.point;
                hit.normal = d.sqrMagnitude > 1e-10f ? d.normalized : n;
            }
            else
            {
                hit.point = origin + dir * t;
                hit.normal = n;
            }
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        internal override bool Shape(out Obb box)
        {
            box = Obb.From(transform, center, size);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        /// <summary>
        /// convex is never read in this stub: rays still test every triangle and contacts use the
        /// bounds box. In Unity a convex MeshCollider acts as its convex hull.
        /// </summary>
        public bool convex;
        public Mesh sharedMesh;

        internal override bool Shape(out Obb box)
        {
            box = default(Obb);
            if (sharedMesh == null)
            {
                return false;
            }
            Bounds b = sharedMesh.bounds;
            box = Obb.From(transform, b.center, b.size);
            return true;
        }

        // Rays hit the mesh's triangles (either face); swept spheres use the bounds box.
        internal override bool RayHit(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            if (sharedMesh == null)
            {
                return false;
            }
            Vector3[] v = sharedMesh.vertices;
            int[] tri = sharedMesh.triangles;
            if (radius > 0f || v == null || tri == null || tri.Length < 3)
            {
                return base.RayHit(origin, dir, maxDistance, radius, out hit);
            }
            Transform t = transform;
            Vector3[] w = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                w[i] = t.TransformPoint(v[i]);
            }
            bool found = false;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = w[tri[i]];
                Vector3 e1 = w[tri[i + 1]] - a;
                Vector3 e2 = w[tri[i + 2]] - a;
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                if (Mathf.Abs(det) < 1e-12f)
                {
                    continue;
                }
                float inv = 1f / det;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f)
                {
                    continue;
                }
                Vector3 q = Vector3.Cross(s, e1);
                float vv = Vector3.Dot(dir, q) * inv;
                if (vv < 0f || u + vv > 1f)
                {
                    continue;
                }
                float d = Vector3.Dot(e2, q) * inv;
                if (d < 0f || d > maxDistance || (found && d >= hit.distance))
                {
                    continue;
                }
                Vector3 n = Vector3.Cross(e1, e2).normalized;
                if (Vector3.Dot(n, dir) > 0f)
                {
                    n = -n;
                }
                found = true;
                hit.distance = d;
                hit.point = origin + dir * d;
                hit.normal = n;
                hit.collider = this;
            }
            return found;
        }
    }

    // An oriented box in world space: centre, three unit axes and the half lengths along them.
    internal struct Obb
    {
        public Vector3 c;
        public Vector3 a0;
        public Vector3 a1;
        public Vector3 a2;
        public float h0;
        public float h1;
        public float h2;

        // The box center/size in t's local space, carried to world space (scale included).
        public static Obb From(Transform t, Vector3 center, Vector3 size)
        {
            Obb b = new Obb();
            b.c = t.TransformPoint(center);
            Axis(t, b.c, center, new Vector3(Mathf.Abs(size.x) * 0.5f, 0f, 0f), Vector3.right, out b.a0, out b.h0);
            Axis(t, b.c, center, new Vector3(0f, Mathf.Abs(size.y) * 0.5f, 0f), Vector3.up, out b.a1, out b.h1);
            Axis(t, b.c, center, new Vector3(0f, 0f, Mathf.Abs(size.z) * 0.5f), Vector3.forward, out b.a2, out b.h2);
            return b;
        }

        private static void Axis(Transform t, Vector3 wc, Vector3 center, Vector3 half, Vector3 unit, out Vector3 axis, out float len)
        {
            Vector3 d = t.TransformPoint(center + half) - wc;
            len = d.magnitude;
            axis = len > 1e-7f ? d / len : t.TransformDirection(unit);
        }

        public Vector3 Ax(int i)
        {
            return i == 0 ? a0 : (i == 1 ? a1 : a2);
        }

        public float H(int i)
        {
            return i == 0 ? h0 : (i == 1 ? h1 : h2);
        }

        public Bounds Aabb()
        {
            Vector3 e = new Vector3(
                Mathf.Abs(a0.x) * h0 + Mathf.Abs(a1.x) * h1 + Mathf.Abs(a2.x) * h2,
                Mathf.Abs(a0.y) * h0 + Mathf.Abs(a1.y) * h1 + Mathf.Abs(a2.y) * h2,
                Mathf.Abs(a0.z) * h0 + Mathf.Abs(a1.z) * h1 + Mathf.Abs(a2.z) * h2);
            return new Bounds(c, e * 2f);
        }

        public Vector3 Closest(Vector3 p)
        {
            Vector3 d = p - c;
            return c + a0 * Mathf.Clamp(Vector3.Dot(d, a0), -h0, h0)
                     + a1 * Mathf.Clamp(Vector3.Dot(d, a1), -h1, h1)
                     + a2 * Mathf.Clamp(Vector3.Dot(d, a2), -h2, h2);
        }

        public bool Inside(Vector3 p)
        {
            Vector3 d = p - c;
            return Mathf.Abs(Vector3.Dot(d, a0)) <= h0 && Mathf.Abs(Vector3.Dot(d, a1)) <= h1 && Mathf.Abs(Vector3.Dot(d, a2)) <= h2;
        }

        public Vector3 Corner(int i)
        {
            return c + a0 * ((i & 1) != 0 ? h0 : -h0) + a1 * ((i & 2) != 0 ? h1 : -h1) + a2 * ((i & 4) != 0 ? h2 : -h2);
        }

        // Slab test of the box grown by r on every side; a start inside gives no hit.
        public bool Ray(Vector3 o, Vector3 dir, float maxDistance, float r, out float tHit, out Vector3 normal)
        {
            tHit = 0f;
            normal = Vector3.zero;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            Vector3 p = o - c;
            for (int i = 0; i < 3; i++)
            {
                Vector3 a = Ax(i);
                float h = H(i) + r;
                float e = Vector3.Dot(a, p);
                float f = Vector3.Dot(a, dir);
                if (Mathf.Abs(f) < 1e-9f)
                {
                    if (e < -h || e > h)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-h - e) / f;
                float t2 = (h - e) / f;
                Vector3 n1 = -a;
                if (t1 > t2)
                {
                    float s = t1;
                    t1 = t2;
                    t2 = s;
                    n1 = a;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    normal = n1;
                }
                if (t2 < tMax)
                {
                    tMax = t2;
                }
                if (tMin > tMax)
                {
                    return false;
                }
            }
            if (tMin < 0f || tMin > maxDistance)
            {
                return false;
            }
            tHit = tMin;
            return true;
        }
    }
}
