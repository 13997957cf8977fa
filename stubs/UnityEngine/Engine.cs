// Stand-in for Unity's Time, Application, Cursor, Debug/LogType, Physics/RaycastHit/QueryTriggerInteraction,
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
        /// <summary>
        /// Always true in this stub, while Unity's Application.isPlaying is false in the editor
        /// outside play mode.
        /// </summary>
        public static bool isPlaying => true;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// Unity's LogType also has Assert with value 1, between Error and Warning; this stub leaves it
    /// out.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        // Host hook (not Unity API): every message logged through Debug, with its type.
        public static event Action<LogType, string> Logged;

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

    /// <summary>
    /// Unity's QueryTriggerInteraction also has Collide with value 2; this stub has only UseGlobal
    /// and Ignore.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1 }

    public struct RaycastHit
    {
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            return false;
        }
    }

    public sealed class AnimationClip : Object
    {
        public AnimationClip() => name = "";
    }

    public struct RenderParams
    {
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
    }
}
