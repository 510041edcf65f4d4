// Stand-in for Unity's UnityEngine: objects and components, the frame loop with its coroutines and
// delayed destroys, physics queries over colliders, audio sources, materials and textures, and the
// blend modes and render queues of UnityEngine.Rendering. Only what the spell plug-in calls, plus
// Frame.Step and Input.PressKey for the host that stands in for the game. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public string name { get; set; }

        public int GetInstanceID() => id;

        // False for a missing or a destroyed object.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static void Destroy(Object obj)
        {
            // Destroys at once here, unlike Unity, which finishes destruction after the current
            // Update loop.
            if (obj) obj.DestroyNow();
        }

        public static void Destroy(Object obj, float t) => Frame.delayedDestroys.Add((Time.time + t, obj));

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>
        /// Looks only at components of live objects and takes no sort mode, unlike Unity, whose
        /// FindObjectsByType requires a FindObjectsSortMode.
        /// </summary>
        public static T[] FindObjectsByType<T>() => GameObject.live.SelectMany(g => g.components).OfType<T>().ToArray();

        public static T FindFirstObjectByType<T>() => FindObjectsByType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Calls the component's Awake at once, as Unity does.
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is called; Unity also calls OnEnable at once and Start before the first
            // Update, which this stub never does.
            componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Adds a plain Renderer with no material and a 0.5-radius sphere collider whatever the
        /// type, where Unity gives a primitive a mesh, a default material and a collider of the
        /// primitive's shape.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            live.Remove(this);
            foreach (Component component in components.ToList()) component.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void DestroyNow()
        {
            base.DestroyNow();
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// Forward is stored on its own here, while Unity derives it from the transform's rotation.
        /// </summary>
        public Vector3 forward { get; set; } = Vector3.forward;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine up to its first yield at once, then a step each frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine, this);
            if (coroutine.Step()) Frame.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> routines = new Stack<IEnumerator>();
        private object awaited;
        internal readonly MonoBehaviour owner;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner)
        {
            routines.Push(routine);
            this.owner = owner;
        }

        // Runs to the next yield that waits for a frame or for an operation not yet done; a yielded
        // IEnumerator runs nested. False once the routine has finished.
        internal bool Step()
        {
            while (routines.Count > 0)
            {
                // Any yielded value other than an IEnumerator or an unfinished AsyncOperation
                // waits just one frame, so a WaitForSeconds would not wait its time as it does in
                // Unity.
                if (awaited is AsyncOperation operation && !operation.isDone) return true;
                if (!routines.Peek().MoveNext())
                {
                    routines.Pop();
                    continue;
                }
                awaited = routines.Peek().Current;
                if (awaited is IEnumerator nested) routines.Push(nested);
                else return true;
            }
            return false;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    // The game loop, which the host drives a frame at a time.
    public static class Frame
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(float due, Object obj)> delayedDestroys = new List<(float, Object)>();

        public static void Step()
        {
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>())
                if (behaviour) behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
            foreach (Coroutine coroutine in coroutines.ToList())
                if (!coroutine.owner || !coroutine.Step()) coroutines.Remove(coroutine);
            foreach (var destroy in delayedDestroys.Where(d => d.due <= Time.time).ToList())
            {
                delayedDestroys.Remove(destroy);
                Object.Destroy(destroy.obj);
            }
            Input.keysDown.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Settable here so the host can change the frame length; Unity's Time.deltaTime is
        /// read-only.
        /// </summary>
        public static float deltaTime { get; set; } = 1f / 60f;
    }

    public enum KeyCode { F5 = 286, F6, F7 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        // Down for the next frame only.
        public static void PressKey(KeyCode key) => keysDown.Add(key);

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3();
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        public Vector3 normalized => magnitude > 0f ? this * (1f / magnitude) : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    // Keeps only the direction that it looks in.
    public struct Quaternion
    {
        internal Vector3 forward;

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => new Quaternion { forward = forward.normalized };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f);

        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Max(0f, Math.Min(1f, t));
    }

    public enum PrimitiveType { Sphere, Capsule, Cube }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    // A sphere of the radius around its object.
    public class Collider : Component
    {
        public float radius = 0.5f;
        public bool isTrigger;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>
        /// Layers are ignored, and OverlapSphere tests each object's centre rather than its
        /// collider's surface, unlike Unity, so a collider of radius 0.5 whose centre lies 0.3
        /// beyond the radius is missed.
        /// </summary>
        private static IEnumerable<Collider> Colliders(bool triggers) => Object.FindObjectsByType<Collider>().Where(c => triggers || !c.isTrigger);

        // The colliders whose objects lie within the radius; layers are not kept.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Colliders(queryTriggerInteraction != QueryTriggerInteraction.Ignore).Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();

        // The nearest collider that the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            direction = direction.normalized;
            foreach (Collider collider in Colliders(true))
            {
                Vector3 toCentre = collider.transform.position - origin;
                float along = Vector3.Dot(toCentre, direction);
                float offRaySquared = Vector3.Dot(toCentre, toCentre) - along * along;
                if (offRaySquared > collider.radius * collider.radius) continue;
                float distance = along - (float)Math.Sqrt(collider.radius * collider.radius - offRaySquared);
                if (distance >= 0f && distance <= maxDistance && (hitInfo.collider == null || distance < hitInfo.distance))
                    hitInfo = new RaycastHit { collider = collider, point = origin + direction * distance, distance = distance };
            }
            return hitInfo.collider != null;
        }
    }

    public class Shader
    {
        public string name;

        /// <summary>
        /// Always returns a shader, unlike Unity, which returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public int renderQueue { get; set; } = -1;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => (float)properties[name];
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => (Color)properties[name];
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }

        public int width { get; }
        public int height { get; }
    }

    public enum AudioType { UNKNOWN, WAV }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying never turns false here, unlike Unity, where it ends when a non-looping clip
        /// finishes.
        /// </summary>
        public void Play() => isPlaying = clip;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
}
