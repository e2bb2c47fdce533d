// Stand-in for the Unity engine (UnityEngine, Unity.Collections): only the members the plug-in,
// the stand-in mods and the example host use. Objects live in one scene list; AddComponent runs
// Awake and Start at once, Destroy runs OnDestroy. There is no geometry, so nothing blocks a ray.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace UnityEngine
{
    /// <summary>
    /// No equality operator is defined, so a destroyed object still compares unequal to null,
    /// unlike Unity, where destroyed objects compare equal to null.
    /// </summary>
    public class Object
    {
        private static int lastId;
        private static readonly List<Component> scene = new();
        private int instanceId = ++lastId;
        public string name = "";

        public int GetInstanceID() => instanceId;

        public static T[] FindObjectsOfType<T>() where T : Object
            => scene.OfType<T>().Where(found => found is not Component c || c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// The copy keeps the original's name, unlike Unity, which appends "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        /// <summary>
        /// Destruction happens immediately, unlike Unity, which completes it at the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            var parts = target is GameObject owner ? owner.components.ToArray() : new[] { (Component)target };
            foreach (var part in parts)
            {
                Send(part, "OnDestroy");
                part.gameObject.components.Remove(part);
                scene.Remove(part);
            }
        }

        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++lastId;
            return copy;
        }

        internal static void Register(Component part) => scene.Add(part);

        // Calls a lifecycle message (Awake, Start, OnDestroy) declared anywhere in the class chain.
        internal static void Send(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException error) { throw error.InnerException!; }
                return;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var part = (Component)Activator.CreateInstance(type, true)!;
            Attach(part);
            Send(part, "Awake");
            Send(part, "Start");
            return part;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        private void Attach(Component part)
        {
            part.gameObject = this;
            components.Add(part);
            Register(part);
        }

        internal override Object Clone()
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.position = transform.position;
            copy.transform.forward = transform.forward;
            // Cloned components keep references to the original's objects, unlike Unity, which
            // remaps references within the copied hierarchy.
            foreach (var part in components.Where(part => part is not Transform)) copy.Attach((Component)part.Clone());
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        /// <summary>Angle in degrees; 0 when either vector has no length.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            var lengths = from.magnitude * to.magnitude;
            return lengths < 1e-15f ? 0 : MathF.Acos(Math.Clamp(Dot(from, to) / lengths, -1, 1)) * 180 / MathF.PI;
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => false;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, int> integers = new();
        public int GetInteger(string name) => integers.TryGetValue(name, out var value) ? value : 0;
        public void SetInteger(string name, int value) => integers[name] = value;
    }

    public sealed class ParticleSystem : Component
    {
        public bool isEmitting { get; private set; }
        public void Play() => isEmitting = true;
    }

    public sealed class CharacterController : Component
    {
        public bool isGrounded = true;
    }

    public sealed class Coroutine
    {
    }

    public class ScriptableObject : Object
    {
    }
}
