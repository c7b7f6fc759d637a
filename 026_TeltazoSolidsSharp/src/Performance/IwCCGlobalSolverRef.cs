using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Global curve-curve solver (minimize, maximize, normalize, at a given distance, directed
	/// and projected forms, ...) over the span trees of two curve caches. Each pair of spans
	/// that the box tests keep is solved by IwCurve.LocalCurveSolve from the span middles, on
	/// the spans clipped to the requested intervals. One instance per thread.
	/// </summary>
	public class IwCCGlobalSolverRef : IwGlobalSolverRef
	{
		[ThreadStatic]
		private static IwCCGlobalSolverRef s_pInstance;

		private IwExtent1d m_sInterval1;
		private IwExtent1d m_sInterval2;

		private IwCCGlobalSolverRef()
		{
		}

		public static IwCCGlobalSolverRef Instance
		{
			get
			{
				if (s_pInstance == null)
				{
					s_pInstance = new IwCCGlobalSolverRef();
				}
				return s_pInstance;
			}
		}

		public static void Init(IwTreeRef<int> pCurve1Tree, IwTreeRef<int> pCurve2Tree, IwExtent1d crInterval1, IwExtent1d crInterval2)
		{
			IwCCGlobalSolverRef pSolver = Instance;
			pSolver.m_lNumTrees = 2;
			pSolver.m_apTrees[0] = pCurve1Tree;
			pSolver.m_apTrees[1] = pCurve2Tree;
			pSolver.m_lNumVariables = 2;
			pSolver.m_sInterval1 = crInterval1;
			pSolver.m_sInterval2 = crInterval2;
			pSolver.m_bHaveSolverPoint = false;
			pSolver.m_dAtDistance = 0.0;
			pSolver.m_dAtDistanceSq = 0.0;
		}

		public override void LocalSolve(int tree0Node, int tree1Node, int tree2Node, out bool rbNeedsMoreSubdivision)
		{
			rbNeedsMoreSubdivision = false;
			IwTreeNodeRef<int> sNode1 = m_apTrees[0].GetTreeNode(tree0Node);
			IwTreeNodeRef<int> sNode2 = m_apTrees[1].GetTreeNode(tree1Node);
			IwSpanRef pSpan1 = ((IwCurveCacheRef)sNode1.m_pTree.OwningTree).GetSpanRef(sNode1.m_pData);
			IwSpanRef pSpan2 = ((IwCurveCacheRef)sNode2.m_pTree.OwningTree).GetSpanRef(sNode2.m_pData);

			IwExtent1d sRange1 = pSpan1.Interval;
			IwExtent1d sRange2 = pSpan2.Interval;
			if (m_sInterval1.AreDisjoint(sRange1) || m_sInterval2.AreDisjoint(sRange2))
			{
				return;
			}
			sRange1.Intersect(m_sInterval1, ref sRange1);
			sRange2.Intersect(m_sInterval2, ref sRange2);
			// The two-variable local solver needs a width in both parameters.
			if (IwMath.AreSame(sRange1.Min, sRange1.Max) || IwMath.AreSame(sRange2.Min, sRange2.Max))
			{
				return;
			}

			double? dTarget = null;
			if (m_eSolverOperation == IwSolverOperationType.AtGivenDistance || m_eSolverOperation == IwSolverOperationType.FilletSolve)
			{
				dTarget = m_dAtDistance;
			}
			bool bFound;
			IwSolution sSolution = new IwSolution();
			pSpan1.Curve.LocalCurveSolve(sRange1, pSpan2.Curve, sRange2, m_eSolverOperation, m_d3dTolerance, dTarget,
				m_cpOptVectors, sRange1.Evaluate(0.5), sRange2.Evaluate(0.5), out bFound, ref sSolution);
			if (!bFound)
			{
				return;
			}
			sSolution.m_apNodes[0] = tree0Node;
			sSolution.m_apNodes[1] = tree1Node;
			AddSortedSolution(sSolution, IwSortKeyType.ByValueWithParameter);
		}
	}
}
