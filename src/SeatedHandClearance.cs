/*
 * Lifts a seated character's hands and forearms so they rest on top of a skinned skirt, and an
 * optional coat, instead of sinking into it. The constructor welds both meshes' vertices into one
 * surface, drops collapsed and repeated faces, builds a bounding tree over the faces, and finds
 * the arm, finger and knee joints by name. Each Apply call skins that surface on the CPU, refits
 * the tree only when the surface moved, rebuilds a height grid for SeatedPalmContact when it
 * exists and needs one, and then, per arm, either lets the palm contact place the hand or lifts
 * the wrist with two-bone IK and bends the elbow over nearby cloth. Apply records the rotations it
 * sets so that Restore can later put back the earlier rotations, but only on joints that still
 * hold what Apply set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MikuGlider {
    internal sealed class SeatedHandClearance {
        /// <summary>
        /// Garment bones; index i pairs with bindposes[i] and matrices[i], and every bone weight of
        /// both meshes indexes into this array.
        /// </summary>
        private readonly Transform[] bones;
        /// <summary>
        /// Taken from the skirt alone, so the coat's bone weights are read against the skirt's
        /// bindposes.
        /// </summary>
        private readonly Matrix4x4[] bindposes;
        /// <summary>
        /// Per-frame skinning matrices: each bone's localToWorldMatrix times its bindpose.
        /// </summary>
        private readonly Matrix4x4[] matrices;
        /// <summary>
        /// Welded mesh-local positions. They are used only to order faces when the tree is built;
        /// skinning reads fresh positions from the meshes each frame.
        /// </summary>
        private readonly Vector3[] vertices;
        /// <summary>
        /// Last committed skinned positions. All height queries and the grid read these.
        /// </summary>
        private readonly Vector3[] world;
        /// <summary>
        /// Scratch buffer for this frame's skinning, copied into world only when the surface moved
        /// enough.
        /// </summary>
        private readonly Vector3[] nextWorld;
        /// <summary>
        /// False until the first skinning pass has committed world positions and refit the tree.
        /// </summary>
        private bool surfaceReady;
        /// <summary>
        /// False until the height grid has been built once.
        /// </summary>
        private bool gridReady;
        /// <summary>
        /// One weight per welded vertex, taken from the first mesh vertex that landed in its weld
        /// cell.
        /// </summary>
        private readonly BoneWeight[] weights;
        /// <summary>
        /// Index triples into the welded arrays. BuildTree reorders the triples in place so that
        /// each tree leaf owns a contiguous run of faces.
        /// </summary>
        private readonly int[] triangles;
        /// <summary>
        /// Axis-aligned bounds in the horizontal XZ plane only. Height is never bounded, because
        /// queries look down onto the surface from above.
        /// </summary>
        private struct SurfaceBounds {
            internal float minX;
            internal float maxX;
            internal float minZ;
            internal float maxZ;
        }
        /// <summary>
        /// One entry per face, indexed by face number after BuildTree has reordered the faces.
        /// </summary>
        private readonly SurfaceBounds[] triangleBounds;
        /// <summary>
        /// A node is a leaf when count is above zero (start is then a face index) and an interior
        /// node when count is zero (left and right are then node indices).
        /// </summary>
        private struct SurfaceNode {
            internal int start;
            internal int count;
            internal int left;
            internal int right;
            internal SurfaceBounds bounds;
        }
        /// <summary>
        /// Sized to triangles.Length, three times the face count, as an upper bound on how many
        /// nodes BuildTree can create.
        /// </summary>
        private readonly SurfaceNode[] surfaceNodes;
        /// <summary>
        /// Nodes are numbered in creation order, so every child has a higher index than its parent.
        /// </summary>
        private int nodeCount;
        /// <summary>
        /// The height grid is GridSize by GridSize cells.
        /// </summary>
        private const int GridSize = 128;
        /// <summary>
        /// World X and Z of the grid's corner, plus its square cell size, all set by
        /// UpdateContactGrid.
        /// </summary>
        private float gridX;
        private float gridZ;
        private float gridStep;
        /// <summary>
        /// The reference from the latest Apply. UpdateContactGrid uses its frame to skip hands
        /// behind it and its scale for the margin.
        /// </summary>
        private Transform rasterReference;
        /// <summary>
        /// When true, the hand keeps its rotation and only its position is lifted.
        /// </summary>
        private readonly bool preserveHandHeading;
        private readonly Mesh skirtMesh;
        private readonly Mesh coatMesh;
        /// <summary>
        /// Maps each welded vertex to its mesh vertex: a value i of zero or more is skirt vertex i,
        /// and a negative value encodes coat vertex -value - 1, so coat vertex 0 becomes -1.
        /// </summary>
        private readonly int[] vertexSources;
        private readonly List<Vector3> skirtVertices;
        private readonly List<Vector3> coatVertices;
        /// <summary>
        /// Null unless a hand mesh was given. In that case the grid is never built, and every arm
        /// uses the probe-lift path.
        /// </summary>
        private readonly SeatedPalmContact palmContact;
        /// <summary>
        /// Indexed [side, joint]: side 0 is the left suffix and side 1 the right; joint 0 is the
        /// shoulder, 1 the elbow and 2 the wrist.
        /// </summary>
        private readonly Transform[,] arms = new Transform[2, 3];
        /// <summary>
        /// Slot 0 is the hand joint, and slots 1 to 8 are finger joints whose heights are tested
        /// against the surface.
        /// </summary>
        private readonly Transform[,] probes = new Transform[2, 9];
        private readonly Transform[] knees = new Transform[2];
        /// <summary>
        /// Local rotations captured before Apply changed an arm, which are what Restore writes
        /// back.
        /// </summary>
        private readonly Quaternion[,] original = new Quaternion[2, 3];
        /// <summary>
        /// Local rotations Apply left on the arm. Restore compares against these to tell whether
        /// anything else has posed the joint since.
        /// </summary>
        private readonly Quaternion[,] applied = new Quaternion[2, 3];
        private readonly bool[] changed = new bool[2];
        /// <summary>
        /// Smoothed upward offset, in world units, that is added to the wrist's target position.
        /// </summary>
        private readonly float[] lifts = new float[2];
        /// <summary>
        /// Smoothed elbow swing in radians, applied by ClearForearm.
        /// </summary>
        private readonly float[] elbowAngles = new float[2];
        /// <summary>
        /// Probe-0 positions at the last grid build, used to tell when the hands have drifted far
        /// enough to need a rebuild.
        /// </summary>
        private readonly Vector3[] gridHands = new Vector3[2];
        /// <summary>
        /// Row-major maximum surface heights: the row follows Z and the column follows X, so a cell
        /// sits at row * GridSize + column. Cells no face covered hold negative infinity.
        /// </summary>
        private readonly float[] heightGrid = new float[GridSize * GridSize];

        internal SeatedHandClearance(Transform[] body, Transform[] garmentBones, Mesh skirt,
                Mesh coat, bool preserveHandHeading = false, Mesh handMesh = null, Mesh bodyMesh = null) {
            // PalmHeight is handed to the palm contact as its height query, so the palm reads the
            // rasterized grid and not the tree.
            this.preserveHandHeading = preserveHandHeading;
            if (handMesh != null) {
                palmContact = new SeatedPalmContact(body, handMesh, bodyMesh, PalmHeight);
            }
            skirtMesh = skirt;
            coatMesh = coat;
            skirtVertices = new List<Vector3>(skirt.vertexCount);
            coatVertices = new List<Vector3>(coat != null ? coat.vertexCount : 0);
            bones = garmentBones;
            // Skinning assumes garmentBones is ordered to match these bindposes.
            bindposes = skirt.bindposes;
            matrices = new Matrix4x4[bones.Length];
            // Assigns vertices, weights, triangles and vertexSources before the arrays sized from
            // them below are allocated.
            BuildSurface(skirt, coat, out vertices, out weights, out triangles, out vertexSources);
            triangleBounds = new SurfaceBounds[triangles.Length / 3];
            world = new Vector3[vertices.Length];
            nextWorld = new Vector3[vertices.Length];
            surfaceNodes = new SurfaceNode[triangles.Length];
            // Builds the tree over every face. Only its layout is fixed here; its bounds are
            // filled in by the first RefitTree.
            BuildTree(0, triangles.Length / 3);
            // Joints are matched by exact name plus the side suffix. A name that is not found
            // leaves a null slot, which the per-arm code skips, and if a name appears twice, the
            // last match wins.
            for (int side = 0; side < 2; side++) {
                string suffix = side == 0 ? "_L" : "_R";
                foreach (Transform t in body) {
                    if (t.name == "joint_Shoulder" + suffix) arms[side, 0] = t;
                    if (t.name == "joint_Elbow" + suffix) arms[side, 1] = t;
                    if (t.name == "joint_Wrist" + suffix) arms[side, 2] = t;
                    if (t.name == "joint_Hand" + suffix) probes[side, 0] = t;
                    if (t.name == "joint_Middle01" + suffix) probes[side, 1] = t;
                    if (t.name == "joint_Middle03" + suffix) probes[side, 2] = t;
                    if (t.name == "joint_Thumb03" + suffix) probes[side, 3] = t;
                    if (t.name == "joint_Index03" + suffix) probes[side, 4] = t;
                    if (t.name == "joint_Ring03" + suffix) probes[side, 5] = t;
                    if (t.name == "joint_Pinky03" + suffix) probes[side, 6] = t;
                    if (t.name == "joint_Thumb01" + suffix) probes[side, 7] = t;
                    if (t.name == "joint_Pinky01" + suffix) probes[side, 8] = t;
                    if (t.name == "joint_Knee" + suffix) knees[side] = t;
                }
            }
        }

        /// <summary>
        /// Merges the skirt and, when present, the coat into one surface. Any vertices whose
        /// mesh-local positions round to the same 0.004-unit cell become one point, and the first
        /// vertex seen keeps its position, weight and source. Faces that collapse under the weld
        /// are dropped, as are faces that repeat the same three points in any order. A null mesh is
        /// skipped.
        /// </summary>
        private static void BuildSurface(Mesh skirt, Mesh coat, out Vector3[] points,
                out BoneWeight[] skin, out int[] faces, out int[] sources) {
            List<Vector3> outPoints = new List<Vector3>();
            List<BoneWeight> outWeights = new List<BoneWeight>();
            List<int> outFaces = new List<int>();
            List<int> outSources = new List<int>();
            foreach (Mesh mesh in new[] { skirt, coat }) {
                if (mesh == null) continue;
                Vector3[] p = mesh.vertices;
                BoneWeight[] w = mesh.boneWeights;
                int[] tri = mesh.triangles;
                Dictionary<Vector3Int, int> remap = new Dictionary<Vector3Int, int>();
                HashSet<Vector3Int> seenFaces = new HashSet<Vector3Int>();
                int[] pointMap = new int[p.Length];
                for (int i = 0; i < p.Length; i++) {
                    Vector3 v = p[i];
                    pointMap[i] = -1;
                    // Dividing by .004 and rounding gives the weld cell, so x = .0101 and x =
                    // .0119 both map to 3 and merge, while .0121 maps to 3 too but .0141 maps to
                    // 4.
                    Vector3Int key = Vector3Int.RoundToInt(v / .004f);
                    if (!remap.TryGetValue(key, out int index)) {
                        index = outPoints.Count;
                        remap.Add(key, index);
                        outPoints.Add(v);
                        outWeights.Add(w[i]);
                        // Coat vertices are stored as -i - 1, so coat vertex 0 becomes -1 and
                        // stays distinct from skirt vertex 0.
                        outSources.Add(mesh == skirt ? i : -i - 1);
                    }
                    pointMap[i] = index;
                }
                for (int i = 0; i < tri.Length; i += 3) {
                    int a = pointMap[tri[i]], b = pointMap[tri[i + 1]], c = pointMap[tri[i + 2]];
                    // Drops faces whose corners were welded into one another.
                    if (a < 0 || b < 0 || c < 0 || a == b || b == c || c == a) continue;
                    // lo and hi are the smallest and largest indices, and a + b + c - lo - hi is
                    // the middle one, so the key is the same for every winding and rotation of one
                    // face.
                    int lo = Mathf.Min(a, Mathf.Min(b, c)), hi = Mathf.Max(a, Mathf.Max(b, c));
                    if (!seenFaces.Add(new Vector3Int(lo, a + b + c - lo - hi, hi))) continue;
                    outFaces.Add(a);
                    outFaces.Add(b);
                    outFaces.Add(c);
                }
            }
            points = outPoints.ToArray();
            skin = outWeights.ToArray();
            faces = outFaces.ToArray();
            sources = outSources.ToArray();
        }

        /// <summary>
        /// Writes the recorded local rotations back for each arm Apply changed, then clears its
        /// flag. A joint is written only if its rotation is still within .01 degrees of what Apply
        /// left.
        /// </summary>
        internal void Restore() {
            for (int side = 0; side < 2; side++) {
                if (!changed[side]) continue;
                for (int joint = 0; joint < 3; joint++) {
                    // A foreign pose is no longer clearance's; its owner restores the shared body.
                    if (arms[side, joint] != null && Quaternion.Angle(arms[side, joint].localRotation,
                            applied[side, joint]) < .01f)
                        arms[side, joint].localRotation = original[side, joint];
                }
                changed[side] = false;
            }
        }

        /// <summary>
        /// Forwards the sleeve binding to the palm contact. It does nothing when there is no palm
        /// contact.
        /// </summary>
        internal void BindSleeves(Transform[] bones, Mesh source, SleevePoseRig sleeves) {
            palmContact?.BindSleeves(bones, source, sleeves.Mesh, sleeves.Bones, sleeves.UpdatePose);
        }

        /// <summary>
        /// Zeroes both arms' smoothed lift and elbow swing, and releases any palm contacts, so the
        /// next contact starts from a straight pose.
        /// </summary>
        internal void ResetContact() {
            for (int side = 0; side < lifts.Length; side++) {
                lifts[side] = 0f;
                elbowAngles[side] = 0f;
                palmContact?.Release(side);
            }
        }

        /// <summary>
        /// Runs one frame of clearance. The steps are: skin the surface, refit it if it moved,
        /// rebuild the palm grid if needed, then adjust each arm. Below a seated weight of .15 it
        /// only resets the contact state and changes no joints.
        /// </summary>
        internal void Apply(Transform reference, float seated, float deltaTime) {
            if (seated < .15f) {
                ResetContact();
                return;
            }
            // Every distance below is written for a scale of 1 and multiplied by this X scale.
            float scale = reference.lossyScale.x;
            // Vertices are read fresh from both meshes on each call.
            skirtMesh.GetVertices(skirtVertices);
            if (coatMesh != null) coatMesh.GetVertices(coatVertices);
            // Linear blend skinning matrix: from bind space into world space through the bone's
            // current pose.
            for (int bone = 0; bone < bones.Length; bone++) matrices[bone] = bones[bone].localToWorldMatrix
                    * bindposes[bone];
            bool surfaceChanged = !surfaceReady;
            for (int i = 0; i < vertices.Length; i++) {
                BoneWeight weight = weights[i];
                int source = vertexSources[i];
                Vector3 local = source >= 0 ? skirtVertices[source] : coatVertices[-source - 1];
                // Weight 0 is always applied. The other three are added only when they are
                // positive.
                Vector3 p = matrices[weight.boneIndex0].MultiplyPoint3x4(local) * weight.weight0;
                if (weight.weight1 > 0f) p += matrices[weight.boneIndex1].MultiplyPoint3x4(local) * weight.weight1;
                if (weight.weight2 > 0f) p += matrices[weight.boneIndex2].MultiplyPoint3x4(local) * weight.weight2;
                if (weight.weight3 > 0f) p += matrices[weight.boneIndex3].MultiplyPoint3x4(local) * weight.weight3;
                nextWorld[i] = p;
                // The threshold is (.0004 * scale) squared, so a vertex must move 0.4 mm at scale
                // 1. The test is against the last committed positions rather than last frame's, so
                // slow drift still triggers an update once it adds up.
                if ((p - world[i]).sqrMagnitude > 1.6e-07f * scale * scale) surfaceChanged = true;
            }
            if (surfaceChanged) {
                // Only a moved surface pays for the bounds recompute and the tree refit.
                Array.Copy(nextWorld, world, world.Length);
                for (int face = 0; face < triangleBounds.Length; face++) {
                    Vector3 a = world[triangles[face * 3]], b = world[triangles[face * 3 + 1]],
                        c = world[triangles[face * 3 + 2]];
                    triangleBounds[face] = new SurfaceBounds {
                        minX = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), maxX = Mathf.Max(a.x, Mathf.Max(b.x, c.x)),
                        minZ = Mathf.Min(a.z, Mathf.Min(b.z, c.z)), maxZ = Mathf.Max(a.z, Mathf.Max(b.z, c.z))
                    };
                }
                // The tree must be refit after triangleBounds, since RefitTree reads those bounds.
                RefitTree();
                surfaceReady = true;
            }

            rasterReference = reference;
            bool handsMoved = !gridReady;
            // The grid is rebuilt when either hand has moved more than 0.02 units times scale
            // since the last build, again measured from the last build.
            for (int side = 0; side < 2; side++)
                if (probes[side, 0] != null && (probes[side, 0].position - gridHands[side]).sqrMagnitude >
                        4e-4f * scale * scale) handsMoved = true;
            // Without a palm contact the grid is never used, so it is not built.
            if (palmContact != null && (surfaceChanged || handsMoved)) {
                UpdateContactGrid();
                gridReady = true;
                for (int side = 0; side < 2; side++)
                    if (probes[side, 0] != null) gridHands[side] = probes[side, 0].position;
            }
            for (int side = 0; side < 2; side++) {
                Transform hand = arms[side, 2];
                if (hand == null || arms[side, 0] == null || arms[side, 1] == null) continue;
                // A wrist less than .1 in front of the reference, in its local units, is treated
                // as outside the lap, and that arm's contact state is cleared.
                if (reference.InverseTransformPoint(hand.position).z < .1f) {
                    lifts[side] = elbowAngles[side] = 0f;
                    palmContact?.Release(side);
                    continue;
                }
                // Captured before the palm contact may pose the arm, so Restore can undo that pose
                // too.
                for (int joint = 0; joint < 3; joint++) original[side, joint] = arms[side, joint].localRotation;
                // When the palm contact takes this hand, it places the wrist. Clearance then only
                // bends the elbow, and the palm contact settles the hand again afterwards.
                if (palmContact != null && palmContact.Apply(side, reference, seated, deltaTime,
                        lifts[side])) {
                    lifts[side] = 0f;
                    ClearForearm(side, scale, seated, deltaTime);
                    palmContact.Settle(side, reference);
                    for (int joint = 0; joint < 3; joint++) applied[side, joint] = arms[side, joint].localRotation;
                    changed[side] = true;
                    continue;
                }
                // target is the largest rise needed to put any probe 0.03 units above the surface.
                // Row -1 is the wrist joint itself. Surfaces more than 0.32 units above or below a
                // probe are ignored, and negative infinity means no probe found cloth.
                float target = float.NegativeInfinity;
                for (int row = -1; row < probes.GetLength(1); row++) {
                    Transform probe = row < 0 ? hand : probes[side, row];
                    if (probe == null) continue;
                    // Radius 0.025 counts cloth under the probe at full height, and cloth up to
                    // 0.12 further out counts with a ramp, so the hand starts lifting before it
                    // touches.
                    float surface = ContactHeight(probe.position, .025f * scale, .12f * scale);
                    if (surface > probe.position.y - .32f * scale && surface < probe.position.y + .32f * scale)
                        target = Mathf.Max(target, surface + .03f * scale - probe.position.y);
                }
                // Leaves the arm unchanged only when nothing needs lifting and both smoothed
                // values have already decayed to zero. While they are still decaying, the arm
                // keeps being adjusted.
                if (target <= 0f && RequiredElbowLift(side, scale) <= 0f && lifts[side] < .0001f * scale
                        && elbowAngles[side] < .00001f) {
                    lifts[side] = elbowAngles[side] = 0f;
                    continue;
                }
                for (int joint = 0; joint < 3; joint++) original[side, joint] = arms[side, joint].localRotation;
                // Tilts the hand to follow the cloth's slope. The Middle03 fingertip direction is
                // flattened toward the midpoint of the knees, or toward itself without knees, and
                // the cloth height is sampled 0.06 units out and at the fingertip distance.
                if (!preserveHandHeading && probes[side, 2] != null) {
                    Vector3 current = probes[side, 2].position - hand.position;
                    Vector3 heading = knees[0] != null && knees[1] != null
                        ? (knees[0].position + knees[1].position) * .5f - hand.position : current;
                    heading = Vector3.ProjectOnPlane(heading, Vector3.up).normalized;
                    Vector3 start = hand.position + heading * .06f * scale;
                    Vector3 end = hand.position + heading * current.magnitude;
                    float startHeight = SurfaceHeight(start, .015f * scale);
                    float endHeight = SurfaceHeight(end, .015f * scale);
                    // If either sample misses the surface, desired keeps the flattened horizontal
                    // direction, so the hand is only levelled.
                    Vector3 desired = end - start;
                    if (!float.IsNegativeInfinity(startHeight) && !float.IsNegativeInfinity(endHeight))
                        desired.y = endHeight - startHeight;
                    if (desired.sqrMagnitude > 1e-6f) {
                        // The tilt limit grows with both seated weight and lift. For example, with
                        // seated of 0.7 or more and a target of 0.03 at scale 1, it is 75 * 1 *
                        // SmoothStep(0.5) = 37.5 degrees.
                        float maxDegrees = 75f * Mathf.SmoothStep(0f, 1f, seated / .7f)
                            * Mathf.SmoothStep(0f, 1f, Mathf.Max(0f, target) / (.06f * scale));
                        hand.rotation = Quaternion.RotateTowards(Quaternion.identity,
                            Quaternion.FromToRotation(current, desired), maxDegrees) * hand.rotation;
                    }
                }
                // With a preserved heading the probes have not moved, so target is reused.
                // Otherwise the probes are tested again after the tilt.
                float required = preserveHandHeading ? target : float.NegativeInfinity;
                for (int row = -1; !preserveHandHeading && row < probes.GetLength(1); row++) {
                    Transform probe = row < 0 ? hand : probes[side, row];
                    if (probe == null) continue;
                    Vector3 p = probe.position;
                    float surface = ContactHeight(p, .025f * scale, .12f * scale);
                    if (surface > p.y - .32f * scale && surface < p.y + .32f * scale)
                        required = Mathf.Max(required, surface + .03f * scale - p.y);
                }
                required = float.IsNegativeInfinity(required) ? 0f : Mathf.Clamp(required, 0f,
                    .32f * scale);
                // The lift jumps up at once but eases down. At 60 frames per second, each frame
                // covers 1 - exp(-0.3), about 26%, of the way to a smaller requirement.
                lifts[side] = Mathf.Max(required, Mathf.Lerp(lifts[side], required,
                    1f - Mathf.Exp(-deltaTime * 18f)));
                // Moves the wrist straight up by the lift. MoveWrist keeps the wrist's world
                // rotation, so the tilt from above survives.
                MoveWrist(arms[side, 0], arms[side, 1], hand, hand.position + Vector3.up * lifts[side]);
                ClearForearm(side, scale, seated, deltaTime);
                // The rotations left after the lift and the elbow swing are what Restore checks
                // against.
                for (int joint = 0; joint < 3; joint++) applied[side, joint] = arms[side, joint].localRotation;
                changed[side] = true;
            }
        }

        // Preserve the wrist, then bend only the elbow until the whole forearm clears nearby skirt.
        private void ClearForearm(int side, float scale, float seated, float deltaTime) {
            // The elbow swings around the line from shoulder to wrist, which keeps both bone
            // lengths and the wrist position. It rotates from its current offset toward world up,
            // projected off that line.
            Transform shoulder = arms[side, 0], elbow = arms[side, 1], wrist = arms[side, 2];
            Vector3 root = shoulder.position, hand = wrist.position;
            Vector3 direction = (hand - root).normalized;
            Vector3 center = root + direction * Vector3.Dot(elbow.position - root, direction);
            Vector3 offset = elbow.position - center;
            // If the arm is almost exactly vertical, this projection normalizes to zero and the
            // swing is skipped.
            Vector3 away = Vector3.ProjectOnPlane(Vector3.up, direction).normalized;
            // radius is the elbow's distance from the shoulder-wrist line, so a straight arm with
            // radius near 0 cannot swing.
            float radius = offset.magnitude;
            if (radius < .0001f || away.sqrMagnitude < .5f) {
                elbowAngles[side] = 0f;
                return;
            }
            Vector3 outward = offset / radius;
            // Limits the swing to whichever is smaller: 16 degrees, or the angle whose chord moves
            // the elbow 0.045 units times scale. For a radius of 0.2 that is 2 * asin(0.1125),
            // about 12.9 degrees. It is also limited to the angle left before the offset points
            // straight at away.
            float maximum = Mathf.Min(Mathf.Deg2Rad * 16f, 2f * Mathf.Asin(Mathf.Clamp01(.045f * scale
                / (2f * radius))));
            maximum = Mathf.Min(maximum, Vector3.Angle(outward, away) * Mathf.Deg2Rad);
            float requiredLift = RequiredElbowLift(side, scale);
            float target = 0f;
            if (requiredLift > 0f) {
                float low = 0f, high = maximum;
                // Six bisection steps find the smallest swing that lifts the elbow by
                // requiredLift. If none within maximum does, high stays at maximum.
                for (int i = 0; i < 6; i++) {
                    float middle = (low + high) * .5f;
                    Vector3 candidate = center + Vector3.RotateTowards(outward, away, middle, 0f) * radius;
                    if (candidate.y < elbow.position.y + requiredLift) low = middle;
                    else high = middle;
                }
                // Fades the swing in as seated goes from 0 to 0.7.
                target = high * Mathf.SmoothStep(0f, 1f, seated / .7f);
            }
            // Unlike the wrist lift, the swing eases toward its target in both directions, at the
            // same rate.
            elbowAngles[side] = Mathf.Lerp(elbowAngles[side], target,
                1f - Mathf.Exp(-deltaTime * 18f));
            float angle = Mathf.Min(elbowAngles[side], maximum);
            if (angle < .00001f) return;
            Vector3 desired = center + Vector3.RotateTowards(outward, away, angle, 0f) * radius;
            // The shoulder turn moves the wrist, so the elbow is turned to aim the forearm back at
            // the saved wrist position, and then the wrist's world rotation is restored.
            Quaternion wristRotation = wrist.rotation;
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - root, desired - root) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position,
                hand - elbow.position) * elbow.rotation;
            wrist.rotation = wristRotation;
        }

        /// <summary>
        /// Returns how far the elbow must rise, with the wrist held still, for the forearm to clear
        /// the cloth. It tests three points along the forearm, at 30%, 55% and 80% from the elbow,
        /// each as a circle whose radius tapers from 0.042 to 0.028.
        /// </summary>
        private float RequiredElbowLift(int side, float scale) {
            Vector3 elbow = arms[side, 1].position, wrist = arms[side, 2].position;
            float requiredLift = 0f;
            for (int step = 0; step < 3; step++) {
                float amount = .3f + step * .25f;
                Vector3 point = Vector3.Lerp(elbow, wrist, amount);
                float radius = Mathf.Lerp(.042f, .028f, amount) * scale;
                float top = SurfaceHeight(point, radius);
                // Raising only the elbow lifts a point at fraction amount by (1 - amount) times
                // the elbow's rise. Dividing by that factor converts the point's overlap into
                // elbow lift, so 0.01 of overlap at 80% needs 0.05.
                if (top >= point.y - .12f * scale && top <= point.y + .12f * scale)
                    requiredLift = Mathf.Max(requiredLift, (top + radius - point.y) / (1f - amount));
            }
            return requiredLift;
        }

        /// <summary>
        /// Rasterizes every face into the height grid. The grid covers the XZ span of the probes on
        /// hands in front of the reference, plus a 0.08 margin, or the whole surface when no hand
        /// qualifies. Each cell ends up with an upper bound on the cloth height anywhere in the
        /// cell.
        /// </summary>
        private void UpdateContactGrid() {
            SurfaceBounds interest = new SurfaceBounds {
                minX = float.PositiveInfinity, minZ = float.PositiveInfinity,
                maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity
            };
            for (int side = 0; side < 2; side++) {
                if (arms[side, 2] == null || rasterReference.InverseTransformPoint(arms[side, 2].position).z
                        < .1f) continue;
                // Only the nine probe joints widen the area; the wrist joint does not.
                for (int probe = 0; probe < probes.GetLength(1); probe++) {
                    if (probes[side, probe] == null) continue;
                    Vector3 p = probes[side, probe].position;
                    interest.minX = Mathf.Min(interest.minX, p.x);
                    interest.maxX = Mathf.Max(interest.maxX, p.x);
                    interest.minZ = Mathf.Min(interest.minZ, p.z);
                    interest.maxZ = Mathf.Max(interest.maxZ, p.z);
                }
            }
            if (float.IsPositiveInfinity(interest.minX)) interest = surfaceNodes[0].bounds;
            float margin = .08f * rasterReference.lossyScale.x;
            interest.minX -= margin;
            interest.minZ -= margin;
            interest.maxX += margin;
            interest.maxZ += margin;
            gridX = interest.minX;
            gridZ = interest.minZ;
            // The larger extent is spread over 126 cells, leaving slack in the 128-cell grid. The
            // step never drops below .001.
            gridStep = Mathf.Max(.001f, Mathf.Max(interest.maxX - gridX, interest.maxZ - gridZ)
                / (GridSize - 2));
            for (int i = 0; i < heightGrid.Length; i++) heightGrid[i] = float.NegativeInfinity;
            float halfStep = gridStep * .5f;
            for (int face = 0; face < triangleBounds.Length; face++) {
                int ia = triangles[face * 3], ib = triangles[face * 3 + 1], ic = triangles[face * 3 + 2];
                Vector3 a = world[ia], b = world[ib], c = world[ic];
                Vector3 ab = b - a, ac = c - a;
                // This is the XZ cross product of two edges, twice the face's signed area seen
                // from above. A face seen edge-on, near 0, is skipped.
                float denominator = ab.x * ac.z - ab.z * ac.x;
                if (Mathf.Abs(denominator) < 1e-9f) continue;
                // By Cramer's rule, these are the plane's height change per unit of X and per unit
                // of Z.
                float slopeX = (ab.y * ac.z - ac.y * ab.z) / denominator;
                float slopeZ = (ab.x * ac.y - ac.x * ab.y) / denominator;
                // The most the plane can rise between a cell's center and any point in that cell.
                // Adding it to the center sample bounds the face's height over the whole cell.
                float slack = halfStep * (Mathf.Abs(slopeX) + Mathf.Abs(slopeZ));
                // Caps the samples, since the plane extended past the face's corners can rise
                // above them.
                float top = Mathf.Max(a.y, Mathf.Max(b.y, c.y));
                // Conservative rasterization keeps edge samples, then the exact plane bounds them.
                float winding = Mathf.Sign(denominator);
                SurfaceBounds bound = triangleBounds[face];
                int minColumn = Mathf.Max(0, Mathf.FloorToInt((bound.minX - gridX) / gridStep)),
                    maxColumn = Mathf.Min(GridSize - 1, Mathf.FloorToInt((bound.maxX - gridX) / gridStep));
                int minRow = Mathf.Max(0, Mathf.FloorToInt((bound.minZ - gridZ) / gridStep)),
                    maxRow = Mathf.Min(GridSize - 1, Mathf.FloorToInt((bound.maxZ - gridZ) / gridStep));
                if (minColumn > maxColumn || minRow > maxRow) continue;
                RasterEdge edgeAB = new RasterEdge(a, b, gridX, gridZ, gridStep, winding);
                RasterEdge edgeBC = new RasterEdge(b, c, gridX, gridZ, gridStep, winding);
                RasterEdge edgeCA = new RasterEdge(c, a, gridX, gridZ, gridStep, winding);
                for (int row = minRow; row <= maxRow; row++) {
                    // Each edge narrows this row's column span. If the span ends up empty, left
                    // exceeds right and the loop below does nothing.
                    int left = minColumn, right = maxColumn;
                    edgeAB.Clip(row, ref left, ref right);
                    edgeBC.Clip(row, ref left, ref right);
                    edgeCA.Clip(row, ref left, ref right);
                    float z = gridZ - a.z + (row + .5f) * gridStep;
                    float x = gridX - a.x + (left + .5f) * gridStep;
                    // The plane is evaluated at the first cell's center relative to corner a, and
                    // then stepped by slopeX * gridStep per column.
                    float sample = a.y + slopeX * x + slopeZ * z + slack;
                    float slope = slopeX * gridStep;
                    int cell = row * GridSize + left;
                    int end = row * GridSize + right;
                    while (cell <= end) {
                        float height = sample < top ? sample : top;
                        // Overlapping faces keep the highest value per cell.
                        if (height > heightGrid[cell]) heightGrid[cell] = height;
                        cell++;
                        sample += slope;
                    }
                }
            }
        }

        /// <summary>
        /// Height query handed to SeatedPalmContact. It reads the grid from the last
        /// UpdateContactGrid. A radius of zero reads one cell, and negative infinity means outside
        /// the grid; the uint cast also catches negative indices. Otherwise it returns the maximum
        /// over every cell touching the square of half-width radius.
        /// </summary>
        private float PalmHeight(Vector3 point, float radius) {
            if (radius == 0f) {
                int u = Mathf.FloorToInt((point.x - gridX) / gridStep), v = Mathf.FloorToInt((point.z
                    - gridZ) / gridStep);
                return (uint)u >= GridSize || (uint)v >= GridSize
                    ? float.NegativeInfinity : heightGrid[v * GridSize + u];
            }
            int minColumn = Mathf.Max(0, Mathf.FloorToInt((point.x - radius - gridX) / gridStep));
            int maxColumn = Mathf.Min(GridSize - 1, Mathf.FloorToInt((point.x + radius - gridX) / gridStep));
            int minRow = Mathf.Max(0, Mathf.FloorToInt((point.z - radius - gridZ) / gridStep));
            int maxRow = Mathf.Min(GridSize - 1, Mathf.FloorToInt((point.z + radius - gridZ) / gridStep));
            float top = float.NegativeInfinity;
            for (int row = minRow; row <= maxRow; row++)
                for (int column = minColumn; column <= maxColumn; column++)
                    top = Mathf.Max(top, heightGrid[row * GridSize + column]);
            return top;
        }

        private float SurfaceHeight(Vector3 point, float radius) {
            return ContactHeight(point, radius, 0f);
        }

        /// <summary>
        /// Returns the highest surface under a disc of the given radius, with edges up to approach
        /// further out counted at a lowered height. It returns negative infinity when the surface
        /// has no faces or nothing is in reach.
        /// </summary>
        private float ContactHeight(Vector3 point, float radius, float approach) {
            return triangles.Length == 0 ? float.NegativeInfinity
                : QueryTree(0, point, radius, radius + approach);
        }

        /// <summary>
        /// Walks the tree, pruning nodes whose XZ bounds widened by reach miss the point. It
        /// returns the maximum height found.
        /// </summary>
        private float QueryTree(int nodeIndex, Vector3 point, float radius, float reach) {
            SurfaceNode node = surfaceNodes[nodeIndex];
            if (point.x < node.bounds.minX - reach || point.x > node.bounds.maxX + reach
                    || point.z < node.bounds.minZ - reach || point.z > node.bounds.maxZ + reach)
                return float.NegativeInfinity;
            if (node.count == 0)
                return Mathf.Max(QueryTree(node.left, point, radius, reach),
                    QueryTree(node.right, point, radius, reach));
            float top = float.NegativeInfinity;
            for (int face = node.start * 3; face < (node.start + node.count) * 3; face += 3) {
                SurfaceBounds bound = triangleBounds[face / 3];
                if (point.x < bound.minX - reach || point.x > bound.maxX + reach
                        || point.z < bound.minZ - reach || point.z > bound.maxZ + reach) continue;
                top = Mathf.Max(top, TriangleHeight(face / 3, point, radius, reach));
            }
            return top;
        }

        /// <summary>
        /// Height of one face at the point: the plane height when the point lies inside the face
        /// seen from above, combined by maximum with the heights from the face's three edges.
        /// </summary>
        private float TriangleHeight(int face, Vector3 point, float radius, float reach) {
            SurfaceBounds bound = triangleBounds[face];
            if (point.x < bound.minX - reach || point.x > bound.maxX + reach
                || point.z < bound.minZ - reach || point.z > bound.maxZ + reach)
                return float.NegativeInfinity;
            int base3 = face * 3;
            Vector3 a = world[triangles[base3]], b = world[triangles[base3 + 1]], c = world[triangles[base3 + 2]];
            Vector3 ab = b - a, ac = c - a, p = point - a;
            float denominator = ab.x * ac.z - ab.z * ac.x;
            if (Mathf.Abs(denominator) < 1e-9f) return float.NegativeInfinity;
            // beta and gamma are the barycentric weights of corners b and c in XZ. The point is
            // inside when both are non-negative and their sum is at most 1.
            float beta = (p.x * ac.z - p.z * ac.x) / denominator;
            float gamma = (ab.x * p.z - ab.z * p.x) / denominator;
            float overhead = beta >= 0f && gamma >= 0f && beta + gamma <= 1f
                ? a.y + beta * ab.y + gamma * ac.y : float.NegativeInfinity;
            float edge = Mathf.Max(Mathf.Max(EdgeHeight(point, a, b, radius, reach),
                EdgeHeight(point, b, c, radius, reach)), EdgeHeight(point, c, a, radius, reach));
            return Mathf.Max(overhead, edge);
        }

        /// <summary>
        /// Edge function for one face edge in grid-cell units. Its value at a cell center is
        /// positive on the inner side. The added .5 * (|x| + |z|) is the most the function changes
        /// across half a cell, so any cell the edge touches passes the test.
        /// </summary>
        private readonly struct RasterEdge {
            private readonly float x;
            private readonly float z;
            private readonly float origin;
            internal RasterEdge(Vector3 a, Vector3 b, float gridX, float gridZ, float step, float sign) {
                x = (a.z - b.z) * sign;
                z = (b.x - a.x) * sign;
                origin = x * ((gridX - a.x) / step + .5f) + z * ((gridZ - a.z) / step + .5f)
                    + .5f * (Mathf.Abs(x) + Mathf.Abs(z));
            }
            /// <summary>
            /// The edge value changes linearly along the row, so its zero crossing, -value / x,
            /// cuts the column span from the left when x is positive and from the right when it is
            /// negative. With x at zero, the row is either wholly kept or emptied.
            /// </summary>
            internal void Clip(int row, ref int left, ref int right) {
                float value = origin + z * row;
                if (x > 0f) {
                    if (value + x * right < 0f) left = right + 1;
                    else if (value + x * left < 0f) left = Mathf.CeilToInt(-value / x);
                } else if (x < 0f) {
                    if (value + x * left < 0f) right = left - 1;
                    else if (value + x * right < 0f) right = Mathf.FloorToInt(-value / x);
                } else if (value < 0f) right = left - 1;
            }
        }

        /// <summary>
        /// Recursively splits faces start to start + count - 1 at the median along whichever of X
        /// or Z has the larger extent, using the bind-pose vertices, until at most 8 faces remain.
        /// The parent's node index is taken before its children's.
        /// </summary>
        private int BuildTree(int start, int count) {
            int node = nodeCount++;
            if (count <= 8) {
                surfaceNodes[node] = new SurfaceNode { start = start, count = count };
                return node;
            }
            Vector3 lo = vertices[triangles[start * 3]], hi = lo;
            for (int index = start * 3; index < (start + count) * 3; index++) {
                lo = Vector3.Min(lo, vertices[triangles[index]]);
                hi = Vector3.Max(hi, vertices[triangles[index]]);
            }
            int axis = hi.x - lo.x > hi.z - lo.z ? 0 : 2;
            int[] order = new int[count];
            for (int index = 0; index < count; index++) order[index] = start + index;
            // Sorting on the sum of the three coordinates gives the same order as sorting on face
            // centroids.
            Array.Sort(order, delegate (int leftFace, int rightFace) {
                return (vertices[triangles[leftFace * 3]][axis] + vertices[triangles[leftFace * 3 + 1]][axis]
                    + vertices[triangles[leftFace * 3 + 2]][axis]).CompareTo(
                    vertices[triangles[rightFace * 3]][axis] + vertices[triangles[rightFace * 3 + 1]][axis]
                    + vertices[triangles[rightFace * 3 + 2]][axis]);
            });
            int[] sorted = new int[count * 3];
            for (int index = 0; index < count; index++)
                for (int vertex = 0; vertex < 3; vertex++)
                    sorted[index * 3 + vertex] = triangles[order[index] * 3 + vertex];
            Array.Copy(sorted, 0, triangles, start * 3, sorted.Length);
            int split = count / 2;
            int left = BuildTree(start, split), right = BuildTree(start + split, count - split);
            surfaceNodes[node] = new SurfaceNode { left = left, right = right };
            return node;
        }

        private static SurfaceBounds Union(SurfaceBounds a, SurfaceBounds b) {
            return new SurfaceBounds {
                minX = Mathf.Min(a.minX, b.minX), maxX = Mathf.Max(a.maxX, b.maxX),
                minZ = Mathf.Min(a.minZ, b.minZ), maxZ = Mathf.Max(a.maxZ, b.maxZ)
            };
        }

        /// <summary>
        /// Goes from the highest node index down, so children are always refit before their
        /// parents.
        /// </summary>
        private void RefitTree() {
            for (int node = nodeCount - 1; node >= 0; node--) {
                SurfaceNode value = surfaceNodes[node];
                if (value.count == 0) value.bounds = Union(surfaceNodes[value.left].bounds,
                        surfaceNodes[value.right].bounds);
                else {
                    value.bounds = triangleBounds[value.start];
                    for (int face = 1; face < value.count; face++) value.bounds = Union(value.bounds,
                            triangleBounds[value.start + face]);
                }
                surfaceNodes[node] = value;
            }
        }

        /// <summary>
        /// XZ distance from the point to the segment ab. Within radius it returns the edge height
        /// at the nearest point. Beyond reach it returns negative infinity. Between them the height
        /// drops by 3 per unit of distance, so with radius 0.025, a point 0.065 away gets the edge
        /// height minus 0.12.
        /// </summary>
        private static float EdgeHeight(Vector3 point, Vector3 a, Vector3 b, float radius, float reach) {
            Vector2 e = new Vector2(b.x - a.x, b.z - a.z);
            Vector2 p = new Vector2(point.x - a.x, point.z - a.z);
            float t = e.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector2.Dot(p, e) / e.sqrMagnitude) : 0f;
            float distance = (p - e * t).sqrMagnitude;
            if (distance <= radius * radius) return Mathf.Lerp(a.y, b.y, t);
            if (distance > reach * reach) return float.NegativeInfinity;
            return Mathf.Lerp(a.y, b.y, t) - 3f * (Mathf.Sqrt(distance) - radius);
        }

        /// <summary>
        /// Two-bone IK: turns the shoulder and elbow so the wrist reaches target, keeping the
        /// current bend plane and the wrist's world rotation.
        /// </summary>
        internal static void MoveWrist(Transform shoulder, Transform elbow, Transform wrist, Vector3 target) {
            Quaternion saved = wrist.rotation;
            Vector3 root = shoulder.position;
            float upper = Vector3.Distance(root, elbow.position);
            float lower = Vector3.Distance(elbow.position, wrist.position);
            Vector3 direction = (target - root).normalized;
            // The distance is clamped just inside what the two bones can span, so a target that is
            // too far or too near gives a fully stretched or fully folded arm pointing at it.
            float reach = Mathf.Clamp(Vector3.Distance(target, root), Mathf.Abs(upper - lower) + .0001f,
                upper + lower - .0001f);
            // Law of cosines: how far along the shoulder-to-target line the elbow sits. For bones
            // of 0.3 and 0.25 and a reach of 0.4, along is 0.234 and across is 0.187.
            float along = (upper * upper - lower * lower + reach * reach) / (2f * reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
            // Keeps the elbow on the side it already bends toward.
            Vector3 pole = Vector3.ProjectOnPlane(elbow.position - root, direction).normalized;
            Vector3 desired = root + direction * along + pole * across;
            shoulder.rotation = Quaternion.FromToRotation(elbow.position - root, desired - root) * shoulder.rotation;
            elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position,
                root + direction * reach - elbow.position) * elbow.rotation;
            wrist.rotation = saved;
        }
    }
}
