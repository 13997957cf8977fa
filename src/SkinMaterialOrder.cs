using System.Collections.Generic;
using UnityEngine;

namespace MikuGlider;

/// <summary>
/// Loaded/serialized renderers are not guaranteed to present the materials in
/// authored order. When a two-material list holds the body texture first and the
/// face texture second, the two entries are swapped, identified by their texture
/// rather than by their position in the list.
/// </summary>
static class SkinMaterialOrder
{
    internal static void Normalize(List<Material> materials, Texture face, Texture body)
    {
        // Any other count, a missing texture or a list already in face-then-body order leaves the
        // list unchanged.
        if (materials == null || materials.Count != 2 || face == null || body == null) return;
        Material first = materials[0];
        Material second = materials[1];
        // _BaseMap textures are compared by reference with the skin's own textures.
        if (first == null || second == null || first.GetTexture("_BaseMap") != body || second.GetTexture("_BaseMap") != face) return;
        materials[0] = second;
        materials[1] = first;
    }
}
