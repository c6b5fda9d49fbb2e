// Stand-in for the Unity engine (UnityEngine): a scene of GameObjects and their components, with the
// engine's life cycle (Awake on AddComponent, Start and the Invoke calls in frames, OnDestroy on Destroy)
// driven by Scene.Frames. It has no rendering, physics or world space: positions, rotations and scales
// are local values only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public enum PrimitiveType { Capsule = 1 }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
    }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Scene.objects.Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();

        /// <summary>
        /// Unity destroys at the end of the current frame; this stub destroys at once and calls
        /// OnDestroy immediately. A destroyed object also stays non-null here, whereas Unity's ==
        /// makes it compare equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) Destroy(mb);
                go.transform.SetParent(null, false);
                Scene.objects.Remove(go);
            }
            else if (obj is Component c && c.gameObject.components.Remove(c) && c is MonoBehaviour behaviour)
            {
                Scene.invokes.RemoveAll(i => i.behaviour == behaviour);
                behaviour.Call("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity calls OnEnable and OnDisable on this change; this stub only sets the flag.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity's capsule primitive also has a MeshFilter and a CapsuleCollider; this stub
            // adds only a Renderer with a named material and a plain Collider.
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>().sharedMaterial = new Material { name = "Default-Material" };
            go.AddComponent<Collider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }

        // With no world space here, worldPositionStays has nothing to keep: the local values stay.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        // A path such as "a/b" names a child and then its child.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                t = t?.children.FirstOrDefault(c => c.name == part);
            return t;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Scene.invokes.Add(new Scene.Invocation { behaviour = this, method = methodName, due = Scene.time + time, repeat = repeatRate });

        public void CancelInvoke(string methodName) => Scene.invokes.RemoveAll(i => i.behaviour == this && i.method == methodName);

        // As the engine does, a message method is found by name on the behaviour's type, and what it
        // throws is logged, not passed on.
        internal void Call(string method)
        {
            try { GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class Collider : Component { }

    public class Material : Object { }

    // Stand-in only: the scene that holds every object, and the engine's frame loop over it.
    public static class Scene
    {
        internal class Invocation { public MonoBehaviour behaviour; public string method; public float due, repeat; }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();

        internal static float time { get; private set; }

        // Runs count frames of deltaTime simulated seconds: Start on each active behaviour not yet
        // started, then the Invoke calls that are due.
        public static void Frames(int count, float deltaTime = 0.1f)
        {
            for (var n = 0; n < count; n++)
            {
                time += deltaTime;
                foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>(false).Where(b => !b.started))
                {
                    mb.started = true;
                    mb.Call("Start");
                }
                foreach (var i in invokes.Where(i => i.due <= time).ToList())
                {
                    if (!invokes.Contains(i)) continue;
                    if (i.repeat > 0f) i.due += i.repeat; else invokes.Remove(i);
                    i.behaviour.Call(i.method);
                }
            }
        }

        // Destroys every object, as unloading the scene does, and starts the clock again.
        public static void Clear()
        {
            foreach (var go in objects.Where(o => o.transform.parent == null).ToList()) Object.Destroy(go);
            time = 0f;
        }
    }
}
