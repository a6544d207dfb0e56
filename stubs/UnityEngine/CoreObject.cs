// Stand-in for Unity's Object: the base of every engine object, with Unity's null semantics (a
// destroyed object compares == null), name, instance id, Instantiate (a deep copy of a GameObject
// hierarchy with its components), Destroy (at the end of the frame), DestroyImmediate and
// DontDestroyOnLoad. Also HideFlags.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Only two members here, while Unity's HideFlags also has HideInHierarchy, HideInInspector,
    /// DontSave and others.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int hostNextId;
        private static readonly List<Object> hostPending = new List<Object>();
        private static readonly List<KeyValuePair<Object, double>> hostTimed = new List<KeyValuePair<Object, double>>();

        internal readonly int hostId = ++hostNextId;
        internal bool hostDestroyed;
        internal bool hostKeep;
        private string hostName = "";

        public HideFlags hideFlags;

        public string name
        {
            get { return HostGetName(); }
            set { HostSetName(value); }
        }

        internal virtual string HostGetName()
        {
            return hostName;
        }

        internal virtual void HostSetName(string value)
        {
            hostName = value ?? "";
        }

        public int GetInstanceID()
        {
            return hostId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object))
            {
                return false;
            }
            return this == (Object)other;
        }

        public override int GetHashCode()
        {
            return hostId;
        }

        private static bool HostIsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.hostDestroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = HostIsNull(x);
            bool yn = HostIsNull(y);
            if (xn || yn)
            {
                return xn && yn;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !HostIsNull(exists);
        }

        // ---- destroying ----

        public static void Destroy(Object obj, float t = 0f)
        {
            if (HostIsNull(obj))
            {
                return;
            }
            if (t > 0f)
            {
                hostTimed.Add(new KeyValuePair<Object, double>(obj, Time.hostTime + t));
            }
            else if (!hostPending.Contains(obj))
            {
                hostPending.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            HostDestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (HostIsNull(target))
            {
                return;
            }
            GameObject go = target as GameObject ?? (target is Component c ? c.gameObject : null);
            if (go != null)
            {
                // For a child object, its root is marked to survive here, while Unity applies
                // DontDestroyOnLoad only to root objects and warns for any other.
                go.transform.root.gameObject.hostKeep = true;
            }
            else
            {
                target.hostKeep = true;
            }
        }

        // Called by the frame loop: destroys what Destroy queued and what is due of the timed ones.
        internal static void HostFlushDestroys()
        {
            for (int i = hostTimed.Count - 1; i >= 0; i--)
            {
                if (hostTimed[i].Value <= Time.hostTime + 1e-9)
                {
                    hostPending.Add(hostTimed[i].Key);
                    hostTimed.RemoveAt(i);
                }
            }
            while (hostPending.Count > 0)
            {
                Object o = hostPending[0];
                hostPending.RemoveAt(0);
                HostDestroyNow(o);
            }
        }

        internal static void HostDestroyNow(Object obj)
        {
            if (HostIsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.HostDestroyTree();
            }
            else if (obj is Transform)
            {
                // Unity refuses to destroy a Transform on its own; destroy its GameObject instead.
                return;
            }
            else if (obj is Component c)
            {
                c.HostRemove();
            }
            else
            {
                obj.hostDestroyed = true;
            }
        }

        // ---- instantiating ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return HostInstantiate(original, 0, null, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return HostInstantiate(original, 1, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return HostInstantiate(original, 1, parent, worldPositionStays, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return HostInstantiate(original, 2, null, false, position, rotation);
        }

        // how: 0 as the original stands, 1 under parent, 2 at position and rotation.
        private static T HostInstantiate<T>(T original, int how, Transform parent, bool worldPositionStays,
            Vector3 position, Quaternion rotation) where T : Object
        {
            if (HostIsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject srcGo = original as GameObject ?? (original is Component oc ? oc.gameObject : null);
            if (srcGo == null)
            {
                Object copy = (Object)HostNew(original.GetType());
                // An object outside any GameObject has every field copied here, private ones
                // included, while Unity copies only its serialized fields.
                HostCopyFields(original, copy, new Dictionary<Object, Object>(), true);
                copy.hostName = original.hostName + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>();
            var made = new List<KeyValuePair<Component, Component>>();
            GameObject clone = HostCloneTree(srcGo, map, made);
            foreach (KeyValuePair<Component, Component> pair in made)
            {
                HostCopyFields(pair.Key, pair.Value, map, false);
            }
            clone.name = srcGo.name + "(Clone)";

            Transform st = srcGo.transform;
            Transform ct = clone.transform;
            ct.localScale = st.localScale;
            if (how == 0)
            {
                ct.localPosition = st.position;
                ct.localRotation = st.rotation;
            }
            else if (how == 1)
            {
                if (worldPositionStays)
                {
                    ct.localPosition = st.position;
                    ct.localRotation = st.rotation;
                    ct.HostAttach(parent, true);
                }
                else
                {
                    ct.localPosition = st.localPosition;
                    ct.localRotation = st.localRotation;
                    ct.HostAttach(parent, false);
                }
            }
            else
            {
                ct.localPosition = position;
                ct.localRotation = rotation;
            }

            foreach (KeyValuePair<Component, Component> pair in made)
            {
                pair.Value.HostOnAdd();
            }
            clone.HostRefreshTree();
            if (original is Component)
            {
                return (T)map[original];
            }
            return (T)(Object)clone;
        }

        private static GameObject HostCloneTree(GameObject src, Dictionary<Object, Object> map,
            List<KeyValuePair<Component, Component>> made)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go.hostActiveSelf = src.activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            made.Add(new KeyValuePair<Component, Component>(src.transform, go.transform));
            foreach (Component sc in src.hostComponents)
            {
                if (sc is Transform || sc.hostDestroyed)
                {
                    continue;
                }
                var cc = (Component)HostNew(sc.GetType());
                go.HostAttachComponent(cc);
                map[sc] = cc;
                made.Add(new KeyValuePair<Component, Component>(sc, cc));
            }
            foreach (Transform child in src.transform.hostChildren)
            {
                GameObject cg = HostCloneTree(child.gameObject, map, made);
                cg.transform.hostParent = go.transform;
                go.transform.hostChildren.Add(cg.transform);
            }
            return go;
        }

        internal static object HostNew(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }

        // Copies the fields of src into dst. Script fields (those declared below MonoBehaviour) are
        // copied when public, as Unity serializes them; engine objects copy all their fields.
        // References to objects inside the cloned hierarchy are pointed at their clones.
        private static void HostCopyFields(Object src, Object dst, Dictionary<Object, Object> map, bool asset)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(MonoBehaviour))
                {
                    continue;
                }
                bool script = typeof(MonoBehaviour).IsAssignableFrom(t);
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (FieldInfo f in fields)
                {
                    if (t == typeof(Transform) && f.Name.StartsWith("host", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    if (t == typeof(Behaviour) && f.Name != "hostEnabled")
                    {
                        continue;
                    }
                    // Private fields marked [SerializeField] are skipped and public
                    // [NonSerialized] fields are copied here, while Unity clones by its
                    // serialization rules, which do the reverse for both.
                    if (script && !f.IsPublic)
                    {
                        continue;
                    }
                    f.SetValue(dst, HostRemap(f.GetValue(src), map));
                }
            }
        }

        private static object HostRemap(object v, Dictionary<Object, Object> map)
        {
            if (v == null || v is string)
            {
                return v;
            }
            if (v is Object o)
            {
                return map.TryGetValue(o, out Object r) ? r : o;
            }
            if (v is Array arr)
            {
                var copy = (Array)arr.Clone();
                if (!arr.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(HostRemap(copy.GetValue(i), map), i);
                    }
                }
                return copy;
            }
            Type vt = v.GetType();
            if (vt.IsGenericType)
            {
                Type g = vt.GetGenericTypeDefinition();
                if (g == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(vt);
                    foreach (object e in (IList)v)
                    {
                        list.Add(HostRemap(e, map));
                    }
                    return list;
                }
                // Unity does not serialize dictionaries or hash sets, so a Unity clone keeps what
                // its own constructor made. Here the entries are copied into a new dictionary,
                // with keys and values neither remapped nor cloned.
                if (g == typeof(Dictionary<,>))
                {
                    var dict = (IDictionary)Activator.CreateInstance(vt);
                    foreach (DictionaryEntry e in (IDictionary)v)
                    {
                        dict.Add(e.Key, e.Value);
                    }
                    return dict;
                }
                if (g == typeof(HashSet<>))
                {
                    Type seq = typeof(IEnumerable<>).MakeGenericType(vt.GetGenericArguments()[0]);
                    return vt.GetConstructor(new Type[] { seq }).Invoke(new object[] { v });
                }
            }
            // Other reference values, such as instances of a [Serializable] class, are shared by
            // the original and the clone here, while Unity's serialization gives the clone its own
            // copy.
            return v;
        }
    }
}
