// Stand-in for Unity, the game's engine (UnityEngine): not the engine, only the members that Real Worlds, its
// example and its tests use, each doing the plain work they need. The engine's calls to a behaviour (Start,
// Update) are made by whoever plays the engine: the example or a test.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Removes a component from its object, or a whole object from its parent.</summary>
        public static void Destroy(Object o)
        {
            // Unity defers destruction to the end of the frame and then lets the object compare
            // equal to null; this stub acts at once, and a destroyed game object only leaves its
            // parent, keeping its components.
            if (o is GameObject go) go.transform.parent = null;
            else if (o is Component c) c.gameObject.components.Remove(c);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds the component and calls its Awake, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() { return GetComponents<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }

        /// <summary>This object's components of the type, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, as nothing in this stub is ever inactive; in Unity,
            // false skips inactive objects.
            var all = new List<T>(GetComponents<T>());
            foreach (var child in transform.children.ToArray()) all.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return all.ToArray();
        }

        /// <summary>The first component of the type on this object or on the nearest parent holding one.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform over;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get { return over; }
            // Unity's parent setter keeps the world position by changing the local one; this stub
            // keeps localPosition and localRotation, so the world position moves with the new
            // parent.
            set { over?.children.Remove(this); over = value; value?.children.Add(this); }
        }
        public Quaternion rotation { get { return over == null ? localRotation : over.rotation * localRotation; } }
        /// <summary>The position in the world, through the parents.</summary>
        public Vector3 position { get { return over == null ? localPosition : over.position + over.rotation * localPosition; } }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this * (1 / m) : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        /// <summary>
        /// Exact comparison, unlike Unity, whose == treats vectors closer than about 1e-5 as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3 v && v == this; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        /// <summary>The turn that takes one direction to the other.</summary>
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized, c = Vector3.Cross(a, b);
            var q = new Quaternion(c.x, c.y, c.z, 1 + Vector3.Dot(a, b));
            float m = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>A turn of the angle, in degrees, about the axis.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double half = angle * Math.PI / 360;
            Vector3 v = axis.normalized * (float)Math.Sin(half);
            return new Quaternion(v.x, v.y, v.z, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color black { get { return new Color(0, 0, 0, 1); } }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }

    public static class Debug
    {
        /// <summary>
        /// Unity sends the message to its console and log file; this stub writes it to standard
        /// output, which the tests redirect to catch it.
        /// </summary>
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public class Shader : Object
    {
        private static readonly List<Shader> had = new List<Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>A shader the game has from now on, under its name.</summary>
        public Shader(string name) { this.name = name; had.Add(this); }

        public static Shader Find(string name) { return had.Find(s => s.name == name); }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Texture : Object { }

    /// <summary>A material holds the properties that were set on it, by their ids.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// True only for properties set on this material, whereas Unity answers whether the
        /// material's shader has the property.
        /// </summary>
        public bool HasProperty(int id) { return properties.ContainsKey(id); }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return properties.TryGetValue(id, out object t) ? t as Texture : null; }
        public void SetTexture(string name, Texture t) { SetTexture(Shader.PropertyToID(name), t); }
        public void SetTexture(int id, Texture t) { properties[id] = t; }
        public void SetColor(string name, Color c) { properties[Shader.PropertyToID(name)] = c; }
        public void SetFloat(string name, float f) { properties[Shader.PropertyToID(name)] = f; }
    }

    public class MeshRenderer : Component
    {
        private Material[] materials = new Material[0];
        /// <summary>The getter hands back a copy of the array, as the engine's does.</summary>
        public Material[] sharedMaterials { get { return (Material[])materials.Clone(); } set { materials = (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return materials.Length > 0 ? materials[0] : null; } }
    }

    public static class Time
    {
        /// <summary>
        /// Read anew on every call, whereas Unity's unscaledTime holds the time at the start of the
        /// current frame.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>Real seconds since the start.</summary>
        public static float unscaledTime { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    public static class Application
    {
        /// <summary>The platform of the system this runs on.</summary>
        public static RuntimePlatform platform
        {
            get
            {
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT: return RuntimePlatform.WindowsPlayer;
                    case PlatformID.MacOSX: return RuntimePlatform.OSXPlayer;
                    default: return RuntimePlatform.LinuxPlayer;
                }
            }
        }
    }

    public class GUILayoutOption { }

    public static class GUILayout
    {
        /// <summary>The label's text, on standard output.</summary>
        public static void Label(string text, params GUILayoutOption[] options) { Console.WriteLine(text); }
    }
}
