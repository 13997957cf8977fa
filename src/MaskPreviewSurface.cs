/*
 * Creates one preview object with a mesh filter and renderer on the first Show call, then on every
 * Show reparents it under the given socket, applies the local offset, rotation, scale, layer,
 * rendering layers, mesh and material, and enables it. Show also raises a per-frame flag.
 * EndFrame, called once per frame after any Show calls, disables the renderer when the flag was
 * not raised and then lowers it. Hide disables the preview at once.
 */
using UnityEngine;

namespace MikuGlider
{
    // Shows a mask preview mesh under a socket transform for the frames in which
    // Show is called.
    internal sealed class MaskPreviewSurface
    {
        MeshFilter filter;
        MeshRenderer renderer;
        bool shown;

        internal void Show(Transform socket, Mesh mesh, Material material, Vector3 offset, Quaternion rotation, Vector3 scale, int layer, uint renderingLayers)
        {
            // Unity's null check is also true after the object is destroyed, so a destroyed
            // preview is rebuilt here.
            if (renderer == null)
            {
                GameObject preview = new GameObject("Porcelain Mask preview");
                filter = preview.AddComponent<MeshFilter>(); renderer = preview.AddComponent<MeshRenderer>();
            }
            Transform t = renderer.transform;
            // Passing false keeps local values, which are overwritten right below anyway.
            if (t.parent != socket) t.SetParent(socket, false);
            t.SetLocalPositionAndRotation(offset, rotation);
            t.localScale = scale;
            t.gameObject.layer = layer;
            renderer.renderingLayerMask = renderingLayers;
            if (filter.sharedMesh != mesh) filter.sharedMesh = mesh;
            if (renderer.sharedMaterial != material) renderer.sharedMaterial = material;
            renderer.enabled = true;
            shown = true;
        }

        // Hides the preview unless Show was called since the previous EndFrame.
        internal void EndFrame()
        {
            if (!shown) Hide();
            shown = false;
        }

        internal void Hide()
        {
            if (renderer != null) renderer.enabled = false;
            shown = false;
        }
    }
}
