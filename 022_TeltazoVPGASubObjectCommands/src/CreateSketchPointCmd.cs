using System;
using System.Linq;
using Teltazo.PromptableGeometry.Factory;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.ModelData;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.GraphicsInterface;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The concrete implementation of user command CreateSketchPointCmd.
    /// </summary>
    [Serializable]
    public class CreateSketchPointCmd : AbstractSketchingCmd
    {
        #region Private Fields
        /// <summary>
        /// -1 is kept until a caller supplies the point's vertex ID.
        /// </summary>
        private int m_pointVertexID = -1;
        private IwVector3d m_point;
        private IwCreateSketchPointSKO m_createSketchConstructionPointCmd;
        #endregion

        #region Properties

        /// <summary>
        /// ID of vertex of sketch point
        /// </summary>
        public int pointVertexID
        {
            get
            {
                return this.m_pointVertexID;
            }
            set
            {
                this.m_pointVertexID = value;
            }
        }

        /// <summary>
        /// IWVector3d point
        /// </summary>
        public IwVector3d Point
        {
            get
            {
                return m_point;
            }
            set
            {
                m_point = value;
            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Gets or sets the type of the edge to be created.
        /// </summary>
        public IwSKCClassType EdgeClassType { get; set; } = IwSKCClassType.Construction;

        ///<summary>
        ///Constructor for CreateSketchPointCmd
        ///</summary> 
        public CreateSketchPointCmd(SketchExecutive executive, int pointVertexID, IwVector3d point) : base(executive)
        {
            // The ID and point given here are the only inputs passed to the SKO.
            this.m_pointVertexID = pointVertexID;
            this.m_point = point; 
            
            // Axis snapping is left off for a single point, unlike the polygon command.
            ViewportVertexAlignmentSnapping = true;
            VertexSnapping = true;
            EdgeSnapping = true;
            FaceSnapping = true;
            SketchInViewPlane = false;
            SketchInConstructionPlane = true;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Creates a copy of the current command.
        /// </summary>
        /// <returns>A copy of the current command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // Only the ID and point go through the constructor; CopyTo carries over the rest.
            CreateSketchPointCmd command = new CreateSketchPointCmd(SketchExec, this.m_pointVertexID, this.m_point);
            CopyTo(command);
            return command;
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Performs the selection and creation of edges.
        /// </summary> 
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // A fresh SKO is built on each execute so that redo after undo doesn't reuse a spent
            // one.
            this.m_createSketchConstructionPointCmd = new IwCreateSketchPointSKO(m_pointVertexID, m_point);
            this.m_createSketchConstructionPointCmd.ExecuteCommand(sketch);

            return new GeomCommandExecutionResult(GeomOperationTypes.All); //returns the type of operation performed during the execution of the command.
        }

        /// <summary>
        /// Undoes the previously executed command.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Requires a prior ExecuteInternal; the SKO field is null before then.
            this.m_createSketchConstructionPointCmd.Undo(SketchExec.Sketch);
            // Cleared so that undo and redo stay paired one-to-one with SKO instances.
            this.m_createSketchConstructionPointCmd = null;
            return GeomOperationTypes.All;
        }


        #endregion
    }
}
