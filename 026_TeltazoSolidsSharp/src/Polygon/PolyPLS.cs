/*
 * Local solvers that turn tree objects into solutions for IwPolyPlaneSolver, copying its plane
 * point and normal at construction. The vertex solver records a selectable vertex's distance to
 * the plane unless that distance exceeds the best answer so far. The edge solver records the point
 * where a selectable edge crosses the plane strictly inside its span, with value 0. Both assert
 * for operations other than Minimize and add their solution sorted by value.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public abstract class IwPLSPlane : IwPolyLocalSolver
	{
		public IwVector3d m_vPlanePoint;
		public IwVector3d m_vPlaneNormal;

		public IwPLSPlane(IwPolyPlaneSolver rPolySolver)
			: base(rPolySolver, false)
		{
			m_vPlanePoint = rPolySolver.m_vPlanePoint;
			m_vPlaneNormal = rPolySolver.m_vPlaneNormal;
		}
	};

	public class IwPLSPlaneVertex : IwPLSPlane
	{
		public IwPLSPlaneVertex(IwPolyPlaneSolver rPolySolver)
			: base(rPolySolver)
		{
		}

		#region Internal
		internal override void Solve(IwAObject o1, IwAObject o2)
		{
			IwSolution sSolution = new IwSolution();
			sSolution.m_apObjects[0] = null;
			sSolution.m_apObjects[1] = null;
			int iNextIndex = 0;
			IwPolyVertex pVertex = o1 as IwPolyVertex;
			IwAssert.NotNull(pVertex);
			if (!pVertex.IsSelectable)
			{
				return;
			}
			sSolution.m_apObjects[iNextIndex++] = pVertex;
			IwVector3d vCurveVertex = pVertex.Point;

			double d3dLowestValue = double.MaxValue;
			double d3dVolume = double.MaxValue;
			m_rPolySolver.GetBestAnswerSoFar(out d3dVolume, out d3dLowestValue);

			double d3dDist;
			IwGeometryUtilities.PlanePointDistance(m_vPlanePoint, m_vPlaneNormal, vCurveVertex, out d3dDist);

			switch (m_rPolySolver.m_eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
					// Only a distance larger than the first value from GetBestAnswerSoFar is
					// dropped, so equal distances are still added.
					if (d3dDist > d3dVolume)
					{
						return;
					}
					break;
				default:
					IwAssert.Fails();
					break;
			}
			int iVert = 0;
			// The point fills the first three start slots, matching m_lNumVariables of 3.
			sSolution.m_vStart[iVert] = vCurveVertex.x;
			sSolution.m_vStart[iVert + 1] = vCurveVertex.y;
			sSolution.m_vStart[iVert + 2] = vCurveVertex.z;
			sSolution.m_eSolutionType = IwSolutionType.SingleValue;
			sSolution.m_lNumVariables = 3;
			sSolution.m_vStart.m_dSolutionValue = d3dDist;
			// iNextIndex is 1 here, because only the vertex was stored.
			sSolution.m_lNumObjects = iNextIndex;
			m_rPolySolver.AddSortedSolution(sSolution, IwSortKeyType.BySolutionValue);
		}

		#endregion
	}

	public class IwPLSPlaneEdge : IwPLSPlane
	{
		public IwPLSPlaneEdge(IwPolyPlaneSolver rPolySolver)
			: base(rPolySolver)
		{
		}

		#region Internal
		internal override void Solve(IwAObject o1, IwAObject o2)
		{
			const double INTERSECT_TOLR = 1.0e-12;
			IwSolution sSolution = new IwSolution();
			sSolution.m_apObjects[0] = null;
			sSolution.m_apObjects[1] = null;
			int iNextIndex = 0;
			IwPolyEdge pEdge = o1 as IwPolyEdge;
			IwAssert.NotNull(pEdge);
			if (!pEdge.IsSelectable)
			{
				return;
			}
			sSolution.m_apObjects[iNextIndex++] = pEdge;

			double d3dVolume = 0;
			double d3dLowestFaceValue = 0;
			m_rPolySolver.GetBestAnswerSoFar(out d3dLowestFaceValue, out d3dVolume);

			IwVector3d vFinalPoint = new IwVector3d();
			double d3dSolutionValue = 1.7976931348623158e+307;

			switch (m_rPolySolver.m_eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
					{
						IwVector3d vOrigin = pEdge.StartPoint;
						// The direction keeps the full segment length, so t from 0 to 1 spans
						// start to end.
						IwVector3d vDirection = pEdge.EndPoint - vOrigin;
						double d3dT;
						bool bOnOnly;
						if (IwGeometryUtilities.LinePlaneIntersect(vOrigin, vDirection, m_vPlanePoint, m_vPlaneNormal, out d3dT,
							out bOnOnly))
						{
							if (bOnOnly) //Line within tolerance of plane
								return;
						}
						else
							return;
						// Example: start (0,0,-1), end (0,0,3) and the plane z = 0 give t = 0.25
						// and the point (0,0,0). Any t within 1e-12 of 0 or 1, or outside that
						// range, yields no solution, so crossings at an endpoint are left out.
						if (d3dT <= INTERSECT_TOLR || d3dT >= (1.0 - INTERSECT_TOLR))
						//If Intersection point is outside the segment
							return;
						vFinalPoint = vOrigin + (d3dT * vDirection);
						// The crossing lies on the plane, so its distance value is 0.
						d3dSolutionValue = 0.0;
					}
					break;
				default:
					IwAssert.Fails();
					break;
			}
			int iVert = 0;
			sSolution.m_vStart[iVert] = vFinalPoint.x;
			sSolution.m_vStart[iVert + 1] = vFinalPoint.y;
			sSolution.m_vStart[iVert + 2] = vFinalPoint.z;
			sSolution.m_lNumVariables = 3;
			sSolution.m_lNumObjects = iNextIndex;
			sSolution.m_vStart.m_dSolutionValue = d3dSolutionValue;
			m_rPolySolver.AddSortedSolution(sSolution, IwSortKeyType.BySolutionValue);
		}

		#endregion
	}
}
