// Stand-in for UnityEngine, the game engine: game objects with their components, vectors, time and keys that the
// host sets each frame, and physics in which the world is one flat ground plane at height 0 on the "terrain"
// layer, with nothing else in it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None = 0, G = 103, H = 104 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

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
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    // Set by the host at the start of each frame.
    public static class Time
    {
        /// <summary>
        /// Unity exposes these as read-only properties that the engine advances itself; here they
        /// are plain fields, so they change only when the host sets them.
        /// </summary>
        public static float unscaledTime;
        public static int frameCount;
    }

    public static class Input
    {
        // The keys that the host presses this frame.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public sealed class GameObject
    {
        public string name;
        public readonly Transform transform = new Transform();
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // As Unity does, a new component's Awake runs before AddComponent returns.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in components)
                if (component is T found) return found;
            return null;
        }

        // Calls the named message (Update, OnDestroy, ...) on every component that has it, public or not.
        public void SendMessage(string methodName)
        {
            // A component without the named method is skipped silently, whereas Unity's
            // SendMessage by default logs an error when no component receives the message.
            foreach (var component in components.ToArray()) Call(component, methodName);
        }

        public static void Destroy(GameObject obj)
        {
            // Destruction happens at once here, with OnDestroy run and the components dropped
            // before Destroy returns, while Unity defers it until after the current frame's
            // update.
            obj.SendMessage("OnDestroy");
            obj.components.Clear();
        }

        private static void Call(Component component, string methodName)
        {
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null) continue;
                // An exception thrown by the invoked method propagates to the caller here, whereas
                // Unity logs an exception from a message such as Update or Awake and carries on.
                try { method.Invoke(component, null); }
                catch (TargetInvocationException exception) { throw exception.InnerException; }
                return;
            }
        }
    }

    public class Component
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        // Nothing is simulated here, so there is no body to wake.
        public void WakeUp()
        {
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var name in layerNames)
            {
                var index = Array.IndexOf(Layers, name);
                if (index >= 0) mask |= 1 << index;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
    }

    public static class Physics
    {
        private static bool HitsGround(int layerMask) => (layerMask & LayerMask.GetMask("terrain")) != 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            direction = direction.normalized;
            if (!HitsGround(layerMask) || origin.y < 0f || direction.y >= 0f || origin.y / -direction.y > maxDistance) return false;
            hitInfo.point = origin + direction * (origin.y / -direction.y);
            hitInfo.normal = Vector3.up;
            return true;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return HitsGround(layerMask) && Math.Min(start.y, end.y) - radius < 0f;
        }
    }
}
