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
    /// Represents a perpendicular constraint.
    /// Creating an sketch perpendicular constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchPerpendicularConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_id0;
        private int m_id1;
        private IwCreateSketchPerpendicularConstraintSKO m_createSketchPerpendicularConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// IwSketchEdge id edge 0
        /// </summary>
        public int Edge0_ID
        {
            get
            {
                return m_id0;
            }
            set
            {
                m_id0 = value;
            }
        }

        /// <summary>
        /// IwSketchEdge id edge 1
        /// </summary>
        public int Edge1_ID
        {
            get
            {
                return m_id1;
            }
            set
            {
                m_id1 = value;
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor for CreateSketchPerpendicularConstraintCmd 
        /// </summary>
        public CreateSketchPerpendicularConstraintCmd(SketchExecutive executive,
                                                      int id0, int id1) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_id0 = id0;
            m_id1 = id1;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>  
        public override AbstractSubObjectCommand Copy()
        {
            // Only the two edge IDs go through the constructor; CopyTo carries over the rest.
            CreateSketchPerpendicularConstraintCmd command = new CreateSketchPerpendicularConstraintCmd(SketchExec, Edge0_ID, Edge1_ID);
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
            // A new SKO is created per execute, so redo after undo rebuilds the constraint.
            m_createSketchPerpendicularConstraintSKO = new IwCreateSketchPerpendicularConstraintSKO(Edge0_ID, Edge1_ID);
            m_createSketchPerpendicularConstraintSKO.ExecuteCommand(sketch);
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }
        /// <summary>
        /// Returns true if this command can update a previous command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            // In-place updating is allowed even though this constraint has no editable value;
            // UpdateInPlace just re-applies the SKO.
            return true;
        }

        /// <summary>
        /// Modifies the values of an existing constraint.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // Does nothing before the first execute.
            m_createSketchPerpendicularConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs the SKO from ExecuteInternal and drops it afterwards.
            m_createSketchPerpendicularConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchPerpendicularConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
