/*
 * Runs ray-traced viewport effects as a background loop that refines one request at a time. Each
 * wake retains the current request, then waits out the controller's pacing delay and for the RT
 * queue to be free of raster work. It then builds the scene cache, creates a GPU executor and
 * refines in tile batches: AO over its region, then shadows/reflections over the full image.
 * Shared fields on the state are read and written under state.Sync, and finished snapshots replace
 * state.Ready and request a repaint. When the loop ends, the pending build is drained and
 * device-loss state is cleared before any held exception is rethrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

public partial class VulkanBackend
{
	/// <summary>
	/// Refines ray-traced effects for one request at a time until the device is lost, effects are
	/// stopping or Stop is cancelled.
	/// </summary>
	private async Task RunViewportEffectsWorker(EffectsState state)
	{
		// The cache belongs to this worker alone and is disposed in the outermost finally, after
		// any pending build has been drained.
		VulkanRtSceneCache cache = new VulkanRtSceneCache(this);
		try
		{
			// Holds an exception that escapes the failure handler, so cache draining and
			// device-loss cleanup still run before it is rethrown.
			Exception pending = null;
			// The gate submission is cached so retries do not allocate a new Action every 2 ms; it
			// records nothing and only waits until the RT queue is free of raster work.
			Action gate = null;
			try
			{
				try
				{
					while (!IsDeviceLost && !_viewportEffectsStopping && !state.Stop.IsCancellationRequested)
					{
						// The wait times out after 100 ms so device loss and the stopping flag are
						// rechecked even when Wake is never signalled. A false result is a timeout with
						// no wake signal, so the loop goes back to waiting.
						if (!await state.Wake.WaitAsync(100, state.Stop.Token).ConfigureAwait(false))
						{
							continue;
						}
						// Both flags can change during the wait, so they are checked again after a
						// wake.
						if (IsDeviceLost || _viewportEffectsStopping)
						{
							break;
						}
						EffectsRequest request;
						lock (state.Sync)
						{
							// Each retained request is paired with the Dispose in the finally
							// below, which runs on every continue, break or throw.
							request = state.Request?.Retain();
						}
						if (request == null)
						{
							continue;
						}
						try
						{
							// The request is current while it is still the state's request of the
							// controller's generation and nothing is stopping.
							bool IsCurrent()
							{
								if (IsDeviceLost || _viewportEffectsStopping || state.Stop.IsCancellationRequested)
								{
									return false;
								}
								lock (state.Sync)
								{
									// Reference equality plus the generation check means any
									// replaced request or bumped generation makes every loop below
									// abandon this one.
									return state.Request == request && state.Controller.Generation == request.Generation;
								}
							}

							while (IsCurrent())
							{
								// The pacing delay is read again on each pass and slept in slices
								// of at most 50 ms, so 120 ms becomes 50, 50 and 20 with IsCurrent
								// checked between them.
								int waitMilliseconds = state.Controller.MillisecondsUntilNextBatch;
								if (waitMilliseconds <= 0)
								{
									break;
								}
								await Task.Delay(Math.Min(50, waitMilliseconds), state.Stop.Token).ConfigureAwait(false);
							}
							if (!IsCurrent())
							{
								continue;
							}

							gate ??= static () => { };
							// The submission is retried every 2 ms while the request is still
							// current.
							while (IsCurrent() && !TryRunRtSubmission(gate))
							{
								await Task.Delay(2).ConfigureAwait(false);
							}
							if (!IsCurrent())
							{
								continue;
							}
							lock (state.Sync)
							{
								state.Status = "Building live-scene ray-tracing cache";
							}

							while (IsCurrent() && !cache.TryBeginBuild(request.Scene))
							{
								await Task.Delay(2).ConfigureAwait(false);
							}
							// A stale request cancels the build, but the loop below still polls
							// until the cache settles before skipping.
							if (!IsCurrent())
							{
								cache.CancelPendingBuild();
							}
							while (true)
							{
								if (!IsCurrent())
								{
									cache.CancelPendingBuild();
								}
								if (cache.Poll())
								{
									break;
								}
								await Task.Delay(2).ConfigureAwait(false);
							}
							if (!IsCurrent())
							{
								continue;
							}
							// A settled cache can have no scene, in which case the request is
							// dropped.
							VulkanRtScene scene = cache.Scene;
							if (scene == null)
							{
								continue;
							}
							// The lease keeps the built scene alive for every batch of this request.
							using (scene.AcquireLease())
							{
								VulkanViewportEffectsGpu gpu = null;
								try
								{
									// The executor is constructed inside an RT submission; gpu is
									// set only if that submission ran.
									Action createExecutor = () => gpu = new VulkanViewportEffectsGpu(
										this, scene, request.Camera, request.MaterialImages, request.EnvironmentImages, request.Uniform);
									while (IsCurrent() && !TryRunRtSubmission(createExecutor))
									{
										await Task.Delay(2).ConfigureAwait(false);
									}
									// gpu stays null when the request went stale first; continue
									// still releases the lease and the request.
									if (gpu == null)
									{
										continue;
									}
									// Index 0 sizes shadow/reflection tiles and index 1 sizes AO
									// tiles, so each stage adapts from its own timings.
									ViewportEffectsBatchSizer[] sizers = { new ViewportEffectsBatchSizer(), new ViewportEffectsBatchSizer() };
									while (IsCurrent())
									{
										// When no batch can start, the controller is moved to the
										// ground stage for this generation and asked again;
										// failing both ends this request.
										if (!state.Controller.TryBeginBatch(out ViewportEffectsBatchToken batchToken)
											&& (!state.Controller.TryBeginGroundStage(request.Generation) || !state.Controller.TryBeginBatch(out batchToken)))
										{
											break;
										}
										try
										{
											bool aoStage = state.Controller.IsAoStage;
											string stageName = aoStage ? "AO" : "Shadows/Reflections";
											uint completedSamples = (uint)state.Controller.CompletedSamples;
											// The shadow/reflection stage traces with AO switched
											// off.
											ViewportEffectsOptions options = aoStage
												? request.Options
												: request.Options with { AmbientOcclusionMode = ViewportAmbientOcclusionMode.Off };
											// Zero samples means the stage has nothing left, so
											// the token is given back.
											int samples = ViewportIdleEffectsController.SamplesInNextPass(options, (int)completedSamples);
											if (samples == 0)
											{
												state.Controller.CancelBatch(batchToken);
												break;
											}
											bool shadowReflectionStageNext = request.Options.TraceShadowReflectionStage;
											ViewportEffectsBatchSizer sizer = sizers[aoStage ? 1 : 0];
											// AO traces only request.AoRegion; the other stage
											// covers the whole image from the origin.
											EffectsDispatchRegion region = aoStage
												? request.AoRegion
												: new EffectsDispatchRegion(0u, 0u, request.Uniform.Dimensions.X, request.Uniform.Dimensions.Y);
											// row is the offset inside the region and moves forward by each batch
											// height.
											uint row = 0u;
											while (row < region.Height && IsCurrent())
											{
												// Tile sizes are adapted from measured GPU time and capped by the
												// device's maximum ray dispatch invocations.
												ViewportEffectsTileBatch tile = sizer.Next(region.Width, region.Height, row, RtPipelineProperties.MaxRayDispatchInvocationCount);
												// Tile rows are translated into image rows: with
												// region Y 100 and tile Y 32 the batch starts at row
												// 132.
												ViewportEffectsTileBatch batch = new ViewportEffectsTileBatch(region.X, region.Y + tile.Y, tile.Width, tile.Height, tile.TileHeight);
												while (IsCurrent() && !gpu.TrySubmitTileBatch(aoStage, batch, completedSamples, (uint)samples))
												{
													await Task.Delay(1).ConfigureAwait(false);
												}
												// Waits in 20 ms slices until the batch is finished, so timings and
												// buffers are read only after completion.
												while (!gpu.WaitForCompletion(20000000ul))
												{
												}
												// The completion wait runs even after the request
												// goes stale, so no batch is left in flight when
												// rows advance or the loop exits.
												row += batch.Height;
												double batchMilliseconds = gpu.LastGpuMilliseconds;
												// Only positive, finite timings feed the sizer and
												// the reported batch time.
												if (batchMilliseconds > 0d && double.IsFinite(batchMilliseconds))
												{
													sizer.Observe(batch, batchMilliseconds);
													lock (state.Sync)
													{
														state.LastBatchMilliseconds = batchMilliseconds;
													}
												}
											}
											if (!IsCurrent())
											{
												state.Controller.CancelBatch(batchToken);
												break;
											}

											VulkanViewportEffectsResult result = null;
											// When the controller wants a snapshot, it is
											// published, waited for and taken; a missing result
											// throws and cancels the batch through the catch
											// below.
											if (state.Controller.ShouldPublishBatch(batchToken, samples))
											{
												while (IsCurrent() && !gpu.TryPublish(request.Options.TraceAmbientOcclusion, true))
												{
													await Task.Delay(1).ConfigureAwait(false);
												}
												while (!gpu.WaitForCompletion(20000000ul))
												{
												}
												if (!IsCurrent())
												{
													state.Controller.CancelBatch(batchToken);
													break;
												}
												result = gpu.TakePublishedResult();
												if (result == null)
												{
													throw new InvalidOperationException("RT publication completed without a result.");
												}
											}

											if (!IsCurrent())
											{
												result?.Dispose();
												state.Controller.CancelBatch(batchToken);
												break;
											}
											// A batch the controller refuses to complete is
											// discarded along with its snapshot.
											if (!state.Controller.CompleteBatch(batchToken, samples))
											{
												result?.Dispose();
												break;
											}
											// Currency is checked again under the lock, so a stale
											// result is never swapped in; the replaced Ready
											// snapshot is disposed.
											lock (state.Sync)
											{
												if (!IsCurrent())
												{
													result?.Dispose();
													break;
												}
												if (result != null)
												{
													state.Ready?.Dispose();
													state.Ready = result;
												}
												// For example, "Refining AO: 16/64 samples" while
												// refining, or the "Complete" text once no
												// refinement is needed.
												state.Status = state.Controller.NeedsRefinement
													? $"Refining {stageName}: {state.Controller.CompletedSamples}/{request.Options.SampleLimit} samples"
														+ (!aoStage && request.Options.TraceAmbientOcclusion ? "; AO complete" : "")
													: aoStage && shadowReflectionStageNext
														? "AO complete; object/ground shadows and reflections are next"
														: $"Complete: {request.Options.SampleLimit} samples per enabled effect";
											}
											if (result != null)
											{
												// The repaint is requested outside the lock and only
												// when a new snapshot was stored.
												RequestEffectsRepaint(state, "complete AO/shadows/reflections snapshot");
											}
										}
										catch
										{
											// Any exception gives the batch token back before it
											// propagates to the failure handler.
											state.Controller.CancelBatch(batchToken);
											throw;
										}
									}
								}
								finally
								{
									// The executor is disposed only after its GPU work is finished.
									if (gpu != null)
									{
										try
										{
											while (!gpu.WaitForCompletion(20000000ul))
											{
											}
										}
										finally
										{
											gpu.Dispose();
										}
									}
								}
							}
						}
						finally
						{
							request.Dispose();
						}
					}
				}
				catch (OperationCanceledException) when (state.Stop.IsCancellationRequested)
				{
				}
				catch (Exception ex)
				{
					// A failure records the last key and options, resets the controller to an
					// empty state and reports the message or device loss.
					lock (state.Sync)
					{
						state.FailureKey = state.LastKey;
						state.FailureOptions = state.Options;
						state.Controller.UpdateState(0ul, state.Options, false, 0);
						state.Status = IsDeviceLost
							? DeviceLostStatus
							: "Ray-traced effects unavailable: " + ex.Message;
					}
					RequestEffectsRepaint(state, "refinement failure");
				}
			}
			catch (Exception ex)
			{
				pending = ex;
			}
			// Cancellation or an exception can leave a build running, so it is cancelled and
			// polled to completion; errors while draining are ignored.
			cache.CancelPendingBuild();

			try
			{
				while (!cache.Poll())
				{
					await Task.Delay(1).ConfigureAwait(false);
				}
			}
			catch (Exception)
			{
			}

			// On device loss, the request, displayed snapshot and repaint are all cleared.
			if (IsDeviceLost)
			{
				lock (state.Sync)
				{
					state.Controller.UpdateState(0ul, state.Options, false, 0);
					ClearEffectsRequest(state);
					state.Displayed?.Dispose();
					state.Displayed = null;
					state.Repaint = null;
					state.Status = DeviceLostStatus;
				}
			}
			if (pending != null)
			{
				// Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
				ExceptionDispatchInfo.Capture(pending).Throw();
			}
		}
		finally
		{
            cache.Dispose();
		}
	}

	/// <summary>
	/// Bundles the handles of one GPU resource release with the ReadyFrame number it is tagged
	/// with.
	/// </summary>
	private struct DeferredGpuFree
	{
		public ulong ReadyFrame;
		public Silk.NET.Vulkan.Buffer Buffer;
		public VulkanMemoryAllocation Allocation;
		public bool IsBufferAllocation;
		public DescriptorSet DescriptorSet;
		public DescriptorPool DescriptorPool;
		public DescriptorCacheKind DescriptorKind;
		public Image Image;
		public ImageView ImageView;
	}

	/// <summary>
	/// None is zero, so a default DeferredGpuFree carries no descriptor kind.
	/// </summary>
	public enum DescriptorCacheKind : int
	{
		None = 0,
		MeshFlags,
		PrimitiveRecords,
		Texture
	}

	/// <summary>
	/// Raster is zero and is the default value of this enum.
	/// </summary>
	internal enum GpuWorkKind : int
	{
		Raster = 0,
		HardwareRayTracing,
		Picking,
		ResourceMutation
	}

	/// <summary>
	/// Ten groups of four floats, 160 bytes in sequential layout; the fourth slot of each group
	/// carries a scalar such as reflectivity, transparency or cell size.
	/// </summary>
	private struct RtCameraPushConstants
	{
		public float CamPosX;
		public float CamPosY;
		public float CamPosZ;
		public float CamPosW;
		public float CamRightX;
		public float CamRightY;
		public float CamRightZ;
		public float CamRightW;
		public float CamUpX;
		public float CamUpY;
		public float CamUpZ;
		public float CamUpW;
		public float CamForwardX;
		public float CamForwardY;
		public float CamForwardZ;
		public float CamForwardW;
		public float CamParamsX;
		public float CamParamsY;
		public float CamParamsZ;
		public float CamParamsW;
		public float SphereColorR;
		public float SphereColorG;
		public float SphereColorB;
		public float SphereReflectivity;
		public float GlassColorR;
		public float GlassColorG;
		public float GlassColorB;
		public float GlassTransparency;
		public float GroundColorR;
		public float GroundColorG;
		public float GroundColorB;
		public float GroundReflectivity;
		public float Checker0R;
		public float Checker0G;
		public float Checker0B;
		public float CheckerCellSize;
		public float Checker1R;
		public float Checker1G;
		public float Checker1B;
		public float CheckerShadowStrength;
	}
}
