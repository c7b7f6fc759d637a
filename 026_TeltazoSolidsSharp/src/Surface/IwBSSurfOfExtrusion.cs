using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{

    /// <summary>
    /// Surface representing linear sweep.
    /// </summary>
    public class IwBSSurfOfExtrusion : IwBSplineSurface
    {
        private IwBSplineCurve m_pGenCurve;                         // Generator curve
        private bool m_bIsPlanar;                                   // True if the generator curve is planar
        private IwVector3d m_sOrigin;
        private IwVector3d m_sExtrusionVec;
        private IwExtent2d m_sAnalUVDomain;                         // Canon bot/top params. 
        private bool m_bSwapUVs;
        private bool m_bIsPerpendicular;                            // True if the generator curve lies in a plane
                                                                    // normal to the extrusion vector

        /// <summary>
        /// Create a surface representing the linear sweep resulting from sliding the
        /// crGenCurve in nu direction along the vector crExtrusionVec from origin
        /// crOrigin. The p-dir of the resulting surface is nu.
        /// </summary>
        /// <param name="pGenCurve">Generator curve</param>
        /// <param name="crOrigin">Origin of extrusion. Bottom point of generator curve </param>
        /// <param name="crExtrusionVec">Extrusion bounding this surface</param>
        /// <param name="crAnalUVDomain"></param>
        /// <param name="swapUvFlag">Flag if surface need to swap its UVs.</param>
        public IwBSSurfOfExtrusion(IwBSplineCurve pGenCurve, IwVector3d crOrigin, IwVector3d crExtrusionVec,
                                    IwExtent2d crAnalUVDomain, bool swapUvFlag)
        {
            // Set internal data members
            m_pGenCurve = pGenCurve;
            m_sOrigin = crOrigin;
            m_sExtrusionVec = crExtrusionVec;
            m_sAnalUVDomain = crAnalUVDomain;
            m_bSwapUVs = swapUvFlag;
            m_bIsPlanar = true;

            // Test the conditions for analytic evaluation
            IwAssert.IsTrue(pGenCurve != null);

            // Test if the generator curve is planar
            IwVector3d sStartPoint = new IwVector3d();

            // Planarity is tested with a tolerance scaled by the size of the geometry. For
            // example, origin size 50 and sample size 100 give 1e-10 * 151 = 1.51e-8.
            pGenCurve.EvaluatePoint(pGenCurve.NaturalInterval.Evaluate(0.45678), out sStartPoint);
            double dTol = 1.0e-10;
            dTol *= 1.0 + crOrigin.MaxDimension + sStartPoint.MaxDimension;
            if (!pGenCurve.IsPlanar(dTol))
            {
                m_bIsPlanar = false;
            }

            // Test if the extrusion vector is perpendicular to the generator curve
            IwVector3d[] aDerivs = new IwVector3d[3];

            IwExtent1d sStepInterval = pGenCurve.STEPInterval;
            pGenCurve.EvaluateSTEP(sStepInterval.Evaluate(0.5), 0, true, aDerivs);
            IwVector3d sNormVec = crExtrusionVec;
            sNormVec.Unitize();
            double dTol2 = 1.0e-10;
            dTol2 *= 1.0 + aDerivs[0].MaxDimension;
            double dDistance;
            // The perpendicular flag asks whether the whole generator lies in the plane through
            // its midpoint whose normal is the extrusion direction. DropPointFast and
            // STEPInversion rely on this flag.
            bool bResult = pGenCurve.IsOnPlane(aDerivs[0], sNormVec, dTol2, out dDistance);
            if (bResult is true)
            {
                m_bIsPerpendicular = true;
            }
            else
            {
                m_bIsPerpendicular = false;
            }
        }


        /// <summary>
        /// Create a surface representing the linear sweep resulting from sliding the
        /// crGenCurve in nu direction along the vector crExtrusionVec. The p-dir of
        /// the resulting surface is nu.
        /// 
        /// This constructor creates a surface whose V direction represents the unbounded
        /// extrusion path.
        /// </summary>
        /// <param name="pGenCurve">Generator curve</param>
        /// <param name="crExtrusionVec">Extrusion bounding this surface</param>
        /// <param name="swapUvFlag">Flag if surface need to swap its UVs.</param>
        public IwBSSurfOfExtrusion(IwBSplineCurve pGenCurve, IwVector3d crExtrusionVec,
                                    bool swapUvFlag)
        {
            // Set internal data members
            m_pGenCurve = pGenCurve;
            m_sExtrusionVec = crExtrusionVec;
            m_bSwapUVs = swapUvFlag;
            m_bIsPlanar = true;

            // Test the conditions for analytic evaluation
            IwAssert.IsTrue(pGenCurve != null);

            // Test if the generator curve is planar
            IwVector3d sStartPoint = new IwVector3d();

            pGenCurve.EvaluatePoint(pGenCurve.NaturalInterval.Evaluate(0.45678), out sStartPoint);
            double dTol = 1.0e-10;
            dTol *= 1.0 + sStartPoint.MaxDimension;
            if (!pGenCurve.IsPlanar(dTol))
            {
                m_bIsPlanar = false;
            }

            // Test if the generator curve is perpendicular to the extrusion vector
            IwExtent1d sStepInterval = pGenCurve.STEPInterval;
            IwVector3d[] sGenCurveOrigin = new IwVector3d[2];
            // In the unbounded form, the origin is a point on the generator itself.
            pGenCurve.EvaluateSTEP(sStepInterval.Evaluate(0.45678), 0, true, sGenCurveOrigin);
            m_sOrigin = sGenCurveOrigin[0];
            IwVector3d sNormVec = crExtrusionVec;
            sNormVec.Unitize();
            double dTol2 = 1.0e-10;
            dTol2 *= 1.0 + m_sOrigin.MaxDimension;
            double dDistance;
            bool bResult = pGenCurve.IsOnPlane(m_sOrigin, sNormVec, dTol2, out dDistance);
            if (bResult is true)
            {
                m_bIsPerpendicular = true;
            }
            else
            {
                m_bIsPerpendicular = false;
            }
          
            // An unbounded sweep gets a very large fixed V range, symmetric about zero, in place
            // of finite ends.
            m_sAnalUVDomain = new IwExtent2d(new IwVector2d(sStepInterval.Min, -1.234567e06),
                                            new IwVector2d(sStepInterval.Max, 1.234567e06));
        }

        /// <summary>
        /// Copy Constructor.
        /// </summary>
        /// <param name="crSource"></param>
        public IwBSSurfOfExtrusion(IwBSSurfOfExtrusion crSource)
            : base(crSource)
        {
            m_sOrigin = crSource.m_sOrigin;
            m_sExtrusionVec = crSource.m_sExtrusionVec;
            m_sAnalUVDomain = crSource.m_sAnalUVDomain;
            m_bSwapUVs = crSource.m_bSwapUVs;
            m_bIsPerpendicular = crSource.m_bIsPerpendicular;
            m_bIsPlanar = crSource.m_bIsPlanar;

            if (crSource.m_pGenCurve != null)
            {
                // The generator is deep-copied, so the copy and the source never share or edit one
                // curve.
                crSource.m_pGenCurve.Copy(out IwCurve myDCopy);
                m_pGenCurve = myDCopy as IwBSplineCurve;
                if (m_pGenCurve == null)
                {
                    IwAssert.Message(Native.vars.csNULLGeomArgs);
                    return;
                }
            }
            else
            {
                IwAssert.Message(Native.vars.csNULLGeomArgs);
            }
            return;
        }

        /// <summary>
        /// Adjust the STEP UV domain to the newly specified values.
        /// </summary>
        /// <param name="crNewSTEPUVDomain"></param>
        public override void AdjustSTEPUVDomain(IwExtent2d crNewSTEPUVDomain)
        {
            // Mutual containment means the domains are equal. An unchanged domain skips the costly
            // NURBS rebuild.
            if (crNewSTEPUVDomain.IsContainedBy(m_sAnalUVDomain) && m_sAnalUVDomain.IsContainedBy(crNewSTEPUVDomain))
                return;

            m_sAnalUVDomain = crNewSTEPUVDomain;
            MakeNurb();
            return;
        }

        /// <summary>
        /// Tests whether the given surface is a coincident surface of extrusion.
        /// </summary>
        /// <param name="crSurface"></param>
        /// <param name="d3DTolerance"></param>
        /// <param name="rbAreCoincident"></param>
        /// <param name="rdMaxDistanceBetween"></param>
        /// <param name="rbOppositeOrientation"></param>
        public override void CoincidenceCheck(IwSurface crSurface,
                                              double d3DTolerance,
                                              out bool rbAreCoincident,
                                              out double rdMaxDistanceBetween,
                                              out bool rbOppositeOrientation)
        {
            rbAreCoincident = false;
            rdMaxDistanceBetween = 0.0;
            rbOppositeOrientation = false;
            rbOppositeOrientation = false;
            rbAreCoincident = false;

            if (!(crSurface is IwBSSurfOfExtrusion))
                return;

            IwBSSurfOfExtrusion pSurface = crSurface as IwBSSurfOfExtrusion;

            // Both generator curves must lie in planes normal to their extrusion
            if (!m_bIsPerpendicular || !pSurface.m_bIsPerpendicular)
                return;

            IwVector3d sOrigin1 = OriginOfExtrusion;
            IwVector3d sExtVec1 = m_sExtrusionVec;
            sExtVec1.Unitize();
            IwVector3d sOrigin2 = pSurface.OriginOfExtrusion;
            IwVector3d sExtVec2 = pSurface.m_sExtrusionVec;
            sExtVec2.Unitize();
            // Opposite directions still count as coincident, and rbOppositeOrientation reports the
            // flip.
            if (sExtVec1.Dot(sExtVec2) < 0.0)
            {
                sExtVec2 = -sExtVec2;
                rbOppositeOrientation = true;
            }

            if (sExtVec1.DistanceBetween(sExtVec2) > 1.0e-6)
                return;

            // Project the origins onto each other's extrusion path
            double dU;
            IwGeometryUtilities.LineClosestPoint(sOrigin1, sExtVec1, sOrigin2, out dU);
            double dV;
            IwGeometryUtilities.LineClosestPoint(sOrigin2, sExtVec2, sOrigin1, out dV);
            IwVector3d sClosestPoint = sExtVec2 * dV;

            // Copy the other surface's generator curve.
            IwCurve pCopyOtherGenCurve;
            pSurface.m_pGenCurve.Copy(out pCopyOtherGenCurve);

            // Transform the copy by the closest point
            IwAxis2Placement sTranslate = new IwAxis2Placement(false);
            sTranslate.SetCanonical(sClosestPoint, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            // The copied generator is moved onto this surface's extrusion line before the curves
            // are compared, and the other surface's own generator is untouched.
            pCopyOtherGenCurve.Transform(sTranslate, null);

            // Test to see if each generator curve are the same.
            bool bResult;
            IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                pCopyOtherGenCurve.GlobalCoincidenceChecker(pCopyOtherGenCurve.NaturalInterval,
                                                            m_pGenCurve,
                                                            m_pGenCurve.NaturalInterval,
                                                            d3DTolerance,
                                                            out bResult,
                                                            pSolutions);
                int iSize = pSolutions.Size;
                // Coincidence needs exactly one matching stretch. A single point does not count.
                if (iSize != 1)
                    return;

                IwSolution sSolution = pSolutions[0];
                if (sSolution.m_eSolutionType == IwSolutionType.SingleValue)
                    return; // Coincident curves were only found at a single point.

                // Pull out the ends of each interval and test to see if they are equal to the ends of the NaturalIntervals
                IwExtent1d sInterval1 = pCopyOtherGenCurve.NaturalInterval;
                // The matching stretch must run end to end on a curve: start and end both on its
                // interval boundary. Either curve passing this sets coincidence.
                if (sInterval1.IsValueOnBoundary(sSolution.m_vStart[0]))
                {
                    if (sInterval1.IsValueOnBoundary(sSolution.m_vEnd[0]))
                    {
                        rbAreCoincident = true;
                    }
                }
                IwExtent1d sInterval2 = m_pGenCurve.NaturalInterval;
                if (sInterval2.IsValueOnBoundary(sSolution.m_vStart[1]))
                {
                    if (sInterval2.IsValueOnBoundary(sSolution.m_vEnd[1]))
                    {
                        rbAreCoincident = true;
                    }
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(pSolutions);
            }
        }

        /// <summary>
        /// If there is an underlying NURB surface, returns the uv parameter value as 
        /// evaluated in the NURB surface.
        /// </summary>
        /// <param name="crSTEPUV"></param>
        /// <param name="rNURBSUV"></param>
        public override void ConvertUVFromSTEPToNURBS(IwVector2d crSTEPUV, ref IwVector2d rNURBSUV)
        {
            IwExtent2d sUVDomain = NaturalUVDomain;
            IwExtent2d sAnalUVDomain = STEPUVDomain;

            if (!sAnalUVDomain.ContainsPoint2d(crSTEPUV))
                IwAssert.Fails();

            // As a linear sweep, the params are independent. The u param is scaled between 0 and 1.
            double dStepU = crSTEPUV.x;
            // STEP u maps linearly onto NURBS u. For example, STEP u 3 in [2, 6] gives 0.25 of the
            // NURBS range.
            double dUParam = (dStepU - sAnalUVDomain.Min.x)/(sAnalUVDomain.Max.x - sAnalUVDomain.Min.x);
            IwVector2d vScaledU = sUVDomain.Evaluate(dUParam, dUParam);
            
            m_pGenCurve.ConvertTFromSTEPToNURBS(crSTEPUV.y, out rNURBSUV.y);

            // Determine the swap
            if (m_bSwapUVs)
            {
                rNURBSUV.x = vScaledU.y;
                IwMath.Swap(ref rNURBSUV.x, ref rNURBSUV.y);
            }
            else
            {
                rNURBSUV.x = vScaledU.x;
            }

            return;
        }

        /// <summary>
        /// Converts a uv parameter of the NURB surface to the STEP domain.
        /// </summary>
        /// <param name="crNURBSUV"></param>
        /// <param name="rSTEPUV"></param>
        public override void ConvertUVFromNURBSToSTEP(IwVector2d crNURBSUV, out IwVector2d rSTEPUV)
        {
            rSTEPUV = new IwVector2d();
            IwExtent2d sUVDomain = NaturalUVDomain;
            IwExtent2d sAnalUVDomain = STEPUVDomain;

            if (!sUVDomain.ContainsPoint2d(crNURBSUV))
                IwAssert.Fails();

            IwVector3d sPoint = new IwVector3d();
            EvaluatePoint(crNURBSUV, out sPoint);

            // Project the point onto the extrusion path, clamped between 0 and 1.
            IwVector3d sExtUnitVec = m_sExtrusionVec;
            IwVector2d diag = m_sAnalUVDomain.DiagonalVector;
            double dExtVecLength = diag.y;
            IwVector3d sScaleVec = sExtUnitVec * dExtVecLength;
            double dParam;
            IwVector3d sAddedVec = m_sOrigin + m_sAnalUVDomain.Min.y * m_sExtrusionVec;
            // The surface point is projected onto the bounded extrusion segment, and the clamped
            // fraction is mapped back into the STEP V range.
            IwGeometryUtilities.LineClosestPoint(sAddedVec, sScaleVec, sPoint, out dParam);
            if (dParam < 0.0)
                dParam = 0.0;
            if (1.0 < dParam)
                dParam = 1.0;
            rSTEPUV = sAnalUVDomain.Evaluate(dParam, dParam);

            // STEP u comes from the generator coordinate, which is NURBS v when the UVs are
            // swapped.
            m_pGenCurve.ConvertTFromNURBSToSTEP((m_bSwapUVs ? crNURBSUV.y : crNURBSUV.x), out rSTEPUV.x);

            return;
        }


        /// <summary>
        /// Creates a copy of the instance.
        /// </summary>
        /// <param name="rpNewSurface"></param>
        public override void Copy(out IwSurface rpNewSurface)
        {
            rpNewSurface = null;
            IwBSSurfOfExtrusion pSurf = new IwBSSurfOfExtrusion(this);
            IwAssert.NotNull(pSurf);
            rpNewSurface = pSurf;
            return;
        }

        /// <summary>
        /// Generate the surface created by sweeping out the generator curve along the
        /// unbounded extrusion vector.
        /// </summary>
        /// <param name="pSweptCurve"></param>
        /// <param name="crExtrusionVec"></param>
        /// <param name="rpNewSurfOfExtrusion"></param>
        public static void CreateCanonical(IwBSplineCurve pSweptCurve, IwVector3d crExtrusionVec,
                                        out IwBSSurfOfExtrusion rpNewSurfOfExtrusion)
        {
            rpNewSurfOfExtrusion = new IwBSSurfOfExtrusion(pSweptCurve, crExtrusionVec, false);
            IwAssert.NotNull(rpNewSurfOfExtrusion);

            // The canonical data alone cannot be evaluated as NURBS, so the rebuild has to follow
            // construction.
            rpNewSurfOfExtrusion.MakeNurb();
            return;
        }

        /// <summary>
        /// Retrieve the offset surfaces of this surface.
        /// </summary>
        /// <param name="dSignedOffsetDistance"></param>
        /// <param name="dApproximationTolerance"></param>
        /// <param name="rOffsetSurfaces"></param>
        public override void CreateOffsetSurface(double dSignedOffsetDistance, double dApproximationTolerance, IwTArray<IwSurface> rOffsetSurfaces)
        {
            rOffsetSurfaces.ReSet();

            IwTArray<IwCurve> CurveArray = new IwTArray<IwCurve>();
            m_pGenCurve.Copy(out IwCurve newCurve);  
            CurveArray.Add(newCurve);
            // The generator is wrapped in a composite curve because the trimmed offset routine
            // operates on composites. It keeps the generator's closedness.
            IwCompositeCurve pOffsetCompositeCrv = new IwCompositeCurve(3
                                                                , CurveArray
                                                                , m_pGenCurve.IsClosed(m_pGenCurve.NaturalInterval)
                                                                , null
                                                                , null);



            IwVector3d sDir = m_sExtrusionVec; 
            double dDist = Math.Abs(dSignedOffsetDistance);
            int iSign = 1;
            // The side of the offset depends on the sign of the distance and on the swap flag,
            // since swapping UVs reverses the surface normal.
            if (false == m_bSwapUVs && dSignedOffsetDistance < 0.0)
            {
                iSign = -1;
            }

            if (true == m_bSwapUVs && dSignedOffsetDistance >= 0.0)
            {
                iSign = -1;
            }
            sDir *= iSign;

            IwTArray<IwBSplineCurve> aOffsetCrvs = new IwTArray<IwBSplineCurve>();
            // Offsets use a tenth of the approximation tolerance and knot removal uses a
            // hundredth, leaving margin for the sweep.
            pOffsetCompositeCrv.CreateTrimmedOffsets(dApproximationTolerance / 10.0, 
                                                     sDir,
                                                      IwOffsetCornerType.FilletCorner,
                                                      IwOffsetDirectionType.RightHandSide, 
                                                      true, 
                                                      dDist, 
                                                      aOffsetCrvs);

            for (int i = 0; i < aOffsetCrvs.Size; i++)
            {
                IwBSplineCurve pOffsetCrv = aOffsetCrvs[i];

                // Remove superfluous interior knots.
                pOffsetCrv.RemoveExtraKnots(dApproximationTolerance / 100.0);

                // Create the surface 
                IwVector2d sSize = m_sAnalUVDomain.DiagonalVector;
                double dOffSetLength = sSize.y;
                IwVector3d sVector = dOffSetLength * m_sExtrusionVec;
                IwBSplineSurface pSurface;
                IwBSplineSurface.CreateLinearSweep(pOffsetCrv, sVector, out pSurface);

                // Setup the parameter domain of the surface. 
                IwExtent2d sDomain = pSurface.NaturalUVDomain;

                IwSrfParamType eParam;
                // The linear direction of the offset is reparameterized to match this surface's
                // linear extent, so both share one extrusion parameter.
                IwExtent1d sLinearParam = GetLinearParamExtent(out eParam);

                double dMinParam = sLinearParam.Min;
                IwVector2d sMin = sDomain.Min;
                IwVector2d sMinVec = new IwVector2d(dMinParam, sMin.y);
                double dMaxParam = sLinearParam.Max;
                IwVector2d sMax = sDomain.Max;
                sDomain.SetMinMax(sMinVec, new IwVector2d(dMaxParam, sMax.y));
                pSurface.Reparameterize(sDomain);

                // The swept surface runs along V, so it is swapped unless this surface is itself
                // swapped, to match this surface's layout.
                if (false == m_bSwapUVs)
                {
                    pSurface.SwapUV();
                }
                rOffsetSurfaces.Add(pSurface);
            }
            
            return;
        }
        #region Evaluate

        /// <summary>
        /// Evaluate the point and the first derivatives in the STEP domain.
        /// </summary>
        /// <param name="crUV"></param>
        /// <param name="lHighestUDeriv"></param>
        /// <param name="lHighestVDeriv"></param>
        /// <param name="bUFromLeft"></param>
        /// <param name="bVFromLeft"></param>
        /// <param name="bOnlyUpperHalf"></param>
        /// <param name="aDerivatives"></param>
        public override void EvaluateSTEP(IwVector2d crUV, int lHighestUDeriv, int lHighestVDeriv, bool bUFromLeft, bool bVFromLeft, bool bOnlyUpperHalf, IwVector3d[,] aDerivatives)
        {
            // Only evaluate up to the first derivative
            if (1 < lHighestUDeriv || 1 < lHighestVDeriv)
            {
                IwAssert.Fails();
            }

            // Clamp the given uv parameters
            IwVector2d sClampedUV = crUV;
            // Parameters outside the STEP domain are clamped, so points beyond the ends evaluate
            // on the boundary.
            if (!m_sAnalUVDomain.ContainsPoint2d(sClampedUV))
            {
                sClampedUV = m_sAnalUVDomain.ClampPoint2d(sClampedUV);
            }

            // Evaluate the zeroth derivative
            EvaluateSTEPPoint(sClampedUV, out aDerivatives[0, 0]);

            // Evaluate the first derivative in the p- direction
            if (0 < lHighestVDeriv)
            {
                IwVector3d[] aVDerivs = new IwVector3d[2];
                m_pGenCurve.EvaluateSTEP(sClampedUV.x, 1, true, aVDerivs);
                aDerivatives[1, 0] = aVDerivs[1];
            }

            // Evaluate the first derivative in the n-direction
            if (0 < lHighestUDeriv)
            {
                // The derivative along the extrusion is the constant extrusion vector.
                aDerivatives[0, 1] = m_sExtrusionVec;
            }

            return;
        }

        /// <summary>
        /// Evaluate the surface.
        /// </summary>
        /// <param name="crUV"></param>
        /// <param name="rPoint"></param>
        public override void EvaluateSTEPPoint(IwVector2d crUV, out IwVector3d rPoint)
        {
            // Clamp the given uv parameters
            IwVector2d sClampedUV = crUV;
            if (!m_sAnalUVDomain.ContainsPoint2d(crUV))
            {
                sClampedUV = m_sAnalUVDomain.ClampPoint2d(crUV);
            }

            IwVector3d sPoint = new IwVector3d();
            m_pGenCurve.EvaluateSTEP(sClampedUV.x, 0, true, ref sPoint);
            // A point is the generator point at u plus v times the extrusion vector.
            rPoint = sPoint + sClampedUV.y * m_sExtrusionVec;

            return;
        }

        #endregion

        /// <summary>
        /// Return the canonical info for retrieval of the surface.
        /// </summary>
        /// <param name="rpSweptCurve"></param>
        /// <param name="rExtrusionVec"></param>
        public void GetCanonical(out IwBSplineCurve rpSweptCurve, out IwVector3d rExtrusionVec)
        {
            rpSweptCurve = m_pGenCurve;
            rExtrusionVec = m_sExtrusionVec;
            return;
        }



        /// <summary>
        /// This is the natural parameter domain of the surface.
        /// </summary>
        public override IwExtent2d STEPUVDomain { get { return m_sAnalUVDomain; } }

        /// <summary>
        /// Return parameter extent of linear part.
        /// </summary>
        /// <param name="pSurfParam"></param>
        /// <returns></returns>
        public IwExtent1d GetSTEPLinearParamExtent(out IwSrfParamType pSurfParam)
        {
            // The extrusion runs along the V-direction of the STEP domain
            IwExtent2d sParamExtent = STEPUVDomain;
            IwExtent1d sRetval = new IwExtent1d(sParamExtent.Min.y, sParamExtent.Max.y);
            pSurfParam = IwSrfParamType.VDirection;

            return sRetval;
        }

        /// <summary>
        /// Return parameter extent of linear part in the natural domain.
        /// </summary>
        /// <param name="pSurfParam"></param>
        /// <returns></returns>
        public IwExtent1d GetLinearParamExtent(out IwSrfParamType pSurfParam)
        {
            IwExtent1d sRetval;

            IwExtent2d sParamExtent = NaturalUVDomain;
            if (!m_bSwapUVs)
            {
                sRetval = new IwExtent1d(sParamExtent.Min.y, sParamExtent.Max.y);
                pSurfParam = IwSrfParamType.VDirection;
            }
            else
            {
                sRetval = new IwExtent1d(sParamExtent.Min.x, sParamExtent.Max.x);
                pSurfParam = IwSrfParamType.UDirection;
            }
            return sRetval;
        }
                
        public double BottomHeight { get { return 0.0; } }

        public double TopHeight
        {
            get
            {
                // The height is the span of the STEP V range, measured from BottomHeight, which is
                // always 0.
                IwVector2d diag = m_sAnalUVDomain.DiagonalVector;
                return diag.y;
            }
        }

        public IwVector3d OriginOfExtrusion { get { return m_sOrigin; } }

        public IwVector3d ExtrusionVector { get { return m_sExtrusionVec; } }

        public bool SwapUVFlag { get { return m_bSwapUVs; } } 

        /// <summary>
        /// Create a generator curve along the specified position on the surface.
        /// </summary>
        /// <param name="dLocationAlongExtrusionArg"></param>
        /// <param name="rpGeneratorCurveArg"></param>
        public virtual void CreateGeneratorFromDistance(double dLocationAlongExtrusionArg, out IwBSplineCurve rpGeneratorCurveArg)
        {
            rpGeneratorCurveArg = null;

            IwVector2d diag = m_sAnalUVDomain.DiagonalVector;                   
            double dBottomHeight = 0.0;
            double dTopHeight = diag.y;    

            double dV = dLocationAlongExtrusionArg;
            // Values just outside the range, by up to 1e-6, are snapped first. The second pair of
            // tests then clamps everything into [0, top].
            if (dV < -1.0e-6)
            {
                dV = 0.0;
            }
            if (dTopHeight + 1.0e-6 < dV)
            {
                dV = dTopHeight;
            }

            // correct for clipping
            if (dV < dBottomHeight)
            {
                dV = dBottomHeight;
            }
            if (dTopHeight < dV)
            {
                dV = dTopHeight;
            }

            IwAxis2Placement sTranslate = new IwAxis2Placement(false);
            // The translation is the clamped height times the stored vector, so a vector that is
            // not unit length scales the distance.
            sTranslate.Translate(dV * m_sExtrusionVec);

            IwBSplineCurve pNewCrv = new IwBSplineCurve(m_pGenCurve);
            IwAssert.NotNull(pNewCrv);
            pNewCrv.Transform(sTranslate);

            rpGeneratorCurveArg = pNewCrv;
            return;
        }

        /// <summary>
        /// Create the directrix line through the given 3d point, spanning the
        /// extrusion extent of the surface.
        /// </summary>
        /// <param name="rPointArg"></param>
        /// <param name="d3DTolerance"></param>
        /// <param name="rpDirectrixCurveArg"></param>
        public void CreateDirectrixFromPoint(IwVector3d rPointArg, double d3DTolerance, out IwCurve rpDirectrixCurveArg)
        {
            rpDirectrixCurveArg = null;
            IwSrfParamType eParamType;
            double dClosestPara;
            IwGeometryUtilities.LineClosestPoint(m_sOrigin, m_sExtrusionVec, rPointArg, out dClosestPara);
            IwExtent1d sVDomain = GetSTEPLinearParamExtent(out eParamType);
            // A projection within the tolerance of an end snaps onto it. Anything else outside the
            // V range asserts.
            if (sVDomain.IsValueOnBoundary(dClosestPara, d3DTolerance))
            {
                dClosestPara = sVDomain.ClampValue(dClosestPara);
            }
            if (!sVDomain.ContainsValue(dClosestPara))
            {
                IwAssert.Fails();
            }

            //point p computed from bottom height
            IwVector3d sP1 = new IwVector3d(rPointArg - (dClosestPara - sVDomain.Min) * m_sExtrusionVec);

            //point q computed from top height
            IwVector3d sP2 = new IwVector3d(rPointArg + (sVDomain.Max - dClosestPara) * m_sExtrusionVec);

            IwCurve.CreateLineSegment(3, true, sP1, sP2, out rpDirectrixCurveArg);
            return;
        }

        /// <summary>
        /// Assumes that the surface is bounded.
        /// </summary>
        /// <param name="crUVDomain"></param>
        /// <param name="eSolverOperation"></param>
        /// <param name="crTestPoint"></param>
        /// <param name="cpOptInteriorPointingVector"></param>
        /// <param name="dDistanceTolerance"></param>
        /// <param name="cpdOptTargetDistance"></param>
        /// <param name="eSolutionRequested"></param>
        /// <param name="rSolutions"></param>
        /// <returns></returns>
        public override bool DropPointFast(IwExtent2d crUVDomain, 
                                          IwSolverOperationType eSolverOperation, 
                                          IwVector3d crTestPoint, 
                                          IwVector3d? cpOptInteriorPointingVector, 
                                          double dDistanceTolerance, 
                                          double? cpdOptTargetDistance, 
                                          IwSolutionRequestedType eSolutionRequested, 
                                          IwSolutionArray rSolutions)
        {
            // The closest-point shortcut is valid only when the generator lies in a plane normal
            // to the extrusion. Otherwise false tells the caller to use the general solver, and
            // rSolutions is left untouched.
            if (!m_bIsPerpendicular)
                return false;

            rSolutions.ReSet();

            // First, check the distance between the test point and closest point on the extrusion vector
            IwVector3d sExtVecUnitVec = m_sExtrusionVec;
            IwVector2d diag = m_sAnalUVDomain.DiagonalVector;
            double dExtVecLength = diag.y;
            IwVector3d sScaleVec = sExtVecUnitVec * dExtVecLength;
            double dParam;
            IwVector3d sAddedVec = m_sOrigin + m_sAnalUVDomain.Min.y * m_sExtrusionVec;
            // The test point is projected onto the bounded extrusion segment. The resulting
            // fraction, clamped to [0, 1], selects the surface height of the answer.
            IwGeometryUtilities.LineClosestPoint(sAddedVec,
                                                  sScaleVec,
                                                  crTestPoint,
                                                  out dParam);
            double dOriginParam;
            IwVector3d sClosestPoint;
            // This shifts the test point along the extrusion to the origin's height, giving the
            // point used for the generator solve.
            IwGeometryUtilities.LineClosestPoint(crTestPoint, sScaleVec, m_sOrigin, out dOriginParam);
            sClosestPoint = crTestPoint + dOriginParam * sScaleVec;

            // Drop the point in the generator curve domain.
            IwExtent2d sAnalUV = NaturalUVDomain;
            if (dParam < 0.0)
            {
                dParam = 0.0;
            }
            if (dParam > 1.0)
            {
                dParam = 1.0;
            }
            IwVector2d sClosestAnalUVVec = sAnalUV.Evaluate(dParam, dParam);
            IwVector2d sDomainMin = crUVDomain.Min;
            double dDomainMin = sDomainMin.x;
            IwVector2d sDomainMax = crUVDomain.Max;
            IwExtent1d sDropULimits = new IwExtent1d(dDomainMin, sDomainMax.x);
            // The generator runs along NURBS U, or along V when the surface is swapped, so the
            // matching side of crUVDomain limits the generator solve.
            if (m_bSwapUVs)
            {
                IwVector2d sDomainMin2 = crUVDomain.Min;
                double dDomainMin2 = sDomainMin2.y;
                IwVector2d sDomainMax2 = crUVDomain.Max;
                sDropULimits.SetMinMax(dDomainMin2, sDomainMax2.y);
            }


            IwSolutionArray pDropPointSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                m_pGenCurve.GlobalPointSolve(sDropULimits,
                                             eSolverOperation,
                                             sClosestPoint,
                                             dDistanceTolerance,
                                             cpdOptTargetDistance,
                                             null,
                                             eSolutionRequested,
                                             pDropPointSolutions);

                for (int i = 0; i < pDropPointSolutions.Size; i++)
                {
                    IwSolution sDropSolution = pDropPointSolutions[i];
                    double dParamValue = sDropSolution.m_vStart[0];

                    // Test if the solution lies along a periodic point
                    if (pDropPointSolutions.Size > 1)
                    {
                        if (cpOptInteriorPointingVector.HasValue)
                        {
                            if (m_pGenCurve.IsPeriodic(sDropULimits))
                            {
                                // Test with periodic drop solutions.
                                if (IwMath.AreSame(dParamValue, sDropULimits.Min))
                                {
                                    IwVector3d[] aDerivatives = new IwVector3d[2];
                                    m_pGenCurve.Evaluate(dParamValue, 1, true, aDerivatives);
                                    // At the start of a periodic range, a tangent pointing against
                                    // the interior vector by more than 1e-6 marks the duplicate
                                    // seam solution, which is skipped.
                                    if (aDerivatives[1].Dot(cpOptInteriorPointingVector.Value) < -1.0e-6)
                                    {
                                        continue;
                                    }
                                }
                                if (IwMath.AreSame(dParamValue, sDropULimits.Max))
                                {
                                    IwVector3d[] aDerivatives = new IwVector3d[2];
                                    m_pGenCurve.Evaluate(dParamValue, 1, true, aDerivatives);
                                    // At the end of a periodic range, the test is mirrored: a
                                    // tangent pointing along the interior vector is the duplicate.
                                    if (1.0e-6 < aDerivatives[1].Dot(cpOptInteriorPointingVector.Value))
                                    {
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    // The generator parameter replaces the generator coordinate of the UV result.
                    // Which coordinate that is depends on the swap flag.
                    if (m_bSwapUVs)
                    {
                        sClosestAnalUVVec.y = dParamValue;
                    }
                    else
                    {
                        sClosestAnalUVVec.x = dParamValue;
                    }

                    IwVector3d sSurfacePoint = new IwVector3d();
                    EvaluatePoint(sClosestAnalUVVec, out sSurfacePoint);

                    double dDistance = sSurfacePoint.DistanceBetween(crTestPoint);

                    // Build the solution on this surface
                    IwSolution sSolution = new IwSolution();
                    sSolution.m_eSolutionType = IwSolutionType.SingleValue;
                    sSolution.m_lNumObjects = 1;
                    sSolution.m_apObjects[0] = this;
                    sSolution.m_apNodes[0] = null;

                    sSolution.m_lNumVariables = 2;
                    // The solution value is the 3D distance from the test point to the surface
                    // point that was found.
                    sSolution.m_vStart.m_dSolutionValue = dDistance;
                    sSolution.m_vStart[0] = sClosestAnalUVVec.x;
                    sSolution.m_vStart[1] = sClosestAnalUVVec.y;

                    rSolutions.Add(sSolution);
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(pDropPointSolutions);
            }
            return true;
        }

        /// <summary>
        /// Given a point on a surface in 3-D space, find its parameter coordinates in uv-space that come "closest"
        /// to defining that point.
        /// </summary>
        /// <param name="crAnalUVDomain"></param>
        /// <param name="eSolverOperation"></param>
        /// <param name="crTestPoint"></param>
        /// <param name="dDistanceTolerance"></param>
        /// <param name="cpdOptTargetDistance"></param>
        /// <param name="eSolutionRequested"></param>
        /// <param name="rSolutions"></param>
        public override void GlobalPointSolveSTEP(IwExtent2d crAnalUVDomain, 
                                 IwSolverOperationType eSolverOperation,
                                 IwVector3d crTestPoint,
                                 double dDistanceTolerance,
                                 double? cpdOptTargetDistance,
                                 IwSolutionRequestedType eSolutionRequested,
                                 IwSolutionArray rSolutions)
        {
            IwAssert.IsTrue(IwSolverOperationType.Minimize == eSolverOperation
                            || IwSolverOperationType.Maximize == eSolverOperation
                            || IwSolverOperationType.Normalize == eSolverOperation
                            || IwSolverOperationType.Intersect == eSolverOperation);

            // Adopting the caller's STEP domain rebuilds the NURBS, so the NURBS solve below
            // covers the same region.
            AdjustSTEPUVDomain(crAnalUVDomain);

            IwExtent2d sNurbsUV = NaturalUVDomain;

            GlobalPointSolve(sNurbsUV,
                             eSolverOperation,
                             crTestPoint,
                             dDistanceTolerance,
                             cpdOptTargetDistance,
                             eSolutionRequested,
                             rSolutions);

            // Transform the solutions to the STEP UV-Domain.

            if (0 == rSolutions.Size)
                return;

            // Get a tolerance based off the size of the surface, about 1.0e-4 of its size.
            IwVector2d diagAnalUVDomain = crAnalUVDomain.DiagonalVector;
            // The declutter tolerance is about 1e-4 of the domain size. For example, a STEP
            // diagonal of (10, 4) gives 1e-4 * 15 = 1.5e-3.
            double dDeclutterTol = 9.999999999999999e-05 * (1.0 + diagAnalUVDomain.x + diagAnalUVDomain.y);

            for (int i = 0; i < rSolutions.Size; i++)
            {
                IwSolution sSolutionNewSpace;
                sSolutionNewSpace = rSolutions[i];

                IwVector2d sWorldUV = new IwVector2d(sSolutionNewSpace.m_vStart[0], sSolutionNewSpace.m_vStart[1]);

                // A non-analytic generator has no STEP inversion, so its NURBS UVs are kept as the
                // result.
                if (false == m_pGenCurve.IsAnalytic)
                {
                    if (true == m_bSwapUVs)
                    {
                        sSolutionNewSpace.m_vStart[0] = sWorldUV.y;
                        sSolutionNewSpace.m_vStart[1] = sWorldUV.x;
                    }
                    else
                    {
                        sSolutionNewSpace.m_vStart[0] = sWorldUV.x;
                        sSolutionNewSpace.m_vStart[1] = sWorldUV.y;
                    }
                    rSolutions[i] = sSolutionNewSpace;
                    continue;
                }


                // Evaluate the point at this UV
                IwVector3d sEvalPoint = new IwVector3d();
                EvaluatePoint(sWorldUV, out sEvalPoint);

                // Keep the extrusion parameter and move the point down to the zero isoparam
                IwVector2d sSwapVec = new IwVector2d();
                // The extrusion parameter is kept as STEP v. The point is then re-evaluated at
                // zero extrusion so the generator can invert it.
                if (true == m_bSwapUVs)
                {
                    sSwapVec.y = sWorldUV.x;
                    sWorldUV.x = 0.0;
                }
                else
                {
                    sSwapVec.y = sWorldUV.y;
                    sWorldUV.y = 0.0;
                }


                // Evaluate the point along the SurfOfExtrusion with the 0 V-isoparam
                IwVector3d sVZeroPoint = new IwVector3d();
                EvaluatePoint(sWorldUV, out sVZeroPoint);

                m_pGenCurve.STEPInversion(sVZeroPoint, out sSwapVec.x);

                sSolutionNewSpace.m_vStart[0] = sSwapVec.x;
                sSolutionNewSpace.m_vStart[1] = sSwapVec.y;

                // Find any previous points at the same parameters, and move this one to the domain's maximum
                for (int j = 0; j < i; j++)
                {
                    IwSolution sPreviousSolution = rSolutions[j];
                    IwVector2d sVec = new IwVector2d(sPreviousSolution.m_vStart[0], sPreviousSolution.m_vStart[1]);
                    // A solution that lands within the tolerance of an earlier one is moved to the
                    // U maximum of the domain. This keeps seam duplicates apart in the output.
                    if (sSwapVec.DistanceBetween(sVec) <= dDeclutterTol)
                    {
                        sSolutionNewSpace.m_vStart[0] = crAnalUVDomain.Max.x;
                    }
                }
                rSolutions[i] = sSolutionNewSpace;
            }
            return;
        }

        /// <summary>
        /// Intersects this surface with another surface, using the special cases where possible.
        /// </summary>
        /// <param name="crUVDomain"></param>
        /// <param name="crOtherSurface"></param>
        /// <param name="crOtherUVDomain"></param>
        /// <param name="bUseSurfaceEdges"></param>
        /// <param name="pdOpt3DApproximationTol"></param>
        /// <param name="pdOptAngleTolRadians"></param>
        /// <param name="pOpt3DCurves"></param>
        /// <param name="pOptSurface1UVCurves"></param>
        /// <param name="pOptSurface2UVCurves"></param>
        /// <param name="pOptCurveTypes"></param>
        /// <param name="pOptDeviations"></param>
        public override void GlobalSurfaceIntersect(IwExtent2d crUVDomain,
                                                   IwSurface crOtherSurface,
                                                   IwExtent2d crOtherUVDomain,
                                                   Boolean[] bUseSurfaceEdges,
                                                   double? pdOpt3DApproximationTol,
                                                   double? pdOptAngleTolRadians,
                                                   IwTArray<IwCurve> pOpt3DCurves,
                                                   IwTArray<IwCurve> pOptSurface1UVCurves,
                                                   IwTArray<IwCurve> pOptSurface2UVCurves,
                                                   IwTArray<IwTsectCurveType> pOptCurveTypes,
                                                   IwTArray<double> pOptDeviations)
        {
            // Test first for the easiest cases.
            bool bIntersectAgain = true; // True if we need to call Base Class implementation of this method
            if (crOtherSurface is IwBSPlane)
            {
                IntersectWithPlane(crUVDomain,
                                   (IwBSPlane)crOtherSurface,
                                   crOtherUVDomain,
                                   bUseSurfaceEdges,
                                   pdOpt3DApproximationTol,
                                   pdOptAngleTolRadians,
                                   out bIntersectAgain,
                                   pOpt3DCurves,
                                   pOptSurface1UVCurves,
                                   pOptSurface2UVCurves,
                                   pOptCurveTypes,
                                   pOptDeviations);
            }
            else if (crOtherSurface is IwBSCone)
            {
                IntersectWithCylinder(crUVDomain,
                                      (IwBSCone)crOtherSurface,
                                      crOtherUVDomain,
                                      bUseSurfaceEdges,
                                      pdOpt3DApproximationTol,
                                      pdOptAngleTolRadians,
                                      out bIntersectAgain,
                                      pOpt3DCurves,
                                      pOptSurface1UVCurves,
                                      pOptSurface2UVCurves,
                                      pOptCurveTypes,
                                      pOptDeviations);
            }
            else if (crOtherSurface is IwBSSurfOfExtrusion)
            {
                IntersectWithSurfOfExtrusion(crUVDomain,
                                            (IwBSSurfOfExtrusion)crOtherSurface,
                                            crOtherUVDomain,
                                            bUseSurfaceEdges,
                                            pdOpt3DApproximationTol,
                                            pdOptAngleTolRadians,
                                            out bIntersectAgain,
                                            pOpt3DCurves,
                                            pOptSurface1UVCurves,
                                            pOptSurface2UVCurves,
                                            pOptCurveTypes,
                                            pOptDeviations);
            }

            // The special cases set the flag to false only when they produced a complete answer.
            // In every other case the base intersection still runs.
            if (bIntersectAgain)
            {
                base.GlobalSurfaceIntersect(crUVDomain,
                                            crOtherSurface,
                                            crOtherUVDomain,
                                            bUseSurfaceEdges,
                                            pdOpt3DApproximationTol,
                                            pdOptAngleTolRadians,
                                            pOpt3DCurves,
                                            pOptSurface1UVCurves,
                                            pOptSurface2UVCurves,
                                            pOptCurveTypes,
                                            pOptDeviations);

            }
            return;
        }

        /// <summary>
        /// Intersect an instance and a plane for an intersection. Note that only currently well defined intersections
        /// are created.
        /// </summary>
        /// <param name="crUVDomain"></param>
        /// <param name="crPlane"></param>
        /// <param name="crOtherUVDomain"></param>
        /// <param name="bUseSurfaceEdges"></param>
        /// <param name="pdOpt3DApproximationTol"></param>
        /// <param name="pdOptAngleTolRadians"></param>
        /// <param name="rbNeedsMoreIntersections"></param>
        /// <param name="pOpt3DCurves"></param>
        /// <param name="pOptSurface1UVCurves"></param>
        /// <param name="pOptSurface2UVCurves"></param>
        /// <param name="pOptCurveTypes"></param>
        /// <param name="pOptDeviations"></param>
        public override void IntersectWithPlane(IwExtent2d crUVDomain, 
                                               IwBSPlane crPlane,
                                               IwExtent2d crOtherUVDomain, 
                                               Boolean[] bUseSurfaceEdges, 
                                               double? pdOpt3DApproximationTol,
                                               double? pdOptAngleTolRadians, 
                                               out bool rbNeedsMoreIntersections,
                                               IwTArray<IwCurve> pOpt3DCurves,
                                               IwTArray<IwCurve> pOptSurface1UVCurves,
                                               IwTArray<IwCurve> pOptSurface2UVCurves,
                                               IwTArray<IwTsectCurveType> pOptCurveTypes,
                                               IwTArray<double> pOptDeviations)
        {
            rbNeedsMoreIntersections = true;

            IwVector3d sPlaneUnitNormal, sPlanePos;
            double dTolerance, dDistAlongExtrusion;

            // Initialize all arrays to zero.
            if (pOpt3DCurves != null)
                pOpt3DCurves.ReSet();
            if (pOptSurface1UVCurves != null)
                pOptSurface1UVCurves.ReSet();
            if (null != pOptSurface2UVCurves)
                pOptSurface2UVCurves.ReSet();
            if (null != pOptCurveTypes)
                pOptCurveTypes.ReSet();
            if (null != pOptDeviations)
                pOptDeviations.ReSet();

            // Get out the plane's info
            IwAxis2Placement sAxis2Placement = crPlane.Position;
            sPlaneUnitNormal = sAxis2Placement.ZAxis;
            sAxis2Placement = crPlane.Position;
            sPlanePos = sAxis2Placement.Origin;
            dTolerance = 1.0e-6;


            // A plane normal to the extrusion cuts the surface in one copy of the generator,
            // translated to the plane's height.
            if (true == m_sExtrusionVec.IsParallelTo(sPlaneUnitNormal, dTolerance))
            {

                // Find the distance along the extrusion that the planes will interset
                IwVector3d sDiffVec = sPlanePos - m_sOrigin;
                // The height is measured along m_sExtrusionVec as a dot product, which is a true
                // distance only if that vector has unit length.
                dDistAlongExtrusion = sDiffVec.Dot(m_sExtrusionVec);
                double dStepParam = 1.0e-6;
                if (pdOpt3DApproximationTol != null)
                    dStepParam = (double)pdOpt3DApproximationTol;
                IwExtent2d sExtrusionInterval = m_sAnalUVDomain;
                IwExtent1d sExtrusionLimits = new IwExtent1d(sExtrusionInterval.Min.y, sExtrusionInterval.Max.y);

                // Check if the intersection is on the boundaries of the surface
                if (Math.Abs(dDistAlongExtrusion - sExtrusionLimits.Min) < dStepParam)
                {
                    dDistAlongExtrusion = sExtrusionLimits.Min;
                }
                else if (Math.Abs(dDistAlongExtrusion - sExtrusionLimits.Max) < dStepParam)
                {
                    dDistAlongExtrusion = sExtrusionLimits.Max;
                }
                // Otherwise, test if we need the distance we found. If not, we return
                else if (!sExtrusionLimits.ContainsValue(dDistAlongExtrusion))
                {
                    // A plane outside the V range produces no curves, and rbNeedsMoreIntersections
                    // stays true.
                    return;
                }

                // Transform the generator curve to the computed distance
                // We set up a translation matrix.
                IwAxis2Placement sTransfMtx = new IwAxis2Placement(false);
                IwVector3d sDistTrans = dDistAlongExtrusion * m_sExtrusionVec;
                sTransfMtx.Translate(sDistTrans);

                // Create a copy of the generator curve
                IwBSplineCurve pThisGeneratorBSC = new IwBSplineCurve(m_pGenCurve);
                pThisGeneratorBSC.Transform(sTransfMtx);

                if (pOpt3DCurves != null)
                    pOpt3DCurves.Add(pThisGeneratorBSC);
                rbNeedsMoreIntersections = false;
            }
            // We test to see if the cutting plane and the extrusion vector are perpendicular
            else if (true == m_sExtrusionVec.IsPerpendicularTo(sPlaneUnitNormal, dTolerance))
            {
                // Intersect the generator curve with the plane; each intersection point
                // gives a line of intersection along the extrusion.
                IwSolutionArray saSolutions = IwSolutionArray.RecycleSolution();
                try
                {
                    // The plane is passed as normal·x + d = 0, with d = -normal·position.
                    double dConstant = -sPlanePos.Dot(sPlaneUnitNormal);
                    IwVector3d[] pVector = new IwVector3d[1];
                    pVector[0] = sPlaneUnitNormal;

                    m_pGenCurve.GlobalPropertyAnalysis(m_pGenCurve.NaturalInterval,
                                                       IwCurvePropertyType.PlaneIntersection,
                                                       dConstant,
                                                       pVector,
                                                       1.0e-5,
                                                       saSolutions);

                    for (int i = 0; i < saSolutions.Size; i++)
                    {
                        IwSolution sIntersect = saSolutions[i];
                        // A range solution means part of the generator lies in the plane. The
                        // result is then an area, which this method leaves to the general
                        // intersection.
                        if(sIntersect.m_eSolutionType ==  IwSolutionType.RangeOfValues)
                        {
                            rbNeedsMoreIntersections = true;
                            return;
                        }

                        IwCurve pDirectrixCurve = null;
                        IwVector3d sPoint = new IwVector3d();
                        m_pGenCurve.EvaluatePoint(saSolutions[i].m_vStart[0], out sPoint);
                        CreateDirectrixFromPoint(sPoint, 1.0e-6, out pDirectrixCurve);
                        if (null != pOpt3DCurves && null != pDirectrixCurve)
                            pOpt3DCurves.Add(pDirectrixCurve);
                    }
                    rbNeedsMoreIntersections = false;
                }
                finally
                {
                    IwSolutionArray.RecycleSolution(saSolutions);
                }
            }
            else
            {
                rbNeedsMoreIntersections = true;
                return;
            }

            // UV is null, because it is not needed.
            for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
            {
                if (pOptSurface1UVCurves != null)
                    pOptSurface1UVCurves.Add(null);
                if (pOptSurface2UVCurves != null)
                    pOptSurface2UVCurves.Add(null);
                if (pOptCurveTypes != null)
                    pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                if (pOptDeviations != null)
                    pOptDeviations.Add(0.0);
            }
            return;
        }

        /// <summary>
        /// Intersects an instance with a cylinder. Cones are left to the general intersection.
        /// </summary>
        /// <param name="crUVDomain"></param>
        /// <param name="crCylinder"></param>
        /// <param name="crOtherUVDomain"></param>
        /// <param name="bUseSurfaceEdges"></param>
        /// <param name="pdOpt3DApproximationTol"></param>
        /// <param name="pdOptAngleTolRadians"></param>
        /// <param name="rbNeedsMoreIntersections"></param>
        /// <param name="pOpt3DCurves"></param>
        /// <param name="pOptSurface1UVCurves"></param>
        /// <param name="pOptSurface2UVCurves"></param>
        /// <param name="pOptCurveTypes"></param>
        /// <param name="pOptDeviations"></param>
        public virtual void IntersectWithCylinder(IwExtent2d crUVDomain, 
                                                  IwBSCone crCylinder, 
                                                  IwExtent2d crOtherUVDomain,
                                                  Boolean[] bUseSurfaceEdges,
                                                  double? pdOpt3DApproximationTol,
                                                  double? pdOptAngleTolRadians,
                                                  out bool rbNeedsMoreIntersections,
                                                  IwTArray<IwCurve> pOpt3DCurves,
                                                  IwTArray<IwCurve> pOptSurface1UVCurves,
                                                  IwTArray<IwCurve> pOptSurface2UVCurves,
                                                  IwTArray<IwTsectCurveType> pOptCurveTypes,
                                                  IwTArray<double> pOptDeviations)
        {
            rbNeedsMoreIntersections = false;

            // Initialize all arrays to zero.
            if (pOpt3DCurves != null)
                pOpt3DCurves.ReSet();
            if (pOptSurface1UVCurves != null)
                pOptSurface1UVCurves.ReSet();
            if (pOptSurface2UVCurves != null)
                pOptSurface2UVCurves.ReSet();
            if (pOptCurveTypes != null)
                pOptCurveTypes.ReSet();
            if (pOptDeviations != null)
                pOptDeviations.ReSet();

            // For now, test only for cylinders
            double dBottomRadius = crCylinder.BottomRadius;
            double dTopRadius = crCylinder.TopRadius;
            // The relative tolerance 1e-12 of the larger radius separates cylinders from cones.
            // For example, radius 5 gives 5e-12.
            double dTol = Math.Max(dBottomRadius, dTopRadius) * 0.000000000001;

            // For now ignore cones
            if (Math.Abs(dBottomRadius - dTopRadius) > dTol)
            {
                rbNeedsMoreIntersections = true;
                return;
            }

            IwVector3d sOriginOfExtrusion = OriginOfExtrusion;
            IwVector3d sExtrusionVector = ExtrusionVector;

            IwAxis2Placement sCylStAx = crCylinder.Position;
            IwVector3d sCylinderStVec1 = sCylStAx.Origin;
            IwVector3d sCylinderStVec2 = sCylStAx.ZAxis;
            IwVector3d sCylinderStEndVec = sCylinderStVec1 + crCylinder.BottomHeight * sCylinderStVec2;
            IwVector3d sCylinderStDropVec = sCylinderStVec1 + crCylinder.GetTopHeight() * sCylinderStVec2;

            double dStepParam = 1.0e-6;
            if (pdOpt3DApproximationTol != null)
                dStepParam = (double)pdOpt3DApproximationTol;
            int reUpperCylCross;
            IwVector3d[] asCylinderIntersect = new IwVector3d[2];

            // The two straight paths must be parallel. The overlap points found here give the
            // heights at which the generator and the directrix are intersected.
            IntersectExtrusionLines(this, 
                dStepParam,
                sCylinderStVec2,
                sCylinderStEndVec,
                sCylinderStDropVec,
                out reUpperCylCross,
                asCylinderIntersect,
                out rbNeedsMoreIntersections);

            // No overlap of the extrusion line with the cylinder's axis segment.
            if (reUpperCylCross == 0)
                return;
            IwVector3d sDistanceDifference = asCylinderIntersect[0];

            // Move the generator up to the intersection point
            double tDist = sExtrusionVector.Dot(sDistanceDifference - sOriginOfExtrusion);

            IwBSplineCurve pThisGeneratorBSC;
            CreateGeneratorFromDistance(tDist, out pThisGeneratorBSC);

            // Take the cylinder's directrix through the intersection point
            IwBSplineCurve pOGeneratorBSC;
            crCylinder.CreateDirectrixFromPoint(sDistanceDifference, dStepParam, out pOGeneratorBSC);


            IwVector3d sIntersectVec = new IwVector3d(0.0, 0.0, 0.0);
            // With two overlap points, each crossing is extended into a line that spans the
            // overlap.
            if (reUpperCylCross == 2)
            {
                sIntersectVec = asCylinderIntersect[1] - asCylinderIntersect[0];
            }
            my_intersect_generators(this,
                                    dStepParam,
                                    pThisGeneratorBSC,
                                    pOGeneratorBSC,
                                    pOpt3DCurves,
                                    pOptCurveTypes,
                                    reUpperCylCross,
                                    sIntersectVec);

            for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
            {
                if (pOptSurface1UVCurves != null)
                    pOptSurface1UVCurves.Add(null);
                if (pOptSurface2UVCurves != null)
                    pOptSurface2UVCurves.Add(null);
                if (pOptDeviations != null)
                    pOptDeviations.Add(0.0);
            }
            return;
        }

        /// <summary>
        /// Finds the intersections between an instance of IwBSSurfOfExtrusion and crSurfOfExtrusion
        /// whose extrusion vectors are parallel, by intersecting their generator curves.
        /// </summary>
        /// <param name="crUVDomain"></param>
        /// <param name="crSurfOfExtrusion"></param>
        /// <param name="crOtherUVDomain"></param>
        /// <param name="bUseSurfaceEdges"></param>
        /// <param name="pdOpt3DApproximationTol"></param>
        /// <param name="pdOptAngleTolRadians"></param>
        /// <param name="rbNeedsMoreIntersections"></param>
        /// <param name="pOpt3DCurves"></param>
        /// <param name="pOptSurface1UVCurves"></param>
        /// <param name="pOptSurface2UVCurves"></param>
        /// <param name="pOptCurveTypes"></param>
        /// <param name="pOptDeviations"></param>
        public virtual void IntersectWithSurfOfExtrusion(IwExtent2d crUVDomain, 
                                                        IwBSSurfOfExtrusion crSurfOfExtrusion, 
                                                        IwExtent2d crOtherUVDomain,
                                                        Boolean[] bUseSurfaceEdges, 
                                                        double? pdOpt3DApproximationTol, 
                                                        double? pdOptAngleTolRadians, 
                                                        out bool rbNeedsMoreIntersections, 
                                                        IwTArray<IwCurve> pOpt3DCurves,
                                                        IwTArray<IwCurve> pOptSurface1UVCurves,
                                                        IwTArray<IwCurve> pOptSurface2UVCurves,
                                                        IwTArray<IwTsectCurveType> pOptCurveTypes,
                                                        IwTArray<double> pOptDeviations)
        {
            rbNeedsMoreIntersections = false;

            // Initialize all arrays to zero.
            if (pOpt3DCurves != null)
                pOpt3DCurves.ReSet();
            if (pOptSurface1UVCurves != null)
                pOptSurface1UVCurves.ReSet();
            if (pOptSurface2UVCurves != null)
                pOptSurface2UVCurves.ReSet();
            if (pOptCurveTypes != null)
                pOptCurveTypes.ReSet();
            if (pOptDeviations != null)
                pOptDeviations.ReSet();

            // The same surface is left to the general intersection.
            if (ReferenceEquals(this, crSurfOfExtrusion))
            {
                rbNeedsMoreIntersections = true;
                return;
            }

            IwVector3d sOriginOfExtrusion1 = OriginOfExtrusion;
            IwVector3d sExtrusionVector1 = ExtrusionVector;

            IwVector3d sOriginOfExtrusion2 = crSurfOfExtrusion.OriginOfExtrusion;
            IwVector3d sExtrusionVector2 = crSurfOfExtrusion.ExtrusionVector;

            IwVector3d sSoeStart = sOriginOfExtrusion2 + crSurfOfExtrusion.BottomHeight * sExtrusionVector2;
            IwVector3d sSoeStop = sOriginOfExtrusion2 + crSurfOfExtrusion.TopHeight * sExtrusionVector2;

            double dStepParam = 1.0e-6;
            if (pdOpt3DApproximationTol != null)
                dStepParam = (double)pdOpt3DApproximationTol;
            int numIntersections;
            IwVector3d[] intersectPoints = new IwVector3d[2];
            IntersectExtrusionLines(this, 
                 dStepParam, 
                 sExtrusionVector2, 
                 sSoeStart, 
                 sSoeStop, 
                 out numIntersections, 
                 intersectPoints,
                out rbNeedsMoreIntersections);

            // No overlap of the two extrusion lines.
            if (numIntersections == 0)
                return;
            IwVector3d sDistanceDifference = intersectPoints[0];

            // Move the generators of each surface up to meet the intersection point

            double tDist = sExtrusionVector1.Dot(sDistanceDifference - sOriginOfExtrusion1);
            double sDist = sExtrusionVector2.Dot(sDistanceDifference - sOriginOfExtrusion2);

            IwBSplineCurve pThisGeneratorBSC;
            CreateGeneratorFromDistance(tDist, out pThisGeneratorBSC);

            IwBSplineCurve pOGeneratorBSC;
            crSurfOfExtrusion.CreateGeneratorFromDistance(sDist, out pOGeneratorBSC);

            IwVector3d sIntersectVec = new IwVector3d(0.0, 0.0, 0.0);
            // If there are two intersection points, we 
            // should make lines running between those values.
            if (numIntersections == 2)
            {
                sIntersectVec = intersectPoints[1] - intersectPoints[0];
            }
            my_intersect_generators(this,
                                    dStepParam,
                                    pThisGeneratorBSC,
                                    pOGeneratorBSC,
                                    pOpt3DCurves,
                                    pOptCurveTypes,
                                    numIntersections,
                                    sIntersectVec);

            for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
            {
                if (pOptSurface1UVCurves != null)
                    pOptSurface1UVCurves.Add(null);
                if (pOptSurface2UVCurves != null)
                    pOptSurface2UVCurves.Add(null);
                if (pOptDeviations != null)
                    pOptDeviations.Add(0.0);
            }
            return;
        }

        /// <summary>
        /// This method takes a nurb surface and tests to see if it is a surface of extrusion.
        /// The tolerance used is scaled by dToleranceScale.
        /// </summary>
        /// <param name="pNurbSurface"></param>
        /// <param name="rpSurfOfExtrusion"></param>
        /// <param name="dToleranceScale"></param>
        /// <returns></returns>
        public static bool IsNurbSurfaceSurfOfExtrusion(IwBSplineSurface pNurbSurface, out IwBSSurfOfExtrusion rpSurfOfExtrusion, double dToleranceScale)
        {
            rpSurfOfExtrusion = null;

            IwBSplineSurface pThisNurbSurf = pNurbSurface;
            int lUDegree = pThisNurbSurf.GetDegree(IwSrfParamType.UDirection);
            int lVDegree = pThisNurbSurf.GetDegree(IwSrfParamType.VDirection);
            // A surface of extrusion needs a degree-1 direction. If neither direction is linear,
            // the test stops at once.
            if ((lUDegree != 1) && (lVDegree != 1))
            {
                return false;
            }
            // The linear direction must have exactly two control points. More points in a degree-1
            // direction would be a polyline rather than a single straight sweep.
            if ((lUDegree == 1 && pThisNurbSurf.GetNumberControlPoints(IwSrfParamType.UDirection) > 2)
                || (lVDegree == 1 && pThisNurbSurf.GetNumberControlPoints(IwSrfParamType.VDirection) > 2))
            {
                return false;
            }

            IwSrfParamType ePSurfParam;
            IwExtent2d sUVDomain = pThisNurbSurf.NaturalUVDomain;
            IwVector2d sUVDiff;
            bool bSwap = false;
            double dLinearParamMin, dLinearParamMax;
            if (lUDegree == 1)
            {
                ePSurfParam = IwSrfParamType.UDirection;
                sUVDiff = sUVDomain.Evaluate(1.0, 0.0);
                IwVector2d sMin = sUVDomain.Min;
                dLinearParamMin = sMin.x;
                IwVector2d sMax = sUVDomain.Max;
                dLinearParamMax = sMax.x;
                // A linear U direction means the extrusion runs along U, so the resulting surface
                // is built with its UVs swapped.
                bSwap = true;
            }
            else
            {
                ePSurfParam = IwSrfParamType.VDirection;
                sUVDiff = sUVDomain.Evaluate(0.0, 1.0);
                IwVector2d sMin = sUVDomain.Min;
                dLinearParamMin = sMin.y;
                IwVector2d sMax = sUVDomain.Max;
                dLinearParamMax = sMax.y;
            }

            IwVector3d sTestPt1 = new IwVector3d();
            IwVector3d sTestPt2 = new IwVector3d();
            pThisNurbSurf.EvaluatePoint(sUVDomain.Min, out sTestPt1);
            pThisNurbSurf.EvaluatePoint(sUVDomain.Max, out sTestPt2);

            // The tolerance scales with dToleranceScale and the size of the corner points. For
            // example, scale 1 with maximum dimensions 10 and 20 gives 1e-10 * 31 = 3.1e-9.
            double dTol = dToleranceScale * 100.0 * 1.0e-12 * (1.0 + sTestPt1.MaxDimension + sTestPt2.MaxDimension);

            // Compare the polygons of the first and last isoparametric curves; if they all differ
            // by the same vector, this is a linear extrusion.

            IwVector3d sOrigin = new IwVector3d();
            IwVector3d sEndPoint = new IwVector3d();

            pThisNurbSurf.EvaluatePoint(sUVDomain.Evaluate(0.0, 0.0), out sOrigin);
            pThisNurbSurf.EvaluatePoint(sUVDiff, out sEndPoint);

            // Get out the extrusion direction
            IwVector3d sLinearDir = sEndPoint - sOrigin;

            IwCurve pFirstLinearCurve = null;

            // Extract out an IsoparametricCurve that represents the part of the surface we are checking
            pThisNurbSurf.CreateIsoParametricCurve(ePSurfParam, dLinearParamMin, 0.0, out pFirstLinearCurve);

            IwExtent1d sIntervalA = pFirstLinearCurve.NaturalInterval;
            IwTArray<IwVector3d> firstLinearCurvePolygon = new IwTArray<IwVector3d>(256);
            pFirstLinearCurve.GetPolygon(sIntervalA, firstLinearCurvePolygon);

            IwCurve pSecondLinearCurve = null;
            pThisNurbSurf.CreateIsoParametricCurve(ePSurfParam, dLinearParamMax, 0.0, out pSecondLinearCurve);

            // Get a comparison array
            IwTArray<IwVector3d> secondLinearCurvePolygon = new IwTArray<IwVector3d>(256);

            // Both polygons are sampled over the first curve's interval, so index i refers to
            // matching control points. The sweep is linear only if every pair differs by the same
            // sLinearDir.
            pSecondLinearCurve.GetPolygon(sIntervalA, secondLinearCurvePolygon);
            for (int i = 0; i < secondLinearCurvePolygon.Size; i++)
            {
                // If we do not have a linear sweep, exit quickly.
                if (((secondLinearCurvePolygon[i] - firstLinearCurvePolygon[i] - sLinearDir)).Length() > dTol)
                {
                    return false;
                }
            }

            double dLinearDirLength = sLinearDir.Length();

            // A degenerate extrusion is not a surface of extrusion.
            if (dLinearDirLength < 1.0e-12)
            {
                return false;
            }

            // The generator curve must lie in a plane normal to the extrusion direction
            sLinearDir.Unitize();

            double dRelativeDistance;
            // Only generators lying in a plane normal to the sweep are accepted as a surface of
            // extrusion here.
            if (!pFirstLinearCurve.IsOnPlane(sOrigin, sLinearDir, dTol, out dRelativeDistance))
            {
                return false;
            }

            // The STEP domain takes U from the generator interval and V from 0 to the sweep
            // length. The origin is the (0,0) corner, so V is a true distance along the unit
            // direction.
            IwExtent2d sInterval = new IwExtent2d(new IwVector2d(sIntervalA.Min, 0.0), new IwVector2d(sIntervalA.Max, dLinearDirLength));
            rpSurfOfExtrusion = new IwBSSurfOfExtrusion(pFirstLinearCurve.GetNURBS(true), sOrigin, sLinearDir, sInterval, bSwap);

            if (rpSurfOfExtrusion == null)
            {
                return false;
            }

            // The new object adopts the input's NURBS data directly instead of rebuilding it from
            // the canonical form, so it evaluates exactly like the input.
            rpSurfOfExtrusion.SetFromNurbs(new IwNurbsSurface(pThisNurbSurf.NurbPointer));

            // Observers of the NURBS surface are told that the new surface of extrusion is its
            // copy.
            pThisNurbSurf.Notify(IwNotifyOperation.CopyNotification, /* New */ rpSurfOfExtrusion, null);

            return true;
        }

        /// <summary>
        /// Create an equivalent nurb surface
        /// </summary>
        public override void MakeNurb()
        {
            // Set up the generator curve interval from the STEP domain
            IwExtent1d sIVNew = new IwExtent1d(m_sAnalUVDomain.Min.x, m_sAnalUVDomain.Max.x);
            // The generator's STEP interval is adjusted to the U range of the STEP domain before
            // its canonical data is read, so the control points match the current domain.
            m_pGenCurve.AdjustSTEPInterval(sIVNew);

            int cDim, lOrder;
            IwBSplineCurveForm eForm;

            IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>();
            IwTArray<double> aKnots = new IwTArray<double>();
            IwTArray<int> aMults = new IwTArray<int>();
            IwTArray<double> aWeights = new IwTArray<double>();

            IwBSplineCurve pThisGeneratorBSC = m_pGenCurve;
            IwAssert.NotNull(pThisGeneratorBSC);

            IwKnotType eKnotType;
            pThisGeneratorBSC.GetCanonical(
                                                                       out cDim, out lOrder,
                                                                       aPoints,
                                                                       out eForm,
                                                                       aMults, aKnots, out eKnotType, aWeights);

            int nDim = aPoints.Size; // number of control points

            IwExtent1d sExtent = pThisGeneratorBSC.NaturalInterval;
            bool bRational = aWeights.Size != 0;

            IwTArray<int> aNumKPD = new IwTArray<int>(2, 2); // M x P
            IwTArray<double> aUVExtent = new IwTArray<double>(2, 2);
            aUVExtent[0] = m_sAnalUVDomain.Min.y;
            aUVExtent[1] = m_sAnalUVDomain.Max.y;

            // V parameter points
            aNumKPD[0] = aNumKPD[1] = 2;

            // control points
            IwVector3d[,] asuCtl = new IwVector3d[nDim, 2];

            // weights for possible rational surfaces
            double[,] adaWeight = null;
            if (bRational)
            {
                adaWeight = new double[nDim, 2];
            }

            IwVector3d[] sOffset = new IwVector3d[2];

            // Each generator control point is copied to the bottom and the top of the V range. For
            // example, a V range of [-1, 4] with vector (0,0,1) offsets every point by z = -1 and
            // z = 4.
            sOffset[0] = (m_sExtrusionVec * aUVExtent[0]);
            sOffset[1] = (m_sExtrusionVec * aUVExtent[1]);

            for (int i = 0; i < nDim; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    IwVector3d sCP = aPoints[i] + sOffset[j];
                    asuCtl[i, j] = sCP;

                    if (bRational)
                    {
                        // Both copies of a control point share its weight, which keeps a rational
                        // generator exact along the sweep.
                        adaWeight[i, j] = aWeights[i];
                    }
                }
            }

            IwBSplineSurfaceForm eSurfForm = IwBSplineSurfaceForm.SurfOfLinearExtrusion;
            IwExtent2d NatSubDomain = new IwExtent2d(new IwVector2d(sExtent.Min, aUVExtent[0]), new IwVector2d(sExtent.Max, aUVExtent[1]));

            IwBSplineSurface pNewBs = null;
            IwBSplineSurface.CreateCanonical(lOrder,   //int nOrder_p
                                            1,         //int nOrder_n
                                            asuCtl,
                                            eSurfForm,
                                            aMults,
                                            aNumKPD,
                                            aKnots,
                                            aUVExtent,
                                            eKnotType,
                                            adaWeight, //Weights
                                            NatSubDomain,
                                            out pNewBs
                                            );

            // swap uv?
            if (true == m_bSwapUVs)
            {
                pNewBs.SwapUV();
            }


            {
                SetFromNurbs(new IwNurbsSurface(pNewBs.NurbPointer));
            }

            return;

        }

        /// <summary>
        /// Get the closest parameter to the given point.
        /// For a linear sweep, computes the projection of the point onto the extrusion
        /// vector, then computes the closest point on the generator curve to the
        /// projected point.
        /// </summary>
        /// <param name="crAnalDomain"></param>
        /// <param name="crPointOnSurf"></param>
        /// <param name="d3DTolerance"></param>
        /// <param name="rdAnalUVParameter"></param>
        /// <param name="reLocation"></param>
        public override void STEPInversion(IwExtent2d crAnalDomain, IwVector3d crPointOnSurf, double d3DTolerance, out IwVector2d rdAnalUVParameter, out IwLocationType reLocation)
        {
            // The fast path needs a planar generator normal to the extrusion. Otherwise the NURBS
            // inversion is used and its result is mapped into the STEP domain.
            if (!m_bIsPlanar || !m_bIsPerpendicular)
            {
                base.STEPInversion(crAnalDomain, crPointOnSurf, d3DTolerance, out IwVector2d tuv, out reLocation);
                ConvertUVFromNURBSToSTEP(tuv, out rdAnalUVParameter);
                return;
            }
            reLocation = IwLocationType.Interior;

            // Compute the projection point
            IwVector3d sExtrusionVec = m_sExtrusionVec;
            IwVector2d diag = m_sAnalUVDomain.DiagonalVector;
            double dExtVecLength = diag.y;
            IwVector3d sScaleVec = sExtrusionVec * dExtVecLength;
            IwVector3d sAddedVec = m_sOrigin + m_sAnalUVDomain.Min.y * m_sExtrusionVec;
            // dStepParam is the fraction along the bounded extrusion segment from the V minimum to
            // the V maximum. It is clamped to [0, 1] below, so points beyond the ends map to the
            // boundary heights.
            IwGeometryUtilities.LineClosestPoint(sAddedVec, sScaleVec, crPointOnSurf, out double dStepParam);
            IwGeometryUtilities.LineClosestPoint(crPointOnSurf, sScaleVec, m_sOrigin, out double dParam);
            // This moves the point along the extrusion back to the origin's height, so the
            // generator solve works in the generator's own plane.
            IwVector3d sClosestPoint = crPointOnSurf + dParam * sScaleVec;
            if (dStepParam < 0.0)
                dStepParam = 0.0;
            if (dStepParam > 1.0)
                dStepParam = 1.0;
            rdAnalUVParameter = m_sAnalUVDomain.Evaluate(dStepParam, dStepParam);

            // Compute the closest point on the generator curve
            IwExtent1d sStepInterval = m_pGenCurve.STEPInterval;
            IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                m_pGenCurve.GlobalPointSolveSTEP(sStepInterval, IwSolverOperationType.Intersect, sClosestPoint, d3DTolerance, null,null,  IwSolutionRequestedType.All, pSolutions);

                // An empty solve asserts, and the method then goes on to read solutions[0].
                if(pSolutions.Size == 0)
                {
                    IwAssert.Fails();
                }

                IwSolution sSolution = pSolutions[0];
                // The generator parameter is written into x of the result, and the first solution
                // wins.
                rdAnalUVParameter.x = sSolution.m_vStart[0];
                if(pSolutions.Size > 1)
                {
                    // If the generator curve is closed, a solution on its boundary lies on the seam
                    if(m_pGenCurve.IsClosed(sStepInterval, d3DTolerance))
                    {
                        // A closed generator can return both interval ends for one seam point, so
                        // an end value is reported as VSeam.
                        if((sStepInterval.IsValueOnBoundary(rdAnalUVParameter.x)) && (reLocation == IwLocationType.Interior))
                        {
                            reLocation = IwLocationType.VSeam;
                        }
                    }
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(pSolutions);
            }
        
            return;
        }
        #region swap

        public override void SwapUV()
        {
            base.SwapUV();

            IwAxis2Placement sRotate = new IwAxis2Placement(false);
            // Transforming with a default placement re-runs the canonical rebuild in Transform, so
            // the origin, vector, swap flag and STEP domain follow the swapped NURBS.
            Transform(sRotate, null);
        }

        #endregion


        #region transform methods

        /// <summary>
        /// Non-uniform scale asserts, because stretching axes by different amounts can leave the
        /// control net outside what IsNurbSurfaceSurfOfExtrusion recognises.
        /// </summary>
        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
        {
            // Only uniform scaling is supported
            if (cpOptScale.HasValue)
            {
                IwVector3d sScale = cpOptScale.Value;
                if (1.0 != sScale.x || 1.0 != sScale.y || 1.0 != sScale.z)
                {
                    if (!IwMath.AreSame(sScale.x, sScale.y) || !IwMath.AreSame(sScale.x, sScale.z))
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // The NURBS surface is transformed first. The canonical fields are then rebuilt from
            // it rather than transformed one by one.
            base.Transform(crRotateNMove, cpOptScale);


            // Rebuild the canonical data from the transformed NURBS surface.
            IwBSSurfOfExtrusion pSurfOfExt;
            // The canonical data is recovered from the transformed NURBS, and the tolerance scale
            // is loosened 1, 10, 100, 1000 in turn, because transformation can add round-off to
            // the control points. An assertion fires only if all four attempts fail.
            if (!IsNurbSurfaceSurfOfExtrusion(this, out pSurfOfExt, 1.0))
            {
                if (!IsNurbSurfaceSurfOfExtrusion(this, out pSurfOfExt, 10.0))
                {
                    if (!IsNurbSurfaceSurfOfExtrusion(this, out pSurfOfExt, 100.0))
                    {
                        if (!IsNurbSurfaceSurfOfExtrusion(this, out pSurfOfExt, 1000.0))
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
            // The generator references are exchanged rather than copied. This surface takes the
            // freshly recovered curve, and the temporary surface keeps the old one, so the two
            // never share a curve.
            IwBSplineCurve pTemp = m_pGenCurve;
            m_pGenCurve = pSurfOfExt.m_pGenCurve;
            pSurfOfExt.m_pGenCurve = pTemp;
            m_sOrigin = pSurfOfExt.m_sOrigin;
            m_sExtrusionVec = pSurfOfExt.m_sExtrusionVec;
            m_bSwapUVs = pSurfOfExt.m_bSwapUVs;
            m_sAnalUVDomain = pSurfOfExt.m_sAnalUVDomain;
            return;
        }

        #endregion transform

        #region trim 

        public override void TrimWithDomain(IwExtent2d crTrimDomain)
        {
            // Trimming is done on the NURBS surface; the STEP domain is then derived from
            // the new NURBS domain so that both stay consistent.

            IwExtent2d sNaturalDomain = NaturalUVDomain;

            // If TrimDomain is larger, raise error
            if (!crTrimDomain.IsContainedBy(sNaturalDomain))
            {
                // A trim domain larger than the natural domain asserts.
                IwAssert.Fails();
            }

            // If Identical Intervals, return
            if (sNaturalDomain.IsContainedBy(crTrimDomain))
            {
                return;
            }

            base.TrimWithDomain(crTrimDomain);


            // Set up the new STEP space domain by converting the new NURBS corner points
            crTrimDomain = NaturalUVDomain;
            ConvertUVFromNURBSToSTEP(crTrimDomain.Min, out IwVector2d sNewMin);
            ConvertUVFromNURBSToSTEP(crTrimDomain.Max, out IwVector2d sNewMax);
            m_sAnalUVDomain.SetMinMax(sNewMin, sNewMax);
            return;
        }
        #endregion


        #region union

        /// <summary>
        /// This merges two coincident extrusions with parallel or anti-parallel directions into one
        /// common extent, and it updates both surfaces. rbSuccess is true only when the merge was
        /// carried out.
        /// </summary>
        public override void UnionCoincidenceDomains(IwSurface pSurface, out bool rbSuccess)
        {
            // Reset the returning boolean
            rbSuccess = false;

            IwBSSurfOfExtrusion pSurf = pSurface as IwBSSurfOfExtrusion;
            if (pSurf == null)
                return;

            // Set up some variables to save us some needless back and forth
            IwExtent1d sGenCurveInterval = pSurf.m_pGenCurve.NaturalInterval;
            IwExtent1d sPGenGurveInterval = m_pGenCurve.NaturalInterval;

            // need tolerances
            double dDistance1 = m_pGenCurve.ApproximateLength(sPGenGurveInterval, 50);
            double dDistance2 = pSurf.m_pGenCurve.ApproximateLength(sPGenGurveInterval, 50);
            // The drop tolerance grows with the generator lengths. For example, lengths 20 and 30
            // give 1e-6 * 51 = 5.1e-5.
            double dTol = 1.0e-6 * (1.0 + dDistance1 + dDistance2);

            IwVector3d sOrigin1 = OriginOfExtrusion;
            IwVector3d sExtVec1 = m_sExtrusionVec;
            sExtVec1.Unitize();
            IwVector3d sOrigin2 = pSurf.OriginOfExtrusion;
            IwVector3d sExtVec2 = pSurf.m_sExtrusionVec;
            sExtVec2.Unitize();

            // Bottom and top points of the other surface's extrusion path
            IwVector3d sBottomStart = sOrigin2 + pSurf.m_sAnalUVDomain.Min.y * sExtVec2;
            IwVector3d sBottomEnd = sOrigin2 + pSurf.m_sAnalUVDomain.Max.y * sExtVec2;

            // Align the other extrusion vector with this one
            IwVector3d sAlignedExtVec2 = sExtVec2;
            bool bFlip = false;
            // When the other extrusion points the opposite way, its vector is negated only for the
            // direction test, and bFlip records this. The other generator is reversed further down
            // if it has to be adopted.
            if (sExtVec1.Dot(sAlignedExtVec2) < 0.0)
            {
                sAlignedExtVec2 = -sAlignedExtVec2;
                bFlip = true;
            }

            // Then, check if they both point in the same direction
            if (sExtVec1.DistanceBetween(sAlignedExtVec2) > 1.0e-6)
                return;

            double dParam;

            // Project the other surface's bottom and top onto this extrusion path
            IwGeometryUtilities.LineClosestPoint(sOrigin1, sExtVec1, sBottomStart, out dParam);
            double dBottom = dParam;

            IwGeometryUtilities.LineClosestPoint(sOrigin1, sExtVec1, sBottomEnd, out dParam);
            double dTop = dParam;

            double dNewMin = BottomHeight;
            double dNewMax = TopHeight;
            // The united range is the union of this surface's own [BottomHeight, TopHeight] and
            // the other surface's ends projected onto this path. For example, [0, 5] united with
            // projections 3 and 9 gives [0, 9].
            dNewMin = Math.Min(dNewMin, Math.Min(dBottom, dTop));
            dNewMax = Math.Max(dNewMax, Math.Max(dBottom, dTop));

            Notify(IwNotifyOperation.PreEditNotification, null, null);
            pSurf.Notify(IwNotifyOperation.PreEditNotification, null, null);

            // Transform the generator to the new minimum
            IwAxis2Placement sTrans = new IwAxis2Placement(false);
            IwVector3d sCanonParam = sExtVec1 * dNewMin;
            sTrans.SetCanonical(sCanonParam, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            // This moves the generator to the lowest united height. Every later height is then
            // measured from this new base.
            m_pGenCurve.Transform(sTrans, null);

            // Move the origin point accordingly
            IwVector3d sNewOrigin = sOrigin1 + dNewMin * sExtVec1;
            // The stored origin moves by the same amount as the generator, so the two stay in
            // step.
            m_sOrigin = m_sOrigin + dNewMin * sExtVec1;
            IwGeometryUtilities.LineClosestPoint(sOrigin2, sExtVec2, sNewOrigin, out dParam);

            // Transform the other generator
            IwVector3d sKeptSurfCanonParam = sExtVec2 * dParam;
            IwAxis2Placement sTransf = new IwAxis2Placement(false);
            sTransf.SetCanonical(sKeptSurfCanonParam, new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            pSurf.m_pGenCurve.Transform(sTransf, null);

            pSurf.m_sOrigin = sOrigin2 + dParam * sExtVec2;

            // Test whether the ends of the other generator lie on this generator
            IwVector3d sStart;
            IwVector3d sEnd;
            pSurf.m_pGenCurve.GetEnds(out sStart, out sEnd);
            m_pGenCurve.DropPoint(sPGenGurveInterval, sStart, null, dTol, null, out bool bStartClose, out dParam, out double dShouldBeZero);
            m_pGenCurve.DropPoint(sPGenGurveInterval, sEnd, null, dTol, null, out bool bEndClose, out dParam, out dShouldBeZero);
            // If the other generator's ends do not both lie on this generator, this surface adopts
            // a copy of the other generator together with its domain, swap flag and origin.
            if (!(bStartClose && bEndClose))
            {
                // if the extrusion vectors were opposite, reverse the other generator
                if (bFlip)
                {
                    IwExtent1d sOtherGenCurveInterval = pSurf.m_pGenCurve.NaturalInterval;
                    IwExtent1d sReversedInterval = default(IwExtent1d);
                    pSurf.m_pGenCurve.ReverseParameterization(sOtherGenCurveInterval, ref sReversedInterval);
                    pSurf.m_sAnalUVDomain.SetInterval(0, sReversedInterval);
                }

                IwCurve pTempCrv;
                pSurf.m_pGenCurve.Copy(out pTempCrv);
                m_pGenCurve = pTempCrv as IwBSplineCurve;
                IwAssert.NotNull(m_pGenCurve);
                m_sAnalUVDomain = pSurf.m_sAnalUVDomain;
                m_bSwapUVs = pSurf.m_bSwapUVs;
                m_sOrigin = pSurf.m_sOrigin;
            }

            // Test whether the ends of this generator lie on the other generator
            m_pGenCurve.GetEnds(out sStart, out sEnd);
            pSurf.m_pGenCurve.DropPoint(sGenCurveInterval, sStart, null, dTol, null,  out bStartClose, out dParam, out dShouldBeZero);

            pSurf.m_pGenCurve.DropPoint(sGenCurveInterval, sEnd, null, dTol, null,   out bEndClose, out dParam, out dShouldBeZero);
            // The same end test runs the other way. If this generator's ends are not both on the
            // other one, the other surface takes a copy of this generator, so both end up holding
            // the same curve.
            if (!(bStartClose && bEndClose))
            {
                IwCurve pTempSufCrv;
                m_pGenCurve.Copy(out pTempSufCrv);
                pSurf.m_pGenCurve = pTempSufCrv as IwBSplineCurve;
            }

            // Set the united extrusion height
            double dMaxHeight = dNewMax - dNewMin;
            // The united V range always starts at zero, because the generator has already been
            // moved to the new minimum. For example, dNewMin -2 and dNewMax 8 give a range of [0,
            // 10].
            IwExtent1d sInterval = new IwExtent1d(0.0, dMaxHeight);
            m_sAnalUVDomain.SetInterval(1, sInterval);

            // Copy the First SurfOfExtr to pSurf
            pSurf.m_sAnalUVDomain = m_sAnalUVDomain;
            pSurf.m_sExtrusionVec = m_sExtrusionVec;
            pSurf.m_bSwapUVs = m_bSwapUVs;
            pSurf.m_sOrigin = m_sOrigin;

            // Both NURBS forms are rebuilt last, after the generator, origin, direction, swap flag
            // and STEP domain of each surface agree. Rebuilding earlier would bake in a
            // half-updated state.
            MakeNurb();
            pSurf.MakeNurb();

            rbSuccess = true;
            return;
        }
        #endregion

        #region private methods

        /// <summary>
        /// This intersects two generators placed at the same height. With one overlap point,
        /// crossings give point curves. With two, crossings give lines along sToUpperPoint, and
        /// coincident pieces give region boundaries, including a copy of each piece shifted by
        /// sToUpperPoint.
        /// </summary>
        public static void my_intersect_generators(IwBSSurfOfExtrusion pThis, 
                                                   double dTol,
                                                   IwBSplineCurve pThisGeneratorBSC,
                                                   IwBSplineCurve pOGeneratorBSC,
                                                   IwTArray<IwCurve> pOpt3DCurves,
                                                   IwTArray<IwTsectCurveType> pOptCurveTypes,
                                                   int nIntersections,
                                                   IwVector3d sToUpperPoint)
        {
            double dGenTol = dTol;

            // Intersect the two generator curves
            IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();
            try
            {
                pThisGeneratorBSC.GlobalCurveIntersect(pThisGeneratorBSC.NaturalInterval, pOGeneratorBSC, pOGeneratorBSC.NaturalInterval, dGenTol, pSolutions);

                for (int i = 0; i < pSolutions.Size; i++)
                {
                    if (pSolutions[i].m_eSolutionType == IwSolutionType.SingleValue)
                    {
                        // A single crossing point: a point, or a line along the overlap of the extrusions
                        IwCurve pCurve;
                        IwVector3d sTempPoint3d = new IwVector3d();
                        pThisGeneratorBSC.EvaluatePoint(pSolutions[i].m_vStart[0], out sTempPoint3d);
                        IwTsectCurveType eCurveType;
                        if (nIntersections == 1)
                        {
                            IwBSplineCurve.CreateDegenerateCurve(3, sTempPoint3d, out IwBSplineCurve pDegenCurve);
                            pCurve = pDegenCurve;
                            eCurveType = IwTsectCurveType.Crossing;
                        }
                        else
                        {
                            IwCurve.CreateLineSegment(3, true, sTempPoint3d, (sTempPoint3d + sToUpperPoint), out pCurve);
                            eCurveType = IwTsectCurveType.Crossing;
                        }
                        IwAssert.NotNull(pCurve);
                        if (pOpt3DCurves != null)
                        {
                            pOpt3DCurves.Add(pCurve);
                        }
                        if (pOptCurveTypes != null)
                        {
                            pOptCurveTypes.Add(eCurveType);
                        }
                    }
                    else
                    {
                        IwVector3d sTempPoint3d = new IwVector3d();

                        // Coincident generators: with an overlapping extrusion range the
                        // intersection is a region bounded by lines at the ends of the overlap.
                        if (nIntersections == 2)
                        {

                            pThisGeneratorBSC.EvaluatePoint(pSolutions[i].m_vStart[0], out sTempPoint3d);
                            IwCurve.CreateLineSegment(3, true, sTempPoint3d, sTempPoint3d + sToUpperPoint, out IwCurve pLowLine);
                            IwAssert.NotNull(pLowLine);
                            if (pOpt3DCurves != null)
                            {
                                pOpt3DCurves.Add(pLowLine);
                            }
                            if (pOptCurveTypes != null)
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
                            }
                            pThisGeneratorBSC.EvaluatePoint(pSolutions[i].m_vEnd[0], out sTempPoint3d);

                            IwCurve.CreateLineSegment(3, true, sTempPoint3d, sTempPoint3d + sToUpperPoint, out IwCurve pHighLine);
                            IwAssert.NotNull(pHighLine);
                            if (pOpt3DCurves != null)
                            {
                                pOpt3DCurves.Add(pHighLine);
                            }
                            if (pOptCurveTypes != null)
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
                            }
                        }

                        // The overlap piece is trimmed from a copy, so the caller's generator is
                        // never altered.
                        IwExtent1d sOverlapDomain = new IwExtent1d(pSolutions[i].m_vStart[0], pSolutions[i].m_vEnd[0]);
                        IwBSplineCurve pPieceCurveA = new IwBSplineCurve(pThisGeneratorBSC);
                        IwAssert.NotNull(pPieceCurveA);
                        pPieceCurveA.Trim(ref sOverlapDomain);
                        IwAssert.NotNull(pPieceCurveA);
                        if (pOpt3DCurves != null)
                        {
                            pOpt3DCurves.Add(pPieceCurveA);
                        }
                        if (pOptCurveTypes != null)
                        {
                            if (nIntersections == 2)
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
                            }
                            else
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.Coincident);
                            }
                        }

                        // A shifted copy is added only when the overlap spans two points. A single
                        // overlap point yields just the coincident piece.
                        if (nIntersections != 1)
                        {
                            IwBSplineCurve pPieceCurveB = new IwBSplineCurve(pThisGeneratorBSC);
                            IwAssert.NotNull(pPieceCurveB);
                            IwAxis2Placement sTransform = new IwAxis2Placement(false);
                            sTransform.Translate(sToUpperPoint);
                            pPieceCurveB.Transform(sTransform);
                            pPieceCurveB.Trim(ref sOverlapDomain);
                            IwAssert.NotNull(pPieceCurveB);
                            if (pOpt3DCurves != null)
                            {
                                pOpt3DCurves.Add(pPieceCurveB);
                            }
                            if (pOptCurveTypes != null)
                            {
                                pOptCurveTypes.Add(IwTsectCurveType.RegionBoundary);
                            }
                        }
                    }
                }
            }
            finally
            {
                IwSolutionArray.RecycleSolution(pSolutions);
            }
            return;
        }

        /// <summary>
        /// Intersects the extrusion line segment of cThis with the segment from crOtherStart to
        /// crOtherEnd projected onto it. Only parallel directions are handled; otherwise
        /// rbNeedsMoreIntersections is set.
        /// </summary>
        /// <param name="cThis"></param>
        /// <param name="dTol"></param>
        /// <param name="crOtherDirection"></param>
        /// <param name="crOtherStart"></param>
        /// <param name="crOtherEnd"></param>
        /// <param name="rnIntersections"></param>
        /// <param name="asIntersectPoints"></param>
        /// <param name="rbNeedsMoreIntersections"></param>
        private static void IntersectExtrusionLines(IwBSSurfOfExtrusion cThis,
                                double dTol,
                                IwVector3d crOtherDirection,
                                IwVector3d crOtherStart,
                                IwVector3d crOtherEnd,
                                out int rnIntersections,
                                IwVector3d[] asIntersectPoints,
                                out bool rbNeedsMoreIntersections)
        {
            rnIntersections = 0;
            double dAngleTol = 1.0e-6;
            IwVector3d sOrigin = cThis.OriginOfExtrusion;
            IwVector3d sExtrusionVec = cThis.ExtrusionVector;
            if (false == sExtrusionVec.IsParallelTo(crOtherDirection, dAngleTol))
            {
                rbNeedsMoreIntersections = true;
                return;
            }
            rbNeedsMoreIntersections = false;
            double dStartParam, dEndParam;

            // Both ends of the other segment are projected onto this extrusion line before the
            // segments are intersected. Parallel lines that are offset from each other can
            // therefore still overlap.
            IwGeometryUtilities.LineClosestPoint(sOrigin, sExtrusionVec, crOtherStart, out dStartParam);
            IwGeometryUtilities.LineClosestPoint(sOrigin, sExtrusionVec, crOtherEnd, out dEndParam);

            IwVector3d sProjStart = sOrigin + dStartParam * sExtrusionVec;
            IwVector3d sProjEnd = sOrigin + dEndParam * sExtrusionVec;
            IwTArray<IwVector3d> aPoints = new IwTArray<IwVector3d>();
            IwGeometryUtilities.SegmentSegmentIntersect(
                                                                       sOrigin + cThis.BottomHeight * sExtrusionVec,
                                                                       sOrigin + cThis.TopHeight * sExtrusionVec,
                                                                       sProjStart,
                                                                       sProjEnd,
                                                                       dTol,
                                                                       aPoints
            );

            // aPoints holds at most two points, as asIntersectPoints has two slots: zero means no
            // overlap, one a touch, two a shared segment.
            rnIntersections = aPoints.Size;
            Array.Copy(aPoints.DataArray, asIntersectPoints, rnIntersections);

            return;
        }

        #endregion

    }
}
