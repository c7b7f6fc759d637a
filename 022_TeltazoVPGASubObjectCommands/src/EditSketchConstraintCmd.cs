/*
 * Changes the distance value of an existing constraint, chosen by ConstraintID, through an
 * IwEditSketchConstraintSKO on the executive's sketch. The new distance lives in the registered
 * Dist parameter. ExecuteInternal reads it and runs the edit. Later Dist changes are forwarded to
 * the held operation so UpdateInPlace can re-apply it, and UndoInternal reverses the edit and
 * clears the operation.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class EditSketchConstraintCmd : AbstractSketchingCmd
    {
        #region Command Parameter

        /// <summary>
        /// ID of the constraint to edit; only the constructor and this setter change it.
        /// </summary>
        public int ConstraintID
        {
            get
            {
                return m_ConstraintID;
            }
            set
            {
                m_ConstraintID = value;
            }
        }

        /// <summary>
        /// Registers the Distance parameter named "Dist" for this command type, with its given
        /// values in inches; Dist reads and writes through it.
        /// </summary>
        public static readonly ParameterTemplate<Distance> DistanceTemplate =
            ParameterTemplate.Register<Distance>("Dist", typeof(EditSketchConstraintCmd),
            DistanceExtensions.Inches(1), DistanceExtensions.Inches(1e-5), default(Distance), default(Distance));

        [DialogDefaultable]
        public Distance Dist
        {
            get
            {
                return GetValue<Distance>(DistanceTemplate);
            }
            set
            {
                // The stored value first passes through SnapAndTruncate of the UI callback.
                SetValue(DistanceTemplate, SolidsSharp.UI.GlobalFramework.UICallback.SnapAndTruncate(value));

                // An operation exists only after execute. The new DistanceInUnits is then pushed
                // to it, so UpdateInPlace can apply it without rebuilding.
                if (m_editSketchConstraintSKO != null)
                {
                    m_editSketchConstraintSKO.Value = value.DistanceInUnits;
                }
            }
        }

        #endregion

        private int m_ConstraintID;
        private IwEditSketchConstraintSKO m_editSketchConstraintSKO;


        public EditSketchConstraintCmd(SketchExecutive executive, int constraintID) : base(executive)
        {

            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_ConstraintID = constraintID;
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The constraint ID goes through the constructor; CopyTo carries base state, and the
            // copy holds no operation until it runs.
            var copy = new EditSketchConstraintCmd(this.SketchExec, this.ConstraintID);

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch theIwSketch = this.SketchExec.Sketch;

            // The distance is read in DistanceInUnits at execute time, so the edit starts from the
            // value set before execution.
            double value = this.Dist.DistanceInUnits;
            m_editSketchConstraintSKO = new IwEditSketchConstraintSKO(ConstraintID, value);
            m_editSketchConstraintSKO.ExecuteCommand(theIwSketch);


            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // Re-applies the edit, possibly with a distance changed through Dist since execute,
            // and reports control, SubD and geometry changes.
            if (m_editSketchConstraintSKO != null)
            {
                m_editSketchConstraintSKO.Update(this.SketchExec.Sketch);
            }


            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Reverses the edit made in ExecuteInternal, then clears the operation, so Dist stops
            // forwarding values until the next execute.
            m_editSketchConstraintSKO.Undo(this.SketchExec.Sketch);
            m_editSketchConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }
}
