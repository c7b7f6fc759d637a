using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.SolidsSharp.Performance
{
	public class IwGraphicsCacheSolver
	{
		/// <summary>
		/// Gets every object pair in LocalSolve; for plane and ray operations it is cast to
		/// IwGCLSPoint to read the point that the plane or ray passes through.
		/// </summary>
		public IwGraphicsCacheLocalSolver m_pLocalSolver;

		public IwSolverOperationType m_eSolverOperation;

		public IwSolutionRequestedType m_eSolutionRequested;

		/// <summary>
		/// Number of branch-array entries in use; SolveTrees sets it to 2, and a value of 1 makes
		/// BranchMayContainAnswers accept every branch.
		/// </summary>
		public int m_lNumTrees;

		public int m_lNumVariables;

		/// <summary>
		/// Index 0 holds the first tree and index 1 the second; the plane and ray pruning tests
		/// only look at the node taken from index 1.
		/// </summary>
		public IwTree<IwAObject>[] m_apTrees = new IwTree<IwAObject>[2];

		public double m_d3dTolerance;

		/// <summary>
		/// Square of the best solution value found so far; AddSortedSolution lowers it, and the
		/// Minimize and RayFire pruning tests compare against it.
		/// </summary>
		public double m_dBestAnswerSoFarSq;

		public double m_dAtDistance;

		public double m_dAtDistanceSq;

		/// <summary>
		/// Element 0 is the plane normal for the plane operations and the ray direction for
		/// RayFire.
		/// </summary>
		public IwVector3d[] m_cpOptVectors;

		public IwSolutionArray m_pSolutions;

		private IwTArray<CacheFaceIntersectionSegment> m_faceIntersections;

		/// <summary>
		/// Filled only by the PlaneClassify branch of BranchMayContainAnswers, sorted by object
		/// type together with the edge and vertex lists below.
		/// </summary>
		private IwTArray<CacheFacePrimitive> m_facesAbovePlane;

		private IwTArray<CacheFacePrimitive> m_facesOnPlane;

		private IwTArray<CacheEdgePrimitive> m_edgesAbovePlane;

		private IwTArray<CacheEdgePrimitive> m_edgesOnPlane;

		private IwTArray<CacheVertexPrimitive> m_verticesAbovePlane;

		/// <summary>
		/// When false, RayFire drops branches whose bounding sphere lies wholly behind the ray's
		/// start point.
		/// </summary>
		public bool checkBothSides;

		public IwTArray<CacheFaceIntersectionSegment> FaceIntersections
		{
			get
			{
				return m_faceIntersections;
			}
			set
			{
				m_faceIntersections = value;
			}
		}

		public IwTArray<CacheFacePrimitive> FacesAbovePlane
		{
			get
			{
				return m_facesAbovePlane;
			}
			set
			{
				m_facesAbovePlane = value;
			}
		}

		public IwTArray<CacheFacePrimitive> FacesOnPlane
		{
			get
			{
				return m_facesOnPlane;
			}
			set
			{
				m_facesOnPlane = value;
			}
		}

		public IwTArray<CacheEdgePrimitive> EdgesAbovePlane
		{
			get
			{
				return m_edgesAbovePlane;
			}
			set
			{
				m_edgesAbovePlane = value;
			}
		}

		public IwTArray<CacheEdgePrimitive> EdgesOnPlane
		{
			get
			{
				return m_edgesOnPlane;
			}
			set
			{
				m_edgesOnPlane = value;
			}
		}

		public IwTArray<CacheVertexPrimitive> VerticesAbovePlane
		{
			get
			{
				return m_verticesAbovePlane;
			}
			set
			{
				m_verticesAbovePlane = value;
			}
		}

		public IwGraphicsCacheSolver(IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
		{
			IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.RayFire || eSolverOperation == IwSolverOperationType.PlaneIntersect || eSolverOperation == IwSolverOperationType.PlaneClassify || eSolverOperation == IwSolverOperationType.Minimize);
			m_eSolverOperation = eSolverOperation;
			m_eSolutionRequested = eSolutionRequested;
			m_d3dTolerance = d3dTolerance;
			m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;
			m_pSolutions = rSolutions;
			m_cpOptVectors = cpOptVectors;
		}

		/// <summary>
		/// Only RayFire and Minimize add solutions; other operations return at once. With a best
		/// squared value of 4 (distance 2) and tolerance 0.01, RayFire keeps a value of 2.005 but
		/// rejects 2.02, while Minimize allows ten times the tolerance and keeps values up to 2.1.
		/// Values are squared before they are compared, so -3 counts as 9.
		/// </summary>
		public void AddSortedSolution(IwSolution crSolution, IwSortKeyType eSortKey)
		{
			bool bInsert;
			int lInsertIndex;
			double dRayValueSq;
			double dMinValueSq;
			if (m_eSolverOperation == IwSolverOperationType.RayFire)
			{
				dRayValueSq = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
				if (dRayValueSq < m_dBestAnswerSoFarSq)
				{
					m_dBestAnswerSoFarSq = dRayValueSq;
				}
				else if (IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance < crSolution.m_vStart.m_dSolutionValue)
				{
					return;
				}
			}
			else if (m_eSolverOperation == IwSolverOperationType.Minimize)
			{
				dMinValueSq = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
				if (dMinValueSq < m_dBestAnswerSoFarSq)
				{
					m_dBestAnswerSoFarSq = dMinValueSq;
				}
				else if (IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance * 10.0 < crSolution.m_vStart.m_dSolutionValue)
				{
					return;
				}
			}
			else
			{
				return;
			}
			// The insert position defaults to the end; the scan stops at the first stored solution
			// that should come after the new one, and a duplicate found by IdenticalSolutions
			// drops the new solution.
			bInsert = false;
			lInsertIndex = m_pSolutions.Size;
			for (int i = 0; i < m_pSolutions.Size; i++)
			{
				IwSolution iwSolution = m_pSolutions[i];
				if (IdenticalSolutions(crSolution, iwSolution))
				{
					return;
				}
				switch (eSortKey)
				{
				case IwSortKeyType.BySolutionValue:
					if (iwSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
					{
						lInsertIndex = i;
						bInsert = true;
					}
					break;
				case IwSortKeyType.ByFirstTwoParameters:
					// Inserts before an entry only when that entry is larger in both of the first
					// two parameters; otherwise the scan moves on.
					if (iwSolution.m_vStart[0] > crSolution.m_vStart[0] && iwSolution.m_vStart[1] > crSolution.m_vStart[1])
					{
						lInsertIndex = i;
						bInsert = true;
					}
					break;
				case IwSortKeyType.ByFirstParameter:
				{
					if (iwSolution.m_vStart[0] > crSolution.m_vStart[0])
					{
						lInsertIndex = i;
						bInsert = true;
					}
					// The tolerance is relative to the stored parameter, for example 1.5e-12 at
					// 0.5, so a new solution whose first parameter matches the start of a stored
					// range goes in front of that range.
					double dTolerance = (1.0 + iwSolution.m_vStart[0]) * 1E-12;
					if (Math.Abs(iwSolution.m_vStart[0] - crSolution.m_vStart[0]) < dTolerance && iwSolution.m_eSolutionType == IwSolutionType.RangeOfValues)
					{
						lInsertIndex = i;
						bInsert = true;
					}
					break;
				}
				case IwSortKeyType.ByValueWithParameter:
					// Values that count as equal fall through to the comparison by all parameters,
					// so parameters break the tie.
					if (IwMath.IsZero(iwSolution.m_vStart.m_dSolutionValue - crSolution.m_vStart.m_dSolutionValue))
					{
						goto case IwSortKeyType.ByAllParameters;
					}
					if (iwSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
					{
						lInsertIndex = i;
						bInsert = true;
					}
					break;
				// Compares parameters in order within a relative tolerance of 1e-6. Example:
				// stored (1.0, 2.0) and new (1.0000001, 1.5). At j=0 the exact comparison says the
				// stored one is smaller, so there is no insert yet. The difference 1e-7 is within
				// tolerance, though, so the look-ahead at j=1 sees 2.0 > 1.5 and inserts before
				// the stored entry.
				case IwSortKeyType.ByAllParameters:
				{
					bool bDecided = false;
					for (int j = 0; j < iwSolution.m_lNumVariables; j++)
					{
						if (!bDecided)
						{
							if (iwSolution.m_vStart[j] > crSolution.m_vStart[j])
							{
								bDecided = true;
								lInsertIndex = i;
								bInsert = true;
							}
							else if (iwSolution.m_vStart[j] < crSolution.m_vStart[j])
							{
								bDecided = true;
								bInsert = false;
							}
						}
						double dTolerance = (1.0 + iwSolution.m_vStart[j]) * 1E-06;
						if (Math.Abs(iwSolution.m_vStart[j] - crSolution.m_vStart[j]) > dTolerance)
						{
							break;
						}
						if (j + 1 < iwSolution.m_lNumVariables)
						{
							double dNextTolerance = (1.0 + iwSolution.m_vStart[j + 1]) * 1E-06;
							if (Math.Abs(iwSolution.m_vStart[j + 1] - crSolution.m_vStart[j + 1]) > dNextTolerance)
							{
								if (iwSolution.m_vStart[j + 1] > crSolution.m_vStart[j + 1])
								{
									lInsertIndex = i;
									bInsert = true;
								}
								else
								{
									bInsert = false;
								}
								break;
							}
						}
					}
					break;
				}
				default:
					IwAssert.Fails();
					break;
				}
				if (bInsert)
				{
					break;
				}
			}
			if (bInsert)
			{
				m_pSolutions.InsertAt(lInsertIndex, crSolution, 1);
			}
			else
			{
				m_pSolutions.Add(crSolution);
			}
			// A single-minimum request keeps only the first entry after the insert.
			if (m_eSolutionRequested == IwSolutionRequestedType.SingleMinimum)
			{
				m_pSolutions.SetSize(1);
			}
			// From the end, drops RayFire solutions whose value differs from the first by more
			// than ten times the tolerance. With tolerance 0.01, a first value of 2.0 and tail
			// values 2.05 and 2.2, the 2.2 entry is removed and trimming stops at 2.05.
			if (m_eSolverOperation == IwSolverOperationType.RayFire)
			{
				IwSolution iwSolution = m_pSolutions.GetAt(0);
				IwSolution[] dataArray = m_pSolutions.DataArray;
				IwSolution lastSolution = dataArray[m_pSolutions.Size - 1];
				while (m_pSolutions.Size > 1 && Math.Abs(iwSolution.m_vStart.m_dSolutionValue - lastSolution.m_vStart.m_dSolutionValue) > m_d3dTolerance * 10.0)
				{
					m_pSolutions.SetSize(m_pSolutions.Size - 1);
					lastSolution = dataArray[m_pSolutions.Size - 1];
				}
			}
		}

		/// <summary>
		/// Returns false to prune a pair of nodes that cannot hold a solution; each operation
		/// bounds the second node's box, or for Minimize both boxes.
		/// </summary>
		public virtual bool BranchMayContainAnswers(IwTreeNode<IwAObject>[] apBranch)
		{
			if (m_lNumTrees == 1)
			{
				return true;
			}

			switch (m_eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
				{
					// Prunes only when the gap between the boxes beats the best answer both
					// squared and after taking off the tolerance. With best squared 4 and
					// tolerance 0.01, a gap of 2.005 is kept and a gap of 2.02 is pruned.
					double dMinDistanceSq = apBranch[0].m_sBBox.MinimumDistanceSquared(apBranch[1].m_sBBox);
					if (dMinDistanceSq > m_dBestAnswerSoFarSq && IwMath.Sqrt(dMinDistanceSq) - m_d3dTolerance > IwMath.Sqrt(m_dBestAnswerSoFarSq))
					{
						return false;
					}

					return true;
				}

				case IwSolverOperationType.PlaneIntersect:
				{
					IwVector3d m_vPoint2 = (m_pLocalSolver as IwGCLSPoint).m_vPoint;
					IwVector3d planeNormal2 = m_cpOptVectors[0];
					IwVector3d center2 = new IwVector3d();
					apBranch[1].m_sBBox.ComputeSphereBound(out center2, out var radius2);
					// Prunes when the plane passes farther from the bounding sphere's centre than
					// the radius plus the tolerance.
					IwGeometryUtilities.PlanePointDistance(m_vPoint2, planeNormal2, center2, out var dDistance2);
					if (dDistance2 > radius2 + m_d3dTolerance)
					{
						return false;
					}

					return true;
				}

				case IwSolverOperationType.PlaneClassify:
				{
					IwVector3d m_vPoint = (m_pLocalSolver as IwGCLSPoint).m_vPoint;
					IwVector3d planeNormal = m_cpOptVectors[0];
					IwVector3d center = new IwVector3d();
					apBranch[1].m_sBBox.ComputeSphereBound(out center, out var radius);
					IwGeometryUtilities.PlanePointDistance(m_vPoint, planeNormal, center, out var dDistance);
					// A sphere that misses the plane is always pruned, but first, when
					// PlaneClassifyPoint returns 0 for its centre, every object in the box is
					// sorted by type into the face, edge or vertex lists; other object types are
					// ignored.
					if (dDistance > radius + m_d3dTolerance)
					{
						// Scales with the point's size, for example 1.01e-10 when its largest
						// coordinate is 100.
						double dClassifyTolerance = 1E-12 * (1.0 + m_vPoint.MaxDimension);
						if (IwGeometryUtilities.PlaneClassifyPoint(m_vPoint, planeNormal, center, dClassifyTolerance) == 0)
						{
							m_apTrees[1].StartTraversalNode = apBranch[1];
							IwTArray<IwAObject> objectsInBox = new IwTArray<IwAObject>();
							m_apTrees[1].GetObjectsInBox(apBranch[1].m_sBBox, objectsInBox);
							foreach (IwAObject item in objectsInBox)
							{
								if (item is CacheFacePrimitive)
								{
									FacesAbovePlane.Add(item as CacheFacePrimitive);
								}
								else if (item is CacheEdgePrimitive)
								{
									EdgesAbovePlane.Add(item as CacheEdgePrimitive);
								}
								else if (item is CacheVertexPrimitive)
								{
									VerticesAbovePlane.Add(item as CacheVertexPrimitive);
								}
							}
						}

						return false;
					}

					return true;
				}

				case IwSolverOperationType.RayFire:
				{
					IwVector3d m_vPoint3 = (m_pLocalSolver as IwGCLSPoint).m_vPoint;
					IwVector3d rayDirection = m_cpOptVectors[0];
					IwVector3d center3 = new IwVector3d();
					apBranch[1].m_sBBox.ComputeSphereBound(out center3, out var radius3);
					// dAtDistance is the ray parameter of the point closest to the sphere's
					// centre; the first test prunes when the ray passes outside the sphere plus
					// the tolerance.
					IwGeometryUtilities.LineClosestPoint(m_vPoint3, rayDirection, center3, out var dAtDistance);
					if ((m_vPoint3 + dAtDistance * rayDirection).DistanceBetween(center3) > radius3 + m_d3dTolerance)
					{
						return false;
					}

					// For example, dAtDistance -5 with radius 2 gives -3, so the whole sphere is
					// behind the start and is pruned unless checkBothSides is set.
					if (dAtDistance + radius3 < 0.0 && !checkBothSides)
					{
						return false;
					}

					// The earliest possible hit parameter; at 5 with radius 2 and tolerance 0.01
					// it is 2.99, which squared is 8.94 and exceeds a best of 4, so the branch is
					// pruned.
					double dNearestDistance = dAtDistance - radius3 - m_d3dTolerance;
					if (dNearestDistance > 0.0 && dNearestDistance * dNearestDistance > m_dBestAnswerSoFarSq)
					{
						return false;
					}

					return true;
				}

				default:
					IwAssert.Fails();
					return false;
			}
		}

		/// <summary>
		/// Picks, among nodes that have children, the one whose box diagonal is longest; with &gt;=
		/// a tie goes to the later index. The 99999 sentinel is asserted away, so at least one node
		/// must be splittable, which SolveBranch ensures by subdividing only when LocalSolve
		/// reports a child.
		/// </summary>
		private static int FindLargestSplittableNode(int lNumNodes, IwTreeNode<IwAObject>[] apNodes)
		{
			int lBestIndex = 99999;
			double dLargestSizeSq = 0.0;
			for (int i = 0; i < lNumNodes; i++)
			{
				if (apNodes[i].m_pChild1 != null)
				{
					IwVector3d extent = apNodes[i].m_sBBox.Max - apNodes[i].m_sBBox.Min;
					double dSizeSq = extent.LengthSquared();
					if (dSizeSq >= dLargestSizeSq)
					{
						dLargestSizeSq = dSizeSq;
						lBestIndex = i;
					}
				}
			}

			IwAssert.IsTrue(lBestIndex != 99999);
			return lBestIndex;
		}

		public void FindBestSubdivisionNode(IwTreeNode<IwAObject>[] apBranch, out int rlBestSubdivisionIndex, out bool rbSwapTraversalOrder)
		{
			rbSwapTraversalOrder = false;
			rlBestSubdivisionIndex = FindLargestSplittableNode(m_lNumTrees, apBranch);
			if (m_eSolverOperation == IwSolverOperationType.PlaneIntersect || m_eSolverOperation == IwSolverOperationType.PlaneClassify)
			{
				return;
			}

			if (m_eSolverOperation != IwSolverOperationType.RayFire && m_eSolverOperation != IwSolverOperationType.Minimize)
			{
				IwAssert.Fails();
			}

			// For Minimize and RayFire, the child of the second node whose box centre is nearer to
			// the first node's box Min corner is put first. This assumes a node with m_pChild1
			// also has m_pChild2.
			switch (m_eSolverOperation)
			{
				case IwSolverOperationType.Minimize:
					if (apBranch[1].m_pChild1 != null)
					{
						IwVector3d min2 = apBranch[0].m_sBBox.Min;
						double dChild1Distance2 = apBranch[1].m_pChild1.m_sBBox.Center().DistanceBetween(min2);
						if (apBranch[1].m_pChild2.m_sBBox.Center().DistanceBetween(min2) < dChild1Distance2)
						{
							rbSwapTraversalOrder = true;
						}
					}

					break;
				case IwSolverOperationType.RayFire:
					if (apBranch[1].m_pChild1 != null)
					{
						IwVector3d min = apBranch[0].m_sBBox.Min;
						double dChild1Distance = apBranch[1].m_pChild1.m_sBBox.Center().DistanceBetween(min);
						if (apBranch[1].m_pChild2.m_sBBox.Center().DistanceBetween(min) < dChild1Distance)
						{
							rbSwapTraversalOrder = true;
						}
					}

					break;
			}
		}

		/// <summary>
		/// Requires the same object and variable counts and solution type, values within an
		/// absolute 1e-6, and each start parameter, plus each end parameter for ranges, within a
		/// relative 1e-12.
		/// </summary>
		public virtual bool IdenticalSolutions(IwSolution crSolution, IwSolution crOtherSolution)
		{
			if (crSolution.m_lNumObjects != crOtherSolution.m_lNumObjects)
			{
				return false;
			}

			if (Math.Abs(crSolution.m_vStart.m_dSolutionValue - crOtherSolution.m_vStart.m_dSolutionValue) > 1E-06)
			{
				return false;
			}

			if (crSolution.m_lNumVariables != crOtherSolution.m_lNumVariables)
			{
				return false;
			}

			if (crSolution.m_eSolutionType != crOtherSolution.m_eSolutionType)
			{
				return false;
			}

			for (int i = 0; i < crSolution.m_lNumVariables; i++)
			{
				// For example, a parameter of 1000 allows a difference of about 1.001e-9.
				double dTolerance = Math.Abs(1.0 + Math.Abs(crSolution.m_vStart[i])) * 1E-12;
				if (Math.Abs(crSolution.m_vStart[i] - crOtherSolution.m_vStart[i]) > dTolerance)
				{
					return false;
				}

				if (crSolution.m_eSolutionType == IwSolutionType.RangeOfValues && Math.Abs(crSolution.m_vEnd[i] - crOtherSolution.m_vEnd[i]) > dTolerance)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Passes every object of the first node, paired with every object of the second, to the
		/// local solver. Subdivision is requested whenever either node still has children.
		/// </summary>
		public virtual void LocalSolve(IwTreeNode<IwAObject>[] apBranch, out bool rbNeedsMoreSubdivision)
		{
			rbNeedsMoreSubdivision = false;
			IwTreeNode<IwAObject> firstNode = apBranch[0];
			IwTreeNode<IwAObject> secondNode = apBranch[1];
			IwTArray<IwBoxedNode<IwAObject>> firstObjects = new IwTArray<IwBoxedNode<IwAObject>>(20);
			IwTArray<IwBoxedNode<IwAObject>> secondObjects = new IwTArray<IwBoxedNode<IwAObject>>(20);
			firstNode.GetObjectsInNode(firstObjects);
			for (int i = 0; i < firstObjects.Size; i++)
			{
				IwBoxedNode<IwAObject> firstBoxedNode = firstObjects[i];
				secondNode.GetObjectsInNode(secondObjects);
				IwBoxedNode<IwAObject>[] dataArray = secondObjects.DataArray;
				int lCount = secondObjects.Size;
				for (int j = 0; j < lCount; j++)
				{
					IwBoxedNode<IwAObject> secondBoxedNode = dataArray[j];
					m_pLocalSolver.SolveLocal(firstBoxedNode.m_pObject, secondBoxedNode.m_pObject);
				}
			}

			if (firstNode.m_pChild1 != null || secondNode.m_pChild1 != null)
			{
				rbNeedsMoreSubdivision = true;
			}
		}

		/// <summary>
		/// Recurses depth-first: the first child branch is solved before the second, so bounds
		/// tightened there can prune the second. The arrays hold 5 slots, but only the first
		/// m_lNumTrees are used.
		/// </summary>
		public void SolveBranch(IwTreeNode<IwAObject>[] apBranch)
		{
			if (!BranchMayContainAnswers(apBranch))
			{
				return;
			}

			LocalSolve(apBranch, out var rbNeedsMoreSubdivision);
			if (!rbNeedsMoreSubdivision)
			{
				return;
			}

			IwTreeNode<IwAObject>[] apChildBranch = new IwTreeNode<IwAObject>[5];
			IwTreeNode<IwAObject>[] apChildBranch2 = new IwTreeNode<IwAObject>[5];
			Subdivide(apBranch, apChildBranch, apChildBranch2);
			SolveBranch(apChildBranch);
			SolveBranch(apChildBranch2);
		}

		public void SolveTrees(IwTree<IwAObject> rTree1, IwTree<IwAObject> rTree2, IwGraphicsCacheLocalSolver rLocalSolve)
		{
			// Resets the solver state so that the same instance can be run again on new trees.
			m_pLocalSolver = rLocalSolve;
			m_lNumVariables = 0;
			m_apTrees[0] = rTree1;
			m_apTrees[1] = rTree2;
			m_lNumTrees = 2;
			IwTreeNode<IwAObject>[] topNodes = new IwTreeNode<IwAObject>[5];
			for (int i = 0; i < m_lNumTrees; i++)
			{
				topNodes[i] = m_apTrees[i].TopNode;
			}

			SolveBranch(topNodes);
		}

		/// <summary>
		/// Collects every boxed object of the first tree, then reuses the first list entry of a
		/// fresh tree for each one in turn. It overwrites that entry's box, object and top-node
		/// box, then runs SolveTrees against the second tree.
		/// </summary>
		public void SolveTwoTrees(IwTree<IwAObject> rTree1, IwTree<IwAObject> rTree2, IwGraphicsCacheLocalSolver rLocalSolve)
		{
			IwTArray<IwBoxedNode<IwAObject>> boxedNodes = new IwTArray<IwBoxedNode<IwAObject>>(2048);
			rTree1.GetObjectListInBox(rTree1.TopNode.m_sBBox, boxedNodes);
			IwTree<IwAObject> singleTree = new IwTree<IwAObject>(new IwVector3d(0.0, 0.0, 0.0), 0.0, null);
			m_pLocalSolver = rLocalSolve;
			m_lNumVariables = 0;
			m_apTrees[0] = singleTree;
			m_apTrees[1] = rTree2;
			m_lNumTrees = 2;
			IwTreeNode<IwAObject> topNode = singleTree.TopNode;
			IwBoxedNode<IwAObject> singleBoxedNode = (IwBoxedNode<IwAObject>)singleTree.GetObjectList()[0];
			for (int i = 0; i < boxedNodes.Size; i++)
			{
				IwBoxedNode<IwAObject> sourceBoxedNode = boxedNodes[i];
				topNode.m_sBBox = sourceBoxedNode.m_sBBox;
				singleBoxedNode.m_sBBox = sourceBoxedNode.m_sBBox;
				singleBoxedNode.NextListNode = null;
				singleBoxedNode.m_pObject = sourceBoxedNode.m_pObject;
				SolveTrees(singleTree, rTree2, rLocalSolve);
			}
		}

		/// <summary>
		/// Both child branches start as copies of the original, and then the chosen index gets the
		/// two children. Swapping puts the nearer child into branch 1, which SolveBranch searches
		/// first.
		/// </summary>
		public void Subdivide(IwTreeNode<IwAObject>[] apOriginal, IwTreeNode<IwAObject>[] apChildBranch1, IwTreeNode<IwAObject>[] apChildBranch2)
		{
			FindBestSubdivisionNode(apOriginal, out var rlBestSubdivisionIndex, out var rbSwapTraversalOrder);
			for (int i = 0; i < m_lNumTrees; i++)
			{
				apChildBranch1[i] = apOriginal[i];
				apChildBranch2[i] = apOriginal[i];
			}

			apChildBranch1[rlBestSubdivisionIndex] = apOriginal[rlBestSubdivisionIndex].m_pChild1;
			apChildBranch2[rlBestSubdivisionIndex] = apOriginal[rlBestSubdivisionIndex].m_pChild2;
			if (rbSwapTraversalOrder)
			{
				IwTreeNode<IwAObject> swapNode = apChildBranch1[rlBestSubdivisionIndex];
				apChildBranch1[rlBestSubdivisionIndex] = apChildBranch2[rlBestSubdivisionIndex];
				apChildBranch2[rlBestSubdivisionIndex] = swapNode;
			}
		}
	}
}
