/*
 * Keeps three mirror-axis switches and the edited track's MirrorAxes flags in step, in both
 * directions. Toggling a switch raises PropertyChanged, and AxisChanged combines the switches into
 * one flag value and writes it to a mirror-explode track between editor.BeginEdit and
 * editor.Notify. Each editor.Changed event runs RefreshAxes, which copies the track's flags back
 * onto the switches. The synchronizingAxes field stops one direction from re-triggering the other.
 * Both handlers are attached in the constructor and detached in Dispose.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// Animates an explosion driven by the first-selected object, mirrored about chosen world-axis planes.
/// While a mirror-explode track is edited, its per-axis mirror state stays in sync with the axis switches.
/// </summary>
internal sealed class MirrorExplodeCommand : ObjectAnimationCommand
{
    private readonly AnimationEditor editor;

    private readonly Func<IwAnimationTrack?> resolveTrack;

    /// <summary>
    /// Set only while RefreshAxes writes the switches. AxisChanged then ignores the resulting
    /// PropertyChanged events instead of writing the same flags straight back to the track.
    /// </summary>
    private bool synchronizingAxes;

    internal static bool CanExecute(AnimationEditor editor)
    {
        if (AnimationEditCommand.CanEdit(editor))
        {
            var context = Global.OpenContext;
            // Selection is counted only when the open context is live and is the grandparent of
            // the edited sequence.
            if (context is not null && !context.IsDisposed
                && ReferenceEquals(editor.Sequence.Parent?.Parent, context))
            {
                // The first-selected object is the driver, so at least two distinct movable objects are needed.
                return context.ObjectExec.GetSelectedTransformObjects()
                    .Where(item => item is not null && !item.IsDisposed && item.IsMoveable)
                    .DistinctBy(item => item.UniqueGUID).Take(2).Count() == 2;
            }
        }

        return false;
    }

    public static string GetCommandName() => "Mirror Explode";

    public static string GetToolTip()
        => "Animate an explosion driven by the first-selected object, mirrored about chosen world-axis planes.";

    public static string GetURI24Resource()
        => "avares://PowerSurfacingStudio/Resources/Animation/MirrorExplode_24.png";

    public static string GetURI32Resource()
        => "avares://PowerSurfacingStudio/Resources/Animation/MirrorExplode_32.png";

    internal MirrorExplodeCommand(
        AnimationEditor editor,
        Func<IwAnimationTrack?> resolveTrack)
        : base(editor, resolveTrack)
    {
        this.editor = editor;
        this.resolveTrack = resolveTrack;

        PropertyChanged += this.AxisChanged;
        editor.Changed += this.RefreshAxes;
        // Initial sync, so the switches show an existing track's flags as soon as the command is
        // built.
        this.RefreshAxes();
    }

    public override string GetTypeName()
    {
        // While a track is being edited the base name is shown; otherwise this command's own name
        // is shown.
        return this.EditingTrack ? base.GetTypeName() : GetCommandName();
    }

    public override Uri? GetURI()
    {
        return this.EditingTrack
            ? base.GetURI()
            : new Uri(GetURI32Resource());
    }

    // Per-axis mirror switches; changes are written to the edited track's MirrorAxes.
    [Param(Title = "Mirror X", Default = true,
           ToolTip = "Mirror the driver's X movement for objects on the opposite side of " +
                     "the selection center's YZ plane.")]
    public bool MirrorX
    {
        get => GetValue<bool>(nameof(MirrorX));
        set => SetValue(nameof(MirrorX), value, true);
    }

    [Param(Title = "Mirror Y", Default = true,
           ToolTip = "Mirror the driver's Y movement for objects on the opposite side of " +
                     "the selection center's XZ plane.")]
    public bool MirrorY
    {
        get => GetValue<bool>(nameof(MirrorY));
        set => SetValue(nameof(MirrorY), value, true);
    }

    [Param(Title = "Mirror Z", Default = true,
           ToolTip = "Mirror the driver's Z movement for objects on the opposite side of " +
                     "the selection center's XY plane.")]
    public bool MirrorZ
    {
        get => GetValue<bool>(nameof(MirrorZ));
        set => SetValue(nameof(MirrorZ), value, true);
    }

    private void AxisChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (this.synchronizingAxes
            || args.PropertyName != nameof(this.MirrorX)
            && args.PropertyName != nameof(this.MirrorY)
            && args.PropertyName != nameof(this.MirrorZ))
        {
            return; // synchronizing the controls from the track, or another property
        }

        var track = this.resolveTrack();
        // A null track also lands here, because the null-conditional comparison is then not equal
        // to MirrorExplode.
        if (track?.TransformMode != IwObjectTransformMode.MirrorExplode)
        {
            return; // no mirror-explode track is being edited
        }

        // For example, X on, Y off and Z on give X | Z, and all three off give None.
        var axes = (this.MirrorX ? IwMirrorExplodeAxes.X : IwMirrorExplodeAxes.None)
                   | (this.MirrorY ? IwMirrorExplodeAxes.Y : IwMirrorExplodeAxes.None)
                   | (this.MirrorZ ? IwMirrorExplodeAxes.Z : IwMirrorExplodeAxes.None);

        // The flag write sits between BeginEdit and Notify, so the editor is told of the change
        // only after MirrorAxes holds the new value.
        this.editor.BeginEdit();
        track.MirrorAxes = axes;
        this.editor.Notify();
    }

    // Push the edited track's axes onto the controls; without a track the current values stay.
    private void RefreshAxes()
    {
        // Returns when re-entered during its own writes, or when no track resolves, so the
        // switches keep their current values.
        if (this.synchronizingAxes || this.resolveTrack() is not { } track)
        {
            return;
        }

        // The finally block always clears the flag, even if a setter throws. Without it,
        // AxisChanged would ignore every later switch change.
        this.synchronizingAxes = true;
        try
        {
            // Each switch is on when its bit is set. For example, MirrorAxes = Y gives MirrorX
            // false, MirrorY true and MirrorZ false.
            this.MirrorX = (track.MirrorAxes & IwMirrorExplodeAxes.X) != 0;
            this.MirrorY = (track.MirrorAxes & IwMirrorExplodeAxes.Y) != 0;
            this.MirrorZ = (track.MirrorAxes & IwMirrorExplodeAxes.Z) != 0;
        }
        finally
        {
            this.synchronizingAxes = false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Handlers are removed only on an explicit dispose of a live command, so the editor stops
        // calling RefreshAxes on it.
        if (disposing && !this.IsDisposed)
        {
            this.PropertyChanged -= this.AxisChanged;
            this.editor.Changed -= this.RefreshAxes;
        }

        base.Dispose(disposing);
    }
}
