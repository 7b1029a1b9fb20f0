// Stand-in for the Unity engine (not Unity's code): time, input, log, application, screen,
// JSON and scene loading, as the example or a test drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        /// <summary>
        /// Gives back deltaTime unchanged in this stub, where Unity returns a smoothed average over
        /// recent frames.
        /// </summary>
        public static float smoothDeltaTime { get { return deltaTime; } }
        public static float timeScale { get; set; } = 1;
        internal static void Advance(float dt) { deltaTime = dt; time += dt; }
        internal static void Reset() { time = 0; deltaTime = 0; timeScale = 1; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static void Write(LogType type, string message)
        {
            string stack = Environment.StackTrace;
            Console.WriteLine((type == LogType.Log ? string.Empty : type + ": ") + message);
            Application.RaiseLog(message, stack, type);
        }
        public static void Log(object message) { Write(LogType.Log, message?.ToString()); }
        public static void LogWarning(object message) { Write(LogType.Warning, message?.ToString()); }
        public static void LogError(object message) { Write(LogType.Error, message?.ToString()); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception?.ToString()); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        public static bool isPlaying { get { return Engine.Running; } }
        internal static void Reset() { logMessageReceived = null; }
        internal static void RaiseLog(string message, string stack, LogType type) { logMessageReceived?.Invoke(message, stack, type); }
        public static void Quit() { Engine.s_quitRequested = true; }
        /// <summary>
        /// Only prints the address to the console in this stub, where Unity opens it in the system
        /// browser.
        /// </summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
    }

    public enum KeyCode { None, Return, Escape, E, Q, F10, LeftShift, RightShift, LeftControl, RightControl }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<string> s_buttons = new HashSet<string>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        public static bool GetKey(KeyCode key) { return s_held.Contains(key) || s_down.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetButtonDown(string name) { return s_buttons.Contains(name); }
        public static float GetAxis(string name) { return s_axes.TryGetValue(name, out float v) ? v : 0; }

        /// <summary>Driver: the key goes down for the next frame.</summary>
        public static void PressKey(KeyCode key) { s_down.Add(key); }
        /// <summary>Driver: the key stays held until released.</summary>
        public static void HoldKey(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }
        /// <summary>Driver: the named input button goes down for the next frame.</summary>
        public static void PressButton(string name) { s_buttons.Add(name); }
        /// <summary>Driver: an axis keeps this value until set again.</summary>
        public static void SetAxis(string name, float value) { s_axes[name] = value; }
        internal static void EndFrame() { s_down.Clear(); s_buttons.Clear(); }
        internal static void Reset() { s_held.Clear(); s_down.Clear(); s_buttons.Clear(); s_axes.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable with a fixed 1920 by 1080 default in this stub, where Unity's Screen.width and
        /// height are read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class JsonUtility
    {
        // Public fields only, as the engine's serializer sees them.
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions()
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver()
            {
                Modifiers = { info => { foreach (var p in info.Properties.Where(p => p.AttributeProvider is PropertyInfo).ToList()) info.Properties.Remove(p); } }
            }
        };
        /// <summary>
        /// Only public fields take part in this stub, where Unity's JsonUtility also reads and
        /// writes private fields marked with SerializeField.
        /// </summary>
        public static T FromJson<T>(string json) { return JsonSerializer.Deserialize<T>(json, s_options); }
        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), s_options); }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        /// <summary>
        /// Scenes compare by name in this stub, where Unity compares a scene handle, so two loads
        /// of the same name count as equal here.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) { return a.name == b.name; }
        public static bool operator !=(Scene a, Scene b) { return a.name != b.name; }
        public override bool Equals(object other) { return other is Scene s && s == this; }
        public override int GetHashCode() { return name == null ? 0 : name.GetHashCode(); }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>();
        private static string s_pending;
        private static Scene s_active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() { return s_active; }
        public static void LoadScene(string sceneName) { s_pending = sceneName; }

        /// <summary>Host: registers what builds the scene of this name.</summary>
        public static void Register(string sceneName, Action build) { s_builders[sceneName] = build; }

        internal static void LoadPending()
        {
            if (s_pending == null) return;
            string sceneName = s_pending;
            s_pending = null;
            foreach (GameObject go in Engine.s_objects.ToArray())
                if (go.transform.parent == null && !go.m_dontDestroy) Engine.DestroyNow(go);
            s_active = new Scene() { name = sceneName };
            if (s_builders.TryGetValue(sceneName, out Action build)) build();
            else Debug.LogError("Scene '" + sceneName + "' couldn't be loaded.");
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
        internal static void Reset() { s_pending = null; s_active = default(Scene); sceneLoaded = null; }
    }
}
