/*
 * Builds a registered Glider skin from loaded assets. It first checks every skinned mesh against
 * the character's live Glider renderers, then creates materials, an icon sprite and a SkinUpgrade
 * whose properties point at the skin's meshes and textures. Objects are created in a fixed order
 * inside one try block, so a failure at any step destroys everything made so far before the
 * exception is rethrown. The caller receives a RegisteredSkin that owns the materials and the
 * upgrade.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MikuGlider;

internal static class SkinFactory {
	internal static RegisteredSkin Create(SkinVariantDefinition definition, SkinAssets assets, Character character)
	{
		GliderRenderers renderers = GliderRenderers.Read(character);

		Mesh body = assets.GetMesh("body");
		Mesh bodyWithHat = assets.GetMesh("body-hat");
		// Validation runs before any Unity object is created, so a bad mesh throws here with
		// nothing to clean up; body and body-hat must both match the body renderer's skeleton and
		// material count.
		SkinMeshValidator.ValidateSkinned(body, renderers.Body);
		SkinMeshValidator.ValidateSkinned(bodyWithHat, renderers.Body);
		SkinMeshValidator.ValidateSkinned(assets.GetMesh("arm-left"), renderers.LeftArm);
		SkinMeshValidator.ValidateSkinned(assets.GetMesh("arm-right"), renderers.RightArm);
		// The skirt is checked against the body skeleton but must have exactly one submesh, not
		// the body renderer's material count.
		if (definition.PoseSkirt) SkinMeshValidator.ValidateSkinned(assets.GetMesh("skirt"), renderers.Body, 1);
		SkinUpgrade? upgrade = null;
		Sprite? icon = null;
		Material? bodyMaterial = null;
		Material? headMaterial = null;
		Material? coatMaterial = null;
		Material? jointMaterial = null;
		try {
			bodyMaterial = SkinMaterialFactory.Create(assets.GetTexture("body-albedo"), true);
			headMaterial = SkinMaterialFactory.Create(assets.GetTexture("face-albedo"), true);
			// The joint material is switched to opaque rendering: alpha clipping is turned off,
			// its keyword disabled, the tag set to Opaque and the queue set to 2000, Unity's
			// geometry queue.
			jointMaterial = SkinMaterialFactory.Create(assets.GetTexture("waist-joint"), true);
			jointMaterial.SetFloat("_AlphaClip", 0);
			jointMaterial.DisableKeyword("_ALPHATEST_ON");
			jointMaterial.SetOverrideTag("RenderType", "Opaque");
			jointMaterial.renderQueue = 2000;
			// A coat material exists only when the model asks for a non-zero cull mode; it is a
			// copy of the body material that differs only in its _Cull value, and it stays null
			// otherwise.
			if (assets.ModelDefinition.coatCullMode != 0) {
				coatMaterial = new Material(bodyMaterial);
				coatMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
				coatMaterial.SetFloat("_Cull", assets.ModelDefinition.coatCullMode);
			}
			icon = SkinFactory.CreateIcon(assets.GetTexture("icon"));
			UpgradeProperty[] properties = CreateProperties(assets, renderers);
			upgrade = SkinFactory.CreateUpgrade(definition.Key, definition.NumericId, definition.DisplayName, definition.Rarity, icon, properties);
			return new RegisteredSkin(definition, upgrade, assets, body, bodyWithHat, bodyMaterial, headMaterial, coatMaterial, jointMaterial);
		} catch {
			UnityEngine.Object.Destroy(upgrade);
			UnityEngine.Object.Destroy(icon);
			UnityEngine.Object.Destroy(bodyMaterial);
			UnityEngine.Object.Destroy(headMaterial);
			UnityEngine.Object.Destroy(coatMaterial);
			UnityEngine.Object.Destroy(jointMaterial);
			throw;
		}
	}

	internal static Sprite CreateIcon(Texture2D texture) {
		// The sprite covers the whole texture with its pivot at the centre; DontUnloadUnusedAsset
		// keeps Unity's unused-asset cleanup from unloading it while the upgrade still holds it.
		Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
		sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
		return sprite;
	}

	internal static SkinUpgrade CreateUpgrade(string key, int id, string displayName, Rarity rarity, Sprite? icon, UpgradeProperty[] properties) {
		SkinUpgrade upgrade = ScriptableObject.CreateInstance<SkinUpgrade>();
		// Fields are written by name through NativeSkinAccess; if any write or SetProperties
		// throws, the half-built upgrade is destroyed before rethrowing.
		try {
			upgrade.name = key;
			NativeSkinAccess.SetField(upgrade, "id", id);
			NativeSkinAccess.SetField(upgrade, "_name", displayName);
			NativeSkinAccess.SetField(upgrade, "icon", icon);
			NativeSkinAccess.SetField(upgrade, "<Rarity>k__BackingField", rarity);
			NativeSkinAccess.SetField(upgrade, "<Flags>k__BackingField", (Upgrade.UpgradeFlags)304);
			NativeSkinAccess.SetField(upgrade, "collectionSource", (Upgrade.CollectionSource)1);
			upgrade.SetProperties(properties);
			return upgrade;
		} catch {
			UnityEngine.Object.Destroy(upgrade);
			throw;
		}
	}

	private static UpgradeProperty[] CreateProperties(SkinAssets assets, GliderRenderers renderers)
	{
		SkinModelDefinition model = assets.ModelDefinition;
		var bodyProperty = new SkinUpgradeProperty_Glider_CharacterModel();
		NativeSkinAccess.SetField(bodyProperty, "thirdPersonMesh", assets.GetMesh("body"));
		NativeSkinAccess.SetField(bodyProperty, "firstPersonArmL", assets.GetMesh("arm-left"));
		NativeSkinAccess.SetField(bodyProperty, "firstPersonArmR", assets.GetMesh("arm-right"));
		// The death torso needs 3 submeshes when coatCullMode is 0 and 4 otherwise, one extra slot
		// for the coat material.
		NativeSkinAccess.SetField(bodyProperty, "torsoData", new DeadPlayerPart.PartSectionData.VariantData {
			mesh = SkinMeshValidator.RequireMesh(assets, "death-torso",
				model.coatCullMode == 0 ? 3 : 4),
			holdPosition = model.torsoHoldPosition,
			holdRotation = model.torsoHoldRotation
		});
		NativeSkinAccess.SetField(bodyProperty, "legData", new DeadPlayerPart.PartSectionData.VariantData {
			mesh = SkinMeshValidator.RequireMesh(assets, "death-legs", 2),
			holdPosition = model.legsHoldPosition,
			holdRotation = model.legsHoldRotation
		});
		NativeSkinAccess.SetField(bodyProperty, "wingBase", SkinMeshValidator.RequireMesh(assets, "wing-base", 1));
		NativeSkinAccess.SetField(bodyProperty, "wingBlades", SkinMeshValidator.RequireMesh(assets, "wing-blades", 1));
		NativeSkinAccess.SetField(bodyProperty, "salvoConnection", SkinMeshValidator.RequireMesh(assets, "salvo-connection", 1));
		NativeSkinAccess.SetField(bodyProperty, "salvoGun", SkinMeshValidator.RequireMesh(assets, "salvo-tip", 1));
		// The body renderer's slot 0 receives the face texture and slot 1 the body texture, so the
		// renderer must have at least two shared materials.
		List<UpgradeProperty> properties = [
			bodyProperty,
			new SkinTextureProperty(renderers.Body.sharedMaterials[0], assets.GetTexture("face-albedo")),
			new SkinTextureProperty(renderers.Body.sharedMaterials[1], assets.GetTexture("body-albedo"))
		];
		// Arm materials are collected into a set first, so a material shared by both arms gets one
		// texture property instead of two.
		HashSet<Material> armMaterials = new(renderers.LeftArm.sharedMaterials);
		armMaterials.UnionWith(renderers.RightArm.sharedMaterials);
		foreach (Material material in armMaterials) {
			properties.Add(new SkinTextureProperty(material, assets.GetTexture("body-albedo")));
		}
		return [.. properties];
	}
}
