/*
 * Extrudes the current face, edge or vertex selection of the control mesh along the command's
 * transform, and recomputes face extrusions in place when the transform changes. The face branch
 * groups faces by edge adjacency into m_faceGroupsNonSer and derives a movement description from
 * the inverted NodeTransformWithScale mapped through Transform. It then runs a split-move-bridge
 * operation. The edge and vertex branches compute moves from the selected vertices and
 * FirstObjectTransform, run an extrude operation and replace CurrentSelection with the new
 * elements. UpdateInPlace reuses the stored face groups and MoveOperation to undo and reapply
 * movements, and hands edge and vertex cases to the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp;

namespace Teltazo.SubCommands
{
	[Serializable]
	[PersistedContract("psiw.subcommands.extrudeselectedcmd", 1)]
	public class ExtrudeSelectedCmd : TransformSelectedCmd
	{
		/// <summary>
		/// Kept only in memory so UpdateInPlace can recompute moves for the same groups; after
		/// deserialization it is null and the face recomputation is skipped.
		/// </summary>
		[NonSerialized]
		protected IwTGroups<IwPolyFace> m_faceGroupsNonSer;

		[field: PersistedField(1)]
		protected IwSplitMoveBridgePMO SMBOperation { get; set; }

		[field: PersistedField(2)]
		protected IwExtrudeEdgesPMO ExtrudeEdgesOperation { get; set; }

		[field: PersistedField(3)]
		protected IwExtrudeVerticesPMO ExtrudeVerticesOperation { get; set; }

		public ExtrudeSelectedCmd(AbstractExecutive executive)
			: base(executive)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (!this.IsDisposed)
			{
				if (disposing)
				{
					if (SMBOperation != null) { SMBOperation.Dispose(); }
					if (ExtrudeEdgesOperation != null) { ExtrudeEdgesOperation.Dispose(); }
					if (ExtrudeVerticesOperation != null) { ExtrudeVerticesOperation.Dispose(); }
					if (m_faceGroupsNonSer != null) { m_faceGroupsNonSer.Dispose(); }
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			if (SubDExec != null)
			{
				if (SubDExec.CurrentSelection is PolyFaceSelection)
				{
					PolyFaceSelection selection = (PolyFaceSelection)SubDExec.CurrentSelection;
					IwTArray<IwPolyFace> selectedFaceArray = selection.GetSelectedFaces();
					m_faceGroupsNonSer = new IwTGroups<IwPolyFace>();
					IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedFaceArray,
						IwPolyFaceGroupingType.EdgeGrouping, m_faceGroupsNonSer);

					// Only origin and scale come from the inverse node transform mapped through
					// Transform, while translateP1's axes come straight from Transform.
					IwAxis2Placement inverseScaleTransform = NodeTransformWithScale.Invert();
					IwAxis2Placement inverseOrthogonalScaleTransform = Transform.TransformAxis2Placement(inverseScaleTransform);

					IwAxis2Placement translateP1 = new IwAxis2Placement(inverseOrthogonalScaleTransform.Origin,
						Transform.XAxis, Transform.YAxis);
					IwVertexMovementDescription movementDescription = new IwVertexMovementDescription(IwMovementType.Transformation);
                    // The initial execute sets SymmetryCrossing and the uniform Scale;
                    // UpdateInPlace builds its description the same way.
                    movementDescription.SymmetryCrossing = true;
					translateP1.Scale = inverseOrthogonalScaleTransform.Scale;
					movementDescription.Transformation = translateP1;
					// The uniform Scale takes just the x component: a scale of (2, 3, 4) gives 2,
					// while translateP1 keeps all three components.
					movementDescription.Scale = inverseOrthogonalScaleTransform.Scale.x;
					movementDescription.MirrorTransformation = InstanceOrMirrorTransform;

					Dictionary<IwPolyEdge, IwVector3d> moveDictionary = new Dictionary<IwPolyEdge, IwVector3d>();
					IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(m_faceGroupsNonSer, movementDescription, moveDictionary);

					// Storing the operation in MoveOperation lets UpdateInPlace later undo and
					// replace its vertex movements.
					SMBOperation = new IwSplitMoveBridgePMO(m_faceGroupsNonSer, moveDictionary, true);
					MoveOperation = SMBOperation;
					SMBOperation.ExecuteCommand(SubDExec.ControlMesh);
					// The snap receives the same dictionary instance the operation was built with.
					SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveDictionary);
				}

				if (SubDExec.CurrentSelection is PolyEdgeSelection)
				{
					GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange);

					PolyEdgeSelection selection = (PolyEdgeSelection)SubDExec.CurrentSelection;
					IwTArray<IwPolyVertex> selectedVertArray = SubDExec.CurrentSelection.GetPolyVertices();
					// Here the mirror side comes from the selection's FirstObjectTransform rather
					// than InstanceOrMirrorTransform.
					IwAxis2Placement toChange = SubDExec.CurrentSelection.FirstObjectTransform;
					Dictionary<IwPolyEdge, IwVector3d> moveDictionary = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(selectedVertArray,
						  Transform, toChange);

					IwTArray<IwPolyEdge> polyEdgeArray = selection.GetUniqueEdges();
					ExtrudeEdgesOperation = new IwExtrudeEdgesPMO(polyEdgeArray, moveDictionary);
					MoveOperation = ExtrudeEdgesOperation;
					ExtrudeEdgesOperation.ExecuteCommand(SubDExec.ControlMesh);
					SubDExec.SnapVerticesToReferenceOrSymmetryPlane(ExtrudeEdgesOperation.m_vertexMovements);

					// CurrentSelection is replaced directly with a selection that holds only the
					// newly created edges.
					SubDExec.CurrentSelection = new PolyEdgeSelection(SubDExec);

					foreach (IwPolyEdge polyEdge in ExtrudeEdgesOperation.m_newEdges)
					{
						SubDExec.CurrentSelection.Add(polyEdge.UniqueId);
					}

					result.NewSelection = SubDExec.CurrentSelection;
				}

				if (SubDExec.CurrentSelection is PolyVertexSelection)
				{
					GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange);

					IwTArray<IwPolyVertex> selectedVertArray = SubDExec.CurrentSelection.GetPolyVertices();
					IwAxis2Placement toChange = SubDExec.CurrentSelection.FirstObjectTransform;
					Dictionary<IwPolyEdge, IwVector3d> moveDictionary = IwPolyModelerFunctions.ComputeVertexMovementsFromTransform(selectedVertArray,
							Transform, toChange);

					ExtrudeVerticesOperation = new IwExtrudeVerticesPMO(selectedVertArray, moveDictionary);
					MoveOperation = ExtrudeVerticesOperation;
					ExtrudeVerticesOperation.ExecuteCommand(SubDExec.ControlMesh);
					SubDExec.SnapVerticesToReferenceOrSymmetryPlane(ExtrudeVerticesOperation.m_vertexMovements);

					SubDExec.CurrentSelection = new PolyVertexSelection(SubDExec);
					foreach (IwPolyVertex polyVertex in ExtrudeVerticesOperation.m_newVertices)
					{
						SubDExec.CurrentSelection.Add(polyVertex.UniqueId);
					}

					result.NewSelection = SubDExec.CurrentSelection;
				}

				// Runs after whichever branch ran, including when none matched, removing vertices
				// left with no connections before invalidation.
				SubDExec.ControlMesh.DeleteStandalonePolyVertices();

				SubDExec.Invalidate(ValidationTypes.None);
				SubDExec.Invalidate(ValidationTypes.Geometry);

				// The returned result flags geometry and selection change whether or not any
				// branch ran.
				return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange);
			}

			return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange);
		}

		/// <summary>
		/// Each created operation is undone on the control mesh, and then the recorded tweak table
		/// edits are restored.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			if (SMBOperation != null)
			{
				SMBOperation.Undo(SubDExec.ControlMesh);
			}

			if (ExtrudeEdgesOperation != null)
			{
				ExtrudeEdgesOperation.Undo(SubDExec.ControlMesh);
			}

			if (ExtrudeVerticesOperation != null)
			{
				ExtrudeVerticesOperation.Undo(SubDExec.ControlMesh);
			}

			UndoTweakTableEdits();

			return GeomOperationTypes.Geometry;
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

		/// <summary>
		/// m_faceGroupsNonSer is set only by the face branch, so the face recomputation runs only
		/// after a face extrusion in this session.
		/// </summary>
		protected override GeomOperationTypes UpdateInPlace()
		{
			if (m_faceGroupsNonSer != null)
			{
				// The previous movement is undone first, so the recomputed moves start from the
				// unmoved positions.
				this.MoveOperation.UndoVertexMovement(this.SubDExec.ControlMesh);

				// This description is built with the same steps as in ExecuteInternal, so an
				// update with an unchanged transform yields the same moves.
				IwVertexMovementDescription movementDescription = new IwVertexMovementDescription(IwMovementType.Transformation);

				IwAxis2Placement inverseScaleTransform = NodeTransformWithScale.Invert();
				IwAxis2Placement inverseOrthogonalScaleTransform = Transform.TransformAxis2Placement(inverseScaleTransform);

				IwAxis2Placement translateP1 = new IwAxis2Placement(inverseOrthogonalScaleTransform.Origin,
					Transform.XAxis, Transform.YAxis);
				movementDescription.SymmetryCrossing = true;
				translateP1.Scale = inverseOrthogonalScaleTransform.Scale;
				movementDescription.Transformation = translateP1;
				movementDescription.Scale = inverseOrthogonalScaleTransform.Scale.x;
				movementDescription.MirrorTransformation = InstanceOrMirrorTransform;

				Dictionary<IwPolyEdge, IwVector3d> moveDictionary = new Dictionary<IwPolyEdge, IwVector3d>();

				IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(this.m_faceGroupsNonSer, movementDescription,
					moveDictionary);

				// The movement table is swapped before Update, so the mesh is rebuilt with the new
				// moves, which are then snapped.
				this.MoveOperation.m_vertexMovements = moveDictionary;
				this.MoveOperation.Update(this.SubDExec.ControlMesh);

				this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveDictionary);
			}

			// Edge and vertex extrusions use the base in-place update; when neither exists, only
			// Geometry is reported.
			if (ExtrudeEdgesOperation != null || ExtrudeVerticesOperation != null)
			{
				return base.UpdateInPlace();
			}

			return GeomOperationTypes.Geometry;
		}

		public override string GetName()
		{
			return "Extrude";
		}


	}
}
