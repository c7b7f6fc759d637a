/*
 * Holds two constraint IDs and a value for an equal-value operation. Unlike the other commands
 * here, it sits in the Teltazo.SubCommands namespace. Running it only saves the sketch to the undo
 * stream on the first run and creates no constraint. Undo restores that saved sketch, and Update
 * looks up the first constraint without changing it.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SubCommands
{
    [Serializable]
    public class IwCreateSketchEqualValueConstraintSKO : IwSketchingOperation
    {
        private int m_constraint0ID, m_constraint1ID;
        private double m_value;

        /// <summary>
        /// Both IDs can be set after construction, so a caller can point the command at other
        /// constraints before it runs.
        /// </summary>
        public int Constraint0ID { get { return m_constraint0ID; } set { m_constraint0ID = value; } }

        public int Constraint1ID { get { return m_constraint1ID; } set { m_constraint1ID = value; } }
        public double Value { get { return m_value; } set { m_value = value; } }

        public IwCreateSketchEqualValueConstraintSKO(int constraint0, int constraint1,double value)
        {
            m_constraint0ID = constraint0;
            m_constraint1ID = constraint1;
            m_value = value;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            // The sketch is only saved here and is not otherwise changed.
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Undo(IwSketch sketch)
        {
            UpdateSketchFromUndoStream(sketch);
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwSketch sketch)
        {
            // Only Constraint0ID is looked up, and the stored Value is not applied.
            IwSketchConstraint constraint = sketch.GetConstraintFromID(m_constraint0ID);
            return IwModelerErrorCodes.Success;
        }
    }
}
