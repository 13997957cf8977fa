// Stand-in for Unity's Object, ScriptableObject and HideFlags: names, Instantiate (deep copies of meshes,
// materials and GameObject hierarchies), Destroy (deferred to the end of the current EngineLoop.Step, else immediate)
// and Unity's null semantics (a destroyed object equals null and converts to false).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        /// <summary>
        /// Only three HideFlags values are named here. Their numbers match Unity's, but the single
        /// flags they combine (such as HideInHierarchy or DontSaveInBuild) have no names in this
        /// stub, and neither does None.
        /// </summary>
        DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        static int s_NextId;
        int m_InstanceID = Interlocked.Increment(ref s_NextId);
        string m_Name = "";
        internal bool m_Destroyed, m_Destroying;

        public string name { get => GetName(); set => SetName(value); }
        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        static bool Alive(Object o) => !o.m_Destroyed;

        static bool CompareBaseObjects(Object a, Object b)
        {
            bool an = a is null, bn = b is null;
            if (an && bn) return true;
            if (bn) return !Alive(a);
            if (an) return !Alive(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => exists is not null && Alive(exists);
        public override bool Equals(object other) => (other is null || other is Object) && CompareBaseObjects(this, other as Object);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);

        static T Clone<T>(T original, Transform parent, bool stays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            Object clone;
            if (original is GameObject go)
                clone = HierarchyCopy.Copy(go, parent, stays, position, rotation, null);
            else if (original is Component component)
                HierarchyCopy.Copy(component.gameObject, parent, stays, position, rotation, component, out clone);
            else
            {
                clone = original.CloneObject();
                clone.name = original.name + "(Clone)";
            }
            return (T)clone;
        }

        // A shallow copy with a fresh identity; arrays and lists held in fields are copied (as Unity's serialiser would).
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = Interlocked.Increment(ref s_NextId);
            copy.m_Destroyed = copy.m_Destroying = false;
            HierarchyCopy.CopyFields(this, copy, typeof(Object), null);
            return copy;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj)
        {
            if (!obj || obj.m_Destroying) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (EngineLoop.InStep) EngineLoop.DeferDestroy(obj);
            else obj.DestroyNow();
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj || obj.m_Destroying) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            // allowDestroyingAssets is never read, so any object is destroyed here. Unity refuses
            // to destroy an asset unless that argument is true.
            obj.DestroyNow();
        }

        // The stand-in has no scenes, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null) throw new ArgumentNullException(nameof(target));
        }

        internal void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            m_Destroying = true;
            OnDestroyObject();
            m_Destroyed = true;
        }

        // Sends the messages and unlinks the object; m_Destroyed is set afterwards.
        internal virtual void OnDestroyObject() { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a non-abstract ScriptableObject type.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        internal override Object CloneObject()
        {
            var copy = base.CloneObject();
            Messages.Send(copy, "Awake");
            Messages.Send(copy, "OnEnable");
            return copy;
        }

        internal override void OnDestroyObject()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
        }
    }

    // Unity messages found by reflection on any access level, most derived declaration first.
    internal static class Messages
    {
        static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo> s_Cache = new();

        internal static MethodInfo Find(Type type, string message) => s_Cache.GetOrAdd((type, message), key =>
        {
            for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethod(key.Item2, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        });

        // Like Unity, an exception thrown by a message is logged and does not stop the caller.
        internal static void Send(Object target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    // Instantiate for GameObjects: copies the hierarchy, its components and their fields, remapping references to
    // objects inside the copied hierarchy, then sends Awake/OnEnable to the active copies.
    internal static class HierarchyCopy
    {
        internal static GameObject Copy(GameObject source, Transform parent, bool stays, Vector3? position, Quaternion? rotation, Component wanted) =>
            Copy(source, parent, stays, position, rotation, wanted, out _);

        internal static GameObject Copy(GameObject source, Transform parent, bool stays, Vector3? position, Quaternion? rotation,
            Component wanted, out Object wantedCopy)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = CopyObject(source, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component c)
                    CopyFields(c, pair.Value, c is Transform ? typeof(Transform) : StopType(c), map);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (parent != null && !stays)
                t.SetParent(parent, false);
            else
            {
                Transform s = source.transform;
                t.SetLocalRaw(position ?? s.position, rotation ?? s.rotation, s.lossyScale);
                if (parent != null) t.SetParent(parent, true);
            }
            root.SyncHierarchy();
            wantedCopy = wanted == null ? root : map[wanted];
            return root;
        }

        static Type StopType(Component c) => c is MonoBehaviour ? typeof(MonoBehaviour) : c is Behaviour ? typeof(Behaviour) : typeof(Component);

        static GameObject CopyObject(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), source.activeSelf, source.layer, source.tag);
            copy.hideFlags = source.hideFlags;
            Transform st = source.transform;
            copy.transform.SetLocalRaw(st.localPosition, st.localRotation, st.localScale);
            map[source] = copy;
            map[st] = copy.transform;
            foreach (var c in source.m_Components)
                if (c is not Transform) map[c] = copy.AddRaw(c.GetType(), c is Behaviour b && b.enabled);
            foreach (var child in source.transform.m_Children)
                CopyObject(child.gameObject, map).transform.AttachRaw(copy.transform);
            return copy;
        }

        // Copies the instance fields declared below `stop` (public and private), remapping Object references.
        internal static void CopyFields(object source, object target, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != stop && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(target, Remap(f.GetValue(source), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map != null && map.TryGetValue(o, out var m) ? m : o;
                case Array a:
                    var array = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(Remap(item, map));
                    return copy;
                default:
                    return value;
            }
        }
    }
}
