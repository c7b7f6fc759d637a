/*
 * Moves the end points of one control-mesh edge onto the end points of another, either end to end
 * or crosswise, as an undoable SubD command. Both edges are stored by unique id and resolved again
 * on each execution. The vertex move is kept as an IwMoveVerticesPMO so that undo can reverse it.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.snapedgescmd")]
public class SnapEdgesCmd : SubDCommand
{
    public static string GetCommandName() { return "Snap Edges"; }
    public static string GetToolTip() { return "Snaps one edge to align with another edge. [SubD command: requires two selected edges]"; }
    public static Uri GetURI24Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/snapEdges_32.png"); }
    public static Uri GetURI32Resource() { return new Uri("avares://PowerSurfacingStudio/Resources/SubD/snapEdges_32.png"); }

    [field: PersistedField(1)]
    private int EdgeToMove { get; set; }
    [field: PersistedField(2)]
    private int SnapToEdge { get; set; }
    /// <summary>
    /// True pairs start with start and end with end. False pairs each end with the other edge's
    /// opposite end.
    /// </summary>
    [field: PersistedField(3)]
    private bool SameOrientation { get; set; }

    /// <summary>
    /// Stays null until an execution finds both edges. Undo reads it to reverse the move.
    /// </summary>
    [field: PersistedField(4)]
    private IwMoveVerticesPMO MoveOperation { get; set; }

    public SnapEdgesCmd(SubDExecutive executive) : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing)
            {
                MoveOperation?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public SnapEdgesCmd(SubDExecutive executive, IwPolyEdge edgeToMove, IwPolyEdge snapToEdge, bool sameOrientation) : base(executive) 
    {
        EdgeToMove = edgeToMove.UniqueId;
        SnapToEdge = snapToEdge.UniqueId;
        SameOrientation = sameOrientation;
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        var e1 = SubDExec.ControlMesh.IDMappersGetPolyEdge(EdgeToMove);
        var e2 = SubDExec.ControlMesh.IDMappersGetPolyEdge(SnapToEdge);
        Dictionary<IwPolyEdge, IwVector3d> movements = new();

        // If either id no longer resolves, nothing moves, yet the same geometry and topology
        // result is still returned.
        if(e1 != null && e2 != null)
        {
            IwVector3d e1ToE2V1 = new(0, 0, 0);
            IwVector3d e1ToE2V2 = new(0, 0, 0);

            // Example: e1 runs from (0,0,0) to (1,0,0) and e2 from (0,1,0) to (1,1,0). Same
            // orientation gives offsets (0,1,0) and (0,1,0). Otherwise the offsets are (1,1,0) for
            // e1's start and (-1,1,0) for its end.
            if (SameOrientation)
            {
                e1ToE2V1 = e2.StartPoint - e1.StartPoint;
                e1ToE2V2 = e2.EndPoint - e1.EndPoint;
            }
            else
            {
                e1ToE2V1 = e2.EndPoint - e1.StartPoint;
                e1ToE2V2 = e2.StartPoint - e1.EndPoint;
            }

            // The movement map is keyed by edges. e1 carries the start-point offset, and the
            // end-point offset goes on e1.Radial, or on e1.CCWPolyEdge when there is no radial
            // edge. With neither, only the first entry is made.
            movements.Add(e1, e1ToE2V1);

            if (e1.Radial != null)
            {
                movements.Add(e1.Radial, e1ToE2V2);
            }
            else if (e1.CCWPolyEdge != null)
            {
                movements.Add(e1.CCWPolyEdge, e1ToE2V2);
            }

            MoveOperation = new IwMoveVerticesPMO(movements, false);
            MoveOperation.ExecuteCommand(SubDExec.ControlMesh);

            // Vertices are snapped to the reference or symmetry plane after the move, using the
            // same movement map.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(movements);
        }
        
        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
    }

    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
    {
        // Without a stored move operation, undo changes nothing.
        MoveOperation?.Undo(SubDExec.ControlMesh);
        return GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
    }

    
    public override string GetTypeName() { return GetCommandName(); }
    public override Uri GetURI() { return GetURI32Resource(); }
    public override bool IsGeometricOnly { get { return true; } }
    public override string GetName()
    {
        return "Snap Edges";
    }
}
