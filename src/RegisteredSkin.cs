/*
 * Holds everything built for one registered skin: its definition, upgrade, assets, body meshes
 * with and without a hat, and materials. The constructor assembles the material arrays used for
 * death pieces. OwnsBody tells whether a renderer is currently showing this skin.
 */
using System;
using Pigeon.Movement;
using UnityEngine;

namespace MikuGlider
{
    internal sealed class RegisteredSkin
    {
        internal SkinVariantDefinition Definition { get; }
        internal SkinUpgrade Upgrade { get; }
        internal SkinAssets Assets { get; }
        internal Mesh Body { get; }
        internal Mesh BodyWithHat { get; }
        internal Material UtilityMaterial { get; }
        internal Material[] DeathTorsoMaterials { get; }
        internal Material[] DeathLegMaterials { get; }

        internal RegisteredSkin(
            SkinVariantDefinition definition,
            SkinUpgrade upgrade,
            SkinAssets assets,
            Mesh body,
            Mesh bodyWithHat,
            Material utilityMaterial,
            Material deathFaceMaterial,
            Material deathCoatMaterial,
            Material waistJointMaterial)
        {
            Definition = definition;
            Upgrade = upgrade;
            Assets = assets;
            Body = body;
            BodyWithHat = bodyWithHat;
            UtilityMaterial = utilityMaterial;
            // The coat material is included only when it is non-null: three entries without it and
            // four with it. The utility material is always first.
            DeathTorsoMaterials = deathCoatMaterial == null
                ? new[] { utilityMaterial, deathFaceMaterial, waistJointMaterial }
                : new[] { utilityMaterial, deathFaceMaterial, deathCoatMaterial, waistJointMaterial };
            // Leg materials reuse the same material objects as the torso array.
            DeathLegMaterials = new[] { utilityMaterial, waistJointMaterial };
        }

        internal bool OwnsBody(Mesh mesh)
        {
            // Compares by reference, and a null mesh never matches, even when Body or BodyWithHat
            // is null.
            return mesh != null && (ReferenceEquals(mesh, Body) || ReferenceEquals(mesh, BodyWithHat));
        }

        internal Mesh SelectBody(bool hasHat)
        {
            return hasHat ? BodyWithHat : Body;
        }

        /// <summary>
        /// Destroys the icon and upgrade if present, then the utility material. The loop starts at
        /// index 1 because index 0 is that same utility material. Leg materials are the same
        /// objects, so they are not destroyed again; the assets are disposed last.
        /// </summary>
        internal void DisposeUnregistered()
        {
            if (Upgrade != null)
            {
                UnityEngine.Object.Destroy(Upgrade.Icon);
                UnityEngine.Object.Destroy(Upgrade);
            }
            UnityEngine.Object.Destroy(UtilityMaterial);
            for (int index = 1; index < DeathTorsoMaterials.Length; index++)
            {
                UnityEngine.Object.Destroy(DeathTorsoMaterials[index]);
            }
            Assets.Dispose();
        }
    }
}
