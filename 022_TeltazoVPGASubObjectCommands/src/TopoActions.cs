using System;
using System.Collections.Generic;
using System.Windows;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Modeling;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Cleans up the selected face region: requadizes it against a reference surface built from the
	/// selection, then sews the whole control mesh. Undo reverses both in the opposite order.
	/// </summary>
	[Serializable]
	public class TopoCleanupCmd : SubDCommand
	{
		IwRequadizePMO m_requadize;
		IwSewTopologyPMO m_sew;

		public TopoCleanupCmd(SubDExecutive executive) : base(executive)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (null != m_requadize)
					{
						m_requadize.Dispose();
					}
					if (null != m_sew)
					{
						m_sew.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			return new TopoCleanupCmd(SubDExec);
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var selection = SubDExec.CurrentSelection as PolyFaceSelection;

			IwAssert.NotNull(selection);

			// With no reference surface the requadize step is skipped and only sewing runs, so
			// m_requadize stays null and Undo and the new selection both skip it.
			IwSurface surface = SubDExec.CreateReferenceSurfaceFromSelection(0);

			if (null != surface)
			{
				var faces = selection.GetSelectedFaces();
				m_requadize = new IwRequadizePMO(faces, surface);
				m_requadize.ExecuteCommand(SubDExec.ControlMesh);
			}

			// Sewing runs even when requadizing was skipped and applies to the whole control mesh,
			// not just the selection.
			m_sew = new IwSewTopologyPMO();
			m_sew.ExecuteCommand(SubDExec.ControlMesh);

			var result = new GeomCommandExecutionResult(GeomOperationTypes.All);

			// The faces the requadize op reports become the new selection; if it reports none, the
			// current selection is kept.
			if (null != m_requadize && m_requadize.m_resultingFaces.Size > 0)
			{
				var newFaceSel = new PolyFaceSelection(SubDExec);
				foreach (var face in m_requadize.m_resultingFaces)
				{
					newFaceSel.Add(face);
				}
				result.NewSelection = newFaceSel;
			}
			return result;
		}

		protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
		{
			// Undo runs in the reverse of Execute: the sew is undone first because it worked on
			// the mesh the requadize left behind.
			if (null != m_sew)
			{
				m_sew.Undo(SubDExec.ControlMesh);
			}

			if (null != m_requadize)
			{
				m_requadize.Undo(SubDExec.ControlMesh);
			}

			return GeomOperationTypes.ForceFullUpdate;
		}


		public override string GetName()
		{
			return CommandLabels.SubDTopoCleanup;
		}
	}   // end of class TopoCleanupCmd


	/// <summary>
	/// Command that clears all mesh boundaries or assigns a new mesh boundary ID to selected faces.
	/// </summary>
	[Serializable]
	public class SurfaceBoundaryCmd : SubDCommand
	{
		IwSetMaterialPMO m_setMaterial;
		public int MaxReferenceMeshID;

		/// <summary>
		/// Gets or sets a bool value if boundaries should be cleared or assigned a new ID.
		/// </summary>
		public bool ClearBoundaries { get; set; }
		/// <summary>
		/// Gets or sets a bool value if selected boundaries should be cleared instead of all surface boundaries.
		/// </summary>
		public bool ClearSelectedBoundaries { get; set; }

		public SurfaceBoundaryCmd( SubDExecutive executive ) : base( executive )
		{
			MaxReferenceMeshID = 0;
		}

		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing )
				{
					if ( null != m_setMaterial )
					{
						m_setMaterial.Dispose();
					}
				}
				base.Dispose( disposing );
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			// Only ClearBoundaries is carried over; ClearSelectedBoundaries and MaxReferenceMeshID
			// go back to their defaults in the copy.
			return new SurfaceBoundaryCmd( SubDExec )
			       	{
			       		ClearBoundaries = ClearBoundaries
			       	};
		}

		/// <summary>
		/// Returns every face in the control mesh whose MaterialID matches the ID of any face in
		/// fSel. An empty fSel gives an empty result.
		/// </summary>
		IwTArray<IwPolyFace> GetFacesWithID( IwTArray<IwPolyFace> fSel )
		{
			var faces = new IwTArray<IwPolyFace>();

			// clear entire boundary, get selected faces IDs
			var idsFromSelection = new HashSet<int>();
			foreach ( var face in fSel )
			{
				int id = face.MaterialID;
				if ( !idsFromSelection.Contains( id ) )
				{
					idsFromSelection.Add( id );
				}
			}
			var allFaces = new IwTArray<IwPolyFace>();
			SubDExec.ControlMesh.GetPolyFaces(allFaces);
			foreach ( var face in allFaces )
			{
				var id = face.MaterialID;
				if ( idsFromSelection.Contains( id ) )
				{
					faces.Add( face );
				}
			}
			return faces;
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var faces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyFace> selectedFaces = null;
			SubDExec.ControlMesh.GetPolyFaces( faces );
			// ID 0 means no boundary. Clearing sets either the selected faces or every face in the
			// mesh to 0.
			if ( ClearBoundaries )
			{
				if ( ClearSelectedBoundaries )
				{
					var selection = SubDExec.CurrentSelection as PolyFaceSelection;
					IwAssert.NotNull( selection );

					selectedFaces = selection.GetSelectedFaces();
					m_setMaterial = new IwSetMaterialPMO( selectedFaces, 0 );
					m_setMaterial.ExecuteCommand( SubDExec.ControlMesh );
				}
				else
				{
					m_setMaterial = new IwSetMaterialPMO( faces, 0 );
					m_setMaterial.ExecuteCommand( SubDExec.ControlMesh );
				}
			}
			else
			{
				var selection = SubDExec.CurrentSelection as PolyFaceSelection;
				IwAssert.NotNull( selection );
				selectedFaces = selection.GetSelectedFaces();
				// The new ID is one past the highest ID in use, counting MaxReferenceMeshID too,
				// so it never matches an existing boundary. For example, if faces use 0, 2 and 5
				// and MaxReferenceMeshID is 3, the selection gets 6.
				int NewMeshID = MaxReferenceMeshID;
				foreach ( var face in faces )
				{
					NewMeshID = Math.Max(NewMeshID, face.MaterialID);
				}
				m_setMaterial = new IwSetMaterialPMO( selectedFaces, NewMeshID + 1 );
				m_setMaterial.ExecuteCommand( SubDExec.ControlMesh );
			}
			// Boundary IDs feed the computed surface, so it is marked for recompute.
			SubDExec.Invalidate(ValidationTypes.Compute);
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
		{
			if ( null != m_setMaterial )
			{
				m_setMaterial.Undo( SubDExec.ControlMesh );
			}
			return GeomOperationTypes.ForceFullUpdate;
		}

		public override string GetName()
		{
			return CommandLabels.SurfaceBoundary;
		}
	} // End of SurfaceBoundary cmd class

	/// <summary>
	/// Assuming a selection of a lamina polyedge, this command will take the immediate surrounding faces and collapse them to make a big face.
	/// Collapsing will happen only away from symmetry plane/reference surface.
	/// If symmetry or reference is present, on constrained vertices will be snapped back.
	/// </summary>
	[Serializable]
	public class TopoQuadFillCmd : SubDCommand
	{
		TopoQuadFillLaminaLoopsCmd m_fillLaminaCmd;
		SelectionCmd m_selectionCmd;
		TopoCleanupCmd m_reQuadizeCmd;
		IwMoveVerticesPMO m_snapVerts;

		public TopoQuadFillCmd( SubDExecutive executive ) : base( executive )
		{
			m_fillLaminaCmd = new TopoQuadFillLaminaLoopsCmd( executive );
			// m_reQuadizeCmd is never executed here, but UndoInternal still calls its Undo.
			m_reQuadizeCmd = new TopoCleanupCmd( executive );
		}

		protected override void Dispose( bool disposing )
		{
			if ( !disposed )
			{
				if ( disposing )
				{
					if ( null != m_fillLaminaCmd )
						m_fillLaminaCmd.Dispose();
					if ( null != m_selectionCmd )
						m_selectionCmd.Dispose();
					if ( null != m_reQuadizeCmd )
						m_reQuadizeCmd.Dispose();
					if ( null != m_snapVerts )
						m_snapVerts.Dispose();
				}
				base.Dispose( disposing );
			}
		}

		public override AbstractSubObjectCommand Copy()
		{
			return new TopoQuadFillCmd( SubDExec );
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			var computeType = GeomOperationTypes.None;
			computeType |= m_fillLaminaCmd.Execute();

			// Starts out true and stays true when there is no face selection, so the snap step can
			// still run.
			bool bAllVertsConstrainedToRef = true;
			var selection = SubDExec.CurrentSelection as PolyFaceSelection;
			if ( null != selection )
			{
				var faces = selection.GetSelectedFaces();
				// Stops at the first vertex of any selected face that is not constrained to the
				// reference.
				for (int i = 0; i < faces.Size; i++)
				{
					var verts = faces[i].GetPolyVertices();
					for (int j = 0; j < verts.Size; j++ )
					{
						if ( !verts[j].IsConstrainedToReference )
						{
							bAllVertsConstrainedToRef = false;
							break;
						}
					}
					if ( !bAllVertsConstrainedToRef )
						break;
				}

				// Since command actually swaps out a new collapsed face (and original faces are deleted)
				// Need to restore content/selection state to selection incase downstream ops use topo.
				m_selectionCmd = new SelectionCmd( SubDExec, selection );
				computeType |= m_selectionCmd.Execute();
			}

			// Constrain only when being geometrically constrained.
			if ( ( SubDExec.IsConstrainedToReferenceGeometry && bAllVertsConstrainedToRef ) || SubDExec.ReferenceGeometry != null )
			{
				var verts = SubDExec.CurrentSelection.GetPolyVertices();
				if ( verts.Size > 0 )
				{
					// Setup a move op but do not move anything. That, in turn will snap vertices which should end up in the mirrored pair.
					var moves = new Dictionary<IwPolyEdge, IwVector3d>();
					for ( int i = 0; i < verts.Size; i++ )
					{
						// Each vertex is keyed by its EdgeList. Add throws if two vertices share
						// the same key.
						moves.Add( verts[i].EdgeList, new IwVector3d(0, 0, 0));
						// Vertices are flagged as constrained before the snap so the snap treats
						// them as constrained.
						verts[i].IsConstrainedToReference = true;
					}
					// The zero-offset move is executed before snapping so the mesh state before
					// the snap is recorded for undo.
					m_snapVerts = new IwMoveVerticesPMO(moves, false);
					m_snapVerts.ExecuteCommand( SubDExec.ControlMesh );
					SubDExec.SnapVerticesToReferenceOrSymmetryPlane( moves );
				}
			}

			return new GeomCommandExecutionResult( computeType );
		}

		protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
		{
			// Undo runs in the reverse of Execute: the snap first, then the selection restore,
			// then the lamina fill.
			var computeType = GeomOperationTypes.None;
			if ( null != m_snapVerts )
				m_snapVerts.Undo( SubDExec.ControlMesh );
			computeType |= m_reQuadizeCmd.Undo( CommandStack.StackChangeType.MoveBack );
			if ( null != m_selectionCmd )
				computeType |= m_selectionCmd.Undo( CommandStack.StackChangeType.MoveBack );
			computeType |= m_fillLaminaCmd.Undo( CommandStack.StackChangeType.MoveBack );

			return computeType;
		}

		public override string GetName()
		{
			return CommandLabels.SubDSmartFill;
		}
	} // End of TopoSmartFill class
}
