/*
 * Ties a vertex to an edge with a point-to-edge coincidence constraint whose value is 0.5. The
 * first run saves the sketch for Undo, and the constraint's UniqueId is stored. Update only looks
 * the constraint up.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchMidPointConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_vertID, m_edgeID;

        public int ConstraintID { get { return m_constraintID; } }

        /// <summary>
        /// The point-on command uses this same type for one vertex, but passes 0 rather than 0.5.
        /// </summary>
        IwConstraintType constraintType = IwConstraintType.k_CoincidentPointEdge;

        public IwCreateSketchMidPointConstraintSKO(int vert, int edge)
        {
            m_vertID = vert;
            m_edgeID = edge;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                // The vertex comes first and the edge second, both looked up when the command
                // runs.
                IwSketchConstraint constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetVertexFromID(m_vertID), sketch.GetEdgeFromID(m_edgeID), .5);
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
