// Stand-in for the game's world objects outside the player: Global (characters and the upgrade list), Character (its
// model templates and per-owner material skins), ThirdPersonRig, the menu rig with its hat preview, the character and
// gear selection windows, and dead player parts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using UnityEngine;

public class Global : ScriptableObject, IUpgradable
{
    public sealed class UpgradeList
    {
        public readonly List<Upgrade> Upgrades = new();
    }

    public static Global Instance { get; set; }
    public Character GliderCharacter, BruiserCharacter, ScrapperCharacter, WranglerCharacter, MycologistCharacter;
    public UpgradeList Info { get; } = new();

    public IUpgradable GetPrefab() => this;

    // Global cosmetics are worn on the owner's character, which keeps the material skins.
    public void SetMaterialSkin(IUpgradable prefab, Material original, Material replacement, Player owner)
    {
        if (owner != null && owner.Character != null) owner.Character.SetMaterialSkin(owner.Character, original, replacement, owner);
    }

    public void RemoveMaterialSkin(IUpgradable prefab, Material material, Player owner)
    {
        if (owner != null && owner.Character != null) owner.Character.RemoveMaterialSkin(owner.Character, material, owner);
    }
}

public class Character : ScriptableObject, IUpgradable
{
    // Templates: ThirdPersonModel carries a ThirdPersonRig; FirstPersonModel's children 1 and 2 are the arm renderers.
    public GameObject ThirdPersonModel, FirstPersonModel;
    public int Index;
    public ThirdPersonGearAnimationSet ThirdPersonAnimationSet, ThirdPersonCrouchAnimationSet;
    readonly Dictionary<Player, Dictionary<Material, Material>> materialSkins = new();

    public IUpgradable GetPrefab() => this;

    // Replaces the original material on every renderer of the owner's rigs and arms; one replacement per original.
    public void SetMaterialSkin(IUpgradable prefab, Material original, Material replacement, Player owner)
    {
        if (owner == null || original == null) return;
        if (!materialSkins.TryGetValue(owner, out var map)) materialSkins.Add(owner, map = new Dictionary<Material, Material>());
        Swap(owner, map.TryGetValue(original, out var previous) ? previous : original, replacement);
        map[original] = replacement;
    }

    public void RemoveMaterialSkin(IUpgradable prefab, Material material, Player owner)
    {
        if (owner == null || !materialSkins.TryGetValue(owner, out var map)) return;
        Material original = null;
        foreach (var pair in map)
            if (pair.Value == material) original = pair.Key;
        if (original == null) return;
        map.Remove(original);
        Swap(owner, material, original);
    }

    // Host read-back: the owner's replacement for an original material, or null.
    public Material GetMaterialSkin(Player owner, Material original) =>
        owner != null && materialSkins.TryGetValue(owner, out var map) && map.TryGetValue(original, out var replacement) ? replacement : null;

    internal SkinnedMeshRenderer DefaultBody
    {
        get
        {
            var rig = ThirdPersonModel != null ? ThirdPersonModel.GetComponent<ThirdPersonRig>() : null;
            return rig != null && rig.SkinRenderers != null && rig.SkinRenderers.Length > 0 ? rig.SkinRenderers[0] as SkinnedMeshRenderer : null;
        }
    }

    internal Mesh DefaultBodyMesh => DefaultBody != null ? DefaultBody.sharedMesh : null;

    internal Mesh DefaultArmMesh(int child)
    {
        var hands = FirstPersonModel != null ? FirstPersonModel.transform : null;
        var arm = hands != null && hands.childCount > child ? hands.GetChild(child).GetComponent<SkinnedMeshRenderer>() : null;
        return arm != null ? arm.sharedMesh : null;
    }

    static void Swap(Player owner, Material from, Material to)
    {
        var animator = owner.Animator;
        if (animator == null) return;
        var self = animator.SelfThirdPersonAnimator != null ? animator.SelfThirdPersonAnimator.Rig : null;
        foreach (var root in new Component[] { animator.ThirdPersonRig, self, animator.FirstPersonRoot })
        {
            if (root == null) continue;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] == from) { materials[i] = to; changed = true; }
                if (changed) renderer.sharedMaterials = materials;
            }
        }
    }
}

public class ThirdPersonRig : MonoBehaviour
{
    public Renderer[] SkinRenderers;
    public int MainRendererIndex = 1, LightRendererIndex = 0;
    public Transform HeadBone, WeaponRootThirdPerson;
    // Where hats hang (e.g. joint_Neck); HeadBone when unset.
    public Transform HatBone;
    public float HatScaleOverride;
    public Vector3 HatOffset, HatRotation;
}

// The menu's character preview. LateUpdate previews the overridden (or else the first equipped) hat at headBone.
public class MenuRig : MonoBehaviour
{
    private Character character;
    private Transform headBone;

    public UpgradeInstance OverrideHatThisFrame { get; set; }

    public void Setup(Character character, Transform headBone)
    {
        this.character = character;
        this.headBone = headBone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var shown = OverrideHatThisFrame;
        OverrideHatThisFrame = null;
        if (shown == null && character != null)
        {
            var equipped = new PlayerData.EquippedSkinEnumerator(character);
            while (equipped.MoveNext())
                if (SkinUpgrade.GetHat(character, null, equipped.Upgrade.Upgrade, out _)) { shown = equipped.Upgrade; break; }
        }
        if (shown != null && SkinUpgrade.GetHat(character, null, shown.Upgrade, out var hat)) DrawHatPreview(shown, hat);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() => OverrideHatThisFrame = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DrawHatPreview(UpgradeInstance upgrade, SkinUpgradeProperty_Hat hat)
    {
        if (hat == null || headBone == null) return;
        var renderParams = new RenderParams { layer = gameObject.layer, renderingLayerMask = 1u };
        hat.RenderPreview(headBone.localToWorldMatrix, renderParams, hat.defaultMaterials, 1f);
    }
}

// The character select screen: a preview renderer shows the character's body with a skin's mesh and override materials.
public static class CharacterSelectWindow
{
    public static void ShowSkin(Renderer renderer, Character character, SkinUpgrade skin)
    {
        var body = character.DefaultBody;
        var materials = new List<Material>(body != null ? body.sharedMaterials : renderer.sharedMaterials);
        Mesh mesh = body != null ? body.sharedMesh : null;
        if (skin != null)
        {
            SkinUpgrade.ReplaceMaterials(materials, skin.GetOverrideMaterials(character));
            var model = skin.FindProperty<SkinUpgradeProperty_Glider_CharacterModel>();
            if (model != null && model.thirdPersonMesh != null) mesh = model.thirdPersonMesh;
        }
        ApplySkin(renderer, materials, mesh);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplySkin(Renderer renderer, List<Material> mats, Mesh mesh)
    {
        if (renderer == null) return;
        if (mats != null) renderer.SetSharedMaterials(mats);
        if (mesh != null && renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = mesh;
    }
}

// The gear selection screen: the gear preview under root gets the skin's override materials.
public static class GearSelectionWindow
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupSkinMaterials(GameObject root, IUpgradable gear, SkinUpgrade skin)
    {
        if (root == null || skin == null) return;
        var overrides = skin.GetOverrideMaterials(gear);
        var materials = new List<Material>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            materials.Clear();
            renderer.GetSharedMaterials(materials);
            SkinUpgrade.ReplaceMaterials(materials, overrides);
            renderer.SetSharedMaterials(materials);
        }
    }
}

// A dead player's body part. Initialize_ClientRpc puts the dead player's Glider skin death mesh (torso or legs) on each
// section, or the section's original mesh without such a skin.
public class DeadPlayerPart : MonoBehaviour
{
    [Serializable]
    public class PartSectionData
    {
        public sealed class VariantData
        {
            public Mesh mesh;
            public Vector3 holdPosition;
            public Vector3 holdRotation;
        }

        public sealed class PartMesh
        {
            public SkinnedMeshRenderer mesh;
            internal Mesh original;
        }

        public bool legs;
        public PartMesh[] meshes;
    }

    private PartSectionData[] sections;

    public PartSectionData[] Sections { get => sections; set => sections = value; }
    public Player Owner { get; private set; }
    public bool IsSpawned { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize_ClientRpc(Player player)
    {
        Owner = player;
        IsSpawned = true;
        var model = player != null ? player.FindSkinProperty<SkinUpgradeProperty_Glider_CharacterModel>() : null;
        if (sections == null) return;
        foreach (var section in sections)
        {
            if (section?.meshes == null) continue;
            var variant = model == null ? null : section.legs ? model.legData : model.torsoData;
            foreach (var part in section.meshes)
            {
                if (part == null || part.mesh == null) continue;
                if (part.original == null) part.original = part.mesh.sharedMesh;
                part.mesh.sharedMesh = variant != null && variant.mesh != null ? variant.mesh : part.original;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNetworkDespawn()
    {
        IsSpawned = false;
        Owner = null;
    }
}
