// Stand-in for the Unity engine's object model: GameObjects, components, transforms, behaviours,
// coroutines and a frame loop that the host steps in place of the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;

        internal bool Destroyed { get; private set; }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(Live(a), Live(b));

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once, so the object compares equal to null on the very next line; Unity only
        /// removes it after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Live(obj) != null)
            {
                obj.OnDestroyed();
            }
        }

        public static void Destroy(Object obj, float delay) => EngineLoop.DestroyLater(obj, Time.time + delay);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Objects.ToArray().SelectMany(g => g.Components.ToArray()).OfType<T>().ToArray();

        internal virtual void OnDestroyed() => Destroyed = true;

        private static Object Live(Object obj) => obj is null || obj.Destroyed ? null : obj;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = Add(new Transform());
            EngineLoop.Objects.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public T AddComponent<T>() where T : Component, new() => Add(new T());

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, as objects here have no active state.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();

        /// <summary>A unit box mesh (two units tall for a capsule) with a renderer and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets an eight-corner box mesh and a BoxCollider; Unity builds the
            // real shape and gives a capsule a CapsuleCollider and a sphere a SphereCollider.
            var go = new GameObject(type.ToString());
            Vector3 size = type == PrimitiveType.Capsule ? new Vector3(1f, 2f, 1f) : Vector3.one;
            var mesh = new Mesh { name = type.ToString() };
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                corners[i] = Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            }

            mesh.vertices = corners;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (var child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }

            foreach (var component in Components.ToArray())
            {
                Destroy(component);
            }

            transform.SetParent(null, false);
            EngineLoop.Objects.Remove(this);
        }

        /// <summary>
        /// Only Awake is sent on adding; Unity also sends OnEnable, and Start before the
        /// component's first Update.
        /// </summary>
        private T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            (component as MonoBehaviour)?.Run("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Components.Remove(this);
            (this as MonoBehaviour)?.Run("OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix =>
            (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.InverseTRS(localPosition, localRotation, localScale) * (parent == null ? Matrix4x4.identity : parent.worldToLocalMatrix);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 oldPosition = position;
            Quaternion oldRotation = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            // Only position and rotation are kept; Unity with worldPositionStays also adjusts
            // localScale to keep the world scale.
            if (worldPositionStays)
            {
                position = oldPosition;
                rotation = oldRotation;
            }
        }

        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants()));
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        /// <summary>Calls an engine message such as Update, whatever its visibility.</summary>
        internal void Run(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[key] = method;
            }

            method?.Invoke(this, null);
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal bool Done { get; private set; }

        internal void Step()
        {
            // Only an unfinished AsyncOperation holds a coroutine back; any other yielded value
            // resumes it on the next frame, while Unity also waits out WaitForSeconds and yielded
            // coroutines.
            if (_owner == null || (_routine.Current is AsyncOperation operation && !operation.isDone))
            {
                Done = _owner == null;
                return;
            }

            Done = !_routine.MoveNext();
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
    }

    /// <summary>The engine's player loop, stepped by the host: one call is one frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float At)> Pending = new List<(Object, float)>();

        /// <summary>Advances the clock, calls Update on live behaviours, then runs coroutines and due delayed destroys.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null)
                {
                    behaviour.Run("Update");
                }
            }

            foreach (var coroutine in Coroutines.ToArray())
            {
                coroutine.Step();
            }

            Coroutines.RemoveAll(c => c.Done);
            foreach (var due in Pending.Where(p => p.At <= Time.time).ToArray())
            {
                Pending.Remove(due);
                Object.Destroy(due.Target);
            }
        }

        /// <summary>Destroys every object and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToArray())
            {
                Object.Destroy(go);
            }

            Coroutines.Clear();
            Pending.Clear();
            Time.time = 0f;
        }

        internal static void DestroyLater(Object target, float at) => Pending.Add((target, at));
    }
}
