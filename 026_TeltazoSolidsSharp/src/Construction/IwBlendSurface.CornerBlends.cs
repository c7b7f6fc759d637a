/*
 * Builds corner and end blend surfaces from the blend sections held in m_pRail1, m_pRail2,
 * m_pSection and m_pTopSection. The corner methods copy the rail curves, cut pieces from them and
 * reparameterise those pieces to [0,1]. A configured copy of this operator then interpolates a
 * blend between the cut pieces, and Coons blends fill the remaining gaps, each taking one side
 * from an isoparametric curve of that blend. With dir set to 0, the four-sided corner method adds
 * one Coons blend of this operator's own sections and returns. The end blend interpolates
 * m_pTopSection with m_pSection and replaces that surface's ends against the two rails.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /** Takes a collection of cross sections and performs a group of coons blends to create
     * a 3-sided or 4-sided corner blend surface or a 4-sided end blend.
     *
     * Usage: IwBlendSection sections (sections must be in correct orientation)
     *
     *    blendsrf.Create3SidedCornerBlend() -- or
     *    blendsrf.Create4SidedCornerBlend() -- or
     *    blendsrf.Create4SidedEndBlend()
     */
    public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
    {
        /** This operator creates a three sided blended corner.  The cross sections must be specified
         * on the curves from each surface in the order
         * (uleft, uright, vleft, vright). The cross sections must be trimmed from the extremities of the
         * blend region to a fixed distance.
         *
         * @param d3DTolerance is the tolerance of the blend
         */
        public void Create3SidedCornerBlend(double d3DTolerance, double? pdPercentOfBlendPortion, int lCrossSection, bool bComputeBlendPortionOnly, IwTArray<IwSurface> rBlendSurfaces)
        {
            IwCrossBoundaryType eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity1;
            int lContinuity = 1;

            // Maps the cross-section code to a boundary type and continuity level. 0 and 1 give a
            // circular cross boundary, 3 gives G1, 4 gives G2 with continuity 2, and 5 gives G3
            // with continuity 3. Any other value, 2 included, keeps the G1 and continuity 1
            // defaults set above.
            switch (lCrossSection)
            {
                case 0:
                case 1:
                    eCrossBoundaryType = IwCrossBoundaryType.Circle;
                    break;
                case 3:
                    eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity1;
                    break;
                case 4:
                    lContinuity = 2;
                    eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity2;
                    break;
                case 5:
                    lContinuity = 3;
                    eCrossBoundaryType = IwCrossBoundaryType.GeometricContinuity3;
                    break;
            }

            IwTArray<IwBlendSection> rOrientedSections = new IwTArray<IwBlendSection>();

            // Gathers every curve built by this method in one local array; the array is not passed
            // back to the caller.
            IwTArray<IwCurve> rNewBoundaryCurves = new IwTArray<IwCurve>();

            // The splits and re-parameterisations below act on these new curve objects, not on the
            // curves held by m_pRail1 and m_pRail2.
            IwBSplineCurve pCurve1 = new IwBSplineCurve(m_pRail1.Curve3D);
            rNewBoundaryCurves.Add(pCurve1);
            IwBSplineCurve pCurve2 = new IwBSplineCurve(m_pRail1.CurveUV);
            rNewBoundaryCurves.Add(pCurve2);

            IwBSplineCurve pCurve3 = new IwBSplineCurve(m_pRail2.Curve3D);
            rNewBoundaryCurves.Add(pCurve3);
            IwBSplineCurve pCurve4 = new IwBSplineCurve(m_pRail2.CurveUV);
            rNewBoundaryCurves.Add(pCurve4);

            // Both intervals are read before any split, so they cover the full rail curves and
            // anchor the length searches below.
            IwExtent1d oInterval1 = pCurve1.NaturalInterval;
            IwExtent1d oInterval3 = pCurve3.NaturalInterval;

            double dPercentOfBlendPortion = 0.5;

            // A null percentage, or one of 0.601 or more, leaves the default 0.5 in place. The
            // check has no lower bound, so any smaller value passes through as given.
            if (pdPercentOfBlendPortion.HasValue)
            {
                if (pdPercentOfBlendPortion.Value < 0.601)
                {
                    dPercentOfBlendPortion = pdPercentOfBlendPortion.Value;
                }
            }

            double dLength1, dLength3;

            dLength1 = pCurve1.ApproximateLength(oInterval1, 5);
            dLength3 = pCurve3.ApproximateLength(oInterval3, 5);

            // The blend portion is a share of the shorter rail, so both rails lose the same arc
            // length. Example: lengths 10 and 8 with 0.5 give dSplitLength 4. Rail 1 is then split
            // at arc length 6 from its start, which is 4 before its end.
            double dSplitLength = dPercentOfBlendPortion * System.Math.Min(dLength1, dLength3);
            double dLength = dLength1 - dSplitLength;

            double dSplitPoint1;
            pCurve1.FindEndParameterByLength(oInterval1.Min, dLength, out dSplitPoint1);

            IwCurve pNewCurve = null;
            // The split leaves one piece in pCurve1 and returns the other in pNewCurve; both are
            // then mapped onto [0,1].
            pCurve1.CreateBySplitCurve(dSplitPoint1, out pNewCurve);
            IwExtent1d oToExtent = new IwExtent1d(0.0, 1.0);
            pCurve1.EditParameterization(oToExtent);

            pNewCurve.EditParameterization(oToExtent);
            rNewBoundaryCurves.Add((IwBSplineCurve)pNewCurve);

            IwCurve pNewCurve1 = null;
            // The UV curve is split at the parameter found on the 3D curve, which ties the 3D and
            // UV rail curves to a shared parameterisation. pCurve2 is still in its original
            // parameterisation at this point, because its own reparameterisation comes after the
            // split.
            pCurve2.CreateBySplitCurve(dSplitPoint1, out pNewCurve1);
            pCurve2.EditParameterization(oToExtent);
            pNewCurve1.EditParameterization(oToExtent);
            rNewBoundaryCurves.Add((IwBSplineCurve)pNewCurve1);

            // The section takes the UV piece, the rail's surface and the 3D piece in that order.
            // It is built as G1, and the next line replaces that with the type chosen from
            // lCrossSection.
            IwBlendSection oCrossSection1 = new IwBlendSection(
                                pNewCurve1, m_pRail1.Surface, (IwBSplineCurve)pNewCurve, IwSrfParamType.UDirection,
                                 IwCrossBoundaryType.GeometricContinuity1, false);

            oCrossSection1.CrossBoundaryType = eCrossBoundaryType;

            rOrientedSections.Add(oCrossSection1);

            // Rail 2 is cut by the same dSplitLength. With the numbers above, dLength3a is 8 - 4 =
            // 4, so rail 2 is split 4 along from its start, which is also 4 before its end.
            double dLength3a = dLength3 - dSplitLength;

            double dSplitPoint3;
            pCurve3.FindEndParameterByLength(oInterval3.Min, dLength3a, out dSplitPoint3);

            IwCurve pNewCurve2 = null;
            pCurve3.CreateBySplitCurve(dSplitPoint3, out pNewCurve2);
            pCurve3.EditParameterization(oToExtent);

            pNewCurve2.EditParameterization(oToExtent);
            rNewBoundaryCurves.Add((IwBSplineCurve)pNewCurve2);

            IwCurve pNewCurve3 = null;
            pCurve4.CreateBySplitCurve(dSplitPoint3, out pNewCurve3);

            pCurve4.EditParameterization(oToExtent);
            pNewCurve3.EditParameterization(oToExtent);

            rNewBoundaryCurves.Add((IwBSplineCurve)pNewCurve3);

            IwBlendSection oCrossSection3 = new IwBlendSection(
                                pNewCurve3, m_pRail2.Surface, (IwBSplineCurve)pNewCurve2, IwSrfParamType.UDirection,
                                 IwCrossBoundaryType.GeometricContinuity1, false);
            oCrossSection3.CrossBoundaryType = eCrossBoundaryType;

            rOrientedSections.Add(oCrossSection3);

            // The copy inherits this operator's settings, and the setters below adjust only the
            // copy. Two rail steps, adaptive interpolation and automatic orientation of curves and
            // tangents are used, with scaling to the mating surface turned off.
            IwBlendSurface oBlendSurface = new IwBlendSurface(this);

            oBlendSurface.SetContinuity(lContinuity);
            oBlendSurface.SetNumberRailSteps(2);
            oBlendSurface.SetProportionalBlending(true);
            oBlendSurface.SetSurfaceInterpolation(IwSurfaceInterpolationType.Addaptive);
            oBlendSurface.SetAutoOrientCurves(true);
            oBlendSurface.SetAutoOrientTangents(true);
            oBlendSurface.SetScaleToMate(false);
            oBlendSurface.SetSyncronizeDivisions(5);

            // Zero old-continuity values, a forced two-slice interpolation and a factor of 1.0 go
            // to InterpolateCurves along with the two oriented sections.
            int iOldContinuity1 = 0;
            int iOldContinuity2 = 0;
            bool force2Slice = true;
            double dFactor = 1.0;

            IwBSplineSurface pBlendSurface = null;

            oBlendSurface.InterpolateCurves(rOrientedSections, iOldContinuity1,
                iOldContinuity2, force2Slice, dFactor, out pBlendSurface);

            // The interpolated blend is always the first surface appended, so a caller asking for
            // the blend portion only gets exactly one new entry.
            rBlendSurfaces.Add(pBlendSurface);

            if (bComputeBlendPortionOnly)
            {
                return;
            }

            IwExtent2d oUVDomain = pBlendSurface.NaturalUVDomain;

            //build new cross curve
            IwCurve pCurve = null;
            // The fractions (0,0) and (1,0) pick the corners at u-min/v-min and u-max/v-min. The
            // isoparametric curve at v = oVector1.y therefore runs along the blend's v-minimum
            // edge in 3D.
            IwVector2d oVector1 = oUVDomain.Evaluate(0.0, 0.0);
            IwVector2d oVector2 = oUVDomain.Evaluate(1.0, 0.0);
            IwSrfParamType eSrfParam1 = IwSrfParamType.VDirection;
            double dCurveParameter2 = oVector1.y;

            pBlendSurface.CreateIsoParametricCurve(eSrfParam1, dCurveParameter2, m_d3DTolerance, out pCurve);
            rNewBoundaryCurves.Add(pCurve);

            IwCurve pLineSeg = null;

            // The 2D corner points are cast to 3D to build a straight segment across the v-minimum
            // edge of the UV domain. It serves as the surface-space curve of the top section.
            IwCurve.CreateLineSegment(2, false, (IwVector3d)oVector1, (IwVector3d)oVector2, out pLineSeg);
            rNewBoundaryCurves.Add(pLineSeg);

            IwCrossBoundaryType eCrossBoundary1 = IwCrossBoundaryType.GeometricContinuity1;
            IwCrossBoundaryType eCrossBoundary2 = IwCrossBoundaryType.GeometricContinuity1;

            // The side sections reuse pCurve1/pCurve2 and pCurve3/pCurve4, which now hold the rail
            // pieces left by the splits, already reparameterised to [0,1].
            IwBlendSection oSideSection1 = new IwBlendSection(pCurve2, m_pRail1.Surface, pCurve1,
                                    IwSrfParamType.UDirection, eCrossBoundary1, false);

            IwBlendSection oSideSection2 = new IwBlendSection(pCurve4, m_pRail2.Surface, pCurve3,
                                    IwSrfParamType.UDirection, eCrossBoundary2, false);

            IwCurve pCurve2Line = pLineSeg.GetNURBS(true);

            IwBlendSection oTopSection = new IwBlendSection(pCurve2Line, pBlendSurface, pCurve.GetNURBS(true),
                            IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, false);

            // The Coons blend takes four sections: the two sides, m_pSection, and the top section lying on
            // the new blend surface. The patch therefore meets the blend along its v-minimum edge.
            IwBlendSurface srf = new IwBlendSurface(oSideSection1, oSideSection2,
                                m_pSection, oTopSection, m_d3DTolerance,
                                m_dG1AngleToleranceDeg);

            // Every Coons blend in this file is set up alike: rail usage 1, twelve rail steps and
            // three profile steps.
            srf.SetRailUsage(1);
            srf.SetNumberRailSteps(12);
            srf.SetNumberProfileSteps(3);

            IwBSplineSurface pNewSurface = null;

            // The Coons patch is appended after the interpolated blend, so a full run adds two
            // surfaces in this order.
            srf.CreateCoonsBlend(m_d3DTolerance, out pNewSurface);

            rBlendSurfaces.Add(pNewSurface);
        }

        /** This operator creates a four sided blended corner.  The cross sections must be specified
         * on the curves from each surface in the order
         * (uleft, uright, vleft, vright)
         *
         * @param d3DTolerance is the tolerance of the blend
         * @param rBlendSurfaces will return the new blend surfaces
         * @param rNewBoundaryCurves will return the new curves after trimming the inputs
         */
        public void Create4SidedCornerBlend(double d3DTolerance, IwTArray<IwSurface> rBlendSurfaces, IwTArray<IwBSplineCurve> rNewBoundaryCurves)
        {
            // With dir at 0, this branch is taken, and the Coons blend is built from this
            // operator's four sections using the d3DTolerance argument.
            int dir = 0;

            double[] adRadius = new double[2];

            if (dir == 0)
            {
                IwBSplineSurface pCoonsSurface = null;

                CreateCoonsBlend(d3DTolerance, out pCoonsSurface);

                rBlendSurfaces.Add(pCoonsSurface);

                return;
            }

            // The rail cut fractions follow the radius ratio. The side with the smaller radius
            // gets 0.33 and the other is scaled by the ratio. Example: radii 1 and 2 give a ratio
            // of 0.5, so dT1 is 0.33 and dT2 is 0.165.
            double dRadiusRatio = adRadius[0] / adRadius[1];

            double dT1, dT2;
            if (adRadius[0] < adRadius[1])
            {
                dT1 = 0.33;
                dT2 = dT1 * dRadiusRatio;
            }
            else
            {
                dT2 = 0.33;
                dT1 = dT2 / dRadiusRatio;
            }

            // Each rail is cut at fractions t and 1 - t of its parameter interval, so dT1 0.33
            // gives cuts at 0.33 and 0.67 of rail 1's interval. These are parameter fractions, not
            // arc-length fractions as in the three-sided blend.
            double dT1Percentage = 1.0 - dT1;
            double dT2Percentage = 1.0 - dT2;

            IwBSplineCurve pCurve0 = m_pSection.Curve3D;

            int iCrossNumCP = 3;
            double dTested3dTol = 0;
            double dTested2dTol = 0;
            double dTestTaper = 1.0;
            IwAxis2Placement oPln = new IwAxis2Placement(true);

            double d1im = pCurve0.ApproximateLength(pCurve0.NaturalInterval, 5);
            // The fillet test uses one percent of the section curve's approximate length as its
            // tolerance; a section of length 50 gives 0.5.
            double dLengthTol = d1im / 100.0;
            bool bCrossSectionFillet;
            pCurve0.TestForFilletCrossSection(dLengthTol, out bCrossSectionFillet, out iCrossNumCP,
                                                out dTested3dTol, out dTested2dTol, out dTestTaper, ref oPln);

            // If the section's 3D curve is not recognised as a fillet, the test is repeated on an
            // isoparametric curve through the middle of the section surface's domain. That second
            // result overwrites all outputs of the first test.
            if (!bCrossSectionFillet)
            {
                //test on surface...
                IwSurface pSurface = m_pSection.Surface;
                IwSrfParamType eSrfParam = m_pSection.m_eSurfParam;

                IwExtent2d oSurfaceDomain = pSurface.NaturalUVDomain;

                IwVector2d oPoint = oSurfaceDomain.Evaluate(0.5, 0.5);
                double dFixedParam;

                // The fixed parameter is the domain midpoint in the section's own parameter
                // direction. U takes the middle u value, and V or any other value takes the middle
                // v value.
                switch (eSrfParam)
                {
                    case IwSrfParamType.UDirection: dFixedParam = oPoint.x; break;
                    default:
                    case IwSrfParamType.VDirection: dFixedParam = oPoint.y; break;
                }

                IwCurve pIsoCurve = null;
                pSurface.CreateIsoParametricCurve
                        (eSrfParam, dFixedParam, 1e-12, out pIsoCurve);

                // The iso curve is taken as NURBS because TestForFilletCrossSection is called on
                // IwBSplineCurve.
                IwBSplineCurve pNURBS = pIsoCurve.GetNURBS(false);

                pNURBS.TestForFilletCrossSection(dLengthTol, out bCrossSectionFillet, out iCrossNumCP, out dTested3dTol,
                                        out dTested2dTol, out dTestTaper, ref oPln);
            }

            IwCrossBoundaryType eCrossBoundary1 = IwCrossBoundaryType.GeometricContinuity1;
            int lContinuity = 1;

            // Convert the fillet cross section type into a CrossBoundaryType
            switch (iCrossNumCP)
            {
                case 0:
                case 1:
                    {
                        eCrossBoundary1 = IwCrossBoundaryType.Circle;
                        break;
                    }
                case 3:
                    {
                        eCrossBoundary1 = IwCrossBoundaryType.GeometricContinuity1;
                        break;
                    }
                case 4:
                    {
                        lContinuity = 2;
                        eCrossBoundary1 = IwCrossBoundaryType.GeometricContinuity2;
                        break;
                    }
                case 5:
                    {
                        lContinuity = 3;
                        eCrossBoundary1 = IwCrossBoundaryType.GeometricContinuity3;
                        break;
                    }
            }

            IwTArray<IwBlendSection> rOrientedSections = new IwTArray<IwBlendSection>();
            IwTArray<IwBSplineCurve> rTrimmedCurves = new IwTArray<IwBSplineCurve>();

            IwExtent1d oToExtents = new IwExtent1d(0.0, 1.0);

            IwBSplineCurve pCurveA = new IwBSplineCurve(m_pRail1.Curve3D);
            rTrimmedCurves.Add(pCurveA);
            // The interval is captured before the first split, so both cut parameters are
            // fractions of the whole rail. The second split can then cut the returned piece at 1 -
            // dT1 of the original interval.
            IwExtent1d oExtCurv2 = pCurveA.NaturalInterval;

            double dParameter1 = oExtCurv2.Evaluate(dT1);
            IwBSplineCurve pCurveA2 = null;
            // The first split returns the piece beyond dParameter1 in pDummy1, and splitting that
            // piece at dParameter2 returns the piece beyond it. This leaves pCurveA, pCurveA2 and
            // pCurveA1 in order along the rail.
            pCurveA.CreateBySplitCurve(dParameter1, out IwCurve pDummy1);
            pCurveA2 = pDummy1 as IwBSplineCurve;
            rTrimmedCurves.Add(pCurveA2);

            double dParameter2 = oExtCurv2.Evaluate(dT1Percentage);
            IwBSplineCurve pCurveA1 = null;
            pCurveA2.CreateBySplitCurve(dParameter2, out pDummy1);
            pCurveA1 = pDummy1 as IwBSplineCurve;
            rTrimmedCurves.Add(pCurveA1);

            IwSurface pSurface1 = m_pRail1.Surface;

            IwAssert.NotNull(pSurface1);

            IwExtent2d oUVDomain1 = pSurface1.NaturalUVDomain;

            IwTArray<IwCurve> rCrossCurves = new IwTArray<IwCurve>();
            double dBoundary, dCrossBoundary;
            // Each 3D piece is dropped onto rail 1's surface to get its UV curve. The Size check
            // after each call requires exactly one curve in rCrossCurves, and index 0 is read as
            // the result.
            pSurface1.DropCurve(oUVDomain1, pCurveA, pCurveA.NaturalInterval,
                    d3DTolerance, out dBoundary, out dCrossBoundary, rCrossCurves);

            if (rCrossCurves.Size != 1) { IwAssert.Fails(); }

            IwBSplineCurve pNewBSCrossCurveA = rCrossCurves[0].GetNURBS(true);

            pSurface1.DropCurve(oUVDomain1, pCurveA2, pCurveA2.NaturalInterval,
                    d3DTolerance, out dBoundary, out dCrossBoundary, rCrossCurves);

            if (rCrossCurves.Size != 1) { IwAssert.Fails(); }

            IwBSplineCurve pNewBSCrossCurveA2 = rCrossCurves[0].GetNURBS(true);

            pSurface1.DropCurve(oUVDomain1, pCurveA1, pCurveA1.NaturalInterval,
                    d3DTolerance, out dBoundary, out dCrossBoundary, rCrossCurves);

            if (rCrossCurves.Size != 1) { IwAssert.Fails(); }

            IwBSplineCurve pNewBSCrossCurveA1 = rCrossCurves[0].GetNURBS(true);

            rTrimmedCurves.Add(pNewBSCrossCurveA);
            rTrimmedCurves.Add(pNewBSCrossCurveA2);
            rTrimmedCurves.Add(pNewBSCrossCurveA1);

            // Reparameterisation comes after the drops, so each drop used the interval that the
            // piece had straight after the split.
            pCurveA.EditParameterization(oToExtents);
            pCurveA2.EditParameterization(oToExtents);
            pCurveA1.EditParameterization(oToExtents);
            pNewBSCrossCurveA.EditParameterization(oToExtents);
            pNewBSCrossCurveA2.EditParameterization(oToExtents);
            pNewBSCrossCurveA1.EditParameterization(oToExtents);

            // The middle piece of each rail and its UV curve form the sections for the central
            // interpolated blend; the end pieces feed the corner patches.
            IwBlendSection oCrossSection1 = new IwBlendSection(
                                pNewBSCrossCurveA2, m_pRail1.Surface, pCurveA2,
                                IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, false);
            oCrossSection1.CrossBoundaryType = eCrossBoundary1;

            rOrientedSections.Add(oCrossSection1);

            IwBSplineCurve pCurveB = new IwBSplineCurve(m_pRail2.Curve3D);
            IwExtent1d oExtCurv3 = pCurveB.NaturalInterval;

            dParameter1 = oExtCurv3.Evaluate(dT2);
            IwBSplineCurve pCurveB2 = null;
            pCurveB.CreateBySplitCurve(dParameter1, out pDummy1);
            pCurveB2 = pDummy1 as IwBSplineCurve;

            dParameter2 = oExtCurv3.Evaluate(dT2Percentage);
            IwBSplineCurve pCurveB1 = null;
            pCurveB2.CreateBySplitCurve(dParameter2, out pDummy1);
            pCurveB1 = pDummy1 as IwBSplineCurve;

            IwSurface pSurface2 = m_pRail2.Surface;

            IwAssert.NotNull(pSurface2);

            IwExtent2d oUVDomain2 = pSurface2.NaturalUVDomain;

            pSurface2.DropCurve(oUVDomain2, pCurveB, pCurveB.NaturalInterval,
                    d3DTolerance,
                    out dBoundary, out dCrossBoundary, rCrossCurves);

            if (rCrossCurves.Size != 1) { IwAssert.Fails(); }

            IwBSplineCurve pNewBSCrossCurveB = rCrossCurves[0].GetNURBS(true);

            pSurface2.DropCurve(oUVDomain2, pCurveB2, pCurveB2.NaturalInterval,
                    d3DTolerance, out dBoundary,
                    out dCrossBoundary, rCrossCurves);

            if (rCrossCurves.Size != 1) { IwAssert.Fails(); }

            IwBSplineCurve pNewBSCrossCurveB2 = rCrossCurves[0].GetNURBS(true);

            pSurface2.DropCurve(oUVDomain2, pCurveB1, pCurveB1.NaturalInterval,
                    d3DTolerance, out dBoundary, out dCrossBoundary, rCrossCurves);

            if (rCrossCurves.Size != 1) { IwAssert.Fails(); }

            IwBSplineCurve pNewBSCrossCurveB1 = rCrossCurves[0].GetNURBS(true);

            // The rail 2 pieces and their UV curves go back to the caller through
            // rNewBoundaryCurves, while the rail 1 pieces stay in the local rTrimmedCurves.
            rNewBoundaryCurves.Add(pCurveB);
            rNewBoundaryCurves.Add(pCurveB2);
            rNewBoundaryCurves.Add(pCurveB1);
            rNewBoundaryCurves.Add(pNewBSCrossCurveB);
            rNewBoundaryCurves.Add(pNewBSCrossCurveB2);
            rNewBoundaryCurves.Add(pNewBSCrossCurveB1);

            pCurveB.EditParameterization(oToExtents);
            pCurveB2.EditParameterization(oToExtents);
            pCurveB1.EditParameterization(oToExtents);
            pNewBSCrossCurveB.EditParameterization(oToExtents);
            pNewBSCrossCurveB2.EditParameterization(oToExtents);
            pNewBSCrossCurveB1.EditParameterization(oToExtents);

            IwBlendSection oCrossSection3 = new IwBlendSection(
                pNewBSCrossCurveB2, m_pRail2.Surface, pCurveB2, IwSrfParamType.UDirection,
                 IwCrossBoundaryType.GeometricContinuity1, false);

            oCrossSection3.CrossBoundaryType = eCrossBoundary1;

            rOrientedSections.Add(oCrossSection3);

            IwBlendSurface oBlendSurface = new IwBlendSurface(this);

            oBlendSurface.SetContinuity(lContinuity);
            oBlendSurface.SetNumberRailSteps(2);

            oBlendSurface.SetProportionalBlending(true);
            oBlendSurface.SetSurfaceInterpolation(IwSurfaceInterpolationType.Addaptive);

            oBlendSurface.SetAutoOrientCurves(true);
            oBlendSurface.SetAutoOrientTangents(true);

            // Unlike the three-sided blend, this copy scales to the mating surface and uses blend
            // type 4. It does not change the synchronised division setting.
            oBlendSurface.SetScaleToMate(true);

            oBlendSurface.SetBlendType(4);

            int iOldContinuity1 = 0;
            int iOldContinuity2 = 0;
            bool force2Slice = true;
            // The taper from the fillet test becomes the interpolation factor, clamped to [0.001,
            // 4]. For example, 6.2 becomes 4.0 and 0 becomes 0.001.
            double factor = dTestTaper;
            if (factor > 4.0) { factor = 4.0; }
            if (factor < 0.001) { factor = 0.001; }

            IwBSplineSurface pBlendSurface = null;

            oBlendSurface.InterpolateCurves(rOrientedSections, iOldContinuity1, iOldContinuity2, force2Slice, factor, out pBlendSurface);

            rBlendSurfaces.Add(pBlendSurface);

            IwExtent2d oUVDomain = pBlendSurface.NaturalUVDomain;

            IwBSplineCurve pCurveAB = null;

            // The first corner patch meets the central blend along its u-minimum edge. The 3D iso
            // curve at u-min pairs with a UV segment from (u-min, v-min) to (u-min, v-max).
            IwVector2d oVector = oUVDomain.Min;
            pBlendSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, oVector.x, m_d3DTolerance, out IwCurve pCurve1);
            pCurveAB = pCurve1.GetNURBS(true);
            rTrimmedCurves.Add(pCurveAB);

            IwBSplineCurve pLine2 = null;
            IwVector2d oVector2 = oUVDomain.Evaluate(0.0, 1.0);
            IwCurve.CreateLineSegment(2, false, (IwVector3d)oVector, (IwVector3d)oVector2, out IwCurve pLine1);
            pLine2 = (IwBSplineCurve)pLine1;
            rTrimmedCurves.Add(pLine2);

            // The first Coons patch is bounded by the leading rail pieces, m_pSection and the
            // central blend's u-minimum edge.
            IwBlendSection oCornerSection1 = new IwBlendSection(
                                pNewBSCrossCurveA, m_pRail1.Surface, pCurveA,
                                IwSrfParamType.UDirection,
                     IwCrossBoundaryType.GeometricContinuity1, false);

            IwBlendSection oCornerSection2 = new IwBlendSection(
                                pNewBSCrossCurveB, m_pRail2.Surface,
                                pCurveB,
                                    IwSrfParamType.UDirection,
                         IwCrossBoundaryType.GeometricContinuity1, false);

            IwBlendSection oCornerSection3 = new IwBlendSection(
                                pLine2, pBlendSurface, pCurveAB,
                                IwSrfParamType.UDirection,
                         IwCrossBoundaryType.GeometricContinuity1, false);


            IwBlendSurface srf = new IwBlendSurface(oCornerSection1, oCornerSection2, m_pSection, oCornerSection3,
                                m_d3DTolerance,
                                m_dG1AngleToleranceDeg);


            srf.SetRailUsage(1);
            srf.SetNumberRailSteps(12);
            srf.SetNumberProfileSteps(3);

            IwBSplineSurface pBlendSurface1 = null;
            srf.CreateCoonsBlend(m_d3DTolerance, out pBlendSurface1);

            rBlendSurfaces.Add(pBlendSurface1);

            {
                IwBSplineCurve pCurveBA = null;

                // The second patch mirrors the first at u-max. Its UV segment runs from (u-max,
                // v-min) to (u-max, v-max), and its sides are the trailing rail pieces and
                // m_pTopSection.
                IwVector2d oVector1 = oUVDomain.Max;

                pBlendSurface.CreateIsoParametricCurve(IwSrfParamType.UDirection, oVector1.x, m_d3DTolerance, out IwCurve pCurve);
                pCurveBA = pCurve.GetNURBS(true);
                rTrimmedCurves.Add(pCurveBA);

                IwBSplineCurve pLine3 = null;
                IwVector2d oVector3 = oUVDomain.Evaluate(1.0, 0.0);
                IwCurve.CreateLineSegment(2, false, (IwVector3d)oVector3, (IwVector3d)oVector1, out pDummy1);
                pLine3 = (IwBSplineCurve)pDummy1;
                rTrimmedCurves.Add(pLine3);

                IwBlendSection oCornerSection4 = new IwBlendSection(
                                    pNewBSCrossCurveA1, m_pRail1.Surface, pCurveA1,
                                    IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, false);

                IwBlendSection oCornerSection5 = new IwBlendSection(
                                    pNewBSCrossCurveB1, m_pRail2.Surface, pCurveB1,
                                    IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, false);

                IwBlendSection oCornerSection6 = new IwBlendSection(
                                    pLine3, pBlendSurface, pCurveBA,
                                    IwSrfParamType.UDirection, IwCrossBoundaryType.GeometricContinuity1, false);

                IwBlendSurface srfc = new IwBlendSurface(oCornerSection4, oCornerSection5, oCornerSection6, m_pTopSection, m_d3DTolerance, m_dG1AngleToleranceDeg);
                srfc.SetRailUsage(1);
                srfc.SetNumberRailSteps(12);
                srfc.SetNumberProfileSteps(3);

                IwBSplineSurface pNewSurface = null;
                srfc.CreateCoonsBlend(m_d3DTolerance, out pNewSurface);

                // A full run appends three surfaces: the central blend, the patch by m_pSection
                // and the patch by m_pTopSection.
                rBlendSurfaces.Add(pNewSurface);
            }
        }

        /** This operator creates a four sided end blend.  The cross sections must be specified
         * on the curves from each surface in the order
         * (uleft, uright, vleft, vright). The cross sections must be trimmed from the extremities of the
         * blend region to a fixed distance.
         *
         * @param d3DTolerance is the tolerance of the blend
         */
        public void Create4SidedEndBlend(double d3DTolerance, IwTArray<IwSurface> rBlendSurfaces)
        {
            IwSurfaceInterpolationType eInterpolationType = IwSurfaceInterpolationType.NumberCurves;

            // A new operator built from the tolerance alone is used here, not a copy of this one.
            // Its rail step count is taken from m_lNumberRailSteps.
            IwBlendSurface blendsrf = new IwBlendSurface(m_d3DTolerance);

            blendsrf.SetNumberRailSteps(m_lNumberRailSteps);
            blendsrf.SetSurfaceInterpolation(eInterpolationType);
            blendsrf.SetAutoOrientCurves(true);
            blendsrf.SetAutoOrientTangents(true);
            blendsrf.SetSyncronizeDivisions(0);
            blendsrf.SetBlendType(0);
            blendsrf.SetContinuity(1);
            blendsrf.SetProportionalBlending(true);

            bool bForce2Surface = true;
            // A third is passed scaled by 3 as the interpolation factor below.
            double factor = 1.0 / 3.0;

            IwTArray<IwBSplineSurface> rNewSurfaces = new IwTArray<IwBSplineSurface>();
            IwTArray<IwCurve> rNewInterpolatedCrossCurves = new IwTArray<IwCurve>();

            // m_pTopSection and m_pSection are interpolated first. The first resulting surface is then blended
            // against m_pRail1 and m_pRail2.
            IwTArray<IwBlendSection> rCrossSections = new IwTArray<IwBlendSection>();
            rCrossSections.Add(m_pTopSection);
            rCrossSections.Add(m_pSection);

            IwTArray<int> rCrossSectionHasLeftCrossContinuity = new IwTArray<int>();
            rCrossSectionHasLeftCrossContinuity.Add(1);
            rCrossSectionHasLeftCrossContinuity.Add(1);

            // The factor passed is 3.0 * (1/3), about 1.0. The continuity flag list must have one
            // entry per cross section, here two for m_pTopSection and m_pSection.
            blendsrf.InterpolateLoops(rCrossSections, rCrossSectionHasLeftCrossContinuity,
                rNewInterpolatedCrossCurves, 0, 0, bForce2Surface,
                3.0 * factor, rNewSurfaces);

            IwTArray<IwBlendSection> rOrientedSections = new IwTArray<IwBlendSection>();
            rOrientedSections.Add(m_pRail1);
            rOrientedSections.Add(m_pRail2);

            IwTArray<IwBSplineSurface> rNewBlendSurfaces = new IwTArray<IwBSplineSurface>();

            IwSrfParamType eSrfParam = IwSrfParamType.UDirection;

            IwTArray<double> rCrossSectionPlaneDistance = new IwTArray<double>();
            // One plane distance is given for each oriented section, 20 for m_pRail1 and 20 for
            // m_pRail2.
            rCrossSectionPlaneDistance.Add(20);
            rCrossSectionPlaneDistance.Add(20);

            // Only the first interpolated surface has its ends replaced, so InterpolateLoops must
            // produce at least one surface. The ends are taken along U against the two rails.
            IwFillSurface.ReplaceSurfaceEnds(d3DTolerance, rNewSurfaces[0], eSrfParam,
            rOrientedSections,
            rCrossSectionPlaneDistance, rNewBlendSurfaces);

            // The caller's array is cleared first, so whatever it held is dropped and it ends
            // holding only the surfaces from ReplaceSurfaceEnds.
            rBlendSurfaces.ReSet();

            for (int i = 0; i < rNewBlendSurfaces.Size; i++)

            {
                rBlendSurfaces.Add(rNewBlendSurfaces[i]);
            }
        }
    }
}
