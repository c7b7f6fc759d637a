/*
 * Command mode that lets the user pick geometry from solid bodies and other sketches and feeds it
 * into an import-reference-geometry command as an external selection. BeginMode copies any
 * existing external selection onto the enclosing sketch container command. It then sets the import
 * operation to projection, copies the container's frozen and construction flags, and activates
 * external selection 0. Each left-button release in MouseUp turns the sub-object selection of the
 * body or sketch under the mouse into a selection group, tags it with the import operation, and
 * stores it in the active external selection list; a right-button release accepts and pops the
 * mode. EndMode removes the selection highlight from every referenced object, finishes the command
 * and resets the property grid, gizmos and object viewer.
 */
#nullable disable

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// CurrentCommand is cast to ImportReferenceGeometryToSketchCmd, its parent to a sketch object
    /// and that sketch's parent to a SketchContainerCmd; the methods below depend on that chain.
    /// </summary>
    public class SketchExternalSelectionCmdMode : Teltazo.CommandModes.ExternalSelectionCmdMode
    {

        public SketchExternalSelectionCmdMode(Teltazo.VPGATopLevelObjects.AbstractTopLevelCommand command) : base(command)
        { }
        public override void BeginMode()
        {
            base.BeginMode();
            if (CurrentCommand.ExternalSelection != null)
            {
                // The command's parent sketch and that sketch's parent container are found by
                // casting; the container supplies the import settings and receives the selection.
                VPGASketchObject sketch = CurrentCommand.Parent as VPGASketchObject;
                SketchContainerCmd cmd = sketch.Parent as SketchContainerCmd;
                Teltazo.AvaloniaUI.ImportReferenceGeometryToSketchCmd actualSketchCmd = CurrentCommand as Teltazo.AvaloniaUI.ImportReferenceGeometryToSketchCmd;

                // The container is given the same external selection as the import command, and
                // the command's selection lists are rebuilt from it.
                cmd.ExternalSelection = CurrentCommand.ExternalSelection;
                CurrentCommand.UpdateAllCommandSelectionLists();

                // Imports start as projections, the value every new selection group is tagged with
                // in MouseUp; the freeze and construction flags follow the container's settings.
                actualSketchCmd.ImportOperation = Teltazo.SolidsSharp.Core.IwSketchImportOperation.Projection;
                actualSketchCmd.ImportAsFrozen = cmd.ImportAsFrozen;
                actualSketchCmd.MakeConstructionGeometry = cmd.MakeConstructionGeometry;
                // Makes external selection 0 the active one for the clicks that follow.
                actualSketchCmd.SetActiveExternalSelection(0, false);
            }
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void EndMode(bool cancelCommand = false)
        {
            Teltazo.AvaloniaUI.ImportReferenceGeometryToSketchCmd actualSketchCmd = CurrentCommand as Teltazo.AvaloniaUI.ImportReferenceGeometryToSketchCmd;

            // clear external geometry selection state
            if (actualSketchCmd.ExternalSelection != null)
            {
                // Each selection group records the GUID of the top-level object it came from, and
                // that object is looked up in the open context's graphic container so its
                // highlight can be removed.
                foreach (IwSelectionGroup selGroup in actualSketchCmd.ExternalSelection.SelectionGroups)
                {
                    Guid topLevelObjectGUID = selGroup.TopLevelObjectUniqueGUID;
                    var node = Teltazo.VPGATopLevelObjects.Global.OpenContext.GraphicObjContainer.GetChildByGuid(topLevelObjectGUID);
                    VPGABrepObject brepObj = node as VPGATopLevelObjects.VPGABrepObject;
                    // A node may be a brep, a sketch or neither; each matching type has its
                    // executor selection cleared and its geometry invalidated so the highlight
                    // disappears on the next repaint, and nodes of any other type are skipped.
                    if (brepObj != null)
                    {
                        brepObj.BrepExec.ClearSelection();
                        brepObj.Invalidate(ValidationTypes.Geometry);
                    }
                    VPGASketchObject sketchObj = node as VPGASketchObject;
                    if (sketchObj != null)
                    {
                        sketchObj.SketchExec.ClearSelection();
                        sketchObj.Invalidate(ValidationTypes.Geometry);
                    }
                }
            }
            // Selection state is cleared before Finish, which receives the cancel flag; afterwards
            // the property grid is emptied, gizmos are deleted and the object viewer is refreshed.
            actualSketchCmd.Finish(cancelCommand);
            Teltazo.SolidsSharp.Core.GlobalCore.UICallback.SetPropertyGridObject(null);
            base.DeleteGizmos();
            Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RefreshObjectViewer();

            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }

        public override void MouseUp(System.Object sender, Teltazo.VPGATopLevelObjects.IwMouseData mData)
        {
            Teltazo.AvaloniaUI.ImportReferenceGeometryToSketchCmd actualSketchCmd = CurrentCommand as Teltazo.AvaloniaUI.ImportReferenceGeometryToSketchCmd;
            try
            {
                // Selection filters are set again on every release before the hit is processed.
                SetSelectionFilters();

                int x = mData.X;
                int y = mData.Y;
                // A release while a gizmo is selected only ends the gizmo interaction and does no
                // picking.
                if (IsAnyGizmoSelected())
                {
                    Teltazo.VPGATopLevelObjects.Global.OpenContext.GizmoObjContainer.OnEnd();
                }
                else
                {
                    IwVector2d pos_end = new IwVector2d(x, y);
                    double pix_dist = pos_end.DistanceBetween(MouseDownPt);
                    // Only a left-button release over an object adds a selection; bodies and
                    // sketches are handled by separate branches.
                    if ((mData.LeftButton) && (Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse != null))
                    {
                        if (Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse is Teltazo.VPGATopLevelObjects.VPGARealBrepObject)
                        {
                            VPGATopLevelObjects.VPGARealBrepObject brepObj = Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse as VPGATopLevelObjects.VPGARealBrepObject;
                            ExternalSelectionsList extSelList = CurrentCommand.GetActiveExternalSelection();
                            if (extSelList != null)
                            {
                                // With no groups in the active list yet, the body's selection is
                                // cleared before the group is built from it.
                                if (extSelList.SelectionGroups.Size == 0)
                                {
                                    brepObj.ClearSelection();
                                }
                                IwSelectionGroup selGroup = brepObj.CreateSelectionGroupFromSubObjectSelection();
                                IwSelectionAuxData selTagData = new IwSelectionAuxData();
                                // The import operation is stored as an integer in UserLong1 of the
                                // group's first tag, for example the Projection value set in
                                // BeginMode; indexing [0] assumes the group has at least one tag.
                                selTagData.UserLong1 = (int)actualSketchCmd.ImportOperation;
                                selGroup.SelectionTags[0].AuxillaryData = selTagData;
                                // AddToPartSelection runs after the group is built; if it does not
                                // return Success, the body executor's selection is cleared before
                                // the group is stored, otherwise it is left in place. Both paths
                                // then store the group, rebuild the command's selection lists,
                                // invalidate edge graphics, recompute the command and update the
                                // body's mesh attributes.
                                if (AddToPartSelection() != IwStatus.Success)
                                {
                                    brepObj.BrepExec.ClearSelection(); // remove the selection from the part
                                    extSelList.AddOrReplaceGroup(selGroup);
                                    CurrentCommand.UpdateAllCommandSelectionLists();
                                    CurrentCommand.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                                    CurrentCommand.UpdateCommandIfInvalid();
                                    brepObj.SetAllMeshesAttributes(true);
                                }
                                else
                                {
                                    extSelList.AddOrReplaceGroup(selGroup);
                                    CurrentCommand.UpdateAllCommandSelectionLists();
                                    CurrentCommand.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                                    CurrentCommand.UpdateCommandIfInvalid();
                                    brepObj.SetAllMeshesAttributes(true);
                                }
                            }
                        }
                        else if (Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse is VPGASketchObject)
                        {
                            // For sketches the order differs: AddToSketchSelection runs first and,
                            // on failure, the sketch's selection is cleared before the group is
                            // built from its sub-object selection.
                            if (AddToSketchSelection() != IwStatus.Success)
                            {
                                VPGATopLevelObjects.VPGASketchObject sketchObj = Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse as VPGATopLevelObjects.VPGASketchObject;
                                sketchObj.SketchExec.ClearSelection();
                                ExternalSelectionsList extSelList = CurrentCommand.GetActiveExternalSelection();
                                if (extSelList != null)
                                {
                                    IwSelectionGroup selGroup = sketchObj.CreateSelectionGroupFromSubObjectSelection();
                                    IwSelectionAuxData selTagData = new IwSelectionAuxData();
                                    selTagData.UserLong1 = (int)actualSketchCmd.ImportOperation;
                                    selGroup.SelectionTags[0].AuxillaryData = selTagData;
                                    extSelList.AddOrReplaceGroup(selGroup);
                                    CurrentCommand.UpdateAllCommandSelectionLists();
                                    CurrentCommand.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                                    CurrentCommand.UpdateCommandIfInvalid();
                                    sketchObj.SetAllMeshesAttributes(true);
                                }
                            }
                            else
                            {
                                // On success the sketch selection is kept and the group is built
                                // from it; the remaining steps match the failure path.
                                VPGATopLevelObjects.VPGASketchObject sketchObj = Teltazo.VPGATopLevelObjects.Global.ObjectUnderMouse as VPGATopLevelObjects.VPGASketchObject;
                                ExternalSelectionsList extSelList = CurrentCommand.GetActiveExternalSelection();
                                if (extSelList != null)
                                {
                                    IwSelectionGroup selGroup = sketchObj.CreateSelectionGroupFromSubObjectSelection();
                                    IwSelectionAuxData selTagData = new IwSelectionAuxData();
                                    selTagData.UserLong1 = (int)actualSketchCmd.ImportOperation;
                                    selGroup.SelectionTags[0].AuxillaryData = selTagData;
                                    extSelList.AddOrReplaceGroup(selGroup);
                                    CurrentCommand.UpdateAllCommandSelectionLists();
                                    CurrentCommand.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.PolygonalEdgesGraphics);
                                    CurrentCommand.UpdateCommandIfInvalid();
                                    sketchObj.SetAllMeshesAttributes(true);
                                }
                            }
                        }
                    }

                    // A right-button release accepts and pops the mode, whatever is under the
                    // mouse.
                    if (mData.RightButton)
                    {
                        AcceptAndPopCommandMode();
                    }
                }
                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
            }
            catch
            {
                // Any exception during picking is caught here and reported through
                // IwAssert.Message instead of leaving the handler; the repaint above is skipped in
                // that case.
                Teltazo.SolidsSharp.Core.IwAssert.Message("PickingTriangle Exception");
            }
        }
    }
}
