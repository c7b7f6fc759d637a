/*
 * Puts a length constraint on a single sketch edge. The first run saves the sketch, then creates
 * an IwSketchConstraint of the caller's type (k_Length by default) from the edge and value. The
 * UniqueId is stored so Update can write a changed Value, and Undo restores the saved sketch.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchLengthConstraintSKO : IwSketchingOperation
    {
        private double m_value;
        private int m_constraintID;
        private int m_id;

        public int ConstraintID { get { return m_constraintID; } }

        public double Value { get { return m_value; } set { m_value = value; } }

        /// <summary>
        /// This field is public and not serialized. A caller may change the type before the command
        /// runs.
        /// </summary>
        [NonSerialized]
        public IwConstraintType constraintType = IwConstraintType.k_Length;

        public IwCreateSketchLengthConstraintSKO(int id, double value)
        {
            m_value = value;
            m_id = id;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                // The edge is looked up by m_id when the command runs.
                IwSketchConstraint constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_id), m_value);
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
            // The stored ID must come from a prior run, and Value is written without taking its
            // absolute value.
            sketch.GetConstraintFromID(m_constraintID).Value = this.Value;
            return IwModelerErrorCodes.Success;
        }
    }
}
