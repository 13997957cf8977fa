/*
 * Adds a third-person camera for the local player, with a free orbit view and an over-the-shoulder
 * view, driven from hooks that run around the game's camera update. UpdateInput reads the hotkeys
 * and steps through the modes: start in FreeOrbit, then Shoulder, then stop. BeforeCameraUpdate
 * installs overrides for a single camera update, and AfterCameraUpdate releases them, pulls the
 * shoulder camera in front of obstacles, and poses the third-person animator, reticle and weapon.
 * ThirdPersonWeaponVisual keeps a WeaponModelCopy of the held gun on the rig's weapon root,
 * rebuilds it when it goes stale and syncs it every frame. activeLook, owner, character and Mode
 * are set together in Start and cleared together in BeforeDisable or in Stop's fallback branch.
 */
using System;
using System.Collections.Generic;
using Animancer;
using HarmonyLib;
using Pigeon;
using Pigeon.Movement;
using UnityEngine;

namespace MikuGlider {
    internal sealed class OrbitCameraController {
        private readonly SkinAppearanceController appearance;
        private readonly ShoulderReticle reticle = new();
        private readonly ThirdPersonWeaponVisual weapon = new();
        private readonly WeaponVisibility weaponVisibility = new();
        private readonly HotkeySettings hotkeys;
        private PlayerLook activeLook;
        private Player owner;
        private Character character;
        /// <summary>
        /// Body rotation captured after each camera update and written back to the animator every
        /// frame, so the rig keeps that pose.
        /// </summary>
        private Quaternion bodyRotation;
        /// <summary>
        /// True only while Start calls EnableThirdPerson, so BeforeEnable does not treat that call
        /// as a reason to stop.
        /// </summary>
        private bool entering;
        /// <summary>
        /// Overrides for the current camera update only: created in BeforeCameraUpdate and disposed
        /// by ReleaseFrameOverrides.
        /// </summary>
        private CameraFrameOverrides frameOverrides;
        /// <summary>
        /// Orbit yaw in degrees, kept in [0, 360) and seeded from the camera yaw in Start.
        /// </summary>
        private float orbitYaw;
        private float shoulderEnteredAt;
        /// <summary>
        /// Orbit distance when shoulder mode began; set to -1 once the final distance has been
        /// written, so that write happens only once.
        /// </summary>
        private float shoulderStartDistance;

        internal ThirdPersonCameraMode Mode { get; private set; }
        /// <summary>
        /// Requires both the game's third-person state and a non-FirstPerson Mode, so after a stop
        /// the weapon toggle and visibility treat the player as first-person.
        /// </summary>
        private bool IsThirdPersonActive => activeLook != null && activeLook.IsInThirdPerson &&
                                            Mode != ThirdPersonCameraMode.FirstPerson;

        internal OrbitCameraController(SkinAppearanceController appearance, HotkeySettings hotkeys) {
            this.appearance = appearance;
            this.hotkeys = hotkeys;
        }

        /// <summary>
        /// The steps run in order: end an invalid session, handle the weapon toggle, then handle
        /// the perspective hotkey.
        /// </summary>
        internal void UpdateInput() {
            // An owner with no active look, or a session that fails ShouldStop, is torn down
            // before any hotkey is read.
            if (owner != null && (activeLook == null || ShouldStop()))
                Stop();
            if (IsThirdPersonActive && CanUseInput(PlayerLook.Instance) && hotkeys.WeaponPressed)
                weaponVisibility.Toggle();
            weaponVisibility.Update(Player.LocalPlayer, IsThirdPersonActive);

            // The perspective key is ignored while chat, a paused timeScale, a visible cursor or
            // disabled player controls block input.
            if (!hotkeys.PerspectivePressed || !CanUseInput(PlayerLook.Instance)) return;
            // With a session running, the key moves FreeOrbit to Shoulder and Shoulder to exit;
            // Start is reached only when no look is held.
            if (activeLook != null) {
                if (Mode == ThirdPersonCameraMode.FreeOrbit) EnterShoulderMode();
                else Stop();
                return;
            }
            var player = Player.LocalPlayer;
            var look = PlayerLook.Instance;
            if (CanStart(player, look)) Start(player, look);
        }

        /// <summary>
        /// With an active look, this only calls DisableThirdPerson; the session fields are cleared
        /// here directly only when no look is held.
        /// </summary>
        internal void Stop() {
            weapon.Clear();
            weaponVisibility.Restore();
            if (activeLook != null) activeLook.DisableThirdPerson();
            else {
                ReleaseMovementInput();
                owner = null;
                character = null;
                Mode = ThirdPersonCameraMode.FirstPerson;
                reticle.Hide();
            }
        }

        internal void BeforeDisable(PlayerLook look) {
            // DisableThirdPerson already clears the reference. This catches game paths that disable the component directly.
            if (look != activeLook) return;
            ReleaseFrameOverrides(look);
            ReleaseMovementInput();
            weapon.Clear();
            weaponVisibility.Restore();
            reticle.Hide();
            // Undoes Start's decrements by returning one movement, gear and interaction lock and
            // locking firing again.
            if (owner != null) {
                owner.MovementControlLocks++;
                owner.GearLocks++;
                owner.InteractionLocks++;
                owner.LockFiring(true);
            }
            activeLook = null;
            owner = null;
            character = null;
            Mode = ThirdPersonCameraMode.FirstPerson;
        }

        /// <summary>
        /// A re-enable of the active look from anywhere but Start ends the session; the entering
        /// flag exempts Start's own call.
        /// </summary>
        internal void BeforeEnable(PlayerLook look) {
            if (!entering && look == activeLook) Stop();
        }

        internal void BeforeCameraUpdate(PlayerLook look) {
            if (look != activeLook) return;
            // Drops overrides left from an earlier update first, so at most one
            // CameraFrameOverrides is live.
            ReleaseFrameOverrides(look);
            PlayerLook.TempExitThirdPersonWithMovement = false;
            frameOverrides = new CameraFrameOverrides(look);
            if (Mode == ThirdPersonCameraMode.FreeOrbit) {
                // Mathf.Repeat wraps the yaw, for example 350 plus 20 of input gives 10.
                orbitYaw = Mathf.Repeat(orbitYaw + NativeCameraAccess.ReadHorizontalInput(look), 360f);
                frameOverrides.SetFreeOrbit(orbitYaw);
            }
            else {
                // Eases in over 0.22 seconds, and SmoothStep clamps its input to [0, 1]; at 0.11
                // seconds amount is 0.5 and the offset is (0.225, 0.11, 0).
                var amount = Mathf.SmoothStep(0f, 1f, (Time.time - shoulderEnteredAt) / 0.22f);
                frameOverrides.SetShoulder(new Vector3(0.45f, 0.22f, 0f) * amount);
                // The distance blends toward 1.85, for example a start of 4 at amount 0.5 gives
                // 2.925; once amount reaches 1, 1.85 is written once and later frames leave the
                // distance alone.
                if (amount < 1f) NativeCameraAccess.SetOrbitDistance(look, Mathf.Lerp(shoulderStartDistance, 1.85f, amount));
                else if (shoulderStartDistance >= 0f) {
                    NativeCameraAccess.SetOrbitDistance(look, 1.85f);
                    shoulderStartDistance = -1f;
                }
            }
        }

        /// <summary>
        /// Disposes only overrides that belong to the given look, so a call for another PlayerLook
        /// leaves them in place.
        /// </summary>
        internal void ReleaseFrameOverrides(PlayerLook look) {
            if (frameOverrides is not null && frameOverrides.Look == look) {
                frameOverrides.Dispose();
                frameOverrides = null;
            }
        }

        /// <summary>
        /// Visibility is updated for the instance look before the session check, so it runs even
        /// when no session is active.
        /// </summary>
        internal void AfterCameraUpdate(PlayerLook look) {
            if (look == PlayerLook.Instance) weaponVisibility.Update(Player.LocalPlayer, IsThirdPersonActive);
            ReleaseFrameOverrides(look);
            // The overrides are already released here, so they affect only the camera update they
            // bracketed.
            if (look != activeLook || owner == null || owner.Animator == null) return;
            var position = look.transform.position;
            var rotation = look.transform.rotation;
            // The shoulder camera is pulled in front of obstacles before the pose is published.
            if (Mode == ThirdPersonCameraMode.Shoulder) position = ShoulderCamera.ConstrainPosition(look, position);
            // Position and rotation are saved first and written back afterwards, so any change
            // this call makes to the camera transform is overwritten.
            owner.SetCameraRotation_Owner(look.XLookRotation, owner.transform.localEulerAngles.y);
            look.transform.SetPositionAndRotation(position, rotation);
            // The static camera pose is set to the final, constrained values.
            PlayerLook.Position = position;
            PlayerLook.Rotation = rotation;
            PlayerLook.Forward = rotation * Vector3.forward;
            bodyRotation = owner.transform.localRotation;
            // The reticle shows only in Shoulder mode with usable input; otherwise Update calls
            // Hide, which destroys it.
            reticle.Update(look, Mode == ThirdPersonCameraMode.Shoulder && CanUseInput(look));
            if (Mode == ThirdPersonCameraMode.Shoulder && Highlighter.Instance != null) Highlighter.Instance.UpdateOverlays(position, rotation);
            var animator = owner.Animator.SelfThirdPersonAnimator;
            if (animator == null) return;
            animator.SetTransform(new Vector3(float.NaN, 0f, 0f), bodyRotation);
            // PlayerAnimator.Update is skipped in this mode. Its owner update would otherwise overwrite the pose later.
            if (SelectAnimation() is { } key && (animator.CurrentState is null || key != animator.CurrentStateKey))
                animator.SetState(key, -1f, 0f);
            appearance.EnsureRigVisuals(animator.Rig, owner);
            weapon.Update(owner, animator, weaponVisibility.Visible);
        }

        /// <summary>
        /// Reports whether the given animator is the one AfterCameraUpdate poses for the local
        /// session.
        /// </summary>
        internal bool ControlsAnimator(ThirdPersonAnimator animator) =>
            activeLook != null && activeLook.IsInThirdPerson && owner != null && owner.Animator != null &&
            animator == owner.Animator.SelfThirdPersonAnimator;

        private void Start(Player player, PlayerLook look) {
            NativeCameraAccess.ValidateLayout();
            orbitYaw = look.transform.eulerAngles.y;
            // entering is reset in finally, so an exception from the enable call cannot leave
            // BeforeEnable permanently suppressed.
            entering = true;
            try {
                look.EnableThirdPerson(true, false, true);
            }
            finally {
                entering = false;
            }
            // If the game did not enter third person, nothing is stored and no locks are touched.
            if (!look.IsInThirdPerson) return;
            activeLook = look;
            owner = player;
            character = player.Character;
            // This subscription is removed again in ReleaseMovementInput.
            owner.ModifyRawMoveInput += AdjustMovementInput;
            Mode = ThirdPersonCameraMode.FreeOrbit;
            bodyRotation = player.transform.localRotation;
            // Release only the locks that third-person core just took.
            player.MovementControlLocks--;
            player.GearLocks--;
            player.InteractionLocks--;
            player.LockFiring(false);
            var animator = player.Animator.SelfThirdPersonAnimator;
            if (animator != null) appearance.EnsureRigVisuals(animator.Rig, player);
        }

        /// <summary>
        /// Turns the body to the orbit yaw so the shoulder view faces where the orbit camera
        /// looked, and restores the camera pose so turning the body does not move it.
        /// </summary>
        private void EnterShoulderMode() {
            var position = activeLook.transform.position;
            var rotation = activeLook.transform.rotation;
            owner.transform.rotation = Quaternion.Euler(0f, orbitYaw, 0f);
            activeLook.transform.SetPositionAndRotation(position, rotation);
            // The following first-person update recalculates the body from movement input. This freezes it until a movement input changes it.
            bodyRotation = owner.transform.localRotation;
            // The start distance and time feed the blend in BeforeCameraUpdate.
            shoulderStartDistance = NativeCameraAccess.GetOrbitDistance(activeLook);
            shoulderEnteredAt = Time.time;
            Mode = ThirdPersonCameraMode.Shoulder;
        }

        /// <summary>
        /// The session ends on death, spectating, a change of local player, entering a vehicle or a
        /// character swap.
        /// </summary>
        private bool ShouldStop() => owner == null || !owner.IsAlive || activeLook.IsSpectating ||
            Player.LocalPlayer != owner || owner.CurrentVehicle != null || owner.Character != character;

        /// <summary>
        /// In FreeOrbit, turns camera-relative input into body-relative input. For example, with
        /// orbitYaw 90 and body yaw 0, forward (0, 1) becomes world (1, 0, 0) and relative (1, 0);
        /// the body then turns toward yaw 90 at up to 720 degrees per second.
        /// </summary>
        private void AdjustMovementInput(ref Vector2 input) {
            // Skipped below a magnitude of 0.01, under movement locks, with blocked input, or
            // while the wingsuit is flying.
            if (Mode != ThirdPersonCameraMode.FreeOrbit || owner == null || activeLook == null || !CanUseInput(activeLook) ||
                owner.MovementControlLocks > 0 || input.sqrMagnitude < 0.0001f || GliderEquipment.FindWingsuit(owner)?.IsFlying == true) return;
            var bodyYaw = owner.transform.eulerAngles.y;
            var world = Quaternion.Euler(0f, orbitYaw, 0f) * new Vector3(input.x, 0f, input.y);
            var relative = Quaternion.Euler(0f, -bodyYaw, 0f) * world;
            input = new Vector2(relative.x, relative.z);
            // The body does not turn while sliding, but the input is still remapped.
            if (!owner.Sliding) {
                var targetYaw = Mathf.Atan2(world.x, world.z) * Mathf.Rad2Deg;
                owner.transform.rotation = Quaternion.RotateTowards(owner.transform.rotation, Quaternion.Euler(0f, targetYaw, 0f), 720f * Time.deltaTime);
            }
        }

        private void ReleaseMovementInput() {
            if (owner != null) owner.ModifyRawMoveInput -= AdjustMovementInput;
        }

        /// <summary>
        /// Stricter than CanUseInput: the player must also be alive, not spectating, not already in
        /// third person, out of any vehicle and without movement locks.
        /// </summary>
        private static bool CanStart(Player player, PlayerLook look) => player != null && player.Animator != null && look != null && player.IsAlive &&
            !look.IsSpectating && !look.IsInThirdPerson && !look.IsTextChatOpen && Time.timeScale != 0f && !Cursor.visible &&
            PlayerInput.Controls.Player.enabled && player.CurrentVehicle == null && player.MovementControlLocks == 0;
        private static bool CanUseInput(PlayerLook look) => look != null && !look.IsTextChatOpen && Time.timeScale != 0f &&
                                                             !Cursor.visible && PlayerInput.Controls.Player.enabled;

        /// <summary>
        /// Precedence: wingsuit flight, then slide, airborne, moving, then idle; the crouch set is
        /// used when crouching.
        /// </summary>
        private PlayerAnimation.Key SelectAnimation() {
            var wingsuit = GliderEquipment.FindWingsuit(owner);
            if (wingsuit?.IsFlying == true) return NativeSkinAccess.GetFlightAnimation(wingsuit);
            var set = owner.Crouching ? owner.Character.ThirdPersonCrouchAnimationSet : owner.Character.ThirdPersonAnimationSet;
            if (owner.Sliding) return set.slide;
            if (!owner.Grounded) return set.jumpLoop;
            return IsMoving() ? set.run : set.idle;
        }
        /// <summary>
        /// A threshold of 0.01 on the squared magnitude means a stick magnitude above 0.1.
        /// </summary>
        private static bool IsMoving() => PlayerInput.MoveInput().sqrMagnitude > 0.01f;
    }

    internal static class ShoulderCamera {
        /// <summary>
        /// Casts a sphere of radius 0.14 from the pivot toward the wanted position and stops 0.04
        /// before a hit, clamped at 0. For example, a hit at 1.5 on a 2 metre path gives 1.46.
        /// Distances under 0.01 return early, which also avoids dividing by zero.
        /// </summary>
        internal static Vector3 ConstrainPosition(PlayerLook look, Vector3 desired) {
            var pivot = NativeCameraAccess.GetCenterPivot(look);
            var direction = desired - pivot;
            var distance = direction.magnitude;
            if (distance < 0.01f) return desired;
            if (Physics.SphereCast(pivot, 0.14f, direction / distance, out var hit, distance, NativeCameraAccess.GetObstructionMask(), QueryTriggerInteraction.Ignore))
                return pivot + (direction / distance) * Mathf.Max(0f, hit.distance - 0.04f);
            return desired;
        }
    }

    internal sealed class ShoulderReticle {
        private GameObject root;
        private PlayerLook owner;

        /// <summary>
        /// The reticle is rebuilt when the look changes, and the game's own reticle is recentred
        /// every frame.
        /// </summary>
        internal void Update(PlayerLook look, bool visible) {
            if (!visible || look == null || look.StaticReticle == null) {
                Hide();
                return;
            }
            if (root == null || owner != look) Create(look);
            if (look.Reticle != null) {
                look.Reticle.anchoredPosition = Vector2.zero;
                look.Reticle.localRotation = Quaternion.identity;
            }
        }

        internal void Hide() {
            if (root != null) {
                // Deactivating first hides it at once, because Destroy takes effect later.
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            owner = null;
        }

        /// <summary>
        /// Hide runs first, so at most one reticle root exists.
        /// </summary>
        private void Create(PlayerLook look) {
            Hide();
            owner = look;
            root = new GameObject("MikuGlider shoulder reticle", typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.SetParent(look.StaticReticle, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(32f, 32f);
            // The full dynamic indicators cover the whole screen and block movement/fire with Raycast Target on.
            AddMark(rect, Vector2.zero, new Vector2(3f, 3f));
            AddMark(rect, new Vector2(-9f, 0f), new Vector2(5f, 1.5f));
            AddMark(rect, new Vector2(9f, 0f), new Vector2(5f, 1.5f));
            AddMark(rect, new Vector2(0f, -9f), new Vector2(1.5f, 5f));
            AddMark(rect, new Vector2(0f, 9f), new Vector2(1.5f, 5f));
        }

        private static void AddMark(RectTransform parent, Vector2 position, Vector2 size) {
            // Each mark is a white rectangle over a black one that is 2 units larger, which gives
            // a 1 unit outline; for example, a 5 by 1.5 tick sits on a 7 by 3.5 backing.
            AddRectangle(parent, position, size + new Vector2(2f, 2f), new Color(0f, 0f, 0f, 0.9f));
            AddRectangle(parent, position, size, Color.white);
        }

        private static void AddRectangle(RectTransform parent, Vector2 position, Vector2 size, Color color) {
            var target = new GameObject("Reticle mark", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
            var rect = (RectTransform)target.transform;
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var image = target.GetComponent<UnityEngine.UI.Image>();
            image.color = color; image.raycastTarget = false;
        }
    }

    // This clone belongs to the visual rig and is independent from the first-person attachment.
    internal sealed class ThirdPersonWeaponVisual {
        private WeaponModelCopy model;
        private Gun source;
        private Transform sourceRoot;
        private ThirdPersonAnimator animator;
        private ThirdPersonGearAnimationSet animations;
        private AnimancerState overlay;
        private PlayerAnimation.Key overlayKey;

        /// <summary>
        /// The copy is cleared whenever it is hidden, no gun is held, or the rig has no weapon
        /// root.
        /// </summary>
        internal void Update(Player player, ThirdPersonAnimator target, bool visible) {
            // The game must finish its third-person update first. Otherwise it clears the copied model on the next frame.
            var gun = player.SelectedGear as Gun;
            if (!visible || target == null || gun == null || gun.GunModel == null) {
                Clear();
                return;
            }
            var parent = target.Rig.WeaponRootThirdPerson;
            if (parent == null) {
                Clear();
                return;
            }
            // Slot changes, animator rebuilds, and game cleanup all make the copy stale.
            if (source != gun || sourceRoot != gun.GunModel || animator != target || model is null || model.Root == null || model.Root.parent != parent) {
                Clear();
                // Without weapon data the copy stays cleared and Sync is not reached.
                if (!NativeWeaponAccess.TryGet(gun, player.Character, out var data, out var scale)) return;
                source = gun;
                sourceRoot = gun.GunModel;
                animator = target;
                animations = data.animationSet;
                model = new WeaponModelCopy(sourceRoot, parent);
                model.Root.name = "MikuThirdPersonWeapon";
                // A default, all-zero quaternion is replaced by identity, because it is not a
                // valid rotation.
                model.Root.SetLocalPositionAndRotation(data.position, data.rotation == default ? Quaternion.identity : data.rotation);
                model.Root.localScale = scale;
                // Magazine parts of the live gun are added at positions taken from the prefab's
                // hierarchy.
                var prefab = gun.Prefab as Gun;
                if (prefab != null) {
                    model.AddDetached(gun.MagModel, prefab.MagModel, prefab.GunModel);
                    model.AddDetached(NativeWeaponAccess.Mag1Model(gun), NativeWeaponAccess.Mag1Model(prefab), prefab.GunModel);
                }
                model.Finish();
            }
            // Runs every frame, so the copy follows the live model's transforms and renderer
            // state.
            model.Sync();
            UpdatePose(player);
        }

        /// <summary>
        /// When an animator is still held, the overlay layer fades out over 0.12 seconds instead of
        /// stopping at once.
        /// </summary>
        internal void Clear() {
            if (overlay is not null && animator != null) overlay.Layer.StartFade(0f, 0.12f);
            // This does not own attachment meshes or materials.
            model?.Dispose();
            model = null; source = null; sourceRoot = null;
            animator = null; animations = null; overlay = null; overlayKey = null;
        }

        /// <summary>
        /// Chooses the gear animation with the same precedence as SelectAnimation and plays it as
        /// an overlay layer.
        /// </summary>
        private void UpdatePose(Player player) {
            PlayerAnimation.Key key = null;
            if (animations != null && GliderEquipment.FindWingsuit(player)?.IsFlying != true) {
                key = player.Sliding ? animations.slide : !player.Grounded ? animations.jumpLoop :
                        PlayerInput.MoveInput().sqrMagnitude > 0.01f ? animations.run : animations.idle;
            }
            // With no key or no clip, the overlay fades out and is forgotten.
            if (key?.clip == null) {
                if (overlay is not null) overlay.Layer.StartFade(0f, 0.12f);
                overlay = null; overlayKey = null;
                return;
            }
            // The same key as last frame does nothing, so the fade is not restarted.
            if (overlayKey == key) return;
            animator.PlayAdditive(key, false);
            overlay = animator.CreateState(key);
            overlay.Layer.IsAdditive = false;
            // The fade-in lasts at least 0.05 seconds.
            overlay.Layer.StartFade(1f, Mathf.Max(0.05f, key.fadeDuration));
            overlayKey = key;
        }
    }

    /// <summary>
    /// Mirrors a transform hierarchy under a new parent, adding its own renderers that reuse the
    /// source meshes and materials, and keeps maps from each source object to its copy.
    /// </summary>
    internal sealed class WeaponModelCopy : IDisposable {
        private readonly Transform sourceRoot;
        internal Transform Root { get; }
        private readonly Dictionary<Transform, Transform> transforms = new();
        private readonly Dictionary<Renderer, Renderer> renderers = new();
        private readonly List<Material> materials = new();
        private readonly MaterialPropertyBlock properties = new();
        /// <summary>
        /// Roots of parts placed from prefab data; Sync skips them so their local pose is not
        /// overwritten.
        /// </summary>
        private readonly HashSet<Transform> attachmentRoots = new();

        internal WeaponModelCopy(Transform source, Transform parent) {
            sourceRoot = source;
            Root = CopyHierarchy(source, parent);
        }

        /// <summary>
        /// Finds the prefab part's parent path below prefabRoot and copies the live source to the
        /// matching place under Root. For example, Body/MagSlot yields "Body/MagSlot", because the
        /// stack lists the outermost name first.
        /// </summary>
        internal void AddDetached(Transform source, Transform prefabPart, Transform prefabRoot) {
            // A source already in the map is part of the copy, and copying it again would add a
            // duplicate key.
            if (source == null || prefabPart == null || prefabRoot == null || transforms.ContainsKey(source)) return;
            var path = new Stack<string>();
            var parent = prefabPart.parent;
            for (; parent != null && parent != prefabRoot; parent = parent.parent)
                path.Push(parent.name);
            // A part that is not under prefabRoot is skipped.
            if (parent != prefabRoot) return;
            var location = path.Count == 0 ? Root : Root.Find(string.Join("/", path));
            if (location == null) return;
            var copied = CopyHierarchy(source, location);
            copied.SetLocalPositionAndRotation(prefabPart.localPosition, prefabPart.localRotation);
            copied.localScale = prefabPart.localScale;
            copied.gameObject.SetActive(prefabPart.gameObject.activeSelf);
            attachmentRoots.Add(source);
        }

        /// <summary>
        /// Must run after every AddDetached call, or the detached parts get no renderers.
        /// </summary>
        internal void Finish() => CopyRenderers();

        internal void Sync() {
            foreach (var pair in transforms) {
                // The root is skipped so it keeps the position and scale set from the weapon data.
                if (pair.Key == null || pair.Value == null || pair.Key == sourceRoot || attachmentRoots.Contains(pair.Key)) continue;
                pair.Value.SetLocalPositionAndRotation(pair.Key.localPosition, pair.Key.localRotation);
                pair.Value.localScale = pair.Key.localScale;
                pair.Value.gameObject.SetActive(pair.Key.gameObject.activeSelf);
            }
            foreach (var pair in renderers) {
                if (pair.Key == null || pair.Value == null) continue;
                pair.Value.enabled = pair.Key.enabled;
                // Shared materials and property blocks are copied every frame, and the materials
                // list is reused as a buffer.
                materials.Clear(); pair.Key.GetSharedMaterials(materials); pair.Value.SetSharedMaterials(materials);
                pair.Key.GetPropertyBlock(properties); pair.Value.SetPropertyBlock(properties);
            }
        }

        public void Dispose() {
            if (Root != null) {
                Root.gameObject.SetActive(false);
                // Destroy is deferred in play mode; DestroyImmediate is used otherwise.
                if (Application.isPlaying) UnityEngine.Object.Destroy(Root.gameObject);
                else UnityEngine.Object.DestroyImmediate(Root.gameObject);
            }
            transforms.Clear(); renderers.Clear(); attachmentRoots.Clear();
        }

        /// <summary>
        /// Copies the hierarchy depth first, giving each copy its parent's layer and the original's
        /// local pose.
        /// </summary>
        private Transform CopyHierarchy(Transform original, Transform parent) {
            var copy = new GameObject(original.name).transform;
            copy.SetParent(parent, false); copy.gameObject.layer = parent.gameObject.layer;
            copy.SetLocalPositionAndRotation(original.localPosition, original.localRotation);
            copy.localScale = original.localScale;
            // Keep GunModel active; its magazine start depends on that state.
            copy.gameObject.SetActive(original == sourceRoot || original.gameObject.activeSelf);
            // Dictionary.Add throws on a duplicate, so each original may be copied only once.
            transforms.Add(original, copy);
            for (var i = 0; i < original.childCount; i++) CopyHierarchy(original.GetChild(i), copy);
            return copy;
        }

        private void CopyRenderers() {
            foreach (var pair in transforms) {
                // Only SkinnedMeshRenderers, and MeshRenderers that have a MeshFilter, are copied;
                // other renderers get no copy.
                foreach (var renderer in pair.Key.GetComponents<Renderer>()) {
                    var target = renderer switch {
                        SkinnedMeshRenderer skinned => CreateSkinned(pair.Value.gameObject, skinned),
                        MeshRenderer mesh when pair.Key.TryGetComponent<MeshFilter>(out var filter) => CreateMesh(pair.Value.gameObject, filter),
                        _ => null
                    };
                    if (target is null) continue;
                    target.sharedMaterials = renderer.sharedMaterials; target.renderingLayerMask = 1; target.shadowCastingMode = renderer.shadowCastingMode; target.receiveShadows = renderer.receiveShadows;
                    renderers.Add(renderer, target);
                }
            }
        }

        private Renderer CreateSkinned(GameObject target, SkinnedMeshRenderer source) {
            var result = target.AddComponent<SkinnedMeshRenderer>();
            result.sharedMesh = source.sharedMesh;
            var bones = source.bones;
            // Bones are remapped to their copies; bones outside the copied hierarchy fall back to
            // the renderer's own copied object.
            for (var i = 0; i < bones.Length; i++) bones[i] = bones[i] != null && transforms.TryGetValue(bones[i], out var bone) ? bone : target.transform;
            result.bones = bones;
            // A root bone outside the copy falls back to Root.
            result.rootBone = source.rootBone != null && transforms.TryGetValue(source.rootBone, out var root) ? root : Root;
            result.localBounds = source.localBounds; result.quality = source.quality;
            return result;
        }

        private Renderer CreateMesh(GameObject target, MeshFilter source) {
            target.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            return target.AddComponent<MeshRenderer>();
        }
    }
}
