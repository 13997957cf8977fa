// Stand-in for Unity's Renderer, SkinnedMeshRenderer, MeshRenderer, MeshFilter, CanvasRenderer and SkinQuality: the
// components keep their mesh, bones, materials, property block and flags and hand them back. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SkinQuality { Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_Materials = Array.Empty<Material>();
        MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new[] { value };
                else { m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public void SetSharedMaterials(List<Material> materials) => m_Materials = materials.ToArray();

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_PropertyBlock != null) properties.CopyFrom(m_PropertyBlock);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { m_PropertyBlock = null; return; }
            m_PropertyBlock = new MaterialPropertyBlock();
            m_PropertyBlock.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = Array.Empty<Transform>();
        Bounds? m_LocalBounds;
        float[] m_BlendShapeWeights = Array.Empty<float>();

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])m_Bones.Clone();
            set => m_Bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }

        // Until set, the local bounds are the mesh's bounds.
        public Bounds localBounds
        {
            get => m_LocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => m_LocalBounds = value;
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Length ? m_BlendShapeWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            int count = sharedMesh != null ? sharedMesh.blendShapeCount : 0;
            if (index < 0 || index >= count)
            {
                Debug.LogError("Array index (" + index + ") is out of bounds (size=" + count + ")");
                return;
            }
            if (m_BlendShapeWeights.Length < count) Array.Resize(ref m_BlendShapeWeights, count);
            m_BlendShapeWeights[index] = value;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class CanvasRenderer : Component { }
}
