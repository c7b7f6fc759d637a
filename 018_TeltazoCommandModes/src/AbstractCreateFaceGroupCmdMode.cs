/*
 * Runs an interactive mode in which the user builds or edits a deviation face-group command on a
 * mesh by picking existing face groups. BeginMode opens a journal editing scope, shows the command
 * in the property grid and resets its selection lists. MouseMove highlights the face group under
 * the cursor. MouseUp adds that face group to the command's active external selection, sends the
 * command once if it has no face group yet, and refreshes both the face-group geometry and its
 * display object through UpdateVPGAMeshFaceGroup. EndMode closes the journal scope and then keeps
 * the result, deletes a new command, or restores the saved values of an edited one.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using static Teltazo.SubCommands.CommandStack;
using System.ComponentModel;

namespace Teltazo.CommandModes
{
    /// <summary>
    /// Base for modes driven by one face-group command. The constructor takes the concrete CMDTYPE,
    /// but BeginMode later replaces CurrentCommand with whatever command it is given, so derived
    /// modes should not rely on the constructor value surviving.
    /// </summary>
    public abstract class AbstractCreateFaceGroupCmdMode<CMDTYPE> : AbstractSubObjectCommandMode where CMDTYPE : AbstractDeviationFaceGroupCmd
    {
        // properties
        public AbstractDeviationFaceGroupCmd CurrentCommand { get; set; }
        /// <summary>
        /// Prefers the mesh the command already refers to and otherwise falls back to the globally
        /// edited object. The as-cast gives null when that object is not a VPGAMeshObject.
        /// CurrentCommand must be non-null here, because its MeshObject is read first.
        /// </summary>
        public VPGAMeshObject MeshObject
        {
            get
            {
                if (CurrentCommand.MeshObject != null)
                {
                    return CurrentCommand.MeshObject;
                }
                else
                {
                    return Global.CurrentEditingObject as VPGAMeshObject;
                }
            }
        }
        /// <summary>
        /// When true, the mode edits a face group that already exists. In that case EndMode expects
        /// SavedCommandValues to hold a copy of the command's earlier values, because both of its
        /// branches dispose that copy.
        /// </summary>
        public bool EditingExistingFaceGroup { get; set; } = false;
        /// <summary>
        /// Holds the pre-edit snapshot that a cancel copies back into CurrentCommand. EndMode
        /// disposes it and then sets it to null.
        /// </summary>
        public AbstractDeviationFaceGroupCmd SavedCommandValues { get; set; } = null;

        public AbstractCreateFaceGroupCmdMode(CMDTYPE command)
        {
            CurrentCommand = command;
        }

        /// <summary>
        /// Only raises the inherited InTransformEvent flag, and EndTransformEvent lowers it again.
        /// Derived modes override these to react to gizmo drags.
        /// </summary>
        public virtual void BeginTransformEvent(Gizmo gizmo, int x, int y)
        {
            InTransformEvent = true;
        }
        public virtual void EndTransformEvent(Gizmo gizmo)
        {
            if (InTransformEvent)
            {
                InTransformEvent = false;
            }
        }

        /// <summary>
        /// Property-change handler for the command. Gizmos are snapped to the new values first,
        /// then SendMeshCommand runs, and that call does nothing unless a derived mode overrides
        /// it.
        /// </summary>
        public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
        {
            SnapGizmoPlacements();
            SendMeshCommand();
        }

        /// <summary>
        /// Copies CurrentCommand into a local so the null check and the later use see the same
        /// reference.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            // render the face group
            var thisCommand = CurrentCommand;
            if (thisCommand == null)
            {
                return;
            }
            // Draws the command's face-group surface as red screen-space line segments. It draws
            // nothing when the command has no face group yet.
            var fg = thisCommand.GetMeshFaceGroup();
            if (fg != null)
            {
                var surfPts = fg.GetSurfacePoints(3, 3);
                // The points are taken in consecutive pairs (i-1, i) with i stepping by 2. For
                // example, Size 5 gives i = 1 and 3, so segments (0,1) and (2,3) are drawn and
                // point 4 is left unpaired.
                for (var i = 1; i<surfPts.Size; i+=2)
                {
                    var firstPt = surfPts[i - 1];
                    var secondPt = surfPts[i];
                    viewport.DrawScreenSpaceLine(firstPt, secondPt, Global.PlatformSettings.EdgeThicknessPixels, ConvertColors.IwColorFromWMColor(Avalonia.Media.Colors.Red), true);
                }
            }


        }

        /// <summary>
        /// Both the cancel and the accept path end the mode. The journal entry differs: cancelling
        /// a newly created face group is journaled as a "Delete", while every other case closes the
        /// editing scope that BeginMode opened.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            // The mesh is captured before CurrentCommand is set to null further down. From then on
            // the MeshObject property could no longer reach the command's mesh.
            var mobj = MeshObject;
            // now we can delete the command
            using (var deleteFaceGroup = (cancelCommand && !EditingExistingFaceGroup) ?
                    DiagnosticTopLevelJournal.Begin(CurrentCommand, "Delete") :
                        DiagnosticTopLevelJournal.BeginEndEditing(CurrentCommand, cancelCommand))
                {
                // On cancel, a new command is taken off the stack and disposed, and an edited
                // command gets its saved values back. In both cases the mesh is then invalidated
                // so that its geometry and graphics are rebuilt.
                if (cancelCommand)
                {
                    // undo the command, delete
                    // otherwise after cancel, get extra rows on all sketches
                    if (!EditingExistingFaceGroup)
                    {
                        // Removes the command from the command stack before disposing it, so that
                        // no stale entry refers to a disposed command.
                        CurrentCommand.UndoInternal(StackChangeType.Remove);
                        CurrentCommand.Dispose(); // cancelling boolean operation
                    }
                    else
                    {
                        // we need to restore the saved command
                        SavedCommandValues.CopyValuesTo(CurrentCommand);
                        // The snapshot is released only after its values have been copied back
                        // into CurrentCommand.
                        SavedCommandValues.Dispose();
                        SavedCommandValues = null;
                        // now update the surface and implicit
                        CurrentCommand.UpdateImplicitFromCommand();
                    }
                    // Invalidates the mesh's geometry and all graphics so that the removed or
                    // restored face group is redrawn.
                    mobj.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.None |
                        ValidationTypes.None | ValidationTypes.AllGraphics | ValidationTypes.AllGraphics);
                }
                else
                {
                    // A selection and choice has been made
                    // the command is already in place (except for editing an existing
                    if (EditingExistingFaceGroup)
                    {
                        // On accept, the command already holds the edited values, so the snapshot
                        // is no longer needed and is simply released.
                        SavedCommandValues.Dispose();
                        SavedCommandValues = null;
                    }
                }

                // Cleanup common to both paths: clear the mesh selection, drop the command, remove
                // gizmos and repaint, all before the journal entry is completed.
                mobj.MeshExec.ClearSelection();
                CurrentCommand = null;
                DeleteGizmos();
                Global.RepaintAllViews();
                // Complete is called only on a non-null journal object. The using block disposes
                // it either way.
                if (deleteFaceGroup != null)
                {
                    deleteFaceGroup.Complete();
                }
            }
        }

        /// <summary>
        /// Hook for derived modes to push the command's current values to the mesh. The base
        /// version reports success without doing anything.
        /// </summary>
        public virtual IwStatus SendMeshCommand()
        {
            // do nothing by default
            return IwStatus.Success;  // need to return IwStatus
        }

        /// <summary>
        /// The working command must be an AbstractDeviationFaceGroupCmd. The as-cast yields null
        /// otherwise, and the later calls dereference CurrentCommand.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            CurrentCommand = workingCommand as AbstractDeviationFaceGroupCmd;
            base.BeginMode(CurrentCommand);
            // Opens the journal editing scope that EndMode later closes with BeginEndEditing, or
            // replaces with a "Delete" entry on cancel of a new face group.
            DiagnosticTopLevelJournal.BeginEditing(CurrentCommand);
            // hide the mesh faces
            MeshObject.DisplayMaterials = true;

            // Shows the command's properties so the user can edit them. Property changes are
            // expected to arrive through OnCommandPropChange.
            GlobalCore.UICallback.SetPropertyGridObject(CurrentCommand);

            // setup the selection states of the all the command state selection lists
            CurrentCommand.SetActiveExternalSelection(0);
            CurrentCommand.ExternalSelectionStatus = "";
            CurrentCommand.ExternalSelection2Status = "";
            CurrentCommand.ExternalSelection3Status = "";

            // Refreshes every selection list of the command after the active list and the statuses
            // have been reset.
            CurrentCommand.UpdateAllCommandSelectionLists();

        }

        /// <summary>
        /// Creates or refreshes the VPGA display object for a mesh face group. It returns early
        /// without changes when the face group has no implicit surface or that surface has no
        /// explicit surface. The mfgrp argument must be non-null, because its ImplicitSurface is
        /// read first.
        /// </summary>
        public static void UpdateVPGAMeshFaceGroup(VPGAMeshObject meshObj, MeshFaceGroup mfgrp, AbstractDeviationFaceGroupCmd currentCommand)
        {
            // perform the implicit surface operation
            if (mfgrp.ImplicitSurface == null)
            {
                return; // nothing to do
            }
            var surf = mfgrp.ImplicitSurface.ExplicitSurface;

            // The mesh's container command must be a MeshContainerCmd. The list of all face-group
            // objects is used both for the lookup and for the count passed to UpdateContainer.
            var mfgArray = (meshObj.ContainerCmd as MeshContainerCmd).GetAllMeshFaceGroupObjects();
            if (surf != null)
            {
                VPGAMeshFaceGroupObject fgObj = null;
                // find which brep object corresponds to the mesh
                foreach (var mfg in mfgArray)
                {
                    // Matches by reference to the mesh face group, not by name or GUID, and stops
                    // at the first match.
                    var fg = mfg.GetMeshFaceGroup();
                    if (fg == mfgrp)
                    {
                        // An existing object is re-attached to the mesh with 1 and has its Brep
                        // rebuilt from the implicit surface.
                        mfg.UpdateContainer(meshObj, 1);
                        mfg.UpdateBrepFromImplicitSurface();
                        fgObj = mfg;
                        break;
                    }
                }
                // we did not find the object because this is the first time it was created
                // we need to create the object now
                if (fgObj == null)
                {
                    // Builds a new display object for the command. Faces are hidden and vertices
                    // and edges shown, with a dark green colour and cross-hatch surface display.
                    // The object is tied to the face group by GUID and shares the face group's
                    // name through the command.
                    fgObj = new VPGAMeshFaceGroupObject(currentCommand);
                    currentCommand.Name = mfgrp.Name; // result name of command
                    fgObj.HideFaces = true;
                    fgObj.HideVertices = false;
                    fgObj.HideEdges = false;
                    fgObj.ObjectColor = System.Drawing.Color.DarkGreen.ToIwColor();
                    fgObj.ObjecColorCrossHatch = Global.PlatformSettings.BrepCrossHatchColor;
                    fgObj.SurfaceInfoDisplay = SurfaceDisplayType.SurfaceCrossHatch;
                    fgObj.GuidOfFaceGroup = mfgrp.UniqueGUID;
                    fgObj.Name = currentCommand.Name;   // link to face group name
                    fgObj.UpdateBrepFromImplicitSurface();
                    // A new object is attached with the current count of face-group objects, which
                    // does not yet include the object just created.
                    fgObj.UpdateContainer(meshObj, mfgArray.Size);
                }
                // Both the face-group object and the mesh get their selection, graphics and
                // geometry invalidated, and then their shader, so that the new or changed surface
                // shows in every view.
                fgObj.Invalidate(ValidationTypes.SubObjectSelection| ValidationTypes.None |
                ValidationTypes.AllGraphics | ValidationTypes.AllGraphics | ValidationTypes.None |
                ValidationTypes.Geometry);
                fgObj.Invalidate(ValidationTypes.Shader);
                meshObj.Invalidate(ValidationTypes.SubObjectSelection | ValidationTypes.None |
                ValidationTypes.AllGraphics | ValidationTypes.AllGraphics | ValidationTypes.None |
                ValidationTypes.Geometry);
                meshObj.Invalidate(ValidationTypes.Shader);
            }
        }

        /// <summary>
        /// A left press starts a possible gizmo interaction at the cursor and marks the button as
        /// held.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            // need the commands to be removed so that we can pick again to get the gizmos
            if (mData.LeftButton)
            {
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
                MouseButtonHeld = true;

            }

            // When a gizmo is selected, the press belongs to that gizmo. The view is repainted and
            // the press point is not recorded, so later code keeps the previous MouseDownPt and
            // LastMouseMove.
            if (IsAnyGizmoSelected())
            {
                Global.RepaintAllViews();
                return;
            }
            else
            {
                MouseDownPt = new IwVector2d(mData.X, mData.Y);
                LastMouseMove = new IwVector2d(mData.X, mData.Y);
            }
        }

        public override void MouseUp(object sender, IwMouseData mData)
        {
            // set the MeshTopology type that we are picking
            if (mData.LeftButton)
            {
                SetSelectionFilters();
                var x = mData.X;
                var y = mData.Y;
                // Captured before the gizmo handling below, so it tells whether a dynamic drag was
                // active when this release began.
                var dynDraggingOccurring = Global.DynamicModeActive;
                if (Teltazo.VPGATopLevelObjects.Global.PlatformSettings.CommandGizmoEnabled)
                {
                    SnapGizmoPlacements();
                }
                // A gizmo release ends the gizmo interaction and returns early, which leaves
                // MouseButtonHeld unchanged.
                if (IsAnyGizmoSelected())
                {
                    Global.OpenContext.GizmoObjContainer.OnEnd();
                    return;
                }
                else
                {
                    // This is true only when a drag was active at the start of the release and
                    // dynamic mode has ended since, which is the moment the command state is
                    // refreshed after a transform.
                    if (dynDraggingOccurring && !Global.DynamicModeActive)
                    {
                        // transform operation done, update the command's command state
                        // so that dynamic valid rep is set
                        CurrentCommand?.UpdateCommandIfInvalid();
                        
                    }

                }

                // Picking happens only when no drag was in progress, so releasing after a drag
                // never also adds a selection.
                MouseButtonHeld = false;

                // if no active transform operation, process normal selection
                if (!dynDraggingOccurring)
                {
                    // do the normal picking on mouse up
                    Global.ClearSelectionHits();
                    // The pick is done on the mesh's parent and accepts faces, top-level objects
                    // and mesh region faces. The closest hit then decides which object is
                    // selected.
                    var pickFilterType = IwSubObjectFilterType.Face | IwSubObjectFilterType.TopLevelObject | IwSubObjectFilterType.MeshRegionFaces;
                    if (MeshObject.Parent.Pick(x, y, pickFilterType))
                    {
                        var selTopo = TopologyType.AllSubObjects | TopologyType.Vertex | TopologyType.Edge;
                        var hit = Global.GetClosestSelectionHit();
                        // First case: the cursor is directly over a face-group display object.
                        if (hit.hitNode is VPGAMeshFaceGroupObject)
                        {
                            // attempt to set a selection on the object
                            if (CurrentCommand.CanAddAsInputDependancyCheck(hit.hitNode))
                            {
                                hit.hitNode.SetHitUnderMouse(hit, 1.0, selTopo);
                                hit.hitNode.SelectSubObjectsUnderCursor(selTopo);
                                // The hit is turned into a selection group that is appended to the
                                // active selection list and registered as the named input "Related
                                // FG". The command's lists are then refreshed and the command is
                                // invalidated.
                                var selGroup = hit.hitNode.CreateSelectionGroupFromSubObjectSelection();
                                if (selGroup != null)
                                {
                                    var selList = CurrentCommand.GetActiveExternalSelection();
                                    if (selList != null)
                                    {
                                        // default face group name display was not working, so we set a named input here
                                        selList.SelectionGroups.Add(selGroup);
                                        CurrentCommand.AddNamedInput(hit.hitNode, "Related FG");
                                        CurrentCommand.UpdateAllCommandSelectionLists();
                                        CurrentCommand.Invalidate(ValidationTypes.SubObjectSelection | ValidationTypes.None |
                                            ValidationTypes.AllGraphics | ValidationTypes.AllGraphics | ValidationTypes.None |
                                            ValidationTypes.Geometry);

                                        var faceGroupID = CurrentCommand.FaceGroupGUID;
                                        // A GUID that finds no face group on the mesh means the
                                        // command has no face group yet. Sending creates one, and
                                        // the GUID is read again afterwards.
                                        if (CurrentCommand.GetMeshFaceGroup() == null)
                                        {
                                            // command was not sent yet
                                            CurrentCommand.Send();
                                            // Send creates the face group, so the GUID is read
                                            // again afterwards to pick up its identifier.
                                            faceGroupID = CurrentCommand.FaceGroupGUID;
                                        }

                                        // The face group is looked up by GUID on the mesh, the
                                        // command's face-group geometry is refreshed, and then the
                                        // display object is created or refreshed for it.
                                        var meshFaceGroup = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(faceGroupID);
                                        // okay now live send the command, doesn't send to the file, but it does update the values to be normally current with file load
                                        CurrentCommand.UpdateFaceGroupGeometry();
                                        UpdateVPGAMeshFaceGroup(MeshObject, meshFaceGroup, CurrentCommand);
                                    }
                                }
                            }
                            else
                            {
                                // adding the object as a selection would have resulted in a circular dependancy, ignore
                                GlobalCore.UICallback.DisplayMessage("Invalid Selection", "Selection would cause circular dependancy, ignoring");
                            }
                        }

                        // mesh face group must be a ghp mesh object, pick face belonging to vpgaMeshFaceGroup
                        if (hit.hitNode == MeshObject)
                        {
                            if (hit.hitSubObject is IwMeshFace meshFace)
                            {
                                var fg = MeshObject.Mesh.FaceGroupContainer.FaceToFaceGroupMap[meshFace.Index];
                                if (fg != null)
                                {
                                    var fgObj = MeshObject.GetFaceGroupObjectOfFaceGroup(fg);
                                    if (fgObj != null)
                                    {
                                        var outBreps = fgObj.Brep.GetFaces();
                                        // The hit is redirected only when the face group's Brep
                                        // has exactly one face, so that the one Brep face can
                                        // stand in for the mesh face. Face groups with any other
                                        // face count are ignored.
                                        if (outBreps.Size == 1)
                                        {
                                            // The hit node is replaced before the dependency
                                            // check, so the check and the selection below both
                                            // apply to the face-group object rather than the mesh.
                                            hit.hitNode = fgObj;
                                            if (CurrentCommand.CanAddAsInputDependancyCheck(hit.hitNode))
                                            {
                                                hit.hitSubObject = outBreps.FirstElement;
                                                hit.hitNode.SetHitUnderMouse(hit, 1.0, selTopo);
                                                hit.hitNode.SelectSubObjectsUnderCursor(selTopo);
                                                var selGroup = hit.hitNode.CreateSelectionGroupFromSubObjectSelection();
                                                if (selGroup != null)
                                                {
                                                    var selList = CurrentCommand.GetActiveExternalSelection();
                                                    if (selList != null)
                                                    {
                                                        // default face group name display was not working, so we set a named input here
                                                        selList.SelectionGroups.Add(selGroup);
                                                        CurrentCommand.AddNamedInput(hit.hitNode, "Related FG");
                                                        CurrentCommand.UpdateAllCommandSelectionLists();
                                                        CurrentCommand.Invalidate(ValidationTypes.SubObjectSelection | ValidationTypes.None |
                                                            ValidationTypes.AllGraphics | ValidationTypes.AllGraphics | ValidationTypes.None |
                                                            ValidationTypes.Geometry);

                                                        // Same flow as the direct face-group case: send the
                                                        // command once if it has no face group yet, re-read
                                                        // the GUID, then refresh the face-group geometry and
                                                        // its display object.
                                                        var faceGroupID = CurrentCommand.FaceGroupGUID;
                                                        if (CurrentCommand.GetMeshFaceGroup() == null)
                                                        {
                                                            // command was not sent yet
                                                            CurrentCommand.Send();
                                                            faceGroupID = CurrentCommand.FaceGroupGUID;
                                                        }

                                                        var meshFaceGroup = MeshObject.Mesh.FaceGroupContainer.FindFaceGroup(faceGroupID);
                                                        // okay now live send the command, doesn't send to the file, but it does update the values to be normally current with file load
                                                        CurrentCommand.UpdateFaceGroupGeometry();
                                                        UpdateVPGAMeshFaceGroup(MeshObject, meshFaceGroup, CurrentCommand);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // adding the object as a selection would have resulted in a circular dependancy, ignore
                                                GlobalCore.UICallback.DisplayMessage("Invalid Selection", "Selection would cause circular dependancy, ignoring");
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                    else
                    {
                        // A pick that finds nothing clears the mesh's hover highlights and the
                        // stored selection hits.
                        MeshObject.ClearSubObjectsUnderCursor(false);
                        Global.ClearSelectionHits();
                    }
                }
            }

            if (mData.RightButton)
            {
                IwAssert.Fails();
            }
        }

        public override void MouseMove(object sender, IwMouseData mData)
        {
            // While mouse moves are disabled, no picking, highlighting or gizmo updates happen.
            if (Global.MouseMoveDisabled)
            {
                return;  // don't do anything while the dialog is displayed
            }

            var x = mData.X;
            var y = mData.Y;

            // Runs the picking executive at the cursor and reapplies the selection filters before
            // the gizmos and the hover pick use them.
            PickingExecutive.Instance.PerformPickingAt(x, y);
            SetSelectionFilters();

            LastMouseMove = new IwVector2d(x, y);

            // The blend result is passed to the gizmo container's move handler together with the
            // cursor position.
            var alpha = 1.0;
            alpha = 1.0 - IwMath.ComputeBlend(alpha, 2);

            // gizmo handling take priority if there is any move event
            Global.OpenContext.GizmoObjContainer.OnMove(x, y, alpha);
            ShowGizmos();
            // now handle any active gizmos drags 
            if (IsAnyGizmoSelected())
            {
                Global.RepaintAllViews();
                return;
            }
            else
            {
                // clear all the previous picks and start over
                Global.ClearSelectionHits();
                var pickFilterType = IwSubObjectFilterType.Face | IwSubObjectFilterType.TopLevelObject | IwSubObjectFilterType.MeshRegionFaces;
                if (MeshObject.Parent.Pick(x, y, pickFilterType))
                {
                    var selTopo = TopologyType.AllSubObjects | TopologyType.Vertex | TopologyType.Edge;
                    var hit = Global.GetClosestSelectionHit();
                    if (hit.hitNode is VPGAMeshFaceGroupObject)
                    {
                        hit.hitNode.SetHitUnderMouse(hit, 1.0, selTopo);
                    }

                    // mesh face group must be a ghp mesh object
                    if (hit.hitNode == MeshObject)
                    {
                        if (hit.hitSubObject is IwMeshFace meshFace)
                        {
                            // Uses the same face-index-to-face-group mapping and the same
                            // one-Brep-face rule as MouseUp, so hovering highlights exactly what a
                            // click would select.
                            var fg = MeshObject.Mesh.FaceGroupContainer.FaceToFaceGroupMap[meshFace.Index];
                            if (fg != null)
                            {
                                var fgObj = MeshObject.GetFaceGroupObjectOfFaceGroup(fg);
                                if (fgObj != null)
                                {
                                    var outBreps = fgObj.Brep.GetFaces();
                                    if (outBreps.Size == 1)
                                    {
                                        hit.hitNode = fgObj;
                                        hit.hitSubObject = outBreps.FirstElement;
                                        hit.hitNode.SetHitUnderMouse(hit, 1.0, selTopo);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // attempt to clear the objects sub object hilites if possible.
                    MeshObject.ClearSubObjectsUnderCursor(false);
                    Global.ClearSelectionHits();
                }

                // Repaints after every non-gizmo move, whether or not anything was hit, so the
                // highlights that were cleared disappear from the views.
                Global.RepaintAllViews();
            }
        }
    }
}
