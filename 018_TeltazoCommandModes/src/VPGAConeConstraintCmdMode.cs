/*
 * Edits a cone-shaped surface constraint on a subdivision control mesh through on-screen gizmos,
 * on top of a generic constraint-editing base mode. BeginMode takes the selection's first Brep
 * constraint and its cone. It records every control vertex tied to that constraint, with a zero
 * movement and its parameter pair on the cone, and copies the cone's radii and height into the
 * working command. Later property changes write the radii and a rebuilt UV domain back onto that
 * same cone object and then re-snap the gizmos. SnapVerticesToCurve turns the stored parameters
 * into movement vectors that pull those vertices onto the edited cone.
 */
using System.ComponentModel;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    public partial class SubDCommandModes
    {

        /// <summary>
        /// Shared base for constraint-editing modes: derived modes supply the gizmo list and the
        /// two placement routines, and this class decides when those routines run.
        /// </summary>
        public abstract class VPGAConstraintCmdMode<TCommand> : Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor.VPGAEditableSubDCommandCmdMode<TCommand> where TCommand : Teltazo.SubCommands.InteractiveSubDCommand
        {
            protected BrepConstraintAttribute m_constraintToEdit;
            /// <summary>
            /// Each derived mode lists its own gizmos here.
            /// </summary>
            protected abstract IwTArray<Gizmo> Gizmos { get; }
            public abstract void SnapGizmoPlacementToSelection();
            public abstract void SnapScaleGizmoPlacementToSelection();
            protected IwAxis2Placement LastTransform { get; set;}
            /// <summary>
            /// While true, a derived mode's OnCommandPropChange should ignore changes; the cone
            /// mode raises it for the whole time BeginMode seeds the command's values.
            /// </summary>
            protected bool PropChangeNotificationDisabled = false;
            /// <summary>
            /// Placement is snapped before scale because the cone's radius gizmos copy their node
            /// and local placement from the already positioned placement gizmo.
            /// </summary>
            public override void SnapGizmoPlacements()
            {
                SnapGizmoPlacementToSelection();
                SnapScaleGizmoPlacementToSelection();
            }

            /// <summary>
            /// On release the gizmos are re-snapped if command gizmos are enabled, the gizmo
            /// container's interaction ends, and MouseButtonHeld is cleared. Update handlers that
            /// test that flag then treat their next call as the start of a new drag.
            /// </summary>
            public override void MouseUp(object sender, IwMouseData mData)
            {
                if (Global.PlatformSettings.CommandGizmoEnabled)
                {
                    SnapGizmoPlacements();
                }
                Global.OpenContext.GizmoObjContainer.OnEnd();
                MouseButtonHeld = false;
            }
        }

        public partial class VPGAConeConstraintCmdMode : VPGAConstraintCmdMode<EditConeConstraintCmd>
        {
            /// <summary>
            /// The cone surface of the edited constraint, assigned in BeginMode and then changed in
            /// place by OnCommandPropChange, so the constraint's surface itself is edited.
            /// </summary>
            IwCone m_cone;
            TransformGizmo ConePlacementGizmo { get; set; }
            RadiusGizmo TopRadiusGizmo { get; set; }
            RadiusGizmo BottomRadiusGizmo { get; set; }
            /// <summary>
            /// A new array is built on each access, so it holds whatever gizmo instances exist at
            /// that moment, which are null before CreateGizmos.
            /// </summary>
            protected override IwTArray<Gizmo> Gizmos => new IwTArray<Gizmo>() { ConePlacementGizmo, TopRadiusGizmo, BottomRadiusGizmo };

            public override void BeginMode(CommandWithParameters workingCommand)
            {
                // Raised before any command value is assigned, so property-change callbacks fired
                // while seeding do not write half-seeded values back onto the cone.
                PropChangeNotificationDisabled = true;
                IwTArray<BrepConstraintAttribute> constraints = SubDExec.GetBrepConstraintsOfSelection();
                // With no constraints on the selection the mode ends at once, and nothing below
                // runs.
                if (constraints == null || constraints.Size < 1)
                {
                    EndMode(false);
                    return;
                }
                // Only the first constraint is edited. The explicit cast throws if its surface is
                // a different non-null type.
                BrepConstraintAttribute constraint = constraints[0];
                m_cone = (IwCone)constraint.SurfaceConstraint;
                base.BeginMode(workingCommand);
                //  Find all control points that match the editing constraint:
                IwTArray<IwPolyVertex> vertices = SubDExec.ControlMesh.GetPolyVertices();
                WorkingCommand.vertexMovements.Clear();
                IwVector2d outVec = default;
                foreach (IwPolyVertex vertex in vertices)
                {
                    // A vertex is kept only when the attribute it carries compares equal to the
                    // selected constraint object.
                    BrepConstraintAttribute association = vertex.FindAttribute(325) as BrepConstraintAttribute;
                    if (association != null && association == constraint)
                    {
                        // The movement starts at zero; the real offset is filled in later by
                        // SnapVerticesToCurve.
                        WorkingCommand.vertexMovements.Add(vertex, new IwVector3d(0.0, 0.0, 0.0));
                        // DropPoint projects the vertex onto the cone and yields its 2D surface
                        // parameter. Storing it lets the vertex be re-evaluated on the same spot
                        // after the cone's radii or height change.
                        m_cone.DropPoint(vertex.Point, out outVec);
                        WorkingCommand.vertexParameters.Add(vertex, outVec);

                        // These three values are read from the cone for each matching vertex, so
                        // they end up seeded only when at least one vertex matches.
                        WorkingCommand.ConeTopRadius = new Distance(m_cone.TopRadius);
                        WorkingCommand.ConeBottomRadius = new Distance(m_cone.BottomRadius);
                        WorkingCommand.ConeHeight = new Distance(m_cone.Height);
                    }
                }
                PropChangeNotificationDisabled = false;
            }

            /// <summary>
            /// Radii are copied back first, then the parametric domain is rebuilt. For example,
            /// TopHeight 2 and ConeHeight 5 give a first parameter from 0 to 360 and a second from
            /// 2 to 7.
            /// </summary>
            public override void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
            {
                if(PropChangeNotificationDisabled == false)
                {
                    m_cone.BottomRadius = WorkingCommand.ConeBottomRadius.InUniversal();
                    m_cone.TopRadius = WorkingCommand.ConeTopRadius.InUniversal();

                    IwPeriodicUVDomain newDomain = new IwPeriodicUVDomain(new IwVector2d(0,WorkingCommand.TopHeight.InUniversal()),
                        new IwVector2d(360, WorkingCommand.TopHeight.InUniversal() + WorkingCommand.ConeHeight.InUniversal()));
                    m_cone.AdjustSTEPUVDomain(newDomain);
                    // Gizmo drags set this flag so a property change caused by the drag does not
                    // move the gizmos under the cursor.
                    if (!TurnOffGizmoSnapInPropChange)
                    {
                        SnapGizmoPlacements();
                    }
                    base.OnCommandPropChange(sender, propChangeArg);
                    
                }
            }
            /// <summary>
            /// A missing selection marks the mode as failed to start, and no gizmos are built.
            /// Otherwise the two radius gizmos start at the cone's current radii, and the final
            /// snap places all three.
            /// </summary>
            public override void CreateGizmos()
            {
                if (SubDExec.CurrentSelection == null)
                {

                    this.ErrorStartingMode = true;
                    return;
                }
                
                // The transform gizmo is used for placement only, with its scale handles hidden.
                this.ConePlacementGizmo = new TransformGizmo("ConePlacement", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, UpdateTransformGizmo, null);
                this.ConePlacementGizmo.displayScale = false;
                //// Gizmo to Change Cone radius
                this.BottomRadiusGizmo = new RadiusGizmo("ConeBottomRadius", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, UpdateChangeRadiusGizmo);
                this.BottomRadiusGizmo.Radius = m_cone.BottomRadius;

                //// Gizmo to Change Cone radius
                this.TopRadiusGizmo = new RadiusGizmo("ConeTopRadius", Global.OpenContext.GizmoObjContainer, this.GeomObject, this, UpdateChangeRadiusGizmo);
                this.TopRadiusGizmo.Radius = m_cone.TopRadius;

                this.SnapGizmoPlacements();
            }

            /// <summary>
            /// The gizmo is aligned with the cone's canonical axis system; the two scalar outputs
            /// of GetCanonical are not used. A world ray is built from viewport pixel (0,0), and
            /// for each cone axis a positive dot product with the ray's destination asks the gizmo
            /// to flip that axis for viewing. The local placement is the cone axis expressed in the
            /// object's node frame, found by transforming it with the inverse node placement.
            /// </summary>
            public override void SnapGizmoPlacementToSelection()
            {
                if (m_cone != null)
                {
                    IwAxis2Placement globalPl = this.GeomObject.NodePlacement;
                    IwAxis2Placement coneAxis = new IwAxis2Placement(false);
                    double dummyFirst = 0.0;
                    double dummySecond = 0.0;
                    m_cone.GetCanonical(ref coneAxis, out dummyFirst, out dummySecond);
                    int viewportX = 0;
                    int viewportY = 0;
                    IwVector3d rayDir = default;
                    IwVector3d rayDest = default;
                    Global.ActiveViewport.CreateWorldSpaceRay64(viewportX, viewportY, out rayDir, out rayDest);

                    if (ConePlacementGizmo != null)
                    {
                        bool invertBasedOnZ = rayDest.Dot(coneAxis.ZAxis) > 0;
                        bool invertBasedOnX = rayDest.Dot(coneAxis.XAxis) > 0;
                        bool invertBasedOnY = rayDest.Dot(coneAxis.YAxis) > 0;
                        ConePlacementGizmo.SetOptimalViewingOrientation(invertBasedOnX,invertBasedOnY,invertBasedOnZ);
                        ConePlacementGizmo.NodePlacement = globalPl;
                        ConePlacementGizmo.LocalPlacement = coneAxis.TransformAxis2Placement(globalPl.Invert());
                    }
                }
            }

            /// <summary>
            /// The bottom radius gizmo sits on the placement gizmo's frame. The top one is moved
            /// along that frame's Z axis by the cone height, so a height of 10 puts the top ring 10
            /// units up the axis from the bottom ring.
            /// </summary>
            public override void SnapScaleGizmoPlacementToSelection()
            {
                if (SubDExec.CurrentSelection != null)
                {
                    if (TopRadiusGizmo != null && BottomRadiusGizmo != null)
                    {
                        this.BottomRadiusGizmo.NodePlacement = ConePlacementGizmo.NodePlacement;
                        this.BottomRadiusGizmo.LocalPlacement = ConePlacementGizmo.LocalPlacement;
                        this.BottomRadiusGizmo.Radius = m_cone.BottomRadius;

                        this.TopRadiusGizmo.NodePlacement = ConePlacementGizmo.NodePlacement;
                        IwAxis2Placement topTransform = ConePlacementGizmo.LocalPlacement;
                        topTransform.Translate(ConePlacementGizmo.LocalPlacement.ZAxis * m_cone.Height);
                        this.TopRadiusGizmo.LocalPlacement = topTransform;
                        this.TopRadiusGizmo.Radius = m_cone.TopRadius;
                    }
                }
            }

            /// <summary>
            /// The incoming vectors are ignored; only the keys matter. For each vertex with a
            /// stored parameter, the cone point at that parameter minus the vertex position becomes
            /// its movement. For example, a vertex at (1,0,0) whose parameter now evaluates to
            /// (1.5,0,0) gets (0.5,0,0). Keys without a stored parameter trigger the assertion and
            /// are dropped from the result.
            /// </summary>
            public void SnapVerticesToCurve(Dictionary<IwPolyVertex, IwVector3d> transformPoints)
            {
                IwTArray<IwPolyVertex> curveVertices = new IwTArray<IwPolyVertex>();
                IwTArray<IwVector3d> curveVertexTransformVec = new IwTArray<IwVector3d>();
                IwVector3d solvedPoint = default;
                foreach (KeyValuePair<IwPolyVertex, IwVector3d> entry in transformPoints)
                {
                    if (WorkingCommand.vertexParameters.ContainsKey(entry.Key))
                    {
                        m_cone.EvaluatePoint(WorkingCommand.vertexParameters[entry.Key], out solvedPoint);
                        curveVertices.Add(entry.Key);
                        curveVertexTransformVec.Add(solvedPoint - entry.Key.Point);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                }
                // The dictionary is rebuilt after the loop, since changing it during the foreach
                // would throw.
                transformPoints.Clear();
                for (int index = 0; index < curveVertices.Size; index++)
                {
                    transformPoints.Add(curveVertices[index], curveVertexTransformVec[index]);
                }
            }
        }
    }
}
