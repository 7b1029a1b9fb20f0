// Stand-in for the Unity engine (not Unity's code): the object model, with names, parents,
// components and the lifetime rules the mod relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects count as null once destroyed, and every GameObject starts with a Transform as its
    /// first component. Components are woken (Awake, then OnEnable) when they are added to an
    /// active object, when their object becomes active in the hierarchy, or during Instantiate.
    /// Instantiate clones a whole tree, points references inside it at the copies and then wakes
    /// the copy.
    /// </summary>
    public class Object
    {
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && m_destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.s_toDestroy.Add(obj); }
        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroy = true;
        }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.s_objects.ToArray())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            }
            return found.ToArray();
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>();
            GameObject copy = source.CloneTree(null, map);
            foreach (object o in map.Values) if (o is Component c) Remap(c, map);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AwakeTree();
            return original is GameObject ? copy : (Object)map[original];
        }
        /// <summary>
        /// Every field is copied by MemberwiseClone, private and unserialized ones too, unlike
        /// Unity, which copies only serialized fields. A field that holds an object of the copied
        /// tree is pointed at its copy, a generic list is rebuilt with its items remapped, and a
        /// generic dictionary is copied without remapping.
        /// </summary>
        private static void Remap(Component c, Dictionary<object, object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v != null && map.TryGetValue(v, out object n)) f.SetValue(c, n);
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        IList fresh = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object item in list) fresh.Add(item != null && map.TryGetValue(item, out object m) ? m : item);
                        f.SetValue(c, fresh);
                    }
                    else if (v is IDictionary dictionary && v.GetType().IsGenericType)
                        f.SetValue(c, Activator.CreateInstance(v.GetType(), dictionary));
                }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroy;
        internal bool m_isAsset;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_components.Add(new Transform() { m_gameObject = this });
            Engine.s_objects.Add(this);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get { return !m_destroyed && !m_isAsset && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (!was && activeInHierarchy) AwakeTree();
            else if (was && !activeInHierarchy) foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true)) Engine.SendTo(b, "OnDisable");
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) c.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() { return m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            found.AddRange(go.m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        public static GameObject Find(string name)
        {
            // Only exact names match here; Unity's Find also takes a path such as a/b.
            return Engine.s_objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a CapsuleCollider and no mesh here, whatever its type. Unity
            // picks the collider by shape (a BoxCollider for a cube, a SphereCollider for a
            // sphere) and assigns the mesh.
            go.AddComponent<CapsuleCollider>();
            return go;
        }

        internal GameObject CloneTree(Transform parent, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(name) { layer = layer, m_activeSelf = m_activeSelf };
            map[this] = copy;
            copy.m_components.Clear();
            foreach (Component c in m_components)
            {
                if (c.m_destroyed) continue;
                Component cc = c.CloneFor(copy);
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            if (parent != null) { copy.transform.m_parent = parent; parent.m_children.Add(copy.transform); }
            foreach (Transform child in transform.m_children) child.gameObject.CloneTree(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal virtual void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            Component c = (Component)MemberwiseClone();
            c.m_gameObject = owner;
            c.m_awoken = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_started;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && gameObject.activeInHierarchy) Engine.SendTo(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && gameObject.activeInHierarchy; } }

        internal override void Wake()
        {
            bool first = !m_awoken;
            base.Wake();
            if (first) Engine.SendTo(this, "Awake");
            if (m_enabled && gameObject.activeInHierarchy) Engine.SendTo(this, "OnEnable");
        }

        internal override Component CloneFor(GameObject owner)
        {
            Behaviour b = (Behaviour)base.CloneFor(owner);
            b.m_started = false;
            return b;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
    }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_until;
        internal bool m_done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_localPosition = Vector3.zero;
        private Quaternion m_localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 position
        {
            // Parent scale is ignored here, unlike Unity, where a scaled parent also scales and
            // shifts its children's world positions.
            get { return m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * m_localPosition; }
            set { m_localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public int childCount { get { return m_children.Count; } }
        public Transform root { get { return m_parent == null ? this : m_parent.root; } }

        public Transform parent { get { return m_parent; } set { SetParent(value); } }
        public void SetParent(Transform newParent)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            position = p;
            rotation = r;
        }
        public Transform GetChild(int index) { return m_children[index]; }
        public Transform FindChild(string childName) { return Find(childName); }
        /// <summary>
        /// Only direct children are searched, by exact name; Unity's Find also follows a path such
        /// as a/b.
        /// </summary>
        public Transform Find(string childName) { return m_children.FirstOrDefault(c => !c.m_destroyed && c.name == childName); }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

        internal override Component CloneFor(GameObject owner)
        {
            Transform t = new Transform() { m_gameObject = owner, m_localPosition = m_localPosition, m_localRotation = m_localRotation, localScale = localScale };
            return t;
        }
    }
}
