// Stand-in for the Unity engine's object model: objects compare equal to null once destroyed,
// a GameObject keeps its components and children, MonoBehaviour invokes run when the host pumps them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private static readonly List<Object> live = new List<Object>();
        private int id = ++nextId;
        private bool destroyed;

        protected Object() { live.Add(this); }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        /// <summary>
        /// Destruction happens at once here, cascading to children and components, whereas Unity
        /// defers Destroy to the end of the frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if ((object)target == null || target.destroyed) return;
            target.destroyed = true;
            live.Remove(target);
            target.OnDestroyed();
        }

        protected virtual void OnDestroyed() { }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so a cloned GameObject shares its component list
        /// and transform with the source object. Unity copies the whole hierarchy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy.id = ++nextId;
            copy.destroyed = false;
            live.Add(copy);
            return copy;
        }

        internal static IEnumerable<T> Live<T>() where T : Object => live.OfType<T>().ToList();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object obj) => obj is Object o ? this == o : obj == null && this == null;
        public override int GetHashCode() => id;
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            Type transform = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Attach((Component)Activator.CreateInstance(transform));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only a flag changes here, whereas Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs even on an inactive object, and OnEnable and Start never run. Unity waits for
        /// an active object and calls all three.
        /// </summary>
        private Component Attach(Component component)
        {
            component.Bind(this);
            components.Add(component);
            // As in the engine, a new behaviour wakes at once.
            if (component is MonoBehaviour)
                component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.Where(c => c != null).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal void Forget(Component component) => components.Remove(component);

        protected override void OnDestroyed()
        {
            Transform own = transform;
            own.SetParent(null, false);
            foreach (Transform child in own.Children.ToList()) Destroy(child.gameObject);
            foreach (Component component in components.ToList()) Destroy(component);
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        internal void Bind(GameObject gameObject) { owner = gameObject; }
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        protected override void OnDestroyed()
        {
            owner?.Forget(this);
            if (this is MonoBehaviour behaviour) behaviour.Stopped();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private sealed class Repeat { public MonoBehaviour Owner; public string Method; public float Next; public float Rate; }
        private static readonly List<Repeat> repeats = new List<Repeat>();

        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => repeats.Add(new Repeat { Owner = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });

        public void CancelInvoke() => repeats.RemoveAll(r => ReferenceEquals(r.Owner, this));

        internal void Stopped()
        {
            CancelInvoke();
            GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        /// <summary>Runs the invokes that are due; the host calls this once a frame.</summary>
        public static void RunInvokes()
        {
            foreach (Repeat repeat in repeats.ToList())
            {
                if (!repeats.Contains(repeat) || Time.time < repeat.Next) continue;
                repeat.Next = Time.time + repeat.Rate;
                if (repeat.Owner == null || !repeat.Owner.enabled) continue;
                repeat.Owner.GetType().GetMethod(repeat.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(repeat.Owner, null);
            }
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> Children = new List<Transform>();
        /// <summary>
        /// A plain stored value: unlike in Unity, moving a parent does not move its children.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent => parentTransform;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// Matches direct children by exact name only, whereas Unity also accepts a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);

        /// <summary>
        /// worldPositionStays is ignored.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public sealed class AudioClip : Object { }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.5f, 0.5f, 0.5f);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        private static readonly DateTime start = DateTime.UtcNow;
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        /// <summary>
        /// Unscaled and real times all equal game time, and none of them advance unless the host
        /// calls Advance.
        /// </summary>
        public static float unscaledTime => time;
        public static double unscaledTimeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => time;

        /// <summary>The host's frame step: game time moves on by the given seconds.</summary>
        public static void Advance(float seconds)
        {
            frameCount++;
            time += seconds;
        }
    }
}
