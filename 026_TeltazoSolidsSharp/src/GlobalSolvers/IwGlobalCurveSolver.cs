/*
 * Per-thread solver that searches one curve cache tree for curve parameters where a property is
 * smallest or largest, or where the curve meets a cylinder or a plane. SetUp loads this thread's
 * instance with the tree, a parameter search interval, the property type, its scalar value and the
 * option vectors, and the search methods read that state until the next SetUp on the thread.
 * BranchMayContainAnswers prunes a node by bounding its box or pseudo-box against the property,
 * and for the distance and angle cases also against m_dBestAnswerSoFarSq. LocalSolveTree clips a
 * surviving span to the search interval, checks its ends, runs LocalPropertyAnalysis from a set of
 * start parameters and files each hit through AddSortedSolution. The private helpers sample the
 * curve's signed distance to the plane to seed starts for plane intersections and to find further
 * ones.
 */
namespace GlobalSolvers
{
    /// <summary>
    /// Search branches of the tree in a global manner
    /// </summary>
    internal sealed class IwGlobalCurveSolver : Teltazo.SolidsSharp.Performance.IwGlobalSolverRef
    {
        /// <summary>
        /// Thread specific instance of the action we use in our visitation algorithm
        /// </summary>
        [System.ThreadStatic]
        private static IwGlobalCurveSolver s_instance = null;

        /// <summary>
        /// Range over which to analyze a curve
        /// </summary>
        private Teltazo.SolidsSharp.Core.IwExtent1d m_searchInterval;        

        /// <summary>
        /// Property type we are searching for (minimize, find intersections, etc.)
        /// </summary>
        private Teltazo.SolidsSharp.Core.IwCurvePropertyType m_propertyType;

        /// <summary>
        /// Value used for intersections (radius of cylinder, or vector for plane 
        /// intersection)
        /// </summary>
        private double m_intersectionValue;
        
        [System.ThreadStatic]
        private static Teltazo.SolidsSharp.Core.IwVector3d[] s_cornerPoints;

        [System.ThreadStatic]
        private static Teltazo.SolidsSharp.Core.IwVector3d[] s_pseudoBoxCorners;

        /// <summary>
        /// Private, so the only way to get a solver is through Instance, which keeps one object per
        /// thread.
        /// </summary>
        private IwGlobalCurveSolver()
        {
        }

        /// <summary>
        /// Get thread specific instance of this solver
        /// </summary>
        public static IwGlobalCurveSolver Instance
        {
            get
            {
                // ThreadStatic gives each thread its own s_instance, starting at null, so the
                // first call on a thread creates that thread's solver and later calls reuse it
                // along with whatever state the last SetUp left in it.
                if (IwGlobalCurveSolver.s_instance == null)
                    IwGlobalCurveSolver.s_instance = new IwGlobalCurveSolver();
                return IwGlobalCurveSolver.s_instance;
            }
        }

        /// <summary>
        /// Prepares this thread's solver to search one curve tree over crInterval for the
        /// property ePropertyType (with its value, such as a radius, and its vectors).
        /// </summary>
        public static void SetUp(Teltazo.SolidsSharp.Performance.IwTreeRef<int> pTree,
            Teltazo.SolidsSharp.Core.IwExtent1d crInterval,
            Teltazo.SolidsSharp.Core.IwCurvePropertyType ePropertyType,
            double dPropertyValue,
            Teltazo.SolidsSharp.Core.IwVector3d[] cpOptVectors)
        {
            // SetUp writes into the same per-thread object that the search later reads, so it must
            // run on the thread that does the search, and before it; calling it again on that
            // thread replaces the previous tree, interval, property and vectors.
            IwGlobalCurveSolver solver = IwGlobalCurveSolver.Instance;
            // One tree and one variable, the curve parameter; later code reads only m_apTrees[0]
            // and fills one slot of each solution.
            solver.m_apTrees[0] = pTree;
            solver.m_lNumTrees = 1;
            solver.m_lNumVariables = 1;
            solver.m_searchInterval = crInterval;
            solver.m_propertyType = ePropertyType;
            solver.m_intersectionValue = dPropertyValue;
            // The caller's array reference is stored, not a copy, so changing its elements before
            // the search changes what the search uses; the meaning of each element depends on
            // ePropertyType, as the branches below show.
            solver.m_cpOptVectors = cpOptVectors;
        }

        /// <summary>
        /// Determine whether a branch of a tree (for use in global searches) 
        /// can contain values matching the desired property
        /// </summary>
        public override bool BranchMayContainAnswers(int apBranch)
        {
            int branch = apBranch;
            Teltazo.SolidsSharp.Performance.IwTreeNodeRef<int> treeNode = this.m_apTrees[0].GetTreeNode(branch);
            // The node's tree is owned by a curve cache; the cache's span data (pseudo boxes,
            // Bezier structs, spans) is found later through the index stored as this node's data.
            Teltazo.SolidsSharp.Curve.IwCurveCacheRef cache = (Teltazo.SolidsSharp.Curve.IwCurveCacheRef)treeNode.m_pTree.OwningTree;

            // Distance case: a sphere around the node's box is projected with PointProjectToPlane
            // using option vectors 0 and 1, and its distance to vector 0 is bounded.
            if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ProjectedPointMinimize)
            {
                Teltazo.SolidsSharp.Core.IwExtent3d bbox = treeNode.m_sBBox;
                Teltazo.SolidsSharp.Core.IwVector3d center; double rad;
                center = new Teltazo.SolidsSharp.Core.IwVector3d();
                bbox.ComputeSphereBound(out center, out rad);
                Teltazo.SolidsSharp.Core.IwGeometryUtilities.PointProjectToPlane(center, this.m_cpOptVectors[0], this.m_cpOptVectors[1], out center);
                // Lower bound on the distance for any point in the sphere: centre distance minus
                // sphere radius minus m_d3dTolerance; for example a distance of 10 and a radius of
                // 3 give about 6.999.
                double minVal = this.m_cpOptVectors[0].DistanceBetween(center) - rad - this.m_d3dTolerance;
                if (minVal < 0)
                {
                    // Clamping matters because the bound is squared next; without it a bound of -6
                    // would square to 36 and could prune a branch whose sphere reaches vector 0.
                    minVal = 0;
                }
                // m_dBestAnswerSoFarSq holds a squared distance; with the bound 6.999 (about 48.99
                // squared) and a best of 25, the branch cannot beat the best and is dropped.
                if (minVal * minVal > this.m_dBestAnswerSoFarSq)
                {
                    return false;
                }
                return true;
                
            }
            else if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ProjectedPointMaximize)
            {
                Teltazo.SolidsSharp.Core.IwExtent3d bbox = treeNode.m_sBBox;
                Teltazo.SolidsSharp.Core.IwVector3d center; double rad;
                center = new Teltazo.SolidsSharp.Core.IwVector3d();
                bbox.ComputeSphereBound(out center, out rad);
                Teltazo.SolidsSharp.Core.IwGeometryUtilities.PointProjectToPlane(center, this.m_cpOptVectors[0], this.m_cpOptVectors[1], out center);
                // Upper bound for the maximize case: centre distance plus sphere radius plus
                // tolerance; the branch is dropped only when even this bound, squared, is below
                // the best so far.
                double maxVal = this.m_cpOptVectors[0].DistanceBetween(center) + rad + this.m_d3dTolerance;
                
                if (maxVal * maxVal < this.m_dBestAnswerSoFarSq)
                {
                    return false;
                }
                return true;
            }
            // Angle cases: each of the eight corners of the node's box is measured, and the branch
            // is kept as soon as one corner could beat the best answer.
            if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeDirectedAngle ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle)
            {
                Teltazo.SolidsSharp.Core.IwExtent3d bbox = treeNode.m_sBBox;
                // u, v and w each take 0 and 1, so bbox.Evaluate visits the eight corners of the
                // box.
                for (int i = 0; i < 2; ++i)
                {
                    double u = 1.0 * i;
                    for (int j = 0; j < 2; ++j)
                    {
                        double v = 1.0 * j;
                        for (int k = 0; k < 2; ++k)
                        {
                            double w = 1.0 * k;

                            Teltazo.SolidsSharp.Core.IwVector3d testPoint = bbox.Evaluate(u, v, w) - this.m_cpOptVectors[0];
                            // The offset from vector 0 is multiplied by vector 1 on both sides;
                            // the same product is used for the end points and pseudo-box corners
                            // in LocalSolveTree.
                            testPoint = this.m_cpOptVectors[1] * testPoint * this.m_cpOptVectors[1];
                            // A result with squared length under 1e-12 leaves no direction to
                            // measure, so the branch is kept rather than risk dropping a point on
                            // it.
                            if (testPoint.LengthSquared() < 1e-12)
                            {
                                // Intersection with points
                                return true;
                            }
                            testPoint.Unitize();
                            double rad;
                            if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane)
                            {
                                // ArcCosine of an absolute dot product of unit vectors lies in [0,
                                // HALF_PI], so rad also lies in [0, HALF_PI]: a dot of 0 gives 0
                                // and a dot of 1 gives HALF_PI.
                                rad = Teltazo.SolidsSharp.Core.IwMath.HALF_PI - Teltazo.SolidsSharp.Core.IwMath.ArcCosine(System.Math.Abs(testPoint.Dot(this.m_cpOptVectors[2])));
                            }
                            else
                            {
                                this.m_cpOptVectors[1].CCWAngleBetweenInRadians(this.m_cpOptVectors[2], testPoint, out rad);
                                // Angles above PI are folded back, so 3*PI/2 becomes PI/2.
                                if (rad > Teltazo.SolidsSharp.Core.IwMath.PI)
                                {
                                    rad = Teltazo.SolidsSharp.Core.IwMath.TWO_PI - rad;
                                }
                                if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle && rad < 0.0)
                                {
                                    rad = Teltazo.SolidsSharp.Core.IwMath.TWO_PI + rad;
                                }
                            }

                            // rad * |rad| is a signed square, matching the squared best; with a
                            // best of 0.04, a corner angle of 0.1 gives 0.01 + 1e-06 < 0.04 and
                            // the branch is kept at once.
                            if (rad * System.Math.Abs(rad) + 1e-06 < this.m_dBestAnswerSoFarSq)
                            {
                                return true;
                            }
                        }
                    }
                }
                // No corner came within 1e-06 of improving on the best, so the branch is dropped.
                return false;
            }
            else if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.CylinderIntersection)
            {
                Teltazo.SolidsSharp.Core.IwExtent3d bbox = treeNode.m_sBBox;
                // Cylinder case: m_intersectionValue is the radius, and the node is bounded by its
                // sphere.
                double rad = this.m_intersectionValue;
                double treeNodeRad; Teltazo.SolidsSharp.Core.IwVector3d loc;
                loc = new Teltazo.SolidsSharp.Core.IwVector3d();
                bbox.ComputeSphereBound(out loc, out treeNodeRad);
                // The branch is dropped when the sphere centre's distance, through the product
                // with vector 1, differs from the radius by more than the sphere radius plus
                // tolerance; for example radius 5, distance 12 and sphere radius 3 give 7 - tol >
                // 3, so it is dropped.
                if (System.Math.Abs((this.m_cpOptVectors[1] * (loc - this.m_cpOptVectors[0]) * this.m_cpOptVectors[1]).Length() - rad) - this.m_d3dTolerance > treeNodeRad)
                {
                    return false;
                }
                return true;
            }
            else if(this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.PlaneIntersection)
            {
                // Plane case: the plane is normal·P + m_intersectionValue = 0 with the normal in
                // option vector 0; fIntersectionMayExist is set by any sign change or near-zero
                // value found below.
                bool fIntersectionMayExist = false;
                
                Teltazo.SolidsSharp.Core.IwAssert.IsTrue(this.m_cpOptVectors != null);
                Teltazo.SolidsSharp.Core.IwVector3d normal = this.m_cpOptVectors[0];
                double planeOffset = this.m_intersectionValue;

                Teltazo.SolidsSharp.Core.IwExtent3d bbox = treeNode.m_sBBox;
                double treeNodeRad; Teltazo.SolidsSharp.Core.IwVector3d loc;
                loc = new Teltazo.SolidsSharp.Core.IwVector3d();
                bbox.ComputeSphereBound(out loc, out treeNodeRad);

                // Signed plane value at the sphere centre, used as the reference sign for the box
                // corners.
                double locationDotWithNormal = loc.Dot(normal) + planeOffset;
                // A centre farther from the plane than the sphere radius plus tolerance means no
                // part of the box can reach the plane.
                if (System.Math.Abs(locationDotWithNormal) > treeNodeRad + this.m_d3dTolerance)
                {
                    return false;
                }
                // A centre within tolerance of the plane counts as a possible intersection on its
                // own.
                if (System.Math.Abs(locationDotWithNormal) < this.m_d3dTolerance)
                {
                    fIntersectionMayExist = true;
                }

                // Each of the eight box corners (Max, Min and the six Evaluate calls) is compared
                // with the centre: an opposite sign, or a value within tolerance, marks a possible
                // crossing.
                double d = normal.Dot(bbox.Max) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                d = normal.Dot(bbox.Min) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                Teltazo.SolidsSharp.Core.IwVector3d testLocation = bbox.Evaluate(1.0,0.0,0.0);
                d = normal.Dot(testLocation) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                testLocation = bbox.Evaluate(1.0,1.0,0.0);
                d = normal.Dot(testLocation) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                testLocation = bbox.Evaluate(1.0,0.0,1.0);
                d = normal.Dot(testLocation) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                testLocation = bbox.Evaluate(0.0,1.0,0.0);
                d = normal.Dot(testLocation) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                testLocation = bbox.Evaluate(0.0,1.0,1.0);
                d = normal.Dot(testLocation) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;
                testLocation = bbox.Evaluate(0.0,0.0,1.0);
                d = normal.Dot(testLocation) + planeOffset;
                if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance) 
                    fIntersectionMayExist = true;

                // The sphere reached the plane but every box corner lay on the centre's side, so
                // the branch is dropped.
                if (!fIntersectionMayExist)
                {
                    return false;
                }
                // For Bezier and analytic spans the cache's pseudo box gives a second test; nodes
                // of any other aux type that passed the box test are kept.
                if (treeNode.m_eAuxDataType == Teltazo.SolidsSharp.Core.IwAuxDataType.BezierCurve ||
                    treeNode.m_eAuxDataType == Teltazo.SolidsSharp.Core.IwAuxDataType.AnalyticCurve)
                {
                    Teltazo.SolidsSharp.Core.IwVector3d[] corners = new Teltazo.SolidsSharp.Core.IwVector3d[8];
                    // Retrieve cache's data
                    int index = cache.Tree.GetNodeData(branch);
                    cache.GetSpanPseudoBox(index).CalcCorners(corners);
                    // Pseudo-box corner 0 is the reference sign; if it lies on the plane within
                    // tolerance the branch is kept at once.
                    locationDotWithNormal = normal.Dot(corners[0]) + planeOffset;
                    if (System.Math.Abs(locationDotWithNormal) < this.m_d3dTolerance)
                    {
                        return true;
                    }
                    else
                    {
                        // The branch is kept on the first remaining corner that is on the other
                        // side of the plane from corner 0 or within tolerance of it, and dropped
                        // when none is.
                        for (int r = 1; r < 8; ++r)
                        {
                            d = normal.Dot(corners[r]) + planeOffset;
                            if (locationDotWithNormal * d < 0.0 || System.Math.Abs(d) < this.m_d3dTolerance)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                }
                return true;
            }
            else if (treeNode.m_eAuxDataType == Teltazo.SolidsSharp.Core.IwAuxDataType.BezierCurve ||
                     treeNode.m_eAuxDataType == Teltazo.SolidsSharp.Core.IwAuxDataType.CurveData)
            {
                int index = cache.Tree.GetNodeData(branch);
                Teltazo.SolidsSharp.Curve.IwBezierSpanRef bsr = cache.GetBezierStruct(index);
                // The end-chord test runs only when m_dTurningAngleDeg is at most 90.0. Otherwise the branch is
                // always kept.
                if (bsr.m_dTurningAngleDeg <= 90.0)
                {
                    Teltazo.SolidsSharp.Core.IwVector3d startEndPt, endEndPt;
                    startEndPt = new Teltazo.SolidsSharp.Core.IwVector3d();
                    endEndPt = new Teltazo.SolidsSharp.Core.IwVector3d();
                    Teltazo.SolidsSharp.Core.IwExtent1d intervalExt = new Teltazo.SolidsSharp.Core.IwExtent1d();
                    bsr.GetEnds(cache, ref startEndPt, ref endEndPt, ref intervalExt);
                    // Chord from the span's start point to its end point, as returned by GetEnds.
                    Teltazo.SolidsSharp.Core.IwVector3d testVec = endEndPt - startEndPt;
                    if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ParallelToVector)
                    {
                        Teltazo.SolidsSharp.Core.IwAssert.IsTrue(this.m_cpOptVectors != null);
                        double rad;
                        // rad is the angle between the chord and option vector 0; with rad = 0.3
                        // and m_dTurningAngleDeg = 0.5, 0.3 + 0.5 = 0.8 < HALF_PI, so the branch
                        // is dropped.
                        testVec.AngleBetweenInRadians(this.m_cpOptVectors[0], out rad);
                        // The branch is kept only when the range [rad - m_dTurningAngleDeg, rad + m_dTurningAngleDeg] contains
                        // HALF_PI.
                        if (rad + bsr.m_dTurningAngleDeg < Teltazo.SolidsSharp.Core.IwMath.HALF_PI ||
                            rad - bsr.m_dTurningAngleDeg > Teltazo.SolidsSharp.Core.IwMath.HALF_PI)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Determine the local minimum to a subtree in the NURBS vertex cache tree.
        /// </summary>
        /// <param name="apBranch">Branch of tree to visit</param>
        /// <param name="rbNeedsMoreSubdivision">Is more subdivision needed?</param>
        public override void LocalSolveTree(int apBranch, out bool rbNeedsMoreSubdivision)
        {
            // Are we done examining this tree
            rbNeedsMoreSubdivision = false;

            int branch = apBranch;
            Teltazo.SolidsSharp.Performance.IwTreeNodeRef<int> treeNode = this.m_apTrees[0].GetTreeNode(branch);
            Teltazo.SolidsSharp.Curve.IwCurveCacheRef cache = (Teltazo.SolidsSharp.Curve.IwCurveCacheRef)treeNode.m_pTree.OwningTree;
            // Index into the cache's span data, used for both the span and its pseudo box.
            int index = cache.Tree.GetNodeData(branch);

            Teltazo.SolidsSharp.Curve.IwSpanRef span = cache.GetSpanRef(index);

            // Only Bezier or analytic spans are expected here, which matches the aux types that
            // LocalPropertyAnalysis is run on below.
            Teltazo.SolidsSharp.Core.IwAssert.IsTrue(this.m_apTrees[0].GetNodeAuxDataType(apBranch) == 
                Teltazo.SolidsSharp.Core.IwAuxDataType.BezierCurve || 
                this.m_apTrees[0].GetNodeAuxDataType(apBranch) == 
                Teltazo.SolidsSharp.Core.IwAuxDataType.AnalyticCurve);

            Teltazo.SolidsSharp.Curve.IwCurve curve = span.Curve;
            // knotExtent starts as the span's whole interval and is narrowed to the search
            // interval below.
            Teltazo.SolidsSharp.Core.IwExtent1d knotExtent = span.Interval;
            Teltazo.SolidsSharp.Core.IwContinuityType start0, start1;

            // Eliminate branch if angle component of branch is bounded in the xy plane
            if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeDirectedAngle ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle)
            {
                Teltazo.SolidsSharp.Core.IwVector3d[] cornerPts = new Teltazo.SolidsSharp.Core.IwVector3d[8];
                // Angle cases first rule out the whole span using the eight corners of its pseudo
                // box, a tighter shape than the node's box.
                cache.GetSpanPseudoBox(index).CalcCorners(cornerPts);

                // A very large starting value, so the first corner's angle, which is at most
                // TWO_PI, always replaces it.
                double minVal = 1.7976931348623158e+307;
                for (int i = 0; i < 8; ++i)
                {
                    Teltazo.SolidsSharp.Core.IwVector3d testPoint = cornerPts[i] - this.m_cpOptVectors[0];
                    testPoint = this.m_cpOptVectors[1] * testPoint * this.m_cpOptVectors[1];
                    if (testPoint.LengthSquared() < 1e-12)
                    {
                        // Intersection with points
                        return;
                    }
                    testPoint.Unitize();
                    double rad;
                    if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane)
                    {
                        rad = Teltazo.SolidsSharp.Core.IwMath.HALF_PI - Teltazo.SolidsSharp.Core.IwMath.ArcCosine(System.Math.Abs(testPoint.Dot(this.m_cpOptVectors[2])));
                    }
                    else
                    {
                        this.m_cpOptVectors[1].CCWAngleBetweenInRadians(this.m_cpOptVectors[2], testPoint, out rad);
                        if (rad > Teltazo.SolidsSharp.Core.IwMath.PI)
                        {
                            rad = Teltazo.SolidsSharp.Core.IwMath.TWO_PI - rad;
                        }
                        if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle && rad < 0.0)
                        {
                            rad = Teltazo.SolidsSharp.Core.IwMath.TWO_PI + rad;
                        }
                    }

                    // Unlike BranchMayContainAnswers, which keeps a branch on any better corner,
                    // this takes the smallest corner angle as the bound for the span.
                    if (rad < minVal)
                    {
                        minVal = rad;
                    }
                }

                // The same signed-square comparison as in BranchMayContainAnswers, but here the
                // span is skipped when even its smallest corner angle cannot beat the best.
                if (minVal * System.Math.Abs(minVal) + 1e-06 > this.m_dBestAnswerSoFarSq)
                {
                    // Don't examine this branch.  Angle is bounded away from xy plane
                    return;
                }
            }

            // Continuity at each end of the span decides below whether that end point is evaluated
            // on its own.
            start0 = span.m_eStartContinuity;
            start1 = span.m_eEndContinuity;

            // A span wholly outside the search interval gives no answers.
            if (knotExtent.AreDisjoint(this.m_searchInterval))
            {
                return;
            }

            // A span that reaches or passes an end of the search interval is cut there, so that
            // end is marked Discontinuous; for a span [0, 1] and a search [0.5, 2], only the start
            // end is marked.
            if (knotExtent.Min <= this.m_searchInterval.Min)
            {
                start0 = Teltazo.SolidsSharp.Core.IwContinuityType.Discontinuous;
            }
            if (knotExtent.Max >= this.m_searchInterval.Max)
            {
                start1 = Teltazo.SolidsSharp.Core.IwContinuityType.Discontinuous;
            }

            if (!knotExtent.IsContainedBy(this.m_searchInterval))
            {
                // Narrows knotExtent to the overlap, [0.5, 1] in the example above; an overlap
                // that collapses to a single value ends the solve.
                knotExtent.Intersect(this.m_searchInterval, ref knotExtent);
                if (Teltazo.SolidsSharp.Core.IwMath.AreSame(knotExtent.Max, knotExtent.Min))
                {
                    return;
                }
            }

            // Capacity for the start parameters: at most 8 come from PlaneCrossingStartParameters
            // and 5 from the fixed list, and each can add at most one more, so the count stays
            // well under 100.
            double[] parameters = new double[100];

            if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeDirectedAngle ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.PlaneIntersection)
            {
                // Examine endpoints as possible global minimums
                for (int i = 0; i < 2; ++i)
                {
                    Teltazo.SolidsSharp.Core.IwSolution solution;
                    solution = new Teltazo.SolidsSharp.Core.IwSolution();
                    // i = 0 tests the start of the clipped interval and i = 1 its end, each with
                    // the continuity chosen for that end above.
                    double testParam = knotExtent.Min;
                    if (i == 1)
                        testParam = knotExtent.Max;
                    Teltazo.SolidsSharp.Core.IwContinuityType type = start0;
                    if (i == 1)
                        type = start1;
                    // Only ends whose continuity compares below Continuous are evaluated here.
                    if (type < Teltazo.SolidsSharp.Core.IwContinuityType.Continuous)
                    {
                        Teltazo.SolidsSharp.Core.IwVector3d point;
                        point = new Teltazo.SolidsSharp.Core.IwVector3d();
                        curve.EvaluatePoint(testParam, out point);

                        if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane ||
                            this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeDirectedAngle ||
                            this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle)
                        {
                            Teltazo.SolidsSharp.Core.IwVector3d testVec = point - this.m_cpOptVectors[0];
                            testVec = this.m_cpOptVectors[1] * testVec * this.m_cpOptVectors[1];
                            // Ends with no measurable direction (squared length up to 1e-24) add
                            // no solution.
                            if (testVec.LengthSquared() > 1e-24)
                            {
                                testVec.Unitize();
                                double rad;
                                if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane)
                                {
                                    rad = Teltazo.SolidsSharp.Core.IwMath.HALF_PI - Teltazo.SolidsSharp.Core.IwMath.ArcCosine(System.Math.Abs(testVec.Dot(this.m_cpOptVectors[2])));
                                }
                                else
                                {
                                    this.m_cpOptVectors[1].CCWAngleBetweenInRadians(this.m_cpOptVectors[2], testVec, out rad);
                                    if (rad > Teltazo.SolidsSharp.Core.IwMath.PI)
                                    {
                                        rad = Teltazo.SolidsSharp.Core.IwMath.TWO_PI - rad;
                                    }
                                    if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle && rad < 0.0)
                                    {
                                        rad = Teltazo.SolidsSharp.Core.IwMath.TWO_PI + rad;
                                    }
                                }
                                solution.m_eSolutionType = Teltazo.SolidsSharp.Core.IwSolutionType.SingleValue;
                                solution.m_apNodes[0] = apBranch;
                                solution.m_lNumVariables = 1;
                                solution.m_vStart[0] = testParam;
                                // Angle solutions store the plain angle as the value, not its
                                // square, and are sorted by value.
                                solution.m_vStart.m_dSolutionValue = rad;
                                this.AddSortedSolution(solution, Teltazo.SolidsSharp.Core.IwSortKeyType.ByValueWithParameter);
                            }
                        }
                        
                        if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.PlaneIntersection)
                        {
                            // An end point within tolerance of the plane is an intersection at
                            // that parameter.
                            double d = point.Dot(this.m_cpOptVectors[0]) + this.m_intersectionValue;
                            if (System.Math.Abs(d) < this.m_d3dTolerance)
                            {
                                solution.m_eSolutionType = Teltazo.SolidsSharp.Core.IwSolutionType.SingleValue;
                                solution.m_apNodes[0] = apBranch;
                                solution.m_lNumVariables = 1;
                                solution.m_vStart[0] = testParam;
                                solution.m_vStart.m_dSolutionValue = System.Math.Abs(d);
                                // When the start lies on the plane, the end and one interior
                                // sample are checked too; if all three are within tolerance the
                                // clipped interval is taken to lie in the plane.
                                if (i == 0)
                                {
                                    testParam = knotExtent.Max;
                                    curve.EvaluatePoint(testParam, out point);
                                    double d2 = point.Dot(this.m_cpOptVectors[0]) + this.m_intersectionValue;
                                    curve.EvaluatePoint(knotExtent.Evaluate(0.4567), out point);
                                    double d3 = point.Dot(this.m_cpOptVectors[0]) + this.m_intersectionValue;

                                    if ((System.Math.Abs(d2) < this.m_d3dTolerance) && (System.Math.Abs(d3) < this.m_d3dTolerance))
                                    {
                                        // Look for a set
                                        solution.m_eSolutionType = Teltazo.SolidsSharp.Core.IwSolutionType.RangeOfValues;
                                        // The range runs from the start parameter to
                                        // knotExtent.Max; returning here skips the single-point
                                        // solution and every other start for this span.
                                        solution.m_vEnd[0] = testParam;
                                        solution.m_vEnd.m_dSolutionValue = System.Math.Abs(d);
                                        this.AddSortedSolution(solution, Teltazo.SolidsSharp.Core.IwSortKeyType.ByFirstParameter);
                                        return;
                                    }
                                }
                                // A single crossing at an end, sorted by parameter like the other
                                // intersection answers.
                                this.AddSortedSolution(solution, Teltazo.SolidsSharp.Core.IwSortKeyType.ByFirstParameter);
                            }
                        }
                    
                    }
                }
            }

            int numParams;
            // Angle and parallel cases start from the midpoint only, plane intersections on Bezier
            // spans from sampled crossings, and every other case from five fixed fractions of the
            // interval.
            if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeDirectedAngle ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle ||
                this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ParallelToVector)
            {
                parameters[0] = knotExtent.Evaluate(0.5);
                numParams = 1;
            }
            else if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.PlaneIntersection &&
                    this.m_apTrees[0].GetNodeAuxDataType(apBranch) == Teltazo.SolidsSharp.Core.IwAuxDataType.BezierCurve)
            {
                // The crossings are sampled over the span's full interval, not the clipped
                // knotExtent; ClampValue below pulls each start back inside it.
                this.PlaneCrossingStartParameters(span as Teltazo.SolidsSharp.Curve.IwBezierSpanRef, this.m_intersectionValue, 
                     this.m_cpOptVectors[0], parameters, out numParams);
            }
            else
            {
                // Fractions 0.5, 0, 1, 0.25 and 0.75, so the midpoint is tried first; on an
                // interval [2, 4] the starts are 3, 2, 4, 2.5 and 3.5.
                parameters[0] = knotExtent.Evaluate(0.5);
                parameters[1] = knotExtent.Evaluate(0.0);
                parameters[2] = knotExtent.Evaluate(1.0);
                parameters[3] = knotExtent.Evaluate(0.25);
                parameters[4] = knotExtent.Evaluate(0.75);
                numParams = 5;
            }

            // numParams can grow inside the loop as plane crossings are appended; origNumParams
            // limits which starts may append, so appended starts add no more and the loop ends.
            int origNumParams = numParams;
            for (int i = 0; i < numParams; ++i)
            {
                bool solutionFound;
                Teltazo.SolidsSharp.Core.IwSolution solution;
                solution = new Teltazo.SolidsSharp.Core.IwSolution();
                try
                {
                    // Each start is kept inside knotExtent, so the local analysis never begins
                    // outside the clipped interval.
                    double startParam = knotExtent.ClampValue(parameters[i]);
                    curve.LocalPropertyAnalysis(knotExtent, this.m_propertyType, startParam, this.m_intersectionValue, this.m_cpOptVectors, 
                        out solutionFound, ref solution);
                }
                catch
                {
                    // A start whose analysis throws is skipped; this also bypasses the i == 0
                    // check below, so the remaining starts are still tried.
                    continue;
                }

                if (solutionFound == true && this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ParallelToVector)
                {
                    // A ParallelToVector hit is confirmed by the first derivative at the solution;
                    // the borrowed array is handed back in the finally block even if Evaluate
                    // throws.
                    Teltazo.SolidsSharp.Core.IwVector3d[] dir = Teltazo.SolidsSharp.Core.IwVector3d.GetLittleVector3dArray();
                    try
                    {
                        curve.Evaluate(solution.m_vStart[0], 1, true, dir);
                        double ang;
                        this.m_cpOptVectors[0].AngleBetweenInRadians(dir[1], out ang);
                        if (ang > Teltazo.SolidsSharp.Core.IwMath.HALF_PI)
                            ang = Teltazo.SolidsSharp.Core.IwMath.PI - ang;
                        if (ang > this.m_d3dTolerance)
                            solutionFound = false;
                    }
                    finally
                    {
                        Teltazo.SolidsSharp.Core.IwVector3d.RecycleLittleVector3dArray(dir);
                    }
                }                
                // If the first start finds nothing, the solve for this span ends and no later
                // start is tried.
                if (i == 0 && solutionFound == false)
                {
                    return;
                }
                if (solutionFound == true)
                {
                    // Each plane crossing found from an original start triggers a search for a
                    // second crossing, whose linear estimate is appended as a new start.
                    if (i < origNumParams && this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.PlaneIntersection)
                    {
                        bool found;
                        double tempParam;
                        FindOtherPlaneCrossing(curve, knotExtent, this.m_cpOptVectors[0], solution.m_vStart[0],
                            out found, out tempParam);
                        if (found)
                        {
                            parameters[numParams++] = tempParam;
                        }
                    }
                    
                    solution.m_apNodes[0] = apBranch;
                    solution.m_lNumVariables = 1;
                    // Minimize and maximize properties are sorted by value so the best comes
                    // first; all other properties, such as intersections and parallels, are sorted
                    // by parameter.
                    if (this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeFirstDerivative ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MaximizeFirstDerivative ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeRadiusOfCurvature ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MaximizeRadiusOfCurvature ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeCcwAngle ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeAngleToPlane ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.MinimizeDirectedAngle ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ProjectedPointMaximize ||
                        this.m_propertyType == Teltazo.SolidsSharp.Core.IwCurvePropertyType.ProjectedPointMinimize)
                    {
                        this.AddSortedSolution(solution, Teltazo.SolidsSharp.Core.IwSortKeyType.ByValueWithParameter);
                    }
                    else
                    {
                        this.AddSortedSolution(solution, Teltazo.SolidsSharp.Core.IwSortKeyType.ByFirstParameter);
                    }
                }
            }
        }

        /// <summary>
        /// Signed distance of the curve point at t from the plane n·P + d = 0.
        /// </summary>
        private static double PlaneValue(Teltazo.SolidsSharp.Curve.IwCurve curve, double t, Teltazo.SolidsSharp.Core.IwVector3d normal, double d)
        {
            Teltazo.SolidsSharp.Core.IwVector3d point;
            curve.EvaluatePoint(t, out point);
            // Plain dot product plus offset, so the value is a true distance only when the normal
            // has unit length; its sign tells the side of the plane.
            return point.Dot(normal) + d;
        }

        /// <summary>
        /// Start parameters for a plane intersection on a Bezier span: where samples of the span
        /// change side of the plane, interpolated linearly; the span midpoint when none do.
        /// At most half of rParameters is filled, leaving room for the starts the solve appends.
        /// </summary>
        private void PlaneCrossingStartParameters(Teltazo.SolidsSharp.Curve.IwBezierSpanRef span, double d,
            Teltazo.SolidsSharp.Core.IwVector3d normal, double[] rParameters, out int rNumParams)
        {
            // Nine values at fractions 0, 1/8, ..., 1 of the span interval are compared pairwise,
            // giving eight intervals to test for a crossing.
            const int samples = 8;
            Teltazo.SolidsSharp.Core.IwExtent1d interval = span.Interval;
            rNumParams = 0;
            double prevT = interval.Min, prevF = PlaneValue(span.Curve, prevT, normal, d);
            // The count is also capped at half the array; with eight intervals at most eight
            // starts are added, leaving room for the crossings appended in LocalSolveTree.
            for (int i = 1; i <= samples && rNumParams < rParameters.Length / 2; i++)
            {
                double t = interval.Evaluate(i / (double)samples), f = PlaneValue(span.Curve, t, normal, d);
                // A value of exactly zero counts with the negative side, so a sample on the plane
                // is treated as a change of side from a positive neighbour.
                if ((prevF <= 0.0) != (f <= 0.0))
                    rParameters[rNumParams++] = prevT + (t - prevT) * prevF / (prevF - f);
                prevT = t;
                prevF = f;
            }
            // No change of side was found, so the midpoint is the one start and the local analysis
            // has a single chance.
            if (rNumParams == 0)
                rParameters[rNumParams++] = interval.Evaluate(0.5);
        }

        /// <summary>
        /// Looks for another crossing of the plane within the interval, away from the one found
        /// at foundParam: first after it, then before it, in eight samples each.
        /// </summary>
        private void FindOtherPlaneCrossing(Teltazo.SolidsSharp.Curve.IwCurve curve, Teltazo.SolidsSharp.Core.IwExtent1d interval,
            Teltazo.SolidsSharp.Core.IwVector3d normal, double foundParam, out bool rFound, out double rParam)
        {
            const int samples = 8;
            // The gap keeps the search off the crossing already found; on an interval [0, 1] it is
            // 1/32 = 0.03125.
            double gap = (interval.Max - interval.Min) / (4.0 * samples);
            // With a crossing at 0.4 on [0, 1], [0.43125, 1] is searched first and [0, 0.36875]
            // second.
            double[,] ranges = { { foundParam + gap, interval.Max }, { interval.Min, foundParam - gap } };
            for (int r = 0; r < 2; r++)
            {
                double a = ranges[r, 0], b = ranges[r, 1];
                // A crossing within the gap of either end leaves that side empty, so it is
                // skipped.
                if (b <= a)
                    continue;
                double prevT = a, prevF = PlaneValue(curve, a, normal, this.m_intersectionValue);
                for (int i = 1; i <= samples; i++)
                {
                    // The same sign test and interpolation as PlaneCrossingStartParameters, over
                    // eight equal steps of the range; the first change of side found is returned.
                    double t = a + (b - a) * i / samples, f = PlaneValue(curve, t, normal, this.m_intersectionValue);
                    if ((prevF <= 0.0) != (f <= 0.0))
                    {
                        rFound = true;
                        rParam = prevT + (t - prevT) * prevF / (prevF - f);
                        return;
                    }
                    prevT = t;
                    prevF = f;
                }
            }
            // On no change of side, rParam is set to foundParam and rFound to false, so the caller
            // appends nothing.
            rFound = false;
            rParam = foundParam;
        }

    }
}
