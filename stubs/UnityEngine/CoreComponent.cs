// Stand-in for Unity's Component, Behaviour and MonoBehaviour: the link to the GameObject and its
// Transform, component lookups, the enabled flag with OnEnable/OnDisable, script messages (Awake,
// Start, Update ... called by reflection on the script's own methods, as Unity does) and coroutines.
// Also YieldInstruction, Coroutine, WaitForSeconds and DefaultExecutionOrderAttribute.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Components reach their GameObject through a back link, while MonoBehaviours are kept in one
    /// list sorted by [DefaultExecutionOrder] and then by creation, are sent their messages by name
    /// through reflection, and have their coroutines stepped from one shared list after Update each
    /// frame.
    /// </summary>
    public class Component : Object
    {
        internal GameObject hostGameObject;

        public GameObject gameObject
        {
            get { return hostGameObject; }
        }

        public Transform transform
        {
            get { return hostGameObject != null ? hostGameObject.transform : null; }
        }

        public string tag
        {
            get { return hostGameObject.tag; }
            set { hostGameObject.tag = value; }
        }

        internal override string HostGetName()
        {
            return hostGameObject != null ? hostGameObject.name : base.HostGetName();
        }

        internal override void HostSetName(string value)
        {
            if (hostGameObject != null)
            {
                hostGameObject.name = value;
            }
            else
            {
                base.HostSetName(value);
            }
        }

        public T GetComponent<T>()
        {
            return hostGameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return hostGameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return hostGameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return hostGameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return hostGameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return hostGameObject.GetComponentInParent<T>();
        }

        // Hooks for the other engine stand-ins (colliders, cameras ...): called once the component
        // sits on its GameObject, and when it is destroyed.
        internal virtual void HostOnAdd()
        {
        }

        internal virtual void HostOnRemove()
        {
        }

        // Every live component of type T, in creation order of their GameObjects.
        internal static List<T> HostAll<T>() where T : Component
        {
            var list = new List<T>();
            foreach (GameObject go in GameObject.hostAll)
            {
                foreach (Component c in go.hostComponents)
                {
                    if (!c.hostDestroyed && c is T t)
                    {
                        list.Add(t);
                    }
                }
            }
            return list;
        }

        internal void HostRemove()
        {
            if (hostDestroyed)
            {
                return;
            }
            if (this is Behaviour b)
            {
                b.HostSwitchOff();
            }
            if (this is MonoBehaviour mb && mb.hostAwoken)
            {
                mb.HostCall("OnDestroy");
            }
            HostOnRemove();
            hostDestroyed = true;
            if (this is MonoBehaviour dead)
            {
                MonoBehaviour.hostAll.Remove(dead);
            }
            if (hostGameObject != null)
            {
                hostGameObject.hostComponents.Remove(this);
            }
        }
    }

    public class Behaviour : Component
    {
        internal bool hostEnabled = true;
        internal bool hostOn;

        public bool enabled
        {
            get { return hostEnabled; }
            set
            {
                if (hostEnabled == value)
                {
                    return;
                }
                hostEnabled = value;
                HostRefresh();
            }
        }

        // Awake once the object is first active; OnEnable/OnDisable as "active and enabled" changes.
        internal void HostRefresh()
        {
            if (hostDestroyed || hostGameObject == null)
            {
                return;
            }
            bool active = hostGameObject.activeInHierarchy;
            if (active && this is MonoBehaviour mb && !mb.hostAwoken)
            {
                mb.hostAwoken = true;
                mb.HostCall("Awake");
                if (hostDestroyed || hostGameObject.hostDestroyed)
                {
                    return;
                }
                active = hostGameObject.activeInHierarchy;
            }
            bool on = active && hostEnabled;
            if (on && !hostOn)
            {
                hostOn = true;
                if (this is MonoBehaviour m)
                {
                    m.HostCall("OnEnable");
                }
            }
            else if (!on && hostOn)
            {
                HostSwitchOff();
            }
        }

        internal void HostSwitchOff()
        {
            if (!hostOn)
            {
                return;
            }
            hostOn = false;
            if (this is MonoBehaviour m)
            {
                m.HostCall("OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static int hostNextSeq;
        private static readonly Dictionary<Type, int> hostOrders = new Dictionary<Type, int>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> hostMethods =
            new Dictionary<(Type, string, Type), MethodInfo>();

        // Live scripts sorted by [DefaultExecutionOrder], then creation order.
        internal static readonly List<MonoBehaviour> hostAll = new List<MonoBehaviour>();

        internal int hostSeq;
        internal int hostOrder;
        internal bool hostAwoken;
        internal bool hostStarted;

        internal static void HostRegister(MonoBehaviour mb)
        {
            mb.hostSeq = ++hostNextSeq;
            mb.hostOrder = HostOrderOf(mb.GetType());
            int i = hostAll.Count;
            while (i > 0 && hostAll[i - 1].hostOrder > mb.hostOrder)
            {
                i--;
            }
            hostAll.Insert(i, mb);
        }

        private static int HostOrderOf(Type t)
        {
            if (!hostOrders.TryGetValue(t, out int order))
            {
                var a = (DefaultExecutionOrderAttribute)Attribute.GetCustomAttribute(t,
                    typeof(DefaultExecutionOrderAttribute), true);
                order = a != null ? a.order : 0;
                hostOrders[t] = order;
            }
            return order;
        }

        // The script's own method of that name (private ones included, the most derived first).
        private static MethodInfo HostFind(Type type, string message, Type argType)
        {
            var key = (type, message, argType);
            if (hostMethods.TryGetValue(key, out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != message)
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 0 || (argType != null && ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(argType)))
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null)
                {
                    break;
                }
            }
            hostMethods[key] = found;
            return found;
        }

        internal void HostCall(string message)
        {
            HostCallWith(message, null);
        }

        internal void HostCallWith(string message, object arg)
        {
            MethodInfo m = HostFind(GetType(), message, arg != null ? arg.GetType() : null);
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(this, m.GetParameters().Length == 0 ? null : new object[] { arg });
                // Any message method that returns an IEnumerator is started as a coroutine here,
                // unlike Unity, which allows this for Start and some other messages but reports a
                // script error for Awake, Update and similar ones.
                if (result is IEnumerator routine && !hostDestroyed)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                HostLoop.HostReport(e.InnerException ?? e);
            }
        }

        // ---- coroutines ----

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // On an inactive GameObject this returns null silently, unlike Unity, which also logs
            // an error saying the coroutine couldn't be started.
            if (routine == null || hostDestroyed || !gameObject.activeInHierarchy)
            {
                return null;
            }
            var co = new Coroutine(this, routine);
            co.HostStep();
            if (!co.hostDone)
            {
                Coroutine.hostRunning.Add(co);
            }
            return co;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float hostSeconds;

        public WaitForSeconds(float seconds)
        {
            hostSeconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> hostRunning = new List<Coroutine>();

        private readonly MonoBehaviour hostOwner;
        private readonly Stack<IEnumerator> hostStack = new Stack<IEnumerator>();
        private double hostResumeAt;
        private int hostYieldFrame;
        private Coroutine hostAwaited;
        internal bool hostDone;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            hostOwner = owner;
            hostStack.Push(routine);
        }

        // Runs the routine up to its next yield; nested routines run in place.
        internal void HostStep()
        {
            while (hostStack.Count > 0)
            {
                IEnumerator top = hostStack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    HostLoop.HostReport(e);
                    hostDone = true;
                    return;
                }
                if (!more)
                {
                    hostStack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator sub)
                {
                    hostStack.Push(sub);
                    continue;
                }
                hostYieldFrame = Time.frameCount;
                hostResumeAt = y is WaitForSeconds w ? Time.hostTime + w.hostSeconds : 0.0;
                hostAwaited = y as Coroutine;
                return;
            }
            hostDone = true;
        }

        // Called once a frame by the loop, after Update; a routine resumes in a later frame than
        // the one it yielded in.
        internal static void HostRunAll()
        {
            foreach (Coroutine co in hostRunning.ToArray())
            {
                if (co.hostDone)
                {
                    continue;
                }
                if (co.hostOwner.hostDestroyed || !co.hostOwner.gameObject.activeInHierarchy)
                {
                    co.hostDone = true;
                    continue;
                }
                if (co.hostYieldFrame >= Time.frameCount || co.hostResumeAt > Time.hostTime + 1e-9 ||
                    (co.hostAwaited != null && !co.hostAwaited.hostDone))
                {
                    continue;
                }
                co.HostStep();
            }
            hostRunning.RemoveAll(c => c.hostDone);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; private set; }
    }
}
