// Stand-in for Unity's Component, Behaviour, MonoBehaviour and DefaultExecutionOrderAttribute. A MonoBehaviour gets
// Awake (once, when its GameObject is first active in the hierarchy), OnEnable/OnDisable whenever "enabled and active
// in hierarchy" changes, Start/Update/LateUpdate from EngineLoop.Step and OnDestroy when destroyed; messages are found
// by reflection on any access level.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) => this.order = order;
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;

        /// <summary>
        /// The component attaches to whatever GameObject the thread-static s_Constructing holds at
        /// construction, and gets none when it is unset; in Unity, MonoBehaviours are meant to be
        /// created through AddComponent, and one made with new is not attached to any GameObject.
        /// </summary>
        public Component() => m_GameObject = s_Constructing;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);

        internal override void OnDestroyObject()
        {
            OnRemove();
            m_GameObject?.m_Components.Remove(this);
        }

        // Messages sent when the component goes away (alone or with its GameObject).
        internal virtual void OnRemove() { }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        internal bool m_Awake, m_EnableSent, m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; Sync(); }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal void SetEnabledRaw(bool value) => m_Enabled = value;

        // Brings the messages in line with the current state: Awake once when first active, then OnEnable/OnDisable.
        internal void Sync()
        {
            if (m_Destroyed || m_Destroying || m_GameObject == null || this is not MonoBehaviour) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awake)
            {
                m_Awake = true;
                EngineLoop.Register((MonoBehaviour)this);
                Messages.Send(this, "Awake");
                if (m_Destroyed || m_Destroying) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool want = active && m_Enabled;
            if (want && !m_EnableSent) { m_EnableSent = true; Messages.Send(this, "OnEnable"); }
            else if (!want && m_EnableSent) { m_EnableSent = false; Messages.Send(this, "OnDisable"); }
        }

        internal void SendDisable()
        {
            if (!m_EnableSent) return;
            m_EnableSent = false;
            Messages.Send(this, "OnDisable");
        }

        internal void SendDestroy()
        {
            if (!m_Awake) return;
            EngineLoop.Unregister(this as MonoBehaviour);
            Messages.Send(this, "OnDestroy");
        }

        internal override void OnRemove()
        {
            SendDisable();
            SendDestroy();
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
