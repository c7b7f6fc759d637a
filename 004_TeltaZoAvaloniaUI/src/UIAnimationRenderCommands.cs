/*
 * Opens a render window for an animation sequence and runs a frame-by-frame render of it. RunAsync
 * checks the options, then records the render camera and each affected object's preview offset and
 * opacity. It hands an AnimationFrameRenderer callbacks that compute the camera for a given time,
 * pose the objects for that time and put them back. UI actions are turned off while frames render,
 * and the recorded state is restored afterwards even on failure. A remote render then waits for
 * frames to be collected, an MP4 may be encoded, and an anonymous summary is returned, with
 * progress spread over 0–85 for frames and 85–100 for video.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
namespace Teltazo.AvaloniaUI;

public static class UIAnimationRenderCommands {
	public static void Show(IwAnimationSequence sequence, ApplicationWindow? owner = null, Action<double>? applyObjectPreview = null, Action? restoreObjectPreview = null, double currentPlayheadTime = 0) {
		// Returns silently, with no window, when the sequence is gone or there is no open document
		// or render camera.
		if (sequence is null || sequence.IsDisposed || Global.OpenContext is null || Global.RenderCamera is null) return;
		var window = new WpfAnimationRenderWindow(sequence, applyObjectPreview, restoreObjectPreview, currentPlayheadTime);
		// An owner is set only while it is visible.
		if (owner is { IsVisible: true }) window.Owner = owner;
		window.Show();
	}

	public static Task<object> RenderAsync(IwAnimationSequence sequence, AnimationRenderOptions options, BlenderRenderSettings settings, Action<int, string>? progress, CancellationToken token)
		=> RunAsync(sequence, options, settings, progress, token, null);

	/// <summary>
	/// renderFrame is passed straight to the renderer; RenderAsync passes null.
	/// </summary>
	internal static async Task<object> RunAsync(IwAnimationSequence sequence, AnimationRenderOptions options, BlenderRenderSettings settings, Action<int, string>? progress, CancellationToken token, Func<BlenderRenderSettings, Action<int, string>?, CancellationToken, Task<string>>? renderFrame) {
		options.Validate(sequence, settings);
		var context = Global.OpenContext ?? throw new InvalidOperationException("No open document.");
		if (!ReferenceEquals(sequence.Parent, context.AnimationContainer) || Global.RenderCamera is null) throw new InvalidOperationException("Choose an animation and render camera in the current document.");
		var controller = context.ExistingCommandModeController ?? throw new InvalidOperationException("Command controller is unavailable.");
		var previousActionsDisabled = controller.UIActionsTurnedOff;
		var camera = IwCameraPose.Capture(Global.RenderCamera.MakeCopyOfCameraDefinition());
		// Single and Guid.Parse throw on a missing, duplicate or malformed composition id, before
		// any state is changed.
		var composition = options.CameraSource == "Composition" ? sequence.CameraCompositions.Single(c => c.UniqueGUID == Guid.Parse(options.CameraCompositionId!)) : null;
		AnimationObjectReferences.Refresh(sequence, context, true);
		var animatedIds = sequence.ObjectTracks.SelectMany(t => t.ObjectIds).ToHashSet();
		// Objects that still carry a preview offset or opacity are included even if no track
		// animates them, so every frame resets them too.
		var objects = context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>().Where(o => animatedIds.Contains(o.UniqueGUID) || o.HasAnimationPreview || o.AnimationPreviewOpacity != 1).ToArray();
		// The offset is recorded only when a preview exists, so restoring writes null for objects
		// that had none.
		var previous = objects.Select(o => (o, o.HasAnimationPreview ? (IwAxis2Placement?)o.AnimationPreviewDelta : null, o.AnimationPreviewOpacity)).ToArray();
		var range = options.Range(sequence);
		var remote = options.Remote ? RemoteRenderPreferences.Load() : null;
		if (remote is not null) {
			remote.Enabled = true;
			remote.TurntableEnabled = true;
			remote.QueueDirectory = options.QueueDirectory;
		}
		// Frame progress blends the finished frames with the current frame's percent, clamped to
		// 0–100; frame index 2 of 10 at 50% gives (int)(85 × 2.5 / 10) = 21.
		var renderer = new AnimationFrameRenderer(sequence, new AnimationFrameRenderer.Request(settings.RenderEngineId, settings, options.OutputParentDirectory, remote, options.FramesPerSecond, sequence.Length, range, options.MotionBlur ? options.TemporalSamples : 1, options.CameraSource), time => {
			// If key or composition evaluation yields null, the captured camera is used; a
			// disabled camera track also falls back to it.
			var source = options.CameraSource == "AnimationKeys" && sequence.CameraTrack is { Enabled: true } ? IwCameraAnimation.Evaluate(sequence.CameraKeys, time, false) ?? camera : options.CameraSource == "Composition" ? sequence.ApplyCameraUp(composition!.Evaluate(time)) ?? camera : camera;
			return source;
		}, time => {
			var deltas = ObjectTransformAnimation.EvaluatePreviewDeltas(sequence, context, time);
			var opacities = IwObjectOpacityAnimation.Evaluate(sequence, time);
			foreach (var o in objects) {
				// An object absent from this time's deltas or opacities gets null, clearing its
				// override for that frame.
				o.SetAnimationPreviewDelta(deltas.TryGetValue(o.UniqueGUID, out var delta) ? delta : null);
				o.SetAnimationPreviewOpacity(opacities.TryGetValue(o.UniqueGUID, out var opacity) ? opacity : null);
			}
			Global.RepaintAllViews();
		}, () => {
			foreach (var item in previous) {
				if (item.o.IsDisposed) continue;
				item.o.SetAnimationPreviewDelta(item.Item2);
				// An opacity of exactly 1 is restored as null rather than stored as an override.
				item.o.SetAnimationPreviewOpacity(item.AnimationPreviewOpacity == 1 ? null : item.AnimationPreviewOpacity);
			}
		}, (index, count, frame, percent, text) => progress?.Invoke((int)(85d * (index + Math.Clamp(percent, 0, 100) / 100d) / count), text), update => progress?.Invoke(0, "Submitting remote animation"), renderFrame);
		string? output = null;
		// Cancellation gets its own catch; any other failure records "Failed" and is rethrown with
		// the output directory added.
		try {
			controller.UIActionsTurnedOff = true;
			// For a remote render, local offsets and opacities are cleared before submitting.
			if (options.Remote) foreach (var o in objects) { o.SetAnimationPreviewDelta(null); o.SetAnimationPreviewOpacity(null); }
			try { output = await renderer.RenderAsync(token); }
			finally { foreach (var item in previous) if (!item.o.IsDisposed) { item.o.SetAnimationPreviewDelta(item.Item2); item.o.SetAnimationPreviewOpacity(item.AnimationPreviewOpacity == 1 ? null : item.AnimationPreviewOpacity); } controller.UIActionsTurnedOff = previousActionsDisabled; Global.RepaintAllViews(); }
			if (options.Remote) {
				// Collection progress stays within 0–85, scaled by frames saved over the range's
				// frame count.
				await RenderCompanionHost.FollowCollectionAsync(output, p => progress?.Invoke((int)(85d * p.SavedFrames / range.FrameCount), $"Collected {p.SavedFrames}/{range.FrameCount} frames"), token);
				renderer.MarkCollected(range.FrameCount);
			}
			token.ThrowIfCancellationRequested();
			string? video = null;
			if (options.CreateMp4) {
				video = Path.Combine(output, "Animation.mp4");
				// Encoder percent maps to 85–100; 60% gives 85 + 9 = 94.
				await TurntableVideoEncoder.CreateMp4AtPathAsync(output, video, options.FramesPerSecond, (p, t) => progress?.Invoke(85 + (int)(.15 * p), t), token);
			}
			token.ThrowIfCancellationRequested();
			renderer.SaveStatus("Complete", null);
			var result = settings.GetResolvedResolution();
			return new { SequenceId = sequence.UniqueGUID, OutputDirectory = output, VideoPath = video, Width = result.Item1, Height = result.Item2, FramesPerSecond = options.FramesPerSecond, FrameCount = range.FrameCount, Remote = options.Remote, StartTime = range.TimeAt(0), EndTime = range.TimeAt(range.FrameCount - 1), Engine = settings.RenderEngineId };
		} catch (OperationCanceledException) {
			if (options.Remote && output is not null) {
				// A failed remote cancellation throws from inside this catch, so the "Cancelled"
				// status below is not saved.
				try { await RenderCompanionHost.CancelCollectionAsync(output); } catch (Exception exception) { throw new InvalidOperationException("Cancellation requested, but remote cancellation failed. Output: " + output, exception); }
			}
			renderer.SaveStatus("Cancelled", null);
			// The original cancellation is rethrown unwrapped; the sibling catch below does not
			// see it.
			throw;
		} catch (Exception exception) { renderer.SaveStatus("Failed", exception.Message); throw new InvalidOperationException(exception.Message + (renderer.OutputDirectory is null ? "" : " Output: " + renderer.OutputDirectory), exception); }
	}
}
