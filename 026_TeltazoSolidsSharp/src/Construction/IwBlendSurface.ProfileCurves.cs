/*
 * Builds the profile curves (cross sections) and the rail curves that a blend surface is later
 * built from. Each method first checks the section curve with TestForFilletCrossSection and reads
 * its type code. The results go into the shared m_vRailCurves and m_vProfileCurves lists.
 * CreateKnotsSteppingProfileCurves refines a parameter list until a cubic through the section
 * points stays on the rail surface. CreateOrientedSweepProfileCurves approximates two boundary
 * spines and builds one profile at each spine knot, with a shape chosen by the section type.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>
    /// An advanced surfacing primitive that generates a smooth surface interpolating a series of 
    /// profile curves based on two intersecting guide curves (sections).
    /// </summary>
    public partial class IwBlendSurface : IwAdvancedSurfacing, IDisposable
    {
        #region methods to add profile curve

        /// <summary>
        /// Creates profile curves (cross sections) that control the blending surface shape, stepping along 
        /// the knots of a section curve.
        /// </summary>
        public void CreateKnotsSteppingProfileCurves()
        {
            // The locals take their values from the members as written: pSec0 comes from m_pRail2,
            // pSec1 from m_pRail1, and the two pRail locals come from the section and top section.
            // The rest of the method uses only these locals.
            IwBSplineCurve pSec0 = this.m_pRail2.m_p3DCurve;
            IwBSplineCurve pSec1 = this.m_pRail1.m_p3DCurve;
            IwBSplineCurve pRail0 = this.m_pSection.m_p3DCurve;
            IwBSplineCurve pRail1 = this.m_pTopSection.m_p3DCurve;

            bool bConst;
            int iType;
            double dRadius0, dRadius1;
            double dRatio0 = 1.0;
            IwAxis2Placement Frame0;
            Frame0 = new IwAxis2Placement();
            // The section must be a constant fillet cross section with type code 0, 1 or 2. Its
            // type code and ratio then drive every interior profile that FindProfileAtKnot builds.
            pRail0.TestForFilletCrossSection(m_d3DTolerance, out bConst, out iType, out dRadius0, out dRadius1, out dRatio0, ref Frame0);
            if ((!bConst) || (iType > 2))
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            double dRatio1 = 1.0;
            int iType1;
            pRail1.TestForFilletCrossSection(m_d3DTolerance, out bConst, out iType1, out dRadius0, out dRadius1, out dRatio1, ref Frame0);
            // The top section must match the section's type and be constant, unless its type code
            // is 10, which passes with no further check.
            if ((iType1 != 10) && ((!bConst) || (iType1 != iType)))
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            IwSurface pSurf0 = m_pRail2.m_pSurface;
            IwAssert.NotNull(pSurf0);
            IwSurface pSurf1 = m_pRail1.m_pSurface;
            IwAssert.NotNull(pSurf1);

            IwExtent2d Ext0 = pSurf0.NaturalUVDomain;
            IwExtent2d Ext1 = pSurf1.NaturalUVDomain;

            IwExtent1d domain = pSec1.NaturalInterval;
            IwVector3d[] pt0 = new IwVector3d[2];
            // With derivative order 1, index 0 receives the point and index 1 the first
            // derivative. These become the fixed position and derivative for the first and last
            // profiles.
            pSec1.Evaluate(domain.Min, 1, true, pt0);
            IwVector3d start0 = pt0[0];
            IwVector3d start_norm = pt0[1];

            pSec1.Evaluate(domain.Max, 1, true, pt0);
            IwVector3d end0 = pt0[0];
            IwVector3d end_norm = pt0[1];

            IwTArray<double> paKnots = new IwTArray<double>();
            IwTArray<IwVector3d> paSecPts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> paNormals = new IwTArray<IwVector3d>();
            IwTArray<IwBSplineCurve> paResults = new IwTArray<IwBSplineCurve>();

            IwTArray<double> paKnotIns = new IwTArray<double>();

            IwCurve pTransformed = null;
            pSec0.Copy(out pTransformed);

            int iDeg = pTransformed.Degree;

            // The starting knots of the copied curve form the first batch of parameters to
            // process.
            pTransformed.GetKnots(paKnotIns);

            //  Split a single span into four spans
            if (paKnotIns.Size == 2)
            {
                // For example, knots [0, 1] give dIns = 0.25, and the loop inserts 0.25, 0.5 and
                // 0.75. The same knots go into the copy so that its knot vector stays in step with
                // paKnots.
                double dIns = (paKnotIns[1] - paKnotIns[0]) / 4.0;
                for (int i = 1; i < 4; i++)
                {
                    double tKnot = paKnotIns[0] + i * dIns;
                    paKnotIns.InsertAt(i, tKnot);
                    (pTransformed as IwBSplineCurve).InsertOneKnot(tKnot, iDeg);
                }
            }

            // Despite its name, each entry is the index in paKnots of the end knot of the span
            // that a pending knot splits. Added to the pending knot's position in the batch, it
            // gives that knot's insertion slot. All entries start at 0 because paKnots starts
            // empty.
            IwTArray<int> pKnotMultiplicities = new IwTArray<int>();
            for (int i = 0; i < paKnotIns.Size; i++) pKnotMultiplicities.Add(0);

            int passes = 0;

            bool bInserted = true;

            bool bOnSurface = false;
            bool bFound_3dProfileCrossConstraints = false;
            bool doInsert = false;

            IwBSplineCurve pInterp = null;

            int nDegree = 0;
            int nSpans = 0;

            while (bInserted)
            {
                int prev_knots = paKnotIns.Size;
                int total_knots = paKnots.Size + prev_knots;
                paKnots.SetDataSize(total_knots);
                paResults.SetDataSize(total_knots);

                passes++;
                // Each pass refines the spans, and m_lNumberRailSteps caps the number of passes
                // before the method throws.
                if (passes > m_lNumberRailSteps) IwAssert.Throw(IwThrowExceptions.ComputationError);

                //  Create profile curves sequentially
                for (int i = 0; i < prev_knots; i++)
                {
                    double dKnot = paKnotIns[i];

                    int prev = i;
                    // For example, with paKnots = [0, .25, .5, .75, 1] and the single pending knot
                    // .375 recorded with 2, place = 2 + 0 = 2. The batch must be in ascending span
                    // order, because each earlier insertion in the batch shifts later slots by
                    // one.
                    int place = pKnotMultiplicities[i] + prev;

                    IwCurve new_bsc = null;

                    IwVector3d secPt = new IwVector3d();
                    IwVector3d secNormal = new IwVector3d();

                    paKnots.InsertAt(place, dKnot);

                    // On the first pass the copy already has these knots, so insertion happens
                    // only for refinement knots.
                    if (passes > 1) (pTransformed as IwBSplineCurve).InsertOneKnot(dKnot, iDeg);

                    // The end slots reuse a copy of the section curve with the fixed end data of
                    // pSec1. Every other slot gets a profile computed at its knot.
                    if (place == 0)
                    {
                        IwCurve pCopy;
                        pRail0.Copy(out pCopy);
                        new_bsc = pCopy as IwBSplineCurve;
                        secPt = start0;
                        secNormal = start_norm;
                    }
                    else if (place == total_knots - 1)
                    {
                        IwCurve pCopy;
                        pRail0.Copy(out pCopy);
                        new_bsc = pCopy as IwBSplineCurve;
                        secPt = end0;
                        secNormal = end_norm;
                    }
                    else
                    {
                        FindProfileAtKnot(dKnot, iType, dRatio0, secPt, secNormal, out new_bsc);
                    }

                    paSecPts.InsertAt(place, secPt);
                    paNormals.InsertAt(place, secNormal);

                    // The first profile sets the reference degree and knot count. Any later
                    // profile that differs raises doInsert, which makes all profiles compatible at
                    // the end.
                    if (passes == 1 && i == 0)
                    {
                        nDegree = new_bsc.Degree;
                        nSpans = new_bsc.NumberNaturalKnots;
                    }
                    else
                    {
                        if (nDegree != new_bsc.Degree || nSpans != new_bsc.NumberNaturalKnots) doInsert = true;
                    }

                    paResults.InsertAt(place, new_bsc.GetNURBS(true));
                }

                //  Scale the end tangents to the magnitudes of their neighbours
                double Magnitude0 = start_norm.Length();
                IwVector3d tangent = paNormals[1];
                double Ratio0 = tangent.Length() / Magnitude0;
                paNormals[0] = Ratio0 * start_norm;

                double Magnitude1 = end_norm.Length();
                tangent = paNormals[total_knots - 2];
                double Ratio1 = tangent.Length() / Magnitude1;
                paNormals[total_knots - 1] = Ratio1 * end_norm;

                pInterp = null;
                //  Create curve to pass through the parameterized points paSecPts
                IwCurve.CreateByInterpolateWithKnots(3, paSecPts, paNormals, paKnots, out pInterp);

                // Clears the pending lists so that the checks below can refill them for the next
                // pass.
                pKnotMultiplicities.ReSet();
                paKnotIns.ReSet();

                bInserted = false;

                //  Split spans where the interpolating curve leaves the section surface
                if (!bOnSurface)
                {
                    int nSurfaceKnotInsertions = 4;

                    int iKnot, s0;
                    for (iKnot = 1; iKnot < paKnots.Size; iKnot++)
                    {
                        IwExtent1d xKnot = new IwExtent1d(paKnots[iKnot - 1], paKnots[iKnot]);

                        for (s0 = 1; s0 < nSurfaceKnotInsertions; s0++)
                        {
                            // Samples each span at 1/4, 2/4 and 3/4 of its length.
                            double param = xKnot.Evaluate(s0 / (double)nSurfaceKnotInsertions);
                            IwVector3d pt = new IwVector3d();
                            pInterp.EvaluatePoint(param, out pt);

                            IwSolutionArray results = new IwSolutionArray(16);

                            pSurf1.GlobalPointSolve(Ext1, IwSolverOperationType.Minimize, pt, m_d3DTolerance, null, IwSolutionRequestedType.All, results);

                            if (results.Size < 1) IwAssert.Fails();

                            IwSolution soln = results[0];
                            // The first solution's value must stay within a tenth of the 3D
                            // tolerance. Otherwise the span's midpoint is queued with its end-knot
                            // index, and the break keeps it to at most one new knot per span in
                            // each pass.
                            if (System.Math.Abs(soln.m_vStart.m_dSolutionValue) > m_d3DTolerance / 10.0)
                            {
                                paKnotIns.Add(xKnot.Evaluate(0.5));
                                pKnotMultiplicities.Add(iKnot);
                                bInserted = true;
                                break;
                            }
                        }
                    }
                    if (!bInserted)
                    {
                        bOnSurface = true;
                    }
                }

                //  Also add new knots to where there are large spikes in magnitudes of neighboring knot spans.
                if (!bFound_3dProfileCrossConstraints)
                {
                    double dMax = 2.0;
                    int iKnot;
                    for (iKnot = 0; iKnot < paKnots.Size - 1; iKnot++)
                    {
                        double dCurr = paKnots[iKnot + 1] - paKnots[iKnot];
                        int pred = iKnot + 1;
                        int index;
                        // Skips spans that the surface check already split, so no span is queued
                        // twice.
                        if (!pKnotMultiplicities.FindElement(pred, out index))
                        {
                            bool bInsert = false;
                            if (iKnot > 0)
                            {
                                double dPrev = paKnots[iKnot] - paKnots[iKnot - 1];
                                // A span is split if it is more than twice as long as a neighbour.
                                // For example, spans of 0.1 and 0.3 give 3 > 2, so the 0.3 span
                                // gets its midpoint.
                                if ((dCurr / dPrev) > dMax) bInsert = true;
                            }
                            if (!bInsert)
                            {
                                if (iKnot < (paKnots.Size - 2))
                                {
                                    double dNext = paKnots[iKnot + 2] - paKnots[iKnot + 1];
                                    if ((dCurr / dNext) > dMax) bInsert = true;
                                }
                            }
                            if (bInsert)
                            {
                                double tnKnot = (paKnots[iKnot + 1] + paKnots[iKnot]) / 2.0;
                                int curr = pKnotMultiplicities.Size;
                                // Finds the first pending entry with a larger span index, so that
                                // the batch stays in ascending order as the place computation
                                // requires.
                                for (int insert = 0; insert < pKnotMultiplicities.Size; insert++)
                                {
                                    if (pKnotMultiplicities[insert] > pred)
                                    {
                                        curr = insert;
                                        break;
                                    }
                                }
                                paKnotIns.InsertAt(curr, tnKnot);
                                pKnotMultiplicities.InsertAt(curr, pred);
                                bInserted = true;
                            }
                        }
                    }
                }

            }
            bFound_3dProfileCrossConstraints = true;

            // After reparametrizing by arc length, the interpolant's new knots replace the
            // parameters gathered in paKnotIns.
            pInterp.ReparametrizeWithArcLength();

            paKnotIns.ReSet();
            pInterp.GetKnots(paKnotIns);

            //  Give the copied curve the knot vector of the interpolating curve
            int swap0, swap1;
            IwBSplineCurveForm eForm;
            IwTArray<IwVector3d> paCPts = new IwTArray<IwVector3d>();
            IwTArray<double> paWts = new IwTArray<double>();
            IwTArray<int> paMults = new IwTArray<int>();
            IwTArray<double> paKts = new IwTArray<double>();
            IwKnotType eType;
            (pTransformed as IwBSplineCurve).GetCanonical(out swap0, out swap1, paCPts, out eForm, paMults, paWts, out eType, paKts);
            (pTransformed as IwBSplineCurve).SetCanonical(swap0, swap1, paCPts, eForm, paMults, paKnotIns, eType, null, null);

            //  Store this central interpolating curve
            m_vRailCurves.Add(pInterp);

            //  And store the copied curve with its new knots
            m_vRailCurves.Add(pTransformed as IwBSplineCurve);

            // Adds the profiles in paKnots order, so profile k sits at knot k of the interpolant.
            // The compatibility tolerance 1.0e-06 applies only when profile degrees or knot counts
            // differed.
            int fst = m_vProfileCurves.Append(paResults);
            if (doInsert) { IwBSplineCurve.MakeCurvesCompatible(m_vProfileCurves, 1.0e-06); }
        }

        /// <summary>
        /// Creates profile curves (cross sections) from the IwBlendSurface's two section curves that guide the creation of the 
        /// IwBlendSurface, treating them as cross sections along a guide curve.
        /// </summary>
        /// <param name="bAdjustNormal">
        /// Whether to recompute the sweep direction at each knot from the averaged tangents of the two boundary curves.
        /// </param>
        public void CreateOrientedSweepProfileCurves(bool bAdjustNormal)
        {
            // Only the constancy of the section is checked here. Its type code selects the profile
            // shape below, and its ratio scales the derivatives.
            IwBSplineCurve pRail0 = this.m_pSection.m_p3DCurve;

            bool bConst;
            int iType;

            double dRadius0, dRadius1;
            double dBlendRatio = 1.0;
            IwAxis2Placement Frame0;
            Frame0 = new IwAxis2Placement();
            pRail0.TestForFilletCrossSection(m_d3DTolerance, out bConst, out iType, out dRadius0, out dRadius1, out dBlendRatio, ref Frame0);
            if (!bConst)
            {
                IwAssert.Fails();
            }

            IwVector3d[] pt0 = new IwVector3d[2];
            IwVector3d[] pt1 = new IwVector3d[2];

            IwBSplineCurve pCurveSpine1 = pRail0;
            IwExtent1d domain = pCurveSpine1.NaturalInterval;
            pCurveSpine1.Evaluate(domain.Min, 1, true, pt0);

            domain = pRail0.NaturalInterval;
            pRail0.Evaluate(domain.Max, 1, true, pt1);

            // The initial sweep direction combines the derivatives at the two ends of the section
            // with the vector * operator, then unitizes the result. With bAdjustNormal set, each
            // knot recomputes it.
            IwVector3d vDirection = pt0[1] * pt1[1];
            vDirection.Unitize();

            IwBSplineCurve p3dProfileSpine, p3dSplitProfileSpine;
            // Produces the two boundary spines from the two rails, with 4 as a fixed argument. The
            // second spine is split from the first.
            ApproximateSectionBoundaryCurves(vDirection, bAdjustNormal,
                m_pRail1, m_pRail2, 4, out p3dProfileSpine, out p3dSplitProfileSpine);

            m_vRailCurves.Add(p3dProfileSpine);
            m_vRailCurves.Add(p3dSplitProfileSpine);

            IwTArray<double> paKnots = new IwTArray<double>();

            // Indices 0 and 1 hold the spines just added only when m_vRailCurves was empty on
            // entry.
            IwBSplineCurve spine1 = m_vRailCurves[0];
            IwBSplineCurve spine2 = m_vRailCurves[1];
            spine1.GetKnots(paKnots);

            IwTArray<IwVector3d> pt_list = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vec_list = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> norm_list = new IwTArray<IwVector3d>();

            for (int i = 0; i < paKnots.Size; i++)
            {
                double t = paKnots[i];

                IwVector3d point1 = new IwVector3d();
                IwVector3d point2 = new IwVector3d();
                spine1.EvaluatePoint(t, out point1);
                spine2.EvaluatePoint(t, out point2);

                // When the spines meet within tolerance, the profile collapses to a point. The
                // previous profile is copied, and every control point moves to point1 with weight
                // 1. A collapse at the first knot therefore fails, because no earlier profile
                // exists.
                if (point1.DistanceBetween(point2) < m_d3DTolerance)
                {
                    if (m_vProfileCurves.Size == 0) { IwAssert.Fails(); }
                    IwBSplineCurve prev = m_vProfileCurves.LastElement;
                    IwBSplineCurve new_prof = new IwBSplineCurve(prev);
                    IwControlPointFormType cpType = IwControlPointFormType.EuclidianRational;
                    if (!prev.IsRational) { cpType = IwControlPointFormType.NonRational; }
                    int num_cpts = new_prof.NumberControlPoints;

                    for (int j = 0; j < num_cpts; j++)
                    {
                        double controlPointWeight;
                        IwVector3d pt = new IwVector3d();
                        new_prof.GetControlPoint(cpType, j, ref pt, out controlPointWeight);
                        controlPointWeight = 1.0;
                        new_prof.SetControlPoint(cpType, j, point1, controlPointWeight);
                    }
                    m_vProfileCurves.Add(new_prof);
                }
                else
                {
                    pt_list.ReSet();
                    vec_list.ReSet();
                    norm_list.ReSet();
                    if (bAdjustNormal)
                    {
                        IwVector3d[] pnts = new IwVector3d[2];
                        IwVector3d[] pnts2 = new IwVector3d[2];
                        spine1.Evaluate(t, 1, true, pnts);
                        IwVector3d tangent1 = pnts[1];
                        spine2.Evaluate(t, 1, true, pnts2);
                        IwVector3d tangent2 = pnts2[1];
                        tangent1.Unitize(); tangent2.Unitize();
                        // The average of the unit tangents is combined with the chord from point1
                        // to point2 to give this knot's sweep direction.
                        IwVector3d avgNorm = (tangent1 + tangent2) / 2.0;
                        IwVector3d sec1Curve = point2 - point1;
                        vDirection = sec1Curve * avgNorm * sec1Curve;
                        vDirection.Unitize();
                    }

                    // m_pRail1 contributes first and m_pRail2 second. The end constraints are therefore
                    // ordered with index 0 at point1 and index 1 at point2.
                    m_pRail1.ComputeSectionCrossConstraints(t, vDirection, pt_list, vec_list, norm_list);
                    m_pRail2.ComputeSectionCrossConstraints(t, vDirection, pt_list, vec_list, norm_list);

                    IwBSplineCurve new_crv = null;

                    // Types 0 and 1 give a circular arc through both end points, tangent to the
                    // two constraint vectors. new_crv stays null when CircleFromPointsTangents
                    // reports no result.
                    if (iType == 0 || iType == 1)
                    {
                        bool result;
                        IwAxis2Placement pl_out = new IwAxis2Placement(false);
                        double Radius0, Start_angle, End_angle;
                        IwGeometryUtilities.CircleFromPointsTangents(point1, vec_list[0], point2,
                            vec_list[1], 2.0, out result, ref pl_out, out Radius0, out Start_angle, out End_angle);

                        if (result) { IwBSplineCurve.CreateCircleSegment(3, pl_out, Radius0, Start_angle, End_angle, IwNurbCircleParam.Quadric, out new_crv, null); }
                    }

                    if (iType == 2)
                    {
                        IwCurve cat;
                        // Type 2 joins the two end points with a straight line segment.
                        IwCurve.CreateLineSegment(3, false, point1, point2, out cat);
                        new_crv = (IwBSplineCurve)cat;
                    }
                    if (iType == 3)
                    {
                        // For types 3 to 5, the derivatives are first faired, then scaled by
                        // powers of the blend ratio. First derivatives get the ratio once, the
                        // entries 0 and 1 of norm_list get it squared, and for type 5 entries 2
                        // and 3 get it cubed.
                        IwBSplineCurve.FairBlendCurveDerivatives(pt_list, vec_list, null, false);

                        vec_list[0] = vec_list[0] * dBlendRatio;
                        vec_list[1] = vec_list[1] * dBlendRatio;

                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 3, pt_list,
                            vec_list, null, false, out new_crv);
                    }
                    if (iType == 4)
                    {
                        // Two slots in norm_list request second-derivative constraints at both
                        // ends.
                        norm_list.SetSize(2);
                        IwBSplineCurve.FairBlendCurveDerivatives(pt_list, vec_list, norm_list, false);

                        vec_list[0] = vec_list[0] * dBlendRatio;
                        vec_list[1] = vec_list[1] * dBlendRatio;
                        norm_list[0] = norm_list[0] * dBlendRatio * dBlendRatio;
                        norm_list[1] = norm_list[1] * dBlendRatio * dBlendRatio;
                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 5, pt_list,
                            vec_list, norm_list, false, out new_crv);
                    }
                    if (iType == 5)
                    {
                        // Four slots request higher-order constraints at both ends. Entries 2 and
                        // 3 get the cubic scaling below.
                        norm_list.SetSize(4);
                        IwBSplineCurve.FairBlendCurveDerivatives(pt_list,
                                                     vec_list,
                                                     norm_list,
                                                     false);

                        vec_list[0] = vec_list[0] * dBlendRatio;
                        vec_list[1] = vec_list[1] * dBlendRatio;

                        norm_list[0] = norm_list[0] * dBlendRatio * dBlendRatio;
                        norm_list[1] = norm_list[1] * dBlendRatio * dBlendRatio;
                        norm_list[2] = norm_list[2] * dBlendRatio * dBlendRatio * dBlendRatio;
                        norm_list[3] = norm_list[3] * dBlendRatio * dBlendRatio * dBlendRatio;

                        IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.Uniform, 3, 7, pt_list,
                            vec_list, norm_list, false, out new_crv);
                    }
                    // Profiles are added in spine knot order, one per knot, including the
                    // collapsed ones.
                    m_vProfileCurves.Add(new_crv);
                }
            }
        }
        #endregion
    }
}
