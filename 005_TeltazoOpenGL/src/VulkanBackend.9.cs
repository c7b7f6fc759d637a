using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Silk.NET.Vulkan;

namespace Teltazo.OpenGL;

public partial class VulkanBackend
{
	private partial struct aj : IAsyncStateMachine
	{
		/// <summary>
		/// Resumable loop that refines ray-traced effects for one request at a time until the
		/// device is lost, effects are stopping or Stop is cancelled. A negative resumeState means
		/// a fresh pass through a block; states 0 to 8 each name the single await point to resume
		/// at, and every block skips its setup when resuming.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			int resumeState = gi;
			VulkanBackend backend = gk;
			try
			{
				if (resumeState < 0)
				{
					gl = new ae();
					gl.fu = gk;
					gl.state = state;
					go = new VulkanRtSceneCache(backend);
				}
				try
				{
					if (resumeState != 8)
					{
						if (resumeState < 0)
						{
							gp = null;
							gq = 0;
						}
						try
						{
							try
							{
								// A resumed state must re-enter the loop body even if a stop
								// condition became true while it was suspended, so its awaiter
								// result is consumed and its cleanup runs.
								while (resumeState >= 0 || (!backend.IsDeviceLost && !backend._viewportEffectsStopping && !gl.state.Stop.IsCancellationRequested))
								{
									if (resumeState <= 0)
									{
										ConfiguredTaskAwaitable<bool>.ConfiguredTaskAwaiter wakeAwaiter;
										if (resumeState == 0)
										{
											wakeAwaiter = gr;
											gr = default;
											resumeState = gi = -1;
										}
										else
										{
											gm = new af();
											gm.fx = gl;
											// The wait times out after 100 ms so device loss and
											// the stopping flag are rechecked even when Wake is
											// never signalled.
											wakeAwaiter = gm.fx.state.Wake.WaitAsync(100, gm.fx.state.Stop.Token).ConfigureAwait(false).GetAwaiter();
											if (!wakeAwaiter.IsCompleted)
											{
												resumeState = gi = 0;
												gr = wakeAwaiter;
												gj.AwaitUnsafeOnCompleted(ref wakeAwaiter, ref this);
												return;
											}
										}
										// A false result is a timeout with no wake signal, so the
										// loop goes back to waiting.
										if (!wakeAwaiter.GetResult())
										{
											continue;
										}
										if (backend.IsDeviceLost || backend._viewportEffectsStopping)
										{
											break;
										}
										lock (gm.fx.state.Sync)
										{
											// The request is retained under Sync so it stays alive
											// while the caller may replace it; the finally at the
											// end of the iteration releases that retain.
											gm.request = gm.fx.state.Request?.Retain();
										}
										if (gm.request == null)
										{
											continue;
										}
										gs = gm.request;
									}
									try
									{
										if (resumeState < 0)
										{
											gn = new ag();
											gn.fz = gm;
										}
										else if (resumeState == 1)
										{
											resumeState = -1;
											ResumeDelay();
										}
										if (resumeState < 0)
										{
											while (gn.fz.fy())
											{
												// Batches are paced by the controller; the wait is
												// capped at 50 ms so a cancelled request or a new
												// request is noticed quickly.
												int waitMilliseconds = gn.fz.fx.state.Controller.MillisecondsUntilNextBatch;
												if (waitMilliseconds <= 0)
												{
													break;
												}
												// SuspendOnDelay returns true only when the delay is
												// still pending; the state number passed in is where
												// MoveNext resumes.
												if (SuspendOnDelay(Task.Delay(Math.Min(50, waitMilliseconds), gn.fz.fx.state.Stop.Token), 1))
												{
													resumeState = 1;
													return;
												}
											}
											if (!gn.fz.fy())
											{
												continue;
											}
										}

										if (resumeState == 2)
										{
											resumeState = -1;
											ResumeDelay();
										}
										if (resumeState < 0)
										{
											while (gn.fz.fy())
											{
												// The submission delegate is cached so retries do
												// not allocate a new Action every 2 ms.
												Action submission = gn.fz.fx.fv;
												if (submission == null)
												{
													submission = gn.fz.fx.fv = new Action(gn.fz.fx.fw);
												}
												// Submission can be refused while other GPU work
												// holds the queue, so it is retried every 2 ms until
												// accepted or the request is no longer current.
												if (backend.TryRunRtSubmission(submission))
												{
													break;
												}
												if (SuspendOnDelay(Task.Delay(2), 2))
												{
													resumeState = 2;
													return;
												}
											}
											if (!gn.fz.fy())
											{
												continue;
											}
											lock (gn.fz.fx.state.Sync)
											{
												gn.fz.fx.state.Status = "Building live-scene ray-tracing cache";
											}
										}

										if (resumeState == 3)
										{
											resumeState = -1;
											ResumeDelay();
										}
										if (resumeState < 0)
										{
											// Only one cache build can be started at a time; keep
											// retrying until this scene's build is accepted.
											while (gn.fz.fy() && !go.TryBeginBuild(gn.fz.request.Scene))
											{
												if (SuspendOnDelay(Task.Delay(2), 3))
												{
													resumeState = 3;
													return;
												}
											}
											if (!gn.fz.fy())
											{
												// A superseded request must not leave a queued build
												// behind, or the next request would wait on it.
												go.CancelPendingBuild();
											}
										}

										if (resumeState == 4)
										{
											resumeState = -1;
											ResumeDelay();
										}
										if (resumeState < 0)
										{
											while (true)
											{
												// Cancellation is requested on every poll while
												// superseded, because Poll must still report the
												// build as finished before the cache can be reused.
												if (!gn.fz.fy())
												{
													go.CancelPendingBuild();
												}
												if (go.Poll())
												{
													break;
												}
												if (SuspendOnDelay(Task.Delay(2), 4))
												{
													resumeState = 4;
													return;
												}
											}
											if (!gn.fz.fy())
											{
												continue;
											}
											gn.scene = go.Scene;
											if (gn.scene == null)
											{
												continue;
											}
											// The lease keeps the built scene alive for every
											// batch of this request; the finally below releases
											// it.
											gt = gn.scene.AcquireLease();
										}

										try
										{
											if (resumeState < 0)
											{
												gn.gpu = null;
											}
											try
											{
												if (resumeState == 5)
												{
													resumeState = -1;
													ResumeDelay();
												}
												if (resumeState < 0)
												{
													while (gn.fz.fy())
													{
														Action executorSubmission = gn.ga;
														if (executorSubmission == null)
														{
															executorSubmission = gn.ga = new Action(gn.gb);
														}
														if (backend.TryRunRtSubmission(executorSubmission))
														{
															break;
														}
														if (SuspendOnDelay(Task.Delay(2), 5))
														{
															resumeState = 5;
															return;
														}
													}
													// A null gpu after the submission loop means no
													// executor was created, usually because the request
													// was superseded, so nothing is dispatched.
													if (gn.gpu == null)
													{
														continue;
													}
													// One sizer for each stage (index 0
													// shadows/reflections, 1 AO) so timing from one
													// stage does not size tiles for the other.
													gv = new ViewportEffectsBatchSizer[] { new ViewportEffectsBatchSizer(), new ViewportEffectsBatchSizer() };
													gw = Stopwatch.StartNew();
												}

												while (resumeState >= 0 || gn.fz.fy())
												{
													// When no batch is available, the controller may be
													// advancing to the ground stage; the batch is tried
													// again once only after that stage starts.
													if (resumeState < 0
														&& !gn.fz.fx.state.Controller.TryBeginBatch(out gx)
														&& (!gn.fz.fx.state.Controller.TryBeginGroundStage(gn.fz.request.Generation) || !gn.fz.fx.state.Controller.TryBeginBatch(out gx)))
													{
														break;
													}
													try
													{
														VulkanViewportEffectsResult result = null;
														bool publish = resumeState == 7;
														if (resumeState != 7)
														{
															if (resumeState < 0)
															{
																gy = gn.fz.fx.state.Controller.IsAoStage;
																gz = gy ? "AO" : "Shadows/Reflections";
																ha = (uint)gn.fz.fx.state.Controller.CompletedSamples;
																ViewportEffectsOptions options;
																if (!gy)
																{
																	ViewportEffectsOptions shadowOptions = gn.fz.request.Options;
																	// The shadow/reflection stage traces with AO
																	// disabled so AO samples accumulated in the earlier
																	// stage are not retraced.
																	shadowOptions.AmbientOcclusionMode = ViewportAmbientOcclusionMode.Off;
																	options = shadowOptions;
																}
																else
																{
																	options = gn.fz.request.Options;
																}
																hb = ViewportIdleEffectsController.SamplesInNextPass(options, (int)ha);
																// Zero samples means the sample limit was reached;
																// the reserved batch is returned before leaving.
																if (hb == 0)
																{
																	gn.fz.fx.state.Controller.CancelBatch(gx);
																	break;
																}
																hc = gn.fz.request.Options.TraceShadowReflectionStage;
																hd = gy ? 1 : 0;
																he = gy
																	? gn.fz.request.AoRegion
																	: new EffectsDispatchRegion(0u, 0u, gn.fz.request.Uniform.Dimensions.X, gn.fz.request.Uniform.Dimensions.Y);
																hf = 0u;
															}

															bool resumedSubmit = resumeState == 6;
															if (resumedSubmit)
															{
																resumeState = -1;
																ResumeDelay();
															}
															while (resumedSubmit || (hf < he.Height && gn.fz.fy()))
															{
																if (!resumedSubmit)
																{
																	// Tile sizes are adapted from measured GPU time and
																	// capped by the device's maximum ray dispatch
																	// invocations; hf is the row offset inside the
																	// region and moves forward by each batch height.
																	ViewportEffectsTileBatch tile = gv[hd].Next(he.Width, he.Height, hf, backend.RtPipelineProperties.MaxRayDispatchInvocationCount);
																	hg = new ViewportEffectsTileBatch(he.X, he.Y + tile.Y, tile.Width, tile.Height, tile.TileHeight);
																}
																resumedSubmit = false;
																while (gn.fz.fy() && !gn.gpu.TrySubmitTileBatch(gy, hg, ha, (uint)hb))
																{
																	if (SuspendOnDelay(Task.Delay(1), 6))
																	{
																		resumeState = 6;
																		return;
																	}
																}
																// Waits in 20 ms (20,000,000 ns) slices until the
																// batch is finished, so timings and buffers are read
																// only after completion.
																while (!gn.gpu.WaitForCompletion(20000000ul))
																{
																}
																hf += hg.Height;
																double batchMilliseconds = gn.gpu.LastGpuMilliseconds;
																// Zero, negative or non-finite timings are dropped
																// so they cannot skew the batch sizer.
																if (batchMilliseconds > 0d && double.IsFinite(batchMilliseconds))
																{
																	gv[hd].Observe(hg, batchMilliseconds);
																	lock (gn.fz.fx.state.Sync)
																	{
																		gn.fz.fx.state.LastBatchMilliseconds = batchMilliseconds;
																	}
																}
															}
															if (!gn.fz.fy())
															{
																gn.fz.fx.state.Controller.CancelBatch(gx);
																break;
															}
															// Publishing reads back a snapshot, so it runs only
															// on the batches the controller selects, not after
															// every tile batch.
															publish = gn.fz.fx.state.Controller.ShouldPublishBatch(gx, hb);
														}

														if (publish)
														{
															if (resumeState == 7)
															{
																resumeState = -1;
																ResumeDelay();
															}
															while (gn.fz.fy() && !gn.gpu.TryPublish(gn.fz.request.Options.TraceAmbientOcclusion, true))
															{
																if (SuspendOnDelay(Task.Delay(1), 7))
																{
																	resumeState = 7;
																	return;
																}
															}
															while (!gn.gpu.WaitForCompletion(20000000ul))
															{
															}
															if (!gn.fz.fy())
															{
																gn.fz.fx.state.Controller.CancelBatch(gx);
																break;
															}
															result = gn.gpu.TakePublishedResult();
															if (result == null)
															{
																// A completed publication must always produce a
																// result; a missing one counts as a failure and is
																// sent to the outer handler.
																throw new InvalidOperationException("RT publication completed without a result.");
															}
														}

														if (!gn.fz.fy())
														{
															result?.Dispose();
															gn.fz.fx.state.Controller.CancelBatch(gx);
															break;
														}
														// If the controller rejects the batch, for example
														// after its state was reset, the snapshot is
														// discarded instead of shown.
														if (!gn.fz.fx.state.Controller.CompleteBatch(gx, hb))
														{
															result?.Dispose();
															break;
														}
														lock (gn.fz.fx.state.Sync)
														{
															// The request is checked again under Sync so a
															// snapshot from a superseded request cannot replace
															// Ready after the swap.
															if (!gn.fz.fy())
															{
																result?.Dispose();
																break;
															}
															if (result != null)
															{
																// Ready owns its result; the previous snapshot is
																// disposed when replaced.
																gn.fz.fx.state.Ready?.Dispose();
																gn.fz.fx.state.Ready = result;
															}
															gn.fz.fx.state.Status = gn.fz.fx.state.Controller.NeedsRefinement
																? $"Refining {gz}: {gn.fz.fx.state.Controller.CompletedSamples}/{gn.fz.request.Options.SampleLimit} samples"
																	+ (!gy && gn.fz.request.Options.TraceAmbientOcclusion ? "; AO complete" : "")
																: gy && hc
																	? "AO complete; object/ground shadows and reflections are next"
																	: $"Complete: {gn.fz.request.Options.SampleLimit} samples per enabled effect";
														}
														if (result != null)
														{
															backend.RequestEffectsRepaint(gn.fz.fx.state, "complete AO/shadows/reflections snapshot");
														}
														gz = null;
													}
													catch
													{
														// Any failure returns the reserved batch to the
														// controller before the exception moves outward.
														gn.fz.fx.state.Controller.CancelBatch(gx);
														throw;
													}
												}
												gv = null;
												gw = null;
											}
											finally
											{
												// The executor is disposed only after its GPU work
												// is finished, and never when the method is only
												// suspending at an await.
												if (resumeState < 0 && gn.gpu != null)
												{
													try
													{
														while (!gn.gpu.WaitForCompletion(20000000ul))
														{
														}
													}
													finally
													{
														gn.gpu.Dispose();
													}
												}
											}
										}
										finally
										{
											if (resumeState < 0 && gt != null)
											{
												gt.Dispose();
											}
										}
										gn = null;
										gt = null;
									}
									finally
									{
										if (resumeState < 0 && gs != null)
										{
											((IDisposable)gs).Dispose();
										}
									}
									gs = null;
									gm = null;
								}
							}
							catch (OperationCanceledException) when (gl.state.Stop.IsCancellationRequested)
							{
							}
							catch (Exception ex)
							{
								lock (gl.state.Sync)
								{
									// The failing key and options are recorded and the controller
									// is reset so the same configuration is not retried until
									// something changes.
									gl.state.FailureKey = gl.state.LastKey;
									gl.state.FailureOptions = gl.state.Options;
									gl.state.Controller.UpdateState(0ul, gl.state.Options, false, 0);
									gl.state.Status = backend.IsDeviceLost
										? backend.DeviceLostStatus
										: "Ray-traced effects unavailable: " + ex.Message;
								}
								backend.RequestEffectsRepaint(gl.state, "refinement failure");
							}
						}
						catch (Exception ex)
						{
							// The exception is held until the pending cache build has been
							// cancelled and drained, then thrown again with its original stack.
							gp = ex;
						}
						go.CancelPendingBuild();
					}

					try
					{
						if (resumeState == 8)
						{
							resumeState = -1;
							ResumeDelay();
						}
						// The cache must finish any in-flight build before it is disposed; errors
						// while draining are ignored so they cannot hide the original failure.
						while (!go.Poll())
						{
							if (SuspendOnDelay(Task.Delay(1), 8))
							{
								resumeState = 8;
								return;
							}
						}
					}
					catch (Exception)
					{
					}

					// After device loss every displayed result and pending request is cleared,
					// because their GPU resources are no longer valid.
					if (backend.IsDeviceLost)
					{
						lock (gl.state.Sync)
						{
							gl.state.Controller.UpdateState(0ul, gl.state.Options, false, 0);
							VulkanBackend.ClearEffectsRequest(gl.state);
							gl.state.Displayed?.Dispose();
							gl.state.Displayed = null;
							gl.state.Repaint = null;
							gl.state.Status = backend.DeviceLostStatus;
						}
					}
					if (gp is Exception pending)
					{
						ExceptionDispatchInfo.Capture(pending).Throw();
					}
					gp = null;
				}
				finally
				{
					if (resumeState < 0 && go != null)
					{
						((IDisposable)go).Dispose();
					}
				}
			}
			catch (Exception exception)
			{
				gi = -2;
				gl = null;
				gj.SetException(exception);
				return;
			}
			gi = -2;
			gl = null;
			gj.SetResult();
		}

		/// <summary>
		/// Suspends on the delay when it is pending and records resumeAt as the state to resume in;
		/// when it has already finished it completes inline and returns false.
		/// </summary>
		private bool SuspendOnDelay(Task delay, int resumeAt)
		{
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = delay.ConfigureAwait(false).GetAwaiter();
			if (awaiter.IsCompleted)
			{
				awaiter.GetResult();
				return false;
			}
			gi = resumeAt;
			gu = awaiter;
			gj.AwaitUnsafeOnCompleted(ref awaiter, ref this);
			return true;
		}

		/// <summary>
		/// Consumes the stored awaiter after a resume, so faults or cancellation from the delay are
		/// raised at that point.
		/// </summary>
		private void ResumeDelay()
		{
			ConfiguredTaskAwaitable.ConfiguredTaskAwaiter awaiter = gu;
			gu = default;
			gi = -1;
			awaiter.GetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			gj.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// A resource release held back until ReadyFrame, so GPU work still in flight never uses a
	/// freed buffer, descriptor set or image.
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

	public enum DescriptorCacheKind : int
	{
		None = 0,
		MeshFlags,
		PrimitiveRecords,
		Texture
	}

	internal enum GpuWorkKind : int
	{
		Raster = 0,
		HardwareRayTracing,
		Picking,
		ResourceMutation
	}

	/// <summary>
	/// Field order and the four-float groups set the push-constant layout that the shaders read;
	/// reordering fields or removing padding W members breaks that layout.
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
