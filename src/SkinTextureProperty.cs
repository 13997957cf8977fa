/*
 * A skin property that replaces one original material with a copy using a replacement texture.
 * Apply has two paths. When an override list is given, a pooled material is configured and added
 * as a pair with the original. Otherwise a new material is created per owner key, recorded in
 * instances, applied with SetMaterialSkin, and later destroyed in Remove. The key is the owning
 * player for Character gear and the gear object itself for anything else.
 */
using System;
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;

namespace MikuGlider;

/// <summary>One ordinary original material instance with a replacement texture.</summary>
sealed class SkinTextureProperty : SkinUpgradeProperty, ISkinMaterialProperty
{
    readonly Material original;
    readonly Texture2D texture;
    /// <summary>
    /// Maps each owner key to the material created for it; a key holds at most one material.
    /// </summary>
    readonly Dictionary<object, Material> instances = new();

    public override float Chance => 1f;
    public int MaterialCount => 1;
    /// <summary>
    /// The index is ignored because MaterialCount is 1.
    /// </summary>
    public Material GetMaterialAt(int index) => original;

    internal SkinTextureProperty(Material original, Texture2D texture)
    {
        if (original == null) throw new ArgumentNullException(nameof(original));
        this.original = original;
        this.texture = texture;
    }

    public override float GetPropertyChance(Pigeon.Math.Random random, IUpgradable gear) => 1f;

    public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
    {
        if (overrideMaterials != null)
        {
            // The pooled material is only configured here; it is not stored in instances and is
            // never destroyed by this class.
            Material pooled = SkinUpgrade.GetMaterial(SkinMaterialFactory.Shader);
            SkinMaterialFactory.Apply(pooled, texture);
            overrideMaterials.Add(new SkinOverrideMaterial(pooled, original));
            return;
        }

        object key = GetOwnerKey(gear, owner);
        // The previous material for the key is removed first, so a repeated Apply neither keeps a
        // stale material nor throws on the duplicate Dictionary.Add.
        RemoveInstance(gear, gear.GetPrefab(), owner, key);
        Material material = SkinMaterialFactory.Create(texture);
        instances.Add(key, material);
        gear.SetMaterialSkin(gear.GetPrefab(), original, material, owner);
    }

    public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner) =>
        RemoveInstance(gear, prefab, owner, GetOwnerKey(gear, owner));

    public override void AddModifiableMaterials(IUpgradable gear, Player owner, List<Material> materials)
    {
        if (instances.TryGetValue(GetOwnerKey(gear, owner), out Material material)) materials.Add(material);
    }

    public void AddInstancesToList(IUpgradable gear, Player player, List<Material> materialBuffer, Range<int>? materialRange, ref int materialIndex)
    {
        // With no range, every call adds the material. With a range, it is added only when
        // materialIndex lies within the inclusive min to max. The index advances by one either
        // way, matching MaterialCount.
        if (!materialRange.HasValue || (materialIndex >= materialRange.Value.min && materialIndex <= materialRange.Value.max))
            AddModifiableMaterials(gear, player, materialBuffer);
        materialIndex++;
    }

    void RemoveInstance(IUpgradable gear, IUpgradable prefab, Player owner, object key)
    {
        if (!instances.TryGetValue(key, out Material material)) return;
        // The material is unhooked from the gear before it is destroyed, and then its key is
        // dropped.
        gear.RemoveMaterialSkin(prefab, material, owner);
        UnityEngine.Object.Destroy(material);
        instances.Remove(key);
    }

    /// <summary>
    /// Character gear is keyed by its player, so each player's character gets its own material;
    /// other gear is keyed by the gear instance.
    /// </summary>
    static object GetOwnerKey(IUpgradable gear, Player owner) => gear is Character ? owner : gear;
}
