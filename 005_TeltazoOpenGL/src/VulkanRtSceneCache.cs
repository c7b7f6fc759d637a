using System.Linq;
using Silk.NET.Vulkan;
using Result = Silk.NET.Vulkan.Result;

namespace Teltazo.OpenGL;

// One-slot asynchronous acceleration-structure cache. The cache owns the published scene and
// disposes it when a newer one replaces it or when the cache itself is disposed.
internal sealed class VulkanRtSceneCache : IDisposable
{
	private readonly VulkanBackend _backend;
	private readonly Dictionary<ulong, VulkanRtBlas> _geometries = new();
	private VulkanRtBlas[] _pendingGeometries = [];
	private CommandPool _pool;
	private CommandBuffer _command;
	private Fence _fence;
	private bool _submitted;
	private bool _cancelled;
	private VulkanRtSceneSnapshot? _pending;
	private VulkanRtBlas? _buildingBlas;
	private VulkanRtTopLevel? _buildingTopLevel;
	private VulkanRtScene? _buildingScene;
	private VulkanRtBuffer? _scratch;
	private VulkanRtBuffer? _uploadStaging;
	private ulong _uploadStagingCapacity;

	// The last completely built scene; callers do not dispose it.
	internal VulkanRtScene? Scene { get; private set; }
	internal bool IsReady => Scene != null;
	internal bool IsBuilding => _pending != null;
	internal long BlasBuildCount { get; private set; }
	internal long TlasBuildCount { get; private set; }

	internal VulkanRtSceneCache(VulkanBackend backend) => _backend = backend;

	// False means: keep rendering, preserve the current complete scene, and retry a newer snapshot.
	internal bool TryBeginBuild(VulkanRtSceneSnapshot snapshot)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		if (_backend.IsDeviceLost || !snapshot.IsSupported || !snapshot.HasGeometry ||
			!_backend.RayTracingSupported || IsBuilding) return false;
		// A scene already built from this revision is reused as is, so reporting success starts no
		// new work.
		if (Scene?.SnapshotKey == snapshot.Revision) return true;
		return _backend.TryRunRtSubmission(() =>
		{
			EnsureCommands(); _cancelled = false; _pending = snapshot;
			try
			{
				_pendingGeometries = new VulkanRtBlas[snapshot.Geometries.Count];
				for (int index = 0; index < _pendingGeometries.Length; index++)
				{
					var geometry = snapshot.Geometries[index];
					// Geometry keys are treated as fingerprints; a hit is reused only after its
					// vertices and indices compare equal, and a mismatch aborts the build rather
					// than reusing the wrong structure.
					if (!_geometries.TryGetValue(geometry.GeometryKey, out var reusable))
					{
						reusable = new VulkanRtBlas(_backend, geometry);
						_geometries.Add(geometry.GeometryKey, reusable);
					}
					else if (!reusable.Source.Vertices.AsSpan().SequenceEqual(geometry.Vertices) ||
						!reusable.Source.Indices.AsSpan().SequenceEqual(geometry.Indices))
						throw new InvalidOperationException(
							"RT geometry fingerprint collision; refusing incorrect cache reuse.");
					_pendingGeometries[index] = reusable;
				}
				SubmitNextBuild();
			}
			catch
			{
				// Anything created before the failure, including geometries just added to the
				// dictionary, is released before the exception propagates.
				CancelUnsubmittedJob();
				throw;
			}
		});
	}

	// Returns true when no build remains pending. A successful attempt either publishes a
	// complete new scene or leaves the previous complete scene untouched.
	internal bool Poll()
	{
		if (_backend.IsDeviceLost)
		{
			AbandonLostBuild();
			return true;
		}
		if (_pending == null) return true;
		if (_submitted)
		{
			// The fence is only polled, never waited on, so the viewport keeps rendering while the
			// build runs.
			var result = _backend.ObserveDeviceResult(_backend.PollRtFence(_fence),
				"poll viewport acceleration build");
			if (result == Result.ErrorDeviceLost || _backend.IsDeviceLost)
			{
				AbandonLostBuild();
				return true;
			}
			// The GPU is still busy; the job stays pending and the next poll checks again.
			if (result == Result.NotReady) return false;
			_backend.CheckDeviceResult(result, "poll viewport acceleration build");
			_submitted = false;
			_scratch?.Dispose(); _scratch = null;
			// A finished BLAS is marked built and the loop falls through to submit the next one,
			// or the top level once none remain.
			if (_buildingBlas != null) { _buildingBlas.Built = true; _buildingBlas = null; }
			else if (_buildingScene != null && !_cancelled)
			{
				var next = _buildingScene; _buildingScene = null; _buildingTopLevel = null;
				// The new scene replaces the old one only after its top level has finished on the
				// GPU; a cancelled build never publishes.
				Publish(next); return true;
			}
		}
		// Cancellation takes effect only between submissions, so an in-flight command buffer
		// always finishes before its resources are released.
		if (_cancelled) { CancelUnsubmittedJob(); return true; }
		_backend.TryRunRtSubmission(SubmitNextBuild);
		// False means another submission is now in flight.
		return _pending == null;
	}

	internal void CancelPendingBuild() => _cancelled = true;

	private unsafe void SubmitNextBuild()
	{
		if (_backend.IsDeviceLost || _pending == null || _submitted) return;
		// Build every pending BLAS first, one per submission, and only then the top level.
		// Reusing a single staging buffer keeps the peak memory footprint bounded.
		_buildingBlas = _pendingGeometries.FirstOrDefault(geometry => !geometry.Built);
		bool needsTopLevel = false;
		// A BLAS job uploads from offset 0 of the staging buffer, so only its own upload size is
		// needed.
		if (_buildingBlas != null) EnsureUploadStaging(_buildingBlas.UploadSize);
		else
		{
			// An unchanged instance layout reuses the live top level; the extra reference keeps it
			// alive when the old scene is disposed.
			if (Scene?.TopLevel.Matches(_pending) == true)
			{
				_buildingTopLevel = Scene.TopLevel;
				_buildingTopLevel.AddReference();
			}
			else
			{
				_buildingTopLevel = new VulkanRtTopLevel(_backend, _pending, _pendingGeometries);
				needsTopLevel = true;
			}
			_buildingScene = new VulkanRtScene(_backend, _pending, _pendingGeometries, _buildingTopLevel);
			ulong maximumUpload = _buildingScene.UploadSize;
			if (needsTopLevel)
				maximumUpload = checked(VulkanRtBlas.AlignSize(maximumUpload, 16) + _buildingTopLevel.UploadSize);
			EnsureUploadStaging(maximumUpload);
		}
		var begin = new CommandBufferBeginInfo
		{ SType = StructureType.CommandBufferBeginInfo, Flags = CommandBufferUsageFlags.OneTimeSubmitBit };
		_backend.CheckDeviceResult(_backend._vk.ResetCommandBuffer(_command, 0), "reset RT build command");
		_backend.CheckDeviceResult(_backend._vk.BeginCommandBuffer(_command, begin), "begin RT build command");
		RecordHostToTransferBarrier(_command);
		if (_buildingBlas != null)
		{
			_buildingBlas.RecordUpload(_command, _uploadStaging!, 0);
			RecordTransferInputBarrier(_command);
			_scratch = _buildingBlas.RecordBuild(_command);
			BlasBuildCount++;
		}
		else
		{
			_buildingScene!.RecordUploads(_command, _uploadStaging!, 0);
			if (needsTopLevel)
			{
				var staging = VulkanRtBlas.AlignSize(_buildingScene.UploadSize, 16);
				_buildingTopLevel!.RecordUpload(_command, _uploadStaging!, staging);
			}
			RecordTransferInputBarrier(_command);
			if (needsTopLevel) { _scratch = _buildingTopLevel!.RecordBuild(_command); TlasBuildCount++; }
		}
		// A reused top level records no build, so no acceleration-structure barrier is needed.
		if (_buildingBlas != null || needsTopLevel) RecordAccelerationStructureBarrier(_command);
		_backend.CheckDeviceResult(_backend._vk.EndCommandBuffer(_command), "end RT build command");
		// The fence is created signalled and reset only just before each submit, so polling an
		// unsubmitted fence never reports a stale job.
		_backend.CheckDeviceResult(_backend._vk.ResetFences(_backend._device, 1, in _fence), "reset RT build fence");
		var commandBuffer = _command;
		var submit = new SubmitInfo
		{ SType = StructureType.SubmitInfo, CommandBufferCount = 1, PCommandBuffers = &commandBuffer };
		// The graphics queue is shared with the ordinary viewport; completion is tracked by the
		// fence only. Never use vkQueueWaitIdle here.
		_backend.CheckDeviceResult(_backend.SubmitGraphicsQueue(in submit, _fence),
			"submit RT build");
		_submitted = true;
		_backend.RegisterRtFence(_fence);
	}

	private void EnsureUploadStaging(ulong required)
	{
		// Zero-sized uploads keep whatever buffer exists, and a large enough buffer is never
		// shrunk here.
		if (required == 0 || (_uploadStaging != null && _uploadStagingCapacity >= required)) return;
		// Never discard or replace a buffer while the GPU may still read it.
		if (_submitted) throw new InvalidOperationException("Cannot resize RT staging while an upload is in flight.");
		var capacity = UploadStagingCapacity(required);
		var replacement = new VulkanRtBuffer(_backend, capacity, BufferUsageFlags.TransferSrcBit, true);
		_uploadStaging?.Dispose();
		_uploadStaging = replacement;
		_uploadStagingCapacity = capacity;
	}

	private static ulong UploadStagingCapacity(ulong required)
	{
		// A 64 KiB minimum tier, doubled until the request fits.
		const ulong tier = 64ul * 1024;
		var capacity = tier;
		while (capacity < required && capacity <= ulong.MaxValue / 2) capacity *= 2;
		// If doubling would overflow, the exact request is used instead.
		return capacity < required ? required : capacity;
	}

	private void TrimUploadStaging(VulkanRtScene scene)
	{
		// After publication no build is in flight. Release the staging buffer when it is more than
		// twice the tier the current scene needs; a later build allocates a suitable replacement.
		if (_uploadStaging == null || _submitted) return;
		// This uses the same layout as the top-level submission, raised to the largest BLAS upload
		// still cached.
		var required = checked(VulkanRtBlas.AlignSize(scene.UploadSize, 16) + scene.TopLevel.UploadSize);
		foreach (var geometry in scene.Snapshot.Geometries)
			if (_geometries.TryGetValue(geometry.GeometryKey, out var blas))
				required = Math.Max(required, blas.UploadSize);
		var largeTierCapacity = UploadStagingCapacity(required);
		// The buffer is released only when it exceeds twice the needed tier; for example, a 1 MiB
		// buffer against a 256 KiB tier is freed, but 512 KiB is kept.
		if (_uploadStagingCapacity <= largeTierCapacity ||
			_uploadStagingCapacity - largeTierCapacity <= largeTierCapacity) return;
		_uploadStaging.Dispose();
		_uploadStaging = null;
		_uploadStagingCapacity = 0;
	}

	// A global memory barrier makes host writes to the staging buffer visible to transfer reads.
	private unsafe void RecordHostToTransferBarrier(CommandBuffer command)
	{
		var barrier = new MemoryBarrier
		{
			SType = StructureType.MemoryBarrier,
			SrcAccessMask = AccessFlags.HostWriteBit,
			DstAccessMask = AccessFlags.TransferReadBit
		};
		_backend._vk.CmdPipelineBarrier(command, PipelineStageFlags.HostBit,
			PipelineStageFlags.TransferBit, 0, 1, &barrier, 0, null, 0, null);
	}

	// Uploaded geometry and instance data feed acceleration-structure builds and ray-tracing shaders.
	private unsafe void RecordTransferInputBarrier(CommandBuffer command)
	{
		var barrier = new MemoryBarrier
		{
			SType = StructureType.MemoryBarrier,
			SrcAccessMask = AccessFlags.TransferWriteBit,
			DstAccessMask = AccessFlags.ShaderReadBit | AccessFlags.AccelerationStructureReadBitKhr
		};
		const PipelineStageFlags inputs = PipelineStageFlags.RayTracingShaderBitKhr |
			PipelineStageFlags.AccelerationStructureBuildBitKhr;
		_backend._vk.CmdPipelineBarrier(command, PipelineStageFlags.TransferBit,
			inputs, 0, 1, &barrier, 0, null, 0, null);
	}

	private unsafe void RecordAccelerationStructureBarrier(CommandBuffer command)
	{
		var barrier = new MemoryBarrier
		{
			SType = StructureType.MemoryBarrier,
			SrcAccessMask = AccessFlags.AccelerationStructureWriteBitKhr,
			DstAccessMask = AccessFlags.AccelerationStructureReadBitKhr
		};
		const PipelineStageFlags consumers = PipelineStageFlags.RayTracingShaderBitKhr |
			PipelineStageFlags.AccelerationStructureBuildBitKhr;
		_backend._vk.CmdPipelineBarrier(command, PipelineStageFlags.AccelerationStructureBuildBitKhr,
			consumers, 0, 1, &barrier, 0, null, 0, null);
	}

	private void Publish(VulkanRtScene next)
	{
		// The old scene is disposed only after the new one is live, so a top level shared through
		// AddReference survives.
		var snapshot = _pending!; var old = Scene;
		Scene = next; _pending = null; _pendingGeometries = [];
		old?.Dispose();
		// Once the new scene is live, geometry it no longer references is released and an
		// oversized staging buffer is trimmed.
		var retained = snapshot.Geometries.Select(geometry => geometry.GeometryKey).ToHashSet();
		// Keys are copied to an array first because entries are removed while iterating.
		foreach (var key in _geometries.Keys.Where(key => !retained.Contains(key)).ToArray())
		{
			_geometries[key].Dispose(); _geometries.Remove(key);
		}
		TrimUploadStaging(next);
	}

	private unsafe void EnsureCommands()
	{
		// The pool, command buffer and fence are created once and reused for every build until
		// disposal.
		if (_pool.Handle != 0) return;
		_pool = _backend.CreateRtPrivateCommandPool();
		var allocate = new CommandBufferAllocateInfo
		{
			SType = StructureType.CommandBufferAllocateInfo, CommandPool = _pool,
			Level = CommandBufferLevel.Primary, CommandBufferCount = 1
		};
		CommandBuffer command = default;
		_backend.CheckDeviceResult(_backend._vk.AllocateCommandBuffers(_backend._device, in allocate, &command),
			"allocate pooled RT build command");
		_command = command;
		var fence = new FenceCreateInfo { SType = StructureType.FenceCreateInfo, Flags = FenceCreateFlags.SignaledBit };
		_backend.CheckDeviceResult(_backend._vk.CreateFence(_backend._device, in fence, null, out _fence),
			"create RT build completion fence");
	}

	// Only an in-flight command buffer may outlive the pending record; anything not yet
	// submitted is released immediately.
	private void CancelUnsubmittedJob()
	{
		if (_submitted) return;
		_scratch?.Dispose(); _scratch = null;
		// The scene owns its top level, so only one of them is disposed to avoid releasing it
		// twice.
		if (_buildingScene != null) _buildingScene.Dispose();
		else _buildingTopLevel?.Dispose();
		_buildingScene = null; _buildingTopLevel = null; _buildingBlas = null;
		_pending = null; _pendingGeometries = [];
		// The current complete scene may own only some of these geometries. After a cancelled
		// transition, disposing the rest prevents stale source/device allocations from accumulating.
		var retained = Scene?.Snapshot.Geometries.Select(geometry => geometry.GeometryKey).ToHashSet() ?? [];
		foreach (var key in _geometries.Keys.Where(key => !retained.Contains(key)).ToArray())
		{
			_geometries[key].Dispose(); _geometries.Remove(key);
		}
	}

	// The device fence is not safe to wait on after VK_ERROR_DEVICE_LOST. Clear ownership and all
	// CPU-side state.
	private void AbandonLostBuild()
	{
		// Clearing the flag first lets CancelUnsubmittedJob release everything, including buffers
		// the lost device had been using.
		_submitted = false;
		_cancelled = true;
		if (_fence.Handle != 0) _backend.UnregisterRtFence(_fence);
		CancelUnsubmittedJob();
	}

	public unsafe void Dispose()
	{
		if (_backend.IsDeviceLost)
		{
			AbandonLostBuild();
		}
		else if (_submitted)
		{
			// VK_NOT_READY is normal until the GPU retires. A real device error stops disposal here.
			var result = _backend.ObserveDeviceResult(_backend.PollRtFence(_fence), "retire RT build");
			if (result == Result.ErrorDeviceLost || _backend.IsDeviceLost)
				AbandonLostBuild();
			else
			{
				// Disposal refuses to free resources the GPU may still be reading.
				if (result == Result.NotReady) throw new InvalidOperationException(
					"An in-flight RT build must complete before its cache is disposed.");
				_backend.CheckDeviceResult(result, "retire RT build"); _submitted = false;
			}
		}
		CancelUnsubmittedJob();
		Scene?.Dispose(); Scene = null;
		foreach (var blas in _geometries.Values) blas.Dispose();
		_geometries.Clear();
		_uploadStaging?.Dispose(); _uploadStaging = null; _uploadStagingCapacity = 0;
		if (_fence.Handle != 0) { _backend.UnregisterRtFence(_fence);
			_backend._vk.DestroyFence(_backend._device, _fence, null); _fence = default; }
		if (_pool.Handle != 0) { _backend._vk.DestroyCommandPool(_backend._device, _pool, null); _pool = default; }
	}
}
