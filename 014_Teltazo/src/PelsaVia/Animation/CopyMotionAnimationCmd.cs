/*
 * Copies an object motion plus the tracks it relies on into a scratch sequence, then points them
 * at the chosen objects, moves their keys to a new start time and validates the result. Execute
 * does all of this checking and shaping on the scratch copy, which it disposes in finally. It then
 * passes the prepared tracks to a command that archives them when it is constructed.
 * ExecuteInternal restores those archives into the editor's sequence and extends its length.
 * UndoInternal disposes the tracks with matching ids and puts back the earlier length.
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

/// <summary>
/// Copies an object motion, together with its parent motions, onto target objects as independent tracks.
/// Undo removes the copied tracks.
/// </summary>
internal sealed class CopyMotionAnimationCmd : AnimationEditCommand {
    /// <summary>
    /// Snapshots of the prepared tracks: ExecuteInternal restores them, and UndoInternal matches
    /// live tracks against their ids.
    /// </summary>
    private readonly AnimationTrackArchive[] tracks;
    /// <summary>
    /// Sequence length before and after the copy, so undo can shrink the sequence back and redo can
    /// grow it again.
    /// </summary>
    private readonly double beforeLength, afterLength;

    /// <summary>Gets the displayed command name.</summary>
    public static string GetCommandName() => "Copy Motion...";

    /// <summary>Gets the displayed tooltip.</summary>
    public static string GetToolTip()
        => "Copy motion to the selected objects, or create an empty motion to assign later. The original is unchanged.";

    /// <summary>Gets the 24 x 24 ribbon icon.</summary>
    public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CopyMotion_24.png";

    /// <summary>Gets the 32 x 32 ribbon icon.</summary>
    public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/CopyMotion_32.png";

    /// <summary>
    /// Each snapshot gets an index after the existing children: with 5 children and 3 tracks the
    /// indices are 5, 6 and 7. The length only grows, so a 10 s sequence receiving 6 s of motion
    /// stays 10 s.
    /// </summary>
    private CopyMotionAnimationCmd(AnimationEditor editor, IwAnimationTrack[] source, double length) : base(editor) {
        beforeLength = editor.Sequence.Length;
        afterLength = Math.Max(beforeLength, length);
        int index = editor.Sequence.GetChildren().Count;
        tracks = source.Select((t, i) => AnimationTrackArchive.Capture(t) with { Index = index + i }).ToArray();
    }

    /// <summary>
    /// Accepts only a live object track whose owning sequence has the same parent as the editor's
    /// sequence.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack source)
        => AnimationEditCommand.CanEdit(editor)
           && source is not null
           && !source.IsDisposed
           && source.Kind == IwAnimationTrackKind.Objects
           && source.Parent is IwAnimationSequence sequence
           && !sequence.IsDisposed
           && ReferenceEquals(sequence.Parent, editor.Sequence.Parent);

    internal static IwAnimationTrack Execute(
        AnimationEditor editor,
        IwAnimationTrack source,
        IEnumerable<Guid> objectIds,
        double startTime,
        string? name = null,
        bool centerOnTargets = true)
    {
        if (!CanExecute(editor, source))
            throw new InvalidDataException("Finish the current edit and select an object motion from this document.");
        var sourceSequence = (IwAnimationSequence)source.Parent!;
        var draft = editor.Sequence;
        // Also requires the source to be listed among its sequence's object tracks.
        if (source.IsDisposed || source.Kind != IwAnimationTrackKind.Objects || source.Parent is not IwAnimationSequence sourceParent
            || sourceParent.IsDisposed || !sourceParent.ObjectTracks.Contains(source)
            || !ReferenceEquals(sourceParent.Parent, draft.Parent))
            throw new InvalidDataException("Choose an object motion from this document.");
        if (!double.IsFinite(startTime) || startTime < 0 || startTime > 86400)
            throw new InvalidDataException("Choose a start time from zero to 24 hours.");
        // The result is reused for every copied track, so all of them drive the same objects.
        Guid[] members = editor.CheckedMotionMembers(objectIds, true);
        var included = AnimationEditor.ImportMotionIds(sourceSequence, new[] { source.Id });
        IwAnimationSequence copy = new();
        try {
            foreach (IwAnimationTrack child in sourceSequence.ObjectTracks.Where(t => included.Contains(t.Id)))
                copy.AddChild(AnimationTrackArchive.Capture(child).Read());

            // Single throws unless exactly one scratch track carries the source id, so the ids
            // must survive the snapshot round trip.
            IwAnimationTrack newTrack = copy.ObjectTracks.Single(t => t.Id == source.Id);
            IwAnimationTrack[] copiedTracks = copy.ObjectTracks.ToArray();
            if (copiedTracks.Any(t => t.TransformMode == IwObjectTransformMode.MirrorExplode) && members.Length == 1)
                throw new InvalidDataException("Copying Mirror Explode requires at least two target objects. The first selected object becomes its driver.");
            // Example: a source starting at 2 s copied to startTime 5 s gives a shift of 3, so a
            // key at 4 s moves to 7 s. Every key is range-checked before any key is moved.
            double shift = startTime - source.Start;
            IwAnimationKeyframe[] copiedKeyframes = copiedTracks.SelectMany(t => t.AllKeyframes).ToArray();
            if (copiedKeyframes.Any(k => k.Time + shift < 0 || k.Time + shift > 86400))
                throw new InvalidDataException("The copied motion or one of its parent motions would fall outside zero to 24 hours. Choose another start time.");
            var platform = editor.Sequence.Parent?.Parent as PlatformContext;
            // Names already in the draft, compared case-insensitively, which CopyMotionName is
            // given for each rename.
            HashSet<string> usedNames = draft.Tracks.Select(t => t.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            newTrack.Name = AnimationEditor.CopyMotionName(string.IsNullOrWhiteSpace(name) ? $"{source.Name} copy" : name, usedNames);
            foreach (IwAnimationTrack copiedTrack in copiedTracks) {
                if (!ReferenceEquals(copiedTrack, newTrack))
                    copiedTrack.Name = AnimationEditor.CopyMotionName(copiedTrack.Name + " copy", usedNames);
                IwAnimationBoxSource centerMode = copiedTrack.ObjectTransformSettings?.CenterSource ?? default;
                // With centerOnTargets, the centre comes from the target objects using the track's
                // box source. Otherwise it is the track's own pivot, or the centre of the objects
                // it drove before.
                IwVector3d center = centerOnTargets
                    ? AnimationEditor.MotionObjectCenter(platform, members, centerMode)
                    : copiedTrack.HasTransformPivot
                        ? copiedTrack.TransformPivot
                        : AnimationEditor.MotionObjectCenter(platform, copiedTrack.ObjectIds, default);
                copiedTrack.ObjectIds = members.ToList();
                if (copiedTrack.TransformMode == IwObjectTransformMode.RadialExplode)
                    copiedTrack.ConfigureRadialExplode(members.FirstOrDefault(), center,
                        copiedTrack.ObjectTransformSettings.ExplodeStagger);
                else if (copiedTrack.TransformMode == IwObjectTransformMode.MirrorExplode)
                    copiedTrack.ConfigureMirrorExplode(members.FirstOrDefault(), center, copiedTrack.MirrorAxes);
                else
                    copiedTrack.TransformPivot = center;
                if (centerOnTargets) {
                    copiedTrack.SetGizmoPlacement(IwGizmoBoxPosition.Center, IwGizmoBoxPosition.Center,
                        IwGizmoBoxPosition.Center);
                    // With no targets, a Shared track has its pivot flag cleared after the pivot
                    // was set.
                    if (members.Length == 0 && copiedTrack.TransformMode == IwObjectTransformMode.Shared)
                        copiedTrack.HasTransformPivot = false;
                }
            }
            foreach (IwAnimationKeyframe keyframe in copiedKeyframes)
                keyframe.Time += shift;
            AnimationEditor.RemapImportedNodes(copy);
            copy.FramesPerSecond = draft.FramesPerSecond;
            // Length is at least one frame: at 30 FPS the minimum is 1/30 s, otherwise it is the
            // latest playback end.
            copy.Length = Math.Max(1 / copy.FramesPerSecond, copiedTracks.Max(t => t.PlaybackEnd));
            // Fails if any two adjacent keys in a channel are closer than one frame; 1e-9 absorbs
            // rounding. At 24 FPS a 0.04 s gap is below 0.04167 and fails.
            if (copiedTracks.SelectMany(t => t.Channels).Any(c => c.Keyframes
                    .Zip(c.Keyframes.Skip(1), (a, b) => b.Time - a.Time)
                    .Any(gap => gap < 1.0 / copy.FramesPerSecond - 1e-9)))
                throw new InvalidDataException(
                    $"Some source keys are less than one frame apart at {copy.FramesPerSecond} FPS. " +
                    "Increase the destination animation's FPS before copying.");
            copy.Validate();

            Guid copiedId = newTrack.Id;
            // The constructor archives the scratch tracks before finally disposes them; if the
            // editor does not run the command, Execute returns null.
            if (!editor.ExecuteCommand(new CopyMotionAnimationCmd(editor, copiedTracks, copy.Length)))
                return null;

            // The live track is found again by id, because the scratch track is disposed in
            // finally.
            IwAnimationTrack copied = draft.ObjectTracks.Single(t => t.Id == copiedId);
            if ((editor.Selection.Filter & AnimationSelectionFilter.Tracks) == 0)
                editor.Selection.Filter = AnimationSelectionFilter.Tracks;
            editor.Activate(copied);
            editor.Seek(startTime, false);
            editor.SetStatus($"Copied {source.Name} to {members.Length} object(s). The copy is independent; the original is unchanged.");
            return copied;
        }
        finally {
            // Runs on every path, including the validation throws above.
            copy.Dispose();
        }
    }

    protected override void ExecuteInternal() {
        foreach (var archived in tracks)
            archived.Restore(Editor.Sequence);
        // Set after the tracks are restored so Validate sees both the new tracks and the grown
        // length.
        Editor.Sequence.Length = afterLength;
        Editor.Sequence.Validate();
    }

    protected override void UndoInternal() {
        var ids = tracks.Select(t => t.Id).ToHashSet();
        // The matches are collected into an array first, so disposing does not happen during the
        // live enumeration.
        foreach (var child in Editor.Sequence.Tracks.Where(t => ids.Contains(t.Id)).ToArray())
            child.Dispose();
        Editor.Sequence.Length = beforeLength;
    }
}
