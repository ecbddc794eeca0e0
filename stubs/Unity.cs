// Stand-in for the Unity engine's core (UnityEngine): the object tree, behaviours with their
// coroutines, and a frame loop that the host steps on a simulated clock. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;

        public Object() { live.Add(this); }

        public virtual string name { get; set; } = "";

        public int GetInstanceID() { return id; }

        // A destroyed object compares equal to null, as in the engine.
        static bool Alive(Object? o) { return !(o is null) && !o.destroyed; }
        public static bool operator ==(Object? a, Object? b) { return Alive(a) ? ReferenceEquals(a, b) : !Alive(b); }
        public static bool operator !=(Object? a, Object? b) { return !(a == b); }
        public override bool Equals(object? other) { return other is Object o ? this == o : other == null && !Alive(this); }
        public override int GetHashCode() { return id; }

        public static void Destroy(Object obj) { if (Alive(obj)) Engine.doomed.Add(obj); }
        public static void DontDestroyOnLoad(Object target) { }   // there are no scene loads here
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        // Awake runs at once; Start waits for the next frame.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            Attach(c);
            if (c is MonoBehaviour b)
            {
                Engine.unstarted.Add(b);
                // Only Awake and, on the next frame, Start are ever called: OnEnable, Update and
                // Unity's other messages never run here.
                b.Call("Awake");
            }
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform? t = transform; t != null; t = t.parent)
                foreach (T c in t.gameObject.components.OfType<T>()) return c;
            return default!;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            // No object is ever inactive here, so includeInactive changes nothing.
            return transform.Tree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        Transform? parentTransform;

        public Vector3 localScale = Vector3.one;
        public Transform? parent { get { return parentTransform; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform? parent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored, as transforms hold no positions here.
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        // This transform, then every descendant depth first.
        internal IEnumerable<Transform> Tree()
        {
            return new[] { this }.Concat(children.ToList().SelectMany(c => c.Tree()));
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta, offsetMin, offsetMax;
    }

    public class MonoBehaviour : Component
    {
        // Runs to the first yield at once, then one step a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.routines.Add(c);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { routine.Done = true; }

        internal void Call(string method)
        {
            try
            {
                GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null)?.Invoke(this, null);
            }
            catch (TargetInvocationException e) { Engine.Report(e.InnerException); }
        }
    }

    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float resumeAt;
        Coroutine? awaited;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        public bool Done { get; internal set; }

        internal void Step()
        {
            if (owner == null) Done = true;
            if (Done || Time.realtimeSinceStartup < resumeAt || awaited != null && !awaited.Done) return;
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    // A nested routine runs inside this one; a wait or a frame ends this step.
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    if (top.Current is WaitForSecondsRealtime wait) resumeAt = Time.realtimeSinceStartup + wait.waitTime;
                    awaited = top.Current as Coroutine;
                    return;
                }
            }
            catch (Exception e) { Engine.Report(e); }
            Done = true;
        }
    }

    public class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public float waitTime;
    }

    public static class Time
    {
        internal static double now;
        /// <summary>
        /// Both clocks read the one simulated value, which moves only in Engine.Step, 0.02 a frame,
        /// with no time scale and no wall clock as in Unity; 50 steps make one second.
        /// </summary>
        public static float time { get { return (float)now; } }
        public static float realtimeSinceStartup { get { return (float)now; } }
    }

    /// <summary>
    /// The player loop, which the host steps: each frame moves the clock, starts new behaviours,
    /// steps every coroutine once and then destroys what was destroyed during the frame.
    /// </summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.02f;
        internal static readonly List<MonoBehaviour> unstarted = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static readonly List<Object> doomed = new List<Object>();
        static MonoBehaviour? host;

        public static void Step()
        {
            Time.now += FrameSeconds;
            foreach (MonoBehaviour b in unstarted.ToList())
            {
                unstarted.Remove(b);
                if (b != null) b.Call("Start");
            }
            foreach (Coroutine c in routines.ToList()) c.Step();
            routines.RemoveAll(c => c.Done);
            foreach (Object o in doomed.ToList()) Kill(o);
            doomed.Clear();
        }

        // Runs a routine of the host's own, such as a hook trigger, on the frame loop.
        public static Coroutine Start(IEnumerator routine)
        {
            if (host == null) host = new GameObject("Host").AddComponent<MonoBehaviour>();
            return host.StartCoroutine(routine);
        }

        static void Kill(Object o)
        {
            if (o is GameObject g)
            {
                g.transform.SetParent(null);
                foreach (Transform t in g.transform.Tree())
                {
                    Drop(t.gameObject.components.Concat(new Object[] { t.gameObject }));
                }
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                Drop(new Object[] { c });
            }
        }

        static void Drop(IEnumerable<Object> objects)
        {
            foreach (Object o in objects.ToList())
            {
                o.destroyed = true;
                Object.live.Remove(o);
            }
        }

        internal static void Report(Exception e) { Console.WriteLine("[Unity] " + e); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }
    }
}
