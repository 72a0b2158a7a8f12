// Stand-in for Unity's smaller modules: the Input System keyboard (UnityEngine.InputSystem), scenes
// (UnityEngine.SceneManagement), the memory profiler (UnityEngine.Profiling) and the nav mesh
// (UnityEngine.AI).
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Escape, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Insert, Home, End, PageUp, PageDown, Delete,
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    /// <summary>The host driver presses a key for one frame with Press; it is released when the frame ends.</summary>
    public class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : (_keys[key] = new KeyControl());
        public KeyControl escapeKey => this[Key.Escape];
        public static void Press(Key key) => current[key].wasPressedThisFrame = true;
        internal static void EndFrame() { foreach (var k in current._keys.Values) k.wasPressedThisFrame = false; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name { get; internal set; } }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "" };
        static string _pending;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Builds a scene's objects by name; the stand-in game registers its scenes here.</summary>
        public static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();

        public static Scene GetActiveScene() => _active;
        /// <summary>As in Unity, the load happens at the end of the current frame.</summary>
        public static void LoadScene(string name) => _pending = name;

        internal static void FinishPendingLoad()
        {
            if (_pending == null) return;
            string name = _pending;
            _pending = null;
            Engine.UnloadScene();
            _active = new Scene { name = name };
            if (Builders.TryGetValue(name, out var build)) build();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Profiling
{
    /// <summary>Reads the process's own memory figures in place of Unity's native allocator.</summary>
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet - GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64;
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }

    /// <summary>The stand-in nav mesh is the ground plane at y = 0.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(source.x, 0f, source.z) };
            return Math.Abs(source.y) <= maxDistance;
        }
    }
}
