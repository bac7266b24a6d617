// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, TMPro's text): a plain object model, a frame
// loop that the host drives (PlayerLoop.RunFrame), coroutines, Input and SystemInfo. Not the engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public float fontSizeMin, fontSizeMax;
    }
}

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public enum KeyCode { None, A, LeftControl }

    public class Object
    {
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        /// <summary>
        /// Unlike Unity, which by default skips inactive objects, this stub also returns components
        /// of inactive GameObjects, in the order they were created.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Live.ToList().SelectMany(go => go.Components.OfType<T>()).ToArray();

        public static void Destroy(Object obj)
        {
            // Unlike Unity, destroying a component here destroys its whole GameObject, and at once
            // rather than at the end of the frame; a destroyed object also does not compare equal
            // to null, as this stub has no == overload.
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go == null) return;
            go.destroyed = true;
            GameObject.Live.Remove(go);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        internal bool destroyed;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
            Live.Add(this);
        }

        /// <summary>
        /// Only sets the flag; unlike Unity, no OnEnable or OnDisable runs.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs even on an inactive GameObject, unlike Unity; Start is never called by
            // this stub.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.Live.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();
        public Vector3 position;

        public Transform parent
        {
            get => _parent;
            set { _parent?._children.Remove(this); _parent = value; value?._children.Add(this); }
        }

        /// <summary>
        /// Matches a direct child's exact name only; unlike Unity's Transform.Find, a path with '/'
        /// is not followed.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
    }

    public class TextMesh : Component
    {
        public string text = "";
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal float ResumeAt;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<Type, MethodInfo> UpdateMethods = new();

        /// <summary>Runs the routine up to its first yield now, and on from there in later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void Step(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext())
            {
                Coroutines.Remove(coroutine);
                return;
            }
            // Any yield other than WaitForSeconds, a yielded Coroutine included, resumes on the
            // next frame; Unity instead waits for a yielded Coroutine to finish.
            coroutine.ResumeAt = Time.time + (coroutine.Routine.Current is WaitForSeconds wait ? wait.Seconds : 0f);
        }

        internal void CallUpdate()
        {
            var type = GetType();
            if (!UpdateMethods.TryGetValue(type, out var update))
            {
                update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                UpdateMethods[type] = update;
            }
            update?.Invoke(this, null);
        }
    }

    /// <summary>
    /// The engine's player loop (a stand-in only member): one call runs one frame, that is the
    /// Update of live behaviours, due coroutines and the work queued for the main thread.
    /// </summary>
    public static class PlayerLoop
    {
        /// <summary>The thread that runs the frames.</summary>
        public static int MainThreadId { get; private set; }
        internal static readonly ConcurrentQueue<Action> MainThreadWork = new();

        public static void RunFrame()
        {
            MainThreadId = Environment.CurrentManagedThreadId;
            Time.NextFrame();
            Input.NextFrame();
            while (MainThreadWork.TryDequeue(out var work)) work();
            foreach (var behaviour in MonoBehaviour.Live.ToList())
            {
                if (behaviour.gameObject.destroyed) MonoBehaviour.Live.Remove(behaviour);
                else if (behaviour.enabled && behaviour.gameObject.activeSelf) behaviour.CallUpdate();
            }
            foreach (var coroutine in MonoBehaviour.Coroutines.ToList())
            {
                if (coroutine.Owner.gameObject.destroyed) MonoBehaviour.Coroutines.Remove(coroutine);
                else if (coroutine.ResumeAt <= Time.time) MonoBehaviour.Step(coroutine);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void NextFrame()
        {
            var now = (float)Clock.Elapsed.TotalSeconds;
            deltaTime = now - time;
            time = now;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();
        private static HashSet<KeyCode> _pressed = new();
        private static HashSet<KeyCode> _down = new();

        /// <summary>Stand-in only: a key goes down or up; GetKeyDown sees it in the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) _pressed.Add(key);
            if (!down) Held.Remove(key);
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        internal static void NextFrame()
        {
            _down = _pressed;
            _pressed = new HashSet<KeyCode>();
        }
    }

    public static class SystemInfo
    {
        /// <summary>Null on a dedicated server; the host sets it.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => System.Console.WriteLine("Warning: " + message);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1 };
    }
}
