/*
 * Runs the shrink-wrap command as an editable SubD mode against the object's reference mesh.
 * BeginMode prepares the control mesh by ensuring unique IDs and the Pixar Catmull-Clark type,
 * then subscribes OnCommandPropChange to the command's property changes. SendNewCommand and
 * UpdateCommandIfInvalid first unhide every reference face; with preview on, the command is then
 * updated or re-run by undoing and executing it again. EndMode unsubscribes and, unless cancelled,
 * stores the accepted settings on SubDExec. It then clears tweaks on self-intersecting faces and
 * smooths whatever still intersects. CancelMode resets face material IDs and undoes the command,
 * setting insideCancelMode, which EndMode checks before saving settings.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using static Teltazo.SolidsSharp.Polygon.IwSubdivisionSurfaceType;
using static Teltazo.VPGATopLevelObjects.Viewport;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using static Teltazo.SolidsSharp.Core.GlobalCore;

namespace Teltazo.CommandModes
{
    ////////////////////////////////////////////////////////////////////////////////////////////////

    public partial class SubDCommandModes
    {
        public partial class VPGAAcceptShrinkWrapCmdMode : VPGAEditableCommandCmdMode<ShrinkWrapCmd>
        {
            public override void BeginMode(CommandWithParameters workingCommand)
            {
                base.BeginMode(workingCommand);

                ///////////////////////////////////////////////////////////////////////////
                // Ensure we have some mapping between subd control and display points ...

                if (!SubDExec.ControlMesh.HasValidUniqueIDS())
                {
                    // Clearing first means generation starts from empty mappers instead of adding
                    // to the existing ones.
                    SubDExec.ControlMesh.IDMappersClear();
                    SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
                }

                // The mode forces the Pixar Catmull-Clark subdivision type; the setter is only
                // called when the type differs.
                if (SubDExec.SubdivisionSurfaceType != IwSubdivisionSurfaceType.PixarCatmulClark)
                {
                    SubDExec.SubdivisionSurfaceType = IwSubdivisionSurfaceType.PixarCatmulClark;
                }

                ///////////////////////////////////////////////////////////////////////////
                // end mapping between subd control and points ...
                ///////////////////////////////////////////////////////////////////////////


                WorkingCommand.PropertyChanged += OnCommandPropChange;
            }

            /// <summary>
            /// Only ShowPreview changes get extra handling here; every property change, including
            /// that one, is then passed on to the base handler.
            /// </summary>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                if (propChangeArg.PropertyName == "ShowPreview")
                {
                    var cmd = WorkingCommand;
                    if (cmd.ShowPreview)
                    {
                        // Raises the subdivision level to at least one more than the command's
                        // level count and never lowers it. Level 2 with NumberLevels 3 becomes 4,
                        // while level 5 stays 5. The display then switches to the control mesh.
                        SubDObject.SubdivisionLevel = Math.Max(SubDObject.SubdivisionLevel,
                                                               cmd.NumberLevels + 1);
                        SubDObject.DisplayMode = SubDDisplayMode.ControlMesh;
                    }
                }

                base.OnCommandPropChange(sender, propChangeArg);
            }

            /// <summary>
            /// Reports zero executions for this mode whatever the command's state.
            /// </summary>
            public override int GetCommandExecuteCount()
            {
                 return 0;
            }

            public override string ToString()
            {
                return "Shrink Wrap";
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);

                // Render help strings on screen if target view is the active viewport ...

                if (Global.PlatformSettings.DisplayCommandModeHelp)
                {
                    // Help text is drawn only in the active viewport, so it appears once instead
                    // of in every view.
                    if (viewport == Global.ActiveViewport)
                    {
                        Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" },
                                                         5, 30, Global.PlatformSettings.TextColor);
                    }
                }
            }

            /// <summary>
            /// Builds the command through SendNewCommand, then turns preview on and re-runs it. The
            /// flags returned are SendNewCommand's, taken before preview was switched on, so a
            /// command created without preview still returns 0.
            /// </summary>
            public GeomOperationTypes PublicSendCommand()
            {
                var alwaysSpinBack = SendNewCommand();

                if (WorkingCommand != null)
                {
                    WorkingCommand.ShowPreview = true;
                    UpdateCommandIfInvalid();
                }

                return alwaysSpinBack;
            }
            /// <summary>
            /// Creates a new command after making every face of the reference mesh visible. Returns
            /// ForceFullUpdate with GraphicalChangeOnly when the new command has preview on and was
            /// updated; otherwise it returns 0.
            /// </summary>
            protected override GeomOperationTypes SendNewCommand()
            {
                var referenceGeometry = SubDObject.ReferenceGeometry as VPGATopLevelObjects.VPGAMeshObject;
                var originalMesh = referenceGeometry.Mesh;
                var faceSelection = new IwTArray<int>();
                var showFaces = false;
                // Every face index goes into faceSelection, visible or not, and showFaces records
                // whether at least one was hidden. With 10 faces of which face 4 is hidden, all 10
                // indices are passed to ShowFaces.
                for (int i = 0; i < originalMesh.NumberOfFaces; i++)
                {
                    if (!originalMesh.IsFaceVisible(i))
                    {
                        showFaces = true;
                    }
                    faceSelection.Add(i);
                }

                // Faces are shown and graphics invalidated only when something was hidden, so a
                // fully visible mesh skips this step.
                if (showFaces)
                {
                    referenceGeometry.ShowFaces(faceSelection);
                    referenceGeometry.Invalidate(ValidationTypes.MeshGraphics 
                                               | ValidationTypes.NormalsGraphics 
                                               | ValidationTypes.MeshGraphics
                                               | ValidationTypes.MeshGraphics
                                               | ValidationTypes.SilhouetteCurvesGraphics
                                               | ValidationTypes.MeshGraphics);
                }


                // WorkingCommand is replaced before the preview check, so the check reads the new
                // command's ShowPreview.
                WorkingCommand = CreateCommand();
                if (WorkingCommand != null)
                {
                    if (WorkingCommand.ShowPreview)
                    {
                        WorkingCommand.UpdateCommandIfInvalid();
                        return GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.GraphicalChangeOnly;
                    }
                }

                return 0;
            }
            /// <summary>
            /// Re-runs the command in place, and only while preview is on; with preview off or no
            /// command it does nothing.
            /// </summary>
            public override void UpdateCommandIfInvalid()
            {
                if (WorkingCommand != null)
                {
                    if (WorkingCommand.ShowPreview)
                    {
                        // Remove tweaks if using mesh constraint for targeting
                        if (SubDExec.RefMeshConstraintTweaker != null && SubDObject.SubdivisionType != IwSubdivisionSurfaceType.None)
                        {
                            // Tweaks tied to material IDs on the control mesh are dropped before
                            // re-running, but only when a constraint tweaker exists and the
                            // subdivision type is not None.
                            SubDExec.RefMeshConstraintTweaker.RemoveTweaksUsingMaterialID(SubDExec.ControlMesh);
                        }

                        var referenceGeometry = SubDObject.ReferenceGeometry as VPGATopLevelObjects.VPGAMeshObject;
                        var originalMesh = referenceGeometry.Mesh;
                        var faceSelection = new IwTArray<int>();
                        var showFaces = false;
                        // This is the same unhide pass as in SendNewCommand, so each re-run works
                        // against a fully visible reference mesh.
                        for (int i = 0; i < originalMesh.NumberOfFaces; i++)
                        {
                            if (!originalMesh.IsFaceVisible(i))
                            {
                                showFaces = true;
                            }
                            faceSelection.Add(i);
                        }

                        if (showFaces)
                        {
                            referenceGeometry.ShowFaces(faceSelection);
                            referenceGeometry.Invalidate(ValidationTypes.MeshGraphics
                                                       | ValidationTypes.NormalsGraphics
                                                       | ValidationTypes.MeshGraphics
                                                       | ValidationTypes.MeshGraphics
                                                       | ValidationTypes.SilhouetteCurvesGraphics
                                                       | ValidationTypes.MeshGraphics);
                        }

                        // Undoing with Remove and then executing again makes the command start
                        // from the mesh as it was before the command, not from its last result.
                        WorkingCommand.PublicUndoInternal(CommandStack.StackChangeType.Remove);
                        WorkingCommand.PublicExecuteInternal();
                    }
                }
            }

            /// <summary>
            /// Resets every control-mesh face's MaterialID to 0, undoes the command and invalidates
            /// all graphics. insideCancelMode stays true for the whole body and is cleared in
            /// finally, even if a step throws.
            /// </summary>
            public override void CancelMode()
            {
                insideCancelMode = true;
                try
                {

                    var cmd = WorkingCommand;
                    foreach (var f in SubDObject.SubDExec.ControlMesh.GetPolyFaces())
                    {
                        f.MaterialID = 0;
                    }

                    // The undo uses the Remove change type, as UpdateCommandIfInvalid does.
                    cmd.PublicUndoInternal(CommandStack.StackChangeType.Remove);
                    GeomObject.Invalidate(ValidationTypes.NormalsGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics
                                                                            | ValidationTypes.MeshGraphics | ValidationTypes.SilhouetteCurvesGraphics
                                                                            | ValidationTypes.MeshGraphics);
                    GeomObject.Invalidate(ValidationTypes.All);
                }
                finally
                {
                    insideCancelMode = false;
                }
            }

            /// <summary>
            /// Unsubscribes first, so the ShowPreview assignment below never reaches this mode's
            /// OnCommandPropChange. When neither cancelling nor inside CancelMode, it copies
            /// AutoSmooth and NumberLevels to SubDExec as the stored shrink-wrap settings and turns
            /// curvature grouping off.
            /// </summary>
            public override void EndMode(bool cancelCommand = false)
            {
                WorkingCommand.PropertyChanged -= OnCommandPropChange;
                if (!insideCancelMode && !cancelCommand)
                {
                    var cmd = WorkingCommand;
                    SubDObject.SubDExec.ShrinkWrapAutoSmoothing = cmd.AutoSmooth;
                    SubDObject.SubDExec.ShrinkWrapLevels = cmd.NumberLevels;
                    SubDObject.SubDExec.ShrinkWrapCurvatureGrouping = false;
                    // Preview is switched on if it was off; because the handler is already
                    // detached, no subdivision-level or display change follows from this
                    // assignment.
                    if (!cmd.ShowPreview)
                    {
                        cmd.ShowPreview = true;
                    }
                }

                // The intersection cleanup runs whenever cancelCommand is false, including calls
                // made while insideCancelMode is set.
                if (!cancelCommand)
                {
                    // The busy cursor is restored in finally, so an exception during cleanup still
                    // resets it.
                    GlobalCore.UICallback.SetBusyCursor();
                    try
                    {
                        // 2. Check self intersections of resulting mesh and snap tweaks around intersections to target
                        HashSet<IIdentifiable> selfIntersectingFaces = SubDCommandModes.SubDFindSimpleSelfIntersections(SubDObject);

                        // Remove tweaks of detected intersecting points from mesh constraint
                        var intersectingFacesTweakRemoval = new IwTArray<IIdentifiable>(selfIntersectingFaces);
                        // After the tweaks on the intersecting faces are cleared, intersections
                        // are searched again, and only faces that still intersect go on to
                        // smoothing.
                        SubDObject.SubDExec.RefMeshConstraintTweaker?.ClearTweaksOfObjects(intersectingFacesTweakRemoval);
                        selfIntersectingFaces = SubDCommandModes.SubDFindSimpleSelfIntersections(SubDObject);

                        if (selfIntersectingFaces.Count > 0)
                        {
                            // Remove tweaks of resulting detected intersecting points from mesh constraint
                            var finalIntersectingFacesTweakRemoval = new IwTArray<IIdentifiable>(selfIntersectingFaces);
                            // Tweaks of the faces that still intersect are cleared as well before
                            // their vertices are smoothed.
                            SubDObject.SubDExec.RefMeshConstraintTweaker?.ClearTweaksOfObjects(finalIntersectingFacesTweakRemoval);

                            // Gather all points to snap
                            HashSet<IwPolyVertex> intersectingPointsSnap = new HashSet<IwPolyVertex>();
                            // edgesArray is reused as the output buffer for each face's edges and
                            // later for each vertex's starting edges. The HashSet keeps a vertex
                            // once even when several intersecting faces share it.
                            IwTArray<IwPolyEdge> edgesArray = new IwTArray<IwPolyEdge>();
                            foreach (var face in selfIntersectingFaces)
                            {
                                (face as IwPolyFace).GetPolyEdges(edgesArray);
                                foreach (var edge in edgesArray)
                                {
                                    intersectingPointsSnap.Add(edge.StartVertex);
                                }
                            }

                            // Runs four smoothing passes. Each pass computes new positions from
                            // the positions at the start of the pass and writes them back only
                            // afterwards, so the order of vertices does not change the result.
                            for(int i = 0; i < 4; i++)
                            {
                                IwTArray<IwVector3d> newPositionsOfSmoothedVerts = new IwTArray<IwVector3d>();
                                var tmp = new IwTArray<IwPolyVertex>(intersectingPointsSnap);
                                newPositionsOfSmoothedVerts.SetSize(tmp.Size);

                                // Compute averaged position
                                for (int index = 0; index < tmp.Size; index++)
                                {
                                    // Lamina and wire vertices keep their position; any other
                                    // vertex moves halfway toward the average end point of its
                                    // starting edges. For example, a vertex at (0,0,2) whose
                                    // neighbours average (0,0,0) moves to (0,0,1), then to
                                    // (0,0,0.5) on the next pass if the neighbours stay put.
                                    IwPolyVertex vert = tmp[index];
                                    newPositionsOfSmoothedVerts[index] = vert.Point;

                                    // Careful, center cage vertices might give bad results
                                    if (!vert.IsLaminaVertex() && !vert.IsWireVertex())
                                    {
                                        vert.GetStartingPolyEdges(edgesArray);

                                        IwVector3d newPosHere = IwVector3d.Zero;
                                        foreach (var edge in edgesArray)
                                        {
                                            newPosHere += edge.EndPoint;
                                        }

                                        newPosHere = newPosHere / edgesArray.Size;
                                        newPositionsOfSmoothedVerts[index] = (newPosHere + vert.Point) / 2;
                                    }
                                }

                                // Set on mesh
                                for (int index = 0; index < tmp.Size; index++)
                                {
                                    // All new positions are written only after the whole pass has
                                    // been computed.
                                    tmp[index].Point = newPositionsOfSmoothedVerts[index];
                                }
                            }
                        }
                    }
                    finally
                    {
                        GlobalCore.UICallback.SetDefaultCursor();
                    }
                }

                // Graphics are invalidated, base EndMode runs and all views are repainted whether
                // the mode was accepted or cancelled.
                GeomObject.Invalidate(ValidationTypes.NormalsGraphics | ValidationTypes.MeshGraphics | ValidationTypes.MeshGraphics
                                                                        | ValidationTypes.MeshGraphics | ValidationTypes.SilhouetteCurvesGraphics
                                                                        | ValidationTypes.MeshGraphics);
                GeomObject.Invalidate(ValidationTypes.All);

                base.EndMode(cancelCommand);
                Global.RepaintAllViews();
            }
        }
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////
}
