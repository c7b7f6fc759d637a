/*
 * Adds a fix-point constraint on one vertex of the executive's sketch through an
 * IwCreateSketchFixPointConstraintSKO. The vertex ID comes from the constructor or from VertID.
 * ExecuteInternal builds and runs the operation, and UpdateInPlace re-applies it while it is held.
 * UndoInternal reverses the operation and drops it, so execute must come before undo.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreateSketchFixPointConstraintCmd : AbstractSketchingCmd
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

        #endregion

        private int m_vertID;
        private IwCreateSketchFixPointConstraintSKO m_createSketchFixPointConstraintSKO;


        public CreateSketchFixPointConstraintCmd(SketchExecutive executive, int vert) : base(executive)
        {

            // Turns off the inherited view-plane flag and turns on the construction-plane flag for
            // this command.
            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;


            m_vertID = vert;
        }

        public override AbstractSubObjectCommand Copy()
        {
            // Rebuilt from the sketch executive and the vertex ID; CopyTo carries base state, and
            // the copy has no operation until it executes.
            var copy = new CreateSketchFixPointConstraintCmd(this.SketchExec, this.VertID);

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {

            IwSketch theIwSketch = this.SketchExec.Sketch;
            m_createSketchFixPointConstraintSKO = new IwCreateSketchFixPointConstraintSKO(VertID);
            m_createSketchFixPointConstraintSKO.ExecuteCommand(theIwSketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        /// <summary>
        /// Re-applies the stored operation to the current sketch. It reports control, SubD and
        /// geometry changes, a narrower set than the All that execute and undo return. Before
        /// execute or after undo the operation is null, and only the flags are returned.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            if (m_createSketchFixPointConstraintSKO != null)
            {
                m_createSketchFixPointConstraintSKO.Update(this.SketchExec.Sketch);
            }


            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs the operation from ExecuteInternal. Clearing it afterwards makes UpdateInPlace
            // skip its work.
            m_createSketchFixPointConstraintSKO.Undo(this.SketchExec.Sketch);
            m_createSketchFixPointConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }
}
