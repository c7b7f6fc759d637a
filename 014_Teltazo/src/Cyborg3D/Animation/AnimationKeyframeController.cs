/*
 * Keeps an AnimationKeyframeEditMode pushed while the AnimationEditor's state calls for keyframe
 * editing, and closes it otherwise. Editor events feed Refresh, which posts one deferred check to
 * the UI thread; that check pushes a new mode, opens its property panel, or stops it. Stop closes
 * the mode, and the mode's Ended event clears the reference. A static list of live controllers
 * lets the Delete key reach the newest eligible one.
 */
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Owns the temporary Keyframe Edit mode for an AnimationEditor.</summary>
internal sealed class AnimationKeyframeController : IDisposable
{
    /// <summary>
    /// Holds every constructed controller until Dispose; KeyDown searches from the end, so the
    /// newest match wins.
    /// </summary>
    private static readonly List<AnimationKeyframeController> instances = [];
    private readonly AnimationEditor editor;
    private readonly PlatformContext context;
    private readonly AnimationPathOverlay overlay;
    private readonly Func<bool> enabled;
    /// <summary>
    /// queued collapses several Refresh calls into one posted check; closing makes Refresh ignore
    /// calls and keeps the selection while Stop closes the mode.
    /// </summary>
    private bool queued, closing, disposed;
    internal AnimationKeyframeEditMode Mode { get; private set; }

    /// <summary>Raised when the edit mode ends or its properties change.</summary>
    internal event Action EditingChanged;
    private void NotifyEditingChanged() { EditingChanged?.Invoke(); }

    internal AnimationKeyframeController(AnimationEditor editor, PlatformContext context, AnimationPathOverlay overlay, Func<bool> enabled)
    {
        this.editor = editor;
        this.context = context;
        this.overlay = overlay;
        this.enabled = enabled;
        instances.Add(this);
        editor.Changed += Refresh;
        editor.ObjectAnimationRequested += Stop;
        editor.StringObjectMovementRequested += Stop;
        editor.EditCameraPointsRequested += Stop;
        Refresh();
    }

    /// <summary>
    /// Acts only on an unhandled Delete with no modifiers while the selection or keyframe mode is
    /// current; otherwise returns false and leaves the event alone.
    /// </summary>
    internal static bool KeyDown(KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Delete || e.KeyModifiers != 0
            || Global.CommandModeController.CurrentCommandMode is not VPGATopLevelSelectionCmdMode and not AnimationKeyframeEditMode)
            return false;
        var controller = instances.LastOrDefault(item =>
            !item.disposed && item.enabled()
            && !item.context.IsDisposed && item.context == Global.OpenContext
            && !item.editor.Node.IsDisposed && item.editor.Selection.Count > 0);
        if (controller is null)
            return false;
        e.Handled = true;
        controller.DeleteSelection();
        return true;
    }

    internal void DeleteSelection()
    {
        // Deletes through the mode only when it is the active command mode; otherwise the editor
        // deletes its own selection.
        if (Mode != null && Global.CommandModeController.CurrentCommandMode == Mode)
            Mode.DeleteObjectsOrSubObjects();
        else
            editor.DeleteSelected();
    }

    /// <summary>Coalesces AnimationEditor changes; never closes a staged properties panel just because the key time moved.</summary>
    internal void Refresh()
    {
        if (disposed || queued || closing) return;
        queued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            queued = false;
            if (disposed) return;
            // A staged properties panel whose target is no longer current is closed before the
            // check is recomputed.
            if (Mode?.EditingProperties == true && !Mode.PropertiesTargetCurrent) Stop();
            var selected = overlay.SelectedHandle();
            bool editingProperties = editor.EditingPropertyNode != null;
            // Wanted when properties are being edited, when a segment handle is selected, or when
            // a key handle's time matches the editor time within 1e-8; a key at 2.0 still counts
            // at time 2.0000000001.
            bool wanted = enabled() && !editor.EditingCameraPoints && !editor.IsPlaying
                && (editingProperties ||
                    (overlay.Visible && context.GizmoObjContainer != null && selected != null
                        && (selected.Kind == AnimationPathOverlay.HandleKind.Segment || Math.Abs(selected.Key.Time - editor.Time) < 1e-8)));
            if (!wanted) { Stop(); return; }
            // A new mode is pushed only on top of the top-level selection mode.
            if (Mode == null && Global.CommandModeController.CurrentCommandMode is VPGATopLevelSelectionCmdMode)
            {
                Mode = new AnimationKeyframeEditMode(editor, context, overlay);
                Mode.Ended += Ended;
                Mode.PropertiesChanged += NotifyEditingChanged;
                Global.CommandModeController.PushCommandMode(Mode);
            }
            else if (editingProperties) Mode?.OpenPropertyPanel();
        });
    }

    private void Ended()
    {
        if (Mode != null) { Mode.Ended -= Ended; Mode.PropertiesChanged -= NotifyEditingChanged; }
        Mode = null;
        // The selection survives when the mode ends during Stop or after Dispose.
        if (!closing && !disposed) editor.Selection.Clear();
        NotifyEditingChanged();
    }

    internal void Stop()
    {
        if (Mode == null) return;
        // The finally resets closing even if Close throws, so later Refresh calls are not ignored
        // forever.
        closing = true;
        try { Mode.Close(); }
        finally { closing = false; }
    }

    public void Dispose()
    {
        instances.Remove(this);
        // Makes any Refresh callback already posted return without acting.
        disposed = true;
        editor.Changed -= Refresh;
        editor.ObjectAnimationRequested -= Stop;
        editor.StringObjectMovementRequested -= Stop;
        editor.EditCameraPointsRequested -= Stop;
        Stop();
    }
}
