/*
 * Finds intersections, nearest or farthest pairs, ray hits and signed directed distances between
 * polygonal boundary models by walking two bounding-box trees side by side. A solver instance
 * holds the operation, the tolerance, the optional direction vectors, the running best squared
 * answer and the output array. The static entry points build one instance, fetch each model's
 * vertex, edge and face trees from the cache manager, and run SolveTrees or SolveTwoTrees once for
 * each pairing, each time with a matching local solver. SolveBranch prunes a pair of nodes with
 * BranchMayContainAnswers, tests their stored objects pairwise in LocalSolve, and recurses into
 * the halves Subdivide produces. AddSortedSolution files each answer and tightens
 * m_dBestAnswerSoFarSq, which every pruning test reads, so the order in which pairings and
 * children are visited decides how much gets pruned.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// One instance serves a whole query. Its best-answer field carries over between successive
    /// SolveTrees calls, so answers found against the vertex tree already prune the later edge and
    /// face passes.
    /// </summary>
    public class IwPolySolver
    {
        /// <summary>
        /// Sentinel meaning no best answer yet. SolveTrees compares m_dBestAnswerSoFarSq against it
        /// exactly to give Maximize-category solves a zero start, and GetBestAnswerSoFar returns it
        /// when there is nothing to report.
        /// </summary>
        private const double IW_BIG_DOUBLE = 1.7976931348623158e+307;

        /// <summary>
        /// Pair solver for the current SolveTrees call. LocalSolve hands it every object pair whose
        /// boxes pass MayContainAnswer.
        /// </summary>
        public IwPolyLocalSolver m_pLocalSolver;
        public IwSolverOperationType m_eSolverOperation;
        /// <summary>
        /// Coarse family of the operation, fixed in the constructor. AddSortedSolution uses
        /// OperationSigned for its signed-square test, SolveTrees tests for OperationMaximize, and
        /// GetBestAnswerSoFar only reports for OperationMinimize.
        /// </summary>
        public IwOperationCategory m_eOperationCategory;
        /// <summary>
        /// True for the Directed, Projected and the two signed planar operations. Within this class
        /// it is read only by the constructor, to demand m_cpOptVectors.
        /// </summary>
        public bool m_bProjectedOperation;
        /// <summary>
        /// When Single, AddSortedSolution cuts the list down to its first entry after every
        /// insertion.
        /// </summary>
        public IwSolutionRequestedType m_eSolutionRequested;
        /// <summary>
        /// Count of leading branch-array entries in use. SolveTrees and SolveTwoTrees both set it
        /// to 2, and the branch helpers loop over or assert on it.
        /// </summary>
        public int m_lNumTrees;
        public int m_lNumVariables;
        /// <summary>
        /// Model-space tolerance. It widens every pruning test, and in AddSortedSolution it also
        /// sets the band of near-equal answers that are kept.
        /// </summary>
        public double m_d3dTolerance;
        /// <summary>
        /// Best answer so far, squared. For the signed category it holds the signed square |v|·v
        /// and can be negative. The pruning tests compare candidate bounds against it, and
        /// AddSortedSolution lowers it (or raises it for maximize operations).
        /// </summary>
        public double m_dBestAnswerSoFarSq;
        public double m_dAtDistance;
        /// <summary>
        /// Squared target read by the AtGivenDistance pruning in both culling methods.
        /// </summary>
        public double m_dAtDistanceSq;
        /// <summary>
        /// Operation-specific vectors. Index 0 is the projection normal or ray direction, and
        /// Directed operations also read index 1. Intersect's subdivision choice reads [0] as a
        /// plane point and [1] as its normal, and SignedPivotMinimize reads both.
        /// </summary>
        public IwVector3d[] m_cpOptVectors;
        /// <summary>
        /// Output list shared with the caller. The static entry points reset it before building the
        /// solver.
        /// </summary>
        public IwSolutionArray m_pSolutions;
        /// <summary>
        /// Trees of the current solve. Slot 0 is the query side (a point tree or a one-object tree)
        /// and slot 1 is the model side.
        /// </summary>
        public IwTree<IwAObject>[] m_apTrees = new IwTree<IwAObject>[2];

        /// <summary>
        /// Stores the settings and derives m_eOperationCategory and m_bProjectedOperation from the
        /// operation. It does not clear the solution array, which is why the static entry points
        /// call ReSet first. m_lNumTrees and m_pLocalSolver stay unset until SolveTrees or
        /// SolveTwoTrees runs.
        /// </summary>
        public IwPolySolver(IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested, double d3dTolerance,
                            double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            // Thirteen operations are accepted. IntersectionTest, ProjectedIntersect,
            // SignedPivotMinimize, Normalize and FindSomething appear in the culling switches
            // below but are not in this list.
            IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Intersect ||
                            eSolverOperation == IwSolverOperationType.Minimize ||
                            eSolverOperation == IwSolverOperationType.Maximize ||
                            eSolverOperation == IwSolverOperationType.AtGivenDistance ||
                            eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                            eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
                            eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                            eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                            eSolverOperation == IwSolverOperationType.ProjectedMinimize ||
                            eSolverOperation == IwSolverOperationType.ProjectedMaximize ||
                            eSolverOperation == IwSolverOperationType.AngleMinimize ||
                            eSolverOperation == IwSolverOperationType.SignedAngleMinimize ||
                            eSolverOperation == IwSolverOperationType.RayFire);

            m_eSolverOperation = eSolverOperation;
            m_eSolutionRequested = eSolutionRequested;
            m_d3dTolerance = d3dTolerance;
            m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;
            m_pSolutions = rSolutions;
            m_cpOptVectors = cpOptVectors;
            m_bProjectedOperation = false;
            m_eOperationCategory = IwOperationCategory.OperationOther;

            // For example, DirectedMinimize gives OperationMinimize with projection on, plain
            // Minimize gives OperationMinimize with projection off, and SignedDirectedMinimize3D
            // is signed but not projected, because its pruning works along a line in direction
            // m_cpOptVectors[0] instead of a plane.
            switch (m_eSolverOperation)
            {
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.ProjectedMinimize:
                    m_bProjectedOperation = true;
                    m_eOperationCategory = IwOperationCategory.OperationMinimize;
                    break;
                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.AngleMinimize:
                    m_eOperationCategory = IwOperationCategory.OperationMinimize;
                    break;
                case IwSolverOperationType.DirectedMaximize:
                case IwSolverOperationType.ProjectedMaximize:
                    m_bProjectedOperation = true;
                    m_eOperationCategory = IwOperationCategory.OperationMaximize;
                    break;
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.SignedAngleMinimize:
                    m_bProjectedOperation = true;
                    m_eOperationCategory = IwOperationCategory.OperationSigned;
                    break;
                case IwSolverOperationType.Maximize:
                    m_eOperationCategory = IwOperationCategory.OperationMaximize;
                    break;
                case IwSolverOperationType.SignedDirectedMinimize3D:
                    m_eOperationCategory = IwOperationCategory.OperationSigned;
                    break;
                // Intersect, AtGivenDistance and RayFire end up here: no category and no
                // projection flag.
                default:
                    m_eOperationCategory = IwOperationCategory.OperationOther;
                    m_bProjectedOperation = false;
                    break;
            }

            // Only reports the missing vectors. Construction still completes, and the culling code
            // indexes m_cpOptVectors later.
            if (m_bProjectedOperation && m_cpOptVectors == null)
                IwAssert.Message("Projected operations need the optional vectors.");
        }

        //============================================================================
        // Methods
        #region METHODS

        private static int since_proc__first_with_sub(int alNumTrees, IwTreeNode<IwAObject>[] apBranch)
        {
            // The value 99999 marks that no subdividable node was found, and the assert below
            // fires if every node is a leaf. SolveBranch only subdivides after LocalSolve has seen
            // a child on one side, so with two trees there is always a candidate.
            int llBestSubdivisionIndex = 99999;
            double ldBiggestSize = 0.0;
            int llLoop;

            // Picks, among nodes that have children, the one with the largest squared box
            // diagonal. Because the test is >=, a tie goes to the later tree. Example: squared
            // diagonals 4 and 4 return index 1, while 9 and 4 return index 0.
            for (llLoop = 0; llLoop < alNumTrees; llLoop++)
            {
                // Only m_pChild1 is checked; a node with a first child is then treated as having
                // both, since Subdivide and FindBestSubdivisionNode read m_pChild2 too.
                if (apBranch[llLoop].m_pChild1 != null)
                {
                    IwVector3d lBBSize;

                    lBBSize = apBranch[llLoop].m_sBBox.Max - apBranch[llLoop].m_sBBox.Min;

                    double ldLenSq = lBBSize.LengthSquared();

                    if (ldLenSq >= ldBiggestSize)
                    {
                        ldBiggestSize = ldLenSq;
                        llBestSubdivisionIndex = llLoop;
                    }
                }
            }

            IwAssert.IsTrue(llBestSubdivisionIndex != 99999);

            return llBestSubdivisionIndex;
        }

        /// <summary>
        /// Returns which tree's node to split and whether its second child should be searched
        /// first. Searching the more promising child first lets AddSortedSolution tighten the best
        /// answer sooner, so the sibling is more likely to be culled.
        /// </summary>
        public void FindBestSubdivisionNode(IwTreeNode<IwAObject>[] apBranch, out int rlBestSubdivisionIndex, out bool rbSwapTraversalOrder)
        {
            // Typically, you just want to use the "biggest box" approach.  There are, however,
            // some exceptions and that's what we do now:

            rbSwapTraversalOrder = false;
            // The biggest-box rule is the default. With a single tree there is nothing to weigh it
            // against, so the method returns right away.
            rlBestSubdivisionIndex = since_proc__first_with_sub(m_lNumTrees, apBranch);
            if (m_lNumTrees == 1)
                return;

            switch (m_eSolverOperation)
            {
                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.ProjectedMinimize:
                    // If we're going to subdivide the first tree, let's get some indication as to whether
                    // it would be better to subdivide the second tree.  This may result in finding the
                    // big parent faster, which will speed up the rest of the process.
                    IwAssert.IsTrue(m_lNumTrees == 2);

                    // With exactly two trees, 1 − index swaps 0 and 1, so this is the node that
                    // stays whole.
                    int llOtherIndex = 1 - rlBestSubdivisionIndex;
                    IwExtent3d lOtherBox = apBranch[llOtherIndex].m_sBBox;

                    IwExtent3d lChild1 = apBranch[rlBestSubdivisionIndex].m_pChild1.m_sBBox;
                    IwExtent3d lChild2 = apBranch[rlBestSubdivisionIndex].m_pChild2.m_sBBox;
                    IwVector3d lChild1Center = lChild1.Evaluate(0.5, 0.5, 0.5);
                    IwVector3d lChild2Center = lChild2.Evaluate(0.5, 0.5, 0.5);

                    IwVector3d lOtherCenter = lOtherBox.Evaluate(0.5, 0.5, 0.5);
                    IwVector3d lVector1 = lChild1Center - lOtherCenter;
                    IwVector3d lVector2 = lChild2Center - lOtherCenter;

                    // Whichever child's center lies nearer the other box's center goes first.
                    // Example: other center at the origin, child1 center (3,0,0), child2 center
                    // (1,0,0); 1 < 9, so the order is swapped and child2 is searched first.
                    if (lVector2.LengthSquared() < lVector1.LengthSquared())
                    {
                        rbSwapTraversalOrder = true;
                    }
                    break;
                // Only a split of tree 0 is reordered. When tree 1 is the one being split, the
                // default order stands.
                case IwSolverOperationType.Intersect:
                    IwAssert.IsTrue(m_lNumTrees == 2);
                    // If we're going to subdivide the second tree, let's get some indication as to whether
                    // it would be better to subdivide the first tree.  This may result in finding the
                    // big parent faster, which will speed up the rest of the process.
                    if (rlBestSubdivisionIndex == 1)
                        break;

                    IwExtent3d lTree1Child1 = apBranch[0].m_pChild1.m_sBBox;
                    IwExtent3d lTree1Child2 = apBranch[0].m_pChild2.m_sBBox;
                    IwVector3d lTree1c1Center = lTree1Child1.Evaluate(0.5, 0.5, 0.5);
                    IwVector3d lTree1c2Center = lTree1Child2.Evaluate(0.5, 0.5, 0.5);

                    double ldDistC1, ldDistC2;

                    // Measures both child centers against the plane through m_cpOptVectors[0] with
                    // normal m_cpOptVectors[1], which is how PolyBrepRectangleIntersect fills
                    // them. The child lying nearer that plane is searched first.
                    IwGeometryUtilities.PlanePointDistance(m_cpOptVectors[0], m_cpOptVectors[1], lTree1c1Center, out ldDistC1);
                    IwGeometryUtilities.PlanePointDistance(m_cpOptVectors[0], m_cpOptVectors[1], lTree1c2Center, out ldDistC2);

                    if (ldDistC2 < ldDistC1)
                        rbSwapTraversalOrder = true;
                    break;
            }
        }

        /// <summary>
        /// Culls a whole branch, one node per tree. It returns false only when nothing under these
        /// nodes can meet the operation's test against the current best answer or target. A
        /// single-tree branch always passes. Normalize and FindSomething leave the switch and
        /// return false, and any other unlisted operation hits the assert.
        /// </summary>
        public virtual bool BranchMayContainAnswers(IwTreeNode<IwAObject>[] apBranch)
        {
            if (m_lNumTrees == 1)
                return true;

            switch (m_eSolverOperation)
            {
                case IwSolverOperationType.Intersect:
                case IwSolverOperationType.IntersectionTest:
                    // Checks every pair of trees. Any disjoint pair, after tolerance widening,
                    // rules out an intersection anywhere under this branch.
                    for (int llTreeLoop = 0; llTreeLoop < m_lNumTrees - 1; llTreeLoop++)
                    {
                        IwExtent3d lBBoxA = apBranch[llTreeLoop].m_sBBox;

                        // The first box is widened by the tolerance, so boxes separated by less
                        // than the tolerance still count as overlapping.
                        lBBoxA.ExpandAbsolute(m_d3dTolerance);

                        for (int llCompareLoop = llTreeLoop + 1; llCompareLoop < m_lNumTrees; llCompareLoop++)
                        {
                            IwExtent3d lBBoxB = apBranch[llCompareLoop].m_sBBox;

                            if (lBBoxA.AreDisjoint(lBBoxB))
                                return false;
                        }
                    }

                    return true;

                case IwSolverOperationType.Minimize:
                    {
                        IwAssert.IsTrue(m_lNumTrees == 2);

                        // Smallest possible distance, squared, between anything in the two boxes.
                        // A branch is kept unless even this lower bound is worse than the best
                        // answer.
                        double dFartherBoxDistanceSq = apBranch[0].m_sBBox.MinimumDistanceSquared(apBranch[1].m_sBBox);



                        if (dFartherBoxDistanceSq > m_dBestAnswerSoFarSq)
                        {
                            // The square-root test keeps branches worse than the best by no more
                            // than the tolerance, so near-ties still reach AddSortedSolution.
                            // Example: best 4 (distance 2), tolerance 0.1. A box distance squared
                            // of 4.41 (2.1) gives 2.1 − 0.1 = 2.0, which is not above 2, so the
                            // branch is kept. A value of 4.84 (2.2) gives 2.1 > 2, so it is
                            // pruned.
                            if (IwMath.Sqrt(dFartherBoxDistanceSq) - m_d3dTolerance > IwMath.Sqrt(m_dBestAnswerSoFarSq))
                                return false;
                        }
                        return true;
                    }

                case IwSolverOperationType.Maximize:
                    {
                        IwAssert.IsTrue(m_lNumTrees == 2);
                        // Largest possible distance between the boxes. The branch is dropped when
                        // even this is more than the tolerance below the best. Example: best 25
                        // (5), tolerance 0.1, maximum 23.04 (4.8): 4.9 < 5, so pruned.
                        double dNearBoxDistanceSq = apBranch[0].m_sBBox.MaximumDistanceSquared(apBranch[1].m_sBBox);
                        if (dNearBoxDistanceSq < m_dBestAnswerSoFarSq)
                        {
                            if (IwMath.Sqrt(dNearBoxDistanceSq) + m_d3dTolerance < IwMath.Sqrt(m_dBestAnswerSoFarSq))
                                return false;
                        }
                        return true;
                    }
                case IwSolverOperationType.AtGivenDistance:
                    {
                        // We want to cull away any cases where min/max distance is more away from given distance
                        IwAssert.IsTrue(m_lNumTrees == 2);
                        // With a nonnegative tolerance each inner test holds whenever its outer
                        // test does. A branch therefore survives only when the target squared
                        // distance lies between the boxes' minimum and maximum squared distances.
                        double bboxDistanceSq = apBranch[0].m_sBBox.MaximumDistanceSquared(apBranch[1].m_sBBox);
                        if (bboxDistanceSq < m_dAtDistanceSq)
                        {
                            if (IwMath.Sqrt(bboxDistanceSq) - m_d3dTolerance < IwMath.Sqrt(m_dAtDistanceSq))
                                return false;
                        }
                        bboxDistanceSq = apBranch[0].m_sBBox.MinimumDistanceSquared(apBranch[1].m_sBBox);
                        if (bboxDistanceSq > m_dAtDistanceSq)
                        {
                            if (IwMath.Sqrt(bboxDistanceSq) + m_d3dTolerance > IwMath.Sqrt(m_dAtDistanceSq))
                                return false;
                        }
                        return true;
                    }

                case IwSolverOperationType.ProjectedMinimize:
                case IwSolverOperationType.ProjectedMaximize:
                case IwSolverOperationType.ProjectedIntersect:
                    {
                        IwVector3d lBox0Center = new IwVector3d();
                        IwVector3d lBox1Center = new IwVector3d();

                        double ldSphere0Radius, ldSphere1Radius;
                        IwVector3d center, projectedCenter;
                        double radius;

                        // Each box is replaced by a bounding sphere, so all following distances
                        // are sphere-center distances corrected by the radii.
                        apBranch[0].m_sBBox.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                        apBranch[1].m_sBBox.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        center = lBox0Center;
                        projectedCenter = lBox1Center;
                        // The tolerance is folded into the first sphere's radius only, which
                        // loosens every bound below by that amount.
                        radius = ldSphere0Radius + m_d3dTolerance;

                        // Moves box 1's center into the plane through box 0's center with normal
                        // m_cpOptVectors[0]. The center distance that remains is measured within
                        // that plane.
                        IwGeometryUtilities.PointProjectToPlane(projectedCenter, center, m_cpOptVectors[0], out projectedCenter);

                        if (m_eSolverOperation == IwSolverOperationType.ProjectedIntersect)
                        {
                            // Spheres whose in-plane gap is positive cannot overlap in projection.
                            if ((projectedCenter.DistanceBetween(center) - radius - ldSphere1Radius) > 0.0)
                                return false;
                        }

                        if (m_eSolverOperation == IwSolverOperationType.ProjectedMinimize)
                        {
                            // Lower bound on the in-plane gap. A negative value means the
                            // projected spheres overlap, and such a branch is never pruned here.
                            // Example: center gap 5, radius 1 plus tolerance 0.5, second radius
                            // 1.5: 5 − 1.5 − 1.5 = 2, and 4 > best 3, so pruned.
                            double ldDistance = projectedCenter.DistanceBetween(center) - radius - ldSphere1Radius;

                            if (ldDistance > 0.0 && ldDistance * ldDistance > m_dBestAnswerSoFarSq)
                                return false;
                        }

                        if (m_eSolverOperation == IwSolverOperationType.ProjectedMaximize)
                        {
                            // Upper bound on the in-plane distance. The branch goes when even this
                            // cannot reach the best found so far.
                            double ldDistance = projectedCenter.DistanceBetween(center) + radius + ldSphere1Radius;

                            if (ldDistance * ldDistance < m_dBestAnswerSoFarSq)
                                return false;
                        }

                        return true;
                    }
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.DirectedMaximize:
                    {
                        // Direction built from the two optional vectors with the vector type's *
                        // operator. It serves as the normal of the first filtering plane below.
                        IwVector3d lDirVec = m_cpOptVectors[1] * m_cpOptVectors[0];
                        IwVector3d lBox0Center = new IwVector3d();
                        IwVector3d lBox1Center = new IwVector3d();
                        double ldSphere0Radius, ldSphere1Radius;
                        IwVector3d projectedCenter;

                        apBranch[0].m_sBBox.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                        apBranch[1].m_sBBox.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        // The distance from box 1's center to its projection is its offset along
                        // lDirVec. If that offset exceeds the sum of the radii (squared, with 1e-6
                        // slack), the spheres cannot meet along that direction and the branch is
                        // dropped.
                        IwGeometryUtilities.PointProjectToPlane(lBox1Center, lBox0Center, lDirVec, out projectedCenter);

                        double ldRadiusSum = ldSphere0Radius + ldSphere1Radius;

                        if (projectedCenter.DistanceBetweenSquared(lBox1Center) > ldRadiusSum * ldRadiusSum + 0.000001)
                            return false;

                        // Projects again, this time along m_cpOptVectors[0]. The remaining offset
                        // from box 0's center is then split into signed or absolute distances
                        // below.
                        IwGeometryUtilities.PointProjectToPlane(projectedCenter, lBox0Center, m_cpOptVectors[0], out projectedCenter);

                        if (m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize)
                        {
                            // The length gets a sign from m_cpOptVectors[1], so a pair lying
                            // behind that direction gives a negative distance.
                            IwVector3d lVec = projectedCenter - lBox0Center;
                            double ldTemp2 = lVec.Length();
                            if (lVec.Dot(m_cpOptVectors[1]) < 0.0)
                                ldTemp2 = -ldTemp2;
                            double ldDist2 = ldTemp2 - ldSphere0Radius - ldSphere1Radius;
                            // Compares signed squares so negative answers order correctly.
                            // Example: best −3; a distance of −2 gives −4, which is not above −3,
                            // so the branch is kept; a distance of −1 gives −1 > −3, so it is
                            // pruned.
                            if (ldDist2 * Math.Abs(ldDist2) > m_dBestAnswerSoFarSq)
                                return false;
                        }

                        if (m_eSolverOperation == IwSolverOperationType.DirectedMinimize)
                        {
                            double ldDistance = projectedCenter.DistanceBetween(lBox0Center) - ldSphere0Radius - ldSphere1Radius;

                            if (ldDistance > 0.0 && ldDistance * ldDistance > m_dBestAnswerSoFarSq)
                                return false;
                        }

                        if (m_eSolverOperation == IwSolverOperationType.DirectedMaximize)
                        {
                            double ldDistance = projectedCenter.DistanceBetween(lBox0Center) + ldSphere0Radius + ldSphere1Radius;

                            if (ldDistance * ldDistance < m_dBestAnswerSoFarSq)
                                return false;
                        }
                        return true;
                    }
                case IwSolverOperationType.SignedPivotMinimize:
                    {
                        IwVector3d lBox0Center = new IwVector3d();
                        IwVector3d lBox1Center = new IwVector3d();
                        double ldSphere0Radius, ldSphere1Radius;

                        apBranch[0].m_sBBox.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                        apBranch[1].m_sBBox.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        // Maps each sphere center through the two pivot vectors. The branch is
                        // kept only if the lengths of the two results can differ by no more than
                        // the radius sum plus tolerance.
                        IwVector3d projectedCenter0 = m_cpOptVectors[0] * (lBox0Center - m_cpOptVectors[1]) * m_cpOptVectors[0];
                        IwVector3d projectedCenter1 = m_cpOptVectors[0] * (lBox1Center - m_cpOptVectors[1]) * m_cpOptVectors[0];
                        double radius = ldSphere0Radius + ldSphere1Radius;

                        if (Math.Abs(projectedCenter0.Length() - projectedCenter1.Length()) - m_d3dTolerance > radius)
                            return false;
                        return true;
                    }
                case IwSolverOperationType.RayFire:
                    {
                        // In the point solves, tree 0 is built around the query point with zero
                        // radius, so its box minimum is the ray origin.
                        IwVector3d lBox0Center = apBranch[0].m_sBBox.Min; // we're going to consider it a point
                        IwVector3d normVec = m_cpOptVectors[0];
                        IwVector3d lBox1Center = new IwVector3d();
                        double ldSphere1Radius;

                        apBranch[1].m_sBBox.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        double t;
                        // t is the parameter of the point on the ray line nearest box 1's sphere
                        // center.
                        IwGeometryUtilities.LineClosestPoint(lBox0Center, normVec, lBox1Center, out t);

                        IwVector3d closestPoint = lBox0Center + t * normVec;

                        // The ray line passes farther from the sphere than its radius plus
                        // tolerance, so no hit is possible.
                        if (closestPoint.DistanceBetween(lBox1Center) > ldSphere1Radius + m_d3dTolerance)
                            return false;

                        // The whole sphere lies behind the ray origin. Example: t = −3, radius 2
                        // gives −1 < 0, so pruned.
                        if (t + ldSphere1Radius < 0.0)
                            return false;

                        // Lower bound on the hit parameter. Beyond the best answer found so far it
                        // cannot improve the result.
                        double ldDistance = t - ldSphere1Radius - m_d3dTolerance;

                        if (ldDistance > 0.0 && ldDistance * ldDistance > m_dBestAnswerSoFarSq)
                            return false;

                        // A segment of half-length 2(|t| + r) around the origin surely spans the
                        // sphere along the ray. Example: t = 3, r = 1 gives a penalty of 8, so the
                        // segment runs from origin − 8·dir to origin + 8·dir. Testing its box
                        // against the real box is tighter than the sphere test alone.
                        double penalty = 2.0 * (Math.Abs(t) + ldSphere1Radius);

                        IwVector3d endVector = lBox0Center + penalty * normVec;
                        IwVector3d startVector = lBox0Center - penalty * normVec;
                        IwExtent3d extent = new IwExtent3d(startVector);
                        extent.AddPoint3d(endVector);
                        extent.ExpandAbsolute(m_d3dTolerance);

                        if (extent.AreDisjoint(apBranch[1].m_sBBox))
                            return false;

                        return true;
                    }
                case IwSolverOperationType.SignedDirectedMinimize3D:
                    {
                        IwVector3d lBox0Center = new IwVector3d();
                        IwVector3d lBox1Center = new IwVector3d();
                        double ldSphere0Radius, ldSphere1Radius;

                        apBranch[0].m_sBBox.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                        apBranch[1].m_sBBox.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        IwVector3d sphere0Center = lBox0Center;
                        IwVector3d normVec = m_cpOptVectors[0];
                        IwVector3d sphere1Center = lBox1Center;

                        double t;
                        // Same line test as RayFire, but from box 0's sphere center, with both
                        // radii counted.
                        IwGeometryUtilities.LineClosestPoint(sphere0Center, normVec, sphere1Center, out t);

                        IwVector3d closestPoint = sphere0Center + t * normVec;

                        double dist = closestPoint.DistanceBetween(sphere1Center);
                        double tSum = ldSphere0Radius + ldSphere1Radius;
                        if (dist > tSum + m_d3dTolerance)
                            return false;

                        // The offset along the line is signed by m_cpOptVectors[0], then reduced
                        // by both radii and the tolerance to give a lower bound on the signed
                        // distance.
                        IwVector3d tempVec = closestPoint - lBox0Center;
                        double temp = tempVec.Length();
                        if (tempVec.Dot(m_cpOptVectors[0]) < 0.0)
                            temp = -temp;
                        double ldDistance = temp - ldSphere0Radius - ldSphere1Radius - m_d3dTolerance;
                        // Signed-square comparison, as in AddSortedSolution for the signed
                        // category.
                        if (ldDistance * Math.Abs(ldDistance) > m_dBestAnswerSoFarSq)
                            return false;

                        return true;
                    }
                // These operations leave the switch and reach the false return at the end.
                case IwSolverOperationType.Normalize:
                case IwSolverOperationType.FindSomething:
                    break;
                default:
                    IwAssert.Fails();
                    break;
            }
            return false;
        }

        /// <summary>
        /// Runs the pair solver over the objects stored in the two branch nodes. Each object of
        /// node 0 is first checked against node 1's whole box, so node 1's objects are only
        /// gathered when that object can matter. Only slots 0 and 1 of the branch are read.
        /// </summary>
        public virtual void LocalSolve(IwTreeNode<IwAObject>[] apBranch, out bool rbNeedsMoreSubdivision)
        {
            rbNeedsMoreSubdivision = false;

            IwTreeNode<IwAObject> lTree0Node = apBranch[0];
            IwTreeNode<IwAObject> lTree1Node = apBranch[1];

            IwTArray<IwBoxedNode<IwAObject>> lObjectList0 = new IwTArray<IwBoxedNode<IwAObject>>(20);
            IwTArray<IwBoxedNode<IwAObject>> lObjectList1 = new IwTArray<IwBoxedNode<IwAObject>>(20);

            lTree0Node.GetObjectsInNode(lObjectList0);
            for (int llLoop = 0; llLoop < lObjectList0.Size; llLoop++)
            {
                IwBoxedNode<IwAObject> pBoxedObj0 = lObjectList0[llLoop];

                // A coarse object-versus-node test. When it fails, this object is paired with none
                // of node 1's objects.
                if (this.MayContainAnswer(pBoxedObj0.m_sBBox, lTree1Node.m_sBBox))
                {
                    lTree1Node.GetObjectsInNode(lObjectList1);

                    for (int llLoop2 = 0; llLoop2 < lObjectList1.Size; llLoop2++)
                    {
                        IwBoxedNode<IwAObject> pBoxedObj1 = lObjectList1[llLoop2];

                        // Fine per-pair test. Only pairs whose boxes can still hold an answer
                        // reach the pair solver, which may lower the best answer and thereby
                        // tighten later MayContainAnswer calls in this same loop.
                        if (this.MayContainAnswer(pBoxedObj0.m_sBBox, pBoxedObj1.m_sBBox))
                            m_pLocalSolver.Solve(pBoxedObj0.m_pObject, pBoxedObj1.m_pObject);
                    }
                }
            }

            // Further subdivision is requested while either side still has children. Once both
            // nodes are leaves, this branch is finished.
            if (lTree0Node.m_pChild1 != null || lTree1Node.m_pChild1 != null)
                rbNeedsMoreSubdivision = true;

        }

        /// <summary>
        /// Object-level version of BranchMayContainAnswers for two single boxes. Normalize and
        /// FindSomething fall through to a true result here, ProjectedIntersect is not handled, and
        /// each case compares its bound against the current best so the test grows stricter as
        /// answers arrive.
        /// </summary>
        public virtual bool MayContainAnswer(IwExtent3d crBox1, IwExtent3d crBox2)
        {
            switch (m_eSolverOperation)
            {
                case IwSolverOperationType.Intersect:
                    // The copy is widened, so a pair separated by less than the tolerance still
                    // goes to the pair solver.
                    IwExtent3d lExSubExtent = crBox1;

                    lExSubExtent.ExpandAbsolute(m_d3dTolerance);

                    if (lExSubExtent.AreDisjoint(crBox2))
                        return false;
                    else
                        return true;
                
                case IwSolverOperationType.Minimize:
                    double dFartherBoxDistanceSq = crBox1.MinimumDistanceSquared(crBox2);

                    // Same tolerance-banded minimum test as the branch version. See the worked
                    // example there.
                    if (dFartherBoxDistanceSq > m_dBestAnswerSoFarSq)
                    {
                        if (IwMath.Sqrt(dFartherBoxDistanceSq) - m_d3dTolerance > IwMath.Sqrt(m_dBestAnswerSoFarSq))
                            return false;
                    }
                    return true;
                
                case IwSolverOperationType.Maximize:
                    double dNearBoxDistanceSq = crBox1.MaximumDistanceSquared(crBox2);

                    if (dNearBoxDistanceSq < m_dBestAnswerSoFarSq)
                    {
                        if (IwMath.Sqrt(dNearBoxDistanceSq) + m_d3dTolerance < IwMath.Sqrt(m_dBestAnswerSoFarSq))
                            return false;
                    }

                    return true;
                
                case IwSolverOperationType.AtGivenDistance:
                    // We want to cull away any cases where min/max distance is more away from given distance
                    double bboxDistanceSq = crBox1.MaximumDistanceSquared(crBox2);
                    if (bboxDistanceSq < m_dAtDistanceSq)
                    {
                        if (IwMath.Sqrt(bboxDistanceSq) - m_d3dTolerance < IwMath.Sqrt(m_dAtDistanceSq))
                            return false;
                    }
                    bboxDistanceSq = crBox1.MinimumDistanceSquared(crBox2);
                    if (bboxDistanceSq > m_dAtDistanceSq)
                    {
                        if (IwMath.Sqrt(bboxDistanceSq) + m_d3dTolerance > IwMath.Sqrt(m_dAtDistanceSq))
                            return false;
                    }
                    return true;

                case IwSolverOperationType.ProjectedMinimize:
                case IwSolverOperationType.ProjectedMaximize:

                    IwVector3d lBox0Center = new IwVector3d();
                    IwVector3d lBox1Center = new IwVector3d();
                    double ldSphere0Radius, ldSphere1Radius;

                    crBox1.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                    crBox2.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                    IwVector3d projectedCenter;

                    // Unlike the branch version, no tolerance is added to either radius before the
                    // in-plane gap is measured.
                    IwGeometryUtilities.PointProjectToPlane(lBox1Center, lBox0Center, m_cpOptVectors[0], out projectedCenter);

                    if (m_eSolverOperation == IwSolverOperationType.ProjectedMinimize)
                    {
                        double ldDistance = projectedCenter.DistanceBetween(lBox0Center) - ldSphere0Radius - ldSphere1Radius;

                        if (ldDistance > 0.0 && ldDistance * ldDistance > m_dBestAnswerSoFarSq)
                            return false;
                    }

                    if (m_eSolverOperation == IwSolverOperationType.ProjectedMaximize)
                    {
                        double ldDistance = projectedCenter.DistanceBetween(lBox0Center) + ldSphere0Radius + ldSphere1Radius;

                        if (ldDistance * ldDistance < m_dBestAnswerSoFarSq)
                            return false;
                    }
                    return true;

                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.DirectedMaximize:
                    {
                        IwVector3d lDirVec = m_cpOptVectors[1] * m_cpOptVectors[0];

                        lBox0Center = new IwVector3d();
                        lBox1Center = new IwVector3d();

                        crBox1.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                        crBox2.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        IwVector3d lProjectedCenter;

                        // First filter: the offset of box 1's center along lDirVec must not exceed
                        // the radius sum (squared, with 1e-6 slack).
                        IwGeometryUtilities.PointProjectToPlane(lBox1Center, lBox0Center, lDirVec, out lProjectedCenter);

                        double ldRadiusSum = ldSphere0Radius + ldSphere1Radius;

                        if (lProjectedCenter.DistanceBetweenSquared(lBox1Center) > ldRadiusSum * ldRadiusSum + 0.000001)
                            return false;

                        // Here the distance is taken directly as the offset's component along
                        // m_cpOptVectors[1]: signed for SignedDirectedMinimize and absolute for
                        // the other two operations.
                        IwVector3d temp = lProjectedCenter - lBox0Center;

                        if (m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize)
                        {
                            double ldDist2 = temp.Dot(m_cpOptVectors[1]) - ldSphere0Radius - ldSphere1Radius;
                            // Signed-square comparison. Example: a dot product of 1 with radii 1
                            // and 1 gives −1, so −1 is compared with the best; if the best is −2,
                            // −1 > −2 and the pair is pruned.
                            if (ldDist2 * Math.Abs(ldDist2) > m_dBestAnswerSoFarSq)
                                return false;
                        }
                        if (m_eSolverOperation == IwSolverOperationType.DirectedMinimize)
                        {
                            double ldDistance = Math.Abs(temp.Dot(m_cpOptVectors[1])) - ldSphere0Radius - ldSphere1Radius;

                            if (ldDistance > 0.0 && ldDistance * ldDistance > m_dBestAnswerSoFarSq)
                                return false;
                        }

                        if (m_eSolverOperation == IwSolverOperationType.DirectedMaximize)
                        {
                            double ldDistance = Math.Abs(temp.Dot(m_cpOptVectors[1])) + ldSphere0Radius + ldSphere1Radius;

                            if (ldDistance * ldDistance < m_dBestAnswerSoFarSq)
                                return false;
                        }
                        return true;
                    }
                

                case IwSolverOperationType.RayFire:
                    {
                        // Box 1 of the pair is the query point's degenerate box, so its minimum is
                        // the ray origin. The steps follow the RayFire branch test.
                        lBox0Center = crBox1.Min; // we're going to consider it a point
                        IwVector3d lNormVec = m_cpOptVectors[0];
                        lBox1Center = new IwVector3d();

                        crBox2.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        double t;
                        IwGeometryUtilities.LineClosestPoint(lBox0Center, lNormVec, lBox1Center, out t);

                        IwVector3d lClosestPoint = lBox0Center + t * lNormVec;

                        if (lClosestPoint.DistanceBetween(lBox1Center) > ldSphere1Radius + m_d3dTolerance)
                            return false;

                        if (t + ldSphere1Radius < 0.0)
                            return false;

                        double ldDistance = t - ldSphere1Radius - m_d3dTolerance;

                        if (ldDistance > 0.0 && ldDistance * ldDistance > m_dBestAnswerSoFarSq)
                            return false;

                        // Example: t = 2, r = 0.5 gives a penalty of 5, so the test segment runs
                        // from origin − 5·dir to origin + 5·dir before tolerance widening.
                        double penalty = 2.0 * (Math.Abs(t) + ldSphere1Radius);

                        IwVector3d lEndVector = lBox0Center + penalty * lNormVec;
                        IwVector3d lStartVector = lBox0Center - penalty * lNormVec;

                        IwExtent3d lRayExtent = new IwExtent3d(lStartVector);

                        lRayExtent.AddPoint3d(lEndVector);
                        lRayExtent.ExpandAbsolute(m_d3dTolerance);

                        if (lRayExtent.AreDisjoint(crBox2))
                            return false;

                        return true;
                    }
                
                case IwSolverOperationType.SignedDirectedMinimize3D:
                    {
                        lBox0Center = new IwVector3d();
                        lBox1Center = new IwVector3d();

                        crBox1.ComputeSphereBound(out lBox0Center, out ldSphere0Radius);
                        crBox2.ComputeSphereBound(out lBox1Center, out ldSphere1Radius);

                        IwVector3d lSphere0Center = lBox0Center;
                        IwVector3d lNormVector = m_cpOptVectors[0];
                        IwVector3d lSphere1Center = lBox1Center;

                        double lt;
                        // Same signed line test as the SignedDirectedMinimize3D branch case,
                        // applied to the two object boxes.
                        IwGeometryUtilities.LineClosestPoint(lSphere0Center, lNormVector, lSphere1Center, out lt);

                        IwVector3d lClosestCenter = lSphere0Center + lt * lNormVector;

                        double ldDist = lClosestCenter.DistanceBetween(lSphere1Center);

                        double ldRadiusSum = ldSphere0Radius + ldSphere1Radius;

                        if (ldDist > ldRadiusSum + m_d3dTolerance)
                            return false;

                        IwVector3d lTempVec = lClosestCenter - lBox0Center;

                        double ldTemp = lTempVec.Length();
                        if (lTempVec.Dot(m_cpOptVectors[0]) < 0.0)
                            ldTemp = -ldTemp;
                        double ldDistance2 = ldTemp - ldSphere0Radius - ldSphere1Radius - m_d3dTolerance;
                        if (ldDistance2 * Math.Abs(ldDistance2) > m_dBestAnswerSoFarSq)
                            return false;

                        return true;
                    }
                case IwSolverOperationType.Normalize:
                case IwSolverOperationType.FindSomething:
                    break;
                default:
                    IwAssert.Fails();
                    break;
            }

            // Reached only by Normalize, FindSomething and, after the assert, unlisted operations.
            // Those pairs are passed on.
            return true;
        }

        /// <summary>
        /// Depth-first search over node pairs. Each level splits only one tree's node, so leaves at
        /// depths d0 and d1 are paired after d0 + d1 levels. A branch returns at once when culled
        /// or when both nodes are leaves.
        /// </summary>
        public void SolveBranch(IwTreeNode<IwAObject>[] apBranch)
        {
            if(!this.BranchMayContainAnswers(apBranch))
                return;

            bool lbNeedsMoreSubdivision;
            this.LocalSolve(apBranch, out lbNeedsMoreSubdivision);

            if (!lbNeedsMoreSubdivision)
                return;

            // Sized 5, but only the first m_lNumTrees entries are filled by Subdivide.
            IwTreeNode<IwAObject>[] lChildBranch1 = new IwTreeNode<IwAObject>[5];
            IwTreeNode<IwAObject>[] lChildBranch2 = new IwTreeNode<IwAObject>[5];
            
            this.Subdivide(apBranch, lChildBranch1, lChildBranch2);
            // The first child branch is searched to the bottom before the second. Subdivide places
            // the preferred child first, so the second one meets a tighter best answer.
            this.SolveBranch(lChildBranch1);
            this.SolveBranch(lChildBranch2);
        }

        /// <summary>
        /// Builds two child branches that copy every node of the original except the chosen one,
        /// which is replaced by its first and second child, in swapped order when
        /// FindBestSubdivisionNode asks for it. The chosen node must have both children.
        /// </summary>
        public void Subdivide(IwTreeNode<IwAObject>[] apOriginal, IwTreeNode<IwAObject>[] apChildBranch1, IwTreeNode<IwAObject>[] apChildBranch2)
        {
            int llBestSubdivisionIndex;
            bool lbSwapOrder;

            this.FindBestSubdivisionNode(apOriginal, out llBestSubdivisionIndex, out lbSwapOrder);
            for (int llLoop = 0; llLoop < m_lNumTrees; llLoop++)
            {
                apChildBranch1[llLoop] = apOriginal[llLoop];
                apChildBranch2[llLoop] = apOriginal[llLoop];
            }
            apChildBranch1[llBestSubdivisionIndex] = apOriginal[llBestSubdivisionIndex].m_pChild1;
            apChildBranch2[llBestSubdivisionIndex] = apOriginal[llBestSubdivisionIndex].m_pChild2;
            if (lbSwapOrder)
            {
                IwTreeNode<IwAObject> temp = apChildBranch1[llBestSubdivisionIndex];
                apChildBranch1[llBestSubdivisionIndex] = apChildBranch2[llBestSubdivisionIndex];
                apChildBranch2[llBestSubdivisionIndex] = temp;
            }
        }

        /// <summary>
        /// Solves one pairing: it installs the trees and pair solver, then searches from the two
        /// top nodes. The best answer is not reset, so successive calls on one instance share
        /// pruning.
        /// </summary>
        public void SolveTrees(IwTree<IwAObject> rTree1, IwTree<IwAObject> rTree2, IwPolyLocalSolver rLocalSolve)
        {
            m_pLocalSolver = rLocalSolve;
            m_lNumVariables = 0;
            m_apTrees[0] = rTree1;
            m_apTrees[1] = rTree2;
            m_lNumTrees = 2;

            // A Maximize-category solve given the sentinel as its start would otherwise prune
            // everything, since no distance beats it. Starting from 0 lets the first answer become
            // the best.
            if (m_dBestAnswerSoFarSq == IW_BIG_DOUBLE && m_eOperationCategory == IwOperationCategory.OperationMaximize)
                m_dBestAnswerSoFarSq = 0.0;

            IwTreeNode<IwAObject>[] lBranch = new IwTreeNode<IwAObject>[5];
            for (int llLoop = 0; llLoop < m_lNumTrees; llLoop++)
                lBranch[llLoop] = m_apTrees[llLoop].TopNode;

            this.SolveBranch(lBranch);
        }

        /// <summary>
        /// Solves each object of rTree1 separately against rTree2. Every object is placed alone
        /// into a one-node tree whose top box and single boxed node are overwritten in place for
        /// each object before SolveTrees runs.
        /// </summary>
        public void SolveTwoTrees(IwTree<IwAObject> rTree1, IwTree<IwAObject> rTree2, IwPolyLocalSolver rLocalSolve)
        {
            IwTArray<IwBoxedNode<IwAObject>> lObjectList = new IwTArray<IwBoxedNode<IwAObject>>(2048);
            rTree1.GetObjectListInBox(rTree1.TopNode.m_sBBox, lObjectList);

            // The tree is created around the origin with zero radius and only serves as a reusable
            // shell. Its object list must hold at least one boxed node, which is cast and reused
            // below.
            IwTree<IwAObject> lSingleTree = new IwTree<IwAObject>(new IwVector3d(0.0, 0.0, 0.0), 0.0, null);

            m_pLocalSolver = rLocalSolve;
            m_lNumVariables = 0;
            m_apTrees[0] = lSingleTree;
            m_apTrees[1] = rTree2;
            m_lNumTrees = 2;

            IwTreeNode<IwAObject> lTopNode = lSingleTree.TopNode;
            IwBoxedNode<IwAObject> lSingleBoxedNode = (IwBoxedNode<IwAObject>)lSingleTree.GetObjectList()[0];

            for (int llLoop = 0; llLoop < lObjectList.Size; llLoop++)
            {
                IwBoxedNode<IwAObject> lBoxedObj = lObjectList[llLoop];

                // The top node's box and the boxed node's box must both match the object, because
                // BranchMayContainAnswers reads the node box and LocalSolve reads the boxed node's
                // box.
                lTopNode.m_sBBox = lBoxedObj.m_sBBox;
                lSingleBoxedNode.m_sBBox = lBoxedObj.m_sBBox;
                // Clears the list link so that node lists only this object.
                lSingleBoxedNode.NextListNode = null;
                lSingleBoxedNode.m_pObject = lBoxedObj.m_pObject;

                this.SolveTrees(lSingleTree, rTree2, rLocalSolve);
            }
        }

        /// <summary>
        /// Two solutions count as identical when they reference the same objects in the same order
        /// (an edge may stand in for one of its radial edges), have solution values within 1e-6,
        /// and share variable count, type and start parameters within a relative 1e-12. For ranges,
        /// the end parameters are compared as well.
        /// </summary>
        public virtual bool IdenticalSolutions(IwSolution crSolution, IwSolution crOtherSolution)
        {
            if (crSolution.m_lNumObjects != crOtherSolution.m_lNumObjects)
                return false;

            for (int llLoop = 0; llLoop < crSolution.m_lNumObjects; llLoop++)
            {
                IwAObject crObj = (IwAObject)crSolution.m_apObjects[llLoop];
                IwAObject crObjOther = (IwAObject)crOtherSolution.m_apObjects[llLoop];

                if (crObj != crObjOther)
                {
                    // Different edge objects still match when the second is among the first's
                    // radial edges, which GetAllRadials collects.
                    if (crObj is IwPolyEdge && crObjOther is IwPolyEdge)
                    {
                        IwPolyEdge edge = (IwPolyEdge)crObj;
                        IwPolyEdge otherEdge = (IwPolyEdge)crObjOther;
                        IwTArray<IwPolyEdge> lFTObjectList = new IwTArray<IwPolyEdge>();

                        edge.GetAllRadials(lFTObjectList);

                        bool lbIncluded = false;
                        for (int i = 0; i < lFTObjectList.Size; i++)
                        {
                            if (lFTObjectList[i] == otherEdge)
                            {
                                lbIncluded = true;
                                break;
                            }
                        }

                        if (!lbIncluded)
                            return false;
                    }
                    else
                        return false;
                }
            }

            // Absolute tolerance on the solution value, independent of m_d3dTolerance.
            double ldSolDiff = Math.Abs(crSolution.m_vStart.m_dSolutionValue - crOtherSolution.m_vStart.m_dSolutionValue);
            if (ldSolDiff > 1e-06)
                return false;

            if (crSolution.m_lNumVariables != crOtherSolution.m_lNumVariables)
                return false;

            if (crSolution.m_eSolutionType != crOtherSolution.m_eSolutionType)
                return false;

            for (int i = 0; i < crSolution.m_lNumVariables; i++)
            {
                // Relative tolerance per parameter. Example: a parameter of 1000 allows a
                // difference of (1 + 1000)·1e-12 ≈ 1.0e-9; a parameter of 0 allows 1e-12.
                double ldCheck = Math.Abs(1.0 + Math.Abs(crSolution.m_vStart[i])) * 1e-12;
                if (Math.Abs(crSolution.m_vStart[i] - crOtherSolution.m_vStart[i]) > ldCheck)
                    return false;

                if (crSolution.m_eSolutionType == IwSolutionType.RangeOfValues)
                {
                    if (Math.Abs(crSolution.m_vEnd[i] - crOtherSolution.m_vEnd[i]) > ldCheck)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Files one answer. It first applies the operation's filter, which either tightens
        /// m_dBestAnswerSoFarSq or drops answers worse than the best by more than the tolerance. It
        /// then skips duplicates, inserts by the chosen sort key, applies the Single limit, and for
        /// min/max operations trims entries that drifted from the leading value.
        /// </summary>
        public void AddSortedSolution(IwSolution crSolution, IwSortKeyType eSortKey)
        {
            if (m_eOperationCategory == IwOperationCategory.OperationSigned)
            {
                double test = crSolution.m_vStart.m_dSolutionValue;
                // The signed square keeps the sign, so more negative means better. Example: a
                // value of −2 gives −4.
                test = Math.Abs(test) * test;

                if (test < m_dBestAnswerSoFarSq)
                {
                    m_dBestAnswerSoFarSq = test;
                }
                else
                {
                    double ldMult = 1.0;

                    // Recovers the signed best distance from the signed square. Example: best −4
                    // gives −2; with tolerance 0.1, a value of −1.5 is dropped because −1.9 <
                    // −1.5, while −1.95 is kept.
                    if (m_dBestAnswerSoFarSq < 0.0)
                        ldMult = -1.0;

                    if (IwMath.Sqrt(Math.Abs(m_dBestAnswerSoFarSq)) * ldMult + m_d3dTolerance < crSolution.m_vStart.m_dSolutionValue)
                        return;
                }
            }

            if (m_eSolverOperation == IwSolverOperationType.Minimize ||
                m_eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                m_eSolverOperation == IwSolverOperationType.ProjectedMinimize ||
                m_eSolverOperation == IwSolverOperationType.RayFire)
            {
                // For these operations the value is squared as given. Example: best 9 (distance 3)
                // and tolerance 0.1: a value of 2 sets the best to 4, a value of 3.05 is kept
                // without changing the best, and 3.2 is dropped.
                double test = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
                if (test < m_dBestAnswerSoFarSq)
                {
                    m_dBestAnswerSoFarSq = test;
                }
                else
                {
                    if (IwMath.Sqrt(m_dBestAnswerSoFarSq) + m_d3dTolerance  < crSolution.m_vStart.m_dSolutionValue)
                        return;
                }
            }

            if (m_eSolverOperation == IwSolverOperationType.Maximize ||
                m_eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                m_eSolverOperation == IwSolverOperationType.ProjectedMaximize)
            {
                // Mirror rule for maximize operations: larger squares replace the best, and values
                // more than the tolerance below the best distance are dropped.
                double test = crSolution.m_vStart.m_dSolutionValue * crSolution.m_vStart.m_dSolutionValue;
                if (test > m_dBestAnswerSoFarSq)
                {
                    m_dBestAnswerSoFarSq = test;
                }
                else
                {
                    if (IwMath.Sqrt(m_dBestAnswerSoFarSq) - m_d3dTolerance > crSolution.m_vStart.m_dSolutionValue)
                        return;
                }
            }

            //***** Sorting ******
            bool llAdd = false;
            // Without a better slot found, the answer is appended at the end.
            int insertAt = m_pSolutions.Size; // by default just place it at end of array

            for (int llLoop = 0; llLoop < m_pSolutions.Size; llLoop++)
            {
                IwSolution lpSolution = m_pSolutions[llLoop];

                // be sure we don't store duplicate solutions
                if (IdenticalSolutions(crSolution, lpSolution))
                    return;

                // Each key marks the first existing entry the new answer should precede. The scan
                // stops at that entry, so the list stays ordered only if every answer was filed
                // this way.
                switch (eSortKey)
                {
                    case IwSortKeyType.BySolutionValue:
                        // For maximize operations the list is kept in descending value and for all
                        // others in ascending value, so the best answer is always at index 0.
                        if (m_eSolverOperation == IwSolverOperationType.Maximize ||
                            m_eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                            m_eSolverOperation == IwSolverOperationType.ProjectedMaximize)
                        {
                            if (lpSolution.m_vStart.m_dSolutionValue < crSolution.m_vStart.m_dSolutionValue)
                            {
                                insertAt = llLoop;
                                llAdd = true;
                            }
                        }
                        else
                        {
                            if (lpSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                            {
                                insertAt = llLoop;
                                llAdd = true;
                            }
                        }
                        break;
                    case IwSortKeyType.ByFirstTwoParameters:
                        // Only an entry larger in both of the first two parameters sets the
                        // insertion point. Mixed orderings leave the scan going.
                        if (lpSolution.m_vStart[0] > crSolution.m_vStart[0])
                        {
                            if (lpSolution.m_vStart[1] > crSolution.m_vStart[1])
                            {
                                insertAt = llLoop;
                                llAdd = true;
                            }
                        }
                        break;
                    case IwSortKeyType.ByFirstParameter:
                        if (lpSolution.m_vStart[0] > crSolution.m_vStart[0])
                        {
                            insertAt = llLoop;
                            llAdd = true;
                        }
                        else
                        {
                            // An answer equal in the first parameter, within (1 + p)·1e-12, is
                            // placed before an existing range of values.
                            double ldEpsilon = (1.0 + lpSolution.m_vStart[0]) * 1e-12;
                            if (Math.Abs(lpSolution.m_vStart[0] - crSolution.m_vStart[0]) < ldEpsilon)
                            {
                                if (lpSolution.m_eSolutionType == IwSolutionType.RangeOfValues)
                                {
                                    insertAt = llLoop;
                                    llAdd = true;
                                }
                            }
                        }
                        break;
                    case IwSortKeyType.ByValueWithParameter:
                        // Equal values fall back to ordering by the parameters. Otherwise this
                        // behaves like BySolutionValue.
                        if (IwMath.IsZero(lpSolution.m_vStart.m_dSolutionValue - crSolution.m_vStart.m_dSolutionValue))
                            goto case IwSortKeyType.ByAllParameters;
                        else if (m_eSolverOperation == IwSolverOperationType.Maximize ||
                            m_eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                            m_eSolverOperation == IwSolverOperationType.ProjectedMaximize)
                        {
                            if (lpSolution.m_vStart.m_dSolutionValue < crSolution.m_vStart.m_dSolutionValue)
                            {
                                insertAt = llLoop;
                                llAdd = true;
                            }
                        }
                        else
                        {
                            if (lpSolution.m_vStart.m_dSolutionValue > crSolution.m_vStart.m_dSolutionValue)
                            {
                                insertAt = llLoop;
                                llAdd = true;
                            }
                        }
                        break;
                    case IwSortKeyType.ByAllParameters:
                        bool llFound = false;
                        // Parameter-wise ordering with a 1e-6 relative band. The first unequal
                        // parameter sets the tentative decision, and it stands if that difference
                        // exceeds the band. A near-equal parameter lets the next one decide
                        // instead. Example: existing (1.0, 5.0), new (1.0000001, 3.0): parameter 0
                        // is tentatively greater but within the band, and parameter 1 (5 > 3)
                        // makes the new answer go first.
                        for (int llLoop2 = 0; llLoop2 < lpSolution.m_lNumVariables; llLoop2++)
                        {
                            if (!llFound)
                            {
                                if (lpSolution.m_vStart[llLoop2] > crSolution.m_vStart[llLoop2])
                                {
                                    llFound = true;
                                    insertAt = llLoop;
                                    llAdd = true;
                                }
                                else if (lpSolution.m_vStart[llLoop2] < crSolution.m_vStart[llLoop2])
                                {
                                    llFound = true;
                                    llAdd = false;
                                }

                            }

                            double ldEpsilon = (1.0 + lpSolution.m_vStart[llLoop2]) * 1e-6;
                            if (Math.Abs(lpSolution.m_vStart[llLoop2] - crSolution.m_vStart[llLoop2]) > ldEpsilon)
                                break;

                            if (llLoop2 + 1 < lpSolution.m_lNumVariables)
                            {
                                double ldEpsilon2 = (1.0 + lpSolution.m_vStart[llLoop2 + 1]) * 1e-6;
                                if (Math.Abs(lpSolution.m_vStart[llLoop2 + 1] - crSolution.m_vStart[llLoop2 + 1]) > ldEpsilon2)
                                {
                                    if (lpSolution.m_vStart[llLoop2 + 1] > crSolution.m_vStart[llLoop2 + 1])
                                    {
                                        insertAt = llLoop;
                                        llAdd = true;
                                    }
                                    else
                                        llAdd = false;

                                    break;
                                }
                            }

                        }
                        break;
                    default:
                        IwAssert.Fails();
                        break;
                }

                if (llAdd)
                    break;
            }

            // InsertAt shifts later entries back by one. Add is used when no entry should follow
            // the new answer.
            if (llAdd)
                m_pSolutions.InsertAt(insertAt, crSolution, 1);
            else
                m_pSolutions.Add(crSolution);

            // A single-answer request keeps only the current front entry after every insertion.
            if (m_eSolutionRequested == IwSolutionRequestedType.Single)
                m_pSolutions.SetSize(1);

            if (m_eSolverOperation == IwSolverOperationType.Minimize ||
                m_eSolverOperation == IwSolverOperationType.Maximize ||
                m_eSolverOperation == IwSolverOperationType.RayFire ||
                m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D ||
                m_eSolverOperation == IwSolverOperationType.DirectedMinimize ||
                m_eSolverOperation == IwSolverOperationType.DirectedMaximize ||
                m_eSolverOperation == IwSolverOperationType.ProjectedMinimize ||
                m_eSolverOperation == IwSolverOperationType.ProjectedMaximize ||
                m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize ||
                m_eSolverOperation == IwSolverOperationType.SignedPivotMinimize)
            {
                // Ensure that we keep the closest answer found for min/max solves.  This is needed because
                // sometimes we may find a different point (on the same edge or face) that is even closer.
                // We keep the closest ones even tho we are just going to return the first one anyway, because
                // it might be useful to look at the other solutions if the first solution fails for some reason.
                IwSolution pFirstSolution = m_pSolutions.GetAt(0);
                // After the new answer is placed, entries are removed from the tail while their
                // value differs from the front entry's by more than the tolerance. Example: front
                // 2.0, tolerance 0.1, entries 2.0, 2.05, 2.3: the 2.3 entry is removed and the
                // 2.05 entry is kept.
                IwSolution[] pArray = m_pSolutions.DataArray;

                if (m_pSolutions.Size > 0)
                {
                    IwSolution lpSolution = pArray[m_pSolutions.Size - 1];
                    while (m_pSolutions.Size > 1 && Math.Abs(pFirstSolution.m_vStart.m_dSolutionValue - lpSolution.m_vStart.m_dSolutionValue) > m_d3dTolerance)
                    {
                        m_pSolutions.SetSize(m_pSolutions.Size - 1);
                        lpSolution = pArray[m_pSolutions.Size - 1];
                    }
                }
            }
            
            return;
        }

        /// <summary>
        /// Returns the best distance as a plain value in both outputs for minimize-category solves.
        /// It gives the square root of the stored square, or the sentinel if nothing has been
        /// found. Every other category returns the sentinel in both outputs.
        /// </summary>
        public void GetBestAnswerSoFar(out double rdBestAnwser, out double rpdBestAnswer)
        {
            rdBestAnwser = IW_BIG_DOUBLE;
            rpdBestAnswer = IW_BIG_DOUBLE;

            if (m_eOperationCategory == IwOperationCategory.OperationMinimize)
            {
                rdBestAnwser = IW_BIG_DOUBLE;
                if (m_dBestAnswerSoFarSq < IW_BIG_DOUBLE)
                {
                    rdBestAnwser = IwMath.Sqrt(m_dBestAnswerSoFarSq);
                }
                rpdBestAnswer = rdBestAnwser;
                return;
            }

            return;
        }
		#endregion

        /// <summary>
        /// Nearest-point or ray query from one point against a cache's vertex, edge and face trees,
        /// each gated by its flag. One solver instance runs all three passes in that order, so an
        /// answer found on a vertex already prunes the edge and face searches. Only Minimize,
        /// RayFire and ProjectedMinimize pass the assert.
        /// </summary>
        public static void CachePointSolve(IwBrepCache pBC, IwVector3d crPoint, IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                            double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d[] cpOptVectors,
                            bool useVertices, bool useEdges, bool useFaces,
                            IwSolutionArray rSolutions)
        {	
            IwPolySolver		lpBS;
		
            if(eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.RayFire && eSolverOperation!= IwSolverOperationType.ProjectedMinimize)
                IwAssert.Fails();

            IwAssert.NotNull(pBC);
            // The solver appends to rSolutions and never clears it, so earlier contents are
            // removed here.
            rSolutions.ReSet();

            lpBS = new IwPolySolver(eSolverOperation, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);
    

            //------------ Create Tree of Box 0 -------------
            IwTree<IwAObject> lTree0Root = new IwTree<IwAObject>(crPoint, 0.0, null);

            //------------ Solve for point ----------------
            if(eSolverOperation != IwSolverOperationType.Normalize)
            {
                // The query point becomes a zero-radius tree 0. The vertex and edge passes are
                // skipped for Normalize, while the face pass runs whenever its flag is set.
                if (useVertices)
                {
                    IwTree<IwAObject> lpVertTree = pBC.VertexTree;
                    IwPLSPointVertex lpLocalPointVertex = new IwPLSPointVertex(lpBS, false);

                    lpLocalPointVertex.SetPoint(crPoint);
                    lpBS.SolveTrees(lTree0Root, lpVertTree, lpLocalPointVertex);
                }
                if (useEdges)
                {
                    IwTree<IwAObject> lpEdgeTree = pBC.CurveTree;
                    IwPLSPointEdge lpLocalPointEdge = new IwPLSPointEdge(lpBS, false);

                    lpLocalPointEdge.SetPoint(crPoint);
                    lpBS.SolveTrees(lTree0Root, lpEdgeTree, lpLocalPointEdge);
                }
            }
            if (useFaces)
            {
                IwTree<IwAObject> lpFaceTree = pBC.SurfaceTree;
                IwPLSPointFace lpLocalPointFace = new IwPLSPointFace(lpBS, false);

                lpLocalPointFace.SetPoint(crPoint);
                lpBS.SolveTrees(lTree0Root, lpFaceTree, lpLocalPointFace);
            }
        }

        /// <summary>
        /// Minimum distance from a polygonal model to a plane, using a plane-specific solver over
        /// the vertex and edge trees; faces are not visited. Afterwards every answer away from the
        /// plane is given a sign by the side of the plane its point lies on.
        /// </summary>
        public static void PolyBrepPlaneSolve(IwPolyBrep cpPolyBrep, IwVector3d crPlanePoint, IwVector3d crPlaneNormal, IwSolverOperationType eSolverOperation, 
                                              IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, 
                                              IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {	
            IwPolyPlaneSolver	lpBS;
		
            if(eSolverOperation != IwSolverOperationType.Minimize)
                IwAssert.Fails();

            IwAssert.NotNull(cpPolyBrep);
            rSolutions.ReSet();

            lpBS = new IwPolyPlaneSolver(eSolverOperation, crPlanePoint, crPlaneNormal, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);
	
            IwBrepCache pBC = (IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpPolyBrep));
            IwAssert.NotNull(pBC);

            //------------ Solve for plane ----------------
            if(eSolverOperation != IwSolverOperationType.Normalize)
            {
                IwTree<IwAObject> lpVertTree = pBC.VertexTree;
                IwPLSPlaneVertex lpLocalPlaneVertex = new IwPLSPlaneVertex(lpBS);

                lpBS.SolveTree(lpVertTree, lpLocalPlaneVertex);

                IwTree<IwAObject> lpEdgeTree = pBC.CurveTree;
                IwPLSPlaneEdge lpLocalPlaneEdge = new IwPLSPlaneEdge(lpBS);

                lpBS.SolveTree(lpEdgeTree, lpLocalPlaneEdge);
            }

            // ***** assure all answers fit definition ****
            if(eSolverOperation == IwSolverOperationType.Minimize)
            {
                for(int loop=0;loop < rSolutions.Size;loop++)
                {
                    IwSolution pSolution = rSolutions[loop];
                    IwVector3d solVector = new IwVector3d();
				
                    // The first three start parameters hold the model-side point of the answer.
                    solVector.x = pSolution.m_vStart[0];
                    solVector.y = pSolution.m_vStart[1];
                    solVector.z = pSolution.m_vStart[2];
                    double ldDist = pSolution.m_vStart.m_dSolutionValue;

                    // Answers within 1e-12 of the plane stay unsigned. Example: plane point at the
                    // origin, normal +z, answer point (0,0,−3) with value 3 becomes −3, while
                    // (0,0,3) stays 3.
                    if(ldDist > 1e-12)
                    {
                        if((solVector - crPlanePoint).Dot(crPlaneNormal) < 0)
                            {
                                 pSolution.m_vStart.m_dSolutionValue = -ldDist;
                            }
                    }
				
                }
            }
        }

        /// <summary>
        /// Convenience overload that searches vertices, edges and faces.
        /// </summary>
        public static void PolyBrepPointSolve(IwPolyBrep cpPolyBrep, IwVector3d crPoint, IwSolverOperationType eSolverOperation, 
                                              IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, 
                                              IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            PolyBrepPointSolve(cpPolyBrep, crPoint, eSolverOperation, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, true, true, true, rSolutions);
        }

        /// <summary>
        /// Point query against a model's cached trees, with each tree kind gated by a flag. A point
        /// with any NaN coordinate fails the assert and returns with the solutions untouched.
        /// </summary>
        public static void PolyBrepPointSolve(IwPolyBrep cpPolyBrep, IwVector3d crPoint, IwSolverOperationType eSolverOperation, 
                                              IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, 
                                              IwVector3d[] cpOptVectors, bool useVertices, bool useEdges, bool useFaces, IwSolutionArray rSolutions)
        {	
            IwPolySolver		lpBS;
		
            if (double.IsNaN(crPoint.x) || double.IsNaN(crPoint.y) || double.IsNaN(crPoint.z))
            {
                IwAssert.Fails();
                return;
            }

            // Accepts the min, max, projected, directed, signed directed and ray operations;
            // anything else fails the assert.
            if (eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.Maximize && eSolverOperation != IwSolverOperationType.ProjectedMinimize && eSolverOperation != IwSolverOperationType.ProjectedMaximize && eSolverOperation != IwSolverOperationType.SignedDirectedMinimize && eSolverOperation != IwSolverOperationType.SignedDirectedMinimize3D && eSolverOperation != IwSolverOperationType.DirectedMinimize && eSolverOperation != IwSolverOperationType.DirectedMaximize && eSolverOperation != IwSolverOperationType.RayFire)
                IwAssert.Fails();

            IwAssert.NotNull(cpPolyBrep);
            rSolutions.ReSet();

            lpBS = new IwPolySolver(eSolverOperation, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);
    
            //------------ Use Brep Cache --------------
            IwBrepCache pBC = (IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpPolyBrep));
            IwAssert.NotNull(pBC);

            //------------ Create Tree of Box 0 -------------
            IwTree<IwAObject> lTree0Root = new IwTree<IwAObject>(crPoint, 0.0, null);

            //------------ Solve for point ----------------
            if(eSolverOperation != IwSolverOperationType.Normalize)
            {
                // The same vertex, edge, face order as CachePointSolve, sharing one best answer
                // across the three passes.
                if (useVertices)
                {
                    IwTree<IwAObject> lpVertTree = pBC.VertexTree;
                    IwPLSPointVertex lpLocalPointVertex = new IwPLSPointVertex(lpBS, false);

                    lpLocalPointVertex.SetPoint(crPoint);
                    lpBS.SolveTrees(lTree0Root, lpVertTree, lpLocalPointVertex);
                }
                if (useEdges)
                {
                    IwTree<IwAObject> lpEdgeTree = pBC.CurveTree;
                    IwPLSPointEdge lpLocalPointEdge = new IwPLSPointEdge(lpBS, false);

                    lpLocalPointEdge.SetPoint(crPoint);
                    lpBS.SolveTrees(lTree0Root, lpEdgeTree, lpLocalPointEdge);
                }
            }

            if (useFaces)
            {
                IwTree<IwAObject> lpFaceTree = pBC.SurfaceTree;
                IwPLSPointFace lpLocalPointFace = new IwPLSPointFace(lpBS, false);

                lpLocalPointFace.SetPoint(crPoint);
                lpBS.SolveTrees(lTree0Root, lpFaceTree, lpLocalPointFace);
            }

        
        }

        /// <summary>
        /// Same as the flagged PolyBrepPointSolve, but the three trees come from the caller and a
        /// null tree skips its pass. The model's cache is still fetched or created and checked,
        /// though no tree is read from it.
        /// </summary>
        public static void PointSolveWithTrees(IwPolyBrep cpPolyBrep, IwVector3d crPoint, IwSolverOperationType eSolverOperation, 
                                              IwSolutionRequestedType eSolutionRequested, double d3dTolerance, double dBestAnswerSoFarSq, 
                                              IwVector3d[] cpOptVectors,
                                              IwTree<IwAObject> pVertTree, IwTree<IwAObject> pEdgeTree, IwTree<IwAObject> pFaceTree,
                                              IwSolutionArray rSolutions)
        {	
            IwPolySolver		lpBS;
		
            if (double.IsNaN(crPoint.x) || double.IsNaN(crPoint.y) || double.IsNaN(crPoint.z))
            {
                IwAssert.Fails();
                return;
            }

            if(eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.Maximize && eSolverOperation != IwSolverOperationType.ProjectedMinimize && eSolverOperation != IwSolverOperationType.ProjectedMaximize && eSolverOperation != IwSolverOperationType.SignedDirectedMinimize && eSolverOperation != IwSolverOperationType.SignedDirectedMinimize3D && eSolverOperation != IwSolverOperationType.DirectedMinimize && eSolverOperation != IwSolverOperationType.DirectedMaximize && eSolverOperation != IwSolverOperationType.RayFire)
                IwAssert.Fails();

            IwAssert.NotNull(cpPolyBrep);
            rSolutions.ReSet();

            lpBS = new IwPolySolver(eSolverOperation, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);
    
            //------------ Use Brep Cache --------------
            IwAssert.NotNull((IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpPolyBrep)));

            //------------ Create Tree of Box 0 -------------
            IwTree<IwAObject> lTree0Root = new IwTree<IwAObject>(crPoint, 0.0, null);

            //------------ Solve for point ----------------
            if(eSolverOperation != IwSolverOperationType.Normalize)
            {
                if (pVertTree != null)
                {
                    IwPLSPointVertex lpLocalPointVertex = new IwPLSPointVertex(lpBS, false);

                    lpLocalPointVertex.SetPoint(crPoint);
                    lpBS.SolveTrees(lTree0Root, pVertTree, lpLocalPointVertex);
                }
                if (pEdgeTree != null)
                {
                    IwPLSPointEdge lpLocalPointEdge = new IwPLSPointEdge(lpBS, false);

                    lpLocalPointEdge.SetPoint(crPoint);
                    lpBS.SolveTrees(lTree0Root, pEdgeTree, lpLocalPointEdge);
                }
            }
            if (pFaceTree != null)
            {
                IwPLSPointFace lpLocalPointFace = new IwPLSPointFace(lpBS, false);

                lpLocalPointFace.SetPoint(crPoint);
                lpBS.SolveTrees(lTree0Root, pFaceTree, lpLocalPointFace);
            }

        }

        /// <summary>
        /// Runs eight pairings of the two models' vertex, edge and face trees through one solver,
        /// so the best answer carries across them. Face–face is not among them. Each local solver's
        /// second argument is true exactly when the first tree holds the kind named second in the
        /// solver's type, as with vertex–edge run as edge tree 1 against vertex tree 2.
        /// </summary>
        public static void my_solve_two_trees(IwPolySolver rPS, IwSolverOperationType eSolverOperation,
            IwTree<IwAObject> pVertTree1, IwTree<IwAObject> pEdgeTree1, IwTree<IwAObject> pFaceTree1,
            IwTree<IwAObject> pVertTree2, IwTree<IwAObject> pEdgeTree2, IwTree<IwAObject> pFaceTree2)
        {
            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                IwPLSVertexVertex localVertexVertex = new IwPLSVertexVertex(rPS, false);
                rPS.SolveTwoTrees(pVertTree1, pVertTree2, localVertexVertex);
                IwPLSVertexEdge localVertexEdge = new IwPLSVertexEdge(rPS, false);
                rPS.SolveTwoTrees(pVertTree1, pEdgeTree2, localVertexEdge);
                IwPLSVertexEdge localVertexEdge2 = new IwPLSVertexEdge(rPS, true);
                rPS.SolveTwoTrees(pEdgeTree1, pVertTree2, localVertexEdge2);
                IwPLSEdgeEdge localEdgeEdge = new IwPLSEdgeEdge(rPS, false);
                rPS.SolveTwoTrees(pEdgeTree1, pEdgeTree2, localEdgeEdge);
                IwPLSVertexFace localVertexFace = new IwPLSVertexFace(rPS, false);
                rPS.SolveTwoTrees(pVertTree1, pFaceTree2, localVertexFace);
                IwPLSVertexFace localVertexFace2 = new IwPLSVertexFace(rPS, true);
                rPS.SolveTwoTrees(pFaceTree1, pVertTree2, localVertexFace2);
                IwPLSEdgeFace localEdgeFace = new IwPLSEdgeFace(rPS, false);
                rPS.SolveTwoTrees(pEdgeTree1, pFaceTree2, localEdgeFace);
                IwPLSEdgeFace localFaceEdge = new IwPLSEdgeFace(rPS, true);
                rPS.SolveTwoTrees(pFaceTree1, pEdgeTree2, localFaceEdge);
            }
        }
        /// <summary>
        /// Distance query between two polygonal models, built from the models' cached trees. The
        /// input models are not null-checked here, unlike the cache results.
        /// </summary>
        public static void PolyBrepPolyBrepSolve(IwPolyBrep cpPolyBrep1, IwPolyBrep cpPolyBrep2, IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                                 double d3dTolerance, double dBestAnswerSoFarSq, IwVector3d [] cpOptVectors, IwSolutionArray rSolutions)
        {	
            IwPolySolver		lpBS;
		
            // Projected, directed and signed variants are allowed as well as plain Minimize and
            // Maximize; RayFire and Intersect are not.
            if(eSolverOperation != IwSolverOperationType.Minimize && eSolverOperation != IwSolverOperationType.Maximize &&
                eSolverOperation != IwSolverOperationType.ProjectedMinimize&& eSolverOperation != IwSolverOperationType.ProjectedMaximize &&
                eSolverOperation != IwSolverOperationType.SignedDirectedMinimize && eSolverOperation != IwSolverOperationType.SignedDirectedMinimize3D &&
                eSolverOperation != IwSolverOperationType.DirectedMinimize && eSolverOperation != IwSolverOperationType.DirectedMaximize)
                IwAssert.Fails();

            rSolutions.ReSet();

            lpBS = new IwPolySolver(eSolverOperation, eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            IwBrepCache pBC1 = (IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpPolyBrep1));
            IwAssert.NotNull(pBC1);

            IwBrepCache pBC2 = (IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpPolyBrep2));
            IwAssert.NotNull(pBC2);

            IwTree<IwAObject> lpVertTree1 = pBC1.VertexTree;
            IwTree<IwAObject> lpEdgeTree1 = pBC1.CurveTree;
            IwTree<IwAObject> lpFaceTree1 = pBC1.SurfaceTree;

            IwTree<IwAObject> lpVertTree2 = pBC2.VertexTree;
            IwTree<IwAObject> lpEdgeTree2 = pBC2.CurveTree;
            IwTree<IwAObject> lpFaceTree2 = pBC2.SurfaceTree;

            my_solve_two_trees(lpBS, eSolverOperation, lpVertTree1, lpEdgeTree1, lpFaceTree1, lpVertTree2, lpEdgeTree2, lpFaceTree2);
        }

        /// <summary>
        /// Intersects a model with a rectangle by building the rectangle as its own small model and
        /// running the Intersect pairings, keeping a single answer.
        /// </summary>
        public static void PolyBrepRectangleIntersect(IwPolyBrep cpPolyBrep, IwAxis2Placement crRecPlacement, IwExtent2d crRecDomain,
                                                        double d3dTolerance, IwSolutionArray rSolutions)
        {	
            IwPolySolver lpBS;
            IwPolyBrep lpRectBrep;

            IwAssert.NotNull(cpPolyBrep);

            lpRectBrep = new IwPolyBrep(d3dTolerance);
            IwAxis2Placement lAxis2Placement = crRecPlacement;

            // just tranlsate the rectangle a bit if the user passed in it's corner as the lower leftcorner of his recangle extents
            IwVector2d lMinExtents = crRecDomain.Min;
            IwVector3d lOrigin = lAxis2Placement.Origin;

            // A nonzero domain minimum moves the origin along the placement's axes, so the
            // rectangle starts at the domain's corner. Example: domain minimum (2, −1) moves the
            // origin by 2·XAxis − 1·YAxis; components within 1e-12 of zero are ignored.
            if (Math.Abs(lMinExtents.x) > 1.0e-12)
                lOrigin = lOrigin + lMinExtents.x * lAxis2Placement.XAxis;
            if (Math.Abs(lMinExtents.y) > 1.0e-12)
                lOrigin = lOrigin + lMinExtents.y * lAxis2Placement.YAxis;

            lAxis2Placement.SetCanonical(lOrigin, lAxis2Placement.XAxis, lAxis2Placement.YAxis);
            
            IwPolyFace lpPolyFace = null;

            IwVector2d lDiagonalVector = crRecDomain.DiagonalVector;

            // The rectangle's sides are the domain's diagonal vector components, laid out in the
            // shifted placement.
            lpRectBrep.CreateRectangle(d3dTolerance, lDiagonalVector.x, lDiagonalVector.y, lAxis2Placement, false, out lpPolyFace, null, null);

            IwVector3d[] lOptVect = new IwVector3d[2];

            // The rectangle's origin and normal become the plane that FindBestSubdivisionNode uses
            // to order children for Intersect.
            lOptVect[0] = lOrigin;
            lOptVect[1] = lAxis2Placement.ZAxis;


            rSolutions.ReSet();

            IwSolverOperationType lSolverOperation = IwSolverOperationType.Intersect;
            // Starts from the sentinel best answer and asks for a single solution, so after every
            // insertion only the front answer is kept.
            lpBS = new IwPolySolver(lSolverOperation, IwSolutionRequestedType.Single, d3dTolerance, IW_BIG_DOUBLE,
                                    lOptVect, rSolutions);


            // make each breps tree cache
            IwBrepCache pBC1 = (IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpPolyBrep));
            IwAssert.NotNull(pBC1);

            IwBrepCache pBC2 = (IwBrepCache)(IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, lpRectBrep));
            IwAssert.NotNull(pBC2);

            
            IwTree<IwAObject> lpVertTree1 = pBC1.VertexTree;
            IwTree<IwAObject> lpEdgeTree1 = pBC1.CurveTree;
            IwTree<IwAObject> lpFaceTree1 = pBC1.SurfaceTree;

            IwTree<IwAObject> lpVertTree2 = pBC2.VertexTree;
            IwTree<IwAObject> lpEdgeTree2 = pBC2.CurveTree;
            IwTree<IwAObject> lpFaceTree2 = pBC2.SurfaceTree;

            my_solve_two_trees(lpBS, lSolverOperation, lpVertTree1, lpEdgeTree1, lpFaceTree1, lpVertTree2, lpEdgeTree2, lpFaceTree2);

        }
	}
}
