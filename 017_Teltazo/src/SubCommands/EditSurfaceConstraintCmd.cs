/*
 * Abstract base for commands that move constrained vertices onto their constraint surface. Each
 * vertex in vertexParameters holds a (u, v) surface parameter. ExecuteInternal evaluates the
 * surface constraint there for vertices with a valid Brep constraint attribute. It hands the
 * offsets, keyed by each vertex's first poly edge, to the executive's snapping routine.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.editsurfaceconstraintcmd", 1)]
public abstract class EditSurfaceConstraintCmd : InteractiveSubDCommand 
{
    [NonSerialized]
    public Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
    
    /// <summary>
    /// Surface (u, v) parameter per vertex; only vertices listed here can move. Not serialized.
    /// </summary>
    [NonSerialized]
    public Dictionary<IwPolyVertex, IwVector2d> vertexParameters = new Dictionary<IwPolyVertex, IwVector2d>();
    
    protected EditSurfaceConstraintCmd(SubDExecutive executive) : base(executive)
    {
    }
    
    #region SubDCommand Overrides

    /// <summary>
    /// Runs once thanks to IsDisposed; on explicit disposal both dictionaries are set to null
    /// before base disposal.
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
    /// Example: a vertex at (2,0,0) whose surface evaluates to (2,0,1) at its stored (u, v) gets
    /// the offset (0,0,1).
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        Dictionary<IwPolyEdge, IwVector3d> vertexMovements = new Dictionary<IwPolyEdge, IwVector3d>();

        foreach (var v in SubDExec.ControlMesh.GetPolyVertices())
        {
            if (vertexParameters.ContainsKey(v))
            {
                // Invalid or missing constraint attributes exclude the vertex even if it has a
                // parameter.
                if (v.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute constraintAttr && constraintAttr.IsValid(true))
                {
                    IwVector3d newPoint = default;
                    constraintAttr.SurfaceConstraint.EvaluatePoint(vertexParameters[v], out newPoint);
                    vertexMovements.Add(v.FirstPolyEdge, newPoint - v.Point);
                }
            }
        }
        
        // Vertex positions change only through this call; the loop above only reads.
        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);
        
        return new GeomCommandExecutionResult(
            GeomOperationTypes.Geometry | 
            GeomOperationTypes.Geometry | 
            GeomOperationTypes.Topology
        );
    }

    /// <summary>
    /// Returns Geometry | Topology after OR collapses the repeated flags.
    /// </summary>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        return GeomOperationTypes.Geometry | 
            GeomOperationTypes.Geometry | 
            GeomOperationTypes.Topology |
            GeomOperationTypes.Topology;
    }
    #endregion // SubDCommand Overrides
};
