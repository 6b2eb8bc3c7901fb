// Stand-in for the Unity engine (UnityEngine). Only the members that the plug-in and the other
// stand-ins call, doing the engine's work in plain C#: objects and components in hierarchies,
// Instantiate with reference remapping, Awake/Update/OnDestroy, frames and time, and maths in
// Unity's conventions (degrees, Euler order Z, X, Y, left-handed). There is no renderer: meshes,
// materials and textures only keep their data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using N = System.Numerics;

namespace UnityEngine
{
    /// <summary>
    /// Unlike UnityEngine.Object, == and null checks are not overloaded here, so a destroyed object
    /// does not compare equal to null; only the destroyed flag marks it.
    /// </summary>
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, (position, rotation));

        // Copies the whole hierarchy with every component's fields; a field that refers to an object
        // inside the copied hierarchy is pointed at its copy. Awake runs once the copy is in place, and
        // only when it is active in the hierarchy (a copy under an inactive prefab container stays inert).
        private static T Clone<T>(T original, Transform parent, (Vector3, Quaternion)? pose) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            if (pose.HasValue) (copy.transform.localPosition, copy.transform.localRotation) = pose.Value;
            foreach (var pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.Wake();
            return (T)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Where(c => !(c is Transform)))
            {
                map[component] = copy.Attach(component.GetType());
            }
            foreach (Transform child in source.transform)
            {
                CopyHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>
        /// This copies every instance field, private ones too, and shares lists and arrays with the
        /// original, whereas Unity copies only serialized fields and gives the copy its own lists
        /// and arrays.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(from);
                    field.SetValue(to, value is Object inner && map.TryGetValue(inner, out Object mapped) ? mapped : value);
                }
            }
        }

        /// <summary>
        /// Only OnDestroy is called here; Unity calls OnDisable first.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            if (obj is Component component)
            {
                component.Remove();
                return;
            }
            var gameObject = (GameObject)obj;
            gameObject.transform.SetParent(null, false);
            foreach (GameObject part in gameObject.Hierarchy().Reverse().ToList())
            {
                foreach (Component c in part.components.ToList()) c.Remove();
                part.destroyed = true;
                GameObject.All.Remove(part);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation here runs only Awake; Unity also calls OnEnable and OnDisable on activation
        /// changes and on AddComponent, which this stub never does.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        internal void SetActiveSilently(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Attach(type);
            if (activeInHierarchy) component.Wake();
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }

        internal IEnumerable<GameObject> Hierarchy() =>
            new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.Hierarchy()));

        // Awake runs once for each component of every active part, root first, in component order.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (GameObject part in Hierarchy().Where(g => g.activeInHierarchy).ToList())
            {
                foreach (Component component in part.components.ToList()) component.Wake();
            }
        }

        /// <summary>
        /// Every primitive gets a BoxCollider here, whereas Unity gives a sphere a SphereCollider
        /// and a cylinder a CapsuleCollider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            Mesh mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero,
                type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one) };
            primitive.AddComponent<MeshFilter>().sharedMesh = mesh;
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>().size = mesh.bounds.size;
            return primitive;
        }
    }

    public class Component : Object
    {
        private bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        // A component's name is its object's name.
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (awake || destroyed) return;
            awake = true;
            if (this is MonoBehaviour behaviour) MonoBehaviour.Live.Add(behaviour);
            Call("Awake");
        }

        internal void Remove()
        {
            destroyed = true;
            gameObject.components.Remove(this);
            if (this is MonoBehaviour behaviour) MonoBehaviour.Live.Remove(behaviour);
            if (awake) Call("OnDestroy");
        }

        // Message methods are found by name, private ones included, as the engine does.
        internal void Call(string message)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new();
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>
        /// Only the world position is kept when worldPositionStays is true; Unity keeps the world
        /// rotation and scale as well.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = worldPositionStays ? position : default;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties;
        private readonly HashSet<string> keywords;

        public Material(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = propertyNames.ToDictionary(p => p, p => (object)null);
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => properties.ContainsKey(property);
        // As with a shader, a property the material does not have is not added.
        private void Set(string property, object value)
        {
            if (HasProperty(property)) properties[property] = value;
        }
        public void SetTexture(string property, Texture value) => Set(property, value);
        public void SetColor(string property, Color value) => Set(property, value);
        public void SetFloat(string property, float value) => Set(property, value);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private Color32[] pixels;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Pixel count does not match the texture size.");
            pixels = (Color32[])colors.Clone();
        }

        public Color32[] GetPixels32()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
            return (Color32[])pixels.Clone();
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => readable = !makeNoLongerReadable;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        // There is no renderer, so only the texture is kept.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        internal N.Vector3 Numerics => new(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 delta = target - current;
            float distance = delta.magnitude;
            return distance <= maxDistanceDelta || distance == 0f ? target : current + delta * (maxDistanceDelta / distance);
        }

        public override string ToString() => FormattableString.Invariant($"({x:0.000}, {y:0.000}, {z:0.000})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new(0f, 0f, 0f, 1f);
        internal N.Quaternion Numerics => new(x, y, z, w);
        private static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

        // Unity applies Z, then X, then Y; yaw-pitch-roll composes in that same order.
        public static Quaternion Euler(Vector3 euler) => From(N.Quaternion.CreateFromYawPitchRoll(
            euler.y * Mathf.Deg2Rad, euler.x * Mathf.Deg2Rad, euler.z * Mathf.Deg2Rad));

        // Reads the Z, X, Y angles back from the rotation matrix, each in 0..360.
        public Vector3 eulerAngles
        {
            get
            {
                N.Matrix4x4 m = N.Matrix4x4.CreateFromQuaternion(N.Quaternion.Normalize(Numerics));
                float sinX = Math.Max(-1f, Math.Min(1f, -m.M32));
                float ax = (float)Math.Asin(sinX), ay, az = 0f;
                if (Math.Abs(sinX) < 0.9999f)
                {
                    ay = (float)Math.Atan2(m.M31, m.M33);
                    az = (float)Math.Atan2(m.M12, m.M22);
                }
                else
                {
                    ay = (float)Math.Atan2(sinX > 0 ? m.M21 : -m.M21, m.M11);
                }
                return new Vector3(Degrees(ax), Degrees(ay), Degrees(az));
            }
        }

        private static float Degrees(float radians)
        {
            // Angles are rounded to four decimals here; Unity's eulerAngles is not rounded.
            float degrees = (float)Math.Round(radians * Mathf.Rad2Deg, 4) % 360f;
            return degrees < 0f ? degrees + 360f : degrees + 0f; // + 0 turns -0 into 0
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(N.Quaternion.Dot(a.Numerics, b.Numerics)), 1f);
            return (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float angle = Angle(from, to);
            return angle <= maxDegreesDelta ? to : From(N.Quaternion.Slerp(from.Numerics, to.Numerics, maxDegreesDelta / angle));
        }
    }

    public struct Matrix4x4
    {
        // Held in System.Numerics' row-vector form, so Unity's a * b is b * a here.
        private N.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new()
        {
            m = N.Matrix4x4.CreateScale(scale.Numerics) * N.Matrix4x4.CreateFromQuaternion(rotation.Numerics) *
                N.Matrix4x4.CreateTranslation(position.Numerics)
        };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { m = b.m * a.m };

        public Matrix4x4 inverse
        {
            get
            {
                N.Matrix4x4.Invert(m, out N.Matrix4x4 inverted);
                return new Matrix4x4 { m = inverted };
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.Numerics, m));
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) => (this.center, this.size) = (center, size);

        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color black => new(0f, 0f, 0f);
        /// <summary>
        /// Exact comparison here; Unity's Color == treats colours within a tiny tolerance as equal.
        /// </summary>
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object obj) => obj is Color other && Equals(other);
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int Abs(int value) => Math.Abs(value);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        public static float time { get; private set; }
        /// <summary>
        /// There is no time scale here, so time and unscaledTime always advance together.
        /// </summary>
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        // One frame: time moves on, then every live, enabled behaviour on an active object updates.
        public static void RunFrame(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in MonoBehaviour.Live.ToList())
            {
                // Start is never called in this stub; Unity calls it once before a behaviour's
                // first Update.
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call("Update");
            }
        }
    }

    /// <summary>
    /// FindObjectsOfTypeAll here finds only components on game objects; Unity's also returns assets
    /// such as materials, meshes and textures.
    /// </summary>
    public static class Resources
    {
        // As in the engine, inactive objects and prefabs are included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.All.ToList().SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum KeyCode { Escape, LeftShift, RightShift, LeftAlt, RightAlt }
    public enum PrimitiveType { Sphere, Cylinder, Cube }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
}
