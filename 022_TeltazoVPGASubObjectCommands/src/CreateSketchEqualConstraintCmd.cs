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
    /// Represents an equal constraint.
    /// Creating an sketch equal constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchEqualConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_id0;
        private int m_id1;
        private IwCreateSketchEqualConstraintSKO m_createSketchEqualConstraintSKO;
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
        /// Constructor for CreateSketchEqualConstraintCmd 
        /// </summary>
        public CreateSketchEqualConstraintCmd(SketchExecutive executive,
                                              int id0, 
                                              int id1) : base(executive)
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
            // The edge IDs are passed in the same order, so Edge0/Edge1 roles are kept.
            CreateSketchEqualConstraintCmd command = new CreateSketchEqualConstraintCmd(SketchExec, Edge0_ID, Edge1_ID);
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
            // A new SKO is created on every execute, so redo rebuilds the constraint.
            m_createSketchEqualConstraintSKO = new IwCreateSketchEqualConstraintSKO(Edge0_ID, Edge1_ID);
            m_createSketchEqualConstraintSKO.ExecuteCommand(sketch);
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }
        /// <summary>
        /// Returns true if this command can update a previous command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            // In-place updating returns true even with no value to change; UpdateInPlace
            // re-applies the existing SKO.
            return true;
        }

        /// <summary>
        /// Modifies the values of an existing constraint.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // Does nothing if the command has not executed.
            m_createSketchEqualConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary> 
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Must be preceded by ExecuteInternal, which creates the SKO.
            m_createSketchEqualConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchEqualConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
