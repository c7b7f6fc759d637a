/*
 * Snaps each control-mesh vertex flagged as constrained to reference geometry back onto that
 * geometry, as one undoable command. ExecuteInternal collects the flagged vertices and deletes
 * those that have no edges. It records the rest in an IwMoveVerticesPMO run on the control mesh,
 * then snaps them with the executive's constraint flag forced on. UndoInternal asks that same PMO
 * to undo its work on the control mesh.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [System.Serializable()]
    public class IwSnapAllVerticesToReferenceGeometry : SubDCommand
    {
        /// <summary>
        /// Created by ExecuteInternal and kept for UndoInternal; it is disposed with the command.
        /// </summary>
        private IwMoveVerticesPMO m_move;

        public IwSnapAllVerticesToReferenceGeometry(SubDExecutive executive)
            : base(executive)
        {

        }

        #region Destructor

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_move != null)
                    {
                        m_move.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        #endregion

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            Teltazo.SolidsSharp.Polygon.IwPolyBrep pBrep = SubDExec.ControlMesh;

            // Each entry is keyed by a vertex's EdgeList with a zero vector, and the same
            // dictionary feeds both the move PMO and the snap call.
            Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, Teltazo.SolidsSharp.Core.IwVector3d> snapVerts =
                new Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, Teltazo.SolidsSharp.Core.IwVector3d>();

            foreach (Teltazo.SolidsSharp.Polygon.IwPolyVertex pVert in pBrep.GetPolyVertices())
            {
                if (pVert.IsConstrainedToReference)
                {
                    // A vertex with no edge list belongs to no face, so it is removed rather than
                    // snapped; a vertex that is already disposed does not take this branch.
                    if (pVert.EdgeList == null && !pVert.IsDisposed)
                    {
                        // Delete points that are not connected to any faces.
                        pBrep.DeleteStandalonePolyVertex(pVert);
                    }
                    else
                    {
                        Teltazo.SolidsSharp.Core.IwVector3d tempVect = new IwVector3d(0);
                        snapVerts.Add(pVert.EdgeList, tempVect);
                    }
                }
            }

            // The PMO runs on the same key set before the snap, and UndoInternal later undoes the
            // control mesh through it.
            m_move = new IwMoveVerticesPMO(snapVerts, false);
            m_move.ExecuteCommand(SubDExec.ControlMesh);

            // Enforce reference constraints!
            bool wasConstrainedToReferenceGeometry = SubDExec.IsConstrainedToReferenceGeometry;
            // The executive flag is turned on only for the duration of the snap and then set back
            // to its earlier value, so the snap runs whatever the user's setting is.
            SubDExec.IsConstrainedToReferenceGeometry = true;
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(snapVerts);
            SubDExec.IsConstrainedToReferenceGeometry = wasConstrainedToReferenceGeometry;

            Invalidate(ValidationTypes.Display);
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        public override AbstractSubObjectCommand Copy()
        {
            IwSnapAllVerticesToReferenceGeometry copyCmd = new IwSnapAllVerticesToReferenceGeometry(SubDExec);
            return copyCmd;
        }

        /// <summary>
        /// If ExecuteInternal never created m_move, this raises an assertion message and returns
        /// None. Otherwise it undoes the move PMO on the control mesh and returns All.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            {
                if (m_move == null)
                {
                    Teltazo.SolidsSharp.Core.IwAssert.Message("Error: No undo information found for snap undo.");
                    return GeomOperationTypes.None;
                }
                m_move.Undo(SubDExec.ControlMesh);
                return GeomOperationTypes.All;
            }
        }


        public override string GetName()
        {
            {
                return Resources.Strings.CommandLabels.SnapToReferenceGeometry;
            }
        }
    }
}
