/*
 * Builds cubic B-spline approximations of an offset surface and adds the result to a
 * caller-supplied output array. Both public methods read the IwOffsetSurface held in the field and
 * refine a parameter subdivision in passes. In each pass they sample (u,v) pairs, compare the base
 * surface with the candidate surface against the absolute offset distance, and add knots wherever
 * the gap differs from it by more than the tolerance. CreateFilletSurfaceOffset skins section
 * curves placed across the rail direction. CreateOffsetWithPolygon turns a B-spline built from the
 * base into cubic Bezier patches, refits each one from the offset surface, and calls FixDegeneracy
 * to collapse control rows at singular corners with the helpers u_addpts and v_addpts.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// Every method reads m_OffsetSurface, so the instance needs a non-null offset surface; the two
    /// offsetting methods assert this before any other work.
    /// </summary>
    public class IwSurfaceOffsetter
    {
        /// <summary>
        /// The surface being approximated: its BaseSurface, OffsetDistance, knots, domain and
        /// evaluators drive every computation below.
        /// </summary>
        IwOffsetSurface m_OffsetSurface;

        public IwSurfaceOffsetter(IwOffsetSurface cpImpOffsetSurface)
        {
            m_OffsetSurface = cpImpOffsetSurface;
        }

        /// <summary>
        /// Approximates the offset as a skinned surface through section curves placed at knot
        /// values along eFilletRailDirection. Each section runs across the other parameter, and
        /// lFilletCrossSection picks its shape: 2 gives a straight line, values above 2 or below 0
        /// give the iso-parametric curve of the offset surface, and 0 or 1 give a circular arc
        /// fitted to end points and tangents. Passes repeat until neither the distance test nor the
        /// spacing check queues a knot, or until lSubdivisionLevel passes have run; one surface is
        /// then added to rOffsetSurfaces.
        /// </summary>
        public void CreateFilletSurfaceOffset (
          double dApproximationTolerance,
          int lFilletCrossSection,
          int lFillsetSolverType,
          IwSrfParamType eFilletRailDirection,
          int lSubdivisionLevel,
          IwTArray<IwSurface> rOffsetSurfaces
        )
        {
            IwAssert.NotNull(m_OffsetSurface);

            // The output is cleared first, so on return it holds only this call's surface.
            rOffsetSurfaces.ReSet();

            // The sign of OffsetDistance is dropped because the tests compare it with an unsigned
            // point-to-point distance.
            double dSurfaceOffsetDistance = System.Math.Abs(m_OffsetSurface.OffsetDistance);

            // These six arrays grow together across passes: position n in each holds one rail
            // parameter, its two section end points, its two end derivatives and its section
            // curve, kept in ascending knot order.
            IwTArray<double> arrNewCorrectionKnots = new IwTArray<double>();
            IwTArray<IwVector3d> arrNewOffsetStartPts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> arrNewBaseStartPts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> arrNewOffsetEndPts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> arrNewBaseEndPts = new IwTArray<IwVector3d>();
            IwTArray<IwBSplineCurve> arrNewRailCurves = new IwTArray<IwBSplineCurve>();
            //---Get the known knots along the rail direction
            IwTArray<double> arrKnots = new IwTArray<double>();
            // arrKnots starts as the offset surface's own knots in the rail direction; after the
            // first pass it holds only the knots queued for insertion.
            m_OffsetSurface.GetKnots(eFilletRailDirection, arrKnots);

            //---If there are fewer than four knots then add 
            //---some more from the existing section
            if ((arrKnots.Size == 2))
            {
                // Two knots become four by adding the points at one third and two thirds, so knots
                // 0 and 3 become 0, 1, 2, 3.
                IwExtent1d extent = new IwExtent1d(arrKnots[0], arrKnots[1]);

                arrKnots.InsertAt(1, extent.Evaluate(1.0 / 3.0));
                arrKnots.InsertAt(2, extent.Evaluate(2.0 / 3.0));
            }
            else
            {
                if ((arrKnots.Size == 3))
                {
                    // With three knots only the first interval is halved, so 0, 2, 4 becomes 0, 1,
                    // 2, 4.
                    IwExtent1d extent = new IwExtent1d(arrKnots[0], arrKnots[1]);

                    arrKnots.InsertAt(1, extent.Evaluate(0.5));
                }
            }
            //---MultiplictyList
            IwTArray<int> aKnotMultList = new IwTArray<int>();

            // aKnotMultList pairs each entry of arrKnots with the correction-array index it must
            // go before, counted in the array as it stood before the pass; the zeros used on the
            // first pass make every knot simply append in order.
            int index = 0;
            while ((index < arrKnots.Size))
            {
                aKnotMultList.Add(0);
                index++;
            }
            // --- start-stop shoulder ---//
            int lCount = 0;
            // min and max keep the natural domain bounds in the cross direction for the whole
            // method. Only their rail coordinate is overwritten per knot, so every section runs
            // from one domain boundary to the opposite one.
            IwVector2d min = m_OffsetSurface.NaturalUVDomain.Min;
            IwVector2d max = m_OffsetSurface.NaturalUVDomain.Max;
            
            // Once a pass finds no distance failure this is set, and all later passes skip the
            // sampled test, leaving only the spacing check to queue knots.
            bool bCreateRectangularFillet = false;
            
            // Each pass builds a skinned surface from the current section curves and queues
            // midpoint knots where it fails. The loop ends when a pass queues no knots or the
            // subdivision level is reached.
            while (true)
            {
                
                int lKnotCount = arrKnots.Size;
                // lOldSize is the correction-array length this pass reaches once every queued knot
                // has been inserted.
                int lOldSize = arrNewCorrectionKnots.Size + lKnotCount;
                arrNewCorrectionKnots.SetDataSize(lOldSize);
                arrNewRailCurves.SetDataSize(lOldSize);
                
                // lCount counts passes against lSubdivisionLevel.
                lCount++;
                
                for (int lKnot = 0; (lKnot < lKnotCount); lKnot++)
                {
                    double dNewKwnot = arrKnots[lKnot];
                    int lArrayKnotIndex = lKnot;
                    // Adding the queue position to the recorded index accounts for the knots
                    // already inserted earlier in this pass, which requires aKnotMultList to be
                    // ascending. Example: correction knots 0, 1, 2, 3 with failures in the
                    // intervals ending at indexes 1 and 3 queue 0.5 and 2.5 with indexes 1 and 3.
                    // 0.5 goes in at 1+0=1, giving 0, 0.5, 1, 2, 3, and 2.5 goes in at 3+1=4,
                    // giving 0, 0.5, 1, 2, 2.5, 3.
                    int lNewCorrectionIndex = aKnotMultList[lKnot] + lArrayKnotIndex;
                    // number needed to correct the knots based on the
                    // new inserted ones
                    if ((eFilletRailDirection == IwSrfParamType.UDirection))
                    {
                        min.x = dNewKwnot;
                        max.x = dNewKwnot;
                    }
                    else
                    {
                        min.y = dNewKwnot;
                        max.y = dNewKwnot;
                    }
                    IwVector3d startPoint = new IwVector3d();
                    IwVector3d endPoint = new IwVector3d();
                    IwVector3d startDerivative = new IwVector3d();
                    IwVector3d endDerivative = new IwVector3d();
                    IwVector3d vdir1 = new IwVector3d();
                    IwVector3d vdir2 = new IwVector3d();
                    // The branches swap the last two out arguments. With U rails the fifth output
                    // feeds the boundary interpolation and the sixth feeds the arc fit; with V
                    // rails the roles are reversed.
                    if ((eFilletRailDirection == IwSrfParamType.UDirection))
                    {
                        m_OffsetSurface.Evaluate1stDerivatives(min, true, true, out startPoint, out startDerivative, out vdir1);
                        m_OffsetSurface.Evaluate1stDerivatives(max, true, true, out endPoint, out endDerivative, out vdir2);
                    }
                    else
                    {
                        m_OffsetSurface.Evaluate1stDerivatives(min, true, true, out startPoint, out vdir1, out startDerivative);
                        m_OffsetSurface.Evaluate1stDerivatives(max, true, true, out endPoint, out vdir2, out endDerivative);
                    }
                    IwBSplineCurve pBCurve = null;
                    // Values 0 and 1 go to the arc branch, 2 builds a cubic line segment, and any
                    // other value builds the iso-parametric curve at this knot.
                    if ((lFilletCrossSection > 1 || lFilletCrossSection < 0))
                    {
                        if ((lFilletCrossSection == 2))
                        {
                            IwCurve outputCurve = null;
                            IwCurve.CreateLineSegment(3, true, startPoint, endPoint, out outputCurve);
                            pBCurve = outputCurve.GetNURBS(true);
                        }
                        else
                        {
                            IwCurve SectionRailCurve = null;
                            m_OffsetSurface.CreateIsoParametricCurve(eFilletRailDirection, dNewKwnot, dApproximationTolerance, out SectionRailCurve);
                            pBCurve = SectionRailCurve.GetNURBS(true);
                        }
                    }
                    else
                    {
                        // Arc branch: a circle is fitted through both section end points, tangent
                        // to the cross-direction derivatives there, and converted to a cubic
                        // quadric-parameterised segment.
                        IwAxis2Placement coord = new IwAxis2Placement(false);
                        double dRadius = 1.0;
                        double dStartU = 0.0;
                        double dEndU = 0.0;
                        bool lFitSuccessful = false;
                        double dFilletRadius = 1.0;
                        // --- fit a circular arc --- //
                        IwGeometryUtilities.CircleFromPointsTangents(startPoint, vdir1, endPoint, vdir2, dFilletRadius, out lFitSuccessful, ref coord, out dRadius, out dStartU, out dEndU);
                        // A failed fit is reported through IwAssert.Fails before the arc is built.
                        if (!lFitSuccessful)
                        {
                            IwAssert.Fails();
                        }
                        IwBSplineCurve.CreateCircleSegment(3, coord, dRadius, dStartU, dEndU, IwNurbCircleParam.Quadric, out pBCurve);
                        IwExtent1d tExtent = pBCurve.NaturalInterval;
                        // The arc's own end points replace the evaluated ones, so the boundary
                        // curves pass exactly through each section's ends.
                        pBCurve.EvaluatePoint(tExtent.Min, out startPoint);
                        pBCurve.EvaluatePoint(tExtent.Max, out endPoint);
                    }
                    // All six arrays take the same index, which keeps each section's data aligned
                    // with its knot.
                    arrNewOffsetStartPts.InsertAt(lNewCorrectionIndex, startPoint);
                    arrNewOffsetEndPts.InsertAt(lNewCorrectionIndex, endPoint);
                    arrNewBaseStartPts.InsertAt(lNewCorrectionIndex, startDerivative);
                    arrNewBaseEndPts.InsertAt(lNewCorrectionIndex, endDerivative);
                    arrNewRailCurves.InsertAt(lNewCorrectionIndex, pBCurve);
                    arrNewCorrectionKnots.InsertAt(lNewCorrectionIndex, dNewKwnot);
                }
                
                IwBSplineCurve higherCrossSectionCurve = null;
                IwBSplineCurve offsetRightRailCurve = null;
                // Two cubic boundary curves interpolate the section start points and end points at
                // the correction knots, each constrained by the derivative stored for that point.
                IwCurve.CreateByInterpolateWithKnots(3, arrNewOffsetStartPts, arrNewBaseStartPts, arrNewCorrectionKnots, out higherCrossSectionCurve);
                IwCurve.CreateByInterpolateWithKnots(3, arrNewOffsetEndPts, arrNewBaseEndPts, arrNewCorrectionKnots, out offsetRightRailCurve);
                
                if ((lFilletCrossSection > 2))
                {
                    // Only iso-parametric sections are made compatible before skinning; the lines
                    // and arcs come from degree-3 constructors.
                    IwBSplineCurve.MakeCurvesCompatible(arrNewRailCurves, dApproximationTolerance);
                }
                
                IwBSplineSurface[] skinSurfaces = new IwBSplineSurface[2];
                IwBSplineSurface outputSurface = null;
                // The skin passes through the section curves at the correction knots in the rail
                // direction and is bounded by the two interpolated curves; outputSurface is the
                // candidate this pass tests.
                IwBSplineSurface.CreateSkinnedSurface(
                    arrNewRailCurves,
                    true,
                    eFilletRailDirection,
                    dApproximationTolerance,
                    higherCrossSectionCurve,
                    offsetRightRailCurve,
                    false,
                    arrNewCorrectionKnots,
                    skinSurfaces,
                    out outputSurface
                );
                
                // Both queues are emptied here and refilled by the two checks below for the next
                // pass.
                aKnotMultList.ReSet();
                arrKnots.ReSet();
                
                IwTArray<double> arrNewKnots = new IwTArray<double>();
                // The sampled test walks the skin's spans across the rail, so the knots of the
                // other parameter direction are read.
                if ((eFilletRailDirection == IwSrfParamType.UDirection))
                {
                    outputSurface.GetKnots(IwSrfParamType.VDirection, arrNewKnots);
                }
                else
                {
                    outputSurface.GetKnots(IwSrfParamType.UDirection, arrNewKnots);
                }
                if (!bCreateRectangularFillet)
                {
                    
                    // For each rail interval the test samples the interior rail parameters at 1/4,
                    // 1/2 and 3/4, and five cross parameters from the start to the end of each
                    // cross span. The first sample whose base-to-skin distance differs from the
                    // offset distance by more than the tolerance queues the interval's midpoint
                    // and ends that interval's search, so each interval is queued at most once.
                    int TestCount = 4;
                    for (int i = 1; i < arrNewCorrectionKnots.Size; i++)
                    {
                        bool Done = false;
                        IwExtent1d railExtent = new IwExtent1d(arrNewCorrectionKnots[i - 1], arrNewCorrectionKnots[i]);

                        for (int j = 1; j < TestCount; j++)
                        {
                            double testWidthParam = railExtent.Evaluate(j * 1.0 / TestCount);

                            for (int k = 1; k < arrNewKnots.Size; k++)
                            {
                                IwExtent1d sectionExtent = new IwExtent1d(arrNewKnots[k - 1], arrNewKnots[k]);
                                for (int l = 0; (l <= TestCount); l++)
                                {
                                    double testSectionParam = sectionExtent.Evaluate(l * 1.0 / TestCount);
                                    
                                    IwVector2d testUV = new IwVector2d(testWidthParam, testSectionParam);
                                    // The pair is built as (rail, cross) and swapped for V rails
                                    // so that u and v land in the right slots.
                                    if ((eFilletRailDirection == IwSrfParamType.VDirection))
                                        testUV.Set(testSectionParam, testWidthParam);
                                    
                                    IwVector3d un = new IwVector3d();
                                    IwVector3d rn = new IwVector3d();
                                    
                                    // Base and skin are evaluated at the same (u,v), so the test
                                    // treats the skin as sharing the base surface's
                                    // parameterization.
                                    m_OffsetSurface.BaseSurface.EvaluatePoint(testUV, out un);
                                    outputSurface.EvaluatePoint(testUV, out rn);
                                    
                                    double testDistance = System.Math.Abs((double)(un.DistanceBetween(rn) - dSurfaceOffsetDistance));
                                    
                                    if ((testDistance > dApproximationTolerance))
                                    {
                                        IwExtent1d railKnotExtent = new IwExtent1d(arrNewCorrectionKnots[i - 1], arrNewCorrectionKnots[i]);
                                        
                                        arrKnots.Add(railKnotExtent.Evaluate(0.5));
                                        // Recording i, the index of the interval's upper knot,
                                        // lets the next pass insert the midpoint just before that
                                        // knot.
                                        aKnotMultList.Add(i);
                                        Done = true;
                                        break;
                                    }
                                }
                                if ((Done == true))
                                {
                                    break;
                                }
                            }
                            if ((Done == true))
                            {
                                break;
                            }
                        }
                    }
                }
                // A pass with no distance failure switches the sampled test off for good, but the
                // spacing check below can still queue knots.
                if ((arrKnots.Size == 0))
                {
                    bCreateRectangularFillet = true;
                }
                
                // Spacing check: an interval that is not already queued is halved when it is more
                // than distanceLimit times as long as the interval before or after it. Example:
                // knots 0, 1, 1.5, 4 give intervals 1, 0.5 and 2.5. The last is 5 times its
                // neighbour, so 2.75 is queued with index 3. The first is exactly twice its
                // neighbour and is not split.
                double distanceLimit = 2;
                
                int ii = 0;
                while ((ii < (arrNewCorrectionKnots.Size - 1)))
                {
                    double KnotInterval = arrNewCorrectionKnots[(ii + 1)] - arrNewCorrectionKnots[ii];
                    int lNewKnotIndex = (ii + 1);
                    int lFound;
                    // Looking up the upper index tells whether the sampled test already queued
                    // this interval, which keeps the count at one knot per interval per pass.
                    if (!aKnotMultList.FindElement(lNewKnotIndex, out lFound))
                    {
                        
                        bool InitialIntervalIsLack = false;
                        if ((ii > 0))
                        {
                            double PreceedingKnotInterval = arrNewCorrectionKnots[ii] - arrNewCorrectionKnots[(ii - 1)];
                            // A zero-length neighbour makes this ratio positive infinity, which
                            // counts as too long; two zero-length intervals give NaN, which does
                            // not.
                            if (((KnotInterval / PreceedingKnotInterval) > distanceLimit))
                            {
                                InitialIntervalIsLack = true;
                            }
                        }
                        if ((InitialIntervalIsLack == false))
                        {
                            if ((ii < (arrNewCorrectionKnots.Size - 2)))
                            {
                                double NextKnotInterval = arrNewCorrectionKnots[(ii + 2)] - arrNewCorrectionKnots[(ii + 1)];
                                if (((KnotInterval / NextKnotInterval) > distanceLimit))
                                {
                                    InitialIntervalIsLack = true;
                                }
                            }
                        }
                        if ((InitialIntervalIsLack == true))
                        {
                            double newCorrectionKnot = ((arrNewCorrectionKnots[(ii + 1)]
                                        + arrNewCorrectionKnots[ii]) / 2);
                            // The new entry goes before the first queued entry with a larger
                            // index, which keeps aKnotMultList ascending as the next pass's
                            // insertion offsets require.
                            int InsertKnotAt = aKnotMultList.Size;
                            int jj = 0;
                            while ((jj < aKnotMultList.Size))
                            {
                                if ((aKnotMultList[jj] > lNewKnotIndex))
                                {
                                    InsertKnotAt = jj;
                                    break;
                                }
                                jj++;
                            }
                            arrKnots.InsertAt(InsertKnotAt, newCorrectionKnot);
                            aKnotMultList.InsertAt(InsertKnotAt, lNewKnotIndex);
                        }
                    }
                    ii++;
                }
                // With nothing queued, or at the subdivision level, the current surface is the
                // result and becomes the caller's. Otherwise the surface is disposed and rebuilt
                // from the enlarged knot set.
                if ((arrKnots.Size == 0 || lCount >= lSubdivisionLevel))
                {
                    rOffsetSurfaces.Add(outputSurface);
                    return;
                }
                // Only rejected candidates are disposed; the surface added to rOffsetSurfaces is
                // left for the caller.
                outputSurface.Dispose();
            }
        }

        /// <summary>
        /// Approximates the offset by a cubic B-spline in which every span is an independent Bezier
        /// patch fitted from the offset surface. The base surface must be an IwBSplineSurface, or
        /// the cast throws. A base degree above 3 in either direction returns with the output
        /// empty, and lower degrees are elevated to 3. Passes refine the knot grid until no sample
        /// fails; if lSubdivisionLevel passes run out first, the output is also left empty.
        /// </summary>
        public void CreateOffsetWithPolygon (
          double dApproximationTolerance,
          int lSubdivisionLevel,
          IwTArray<IwSurface> rOffsetSurfaces
        )
        {
            IwAssert.NotNull(m_OffsetSurface);

            rOffsetSurfaces.ReSet();
            IwBSplineSurface baseBSurface = (IwBSplineSurface)m_OffsetSurface.BaseSurface;

            double dSurfaceOffsetDistance = System.Math.Abs(m_OffsetSurface.OffsetDistance);

            bool bIsFillet;
            int lFilletDegree;
            int lNumberOfFilletSections;
            IwSrfParamType eFilletCrossSectionDirection;
            bool bIsDegeneratedFillet;

            baseBSurface.TestForFilletSurface(dApproximationTolerance, out bIsFillet, out lFilletDegree, out lNumberOfFilletSections, out eFilletCrossSectionDirection, out bIsDegeneratedFillet);

            // Control points are read and written in rational form only when the base surface is
            // rational.
            IwControlPointFormType eControlPointForm = IwControlPointFormType.EuclidianRational;
            if (!baseBSurface.IsRational())
            {
                eControlPointForm = IwControlPointFormType.NonRational;
            }

            IwTArray<double> u_aKnotVector = new IwTArray<double>();
            IwTArray<int> u_aKnotMultList = new IwTArray<int>();

            IwTArray<double> v_aKnotVector = new IwTArray<double>();
            IwTArray<int> v_aKnotMultList = new IwTArray<int>();
            
            IwBSplineSurface SplineOffsetSurface = new IwBSplineSurface(baseBSurface);

            int lUDegree = SplineOffsetSurface.GetDegree(IwSrfParamType.UDirection);
            int lVDegree = SplineOffsetSurface.GetDegree(IwSrfParamType.VDirection);
            if ((lUDegree > 3 || lVDegree > 3))
            {
                return;
            }
            // Degree 3 in both directions is needed because the patch copy below places exactly
            // four control points per span edge.
            if ((lUDegree < 3))
            {
                // --- try to make the surface cubic with one degree elevation
                SplineOffsetSurface.DegreeElevate(IwSrfParamType.UDirection, 3);
                lUDegree = 3;
            }
            if ((lVDegree < 3))
            {
                SplineOffsetSurface.DegreeElevate(IwSrfParamType.VDirection, 3);
                lVDegree = 3;
            }
            
            // --- cache up knots
            SplineOffsetSurface.GetKnots(IwSrfParamType.UDirection, u_aKnotVector, u_aKnotMultList);
            SplineOffsetSurface.GetKnots(IwSrfParamType.VDirection, v_aKnotVector, v_aKnotMultList);
            // Flags run parallel to the distinct knot values; a set flag at index i asks the next
            // pass to split the span that ends at knot i.
            IwTArray<bool> u_aMultFlags = new IwTArray<bool>();
            IwTArray<bool> v_aMultFlags = new IwTArray<bool>();
            int i = 0;
            while ((i < u_aKnotVector.Size))
            {
                u_aMultFlags.Add(false);
                i++;
            }
            int j = 0;
            while ((j < v_aKnotVector.Size))
            {
                v_aMultFlags.Add(false);
                j++;
            }

            //---start-----LOOP-----//
            int lCount = 0;
            bool bNotDone = true;
            bool bUpDown = false;
            // While this is true, a failing sample flags a knot only when it lies on a span
            // boundary in the u direction. A pass that finds failures but flags nothing clears it,
            // so the next pass flags on any failing sample.
            bool bIntervalTesting = true;

            while (bNotDone)
            {
                // bNotDone is cleared at the start of every pass and set again by any failing
                // sample.
                bNotDone = false;
                bUpDown = !bUpDown;
                lCount++;
                // --- make sure subdivision does not exceed the user set level --- //
                if ((lCount > lSubdivisionLevel))
                {
                    // Leaving here adds nothing to rOffsetSurfaces.
                    break;
                }

                IwTArray<double> u_newInsertKnots = new IwTArray<double>();
                IwTArray<double> v_newInsertKnots = new IwTArray<double>();
                IwCubicBezierSurface CubicBezier;

                int uIndex = 0;
                while ((uIndex < u_aKnotVector.Size))
                {
                    double dKnot;
                    dKnot = u_aKnotVector[uIndex];
                    if ((uIndex > 0))
                    {
                        // A flagged knot adds its span's midpoint degree times, which makes the
                        // midpoint a full-multiplicity split point.
                        if (u_aMultFlags[uIndex])
                        {
                            double dMedKnot = ((u_aKnotVector[(uIndex - 1)] + dKnot) / 2);
                            for (int l = 0; (l < lUDegree); l++)
                            {
                                u_newInsertKnots.Add(dMedKnot);
                            }
                        }
                    }
                    // Each knot value is raised to multiplicity equal to the degree, which cuts
                    // the spline into Bezier spans. Example: cubic knots 0, 1, 2 with
                    // multiplicities 4, 1, 4 add 1 twice, leaving 7 control points over 2 spans.
                    for (int n = u_aKnotMultList[uIndex]; (n < lUDegree); n++)
                    {
                        u_newInsertKnots.Add(dKnot);
                    }
                    uIndex++;
                }
                int vIndex = 0;
                while ((vIndex < v_aKnotVector.Size))
                {
                    double dVKnot = v_aKnotVector[vIndex];
                    if ((vIndex > 0))
                    {
                        if (v_aMultFlags[vIndex])
                        {
                            double dVMedKnot = ((v_aKnotVector[(vIndex - 1)] + dVKnot) / 2);
                            for (int l = 0; (l < lVDegree); l++)
                            {
                                v_newInsertKnots.Add(dVMedKnot);
                            }
                        }
                    }
                    for (int n = v_aKnotMultList[vIndex]; (n < lVDegree); n++)
                    {
                        v_newInsertKnots.Add(dVKnot);
                    }
                    vIndex++;
                }
                if ((u_newInsertKnots.Size > 0))
                {
                    SplineOffsetSurface.InsertKnots(IwSrfParamType.UDirection, u_newInsertKnots);
                }
                
                if ((v_newInsertKnots.Size > 0))
                {
                    SplineOffsetSurface.InsertKnots(IwSrfParamType.VDirection, v_newInsertKnots);
                }

                // Knots are read again because insertion changed the multiplicities and added the
                // split values.
                SplineOffsetSurface.GetKnots(IwSrfParamType.UDirection, u_aKnotVector, u_aKnotMultList);
                SplineOffsetSurface.GetKnots(IwSrfParamType.VDirection, v_aKnotVector, v_aKnotMultList);

                // Each span pair is refitted: ComputeCubicBezierApprox fills a 4 by 4 patch for
                // that parameter rectangle, and its points overwrite the matching block of control
                // points. Neighbouring patches start 3 indexes apart and share their edge row, so
                // u span 2 covers control indexes 3 to 6.
                CubicBezier = new IwCubicBezierSurface();
                for (int uSpan = 1; uSpan < u_aKnotVector.Size; uSpan++)
                {
                    for (int vSpan = 1; (vSpan < v_aKnotVector.Size); vSpan++)
                    {
                        IwVector2d pUVMin = new IwVector2d(u_aKnotVector[(uSpan - 1)], v_aKnotVector[(vSpan - 1)]);
                        IwVector2d pUVMax = new IwVector2d(u_aKnotVector[uSpan], v_aKnotVector[vSpan]);
                        IwExtent2d domain = new IwExtent2d(pUVMin, pUVMax);
                        
                        m_OffsetSurface.ComputeCubicBezierApprox(domain, CubicBezier);
                        int lUOffset = ((uSpan - 1) * 3);
                        int lVOffset = ((vSpan - 1) * 3);
                        int lUPointCount = SplineOffsetSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
                        int lVPointCount = SplineOffsetSurface.GetNumberControlPoints(IwSrfParamType.VDirection);
                        
                        for (int ui = 0; ui <= 3; ui++)
                        {
                            for (int vi = 0; vi <= 3; vi++)
                            {
                                IwVector3d point = new IwVector3d();
                                double weight;
                                // If the block would run past the control net, the method reports
                                // it and returns with no output.
                                if (((lUOffset + ui) >= lUPointCount || (lVOffset + vi) >= lVPointCount))
                                {
                                    IwAssert.Message("Control point index out of range");
                                    return;
                                }
                                
                                SplineOffsetSurface.GetControlPoint(eControlPointForm, (lUOffset + ui), (lVOffset + vi), out point, out weight);
                                weight = 1.0;
                                // m_vP is indexed v first, then u, and every weight is written as
                                // 1.0.
                                SplineOffsetSurface.SetControlPoint(eControlPointForm, (lUOffset + ui), (lVOffset + vi), CubicBezier.m_vP[vi, ui], weight);
                            }
                        }
                    }
                }
                
                SplineOffsetSurface.GetKnots(IwSrfParamType.UDirection, u_aKnotVector, u_aKnotMultList);
                SplineOffsetSurface.GetKnots(IwSrfParamType.VDirection, v_aKnotVector, v_aKnotMultList);
                u_aMultFlags.ReSet();
                v_aMultFlags.ReSet();

                int lUKnotCount = u_aKnotVector.Size;
                int lVKnotCount = v_aKnotVector.Size;
                // Flags are resized to the current knot count before testing.
                u_aMultFlags.SetSize(lUKnotCount);
                v_aMultFlags.SetSize(lVKnotCount);
                
                // Each span is sampled at five parameters: its two ends and three interior points.
                int TestCount = 4;
                bool bFlagForUpDown = false;

                // First sweep: for each u sample line, every v span that is not yet flagged is
                // sampled. A failure flags the v span's upper knot when the u sample sits on a u
                // knot or interval testing is off, and always marks the pass as not done. The
                // break leaves only the vStep loop, so later v spans are still checked.
                for (int uKnot = 1; uKnot < lUKnotCount; uKnot++)
                {
                    IwExtent1d parmExtent = new IwExtent1d(u_aKnotVector[(uKnot - 1)], u_aKnotVector[uKnot]);
                    for (int uStep = 0; (uStep <= TestCount); uStep++)
                    {
                        double testSectionParam = parmExtent.Evaluate((uStep * 1.0 / TestCount));

                        for (int vKnot = 1; (vKnot < lVKnotCount); vKnot++)
                        {
                            if (!v_aMultFlags[vKnot])
                            {
                                IwExtent1d eextend = new IwExtent1d(v_aKnotVector[(vKnot - 1)], v_aKnotVector[vKnot]);
                                for (int vStep = 0; vStep <= TestCount; vStep++)
                                {
                                    double testRailPara = eextend.Evaluate((vStep * 1.0 / TestCount));
                                    IwVector2d testUV = new IwVector2d(testSectionParam, testRailPara);
                                    
                                    IwVector3d un = new IwVector3d();
                                    IwVector3d rn = new IwVector3d();
                                    
                                    baseBSurface.EvaluatePoint(testUV, out un);
                                    SplineOffsetSurface.EvaluatePoint(testUV, out rn);
                                    if ((System.Math.Abs((double)(un.DistanceBetween(rn) - dSurfaceOffsetDistance)) > dApproximationTolerance))
                                    {
                                        if ((uStep == 0 || uStep == TestCount || bIntervalTesting == false))
                                        {
                                            bFlagForUpDown = true;
                                            v_aMultFlags[vKnot] = true;
                                        }
                                        bNotDone = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Second sweep mirrors the first with u and v exchanged and flags u knots; the
                // boundary condition again uses uStep, which here is the inner u sample.
                for (int vKnot = 1; (vKnot < lVKnotCount); vKnot++)
                {
                    IwExtent1d railExtent = new IwExtent1d(v_aKnotVector[(vKnot - 1)], v_aKnotVector[vKnot]);
                    for (int TestCountAgain = 0; (TestCountAgain <= TestCount); TestCountAgain++)
                    {
                        double testRailParam = ((1.0 * TestCountAgain) / TestCount);
                        testRailParam = railExtent.Evaluate(testRailParam);

                        for (int uKnot = 1; (uKnot < lUKnotCount); uKnot++)
                        {
                            if (!u_aMultFlags[uKnot])
                            {
                                IwExtent1d sectionExtent = new IwExtent1d(u_aKnotVector[(uKnot - 1)], u_aKnotVector[uKnot]);
                                for (int uStep = 0; (uStep <= TestCount); uStep++)
                                {
                                    double testSectionParam = sectionExtent.Evaluate((uStep * 1.0 / TestCount));

                                    IwVector2d testUV = new IwVector2d(testSectionParam, testRailParam);
                                    
                                    IwVector3d un = new IwVector3d();
                                    IwVector3d rn = new IwVector3d();
                                    
                                    baseBSurface.EvaluatePoint(testUV, out un);
                                    SplineOffsetSurface.EvaluatePoint(testUV, out rn);
                                    
                                    if ((System.Math.Abs((double)(un.DistanceBetween(rn) - dSurfaceOffsetDistance)) > dApproximationTolerance))
                                    {
                                        if ((uStep == 0 || uStep == TestCount || bIntervalTesting == false))
                                        {
                                            bFlagForUpDown = true;
                                            u_aMultFlags[uKnot] = true;
                                        }
                                        bNotDone = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                
                // Rows at singular corners are collapsed on every pass, before the surface is
                // either returned or refined further.
                FixDegeneracy(SplineOffsetSurface);
                // Example: a pass that fails only at interior samples flags nothing, so the next
                // pass rebuilds the same grid with bIntervalTesting false and flags on any
                // failure.
                bIntervalTesting = bFlagForUpDown;
                if ((bNotDone == false))
                {
                    rOffsetSurfaces.Add(SplineOffsetSurface);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Copies one row of a flat control net stored u-major, with point (i, j) at i*vCount + j.
        /// For UDirection it takes the uCount points at v index rowIndex; otherwise it takes the
        /// vCount points at u index rowIndex. Example: uCount 3, vCount 4, UDirection and rowIndex
        /// 1 read entries 1, 5 and 9.
        /// </summary>
        static void u_addpts(IwTArray<IwVector3d> points, int uCount, int vCount, IwSrfParamType direction, int rowIndex, IwTArray<IwVector3d> rowPoints)
        {
            rowPoints.ReSet();
            if (direction == IwSrfParamType.UDirection)
            {
                for (int i = 0; (i < uCount); i++)
                {
                    int j = ((i * vCount) + rowIndex);
                    rowPoints.Add(points[j]);
                }
                return;
            }
            for (int k = 0; (k < vCount); k++)
            {
                int l = ((rowIndex * vCount) + k);
                rowPoints.Add(points[l]);
            }
        }
        
        /// <summary>
        /// Writes a row back to the same positions u_addpts reads, so a row that is read, changed
        /// and written back lands in place; rowPoints must hold at least uCount or vCount points.
        /// </summary>
        private static void v_addpts(IwTArray<IwVector3d> points, int uCount, int vCount, IwSrfParamType direction, int rowIndex, IwTArray<IwVector3d> rowPoints)
        {
            if (direction == IwSrfParamType.UDirection)
            {
                for (int i = 0; (i < uCount); i++)
                {
                    int j = (i * vCount + rowIndex);
                    points[j] = rowPoints[i];
                }
                return;
            }
            for (int k = 0; (k < vCount); k++)
            {
                int l = (rowIndex * vCount) + k;
                points[l] = rowPoints[k];
            }
        }

        /// <summary>
        /// Wherever the base surface reports a singularity at the lower or upper corner of its
        /// natural domain, the matching boundary row of pOffsetSurface's control net is replaced by
        /// copies of its average, so that edge collapses to one point. The net is read and written
        /// through the canonical form, and SetCanonical runs only when a row changed.
        /// </summary>
        public void FixDegeneracy(IwBSplineSurface pOffsetSurface)
        {
            IwSurface baseSurface = m_OffsetSurface.BaseSurface;
            IwExtent2d uVDomain = baseSurface.NaturalUVDomain;
            int lUDegree;
            int lVDegree;
            IwTArray<IwVector3d> newCtlPts = new IwTArray<IwVector3d>();
            IwTArray<double> uKnots = new IwTArray<double>();
            IwTArray<double> vKnots = new IwTArray<double>();
            IwTArray<double> weights = new IwTArray<double>();
            IwTArray<int> uMults = new IwTArray<int>();
            IwTArray<int> vMults = new IwTArray<int>();
            IwKnotType eKnotType;
            IwBSplineSurfaceForm eSplineForm;
            // newCtlPts is the flat u-major net that the row helpers index into.
            pOffsetSurface.GetCanonical(out lUDegree, out lVDegree, newCtlPts, out eSplineForm, uMults, vMults, uKnots, vKnots, out eKnotType, weights);
            int uPoints = pOffsetSurface.GetNumberControlPoints(IwSrfParamType.UDirection);
            int vPoints = pOffsetSurface.GetNumberControlPoints(IwSrfParamType.VDirection);
            IwSrfParamType eSingularity;
            IwTArray<IwVector3d> collapsePoints = new IwTArray<IwVector3d>();
            int startIndex;
            int length;
            bool localchg = false;
            // At the lower corner the first row is used: for U the uPoints points at v index 0,
            // otherwise the vPoints points at u index 0.
            if (baseSurface.IsSingularity(uVDomain.Min, out eSingularity))
            {
                startIndex = 0;
                if (eSingularity == IwSrfParamType.UDirection)
                    length = uPoints;
                else
                    length = vPoints;
                u_addpts(newCtlPts, uPoints, vPoints, eSingularity, startIndex, collapsePoints);
                IwVector3d collapsePoint = new IwVector3d(0, 0, 0);
                // Averaging example: points (0,0,0), (2,0,0) and (4,0,0) give (2,0,0), and all
                // three are set to it.
                for (int ii = 0; ii < length; ii++)
                    collapsePoint = collapsePoint + collapsePoints[ii];
                collapsePoint /= length;
                for (int ii = 0; ii < length; ii++)
                    collapsePoints[ii] = collapsePoint;
                v_addpts(newCtlPts, uPoints, vPoints, eSingularity, startIndex, collapsePoints);
                localchg = true;
            }
            // At the upper corner the last row is used: v index vPoints - 1 for U, or u index
            // uPoints - 1 otherwise.
            if (baseSurface.IsSingularity(uVDomain.Max, out eSingularity))
            {
                if (eSingularity == IwSrfParamType.UDirection)
                {
                    startIndex = vPoints - 1;
                    length = uPoints;
                }
                else
                {
                    startIndex = uPoints - 1;
                    length = vPoints;
                }
                u_addpts(newCtlPts, uPoints, vPoints, eSingularity, startIndex, collapsePoints);
                IwVector3d collapsePoint = new IwVector3d(0, 0, 0);
                for (int ii = 0; ii < length; ii++)
                    collapsePoint = collapsePoint + collapsePoints[ii];
                collapsePoint /= length;
                for (int ii = 0; ii < length; ii++)
                    collapsePoints[ii] = collapsePoint;
                v_addpts(newCtlPts, uPoints, vPoints, eSingularity, startIndex, collapsePoints);
                localchg = true;
            }
            if (localchg == true)
            {
                // Degrees, form, knots and weights are passed back as read, so only the collapsed
                // control points change.
                pOffsetSurface.SetCanonical(lUDegree, lVDegree, newCtlPts, eSplineForm, uMults, vMults, uKnots, vKnots, eKnotType, weights);
            }
        }
    }
}
