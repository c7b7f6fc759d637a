using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;
using SkiaSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using static Teltazo.OpenGL.DrawablePrimitives;
using Avalonia;
using Avalonia.Input;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL
{
	/// <summary>
	/// Static facade over the single VulkanBackend instance. Most members forward to Vulkan with a
	/// null-conditional call, so before InitializeVulkan, or after a failed one, they do nothing
	/// and return defaults.
	/// </summary>
	public static class Graphics
	{
		/// <summary>
		/// Vulkan-First default: Vulkan for both Normal and Ray Tracing rendering.
		/// OpenGL is no longer the default engine.
		/// </summary>
		public static RenderEngine ActiveRenderEngine { get; set; } = RenderEngine.Vulkan;

		public static IwColor HoverColor;
		public static IwColor ObjectHilightColor;
		public static IwColor SubObjectHilightColor;
		public static IwColor HoverHilightColor;
		public static IwColor SectionColor;
		private static int _worldUpAxis = 2; // default Z-up (matches Domain.UpAxis)
		/// <summary>
		/// Current world up axis index (0..5). Slice V.6 sentinel default.
		/// </summary>
		public static int WorldUpAxis => _worldUpAxis;
		/// <summary>
		/// Sets the world up axis. Called from Domain constructor and ApplyCameraSettings.
		/// </summary>
		public static void SetWorldUpAxis(int axis)
		{
			// Only indices 0 to 5 are accepted, and anything else falls back to 2. The backend
			// copy is pushed straight away when a backend exists; otherwise InitializeVulkan
			// copies it across once the backend is created.
			_worldUpAxis = (axis >= 0 && axis <= 5) ? axis : 2;
			if (Graphics.Vulkan != null) Graphics.Vulkan.RtWorldUpAxis = _worldUpAxis;
		}

		#region S1.E — Active section context for viewport clip + stencil caps
		/// <summary>S8 — true when a section is being displayed (drives clip plane and stencil-cap rendering).</summary>
		public static bool HasActiveSection { get; private set; }

		/// <summary>S8 — the IwSectionDescription that generated the active SectionMesh.</summary>
		public static IwSectionDescription ActiveSectionDescription { get; private set; }

		/// <summary>S8 — the Axis2Placement3d that defines the cut plane.</summary>
		public static IwAxis2Placement ActiveSectionPlacement { get; private set; }

		/// <summary>S8 — store the active section context before rendering. Call from CEBuilder when S1.C produces a SectionMesh.</summary>
		public static void SetActiveSection(IwSectionDescription description, IwAxis2Placement placement)
		{
			// No reference is kept to the section mesh itself, only to what produced it. Callers
			// must call ClearActiveSection to stop the clip plane and stencil caps.
			HasActiveSection           = true;
			ActiveSectionDescription   = description;
			ActiveSectionPlacement     = placement;
		}

		/// <summary>S8 — clear the active section after the view is closed or a new one hasn't been set yet.</summary>
		public static void ClearActiveSection()
		{
			HasActiveSection           = false;
			ActiveSectionDescription   = default;
			ActiveSectionPlacement     = default;
		}
		#endregion
		/// <summary>
		/// Raised by ResetViewportEffectsInteraction after the backend has reset, and raised even
		/// when no backend exists, so subscribers can still reset their own state.
		/// </summary>
		public static event Action<string>? ViewportEffectsInteractionResetRequested;
		public static void SetViewportEffectsContext(object viewportKey, ViewportEffectsOptions options, bool isInteracting, Action? requestRepaint, string? interactionCause = null)
		{
			Vulkan?.SetViewportEffectsContext(viewportKey, options, isInteracting, requestRepaint, interactionCause);
		}
		public static void ReleaseViewportEffectsContext(object viewportKey)
		{
			Vulkan?.ReleaseViewportEffectsContext(viewportKey);
		}
		public static string GetViewportEffectsStatus(object viewportKey)
		{
			// Callers always get a displayable string, never null, even before initialization.
			return Vulkan?.GetViewportEffectsStatus(viewportKey) ?? "Vulkan is not initialized.";
		}

		public static void NotifyViewportEffectsActivity()
		{
			Vulkan?.NotifyViewportEffectsActivity();
		}

		/// <summary>
		/// Returns null when no backend exists. A using statement on the result still compiles and
		/// does nothing in that case.
		/// </summary>
		public static IDisposable? BeginViewportAnimationMovement()
		{
			return Vulkan?.BeginViewportAnimationMovement();
		}

		public static void NotifyViewportAnimationMovement()
		{
			Vulkan?.NotifyViewportAnimationMovement();
		}

		public static bool ViewportAnimationMoving => Vulkan?.ViewportAnimationMoving ?? false;

		public static void ResetViewportEffectsInteraction(string source)
		{
			Vulkan?.ResetViewportEffectsInteraction(source);
			// The event fires after the backend call, so handlers see the backend already reset.
			ViewportEffectsInteractionResetRequested?.Invoke(source);
		}

		public static void SuspendViewportEffectsContext(object viewportKey)
		{
			Vulkan?.SuspendViewportEffectsContext(viewportKey);
		}

		// Vulkan backend instance for the Silk.NET.Vulkan rendering prototype.
		public static VulkanBackend? Vulkan { get; set; }

		// Vulkan expects a shader program handle from the backend.
		public static uint VulkanShaderProgram = 0;

		// Zebra visualization parameters
		private static int _zebraLineCount = 10;
		private static int _zebraOrientation = 0;
		public static int ZebraLineCount { get => _zebraLineCount; set => _zebraLineCount = value; }
		public static int ZebraOrientation { get => _zebraOrientation; set => _zebraOrientation = value; }

		// Window background gradient
		private static IwVector3f _windowBackgroundBottom = new IwVector3f(0.7f, 0.7f, 0.7f);
		private static IwVector3f _windowBackgroundTop = new IwVector3f(1.0f, 1.0f, 1.0f);

		// Vulkan interleaved VB/IB per mesh (index-aligned with Vulkan.RtObjMeshes).
		private static BufferInfo?[]? _vkRtObjVertexBuffers = null;
		private static BufferInfo?[]? _vkRtObjIndexBuffers = null;
		private static int[]? _vkRtObjIndexCounts = null;
		private static bool _vulkanMeshSceneCreated = false;

		public static void InitializeVulkan(nint hwnd, int width, int height)
		{
			InitializeVulkan(new Win32VulkanSurfaceProvider(hwnd, width, height));
		}

		/// <summary>
		/// Creates the backend only once. Later calls, for example with a new surface, are ignored
		/// while a backend exists.
		/// </summary>
		public static void InitializeVulkan(IVulkanSurfaceProvider surfaceProvider)
		{
			ArgumentNullException.ThrowIfNull(surfaceProvider);

			if (Vulkan == null)
			{
				Vulkan = new VulkanBackend();
				if (Vulkan == null)
					throw new InvalidOperationException("Failed to create Vulkan backend.");

				bool gpuAssisted = VulkanBackend.ShouldEnableGpuAssistedValidation(
					Environment.GetEnvironmentVariable("VPGA_VULKAN_GPU_ASSISTED_VALIDATION"));

				// If Initialize throws, the half-built backend is disposed and Vulkan is set back
				// to null before the exception is rethrown. The finally block clears the field
				// even when Dispose throws, so the next call can try again.
				try
				{
					Vulkan.Initialize(surfaceProvider, VulkanRuntime.RequiresValidation, gpuAssisted);
				}
				catch
				{
					try
					{
						Vulkan.Dispose();
					}
					finally
					{
						Vulkan = null;
					}
					throw;
				}

				// Sync the V.6 sentinel default with the backend so RtDraw shader uses the right
				// world-up at first frame.
				Vulkan.RtWorldUpAxis = _worldUpAxis;
				// Defaults are applied only after Initialize succeeds: no wireframe, point sprites
				// on, ray tracing off.
				Vulkan.SetWireframeEnabled(false);
				// Slice P5: point sprites on by default for primary render mode under Vulkan.
				Vulkan.SetPointSpriteMode(true);
				Vulkan.SetRayTracingEnabled(false);
			}
		}

		/// <summary>
		/// minx and miny are not used. The Vulkan viewport always starts at the origin of the
		/// swapchain.
		/// </summary>
		public static void ResizeViewport(int minx, int miny, int width, int height)
		{
			if (Graphics.Vulkan != null)
			{
				// Vulkan path: resource recreation is driven by the swapchain resize.
				if (Graphics.ActiveRenderEngine == RenderEngine.Vulkan ||
					Graphics.ActiveRenderEngine == RenderEngine.VulkanRayTracing)
				{
					Graphics.Vulkan.Resize(width, height);
				}
			}
		}
		/// <summary>
		/// Size is chosen in this order: the swapchain extent when both values are positive, then
		/// the MeshFactory viewport size, then 1024x768. A swapchain that is not yet sized or is
		/// minimized therefore falls through to the next source.
		/// </summary>
		public static (int Width, int Height) GetRenderFramebufferSize()
		{
			if (Vulkan != null)
			{
				var extent = Vulkan.GetSwapchainSize();
				if (extent.Item1 > 0 && extent.Item2 > 0)
					return (extent.Item1, extent.Item2);
			}

			var view = MeshFactory.Instance.GetViewportSize();
			var vw = view.Item1;
			var vh = view.Item2;
			if (vw > 0 && vh > 0)
				return (vw, vh);
			return (1024, 768);
		}

		public static void Initialize(nint hwnd)
		{
			// No-op: legacy GL initialization has been removed.
			// VulkanBackend.Initialize handles VkInstance/VkSurface/VkDevice creation.
		}

		/// <summary>
		/// Per-frame Vulkan render entry point. Vulkan-exclusive: the legacy OpenGL
		/// renderer has been removed.
		/// </summary>
		public static void OnRender()
		{
			if (Vulkan == null) return;
			if( Vulkan.IsDeviceLost )
				return;

			VulkanFrameCallCounters.NoteOnRender();

			// The ray-traced path returns early. It does not go through BeginFrame and EndFrame
			// here, and it uses the raw float view and projection arrays set by SetViewMatrix and
			// SetProjectionMatrix.
			if (Vulkan.RayTradingEnabled)
			{
				var rtSize = GetRenderFramebufferSize();
				int rtWidth = rtSize.Width;
				int rtHeight = rtSize.Height;
				if (rtWidth <= 0 || rtHeight <= 0)
					return;
				Vulkan.RenderRayTracedScene(GLSLShader.ViewMatrixFloat, GLSLShader.ProjectionMatrixFloat, rtWidth, rtHeight);
				return;
			}

			var renderSize = GetRenderFramebufferSize();
			int width = renderSize.Width;
			int height = renderSize.Height;

			bool frameStarted = false;
			// EndFrame in the finally block runs only when BeginFrame succeeded. Every early
			// return after that point, and any exception, still closes the frame.
			try
			{
				frameStarted = VulkanPipelineMaster.TryPrepareTextureResourcesAndBeginFrame(clear: true);
				if (!frameStarted)
					return;

				var viewportSize = MeshFactory.Instance.GetViewportSize();
				int viewportW = viewportSize.Item1;
				int viewportH = viewportSize.Item2;
				// If the MeshFactory viewport size is not valid, the viewport falls back to the
				// framebuffer size found earlier.
				if (viewportW <= 0 || viewportH <= 0)
				{
					viewportW = width;
					viewportH = height;
				}
				Vulkan.SetViewport(0, 0, viewportW, viewportH);

				if (Vulkan != null)
				{
					// The scene is created once per process lifetime. The flag is never reset in
					// this class.
					if (!_vulkanMeshSceneCreated) { CreateVulkanMeshScene(); _vulkanMeshSceneCreated = true; }
					if (Vulkan.SsaoEnabled)
					{
						Vulkan.SsaoEnabled = true;
						var cmd = Vulkan._commandBuffers![Vulkan._currentFrame];
						Vulkan.RenderSsaoFrame(cmd);
					}
					else
					{
						// The SSAO branch indexes _commandBuffers without this check. Only the
						// raster branch bails out when there is no command buffer for
						// _currentFrame.
						if (Vulkan._commandBuffers == null || Vulkan._currentFrame >= (uint)Vulkan._commandBuffers.Length)
							return;
						VulkanPipelineMaster.OnRender(Vulkan._commandBuffers![Vulkan._currentFrame], "scene");
					}
				}
			}
			finally
			{
				if (frameStarted)
					Vulkan!.EndFrame();
			}
		}

		private static void CreateVulkanMeshScene()
		{
			_ = Graphics.Vulkan;
		}

		/// <summary>
		/// Lazily create per-mesh interleaved VB/IB storage for ray tracing (index-aligned with Vulkan.RtObjMeshes).
		/// </summary>
		private static void EnsureVulkanRtObjScene()
		{
			if (Vulkan == null) return;
			var meshList = Vulkan.RtObjMeshes;
			if (meshList.Size == 0) return;
			// Storage is rebuilt only when the mesh count changes. If the meshes are swapped but
			// the count stays the same, the old buffer references are kept.
			if (_vkRtObjVertexBuffers != null && _vkRtObjIndexBuffers != null && _vkRtObjIndexCounts != null &&
				_vkRtObjVertexBuffers.Length == meshList.Size &&
				_vkRtObjIndexBuffers.Length == meshList.Size &&
				_vkRtObjIndexCounts.Length == meshList.Size)
				return;
			_vkRtObjVertexBuffers = new BufferInfo?[meshList.Size];
			_vkRtObjIndexBuffers = new BufferInfo?[meshList.Size];
			_vkRtObjIndexCounts = new int[meshList.Size];
			for (int i = 0; i < meshList.Size; i++)
			{
				var sm = meshList[i];
				if (sm == null) continue;
				var vb = sm.VBMesh?.VulkanVBO;
				if (vb == null) continue;
				var ib = sm.VulkanIBO;
				if (ib == null) continue;
				_vkRtObjVertexBuffers[i] = vb;
				_vkRtObjIndexBuffers[i] = ib;
				// Stores the index count, not a byte size. For example, 12 triangles give 36.
				_vkRtObjIndexCounts[i] = sm.Indices.Size;
			}
		}

		/// <summary>
		/// Build interleaved vertex floats (x,y,z, nx,ny,nz, u,v,w) for ray tracing storage.
		/// </summary>
		public static float[] BuildInterleavedVertices(IwTArray<IwVector3f> positions, IwTArray<IwVector3f>? normals, IwTArray<IwVector3f>? uvs)
		{
			int count = positions.Size;
			var data = new float[count * 9];
			bool hasNormals = normals != null && normals.Size == count;
			bool hasUvs = uvs != null && uvs.Size == count;
			for (int i = 0; i < count; i++)
			{
				int baseIdx = i * 9;
				var p = positions[i];
				data[baseIdx + 0] = p.x;
				data[baseIdx + 1] = p.y;
				data[baseIdx + 2] = p.z;
				if (hasNormals && normals != null)
				{
					var n = normals[i];
					data[baseIdx + 3] = n.x;
					data[baseIdx + 4] = n.y;
					data[baseIdx + 5] = n.z;
				}
				else
				{
					data[baseIdx + 3] = 0f;
					data[baseIdx + 4] = 0f;
					data[baseIdx + 5] = 1f;
				}
				if (hasUvs && uvs != null)
				{
					var uv = uvs[i];
					data[baseIdx + 6] = uv.x;
					data[baseIdx + 7] = uv.y;
					data[baseIdx + 8] = uv.z;
				}
				else
				{
					data[baseIdx + 6] = 0f;
					data[baseIdx + 7] = 0f;
					data[baseIdx + 8] = 0f;
				}
			}
			return data;
		}

		/// <summary>
		/// Only the upper bound is clamped, so negative components pass through unchanged.
		/// </summary>
		public static void SetBackgroundColor(IwVector3f bottomColor, IwVector3f topColor)
		{
			//clamp each color at 1.0f, it doesn't make sense, but it might happen
			_windowBackgroundBottom = new IwVector3f(Math.Min(bottomColor.x, 1.0f),
													 Math.Min(bottomColor.y, 1.0f),
													 Math.Min(bottomColor.z, 1.0f));

			_windowBackgroundTop = new IwVector3f(Math.Min(topColor.x, 1.0f),
													 Math.Min(topColor.y, 1.0f),
													 Math.Min(topColor.z, 1.0f));
		}

		public static void GetBackgroundColor(out IwVector3f bottomColor, out IwVector3f topColor)
		{
			bottomColor = _windowBackgroundBottom;
			topColor = _windowBackgroundTop;
		}

		#region Vulkan Texture Helpers

		/// <summary>
		/// Create and upload a texture from a stream to the Vulkan backend.
		/// </summary>
		public static VulkanTextureInfo AddTextureFromStream(Stream bitmapStream, out int width, out int height)
		{
			// This asserts on entry, before the null check, so every call reports an assertion
			// failure.
			IwAssert.Fails();
			if (bitmapStream == null) throw new ArgumentNullException(nameof(bitmapStream));
			width = 0;
			height = 0;
			using var bitmap = ViewportBitmapCodec.Decode(bitmapStream);
			ViewportBitmapCodec.FlipVertical(bitmap);
			width = bitmap.Width;
			height = bitmap.Height;
			var tex = AddTextureFromBitmapVulkan(bitmap);
			if (tex != null && Vulkan != null)
			{
				if (ActiveRenderEngine == RenderEngine.Vulkan || ActiveRenderEngine == RenderEngine.VulkanRayTracing)
				{
					try
					{
						IwAssert.Fails();
					}
					catch (Exception)
					{
						// suppress
					}
				}
			}
			return tex;
		}

		/// <summary>
		/// Create and upload a bitmap to the Vulkan backend and return metadata.
		/// </summary>
		public static VulkanTextureInfo AddTextureFromBitmapVulkan(SKBitmap bitmap)
		{
			// Any backend failure, including the backend being null, comes back as null despite
			// the non-nullable return type. Callers must check for null.
			if (bitmap is null) throw new ArgumentNullException(nameof(bitmap));
			try
			{
				return Graphics.Vulkan!.CreateImageFromBitmap(bitmap);
			}
			catch (Exception)
			{
				return null!;
			}
		}

		#endregion

		#region Matrix Functions
		/// <summary>
		/// Set the current view matrix.
		/// </summary>
		/// <param name="view">Row-major 4x4 double array defining the view transform.</param>
		public static void SetViewMatrix(double[] view)
		{
			// Writes both the float copy and the double copy, so GetModelViewMatrix returns the
			// double-precision values and not values that went through float.
			if (view == null || view.Length != 16) throw new ArgumentException("View matrix must be a 4x4 (16) double array.", nameof(view));
			for (int i = 0; i < 16; i++)
			{
				GLSLShader.ViewMatrixFloat[i] = (float)view[i];
				GLSLShader.ViewMatrixDbl[i] = view[i];
			}
		}

        public static void GetModelViewMatrix(double[] view)
        {
            if (view == null || view.Length != 16) throw new ArgumentException("View matrix must be a 4x4 (16) double array.", nameof(view));
            for (int i = 0; i < 16; i++)
            {
                view[i] = GLSLShader.ViewMatrixDbl[i];
            }
        }

        /// <summary>
        /// Return a Vulkan/D3D-style reverse-Z projection from a normal OpenGL projection.
        /// The source matrix is unchanged. This helper preserves the X/Y/W terms and
        /// overwrites the Z row with W minus Z.
        /// </summary>
        public static double[] CreateVulkanReverseZProjection(double[] projection)
        {
            if (projection == null || projection.Length != 16)
                throw new ArgumentException("Projection matrix must be a 4x4 (16) double array.", nameof(projection));

            var reverseZ = (double[])projection.Clone();
            for (int column = 0; column < 4; column++)
            {
                int zIndex = column * 4 + 2;
                int wIndex = column * 4 + 3;
                reverseZ[zIndex] = projection[wIndex] - projection[zIndex];
            }

            return reverseZ;
        }

        /// <summary>
        /// Set the projection matrix.
        /// </summary>
        /// <param name="proj">Row-major 4x4 double array defining the projection transform.</param>
        public static void SetProjectionMatrix(double[] proj)
		{
			if (proj == null || proj.Length != 16) throw new ArgumentException("Projection matrix must be a 4x4 (16) double array.", nameof(proj));
			for (int i = 0; i < 16; i++)
			{
				GLSLShader.ProjectionMatrixFloat[i] = (float)proj[i];
				GLSLShader.ProjectionMatrixDbl[i] = proj[i];
			}
		}

        /// <summary>
        /// Fills the caller's array rather than allocating a new one. Its length must be exactly
        /// 16.
        /// </summary>
        public static void GetProjectionMatrix(double[] proj)
        {
            if (proj == null || proj.Length != 16) throw new ArgumentException("Projection matrix must be a 4x4 (16) double array.", nameof(proj));
            for (int i = 0; i < 16; i++)
            {
                proj[i] = GLSLShader.ProjectionMatrixDbl[i];
            }
        }

        public static void SetEyePosition(double x, double y, double z)
        {
			GLSLShader.EyePos = new IwVector3d(x, y, z);
        }

        public static void SetLightPosition(double x, double y, double z)
        {
            var light = new IwVector3f((float)x, (float)y, (float)z);
            SetVec3UniformForAllShaders("LightPosition", light);
        }
        public static void SetUpVector(double x, double y, double z)
        {
            var up = new IwVector3f((float)x, (float)y, (float)z);
            SetVec3UniformForAllShaders("UpVector", up);
        }
        public static void SetLookAt(double x, double y, double z)
        {
            var look = new IwVector3f((float)x, (float)y, (float)z);
            SetVec3UniformForAllShaders("LookAt", look);
        }

        /// <summary>
        /// The body is empty, so SetLightPosition, SetUpVector and SetLookAt currently have no
        /// effect.
        /// </summary>
        private static void SetVec3UniformForAllShaders(string name, IwVector3f value)
        {
        }

        #endregion

        #region Drawing
        public static void DrawStaticPoint(IwVector3d point, float pointSize, IwVector3d color)
		{
			var p = new IwVector3f((float)point.x, (float)point.y, (float)point.z);
			var c = new IwVector3f((float)color.x, (float)color.y, (float)color.z);
			// Static points collect in GraphicPrimitiveList.PointsStatic until ClearAllStatic.
			IwgfxUtils.AddPointInternal(p, pointSize, c, GraphicPrimitiveList.PointsStatic);
		}
		public static void ClearAllStatic()
		{
			GraphicPrimitiveList.ClearStatic(MeshPrimitiveType.MeshAll); 
		}

		#region Text helpers

		/// <summary>
		/// The five queues run in parallel, index-aligned, and must always be added to and cleared
		/// together.
		/// </summary>
		public static void ClearStrings()
		{
			_strings.Clear();
			_stringPositions.Clear();
			_stringColors.Clear();
			_stringFontSizes.Clear();
			_stringIsWorld.Clear();
		}

		/// <summary>
		/// Queue a string for rendering at the given position (not marked as world-space).
		/// </summary>
		public static void DrawString(string str, IwVector3d pos, IwVector3d color, int fontSize)
		{
			if (str == null) throw new ArgumentNullException(nameof(str));
			_strings.Add(str);
			_stringPositions.Add(pos);
			var c = new IwVector3f((float)color.x, (float)color.y, (float)color.z);
			_stringColors.Add(c);
			_stringFontSizes.Add(fontSize);
			_stringIsWorld.Add(false);
		}

		public static void DrawString(string str, IwVector3d pos, int fontSize)
		{
			DrawString(str, pos, new IwVector3d(0, 0, 0), fontSize);
		}

		/// <summary>
		/// Add a string to be rendered at a world-space position.
		/// </summary>
		public static void DrawWorldString(string str, IwVector3d worldPos, IwVector3d color, int fontSize)
		{
			if (str == null) throw new ArgumentNullException(nameof(str));
			_strings.Add(str);
			_stringPositions.Add(worldPos);
			var c = new IwVector3f((float)color.x, (float)color.y, (float)color.z);
			_stringColors.Add(c);
			_stringFontSizes.Add(fontSize);
			_stringIsWorld.Add(true);
		}

		public static void DrawWorldString(string str, IwVector3d worldPos, int fontSize)
		{
			DrawWorldString(str, worldPos, new IwVector3d(0, 0, 0), fontSize);
		}

		/// <summary>
		/// Project a world-space position into normalized device coordinates (NDC, v before renderer Y-flip).
		/// </summary>
		public static bool ProjectWorldToNdc(IwVector3d world, out float ndcX, out float ndcY, out float ndcZ)
		{
			// The outputs are zeroed first so that every false return leaves defined values.
			ndcX = ndcY = ndcZ = 0.0f;
			// Use current view and projection values from GLSLShader
			float[] view = GLSLShader.ViewMatrixFloat;
			float[] proj = GLSLShader.ProjectionMatrixFloat;
			// Treats the arrays as column-major: elements 12 to 14 hold translation. This is the
			// opposite of the row-major wording in the setter docs.
			if (view is null || proj is null || view.Length != 16 || proj.Length != 16)
				return false;

            // mul view * world, then proj * view-space position
            float wx = (float)world.x;
			float wy = (float)world.y;
			float wz = (float)world.z;
			float ww = 1.0f;
			float vx = view[0] * wx + view[4] * wy + view[8] * wz + view[12] * ww;
			float vy = view[1] * wx + view[5] * wy + view[9] * wz + view[13] * ww;
			float vz = view[2] * wx + view[6] * wy + view[10] * wz + view[14] * ww;
			float vw = view[3] * wx + view[7] * wy + view[11] * wz + view[15] * ww;
			float cx = proj[0] * vx + proj[4] * vy + proj[8] * vz + proj[12] * vw;
			float cy = proj[1] * vx + proj[5] * vy + proj[9] * vz + proj[13] * vw;
			float cz = proj[2] * vx + proj[6] * vy + proj[10] * vz + proj[14] * vw;
			float cw = proj[3] * vx + proj[7] * vy + proj[11] * vz + proj[15] * vw;

			// Points near the eye plane, with w close to 0, are rejected rather than divided.
			if (Math.Abs(cw) < 1e-5f) return false; // Avoid division by zero 

			ndcX = cx / cw;
            ndcY = cy / cw;
            // Do not clamp ndcZ here. Keep reverse-Z values beyond 1.0 (far) or below 0.0 (near)
            // so comparisons against the scene depth work as expected.
            ndcZ = cz / cw;

            // flip Y to match the renderer's FragY convention (v top-down in [0,1])
            ndcY = -ndcY;

			// Cull text that is well outside the visible frustum. ndcX/ndcY up
			// to ~2× NDC are still tolerated so labels partway off-screen don't
			// pop in/out abruptly at the edge of the viewport.
			if (ndcX < -2.0f || ndcX > 2.0f || ndcY < -2.0f || ndcY > 2.0f)
				return false;

			return true;
		}

        private static readonly IwTArray<string> _strings = new IwTArray<string>();
		private static readonly IwTArray<IwVector3d> _stringPositions = new IwTArray<IwVector3d>();
		private static readonly IwTArray<IwVector3f> _stringColors = new IwTArray<IwVector3f>();
		private static readonly IwTArray<int> _stringFontSizes = new IwTArray<int>();
		private static readonly IwTArray<bool> _stringIsWorld = new IwTArray<bool>();
		#endregion

		#region Font/text rasterization (Skia)

		public enum TextAlign { Left, Center, Right }

		/// <summary>
		/// Rasterize a (possibly multi-line) text block to an SKBitmap and
		/// return its pixel dimensions via out parameters. Underline / strikeout
		/// decorations honor <see cref="ViewportFontStyle"/> flags.
		/// </summary>
		public static SKBitmap CreateTextBitmap(string[] lines, int fontSize,
			ViewportFontStyle fontStyle, string fontFamily,
			out int width, out int height,
			int paddingX = 0, int paddingY = 0,
			int lineSpacingPx = 0, TextAlign align = TextAlign.Left)
			=> CreateSkiaTextBitmap(lines, fontSize, fontStyle, fontFamily,
				out width, out height, paddingX, paddingY, lineSpacingPx, align);

		/// <summary>Single-line convenience overload.</summary>
		public static SKBitmap CreateTextBitmap(string text, int fontSize,
			ViewportFontStyle fontStyle, string fontFamily,
			out int width, out int height)
			=> CreateSkiaTextBitmap(string.IsNullOrEmpty(text) ? Array.Empty<string>() : new[] { text },
				fontSize, fontStyle, fontFamily, out width, out height, 0, 0, 0, TextAlign.Left);

		/// <summary>
		/// Core Skia rasterization. Output has premultiplied alpha with a fully
		/// alpha-0 background; glyph pixels are white so the shader's
		/// <c>TextColor</c> uniform reliably tints them.
		/// </summary>
		private static SKBitmap CreateSkiaTextBitmap(
			string[] lines, int fontSize, ViewportFontStyle style, string family,
			out int width, out int height,
			int paddingX, int paddingY, int lineSpacingPx, TextAlign align)
		{
			// Returns a 1x1 bitmap but reports a size of 0x0. Callers should size things from the
			// out values, not the bitmap.
			if (lines == null || lines.Length == 0)
			{
				width = height = 0;
				// A 1×1 transparent placeholder so callers always get a non-null bitmap.
				var empty = new SKBitmap(new SKImageInfo(1, 1, SKColorType.Bgra8888, SKAlphaType.Unpremul));
				empty.Erase(SKColors.Transparent);
				return empty;
			}

			// This check comes after the empty check, so an empty input with an invalid font size
			// does not throw.
			if (fontSize <= 0) throw new ArgumentOutOfRangeException(nameof(fontSize));

			var bold = style.HasFlag(ViewportFontStyle.Bold);
			var italic = style.HasFlag(ViewportFontStyle.Italic);
			using var typeface = SKTypeface.FromFamilyName(
				family,
				bold   ? SKFontStyleWeight.Bold   : SKFontStyleWeight.Normal,
				SKFontStyleWidth.Normal,
				italic ? SKFontStyleSlant.Italic  : SKFontStyleSlant.Upright);

			// Antialiased edging: white glyphs on a transparent background.
			using var font = new SKFont(typeface, fontSize, scaleX: 1f, skewX: 0f)
			{
				Edging = SKFontEdging.Antialias,
			};
			using var paint = new SKPaint
			{
				Color = SKColors.White,
				IsAntialias = true,
			};

			var metrics = font.Metrics;
			// Use real ascent→descent so descenders (g, y, p) don't get clipped.
			var lineH = Math.Max(1f, metrics.Descent - metrics.Ascent + metrics.Leading);

			// First pass: measure each line's drawn bounds.
			var lineWidths = new float[lines.Length];
			var lineLeftOffsets = new float[lines.Length]; // negative when glyphs overhang the left edge
			float maxW = 0f;
			for (int i = 0; i < lines.Length; i++)
			{
				var text = lines[i] ?? string.Empty;
				var adv = font.MeasureText(text, out var bounds, paint);
				// Use the actual ink bounds when it differs from the layout advance
				// (italics, leading bearings, etc.). Never go narrower than the advance.
				float drawn = Math.Max(adv, bounds.Right);
				// Only overhang to the left is tracked, so lines without overhang keep a left
				// offset of 0.
				float left = Math.Min(0f, bounds.Left);
				lineWidths[i] = drawn - left;
				lineLeftOffsets[i] = left;
				if (lineWidths[i] > maxW) maxW = lineWidths[i];
			}

			width  = Math.Max(1, (int)Math.Ceiling(maxW) + paddingX * 2);
			// Each line gets its height plus spacing between lines. For example, 3 lines at 20px
			// with 4px spacing and padding 2 give 60 + 8 + 4 = 72.
			height = Math.Max(1, (int)Math.Ceiling(lineH * lines.Length)
			                     + lineSpacingPx * (lines.Length - 1)
			                     + paddingY * 2);

			// Allocate a premultiplied BGRA canvas.
			using var bmp = new SKBitmap(new SKImageInfo(width, height,
				SKColorType.Bgra8888, SKAlphaType.Premul));
			using (var canvas = new SKCanvas(bmp))
			{
				canvas.Clear(SKColors.Transparent);

				// This is the top of the first line box. Each baseline is found by subtracting the
				// negative ascent.
				var baseline = paddingY; // top of the first line, before ascent
				for (int i = 0; i < lines.Length; i++)
				{
					var line = lines[i] ?? string.Empty;
					// Per-line horizontal alignment offset.
					float xLine = 0f;
					switch (align)
					{
						case TextAlign.Right:  xLine = (maxW - lineWidths[i]); break;
						case TextAlign.Center: xLine = (maxW - lineWidths[i]) / 2f; break;
					}
					// Compensate for glyph overhang so leftmost ink lands on xLine.
					float xDraw = (paddingX + xLine) - lineLeftOffsets[i];
					// Lines are spaced by lineH plus the extra spacing, which matches the height
					// computed earlier.
					float y = baseline - metrics.Ascent + i * (lineH + lineSpacingPx);

					canvas.DrawText(line, xDraw, y, font, paint);

                    // Draw decorations manually in canvas coordinates to keep them horizontal.
                    paint.StrokeWidth = Math.Max(1f, fontSize / 16f);
                    if (style.HasFlag(ViewportFontStyle.Underline))
                    {
                        float lineY = y + metrics.Descent / 2f;
                        canvas.DrawLine(xDraw, lineY, xDraw + lineWidths[i], lineY, paint);
                    }

                    if (style.HasFlag(ViewportFontStyle.Strikeout))
                    {
                        // Ascent is negative, so this places the strike above the baseline, at a
                        // third of the ascent.
                        float lineY = y + metrics.Ascent / 3f;
                        canvas.DrawLine(xDraw, lineY, xDraw + lineWidths[i], lineY, paint);
                    }
                }
            }

            // Copy to BGRA, then flip vertically.
            var result = ViewportBitmapCodec.CopyBgra(bmp);
            // The result is flipped bottom-up to match the orientation used for textures, just as
            // AddTextureFromStream flips decoded images.
            ViewportBitmapCodec.FlipVertical(result);
            return result;
        }

        #endregion
        #endregion
    }
}
