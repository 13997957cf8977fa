/*
 * The constructor locates the elbow, wrist and hand bones on each side and takes the
 * elbow-to-wrist direction in bind space. It places twelve new joints per side along a 0.28-long
 * segment around the wrist, appends them to the bone array and the bind poses, and reweights
 * nearby vertices of that side onto them in a cloned mesh. UpdatePose lays the joints along a
 * cubic Bézier curve from an elbow-driven head to a hand-driven tail, so it must run again
 * whenever the source bones move. The index of each joint in Bones matches its bind pose in Mesh.
 * Dispose destroys the joints and the clone.
 */
using System;
using UnityEngine;

namespace MikuGlider
{
    // Adds a chain of bend joints along each forearm cuff so the sleeve mesh curves
    // smoothly between elbow and hand.
    internal sealed class SleevePoseRig : IDisposable
    {
        /// <summary>
        /// Stations per side, so 2 × 12 joints are appended.
        /// </summary>
        const int Stations = 12;
        readonly Transform[] sourceBones;
        readonly Matrix4x4[] sourceBind;
        readonly Transform[,] joints = new Transform[2, Stations];
        readonly int[] elbows = new int[2], hands = new int[2];
        readonly Vector3[] starts = new Vector3[2], ends = new Vector3[2];
        readonly Vector3[] axes = new Vector3[2], normals = new Vector3[2];
        internal Mesh Mesh { get; }
        internal Transform[] Bones { get; }

        internal SleevePoseRig(Mesh source, Transform[] bones, Transform host)
        {
            sourceBones = bones; sourceBind = source.bindposes;
            // Original bones keep their indices so existing weights stay valid. Left-side joints
            // follow them, then right-side joints.
            Bones = new Transform[bones.Length + 2 * Stations];
            Array.Copy(bones, Bones, bones.Length);
            Matrix4x4[] poses = new Matrix4x4[Bones.Length];
            Array.Copy(sourceBind, poses, sourceBind.Length);
            Vector3[] vertices = source.vertices; BoneWeight[] weights = source.boneWeights;

            for (int side = 0; side < 2; side++)
            {
                string suffix = side == 0 ? "_L" : "_R";
                elbows[side] = Array.FindIndex(bones, delegate(Transform bone) { return bone.name == "joint_Elbow" + suffix; });
                hands[side] = Array.FindIndex(bones, delegate(Transform bone) { return bone.name == "joint_Hand" + suffix; });
                int wrist = Array.FindIndex(bones, delegate(Transform bone) { return bone.name == "joint_Wrist" + suffix; });
                if (elbows[side] < 0 || hands[side] < 0 || wrist < 0) throw new InvalidOperationException("Sleeve pose requires elbow, wrist and hand bones.");
                // The inverse bind pose maps the origin to the bone's rest position in mesh space.
                Vector3 elbowBind = sourceBind[elbows[side]].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 wristBind = sourceBind[wrist].inverse.MultiplyPoint3x4(Vector3.zero);
                axes[side] = (wristBind - elbowBind).normalized;
                // World up projected off the axis gives a roll reference perpendicular to the
                // forearm.
                normals[side] = Vector3.ProjectOnPlane(Vector3.up, axes[side]).normalized;
                // The segment runs from 0.18 before the wrist to 0.10 past it, 0.28 in all, which
                // matches the range tested below.
                starts[side] = wristBind - axes[side] * 0.18f; ends[side] = wristBind + axes[side] * 0.10f;
                Quaternion rotation = Quaternion.LookRotation(axes[side], normals[side]);
                int first = bones.Length + side * Stations;
                for (int i = 0; i < Stations; i++)
                {
                    Transform joint = new GameObject("Miku sleeve bend " + side + " " + i).transform;
                    joint.SetParent(host, false); joints[side, i] = joint; Bones[first + i] = joint;
                    // Joint i sits at i/11 along the segment, and its bind pose is the inverse of
                    // that rest frame.
                    poses[first + i] = Matrix4x4.TRS(Vector3.Lerp(starts[side], ends[side], i / (float)(Stations - 1)), rotation, Vector3.one).inverse;
                }
                for (int v = 0; v < vertices.Length; v++)
                {
                    // A vertex counts for a side only when its x sign matches that wrist's.
                    if (Mathf.Sign(vertices[v].x) != Mathf.Sign(wristBind.x)) continue;
                    float along = Vector3.Dot(vertices[v] - starts[side], axes[side]);
                    // Only the distance along the axis is tested, so any vertex of that side whose
                    // projection falls strictly inside the segment is reweighted.
                    if (along <= 0f || along >= 0.28f) continue;
                    // Along 0.14 gives station 5.5, lower 5, fraction 0.5. Capping at Stations -
                    // 2 keeps a following station in range.
                    float station = along / 0.28f * (Stations - 1);
                    int lower = Mathf.Min(Stations - 2, Mathf.FloorToInt(station)), joint = first + lower;
                    float fraction = station - lower;
                    weights[v] = BendWeights(weights[v], elbows[side], wrist, joint, fraction);
                }
            }
            // The clone receives the new bind poses and weights, leaving the source mesh asset
            // unchanged.
            Mesh = UnityEngine.Object.Instantiate(source); Mesh.name = source.name + " curved cuffs";
            // Posing at once gives the joints valid placements before the first frame.
            Mesh.bindposes = poses; Mesh.boneWeights = weights; UpdatePose();
        }

        static BoneWeight BendWeights(BoneWeight original, int elbow, int wrist, int joint, float fraction)
        {
            return SkinWeightBlend.Replace(original, elbow, wrist, -1, joint, fraction);
        }

        internal void UpdatePose()
        {
            for (int side = 0; side < 2; side++)
            {
                // Bone-to-world times bind pose maps mesh bind space to world, so the head follows
                // the elbow and the tail follows the hand.
                Matrix4x4 elbow = sourceBones[elbows[side]].localToWorldMatrix * sourceBind[elbows[side]];
                Matrix4x4 hand = sourceBones[hands[side]].localToWorldMatrix * sourceBind[hands[side]];
                Vector3 head = elbow.MultiplyPoint3x4(starts[side]), tail = hand.MultiplyPoint3x4(ends[side]);
                // Control points a third of the chord out along each bone's axis make the curve
                // leave the elbow and enter the hand tangent to the forearm.
                float distance = Vector3.Distance(head, tail) / 3f;
                Vector3 control0 = head + elbow.MultiplyVector(axes[side]).normalized * distance;
                Vector3 control1 = tail - hand.MultiplyVector(axes[side]).normalized * distance;
                for (int i = 0; i < Stations; i++)
                {
                    float t = i / (float)(Stations - 1), u = 1 - t;
                    // Cubic Bézier point and its derivative: at t = 0 this gives the head, and at
                    // t = 1 the tail.
                    Vector3 point = u*u*u*head + 3*u*u*t*control0 + 3*u*t*t*control1 + t*t*t*tail;
                    Vector3 tangent = 3*u*u*(control0-head) + 6*u*t*(control1-control0) + 3*t*t*(tail-control1);
                    // Slerping from the elbow's rotation to the hand's spreads wrist twist evenly
                    // over the stations.
                    Vector3 up = Quaternion.Slerp(elbow.rotation, hand.rotation, t) * normals[side];
                    joints[side, i].SetPositionAndRotation(point, Quaternion.LookRotation(tangent, up));
                    joints[side, i].localScale = Vector3.one;
                }
            }
        }
        public void Dispose()
        {
            // The null check skips joints that were already destroyed.
            foreach (Transform joint in joints) if (joint != null) UnityEngine.Object.Destroy(joint.gameObject);
            if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
        }
    }
}
