/*
 * SkinCatalog holds a fixed, read-only list of skin variant definitions, and each definition is
 * validated once and then immutable. A variant's key names its mask fit and serves as its identity
 * elsewhere. Its resource prefixes locate embedded payloads, and its numeric id combines with the
 * plugin GUID to form the upgrade id. No texture prefix is given in the catalog, so each texture
 * prefix equals the resource prefix.
 */
using System;
using System.Collections.Generic;
using Pigeon.Movement;

namespace MikuGlider
{
    internal static class SkinCatalog
    {
        /// <summary>
        /// The array is wrapped read-only so callers cannot replace entries. Only the second
        /// variant turns on right-wrist correction. All three set poseSkirt, which otherwise
        /// defaults to false.
        /// </summary>
        internal static IReadOnlyList<SkinVariantDefinition> Variants { get; } = Array.AsReadOnly(new[]
        {
            new SkinVariantDefinition(
                numericId: 1296649045,
                key: "MikuGlider",
                displayName: "Hatsune Miku v1",
                rarity: Rarity.Epic,
                resourcePrefix: "MikuGlider",
                animatedHair: true,
                poseSkirt: true,
                correctFirstPersonLeftWrist: true),
            new SkinVariantDefinition(
                numericId: 1296649046,
                key: "MikuGliderV2",
                displayName: "Hatsune Miku v2",
                rarity: Rarity.Epic,
                resourcePrefix: "MikuGliderV2",
                animatedHair: true,
                poseSkirt: true,
                correctFirstPersonLeftWrist: true,
                correctFirstPersonRightWrist: true),
            new SkinVariantDefinition(
                numericId: 1296649047,
                key: "MikuGliderV3",
                displayName: "Hatsune Miku v3",
                rarity: Rarity.Epic,
                resourcePrefix: "MikuGliderV3",
                animatedHair: true,
                poseSkirt: true,
                correctFirstPersonLeftWrist: true)
        });
    }

    /// <summary>
    /// Immutable identity and payload layout for one registered costume skin.
    /// </summary>
    internal sealed class SkinVariantDefinition
    {
        internal int NumericId { get; }
        internal string Key { get; }
        internal string DisplayName { get; }
        internal Rarity Rarity { get; }
        internal string ResourcePrefix { get; }
        internal string TextureResourcePrefix { get; }
        internal bool AnimatedHair { get; }
        internal bool PoseSkirt { get; }
        internal bool CorrectFirstPersonLeftWrist { get; }
        internal bool CorrectFirstPersonRightWrist { get; }
        /// <summary>
        /// A new UpgradeID is built on every read from NumericId and the plugin GUID, the same
        /// pairing PorcelainMask uses for its own id.
        /// </summary>
        internal UpgradeID UpgradeId
        {
            get { return new UpgradeID(NumericId, MyPluginInfo.PLUGIN_GUID); }
        }

        /// <summary>
        /// Defaults: hair animation on, skirt posing and both wrist corrections off, and the
        /// texture prefix taken from the resource prefix.
        /// </summary>
        internal SkinVariantDefinition(
            int numericId,
            string key,
            string displayName,
            Rarity rarity,
            string resourcePrefix,
            bool animatedHair = true,
            bool poseSkirt = false,
            string textureResourcePrefix = null,
            bool correctFirstPersonLeftWrist = false,
            bool correctFirstPersonRightWrist = false)
        {
            // IsNullOrWhiteSpace also rejects whitespace-only values, so " " fails like null.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("A skin key is required.", nameof(key));
            }
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException("A skin display name is required.", nameof(displayName));
            }
            if (string.IsNullOrWhiteSpace(resourcePrefix))
            {
                throw new ArgumentException("An embedded resource prefix is required.", nameof(resourcePrefix));
            }

            NumericId = numericId;
            Key = key;
            DisplayName = displayName;
            Rarity = rarity;
            ResourcePrefix = resourcePrefix;
            // A null texture prefix falls back to the resource prefix.
            TextureResourcePrefix = textureResourcePrefix ?? resourcePrefix;
            AnimatedHair = animatedHair;
            PoseSkirt = poseSkirt;
            CorrectFirstPersonLeftWrist = correctFirstPersonLeftWrist;
            CorrectFirstPersonRightWrist = correctFirstPersonRightWrist;
        }
    }
}
