using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

/// \defgroup sweeping Sweeping
/// \ingroup constructiongroup
///  @{

namespace Teltazo.SolidsSharp.Construction
{
	/// \defgroup nrailsweeping N-Rail Sweeping
	/// \ingroup sweeping
	///  @{

	/// <summary>N-Rail sweeper.
	/// <para> This class creates swept surfaces by sweeping a profile along two or more rails.</para>
	/// <para>The steps for N-Rail surface sweeping are as follows:</para>
	/// <list type="bullet">
	/// <item><description> Clean up and synchronize the rails and profiles.</description></item>
	/// <item><description> Create the sweep rails and the profiles.</description></item>
	/// <item><description> Split each profile at the rail breaks and sweep the pieces.</description></item>
	/// <item><description> Join the resulting strips with the continuity of the profile.</description></item>
	/// </list>
    /// </summary>

    //--------------------------------------------------------------------------------------
    public class IwNRailSweeper : IwSurfaceSweeper
    // Used to perform sweeps with two or more rails.
    {
        /// <summary>
        /// Profile continuity level passed to SetUpNRailSweepCurves. JoinAndCleanStrips reads it to
        /// cap the degree and level used when morphing strip ends.
        /// </summary>
        int m_lProfileContinuityLevel;
        /// <summary>
        /// Continuity and degree that every profile piece is brought to before it is swept. Both
        /// are chosen in CreateSweptRails from the largest morph and the profile continuity level.
        /// </summary>
        int m_lStripContinuity;
        int m_lStripDegree;

        /// <summary>
        /// The last two base arguments are always passed as zero here.
        /// </summary>
        public IwNRailSweeper(double d3DTolerance, double dRotationAngleDeg)
            : base(d3DTolerance, dRotationAngleDeg, 0.0, 0.0)
        {
        }

        /// <summary>
        /// The result holds one value per sweep rail, in rail order: the top of that rail's
        /// backward interval. It is empty only when there are no sweep rails.
        /// </summary>
        public void GetProfileBreaks(IwTArray<double> rRailBreaks)
        // Get the array of parameters which define the end of each strips. If there are no 
        // breaks in the rails, rRailBreaks will have 0 length when this returns
        {
            // Cleared first so repeated calls do not accumulate values.
            rRailBreaks.ReSet();
            int i;
            for (i = 0; i < m_vSweepRails.Size; i++)
            {
                IwSweepRail pRail = m_vSweepRails[i];
                rRailBreaks.Add(pRail.GetBackwardInterval().Max);
            }
        }

        /// <summary>
        /// crAllStrips is laid out strip by strip: the first lNumberPerStrip curves come from the
        /// first strip, the next lNumberPerStrip from the second, and so on. lNumberPerStrip must
        /// be non-zero, or the integer division below throws. Any curves left over after the last
        /// whole strip are ignored.
        /// </summary>
        public void JoinAndCleanStrips(IwTArray<IwBSplineCurve> crAllStrips, int lNumberPerStrip, IwTArray<IwContinuityType> crContinuities, IwTArray<IwBSplineCurve> rJoinedCurves)
        {
            int i; // loop counter

            rJoinedCurves.ReSet();

            int lNumberOfStrips = crAllStrips.Size / lNumberPerStrip;
            // With a single strip there is nothing to join, so every curve, null or not, is passed
            // straight through.
            if (lNumberOfStrips == 1)
            // Handle the case of just one strip.
            {
                int lRet = rJoinedCurves.Append(crAllStrips);
                return;
            }
            // For each profile in the result get all of the strips that were used to make
            // it up and join them together.
            IwTArray<IwBSplineCurve> vStrips = new IwTArray<IwBSplineCurve>();
            // These arrays are reused for every joined pair and are reset before each fill.
            IwTArray<IwVector3d> vDs = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vDuMorph = new IwTArray<IwVector3d>();

            for (int currProfNum = 0; currProfNum < lNumberPerStrip; currProfNum++)
            {
                // Reset for each profile index so strips gathered for the previous profile are not
                // carried over.
                vStrips.ReSet();
                // Go through all of the strips
                for (i = 0; i < lNumberOfStrips; i++)
                {
                    // Use number of profiles in selected array to jump to the next profile
                    // that we're interested in.
                    int lFirstProfNum = currProfNum + lNumberPerStrip * i;

                    // Example: with 3 curves per strip, profile index 1 takes entries 1, 4, 7 and
                    // so on.
                    IwBSplineCurve pStrip = crAllStrips[lFirstProfNum];
                    // Null entries are dropped, so the strips on either side of a null become
                    // neighbours in the join below.
                    if (pStrip != null)
                    {
                        vStrips.Add(pStrip);
                    }
                }			// for i
                // A null is added so output positions still line up with profile indices when no
                // strip produced this profile.
                if (vStrips.Size == 0)
                {
                    rJoinedCurves.Add(null);
                    continue;
                }
                // A single strip has nothing to join, so it is passed straight through.
                if (vStrips.Size == 1)
                {
                    rJoinedCurves.Add(vStrips[0]);
                    continue;
                }
                // Now actually join the strips that apply to this profile.
                for (i = 1; i < vStrips.Size; i++)
                {
                    IwBSplineCurve pFirstStrip = vStrips[i - 1];
                    IwBSplineCurve pSecondStrip = vStrips[i];
                    // The continuity of the profile at break i, as filled by SweepProfile from the
                    // rail breaks.
                    IwContinuityType lFirstContinuity = crContinuities[i];
                    int FirstLevel = 0, FirstDegree = 0;

                    // Get the level and degree of the continuity between strips.  If there is
                    // none, FirstDegree and FirstLevel are left at 0.  If it's G1, ...
                    if (lFirstContinuity >= IwContinuityType.GeometricContinuity1)
                    {
                        if (m_lProfileContinuityLevel >= 1)
                        {
                            FirstDegree = 2;
                            FirstLevel = 1;
                        }
                        // If it's G2 or better, ...
                        if ((lFirstContinuity == IwContinuityType.GeometricContinuity1And2) || (lFirstContinuity >= IwContinuityType.GeometricContinuity2))
                        {
                            // G2, or the combined G1 and G2 type, raises this to degree 4 and
                            // level 2, again only when the requested level is at least 2.
                            if (m_lProfileContinuityLevel >= 2)
                            {
                                FirstDegree = 4;
                                FirstLevel = 2;
                            }
                        }
                    }
                    IwContinuityType lSecondContinuity = crContinuities[i];
                    int SecondLevel = 0, SecondDegree = 0;
                    // Get the level and degree of the continuity between strips.  If there is
                    // none, SecondLevel and SecondDegree are left at 0.  If it's G1, ...
                    if (lSecondContinuity >= IwContinuityType.GeometricContinuity1)
                    {
                        if (m_lProfileContinuityLevel >= 1)
                        {
                            SecondDegree = 2;
                            SecondLevel = 1;
                        }
                        // If it's G2 or better, ...
                        if (lSecondContinuity == IwContinuityType.GeometricContinuity1And2 || lSecondContinuity >= IwContinuityType.GeometricContinuity2)
                        {
                            if (m_lProfileContinuityLevel >= 2)
                            {
                                SecondDegree = 4;
                                SecondLevel = 2;
                            }
                        }
                    }
                    // Morph the edges of the strips so that they have a continuity
                    // that's at least that of the profile
                    IwVector3d[] vFirstStripEnd = new IwVector3d[4];
                    // Evaluate with 3 derivatives fills 4 vectors: index 0 is the point and
                    // indices 1 to 3 are the first three derivatives.
                    IwVector3d[] vSecondStripStart = new IwVector3d[4];

                    IwExtent1d FirstStripEndIvl = pFirstStrip.NaturalInterval;
                    // Evaluated at the end of the first strip and at the start of the second, the
                    // two ends being joined.
                    pFirstStrip.Evaluate(FirstStripEndIvl.Max, 3, true, vFirstStripEnd);

                    IwExtent1d SecondStripEndIvl = pSecondStrip.NaturalInterval;
                    pSecondStrip.Evaluate(SecondStripEndIvl.Min, 3, true, vSecondStripStart);

                    IwTArray<double> vFirstStripKnots = new IwTArray<double>();
                    IwTArray<double> vSecondStripKnots = new IwTArray<double>();

                    pFirstStrip.GetKnots(vFirstStripKnots);
                    pSecondStrip.GetKnots(vSecondStripKnots);

                    double dFirstStrip_CurrKnotVal;
                    double dSecondStrip_CurrKnotVal;

                    // These are the gap between the last two knots of the first strip and the gap
                    // between the first two knots of the second strip. Both strips need at least
                    // two knots. The gaps scale the derivatives handed to the morph.
                    dFirstStrip_CurrKnotVal = vFirstStripKnots.LastElement - vFirstStripKnots[vFirstStripKnots.Size - 2];
                    dSecondStrip_CurrKnotVal = vSecondStripKnots[1] - vSecondStripKnots[0];

                    vDs.ReSet();
                    vDuMorph.ReSet();

                    for (int lDerivNo = 0; lDerivNo < 3; lDerivNo++)
                    {
                        // Both strips are morphed toward the average of their derivatives, not one
                        // toward the other. Example: first derivatives (1,0,0) and (3,0,0) give a
                        // target of (2,0,0).
                        IwVector3d vTangent = (vFirstStripEnd[lDerivNo + 1] + vSecondStripStart[lDerivNo + 1]) / 2.0;

                        // add tangent * current knot value
                        vDs.Add(vTangent * dFirstStrip_CurrKnotVal);
                        // Only the first-derivative entry for the second strip is negated. The
                        // higher derivatives keep their sign.
                        if (lDerivNo == 0)
                        {
                            // use reverse tangent on the 0 derivative
                            vDuMorph.Add(-vTangent * dSecondStrip_CurrKnotVal);
                        }
                        else
                        {
                            vDuMorph.Add(vTangent * dSecondStrip_CurrKnotVal);
                        }

                        // The scale is squared on each pass. A knot gap h gives factors h, h
                        // squared and h to the fourth for derivatives 1, 2 and 3. Example: h = 0.5
                        // gives 0.5, 0.25 and 0.0625.
                        dFirstStrip_CurrKnotVal = dFirstStrip_CurrKnotVal * dFirstStrip_CurrKnotVal;
                        dSecondStrip_CurrKnotVal = dSecondStrip_CurrKnotVal * dSecondStrip_CurrKnotVal;
                    }

                    // The first strip's end is morphed with no target point. The second strip's
                    // start is given the first strip's end point, vFirstStripEnd[0].
                    pFirstStrip.MorphContinuity(FirstDegree, IwOrientationType.OppositeOrientation, FirstLevel, false, null, vDs, 1.0);
                    pSecondStrip.MorphContinuity(FirstDegree, IwOrientationType.SameOrientation, FirstLevel, false, vFirstStripEnd[0], vDuMorph, 1.0);

                    // Closeness tolerance scaled by the size of the end point: 1e-5 times (1 +
                    // MaxDimension). Example: a MaxDimension of 100 gives 0.00101.
                    double dCloseEnough = 0.00001 * (1.0 + vFirstStripEnd[0].MaxDimension);

                    // This runs only for the last pair. The wrap-around check and the join
                    // therefore happen once per profile, after every interior pair has been
                    // morphed.
                    if (i >= vStrips.Size - 1)
                    // Last joined pair: if the last strip touches the first one, fix the continuity
                    // between them as well, then create the joined curve.
                    {
                        IwBSplineCurve pStartStrip = vStrips[0];
                        IwExtent1d crIvl = pStartStrip.NaturalInterval;
                        // The arrays are reused, and now hold the start of the first strip and the
                        // end of the last strip.
                        pStartStrip.Evaluate(crIvl.Min, 3, true, vFirstStripEnd);
                        pSecondStrip.Evaluate(SecondStripEndIvl.Max, 3, true, vSecondStripStart);
                        // The last strip ends where the first begins, so the profile is closed and
                        // that seam is morphed too.
                        if (vFirstStripEnd[0].DistanceBetween(vSecondStripStart[0]) < dCloseEnough)
                        // This strip touches the first strip, so fix the continuity between them.
                        {
                            pStartStrip.GetKnots(vFirstStripKnots);
                            pSecondStrip.GetKnots(vSecondStripKnots);

                            // The same knot-gap scaling as above, but taken at the last strip's
                            // end and the first strip's start.
                            dSecondStrip_CurrKnotVal = vSecondStripKnots.LastElement - vSecondStripKnots[vSecondStripKnots.Size - 2];
                            dFirstStrip_CurrKnotVal = vFirstStripKnots[1] - vFirstStripKnots[0];

                            vDs.ReSet();
                            vDuMorph.ReSet();

                            for (int lDerivNo = 0; lDerivNo < 3; lDerivNo++)
                            {
                                IwVector3d vTangent = (vFirstStripEnd[lDerivNo + 1] + vSecondStripStart[lDerivNo + 1]) / 2.0;

                                vDuMorph.Add(vTangent * dSecondStrip_CurrKnotVal);
                                if (lDerivNo == 0)
                                {
                                    // Use reverse tangent on 0 derivative
                                    vDs.Add(-vTangent * dFirstStrip_CurrKnotVal);
                                }
                                else
                                {
                                    vDs.Add(vTangent * dFirstStrip_CurrKnotVal);
                                }

                                dFirstStrip_CurrKnotVal = dFirstStrip_CurrKnotVal * dFirstStrip_CurrKnotVal;
                                dSecondStrip_CurrKnotVal = dSecondStrip_CurrKnotVal * dSecondStrip_CurrKnotVal;
                            }
                            // The orientations are the reverse of those used for the interior
                            // pair, because here the first strip contributes its start and the
                            // last strip its end.
                            pStartStrip.MorphContinuity(SecondDegree, IwOrientationType.SameOrientation, SecondLevel, false, null, vDs, 1.0);
                            pSecondStrip.MorphContinuity(SecondDegree, IwOrientationType.OppositeOrientation, SecondLevel, false, vFirstStripEnd[0], vDuMorph, 1.0);
                        }

                        // Create joined curve and add to output array.
                        IwBSplineCurve pReturnedCurve;
                        // The strips are joined in the order they were gathered, so joined curves
                        // follow strip order.
                        IwBSplineCurve.CreateByJoining(vStrips, null, out pReturnedCurve);
                        rJoinedCurves.Add(pReturnedCurve);
                    }
                }				// for i
            }					// for currProfNum
        }

        /// <summary>
        /// Must be called before any sweep. It fills the sweep rails, the strip parameters, and the
        /// strip degree and continuity. It returns Error when there are no rails or no profiles, or
        /// when cleanup or rail creation fails. The morph settings are copied into local arrays
        /// before they are passed on.
        /// </summary>
        public IwStatus SetUpNRailSweepCurves(IwTArray<IwBSplineCurve> crRails, IwTArray<IwSurface> crRailDerivSurfs, IwRailRotationType eRailRotationType, IwVector3d crRailRotationAxis, IwTArray<IwRailMorphingType> crMorphTypes, IwTArray<int> crMorphControlPoints, IwTArray<int> crMorphFallOffs, IwTArray<double> crMorphStrengths, IwTArray<int> crRailUsages, IwTArray<IwBSplineCurve> crProfiles, IwTArray<double> crBackwardBias, IwTArray<double> crForwardBias, int lProfileContinuity, bool bClampProfileEndsToRails)
        // Used to actually set up the sweeper with information, call before doing any sweeps.
        {
            if (crRails.Size < 1)
            {
                return IwStatus.Error;
            }

            if (crProfiles.Size < 1)
            {
                return IwStatus.Error;
            }

            IwTArray<IwSurface> vEnvelopeSurfaces = new IwTArray<IwSurface>();
            IwTArray<double> vStrengths = new IwTArray<double>();
            IwTArray<int> vTypes = new IwTArray<int>();
            IwTArray<int> vControlPts = new IwTArray<int>();
            IwTArray<int> vFallOffs = new IwTArray<int>();
            IwTArray<int> vRailUsages = new IwTArray<int>();

            int lNew = vStrengths.Append(crMorphStrengths);
            for (int m = 0; m < crMorphTypes.Size; m++)
            {
                vTypes.Add((int)crMorphTypes[m]);
            }
            lNew = vControlPts.Append(crMorphControlPoints);
            lNew = vFallOffs.Append(crMorphFallOffs);
            lNew = vRailUsages.Append(crRailUsages);

            IwTArray<double> vNormalizedRailParameters = new IwTArray<double>();
            IwTArray<double> vProfileParameters = new IwTArray<double>();
            IwTArray<IwBSplineCurve> vRails = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> vProfiles = new IwTArray<IwBSplineCurve>();

            IwTArray<double> vBackwardBias = new IwTArray<double>();
            IwTArray<double> vForwardBias = new IwTArray<double>();

            // vNormalizedRailParameters receives the parameters of the profiles along the first
            // usable rail. vProfileParameters receives the parameters of the rails across the
            // first usable profile.
            IwStatus rc = CleanUpInputs(crRailDerivSurfs, crRails, crProfiles, crBackwardBias, crForwardBias, vNormalizedRailParameters, vProfileParameters, vRails, vProfiles, vBackwardBias, vForwardBias, lProfileContinuity, bClampProfileEndsToRails);
            if (rc != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            IwVector3d vGuess1, vGuess2;
            vRails[0].GetEnds(out vGuess1, out vGuess2);
            // Clamping tolerance scaled by the size of the first rail: 1e-6 times (1 + distance
            // between its ends + MaxDimension of its end point). Example: ends 10 apart and a
            // MaxDimension of 5 give 1.6e-5.
            double dRelativeSpaceTolerance = (1.0e-6) * (1.0 + vGuess1.DistanceBetween(vGuess2) + vGuess2.MaxDimension);

            IwBSplineCurve.ClampCurveEnds(vRails, dRelativeSpaceTolerance);

            // The profile domain is taken from the first cleaned profile, so every profile is
            // swept over that interval.
            rc = CreateSweptRails(vRails, vProfiles, vEnvelopeSurfaces, vProfiles.FirstElement.NaturalInterval, vNormalizedRailParameters, vProfileParameters, (int)eRailRotationType, crRailRotationAxis, vTypes, vControlPts, vFallOffs, vStrengths, vRailUsages, vBackwardBias, vForwardBias, lProfileContinuity);

            if (rc != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// Returns Error if the two lists differ in length. An empty pair of lists returns Success
        /// unchanged.
        /// </summary>
        static IwStatus CleanUpOutputParams(IwTArray<double> vRailParams, IwTArray<IwBSplineCurve> vRails)
        // Convenience function which will take a list of curves and a list of parameters and clean them up. 
        // Both lists will be assumed to be in increasing parameter order. Parameters that are out of order
        // and parameters that are too close together are removed. The curves and the parameters are
        // removed in tandem to ensure that the lists will continue to line up.
        {
            // We need to get rid of doubles/triples/whatever of rail curves and remove
            // the appropriate params
            if (vRailParams.Size != vRails.Size)
            {
                return IwStatus.Error;
            }

            IwTArray<int> lIndexArray = new IwTArray<int>();

            int i;
            int lOrigSize = vRailParams.Size - 1;

            // First back to front to get rid of any dodgy rail curves/ params
            for (i = lOrigSize; i > 1; --i)
            {
                // Mark parameters that are out of order for removal in unison with their rail.
                double dLastSavedParam;

                dLastSavedParam = vRailParams[i];

                double dCurrParam;
                dCurrParam = vRailParams[i - 1];
                if (dLastSavedParam < dCurrParam)
                {
                    lIndexArray.Add(i);
                }
            }

            // Indices were collected from back to front, so removing them in that order keeps the
            // remaining marked indices valid.
            for (i = 0; i < lIndexArray.Size; ++i)
            {
                int lIndex = lIndexArray[i];
                vRailParams.RemoveAt(lIndex);
                vRails.RemoveAt(lIndex);
            }

            lOrigSize = vRailParams.Size - 1;

            for (i = lOrigSize; i > 0; --i)
            // Now get rid of the back end of any rails
            // which are too close to each other.
            {
                double dCloseEnough = 0.00000001;

                double dPreviousParam = vRailParams[i];
                double dLastParam = vRailParams[i - 1];

                double dDiff = dPreviousParam - dLastParam;

                // Written as a negated comparison, so a NaN difference also counts as too close.
                if (!(Math.Abs(dDiff) > dCloseEnough))
                // Two rails are so closely spaced we can't do anything with them
                {
                    // At the back end the earlier entry is removed, so the last parameter
                    // survives. Example: 0, 1, 1 becomes 0, 1. Elsewhere the later entry is
                    // removed.
                    if (i == lOrigSize)
                    {
                        vRailParams.RemoveAt(i - 1);
                        vRails.RemoveAt(i - 1);
                    }
                    else
                    {
                        vRailParams.RemoveAt(i);
                        vRails.RemoveAt(i);
                    }
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// Compares only the start points of the two curves. It returns true when they are within
        /// 1e-6 of each other, that is, a squared distance of at most 1e-12.
        /// </summary>
        static bool FirstSegProjectsOntoSecond(IwBSplineCurve crKnocker, IwBSplineCurve crToBeKnocked)
        {
            bool bRes = false;

            IwVector3d vPoint1, vPoint2;
            crKnocker.EvaluatePoint(crKnocker.NaturalInterval.Min, out vPoint1);
            crToBeKnocked.EvaluatePoint(crToBeKnocked.NaturalInterval.Min, out vPoint2);

            if (vPoint1.DistanceBetweenSquared(vPoint2) <= 1.0e-12)
            // These curves will cause problems if they don't go away.
            {
                bRes = true;
            }
            return bRes;
        }

        /// <summary>
        /// All output arrays are reset first. Rails and profiles are rebuilt into new curve objects
        /// before any reparametrizing, reversal or synchronizing. rProfileParams ends up holding
        /// profile positions along a rail, and crRelNormalizedRailParams holds rail positions
        /// across a profile.
        /// </summary>
        IwStatus CleanUpInputs(IwTArray<IwSurface> crRailDerivSurfs, IwTArray<IwBSplineCurve> crRailCurves, IwTArray<IwBSplineCurve> crProfileCurves, IwTArray<double> crBackwardBias, IwTArray<double> crForwardBias, IwTArray<double> rProfileParams, IwTArray<double> crRelNormalizedRailParams, IwTArray<IwBSplineCurve> rMorphedRails, IwTArray<IwBSplineCurve> rMorphedProfiles, IwTArray<double> rBackwardBias, IwTArray<double> rForwardBias, int lProfileContinuity, bool bClampProfileEndsToRails)
        // Internal function used to copy, order and synchronize the rails and profiles before sweeping.
        {
            rProfileParams.ReSet();
            crRelNormalizedRailParams.ReSet();
            rMorphedRails.ReSet();
            rMorphedProfiles.ReSet();
            rBackwardBias.ReSet();
            rForwardBias.ReSet();

            bool bDidIMorphRails = false;
            bool DidIMorphProfiles = false;

            IwTArray<IwSurface> vMorphedDerivSurfs = new IwTArray<IwSurface>();

            IwTArray<IwBSplineCurve> vLocalRails = new IwTArray<IwBSplineCurve>();
            IwTArray<IwBSplineCurve> vLocalProfiles = new IwTArray<IwBSplineCurve>();

            int lBackward = rBackwardBias.Append(crBackwardBias);
            int lForward = rForwardBias.Append(crForwardBias);

            int i;
            IwBSplineCurve pCopiedCurve;
            IwSurface pCopiedSurf;

            // Make copies of all those rail deriv surfaces
            for (i = 0; i < crRailDerivSurfs.Size; ++i)
            {
                if (crRailDerivSurfs[i] != null)
                {
                    crRailDerivSurfs[i].Copy(out pCopiedSurf);
                    vMorphedDerivSurfs.Add(pCopiedSurf);
                }
                else
                {
                    vMorphedDerivSurfs.Add(null);
                }
            }

            // Make copies of all rail curves
            for (i = 0; i < crRailCurves.Size; ++i)
            {
                IwBSplineCurve pRecognizePotentialPeriodicity = crRailCurves[i];
                // Any periodic rail sets this flag. Any closed profile sets the matching profile
                // flag below.
                if (pRecognizePotentialPeriodicity.IsPeriodic(pRecognizePotentialPeriodicity.NaturalInterval))
                // we *may* need to do synchronization later.
                {
                    bDidIMorphRails = true;
                }

                pCopiedCurve = new IwBSplineCurve(crRailCurves[i]);
                // Arc-length reparametrization happens only on the rebuilt curves, and only when
                // m_bMakeRailsArcLength is set.
                if (m_bMakeRailsArcLength)
                {
                    pCopiedCurve.ReparametrizeWithArcLength();
                }
                vLocalRails.Add(pCopiedCurve);
            }
            // Make copies of profiles.
            for (i = 0; i < crProfileCurves.Size; ++i)
            {
                IwBSplineCurve pRecognizePotentialPeriodicity = crProfileCurves[i];
                if (pRecognizePotentialPeriodicity.IsClosed(pRecognizePotentialPeriodicity.NaturalInterval))
                // may need to resyncronize periodic stuff.
                {
                    DidIMorphProfiles = true;
                }

                pCopiedCurve = new IwBSplineCurve(crProfileCurves[i]);
                vLocalProfiles.Add(pCopiedCurve);
            }

            // Handle the periodic case by syncronizing it to go with the profiles
            // and then uncurling it.
            IwBSplineCurve pUncorkedPeriodicRail;
            pUncorkedPeriodicRail = null;

            if (bDidIMorphRails)
            {
                // need to make sure that the periodic profiles are
                // all sync'd together
                vLocalProfiles[0].SyncronizePeriodicCurvesTo(vLocalRails);
                // With a periodic rail, the first profile is synchronized to the rails and a copy
                // is kept. That copy is later appended as an extra profile at the end of the first
                // rail.
                pUncorkedPeriodicRail = new IwBSplineCurve(vLocalProfiles[0]);
            }

            // Now, the same for the profiles.  The first could become a second rail.
            IwBSplineCurve pUncorkedPeriodicProfile;
            IwSurface pDuplicatedProfileSurface;
            pUncorkedPeriodicProfile = null;
            pDuplicatedProfileSurface = null;

            if (DidIMorphProfiles)
            {
                // need to make sure that the periodic rails are
                // all sync'd together
                vLocalRails[0].SyncronizePeriodicCurvesTo(vLocalProfiles);

                // need to create a copy and add it on to the end just in case the profile periodicity turns into rail periodicity.
                if (!FirstSegProjectsOntoSecond(vLocalRails.FirstElement, vLocalRails.LastElement))
                {
                    pUncorkedPeriodicProfile = new IwBSplineCurve(vLocalRails[0]);
                    // The matching derivative surface is copied for the extra rail only if a first
                    // surface exists.
                    if (vMorphedDerivSurfs.Size > 0)
                    {
                        if (vMorphedDerivSurfs[0] != null)
                        {
                            vMorphedDerivSurfs[0].Copy(out pDuplicatedProfileSurface);
                        }
                    }
                }
            }

            // Find the first non-degenerate rail and profile.
            IwBSplineCurve pRail0;
            IwBSplineCurve pProf0;
            int currIndex = 0;
            pRail0 = null;
            // Degenerate rails and profiles are skipped. If every curve is degenerate, or a list
            // is empty, the method returns Error.
            while (currIndex < vLocalRails.Size)
            {
                // Skip over any degenerate rails.
                if (!vLocalRails[currIndex].IsDegenerate())
                {
                    pRail0 = vLocalRails[currIndex];
                    break;
                }
                else
                {
                    currIndex++;
                }
            }
            currIndex = 0;
            pProf0 = null;
            while (currIndex < vLocalProfiles.Size)
            {
                // Skip over any degenerate profiles.
                if (!vLocalProfiles[currIndex].IsDegenerate())
                {
                    pProf0 = vLocalProfiles[currIndex];
                    break;
                }
                else
                {
                    currIndex++;
                }
            }

            if ((pRail0 == null) || (pProf0 == null))
            {
                // Problems
                return IwStatus.Error;
            }

            pRail0.GetCrossCurvesParameters(vLocalProfiles, rProfileParams);
            pProf0.GetCrossCurvesParameters(vLocalRails, crRelNormalizedRailParams);

            IwStatus rc;
            // CleanUpOutputParams needs one parameter per curve. A count mismatch from
            // GetCrossCurvesParameters ends here with Error.
            rc = CleanUpOutputParams(rProfileParams, vLocalProfiles);
            if (rc != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            rc = CleanUpOutputParams(crRelNormalizedRailParams, vLocalRails);

            if (rc != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            if (crRelNormalizedRailParams.Size == 1)
            // Profile curves in wrong order, flip them.
            {
                IwExtent1d vProfileReverseIvl = vLocalProfiles[0].NaturalInterval;
                // A single rail past the profile midpoint reverses the first profile, but only
                // when clamping to rails is on. Example: a profile interval of [0, 2] with the
                // rail at 1.5 is reversed. Any extra closing profile is reversed with it.
                if (crRelNormalizedRailParams[0] > vProfileReverseIvl.Evaluate(0.5) && bClampProfileEndsToRails)
                {
                    vLocalProfiles[0].ReverseParameterization(vProfileReverseIvl, ref vProfileReverseIvl);
                    if (pUncorkedPeriodicRail != null)
                    {
                        IwExtent1d vReverseIvl = pUncorkedPeriodicRail.NaturalInterval;
                        // no real need to set vReverseIvl to the
                        // new interval.
                        pUncorkedPeriodicRail.ReverseParameterization(vReverseIvl, ref vReverseIvl);
                    }

                }
            }

            if (pUncorkedPeriodicRail != null)
            {
                // The extra profile sits at the end of the first rail and reuses the first
                // profile's biases. This keeps the bias arrays as long as the profile list.
                vLocalProfiles.Add(pUncorkedPeriodicRail);
                // can assume rProfileParams is not empty, because there was at least one there to have a periodic profile causing
                // problems with it.
                rProfileParams.Add(vLocalRails[0].NaturalInterval.Max);

                rBackwardBias.Add(rBackwardBias[0]);
                rForwardBias.Add(rForwardBias[0]);
            }

            if (pUncorkedPeriodicProfile != null)
            {
                vLocalRails.Add(pUncorkedPeriodicProfile);
                // The extra rail sits at the top of the first profile's interval.
                crRelNormalizedRailParams.Add(vLocalProfiles[0].NaturalInterval.Max);
                // We're uncork because we're setting up a second rail, if vMorphedDerivSurfs had a second surface to begin with,
                // must duplicate it, otherwise we're finished setting up the second rail curve (as we've just finished).
                if (pDuplicatedProfileSurface != null)
                {
                    vMorphedDerivSurfs.Add(pDuplicatedProfileSurface);
                }
            }

            if (rProfileParams.Size == 1)
            // Rail curves in wrong order, flip them.
            {
                IwExtent1d crReverseIvl = vLocalRails[0].NaturalInterval;
                // A single profile past the first rail's midpoint reverses that rail, and the
                // extra closing rail with it.
                if (rProfileParams[0] > crReverseIvl.Evaluate(0.5))
                {
                    if (pUncorkedPeriodicProfile != null)
                    {
                        IwExtent1d ReverseUncorkPeriodicIvl = pUncorkedPeriodicProfile.NaturalInterval;
                        pUncorkedPeriodicProfile.ReverseParameterization(ReverseUncorkPeriodicIvl, ref ReverseUncorkPeriodicIvl);
                    }
                    vLocalRails[0].ReverseParameterization(crReverseIvl, ref crReverseIvl);
                }
            }

            // In the case of more than one rail, we need to fix up the ends.
            if (vLocalRails.Size > 1)
            {
                // With several rails, the first and last rail positions are pinned to the ends of
                // the first profile so the rails span the whole profile. Example: on [0, 1],
                // positions 0.02, 0.5, 0.97 become 0, 0.5, 1.
                crRelNormalizedRailParams[0] = vLocalProfiles[0].NaturalInterval.Min;
                crRelNormalizedRailParams[crRelNormalizedRailParams.Size - 1] = vLocalProfiles[0].NaturalInterval.Max;
            }

            // ********* Profile Synchronization Step
            // Synchronize the profiles against the rails.
            IwExtent1d SyncronizeDrivingInterval = vLocalRails[0].NaturalInterval;
            // Order matters here. The profiles are synchronized first, and the rails are then
            // synchronized against the already synchronized profiles, with clamping, control
            // points and continuity turned off.
            IwBSplineCurve.SyncronizeGridByMinimize(vLocalProfiles, vLocalRails, SyncronizeDrivingInterval, crRelNormalizedRailParams, bClampProfileEndsToRails, m_lProfileReApproxCtrlPoints, lProfileContinuity, rMorphedProfiles);

            // ********* Rail Synchronization Step
            // Synchronize the rails against the synchronized profiles.
            IwExtent1d crBurnOutIvl = rMorphedProfiles[0].NaturalInterval;
            IwBSplineCurve.SyncronizeGridByMinimize(vLocalRails, rMorphedProfiles, crBurnOutIvl, rProfileParams, false, 0, 0, rMorphedRails);

            // ********* Substep Synchronization Step
            // Syncronize by inserting perpendiculars.
            // Only do this if user set substep synchronization to some positive value and there aren't close to enough profiles already.
            if ((rProfileParams.Size < 3) & (m_lSyncronizeDivisions > 0))
            {
                if (vLocalRails.Size < 3)
                // Perpendiculars insertion only works for less than three rails.
                {
                    // The rails are moved to a temporary array because the output array is reset
                    // before it is refilled from them.
                    IwTArray<IwBSplineCurve> vTempMorphedRails = new IwTArray<IwBSplineCurve>();
                    int lTemp = vTempMorphedRails.Append(rMorphedRails);
                    rMorphedRails.ReSet();
                    IwBSplineCurve.SyncronizeByPurpendiculars(vTempMorphedRails, m_lSyncronizeDivisions, rMorphedRails);
                }
            }
            return IwStatus.Success;
        }

        /// <summary>
        /// The first non-degenerate profile and rail lead the parameterization. The method returns
        /// Error if either is missing.
        /// </summary>
        IwStatus CreateSweptRails(IwTArray<IwBSplineCurve> crRails, IwTArray<IwBSplineCurve> crProfiles, IwTArray<IwSurface> crDerivSurfs, IwExtent1d crProfileDomain, IwTArray<double> crNormalisedParameters, IwTArray<double> crProfileParameters, int lRailRotationType, IwVector3d crRailRotationAxis, IwTArray<int> crMorphTypes, IwTArray<int> crMorphControlPoints, IwTArray<int> crMorphFallOffs, IwTArray<double> crMorphStrengths, IwTArray<int> crRailUsages, IwTArray<double> crBackwardBias, IwTArray<double> crForwardBias, int lProfileContinuity)
        // Internal function used to create the sweep rails and profiles with the various morph and bias information taken into account.
        {
            IwBSplineCurve pRailProfileCurve = null;
            IwBSplineCurve pRailCrossCurve = null;

            int currIndex = 0;
            while (currIndex < crProfiles.Size)
            // Find the first non-degenerate profile, let this lead the
            // parameterization, so that it hopefully doesn't collapse.
            {
                if (!crProfiles[currIndex].IsDegenerate())
                {
                    pRailCrossCurve = crProfiles[currIndex];
                    break;
                }
                else
                {
                    currIndex++;
                }
            }
            currIndex = 0;
            while (currIndex < crRails.Size)
            // Find the first non-degenerate rail, let this
            // lead the parameterization, so that it hopefully doesn't collapse.
            {
                if (!crRails[currIndex].IsDegenerate())
                {
                    pRailProfileCurve = crRails[currIndex];
                    break;
                }
                else
                {
                    currIndex++;
                }
            }

            if ((pRailProfileCurve == null) || (pRailCrossCurve == null))
            // No rails or no profiles
            {
                return IwStatus.Error;
            }

            // First create the rails.  The rails will have their continuity destroyed at several morph points.
            CreateRails(crRails, crDerivSurfs, pRailCrossCurve.NaturalInterval, crProfileParameters, lRailRotationType, crRailRotationAxis, crMorphTypes, crMorphControlPoints, crMorphFallOffs, crMorphStrengths, crRailUsages);

            IwExtent1d ivl = crRails[0].NaturalInterval;
            double distBetweenEnds = ivl.Length;

            // Small computing errors can cause us to lose the proper parameterization
            // on the rail.  This next part gets rid of that problem.
            if (Math.Abs(crNormalisedParameters[0] - ivl.Min) < distBetweenEnds / 30)
            {
                crNormalisedParameters[0] = ivl.Min;
            }

            if (Math.Abs(crNormalisedParameters.LastElement - ivl.Max) < distBetweenEnds / 30)
            {
                crNormalisedParameters.RemoveLast();
                crNormalisedParameters.Add(ivl.Max);
            }

            // Next, create the profiles at every normalized parameter given.
            CreateProfiles(crProfiles, pRailProfileCurve.NaturalInterval, crNormalisedParameters, crBackwardBias, crForwardBias);

            m_lProfileContinuityLevel = lProfileContinuity;
            int Morph = GetMaxMorph();
            int NewRailDegree = 2;
            int Continuity = 3;
            // Degree and continuity by morph and level: with neither, degree 2 and continuity 3.
            // With either above 0, degree 4. Morph above 3 or level above 1 gives 6 and 5. Morph
            // above 5 or level above 2 gives 8 and 7.
            if (Morph > 0 || m_lProfileContinuityLevel > 0)
            {
                NewRailDegree = 4;
                if (Morph > 3 || m_lProfileContinuityLevel > 1)
                {
                    NewRailDegree = 6;
                    Continuity = 5;
                    if (Morph > 5 || m_lProfileContinuityLevel > 2)
                    {
                        NewRailDegree = 8;
                        Continuity = 7;
                    }
                }
            }

            // The rail ends are added only for a single profile or when m_bSweepToEndsOfRails is
            // set. Otherwise the sweep starts and stops at the outer profiles. These run after
            // CreateProfiles, so only the strip parameters gain them.
            if (!IwMath.AreSame(crNormalisedParameters[0], ivl.Min))
            {
                if (crProfiles.Size == 1)
                {
                    crNormalisedParameters.InsertAt(0, ivl.Min, 1);
                }
                else if (m_bSweepToEndsOfRails)
                {
                    crNormalisedParameters.InsertAt(0, ivl.Min, 1);
                }
            }
            if (!IwMath.AreSame(crNormalisedParameters.LastElement, ivl.Max))
            {
                if (crProfiles.Size == 1)
                {
                    crNormalisedParameters.Add(ivl.Max);
                }
                else if (m_bSweepToEndsOfRails)
                {
                    crNormalisedParameters.Add(ivl.Max);
                }
            }

            // Last step, set the parameters that define the strips.
            m_vParameters.ReSet();

            int lNew = m_vParameters.Append(crNormalisedParameters);

            m_lStripContinuity = Continuity;
            m_lStripDegree = NewRailDegree;

            // The right rail is set only when there is more than one sweep rail. Otherwise it
            // keeps whatever it held before.
            m_pLeftRail = m_vSweepRails[0];
            if (m_vSweepRails.Size > 1)
            {
                m_pRightRail = m_vSweepRails.LastElement;
            }

            return IwStatus.Success;
        }

        /// <summary>
        /// The null placeholders are what the early returns leave behind. On the full path
        /// JoinAndCleanStrips resets the output and fills one entry per profile index instead.
        /// </summary>
        public override void SweepProfile(IwSweepProfile cpProfile, IwTArray<double> crParameters, bool bForwardDirection, IwTArray<IwBSplineCurve> rSweptProfiles)
        // Sweep an individual profile along every rail in the network and place the resulting
        // profiles in rSweptProfiles. Add a null profile to rSweptProfiles for each parameter
        // given.
        {
            // Start with a clean slate
            rSweptProfiles.ReSet();

            // Put one null profile in the output for every profile that was "specified"
            // to be output (given as a "requestsed" profile).
            int i;
            for (i = 0; i < crParameters.Size; i++)
            {
                rSweptProfiles.Add(null);
            }
            if (m_vSweepRails.Size == 0)
            // Don't sweep anything if we don't have any rails.
            {
                return;
            }

            if (cpProfile == null)
            // Don't sweep anything if we don't have a profile.
            {
                return;
            }
            //---------------------------
            // Split the profile according to rail breaks
            IwTArray<double> vBreaks = new IwTArray<double>(32);
            // One break per sweep rail.
            GetProfileBreaks(vBreaks);

            IwTArray<IwContinuityType> vProfileContinuous = new IwTArray<IwContinuityType>();
            // The continuity at each break is read later by JoinAndCleanStrips, indexed by the
            // number of the joined pair.
            cpProfile.m_p3DCurve.ContinuitiesAtParameters(vBreaks, vProfileContinuous);

            IwTArray<IwCurve> prProfileBreakCurves = new IwTArray<IwCurve>(32);
            cpProfile.m_p3DCurve.CreateByBreakingCurve(vBreaks, prProfileBreakCurves);

            IwTArray<IwBSplineCurve> vProfileBreakCurves = new IwTArray<IwBSplineCurve>();
            // The pieces are converted to B-splines so their degree and knots can be fixed, then
            // converted back. The cast below requires every piece to be an IwBSplineCurve.
            int ls = vProfileBreakCurves.Append<IwBSplineCurve, IwCurve>(prProfileBreakCurves);

            // Every piece is raised to the same degree and continuity so that strips from
            // different pieces can later be joined.
            FixDegreeKnotsOfCurves(m_lStripContinuity, m_lStripDegree, vProfileBreakCurves);

            prProfileBreakCurves.ReSet();

            int lt = prProfileBreakCurves.Append<IwCurve, IwBSplineCurve>(vProfileBreakCurves);

            // The profile has now been split into pieces which correspond to rail breaks.

            IwTArray<IwBSplineCurve> vProfileStrips = new IwTArray<IwBSplineCurve>(32);
            IwTArray<IwBSplineCurve> vProfileSections = new IwTArray<IwBSplineCurve>(32);

            bool bNeedFatBeforeProfileStrips = false;
            // the case that there wasn't a break at the begining of the profile breaks
            bool bNeedFatAfterProfileStrips = false;
            // the case that there wasn't a break at the end of the profile breaks
            IwExtent1d crRailProfileIvl = prProfileBreakCurves[0].NaturalInterval;
            // When the first break is not at the start of the first piece, that piece lies before
            // the rails and is swept against the first rail alone. The last piece is handled the
            // same way with the last rail.
            if (!IwMath.AreSame(vBreaks[0], crRailProfileIvl.Min))
            {
                bNeedFatBeforeProfileStrips = true;
            }
            IwExtent1d FinalRailProfileIvl = prProfileBreakCurves.LastElement.NaturalInterval;
            if (!IwMath.AreSame(vBreaks.LastElement, FinalRailProfileIvl.Max))
            {
                bNeedFatAfterProfileStrips = true;
            }
            int ProfileSize = 0;

            for (i = 0; i < prProfileBreakCurves.Size; i++)
            {
                IwBSplineCurve pCurrentProfile = (IwBSplineCurve)prProfileBreakCurves[i];

                if (i == 0 & bNeedFatBeforeProfileStrips)
                {
                    SweepProfileCurve(pCurrentProfile, m_vSweepRails[0], null, cpProfile.m_vMaxIvl, cpProfile.m_vMinIvl, crParameters, bForwardDirection, vProfileStrips);
                }
                else if (i == prProfileBreakCurves.Size - 1 & bNeedFatAfterProfileStrips)
                {
                    SweepProfileCurve(pCurrentProfile, m_vSweepRails.LastElement, null, cpProfile.m_vMaxIvl, cpProfile.m_vMinIvl, crParameters, bForwardDirection, vProfileStrips);
                }
                else
                {
                    // Interior piece i is swept between rails i and i+1, so a following rail must
                    // exist.
                    if (i + 1 >= m_vSweepRails.Size)
                    {
                        IwAssert.Fails();
                    }
                    SweepProfileCurve(pCurrentProfile, m_vSweepRails[i], m_vSweepRails[i + 1], cpProfile.m_vMaxIvl, cpProfile.m_vMinIvl, crParameters, bForwardDirection, vProfileStrips);
                }
                // Every piece must produce as many swept curves as the first one did.
                // JoinAndCleanStrips depends on this fixed count per strip.
                if (ProfileSize == 0)
                {
                    ProfileSize = vProfileStrips.Size;
                }
                else if (ProfileSize != vProfileStrips.Size)
                {
                    IwAssert.Fails();
                }

                // Now append this strip to the array of strips.
                int lRet = vProfileSections.Append(vProfileStrips);
            }
            // Join up the other way.
            JoinAndCleanStrips(vProfileSections, ProfileSize, vProfileContinuous, rSweptProfiles);
        }  // SweepProfile
    }
    /// @}
}
/// @}
