/*
 * Nested private records hold an animation sequence as plain data: a versioned header with frame
 * rate and length, its tracks, camera compositions with keyframes, and an optional camera up lock.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

using Teltazo.VPGATopLevelObjects.Animation;
using ActiproSoftware.UI.Avalonia.Controls.Bars;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor{
	private sealed partial record TrackTransfer;
	private sealed record SceneCameraLinkTransfer(Guid Id,Guid DocumentId,Guid CameraId);
	/// <summary>
	/// SceneCamera defaults to null, so a composition can be built without a scene camera link.
	/// </summary>
	private sealed record CompositionTransfer(Guid Id,string Name,List<KeyframeTransfer> Keys,SceneCameraLinkTransfer? SceneCamera=null);
	private sealed record CameraUpTransfer(Guid Id,IwCameraVector Direction);
	private sealed partial record SequenceTransfer(
		int Version,Guid DocumentId,int FramesPerSecond,double Length,
		List<TrackTransfer> Tracks,List<CompositionTransfer> CameraCompositions,
		CameraUpTransfer? CameraUpLock);
}
