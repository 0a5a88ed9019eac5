// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering), not the real engine.
// It holds only the members that the plug-in, the example host and the tests call: real maths, a
// scene of GameObjects and components, a frame loop, keys, axis-aligned box physics, and renderers
// that only keep what they are given (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return a + (b - a) * t;
        }

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 d = target - current;
            float m = d.magnitude;
            if (m <= maxDistanceDelta || m == 0f) return target;
            return current + d / m * maxDistanceDelta;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Abs(float v) => Math.Abs(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Acos(float v) => (float)Math.Acos(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    /// <summary>
    /// Destroyed objects still hold their references here: there is no overloaded equality, so a
    /// destroyed object never compares equal to null, unlike Unity.
    /// </summary>
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        // Unity defers this to the end of the frame; here it happens at once.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                // A GameObject is only stripped of its components, its Transform included, and the
                // GameObject itself stays usable, whereas Unity destroys the whole object.
                foreach (Component c in go.GetComponents<Component>()) Destroy(c);
            }
            else if (obj is Component c && Engine.Live.Remove(c))
            {
                Engine.Send(c, "OnDestroy");
                c.gameObject.Detach(c);
            }
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        /// <summary>
        /// With no activeSelf or SetActive here, this is always true, because the chain of parents
        /// always ends in true; Unity also checks each object's own active flag.
        /// </summary>
        public bool activeInHierarchy => transform.parent == null || transform.parent.gameObject.activeInHierarchy;

        // Creates T, attaches it, then runs its Awake as Unity does.
        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            Engine.Live.Add(c);
            // Only Awake is sent; Unity also sends OnEnable to an enabled behaviour, and later
            // Start, neither of which this stub ever sends.
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal void Detach(Component c) => components.Remove(c);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        Vector3 fwd = Vector3.forward;

        /// <summary>
        /// Each position is stored on its own object, so moving a parent does not move its
        /// children, unlike Unity; SetParent also ignores worldPositionStays.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }

        // Kept as a direction of its own; rotation stays identity in this stand-in.
        public Vector3 forward
        {
            get => fwd;
            set => fwd = value.normalized;
        }

        public void SetParent(Transform p, bool worldPositionStays = true) => parent = p;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This is the first enabled camera of any kind, while Unity's main camera is the first
        /// enabled one tagged MainCamera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();

        public static Camera[] allCameras =>
            Engine.Live.OfType<Camera>().Where(c => c.enabled && c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.Keys.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => Engine.Keys.TryGetValue(key, out int f) && f == Time.frameCount;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
    }

    public static class Resources
    {
        /// <summary>
        /// Only live components are found, so GameObjects, meshes, materials and other assets never
        /// are; Unity returns every loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live.OfType<T>().ToArray();
    }

    /// <summary>
    /// Not Unity's: the stand-in's own entry, through which the host runs frames and presses keys.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal static readonly Dictionary<KeyCode, int> Keys = new Dictionary<KeyCode, int>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<string> drawn = new List<string>();

        /// <summary>Text that GUI.Box and GUI.Label drew in the last frame.</summary>
        public static IReadOnlyList<string> ScreenText => drawn;

        /// <summary>One frame of 1/60 s: FixedUpdate, Update, then OnGUI on every enabled MonoBehaviour.</summary>
        public static void Frame()
        {
            const float dt = 1f / 60f;
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime = Time.time;
            Time.realtimeSinceStartup = Time.time;
            // FixedUpdate runs exactly once per frame here, while Unity runs it zero or more times
            // per frame in steps of fixedDeltaTime; LateUpdate and Start are never sent.
            SendAll("FixedUpdate");
            SendAll("Update");
            drawn.Clear();
            SendAll("OnGUI");
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Frame();
        }

        /// <summary>The key is down from the next frame on; GetKeyDown is true in that frame only.</summary>
        public static void KeyDown(KeyCode key)
        {
            if (!Keys.ContainsKey(key)) Keys[key] = Time.frameCount + 1;
        }

        public static void KeyUp(KeyCode key) => Keys.Remove(key);

        /// <summary>Destroys every object and sets the clock and the keys back to the start.</summary>
        public static void Reset()
        {
            foreach (Component c in Live.ToArray()) Object.Destroy(c);
            Keys.Clear();
            drawn.Clear();
            Time.frameCount = 0;
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Physics.queriesHitBackfaces = false;
        }

        internal static void Draw(string text) => drawn.Add(text);

        static void SendAll(string message)
        {
            foreach (Component c in Live.ToArray())
            {
                if (c is MonoBehaviour m && m.enabled && m.gameObject.activeInHierarchy && Live.Contains(c))
                    Send(c, message);
            }
        }

        // Calls a message method by name, private ones included; an exception is printed, as Unity logs it.
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[exception] " + e.InnerException); }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // ---- Physics: the scene's BoxColliders taken as axis-aligned boxes ----

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal Vector3 Min(Vector3 at) => at + center - Half;
        internal Vector3 Max(Vector3 at) => at + center + Half;
        Vector3 Half => new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool queriesHitBackfaces;

        /// <summary>
        /// Only enabled BoxColliders count, as boxes aligned to the axes. Rotation and localScale
        /// are ignored, and every query below also ignores layerMask and queryTriggerInteraction,
        /// all of which Unity honours.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes =>
            Engine.Live.OfType<BoxCollider>().Where(b => b.enabled && b.gameObject.activeInHierarchy);

        // The nearest hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (BoxCollider b in Boxes)
            {
                if (RayBox(b, origin, direction, maxDistance, out RaycastHit h) && (!found || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        // One hit per box, in no particular order.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (BoxCollider b in Boxes)
            {
                if (n >= results.Length) break;
                if (RayBox(b, origin, direction, maxDistance, out RaycastHit h)) results[n++] = h;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (BoxCollider b in Boxes)
            {
                if (n >= results.Length) break;
                Vector3 at = b.transform.position;
                // A sphere hits a box when the box point closest to its centre lies within the
                // radius. For example, a box spanning x from 0 to 2 and a centre at x 3 with
                // radius 1 gives a squared gap of 1, so it counts.
                if ((Closest(b.Min(at), b.Max(at), position) - position).sqrMagnitude <= radius * radius) results[n++] = b;
            }
            return n;
        }

        // Sphere against box only: the shortest move of A that takes it out of B.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (!(colliderA is SphereCollider s) || !(colliderB is BoxCollider b)) return false;
            Vector3 min = b.Min(positionB), max = b.Max(positionB);
            Vector3 q = Closest(min, max, positionA);
            Vector3 d = positionA - q;
            float m = d.magnitude;
            if (m > 1e-6f)
            {
                if (m >= s.radius) return false;
                direction = d / m;
                distance = s.radius - m;
                return true;
            }
            // The centre is inside: leave through the nearest face.
            float best = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float toMin = Get(positionA, axis) - Get(min, axis), toMax = Get(max, axis) - Get(positionA, axis);
                if (toMin < best) { best = toMin; direction = Axis(axis, -1f); }
                if (toMax < best) { best = toMax; direction = Axis(axis, 1f); }
            }
            distance = best + s.radius;
            return true;
        }

        static bool RayBox(BoxCollider b, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            Vector3 at = b.transform.position;
            Vector3 min = b.Min(at), max = b.Max(at);
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int nearAxis = -1, farAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Get(origin, axis), d = Get(dir, axis), lo = Get(min, axis), hi = Get(max, axis);
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tNear) { tNear = t1; nearAxis = axis; }
                if (t2 < tFar) { tFar = t2; farAxis = axis; }
            }
            if (tFar < tNear || tFar < 0f) return false;
            float dist;
            Vector3 normal;
            if (tNear >= 0f)
            {
                dist = tNear;
                normal = Axis(nearAxis, -Math.Sign(Get(dir, nearAxis)));
            }
            else
            {
                // Starts inside: only the exit face, and only with backface hits on.
                if (!queriesHitBackfaces) return false;
                dist = tFar;
                normal = Axis(farAxis, Math.Sign(Get(dir, farAxis)));
            }
            if (dist > maxDistance) return false;
            hit = new RaycastHit { point = origin + dir * dist, normal = normal, distance = dist, collider = b };
            return true;
        }

        static Vector3 Closest(Vector3 min, Vector3 max, Vector3 p)
        {
            return new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
        }

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        static Vector3 Axis(int axis, float sign)
        {
            return new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
        }
    }

    // ---- Rendering: nothing is drawn; each part keeps what it is given ----

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Material material { get; set; }
        /// <summary>
        /// Both names share one material here, whereas Unity's material getter hands back a
        /// separate copy that belongs to this renderer.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];

        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public int[] triangles { get; private set; } = new int[0];

        public void MarkDynamic() { }
        public void RecalculateBounds() { }

        public void Clear()
        {
            vertices = new Vector3[0];
            normals = new Vector3[0];
            triangles = new int[0];
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, even one that does not exist, whereas Unity returns
        /// null when no shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int width;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; }

        /// <summary>
        /// This is always true, while Unity returns false for a property the material's shader does
        /// not have.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
    }

    // ---- IMGUI: what is drawn is recorded as text for the host to print ----

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize;
        public bool wordWrap;
        public bool richText;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text) => Engine.Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Draw(text);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
