using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// One curve in an oriented chain, together with its tangency flags to its neighbours. A node
    /// with a null m_pCurve ends an open chain.
    /// </summary>
    public class IwCurveNode : IwTListNode
    {
        #region Data Members
        public IwCurve m_pCurve;
        public IwOrientationType m_eOrient;
        public bool m_bIsTangentToPrev;
        public bool m_bIsTangentToNext;
        public bool m_bIsSameAsNext;
        public double m_dCurveLen;
        public int m_lDim;
        public IwVector3d m_vStart;
        public IwVector3d m_vEnd;
        public IwVector3d m_vTanStart;
        public IwVector3d m_vTanEnd;
        public IwSurface m_pBaseTangentSurface;
        #endregion

        #region Constructors / Destructor
        public IwCurveNode() : base() { }

        /// <summary>
        /// m_dCurveLen is 0 when pCurve is null. Otherwise it is an approximation over the curve's
        /// natural interval.
        /// </summary>
        public IwCurveNode(IwCurve pCurve, IwOrientationType eOrient, int lDimension,
            bool bIsTangentToPrev, bool bIsTangentToNext)
        {
            m_pCurve = pCurve;
            m_eOrient = eOrient;
            m_lDim = lDimension;
            m_bIsTangentToPrev = bIsTangentToPrev;
            m_bIsTangentToNext = bIsTangentToNext;
            double dLen = 0.0;
            if (pCurve != null)
            {
                dLen = pCurve.ApproximateLength(pCurve.NaturalInterval, 8);
            }
            m_dCurveLen = dLen;
        }

        #endregion

        #region Methods
        
        /**
         * Returns sorted curves and provides information on whether curve adjacent to these
         * are tangent continuous. All curves are sorted so that the curve end point coincides followed
         * by the start point of the next curve. 2D curves need to be passed in with a list of 2D curves.
         * This routine is very robust because it inspects the orientation and adjusts accordingly.
         * The data structure is important to note that all pCurves know their original orientation
         * and this does not change, the pointers only appear in rSortedCurves.
         * @param dPntToPntTol tolerance between points
         * @param lDimension dimension of curves
         * @param dMaxConnectionAngle max tolerance of angle difference to connect
         * @param crCurves array of curves that are unsorted and non-oriented
         * @param rSortedCurves list of sorted curves that contain pointers to curves that are oriented
         **/
        public static void MakeOrientedAndSortedCurves(double dPntToPntTol, int lDimension, double dMaxConnectionAngle,
     IwTArray<IwCurve> crCurves, IwTList<IwCurveNode> rSortedCurves )
        {
            IwTArray<IwVector3d> vTStarts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vTEnds = new IwTArray<IwVector3d>();
            IwExtent1d sExt = new IwExtent1d();
            int i;
            int lLen = crCurves.Size;
            if (lLen < 1)
            {
                IwAssert.Fails();
                return;
            }
            if (lLen < 2)
            {
                IwCurveNode pNode = new IwCurveNode(crCurves[0], IwOrientationType.SameOrientation, lDimension, false, false);
                // Place it in the ordered list
                rSortedCurves.Append(pNode);
                // Place a null curve at the end of the loop
                IwCurveNode pLast = new IwCurveNode();
                rSortedCurves.Append(pLast);
                return;
            }

            for (i = 0; i < lLen; i++)
            {

                IwCurve pCurve = crCurves[i];
                IwAssert.NotNull(pCurve);
                sExt = pCurve.NaturalInterval;

                IwVector3d sStart = new IwVector3d();
                pCurve.EvaluatePoint(sExt.Min, out sStart);

                IwVector3d sEnd = new IwVector3d();
                pCurve.EvaluatePoint(sExt.Max, out sEnd);
                vTStarts.Add(sStart);
                vTEnds.Add(sEnd);
            }

            IwTArray<IwCurve> crRemaining = new IwTArray<IwCurve>();
            crRemaining.Append(crCurves);

            IwOrientationType eCurveOrient = IwOrientationType.SameOrientation;
            // The chain starts at the first curve that has an endpoint with no partner within
            // tolerance. If every curve is fully matched, the input is treated as a loop, and the
            // first curve stays first in its own orientation.
            for (i = 0; i < lLen; i++)
            {
                // Are any endpoints outside the tolerance from the starting point of first curve
                IwVector3d start = vTStarts[i];
                IwVector3d end = vTEnds[i];

                bool bHasStart = false;
                bool bHasEnd = false;
                for (int j = 0; j < lLen; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    IwVector3d otherStart = vTStarts[j];
                    IwVector3d otherEnd = vTEnds[j];

                    // If it's in tolerance with the i'th curve, this curve can take the second spot
                    if (!bHasStart
                        && (start.DistanceBetween(otherStart) < dPntToPntTol
                        || start.DistanceBetween(otherEnd) < dPntToPntTol))
                    {
                        bHasStart = true;
                    }


                    if (!bHasEnd
                        && (end.DistanceBetween(otherStart) < dPntToPntTol
                        || end.DistanceBetween(otherEnd) < dPntToPntTol))
                    {
                        bHasEnd = true;
                    }
                    if (bHasStart && bHasEnd)
                    {
                        break;
                    }
                }

                if (bHasStart && bHasEnd)
                {
                    continue;
                }

                // It's not an error to find one endpoint with no partner. If both are
                // out of tolerance, the error condition is much more serious.
                if (!bHasStart && !bHasEnd)
                {
                    IwAssert.Fails();
                }

                // We did not find an endpoint in this curve that had any matching
                // partner, so that must be the beginning of our chain

                // Rotate the lists so that this curve is first
                if (i > 0)
                {
                    // All three parallel arrays are rotated by the same amount so that their
                    // indices stay aligned.
                    crRemaining.RotateArray(i);
                    vTStarts.RotateArray(i);
                    vTEnds.RotateArray(i);
                }

                // The chain is oriented so that the END of crCurves[0] connects with
                // the START of crCurves[1] if bHasEnd is true, so we don't need to
                // reverse curve[0]
                if (bHasEnd)
                {
                    break;
                }

                // if the START of crCurves[0] connects with the START
                // of crCurves[1], we need to reverse curve[0]
                eCurveOrient = IwOrientationType.OppositeOrientation;
                break;
            }

            IwTArray<IwCurveNode> sGeoms = new IwTArray<IwCurveNode>();

            // Place it in the ordered list but remove it from the unordered list
            IwCurveNode pHeadNode = new IwCurveNode(crRemaining[0], eCurveOrient, lDimension, false, false);

            sGeoms.Add(pHeadNode);

            IwVector3d sHeadStart = vTStarts[0];
            IwVector3d sHeadEnd = vTEnds[0];

            IwCurve pHeadCurve = crRemaining[0];

            // A null entry marks a curve as used. The search below skips null entries, so no curve
            // is taken twice.
            crRemaining[0] = null;

            IwExtent1d sCurveInterval = pHeadCurve.NaturalInterval;
            IwVector3d[] points = new IwVector3d[3];
            pHeadCurve.Evaluate(sCurveInterval.Min, 2, true, points);
            IwVector3d sTanFirstStart = points[1];
            IwVector3d sD2UFirstStart = points[2];

            pHeadCurve.Evaluate(sCurveInterval.Max, 2, true, points);
            IwVector3d sTanFirstEnd = points[1];
            IwVector3d sD2UFirstEnd = points[2];

            // The head's points and tangents are swapped to match the reversed orientation. Its
            // second derivatives are left as evaluated.
            if (eCurveOrient == IwOrientationType.OppositeOrientation)
            {
                IwMath.Swap(ref sHeadStart, ref sHeadEnd);
                IwMath.Swap(ref sTanFirstStart, ref sTanFirstEnd);
            }

            IwVector3d sTanStart = new IwVector3d();
            IwVector3d sTanEnd = new IwVector3d();
            IwVector3d sD2UEnd = new IwVector3d();

            for (int curveCount = 1; curveCount < lLen; curveCount++)
            {
                // Search for the next endpoint within the tolerance of sHeadEnd
                IwOrientationType eOrient = IwOrientationType.SameOrientation;
                // A sentinel near double.MaxValue. If it survives the search, no remaining curve
                // touches the head end.
                double dStartDist = 1.7976931348623158e+307;
                int lStartIndex = 0;
                IwOrientationType eStartOrient = IwOrientationType.SameOrientation;
                double dDist;

                for (i = 0; i < lLen; i++)
                {

                    if (crRemaining[i] == null)
                    {
                        continue;
                    }

                    // Does the start point coincide with the end of the current chain?
                    dDist = 0.0;
                    // A start-point match is tested first. A curve whose start and end both lie
                    // within tolerance is therefore taken in its own orientation.
                    if (sHeadEnd.DistanceBetween(vTStarts[i]) < dPntToPntTol)
                    {
                        eOrient = IwOrientationType.SameOrientation;
                        dDist = sHeadEnd.DistanceBetween(vTStarts[i]);
                    }
                    // Same for end points
                    else if (sHeadEnd.DistanceBetween(vTEnds[i]) < dPntToPntTol)
                    {
                        eOrient = IwOrientationType.OppositeOrientation;
                        dDist = sHeadEnd.DistanceBetween(vTEnds[i]);
                    }
                    else
                    {
                        continue;
                    }

                    // Among all candidates within tolerance, the closest one wins. Ties keep the
                    // earlier index.
                    if (dDist < dStartDist)
                    {
                        dStartDist = dDist;
                        eStartOrient = eOrient;
                        lStartIndex = i;
                    }
                }

                if (dStartDist < 1.7976931348623158e+307)
                {
                    if (eStartOrient == IwOrientationType.SameOrientation)
                    {
                        sHeadEnd = vTEnds[lStartIndex];
                    }
                    else
                    {
                        sHeadEnd = vTStarts[lStartIndex];
                    }

                    IwCurve pCurve = crRemaining[lStartIndex];

                    sCurveInterval = pCurve.NaturalInterval;
                    IwVector3d[] temp = new IwVector3d[3];

                    // Get the tangent at the start of this segment
                    pCurve.Evaluate(sCurveInterval.Min, 2, true, temp);
                    sTanStart = temp[1];
                    IwVector3d sD2UStart = temp[2];

                    // Get the tangent at the end of this segment
                    pCurve.Evaluate(sCurveInterval.Max, 2, true, temp);
                    sTanEnd = temp[1];
                    sD2UEnd = temp[2];

                    // If this segment is backwards, swap the start and end tangents
                    if (eStartOrient == IwOrientationType.OppositeOrientation)
                    {
                        IwMath.Swap(ref sTanStart, ref sTanEnd);
                        IwMath.Swap(ref sD2UStart, ref sD2UEnd);
                    }

                    // Are the tangents continuous?
                    bool bTangentContinuous = false;
                    // Tangency is tested against the previous curve's oriented end tangent. When
                    // it holds, both the previous node's next-flag and this node's prev-flag are
                    // set.
                    if (sTanStart.IsParallelTo(sTanFirstEnd, 2.0))
                    {
                        // Set the previous curve's sTangentContinuous flag to indicate that it is
                        IwCurveNode pPrevCurve = sGeoms.LastElement;
                        pPrevCurve.m_bIsTangentToNext = true;
                        bTangentContinuous = true;

                        // Test for identical curves
                        double dLen2 = 1.0e-12 * (1.0 + temp[0].MaxDimension);
                        if (sTanStart.DistanceBetween(sTanFirstEnd) < dLen2)
                        {
                            if (sD2UStart.DistanceBetween(sD2UFirstEnd) < dLen2)
                            {
                                pPrevCurve.m_bIsSameAsNext = true;
                            }
                        }
                    }

                    // Keep the end tangent for the next connection
                    sTanFirstEnd = sTanEnd;
                    sD2UFirstEnd = sD2UEnd;

                    // We no longer need also need this element
                    crRemaining[lStartIndex] = null;

                    // Add this curve to the master list of curves
                    IwCurveNode pNode = new IwCurveNode(pCurve, eStartOrient, lDimension, bTangentContinuous, false);
                    sGeoms.Add(pNode);
                }
                else
                {
                    // When no curve connects, the assertion fires and the remaining iterations
                    // keep failing, so the chain holds fewer nodes than the input had curves.
                    IwAssert.Fails();
                }
            }

            // OR the last curve connects back to the first curve
            if (sHeadEnd.DistanceBetween(sHeadStart) < dPntToPntTol)
            {
                IwCurveNode pLast = sGeoms.LastElement;
                if (sTanFirstStart.IsParallelTo(sTanEnd, 2.0))
                {
                    // We have a tangent continuous loop
                    pLast.m_bIsTangentToNext = true;
                    pHeadNode.m_bIsTangentToPrev = true;
                    double dLen2 = 1.0e-12 * (1.0 + sHeadStart.MaxDimension);
                    if (sTanFirstStart.DistanceBetween(sTanEnd) < dLen2)
                    {
                        if (sD2UFirstStart.DistanceBetween(sD2UEnd) < dLen2)
                        {
                            pLast.m_bIsSameAsNext = true;
                        }
                    }

                    // Make the first curve one that is not tangent to its predecessor
                    for (int j = 0; j < sGeoms.Size; j++)
                    {
                        if (!sGeoms[j].m_bIsTangentToPrev)
                        {
                            sGeoms.RotateArray(j);
                            break;
                        }
                    }
                }
            }
            else
            {
                // We have a non-closed boundary
                IwCurveNode pLast = new IwCurveNode();
                sGeoms.Add(pLast);
            }

            for (i = 0; i < sGeoms.Size; i++)
            {
                IwCurveNode geom = sGeoms[i];
                rSortedCurves.Append(geom);
            }
        }

        /**
 * Returns the 3d tangent of the parameter space tangent at the start.
 * @param rMap map between curve and its own edgeuse that's needed for the conversion
 * @param r3DPoint 3D point that can be returned if needed
 */
        public IwVector3d Get3DTanStart(Dictionary<IwCurve, IwEdgeuse> rMap, ref IwVector3d r3DPoint)
        {
            // The terminating node has no curve, so it yields a zero tangent and leaves r3DPoint
            // untouched.
            if (m_pCurve == null)
            {

                return new IwVector3d(0.0, 0.0, 0.0);
            }
            else
            {
                // m_pCurve must be a key in rMap, or the Dictionary indexer throws. The x and y of
                // m_vStart are used as the surface (u,v) point.
                IwSurface pSurface = rMap[m_pCurve].Face.Surface;
                IwVector3d sD10 = new IwVector3d();
                IwVector3d sD01 = new IwVector3d();
                IwVector2d sUV = new IwVector2d(m_vStart.x, m_vStart.y);
                pSurface.Evaluate1stDerivatives(sUV, true, true, out r3DPoint, out sD10, out sD01);
                // Chain rule: a (u,v) direction (a,b) maps to the 3D direction a*Su + b*Sv.
                return m_vTanStart.x * sD10 + m_vTanStart.y * sD01;
            }

        }

        /**
         * Returns the 3d tangent of the parameter space tangent at the end.
         * @param rMap map between curve and its own edgeuse that's needed for the conversion
         * @param r3DPoint 3D point that can be returned if needed
         */
        public IwVector3d Get3DTanEnd(Dictionary<IwCurve, IwEdgeuse> rMap, ref IwVector3d r3DPoint)
        {
            if (m_pCurve == null)
            {
                return new IwVector3d(0.0, 0.0, 0.0);
            }
            IwSurface pSurface = rMap[m_pCurve].Face.Surface;
            IwVector3d sD10 = new IwVector3d();
            IwVector3d sD01 = new IwVector3d();
            IwVector2d sUV = new IwVector2d(m_vEnd.x, m_vEnd.y);
            pSurface.Evaluate1stDerivatives(sUV, true, true, out r3DPoint, out sD10, out sD01);

            return m_vTanEnd.x * sD10 + m_vTanEnd.y * sD01;
        }
        #endregion
    }
}
