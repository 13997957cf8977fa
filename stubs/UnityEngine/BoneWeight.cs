// Stand-in for Unity's BoneWeight: four bone indices and weights of a skinned vertex.
// Only the eight public properties are visible members (JSON uses them as m_Weight0.. / m_BoneIndex0..).
namespace UnityEngine
{
    public struct BoneWeight
    {
        private float m_Weight0, m_Weight1, m_Weight2, m_Weight3;
        private int m_BoneIndex0, m_BoneIndex1, m_BoneIndex2, m_BoneIndex3;

        public float weight0 { get => m_Weight0; set => m_Weight0 = value; }
        public float weight1 { get => m_Weight1; set => m_Weight1 = value; }
        public float weight2 { get => m_Weight2; set => m_Weight2 = value; }
        public float weight3 { get => m_Weight3; set => m_Weight3 = value; }
        public int boneIndex0 { get => m_BoneIndex0; set => m_BoneIndex0 = value; }
        public int boneIndex1 { get => m_BoneIndex1; set => m_BoneIndex1 = value; }
        public int boneIndex2 { get => m_BoneIndex2; set => m_BoneIndex2 = value; }
        public int boneIndex3 { get => m_BoneIndex3; set => m_BoneIndex3 = value; }
    }
}
