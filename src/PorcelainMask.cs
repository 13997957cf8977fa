/*
 * Creates and registers one hat upgrade whose mesh is fitted per character and per skin. Register
 * loads the fitted meshes from an embedded resource and builds a hidden, persistent template
 * prefab, a texture, a material, an icon and the upgrade. It then registers the upgrade with
 * PlayerData and checks it can be looked up by its UpgradeID. The equipped-hat subclass refits
 * each new instance, and RefreshPlayer refits an existing one. Menu previews keep one PreviewHat
 * per MenuRig; callers call Preview, then FinishPreview or HidePreview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace MikuGlider
{
    internal sealed class PorcelainMask
    {
        /// <summary>
        /// Numeric half of the hat's UpgradeID. ValidateAvailableId checks it before any object is
        /// created.
        /// </summary>
        internal const int NumericId = 1296649537;

        internal SkinUpgrade Upgrade { get; private set; }
        internal SkinUpgradeProperty_Hat Hat { get; private set; }
        /// <summary>
        /// Keyed by character fit name or skin variant key and filled once by LoadFits. SelectFit
        /// indexes it directly, so every required key must be present.
        /// </summary>
        private readonly Dictionary<string, Mesh> fits =
            new Dictionary<string, Mesh>();

        internal static PorcelainMask Register(ManualLogSource logger)
        {
            NativeSkinAccess.ValidateAvailableId(NumericId);
            var mask = new PorcelainMask();
            // Collects every Unity object created during Register, so a failure before
            // registration can destroy all of them.
            var owned = new List<UnityEngine.Object>();
            var upgradeId = new UpgradeID(
                NumericId,
                MyPluginInfo.PLUGIN_GUID);
            try
            {
                var resources = new EmbeddedResources("MikuGlider.PorcelainMask");
                using (var stream = resources.Open("Model", 4194304))
                {
                    mask.LoadFits(stream, owned);
                }

                // The owner is inactive and survives scene loads, so the hat prefab parented under
                // it never renders on its own and stays usable as a template.
                var templateOwner = new GameObject("Porcelain mask templates");
                owned.Add(templateOwner);
                templateOwner.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(templateOwner);
                var hatPrefab = new GameObject("Porcelain Mask");
                hatPrefab.transform.SetParent(templateOwner.transform, false);
                var shell = new GameObject("Shell");
                shell.transform.SetParent(hatPrefab.transform, false);
                var template = Global.Instance.GliderCharacter.ThirdPersonModel
                    .GetComponent<ThirdPersonRig>();
                // The hat takes the layer of the glider's first skin renderer, so it renders on
                // the same layer as the body.
                shell.layer = hatPrefab.layer
                    = template.SkinRenderers[0].gameObject.layer;
                // Both texture reads add to this running total through ref; Register does not read
                // it afterwards.
                long totalPixels = 0;
                var texture = TextureResourceReader.Read(
                    resources,
                    "porcelain-albedo",
                    "Albedo",
                    false,
                    ref totalPixels);
                owned.Add(texture);
                var material = SkinMaterialFactory.Create(texture, true);
                owned.Add(material);
                var materials = new List<Material> { material };
                // The Glider fit is the default mesh on both the prefab and the Hat; instances are
                // refit later by FitInstance.
                Mesh defaultGlider = mask.fits["Glider"];
                shell.AddComponent<MeshFilter>().sharedMesh = defaultGlider;
                shell.AddComponent<MeshRenderer>().SetSharedMaterials(materials);
                mask.Hat = new EquippedHat(mask)
                {
                    hatPrefab = hatPrefab,
                    mesh = defaultGlider,
                    defaultMaterials = materials
                };

                Texture2D icon = TextureResourceReader.Read(
                    resources,
                    "icon",
                    "Icon",
                    false,
                    ref totalPixels);
                owned.Add(icon);
                Sprite iconSprite = SkinFactory.CreateIcon(icon);
                owned.Add(iconSprite);
                mask.Upgrade = SkinFactory.CreateUpgrade(
                    "MikuPorcelainMask",
                    NumericId,
                    "Porcelain Mask",
                    Rarity.Epic,
                    iconSprite,
                    new UpgradeProperty[] { mask.Hat });
                owned.Add(mask.Upgrade);
                // skinType is set on the created upgrade through NativeSkinAccess after
                // SkinFactory has built it.
                NativeSkinAccess.SetField(mask.Upgrade, "skinType", SkinType.Hat);
                UnityEngine.Object.DontDestroyOnLoad(mask.Upgrade);
                PlayerData.RegisterUpgrade(
                    mask.Upgrade,
                    Global.Instance,
                    MyPluginInfo.PLUGIN_GUID);
                // Looking up the same UpgradeID must return this exact upgrade; any other result
                // counts as a failed registration and throws.
                if (PlayerData.GetUpgradeFromID(upgradeId) != mask.Upgrade)
                {
                    throw new InvalidOperationException(
                        "The shared hat was not registered.");
                }
                return mask;
            }
            catch (Exception exception)
            {
                // If the id already resolves to this upgrade, registration happened and its
                // objects are live. They are kept, the upgrade is added to Info.Upgrades at most
                // once, and the mask is returned with a warning.
                if (mask.Upgrade != null
                    && PlayerData.GetUpgradeFromID(upgradeId) == mask.Upgrade)
                {
                    if (!Global.Instance.Info.Upgrades.Contains(mask.Upgrade))
                    {
                        Global.Instance.Info.Upgrades.Add(mask.Upgrade);
                    }
                    logger.LogWarning(
                        "Porcelain Mask was registered before the callback failed: "
                        + exception.Message);
                    return mask;
                }
                // Otherwise every created object is destroyed, and the bare throw rethrows the
                // original exception with its stack trace.
                foreach (UnityEngine.Object item in owned)
                {
                    UnityEngine.Object.Destroy(item);
                }
                throw;
            }
        }

        /// <summary>
        /// Each mesh must have no bind poses and exactly one submesh. A duplicate name throws from
        /// Dictionary.Add. After the loop, the five character fits and a fit for every catalog
        /// variant key must all exist, otherwise loading fails.
        /// </summary>
        private void LoadFits(Stream stream, List<UnityEngine.Object> owned)
        {
            foreach (MeshData data in MeshResourceReader.Read(stream))
            {
                if (data.BindPoses.Length != 0 || data.Submeshes.Length != 1)
                {
                    throw new InvalidDataException(
                        "Invalid mask geometry: " + data.Name);
                }
                var mesh = new Mesh();
                mesh.name = "Porcelain Mask / " + data.Name;
                // DontUnloadUnusedAsset stops Unity's unused-asset cleanup from unloading the mesh
                // even though nothing references it yet.
                mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                owned.Add(mesh);
                mesh.vertices = data.Vertices;
                mesh.normals = data.Normals;
                mesh.uv = data.UV;
                MeshIndices.Assign(mesh, data.Submeshes);
                // Bounds are computed before UploadMeshData(true), which makes the mesh's CPU-side
                // data no longer readable.
                mesh.RecalculateBounds();
                mesh.UploadMeshData(true);
                fits.Add(data.Name, mesh);
            }
            foreach (string fit in new[] { "Glider", "Wrangler", "Bruiser", "Scrapper", "Mycologist" })
            {
                if (!fits.ContainsKey(fit))
                {
                    throw new InvalidDataException("Missing mask fit: " + fit);
                }
            }
            foreach (SkinVariantDefinition variant in SkinCatalog.Variants)
            {
                if (!fits.ContainsKey(variant.Key))
                {
                    throw new InvalidDataException(
                        "Missing mask fit: " + variant.Key);
                }
            }
        }

        /// <summary>
        /// A skin-specific fit wins when the skin's key is in the table. Otherwise the character is
        /// matched by reference against the world's characters, and any other character gets
        /// Glider. For example, the Bruiser character with no skin gets "Bruiser".
        /// </summary>
        private Mesh SelectFit(Character character, RegisteredSkin skin)
        {
            if (skin != null && fits.TryGetValue(skin.Definition.Key, out Mesh custom))
            {
                return custom;
            }
            Global world = Global.Instance;
            if (ReferenceEquals(character, world.BruiserCharacter))
            {
                return fits["Bruiser"];
            }
            if (ReferenceEquals(character, world.ScrapperCharacter))
            {
                return fits["Scrapper"];
            }
            if (ReferenceEquals(character, world.WranglerCharacter))
            {
                return fits["Wrangler"];
            }
            if (ReferenceEquals(character, world.MycologistCharacter))
            {
                return fits["Mycologist"];
            }
            return fits["Glider"];
        }

        internal void RefreshPlayer(Pigeon.Movement.Player player)
        {
            if (player == null)
            {
                return;
            }
            // Only the GameObject is used and the other outputs are discarded. A null result means
            // the player has no hat instance to refit.
            GameObject instance = Hat.GetInstance(
                player,
                out SkinUpgradeProperty_Hat.HatInstance _,
                out int _);
            if (instance != null)
            {
                FitInstance(instance, player);
            }
        }

        private void FitInstance(GameObject instance, Pigeon.Movement.Player player)
        {
            // The skin is found from the animator's third-person mesh override; when Animator is
            // null, null is passed to the lookup.
            RegisteredSkin skin = MikuGliderPlugin.Runtime.Skins.FindByBody(
                player.Animator?.OverrideThirdPersonMesh);
            // Child 0 is the Shell, the only child built on the prefab and the holder of the
            // MeshFilter.
            instance.transform.GetChild(0).GetComponent<MeshFilter>().sharedMesh
                = SelectFit(player.Character, skin);
        }

        private sealed class EquippedHat : SkinUpgradeProperty_Hat
        {
            private readonly PorcelainMask mask;

            internal EquippedHat(PorcelainMask mask)
            {
                this.mask = mask;
            }

            protected override void AddInstance(
                Pigeon.Movement.Player player,
                GameObject instance)
            {
                // The base call runs first so the instance is fully added before its mesh is
                // replaced.
                base.AddInstance(player, instance);
                mask.FitInstance(instance, player);
            }
        }

        /// <summary>
        /// Holds one PreviewHat per MenuRig. Entries disappear when the MenuRig is
        /// garbage-collected, so nothing removes them explicitly.
        /// </summary>
        private readonly ConditionalWeakTable<MenuRig, PreviewHat> previews =
            new ConditionalWeakTable<MenuRig, PreviewHat>();

        internal SkinUpgradeProperty_Hat Preview(
            MenuRig menu,
            Character character,
            Transform socket)
        {
            if (!previews.TryGetValue(menu, out PreviewHat preview))
            {
                // Previews share the equipped hat's prefab and materials; only the mesh changes on
                // each call.
                preview = new PreviewHat
                {
                    hatPrefab = Hat.hatPrefab,
                    defaultMaterials = Hat.defaultMaterials
                };
                previews.Add(menu, preview);
            }
            // A skin-specific fit is only considered for the glider character; every other
            // character gets its character fit.
            RegisteredSkin selectedSkin = ReferenceEquals(
                character,
                Global.Instance.GliderCharacter)
                ? MikuGliderPlugin.Runtime.Appearance.GetPreviewSkin(menu)
                : null;
            preview.mesh = SelectFit(character, selectedSkin);
            // Prefers the head joint under a neck socket and falls back to the socket that was
            // passed in.
            preview.SetSocket(FaceSocket(socket) ?? socket, character);
            return preview;
        }

        internal void FinishPreview(MenuRig menu)
        {
            if (previews.TryGetValue(menu, out PreviewHat preview))
            {
                preview.Surface.EndFrame();
            }
        }

        internal void HidePreview(MenuRig menu)
        {
            if (previews.TryGetValue(menu, out PreviewHat preview))
            {
                preview.Surface.Hide();
            }
        }

        internal static Transform FaceSocket(Transform socket)
        {
            // Returns the "joint_Head" child only when the socket is named "joint_Neck". Find
            // yields null if that child is missing, and the caller then falls back.
            return socket != null && socket.name == "joint_Neck"
                ? socket.Find("joint_Head")
                : null;
        }

        private sealed class PreviewHat : SkinUpgradeProperty_Hat
        {
            internal readonly MaskPreviewSurface Surface = new MaskPreviewSurface();
            private Character character;
            private ThirdPersonRig rig;
            private Transform socket;

            /// <summary>
            /// The socket is replaced on every call. The rig is fetched again only when the
            /// character changes or the stored rig is null or destroyed.
            /// </summary>
            internal void SetSocket(Transform current, Character selected)
            {
                socket = current;
                if (ReferenceEquals(character, selected)
                    && (rig != null))
                {
                    return;
                }
                character = selected;
                rig = selected.ThirdPersonModel.GetComponent<ThirdPersonRig>();
            }

            protected override void RenderPreview(
                Matrix4x4 localToWorld,
                RenderParams renderParams,
                List<Material> materials,
                float scaleMultiplier)
            {
                // Draws nothing until SetSocket has supplied a socket and a rig. Scale is the
                // rig's override when it is positive, otherwise the prefab scale, times the
                // multiplier; an override of 1.2 with multiplier 0.5 gives a uniform 0.6. Only the
                // first default material is drawn.
                if (socket == null || rig == null)
                {
                    return;
                }
                Vector3 scale = rig.HatScaleOverride > 0f
                    ? Vector3.one * rig.HatScaleOverride
                    : hatPrefab.transform.localScale;
                Surface.Show(
                    socket,
                    mesh,
                    defaultMaterials[0],
                    rig.HatOffset,
                    Quaternion.Euler(rig.HatRotation),
                    scale * scaleMultiplier,
                    renderParams.layer,
                    renderParams.renderingLayerMask);
            }
        }
    }
}
