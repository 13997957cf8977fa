/*
 * Sets up materials on the URP Unlit shader as opaque, alpha-clipped and double-sided, all with
 * the same fixed property values. The shader is found once and cached. Create builds a new
 * material with that setup, and Apply reconfigures an existing one; SkinTextureProperty uses Apply
 * on pooled materials and Create for per-owner copies.
 */
using UnityEngine;

namespace MikuGlider;

/// <summary>One alpha-masked URP material shared by every primitive of a standalone replacement-skin mesh.</summary>
static class SkinMaterialFactory
{
    static Shader shader;

    internal static Shader Shader
    {
        get
        {
            // A failed lookup is not cached, so the next access searches again and throws again.
            if (shader == null)
            {
                shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null || !shader.isSupported)
                    throw new System.InvalidOperationException("The installed game has no supported URP Unlit shader.");
            }
            return shader;
        }
    }

    internal static Material Create(Texture2D texture, bool persistent = false)
    {
        // The Shader getter can throw before a material exists, so nothing needs cleaning up in
        // that case.
        var material = new Material(Shader);
        try
        {
            // DontUnloadUnusedAsset keeps the material from being freed by
            // Resources.UnloadUnusedAssets.
            if (persistent) material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Apply(material, texture);
            return material;
        }
        catch
        {
            // The material is destroyed if setup fails, so a half-configured object is not leaked,
            // and the original exception is rethrown.
            Object.Destroy(material);
            throw;
        }
    }

    internal static void Apply(Material material, Texture2D texture)
    {
        // The texture must not be null, because its name is read first.
        material.name = texture.name;
        // Clear inherited URP kind / alpha / shadow keywords before applying
        // the deliberately vanilla-like alpha-clipped configuration.
        material.shaderKeywords = System.Array.Empty<string>();
        // Both texture slots get the texture with unit scale and zero offset, so tiling left on a
        // reused pooled material is reset.
        material.SetTexture("_BaseMap", texture);
        material.SetTexture("_MainTex", texture);
        material.SetTextureScale("_BaseMap", Vector2.one);
        material.SetTextureOffset("_BaseMap", Vector2.zero);
        material.SetTextureScale("_MainTex", Vector2.one);
        material.SetTextureOffset("_MainTex", Vector2.zero);
        material.SetColor("_BaseColor", Color.white);
        material.SetFloat("_Surface", 0f); // Opaque
        material.SetFloat("_Blend", 0f);
        material.SetFloat("_BlendOp", 0f);
        material.SetFloat("_AlphaClip", 1f); // game replacement materials use cutout
        // Pixels with alpha below 0.35 are discarded by the alpha test enabled below.
        material.SetFloat("_Cutoff", 0.35f);
        material.SetFloat("_Cull", 0f); // face ornaments/head detail are not a watertight hull
        material.SetFloat("_ZWrite", 1f);
        // A source factor of one and a destination factor of zero means fragments replace the
        // framebuffer rather than blend with it.
        material.SetFloat("_SrcBlend", 1f);
        material.SetFloat("_DstBlend", 0f);
        material.SetFloat("_SrcBlendAlpha", 1f);
        material.SetFloat("_DstBlendAlpha", 0f);
        material.EnableKeyword("_ALPHATEST_ON");
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.SetOverrideTag("RenderType", "TransparentCutout");
        // 2450 is Unity's AlphaTest queue, so the material draws after ordinary opaque geometry.
        material.renderQueue = 2450;
    }
}
