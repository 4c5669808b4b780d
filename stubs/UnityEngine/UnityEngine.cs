// Stand-in for the Unity engine, which can't be had here: the members that the plug-in and the
// game's stand-in call, done plainly, and PlayerLoop, through which the host runs frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
    public enum TextureFormat { RGBA32 = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Quaternion { public static readonly Quaternion identity; }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp((value - a) / (b - a), 0f, 1f) : 0f;
        /// <summary>
        /// A fixed absolute tolerance of 1E-06 here, unlike Unity, whose tolerance grows with the
        /// size of the values.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1E-06f;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        public static float Range(float min, float max) => min + (float)s_random.NextDouble() * (max - min);
        public static int Range(int min, int max) => s_random.Next(min, max);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    /// <summary>
    /// Layer numbers are positions in this fixed list, not a project's layer settings as in Unity.
    /// </summary>
    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "character", "character_net", "character_ghost",
            "static_solid", "Default_small", "piece", "hitbox", "character_noenv", "vehicle" };

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(n => Array.IndexOf(s_layers, n)).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        /// <summary>
        /// Colliders are spheres here and queryTriggerInteraction is ignored, unlike Unity's
        /// physics.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int found = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (found < results.Length && collider.enabled && (layerMask & 1 << collider.gameObject.layer) != 0
                    && (collider.ClosestPoint(position) - position).magnitude <= radius)
                    results[found++] = collider;
            }
            return found;
        }
    }

    public class Object
    {
        public string name;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject clone = original.Clone(parent);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.Wake();
            return clone;
        }

        /// <summary>
        /// A zero delay destroys at once here, whereas Unity's Destroy waits until the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f)
                PlayerLoop.s_destroyAt.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
            else
                DestroyImmediate(obj);
        }

        /// <summary>
        /// No OnDestroy message is sent here, unlike Unity.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject gameObject)
                gameObject.Remove();
            else if (obj is Component component)
                component.gameObject.m_components.Remove(component);
        }

        public static T[] FindObjectsOfType<T>() =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            s_all.Add(this);
        }

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity; activation only runs a pending
        /// Awake.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = Attach((Component)Activator.CreateInstance(componentType));
            Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            m_components.Add(component);
            return component;
        }

        private IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.m_children.SelectMany(t => t.gameObject.Tree()));

        // Awake runs once, when a MonoBehaviour is first active in the hierarchy.
        internal void Wake()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
                behaviour.Wake();
        }

        internal void Remove()
        {
            foreach (GameObject g in Tree().ToList())
                s_all.Remove(g);
            transform.SetParent(null, true);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject clone = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            clone.transform.position = transform.position;
            clone.transform.SetParent(parent, true);
            foreach (Component component in m_components.Where(c => !(c is Transform)))
                clone.Attach(component.Copy());
            foreach (Transform child in transform.m_children.ToList())
                child.gameObject.Clone(clone.transform);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// A shallow MemberwiseClone: reference fields stay shared, whereas Unity copies serialized
        /// fields and remaps references inside the cloned hierarchy.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
    }

    // Positions are world positions; moving a transform moves its children with it.
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Vector3 m_position;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => m_position;
            set
            {
                foreach (Transform child in m_children)
                    child.position += value - m_position;
                m_position = value;
            }
        }

        /// <summary>
        /// worldPositionStays is ignored and the world position always stays, whereas Unity with
        /// false keeps the local position instead.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = p;
            p?.m_children.Add(this);
            gameObject.Wake();
        }
    }

    public class MonoBehaviour : Component
    {
        private bool m_awake;

        public void StartCoroutine(IEnumerator routine) => PlayerLoop.Step(routine);

        internal void Wake()
        {
            if (!m_awake)
            {
                m_awake = true;
                Call("Awake");
            }
        }

        // Unity's messages: a method of that name, whatever its access, found up the class tree.
        internal void Call(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }

        internal override Component Copy()
        {
            MonoBehaviour copy = (MonoBehaviour)base.Copy();
            copy.m_awake = false;
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Light : Component
    {
        public Color color;
        public float range;
    }

    public class AudioSource : Component
    {
        public float volume = 1f;
    }

    // A sphere around the object's position.
    public class Collider : Component
    {
        public bool enabled = true;
        public float radius = 0.5f;

        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            return offset.magnitude <= radius ? position : transform.position + offset.normalized * radius;
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
    }

    public class Texture2D : Object
    {
        public int width { get; set; }
        public int height { get; set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is ignored here, while Unity's sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public class WaitForSeconds
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    /// <summary>
    /// The host's frame: time passes, the given keys are down, every active MonoBehaviour updates,
    /// then coroutines whose wait is over go on and delayed destroys are done.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<KeyValuePair<IEnumerator, float>> s_routines = new List<KeyValuePair<IEnumerator, float>>();
        internal static readonly List<KeyValuePair<Object, float>> s_destroyAt = new List<KeyValuePair<Object, float>>();

        /// <summary>
        /// No FixedUpdate or LateUpdate messages are sent here, unlike Unity's loop.
        /// </summary>
        public static void Run(float deltaTime, params KeyCode[] keys)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.s_down.UnionWith(keys);
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                behaviour.Call("Update");
            Input.s_down.Clear();
            foreach (var routine in s_routines.Where(r => r.Value <= Time.time).ToList())
            {
                s_routines.Remove(routine);
                Step(routine.Key);
            }
            foreach (var destroy in s_destroyAt.Where(d => d.Value <= Time.time).ToList())
            {
                s_destroyAt.Remove(destroy);
                Object.DestroyImmediate(destroy.Key);
            }
        }

        // Runs a coroutine to its next yield; a WaitForSeconds holds it back that long.
        internal static void Step(IEnumerator routine)
        {
            // Any yield other than WaitForSeconds resumes next frame; a yielded nested coroutine
            // is not waited on, unlike Unity.
            if (routine.MoveNext())
                s_routines.Add(new KeyValuePair<IEnumerator, float>(routine, Time.time + ((routine.Current as WaitForSeconds)?.m_seconds ?? 0f)));
        }
    }
}
