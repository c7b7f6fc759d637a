using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Global curve-point solver over the span tree of a curve cache: the boxes of the tree are
	/// tested against the point, and each span kept is solved by IwCurve.LocalPointSolve from
	/// its middle, clipped to the requested interval. One instance per thread.
	/// </summary>
	public class IwCPGlobalSolverRef : IwGlobalSolverRef
	{
		[ThreadStatic]
		private static IwCPGlobalSolverRef s_pInstance;

		private IwExtent1d m_sInterval;

		private IwCPGlobalSolverRef()
		{
		}

		public static IwCPGlobalSolverRef Instance
		{
			get
			{
				if (s_pInstance == null)
				{
					s_pInstance = new IwCPGlobalSolverRef();
				}
				return s_pInstance;
			}
		}

		public static void Init(IwVector3d crTestPoint, IwTreeRef<int> pCurveTree, IwExtent1d crInterval)
		{
			IwCPGlobalSolverRef pSolver = Instance;
			pSolver.m_lNumTrees = 1;
			pSolver.m_apTrees[0] = pCurveTree;
			pSolver.m_apTrees[1] = null;
			pSolver.m_lNumVariables = 1;
			pSolver.m_vSolverPoint = crTestPoint;
			pSolver.m_bHaveSolverPoint = true;
			pSolver.m_sInterval = crInterval;
			pSolver.m_dAtDistance = 0.0;
			pSolver.m_dAtDistanceSq = 0.0;
		}

		public override void LocalSolveTree(int lNode, out bool rbNeedsMoreSubdivision)
		{
			rbNeedsMoreSubdivision = false;
			IwTreeNodeRef<int> sNode = m_apTrees[0].GetTreeNode(lNode);
			IwSpanRef pSpan = ((IwCurveCacheRef)sNode.m_pTree.OwningTree).GetSpanRef(sNode.m_pData);
			IwExtent1d sRange = pSpan.Interval;
			if (m_sInterval.AreDisjoint(sRange))
			{
				return;
			}
			sRange.Intersect(m_sInterval, ref sRange);

			double? dTarget = null;
			if (m_eSolverOperation == IwSolverOperationType.AtGivenDistance)
			{
				dTarget = m_dAtDistance;
			}
			bool bFound;
			IwSolution sSolution = new IwSolution();
			pSpan.Curve.LocalPointSolve(sRange, m_eSolverOperation, m_vSolverPoint, m_d3dTolerance, dTarget, m_cpOptVectors,
				sRange.Evaluate(0.5), out bFound, ref sSolution);
			if (!bFound)
			{
				return;
			}
			sSolution.m_apNodes[0] = lNode;
			AddSortedSolution(sSolution, IwSortKeyType.ByValueWithParameter);
		}
	}
}
