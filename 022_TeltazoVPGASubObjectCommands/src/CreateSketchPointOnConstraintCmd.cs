/*
 * Adds a point-on constraint that places a list of vertices on one edge of the executive's sketch,
 * through an IwCreateSketchPointOnConstraintSKO. The vertex IDs and the edge ID come from the
 * constructor. ExecuteInternal builds the operation from both and runs it, and UpdateInPlace
 * re-applies it while it is held. UndoInternal reverses the operation and clears it, so it needs a
 * prior execute.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreateSketchPointOnConstraintCmd : AbstractSketchingCmd
    {
        #region Command Parameter
        public int EdgeID
        {
            get
            {
                return m_edgeID;
            }
            set
            {
                m_edgeID = value;
            }
        }
        public IwTArray<int> VertIDs
        {
            get
            {
                return m_vertIDs;
            }
            set
            {
                m_vertIDs = value;
            }
        }

        #endregion

        private int m_edgeID;
        private IwTArray<int> m_vertIDs;
        /// <summary>
        /// Held from execute until undo; null means there is nothing to re-apply.
        /// </summary>
        private IwCreateSketchPointOnConstraintSKO m_createSketchPointOnConstraintSKO; // the real work

        public CreateSketchPointOnConstraintCmd(SketchExecutive executive, IwTArray<int> verts, int edge)
            : base(executive)
        {
            // Turns off the inherited view-plane flag and turns on the construction-plane flag.
            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_edgeID = edge;
            m_vertIDs = verts;
        }


        public override AbstractSubObjectCommand Copy()
        {
            // The copy receives the same VertIDs value and edge ID; CopyTo carries base state.
            var copy = new CreateSketchPointOnConstraintCmd(this.SketchExec, this.VertIDs, this.EdgeID);

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch theIwSketch = this.SketchExec.Sketch;

            // Unlike the horizontal command there is no branch here: the vertex list and the edge
            // are always passed together.
            m_createSketchPointOnConstraintSKO = new IwCreateSketchPointOnConstraintSKO(VertIDs, EdgeID);
            m_createSketchPointOnConstraintSKO.ExecuteCommand(theIwSketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // Control, SubD and geometry changes are reported whether or not an operation was
            // re-applied.
            if (m_createSketchPointOnConstraintSKO != null)
            {
                m_createSketchPointOnConstraintSKO.Update(this.SketchExec.Sketch);
            }

            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the operation from ExecuteInternal on the current sketch, then releases it.
            m_createSketchPointOnConstraintSKO.Undo(this.SketchExec.Sketch);
            m_createSketchPointOnConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }

}
