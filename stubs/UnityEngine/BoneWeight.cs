// Stand-in for Unity's BoneWeight: four bone indices and weights of a skinned vertex.
// Only the eight public properties are visible members (JSON uses them as m_Weight0.. / m_BoneIndex0..).
using System;

namespace UnityEngine
{
    public struct BoneWeight : IEquatable<BoneWeight>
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

        public static bool operator ==(BoneWeight lhs, BoneWeight rhs) => lhs.Equals(rhs);
        public static bool operator !=(BoneWeight lhs, BoneWeight rhs) => !lhs.Equals(rhs);
        public bool Equals(BoneWeight other)
            => m_BoneIndex0 == other.m_BoneIndex0 && m_BoneIndex1 == other.m_BoneIndex1 && m_BoneIndex2 == other.m_BoneIndex2 && m_BoneIndex3 == other.m_BoneIndex3
            && new Vector4(m_Weight0, m_Weight1, m_Weight2, m_Weight3).Equals(new Vector4(other.m_Weight0, other.m_Weight1, other.m_Weight2, other.m_Weight3));
        public override bool Equals(object other) => other is BoneWeight b && Equals(b);
        public override int GetHashCode()
            => m_BoneIndex0.GetHashCode() ^ (m_BoneIndex1.GetHashCode() << 2) ^ (m_BoneIndex2.GetHashCode() >> 2) ^ (m_BoneIndex3.GetHashCode() >> 1)
            ^ (m_Weight0.GetHashCode() << 5) ^ (m_Weight1.GetHashCode() << 4) ^ (m_Weight2.GetHashCode() >> 4) ^ (m_Weight3.GetHashCode() >> 3);
    }
}
