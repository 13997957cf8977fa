/*
 * Builds a second skeleton in which each bone under a shoulder joint is replaced by a hidden,
 * unsaved copy, so seated arm poses can be applied without moving the original bones. Each frame,
 * Apply copies the pre-seated pose onto the copies, runs either profile playback or hand
 * clearance, and points the renderer at the copied bone array only while some adjustment is
 * active. Reset and Dispose release that binding, and the constructor destroys the copies if setup
 * throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MikuGlider
{
    internal sealed class SeatedArmRig : IDisposable
    {
        private readonly SkinnedMeshRenderer renderer;
        private readonly Transform[] source; private readonly Transform[] copies;
        private readonly int[] order;
        private readonly SeatedHandClearance contact;
        private readonly GarmentArmClearance standingContact;
        private readonly InventoryWaistPose waistPose;
        internal SeatedArmPlayback Playback { get; }
        internal Transform[] Bones { get; }

        internal SeatedArmRig(SkinnedMeshRenderer renderer, Transform[] source,
            Transform[] garmentBones, Mesh skirt, Mesh coat, Mesh handMesh,
            SkinModelDefinition model, SeatedArmProfile profile,
            InventoryWaistPoseDefinition waist)
        { this.renderer = renderer; this.source = source; copies = new Transform[source.Length]; Bones = (Transform[])source.Clone();
            // The indices are sorted by depth so CopyPose sets parents before children; otherwise
            // a parent written later would move its already-placed child in world space.
            try { order = CreateArmCopies(); CopyPose(source); Playback = SeatedArmPlayback.Bind(profile, copies); waistPose = InventoryWaistPose.Bind(waist, copies);
                if (model.standingArmClearance) standingContact = new GarmentArmClearance(Bones, skirt);
                contact = new SeatedHandClearance(Bones, garmentBones, skirt, coat, model.preserveSeatedHandHeading, handMesh ?? renderer.sharedMesh, renderer.sharedMesh);}
            catch { DestroyCopies(); throw; }}
        private int[] CreateArmCopies()
        { List<int> indices = new List<int>(); for (int i=0;i<source.Length;i++) if (IsArmBone(source[i])) { copies[i]=Bones[i]=new GameObject(source[i].name).transform; copies[i].gameObject.hideFlags=HideFlags.DontSave; indices.Add(i); }
          // A copy hangs under its parent's copy when that parent is also a copy. Otherwise it
          // hangs under the original parent, so the copied chain follows the live torso.
          foreach (int i in indices) { int p=Array.IndexOf(source,source[i].parent); copies[i].SetParent(p>=0&&copies[p]!=null?copies[p]:source[i].parent,false); }
          indices.Sort((a,b)=>Depth(source[a]).CompareTo(Depth(source[b]))); return indices.ToArray(); }
        private static bool IsArmBone(Transform bone)
        { for (; bone!=null; bone=bone.parent) if (bone.name=="joint_Shoulder_L"||bone.name=="joint_Shoulder_R") return true; return false; }
        private void CopyPose(Transform[] input)
        { foreach (int i in order) { if(copies[i]==null||input[i]==null) continue; copies[i].SetPositionAndRotation(input[i].position,input[i].rotation);
              // Local scale is the source world scale divided per axis by the copy parent's world
              // scale. For example, 2 under a parent of 0.5 gives 4.
              Vector3 s=input[i].lossyScale,p=copies[i].parent.lossyScale; copies[i].localScale=new Vector3(s.x/p.x,s.y/p.y,s.z/p.z);}}
        private static int Depth(Transform bone) { int d=0; for(Transform p=bone.parent;p!=null;p=p.parent) d++; return d; }
        internal void BindSleeves(Mesh sourceMesh,SleevePoseRig sleeves) { contact.BindSleeves(Bones,sourceMesh,sleeves); }
        internal void Apply(Transform reference,float weight,float deltaTime,float standingWeight=0)
        { CopyPose(RendererBoneBinding.BeforeSeated(renderer,source)); standingContact?.Apply(reference.localToWorldMatrix,deltaTime,standingWeight); bool pose=Playback?.HasPose==true;
          // A playback pose takes priority: hand contact is reset so stale clearance does not
          // carry into the next non-pose frame.
          if (pose) { contact.ResetContact(); Playback.Apply(); } else contact.Apply(reference,weight,deltaTime);
          bool waist=waistPose?.Apply(reference)==true;
          // The copied bones stay bound while any of weight, playback, standing clearance or waist
          // pose contributes. Otherwise the renderer returns to its original bones.
          if ((weight>0||pose||standingContact?.IsActive==true)||waist) RendererBoneBinding.For(renderer).SetSeated(Bones);
          else RendererBoneBinding.ReleaseSeated(renderer); }
        internal void Reset() { Playback?.Clear(); standingContact?.ResetCorrections(); contact.ResetContact(); RendererBoneBinding.ReleaseSeated(renderer); CopyPose(source); }
        public void Dispose() { RendererBoneBinding.ReleaseSeated(renderer); DestroyCopies(); }
        /// <summary>
        /// Non-arm entries are null and skipped. DestroyImmediate is used outside play mode, where
        /// Destroy is not allowed.
        /// </summary>
        private void DestroyCopies() { foreach (Transform copy in copies) if (copy) { if (Application.isPlaying) UnityEngine.Object.Destroy(copy.gameObject); else UnityEngine.Object.DestroyImmediate(copy.gameObject);} }
    }
}
