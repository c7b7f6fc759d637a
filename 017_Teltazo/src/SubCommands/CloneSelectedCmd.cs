/*
 * Clones the current face, edge or vertex selection of the control mesh, moves the copies by the
 * command's transform and selects the new elements. ExecuteInternal picks a branch by the
 * selection's runtime type. Each branch computes per-edge vertex movements from the selected
 * vertices, Transform and InstanceOrMirrorTransform, then builds the matching clone operation,
 * stores it in MoveOperation and runs it on ControlMesh. It then snaps the moved vertices and
 * fills a new selection from the operation's new elements. UndoInternal reverses whichever
 * operation properties are non-null, then calls UndoTweakTableEdits, which pairs with the
 * SetupTweakUndo call made at the start of execution.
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
	[PersistedContract("psiw.subcommands.cloneselectedcmd", 1)]
	public class CloneSelectedCmd : TransformSelectedCmd
	{
		/// <summary>
		/// ExecuteInternal sets this only in its face branch; while it is null, Dispose and
		/// UndoInternal skip it.
		/// </summary>
		[field: PersistedField(1)]
		protected IwCloneFacesPMO CloneFacesOperation { get; set; }

		[field: PersistedField(2)]
		protected IwCloneEdgesPMO CloneEdgesOperation { get; set; }

		[field: PersistedField(3)]
		protected IwCloneVerticesPMO CloneVerticesOperation { get; set; }

		public CloneSelectedCmd(AbstractExecutive executive)
			: base(executive)
		{
		}

		/// <summary>
		/// Owned operations are disposed only on an explicit dispose, and the IsDisposed guard
		/// makes a second call do nothing before base.Dispose runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!this.IsDisposed)
			{
				if (disposing)
				{
					if (CloneFacesOperation != null) { CloneFacesOperation.Dispose(); }
					if (CloneEdgesOperation != null) { CloneEdgesOperation.Dispose(); }
					if (CloneVerticesOperation != null) { CloneVerticesOperation.Dispose(); }
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// The result always reports both a geometry and a selection change; when SubDExec is
			// null or no branch matches, NewSelection stays unset.
			GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.SelectionChange);
			if (SubDExec != null)
			{
				// Store off the selection's starting state, so we can undo it later
				this.SetupTweakUndo<IwPolyFace>();
				
				if (SubDExec.CurrentSelection is PolyFaceSelection)
				{
					PolyFaceSelection selection = (PolyFaceSelection)SubDExec.CurrentSelection;
					IwTArray<IwPolyVertex> selectedVertArray = SubDExec.CurrentSelection.GetPolyVertices();
					// The mirror placement is read once and used twice: to compute the movements
					// and as FirstObjectTransform of the new selection.
					IwAxis2Placement mirrorTransform = InstanceOrMirrorTransform;
					Dictionary<IwPolyEdge, IwVector3d> moveDictionary = IwPolyModelerFunctions.
						ComputeVertexMovementsFromTransform(selectedVertArray, Transform, mirrorTransform);

					IwTArray<IwPolyFace> selectedFaceArray = selection.GetSelectedFaces();
					// Selected faces are grouped by edge adjacency, and the clone operation
					// receives these groups rather than the flat face array.
					IwTGroups<IwPolyFace> selectedFaceGroups = new IwTGroups<IwPolyFace>();
					IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedFaceArray,
						IwPolyFaceGroupingType.EdgeGrouping, selectedFaceGroups);
					
					CloneFacesOperation = new IwCloneFacesPMO(selectedFaceGroups, false, moveDictionary);
					
					MoveOperation = CloneFacesOperation;
					CloneFacesOperation.ExecuteCommand(SubDExec.ControlMesh);

					// Tweaks are copied with the operation's m_forwardPointers, so this must
					// follow ExecuteCommand; it is skipped when there is no tweaker.
					if (SubDExec.LevelOfDetailTweaker != null)
					{
						SubDExec.LevelOfDetailTweaker.CopyTweaks(SubDExec.ControlMesh,
							CloneFacesOperation.m_forwardPointers);
					}

					SubDExec.SnapVerticesToReferenceOrSymmetryPlane(CloneFacesOperation.m_vertexMovements);

					PolyFaceSelection newSelection = new PolyFaceSelection(SubDExec);
					result.NewSelection = newSelection;
					foreach (IwPolyFace polyFace in CloneFacesOperation.m_newFaces)
					{
						newSelection.Add(polyFace.UniqueId);
					}
					newSelection.FirstObjectTransform = mirrorTransform;
				}

				// Each branch replaces the clone operation and NewSelection for its own element
				// type.
				if (SubDExec.CurrentSelection is PolyEdgeSelection)
				{
					PolyEdgeSelection selection = (PolyEdgeSelection)SubDExec.CurrentSelection;
					IwTArray<IwPolyVertex> selectedVertArray = SubDExec.CurrentSelection.GetPolyVertices();
					IwAxis2Placement mirrorTransform = InstanceOrMirrorTransform;
					Dictionary<IwPolyEdge, IwVector3d> moveDictionary = IwPolyModelerFunctions.
						ComputeVertexMovementsFromTransform(selectedVertArray, Transform, mirrorTransform);

					IwTArray<IwPolyEdge> polyEdgeArray = selection.GetUniqueEdges();
					CloneEdgesOperation = new IwCloneEdgesPMO(polyEdgeArray, moveDictionary);
					
					MoveOperation = CloneEdgesOperation;
					CloneEdgesOperation.ExecuteCommand(SubDExec.ControlMesh);

					// When reference constraint is on, each moved edge's start vertex is flagged
					// before snapping runs, so the snap sees the flag.
					if (SubDExec.ReferenceGeometry != null &&
					SubDExec.IsConstrainedToReferenceGeometry == true)
					{
						foreach (KeyValuePair<IwPolyEdge, IwVector3d> pair in CloneEdgesOperation.m_vertexMovements)
						{
							pair.Key.StartVertex.IsConstrainedToReference = true;
						}
					}

					SubDExec.SnapVerticesToReferenceOrSymmetryPlane(CloneEdgesOperation.m_vertexMovements);
					
					PolyEdgeSelection newSelection = new PolyEdgeSelection(SubDExec);
					result.NewSelection = newSelection;
					foreach (IwPolyEdge polyEdge in CloneEdgesOperation.m_newEdges)
					{
						newSelection.Add(polyEdge.UniqueId);
					}
					newSelection.FirstObjectTransform = mirrorTransform;
				}

				if (SubDExec.CurrentSelection is PolyVertexSelection)
				{
					IwTArray<IwPolyVertex> selectedVertArray = SubDExec.CurrentSelection.GetPolyVertices();
					IwAxis2Placement mirrorTransform = InstanceOrMirrorTransform;
					Dictionary<IwPolyEdge, IwVector3d> moveDictionary = IwPolyModelerFunctions.
						ComputeVertexMovementsFromTransform(selectedVertArray, Transform, mirrorTransform);

					CloneVerticesOperation = new IwCloneVerticesPMO(selectedVertArray, moveDictionary);
					MoveOperation = CloneVerticesOperation;
					CloneVerticesOperation.ExecuteCommand(SubDExec.ControlMesh);
					SubDExec.SnapVerticesToReferenceOrSymmetryPlane(CloneVerticesOperation.m_vertexMovements);

					PolyVertexSelection newSelection = new PolyVertexSelection(SubDExec);
					result.NewSelection = newSelection;
					foreach (IwPolyVertex polyVertex in CloneVerticesOperation.m_newVertices)
					{
						newSelection.Add(polyVertex.UniqueId);
					}
					newSelection.FirstObjectTransform = mirrorTransform;
				}

				// Geometry is invalidated once, after whichever branch ran, even if none matched.
				AbsExec.Invalidate(ValidationTypes.Geometry);
			}

			return result;
		}

		/// <summary>
		/// Each operation that was created is undone on the control mesh, and then the tweak table
		/// edits recorded by SetupTweakUndo are restored.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			if (CloneFacesOperation != null)
			{
				CloneFacesOperation.Undo(SubDExec.ControlMesh);
			}

			if (CloneEdgesOperation != null)
			{
				CloneEdgesOperation.Undo(SubDExec.ControlMesh);
			}

			if (CloneVerticesOperation != null)
			{
				CloneVerticesOperation.Undo(SubDExec.ControlMesh);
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
	}
}
