// Stand-in for the game's upgrade and cosmetic model: upgrades (ScriptableObjects) with id, name, rarity and properties;
// skin properties the game applies to a player (textures, the Glider character model, hats); saved skin instances and
// the profile's upgrade instances.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using UnityEngine;
using Object = UnityEngine.Object;

public enum Rarity { Common, Uncommon, Rare, Epic }

public enum SkinType { Character, Hat }

// Numeric id plus the namespace of the mod (or game) that registered it; equal only when both match.
public readonly struct UpgradeID : IEquatable<UpgradeID>
{
    public readonly int ID;
    public readonly string Namespace;

    public UpgradeID(int id, string ns)
    {
        ID = id;
        Namespace = ns;
    }

    public bool Equals(UpgradeID other) => ID == other.ID && string.Equals(Namespace, other.Namespace, StringComparison.Ordinal);
    public override bool Equals(object obj) => obj is UpgradeID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(ID, Namespace);
    public override string ToString() => Namespace + ":" + ID;
}

// Anything that wears upgrades. Material skins are kept per owning player.
public interface IUpgradable
{
    IUpgradable GetPrefab();
    void SetMaterialSkin(IUpgradable prefab, Material original, Material replacement, Player owner);
    void RemoveMaterialSkin(IUpgradable prefab, Material material, Player owner);
}

#pragma warning disable CS0649, CS0169 // filled from the game's asset data; the plug-in sets them by reflection
public class Upgrade : ScriptableObject
{
    public enum UpgradeFlags { None = 0 }
    public enum CollectionSource { None = 0 }

    private int id;
    private string _name;
    private Sprite icon;
    private CollectionSource collectionSource;
    private UpgradeProperty[] properties = Array.Empty<UpgradeProperty>();

    public Rarity Rarity { get; private set; }
    public UpgradeFlags Flags { get; private set; }
    public int NumberID => id;
    public string Name => _name;
    public Sprite Icon => icon;
    public IReadOnlyList<UpgradeProperty> Properties => properties;

    // Host: what the game's asset data holds for a native upgrade.
    public void Define(int id, string name, Rarity rarity = Rarity.Common, Sprite icon = null)
    {
        this.id = id;
        _name = name;
        Rarity = rarity;
        this.icon = icon;
    }

    public void SetProperties(UpgradeProperty[] properties) => this.properties = properties ?? Array.Empty<UpgradeProperty>();

    public T FindProperty<T>() where T : UpgradeProperty
    {
        foreach (var property in properties)
            if (property is T match) return match;
        return null;
    }
}
#pragma warning restore CS0649, CS0169

public class SkinUpgrade : Upgrade
{
    private SkinType skinType;

    public SkinType SkinType { get => skinType; set => skinType = value; }

    public static bool GetHat(Character character, Player player, Upgrade upgrade, out SkinUpgradeProperty_Hat hat)
    {
        hat = upgrade is SkinUpgrade skin ? skin.FindProperty<SkinUpgradeProperty_Hat>() : null;
        return hat != null;
    }

    // A material the caller configures for a preview.
    public static Material GetMaterial(Shader shader) => new Material(shader) { name = "Skin preview material" };

    // The preview path: every skin property hands back (replacement, original) pairs instead of touching the gear.
    internal List<SkinOverrideMaterial> GetOverrideMaterials(IUpgradable gear)
    {
        var overrides = new List<SkinOverrideMaterial>();
        bool modified = false;
        var random = new Pigeon.Math.Random(0);
        foreach (var property in Properties)
            if (property is SkinUpgradeProperty skin) skin.Apply(gear, this, 0, ref random, null, ref modified, overrides);
        return overrides;
    }

    internal static void ReplaceMaterials(List<Material> materials, List<SkinOverrideMaterial> overrides)
    {
        for (int i = 0; i < materials.Count; i++)
            foreach (var entry in overrides)
                if (materials[i] != null && materials[i] == entry.original) { materials[i] = entry.material; break; }
    }
}

public abstract class UpgradeProperty { }

public abstract class SkinUpgradeProperty : UpgradeProperty
{
    public virtual float Chance => 1f;
    public virtual float GetPropertyChance(Pigeon.Math.Random random, IUpgradable gear) => Chance;
    public abstract void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials);
    public virtual void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner) { }
    public virtual void AddModifiableMaterials(IUpgradable gear, Player owner, List<Material> materials) { }
}

public interface ISkinMaterialProperty
{
    int MaterialCount { get; }
    Material GetMaterialAt(int index);
    void AddInstancesToList(IUpgradable gear, Player player, List<Material> materialBuffer, Range<int>? materialRange, ref int materialIndex);
}

public sealed class SkinOverrideMaterial
{
    public Material material;
    public Material original;

    public SkinOverrideMaterial(Material material, Material original)
    {
        this.material = material;
        this.original = original;
    }
}

public struct Range<T>
{
    public T min;
    public T max;
}

// A hat: one instance per player, built from hatPrefab under the given parent (the rig's HatBone, else its HeadBone).
public class SkinUpgradeProperty_Hat : SkinUpgradeProperty
{
    public sealed class HatInstance
    {
        public Player player;
        public GameObject instance;
    }

    public GameObject hatPrefab;
    public Mesh mesh;
    public List<Material> defaultMaterials;
    readonly List<HatInstance> instances = new();

    public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
    {
        var rig = owner != null && owner.Animator != null ? owner.Animator.ThirdPersonRig : null;
        if (overrideMaterials != null || rig == null) return;
        SetupInstance(owner, rig.HatBone != null ? rig.HatBone : rig.HeadBone);
        modifiedSkin = true;
    }

    public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner) => DropInstances(owner);

    public GameObject GetInstance(Player player, out HatInstance hatInstance, out int index, bool includeInactive = false)
    {
        index = instances.FindIndex(h => h.player == player && h.instance != null && (includeInactive || h.instance.activeInHierarchy));
        hatInstance = index >= 0 ? instances[index] : null;
        return hatInstance?.instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupInstance(Player player, Transform parent)
    {
        if (hatPrefab == null || parent == null) return;
        var rig = player != null && player.Animator != null ? player.Animator.ThirdPersonRig : null;
        var instance = Copy(hatPrefab.transform, parent);
        instance.SetLocalPositionAndRotation(rig != null ? rig.HatOffset : Vector3.zero, rig != null ? Quaternion.Euler(rig.HatRotation) : Quaternion.identity);
        instance.localScale = rig != null && rig.HatScaleOverride > 0f ? Vector3.one * rig.HatScaleOverride : hatPrefab.transform.localScale;
        var filter = instance.GetComponentInChildren<MeshFilter>(true);
        if (filter != null && mesh != null) filter.sharedMesh = mesh;
        if (defaultMaterials != null)
            foreach (var renderer in instance.GetComponentsInChildren<MeshRenderer>(true)) renderer.SetSharedMaterials(defaultMaterials);
        AddInstance(player, instance.gameObject);
    }

    protected virtual void AddInstance(Player player, GameObject instance)
    {
        DropInstances(player);
        instances.Add(new HatInstance { player = player, instance = instance });
    }

    // The menu draws the hat without an instance. Nothing is drawn here.
    protected internal virtual void RenderPreview(Matrix4x4 localToWorld, RenderParams renderParams, List<Material> materials, float scaleMultiplier) { }

    void DropInstances(Player player)
    {
        foreach (var hat in instances)
            if (hat.player == player && hat.instance != null) Object.Destroy(hat.instance);
        instances.RemoveAll(h => h.player == player);
    }

    static Transform Copy(Transform source, Transform parent)
    {
        var copy = new GameObject(source.name).transform;
        copy.SetParent(parent, false);
        copy.gameObject.layer = source.gameObject.layer;
        copy.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
        copy.localScale = source.localScale;
        if (source.TryGetComponent(out MeshFilter filter)) copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        if (source.TryGetComponent(out MeshRenderer renderer)) copy.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        for (int i = 0; i < source.childCount; i++) Copy(source.GetChild(i), copy);
        return copy;
    }
}

// The Glider's body skin: body and first-person arm meshes, death-part variants and wingsuit meshes.
public class SkinUpgradeProperty_Glider_CharacterModel : SkinUpgradeProperty
{
    public Mesh thirdPersonMesh, firstPersonArmL, firstPersonArmR;
    public Mesh wingBase, wingBlades, salvoConnection, salvoGun;
    public DeadPlayerPart.PartSectionData.VariantData torsoData, legData;

    public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
    {
        if (overrideMaterials != null || owner == null || owner.Animator == null) return;
        owner.Animator.OverrideSkinnedMeshes(thirdPersonMesh, firstPersonArmL, firstPersonArmR);
        modifiedSkin = true;
    }

    public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random random, Player owner)
    {
        if (owner != null && owner.Animator != null) owner.Animator.OverrideSkinnedMeshes(null, null, null);
    }
}

// One unlocked copy of an upgrade in the profile.
public class UpgradeInstance
{
    public Upgrade Upgrade { get; }
    public IUpgradable Owner { get; }

    public UpgradeInstance(Upgrade upgrade, IUpgradable owner)
    {
        Upgrade = upgrade;
        Owner = owner;
    }
}

public class UpgradeInfo
{
    public readonly List<UpgradeInstance> Instances = new();
}

// A skin a player wears, saved by numeric id.
public class SkinInstance
{
    public int upgradeID;
    public int seed;

    public SkinInstance(int upgradeID, int seed = 0)
    {
        this.upgradeID = upgradeID;
        this.seed = seed;
    }

    // The upgrade registered under this number, or null.
    public Upgrade Upgrade
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => PlayerData.FindRegistered(upgradeID);
    }
}
