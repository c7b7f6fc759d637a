/*
 * Sets the horizontal distance between two sketch vertices, with a placement point. The first run
 * saves the sketch to the undo stream. Execution then builds an IwHVOffsetConstraint of type
 * k_HorizontalPointPointDistance from the two vertices, the placement and the value, and keeps its
 * UniqueId. Update writes the current Value to that constraint, and Undo restores the saved
 * sketch.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchHorizontalOffsetConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_vertID0;
        private int m_vertID1;
        /// <summary>
        /// This is handed to the constraint as its placement. No property exposes it, so it is
        /// fixed at construction.
        /// </summary>
        private IwVector3d m_placement;
        public int ConstraintID { get { return m_constraintID; } }

        private double m_value;
        public double Value { get { return m_value; } set { m_value = value; } }

        public IwCreateSketchHorizontalOffsetConstraintSKO(int vertid0,int vertid1, double value, IwVector3d place)
        {
            m_vertID0 = vertid0;
            m_vertID1 = vertid1;
            m_value = value;
            m_placement = place;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                IwSketchConstraint constraint;
                // The horizontal direction comes only from this type argument, which is passed to
                // the offset constraint class.
                IwConstraintType type = IwConstraintType.k_HorizontalPointPointDistance;
                IwSketchVertex vert0 = sketch.GetVertexFromID(m_vertID0);
                IwSketchVertex vert1 = sketch.GetVertexFromID(m_vertID1);
                constraint = new IwHVOffsetConstraint(sketch, vert0, vert1, m_placement, type, m_value);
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
            IwSketchConstraint constraint = sketch.GetConstraintFromID(m_constraintID);
            // The value is written as it stands, so a negative Value reaches the constraint
            // unchanged. The dimension command writes the absolute value instead.
            constraint.Value = this.Value;
            return IwModelerErrorCodes.Success;
        }
    }
}
