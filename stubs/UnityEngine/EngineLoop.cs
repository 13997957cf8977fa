// Host hook, not Unity API: the frame step Unity's player loop would run. Step(dt) advances Time, sends Start (once)
// and Update, then LateUpdate, to every enabled MonoBehaviour on an active-in-hierarchy GameObject, each pass ordered
// by [DefaultExecutionOrder] (default 0) and then by the order the behaviours woke up; then it destroys the objects
// passed to Object.Destroy during the step and ends the keyboard frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> s_Behaviours = new();
        static readonly Dictionary<MonoBehaviour, long> s_Sequence = new(ReferenceEqualityComparer.Instance);
        static readonly Dictionary<Type, int> s_Order = new();
        static readonly List<Object> s_PendingDestroy = new();
        static long s_NextSequence;
        static bool s_Sorted = true;

        internal static bool InStep { get; private set; }

        internal static void Register(MonoBehaviour behaviour)
        {
            if (s_Sequence.ContainsKey(behaviour)) return;
            s_Sequence[behaviour] = s_NextSequence++;
            s_Behaviours.Add(behaviour);
            s_Sorted = false;
        }

        internal static void Unregister(MonoBehaviour behaviour)
        {
            if (behaviour != null && s_Sequence.Remove(behaviour)) s_Behaviours.Remove(behaviour);
        }

        internal static void DeferDestroy(Object obj)
        {
            if (!s_PendingDestroy.Contains(obj)) s_PendingDestroy.Add(obj);
        }

        static int OrderOf(Type type)
        {
            if (!s_Order.TryGetValue(type, out int order))
                s_Order[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        public static void Step(float deltaTime)
        {
            if (InStep) throw new InvalidOperationException("EngineLoop.Step is already running.");
            Time.Advance(deltaTime);
            if (!s_Sorted)
            {
                s_Behaviours.Sort((a, b) => OrderOf(a.GetType()) != OrderOf(b.GetType())
                    ? OrderOf(a.GetType()).CompareTo(OrderOf(b.GetType()))
                    : s_Sequence[a].CompareTo(s_Sequence[b]));
                s_Sorted = true;
            }
            var frame = s_Behaviours.ToArray();
            InStep = true;
            try
            {
                foreach (var b in frame)
                    if (Runs(b) && !b.m_Started) { b.m_Started = true; Messages.Send(b, "Start"); }
                foreach (var b in frame) if (Runs(b) && b.m_Started) Messages.Send(b, "Update");
                foreach (var b in frame) if (Runs(b) && b.m_Started) Messages.Send(b, "LateUpdate");
            }
            finally
            {
                InStep = false;
                var pending = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var obj in pending) obj.DestroyNow();
                InputSystem.Keyboard.EndFrame();
            }
        }

        static bool Runs(MonoBehaviour b) => !b.m_Destroyed && b.m_EnableSent && b.isActiveAndEnabled;
    }
}
