/*
 * Gizmo-driven command modes for SubD control-mesh editing: two modes move vertices bound to a
 * cone or circle constraint, and the others are crease selection, vertex extrude and edge extrude.
 * In the constraint modes, each gizmo callback first changes the constraint geometry. It then
 * builds a vertex-to-movement map from WorkingCommand.vertexMovements and passes it through
 * SnapVerticesToCurve and then SubDExec.SnapVerticesToReferenceOrSymmetryPlane. Finally it
 * invalidates the reference mesh and the geometry and calls Update. The circle mode's BeginMode
 * stores each bound vertex's parameter on the circle, and SnapVerticesToCurve re-evaluates those
 * parameters after every change. PropChangeNotificationDisabled and TurnOffGizmoSnapInPropChange
 * are set around the mode's own writes, so the resulting prop-change callbacks do not re-enter the
 * base handling or re-snap the gizmos during a drag.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System.Windows.Input;
using System.ComponentModel;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.CoreSubD
{
    public partial class SubDCommandModes
    {
        public partial class VPGAConeConstraintCmdMode : VPGAConstraintCmdMode<EditConeConstraintCmd>
        {
            #region Transform Gizmo related
            /// <summary>
            /// Applies a radius gizmo drag to the cone, choosing the top or bottom radius by which
            /// gizmo instance fired. Any other gizmo leaves both radii unchanged but still re-snaps
            /// the vertices and refreshes the geometry.
            /// </summary>
            public void UpdateChangeRadiusGizmo(IwObjectInWorld node, RadiusGizmo gizmo)
            {
                if (m_cone == null) return;
                
                double newRadius = gizmo.Radius;
                // Notifications are off while the command properties are written, so setting
                // ConeTopRadius or ConeBottomRadius does not run the base prop-change handling
                // mid-update.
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

                // The copy is taken from the stored movements so that the snapping steps can
                // rewrite or clear this map without touching WorkingCommand.vertexMovements.
                Dictionary<IwPolyVertex, IwVector3d> transformPoints = new Dictionary<IwPolyVertex, IwVector3d>();
                foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in this.WorkingCommand.vertexMovements)
                {
                    transformPoints.Add(pair.Key, pair.Value);
                }
                this.SnapVerticesToCurve(transformPoints);
                this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(transformPoints);

                // The reference mesh is only invalidated when the reference geometry is a
                // VPGABrepObject; with any other type or with null, only this object's geometry is
                // invalidated.
                VPGABrepObject referenceMesh = this.SubDObject.ReferenceGeometry as VPGABrepObject;
                if (referenceMesh != null) referenceMesh.Invalidate(ValidationTypes.ALL);
                this.GeomObject.Invalidate(ValidationTypes.FORCE_RECOMPUTE_ALL_GEOM | ValidationTypes.RENDERING | ValidationTypes.SELECTION_OBBS);
                Update();
            }

            /// <summary>
            /// Moves the cone with the transform gizmo and reprojects every bound vertex onto the
            /// moved cone surface.
            /// </summary>
            public void UpdateTransformGizmo(IwObjectInWorld node, TransformGizmo gizmo, bool executeTransform)
            {
                // The try/finally clears TurnOffGizmoSnapInPropChange on every exit, including the
                // early return for the first callback of a drag.
                try
                {
                    TurnOffGizmoSnapInPropChange = true;

                    // The first callback of a drag only records the gizmo placement and marks the
                    // button as held, so no delta is applied until a second callback arrives.
                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                        return;
                    }

                    LastTransform = gizmo.LocalPlacement;
                    // Only the change since the previous callback is applied, so the cone
                    // accumulates each step of the drag.
                    IwAxis2Placement deltaTransform = gizmo.DeltaLocalPlacement;
                    m_cone.Transform(deltaTransform, null);
                    SnapGizmoPlacementToSelection();
                    Dictionary<IwPolyVertex, IwVector3d> transformPoints = new Dictionary<IwPolyVertex, IwVector3d>();
                    foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in this.WorkingCommand.vertexMovements)
                    {
                        // DropPoint finds the cone-surface parameters nearest the vertex, and
                        // EvaluatePoint turns them back into a 3D point. The movement is the
                        // offset from the vertex to that point; for example, a vertex at (2,0,0)
                        // that projects to (2.5,0,0) gets the movement (0.5,0,0).
                        IwVector2d dropPoint = new IwVector2d();
                        m_cone.DropPoint(pair.Key.Point, ref dropPoint);
                        IwVector3d projectedPt = new IwVector3d();
                        m_cone.EvaluatePoint(dropPoint, ref projectedPt);
                        IwVector3d newMov = projectedPt - pair.Key.Point;
                        transformPoints.Add(pair.Key, newMov);
                    }
                    this.SnapVerticesToCurve(transformPoints);
                    this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(transformPoints);

                    VPGABrepObject referenceMesh = this.SubDObject.ReferenceGeometry as VPGABrepObject;
                    if (referenceMesh != null) referenceMesh.Invalidate(ValidationTypes.ALL);
                    this.GeomObject.Invalidate(ValidationTypes.FORCE_RECOMPUTE_ALL_GEOM | ValidationTypes.RENDERING | ValidationTypes.SELECTION_OBBS);
                    Update();
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
            }
            #endregion
        }

        /// <summary>
        /// Edits a circular curve constraint: the placement gizmo moves and orients the circle, the
        /// radius gizmo resizes it, and the bound vertices follow at fixed circle parameters.
        /// </summary>
        public class VPGACircleConstraintCmdMode : VPGAConstraintCmdMode<EditCircleConstraintCommand>
        {
            public VPGACircleConstraintCmdMode() { }

            /// <summary>
            /// Set by BeginMode from the first constraint of the selection. The gizmo callbacks,
            /// OnCommandPropChange and CreateGizmos all read it.
            /// </summary>
            private IwCircle m_circleToEdit;
            private TransformGizmo CirclePlacementGizmo { get; set; }
            private RadiusGizmo RadiusGizmo { get; set; }

            /// <summary>
            /// A new array is built on each access. Before CreateGizmos or after DeleteGizmos, both
            /// entries are null.
            /// </summary>
            protected override IwTArray<Gizmo> Gizmos
            {
                get
                {
                    IwTArray<Gizmo> arr = new IwTArray<Gizmo>();
                    arr.Add(CirclePlacementGizmo);
                    arr.Add(RadiusGizmo);
                    return arr;
                }
            }

            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                // With no constraint on the selection, the mode ends without running
                // base.BeginMode or touching the command.
                IwTArray<BrepConstraintAttribute> attrArry = this.SubDExec.GetBrepConstraintsOfSelection();
                if (attrArry == null || attrArry.Size < 1)
                {
                    EndMode(false);
                    return;
                }

                // Only the first constraint is edited, even when the selection carries several.
                BrepConstraintAttribute attr = attrArry[0];

                // A first constraint that is not a circle ends the mode at once, as with no
                // constraints.
                if (attr.CurveConstraint is IwCircle)
                {
                    this.m_constraintToEdit = attr;
                    this.m_circleToEdit = attr.CurveConstraint as IwCircle;
                }
                else
                {
                    EndMode(false);
                    return;
                }

                // Notifications stay off until the command has been filled from the circle, so the
                // assignments below do not run the base prop-change handling.
                PropChangeNotificationDisabled = true;
                base.BeginMode(workingCommand);
                IwTArray<IwPolyVertex> verts = this.SubDExec.ControlMesh.GetPolyVertices();
                this.WorkingCommand.vertexMovements.Clear();
                // Scans every control-mesh vertex and keeps only those carrying this same
                // constraint attribute. Each kept vertex starts with a zero movement.
                foreach (IwPolyVertex vert in verts)
                {
                    BrepConstraintAttribute sharedAttr = vert.FindAttribute(IwAObject.ObjectAttribType.BREP_CONSTRAINT_ATTRIBUTE) as BrepConstraintAttribute;
                    if (sharedAttr != null && sharedAttr == attr)
                    {
                        this.WorkingCommand.vertexMovements.Add(vert, new IwVector3d(0.0, 0.0, 0.0));
                        double dropParameter = 0.0;
                        double dropDist = 0.0;
                        bool success = false;
                        // The search tolerance is one hundred times the vertex's own tolerance.
                        // Vertices that fail the drop stay in vertexMovements but get no entry in
                        // vertexParameters.
                        m_circleToEdit.DropPoint(vert.Point, vert.Tolerance * 100, ref success, ref dropParameter, ref dropDist);
                        if (success)
                        {
                            IwVector3d evaled = default(IwVector3d);
                            m_circleToEdit.EvaluatePoint(dropParameter, ref evaled);
                            // Checks that the dropped parameter evaluates back onto the vertex
                            // within 1e-6, meaning the vertex already lies on the circle.
                            if (evaled.DistanceBetween(vert.Point) > 1e-6)
                            {
                                IwAssert.Fails();
                            }
                            // This parameter is what later keeps the vertex attached to the same
                            // place on the circle as the circle moves or resizes.
                            this.WorkingCommand.vertexParameters.Add(vert, dropParameter);
                        }
                    }
                }
             
                // The command is loaded in the same units that OnCommandPropChange reads back: the
                // radius in universal units and the tangent angle in degrees.
                WorkingCommand.CircleRadius = new Distance(m_circleToEdit.Radius);
                WorkingCommand.TangencyConstraint = m_constraintToEdit.TypeOfOneOffConstraint;
                WorkingCommand.TangencyAngle = new Angle(AngleUnits.DEGREES, m_constraintToEdit.TangentAngle);

                PropChangeNotificationDisabled = false;
            }

            /// <summary>
            /// Whichever gizmo is selected, the value is not stored; the geometry is still
            /// recomputed and the view updated.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (CirclePlacementGizmo.AnythingSelected())
                {
                }
                else if (RadiusGizmo.AnythingSelected())
                {
                }

                GeomObject.Invalidate(ValidationTypes.RENDERING | ValidationTypes.FORCE_RECOMPUTE_ALL_GEOM | ValidationTypes.SELECTION_OBBS);
                Update();
            }

            /// <summary>
            /// Shows the accept hint only in the active viewport. While a circle is being edited,
            /// it re-snaps the gizmos on every render.
            /// </summary>
            public override void Render(Viewport viewport)
            {
                base.Render(viewport);

                if (viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
                }

                if (Global.PlatformSettings.DisplayCommandModeHelp && RadiusGizmo != null)
                {
                    if (RadiusGizmo.AnythingSelected())
                    {
                    }
                    else if (CirclePlacementGizmo.AnythingSelected())
                    {
                    }
                }

                if (m_circleToEdit != null) SnapGizmoPlacements();
            }

            /// <summary>
            /// Pushes the command's radius and tangency values into the circle and the constraint
            /// attribute. This happens even while notifications are disabled; only the base
            /// handling and the gizmo snap are gated.
            /// </summary>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                m_circleToEdit.Radius = WorkingCommand.CircleRadius.InUniversal();
                m_constraintToEdit.TypeOfOneOffConstraint = WorkingCommand.TangencyConstraint;
                m_constraintToEdit.TangentAngle = WorkingCommand.TangencyAngle.InDegrees();

                if (!TurnOffGizmoSnapInPropChange) SnapGizmoPlacements();
                if (!PropChangeNotificationDisabled) base.OnCommandPropChange(sender, propChangeArg);
            }

            public override bool HasGizmos()
            {
                return true;
            }

            /// <summary>
            /// With no selection, ErrorStartingMode is set and no gizmos exist. Otherwise this
            /// reads m_circleToEdit, so it depends on BeginMode having found a circle.
            /// </summary>
            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null)
                {
                    ErrorStartingMode = true;
                    return;
                }

                CirclePlacementGizmo = new TransformGizmo("CirclePlacement", Global.OpenContext.GizmoObjContainer, this.GeomObject, UpdateTransformGizmo, null);
                CirclePlacementGizmo.displayScale = false;

                RadiusGizmo = new RadiusGizmo("ExtrudeScale", Global.OpenContext.GizmoObjContainer, this.GeomObject, UpdateChangeRadiusGizmo);
                // The radius gizmo starts at the circle's current radius so its first drag
                // continues from the real size.
                RadiusGizmo.Radius = this.m_circleToEdit.Radius;

                SnapGizmoPlacements();
            }

            public override void DeleteGizmos()
            {
                if (CirclePlacementGizmo != null)
                {
                    CirclePlacementGizmo.Dispose();
                    CirclePlacementGizmo = null;
                }

                if (RadiusGizmo != null)
                {
                    RadiusGizmo.Dispose();
                    RadiusGizmo = null;
                }
            }

            /// <summary>
            /// Aligns the placement gizmo with the circle's canonical frame and turns each axis
            /// handle toward the viewer.
            /// </summary>
            public override void SnapGizmoPlacementToSelection()
            {
                if (m_circleToEdit != null)
                {
                    IwAxis2Placement objWP = this.GeomObject.NodePlacement;

                    IwAxis2Placement placement = new IwAxis2Placement(false);
                    double radius = 0.0;
                    // GetCanonical yields the circle's placement (origin and axes) along with its
                    // radius; the radius is not used here.
                    m_circleToEdit.GetCanonical(ref placement, ref radius);

                    int xCurScrPt = 0;
                    int yCurScrPt = 0;

                    IwVector3d curRayOrg = default(IwVector3d), curRayDir = default(IwVector3d);
                    // The view ray is built from screen point (0,0) of the active viewport, and
                    // only its direction is used below.
                    Global.ActiveViewport.CreateWorldSpaceRay64(xCurScrPt, yCurScrPt, ref curRayOrg, ref curRayDir);

                    if (CirclePlacementGizmo != null)
                    {
                        // An axis is flipped when the view ray runs along it; for example, a ray
                        // direction with a dot of 0.7 against the Z axis sets zFlip, so the Z
                        // handle is turned to face the camera.
                        bool zFlip = curRayDir.Dot(placement.ZAxis) > 0.0;
                        bool xFlip = curRayDir.Dot(placement.XAxis) > 0.0;
                        bool yFlip = curRayDir.Dot(placement.YAxis) > 0.0;

                        CirclePlacementGizmo.SetOptimalViewingOrientation(xFlip, yFlip, zFlip);
                        CirclePlacementGizmo.NodePlacement = objWP;
                        // The gizmo sits in the object's node frame, so the circle's world
                        // placement is expressed relative to that frame by transforming it with
                        // the inverted node placement.
                        CirclePlacementGizmo.LocalPlacement = placement.TransformAxis2Placement(objWP.Invert());
                    }
                }
            }

            /// <summary>
            /// Copies the placement gizmo's frames onto the radius gizmo and resets its radius from
            /// the circle. Both gizmos are created together in CreateGizmos, so
            /// CirclePlacementGizmo is present whenever RadiusGizmo is.
            /// </summary>
            public override void SnapScaleGizmoPlacementToSelection()
            {
                if (SubDExec.CurrentSelection != null && RadiusGizmo != null)
                {
                    RadiusGizmo.NodePlacement = CirclePlacementGizmo.NodePlacement;
                    RadiusGizmo.LocalPlacement = CirclePlacementGizmo.LocalPlacement;
                    RadiusGizmo.Radius = m_circleToEdit.Radius;
                }
            }


            /// <summary>
            /// Replaces every movement in the map with the offset from the vertex to its stored
            /// circle parameter. Incoming movement values are ignored and only the keys matter; for
            /// example, a vertex at (1,0,0) whose parameter now evaluates to (1,0,2) gets the
            /// movement (0,0,2).
            /// </summary>
            public void SnapVerticesToCurve(Dictionary<IwPolyVertex, IwVector3d> transformPoints)
            {

                IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
                IwTArray<IwVector3d> originalVertexMov = new IwTArray<IwVector3d>();
                foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in transformPoints)
                {
                    // Vertices without a stored parameter, such as those whose drop failed in
                    // BeginMode, raise the assert and are left out of the rebuilt map.
                    if (this.WorkingCommand.vertexParameters.ContainsKey(pair.Key))
                    {
                        IwVector3d eval = default(IwVector3d);
                        m_circleToEdit.EvaluatePoint(this.WorkingCommand.vertexParameters[pair.Key], ref eval);
                        verts.Add(pair.Key);
                        originalVertexMov.Add(eval - pair.Key.Point);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
                // The map is cleared and refilled afterwards because it cannot be modified while
                // it is being enumerated.
                transformPoints.Clear();

                for (int i = 0; i < verts.Size; i++)
                {

                    transformPoints.Add(verts[i], originalVertexMov[i]);
                }
            }

            #region Transform Gizmo related

            /// <summary>
            /// Resizes the circle from the radius gizmo and slides each bound vertex to its same
            /// parameter on the resized circle.
            /// </summary>
            public void UpdateChangeRadiusGizmo(IwObjectInWorld node, RadiusGizmo gizmo)
            {
                if (this.RadiusGizmo != null && m_circleToEdit != null)
                {
                    double newRadius = this.RadiusGizmo.Radius;
                    // Only the command write is bracketed, so setting CircleRadius skips the base
                    // prop-change handling while the circle is updated directly below.
                    PropChangeNotificationDisabled = true;
                    WorkingCommand.CircleRadius = new Distance(newRadius);
                    PropChangeNotificationDisabled = false;

                    m_circleToEdit.Radius = newRadius;

                    Dictionary<IwPolyVertex, IwVector3d> transformPoints = new Dictionary<IwPolyVertex, IwVector3d>();
                    foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in this.WorkingCommand.vertexMovements)
                    {
                        transformPoints.Add(pair.Key, pair.Value);
                    }
                    this.SnapVerticesToCurve(transformPoints);
                    this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(transformPoints);

                    VPGABrepObject referenceMesh = this.SubDObject.ReferenceGeometry as VPGABrepObject;
                    if (referenceMesh != null) referenceMesh.Invalidate(ValidationTypes.ALL);
                    this.GeomObject.Invalidate(ValidationTypes.FORCE_RECOMPUTE_ALL_GEOM | ValidationTypes.RENDERING | ValidationTypes.SELECTION_OBBS);
                    Update();
                }
            }

            /// <summary>
            /// Repositions the circle from the gizmo's placement, then recomputes the vertex
            /// movements from the moved circle.
            /// </summary>
            public void UpdateTransformGizmo(IwObjectInWorld node, TransformGizmo gizmo, bool executeTransform)
            {
                try
                {
                    TurnOffGizmoSnapInPropChange = true;
                    if (!MouseButtonHeld)
                    {
                        LastTransform = gizmo.LocalPlacement;
                        MouseButtonHeld = true;
                        return;
                    }
                    LastTransform = gizmo.LocalPlacement;

                    // The gizmo placement is local to the object's node, so it is taken into world
                    // space before the circle is moved.
                    IwAxis2Placement worldPlacement = gizmo.LocalPlacement.TransformAxis2Placement(this.GeomObject.NodePlacement);
                    m_circleToEdit.SetPosition(worldPlacement.Origin, worldPlacement.XAxis, worldPlacement.YAxis);
                    IwAxis2Placement deltaTransform = gizmo.DeltaLocalPlacement;
                    SnapGizmoPlacementToSelection();

                    Dictionary<IwPolyVertex, IwVector3d> transformPoints = new Dictionary<IwPolyVertex, IwVector3d>();
                    foreach (KeyValuePair<IwPolyVertex, IwVector3d> pair in this.WorkingCommand.vertexMovements)
                    {
                        // This movement from the drag delta is provisional: SnapVerticesToCurve
                        // replaces it with the offset to the vertex's stored parameter on the
                        // moved circle.
                        IwVector3d newMov = deltaTransform.TransformPoint(pair.Key.Point) - pair.Key.Point;
                        transformPoints.Add(pair.Key, newMov);
                    }
                    this.SnapVerticesToCurve(transformPoints);
                    this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(transformPoints);

                    VPGABrepObject referenceMesh = this.SubDObject.ReferenceGeometry as VPGABrepObject;
                    if (referenceMesh != null) referenceMesh.Invalidate(ValidationTypes.ALL);
                    this.GeomObject.Invalidate(ValidationTypes.FORCE_RECOMPUTE_ALL_GEOM | ValidationTypes.RENDERING | ValidationTypes.SELECTION_OBBS);
                    Update();
                }
                finally
                {
                    TurnOffGizmoSnapInPropChange = false;
                }
            }
            #endregion
        }

        /// <summary>
        /// A thin crease-selection mode. It supplies the display name, and BeginMode only forwards
        /// to the base mode.
        /// </summary>
        public class VPGASelectCreasesCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<SelectCreasesCmd>
        {
            public VPGASelectCreasesCmdMode() { }

            public override string ToString()
            {
                return "Select Creases";
            }

            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                base.BeginMode(workingCommand);
            }
        }

        /// <summary>
        /// A thin vertex-extrude mode. It supplies the display name, and BeginMode only forwards to
        /// the base mode.
        /// </summary>
        public class VPGAVertexExtrudeCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<VertexExtrudeCmd>
        {
            public VPGAVertexExtrudeCmdMode() { }

            public override string ToString()
            {
                return "Extrude Vertex";
            }

            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                base.BeginMode(workingCommand);
            }
        }

        public partial class VPGAEdgeExtrudeCmdMode : VPGACommandModeDistributor.VPGAEditableCommandCmdMode<EdgeExtrudeCmd>
        {
            /// <summary>
            /// The distance gizmo sets the extrude height, and the width gizmo sets the width
            /// parameter.
            /// </summary>
            private ExtrudeGizmo ExtrudeDistanceGizmo { get; set; }
            private ScaleGizmo ExtrudeWidthGizmo { get; set; }
            public bool MouseButtonHeld { get; set; }
            private IwAxis2Placement LastTransform { get; set; }
            public IwVector2d MouseDownPt { get; private set; }
            private IwVector2d m_lastMouseMove;
            private double m_lastX;
            /// <summary>
            /// m_gizmoCenter and m_gizmoNormal are set in BeginMode from the edge nearest the
            /// screen center, with the normal fixed to the world Z axis.
            /// </summary>
            private IwVector3d m_gizmoCenter;
            private IwVector3d m_gizmoNormal;
            double m_avgEdgeLength;

            public VPGAEdgeExtrudeCmdMode() { }

            public override string ToString()
            {
                return "Edge Extrude";
            }
            /// <summary>
            /// The base handling runs first, and the gizmos are then re-snapped unless a drag has
            /// turned snapping off.
            /// </summary>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                base.OnCommandPropChange(sender, propChangeArg);
                if (!TurnOffGizmoSnapInPropChange) SnapGizmoPlacements();
            }

            /// <summary>
            /// Forwards the cursor to the gizmo container and records it. Gizmo visibility follows
            /// the platform setting on every move, so toggling the setting takes effect at the next
            /// mouse move.
            /// </summary>
            public override void MouseMove(object sender, IwMouseData mData)
            {
                int x = mData.X;
                int y = mData.Y;

                double scale = 1;
                scale = 1.0 - IwMath.ComputeBlend(scale, 2, 1.0, 1.0);
                Global.OpenContext.GizmoObjContainer.OnMove(x, y, scale);

                m_lastMouseMove.Set(x, y);

                if (!Global.PlatformSettings.CommandGizmoEnabled)
                {
                    HideGizmos();
                }
                else
                {
                    ShowGizmos();
                }
            }

            /// <summary>
            /// Starts a gizmo interaction at the press point and resets the stored mouse positions
            /// to that point.
            /// </summary>
            public override void MouseDown(object sender, IwMouseData mData)
            {
                Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);

                MouseDownPt = new IwVector2d(mData.X, mData.Y);
                m_lastX = mData.X;
                m_lastMouseMove = new IwVector2d(mData.X, mData.Y);
            }

            /// <summary>
            /// The gizmos are re-snapped only when they are enabled. The interaction then ends and
            /// MouseButtonHeld is cleared, so the next drag starts afresh.
            /// </summary>
            public override void MouseUp(object sender, IwMouseData mData)
            {
                if (Global.PlatformSettings.CommandGizmoEnabled) SnapGizmoPlacements();
                Global.OpenContext.GizmoObjContainer.OnEnd();

                MouseButtonHeld = false;
            }

            /// <summary>
            /// The average edge length and the gizmo anchor are computed before base.BeginMode.
            /// With a selection that is not PolyEdgeSelection, the anchor search gets an empty edge
            /// list.
            /// </summary>
            public override void BeginMode(AbstractSubObjectCommand workingCommand)
            {
                m_avgEdgeLength = ComputeAvgLengthOfEdgesSurroundingSelection();

                IwTArray<IwPolyEdge> selectedEdges = new IwTArray<IwPolyEdge>();
                PolyEdgeSelection sel = this.SubDExec.CurrentSelection as PolyEdgeSelection;
                if (sel != null) selectedEdges = sel.GetSelectedEdges(false);
                IwPolyEdge gizmoEdge;
                // The gizmo is anchored at the midpoint (parameter 0.5) of the selected edge
                // nearest the screen center.
                Viewport.FindPolyEdgeClosestToScreenCenter(selectedEdges, out gizmoEdge);
                m_gizmoCenter = gizmoEdge.Evaluate(0.5);
                m_gizmoNormal = IwVector3d.UnitZ;

                base.BeginMode(workingCommand);
            }

            public override void Render(Viewport viewport)
            {
                base.Render(viewport);
                if (viewport == Global.ActiveViewport)
                {
                    Viewport.DrawHelpStringsOnScreen(new string[] { "Right Click to Accept" }, 5, 30, Global.PlatformSettings.TextColor);
                }
            }
            #region Gizmo related functions

            /// <summary>
            /// The distance gizmo counts as selected only through its Z-transform handle, while any
            /// part of the width gizmo counts.
            /// </summary>
            public override bool IsAnyGizmoSelected()
            {
                if (ExtrudeDistanceGizmo.zTransformSelected ||
                    ExtrudeWidthGizmo.AnythingSelected())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// The two checks are independent: the value becomes a Distance for the height and a
            /// plain number for the width.
            /// </summary>
            public override void SetSelectedGizmoValue(double val)
            {
                if (ExtrudeDistanceGizmo.zTransformSelected)
                {
                    WorkingCommand.ExtrudeHeightDistance = new Distance(val);
                }

                if (ExtrudeWidthGizmo.AnythingSelected())
                {
                    WorkingCommand.ExtrudeWidthParameter = (double)val;
                }

                // The geometry is recomputed before the gizmos are snapped, so they are placed on
                // the updated extrusion.
                this.GeomObject.Invalidate(ValidationTypes.RENDERING | ValidationTypes.FORCE_RECOMPUTE_ALL_GEOM | ValidationTypes.SELECTION_OBBS);
                Update();

                SnapGizmoPlacements();
            }

            /// <summary>
            /// Both methods skip gizmos that do not exist, and ShowGizmos only sets visibility on a
            /// gizmo that is hidden.
            /// </summary>
            public override void HideGizmos()
            {
                if (ExtrudeDistanceGizmo != null)
                {
                    ExtrudeDistanceGizmo.IsVisible = false;
                }

                if (ExtrudeWidthGizmo != null)
                {
                    ExtrudeWidthGizmo.IsVisible = false;
                }
            }

            public override void ShowGizmos()
            {
                if (ExtrudeDistanceGizmo != null && !ExtrudeDistanceGizmo.IsVisible)
                {
                    ExtrudeDistanceGizmo.IsVisible = true;
                }

                if (ExtrudeWidthGizmo != null && !ExtrudeWidthGizmo.IsVisible)
                {
                    ExtrudeWidthGizmo.IsVisible = true;
                }
            }

            /// <summary>
            /// Each gizmo is disposed and nulled, so a second call does nothing.
            /// </summary>
            public override void DeleteGizmos()
            {
                if (ExtrudeDistanceGizmo != null)
                {
                    ExtrudeDistanceGizmo.Dispose();
                    ExtrudeDistanceGizmo = null;
                }

                if (ExtrudeWidthGizmo != null)
                {
                    ExtrudeWidthGizmo.Dispose();
                    ExtrudeWidthGizmo = null;
                }
            }

            public override bool HasGizmos()
            {
                return true;
            }
            
            #endregion
        }
    }
}
