// Stand-in for Unity's Transform: parent and children, local position, rotation and scale, the
// world values derived from them (world = parent world * local, with scale), point, direction and
// vector transforms both ways, the local-to-world matrices, Find by path, Rotate, and enumeration
// over the children. Also the Space enum.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform hostParent;
        internal readonly List<Transform> hostChildren = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform()
        {
        }

        // ---- hierarchy ----

        public Transform parent
        {
            get { return hostParent; }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.hostParent != null)
                {
                    t = t.hostParent;
                }
                return t;
            }
        }

        public int childCount
        {
            get { return hostChildren.Count; }
        }

        public Transform GetChild(int index)
        {
            return hostChildren[index];
        }

        public IEnumerator GetEnumerator()
        {
            return hostChildren.ToArray().GetEnumerator();
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.hostParent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        // A path of child names separated by '/', each looked up among the direct children.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.hostChildren)
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            HostAttach(parent, worldPositionStays);
            gameObject.HostRefreshTree();
        }

        internal void HostAttach(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, hostParent))
            {
                return;
            }
            if (parent != null && parent.IsChildOf(this))
            {
                return;
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            if (hostParent != null)
            {
                hostParent.hostChildren.Remove(this);
            }
            hostParent = parent;
            if (parent != null)
            {
                parent.hostChildren.Add(this);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        // ---- world values ----

        public Vector3 position
        {
            get { return hostParent != null ? hostParent.TransformPoint(localPosition) : localPosition; }
            set { localPosition = hostParent != null ? hostParent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return hostParent != null ? hostParent.rotation * localRotation : localRotation; }
            set { localRotation = hostParent != null ? Quaternion.Inverse(hostParent.rotation) * value : value; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        /// <summary>
        /// This multiplies the local scales axis by axis up the chain and ignores any rotation
        /// between levels, unlike Unity, which takes lossyScale from the world matrix. For example,
        /// a parent with scale (2,1,1) and a child turned 90° about z gives (2,1,1) here but
        /// (1,2,1) in Unity. SetParent with worldPositionStays rebuilds localScale from this value.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform t = hostParent; t != null; t = t.hostParent)
                {
                    s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
                }
                return s;
            }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            HostTurn(Quaternion.Euler(eulers), relativeTo);
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            HostTurn(Quaternion.AngleAxis(angle, axis), relativeTo);
        }

        private void HostTurn(Quaternion q, Space relativeTo)
        {
            if (relativeTo == Space.Self)
            {
                localRotation = localRotation * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        // ---- transforms ----

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + localRotation * Mul(localScale, position);
            return hostParent != null ? hostParent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = hostParent != null ? hostParent.InverseTransformPoint(position) : position;
            return Unscale(Quaternion.Inverse(localRotation) * (p - localPosition));
        }

        public Vector3 TransformDirection(Vector3 direction)
        {
            return rotation * direction;
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotation * Mul(localScale, vector);
            return hostParent != null ? hostParent.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = hostParent != null ? hostParent.InverseTransformVector(vector) : vector;
            return Unscale(Quaternion.Inverse(localRotation) * v);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                return Columns(TransformVector(Vector3.right), TransformVector(Vector3.up),
                    TransformVector(Vector3.forward), TransformPoint(Vector3.zero));
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                return Columns(InverseTransformVector(Vector3.right), InverseTransformVector(Vector3.up),
                    InverseTransformVector(Vector3.forward), InverseTransformPoint(Vector3.zero));
            }
        }

        private static Matrix4x4 Columns(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 c3)
        {
            return new Matrix4x4(new Vector4(c0.x, c0.y, c0.z, 0f), new Vector4(c1.x, c1.y, c1.z, 0f),
                new Vector4(c2.x, c2.y, c2.z, 0f), new Vector4(c3.x, c3.y, c3.z, 1f));
        }

        private static Vector3 Mul(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        private Vector3 Unscale(Vector3 v)
        {
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }

        private static float Div(float a, float b)
        {
            return b != 0f ? a / b : 0f;
        }
    }
}
