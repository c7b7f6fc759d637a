/*
 * Adds a midpoint constraint linking one vertex and one edge of the executive's sketch, through an
 * IwCreateSketchMidPointConstraintSKO. Both IDs come from the constructor. ExecuteInternal builds
 * the operation, runs it and keeps it, and UpdateInPlace re-applies it to the sketch while it is
 * held. UndoInternal reverses the operation and clears it, so undo depends on a prior execute.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreateSketchMidPointConstraintCmd : AbstractSketchingCmd
    {
        #region Command Parameter

        public int VertID
        {
            get
            {
                return m_vertID;
            }
            set
            {
                m_vertID = value;
            }
        }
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

        #endregion

        private int m_vertID;
        private int m_edgeID;
        private IwCreateSketchMidPointConstraintSKO m_createSketchMidPointConstraintSKO;


        public CreateSketchMidPointConstraintCmd(SketchExecutive executive, int vert, int edge) : base(executive)
        {

            // Turns off the inherited view-plane flag and turns on the construction-plane flag.
            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_vertID = vert;
            m_edgeID = edge;
        }

        public override AbstractSubObjectCommand Copy()
        {
            // Both IDs go through the constructor; CopyTo carries base state, and the copy holds
            // no operation until it runs.
            var copy = new CreateSketchMidPointConstraintCmd(this.SketchExec, this.VertID, this.EdgeID);

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch theIwSketch = this.SketchExec.Sketch;
            // The vertex ID is passed first and the edge ID second.
            m_createSketchMidPointConstraintSKO = new IwCreateSketchMidPointConstraintSKO(VertID, EdgeID);
            m_createSketchMidPointConstraintSKO.ExecuteCommand(theIwSketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // When no operation is held, before execute or after undo, only the change flags are
            // returned.
            if (m_createSketchMidPointConstraintSKO != null)
            {
                m_createSketchMidPointConstraintSKO.Update(this.SketchExec.Sketch);
            }


            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the stored operation on the current sketch and drops it.
            m_createSketchMidPointConstraintSKO.Undo(this.SketchExec.Sketch);
            m_createSketchMidPointConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }
}
