using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands;

/// <summary>
/// Removes Reference Mesh Constraint from all vertices.
/// </summary>
/// <seealso cref="TopoSetReferenceMeshConstraint"/>
[PersistedContract("psiw.subcommands.toporemoveallreferencemeshconstraint", 1)]
[Serializable]
public class TopoRemoveAllReferenceMeshConstraint : SubDCommand {
    /// <summary>
    /// Removes reference constraint
    /// </summary>
    [PersistedField(1)]
    IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;

    /// <summary>
    /// Initializes a new instance of the <see cref="TopoRemoveAllReferenceMeshConstraint"/> class.
    /// </summary>
    /// <param name="executive">The executive.</param>
    public TopoRemoveAllReferenceMeshConstraint(SubDExecutive executive) : base(executive) {
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing) {
        if (!IsDisposed) {
            if (disposing) {
                m_removeReferenceConstraintCMD?.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Execution Internal
    /// </summary>
    /// <returns>GeomCommandExecutionResult.</returns>
    protected override GeomCommandExecutionResult ExecuteInternal() {
        SubDExec.Invalidate(ValidationTypes.Geometry);
        SubDExec.Invalidate(ValidationTypes.Geometry);

        // Every mesh vertex is used, whatever the selection is.
        IwTArray<IwPolyVertex> selectedVertices = SubDExec.ControlMesh.GetPolyVertices();

        // remove the constraint from the vertices
        m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(selectedVertices);
        // Unlike the selection-based command, this one leaves the reference-mesh tweak table as it
        // is.
        m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);

        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
    }

    /// <summary>
    /// Undoes this instance.
    /// </summary>
    /// <param name="change">The change.</param>
    /// <returns>GeomOperationTypes.</returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
        // m_removeReferenceConstraintCMD is always set by Execute, so Undo does not check it for
        // null.
        m_removeReferenceConstraintCMD.Undo(SubDExec.ControlMesh);

        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry;
    }

    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <returns>The name.</returns>
    public override string GetName() {
        return "Unconstrain";
    }
}
