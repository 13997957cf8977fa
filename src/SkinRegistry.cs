/*
 * Loads, builds and registers each skin definition with the game and keeps successfully registered
 * skins for lookup by numeric id or by body mesh. Definitions are checked for duplicates as soon
 * as the registry is constructed, before any registration. Each definition is registered
 * independently: a failure is logged and its assets are disposed, and the other definitions
 * continue. A skin stays tracked whenever the game ended up holding its upgrade, even if a later
 * step failed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MikuGlider;

internal sealed class SkinRegistry {
	private readonly IReadOnlyList<SkinVariantDefinition> definitions;
	private readonly ManualLogSource logger;
	private readonly Dictionary<int, RegisteredSkin> skinsById = [];
	/// <summary>
	/// Both the plain body mesh and the body-with-hat mesh map to the same skin, so a lookup by
	/// either mesh finds it.
	/// </summary>
	private readonly Dictionary<Mesh, RegisteredSkin> skinsByBody = [];

	internal SkinRegistry(IReadOnlyList<SkinVariantDefinition> definitions, ManualLogSource logger) {
		this.definitions = definitions;
		this.logger = logger;
		ValidateDefinitions();
	}

	internal int Count => skinsById.Count;
	internal IEnumerable<RegisteredSkin> Registered => skinsById.Values;

	internal void RegisterAll(Character character) {
		foreach (SkinVariantDefinition definition in definitions) {
			// Already registered ids are skipped, so calling this again only retries definitions
			// that failed before.
			if (!skinsById.ContainsKey(definition.NumericId)) Register(character, definition);
		}
	}

	internal RegisteredSkin? FindById(int numericId) {
		// A lookup for 1296649048 is answered with the skin registered under 1296649047.
		if (numericId == 1296649048) numericId = 1296649047;
		return skinsById.TryGetValue(numericId, out RegisteredSkin? result) ? result : null;
	}
	internal RegisteredSkin? FindByBody(Mesh? mesh) => mesh != null && skinsByBody.TryGetValue(mesh, out RegisteredSkin? result) ? result : null;

	private void Register(Character character, SkinVariantDefinition definition) {
		SkinAssets? assets = null;
		RegisteredSkin? skin = null;
		try {
			NativeSkinAccess.ValidateAvailableId(definition.NumericId);
			assets = SkinAssets.Load(definition);
			skin = SkinFactory.Create(definition, assets, character);
			// DontDestroyOnLoad keeps the upgrade alive across scene loads once the game holds a
			// reference to it.
			UnityEngine.Object.DontDestroyOnLoad(skin.Upgrade);
			PlayerData.RegisterUpgrade(skin.Upgrade, character, MyPluginInfo.PLUGIN_GUID);
			// Registration is confirmed by looking the upgrade up again; any other result counts
			// as a failure.
			if (PlayerData.GetUpgradeFromID(definition.UpgradeId) != skin.Upgrade) {
				throw new InvalidOperationException("The game did not register skin " + definition.Key + ".");
			}
			Retain(skin);
			logger.LogInfo("Registered " + definition.DisplayName + " (" + definition.Rarity + "). Correction profiles: " + assets.Corrections.meshes.Length + ".");
		} catch (Exception error) {
			// If the game already returns this upgrade, the skin is kept instead of disposed,
			// since destroying it would leave the game holding a destroyed object.
			if (skin is not null && PlayerData.GetUpgradeFromID(definition.UpgradeId) == skin.Upgrade) {
				Retain(skin);
			} else if (skin is not null) {
				skin.DisposeUnregistered();
			} else assets?.Dispose();
			logger.LogError("Could not register " + definition.DisplayName + ": " + error);
		}
	}

	private void Retain(RegisteredSkin skin) {
		skinsById[skin.Definition.NumericId] = skin;
		skinsByBody[skin.Body] = skin;
		skinsByBody[skin.BodyWithHat] = skin;
	}

	private void ValidateDefinitions() {
		HashSet<int> ids = [];
		HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase);
		foreach (SkinVariantDefinition definition in definitions) {
			// Keys are compared ignoring case, so "Miku" and "miku" count as duplicates; a null
			// definition also fails this check.
			if (definition is null || !ids.Add(definition.NumericId) || !keys.Add(definition.Key)) {
				throw new InvalidOperationException("Skin definitions must have unique numeric IDs and keys.");
			}
		}
	}
}
