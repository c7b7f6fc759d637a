/*
 * Manages editing of an animation sequence: mirroring object motion tracks into new copies,
 * undoable timing edits, and snapshot-based structural edits. It also tracks hover and playback
 * time and sends change notifications. BeginEdit captures a snapshot in editStart. EndEdit pushes
 * a SnapshotCommand onto the undo stack when anything differs, and CancelEdit restores the
 * snapshot; Change wraps an action in that pair. A timing edit lives in timingEdit instead, and
 * EndEdit and CancelEdit finish it before touching editStart. Notify is the common exit of every
 * path: it bumps PlaybackRevision, refreshes object references, rechecks hover, journals the edit
 * for diagnostics and raises Changed.
 */
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;
public sealed partial class AnimationEditor
{
    /// <summary>
    /// Builds mirrored copies of the selected tracks inside a parsed copy of the sequence, which is
    /// disposed in the finally block, so the source tracks are never altered. The copies are
    /// detached from their objects, given new ids, validated, and merged in one Change so a single
    /// undo removes them. It returns the copies of the selected tracks in selection order.
    /// </summary>
    internal IwAnimationTrack[] MirrorTrackMotions(
        IEnumerable<IwAnimationTrack> selection, IwVector3d planeOrigin, IwVector3d planeNormal, double offset)
    {
        static bool Finite(IwVector3d v)
        {
            return double.IsFinite(v.x) && double.IsFinite(v.y) && double.IsFinite(v.z);
        }
        RequireNoMotionEdit();
        // A null selection becomes empty and is rejected below; Distinct keeps a track chosen
        // twice from being mirrored twice.
        var tracks = selection?.Distinct().ToArray() ?? Array.Empty<IwAnimationTrack>();
        if (tracks.Length == 0 || tracks.Any(t => t == Selection.Driver))
            throw new InvalidDataException("Select one or more object animation tracks.");
        // A near-zero normal is rejected before Unitize so the division inside it has a usable
        // length.
        if (!Finite(planeOrigin) || !Finite(planeNormal) || !double.IsFinite(planeNormal.Length()) ||
            planeNormal.Length() < 1e-10 || !double.IsFinite(offset))
            throw new InvalidDataException("Choose a finite plane and offset with a nonzero normal.");
        planeNormal.Unitize();
        // Example: origin (0,0,0), normal (0,0,2) and offset 3 become normal (0,0,1) and plane
        // origin (0,0,3).
        planeOrigin += offset * planeNormal;
        if (!Finite(planeOrigin) || planeOrigin.Length() > 1e15)
            throw new InvalidDataException("The plane offset is outside the supported coordinate range.");
        // A direction loses twice its component along the unit normal; a point is reflected the
        // same way about planeOrigin.
        IwCameraVector MirrorVector(IwCameraVector v)
        {
            // Example: v (1,2,3) with normal (0,0,1) gives along 3 and a result of (1,2,-3).
            double along = v.X * planeNormal.x + v.Y * planeNormal.y + v.Z * planeNormal.z;
            return new IwCameraVector(v.X - 2 * along * planeNormal.x, v.Y - 2 * along * planeNormal.y, v.Z - 2 * along * planeNormal.z);
        }
        IwVector3d MirroredPivot(IwVector3d point)
        {
            // Example: plane origin (0,0,3) and normal (0,0,1) map the point (0,0,5) to offset
            // (0,0,2), which is reflected to (0,0,-2) and gives (0,0,1).
            var mirrored = MirrorVector(new IwCameraVector(point.x - planeOrigin.x, point.y - planeOrigin.y, point.z - planeOrigin.z));
            return new IwVector3d(planeOrigin.x + mirrored.X, planeOrigin.y + mirrored.Y, planeOrigin.z + mirrored.Z);
        }
        // A reflected rotation keeps its angle but turns the other way about the reflected axis, so
        // the quaternion's vector part becomes its negated reflection. Scale and transparency stay.
        IwObjectTransformPose MirrorMotionPose(IwObjectTransformPose pose)
        {
            // Example: a rotation about Z has vector part (0,0,s); reflecting in a plane with
            // normal (1,0,0) leaves it as (0,0,s), and negating it gives (0,0,-s), the opposite
            // turn.
            var axis = MirrorVector(new IwCameraVector(pose.Rotation.X, pose.Rotation.Y, pose.Rotation.Z));
            return pose with { Translation = MirrorVector(pose.Translation), Rotation = new IwCameraRotation(-axis.X, -axis.Y, -axis.Z, pose.Rotation.W) };
        }
        var importIds = ImportMotionIds(Sequence, tracks.Select(t => t.Id));
        // Serializing and parsing yields an independent draft whose tracks can be rewritten
        // freely.
        var draft = Parse(SerializeSequence(Sequence));
        try
        {
            // The children are copied to an array first because disposing them changes the child
            // list. Only object tracks whose ids are in importIds survive.
            foreach (GraphNode node in draft.GetChildren().ToArray())
                if (node is not IwAnimationTrack track ||
                    track.Kind != IwAnimationTrackKind.Objects || !importIds.Contains(track.Id))
                    node.Dispose();
            var copies = draft.ObjectTracks.ToArray();
            // Parsing keeps the source ids until RemapImportedNodes, so each selected track finds
            // its copy by id.
            IwAnimationTrack SourceMotion(IwAnimationTrack track) => copies.First(copy => copy.Id == track.Id);
            var selectedCopies = tracks.Select(SourceMotion).ToArray();
            // For a unit normal, the largest component is near 1 only when the plane faces an
            // axis. Every copy is checked, including extra imported ones.
            if (Math.Max(Math.Abs(planeNormal.x), Math.Max(Math.Abs(planeNormal.y), Math.Abs(planeNormal.z))) <= 0.999999999999 &&
                copies.Any(t => t.TransformMode == IwObjectTransformMode.MirrorExplode))
                throw new InvalidDataException("Mirror Explode tracks require an X-, Y- or Z-normal mirror plane. Ordinary object motion tracks support any construction plane.");
            var document = Sequence.Parent?.Parent as PlatformContext;
            // Existing track names seed the set and are compared case-insensitively, so new names
            // are chosen against the whole sequence.
            var names = new HashSet<string>(Sequence.Tracks.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var copy in copies)
            {
                copy.Name = CopyMotionName(copy.Name + " mirrored", names);
                var cycle = copy.RotationCycle;
                if (cycle != null)
                {
                    // A rotation cycle axis gets the same negated reflection as a quaternion's
                    // vector part.
                    var axis = MirrorVector(new IwCameraVector(cycle.Axis.x, cycle.Axis.y, cycle.Axis.z));
                    cycle.Axis = new IwVector3d(-axis.X, -axis.Y, -axis.Z);
                }
                // The pivot must be found before ObjectIds is cleared below, because the object
                // centre is computed from those ids.
                var pivot = MirroredPivot(copy.HasTransformPivot ? copy.TransformPivot
                    : MotionObjectCenter(document, copy.ObjectIds, IwAnimationBoxSource.Combined));
                copy.ObjectIds = new List<Guid>();
                // Explode modes are reconfigured with an empty driver id and the mirrored pivot,
                // since the copies own no objects.
                if (copy.TransformMode == IwObjectTransformMode.RadialExplode)
                    copy.ConfigureRadialExplode(Guid.Empty, pivot, copy.ObjectTransformSettings.ExplodeStagger);
                else if (copy.TransformMode == IwObjectTransformMode.MirrorExplode)
                    copy.ConfigureMirrorExplode(Guid.Empty, pivot, copy.MirrorAxes);
                else copy.TransformPivot = pivot;
                // Each key's pose and automatic-endpoint flag are captured before its endpoint
                // children are disposed, so the later loops use the values as they stood.
                var keys = copy.ObjectTransformKeys.Select(k =>
                    (k, pose: k.Pose, endpoint: k.IsAutomaticEndpoint)).ToArray();
                foreach (var key in keys)
                    foreach (var endpoint in key.k.GetChildren().OfType<IwObjectTransformAutomaticEndpoint>().ToArray())
                        endpoint.Dispose();
                foreach (var entry in keys)
                {
                    entry.k.Pose = MirrorMotionPose(entry.pose);
                    // Path handle tangents are directions, so they are reflected without the plane
                    // origin.
                    foreach (var handle in entry.k.GetChildren().OfType<IwAnimationPathHandles>())
                    {
                        handle.Incoming = MirrorVector(handle.Incoming);
                        handle.Outgoing = MirrorVector(handle.Outgoing);
                    }
                }
                // Endpoint markers are recreated only on keys that had one, after their poses have
                // been mirrored.
                foreach (var entry in keys.Where(k => k.endpoint))
                    new IwObjectTransformAutomaticEndpoint(entry.k);
            }
            // Until this call the copies still carry the source ids, so remapping must come before
            // the merge.
            RemapImportedNodes(draft);
            draft.Validate();
            RequestPause();
            // Merging inside Change makes the whole creation one undo step; if the merge or
            // validation throws, CancelEdit restores the snapshot.
            Change(() =>
            {
                MergeImportedObjectTracks(draft);
                CompleteObjectTrackAssociation();
            });
            Activate(selectedCopies[0]);
            foreach (var track in selectedCopies.Skip(1))
                Selection.Select(track, SelectAction.AddToSelectionList);
            SetStatus(
                $"Created {copies.Length} mirrored motion track(s) with no objects assigned. " +
                (copies.Length > tracks.Length ? "Required parent motions were copied too. " : "") +
                "Use Add To Track to assign new objects. The original tracks and objects are unchanged.");
            return selectedCopies;
        }
        finally { draft?.Dispose(); }
    }
    // Starts an undoable timing edit.
    internal void BeginTimingEdit(IwAnimationTrack track)
    {
        // A call made while a timing edit is already active returns silently and keeps the
        // existing edit.
        if (timingEdit != null)
            return;
        if (!RetimeAnimationCmd.CanExecute(this, track))
            throw new InvalidOperationException("Finish the current edit before retiming a track.");
        RequestPause();
        timingEdit = new RetimeAnimationCmd(this, track);
        // A fresh gesture id groups every diagnostic journal entry recorded until the edit ends.
        diagnosticGesture = Guid.NewGuid();
        diagnosticCommand = "Retime animation";
        VPGATopLevelObjects.CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Unlike BeginTimingEdit, this skips the change silently when retiming is not allowed. EndEdit
    /// and CancelEdit route to the timing edit because it takes priority over editStart.
    /// </summary>
    internal void ChangeTiming(IwAnimationTrack track, Action change)
    {
        if (!RetimeAnimationCmd.CanExecute(this, track))
            return;
        BeginTimingEdit(track);
        try { change(); EndEdit(); }
        catch { CancelEdit(); throw; }
    }
    // Completes the timing edit; returns true if one was active.
    private bool EndTimingEdit()
    {
        if (timingEdit == null)
            return false;
        var retime = timingEdit;
        bool changed = retime.Complete();
        timingEdit = null;
        // Only a retime that reports a change is made undoable, and any new undo entry clears the
        // redo stack.
        if (changed)
        {
            undo.Push(retime);
            redo.Clear();
            Node.MarkModified();
        }
        Selection.Prune();
        Notify();
        diagnosticGesture = Guid.Empty;
        diagnosticCommand = null;
        return true;
    }
    private bool CancelTimingEdit()
    {
        if (timingEdit == null)
            return false;
        // Cancelling reverts through the command's own Undo rather than restoring a snapshot.
        timingEdit.Undo();
        timingEdit = null;
        Selection.Prune();
        Notify();
        diagnosticGesture = Guid.Empty;
        diagnosticCommand = null;
        return true;
    }
    internal bool IsTrackActive(IwAnimationTrack track)
    {
        // Camera tracks count as active only while FollowCamera is on, and held object tracks
        // never count.
        return track?.Enabled == true &&
            (track.Kind != IwAnimationTrackKind.Camera || FollowCamera) &&
            !IsObjectTrackHeld(track);
    }
    internal void SetAllTracksEnabled(bool enabled)
    {
        // The status text is set only when the command reports that it ran.
        if (enabled ? EnableAllTracksAnimationCmd.Execute(this) :
            DisableAllTracksAnimationCmd.Execute(this))
            SetStatus("All tracks turned " + (enabled ? "on" : "off") + ". Keyframes are preserved.");
    }
    internal void SetTrackEnabled(IwAnimationTrack track, bool enabled)
    {
        if (enabled ? EnableTrackAnimationCmd.Execute(this, track) :
            DisableTrackAnimationCmd.Execute(this, track))
            SetStatus(track.Name + " turned " + (enabled ? "on" : "off") + ". Keyframes are preserved.");
    }
    internal void EnableCameraFollowingForOperation()
    {
        if (FollowCamera)
            return;
        FollowCamera = true;
        Notify();
    }
    internal static string SerializeForScript(IwAnimationSequence sequence) => SerializeSequence(sequence);
    internal void RestoreForScript(IwAnimationSequence sequence)
    {
        RestoreData(sequence);
        Selection.Prune();
        Notify();
    }
    private void RecordScriptEdit(string caller)
    {
        // Nothing is journalled while a command runs, without a recorder, or when the sequence is
        // not inside a PlatformContext.
        if (executingCommand || DiagnosticSessionRecorder.Current is null ||
            Sequence.Parent?.Parent is not PlatformContext platform)
            return;
        try { Sequence.Validate(); }
        catch (InvalidDataException ex)
        {
            // An invalid sequence is reported as unsupported only when no edit is active, and it
            // is never journalled.
            if (!HasActiveEdit)
                DiagnosticSessionRecorder.Current?.Unsupported($"Invalid accepted animation: {ex.Message}");
            return;
        }
        DiagnosticAnimationJournal.Changed(platform, diagnosticCommand ?? caller, diagnosticGesture);
    }
    public IwAnimationSequence Sequence { get; }
    public IwAnimationSequence Node => Sequence;
    public AnimationEditor() : this(new()) { }
    public bool FollowCamera { get; private set; } = true;
    public bool ShowCameraPoints { get; private set; } = true;
    /// <summary>
    /// The default asks with Yes and No, where No is the default answer, and only Yes confirms.
    /// </summary>
    internal Func<string, string, bool> ConfirmAnimationDeletion { get; set; } =
        (message, title) => MessageBox.Show(
            message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No, 520) == MessageBoxResult.Yes;
    internal bool StretchTrack { get; set; } = true;
    public bool MoveObjects { get; private set; } = true;
    private readonly Dictionary<Guid, double> heldObjectTracks = new();
    /// <summary>
    /// The undo and redo stacks hold both snapshot and retime commands; any new undo entry clears
    /// redo.
    /// </summary>
    private readonly Stack<AnimationEditCommand> undo = new(), redo = new();
    public bool Snap { get; set; } = true;
    public string Status { get; private set; } =
        "Select objects, then choose Animate Objects.";
    public AnimationEditor(IwAnimationSequence sequence)
    {
        Sequence = sequence ?? throw new ArgumentNullException(nameof(sequence));
        // Only version 6 sequences are accepted; any other version throws before selection is
        // wired up.
        if (Sequence.Version != 6)
            throw new InvalidDataException($"Unsupported animation sequence version: {Sequence.Version}.");
        Selection = new AnimationSelection(Sequence);
        Selection.Changed += AnimationSelectionChanged;
    }
    /// <summary>
    /// Returns null when selectedId matches no object track in this sequence.
    /// </summary>
    public IwAnimationTrack Selected => Sequence.ObjectTracks
        .FirstOrDefault(m => m.Id == selectedId);
    public double Time => time;
    public bool Loop { get; set; }
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public event Action Changed;
    internal event Action PlaybackFrameChanged;
    internal int PlaybackRevision { get; private set; }
    public event Action<IwAnimationTrack> MotionSelected;
    public event Action<IwAnimationTrack> MotionHovered;
    public event Action AddRequested;
    public event Action<bool> MembershipRequested;
    public void RequestAdd() => AddRequested?.Invoke();
    public void RequestMembership(bool add) => MembershipRequested?.Invoke(add);
    internal IwAnimationTrack HoveredTrack =>
        CanHoverTrack(hoveredTrack) ? hoveredTrack : null;

    internal bool CanHoverTrack(IwAnimationTrack track)
    {
        // The track must be live and must belong to this sequence or to a sibling sequence under
        // the same parent.
        if (track?.IsDisposed != false ||
            track.Parent is not IwAnimationSequence sequence ||
            sequence.IsDisposed ||
            (sequence != Sequence &&
             (Sequence.Parent == null || sequence.Parent != Sequence.Parent)) ||
            !sequence.Tracks.Contains(track))
            return false;
        var channel = track.PrimaryChannel;
        if (channel?.IsDisposed != false || !channel.IsNodeVisible)
            return false;
        // Object tracks follow the visibility of their sequence; other kinds follow their primary
        // channel.
        return track.Kind == IwAnimationTrackKind.Objects
            ? sequence.IsNodeVisible : AnimationSelection.IsVisible(track.PrimaryChannel);
    }

    // Null clears only the requesting viewport/source; another may own highlighting.
    public void Hover(IwAnimationTrack motion, object owner = null)
    {
        // A null request from an owner that does not hold the hover is ignored, so one viewport
        // cannot clear another's highlight.
        if (motion == null && owner != null && owner != hoverOwner)
            return;
        if (!CanHoverTrack(motion))
            motion = null;
        // The owner is updated before the same-track check, so a second owner can take over an
        // already hovered track.
        hoverOwner = motion == null ? null : owner;
        if (ReferenceEquals(hoveredTrack, motion))
            return;
        hoveredTrack = motion;
        MotionHovered?.Invoke(motion);
    }

    internal void ValidateHover()
    {
        if (hoveredTrack != null && !CanHoverTrack(hoveredTrack))
            Hover(null);
    }

    public void SetStatus(string value)
    {
        Status = value;
        Notify();
    }
    public void Notify()
    {
        // A new revision and a cleared camera key cache make playback consumers rebuild their
        // cached data.
        PlaybackRevision++;
        playbackCameraKeys = null;
        if (Sequence.Parent?.Parent is PlatformContext refreshContext)
            AnimationObjectReferences.Refresh(Sequence, refreshContext, true);
        ValidateHover();
        if (DiagnosticSessionRecorder.Current is not null)
            RecordScriptEdit(new StackFrame(1, false).GetMethod()?.Name ?? "Animation edit");
        Changed?.Invoke();
        ObjectPreviewRequested?.Invoke(time);
        VPGATopLevelObjects.CommandManager.InvalidateRequerySuggested();
    }
    public void Seek(double value, bool previewCamera = false)
    {
        if (!double.IsFinite(value))
            return;
        // Example: with a length of 10, a value of 12 becomes 10 and -1 becomes 0; non-finite
        // values are ignored above.
        time = Math.Clamp(value, 0, Sequence.Length);
        Notify();
        if (previewCamera || PreviewCameraOnScrub)
            PreviewCamera();
    }
    internal void AdvancePlaybackTo(double value)
    {
        // Playback frames skip Notify, so no revision bump, journalling or Changed event occurs
        // while playing.
        if (!IsPlaying || !double.IsFinite(value))
            return;
        time = Math.Clamp(value, 0, Sequence.Length);
        ObjectPreviewRequested?.Invoke(time);
        PreviewCamera();
        PlaybackFrameChanged?.Invoke();
    }
    public void Activate(IwAnimationTrack motion)
    {
        if (motion == null)
        {
            Selection.Clear();
            return;
        }
        Selection.Select(motion, SelectAction.ClearSelectionListFirst);
    }
    public void BeginEdit()
    {
        if (IsPlaying)
            RequestPause();
        if (timingEdit != null)
            throw new InvalidOperationException(
                "Finish the timing gesture before changing animation structure.");
        if (executingCommand)
            throw new InvalidOperationException("A command cannot start a nested animation edit.");
        // Nested calls keep the first snapshot, so one EndEdit or CancelEdit closes the whole
        // nested span.
        if (editStart == null)
        {
            diagnosticGesture = Guid.NewGuid();
            diagnosticCommand = null;
            editStart = CaptureEdit();
        }
        VPGATopLevelObjects.CommandManager.InvalidateRequerySuggested();
    }
    public void EndEdit()
    {
        if (EndTimingEdit())
            return;
        if (editStart != null)
        {
            // An undo entry is made when the serialized data or camera views differ, or when
            // playback state was captured.
            if (editStart.Data != Serialize() ||
                CameraViewsChanged(editStart) ||
                editStart.Playback != null)
            {
                undo.Push(new SnapshotCommand(this, editStart));
                redo.Clear();
                Node?.MarkModified();
            }
        }
        editStart = null;
        Selection.Prune();
        Notify();
        diagnosticGesture = Guid.Empty;
        diagnosticCommand = null;
    }
    public void CancelEdit()
    {
        if (CancelTimingEdit())
            return;
        if (editStart == null)
            return;
        var before = editStart;
        // The snapshot is parsed and restored before the camera views and playback state are
        // restored.
        RestoreData(Parse(before.Data));
        editStart = null;
        RestoreCameraViews(before);
        if (before.Playback != null)
            RestorePlaybackState(before.Playback);
        Selection.Prune();
        Notify();
        diagnosticGesture = Guid.Empty;
        diagnosticCommand = null;
    }
    public void Change(Action action)
    {
        BeginEdit();
        try { action(); EndEdit(); }
        catch { CancelEdit(); throw; }
    }
    /// <summary>
    /// Moves the object tracks of an imported draft into this sequence; the draft keeps the rest.
    /// </summary>
    private void MergeImportedObjectTracks(IwAnimationSequence source)
    {
        foreach (var track in source.ObjectTracks)
        {
            source.RemoveChild(track);
            Sequence.AddChild(track);
        }
    }
    /// <summary>
    /// Finishes a change to the object tracks: the sequence grows to hold every track's playback,
    /// saved object names are brought up to date and the result is validated.
    /// </summary>
    private void CompleteObjectTrackAssociation()
    {
        // Example: length 8 with tracks ending at 5 and 12 becomes 12; with no tracks,
        // DefaultIfEmpty keeps 8.
        Sequence.Length = Math.Max(Sequence.Length, Sequence.ObjectTracks.Select(t => t.PlaybackEnd).DefaultIfEmpty(0).Max());
        if (Sequence.Parent?.Parent is PlatformContext context)
            AnimationObjectReferences.Refresh(Sequence, context, true);
        Sequence.Validate();
    }
    public IwAnimationTrack Add(IEnumerable<Guid> ids)
    {
        IwAnimationTrack motion = null;
        // Activation happens after the edit closes, so the selection change is not part of the
        // undo snapshot.
        Change(() => motion = CreateObjectTrack(ids));
        Activate(motion);
        return motion;
    }
    public void SetMembers(IEnumerable<Guid> ids, bool add)
    {
        // Without a selected object track, the request does nothing.
        var track = Selected;
        if (track == null)
            return;
        if (add)
            AddObjectsToTrack(track, ids);
        else if (!RemoveFromTrackAnimationCmd.Execute(this, track, ids) &&
            track.TransformMode == IwObjectTransformMode.MirrorExplode)
            SetStatus("Mirror Explode must retain its first-selected driver and at least one other object.");
    }
}
