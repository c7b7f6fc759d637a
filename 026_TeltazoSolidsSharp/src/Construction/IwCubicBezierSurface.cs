using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// A bicubic Bezier patch stored as its 4x4 control net. BuildBilinear puts sP10 at [0,3] and
    /// sP01 at [3,0], so the second index runs from P00 toward P10 and the first from P00 toward
    /// P01.
    /// </summary>
    public class IwCubicBezierSurface
    {
        #region Data Members

        /// <summary>
        /// Every method assumes all 16 entries are filled. Split and BuildBilinear overwrite
        /// entries in place and never resize the array.
        /// </summary>
        public IwVector3d[,] m_vP = new IwVector3d[4, 4];

        #endregion

        #region Constructors / Destructor

        public IwCubicBezierSurface()
        {
        }

        #endregion

        #region Methods

        /**
 * Calculates the bounding box of the Bezier control points and returns it
 * within pNormalBox. It also calculates the pseudobox of the same and
 * returns it within pPseudoBox.
 */
        public void CalculateBoundingBox(ref IwExtent3d pNormalBox, ref IwPseudoBox pPseudoBox)
        {
            // Sums the two first-index edge differences at the [0..1,0..1] corner. This gives one
            // frame direction for the pseudobox.
            IwVector3d diff = m_vP[0, 0] - m_vP[1, 0] + (m_vP[0, 1] - m_vP[1, 1]);
            // Sums the two second-index differences at the same corner. This gives the second
            // direction, which MakeUnitOrthoVectors turns into an orthonormal frame.
            IwVector3d diff1 = m_vP[0, 0] - m_vP[0, 1] + (m_vP[1, 0] - m_vP[1, 1]);

            // 1.0e-24 is a squared length, so it means a length of about 1.0e-12. Below that no
            // frame can be built, and the pseudobox is left with no basis set.
            if (diff.LengthSquared() > 1.0e-24)
            {
                IwVector3d vec1 = new IwVector3d();
                IwVector3d vec2 = new IwVector3d();
                IwVector3d vec3 = new IwVector3d();
                diff.MakeUnitOrthoVectors(diff1, out vec1, out vec2, out vec3);
                pPseudoBox.Init();
                pPseudoBox.SetBasis(vec1, vec2, vec3);
            }
            else
            {
                pPseudoBox.Init();
            }
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    IwVector3d pnt = m_vP[i, j];
                    // Both boxes are reset only before the first point, so all 16 control points
                    // accumulate into the same extents.
                    if (i == 0 && j == 0)
                    {
                        pNormalBox.Init();
                    }
                    pNormalBox.AddPoint3d(pnt);
                    pPseudoBox.AddPoint3d(pnt);
                }
            }
        }

        /**
 * Splits a cubic Bezier surface at a parametric direction and this surface
 * into two Bezier surfaces.
 * @param eSurfParam direction to split at.
 * @param sSplitPnt point to split at
 * @param sDU u-derivative at the split point
 * @param sDV v-derivative at the split point
 * @param sDUV uv-derivative at the split point
 * @param sSplitPnt2 point to split the another direction at
 * @param sDU2 u-derivative at the split point in the other direction
 * @param sDV2 v-derivative at the split point in the other direction
 * @param sDUV2 uv-derivative at the split point in the other direction
 * @param rSurf1 split result on one side
 * @param rSurf2 split reustlz on the other side
 */
        public void Split(IwSrfParamType eSurfParam, IwVector3d sSplitPnt, IwVector3d sDU, IwVector3d sDV, IwVector3d sDUV, IwVector3d sSplitPnt2, IwVector3d sDU2, IwVector3d sDV2, IwVector3d sDUV2, IwCubicBezierSurface rSurf1, IwCubicBezierSurface rSurf2)
        {
            // In the U case each row is halved along the second index, and rSurf1 keeps columns
            // 0..1 while rSurf2 keeps columns 2..3. Rows 0 and 3 at the split get their edge
            // control points from the supplied point and derivatives: sSplitPnt is placed on row 0
            // and sSplitPnt2 on row 3.
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                bool bSurf1IsThisU = false;
                // When an output is this surface, the entries it would copy are already in place
                // and the copy is skipped. The midpoints are computed per row from entries that
                // row has not yet overwritten.
                if (rSurf1 == this)
                {
                    bSurf1IsThisU = true;
                }

                bool bSurf2IsThisU = false;
                if (rSurf2 == this)
                {
                    bSurf2IsThisU = true;
                }

                for (int i = 0; i < 4; i++)
                {
                    if (!bSurf1IsThisU)
                    {
                        rSurf1.m_vP[i, 0] = m_vP[i, 0];
                    }
                    // Averaging adjacent control points gives the first de Casteljau level at the
                    // parameter midpoint. For example, (0,0,0) and (3,0,0) give (1.5,0,0).
                    rSurf1.m_vP[i, 1] = (m_vP[i, 0] + m_vP[i, 1]) / 2.0;

                    if (!bSurf2IsThisU)
                    {
                        rSurf2.m_vP[i, 3] = m_vP[i, 3];
                    }
                    rSurf2.m_vP[i, 2] = (m_vP[i, 2] + m_vP[i, 3]) / 2.0;
                }
                // A cubic Bezier's end derivative equals 3 times the first control-polygon leg, so
                // a derivative divided by 3 gives the offset to the neighbouring control point.
                IwVector3d vec1 = sDV / 3.0;
                rSurf1.m_vP[0, 3] = rSurf2.m_vP[0, 0] = sSplitPnt;
                rSurf1.m_vP[1, 3] = rSurf2.m_vP[1, 0] = sSplitPnt + vec1;
                IwVector3d vec2 = sDU / 3.0;
                rSurf1.m_vP[0, 2] = sSplitPnt - vec2;
                rSurf2.m_vP[0, 1] = sSplitPnt + vec2;
                // The twist is 9 times (P11 - P10 - P01 + P00), so the cross derivative divided by
                // 9 moves the inner corner point off the parallelogram formed by the two edge
                // offsets.
                IwVector3d vec3 = sDUV / 9.0;
                // The twist is subtracted on the side that lies before the split and added on the
                // side after it, because one edge offset points backwards.
                rSurf1.m_vP[1, 2] = rSurf1.m_vP[0, 2] + vec1 - vec3;
                rSurf2.m_vP[1, 1] = rSurf2.m_vP[0, 1] + vec1 + vec3;
                rSurf1.m_vP[3, 3] = rSurf2.m_vP[3, 0] = sSplitPnt2;
                IwVector3d vec4 = sDV2 / 3.0;
                rSurf1.m_vP[2, 3] = rSurf2.m_vP[2, 0] = sSplitPnt2 - vec4;
                IwVector3d vec5 = sDU2 / 3.0;
                rSurf1.m_vP[3, 2] = sSplitPnt2 - vec5;
                rSurf2.m_vP[3, 1] = sSplitPnt2 + vec5;
                IwVector3d vec6 = sDUV2 / 9.0;
                rSurf1.m_vP[2, 2] = rSurf1.m_vP[3, 2] - vec4 + vec6;
                rSurf2.m_vP[2, 1] = rSurf2.m_vP[3, 1] - vec4 - vec6;
            }
            // Mirrors the U case with the indices swapped: each column is halved along the first
            // index, and the split points land on columns 0 and 3.
            if (eSurfParam == IwSrfParamType.VDirection)
            {
                bool bSurf1IsThisV = false;
                if (rSurf1 == this)
                {
                    bSurf1IsThisV = true;
                }
                bool bSurf2IsThisV = false;
                if (rSurf2 == this)
                {
                    bSurf2IsThisV = true;
                }
                for (int j = 0; j < 4; j++)
                {
                    if (!bSurf1IsThisV)
                    {
                        rSurf1.m_vP[0, j] = m_vP[0, j];
                    }
                    rSurf1.m_vP[1, j] = (m_vP[0, j] + m_vP[1, j]) / 2.0;

                    if (!bSurf2IsThisV)
                    {
                        rSurf2.m_vP[3, j] = m_vP[3, j];
                    }
                    rSurf2.m_vP[2, j] = (m_vP[2, j] + m_vP[3, j]) / 2.0;
                }
                IwVector3d vec7 = sDV / 3.0;
                IwVector3d vec8 = sDU / 3.0;
                IwVector3d vec9 = sDUV / 9.0;
                rSurf1.m_vP[3, 0] = rSurf2.m_vP[0, 0] = sSplitPnt;
                rSurf1.m_vP[3, 1] = rSurf2.m_vP[0, 1] = sSplitPnt + vec8;
                rSurf1.m_vP[2, 0] = sSplitPnt - vec7;
                rSurf2.m_vP[1, 0] = sSplitPnt + vec7;
                rSurf1.m_vP[2, 1] = rSurf1.m_vP[2, 0] + vec8 - vec9;
                rSurf2.m_vP[1, 1] = rSurf2.m_vP[1, 0] + vec8 + vec9;
                IwVector3d vec10 = sDV2 / 3.0;
                IwVector3d vec11 = sDU2 / 3.0;
                IwVector3d vec12 = sDUV2 / 9.0;
                rSurf1.m_vP[3, 3] = rSurf2.m_vP[0, 3] = sSplitPnt2;
                rSurf1.m_vP[3, 2] = rSurf2.m_vP[0, 2] = sSplitPnt2 - vec11;
                rSurf1.m_vP[2, 3] = sSplitPnt2 - vec10;
                rSurf2.m_vP[1, 3] = sSplitPnt2 + vec10;
                rSurf1.m_vP[2, 2] = rSurf1.m_vP[2, 3] - vec11 + vec12;
                rSurf2.m_vP[1, 2] = rSurf2.m_vP[1, 3] - vec11 - vec12;
            }
        }

        /**
 * Creates a bilinear Bezier surface. 
 * @param sP00 control point 0,0
 * @param sP10 control point 1,0
 * @param sP01 control point 0,1
 * @param sP11 control point 1,1
 */
        public void BuildBilinear(IwVector3d sP00, IwVector3d sP10, IwVector3d sP01, IwVector3d sP11)
        {
            // The four corners take the given points. Every other control point is placed at the
            // 1/3 and 2/3 positions along straight lines, so the patch reproduces the bilinear
            // surface exactly.
            m_vP[0, 0] = sP00;
            m_vP[0, 3] = sP10;
            m_vP[3, 0] = sP01;
            m_vP[3, 3] = sP11;
            IwVector3d diff = sP10 - sP00;
            m_vP[0, 1] = sP00 + diff / 3.0;
            m_vP[0, 2] = sP00 + 2.0 * diff / 3.0;
            diff = sP01 - sP00;
            m_vP[1, 0] = sP00 + diff / 3.0;
            m_vP[2, 0] = sP00 + 2.0 * diff / 3.0;
            diff = sP11 - sP10;
            m_vP[1, 3] = m_vP[0, 3] + diff / 3.0;
            m_vP[2, 3] = m_vP[0, 3] + 2.0 * diff / 3.0;
            diff = sP11 - sP01;
            m_vP[3, 1] = m_vP[3, 0] + diff / 3.0;
            m_vP[3, 2] = m_vP[3, 0] + 2.0 * diff / 3.0;
            // The interior rows are interpolated between edge points that were already computed,
            // so the boundary edges must be filled in before this step.
            diff = m_vP[1, 3] - m_vP[1, 0];
            m_vP[1, 1] = m_vP[1, 0] + diff / 3.0;
            m_vP[1, 2] = m_vP[1, 0] + 2.0 * diff / 3.0;
            diff = m_vP[2, 3] - m_vP[2, 0];
            m_vP[2, 1] = m_vP[2, 0] + diff / 3.0;
            m_vP[2, 2] = m_vP[2, 0] + 2.0 * diff / 3.0;
        }

        /**
 * Determines the maximum deviation from the Bezier control values and 
 * the linear approximation of these points.  
 * This calculation applies to the geometry of the control points of the 
 * Bezier. This does not relate to the actual geometrical deviation from the 
 * Bezier because the Bezier can meander in and out of the region defined by 
 * the control points.
 * This method should only be used for determining whether splitting is 
 * needed and is a generous number.
 * @param bDoChordHeight do you want the chord height?
 * @param bDoAngle do you want the angle?
 * @param pdUChordHeight pointer to normalized chord height in U direction
 * @param pdVChordHeight pointer to normlaized chord height in the V direction
 * @param pdUAngleDeg pointer to location to receive degrees in the U
 * physical direction
 * @param pdVAngleDeg pointer to location to receive degrees in the V
 *  physical direction
 */
        public void ComputeNetConstants(bool bDoChordHeight, bool bDoAngle, out double pdUChordHeight, out double pdVChordHeight, out double pdUAngleDeg, out double pdVAngleDeg)
        {
            double dMaxUAngle = 0.0;
            double dMaxVAngle = 0.0;
            pdUChordHeight = 0.0 ;
            pdVChordHeight = 0.0;
            pdUAngleDeg = 0.0;
            pdVAngleDeg = 0.0;
            IwVector3d vec1;
            for (int uIndex = 0; uIndex < 4; uIndex++)
            {
                IwVector3d StartCP = m_vP[uIndex, 0];
                IwVector3d Diff = new IwVector3d();
                if (bDoChordHeight)
                {
                    // The chord runs from the first to the last control point of the row. If those
                    // two coincide, the chord falls back to point 2 and then point 1.
                    Diff = (m_vP[uIndex, 3] - StartCP);
                    int diffIndex = 2;
                    while (Diff.LengthSquared() < 1.0e-24)
                    {
                        Diff = (m_vP[uIndex, diffIndex] - StartCP);

                        if (diffIndex == 1)
                        {
                            break;
                        }

                        diffIndex--;
                    }

                    // A row whose control points all coincide with its start is skipped entirely.
                    // This also skips its angle contribution, but only when chord height is
                    // requested.
                    if (Diff.LengthSquared() < 1.0e-24)
                    {
                        continue;
                    }
                }
                double dAngle = 0.0;
                IwVector3d vec3;
                vec3 = new IwVector3d(0.0, 0.0, 0.0);
                IwVector3d lastCPPos = StartCP;
                for (int vIndex = 1; vIndex < 4; vIndex++)
                {
                    vec1 = m_vP[uIndex, vIndex];
                    if (bDoChordHeight)
                    {
                        double dLen;
                        IwGeometryUtilities.LineClosestPoint(StartCP, Diff, vec1, out dLen);
                        IwVector3d vec5 = StartCP + Diff * dLen;
                        IwVector3d vec6 = vec1 - vec5;
                        double dVal = vec6.LengthSquared();
                        if (dVal > pdUChordHeight)
                        {
                            pdUChordHeight = dVal;
                        }
                    }
                    if (bDoAngle)
                    {
                        IwVector3d vec7 = vec1 - lastCPPos;
                        double dLength = vec7.Length();
                        // Legs shorter than 1e-4 times (1 + the point's largest coordinate) are
                        // ignored. Because the continue also skips the lastCPPos update, the next
                        // leg is then measured from the last kept point.
                        double dLen2 = 9.999999999999999e-05 * (1.0 + vec1.MaxDimension);
                        if (dLength < dLen2)
                        {
                            continue;
                        }
                        vec7 /= dLength;
                        if (vec3.LengthSquared() > 1.0e-24)
                        {
                            double dVal2 = vec7.Dot(vec3);
                            // The dot product is clamped to [-1,1] so that rounding cannot push
                            // ArcCosine outside its domain.
                            if (dVal2 > 1.0)
                            {
                                dVal2 = 1.0;
                            }
                            if (dVal2 < -1.0)
                            {
                                dVal2 = -1.0;
                            }
                            // The turning angles between successive legs are summed. For example,
                            // a straight row gives 0, and a row with one right-angle turn gives
                            // PI/2, which is reported as 90 degrees.
                            dAngle += IwMath.ArcCosine(dVal2);
                        }
                        vec3.x = vec7.x;
                        vec3.y = vec7.y;
                        vec3.z = vec7.z;
                    }
                    lastCPPos.x = vec1.x;
                    lastCPPos.y = vec1.y;
                    lastCPPos.z = vec1.z;
                }
                if (dAngle > dMaxUAngle)
                {
                    dMaxUAngle = dAngle;
                }
            }
            // Same procedure as above, run down each column along the first index.
            for (int vIndex2 = 0; vIndex2 < 4; vIndex2++)
            {
                IwVector3d StartCP = m_vP[0, vIndex2];
                IwVector3d Diff = new IwVector3d();
                if (bDoChordHeight)
                {
                    Diff = (m_vP[3, vIndex2] - StartCP);
                    int diffIndex = 2;
                    while (Diff.LengthSquared() < 1.0e-24)
                    {
                        Diff = (m_vP[diffIndex, vIndex2] - StartCP);

                        if (diffIndex == 1)
                        {
                            break;
                        }

                        diffIndex--;
                    }

                    if (Diff.LengthSquared() < 1.0e-24)
                    {
                        continue;
                    }
                }
                double dAngle = 0.0;
                IwVector3d vec10 = new IwVector3d(0.0, 0.0, 0.0);
                IwVector3d lastCPPos = m_vP[0, vIndex2];
                for (int uIndex = 1; uIndex < 4; uIndex++)
                {
                    IwVector3d vec11 = m_vP[uIndex, vIndex2];
                    if (bDoChordHeight)
                    {
                        double dLen;
                        IwGeometryUtilities.LineClosestPoint(StartCP, Diff, vec11, out dLen);
                        IwVector3d vec12 = StartCP + Diff * dLen;
                        IwVector3d vec13 = vec11 - vec12;
                        double dVal = vec13.LengthSquared();
                        if (dVal > pdVChordHeight)
                        {
                            pdVChordHeight = dVal;
                        }
                    }
                    if (bDoAngle)
                    {
                        IwVector3d vec7 = vec11 - lastCPPos;
                        double dLen2 = 9.999999999999999e-05 * (1.0 + vec11.MaxDimension);
                        double dLength = vec7.Length();
                        if (dLength < dLen2)
                        {
                            continue;
                        }
                        vec7 /= dLength;

                        if (vec10.LengthSquared() > 1.0E-24)
                        {
                            double dVal2 = vec7.Dot(vec10);

                            if (dVal2 > 1.0)
                            {
                                dVal2 = 1.0;
                            }
                            if (dVal2 < -1.0)
                            {
                                dVal2 = -1.0;
                            }
                            dAngle += IwMath.ArcCosine(dVal2);
                        }
                        vec10.x = vec7.x;
                        vec10.y = vec7.y;
                        vec10.z = vec7.z;
                    }
                    lastCPPos.x = vec11.x;
                    lastCPPos.y = vec11.y;
                    lastCPPos.z = vec11.z;
                }
                if (dAngle > dMaxVAngle)
                {
                    dMaxVAngle = dAngle;
                }
            }

            pdUAngleDeg = dMaxUAngle * 180.0 / Math.PI;
            pdVAngleDeg = dMaxVAngle * 180.0 / Math.PI;
            pdUChordHeight = IwMath.Sqrt(pdUChordHeight);
            pdVChordHeight = IwMath.Sqrt(pdVChordHeight);
        }

        /**
 * Obtains corner control points of surface.
 * @param rP00 0,0
 * @param rP10 1,0
 * @param rP11 1,1
 * @param rP01 0,1
 */
        public void GetCorners(IwVector3d rP00, IwVector3d rP10, IwVector3d rP11, IwVector3d rP01)
        {
            rP00 = m_vP[0, 0];
            rP10 = m_vP[0, 3];
            rP11 = m_vP[3, 3];
            rP01 = m_vP[3, 0];
        }
        #endregion
    }
}
