/*
 * Lets the user select and drag camera eye and look-at points in the viewport. It works on every
 * camera key of the editor's sequence, or on the single pose of a camera definition when one is
 * given. BeginMode creates a transform gizmo and hooks Refresh to editor and definition changes
 * and Draw to overlay rendering. Refresh rebuilds a CameraSketchGeometry from the current poses
 * and snaps the gizmo onto the selected handle. Gizmo motion runs through TransformPoint into
 * MoveSelected, bracketed by BeginDrag and EndDrag, so each drag becomes one editor edit or, for a
 * definition, can be rolled back to the pose saved at its start.
 */
using Avalonia.Input;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.Cyborg3D.Animation;

namespace Teltazo.PelsaVia.Animation;

internal sealed class CameraSketchEditMode(AnimationEditor editor, PlatformContext context, CameraDefinition? definition = null)
    : AbstractTopLevelInteractiveCommandMode(null)
{
    private CameraSketchGeometry? geometry;
    private TransformGizmo? gizmo;
    private Guid? selectedId;
    private bool eye = true;
    private bool dragging;
    private bool ended;
    private bool refreshing;
    /// <summary>
    /// Key ids and poses the current geometry was built from; Refresh compares them with fresh
    /// values to decide whether to rebuild.
    /// </summary>
    private (Guid KeyId, IwCameraPose Pose)[] state = [];
    private IwCameraPose? definitionBeforeDrag;
    internal event Action? Ended;
    internal CameraSketchGeometry? Geometry => geometry;
    /// <summary>
    /// False once the mode has ended, when the context is null or disposed, or when another context
    /// is open; every input, drawing and refresh path checks this first.
    /// </summary>
    private bool CurrentContext => !ended && !context?.IsDisposed == true && ReferenceEquals(context, Global.OpenContext);
    public override void BeginMode()
    {
        gizmo = new TransformGizmo("CameraPointMove", context!.GizmoObjContainer, this, this, TransformPoint)
        {
            ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.None
                | TransformGizmo.SuppressSubGizmoFlags.None
                | TransformGizmo.SuppressSubGizmoFlags.None,
            IsNodeVisible = false
        };
        gizmo.GizmoOnBeginEvent += (_, _, _) => BeginDrag();
        gizmo.GizmoOnEndEvent += _ => EndDrag(false);
        editor.Changed += Refresh;
        if (definition != null) definition.Changed += Refresh;
        Viewport.EditorOverlayRendering += Draw;
        // A definition's single pose is stored under Guid.Empty in the geometry, so that id
        // selects its eye point.
        Refresh(); SelectPoint(definition == null ? editor.SelectedCameraKey?.Id : Guid.Empty, true);
    }
    private void Refresh()
    {
        // The refreshing flag stops re-entry while Changed events or gizmo snapping fire during a
        // refresh.
        if (!CurrentContext || refreshing) return;
        refreshing = true;
        try
        {
        // An inactive definition yields no poses, so the geometry has no handles and the gizmo
        // stays hidden.
        var currentState = definition == null
            ? editor.Sequence.CameraKeys.Select(k => (k.Id, k.View)).ToArray()
            : definition.Active ? [(Guid.Empty, definition.Pose)] : [];
        // The geometry is rebuilt unless a drag is running with unchanged poses; a drag that moves
        // a point changes the state and so still rebuilds it.
        if (geometry == null || !state.SequenceEqual(currentState) || !dragging)
        {
            state = currentState; geometry?.Dispose();
            // In sequence mode the path is the interpolated eye path; for a definition it is just
            // the segment from eye to look-at.
            IEnumerable<IwCameraVector> path = definition == null ? CameraPathGeometry.Create(editor.Sequence.CameraKeys).EyePath : currentState.SelectMany(p => new[] { p.View.Eye, p.View.LookAt });
            geometry = new CameraSketchGeometry(currentState, path);
        }
        if (definition == null && editor.SelectedCameraKey?.Id != selectedId) selectedId = editor.SelectedCameraKey?.Id;
        SnapGizmoPlacements();
        }
        finally { refreshing = false; }
        // Runs after the flag is cleared, and is skipped on the early return.
        Global.RepaintAllViews();
    }
    private void Draw(Viewport viewport)
    {
        if (!CurrentContext || !ReferenceEquals(viewport, Global.ActiveViewport)) return;
        geometry?.Render(viewport);
        // Highlights the selected handle with an 11-pixel gold point and a label offset 12 right
        // and 10 down from its projection; the label is skipped when the projection is not finite.
        if (geometry?.Handles.FirstOrDefault(h => h.KeyId == selectedId && h.Eye == eye) is { } handle)
        {
            viewport.AddPointTemporary(handle.Vertex.Point, 11, System.Drawing.Color.Gold);
            var p = viewport.ProjectWorldToScreen(handle.Vertex.Point);
            if (double.IsFinite(p.x) && double.IsFinite(p.y))
                Viewport.DrawStringOnScreen(eye ? "Camera eye" : "Camera target", (int)p.x + 12, (int)p.y + 10, System.Drawing.Color.Goldenrod, 12);
        }
    }
    /// <summary>
    /// Any running drag is committed first, so its edit belongs to the old selection. An id
    /// matching no key makes the editor select nothing.
    /// </summary>
    internal void SelectPoint(Guid? id, bool isEye)
    {
        if (dragging) EndDrag(false);
        selectedId = id; eye = isEye;
        if (definition == null) editor.SelectCameraKey(editor.Sequence.CameraKeys.FirstOrDefault(k => k.Id == id));
        SnapGizmoPlacements();
    }
    public override void SnapGizmoPlacements()
    {
        if (gizmo == null) return;
        var handle = geometry?.Handles.FirstOrDefault(h => h.KeyId == selectedId && h.Eye == eye);
        gizmo.IsNodeVisible = CurrentContext && handle != null;
        // Placement is not reset during a drag, so the gizmo is not snapped back under the user's
        // hand.
        if (handle != null && !dragging)
        {
            gizmo.LocalPlacement = new IwAxis2Placement(handle.Vertex.Point);
            gizmo.OriginalLocalPlacement = new IwAxis2Placement(handle.Vertex.Point);
        }
    }
    internal void BeginDrag()
    {
        // Repeated calls do nothing while dragging. Sequence mode opens one editor edit per drag;
        // definition mode keeps the pose for a possible cancel.
        if (dragging || !selectedId.HasValue || !CurrentContext) return;
        editor.RequestPause();
        dragging = true;
        if (definition == null) editor.BeginEdit(); else definitionBeforeDrag = definition.Pose;
    }
    internal void MoveSelected(IwCameraVector point)
    {
        if (!CurrentContext || !selectedId.HasValue) return;
        editor.EnableCameraFollowingForOperation();
        // Opens the drag if no gizmo begin event did, so the change is still wrapped in an edit.
        BeginDrag();
        if (definition != null) { definition.MovePoint(eye, point); return; }
        if (editor.Sequence.CameraKeys.FirstOrDefault(k => k.Id == selectedId) is not { } key) return;
        // Only the selected point is replaced; the other one keeps its value. An
        // InvalidDataException from the new view is shown as a status message instead of
        // propagating.
        try { editor.SetCameraKeyView(key, key.View.WithPoints(eye ? point : key.View.Eye, eye ? key.View.LookAt : point)); editor.Notify(); }
        catch (InvalidDataException exception) { editor.SetStatus(exception.Message); }
    }
    private void TransformPoint(object? _, TransformGizmo transform, bool once)
    {
        var p = transform.LocalPlacement.Origin;
        MoveSelected(new IwCameraVector(p.x, p.y, p.z));
        // A one-shot transform is committed at once, since no end event follows.
        if (once) EndDrag(false);
    }
    internal void EndDrag(bool cancel)
    {
        if (!dragging) return;
        dragging = false;
        if (definition == null)
        {
            if (cancel) editor.CancelEdit();
            else editor.EndEdit();
        }
        else if (cancel && definitionBeforeDrag != null) definition.RestorePose(definitionBeforeDrag);
        // With dragging now false, Refresh rebuilds the geometry and lets the gizmo snap again.
        Refresh();
    }
    public override void MouseDown(object? sender, IwMouseData data)
    {
        if (!CurrentContext || !data.LeftButton) return;
        PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
        context!.GizmoObjContainer.OnBegin(data.X, data.Y);
        // If the click started a gizmo drag, it must not also change the selection.
        if (ReferenceEquals(context.GizmoObjContainer.ActiveGizmo, gizmo)) return;
        var handle = geometry!.Pick(data.X, data.Y, selectedId);
        // A miss selects null with the eye flag set, which clears the selection and hides the
        // gizmo.
        SelectPoint(handle?.KeyId, handle?.Eye ?? true);
        Global.RepaintAllViews();
    }
    public override void MouseMove(object? sender, IwMouseData data)
    {
        if (!CurrentContext) return;
        PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
        context!.GizmoObjContainer.OnMove(data.X, data.Y, 1);
        Global.RepaintAllViews();
    }
    public override void MouseUp(object? sender, IwMouseData data)
    {
        if (!CurrentContext) return;
        if (ReferenceEquals(context!.GizmoObjContainer.ActiveGizmo, gizmo)) context.GizmoObjContainer.OnEnd();
        EndDrag(false);
    }
    public override void SetSelectedGizmoValue(double value) => gizmo?.SetValue(value);
    public override void Undo(out bool handled)
    {
        // If a drag was running, Undo only cancels it; otherwise, in sequence mode, it undoes the
        // editor's last edit.
        var value = dragging;
        EndDrag(true);
        if (definition == null && !value) editor.Undo();
        handled = true;
    }
    [UICommand(UICommandType.Method, "Delete Operation", "Delete camera keyframe", Key.Delete, "Delete the selected camera keyframe")]
    public void DeleteObjectsOrSubObjects()
    {
        if (definition != null) return;
        EndDrag(true);
        editor.DeleteCameraKey();
    }
    public override void PauseMode()
    {
        EndDrag(false);
        if (gizmo != null) gizmo.IsNodeVisible = false;
    }
    public override void RestartMode()
    {
        // A mode that already ended removes itself if it is still the current mode, rather than
        // refreshing.
        if (ended) { if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this)) Global.CommandModeController.PopCommandMode(false); return; }
        Refresh();
    }
    public override void EndMode(bool cancelCommand = false)
    {
        if (ended) return;
        // Runs before ended is set, because Refresh and CurrentContext return early once the mode
        // has ended.
        EndDrag(cancelCommand);
        ended = true;
        editor.Changed -= Refresh;
        if (definition != null) definition.Changed -= Refresh;
        Viewport.EditorOverlayRendering -= Draw;
        if (gizmo != null && ReferenceEquals(context?.GizmoObjContainer?.ActiveGizmo, gizmo)) context!.GizmoObjContainer.OnEnd();
        gizmo?.Dispose(); gizmo = null; geometry?.Dispose(); geometry = null; Ended?.Invoke(); Global.RepaintAllViews();
    }
    internal void Close()
    {
        if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this))
            Global.CommandModeController.PopCommandMode(false);
        else
            EndMode();
    }
}
