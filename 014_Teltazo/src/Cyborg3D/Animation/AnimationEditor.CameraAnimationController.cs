/*
 * Builds timed explosion tracks for the animation editor, and connects the editor's camera events
 * to a live viewport camera. CreateExplosionTracks makes either one linear track per member, each
 * starting delay later than the previous one, or one shared track owned by the driver.
 * CameraAnimationController reads the viewport through the read delegate and writes to it through
 * apply. It keeps two remembered poses. lastKnownView is the last pose it applied or captured.
 * pendingView is a view the user moved before scrubbing, kept for the next keyframe. Its
 * constructor subscribes to the editor events and Dispose removes them.
 */
using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.Cyborg3D.Animation;

public sealed partial class AnimationEditor
{
    /// <summary>
    /// Builds the explosion tracks for members ordered farthest-first from center, with driver
    /// first; each member ends distance away from center along its own direction.
    /// </summary>
    private List<IwAnimationTrack> CreateExplosionTracks(double start,
        double delay,
        double duration,
        bool separateTracks,
        AbsGeometricObject[] members,
        AbsGeometricObject driver,
        IwVector3d center,
        double distance)
    {
        // Scales the vector from center to the item's center so it has length distance. For
        // example, if ExplosionLength returns 5 and distance is 10, the offset is doubled. An item
        // sitting at center gets no movement instead of a division by a near-zero length.
        IwVector3d ExplosionOffset(AbsGeometricObject item)
        {
            IwVector3d offset = ExplosionObjectCenter(item) - center;
            double length = ExplosionLength(offset);
            return length < 1e-12
                ? IwVector3d.Zero
                : offset * (distance / length);
        }

        // This is the whole span of the explosion, because the last member starts delay*(n-1)
        // later and then runs for duration. With 4 members, delay 0.5 and duration 2, the span is
        // 3.5. Math.Max keeps it at duration or more, for example when members is empty.
        double total = Math.Max(duration,
            delay * (members.Length - 1) + duration);
        List<IwAnimationTrack> created = [];
        // Separate mode makes one track per member. Otherwise a single track, owned and pivoted by
        // the driver, carries every member's id.
        int trackCount = separateTracks ? members.Length : 1;
        for (int i = 0; i < trackCount; ++i)
        {
            AbsGeometricObject owner =
                separateTracks ? members[i] : driver;
            IwAnimationTrack track = new()
            {
                Name = separateTracks ? $"Explode {owner.Name}" : "Explode",
                ObjectIds = [.. separateTracks
                    ? [owner.UniqueGUID]
                    : members.Select(m => m.UniqueGUID)],
                ColorIndex = Sequence.ObjectTracks.Count % 8
            };
            Sequence.AddChild(track);
            track.TransformPivot = ExplosionObjectCenter(owner);
            // In separate mode, track i is shifted by i*delay and lasts duration. For example,
            // with start 1 and delay 0.5, track 2 runs from 2.0 to 4.0. The shared track covers
            // the whole span.
            track.SetRange(start + (separateTracks ? i * delay : 0.0),
                           start + (separateTracks
                               ? i * delay + duration
                               : total));
            // The first key is left at rest and the last key moves its owner out by the owner's
            // own offset. For the shared track that offset is the driver's.
            var transforms = track.ObjectTransformKeys;
            transforms[0].Pose = IwObjectTransformPose.Identity;
            IwVector3d direction = ExplosionOffset(owner);
            transforms[^1].Pose = new IwObjectTransformPose
            {
                Translation = new IwCameraVector(
                    direction.x,
                    direction.y,
                    direction.z)
            };
            // Automatic endpoints are removed and easing is set to zero, so motion between the two
            // poses is plain linear interpolation.
            foreach (IwObjectTransformKeyframe key in transforms)
            {
                foreach (var endpoint in key.GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().ToArray())
                    endpoint.Dispose();
                key.EaseIn = key.EaseOut = 0.0;
                key.PathToNext = "Linear";
            }
            // For the shared track, ConfigureRadialExplode receives the share of the span taken by
            // the staggering. With the numbers above this is 1.5 / 3.5, about 0.43.
            if (!separateTracks)
                track.ConfigureRadialExplode(driver.UniqueGUID,
                    center,
                    delay * (members.Length - 1) / total);
            created.Add(track);
        }
        // The sequence length only grows, to reach the end of the explosion, and never shrinks.
        Sequence.Length = Math.Max(Sequence.Length, start + total);
        Sequence.Validate();
        return created;
    }
}
/// <summary>
/// Stays subscribed to the editor until it is disposed, so it must be disposed for the handlers to
/// be removed.
/// </summary>
internal sealed class CameraAnimationController : IDisposable
{
    private readonly AnimationEditor editor;
    private readonly Func<IwCamera?> read;
    private readonly Action<IwCamera> apply;
    /// <summary>
    /// Used to tell whether the user has moved the viewport since this controller last touched it.
    /// </summary>
    private IwCameraPose? lastKnownView;
    private IwCameraPose? pendingView;
    /// <summary>
    /// The camera to restore when inspection ends.
    /// </summary>
    private IwCamera? inspectionReturnView;

    internal CameraAnimationController(
        AnimationEditor editor,
        Func<IwCamera?> read,
        Action<IwCamera> apply)
    {
        this.editor = editor;
        this.read = read;
        this.apply = apply;
        editor.CameraCaptureRequested += Capture;
        editor.CameraPreviewRequested += Preview;
        editor.ScrubStarting += PreserveAuthoredView;
        editor.CameraDraftDiscardRequested += DiscardDraft;
        editor.CameraInspectionRequested += Inspect;
        editor.CompositionCaptureRequested += CaptureComposition;
    }

    private void Inspect(bool enabled)
    {
        // Does nothing when the requested state matches the current one. This also makes the call
        // from Dispose harmless.
        if (enabled == editor.InspectingCameraPath)
            return;
        if (enabled)
        {
            // Inspection cannot start without camera keys or a readable viewport.
            if (editor.Sequence.CameraKeys.Count == 0
                || read() is not { } source)
                return;
            inspectionReturnView = IwCameraPose.Capture(source)
                .ToCamera(source.AspectRatio);
            editor.InspectingCameraPath = true;
            editor.SetShowCameraPoints(true);
            apply(CameraPathGeometry.Create(editor.Sequence.CameraKeys)
                .Overview(source.AspectRatio));
            editor.SetStatus(
                "Inspecting camera path: cyan eyes, amber look-at points. Select a keyframe and edit its XYZ coordinates. Show keyframe view returns to the camera.");
            return;
        }
        editor.InspectingCameraPath = false;
        // The saved view is applied only if one was captured, and it is cleared afterwards so it
        // is restored at most once.
        if (inspectionReturnView is { } view)
            apply(view);
        inspectionReturnView = null;
        editor.Notify();
    }

    private void PreserveAuthoredView()
    {
        // A view is kept only when following the camera outside inspection, with keys present and
        // a readable viewport.
        if (!editor.FollowCamera || editor.InspectingCameraPath
            || editor.Sequence.CameraKeys.Count == 0
            || read() is not { } source)
            return;
        try
        {
            IwCameraPose live = IwCameraPose.Capture(source);
            // An unchanged view means the user did not move the camera, so there is nothing to
            // keep.
            if (live == lastKnownView)
                return;
            pendingView = live;
            editor.HasPendingCameraView = true;
            editor.SetStatus(
                "Moved camera view retained for the next keyframe. Releasing the playhead previews the selected time.");
        }
        catch (InvalidDataException ex)
        {
            editor.SetStatus(ex.Message);
        }
    }

    private void DiscardDraft()
    {
        // The status message is shown only when a draft view actually existed.
        bool discarded = pendingView is not null;
        ClearDraft();
        if (discarded)
            editor.SetStatus("Moved view discarded. The current camera will be used for the next keyframe.");
    }

    private void ClearDraft()
    {
        pendingView = null;
        editor.HasPendingCameraView = false;
        editor.Notify();
    }

    private void Capture(CameraCaptureKind kind)
    {
        if (editor.InspectingCameraPath)
        {
            editor.SetStatus("Return to the keyframe view before capturing a camera.");
            return;
        }
        try
        {
            IwCamera? source = read();
            if (source is null)
            {
                editor.SetStatus("Open a model and activate its viewport before capturing the camera.");
                return;
            }
            IwCameraPose live = IwCameraPose.Capture(source);
            // The retained view is used only for playhead captures, and only while the viewport
            // still shows lastKnownView. If the user has moved the camera again, the live view
            // wins.
            IwCameraPose pose = kind == CameraCaptureKind.AtPlayhead
                                && pendingView is not null
                                && live == lastKnownView
                ? pendingView : live;
            if (editor.CaptureCamera(pose, kind) is not null)
            {
                ClearDraft();
                // When the retained view was stored instead of the live one, Preview applies it so
                // the viewport matches the new key.
                if (pose == live)
                    lastKnownView = live;
                else
                    Preview(pose);
            }
        }
        catch (InvalidDataException ex)
        {
            editor.SetStatus(ex.Message);
        }
    }

    private void CaptureComposition(
        CompositionCaptureKind kind,
        string name)
    {
        try
        {
            IwCamera? source = read();
            if (source is null)
            {
                editor.SetStatus("Open a model and activate its viewport before saving a view.");
                return;
            }
            IwCameraPose live = IwCameraPose.Capture(source);
            // Follows the same rule as Capture, here for Keyframe compositions.
            IwCameraPose pose = kind == CompositionCaptureKind.Keyframe
                                && pendingView is not null
                                && live == lastKnownView
                ? pendingView : live;
            if (editor.CaptureComposition(pose, kind, name, null) is not null)
            {
                ClearDraft();
                if (pose == live)
                    lastKnownView = live;
                else
                    Preview(pose);
            }
        }
        catch (InvalidDataException ex)
        {
            editor.SetStatus(ex.Message);
        }
    }

    private void Preview(IwCameraPose pose)
    {
        if (editor.InspectingCameraPath)
            return;
        // Reads the camera again after applying it, so lastKnownView matches what the viewport
        // reports. If the read fails, it falls back to the requested pose.
        if (read() is { } source)
        {
            apply(pose.ToCamera(source.AspectRatio));
            var after = read();
            lastKnownView = after is null
                ? pose : IwCameraPose.Capture(after);
        }
    }

    public void Dispose()
    {
        // Restores any saved inspection view before unsubscribing, then clears the pending flag
        // left on the editor.
        Inspect(false);
        editor.CameraCaptureRequested -= Capture;
        editor.CameraPreviewRequested -= Preview;
        editor.ScrubStarting -= PreserveAuthoredView;
        editor.CameraDraftDiscardRequested -= DiscardDraft;
        editor.CameraInspectionRequested -= Inspect;
        editor.CompositionCaptureRequested -= CaptureComposition;
        editor.HasPendingCameraView = false;
    }
}
