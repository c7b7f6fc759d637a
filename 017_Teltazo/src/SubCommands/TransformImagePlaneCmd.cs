/*
 * Moves part of an image-plane Brep according to Transform: an edge or vertex selection becomes
 * per-vertex displacements applied by an IwMoveVerticesIPO, and a face selection an IwMoveFaceIPO
 * that moves the face by Transform and scales it by Scale. Execute picks the operation from the
 * current selection and keeps it in a property. UpdateInPlace takes back the last movement and
 * reruns that same stored operation with the current Transform and Scale, while undo reverses
 * whichever operations were created. The selection comes from BrepExec, but the geometry changed
 * is ImagePlaneExec.Brep.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.subcommands.transformimageplanecmd", 1)]
    public class TransformImagePlaneCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Transforming the image plane, similar to move face
        /// </summary>
        /// <param name="executive"></param>
        public TransformImagePlaneCmd(AbstractExecutive executive) : base(executive)
        {
           
        }

        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(1)]
        public IwAxis2Placement NodeTransformWithScale { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(2)]
        public IwAxis2Placement Transform { get; set; }
        /// <summary>
        /// Scale is read only for face selections, both when the face operation is built and when
        /// it is updated.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(3)]
        public IwVector3d Scale { get; set; }
        /// <summary>
        /// Set only when Execute saw an edge or vertex selection; a non-null value is how undo and
        /// UpdateInPlace know to act on it.
        /// </summary>
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(4)]
        protected IwMoveVerticesIPO ImagePlaneMoveOperation { get; set; }
        [field: Teltazo.SolidsSharp.Core.Persistence.PersistedField(5)]
        protected IwMoveFaceIPO ImagePlaneMoveFaceOperation { get; set; }

        public void UpdateScale(IwVector3d newScale)
        {
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // The as-cast gives null for a selection of any other type, and null matches none of
            // the checks below, so nothing moves but a result is still returned.
            AbstractBrepSelection selection = BrepExec.CurrentSelection as AbstractBrepSelection;

            if (selection is EdgeSelection || selection is VertexSelection)
            {
                IwTArray<IwVertex> selectedVertices = selection.GetVerticesOfSelection();

                //Find moves vertices
                Dictionary<IwVertex, IwVector3d> modifiedMovements = null;
                // Displacements are derived from Transform for exactly the vertices of the current
                // selection, one map entry per vertex.
                modifiedMovements = IwImagePlaneOperation.ComputeVertexMovementsFromTransform(selectedVertices, Transform);

                ImagePlaneMoveOperation = new IwMoveVerticesIPO(modifiedMovements);
                ImagePlaneMoveOperation.ExecuteCommand(ImagePlaneExec.Brep);
            }
            if (selection is FaceSelection)
            {
                // Moves the face and scales all of it's vertices
                ImagePlaneMoveFaceOperation = new IwMoveFaceIPO(Transform, Scale);
                ImagePlaneMoveFaceOperation.ExecuteCommand(ImagePlaneExec.Brep);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.GraphicalChangeOnly |
                GeomOperationTypes.ForceFullUpdate | GeomOperationTypes.GraphicalChangeOnly);
        }

        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            if (ImagePlaneMoveOperation != null)
            {
                ImagePlaneMoveOperation.Undo(ImagePlaneExec.Brep);
            }

            if (ImagePlaneMoveFaceOperation != null)
            {
                ImagePlaneMoveFaceOperation.Undo(ImagePlaneExec.Brep);
            }

            return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.ForceFullUpdate |
                GeomOperationTypes.GraphicalChangeOnly;
        }

        protected override GeomOperationTypes UpdateInPlace()
        {
            if (ImagePlaneMoveOperation != null)
            {
                // Undo any vertex movements on the last move
                ImagePlaneMoveOperation.UndoVertexMovement(ImagePlaneExec.Brep);

                // Get new vertex movements and update the movement oeprations vertex dictionary
                // Redo the move vertics
                IwTArray<IwVertex> selectedVertices = (BrepExec.CurrentSelection as AbstractBrepSelection).GetVerticesOfSelection();
                // The earlier displacements were just taken back, so recomputing from the current
                // Transform and rerunning the same operation means moves do not pile up across
                // updates.
                Dictionary<IwVertex, IwVector3d> modifiedMovements = null;
                modifiedMovements = IwImagePlaneOperation.ComputeVertexMovementsFromTransform(selectedVertices, Transform);
                ImagePlaneMoveOperation.m_vertexMovements = modifiedMovements;
                ImagePlaneMoveOperation.Update(ImagePlaneExec.Brep);
            }

            if (ImagePlaneMoveFaceOperation != null)
            {
                // Undo the face and verticies movements
                ImagePlaneMoveFaceOperation.Undo(ImagePlaneExec.Brep);

                // Trigger a new new move on the op
                ImagePlaneMoveFaceOperation.m_movement = Transform;
                // The face path undoes the whole earlier move first, then feeds the current
                // Transform and Scale into the same operation object and reruns it with Update.
                ImagePlaneMoveFaceOperation.m_scale = Scale;
                ImagePlaneMoveFaceOperation.Update(ImagePlaneExec.Brep);
            }

            return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.ForceFullUpdate |
                GeomOperationTypes.GraphicalChangeOnly;
        }

        public override bool IsGeometricOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Answers true unconditionally; UpdateInPlace above is the path that reapplies a changed
        /// Transform and Scale using the stored operations.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return true;
        }
    }
}
