/*
 * Runs an interactive mode that edits the transform animation of one object track through a 3D
 * transform gizmo and a parameter panel. BeginMode looks up the track, picks a command object by
 * transform mode, creates the gizmo and subscribes to editor changes. Each gizmo drag runs through
 * BeginDrag, then TransformObjects on every move (read the gizmo pose, rebase it, then write a
 * keyframe or grow an appended segment), then EndDrag. Holding A during a drag switches to
 * appending a segment. Guard flags stop refresh code from feeding its own writes back into edits.
 * EndMode ends or cancels the edit, restores the playhead and selection filter, and disposes the
 * gizmo and command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.PelsaVia.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    internal sealed class ObjectAnimationCommandMode : AbstractTopLevelInteractiveCommandMode
    {
        private readonly AnimationEditor editor;
        private readonly PlatformContext context;
        /// <summary>
        /// Only the id is kept; the Track property looks the track up again on each access.
        /// </summary>
        private readonly Guid trackId;
        /// <summary>
        /// When true, an empty track starts in member-picking mode, accept and extend first apply
        /// the parameters through ApplyDuringEdit, and the selection list stays in the panel.
        /// </summary>
        private readonly bool editingTrack;
        /// <summary>
        /// When true, BeginMode leaves the playhead where it is and EndMode keeps the current time
        /// instead of seeking to the track end.
        /// </summary>
        private readonly bool keepPlayhead;
        /// <summary>
        /// Called only when a drag begins on a track that has no transform pivot yet.
        /// </summary>
        private readonly Func<IwAnimationTrack, IwVector3d> computePivot;
        /// <summary>
        /// Maps a track, a pose and a time to the gizmo origin; used both to place the gizmo and,
        /// in ReadGizmoPose, to turn a gizmo move back into a translation.
        /// </summary>
        private readonly Func<IwAnimationTrack, IwObjectTransformPose, double, IwVector3d> computeGizmoPosition;
        /// <summary>
        /// Saved in BeginMode because PickTrackObject forces the Object filter; EndMode restores
        /// it.
        /// </summary>
        private TopologyType previousObjectFilter;
        private TransformGizmo? gizmo;
        private AnimationEaseDurationRow? startEase, endEase;
        /// <summary>
        /// True while RefreshEasing writes the ease boxes, so their ValueChanged handlers do not
        /// write the same values back to the command.
        /// </summary>
        private bool refreshingEasing;
        private ComboBox? curveType;
        private bool refreshingCurveType;
        /// <summary>
        /// entryTime is where a cancel returns the playhead. ExtendTrack and a drag extension that
        /// changes time move it forward. dragSampleTime is fixed when a drag starts, because adding
        /// a segment seeks the playhead mid-drag.
        /// </summary>
        private double entryTime, dragSampleTime;
        internal ObjectAnimationCommand? Parameters { get; private set; }
        internal event Action? Ended;
        private bool dragging, ended, refreshing;
        private bool addingSegment;
        /// <summary>
        /// Non-null only while a drag is appending a segment.
        /// </summary>
        private AnimationEditor.ObjectDragExtension? dragExtension;
        /// <summary>
        /// lastGizmoPose is the raw gizmo pose from the previous move. The anchors pair the gizmo
        /// pose at the moment A was pressed with the start pose of the appended segment, and
        /// RebaseDragPose measures later moves from them.
        /// </summary>
        private IwObjectTransformPose? lastGizmoPose, inputAnchor, outputAnchor;
        /// <summary>
        /// Starts as the identity quaternion (x, y, z, w) = (0, 0, 0, 1) until the first
        /// SnapGizmoPlacements.
        /// </summary>
        private IwCameraRotation gizmoBoxRotation = new(0, 0, 0, 1);

        /// <summary>
        /// Only stores its arguments; the track lookup and all UI setup wait for BeginMode.
        /// </summary>
        internal ObjectAnimationCommandMode(AnimationEditor editor, PlatformContext context, Guid trackId,
            Func<IwAnimationTrack, IwVector3d> computePivot,
            Func<IwAnimationTrack, IwObjectTransformPose, double, IwVector3d> computeGizmoPosition,
            bool editingTrack, bool keepPlayhead = false) : base(null)
        {
            this.editor = editor;
            this.context = context;
            this.trackId = trackId;
            this.editingTrack = editingTrack;
            this.keepPlayhead = keepPlayhead;
            this.computePivot = computePivot;
            this.computeGizmoPosition = computeGizmoPosition;
        }

        /// <summary>
        /// Null once the sequence no longer holds a track with this id, so callers check it before
        /// use.
        /// </summary>
        private IwAnimationTrack? Track => editor.Sequence.ObjectTracks.FirstOrDefault(item => item.Id == trackId);

        /// <summary>
        /// False after EndMode, when the context is null or disposed, or when another context is
        /// open; most handlers test it first so late events do nothing.
        /// </summary>
        private bool CurrentContext => !ended && context?.IsDisposed == false && ReferenceEquals(context, Global.OpenContext);

        /// <summary>
        /// In this state mouse input picks objects for the track instead of driving the gizmo.
        /// </summary>
        private bool PickingTrackMembers => editingTrack && CurrentContext && Parameters?.GetActiveExternalSelectionIndex() == 0;

        public override void BeginMode()
        {
            // Leaves at once if there is nothing valid to edit.
            if (!CurrentContext || Track is null)
            {
                CancelAndPopCommandMode();
                return;
            }

            entryTime = editor.Time;
            previousObjectFilter = context.ObjectExec.ActiveSelectionFilter;
            // By default the playhead jumps to the track end, so the gizmo starts on the final
            // pose.
            if (!keepPlayhead)
            {
                editor.Seek(Track.End);
            }

            // Each command gets a getter rather than the track itself, so it sees the live track
            // after the sequence changes.
            Parameters = Track.TransformMode switch
            {
                IwObjectTransformMode.MirrorExplode => new MirrorExplodeCommand(editor, () => Track),
                IwObjectTransformMode.Shared => new StringObjectMovementAnimationCmd(editor, () => Track),
                _ => new ObjectAnimationCommand(editor, () => Track)
            };
            Parameters.EditingTrack = editingTrack;
            // Index 0 turns on object picking for an editing session whose track has no objects
            // yet; -1 leaves no selection list active.
            Parameters.SetActiveExternalSelection(editingTrack && Track.ObjectIds.Count == 0 ? 0 : -1, onlySetIndex: true);
            CurrentCommand = Parameters;
            // While dragging, the A key belongs to the transform.
            Parameters.InsertKeyframeRequested += () => { if (CurrentContext && !dragging) Parameters?.InsertKeyframe(); };
            Parameters.ExtendTrackRequested += ExtendTrack;
            Parameters.AnimationActionsEnabled = CanExecuteCommand();

            // Non-default transform modes suppress a different set of gizmo parts than the default
            // mode; both masks are used exactly as written.
            TransformGizmo.SuppressSubGizmoFlags suppression = Track.TransformMode != default
                ? (TransformGizmo.SuppressSubGizmoFlags)0x7FFC0
                : (TransformGizmo.SuppressSubGizmoFlags)0xEE00;
            gizmo = new TransformGizmo("ObjectAnimationGizmo", context.GizmoObjContainer, this, this,
                TransformObjects, null)
            {
                ComponentSuppressionFlags = suppression
            };
            // Gizmo begin and end events drive the drag cycle; ending passes false, so the drag is
            // kept rather than cancelled.
            gizmo.GizmoOnBeginEvent += (_, _, _) => BeginDrag();
            gizmo.GizmoOnEndEvent += _ => EndDrag(false);
            // Removed again in EndMode so an ended mode does not react to editor changes.
            editor.Changed += Refresh;
            SnapGizmoPlacements();
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
            ShowParameters();
        }

        public override bool DoesCommandModifyExistingObjects() => false;

        public override bool CanExecuteCommand() => CurrentContext && Track is not null;

        /// <summary>
        /// Also false during a drag, so a key cannot be inserted under a moving gizmo.
        /// </summary>
        internal bool CanInsertKeyAtPlayhead => CurrentContext && !dragging &&
            editor.CanInsertObjectTrackKeyDuringEdit(Track!, editor.Time);

        /// <summary>
        /// Returns false if the insert is not allowed or the editor returns no key; otherwise seeks
        /// to the time of the returned key and moves the gizmo to the pose there.
        /// </summary>
        internal bool InsertKeyAtPlayhead()
        {
            if (!CanInsertKeyAtPlayhead) return false;
            var key = editor.InsertObjectTrackKeyDuringEdit(Track!, editor.Time);
            if (key is null) return false;
            editor.Seek(key.Time);
            SnapGizmoPlacements();
            editor.SetStatus($"Inserted a key at {AnimationTime.Duration(key.Time)}. Move the track gizmo to set its pose.");
            return true;
        }

        /// <summary>
        /// A refused accept returns without popping, so the mode stays open; for an editing session
        /// the parameters must apply first.
        /// </summary>
        public override void AcceptAndPopCommandMode()
        {
            if (!CanExecuteCommand()) return;
            if (editingTrack && Parameters?.ApplyDuringEdit() != true) return;
            base.AcceptAndPopCommandMode();
        }

        /// <summary>
        /// Does nothing during a drag or without a command.
        /// </summary>
        private void ExtendTrack()
        {
            if (!CanExecuteCommand() || Parameters is null || dragging) return;
            double duration = (double)Parameters.ExtensionDuration;
            // The extension is checked before anything is applied, so a refused extension only
            // shows the reason and changes nothing.
            if (!editor.TryGetObjectExtensionTime(Track!, duration, out _, out string status))
            {
                editor.SetStatus(status); return;
            }
            if (editingTrack && !Parameters.ApplyDuringEdit()) return;
            // Closes the current edit before the extension runs.
            editor.EndEdit();
            // The command edited durable settings; a cancellation must not roll back the extension.
            entryTime = Track!.End;
            // If the extension itself fails, only the status is shown; the committed edit and the
            // new entryTime stay.
            if (!editor.TryExtendObjectTrackDuringEdit(Track!, duration, out status))
            {
                editor.SetStatus(status); return;
            }
            editor.SetStatus($"""
                Track extended to {AnimationTime.Duration(editor.Time)}. Drag the gizmo for the next pose. Cancel discards only this unfinished extension.
                """);
            SnapGizmoPlacements();
        }

        /// <summary>
        /// Skipped during a drag so the gizmo is not moved under the cursor; the refreshing flag
        /// blocks re-entry from change notifications raised inside.
        /// </summary>
        public override void SnapGizmoPlacements()
        {
            if (gizmo is null || dragging || refreshing) return;
            refreshing = true;
            try
            {
                var track = Track;
                // Hidden when the mode is not current or the track has no objects; a missing track
                // compares as false here.
                gizmo.IsNodeVisible = CurrentContext && track?.ObjectIds.Count > 0;
                if (track is null || track.ObjectIds.Count == 0) return;
                var pose = editor.EvaluateObjectTransform(track) ?? IwObjectTransformPose.Identity;
                gizmoBoxRotation = ReferenceBoxRotation(track, pose);
                // In default mode the gizmo takes the evaluated pose, with the box rotation
                // composed onto its rotation. Other modes show the box rotation alone at the
                // identity pose.
                var placementPose = track.TransformMode != default
                    ? IwObjectTransformPose.Identity with { Rotation = gizmoBoxRotation }
                    : pose with { Rotation = Multiply(pose.Rotation, gizmoBoxRotation) };
                var placement = placementPose.ToPlacement();
                placement.Origin = computeGizmoPosition(track, pose, editor.Time);
                gizmo.LocalPlacement = placement;
                // The original placement matches the shown one, so the next drag starts from this
                // pose.
                gizmo.OriginalLocalPlacement = placement;
                gizmo.NodePlacement = new IwAxis2Placement(false);
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// With the Combined source, returns the inverse (conjugate) of the pose rotation in
        /// default mode, so Multiply(pose.Rotation, result) in SnapGizmoPlacements gives the
        /// identity and the gizmo shows world axes. Other modes get the identity. Without Combined,
        /// the orientation follows the X and Y axes of the first tracked object's node placement.
        /// It falls back to the identity when the track has no objects or that object is missing or
        /// disposed.
        /// </summary>
        private IwCameraRotation ReferenceBoxRotation(IwAnimationTrack track, IwObjectTransformPose pose)
        {
            if (track.ObjectTransformSettings?.OrientationSource == IwAnimationBoxSource.Combined)
            {
                var rotation = track.TransformMode == default
                    ? pose.Rotation
                    : IwObjectTransformPose.Identity.Rotation;
                return new IwCameraRotation(-rotation.X, -rotation.Y, -rotation.Z, rotation.W);
            }
            if (track.ObjectIds.Count == 0 || context.GetChildByGuid(track.ObjectIds[0]) is not AbsGeometricObject tracked || tracked.IsDisposed)
                return new(0, 0, 0, 1);
            var placement = tracked.NodePlacement;
            return IwObjectTransformPose.FromPlacement(new IwAxis2Placement(IwVector3d.Zero, placement.XAxis,
                placement.YAxis)).Rotation;
        }

        /// <summary>
        /// Runs on every editor change; animation actions stay off during a drag.
        /// </summary>
        private void Refresh()
        {
            if (!CurrentContext) return;
            if (Parameters is not null) Parameters.AnimationActionsEnabled = !dragging && Track is not null;
            RefreshCurveType();
            RefreshEasing();
            SnapGizmoPlacements();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Both the gizmo begin event and each TransformObjects call land here; the dragging flag
        /// makes the second call do nothing.
        /// </summary>
        private void BeginDrag()
        {
            if (dragging || !CurrentContext || Track is null) return;
            // Holding A at drag start first jumps to the track end, where a new segment is
            // appended.
            if (AddKeyHeld) editor.Seek(Track.End);
            dragSampleTime = editor.Time;
            dragging = true;
            Parameters!.AnimationActionsEnabled = false;
            // A drag that is kept only calls Notify in EndDrag; the open edit is closed later by
            // ExtendTrack or EndMode, or cancelled by EndDrag(true).
            editor.BeginEdit();
            var track = Track;
            // A missing pivot is set once, at the first drag.
            if (!track.HasTransformPivot)
                editor.SetObjectTransformPivotDuringEdit(track, computePivot(track));
            lastGizmoPose = ReadGizmoPose(gizmo!, track);
            SetAddingSegment(AddKeyHeld);
        }

        /// <summary>
        /// Reads the live key state rather than key events, because gizmo callbacks carry no
        /// keyboard data; A counts only without Control or Alt.
        /// </summary>
        private static bool AddKeyHeld => NativeMethods.IsKeyDown(WindowsKey.A) &&
            !NativeMethods.IsKeyDown(WindowsKey.ControlKey) && !NativeMethods.IsKeyDown(WindowsKey.AltKey);

        /// <summary>
        /// Only acts during a drag and when the state really changes. Entering anchors the current
        /// gizmo pose to the start pose of the appended segment and seeks to its start time.
        /// Leaving drops only the extension; the anchors remain until EndDrag, so later moves in
        /// the same drag stay rebased.
        /// </summary>
        private void SetAddingSegment(bool value)
        {
            if (!dragging || addingSegment == value) return;
            addingSegment = value; dragExtension = null;
            if (value)
            {
                dragExtension = editor.PrepareObjectDragExtension(Track!);
                inputAnchor = lastGizmoPose;
                outputAnchor = dragExtension.StartPose;
                editor.Seek(dragExtension.StartTime);
                editor.SetStatus("ADD: drag to append a segment at the first segment's speed. Release A to keep its time and edit only the pose.");
            }
            else editor.SetStatus("Position editing: keyframe time is fixed. Hold A again to append another segment.");
        }

        public override void KeyDown(object? sender, KeyEventArgs? e)
        {
            // A without modifiers is always marked handled, even outside a drag, where
            // SetAddingSegment returns at once.
            if (e?.Key == Key.A && (e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) == 0)
            { if (CurrentContext && Track is not null) SetAddingSegment(true); e.Handled = true; return; }
            base.KeyDown(sender, e);
        }

        public override void KeyUp(object? sender, KeyEventArgs? e)
        {
            // Any A release leaves add mode.
            if (e?.Key == Key.A) { SetAddingSegment(false); e.Handled = true; return; }
            base.KeyUp(sender, e);
        }

        /// <summary>
        /// Splits the gizmo placement into its origin and its orientation. In default mode the
        /// rotation comes from the gizmo with the box rotation removed, by multiplying with its
        /// conjugate, which undoes SnapGizmoPlacements. Other modes ignore the gizmo rotation and
        /// keep the evaluated pose. Transparency always comes from the evaluated pose, or 0 if
        /// there is none.
        /// </summary>
        private IwObjectTransformPose ReadGizmoPose(TransformGizmo transform, IwAnimationTrack track)
        {
            var placement = transform.LocalPlacement;
            var translation = placement.Origin;
            placement.Origin = IwVector3d.Zero;
            var poseAtGizmo = track.TransformMode == default ?
                IwObjectTransformPose.FromPlacement(placement) :
                editor.EvaluateObjectTransform(track) ?? IwObjectTransformPose.Identity;
            var pose = poseAtGizmo;
            if (track.TransformMode == default)
            {
                var baseRotation = gizmoBoxRotation;
                pose = pose with
                {
                    Rotation = Multiply(pose.Rotation, new(-baseRotation.X, -baseRotation.Y, -baseRotation.Z,
                        baseRotation.W))
                };
            }
            pose = pose with
            {
                Transparency = editor.EvaluateObjectTransform(track)?.Transparency ?? 0
            };
            // During a drag the time fixed at drag start is used, since adding a segment seeks the
            // playhead.
            double sampleTime = dragging ? dragSampleTime : editor.Time;
            // The gizmo origin is not the object translation, so MovedPose gets the same
            // pose-to-gizmo mapping that placed the gizmo.
            return ObjectPathGeometry.MovedPose(pose, translation,
                candidate => computeGizmoPosition(track, pose with { Translation = candidate }, sampleTime));
        }

        /// <summary>
        /// Returns the pose unchanged unless a segment was started. Example: input anchor at
        /// (1,0,0), output anchor at (5,0,0) and gizmo at (2,0,0) give a translation of (6,0,0).
        /// Scale is output × pose ÷ input, so 2 × 3 ÷ 1.5 = 4. Rotation removes the input anchor
        /// rotation and then applies the output anchor rotation. Transparency is taken from the
        /// output anchor.
        /// </summary>
        private IwObjectTransformPose RebaseDragPose(IwObjectTransformPose pose)
        {
            if (inputAnchor is null) return pose;
            var delta = inputAnchor.Rotation;
            return new IwObjectTransformPose
            {
                Translation = outputAnchor!.Translation + pose.Translation - inputAnchor.Translation,
                Rotation = Multiply(Multiply(pose.Rotation, new(-delta.X, -delta.Y, -delta.Z, delta.W)),
                    outputAnchor.Rotation),
                Scale = new(outputAnchor.Scale.X * pose.Scale.X / inputAnchor.Scale.X,
                    outputAnchor.Scale.Y * pose.Scale.Y / inputAnchor.Scale.Y,
                    outputAnchor.Scale.Z * pose.Scale.Z / inputAnchor.Scale.Z),
                Transparency = outputAnchor.Transparency
            };
        }

        /// <summary>
        /// Hamilton product a·b of quaternions stored as (X, Y, Z, W) with W as the scalar part;
        /// for example Multiply((0,0,0,1), b) returns b.
        /// </summary>
        private static IwCameraRotation Multiply(IwCameraRotation a, IwCameraRotation b) => new(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
            a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        /// <summary>
        /// Gizmo move callback. BeginDrag here covers a move that arrives without a begin event.
        /// </summary>
        private void TransformObjects(object? _a, TransformGizmo transform, bool once)
        {
            if (!CurrentContext || Track is null) return;
            BeginDrag();
            try
            {
                var track = Track;
                // Checked on every move, so pressing or releasing A mid-drag switches between
                // appending and pose editing.
                SetAddingSegment(AddKeyHeld);
                var pose = ReadGizmoPose(transform, track);
                var editedPose = RebaseDragPose(pose);
                if (addingSegment)
                {
                    // If the extension changes its start time, a cancel now returns to that new
                    // start.
                    if (!editor.TryUpdateObjectDragExtension(dragExtension!, editedPose,
                            out bool timeChanged, out string status))
                        editor.SetStatus(status);
                    else if (timeChanged) entryTime = dragExtension!.StartTime;
                }
                else editor.SetObjectKeyframeDuringEdit(track, editedPose, at: editor.Time);
                // Stores the raw gizmo pose, not the rebased one, so it can become the input
                // anchor when A is pressed next.
                lastGizmoPose = pose;
            }
            catch (InvalidDataException ex) { editor.SetStatus(ex.Message); }
            // A single-shot change ends its own drag right away.
            if (once) EndDrag(false);
        }

        /// <summary>
        /// Clears all per-drag state. Cancelling discards the edit; otherwise listeners are only
        /// notified. Refresh runs afterwards, so actions come back on and the gizmo snaps to the
        /// stored pose.
        /// </summary>
        private void EndDrag(bool cancel)
        {
            if (!dragging) return;
            dragging = false;
            addingSegment = false;
            dragExtension = null;
            lastGizmoPose = inputAnchor = outputAnchor = null;
            if (cancel) editor.CancelEdit();
            else editor.Notify();
            Refresh();
        }

        public override void MouseDown(object? sender, IwMouseData data)
        {
            // Only the left button starts gizmo work; in picking mode the pick happens on release
            // instead.
            if (!CurrentContext || !data.LeftButton) return;
            if (PickingTrackMembers) return;
            PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
            context.GizmoObjContainer.OnBegin(data.X, data.Y);
        }

        public override void MouseMove(object? sender, IwMouseData data)
        {
            if (!CurrentContext) return;
            // While picking members, movement only highlights the object under the cursor.
            if (PickingTrackMembers)
            {
                var picked = PickTrackObject(data.X, data.Y);
                Global.SetAnimationHoveredNodes(picked is null ? [] : [picked]);
                Global.RepaintAllViews();
                return;
            }
            PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
            context.GizmoObjContainer.OnMove(data.X, data.Y, 1);
            Global.RepaintAllViews();
        }

        public override void MouseUp(object? sender, IwMouseData data)
        {
            if (!CurrentContext) return;
            // A left release in picking mode adds the object under the cursor, or toggles it when
            // the toggle option is on.
            if (PickingTrackMembers && data.LeftButton)
            {
                var picked = PickTrackObject(data.X, data.Y);
                if (picked is not null) SelectExternalObject(picked, ToggleSelectionOption ? SelectAction.ToggleSelection : SelectAction.AddToSelectionList);
                return;
            }
            // Ends the gizmo interaction only if this mode's gizmo owns it; a right release then
            // accepts the whole mode.
            if (context.GizmoObjContainer.ActiveGizmo == gizmo) context.GizmoObjContainer.OnEnd();
            EndDrag(false);
            if (data.RightButton) AcceptAndPopCommandMode();
        }

        public override bool SelectExternalObject(GraphNode? node, SelectAction action)
        {
            // A command node is swapped for its geometry. The method returns true even when the
            // object is refused, so the base selection never handles it in picking mode.
            if (!PickingTrackMembers) return base.SelectExternalObject(node, action);
            if (node is AbstractTopLevelCommand command) node = command.GeometryObject;
            if (Parameters!.CanSelect(node)) Parameters.SelectObject(node!, action == SelectAction.ToggleSelection);
            else editor.SetStatus("Select a movable whole object, not a face, edge, vertex or animation item.");
            return true;
        }

        /// <summary>
        /// Forces the Object filter (restored in EndMode), clears old hits, and tests only visible,
        /// selectable objects the command accepts. The closest hit is returned only if the command
        /// also accepts it.
        /// </summary>
        private AbsGeometricObject? PickTrackObject(int x, int y)
        {
            if (!PickingTrackMembers || Global.ActiveViewport is null) return null;
            context.ObjectExec.ActiveSelectionFilter = TopologyType.Object;
            PickingExecutive.Instance.PerformPickingAt(x, y);
            Global.ClearSelectionHits();
            bool hit = false;
            foreach (var candidate in context.GraphicObjContainer.GetVisibleGeomObjectsInTree(false))
                if (Parameters!.CanSelect(candidate) && candidate.IsSelectable)
                    hit |= candidate.Pick(x, y, candidate);
            if (!hit) return null;
            var selected = Global.GetClosestSelectionHit().hitNode;
            return selected is not null && Parameters!.CanSelect(selected) ? selected : null;
        }

        public override void SetSelectedGizmoValue(double value) => gizmo?.SetValue(value);

        /// <summary>
        /// Undo cancels the whole mode instead of stepping back one change.
        /// </summary>
        public override void Undo(out bool handled)
        {
            CancelAndPopCommandMode();
            handled = true;
        }

        /// <summary>
        /// Hides the inherited delete with an empty body, so the Delete key does nothing while this
        /// mode runs.
        /// </summary>
        [UICommand(UICommandType.Method, "Delete Operation", "Delete", Key.Delete,
            "Finish animating objects before deleting scene objects")]
        public new void DeleteObjectsOrSubObjects() { }

        /// <summary>
        /// Keeps any open drag and hides the gizmo; RestartMode's snap sets its visibility again.
        /// </summary>
        public override void PauseMode()
        {
            EndDrag(false);
            if (gizmo is not null) gizmo.IsNodeVisible = false;
        }

        /// <summary>
        /// A restart after EndMode does not rebuild anything.
        /// </summary>
        public override void RestartMode()
        {
            if (ended)
            {
                // A mode that already ended can be restarted; if it is still current, close it for real.
                if (Global.CommandModeController.CurrentCommandMode == this)
                    Global.CommandModeController.PopCommandMode(false, false);
                return;
            }
            SnapGizmoPlacements();
            ShowParameters();
        }

        /// <summary>
        /// Reorders the command's panel by control Name, skipping any name that is not found. Then
        /// it adds a curve type selector, ease rows and per-axis gizmo position selectors.
        /// </summary>
        private void ShowParameters()
        {
            GlobalCore.UICallback.SetPropertyGridObject(this);
            if (Parameters?.AttachedUIComponent is not WpfGroup { Content: StackPanel panel }) return;
            Parameters.FormatBoxSourceControls(panel, visible: true);
            if (panel.Children.FirstOrDefault(child => child.Name == "TrackName") is Control trackName)
                panel.Children.Remove(trackName);
            if (panel.Children.FirstOrDefault(child => child.Name == "SelectionList0") is Control selectionList)
            {
                panel.Children.Remove(selectionList);
                // The member list comes back near the top only while editing a track; otherwise it
                // stays removed.
                if (editingTrack) panel.Children.Insert(Math.Min(2, panel.Children.Count), selectionList);
            }
            curveType = new ComboBox
            {
                Name = "ObjectAnimationCurveType",
                DataContext = Parameters,
                ItemsSource = new[] { "NURBS", "Bezier", "Linear" },
                PlaceholderText = "Mixed / custom",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            ToolTip.SetTip(curveType,
                "Curve type for the whole track: NURBS smoothly interpolates the keyframes; Bezier uses editable " +
                "handles; Linear connects them with straight segments.");
            // Ignores changes made by RefreshCurveType and changes during a drag.
            curveType.SelectionChanged += (_, _) =>
            {
                if (!refreshingCurveType && CurrentContext && !dragging && curveType.SelectedItem is string type)
                    Parameters?.SetCurveType(type);
            };
            StackPanel curveRow = new() { Spacing = 3, Margin = new(6, 3) };
            curveRow.Children.Add(new TextBlock { Text = "Curve type" });
            curveRow.Children.Add(curveType);
            // The curve row goes just above Duration, or at the end if there is none.
            if (panel.Children.FirstOrDefault(child => child.Name == "Duration") is Control duration)
                panel.Children.Insert(panel.Children.IndexOf(duration), curveRow);
            else panel.Children.Add(curveRow);
            RefreshCurveType();
            // An ordered selection control goes third while editing, otherwise first.
            if (Parameters is StringObjectMovementAnimationCmd objectSelection)
                panel.Children.Insert(editingTrack ? Math.Min(3, panel.Children.Count) : 0,
                    objectSelection.CreateOrderedSelection(context));

            startEase = Row("Ease-in", "ObjectStartEaseIn", true);
            endEase = Row("Ease-out", "ObjectEndEaseOut", false);
            // Ease rows go just above the insert keyframe button, in the order ease-in then
            // ease-out.
            if (panel.Children.FirstOrDefault(child => child.Name == "InsertObjectKeyframe") is Control insertButton)
            {
                int index = panel.Children.IndexOf(insertButton);
                panel.Children.Insert(index, startEase);
                panel.Children.Insert(index + 1, endEase);
            }
            else
            {
                panel.Children.Add(startEase);
                panel.Children.Add(endEase);
            }
            RefreshEasing();

            // Builds a percent box limited to 0 to 100 in steps of 5 that writes StartEaseIn or
            // EndEaseOut, skipping values set by RefreshEasing.
            AnimationEaseDurationRow Row(string label, string name, bool atStart)
            {
                var number = new WpfParsedPercentNumberBox
                {
                    Name = name,
                    Minimum = 0,
                    Maximum = 100,
                    Increment = 5,
                    Width = double.NaN,
                    MinWidth = 0,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                number.ValueChanged += (_, _) =>
                {
                    if (refreshingEasing || !CurrentContext || Parameters is null) return;
                    if (number.Value is not double value) return;
                    if (atStart) Parameters.StartEaseIn = value;
                    else Parameters.EndEaseOut = value;
                };
                return new AnimationEaseDurationRow(label, number) { Margin = new Thickness(6, 3) };
            }

            // Moves a parameter row to sit directly above its button, only when both are present.
            void MoveExistingRowPair(string parameterName, string buttonName)
            {
                if (panel.Children.FirstOrDefault(child => child.Name == parameterName) is not Control parameter) return;
                if (panel.Children.FirstOrDefault(child => child.Name == buttonName) is not Control button) return;
                panel.Children.Remove(parameter);
                panel.Children.Insert(panel.Children.IndexOf(button), parameter);
            }
            MoveExistingRowPair("KeyframeTime", "InsertObjectKeyframe");
            MoveExistingRowPair("ExtensionDuration", "ExtendObjectAnimationTrack");
            // Any existing row with the same name is replaced by a combo box bound two-way to
            // GizmoX, GizmoY or GizmoZ; property[^1] is the axis letter.
            foreach (var property in new[] { "GizmoX", "GizmoY", "GizmoZ" })
            {
                if (panel.Children.FirstOrDefault(child => child.Name == property) is Control existing)
                    panel.Children.Remove(existing);
                StackPanel selectorRow = new()
                {
                    Name = property,
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(6, 1)
                };
                selectorRow.Children.Add(new TextBlock { Text = $"Gizmo {property[^1]}", VerticalAlignment = VerticalAlignment.Center });
                selectorRow.Children.Add(new ComboBox
                {
                    DataContext = Parameters,
                    ItemsSource = Enum.GetValues<IwGizmoBoxPosition>(),
                    Width = 100,
                    MinHeight = 24,
                    Height = 26,
                    Padding = new Thickness(6, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = new Avalonia.Data.Binding(property) { Mode = Avalonia.Data.BindingMode.TwoWay }
                });
                ToolTip.SetTip(selectorRow,
                    $"Place the gizmo at the minimum, center, or maximum {property[^1]} of the objects' bounding box. Existing keyframes are unchanged.");
                panel.Children.Add(selectorRow);
            }
        }

        /// <summary>
        /// The guard flag makes the SelectionChanged handler ignore this write; a value that
        /// matches no item leaves the placeholder showing.
        /// </summary>
        private void RefreshCurveType()
        {
            if (curveType is null || refreshingCurveType) return;
            refreshingCurveType = true;
            try { curveType.SelectedItem = Parameters?.CurveType; }
            finally { refreshingCurveType = false; }
        }

        /// <summary>
        /// Shows 20 percent when the track is gone; the rows refresh from the first and last
        /// segments.
        /// </summary>
        private void RefreshEasing()
        {
            if (startEase is null || endEase is null || Parameters is null || refreshingEasing) return;
            refreshingEasing = true;
            try
            {
                startEase.PercentNumber.Value = Track?.EaseIn ?? 20;
                endEase.PercentNumber.Value = Track?.EaseOut ?? 20;
                startEase.Refresh(new[] { Track?.Segments.FirstOrDefault() }, atStart: true);
                endEase.Refresh(new[] { Track?.Segments.LastOrDefault() }, atStart: false);
            }
            finally { refreshingEasing = false; }
        }

        /// <summary>
        /// Runs once. EndDrag goes first, while the mode is still current, so its Refresh still
        /// runs. The final playhead is the current time with keepPlayhead, PlaybackEnd for Shared
        /// tracks, or else the track end; with no track it falls back to the current time. A cancel
        /// discards the edit and returns to entryTime instead.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            if (ended) return;
            EndDrag(false);
            double final = keepPlayhead ? editor.Time
                : (Track?.TransformMode == IwObjectTransformMode.Shared ? Track.PlaybackEnd
                : Track?.End ?? editor.Time);
            if (cancelCommand) { editor.CancelEdit(); editor.Seek(entryTime); }
            else { editor.EndEdit(); editor.Seek(final); }
            // From here CurrentContext is false, so any late event is ignored.
            ended = true;
            editor.Changed -= Refresh;
            if (gizmo is not null && context?.GizmoObjContainer?.ActiveGizmo == gizmo) context.GizmoObjContainer.OnEnd();
            gizmo?.Dispose();
            gizmo = null;
            Parameters?.Dispose();
            Parameters = null;
            CurrentCommand = null;
            Global.SetAnimationHoveredNodes([]);
            // The filter is restored only if the context still exists.
            if (!context.IsDisposed) context.ObjectExec.ActiveSelectionFilter = previousObjectFilter;
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
            GlobalCore.UICallback.SetPropertyGridObject(null);
            Ended?.Invoke();
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Pops the mode when it is current; otherwise it ends the mode directly.
        /// </summary>
        internal void Close()
        {
            if (Global.CommandModeController.CurrentCommandMode == this)
                Global.CommandModeController.PopCommandMode(false, false);
            else
                EndMode();
        }
    }
}
