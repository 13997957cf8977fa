/*
 * Temporarily changes a player camera's global rotation, orbit distance bounds and position, and
 * puts them back on Dispose. SetFreeOrbit and SetShoulder each save the value they replace before
 * applying their change. Flags record which of these changes ran, so Dispose restores the
 * rotation, the yaw lock and the bounds only when they were set. Dispose does its work on the
 * first call only.
 */
using Animancer;
using HarmonyLib;
using Pigeon.Movement;
using System;
using UnityEngine;

namespace MikuGlider
{
    internal sealed class CameraFrameOverrides : IDisposable
    {
        private Quaternion previousRotation;
        private Vector2 previousBounds;
        private Vector3 positionOffset;
        private bool changedRotation;
        private bool changedBounds;
        private bool lockedYaw;
        private bool disposed;

        internal global::Pigeon.Movement.PlayerLook Look { get; }

        internal CameraFrameOverrides(global::Pigeon.Movement.PlayerLook look)
        {
            Look = look;
        }

        internal void SetFreeOrbit(float worldYaw)
        {
            previousRotation = NativeCameraAccess.GetGlobalRotation(Look);
            changedRotation = true;
            float parentYaw = Look.transform.parent.eulerAngles.y;
            // Turns the world yaw into a yaw relative to the parent, applied on top of the saved
            // rotation; e.g. parent yaw 350° and world yaw 10° give DeltaAngle 20°.
            var relative = Quaternion.Euler(0f, Mathf.DeltaAngle(parentYaw, worldYaw), 0f);
            NativeCameraAccess.SetGlobalRotation(Look, relative * previousRotation);
            // RotationLocksY is a counter rather than a flag; Dispose decrements it once when
            // lockedYaw is set.
            Look.RotationLocksY++;
            lockedYaw = true;
        }

        internal void SetShoulder(Vector3 offset)
        {
            previousBounds = NativeCameraAccess.GetDistanceBounds(Look);
            changedBounds = true;
            // Fixed bounds replace whatever was saved in previousBounds, which Dispose writes
            // back.
            Look.OverrideOrbitDistanceBounds(1.1f, 3.2f);
            positionOffset = offset;
            Look.AddPosition(positionOffset);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            if (Look == null)
                return;
            if (lockedYaw)
                Look.RotationLocksY--;
            if (changedRotation)
                NativeCameraAccess.SetGlobalRotation(Look, previousRotation);
            if (changedBounds)
                Look.OverrideOrbitDistanceBounds(previousBounds.x, previousBounds.y);
            // Negates the shoulder offset; positionOffset stays at its default zero when
            // SetShoulder never ran.
            Look.AddPosition(-positionOffset);
        }
    }
}
