/*
 * Moves every vertex of the SubD control mesh by the transform held in Transform, as one undoable
 * command that can also be updated in place. ExecuteInternal and UpdateInPlace both turn Transform
 * into per-vertex movements. ExecuteInternal creates the IwMoveVerticesPMO. UpdateInPlace rolls
 * back that operation's previous movements and applies freshly computed ones through the same
 * operation. The merge methods fold a previous Resize into this one by combining scales or
 * composing transforms.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.resizeallcmd", 1), Serializable]
    public class ResizeAllCmd : InteractiveSubDCommand
    {

        [field: PersistedField(1)]
        public bool SoftSelectionEnabled { get; set; }
        [field: PersistedField(2)]
        public int SoftSelectionRings { get; set; }
        /// <summary>
        /// Placement whose transform is applied to all vertices; ExecuteInternal and UpdateInPlace
        /// both read it.
        /// </summary>
        [field: PersistedField(3)]
        public IwAxis2Placement Transform { get; set; }
        /// <summary>
        /// In the code here it is read only by the merge logic, where a positive length marks a
        /// scale command.
        /// </summary>
        [field: PersistedField(4)]
        public IwVector3d Scale { get; set; }
        /// <summary>
        /// Passed to the move operation as its constrained flag.
        /// </summary>
        [field: PersistedField(5)]
        public bool ConstrainedMove { get; set; }
        /// <summary>
        /// Created by ExecuteInternal and reused by UpdateInPlace and UndoInternal.
        /// </summary>
        [field: PersistedField(6)]
        protected IwMoveVerticesPMO MoveOperation { get; set; }

        public ResizeAllCmd(AbstractExecutive executive) : base(executive) { }


        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (MoveOperation != null)
                        MoveOperation.Dispose();
                }
                base.Dispose(disposing);
            }
        }



        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            if (SubDExec != null)
            {
                SubDExec.ClearSoftSelection();

                IwTArray<IwPolyVertex> selectedVertices = new IwTArray<IwPolyVertex>();
                // Execute acts on every vertex of the mesh, and so does update-in-place.
                SubDExec.ControlMesh.GetPolyVertices(selectedVertices);
                Dictionary<IwPolyEdge, IwVector3d> vertMovements = null;
                // Movements are computed from the placement for all mesh vertices; no null-check
                // on Transform is made.
                vertMovements = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(selectedVertices, Transform, null);

                MoveOperation = new IwMoveVerticesPMO(vertMovements, ConstrainedMove);
                MoveOperation.ExecuteCommand(SubDExec.ControlMesh);

                // Snapping runs after the move, on the same movement set.
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertMovements);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (MoveOperation != null)
                MoveOperation.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
        }
        /// <summary>
        /// The previous movements are rolled back first, so the new set is computed from the
        /// vertices' points before this command moved them.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            if (MoveOperation != null)
            {
                MoveOperation.UndoVertexMovement(SubDExec.ControlMesh);
                IwTArray<IwPolyVertex> selectedVertices = new IwTArray<IwPolyVertex>();
                SubDExec.ControlMesh.GetPolyVertices(selectedVertices);
                Dictionary<IwPolyEdge, IwVector3d> vertMovements = null;
                vertMovements = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(selectedVertices, Transform, null);

                // The recomputed set replaces the old one, so a later undo reverses the latest
                // update.
                MoveOperation.m_vertexMovements = vertMovements;
                MoveOperation.Update(SubDExec.ControlMesh);

                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertMovements);
            }
            return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
        }

        public override bool IsGeometricOnly
        {
            get
            {
                return true;
            }
        }
        protected override bool CanUpdateInPlace()
        {
            return true;
        }

        public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
        {
            // Only commands of the same runtime type are considered for merging.
            if (previousCmd.GetType() != this.GetType())
            {
                return false;
            }
            if (this.GetType().ToString() != "ResizeAllCmd")
            {
                return false;
            }

            // The type check above makes this cast succeed.
            ResizeAllCmd command = previousCmd as ResizeAllCmd;
            if (command.Scale.Length() > 0 && Scale.Length() > 0)
            {
                // Scale commands cannot be merged (because we cannot repeat this action after proceeding with an unrelated operation)
                if (command.Transform.Origin.DistanceBetween(Transform.Origin) < 1e-12 &&
                    command.Transform.ZAxis.DistanceBetween(Transform.ZAxis) < 1e-12 &&
                    command.Transform.XAxis.DistanceBetween(Transform.XAxis) < 1e-12)
                {
                    return false;
                }
                return false;
            }

            // Similarly, reverting a scale operation must not be merged with a succeeding operation.
            if (command.Scale.Length() > 0 || Scale.Length() > 0)
            {
                return false;
            }

            return true;
        }

        public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
        {
            ResizeAllCmd command = previousCmd as ResizeAllCmd;
            if (command == null)
            {
                IwAssert.Fails();
            }

            // When both commands carry a scale, the scale vectors are combined with Multiply and
            // Transform is left unchanged.
            if (Scale.Length() > 0 && command.Scale.Length() > 0)
            {
                Scale = Scale.Multiply(command.Scale);
                return;
            }

            // We need a coordinate system that is the inverse of our own and apply it to the previous transform in order to get back to where we were:
            IwAxis2Placement inverseResult = command.Transform.TransformAxis2Placement(Transform);
            Transform = inverseResult;
        }
        public override string GetName() => "Resize";
    }
}
