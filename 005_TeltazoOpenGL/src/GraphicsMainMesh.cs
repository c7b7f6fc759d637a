/*
 * Provides a lazily created factory that tracks a render flag and a viewport rectangle, forwards
 * viewport resizes to the UI callback, and creates mesh instances either on a reference mesh's
 * vertex-buffer mesh or on a new one. ShaderIBSubset describes a drawable index range of a
 * ShaderIBMesh with its color, effect, visibility and material state. It caches the applied
 * material revision, so colors are re-resolved only when the definition changes. It also keeps a
 * geometry fingerprint with a strictly increasing edit timestamp under a lock. PickingInterface
 * renders selectable meshes with picking effects, reads back a square of pixels around the cursor,
 * and then restores the original effects and pipeline contents.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using System.Linq;
using System.Collections.Concurrent;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
	public sealed class MeshFactory
	{
		/// <summary>
		/// Set to null by ClearMemory, so the next Instance access builds a fresh factory with
		/// reset state.
		/// </summary>
		private static MeshFactory _instance;
		private bool _duringRender;
		/// <summary>
		/// Viewport rectangle as stored by SetViewport; GetViewportSize subtracts these values
		/// without clamping, unlike the width and height sent to the UI callback.
		/// </summary>
		private int _minX = 0;
		private int _minY = 0;
		private int _maxX = 0;
		private int _maxY = 0;

		public static MeshFactory Instance
		{
			get
			{
				// Created on first access and reused until ClearMemory drops it.
				_instance ??= new MeshFactory();
				return _instance;
			}
		}

		public static void ClearMemory()
		{
			_instance = null;
		}

		private MeshFactory()
		{
			Reset();
		}

		/// <summary>
		/// When the reference mesh already belongs to a vertex-buffer mesh, the new instance is
		/// added to that same ShaderVBMesh so it shares its vertices; otherwise a fresh
		/// ShaderVBMesh of the requested type is made and the instance gets no reference.
		/// </summary>
		public ShaderIBMesh CreateMesh(object owner, MeshPrimitiveType meshType, ShaderIBMesh referenceMesh, bool isGizmo)
		{
			if (referenceMesh != null && referenceMesh.VBMesh != null)
				return referenceMesh.VBMesh.AddDrawableInstance(owner, meshType, referenceMesh);

			var vbMesh = new ShaderVBMesh(meshType);
			return vbMesh.AddDrawableInstance(owner, meshType, null);
		}

		public void Reset()
		{
			_duringRender = false;
			_minX = _minY = _maxX = _maxY = 0;
		}

		public bool StartRender()
		{
			_duringRender = true;
			return true;
		}
		/// <summary>
		/// The window handle is ignored; this overload behaves exactly like StartRender().
		/// </summary>
		public bool StartRender(IntPtr hwndToRender)
		{
			return StartRender();
		}

		public void EndRender()
		{
			_duringRender = false;
		}

		public bool IsDuringRender()
		{
			return _duringRender;
		}

		public void SetViewport(int minx, int miny, int maxx, int maxy)
		{
			_minX = minx;
			_minY = miny;
			_maxX = maxx;
			_maxY = maxy;

			// Width and height are clamped at zero, so inverted bounds such as minx 100, maxx 40
			// send width 0 to the UI, while GetViewportSize would still report -60.
			int width = Math.Max(0, maxx - minx);
			int height = Math.Max(0, maxy - miny);

			GlobalCore.UICallback.ResizeViewport(_minX, _minY, width, height);
		}

		public (int width, int height) GetViewportSize()
		{
			return (_maxX - _minX, _maxY - _minY);
		}
	}

	public class ShaderIBSubset
	{
		/// <summary>
		/// Distinguishes "never observed" from a real fingerprint of 0, so the first
		/// ObserveGeometry call always records a timestamp.
		/// </summary>
		private bool _hasGeometryFingerprint;
		private ulong _geometryFingerprint;
		private long _geometryLastEditedUtcTicks;
		private readonly object _geometryStateLock = new object();
		public int LayerIndexForDrawing { get; set; } = -1;
		private IwMaterialInstance _materialInstance;
		/// <summary>
		/// -1 means no revision applied yet; RefreshMaterialAppearance compares this with the
		/// definition's Revision to skip redundant work.
		/// </summary>
		private long _appliedMaterialRevision = -1L;

		public string Name { get; set; }
		public ulong GeometryFingerprint
		{
			get
			{
				lock (_geometryStateLock)
				{
					return _geometryFingerprint;
				}
			}
		}
		public DateTime GeometryLastEditedUtc
		{
			get
			{
				lock (_geometryStateLock)
				{
					// Zero ticks mean no geometry was observed yet, reported as DateTime.MinValue.
					return _geometryLastEditedUtcTicks > 0L
						? new DateTime(_geometryLastEditedUtcTicks, DateTimeKind.Utc)
						: DateTime.MinValue;
				}
			}
		}

		/// <summary>
		/// An unchanged fingerprint leaves the timestamp untouched; only a new value counts as an
		/// edit.
		/// </summary>
		public void ObserveGeometry(ulong fingerprint)
		{
			lock (_geometryStateLock)
			{
				if (_hasGeometryFingerprint && _geometryFingerprint == fingerprint)
					return;

				_hasGeometryFingerprint = true;
				_geometryFingerprint = fingerprint;
				long now = DateTime.UtcNow.Ticks;
				// Keeps the timestamp strictly increasing: if the clock gives the same or an
				// earlier tick count than the stored one, the stored value plus one tick is used,
				// so two changes within one clock tick still get distinct, ordered times.
				_geometryLastEditedUtcTicks = now > _geometryLastEditedUtcTicks
					? now
					: _geometryLastEditedUtcTicks + 1L;
			}
		}
		public ShaderIBMesh IBMesh { get; set; } = null;
		internal BuiltInVulkanEffects? VolumeClipperOpaqueEffect { get; set; }
		public int ObjectID { get; set; }
		public int StartIndex { get; set; }
		public int EndIndex { get; set; }
		public bool Visible { get; set; }
		public float ScreenSizeInPixels { get; set; }
		public float ScaleFactor { get; set; }
		public ColorVector4f Color { get; set; }
		public ColorVector4f ColorBack { get; set; }
		public int TextureID { get; set; }
		internal float MaterialOpacity { get; private set; } = 1.0f;
		/// <summary>
		/// Object opacity (1 when there is no owning mesh) times material opacity, clamped to
		/// [0,1]; for example 0.5 × 0.6 gives 0.3.
		/// </summary>
		internal float EffectiveOpacity =>
			Math.Clamp((IBMesh?.ObjectOpacity ?? 1.0f) * MaterialOpacity, 0.0f, 1.0f);
		/// <summary>
		/// With a nonzero material buffer reference only the object opacity is pushed; otherwise
		/// the combined EffectiveOpacity is used.
		/// </summary>
		internal float PushOpacity =>
			MaterialBufferReference != 0u
				? IBMesh?.ObjectOpacity ?? 1.0f
				: EffectiveOpacity;
		public IwMaterialInstance MaterialInstance
		{
			get => _materialInstance;
			// Assigning a different instance clears the applied revision, material opacity and
			// buffer reference, so the next RefreshMaterialAppearance resolves the new material;
			// assigning the same reference changes nothing.
			set
			{
				if (ReferenceEquals(_materialInstance, value))
					return;

				_materialInstance = value;
				_appliedMaterialRevision = -1L;
				MaterialOpacity = 1.0f;
				MaterialBufferReference = 0u;
			}
		}
		internal uint MaterialBufferReference { get; set; }
		public bool OverrideColor { get; set; }
		public BuiltInVulkanEffects Effect { get; set; }
		/// <summary>
		/// Covers the mesh's whole index list and picks a default effect from its primitive type;
		/// for any other type Effect keeps its default value.
		/// </summary>
		public ShaderIBSubset(ShaderIBMesh di)
		{
			LayerIndexForDrawing = 0;
			IBMesh = di;
			StartIndex = 0;
			EndIndex = di.Indices.Size;
			Visible = true;
			ScreenSizeInPixels = -1.0f;
			ScaleFactor = 1.0f;
			TextureID = 0;
			OverrideColor = false;

			if (di.MeshType == MeshPrimitiveType.MeshTriangle)
				Effect = BuiltInVulkanEffects.OrenNayer;
			else if (di.MeshType == MeshPrimitiveType.MeshEdge)
				Effect = BuiltInVulkanEffects.CylindricalLine;
			else if (di.MeshType == MeshPrimitiveType.MeshVertex)
				Effect = BuiltInVulkanEffects.FlatPoint;
		}
		/// <summary>
		/// Unlike the first constructor, this leaves LayerIndexForDrawing at its initializer value
		/// of -1.
		/// </summary>
		public ShaderIBSubset(ShaderIBMesh di, BuiltInVulkanEffects effect)
		{
			IBMesh = di;
			StartIndex = 0;
			EndIndex = di.Indices.Size;
			Visible = true;
			ScreenSizeInPixels = -1.0f;
			ScaleFactor = 1.0f;
			TextureID = 0;
			OverrideColor = false;
			Effect = effect;
		}
		/// <summary>
		/// Copies range, appearance and effect onto another mesh; ObjectID is not copied,
		/// LayerIndexForDrawing stays -1, and going through the MaterialInstance setter leaves the
		/// material state unapplied.
		/// </summary>
		public ShaderIBSubset(ShaderIBMesh di, ShaderIBSubset orig)
		{
			Name = orig.Name;
			IBMesh = di;
			StartIndex = orig.StartIndex;
			EndIndex = orig.EndIndex;
			Visible = orig.Visible;
			ScreenSizeInPixels = orig.ScreenSizeInPixels;
			ScaleFactor = orig.ScaleFactor;
			Color = orig.Color;
			ColorBack = orig.ColorBack;
			TextureID = orig.TextureID;
			MaterialInstance = orig.MaterialInstance;
			OverrideColor = orig.OverrideColor;
			Effect = orig.Effect;
		}
		public override string ToString()
		{
			return $"ShaderIBSubset(Start: {StartIndex}, EndIndex: {EndIndex}, Visible: {Visible}, Selectable: {IBMesh.IsSelectable} Effect: {Effect})";
		}
		public void SetEffect(BuiltInVulkanEffects effect)
		{
			Effect = effect;
		}
		/// <summary>
		/// Does nothing when any link from MaterialInstance down to its definition is null.
		/// </summary>
		public void RefreshMaterialAppearance(bool force = false)
		{
			IwMaterialDefinition definition = MaterialInstance?.BaseMaterial?.MaterialDef;
			if (definition is null) return;
			RefreshMaterialAppearance(definition, force);
		}

		internal void RefreshMaterialAppearance(
			IwMaterialDefinition definition,
			bool force = false)
		{
			// Skipped when this definition revision was already applied, unless force is set.
			if (!force && _appliedMaterialRevision == definition.Revision)
				return;

			IwResolvedMaterialValues values = definition.ResolveValues();
			MaterialOpacity = VulkanMaterialsBuffer.ResolveMaterialOpacity(definition);
			// Only RGB are replaced from the resolved base and back-face colors; the existing
			// alpha of Color and ColorBack is kept.
			ColorVector4f frontColor = Color;
			frontColor.R = (float)values.BaseColor.x;
			frontColor.G = (float)values.BaseColor.y;
			frontColor.B = (float)values.BaseColor.z;
			Color = frontColor;
			ColorVector4f backColor = ColorBack;
			backColor.R = (float)values.BackFaceColor.x;
			backColor.G = (float)values.BackFaceColor.y;
			backColor.B = (float)values.BackFaceColor.z;
			ColorBack = backColor;
			_appliedMaterialRevision = definition.Revision;
		}
	}

	public class PickingInterface
	{
		/// <summary>
		/// Clears and refills IdToShaderSubsetMap with the selectable subsets, so callers can map
		/// returned IDs back. Returns every sampled pixel when at least one has a nonzero object
		/// ID. Returns null when the backend is missing or lost, the frame cannot begin, the
		/// readback is empty or nothing was hit.
		/// </summary>
		public static PickingPixelData[] PerformPickingArea(int mouseX, int mouseY, int pickRadius, Dictionary<uint, ShaderIBSubset> IdToShaderSubsetMap)
		{
			VulkanBackend? vulkan = Graphics.Vulkan;
			if (vulkan is null || vulkan.IsDeviceLost) return null;

			vulkan.UiToFramebuffer(mouseX, mouseY, out int pixelX, out int pixelY);
			// For example, a radius that maps to 2.4 framebuffer pixels rounds up to 3, giving a
			// 7-by-7 sample area; a negative radius counts as 0, giving a single pixel.
			int pixelRadius = (int)MathF.Ceiling(vulkan.UiSizeToFramebuffer(Math.Max(0, pickRadius)));
			int sampleSize = pixelRadius * 2 + 1;

			if (!vulkan.TryBeginPickingFrame(
				out CommandBuffer commandBuffer,
				out VulkanBackend.GpuWorkLease frameToken) || frameToken is null)
				return null;

			// Set just before EndPickingFrame, so the finally block aborts the frame only when
			// rendering failed before it was ended.
			bool endedBeforeReadback = false;
			try
			{
				RenderObjectsForPicking(commandBuffer, IdToShaderSubsetMap);
				endedBeforeReadback = true;
				vulkan.EndPickingFrame(commandBuffer, frameToken);

				if (vulkan.IsDeviceLost) return null;

				// Read back all pixels in the area once
				PickingPixelData[] allPixels = vulkan.ReadPickingDataAreaRaw(pixelX, pixelY, sampleSize);
				if (allPixels.Length == 0) return null;

				// Find the pixel closest to the mouse center with non-zero object ID
				// Track distance from mouse position, preferring closest to center
				double minDistance = double.MaxValue;
				PickingPixelData? closestPixel = null;

				// Zero marks background; among hits the smallest Euclidean distance wins, with
				// ties keeping the first. The closest pixel only decides whether anything was hit
				// and feeds the diagnostic line.
				foreach (PickingPixelData p in allPixels)
				{
					if (p.ObjectId == 0) continue;

					// Calculate distance from mouse position in pixel coordinates
					double dx = p.X - pixelX;
					double dy = p.Y - pixelY;
					double distance = Math.Sqrt(dx * dx + dy * dy);

					if (distance < minDistance)
					{
						minDistance = distance;
						closestPixel = p;
					}
				}

				if (VulkanOverlayDiagnostics.Enabled)
				{
					int objectHits = allPixels.Count(p => p.ObjectId != 0u);
					VulkanOverlayDiagnostics.Status(
						"PICKING_READBACK",
						(objectHits > 0).ToString(),
						$"ui={mouseX},{mouseY} pixel={pixelX},{pixelY} area={sampleSize} samples={allPixels.Length} hits={objectHits} closestObject={(closestPixel.HasValue ? closestPixel.Value.ObjectId : 0u)}");
				}

				return closestPixel.HasValue ? allPixels : null;
			}
			catch (Exception) when (vulkan.IsDeviceLost)
			{
				return null;
			}
			finally
			{
				try
				{
					if (!endedBeforeReadback)
						vulkan.AbortPickingFrame(commandBuffer, frameToken);
				}
				finally
				{
					// The lease is released on every path, even if aborting throws.
					vulkan.ReleasePickingFrame(frameToken);
				}
			}
		}
		/// <summary>
		/// Temporarily fills the pipelines with only the selectable meshes, each subset switched to
		/// its picking effect, and renders them as the "picking" pass. The finally block clears the
		/// pipelines, restores every recorded effect and re-adds all scene drawables, so the normal
		/// scene is rebuilt even if rendering throws.
		/// </summary>
		private static void RenderObjectsForPicking(CommandBuffer commandBuffer, Dictionary<uint, ShaderIBSubset> IDToSubsetMap)
		{
			IDToSubsetMap.Clear();
			VulkanBackend? vulkan = Graphics.Vulkan;
			IwTArray<ShaderIBMesh> scene = VulkanPipelineMaster.GetSceneDrawables();

			VulkanPipelineMaster.ClearAllMeshesOnAllLayers();
			var transactionalEffects = new List<(ShaderIBSubset Subset, BuiltInVulkanEffects Effect)>();

			try
			{
				for (int i = 0; i < scene.Size; i++)
				{
					ShaderIBMesh mesh = scene[i];
					if (!mesh.IsSelectable)
						continue;

					bool suppressVolumeClipperPickingOverlay = false;

					foreach (var subset in mesh.Subsets)
					{
						// Dictionary.Add throws on a duplicate ObjectID. The original effect is
						// recorded before being replaced so finally can restore it.
						IDToSubsetMap.Add((uint)subset.ObjectID, subset);
						transactionalEffects.Add((subset, subset.Effect));

						// All shaded triangle effects map to one picking triangle effect; line and
						// point effects map to their picking counterparts.
						if (subset.Effect is BuiltInVulkanEffects.OrenNayer or
							BuiltInVulkanEffects.OrenNayerTransparent or
							BuiltInVulkanEffects.OrenNayerMaterials or
							BuiltInVulkanEffects.OrenNayerMaterialsTransparent or
							BuiltInVulkanEffects.Phong or
							BuiltInVulkanEffects.Normal or
							BuiltInVulkanEffects.Cavity or
							BuiltInVulkanEffects.HDRI or
							BuiltInVulkanEffects.Zebra or
							BuiltInVulkanEffects.ColoredVertices)
							subset.Effect = BuiltInVulkanEffects.PickingTriangle;
						else if (subset.Effect == BuiltInVulkanEffects.RoundedLine)
							subset.Effect = BuiltInVulkanEffects.PickingRoundedLine;
						else if (subset.Effect == BuiltInVulkanEffects.FlatPoint)
							subset.Effect = BuiltInVulkanEffects.PickingFlatPoint;
						else if (subset.Effect == BuiltInVulkanEffects.CylindricalLine)
							subset.Effect = BuiltInVulkanEffects.PickingCylindricalLine;
						else if (subset.Effect == BuiltInVulkanEffects.Text ||
							subset.Effect == BuiltInVulkanEffects.RoundedLineOnMesh ||
							subset.Effect == BuiltInVulkanEffects.Gizmo ||
							subset.Effect == BuiltInVulkanEffects.SectionCap)
							suppressVolumeClipperPickingOverlay = true;
					}

					// A mesh with any text, on-mesh line, gizmo or section-cap subset is left out
					// of the picking render, though its subsets are already in the map and some
					// effects may have been swapped.
					if (!suppressVolumeClipperPickingOverlay)
						VulkanPipelineMaster.AddDrawableToPipelines(mesh);
				}
				VulkanPipelineMaster.OnRender(commandBuffer, "picking");
			}
			finally
			{
				VulkanPipelineMaster.ClearAllMeshesOnAllLayers();
				foreach ((ShaderIBSubset subset, BuiltInVulkanEffects effect)
					in transactionalEffects)
					subset.Effect = effect;
				// Re-adds every scene drawable, including the non-selectable ones skipped above.
				for (int i = 0; i < scene.Size; i++)
					VulkanPipelineMaster.AddDrawableToPipelines(scene[i]);
			}
		}
	}
}
