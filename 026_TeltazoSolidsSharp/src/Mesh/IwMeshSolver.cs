/*******************************************************************************
 **
 ** File: IwMeshSolver.cs
 ** 
 ** Abstract:  Definition for IwMeshSolver class
 **            used for solving surface-surface intersections, 
 **            surface-surface distances, and more
 **
 ******************************************************************************/


using System;


using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Mesh
{
public class IwMeshSolver
{
/// A solution array for the "mesh" object.
public IwMesh                         m_mesh;               

/// Will be one of the IwMCLSXxxx classes.
public IwMeshLocalSolver m_pLocalSolver;

/// The type of operation to perform:
public IwSolverOperationType          m_eSolverOperation;   

/// The type of solution expected:
public IwSolutionRequestedType        m_eSolutionRequested; 

/// Number of objects in apTrees
public Int32                          m_lNumTrees;          

/// Number of parameters being varied
public Int32                          m_lNumVariables;      

/// The 3d distance tolerance for closeness
public Double                         m_d3dTolerance;       

/// The best solution value so far SQUARED
public Double                         m_dBestAnswerSoFarSq; 

/// Input: Distance from origin   (used for plane cutting) (RayFire)
public Double                         m_dAtDistance;        

/// Input: Distance**2 from origin (used for plane cutting) (Minimize)
public Double                         m_dAtDistanceSq;      

/// Directions for contact arrows (optional)
public IwVector3d[]                   m_cpOptVectors;       

/// solutions are stored here
public IwSolutionArray                m_pSolutions;         

private IwTArray<FaceIntersectionSegment> m_FaceIntersections;

public Boolean                        checkBothSides;

public IwTree<Object>[]               m_apTrees = new IwTree<Object>[2];

/// Constructs a IwMeshSolver class to calculate solutions between a mesh and an object.
public IwMeshSolver(IwSolverOperationType eSolverOperation,
					IwSolutionRequestedType eSolutionRequested,
					Double d3dTolerance, 
					Double dBestAnswerSoFarSq, 
					IwVector3d[] cpOptVectors,
					IwSolutionArray rSolutions)
{
	// Only Minimize is accepted here, although AddSortedSolution and BranchMayContainAnswers also
	// handle RayFire and PlaneIntersect.
	IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize);
    
    m_eSolverOperation      = eSolverOperation;
    m_eSolutionRequested    = eSolutionRequested;
    m_d3dTolerance          = d3dTolerance;
    m_dBestAnswerSoFarSq    = dBestAnswerSoFarSq;
	m_pSolutions            = rSolutions;
	m_cpOptVectors          = cpOptVectors;
}

public IwTArray<FaceIntersectionSegment> FaceIntersections { get => m_FaceIntersections; set => m_FaceIntersections = value; }

/// It is a good idea to create the MeshFaceTree of a mesh ahead of time, if the mesh will be solved \n
/// with various objects for rays or intersections, since the tree will normally be created each time \n
/// any mesh-to-something solver function is called.  NOTE:  It is not necessary to clean up the tree, \n
/// since that happens automatically. 
public static IwTree<Object> CreateMeshFaceTree(IwMesh mesh)
{
	// Calculate the bounding box
	IwExtent3d tBoundingBox        = mesh.GetOrCalculateBoundingBox(true, false);
	// Padding by one millionth of the diagonal keeps faces lying on the outer boundary inside the
	// root box despite rounding; a 10 unit diagonal gives 1e-5 of padding.
	Double     dBoxSizeDelta       = tBoundingBox.DiagonalVector.Length() * 1.0e-6;

	tBoundingBox.ExpandAbsolute(dBoxSizeDelta);     // This expands to make sure we're ok with rounding errors

	//create the tree -  20 faces in each node leaf or when spatial subdivision stops
	IwTree<Object> tMeshFaceTree   = new IwTree<Object>(tBoundingBox);

    // A node splits once it holds more than 20 faces, unless spatial subdivision can go no
    // further.
    tMeshFaceTree.MaxElementsPerNode = 20;

    HiPerfTimer tTimer1 = new HiPerfTimer();
	tTimer1.Start();

    long l1 = System.GC.GetTotalMemory(true);

    Int32   lNumFaces = mesh.NumberOfFaces;
	for (Int32 i = 0; i < lNumFaces; i++)
	{
		// Hidden faces are never added, so no query on this tree can return them.
		if(mesh.IsFaceVisible(i))
		{
			IwExtent3d tFaceBox = mesh.ComputeFaceBoundingBox(i);

			// The radius starts at 0.0 and is not set here.
			MeshFacePrimitive tMeshFacePrim = new MeshFacePrimitive(i, mesh, 0.0);
			
			tMeshFaceTree.AddToSpatialTree(tFaceBox, tMeshFacePrim);
		}
	}
    
    tTimer1.ShowAndReStart("Mesh Face Tree Creation Time");

    long l2 = System.GC.GetTotalMemory(true);

    return tMeshFaceTree;
}

/// Calculates intersections in between a point and all meshes. \n
/// The operation can be  Minimize minimum distance only \n
/// The results are returned in the rSolutions parameter
public static void MeshPointSolve(IwMesh mesh,
		IwTree<Object> meshFaceTree,
        IwVector3d crPoint, 
        IwSolverOperationType eSolverOperation,
        IwSolutionRequestedType eSolutionRequested, 
        Double d3dTolerance, 
        Double dBestAnswerSoFarSq, 
        IwVector3d[] cpOptVectors,
        IwSolutionArray rSolutions)
{
    
    // The output array is cleared first, so solutions from an earlier call are dropped even when
    // the operation is rejected below.
    rSolutions.ReSet();

    if (eSolverOperation != IwSolverOperationType.Minimize)
    {
        IwAssert.Fails();
        return;
    }

    IwAssert.NotNull(mesh);
    
    IwMeshSolver     tInfo = new IwMeshSolver(eSolverOperation, eSolutionRequested, d3dTolerance, 
                                                     dBestAnswerSoFarSq, cpOptVectors, rSolutions);
    // A tree with a single zero-radius node holding the point lets the generic two-tree walk
    // handle the point-to-mesh case.
    IwTree<Object>    tPointTree  = new IwTree<Object>(crPoint, 0.0, null);
    IwMCLSPointFace  tLocalSolve = new IwMCLSPointFace(tInfo, false);

    tLocalSolve.SetPoint(crPoint);

    tInfo.SolveTrees(tPointTree, meshFaceTree, tLocalSolve);
}

/// Adds a solution to the list.  Automatically sorts the solutions \n
/// the array with the specified sort key.  Removes the solution if it is \n
/// identical to another solution in the list or if the lowest value solution \n
/// it is lowest in value than the current solution. \n
/// If RequestedSolutionType is Any, then list will only contain 1 answer. \n
/// For RayFire, the list will only contain solutions close to the best answer.
public void AddSortedSolution(IwSolution crSolution, 
                              IwSortKeyType eSortKey)
{
	Boolean bInsertSolution = false;
	// The default insert spot is the end of the array, used when no existing solution sorts after
	// the new one.
	Int32   lInsertSpot   = m_pSolutions.Size;

	if (m_eSolverOperation == IwSolverOperationType.RayFire)
	{
		// Values are compared squared against m_dBestAnswerSoFarSq, so m_dSolutionValue must be a
		// distance-like value that is compared by magnitude.
		Double dSolutionValueSq = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
		
		if (dSolutionValueSq < m_dBestAnswerSoFarSq) 
			m_dBestAnswerSoFarSq = dSolutionValueSq;
		else if (IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance < crSolution.m_vStart.m_dSolutionValue)
			return;
	}
    else if (m_eSolverOperation == IwSolverOperationType.Minimize)
    {
		//10* is a scaler to avoid creating new node to find exact answer
        Double dSolutionValueSq = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
        // A better value lowers the bound. A worse value is still kept when it lies within 10
        // tolerances of the best, for example best 2.0 with tolerance 0.01 keeps values up to 2.1.
        if (dSolutionValueSq < m_dBestAnswerSoFarSq)
            m_dBestAnswerSoFarSq = dSolutionValueSq;
		else if ( IwMath.Sqrt(m_dBestAnswerSoFarSq) + 10.0*m_d3dTolerance < 
                    crSolution.m_vStart.m_dSolutionValue )
            return;
    }
	else
	{
		// Any other operation adds nothing.
		return;
	}

	// Duplicates are checked only against the solutions before the insert point, because the loop
	// stops at the first insert spot.
	for (Int32 n = 0; n < m_pSolutions.Size; n++)
	{
		IwSolution tOldSolution = m_pSolutions[n];

		if (IdenticalSolutions (crSolution, tOldSolution))
		{
			return;
		}

		switch(eSortKey)
		{
		case IwSortKeyType.BySolutionValue:
			if (tOldSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
			{
				lInsertSpot = n;
				bInsertSolution = true;
			}
			break;
		
		case IwSortKeyType.ByFirstTwoParameters:
			// The new solution goes here only when it is lower in both parameters; any other case
			// keeps scanning.
			if (tOldSolution.m_vStart.GetDouble(0) > crSolution.m_vStart.GetDouble(0))
			{
				if (tOldSolution.m_vStart.GetDouble(1) > crSolution.m_vStart.GetDouble(1))
				{
					lInsertSpot = n;
					bInsertSolution = true;
				}
			}
			break;
		
		case IwSortKeyType.ByFirstParameter:
			if (tOldSolution.m_vStart.GetDouble(0) > crSolution.m_vStart.GetDouble(0))
			{
				lInsertSpot = n;
				bInsertSolution = true;
			}

			// This is a relative tolerance of 1e-12 scaled by (1 + parameter). An equal parameter
			// against an existing RangeOfValues solution inserts in front of it.
			Double d3dTol = (1.0 + tOldSolution.m_vStart.GetDouble(0)) * 1.0e-12;
			if (Math.Abs(tOldSolution.m_vStart.GetDouble(0) - crSolution.m_vStart.GetDouble(0)) < d3dTol &&
				tOldSolution.m_eSolutionType == IwSolutionType.RangeOfValues) 
			{
				lInsertSpot = n;
				bInsertSolution = true;
			}
			break;
		
		case IwSortKeyType.ByValueWithParameter:
		case IwSortKeyType.ByAllParameters:
			// Solutions whose values clearly differ are ordered by value. Equal values fall
			// through to the parameter comparison used by ByAllParameters.
			if (eSortKey == IwSortKeyType.ByValueWithParameter &&
				IwMath.IsZero (tOldSolution.m_vStart.m_dSolutionValue - 
							   crSolution.m_vStart.m_dSolutionValue) == false)
            {
                if (tOldSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                {
                    bInsertSolution = true;
                    lInsertSpot = n;
                }
				break;
            }

			Boolean b = false;
			// This is a lexicographic comparison. The first parameter that differs sets the order.
			// The scan stops once parameter i differs by more than a relative 1e-6, or parameter
			// i+1 does.
			for (Int32 i = 0; i < tOldSolution.m_lNumVariables; i++)
			{
				if (!b)
				{
					if (tOldSolution.m_vStart.GetDouble(i) > crSolution.m_vStart.GetDouble(i))
					{
						b = true;
						lInsertSpot = n;
						bInsertSolution = true;
					}
					else if (tOldSolution.m_vStart.GetDouble(i) < crSolution.m_vStart.GetDouble(i))
					{
						b = true;
						bInsertSolution = false;
					}
				}

				Double d3dParamTol = (1.0 + (tOldSolution.m_vStart.GetDouble(i))) * 1.0e-6;
				if (Math.Abs(tOldSolution.m_vStart.GetDouble(i) - crSolution.m_vStart.GetDouble(i)) > d3dParamTol)
					break;

				if (i+1 < tOldSolution.m_lNumVariables)
				{					
					Double d3dTol2 = (1.0 + (tOldSolution.m_vStart.GetDouble(i+1))) * 1.0e-6;				

					if (Math.Abs(tOldSolution.m_vStart.GetDouble(i+1) - crSolution.m_vStart.GetDouble(i+1)) > d3dTol2)
					{
						if (tOldSolution.m_vStart.GetDouble(i+1) > crSolution.m_vStart.GetDouble(i+1))
						{
							lInsertSpot = n;
							bInsertSolution = true;
							break;
						}
						else
						{
							bInsertSolution = false;
							break;
						}
					}
				}
			}
 
			break;
		
		default:
			IwAssert.Fails();
			break;
		}

		// Stopping at the first insert spot keeps the array ascending, provided it was sorted
		// before.
		if (bInsertSolution == true)
			break;
	}

	if (bInsertSolution)
	{
		m_pSolutions.InsertAt(lInsertSpot, crSolution, 1);
    }
	else
    {
		m_pSolutions.Add(crSolution);
	}

	if (m_eSolutionRequested == IwSolutionRequestedType.Any)
	{
		// With Any, only the first sorted entry is kept.
		m_pSolutions.SetSize(1);
	}
    
    if(m_eSolverOperation == IwSolverOperationType.RayFire)
    {
        IwSolution tSolMin = m_pSolutions.GetAt(0); 
        IwSolution[] pSols = m_pSolutions.DataArray;
        IwSolution tSolMax = pSols[m_pSolutions.Size - 1];
        
        // Entries are removed from the end until the last one is within 10 tolerances of the
        // first, so RayFire keeps only solutions clustered near the smallest one.
        while(m_pSolutions.Size > 1 && Math.Abs(tSolMin.m_vStart.m_dSolutionValue - tSolMax.m_vStart.m_dSolutionValue) > m_d3dTolerance*10)
        {
            m_pSolutions.SetSize(m_pSolutions.Size - 1);
            tSolMax = pSols[m_pSolutions.Size - 1];
        }
    }
}

public virtual Boolean BranchMayContainAnswers(IwTreeNode<Object>[] apBranch)
{
    // A single tree has no second box to compare against, so nothing can be pruned.
    if (m_lNumTrees == 1)
        return true;

	switch (m_eSolverOperation)
	{
		
	case IwSolverOperationType.Minimize:
    {          
	    Double  dDist;
        dDist = apBranch[0].m_sBBox.MinimumDistanceSquared(apBranch[1].m_sBBox);
        if (dDist > m_dBestAnswerSoFarSq)
        {
            // A pair of boxes is pruned only when even its nearest gap, less the tolerance, is
            // worse than the best answer so far.
            if ((IwMath.Sqrt(dDist) - m_d3dTolerance) > 
                IwMath.Sqrt(m_dBestAnswerSoFarSq))
                    return false;
        }
        return true;
    }

	case IwSolverOperationType.PlaneIntersect:
    {
        // This requires the local solver to be an IwMCLSPoint; the plane is given by that point
        // and the normal in m_cpOptVectors[0].
        IwVector3d tVec3d = (m_pLocalSolver as IwMCLSPoint).m_vPoint;

        IwVector3d tPlaneNormal =  m_cpOptVectors[0];

        IwVector3d C;
        Double R;

        apBranch[1].m_sBBox.ComputeSphereBound(out C, out R);

        Double dDistToPlane;

        IwGeometryUtilities.PlanePointDistance(tVec3d, tPlaneNormal, C, out dDistToPlane);

        // A face box is pruned when its bounding sphere lies wholly more than the tolerance away
        // from the plane.
        if (dDistToPlane > R + m_d3dTolerance)
            return false;

        return true;
     }

    case IwSolverOperationType.RayFire:
    {
            IwVector3d tVec3d = (m_pLocalSolver as IwMCLSPoint).m_vPoint;

            IwVector3d tRayNormal = m_cpOptVectors[0];

        
            IwVector3d C;
            Double R;

            apBranch[1].m_sBBox.ComputeSphereBound(out C, out R);

            Double dDistToRay;

            // dDistToRay is the parameter along the ray of the point closest to the sphere centre.
            // The next test checks how far off the ray the sphere lies.
            IwGeometryUtilities.LineClosestPoint(tVec3d, tRayNormal, C, out dDistToRay);

            if ( (tVec3d + dDistToRay*tRayNormal).DistanceBetween(C) > R + m_d3dTolerance )
                return false;
        
            // A sphere that lies entirely behind the origin is pruned unless both sides are
            // requested.
            if (dDistToRay + R < 0 && checkBothSides == false)
                return false;

            Double dDist = dDistToRay - R - m_d3dTolerance;
            // The nearest possible hit distance is compared against the squared best answer.
            if (dDist > 0 && dDist*dDist > m_dBestAnswerSoFarSq)
                return false;
            
            return true;
    }


	default:
		IwAssert.Fails();
		return false;
	}

}

public void FindBestSubdivisionNode(IwTreeNode<Object>[] apBranch, 
                                    out Int32 rlBestSubdivisionIndex,
									out Boolean rbSwapTraversalOrder)
{
    rbSwapTraversalOrder = false;
    // This picks the largest box that can still be split. The call asserts when neither node has
    // children.
    rlBestSubdivisionIndex = _GetBestBBoxNodeIndex(m_lNumTrees, apBranch);

    if (m_eSolverOperation == IwSolverOperationType.PlaneIntersect ||
        m_eSolverOperation == IwSolverOperationType.PlaneClassify)
    { 
        return;
    }


    if (m_eSolverOperation != IwSolverOperationType.RayFire &&
        m_eSolverOperation != IwSolverOperationType.Minimize)
        IwAssert.Fails();


    switch (m_eSolverOperation)
    { 
        case IwSolverOperationType.Minimize:
        {
            // The nearer child of the second tree is visited first, so a good answer is found
            // early and later branches can be pruned. The distance is measured from the minimum
            // corner of the first node's box.
            if (apBranch[1].m_pChild1 != null)
            {
                // record the ordering - helps ACIS speed
                IwVector3d tPoint = apBranch[0].m_sBBox.Min;

                double dLength1, dLength2;

                dLength1 = apBranch[1].m_pChild1.m_sBBox.Center().DistanceBetween(tPoint);
                dLength2 = apBranch[1].m_pChild2.m_sBBox.Center().DistanceBetween(tPoint);

                if ( dLength2 < dLength1 )
                    rbSwapTraversalOrder = true;
            }
            break;
        }
        case IwSolverOperationType.RayFire:
        {
            if (apBranch[1].m_pChild1 != null)
            {
                // record the ordering - helps speed
                IwVector3d tPoint = apBranch[0].m_sBBox.Min;

                double
                    dLength1 = apBranch[1].m_pChild1.m_sBBox.Center().DistanceBetween(tPoint),
                    dLength2 = apBranch[1].m_pChild2.m_sBBox.Center().DistanceBetween(tPoint);
                if (dLength2 < dLength1)
                    rbSwapTraversalOrder = true;
            }
            break;
        }

    }
}

static Int32 _GetBestBBoxNodeIndex(Int32 alNumCompriseTree, IwTreeNode<Object>[] apBranch)
{
	Int32 lBestNode = 99999;
	Double dMax = 0.0;
	// The comparison uses >=, so on a tie the later tree wins. A leaf node is never chosen.
	for(Int32 n = 0; n < alNumCompriseTree; n++)
	{
		if (apBranch[n].m_pChild1!= null)
		{
			IwVector3d tDist = apBranch[n].m_sBBox.Max - apBranch[n].m_sBBox.Min;
			Double dLengthSquared = tDist.LengthSquared();

			if (dLengthSquared >= dMax)
            {
				dMax = dLengthSquared;
				lBestNode = n;
			}
		}
	}
	IwAssert.IsTrue(!(lBestNode == 99999));
	return lBestNode;
}

public virtual Boolean IdenticalSolutions(IwSolution crSolution, IwSolution crOtherSolution)
{
	if (crSolution.m_lNumObjects != crOtherSolution.m_lNumObjects)
		return false;

	// The values must match within an absolute 1e-6, while the parameters must match within a
	// relative 1e-12.
	if (Math.Abs(crSolution.m_vStart.m_dSolutionValue - crOtherSolution.m_vStart.m_dSolutionValue) > 1.0e-06)
		return false;

	if (crSolution.m_lNumVariables != crOtherSolution.m_lNumVariables)
		return false;

	if (crSolution.m_eSolutionType != crOtherSolution.m_eSolutionType)
		return false;

	for (Int32 n = 0; n < crSolution.m_lNumVariables; n++)
	{
		Double d3d1 = Math.Abs(1.0 + Math.Abs(crSolution.m_vStart.GetDouble(n))) * 1.0e-12;
		if (Math.Abs(crSolution.m_vStart.GetDouble(n) - crOtherSolution.m_vStart.GetDouble(n)) > d3d1)
			return false;
		if (crSolution.m_eSolutionType == IwSolutionType.RangeOfValues)
		{
			if (Math.Abs(crSolution.m_vEnd.GetDouble(n) - crOtherSolution.m_vEnd.GetDouble(n)) > d3d1)
				return false;
		}
	}
			
	return true;
}

public virtual void LocalSolve(IwTreeNode<Object>[] apBranch, out Boolean rbNeedsMoreSubdivision)
{
    rbNeedsMoreSubdivision = false;

	IwTreeNode<Object> tNodeA = apBranch[0];
	IwTreeNode<Object> tNodeB = apBranch[1];


	// Fill the arrays to hold the objects
	IwTArray<IwBoxedNode<Object>> tObjectsInNodeA = new IwTArray<IwBoxedNode<Object>>(20);
	IwTArray<IwBoxedNode<Object>> tObjectsInNodeB = new IwTArray<IwBoxedNode<Object>>(20);

	// Solve
	tNodeA.GetObjectsInNode(tObjectsInNodeA);
	for (Int32 n1 = 0; n1 < tObjectsInNodeA.Size; n1++)
	{
		IwBoxedNode<Object> tBoxedNodeA = tObjectsInNodeA[n1];
		
		// Node B's object list is fetched again for each object of node A.
		tNodeB.GetObjectsInNode(tObjectsInNodeB);
        
        Int32 lNumInNodeB = tObjectsInNodeB.Size;
        IwBoxedNode<Object>[] apBoxedNodeESolveeB = tObjectsInNodeB.DataArray;
		
        for (Int32 n2 = 0, lMax = tObjectsInNodeB.Size; n2 < lMax; n2++)
		{
			IwBoxedNode<Object> tBoxedNodeB = apBoxedNodeESolveeB[n2];

			m_pLocalSolver.SolveObjects(tBoxedNodeA.m_pObject, tBoxedNodeB.m_pObject);
		}
	}

    // More subdivision is needed while either node still has children, even after its objects have
    // been solved here.
    if (tNodeA.m_pChild1 != null || tNodeB.m_pChild1 != null)
        rbNeedsMoreSubdivision = true;
}

public void SolveBranch(IwTreeNode<Object>[] apBranch)
{
	if (!BranchMayContainAnswers(apBranch))
        return;

	Boolean bNeedsMoreSubdivision;

	LocalSolve(apBranch, out bNeedsMoreSubdivision);

	if (!bNeedsMoreSubdivision) 
        return;

	// A size of 5 leaves room beyond the two trees in use. Only the first m_lNumTrees entries are
	// read.
	IwTreeNode<Object>[] apBranch1 = new IwTreeNode<Object>[5];
	IwTreeNode<Object>[] apBranch2 = new IwTreeNode<Object>[5];

	Subdivide(apBranch, apBranch1, apBranch2);

	// The first branch is solved before the second, so the ordering from FindBestSubdivisionNode
	// affects how soon the best answer tightens pruning.
	SolveBranch(apBranch1);
	SolveBranch(apBranch2);
}

public void SolveTrees(IwTree<Object> rTree1, IwTree<Object> rTree2, IwMeshLocalSolver rLocalSolve)
{
	m_pLocalSolver = rLocalSolve;
	m_lNumVariables = 0;

	m_apTrees[0] = rTree1;
	m_apTrees[1] = rTree2;
	m_lNumTrees = 2;

	IwTreeNode<Object>[]  apBranch = new IwTreeNode<Object>[5];

	for (Int32 n = 0; n < m_lNumTrees; n++)
	{
		apBranch[n] = m_apTrees[n].TopNode;
	}

	SolveBranch(apBranch);
}
    
public void SolveTwoTrees(IwTree<Object> rTree1, IwTree<Object> rTree2, IwMeshLocalSolver rLocalSolve)
{
    // Every object in tree 1 is gathered, then solved one at a time against tree 2.
    IwTArray<IwBoxedNode<Object>> aObjectsInTree1 = new IwTArray<IwBoxedNode<Object>>(2048);
	rTree1.GetObjectListInBox(rTree1.TopNode.m_sBBox, aObjectsInTree1);

	IwVector3d cVec3d = new IwVector3d(0, 0, 0);
	IwTree<Object>tNewTree1 = new IwTree<Object>(cVec3d, 0, null);

	m_pLocalSolver = rLocalSolve;
	m_lNumVariables = 0;

	m_apTrees[0] = tNewTree1;
	m_apTrees[1] = rTree2;
	m_lNumTrees = 2;

	IwTreeNode<Object> tNodeA = tNewTree1.TopNode;
	// The single node of tNewTree1 is reused, and its box and object are overwritten on each pass.
	IwBoxedNode<Object> tObjectA = (IwBoxedNode<Object>)(tNewTree1.GetObjectList()[0]);

    for (Int32 n1 = 0; n1 < aObjectsInTree1.Size; n1++)
    {
        IwBoxedNode<Object> tBoxed1 = aObjectsInTree1[n1];

		tNodeA.m_sBBox = tBoxed1.m_sBBox;
		tObjectA.m_sBBox = tBoxed1.m_sBBox;
		tObjectA.NextListNode = null;
		tObjectA.m_pObject = tBoxed1.m_pObject;

        SolveTrees(tNewTree1, rTree2, rLocalSolve);
    }
}

/// Use the available information to determine which node is the "best" in the sense of the \n
/// expected speed of the operation. Copy this node from the original and use it to create the \n
/// two child branches. 
public void Subdivide(IwTreeNode<Object>[] apOriginal, 
                      IwTreeNode<Object>[] apChildBranch1, 
                      IwTreeNode<Object>[] apChildBranch2)
{
	Int32 lBestSubdivisionIndex;
    Boolean bSwapTraversalOrder;

	FindBestSubdivisionNode(apOriginal, out lBestSubdivisionIndex, out bSwapTraversalOrder);

	for (Int16 n = 0; n < m_lNumTrees; n++)
    {
		apChildBranch1[n] = apOriginal[n];
		apChildBranch2[n] = apOriginal[n];
	}

	// Only the chosen tree descends. The other tree keeps its node in both child branches.
	apChildBranch1[lBestSubdivisionIndex] = apOriginal[lBestSubdivisionIndex].m_pChild1;
	apChildBranch2[lBestSubdivisionIndex] = apOriginal[lBestSubdivisionIndex].m_pChild2;

	if (bSwapTraversalOrder)
	{
		IwTreeNode<Object> tTmp = apChildBranch1[lBestSubdivisionIndex];
		apChildBranch1[lBestSubdivisionIndex] = apChildBranch2[lBestSubdivisionIndex];
		apChildBranch2[lBestSubdivisionIndex] = tTmp;
	}
}

}

}
