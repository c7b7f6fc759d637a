/*
 * Searches one spatial tree for objects near a plane, holding the plane point and a unitized
 * normal that the IwPLSPlane solvers copy. SolveTree stores the local solver and tree, resets the
 * best answer for maximizing operations and passes the top node to SolveBranch. For Minimize,
 * BranchMayContainAnswers and MayContainAnswer reject a box whose sphere-bound distance to the
 * plane exceeds the best answer plus tolerance. LocalSolve hands each object whose box passes that
 * test to the local solver.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public class IwPolyPlaneSolver : IwPolySolver
	{
		public IwVector3d m_vPlanePoint;
		public IwVector3d m_vPlaneNormal;

		public IwPolyPlaneSolver(IwSolverOperationType eSolverOperation, IwVector3d crPlanePoint, IwVector3d crPlaneNormal, IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
			: base(eSolverOperation, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions)
		{
			m_vPlanePoint = crPlanePoint;
			m_vPlaneNormal = crPlaneNormal;
			m_vPlaneNormal.Unitize();
		}


		#region Shared API
		public override bool BranchMayContainAnswers(IwTreeNode<IwAObject>[] apBranch)
		{
			switch (m_eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
					{
						// Only the first branch slot is read, so this pruning test assumes a
						// single tree.
						IwAssert.IsTrue(m_lNumTrees == 1);
						IwVector3d vCenter = new IwVector3d();
						double d3dRadiusSq;
						apBranch[0].m_sBBox.ComputeSphereBound(out vCenter, out d3dRadiusSq);
						double d3dDist;
						IwGeometryUtilities.PlanePointDistance(m_vPlanePoint, m_vPlaneNormal, vCenter, out d3dDist);
						// ComputeSphereBound gives the radius itself (not its square); it is subtracted
						// from the centre distance, and the clamp keeps only non-negative results.
						d3dDist -= d3dRadiusSq;
						if (d3dDist < 0)
						{
							d3dDist = 0.0;
						}

						// Pruning needs both tests to fail: with a best squared value of 4 and a
						// tolerance of 0.01, a distance of 3 gives 2.99 > 2 and is pruned, while
						// 2.005 passes the first test but gives 1.995, so the branch is kept.
						if (d3dDist*d3dDist > m_dBestAnswerSoFarSq)
						{
							if ((d3dDist - m_d3dTolerance) > IwMath.Sqrt(m_dBestAnswerSoFarSq))
							{
								return false;
							}
						}
						return true;
					}
				// Other operations never prune a branch.
				default:
					return true;
			}
		}

		public override void LocalSolve(IwTreeNode<IwAObject>[] apBranch, out bool rbNeedsMoreSubdivision)
		{
			rbNeedsMoreSubdivision = false;
			IwTreeNode<IwAObject> pNode = apBranch[0];
			IwTArray<IwBoxedNode<IwAObject>> paNodeObjects = new IwTArray<IwBoxedNode<IwAObject>>(20);
			pNode.GetObjectsInNode(paNodeObjects);
			for (int i = 0; i < paNodeObjects.Size; i++)
			{
				IwBoxedNode<IwAObject> pBN = paNodeObjects[i];
				// Only the first extent is read, so an empty second box is enough here.
				if (MayContainAnswer(pBN.m_sBBox, new IwExtent3d()))
				{
					m_pLocalSolver.Solve(pBN.m_pObject, null);
				}
			}
			// A node with children still asks for subdivision after its own objects are solved.
			if (pNode.m_pChild1 != null)
			{
				rbNeedsMoreSubdivision = true;
			}
		}

		public override bool MayContainAnswer(IwExtent3d crBox1, IwExtent3d crBox2)
		{
			switch (m_eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
					{
						IwVector3d vCenter = new IwVector3d();
						double d3dRadiusSq;
						crBox1.ComputeSphereBound(out vCenter, out d3dRadiusSq);
						double d3dDist;
						IwGeometryUtilities.PlanePointDistance(m_vPlanePoint, m_vPlaneNormal, vCenter, out d3dDist);
						d3dDist -= d3dRadiusSq;
						if (d3dDist < 0)
						{
							d3dDist = 0.0;
						}

						if (d3dDist*d3dDist > m_dBestAnswerSoFarSq)
						{
							if ((d3dDist - m_d3dTolerance) > IwMath.Sqrt(m_dBestAnswerSoFarSq))
							{
								return false;
							}
						}
						return true;
					}
				default:
					IwAssert.Fails();
					return true;
			}
		}

		#endregion

		#region Internal

		public void SolveTree(IwTree<IwAObject> rTree, IwPolyLocalSolver rLocalSolve)
		{
			m_pLocalSolver = rLocalSolve;
			m_lNumVariables = 0;
			m_apTrees[0] = rTree;
			m_lNumTrees = 1;

			// While the best answer still holds this starting value, a maximization resets it to 0
			// so that any found value can exceed it.
			if (m_dBestAnswerSoFarSq == 1.7976931348623158e+307)
			{
				if (m_eOperationCategory == IwOperationCategory.OperationMaximize)
				{
					m_dBestAnswerSoFarSq = 0;
				}
			}

			IwTreeNode<IwAObject>[] apBranch = new IwTreeNode<IwAObject>[5];
			apBranch[0] = m_apTrees[0].TopNode;
			SolveBranch(apBranch);
		}

		#endregion
	}
}
