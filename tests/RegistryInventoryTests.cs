/*
 * Exercises skin registration and hat granting against the game's static PlayerData. The registry
 * test shows that failed skins are retried on every RegisterAll call while registered ones are
 * not, counting errors through a static log hook. The inventory test patches SaveData with Harmony
 * to throw, steps an injected clock, and checks that a failed save stays pending and is retried no
 * sooner than five seconds later. Its finally block removes the patch and the hook and reactivates
 * the earlier profile, so later tests are not affected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using MikuGlider.Example;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class RegistryInventoryTests
{
    // Errors written through a log source of this name.
    static List<string> Errors(string source, out Action stop)
    {
        var errors = new List<string>();
        // Only Error entries from the named source are kept; the handler sits on a static event,
        // so callers must run stop, as the finally blocks do, or it keeps collecting during later
        // tests.
        Action<LogLevel, string, string> watch = (level, from, text) => { if (from == source && level == LogLevel.Error) errors.Add(text); };
        ManualLogSource.LogWritten += watch;
        stop = () => ManualLogSource.LogWritten -= watch;
        return errors;
    }

    /// <summary>
    /// The key is passed twice and every variant is Rare with a posed skirt; the broken variant
    /// below differs only by its resource prefix, which makes its registration fail.
    /// </summary>
    static SkinVariantDefinition Variant(int id, string key, string prefix = "MikuGlider") => new(id, key, key, Rarity.Rare, prefix, poseSkirt: true);

    [Fact]
    public void RegistryRejectsDuplicateDefinitionsAndRetriesFailedSkins()
    {
        var logger = new ManualLogSource("registry rule test");
        // A null entry, a repeated numeric id, and keys that differ only in letter case each make
        // the constructor throw.
        foreach (var definitions in new SkinVariantDefinition[][] { [Variant(1, "A"), null], [Variant(1, "A"), Variant(1, "B")], [Variant(1, "A"), Variant(2, "a")] })
            Assert.Throws<InvalidOperationException>(() => new SkinRegistry(definitions, logger));
        Assert.Null(new SkinRegistry([Variant(1, "A"), Variant(2, "B")], logger).FindByBody(null));

        // The Glider of the example's world (built once per process; no host step needs to run).
        var glider = JobTests.Shared.Value.Glider;
        var good = Variant(1296649100, "RetryCheck");
        var broken = Variant(1296649101, "BrokenCheck", "NoSuchResources");
        var registry = new SkinRegistry([good, broken], logger);
        var errors = Errors(logger.SourceName, out var stop);
        try
        {
            // Without a Glider both skins fail, each logging one error, and nothing reaches
            // PlayerData.
            registry.RegisterAll(null);
            Assert.Equal((0, 2), (registry.Count, errors.Count));
            Assert.Null(PlayerData.GetUpgradeFromID(good.UpgradeId));
            // The next call retries both; the good one registers, the broken one fails again.
            registry.RegisterAll(glider);
            Assert.Equal((1, 3), (registry.Count, errors.Count));
            var skin = registry.FindById(good.NumericId);
            Assert.Same(skin.Upgrade, PlayerData.GetUpgradeFromID(good.UpgradeId));
            // Lookup works through both the hatted body and the plain body.
            Assert.Same(skin, registry.FindByBody(skin.BodyWithHat));
            Assert.Same(skin, registry.FindByBody(skin.Body));
            Assert.Null(registry.FindById(broken.NumericId));
            // A registered skin is not registered again.
            registry.RegisterAll(glider);
            // Only the broken skin is tried again, so the count stays one and the fourth error
            // names it.
            Assert.Equal((1, 4), (registry.Count, errors.Count));
            Assert.Contains("BrokenCheck", errors[3]);
        }
        finally { stop(); }
    }

    /// <summary>
    /// Static because the Harmony prefix is a static method; while failSaves is set it throws
    /// before SaveData runs, otherwise it only counts the call and the real save goes ahead.
    /// </summary>
    static int saveAttempts;
    static bool failSaves;
    static void FailingSave()
    {
        saveAttempts++;
        if (failSaves) throw new IOException("The profile could not be written.");
    }

    [Fact]
    public void InventoryRetriesAfterFiveSecondsAndKeepsAFailedSavePending()
    {
        var logger = new ManualLogSource("inventory rule test");
        var now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The clock is a closure over now, so moving now steps the test through the retry delay.
        var inventory = new SkinInventory(new SkinRegistry([], logger), logger, () => now);
        var hat = ScriptableObject.CreateInstance<SkinUpgrade>();
        hat.Define(77001, "Rule Test Hat");
        var owner = ScriptableObject.CreateInstance<Character>();
        inventory.SetSharedHat(hat, owner);
        var previous = PlayerData.Instance;
        var harmony = new Harmony("mikuglider.tests.failing-save");
        var save = AccessTools.Method(typeof(PlayerData), nameof(PlayerData.SaveData));
        var errors = Errors(logger.SourceName, out var stop);
        // Each call makes a new profile and runs OnAwake on it; the finally block calls OnAwake on
        // the earlier Instance the same way.
        PlayerData Load()
        {
            var profile = new PlayerData();
            profile.OnAwake();
            return profile;
        }
        int Owned() => PlayerData.GetUnlockedInstances(hat).Instances.Count;
        try
        {
            var profile = Load();
            var saves = profile.SaveCount;
            harmony.Patch(save, prefix: new HarmonyMethod(typeof(RegistryInventoryTests).GetMethod(nameof(FailingSave), BindingFlags.NonPublic | BindingFlags.Static)));
            failSaves = true;
            saveAttempts = 0;
            inventory.GrantForLoadedProfile();
            // The grant stays in memory even though its save throws: one owned instance, one
            // attempt, one error.
            Assert.Equal((1, 1, 1), (Owned(), saveAttempts, errors.Count));
            // Nothing is tried again within five seconds; then only the pending save is.
            now = now.AddSeconds(4.9);
            inventory.GrantForLoadedProfile();
            Assert.Equal(1, saveAttempts);
            now = now.AddSeconds(.1);
            // At exactly five seconds the retry runs; there is still one instance, so only the
            // save was tried again.
            inventory.GrantForLoadedProfile();
            Assert.Equal((1, 2, 2), (Owned(), saveAttempts, errors.Count));
            failSaves = false;
            now = now.AddSeconds(5);
            inventory.GrantForLoadedProfile();
            // Once a save succeeds nothing stays pending, so a minute later there is no further
            // attempt and SaveCount has risen by exactly one.
            now = now.AddSeconds(60);
            inventory.GrantForLoadedProfile();
            Assert.Equal((1, 3, saves + 1), (Owned(), saveAttempts, profile.SaveCount));
            // A newly loaded profile starts over: a hat it already owns is marked done without a save.
            profile = Load();
            PlayerData.CollectInstance(owner, hat, PlayerData.UnlockFlags.Collect);
            saves = profile.SaveCount;
            inventory.GrantForLoadedProfile();
            Assert.Equal((1, saves), (Owned(), profile.SaveCount));
            // No save was tried for the already owned hat, so no new error appears.
            Assert.Equal(2, errors.Count);
        }
        finally
        {
            // Resetting the flag, unpatching, unsubscribing and reactivating the earlier profile
            // keep later tests from seeing a failing SaveData, this watcher or this test's
            // profile.
            failSaves = false;
            harmony.UnpatchAll(harmony.Id);
            stop();
            previous?.OnAwake();
        }
    }
}
