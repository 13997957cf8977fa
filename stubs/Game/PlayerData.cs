// Stand-in for the game's PlayerData: the static upgrade registry (keyed by UpgradeID), the register-upgrades callbacks
// the game runs when it loads upgrades, and the loaded profile with its unlocked and equipped instances and saves.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class PlayerData
{
    [Flags]
    public enum UnlockFlags { Collect = 1, Equip = 2, CollectAndEquip = Collect | Equip }

    private static IDictionary<UpgradeID, Upgrade> upgradeIDs = new Dictionary<UpgradeID, Upgrade>();
    private static readonly List<Action> registerUpgradesCallbacks = new();

    readonly Dictionary<Upgrade, UpgradeInfo> unlocked = new();
    readonly Dictionary<IUpgradable, List<UpgradeInstance>> equipped = new();

    // The loaded profile; set by OnAwake.
    public static PlayerData Instance { get; private set; }
    public static IEnumerable<UpgradeID> RegisteredIDs => upgradeIDs.Keys;
    public int SaveCount { get; private set; }

    public static void AddRegisterUpgradesCallback(Action callback) => registerUpgradesCallbacks.Add(callback);

    // Host: the game loading its upgrades runs every register-upgrades callback.
    public static void LoadUpgrades()
    {
        foreach (var callback in registerUpgradesCallbacks.ToArray()) callback();
    }

    public static void RegisterUpgrade(Upgrade upgrade, IUpgradable owner, string modID)
    {
        if (upgrade == null) throw new ArgumentNullException(nameof(upgrade));
        var id = new UpgradeID(upgrade.NumberID, modID);
        if (upgradeIDs.ContainsKey(id)) throw new InvalidOperationException("Upgrade ID is already registered: " + id);
        upgradeIDs.Add(id, upgrade);
        if (owner is Global global && !global.Info.Upgrades.Contains(upgrade)) global.Info.Upgrades.Add(upgrade);
    }

    public static Upgrade GetUpgradeFromID(UpgradeID id) => upgradeIDs.TryGetValue(id, out var upgrade) ? upgrade : null;

    internal static Upgrade FindRegistered(int number)
    {
        foreach (var pair in upgradeIDs)
            if (pair.Key.ID == number) return pair.Value;
        return null;
    }

    public static UpgradeInfo GetUnlockedInstances(Upgrade upgrade)
    {
        var profile = Instance;
        if (profile == null || upgrade == null) return null;
        if (!profile.unlocked.TryGetValue(upgrade, out var info)) profile.unlocked.Add(upgrade, info = new UpgradeInfo());
        return info;
    }

    public static void CollectInstance(IUpgradable owner, Upgrade upgrade, UnlockFlags flags)
    {
        var profile = Instance ?? throw new InvalidOperationException("No profile is loaded.");
        var instance = new UpgradeInstance(upgrade, owner);
        if ((flags & UnlockFlags.Collect) != 0) GetUnlockedInstances(upgrade).Instances.Add(instance);
        if ((flags & UnlockFlags.Equip) != 0) profile.Equip(owner, instance);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveData(bool force)
    {
        var profile = Instance ?? throw new InvalidOperationException("No profile is loaded.");
        profile.SaveCount++;
    }

    // An equipped skin replaces the owner's equipped skin of the same SkinType.
    public void Equip(IUpgradable owner, UpgradeInstance instance)
    {
        if (!equipped.TryGetValue(owner, out var list)) equipped.Add(owner, list = new List<UpgradeInstance>());
        SkinType? type = instance.Upgrade is SkinUpgrade skin ? skin.SkinType : null;
        list.RemoveAll(item => (item.Upgrade is SkinUpgrade other ? other.SkinType : (SkinType?)null) == type);
        list.Add(instance);
    }

    public IReadOnlyList<UpgradeInstance> GetEquipped(IUpgradable owner) =>
        owner != null && equipped.TryGetValue(owner, out var list) ? list : Array.Empty<UpgradeInstance>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAwake() => Instance = this;

    // The profile's equipped skins for a character, then the cosmetics equipped on Global (shared hats).
    public struct EquippedSkinEnumerator
    {
        readonly List<UpgradeInstance> items;
        int index;

        public EquippedSkinEnumerator(Character character)
        {
            items = new List<UpgradeInstance>();
            index = -1;
            var profile = Instance;
            if (profile == null) return;
            items.AddRange(profile.GetEquipped(character));
            items.AddRange(profile.GetEquipped(Global.Instance));
        }

        public UpgradeInstance Upgrade => items != null && index >= 0 && index < items.Count ? items[index] : null;
        public bool MoveNext() => items != null && ++index < items.Count;
    }
}
