/*
 * Smooths the selected control-mesh faces, working on groups of adjacent faces. It needs reference
 * geometry to proceed: the executive's own, or else a surface built from the selection; without
 * either, nothing changes. The reference is handed to the smoothing operation only when the
 * executive is constrained to reference geometry or has a constraint B-rep.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoSmoothCmd : SubDCommand
    {
        private IwSmoothFacesPMO m_smoothCMD;
        public TopoSmoothCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_smoothCMD != null)
                    {
                        m_smoothCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

		public override AbstractSubObjectCommand Copy()
		{
			TopoSmoothCmd newCmd = new TopoSmoothCmd(SubDExec);
			return newCmd;
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			//Makes sure we recompute the control mesh normals
			// Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
			SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
			SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);

			PolyFaceSelection surfaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;
			IwAssert.NotNull(surfaceSelection);
			IwTArray<IwPolyFace> faces2smooth = surfaceSelection.GetSelectedFaces();
			IwTGroups<IwPolyFace> faceGroups = new IwTGroups<IwPolyFace>();
			// The selected faces are split into adjacency groups using EdgeGrouping, and the
			// smoothing operation works on those groups.
			IwPolyModelerFunctions.GetAdjacentFaceGroups(faces2smooth, IwPolyFaceGroupingType.EdgeGrouping, faceGroups);
			IwReferenceGeometryContainer refGeomContainer = SubDExec.ReferenceGeometry;
			if (refGeomContainer == null)
			{
				// A surface built from the selection is wrapped in a container with a tolerance of
				// 1e-06.
				IwSurface planeSurface = SubDExec.CreateReferenceSurfaceFromSelection(0);
				if (planeSurface != null)
				{
					double Tol = 1e-06;
					refGeomContainer = new IwSurfaceReferenceGeometryContainer(planeSurface, Tol);
				}
			}

			if (refGeomContainer == null)
			{
				return GeomCommandExecutionResult.NoChange;
			}
			// When neither condition holds, null is passed, so a surface built above only decides
			// whether smoothing runs at all.
			if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.ConstraintBrep != null)
			{
				m_smoothCMD = new IwSmoothFacesPMO(faceGroups, refGeomContainer);
			}
			else
			{
				m_smoothCMD = new IwSmoothFacesPMO(faceGroups, null);
			}

			m_smoothCMD.ExecuteCommand(SubDExec.ControlMesh);

			GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
			return ret;
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			m_smoothCMD.Undo(SubDExec.ControlMesh);
			return GeomOperationTypes.All;
		}

		public override string GetName()
		{
			return Strings.CommandLabels.Smooth;
		}
    }
}
