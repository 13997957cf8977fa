// Stand-in for the game's camera and input (Pigeon, Pigeon.Movement): PlayerLook places the camera each LateUpdate
// from mouse input and its orbit fields (first person at the eye, third person behind an orbit pivot); the game's
// input controls; the interaction highlighter's overlays.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Pigeon
{
    public static class PlayerInput
    {
        public sealed class ActionMap
        {
            public bool enabled { get; set; } = true;
        }

        public sealed class InputControls
        {
            public ActionMap Player { get; } = new();
        }

        public static InputControls Controls { get; } = new();
        // Host: the move stick / WASD value.
        public static Vector2 Move { get; set; }

        public static Vector2 MoveInput() => Move;
    }

    public class Highlighter
    {
        public static Highlighter Instance { get; set; }
        public Vector3 OverlayPosition { get; private set; }
        public Quaternion OverlayRotation { get; private set; } = Quaternion.identity;
        public int OverlayUpdates { get; private set; }

        public void UpdateOverlays(Vector3 position, Quaternion rotation)
        {
            OverlayPosition = position;
            OverlayRotation = rotation;
            OverlayUpdates++;
        }
    }
}

namespace Pigeon.Movement
{
    // The local player's camera; a child of the player's body, which turns with horizontal mouse input.
    public class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; set; }
        public static bool TempExitThirdPersonWithMovement;
        public static Vector3 Position, Forward;
        public static Quaternion Rotation = Quaternion.identity;

#pragma warning disable CS0414, CS0649 // read by the plug-in through reflection
        private static int thirdPersonObstructionMask = 1;
        // Camera rotation in the body's space, before pitch.
        private Quaternion globalRotation = Quaternion.identity;
        private Vector3 addPosition;
        private float orbitDistance = 3f, minOrbitDistance = 1.5f, maxOrbitDistance = 6f, minYPosition = 1.5f;
        private bool isAiming;
#pragma warning restore CS0414, CS0649
        private float pitch;
        private Player lockedPlayer;

        public bool IsInThirdPerson { get; private set; }
        public bool IsSpectating { get; set; }
        public bool IsTextChatOpen { get; set; }
        public int RotationLocksY;
        public float AimSensitivityMultiplier = 0.5f;
        // Eye position in the body's space.
        public Vector3 BasePosition = new Vector3(0f, 1.6f, 0f);
        // Host: this frame's mouse movement in degrees (x yaw, y pitch).
        public Vector2 MouseDelta;
        public Transform StaticReticle;
        public RectTransform Reticle;
        public float OrbitDistance => orbitDistance;
        public Quaternion XLookRotation => Quaternion.Euler(pitch, 0f, 0f);

        private void Awake() => Instance = this;
        private void LateUpdate() => HandleCameraControl();

        public Vector2 GetMouseDelta() => MouseDelta;

        public void OverrideOrbitDistanceBounds(float min, float max)
        {
            minOrbitDistance = min;
            maxOrbitDistance = max;
        }

        public void AddPosition(Vector3 offset) => addPosition += offset;

        // lockControls takes a movement, gear, interaction and firing lock on the local player until DisableThirdPerson.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableThirdPerson(bool lockControls, bool spectating, bool resetOrbit)
        {
            if (IsInThirdPerson) return;
            IsInThirdPerson = true;
            IsSpectating = spectating;
            if (resetOrbit)
            {
                globalRotation = Quaternion.identity;
                orbitDistance = Mathf.Clamp(3f, minOrbitDistance, maxOrbitDistance);
            }
            var player = Player.LocalPlayer;
            if (!lockControls || player == null) return;
            lockedPlayer = player;
            player.MovementControlLocks++;
            player.GearLocks++;
            player.InteractionLocks++;
            player.LockFiring(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisableThirdPerson()
        {
            if (!IsInThirdPerson) return;
            IsInThirdPerson = false;
            IsSpectating = false;
            if (lockedPlayer == null) return;
            lockedPlayer.MovementControlLocks--;
            lockedPlayer.GearLocks--;
            lockedPlayer.InteractionLocks--;
            lockedPlayer.LockFiring(false);
            lockedPlayer = null;
        }

        // Mouse y pitches the camera; mouse x turns the body unless RotationLocksY > 0. The camera looks along
        // globalRotation * pitch from the eye, or in third person from orbitDistance (clamped to the bounds) behind the
        // pivot (eye + addPosition, y raised to minYPosition then lowered by 0.5).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCameraControl()
        {
            var delta = GetMouseDelta() * (isAiming ? AimSensitivityMultiplier : 1f);
            pitch = Mathf.Clamp(pitch - delta.y, -85f, 85f);
            var body = transform.parent;
            if (RotationLocksY == 0 && body != null && delta.x != 0f) body.localRotation = Quaternion.Euler(0f, delta.x, 0f) * body.localRotation;
            var rotation = globalRotation * XLookRotation;
            var position = BasePosition + addPosition;
            if (IsInThirdPerson)
            {
                orbitDistance = Mathf.Clamp(orbitDistance, minOrbitDistance, maxOrbitDistance);
                position.y = Mathf.Max(position.y, minYPosition) - 0.5f;
                position -= rotation * Vector3.forward * orbitDistance;
            }
            transform.SetLocalPositionAndRotation(position, rotation);
            Position = transform.position;
            Rotation = transform.rotation;
            Forward = Rotation * Vector3.forward;
        }
    }
}
