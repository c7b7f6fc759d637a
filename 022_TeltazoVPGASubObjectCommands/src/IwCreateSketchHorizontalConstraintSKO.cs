/*
 * Makes a horizontal constraint either on one edge or between two vertices, depending on which
 * constructor was used. Each constructor leaves the other input at its default, and execution
 * picks the path by the number of vertex IDs. The first run saves the sketch, Undo restores it,
 * and Update only looks up the constraint.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchHorizontalConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_edgeID;
        /// <summary>
        /// This field is private and keeps the fixed type k_Horizontal.
        /// </summary>
        IwConstraintType constraintType = IwConstraintType.k_Horizontal;
        /// <summary>
        /// The list starts empty, so an instance built from an edge takes the edge branch.
        /// </summary>
        private IwTArray<int> m_vertIDs = new IwTArray<int>();
        public int ConstraintID { get { return m_constraintID; } }
        public int EdgeID { get { return m_edgeID; } set { m_edgeID = value; } }
        public IwTArray<int> VertIDs { get { return m_vertIDs; } set { m_vertIDs = value; } }
        public IwCreateSketchHorizontalConstraintSKO(int edge)
        {
            m_edgeID = edge;
        }

        /// <summary>
        /// With this constructor, m_edgeID stays at 0.
        /// </summary>
        public IwCreateSketchHorizontalConstraintSKO(IwTArray<int> verts)
        {
            m_vertIDs = verts;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                IwSketchConstraint constraint;
                // Only exactly two vertex IDs select the two-vertex form. Any other count,
                // including one, falls to the edge form using m_edgeID.
                if (m_vertIDs.Size == 2)
                    constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetVertexFromID(m_vertIDs[0]), sketch.GetVertexFromID(m_vertIDs[1]), 0);
                else
                    constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_edgeID), 0);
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
