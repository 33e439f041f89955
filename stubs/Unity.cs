// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement), which
// can't be had here. It holds only the members that the plug-in, the game stand-in and the host
// call, and does their plain work in memory: no rendering, no physics. Scene content comes from
// SceneManager.BuildScene, and the host runs a frame with PlayerLoop.RunFrame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;

        public int GetInstanceID() => id;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destroys at once and only GameObjects: in this stub a component passed in is left in
        /// place, whereas Unity removes it, and Unity delays destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go == null) return;
            foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in go.components.ToArray()) c.SendMessage("OnDestroy");
            foreach (Component c in go.components) c.destroyed = true;
            go.destroyed = true;
            go.transform.SetParent(null);
            GameObject.All.Remove(go);
        }

        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keep = true;

        // Copies the object and its components, not its children.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Components are shallow MemberwiseClone copies and get no Awake call, while Unity
            // serializes each component into the copy and calls Awake on it.
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.activeSelf);
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                Component clone = (Component)c.MemberwiseClone();
                clone.id = ++nextId;
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.transform.position = position;
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;
        public string name;
        public bool activeSelf { get; private set; } = true;
        // Every object gets a RectTransform, which is a Transform, so UI code finds one too.
        public Transform transform { get; } = new RectTransform();

        public GameObject(string name)
        {
            this.name = name;
            transform.gameObject = this;
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            // Only Awake is sent: OnEnable and Start, which Unity also calls, never run in this
            // stub.
            c.SendMessage("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive children are included here, while Unity's GetComponentsInChildren skips them
        /// unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
            => gameObject.components.OfType<T>().Concat(transform.children.SelectMany(t => t.GetComponentsInChildren<T>())).ToArray();

        // Calls a message method such as Awake or Update, public or not, as the engine does.
        internal void SendMessage(string method)
        {
            string key = GetType().FullName + "." + method;
            if (!Messages.TryGetValue(key, out MethodInfo m))
                Messages[key] = m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localEulerAngles;

        public Vector3 position
        {
            // Parent rotation and scale are ignored in this stub, unlike Unity, where world
            // position goes through the parent's full transform.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void Rotate(float x, float y, float z) => localEulerAngles = localEulerAngles + new Vector3(x, y, z);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        // Each renderer holds its own copy, as reading Renderer.material gives in Unity.
        public Material material = new Material();
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Color color;

        public bool HasProperty(string name) => colors.ContainsKey(name);
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public class Shader
    {
        /// <summary>
        /// Any name gives a new Shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader();
    }

    public class Font : Object
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public bool isKinematic;
        public bool useGravity = true;
    }

    public struct ContactPoint
    {
        public Vector3 normal;
    }

    public class Collision
    {
        public GameObject gameObject;
        public ContactPoint[] contacts;

        public Collision(GameObject other, Vector3 normal)
        {
            gameObject = other;
            contacts = new[] { new ContactPoint { normal = normal } };
        }
    }

    public static class Physics
    {
        // The game's own gravity setting.
        public static Vector3 gravity = new Vector3(0f, -40f, 0f);
    }

    public static class Time
    {
        public static float deltaTime;
    }

    public static class PlayerLoop
    {
        // One frame: Update on each active, enabled behaviour.
        public static void RunFrame(float deltaTime)
        {
            // Only Update is sent, and velocities never move anything, unlike Unity's frame, which
            // also runs physics, FixedUpdate and LateUpdate.
            Time.deltaTime = deltaTime;
            foreach (GameObject go in GameObject.All.ToArray())
            {
                foreach (Behaviour b in go.components.OfType<Behaviour>().ToArray())
                {
                    if (go != null && go.activeInHierarchy && b.enabled) b.SendMessage("Update");
                }
            }
        }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => GameObject.All.SelectMany(go => go.components.OfType<T>()).ToArray();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float f) => Math.Max(0f, Math.Min(1f, f));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 0f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Reflect(Vector3 v, Vector3 normal) => v - normal * (2f * (v.x * normal.x + v.y * normal.y + v.z * normal.z));

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 toTarget = target - current;
            return toTarget.magnitude <= maxDistanceDelta ? target : current + toTarget.normalized * maxDistanceDelta;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new Color(1f, 0f, 0f, 1f);
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum FontStyle { Bold }
    public enum TextAnchor { MiddleRight }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
    }

    public class Image : Behaviour
    {
        public Color color;
    }

    public class Text : Behaviour
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public Color color;
        public bool supportRichText;
        public string text = "";
    }

    public class Shadow : Behaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        // Stands in for the scene assets: the game stand-in makes a scene's objects by its name.
        public static Action<string> BuildScene;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// The scene is swapped during this call, while Unity's LoadScene completes it on the next
        /// frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            if (active.name != null) sceneUnloaded?.Invoke(active);
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go != null && !go.keep && go.transform.parent == null) Object.Destroy(go);
            }
            active = new Scene { name = sceneName };
            BuildScene?.Invoke(sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
