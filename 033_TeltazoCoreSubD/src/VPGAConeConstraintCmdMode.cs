/*
 * Edits a cone that acts as a surface constraint on a SubD control mesh. BeginMode takes the cone
 * from the first selected constraint, stores each bound vertex's cone parameter and a zero
 * movement in the working command, and copies the cone's radii and height into it.
 * OnCommandPropChange writes those command values back into the cone and resnaps the gizmos. The
 * base class snaps the placement gizmo before the radius gizmos, which copy its placement.
 * SnapVerticesToCurve turns requested moves into offsets that bring each vertex to its stored
 * point on the cone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGASubObjectCommands;

using Teltazo.VPGATopLevelObjects.PartCommands;
using Teltazo.VPGASubObjectCommands.SubDCommands;

namespace Teltazo.CoreSubD
{
    public partial class SubDCommandModes
    {
        public partial class VPGAConeConstraintCmdMode : VPGAConstraintCmdMode<EditConeConstraintCmd>
        {
            /// <summary>
            /// Set by BeginMode; most methods below use it without a null check, so they rely on
            /// BeginMode having found a constraint.
            /// </summary>
            private IwCone m_cone = null;

            public VPGAConeConstraintCmdMode() : base()
            {
            }

            private TransformGizmo ConePlacementGizmo { get; set; }
            private RadiusGizmo TopRadiusGizmo { get; set; }
            private RadiusGizmo BottomRadiusGizmo { get; set; }

            /// <summary>
            /// A new array is built on each read; entries are null before CreateGizmos and after
            /// DeleteGizmos, and the base class loops skip nulls.
            /// </summary>
            protected override IwTArray<Gizmo> Gizmos
            {
                get
                {
                    IwTArray<Gizmo> array = new IwTArray<Gizmo>();

                    array.Add(this.ConePlacementGizmo);
                    array.Add(this.TopRadiusGizmo);
                    array.Add(this.BottomRadiusGizmo);

                    return array;
                }

            }

            public override bool HasGizmos()
            {
                return true;
            }
			/// <summary><para>
			/// This object, an editing mode, is being deployed to edit an IwCone 
			///  that serves as a surface constraint for a SubD. We take the cone 
			/// from the constraint's definition, and load the vertices bound to 
			/// the constraint into the command.</para>
			/// </summary><param name="workingCommand">Passed along to the 
			/// base editing mode.
			/// </param>
			
public override void BeginMode(AbstractSubObjectCommand workingCommand)
{
    // Blocks OnCommandPropChange while the command is filled below, so partly loaded values are
    // not written back into the cone.
    PropChangeNotificationDisabled = true;

    // Make sure there is a constraint to edit
    IwTArray<BrepConstraintAttribute> constraints = SubDExec.GetBrepConstraintsOfSelection();

    // With no constraint the mode ends at once, and notifications are re-enabled before returning.
    if (constraints == null || constraints.Size < 1)
    {
        EndMode(false);
        PropChangeNotificationDisabled = false;
        return;
    }

    // Only the first constraint in the selection is edited.
    BrepConstraintAttribute brepAttribute = constraints[0];

    // The cast throws if the constraint's surface is not an IwCone.
    m_cone = (IwCone)brepAttribute.SurfaceConstraint;
    
    base.BeginMode(workingCommand);

    // Load edit vertices
    IwTArray<IwPolyVertex> vertices = SubDExec.ControlMesh.GetPolyVertices();
    WorkingCommand.vertexMovements.Clear();

    IwVector2d v_start = default(IwVector2d);

    foreach (IwPolyVertex v in vertices)
    {
        BrepConstraintAttribute attr = v.FindAttribute(AttributeType.BRep) as BrepConstraintAttribute;
        
        // Keeps only vertices whose attribute is this same constraint instance.
        if (attr != null && attr == brepAttribute)
        {
            WorkingCommand.vertexMovements.Add(v, new IwVector3d(0, 0, 0));
            
            // DropPoint writes the vertex's parameter on the cone into v_start;
            // SnapVerticesToCurve later evaluates the cone at this stored value.
            m_cone.DropPoint(v.Point, ref v_start);
            
            WorkingCommand.vertexParameters.Add(v, v_start);
            
            // These are set once per matching vertex, each time to the same values; if no vertex
            // matches they stay unset.
            WorkingCommand.ConeTopRadius = new Distance(m_cone.TopRadius);
            WorkingCommand.ConeBottomRadius = new Distance(m_cone.BottomRadius);
            WorkingCommand.ConeHeight = new Distance(m_cone.Height);
        }
    }

    PropChangeNotificationDisabled = false;
}
		/// <summary><para>
		/// Event handler bound to the command's "prop change" event. It pushes 
		/// the command's state into the related IwCone attribute instance.
		/// Gizmos that may be affected by the state changed are also updated.
		/// If the mouse position was in a different place when PropChange was 
		/// called, the command would create/use the properties it received, 
		/// then modify those properties with the gizmo/mouse movement. Just 
		/// setting a value in a property does not guarantee that the system 
		/// will make the change without further interference.
		/// </para>
		/// </summary><param name="sender">Command/Mode which sent the 
		/// notification</param><param name="propChangeArg">Info about which property 
		/// changed.</param>
public override void OnCommandPropChange(Object sender, System.ComponentModel.PropertyChangedEventArgs propChangeArg)
{
    if (!PropChangeNotificationDisabled)
    {
        m_cone.BottomRadius = WorkingCommand.ConeBottomRadius.InUniversal();
        m_cone.TopRadius = WorkingCommand.ConeTopRadius.InUniversal();

        // The u range is 0 to 360 and the v range is TopHeight to TopHeight plus ConeHeight, so a
        // TopHeight of 2 and a ConeHeight of 5 give v from 2 to 7.
        IwPeriodicUVDomain domain = new IwPeriodicUVDomain(new IwVector2d(0, WorkingCommand.TopHeight.InUniversal()),
                                                           new IwVector2d(360, WorkingCommand.TopHeight.InUniversal() + WorkingCommand.ConeHeight.InUniversal()));
        m_cone.AdjustSTEPUVDomain(domain);
        // When this flag is set, the gizmos keep their current placement instead of being snapped
        // back to the cone.
        if (!TurnOffGizmoSnapInPropChange)
        {
            SnapGizmoPlacements();
        }

        base.OnCommandPropChange(sender, propChangeArg);
    }
}

public override void CreateGizmos()
{
    // Flags the failure and creates no gizmos.
    if (SubDExec.CurrentSelection == null)
    {
        ErrorStartingMode = true;
        return;
    }

    ConePlacementGizmo = new TransformGizmo("ConePlacement", Global.OpenContext.GizmoObjContainer, GeomObject, UpdateTransformGizmo);
    ConePlacementGizmo.displayScale = false;

    BottomRadiusGizmo = new RadiusGizmo("ConeBottomRadius", Global.OpenContext.GizmoObjContainer, GeomObject, UpdateChangeRadiusGizmo);
    // The radius gizmos start at the cone's radii; SnapGizmoPlacements then positions all three.
    BottomRadiusGizmo.Radius = m_cone.BottomRadius;

    TopRadiusGizmo = new RadiusGizmo("ConeTopRadius", Global.OpenContext.GizmoObjContainer, GeomObject, UpdateChangeRadiusGizmo);
    TopRadiusGizmo.Radius = m_cone.TopRadius;

	SnapGizmoPlacements();
}

/// <summary>
/// Disposed gizmos are nulled, so a second call does nothing.
/// </summary>
public override void DeleteGizmos()
{
    if (ConePlacementGizmo != null)
    {
        ConePlacementGizmo.Dispose();
        ConePlacementGizmo = null;
    }

    if (TopRadiusGizmo != null)
    {
        TopRadiusGizmo.Dispose();
        TopRadiusGizmo = null;
    }

    if (BottomRadiusGizmo != null)
    {
        BottomRadiusGizmo.Dispose();
        BottomRadiusGizmo = null;
    }
}

public override void SnapGizmoPlacementToSelection()
{
    if (m_cone != null)
    {
        IwAxis2Placement placement = GeomObject.NodePlacement;
        IwAxis2Placement p = new IwAxis2Placement(false);
        double startAngle = 0, endAngle = 0;   //N/A
        // Fills p with the cone's own axis placement; the two angles are not used.
        m_cone.GetCanonical(ref p, ref startAngle, ref endAngle);

        int mouseX = 0, mouseY = 0;
        IwVector3d start = default(IwVector3d), end = default(IwVector3d);
        // Builds a view ray from pixel (0, 0); the sign of its end point against each cone axis
        // picks which gizmo axes to flip toward the viewer.
        Global.ActiveViewport.CreateWorldSpaceRay64((int)mouseX, (int)mouseY, ref start, ref end);

        if (ConePlacementGizmo != null)
        {
            bool invertZ = end.Dot(p.ZAxis) > 0;
            bool invertX = end.Dot(p.XAxis) > 0;
            bool invertY = end.Dot(p.YAxis) > 0;
            ConePlacementGizmo.SetOptimalViewingOrientation(invertX, invertY, invertZ);

            ConePlacementGizmo.NodePlacement = placement;
            // Expresses the cone's placement relative to the node by applying the inverse of the
            // node placement.
            ConePlacementGizmo.LocalPlacement = p.TransformAxis2Placement(placement.Invert());
        }
    }
}

public override void SnapScaleGizmoPlacementToSelection()
{
    if (SubDExec.CurrentSelection != null)
    {
        if (TopRadiusGizmo != null && BottomRadiusGizmo != null)
        {
            // ConePlacementGizmo is read without a null check, so it must exist and already be
            // snapped.
            BottomRadiusGizmo.NodePlacement = ConePlacementGizmo.NodePlacement;
            BottomRadiusGizmo.LocalPlacement = ConePlacementGizmo.LocalPlacement;
            BottomRadiusGizmo.Radius = m_cone.BottomRadius;

            TopRadiusGizmo.NodePlacement = ConePlacementGizmo.NodePlacement;
            IwAxis2Placement p = ConePlacementGizmo.LocalPlacement;
            // Shifts the top gizmo along the cone axis by the height; a height of 5 puts it 5
            // units above the bottom gizmo.
            p.Translate(ConePlacementGizmo.LocalPlacement.ZAxis * m_cone.Height);
            TopRadiusGizmo.LocalPlacement = p;
            TopRadiusGizmo.Radius = m_cone.TopRadius;
        }
    }
}

/// <summary>
/// Each requested move is replaced by the offset from the vertex to the cone point at its stored
/// parameter. For example, a vertex at (1,0,0) whose parameter evaluates to (2,0,0) gets (1,0,0),
/// whatever move was requested.
/// </summary>
public void SnapVerticesToCurve(Dictionary<IwPolyVertex, IwVector3d> transformPoints)
{
    IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
    IwTArray<IwVector3d> vectors = new IwTArray<IwVector3d>();
    IwVector3d v_curve = default(IwVector3d);
    
    foreach (KeyValuePair<IwPolyVertex, IwVector3d> kvp in transformPoints)
    {
        if (WorkingCommand.vertexParameters.ContainsKey(kvp.Key))
        {
            m_cone.EvaluatePoint(WorkingCommand.vertexParameters[kvp.Key], ref v_curve);
            
            vertices.Add(kvp.Key);
            vectors.Add(v_curve - kvp.Key.Point);
        }
        else
        {
            // A vertex with no stored parameter fails the assertion and is left out of the result.
            IwAssert.Fails();
        }
    }

    // The dictionary is rebuilt here because it cannot be changed while being enumerated.
    transformPoints.Clear();
    
    for (int i = 0; i < vertices.Size; i++)
    {
        transformPoints.Add(vertices[i], vectors[i]);
    }
}
}
    }
}
