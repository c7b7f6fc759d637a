/*
 * Makes two sketch edges tangent using the k_TangentCircles type. The first run saves the sketch
 * to the undo stream, then the constraint is built from both edges and its UniqueId is stored.
 * Undo restores the saved sketch, and Update looks up the constraint without changing it.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchTangentConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_edge0ID, m_edge1ID;

        public int ConstraintID { get { return m_constraintID; } }

        /// <summary>
        /// Both edge IDs can be set after construction and are read only when the command runs.
        /// </summary>
        public int Edge0ID { get { return m_edge0ID; } set { m_edge0ID = value; } }

        public int Edge1ID { get { return m_edge1ID; } set { m_edge1ID = value; } }

        /// <summary>
        /// This field is private and keeps the fixed type k_TangentCircles.
        /// </summary>
        IwConstraintType constraintType = IwConstraintType.k_TangentCircles;

        public IwCreateSketchTangentConstraintSKO(int edge0, int edge1)
        {
            m_edge0ID = edge0;
            m_edge1ID = edge1;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                // The edges are passed in the order Edge0ID then Edge1ID, with a value argument of
                // 0.
                IwSketchConstraint constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_edge0ID), sketch.GetEdgeFromID(m_edge1ID), 0);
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
