// Stand-in for the Unity engine (UnityEngine), which can't be had here. It carries only the members
// the plug-in calls, plus the host's side of Unity's loop: Loop.Step runs one frame, Input.Press
// holds a key down for the next frame, and GUI records what immediate-mode calls show and takes
// the host's clicks and typing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        public string name { get; set; }
        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        /// <summary>Every live behaviour of the type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object { return Loop.behaviours.OfType<T>().Where(b => b != null).ToArray(); }
        /// <summary>Marks the object destroyed and sends OnDestroy, as Unity does at the end of the frame.</summary>
        public static void Destroy(Object obj) {
            if (obj == null) return;
            if (obj is GameObject go) { foreach (var c in go.components.ToArray()) Destroy(c); go.destroyed = true; return; }
            // Unlike Unity, which destroys objects at the end of the current frame, this stub
            // marks the object destroyed and sends OnDestroy at once, so it compares equal to null
            // straight after the call; OnDestroy is sent here even to a component that never woke,
            // where Unity sends it only to objects that were once active.
            obj.destroyed = true;
            if (obj is MonoBehaviour b) { Loop.behaviours.Remove(b); Loop.Send(b, "OnDestroy"); }
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public GameObject(string name = "GameObject") { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>Components added to an inactive object wake when it is activated, as in Unity.</summary>
        public void SetActive(bool value) {
            if (active == value) return;
            // Unlike Unity, this stub sends no OnEnable or OnDisable, and deactivating leaves
            // behaviours in the loop, so they keep getting Update and OnGUI, where Unity stops
            // them.
            active = value;
            if (active) foreach (var c in components.ToArray()) Wake(c);
        }
        public T AddComponent<T>() where T : Component {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            // In Unity a component's name always reads the GameObject's name; this stub copies it
            // once here, so renaming the object later doesn't reach components already added.
            c.gameObject = this; c.name = name; components.Add(c);
            if (active) Wake(c);
            return c;
        }
        static void Wake(Component c) {
            if (c.awake) return;
            c.awake = true;
            if (c is MonoBehaviour b) Loop.behaviours.Add(b);
            Loop.Send(c, "Awake");
        }
        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }
        /// <summary>Objects here have no children, so this looks at the object itself.</summary>
        public T GetComponentInChildren<T>() { return GetComponent<T>(); }
    }

    public class Component : Object {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    /// <summary>Every object here is a root: no parent, first among its siblings.</summary>
    public class Transform : Component {
        public Vector3 position { get; set; }
        public Transform parent => null;
        public int GetSiblingIndex() { return 0; }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { internal bool started; }

    /// <summary>The host's side of Unity's player loop.</summary>
    public static class Loop {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static void Send(object target, string message) {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // Only ExitGUIException is swallowed; any other exception in a message escapes
                // Step wrapped in TargetInvocationException and ends the frame, unlike Unity,
                // which logs it and goes on to the next behaviour.
                if (m != null) { try { m.Invoke(target, null); } catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { } return; }
            }
        }
        /// <summary>One frame: clocks advance by seconds, then Start (once), Update and OnGUI on every live behaviour.</summary>
        public static void Step(float seconds) {
            Time.realtimeSinceStartup += seconds; Time.deltaTime = seconds; Time.frameCount++;
            foreach (var b in behaviours.ToArray()) if (b == null) continue; else if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in behaviours.ToArray()) if (b != null) Send(b, "Update");
            GUI.shown.Clear();
            // Unity calls OnGUI several times a frame, once per layout, repaint and input event;
            // this stub calls it once per behaviour per frame.
            foreach (var b in behaviours.ToArray()) if (b != null) Send(b, "OnGUI");
            GUI.clicked = null; GUI.typed = null;
            Input.pressed.Clear();
        }
        /// <summary>Host: forgets every object, as loading a new scene does.</summary>
        public static void Clear() { behaviours.Clear(); Input.pressed.Clear(); GUI.clicked = GUI.typed = null; }
        /// <summary>Runs frames of the given length until the seconds have passed.</summary>
        public static void Run(float seconds, float frame = 0.25f) { for (float t = 0; t < seconds; t += frame) Step(frame); }
    }

    public static class Time {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, Escape, F8, Return }
    public static class Input {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>Host: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) { pressed.Add(key); }
        public static bool GetKeyDown(KeyCode key) { return pressed.Contains(key); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor {
        /// <summary>
        /// In Unity the cursor starts unlocked and visible; this stub starts it locked and hidden.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }
    public static class Application {
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
    }
    public static class Screen {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
    public static class Mathf {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 zero => new Vector2(0, 0);
    }
    public struct Rect {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }
    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
        public static Color white => new Color(1, 1, 1);
    }
    public enum FontStyle { Normal, Bold }
    /// <summary>Nothing is drawn here, so a texture keeps no pixels.</summary>
    public class Texture2D : Object {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }
    public class Sprite : Object { }
    public class RectOffset {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public class GUIStyleState {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }
    public class GUIStyle {
        public GUIStyle() { }
        /// <summary>
        /// Unity's copy constructor copies every property, the state colours and backgrounds
        /// included; this stub copies only these five and leaves every state fresh.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; richText = other.richText; wordWrap = other.wordWrap; padding = other.padding; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState onHover { get; } = new GUIStyleState();
        public GUIStyleState onActive { get; } = new GUIStyleState();
        public GUIStyleState onFocused { get; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; }
    }
    public class GUISkin {
        public GUIStyle window { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle();
    }
    public class GUIContent { public static GUIContent none { get; } = new GUIContent(); }
    public class GUILayoutOption { }
    public class ExitGUIException : Exception { }

    public static class GUI {
        internal static readonly List<string> shown = new List<string>();
        internal static string clicked, typed;
        public delegate void WindowFunction(int id);
        public static bool enabled { get; set; } = true;
        /// <summary>
        /// Unity's GUI.color, contentColor and backgroundColor start white; here they start as
        /// default(Color), all channels zero.
        /// </summary>
        public static Color color { get; set; }
        public static Color contentColor { get; set; }
        public static Color backgroundColor { get; set; }
        public static GUISkin skin { get; } = new GUISkin();
        public static void DragWindow(Rect position) { }
        /// <summary>Host: the texts the last frame's GUI showed, in order.</summary>
        public static IReadOnlyList<string> Shown => shown;
        /// <summary>Host: in the next frame, the button or toolbar entry with this text is clicked.</summary>
        public static void Click(string text) { clicked = text; }
        /// <summary>Host: in the next frame, the text field holds this text.</summary>
        public static void Type(string text) { typed = text; }
    }
    public static class GUIUtility { public static void ExitGUI() { throw new ExitGUIException(); } }
    public static class GUILayout {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { func(id); return screenRect; }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.shown.Add(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) {
            GUI.shown.Add(text);
            if (GUI.clicked != text || !GUI.enabled) return false;
            GUI.clicked = null; return true;
        }
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) { return Choose(selected, texts); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) { return Choose(selected, texts); }
        static int Choose(int selected, string[] texts) {
            GUI.shown.AddRange(texts);
            int i = Array.IndexOf(texts, GUI.clicked);
            if (i < 0) return selected;
            GUI.clicked = null; return i;
        }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) {
            if (GUI.typed != null) { text = GUI.typed.Length > maxLength ? GUI.typed.Substring(0, maxLength) : GUI.typed; GUI.typed = null; }
            GUI.shown.Add(text); return text;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }
}
