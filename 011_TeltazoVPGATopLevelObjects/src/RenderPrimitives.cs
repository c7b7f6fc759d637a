/*
 * Gathers what an offline render needs from the viewport's graphics caches: per-primitive material
 * colors for edge and point meshes, a snapshot of the render camera, and world-space surface
 * triangles. RenderTopologyMaterialSource follows reference objects down to the brep or SubD that
 * owns the topology, and maps each render primitive through the cache's ID mapper to that
 * element's material slot. TopologyViewportMaterials uses it to fill or clear a mesh's
 * per-primitive colors. RenderPrimitiveCamera projects and clips world points into image pixels,
 * and RenderSurfaceTriangle lazily streams visible, non-degenerate triangles with world-space
 * normals.
 */
#nullable disable
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.OpenGL;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Holds the material slots of the node that owns an edge or point topology, and resolves a
	/// screen primitive to its slot's viewport color.
	/// </summary>
	internal sealed class RenderTopologyMaterialSource
	{
		/// <summary>
		/// The cache on the final referenced node, not the one passed in; its mapper numbers
		/// primitives the same way as that node's brep or SubD elements.
		/// </summary>
		private readonly AbsGraphicsCacheMesh topologyCache;
		private readonly AbsGeometricObject topologyNode;
		/// <summary>
		/// Indexed by element MaterialID, so slot 0 is the default material.
		/// </summary>
		private readonly IwMaterialInstance[] materials;
		/// <summary>
		/// Built on first use in ViewportColor and kept for the instance's life.
		/// </summary>
		private uint[] viewportColors;
		private readonly bool inheritViewportDefault;

		private RenderTopologyMaterialSource(
			AbsGraphicsCacheMesh topologyCache,
			AbsGeometricObject topologyNode,
			IwMaterialInstance[] materials)
		{
			this.topologyCache = topologyCache;
			this.topologyNode = topologyNode;
			this.materials = materials;
			// A brep with no faces shows only edges and vertices, so slot 0 is colored too instead
			// of left to the default.
			inheritViewportDefault = topologyNode is VPGABrepObject brep && brep.Brep?.HasFaces == false;
		}

		internal int MaterialCount => materials.Length;

		/// <summary>
		/// With a single slot every primitive would get the same color, so no per-primitive colors
		/// are needed unless slot 0 is colored anyway.
		/// </summary>
		internal bool HasViewportColors => materials.Length > 1 || inheritViewportDefault;

		internal static RenderTopologyMaterialSource ForEdges(AbsGraphicsCacheMesh cache) =>
			Create(cache, true);

		internal static RenderTopologyMaterialSource ForVertices(AbsGraphicsCacheMesh cache) =>
			Create(cache, false);

		/// <summary>
		/// Returns null whenever no per-primitive material can apply: the cache isn't the
		/// collection's own edge or point cache, it draws a silhouette, the owner isn't a brep or
		/// SubD, or that owner has no material instances.
		/// </summary>
		private static RenderTopologyMaterialSource Create(AbsGraphicsCacheMesh cache, bool edges)
		{
			MeshCollection collection = cache?.Owner as MeshCollection;
			if (collection == null ||
			    (edges && collection.ScreenMeshEdgeGCM != cache) ||
				(!edges && collection.ScreenMeshPointGCM != cache) ||
				(edges && cache is ScreenSpaceEdgeGCM { IsSilhouetteCurve: true }))
				return null;

			AbsGeometricObject node = collection.Owner;
			AbsGeometricObject material = node;
			AbsGraphicsCacheMesh topologyCache = cache;
			MeshCollection topologyCollection = collection;
			// References can nest, so each step looks up the same mesh type on the referenced
			// object and switches to its cache until a non-reference is reached.
			while (material is VPGAReferenceObject reference &&
				reference.ObjectBeingReferenced is AbsGeometricObject referenced)
			{
				MeshCollection referencedCollection =
					referenced.GetMeshCollection(topologyCollection.MeshType);
				if (referencedCollection == null)
					return null;

				topologyCache = edges
					? referencedCollection.ScreenMeshEdgeGCM
					: referencedCollection.ScreenMeshPointGCM;
				if (topologyCache == null)
					return null;
				topologyCollection = referencedCollection;
				material = referenced;
			}
			// Breps qualify only through their NURBS brep meshes; a SubD qualifies with any mesh
			// type.
			bool topologyNodeMatches = material is VPGABrepObject
				? topologyCollection.MeshType == MeshTypes.StaticNURBSBrepMesh ||
					topologyCollection.MeshType == MeshTypes.DynamicNURBSBrepMesh
				: material is VPGASubDObject;
			if (!topologyNodeMatches)
				return null;

			IwTArray<IwMaterialInstance> children = material.MaterialInstances?.GetChildren<IwMaterialInstance>();
			if (children == null || children.Size == 0)
			{
				children?.Dispose();
				return null;
			}
			IwMaterialInstance[] materials = new IwMaterialInstance[children.Size];
			for (int index = 0; index < children.Size; index++)
				materials[index] = children[index];
			// The array was copied out first, so the native array can be released here.
			children.Dispose();
			// A reference keeps the target's slots but shows its own default material, so slot 0
			// is taken from the referencing node when it has one.
			if (!ReferenceEquals(node, material))
			{
				using IwTArray<IwMaterialInstance> nodeChildren = node?.MaterialInstances?.GetChildren<IwMaterialInstance>();
				if (nodeChildren?.Size > 0)
					materials[0] = nodeChildren[0];
			}
			return new RenderTopologyMaterialSource(topologyCache, material, materials);
		}

		internal bool TryGetEdgeMaterialId(int primitiveIndex, out int materialId) =>
			TryGetMaterialId(primitiveIndex, true, out materialId);

		internal bool TryGetVertexMaterialId(int primitiveIndex, out int materialId) =>
			TryGetMaterialId(primitiveIndex, false, out materialId);

		/// <summary>
		/// Succeeds only when the element's MaterialID indexes a slot whose base material has a
		/// definition; any missing mapper, element or control mesh gives false with -1.
		/// </summary>
		private bool TryGetMaterialId(int primitiveIndex, bool edge, out int materialId)
		{
			materialId = -1;
			if (primitiveIndex < 0 || topologyCache?.Mapper == null)
				return false;
			// The mapper turns the render primitive index into the ID used to look up the brep or
			// control-mesh element.
			int id = topologyCache.Mapper.GetCorrespondingUniqueID(primitiveIndex);
			if (topologyNode is VPGABrepObject brep)
			{
				if (edge)
				{
					IwEdge item = brep.Brep?.GetEdgeFromID(id);
					if (item == null)
						return false;
					materialId = item.MaterialID;
				}
				else
				{
					IwVertex item = brep.Brep?.GetVertexFromID(id);
					if (item == null)
						return false;
					materialId = item.MaterialID;
				}
			}
			else if (topologyNode is VPGASubDObject subD)
			{
				IwPolyBrep polyBrep = subD.SubDExec?.ControlMesh;
				if (polyBrep == null)
					return false;
				if (edge)
				{
					IwPolyEdge item = polyBrep.IDMappersGetPolyEdge(id);
					if (item == null)
						return false;
					materialId = item.MaterialID;
				}
				else
				{
					IwPolyVertex item = polyBrep.IDMappersGetPolyVertex(id);
					if (item == null)
						return false;
					materialId = item.MaterialID;
				}
			}
			return materialId >= 0 && materialId < materials.Length &&
				materials[materialId]?.BaseMaterial?.MaterialDef != null;
		}

		/// <summary>
		/// Returns a fresh array holding the same instances in slot order, so material IDs stay
		/// valid indices into it.
		/// </summary>
		internal IwTArray<IwMaterialInstance> CreateMaterialInstances()
		{
			IwTArray<IwMaterialInstance> copies = new IwTArray<IwMaterialInstance>();
			foreach (IwMaterialInstance material in materials)
				copies.Add(material);
			return copies;
		}

		/// <summary>
		/// 0 means no override. Slot 0 yields 0 unless the brep has no faces, so primitives on the
		/// default material keep the normal viewport color.
		/// </summary>
		internal uint ViewportColor(int primitiveIndex, bool edge)
		{
			if (!TryGetMaterialId(primitiveIndex, edge, out int materialId) ||
				materialId == 0 && !inheritViewportDefault)
				return 0;
			// Packs into one uint as alpha 0xFF in the top byte, then blue, green and red in the
			// low byte; for example (1, 0.5, 0) gives 0xFF0080FF.
			return (viewportColors ??= Array.ConvertAll(materials, material =>
			{
				IwVector4d color = IwMaterialEvaluator.Resolve(material?.BaseMaterial?.MaterialDef).BaseColor;
				return ColorByte(color.x) | (ColorByte(color.y) << 8) |
					(ColorByte(color.z) << 16) | 0xFF000000u;
			}))[materialId];
		}

		/// <summary>
		/// NaN or infinite channels become 0 and others are clamped to [0,1] before scaling; 0.5
		/// gives round(127.5), which is 128.
		/// </summary>
		internal static uint ColorByte(double value) =>
			(uint)Math.Round((double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0) * 255.0);
	}

	/// <summary>
	/// Writes each topology primitive's material viewport color into the cache's viewport mesh;
	/// 0 (no override) where no material resolves, and no colors at all when none can differ.
	/// </summary>
	internal static class TopologyViewportMaterials
	{
		internal static void Update(AbsGraphicsCacheMesh cache, bool edges = false)
		{
			ShaderIBMesh mesh = cache?.Mesh;
			if (mesh?.VBMesh == null)
				return;
			RenderTopologyMaterialSource source = edges
				? RenderTopologyMaterialSource.ForEdges(cache)
				: RenderTopologyMaterialSource.ForVertices(cache);
			if (source == null || !source.HasViewportColors)
			{
				mesh.SetPrimitiveColorCount(0);
				return;
			}
			// Edge meshes hold two vertices per primitive, point meshes one.
			int count = edges ? mesh.VBMesh.Vertices.Size / 2 : mesh.VBMesh.Vertices.Size;
			// Sized to the vertex buffer so every primitive gets a color, with 0 where its
			// material doesn't resolve.
			mesh.SetPrimitiveColorCount(count);
			for (int index = 0; index < count; index++)
				mesh.SetPrimitiveColor(index, source.ViewportColor(index, edges));
		}
	}

	internal sealed class RenderPrimitiveCamera
	{
		/// <summary>
		/// Back points from the scene toward the eye, so Depth is positive in front of the camera.
		/// </summary>
		internal Vector3 Eye;
		internal Vector3 Right;
		internal Vector3 Up;
		internal Vector3 Back;
		internal bool Perspective;
		internal int Width, Height;
		internal double HalfWidth, TanHalfAngle;
		internal const float Near = 0.00001f;

		/// <summary>
		/// Without a render camera this falls back to an orthographic view along the axes with
		/// HalfWidth 1, sized to the render settings.
		/// </summary>
		internal static RenderPrimitiveCamera Capture(BlenderRenderSettings settings)
		{
			static Vector3 V(IwVector3d v) => new((float)v.x, (float)v.y, (float)v.z);
              Camera c = Global.RenderCamera;
              if (c == null)
                  return new RenderPrimitiveCamera { Right = Vector3.UnitX, Up = Vector3.UnitY, Back = Vector3.UnitZ, Width = settings.Width, Height = settings.Height, HalfWidth = 1 };
              c.GetWidthAndHeight(out double width, out double height);
              return new RenderPrimitiveCamera {
                Eye = V(c.EyePoint), Right = V(c.RightVector), Up = V(c.UpVector), Back = V(c.CameraPlacement.ZAxis),
                Perspective = c.IsPerspectiveProjection, Width = settings.Width, Height = settings.Height, HalfWidth = width,
                TanHalfAngle = Math.Tan(Math.Clamp(c.CameraDefinition.ViewAngleDeg, 1, 179) * Math.PI / 360)};
          }
		internal float Depth(Vector3 p) => Vector3.Dot(Eye - p, Back);
		/// <summary>
		/// Converts a pixel diameter to a world radius at p. For example, orthographic with
		/// HalfWidth 5, Width 1000 and 4 pixels gives 4*5/1000 = 0.02; in perspective the
		/// half-width grows with depth.
		/// </summary>
		internal float Radius(Vector3 p, double diameterPixels) => (float)(diameterPixels *
			(Perspective ? Math.Max(0, Depth(p)) * TanHalfAngle : HalfWidth) / Math.Max(1, Width));
		internal Vector3 Project(Vector3 p)
		{
			Vector3 v = p - Eye;
			float depth = Depth(p);
			// Pixels per world unit: Width spread over the visible width, which in perspective is
			// 2*depth*TanHalfAngle at the point's depth.
			double scale = Width / (2 * (Perspective ? depth * TanHalfAngle : HalfWidth));
			// Screen y grows downward, so the Up component is subtracted; z carries depth for
			// sorting.
			return new((float)(Width * .5 + Vector3.Dot(v, Right) * scale),
				(float)(Height * .5 - Vector3.Dot(v, Up) * scale), depth);
		}
		/// <summary>
		/// Moves an endpoint behind the near plane onto it so Project never divides by a depth near
		/// zero; false means the whole segment is behind it. Orthographic segments pass unchanged.
		/// </summary>
		internal bool Clip(ref Vector3 a, ref Vector3 b)
		{
			if (!Perspective)
				return true;
			float da = Depth(a), db = Depth(b);
			if (da < Near && db < Near)
				return false;
			// The fraction places the point where depth equals Near; with da = -1 and db = 3 it is
			// about (1 + Near)/4, a quarter of the way to b.
			if (da < Near)
				a = Vector3.Lerp(a, b, (Near - da) / (db - da));
			else if (db < Near)
				b = Vector3.Lerp(b, a, (Near - db) / (da - db));
			return true;
		}
	}

	internal readonly record struct RenderSurfaceTriangle(Vector3 A, Vector3 B, Vector3 C, Vector3 Na, Vector3 Nb, Vector3 Nc)
	{
		internal Vector3 Min => Vector3.Min(A, Vector3.Min(B, C));
		internal Vector3 Max => Vector3.Max(A, Vector3.Max(B, C));
		internal Vector3 FaceNormal => Vector3.Normalize(Vector3.Cross(B - A, C - A));
		/// <summary>
		/// Recurses through composites and reads each qualifying shaded face cache when enumerated,
		/// yielding triangles in index order.
		/// </summary>
		internal static IEnumerable<RenderSurfaceTriangle> Capture(IEnumerable<AbsGraphicsCacheMesh> sources)
		{
			foreach (AbsGraphicsCacheMesh source in sources)
			{
				if (source == null || !source.Visible)
					continue;
				if (source is CompositeShadedGraphicsCacheMesh composite)
				{
					foreach (RenderSurfaceTriangle triangle in Capture(composite.ShadedCaches))
						yield return triangle;
					continue;
				}
				if (source is not ShadedGraphicsCacheMesh shaded ||
					source.CacheType is not GraphicsCacheObjType.Faces
					and not GraphicsCacheObjType.Faces
					and not GraphicsCacheObjType.ReferenceFaces)
					continue;
				ShaderIBMesh mesh = shaded.Mesh;
				IwTArray<IwVector3f> vertices = mesh?.VBMesh?.Vertices;
				IwTArray<int> indices = mesh?.Indices;
				if (vertices == null || indices == null)
					continue;
				var normals = mesh.VBMesh.Normals;
				uint[] attributes = shaded.GetAttributes();
				float[] world = mesh.ObjectToWorldTransform;
				Matrix4x4 normalMatrix = Matrix4x4.Identity;
				// Normals use the inverse transpose of the world matrix so they stay perpendicular
				// under non-uniform scale; a missing or singular matrix leaves identity.
				if (world?.Length == 16 && Matrix4x4.Invert(new Matrix4x4(
					world[0], world[1], world[2], world[3], world[4], world[5], world[6], world[7],
					world[8], world[9], world[10], world[11], world[12], world[13], world[14], world[15]),
					out Matrix4x4 inverse))
					normalMatrix = Matrix4x4.Transpose(inverse);
				// Normals are looked up by vertex index; a missing entry or one that collapses
				// after transform falls back to the face normal.
				static Vector3 normal(int index, IwTArray<IwVector3f> normals, Vector3 face, Matrix4x4 matrix)
				{
					if (normals == null || index >= normals.Size)
						return face;
					IwVector3f n = normals[index];
					Vector3 transformed = Vector3.TransformNormal(new Vector3(n.x, n.y, n.z), matrix);
					return transformed.LengthSquared() > 1e-20f ? Vector3.Normalize(transformed) : face;
				}
				for (int i = 0; i + 2 < indices.Size; i += 3)
				{
					// Attributes are per triangle, so i / 3 picks the flags of the current triple.
					if (attributes != null && i / 3 < attributes.Length &&
						PrimitiveFlags.IsHidden(attributes[i / 3]))
						continue;
					int a = indices[i], b = indices[i + 1], c = indices[i + 2];
					if (a < 0 || b < 0 || c < 0 || a >= vertices.Size || b >= vertices.Size || c >= vertices.Size)
						continue;
					Vector3 A = RenderPrimitiveContext.World(vertices[a], world);
					Vector3 B = RenderPrimitiveContext.World(vertices[b], world);
					Vector3 C = RenderPrimitiveContext.World(vertices[c], world);
					Vector3 face = Vector3.Cross(B - A, C - A);
					// Skips triangles with non-finite corners or near-zero area, since their
					// normal can't be normalized.
					if (!RenderPrimitiveContext.Finite(A) || !RenderPrimitiveContext.Finite(B) ||
						!RenderPrimitiveContext.Finite(C) || face.LengthSquared() < 1e-24f)
						continue;
					Vector3 faceNormal = Vector3.Normalize(face);
					yield return new RenderSurfaceTriangle(A, B, C,
						normal(a, normals, faceNormal, normalMatrix),
						normal(b, normals, faceNormal, normalMatrix),
						normal(c, normals, faceNormal, normalMatrix));
				}
			}
		}
	}
}
