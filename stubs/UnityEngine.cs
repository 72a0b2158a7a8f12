// Stand-in for the Unity engine (UnityEngine): objects, components, the transform tree, the
// MonoBehaviour lifecycle with coroutines, and the frame loop that the host driver runs. Only the
// members the plug-in and the stand-in game call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum Space { World, Self }
    public enum CursorLockMode { None, Locked, Confined }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Object
    {
        static int _nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int _id;
        internal bool Destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { _id = _nextId++; Live.Add(this); }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object o) { if (o != null) Engine.DestroyQueue.Add(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // This marks the root of the object's hierarchy, so a child keeps its whole tree
            // alive. Unity applies DontDestroyOnLoad only to root objects and warns otherwise.
            if (go != null) go.transform.root.gameObject.Persistent = true;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !o.Destroyed && (o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy)).ToArray();

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Persistent;
        bool _active = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            Engine.Roots.Add(this);
        }
        public GameObject() : this("New Game Object") { }

        void Attach(Component c) { c.gameObject = this; c.name = name; Components.Add(c); }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // Activating only runs Awake on behaviours that are not yet awoken, and deactivating
            // calls nothing. Unity also sends OnEnable and OnDisable on each change.
            if (value) Engine.AwakeTree(this);
        }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            // Only Awake runs here, while Unity would also call OnEnable on an active object.
            if (activeInHierarchy && c is MonoBehaviour mb) mb.DoAwake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                list.AddRange(g.Components.OfType<T>());
                foreach (var ch in g.transform.Children.ToArray()) Walk(ch.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var ch in transform.Children.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in Components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            Engine.Roots.Remove(this);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is MonoBehaviour mb) mb.DoDestroy();
            gameObject?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// Position and rotation are held on each transform by itself and do not follow the parent,
        /// unlike Unity, where moving or turning a parent carries its children. rotation and
        /// localRotation are not linked either.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            else Engine.Roots.Remove(gameObject);
            parent = p;
            if (p != null) p.Children.Add(this);
            else if (!Destroyed && !gameObject.Destroyed) Engine.Roots.Add(gameObject);
        }
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// The space argument is ignored and the turn is always applied in world space. That
        /// matches Unity's Space.World, while Unity's Space.Self applies the turn after the current
        /// rotation.
        /// </summary>
        public void Rotate(float x, float y, float z, Space space) => rotation = Quaternion.Euler(x, y, z) * rotation;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>The rectangle in canvas space (y up, origin at the canvas's lower left).</summary>
        internal Rect WorldRect
        {
            get
            {
                Rect pr = parent is RectTransform prt ? prt.WorldRect : new Rect(0, 0, Screen.width, Screen.height);
                Vector2 min = pr.min + Vector2.Scale(pr.size, anchorMin) + offsetMin;
                Vector2 max = pr.min + Vector2.Scale(pr.size, anchorMax) + offsetMax;
                return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            }
        }
        public Rect rect
        {
            get { var w = WorldRect; return new Rect(-pivot.x * w.width, -pivot.y * w.height, w.width, w.height); }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only gates Update, LateUpdate and the first Start, while Unity also
        /// calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal float WaitUntilTime;
        internal MonoBehaviour Owner;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;
        internal readonly List<Coroutine> Routines = new List<Coroutine>();

        internal void Call(string method)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }
        internal void DoAwake() { if (Awoken) return; Awoken = true; Engine.Behaviours.Add(this); Call("Awake"); }
        internal void DoDestroy() { Engine.Behaviours.Remove(this); Routines.Clear(); if (Awoken) Call("OnDestroy"); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            Routines.Add(co);
            Engine.Step(co);
            return co;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>The frame loop: lifecycle calls, coroutines, deferred destroys and the frame clock.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        public static bool QuitRequested { get; internal set; }
        public const float NominalFrameSec = 1f / 60f;

        internal static void AwakeTree(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (var c in g.Components.ToArray()) if (c is MonoBehaviour mb) mb.DoAwake();
            foreach (var ch in g.transform.Children.ToArray()) AwakeTree(ch.gameObject);
        }

        internal static void Step(Coroutine co)
        {
            while (co.Stack.Count > 0)
            {
                var top = co.Stack.Peek();
                if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                // WaitForSeconds waits on realtimeSinceStartup here, while Unity measures it in
                // scaled game time. Any other yielded value, such as a Coroutine, resumes on the
                // next frame instead of waiting for that routine to finish.
                if (y is WaitForSeconds w) co.WaitUntilTime = Time.realtimeSinceStartup + w.Seconds;
                return;
            }
            co.Owner.Routines.Remove(co);
        }

        static bool Live(MonoBehaviour mb) => !mb.Destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        /// <summary>Runs one frame and advances the clock by the frame's real work time plus 1/60 s.</summary>
        public static void RunFrame()
        {
            var sw = Stopwatch.StartNew();
            foreach (var mb in Behaviours.ToArray())
                if (Live(mb) && !mb.Started) { mb.Started = true; mb.Call("Start"); }
            foreach (var mb in Behaviours.ToArray()) if (Live(mb)) mb.Call("Update");
            // Coroutines of a deactivated object are only skipped and resume once it is active
            // again, whereas Unity stops them when the object is deactivated.
            foreach (var mb in Behaviours.ToArray())
                if (!mb.Destroyed && mb.gameObject.activeInHierarchy)
                    foreach (var co in mb.Routines.ToArray())
                        if (Time.realtimeSinceStartup >= co.WaitUntilTime) Step(co);
            foreach (var mb in Behaviours.ToArray()) if (Live(mb)) mb.Call("LateUpdate");
            foreach (var o in DestroyQueue.ToArray()) o.DestroyNow();
            DestroyQueue.Clear();
            SceneManager.FinishPendingLoad();
            InputSystem.Keyboard.EndFrame();
            float dt = (float)sw.Elapsed.TotalSeconds + NominalFrameSec;
            Time.unscaledDeltaTime = dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
        }

        /// <summary>Sends OnApplicationQuit to every behaviour, as the player does on exit.</summary>
        public static void Quit()
        {
            foreach (var mb in Behaviours.ToArray()) if (!mb.Destroyed) mb.Call("OnApplicationQuit");
        }

        /// <summary>Destroys every root that was not kept with DontDestroyOnLoad (a scene change).</summary>
        internal static void UnloadScene()
        {
            foreach (var g in Roots.ToArray()) if (!g.Persistent) g.DestroyNow();
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = Engine.NominalFrameSec;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
        /// <summary>
        /// This only sets the flag, and the host loop then stops and calls Engine.Quit, whereas
        /// Unity's Application.Quit ends the player.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, while Unity reports the real window or screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class SystemInfo
    {
        public static string processorType => Environment.ProcessorCount + "-core " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " CPU";
        public static string graphicsDeviceName => "Stand-in renderer";
        public static int graphicsMemorySize => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public static class QualitySettings { public static int vSyncCount { get; set; } = 1; }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class GUIUtility { public static string systemCopyBuffer { get; set; } = ""; }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();
        public static int Range(int min, int max) => Rng.Next(min, max);
    }

    public sealed class Camera : Behaviour { }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.gameObject.GetComponent<Canvas>(); if (c != null) top = c; }
                return top;
            }
        }
    }

    public class Collider : Component
    {
        public Bounds bounds { get; set; }
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public sealed class AudioClip : Object
    {
        public AudioDataLoadState loadState { get; set; }
        public AudioClipLoadType loadType { get; set; }
        public int samples { get; set; }
        public int channels { get; set; }
    }

    public sealed class Texture2D : Object
    {
        readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        /// <summary>
        /// An index past the texture throws or reads another row, unlike Unity, which wraps or
        /// clamps the coordinates according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct RaycastHit { public Vector3 point; }

    /// <summary>The stand-in world is a flat ground plane at y = 0.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            // The layerMask and the trigger option are ignored.
            if (direction.y >= 0f || origin.y < 0f) return false;
            float dist = origin.y / -direction.y * direction.magnitude;
            if (dist > maxDistance) return false;
            hit.point = origin + direction.normalized * dist;
            return true;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) =>
            $"{(int)Math.Round(Mathf.Clamp01(c.r) * 255):X2}{(int)Math.Round(Mathf.Clamp01(c.g) * 255):X2}{(int)Math.Round(Mathf.Clamp01(c.b) * 255):X2}";
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the point is always accepted, which matches Unity only for
            // an overlay canvas where screen pixels equal canvas units.
            var w = rect.WorldRect;
            localPoint = screenPoint - (w.min + Vector2.Scale(w.size, rect.pivot));
            return true;
        }
    }
}
