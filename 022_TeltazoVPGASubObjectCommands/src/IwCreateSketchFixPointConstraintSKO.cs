/*
 * Fixes a sketch vertex at the spot where it sits when the command runs. The first run saves the
 * sketch for Undo, then an IwFixPointConstraint is built from the vertex and its current point.
 * Its ID is kept for Update, which only looks the constraint up.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchFixPointConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_vertID;

        public int ConstraintID { get { return m_constraintID; } }

        public IwCreateSketchFixPointConstraintSKO(int vert)
        {
            m_vertID = vert;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                // The vertex is looked up by ID when the command runs, not when it is constructed.
                IwSketchVertex vert = sketch.GetVertexFromID(m_vertID);
                // The point is read now, so a vertex moved between construction and execution is
                // pinned at its new spot.
                IwSketchConstraint constraint = new IwFixPointConstraint(sketch, vert, vert.Point);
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
            // Update looks up the constraint and returns Success without refreshing the fixed
            // point.
            IwSketchConstraint constraint = sketch.GetConstraintFromID(m_constraintID);
            return IwModelerErrorCodes.Success;
        }
    }
}
