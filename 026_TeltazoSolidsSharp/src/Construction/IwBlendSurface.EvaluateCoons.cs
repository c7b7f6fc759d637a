/*
 * Builds and evaluates surfaces that fill the region bounded by four curves held in the fields
 * m_pSection, m_pTopSection, m_pRail1 and m_pRail2. CreateVariationalBlendUntrimmed samples those
 * curves and derives one plane direction from the section corners. It then drops each curve onto a
 * plane projection surface and constrains a variational surface along the resulting parameter
 * curves. EvaluateCoons and EvaluateTriangularCoons each compute one point at a (u, v) pair, with
 * u running along the sections and v along the rails; the triangular variant uses TopSection where
 * the other uses Rail2. Without derivatives the point is a bilinear Coons blend; with them it is a
 * cubic Hermite weighting of a 5×5 matrix of boundary points and cross derivatives. All three
 * methods only read the four boundary fields, taking points from Evaluate and cross derivatives
 * from ComputeCrossDerivs.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
    {
        /// <summary>
        /// Builds a B-spline surface spanning the four boundaries. It derives a common direction
        /// from the section corners, builds a plane projection surface from the curves, drops each
        /// curve onto it, attaches one blend-section constraint per curve, and returns what
        /// CreateVariationalSurface produces through rpBlendingSurface. d3DTolerance goes both to
        /// the variational surface and to every DropCurve call.
        /// </summary>
        public void CreateVariationalBlendUntrimmed(double d3DTolerance, out IwBSplineSurface rpBlendingSurface)
        {
            #region Corner points and boundary distances - diagnostic.
            IwVector3d vU0StartPoint;
            IwVector3d vU0EndPoint;
            IwVector3d vV0StartPoint;
            IwVector3d vV0EndPoint;
            // One scratch array is shared by all eight Evaluate calls below; only the point
            // outputs are kept.
            IwTArray<IwVector3d> vOutUVDerivatives = new IwTArray<IwVector3d>();

            // Section and TopSection are sampled at 0 and 1 to get the four corners, which later
            // feed the bilinear surface, the plane direction and the projection points.
            m_pSection.Evaluate(0.0, 0, out vU0StartPoint, vOutUVDerivatives);
            m_pSection.Evaluate(1.0, 0, out vU0EndPoint, vOutUVDerivatives);
            m_pTopSection.Evaluate(0.0, 0, out vV0StartPoint, vOutUVDerivatives);
            m_pTopSection.Evaluate(1.0, 0, out vV0EndPoint, vOutUVDerivatives);

            IwVector3d vU1StartPoint;
            IwVector3d vU1EndPoint;
            IwVector3d vV1StartPoint;
            IwVector3d vV1EndPoint;

            // The rail endpoints are sampled the same way so their gaps to the section endpoints
            // can be measured.
            m_pRail1.Evaluate(0.0, 0, out vU1StartPoint, vOutUVDerivatives);
            m_pRail1.Evaluate(1.0, 0, out vU1EndPoint, vOutUVDerivatives);
            m_pRail2.Evaluate(0.0, 0, out vV1StartPoint, vOutUVDerivatives);
            m_pRail2.Evaluate(1.0, 0, out vV1EndPoint, vOutUVDerivatives);

            // The four gaps pair Section(0) with Rail1(0), Section(1) with Rail2(0), TopSection(0)
            // with Rail1(1) and TopSection(1) with Rail2(1); boundaries that meet end to end give
            // four gaps near zero.
            var dU0StartToU1StartDist =
                vU0StartPoint.DistanceBetween(vU1StartPoint);
            var dU0EndToU1EndDist =
                vU0EndPoint.DistanceBetween(vV1StartPoint);

            var dV0StartToV1StartDist =
                vV0StartPoint.DistanceBetween(vU1EndPoint);
            var dV0EndToV1EndDist =
                vV0EndPoint.DistanceBetween(vV1EndPoint);


            // dOutDist is the largest of the four gaps. Example: gaps of 0.001, 0.0, 0.003 and
            // 0.002 give 0.003.
            var dOutDist =
                System.Math.Max(System.Math.Max(dU0StartToU1StartDist, dU0EndToU1EndDist),
                    System.Math.Max(dV0StartToV1StartDist, dV0EndToV1EndDist));
            #endregion

            // With 20 intervals and an inclusive loop bound, each curve is sampled 21 times at u =
            // 0, 0.05, ..., 1.0.
            const int iUNumUbounds = 20;
            
            for (var i = 0; i <= iUNumUbounds; i++)
            {
                // Multiplying by 1.0 first makes the division floating point; plain i /
                // iUNumUbounds would be integer division and give 0 for every i below 20.
                var dU = (double)1.0 * i / iUNumUbounds;

                // Each curve gets its own colour, set just before its Draw: Section red, Rail2
                // yellow, TopSection green, Rail1 blue.
                Gfx.Red();

                IwVector3d vPnt;
                IwVector3d vDu;
                IwVector3d vDv;
                IwVector3d vDc;

                // Only the second output, vDu, is drawn, anchored at the sampled point vPnt; the
                // other outputs are overwritten by the next call.
                m_pSection.ComputeCrossDerivs(dU, out vPnt, out vDu, out vDv, out vDc);
                vDu.Draw(vPnt);


                Gfx.Yellow();

                m_pRail2.ComputeCrossDerivs(dU, out vPnt, out vDu, out vDv, out vDc);
                vDu.Draw(vPnt);

                Gfx.Green();
                m_pTopSection.ComputeCrossDerivs(dU, out vPnt, out vDu, out vDv, out vDc);
                vDu.Draw(vPnt);
                Gfx.Blue();

                m_pRail1.ComputeCrossDerivs(dU, out vPnt, out vDu, out vDv, out vDc);
                vDu.Draw(vPnt);
            }

            // Create bilinear surface from the corner points of the blend curves.
            IwBSplineSurface xBilinearSurface;
            // The corners are passed in the order Section start, Section end, TopSection start,
            // TopSection end. Rail endpoints play no part here.
            IwBSplineSurface.CreateBilinearSurface(vU0StartPoint, vU0EndPoint,
                vV0StartPoint, vV0EndPoint, out xBilinearSurface);

            // vPlaneDir1 runs along Section, and vPlaneDir2 runs from Section's start to
            // TopSection's start; their product is a direction off the corner quad at Section(0).
            var vPlaneDir1 = vU0EndPoint - vU0StartPoint;
            var vPlaneDir2 = vV0StartPoint - vU0StartPoint;

            var vCross = vPlaneDir1*vPlaneDir2;
            // The opposite corner, TopSection(1), gives a second product from its own two edges.
            // That product may point to the other side of the quad.
            var vOtherDir1 = vV0StartPoint - vV0EndPoint;
            var vOtherDir2 = vU0EndPoint - vV0EndPoint;
            var vOtherCross = vOtherDir1*vOtherDir2;
            // A negative dot product means the two directions point to opposite sides, so one is
            // flipped before they are summed to keep them from cancelling. Example: (0,0,1) and
            // (0,0,-1) would sum to zero, but after the flip they sum to (0,0,2), which unitizes
            // to (0,0,1).
            if (vCross.Dot(vOtherCross) < 0.0)
            {
                vOtherCross *= -1.0;
            }

            var vAverageVector = vCross + vOtherCross;
            // Once unitized, the summed direction is reused unchanged for every projection point.
            vAverageVector.Unitize();

            var xPoints = new IwTArray<IwVector3d>();
            var xPlaneVecs = new IwTArray<IwVector3d>();

            // The points follow the same corner order as the bilinear surface. Each one pairs by
            // index with an entry of xPlaneVecs.
            xPoints.Add(vU0StartPoint);
            xPoints.Add(vU0EndPoint);
            xPoints.Add(vV0StartPoint);
            xPoints.Add(vV0EndPoint);

            // Four identical directions keep xPlaneVecs the same length as xPoints, so index i of
            // one matches index i of the other.
            xPlaneVecs.Add(vAverageVector);
            xPlaneVecs.Add(vAverageVector);
            xPlaneVecs.Add(vAverageVector);
            xPlaneVecs.Add(vAverageVector);

            // create a plane projection surface from the 4 points, which will lie on that surface.
            var xProjSurface =
                IwVariationalSurface.CreatePlaneProjectionSurface(new IwTArray<IwCurve>
                    {
                        m_pSection.Curve3D,
                        m_pRail2.Curve3D,
                        m_pTopSection.Curve3D,
                        m_pRail1.Curve3D
                    }, xPoints, xPlaneVecs);


            // Create variational surface to fill in the middle of these 4 curves.
            var xProjectionSurface = xProjSurface;

            // The variational surface wraps xProjectionSurface. The four DropCurve calls below go
            // through its ProjectionSurface, so the parameter curves belong to the surface passed
            // in here.
            var xVariationalSurface = new IwVariationalSurface(5, 6, 6, 3, xProjectionSurface,
                d3DTolerance, false);
            // Subdivision is capped at 7 levels, and the curve penalty is cut to a thousandth of
            // its constructed value (1.0 would become 0.001). Both settings are made before any
            // constraint is added.
            xVariationalSurface.MaximumSubdivisionLevel = 7;
            xVariationalSurface.m_curvePenaltyValue /= 1000.0;

            // Calculate param curves to project the 3D blend curves to the planar configuration
            // This configuration will be used for the blend algorithm.

            IwCurve xParamCurveU0;
            IwCurve xParamCurveU1;
            IwCurve xParamCurveV0;
            IwCurve xParamCurveV1;


            // Each boundary is dropped with the same tolerance, in the order Section, Rail2,
            // TopSection, Rail1 into U0, U1, V0, V1. This matches the order of the curve list
            // given to the projection surface.
            var iRtnCode = xVariationalSurface.ProjectionSurface.DropCurve(m_pSection.Curve3D, d3DTolerance,
                out xParamCurveU0);
            iRtnCode = xVariationalSurface.ProjectionSurface.DropCurve(m_pRail2.Curve3D, d3DTolerance,
                out xParamCurveU1);
            iRtnCode = xVariationalSurface.ProjectionSurface.DropCurve(m_pTopSection.Curve3D, d3DTolerance,
                out xParamCurveV0);
            iRtnCode = xVariationalSurface.ProjectionSurface.DropCurve(m_pRail1.Curve3D, d3DTolerance,
                out xParamCurveV1);
            
            // Add blend section constraints, these are the required one's to guide the blend
            // along the 4 boundary curves.
            xVariationalSurface.AddBlendSectionConstraint(xParamCurveU0, 1.0, m_pSection,
                IwContinuityType.MathContinuity1And2, 0.01, null);
            // Like the one above, each constraint pairs a parameter curve with the boundary it was
            // dropped from, using the same weight, continuity type and value. Mixing up the pairs
            // would tie a boundary to another region of the parameter domain.
            xVariationalSurface.AddBlendSectionConstraint(xParamCurveU1, 1.0, m_pRail2,
                IwContinuityType.MathContinuity1And2, 0.01, null);
            xVariationalSurface.AddBlendSectionConstraint(xParamCurveV0, 1.0, m_pTopSection,
                IwContinuityType.MathContinuity1And2, 0.01, null);
            xVariationalSurface.AddBlendSectionConstraint(xParamCurveV1, 1.0, m_pRail1,
                IwContinuityType.MathContinuity1And2, 0.01, null);
                        
            // Create the blend surface.
            double dDeviation, dTolerance, dChecked, dMaxDeviation;
            // All four constraints are in place before the surface is created. The result goes to
            // rpBlendingSurface, and four deviation and tolerance figures come back through out
            // parameters.
            rpBlendingSurface = xVariationalSurface.CreateVariationalSurface(true, 
                                out dDeviation,
                                out dTolerance,
                                out dChecked,
                                out dMaxDeviation);
            
        }
        
        /// <summary>
        /// Computes one point of a Coons patch at crUV, where x is the parameter along Section and
        /// TopSection and y the parameter along Rail1 and Rail2; the corner samples at 0 and 1 fix
        /// the domain as the unit square. Without derivatives it returns the bilinear Coons point.
        /// With derivatives it fills a 5×5 matrix of boundary points, negated corners and cross
        /// derivatives, and weighs it on both sides with cubic Hermite coefficients in x and y.
        /// </summary>
        public void EvaluateCoons(
            IwVector2d crUV, 
            bool bUseDerivatives, 
            out IwVector3d rPnt)
        {
            // xVertex and yVertex hold Section(x) and TopSection(x), and vTempPnt, vTempDerU,
            // vTempDerV and vTempDerX hold the four corners. vTempDerW and vTempDerY hold Rail1(y)
            // and Rail2(y). Despite "Der" in several names, every one of these is a point from
            // Evaluate.
            var xVertex = default(IwVector3d);
            var yVertex = default(IwVector3d);
            var vTempPnt = default(IwVector3d);
            var vTempDerU = default(IwVector3d);
            var vTempDerV = default(IwVector3d);
            var vTempDerX = default(IwVector3d);
            var vTempDerY = default(IwVector3d);
            var vTempDerW = default(IwVector3d);

            

            var xTmpOutUVDers = new IwTArray<IwVector3d>();

            // The corners are taken in the order Section(0), Section(1), TopSection(0),
            // TopSection(1).
            m_pSection.Evaluate(0.0, 0, out vTempPnt, xTmpOutUVDers);
            m_pSection.Evaluate(1.0, 0, out vTempDerU, xTmpOutUVDers);
            m_pTopSection.Evaluate(0.0, 0, out vTempDerV, xTmpOutUVDers);
            m_pTopSection.Evaluate(1.0, 0, out vTempDerX, xTmpOutUVDers);

            // The u parameter runs along m_pSection and m_pTopSection, and the v parameter runs along m_pRail1 and m_pRail2.
            m_pSection.Evaluate(crUV.x, 0, out xVertex, xTmpOutUVDers);
            m_pTopSection.Evaluate(crUV.x, 0, out yVertex, xTmpOutUVDers);

            // The rails are sampled at y, the other parameter.
            m_pRail1.Evaluate(crUV.y, 0, out vTempDerW, xTmpOutUVDers);
            m_pRail2.Evaluate(crUV.y, 0, out vTempDerY, xTmpOutUVDers);

            // dV and dV0 are the linear weights 1-x and x along the sections; dU0 and dU1 are 1-y
            // and y across them. Example at crUV = (0.25, 0.5): dV = 0.75, dV0 = 0.25, dU0 = dU1 =
            // 0.5.
            var dV = 1 - crUV.x;
            var dV0 = crUV.x;
            var dU0 = 1 - crUV.y;
            var dU1 = crUV.y;

            // Bilinear Coons blend: the two ruled interpolations are added and the bilinear corner
            // patch is subtracted so each corner is counted once. At (0,0) the sum is m_pSection(0) +
            // m_pRail1(0) - m_pSection(0) = m_pRail1(0).
            var vPoint = xVertex*dU0 +
                         yVertex*dU1 +
                         (dV*vTempDerW + dV0*vTempDerY) -
                         (dU0*(dV*vTempPnt + dV0*vTempDerU) +
                          dU1*(dV*vTempDerV + dV0*vTempDerX));

            // Without derivatives the bilinear Coons point is the result, and the Hermite matrix
            // below is never built.
            if (!bUseDerivatives)
            {
                rPnt = vPoint;
                return;
            }
            // Matrix indices match the five weights built at the end. Index 0 has weight 1,
            // indices 1 and 2 take the Hermite point coefficients, and indices 3 and 4 take the
            // damped Hermite derivative coefficients.
            var xControlPts = new IwPointMatrix(5, 5);

            IwVector3d vCrossPnt;
            IwVector3d vTempDv;
            IwVector3d vTempDc;

            // U0 is Section, V0 TopSection, U1 Rail1 and V1 Rail2. The suffix 0, U/V or 1 tells
            // where along the curve the second ComputeCrossDerivs output was taken; the other
            // outputs land in shared temporaries.
            IwVector3d vU0Der0, vU0DerU, vU0Der1;
            IwVector3d vV0Der0, vV0DerU, vV0Der1;
            IwVector3d vU1Der0, vU1DerV, vU1Der1;
            IwVector3d vV1Der0, vV1DerV, vV1Der1;
            
            // Get the derivatives of the blend curves
            m_pSection.ComputeCrossDerivs(0.0, out vCrossPnt, out vU0Der0, out vTempDv, out vTempDc);
            m_pSection.ComputeCrossDerivs(crUV.x, out vCrossPnt, out vU0DerU, out vTempDv, out vTempDc);
            m_pSection.ComputeCrossDerivs(1.0, out vCrossPnt, out vU0Der1, out vTempDv, out vTempDc);

            m_pTopSection.ComputeCrossDerivs(0.0, out vCrossPnt, out vV0Der0, out vTempDv, out vTempDc);
            m_pTopSection.ComputeCrossDerivs(crUV.x, out vCrossPnt, out vV0DerU, out vTempDv, out vTempDc);
            m_pTopSection.ComputeCrossDerivs(1.0, out vCrossPnt, out vV0Der1, out vTempDv, out vTempDc);

            // The rails use y as their running parameter, while the sections use x.
            m_pRail1.ComputeCrossDerivs(0.0, out vCrossPnt, out vU1Der0, out vTempDv, out vTempDc);
            m_pRail1.ComputeCrossDerivs(crUV.y, out vCrossPnt, out vU1DerV, out vTempDv, out vTempDc);
            m_pRail1.ComputeCrossDerivs(1.0, out vCrossPnt, out vU1Der1, out vTempDv, out vTempDc);

            m_pRail2.ComputeCrossDerivs(0.0, out vCrossPnt, out vV1Der0, out vTempDv, out vTempDc);
            m_pRail2.ComputeCrossDerivs(crUV.y, out vCrossPnt, out vV1DerV, out vTempDv, out vTempDc);
            m_pRail2.ComputeCrossDerivs(1.0, out vCrossPnt, out vV1Der1, out vTempDv, out vTempDc);

            IwVector3d vZero = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d vNegDerU = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d vNegDerV = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d vNegDu = new IwVector3d(0.0, 0.0, 0.0);
            
            // Entry (0,0) is zero, so the product of the two constant weights adds nothing. The
            // rest of row 0 holds Section(x), TopSection(x) and their cross derivatives at x, each
            // scaled only by a y coefficient.
            xControlPts.SetAt(0, 0, new IwVector3d(0.0, 0.0, 0.0));
            xControlPts.SetAt(0, 1, xVertex);
            xControlPts.SetAt(0, 2, yVertex);
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(0, 3, vZero);
                xControlPts.SetAt(0, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(0, 3, vU0DerU);
                xControlPts.SetAt(0, 4, vV0DerU);
            }

            // Row 1 is scaled by h00(x). It holds Rail1(y) in column 0 plus the negated Section(0)
            // and TopSection(0) corners and their cross derivatives at 0. The minus signs remove
            // corner contributions that the boundary terms already include.
            xControlPts.SetAt(1, 0, vTempDerW);
            xControlPts.SetAt(1, 1, -vTempPnt);
            xControlPts.SetAt(1, 2, -vTempDerV);
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(1, 3, vZero);
                xControlPts.SetAt(1, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(1, 3, -vU0Der0);
                xControlPts.SetAt(1, 4, -vV0Der0);
            }

            // Row 2 mirrors row 1 at the far end. It holds Rail2(y) and the negated corners and
            // derivatives at parameter 1, scaled by h01(x).
            xControlPts.SetAt(2, 0, vTempDerY);
            xControlPts.SetAt(2, 1, -vTempDerU);
            xControlPts.SetAt(2, 2, -vTempDerX);
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(2, 3, vZero);
                xControlPts.SetAt(2, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(2, 3, -vU0Der1);
                xControlPts.SetAt(2, 4, -vV0Der1);
            }
            
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(3, 0, vZero);
                xControlPts.SetAt(3, 1, vZero);
                xControlPts.SetAt(3, 2, vZero);
                xControlPts.SetAt(3, 3, vZero);
                xControlPts.SetAt(3, 4, vZero);
            }
            else
            {
                // Row 3 is scaled by the damped h10(x). It holds Rail1's cross derivative at y and
                // negated at 0 and 1, followed by two zero vectors.
                xControlPts.SetAt(3, 0, vU1DerV);
                xControlPts.SetAt(3, 1, -vU1Der0);
                xControlPts.SetAt(3, 2, -vU1Der1);
                xControlPts.SetAt(3, 3, -vZero);
                xControlPts.SetAt(3, 4, -vNegDerV);
            }

            if (!bUseDerivatives)
            {
                xControlPts.SetAt(4, 0, vZero);
                xControlPts.SetAt(4, 1, vZero);
                xControlPts.SetAt(4, 2, vZero);
                xControlPts.SetAt(4, 3, vZero);
                xControlPts.SetAt(4, 4, vZero);
            }
            else
            {
                // Row 4 repeats the row 3 pattern for Rail2 and is scaled by the damped h11(x).
                xControlPts.SetAt(4, 0, vV1DerV);
                xControlPts.SetAt(4, 1, -vV1Der0);
                xControlPts.SetAt(4, 2, -vV1Der1);
                xControlPts.SetAt(4, 3, -vNegDerU);
                xControlPts.SetAt(4, 4, -vNegDu);
            }

            // The squares and cubes of x and y feed the cubic Hermite basis below.
            var dUSq = crUV.x*crUV.x;
            var dUCb = crUV.x*dUSq;
            var dVSq = crUV.y*crUV.y;
            var dVCb = crUV.y*dVSq;

            // h00(t) = 1-3t²+2t³ and h01(t) = 3t²-2t³ sum to 1 for any t. At t=0 they are 1 and 0,
            // and at t=1 they are 0 and 1. Example t = 0.25: 0.84375 and 0.15625.
            var dU0CoefHigh = 1.0 - 3.0*dUSq + 2.0*dUCb;
            var dU0CoefLow = 3.0*dUSq - 2.0*dUCb;
            var dV0CoefHigh = 1 - 3*dVSq + 2*dVCb;
            var dV0CoefLow = 3*dVSq - 2*dVCb;

            // 1-(2|t-0.5|)² is 1 at t = 0.5 and 0 at t = 0 and t = 1. Example x = 0.25: dUTerm =
            // 0.5 and dUTermMult = 0.75.
            var dUTerm = System.Math.Abs(crUV.x - 0.5)*2.0;
            var dVTerm = System.Math.Abs(crUV.y - 0.5)*2.0;
            var dUTermMult = 1 - dUTerm*dUTerm;
            var dVTermMult = 1 - dVTerm*dVTerm;

            // h10(t) = t-2t²+t³ and h11(t) = t³-t² vanish at t = 0 and t = 1, so the
            // cross-derivative entries leave the corners unchanged. Example t = 0.25: 0.140625 and
            // -0.046875.
            var dUDotDerTerm = crUV.x - 2*dUSq + dUCb;
            var dVDotDerTerm = -dUSq + dUCb;
            var dUCrossDerTerm = crUV.y - 2*dVSq + dVCb;
            var dVCrossDerTerm = -dVSq + dVCb;

            // Each derivative coefficient is damped by the factor of the other parameter, so
            // x-derivative weights drop to zero on the y = 0 and y = 1 edges. Example at (0.25,
            // 0.25): 0.140625 × 0.75 = 0.10546875.
            dUDotDerTerm *= dVTermMult;
            dVDotDerTerm *= dVTermMult;
            dUCrossDerTerm *= dUTermMult;
            dVCrossDerTerm *= dUTermMult;

            // The row weights are 1, h00(x), h01(x), damped h10(x) and damped h11(x), one per
            // matrix row.
            var xUvVector = new IwMatrix(1, 5);
            xUvVector.SetAt(0, 0, 1.0);
            xUvVector.SetAt(0, 1, dU0CoefHigh);
            xUvVector.SetAt(0, 2, dU0CoefLow);
            xUvVector.SetAt(0, 3, dUDotDerTerm);
            xUvVector.SetAt(0, 4, dVDotDerTerm);

            // The column supplies the same five kinds of weights in y, one per matrix column.
            var xUvMatrix2 = new IwMatrix(5, 1);

            xUvMatrix2.SetAt(0, 0, 1.0);
            xUvMatrix2.SetAt(1, 0, dV0CoefHigh);
            xUvMatrix2.SetAt(2, 0, dV0CoefLow);
            xUvMatrix2.SetAt(3, 0, dUCrossDerTerm);
            xUvMatrix2.SetAt(4, 0, dVCrossDerTerm);

            // PrePostMultiply combines the 1×5 row, the 5×5 matrix and the 5×1 column into one
            // point, each entry scaled by its row weight and its column weight.
            rPnt = xControlPts.PrePostMultiply(xUvVector, xUvMatrix2);
        }

        /// <summary>
        /// Follows the same steps and weights as EvaluateCoons. The second y-boundary is TopSection
        /// evaluated at y instead of Rail2, both in the blended point and in matrix row 4.
        /// </summary>
        public void EvaluateTriangularCoons(
            IwVector2d crUV, 
            bool bUseDerivatives, 
            out IwVector3d rPnt)
        {
            var xVertex = default(IwVector3d);
            var yVertex = default(IwVector3d);
            var vTempPnt = default(IwVector3d);
            var vTempDerU = default(IwVector3d);
            var vTempDerV = default(IwVector3d);
            var vTempDerX = default(IwVector3d);
            var vTempDerY = default(IwVector3d);
            var vTempDerW = default(IwVector3d);

            var xTmpOutUVDers = new IwTArray<IwVector3d>();

            m_pSection.Evaluate(0.0, 0, out vTempPnt, xTmpOutUVDers);
            m_pSection.Evaluate(1.0, 0, out vTempDerU, xTmpOutUVDers);
            m_pTopSection.Evaluate(0.0, 0, out vTempDerV, xTmpOutUVDers);
            m_pTopSection.Evaluate(1.0, 0, out vTempDerX, xTmpOutUVDers);

            m_pSection.Evaluate(crUV.x, 0, out xVertex, xTmpOutUVDers);
            m_pTopSection.Evaluate(crUV.x, 0, out yVertex, xTmpOutUVDers);

            m_pRail1.Evaluate(crUV.y, 0, out vTempDerW, xTmpOutUVDers);
            // vTempDerY is TopSection sampled at y here, so TopSection is read at x for the top
            // boundary and at y for the second side.
            m_pTopSection.Evaluate(crUV.y, 0, out vTempDerY, xTmpOutUVDers);

            var dV = 1 - crUV.x;
            var dV0 = crUV.x;
            var dU0 = 1 - crUV.y;
            var dU1 = crUV.y;

            // Same bilinear combination as in EvaluateCoons, with TopSection(y) in place of
            // Rail2(y); at (0,0) it still reduces to Rail1(0).
            var vPoint = xVertex*dU0 +
                         yVertex*dU1 +
                         (dV*vTempDerW + dV0*vTempDerY) -
                         (dU0*(dV*vTempPnt + dV0*vTempDerU) +
                          dU1*(dV*vTempDerV + dV0*vTempDerX));

            // Without derivatives the bilinear point is returned and nothing below runs.
            if (!bUseDerivatives)
            {
                rPnt = vPoint;
                return;
            }

            var dDist0 = vPoint.DistanceBetween(xVertex);

            var dDist1 = vPoint.DistanceBetween(yVertex);

            var dDist2 = vPoint.DistanceBetween(vTempDerW);

            var dDist3 = vPoint.DistanceBetween(vTempDerY);

            var dDistMid0 = System.Math.Min(dDist0, dDist1);

            var dDistMid1 = System.Math.Min(dDist2, dDist3);

            var dDistRatio0 = 1.0;
            var dDistRatio1 = 1.0;

            if (dDistMid0 < dDistMid1 - 1e-06)
            {
                dDistRatio0 = dDistMid0/dDistMid1;
            }

            if (dDistMid1 < dDistMid0 - 1e-06)
            {
                dDistRatio1 = dDistMid1/dDistMid0;
            }

            dDistRatio0 = System.Math.Sqrt(dDistRatio0);
            dDistRatio1 = System.Math.Sqrt(dDistRatio1);

            // The layout follows EvaluateCoons entry for entry, except in row 4.
            var xControlPts = new IwPointMatrix(5, 5);

            IwVector3d vCrossPnt;
            IwVector3d vTempDv;
            IwVector3d vTempDc;

            IwVector3d vU0Der0, vU0DerU, vU0Der1;
            IwVector3d vV0Der0, vV0DerU, vV0Der1;
            IwVector3d vU1Der0, vU1DerV, vU1Der1;
            // vV0Der0B, vV0DerV and vV0Der1B are TopSection's cross derivatives at 0, y and 1. Row
            // 4 uses them where EvaluateCoons uses Rail2's.
            IwVector3d vV0Der0B, vV0DerV, vV0Der1B;

            // Get the derivatives of the blend curves
            m_pSection.ComputeCrossDerivs(0.0, out vCrossPnt, out vU0Der0, out vTempDv, out vTempDc);
            m_pSection.ComputeCrossDerivs(crUV.x, out vCrossPnt, out vU0DerU, out vTempDv, out vTempDc);
            m_pSection.ComputeCrossDerivs(1.0, out vCrossPnt, out vU0Der1, out vTempDv, out vTempDc);

            m_pTopSection.ComputeCrossDerivs(0.0, out vCrossPnt, out vV0Der0, out vTempDv, out vTempDc);
            m_pTopSection.ComputeCrossDerivs(crUV.x, out vCrossPnt, out vV0DerU, out vTempDv, out vTempDc);
            m_pTopSection.ComputeCrossDerivs(1.0, out vCrossPnt, out vV0Der1, out vTempDv, out vTempDc);

            m_pRail1.ComputeCrossDerivs(0.0, out vCrossPnt, out vU1Der0, out vTempDv, out vTempDc);
            m_pRail1.ComputeCrossDerivs(crUV.y, out vCrossPnt, out vU1DerV, out vTempDv, out vTempDc);
            m_pRail1.ComputeCrossDerivs(1.0, out vCrossPnt, out vU1Der1, out vTempDv, out vTempDc);

            m_pTopSection.ComputeCrossDerivs(0.0, out vCrossPnt, out vV0Der0B, out vTempDv, out vTempDc);
            m_pTopSection.ComputeCrossDerivs(crUV.y, out vCrossPnt, out vV0DerV, out vTempDv, out vTempDc);
            m_pTopSection.ComputeCrossDerivs(1.0, out vCrossPnt, out vV0Der1B, out vTempDv, out vTempDc);

            IwVector3d vZero;
            vZero = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d vNegDerU;
            vNegDerU = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d vNegDerV;
            vNegDerV = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d vNegDu;
            vNegDu = new IwVector3d(0.0, 0.0, 0.0);

            vZero.Set(0.0, 0.0, 0.0);
            vNegDerU.Set(0.0, 0.0, 0.0);
            vNegDerV.Set(0.0, 0.0, 0.0);
            vNegDu.Set(0.0, 0.0, 0.0);

            // Rows 0 to 3 are filled exactly as in EvaluateCoons.
            xControlPts.SetAt(0, 0, new IwVector3d(0.0, 0.0, 0.0));
            xControlPts.SetAt(0, 1, xVertex);
            xControlPts.SetAt(0, 2, yVertex);
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(0, 3, vZero);
                xControlPts.SetAt(0, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(0, 3, vU0DerU);
                xControlPts.SetAt(0, 4, vV0DerU);
            }

            xControlPts.SetAt(1, 0, vTempDerW);
            xControlPts.SetAt(1, 1, -vTempPnt);
            xControlPts.SetAt(1, 2, -vTempDerV);
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(1, 3, vZero);
                xControlPts.SetAt(1, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(1, 3, -vU0Der0);
                xControlPts.SetAt(1, 4, -vV0Der0);
            }

            xControlPts.SetAt(2, 0, vTempDerY);
            xControlPts.SetAt(2, 1, -vTempDerU);
            xControlPts.SetAt(2, 2, -vTempDerX);
            if (!bUseDerivatives)
            {
                xControlPts.SetAt(2, 3, vZero);
                xControlPts.SetAt(2, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(2, 3, -vU0Der1);
                xControlPts.SetAt(2, 4, -vV0Der1);
            }

            if (!bUseDerivatives)
            {
                xControlPts.SetAt(3, 0, vZero);
                xControlPts.SetAt(3, 1, vZero);
                xControlPts.SetAt(3, 2, vZero);
                xControlPts.SetAt(3, 3, vZero);
                xControlPts.SetAt(3, 4, vZero);
            }
            else
            {
                xControlPts.SetAt(3, 0, vU1DerV);
                xControlPts.SetAt(3, 1, -vU1Der0);
                xControlPts.SetAt(3, 2, -vU1Der1);
                xControlPts.SetAt(3, 3, -vZero);
                xControlPts.SetAt(3, 4, -vNegDerV);
            }

            if (!bUseDerivatives)
            {
                xControlPts.SetAt(4, 0, vZero);
                xControlPts.SetAt(4, 1, vZero);
                xControlPts.SetAt(4, 2, vZero);
                xControlPts.SetAt(4, 3, vZero);
                xControlPts.SetAt(4, 4, vZero);
            }
            else
            {
                // Row 4 takes TopSection's cross derivative at y and the negated ones at 0 and 1,
                // scaled by the damped h11(x).
                xControlPts.SetAt(4, 0, vV0DerV);
                xControlPts.SetAt(4, 1, -vV0Der0B);
                xControlPts.SetAt(4, 2, -vV0Der1B);
                xControlPts.SetAt(4, 3, -vNegDerU);
                xControlPts.SetAt(4, 4, -vNegDu);
            }

            // The Hermite weights and damping factors repeat EvaluateCoons line for line. A change
            // to the weights in one method leaves the other unchanged.
            var dUSq = crUV.x*crUV.x;
            var dUCb = crUV.x*dUSq;
            var dVSq = crUV.y*crUV.y;
            var dVCb = crUV.y*dVSq;

            var dU0CoefHigh = 1.0 - 3.0*dUSq + 2.0*dUCb;
            var dU0CoefLow = 3.0*dUSq - 2.0*dUCb;
            var dV0CoefHigh = 1 - 3*dVSq + 2*dVCb;
            var dV0CoefLow = 3*dVSq - 2*dVCb;

            var dUTerm = System.Math.Abs(crUV.x - 0.5)*2.0;
            var dVTerm = System.Math.Abs(crUV.y - 0.5)*2.0;
            var dUTermMult = 1 - dUTerm*dUTerm;
            var dVTermMult = 1 - dVTerm*dVTerm;

            var dUDotDerTerm = crUV.x - 2*dUSq + dUCb;
            var dVDotDerTerm = -dUSq + dUCb;
            var dUCrossDerTerm = crUV.y - 2*dVSq + dVCb;
            var dVCrossDerTerm = -dVSq + dVCb;

            dUDotDerTerm *= dVTermMult;

            dVDotDerTerm *= dVTermMult;
            dUCrossDerTerm *= dUTermMult;

            dVCrossDerTerm *= dUTermMult;

            var xUvVector = new IwMatrix(1, 5);
            xUvVector.SetAt(0, 0, 1.0);
            xUvVector.SetAt(0, 1, dU0CoefHigh);
            xUvVector.SetAt(0, 2, dU0CoefLow);
            xUvVector.SetAt(0, 3, dUDotDerTerm);
            xUvVector.SetAt(0, 4, dVDotDerTerm);

            var xUvMatrix2 = new IwMatrix(5, 1);
            xUvMatrix2.SetAt(0, 0, 1.0);
            xUvMatrix2.SetAt(1, 0, dV0CoefHigh);
            xUvMatrix2.SetAt(2, 0, dV0CoefLow);
            xUvMatrix2.SetAt(3, 0, dUCrossDerTerm);
            xUvMatrix2.SetAt(4, 0, dVCrossDerTerm);

            // The row, matrix and column combine into one point as in EvaluateCoons.
            rPnt = xControlPts.PrePostMultiply(xUvVector, xUvMatrix2);
        }
    }
}
