/*
 * Adds a horizontal offset constraint with a distance between two vertices of the executive's
 * sketch, through an IwCreateSketchHorizontalOffsetConstraintSKO. The vertex IDs and Position come
 * from the constructor, and the distance lives in the registered Dist parameter. ExecuteInternal
 * reads Dist, then builds and runs the operation. Later Dist changes are forwarded to that
 * operation so UpdateInPlace can re-apply it, and UndoInternal reverses the operation and clears
 * it.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class CreateSketchHorizontalOffsetConstraintCmd : AbstractSketchingCmd
    {
        #region Command Parameter

        public int Vert_ID0
        {
            get
            {
                return m_vertID0;
            }
            set
            {
                m_vertID0 = value;
            }
        }
        public int Vert_ID1
        {
            get
            {
                return m_vertID1;
            }
            set
            {
                m_vertID1 = value;
            }
        }

        /// <summary>
        /// Passed unchanged to the operation together with the two vertex IDs and the distance.
        /// </summary>
        public IwVector3d Position
        {
            get
            {
                return m_position;
            }
            set
            {
                m_position = value;
            }
        }

        /// <summary>
        /// Registers the Distance parameter named "Dist" for this command type, with its given
        /// values in inches; Dist reads and writes through it.
        /// </summary>
        public static readonly ParameterTemplate<Distance> DistanceTemplate =
            ParameterTemplate.Register<Distance>("Dist", typeof(CreateSketchHorizontalOffsetConstraintCmd),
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
                if (m_createSketchHorizontalOffsetConstraintSKO != null)
                {
                    m_createSketchHorizontalOffsetConstraintSKO.Value = value.DistanceInUnits;
                }
            }
        }

        #endregion

        private int m_vertID0;
        private int m_vertID1;
        private IwVector3d m_position;
        private IwCreateSketchHorizontalOffsetConstraintSKO m_createSketchHorizontalOffsetConstraintSKO;


        public CreateSketchHorizontalOffsetConstraintCmd(SketchExecutive executive, int vertID0, int vertID1, IwVector3d position) : base(executive)
        {

            this.SketchInViewPlane = false;
            this.SketchInConstructionPlane = true;

            m_vertID0 = vertID0;
            m_vertID1 = vertID1;
            m_position = position;
        }

        public override AbstractSubObjectCommand Copy()
        {
            // The vertex IDs and Position go through the constructor; CopyTo carries base state.
            var copy = new CreateSketchHorizontalOffsetConstraintCmd(this.SketchExec, this.Vert_ID0, this.Vert_ID1, this.Position);

            CopyTo(copy);
            return copy;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch theIwSketch = this.SketchExec.Sketch;
            // The distance is read in DistanceInUnits at execute time, so the new operation starts
            // from the value set before execution.
            double value = this.Dist.DistanceInUnits;
            m_createSketchHorizontalOffsetConstraintSKO = new IwCreateSketchHorizontalOffsetConstraintSKO(Vert_ID0, Vert_ID1, value, Position);
            m_createSketchHorizontalOffsetConstraintSKO.ExecuteCommand(theIwSketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); ;
        }

        protected override Boolean CanUpdateInPlace()
        {
            return true;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            // Re-applies the operation, which may hold a distance changed through Dist since
            // execute, and reports control, SubD and geometry changes.
            if (m_createSketchHorizontalOffsetConstraintSKO != null)
            {
                m_createSketchHorizontalOffsetConstraintSKO.Update(this.SketchExec.Sketch);
            }


            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        protected override GeomOperationTypes UndoInternal(
            CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs the operation from ExecuteInternal. Clearing it stops Dist from forwarding
            // values until the next execute.
            m_createSketchHorizontalOffsetConstraintSKO.Undo(this.SketchExec.Sketch);
            m_createSketchHorizontalOffsetConstraintSKO = null;
            return GeomOperationTypes.All;
        }
    }
}
