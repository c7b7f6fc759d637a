/*
 * Gizmo-driven command modes for editing a subdivision control mesh: the cone and circle
 * constraint modes reshape a constraint curve or surface and move the control vertices attached to
 * it, the edge extrude mode places an extrude-distance and width gizmo on the selection, and two
 * small modes only supply labels. Gizmo callbacks follow one path: write the new value into both
 * the working command and the live geometry, build a per-vertex displacement dictionary, snap it
 * to the curve and to the reference or symmetry plane, invalidate geometry and mesh graphics, then
 * call UpdateCommandIfInvalid. Two shared flags steer OnCommandPropChange:
 * PropChangeNotificationDisabled stops forwarding to the base class, and
 * TurnOffGizmoSnapInPropChange stops gizmo re-snapping during a drag. MouseButtonHeld makes the
 * first callback of each drag only record the starting placement.
 */
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Linq;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {
        public partial class VPGAConeConstraintCmdMode : VPGAConstraintCmdMode<EditConeConstraintCmd>
        {
            /// <summary>
            /// Callback for the cone's top and bottom radius gizmos; the gizmo is told apart by
            /// reference comparison with TopRadiusGizmo and BottomRadiusGizmo, and any other gizmo
            /// changes no radius but still triggers the re-snap and invalidation below.
            /// </summary>
            public void UpdateChangeRadiusGizmo(Object node, RadiusGizmo gizmo)
            {
                if (m_cone != null)
                {
                    double newRadius = gizmo.Radius;
                    // The command's radius setter raises a property change, so notifications are
                    // held off while the command and cone are set together; without this
                    // OnCommandPropChange would run midway with only one of them updated.
                    PropChangeNotificationDisabled = true;
                    if (gizmo == TopRadiusGizmo)
                    {
                        WorkingCommand.ConeTopRadius = new Distance(newRadius);
                        m_cone.TopRadius = newRadius;
                    }
                    else if (gizmo == BottomRadiusGizmo)
                    {
                        WorkingCommand.ConeBottomRadius = new Distance(newRadius);
                        m_cone.BottomRadius = newRadius;
                    }
                    PropChangeNotificationDisabled = false;
                    // The displacements are snapped in a fresh dictionary, so the snapping calls
                    // below work on it and not on WorkingCommand.vertexMovements itself.
                    Dictionary<IwPolyVertex, IwVector3d> vertexMovementsCopy = new
                        Dictionary<IwPolyVertex,IwVector3d>();
                    foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in WorkingCommand.vertexMovements)
                        vertexMovementsCopy.Add(kvp.Key, kvp.Value);
                    SnapVerticesToCurve(vertexMovementsCopy);
                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovementsCopy);
                    VPGABrepObject bObj = SubDObject.ReferenceGeometry as VPGABrepObject;
                    if (bObj != null)
                    {
                        bObj.Invalidate(ValidationTypes.Geometry |
                        ValidationTypes.Geometry |
                            ValidationTypes.MeshGraphics);
                    }
                    GeomObject.Invalidate(ValidationTypes.MeshGraphics |
                        ValidationTypes.MeshGraphics |
                        ValidationTypes.Geometry);
                    GeomObject.Invalidate(ValidationTypes.Geometry);
                    // Runs last, after both the reference geometry and the edited object are
                    // marked invalid, so the command is updated against the changed cone.
                    UpdateCommandIfInvalid();
                }
            }

            /// <summary>
            /// Drag callback for the cone placement gizmo; the try/finally keeps
            /// TurnOffGizmoSnapInPropChange set for the whole callback and clears it even if moving
            /// or snapping throws.
            /// </summary>
            public void UpdateTransformGizmo(Object node, TransformGizmo gizmo,
                bool executeTransform)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;
                    // The first callback of a drag only records the placement and marks the button
                    // as held; geometry moves from the second callback on, using the gizmo's
                    // delta.
                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        LastTransform = gizmo.LocalPlacement;
                        IwAxis2Placement deltaTransform = gizmo.DeltaLocalPlacement;
                        // The cone is moved first so that the projection below finds each vertex's
                        // position on the moved cone.
                        m_cone.Transform(deltaTransform);
                        SnapGizmoPlacementToSelection();
                        Dictionary<IwPolyVertex, IwVector3d> vertexMovementsCopy = new
                            Dictionary<IwPolyVertex, IwVector3d>();
                        foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in WorkingCommand.vertexMovements)
                        {
                            IwVector2d paramOut = new IwVector2d();
                            IwVector3d XYZOut = new IwVector3d();
                            // Each vertex is projected onto the moved cone to get surface
                            // parameters, and the point at those parameters becomes its target;
                            // the stored displacement is target minus current point, e.g. vertex
                            // (1,0,0) and target (1.5,0,0) give (0.5,0,0).
                            m_cone.DropPoint(kvp.Key.Point, out paramOut);
                            m_cone.EvaluatePoint(paramOut, out XYZOut);
                            IwVector3d delta = XYZOut - kvp.Key.Point;
                            vertexMovementsCopy.Add(kvp.Key, delta);
                        }
                        SnapVerticesToCurve(vertexMovementsCopy);
                        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovementsCopy);
                        VPGABrepObject bObj = SubDObject.ReferenceGeometry as VPGABrepObject;
                        if (bObj != null)
                        {
                            bObj.Invalidate(ValidationTypes.Geometry |
                                ValidationTypes.Geometry |
                                ValidationTypes.MeshGraphics);
                        }
                        GeomObject.Invalidate(ValidationTypes.MeshGraphics |
                            ValidationTypes.MeshGraphics |
                            ValidationTypes.Geometry);
                        GeomObject.Invalidate(ValidationTypes.Geometry);
                        UpdateCommandIfInvalid();
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
            }
        }

        /// <summary>
        /// Edits a circle used as a Brep constraint on control vertices; vertices attached to it
        /// keep a fixed circle parameter, so moving or resizing the circle carries them along.
        /// </summary>
        public class VPGACircleConstraintCmdMode :
            VPGAConstraintCmdMode<EditCircleConstraintCommand>
        {
            private TransformGizmo CirclePlacementGizmo
            { get; set; }

            private RadiusGizmo RadiusGizmo { get; set; }

            /// <summary>
            /// Set only in BeginMode, and only when the first selected constraint's curve is a
            /// circle; CreateGizmos and the snap methods dereference it.
            /// </summary>
            private IwCircle m_circleToEdit;

            /// <summary>
            /// A new array is built on each get, so it holds nulls until CreateGizmos has created
            /// both gizmos.
            /// </summary>
            protected override IwTArray<Gizmo> Gizmos
            {
                get { return new IwTArray<Gizmo> {
                    CirclePlacementGizmo, RadiusGizmo
                }; }
            }

            public VPGACircleConstraintCmdMode()
            {
            }

            /// <summary>
            /// Starts the mode only when the selection has at least one Brep constraint; otherwise
            /// EndMode(false) is called and nothing else is set.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand)
            {
                IwTArray<BrepConstraintAttribute> brepConstraints =
                    SubDExec.GetBrepConstraintsOfSelection();
                if (brepConstraints == null || brepConstraints.Size < 1)
                {
                    EndMode(false);
                    return;
                }
                BrepConstraintAttribute constraint = brepConstraints[0];
                // A first constraint that is not a circle ends the mode at once, as with no
                // constraint.
                if (constraint.CurveConstraint is IwCircle)
                {
                    m_constraintToEdit = constraint;
                    m_circleToEdit = constraint.CurveConstraint as IwCircle;
                }
                else
                {
                    EndMode(false);
                    return;
                }
                // Held off until the end so that base.BeginMode and the command property writes
                // below do not forward changes before the circle, constraint and vertex tables are
                // complete.
                PropChangeNotificationDisabled = true;
                base.BeginMode(workingCommand);
                IwTArray<IwPolyVertex> vertices = SubDExec.ControlMesh.GetPolyVertices();
                // The movement table is rebuilt from scratch, so vertices from an earlier run of
                // the mode are not carried over.
                WorkingCommand.vertexMovements.Clear();
                foreach (IwPolyVertex vertex in vertices)
                {
                    BrepConstraintAttribute attrib =
                        vertex.FindAttribute(325)
                        as BrepConstraintAttribute;
                    // Only vertices whose attribute is the first selected constraint are
                    // collected; vertices on other constraints in the selection are left out.
                    if (attrib != null && attrib == constraint)
                    {
                        WorkingCommand.vertexMovements.Add(vertex, new IwVector3d(0, 0, 0));
                        // Also add parameters to command
                        bool isOn = false;
                        double paramOut = 0;
                        double distanceOut = 0;
                        // drop points onto attached circle
                        m_circleToEdit.DropPoint(vertex.Point, vertex.Tolerance * 100, out isOn,
                            out paramOut, out distanceOut);
                        if (isOn)
                        {
                            // check to make sure EvaluatePoint gives
                            // answer close under tolerance
                            IwVector3d pointOut = new IwVector3d();
                            m_circleToEdit.EvaluatePoint(paramOut, out pointOut);
                            // The stored parameter must reproduce the vertex within 1e-6,
                            // otherwise an assertion fails; the parameter is stored anyway.
                            if (pointOut.DistanceBetween(vertex.Point) > 1e-6)
                            {
                                IwAssert.Fails();
                            }
                            WorkingCommand.vertexParameters.Add(vertex, paramOut);
                        }
                    }
                }

                // from circle
                WorkingCommand.CircleRadius = new Distance(m_circleToEdit.Radius);
                // The tangency type and angle are read from the constraint, the angle in degrees,
                // matching how OnCommandPropChange writes them back.
                WorkingCommand.TangencyConstraint = m_constraintToEdit.TypeOfOneOffConstraint;
                WorkingCommand.TangencyAngle = new Angle(AngleUnits.Degrees,
                    m_constraintToEdit.TangentAngle);
                PropChangeNotificationDisabled = false;
            }

            /// <summary>
            /// Invalidates geometry and mesh graphics and updates the command; the value passed in
            /// is not written to the circle or command here.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (!CirclePlacementGizmo.IsAnythingInGizmoSelected())
                {
                    RadiusGizmo.IsAnythingInGizmoSelected();
                }
                GeomObject.Invalidate(ValidationTypes.Geometry |
                    ValidationTypes.MeshGraphics);
                UpdateCommandIfInvalid();
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);
                // The help text is drawn only in the active viewport, though the base rendering
                // runs for every viewport.
                if (viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5,
                            30, Global.PlatformSettings.TextColor);
                }
                if (Global.PlatformSettings.DisplayCommandModeHelp)
                {
                    if (RadiusGizmo != null && !RadiusGizmo.IsAnythingInGizmoSelected() 
                        && !CirclePlacementGizmo.IsAnythingInGizmoSelected())
                    {
                    }
                }

                // Gizmos are re-snapped on every render, so they follow the circle even when it
                // changes without a gizmo callback.
                if (m_circleToEdit != null)
                    SnapGizmoPlacements();
            }

            /// <summary>
            /// Command values are always copied into the circle and constraint first, with the
            /// radius in universal units and the angle in degrees, even when forwarding to the base
            /// class is disabled.
            /// </summary>
            public override void OnCommandPropChange(Object sender,
                PropertyChangedEventArgs propChangeArg)
            {
                m_circleToEdit.Radius = WorkingCommand.CircleRadius.InUniversal();
                m_constraintToEdit.TypeOfOneOffConstraint = WorkingCommand.TangencyConstraint;
                m_constraintToEdit.TangentAngle = WorkingCommand.TangencyAngle.InDegrees();
                // Skipped during a gizmo drag so that re-snapping does not move the gizmo being
                // dragged.
                if (!TurnOffGizmoSnapInPropChange)
                    SnapGizmoPlacements();
                if ( !PropChangeNotificationDisabled )
                    base.OnCommandPropChange(sender, propChangeArg);
            }


            /// <summary>
            /// With no selection only ErrorStartingMode is set; otherwise m_circleToEdit must
            /// already be set, because the radius gizmo takes its starting radius from it.
            /// </summary>
            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null)
                {
                    ErrorStartingMode = true;
                }
                else
                {
                    CirclePlacementGizmo = new TransformGizmo("CirclePlacement", Global.OpenContext.GizmoObjContainer,
                        GeomObject, this, UpdateTransformGizmo, null);
                    CirclePlacementGizmo.displayScale = false;
                    RadiusGizmo = new RadiusGizmo("ExtrudeScale",
                        Global.OpenContext.GizmoObjContainer, GeomObject, this,
                        UpdateChangeRadiusGizmo);
                    RadiusGizmo.Radius = m_circleToEdit.Radius;
                    SnapGizmoPlacements();
                }
            }

            /// <summary>
            /// Places the transform gizmo at the circle's canonical placement, expressed relative
            /// to the edited object's node placement.
            /// </summary>
            public override void SnapGizmoPlacementToSelection()
            {
                if (m_circleToEdit != null )
                {
                    IwAxis2Placement objectPlacement = GeomObject.NodePlacement;
                    IwAxis2Placement circPlacement = new IwAxis2Placement(false);
                    double radius = 0;
                    m_circleToEdit.GetCanonical(ref circPlacement, out radius);
                    int viewportWidth = 0;
                    int viewportHeight = 0;
                    IwVector3d unused = new IwVector3d();
                    IwVector3d normal = new IwVector3d();
                    // Width and height are passed as 0; only the returned ray direction is used,
                    // to pick which gizmo axes face the viewer.
                    Global.ActiveViewport.CreateWorldSpaceRay64(viewportWidth, viewportHeight,
                        out unused, out normal);

                    if (CirclePlacementGizmo != null)
                    {
                        // Each flag tests the view direction against a different circle axis, and
                        // they are passed in the order y, z, x, so the circle's normal decides the
                        // first argument.
                        bool xVisible = normal.Dot(circPlacement.ZAxis) > 0;
                        bool yVisible = normal.Dot(circPlacement.XAxis) > 0;
                        bool zVisible = normal.Dot(circPlacement.YAxis) > 0;
                        CirclePlacementGizmo.SetOptimalViewingOrientation(yVisible, zVisible,
                            xVisible);
                        CirclePlacementGizmo.NodePlacement = objectPlacement;
                        // Applying the inverse of the object placement turns the world circle
                        // placement into the gizmo's local placement; UpdateTransformGizmo
                        // reverses this by applying the node placement.
                        CirclePlacementGizmo.LocalPlacement = circPlacement.TransformAxis2Placement
                            (objectPlacement.Invert());
                    }
                }
            }

            /// <summary>
            /// Copies placement from the transform gizmo, so it needs CirclePlacementGizmo to exist
            /// and to have been snapped first; CreateGizmos creates both gizmos together.
            /// </summary>
            public override void SnapScaleGizmoPlacementToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    if (RadiusGizmo != null)
                    {
                        RadiusGizmo.NodePlacement = CirclePlacementGizmo.NodePlacement;
                        RadiusGizmo.LocalPlacement = CirclePlacementGizmo.LocalPlacement;
                        RadiusGizmo.Radius = m_circleToEdit.Radius;
                    }
                }
            }

            /// <summary>
            /// Replaces every entry with the move that puts the vertex back on the circle at its
            /// stored parameter, so only the keys of the input matter; e.g. a vertex at (1,0,0)
            /// whose parameter evaluates to (3,0,0) gets (2,0,0).
            /// </summary>
            public void SnapVerticesToCurve(Dictionary<IwPolyVertex,
    IwVector3d> transformPoints)
            {
                IwTArray<IwPolyVertex> pointsToMove = new IwTArray<IwPolyVertex>();
                IwTArray<IwVector3d> translations = new IwTArray<IwVector3d>();
                foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in transformPoints)
                {
                    if (WorkingCommand.vertexParameters.ContainsKey(kvp.Key))
                    {
                        IwVector3d p1 = new IwVector3d();
                        m_circleToEdit.EvaluatePoint(WorkingCommand.vertexParameters[kvp.Key],
                            out p1);
                        pointsToMove.Add(kvp.Key);
                        translations.Add(p1 - kvp.Key.Point);
                    }
                    else
                    {
                        // A vertex with no stored parameter fails an assertion and is dropped from
                        // the result, because the dictionary is rebuilt from pointsToMove alone.
                        IwAssert.Fails();
                    }
                }
                // Results are gathered into parallel arrays first because a dictionary cannot be
                // changed while it is being enumerated.
                transformPoints.Clear();
                for (int i = 0; i < pointsToMove.Size; i++)
                    transformPoints.Add(pointsToMove[i], translations[i]);
            }

            /// <summary>
            /// Reads the radius from the RadiusGizmo property, not from the gizmo argument; only
            /// the command write is made with notifications off, and the circle is resized right
            /// after.
            /// </summary>
            public void UpdateChangeRadiusGizmo(Object node, RadiusGizmo gizmo)
            {
                if (RadiusGizmo != null && m_circleToEdit != null)
                {
                    double newRadius = RadiusGizmo.Radius;
                    PropChangeNotificationDisabled = true;
                    WorkingCommand.CircleRadius = new Distance(newRadius);
                    PropChangeNotificationDisabled = false;
                    m_circleToEdit.Radius = newRadius;
                    Dictionary<IwPolyVertex, IwVector3d> vertexMovementsCopy = new
                        Dictionary<IwPolyVertex, IwVector3d>();
                    foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in WorkingCommand.vertexMovements)
                        vertexMovementsCopy.Add(kvp.Key, kvp.Value);
                    // The displacements in the copy start as the stored zero vectors and are fully
                    // replaced with the moves onto the resized circle.
                    SnapVerticesToCurve(vertexMovementsCopy);
                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovementsCopy);
                    VPGABrepObject bObj = SubDObject.ReferenceGeometry as VPGABrepObject;
                    if (bObj != null)
                    {
                        bObj.Invalidate(ValidationTypes.Geometry |
                        ValidationTypes.Geometry |
                            ValidationTypes.MeshGraphics);
                    }
                    GeomObject.Invalidate(ValidationTypes.MeshGraphics |
                        ValidationTypes.MeshGraphics |
                        ValidationTypes.Geometry);
                    GeomObject.Invalidate(ValidationTypes.Geometry);
                    UpdateCommandIfInvalid();
                }
            }

            /// <summary>
            /// Drag callback for the circle placement gizmo; like the cone version it only records
            /// the placement on the first callback of a drag and restores the snap flag in finally.
            /// </summary>
            public void UpdateTransformGizmo(Object node, TransformGizmo gizmo,
                bool executeTransform)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;
                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                    }
                    else
                    {
                        LastTransform = gizmo.LocalPlacement;
                        // The gizmo's local placement is taken to world space through the object's
                        // node placement, and the circle is repositioned from that origin and X
                        // and Y axes.
                        IwAxis2Placement worldPlacement = gizmo.LocalPlacement.TransformAxis2Placement(GeomObject.NodePlacement);
                        m_circleToEdit.SetPosition(worldPlacement.Origin,
                            worldPlacement.XAxis, worldPlacement.YAxis);
                        IwAxis2Placement deltaTransform = gizmo.DeltaLocalPlacement;
                        SnapGizmoPlacementToSelection();
                        Dictionary<IwPolyVertex, IwVector3d> vertexMovementsCopy = new
                            Dictionary<IwPolyVertex, IwVector3d>();
                        foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in WorkingCommand.vertexMovements)
                        {
                            // The gizmo delta is applied to each vertex, but SnapVerticesToCurve
                            // then replaces these values with moves onto the repositioned circle
                            // at each stored parameter.
                            IwVector3d delta = deltaTransform.TransformPoint(kvp.Key.Point)
                                - kvp.Key.Point;
                            vertexMovementsCopy.Add(kvp.Key, delta);
                        }
                        SnapVerticesToCurve(vertexMovementsCopy);
                        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovementsCopy);
                        VPGABrepObject bObj = SubDObject.ReferenceGeometry as VPGABrepObject;
                        if (bObj != null)
                        {
                            bObj.Invalidate(ValidationTypes.Geometry |
                                ValidationTypes.Geometry |
                                ValidationTypes.MeshGraphics);
                        }
                        GeomObject.Invalidate(ValidationTypes.MeshGraphics |
                            ValidationTypes.MeshGraphics |
                            ValidationTypes.Geometry);
                        GeomObject.Invalidate(ValidationTypes.Geometry);
                        UpdateCommandIfInvalid();
                    }
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
            }
        }

        /// <summary>
        /// Mode for the SelectCreasesCmd command; only its display label and the base behaviour are
        /// used.
        /// </summary>
        public class VPGASelectCreasesCmdMode :
            VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<SelectCreasesCmd>
        {
            public VPGASelectCreasesCmdMode()
                : base()
            {
            }

            public override string ToString()
            {
                return "Select Creases";
            }

            public override void BeginMode(CommandWithParameters workingCommand)
            {
                base.BeginMode(workingCommand);
            }
        }

        /// <summary>
        /// Mode for the VertexExtrudeCmd command; it adds only a display label over the base mode.
        /// </summary>
        public class VPGAVertexExtrudeCmdMode :
            VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<VertexExtrudeCmd>
        {
            public VPGAVertexExtrudeCmdMode()
                : base()
            {
            }

            public override string ToString()
            {
                return "Extrude Vertex";
            }

            public override void BeginMode(CommandWithParameters workingCommand)
            {
                base.BeginMode(workingCommand);
            }
        }


        public partial class VPGAEdgeExtrudeCmdMode :
            VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<EdgeExtrudeCmd>
        {
            private ExtrudeGizmo ExtrudeDistanceGizmo { get; set; }
            private ScaleGizmo ExtrudeWidthGizmo { get; set; }

            /// <summary>
            /// Shared origin and normal for both extrude gizmos, set in BeginMode and reused by
            /// every snap.
            /// </summary>
            private IwVector3d m_gizmoCenter;
            private IwVector3d m_gizmoNormal;
            private IwAxis2Placement LastTransform { get; set; }

            public VPGAEdgeExtrudeCmdMode()
                : base()
            {
            }

            public override string ToString()
            {
                return "Edge Extrude";
            }

            /// <summary>
            /// The base handler runs first, then gizmos are re-snapped unless a drag has turned
            /// snapping off.
            /// </summary>
            public override void OnCommandPropChange(Object sender,
                PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);
                if (!TurnOffGizmoSnapInPropChange)
                    SnapGizmoPlacements();
            }

            /// <summary>
            /// Clearing MouseButtonHeld makes the next drag start with a placement-recording
            /// callback; gizmos are re-snapped only when the command gizmo setting is on.
            /// </summary>
            public override void MouseUp(Object sender, IwMouseData mData)
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                    SnapGizmoPlacements();
                Global.OpenContext.GizmoObjContainer.OnEnd();
                MouseButtonHeld = false;
            }

            /// <summary>
            /// The gizmo frame must be known before base.BeginMode, which can lead to gizmo
            /// creation and snapping.
            /// </summary>
            public override void BeginMode(CommandWithParameters workingCommand)
            {
                UpdateAverageEdgeLength();
                IwTArray<IwPolyEdge> selectedEdges = new IwTArray<IwPolyEdge>();
                PolyEdgeSelection polEdgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (polEdgeSel != null)
                    selectedEdges = polEdgeSel.GetSelectedEdges(false);
                IwPolyEdge edgeOut;
                Viewport.FindPolyEdgeClosestToScreenCenter(selectedEdges, out edgeOut);
                // The gizmo sits at parameter 0.5 on the edge closest to the screen centre, with
                // its normal fixed to world Z rather than taken from the edge.
                m_gizmoCenter = edgeOut.Evaluate(0.5);
                m_gizmoNormal = IwVector3d.UnitZ;
                base.BeginMode(workingCommand);
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);
                if (viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5,
                            30, Global.PlatformSettings.TextColor);
                }
            }

            /// <summary>
            /// The value is read as a distance when the extrude gizmo's Z handle is selected and as
            /// a percentage when anything in the width gizmo is selected; the two checks are
            /// separate, so both can apply.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                // Extrusion Gizmo
                if (ExtrudeDistanceGizmo.zTransformSelected)
                {
                    WorkingCommand.ExtrudeHeightDistance = new Distance(val);
                }
                // Extrusion Scale Gizmo
                if (ExtrudeWidthGizmo.IsAnythingInGizmoSelected())
                {
                    WorkingCommand.ExtrudeWidthParameter = new Percent(val);
                }
                GeomObject.Invalidate(ValidationTypes.Geometry |
                    ValidationTypes.MeshGraphics);
                UpdateCommandIfInvalid();
                SnapGizmoPlacements();
            }

            public override void CreateGizmos()
            {
                // With no selection no gizmos are created, and the snap methods later leave them
                // unplaced.
                if (SubDExec.CurrentSelection == null)
                {
                    return;
                }

                double newGizmoSizeInUniversal = RecomputeGizmoRadius();
                ExtrudeDistanceGizmo = new ExtrudeGizmo("ExtrudeMove",
                   Global.OpenContext.GizmoObjContainer, GeomObject, this,
                    UpdateExtrudeGizmo);
                ExtrudeWidthGizmo = new ScaleGizmo("ExtrudeWidth",
                    Global.OpenContext.GizmoObjContainer,
                      GeomObject, this, UpdateExtrudeWidthGizmo);
                ExtrudeWidthGizmo.CircleRadius = newGizmoSizeInUniversal;
                SnapGizmoPlacements();
            }

            /// <summary>
            /// Sizes the width gizmo to a fixed screen size: twice the gizmo size setting times one
            /// pixel's world size at the centre of the selection's local bounding box, e.g. size 50
            /// and 0.01 per pixel give 1.0.
            /// </summary>
            public double RecomputeGizmoRadius()
            {
                // rebuild the gizmo radius...
                IwExtent3d sizeExtent = (SubDExec.CurrentSelection).GetSelectionLocalBoundingBox();
                double pixSize = Global.ActiveViewport.
                    GetOnePixelSizeInWorldSpace(sizeExtent.Evaluate(
                    0.5, 0.5, 0.5));
                double newGizmoSizeInUniversal = 2.0 * Global.PlatformSettings.GizmoSize * pixSize;
                return newGizmoSizeInUniversal;
            }

            public void SnapExtrudeGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    ExtrudeDistanceGizmo.LocalPlacement = new
                        IwAxis2Placement(m_gizmoCenter, m_gizmoNormal);
                }
            }

            public void SnapExtrudeWidthGizmoToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    // The width gizmo shares the extrude gizmo's frame, and its radius is
                    // recomputed on each snap so it keeps the same on-screen size as the view
                    // zooms.
                    ExtrudeWidthGizmo.LocalPlacement = new
                        IwAxis2Placement(m_gizmoCenter, m_gizmoNormal);
                    double newGizmoSizeInUniversal = RecomputeGizmoRadius();
                    ExtrudeWidthGizmo.CircleRadius = newGizmoSizeInUniversal;
                }
            }


            /// <summary>
            /// Called after creation, parameter edits, renders and mouse-up; both gizmos are placed
            /// from the same stored centre and normal.
            /// </summary>
            public override void SnapGizmoPlacements()
            {
                SnapExtrudeGizmoToSelection();
                SnapExtrudeWidthGizmoToSelection();
            }
        }
    }
}
