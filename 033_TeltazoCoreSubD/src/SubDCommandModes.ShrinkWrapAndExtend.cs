/*
 * Command modes for interactive subdivision-mesh edits: face bevel and extend gizmo dragging, quad
 * wrap, shrink wrap, edge blend and bridge. Each mode derives from the editable-command base,
 * which holds WorkingCommand. A mode prepares display state or gizmos in BeginMode, pushes edits
 * into the command, re-runs it through Update, and restores or finalizes state in CancelMode or
 * EndMode. The drag callbacks project the gizmo's new origin onto the previous placement's Z axis
 * to get each distance increment, and they raise TurnOffGizmoSnapInPropChange while doing so. Quad
 * wrap keeps a copy of the control mesh so that cancelling can restore it; shrink wrap, on accept,
 * clears constraint tweaks on self-intersecting faces and smooths their vertices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.CommandStack;

namespace Teltazo.CoreSubD
{
    public partial class SubDCommandModes
    {
        public partial class VPGAFaceBevelCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<FaceBevelCmd>
        {
            /// <summary>
            /// Gizmo drag callback for the bevel extrude distance. While MouseButtonHeld is false,
            /// it only records the gizmo placement as the baseline. On later calls it measures how
            /// far the gizmo moved along the baseline Z axis, feeds that into ExtrudeDistance,
            /// re-snaps and re-evaluates. It returns the resulting distance in universal units.
            /// </summary>
            public double UpdateExtrudeGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
            {
                try
                {
                    // Set before the early return so the finally block always clears it, whether
                    // the method returns early, finishes, or throws.
                    TurnOffGizmoSnapInPropChange = true;
                    // With nothing selected, the method returns a very large value and leaves the
                    // command unchanged.
                    if (SubDExec.CurrentSelection == null)
                        return 1.7976931348623158e+307;

                    // The first callback of a drag records the baseline only. No distance change
                    // happens until the gizmo has actually moved from it.
                    if (MouseButtonHeld == false)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        var origin = LastTransform.Origin;
                        var axis = LastTransform.ZAxis;
                        var dragged = gizmo.LocalPlacement.Origin;
                        var param = 0.0;
                        // param is the parameter, along the line through the baseline origin in
                        // the baseline Z direction, of the point closest to the dragged origin.
                        IwGeometryUtilities.LineClosestPoint(origin, axis, dragged, out param);

                        if (WorkingCommand.MagnitudeType == IwMagnitudeType.rmtPercentage)
                        {
                            // Converts the drag from model length to percent of the average
                            // surrounding edge length. For example, an average edge length of 2.0
                            // gives percentUnit 0.02, so a param of 0.1 becomes 5.
                            var percentUnit = m_avgEdgeLength / 100;
                            param = param / percentUnit;
                        }

                        // Moving the baseline forward means the next callback measures only the
                        // new increment, not the whole drag again.
                        LastTransform = gizmo.LocalPlacement;
                        WorkingCommand.ExtrudeDistance = new Distance(WorkingCommand.ExtrudeDistance, param);

                        // Snapping is done here explicitly because the flag set above suppresses
                        // snapping from property-change handling during the drag.
                        SnapGizmoPlacementToSelection();

                        // Both node and exec validity are cleared before Update so that the object
                        // re-evaluates with the new distance.
                        GeomObject.Invalidate(ValidationTypes.NODE_VALID);
                        GeomObject.Invalidate(ValidationTypes.EXEC_VALID);
                        Update();
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
                return WorkingCommand.ExtrudeDistance.InUniversal();
            }
        }

        /// <summary>
        /// Has no members of its own; all edge blend behaviour comes from the editable-command base
        /// mode.
        /// </summary>
        public class VPGAEdgeBlendCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoEdgeBlendCmd>
        {
        }

        /// <summary>
        /// Quad wrap mode. It snapshots the control mesh on entry, restores the snapshot on cancel,
        /// and on a normal end or accept picks the subdivision type from the command's
        /// ConvertTo5Sided option.
        /// </summary>
        public class QuadWrapMeshCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<QuadWrapSubDMeshCmd>
        {
            /// <summary>
            /// Copy of the control mesh taken in BeginMode. It is restored on cancel, disposed on a
            /// normal end, and reset to null once it has been used.
            /// </summary>
            private IwPolyBrep saved;
            public QuadWrapMeshCmdMode()
            {
            }

            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                // The copy is taken before any display or level changes so that it reflects the
                // mesh as it was on entry.
                saved = SubDObject.SubDExec.ControlMesh.CopyWithStream();
                // Caps the subdivision level at 2: a level of 4 becomes 2, while 1 stays 1.
                SubDObject.SubdivisionLevel = Math.Min(2, SubDObject.SubdivisionLevel);
                SubDObject.DisplayMode = DisplayMode.DMWireframeOnly;
                SubDObject.HideVertices = true;
                SubDObject.HideFaces = false;
                SubDObject.HideEdges = false;

                GlobalFramework.UICallback.SetPropertyGridObject(workingCommand);
                base.BeginMode(workingCommand);
            }


            public override void CancelMode()
            {
                // Clearing saved after restoring it makes a later EndMode skip its dispose branch,
                // because that branch requires saved to be non-null.
                SubDObject.SubDExec.ControlMesh = saved;
                saved = null;
                GeomObject.Invalidate(ValidationTypes.NODE_VALID);
                GeomObject.Invalidate(ValidationTypes.EXEC_VALID);
            }

            public override void EndMode(bool cancelCommand = false)
            {
                // A cancelling end puts the snapshot back. A normal end disposes the snapshot,
                // forces the preview on, and sets the subdivision type. The base EndMode is called
                // with false in both cases.
                if (cancelCommand)
                {
                    SubDObject.SubDExec.ControlMesh = saved;
                    saved = null;
                }
                else if (saved != null)
                {
                    saved.Dispose();
                    var cmd = WorkingCommand;
                    if (!cmd.ShowPreview)
                        cmd.ShowPreview = true;
                    // ConvertTo5Sided selects kModStam; otherwise kStam is used.
                    if (cmd.ConvertTo5Sided)
                        SubDObject.SubdivisionType = IwSubdivisionSurfaceType.kModStam;
                    else
                        SubDObject.SubdivisionType = IwSubdivisionSurfaceType.kStam;
                }

                base.EndMode(false);
            }

            public override string ToString()
            {
                return "Quad Wrap";
            }

            public override void Accept()
            {
                // The subdivision type is chosen before base.Accept runs, using the same rule as
                // EndMode.
                if (WorkingCommand.ConvertTo5Sided)
                    SubDObject.SubdivisionType = IwSubdivisionSurfaceType.kModStam;
                else
                    SubDObject.SubdivisionType = IwSubdivisionSurfaceType.kStam;
                base.Accept();
            }
        }

        /// <summary>
        /// Shrink wrap mode. It optionally colours shrink-wrap areas, keeps every reference face
        /// visible while previewing, and on accept saves the command settings back to the exec. It
        /// then repairs self-intersecting faces by clearing their tweaks and smoothing.
        /// </summary>
        public class VPGAAcceptShrinkWrapCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<ShrinkWrapCmd>
        {
            /// <summary>
            /// True only while CancelMode runs. EndMode skips copying command settings back to the
            /// exec while it is set.
            /// </summary>
            private bool insideCancelMode;

            public VPGAAcceptShrinkWrapCmdMode()
            {
            }

            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                // The colour display follows the stored exec setting. The views are invalidated
                // and repainted only when that display is on.
                OglCommon.ShowShrinkWrapAreas = SubDExec.ShrinkWrapShowColors;
                base.BeginMode(workingCommand);
                if (OglCommon.ShowShrinkWrapAreas)
                {
                    SubDObject.Invalidate(ValidationTypes.DISPLAY_VALID);
                    Global.RepaintAllViews();
                }

                // Unique IDs on the control mesh are cleared and regenerated only when the current
                // ones are reported invalid.
                if (!SubDExec.ControlMesh.HasValidUniqueIDS())
                {
                    SubDExec.ControlMesh.IDMappersClear();
                    SubDExec.ControlMesh.IDMappersGenerateUniqueIDs();
                }
            }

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
                if (Global.PlatformSettings.DisplayCommandModeHelp && viewport == Global.ActiveViewport)
                    Viewport.DrawHelpStringsOnScreen(new[] { "Right Click to Accept" }, 5, 30,
                        Global.PlatformSettings.TextColor);
            }

            /// <summary>
            /// Sends a fresh command and then forces its preview on and re-runs it. The result
            /// reported is the one from SendNewCommand, which comes before the preview is forced
            /// on.
            /// </summary>
            public GeomOperationTypes PublicSendCommand()
            {
                var result = SendNewCommand();
                if (WorkingCommand != null)
                {
                    WorkingCommand.ShowPreview = true;
                    Update();
                }
                return result;
            }

            /// <summary>
            /// Makes every reference-mesh face visible, then creates the working command. It
            /// returns All only when the new command exists and already has its preview on;
            /// otherwise it returns None.
            /// </summary>
            protected override GeomOperationTypes SendNewCommand()
            {
                var refObject = SubDObject.ReferenceGeometry as VPGAMeshObject;
                var refMesh = refObject.Mesh;
                var faceIndices = new IwTArray<int>();
                var anyHidden = false;
                // Every face index is collected, and anyHidden records whether at least one face
                // is hidden. ShowFaces and the invalidation run only in that case.
                for (var i = 0; i < refMesh.NumberOfFaces; i++)
                {
                    if (!refMesh.IsFaceVisible(i))
                        anyHidden = true;
                    faceIndices.Add(i);
                }

                if (anyHidden)
                {
                    refObject.ShowFaces(faceIndices);
                    refObject.Invalidate(ValidationTypes.NODE_VALID);
                }

                WorkingCommand = CreateCommand();
                var result = GeomOperationTypes.None;
                if (WorkingCommand != null && WorkingCommand.ShowPreview)
                {
                    WorkingCommand.Update();
                    result = GeomOperationTypes.All;
                }
                return result;
            }

            /// <summary>
            /// Re-runs the preview only when the command exists and ShowPreview is set. When the
            /// subdivision type is not kStam, tweaks tied to material IDs are removed first.
            /// </summary>
            public override void Update()
            {
                if (WorkingCommand != null && WorkingCommand.ShowPreview)
                {
                    if (SubDExec.RefMeshConstraintTweaker != null &&
                        SubDObject.SubdivisionType != IwSubdivisionSurfaceType.kStam)
                        SubDExec.RefMeshConstraintTweaker.RemoveTweaksUsingMaterialID(SubDExec.ControlMesh);

                    var refObject = SubDObject.ReferenceGeometry as VPGAMeshObject;
                    var refMesh = refObject.Mesh;
                    var faceIndices = new IwTArray<int>();
                    var anyHidden = false;
                    for (var i = 0; i < refMesh.NumberOfFaces; i++)
                    {
                        if (!refMesh.IsFaceVisible(i))
                            anyHidden = true;
                        faceIndices.Add(i);
                    }

                    if (anyHidden)
                    {
                        refObject.ShowFaces(faceIndices);
                        refObject.Invalidate(ValidationTypes.NODE_VALID);
                    }

                    // Undo comes before execute so that each preview run starts from the mesh as
                    // it was before the previous run, instead of stacking on it.
                    WorkingCommand.PublicUndoInternal(StackChangeType.None);
                    WorkingCommand.PublicExecuteInternal();
                }
            }

            public override void CancelMode()
            {
                // The flag is cleared in finally so that it cannot stay set if the undo throws.
                insideCancelMode = true;
                try
                {
                    OglCommon.ShowShrinkWrapAreas = false;
                    var cmd = WorkingCommand;
                    // Every control face gets MaterialID 0 before the command is undone.
                    foreach (IwPolyFace face in SubDObject.SubDExec.ControlMesh.GetPolyFaces())
                        face.MaterialID = 0;
                    cmd.PublicUndoInternal(StackChangeType.None);
                    GeomObject.Invalidate(ValidationTypes.NODE_VALID);
                    GeomObject.Invalidate(ValidationTypes.EXEC_VALID);
                }
                finally
                {
                    insideCancelMode = false;
                }
            }

            public override void EndMode(bool cancelCommand = false)
            {
                // On a normal end outside CancelMode, the command's settings and the colour toggle
                // are stored on the exec so the next shrink wrap starts with them.
                if (!insideCancelMode && !cancelCommand)
                {
                    var cmd = WorkingCommand;
                    SubDObject.SubDExec.ShrinkWrapAutoSmoothing = cmd.AutoSmooth;
                    SubDObject.SubDExec.ShrinkWrapLevels = cmd.NumberLevels;
                    SubDObject.SubDExec.ShrinkWrapCurvatureGrouping = cmd.CurvatureGrouping;
                    SubDObject.SubDExec.ShrinkWrapShowColors = OglCommon.ShowShrinkWrapAreas;
                    if (!cmd.ShowPreview)
                        cmd.ShowPreview = true;
                }

                // Unless the end is cancelled, the code finds self-intersecting faces and clears
                // their tweaks, then searches again. Only faces still intersecting after that are
                // cleared once more and smoothed.
                if (!cancelCommand)
                {
                    GlobalFramework.UICallback.SetBusyCursor();
                    try
                    {
                        var intersecting = SubDFindSimpleSelfIntersections(SubDObject);
                        SubDObject.SubDExec.RefMeshConstraintTweaker.ClearTweaksOfObjects(
                            new IwTArray<IIdentifiable>(intersecting));

                        intersecting = SubDFindSimpleSelfIntersections(SubDObject);
                        if (intersecting.Count > 0)
                        {
                            SubDObject.SubDExec.RefMeshConstraintTweaker.ClearTweaksOfObjects(
                                new IwTArray<IIdentifiable>(intersecting));

                            // Collects the start vertex of every edge of each intersecting face.
                            // The HashSet keeps a vertex shared by several faces only once.
                            var vertices = new HashSet<IwPolyVertex>();
                            var edges = new IwTArray<IwPolyEdge>();
                            foreach (var item in intersecting)
                            {
                                (item as IwPolyFace).GetPolyEdges(edges);
                                foreach (IwPolyEdge edge in edges)
                                    vertices.Add(edge.StartVertex);
                            }

                            // Four smoothing passes. Each vertex that is neither lamina nor wire
                            // moves halfway toward the average of its neighbours. For example, at
                            // the origin with neighbours (2,0,0), (0,2,0) and (0,0,2), the average
                            // is (2/3,2/3,2/3), so the vertex moves to (1/3,1/3,1/3).
                            for (var pass = 0; pass < 4; pass++)
                            {
                                var smoothed = new IwTArray<IwVector3d>();
                                var vertexArray = new IwTArray<IwPolyVertex>(vertices);
                                smoothed.SetSize(vertexArray.Size);
                                for (var i = 0; i < vertexArray.Size; i++)
                                {
                                    var vertex = vertexArray[i];
                                    // Lamina and wire vertices keep this original point unchanged.
                                    smoothed[i] = vertex.Point;
                                    if (!vertex.IsLaminaVertex() && !vertex.IsWireVertex())
                                    {
                                        vertex.GetStartingPolyEdges(edges);
                                        var average = IwVector3d.Zero;
                                        foreach (IwPolyEdge edge in edges)
                                            average += edge.EndPoint;
                                        average /= edges.Size;
                                        smoothed[i] = (average + vertex.Point) / 2.0;
                                    }
                                }

                                // New positions are written only after all of them have been
                                // computed, so within a pass every vertex is averaged from the
                                // same old positions.
                                for (var i = 0; i < vertexArray.Size; i++)
                                    vertexArray[i].Point = smoothed[i];
                            }
                        }
                    }
                    finally
                    {
                        // Restored in finally so the busy cursor never persists if the repair
                        // throws.
                        GlobalFramework.UICallback.SetDefaultCursor();
                    }
                }

                // These steps run on every end, cancelled or not. The base EndMode always receives
                // false.
                OglCommon.ShowShrinkWrapAreas = false;
                GeomObject.Invalidate(ValidationTypes.NODE_VALID);
                GeomObject.Invalidate(ValidationTypes.EXEC_VALID);
                base.EndMode(false);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Extend mode. It places a single extrude gizmo on a boundary edge of the selection, and
        /// dragging that gizmo or editing the property sets ExtensionDistance, which is clamped to
        /// at least 0.000001.
        /// </summary>
        public class VPGAExtendCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoExtendCmd>
        {
            private IwVector2d m_lastMouseMove;
            private double m_lastX;
            /// <summary>
            /// Lamina edge chosen in BeginMode as the one closest to the screen centre.
            /// CreateGizmos creates no gizmo while it is null.
            /// </summary>
            private IwPolyEdge m_gizmoEdge;
            private IwVector3d m_gizmoNormal;
            /// <summary>
            /// Average length of the edges around the selection, used to turn drag lengths into
            /// percentages.
            /// </summary>
            private double m_avgEdgeLength;

            /// <summary>
            /// Set while the handler writes ExtensionDistance itself, so that any property-change
            /// call caused by that write skips the main block.
            /// </summary>
            [NonSerialized] private bool m_suppressPropChange;

            private ExtrudeGizmo ExtendDistanceGizmo { get; set; }
            /// <summary>
            /// Set by the first drag callback and cleared in MouseUp, so every new drag records a
            /// fresh baseline.
            /// </summary>
            public bool MouseButtonHeld { get; set; }
            private IwAxis2Placement LastTransform { get; set; }
            public IwVector2d MouseDownPt { get; private set; }

            public VPGAExtendCmdMode()
            {
            }

            public override string ToString()
            {
                return "Extend";
            }


            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                m_avgEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();

                // A face selection supplies its edges and an edge selection supplies the selected
                // edges. If the selection is neither, the list stays empty.
                var edges = new IwTArray<IwPolyEdge>();
                {
                    var selFaces = SubDExec.CurrentSelection as PolyFaceSelection;
                    if (selFaces != null)
                        edges = selFaces.GetPolyEdges();
                }

                {
                    var selEdges = SubDExec.CurrentSelection as PolyEdgeSelection;
                    if (selEdges != null)
                        edges = selEdges.GetSelectedEdges();
                }

                // Only lamina edges are candidates for the gizmo.
                var laminaEdges = new IwTArray<IwPolyEdge>();
                for (var i = 0; i < edges.Size; i++)
                    if (edges[i].IsLamina())
                        laminaEdges.Add(edges[i]);
                Viewport.FindPolyEdgeClosestToScreenCenter(laminaEdges, out m_gizmoEdge);

                base.BeginMode(workingCommand);
            }

            public override bool IsAnyGizmoSelected()
            {
                if (ExtendDistanceGizmo != null && ExtendDistanceGizmo.zTransformSelected)
                    return true;
                return false;
            }

            /// <summary>
            /// Writes the typed value only when the gizmo's Z transform is selected. It then
            /// re-evaluates and re-snaps whether or not a value was written.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (ExtendDistanceGizmo.zTransformSelected)
                    WorkingCommand.ExtensionDistance = new Distance(val);

                GeomObject.Invalidate(ValidationTypes.NODE_VALID);
                Update();
                SnapGizmoPlacements();
            }


            public override void HideGizmos()
            {
                if (ExtendDistanceGizmo != null)
                    ExtendDistanceGizmo.IsVisible = false;
            }

            public override void ShowGizmos()
            {
                if (ExtendDistanceGizmo != null)
                    if (ExtendDistanceGizmo.IsVisible == false)
                        ExtendDistanceGizmo.IsVisible = true;
            }

            public override void DeleteGizmos()
            {
                if (ExtendDistanceGizmo != null)
                {
                    ExtendDistanceGizmo.Dispose();
                    ExtendDistanceGizmo = null;
                }
            }


            /// <summary>
            /// Returns true even when no gizmo was created.
            /// </summary>
            public override bool HasGizmos()
            {
                return true;
            }

            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null || m_gizmoEdge == null)
                    return;

                // The gizmo's direction is the negated binormal of the chosen edge.
                m_gizmoNormal = -m_gizmoEdge.ComputeBinormal();
                ExtendDistanceGizmo = new ExtrudeGizmo("ExtrudeMove",
                    Global.OpenContext.GizmoObjContainer,
                    GeomObject, UpdateExtrudeGizmo);

                SnapGizmoPlacements();
            }

            public override void SnapGizmoPlacements()
            {
                SnapExtrudeGizmoToSelection();
            }

            public void SnapExtrudeGizmoToSelection()
            {
                // The gizmo is placed at the midpoint of the edge two CCW steps from the chosen
                // edge's radial, so Evaluate(0.5) gives the position. If that edge is a wire edge,
                // the chosen edge is used instead, and nothing moves if that one is wire too.
                if (SubDExec.CurrentSelection != null)
                    if (m_gizmoEdge != null && ExtendDistanceGizmo != null && m_gizmoEdge.Radial != null)
                    {
                        var rightEdge = m_gizmoEdge.Radial.CCWPolyEdge.CCWPolyEdge;
                        if (rightEdge.IsWire())
                            rightEdge = m_gizmoEdge;
                        if (!rightEdge.IsWire())
                        {
                            m_gizmoNormal = -rightEdge.ComputeBinormal();
                            ExtendDistanceGizmo.LocalPlacement =
                                new IwAxis2Placement(rightEdge.Evaluate(0.5), m_gizmoNormal);
                        }
                    }
            }

            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                // The base handler and snapping run only outside a self-triggered change and only
                // when the distance exceeds 0.000001 universal units. Snapping is also skipped
                // during a gizmo drag.
                if (!m_suppressPropChange)
                {
                    if (WorkingCommand.ExtensionDistance.InUniversal() > 0.000001)
                    {
                        base.OnCommandPropChange(sender, propChangeArg);
                        if (WorkingCommand.ExtensionDistance.DistanceInUnits < 0.000001)
                        {
                            m_suppressPropChange = true;
                            WorkingCommand.ExtensionDistance = new Distance(0.000001);
                            m_suppressPropChange = false;
                        }

                        if (TurnOffGizmoSnapInPropChange == false)
                            SnapGizmoPlacements();
                    }
                }

                //Guard against going too low
                if (WorkingCommand.ExtensionDistance.DistanceInUnits < 0.000001)
                {
                    m_suppressPropChange = true;
                    WorkingCommand.ExtensionDistance = new Distance(0.000001);
                    m_suppressPropChange = false;
                }
            }

            public override void MouseMove(object sender, IwMouseData mData)
            {
                var mdx = mData.X;
                var mdy = mData.Y;

                var scale = 1.0;
                scale = 1.0 - IwMath.ComputeBlend(scale, 2, 1.0, 1.0);
                // The pointer position is forwarded to the gizmo container before visibility is
                // decided.
                Global.OpenContext.GizmoObjContainer.OnMove(mdx, mdy, scale);

                m_lastMouseMove.Set(mdx, mdy);
                // When command gizmos are disabled in the platform settings, the gizmo is hidden
                // on every move; otherwise it is shown.
                if (!Global.PlatformSettings.CommandGizmoEnabled)
                {
                    HideGizmos();
                    return;
                }

                ShowGizmos();
            }


            public override void MouseDown(object sender, IwMouseData mData)
            {
                // Starts gizmo interaction at the press point and resets the stored press and
                // last-move positions.
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);

                MouseDownPt = new IwVector2d(mData.X, mData.Y);
                m_lastX = mData.X;
                m_lastMouseMove = new IwVector2d(mData.X, mData.Y);
            }

            public override void MouseUp(object sender, IwMouseData mData)
            {
                // On release the gizmo snaps back to the selection, the interaction ends, and
                // MouseButtonHeld is cleared.
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();

                MouseButtonHeld = false;
            }


            /// <summary>
            /// Follows the same baseline-then-increment drag scheme as the bevel callback, but uses
            /// ExtensionDistance and calls Update only when the new distance exceeds 1e-6 universal
            /// units.
            /// </summary>
            public double UpdateExtrudeGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;
                    if (SubDExec.CurrentSelection == null)
                        return 1.7976931348623158e+307;

                    if (MouseButtonHeld == false)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        var pos0 = LastTransform.Origin;
                        var dir0 = LastTransform.ZAxis;
                        var pos1 = gizmo.LocalPlacement.Origin;
                        var t = 0.0;
                        IwGeometryUtilities.LineClosestPoint(pos0, dir0, pos1, out t);

                        if (WorkingCommand.MagnitudeType == IwMagnitudeType.rmtPercentage)
                        {
                            // The example from the bevel callback applies: an average edge length
                            // of 2.0 gives 0.02 per percent.
                            var barb = m_avgEdgeLength / 100;
                            t = t / barb;
                        }

                        LastTransform = gizmo.LocalPlacement;
                        WorkingCommand.ExtensionDistance = new Distance(WorkingCommand.ExtensionDistance, t);

                        SnapExtrudeGizmoToSelection();

                        GeomObject.Invalidate(ValidationTypes.NODE_VALID);
                        GeomObject.Invalidate(ValidationTypes.EXEC_VALID);
                        // The object is invalidated regardless, but a distance at or below 1e-6 is
                        // not run through Update.
                        if (WorkingCommand.ExtensionDistance.InUniversal() > 1e-6)
                            Update();
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
                return WorkingCommand.ExtensionDistance.InUniversal();
            }
        }

        public partial class VPGABridgeCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoBridgeCmd>
        {
            /// <summary>
            /// Reset to false, together with LinearBridge, in EndMode, so neither carries over into
            /// the next use of the mode.
            /// </summary>
            public bool ExtendedBridgeMode = false;

            public bool LinearBridge = false;
            /// <summary>
            /// Guards IsAnyGizmoSelected: the three gizmos are read only once this is true.
            /// </summary>
            private bool gizmosInit;

            private MouseWheelGizmo NumSegmentsGizmo { get; set; }
            private ExtrudeGizmo StartWeightGizmo { get; set; }
            private ExtrudeGizmo EndWeightGizmo { get; set; }
            public bool MouseButtonHeld { get; set; }
            private IwAxis2Placement LastTransform { get; set; }
            public IwVector2d MouseDownPt { get; private set; }
            private IwVector2d lastMouseMove;
            public double lastLineParam;
            private double lastX;

            public VPGABridgeCmdMode()
            {
            }

            public override bool HasGizmos()
            {
                return true;
            }

            public override string ToString()
            {
                return "Bridge";
            }

            public override void EndMode(bool cancelCommand = false)
            {
                LinearBridge = false;
                ExtendedBridgeMode = false;
                base.EndMode(cancelCommand);
            }

            public override bool IsAnyGizmoSelected()
            {
                if (gizmosInit)
                {
                    if (NumSegmentsGizmo.wheelSelected || StartWeightGizmo.zTransformSelected
                        || EndWeightGizmo.zTransformSelected)
                        return true;
                    return false;
                }
                return false;
            }
        }
    }
}
