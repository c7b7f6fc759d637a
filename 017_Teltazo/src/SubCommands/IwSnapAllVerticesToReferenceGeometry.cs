/*
 * Snaps every reference-constrained vertex of the control mesh onto the reference geometry as one
 * undoable step. ExecuteInternal walks all mesh vertices, deletes constrained ones that have no
 * edges, and records the rest with zero offsets. It runs a move object with those entries on the
 * control mesh, keeps it in m_move for undo, and then asks the executive to snap the same entries.
 * UndoInternal replays m_move, so ExecuteInternal must run first.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.iwsnapallverticestoreferencegeometry", 1)]
    public class IwSnapAllVerticesToReferenceGeometry : SubDCommand
    {
        // persistable member variables

        [PersistedField(1)] IwMoveVerticesPMO m_move;

        #region Constructors

        public IwSnapAllVerticesToReferenceGeometry(SubDExecutive executive)
            : base(executive)
        {
        }

        #endregion Constructors

        #region Method Overrides

        protected override void Dispose(bool disposing)
        {
            // The IsDisposed guard turns a second Dispose call into a no-op, so the owned move
            // object is not disposed twice.
            if (!IsDisposed) // if your memory explicitly allocated then check this way
            {
                if (disposing)
                {
                    m_move?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected  override GeomCommandExecutionResult ExecuteInternal()
        {
            IwPolyBrep mesh = SubDExec.ControlMesh;
            Dictionary<IwPolyEdge, IwVector3d> moveVertices = new Dictionary<IwPolyEdge, IwVector3d>();
            foreach (IwPolyVertex vertex in mesh.GetPolyVertices())
            {
                if (vertex.IsConstrainedToReference)
                {

                    // A vertex that is already disposed and has no edges is skipped rather than
                    // deleted again.
                    if (vertex.EdgeList == null && !vertex.IsDisposed)
                    {
                        //It has no edges.  Make sure to delete it.
                        mesh.DeleteStandalonePolyVertex(vertex);
                    }
                    else if (vertex.EdgeList != null)
                    {
                        // A zero offset lists the entry for the move and the snap without
                        // displacing anything in the move itself.
                        moveVertices.Add(vertex.EdgeList, new IwVector3d(0, 0, 0));
                    }
                }
            }
            m_move = new IwMoveVerticesPMO(moveVertices, false);
            m_move.ExecuteCommand(SubDExec.ControlMesh);
            // The executive flag reads true only during the snap call and is then restored to its
            // prior value, so the setting is unchanged afterwards.
            bool isConstrained = SubDExec.IsConstrainedToReferenceGeometry;
            SubDExec.IsConstrainedToReferenceGeometry = true;
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveVertices);
            SubDExec.IsConstrainedToReferenceGeometry = isConstrained;
            return new GeomCommandExecutionResult((GeomOperationTypes)31);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // m_move is null until ExecuteInternal runs. Undo before that asserts and reports no
            // operation instead of touching the mesh.
            if (m_move == null)
            {
                IwAssert.Message("Error: No undo information found for snap undo.");
                return GeomOperationTypes.None;
            }
            m_move.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes)15;
        }

        public override string GetName()
        {
            return "Snap to Mesh";
        }

        #endregion Method Overrides
    }
}
