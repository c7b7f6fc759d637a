/*
 * Lets the user drag transform gizmos in the viewport to move the object keyframes that sit at the
 * animation editor's current time. SnapGizmoPlacements keeps one gizmo per (track, member) target
 * taken from Parameters, hides any without a key at the current time, and places the rest at the
 * evaluated path pose. A drag runs BeginDrag, which opens an editor edit, then MoveTrackKey on
 * each gizmo update, then EndDrag, which commits or cancels and re-snaps. Mouse input is forwarded
 * to the shared gizmo container. Keys handle accept, cancel, undo and redo, and CanExecuteCommand
 * gates most actions.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation
{
    internal sealed class EditTracksCommandMode : AbstractTopLevelInteractiveCommandMode
    {
        /// <summary>
        /// Maps each gizmo to its target: the track id, plus the object GUID when that path member
        /// group has exactly one member, otherwise null. The targets come from a set, so no two
        /// gizmos share a target.
        /// </summary>
        private readonly Dictionary<TransformGizmo, (Guid, Guid?)> gizmos = [];
        private readonly AnimationEditor editor;
        private readonly PlatformContext context;
        private readonly Guid[] ids;
        private AnimationEditor.PropertyEditHistory history;
        private AnimationMultiTrackPanel panel;
        /// <summary>
        /// Non-null only between BeginDrag and EndDrag, so at most one gizmo drags at a time. While
        /// it is set, SnapGizmoPlacements returns early and leaves the dragged placement alone.
        /// </summary>
        private TransformGizmo draggingGizmo;
        private bool ended;
        internal EditTracksAnimationCommand Parameters { get; private set; }
        internal event Action Ended;
        internal EditTracksCommandMode(AnimationEditor editor,
            PlatformContext context, IEnumerable<IwAnimationTrack> tracks)
            : base(command: null)
        {
            this.editor = editor;
            this.context = context;
            ids = tracks.Select(t => t.Id).ToArray();
        }

        /// <summary>
        /// The panel is removed from any previous parent first, because an Avalonia control cannot
        /// be added to a second parent while it is still attached.
        /// </summary>
        private void ShowPanel()
        {
            (panel.Parent as Panel)?.Children.Remove(panel);
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
            GlobalCore.UICallback.SetPropertyGridObject(this);
            // The panel is inserted only when the attached UI component is a WpfGroup holding a
            // StackPanel; otherwise it stays detached.
            if (CurrentCommand!.AttachedUIComponent is WpfGroup wpfGroup
                && wpfGroup.Content is StackPanel stackPanel)
            {
                stackPanel.Children.Add(panel);
            }
        }

        public override bool DoesCommandModifyExistingObjects() => false;

        /// <summary>
        /// Reconciles the gizmos with the current targets. Stale gizmos are disposed, missing ones
        /// are created, and the rest are kept. Nothing happens while there is no gizmo container.
        /// </summary>
        private void CreateTrackKeyGizmos()
        {
            if (context.GizmoObjContainer == null)
                return;
            // For example, an object track whose path members are [[A], [B, C]] yields the targets
            // (id, A) and (id, null).
            var targets = Parameters.Targets
                .Where(track => track.Kind == IwAnimationTrackKind.Objects)
                .SelectMany(track => ObjectPathGeometry.PathMembers(context, track)
                    .Select(members => (track.Id, members.Length == 1
                        ? new Guid?(members[0].UniqueGUID) : null)))
                .ToHashSet();
            // The stale pairs are copied to an array first, because removing entries from the
            // dictionary while enumerating it would throw.
            foreach (var pair in gizmos.Where(pair => !targets.Contains(pair.Value)).ToArray())
            {
                pair.Key.Dispose();
                gizmos.Remove(pair.Key);
            }
            foreach (var target in targets.Where(target => !gizmos.ContainsValue(target)))
            {
                var gizmo = new TransformGizmo(
                    "AnimationTrackKeyGizmo_" + target.Item1 + "_" + target.Item2,
                    context.GizmoObjContainer, this, this,
                    MoveTrackKey, null)
                {
                    ComponentSuppressionFlags = TransformGizmo.SuppressSubGizmoFlags.All
                };
                gizmos.Add(gizmo, target);
                // Begin events start a drag, and end events always commit it (cancel false).
                gizmo.GizmoOnBeginEvent += (_, _, _) => BeginDrag(gizmo);
                gizmo.GizmoOnEndEvent += _ => EndDrag(false);
            }
        }

        public override void SnapGizmoPlacements()
        {
            if (draggingGizmo != null)
                return;
            CreateTrackKeyGizmos();
            foreach (var pair in gizmos)
            {
                IwAnimationTrack track = editor.Sequence.ObjectTracks
                    .FirstOrDefault(item => item.Id == pair.Value.Item1);
                // A key matches when it lies within 1E-07 of the editor time. With time 2.0, a key
                // at 2.00000005 matches but one at 2.0000002 does not.
                IwObjectTransformKeyframe key = track?.ObjectTransformKeys
                    .FirstOrDefault(item => Math.Abs(item.Time - editor.Time) < 1E-07);
                // Shown only when the mode can execute, a key exists at the current time, and the
                // track has path members.
                pair.Key.IsNodeVisible = CanExecuteCommand() && key != null
                    && ObjectPathGeometry.Members(context, track).Length != 0;
                if (pair.Key.IsNodeVisible)
                {
                    try
                    {
                        var placement = new IwAxis2Placement(
                            ObjectPathGeometry.Evaluate(editor, context, track, editor.Time,
                                objectId: pair.Value.Item2));
                        pair.Key.LocalPlacement = placement;
                        pair.Key.OriginalLocalPlacement = placement;
                        pair.Key.NodePlacement = new IwAxis2Placement(false);
                    }
                    catch (InvalidDataException)
                    {
                        pair.Key.IsNodeVisible = false;
                    }
                }
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Ignored if another drag is active, the mode cannot execute, or the gizmo is hidden.
        /// Otherwise it opens the editor edit that EndDrag later ends or cancels.
        /// </summary>
        private void BeginDrag(TransformGizmo gizmo)
        {
            if (draggingGizmo != null || !CanExecuteCommand() || !gizmo.IsNodeVisible)
                return;
            draggingGizmo = gizmo;
            editor.BeginEdit();
        }

        private void MoveTrackKey(object a, TransformGizmo gizmo, bool once)
        {
            if (!gizmos.TryGetValue(gizmo, out (Guid, Guid?) target))
                return;
            // Opens the edit even if no begin event came first. If the drag was refused or belongs
            // to another gizmo, the move is dropped by the check that follows.
            BeginDrag(gizmo);
            if (draggingGizmo != gizmo)
                return;
            try
            {
                IwAnimationTrack track = editor.Sequence.ObjectTracks
                    .FirstOrDefault(item => item.Id == target.Item1);
                IwObjectTransformKeyframe key = track?.ObjectTransformKeys
                    .FirstOrDefault(item => Math.Abs(item.Time - editor.Time) < 1E-07);
                if (key != null)
                {
                    // The key is looked up again at the current time. The new pose is built from
                    // the gizmo origin and written into the still-open edit, so the edit is
                    // committed as one change at EndDrag.
                    var pose = ObjectPathGeometry.MovedPose(editor, context, key,
                        gizmo.LocalPlacement.Origin, target.Item2);
                    editor.SetObjectKeyframeDuringEdit(track!, pose, key.Time);
                }
            }
            catch (InvalidDataException exception)
            {
                // A failed move only reports the message; the edit stays open.
                editor.SetStatus(exception.Message);
            }
            if (once)
                EndDrag(false);
        }

        private void EndDrag(bool cancel)
        {
            if (draggingGizmo == null)
                return;
            // This is cleared before the edit ends and the placements are re-snapped, because
            // SnapGizmoPlacements does nothing while a drag is recorded.
            draggingGizmo = null;
            if (cancel)
                editor.CancelEdit();
            else
                editor.EndEdit();
            SnapGizmoPlacements();
        }

        /// <summary>
        /// Only the left button starts gizmo interaction. Picking runs first so the container can
        /// find the gizmo under the cursor.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData data)
        {
            if (!CanExecuteCommand() || !data.LeftButton || gizmos.Count == 0)
                return;
            PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
            context.GizmoObjContainer!.OnBegin(data.X, data.Y);
        }

        public override void MouseMove(object sender, IwMouseData data)
        {
            if (!CanExecuteCommand() || gizmos.Count == 0)
                return;
            PickingExecutive.Instance.PerformPickingAt(data.X, data.Y);
            context.GizmoObjContainer!.OnMove(data.X, data.Y, 1);
            Global.RepaintAllViews();
        }

        public override void MouseUp(object sender, IwMouseData data)
        {
            if (!CanExecuteCommand())
                return;
            // Only the container's active gizmo is ended, and only when it belongs to this mode.
            // The drag is then committed whatever the gizmo state, and a right-button release also
            // accepts and leaves the mode.
            if (context.GizmoObjContainer?.ActiveGizmo is TransformGizmo gizmo
                && gizmos.ContainsKey(gizmo))
            {
                context.GizmoObjContainer.OnEnd();
            }
            EndDrag(false);
            if (data.RightButton)
                AcceptAndPopCommandMode();
        }

        public override bool CanExecuteCommand()
        {
            // Requires that the mode has not ended, the context is live and still the open one,
            // the editor node still sits under that context's animation container, and Parameters
            // exists and is Available.
            return !ended && context is { IsDisposed: false }
                && ReferenceEquals(context, Global.OpenContext)
                && ReferenceEquals(editor.Node.Parent, context.AnimationContainer)
                && (Parameters?.Available ?? false);
        }

        public override void AcceptAndPopCommandMode()
        {
            if (CanExecuteCommand())
                base.AcceptAndPopCommandMode();
        }

        public override bool OwnsKeyboardShortcuts => true;

        /// <summary>
        /// Intercepts only undo and redo, sending them to the track-edit history and reporting them
        /// as handled; every other command goes to the base.
        /// </summary>
        public override bool RouteScopedCommand(string name, bool execute, out bool canExecute)
        {
            if (name is not ("UndoCommand" or "RedoCommand"))
                return base.RouteScopedCommand(name, execute, out canExecute);
            canExecute = CanExecuteCommand()
                && (name == "UndoCommand" ? history.CanUndo : history.CanRedo);
            if (execute && canExecute)
            {
                if (name == "UndoCommand")
                    history.Undo();
                else
                    history.Redo();
            }
            return true;
        }

        public override void Undo(out bool handled)
        {
            // Reported as handled even when the mode cannot execute and nothing is undone.
            handled = true;
            if (CanExecuteCommand())
                history.Undo();
        }

        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
            // Control or Meta counts as the shortcut modifier. Ctrl+Z undoes, Ctrl+Y or
            // Ctrl+Shift+Z redoes, and any other key is left unhandled.
            bool control = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
            if (e.Key == Key.Escape)
                CancelAndPopCommandMode();
            else if (e.Key == Key.Enter)
                AcceptAndPopCommandMode();
            else if (control && e.Key == Key.Z && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                history.Undo();
            else if (control && (e.Key == Key.Y || (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Shift))))
                history.Redo();
            else
                return;
            e.Handled = true;
        }

        public override void PauseMode()
        {
            foreach (TransformGizmo gizmo in gizmos.Keys)
                gizmo.IsNodeVisible = false;
        }

        public override void RestartMode()
        {
            // Once the mode has ended, restarting does not re-show the panel or the gizmos.
            if (!ended)
            {
                ShowPanel();
                SnapGizmoPlacements();
            }
        }

        [UICommand(UICommandType.Method, "Delete Operation", "Delete", Key.Delete,
            "Finish editing tracks before deleting scene objects")]
        public void DeleteObjectsOrSubObjects()
        {
        }

        internal void Close()
        {
            // When this is the current mode it is popped through the cancel path; otherwise it is
            // ended directly, with true.
            if (ReferenceEquals(Global.CommandModeController.CurrentCommandMode, this))
            {
                CancelAndPopCommandMode();
                return;
            }
            EndMode(true);
        }

        private IwAnimationTrack Track(Guid id)
        {
            return editor.Sequence.Tracks.Single(t => t.Id == id);
        }
    }
}
