using System;
using System.Collections.Generic;
using System.Windows;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// Moves the current image-plane selection by Transform: vertex and edge selections move
    /// vertices, face selections move faces with Scale. Geometric only, so drags re-run
    /// UpdateInPlace instead of a new execute.
    /// </summary>
    [Serializable]
    public class TransformImagePlaneCmd : InteractiveCommand
    {
        public IwAxis2Placement NodeTransformWithScale { get; set; }

        public IwAxis2Placement Transform { get; set; }

        public IwVector3d Scale { get; set; }

        protected IwMoveVerticesIPO ImagePlaneMoveOperation { get; set; }

        protected IwMoveFaceIPO ImagePlaneMoveFaceOperation { get; set; }
        
        #region Initialization
        
        /// <summary>
        /// Constructor
        /// </summary>
        public TransformImagePlaneCmd(AbstractExecutive executive) : base(executive) { }

        public void UpdateScale(IwVector3d newScale)
        {
         
        }

        #endregion
        
        /// <summary>
        /// Vertex/edge and face branches are independent checks; a selection of any other type runs
        /// neither and still reports geometry as changed.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            var selection = BrepExec.CurrentSelection as AbstractBrepSelection;

          
            if (selection is EdgeSelection || selection is VertexSelection)
            {
                var verticesOfSelection = selection.GetVerticesOfSelection();
                Dictionary<IwVertex, IwVector3d> calculatedVertexDisplacements = null;
                
                //not a full grid object, impossible to know if a vertex has duplicates
                calculatedVertexDisplacements = IwImagePlaneOperation.ComputeVertexMovementsFromTransform(verticesOfSelection, Transform);

                // The operation is kept so Undo and UpdateInPlace can reverse exactly this
                // movement.
                ImagePlaneMoveOperation = new IwMoveVerticesIPO(calculatedVertexDisplacements);
                ImagePlaneMoveOperation.ExecuteCommand(ImagePlaneExec.Brep);
            }
            if (selection is FaceSelection)
            {
                ImagePlaneMoveFaceOperation = new IwMoveFaceIPO(Transform, Scale);
                ImagePlaneMoveFaceOperation.ExecuteCommand(ImagePlaneExec.Brep);
            }
            
            var execution_result = new GeomCommandExecutionResult();
            execution_result.FlagsToUpdate = GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
            
            return execution_result;
        }

        /// <summary>
        /// Each stored operation is undone only if it was created, so a command that never ran
        /// either branch undoes nothing.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (ImagePlaneMoveOperation != null)
            {
                ImagePlaneMoveOperation.Undo(ImagePlaneExec.Brep);
            }
            if (ImagePlaneMoveFaceOperation != null)
            {
                ImagePlaneMoveFaceOperation.Undo(ImagePlaneExec.Brep);
            }

            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Each live update first reverts the previous movement, then applies one computed from the
        /// current Transform and Scale, so repeated drags never accumulate offsets.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            if (ImagePlaneMoveOperation != null)
            {
                ImagePlaneMoveOperation.UndoVertexMovement(ImagePlaneExec.Brep);
                // The selection is read again here, so it must still be an AbstractBrepSelection
                // while the drag is updating.
                var verticesOfSelection = (BrepExec.CurrentSelection as AbstractBrepSelection).GetVerticesOfSelection();
                Dictionary<IwVertex, IwVector3d> calculatedVertexDisplacements = null;

                //not a full grid object, impossible to know if a vertex has duplicates
                calculatedVertexDisplacements = IwImagePlaneOperation.ComputeVertexMovementsFromTransform(verticesOfSelection, Transform);

                ImagePlaneMoveOperation.m_vertexMovements = calculatedVertexDisplacements;
                ImagePlaneMoveOperation.Update(ImagePlaneExec.Brep);
            }

            if (ImagePlaneMoveFaceOperation != null)
            {
                ImagePlaneMoveFaceOperation.Undo(ImagePlaneExec.Brep);
                ImagePlaneMoveFaceOperation.m_movement = Transform;
                ImagePlaneMoveFaceOperation.m_scale = Scale;
                ImagePlaneMoveFaceOperation.Update(ImagePlaneExec.Brep);
            }

            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Does the command update the model in place?
        /// </summary>
        public override bool IsGeometricOnly
        {
            get { return true;  }
        }

        /// <summary>
        /// Gets whether the command can update the model in place based on the stored parameters.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return true;
        }

        #region Ui

        #endregion

        #region Commands

        /// <summary>
        /// Create a copy of this command that can be run without tampering with the original.  
        /// NOTE: It is imperative that all parameters be copied from the old command to the new one. 
        /// For instance, give an edge set and a number of divisions, an EdgeDivide command must copy both, 
        /// not just the edge set. Check the base command object for a CopyValues method before overriding 
        /// this one to avoid duplicating code and making these copy operations cleaner.
        /// </summary>
        /// <returns>An exact copy of this command.</returns>
        public override AbstractSubObjectCommand Copy()
        {
            // Only Transform and Scale are carried over; the copy builds its own operations when
            // it runs.
            var ret = new TransformImagePlaneCmd(SubDExec);
            ret.Transform = Transform;
            ret.Scale = Scale;
            return ret;
        }
        #endregion

        #region Scripting

        /// <summary>
        /// Translates the command and all command parameters into script
        /// </summary>
        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);
            // Script lines assign Transform then Scale on the new command, matching the properties
            // Copy carries.
            sb.AppendLine("newCommand.Transform = ");
            sb.AppendAxis2Placement(Transform);
            sb.AppendVector3d("newCommand.Scale", Scale);
            WriteScriptEnd(sb);
        }

        #endregion
    }
}
