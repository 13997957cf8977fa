// Stand-in for Unity's Time, Application, Cursor, Debug/LogType, Physics/RaycastHit/QueryTriggerInteraction, LayerMask,
// AnimationClip and RenderParams. Time advances only through EngineLoop.Step; physics casts hit nothing (the stand-in
// world has no colliders); Debug writes "[Unity <type>] message" lines and raises Debug.Logged.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        // Host hook (not Unity API): every message logged through Debug, with its type.
        public static event Action<LogType, string> Logged;

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine("[Unity " + type + "] " + text);
            Logged?.Invoke(type, text);
        }
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }
    }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() => name = "";
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            layer = 0;
            renderingLayerMask = 1;
            shadowCastingMode = Rendering.ShadowCastingMode.On;
            receiveShadows = true;
            matProps = null;
        }

        public Material material { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }
}
