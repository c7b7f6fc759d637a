using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    ///  class IwOffsetGeometryCreation
    /// </summary>
    public class IwOffsetGeometryCreation
    {
        protected double m_dOffsetDistance;

        protected double m_dApproximationTol;

        protected double m_dTangencyTolRadians;

        protected bool m_bMakeAnalytics;

        /// <summary>
        /// IwOffsetGeometryCreation Constructor.  
        ///
        /// A class that contains all the methods for just the geometry creation in a vertex offset.
        /// </summary>
        /// <param name="dOffsetDistance">
        /// dOffsetDistance -- Offset distance
        /// </param>
        /// <param name="dApproximationTol">
        /// dApproximationTol -- approximation tolerance
        /// </param>
        public IwOffsetGeometryCreation(double dOffsetDistance, double dApproximationTol)
        {
            m_dOffsetDistance = dOffsetDistance;

            m_dApproximationTol = dApproximationTol;

            m_bMakeAnalytics = true;

            m_dTangencyTolRadians = Math.PI / 90.0;
        }

        /// <returns>
        /// A real number containing the current approximation solving tolerance.
        /// </returns>
        public double GetApproximationTol()
        {
            return m_dApproximationTol;
        }

        /// <returns>
        /// A real number containing the current tangency test tolerance in radians.
        /// </returns>
        public double GetTangencyTolRadians()
        {
            return m_dTangencyTolRadians;
        }

        /// <returns>
        /// A real number containing the current tangency test tolerance in
        /// degrees.
        /// </returns>
        public double GetTangencyTolDegrees()
        {
            return (m_dTangencyTolRadians * 180.0) / Math.PI;
        }

        /// <returns>
        /// A real number containing the current offset distance.
        /// </returns>
        public double GetOffsetDistance()
        {
            return m_dOffsetDistance;
        }

        /// <summary>
        /// Sets the current offset distance.
        /// </summary>
        /// <param name="dOffsetDistance">
        /// dOffsetDistance -- The new offset distance to use.
        /// </param>
        public void SetOffsetDistance(double dOffsetDistance)
        {
            m_dOffsetDistance = dOffsetDistance;
        }

        /// <summary>
        /// Replaces the geometry of a single edgeuse with specified new geometry.
        /// </summary>
        /// <param name="pEdgeuse">
        /// pEdgeuse -- The edgeuse whose geometry is to be replaced.
        /// </param>
        /// <param name="p3DCurve">
        /// p3DCurve -- The new 3d curve for the edgeuse's edge.
        /// </param>
        /// <param name="pUVCurve">
        /// pUVCurve -- The new uv curve for the edgeuse.
        /// </param>
        /// <param name="cpOptOrigEdgeuse">
        /// cpOptOrigEdgeuse -- An optional edgeuse to be used to check the orientation of
        /// the new curve.
        /// </param>
        /// <remarks>
        /// If cpOptOrigEdgeuse is supplied, the orientation of the new curve
        /// will be checked against the edgeuse to insure that is is oriented
        /// consistently.  If it is not, it will be flipped to match.
        ///
        /// If cpOptOrigEdgeuse is not supplied, the caller must insure that
        /// the new curve's orientation is consistent with the orientation
        /// of the edgeuse.
        /// </remarks>
        public void ReplaceEdgeCurves(IwEdgeuse pEdgeuse, IwCurve p3DCurve, IwCurve pUVCurve, IwEdgeuse cpOptOrigEdgeuse)
        {
            IwEdge pEdge = pEdgeuse.Edge;
            if (p3DCurve != null)
            {
                IwCurve pOldCurve = pEdgeuse.Edge.Curve;

                IwVector3d[] adEdgeuseEval = new IwVector3d[2];
                IwVector3d[] adCurveEval = new IwVector3d[2];
                IwVector3d dEdgeuseStart = new IwVector3d();
                IwVector3d dEdgeuseEnd = new IwVector3d();
                IwVector3d dCurveStart = new IwVector3d();
                IwVector3d dCurveEnd = new IwVector3d();

                pOldCurve.EvaluatePoint(pEdge.Interval.Min, out dEdgeuseStart);
                pOldCurve.EvaluatePoint(pEdge.Interval.Max, out dEdgeuseEnd);
                p3DCurve.EvaluatePoint(p3DCurve.NaturalInterval.Min, out dCurveStart);
                p3DCurve.EvaluatePoint(p3DCurve.NaturalInterval.Max, out dCurveEnd);

                // See if any work is needed.
                if (dEdgeuseStart.DistanceBetween(dCurveStart) < pEdge.Tolerance &&
                    dEdgeuseEnd.DistanceBetween(dCurveEnd) < pEdge.Tolerance)
                {
                    p3DCurve.Dispose();
                    pUVCurve.Dispose();
                    return;
                }
                // If the ends match in reversed order, the new curves are still dropped and the
                // edge is left as it was.
                if (dEdgeuseStart.DistanceBetween(dCurveEnd) < pEdge.Tolerance &&
                    dEdgeuseEnd.DistanceBetween(dCurveStart) < pEdge.Tolerance)
                {
                    p3DCurve.Dispose();
                    pUVCurve.Dispose();
                    return;
                }

                // Now check that the derivative is oriented correctly
                int iNumNeg = 0;
                // The tangent directions are sampled at 19 interior points, u = 0.05 .. 0.95, and
                // the number that point against the old edge's direction is counted. A flip needs
                // 10 or more of those, since 20 / 2 is 10.
                int iNumSamples = 20;
                for (int i = 1; i < iNumSamples; ++i)
                {
                    double u = i * 1.0 / iNumSamples;
                    // evaluate the edge
                    pOldCurve.Evaluate(pEdge.Interval.Evaluate(u), 1, true, adEdgeuseEval);

                    if (cpOptOrigEdgeuse != null)
                    {
                        IwEdge cpOrigEdge = cpOptOrigEdgeuse.Edge;
                        cpOrigEdge.Curve.Evaluate(cpOrigEdge.Interval.Evaluate(u), 1, true, adEdgeuseEval);
                    }

                    // now get the closest point to the original new trim curve
                    IwExtent1d uiNewCurveDomain = p3DCurve.NaturalInterval;
                    IwSolutionArray SolnArray = IwSolutionArray.RecycleSolution();
                    try
                    {
                        p3DCurve.GlobalPointSolve(uiNewCurveDomain, IwSolverOperationType.Minimize, adEdgeuseEval[0], pEdge.Tolerance, null,
                            null, IwSolutionRequestedType.Single, SolnArray);
                        // If the closest-point solve finds nothing, the midpoint of the new curve
                        // is used as the comparison parameter.
                        double dParamOnNewCurve = uiNewCurveDomain.Evaluate(0.5);
                        if (SolnArray.Size > 0)
                        {
                            IwSolution pSoln = SolnArray[0];
                            dParamOnNewCurve = pSoln.m_vStart[0];
                        }
                        p3DCurve.Evaluate(dParamOnNewCurve, 1, true, adCurveEval);
                        if (adEdgeuseEval[1].Dot(adCurveEval[1]) < 0.0)
                            iNumNeg++;
                    } finally
                    {
                        // The solution array is taken from a pool and must be returned even when
                        // the solve throws.
                        IwSolutionArray.RecycleSolution(SolnArray);
                    }
                }
                // The 3D and uv curves are reversed together, so they stay consistently
                // parameterized with each other.
                if (iNumNeg >= (iNumSamples / 2))
                {
                    // flip it
                    IwExtent1d iwParameterization = p3DCurve.NaturalInterval, dummy = new IwExtent1d();
                    p3DCurve.ReverseParameterization(iwParameterization, ref dummy);
                    IwExtent1d uiUVCurveDomain = pUVCurve.NaturalInterval;
                    pUVCurve.ReverseParameterization(uiUVCurveDomain, ref dummy);
                }

                // The old curve is disposed only when this edge owns it. Otherwise the owner is
                // cast to IwCEdge, and the edge is detached from it instead.
                if (pOldCurve.Owner == pEdge) // if pEdge owns the old curve, just muck with it
                {
                    pOldCurve.Dispose();
                }
                else // otherwise, we need to do some work
                {
                    // If pOldCurve is not owned by pEdge, then it must be owned by a cedge
                    // that contains the edge, pEdge, in it's list of owners...
                    IwCEdge pCOwner = (IwCEdge)pOldCurve.Owner;
                    IwAssert.NotNull(pCOwner);
                    // remove the edge from the owner's edge list...
                    pCOwner.RemoveEdge(pEdge);
                }

                // The new curve becomes the edge curve, and the edge interval is set to the
                // curve's natural interval. So both must be set after any reversal above.
                pEdge.Curve = p3DCurve; // add the tighter fitted curve into the edge.
                // set the owner to the new curve
                p3DCurve.SetOwner(pEdge);
                // update the edge interval as well.
                pEdge.Interval = p3DCurve.NaturalInterval;
            }

            // Now, replace the old uv trim curve in the edgeuse with the tighter fitted one
            pEdgeuse.SetUVTrimCurve(pUVCurve, pEdge.Tolerance);

            if (p3DCurve != null)
            {
                // recompute vertex locations
                IwVertex pStartVertex = pEdgeuse.Vertexuse.Vertex;
                IwVector3d dEnd;
                IwStatus pStat = pEdgeuse.NormalizedEvaluate(0.0, false, out dEnd);
                pStartVertex.Point = dEnd;

                IwVertex pEndVertex = pEdgeuse.Mate.Vertexuse.Vertex;
                pStat = pEdgeuse.NormalizedEvaluate(1.0, false, out dEnd);
                pEndVertex.Point = dEnd;
            }
        } // end Method ReplaceEdgeCurves( )

        /// <summary>
        /// Make the two edgeuses pEdgeuse and pOtherEdgeuse from the original
        /// brep have common edges.
        /// We assume that the orientation of the pointer parameters are set up right.  
        ///
        /// Inputs:  cpOffsetExecutive -- the offset executive class holding 
        ///                               the status of the offset operation.   Its use
        ///                               here is to get extended surfaces.
        ///
        ///         pEdgeuse -- one edgeuse from the original edge.
        ///         pOtherEdgeuse -- other edgeuse from the original edge.
        ///         [pOffsetEdgeuse] -- One offset edgeuse from the original edge. -- this
        ///                             is the edgeuse to make common with pOtherOffsetEdgeuse.
        ///         [pOtherOffsetEdgeuse] -- The other offset edgeuse from the original edge.
        ///                             -- this is the edgeuse to make common with
        ///                             pOffsetEdgeuse.
        /// </summary>
        public void MateEdges(IwOffsetExecutive cpOffsetExecutive, IwEdgeuse pEdgeuse, IwEdgeuse pOtherEdgeuse,
            IwEdgeuse pOffsetEdgeuse, IwEdgeuse pOtherOffsetEdgeuse)
        {
            IwExtent2d uiFirstDomain = new IwExtent2d(), uiNewSurfaceDomain = new IwExtent2d();

            IwAssert.NotNull(pOffsetEdgeuse);
            IwSurface pSurface;
            cpOffsetExecutive.GetCreateExtendedSurface(pOffsetEdgeuse.Face.Surface, ref uiFirstDomain, out pSurface);

            IwAssert.NotNull(pOtherOffsetEdgeuse);
            IwSurface pNewSurface;
            cpOffsetExecutive.GetCreateExtendedSurface(pOtherOffsetEdgeuse.Face.Surface, ref uiNewSurfaceDomain, out pNewSurface);

            // Intersection branches meeting at under 10 degrees are passed as the minimum angle to
            // the surface intersector.
            double dMinAngle = 10.0 * Math.PI / 180.0;

            IwTArray<IwCurve> arrSurfInt3DCurves = new IwTArray<IwCurve>();
            IwTArray<IwCurve> arrSurfIntUVCurves1 = new IwTArray<IwCurve>();
            IwTArray<IwCurve> arrSurfIntUVCurves2 = new IwTArray<IwCurve>();

            // now intersect the two
            bool[] bDomainFlags = { true, true };
            pSurface.GlobalSurfaceIntersect(
                uiFirstDomain, pNewSurface, uiNewSurfaceDomain,
                bDomainFlags, (pEdgeuse.Edge.Brep.Tolerance / 4.0), dMinAngle,
                arrSurfInt3DCurves, arrSurfIntUVCurves1, arrSurfIntUVCurves2,
                null, null);

            IwCurve pBestCurve = null;
            IwBSplineCurve pBestUVCurveOnSurface1 = null;
            IwBSplineCurve pBestUVCurveOnSurface2 = null;
            double dBestDist = 1.7976931348623158e+307;
            // 99999 is a sentinel meaning no accepted curve has been found yet.
            int iIndex = 99999;
            IwExtent1d uiBest = new IwExtent1d();

            for (int iSolnCnt = 0; iSolnCnt < arrSurfInt3DCurves.Size; iSolnCnt++)
            {
                if (arrSurfIntUVCurves1[iSolnCnt] == null)
                {
                    IwAssert.Fails();
                }
                if (arrSurfIntUVCurves2[iSolnCnt] == null)
                {
                    IwAssert.Fails();
                }
                IwBSplineCurve pTempCurve =
                    (IwBSplineCurve)arrSurfIntUVCurves1[iSolnCnt];
                IwAssert.NotNull(pTempCurve);
                IwBSplineCurve pOtherTempCurve =
                    (IwBSplineCurve)arrSurfIntUVCurves2[iSolnCnt];
                IwAssert.NotNull(pOtherTempCurve);
                IwCurve pTemp3DCurve = arrSurfInt3DCurves[iSolnCnt];
                bool bGoodCurve;
                IwExtent1d uiBestInt = new IwExtent1d();  // Will be returned to us in index space on the 3D curve.
                TrimExtendedEdge(cpOffsetExecutive, pEdgeuse, pOtherEdgeuse, pOffsetEdgeuse, pOtherOffsetEdgeuse,
                                          pTemp3DCurve, pTempCurve, pOtherTempCurve, out bGoodCurve, ref uiBestInt);
                if (bGoodCurve)
                {
                    // Since we have trimmed the edge, maybe it isn't the closest one to 
                    // the offset edge anymore... (closest is best).
                    if (arrSurfInt3DCurves.Size > 1)
                    {
                        IwVector3d dMid;
                        pTemp3DCurve.EvaluatePoint(uiBestInt.Evaluate(0.5), out dMid);
                        IwVector3d dOffsetMid;
                        IwStatus pStat = pEdgeuse.Mate.Mate.NormalizedEvaluate(0.5, false, out dOffsetMid);
                        double dDist = dMid.DistanceBetween(dOffsetMid);
                        if (dDist < dBestDist)
                        {
                            iIndex = iSolnCnt;
                            dBestDist = dDist;
                            uiBest = uiBestInt;
                        }
                    } else
                    {
                        uiBest = uiBestInt;
                        iIndex = 0;
                    }
                }
            }
            if (iIndex < 99999) // we found one
            {
                // Take the best one
                pBestCurve = arrSurfInt3DCurves[iIndex];
                // The chosen curves are removed from the arrays, so the arrays no longer hold the
                // curves that are handed on to the edges.
                arrSurfInt3DCurves.RemoveAt(iIndex, 1);
                pBestUVCurveOnSurface1 = (IwBSplineCurve)arrSurfIntUVCurves1[iIndex];
                IwAssert.NotNull(pBestUVCurveOnSurface1);
                arrSurfIntUVCurves1.RemoveAt(iIndex, 1);
                pBestUVCurveOnSurface2 = (IwBSplineCurve)arrSurfIntUVCurves2[iIndex];
                IwAssert.NotNull(pBestUVCurveOnSurface2);
                arrSurfIntUVCurves2.RemoveAt(iIndex, 1);

                // Trim them...
                pBestCurve.Trim(ref uiBest);
                pBestUVCurveOnSurface1.Trim(ref uiBest);
                pBestUVCurveOnSurface2.Trim(ref uiBest);
            }

            if (pBestCurve == null)
            {
                IwAssert.Fails();
            }
            IwCurve pOtherTrimmedCurve;
            // Each edge is given its own curve. The second edgeuse gets a copy, because
            // ReplaceEdgeCurves makes the edge own or dispose the curve.
            pBestCurve.Copy(out pOtherTrimmedCurve);

            ReplaceEdgeCurves(pOffsetEdgeuse, pBestCurve, pBestUVCurveOnSurface1, pEdgeuse);
            ReplaceEdgeCurves(pOtherOffsetEdgeuse, pOtherTrimmedCurve, pBestUVCurveOnSurface2, pOtherEdgeuse);

        } // end Method MateEdges( )


        /// <summary>
        /// SetMakeAnalytics - Call this method to tell the offset class that you
        /// want to have any analytic face surfaces come out analytic.   This is
        /// the default case.
        /// </summary>
        /// <param name="bMakeAnalytics"></param>
        public void SetMakeAnalytics(bool bMakeAnalytics)
        {
            m_bMakeAnalytics = bMakeAnalytics;
        }

        /// <summary>
        /// UpdateFaceSurfaceDomain - This method updates a face surface to have the
        /// correct domain box and appropriate new geometry after processing the offset
        /// of an edge.
        /// </summary>
        /// <param name="pFace"></param>
        /// <param name="pExtendedSurface"></param>
        public void UpdateFaceSurfaceDomain(IwFace pFace, IwSurface pExtendedSurface)
        {
            IwExtent2d uiTrimDomain= new IwExtent2d();
            pFace.CalculateUVDomainFromTrimCurves(ref uiTrimDomain);
            IwExtent2d uiOrigSurfDomain = pFace.Surface.NaturalUVDomain;

            IwVector2d dMin = uiTrimDomain.Min;
            IwVector2d dMax = uiTrimDomain.Max;

            // take care of roundoff incase we are at the boundary...
            if (Math.Abs(uiTrimDomain.Min.x - uiOrigSurfDomain.Min.x) < 1.0e-12) // double precision epsilon
                dMin.x = uiOrigSurfDomain.Min.x;
            if (Math.Abs(uiTrimDomain.Min.y - uiOrigSurfDomain.Min.y) < 1.0e-12) // double precision epsilon
                dMin.y = uiOrigSurfDomain.Min.y;
            if (Math.Abs(uiTrimDomain.Max.x - uiOrigSurfDomain.Max.x) < 1.0e-12) // double precision epsilon
                dMax.x = uiOrigSurfDomain.Max.x;
            if (Math.Abs(uiTrimDomain.Max.y - uiOrigSurfDomain.Max.y) < 1.0e-12) // double precision epsilon
                dMax.y = uiOrigSurfDomain.Max.y;

            IwExtent2d uiNewDomain = new IwExtent2d(dMin, dMax);

            pFace.UVDomain = uiNewDomain;
            if (uiNewDomain.IsContainedBy(uiOrigSurfDomain))
            {
                return;  // No work needed
            }

            IwSurface pTempSurface;
            // A copy is handed to ReplaceSurface, so the shared extended surface stays owned by
            // the caller.
            pExtendedSurface.Copy(out pTempSurface);
            IwAssert.NotNull(pTempSurface);
            pFace.Brep.ReplaceSurface(pFace, pTempSurface, false, null, false,
                true, true);
        }

        /// <summary>
        /// VertexOffset - This method computes the surface created at a vertex
        /// surface offset operation.
        /// </summary>
        /// <param name="pOriginalVertex">
        /// pOriginalVertex -- The original brep's vertex at which we are computing the new surface created by the offset.
        /// </param>
        /// <param name="rBoundingEdges">
        /// rBoundingEdges -- The edges in the original brep that resulted in a non-planar offset face sector.  There
        /// cannot be any NULL pointers in this list.
        /// </param>
        /// <param name="r3DTrimmingCurves">
        /// r3DTrimmingCurves -- The list of 3D trimming curves for the new vertex offset surface.
        /// Note that this method never returns any 2d trimming curves -- that is left to the calling method.
        /// </param>
        /// <param name="rOrients">
        /// rOrients -- The list of orientations for the 3D base trimming curves.
        /// </param>
        /// <param name="rpNewSurface">
        /// rpNewSurface -- The new surface that is offset from the original at a vertex.
        /// </param>
        public virtual void VertexOffset(IwVertex pOriginalVertex, IwTArray<IwEdge> rBoundingEdges,
                                      IwTArray<IwCurve> r3DTrimmingCurves, IwTArray<IwOrientationType> rOrients,
                                      IwSurface rpNewSurface)
        {
            rpNewSurface = null;
            r3DTrimmingCurves.ReSet();
            rOrients.ReSet();

            IwAssert.NotNull(pOriginalVertex);
            double dApproxTol = pOriginalVertex.Brep.Tolerance;

            IwTArray<IwBSplineCurve> m_rg3DBoundingEdges = new IwTArray<IwBSplineCurve>();

            // seam edges case - if the one bounding edge is the seam ==> return;
            if (rBoundingEdges.Size == 1)
            {
                IwEdge pEdge = rBoundingEdges[0];
                var arrFaces = new IwTArray<IwFace>(16);
                pEdge.GetFaces(arrFaces);
                IwFace pFace = arrFaces[0];

                if (pEdge.IsSeam(pFace.Surface, true))
                    return;
            }

            // Another special case - two coincident bounding edges
            if (rBoundingEdges.Size == 2)
            {
                IwCurve pFirst = rBoundingEdges[0].Curve;
                IwCurve pSecond = rBoundingEdges[1].Curve;

                double dMaxDist;
                double dMinParam = rBoundingEdges[1].Interval.Min;
                double dMaxParam = rBoundingEdges[1].Interval.Max;
                pFirst.CurveMaxDistanceBetween(rBoundingEdges[0].Interval,
                    pSecond, dMinParam,
                    dMaxParam, 10, dApproxTol,
                    out dMaxDist);
                if (dMaxDist < dApproxTol)
                {
                    return;  // no work to do - these edges are not on a non-planar face !
                }
                pFirst.CurveMaxDistanceBetween(rBoundingEdges[0].Interval,
                    pSecond, dMaxParam,
                    dMinParam, 10, dApproxTol,
                    out dMaxDist);
                if (dMaxDist < dApproxTol)
                {
                    return;  // no work to do - these edges are not on a non-planar face !
                }
            }

            // Anything but three bounding edges at a non-lamina vertex becomes a surface of revolution
            if (rBoundingEdges.Size != 3 || pOriginalVertex.IsLaminaVertex())
            {
                IwBSplineCurve pArcCurve = null;
                IwAxis2Placement Axis = new IwAxis2Placement(false);
                Axis.Translate(pOriginalVertex.Point);

                if (rBoundingEdges.Size == 1)
                {
                    IwBSplineCurve pEdgeCurve =
                        (IwBSplineCurve)rBoundingEdges[0].Curve;

                    // A special case, a single edge is pointing to itself!
                    if (pEdgeCurve.IsClosed(rBoundingEdges[0].Interval))
                    {
                        // Is it an arc?  If it is, offset by a sphere centered at its center
                        IwAxis2Placement ArcAxis = new IwAxis2Placement(false);
                        if (pEdgeCurve.IsArc(10, dApproxTol,
                                         ref ArcAxis, out double dUStart, out double dUEnd, out double dArcAngle))
                        {
                            IwVector3d vArcZAxis = ArcAxis.ZAxis;
                            IwVector3d vArcLocation = pOriginalVertex.Point; // pointing to the location
                            IwVector3d vArcCenter = ArcAxis.Origin - vArcLocation;

                            // The arc axis is flipped to point from the vertex toward the arc
                            // centre, so the arc built below bends toward the centre.
                            if (vArcCenter.Dot(vArcZAxis) < 0.0)
                                vArcZAxis = -vArcZAxis; // flip the vector...

                            IwVector3d dPointOnArc = new IwVector3d();
                            pEdgeCurve.EvaluatePoint(pEdgeCurve.NaturalInterval.Min, out dPointOnArc);

                            IwVector3d vSecondPoint = vArcLocation + m_dOffsetDistance * vArcZAxis;
                            IwBSplineCurve.CreateArcFromPoints(
                                3,  //iDimension
                                vArcLocation,   //First
                                dPointOnArc,    //Second
                                vSecondPoint,   //Third
                                IwNurbCircleParam.Quadric, //eParam
                                out pArcCurve);
                        }

                        // Rotate the axis to be consistent with the arc's axis
                        Axis.SetCanonical(Axis.Origin, ArcAxis.ZAxis, ArcAxis.XAxis);
                    }
                }

                IwBSplineSurface pResultSurf;
                if (pArcCurve == null)
                {
                    IwBSplineCurve.CreateCircleSegment(
                        3, Axis, m_dOffsetDistance, 0.0, 180.0,
                        IwNurbCircleParam.Quadric,  // eParam
                        out pArcCurve, null);
                    IwBSplineSurface.CreateSurfOfRevolution(
                        pArcCurve, Axis.Origin,
                        Axis.XAxis, 180.0,
                        out pResultSurf,
                        false);  // no check
                } else // simple closed revolution only one bounding edge...
                {
                    IwBSplineSurface.CreateSurfOfRevolution(
                        pArcCurve,
                        Axis.Origin, Axis.XAxis, 360.0,
                        out pResultSurf, false);  // no check
                }
                rpNewSurface = pResultSurf;
                return;
            }

            IwTArray<IwBSplineCurve> arrSliceCurves = new IwTArray<IwBSplineCurve>();

            // Now, copy the curves over to the tarray
            for (int iEdgeCnt = 0; iEdgeCnt < rBoundingEdges.Size; iEdgeCnt++)
            {
                IwBSplineCurve pCircArcCurve = (IwBSplineCurve)rBoundingEdges[iEdgeCnt].Curve;
                IwAssert.NotNull(pCircArcCurve);
                arrSliceCurves.Add(pCircArcCurve);
            }

            // This is always true here, because the path above returns unless there are exactly
            // three edges.
            if (arrSliceCurves.Size == 3)
            {
                // One arc and two lines make a planar sector bounded by the arc and its center
                IwBSplineCurve pBCurve = null;
                IwBSplineCurve[] arrLineCurves = new IwBSplineCurve[3];
                int iLinesFound = 0;
                IwAxis2Placement ArcAxis = new IwAxis2Placement(false);
                for (int jCurvCnt = 0; jCurvCnt < arrSliceCurves.Size; ++jCurvCnt)
                {
                    IwBSplineCurve iwCurv = arrSliceCurves[jCurvCnt];
                    IwVector3d dVec1 = new IwVector3d(), dVec2 = new IwVector3d();
                    if (iwCurv.IsArc(10, dApproxTol, ref ArcAxis,
                                     out double _, out double _, out double _))
                    {
                        pBCurve = iwCurv;
                    }
                    if (iwCurv.IsLine(10, dApproxTol, out dVec1, out dVec2))
                    {
                        arrLineCurves[iLinesFound] = iwCurv;
                        iLinesFound++;
                    }
                }
                // One arc and exactly two lines give a planar sector: the arc is ruled to a
                // degenerate point curve at the arc centre.
                if (pBCurve != null && iLinesFound == 2)
                {
                    IwBSplineCurve.CreateDegenerateCurve(3,
                        ArcAxis.Origin,
                        out IwBSplineCurve pPointCurve);

                    IwBSplineSurface.CreateTrimmedPlaneFromRuled(
                        pBCurve,
                        pPointCurve,
                        r3DTrimmingCurves,
                        rOrients,
                        out IwBSplineSurface pPlane);
                    IwAssert.NotNull(pPlane);
                    rpNewSurface = pPlane;
                    return;
                }

                // The approximation tolerance is reused as the arc-detection tolerance here. Any
                // non-arc curve at this stage asserts.
                double dAngularTolerance = GetApproximationTol();
                IwVector3d[] pArcCenterArray = new IwVector3d[3];
                IwVector3d[] pArcNormalArray = new IwVector3d[3];

                for (int curveInd = 0; curveInd < arrSliceCurves.Size; curveInd++)
                {
                    IwBSplineCurve pCurve = arrSliceCurves[curveInd];
                    IwAxis2Placement EndAxis = new IwAxis2Placement(false);
                    double dUStart;
                    double dUEnd;
                    double dCurveArcAngle;

                    if (!pCurve.IsArc(10, dAngularTolerance, ref EndAxis, out dUStart, out dUEnd, out dCurveArcAngle))
                    {
                        IwAssert.Fails();
                    }
                    int iNextCurveIndex = (curveInd + 1) % arrSliceCurves.Size;
                    IwBSplineCurve pNextCurve = arrSliceCurves[iNextCurveIndex];
                    IwVector3d dMidPt = new IwVector3d();
                    var interval = pNextCurve.NaturalInterval;
                    pNextCurve.EvaluatePoint(interval.Evaluate(0.5), out dMidPt);

                    pArcCenterArray[curveInd] = EndAxis.Origin;
                    pArcNormalArray[curveInd] = EndAxis.ZAxis;

                    // Now, make sure the arcs are all positively oriented
                    IwVector3d vNormal = pArcCenterArray[curveInd] - dMidPt;
                    if (vNormal.Dot(pArcNormalArray[curveInd]) < 0)
                        pArcNormalArray[curveInd] = -pArcNormalArray[curveInd];
                }

                // now, check if each arc is a subset of another arc
                for (int iInd = 0; iInd < arrSliceCurves.Size; iInd++)
                {
                    IwBSplineCurve pCurve = arrSliceCurves[iInd];
                    IwVector3d dCurveStart = new IwVector3d();
                    IwVector3d dCurveEnd = new IwVector3d();
                    pCurve.GetEnds(out dCurveStart, out dCurveEnd);

                    // Scan all of the other arcs and see if curve is a subset
                    for (int j = 0; j < arrSliceCurves.Size; j++)
                    {
                        if (j != iInd)
                        {
                            // Check for same start and end. 

                            IwVector3d dMapCurveStart = new IwVector3d();
                            IwVector3d dMapCurveEnd = new IwVector3d();
                            IwGeometryUtilities.PointProjectToPlane(dCurveStart, pArcCenterArray[j], pArcNormalArray[j], out dMapCurveStart);
                            double dStartDist = dMapCurveStart.DistanceBetween(dCurveStart);

                            IwGeometryUtilities.PointProjectToPlane(dCurveEnd, pArcCenterArray[j], pArcNormalArray[j], out dMapCurveEnd);
                            double dEndDist = dMapCurveEnd.DistanceBetween(dCurveEnd);
                            // When both ends of arc iInd lie off arc j's plane by more than the
                            // tolerance, arc iInd is rebuilt. Its ends become the points where its
                            // circle meets the planes of arc j and the next other arc. For
                            // example, with iInd 1 and j 0, the next one is 2; with iInd 1 and j
                            // 2, the next one is 0.
                            if ((dStartDist > dApproxTol) && (dEndDist > dApproxTol))
                            {
                                // Create a new curve in the middle between the j and the (j+1) % numArcs
                                int iNextOne = (j + 1) % 3;
                                if (iNextOne == iInd)
                                    iNextOne = (iNextOne + 1) % 3;

                                IwAxis2Placement EndAxis = new IwAxis2Placement(false);
                                pCurve.IsArc(10, dApproxTol, ref EndAxis,
                                             out double dUStart, out double dUEnd, out double dCurveArcAngle);

                                IwVector3d dCurveArcMidPt = new IwVector3d();
                                pCurve.EvaluatePoint(pCurve.NaturalInterval.Evaluate(0.5), out dCurveArcMidPt);

                                // We do a plane-sphere intersection to find the points where the sphere we 
                                // are trying to reconstruct cross...

                                // Do the two intersections and take the closest one to mid point of the existing curve
                                IwVector3d dCurveArcFirstEnd = new IwVector3d();
                                IwVector3d[] adPlaneSoln = new IwVector3d[2];
                                double dMinDist = 1.7976931348623158e+307;

                                IwGeometryUtilities.CirclePlaneIntersect(dApproxTol,
                                                                         dCurveArcAngle,
                                                                         EndAxis.Origin,
                                                                         EndAxis.ZAxis,
                                                                         pArcCenterArray[j],
                                                                         pArcNormalArray[j],
                                                                         out int iNumSolutions,
                                                                         ref adPlaneSoln);

                                // Three solutions are treated as a failure: the circle lies in the
                                // plane, so there is no discrete end point.
                                if (iNumSolutions == 3)
                                {
                                    IwAssert.Fails();
                                }
                                for (int iReal = 0; iReal < iNumSolutions; iReal++)
                                {
                                    double dDist = adPlaneSoln[iReal].DistanceBetween(dCurveArcMidPt);
                                    if (dDist < dMinDist)
                                    {
                                        dMinDist = dDist;
                                        dCurveArcFirstEnd = adPlaneSoln[iReal];
                                    }
                                }
                                // Another sanity check..  
                                if (dMinDist > (dCurveArcAngle * 10.0))
                                {
                                    IwAssert.Fails();
                                }

                                IwVector3d dCurveArcSecondEnd = new IwVector3d();
                                // Do the two intersections and take the closest one to mid point of the existing curve
                                IwVector3d[] adPlaneSecondSoln = new IwVector3d[2];
                                double dSecondMinDist = 1.7976931348623158e+307;
                                IwGeometryUtilities.CirclePlaneIntersect(dApproxTol,
                                                                         dCurveArcAngle,
                                                                         EndAxis.Origin,
                                                                         EndAxis.ZAxis,
                                                                         pArcCenterArray[iNextOne],
                                                                         pArcNormalArray[iNextOne],
                                                                         out int iNumSolutionsOther,
                                                                         ref adPlaneSecondSoln);
                                if (iNumSolutionsOther == 3)
                                {
                                    IwAssert.Fails();
                                }
                                for (int iReal = 0; iReal < iNumSolutionsOther; iReal++)
                                {
                                    double dDist = adPlaneSecondSoln[iReal].DistanceBetween(dCurveArcMidPt);
                                    if (dDist < dSecondMinDist)
                                    {
                                        dSecondMinDist = dDist;
                                        dCurveArcSecondEnd = adPlaneSecondSoln[iReal];
                                    }
                                }
                                if (dSecondMinDist > (dCurveArcAngle * 10.0))
                                {
                                    IwAssert.Fails();
                                }
                                // Now create the curve...
                                IwBSplineCurve.CreateArcFromPoints(
                                    3, // 3d
                                    pArcCenterArray[0], // center
                                    dCurveArcFirstEnd, // start
                                    dCurveArcSecondEnd, // end
                                    IwNurbCircleParam.Quadric, // parameterization
                                    out IwBSplineCurve pNewCurve);
                                m_rg3DBoundingEdges.Add(pNewCurve);
                                arrSliceCurves[iInd] = pNewCurve;
                            }
                        }
                    }
                }
            }

            // Build the sphere from the bounding arcs
            IwTArray<IwCurve> arrTrimCurves = new IwTArray<IwCurve>();
            IwBSplineSurface.CreateSphereFromArcs(arrSliceCurves, dApproxTol, arrTrimCurves, rOrients,
                                                  out IwBSplineSurface pSphere);
            IwAssert.NotNull(pSphere);
            rpNewSurface = pSphere;

            // don't forget to stick the curves into out output parameter...
            for (int iLoop = 0; iLoop < arrTrimCurves.Size; iLoop++)
            {
                IwBSplineCurve pCurveCopy = new IwBSplineCurve((IwBSplineCurve)arrTrimCurves[iLoop]);
                r3DTrimmingCurves.Add(pCurveCopy);
            }
        }

        /// <summary>
        /// EdgeuseOffset - This method does the basic work to create the surface that
        /// bounds the offset at what was an edge of the faces in the face sector.
        /// </summary>
        /// <param name="cpOffsetExecutive">
        /// cpOffsetExecutive -- The case class that is operating on the brep as a whole, used to get certain
        /// information about the operation's global state.
        /// </param>
        /// <param name="cpOriginalEdgeuse">
        /// cpOriginalEdgeuse -- One edgeuse of the original edge.
        /// </param>
        /// <param name="cpOtherOriginalEdgeuse">
        /// cpOtherOriginalEdgeuse -- The other edgeuse of the original edge.
        /// </param>
        /// <param name="cpOffsetEdgeuse">
        /// cpOffsetEdgeuse -- The offset edgeuse for cpOriginalEdgeuse.
        ///
        /// The offset edge uses may be null if this edge has not been 'paired'.
        /// </param>
        /// <param name="cpOtherOffsetEdgeuse">
        /// cpOtherOffsetEdgeuse -- The offset edgeuse for cpOtherOriginalEdgeuse.
        ///
        /// The offset edge uses may be null if this edge has not been 'paired'.
        /// </param>
        /// <param name="rpNewSurface">
        /// rpNewSurface -- The new surface created between the offset curves hanging
        /// off the edge being offset.
        /// </param>
        /// <param name="r3DTrimmingCurves"> -- The list of 3d base trim curves returned by this method.
        /// </param>
        /// <param name="rTrimOrientations"> -- The list of trim orientations returned by this method.
        /// </param>
        /// <param name="rSelfIntersections"> -- The results of self intersecting the surface created by
        /// this class's method... If no self intersections are found, then this data
        /// structure has no data in it...
        /// </param>
        public virtual void EdgeuseOffset(IwOffsetExecutive cpOffsetExecutive, IwEdgeuse cpOriginalEdgeuse,
            IwEdgeuse cpOtherOriginalEdgeuse, IwEdgeuse cpOffsetEdgeuse, IwEdgeuse cpOtherOffsetEdgeuse,
            out IwSurface rpNewSurface, IwTArray<IwCurve> r3DTrimmingCurves, IwTArray<IwOrientationType> rTrimOrientations,
            IwSSIData rSelfIntersections)
        {
            rpNewSurface = null;
            rSelfIntersections.m_v3DCurves.ReSet();
            rSelfIntersections.m_vUVCurves1.ReSet();
            rSelfIntersections.m_vUVCurves2.ReSet();
            rSelfIntersections.m_vCurveTypes.ReSet();
            rSelfIntersections.m_vDeviations.ReSet();

            // When convex edges are extended, the offset edges are built from
            // the extended neighbouring surfaces.
            if (cpOffsetExecutive.ExtendConvexEdgesFlag)
            {
                double dTanCheck = cpOffsetExecutive.TangencyTolDegrees;
                if (cpOriginalEdgeuse.Edge.IsLamina() || cpOriginalEdgeuse.IsTangentSector(dTanCheck))
                    try
                    {
                        ExtendTrimEdges(cpOffsetExecutive, cpOriginalEdgeuse,
                            cpOtherOriginalEdgeuse, cpOffsetEdgeuse, cpOtherOffsetEdgeuse);
                    } catch
                    {
                        IwAssert.Warning(LocalizationResources.Resources.ENOMEM_EXTENDEDEDGEPROCESS_IDGENOPM_E + ".");
                    }
                else
                {
                    try
                    {
                        MateEdges(cpOffsetExecutive, cpOriginalEdgeuse,
                            cpOtherOriginalEdgeuse, cpOffsetEdgeuse, cpOtherOffsetEdgeuse);
                    } catch
                    {
                        IwAssert.Warning(LocalizationResources.Resources.ENOMEM_MATEDEDGEPROCESS_IDGENOPM + ".");
                    }
                }
                return;
            }
 
            // A pair of radial edgeuses that is not a convex sector needs no bridge. A tangent
            // sector is also checked for gaps between the two offset edges, at 10 samples.
            if (cpOriginalEdgeuse.Radial == cpOtherOriginalEdgeuse)
            {
                if (!cpOriginalEdgeuse.IsConvexRadialSector(10, false))
                {
                    if (cpOriginalEdgeuse.IsTangentSector(3.0))
                    {
                        // Check the tangent case in a little more detail with a check for gaps
                        if (cpOffsetEdgeuse != null && cpOtherOffsetEdgeuse != null)
                        {
                            if (HaveTangentGaps(10, cpOffsetEdgeuse, cpOtherOffsetEdgeuse))
                            {
                                IwAssert.Fails();
                            }
                        }
                    }
                    return;  // No work needed - return right away !
                }
            }

            IwFace pCheckFace = cpOriginalEdgeuse.Face;
            IwFace pCheckFace1 = cpOtherOriginalEdgeuse.Face;
            IwTArray<IwFace> arrFaces = new IwTArray<IwFace>();
            cpOffsetExecutive.GetShellFaces(arrFaces);
            if (arrFaces.FindElement(pCheckFace, out int iPlace) ||
                arrFaces.FindElement(pCheckFace1, out iPlace))
            {
                // In an inset, when one of the two faces was removed as a shell face, the
                // remaining offset edge is mated as a lamina edge to the other side's surface, and
                // no bridge is built.
                if (cpOffsetExecutive.GetInset())
                {
                    // if the face was cut away for an inset case, mate the lamina edge to the other face.
                    if (!arrFaces.FindElement(pCheckFace, out iPlace) && cpOffsetEdgeuse != null)
                    {
                        IwEdge pEdgeA = cpOffsetEdgeuse.Edge;
                        IwFace pOffFace1 = cpOtherOriginalEdgeuse.Face;
                        try
                        {
                            pEdgeA.Brep.MateLaminaEdgeToSurface(pEdgeA, pOffFace1.Surface, 1.50, 10.0);
                        } catch
                        {
                            IwAssert.Warning(LocalizationResources.Resources.InputCouldNotBeMatedWithOutput);
                        }
                    }

                    if (!arrFaces.FindElement(pCheckFace1, out iPlace) && cpOtherOffsetEdgeuse != null)
                    {
                        IwEdge pEdgeA = cpOtherOffsetEdgeuse.Edge;
                        IwFace pOffFace = cpOriginalEdgeuse.Face;
                        try
                        {
                            pEdgeA.Brep.MateLaminaEdgeToSurface(pEdgeA, pOffFace.Surface, 1.50, 10.0);
                        } catch
                        {
                            IwAssert.Warning(LocalizationResources.Resources.InputCouldNotBeMatedWithOutput);
                        }
                    }
                    return;
                }
            }

            IwEdge pEdge = cpOriginalEdgeuse.Edge;
            // Get the original global space 3d curves out of the original edges...
            IwBSplineCurve pOrigCurve = (IwBSplineCurve)pEdge.Curve;
            IwAssert.NotNull(pOrigCurve);
            // The original curve is copied, because it is trimmed below and the edge's own curve
            // must stay unchanged.
            IwBSplineCurve pOrigCurveNonconst = new IwBSplineCurve(pOrigCurve);
            IwAssert.NotNull(pOrigCurveNonconst);
            pOrigCurve = pOrigCurveNonconst;

            var upotuve = pEdge.Interval;
            IwBSplineCurve pOffsetCurve = null;

            IwBSplineCurve pOtherOffsetCurve = null;

            if (cpOffsetEdgeuse != null)
            {
                pOffsetCurve = cpOffsetEdgeuse.Edge.CreateNURBSTrimmedCurve();
                // Analytic curves are converted into a plain B-spline copy, which gives the tight
                // domain the later compatibility and trimming steps need.
                if (pOffsetCurve.IsAnalytic)
                {
                    // We need a tight domain on our curves!
                    IwBSplineCurve pTightCurve = new IwBSplineCurve(pOffsetCurve);
                    pOffsetCurve.Dispose();
                    pOffsetCurve = pTightCurve;
                }
            }
            if (cpOtherOffsetEdgeuse != null)
            {
                pOtherOffsetCurve = cpOtherOffsetEdgeuse.Edge.CreateNURBSTrimmedCurve();
                if (pOtherOffsetCurve.IsAnalytic)
                {
                    IwBSplineCurve pTightCurve = new IwBSplineCurve(pOtherOffsetCurve);
                    pOtherOffsetCurve.Dispose();
                    pOtherOffsetCurve = pTightCurve;
                }
            }

            // Making sure our curves all match.
            if (pOffsetCurve != null && pOtherOffsetCurve != null)
            {
                IwExtent1d uiFirstDomain = pOffsetCurve.NaturalInterval,
                           uiSecondDomian = pOtherOffsetCurve.NaturalInterval;
                // Both offset curves must share a domain: each end of the second must lie on a
                // boundary of the first.
                if (!uiFirstDomain.IsValueOnBoundary(uiSecondDomian.Min) ||
                    !uiFirstDomain.IsValueOnBoundary(uiSecondDomian.Max))
                {
                    IwAssert.Fails();
                }
            }

            // A missing offset curve is made by approximating the trim curve on an offset of its
            // face surface. The sign follows the faceuse orientation, so the offset goes to the
            // same side as the face offset.
            if (pOffsetCurve == null)
            {
                IwCurve pUVCurve = cpOriginalEdgeuse.UVTrimCurve;
                IwAssert.NotNull(pUVCurve);
                pUVCurve.Copy(out pUVCurve);
                IwAssert.NotNull(pUVCurve);
                pUVCurve.Trim(ref upotuve);

                IwSurface pOrigSurface = cpOriginalEdgeuse.Face.Surface;
                IwAssert.NotNull(pOrigSurface);

                double dUVOffsetDist = 1.0; // Positive to start - the curve we are offsetting
                                            // will be definitionally oriented in the forward direction.
                if (cpOriginalEdgeuse.Faceuse.Orientation != IwOrientationType.SameOrientation)
                    dUVOffsetDist = -1.0;

                IwOffsetSurface pFatSurface = new IwOffsetSurface(dUVOffsetDist * m_dOffsetDistance, pOrigSurface, false);
                IwCrvOnSurf pCurveOnSurface = new IwCrvOnSurf(pUVCurve, pFatSurface);
                IwTArray<double> arrKnotsPos = new IwTArray<double>();
                // The knots of the other offset curve are reused when it exists, so the two curves
                // come out with matching knot vectors.
                if (pOtherOffsetCurve != null)
                    pOtherOffsetCurve.GetKnots(arrKnotsPos);
                else
                    pUVCurve.GetKnots(arrKnotsPos);
                double dUVApproxDist;
                pCurveOnSurface.ApproximateCurve(IwApproxAlgorithmType.Hermite,
                                    arrKnotsPos,
                                    m_dApproximationTol,
                                    out dUVApproxDist, out pOffsetCurve, false);
                IwAssert.NotNull(pOffsetCurve);
            }

            // Create the other offset curve if necessary...
            if (pOtherOffsetCurve == null)
            {
                IwCurve pOtherUVCurve = cpOtherOriginalEdgeuse.UVTrimCurve;
                IwAssert.NotNull(pOtherUVCurve);

                pOtherUVCurve.Copy(out pOtherUVCurve);
                IwAssert.NotNull(pOtherUVCurve);
                pOtherUVCurve.Trim(ref upotuve);

                IwSurface pOrigSurface = cpOtherOriginalEdgeuse.Face.Surface;
                IwAssert.NotNull(pOrigSurface);

                double dUVOffsetDist = 1.0; // Positive to start - the curve we are offsetting
                // will be definitionally oriented in the forward direction.
                if (cpOtherOriginalEdgeuse.Faceuse.Orientation != IwOrientationType.SameOrientation)
                    dUVOffsetDist = -1.0;

                IwOffsetSurface pFatSurface =new IwOffsetSurface(dUVOffsetDist * m_dOffsetDistance, pOrigSurface, false);
                IwCrvOnSurf pCurveOnSurface = new IwCrvOnSurf(pOtherUVCurve, pFatSurface);
                IwTArray<double> arrKnotsPos = new IwTArray<double>();

                pOffsetCurve.GetKnots(arrKnotsPos);
                double dUVApproxDist;
                pCurveOnSurface.ApproximateCurve(IwApproxAlgorithmType.Hermite,
                                    arrKnotsPos,
                                    m_dApproximationTol,
                                    out dUVApproxDist, out pOtherOffsetCurve, false);
                IwAssert.NotNull(pOtherOffsetCurve);
            }

            // Measure how far apart the two offset curves are...
            pOffsetCurve.CurveMaxDistanceBetween(
                pOffsetCurve.NaturalInterval, 
                pOtherOffsetCurve,
                pOtherOffsetCurve.NaturalInterval.Min, pOtherOffsetCurve.NaturalInterval.Max,
                30, null,
                out double dMaxDist);
            // Offset curves less than ten edge tolerances apart need no bridge. Their edge
            // tolerance is widened to twice the gap, so that the edges still count as meeting.
            if (dMaxDist < pEdge.Tolerance * 10.0)
            {
                // The curves nearly coincide - just widen the edge tolerances.
                if (cpOffsetEdgeuse != null)
                    cpOffsetEdgeuse.Edge.Tolerance = (dMaxDist * 2.0);
                if (cpOtherOffsetEdgeuse != null)
                    cpOtherOffsetEdgeuse.Edge.Tolerance = (dMaxDist * 2.0);
                return;
            }

            if (pOffsetCurve.Degree == 3)
                pOffsetCurve.DampenKnotSpacing(2.0, 3);
            if (pOtherOffsetCurve.Degree == 3)
                pOtherOffsetCurve.DampenKnotSpacing(2.0, 3);

            IwExtent1d uiOffsetDomain = pOffsetCurve.NaturalInterval;

            IwVector3d dOffsetPoint = new IwVector3d();
            IwVector3d dBaseCurvePoint = new IwVector3d();
            pOffsetCurve.EvaluatePoint(uiOffsetDomain.Min, out dOffsetPoint);
            IwExtent1d uiBaseCurveDomain = pOrigCurve.NaturalInterval;
            pOrigCurve.EvaluatePoint(uiBaseCurveDomain.Min, out dBaseCurvePoint);
            // If an offset end is not one offset distance from the matching base end, the base
            // curve is trimmed to where the normal plane at that offset end crosses it. The search
            // is limited to 1.1 times the offset distance.
            if (Math.Abs(dOffsetPoint.DistanceBetween(dBaseCurvePoint) - m_dOffsetDistance) >
                m_dApproximationTol)
            {
                IwVector3d[] adCurveNorm = new IwVector3d[2];
                pOffsetCurve.Evaluate(uiOffsetDomain.Min, 1, true, adCurveNorm);
                pOrigCurve.DropPoint(uiBaseCurveDomain, adCurveNorm[0], adCurveNorm[1],
                                 m_dOffsetDistance * 1.10,
                                 null,
                                 out bool rbIsPoint,
                                 out double dTau,
                                 out double dTauDistance);
                if (rbIsPoint)
                {
                    uiBaseCurveDomain.SetMinMax(dTau, uiBaseCurveDomain.Max);
                    pOrigCurve.Trim(ref uiBaseCurveDomain);
                }
            }

            pOffsetCurve.EvaluatePoint(uiOffsetDomain.Max, out dOffsetPoint);
            pOrigCurve.EvaluatePoint(uiBaseCurveDomain.Max, out dBaseCurvePoint);
            if (Math.Abs(dOffsetPoint.DistanceBetween(dBaseCurvePoint) - m_dOffsetDistance) >
                m_dApproximationTol)
            {
                IwVector3d[] adCurveNorm = new IwVector3d[2];
                pOffsetCurve.Evaluate(uiOffsetDomain.Max, 1, true, adCurveNorm);
                pOrigCurve.DropPoint(uiBaseCurveDomain, adCurveNorm[0], adCurveNorm[1],
                                 m_dOffsetDistance * 1.10,
                                 null,
                                 out bool rbIsPoint,
                                 out double dTau,
                                 out double dTauDistance);
                if (rbIsPoint)
                {
                    uiBaseCurveDomain.SetMinMax(uiBaseCurveDomain.Min, dTau);
                    pOrigCurve.Trim(ref uiBaseCurveDomain);
                }
            }

            // Some algebraic methods can end up with curves matching except for degree.
            if (pOffsetCurve.Degree > 2 || pOtherOffsetCurve.Degree > 2)
            {
                IwBSplineCurve.MakeCurvesCompatible(
                    new IwTArray<IwBSplineCurve>(3) { pOffsetCurve, pOtherOffsetCurve, pOrigCurve }, 1.0e-6);
            }

            IwBSplineSurface pThisSurface = null;
            // When either face is a shell face, the bridge is a trimmed plane between the two
            // offset curves, falling back to a plain ruled surface if that throws.
            if (arrFaces.FindElement(pCheckFace, out iPlace) ||
                arrFaces.FindElement(pCheckFace1, out iPlace))
            {
                try
                {
                    IwBSplineSurface.CreateTrimmedPlaneFromRuled(pOffsetCurve, pOtherOffsetCurve,
                                     r3DTrimmingCurves, rTrimOrientations, out pThisSurface);
                } catch
                {
                    IwBSplineSurface.CreateRuledSurface(
                        pOffsetCurve, pOtherOffsetCurve,
                        IwSrfParamType.UDirection,
                        out pThisSurface);
                }
            }

            // We have asked for an analytic here on the surface cases.
            IwAxis2Placement Axis = new IwAxis2Placement(false);
            if (pThisSurface == null)
            {
                if (pOrigCurve.IsArc(10, m_dApproximationTol, ref Axis, out double dUStart, out double dUEnd, out double dArcAngle))
                {
                    IwAxis2Placement SecondAxis = new IwAxis2Placement(false);
                    if (pOffsetCurve.IsArc(10, m_dApproximationTol, ref SecondAxis, out double dOffsetUStart, out double dOffsetUEnd, out double dOffsetArcAngle))
                    {
                        if (pOtherOffsetCurve.IsArc(10, m_dApproximationTol, ref SecondAxis, out double dOtherOffsetUStart, out dOffsetUEnd, out dOffsetArcAngle))
                        {
                            // Check the parameterization
                            IwVector3d dOrigCurvePoint = new IwVector3d();
                            IwVector3d dOffsetCurvePoint = new IwVector3d();
                            IwVector3d dOtherOffsetCurvePoint = new IwVector3d();
                            pOrigCurve.EvaluatePoint(pOrigCurve.NaturalInterval.Evaluate(0.0), out dOrigCurvePoint);
                            pOffsetCurve.EvaluatePoint(pOffsetCurve.NaturalInterval.Evaluate(0.0), out dOffsetCurvePoint);
                            pOtherOffsetCurve.EvaluatePoint(pOtherOffsetCurve.NaturalInterval.Evaluate(0.0), out dOtherOffsetCurvePoint);
                            double dDistToZero = dOrigCurvePoint.DistanceBetween(dOffsetCurvePoint);
                            double dDistToOne = dOrigCurvePoint.DistanceBetween(dOtherOffsetCurvePoint);
                            // This relies on both offset curves starting exactly the same distance
                            // from the base curve start, within 1e-12 scaled by coordinate size.
                            if (Math.Abs(dDistToZero - dDistToOne) < 1.0e-12 * (1.0 + dOffsetCurvePoint.MaxDimension))
                            {
                                double dAverageDistOne = (dDistToZero + dDistToOne) / 2.0;
                                // The offset start nearer in arc parameter to the base arc start
                                // is used as the first point of the new cross-section arc.
                                if (Math.Abs(dUStart - dOtherOffsetUStart) < Math.Abs(dUStart - dOffsetUStart))  // Use closest edge !!!
                                    dOffsetCurvePoint.Swap(ref dOtherOffsetCurvePoint);
                                
                                IwBSplineCurve pNewOffsetCurve;
                                IwBSplineCurve.CreateArcFromPoints(3, // 3D
                                                             dOrigCurvePoint,
                                                             dOffsetCurvePoint,
                                                             dOtherOffsetCurvePoint,
                                    IwNurbCircleParam.Quadric,
                                    out pNewOffsetCurve);

                                IwVector3d dZAxis = Axis.ZAxis;
                                IwVector3d dArcPretendNewCenter = Axis.Origin - (dAverageDistOne + dUStart) * dZAxis;
                                // When dUStart is below the average distance, the cross-section
                                // arc is cut where a ray from the shifted centre along the arc
                                // axis meets it. The cut is skipped if that point lies within 1e-6
                                // of the start.
                                if ((dUStart - dAverageDistOne) < -1.0e-12)
                                {
                                    // See if the curves fit into each other as well...
                                    IwSolutionArray arrInternal3DSolnsCurve1=new IwSolutionArray(16);
                                    IwExtent1d uiNewGlobalCurveDomain = pNewOffsetCurve.NaturalInterval;
                                    IwVector3d[] adDirection = new IwVector3d[] { dZAxis };
                                    pNewOffsetCurve.GlobalPointSolve(
                                        uiNewGlobalCurveDomain,
                                        IwSolverOperationType.RayFire,
                                        dArcPretendNewCenter,
                                        m_dApproximationTol,
                                        null,  // Distance
                                        adDirection, // Directions
                                        IwSolutionRequestedType.Single,
                                        arrInternal3DSolnsCurve1);
                                    if (arrInternal3DSolnsCurve1.Size > 0)
                                    {
                                        IwSolution pSolnCurve1 = arrInternal3DSolnsCurve1[0];
                                        double dSoln = pSolnCurve1.m_vStart[0];
                                        if (Math.Abs(dSoln - uiNewGlobalCurveDomain.Min) > 1.0e-6)
                                        {
                                            uiNewGlobalCurveDomain.SetMinMax(uiNewGlobalCurveDomain.Min, dSoln);
                                            pNewOffsetCurve.Trim(ref uiNewGlobalCurveDomain);
                                        }
                                    }
                                }
                                // Make a base surface
                                IwBSplineSurface.CreateSurfOfRevolution(pNewOffsetCurve, 
                                    Axis.Origin,
                                    Axis.ZAxis,
                                    dArcAngle - dUEnd,
                                    out pThisSurface, false);
                            }
                        }
                    }
                }
            }

            // HERE IS AN IMPORTANT TANGENCY CASE.
            IwVector3d dDirection = new IwVector3d();
            IwVector3d dPointOnLine = new IwVector3d();
            if (pThisSurface == null)
            {
                if (pOrigCurve.IsLine(10, m_dApproximationTol, out dPointOnLine, out dDirection))
                {
                    IwVector3d dOffsetPointOnLine = new IwVector3d();
                    IwVector3d dOtherPointOnLine = new IwVector3d();
                    IwVector3d dOffsetDirection = new IwVector3d();
                    IwVector3d dOtherDirection = new IwVector3d();
                    if (pOffsetCurve.IsLine(10, m_dApproximationTol, out dOffsetPointOnLine, out dOffsetDirection))
                    {
                        if (pOtherOffsetCurve.IsLine(10, m_dApproximationTol, out dOtherPointOnLine, out dOtherDirection))
                        {
                            // Check the parameterization
                            IwVector3d dOrigCurvePoint = new IwVector3d();
                            IwVector3d dOffsetCurvePoint = new IwVector3d();
                            IwVector3d dOtherOffsetCurvePoint = new IwVector3d();
                            pOrigCurve.EvaluatePoint(pOrigCurve.NaturalInterval.Evaluate(0.0), out dOrigCurvePoint);
                            pOffsetCurve.EvaluatePoint(pOffsetCurve.NaturalInterval.Evaluate(0.0), out dOffsetCurvePoint);
                            pOtherOffsetCurve.EvaluatePoint(pOtherOffsetCurve.NaturalInterval.Evaluate(0.0), out dOtherOffsetCurvePoint);
                            double dDistToZero = dOrigCurvePoint.DistanceBetween(dOffsetCurvePoint);
                            double dDistToOne = dOrigCurvePoint.DistanceBetween(dOtherOffsetCurvePoint);
                            if (Math.Abs(dDistToZero - dDistToOne) < 1.0e-12 * (1.0 + dOffsetCurvePoint.MaxDimension))
                            {
                                IwBSplineCurve pNewOffsetCurve;
                                IwBSplineCurve.CreateArcFromPoints(3, // 3D
                                                                   dOrigCurvePoint,
                                                                   dOtherOffsetCurvePoint,
                                                                   dOffsetCurvePoint,
                                    IwNurbCircleParam.Quadric,
                                    out pNewOffsetCurve);
                                IwAxis2Placement SecondAxis = new IwAxis2Placement(false);
                                if (pNewOffsetCurve.IsArc(10, m_dApproximationTol, ref SecondAxis, out double dUStart, out double dUEnd, out double dArcAngle))
                                {   // Make a base surface
                                    IwBSplineSurface.CreateLinearSweep(pNewOffsetCurve, dDirection, out pThisSurface);
                                }
                            }
                        }
                    }
                }
            }

            // Fall back to a circular fillet between the curves
            if (pThisSurface == null)
            {
                if (IwBlendSurface.CreateCircularFilletFromCurves(
                    pOrigCurve, 
                    pOffsetCurve,
                    pOtherOffsetCurve,
                     m_dApproximationTol, 
                     1,
                     false, false, false, false,
                     0.05,
                    out pThisSurface, null) != IwStatus.IW_SUCCESS)
                {
                    IwAssert.Fails();
                }
            }

            if (m_bMakeAnalytics)
            {
                pThisSurface.CopyAndAddAnalytics(out rpNewSurface);
                return;
            }

            rpNewSurface = pThisSurface;
        }

        /// <summary>
        /// FaceuseOffset - This method does the heavy lifting for the method that computes
        /// a simple, non-edge-associated offset of a surface brep...
        /// </summary>
        /// <param name="pOriginalFaceuse">
        ///  pOriginalFaceuse -- The original brep's faceuse that we are trying to create an offset of.
        /// </param>
        /// <param name="bSkipSelfIntersection">
        ///  bSkipSelfIntersection -- This option allows for skipping of self intersection on the created surface.
        /// </param>
        /// <param name="rNewSurfaces">
        ///  rNewSurfaces -- The new surface that is offset from the original one...
        /// </param>
        /// <param name="rSelfIntersections">
        ///  rSelfIntersections -- The self intersection results from the new surface.
        /// </param>
        public virtual void FaceuseOffset(IwFaceuse pOriginalFaceuse, bool bSkipSelfIntersection,
            IwTArray<IwSurface> rNewSurfaces, IwSSIData rSelfIntersections)
        {
            rNewSurfaces.ReSet();
            rSelfIntersections.m_v3DCurves.ReSet();
            rSelfIntersections.m_vUVCurves1.ReSet();
            rSelfIntersections.m_vUVCurves2.ReSet();
            rSelfIntersections.m_vCurveTypes.ReSet();
            rSelfIntersections.m_vDeviations.ReSet();

            double dMagnitude = 1.0;
            if (pOriginalFaceuse.Orientation == IwOrientationType.OppositeOrientation)
                dMagnitude = -1.0;

            pOriginalFaceuse.Face.Surface.CreateOffsetSurface(dMagnitude * m_dOffsetDistance, m_dApproximationTol,
                                               rNewSurfaces);
            if (m_bMakeAnalytics)
            {
                // Now go through and make analytic surfaces as necessary...
                for (int ii = 0; ii < rNewSurfaces.Size; ii++)
                {
                    IwSurface rpNewSurface;
                    rNewSurfaces[ii].CopyAndAddAnalytics(out rpNewSurface);
                    IwOffsetSurface pOffsetSurface = rpNewSurface as IwOffsetSurface;
                    if (pOffsetSurface != null)
                        pOffsetSurface.SetAllowExtension(false); 
                    rNewSurfaces[ii] = rpNewSurface;
                }
            }

            // Self intersect a single offset surface
            if ((rNewSurfaces.Size == 1) && (!bSkipSelfIntersection))
            {
                // Self-intersection branches meeting at under 20 degrees are passed as the angle
                // limit.
                double dCheckTolerance = 20.0 * (Math.PI / 180.0);
                IwSurface pNewSelfCheck = rNewSurfaces[0];
                bool[] pbExtends = new bool[2];

                var dd = pNewSelfCheck.NaturalUVDomain;
                pNewSelfCheck.GlobalSurfaceIntersect(
                    dd,
                    pNewSelfCheck,
                    dd,
                    pbExtends,
                    (m_dApproximationTol),
                   (dCheckTolerance),
                    rSelfIntersections.m_v3DCurves,
                    rSelfIntersections.m_vUVCurves1,
                    rSelfIntersections.m_vUVCurves2,
                    rSelfIntersections.m_vCurveTypes,
                    rSelfIntersections.m_vDeviations);
            }
        }


        //          End Methods:  Generic Offset Methods
        //***************************************************************************
        //***************************************************************************
        //          Begin Methods:  Offset Edges Processing

        /// <summary>
        /// TrimExtendedEdge -- This method takes two edge uses and intersects the output faces with
        /// the offset faces to get the edge curves for the edge that the two edge uses
        /// are pointing at.
        ///
        /// Output:  
        ///         bGoodEdge = if true, we have a good edge case resulting.
        ///         rTrimInterval = if bGoodEdge is true, rTrimInterval is the parameterization on our
        ///                         new offset curve to trim it to...
        /// </summary>
        public void TrimExtendedEdge(IwOffsetExecutive cpOffsetExecutive, IwEdgeuse pBaseEdgeuse,
            IwEdgeuse pOtherBaseEdgeuse, IwEdgeuse pOffsetEdgeuse, IwEdgeuse pOtherOffsetEdgeuse,
            IwCurve p3DCurve,
            IwCurve pUVCurveBase, IwCurve pUVCurveOtherBase,
            out bool bGoodEdge,
            ref IwExtent1d rTrimInterval)
        {
            bGoodEdge = false;

            double dCheckTolerance = cpOffsetExecutive.TangencyTolDegrees;

            // A closed base edge with a periodic new curve keeps the whole curve.
            if (pBaseEdgeuse.Edge.IsClosed())
            {
                if (p3DCurve.IsPeriodic(p3DCurve.NaturalInterval))
                {
                    bGoodEdge = true;
                    rTrimInterval = p3DCurve.NaturalInterval;
                    return;
                }
            }

            IwSolutionArray arrSolutionsBestCase = IwSolutionArray.RecycleSolution();
            IwSolutionArray arrSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                IwExtent1d rfIntersectionSpace = p3DCurve.NaturalInterval; 

                // On a closed but non-periodic curve, a base end point that solves onto the seam
                // causes p3DCurve to be trimmed by 0.1% at that end. Without this, the seam
                // parameter would be ambiguous between Min and Max.
                if (p3DCurve.IsClosed(rfIntersectionSpace))
                {
                    for (int ii = 0; ii < 2; ii++)
                    {
                        double dEval = 0.001;  // near zero
                        if (ii == 1)
                            dEval = 0.999;  // 1.0 - a little epsilon        
                        double dTol = pBaseEdgeuse.Edge.Tolerance;
                        IwVector3d dEvalPoint;
                        IwStatus pStatus = pBaseEdgeuse.NormalizedEvaluate(dEval, false, out dEvalPoint);

                        p3DCurve.GlobalPointSolve(
                            rfIntersectionSpace, 
                            IwSolverOperationType.Minimize, 
                            dEvalPoint,
                            dTol, null, null, IwSolutionRequestedType.All, arrSolutionsBestCase);

                        for (int jj = 0; jj < arrSolutionsBestCase.Size; jj++)
                        {
                            IwSolution pSolnCrv = arrSolutionsBestCase[jj];
                            double dLimitValue = pSolnCrv.m_vStart[0];

                            if (rfIntersectionSpace.IsValueOnBoundary(dLimitValue))  // near the end...
                            {
                                IwVector3d pEval;
                                pStatus = pBaseEdgeuse.NormalizedEvaluate(dEval, false, out pEval);

                                p3DCurve.GlobalPointSolve(
                                    rfIntersectionSpace, 
                                    IwSolverOperationType.Minimize, 
                                    pEval,
                                    dTol, null, null, IwSolutionRequestedType.All, arrSolutions);

                                if (arrSolutions.Size > 0)
                                {
                                    IwSolution pSolnLimitCurve = arrSolutions[0];
                                    double dLimitSolution = pSolnLimitCurve.m_vStart[0];

                                    // It's better to fail on a poorly trimmed curve
                                    // than one missing...
                                    if (Math.Abs(dLimitSolution - rfIntersectionSpace.Min) < Math.Abs(dLimitSolution - rfIntersectionSpace.Max))
                                    {
                                        rfIntersectionSpace.SetMinMax(rfIntersectionSpace.Min, rfIntersectionSpace.Evaluate(0.999));
                                        p3DCurve.Trim(ref rfIntersectionSpace);
                                    }
                                    else // near the max
                                    {
                                        rfIntersectionSpace.SetMinMax(rfIntersectionSpace.Evaluate(0.001), rfIntersectionSpace.Max);
                                        p3DCurve.Trim(ref rfIntersectionSpace);
                                    }
                                }
                            }
                        }
                    }
                }

                // Find all the intersections between the 
                // two lines, and take only those that happen
                // to be with faces connected to one of the end points...
                IwExtent1d uiFatCurveIntersections=new IwExtent1d();

                for (int ji = 0; ji < 2; ji++)
                {
                    arrSolutionsBestCase.ReSet();
                    IwVertex pVertex = null;

                    IwTArray<IwEdgeuse> arrNeighborEdgeuses = new IwTArray<IwEdgeuse>(20);
                    IwTArray<IwEdgeuse> arrNeighborBaseEdgeuses = new IwTArray<IwEdgeuse>(20);
                    IwTArray<IwCurve> arrNeighborBaseCurves = new IwTArray<IwCurve>(20);

                    if (ji == 0)  // Min.
                    {
                        pVertex = pBaseEdgeuse.Vertexuse.Vertex;
                        IwEdgeuse CwEdgeuse1 = pBaseEdgeuse.CWEdgeuse;
                        // An edgeuse whose clockwise neighbour is on the same edge, as on a seam
                        // or a closed loop, takes its end directly as the point closest to the
                        // vertex.
                        if (CwEdgeuse1.Edge == pBaseEdgeuse.Edge)
                        {
                            double dPointEstimateTol = pBaseEdgeuse.Edge.Tolerance;
                            p3DCurve.GlobalPointSolve(rfIntersectionSpace, 
                                IwSolverOperationType.Minimize, 
                                pVertex.Point, 
                                dPointEstimateTol,
                                null, // double? distance
                                null, // directions
                                IwSolutionRequestedType.All, // eRequestedSolution
                                arrSolutions);
                            if (arrSolutions.Size > 0)
                            {
                                IwSolution pSolnCrv = arrSolutions[0];
                                double dTempArcLength = pSolnCrv.m_vStart[0];
                                uiFatCurveIntersections.AddValue(dTempArcLength);
                            }
                            continue;
                        }
                        // Lamina and tangent neighbours are intersected in uv against the passed
                        // base curves. Other non-tangent neighbours are intersected through their
                        // offset surfaces.
                        if (CwEdgeuse1 != pBaseEdgeuse)
                        {
                            if (CwEdgeuse1.Edge.IsLamina() ||
                                 CwEdgeuse1.IsTangentSector(dCheckTolerance))
                            {
                                arrNeighborBaseEdgeuses.Add(CwEdgeuse1);
                                arrNeighborBaseCurves.Add(pUVCurveBase);
                            }
                            else if (!pVertex.AreEdgesTangent(pBaseEdgeuse.Edge, CwEdgeuse1.Edge, 1.0))
                            {
                                IwEdgeuse CwRadialEdgeuse1 = CwEdgeuse1.Radial;
                                IwEdgeuse CwOffsetEdgeuse1 = cpOffsetExecutive.GetOffsetEdgeuse(CwRadialEdgeuse1);
                                if (CwOffsetEdgeuse1 != null)
                                    arrNeighborEdgeuses.Add(CwOffsetEdgeuse1);
                            }
                        }
                        if (pOtherBaseEdgeuse != null)
                        {
                            IwEdgeuse CwEdgeuse2 = pOtherBaseEdgeuse.CCWEdgeuse;
                            if (CwEdgeuse2 != pOtherBaseEdgeuse)
                            {
                                if (CwEdgeuse2.Edge.IsLamina() ||
                                    CwEdgeuse2.IsTangentSector(dCheckTolerance))
                                {
                                    arrNeighborBaseEdgeuses.Add(CwEdgeuse2);
                                    arrNeighborBaseCurves.Add(pUVCurveOtherBase);
                                }
                                else if (!pBaseEdgeuse.Edge.GetOtherVertex(pVertex).
                                    AreEdgesTangent(pOtherBaseEdgeuse.Edge, CwEdgeuse2.Edge, 1.0))
                                {
                                    IwEdgeuse CwRadialEdgeuse2=CwEdgeuse2.Radial;
                                    IwEdgeuse CwOffsetEdgeuse2
                                        =cpOffsetExecutive.GetOffsetEdgeuse(CwRadialEdgeuse2);
                                    if (CwOffsetEdgeuse2 != null)
                                        arrNeighborEdgeuses.Add(CwOffsetEdgeuse2);
                                }
                            }
                        }
                    }
                    else  // Max 
                    {
                        pVertex = pBaseEdgeuse.Mate.Vertexuse.Vertex;
                        IwEdgeuse pCCWEdgeuse = pBaseEdgeuse.CCWEdgeuse;
                        if (pCCWEdgeuse.Edge == pBaseEdgeuse.Edge)
                        {
                            double dPointEstimateTol = pBaseEdgeuse.Edge.Tolerance;
                            p3DCurve.GlobalPointSolve(rfIntersectionSpace, 
                                IwSolverOperationType.Minimize, 
                                pVertex.Point, 
                                dPointEstimateTol,
                                null, // double? distance
                                null, // directions
                                IwSolutionRequestedType.All, // eRequestedSolution
                                arrSolutions);
                            if (arrSolutions.Size > 0)
                            {
                                IwSolution pSolnCrv = arrSolutions[0];
                                double dTempArcLength = pSolnCrv.m_vStart[0];
                                uiFatCurveIntersections.AddValue(dTempArcLength);
                            }
                            continue;
                        }

                        if (pCCWEdgeuse != pBaseEdgeuse)
                        {
                            if (pCCWEdgeuse.Edge.IsLamina() ||
                                 pCCWEdgeuse.IsTangentSector(dCheckTolerance))
                            {
                                arrNeighborBaseEdgeuses.Add(pCCWEdgeuse);
                                arrNeighborBaseCurves.Add(pUVCurveBase);
                            }
                            else if (!pVertex.AreEdgesTangent(pBaseEdgeuse.Edge, pCCWEdgeuse.Edge, 1.0))
                            {
                                IwEdgeuse pRadialEdgeuse = pCCWEdgeuse.Radial;
                                IwEdgeuse pNeighborOffsetEdgeuse = cpOffsetExecutive.GetOffsetEdgeuse(pRadialEdgeuse);
                                if (pNeighborOffsetEdgeuse != null)
                                    arrNeighborEdgeuses.Add(pNeighborOffsetEdgeuse);
                            }
                        }
                        if (pOtherBaseEdgeuse != null)
                        {
                            IwEdgeuse pCWEdgeuse = pOtherBaseEdgeuse.CWEdgeuse;
                            if (pCWEdgeuse != pOtherBaseEdgeuse)
                            {
                                if (pCWEdgeuse.Edge.IsLamina() ||
                                    pCWEdgeuse.IsTangentSector(dCheckTolerance))
                                {
                                    arrNeighborBaseEdgeuses.Add(pCWEdgeuse);
                                    arrNeighborBaseCurves.Add(pUVCurveOtherBase);
                                }
                                else if (!pBaseEdgeuse.Edge.GetOtherVertex(pVertex).
                                    AreEdgesTangent(pOtherBaseEdgeuse.Edge, pCWEdgeuse.Edge, 1.0))
                                {
                                    IwEdgeuse pNeighborRadialEdgeuse = pCWEdgeuse.Radial;
                                    IwEdgeuse CwOffsetEdgeuse2 = cpOffsetExecutive.GetOffsetEdgeuse(pNeighborRadialEdgeuse);
                                    if (CwOffsetEdgeuse2 != null)
                                        arrNeighborEdgeuses.Add(CwOffsetEdgeuse2);
                                }
                            }
                        }
                    }

                    // Add the offset curve intersections with the neighbors
                    // curve intersections...
                    for (int i = 0; i < arrNeighborBaseEdgeuses.Size; i++)
                    {
                        IwEdgeuse pBaseNeighborEdgeuse = arrNeighborBaseEdgeuses[i];
                        IwCurve pCrv = arrNeighborBaseCurves[i];
                        IwCurve pCurve = pBaseNeighborEdgeuse.UVTrimCurve;
                        bool bGetAlt = false;
                        
                        // When both sides of a neighbour are marked, its ends come from the offset
                        // edge vertices of that neighbour, solved within ten times the
                        // approximation tolerance. This is used instead of a uv intersection.
                        if (pBaseNeighborEdgeuse.IsMarked())
                        {
                            if (pBaseNeighborEdgeuse.Mate.IsMarked())
                            {
                                IwTArray<IwEdgeuse> pEdges = new IwTArray<IwEdgeuse>(32);
                                pBaseNeighborEdgeuse.Edge.GetEdgeuses(pEdges);
                                int i1;
                                for (i1 = 0; i1 < pEdges.Size; i1++)
                                {
                                    IwEdgeuse pNeighbor2 = cpOffsetExecutive.GetOffsetEdgeuse(pEdges[i1]);
                                    if (pNeighbor2 != null)
                                    {
                                        IwVertex pVertex2 = pNeighbor2.Vertexuse.Vertex;
                                        double dTempTol2 = (m_dApproximationTol) * 10.0;
                                        {
                                            p3DCurve.GlobalPointSolve(
                                                p3DCurve.NaturalInterval,
                                                IwSolverOperationType.Minimize,
                                                pVertex2.Point,
                                                dTempTol2,
                                                dTempTol2,
                                                null,
                                                IwSolutionRequestedType.Single,
                                                arrSolutions);

                                            if (arrSolutions.Size > 0)
                                            {
                                                arrSolutionsBestCase.Append(arrSolutions);
                                                bGetAlt = true;
                                            }
                                        }
                                        pVertex2 = pNeighbor2.Edge.GetOtherVertex(pVertex2);
                                        if (pVertex2 != null)
                                        {
                                            p3DCurve.GlobalPointSolve(
                                                p3DCurve.NaturalInterval,
                                                IwSolverOperationType.Minimize,
                                                pVertex2.Point,
                                                dTempTol2,
                                                dTempTol2,
                                                null,
                                                IwSolutionRequestedType.Single,
                                                arrSolutions);

                                            if (arrSolutions.Size > 0)
                                            {
                                                arrSolutionsBestCase.Append(arrSolutions);
                                                bGetAlt = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (!bGetAlt)
                        {
                            if (pCurve == null)
                            {
                                pBaseNeighborEdgeuse.CreateUVTrimCurve(out double dTrimDeviation, out pCurve);
                            }
                            else
                            {
                                pCurve.Copy(out var rCopiedCurve);
                                pCurve = rCopiedCurve;
                            }

                            // The curves may not connect off the end point, so extend them...
                            double dUVExtendFactor = 10.0;
                            IwExtent1d uiAlternateCurveDomain = pCurve.NaturalInterval;

                            double dExtendMin = uiAlternateCurveDomain.Min - dUVExtendFactor * uiAlternateCurveDomain.Length;
                            double dExtendMax = uiAlternateCurveDomain.Max + dUVExtendFactor * uiAlternateCurveDomain.Length;

                            // Extend the curve out using geometric continuity if at all possible
                            pCurve.CreateExtendedCurve(dExtendMin, IwContinuityType.GeometricContinuity1And2,
                                                       out IwBSplineCurve rCopyOne, false);
                            rCopyOne.CreateExtendedCurve(dExtendMax, IwContinuityType.GeometricContinuity1And2,
                                                         out IwBSplineCurve CurveTwo, false);
                            CurveTwo.RemoveExtraKnots(1.0e-8);

                            pCrv.GlobalCurveIntersect(pCrv.NaturalInterval, CurveTwo, CurveTwo.NaturalInterval,
                                                      1.0e-6, arrSolutions);

                            arrSolutionsBestCase.Append(arrSolutions);
                        }
                    }
                    IwFace pPreviousNeighborFace = null;
                    for (int i = 0; i < arrNeighborEdgeuses.Size; i++)
                    {
                        IwFace pNeighborFace = arrNeighborEdgeuses[i].Face;
                        // Consecutive entries on the same face are intersected once. Only adjacent
                        // duplicates are skipped.
                        if (pNeighborFace != pPreviousNeighborFace)
                        {
                            pPreviousNeighborFace = pNeighborFace;
                            IwSurface pOffsetNeighborSurface = null;
                            IwExtent2d pOffsetNeighborTrimDomain = new IwExtent2d();
                            double dTempTol = pNeighborFace.Brep.Tolerance;
                            cpOffsetExecutive.GetCreateExtendedSurface(pNeighborFace.Surface, ref pOffsetNeighborTrimDomain, out pOffsetNeighborSurface);
                            IwAssert.NotNull(pOffsetNeighborSurface);
                            IwExtent1d pUVCurveExtent=p3DCurve.NaturalInterval;
                            // Catch any memory exceptions in these...

                            try
                            {
                                pOffsetNeighborSurface.GlobalCurveIntersect(
                                        pOffsetNeighborTrimDomain, 
                                        p3DCurve,
                                        pUVCurveExtent, dTempTol,
                                        arrSolutions, false);

                            } catch
                            {
                                continue;
                            }

                            for (int iSoln = 0; iSoln < arrSolutions.Size; iSoln++)
                            {
                                // Skip ranged solutions here...
                                // we aren't going to use them.
                                IwSolution pCrvSoln = arrSolutions[iSoln];
                                // Ranged, overlapping solutions are skipped. Point hits where the
                                // curve meets the surface almost tangentially, within 85 to 95
                                // degrees of the normal, are also dropped.
                                if (pCrvSoln.m_eSolutionType != IwSolutionType.RangeOfValues)
                                {
                                    IwVector3d[] adCrvEval = new IwVector3d[2];
                                    p3DCurve.Evaluate(pCrvSoln.m_vStart[0], 1, true, adCrvEval);

                                    IwVector2d dFatSrfPnt = new IwVector2d(pCrvSoln.m_vStart[1], pCrvSoln.m_vStart[2]);
                                    IwVector3d adSlfEval;
                                    pOffsetNeighborSurface.EvaluateNormal(dFatSrfPnt, true, true, out adSlfEval);
                                    adCrvEval[1].Unitize();
                                    adCrvEval[1].AngleBetweenInRadians(adSlfEval, out var dObtuse);
                                    double dOb2 = (dObtuse * 180) / Math.PI;
                                    if (dOb2 < 85.0 || dOb2 > 95.0)
                                    {
                                        arrSolutionsBestCase.Add(pCrvSoln);
                                    }
                                }
                            }
                        }
                    }
                    bool bGoodUse = false;
                    double dMinDist = 1.7976931348623158e+307;
                    double dParameterBase = 0.0;
                    // With no candidates, the point on the curve closest to the vertex is used.
                    if (arrSolutionsBestCase.Size == 0)
                    {
                        IwExtent1d rdSearchRange = p3DCurve.NaturalInterval;
                        double dSearchTol = pBaseEdgeuse.Edge.Brep.Tolerance;
                        p3DCurve.GlobalPointSolve(
                            rdSearchRange,
                            IwSolverOperationType.Minimize,
                            pVertex.Point,
                            dSearchTol,
                            null,
                            null,
                            IwSolutionRequestedType.Single,
                            arrSolutionsBestCase);
                    }
                    for (int Ind = 0; Ind < arrSolutionsBestCase.Size; ++Ind)
                    {
                        IwSolution pSol = arrSolutionsBestCase[Ind];
                        IwVector3d dPt= new IwVector3d();
                        p3DCurve.EvaluatePoint(pSol.m_vStart[0], out dPt);
                        double dDist =dPt.DistanceBetween(pVertex.Point);
                        if (dDist < dMinDist)
                        {
                            // A candidate equal to the interval's existing Min is skipped, so that
                            // the two ends cannot collapse onto one parameter.
                            if (!IwMath.AreSame(pSol.m_vStart[0], uiFatCurveIntersections.Min))
                            {
                                dParameterBase = pSol.m_vStart[0];
                                dMinDist = dDist;
                                bGoodUse = true;
                            }
                        }
                    }
                    if (!bGoodUse)
                    {
                        // Some edges are loose on the end
                        bGoodEdge = false;
                        return;
                    }
                    // Otherwise we are happy to put an intersection parameter in the
                    // fat curve intersection interval.
                    uiFatCurveIntersections.AddValue(dParameterBase);
                } 
                bGoodEdge = true;
                rTrimInterval = uiFatCurveIntersections;
            }
            finally
            {
                IwSolutionArray.RecycleSolution(arrSolutionsBestCase);
                IwSolutionArray.RecycleSolution(arrSolutions);
            }
        }

        /// <summary>
        /// ExtendTrimEdges -- This method uses the other extended face's curve to create its
        /// own curves so that the two 'like' curves that are coincident exactly
        /// (in the original design) are also coincident in the offset results.
        /// </summary>
        /// <param name="cpOffsetExecutive">
        ///     cpOffsetExecutive: the offset executive class as defined.
        /// </param>
        /// <param name="pEdgeuse">
        /// pEdgeuse -- One of the set of two edgeuses that we want to extend...
        /// </param>
        /// <param name="pOtherEdgeuse">
        /// pOtherEdgeuse -- One of the set of two edgeuses that we want to extend...
        /// </param>
        /// <param name="pOffsetEdgeuse">
        /// pOffsetEdgeuse -- The offset edgeuse for pEdgeuse.
        /// </param>
        /// <param name="pOtherOffsetEdgeuse">
        /// pOtherOffsetEdgeuse -- The offset edgeuse for pOtherEdgeuse.
        /// </param>
        public void ExtendTrimEdges(IwOffsetExecutive cpOffsetExecutive, IwEdgeuse pEdgeuse, 
            IwEdgeuse pOtherEdgeuse, IwEdgeuse pOffsetEdgeuse, IwEdgeuse pOtherOffsetEdgeuse)
        {
            IwSolutionArray arrSolutionsBestCase = IwSolutionArray.RecycleSolution();
            IwSolutionArray arrSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                IwCurve pThisEdgeuseUVCurve = pEdgeuse.UVTrimCurve;
                IwCurve pOtherEdgeuseUVCurve = null;
                bool bSwapSurface = false;
                IwVector3d dPointEval=new IwVector3d();

                if (!pEdgeuse.Edge.IsLamina())
                {
                    IwCurve pOtherEdgeuseUVCurveNonConst = pEdgeuse.Radial.UVTrimCurve;
                    IwExtent3d uiPoUVcurve=new IwExtent3d();
                    IwExtent3d uiOthEuse=new IwExtent3d();

                    pThisEdgeuseUVCurve.CalculateBoundingBox(pThisEdgeuseUVCurve.NaturalInterval, ref uiPoUVcurve);
                    // The radial uv curve's box is taken over this curve's interval, so it assumes
                    // both share a parameter range.
                    pOtherEdgeuseUVCurveNonConst.CalculateBoundingBox(pThisEdgeuseUVCurve.NaturalInterval, ref uiOthEuse);
                    IwVector3d uiPouvcurveVector = uiPoUVcurve.DiagonalVector;
                    IwVector3d uiAllThreeOthEuse= uiOthEuse.DiagonalVector;
                    double dPoUVNotZ=Math.Min(uiPouvcurveVector.x,uiPouvcurveVector.y);
                    double dOthNotZ = Math.Min(uiAllThreeOthEuse.x, uiAllThreeOthEuse.y);

                    // The uv curve whose bounding box has the smaller lesser side is kept as the
                    // base curve. On a swap, the surfaces are exchanged to match.
                    if (dOthNotZ < (dPoUVNotZ - 1.0e-12))
                    {
                        pOtherEdgeuseUVCurve = pThisEdgeuseUVCurve;
                        pThisEdgeuseUVCurve = pOtherEdgeuseUVCurveNonConst;
                        bSwapSurface = true;
                    }
                    else
                        pOtherEdgeuseUVCurve = pOtherEdgeuseUVCurveNonConst;

                    IwExtent1d uiPickThisEndExtent=pOtherEdgeuseUVCurve.NaturalInterval;

                    pOtherEdgeuseUVCurve.EvaluatePoint(uiPickThisEndExtent.Evaluate(0.5), out dPointEval);
                }
                
                IwExtent1d uiCurveExtents=pThisEdgeuseUVCurve.NaturalInterval;
                double dMin= uiCurveExtents.Min - 10.0 * uiCurveExtents.Length;
                double dMax= uiCurveExtents.Max + 10.0 * uiCurveExtents.Length;

                pThisEdgeuseUVCurve.CreateExtendedCurve(dMin,
                    IwContinuityType.GeometricContinuity1And2,
                    out IwBSplineCurve CurveOuOk, false);
                
                CurveOuOk.CreateExtendedCurve(dMax, IwContinuityType.GeometricContinuity1And2,
                    out CurveOuOk, false);

                IwExtent1d uiNewModel = CurveOuOk.NaturalInterval;
                CurveOuOk.RemoveExtraKnots(1.0e-8);

                IwCurve pOutputExtendedCurve = CurveOuOk;

                IwSurface pOffsetSurface=null;
                IwSurface pOffsetSurfaceThisSurface=null;

                IwExtent2d uiOffsetSurfaceUV=new IwExtent2d();
                IwExtent2d uiOffsetSurfaceThisSurface=new IwExtent2d();

                if (!bSwapSurface)
                {
                    IwSurface pThisSurface=pOffsetEdgeuse.Face.Surface;
                    cpOffsetExecutive.GetCreateExtendedSurface(
                        pThisSurface, ref uiOffsetSurfaceUV, out pOffsetSurface);
                    if (!pEdgeuse.Edge.IsLamina() && pOtherOffsetEdgeuse != null)
                    {
                        IwSurface pOtherSurface = pOtherOffsetEdgeuse.Face.Surface;

                        cpOffsetExecutive.GetCreateExtendedSurface(
                            pOtherSurface, ref uiOffsetSurfaceThisSurface, out pOffsetSurfaceThisSurface);
                    }
                } else
                {
                    if (pOffsetEdgeuse != null)
                    {
                        IwSurface pOtherSurface = pOffsetEdgeuse.Face.Surface;

                        cpOffsetExecutive.GetCreateExtendedSurface(
                            pOtherSurface, ref uiOffsetSurfaceThisSurface, out pOffsetSurfaceThisSurface);
                    }
                    if (pOtherOffsetEdgeuse != null)
                    {
                        IwSurface pOtherSurface = pOtherOffsetEdgeuse.Face.Surface;

                        cpOffsetExecutive.GetCreateExtendedSurface(
                            pOtherSurface, ref uiOffsetSurfaceUV, out pOffsetSurface);
                    }
                }

                IwExtent1d uiBestTrimExtentTemp = new IwExtent1d();

                IwSurface.FindUVCurveTrimInDomain(
                    pOutputExtendedCurve,   // The base curve
                    uiNewModel,  // Base curve bounds
                    uiCurveExtents.Evaluate(0.5),         // Original Midpoint
                    uiOffsetSurfaceUV,   // Where we are trimming to...
                    ref uiBestTrimExtentTemp);

                pOutputExtendedCurve.Trim(ref uiBestTrimExtentTemp);
                uiNewModel = pOutputExtendedCurve.NaturalInterval;

                pOffsetSurface.LiftCurve(uiOffsetSurfaceUV,
                   pOutputExtendedCurve, // UV curve
                   uiNewModel,
                   (pEdgeuse.Edge.Tolerance) / 3.0,
                   out double _,
                   out IwCurve rpNewOffsetCurve,
                   true); 

                if (pOffsetSurfaceThisSurface != null)
                {
                    IwTArray<IwCurve> arrDroppedCurves = new IwTArray<IwCurve>();
                    pOffsetSurfaceThisSurface.DropAndTrimCurve(
                        uiOffsetSurfaceThisSurface, 
                        rpNewOffsetCurve,
                        rpNewOffsetCurve.NaturalInterval,
                        (pOffsetEdgeuse.Edge.Tolerance)/3.0,
                        out double _, out double _,
                        arrDroppedCurves);
                    
                    // Pick the closest output curve
                    int iPickLocation = 0; // base and default case
                    // With several dropped curves, the one closest to the midpoint of the other uv
                    // curve is picked. With none, a copy of the other edgeuse's uv curve is used.
                    if (arrDroppedCurves.Size != 0)
                    {
                        if (arrDroppedCurves.Size > 1)
                        {
                            double dMinDistCalculated = 1.7976931348623158e+307;
                            for (int i = 0; i < arrDroppedCurves.Size; i++)
                            {
                                IwCurve pTempCurve = (arrDroppedCurves[i]);
                                pTempCurve.GlobalPointSolve(
                                    pTempCurve.NaturalInterval,
                                    IwSolverOperationType.Minimize,
                                    dPointEval,
                                    (1.0e-6),
                                    null,
                                    null,
                                    IwSolutionRequestedType.Single,
                                    arrSolutions);

                                IwSolution pSoln = arrSolutions[0];
                                if (pSoln.m_vStart.m_dSolutionValue < dMinDistCalculated)
                                {
                                    iPickLocation = i;
                                    dMinDistCalculated = pSoln.m_vStart.m_dSolutionValue;
                                }
                            }
                        }
                        pOtherEdgeuseUVCurve = arrDroppedCurves[iPickLocation];
                        
                        if (bSwapSurface)  // flip as needed
                        {
                            pOtherEdgeuseUVCurve = pOutputExtendedCurve;
                            pOutputExtendedCurve = arrDroppedCurves[iPickLocation];
                        }
                        // The picked curve is cleared from the array, so that it is not also
                        // released with the remaining dropped curves.
                        arrDroppedCurves[iPickLocation] = null;
                    } else
                    {
                        IwCurve pCurveTemp;
                        pOtherEdgeuseUVCurve.Copy(out pCurveTemp);
                        pOtherEdgeuseUVCurve = pCurveTemp;
                       
                        if (bSwapSurface)
                        {
                            IwCurve pTempCurveSwap = pOtherEdgeuseUVCurve;
                            pOtherEdgeuseUVCurve = pOutputExtendedCurve;
                            pOutputExtendedCurve = pTempCurveSwap;
                        }
                    }
                }

                // Trim and set the curves...
                IwExtent1d uiBestTrimExtent=new IwExtent1d();
                bool bGoodEdge;
                TrimExtendedEdge(
                    cpOffsetExecutive,
                    pEdgeuse,
                    pOtherEdgeuse,
                    pOffsetEdgeuse,
                    pOtherOffsetEdgeuse,
                    rpNewOffsetCurve,
                    pOutputExtendedCurve,
                    pOtherEdgeuseUVCurve,
                    out bGoodEdge,
                    ref uiBestTrimExtent);
                
                if (bGoodEdge)
                {
                    rpNewOffsetCurve.Trim(ref uiBestTrimExtent);
                    pOutputExtendedCurve.Trim(ref uiBestTrimExtent);
 
                    IwBSplineCurve pResultCurveCopy;
                    // The second edge gets its own copy of the 3D curve, because ReplaceEdgeCurves
                    // takes ownership of the one passed in.
                    rpNewOffsetCurve.Copy(out IwCurve pTemporaryCurve);
                    pResultCurveCopy=(IwBSplineCurve)pTemporaryCurve;
                    ReplaceEdgeCurves(pOffsetEdgeuse, rpNewOffsetCurve, pOutputExtendedCurve, null);
                    if (pOtherOffsetEdgeuse != null)
                    {
                        if (pOtherEdgeuseUVCurve == null)
                        {
                            IwAssert.Fails();
                        }
                        pOtherEdgeuseUVCurve.Trim(ref uiBestTrimExtent);
                        ReplaceEdgeCurves(pOtherOffsetEdgeuse, pResultCurveCopy, pOtherEdgeuseUVCurve,
                            null);
                        return;
                    }
                } else
                {
                    IwAssert.Fails(); // we need this case
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(arrSolutionsBestCase);
                IwSolutionArray.RecycleSolution(arrSolutions);
            }
        }

        /// <summary>
        /// HaveTangentGaps - Ascertains if two edges have a gap between them.
        /// </summary>
        /// <param name="lNumSamples">
        /// lNumSamples -- The number of samples between [0...1] that we are using to check on the
        /// geometry of the offset.
        /// </param>
        /// <param name="cpOffsetEdgeuse">
        /// cpOffsetEdgeuse -- The edgeuse whose edge is tested against.
        /// </param>
        /// <param name="cpOtherOffsetEdgeuse">
        /// cpOtherOffsetEdgeuse -- The edgeuse that is sampled.
        /// </param>
        /// <returns>
        /// A bool on the gap case.
        /// </returns>
        public bool HaveTangentGaps(int lNumSamples, IwEdgeuse cpOffsetEdgeuse, IwEdgeuse cpOtherOffsetEdgeuse)
        {
            IwEdge pEdge = cpOffsetEdgeuse.Edge;
            double dTol = pEdge.Tolerance;

            for (int t = 0; t < lNumSamples + 1; t++)
            {
                double dStep = ((t * 1.0) / ((lNumSamples * 1.0)));
                IwVector3d dStepPoint;
                IwStatus pStat =
                    cpOtherOffsetEdgeuse.NormalizedEvaluate(dStep, false, out dStepPoint);
                bool r_bCornerCoincidence;
                double r_dGlobalCurveParameterOfCorner;
                double r_dCornerCoincidencePointDistance;
                pEdge.ClosestPoint(dStepPoint, 
                    out r_bCornerCoincidence,
                    out r_dGlobalCurveParameterOfCorner,
                    out r_dCornerCoincidencePointDistance);
                if (r_bCornerCoincidence &&
                    r_dCornerCoincidencePointDistance > dTol)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
