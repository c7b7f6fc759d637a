using System;
using System.Collections;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using TopologySolver.Adapters;

namespace Teltazo.SolidsSharp.Performance
{
    /// <summary>
    /// A class sharing the common code for all the point solved
    /// </summary>
    public class IwTopologySolver : IwGlobalSolver<IwAObject>
    {
        // The search interface used by the local solves
        ArgumentSolverInterface m_pSearchInterface = null;

        // The set of only certain topologies to solve for
        private Dictionary<IwAObject, IwAObject> m_pSTSMap = null;

        /// <summary>Construct a new IwTopologySolver object.</summary>
        public IwTopologySolver(
            IwSolverOperationType eSolverOperation,
            IwSolutionRequestedType eSolutionRequested,
            double d3dTolerance,
            double dBestAnswerSoFarSq,
            IwVector3d[] cpOptVectors,
            IwSolutionArray rSolutions
            )
        {
            // Verify request is for a supported solver operation
            IwAssert.IsTrue((eSolverOperation == IwSolverOperationType.Intersect)
                            || (eSolverOperation == IwSolverOperationType.Minimize)
                            || (eSolverOperation == IwSolverOperationType.Maximize)
                            || (eSolverOperation == IwSolverOperationType.RayFire)
                            || (eSolverOperation == IwSolverOperationType.Normalize)
                            || (eSolverOperation == IwSolverOperationType.AtGivenDistance)
                            || (eSolverOperation == IwSolverOperationType.FindSomething)
                            || (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize)
                            || (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                            || (eSolverOperation == IwSolverOperationType.DirectedMinimize)
                            || (eSolverOperation == IwSolverOperationType.DirectedMaximize)
                            || (eSolverOperation == IwSolverOperationType.ProjectedMinimize)
                            || (eSolverOperation == IwSolverOperationType.ProjectedMaximize)
                            || (eSolverOperation == IwSolverOperationType.AngleMinimize)
                            || (eSolverOperation == IwSolverOperationType.SignedAngleMinimize));

            // All state is fixed here. A solver instance serves one operation for the lifetime of
            // one public solve call.
            m_eSolverOperation = eSolverOperation;
            m_eSolutionRequested = eSolutionRequested;
            m_d3dTolerance = d3dTolerance;
            m_dBestAnswerSoFarSq = dBestAnswerSoFarSq;
            m_pSolutions = rSolutions;
            // These operations read m_cpOptVectors in MayContainAnswer or the local solvers, so a
            // null array is rejected up front. The 2D directed and signed cases read index 1 as
            // well as index 0.
            if ((eSolverOperation == IwSolverOperationType.SignedDirectedMinimize) || (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D) ||
                (eSolverOperation == IwSolverOperationType.DirectedMinimize) || (eSolverOperation == IwSolverOperationType.RayFire) ||
                (eSolverOperation == IwSolverOperationType.DirectedMaximize) ||
                (eSolverOperation == IwSolverOperationType.ProjectedMinimize) || (eSolverOperation == IwSolverOperationType.ProjectedMaximize) ||
                (eSolverOperation == IwSolverOperationType.AngleMinimize) || (eSolverOperation == IwSolverOperationType.SignedAngleMinimize))
            {
                IwAssert.IsTrue((cpOptVectors != null));
            }
            m_cpOptVectors = cpOptVectors;

            // The dirty map is a set of things which may be the only ones
            // for which we are solving
            m_pSTSMap = null;

            // The category drives the sentinel reset in Solve_Two_Trees and the sign handling in
            // GetBestAnswerSoFar. m_bProjectedOperation is set only for the planar-projection
            // operations.
            switch (m_eSolverOperation)
            {
                case IwSolverOperationType.DirectedMinimize:
                    {
                        // ...just a change to the distance calculator.
                        // ...just a change to the distance calculator.
                        m_bProjectedOperation = true;
                        m_eOperationCategory = IwOperationCategory.OperationMinimize;
                        break;
                    }

                case IwSolverOperationType.ProjectedMinimize:
                    {
                        // ...just a change to the distance calculator.
                        // ...just a change to the distance calculator.
                        m_bProjectedOperation = true;
                        m_eOperationCategory = IwOperationCategory.OperationMinimize;
                        break;
                    }

                case IwSolverOperationType.Minimize:
                case IwSolverOperationType.AngleMinimize:
                    m_eOperationCategory = IwOperationCategory.OperationMinimize;
                    break;

                case IwSolverOperationType.DirectedMaximize:
                    // ...just a change to the distance calculator.
                    // ...just a change to the distance calculator.
                    m_bProjectedOperation = true;
                    m_eOperationCategory = IwOperationCategory.OperationMaximize;
                    break;

                case IwSolverOperationType.ProjectedMaximize:
                    // ...just a change to the distance calculator.
                    // ...just a change to the distance calculator.
                    m_bProjectedOperation = true;
                    m_eOperationCategory = IwOperationCategory.OperationMaximize;
                    break;

                case IwSolverOperationType.Maximize:
                    m_eOperationCategory = IwOperationCategory.OperationMaximize;
                    break;

                // Signed operations share one category, so the best-so-far is always interpreted
                // in the signed-square form.
                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.SignedAngleMinimize:
                    m_bProjectedOperation = true;
                    m_eOperationCategory = IwOperationCategory.OperationSigned;
                    break;

                // The 3D signed variant measures along a 3D line rather than in a projected plane,
                // so it leaves m_bProjectedOperation unset.
                case IwSolverOperationType.SignedDirectedMinimize3D:
                    m_eOperationCategory = IwOperationCategory.OperationSigned;
                    break;

                // Intersect, RayFire, Normalize, AtGivenDistance and FindSomething fall here. The
                // best-so-far is then reported only as the sentinel.
                default:
                    m_eOperationCategory = IwOperationCategory.OperationOther;
                    m_bProjectedOperation = false;
                    break;
            }
        }

        //   LocalSolve - shared by all solver types

        /// <summary>Used by the intersection solver, override</summary>
        public override void LocalSolve(
            IwTreeNode<IwAObject>[] apBranch,
            out bool rbNeedsMoreSubdivision)
        {
            // The pair is local-solved at every level of the descent. Subdivision continues while
            // either branch still has a child, so leaves are always reached and objects in
            // interior nodes are also solved.
            rbNeedsMoreSubdivision = false;
            IwTreeNode<IwAObject> pBranch1 = apBranch[0];
            IwTreeNode<IwAObject> pBranch2 = apBranch[1];

            // The int pointer list is used as the output argument in the GetObjectsInNode function
            // and passed into the LocalSolve function.
            IwTArray<IwBoxedNode<IwAObject>> aBoxedNodes1 = new IwTArray<IwBoxedNode<IwAObject>>();
            IwTArray<IwBoxedNode<IwAObject>> aBoxedNodes2 = new IwTArray<IwBoxedNode<IwAObject>>();

            pBranch1.GetObjectsInNode(aBoxedNodes1);

            int ii = 0;
            while (ii < aBoxedNodes1.Size)
            {
                IwBoxedNode<IwAObject> pBoxedNode1 = aBoxedNodes1[ii];

                // The object's box is first tested against the whole second branch, so that
                // branch's objects are only gathered when that can matter.
                if (MayContainAnswer(pBoxedNode1.m_sBBox, pBranch2.m_sBBox))
                {
                    // The second branch's objects are collected anew for each first-branch object
                    // that passes the test above.
                    pBranch2.GetObjectsInNode(aBoxedNodes2);

                    int jj = 0;
                    while (jj < aBoxedNodes2.Size)
                    {
                        IwBoxedNode<IwAObject> pBoxedNode2 = aBoxedNodes2[jj];

                        // The per-object pair test prunes with the same rules as the branch test,
                        // using the individual object boxes.
                        if (MayContainAnswer(pBoxedNode1.m_sBBox, pBoxedNode2.m_sBBox))
                        {
                            m_pSearchInterface.SolveForIntersections(pBoxedNode1.m_pObject, pBoxedNode2.m_pObject);
                        }

                        ++jj;
                    }
                }

                ++ii;
            }

            if (pBranch1.m_pChild1 != null || pBranch2.m_pChild1 != null)
                rbNeedsMoreSubdivision = true;
        }

        //   MayContainAnswer  -  used by the intersection solver

        /// <summary>
        /// Used by the intersection solver, may these 2 bounding boxes really
        /// contain an answer to this problem, or are they too far apart
        /// (we can rule it out or we've already got a better answer so there is
        ///  no point in continuing to subdivide)
        /// </summary>
        public bool MayContainAnswer(
            IwExtent3d crBox1,
            IwExtent3d crBox2)
        {
            switch (m_eSolverOperation)
            {
                case IwSolverOperationType.Intersect:
                {
                    // If these two boxes are clearly not intersecting
                    // then there may be no answer:

                    // We've already checked if they intersect
                    // Now intersect with a slack of the distance.
                    // If this fails - we know they are too far
                    // apart to have an answer.
                    IwExtent3d sSlackedBox1 = crBox1;
                    // This is a copy of the first box, expanded so that boxes separated by no more
                    // than the tolerance still count as touching and are passed on to the local
                    // intersector.
                    sSlackedBox1.ExpandAbsolute(m_d3dTolerance);

                    // Check if boxes clear the size tolerance and intersect with it.
                    if (sSlackedBox1.AreDisjoint(crBox2))
                    {
                        // Clearly, there is no answer in these two boxes.
                        return false;
                    }

                    // These two boxes may (yet) be just near enough each other
                    // to have an answer.
                    return true;
                }

                // Cases like these require special null checking and can be very
                // slow - only do them if we're marginally better than we were before.
                case IwSolverOperationType.Minimize:
                {
                    double dd1 = crBox1.MinimumDistanceSquared(crBox2);

                    // If the minimum distance is less than the best we've got so far
                    // we haven't any worry of improvement
                    if (dd1 > m_dBestAnswerSoFarSq)
                    {
                        // Otherwise, if the minimum distance is less the the BEST,
                        // but greater than the best_so_far, check carefully
                        if (IwMath.Sqrt(dd1) - m_d3dTolerance
                                > IwMath.Sqrt(m_dBestAnswerSoFarSq))
                        {
                            // There is no hope for improvement with this branch.
                            return false;
                        }
                    }

                    // All the rest, there is hope for improvement...
                    return true;
                }

                case IwSolverOperationType.Maximize:
                {
                    double dd2 = crBox1.MaximumDistanceSquared(crBox2);

                    // If the maximum distance is greater than the best yet, then
                    // continue
                    if (dd2 < m_dBestAnswerSoFarSq)
                    {
                        // Otherwise, if the maximum distance is greater
                        // than the best so far but less than the best,
                        // check carefully
                        if (IwMath.Sqrt(dd2) + m_d3dTolerance
                                < IwMath.Sqrt(m_dBestAnswerSoFarSq))
                        {
                            // there is no reason to sub-divide this branch
                            return false;
                        }
                    }

                    // All the rest, there is hope for improvement...
                    return true;
                }

                case IwSolverOperationType.AtGivenDistance:
                {
                    // We seek points exactly this far apart...

                    // Stage the two boxes - if we cannot find points at *exactly*
                    // the desired distance - we're happy with a tolerance-close answer.

                    // if the maximum distances exceeds our distance
                    // by more than tolerance, reject.
                    double dd3 = crBox1.MaximumDistanceSquared(crBox2);
                    if (dd3 < m_dAtDistanceSq)
                    {
                        if (IwMath.Sqrt(dd3) + m_d3dTolerance
                                < IwMath.Sqrt(m_dAtDistanceSq))
                        {
                            return false;
                        }
                    }

                    double dd4 = crBox1.MinimumDistanceSquared(crBox2);
                    if (dd4 > m_dAtDistanceSq)
                    {
                        if (IwMath.Sqrt(dd4) - m_d3dTolerance
                                > IwMath.Sqrt(m_dAtDistanceSq))
                        {
                            return false;
                        }
                    }

                    // All the rest, there is hope for improvement...
                    return true;
                }

                case IwSolverOperationType.ProjectedMinimize:
                case IwSolverOperationType.ProjectedMaximize:
                {
                    IwVector3d sCtr1, sCtr2;
                    double d1, d2;

                    crBox1.ComputeSphereBound(out sCtr1, out d1);
                    crBox2.ComputeSphereBound(out sCtr2, out d2);

                    // project c1 onto c2
                    IwVector3d sP2, c2Ctr;
                    // Only sCtr2 is projected into the plane normal to option vector 0 through
                    // sCtr1, so only the in-plane separation of the sphere centres is measured.
                    IwGeometryUtilities.PointProjectToPlane(sCtr2, sCtr1, m_cpOptVectors[0]/* normal */, out sP2);
                    c2Ctr = sP2;

                    if (m_eSolverOperation == IwSolverOperationType.ProjectedMinimize)
                    {
                        // This is a lower bound on the projected separation. It can go negative
                        // when the spheres overlap in projection, so the dist > 0.0 guard keeps
                        // overlapping pairs alive; squaring a negative bound would wrongly compare
                        // it as large.
                        double dist = c2Ctr.DistanceBetween(sCtr1) - d1 - d2;

                        if (dist > 0.0 && dist * dist > m_dBestAnswerSoFarSq)
                        {
                            return false;
                        }
                    }

                    if (m_eSolverOperation == IwSolverOperationType.ProjectedMaximize)
                    {
                        // This is an upper bound on the projected separation. If even its square
                        // cannot reach the best-so-far, the pair cannot improve a maximize.
                        double dist = c2Ctr.DistanceBetween(sCtr1) + d1 + d2;

                        if (dist * dist < m_dBestAnswerSoFarSq)
                        {
                            return false;
                        }
                    }


                    // All the rest, there is hope for improvement...
                    return true;
                }

                case IwSolverOperationType.SignedDirectedMinimize:
                case IwSolverOperationType.DirectedMinimize:
                case IwSolverOperationType.DirectedMaximize:
                {
                    IwVector3d sCtr1, sCtr2;
                    double d1, d2;

                    crBox1.ComputeSphereBound(out sCtr1, out d1);
                    crBox2.ComputeSphereBound(out sCtr2, out d2);

                    // project c1 onto c2
                    IwVector3d sP1, sP2;
                    // This is a double projection: first onto the plane through sCtr1 normal to
                    // option vector 0, then onto the plane normal to option vector 1. Both vectors
                    // are read here, so all three directed operations need cpOptVectors to hold at
                    // least two entries.
                    IwGeometryUtilities.PointProjectToPlane(sCtr2, sCtr1, m_cpOptVectors[0]/* normal */, out sP1);
                    IwGeometryUtilities.PointProjectToPlane(sP1, sCtr1, m_cpOptVectors[1]/* normal */, out sP2);

                    double dTotalDistance = d1 + d2;

                    // The 1.0e-6 slack on the squared radius sum keeps spheres that only touch
                    // from being rejected through rounding.
                    if (sP2.DistanceBetweenSquared(sCtr1) > (dTotalDistance * dTotalDistance) + 1.0e-6)
                    {
                        return false;
                    }

                    if (m_eSolverOperation == IwSolverOperationType.SignedDirectedMinimize)
                    {
                        IwVector3d tt1 = sP1 - sCtr1;
                        double dDist = tt1.Length();
                        // The distance is negative when the offset between projected centres
                        // points against the second option vector, so "behind" counts as closer
                        // for signed minimize.
                        if (tt1.Dot(m_cpOptVectors[1]/* normal */) < 0.0)
                            dDist = -dDist;

                        // Subtracting both sphere radii gives the smallest signed distance any
                        // pair of points in the two boxes could have. With centre distance 10, d1
                        // = 2 and d2 = 3, the bound is 5.
                        dDist = dDist - d1 - d2;

                        // The signed distance is compared as d*|d| to match the signed-square form
                        // of m_dBestAnswerSoFarSq. For example, d = -2 gives -4, so a more
                        // negative distance compares as smaller.
                        if ((dDist * Math.Abs(dDist)) > m_dBestAnswerSoFarSq)
                            return false;
                    }

                    if (m_eSolverOperation == IwSolverOperationType.DirectedMinimize)
                    {
                        double dDist = sP1.DistanceBetween(sCtr1) - d1 - d2;

                        if (dDist > 0.0 && dDist * dDist > m_dBestAnswerSoFarSq)
                        {
                            return false;
                        }
                    }

                    if (m_eSolverOperation == IwSolverOperationType.DirectedMaximize)
                    {
                        double dDist = sP1.DistanceBetween(sCtr1) + d1 + d2;

                        if (dDist * dDist < m_dBestAnswerSoFarSq)
                            return false;
                    }

                    // All the rest, there is hope for improvement...
                    return true;
                }

                case IwSolverOperationType.RayFire:
                    {
                        // The ray starts at the minimum corner of the first box. For a point solve
                        // that box is degenerate, so its corner is the point itself.
                        IwVector3d sLineP = crBox1.Min, sLineDir = m_cpOptVectors[0]/* dir */;

                        IwVector3d sSphCtr;
                        double dSphR;
                        crBox2.ComputeSphereBound(out sSphCtr, out dSphR);

                        // now, find our how far along the line the closest is to the sphere center
                        double tClosestPntAlongDirection;
                        // Here t is measured in units of sLineDir, and later tests compare t
                        // directly with radii and distances. The pruning is therefore only in
                        // distance units when option vector 0 has unit length.
                        IwGeometryUtilities.LineClosestPoint(sLineP, sLineDir, sSphCtr, out tClosestPntAlongDirection);

                        IwVector3d sClosestPointOnLine = sLineP + tClosestPntAlongDirection * sLineDir;

                        if (sClosestPointOnLine.DistanceBetween(sSphCtr) > dSphR + m_d3dTolerance)
                        {
                            // no way the ray can intersect this sphere
                            return false;
                        }

                        // Now, if both of the possible points on the infinite line exceed our distance,
                        // then reject this answer...

                        // if the maximum distances exceeds our distance
                        // by more than tolerance, reject.
                        if (tClosestPntAlongDirection + dSphR < 0.0)
                        {
                            // even the closest we can do exceeds the distance
                            return false;
                        }

                        // now, we check to see if the closest ray to closest sphere is less than best distance...
                        double tmpDist = tClosestPntAlongDirection - dSphR - m_d3dTolerance;

                        if (tmpDist > 0.0 && tmpDist * tmpDist > m_dBestAnswerSoFarSq)
                        {
                            return false;
                        }

                        // Half-length of a segment along the line that reaches past the sphere on
                        // both sides. It is doubled for margin. With t = 3 and R = 1 it is 8, so
                        // the segment runs from t = -8 to t = +8.
                        double tBoundHalfInterval = 2.0 * (Math.Abs(tClosestPntAlongDirection) + dSphR);

                        IwVector3d sP1 = sLineP + tBoundHalfInterval * sLineDir;       // closest end of the bbox
                        IwVector3d sP2 = sLineP - tBoundHalfInterval * sLineDir;       // farther end of the bbox
                        // The box around that segment, expanded by the tolerance, is a coarse tube
                        // test against the actual second box rather than its bounding sphere.
                        IwExtent3d sTubeBox = new IwExtent3d(sP2);
                        sTubeBox.AddPoint3d(sP1);
                        sTubeBox.ExpandAbsolute(m_d3dTolerance);

                        if (sTubeBox.AreDisjoint(crBox2))
                        {
                            // the sphere doesn't even intersect the infinitely long tube
                            return false;
                        }

                        // All the rest, there is hope for improvement...
                        return true;
                    }

                case IwSolverOperationType.SignedDirectedMinimize3D:
                    {
                        IwVector3d sCtr1, sCtr2;
                        double d1, d2;

                        crBox1.ComputeSphereBound(out sCtr1, out d1);
                        crBox2.ComputeSphereBound(out sCtr2, out d2);

                        // project sphere2 centre onto a 3d line defined by m_OptVector0 through sphere1 center
                        IwVector3d sLineP = sCtr1;
                        IwVector3d sLineDir = m_cpOptVectors[0]/* normal */;
                        double tClosestPntAlongDirection;
                        IwGeometryUtilities.LineClosestPoint(sLineP, sLineDir, sCtr2, out tClosestPntAlongDirection);

                        IwVector3d sP1 = sLineP + tClosestPntAlongDirection * sLineDir;

                        // if the sp1->sphere2 distance exceeds our distance by more than tolerance, reject.
                        double dDist1 = sP1.DistanceBetween(sCtr2);
                        double dTotalDistance = d1 + d2;

                        if (dDist1 > dTotalDistance + m_d3dTolerance)
                        {
                            return false;
                        }

                        IwVector3d t1 = sP1 - sCtr1;

                        double dist = t1.Length();
                        if (t1.Dot(m_cpOptVectors[0]/* normal */) < 0.0)
                            dist = -dist;

                        dist = dist - d1 - d2 - m_d3dTolerance;

                        // The same signed-square comparison as the 2D signed case. The extra
                        // tolerance subtracted above lets boxes within tolerance of the best
                        // survive.
                        if ((dist * Math.Abs(dist)) > m_dBestAnswerSoFarSq)
                            return false;

                        // All the rest, there is hope for improvement...
                        return true;
                    }
                // Normalize never prunes, because every candidate within tolerance must be
                // visited. Control falls through to the final return true.
                case IwSolverOperationType.Normalize:
                    // During normalize, state is unique wrt tolerance so you cannot drop
                    // any operations - just trying to write the minimal description.
                    break;

                case IwSolverOperationType.FindSomething:
                    // Here, we don't have any topology so there is nothing one could do to
                    // limit the number of points - it is quick anyway...
                    break;
                // Any operation not listed above is unexpected here. After the assertion the pair
                // is still kept.
                default:

                    // Expect we should have completed this list...
                    IwAssert.Fails();
                    break;
            }

            // All the rest, there is hope for improvement...
            return true;
        }

        /// <summary>
        /// Perform a topology solve against a point and a b-rep object, use trees of b-rep elements to perform logarithmic solve
        ///  whenever possible.
        /// </summary>
        public static void BrepPointSolveFacesFirst(IwBrep cpBrep, IwVector3d crPoint,
                                               IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                               double d3dTolerance, double dBestAnswerSoFarSq,
                                               IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.RayFire
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            IwAssert.NotNull(cpBrep);

            // The shared solution array is cleared before the search, and the solver appends to it
            // from the first tree onward.
            rSolutions.ReSet();
            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            // The cache supplies the vertex, curve and surface trees of the b-rep. It is built on
            // first use.
            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpBrep);
            IwAssert.NotNull(pBrepCache);

            // use the ctr of the point bounding box for the search in the tree
            // ...this is in nature equivalent to the results of Normalize of the bbox
            IwExtent3d sPntExt = new IwExtent3d(crPoint);
            IwTree<IwAObject> top1 = new IwTree<IwAObject>(sPntExt);
            // The query point becomes a degenerate-box tree with a placeholder object, so it can
            // take part in the same two-tree descent as any other geometry.
            top1.AddToSpatialTree(sPntExt, new IwAObject());    // into unused tree level 0

            IwTree<IwAObject> surface_tree = pBrepCache.SurfaceTree;
            IwTree<IwAObject> vert_tree = pBrepCache.VertexTree;
            IwTree<IwAObject> curves_tree = pBrepCache.CurveTree;

            // we need to perform a top-down global solve of the vertex_tree, curves_tree, and suface_tree
            LocatePointsInSurfaceInterface surf_solve = new LocatePointsInSurfaceInterface(pTopSolver, false);
            surf_solve.WantTopologyBColl(crPoint);
            // Faces are solved first, and the best-so-far they set prunes the vertex and curve
            // searches that follow.
            pTopSolver.Solve_Two_Trees(top1, surface_tree, surf_solve);

            // now, solve each of the other trees against it (in that order, so no solve for
            // vertices or curves if we are just performing a normalize...)
            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                LocatePointsOnVertexInterface loc_vert_solve = new LocatePointsOnVertexInterface(pTopSolver, false);
                loc_vert_solve.WantTopologyBColl(crPoint);
                pTopSolver.Solve_Two_Trees(top1, vert_tree, loc_vert_solve);
                LocatePointsOnCurveInterface loc_curve_solve = new LocatePointsOnCurveInterface(pTopSolver, false);
                loc_curve_solve.WantTopologyBColl(crPoint);
                pTopSolver.Solve_Two_Trees(top1, curves_tree, loc_curve_solve);
            }

            // for normalize, we are required by various toolkit functions (interface hack)
            // to find the lowest dimensionality answer - i.e., one which is closest to 0D
            // 0 dim solutions are best, that would be a vertex on the edge, then comes
            // edges i.e, an isoparametric line on the face, then comes faces...
            // WARNING, this works just as well for point solving all objects in Solid Modeler
            // since there is no mixing of objects (e.g. no mixed solutions involving an edge AND
            // a face - these cannot be in a solution set together as they are at equal
            // lowest dimensionality...).
            if (rSolutions.Size > 0
                && eSolutionRequested == IwSolutionRequestedType.LowestDimension)
            {
                int lLowestDim = 99999999;
                int ln = 99999999;

                int ii = 0;
                while (ii < rSolutions.Size)
                {
                    IwSolution pSol = rSolutions[ii];
                    if (pSol.m_lNumVariables < lLowestDim)
                    {
                        lLowestDim = pSol.m_lNumVariables;
                        ln = ii;
                        if (lLowestDim == 0)
                            break;
                    }
                    ++ii;
                }

                // ln is always set here, because Size > 0 and every m_lNumVariables is below the
                // starting 99999999.
                IwSolution solution = rSolutions[ln];
                rSolutions.RemoveAll();
                rSolutions.Add(solution);
            }
        }

        //   BrepPointSolve

        /// <summary>
        /// Perform a topology solve against a point and a b-rep object, use trees of b-rep elements to perform logarithmic solve
        ///  whenever possible.
        /// </summary>
        public static void BrepPointSolve(IwBrep cpBrep, IwVector3d crPoint,
                                          IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                          double d3dTolerance, double dBestAnswerSoFarSq,
                                          IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.RayFire
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            // verify not in the middle of an edit operation
            // verify not in editing session...
            IwAssert.NotNull(cpBrep);
            // Solving is refused while the b-rep is being edited, because its cached trees may not
            // match the geometry.
            if (cpBrep.EditingEnabled)
                IwAssert.Fails();

            rSolutions.ReSet();
            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpBrep);
            IwAssert.NotNull(pBrepCache);

            // use the ctr of the point bounding box for the search in the tree
            // ...this is in nature equivalent to the results of Normalize of the bbox
            IwTree<IwAObject> top1 = new IwTree<IwAObject>(crPoint, 0, new IwAObject()); // into unused tree level 0

            // we need to perform a top-down global solve of the vertex_tree, curves_tree, and suface_tree

            // Some actions need to be trimmed surface not plain surface
            {
                IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
                cpBrep.GetSurfaces(surfaces);

                int isrf;
                // Each surface either gets a pre-edit notification, when no trimmed-surface cache
                // exists yet, or has point testing switched on for its existing trimmed cache.
                // This runs before any solve, so face tests see trimmed surfaces rather than
                // untrimmed ones.
                for (isrf = 0; isrf < surfaces.Size; isrf++)
                {
                    IwSurface surface = surfaces[isrf];
                    IwSurfaceCacheRef srfCacheRef = IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface) as IwSurfaceCacheRef;
                    if (srfCacheRef != null)
                    {
                        if (!srfCacheRef.HaveTrimmedSurfaceCache)
                        {
                            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);
                        }
                        else
                        {
                            srfCacheRef.PointTestEnabled = true;
                        }
                    }
                }
            }

            IwTree<IwAObject> surface_tree = pBrepCache.SurfaceTree;
            LocatePointsInSurfaceInterface surf_solve = new LocatePointsInSurfaceInterface(pTopSolver, false);
            surf_solve.WantTopologyBColl(crPoint);
            pTopSolver.Solve_Two_Trees(top1, surface_tree, surf_solve);

            // now, solve each of the other trees against it (in that order, so no solve for
            // vertices or curves if we are just performing a normalize...)
            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                IwTree<IwAObject> vert_tree = pBrepCache.VertexTree;
                LocatePointsOnVertexInterface loc_vert_solve = new LocatePointsOnVertexInterface(pTopSolver, false);
                loc_vert_solve.WantTopologyBColl(crPoint);
                pTopSolver.Solve_Two_Trees(top1, vert_tree, loc_vert_solve);
                IwTree<IwAObject> curves_tree = pBrepCache.CurveTree;
                LocatePointsOnCurveInterface loc_curve_solve = new LocatePointsOnCurveInterface(pTopSolver, false);
                loc_curve_solve.WantTopologyBColl(crPoint);
                pTopSolver.Solve_Two_Trees(top1, curves_tree, loc_curve_solve);
            }
        }

        //   BrepCurveSolve

        /// <summary>Perform a topology solve against a curve and a b-rep, use trees to perform entire operation as a logarithmic
        ///  operation whenever it is possible to do so.
        /// </summary>
        public static void BrepCurveSolve(IwBrep cpBrep, IwCurve crCurve, IwExtent1d crInterval,
                                          IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                          double d3dTolerance, double dBestAnswerSoFarSq,
                                          IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.IntersectWireframe
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            // IntersectWireframe is run as a plain Intersect that skips the face tree. It is
            // rewritten before the solver is built, because the constructor does not accept
            // IntersectWireframe.
            bool bSkipFaces = false;
            if (eSolverOperation == IwSolverOperationType.IntersectWireframe)
            {
                bSkipFaces = true;
                eSolverOperation = IwSolverOperationType.Intersect;
            }

            rSolutions.ReSet();

            if (cpBrep.EditingEnabled)
                IwAssert.Fails();

            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            {
                IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
                cpBrep.GetSurfaces(surfaces);

                int isrf;
                for (isrf = 0; isrf < surfaces.Size; isrf++)
                {
                    IwSurface surface = surfaces[isrf];
                    IwSurfaceCacheRef srfCacheRef = IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface) as IwSurfaceCacheRef;
                    if (srfCacheRef != null)
                    {
                        if (!srfCacheRef.HaveTrimmedSurfaceCache)
                        {
                            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);
                        }
                        else
                        {
                            srfCacheRef.PointTestEnabled = true;
                        }
                    }
                }
            }

            IwBrepCache pBrepCache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpBrep);
            IwAssert.NotNull(pBrepCache);

            // If an IwObject has extent, it should be used to do subdivision, instead of a BCE
            // use the ctr of the point bounding box for the search in the tree
            // ...this is in nature equivalent to the results of Normalize of the bbox
            IwExtent3d sPntExt = new IwExtent3d();
            // The curve's box covers only crInterval, so tree pruning ignores the parts of the
            // curve outside it.
            crCurve.CalculateBoundingBox(crInterval, ref sPntExt);
            IwTree<IwAObject> top1 = new IwTree<IwAObject>(sPntExt);
            top1.AddToSpatialTree(sPntExt, crCurve);    // into unused tree level 0

            IwTree<IwAObject> vert_tree = pBrepCache.VertexTree;
            IwTree<IwAObject> curves_tree = pBrepCache.CurveTree;
            IwTree<IwAObject> surface_tree = pBrepCache.SurfaceTree;

            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                // we need to perform a top-down global solve of the vertex_tree, curves_tree, and suface_tree
                LocateCurveVertexInterface vert_solve = new LocateCurveVertexInterface(pTopSolver, false);
                vert_solve.WantTopologyBColl(crCurve, crInterval);
                pTopSolver.Solve_Two_Trees(top1, vert_tree, vert_solve);
                LocateCurveCurveInterface curve_solve = new LocateCurveCurveInterface(pTopSolver, false);
                curve_solve.WantTopologyBColl(crCurve, crInterval);
                pTopSolver.Solve_Two_Trees(top1, curves_tree, curve_solve);
            }

            if (!bSkipFaces)
            {
                LocateCurveSurfaceInterface surf_solve = new LocateCurveSurfaceInterface(pTopSolver, false);
                surf_solve.WantTopologyBColl(crCurve, crInterval);
                pTopSolver.Solve_Two_Trees(top1, surface_tree, surf_solve);

                // The following fix is for the signed minimize 3d, we just have one
                // 2D UV 2D operation - {u,v,t} -> {u,v}, so we add another
                // {u,v,t} -> {t} to get the signed minimize 3D...
                if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
                {

                    int ii;
                    // This loop body runs only for ii = 0, so only crInterval.Min is evaluated as
                    // an endpoint.
                    for (ii = 0; ii < 1; ii++)
                    {

                        double dParam = 0;
                        if (ii == 0)
                            dParam = crInterval.Min;
                        else
                            dParam = crInterval.Max;

                        IwVector3d sEndPoint = new IwVector3d();
                        crCurve.EvaluatePoint(dParam, out sEndPoint);

                        // use the ctr of the point bounding box for the search in the tree
                        // ...this is in nature equivalent to the results of Normalize of the bbox
                        IwTree<IwAObject> ept1 = new IwTree<IwAObject>(sEndPoint, 0, new IwAObject());  // into unused tree level 0

                        LocatePointsInSurfaceInterface surf_ept_solve = new LocatePointsInSurfaceInterface(pTopSolver, false);
                        surf_ept_solve.WantTopologyBColl(sEndPoint);
                        pTopSolver.Solve_Two_Trees(ept1, surface_tree, surf_ept_solve);

                        int iSol;
                        // The whole solution array is scanned, so any one-object, two-parameter
                        // solution is converted, including those from the endpoint solve just run.
                        for (iSol = 0; iSol < rSolutions.Size; iSol++)
                        {
                            IwSolution pSol = rSolutions[iSol];
                            // edges and point on surfaces only
                            if (pSol.m_lNumObjects == 1 && pSol.m_lNumVariables == 2)
                            {

                                // boost length...
                                pSol.m_lNumObjects = 2;
                                // Objects and parameters are shifted right by one before slot 0 is
                                // written. Reversing the order would overwrite the face and its u
                                // before they are copied. For example, (u, v) becomes (t, u, v).
                                pSol.m_apObjects[1] = pSol.m_apObjects[0];
                                pSol.m_apObjects[0] = crCurve;
                                pSol.m_vStart[2] = pSol.m_vStart[1];
                                pSol.m_vStart[1] = pSol.m_vStart[0];
                                pSol.m_vStart[0] = dParam;
                                pSol.m_lNumVariables = 3;
                            }
                        }
                    }
                }
            }
        }

        //   BrepBrepSolve

        /// <summary> Perform a topology solve against two b-rep solids, using the topology trees to do both the inner and the
        ///  outer loop as log-n operations whenever possible.
        /// </summary>
        public static void BrepBrepSolve(IwBrep cpBrep1, IwBrep cpBrep2,
                                         IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                         double d3dTolerance, double dBestAnswerSoFarSq,
                                         IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            rSolutions.ReSet();

            if (cpBrep1.EditingEnabled)
                IwAssert.Fails();

            if (cpBrep2.EditingEnabled)
                IwAssert.Fails();

            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            IwBrepCache pBrepCache1 = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpBrep1);
            IwAssert.NotNull(pBrepCache1);
            IwBrepCache pBrepCache2 = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Brep, cpBrep2);
            IwAssert.NotNull(pBrepCache2);

            IwTree<IwAObject> brep1_vert_tree = pBrepCache1.VertexTree;
            IwTree<IwAObject> brep1_curves_tree = pBrepCache1.CurveTree;
            IwTree<IwAObject> brep1_surface_tree = pBrepCache1.SurfaceTree;

            IwTree<IwAObject> brep2_vert_tree = pBrepCache2.VertexTree;
            IwTree<IwAObject> brep2_curves_tree = pBrepCache2.CurveTree;
            IwTree<IwAObject> brep2_surface_tree = pBrepCache2.SurfaceTree;

            // Some actions need to be trimmed surface not plain surface
            {
                // notify operation is not lazy...
                IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
                cpBrep1.GetSurfaces(surfaces);

                int isrf;
                IwSurface surface;
                IwSurfaceCacheRef srfCacheRef;
                for (isrf = 0; isrf < surfaces.Size; isrf++)
                {
                    surface = surfaces[isrf];
                    srfCacheRef = IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface) as IwSurfaceCacheRef;
                    if (srfCacheRef != null)
                    {
                        if (!srfCacheRef.HaveTrimmedSurfaceCache)
                        {
                            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);
                        }
                        else
                        {
                            srfCacheRef.PointTestEnabled = true;
                        }
                    }
                }

                cpBrep2.GetSurfaces(surfaces);

                for (isrf = 0; isrf < surfaces.Size; isrf++)
                {
                    surface = surfaces[isrf];
                    srfCacheRef = IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface) as IwSurfaceCacheRef;
                    if (srfCacheRef != null)
                    {
                        if (!srfCacheRef.HaveTrimmedSurfaceCache)
                        {
                            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);
                        }
                        else
                        {
                            srfCacheRef.PointTestEnabled = true;
                        }
                    }
                }
            }

            // Both b-reps share one solver, so the best-so-far carried across the pairings below
            // keeps pruning every later pairing.
            my_solve_two_trees(pTopSolver, eSolverOperation,
                    brep1_vert_tree, brep1_curves_tree, brep1_surface_tree,
                    brep2_vert_tree, brep2_curves_tree, brep2_surface_tree);
        }

        //	    @func  perform a two brep topology solve - used by lots of solver pair combinations
        public static void my_solve_two_trees(IwTopologySolver rTS, IwSolverOperationType eSolverOperation,
                                         IwTree<IwAObject> pVertTree1, IwTree<IwAObject> pCurveTree1, IwTree<IwAObject> pSurfaceTree1,
                                         IwTree<IwAObject> pVertTree2, IwTree<IwAObject> pCurveTree2, IwTree<IwAObject> pSurfaceTree2)
        {
            // For Normalize only surface pairs are solved. Otherwise every vertex, curve and
            // surface pairing is solved, and the trailing bool on the mixed-type interfaces marks
            // the pairing as having its objects in reversed order.
            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                LocateVertexVertexInterface loc_vv_solve = new LocateVertexVertexInterface(rTS, false);
                rTS.Solve_Objects_Against_Tree(pVertTree1, pVertTree2, loc_vv_solve);

                LocateVertexCurveInterface loc_vc_solve = new LocateVertexCurveInterface(rTS, false);
                rTS.Solve_Objects_Against_Tree(pVertTree1, pCurveTree2, loc_vc_solve);

                LocateVertexCurveInterface loc_cv_solve = new LocateVertexCurveInterface(rTS, true);
                rTS.Solve_Objects_Against_Tree(pCurveTree1, pVertTree2, loc_cv_solve);

                LocateCurveCurvePairInterface loc_cc_solve = new LocateCurveCurvePairInterface(rTS, false);
                rTS.Solve_Objects_Against_Tree(pCurveTree1, pCurveTree2, loc_cc_solve);

                LocateVertexSurfaceInterface loc_vs_solve = new LocateVertexSurfaceInterface(rTS, false);
                rTS.Solve_Objects_Against_Tree(pVertTree1, pSurfaceTree2, loc_vs_solve);

                LocateVertexSurfaceInterface loc_sv_solve = new LocateVertexSurfaceInterface(rTS, true);
                rTS.Solve_Objects_Against_Tree(pSurfaceTree1, pVertTree2, loc_sv_solve);

                LocateCurveSurfacePairInterface loc_cs_solve = new LocateCurveSurfacePairInterface(rTS, false);
                rTS.Solve_Objects_Against_Tree(pCurveTree1, pSurfaceTree2, loc_cs_solve);

                LocateCurveSurfacePairInterface loc_sc_solve = new LocateCurveSurfacePairInterface(rTS, true);
                rTS.Solve_Objects_Against_Tree(pSurfaceTree1, pCurveTree2, loc_sc_solve);
            }

            // The surface-surface pairing always runs last, including for Normalize.
            LocateSurfaceSurfaceInterface loc_ss_solve = new LocateSurfaceSurfaceInterface(rTS, false);
            rTS.Solve_Objects_Against_Tree(pSurfaceTree1, pSurfaceTree2, loc_ss_solve);
        }

        //   GetPointTo... extract point from a minimal solution for interface use

        /// <summary>
        /// Returns the 3D point of the object at position lIndex of a solution, skipping
        /// the parameters that belong to the objects before it.
        /// </summary>
        public static IwVector3d GetPointFromSolution(IwSolution crSolution, int lIndex)
        {
            int ii;
            IwVector3d sPoint;
            int n = 0;
            IwCurve pCurve;         // if the topology is a curve, its pCurve will be found by iteration
            IwAObject pObj;      // each object is one of Vertex, Edge, Face
            // Parameters are packed in object order, one per curve or edge and two per face. With
            // objects (edge, face, curve), lIndex 2 skips 1 + 2 and reads parameter 3.
            for (ii = 0; ii <= lIndex; ++ii)
            {
                pObj = (IwAObject)crSolution.m_apObjects[ii];

                if (ii != lIndex)
                {
                    if (pObj is IwCurve)
                        n++;

                    if (pObj is IwEdge)
                        n++;

                    if (pObj is IwFace)
                        n += 2;
                }

                if (ii == lIndex)
                {
                    // A vertex consumes no parameter and returns its stored point.
                    if (pObj is IwVertex)
                    {
                        return ((IwVertex)pObj).Point;
                    }
                    else if (pObj is IwEdge)
                    {
                        pCurve = ((IwEdge)pObj).Curve;
                        pCurve.EvaluatePoint(crSolution.m_vStart[n], out sPoint);
                        return sPoint;
                    }
                    else if (pObj is IwCurve)
                    {
                        pCurve = (IwCurve)pObj;
                        pCurve.EvaluatePoint(crSolution.m_vStart[n], out sPoint);
                        return sPoint;
                    }
                    else if (pObj is IwFace)
                    {
                        IwSurface pSurface = ((IwFace)pObj).Surface;
                        IwVector2d sUV = new IwVector2d(crSolution.m_vStart[n], crSolution.m_vStart[n + 1]);

                        pSurface.EvaluatePoint(sUV, out sPoint);
                        return sPoint;
                    }
                }
            }

            // This is reached only when the object at lIndex is not a vertex, edge, curve or face.
            // The origin is returned after the message.
            IwAssert.Message(StringTable.GetString(1922));
            return new IwVector3d(0.0, 0.0, 0.0);
        }

        //	ShapePointSolve

        /// <summary>
        /// perform a topology solve against a composite model and a point, use subsumed b-rep trees to test objects if they are available
        /// for logarithmic search.
        /// </summary>
        public static void ShapePointSolve(IwShape cpShape, IwVector3d crPoint,
                                           IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                           double d3dTolerance, double dBestAnswerSoFarSq,
                                           IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.RayFire
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            IwTArray<IwEdge> sEdges = new IwTArray<IwEdge>();
            cpShape.GetEdges(sEdges);

            // create the dirty map here...,
            // then, in the query interface for each thing, only call it if it is
            // in the map (if the map is non-empty) - user has already verified
            // it belongs in there!
            Dictionary<IwAObject, IwAObject> sEdgeMap = new Dictionary<IwAObject, IwAObject>();
            int ii = 0;
            while (ii < sEdges.Size)
            {
                IwEdge pEdge = sEdges[ii];
                sEdgeMap.Add(pEdge, pEdge);
                ++ii;
            }

            rSolutions.ReSet();

            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            pTopSolver.SetTopologyToSolveMap(sEdgeMap);

            // create topology trees...
            IwTree<IwAObject> top1 = new IwTree<IwAObject>(crPoint, 0, new IwAObject());    // into unused tree level 0

            // Unlike the b-rep point solve, vertices and curves are searched before faces here,
            // and each shape tree is used only when it exists.
            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                IwTree<IwAObject> pVtx_tree = cpShape.VertexTree;
                if (pVtx_tree != null)
                {
                    LocatePointsOnVertexInterface loc_vert_solve = new LocatePointsOnVertexInterface(pTopSolver, false);
                    loc_vert_solve.WantTopologyBColl(crPoint);
                    pTopSolver.Solve_Two_Trees(top1, pVtx_tree, loc_vert_solve);
                }

                IwTree<IwAObject> pCur_tree = cpShape.CurveTree;
                if (pCur_tree != null)
                {
                    LocatePointsOnCurveInterface loc_curve_solve = new LocatePointsOnCurveInterface(pTopSolver, false);
                    loc_curve_solve.WantTopologyBColl(crPoint);
                    pTopSolver.Solve_Two_Trees(top1, pCur_tree, loc_curve_solve);
                }
            }

            IwTree<IwAObject> pSrf_tree = cpShape.SurfaceTree;
            if (pSrf_tree != null)
            {
                LocatePointsInSurfaceInterface surf_solve = new LocatePointsInSurfaceInterface(pTopSolver, false);
                surf_solve.WantTopologyBColl(crPoint);
                pTopSolver.Solve_Two_Trees(top1, pSrf_tree, surf_solve);
            }

            // The map is dropped once the searches finish, so any later use of this solver would
            // consider all topology again.
            pTopSolver.m_pSTSMap = null;

            // If normalize - do not return higher dimensional answers - remove them...
            if (rSolutions.Size > 0
                && eSolutionRequested == IwSolutionRequestedType.LowestDimension)
            {
                int lLowestDim = 99999999;
                int ln = 99999999;

                ii = 0;
                while (ii < rSolutions.Size)
                {
                    IwSolution pSol = rSolutions[ii];
                    if (pSol.m_lNumVariables < lLowestDim)
                    {
                        lLowestDim = pSol.m_lNumVariables;
                        ln = ii;
                        if (lLowestDim == 0)
                            break;
                    }
                    ++ii;
                }

                IwSolution solution = rSolutions[ln];
                rSolutions.RemoveAll();
                rSolutions.Add(solution);
            }
        }

        //   ShapePointSolveFacesOnly
        //     doesn't do the operations on vertices and curves

        public static void ShapePointSolveFacesOnly(IwShape cpShape, IwVector3d crPoint,
                                                    IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                                    double d3dTolerance, double dBestAnswerSoFarSq,
                                                    IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.RayFire
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            IwTArray<IwEdge> sEdges = new IwTArray<IwEdge>();
            cpShape.GetEdges(sEdges);
            // A shape with no edges is treated as an error. The empty map built from it would
            // still be non-null.
            if (sEdges.Size == 0)
            {
                // A shape without edges has no faces to solve against.
                IwAssert.Fails();
            }
            // create the dirty map here...,
            // then, in the query interface for each thing, only call it if it is
            // in the map (if the map is non-empty) - user has already verified
            // it belongs in there!
            Dictionary<IwAObject, IwAObject> sEdgeMap = new Dictionary<IwAObject, IwAObject>();
            int ii = 0;
            while (ii < sEdges.Size)
            {
                IwEdge pEdge = sEdges[ii];
                sEdgeMap.Add(pEdge, pEdge);
                ++ii;
            }

            rSolutions.ReSet();

            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            pTopSolver.SetTopologyToSolveMap(sEdgeMap);

            // create topology trees...
            IwTree<IwAObject> top1 = new IwTree<IwAObject>(crPoint, 0, new IwAObject()); // into unused tree level 0
            // The surface tree is used without a null check, unlike ShapePointSolve.
            IwTree<IwAObject> pSrf_tree = cpShape.SurfaceTree;

            LocatePointsInSurfaceInterface surf_solve = new LocatePointsInSurfaceInterface(pTopSolver, false);
            surf_solve.WantTopologyBColl(crPoint);
            pTopSolver.Solve_Two_Trees(top1, pSrf_tree, surf_solve);

            pTopSolver.m_pSTSMap = null;

            // If normalize - do not return higher dimensional answers - remove them...
            if (rSolutions.Size > 0
                && eSolutionRequested == IwSolutionRequestedType.LowestDimension)
            {
                int lLowestDim = 99999999;
                int ln = 99999999;

                ii = 0;
                while (ii < rSolutions.Size)
                {
                    IwSolution pSol = rSolutions[ii];
                    if (pSol.m_lNumVariables < lLowestDim)
                    {
                        lLowestDim = pSol.m_lNumVariables;
                        ln = ii;
                        if (lLowestDim == 0)
                            break;
                    }
                    ++ii;
                }

                IwSolution solution = rSolutions[ln];
                rSolutions.RemoveAll();
                rSolutions.Add(solution);
            }
        }

        //   ShapeCurveSolve
        //	@func perform a shape curve solve - used by lots of solver pair combinations

        /// <summary>
        /// Perform a composite model and a curve solve, used subsumed b-rep trees to test topology objects if such trees are
        /// available to retain logarithmic time.
        /// </summary>
        public static void ShapeCurveSolve(IwShape cpShape, IwCurve crCurve, IwExtent1d crInterval,
                                           IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                           double d3dTolerance, double dBestAnswerSoFarSq,
                                           IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            rSolutions.ReSet();

            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            // If an IwObject has extent, it should be used to do subdivision, instead of a BCE
            // use the ctr of the point bounding box for the search in the tree
            // ...this is in nature equivalent to the results of Normalize of the bbox
            IwExtent3d sCurveExt = new IwExtent3d();
            crCurve.CalculateBoundingBox(crInterval, ref sCurveExt);

            IwTree<IwAObject> top1 = new IwTree<IwAObject>(sCurveExt);
            top1.AddToSpatialTree(sCurveExt, crCurve);  // into unused tree level 0

            if (eSolverOperation != IwSolverOperationType.Normalize)
            {
                IwTree<IwAObject> pVtx_tree = cpShape.VertexTree;
                LocateCurveVertexInterface vert_solve = new LocateCurveVertexInterface(pTopSolver, false);
                vert_solve.WantTopologyBColl(crCurve, crInterval);
                pTopSolver.Solve_Two_Trees(top1, pVtx_tree, vert_solve);
                IwTree<IwAObject> pCur_tree = cpShape.CurveTree;
                LocateCurveCurveInterface curve_solve = new LocateCurveCurveInterface(pTopSolver, false);
                curve_solve.WantTopologyBColl(crCurve, crInterval);
                pTopSolver.Solve_Two_Trees(top1, pCur_tree, curve_solve);
            }

            IwTree<IwAObject> pSrf_tree = cpShape.SurfaceTree;
            LocateCurveSurfaceInterface surf_solve = new LocateCurveSurfaceInterface(pTopSolver, false);
            surf_solve.WantTopologyBColl(crCurve, crInterval);
            pTopSolver.Solve_Two_Trees(top1, pSrf_tree, surf_solve);

            // The following fix is for the signed minimize 3d, we just have one
            // 2D UV 2D operation - {u,v,t} -> {u,v}, so we add another
            // {u,v,t} -> {t} to get the signed minimize 3D...
            if (eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D)
            {
                // need to add the other half of the special case...
                int ii;
                // As in BrepCurveSolve, only the interval start gets the endpoint surface solve.
                for (ii = 0; ii < 1; ii++)
                {

                    double dParam;
                    if (ii == 0)
                        dParam = crInterval.Min;
                    else
                        dParam = crInterval.Max;

                    IwVector3d sEndPoint = new IwVector3d();
                    crCurve.EvaluatePoint(dParam, out sEndPoint);

                    // use the ctr of the point bounding box for the search in the tree
                    // ...this is in nature equivalent to the results of Normalize of the bbox
                    IwTree<IwAObject> ept1 = new IwTree<IwAObject>(sEndPoint, 0, new IwAObject()); // into unused tree level 0

                    LocatePointsInSurfaceInterface surf_ept_solve = new LocatePointsInSurfaceInterface(pTopSolver, false);
                    surf_ept_solve.WantTopologyBColl(sEndPoint);
                    pTopSolver.Solve_Two_Trees(ept1, pSrf_tree, surf_ept_solve);

                    int iSol;
                    for (iSol = 0; iSol < rSolutions.Size; iSol++)
                    {
                        IwSolution pSol = rSolutions[iSol];
                        // edges and point on surfaces only
                        if (pSol.m_lNumObjects == 1 && pSol.m_lNumVariables == 2)
                        {

                            // boost length...
                            pSol.m_lNumObjects = 2;
                            pSol.m_apObjects[1] = pSol.m_apObjects[0];
                            pSol.m_apObjects[0] = crCurve;
                            pSol.m_vStart[2] = pSol.m_vStart[1];
                            pSol.m_vStart[1] = pSol.m_vStart[0];
                            pSol.m_vStart[0] = dParam;
                            pSol.m_lNumVariables = 3;

                            // The solution is written back explicitly. The b-rep version of this
                            // step relies on the element being modified in place.
                            rSolutions[iSol] = pSol;
                        }
                    }
                }
            }
        }

        //   ShapeShapeSolve
        //	@func perform a shape shape topology solve - used by lots of solver pair combinations

        /// <summary>
        /// Perform a topology solver between two composite models, test for all topology solutions maintaining logarithmic time
        /// if the models subsume b-rep topology trees.
        /// </summary>
        public static void ShapeShapeSolve(IwShape cpShape1, IwShape cpShape2,
                                           IwSolverOperationType eSolverOperation, IwSolutionRequestedType eSolutionRequested,
                                           double d3dTolerance, double dBestAnswerSoFarSq,
                                           IwVector3d[] cpOptVectors, IwSolutionArray rSolutions)
        {
            if (eSolverOperation == IwSolverOperationType.Minimize
                || eSolverOperation == IwSolverOperationType.Maximize
                || eSolverOperation == IwSolverOperationType.ProjectedMinimize
                || eSolverOperation == IwSolverOperationType.ProjectedMaximize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize
                || eSolverOperation == IwSolverOperationType.SignedDirectedMinimize3D
                || eSolverOperation == IwSolverOperationType.DirectedMinimize
                || eSolverOperation == IwSolverOperationType.DirectedMaximize
                || eSolverOperation == IwSolverOperationType.Intersect
                || eSolverOperation == IwSolverOperationType.Normalize)
            {
            }
            else
            {
                IwAssert.Fails();
            }

            rSolutions.ReSet();

            IwTopologySolver pTopSolver = new IwTopologySolver(eSolverOperation,
                    eSolutionRequested, d3dTolerance, dBestAnswerSoFarSq, cpOptVectors, rSolutions);

            IwTree<IwAObject> shape1_vert_tree = cpShape1.VertexTree;
            IwTree<IwAObject> shape1_curves_tree = cpShape1.CurveTree;
            IwTree<IwAObject> shape1_surface_tree = cpShape1.SurfaceTree;

            IwTree<IwAObject> shape2_vert_tree = cpShape2.VertexTree;
            IwTree<IwAObject> shape2_curves_tree = cpShape2.CurveTree;
            IwTree<IwAObject> shape2_surface_tree = cpShape2.SurfaceTree;

            // Some actions need to be trimmed surface not plain surface
            {
                // The faces' underlying surfaces are prepared the same way as the b-rep surfaces
                // before the solves start.
                IwTArray<IwFace> face = new IwTArray<IwFace>();
                cpShape1.GetFaces(face);

                int isrf;
                for (isrf = 0; isrf < face.Size; isrf++)
                {
                    IwFace pFace = face[isrf];
                    IwSurface surface = pFace.Surface;
                    IwSurfaceCacheRef srfCacheRef = IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface) as IwSurfaceCacheRef;
                    if (srfCacheRef != null)
                    {
                        if (!srfCacheRef.HaveTrimmedSurfaceCache)
                        {
                            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);
                        }
                        else
                        {
                            srfCacheRef.PointTestEnabled = true;
                        }
                    }
                }

                // GetFaces is called into the same array. Whether it replaces or appends to the
                // first shape's faces depends on GetFaces.
                cpShape2.GetFaces(face);

                for (isrf = 0; isrf < face.Size; isrf++)
                {
                    IwFace pFace = face[isrf];
                    IwSurface surface = pFace.Surface;
                    IwSurfaceCacheRef srfCacheRef = IwCacheMgr.GetObjectCache(IwObjectCacheType.TrimmedSurface, surface) as IwSurfaceCacheRef;
                    if (srfCacheRef != null)
                    {
                        if (!srfCacheRef.HaveTrimmedSurfaceCache)
                        {
                            surface.Notify(IwNotifyOperation.PreEditNotification, null, null);
                        }
                        else
                        {
                            srfCacheRef.PointTestEnabled = true;
                        }
                    }
                }
            }

            my_solve_two_trees(pTopSolver, eSolverOperation,
                    shape1_vert_tree, shape1_curves_tree, shape1_surface_tree,
                    shape2_vert_tree, shape2_curves_tree, shape2_surface_tree);
        }

        //    Designate Objects to be solved

        //   SetTopologyToSolveMap

        public void SetTopologyToSolveMap(Dictionary<IwAObject, IwAObject> sMap)
        {
            m_pSTSMap = sMap;
        }

        private void Solve_Two_Trees(IwTree<IwAObject> crTreeA, IwTree<IwAObject> crTreeB, ArgumentSolverInterface pSrchIF)
        {
            m_pSearchInterface = pSrchIF;

            m_lNumVariables = 0;
            // Both trees and the search interface are replaced on every call. Later local solves
            // use whichever interface was installed last.
            m_apTrees[0] = crTreeA;
            m_apTrees[1] = crTreeB;
            m_lNumTrees = 2;

            // A best-so-far equal to this sentinel means the caller supplied no bound. For a
            // maximize it is reset to 0.0 so that any real distance beats it. Left at the
            // sentinel, MayContainAnswer's Maximize test (dd2 < best) would hold for every box
            // pair and prune them all.
            if (m_dBestAnswerSoFarSq == 1.7976931348623158e+307)
            {
                if (m_eOperationCategory == IwOperationCategory.OperationMaximize)
                {
                    m_dBestAnswerSoFarSq = 0.0;
                }
            }

            IwTreeNode<IwAObject>[] anNewBranch = new IwTreeNode<IwAObject>[2];

            int ii;
            for (ii = 0; ii < m_lNumTrees; ii++)
            {
                // The descent starts from the two root nodes. SolveBranch recurses through
                // AreReadyForLocalSolve, LocalSolve and MayContainAnswer.
                anNewBranch[ii] = m_apTrees[ii].TopNode;
            }

            SolveBranch(anNewBranch);
        }

        private void Solve_Objects_Against_Tree(IwTree<IwAObject> crParent, IwTree<IwAObject> crChild, ArgumentSolverInterface pSrchIF)
        {
            m_pSearchInterface = pSrchIF;
            // Each object of the parent tree is wrapped in its own one-object tree and solved
            // against the whole child tree. The outer loop is linear in the parent's objects,
            // while the child search stays tree-pruned.
            ArrayList objects = crParent.GetObjectList();

            m_lNumVariables = 0;
            // This assignment is repeated by Solve_Two_Trees for each object.
            m_apTrees[1] = crChild;
            m_lNumTrees = 2;

            int jj = 0;
            while (jj < objects.Count)
            {
                IwBoxedNode<IwAObject> bne = objects[jj] as IwBoxedNode<IwAObject>;

                IwTree<IwAObject> parent_tree_cce = new IwTree<IwAObject>(bne.m_sBBox);
                parent_tree_cce.AddToSpatialTree(bne.m_sBBox, bne.m_pObject);

                m_apTrees[0] = parent_tree_cce;

                Solve_Two_Trees(parent_tree_cce, crChild, pSrchIF);

                ++jj;
            }
        }

        public void GetBestAnswerSoFar(double rdBestAnwser, out double rpdBestAnswer)
        {
            // The sentinel is returned whenever no category-specific value applies. For minimize
            // that means nothing better than the sentinel was found. For maximize it means the
            // best is still 0. For Intersect and the other "other" operations it is always
            // returned.
            rpdBestAnswer = 1.7976931348623158e+307;

            if (m_dBestAnswerSoFarSq < 1.7976931348623158e+307 &&
                m_eOperationCategory == IwOperationCategory.OperationMinimize)
            {
                // rdBestAnwser is a by-value parameter, so this assignment is only visible here.
                // The result reaches the caller through rpdBestAnswer alone.
                rdBestAnwser = IwMath.Sqrt(m_dBestAnswerSoFarSq);
                rpdBestAnswer = rdBestAnwser;
            }

            if (m_dBestAnswerSoFarSq > 0 &&
                m_eOperationCategory == IwOperationCategory.OperationMaximize)
            {
                rdBestAnwser = IwMath.Sqrt(m_dBestAnswerSoFarSq);
                rpdBestAnswer = rdBestAnwser;
            }


            if (m_eOperationCategory == IwOperationCategory.OperationSigned)
            {
                // Signed answers are stored as d*|d|, keeping the sign while squaring the
                // magnitude. For example, -3 is stored as -9, and this recovers -sqrt(9) = -3.
                double dDist = IwMath.Sqrt(Math.Abs(m_dBestAnswerSoFarSq));

                if (m_dBestAnswerSoFarSq < 0.0)
                    dDist = -dDist;

                rdBestAnwser = dDist;

                rpdBestAnswer = rdBestAnwser;
            }
        }

        public bool SolveForThisTopology(IwTopology pTopology)
        {
            // A null map means no restriction, so every topology is solved.
            if (m_pSTSMap == null)
            {
                return true;
            }

            // if the object is 'dirty', it is supposed to be updated...
            if (m_pSTSMap.ContainsKey(pTopology))
            {
                return true;
            }

            // else, do not waste time doing solves/intersects with them
            // This topology isn't dirty...
            return false;
        }

        /// <summary>The branches are always ready for a local solve.</summary>
        public override bool AreReadyForLocalSolve(
            IwTreeNode<IwAObject>[] apBranch)
        {
            // No extra readiness condition is applied. Pruning is left entirely to
            // MayContainAnswer and LocalSolve.
            return true;
        }

        /// <summary> This method is a replacement of the IwFace::GetCurves when we are processing 3D projection,
        /// for topology solver. This new method make the locator faster.
        /// The incoming rTrim3DCurves and rTrimUVCurves should be empty when this method is called.
        /// The caller must delete the contents of curves in rTrim3DCurves and rTrimUVCurves.
        /// </summary>
        public static void my_get_face_silhouettes(IwFace pFace, IwVector3d[] cpOptVectors,
                    double d3DTolerance,
                    IwTArray<IwCurve> rTrim3DCurves,
                    IwTArray<IwCurve> rTrimUVCurves)
        {
            IwSurface pSurface = pFace.Surface;

            IwSurfaceCacheRef pSurfaceCacheRef = IwSurface.GetSurfaceCacheRef(pSurface);
            IwAssert.NotNull(pSurfaceCacheRef);

            // true_offset used to determined if the offset() operation is done
            // separately or as an modifier to get the trimmed silhouettes
            bool bTrueOffset = false;

            // Now find the trimmed silhouette, which it might have been cached from previous calculation
            // if it was found, use them else calcuted it, cache them. The error tol for calculation is
            // set to 10*pTopSolver->GetPointTolerance() to improve cache efficiency and accuracy. The angle
            // tol is a constant non-related-to-user-tol. Since the hidden curve can be cached too, we will
            // ask for the the visible curves only.

            double d3DTol = d3DTolerance * 10.0;
            double dAngleTol = 0.3490658503988659;

            // use cached if it exists
            bool bHasCachedCurves = pSurfaceCacheRef.HasCachedCurves(
                                        IwAltSrfCacheType.TrimmedSilhouette,
                                        d3DTol, dAngleTol, cpOptVectors[0], bTrueOffset,
                                        null, null, null,
                                        rTrim3DCurves, rTrimUVCurves);

            if (!bHasCachedCurves)
            {
                // calcualte it on a b-spline copy of the surface
                IwTArray<IwCurve> nppTrimCurves = new IwTArray<IwCurve>(32);
                IwTArray<IwCurve> nppTrimCurvesUV = new IwTArray<IwCurve>(32);

                // The surface is cast to a b-spline surface and copied, so only b-spline faces can
                // reach this path without an invalid cast.
                new IwBSplineSurface((IwBSplineSurface)pSurface).CreateSilhouetteCurves(pFace.UVDomain,
                            cpOptVectors[0], bTrueOffset,
                            d3DTol, dAngleTol, nppTrimCurves, nppTrimCurvesUV);

                // trim silouette by face boundary
                pFace.CreateCurvesByTrimming(d3DTol, nppTrimCurves, nppTrimCurvesUV,
                                        rTrim3DCurves, rTrimUVCurves, false);

                // add the trimmed silhouette to cache
                pSurfaceCacheRef.AddCurvesToCache(IwAltSrfCacheType.TrimmedSilhouette,
                                        d3DTol, dAngleTol, cpOptVectors[0], bTrueOffset, null, null, null,
                                        rTrim3DCurves, rTrimUVCurves);

                // Check that they are stored in the cache
                bHasCachedCurves = pSurfaceCacheRef.HasCachedCurves(IwAltSrfCacheType.TrimmedSilhouette,
                                        d3DTol, dAngleTol, cpOptVectors[0], bTrueOffset, null, null, null,
                                        rTrim3DCurves, rTrimUVCurves);
                if (!bHasCachedCurves)
                    IwAssert.Fails();
            }
        }
    }
}
