/*
 * Adds an angle-style constraint between one or two sketch edges as an undoable sketching
 * operation. The first run of ExecuteCommandInternal saves the sketch to the undo stream, then
 * builds an IwSketchConstraint of the caller-set type and records its UniqueId. Update later finds
 * that constraint through the sketch by this ID and writes the current Value to it, and Undo
 * restores the saved sketch.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchAngleConstraintSKO : IwSketchingOperation
    {
        /// <summary>
        /// This field is not serialized and has no initializer here, so the caller sets the type
        /// before the command runs.
        /// </summary>
        [NonSerialized]
        public IwConstraintType constraintType;
        private double m_value;
        private int m_constraintID;
        private int m_id0, m_id1;

        public int ConstraintID { get { return m_constraintID; } }

        public double Value { get { return m_value; } set { m_value = value; } }

        public IwCreateSketchAngleConstraintSKO(int id0, int id1, double value)
        {
            m_value = value;
            m_id0 = id0;
            m_id1 = id1;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // The sketch is saved only on the first run, so a later re-run keeps the pre-command
            // state for Undo.
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            // Both IDs at -1 means no edge was given. The sketch has already been saved when
            // UnknownError is returned.
            if(m_id0 == -1 && m_id1 == -1)
                return IwModelerErrorCodes.UnknownError;
            IwSketchConstraint constraint;
            // When only id1 is -1, the single-edge overload is used. Every other combination of
            // IDs goes to the two-edge overload.
            if (m_id0 > -1 && m_id1 == -1)
            {
                constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_id0), m_value);
            }
            else
                constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_id0), sketch.GetEdgeFromID(m_id1), m_value);
            m_constraintID = constraint.UniqueId;
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            // This needs a prior run of ExecuteCommandInternal so that m_constraintID names a
            // constraint in the sketch.
            sketch.GetConstraintFromID(m_constraintID).Value = this.Value;
            return IwModelerErrorCodes.Success;
        }
    }
}
