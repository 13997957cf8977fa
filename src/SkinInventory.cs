/*
 * Adds registered skins and an optional shared hat to the loaded player profile's cosmetic
 * inventory and saves the profile when something was added. Progress is tracked per PlayerData
 * instance in a ConditionalWeakTable, so each profile keeps its own record and that record is
 * dropped along with the profile. A pass is attempted at most once every five seconds, and items
 * that failed to grant or a save that failed are retried on a later pass.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace MikuGlider;

internal sealed class SkinInventory {
	private readonly SkinRegistry skins;
	private readonly ManualLogSource logger;
	private readonly Func<DateTime> utcNow;
	private readonly ConditionalWeakTable<PlayerData, ProfileProgress> profiles = new();
	private Character? character;
	private SkinUpgrade? sharedHat;
	private IUpgradable? hatOwner;

	internal SkinInventory(SkinRegistry skins, ManualLogSource logger, Func<DateTime>? utcNow = null) {
		this.skins = skins;
		this.logger = logger;
		// The clock can be injected so that the retry timing can be driven without real time
		// passing.
		this.utcNow = utcNow ?? (() => DateTime.UtcNow);
	}

	internal void SetCharacter(Character? character) => this.character = character;

	internal void SetSharedHat(SkinUpgrade? hat, IUpgradable? owner) {
		sharedHat = hat;
		hatOwner = owner;
	}

	internal void GrantForLoadedProfile() {
		// For example, two registered skins plus a hat give 3; once all three ids are processed
		// and no save is pending, later calls return at once.
		int expected = skins.Count + (sharedHat != null ? 1 : 0);
		if (PlayerData.Instance is null || expected == 0) return;
		ProfileProgress progress = profiles.GetValue(PlayerData.Instance, (_) => new ProfileProgress());
		// RetryAt is set after every pass that runs, so any call within five seconds of a pass
		// returns here even if work remains.
		if ((progress.Processed.Count == expected && !progress.SavePending) || utcNow() < progress.RetryAt) return;
		foreach (RegisteredSkin skin in skins.Registered) {
			// Skins are granted only once a character is set; until then their ids stay
			// unprocessed and the count check keeps allowing passes.
			if (character != null) GrantIfMissing(skin.Definition.NumericId, skin.Definition.DisplayName, skin.Upgrade, character, progress);
		}
		if (sharedHat != null) GrantIfMissing(sharedHat.NumberID, sharedHat.Name, sharedHat, hatOwner!, progress);
		if (progress.SavePending) {
			try {
				PlayerData.SaveData(false);
				// SavePending is cleared only after a successful save, so a failed save is
				// attempted again on the next pass.
				progress.SavePending = false;
			} catch (Exception error) {
				logger.LogError("Could not save skin inventory; will retry: " + error);
			}
		}
		progress.RetryAt = utcNow().AddSeconds(5);
	}

	private void GrantIfMissing(int id, string name, SkinUpgrade upgrade, IUpgradable owner, ProfileProgress progress) {
		if (progress.Processed.Contains(id)) return;
		try {
			UpgradeInfo info = PlayerData.GetUnlockedInstances(upgrade);
			if (info?.Instances is null || info.Instances.Count == 0) {
				// The flag is set before collecting, so the profile is saved even if the check
				// that follows throws after the game changed the inventory.
				progress.SavePending = true;
				PlayerData.CollectInstance(owner, upgrade, PlayerData.UnlockFlags.CollectAndEquip);
				info = PlayerData.GetUnlockedInstances(upgrade);
				if (info?.Instances is null || info.Instances.Count == 0) throw new InvalidOperationException("The game did not add the cosmetic to the inventory.");
				logger.LogInfo("Added " + name + " to the cosmetic inventory.");
			}
			// The id is recorded only when the item is owned; a failure leaves it unrecorded, so
			// it is tried again on a later pass.
			progress.Processed.Add(id);
		} catch (Exception error) { logger.LogError("Could not grant " + name + ": " + error); }
	}

	private sealed class ProfileProgress {
		internal readonly HashSet<int> Processed = [];
		internal DateTime RetryAt;
		internal bool SavePending;
	}
}
