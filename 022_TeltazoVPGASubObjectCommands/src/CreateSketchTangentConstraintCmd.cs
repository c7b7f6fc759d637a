/*
 * Adds a tangent constraint between two edges of the executive's sketch through an
 * IwCreateSketchTangentConstraintSKO. Both edge IDs come from the constructor. ExecuteInternal
 * builds the operation, runs it and keeps it, and UpdateInPlace re-applies it to the sketch while
 * it is held. UndoInternal reverses the operation and clears it, so undo depends on a prior
 * execute.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreateSketchTangentConstraintCmd : AbstractSketchingCmd
    {
        #region Command Parameter

        public int Edge0ID
        {
            get
            {
                return m_edge0ID;
            }
            set
            {
                m_edge0ID = value;
            }
        }
        public int Edge1ID
        {
            get
            {
                return m_edge1ID;
            }
            set
            {
                m_edge1ID = value;
            }
        }

        #endregion

        private int m_edge0ID;
        private int m_edge1ID;
        private IwCreateSketchTangentConstraintSKO m_createSketchTangentConstraintSKO;


        public CreateSketchTangentConstraintCmd(SketchExecutive executive, int edge0, int edge1) : base(executive)
        {

            // Turns off the inherited view-plane flag and turns on the construction-plane flag.
            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_edge0ID = edge0;
            m_edge1ID = edge1;
        }


        public override AbstractSubObjectCommand Copy()
        {
            // Both edge IDs go through the constructor in the same order; CopyTo carries base
            // state, and the copy holds no operation until it runs.
            var copy = new CreateSketchTangentConstraintCmd(this.SketchExec, this.Edge0ID, this.Edge1ID);

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch theIwSketch = this.SketchExec.Sketch;
            // Edge0ID is passed first and Edge1ID second, matching the constructor's order.
            m_createSketchTangentConstraintSKO = new IwCreateSketchTangentConstraintSKO(Edge0ID, Edge1ID);
            m_createSketchTangentConstraintSKO.ExecuteCommand(theIwSketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // Before execute or after undo the operation is null, and only control, SubD and
            // geometry flags are returned.
            if (m_createSketchTangentConstraintSKO != null)
            {
                m_createSketchTangentConstraintSKO.Update(this.SketchExec.Sketch);
            }


            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the stored operation on the current sketch, then clears it so UpdateInPlace
            // skips its work.
            m_createSketchTangentConstraintSKO.Undo(this.SketchExec.Sketch);
            m_createSketchTangentConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }
}
