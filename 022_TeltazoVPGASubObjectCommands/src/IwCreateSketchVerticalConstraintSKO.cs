/*
 * Makes a vertical constraint either on one edge or between two vertices, depending on which
 * constructor was used. The path is chosen when the command runs, by whether the vertex list is
 * empty. The first run saves the sketch, Undo restores it, and Update only looks up the
 * constraint.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreateSketchVerticalConstraintSKO : IwSketchingOperation
    {
        private int m_constraintID;
        private int m_edgeID;
        /// <summary>
        /// This field is private and keeps the fixed type k_Vertical.
        /// </summary>
        IwConstraintType constraintType = IwConstraintType.k_Vertical;
        /// <summary>
        /// The list starts empty, so an instance built from an edge takes the edge branch.
        /// </summary>
        private IwTArray<int> m_vertIDs = new IwTArray<int>();
        public int ConstraintID { get { return m_constraintID; } }
        public int EdgeID { get { return m_edgeID; } set { m_edgeID = value; } }
        public IwTArray<int> VertIDs { get { return m_vertIDs; } set { m_vertIDs = value; } }
        public IwCreateSketchVerticalConstraintSKO(int edge)
        {
            m_edgeID = edge;
        }

        /// <summary>
        /// With this constructor, m_edgeID stays at 0.
        /// </summary>
        public IwCreateSketchVerticalConstraintSKO(IwTArray<int> verts)
        {
            m_vertIDs = verts;
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(IwSketch sketch)
        {
            if (this.MemStream == null)
                WriteSketchToUndoStream(sketch);
            {
                IwSketchConstraint constraint;
                // This test checks for an empty list, unlike the horizontal command, which checks
                // for exactly two. Any non-empty list reads entries 0 and 1, so one vertex is not
                // enough, and entries past the second are ignored.
                if (m_vertIDs.Size == 0)
                    constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetEdgeFromID(m_edgeID), 0);
                else
                    constraint = new IwSketchConstraint(constraintType, sketch, sketch.GetVertexFromID(m_vertIDs[0]), sketch.GetVertexFromID(m_vertIDs[1]), 0);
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
