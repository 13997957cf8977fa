// Stand-in for Unity's GameObject: a named, scene-less holder of components (a Transform first, a RectTransform when
// asked for), with layer, tag and active state. SetActive and AddComponent send the MonoBehaviour messages.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        bool m_ActiveSelf = true;
        int m_Layer;
        Transform m_Transform;

        public GameObject(string name) : this(name, typeof(Transform), true, 0, "Untagged") { }

        public GameObject(string name, params Type[] components)
            : this(name, Array.Exists(components, t => t == typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), true, 0, "Untagged")
        {
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal GameObject(string name, Type transformType, bool active, int layer, string tag)
        {
            this.name = name;
            m_ActiveSelf = active;
            m_Layer = layer;
            this.tag = tag;
            m_Transform = (Transform)AddRaw(transformType, false);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any string is accepted here, while Unity throws a UnityException when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; }

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31) { Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                m_Layer = value;
            }
        }

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.parent is not { } p || p.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            SyncHierarchy();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType != typeof(RectTransform) || m_Transform is RectTransform)
                {
                    Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added.");
                    return null;
                }
                var rect = (RectTransform)AddRaw(typeof(RectTransform), false);
                rect.ReplaceFrom(m_Transform);
                m_Components.Remove(rect);
                m_Components[0] = m_Transform = rect;
                return rect;
            }
            var component = AddRaw(componentType, true);
            if (component is Behaviour b) b.Sync();
            return component;
        }

        internal Component AddRaw(Type type, bool enabled)
        {
            var previous = Component.s_Constructing;
            Component.s_Constructing = this;
            Component component;
            try { component = (Component)Activator.CreateInstance(type, true); }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
            finally { Component.s_Constructing = previous; }
            component.m_GameObject = this;
            if (component is Behaviour b) b.SetEnabledRaw(enabled);
            m_Components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            // A T that is neither a Component nor an interface just gives default here, while
            // Unity's GetComponent<T> throws an ArgumentException for it.
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_Components) if (c is T t) results.Add(t);
            foreach (var child in go.m_Transform.m_Children) Collect(child.gameObject, includeInactive, results);
        }

        // ---- hierarchy helpers ----
        internal void CollectHierarchy(List<GameObject> into)
        {
            into.Add(this);
            foreach (var child in m_Transform.m_Children) child.gameObject.CollectHierarchy(into);
        }

        // Re-evaluates Awake/OnEnable/OnDisable for every behaviour below and including this object.
        internal void SyncHierarchy()
        {
            var all = new List<GameObject>();
            CollectHierarchy(all);
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray())
                    if (c is Behaviour b) b.Sync();
        }

        internal override void OnDestroyObject()
        {
            var all = new List<GameObject>();
            CollectHierarchy(all);
            foreach (var go in all) go.m_Destroying = true;
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray()) if (c is Behaviour b) b.SendDisable();
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray()) if (c is Behaviour b) b.SendDestroy();
            m_Transform.DetachRaw();
            foreach (var go in all)
            {
                foreach (var c in go.m_Components) c.m_Destroying = c.m_Destroyed = true;
                go.m_Destroyed = true;
            }
        }
    }
}
