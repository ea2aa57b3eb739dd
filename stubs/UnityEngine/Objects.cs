/*
 * Stand-in for the engine's objects: every live object sits in one registry that the find calls
 * search, Destroy takes it (and a game object's components and children) out and makes it equal
 * to null, and game objects hold components that are looked up through the hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new();
        private string _name = "";

        protected Object() { Live.Add(this); }
        protected Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        private static bool Alive(Object o) => o is not null && !o.WasCollected;
        /// <summary>A destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// The object, its children and its components are destroyed at once here. Unity waits
        /// until the end of the frame, so the object stays usable and non-null until then.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            obj.WasCollected = true;
            Live.Remove(obj);
            obj.OnDestroy();
        }

        internal virtual void OnDestroy() { }

        /// <summary>Active objects only: components of inactive game objects are left out.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Live.OfType<T>().Where(o => o switch
            {
                GameObject g => g.activeInHierarchy,
                Component c => c.gameObject.activeInHierarchy,
                _ => true,
            }).ToArray();

        /// <summary>
        /// The sort mode is ignored here, so InstanceID gives no sorting, unlike Unity.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag is set here. Unity also calls OnEnable or OnDisable on the affected
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>A RectTransform takes the place of the plain Transform; a Canvas brings one.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T) == typeof(RectTransform) && transform is RectTransform) return (T)(Component)transform;
            var type = typeof(T);
            var component = (T)(type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type)
                : Activator.CreateInstance(type, Il2CppInterop.Runtime.IL2CPP.il2cpp_object_new(IntPtr.Zero)));
            Attach(component);
            if (component is Transform t)
            {
                var old = transform;
                t.Adopt(old);
                _components.Remove(old);
                Live.Remove(old);
                transform = t;
            }
            if (component is Canvas && transform is not RectTransform) AddComponent<RectTransform>();
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.Owner = this;
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        internal void Remove(Component c) => _components.Remove(c);

        internal override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            foreach (var c in _components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        protected Component() { }
        protected Component(IntPtr pointer) : base(pointer) { }

        /// <summary>Throws once destroyed, as the engine does.</summary>
        public GameObject gameObject => WasCollected
            ? throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.")
            : Owner;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }

        /// <summary>This object first, then its children depth first.</summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return null;
            if (GetComponent<T>() is { } found) return found;
            foreach (var child in transform.Children)
                if (child.GetComponentInChildren<T>(includeInactive) is { } inChild) return inChild;
            return null;
        }

        internal override void OnDestroy()
        {
            if (Owner is { WasCollected: false }) Owner.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        protected Behaviour() { }
        protected Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}
