/*
 * Subdivides the faces of the current selection in the control mesh as an undoable command whose
 * operation is persisted. ExecuteInternal takes the selected faces, or the faces next to selected
 * edges, and builds a subdivision operation from them. It runs that operation on the control mesh,
 * collects the faces it created into a new face selection, snaps their vertices when constraints
 * or symmetry are active, and invalidates geometry. The operation is kept in a field so
 * UndoInternal can revert it and Dispose can release it.
 */
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands
{
	[Serializable]
	[PersistedContract(id: "psiw.subcommands.subdividefacescmd", version: 1)]
	public class SubdivideFacesCmd : SubDCommand
	{
		/// <summary>
		/// Set by ExecuteInternal; stays null when the selection held neither faces nor edges, so
		/// undo and dispose then do nothing.
		/// </summary>
		[PersistedField(id: 1)]
		private IwSubdivideFacesPMO m_subdivideFacesCmd;

		public SubdivideFacesCmd(SubDExecutive executive)
			: base(executive)
		{
			smartConstrain = true;
		}

		protected override void Dispose(bool disposing)
		{
			// The guard turns repeated Dispose calls into no-ops, and the operation is released
			// only on explicit disposal, not from a finalizer.
			if (!IsDisposed)
			{
				if (disposing)
				{
					m_subdivideFacesCmd?.Dispose();
				}

				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Starts the result mask as every operation type with the Geometry flag cleared.
			var executionResult = new GeomCommandExecutionResult(GeomOperationTypes.All &
                                                                 ~(GeomOperationTypes.Geometry | GeomOperationTypes.Geometry));

            // A face selection takes precedence over an edge selection; any other selection leaves
            // faces null, so nothing is subdivided but geometry is still invalidated.
            var selection1 = SubDExec.CurrentSelection as PolyFaceSelection;
            IwTArray<IwPolyFace> faces = null;
			if (selection1 != null)
            {
                faces = selection1.GetSelectedFaces();
            }
            else
            {
                var selection2 = SubDExec.CurrentSelection as PolyEdgeSelection;
                if (selection2 != null)
                {
	                faces = selection2.GetFacesAdjacentToSelection();
                }
            }

            if (faces != null)
			{
                m_subdivideFacesCmd = new IwSubdivideFacesPMO(faces,
                    SubDExec.SubdivisionSurfaceType, SubDExec.GetSymmetryDescription());
                m_subdivideFacesCmd.ExecuteCommand(SubDExec.ControlMesh);

                var newFaces = m_subdivideFacesCmd.NewFaces;
                // Built from the UniqueId of each created face, skipping null entries; if NewFaces
                // is null it stays empty.
                var newFaceSelection = new PolyFaceSelection(SubDExec);
                if (newFaces != null)
                {
	                foreach (var newFace in newFaces)
	                {
		                if (newFace != null)
		                {
			                newFaceSelection.Add(newFace.UniqueId);
		                }
	                }
                }

                // if we must, then project the new vertices onto the snap plane
                if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry ||
                    SubDExec.ConstraintBrep != null)
                {
	                // Each new vertex is keyed by its EdgeList and paired with one zero vector,
	                // and this map is what the snap call receives.
	                var vertexPositionLookup = new Dictionary<IwPolyEdge, IwVector3d>();
	                var vertices = newFaceSelection.GetPolyVertices();
	                var position = new IwVector3d(0, 0, 0);
	                for (var i = 0; i < vertices.Size; i++)
	                {
		                vertexPositionLookup.Add(vertices[i].EdgeList, position);
	                }

                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexPositionLookup);
                }

                // Only reached when faces were found; otherwise the result carries no new
                // selection.
                executionResult.NewSelection = newFaceSelection;
			}

			// invalidate the limit-surface and the control mesh
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.Geometry);

			return executionResult;
		}

		protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
		{
			// Reverts the stored operation on the current control mesh, if ExecuteInternal
			// created one.
			m_subdivideFacesCmd?.Undo(SubDExec.ControlMesh);

			// Tells the caller that geometry and the control and SubD data changed.
			return GeomOperationTypes.Geometry | GeomOperationTypes.ControlAndSubD |
			       GeomOperationTypes.Geometry;
		}

		public static string GetCommandName()
		{
			// This name is shared by GetTypeName and GetName.
			return "SubD Sel";
		}

		public static string GetToolTip()
		{
			return "Subdivide current selection. [SubD command: requires selected faces]";
		}

		public static Uri GetURI24Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SubdivideSelected_24.png");
		}

		public static Uri GetURI32Resource()
		{
			return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_SubdivideSelected_32.png");
		}

		public override string GetTypeName()
		{
			return GetCommandName();
		}

		public override Uri GetURI()
		{
			// The 32-pixel icon is used as the command's URI.
			return GetURI32Resource();
		}

        public override string GetName()
        {
            return GetCommandName();
        }
    }
}
