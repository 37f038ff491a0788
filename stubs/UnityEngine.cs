// Stand-in for Unity's engine (UnityEngine), which is not on this machine: scene objects, their
// copies and lifecycle, the frame loop, input, JSON and the few value types the scripts call.
// Only the members that the project calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool _destroyed;

        /// <summary>
        /// Copies the object with its children and components. Fields that point into the
        /// original point into the copy, and each event of the copy starts without listeners.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent) {
            var map = new Dictionary<Object, Object>();
            GameObject copy = func_copy(original, map);
            foreach (Component component in map.Values.OfType<Component>()) {
                for (var type = component.GetType(); type != typeof(Object); type = type.BaseType) {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        object value = field.GetValue(component);
                        if (value is Object o && map.TryGetValue(o, out Object mapped)) {
                            field.SetValue(component, mapped);
                        } else if (value is Events.UnityEventBase) {
                            field.SetValue(component, Activator.CreateInstance(field.FieldType));
                        }
                    }
                }
            }
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) {
                copy.func_notify(true);
            }
            return copy;
        }

        static GameObject func_copy(GameObject original, Dictionary<Object, Object> map) {
            var copy = new GameObject { name = original.name, _active = original._active };
            map[original] = copy;
            foreach (Component component in original._components) {
                var clone = (Component)component.MemberwiseClone();
                map[component] = clone;
                copy._components.Add(clone);
                if (clone is MonoBehaviour behaviour) {
                    behaviour._awoken = false;
                    behaviour._enabled = false;
                    EngineLoop._behaviours.Add(behaviour);
                }
            }
            copy.transform._children = new List<Transform>();
            copy.transform._parent = null;
            foreach (Transform child in original.transform._children) {
                func_copy(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        public static void Destroy(GameObject obj) {
            EngineLoop._pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(GameObject obj) {
            if (obj._destroyed) {
                return;
            }
            if (obj.activeInHierarchy) {
                obj.func_notify(false);
            }
            obj.transform.SetParent(null, false);
            foreach (GameObject go in obj.func_tree().ToList()) {
                go._destroyed = true;
                go._components.ForEach(c => c._destroyed = true);
            }
        }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) {
            return ReferenceEquals(a, b) || (a is null || a._destroyed) && (b is null || b._destroyed);
        }
        public static bool operator !=(Object a, Object b) {
            return !(a == b);
        }
        public override bool Equals(object other) {
            return base.Equals(other);
        }
        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _active = true;

        internal GameObject() { }

        public GameObject(string name, params Type[] components) {
            this.name = name;
            // A RectTransform takes the place of the Transform, as in Unity.
            func_add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) {
                func_add((Component)Activator.CreateInstance(type));
            }
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T GetComponent<T>() {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new() {
            return (T)func_add(new T());
        }

        Component func_add(Component component) {
            component.gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour) {
                EngineLoop._behaviours.Add(behaviour);
                if (activeInHierarchy) {
                    behaviour.func_setEnabled(true);
                }
            }
            return component;
        }

        public void SetActive(bool value) {
            bool wasActive = activeInHierarchy;
            _active = value;
            if (wasActive != activeInHierarchy) {
                func_notify(value);
            }
        }

        /// <summary>
        /// OnEnable or OnDisable for this object and its active children, parents first.
        /// </summary>
        internal void func_notify(bool enable) {
            foreach (MonoBehaviour behaviour in _components.OfType<MonoBehaviour>().ToList()) {
                behaviour.func_setEnabled(enable);
            }
            foreach (Transform child in transform._children.ToList()) {
                if (child.gameObject._active) {
                    child.gameObject.func_notify(enable);
                }
            }
        }

        internal IEnumerable<GameObject> func_tree() {
            yield return this;
            foreach (Transform child in transform._children) {
                foreach (GameObject go in child.gameObject.func_tree()) {
                    yield return go;
                }
            }
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>() {
            return gameObject.func_tree().Where(go => go.activeInHierarchy).SelectMany(go => go._components.OfType<T>()).ToArray();
        }
    }

    public class Transform : Component {
        internal List<Transform> _children = new List<Transform>();
        internal Transform _parent;

        public Transform parent => _parent;
        public int childCount => _children.Count;

        public Transform GetChild(int index) {
            return _children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays) {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public int GetSiblingIndex() {
            return _parent == null ? 0 : _parent._children.IndexOf(this);
        }

        public void SetSiblingIndex(int index) {
            _parent._children.Remove(this);
            _parent._children.Insert(index, this);
        }

        public IEnumerator GetEnumerator() {
            return _children.GetEnumerator();
        }
    }

    public class RectTransform : Transform {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class MonoBehaviour : Component {
        internal bool _awoken;
        internal bool _enabled;

        public void Invoke(string methodName, float time) {
            EngineLoop._invokes.Add((this, methodName, Time.unscaledTime + time));
        }

        // Awake comes once, before the first OnEnable; OnEnable and OnDisable alternate.
        internal void func_setEnabled(bool enable) {
            if (_enabled == enable || _destroyed) {
                return;
            }
            _enabled = enable;
            if (enable && !_awoken) {
                _awoken = true;
                func_call("Awake");
            }
            func_call(enable ? "OnEnable" : "OnDisable");
        }

        /// <summary>
        /// Calls a message such as Update, private ones too. As in Unity, an exception is logged
        /// and the frame goes on.
        /// </summary>
        internal void func_call(string methodName) {
            try {
                GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            } catch (Exception e) {
                Console.Error.WriteLine(e);
            }
        }
    }

    /// <summary>
    /// The host's side of Unity's player loop, which Unity runs itself and scripts cannot call.
    /// </summary>
    public static class EngineLoop {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        internal static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour behaviour, string methodName, float time)> _invokes = new List<(MonoBehaviour, string, float)>();
        internal static readonly List<GameObject> _pendingDestroy = new List<GameObject>();

        public static void Frame() {
            Time.unscaledTime = (float)_clock.Elapsed.TotalSeconds;
            Input.func_nextFrame();
            _behaviours.RemoveAll(b => b._destroyed);
            foreach (MonoBehaviour behaviour in _behaviours.ToList()) {
                if (!behaviour._destroyed && behaviour.gameObject.activeInHierarchy) {
                    behaviour.func_call("Update");
                }
            }
            foreach (var invoke in _invokes.Where(i => i.time <= Time.unscaledTime).ToList()) {
                _invokes.Remove(invoke);
                if (!invoke.behaviour._destroyed) {
                    invoke.behaviour.func_call(invoke.methodName);
                }
            }
            foreach (GameObject go in _pendingDestroy.ToList()) {
                Object.DestroyImmediate(go);
            }
            _pendingDestroy.Clear();
        }
    }

    /// <summary>
    /// Keys, mouse buttons and the wheel of this frame. The host queues them for the next frame.
    /// </summary>
    public static class Input {
        static HashSet<KeyCode> _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>();
        static HashSet<KeyCode> _next_down = new HashSet<KeyCode>(), _next_up = new HashSet<KeyCode>();
        static float _scroll, _next_scroll;

        public static Vector2 mouseScrollDelta => new Vector2(0f, _scroll);

        public static bool GetKeyDown(KeyCode key) {
            return _down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key) {
            return _up.Contains(key);
        }

        public static void QueueKey(KeyCode key, bool down) {
            (down ? _next_down : _next_up).Add(key);
        }

        public static void QueueScroll(float y) {
            _next_scroll += y;
        }

        internal static void func_nextFrame() {
            (_down, _next_down) = (_next_down, _down);
            (_up, _next_up) = (_next_up, _up);
            _next_down.Clear();
            _next_up.Clear();
            _scroll = _next_scroll;
            _next_scroll = 0f;
        }
    }

    public static class Time {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application {
        // Set by the host: the folder the program keeps its files in.
        public static string persistentDataPath { get; set; }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.Error.WriteLine(message);
        }
    }

    public static class Mathf {
        public static int Max(int a, int b) {
            return Math.Max(a, b);
        }
    }

    public static class JsonUtility {
        // Unity reads and writes public fields; read-only properties are computed, not stored.
        static readonly JsonSerializerOptions _options = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };

        public static string ToJson(object obj) {
            return JsonSerializer.Serialize(obj, obj.GetType(), _options);
        }

        public static T FromJson<T>(string json) {
            return JsonSerializer.Deserialize<T>(json, _options);
        }
    }

    public static class Resources {
        // The built-in art is not here: a blank placeholder of the asked type.
        public static T GetBuiltinResource<T>(string path) where T : Object, new() {
            return new T { name = path };
        }
    }

    public class Sprite : Object { }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) {
            this.x = x;
            this.y = y;
        }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public class HeaderAttribute : Attribute {
        public HeaderAttribute(string header) { }
    }

    public class SpaceAttribute : Attribute {
        public SpaceAttribute(float height) { }
    }

    // Unity's own numbers: profiles store them.
    public enum KeyCode {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Quote = 39,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        LeftWindows = 311, RightWindows = 312, Print = 316, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}

namespace UnityEngine.Events {
    public abstract class UnityEventBase { }

    public class UnityEvent<T> : UnityEventBase {
        readonly List<Action<T>> _listeners = new List<Action<T>>();

        public void AddListener(Action<T> call) {
            _listeners.Add(call);
        }

        public void RemoveListener(Action<T> call) {
            _listeners.Remove(call);
        }

        public void Invoke(T arg) {
            foreach (Action<T> call in _listeners.ToList()) {
                call(arg);
            }
        }
    }
}
