/*
 * Selects opaque surface meshes and subsets and estimates the world-space diagonal of their
 * combined bounds. A mesh qualifies when it is a depth-tested, non-gizmo, non-overlay triangle
 * mesh with vertex data. A subset qualifies when it is visible and nonempty, and either sits on
 * layer 0 or is an opaque layer 1 subset of a mesh with volume clippers. SceneDiagonal transforms
 * the eight corners of each qualifying mesh's local bounds and falls back to 1 when no finite
 * positive size results.
 */
using Microsoft.Win32;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;
using Silk.NET.Vulkan.Extensions.KHR;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Windows;
using static System.Collections.Specialized.BitVector32;
using Teltazo.SolidsSharp.Core;
using System.Runtime.Intrinsics.Arm;

namespace Teltazo.OpenGL
{
	internal static class RasterSsaoGeometry
	{
		internal static bool IsSurface(ShaderIBMesh mesh)
		{
			return mesh.MeshType == MeshPrimitiveType.MeshTriangle
				&& mesh.VBMesh is not null
				&& !mesh.NoZBuffer
				&& !mesh.DrawAsGizmo
				&& !mesh.DrawOverReferenceGeom;
		}

		internal static bool IsSubset(ShaderIBSubset subset)
		{
			return subset.Visible && subset.EndIndex > subset.StartIndex
				&& (subset.LayerIndexForDrawing == 0
					|| IsMaskedOpaqueSurface(subset));
		}

		private static bool IsMaskedOpaqueSurface(ShaderIBSubset subset)
		{
			// Layer 1 counts only at effective opacity of at least 0.999 and when the material, if
			// any, resolves to the opaque alpha mode; a subset without a material definition
			// passes that last test.
			return subset.LayerIndexForDrawing == 1
				&& subset.IBMesh is not null
				&& subset.IBMesh.VolumeClippers.Length > 0
				&& subset.EffectiveOpacity >= 0.999f
				&& (subset.MaterialInstance?.BaseMaterial?.MaterialDef is not { } definition
					|| VulkanMaterialsBuffer.ResolveEffectiveAlphaMode(definition)
						== IwGltfAlphaMode.Opaque);
		}

		internal static float SceneDiagonal(
			IEnumerable<ShaderIBMesh> meshes)
		{
			var minimum = new System.Numerics.Vector3(float.PositiveInfinity);
			var maximum = new System.Numerics.Vector3(
				float.NegativeInfinity);
			foreach (ShaderIBMesh mesh in meshes)
			{
				if (!IsSurface(mesh) ||
					!mesh.Subsets.Any(IsSubset) ||
					!mesh.VBMesh.TryGetLocalBounds(
						out System.Numerics.Vector3 lower,
						out System.Numerics.Vector3 upper))
					continue;

				// Index -1 uses the mesh's own object-to-world transform, and each later index
				// multiplies it by one instance matrix, so a mesh with 2 instances contributes 3
				// transformed boxes.
				for (int i = -1; i < mesh.InstanceMatrices.Size; i++)
				{
					float[] objectToWorld = mesh.ObjectToWorldTransform;
					if (i >= 0)
					{
						var matrix = new float[16];
						GLSLShader.Matrix4x4Mult(
							objectToWorld,
							mesh.InstanceMatrices[i],
							matrix);
						objectToWorld = matrix;
					}
					// Bits 0, 1 and 2 of corner choose lower or upper for x, y and z; corner 5
					// (binary 101) is (upper.X, lower.Y, upper.Z).
					for (int corner = 0; corner < 8; corner++)
					{
						float x = (corner & 1) == 0 ? lower.X : upper.X;
						float y = (corner & 2) == 0 ? lower.Y : upper.Y;
						float z = (corner & 4) == 0 ? lower.Z : upper.Z;
						// Column-major affine transform with translation in elements 12 to 14; the
						// projective row is not applied.
						var world = new System.Numerics.Vector3(
							objectToWorld[0] * x + objectToWorld[4] * y +
								objectToWorld[8] * z + objectToWorld[12],
							objectToWorld[1] * x + objectToWorld[5] * y +
								objectToWorld[9] * z + objectToWorld[13],
							objectToWorld[2] * x + objectToWorld[6] * y +
								objectToWorld[10] * z + objectToWorld[14]);
						if (float.IsFinite(world.X) &&
							float.IsFinite(world.Y) &&
							float.IsFinite(world.Z))
						{
							minimum = System.Numerics.Vector3.Min(minimum,
								world);
							maximum = System.Numerics.Vector3.Max(maximum,
								world);
						}
					}
				}
			}

			// With no qualifying mesh, minimum stays +infinity and maximum -infinity, so the
			// length is infinite and 1 is returned; a single-point extent gives 0 and also falls
			// back to 1.
			float diagonal = (maximum - minimum).Length();
			return float.IsFinite(diagonal) && diagonal > 0f
				? diagonal
				: 1f;
		}
	}
}
