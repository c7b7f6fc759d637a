/*
 * Defines an explode animation command that keeps the GUIDs of the movable selected objects as its
 * members and stores its settings through the base's GetValue and SetValue. ValidateMembers checks
 * the editor state, the members and each setting, and Apply runs that check before passing the
 * values to the editor's CreateExplosion. Apply reports failures through the editor status line
 * and returns false.
 */
using Teltazo.PelsaVia.Animation;
namespace Teltazo.Cyborg3D.Animation;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.IO;
using System.Linq;
internal sealed class ExplodeAnimationCmd : AddToTrackAnimationCmd {
    readonly PlatformContext context;
    readonly AnimationEditor editor;
    public static string GetCommandName() => "Explode";
    public static string GetToolTip() => "Move selected objects outward from the model or selection center, together or with delayed starts. Create one track or an independently editable track for each object.";
    public static string GetURI24Resource() => MirrorExplodeCommand.GetURI24Resource();
    public static string GetURI32Resource() => MirrorExplodeCommand.GetURI32Resource();
    /// <summary>
    /// The base gets only GUIDs of selected objects that are non-null, not disposed and movable,
    /// and it excludes mesh face group objects. ValidateMembers later checks each GUID again
    /// against the live context.
    /// </summary>
    internal ExplodeAnimationCmd(PlatformContext context, AnimationEditor editor)
    : base(context, editor, context.ObjectExec.GetSelectedGeometryObjects()
        .Where(o => o != null && !o.IsDisposed && o.IsMoveable && !(o is VPGAMeshFaceGroupObject)).Select(o => o.UniqueGUID)) {
        this.context = context; this.editor = editor;
    }

    public override string GetTypeName() => GetCommandName();

    public override Uri GetURI() => new(GetURI32Resource());

    public override IwTArray<string> GetSelectionListNames() => new() { "Objects to explode" };

    /// <summary>
    /// The value is converted to relative units before it is checked or used, and validation
    /// rejects zero, so the Min of 0 still fails.
    /// </summary>
    [DistanceParam(DistanceUnits.Relative, Title = "Explode distance", Default = 20, Min = 0, Max = 1e12, Inc = 1, ToolTip = "Outward travel of each object in model units. An object exactly at the explosion center remains stationary.")]
    public Distance ExplodeDistance { get => GetValue<Distance>(nameof(ExplodeDistance)); set => SetValue(nameof(ExplodeDistance), value, true); }

    [Param(Title = "Center", Default = ExplosionCenter.EntireModel, ToolTip = "Use the bounds center of the entire model (including hidden parts), or only the selected objects.")]
    public ExplosionCenter Center { get => GetValue<ExplosionCenter>(nameof(Center)); set => SetValue(nameof(Center), value, true); }

    [Param(Title = "Timing", Default = ExplosionTiming.Simultaneous, ToolTip = "Sequential starts with the object farthest from the selected objects' center. Each successive start is delayed; moves may overlap.")]
    public ExplosionTiming Timing { get => GetValue<ExplosionTiming>(nameof(Timing)); set => SetValue(nameof(Timing), value, true); }

    [TimeParam(Title = "Duration per object", Default = 2, Min = 0, Max = 86400, Inc = .1, ToolTip = "Time each object takes to complete its outward move.")]
    public Time Duration { get => GetValue<Time>(nameof(Duration)); set => SetValue(nameof(Duration), value, true); }

    [TimeParam(Title = "Start delay", Default = .2, Min = 0, Max = 86400, Inc = .1, ToolTip = "Seconds between successive starts in Sequential mode. A delay shorter than Duration gives overlapping moves; zero starts all objects together.")]
    public Time Delay { get => GetValue<Time>(nameof(Delay)); set => SetValue(nameof(Delay), value, true); }

    [Param(Title = "Tracks", Default = ExplosionTracks.TrackPerObject, ToolTip = "Separate tracks use ordinary motion keyframes so each object's path and timing can be edited afterward. Single Track keeps the explosion together.")]
    public ExplosionTracks Tracks { get => GetValue<ExplosionTracks>(nameof(Tracks)); set => SetValue(nameof(Tracks), value, true); }

    internal override bool ValidateMembers(out string error) {
        // The delay counts only in Sequential mode. Otherwise a stored Delay does not affect the
        // time limit.
        error = null; double distance = ExplodeDistance.ConvertTo(DistanceUnits.Relative);
        double delay = Timing == ExplosionTiming.Sequential ? Delay.Seconds : 0;
        // Edits are refused while another animation edit is active or when this command's context
        // is no longer the open one.
        if (!AnimationEditCommand.CanEdit(editor) || context.IsDisposed || context != Global.OpenContext) error = "Finish the current animation edit first.";
        else if (MemberIds.Length == 0 || MemberIds.Any(id => !CanSelect(context.GetChildByGuid(id)))) error = "Choose at least one movable top-level object.";
        else if (!Enum.IsDefined(Center) || !Enum.IsDefined(Timing) || !Enum.IsDefined(Tracks) || !double.IsFinite(distance) || distance <= 0
            || !double.IsFinite(Duration.Seconds) || Duration.Seconds < 1d / editor.Sequence.FramesPerSecond || !double.IsFinite(delay)
            || delay < 0 || editor.Time + Duration.Seconds + delay * (MemberIds.Length - 1) > 86400) error = "Choose a positive distance, a duration of at least one frame, and delays that finish within 24 hours.";
        return error == null;
    }

    internal override bool Apply() {
        if (!ValidateMembers(out string error)) { editor.SetStatus(error); return false; }
        // The Center and Tracks enums are passed as booleans: true means the selected-objects
        // center and one track per object. The delay is zero unless Timing is Sequential.
        // InvalidDataException and ArgumentException from CreateExplosion become a status message,
        // and other exceptions propagate.
        try { editor.CreateExplosion(context, MemberIds, ExplodeDistance.ConvertTo(DistanceUnits.Relative), Duration.Seconds,
            Timing == ExplosionTiming.Sequential ? Delay.Seconds : 0, Center == ExplosionCenter.SelectedObjects, Tracks == ExplosionTracks.TrackPerObject); return true; }
        catch (Exception e) when (e is InvalidDataException or ArgumentException) { editor.SetStatus(e.Message); return false; }
    }
}
