/*
 * Rejects imported meshes that cannot be used in place of the Glider character's meshes and throws
 * InvalidDataException naming the mesh on the first problem found. Every check requires a readable
 * mesh with submeshes, normals and UV0 for every vertex, and finite positions, normals, UVs and
 * bounds. Skinned meshes must also match a reference renderer's bind poses within a small
 * tolerance and carry valid weights that sum to one for each vertex. Plain meshes are checked only
 * for vertices and, if requested, an exact submesh count.
 */
using System;
using UnityEngine;

namespace MikuGlider;

internal static class SkinMeshValidator {
	internal static Mesh RequireMesh(SkinAssets assets, string name, int submeshes = -1) {
		Mesh mesh = assets.GetMesh(name);
		// A submesh count of zero or less, the default of -1, skips the layout check.
		if (mesh.vertexCount == 0 || (submeshes > 0 && mesh.subMeshCount != submeshes)) {
			throw new System.IO.InvalidDataException("Invalid mesh or material layout: " + name);
		}
		ValidateGeometry(mesh);
		return mesh;
	}

	internal static void ValidateSkinned(Mesh mesh, SkinnedMeshRenderer reference, int materialCount = -1) {
		ValidateGeometry(mesh);
		Matrix4x4[] baseline = reference.sharedMesh.bindposes;
		Matrix4x4[] actual = mesh.bindposes;
		// When no material count is given, the mesh must have one submesh per material on the
		// reference renderer.
		int expectedMaterials = materialCount < 0 ? reference.sharedMaterials.Length : materialCount;
		if (mesh.vertexCount == 0 || mesh.subMeshCount != expectedMaterials || actual.Length != baseline.Length) {
			throw new System.IO.InvalidDataException("Mesh skeleton or material layout does not match Glider: " + mesh.name);
		}
		for (int bone = 0; bone < actual.Length; bone++) {
			// The 16 indices walk every element of the 4x4 bind pose matrix; a value differing
			// from the reference by more than 0.001 fails.
			for (int component = 0; component < 16; component++) {
				float value = actual[bone][component];
				if (!IsFinite(value) || Math.Abs(value - baseline[bone][component]) > 0.001f) {
					throw new System.IO.InvalidDataException("Bind pose differs from Glider at index " + bone + ": " + mesh.name);
				}
			}
		}
		BoneWeight[] weights = mesh.boneWeights;
		if (weights.Length != mesh.vertexCount) throw new System.IO.InvalidDataException("Expected four-weight skinning data for " + mesh.name);
		foreach (BoneWeight weight in weights) {
			ValidateInfluence(weight.boneIndex0, weight.weight0, actual.Length, mesh.name);
			ValidateInfluence(weight.boneIndex1, weight.weight1, actual.Length, mesh.name);
			ValidateInfluence(weight.boneIndex2, weight.weight2, actual.Length, mesh.name);
			ValidateInfluence(weight.boneIndex3, weight.weight3, actual.Length, mesh.name);
			// The sum may be off by up to 0.01: weights 0.6 and 0.395 (0.995) pass, while 0.6 and
			// 0.38 (0.98) fail.
			if (Math.Abs(weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3 - 1) > 0.01f) {
				throw new System.IO.InvalidDataException("Vertex weights must sum to 1 in " + mesh.name);
			}
		}
	}

	internal static void ValidateVector(Vector3 value) {
		if (!IsFinite(value.x) || !IsFinite(value.y) || !IsFinite(value.z)) {
			throw new System.IO.InvalidDataException("Non-finite mesh coordinate or hold transform.");
		}
	}

	private static void ValidateGeometry(Mesh mesh) {
		// Readability is checked first because the remaining checks read the vertex, normal and UV
		// arrays.
		if (!mesh.isReadable) throw new System.IO.InvalidDataException("Enable Read/Write for mesh " + mesh.name);
		if (mesh.subMeshCount == 0 || mesh.normals.Length != mesh.vertexCount || mesh.uv.Length != mesh.vertexCount) {
			throw new System.IO.InvalidDataException("Mesh needs submeshes, normals and UV0: " + mesh.name);
		}
		foreach (Vector3 vertex in mesh.vertices) ValidateVector(vertex);
		foreach (Vector3 normal in mesh.normals) ValidateVector(normal);
		// UVs are lifted into a Vector3 with z set to 0 so they can reuse the finite-value check.
		foreach (Vector2 uv in mesh.uv) ValidateVector(new Vector3(uv.x, uv.y, 0));
		ValidateVector(mesh.bounds.center);
		ValidateVector(mesh.bounds.size);
	}

	private static void ValidateInfluence(int index, float weight, int count, string name) {
		// The bone index is checked only for a positive weight, so an unused slot with weight 0
		// may have any index.
		if (!IsFinite(weight) || weight < 0 || weight > 1 || (weight > 0 && (index < 0 || index >= count))) {
			throw new System.IO.InvalidDataException("Invalid bone weight in " + name);
		}
	}

	private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
