// Stand-in for the Unity engine: a plain stand-in, not the engine rebuilt. It holds the members
// that the plug-in calls and a frame loop (Time.Advance) and scene loading (SceneManager.LoadScene)
// for the host, so that the plug-in's own code runs here as it does in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        private static bool Live(Object obj) => obj is { destroyed: false };
        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Live(a) || Live(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => Live(obj);

        /// <summary>
        /// Destruction is immediate, and the object leaves every lookup at once; Unity defers
        /// destroying until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.transform.parent) go.transform.parent.children.Remove(go.transform);
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                GameObject.all.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                (component as MonoBehaviour)?.Send("OnDestroy");
            }
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).kept = true;

        public static T[] FindObjectsOfType<T>() where T : Object => GameObject.all.SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool kept;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is sent on adding; Start and OnEnable, which Unity also calls, are never
            // sent here.
            var component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : Component => GetComponent<T>() ?? transform.parent?.gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        // The engine calls a behaviour's private messages (Awake, Update, ...) by name.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Vector3 localScale = new(1f, 1f, 1f);
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }

        /// <summary>
        /// World position is the parent's position plus the local one, ignoring the parent's
        /// rotation and scale, unlike Unity.
        /// </summary>
        public Vector3 position
        {
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo) => localRotation *= Quaternion.AngleAxis(angle, axis);
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first Camera found, whereas Unity's Camera.main picks the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Renderer : Component
    {
        private Dictionary<string, Color> block = new();
        public Material material;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.colors = new(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.colors);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new();

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var value) ? value : default;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, whereas Unity returns null for a name it can't find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    // Nothing renders here, so a material only takes its settings.
    public sealed class Material : Object
    {
        public Color color;

        public Material(Shader shader) { }

        public bool HasProperty(string name) => name == "_Color" || name == "_EmissionColor";
        public void EnableKeyword(string keyword) { }
        public void SetColor(string name, Color value) { }
    }

    public sealed class Texture2D : Object
    {
        public FilterMode filterMode;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }

        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Reads the size from the PNG header (IHDR width and height, big-endian).
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Any data of at least 24 bytes returns true and no pixels are read, whereas Unity
            // decodes the image and returns false on data it can't decode.
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public sealed class TextMesh : Component
    {
        public string text;
        public int fontSize;
        public float characterSize;
        public Color color;
        public TextAnchor anchor;
        public TextAlignment alignment;
    }

    public enum PrimitiveType { Cube }
    public enum Space { Self }
    public enum TextAnchor { MiddleCenter }
    public enum TextAlignment { Center }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => default;
        public static Vector3 up => new(0f, 1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float half = angle * MathF.PI / 360f, scale = MathF.Sin(half) / axis.magnitude;
            return new(axis.x * scale, axis.y * scale, axis.z * scale, MathF.Cos(half));
        }

        // The engine's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, new(1f, 0f, 0f)) * AngleAxis(z, new(0f, 0f, 1f));
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color cyan => new(0f, 1f, 1f);
        public static Color blue => new(0f, 0f, 1f);
        public static Color magenta => new(1f, 0f, 1f);

        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public record struct Rect(float x, float y, float width, float height);

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static class Time
    {
        public static float deltaTime => 0.02f;
        public static float fixedTime { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>
        /// Host: runs the frame loop for the given seconds, one 0.02 s step a frame. Each step calls
        /// FixedUpdate, then Update, then LateUpdate of every live behaviour.
        /// </summary>
        public static void Advance(float seconds)
        {
            // deltaTime is a fixed 0.02, so 0.9 s rounds to 45 frames, and FixedUpdate runs
            // exactly once per frame; Unity varies frame time and may run FixedUpdate zero or
            // several times in a frame.
            for (int frame = (int)MathF.Round(seconds / deltaTime); frame > 0; frame--)
            {
                fixedTime += deltaTime;
                unscaledTime += deltaTime;
                foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                    foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                        if (behaviour) behaviour.Send(message);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public record struct Scene(string name, int handle);

    public static class SceneManager
    {
        private static Scene active = new("", 0);
        public static Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Host: destroys every object not kept by DontDestroyOnLoad and makes a new scene active.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // The scene changes at once, whereas Unity's LoadScene completes on the next frame.
            foreach (var go in GameObject.all.ToArray())
                if (!go.kept && go.transform.parent == null) Object.Destroy(go);
            var previous = active;
            active = new Scene(sceneName, previous.handle + 1);
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    // No asset catalog here: every load completes empty.
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) => default;
    }

    public struct AsyncOperationHandle<T>
    {
        public T WaitForCompletion() => default;
    }
}
