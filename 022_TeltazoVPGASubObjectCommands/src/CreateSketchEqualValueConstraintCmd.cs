using System;
using System.Linq;
using Teltazo.PromptableGeometry.Factory;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.ModelData;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Represents an equal angle constraint.
    /// Creating an sketch equal angle constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchEqualValueConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_angle0ID;
        private int m_angle1ID;
        private IwCreateSketchEqualValueConstraintSKO m_createSketchDimensionConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// ID of angle 0
        /// </summary>
        public int Angle0ID
        {
            get
            {
                return m_angle0ID;
            }
            set
            {
                m_angle0ID = value;
            }
        }

        /// <summary>
        ///  ID of angle 1
        /// </summary>
        public int Angle1ID
        {
            get
            {
                return m_angle1ID;
            }
            set
            {
                m_angle1ID = value;
            }
        }

        /// <summary>
        /// The angle that this constraint applies to 
        /// </summary>
        public double Angle { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for CreateSketchEqualValueConstraintCmd 
        /// </summary>
        public CreateSketchEqualValueConstraintCmd(SketchExecutive executive,
                                                   int constraint0, 
                                                   int constraint1) : base(executive)
        {
            // Angle is not set here and stays at 0 until assigned.
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_angle0ID = constraint0;
            m_angle1ID = constraint1;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>  
        public override AbstractSubObjectCommand Copy()
        {
            // Angle is not a constructor argument, so the copy relies on CopyTo for it.
            CreateSketchEqualValueConstraintCmd command = new CreateSketchEqualValueConstraintCmd(SketchExec, Angle0ID, Angle1ID);
            CopyTo(command);
            return command;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Performs the constraint creation.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // The two constraint IDs and the current Angle are fixed into the SKO at execute time.
            m_createSketchDimensionConstraintSKO = new IwCreateSketchEqualValueConstraintSKO(Angle0ID, Angle1ID, Angle);
            m_createSketchDimensionConstraintSKO.ExecuteCommand(sketch);
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }
        /// <summary>
        /// Returns true if this command can update a previous command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return true;
        }

        /// <summary>
        /// Modifies the values of an existing constraint.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // Re-applies the existing SKO; a later change to Angle does not reach it.
            m_createSketchDimensionConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Must follow ExecuteInternal, which creates the SKO.
            m_createSketchDimensionConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchDimensionConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
