/*
 * Makes an equality constraint between two sketch edges. The first run saves the sketch to the
 * undo stream, which Undo restores. The new constraint's UniqueId is stored, and Update only looks
 * the constraint up.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchEqualConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_id0, m_id1;

        public int ConstraintID { get { return m_constraintID; } }

        /// <summary>
        /// Defaults to equal lines. The field is public and not serialized, so a caller may switch
        /// the type before the command runs.
        /// </summary>
        [NonSerialized]
        public IwConstraintType constraintType = IwConstraintType.k_EqualLines;

        public IwCreateSketchEqualConstraintSKO(int id0, int id1)
        {
            m_id0 = id0;
            m_id1 = id1;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                // The edges are passed in the order of the IDs given to the constructor, with a
                // value argument of 0.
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
            // Update looks up the constraint by its stored ID and returns Success without changing
            // it.
            IwSketchConstraint constraint = sketch.GetConstraintFromID(m_constraintID);
            return IwModelerErrorCodes.Success;
        }
    }
}
