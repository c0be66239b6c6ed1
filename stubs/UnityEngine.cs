// Stand-in for the Unity engine (UnityEngine.dll), which is not to be had here: a plain
// replacement with only the members the mod and its host call. GameObjects, components with
// their Awake/OnDestroy messages, a real clock and random numbers; no rendering or physics.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public Vector2 normalized
        {
            get
            {
                var length = (float)Math.Sqrt(x * x + y * y);
                return length > 1e-5f ? new Vector2(x / length, y / length) : zero;
            }
        }
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector2 other && this == other;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    // Nothing here renders, so a rotation carries nothing.
    public struct Quaternion
    {
        public static Quaternion Euler(float x, float y, float z) => default;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Cos(float f) => (float)Math.Cos(f);
    }

    public static class Random
    {
        static readonly System.Random Rng = new System.Random();
        public static float value => (float)Rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? Rng.Next(min, max) : min;
        public static Vector2 insideUnitCircle
        {
            get
            {
                var angle = value * 2.0 * Math.PI;
                var radius = Math.Sqrt(value);
                return new Vector2((float)(radius * Math.Cos(angle)), (float)(radius * Math.Sin(angle)));
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        public string name;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone keeps the original's name and is always active, unlike Unity, which
            // appends "(Clone)" and keeps an inactive original's clone inactive; Host.Levels
            // matches creatures by this bare name.
            var clone = new GameObject(original.name);
            clone.transform.position = position;
            foreach (var component in original.Components)
                clone.Attach(component.CloneFor(clone));
            foreach (var component in clone.Components.ToList())
                component.SendMessageToSelf("Awake");
            return clone;
        }

        public static void Destroy(Object obj)
        {
            // Destroying a component destroys its whole GameObject and takes effect at once in
            // this stub, unlike Unity, which removes only that component and defers destruction to
            // the end of the frame.
            var gameObject = obj as GameObject ?? ((Component)obj).gameObject;
            if (GameObject.Live.Remove(gameObject))
                gameObject.SendMessage("OnDestroy");
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => GameObject.Live.Where(g => g.activeSelf).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
        }

        public Transform transform { get; } = new Transform();
        public bool activeSelf { get; private set; } = true;

        // An inactive object stands for a prefab asset: no Awake, not found.
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            if (activeSelf)
                component.SendMessageToSelf("Awake");
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // Calls the named method on every component, as the engine does for
        // Start, Update and its other messages.
        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToList())
                component.SendMessageToSelf(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CloneFor(GameObject owner)
        {
            // A shallow copy, so list and other reference fields are shared between prefab and
            // clone, unlike Unity, which copies serialized fields into the clone.
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            return clone;
        }

        internal void SendMessageToSelf(string methodName)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
    }
}
