/*
 * Makes two sketch edges perpendicular. The first run saves the sketch for Undo, then builds an
 * IwSketchConstraint of the caller's type (k_PerpendicularLines by default) from both edges and
 * stores its UniqueId. Update only looks the constraint up.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchPerpendicularConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_id0, m_id1;

        public int ConstraintID { get { return m_constraintID; } }

        [NonSerialized]
        public IwConstraintType constraintType = IwConstraintType.k_PerpendicularLines;

        public IwCreateSketchPerpendicularConstraintSKO(int id0, int id1)
        {
            m_id0 = id0;
            m_id1 = id1;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                // Both edges are looked up by ID when the command runs, with a value argument of
                // 0.
                IwSketchConstraint constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_id0), sketch.GetEdgeFromID(m_id1), 0);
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
