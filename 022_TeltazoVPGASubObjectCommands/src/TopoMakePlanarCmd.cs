/*
 * Moves the selected control-mesh vertices onto one plane. The normal comes from normalToUse when
 * it is nonzero; otherwise it comes from a best-fit plane, falling back to the summed vertex
 * normals. The plane passes through the vertices' centroid. Each vertex gets a move vector to its
 * projection, and these are applied as one move operation that UndoInternal reverses. The moved
 * vertices are then snapped to reference geometry or a symmetry plane.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMakePlanarCmd : SubDCommand
    {
        private IwMoveVerticesPMO m_moveVerticesCMD;
        /// <summary>
        /// Zero means fit the plane to the points. The axis subclasses set a unit axis here, so
        /// every execution flattens along that axis.
        /// </summary>
        protected IwVector3d normalToUse = new IwVector3d(0, 0, 0);
        public TopoMakePlanarCmd(SubDExecutive executive) : base(executive)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                    {
                        m_moveVerticesCMD.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            TopoMakePlanarCmd newCmd = new TopoMakePlanarCmd(SubDExec) {normalToUse = this.normalToUse };
            return newCmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
			//Makes sure we recompute the control mesh normals
			// Make sure to not to recompute the reference geometry when executing this. Setting it to ReferenceGeometrySimulation Status.Invalid and Real Status.
			SubDExec.Invalidate(ValidationTypes.GNodeTemporaryDataValid);
			SubDExec.Invalidate(ValidationTypes.GNodeControlMeshValid);

			SubDExec.CurrentSelection.GetFacesAdjacentToSelection();
            var vertices = SubDExec.CurrentSelection.GetPolyVertices();
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex v in vertices)
            {
                pts.Add(v.Point);
            }

            IwVector3d bestFullPlaneNormal = default(IwVector3d);
            IwVector3d planePt = default(IwVector3d);
            IwGeometryUtilities.BestFitPlane(pts, null, ref bestFullPlaneNormal, ref planePt);


            // A near-zero normal means no plane could be fitted, so the sum of each vertex's
            // average normal is used instead.
            if (bestFullPlaneNormal.Length() < 1e-12)
            {
                IwVector3d locNormalMagnitude = new IwVector3d(0, 0, 0);
                foreach (IwPolyVertex v in vertices)
                {
                    IwVector3d vertexNormal = v.ComputeAverageNormal(true);
                    locNormalMagnitude = locNormalMagnitude + vertexNormal;
                }
                //This means the control verts of the triangle are the same location, lets not move it at all
                if (locNormalMagnitude.LengthSquared() < 1e-24)
                {
                    return GeomCommandExecutionResult.NoChange;
                }
                locNormalMagnitude.Unitize();
                bestFullPlaneNormal = locNormalMagnitude;
            }
            Dictionary<IwPolyVertex, IwVector3d> moveCrvs = new Dictionary<IwPolyVertex, IwVector3d>();
            // A fixed normal overrides whatever was fitted or derived above. This check runs after
            // the fallback, so a set normalToUse cannot rescue a selection whose fitted and summed
            // normals are both zero.
            if(normalToUse.Length() > 1e-12)
            {
                bestFullPlaneNormal = normalToUse;
                bestFullPlaneNormal.Unitize();
            }
			// Ok we have the plane normal, now get the plane point...
			planePt = new IwVector3d(0, 0, 0);
			// The plane point is the centroid of the vertices, replacing the point returned by the
			// best-fit call.
			foreach (IwPolyVertex v in vertices)
			{
				planePt = planePt + v.Point;
			}
			planePt = planePt / vertices.Size;

			// Example: with normal (0,0,1) and vertices (0,0,1) and (2,0,3), the centroid is
			// (1,0,2). The deltas are (0,0,1) and (0,0,-1), so both vertices land at z = 2.
			foreach (IwPolyVertex v in vertices)
			{
				IwVector3d projectedPt = default(IwVector3d);
				IwGeometryUtilities.PointProjectToPlane(v.Point, planePt, bestFullPlaneNormal, ref projectedPt);
				IwVector3d delta = projectedPt - v.Point;
				moveCrvs.Add(v, delta);
			}
            m_moveVerticesCMD = new IwMoveVerticesPMO(moveCrvs, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);
            // Snapping happens after the move operation and uses the same vertex-to-delta map.
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveCrvs);
            GeomCommandExecutionResult ret = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
			return ret;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.Flatten;
        }
    }
}
