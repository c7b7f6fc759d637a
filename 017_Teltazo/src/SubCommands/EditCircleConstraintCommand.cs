/*
 * Moves control-mesh vertices that carry a valid Brep constraint onto points along their
 * constraint curve. A vertex moves only if vertexParameters holds a curve parameter for it.
 * ExecuteInternal evaluates the curve at that parameter and records the offset from the vertex's
 * current position, keyed by the vertex's first poly edge. It then passes all offsets to the
 * executive's snapping routine in one call. The radius, tangency type and angle are kept in the
 * base class's named value store rather than in fields.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable] 
[PersistedContract("psiw.subcommands.editcircleconstraintcommand", 1)] 
public class EditCircleConstraintCommand: InteractiveSubDCommand
{
    /// <summary>
    /// Read and written through the base value store under the key "CircleRadius", so the value
    /// lives with the other named command values.
    /// </summary>
    public Distance CircleRadius
    {
        get => GetValue<Distance>(nameof(CircleRadius));
        set => SetValue(nameof(CircleRadius), value);
    }
    
    public OneOffConstraintType TangencyConstraint
    {
        get => GetValue<OneOffConstraintType>(nameof(TangencyConstraint));
        // ReSharper disable once UnusedMember.Global
        set => SetValue(nameof(TangencyConstraint), value);
    }
    
    public Angle TangencyAngle
    {
        get => GetValue<Angle>(nameof(TangencyAngle));
        set => SetValue(nameof(TangencyAngle), value);
    }
    
    #region SubDCommand Overrides
    public override string GetTypeName()
    {
        return "Hinge Faces";
    }

    public override Uri GetURI()
    {
        return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Hinge_24.png");
    }

    /// <summary>
    /// Excluded from serialization, so it is not saved with the command; Dispose sets it to null.
    /// </summary>
    [NonSerialized]
    public Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
    
    /// <summary>
    /// Curve parameter per vertex. ExecuteInternal looks only at vertices that appear here; the
    /// rest of the mesh is left out of the movement set.
    /// </summary>
    [NonSerialized]
    public Dictionary<IwPolyVertex, double> vertexParameters = new Dictionary<IwPolyVertex, double>();
    
    public EditCircleConstraintCommand(SubDExecutive executive) : base(executive)
    {
        PropertyChanged += OnPropertyChange;
    }

    private void OnPropertyChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
    }

    /// <summary>
    /// The IsDisposed guard makes repeat calls do nothing. The dictionaries are dropped only on
    /// explicit disposal, and base disposal runs inside the same guard.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                if (vertexMovements != null)
                {
                    vertexMovements = null;
                }
                if (vertexParameters != null)
                {
                    vertexParameters = null;
                }
            }
            
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Example: a vertex at (0,0,0) with parameter 0.5, whose curve evaluates to (1,0,0) at 0.5,
    /// contributes the offset (1,0,0) under its first poly edge.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();

        foreach (var v in SubDExec.ControlMesh.GetPolyVertices())
        {
            if (vertexParameters.ContainsKey(v))
            {
                // Vertices without an attribute, or whose attribute fails IsValid(true), are
                // skipped even when they have a stored parameter.
                if (v.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute constraintAttr && constraintAttr.IsValid(true))
                {
                    IwVector3d newPoint = default;
                    constraintAttr.CurveConstraint.EvaluatePoint(vertexParameters[v], out newPoint);
                    // Dictionary.Add throws if two vertices yield the same first poly edge.
                    vertexMovements.Add(v.FirstPolyEdge, newPoint - v.Point);
                }
            }
        }
        
        // Nothing above changes vertex positions; the collected offsets take effect only through
        // this call.
        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);
        
        // Repeated flags collapse under OR, so the result reports Geometry | Topology.
        return new GeomCommandExecutionResult(
            GeomOperationTypes.Geometry | 
            GeomOperationTypes.Geometry | 
            GeomOperationTypes.Topology
        );
    }

    /// <summary>
    /// Reports Geometry | Topology; the duplicated flags add nothing under OR.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        return GeomOperationTypes.Geometry | 
            GeomOperationTypes.Geometry | 
            GeomOperationTypes.Topology |
            GeomOperationTypes.Topology;
    }
    #endregion // SubDCommand Overrides
}
