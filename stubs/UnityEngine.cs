// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): only the members that the plug-in
// calls, with plain behaviour. No rendering, physics or scene loading.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private string objectName = "";
        private bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null and converts to false, as in the engine.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Live(a), Live(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => Live(value) is not null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        private static Object Live(Object value) => value is null || value.destroyed ? null : value;

        /// <summary>
        /// Destroys at once: a GameObject takes its children and components down with it, and each
        /// MonoBehaviour's OnDestroy runs.
        /// </summary>
        public static void Destroy(Object target)
        {
            // Unity holds back the actual destruction until after the current Update loop, so the
            // object still reads as alive for the rest of that frame. Here it reads as destroyed
            // as soon as this returns.
            if (!target) return;
            target.destroyed = true;
            if (target is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
            }
            else if (target is Component component)
            {
                Component.All.Remove(component);
                if (component is MonoBehaviour) Component.Call(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Only components are ever put in All, so asking for GameObject gives an empty array,
        /// whereas Unity finds GameObjects too; the sort mode is ignored.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Component.All.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        public Transform transform { get; }

        /// <summary>
        /// Creates the component, attaches it and calls its Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component); Component.All.Add(component);
            Component.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Calls the named method on each component that has one: how the host runs a frame.
        /// </summary>
        public void SendMessage(string methodName) { foreach (var component in components.ToArray()) Component.Call(component, methodName); }
    }

    public class Component : Object
    {
        internal static readonly List<Component> All = new();
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal static void Call(Component component, string methodName) =>
            component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        private Transform parent;
        internal readonly List<Transform> children = new();
        public Vector3 position;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Unity's Find also takes a slash-separated path to a deeper descendant, but this one
        /// matches direct children by name only.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (var current = this; current != null; current = current.parent) if (current == other) return true;
            return false;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
    }

    /// <summary>
    /// The host advances unscaledTime.
    /// </summary>
    public static class Time { public static float unscaledTime; }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
    }
}

namespace UnityEngine.UI
{
    public sealed class Button : MonoBehaviour { public bool interactable = true; }
    public sealed class Image : MonoBehaviour { public Color color = Color.white; }
}

namespace TMPro
{
    public sealed class TMP_Text : UnityEngine.MonoBehaviour { public UnityEngine.Color color = UnityEngine.Color.white; }
}
