using System;
using System.Linq;
using Teltazo.PromptableGeometry.Factory;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.ModelData;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Represents a vertical constraint.
    /// Creating a sketch vertical constraint.
    /// </summary>
    [Serializable]
    public class CreateSketchVerticalConstraintCmd : AbstractSketchingCmd
    {
        #region Private Fields
        private int m_edgeID;
        private IwTArray<int> m_vertIDs;
        private IwCreateSketchVerticalConstraintSKO m_createSketchVerticalConstraintSKO;
        #endregion

        #region Properties

        /// <summary>
        /// IwSketchEdge id
        /// </summary>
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

        /// <summary>
        /// Vertices to constrain
        /// </summary>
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

        #region Constructor

        /// <summary>
        /// Constructor for CreateSketchVerticalConstraintCmd 
        /// </summary>
        public CreateSketchVerticalConstraintCmd(SketchExecutive executive,
                                                 int edge) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            m_edgeID = edge;
            // An empty vertex list makes ExecuteInternal take the single-edge path.
            m_vertIDs = new IwTArray<int>();
        }

        /// <summary>
        /// Constructor for CreateSketchVerticalConstraintCmd 
        /// </summary>
        public CreateSketchVerticalConstraintCmd(SketchExecutive executive,
                                                 IwTArray<int> verts) : base(executive)
        {
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
            // EdgeID stays 0 on this path; the vertex list drives the constraint.
            m_vertIDs = verts;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            // Only EdgeID goes through the constructor, so the vertex list is carried over after it.
            CreateSketchVerticalConstraintCmd command = new CreateSketchVerticalConstraintCmd(SketchExec, EdgeID);
            command.VertIDs = VertIDs;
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
            // A non-empty vertex list takes precedence over EdgeID.
            if (VertIDs?.Size != 0)
            {
                m_createSketchVerticalConstraintSKO = new IwCreateSketchVerticalConstraintSKO(VertIDs);
            } else
            {
                m_createSketchVerticalConstraintSKO = new IwCreateSketchVerticalConstraintSKO(EdgeID);
            }
            
            m_createSketchVerticalConstraintSKO.ExecuteCommand(sketch);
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
            // Does nothing before the first execute.
            m_createSketchVerticalConstraintSKO?.Update(SketchExec.Sketch);
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary> 
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Must follow ExecuteInternal, which creates the SKO.
            m_createSketchVerticalConstraintSKO.Undo(SketchExec.Sketch);
            m_createSketchVerticalConstraintSKO = null;
            return GeomOperationTypes.All;
        }

        #endregion
    }
}
