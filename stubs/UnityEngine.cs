// Stand-in for the Unity engine's core: objects that compare equal to null once destroyed, game
// objects with a yaw-only transform hierarchy, components and behaviours, the maths types, Time,
// scenes and events, and Host, which does the engine's part for the host: it steps a frame,
// calling every live MonoBehaviour's Update, and clears the world between runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextInstanceId = 1000;
        internal static readonly List<Object> Live = new();
        private readonly int _instanceId;
        internal bool Destroyed;

        public Object()
        {
            _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
            Live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        private static bool IsNull(Object o) => o is null || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object obj) => obj is Object o ? this == o : obj is null && IsNull(this);
        public override int GetHashCode() => _instanceId;
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().Name})";

        /// <summary>Destroys at once: OnDestroy runs, and the object compares equal to null from then on.</summary>
        public static void Destroy(Object obj)
        {
            // Unity only marks the object here and destroys it after the current Update loop,
            // before rendering. This stub runs OnDestroy and detaches the object at once, so the
            // object already compares equal to null on the next line.
            if (IsNull(obj)) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        internal static IEnumerable<T> Found<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => !o.Destroyed && (includeInactive || o is not Component c || c.gameObject.activeInHierarchy)).ToList();

        public static T FindObjectOfType<T>() where T : Object => Found<T>(false).FirstOrDefault();

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppReferenceArray<T>(Found<T>(false).ToArray());
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new Il2CppReferenceArray<T>(Object.Found<T>(true).ToArray());
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        /// <summary>
        /// When the state changes, Unity also calls OnDisable or OnEnable on the object's
        /// behaviours. This stub only sets the flag, which activeInHierarchy and Host.RunFrame then
        /// read.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        private void Attach(Component component)
        {
            component.GameObjectOf = this;
            Components.Add(component);
        }

        /// <summary>
        /// Unity runs Awake, and OnEnable for an active and enabled behaviour, on a newly added
        /// component. Neither AddComponent here runs either of them.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            return component;
        }

        /// <summary>Adds a component of an IL2CPP type; an injected type must have been registered first.</summary>
        public Component AddComponent(Il2CppSystem.Type componentType)
        {
            var type = componentType.ManagedType;
            if (type.Assembly != typeof(Object).Assembly && !ClassInjector.IsTypeRegisteredInIl2Cpp(type))
                throw new InvalidOperationException($"{type.FullName} is not registered in IL2CPP; call ClassInjector.RegisterTypeInIl2Cpp first.");
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        public T GetComponent<T>() where T : class => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        internal IEnumerable<T> InChildren<T>(bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in Components.Where(c => !c.Destroyed).OfType<T>()) yield return c;
            foreach (var child in transform.Children.ToList())
                foreach (var c in child.gameObject.InChildren<T>(includeInactive)) yield return c;
        }

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToList()) child.gameObject.OnDestroyed();
            foreach (var component in Components.ToList()) component.OnDestroyed();
            transform.parent?.Children.Remove(transform);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject GameObjectOf;

        public GameObject gameObject => GameObjectOf;
        public Transform transform => GameObjectOf.transform;
        public override string name { get => GameObjectOf?.name ?? string.Empty; set { if (GameObjectOf != null) GameObjectOf.name = value; } }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            gameObject.InChildren<T>(includeInactive).FirstOrDefault();

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            base.OnDestroyed();
            GameObjectOf?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Unity calls OnEnable or OnDisable when this changes. Here it is a plain flag, read
        /// through isActiveAndEnabled.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Update and OnDestroy are found by name, as the engine does.</summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>
        /// Unity's public SendMessage reaches every MonoBehaviour on the game object. This internal
        /// one calls a parameterless method on this behaviour only. It caches the lookup per type
        /// and name, and caches a miss as null, so a later call with that name does nothing.
        /// </summary>
        internal void SendMessage(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            method?.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            if (Destroyed) return;
            SendMessage("OnDestroy");
            base.OnDestroyed();
        }
    }

    /// <summary>
    /// Unity's Transform has a full 3D rotation and a scale. Here a transform holds only a yaw
    /// around the world up axis, so parenting, TransformPoint and the direction vectors ignore
    /// pitch, roll and scale.
    /// </summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        private float _localYaw;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        private float Yaw => (_parent == null ? 0f : _parent.Yaw) + _localYaw;

        public Vector3 eulerAngles
        {
            get => new Vector3(0f, ((Yaw % 360f) + 360f) % 360f, 0f);
            // Only y is kept. Setting (30, 90, 0) gives a yaw of 90 and reads back as (0, 90, 0),
            // where Unity would keep the 30 of pitch.
            set => _localYaw = value.y - (_parent == null ? 0f : _parent.Yaw);
        }

        public Vector3 right => Rotate(Yaw, new Vector3(1f, 0f, 0f));
        public Vector3 forward => Rotate(Yaw, new Vector3(0f, 0f, 1f));
        public Vector3 up => Vector3.up;

        public Vector3 TransformPoint(Vector3 local) => position + Rotate(Yaw, local);
        public Vector3 InverseTransformPoint(Vector3 world) => Rotate(-Yaw, world - position);

        private static Vector3 Rotate(float yawDegrees, Vector3 v)
        {
            var r = yawDegrees * Mathf.Deg2Rad;
            float cos = MathF.Cos(r), sin = MathF.Sin(r);
            return new Vector3(v.x * cos + v.z * sin, v.y, -v.x * sin + v.z * cos);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldYaw = Yaw;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            _localYaw = worldYaw - (_parent == null ? 0f : _parent.Yaw);
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>A direct child by name.</summary>
        public Transform Find(string n) => Children.FirstOrDefault(c => c.gameObject.name == n);

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's part for the host: a frame step, and a clean world between runs.</summary>
    public static class Host
    {
        /// <summary>Advances the clock and calls Update on every live, active and enabled MonoBehaviour.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var behaviour in Object.Found<MonoBehaviour>(false).ToList())
                if (!behaviour.Destroyed && behaviour.isActiveAndEnabled) behaviour.SendMessage("Update");
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < count; i++) RunFrame(deltaTime);
        }

        /// <summary>Destroys every object of the world, as leaving it does.</summary>
        public static void DestroyWorld()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
            foreach (var o in Object.Live.ToList()) Object.Destroy(o);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public class AnimationCurve : Il2CppSystem.Object
    {
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public static class LayerMask
    {
        // The project's layer table.
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Terrain", "Interior" };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Layers, layerName);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent : Il2CppSystem.Object
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (var listener in _listeners.ToList()) listener(); }
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>
        /// In Unity, a Single load also unloads the open scenes and destroys their objects before
        /// sceneLoaded fires. The LoadScene below does neither.
        /// </summary>
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The world stays as the host built it; loading raises sceneLoaded with the scene's name.</summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
