// Stand-in for the game's player (Pigeon.Movement): Player with its skins, locks and gear; PlayerAnimation (first-person
// arms, body mesh override, animation layers); the third-person animator of the local player's own body; guns and the
// wingsuit.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Animancer;
using UnityEngine;

namespace Pigeon.Movement
{
    public class Player : MonoBehaviour
    {
        public delegate void MoveInputModifier(ref Vector2 input);

        public static Player LocalPlayer { get; set; }

        public PlayerAnimation Animator { get; set; }
        public Character Character { get; set; }
        public List<IGear> Gear { get; } = new();
        public IGear SelectedGear { get; private set; }
        public GameObject CurrentVehicle { get; set; }
        public bool IsAlive { get; set; } = true;
        public bool Sliding { get; set; }
        public bool Crouching { get; set; }
        public bool Grounded { get; set; } = true;
        public bool IsLocalPlayer => LocalPlayer == this;
        public int MovementControlLocks, GearLocks, InteractionLocks;
        public int FiringLocks { get; private set; }
        public Quaternion CameraRotation { get; private set; } = Quaternion.identity;
        // The local player's move input of the last frame, after ModifyRawMoveInput.
        public Vector2 MoveInput { get; private set; }
        public List<SkinInstance> ActiveSkins { get; private set; } = new();

        public event MoveInputModifier ModifyRawMoveInput;

        readonly List<(SkinUpgradeProperty property, Upgrade upgrade, IUpgradable gear, int seed)> appliedSkins = new();

        public void LockFiring(bool locked) => FiringLocks += locked ? 1 : -1;

        public void SetCameraRotation_Owner(Quaternion xLookRotation, float yaw)
        {
            CameraRotation = xLookRotation;
            transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        public void SelectGear(IGear gear)
        {
            if (SelectedGear is Gun previous) previous.IsGunHeld = false;
            SelectedGear = gear;
            if (gear is Gun gun) gun.IsGunHeld = true;
        }

        public T FindSkinProperty<T>() where T : UpgradeProperty
        {
            foreach (var skin in ActiveSkins)
                if (skin?.Upgrade is SkinUpgrade upgrade && upgrade.FindProperty<T>() is T property) return property;
            return null;
        }

        // Removes what the last call applied, then applies every active skin's properties to the character it wears,
        // then lets the wingsuit take the skin's meshes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplySkins()
        {
            foreach (var (property, upgrade, gear, seed) in appliedSkins)
            {
                var random = new Math.Random(seed);
                property.Remove(gear, gear.GetPrefab(), upgrade, seed, ref random, this);
            }
            appliedSkins.Clear();
            IUpgradable wearer = Character;
            if (wearer != null)
            {
                bool modified = false;
                foreach (var skin in ActiveSkins)
                {
                    if (skin == null || !(skin.Upgrade is SkinUpgrade upgrade)) continue;
                    var random = new Math.Random(skin.seed);
                    foreach (var property in upgrade.Properties)
                    {
                        if (!(property is SkinUpgradeProperty skinProperty) ||
                            random.NextFloat() >= skinProperty.Chance * skinProperty.GetPropertyChance(random, wearer)) continue;
                        skinProperty.Apply(wearer, upgrade, skin.seed, ref random, this, ref modified, null);
                        appliedSkins.Add((skinProperty, upgrade, wearer, skin.seed));
                    }
                }
            }
            foreach (var gear in Gear)
                if (gear is Wingsuit wingsuit) wingsuit.OnSkinsApplied();
        }

        private void Update()
        {
            if (!IsLocalPlayer) return;
            var input = PlayerInput.MoveInput();
            ModifyRawMoveInput?.Invoke(ref input);
            MoveInput = input;
        }
    }

    public class PlayerAnimation : MonoBehaviour
    {
        public sealed class Key
        {
            public AnimationClip clip;
            public float fadeDuration;
        }

        private bool isFirstPerson;
        private Player playerMovement;
        private Mesh overrideThirdPersonMesh;

        public bool IsFirstPerson { get => isFirstPerson; set => isFirstPerson = value; }
        public Player PlayerMovement { get => playerMovement; set => playerMovement = value; }
        // Children 1 and 2 are the first-person arm renderers.
        public Transform FirstPersonRoot;
        public Transform WeaponRoot, MagRoot, Mag1Root;
        public ThirdPersonRig ThirdPersonRig;
        public ThirdPersonAnimator SelfThirdPersonAnimator;
        public Mesh OverrideThirdPersonMesh => overrideThirdPersonMesh;
        // 0 base, 1 upper body, 2 weapon.
        public AnimancerLayer[] Layers { get; } = { new AnimancerLayer(), new AnimancerLayer(), new AnimancerLayer() };

        public AnimancerState GetCurrentState(int layer) => layer >= 0 && layer < Layers.Length ? Layers[layer].CurrentState : null;

        // Plays each key of the gear's set on the layer of the same index.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ImportAnimationSet(Key[] animationSet)
        {
            if (animationSet == null) return;
            for (int i = 0; i < animationSet.Length && i < Layers.Length; i++)
                if (animationSet[i] != null) Layers[i].Play(animationSet[i].clip).Key = animationSet[i];
        }

        // Null meshes restore the character's own body and arm meshes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideSkinnedMeshes(Mesh thirdPersonMesh, Mesh firstPersonArmL, Mesh firstPersonArmR)
        {
            overrideThirdPersonMesh = thirdPersonMesh;
            var character = playerMovement != null ? playerMovement.Character : null;
            if (ThirdPersonRig != null && ThirdPersonRig.SkinRenderers != null && ThirdPersonRig.SkinRenderers.Length > 0)
                SetMesh(ThirdPersonRig.SkinRenderers[0], thirdPersonMesh != null ? thirdPersonMesh : character != null ? character.DefaultBodyMesh : null);
            if (isFirstPerson && FirstPersonRoot != null && FirstPersonRoot.childCount >= 3)
            {
                SetMesh(FirstPersonRoot.GetChild(1).GetComponent<SkinnedMeshRenderer>(), firstPersonArmL != null ? firstPersonArmL : character != null ? character.DefaultArmMesh(1) : null);
                SetMesh(FirstPersonRoot.GetChild(2).GetComponent<SkinnedMeshRenderer>(), firstPersonArmR != null ? firstPersonArmR : character != null ? character.DefaultArmMesh(2) : null);
            }
            if (SelfThirdPersonAnimator != null) SelfThirdPersonAnimator.UpdateMesh();
        }

        internal static void SetMesh(Renderer renderer, Mesh mesh)
        {
            if (renderer is SkinnedMeshRenderer skinned && mesh != null) skinned.sharedMesh = mesh;
        }
    }

    public class ThirdPersonGearAnimationSet
    {
        public PlayerAnimation.Key slide, jumpLoop, run, idle;
    }

    // Animates the local player's own third-person body (shown in third person); sits on that rig's root.
    public class ThirdPersonAnimator : MonoBehaviour
    {
        private GameObject thirdPersonRig;

        public GameObject RigObject { get => thirdPersonRig; set => thirdPersonRig = value; }
        public ThirdPersonRig Rig => thirdPersonRig != null ? thirdPersonRig.GetComponent<ThirdPersonRig>() : null;
        public Player Owner { get; set; }
        public Character CurrentCharacter { get; set; }
        // 0 base, 1 additive gear overlay.
        public AnimancerLayer[] Layers { get; } = { new AnimancerLayer(), new AnimancerLayer() };
        public AnimancerState CurrentState { get; private set; }
        public PlayerAnimation.Key CurrentStateKey { get; private set; }
        public PlayerAnimation.Key AdditiveKey { get; private set; }

        // A NaN x keeps the position.
        public void SetTransform(Vector3 position, Quaternion rotation)
        {
            if (!float.IsNaN(position.x)) transform.localPosition = position;
            transform.localRotation = rotation;
        }

        // fadeDuration < 0 uses the key's; normalizedTime < 0 keeps the state's time.
        public void SetState(PlayerAnimation.Key key, float fadeDuration, float normalizedTime)
        {
            if (key == null) return;
            CurrentState = Layers[0].Play(key.clip);
            CurrentState.Key = key;
            if (normalizedTime >= 0f) CurrentState.NormalizedTime = normalizedTime;
            CurrentStateKey = key;
        }

        public void PlayAdditive(PlayerAnimation.Key key, bool restart)
        {
            if (key == null) return;
            Layers[1].IsAdditive = true;
            var state = Layers[1].Play(key.clip);
            state.Key = key;
            if (restart) state.NormalizedTime = 0f;
            AdditiveKey = key;
        }

        // The overlay layer's state for the key, created when missing.
        public AnimancerState CreateState(PlayerAnimation.Key key)
        {
            var layer = Layers[1];
            for (int i = 0; i < layer.ChildCount; i++)
                if (layer.GetChild(i).Clip == key.clip) return layer.GetChild(i);
            var state = layer.CreateState(key.clip);
            state.Key = key;
            return state;
        }

        // Shows the owner's override body, else the current character's own body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMesh()
        {
            var rig = Rig;
            if (rig == null || rig.SkinRenderers == null || rig.SkinRenderers.Length == 0) return;
            var body = Owner != null && Owner.Animator != null ? Owner.Animator.OverrideThirdPersonMesh : null;
            PlayerAnimation.SetMesh(rig.SkinRenderers[0], body != null ? body : CurrentCharacter != null ? CurrentCharacter.DefaultBodyMesh : null);
        }

        // A finished state (normalized time >= 1) falls back to the character's idle.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleInterrupts()
        {
            var idle = CurrentCharacter != null && CurrentCharacter.ThirdPersonAnimationSet != null ? CurrentCharacter.ThirdPersonAnimationSet.idle : null;
            if (CurrentState != null && CurrentState.NormalizedTime >= 1f && idle != null && CurrentStateKey != idle) SetState(idle, -1f, 0f);
        }

        private void Update() => HandleInterrupts();
    }

    public interface IGear { }

    public class Gun : MonoBehaviour, IGear
    {
        [Serializable]
        public struct ThirdPersonData
        {
            public Vector3 position;
            public Quaternion rotation;
            public ThirdPersonGearAnimationSet animationSet;
        }

        private ThirdPersonData[] thirdPersonData;
#pragma warning disable CS0169, CS0414 // read by the plug-in through reflection
        private float thirdPersonScaleMultiplier = 1f;
        private bool isGunHeld;
        private Transform mag1Model;
#pragma warning restore CS0169, CS0414

        public Transform GunModel, MagModel;
        public Renderer[] SkinRenderers;
        public IGear Prefab;
        // Host setters for the private data (indexed by Character.Index).
        public ThirdPersonData[] ThirdPersonDataList { get => thirdPersonData; set => thirdPersonData = value; }
        public bool IsGunHeld { get => isGunHeld; set => isGunHeld = value; }
    }

    public class Wingsuit : MonoBehaviour, IGear
    {
        private Player player;
        private Transform wingLeft, wingRight, salvoModel;
        private PlayerAnimation.Key thirdPersonFlyAnimation;
        MeshFilter[] parts = Array.Empty<MeshFilter>();
        Mesh[] defaults = Array.Empty<Mesh>();

        public bool IsFlying { get; set; }
        public IGear Prefab { get; set; }

        // Host: each of the three parts carries a MeshFilter and MeshRenderer, and so does its child 0.
        public void Initialize(Player player, Transform wingLeft, Transform wingRight, Transform salvoModel, PlayerAnimation.Key flyAnimation)
        {
            this.player = player;
            this.wingLeft = wingLeft;
            this.wingRight = wingRight;
            this.salvoModel = salvoModel;
            thirdPersonFlyAnimation = flyAnimation;
            parts = new MeshFilter[6];
            var roots = new[] { wingLeft, wingRight, salvoModel };
            for (int i = 0; i < roots.Length; i++)
            {
                if (roots[i] == null) continue;
                parts[i * 2] = roots[i].GetComponent<MeshFilter>();
                if (roots[i].childCount > 0) parts[i * 2 + 1] = roots[i].GetChild(0).GetComponent<MeshFilter>();
            }
            defaults = Array.ConvertAll(parts, part => part != null ? part.sharedMesh : null);
        }

        // The owner's Glider skin gives wing and salvo meshes; without one the wingsuit's own meshes return.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSkinsApplied()
        {
            var model = player != null ? player.FindSkinProperty<SkinUpgradeProperty_Glider_CharacterModel>() : null;
            var skin = model == null ? null : new[] { model.wingBase, model.wingBlades, model.wingBase, model.wingBlades, model.salvoConnection, model.salvoGun };
            for (int i = 0; i < parts.Length; i++)
                if (parts[i] != null) parts[i].sharedMesh = skin != null && skin[i] != null ? skin[i] : defaults[i];
        }
    }
}
