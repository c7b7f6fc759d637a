using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Construction
{
    /// <summary>Rail sweeper.
    /// <para>Sweeps one or more profiles along one or two rails. Each profile is carried along the
    /// rails (rigidly with one rail, turned and scaled to span the rails with two), neighbouring
    /// profiles are blended between their rail positions, and the blended sections at a row of
    /// rail stations are skinned into one surface. IwNRailSweeper extends it to any number of
    /// rails.</para>
    /// </summary>
    public class IwSurfaceSweeper
    {
        protected double m_d3DTolerance;
        /// <summary>Largest turn of the rail tangent, in degrees, between two adaptive sweep stations.</summary>
        protected double m_dRotationAngleDeg;
        /// <summary>Twist of the profile about the rail tangent at the rail start and end, in degrees.</summary>
        protected double m_dStartTwistDeg;
        protected double m_dEndTwistDeg;

        protected bool m_bRotationalSweep;
        protected int m_lBlendDegree = 1;
        protected int m_lNumberRailSteps;
        protected bool m_bUniformScaling;
        protected bool m_bSweepToEndsOfRails;
        protected IwSurfaceInterpolationType m_eSurfaceInterpolation = IwSurfaceInterpolationType.Addaptive;
        protected int m_lReApproxDerivPerservation;
        protected int m_lProfileReApproxCtrlPoints;
        protected int m_lSyncronizeDivisions;
        protected bool m_bDoOneIteration;
        protected bool m_bMakeRailsArcLength;

        protected IwTArray<IwSweepRail> m_vSweepRails = new IwTArray<IwSweepRail>();
        protected IwTArray<IwSweepProfile> m_vSweepProfiles = new IwTArray<IwSweepProfile>();
        /// <summary>Rail parameters of the profiles (plus the rail ends when sweeping to them): the sweep runs from the first to the last.</summary>
        protected IwTArray<double> m_vParameters = new IwTArray<double>();
        protected IwSweepRail m_pLeftRail;
        protected IwSweepRail m_pRightRail;
        /// <summary>The sections the last CreateRailSweep skinned, kept when it was asked to make cross profiles.</summary>
        protected IwTArray<IwBSplineCurve> m_vCrossProfiles = new IwTArray<IwBSplineCurve>();

        const int MAX_STEPS_PER_SPAN = 32;
        const int MIN_SECTIONS = 4;
        const int MAX_REFINEMENTS = 3;

        public IwSurfaceSweeper(double d3DTolerance, double dRotationAngleDeg, double dStartTwistDeg, double dEndTwistDeg)
        {
            m_d3DTolerance = d3DTolerance;
            m_dRotationAngleDeg = dRotationAngleDeg;
            m_dStartTwistDeg = dStartTwistDeg;
            m_dEndTwistDeg = dEndTwistDeg;
        }

        /// <summary>When set, every rail turns the profile about the rotation axis given to SetUpSweepCurves.</summary>
        public void SetRotationalSweep(bool bRotationalSweep) { m_bRotationalSweep = bRotationalSweep; }
        /// <summary>Degree of the blend between neighbouring profiles (1 linear, 2 cosine, 3 biased Hermite).</summary>
        public void SetBlendDegree(int lBlendDegree) { m_lBlendDegree = lBlendDegree; }
        /// <summary>Stations inserted between two profiles; 0 chooses them from the rail.</summary>
        public void SetNumberRailSteps(int lNumberRailSteps) { m_lNumberRailSteps = lNumberRailSteps; }
        /// <summary>With two rails, scale the profile in all directions, not only across the rails.</summary>
        public void SetUniformScaling(bool bUniformScaling) { m_bUniformScaling = bUniformScaling; }
        public void SetSweepToEndsOfRails(bool bSweepToEndsOfRails) { m_bSweepToEndsOfRails = bSweepToEndsOfRails; }
        public void SetSurfaceInterpolation(IwSurfaceInterpolationType eType) { m_eSurfaceInterpolation = eType; }
        /// <summary>Derivative level kept when the profiles are re-approximated.</summary>
        public void SetReApproxDerivPerservation(int lLevel) { m_lReApproxDerivPerservation = lLevel; }
        /// <summary>Control points of the re-approximated profiles; 0 keeps the profiles as given.</summary>
        public void SetProfileReApproxCtrlPoints(int lNumber) { m_lProfileReApproxCtrlPoints = lNumber; }
        /// <summary>Divisions used by the N-rail sweeper to synchronize two rails by perpendiculars; 0 skips it.</summary>
        public void SetSyncronizeDivisions(int lNumber) { m_lSyncronizeDivisions = lNumber; }
        /// <summary>When set, the stations are not refined against the tolerance after the first surface.</summary>
        public void SetDoOneIteration(bool bDoOneIteration) { m_bDoOneIteration = bDoOneIteration; }
        public void SetMakeRailsArcLength(bool bMakeRailsArcLength) { m_bMakeRailsArcLength = bMakeRailsArcLength; }

        /// <summary>The sections skinned by the last CreateRailSweep asked to make cross profiles.</summary>
        public IwTArray<IwBSplineCurve> CrossProfiles => m_vCrossProfiles;

        /// <summary>
        /// Sets up a sweep along one or two rails (a third or later rail is ignored here; use
        /// IwNRailSweeper). The biases are per profile; missing entries count as 1.
        /// </summary>
        public IwStatus SetUpSweepCurves(IwTArray<IwBSplineCurve> crRails, IwTArray<IwRailRotationType> crRotationTypes, IwVector3d crRotationAxis,
            IwTArray<IwSurface> crDerivSurfs, IwTArray<IwBSplineCurve> crProfiles, IwTArray<double> crBackwardBias, IwTArray<double> crForwardBias)
        {
            if (crRails.Size < 1 || crProfiles.Size < 1)
            {
                return IwStatus.Error;
            }
            IwTArray<IwBSplineCurve> vRails = new IwTArray<IwBSplineCurve>();
            for (int i = 0; i < crRails.Size && i < 2; i++)
            {
                IwBSplineCurve pRail = new IwBSplineCurve(crRails[i]);
                if (m_bMakeRailsArcLength)
                {
                    pRail.ReparametrizeWithArcLength();
                }
                vRails.Add(pRail);
            }
            IwTArray<IwBSplineCurve> vProfiles = new IwTArray<IwBSplineCurve>();
            for (int i = 0; i < crProfiles.Size; i++)
            {
                vProfiles.Add(new IwBSplineCurve(crProfiles[i]));
            }

            // Where the profiles sit along the first rail, and where the rails cross the first profile.
            IwTArray<double> vProfileParams = new IwTArray<double>();
            vRails[0].GetCrossCurvesParameters(vProfiles, vProfileParams);
            IwTArray<double> vRailParams = new IwTArray<double>();
            vProfiles[0].GetCrossCurvesParameters(vRails, vRailParams);
            if (vProfileParams.Size != vProfiles.Size || vRailParams.Size != vRails.Size)
            {
                return IwStatus.Error;
            }
            // The rails in order across the first profile, each with its rotation type and derivative surface.
            bool bSwapRails = vRails.Size > 1 && vRailParams[0] > vRailParams[1];
            if (bSwapRails)
            {
                vRails.ReverseArray();
                vRailParams.ReverseArray();
            }
            IwTArray<IwSurface> vDerivSurfs = new IwTArray<IwSurface>();
            IwTArray<int> vRotation = new IwTArray<int>();
            for (int i = 0; i < vRails.Size; i++)
            {
                int lInput = bSwapRails ? vRails.Size - 1 - i : i;
                vDerivSurfs.Add(lInput < crDerivSurfs.Size ? crDerivSurfs[lInput] : null);
                IwRailRotationType eType = lInput < crRotationTypes.Size ? crRotationTypes[lInput] : IwRailRotationType.WithCurve;
                vRotation.Add((int)(m_bRotationalSweep ? IwRailRotationType.UseRotationAxis : eType));
            }
            if (vRails.Size > 1)
            {
                // Both rails are swept at one parameter: give the second the first's parameters at the profiles.
                IwTArray<IwBSplineCurve> vSyncedRails = new IwTArray<IwBSplineCurve>();
                IwBSplineCurve.SyncronizeGridByMinimize(vRails, vProfiles, vProfiles[0].NaturalInterval, vProfileParams, false, 0, 0, vSyncedRails);
                if (vSyncedRails.Size != vRails.Size)
                {
                    return IwStatus.Error;
                }
                vRails = vSyncedRails;
            }
            if (m_lProfileReApproxCtrlPoints > 0)
            {
                // Re-approximate the profiles with that many control points, each crossing the rails where the first does.
                IwTArray<IwBSplineCurve> vSyncedProfiles = new IwTArray<IwBSplineCurve>();
                IwBSplineCurve.SyncronizeGridByMinimize(vProfiles, vRails, vRails[0].NaturalInterval, vRailParams, false, m_lProfileReApproxCtrlPoints,
                    m_lReApproxDerivPerservation, vSyncedProfiles);
                if (vSyncedProfiles.Size != vProfiles.Size)
                {
                    return IwStatus.Error;
                }
                vProfiles = vSyncedProfiles;
            }

            // Profiles in rail order, each with its biases.
            IwTArray<double> vBackward = new IwTArray<double>();
            IwTArray<double> vForward = new IwTArray<double>();
            IwTArray<IwBSplineCurve> vSorted = new IwTArray<IwBSplineCurve>();
            IwTArray<double> vSortedParams = new IwTArray<double>();
            for (int i = 0; i < vProfiles.Size; i++)
            {
                int j = vSorted.Size;
                while (j > 0 && vSortedParams[j - 1] > vProfileParams[i])
                {
                    j--;
                }
                vSorted.InsertAt(j, vProfiles[i]);
                vSortedParams.InsertAt(j, vProfileParams[i]);
                vBackward.InsertAt(j, i < crBackwardBias.Size ? crBackwardBias[i] : 1.0);
                vForward.InsertAt(j, i < crForwardBias.Size ? crForwardBias[i] : 1.0);
            }

            IwTArray<int> vNone = new IwTArray<int>();
            CreateRails(vRails, vDerivSurfs, vSorted[0].NaturalInterval, vRailParams, vRotation[0], crRotationAxis, vNone, vNone, vNone, new IwTArray<double>(), vNone);
            for (int i = 0; i < m_vSweepRails.Size; i++)
            {
                m_vSweepRails[i].m_eRotationType = (IwRailRotationType)vRotation[i];
            }
            CreateProfiles(vSorted, vRails[0].NaturalInterval, vSortedParams, vBackward, vForward);

            IwExtent1d ivl = vRails[0].NaturalInterval;
            m_vParameters.ReSet();
            m_vParameters.Append(vSortedParams);
            if ((vSorted.Size == 1 || m_bSweepToEndsOfRails) && !IwMath.AreSame(m_vParameters[0], ivl.Min))
            {
                m_vParameters.InsertAt(0, ivl.Min);
            }
            if ((vSorted.Size == 1 || m_bSweepToEndsOfRails) && !IwMath.AreSame(m_vParameters.LastElement, ivl.Max))
            {
                m_vParameters.Add(ivl.Max);
            }
            m_pLeftRail = m_vSweepRails[0];
            m_pRightRail = m_vSweepRails.Size > 1 ? m_vSweepRails.LastElement : null;
            return IwStatus.Success;
        }

        /// <summary>
        /// Sweeps every profile over the stations between the first and last sweep parameter,
        /// blends neighbouring profiles and skins the sections into rpSurface.
        /// </summary>
        public IwStatus CreateRailSweep(ref IwBSplineSurface rpSurface, bool bMakeCrossProfiles)
        {
            m_vCrossProfiles.ReSet();
            if (m_vSweepRails.Size == 0 || m_vSweepProfiles.Size == 0 || m_vParameters.Size < 2)
            {
                return IwStatus.Error;
            }
            IwTArray<double> vStations = ComputeStations();
            IwBSplineSurface pSurface = null;
            IwTArray<IwBSplineCurve> vSections = new IwTArray<IwBSplineCurve>();
            for (int lIteration = 0; ; lIteration++)
            {
                if (CreateSections(vStations, vSections) != IwStatus.Success)
                {
                    return IwStatus.Error;
                }
                IwBSplineCurve.MakeCurvesCompatible(vSections, m_d3DTolerance);
                // The sections are interpolated; the station refinement below keeps the sweep within tolerance.
                // The stations, normalized, are the skinning parameters across the sections.
                IwExtent1d stationIvl = new IwExtent1d(vStations[0], vStations.LastElement);
                IwTArray<double> vSkinParams = new IwTArray<double>();
                for (int i = 0; i < vStations.Size; i++)
                {
                    stationIvl.Inversion(vStations[i], out double dNorm);
                    vSkinParams.Add(dNorm);
                }
                IwBSplineSurface.CreateSkinnedSurface(vSections, true, IwSrfParamType.VDirection, 0.0, null, null, false, vSkinParams, null, out pSurface);
                if (pSurface == null)
                {
                    return IwStatus.Error;
                }
                if (m_bDoOneIteration || lIteration >= MAX_REFINEMENTS)
                {
                    break;
                }
                // Check the sweep halfway between the stations; refine where it is off the surface.
                IwTArray<double> vMiddles = new IwTArray<double>();
                for (int i = 0; i + 1 < vStations.Size; i++)
                {
                    vMiddles.Add((vStations[i] + vStations[i + 1]) / 2.0);
                }
                IwTArray<IwBSplineCurve> vMiddleSections = new IwTArray<IwBSplineCurve>();
                if (CreateSections(vMiddles, vMiddleSections) != IwStatus.Success)
                {
                    break;
                }
                IwTArray<double> vRefined = new IwTArray<double>();
                for (int i = 0; i < vMiddles.Size; i++)
                {
                    vRefined.Add(vStations[i]);
                    stationIvl.Inversion(vMiddles[i], out double dNorm);
                    if (DistanceToSurface(vMiddleSections[i], vSections[0], pSurface, dNorm) > m_d3DTolerance)
                    {
                        vRefined.Add(vMiddles[i]);
                    }
                }
                vRefined.Add(vStations.LastElement);
                if (vRefined.Size == vStations.Size)
                {
                    break;
                }
                vStations = vRefined;
            }
            if (bMakeCrossProfiles)
            {
                m_vCrossProfiles.Append(vSections);
            }
            rpSurface = pSurface;
            return IwStatus.Success;
        }

        /// <summary>
        /// Sweeps the profiles between two rails and returns the skinned surface, or null when the
        /// sweep cannot be made.
        /// </summary>
        public static IwBSplineSurface CreateBasicTwoRailSweepWith3DTol(IwTArray<IwBSplineCurve> crProfiles, IwBSplineCurve pRail1, IwBSplineCurve pRail2,
            double d3DTolerance, int lNumberRailSteps, int lBlendDegree)
        {
            if (crProfiles == null || crProfiles.Size == 0 || pRail1 == null || pRail2 == null)
            {
                return null;
            }
            IwSurfaceSweeper sweeper = new IwSurfaceSweeper(d3DTolerance, 0.0, 0.0, 0.0);
            sweeper.SetNumberRailSteps(lNumberRailSteps);
            sweeper.SetBlendDegree(lBlendDegree);
            sweeper.SetSweepToEndsOfRails(true);
            IwTArray<IwBSplineCurve> vRails = new IwTArray<IwBSplineCurve>();
            vRails.Add(pRail1);
            vRails.Add(pRail2);
            IwTArray<IwRailRotationType> vRotation = new IwTArray<IwRailRotationType>();
            vRotation.Add(IwRailRotationType.WithCurve);
            vRotation.Add(IwRailRotationType.WithCurve);
            IwBSplineSurface pSurface = null;
            if (sweeper.SetUpSweepCurves(vRails, vRotation, IwVector3d.Zero, new IwTArray<IwSurface>(), crProfiles, new IwTArray<double>(), new IwTArray<double>()) != IwStatus.Success
                || sweeper.CreateRailSweep(ref pSurface, false) != IwStatus.Success)
            {
                return null;
            }
            return pSurface;
        }

        /// <summary>
        /// Makes the sweep rails. crProfileParameters holds where each rail crosses the profile
        /// (within crProfileIvl); the morph and usage arrays are per rail and may be short.
        /// </summary>
        protected void CreateRails(IwTArray<IwBSplineCurve> crRails, IwTArray<IwSurface> crDerivSurfs, IwExtent1d crProfileIvl, IwTArray<double> crProfileParameters,
            int lRailRotationType, IwVector3d crRailRotationAxis, IwTArray<int> crMorphTypes, IwTArray<int> crMorphControlPoints, IwTArray<int> crMorphFallOffs,
            IwTArray<double> crMorphStrengths, IwTArray<int> crRailUsages)
        {
            m_vSweepRails.ReSet();
            for (int i = 0; i < crRails.Size; i++)
            {
                double dAt = i < crProfileParameters.Size ? crProfileParameters[i] : crProfileIvl.Max;
                double dPrevious = i == 0 ? crProfileIvl.Min : crProfileParameters[i - 1];
                double dNext = i + 1 < crProfileParameters.Size ? crProfileParameters[i + 1] : crProfileIvl.Max;
                IwSurface pDerivSurf = i < crDerivSurfs.Size ? crDerivSurfs[i] : null;
                IwSweepRail pRail = new IwSweepRail(crRails[i], pDerivSurf, (IwRailRotationType)lRailRotationType, crRailRotationAxis,
                    new IwExtent1d(Math.Min(dPrevious, dAt), dAt), new IwExtent1d(dAt, Math.Max(dAt, dNext)));
                pRail.m_lMorphType = i < crMorphTypes.Size ? crMorphTypes[i] : 0;
                pRail.m_lMorphControlPoints = i < crMorphControlPoints.Size ? crMorphControlPoints[i] : 1;
                pRail.m_lMorphFallOff = i < crMorphFallOffs.Size ? crMorphFallOffs[i] : 0;
                pRail.m_dMorphStrength = i < crMorphStrengths.Size ? crMorphStrengths[i] : 1.0;
                pRail.m_lRailUsage = i < crRailUsages.Size ? crRailUsages[i] : 0;
                m_vSweepRails.Add(pRail);
            }
        }

        /// <summary>
        /// Makes the sweep profiles at the given rail parameters (ascending, within crRailIvl):
        /// each is swept backward to the previous profile (or the rail start) and forward to the
        /// next (or the rail end).
        /// </summary>
        protected void CreateProfiles(IwTArray<IwBSplineCurve> crProfiles, IwExtent1d crRailIvl, IwTArray<double> crParameters,
            IwTArray<double> crBackwardBias, IwTArray<double> crForwardBias)
        {
            m_vSweepProfiles.ReSet();
            int lCount = Math.Min(crProfiles.Size, crParameters.Size);
            for (int i = 0; i < lCount; i++)
            {
                double dAt = crParameters[i];
                double dPrevious = i == 0 ? Math.Min(crRailIvl.Min, dAt) : crParameters[i - 1];
                double dNext = i + 1 < lCount ? crParameters[i + 1] : Math.Max(crRailIvl.Max, dAt);
                m_vSweepProfiles.Add(new IwSweepProfile(crProfiles[i], dAt, new IwExtent1d(dPrevious, dAt), new IwExtent1d(dAt, dNext),
                    i < crBackwardBias.Size ? crBackwardBias[i] : 1.0, i < crForwardBias.Size ? crForwardBias[i] : 1.0));
            }
        }

        /// <summary>The highest morph type of the sweep rails.</summary>
        protected int GetMaxMorph()
        {
            int lMax = 0;
            for (int i = 0; i < m_vSweepRails.Size; i++)
            {
                lMax = Math.Max(lMax, m_vSweepRails[i].m_lMorphType);
            }
            return lMax;
        }

        /// <summary>
        /// Brings every curve to at least lDegree and gives it at least lContinuity + 1 control
        /// points, so that the ends of each can be morphed to that continuity on their own.
        /// </summary>
        protected static void FixDegreeKnotsOfCurves(int lContinuity, int lDegree, IwTArray<IwBSplineCurve> rCurves)
        {
            for (int i = 0; i < rCurves.Size; i++)
            {
                IwBSplineCurve pCurve = rCurves[i];
                if (pCurve == null)
                {
                    continue;
                }
                if (pCurve.Degree < lDegree)
                {
                    pCurve.DegreeElevate(lDegree);
                }
                while (pCurve.NumberControlPoints < lContinuity + 1)
                {
                    IwTArray<double> vKnots = new IwTArray<double>();
                    pCurve.GetKnots(vKnots);
                    IwTArray<double> vNew = new IwTArray<double>();
                    for (int k = 0; k + 1 < vKnots.Size; k++)
                    {
                        if (vKnots[k + 1] > vKnots[k])
                        {
                            vNew.Add((vKnots[k] + vKnots[k + 1]) / 2.0);
                        }
                    }
                    if (vNew.Size == 0)
                    {
                        break;
                    }
                    pCurve.InsertKnots(vNew);
                }
            }
        }

        /// <summary>
        /// Sweeps one profile with the left rail (and the right one when there are two) and puts
        /// one curve per parameter in rSweptProfiles: null where the parameter lies outside the
        /// profile's backward or forward interval.
        /// </summary>
        public virtual void SweepProfile(IwSweepProfile cpProfile, IwTArray<double> crParameters, bool bForwardDirection, IwTArray<IwBSplineCurve> rSweptProfiles)
        {
            rSweptProfiles.ReSet();
            if (cpProfile == null || m_pLeftRail == null)
            {
                for (int i = 0; i < crParameters.Size; i++)
                {
                    rSweptProfiles.Add(null);
                }
                return;
            }
            SweepProfileCurve(cpProfile.m_p3DCurve, m_pLeftRail, m_pRightRail, cpProfile.m_vMaxIvl, cpProfile.m_vMinIvl, crParameters, bForwardDirection, rSweptProfiles);
        }

        /// <summary>
        /// Carries a profile curve from its rail position (crMaxIvl.Min, equal to crMinIvl.Max)
        /// to each parameter of crParameters in the forward (crMaxIvl) or backward (crMinIvl)
        /// interval; other parameters give null. With one rail the profile moves with the rail
        /// frame; with two it is turned and scaled to span both rails at each parameter. Ends
        /// on rails with a derivative surface are morphed into its tangent plane.
        /// </summary>
        protected void SweepProfileCurve(IwBSplineCurve pProfile, IwSweepRail pRail1, IwSweepRail pRail2, IwExtent1d crMaxIvl, IwExtent1d crMinIvl,
            IwTArray<double> crParameters, bool bForwardDirection, IwTArray<IwBSplineCurve> rSweptCurves)
        {
            rSweptCurves.ReSet();
            IwExtent1d ivl = bForwardDirection ? crMaxIvl : crMinIvl;
            double dEps = 1.0e-9 * (1.0 + Math.Abs(ivl.Length));
            double dAt = crMaxIvl.Min;
            IwAxis2Placement frame0 = SweepFrame(pRail1, pRail2, dAt, out double dSpan0);
            IwAxis2Placement toLocal = frame0.Invert();
            for (int i = 0; i < crParameters.Size; i++)
            {
                double t = crParameters[i];
                if (pProfile == null || t < ivl.Min - dEps || t > ivl.Max + dEps)
                {
                    rSweptCurves.Add(null);
                    continue;
                }
                IwAxis2Placement frame1 = SweepFrame(pRail1, pRail2, t, out double dSpan1);
                double dTwist = TwistAt(pRail1, t) - TwistAt(pRail1, dAt);
                if (dTwist != 0.0)
                {
                    frame1.RotateAboutAxisAtPointDegrees(dTwist, frame1.Origin, pRail1.EvaluateTangent(t));
                }
                IwVector3d? vScale = null;
                if (pRail2 != null && dSpan0 > m_d3DTolerance && dSpan1 > m_d3DTolerance)
                {
                    double s = dSpan1 / dSpan0;
                    vScale = m_bUniformScaling ? new IwVector3d(s, s, s) : new IwVector3d(s, 1.0, 1.0);
                }
                IwBSplineCurve pSwept = new IwBSplineCurve(pProfile);
                pSwept.Transform(toLocal);
                pSwept.Transform(frame1, vScale);
                MorphToRail(pSwept, pRail1, t);
                if (pRail2 != null)
                {
                    MorphToRail(pSwept, pRail2, t);
                }
                rSweptCurves.Add(pSwept);
            }
        }

        /// <summary>
        /// The frame that carries the profile: the rail frame with one rail; with two, origin on
        /// the first rail, X towards the second, Y along the mean rail tangent. rdSpan is the
        /// distance between the rails.
        /// </summary>
        static IwAxis2Placement SweepFrame(IwSweepRail pRail1, IwSweepRail pRail2, double t, out double rdSpan)
        {
            rdSpan = 0.0;
            if (pRail2 == null)
            {
                return pRail1.GetFrame(t);
            }
            pRail1.EvaluatePoint(t, out IwVector3d vA);
            pRail2.EvaluatePoint(t, out IwVector3d vB);
            IwVector3d vX = vB - vA;
            rdSpan = vX.Length();
            IwVector3d vT = pRail1.EvaluateTangent(t) + pRail2.EvaluateTangent(t);
            if (rdSpan < 1.0e-12)
            {
                return pRail1.GetFrame(t);
            }
            if ((vX * vT).Length() < 1.0e-9 * rdSpan)
            {
                vT = pRail1.GetFrame(t).ZAxis;
            }
            return new IwAxis2Placement(vA, vX, vT);
        }

        double TwistAt(IwSweepRail pRail, double t)
        {
            if (m_dStartTwistDeg == 0.0 && m_dEndTwistDeg == 0.0)
            {
                return 0.0;
            }
            IwExtent1d ivl = pRail.Curve.NaturalInterval;
            double dNorm = ivl.Length > 0.0 ? (t - ivl.Min) / ivl.Length : 0.0;
            return m_dStartTwistDeg + (m_dEndTwistDeg - m_dStartTwistDeg) * dNorm;
        }

        /// <summary>Turns the end of a swept curve that lies on the rail into the tangent plane of the rail's derivative surface.</summary>
        static void MorphToRail(IwBSplineCurve pSwept, IwSweepRail pRail, double t)
        {
            if (pRail.m_pDerivSurface == null || pRail.m_lMorphType <= 0)
            {
                return;
            }
            pRail.EvaluatePoint(t, out IwVector3d vRailPoint);
            IwExtent1d ivl = pSwept.NaturalInterval;
            pSwept.EvaluatePoint(ivl.Min, out IwVector3d vStart);
            pSwept.EvaluatePoint(ivl.Max, out IwVector3d vEnd);
            bool bAtStart = vStart.DistanceBetween(vRailPoint) <= vEnd.DistanceBetween(vRailPoint);
            pRail.m_pDerivSurface.DropPoint(vRailPoint, out IwVector2d vUV);
            pRail.m_pDerivSurface.EvaluateNormal(vUV, true, true, out IwVector3d vSrfPoint, out IwVector3d vNormal);
            if (vNormal.Length() < 1.0e-12)
            {
                return;
            }
            vNormal.Unitize();
            IwTArray<IwVector3d> vVectors = new IwTArray<IwVector3d>();
            vVectors.Add(vNormal);
            pSwept.MorphContinuity(1, bAtStart ? IwOrientationType.SameOrientation : IwOrientationType.OppositeOrientation,
                Math.Max(1, pRail.m_lMorphControlPoints), pRail.m_lMorphFallOff > 0, vRailPoint, vVectors, pRail.m_dMorphStrength);
        }

        /// <summary>
        /// The stations of the sweep: every sweep parameter, with each span between two divided
        /// into the set number of rail steps, or (adaptive) so that the left rail turns less
        /// than the rotation angle between stations and each rail knot span gets a station.
        /// </summary>
        IwTArray<double> ComputeStations()
        {
            IwTArray<double> vStations = new IwTArray<double>();
            IwBSplineCurve pRail = m_pLeftRail.Curve;
            IwTArray<double> vKnots = new IwTArray<double>();
            pRail.GetKnots(vKnots);
            for (int i = 0; i + 1 < m_vParameters.Size; i++)
            {
                double a = m_vParameters[i], b = m_vParameters[i + 1];
                int n = m_lNumberRailSteps > 0 ? m_lNumberRailSteps + 1 : 3;
                if (m_eSurfaceInterpolation == IwSurfaceInterpolationType.Addaptive || m_lNumberRailSteps <= 0)
                {
                    int lKnotSpans = 1;
                    for (int k = 0; k < vKnots.Size; k++)
                    {
                        if (vKnots[k] > a && vKnots[k] < b && (k == 0 || vKnots[k] > vKnots[k - 1]))
                        {
                            lKnotSpans++;
                        }
                    }
                    n = Math.Max(n, lKnotSpans);
                    if (m_dRotationAngleDeg > 0.0)
                    {
                        double dTurn = 0.0;
                        IwVector3d vPrev = m_pLeftRail.EvaluateTangent(a);
                        for (int k = 1; k <= 16; k++)
                        {
                            IwVector3d vNext = m_pLeftRail.EvaluateTangent(a + (b - a) * k / 16.0);
                            dTurn += Math.Acos(Math.Max(-1.0, Math.Min(1.0, vPrev.Dot(vNext))));
                            vPrev = vNext;
                        }
                        n = Math.Max(n, (int)Math.Ceiling(dTurn * 180.0 / Math.PI / m_dRotationAngleDeg));
                    }
                }
                // The skinning is cubic: keep at least four sections in all.
                n = Math.Min(Math.Max(n, (MIN_SECTIONS - 1 + m_vParameters.Size - 2) / (m_vParameters.Size - 1)), MAX_STEPS_PER_SPAN);
                for (int k = 0; k < n; k++)
                {
                    vStations.Add(a + (b - a) * k / n);
                }
            }
            vStations.Add(m_vParameters.LastElement);
            return vStations;
        }

        /// <summary>
        /// One section per station: the profiles swept to it, the forward sweep of the profile
        /// before it blended with the backward sweep of the profile after it.
        /// </summary>
        IwStatus CreateSections(IwTArray<double> crStations, IwTArray<IwBSplineCurve> rSections)
        {
            rSections.ReSet();
            int lProfiles = m_vSweepProfiles.Size;
            IwTArray<IwBSplineCurve>[] avForward = new IwTArray<IwBSplineCurve>[lProfiles];
            IwTArray<IwBSplineCurve>[] avBackward = new IwTArray<IwBSplineCurve>[lProfiles];
            for (int k = 0; k < lProfiles; k++)
            {
                avForward[k] = new IwTArray<IwBSplineCurve>();
                avBackward[k] = new IwTArray<IwBSplineCurve>();
                SweepProfile(m_vSweepProfiles[k], crStations, true, avForward[k]);
                SweepProfile(m_vSweepProfiles[k], crStations, false, avBackward[k]);
            }
            for (int j = 0; j < crStations.Size; j++)
            {
                double t = crStations[j];
                int k = 0;
                while (k + 1 < lProfiles && m_vSweepProfiles[k + 1].m_dParameter <= t)
                {
                    k++;
                }
                IwBSplineCurve pForward = avForward[k][j];
                IwBSplineCurve pBackward = k + 1 < lProfiles ? avBackward[k + 1][j] : null;
                if (pForward == null && k == 0)
                {
                    pForward = avBackward[0][j];
                }
                IwBSplineCurve pSection = pForward ?? pBackward;
                if (pForward != null && pBackward != null)
                {
                    IwSweepProfile p0 = m_vSweepProfiles[k], p1 = m_vSweepProfiles[k + 1];
                    double dSpan = p1.m_dParameter - p0.m_dParameter;
                    double dNorm = dSpan > 0.0 ? (t - p0.m_dParameter) / dSpan : 0.0;
                    double w = IwCurve.ComputeBlend(dNorm, m_lBlendDegree, p0.m_dForwardBias, p1.m_dBackwardBias);
                    pSection = BlendCurves(pForward, pBackward, w);
                }
                if (pSection == null)
                {
                    return IwStatus.Error;
                }
                rSections.Add(pSection);
            }
            return IwStatus.Success;
        }

        /// <summary>w * first + (1 - w) * second, control point by control point after making the two compatible.</summary>
        IwBSplineCurve BlendCurves(IwBSplineCurve pFirst, IwBSplineCurve pSecond, double w)
        {
            IwTArray<IwBSplineCurve> vPair = new IwTArray<IwBSplineCurve>();
            vPair.Add(new IwBSplineCurve(pFirst));
            vPair.Add(new IwBSplineCurve(pSecond));
            IwBSplineCurve.MakeCurvesCompatible(vPair, m_d3DTolerance);
            IwBSplineCurve pResult = vPair[0];
            IwControlPointFormType eForm = pResult.IsRational || vPair[1].IsRational ? IwControlPointFormType.HomogeneousRational : IwControlPointFormType.NonRational;
            int n = Math.Min(pResult.NumberControlPoints, vPair[1].NumberControlPoints);
            for (int i = 0; i < n; i++)
            {
                IwVector3d v0 = new IwVector3d(), v1 = new IwVector3d();
                pResult.GetControlPoint(eForm, i, ref v0, out double w0);
                vPair[1].GetControlPoint(eForm, i, ref v1, out double w1);
                pResult.SetControlPoint(eForm, i, v0 * w + v1 * (1.0 - w), w0 * w + w1 * (1.0 - w));
            }
            return pResult;
        }

        /// <summary>
        /// Largest distance between a section and the surface at the normalized skinning parameter
        /// dNorm, compared at five matching fractions of the section and of the surface
        /// direction along the sections (found from where pFirstSection lies on the surface).
        /// </summary>
        static double DistanceToSurface(IwBSplineCurve pCurve, IwBSplineCurve pFirstSection, IwBSplineSurface pSurface, double dNorm)
        {
            IwExtent2d domain = pSurface.NaturalUVDomain;
            IwExtent1d uIvl = new IwExtent1d(domain.Min.x, domain.Max.x), vIvl = new IwExtent1d(domain.Min.y, domain.Max.y);
            pFirstSection.EvaluatePoint(pFirstSection.NaturalInterval.Evaluate(0.5), out IwVector3d vFirstMid);
            pSurface.EvaluatePoint(new IwVector2d(uIvl.Evaluate(0.5), vIvl.Min), out IwVector3d vAlongU);
            pSurface.EvaluatePoint(new IwVector2d(uIvl.Min, vIvl.Evaluate(0.5)), out IwVector3d vAlongV);
            bool bSectionsAlongU = vFirstMid.DistanceBetween(vAlongU) <= vFirstMid.DistanceBetween(vAlongV);
            double dMax = 0.0;
            IwExtent1d ivl = pCurve.NaturalInterval;
            for (int i = 0; i <= 4; i++)
            {
                pCurve.EvaluatePoint(ivl.Evaluate(i / 4.0), out IwVector3d vPoint);
                IwVector2d vUV = bSectionsAlongU ? new IwVector2d(uIvl.Evaluate(i / 4.0), vIvl.Evaluate(dNorm)) : new IwVector2d(uIvl.Evaluate(dNorm), vIvl.Evaluate(i / 4.0));
                pSurface.EvaluatePoint(vUV, out IwVector3d vSurfacePoint);
                dMax = Math.Max(dMax, vPoint.DistanceBetween(vSurfacePoint));
            }
            return dMax;
        }
    }
}
