/*
 * Provides the parameter-panel command that animates whole selected objects on one animation
 * track. It shows gizmo placement, timing, mirror, repeat, transparency, easing and keyframe
 * settings, and writes each edited value into the track through the AnimationEditor. The
 * constructor subscribes to its own PropertyChanged and to editor.Changed, then calls Refresh to
 * copy the track's current state into the parameters; the synchronizing flag keeps those copies
 * from being treated as user edits. ParameterChanged routes each property name to an editor or
 * track call, mostly bracketed by BeginEdit and Notify, and on failure shows a status message and
 * calls Refresh to restore the values. The two buttons only raise events, and Dispose removes the
 * subscriptions.
 */
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.SolidsSharp.Core;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

// Animates selected whole objects. Dragging the gizmo updates time-keyed
// object transform samples on the track's object transform keys. The playhead
// time therefore determines when the complete recorded pose is displayed.
internal class ObjectAnimationCommand : AddToTrackAnimationCmd
{
    /// <summary>
    /// Shared editor used for undoable edits, status messages, the playhead time and pose
    /// evaluation.
    /// </summary>
    private readonly AnimationEditor editor;
    /// <summary>
    /// Called again on every use rather than cached, so the command always acts on whichever track
    /// the delegate currently returns; when it returns null, most handlers do nothing.
    /// </summary>
    private readonly Func<IwAnimationTrack?> resolveTrack;
    /// <summary>
    /// True only while Refresh is writing parameters. ParameterChanged and Refresh both return
    /// early while it is set, so Refresh's own writes never turn into track edits and a Changed
    /// event raised meanwhile does not start Refresh again.
    /// </summary>
    private bool synchronizing;
    private bool actionsEnabled;

    /// <summary>
    /// Requires an editable editor whose sequence's grandparent is the open, undisposed platform
    /// context, and at least one selected transform object that is non-null, undisposed and
    /// moveable. The comparison with true turns a null ObjectExec into false.
    /// </summary>
    internal static bool CanExecute(AnimationEditor editor)
        => AnimationEditCommand.CanEdit(editor) &&
           editor.Sequence.Parent?.Parent is PlatformContext context &&
           !context.IsDisposed &&
           ReferenceEquals(context, Teltazo.VPGATopLevelObjects.Global.OpenContext) &&
           context.ObjectExec?.GetSelectedTransformObjects().Any(item =>
               item is not null &&
               !item.IsDisposed &&
               item.IsMoveable) == true;

    /// <summary>
    /// The base receives the sequence's grandparent context, or Global.OpenContext when that is not
    /// a PlatformContext, together with the track resolved once at construction.
    /// </summary>
    internal ObjectAnimationCommand(
        AnimationEditor editor,
        Func<IwAnimationTrack?> resolveTrack)
        : base(editor.Sequence.Parent?.Parent as PlatformContext ??
              Teltazo.VPGATopLevelObjects.Global.OpenContext, editor, resolveTrack())
    {
        this.editor = editor;
        this.resolveTrack = resolveTrack;
        // ParameterChanged is attached before Refresh runs, but Refresh sets synchronizing, so its
        // initial writes make no edits.
        PropertyChanged += ParameterChanged;
        editor.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// While EditingTrack is set, the command reports the track-editing command's name instead of
    /// its own.
    /// </summary>
    public override string GetTypeName() => EditingTrack
        ? EditTrackAnimationCmd.GetCommandName()
        : GetCommandName();

    public static string GetCommandName() => "Animate Objects";

    public static string GetToolTip() =>
        "Animate selected objects or set their transform keyframe at the playhead.";

    public static string GetURI24Resource() =>
        "avares://PowerSurfacingStudio/Resources/Animation/" +
        "AnimateObjects_24.png";

    public static string GetURI32Resource() =>
        "avares://PowerSurfacingStudio/Resources/Animation/" +
        "AnimateObjects_32.png";
    /// <summary>
    /// Also selects the icon returned by GetURI.
    /// </summary>
    internal bool EditingTrack { get; set; }
    /// <summary>
    /// Raised only by the button setters below; this class never handles these events itself.
    /// </summary>
    internal event Action? InsertKeyframeRequested;
    internal event Action? ExtendTrackRequested;
    public bool AnimationActionsEnabled
    {
        get => actionsEnabled;
        internal set
        {
            // Skipping equal values avoids change notifications for the buttons bound through
            // EnabledProperty when nothing changed.
            if (actionsEnabled == value) return;
            actionsEnabled = value;
            NotifyPropertyChanged(nameof(AnimationActionsEnabled));
        }
    }

    /// <summary>
    /// Any change to GizmoX, GizmoY or GizmoZ makes ParameterChanged write all three placements
    /// into the track at once.
    /// </summary>
    [Param(
        Title = "Gizmo X",
        Default = IwGizmoBoxPosition.Min,
        ToolTip = "Place the gizmo at the minimum, center, or maximum X of the objects' bounding box. " +
                  "Existing keyframes are unchanged.")]
    public IwGizmoBoxPosition GizmoX
    {
        get => GetValue<IwGizmoBoxPosition>(nameof(GizmoX));
        set => SetValue(nameof(GizmoX), value, true);
    }

    [Param(
        Title = "Gizmo Y",
        Default = IwGizmoBoxPosition.Min,
        ToolTip = "Place the gizmo at the minimum, center, or maximum Y of the objects' bounding box.")]
    public IwGizmoBoxPosition GizmoY
    {
        get => GetValue<IwGizmoBoxPosition>(nameof(GizmoY));
        set => SetValue(nameof(GizmoY), value, true);
    }

    [Param(
        Title = "Gizmo Z",
        Default = IwGizmoBoxPosition.Min,
        ToolTip = "Place the gizmo at the minimum, center, or maximum Z of the objects' bounding box.")]
    public IwGizmoBoxPosition GizmoZ
    {
        get => GetValue<IwGizmoBoxPosition>(nameof(GizmoZ));
        set => SetValue(nameof(GizmoZ), value, true);
    }

    public override Uri GetURI() => new(
        EditingTrack
            ? "avares://PowerSurfacingStudio/Resources/SubD/" +
              "S_QuickMove_32.png"
            : GetURI32Resource());

    /// <summary>
    /// Reports no change because the edits are applied one at a time in ParameterChanged as
    /// parameters change, not here.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
        => GeomCommandExecutionResult.NoChange;

    [TimeParam(
        Title = "Duration",
        Default = 2d,
        Min = 0,
        Max = 86400d,
        Inc = 0.1,
        ToolTip = "Duration of this motion in seconds, not the whole sequence. " +
                  "Keeps its start fixed, retimes its keyframes, and " +
                  "moves the playhead to its end. Cancel restores " +
                  "the original motion.")]
    public Time Duration
    {
        get => GetValue<Time>(nameof(Duration));
        // Seconds pass through IwMath.SnapAndTruncate before they are stored; MirrorOffset,
        // ExtensionDuration and KeyframeTime do the same, while RepeatDelay is stored as given.
        set => SetValue(nameof(Duration), new Time(IwMath.SnapAndTruncate(value.Seconds)), true);
    }

    [Param(
        Title = "Mirror",
        Default = false,
        ToolTip = "Play this object track forward, optionally hold at the ending pose, then play it " +
                  "backward to return to its starting pose. The original keyframes are unchanged.")]
    public bool MirrorPlayback
    {
        get => GetValue<bool>(nameof(MirrorPlayback));
        set => SetValue(nameof(MirrorPlayback), value, true);
    }

    [TimeParam(
        Title = "Mirror Delay",
        Default = 0d,
        Min = 0d,
        Max = 86400d,
        Inc = 0.1,
        ToolTip = "Seconds to hold the ending pose after forward playback before the mirrored " +
                  "return starts.")]
    public Time MirrorOffset
    {
        get => GetValue<Time>(nameof(MirrorOffset));
        set => SetValue(nameof(MirrorOffset), new Time(IwMath.SnapAndTruncate(value.Seconds)), true);
    }

    [Param(
        Title = "Repeat",
        Default = false,
        ToolTip = "Repeat the whole track, including its mirrored return when enabled.")]
    public bool RepeatPlayback
    {
        get => GetValue<bool>(nameof(RepeatPlayback));
        set => SetValue(nameof(RepeatPlayback), value, true);
    }

    [Param(
        Title = "Repeat count",
        Default = 1,
        Min = 0,
        Max = 100000,
        Inc = 1,
        ToolTip = "Additional plays after the original. 3 means four plays total. " +
                  "0 repeats until the animation ends.")]
    public int RepeatCount
    {
        // The track checks the range of this value in ParameterChanged before any edit.
        get => GetValue<int>(nameof(RepeatCount));
        set => SetValue(nameof(RepeatCount), value, true);
    }

    [TimeParam(
        Title = "Repeat delay",
        Default = 0d,
        Min = 0d,
        Max = 86400d,
        Inc = 0.1,
        ToolTip = "Hold after the complete forward and mirrored-return cycle, before the next " +
                  "cycle begins.")]
    public Time RepeatDelay
    {
        get => GetValue<Time>(nameof(RepeatDelay));
        set => SetValue(nameof(RepeatDelay), value, true);
    }

    [TimeParam(
        Title = "Extend by",
        Default = 2d,
        Min = 0,
        Max = 86400d,
        Inc = 0.1,
        ToolTip = "Seconds added after the track's current end by Extend track. Existing keyframe " +
                  "times and poses are preserved. This does not stretch the whole motion.")]
    public Time ExtensionDuration
    {
        get => GetValue<Time>(nameof(ExtensionDuration));
        // ParameterChanged has no branch for this value, so changing it edits nothing by itself.
        set => SetValue(nameof(ExtensionDuration), new Time(IwMath.SnapAndTruncate(value.Seconds)), true);
    }

    [TimeParam(
        Title = "Keyframe",
        Default = 0d,
        Min = 0,
        Max = 86400d,
        Inc = 0.1,
        ToolTip = "The time in seconds at which dragging edits the object pose. Hold A while " +
                  "dragging to append a segment using the first " +
                  "segment's movement speed (2 seconds if it has no translation). " +
                  "Release A to freeze the time; press A again " +
                  "to add another segment.")]
    public Time KeyframeTime
    {
        get => GetValue<Time>(nameof(KeyframeTime));
        set => SetValue(nameof(KeyframeTime), new Time(IwMath.SnapAndTruncate(value.Seconds)), true);
    }

    [Param(
        Title = "Transparency (%)",
        Default = 0d,
        Min = 0,
        Max = 100,
        Inc = 1,
        ToolTip = "Transparency at this object keyframe. 0% preserves the material, 50% lets objects " +
                  "behind show through, and 100% excludes the object from rendering. Values " +
                  "interpolate between keyframes without changing the saved material.")]
    public double TransparencyPercent
    {
        get => GetValue<double>(nameof(TransparencyPercent));
        set
        {
            // NaN or infinity is ignored and the previous value stays; finite values are clamped,
            // so 150 becomes 100 and -5 becomes 0.
            if (!double.IsFinite(value)) return;
            SetValue(nameof(TransparencyPercent), Math.Clamp(value, 0d, 100d), true);
        }
    }

    [Param(
        Title = "Start ease-in",
        Default = 20d,
        Min = 0d,
        Max = 100d,
        Inc = 5d,
        ControlFlags = ParameterControlTypes.None,
        ToolTip = "Percentage of the first interval used for acceleration. 20% " +
                  "of two seconds is 0.4 seconds; 0 removes start easing.")]
    public double StartEaseIn
    {
        get => GetValue<double>(nameof(StartEaseIn));
        // Snapped but not clamped here; the 0 to 100 bound is applied when ParameterChanged stores
        // it on the track.
        set => SetValue(nameof(StartEaseIn), IwMath.SnapAndTruncate(value), true);
    }

    [Param(
        Title = "End ease-out",
        Default = 20d,
        Min = 0d,
        Max = 100d,
        Inc = 5d,
        ControlFlags = ParameterControlTypes.None,
        ToolTip = "Percentage of the last interval used for deceleration. 20% " +
                  "of two seconds is 0.4 seconds; 0 removes end easing.")]
    public double EndEaseOut
    {
        get => GetValue<double>(nameof(EndEaseOut));
        set => SetValue(nameof(EndEaseOut), IwMath.SnapAndTruncate(value), true);
    }

    internal string? CurveType
    {
        get
        {
            IwAnimationTrack? track = resolveTrack();
            if (track is null || track.IsDisposed) return null;
            // The last key is skipped because it has no segment to a next key. With three keys
            // whose paths are Linear, Linear and Tangent, only the first two remain and the result
            // is "Linear".
            string[] paths = track.ObjectTransformKeys
                .SkipLast(1)
                .Select(key => key.PathToNext)
                .Distinct()
                .ToArray();
            // A UI name comes back only when every segment shares one known path; mixed paths, an
            // unknown path, or fewer than two keys give null.
            return paths.Length == 1 ? paths[0] switch
            {
                "3D spline" => "NURBS",
                "Tangent" => "Bezier",
                "Linear" => "Linear",
                _ => null
            } : null;
        }
    }

    internal void SetCurveType(string curveType)
    {
        // Checked before mapping, so a disposed command or a missing track returns quietly even
        // when the name is invalid.
        if (IsDisposed || resolveTrack() is not { IsDisposed: false } track)
            return;
        string path = curveType switch
        {
            "NURBS" => "3D spline",
            "Bezier" => "Tangent",
            "Linear" => "Linear",
            _ => throw new ArgumentException("Choose NURBS, Bezier or Linear.", nameof(curveType))
        };
        // Unlike CurveType this looks at every key, including the last. It returns when nothing
        // would change, so no empty edit is opened.
        if (track.ObjectTransformKeys.All(key => key.PathToNext == path)) return;
        // BeginEdit must come before the key changes and Notify after them, so all keys change in
        // one edit.
        editor.BeginEdit();
        foreach (IwObjectTransformKeyframe key in track.ObjectTransformKeys)
            key.PathToNext = path;
        editor.Notify();
    }

    [ButtonParam(
        Title = "Insert keyframe",
        IconUri =
            "avares://PowerSurfacingStudio/Resources/Animation/" +
            "InsertKeyframe_24.png",
        DarkIconUri =
            "avares://PowerSurfacingStudio/Resources/Animation/" +
            "InsertKeyframe_24.Dark.png",
        EnabledProperty = nameof(AnimationActionsEnabled),
        ToolTip = "Record the current object pose at the playhead. Update an " +
                  "existing keyframe instead of duplicating it.")]
    public ButtonParameter InsertObjectKeyframe
    {
        // The value is never read; assigning the property is how a button press arrives, and it is
        // acted on only while the command is live and actions are enabled.
        get => default;
        set
        {
            if (!IsDisposed && AnimationActionsEnabled)
                InsertKeyframeRequested?.Invoke();
        }
    }

    [ButtonParam(
        Title = "Extend track",
        IconUri =
            "avares://PowerSurfacingStudio/Resources/Animation/" +
            "ExtendTrack_24.png",
        DarkIconUri =
            "avares://PowerSurfacingStudio/Resources/Animation/" +
            "ExtendTrack_24.Dark.png",
        EnabledProperty = nameof(AnimationActionsEnabled),
        ToolTip = "Accept the motion and append an end keyframe using " +
                  "Extend by (s). Existing timing is preserved.")]
    public ButtonParameter ExtendObjectAnimationTrack
    {
        get => default;
        set
        {
            if (!IsDisposed && AnimationActionsEnabled)
                ExtendTrackRequested?.Invoke();
        }
    }

    private void ParameterChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Ignores the property writes made by Refresh.
        if (synchronizing) return;
        if (args.PropertyName is nameof(CenterSource) or nameof(OrientationSource))
        {
            if (resolveTrack() is { } track)
            {
                // Values outside the enum, such as cast integers, return without rebuilding the
                // track.
                if (!Enum.IsDefined(CenterSource) ||
                    !Enum.IsDefined(OrientationSource))
                    return;
                // Passes the track's own ObjectIds, so the same objects are kept while the center
                // and orientation sources change.
                MembershipAnimationCommand.ReplaceDuringEdit(
                    editor,
                    track,
                    track.ObjectIds,
                    CenterSource,
                    OrientationSource);
                return;
            }
        }
        else if (args.PropertyName is nameof(GizmoX) or nameof(GizmoY) or nameof(GizmoZ))
        {
            if (resolveTrack() is { } track)
            {
                // Changing the anchor is a persistent track edit. Existing
                // pose keyframes are deliberately left unchanged.
                editor.BeginEdit();
                track.SetGizmoPlacement(GizmoX, GizmoY, GizmoZ);
                editor.Notify();
                return;
            }
        }
        else if (args.PropertyName is nameof(RepeatPlayback) or nameof(RepeatCount) or nameof(RepeatDelay))
        {
            if (resolveTrack() is { } track)
            {
                try
                {
                    // Validate before editing so invalid settings leave the track untouched.
                    track.ValidateRepeatSettings(RepeatPlayback, RepeatCount, RepeatDelay.Seconds);
                    editor.BeginEdit();
                    track.SetRepeat(
                            RepeatPlayback,
                            RepeatCount,
                            RepeatDelay.Seconds);
                    // The sequence only grows to cover the track's playback end: a length of 5
                    // with an end of 12 becomes 12, while an end of 3 leaves 5.
                    editor.Sequence.Length = Math.Max(editor.Sequence.Length, track.PlaybackEnd);
                    editor.Notify();
                }
                catch (InvalidDataException ex)
                {
                    // The track was not edited; Refresh puts the parameters back to the track's
                    // stored repeat values.
                    editor.SetStatus(ex.Message);
                    Refresh();
                }
                return;
            }
        }
        else if (args.PropertyName == nameof(KeyframeTime))
        {
            // Forwarded without resolving a track, as the time in seconds.
            editor.SetObjectKeyframeTime((double)KeyframeTime);
            return;
        }
        else if (args.PropertyName == nameof(TransparencyPercent))
        {
            if (resolveTrack() is { } track)
            {
                // The pose at the current editor time, or the identity pose when evaluation gives
                // null; only Transparency is replaced, so 40 stores 0.4 and keeps the position.
                IwObjectTransformPose current = editor.EvaluateObjectTransform(track) ??
                    IwObjectTransformPose.Identity;
                editor.SetObjectKeyframeDuringEdit(track, current with { Transparency = TransparencyPercent / 100d });
                return;
            }
        }
        else if (args.PropertyName == nameof(Duration))
        {
            if (resolveTrack() is { } track)
            {
                // On failure the editor supplies a message, which is shown before Refresh restores
                // the stored duration.
                if (!editor.TrySetObjectDurationDuringEdit(track, Duration.Seconds, out string? message))
                {
                    editor.SetStatus(message!);
                    Refresh();
                }
                return;
            }
        }
        else if (args.PropertyName is nameof(MirrorPlayback) or nameof(MirrorOffset))
        {
            if (resolveTrack() is { } track)
            {
                if (!editor.TrySetObjectMirrorDuringEdit(
                        track,
                        MirrorPlayback,
                        MirrorOffset.Seconds,
                        out string? message))
                {
                    editor.SetStatus(message!);
                    Refresh();
                    return;
                }
                // Runs only on success, so PlaybackEnd already reflects the new mirror settings.
                editor.SetStatus(MirrorPlayback
                    ? $"Mirrored return starts {AnimationTime.Duration(MirrorOffset.Seconds)} after the " +
                      $"track ends and finishes at {AnimationTime.Duration(track.PlaybackEnd)}."
                    : "Mirrored return disabled. The forward keyframes are unchanged.");
                return;
            }
        }
        else if (args.PropertyName is nameof(StartEaseIn) or nameof(EndEaseOut))
        {
            if (resolveTrack() is { } track)
            {
                // Both ease properties share this branch; the property name picks which value and
                // which track field to update.
                double value = args.PropertyName == nameof(StartEaseIn)
                    ? StartEaseIn
                    : EndEaseOut;
                // A non-finite value makes no edit; Refresh shows the stored value again.
                if (!double.IsFinite(value))
                {
                    Refresh();
                    return;
                }
                // Treat the change as one undoable edit and store only the
                // bounded percentage for its own interval.
                editor.BeginEdit();
                // Clamped as it is stored, so 120 is saved as 100.
                if (args.PropertyName == nameof(StartEaseIn))
                    track.EaseIn = Math.Clamp(value, 0d, 100d);
                else
                    track.EaseOut = Math.Clamp(value, 0d, 100d);
                editor.Notify();
            }
        }
    }

    internal void InsertKeyframe()
    {
        // Does nothing when disposed or when no track resolves; the editor decides the key's time
        // and pose.
        if (IsDisposed || resolveTrack() is not { } track) return;
        IwObjectTransformKeyframe key = editor.InsertObjectKeyframeDuringEdit(track);
        editor.SetStatus(
            $"Keyframe recorded at {AnimationTime.Duration(key.Time)}. " +
            "Move the playhead and drag the gizmo to record another pose.");
    }

    private void Refresh()
    {
        if (synchronizing) return;
        // Set before any write and cleared in finally, so an exception partway through cannot
        // leave change handling switched off.
        synchronizing = true;
        try
        {
            IwAnimationTrack? track = resolveTrack();
            // Without a track or settings the defaults apply: CenterSource's default value,
            // FirstSelected, Min placements, repeat count 1 and ease 20; Duration falls back to 0
            // rather than the attribute default of 2.
            CenterSource = track?.ObjectTransformSettings?.CenterSource ??
                           default;
            OrientationSource = track?.ObjectTransformSettings?.OrientationSource ??
                                IwAnimationBoxSource.FirstSelected;
            GizmoX = track?.ObjectTransformSettings?.GizmoX ?? IwGizmoBoxPosition.Min;
            GizmoY = track?.ObjectTransformSettings?.GizmoY ?? IwGizmoBoxPosition.Min;
            GizmoZ = track?.ObjectTransformSettings?.GizmoZ ?? IwGizmoBoxPosition.Min;
            Duration = new Time(track?.Duration ?? 0d);
            MirrorPlayback = track?.MirrorPlayback ?? false;
            MirrorOffset = new Time(track?.MirrorOffset ?? 0d);
            RepeatPlayback = track?.RepeatPlayback ?? false;
            RepeatCount = track?.RepeatCount ?? 1;
            RepeatDelay = new Time(track?.RepeatDelay ?? 0d);
            // Follows the editor's current time rather than anything stored on the track.
            KeyframeTime = new Time(editor.Time);
            // The evaluated fraction becomes a percentage, so 0.25 is shown as 25.
            TransparencyPercent = track is null
                ? 0d
                : (editor.EvaluateObjectTransform(track)?.Transparency ?? 0d) * 100d;
            StartEaseIn = track?.EaseIn ?? 20d;
            EndEaseOut = track?.EaseOut ?? 20d;
        }
        finally { synchronizing = false; }
    }

    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check keeps a second Dispose from unsubscribing again; removing the
        // Refresh handler stops the editor from calling back into a disposed command.
        if (disposing && !IsDisposed)
        {
            PropertyChanged -= ParameterChanged;
            editor.Changed -= Refresh;
            // Clearing the events drops every handler attached from outside.
            InsertKeyframeRequested = null;
            ExtendTrackRequested = null;
        }
        base.Dispose(disposing);
    }
}
