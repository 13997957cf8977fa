/*
 * Keeps the body mesh and extra visuals of registered skins in step on players, third-person rigs
 * and menu previews. Each method maps a renderer's current mesh to a registered skin through
 * SkinRegistry.FindByBody, and SelectBody picks the body variant depending on whether a hat is
 * worn. Preview renderers are cached per MenuRig in a ConditionalWeakTable, so an entry lasts only
 * as long as its menu. PrepareSkinChange releases pose bindings on the current renderers before a
 * mesh swap.
 */
using System;
using System.Collections.Generic;
using Animancer;
using Pigeon.Movement;
using UnityEngine;

namespace MikuGlider;

sealed class SkinAppearanceController
{
    readonly SkinRegistry skins;
    /// <summary>
    /// Entries are weakly keyed, so a destroyed MenuRig's cache does not keep it alive.
    /// </summary>
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<MenuRig, PreviewBody> previewBodies = new();

    internal SkinAppearanceController(SkinRegistry skins)
    {
        this.skins = skins;
    }

    internal static void ReleaseVisualBinding(Renderer renderer)
    {
        // Null renderers and renderers that are not skinned are skipped, because the pattern does
        // not match them.
        if (renderer is not SkinnedMeshRenderer skinned) return;
        ModelPoseCorrections.PrepareMeshChange(skinned);
    }

    internal static void PrepareSkinChange(PlayerAnimation animator, bool firstPersonView)
    {
        Transform firstPerson = firstPersonView ? animator.FirstPersonRoot : null;
        // Children 1 and 2 of the first-person root hold the left-arm and right-arm renderers, so
        // at least three children are required.
        if (firstPerson != null && firstPerson.childCount >= 3)
        {
            ReleaseVisualBinding(firstPerson.GetChild(1).GetComponent<SkinnedMeshRenderer>());
            ReleaseVisualBinding(firstPerson.GetChild(2).GetComponent<SkinnedMeshRenderer>());
        }
        PrepareRigSkinChange(animator.ThirdPersonRig);
        if (animator.SelfThirdPersonAnimator != null) PrepareRigSkinChange(NativeSkinAccess.GetSelfRig(animator.SelfThirdPersonAnimator));
    }

    internal static void PrepareRigSkinChange(ThirdPersonRig rig)
    {
        if (rig != null && rig.SkinRenderers != null && rig.SkinRenderers.Length > 0)
            ReleaseVisualBinding(rig.SkinRenderers[0]);
    }

    internal void RefreshPlayer(Pigeon.Movement.Player player)
    {
        if (player == null || player.Animator == null) return;
        // The skin is null when the override mesh is not a registered body. Wrists are refreshed
        // before that check, so their visuals still receive null when the skin is not registered.
        RegisteredSkin skin = skins.FindByBody(player.Animator.OverrideThirdPersonMesh);
        RefreshFirstPersonWrists(player, skin);
        if (skin == null) return;
        var active = NativeSkinAccess.GetActiveSkins(player);
        if (active == null) return;
        bool baseFound = false;
        bool hatFound = false;
        // baseFound is set if the skin's own upgrade is active. hatFound is set if any other
        // SkinUpgrade, other than the mask, has a hat that yields an instance.
        foreach (SkinInstance instance in active)
        {
            Upgrade upgrade = instance.Upgrade;
            if (ReferenceEquals(upgrade, skin.Upgrade)) baseFound = true;
            // Skips upgrades that are not skin upgrades, the mask upgrade, skins without a hat
            // property, and hats that produce no instance.
            if (upgrade is not SkinUpgrade || ReferenceEquals(upgrade, MikuGliderPlugin.Mask?.Upgrade) ||
                !SkinUpgrade.GetHat(player.Character, player, upgrade, out SkinUpgradeProperty_Hat hat) ||
                hat.GetInstance(player, out var _, out int _, false) == null) continue;
            hatFound = true;
        }
        // The body is swapped only while the registered skin's own upgrade is among the active
        // skins.
        if (!baseFound) return;
        Mesh body = skin.SelectBody(hatFound);
        NativeSkinAccess.SetBodyOverride(player.Animator, body);
        UpdateRigBody(player.Animator.ThirdPersonRig, body);
        EnsureRigVisuals(player.Animator.ThirdPersonRig, player);
        var self = player.Animator.SelfThirdPersonAnimator;
        // The self-view rig is updated only while it is showing this player's character.
        if (self != null && ReferenceEquals(self.CurrentCharacter, player.Character))
        {
            UpdateRigBody(self.Rig, body);
            EnsureRigVisuals(self.Rig, player);
        }
    }

    static void RefreshFirstPersonWrists(Pigeon.Movement.Player player, RegisteredSkin skin)
    {
        if (!player.IsLocalPlayer) return;
        Transform root = player.Animator.FirstPersonRoot;
        if (root == null || root.childCount < 3) return;
        for (int index = 0; index < 2; index++)
        {
            // Index 0 is the left wrist and index 1 the right. The correction mesh is passed only
            // if the skin definition enables that side; otherwise null is passed.
            bool enabled = skin != null && (index == 0 ? skin.Definition.CorrectFirstPersonLeftWrist : skin.Definition.CorrectFirstPersonRightWrist);
            var renderer = root.GetChild(index + 1).GetComponent<SkinnedMeshRenderer>();
            var mesh = skin?.Assets.GetMesh(index == 0 ? "arm-left" : "arm-right");
            FirstPersonWristVisual.Attach(renderer, enabled ? mesh : null, skin?.Assets.ModelDefinition);
            if (renderer != null)
                ModelPoseCorrections.Attach(renderer, skin?.Assets.Corrections, player.Animator.WeaponRoot, "");
        }
    }

    internal void RefreshUtilities(Pigeon.Movement.Player player)
    {
        if (player == null || !player.IsLocalPlayer) return;
        Wingsuit wingsuit = GliderEquipment.FindWingsuit(player);
        if (wingsuit != null && wingsuit.Prefab != null && ReferenceEquals(NativeSkinAccess.GetWingsuitOwner(wingsuit), player))
            wingsuit.OnSkinsApplied();
    }

    internal void ApplyUtilityMaterials(Pigeon.Movement.Player player, Transform left, Transform right, Transform salvo)
    {
        if (player == null || player.Animator == null) return;
        RegisteredSkin skin = skins.FindByBody(player.Animator.OverrideThirdPersonMesh);
        // Hair visuals are attached before the null check, so they receive a null skin when none
        // is registered.
        FlightHairVisual.Attach(left, skin, player, 0f);
        FlightHairVisual.Attach(right, skin, player, 1.1f);
        if (skin == null) return;
        SetUtilityMaterial(left, skin.UtilityMaterial);
        SetUtilityMaterial(right, skin.UtilityMaterial);
        SetUtilityMaterial(salvo, skin.UtilityMaterial);
    }

    internal void RefreshPreview(MenuRig menu, Character character, Transform head)
    {
        if (menu == null || character == null) return;
        SkinnedMeshRenderer renderer = FindPreviewBody(menu);
        if (renderer == null) return;
        RegisteredSkin skin = skins.FindByBody(renderer.sharedMesh);
        bool hat = head != null && HasPreviewHat(menu, character);
        // skin is not null here, because FindPreviewBody returns a renderer only when its mesh is
        // a registered body.
        Mesh body = skin.SelectBody(hat);
        // Assigns only on change, so an unchanged mesh is not reassigned every call.
        if (!ReferenceEquals(renderer.sharedMesh, body)) renderer.sharedMesh = body;
    }

    internal void PreparePreviewMaterials(Mesh mesh, List<Material> materials)
    {
        RegisteredSkin skin = skins.FindByBody(mesh);
        // The face texture is passed first and the body texture second; SkinMaterialOrder swaps a
        // two-entry list that holds them in the reverse order.
        if (skin != null) SkinMaterialOrder.Normalize(materials, skin.Assets.GetTexture("face-albedo"), skin.Assets.GetTexture("body-albedo"));
    }

    internal void ResetPreview(MenuRig menu)
    {
        if (menu == null) return;
        SkinnedMeshRenderer renderer = FindPreviewBody(menu);
        if (renderer == null) return;
        // Restores the skin's Body mesh; the lookup cannot be null for the same reason as in
        // RefreshPreview.
        Mesh body = skins.FindByBody(renderer.sharedMesh).Body;
        if (!ReferenceEquals(renderer.sharedMesh, body)) renderer.sharedMesh = body;
    }

    internal void EnsureRigVisuals(ThirdPersonRig rig, Pigeon.Movement.Player player)
    {
        // Returns unless the first skin renderer is a SkinnedMeshRenderer, which the pattern also
        // binds for the code below.
        if (rig == null || rig.SkinRenderers == null || rig.SkinRenderers.Length == 0 || rig.SkinRenderers[0] is not SkinnedMeshRenderer renderer) return;
        RegisteredSkin skin = skins.FindByBody(renderer.sharedMesh);
        // Hair is attached only when the rig has a head bone and the skin has hair data.
        if (rig.HeadBone != null && skin?.Assets.Hair != null)
            AnimatedHairVisual.Attach(rig.gameObject, renderer, rig.HeadBone, rig.MainRendererIndex, skin, player);
        if (skin?.Definition.PoseSkirt == true)
            SkirtGarmentVisual.Attach(rig.gameObject, renderer, rig.MainRendererIndex, skin, player, false);
        ModelPoseCorrections.Attach(renderer, skin?.Assets.Corrections, player?.Animator?.WeaponRoot, "");
    }

    internal void EnsurePreviewVisuals(MenuRig menu, Transform head)
    {
        if (menu == null) return;
        SkinnedMeshRenderer renderer = FindPreviewBody(menu);
        if (renderer == null) return;
        RegisteredSkin skin = skins.FindByBody(renderer.sharedMesh);
        if (head != null && skin?.Assets.Hair != null)
            AnimatedHairVisual.Attach(menu.gameObject, renderer, head, 1, skin, null);
        if (skin?.Definition.PoseSkirt == true)
            SkirtGarmentVisual.Attach(menu.gameObject, renderer, 1, skin, null, true);
        ModelPoseCorrections.Attach(renderer, skin?.Assets.Corrections, null, "");
    }

    void UpdateRigBody(ThirdPersonRig rig, Mesh body)
    {
        if (rig == null || rig.SkinRenderers == null || rig.SkinRenderers.Length == 0) return;
        // Replaces only a mesh that is already a registered body, so a rig wearing some other skin
        // keeps its mesh.
        if (rig.SkinRenderers[0] is SkinnedMeshRenderer renderer && !ReferenceEquals(renderer.sharedMesh, body) && skins.FindByBody(renderer.sharedMesh) != null)
            renderer.sharedMesh = body;
    }

    SkinnedMeshRenderer FindPreviewBody(MenuRig menu)
    {
        // GetValue creates an empty cache entry the first time a menu is seen.
        PreviewBody cache = previewBodies.GetValue(menu, CreatePreviewBody);
        // A cached renderer still under this menu is reused. If its mesh is no longer registered,
        // the method returns null without searching again.
        if (cache.Renderer != null && cache.Renderer.transform.IsChildOf(menu.transform))
            return skins.FindByBody(cache.Renderer.sharedMesh) == null ? null : cache.Renderer;
        // The search includes inactive children, and the first renderer with a registered body is
        // cached.
        foreach (SkinnedMeshRenderer renderer in menu.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (skins.FindByBody(renderer.sharedMesh) != null) { cache.Renderer = renderer; return renderer; }
        return null;
    }

    internal RegisteredSkin GetPreviewSkin(MenuRig menu)
    {
        // TryGetValue creates no entry, so this returns null until FindPreviewBody has cached a
        // renderer for the menu.
        if (previewBodies.TryGetValue(menu, out PreviewBody cache) && cache.Renderer != null)
            return skins.FindByBody(cache.Renderer.sharedMesh);
        return null;
    }

    static PreviewBody CreatePreviewBody(MenuRig menu) => new();

    sealed class PreviewBody
    {
        internal SkinnedMeshRenderer Renderer;
    }

    static bool HasPreviewHat(MenuRig menu, Character character)
    {
        // A hat override for this frame decides the answer alone, and equipped skins are then
        // ignored.
        if (menu.OverrideHatThisFrame != null) return HasHatProperty(menu.OverrideHatThisFrame);
        PlayerData.EquippedSkinEnumerator iterator = new(character);
        while (iterator.MoveNext()) if (HasHatProperty(iterator.Upgrade)) return true;
        return false;
    }

    static bool HasHatProperty(UpgradeInstance instance) =>
        instance?.Upgrade is SkinUpgrade upgrade && !ReferenceEquals(upgrade, MikuGliderPlugin.Mask?.Upgrade) &&
        upgrade.FindProperty<SkinUpgradeProperty_Hat>() != null;

    static void SetUtilityMaterial(Transform root, Material material)
    {
        if (root == null) return;
        SetRendererMaterial(root, material);
        // Only the root and its first child receive the material.
        if (root.childCount > 0) SetRendererMaterial(root.GetChild(0), material);
    }

    static void SetRendererMaterial(Transform transform, Material material)
    {
        MeshRenderer renderer = transform.GetComponent<MeshRenderer>();
        if (renderer != null) renderer.sharedMaterial = material;
    }
}
