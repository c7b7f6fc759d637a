using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands;

/// <summary>
/// Sets Reference Mesh Constraint all selected vertices.
/// 
/// We also call this "shrink wrap"
/// </summary>
/// <seealso cref="TopoRemoveReferenceMeshConstraint"/>
[PersistedContract("psiw.subcommands.toposetreferencemeshconstraint", 1)]
[Serializable]
public class TopoSetReferenceMeshConstraint : SubDCommand {
    /// <summary>
    /// Sets the reference constraint.
    /// </summary>
    [PersistedField(1)]
    IwConstraintToReferenceMeshPMO m_setReferenceConstraintCMD;

    /// <summary>
    /// Moves the vertices
    /// </summary>
    [PersistedField(2)]
    IwMoveVerticesPMO m_moveVertsPMO;

    /// <summary>
    /// Initializes a new instance of the <see cref="TopoSetReferenceMeshConstraint"/> class.
    /// </summary>
    /// <param name="executive">The executive.</param>
    public TopoSetReferenceMeshConstraint(SubDExecutive executive) : base(executive) {
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing) {
        if (!IsDisposed) {
            if (disposing) {
                m_setReferenceConstraintCMD?.Dispose();
                m_moveVertsPMO?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Snaps the vertices to reference.
    /// </summary>
    /// <param name="vertices">The vertices.</param>
    /// <param name="inputSubDExec">The input sub d exec.</param>
    /// <param name="newMoveVertPMO">The new move vertex pmo.</param>
    public static void SnapVerticesToReference(IwTArray<IwPolyVertex> vertices, SubDExecutive inputSubDExec, out IwMoveVerticesPMO newMoveVertPMO) {
        // Keyed by each vertex's EdgeList, so two vertices sharing that edge would make Add throw
        // on the duplicate key.
        Dictionary<IwPolyEdge, IwVector3d> draggedVertexMap = new();
        for (int i = 0; i < vertices.Size; i++) {
            IwPolyVertex vertex = vertices[i];
            // A vertex with no EdgeList cannot be keyed, so it is reported and left out of both
            // the move and the snap.
            if (vertex.EdgeList != null) {
                draggedVertexMap.Add(vertex.EdgeList, new IwVector3d(0, 0, 0));
            } else {
                IwAssert.Message("Shell Vertex Found in List of Vertices");
            }
        }

        // Every offset is zero: this records the start positions so the snap that follows can be
        // undone through this PMO.
        newMoveVertPMO = new IwMoveVerticesPMO(draggedVertexMap, false/*add to stack*/);

        // Must run before the snap so the recorded positions are the ones from before snapping.
        newMoveVertPMO.ExecuteCommand(inputSubDExec.ControlMesh);

        inputSubDExec.SnapVerticesToReferenceOrSymmetryPlane(draggedVertexMap);
    }

    /// <summary>
    /// Execution Internal
    /// </summary>
    /// <returns>GeomCommandExecutionResult.</returns>
    protected override GeomCommandExecutionResult ExecuteInternal() {
        SubDExec.Invalidate(ValidationTypes.Geometry);
        SubDExec.Invalidate(ValidationTypes.Geometry);

        // Read up front; the snap below runs only when this mode is on, whether or not a
        // constraint was set.
        bool isConstrainedToReferenceGeometry = SubDExec.IsConstrainedToReferenceGeometry; // if shrink wrap mode is turned on make sure controll verts move accordingly.

        IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();

        // constrain the vertices
        if (SubDExec.ReferenceGeometry != null) {
            // Runs only when reference geometry exists, so m_setReferenceConstraintCMD can stay
            // null and Undo has to tolerate that.
            m_setReferenceConstraintCMD = new IwConstraintToReferenceMeshPMO(selectedVertices);
            m_setReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
        }

        // snap the vertices
        if (isConstrainedToReferenceGeometry) {
            SnapVerticesToReference(selectedVertices, SubDExec, out IwMoveVerticesPMO newMoveVertPMO);
            m_moveVertsPMO = newMoveVertPMO;
        }

        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
    }

    /// <summary>
    /// Undoes this instance.
    /// </summary>
    /// <param name="change">The change.</param>
    /// <returns>GeomOperationTypes.</returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
        // Undo goes in reverse order: the snap movement first, then the constraint.
        m_moveVertsPMO?.Undo(SubDExec.ControlMesh);
        m_setReferenceConstraintCMD?.Undo(SubDExec.ControlMesh);

        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry;
    }

    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <returns>The name.</returns>
    public override string GetName() {
        return "Constrain";
    }
}
