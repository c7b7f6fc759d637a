/*
 * Manages a temporary preview B-rep while an interactive B-rep command is being edited. When the
 * mode begins, or when a gizmo drag starts, it builds the preview from the command's dynamic
 * local-space B-rep, gives it unique IDs, validates it, caches its graphics, parents it under the
 * command and aligns it to the input sketch's transform. Render draws the preview as silhouette
 * edges with depth testing off, pointing the global hit-under-mouse at it only for that draw.
 * Ending a drag re-executes the command and keeps or hides the preview depending on the editing
 * update mode. Ending the mode tears the preview down inside a diagnostic journal scope.
 */
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes
{
    public class AbsInteractiveBrepCmdModes : AbstractTopLevelPointCollectionCmdMode
    {
        /// <summary>
        /// The as cast yields null when CurrentCommand is of any other command type.
        /// </summary>
        public AbstractInteractiveBrepCommand InteractiveBrepCmd{
            get { return CurrentCommand as AbstractInteractiveBrepCommand; }
        }

        public AbsInteractiveBrepCmdModes(GraphNode existingCommand) : base(existingCommand)
        {

    	}

        public override void BeginMode(GraphNode workingCommand)
        {
            // The base mode runs first. The preview below is built only when the command has no
            // temporary B-rep yet, so an existing one is reused.
            base.BeginMode(workingCommand);
            if (InteractiveBrepCmd != null)
                if (InteractiveBrepCmd.ResultingPartBrep != null)
                    InteractiveBrepCmd.ResultingPartBrep.IsNodeVisible = true;

            if (InteractiveBrepCmd.TemporaryBrepObject == null)
            {
                // The preview is built in the command's local space, and the sketch transform
                // applied further down places it in the world.
                var db = InteractiveBrepCmd.GetDynamicBrepInLocalSpace();
                var tb = new VPGATemporaryBrepObject(null, db);
                // Vertices and faces are hidden here, so the new preview shows only its edges.
                tb.HideVertices = true;
                tb.HideFaces = true;

                var sk = InteractiveBrepCmd.GetSingleInputObjectOfType(typeof(VPGASketchObject))
                                as VPGASketchObject;

                tb.Brep.IDMappersGenerateUniqueIDs();

                tb.Validate(ValidationTypes.Geometry);
                tb.UpdateGraphicCache();

                // This sets this node as the owner of the object.
                InteractiveBrepCmd.AddChild(tb);
                // Without a sketch input the preview keeps its default transform.
                if (sk != null)
                    tb.SetWorldTransformMatrix(sk.AuthoredGeometryTransformMatrix);

                // Both the preview and the command node are made visible so the preview appears as
                // soon as the mode starts.
                tb.IsNodeVisible = true;
                InteractiveBrepCmd.IsNodeVisible = true;
            }
        }

        public override void EndMode(bool cancelCommand)
        {
            // The end of editing is wrapped in a journal scope that may be null, hence the ?.
            // call. Complete runs only if EndInteractiveModeCore returns normally, while the using
            // statement disposes the scope either way.
            using var lDiagnosticMutation = DiagnosticTopLevelJournal.BeginEndEditing(InteractiveBrepCmd, cancelCommand);
            EndInteractiveModeCore(cancelCommand);
            lDiagnosticMutation?.Complete();
        }

        /// <summary>
        /// The order is: dispose the preview, make the result selectable again, execute unless
        /// cancelled, turn the commands below back on, then end the base mode. The last two steps
        /// run on cancel too.
        /// </summary>
        void EndInteractiveModeCore(bool cancelCommand)
        {
            if (InteractiveBrepCmd != null)
            {
                if (InteractiveBrepCmd.TemporaryBrepObject != null)
                {
                    InteractiveBrepCmd.TemporaryBrepObject.Dispose();
                }
                if (InteractiveBrepCmd.BrepObject != null)
                {
                    InteractiveBrepCmd.BrepObject.IsNodeSelectable = true;
                }

                if (!cancelCommand)
                {
                    // On cancel the command is not executed, so its result is not regenerated from
                    // the edited parameters.
                    InteractiveBrepCmd.PublicExecuteInternal();
                }
                // This undoes the TurnOffBelowMeInCommandStack call made in BeginTransformEvent.
                InteractiveBrepCmd.TurnOnBelowMeInCommandStack();
            }
            base.EndMode(cancelCommand);
        }

        public override void Render(Viewport viewport)
        {
            // Only a visible preview is drawn, but base rendering runs either way.
            if (InteractiveBrepCmd.TemporaryBrepObject != null &&
                InteractiveBrepCmd.TemporaryBrepObject.IsNodeVisible)
            {
                var br = InteractiveBrepCmd.TemporaryBrepObject;
                // Faces and edges are switched on while the graphic cache is rebuilt, so the cache
                // holds both. Faces are then hidden again before drawing.
                br.HideFaces = false;
                br.HideEdges = false;
                br.UpdateGraphicCache();

				// The previous global hit is saved here and restored after the draw. Anything that
				// reads HitUnderMouse during br.Render sees the preview.
				SelectionHit? hitUM = Global.HitUnderMouse;
				// With the z-buffer off, the preview is drawn regardless of the depth of other
				// geometry.
				br.ZBufferEnabled = false;
                br.HideFaces = true;
                br.HideEdges = false;
				Global.HitUnderMouse = new SelectionHit() { hitNode = br };
				// Geometry is invalidated before the silhouette edge-mesh attributes are set and
				// validated after, so validation runs again with those attributes in place.
				br.Invalidate(ValidationTypes.Geometry);

				br.SetScreenSpaceEdgeMeshAttributes(
					SubCommands.MeshTypes.SilhouetteCurvesMesh |
						SubCommands.MeshTypes.SilhouetteCurvesMesh);
br.Validate(ValidationTypes.Geometry);
                br.Render(viewport);

                Global.HitUnderMouse = hitUM;
            }

            base.Render(viewport);
        }

        /// <summary>
        /// These hold the resulting part's transparency settings, captured when a drag starts and
        /// written back when it ends in instant-update mode.
        /// </summary>
        double SavedTransparency;
        bool SavedUseTransparency;

        /// <summary>
        /// If no preview exists it is built here with the same steps as BeginMode, except that
        /// vertices and faces are not hidden and visibility is not set during creation.
        /// </summary>
        public override void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {
            base.BeginTransformEvent(gizmo, x, y);
            if (InteractiveBrepCmd.TemporaryBrepObject == null)
            {
                var db = InteractiveBrepCmd.GetDynamicBrepInLocalSpace();
                var tb = new VPGATemporaryBrepObject(null, db);

                var sk = InteractiveBrepCmd.GetSingleInputObjectOfType(typeof(VPGASketchObject))
                                            as VPGASketchObject;

                tb.Brep.IDMappersGenerateUniqueIDs();
                tb.Validate(ValidationTypes.Geometry);

                tb.UpdateGraphicCache();
                // This sets this node as the owner of the object.

                InteractiveBrepCmd.AddChild(tb);
                if (sk != null)
                    tb.SetWorldTransformMatrix(sk.AuthoredGeometryTransformMatrix);
            }

            // Commands below this one are switched off for the length of the drag.
            InteractiveBrepCmd.TurnOffBelowMeInCommandStack(true);

            if (InteractiveBrepCmd.ResultingPartBrep != null)
            {
                InteractiveBrepCmd.ResultingPartBrep.IsNodeVisible = true;
                SavedUseTransparency = InteractiveBrepCmd.ResultingPartBrep.UseTransparency;
                SavedTransparency = InteractiveBrepCmd.ResultingPartBrep.Transparency;
            }
            if (InteractiveBrepCmd.TemporaryBrepObject != null)
            {
                InteractiveBrepCmd.TemporaryBrepObject.IsNodeVisible = true;
            }
            GlobalCore.UICallback.RefreshObjectViewer();

        }

        public override void EndTransformEvent(Gizmo gizmo)
        {
            // This does nothing unless a transform event is in progress.
            if (InTransformEvent)
            {
                base.EndTransformEvent(gizmo);
                // In instant-update mode the result's transparency is restored and the preview
                // stays visible after re-execution. In the other mode, nodes forward of the
                // command are told to invalidate everything before execution, and the preview is
                // hidden.
                if (Global.OpenContext.UpdatingModeForEditing == EditingUpdateMode.InstantUpdate)
                {
                    if (InteractiveBrepCmd.ResultingPartBrep != null)
                    {
                        InteractiveBrepCmd.ResultingPartBrep.IsNodeVisible = true;
                        InteractiveBrepCmd.ResultingPartBrep.Transparency = SavedTransparency;
                        InteractiveBrepCmd.ResultingPartBrep.UseTransparency = SavedUseTransparency;
                    }
                    InteractiveBrepCmd.PublicExecuteInternal();
                    InteractiveBrepCmd.IsNodeVisible = true;
                    if (InteractiveBrepCmd.TemporaryBrepObject != null)
                        InteractiveBrepCmd.TemporaryBrepObject.IsNodeVisible = true;
                }
                else
                {
                    InteractiveBrepCmd.NotifyForward(Notification.InvalidateAll);
                    InteractiveBrepCmd.PublicExecuteInternal();
                    InteractiveBrepCmd.IsNodeVisible = true;
                    if (InteractiveBrepCmd.TemporaryBrepObject != null)
                        InteractiveBrepCmd.TemporaryBrepObject.IsNodeVisible = false;

                }
                GlobalCore.UICallback.RefreshObjectViewer();
            }
        }
    }
}
