/*
 * Bends the right arm toward a fitted target pose when the hand is already near it. Bind finds
 * four bones by name and builds a pose only when all of them are present. The constructor turns
 * the definition's degree vectors into quaternions once. Apply measures how far the wrist and
 * middle fingertip are from target points in a reference transform's space, turns that distance
 * into a weight, and composes partial turns onto the bones' current local rotations. Each call
 * compounds onto whatever rotation is already set, so each call needs a freshly animated pose.
 */
using Animancer;
using System;
using UnityEngine;

namespace MikuGlider
{
    internal sealed class InventoryWaistPose
    {
        private readonly InventoryWaistPoseDefinition fit;
        private readonly Transform shoulder;
        private readonly Transform elbow;
        private readonly Transform wrist;
        private readonly Transform middleTip;
        private readonly Quaternion shoulderTurn;
        private readonly Quaternion elbowTurn;
        private readonly Quaternion wristTurn;

        private InventoryWaistPose(InventoryWaistPoseDefinition fit, Transform shoulder,
            Transform elbow, Transform wrist, Transform middleTip)
        {
            this.fit = fit;
            this.shoulder = shoulder;
            this.elbow = elbow;
            this.wrist = wrist;
            this.middleTip = middleTip;
            shoulderTurn = Rotation(fit.shoulderDegrees);
            elbowTurn = Rotation(fit.elbowDegrees);
            wristTurn = Rotation(fit.wristDegrees);
        }

        internal static InventoryWaistPose Bind(InventoryWaistPoseDefinition fit, Transform[] copies)
        {
            // A missing definition and a missing bone both produce null, so callers cannot tell
            // the two apart.
            if (fit == null) return null;
            Transform shoulder = Find("joint_Shoulder_R");
            Transform elbow = Find("joint_Elbow_R");
            Transform wrist = Find("joint_Wrist_R");
            Transform middleTip = Find("joint_Middle04_R");
            return shoulder != null && elbow != null && wrist != null && middleTip != null
                ? new InventoryWaistPose(fit, shoulder, elbow, wrist, middleTip) : null;

            Transform Find(string name)
            {
                // Returns the first transform with that exact name and skips null entries.
                return Array.Find(copies, bone => bone != null && bone.name == name);
            }
        }

        private static Quaternion Rotation(Vector3 degrees)
        {
            // The vector's direction is the axis and its length is the angle in degrees, so (0, 0,
            // 90) means 90 degrees about z. A zero vector has no axis and maps to identity.
            return degrees == Vector3.zero
                ? Quaternion.identity : Quaternion.AngleAxis(degrees.magnitude, degrees.normalized);
        }

        internal bool Apply(Transform reference)
        {
            // Uses the worse of the two point distances, both measured in the reference's local
            // space.
            float pointError = Mathf.Max(
                Vector3.Distance(reference.InverseTransformPoint(wrist.position), fit.wristPosition),
                Vector3.Distance(reference.InverseTransformPoint(middleTip.position), fit.middleTipPosition));
            // Full weight applies at an error of 0.025 or less and none at 0.085 or more. An error
            // of 0.055 gives InverseLerp 0.5, SmoothStep 0.5, so the weight is 0.5.
            float poseWeight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.025f, 0.085f, pointError));
            // When the weight is zero, the bones are left untouched and the call returns false.
            if (poseWeight <= 0f) return false;
            // Right-multiplying applies the turn in the bone's own local frame after its animated
            // rotation. The error is measured before any bone moves.
            shoulder.localRotation *= Quaternion.SlerpUnclamped(Quaternion.identity, shoulderTurn, poseWeight);
            elbow.localRotation *= Quaternion.SlerpUnclamped(Quaternion.identity, elbowTurn, poseWeight);
            wrist.localRotation *= Quaternion.SlerpUnclamped(Quaternion.identity, wristTurn, poseWeight);
            return true;
        }
    }
}
