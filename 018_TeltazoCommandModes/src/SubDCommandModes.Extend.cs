/*
 * Drives the extend command from a single extrude gizmo on a border edge of the selection.
 * BeginMode picks the lamina edge closest to the screen centre into m_gizmoEdge before base
 * start-up. CreateGizmos and SnapExtrudeGizmoToSelection place the gizmo at an edge midpoint,
 * pointing along the negated binormal. Dragging calls UpdateExtrudeGizmo, which turns gizmo
 * movement into a change of ExtensionDistance and re-runs the command; MouseUp clears
 * MouseButtonHeld so the next drag starts a new measurement. OnCommandPropChange keeps the
 * distance at or above MinimumExtension.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Linq;
using System.ComponentModel;
using static Teltazo.SolidsSharp.Polygon.IwMagnitudeType;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using static Teltazo.VPGATopLevelObjects.Gizmo;

namespace Teltazo.CommandModes
{
    ////////////////////////////////////////////////////////////////////////////////////////////////

    public partial class SubDCommandModes
    {
        public partial class VPGAExtendCmdMode : VPGAEditableSubDCommandCmdMode<TopoExtendCmd>
        {
            /// <summary>
            /// This is the lower bound for ExtensionDistance. OnCommandPropChange clamps smaller
            /// values up to it, and a drag re-runs the command only while the universal distance is
            /// above it.
            /// </summary>
            private const double MinimumExtension = 1e-6;

            private ExtrudeGizmo ExtendDistanceGizmo { get; set; }

            /// <summary>
            /// Chosen in BeginMode; it stays null when no lamina edge qualifies, and CreateGizmos
            /// then creates nothing.
            /// </summary>
            private IwPolyEdge m_gizmoEdge = null;
            private IwVector3d m_gizmoNormal;

            /// <summary>
            /// Set while this mode assigns ExtensionDistance itself, so that a property change
            /// raised by that assignment does not run the clamping logic again.
            /// </summary>
            [NonSerialized]
            private bool m_suppressPropChange;

            public VPGAExtendCmdMode() { }
            public override string ToString() { return "Extend"; }
            /// <summary>
            /// Picks the border edge nearest the screen centre to carry the gizmo. An edge
            /// selection replaces edges taken from a face selection. Only lamina edges are kept. If
            /// none qualify, m_gizmoEdge may stay null, and no gizmo is created.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand)
            {

                UpdateAverageEdgeLength();
                IwTArray<IwPolyEdge> tmpTopos = new IwTArray<IwPolyEdge>();

                // First get face selection edges ...
                var tmpFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
                if (tmpFaceSelection != null)
                {
                    tmpTopos = tmpFaceSelection.GetPolyEdges();
                }

                // Then get edge selection edges ...
                var tmpEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (tmpEdgeSelection != null)
                {
                    // We do not want to include the border edges of a subd twice
                    tmpTopos = tmpEdgeSelection.GetSelectedEdges(false);
                }


                IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
                for (int i = 0; i < tmpTopos.Size; i++)
                {
                    if (tmpTopos[i].IsLamina())
                    {
                        laminaEdges.Add(tmpTopos[i]);
                    }
                }

                Viewport.FindPolyEdgeClosestToScreenCenter(laminaEdges, out m_gizmoEdge);

                // m_gizmoEdge is set before base.BeginMode runs, so it is ready for anything that
                // base start-up triggers.
                base.BeginMode(workingCommand);
            }

            private IwAxis2Placement LastTransform { get; set; }
            /// <summary>
            /// Applies a typed value to the distance only while the gizmo's Z handle is selected.
            /// It then invalidates graphics, re-runs the command and re-places the gizmo.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                // Workaround since giznoNode selection is not possible vvv
                if (ExtendDistanceGizmo.zTransformSelected)
                {
                    WorkingCommand.ExtensionDistance = new Distance(val);
                }

                GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.NormalsGraphics | ValidationTypes.MeshGraphics
                                                                   | ValidationTypes.MeshGraphics | ValidationTypes.SilhouetteCurvesGraphics
                                                                   | ValidationTypes.MeshGraphics);
                UpdateCommandIfInvalid();
                
                SnapGizmoPlacements();
            }

            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null || m_gizmoEdge == null)
                {
                    return;
                }

                // This is only the initial normal; SnapExtrudeGizmoToSelection recomputes it from
                // the edge it actually uses.
                m_gizmoNormal = -m_gizmoEdge.ComputeBinormal();


                ExtendDistanceGizmo = new ExtrudeGizmo("ExtrudeMove", Global.OpenContext.GizmoObjContainer, GeomObject,
                                                             this, UpdateExtrudeGizmo);
                SnapGizmoPlacements();
            }

            public override void SnapGizmoPlacements()
            {
                SnapExtrudeGizmoToSelection();
            }
            public void SnapExtrudeGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null && m_gizmoEdge != null)
                {
                    // The gizmo edge is taken two CCW steps from the edge's radial. If that edge
                    // is a wire edge, the picked border edge is used instead; if that one is also
                    // wire, or there is no radial, the placement is left unchanged.
                    if (m_gizmoEdge.Radial != null)
                    {
                        IwPolyEdge edge = m_gizmoEdge.Radial.CCWPolyEdge.CCWPolyEdge;
                        if (edge.IsWire())
                        {
                            edge = m_gizmoEdge;
                        }

                        if (!edge.IsWire())
                        {
                            IwVector3d gizmoHere = -edge.ComputeBinormal();
                            IwVector3d gizmoLocationHere = edge.Evaluate(0.5);

                            if (SubDExec.CurrentSelection.FirstObjectTransform.IsMirror)
                            {
                                var transform = SubDExec.CurrentSelection.FirstObjectTransform;
                                gizmoHere = transform.MirrorVector(gizmoHere);
                                gizmoLocationHere = transform.MirrorPoint(gizmoLocationHere);
                            }

                            m_gizmoNormal = gizmoHere;

                            var transformAtSelection = new IwAxis2Placement(gizmoLocationHere, m_gizmoNormal);

                            ExtendDistanceGizmo.LocalPlacement = transformAtSelection;
                        }
                    }
                }
            }

            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                // The whole first block is skipped while m_suppressPropChange is set. The base
                // handler runs only when the universal distance is above MinimumExtension, and a
                // value in units below that minimum is then clamped. For example, a distance of 0
                // skips the base handler and is raised to 1e-6 by the final check.
                if (!m_suppressPropChange)
                {
                    if (WorkingCommand.ExtensionDistance.InUniversal() > MinimumExtension)
                    {
                        base.OnCommandPropChange(sender, propChangeArg);
                        if (WorkingCommand.ExtensionDistance.DistanceInUnits < MinimumExtension)
                        {
                            m_suppressPropChange = true;
                            WorkingCommand.ExtensionDistance = (Distance)MinimumExtension;
                            m_suppressPropChange = false;
                        }
                        // During a drag, UpdateExtrudeGizmo sets TurnOffGizmoSnapInPropChange and
                        // snaps the gizmo itself, so no snap is done here at that time.
                        if(!TurnOffGizmoSnapInPropChange)
                            SnapGizmoPlacements();
                    }
                }

                // This clamp runs even while suppressed. Once the value equals MinimumExtension it
                // is no longer below it, so the assignment does not repeat.
                if (WorkingCommand.ExtensionDistance.DistanceInUnits < MinimumExtension)
                {
                    m_suppressPropChange = true;
                    WorkingCommand.ExtensionDistance = (Distance)MinimumExtension;
                    m_suppressPropChange = false;
                }
            }
            public override void MouseUp(object sender, IwMouseData mData)
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();

                Global.OpenContext.GizmoObjContainer.OnEnd();
                MouseButtonHeld = false;

            }

            /// <summary>
            /// The first call of a drag stores the gizmo placement and sets MouseButtonHeld. Each
            /// later call finds the closest-point parameter of the new origin on the line from the
            /// last origin along the last Z axis, updates ExtensionDistance from it and stores the
            /// new placement, so every step is measured from the previous call. Returns the
            /// universal distance, or a fixed large constant when nothing is selected.
            /// </summary>
            public double UpdateExtrudeGizmo(object node, ExtrudeGizmo gizmo)
            {
                try
                {
                    // This stays true for the whole call and is cleared in finally, so
                    // property-change handling skips snapping while the distance is updated here.
                    TurnOffGizmoSnapInPropChange = true;

                    if (SubDExec.CurrentSelection == null)
                    {
                        return 1.7976931348623158e+307;
                    }

                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        var currPoint = LastTransform.Origin;
                        var currVec = LastTransform.ZAxis;

                        var otherPoint = gizmo.LocalPlacement.Origin;

                        double extDist = 0;
                        IwGeometryUtilities.LineClosestPoint(currPoint, currVec,
                                                             otherPoint, out extDist);

                        // In Relative mode the step is expressed in hundredths of the average edge
                        // length. An average of 2.0 gives a unit of 0.02, so a step of 0.1 becomes
                        // 5.
                        if (WorkingCommand.MagnitudeType == IwMagnitudeType.Relative)
                        {
                            var avgEdgeLength = AverageEdgeLength / 100.0;
                            extDist = extDist / avgEdgeLength;
                        }

                        LastTransform = gizmo.LocalPlacement;

                        WorkingCommand.ExtensionDistance = new Distance(WorkingCommand.ExtensionDistance,
                                                                        extDist);
                        SnapExtrudeGizmoToSelection();
                        GeomObject.Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.NormalsGraphics | ValidationTypes.MeshGraphics
                                                                           | ValidationTypes.MeshGraphics | ValidationTypes.SilhouetteCurvesGraphics
                                                                           | ValidationTypes.MeshGraphics);
                        GeomObject.Invalidate(ValidationTypes.All);

                        // The command is re-run only while the distance is above MinimumExtension.
                        if (WorkingCommand.ExtensionDistance.InUniversal() > MinimumExtension)
                        {
                            UpdateCommandIfInvalid();
                        }
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }

                return (double)WorkingCommand.ExtensionDistance.InUniversal();
            }

        }
    }

    ////////////////////////////////////////////////////////////////////////////////////////////////
}
