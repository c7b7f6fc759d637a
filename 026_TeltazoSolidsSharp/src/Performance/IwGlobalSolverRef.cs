using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance
{
	/// <summary>
	/// Global solver over index-based trees (IwTreeRef&lt;int&gt;, as the curve and surface caches
	/// build them). It walks one to three trees together as a binary bounds search: a branch
	/// (one node per tree) that cannot hold an answer is dropped, a branch that cannot be
	/// split further is handed to the local solve of the derived class, and any other branch is
	/// split at its largest node. Solutions are kept sorted, glued and trimmed by
	/// AddSortedSolution. This is the index-tree form of IwGlobalSolver&lt;TYPE&gt;.
	/// </summary>
	public class IwGlobalSolverRef
	{
		/// <summary>
		/// The most trees one solve walks together.
		/// </summary>
		public const int IW_GS_MAX_TREES = 3;

		#region Data

		/// <summary>
		/// The operation performed; it decides the pruning, the sorting and the local solve.
		/// </summary>
		public IwSolverOperationType m_eSolverOperation;

		/// <summary>
		/// The category of the operation; only the signed check in AddSortedSolution reads it.
		/// </summary>
		public IwOperationCategory m_eOperationCategory = IwOperationCategory.OperationOther;

		public IwSolutionRequestedType m_eSolutionRequested = IwSolutionRequestedType.All;

		/// <summary>
		/// How many trees are traversed together.
		/// </summary>
		public int m_lNumTrees;

		/// <summary>
		/// How many parameters each solution tuple has.
		/// </summary>
		public int m_lNumVariables;

		public double m_d3dTolerance;

		/// <summary>
		/// The distance searched for by AtGivenDistance, and its square.
		/// </summary>
		public double m_dAtDistance;
		public double m_dAtDistanceSq;

		/// <summary>
		/// The direction vectors of the operation (ray, projection, ...), or null.
		/// </summary>
		public IwVector3d[] m_cpOptVectors;

		/// <summary>
		/// The best answer found so far, squared (a signed square for signed operations).
		/// </summary>
		public double m_dBestAnswerSoFarSq;

		/// <summary>
		/// The point that a single tree is solved against, when m_bHaveSolverPoint is set.
		/// </summary>
		public IwVector3d m_vSolverPoint;
		public bool m_bHaveSolverPoint;

		public IwTreeRef<int>[] m_apTrees = new IwTreeRef<int>[IW_GS_MAX_TREES];

		/// <summary>
		/// Where the solutions found are placed; it is not cleared by SolveIt.
		/// </summary>
		public IwSolutionArray m_pSolutions;

		#endregion

		#region Construction

		public IwGlobalSolverRef()
		{
		}

		public IwGlobalSolverRef(IwTreeRef<int> pTree1, IwTreeRef<int> pTree2, int lNumVariables)
		{
			m_apTrees[0] = pTree1;
			m_apTrees[1] = pTree2;
			m_lNumTrees = 2;
			m_lNumVariables = lNumVariables;
		}

		public IwGlobalSolverRef(IwTreeRef<int> pTree, int lNumVariables)
		{
			m_apTrees[0] = pTree;
			m_lNumTrees = 1;
			m_lNumVariables = lNumVariables;
		}

		/// <summary>
		/// A single tree solved against a point.
		/// </summary>
		public IwGlobalSolverRef(IwVector3d crSolverPoint, IwTreeRef<int> pTree, int lNumVariables)
			: this(pTree, lNumVariables)
		{
			m_vSolverPoint = crSolverPoint;
			m_bHaveSolverPoint = true;
		}

		#endregion

		#region Settings

		public void SetSolverOperation(IwSolverOperationType eSolverOp) { m_eSolverOperation = eSolverOp; }
		public void SetSolutionRequested(IwSolutionRequestedType eSolReq) { m_eSolutionRequested = eSolReq; }
		public void Set3DTolerance(double d3DTolerance) { m_d3dTolerance = d3DTolerance; }
		public void SetBestAnswerSoFarSq(double dBestAnswerSoFarSq) { m_dBestAnswerSoFarSq = dBestAnswerSoFarSq; }
		public void SetNumTrees(int lNumTrees) { m_lNumTrees = lNumTrees; }
		public void SetNumVariables(int lNumVariables) { m_lNumVariables = lNumVariables; }
		public void SetOperationCategory(IwOperationCategory eOperationCategory) { m_eOperationCategory = eOperationCategory; }
		public void SetSolutions(IwSolutionArray pSolutions) { m_pSolutions = pSolutions; }

		public void SetAtDistance(double dAtDistance)
		{
			m_dAtDistance = dAtDistance;
			m_dAtDistanceSq = dAtDistance * dAtDistance;
		}

		#endregion

		#region Solve

		/// <summary>
		/// Runs the search over the trees, from their start nodes, and adds the solutions found
		/// to rSolutions.
		/// </summary>
		public void SolveIt(IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
			double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
		{
			m_eSolverOperation = eSolverOperation;
			switch (eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
				case IwSolverOperationType.RayFire:
				case IwSolverOperationType.AngleMinimize:
				case IwSolverOperationType.DirectedMinimize:
				case IwSolverOperationType.ProjectedMinimize:
					m_eOperationCategory = IwOperationCategory.OperationMinimize;
					break;
				case IwSolverOperationType.Maximize:
				case IwSolverOperationType.DirectedMaximize:
				case IwSolverOperationType.ProjectedMaximize:
					m_eOperationCategory = IwOperationCategory.OperationMaximize;
					break;
				case IwSolverOperationType.SignedDirectedMinimize:
				case IwSolverOperationType.SignedAngleMinimize:
				case IwSolverOperationType.SignedPivotMinimize:
				case IwSolverOperationType.SignedDirectedMinimize3D:
					m_eOperationCategory = IwOperationCategory.OperationSigned;
					break;
				default:
					m_eOperationCategory = IwOperationCategory.OperationOther;
					break;
			}
			m_eSolutionRequested = eSolutionRequested;
			m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;
			// A maximize that was handed the "no answer yet" value of a minimize starts from zero.
			if (m_dBestAnswerSoFarSq == 1.7976931348623158e+307 &&
				(eSolverOperation == IwSolverOperationType.Maximize || eSolverOperation == IwSolverOperationType.DirectedMaximize))
			{
				m_dBestAnswerSoFarSq = 0.0;
			}
			m_cpOptVectors = cpOptVectors;
			m_d3dTolerance = d3dTolerance;
			m_pSolutions = rSolutions;

			int[] alBranch = new int[IW_GS_MAX_TREES];
			for (int i = 0; i < m_lNumTrees; i++)
			{
				if (m_apTrees[i] == null || m_apTrees[i].TopNode == -1)
				{
					return;
				}
				alBranch[i] = m_apTrees[i].StartTraversalNode;
			}
			SolveBranch(alBranch);
		}

		/// <summary>
		/// The recursive step: prune, solve locally or split.
		/// </summary>
		public virtual void SolveBranch(int[] alBranch)
		{
			if (m_lNumTrees == 1)
			{
				if (!BranchMayContainAnswers(alBranch[0]))
				{
					return;
				}
			}
			else if (!BranchMayContainAnswers(alBranch[0], alBranch[1], m_lNumTrees > 2 ? alBranch[2] : -1))
			{
				return;
			}

			int lTreeToSplit = ChooseTreeToSplit(alBranch);
			if (lTreeToSplit == -1)
			{
				bool bNeedsMoreSubdivision;
				if (m_lNumTrees == 1)
				{
					LocalSolveTree(alBranch[0], out bNeedsMoreSubdivision);
				}
				else
				{
					LocalSolve(alBranch[0], alBranch[1], m_lNumTrees > 2 ? alBranch[2] : -1, out bNeedsMoreSubdivision);
				}
				// Nothing is left to split, so a request for more subdivision cannot be met.
				return;
			}

			IwTreeNodeRef<int> sNode = m_apTrees[lTreeToSplit].GetTreeNode(alBranch[lTreeToSplit]);
			int lFirst = sNode.m_lChild1, lSecond = sNode.m_lChild2;
			if (ChildrenInverted(alBranch, lTreeToSplit, lFirst, lSecond))
			{
				(lFirst, lSecond) = (lSecond, lFirst);
			}
			int[] alChild1 = (int[])alBranch.Clone();
			int[] alChild2 = (int[])alBranch.Clone();
			alChild1[lTreeToSplit] = lFirst;
			alChild2[lTreeToSplit] = lSecond;
			// The more promising child goes first, so the bound tightens early.
			if (lFirst != -1)
			{
				SolveBranch(alChild1);
			}
			if (lSecond != -1)
			{
				SolveBranch(alChild2);
			}
		}

		/// <summary>
		/// The tree whose node has the largest box among those that can still be split, or -1
		/// when the branch is ready for a local solve. A BezierSurface node whose children are
		/// no longer BezierSurface nodes is not split.
		/// </summary>
		protected int ChooseTreeToSplit(int[] alBranch)
		{
			int lTreeToSplit = -1;
			double dLargest = -1.0;
			for (int i = 0; i < m_lNumTrees; i++)
			{
				IwTreeNodeRef<int> sNode = m_apTrees[i].GetTreeNode(alBranch[i]);
				if (sNode.m_lChild1 == -1)
				{
					continue;
				}
				if (sNode.m_eAuxDataType == IwAuxDataType.BezierSurface &&
					m_apTrees[i].GetNodeAuxDataType(sNode.m_lChild1) != IwAuxDataType.BezierSurface)
				{
					continue;
				}
				double dSpace = (sNode.m_sBBox.Max - sNode.m_sBBox.Min).LengthSquared();
				if (dSpace >= dLargest)
				{
					dLargest = dSpace;
					lTreeToSplit = i;
				}
			}
			return lTreeToSplit;
		}

		/// <summary>
		/// Whether the second child of the split node should be visited first: nearer along the
		/// ray for RayFire, nearer to the other branch when minimizing, farther when maximizing.
		/// </summary>
		private bool ChildrenInverted(int[] alBranch, int lTreeToSplit, int lChild1, int lChild2)
		{
			if (lChild1 == -1 || lChild2 == -1)
			{
				return false;
			}
			IwTreeRef<int> pTree = m_apTrees[lTreeToSplit];
			IwVector3d vCenter1 = pTree.GetNodeBBox(lChild1).Center();
			IwVector3d vCenter2 = pTree.GetNodeBBox(lChild2).Center();
			IwVector3d vOther;
			if (m_lNumTrees == 2)
			{
				vOther = m_apTrees[1 - lTreeToSplit].GetNodeBBox(alBranch[1 - lTreeToSplit]).Center();
			}
			else if (m_lNumTrees == 1 && m_bHaveSolverPoint)
			{
				vOther = m_vSolverPoint;
			}
			else
			{
				return false;
			}
			if (m_eSolverOperation == IwSolverOperationType.RayFire && m_cpOptVectors != null && m_lNumTrees == 2 && lTreeToSplit == 1)
			{
				IwVector3d sPt = m_apTrees[0].GetNodeBBox(alBranch[0]).Min;
				double dParam1 = (vCenter1 - sPt).Dot(m_cpOptVectors[0]);
				double dParam2 = (vCenter2 - sPt).Dot(m_cpOptVectors[0]);
				return dParam2 < dParam1;
			}
			double dDist1 = (vCenter1 - vOther).LengthSquared();
			double dDist2 = (vCenter2 - vOther).LengthSquared();
			switch (m_eOperationCategory)
			{
				case IwOperationCategory.OperationMinimize:
					return dDist2 < dDist1;
				case IwOperationCategory.OperationMaximize:
					return dDist2 > dDist1;
				default:
					return false;
			}
		}

		/// <summary>
		/// Whether a node of a single tree may hold answers. With a solver point the node box is
		/// tested against it for Minimize, Maximize, AtGivenDistance and Intersect; otherwise
		/// every node may.
		/// </summary>
		public virtual bool BranchMayContainAnswers(int lNode)
		{
			if (!m_bHaveSolverPoint)
			{
				return true;
			}
			IwExtent3d sBBox = m_apTrees[0].GetNodeBBox(lNode);
			switch (m_eSolverOperation)
			{
				case IwSolverOperationType.Intersect:
					return sBBox.ContainsPoint3d(m_vSolverPoint, m_d3dTolerance);
				case IwSolverOperationType.Minimize:
					{
						double dMinSq = sBBox.MinimumDistanceSquared(m_vSolverPoint);
						return !(dMinSq > m_dBestAnswerSoFarSq &&
							IwMath.Sqrt(dMinSq) - m_d3dTolerance > IwMath.Sqrt(m_dBestAnswerSoFarSq));
					}
				case IwSolverOperationType.Maximize:
					{
						double dMaxSq = MaximumDistanceSquared(sBBox, m_vSolverPoint);
						return !(dMaxSq < m_dBestAnswerSoFarSq &&
							IwMath.Sqrt(dMaxSq) + m_d3dTolerance < IwMath.Sqrt(m_dBestAnswerSoFarSq));
					}
				case IwSolverOperationType.AtGivenDistance:
					{
						double dMin = IwMath.Sqrt(sBBox.MinimumDistanceSquared(m_vSolverPoint));
						double dMax = IwMath.Sqrt(MaximumDistanceSquared(sBBox, m_vSolverPoint));
						return dMin - m_d3dTolerance <= m_dAtDistance && dMax + m_d3dTolerance >= m_dAtDistance;
					}
				default:
					return true;
			}
		}

		/// <summary>
		/// Whether a branch of two or three trees may hold answers, from the node boxes: boxes
		/// that are disjoint hold no intersection, and boxes farther apart (or closer) than the
		/// best answer so far hold no better minimum (or maximum).
		/// </summary>
		public virtual bool BranchMayContainAnswers(int lTree0Node, int lTree1Node, int lTree2Node)
		{
			IwExtent3d[] asBoxes = new IwExtent3d[m_lNumTrees];
			int[] alNodes = { lTree0Node, lTree1Node, lTree2Node };
			for (int i = 0; i < m_lNumTrees; i++)
			{
				asBoxes[i] = m_apTrees[i].GetNodeBBox(alNodes[i]);
			}
			switch (m_eSolverOperation)
			{
				case IwSolverOperationType.Intersect:
				case IwSolverOperationType.IntersectionTest:
				case IwSolverOperationType.IntersectWireframe:
					for (int i = 0; i < m_lNumTrees - 1; i++)
					{
						IwExtent3d sBBox1 = asBoxes[i];
						sBBox1.ExpandAbsolute(m_d3dTolerance);
						for (int j = i + 1; j < m_lNumTrees; j++)
						{
							if (sBBox1.AreDisjoint(asBoxes[j]))
							{
								return false;
							}
						}
					}
					return true;
				case IwSolverOperationType.Minimize:
					{
						double dMinSq = asBoxes[0].MinimumDistanceSquared(asBoxes[1]);
						return !(dMinSq > m_dBestAnswerSoFarSq &&
							IwMath.Sqrt(dMinSq) - m_d3dTolerance > IwMath.Sqrt(m_dBestAnswerSoFarSq));
					}
				case IwSolverOperationType.Maximize:
					{
						double dMaxSq = asBoxes[0].MaximumDistanceSquared(asBoxes[1]);
						return !(dMaxSq < m_dBestAnswerSoFarSq &&
							IwMath.Sqrt(dMaxSq) + m_d3dTolerance < IwMath.Sqrt(m_dBestAnswerSoFarSq));
					}
				case IwSolverOperationType.AtGivenDistance:
					{
						double dMax = IwMath.Sqrt(asBoxes[0].MaximumDistanceSquared(asBoxes[1]));
						double dMin = IwMath.Sqrt(asBoxes[0].MinimumDistanceSquared(asBoxes[1]));
						return dMax + m_d3dTolerance >= m_dAtDistance && dMin - m_d3dTolerance <= m_dAtDistance;
					}
				case IwSolverOperationType.RayFire:
					{
						if (m_cpOptVectors == null)
						{
							return true;
						}
						// The ray starts at the first box and runs along the first option vector.
						IwVector3d sPt = asBoxes[0].Min;
						IwVector3d sDir = m_cpOptVectors[0];
						asBoxes[1].ComputeSphereBound(out IwVector3d vCtr, out double dRad);
						double dParam = (vCtr - sPt).Dot(sDir) / sDir.LengthSquared();
						IwVector3d vProjPt = sPt + dParam * sDir;
						if (vProjPt.DistanceBetween(vCtr) > dRad + m_d3dTolerance)
						{
							return false;
						}
						if (dParam + dRad < 0.0)
						{
							return false;
						}
						double dDist = dParam - dRad - m_d3dTolerance;
						return !(dDist > 0.0 && dDist * dDist > m_dBestAnswerSoFarSq);
					}
				default:
					return true;
			}
		}

		/// <summary>
		/// The local solve on a branch of two or three trees. The default records the nodes only.
		/// </summary>
		public virtual void LocalSolve(int lTree0Node, int lTree1Node, int lTree2Node, out bool rbNeedsMoreSubdivision)
		{
			IwSolution sSolution = new IwSolution();
			sSolution.m_eSolutionType = IwSolutionType.NodesOnly;
			sSolution.m_apNodes[0] = lTree0Node;
			sSolution.m_apNodes[1] = lTree1Node;
			if (m_lNumTrees > 2)
			{
				sSolution.m_apNodes[2] = lTree2Node;
			}
			m_pSolutions.Add(sSolution);
			rbNeedsMoreSubdivision = false;
		}

		/// <summary>
		/// The local solve on a node of a single tree. The default records the node only.
		/// </summary>
		public virtual void LocalSolveTree(int lNode, out bool rbNeedsMoreSubdivision)
		{
			IwSolution sSolution = new IwSolution();
			sSolution.m_eSolutionType = IwSolutionType.NodesOnly;
			sSolution.m_apNodes[0] = lNode;
			m_pSolutions.Add(sSolution);
			rbNeedsMoreSubdivision = false;
		}

		private static double MaximumDistanceSquared(IwExtent3d crBox, IwVector3d crPoint)
		{
			double dx = Math.Max(Math.Abs(crPoint.x - crBox.Min.x), Math.Abs(crPoint.x - crBox.Max.x));
			double dy = Math.Max(Math.Abs(crPoint.y - crBox.Min.y), Math.Abs(crPoint.y - crBox.Max.y));
			double dz = Math.Max(Math.Abs(crPoint.z - crBox.Min.z), Math.Abs(crPoint.z - crBox.Max.z));
			return dx * dx + dy * dy + dz * dz;
		}

		#endregion

		#region Solutions

		private bool IsMaximize
		{
			get
			{
				return m_eSolverOperation == IwSolverOperationType.Maximize ||
					m_eSolverOperation == IwSolverOperationType.DirectedMaximize ||
					m_eSolverOperation == IwSolverOperationType.ProjectedMaximize;
			}
		}

		/// <summary>
		/// Adds a solution in sorted order. For minimizing and maximizing operations a solution
		/// that is worse than the best so far by more than the tolerance is dropped, and the best
		/// so far is tightened by a better one. Duplicates are dropped, ranges that touch or
		/// overlap are glued, a single requested solution keeps only the first, and for
		/// extremum operations solutions not within tolerance of the first are trimmed.
		/// </summary>
		public void AddSortedSolution(IwSolution crSolution, IwSortKeyType eSortKey)
		{
			double dValue = crSolution.m_vStart.m_dSolutionValue;
			if (m_eOperationCategory == IwOperationCategory.OperationSigned)
			{
				// Signed operations keep the bound as a signed square.
				double dVal = Math.Abs(dValue) * dValue;
				if (dVal < m_dBestAnswerSoFarSq)
				{
					m_dBestAnswerSoFarSq = dVal;
				}
				else
				{
					double dSign = m_dBestAnswerSoFarSq < 0 ? -1.0 : 1.0;
					if (IwMath.Sqrt(Math.Abs(m_dBestAnswerSoFarSq)) * dSign + m_d3dTolerance < dValue)
					{
						return;
					}
				}
			}
			if (m_eSolverOperation == IwSolverOperationType.Minimize || m_eSolverOperation == IwSolverOperationType.DirectedMinimize ||
				m_eSolverOperation == IwSolverOperationType.ProjectedMinimize || m_eSolverOperation == IwSolverOperationType.RayFire)
			{
				double dVal = dValue * dValue;
				if (dVal < m_dBestAnswerSoFarSq)
				{
					m_dBestAnswerSoFarSq = dVal;
				}
				else if (IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance < dValue)
				{
					return;
				}
			}
			if (IsMaximize)
			{
				double dVal = dValue * dValue;
				if (dVal > m_dBestAnswerSoFarSq)
				{
					m_dBestAnswerSoFarSq = dVal;
				}
				else if (IwMath.Sqrt(m_dBestAnswerSoFarSq) - m_d3dTolerance > dValue)
				{
					return;
				}
			}

			int lInsertionIndex = -1;
			for (int ii = 0; ii < m_pSolutions.Size && lInsertionIndex == -1; ii++)
			{
				IwSolution sExisting = m_pSolutions[ii];
				if (IdenticalSolutions(crSolution, sExisting))
				{
					return;
				}
				if (GoesBefore(crSolution, sExisting, eSortKey))
				{
					lInsertionIndex = ii;
				}
			}
			if (lInsertionIndex != -1)
			{
				m_pSolutions.InsertAt(lInsertionIndex, crSolution, 1);
			}
			else
			{
				m_pSolutions.Add(crSolution);
			}

			// Glue solutions where possible; each glue shrinks the list, so this ends.
			bool bGlued = true;
			while (bGlued && m_pSolutions.Size < 100)
			{
				bGlued = false;
				for (int i = 0; i < m_pSolutions.Size - 1 && !bGlued; i++)
				{
					for (int j = i + 1; j < m_pSolutions.Size; j++)
					{
						IwSolution sCombined = new IwSolution();
						if (GlueSolutions(m_eSolverOperation, m_pSolutions[i], m_pSolutions[j], ref sCombined))
						{
							m_pSolutions[i] = sCombined;
							m_pSolutions.RemoveAt(j, 1);
							bGlued = true;
							break;
						}
					}
				}
			}

			if (m_eSolutionRequested == IwSolutionRequestedType.Single && m_pSolutions.Size > 1)
			{
				m_pSolutions.SetSize(1);
			}

			if (m_eSolverOperation == IwSolverOperationType.Minimize || m_eSolverOperation == IwSolverOperationType.Maximize ||
				m_eSolverOperation == IwSolverOperationType.RayFire || m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
				m_eSolverOperation == IwSolverOperationType.DirectedMinimize || m_eSolverOperation == IwSolverOperationType.DirectedMaximize ||
				m_eSolverOperation == IwSolverOperationType.ProjectedMinimize || m_eSolverOperation == IwSolverOperationType.ProjectedMaximize ||
				m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize || m_eSolverOperation == IwSolverOperationType.SignedPivotMinimize)
			{
				double dFirst = m_pSolutions[0].m_vStart.m_dSolutionValue;
				while (m_pSolutions.Size > 1 &&
					Math.Abs(dFirst - m_pSolutions.LastElement.m_vStart.m_dSolutionValue) > m_d3dTolerance)
				{
					m_pSolutions.SetSize(m_pSolutions.Size - 1);
				}
			}
		}

		/// <summary>
		/// Whether crNew is placed before crExisting under the sort key.
		/// </summary>
		private bool GoesBefore(IwSolution crNew, IwSolution crExisting, IwSortKeyType eSortKey)
		{
			switch (eSortKey)
			{
				case IwSortKeyType.BySolutionValue:
					return ValueGoesBefore(crNew, crExisting);
				case IwSortKeyType.ByFirstTwoParameters:
					return crExisting.m_vStart[0] > crNew.m_vStart[0] && crExisting.m_vStart[1] > crNew.m_vStart[1];
				case IwSortKeyType.ByFirstParameter:
					{
						if (crExisting.m_vStart[0] > crNew.m_vStart[0])
						{
							return true;
						}
						double dEpsilon = (1.0 + crExisting.m_vStart[0]) * 1.0e-12;
						return Math.Abs(crExisting.m_vStart[0] - crNew.m_vStart[0]) < dEpsilon &&
							crExisting.m_eSolutionType == IwSolutionType.RangeOfValues;
					}
				case IwSortKeyType.ByValueWithParameter:
					if (IwMath.IsZero(crExisting.m_vStart.m_dSolutionValue - crNew.m_vStart.m_dSolutionValue))
					{
						return ParametersGoBefore(crNew, crExisting);
					}
					return ValueGoesBefore(crNew, crExisting);
				case IwSortKeyType.ByAllParameters:
					return ParametersGoBefore(crNew, crExisting);
				default:
					IwAssert.Fails();
					return false;
			}
		}

		private bool ValueGoesBefore(IwSolution crNew, IwSolution crExisting)
		{
			return IsMaximize
				? crExisting.m_vStart.m_dSolutionValue < crNew.m_vStart.m_dSolutionValue
				: crExisting.m_vStart.m_dSolutionValue > crNew.m_vStart.m_dSolutionValue;
		}

		/// <summary>
		/// Lexicographic order of the parameters, where components within a relative 1e-6
		/// count as equal and the next component decides.
		/// </summary>
		private static bool ParametersGoBefore(IwSolution crNew, IwSolution crExisting)
		{
			for (int jj = 0; jj < crExisting.m_lNumVariables; jj++)
			{
				double dEpsilon = (1.0 + Math.Abs(crExisting.m_vStart[jj])) * 1.0e-6;
				if (Math.Abs(crExisting.m_vStart[jj] - crNew.m_vStart[jj]) > dEpsilon)
				{
					return crExisting.m_vStart[jj] > crNew.m_vStart[jj];
				}
			}
			return false;
		}

		/// <summary>
		/// Whether two solutions are the same: the same objects in the same order, solution
		/// values within 1e-6, and parameters within a relative 1e-12.
		/// </summary>
		public virtual bool IdenticalSolutions(IwSolution crSolution, IwSolution crOtherSolution)
		{
			if (crSolution.m_lNumObjects != crOtherSolution.m_lNumObjects)
			{
				return false;
			}
			for (int ii = 0; ii < crSolution.m_lNumObjects; ii++)
			{
				if (crSolution.m_apObjects[ii] != crOtherSolution.m_apObjects[ii])
				{
					return false;
				}
			}
			if (Math.Abs(crSolution.m_vStart.m_dSolutionValue - crOtherSolution.m_vStart.m_dSolutionValue) > 1e-06 ||
				crSolution.m_lNumVariables != crOtherSolution.m_lNumVariables ||
				crSolution.m_eSolutionType != crOtherSolution.m_eSolutionType)
			{
				return false;
			}
			if (crSolution.m_eSolutionType == IwSolutionType.NodesOnly)
			{
				for (int ii = 0; ii < IwSolution.IW_MAX_SOLUTION_OBJECTS; ii++)
				{
					if (!Equals(crSolution.m_apNodes[ii], crOtherSolution.m_apNodes[ii]))
					{
						return false;
					}
				}
			}
			for (int ii = 0; ii < crSolution.m_lNumVariables; ii++)
			{
				double dEpsilon = (1.0 + Math.Abs(crSolution.m_vStart[ii])) * 1.0e-12;
				if (Math.Abs(crSolution.m_vStart[ii] - crOtherSolution.m_vStart[ii]) > dEpsilon)
				{
					return false;
				}
				if (crSolution.m_eSolutionType == IwSolutionType.RangeOfValues &&
					Math.Abs(crSolution.m_vEnd[ii] - crOtherSolution.m_vEnd[ii]) > dEpsilon)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Extends the range rRange so that it also covers the start of crPoint: its end when
		/// lClass is 1, else its start.
		/// </summary>
		private static void CombineLocations(IwSolution crPoint, ref IwSolution rRange, int lClass)
		{
			for (int ii = 0; ii < rRange.m_lNumVariables; ii++)
			{
				double dPoint = crPoint.m_vStart[ii];
				bool bIncreasing = rRange.m_vStart[ii] < rRange.m_vEnd[ii];
				if (lClass == 1)
				{
					if (bIncreasing ? dPoint > rRange.m_vEnd[ii] : dPoint < rRange.m_vEnd[ii])
					{
						rRange.m_vEnd[ii] = dPoint;
					}
				}
				else if (bIncreasing ? dPoint < rRange.m_vStart[ii] : dPoint > rRange.m_vStart[ii])
				{
					rRange.m_vStart[ii] = dPoint;
				}
			}
		}

		/// <summary>
		/// Glues a single value to a range that holds it (or nearly), or two ranges that touch
		/// or overlap, into rCombined.
		/// </summary>
		private static bool GlueSolutions(IwSolverOperationType eOperation, IwSolution crFirst, IwSolution crSecond, ref IwSolution rCombined)
		{
			if (crFirst.m_eSolutionType != IwSolutionType.RangeOfValues)
			{
				if (crFirst.m_eSolutionType == IwSolutionType.SingleValue && crSecond.m_eSolutionType == IwSolutionType.RangeOfValues)
				{
					return GlueSolutions(eOperation, crSecond, crFirst, ref rCombined);
				}
				return false;
			}
			if (crSecond.m_eSolutionType == IwSolutionType.SingleValue)
			{
				int lClass = crFirst.ClassifySolutionEnd(crSecond, true);
				if (Math.Abs(lClass) > 1)
				{
					return false;
				}
				rCombined = crFirst;
				if (lClass != 0)
				{
					CombineLocations(crSecond, ref rCombined, lClass);
				}
				return true;
			}
			if (crSecond.m_eSolutionType != IwSolutionType.RangeOfValues)
			{
				return false;
			}
			int lClass1 = crFirst.ClassifySolutionEnd(crSecond, true);
			int lClass2 = crFirst.ClassifySolutionEnd(crSecond, false);
			if (lClass1 > 1 || lClass2 < -1)
			{
				return false;
			}
			rCombined = crFirst;
			if (lClass1 == 0 && lClass2 == 0)
			{
				return true;
			}
			if (eOperation == IwSolverOperationType.Intersect && lClass2 > 1)
			{
				// An intersection range whose far end is much worse than its near end is not
				// the continuation of the other one.
				double dSV1 = crFirst.m_vStart.m_dSolutionValue, dEV1 = crFirst.m_vEnd.m_dSolutionValue;
				double dSV2 = crSecond.m_vStart.m_dSolutionValue, dEV2 = crSecond.m_vEnd.m_dSolutionValue;
				if ((dSV1 > 1e-12 && dSV1 > dEV1 * 100.0) || (dEV2 > 1e-12 && dEV2 > dSV2 * 100.0))
				{
					return false;
				}
			}
			if (lClass1 < -1)
			{
				rCombined.m_vStart = crSecond.m_vStart;
			}
			if (lClass2 > 1)
			{
				rCombined.m_vEnd = crSecond.m_vEnd;
			}
			return true;
		}

		#endregion
	}
}
