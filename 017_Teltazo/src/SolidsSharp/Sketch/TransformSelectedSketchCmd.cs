/*
 * Moves the current sketch selection by the inherited Transform and Scale, and supports continuous
 * dragging. Vertex or edge selections become weighted vertex movements applied by an
 * IwMoveVerticesSKO. Dimension selections become one shared in-sketch offset per dimension,
 * applied by an IwMoveDimensionsSKO. The first execution snapshots the whole sketch into
 * DynamicUndoStream: while that snapshot exists undo restores it wholesale, and once it is removed
 * undo reverses the stored move operations instead. UpdateInPlace reverses and recomputes the
 * moves during a drag, and merging folds an earlier command of the same type into this one.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedContract("psiw.solidsharp.sketch.transformselectedsketchcmd", 1)]
    [System.Serializable]
	public class TransformSelectedSketchCmd : TransformSelectedCmd
    {
		public SketchExecutive SketchExec
		{
			// Null when the executive is not a SketchExecutive, which ExecuteInternal checks
			// before touching the selection.
			get { return AbsExec as SketchExecutive; }
		}

        [field: PersistedField(1)]
        public IwMoveVerticesSKO SketchMoveOperation { get; set; }

        [PersistedField(3)]
        protected System.IO.MemoryStream DynamicUndoStream = null;

        [field: PersistedField(2)]
        protected IwMoveDimensionsSKO SketchMoveDimensionsOperation { get; set; }

        public TransformSelectedSketchCmd()
            : base(null)
        {
        }

        public TransformSelectedSketchCmd(AbstractExecutive executive)
            : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // The vertex move operation is disposed only on an explicit dispose; the base
                // class is then always called once.
                if (disposing)
                {
                    if (SketchMoveOperation != null)
                    {
                        SketchMoveOperation.Dispose();
                    }
                }

				base.Dispose(disposing);
			}
        }

        /// <summary>
        /// This is a modest hack to get around a history issue involved with continuous dragging
        /// This object records the sketch file from the intial Execute until we are either done
        /// or we have to update it.  When we complete a drag or can no longer use in place update of the
        /// drag results the HasDynamicUndoStream becomes false and we can rollback into a consistent state.
        /// In manipulation mode the Undo on this command will come in after the end result is set at the bottom
        /// of the AbstractExecutive mainloop.  In this situation we need to extract the DynamicUndo stream
        /// </summary>
        public bool HasDynamicUndoStream()
        {
            if (DynamicUndoStream == null)
            {
                return false;
            }

            return true;
        }

        public void RestoreFromDynamicUndoStream()
        {
            using (var diagnosticOp = SketchCommandDiagnostics.Begin(this, "RestoreDrag", CommandStack.StackChangeType.Update))
            {
                if (DynamicUndoStream != null)
                {
                    // Rewound before reading because the stream may have been read or written
                    // before. The rebuilt sketch's sub-objects are swapped into the live sketch,
                    // and then the temporary copy and the stream are disposed, which hands undo
                    // over to the move operations.
                    DynamicUndoStream.Position = 0;
                    IwSketch previousSketch = null;

                    IwSketch.ReadSketchFromMemoryStream(DynamicUndoStream, out previousSketch);
                    DynamicUndoStream.Position = 0;
                    SketchExec.Sketch.SwapSubObjects(previousSketch, true);

                    previousSketch.Dispose();

                    DynamicUndoStream.Dispose();
                    DynamicUndoStream = null;
                }

                // Begin may return null, hence the null-conditional call.
                diagnosticOp?.Complete(GeomOperationTypes.Geometry);
            }
        }

        public void RemoveDynamicUndoStream()
        {
            using (var diagnosticOp = SketchCommandDiagnostics.Begin(this, "ForgetDrag", CommandStack.StackChangeType.Update))
            {
                // Drops the snapshot without restoring it, so the current geometry stays and later
                // undos reverse the move operations. The stream must exist when this is called.
                DynamicUndoStream.Dispose();
                DynamicUndoStream = null;

                diagnosticOp?.Complete(GeomOperationTypes.Geometry);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A snapshot is taken only when none is held, so repeated executions during one drag
            // keep the original state.
            if (DynamicUndoStream == null)
            {
                System.IO.MemoryStream undoStream = new System.IO.MemoryStream();
                IwSketch.WriteSketchToMemoryStream(SketchExec.Sketch, undoStream);
                undoStream.Flush();
                undoStream.Position = 0;
				
                DynamicUndoStream = undoStream;
            }


			if(SketchExec != null)
			{
                // Vertex and edge selections both move through their weighted vertices.
                if (SketchExec.CurrentSelection.SelectionType == TopologyType.Vertex || SketchExec.CurrentSelection.SelectionType == TopologyType.Edge )
                {
                    IwTArray<WeightedSketchVertex> WeightedVertices = SketchExec.CurrentSketchSelection.GetWeightedSketchVertices();

                    if (WeightedVertices != null && WeightedVertices.Size > 0)
                    {
                        Dictionary<System.Guid, IwVector3d> vertexMovements;
                        // Scale is used only when it is non-zero and not a unitized vector; a zero
                        // or unitized Scale takes the transform-only path.
                        if (Scale.Length() > 0 && !Scale.IsUnitizedVector())
                        {
                            vertexMovements = IwSketchingOperation.ComputeWeightedVertexMovementsFromScale(WeightedVertices, Scale, Transform, NodeTransformWithScale);
                        }
                        else
                        {
                            vertexMovements = IwSketchingOperation.ComputeWeightedVertexMovementsFromTransform(WeightedVertices, Transform, NodeTransformWithScale);
                        }

                        // Each execution creates a new vertex move operation, replacing the
                        // previous reference.
                        SketchMoveOperation = new IwMoveVerticesSKO(vertexMovements);
                        SketchMoveOperation.ExecuteCommand(SketchExec.Sketch);
                    }

                    // Vertex moves invalidate with ValidationTypes.None, whereas dimension moves
                    // below use ValidationTypes.All.
                    AbsExec.Invalidate(ValidationTypes.None);



                    return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
                }
                else if(SketchExec.CurrentSelection.SelectionType == TopologyType.Unknown )
                {
                    IwTArray<IwSketchDimension> Dimensions = (SketchExec.CurrentSelection as SketchDimensionSelection).GetSelectedDimensions();
                    Dictionary<System.Guid, IwVector3d> constraintMovements = new Dictionary<System.Guid, IwVector3d>();
                    IwAxis2Placement globalToSketch = SketchExec.Sketch.SketchPlane;
                    IwAxis2Placement SketchAxis = globalToSketch.Invert();
                    // Transform.Origin is mapped into sketch coordinates with the inverse of the
                    // sketch plane, and every non-null selected dimension gets that same offset,
                    // keyed by GUID.
                    IwVector3d pInSketch = SketchAxis.TransformVector(Transform.Origin);

                    for (int i = 0; i < Dimensions.Size; i++)
                    {
                        IwSketchDimension dim = Dimensions[i];
                        if (dim != null)
                        {
                            constraintMovements.Add(dim.UniqueGUID, pInSketch);
                        }
                    }

                    SketchMoveDimensionsOperation = new IwMoveDimensionsSKO(constraintMovements);
                    SketchMoveDimensionsOperation.ExecuteCommand(SketchExec.Sketch);

                    AbsExec.Invalidate(ValidationTypes.All);

                    return new GeomCommandExecutionResult(GeomOperationTypes.Geometry);
                }
			}

			// A missing executive or any other selection type reports NoChange.
			return GeomCommandExecutionResult.NoChange;
		}
		
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {

            // A held snapshot takes priority; the move operations are reversed only after the
            // snapshot has been removed, and both are reversed if both exist.
            if (HasDynamicUndoStream() )
            {
                RestoreFromDynamicUndoStream();

            }
            else
            {
                if (SketchMoveOperation != null)
                {
                    SketchMoveOperation.Undo(SketchExec.Sketch);
                }

                if (SketchMoveDimensionsOperation != null)
                {
                    SketchMoveDimensionsOperation.Undo(SketchExec.Sketch);
                }
            }

            return GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Update this command based on changes to the selection
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            // During a drag each move is first reversed, then recomputed from the current
            // selection and the latest Transform and Scale, and reapplied with Update. This keeps
            // the offsets measured from the pre-move positions instead of compounding.
            if (SketchMoveOperation != null)
            {
                SketchMoveOperation.UndoVertexMovement(SketchExec.Sketch);
                var WeightedVertices = SketchExec.CurrentSketchSelection.GetWeightedSketchVertices();
                Dictionary<System.Guid, IwVector3d> vertexMovements;
                if (Scale.Length() > 0 && !Scale.IsUnitizedVector() )
                {
                    vertexMovements = IwSketchingOperation.ComputeWeightedVertexMovementsFromScale(WeightedVertices, Scale, Transform, NodeTransformWithScale);
                }
                else
                {
                    vertexMovements = IwSketchingOperation.ComputeWeightedVertexMovementsFromTransform(WeightedVertices, Transform, NodeTransformWithScale);
                }

                // The recomputed map replaces the operation's movements directly before Update
                // applies them.
                SketchMoveOperation.m_vertexMovements = vertexMovements;
                SketchMoveOperation.Update(SketchExec.Sketch);
            }

            if (SketchMoveDimensionsOperation != null)
            {
                SketchMoveDimensionsOperation.UndoConstraintMovement(SketchExec.Sketch);
                IwTArray<IwSketchDimension> Dimensions = (SketchExec.CurrentSelection as SketchDimensionSelection).GetSelectedDimensions();
                Dictionary<System.Guid, IwVector3d> constraintMovements = new Dictionary<System.Guid, IwVector3d>();
                IwAxis2Placement globalToSketch = SketchExec.Sketch.SketchPlane;
                IwAxis2Placement SketchAxis = globalToSketch.Invert();
                IwVector3d pInSketch = SketchAxis.TransformVector(Transform.Origin);

                for (int i = 0; i < Dimensions.Size; i++)
                {
                    IwSketchDimension dim = Dimensions[i];
                    if (dim != null)
                    {
                        constraintMovements.Add(dim.UniqueGUID, pInSketch);
                    }
                }

                // Dimension offsets are stored in the operation's m_vertexMovements field, the
                // same way as in the vertex branch.
                SketchMoveDimensionsOperation.m_vertexMovements = constraintMovements;
                SketchMoveDimensionsOperation.Update(SketchExec.Sketch);
            }

            return GeomOperationTypes.Geometry;

        }

		/// <summary>
		/// Try and merge the previous command into this one.
		/// </summary>
		/// <param name="previousCmd">
		/// A <see cref="AbstractSubObjectCommand"/>
		/// </param>
		/// <returns>
		/// A <see cref="System.Boolean"/>
		/// </returns>
		public override bool CanMergeWithPreviousCommand(AbstractSubObjectCommand previousCmd)
		{
			// Merging requires the same runtime type and no scale on either command.
			if (previousCmd.GetType() != GetType())
			{
				return false;
			}
			
			if (GetType().ToString() != "TransformSelectedCmd")
            {
                return false;
            }

            TransformSelectedCmd prevTx = previousCmd as TransformSelectedCmd;
            // A non-zero Scale on either command blocks the merge.
            if (prevTx.Scale.Length() > 0 || Scale.Length() > 0)
            {
                return false;
            }

			return true;
		}
		
		/// <summary>
		/// Swap this command with the previous one and throw that one away if
		/// nothing gets removed from this selection so they can be merged.
		/// </summary>
		/// <param name="previousCmd">
		/// A <see cref="AbstractSubObjectCommand"/>
		/// </param>
		public override void MergePreviousCommandIntoThisCommand(AbstractSubObjectCommand previousCmd)
        {
            TransformSelectedSketchCmd newPrev = previousCmd as TransformSelectedSketchCmd;
            if (newPrev == null)
            {
                // A previous command of any other type triggers IwAssert.Fails.
                IwAssert.Fails();
            }

            // When both commands carry scale, the scales are combined with Multiply and the method
            // returns, leaving Transform and the move operations unchanged.
            if (Scale.Length() > 0 && newPrev.Scale.Length() > 0)
            {
                Scale = Scale.Multiply(newPrev.Scale);
                return;
            }

            // Update our TX value with the previous version.
            IwAxis2Placement intermediateTX = newPrev.Transform.TransformAxis2Placement(Transform);
            // Transform becomes the previous transform applied to this command's placement, so the
            // merged command covers both steps.
            Transform = intermediateTX;

            if (SketchMoveOperation != null)
            {
                // The previous command's vertex move operation goes to SwapMoveUndo on whichever
                // operation this command holds; if it holds neither, IwAssert.Fails is called.
                SketchMoveOperation.SwapMoveUndo(newPrev.SketchMoveOperation);
            }
            else if (SketchMoveDimensionsOperation != null)
            {
                SketchMoveDimensionsOperation.SwapMoveUndo(newPrev.SketchMoveOperation);
            }
            else
                IwAssert.Fails();
        }
	}
}
