// Stand-in for the Unity engine's core (UnityEngine): objects, components, coroutines and the frame
// loop, only as far as the plugin and its host use them. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // equality stays by reference; == adds Unity's destroyed-is-null rule
    public class Object
    {
        internal static readonly List<Object> _live = new List<Object>();
        private static readonly List<Object> _pending = new List<Object>();
        private string _name;
        private bool _destroyed;

        public Object()
        {
            _live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        private static bool Alive(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        // As in Unity, the object goes at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj) _pending.Add(obj);
        }

        internal static void DestroyPending()
        {
            while (_pending.Count > 0)
            {
                var o = _pending[0];
                _pending.RemoveAt(0);
                if (o) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
            _live.Remove(this);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        // Copies a GameObject with its components and children. References inside the copy are
        // pointed at the copy's own objects, events are copied, and the copy's behaviours wake.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here, while Unity also copies from a component and
            // returns the copy's matching component.
            var copy = ((GameObject)(Object)original).Copy(parent, map);
            copy.name = original.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>())
            {
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = f.GetValue(c);
                        if (value is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
                        else if (value is UnityEvent e) f.SetValue(c, e.Copy());
                    }
                }
            }
            // Awake runs on every copied behaviour, even inactive ones, while Unity holds Awake
            // back until the object is active.
            foreach (var b in map.Values.OfType<MonoBehaviour>()) Engine.Call(b, "Awake");
            return (T)(Object)copy;
        }

        internal Object CopyObject()
        {
            // MemberwiseClone copies every field, while Unity copies only serialized fields and
            // leaves the rest at their initial values.
            var copy = (Object)MemberwiseClone();
            _live.Add(copy);
            return copy;
        }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        private GameObject()
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components)
            {
                if (t != typeof(RectTransform)) AddComponent(t);
            }
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is called, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        // A MonoBehaviour wakes as it is added, through its private Awake.
        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs here even on an inactive object, and no OnEnable or Start follows. Unity
            // defers Awake on inactive objects, calls OnEnable after Awake, and calls Start before
            // the first Update.
            if (c is MonoBehaviour) Engine.Call(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!_active && !includeInactive) return;
            found.AddRange(_components.OfType<T>());
            foreach (var child in transform._children) child.gameObject.Collect(found, includeInactive);
        }

        internal void Remove(Component component) => _components.Remove(component);

        internal GameObject Copy(Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject { name = name, _active = _active };
            map[this] = go;
            foreach (var c in _components)
            {
                var copy = (Component)c.CopyObject();
                map[c] = go.Attach(copy);
            }
            go.transform = (Transform)map[transform];
            go.transform._parent = null;
            go.transform._children = new List<Transform>();
            go.transform.SetParent(parent, false);
            foreach (var child in transform._children) child.gameObject.Copy(go.transform, map);
            return go;
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null);
            foreach (var c in _components.ToArray()) c.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            gameObject.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => _parent;
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// worldPositionStays is ignored; Unity, given true, adjusts the local values so the world
        /// ones stay the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }
    }

    // The rect is kept as the plain values that were set; no layout is computed.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        /// <summary>
        /// These fields are independent here, while in Unity setting sizeDelta or anchoredPosition
        /// changes offsetMin and offsetMax, and the other way round.
        /// </summary>
        public Vector2 offsetMin;
        public Vector2 offsetMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield at once, as Unity does; the frame step resumes it.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            if (routine.MoveNext()) Coroutine._running.Add(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine) => Coroutine._running.Remove(routine);

        internal override void DestroyNow()
        {
            Engine.Call(this, "OnDestroy");
            Coroutine._running.RemoveAll(c => ReferenceEquals(c._owner, this));
            base.DestroyNow();
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> _running = new List<Coroutine>();
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    // The host's side of the engine: one frame at a time.
    public static class Engine
    {
        internal static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
        }

        // Update on every live enabled behaviour, routines resumed (null waits a frame, an
        // AsyncOperation until it is done), LateUpdate, then the objects destroyed in the frame go.
        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            CallAll("Update");
            foreach (var c in Coroutine._running.ToArray())
            {
                if (!Coroutine._running.Contains(c) || c._routine.Current is AsyncOperation { isDone: false }) continue;
                if (!c._routine.MoveNext()) Coroutine._running.Remove(c);
            }
            CallAll("LateUpdate");
            Object.DestroyPending();
            Input._down.Clear();
        }

        private static void CallAll(string method)
        {
            foreach (var b in Resources.FindObjectsOfTypeAll<Behaviour>())
            {
                // Only the object's own active flag is checked, so a behaviour under an inactive
                // parent still gets Update here, unlike Unity.
                if (b && b.enabled && b.gameObject.activeSelf) Call(b, method);
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        Return = 13,
        KeypadEnter = 271,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        // The host's key press: the key is down during the next frame.
        public static void Press(KeyCode key) => _down.Add(key);
    }

    public enum CursorLockMode
    {
        None,
        Locked,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object._live.OfType<T>().ToArray();

        /// <summary>
        /// Every call makes a new Font named by the path, whatever the path is, while Unity returns
        /// one shared built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)(Object)new Font(path);
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public enum TextAnchor
    {
        MiddleLeft = 3,
        MiddleCenter = 4,
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1})");
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }
}
