// Stand-in for Unity's GameObject: name, layer, tag, active flags, its Transform and components
// (AddComponent runs Awake and OnEnable as Unity does), component lookups on itself, its children
// and its parents, and HostSend, which the other stand-ins use to deliver a message such as
// OnCollisionEnter to every script on the object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal static readonly List<GameObject> hostAll = new List<GameObject>();

        internal readonly List<Component> hostComponents = new List<Component>();
        internal bool hostActiveSelf = true;
        private readonly Transform hostTransform;

        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer;
        /// <summary>
        /// Any string is accepted here, while Unity throws a UnityException when a tag that is not
        /// defined in the Tag Manager is set.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            hostTransform = new Transform();
            HostAttachComponent(hostTransform);
            hostAll.Add(this);
        }

        public Transform transform
        {
            get { return hostTransform; }
        }

        public bool activeSelf
        {
            get { return hostActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = hostTransform; t != null; t = t.hostParent)
                {
                    if (!t.gameObject.hostActiveSelf)
                    {
                        return false;
                    }
                }
                return !hostDestroyed;
            }
        }

        public void SetActive(bool value)
        {
            // A destroyed object returns quietly here, while in Unity a call on a destroyed
            // GameObject throws MissingReferenceException.
            if (hostDestroyed || hostActiveSelf == value)
            {
                return;
            }
            hostActiveSelf = value;
            HostRefreshTree();
        }

        // The first active object of that name; a name with '/' is a path from a root object.
        public static GameObject Find(string name)
        {
            bool path = name.IndexOf('/') >= 0;
            string[] parts = name.TrimStart('/').Split(new[] { '/' }, 2);
            foreach (GameObject go in hostAll)
            {
                if (go.hostDestroyed || !go.activeInHierarchy || go.name != parts[0])
                {
                    continue;
                }
                if (!path)
                {
                    return go;
                }
                if (go.hostTransform.hostParent != null)
                {
                    continue;
                }
                Transform t = parts.Length > 1 ? go.hostTransform.Find(parts[1]) : go.hostTransform;
                if (t != null && t.gameObject.activeInHierarchy)
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // Returns null for a destroyed object, where Unity throws MissingReferenceException.
            if (hostDestroyed)
            {
                return null;
            }
            var c = (Component)HostNew(componentType);
            HostAttachComponent(c);
            c.HostOnAdd();
            if (c is Behaviour b)
            {
                b.HostRefresh();
            }
            return c;
        }

        internal void HostAttachComponent(Component c)
        {
            c.hostGameObject = this;
            hostComponents.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.HostRegister(mb);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in hostComponents)
            {
                if (!c.hostDestroyed && c is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in hostComponents)
            {
                if (!c.hostDestroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            HostCollect(list, false, false);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            HostCollect(list, true, includeInactive);
            return list.Count > 0 ? list[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            HostCollect(list, true, includeInactive);
            return list.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = hostTransform; t != null; t = t.hostParent)
            {
                GameObject go = t.gameObject;
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                T found = go.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        private void HostCollect<T>(List<T> list, bool children, bool includeInactive)
        {
            if (hostDestroyed || (children && !includeInactive && !activeInHierarchy))
            {
                return;
            }
            foreach (Component c in hostComponents)
            {
                if (!c.hostDestroyed && c is T found)
                {
                    list.Add(found);
                }
            }
            if (!children)
            {
                return;
            }
            foreach (Transform child in hostTransform.hostChildren)
            {
                child.gameObject.HostCollect(list, true, includeInactive);
            }
        }

        // Delivers a message (OnCollisionEnter, OnTriggerEnter ...) to every script on this object:
        // each method of that name taking no argument, or one argument that arg fits, is called.
        public void HostSend(string message, object arg)
        {
            if (hostDestroyed)
            {
                return;
            }
            foreach (Component c in hostComponents.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.hostDestroyed && mb.hostAwoken)
                {
                    mb.HostCallWith(message, arg);
                }
            }
        }

        // ---- lifecycle ----

        // Brings every behaviour in this object and below in line with its active and enabled flags.
        internal void HostRefreshTree()
        {
            foreach (Component c in hostComponents.ToArray())
            {
                if (c is Behaviour b)
                {
                    b.HostRefresh();
                }
            }
            foreach (Transform child in hostTransform.hostChildren.ToArray())
            {
                child.gameObject.HostRefreshTree();
            }
        }

        internal void HostDestroyTree()
        {
            if (hostDestroyed)
            {
                return;
            }
            foreach (Transform child in hostTransform.hostChildren.ToArray())
            {
                child.gameObject.HostDestroyTree();
            }
            for (int i = hostComponents.Count - 1; i >= 0; i--)
            {
                if (i < hostComponents.Count && !(hostComponents[i] is Transform))
                {
                    hostComponents[i].HostRemove();
                }
            }
            if (hostTransform.hostParent != null)
            {
                hostTransform.hostParent.hostChildren.Remove(hostTransform);
                hostTransform.hostParent = null;
            }
            hostTransform.hostDestroyed = true;
            hostDestroyed = true;
            hostAll.Remove(this);
        }
    }
}
