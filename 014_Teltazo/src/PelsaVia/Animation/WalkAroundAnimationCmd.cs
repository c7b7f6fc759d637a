/*
 * Builds an undoable command that adds a camera orbit around the visible movable objects. Create
 * checks the editor state and settings, then rotates the starting eye about an up axis through a
 * center once for each angle. It splits large angle steps into extra keyframes and places the
 * times after any existing camera keys. ExecuteFirst writes the compositions, keyframes, scene
 * cameras and up lock, and stores the composition archives. RestoreRelated needs those archives,
 * so it can only run after ExecuteFirst.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;
namespace Teltazo.PelsaVia.Animation;

internal sealed class WalkAroundAnimationCmd : TrackStructureAnimationCommand
{
	private readonly PlatformContext context;
	private readonly CameraSpec[] cameras;
	private readonly Sample[] samples;
	/// <summary>
	/// The up field is the lock applied on execute and redo, and previousUp is the one restored on
	/// undo; null for either means no lock.
	/// </summary>
	private readonly IwCameraVector? up, previousUp;
	/// <summary>
	/// Reuses the existing lock's GUID, or a fresh one, so a lock recreated across undo and redo
	/// keeps one identity.
	/// </summary>
	private readonly Guid upId;
	private AnimationTrackArchive[] compositions;
	internal double Start => samples[0].Time;		internal IwVector3d Center { get; }		public static string GetCommandName() => "Walk Around";
	public static string GetToolTip() => "Add at least three evenly spaced cameras around the model from the starting view. Edit camera count, duration and times; existing object tracks and camera keys are preserved.";
	public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Turntable_24.png";
	public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/Turntable_32.png";
	private WalkAroundAnimationCmd(AnimationEditor editor, PlatformContext context, CameraSpec[] cameras, Sample[] samples, IwCameraVector? up, IwVector3d center)
		: base(editor, editor.Sequence.CameraTrack!)
	{
		this.context = context; this.cameras = cameras; this.samples = samples; this.up = up; Center = center;
		previousUp = editor.Sequence.CameraUpLock?.Direction;
		upId = editor.Sequence.CameraUpLock?.UniqueGUID ?? Guid.NewGuid();
	}

	internal static WalkAroundAnimationCmd Create(AnimationEditor editor, PlatformContext context, IwCameraPose initial, WalkAroundWindow.Settings settings, IwVector3d? orbitCenter = null)
	{
		if (!AnimationEditCommand.CanEdit(editor) || editor.Sequence.Parent?.Parent != context || context != Global.OpenContext) throw new InvalidDataException("Finish the current edit before creating Walk Around.");
		double[] angles = settings.Angles;
		if (angles.Length < 3 || angles.Any(angle => !double.IsFinite(angle))) throw new InvalidDataException("Specify at least three finite camera angles.");
		// The 1,000 limit counts the compositions already in the sequence plus the new ones.
		if (editor.Sequence.CameraCompositions.Count + angles.Length > 1_000) throw new InvalidDataException("The animation format supports 1,000 saved camera views per animation. Use fewer cameras or a separate animation.");
		var objects = context.GraphicObjContainer.GetVisibleGeomObjectsInTree(true).Where(item => !item.IsDisposed && item.IsMoveable).Select(item => item.UniqueGUID).Distinct().ToArray();
		if (objects.Length == 0) throw new InvalidDataException("Add an object before creating Walk Around.");
		var center = orbitCenter ?? AnimationEditor.MotionObjectCenter(context, objects, default);
		var up = editor.Sequence.CameraUpLock?.Direction;
		var axis = up is { } exact ? new IwVector3d(exact.X, exact.Y, exact.Z) : WorldUpAxisUtility.GetDirectionVector(context.UpDirection);
		var offset = new IwVector3d(initial.Eye.X, initial.Eye.Y, initial.Eye.Z) - center;
		// Rejects an eye lying on the axis, where every rotated position would collapse to the
		// same point; the tolerance scales with the eye's distance from the center.
		if ((offset - axis * offset.Dot(axis)).Length() <= Math.Max(1e-9, offset.Length() * 1e-8)) throw new InvalidDataException("Tilt the starting view away from directly above or below the model, then reopen Walk Around.");
		var view = new IwCameraVector(axis.x, axis.y, axis.z);
		var names = context.CameraContainer.Cameras.Select(c => c.Name).Concat(editor.Sequence.CameraCompositions.Select(c => c.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
		CameraSpec[] cameras = [.. angles.Select((angle, index) => {
			double radians = angle * Math.PI / 180;
			// This is Rodrigues' rotation of offset by the angle about axis, which keeps height
			// and distance only for a unit-length axis; for example, 90 puts the eye a quarter
			// turn around.
			var point = center + offset * Math.Cos(radians) + (axis * offset) * Math.Sin(radians) + axis * (axis.Dot(offset) * (1 - Math.Cos(radians)));
			// CopyMotionName picks a name that does not clash with the existing scene cameras and
			// compositions.
			return new CameraSpec(Guid.NewGuid(), Guid.NewGuid(), AnimationEditor.CopyMotionName($"Walk Around {index + 1}", names),
				initial.WithPoints(new IwCameraVector(point.x, point.y, point.z), new IwCameraVector(center.x, center.y, center.z)).WithUpVector(view, true));
		})];
		// Times must match the angles one to one, start at zero, rise strictly and end before
		// Duration; for example, angles 0,120,240 need times like 0,2,4 with a duration of 6.
		if (settings.Times.Length != angles.Length || settings.Times.Any(t => !double.IsFinite(t) || t < 0) || settings.Times[0] != 0
			|| settings.Times[^1] >= settings.Duration
			|| settings.Times.Zip(settings.Times.Skip(1), (a, b) => b > a).Any(valid => !valid))
			throw new InvalidDataException("Camera times must increase from zero and finish before the total duration.");
		var stops = angles.Select((angle, index) => (angle, index, time: settings.Times[index])).ToList();
		// Looping adds a closing stop at Duration that reuses camera index 0. When the angles do
		// not span whole turns, it continues to the next full turn: for 0,120,240, turn is 2/3 and
		// the stop is 360; for 0,-120,-240 it is -360.
		if (settings.Loop) {
			double end = angles[^1], beginning = angles[0], turn = (end - beginning) / 360;
			if (Math.Abs(turn - Math.Round(turn)) > 1e-9 || Math.Abs(turn) < 1e-9) {
				// The direction comes from the sign of the last non-zero step between angles,
				// falling back to positive when all angles are equal.
				double delta = Math.Sign(angles.Zip(angles.Skip(1), (a, b) => b - a).LastOrDefault(step => Math.Abs(step) > 1e-9));
				if (delta == 0) delta = 1;
				stops.Add((beginning + delta * 360 * (Math.Floor(delta * turn) + 1), 0, settings.Duration));
			}
			else stops.Add((end, 0, settings.Duration));
		}

		var track = new List<(double angle, int index, double time)> { (stops[0].angle, 0, 0) };
		for (int i = 1; i < stops.Count; i++) {
			double delta = stops[i].angle - stops[i - 1].angle;
			// Respect the authored absolute angles: long revolutions simply need more keyframes, never fewer actual turns.
			int parts = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / 90));
			// The limit counts the camera keys already in the sequence as well.
			if (track.Count + parts + editor.Sequence.CameraKeys.Count > 10_000) throw new InvalidDataException("This path exceeds the 10,000-keyframe limit. Reduce cameras or the number of revolutions.");
			// Each step is cut into pieces of at most 90 degrees, so 0 to 240 gives keys at 80,
			// 160 and 240. Only the last piece carries the stop's camera index, and the others get
			// -1.
			for (int part = 1; part <= parts; part++)
				track.Add((stops[i - 1].angle + delta * part / parts, part == parts ? stops[i].index : -1,
					stops[i - 1].time + (stops[i].time - stops[i - 1].time) * part / parts));
		}

		double frame = 1 / editor.Sequence.FramesPerSecond;
		// A new turntable may not overlap earlier motions.
		double start = editor.Sequence.CameraKeys.Count == 0 ? editor.SnapTime(editor.Time) : editor.SnapTime(Math.Max(editor.Time, editor.Sequence.CameraTrack.End + 1));
		if (!double.IsFinite(settings.Duration) || settings.Duration <= 0 || start + settings.Duration > 86_400) throw new InvalidDataException("Choose a duration that fits within the 24-hour animation limit.");
		// Every time is snapped to a frame except the looping end, which stays exactly at start
		// plus Duration. Camera stops reuse that camera's pose, and intermediate keys compute
		// theirs with ToView.
		var samples = track.Select(stop => new Sample(
			stop.time == settings.Duration ? start + settings.Duration : editor.SnapTime(start + stop.time), stop.index >= 0 ? cameras[stop.index].View : ToView(stop.angle), stop.index)).ToArray();
		if (samples.Zip(samples.Skip(1), (a, b) => b.Time - a.Time).Any(gap => gap < frame - 1e-9))
			throw new InvalidDataException("Increase the duration: every camera and intermediate path key needs at least one frame.");
		// An empty camera track locks up to the orbit axis, and otherwise the sequence's existing
		// lock, or its absence, is kept.
		return new WalkAroundAnimationCmd(editor, context, cameras, samples, editor.Sequence.CameraKeys.Count == 0 ? view : up, center);

		IwCameraPose ToView(double angle) { double radians = angle * Math.PI / 180; var point = center + offset * Math.Cos(radians) + (axis * offset) * Math.Sin(radians) + axis * (axis.Dot(offset) * (1 - Math.Cos(radians))); return initial.WithPoints(new IwCameraVector(point.x, point.y, point.z), new IwCameraVector(center.x, center.y, center.z)).WithUpVector(view, true); }
	}
	protected override void ExecuteFirst(IwAnimationTrack? track)
	{
		// A null track is built fresh with the base command's TrackId.
		track ??= new IwAnimationTrack(Editor.Sequence, IwAnimationTrackKind.Camera) { Id = TrackId, Name = "Walk Around" };
		var generated = new List<IwCameraComposition>();
		foreach (var spec in cameras) {
			var composition = new IwCameraComposition(Editor.Sequence) { Name = spec.Name };
			composition.SetView(0, spec.View, false);
			// Links each composition to the scene camera that RestoreCameras later creates with
			// the same Id.
			new IwSceneCameraReference(composition) { DocumentId = context.UniqueGUID, CameraId = spec.Id };
			generated.Add(composition);
		}
		foreach (var sample in samples) {
			// Zero easing with spline paths lets the interpolated keys trace a smooth arc between
			// the cameras.
			var keyframe = new IwCameraKeyframe { Time = sample.Time, View = sample.View, EaseIn = 0, EaseOut = 0, PathToNext = "3D spline" };
			if (sample.CameraIndex >= 0) {
				keyframe.Name = cameras[sample.CameraIndex].Name;
				new IwCameraCompositionReference(keyframe).CompositionId = generated[sample.CameraIndex].UniqueGUID;
			}
			track.AddKeyframe(keyframe);
		}

		SetUp(up);
		Editor.Sequence.Length = Math.Max(Editor.Sequence.Length, track.End);
		Editor.Sequence.Validate();
		// Archives are captured after validation, so redo restores exactly what was built here.
		compositions = generated.Select(AnimationTrackArchive.CaptureNode).ToArray();
		// Scene cameras are created last; if that fails, any already added are removed before the
		// exception propagates.
		try { RestoreCameras(); }
		catch { RemoveCameras(); throw; }
	}
	private void SetUp(IwCameraVector? direction)
	{
		// Reuses an existing lock or creates one carrying upId, and a null direction disposes the
		// lock.
		if (direction is { } value) (Editor.Sequence.CameraUpLock ?? new IwCameraUpConstraint(Editor.Sequence) { UniqueGUID = upId }).Direction = value;
		else Editor.Sequence.CameraUpLock?.Dispose();
	}
	private void RestoreCameras()
	{
		// Stored GUIDs let redo recreate scene cameras with the same identities the composition
		// references point to.
		foreach (var camera in cameras) new IwCameraKeyframe(new SceneCamera(context.CameraContainer) { UniqueGUID = camera.Id, Name = camera.Name }) { Id = camera.SampleId, View = camera.View };
		context.CameraContainer.MarkModified();
	}
	private void RemoveCameras() { var ids = cameras.Select(c => c.Id).ToHashSet(); foreach (var camera in context.CameraContainer.Cameras.Where(c => ids.Contains(c.UniqueGUID)).ToArray()) camera.Dispose(); context.CameraContainer.MarkModified(); }
	protected override void RestoreRelated(bool undoing)
	{
		// Undo disposes only compositions whose GUIDs match the archives, then the scene cameras,
		// then restores the earlier lock. Redo rebuilds all three in the same order.
		if (undoing) { var ids = compositions.Select(c => c.Id).ToHashSet(); foreach (var composition in Editor.Sequence.CameraCompositions.Where(c => ids.Contains(c.UniqueGUID)).ToArray()) composition.Dispose(); RemoveCameras(); SetUp(previousUp); }
		else { foreach (var composition in compositions) composition.RestoreNode(Editor.Sequence); RestoreCameras(); SetUp(up); }
	}
	/// <summary>
	/// SampleId is the Id given to the keyframe attached to each recreated scene camera.
	/// </summary>
	private sealed record CameraSpec(Guid Id, Guid SampleId, string Name, IwCameraPose View);
	/// <summary>
	/// A CameraIndex of -1 marks an intermediate path key, while other values index cameras.
	/// </summary>
	private sealed record Sample(double Time, IwCameraPose View, int CameraIndex);
}
