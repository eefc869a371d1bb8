// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): a plain
// replacement with only the members that ShardVariants, its example and its tests use. Nothing is
// rendered; EngineLoop.Step plays the part of one frame of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static int _nextId;
        internal static readonly List<Object> Live = new List<Object>();
        private int _id = ++_nextId;
        private string _name = "";
        private bool _destroyed;

        public Object() { Live.Add(this); }

        // A component shares the name of its GameObject.
        public string name { get => Named()._name; set => Named()._name = value; }
        internal virtual Object Named() => this;
        public int GetInstanceID() => _id;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Unlike Unity, only the root's components are copied, shallowly by MemberwiseClone,
            // child objects are not copied, no Awake is sent to the clones, and the original must
            // be a Component or the cast throws.
            var source = ((Component)(Object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            foreach (var c in source.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)c.MemberwiseClone();
                clone._id = ++_nextId;
                Live.Add(clone);
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            return (T)(Object)copy.components.First(c => c.GetType() == original.GetType());
        }

        /// <summary>
        /// Destruction takes effect at once here, and the object equals null straight away; Unity
        /// defers destroying the object until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            else if (obj is Component component) component.gameObject.components.Remove(component);
            obj._destroyed = true;
            Live.Remove(obj);
        }

        // Only live objects exist in this stand-in, so both FindObjectsInactive values find the same.
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().ToArray();

        // Unity-style null: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a is not null && !a._destroyed, bLive = b is not null && !b._destroyed;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public Scene scene { get; }

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
        }

        // Unity calls Awake as soon as the component is added.
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            EngineLoop.Message(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override Object Named() => gameObject;
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
    }

    // Positions are world positions; rotation and scale are not modelled.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Transform parent { get; private set; }

        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 position) => this.position + position;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, which sends Awake and OnEnable to a new ScriptableObject, this stub sends
        /// no message.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// Math.Clamp throws when min is greater than max, whereas Unity's Mathf.Clamp returns a
        /// value without throwing.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Abs(float f) => Math.Abs(f);

        // Shortest signed difference from current to target, in -180..180.
        public static float DeltaAngle(float current, float target)
        {
            float d = (target - current) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    // A running coroutine: a stack of enumerators, since a yielded IEnumerator runs nested to its end.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private float _until = float.NegativeInfinity;
        private bool _realtime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _stack.Push(routine); }

        // Runs to the next yield once the current wait is over; false once the routine has ended.
        internal bool Resume()
        {
            if ((_realtime ? Time.realtimeSinceStartup : Time.time) < _until) return true;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                _realtime = top.Current is WaitForSecondsRealtime;
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds w: _until = Time.time + w.seconds; break;
                    case WaitForSecondsRealtime w: _until = Time.realtimeSinceStartup + w.seconds; break;
                    // A yielded Coroutine from StartCoroutine also lands here and resumes on the
                    // next frame, whereas Unity waits until that coroutine has finished.
                    default: _until = float.NegativeInfinity; break;   // null: the next frame
                }
                return true;
            }
            return false;
        }
    }

    // Stand-in only: the engine's frame loop, stepped by the host.
    public static class EngineLoop
    {
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        // Behaviours whose Start has run; a clone is a new object and gets its own Start.
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();

        // Calls the engine message (Awake, Start, Update) if the behaviour's class declares it.
        internal static void Message(Component target, string name)
            => target.GetType().GetMethod(name, Object.Members)?.Invoke(target, null);

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            if (c.Resume()) Routines.Add(c);
            return c;
        }

        // One frame: advance the clocks, call Start once and then Update on live behaviours, then resume coroutines.
        public static void Step(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.time += deltaTime * Time.timeScale;
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b == null) continue;
                if (Started.Add(b)) Message(b, "Start");
                Message(b, "Update");
            }
            foreach (var c in Routines.ToArray())
                if (c.owner == null || !c.Resume()) Routines.Remove(c);
        }

        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        private readonly int _handle;
        internal Scene(int handle, string name) { _handle = handle; this.name = name; }
        public string name { get; }
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => _handle;
    }

    // Loading a scene makes it the active one and raises sceneLoaded; objects are not unloaded.
    public static class SceneManager
    {
        private static int _handles;
        private static Scene _active = new Scene(0, "");
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            // The load completes inside this call and sceneLoaded fires before it returns, whereas
            // Unity completes a LoadScene in the next frame.
            _active = new Scene(++_handles, sceneName);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
