/*
 * Stand-in for the game engine (UnityEngine), with only the members that the plug-in and the host
 * call. Game objects hold components, and AddComponent runs a behaviour's Awake. Engine.Frame is one
 * frame: it steps the running coroutines, then calls Update and OnGUI on every behaviour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public virtual string name { get; set; }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type) {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) {
                Engine.behaviours.Add(behaviour);
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>() where T : class {
            return GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;

        public Transform parent {
            get => parentTransform;
            set {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public void Translate(Vector3 translation) {
            position = new Vector3(position.x + translation.x, position.y + translation.y, position.z + translation.z);
        }
    }

    public class MonoBehaviour : Component {
        public Coroutine StartCoroutine(IEnumerator routine) {
            Coroutine coroutine = new Coroutine(routine);
            // As in the engine, the routine runs at once up to its first yield.
            if (coroutine.Step(0))
                Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class Coroutine {
        private readonly IEnumerator routine;
        private float wait;

        internal Coroutine(IEnumerator routine) {
            this.routine = routine;
        }

        /// <summary>
        /// Resumes the routine unless it still waits out a WaitForSeconds; false once it has ended.
        /// null and WaitForEndOfFrame wait one frame.
        /// </summary>
        internal bool Step(float deltaTime) {
            wait -= deltaTime;
            if (wait > 0)
                return true;
            if (!routine.MoveNext())
                return false;
            wait = routine.Current is WaitForSeconds seconds ? seconds.seconds : 0;
            return true;
        }
    }

    public class WaitForEndOfFrame {
    }

    public class WaitForSeconds {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// The frame loop. An exception in a behaviour or a coroutine is logged, and the frame goes on,
    /// as in the engine; a coroutine that throws is ended.
    /// </summary>
    public static class Engine {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Frame(float deltaTime) {
            Time.deltaTime = deltaTime;
            foreach (Coroutine coroutine in coroutines.ToArray()) {
                if (!Catch(() => coroutine.Step(deltaTime)))
                    coroutines.Remove(coroutine);
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                Call(behaviour, "Update");
            GUILayout.lines.Clear();
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
                Call(behaviour, "OnGUI");
            GUILayout.EndHorizontal();
            GUILayout.LastFrame = GUILayout.lines.ToArray();
        }

        internal static void Call(MonoBehaviour behaviour, string method) {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
                Catch(() => { info.Invoke(behaviour, null); return true; });
        }

        /// <summary>
        /// Runs the action and logs what it throws; false when it threw.
        /// </summary>
        internal static bool Catch(Func<bool> action) {
            try {
                return action();
            } catch (Exception e) {
                Console.WriteLine("[Error  : Unity Log] " + (e is TargetInvocationException ? e.InnerException : e));
                return false;
            }
        }
    }

    public static class Time {
        public static float deltaTime;
    }

    public static class Random {
        private static readonly System.Random random = new System.Random();

        public static int Range(int min, int max) {
            return random.Next(min, max);
        }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z = 0) {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1, 1, 1);
    }

    public struct Color {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1, 0, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color black => new Color(0, 0, 0, 1);
        public static Color white => new Color(1, 1, 1, 1);

        public override string ToString() {
            return string.Format("RGBA({0}, {1}, {2}, {3})", r, g, b, a);
        }
    }

    public static class Network {
        public static bool isServer;
    }

    public enum RPCMode { All }

    public struct NetworkPlayer {
    }

    /// <summary>
    /// An RPC runs the method of that name on the components of this object, as the engine runs it
    /// locally.
    /// </summary>
    public class NetworkView : Component {
        public void RPC(string name, RPCMode mode, params object[] args) {
            Run(name, args);
        }

        public void RPC(string name, NetworkPlayer target, params object[] args) {
            Run(name, args);
        }

        private void Run(string name, object[] args) {
            foreach (Component component in gameObject.components.ToArray())
                component.GetType().GetMethod(name)?.Invoke(component, args);
        }
    }

    /// <summary>
    /// Immediate-mode GUI drawn as text: each frame's calls become lines (a horizontal group is one
    /// line, a button shows as [caption]). Button returns true once, after Click names its caption.
    /// </summary>
    public static class GUILayout {
        internal static readonly List<string> lines = new List<string>();
        private static string row;
        private static string clicked;
        public static string[] LastFrame = new string[0];

        public static void Click(string caption) {
            clicked = caption;
        }

        public static void Space(float pixels) {
            Add("");
        }

        public static void Label(string text) {
            Add(text);
        }

        public static bool Button(string text) {
            Add("[" + text + "]");
            if (text != clicked)
                return false;
            clicked = null;
            return true;
        }

        public static void BeginVertical(string style) {
        }

        public static void EndVertical() {
        }

        public static void BeginHorizontal() {
            EndHorizontal();
            row = "";
        }

        public static void EndHorizontal() {
            if (row != null)
                lines.Add(row);
            row = null;
        }

        private static void Add(string text) {
            if (row == null)
                lines.Add(text);
            else
                row += (row.Length > 0 ? " " : "") + text;
        }
    }
}
