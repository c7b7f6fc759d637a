/*
 * Finds self-intersection candidates on a subdivision object and defines the command modes that
 * bind subobject commands to the editor, including a face bevel mode driven by on-screen gizmos.
 * Both finders nudge some control vertices, build a subdivision brep from the nudged cage, put the
 * original points back, and then inspect that brep: one intersects a triangulated copy of it, the
 * other checks angles between edges at cage vertices. In the bevel mode, BeginMode caches an
 * average edge length and CreateGizmos builds three gizmos and snaps them to the selection. Mouse
 * events are forwarded to the shared gizmo container, whose callbacks write into WorkingCommand,
 * invalidate the geometry and call Update. TurnOffGizmoSnapInPropChange and MouseButtonHeld carry
 * state between the callbacks and the property-change handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SkeletonAndSkin.SubDivision;
using Teltazo.SkeletonAndSkin.Curve;
using Teltazo.SkeletonAndSkin.GraphicsRendering;
using System.ComponentModel;
using Teltazo.SkeletonAndSkin;
using Teltazo.SkeletonAndSkin.SurfNurbsCurve;
using Teltazo.SkeletonAndSkin.Topology;

namespace Teltazo.CoreSubD
{
    public partial class SubDCommandModes
    {
        /// <summary>
        /// Returns the control-mesh faces reported by a full self-intersection test of a
        /// triangulated subdivision surface; the HashSet drops any face reported twice.
        /// </summary>
        public static HashSet<IIdentifiable> SubDFindRealSelfIntersections(VPGATopLevelObjects.VPGASubDObject subd)
        {
            var result = new HashSet<IIdentifiable>();

            // The level comes from the constraint tweaker when one exists; a missing tweaker or a
            // level of 0 both fall back to 1, so a tweaker reporting 3 subdivides three times.
            int subdiv = 0;
            if (subd.SubDExec.RefMeshConstraintTweaker != null)
            {
                subdiv = subd.SubDExec.RefMeshConstraintTweaker.GetMaximumSubdivisionLevel();
            }
            if (subdiv == 0)
            {
                subdiv = 1;
            }

            IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();

            // Control vertex positions are saved into conPts, in the same index order as
            // conVertices, so they can be put back after the brep is built.
            IwTArray<IwPolyFace> controlPolyFaces = subd.SubDExec.ControlMesh.GetPolyFaces();

            var conVertices = subd.SubDExec.ControlMesh.GetPolyVertices();

            IwTArray<IwVector3d> conPts = new IwTArray<IwVector3d>();
            foreach (var v in conVertices)
            {
                conPts.Add(v.Point);
            }

            // For each five-sided control face, each edge whose start vertex has valence 3 that
            // has a radial edge moves the start of that radial edge's CCW edge to the point at
            // parameter 0.25 along that CCW edge. The move changes the shared control mesh, so the
            // brep below is built from the nudged cage.
            foreach (var face in controlPolyFaces)
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    face.GetPolyEdges(pes);
                    foreach (var pe in pes)
                    {
                        if (pe.StartVertex.ComputeValence() == 3)
                        {
                            var rad = pe.Radial;
                            if (rad != null)
                            {
                                var ccw = rad.CCWPolyEdge;
                                ccw.StartVertex.Point = ccw.Evaluate(0.25);
                            }
                        }
                    }
                }
            }

            // The brep is built while the nudged positions are in place; the loop right after it
            // writes the saved points back so the control mesh leaves this method unchanged.
            using (IwSSBrep ssb = subd.SubDExec.CreateSubdivisionBrep(subdiv, true, true))
            {
                for (int i = 0; i < conVertices.Size; i++)
                {
                    conVertices[i].Point = conPts[i];
                }
                // The triangulation tolerance scales with the object's size: a bounding box
                // diagonal of 100 gives 1E-10.
                IwPolyBrep pb = IwSSBrep.CreateTriangularPolyBrepFrom(ssb, subd.LocalBoundingBox.DiagonalVector.Length() * 1E-12);

                ssb.Dispose();

                var ctrlSelfIntFaces = new IwTArray<IwPolyFace>();

                // FindSelfIntersection fills ctrlSelfIntFaces with the faces it reports, and each
                // one is added to the result set.
                pb.FindSelfIntersection(ctrlSelfIntFaces);
                foreach (var face in ctrlSelfIntFaces)
                {
                    result.Add(face);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns control faces flagged by a faster angle test on the subdivision cage instead of
        /// a full surface intersection. It uses the same subdivision level fallback and the same
        /// temporary nudging of control vertices as SubDFindRealSelfIntersections.
        /// </summary>
        public static HashSet<IIdentifiable> SubDFindSimpleSelfIntersections(VPGATopLevelObjects.VPGASubDObject subd)
        {
            var result = new HashSet<IIdentifiable>();

            int subdiv = 0;
            if (subd.SubDExec.RefMeshConstraintTweaker != null)
            {
                subdiv = subd.SubDExec.RefMeshConstraintTweaker.GetMaximumSubdivisionLevel();
            }
            if (subdiv == 0)
            {
                subdiv = 1;
            }

            IwTArray<IwPolyEdge> pes = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyFace> controlPolyFaces = subd.SubDExec.ControlMesh.GetPolyFaces();

            var conVertices = subd.SubDExec.ControlMesh.GetPolyVertices();

            IwTArray<IwVector3d> conPts = new IwTArray<IwVector3d>();
            foreach (var v in conVertices)
            {
                conPts.Add(v.Point);
            }

            foreach (var face in controlPolyFaces)
            {
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    face.GetPolyEdges(pes);
                    foreach (var pe in pes)
                    {
                        if (pe.StartVertex.ComputeValence() == 3)
                        {
                            var rad = pe.Radial;
                            if (rad != null)
                            {
                                var ccw = rad.CCWPolyEdge;
                                ccw.StartVertex.Point = ccw.Evaluate(0.25);
                            }
                        }
                    }
                }
            }

            // As in SubDFindRealSelfIntersections, the original control points are written back
            // straight after the brep is built, before any cage vertex is inspected.
            using (IwSSBrep ssb = subd.SubDExec.CreateSubdivisionBrep(subdiv, true, true))
            {
                for (int i = 0; i < conVertices.Size; i++)
                {
                    conVertices[i].Point = conPts[i];
                }
                var ctrlSelfIntFaces = new IwTArray<IwPolyFace>();

                // cs is reused for every cage vertex and filled by GetEdgesStartingHere on each
                // pass.
                var cs = new IwTArray<IwSSEdge>();

                // loop through cages to see two very small edges emanating causing self intersection problems.
                var cages = ssb.GetSSVertexArray();

                // Cage vertices whose ControlMeshParent is a control face and those whose parent
                // is a control vertex get different tests; any other parent is skipped.
                foreach (var cage in cages)
                {
                    var face = (cage.ControlMeshParent as IwPolyFace);
                    if (face != null)
                    {
                        cage.GetEdgesStartingHere(cs);

                        // Only face-parented cage vertices with exactly four outgoing edges are
                        // tested; SetSize(2) keeps the first two, so each pair of opposite
                        // directions is checked once.
                        if (cs.Size == 4)
                        {
                            cs.SetSize(2);
                            foreach (var e in cs)
                            {
                                // Walking mate, then CCWE, then mate again, then CCWE reaches e2.
                                // If e2's direction lies under 90 degrees from e's, the two edges
                                // are counted as folding toward each other and the parent face is
                                // flagged. A missing mate at either step skips that edge.
                                var m = e.Mate;
                                if (m != null)
                                {
                                    var m2 = m.CCWE.Mate;
                                    if (m2 != null)
                                    {

                                        var e2 = m2.CCWE;
                                        if ((e.CCWVector.AngleBetweenInDegrees(e2.CCWVector) < 90))
                                        {
                                            result.Add(face);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var pv = (cage.ControlMeshParent as IwPolyVertex);
                        if (pv != null)
                        {
                            cage.GetEdgesStartingHere(cs);
                            foreach (var e in cs)
                            {
                                // Compares each outgoing edge with its CW neighbour reversed. An
                                // angle under 20 degrees between them marks a near-degenerate
                                // corner, and every control face around pv is flagged.
                                var e2 = e.CWE;
                                var v1 = e.CCWVector;
                                var v2 = -e2.CCWVector;
                                if (v1.AngleBetweenInDegrees(v2) < 20)
                                {
                                    // GetPolyFaces fills ctrlSelfIntFaces with the faces around
                                    // pv, and the loop below adds them all to the result.
                                    pv.GetPolyFaces(ctrlSelfIntFaces);

                                    foreach (var f in ctrlSelfIntFaces)
                                    {
                                        result.Add(f);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }


        /*
         *  Tweak Related
         */
        public class VPGAConstraintOffsetCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<OverrideConstraintCmd>
        {
            /// <summary>
            /// Binds OverrideConstraintCmd to the editable command mode framework; ToString gives
            /// the mode's display name.
            /// </summary>
            public VPGAConstraintOffsetCmdMode() { }

            public override string ToString()
            {
                return "Constraint Offset Command Mode";
            }
        }



        /*
         * Edge Related
         */

        public class VPGASewSelectedCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoSewSelectedCmd>
        {
            /// <summary>
            /// Binds TopoSewSelectedCmd to the editable command mode framework with its display
            /// name.
            /// </summary>
            public VPGASewSelectedCmdMode() { }

            public override string ToString()
            {
                return "Sew Selected Command Mode";
            }
        }

        public class VPGARelaxSelectedCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoRelaxCmd>
        {
            /// <summary>
            /// Binds TopoRelaxCmd to the editable command mode framework with its display name.
            /// </summary>
            public VPGARelaxSelectedCmdMode() { }

            public override string ToString()
            {
                return "Relax Selected Command Mode";
            }
        }

        public class VPGAFaceThickenCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<FaceThickenCmd>
        {
            /// <summary>
            /// Binds FaceThickenCmd; no ToString override is given here.
            /// </summary>
            public VPGAFaceThickenCmdMode() { }
        }

        #region Mesh Edit
        public class VPGANormalPushCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<NormalPushCmd>
        {
            /// <summary>
            /// Binds NormalPushCmd to the editable command mode framework.
            /// </summary>
            public VPGANormalPushCmdMode() { }
        }
        #endregion

        /*
        * Face Related
        */
        public class VPGASetAngleAlignCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoSetAngleAlignCmd>
        {
            /// <summary>
            /// Binds TopoSetAngleAlignCmd to the editable command mode framework.
            /// </summary>
            public VPGASetAngleAlignCmdMode() { }
        }

        public class VPGASetLengthDistCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<TopoSetLengthDistCmd>
        {
            /// <summary>
            /// Binds TopoSetLengthDistCmd to the editable command mode framework.
            /// </summary>
            public VPGASetLengthDistCmdMode() { }
        }

        public partial class VPGAFaceBevelCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<FaceBevelCmd>
        {
            /// <summary>
            /// Last cursor position, set in MouseDown and MouseMove. Render draws its labels 15
            /// pixels to the right of and below this point.
            /// </summary>
            private IwVector2d lastMouseMove;
            private double lastX;

            public VPGAFaceBevelCmdMode() { }

            public override string ToString()
            {
                return "Offset Loop";
            }

            /// <summary>
            /// Three gizmos edit the bevel: the extrude gizmo sets ExtrudeDistance, the scale gizmo
            /// sets BevelDistance and the wheel gizmo sets NumberSections. They exist only while
            /// gizmosInit is true.
            /// </summary>
            private ExtrudeGizmo BevelExtrudeGizmo { get; set; }
            private ScaleGizmo ScaleGizmo { get; set; }
            private MouseWheelGizmo SectionNumberGizmo { get; set; }

            public override bool HasGizmos()
            {
                return true;
            }

            /// <summary>
            /// MouseButtonHeld is set by the first gizmo callback of a drag and cleared in MouseUp.
            /// While it is false, the next callback only records the placement and does not change
            /// the command.
            /// </summary>
            public IwVector2d MouseDownPt { get; private set; }
            private IwAxis2Placement LastTransform { get; set; }
            public bool MouseButtonHeld { get; set; }

            /// <summary>
            /// Reads the selection flags of all three gizmos, so it should only be called after
            /// CreateGizmos.
            /// </summary>
            public override bool IsAnyGizmoSelected()
            {
                if (BevelExtrudeGizmo.zTransformSelected ||
                    ScaleGizmo.zScaleSelected ||
                    SectionNumberGizmo.wheelSelected)
                    return true;

                return false;
            }

            /// <summary>
            /// Applies a typed value to the selected gizmo's parameter. The extrude distance takes
            /// priority over the bevel distance through the else-if, while the section count is
            /// checked separately.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (BevelExtrudeGizmo.zTransformSelected)
                {
                    WorkingCommand.ExtrudeDistance = new Distance(val);
                }
                else if (ScaleGizmo.zScaleSelected)
                {
                    WorkingCommand.BevelDistance = new Distance(val);
                }
                if (SectionNumberGizmo.wheelSelected)
                {
                    // The value is truncated and held at 1 or more, so 3.9 gives 3 sections and
                    // 0.7 gives 1; SetValue then keeps the wheel gizmo showing the stored count.
                    WorkingCommand.NumberSections = Math.Max(1, (int)(val));
                    SectionNumberGizmo.SetValue(WorkingCommand.NumberSections);
                }

                // The mesh, reference mesh, render geometry and face highlight all depend on the
                // command, so they are invalidated before Update rebuilds them.
                GeomObject.Invalidate(ValidationTypes.ObjSubdivisionMesh | ValidationTypes.ObjReferenceMesh |
                                        ValidationTypes.SubDRenderGeometry | ValidationTypes.ObjSubObjFaceHighlightMesh);
                Update();
            }

            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);
                // Keeps the wheel gizmo's value in step with NumberSections after any property
                // change. The gizmos are re-snapped unless a gizmo callback is running, because
                // UpdateBevelGizmo sets TurnOffGizmoSnapInPropChange so the scale gizmo is not
                // moved in the middle of a drag.
                SectionNumberGizmo.EditValue = WorkingCommand.NumberSections;
                if (!TurnOffGizmoSnapInPropChange)
                {
                    SnapGizmoPlacements();
                }
            }


            public override void Render(Viewport viewport)
            {
                base.Render(viewport);
                if (viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
                }

                // val is filled only for the bevel and extrude gizmos. If both are selected, the
                // extrude text replaces the bevel text, and the wheel gizmo shows only the
                // near-cursor display.
                String val = "";
                if (gizmosInit)
                {
                    if (ScaleGizmo.zScaleSelected)
                    {
                        val = "Bevel Distance: " + WorkingCommand.BevelDistance.DistanceInUnits;
                        GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(
                            WorkingCommand.BevelDistance.DistanceInUnits,
                            (int)lastMouseMove.x + 15,
                            (int)lastMouseMove.y + 15
                            , UICallbackClass.UnitType.Any,
                            false);
                    }

                    if (BevelExtrudeGizmo.zTransformSelected)
                    {
                        val = "Distance: " + WorkingCommand.ExtrudeDistance;
                        GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(
                            WorkingCommand.ExtrudeDistance.DistanceInUnits,
                            (int)lastMouseMove.x + 15,
                            (int)lastMouseMove.y + 15,
                            UICallbackClass.UnitType.Distance,
                            false);
                    }
                    if (SectionNumberGizmo.wheelSelected)
                    {
                        GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(
                            (double)WorkingCommand.NumberSections,
                            (int)lastMouseMove.x + 15,
                            (int)lastMouseMove.y + 15,
                            UICallbackClass.UnitType.Integral,
                            false);
                    }
                    // The on-screen label and the typed keyboard string are drawn only when a
                    // distance label was set, stacked 15 and 30 pixels below the cursor.
                    if (val.Length > 0)
                    {
                        Viewport.DrawStringOnScreen(val, (int)lastMouseMove.x + 15, (int)lastMouseMove.y + 15,
                            Global.PlatformSettings.TextColor);

                        Viewport.DrawStringOnScreen("Kbd: " + GetCurrentKeyboardString(), (int)lastMouseMove.x + 15,
                            (int)lastMouseMove.y + 30, Global.PlatformSettings.TextColor);

                    }
                }
            }

            /// <summary>
            /// True from CreateGizmos until DeleteGizmos. HideGizmos, ShowGizmos, DeleteGizmos and
            /// Render do nothing with the gizmos while it is false.
            /// </summary>
            bool gizmosInit = false;
            public override void HideGizmos()
            {
                if (gizmosInit)
                {
                    BevelExtrudeGizmo.IsVisible = false;
                    ScaleGizmo.IsVisible = false;
                    SectionNumberGizmo.IsVisible = false;
                }
            }

            public override void ShowGizmos()
            {
                if (gizmosInit)
                {
                    if (!BevelExtrudeGizmo.IsVisible)
                    {
                        BevelExtrudeGizmo.IsVisible = true;
                    }
                    if (!ScaleGizmo.IsVisible)
                    {
                        ScaleGizmo.IsVisible = true;
                    }
                    if (!SectionNumberGizmo.IsVisible)
                    {
                        SectionNumberGizmo.IsVisible = true;
                    }
                }
            }

            public override void DeleteGizmos()
            {
                if (gizmosInit)
                {
                    // The flag is cleared first; the gizmos are then disposed and nulled, so a
                    // second call does nothing.
                    gizmosInit = false;
                    BevelExtrudeGizmo.Dispose();
                    BevelExtrudeGizmo = null;
                    ScaleGizmo.Dispose();
                    ScaleGizmo = null;
                    SectionNumberGizmo.Dispose();
                    SectionNumberGizmo = null;
                }
            }

            double m_avgEdgeLength;
            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                // do this before extrude faces are written to the faceGroup
                m_avgEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();

                // m_avgEdgeLength sets how fast the scale gizmo changes the bevel distance in
                // UpdateBevelGizmo.
                base.BeginMode(workingCommand);
            }
            public override void CreateGizmos()
            {
                // Both gizmos start with half the selection's bounding box diagonal as their
                // radius. SnapGizmoPlacements then places all three gizmos and gives the scale
                // gizmo its screen-based radius.
                gizmosInit = true;
                var extent = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                double rad = extent.DiagonalVector.Length() / 2.0;
                BevelExtrudeGizmo = new ExtrudeGizmo("BevelXform", Global.OpenContext.GizmoObjContainer, GeomObject,
                    UpdateExtrudeGizmo);
                BevelExtrudeGizmo.Radius = rad;
                ScaleGizmo = new ScaleGizmo("BevelScale", Global.OpenContext.GizmoObjContainer, GeomObject,
                    UpdateBevelGizmo);
                ScaleGizmo.Radius = rad;
                SectionNumberGizmo = new MouseWheelGizmo("ExtrudeSections", Global.OpenContext.GizmoObjContainer,
                    GeomObject, 20, UpdateWheelGizmo);

                SnapGizmoPlacements();           
            }

            public override void MouseDown(object sender, IwMouseData mData)
            {
                // Starts a drag in the shared gizmo container and records the press position,
                // which also becomes the anchor for the labels drawn in Render.
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
                MouseDownPt = new IwVector2d(mData.X, mData.Y);
                lastX = mData.X;
                lastMouseMove = new IwVector2d(mData.X, mData.Y);
            }

            public override void MouseUp(object sender, IwMouseData mData)
            {
                // When command gizmos are enabled, they are re-snapped at the end of a drag so
                // they follow the edited selection.
                if (Global.PlatformSettings.CommandGizmoEnabled)
                {
                    SnapGizmoPlacements();
                }

                Global.OpenContext.GizmoObjContainer.OnEnd();
                // Clearing the flag makes the next gizmo callback start a new drag instead of
                // applying a change.
                MouseButtonHeld = false;
            }

            public override void MouseMove(object sender, IwMouseData mData)
            {
                int mouseX = mData.X;
                int mouseY = mData.Y;

                Double P = 1;
                // The blend result is passed to the gizmo container's move handling together with
                // the cursor position.
                P = 1.0 - IwMath.ComputeBlend(P, 2, 1.0, 1);
                Global.OpenContext.GizmoObjContainer.OnMove(mouseX, mouseY, P);
                lastMouseMove.Set(mouseX, mouseY);
                // Visibility follows the platform setting on every move, so toggling the setting
                // takes effect at the next mouse move.
                if (!Global.PlatformSettings.CommandGizmoEnabled)
                {
                    HideGizmos();
                }
                else
                {
                    ShowGizmos();
                }
            }

            public override void SnapGizmoPlacements()
            {
                // The order matters: SnapSectionNumGizmoToSelection copies the extrude gizmo's
                // placement, so that placement must be updated first.
                SnapGizmoPlacementToSelection();
                SnapScaleGizmoPlacementToSelection();
                SnapSectionNumGizmoToSelection();
            }

            public void SnapGizmoPlacementToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    int gizmoVPCacheindex;
                    IwVector3d normal;
                    // Places the extrude gizmo at the selection transform and sizes it to half the
                    // selection's bounding box diagonal; nothing happens when there is no
                    // selection.
                    IwAxis2Placement localXforms = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out gizmoVPCacheindex, out normal);
                    BevelExtrudeGizmo.LocalPlacement = localXforms;
                    var extent = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                    var rad = extent.DiagonalVector.Length() / 2.0;
                    BevelExtrudeGizmo.Radius = rad;

                }
            }

            public void SnapSectionNumGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    IwAxis2Placement localXforms = BevelExtrudeGizmo.LocalPlacement;
                    SectionNumberGizmo.LocalPlacement = localXforms;

                    // The wheel gizmo shares the extrude gizmo's placement and is offset one gizmo
                    // size along its Z axis so the two do not overlap.
                    SectionNumberGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1.0;
                }
            }

            public void SnapScaleGizmoPlacementToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    int gizmoVPCacheindex;
                    IwVector3d normal;
                    IwAxis2Placement localXform = SubDExec.CurrentSelection.GetSelectionTransform(GeomObject.NodePlacement, out gizmoVPCacheindex, out normal);
                    ScaleGizmo.LocalPlacement = localXform;
                    // The scale gizmo takes the selection transform but a radius based on screen
                    // size, not the selection's extent.
                    var rad = RecomputeGizmoRadius();
                    ScaleGizmo.Radius = rad;
                }
            }

            public double RecomputeGizmoRadius()
            {
                var extent = SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();

                // One pixel's size in world space is measured at the centre of the selection's
                // bounding box, so the gizmo keeps a constant screen size. With GizmoSize 50 and a
                // pixel of 0.01 world units, the radius is 2 × 50 × 0.01 = 1.0.
                double onePixelWorldsize = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(extent.Evaluate(0.5, 0.5, 0.5));

                double rad = 2.0 * Global.PlatformSettings.GizmoSize * onePixelWorldsize;
                return rad;
            }


            /// <summary>
            /// Scale gizmo callback that turns a change in gizmo radius into a bevel distance and
            /// returns the value the gizmo should show.
            /// </summary>
            public double UpdateBevelGizmo(IwObjectInWorld node, ScaleGizmo gizmo)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;
                    if (SubDExec.CurrentSelection == null)
                    {
                        return 0.0;
                    }
                    // The first callback of a drag records the placement, marks the button as held
                    // and returns the gizmo's current value without changing the command.
                    if (!MouseButtonHeld) //start multi-click
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                        return gizmo.EditValue;
                    }
                    double d = gizmo.RadiusDiff;
                    // The radius change is divided by one fiftieth of the average edge length.
                    // With an average edge of 2, scaleFac is 0.04, so a RadiusDiff of 0.1 adds
                    // 2.5, and a distance of 10 becomes 12.5. An average of 0 makes d infinite,
                    // which clamps to a bound, or NaN, which matches no branch and leaves the
                    // distance unchanged.
                    double scaleFac = m_avgEdgeLength / 50.0;
                    d /= scaleFac;

                    double newDist = WorkingCommand.BevelDistance.DistanceInUnits + d;
                    
                    // The new bevel distance is clamped to the range from -1000 to 49.999.
                    if (newDist >= -1000 && newDist <= 49.999)
                    {
                        WorkingCommand.BevelDistance = new Distance(newDist);
                    }
                    else if (newDist < -1000)
                    {
                        WorkingCommand.BevelDistance = new Distance(-1000);
                    }
                    else if (newDist > 49.999)
                    {
                        WorkingCommand.BevelDistance = new Distance(49.999);
                    }
                    GeomObject.Invalidate(ValidationTypes.ObjSubdivisionMesh | ValidationTypes.ObjReferenceMesh |
                                     ValidationTypes.SubDRenderGeometry | ValidationTypes.ObjSubObjFaceHighlightMesh);
                    GeomObject.Invalidate(ValidationTypes.SBNeedsValidation);
                    Update();
                    return WorkingCommand.BevelDistance.DistanceInUnits;
                }
                finally
                {
                    // The finally block clears the flag even on the early returns, so later
                    // property changes snap the gizmos again.
                    TurnOffGizmoSnapInPropChange = false;
                }
            }


            /// <summary>
            /// Wheel gizmo callback: after the first callback of a drag, which only records the
            /// placement, it stores the wheel value as the section count, with at least 1, and
            /// refreshes the geometry.
            /// </summary>
            public void UpdateWheelGizmo(IwObjectInWorld node, MouseWheelGizmo gizmo)
            {
                
                if (SubDExec.CurrentSelection == null)
                {
                    return;
                }
                if (!MouseButtonHeld) //start multi-click
                {
                    LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                    return;
                }
                // Values below 1 are written back to the gizmo, so the wheel itself cannot show
                // fewer than one section.
                if (gizmo.EditValue < 1)
                {
                    gizmo.EditValue = 1;
                }

                int newNumber = Math.Max(1, (int)gizmo.EditValue);
                WorkingCommand.NumberSections = newNumber;
                // This callback does not set TurnOffGizmoSnapInPropChange, so a resulting property
                // change may re-snap the gizmos.
                GeomObject.Invalidate(ValidationTypes.ObjSubdivisionMesh | ValidationTypes.ObjReferenceMesh |
                                      ValidationTypes.SubDRenderGeometry | ValidationTypes.ObjSubObjFaceHighlightMesh);
                GeomObject.Invalidate(ValidationTypes.SBNeedsValidation);
                Update();
            }
        }
    }
}
