/*
 * Implements interactive sub-D command modes for edge extrude, edge chamfer, a quick-connect
 * variant of loop insertion, and curving selected faces. The extrude, chamfer and curve modes
 * build gizmos from the current selection, place them at a stored center, and size the ring gizmos
 * from the viewport's pixel size so they keep a fixed on-screen size. Drag callbacks follow one
 * pattern: the first call after a grab records the gizmo placement and sets MouseButtonHeld, and
 * later calls turn gizmo motion into a command parameter, invalidate the geometry object and call
 * Update. In the chamfer and curve modes, mouse events go to the shared gizmo container (OnBegin,
 * OnMove, OnEnd), and mouse-up resnaps gizmos and clears MouseButtonHeld. While a width drag runs,
 * TurnOffGizmoSnapInPropChange is set so property-change handling that checks it does not pull the
 * ring back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using System.Drawing.Drawing2D;
using System.Windows.Threading;
using Microsoft.Win32;
using Teltazo.SkeletonAndSkin;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.DAG;
using Teltazo.VPGAGraphManager.ModelTree;
using Teltazo.VPGAGraphManager.FileIO;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.FileObjects;
using Teltazo.VPGATopLevelObjects.Commands;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGATopLevelObjects.VPGAEventManagement;
using Teltazo.VPGATopLevelObjects.VPGAMessaging;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Serialization;
using Teltazo.SolidsSharp.FaceModeling;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Polyline;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.SubDSurface;
using Teltazo.VPGASubObjectCommands;
using VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
    /// <summary>
    /// SubDCommandModes
    /// </summary>
    public partial class SubDCommandModes
    {
        public partial class VPGAEdgeExtrudeCmdMode : VPGAEditableCommandCmdMode<EdgeExtrudeCmd>
        {
            /// <summary>
            /// With no selection it returns without creating anything, so both gizmo properties
            /// keep their previous values. Otherwise it creates a distance gizmo wired to
            /// UpdateExtrudeGizmo and a width ring wired to UpdateExtrudeWidthGizmo, sizes the
            /// ring, and snaps both onto the stored center and normal.
            /// </summary>
            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null)
                    return;

                double radius = RecomputeGizmoRadius();

                this.ExtrudeDistanceGizmo =
                    new ExtrudeGizmo("ExtrudeMove", Global.OpenContext.GizmoObjContainer, GeomObject,
                        new ExtrudeGizmo.UpdateExtrudeGizmoCallback(this.UpdateExtrudeGizmo));
                this.ExtrudeWidthGizmo =
                    new ScaleGizmo("ExtrudeWidth", Global.OpenContext.GizmoObjContainer, GeomObject,
                        new ScaleGizmo.UpdateScaleGizmoCallback(this.UpdateExtrudeWidthGizmo));
                // The ring radius is also recomputed on every snap, so it follows the current view
                // rather than keeping this first value.
                this.ExtrudeWidthGizmo.Radius = radius;

                //Snaps gizmo back to selection
                SnapGizmoPlacements();
            }

            /// <summary>
            /// Converts the configured gizmo size from pixels into world units and doubles it; for
            /// example, GizmoSize 40 with a pixel size of 0.005 gives 2 * 40 * 0.005 = 0.4. It
            /// reads CurrentSelection without a null check, so the callers here test the selection
            /// first.
            /// </summary>
            public double RecomputeGizmoRadius()
            {
                IwExtent3d box = this.SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                // Evaluate(.5,.5,.5) takes the box midpoint, and the world size of one screen
                // pixel is measured there.
                double pixel_size = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Evaluate(.5,.5,.5));
                return 2 * Global.PlatformSettings.GizmoSize * pixel_size;
            }

            /// <summary>
            /// Places the distance gizmo with origin m_gizmoCenter, oriented by m_gizmoNormal.
            /// Nothing happens when there is no selection.
            /// </summary>
            public void SnapExtrudeGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                    this.ExtrudeDistanceGizmo.LocalPlacement = new IwAxis2Placement(this.m_gizmoCenter, this.m_gizmoNormal);
            }

            /// <summary>
            /// Uses the same placement as the distance gizmo, plus a radius refresh so the ring
            /// keeps its on-screen size after the view changes.
            /// </summary>
            public void SnapExtrudeWidthGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    this.ExtrudeWidthGizmo.LocalPlacement = new IwAxis2Placement(this.m_gizmoCenter, this.m_gizmoNormal);

                    double radius = RecomputeGizmoRadius();

                    ExtrudeWidthGizmo.Radius = radius;
                }
            }

            /// <summary>
            /// Snaps gizmo placements to the selected items
            /// </summary>
            public override void SnapGizmoPlacements()
            {
                // Both gizmos take the same center and normal, so the order of these two calls
                // does not change the result.
                SnapExtrudeGizmoToSelection();
                SnapExtrudeWidthGizmoToSelection();
            }

            /// <summary>
            /// Drag callback for the distance gizmo. The first call after a grab only records the
            /// placement and sets MouseButtonHeld. Later calls measure how far the gizmo origin
            /// moved along the Z axis of the previous placement and feed that into
            /// ExtrudeHeightDistance. It returns the height in universal units, or a large constant
            /// when there is no selection.
            /// </summary>
            public double UpdateExtrudeGizmo(IwObjectInWorld node, ExtrudeGizmo gizmo)
            {
                //if no gizmos exist
                if (SubDExec.CurrentSelection == null)
                    return 1.7976931348623158e+307;

                if (this.MouseButtonHeld == false)
                {
                    this.LastTransform = gizmo.LocalPlacement;
                    MouseButtonHeld = true;
                }
                else
                {
                    // Using a line starting at origin and going along the normal vector
                    //Get the movement along the xyz and turn it into a normal vector
                    IwVector3d m_pt = this.LastTransform.Origin;
                    IwVector3d m_vt = this.LastTransform.ZAxis;
                    IwVector3d m_testPoint = gizmo.LocalPlacement.Origin;
                    // LineClosestPoint projects the new origin onto the line through the previous
                    // origin along its Z axis. m_lineParam is the parameter of that foot point, so
                    // motion sideways to the axis adds nothing.
                    double m_lineParam = 0;

                    //Gets the point on the normal closest to the gizmo's new position
                    IwGeometryUtilities.LineClosestPoint(m_pt, m_vt, m_testPoint, out m_lineParam);

                    //Update parameters
                    this.LastTransform = gizmo.LocalPlacement;
                    // LastTransform was just moved to the current placement, so each call
                    // contributes only the movement since the previous call. The new height is
                    // built from the current one and that increment.
                    this.WorkingCommand.ExtrudeHeightDistance = new Distance(this.WorkingCommand.ExtrudeHeightDistance, m_lineParam);

                    // The geometry and its render buffer are both invalidated before Update
                    // recomputes the command result.
                    GeomObject.Invalidate(ValidationTypes.VALID_ALL_EXCEPT_FILTERS);
                    GeomObject.Invalidate(ValidationTypes.VALIDATE_RENDER_BUFFER);

                    this.Update();
                }

                return (double)this.WorkingCommand.ExtrudeHeightDistance.InUniversal();
            }

            /// <summary>
            /// Drag callback for the width ring. TurnOffGizmoSnapInPropChange is set for its whole
            /// run, and the finally block clears it on every exit, including the early return for
            /// no selection. As with the distance callback, the first call only grabs the gizmo.
            /// </summary>
            public double UpdateExtrudeWidthGizmo(IwObjectInWorld node, ScaleGizmo gizmo)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;

                    //if no gizmos exist
                    if (SubDExec.CurrentSelection == null)
                        return 0.0;

                    if (this.MouseButtonHeld == false)
                    {
                        // Grab a hold of gizmo
                        this.LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        //Compute delta and calc unit length of edge
                        double m_length = -gizmo.RadiusDiff;
                        // The ring's radius change becomes percentage points: -RadiusDiff divided
                        // by (m_avgEdgeLength / ExtrudeWidthParameter). For example, average edge
                        // length 2.0, width 50 and RadiusDiff -0.1 give 0.1 / 0.04 = 2.5, so the
                        // width goes from 50 to 52.5.
                        double avg_edge_length = this.m_avgEdgeLength / 1.0;
                        avg_edge_length /= this.WorkingCommand.ExtrudeWidthParameter;
                        m_length /= avg_edge_length;

                        double newWidthParam = this.WorkingCommand.ExtrudeWidthParameter + m_length;
                        // Clamps the result to the range 5 to 95, so 3.0 becomes 5.0 and 97.0
                        // becomes 95.0. A sum of exactly 95.0 matches none of the branches and
                        // leaves the parameter unchanged.
                        if (newWidthParam < 95.0 && newWidthParam >= 5.0)
                            this.WorkingCommand.ExtrudeWidthParameter = this.WorkingCommand.ExtrudeWidthParameter + m_length;
                        else if (newWidthParam < 5.0)
                            this.WorkingCommand.ExtrudeWidthParameter = 5.0;
                        else if (newWidthParam > 95.0)
                            this.WorkingCommand.ExtrudeWidthParameter = 95.0;

                        this.GeomObject.Invalidate(ValidationTypes.VALID_ALL_EXCEPT_FILTERS);
                        this.GeomObject.Invalidate(ValidationTypes.VALIDATE_RENDER_BUFFER);

                        this.Update();
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }

                return this.WorkingCommand.ExtrudeWidthParameter;
            }

            /// <summary>
            /// Finds the direction in which the edge's two end vertices move when the faces beside
            /// the edge are pushed along vertex normals. It groups the edge's face and any radial
            /// neighbour's face, asks ComputeFaceGroupsVertexMoves for per-edge move vectors at
            /// unit distance using the command's normal and magnitude settings, then sums one
            /// vector per end vertex and returns the unit result.
            /// </summary>
            public IwVector3d ComputeAvgMovementNormalOfEdgeVerts(IwPolyEdge edge)
            {
                IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();
                faceGroups.NewGroup();
                faceGroups.AddObjectToCurrentGroup(edge.PolyFace);

                // A boundary edge has no Radial, so only its own face is grouped.
                if (edge.Radial != null)
                    faceGroups.AddObjectToCurrentGroup(edge.Radial.PolyFace);

                IwVertexMovementDescription desc = new IwVertexMovementDescription(IwMovementType.eAlongVertexNormal);
                desc.NormalType = this.WorkingCommand.NormalComputationType;
                desc.FirstMovementDistance = 1;
                desc.MagnitudeType = this.WorkingCommand.ExtrudeEdgeType;

                // The modeler fills edgeMoves with move vectors keyed by edge.
                Dictionary<IwPolyEdge, IwVector3d> edgeMoves = new Dictionary<IwPolyEdge,IwVector3d>();
                IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(faceGroups, desc, edgeMoves, null);

                //Look at the starting and ending vertex
                IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                verts.Add(edge.StartVertex);
                verts.Add(edge.EndVertex);

                //Move vectors
                IwVector3d  m_avgEdgeNormalDirection = new IwVector3d();
                Dictionary<IwPolyEdge, IwVector3d> vert_moves = new Dictionary<IwPolyEdge, IwVector3d>();

                for (int i = 0; i < verts.Size; i++)
                {
                    IwPolyVertex currVert = verts[i];

                    // Only the first edge found whose start vertex is the current vertex is used,
                    // so each end vertex adds at most one vector. A vertex with no such edge adds
                    // nothing.
                    foreach (IwPolyEdge vert_edge in edgeMoves.Keys)
                    {
                        if (vert_edge.StartVertex == currVert)
                        {
                            vert_moves.Add(vert_edge, edgeMoves[vert_edge]);
                            m_avgEdgeNormalDirection += vert_moves[vert_edge];
                            break;
                        }
                    }
                }

                //Avg the moving points
                if (m_avgEdgeNormalDirection.LengthSquared() < 1.0e-24) // near zero
                {
                    // If the vectors cancel or none were found, the sum is near zero and this
                    // assertion is triggered before Unitize runs.
                    IwAssert.Fails();
                }

                m_avgEdgeNormalDirection.Unitize();
                return m_avgEdgeNormalDirection;
            }
        }


        public class VPGAEdgeChamferCmdMode : VPGAEditableCommandCmdMode<EdgeChamferCmd>
        {
            private IwVector2d m_lastMouseMove;
            /// <summary>
            /// m_normal is never reassigned in this class, so the ring always uses the +Z
            /// direction.
            /// </summary>
            private IwVector3d m_normal = new IwVector3d(0.0, 0.0, 1.0);
            private double m_lastX;
            private IwVector3d m_center;
            /// <summary>
            /// Set once in BeginMode. It scales ring drags into width percentage.
            /// </summary>
            private double m_avgEdgeLength;

            private ScaleGizmo ExtrudeWidthGizmo { get; set; }

            /// <summary>
            /// Set by the first drag callback after a grab and cleared in MouseUp, so the next drag
            /// starts by recording a fresh placement.
            /// </summary>
            public bool MouseButtonHeld { get; set; }
            private IwAxis2Placement LastTransform { get; set; }
            public IwVector2d MouseDownPt { get; private set; }


            public VPGAEdgeChamferCmdMode()
            {
            }

            public override string ToString()
            {
                return "Edge Chamfer";
            }

            /// <summary>
            /// When the command mode object recieves a property change event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="propChangeArg"></param>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                // The base handler runs first. The resnap after it is skipped while
                // UpdateExtrudeWidthGizmo has TurnOffGizmoSnapInPropChange set, so a drag is not
                // pulled back to m_center mid-stroke.
                base.OnCommandPropChange(sender, propChangeArg);

                //Set the gizmos back to the object
                if (TurnOffGizmoSnapInPropChange == false)
                    this.SnapGizmoPlacements();
            }

            /// <summary>
            /// When the command mode object recieves a mouse move event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="mData"></param>
            public override void MouseMove(object sender, IwMouseData mData)
            {
                // Forwards the position to the gizmo container, records it for the cursor readout
                // in Render, and on every move shows or hides the ring to match the
                // CommandGizmoEnabled setting.
                int iX = mData.X;
                int iY = mData.Y;

                double blendValue = 1.0;
                // The blend is computed from fixed inputs, so OnMove receives the same value on
                // every call.
                blendValue = 1.0 - IwMath.ComputeBlend(blendValue, 2, 1.0, 1.0);
                Global.OpenContext.GizmoObjContainer.OnMove(iX, iY, blendValue);

                m_lastMouseMove.Set(iX, iY);

                if (!Global.PlatformSettings.CommandGizmoEnabled)
                {
                    this.HideGizmos();
                }
                else
                {
                    this.ShowGizmos();
                }
            }

            /// <summary>
            /// When the command mode object recieves a mouse down event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="mData"></param>
            public override void MouseDown(object sender, IwMouseData mData)
            {
                // Starts gizmo interaction at the press point and resets the stored positions.
                // MouseButtonHeld is not touched here; the drag callback sets it.
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
                this.MouseDownPt = new IwVector2d(mData.X, mData.Y);
                this.m_lastX = mData.X;
                m_lastMouseMove = new IwVector2d(mData.X, mData.Y);
            }

            /// <summary>
            /// When the command mode object recieves a mouse up event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="mData"></param>
            public override void MouseUp(object sender, IwMouseData mData)
            {
                // Resnaps the ring only when gizmos are enabled, then ends the container
                // interaction and clears MouseButtonHeld so the next drag re-grabs.
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();
                this.MouseButtonHeld = false;
            }

            public override void BeginMode(Teltazo.VPGASubObjectCommands.AbstractSubObjectCommand workingCommand)
            {
                // The average edge length is stored first, because the width drag divides by it.
                this.m_avgEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();

                 IwTArray<IwPolyEdge> m_aEdges = new IwTArray<IwPolyEdge>();
                // If the selection is not a PolyEdgeSelection, the edge array stays empty.
                PolyEdgeSelection edgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (edgeSelection != null)
                    m_aEdges = edgeSelection.GetSelectedEdges(false);

                IwPolyEdge inCenter;
                // Of the selected edges, the one nearest the screen center is the anchor. Its
                // point at parameter 0.5 becomes m_center, the ring's origin, and it is assigned
                // before base.BeginMode runs.
                Viewport.FindPolyEdgeClosestToScreenCenter(m_aEdges, out inCenter);

                //Setup structs
                m_center = inCenter.Evaluate(.5);

                //Calls base
                base.BeginMode(workingCommand);
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);

                // Shows the width as a percentage, 15 pixels right of and below the last mouse
                // position, only while the ring's scale handle is selected.
                if (ExtrudeWidthGizmo != null && ExtrudeWidthGizmo.zScaleSelected == true)
                    GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(
                        this.WorkingCommand.ExtrudeWidthParameter, (int)this.m_lastMouseMove.x + 15,
                        (int)this.m_lastMouseMove.y + 15, UICallbackClass.UnitType.PERCENTAGE, false);

                // The accept hint is drawn only in the active viewport.
                if (viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[]{"Right Click to Accept"}, 5, 30,
                        Global.PlatformSettings.TextColor);
                }
            }

            public override bool IsAnyGizmoSelected()
            {
                // Reads ExtrudeWidthGizmo directly, so it expects CreateGizmos to have created the
                // ring.
                if ((ExtrudeWidthGizmo.AnythingSelected()))
                    return true;

                return false;
            }

            public override void SetSelectedGizmoValue(double val)
            {
                // A typed value reaches ExtrudeWidthParameter only when the ring is selected, and
                // it is applied as given without the 5 to 95 clamp used while dragging. The
                // invalidate, update and resnap run in either case.
                if (this.ExtrudeWidthGizmo.AnythingSelected() == true)
                    WorkingCommand.ExtrudeWidthParameter = val;

                GeomObject.Invalidate(ValidationTypes.VALID_ALL_EXCEPT_FILTERS);
                this.Update();
                SnapGizmoPlacements();
            }
            
            public override void HideGizmos()
            {
                if (ExtrudeWidthGizmo != null)
                {
                    ExtrudeWidthGizmo.IsVisible = false;
                }
            }

            public override void ShowGizmos()
            {
                // IsVisible is written only when it changes, so the repeated calls from MouseMove
                // do nothing once the ring is shown.
                if (ExtrudeWidthGizmo != null && ExtrudeWidthGizmo.IsVisible == false)
                {
                    ExtrudeWidthGizmo.IsVisible = true;
                }
            }

            public override void DeleteGizmos()
            {
                // Disposes the ring and nulls it, so HideGizmos, ShowGizmos and Render skip it
                // afterwards.
                if (ExtrudeWidthGizmo != null)
                {
                    ExtrudeWidthGizmo.Dispose();
                    ExtrudeWidthGizmo = null;
                }
            }

            public override bool HasGizmos()
            {
                // Reports gizmos unconditionally, even when CreateGizmos returned early for lack
                // of a selection.
                return true;
            }


            /// <summary>
            /// Creates all the gizmos for the mode
            /// </summary>
            public override void CreateGizmos()
            {
                // With no selection no ring is created, and ExtrudeWidthGizmo keeps its previous
                // value.
                if (SubDExec.CurrentSelection == null)
                    return;

                double radius = RecomputeGizmoRadius();

                this.ExtrudeWidthGizmo =
                    new ScaleGizmo("ExtrudeWidth", Global.OpenContext.GizmoObjContainer, GeomObject,
                        new ScaleGizmo.UpdateScaleGizmoCallback(this.UpdateExtrudeWidthGizmo));
                this.ExtrudeWidthGizmo.Radius = radius;

                //Snaps gizmo back to selection
                SnapGizmoPlacements();
            }

            /// <summary>
            /// Uses the same sizing rule as the extrude mode: twice GizmoSize pixels in world
            /// units, measured at the center of the selection box.
            /// </summary>
            public double RecomputeGizmoRadius()
            {
                IwExtent3d box = this.SubDExec.CurrentSelection.GetSelectionLocalBoundingBox();
                double pixel_size = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(box.Evaluate(.5, .5, .5));
                return 2 * Global.PlatformSettings.GizmoSize * pixel_size;
            }

            public void SnapExtrudeWidthGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    // The placement at m_center and the radius are reapplied on every snap, so the
                    // ring follows view changes after mouse-up or a property change.
                    this.ExtrudeWidthGizmo.LocalPlacement = new IwAxis2Placement(this.m_center, this.m_normal);

                    double radius = RecomputeGizmoRadius();

                    ExtrudeWidthGizmo.Radius = radius;
                }
            }

            /// <summary>
            /// Snaps gizmo placements to the selected items
            /// </summary>
            public override void SnapGizmoPlacements()
            {
                SnapExtrudeWidthGizmoToSelection();
            }

            /// <summary>
            /// Uses the same drag-to-percentage conversion as the extrude width callback.
            /// TurnOffGizmoSnapInPropChange is set for the duration so OnCommandPropChange does not
            /// resnap mid-drag, and the finally block clears it on every exit.
            /// </summary>
            public double UpdateExtrudeWidthGizmo(IwObjectInWorld node, ScaleGizmo gizmo)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;

                    //if no gizmos exist
                    if (SubDExec.CurrentSelection == null)
                        return 0.0;

                    if (this.MouseButtonHeld == false)
                    {
                        // Grab a hold of gizmo
                        this.LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        //Compute delta and calc unit length of edge
                        double m_length = -gizmo.RadiusDiff;
                        // The percentage delta equals -RadiusDiff * ExtrudeWidthParameter /
                        // m_avgEdgeLength. For example, length 1.0, width 20 and RadiusDiff 0.05
                        // give -0.05 * 20 = -1.0, so the width drops to 19.
                        double avg_edge_length = this.m_avgEdgeLength / 1.0;
                        avg_edge_length /= this.WorkingCommand.ExtrudeWidthParameter;
                        m_length /= avg_edge_length;

                        double newWidthParam = this.WorkingCommand.ExtrudeWidthParameter + m_length;
                        // Results below 5 clamp to 5 and results above 95 clamp to 95. A result of
                        // exactly 95 leaves the parameter as it was.
                        if (newWidthParam < 95.0 && newWidthParam >= 5.0)
                            this.WorkingCommand.ExtrudeWidthParameter = this.WorkingCommand.ExtrudeWidthParameter + m_length;
                        else if (newWidthParam < 5.0)
                            this.WorkingCommand.ExtrudeWidthParameter = 5.0;
                        else if (newWidthParam > 95.0)
                            this.WorkingCommand.ExtrudeWidthParameter = 95.0;

                        this.GeomObject.Invalidate(ValidationTypes.VALID_ALL_EXCEPT_FILTERS);
                        this.GeomObject.Invalidate(ValidationTypes.VALIDATE_RENDER_BUFFER);

                        this.Update();
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }

                return this.WorkingCommand.ExtrudeWidthParameter;
            }
        }


        /// <summary>
        /// Reuses the loop-insertion mode as is and only reports true from IsOneAndDoneCommand.
        /// </summary>
        public class VPGAEdgeQuickConnectCmdMode : VPGAInsertLoopsCmdMode
        {
            public VPGAEdgeQuickConnectCmdMode()
                : base()
            {
            }

            public override bool IsOneAndDoneCommand()
            {
                return true;
            }
        }


        public partial class VPGCurveSelectedCmdMode : VPGAEditableCommandCmdMode<CurveFacesCmd>
        {
            /// <summary>
            /// gizmosInit guards the reads of NumSegmentsGizmo in IsAnyGizmoSelected and Render. It
            /// is set at the end of CreateGizmos and cleared first in DeleteGizmos.
            /// </summary>
            private bool gizmosInit = false;

            private MouseWheelGizmo NumSegmentsGizmo { get; set; }

            public bool MouseButtonHeld { get; set; }
            public IwVector2d MouseDownPt { get; private set; }

            IwVector2d lastMouseMove = new IwVector2d();
            public double lastLineParam = 0;
            private double lastX;

            /// <summary>
            /// Selection-local placement of the wheel, rebuilt on each snap.
            /// </summary>
            private IwAxis2Placement Place;

            public VPGCurveSelectedCmdMode()
            {
            }

            public override string ToString()
            {
                return "Curve Selected";
            }

            public override bool HasGizmos()
            {
                return true;
            }

            public override bool IsAnyGizmoSelected()
            {
                if (this.gizmosInit == true)
                {
                    if (this.NumSegmentsGizmo.wheelSelected == true)
                        return true;

                    return false;
                }

                return false;
            }

            /// <summary>
            /// Create the gizmos
            /// </summary>
            public override void CreateGizmos()
            {
                // The mode needs at least two selected items. With fewer, or none, it flags
                // ErrorStartingMode, creates no wheel and leaves gizmosInit false.
                if (SubDExec.CurrentSelection == null || SubDExec.CurrentSelection.GetSelectionCount() < 2)
                {
                    this.ErrorStartingMode = true;
                    return;
                }

                // The wheel is bound to UpdateWheelGizmo and snapped before gizmosInit is set, so
                // Render and IsAnyGizmoSelected only see a placed gizmo.
                this.NumSegmentsGizmo =
                    new MouseWheelGizmo("NumberFaceRings", Global.OpenContext.GizmoObjContainer, GeomObject, 40,
                        new MouseWheelGizmo.UpdatedCallback(this.UpdateWheelGizmo), false);

                this.SnapGizmoPlacements();
                this.gizmosInit = true;
            }

            public override void SetSelectedGizmoValue(double val)
            {
                // Typed values are truncated and held at 1 or more: 3.7 gives 3, while 0.5 or -2
                // give 1. The stored count is then pushed back into the wheel so its display
                // matches.
                if (this.NumSegmentsGizmo.wheelSelected == true)
                {
                    this.WorkingCommand.NumberOfRings = Math.Max(1, (int)val);
                    NumSegmentsGizmo.SetValue(WorkingCommand.NumberOfRings);
                }

                GeomObject.Invalidate(ValidationTypes.VALID_ALL_EXCEPT_FILTERS);
                this.Update();
                SnapGizmoPlacements();
            }

            public override void MouseDown(object sender, IwMouseData mData)
            {
                // Begins container interaction at the press point and resets the stored press and
                // move positions.
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
                this.MouseDownPt = new IwVector2d(mData.X, mData.Y);
                this.lastX = mData.X;
                lastMouseMove = new IwVector2d(mData.X, mData.Y);
            }

            public override void MouseUp(object sender, IwMouseData mData)
            {
                // Besides ending the interaction and clearing MouseButtonHeld, it zeroes
                // lastLineParam.
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();
                this.MouseButtonHeld = false;
                lastLineParam = 0;
            }

            /// <summary>
            /// When the command mode object recieves a property change event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="propChangeArg"></param>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);

                // need this because if the user undos a command we need to update the gizmo
                NumSegmentsGizmo.EditValue = WorkingCommand.NumberOfRings;
            }

            /// <summary>
            /// When the command mode object recieves a mouse move event
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="mData"></param>
            public override void MouseMove(object sender, IwMouseData mData)
            {
                // Handled the same way as in the chamfer mode: it forwards the position to the
                // gizmo container, stores it for the text drawn in Render, and follows the
                // CommandGizmoEnabled setting.
                int iX = mData.X;
                int iY = mData.Y;

                double blendValue = 1.0;
                blendValue = 1.0 - IwMath.ComputeBlend(blendValue, 2, 1.0, 1.0);
                Global.OpenContext.GizmoObjContainer.OnMove(iX, iY, blendValue);

                lastMouseMove.Set(iX, iY);

                if (!Global.PlatformSettings.CommandGizmoEnabled)
                {
                    this.HideGizmos();
                }
                else
                {
                    this.ShowGizmos();
                }
            }


            /// <summary>
            /// Draws, in order, the help hint, the ring-count readout when the wheel is selected,
            /// the command's ring points and the preview surface. The points and surface are taken
            /// from CurrentCommand cast to CurveFacesCmd.
            /// </summary>
            public override void Render(Viewport viewport)
            {
                base.Render(viewport);

                Viewport vp = viewport;
                // The hint needs both DisplayCommandModeHelp and the active viewport.
                if (Global.PlatformSettings.DisplayCommandModeHelp && vp == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30,
                        Global.PlatformSettings.TextColor);
                }

                string str = "";

                if (gizmosInit == true)
                {
                    //If in num segments gizmo, show text
                    if (this.NumSegmentsGizmo.wheelSelected == true)
                    {
                        // str is non-empty only when the wheel is selected, and that is what lets
                        // the drawing below run. The count and keyboard string are placed 15
                        // pixels right of the cursor, at 15 and 30 pixels below it.
                        str = "Face Rings: " + WorkingCommand.NumberOfRings;
                        GlobalFramework.UICallback.ShowInInfoDisplayNearCursor(WorkingCommand.NumberOfRings,
                            (int)this.lastMouseMove.x + 15, (int)this.lastMouseMove.y + 15,
                            UICallbackClass.UnitType.INTEGER, false);
                    }

                    if (str.Length > 0)
                    {
                        Viewport.DrawStringOnScreen(str, (int)this.lastMouseMove.x + 15, (int)this.lastMouseMove.y + 15,
                            Global.PlatformSettings.TextColor);
                        Viewport.DrawStringOnScreen("Kbd: " + GetCurrentKeyboardString(),
                            (int)this.lastMouseMove.x + 15, (int)this.lastMouseMove.y + 30, Global.PlatformSettings.TextColor);
                    }
                }

                //Draw ring points
                foreach (IwVector3d point in (this.CurrentCommand as CurveFacesCmd).RingPoints)
                {
                    // Each ring point is moved by NodePlacement into world space, then drawn in
                    // red one pixel larger than a vertex.
                    IwVector3d ptInWorld = GeomObject.NodePlacement.TransformPoint(point);
                    vp.DrawScreenSpacePoint(ptInWorld, Global.PlatformSettings.VertexSizePixels + 1,
                        new IwColor(Colors.Red), true);
                }

                //Draw surface from cmd
                IwSurface surf = (this.CurrentCommand as CurveFacesCmd).CreatedSurface;

                // No preview is drawn while the command has no surface.
                if (surf != null)
                {
                    IwTArray<Int32> sizes = new IwTArray<int>();
                    IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();

                    // sizes and pnts are filled together and passed on to DrawScreenSpacePolylines
                    // with their structure unchanged. Only the points are moved into world space,
                    // in place.
                    surf.GetTessellatedPolylinesForDrawing(0, 0, sizes, pnts);

                    for (int i = 0; i < pnts.Size; i++)
                    {
                        pnts[i] = GeomObject.NodePlacement.TransformPoint(pnts[i]);
                    }

                    // Drawn in cyan, one pixel thicker than normal edges.
                    vp.DrawScreenSpacePolylines(sizes, pnts, Global.PlatformSettings.EdgeThicknessPixels + 1,
                        new IwColor(Colors.Cyan), true);
                }

            }

            public override void HideGizmos()
            {
                if (NumSegmentsGizmo != null)
                {
                    NumSegmentsGizmo.IsVisible = false;
                }
            }

            public override void ShowGizmos()
            {
                if (NumSegmentsGizmo != null && NumSegmentsGizmo.IsVisible == false)
                {
                    NumSegmentsGizmo.IsVisible = true;
                }
            }

            public override void DeleteGizmos()
            {
                // gizmosInit is cleared before disposal, so IsAnyGizmoSelected and Render stop
                // using the wheel.
                gizmosInit = false;

                if (NumSegmentsGizmo != null)
                {
                    NumSegmentsGizmo.Dispose();
                    NumSegmentsGizmo = null;
                }
            }

            public override void SnapGizmoPlacements()
            {
                SnapSectionNumGizmoToSelection();
            }

            public void SnapSectionNumGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    // The placement is built at the command's SelectionCenterPoint with the fixed
                    // unit X and Y axes. LocalPlacement is then overwritten with that placement
                    // transformed by NodePlacement, so the first assignment is replaced straight
                    // away.
                    Place = new IwAxis2Placement(WorkingCommand.SelectionCenterPoint, IwVector3d.UnitX, IwVector3d.UnitY);
                    this.NumSegmentsGizmo.LocalPlacement = Place;

                    this.NumSegmentsGizmo.LocalPlacement = Place.TransformAxis2Placement(GeomObject.NodePlacement);
                    // Offsets the wheel along its Z axis by an amount measured relative to the
                    // gizmo's own size.
                    NumSegmentsGizmo.OffsetAlongZAxisRelativeToGizmoSize = 1.0;
                }
            }
        }
    }
}
