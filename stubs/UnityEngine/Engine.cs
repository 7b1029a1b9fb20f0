// Stand-in for the Unity engine (not Unity's code): the frame loop that the example and the
// tests drive, the message calls on behaviours and the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Runs the scene one frame at a time. Frame advances time, starts new behaviours, sends
    /// messages through cached reflection lookups, steps coroutines, checks sphere overlaps for
    /// triggers and draws the GUI, then destroys pending objects and loads pending scenes. Destroy
    /// requests wait in s_toDestroy until the end of the frame. All state is static, so Reset is
    /// needed between runs.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_toDestroy = new List<Object>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<(Collider, Collider)> s_overlaps = new HashSet<(Collider, Collider)>();
        internal static bool s_quitRequested;

        /// <summary>False once Application.Quit has run its OnApplicationQuit messages.</summary>
        public static bool Running { get; private set; } = true;

        /// <summary>Forgets every object, coroutine and setting, as a fresh start of the host.</summary>
        public static void Reset()
        {
            s_objects.Clear(); s_toDestroy.Clear(); s_coroutines.Clear(); s_overlaps.Clear();
            s_quitRequested = false; Running = true;
            Network.Shutdown(); Application.Reset(); Time.Reset(); Input.Reset(); GUI.Reset(); SceneManager.Reset(); Camera.s_current = null;
        }

        /// <summary>Takes the object out of the scene, as an asset that Instantiate copies into it.</summary>
        public static GameObject MakeAsset(GameObject go)
        {
            go.m_isAsset = true;
            s_objects.Remove(go);
            return go;
        }

        /// <summary>Runs one frame with the given time step.</summary>
        public static void Frame(float deltaTime)
        {
            if (!Running) return;
            Time.Advance(deltaTime);
            Network.Poll();
            foreach (Behaviour b in Behaviours()) if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; SendTo(b, "Start"); }
            Broadcast("Update");
            // Suppose a coroutine is started in this frame's Start or Update and yields null. It
            // is stepped again here in the same frame, while Unity resumes it the next frame.
            RunCoroutines();
            // Unity runs FixedUpdate before Update, on a fixed step that can fire zero or several
            // times a frame. Here it is sent once, after Update and coroutines, and LateUpdate is
            // never sent.
            Broadcast("FixedUpdate");
            Triggers();
            Camera cam = Camera.main;
            if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, float.MaxValue))
                SendToObject(hit.transform.gameObject, "OnMouseOver");
            foreach (Animator a in Object.FindObjectsOfType<Animator>()) SendToObject(a.gameObject, "OnAnimatorIK", 0);
            GUI.BeginPass();
            Broadcast("OnGUI");
            GUI.EndPass();
            Camera.s_current = null;
            Input.EndFrame();
            DestroyPending();
            SceneManager.LoadPending();
            if (s_quitRequested)
            {
                Broadcast("OnApplicationQuit");
                Network.Shutdown();
                Running = false;
            }
        }

        internal static IEnumerable<Behaviour> Behaviours()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray()) if (c is Behaviour b && !b.m_destroyed) yield return b;
            }
        }

        /// <summary>Sends a message to every active and enabled behaviour.</summary>
        public static void Broadcast(string message, params object[] args)
        {
            foreach (Behaviour b in Behaviours().ToArray()) if (b.isActiveAndEnabled) SendTo(b, message, args);
        }

        /// <summary>Sends a message to the active and enabled behaviours of one object.</summary>
        private static void SendToObject(GameObject go, string message, params object[] args)
        {
            foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray()) if (b.isActiveAndEnabled) SendTo(b, message, args);
        }

        internal static void SendTo(Component target, string message, params object[] args)
        {
            if (!(target is MonoBehaviour)) return;
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, method.GetParameters().Length == 0 ? null : args);
                if (result is IEnumerator routine) StartCoroutine((MonoBehaviour)target, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.Name == name);
            return s_methods[(type, name)] = found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine() { m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        private static void Step(Coroutine co)
        {
            try
            {
                while (co.m_stack.Count > 0)
                {
                    IEnumerator top = co.m_stack.Peek();
                    if (!top.MoveNext()) { co.m_stack.Pop(); continue; }
                    object current = top.Current;
                    if (current is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                    co.m_wait = current;
                    if (current is WaitForSeconds w) co.m_until = Time.time + w.m_seconds;
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            co.m_done = true;
            s_coroutines.Remove(co);
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.m_wait)
            {
                case WaitForSeconds _: return Time.time >= co.m_until;
                case WWW www: return www.isDone;
                case Coroutine other: return other.m_done;
                default: return true;
            }
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (Object.IsNull(co.m_owner) || !co.m_owner.gameObject.activeInHierarchy) { s_coroutines.Remove(co); continue; }
                if (Ready(co)) Step(co);
            }
        }

        private static void Triggers()
        {
            Collider[] colliders = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
            HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Length; i++)
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    // Unity also needs a Rigidbody on one of the two for trigger messages; here
                    // any pair with a trigger counts.
                    if (!a.isTrigger && !b.isTrigger) continue;
                    if (Vector3.Distance(a.transform.position, b.transform.position) > a.radius + b.radius) continue;
                    now.Add((a, b));
                    if (s_overlaps.Contains((a, b))) continue;
                    SendToObject(a.gameObject, "OnTriggerEnter", b);
                    SendToObject(b.gameObject, "OnTriggerEnter", a);
                }
            s_overlaps.Clear();
            s_overlaps.UnionWith(now);
        }

        internal static void DestroyPending()
        {
            Object[] pending = s_toDestroy.ToArray();
            s_toDestroy.Clear();
            foreach (Object o in pending) DestroyNow(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (Object.IsNull(o)) return;
            if (o is Transform t) o = t.gameObject;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) if (c is MonoBehaviour && !c.m_destroyed) SendTo(c, "OnDestroy");
                foreach (Component c in go.m_components) c.m_destroyed = true;
                go.m_destroyed = true;
                go.transform.m_parent?.m_children.Remove(go.transform);
                s_objects.Remove(go);
            }
            else if (o is Component c)
            {
                SendTo(c, "OnDestroy");
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
                s_coroutines.RemoveAll(r => r.m_owner == c);
            }
        }
    }
}
