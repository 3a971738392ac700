// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.SceneManagement), which
// cannot run here. Only what the plugin and the game stand-in use: live objects, components, a
// frame loop driven by Stubs.Host, and an IMGUI that records what is drawn as text.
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
        internal static readonly HashSet<GameObject> kept = new HashSet<GameObject>();
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame, this removes the object at once,
        /// with its components and children, and calls OnDestroy immediately.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value)
                return;
            value.destroyed = true;
            live.Remove(value);
            if (value is GameObject gameObject)
            {
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
                foreach (var child in gameObject.children.ToArray())
                    Destroy(child);
            }
            if (value is Component owned)
            {
                owned.gameObject.components.Remove(owned);
                if (owned is MonoBehaviour behaviour)
                    Stubs.Host.Call(behaviour, "OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object value) => kept.Add(value as GameObject ?? ((Component)value).gameObject);

        /// <summary>
        /// A copy of an asset; a GameObject is copied with fresh components of the same types.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Unlike Unity, the copy keeps the prefab's name without "(Clone)", gets no children,
            // and its components start from their defaults instead of the prefab's field values.
            if (original is GameObject prefab)
            {
                var copy = new GameObject(prefab.name);
                foreach (var component in prefab.components)
                    copy.AddComponent(component.GetType());
                return copy as T;
            }
            var clone = (T)original.MemberwiseClone();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        /// <summary>
        /// Objects on inactive GameObjects are found too, unlike Unity's default, and the first one
        /// created wins.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => live.OfType<T>().FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly List<GameObject> children = new List<GameObject>();
        internal GameObject parent;
        readonly bool asset;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        GameObject(string name, bool asset)
        {
            this.name = name;
            this.asset = asset;
        }

        /// <summary>
        /// A prefab: its components are neither live nor woken.
        /// </summary>
        internal static GameObject Prefab(string name, params Type[] types)
        {
            var prefab = new GameObject(name, true);
            foreach (var type in types)
                prefab.AddComponent(type);
            return prefab;
        }

        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);

        /// <summary>
        /// Only sets the flag; Unity would also call OnEnable or OnDisable on its behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public GameObject AddChild(string name)
        {
            var child = new GameObject(name) { parent = this };
            children.Add(child);
            return child;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once even on an inactive GameObject, where Unity waits until it is
        /// activated.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (!asset)
            {
                live.Add(component);
                Stubs.Host.Call(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal IEnumerable<T> InChildren<T>() => components.OfType<T>().Concat(children.SelectMany(child => child.InChildren<T>()));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var current = gameObject; current != null; current = current.parent)
                if (current.GetComponent<T>() is T found)
                    return found;
            return default;
        }

        /// <summary>
        /// includeInactive is ignored and children on inactive objects are always included, unlike
        /// Unity when it is false.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.InChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.InChildren<T>().ToArray();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Unlike Unity, the routine does not run until the next Host.Step, and any yielded value,
        /// a wait included, only ends that frame's step.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            Stubs.Host.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
    }

    public class RectTransform : Transform
    {
        public void GetWorldCorners(Vector3[] corners)
        {
            for (var i = 0; i < corners.Length; i++)
                corners[i] = default;
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Always itself, where Unity gives the topmost of nested canvases.
        /// </summary>
        public Canvas rootCanvas => this;
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the position unchanged; Unity would project it into the camera's viewport.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position) => position;
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 position) => (Vector2)position;
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool loop;
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Min(max, Math.Max(min, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Round(float value) => (float)Math.Round(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Stubs.Host.keysDown.Contains(key);
    }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public KeyCode keyCode;

        public void Use() => type = EventType.Used;
    }

    public static class Application
    {
        public static bool isFocused => true;
        public static string persistentDataPath { get; set; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static explicit operator Vector2(Vector3 value) => new Vector2(value.x, value.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public Color(float r, float g, float b, float a) { }
    }

    public struct Color32
    {
        public Color32(byte r, byte g, byte b, byte a) { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        public void SetPixels32(Color32[] pixels) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) => new Font { name = fontNames[0] };
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies nothing from other, unlike Unity, which copies all its settings.
        /// </summary>
        public GUIStyle(GUIStyle other) { }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        /// <summary>
        /// 20 pixels per text line, ignoring width, wrapping and font size, where Unity measures
        /// the text.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => 20f * content.text.Split('\n').Length;
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), box = new GUIStyle();
        public Font font;
    }

    /// <summary>
    /// Immediate-mode GUI: each label, box and button drawn in a pass is kept as a line of text on
    /// Stubs.Host's screen. A button returns true once when the host has clicked its text.
    /// </summary>
    public static class GUI
    {
        internal static string nextControl, focused;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; }
        public static bool enabled { get; set; } = true;

        public static void Box(Rect position, string text) => Stubs.Host.Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Stubs.Host.Draw(text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Stubs.Host.Draw(content.text);
        public static bool Button(Rect position, string text, GUIStyle style) => Stubs.Host.Button(text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void SetNextControlName(string name) => nextControl = name;
        public static string GetNameOfFocusedControl() => focused;
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void Label(string text) => Stubs.Host.Draw(text);
        public static void Label(string text, GUIStyle style) => Stubs.Host.Draw(text);
        public static void Space(float pixels) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static bool Button(string text) => Stubs.Host.Button(text);

        /// <summary>
        /// Returns what the host typed, which also focuses the field.
        /// </summary>
        public static string TextField(string text, int maxLength)
        {
            if (Stubs.Host.typed == null)
                return text;
            GUI.focused = GUI.nextControl;
            text = Stubs.Host.typed;
            Stubs.Host.typed = null;
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    public enum KeyCode { Return, Tab, Alpha1, Alpha2, Alpha3, F8 }
    public enum EventType { Repaint, KeyDown, Used }
    public enum CursorLockMode { None }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp }
    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Bold }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FindObjectsInactive { Include }
    public enum FindObjectsSortMode { None }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public float speed { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Destroys the objects of the old scene, except those kept by DontDestroyOnLoad, then
        /// raises activeSceneChanged; the caller builds the new scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Unlike Unity, which loads at the next frame, the old objects go at once and
            // activeSceneChanged gets default scenes; no scene content is loaded.
            foreach (var gameObject in Object.live.OfType<GameObject>().Where(item => item.parent == null && !Object.kept.Contains(item)).ToArray())
                Object.Destroy(gameObject);
            activeSceneChanged?.Invoke(default, default);
        }
    }
}

namespace Stubs
{
    using UnityEngine;

    /// <summary>
    /// The host's side of the engine stand-in: it steps frames, presses keys, clicks buttons by
    /// their text, types into the focused text field and reads what the last frame drew.
    /// </summary>
    public static class Host
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static string typed;
        static readonly List<string> pendingClicks = new List<string>();
        static readonly List<string> screen = new List<string>();
        public static string Screen => string.Join("\n", screen);

        public static void Press(KeyCode key) => keysDown.Add(key);
        public static void Click(string text) => pendingClicks.Add(text);
        public static void Type(string text) => typed = text;

        /// <summary>
        /// One frame: time moves by the given seconds, FixedUpdate and Update run on live
        /// behaviours, coroutines advance one step, then OnGUI runs (a KeyDown pass for a pressed
        /// Return key, then a Repaint pass whose text becomes the screen).
        /// </summary>
        public static void Step(float seconds = 1f / 60f)
        {
            Time.deltaTime = seconds;
            Time.realtimeSinceStartup += seconds;
            // Start, OnEnable and LateUpdate are never called here, unlike Unity.
            foreach (var method in new[] { "FixedUpdate", "Update" })
                foreach (var behaviour in Object.live.OfType<Behaviour>().ToArray())
                    if (behaviour && behaviour.isActiveAndEnabled)
                        Call(behaviour, method);
            // A coroutine stops only when its owner is destroyed or it ends; deactivating the
            // GameObject, which stops coroutines in Unity, does not stop it here.
            foreach (var coroutine in coroutines.ToArray())
                if (!coroutine.owner || !coroutine.routine.MoveNext())
                    coroutines.Remove(coroutine);
            if (keysDown.Contains(KeyCode.Return))
                Gui(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
            Gui(new Event { type = EventType.Repaint });
            keysDown.Clear();
            pendingClicks.Clear();
            typed = null;
        }

        public static void Run(float seconds)
        {
            for (var end = Time.realtimeSinceStartup + seconds; Time.realtimeSinceStartup < end;)
                Step(0.5f);
        }

        /// <summary>
        /// Drops every object, coroutine and pending input, for a fresh start.
        /// </summary>
        public static void Reset()
        {
            foreach (var item in Object.live.ToArray())
                Object.Destroy(item);
            Object.kept.Clear();
            coroutines.Clear();
            keysDown.Clear();
            pendingClicks.Clear();
            screen.Clear();
            typed = GUI.focused = null;
        }

        static void Gui(Event current)
        {
            Event.current = current;
            screen.Clear();
            foreach (var behaviour in Object.live.OfType<Behaviour>().ToArray())
                if (behaviour && behaviour.isActiveAndEnabled)
                    Call(behaviour, "OnGUI");
        }

        internal static void Draw(string text)
        {
            if (!string.IsNullOrEmpty(text))
                screen.Add(text);
        }

        internal static bool Button(string text)
        {
            screen.Add("[" + text + "]");
            return GUI.enabled && pendingClicks.Remove(text);
        }

        internal static void Call(object target, string method)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(target, null);
                    return;
                }
            }
        }
    }
}
