/*
 * Puts a vertex on another vertex or on an edge. Two vertex IDs make the points coincident, and
 * the edge ID is then ignored. Any other count places only the first vertex on the edge. The first
 * run saves the sketch for Undo, and the UniqueId is kept. Update only looks the constraint up.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchPointOnConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_edgeID;
        /// <summary>
        /// This field has no initializer, so the list given to the constructor must be non-null
        /// because its Size is read when the command runs.
        /// </summary>
        private IwTArray<int> m_vertIDs;
        public int ConstraintID { get { return m_constraintID; } }
        public int EdgeID { get { return m_edgeID; } set { m_edgeID = value; } }
        public IwTArray<int> VertIDs { get { return m_vertIDs; } set { m_vertIDs = value; } }

        public IwCreateSketchPointOnConstraintSKO(IwTArray<int> verts, int edge)
        {
            m_vertIDs = verts;
            m_edgeID = edge;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                IwSketchConstraint constraint;
                // Exactly two IDs give coincident points. Any other count uses only m_vertIDs[0]
                // with the edge, so at least one vertex is needed.
                if (m_vertIDs.Size == 2)
                    constraint = new IwSketchConstraint(IwConstraintType.k_CoincidentPoints, sketch, sketch.GetVertexFromID(m_vertIDs[0]), sketch.GetVertexFromID(m_vertIDs[1]), 0);
                else
                    constraint = new IwSketchConstraint(IwConstraintType.k_CoincidentPointEdge, sketch, sketch.GetVertexFromID(m_vertIDs[0]), sketch.GetEdgeFromID(m_edgeID), 0);
                m_constraintID = constraint.UniqueId;
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            // Update looks up the constraint and returns Success without changing it.
            IwSketchConstraint constraint = sketch.GetConstraintFromID(m_constraintID);
            return IwModelerErrorCodes.Success;
        }
    }
}
