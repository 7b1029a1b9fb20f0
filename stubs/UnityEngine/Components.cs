// Stand-in for the Unity engine (not Unity's code): render, physics and animation parts that
// hold their state, plain sphere physics, and asset loading from local files.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds render, physics and animation state as plain fields that callers set and read, casts
    /// rays against each enabled collider as a sphere, and builds asset bundles from text files of
    /// names that WWW reads.
    /// </summary>
    public class Camera : Behaviour
    {
        internal static Camera s_current;
        /// <summary>The camera rendering now: only one that SetupCurrent set, until the frame's render ends; so null in Update and FixedUpdate.</summary>
        public static Camera current { get { return s_current; } }
        /// <summary>The first enabled camera on an active object (there are no tags here, so every camera counts as the main one).</summary>
        public static Camera main { get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); } }
        public static void SetupCurrent(Camera cam) { s_current = cam; }
    }

    public class Canvas : Behaviour { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>The plain sphere this collider tests with.</summary>
        public float radius = 0.5f;
    }
    public class CapsuleCollider : Collider { }
    public class SphereCollider : Collider { }
    public class BoxCollider : Collider { }
    public class CharacterController : Collider { }

    public class Material
    {
        public Color color = Color.white;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material[] m_materials;
        public Material[] materials { get { return m_materials ??= new[] { new Material() }; } set { m_materials = value; } }
        /// <summary>
        /// Unity hands back a per-renderer copy of the shared material; here the first entry of
        /// materials itself is returned.
        /// </summary>
        public Material material { get { return materials[0]; } set { materials[0] = value; } }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class MeshFilter : Component { }

    public class LineRenderer : Renderer
    {
        public readonly Vector3[] positions = new Vector3[2];
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public enum HumanBodyBones { Hips, Spine, Chest, Neck, Head, LeftHand, RightHand }

    public class Animator : Behaviour
    {
        public readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public readonly List<string> triggers = new List<string>();
        public readonly Dictionary<HumanBodyBones, Quaternion> boneRotations = new Dictionary<HumanBodyBones, Quaternion>();

        public void SetBool(string name, bool value) { parameters[name] = value; }
        public bool GetBool(string name) { return parameters.TryGetValue(name, out object v) && (bool)v; }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        public float GetFloat(string name) { return parameters.TryGetValue(name, out object v) ? (float)v : 0; }
        public void SetTrigger(string name) { triggers.Add(name); }
        /// <summary>
        /// Unity gives null for a bone the avatar does not map; here a missing bone becomes a new
        /// child named after it.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            Transform t = transform.Find(bone.ToString());
            if (t == null) { t = new GameObject(bone.ToString()).transform; t.SetParent(transform); t.localPosition = Vector3.zero; }
            return t;
        }
        public void SetBoneLocalRotation(HumanBodyBones bone, Quaternion rotation) { boneRotations[bone] = rotation; }
    }

    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotation = 112 }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public RigidbodyConstraints constraints;
        public bool freezeRotation;
    }

    public struct RaycastHit
    {
        public Transform transform { get; internal set; }
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Tests the plain spheres of the enabled colliders in the mask, leaving out those the ray starts in.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask = ~0)
        {
            hit = default(RaycastHit);
            Vector3 d = direction.normalized;
            float best = float.MaxValue;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                // The default mask of ~0 lets layer 2 through, which Unity's default
                // DefaultRaycastLayers leaves out.
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                Vector3 to = c.transform.position - origin;
                if (to.magnitude <= c.radius) continue;
                float along = Vector3.Dot(to, d);
                float off = (to - d * along).magnitude;
                if (along < 0 || off > c.radius) continue;
                float dist = along - (float)System.Math.Sqrt(c.radius * c.radius - off * off);
                if (dist > maxDistance || dist >= best) continue;
                best = dist;
                hit = new RaycastHit() { transform = c.transform, collider = c, point = origin + d * dist, distance = dist };
            }
            return best < float.MaxValue;
        }
    }

    /// <summary>A bundle is a plain placeholder file listing its asset names, one a line.</summary>
    public class AssetBundle : Object
    {
        private readonly string[] m_names;
        private readonly Dictionary<string, GameObject> m_loaded = new Dictionary<string, GameObject>();
        internal AssetBundle(string text)
        {
            m_names = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }
        public string[] GetAllAssetNames() { return m_names.ToArray(); }
        public bool Contains(string assetName) { return m_names.Contains(assetName); }
        public Object LoadAsset(string assetName)
        {
            if (!Contains(assetName)) return null;
            if (!m_loaded.TryGetValue(assetName, out GameObject asset))
            {
                asset = new GameObject(assetName) { m_isAsset = true };
                Engine.s_objects.Remove(asset);
                asset.AddComponent<Animator>();
                asset.AddComponent<CapsuleCollider>();
                asset.AddComponent<SkinnedMeshRenderer>();
                m_loaded[assetName] = asset;
            }
            return asset;
        }
        public Object[] LoadAllAssets() { return m_names.Select(LoadAsset).ToArray(); }
        public T[] LoadAllAssets<T>() where T : Object { return LoadAllAssets().OfType<T>().ToArray(); }
    }

    public class WWW : System.IDisposable
    {
        public string url { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public string text { get; private set; }
        private AssetBundle m_bundle;

        public WWW(string url)
        {
            this.url = url;
            string path = url.StartsWith("file:") ? "/" + url.Substring(5).TrimStart('/') : url;
            // Unity's WWW loads over frames; here the file is read at once, so isDone is already
            // true.
            try { text = File.ReadAllText(Path.GetFullPath(path)); }
            catch (System.Exception e) { error = e.Message; }
            isDone = true;
        }
        public AssetBundle assetBundle { get { return error == null ? m_bundle ??= new AssetBundle(text) : null; } }
        public void Dispose() { }
    }
}
