// Stand-in for Unity's object model (UnityEngine): Object with Unity's "destroyed equals null", GameObject,
// Component, MonoBehaviour, Transform, RectTransform, Canvas and Material. Behaviours get Awake when added and
// OnDestroy when destroyed; Engine.Step (Engine.cs) calls their Update and FixedUpdate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool m_destroyed;

        /// <summary>
        /// Destruction happens at once here, running OnDestroy during the call; Unity defers it
        /// until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go) go.DestroyAll();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Of the listed component types only RectTransform is looked at and none is added;
            // Unity adds every listed component.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            s_all.Add(this);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag flips: no OnEnable or OnDisable runs, and behaviours added while inactive
        /// never get Awake, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.s_live.Add(b);
                if (activeInHierarchy) b.Call("Awake");
            }
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        // The active object of that name, as Unity's GameObject.Find.
        public static GameObject Find(string name) => s_all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void DestroyAll()
        {
            m_destroyed = true;
            foreach (Transform child in transform.m_children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in m_components.ToArray()) c.DestroyComponent();
            transform.SetParent(null, false);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public virtual Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            gameObject.m_components.Remove(this);
            if (this is MonoBehaviour b)
            {
                MonoBehaviour.s_live.Remove(b);
                b.Call("OnDestroy");
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        // Calls the behaviour's own message method (Awake, Update, ...), public or not, as Unity does.
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }
        public override Transform transform => this;

        /// <summary>
        /// worldPositionStays is ignored and position stays a plain world position that does not
        /// follow the parent, whereas in Unity a child moves with its parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.m_children.Remove(this);
            this.parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot, anchoredPosition, anchorMin, anchorMax, sizeDelta;
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Material : Object { }
}
