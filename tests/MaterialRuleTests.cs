/*
 * Checks two material rules through what they leave on a renderer or in a list. DeathPartMaterials
 * must remember the materials a renderer had before its first Apply and give them back on Release.
 * SkinMaterialOrder must swap a body-then-face pair into face-then-body only when both base-map
 * textures match exactly.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class MaterialRuleTests
{
    static readonly Shader Plain = Shader.Register("MikuGlider.Tests/Plain");

    /// <summary>
    /// Builds a material on the shared test shader; slot lets a case put the texture under another
    /// name than _BaseMap, which the order rule does not pick up.
    /// </summary>
    static Material Make(string name, Texture baseMap = null, string slot = "_BaseMap")
    {
        var material = new Material(Plain) { name = name };
        if (baseMap != null) material.SetTexture(slot, baseMap);
        return material;
    }

    [Fact]
    public void DeathMaterialsRestoreTheFirstOriginalUnlessReplacedMeanwhile()
    {
        Material a = Make("a"), b = Make("b"), x = Make("x"), y = Make("y"), z = Make("z");
        var part = new GameObject("part");
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = [a, b];
        // Release with nothing applied changes nothing, so the renderer keeps a and b.
        DeathPartMaterials.Release(renderer);
        Assert.Equal([a, b], renderer.sharedMaterials);
        DeathPartMaterials.Apply(renderer, [x, y]);
        // The second Apply keeps the originals saved by the first, so Release below returns a and
        // b, not x and y, and the repeated Release is a no-op.
        DeathPartMaterials.Apply(renderer, [y]);
        Assert.Equal([y], renderer.sharedMaterials);
        DeathPartMaterials.Release(renderer);
        DeathPartMaterials.Release(renderer);
        Assert.Equal([a, b], renderer.sharedMaterials);
        // Materials someone else put on since stay; the binding is gone, so the next one starts from them.
        DeathPartMaterials.Apply(renderer, [x, y]);
        renderer.sharedMaterials = [z, y];
        DeathPartMaterials.Release(renderer);
        Assert.Equal([z, y], renderer.sharedMaterials);
        // The earlier binding has ended, so this Apply saves z and y as the new originals that
        // Release then restores.
        DeathPartMaterials.Apply(renderer, [x, y]);
        DeathPartMaterials.Release(renderer);
        Assert.Equal([z, y], renderer.sharedMaterials);
        Object.Destroy(part);
    }

    [Fact]
    public void MaterialOrderSwapsOnlyBodyThenFacePairs()
    {
        Texture2D face = new(2, 2), body = new(2, 2), other = new(2, 2);
        Material faceMaterial = Make("face", face), bodyMaterial = Make("body", body);
        var swapped = new List<Material> { bodyMaterial, faceMaterial };
        SkinMaterialOrder.Normalize(swapped, face, body);
        Assert.Equal([faceMaterial, bodyMaterial], swapped);
        SkinMaterialOrder.Normalize(swapped, face, body);
        Assert.Equal([faceMaterial, bodyMaterial], swapped);
        // Each case must come back untouched: an extra slot, a null face texture, a null entry, an
        // unrelated texture, the body twice, or textures set only under _MainTex.
        foreach (var (materials, faceTexture) in new (List<Material>, Texture)[] {
            ([bodyMaterial, faceMaterial, Make("extra")], face), ([bodyMaterial, faceMaterial], null), ([bodyMaterial, null], face),
            ([bodyMaterial, Make("other", other)], face), ([bodyMaterial, bodyMaterial], face),
            ([Make("body", body, "_MainTex"), Make("face", face, "_MainTex")], face) })
        {
            var before = materials.ToArray();
            SkinMaterialOrder.Normalize(materials, faceTexture, body);
            Assert.Equal(before, materials);
        }
        // A null list is accepted without throwing.
        SkinMaterialOrder.Normalize(null, face, body);
    }
}
