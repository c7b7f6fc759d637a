using System;
using System.Linq;
using Teltazo.PromptableGeometry.Factory;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.ModelData;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Represents a parallel constraint.
    /// Creating an sketch parallel constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchParallelConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_edge0ID;
        private int m_edge1ID;
        private IwCreateSketchParallelConstraintSKO m_createSketchParallelConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// ID of edge 0
        /// </summary>
        public int Edge0_ID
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

        /// <summary>
        /// ID of edge 1
        /// </summary>
        public int Edge1_ID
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

        #region Constructor

        /// <summary>
        /// Constructor for CreateSketchParallelConstraintCmd 
        /// </summary>
        public CreateSketchParallelConstraintCmd(SketchExecutive executive,
                                                 int edge0,
                                                 int edge1) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_edge0ID = edge0;
            m_edge1ID = edge1;
        }
        
        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>  
        public override AbstractSubObjectCommand Copy()
        {
            // The edge IDs are passed in the same order; CopyTo carries over the rest.
            CreateSketchParallelConstraintCmd command = new CreateSketchParallelConstraintCmd(SketchExec, Edge0_ID, Edge1_ID);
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
            // A new SKO is built each execute so that redo after undo works from a fresh object.
            m_createSketchParallelConstraintSKO = new IwCreateSketchParallelConstraintSKO(Edge0_ID, Edge1_ID);
            m_createSketchParallelConstraintSKO.ExecuteCommand(sketch);
            return new GeomCommandExecutionResult(GeomOperationTypes.All);
        }

        /// <summary>
        /// Returns true if this command can update a previous command.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            // In-place updating is enabled with no editable value; UpdateInPlace only re-applies
            // the SKO.
            return true;
        }

        /// <summary>
        /// Modifies the values of an existing constraint.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // Does nothing before the first execute.
            m_createSketchParallelConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Needs the SKO created by ExecuteInternal.
            m_createSketchParallelConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchParallelConstraintSKO = null;
            return GeomOperationTypes.All;
        }
        #endregion
    }
}
