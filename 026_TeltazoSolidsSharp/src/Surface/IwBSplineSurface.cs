/*
 * Builds B-spline surfaces and derived surfaces. It makes cone and cylinder patches that span a
 * box's bounding sphere, patches that fill an n-sided corner hole, extensions past the parameter
 * domain, iso-parametric curves, linear sweeps and mirror images. Most methods have a NURBS-level
 * routine produce an IwNurbsSurface and then wrap it in a new IwBSplineSurface returned through an
 * out parameter. Both box-fitting methods work out a new bottom frame, radii and height, then hand
 * off to CreateConePatch. The no-direction CreateExtendedSurface runs the directed overload in U
 * and then V, and that overload reads boundary iso-curves through CreateIsoParametricCurve.
 * CreateExtendedTrimmedSurface extends through the private CreateUVExtendedSurface and then trims
 * to the requested domain.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.Surface
{
    public partial class IwBSplineSurface : IwSurface
    {
        /// <summary>
        /// Builds a cone patch about the Z axis of crReferenceFrame that covers the box's bounding
        /// sphere along the axis. The cone has radius dRadius at the frame origin, and the patch is
        /// clamped so it never runs past the apex.
        /// </summary>
        public static void CreateConeThroughBox(IwAxis2Placement crReferenceFrame, double dRadius, double dSemiAngleDeg, double dStartAngleDeg, double dEndAngleDeg, IwNurbCircleParam eParameterization, IwExtent3d crBoundingBox, 
                                out IwBSplineSurface rpNewBSplineSurface)
        {
            // This is the point where the cone's radius is dRadius, not the point where the radius
            // is zero; that point is computed below as vkwRefOrigin.
            IwVector3d crApex = crReferenceFrame.Origin;
            IwVector3d crConeAxis = crReferenceFrame.ZAxis;
            IwVector3d vBoundingBoxCenter = new IwVector3d();
            double dkwBoundingBoxRadius;
            // The box is replaced by its bounding sphere, so the patch covers the sphere's axial
            // span, which can be longer than the box's own.
            crBoundingBox.ComputeSphereBound(out vBoundingBoxCenter, out dkwBoundingBoxRadius);
            // The tangent of the semi-angle turns axial distance from the zero-radius point into
            // cone radius.
            double dTanSemiAngle = System.Math.Tan(dSemiAngleDeg * Math.PI / 180.0);
            if (dTanSemiAngle < 1.0e-12)
            {
                IwAssert.Fails();
            }
            // Worked example: dRadius 1 and a 45 degree semi-angle give a tangent of 1, so the
            // zero-radius point lies 1 unit behind the frame origin along the axis.
            double dkwOriginToApexDiff = -(dRadius / dTanSemiAngle);
            IwVector3d vkwRefOrigin = crApex + dkwOriginToApexDiff * crConeAxis;
            double dkw;
            // dkw is the axial position of the sphere centre's projection, measured from the
            // zero-radius point. It is later used as a distance, which takes ZAxis to be of unit
            // length.
            IwGeometryUtilities.LineClosestPoint(vkwRefOrigin, crConeAxis, vBoundingBoxCenter, out dkw);
            // Continuing the example: a centre projecting 3 units above the frame origin gives dkw
            // 4, and a sphere radius of 2 gives dvMin 2 and dvMax 6.
            double dvMin = dkw - dkwBoundingBoxRadius;
            double dvMax = dkw + dkwBoundingBoxRadius;
            // If even the far side of the sphere is at or behind the zero-radius point, no part of
            // the cone's forward half reaches the box.
            if (dvMax - 1.0e-12 < 0.0)
            {
                IwAssert.Fails();
            }
            double dMaxRadius, dkwOldMaxHeight;
            dMaxRadius = 0.0;
            // When the sphere reaches past the zero-radius point, the patch starts there with
            // radius zero. Otherwise a negative dvMin would give a negative bottom radius.
            if (dvMin <= 0.0)
            {
                dMaxRadius = 0.0;
                dvMin = 0.0;
            }
            else
            {
                // dMaxRadius holds the bottom radius of the patch, the one passed as dBottomRadius
                // below; in the example it is 2 times 1, which is 2.
                dMaxRadius = dvMin * dTanSemiAngle;
            }
            // The radius at the far end of the patch; in the example 6 times 1, which is 6.
            dkwOldMaxHeight = dvMax * dTanSemiAngle;
            // In the example the height is 6 minus 2, which is 4, and the new origin sits 2 units
            // past the zero-radius point, 1 unit above the input frame origin.
            double dNewHeight = dvMax - dvMin;
            IwVector3d vNewRefOrigin = vkwRefOrigin + dvMin * crConeAxis;
            IwAxis2Placement pNewReferenceFrame = new IwAxis2Placement(false);
            // Keeping the input X and Y axes makes dStartAngleDeg and dEndAngleDeg measure from
            // the same direction as in crReferenceFrame.
            pNewReferenceFrame.SetCanonical(vNewRefOrigin, crReferenceFrame.XAxis, crReferenceFrame.YAxis);
            CreateConePatch(pNewReferenceFrame, dMaxRadius, dkwOldMaxHeight, dStartAngleDeg, dEndAngleDeg, dNewHeight, eParameterization, IwSrfParamType.UDirection, out rpNewBSplineSurface);
        }

        /// <summary>
        /// Create sweep surfaces to join n-sided quilts into a single bodies.
        /// crCurveOrients: If and when curve crCUrve3Ds[i]'s direction is not aligned with direction of the boundary of crSurfaces[i]
        /// The crCurves2Ds[i] bears the same directional relationship to the crSurfaces[i]
        /// </summary>
        /// <param name="cr3DCurves"></param>
        /// <param name="crCurveOrients"></param>
        /// <param name="crUVCurves"></param>
        /// <param name="crSurfaces"></param>
        /// <param name="dApproximationTol"></param>
        /// <param name="dTangencyTolRadians"></param>
        /// <param name="rBlendSurfaces"></param>
        public static void CreateCornerBlend(IwTArray<IwCurve> cr3DCurves, IwTArray<IwOrientationType> crCurveOrients, IwTArray<IwBSplineCurve> crUVCurves, IwTArray<IwSurface> crSurfaces, double dApproximationTol, double dTangencyTolRadians, IwTArray<IwSurface> rBlendSurfaces)
        {
            // The output is cleared first, so nothing accumulates from earlier calls; both
            // branches below then fill it.
            rBlendSurfaces.ReSet();

            int iSize = cr3DCurves.Size;

            // The inputs are parallel arrays indexed by edge, forming a closed loop of at least
            // three edges.
            if (iSize < 3 || crCurveOrients.Size != iSize || crUVCurves.Size != iSize || crSurfaces.Size != iSize)
            {
                IwAssert.Fails();
            }

            IwTArray<IwBSplineCurve> b3DLongCurves;
            IwTArray<IwCurve> b2DLongCurves;
            IwTArray<IwTangentField> bTangentFields;
            IwTArray<IwVector3d> b3DLCRefPoints;

            // Loops of three or four edges go straight to IwBlendSurface.CreateCornerBlend in the
            // else branch. Larger loops are split into one four-sided patch per edge, all meeting
            // at a computed centre point.
            if (iSize > 4)
            {
                b3DLongCurves = new IwTArray<IwBSplineCurve>();
                b2DLongCurves = new IwTArray<IwCurve>();
                bTangentFields = new IwTArray<IwTangentField>();

                for (int i = 0; i < iSize; i++)
                {
                    // The cast requires every 3D curve to be an IwBSplineCurve. The copy made next
                    // leaves the caller's curves unchanged when they are reversed.
                    IwBSplineCurve p3DCurve = (IwBSplineCurve)cr3DCurves[i];
                    IwAssert.NotNull(p3DCurve);
                    IwBSplineCurve new3DCurve = new IwBSplineCurve(p3DCurve);
                    IwCurve new2DCurve = null;

                    // The UV curve is optional; a null one stays null here and later selects the
                    // field built from vectors alone.
                    if (crUVCurves[i] != null)
                        crUVCurves[i].Copy(out new2DCurve);

                    // Reversing the edges marked opposite, both the 3D copy and the UV copy, makes
                    // every edge run the same way round the loop. The corner checks below rely on
                    // the end of each edge meeting the start of the next.
                    if (crCurveOrients[i] == IwOrientationType.OppositeOrientation)
                    {
                        IwExtent1d domain = new3DCurve.NaturalInterval;
                        new3DCurve.ReverseParameterization(domain, ref domain);
                        if (new2DCurve != null)
                        {
                            IwExtent1d tempDomain = new2DCurve.NaturalInterval;
                            new2DCurve.ReverseParameterization(tempDomain, ref tempDomain);
                        }
                    }

                    b3DLongCurves.Add(new3DCurve);
                    b2DLongCurves.Add(new2DCurve);
                }

                IwVector3d[] vpt;
                IwVector3d vpt2, vln, vln2;

                for (int i = 0; i < iSize; i++)
                {
                    IwBSplineCurve p3DCurve = b3DLongCurves[i];
                    vpt = new IwVector3d[2];
                    vpt2 = new IwVector3d();

                    IwBSplineCurve p3DPrevCurve;
                    if (i == 0)
                        p3DPrevCurve = b3DLongCurves[iSize - 1];
                    else
                        p3DPrevCurve = b3DLongCurves[i - 1];

                    IwExtent1d ivl = p3DPrevCurve.NaturalInterval;
                    // With derivative order 1, vpt[0] receives the position and vpt[1] the first
                    // derivative at the end of the previous edge.
                    p3DPrevCurve.Evaluate(ivl.Max, 1, true, vpt);

                    IwExtent1d ivl2 = p3DCurve.NaturalInterval;
                    p3DCurve.EvaluatePoint(ivl2.Min, out vpt2);

                    // Each corner must close: the previous edge's end and this edge's start may
                    // differ by at most dApproximationTol.
                    if (vpt[0].DistanceBetween(vpt2) > dApproximationTol)
                        IwAssert.Fails();

                    // The negated end derivative of the previous edge points from the shared
                    // corner back along that edge. It is the tangent field's direction at the
                    // start of edge i.
                    vln = -vpt[1];

                    int nextCurveIndex = i + 1;
                    // Wrapping to 0 pairs the last edge with the first, closing the loop.
                    if (nextCurveIndex >= b3DLongCurves.Size)
                        nextCurveIndex = 0;
                    IwBSplineCurve p3DNextCurve = b3DLongCurves[nextCurveIndex];
                    ivl = p3DNextCurve.NaturalInterval;
                    p3DNextCurve.Evaluate(ivl.Evaluate(0.0), 1, true, vpt);

                    ivl2 = p3DCurve.NaturalInterval;
                    p3DCurve.EvaluatePoint(ivl2.Evaluate(1.0), out vpt2);

                    if (vpt[0].DistanceBetween(vpt2) > dApproximationTol)
                        IwAssert.Fails();

                    // The next edge's start derivative points along that edge, away from the
                    // corner at the end of edge i. It is the field's direction at that end.
                    vln2 = vpt[1];

                    IwCurve p2DCurve = b2DLongCurves[i];
                    IwSurface pSurf = crSurfaces[i];
                    // With both a UV curve and a surface, the field interpolates between the two
                    // corner directions on the surface. Otherwise it is built along the 3D curve
                    // from the same two vectors.
                    if (p2DCurve != null && pSurf != null)
                    {
                        IwTangentField pNewField = new IwTangentField(p2DCurve, pSurf, IwTangentDirType.IW_INTERPOLATE_DIR, vln, vln2, null);
                        bTangentFields.Add(pNewField);
                    }
                    else
                    {
                        //There isn't a UV curve on the surface.
                        //We've got to create this tangent field directly from vectors.
                        IwTangentField pNewField;
                        IwTangentField.CreateFromVectors(p3DCurve, vln, vln2, out pNewField);
                        bTangentFields.Add(pNewField);
                    }

                }
                // b3DLCRefPoints collects edge midpoints, while bUVCRefPoints collects offset
                // vectors rather than points.
                b3DLCRefPoints = new IwTArray<IwVector3d>();
                IwTArray<IwVector3d> bUVCRefPoints = new IwTArray<IwVector3d>();

                IwVector3d vAverage = new IwVector3d(0.0, 0.0, 0.0);
                for (int i = 0; i < bTangentFields.Size; i++)
                {
                    IwTangentField pField = bTangentFields[i];
                    IwExtent1d ivl = pField.NaturalInterval;
                    IwVector3d vMidStart = new IwVector3d();

                    IwBSplineCurve p3D = b3DLongCurves[i];
                    // The field's direction at its middle parameter gives the direction in which
                    // the midpoint is offset.
                    pField.EvaluatePoint(ivl.Evaluate(0.5), out vMidStart);

                    int iPrev = b3DLongCurves.Size - 1;
                    if (i > 0)
                        iPrev = i - 1;
                    int iNext = i + 1;
                    if (iNext >= b3DLongCurves.Size)
                        iNext = 0;

                    // The lengths of the two neighbouring edges set how far the midpoint is
                    // offset.
                    double prevLen = b3DLongCurves[iPrev].ApproximateLength(b3DLongCurves[iPrev].NaturalInterval, 10);
                    double nextLen = b3DLongCurves[iNext].ApproximateLength(b3DLongCurves[iNext].NaturalInterval, 10);

                    vMidStart.Unitize();
                    // The offset is a quarter of the neighbours' combined length: neighbours of
                    // length 4 and 8 give an offset of length 3.
                    vMidStart = vMidStart * 0.25 * (prevLen + nextLen);

                    IwVector3d vMid = new IwVector3d();
                    ivl = p3D.NaturalInterval;
                    p3D.EvaluatePoint(ivl.Evaluate(0.5), out vMid);
                    IwVector3d vRef = vMid + vMidStart;
                    bUVCRefPoints.Add(vMidStart);
                    b3DLCRefPoints.Add(vMid);
                    // Each reference point is an edge midpoint pushed along its offset, and
                    // vCenter below is their average.
                    vAverage += vRef;
                }
                // Each pass of the first loop adds exactly one field, so this divides by the edge
                // count.
                IwVector3d vCenter = vAverage / bTangentFields.Size;
                IwVector3d vNorm = new IwVector3d(0.0, 0.0, 0.0);
                for (int i = 0; i < b3DLCRefPoints.Size; i++)
                {
                    int nextSize = i + 1;
                    if (nextSize == b3DLongCurves.Size)
                        nextSize = 0;
                    IwVector3d vFirstVector = new IwVector3d();
                    IwExtent1d ivl = b3DLongCurves[i].NaturalInterval;
                    b3DLongCurves[i].EvaluatePoint(ivl.Evaluate(0.5), out vFirstVector);

                    IwVector3d vSecondVector = new IwVector3d();
                    ivl = b3DLongCurves[nextSize].NaturalInterval;
                    b3DLongCurves[nextSize].EvaluatePoint(ivl.Evaluate(0.5), out vSecondVector);
                    vFirstVector -= vCenter;
                    vSecondVector -= vCenter;
                    IwVector3d vResult = vFirstVector * vSecondVector;
                    // A near-zero product, with squared length of at most 1e-24, is skipped rather
                    // than unitized.
                    if (vResult.LengthSquared() > 1.0e-24)
                    {
                        vResult.Unitize();
                        vNorm += vResult;
                    }
                }

                vNorm.Unitize();
                IwTArray<IwBSplineCurve> bblendCurves = new IwTArray<IwBSplineCurve>();

                for (int i = 0; i < b3DLongCurves.Size; i++)
                {
                    // Get points for start and end of blend curve
                    IwVector3d vBlendCurveStart = b3DLCRefPoints[i];
                    // The spoke's end condition is the negated offset vector of edge i.
                    IwVector3d vBlendCurveEnd = -bUVCRefPoints[i];

                    // create vector projected to plane
                    IwVector3d vDirVectorForBlendCurve = vBlendCurveStart - vCenter;
                    IwVector3d vProjectedDir = new IwVector3d();

                    // projecting dir onto plane
                    IwGeometryUtilities.VectorProjectToPlane(vDirVectorForBlendCurve, vNorm, out vProjectedDir);

                    IwBSplineCurve blendCurve;
                    // Each spoke joins vCenter to the midpoint of edge i. The patch loop below
                    // uses spoke i and spoke i+1 as two sides of each patch.
                    IwBSplineCurve.CreateFairBlendCurve(1.0, vCenter, vBlendCurveStart,
                        vProjectedDir, vBlendCurveEnd, null, false, out blendCurve);
                    bblendCurves.Add(blendCurve);
                }

                // ok we have fair blend curve, now we gonna blend them with       p3DLongCurves, and p3DUVLongCurves? CreateBlendSurface
                IwTArray<IwCurve> b2DBlendCurves = new IwTArray<IwCurve>();
                IwTArray<IwBSplineCurve> b3DBlendCurves = new IwTArray<IwBSplineCurve>();
                IwTArray<IwSurface> bBlendSurfaces = new IwTArray<IwSurface>();
                IwTArray<IwSurface> bTempBlendSurfaces = new IwTArray<IwSurface>();
                IwTArray<IwOrientationType> bUVOrients = new IwTArray<IwOrientationType>();
                IwTArray<IwTangentField> bBlendTangents = new IwTArray<IwTangentField>();
                // Each pass builds a four-sided loop: the second half of edge i, the first half of
                // the next edge, the next spoke reversed, then spoke i. The four pieces run head
                // to tail, so every orientation is SameOrientation.
                for (int i = 0; i < b3DLongCurves.Size; i++)
                {
                    // reset temp arrays
                    bBlendTangents.ReSet();
                    b2DBlendCurves.ReSet();
                    b3DBlendCurves.ReSet();
                    bBlendSurfaces.ReSet();
                    bUVOrients.ReSet();

                    int nextSize = i + 1;
                    if (nextSize >= b3DLongCurves.Size)
                        nextSize = 0;

                    IwBSplineCurve pCurveA = new IwBSplineCurve(b3DLongCurves[i]);
                    IwExtent1d ivlA = pCurveA.NaturalInterval;
                    // Keeps the midpoint-to-end half of edge i; for example, an interval of [0, 2]
                    // becomes [1, 2].
                    ivlA.SetMinMax(ivlA.Evaluate(0.5), ivlA.Max);
                    pCurveA.Trim(ref ivlA);
                    b2DBlendCurves.Add(pCurveA);
                    bUVOrients.Add(IwOrientationType.SameOrientation);

                    // The field's UV curve is trimmed with the same interval as pCurveA, which
                    // relies on it sharing the edge's parameter range.
                    IwBSplineCurve pBlendCurveA = new IwBSplineCurve((IwBSplineCurve)bTangentFields[i].UVCurve);
                    pBlendCurveA.Trim(ref ivlA);
                    b3DBlendCurves.Add(pBlendCurveA);

                    IwSurface pBaseSurfA;
                    // Each patch side gets its own copy of the base surface.
                    bTangentFields[i].BaseSurface.Copy(out pBaseSurfA);
                    bBlendSurfaces.Add(pBaseSurfA);

                    IwBSplineCurve pCurveB = new IwBSplineCurve(b3DLongCurves[nextSize]);
                    IwExtent1d ivlB = pCurveB.NaturalInterval;
                    // Keeps the start-to-midpoint half of the next edge, which begins at the
                    // corner where pCurveA ends.
                    ivlB.SetMinMax(ivlB.Min, ivlB.Evaluate(0.5));
                    pCurveB.Trim(ref ivlB);
                    b2DBlendCurves.Add(pCurveB);
                    bUVOrients.Add(IwOrientationType.SameOrientation);

                    IwBSplineCurve pBlendCurveB = new IwBSplineCurve((IwBSplineCurve)bTangentFields[nextSize].UVCurve);
                    pBlendCurveB.Trim(ref ivlB);
                    b3DBlendCurves.Add(pBlendCurveB);

                    IwSurface pBaseSurfB;
                    bTangentFields[nextSize].BaseSurface.Copy(out pBaseSurfB);
                    bBlendSurfaces.Add(pBaseSurfB);

                    IwBSplineCurve pBlendC = new IwBSplineCurve(bblendCurves[nextSize]);
                    IwExtent1d ivlC = pBlendC.NaturalInterval;
                    // The reversed spoke runs from the next edge's midpoint back to the centre,
                    // continuing the loop from where pCurveB ends.
                    pBlendC.ReverseParameterization(ivlC, ref ivlC);
                    b2DBlendCurves.Add(pBlendC);
                    bUVOrients.Add(IwOrientationType.SameOrientation);

                    IwVector3d[] evalPts = new IwVector3d[2];
                    // The derivative at ivlB's upper end is the next edge's tangent at its
                    // midpoint, where the reversed spoke begins.
                    pCurveB.Evaluate(ivlB.Evaluate(1.0), 1, true, evalPts);
                    vln = evalPts[1];

                    IwVector3d vProjNorm;
                    vProjNorm = new IwVector3d(0.0, 0.0, 0.0);
                    // Projecting onto the spoke plane gives the direction the cross-tangent turns
                    // to along the spoke.
                    IwGeometryUtilities.VectorProjectToPlane(vln, vNorm, out vProjNorm);

                    IwTangentField pNewField;
                    // The field along the reversed spoke turns from the edge tangent to its planar
                    // projection. Its UV curve and base surface join the blend inputs in the same
                    // way as the boundary edges.
                    IwTangentField.CreateFromVectors(pBlendC, vln, vProjNorm, out pNewField);
                    bBlendTangents.Add(pNewField);
                    b3DBlendCurves.Add(new IwBSplineCurve((IwBSplineCurve)pNewField.UVCurve));

                    IwSurface pTempBaseSurf;
                    pNewField.BaseSurface.Copy(out pTempBaseSurf);
                    bBlendSurfaces.Add(pTempBaseSurf);

                    IwBSplineCurve pBlendD = new IwBSplineCurve(bblendCurves[i]);
                    b2DBlendCurves.Add(pBlendD);
                    bUVOrients.Add(IwOrientationType.SameOrientation);

                    // Edge i's tangent at its midpoint, where spoke i ends, is read into evalPts
                    // again.
                    pCurveA.Evaluate(ivlA.Evaluate(0.0), 1, true, evalPts);
                    vln = evalPts[1];

                    IwGeometryUtilities.VectorProjectToPlane(vln, vNorm, out vProjNorm);

                    // Spoke i ends at the edge rather than starting there, so its field runs in
                    // the mirrored order: from the projection to the edge tangent.
                    IwTangentField.CreateFromVectors(pBlendD, vProjNorm, vln, out pNewField);
                    bBlendTangents.Add(pNewField);
                    b3DBlendCurves.Add(new IwBSplineCurve((IwBSplineCurve)pNewField.UVCurve));

                    pNewField.BaseSurface.Copy(out pTempBaseSurf);
                    bBlendSurfaces.Add(pTempBaseSurf);

                    IwTArray<IwBSplineCurve> bTempBlendUVCurves = new IwTArray<IwBSplineCurve>();
                    int iComplete;
                    bool bConstTangentCyl = true;
                    bool bConstTangentCone = false;
                    IwBlendSurface.CreateCornerBlend(b2DBlendCurves, bUVOrients, b3DBlendCurves, bBlendSurfaces, dApproximationTol, dTangencyTolRadians, bConstTangentCyl, bConstTangentCone, null, bTempBlendSurfaces,
                                                     bTempBlendUVCurves, out iComplete);
                    // This patch's surfaces are appended to the caller's output, which grows by
                    // one loop per edge.
                    int iResult = rBlendSurfaces.Append(bTempBlendSurfaces);
                }
            }
            else
            {
                IwTArray<IwBSplineCurve> pBlendUVCurves = new IwTArray<IwBSplineCurve>();
                int iComplete;
                bool bConstTangentCyl = true;
                bool bConstTangentCone = false;
                // For three or four edges the inputs pass through unchanged and the blend writes
                // straight into rBlendSurfaces.
                IwBlendSurface.CreateCornerBlend(cr3DCurves, crCurveOrients, crUVCurves, crSurfaces, dApproximationTol, dTangencyTolRadians, bConstTangentCyl, bConstTangentCone, null, rBlendSurfaces, pBlendUVCurves, out iComplete);
            }
            return;
        }

        /// <summary>
        /// Creates a cylinder that passes through a box with a certain reference frame
        /// </summary>
        /// <param name="crReferenceFrame"> the reference frame </param>
        /// <param name="dRadius"> radius of the cylinder </param>
        /// <param name="dStartAngle"> start angle of the cone </param>
        /// <param name="dEndAngle"> end angle of the cone </param>
        /// <param name="eParameterization"> Interpolation method </param>
        /// <param name="crBoundingBox"> a bounding box </param>
        /// <param name="rpNewBSplineSurface"> the output surface </param>
        public static void CreateCylinderThroughBox(IwAxis2Placement crReferenceFrame, double dRadius, double dStartAngle, double dEndAngle,
                            IwNurbCircleParam eParameterization, IwExtent3d crBoundingBox, out IwBSplineSurface rpNewBSplineSurface)
        {
            IwVector3d crConeAxis = crReferenceFrame.ZAxis;
            IwVector3d crOrigin = crReferenceFrame.Origin;
            IwVector3d vBoundingBoxCenter = new IwVector3d();
            double dkwBoundingBoxRadius;
            // As with the cone, the box is replaced by its bounding sphere.
            crBoundingBox.ComputeSphereBound(out vBoundingBoxCenter, out dkwBoundingBoxRadius);
            double dkw;
            // dkw is the axial position of the sphere centre's projection, measured from the frame
            // origin.
            IwGeometryUtilities.LineClosestPoint(crOrigin, crConeAxis, vBoundingBoxCenter, out dkw);

            // The patch starts one sphere radius before that projection and is two radii tall. For
            // example, dkw 5 and radius 2 give a span from 3 to 7 along the axis, with height 4.
            IwVector3d vkwRefOrigin = crOrigin + dkw * crConeAxis - dkwBoundingBoxRadius * crConeAxis;
            double dNewHeight = dkwBoundingBoxRadius * 2.0;
            IwAxis2Placement pNewReferenceFrame = new IwAxis2Placement(false);
            pNewReferenceFrame.SetCanonical(vkwRefOrigin, crReferenceFrame.XAxis, crReferenceFrame.YAxis);
            // Equal bottom and top radii make the cone patch a cylinder.
            CreateConePatch(pNewReferenceFrame, dRadius, dRadius, dStartAngle, dEndAngle, dNewHeight, eParameterization, IwSrfParamType.UDirection, out rpNewBSplineSurface);
        }


        /// <summary>
        /// Extend surface natually
        /// </summary>
        /// <param name="dDist"></param>
        /// <param name="rpExtended"></param>
        public void CreateExtendedSurface(double dDist, IwContinuityType eExtensionContinuity, out IwBSplineSurface rpExtended)
        {
            // in both direction
            IwBSplineSurface pIntermediate = null;
            // U is extended first, on both sides.
            this.CreateExtendedSurface(IwSrfParamType.UDirection, IwParameterSide.BothSides,
                dDist, eExtensionContinuity, out pIntermediate);

            // V is extended on the U-extended surface, so the new V rows also span the U
            // extensions and the corners are filled.
            pIntermediate.CreateExtendedSurface(IwSrfParamType.VDirection, IwParameterSide.BothSides,
                dDist, eExtensionContinuity, out rpExtended);

            // Only the final surface is returned, so the intermediate is disposed of here.
            pIntermediate.Dispose();
        }

        /// <summary>
        /// Extend surface natually
        /// </summary>
        /// <param name="dDist"></param>
        /// <param name="side"></param>
        /// <param name="rpExtended"></param>
        public void CreateExtendedSurface(IwSrfParamType eExtDirection, IwParameterSide side,
            double dExtensionDist, IwContinuityType eExtensionContinuity, out IwBSplineSurface rpExtended)
        {
            // rpExtended stays null if the NURBS extension fails below.
            rpExtended = null;

            IwExtent2d domain = NaturalUVDomain;

            // makes no sense to create an extended surface 
            // for a surface which is closed in direction extension
            if (this.IsClosed(domain, eExtDirection))
            {
                rpExtended = new IwBSplineSurface(this);
                return;
            }

            double dExtensionAdjusted = dExtensionDist;

            // The distance is capped for every continuity except GeometricContinuity1Ruled.
            if (eExtensionContinuity != IwContinuityType.GeometricContinuity1Ruled)
            {
                IwVector2d vMin = domain.Min;
                IwVector2d vMax = domain.Max;
                IwSrfParamType eCurveOfDirType = IwSrfParamType.UDirection;
                IwExtent1d ivlRate = new IwExtent1d(vMin.x, vMax.x);

                // Extending in U inspects VDirection iso-curves at the two v ends of the domain,
                // which run along U. Otherwise the U iso-curves at the two u ends are inspected.
                if (eExtDirection == IwSrfParamType.UDirection)
                {
                    eCurveOfDirType = IwSrfParamType.VDirection;
                    ivlRate = new IwExtent1d(vMin.y, vMax.y);
                }

                IwVector3d[] rt = new IwVector3d[2];
                // For each of two isoparametric curves at head and tail parameter check up and adjust the extension distance into valid range
                for (int i = 0; i < 2; i++)
                {
                    double radius;
                    IwCurve pTempCurve;
                    // For i 0 and 1, ivlRate.Evaluate(i) gives the two ends of the parameter
                    // range.
                    CreateIsoParametricCurve(eCurveOfDirType, ivlRate.Evaluate(i), 1.0e-12, out pTempCurve);
                    IwBSplineCurve pIsoParamCurve = pTempCurve.GetNURBS(true);
                    double dAngleAboutAxisMin = 0.0;
                    double dTrimWindowShare = 1.0;
                    int iSingularityType;
                    bool bCircle;
                    IwAxis2Placement pInputCircle = new IwAxis2Placement(false);

                    // The circle test tolerance is 1% of the current distance. Because the first
                    // pass can lower the distance, the second pass tests with a tighter tolerance,
                    // and the final cap is the smaller of the two.
                    pIsoParamCurve.TestForFilletCrossSection(dExtensionAdjusted * 0.01, out bCircle, out iSingularityType,
                        out radius, out dAngleAboutAxisMin, out dTrimWindowShare, ref pInputCircle);

                    if (bCircle &&
                        iSingularityType != 2 &&	// skip surface at the pole
                        iSingularityType != 10)	// skip surface at the pole
                    {
                        IwExtent1d dkwParamRange = pIsoParamCurve.NaturalInterval;

                        // Position and first derivative are taken at both ends of the iso-curve
                        // and used to fit a circle.
                        pIsoParamCurve.Evaluate(dkwParamRange.Min, 1, true, rt);

                        IwVector3d vmin, vmax;
                        vmin = rt[0];
                        vmax = rt[1];

                        pIsoParamCurve.Evaluate(dkwParamRange.Max, 1, true, rt);

                        IwVector3d vminBeta, vmaxBeta;
                        vminBeta = rt[0];
                        vmaxBeta = rt[1];

                        bool bRetVal;
                        IwAxis2Placement circleFrame = new IwAxis2Placement(false);
                        double radiusR;
                        double dBetaMin;
                        double dBetaMax;
                        IwGeometryUtilities.CircleFromPointsTangents(vmin, vmax, vminBeta, vmaxBeta, 2.0, out bRetVal, ref circleFrame, out radiusR, out dBetaMin, out dBetaMax);


                        if (bRetVal)
                        {
                            // check up number of around turn
                            double dSpan = 2.0 * Math.PI - Math.Abs(IwMath.DegreesToRadians(dBetaMax - dBetaMin));
                            // Extending both sides shares that gap between the two ends, so each
                            // side gets about 2.356 radians in the example.
                            if (side == IwParameterSide.BothSides)
                                dSpan = dSpan / 2.0;

                            // dExtension should not make more than around turn
                            double dLengthInAround = radiusR * dSpan;
                            if (dExtensionAdjusted > dLengthInAround)
                                dExtensionAdjusted = dLengthInAround;
                        }
                    }
                }
            }

            IwNurbsSurface surfExtended = null;
            // The actual extension is done at NURBS level with the capped distance.
            NurbPointer.extendByAmount(eExtDirection, side, dExtensionAdjusted, eExtensionContinuity, out surfExtended);

            // On failure the method asserts and leaves rpExtended null.
            if (surfExtended == null)
            {
                IwAssert.Fails();
                return;
            }

            IwSrfParamType singDir = IwSrfParamType.VDirection;
            bool bHaveSingularityStart, bHaveSingularityStop, bCrossSingularityStart, bCrossSingularityStop;
            bHaveSingularityStart = bHaveSingularityStop = bCrossSingularityStart = bCrossSingularityStop = false;

            // 4 cases
            // we extend side A of a case that contains a singularity end it at the singularity
            // we extend side B of a case that contains a singularity make sure it end at at least half way into that section, this helps with trimming errors

            if (this.IsSingularity(domain.Min, out singDir))
            {
                if (singDir == IwSrfParamType.UDirection)
                {
                    bHaveSingularityStart = true;
                }
                else
                {
                    bCrossSingularityStart = true;
                }
            }
            if (this.IsSingularity(domain.Max, out singDir))
            {
                if (singDir == IwSrfParamType.UDirection)
                {
                    bHaveSingularityStop = true;
                }
                else
                {
                    bCrossSingularityStop = true;
                }
            }
            double dTemp = dExtensionAdjusted;
            if (eExtDirection == IwSrfParamType.UDirection)
            {
                if (side == IwParameterSide.MinimumSide || side == IwParameterSide.BothSides)// i.e.min
                {
                    if (!bCrossSingularityStart)
                    {
                        // miniumum case
                        for (; dTemp < dExtensionAdjusted / 2.0; dTemp *= 2.0)
                        {
                        }
                    }
                }
                dTemp = dExtensionAdjusted;
                if (side == IwParameterSide.MaximumSide || side == IwParameterSide.BothSides)//i.e.max
                {
                    if (!bCrossSingularityStop)
                    {
                        // maximum case
                        for (; dTemp < dExtensionAdjusted / 2.0; dTemp *= 2.0)
                        {
                        }
                    }
                }
            }

            if (eExtDirection == IwSrfParamType.VDirection)
            {
                dTemp = dExtensionAdjusted;
                if (side == IwParameterSide.MinimumSide || side == IwParameterSide.BothSides)
                {
                    if (!bHaveSingularityStart)
                    {
                        // min case
                        for (; dTemp < dExtensionAdjusted / 2.0; dTemp *= 2.0)
                        {
                        }
                    }
                }

                dTemp = dExtensionAdjusted;
                if (side == IwParameterSide.MaximumSide || side == IwParameterSide.BothSides)
                {
                    if (!bHaveSingularityStop)
                    {
                        // 	 max case
                        for (; dTemp < dExtensionAdjusted / 2.0; dTemp *= 2.0)
                        {
                        }
                    }
                }
            }

            // The extended NURBS is wrapped as the result.
            rpExtended = new IwBSplineSurface(surfExtended);
        }


        /// <summary>
        /// Extend surface natually
        /// </summary>
        /// <param name="eExtDirection"></param>
        /// <param name="dDist"></param>
        /// <param name="rpExtended"></param>
        public void CreateExtendedSurface(IwSrfParamType eExtDirection, double dDist, IwContinuityType eExtensionContinuity, out IwBSplineSurface rpExtended)
        {
            rpExtended = null;
            // This overload always extends both sides.
            this.CreateExtendedSurface(eExtDirection, IwParameterSide.BothSides, dDist, eExtensionContinuity, out rpExtended);
        }


        /// <summary>
        /// Create an extended surface based on this surface, filling in UV values that do not exist in the passed in range.
        /// </summary>
        /// <param name="crNewUVDomain"></param>
        /// <param name="rpResult"></param>
        public void CreateExtendedTrimmedSurface(IwExtent2d crNewUVDomain, IwContinuityType eExtensionContinuity, out IwSurface rpResult)
        {
            rpResult = null;
            IwExtent2d domain = NaturalUVDomain;
            IwVector2d vDiagDom = domain.DiagonalVector;
            bool bUDirPeriodic = false;
            bool bVDirPeriodic = false;
            // Periodic flags are passed on so that CreateUVExtendedSurface leaves those directions
            // unextended.
            if (IsPeriodic(domain, IwSrfParamType.UDirection, null))
                bUDirPeriodic = true;
            if (IsPeriodic(domain, IwSrfParamType.VDirection, null))
                bVDirPeriodic = true;
            // The work is done on a copy, so this surface's NURBS is not altered.
            IwBSplineSurface pRetInt = new IwBSplineSurface(this);
            // Each requested corner is tested against the original domain. For example, with
            // domain [0,1]x[0,1] and request [-0.5,1]x[0,2], the Min corner extends u to -0.5 and
            // the Max corner extends v to 2.
            if (!domain.ContainsPoint2d(crNewUVDomain.Min))
            {
                IwBSplineSurface pTempInt = null;
                pRetInt.CreateUVExtendedSurface(crNewUVDomain.Min, eExtensionContinuity, bUDirPeriodic, bVDirPeriodic, vDiagDom, out pTempInt);
                if (pTempInt != null)
                {
                    // The superseded intermediate is disposed of once its extension succeeds; on
                    // failure the previous surface is kept.
                    pRetInt.Dispose();
                    pRetInt = pTempInt;
                }
                else
                    IwAssert.Fails();
            }
            if (!domain.ContainsPoint2d(crNewUVDomain.Max))
            {
                IwBSplineSurface pTempInt = null;
                // The Max extension starts from the result of the Min extension, so both
                // accumulate.
                pRetInt.CreateUVExtendedSurface(crNewUVDomain.Max, eExtensionContinuity, bUDirPeriodic, bVDirPeriodic, vDiagDom, out pTempInt);
                if (pTempInt != null)
                {
                    pRetInt.Dispose();
                    pRetInt = pTempInt;
                }
                else
                    IwAssert.Fails();
            }
            rpResult = pRetInt;
            IwExtent2d safeDom = crNewUVDomain;
            // Trimming makes the result's domain crNewUVDomain, which also cuts away parts of the
            // original domain that lie outside the request.
            rpResult.TrimWithDomain(safeDom);
        }


        /// <summary>
        /// Override of CreateIsoParametricCurve
        /// </summary>
        /// <param name="eSurfParam"></param>
        /// <param name="dIsoParameter"></param>
        /// <param name="d3DTolerance"></param>
        /// <param name="rpNewIsoCurve"></param>
        /// <param name="pOptDomain"></param>
        public override void CreateIsoParametricCurve(IwSrfParamType eSurfParam, double dIsoParameter, double d3DTolerance, out IwCurve rpNewIsoCurve, IwExtent2d? pOptDomain)
        {
            rpNewIsoCurve = null;
            // When given, pOptDomain replaces the natural domain both for the range check and for
            // the clamp below.
            IwExtent2d rUVDomain = NaturalUVDomain;
            if (pOptDomain != null)
                rUVDomain = (IwExtent2d)pOptDomain;

            double rMinParam, rMaxParam;
            // A U iso parameter is checked against the x range and a V iso parameter against the y
            // range.
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                rMinParam = rUVDomain.Min.x;
                rMaxParam = rUVDomain.Max.x;
            }
            else
            {
                rMinParam = rUVDomain.Min.y;
                rMaxParam = rUVDomain.Max.y;
            }

            // A parameter within 1e-6 of an end is accepted and clamped: with range [0,1],
            // 1.0000005 becomes 1, while 1.1 asserts before the clamp.
            if (dIsoParameter < rMinParam || rMaxParam < dIsoParameter)
            {
                IwExtent1d uvExtent = new IwExtent1d(rMinParam, rMaxParam);
                if (!uvExtent.IsValueOnBoundary(dIsoParameter, 1.0e-6))
                {
                    IwAssert.Fails();
                }
                dIsoParameter = uvExtent.ClampValue(dIsoParameter);
            }

            IwNurbsCurve pNewNurbCurve;
            pNewNurbCurve = m_pNurb.CreateIsoCurve(eSurfParam, dIsoParameter);
            if (pOptDomain != null)
            {
                IwExtent2d isoDomain = (IwExtent2d)pOptDomain;
                // A U iso-curve runs along V, so it is clamped to pOptDomain's y range; a V
                // iso-curve is clamped to its x range.
                if (eSurfParam == IwSrfParamType.UDirection)
                {
                    IwExtent1d dom = new IwExtent1d(isoDomain.Min.y, isoDomain.Max.y);
                    if (pNewNurbCurve.Clamp(dom) != IwStatus.Success)
                        IwAssert.Fails("Error in CreateIsoParametricCurve with pOptDomain.");
                }
                else
                {

                    IwExtent1d dom = new IwExtent1d(isoDomain.Min.x, isoDomain.Max.x);
                    if (pNewNurbCurve.Clamp(dom) != IwStatus.Success)
                        IwAssert.Fails("Error in CreateIsoParametricCurve with pOptDomain.");
                }
            }
            rpNewIsoCurve = new IwBSplineCurve(3, pNewNurbCurve);
        }

        /// <summary>
        /// Create a patch of a cone (or, with equal radii, a cylinder) about the Z axis of crBottomFrame,
        /// from dBottomRadius at the frame origin to dTopRadius at dHeight, between the angles in degrees.
        /// The NURBS revolution gives the quadric (rational quadratic) form of the circles; eCircleDirection
        /// is the surface direction along which the circles run.
        /// </summary>
        public static void CreateConePatch(IwAxis2Placement crBottomFrame, double dBottomRadius, double dTopRadius, double dStartAngleDeg, double dEndAngleDeg, double dHeight,
                                            IwNurbCircleParam eParameterization, IwSrfParamType eCircleDirection, out IwBSplineSurface rpNewBSplineSurface)
        {
            IwNurbsSurface pNurb;
            IwNurbsSurface.createConeSurface(crBottomFrame, dBottomRadius, dTopRadius, dStartAngleDeg, dEndAngleDeg, dHeight, out pNurb);
            // Transposing swaps u and v, moving the circles from U to V.
            if (eCircleDirection != IwSrfParamType.UDirection)
                pNurb.Transpose();
            rpNewBSplineSurface = new IwBSplineSurface(pNurb);
        }

        /// <summary>
        /// Extend this surface so that its domain contains crUV, with the given continuity at the
        /// joins (IwNurbsSurface.extendToParameter, U then V). A periodic direction is not
        /// extended (its closed rows give no extension). crDomainDiagonal is not used.
        /// </summary>
        private void CreateUVExtendedSurface(IwVector2d crUV, IwContinuityType eExtensionContinuity, bool bUDirPeriodic, bool bVDirPeriodic, IwVector2d crDomainDiagonal, out IwBSplineSurface rpResult)
        {
            rpResult = null;
            // The copy keeps m_pNurb untouched while the extension works on it.
            IwNurbsSurface pExtended = new IwNurbsSurface(m_pNurb);
            if (!bUDirPeriodic)
                pExtended.extendToParameter(IwSrfParamType.UDirection, crUV.x, eExtensionContinuity, true, out pExtended);
            if (pExtended != null && !bVDirPeriodic)
                pExtended.extendToParameter(IwSrfParamType.VDirection, crUV.y, eExtensionContinuity, true, out pExtended);
            if (pExtended != null)
                rpResult = new IwBSplineSurface(pExtended);
        }

        /// <summary>
        /// Extrudes the curve's NURBS form along crSweepVector and wraps the resulting NURBS
        /// surface.
        /// </summary>
        public static void CreateLinearSweep(IwBSplineCurve crCurveToSweep, IwVector3d crSweepVector, out IwBSplineSurface rpNewBSplineSurface)
        {
            rpNewBSplineSurface = null;
            IwNurbsSurface sweepResult;
            IwNurbsSurface.CreateExtrudedSurface(crCurveToSweep.NurbsCurve, crSweepVector, out sweepResult);
            rpNewBSplineSurface = new IwBSplineSurface(sweepResult);
        }

        /// <summary>
        /// Mirrors the underlying NURBS across crMirrorPlane and returns the result as a new
        /// IwBSplineSurface.
        /// </summary>
        public override void CreateMirrorSurface(IwAxis2Placement crMirrorPlane, out IwSurface rpMirrorSurface)
        {
            rpMirrorSurface = null;
            IwNurbsSurface pMirrorSurface;
            m_pNurb.MirrorSurface(crMirrorPlane, out pMirrorSurface);
            rpMirrorSurface = new IwBSplineSurface(pMirrorSurface);
        }
    }
}
