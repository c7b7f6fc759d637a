using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// IwBSCone describes a standard cone or a frustrum of a cone.
    /// It is a special case of surface of revolution that can be derived from IwBSSurfOfRevolution.
    /// </summary>
    public class IwBSCone : IwBSSurfOfRevolution
    {
        /// <summary>
        /// The radius at the bottom end (start) of the cone. 
        /// It should be nonnegative. 
        /// </summary>
        protected double m_dBotRadius;

        /// <summary>
        /// The cone's semiangle in degrees, that is the angle of the 
        /// lateral surface of the cone against its axis. 
        /// The semiangle should be nonnegative, less than 90 degrees.
        /// </summary>
        protected double m_dSemiAngle;

        /// <summary>
        /// When true the axis of revolution, and with it the surface normal, is reversed.
        /// </summary>
        protected bool m_bInsideOut;

        /// <summary>
        /// Construct a cone given a (<paramref name="crXAxis"/>, <paramref name="crYAxis"/>, <paramref name="crYAxis"/> x <paramref name="crXAxis"/>) 
        /// coordinate system at origin <paramref name="crOrigin"/>. 
        /// The cone is defined by a bottom radius (<paramref name="dBotRadius"/>) and a semi angle (<paramref name="dSemiAngle"/>).
        /// The semi angle is in degrees in the range [0,90).
        /// </summary>
        public IwBSCone(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, double dBotRadius, double dSemiAngle, bool bSwapUV, bool bInsideOut) : base(null,
            crOrigin, crXAxis, crYAxis, new IwExtent2d(), bSwapUV)
        {
            m_dBotRadius = dBotRadius;
            m_dSemiAngle = dSemiAngle;
            m_bInsideOut = bInsideOut;

            // The semi angle is checked only after it has been stored. Below 90 degrees, its
            // cosine used in the generator scale stays nonzero.
            IwAssert.IsTrue(dSemiAngle >= 0.0 && dSemiAngle < 90.0);

            // Set up the analytic surface's parameter space.
            m_vAnalUVDomain = new IwExtent2d(new IwVector2d(0.0, -1234567.0),
                                                 new IwVector2d(360.0, 1234567.0));
            // Get the Generator curve in terms of length.
            IwCurve pGenCrv;
            // CreateGeneratorFromAngle reads Height from the analytic domain, which must therefore
            // be set before this call.
            CreateGeneratorFromAngle(0.0, out pGenCrv);
            m_pGenCurve = pGenCrv;
        }

        /// <summary>
        /// Constructs a cone from a start axis placement (<paramref name="crXAxis"/>, <paramref name="crYAxis"/>, <paramref name="crYAxis"/> x <paramref name="crXAxis"/>) 
        /// at origin <paramref name="crOrigin"/>. 
        /// The cone is defined by a the height (<paramref name="dHeight"/>), a bottom radius (<paramref name="dBotRadius"/>) and a top radius (<paramref name="dTopRadius"/>).
        /// The start and end angles are in degrees between 0 and 360. 
        /// The Boolean <paramref name="bSwapUV"/> indicates whether the u or v parameter is circumferential. 
		/// The Boolean <paramref name="bMakeNurbGenCurve"/> makes a NURB generator curve.
        /// </summary>
        public IwBSCone(IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, double dBotRadius, double dTopRadius, double dStartAngle, double dEndAngle, 
            double dHeight, bool bSwapUV, bool bInsideOut, bool bMakeNurbGenCurve) : base(null, crOrigin, crXAxis, crYAxis, new IwExtent2d(), bSwapUV)
        {
            m_dBotRadius = dBotRadius;
            m_bInsideOut = bInsideOut;
            m_bMakeNurbGenCurve = bMakeNurbGenCurve;

            m_dSemiAngle = 0.0;

            // The semi angle comes from the radius change over the height, in degrees. For
            // example, radii 2 and 3 over height 1 give atan2(1, 1) = 45. A change within 1e-12
            // leaves a zero semi angle, which makes a cylinder.
            double dDeltaX = dTopRadius - dBotRadius;
            if (Math.Abs(dDeltaX) > 1.0e-12)
                m_dSemiAngle = 180.0 * Math.Atan2(dDeltaX, dHeight) / Math.PI;

            // The first constructor uses the angle range 0..360 and a symmetric linear range. This
            // one uses the caller's angles and heights 0..dHeight, so Height equals dHeight before
            // any NURBS form exists.
            m_vAnalUVDomain = new IwExtent2d(new IwVector2d(dStartAngle, 0.0),
                                                     new IwVector2d(dEndAngle, dHeight));

            // Get the Generator curve in terms of length.
            IwCurve pGenCrv;
            // The generator is built last because it reads the radius, semi angle and Height,
            // which come from the domain set just above.
            CreateGeneratorFromAngle(0.0, out pGenCrv);
            m_pGenCurve = pGenCrv;
        }

        /// <summary>
        /// Creates an empty cone.
        /// </summary>
        public IwBSCone() : base() { }

        /// <summary>
        /// The copy constructor.
        /// </summary>
        public IwBSCone(IwBSCone crCone) : base(crCone)
        {
            // copy all member data
            m_dBotRadius = crCone.m_dBotRadius;
            m_dSemiAngle = crCone.m_dSemiAngle;
            m_bInsideOut = crCone.m_bInsideOut;
        }

        /// <summary>
        /// An analytic surface defines its own STEP UV parameter space.  This allows it to
        /// map its UV domain exactly to that of a STEP or IGES surface.  
        /// This method lets you adjust the STEP domain dynamically in case you are trimming 
        /// the surface.  This method is useful if you will be subsequently calling 
        /// ConvertUVFromSTEPToNURBS, in which case you want the conversion to reflect 
        /// the true domain we are using.
        /// </summary>
        /// <param name="crNewSTEPUVDomain">The new STEP domain to adjust to. </param>
        public override void AdjustSTEPUVDomain(IwExtent2d crNewSTEPUVDomain)
        {
            // Only a domain both containing and contained by the current one, that is an equal
            // domain, is ignored. Any other domain replaces the current one and rebuilds the NURBS
            // form.
            if (crNewSTEPUVDomain.IsContainedBy(m_vAnalUVDomain))
            {
                // We must ensure that this is a nontrivial request.
                if (m_vAnalUVDomain.IsContainedBy(crNewSTEPUVDomain))
                    return;
            }
            m_vAnalUVDomain = crNewSTEPUVDomain;
            MakeNurb();
        }

        /// <summary>
        /// Converts a point from a cone's STEP UV space to its NURBS UV space.
        /// </summary>
        /// <param name="crSTEPUV">(input) The STEP UV parameter to be converted.</param>
        /// <param name="rNURBSUV">(output) The converted NURBS UV parameter.</param>
        public override void ConvertUVFromSTEPToNURBS(IwVector2d crSTEPUV, ref IwVector2d rNURBSUV)
        {
            // Map the STEP UV to anal UV.
            IwExtent2d rExtent = NaturalUVDomain;
            IwVector2d vConU;
            vConU = new IwVector2d();
            // The STEP point is first mapped linearly between domains. That guess is used directly
            // only when a polar conversion exists; otherwise it seeds a point solve.
            m_vAnalUVDomain.Point2dMapToDomain(crSTEPUV, rExtent, SwapUVFlag, ref vConU);
            // Check for polar behavior.
            if (!HavePolarConversion())
            {
                // We have to do a local point solve
                IwVector2d dConU = vConU;
                IwVector3d evalPt;
                evalPt = new IwVector3d();
                // The target is the 3D point at the STEP parameter, so the solve searches for the
                // NURBS parameter of the same point.
                EvaluateSTEPPoint(crSTEPUV, out evalPt);
                bool bOK;
                IwSolution solN;
                solN = new IwSolution();
                // try the local point solve first...
                LocalPointSolve(NaturalUVDomain, IwSolverOperationType.Minimize,
                    evalPt, dConU, out bOK, ref solN);
                if (!bOK)
                {
                    // we will now have to do a global point solve
                    IwSolutionArray solArray = new IwSolutionArray(4);
                    // The global solve runs only if the local solve fails. An empty result
                    // asserts, and solN then stays at its initial value.
                    GlobalPointSolve(NaturalUVDomain, IwSolverOperationType.Minimize, evalPt,
                      1.0e-12, null, IwSolutionRequestedType.Single, solArray);
                    if (solArray.Size > 0)
                    {
                        solN = solArray[0];
                    }
                    else
                        IwAssert.Fails();
                }
                rNURBSUV.x = solN.m_vStart.x;
                rNURBSUV.y = solN.m_vStart.y;
                return;
            }

            // Keep the linear parameter of the mapped point.
            double dConV = vConU.y;
            if (SwapUVFlag == true)
            {
                dConV = vConU.x;
            }
            // Convert to NURBS.
            bool bFound = false;
            // The angle is converted through the polar converter. If no matching closed iso is
            // found, the point is inverted along the iso at the linear parameter instead.
            m_vPolarConverter.ConvertToNURBSParameter(crSTEPUV.x, out rNURBSUV.x, out bFound);
            rNURBSUV.y = dConV;
            if (!bFound)
            {
                // We did not find a closed iso.  Force a pt inversion along iso.
                IwSrfParamType eIso = IwSrfParamType.VDirection;
                if (SwapUVFlag == true)
                {
                    eIso = IwSrfParamType.UDirection;
                }
                IwIsoCurve pIso = new IwIsoCurve(this, eIso, dConV, true);
                IwVector3d evalPt;
                evalPt = new IwVector3d();
                EvaluateSTEPPoint(crSTEPUV, out evalPt);
                IwSolution solN;
                solN = new IwSolution();
                bool bOK;
                IwExtent1d rIIso = pIso.NaturalInterval;
                pIso.LocalPropertyAnalysis(rIIso, IwCurvePropertyType.PointInversion,
                     rNURBSUV.x, null, evalPt, out bOK, ref solN);
                // On success the result is in (angle, linear) order, which the swap below turns
                // into the surface's own u, v order.
                if (bOK)
                {
                    rNURBSUV.x = solN.m_vStart.x;
                    rNURBSUV.y = dConV;
                }
                else
                    IwAssert.Fails();
            }
            // Handle swaping.
            if (SwapUVFlag)
            {
                IwMath.Swap<double>(ref rNURBSUV.x, ref rNURBSUV.y);
            }
        }

        /// <summary>
        /// This function is the reverse of ConvertUVFromSTEPToNURBS() function.
        /// </summary>
        /// <param name="crNURBSUV">(input) Cone parameter space based on natural NURBS representation.</param>
        /// <param name="rSTEPUV">(output) Analytic cone parameter space based on STEP representation</param>
        public override void ConvertUVFromNURBSToSTEP(IwVector2d crNURBSUV, out IwVector2d rSTEPUV)
        {
            rSTEPUV = new IwVector2d();
            IwExtent2d exentUV = NaturalUVDomain;
            // The linear domain mapping is the first estimate, and it also seeds the fallback
            // solve.
            exentUV.Point2dMapToDomain(crNURBSUV, m_vAnalUVDomain, SwapUVFlag, ref rSTEPUV);
            IwVector2d vConvUV = crNURBSUV;
            if (SwapUVFlag)
            {
                // The polar converter expects the angular parameter in x, so a swapped input is
                // put back into (angle, linear) order first.
                IwMath.Swap<double>(ref vConvUV.x, ref vConvUV.y);
            }
            bool bFound = false;
            if (HavePolarConversion())
            {
                m_vPolarConverter.ConvertToPolarParameter(vConvUV.x, out rSTEPUV.x, out bFound);
            }
            // When the conversion is missing or fails, the point is solved on a STEP-parameterized
            // copy of this surface, so the original is left unchanged.
            if (!bFound)
            {
                IwVector2d vConvU = rSTEPUV;
                IwSurface pTmpSurface;
                Copy(out pTmpSurface);
                IwSTEPSurface pSTEPSurface = new IwSTEPSurface(pTmpSurface, false);
                IwVector3d evalPt;
                evalPt = new IwVector3d();
                EvaluatePoint(crNURBSUV, out evalPt);
                bool bOK;
                IwSolution solN;
                solN = new IwSolution();
                // Try the local point solve.
                pSTEPSurface.LocalPointSolve(pSTEPSurface.NaturalUVDomain, 
                    IwSolverOperationType.Intersect, evalPt, vConvU, out bOK, ref solN);
                if (!bOK)
                    IwAssert.Fails();
                rSTEPUV.x = solN.m_vStart.x;
                rSTEPUV.y = solN.m_vStart.y;
            }
        }

        /// <summary>
        /// Creates a copy of this cone.
        /// </summary>
        /// <param name="rpNewSurface">(output) Returned new surface of same type and geometry.</param>
        public override void Copy(out IwSurface rpNewSurface)
        {
            IwBSCone pCone = new IwBSCone(this);
            IwAssert.NotNull(pCone);
            rpNewSurface = pCone;
        }

        /// <summary>
        /// Generate a canonical cone with given Origin location <paramref name="crOrigin"/>, Radius <paramref name="dRadius"/> 
        /// and SemiAngle <paramref name="dSemiAngle"/>, and convert it into its NURBS form.
        /// </summary>
        /// <param name="crOrigin">(input) Origin used to create the cone.</param>
        /// <param name="dRadius">(input) Set the bottom radius from the center to this distance.</param>
        /// <param name="dSemiAngle">(input) The semi angle to create the cone at.</param>
        /// <param name="rpNewCone">(output) The cone created.</param>
        public static void CreateCanonical(IwAxis2Placement crOrigin, double dRadius,
            double dSemiAngle, out IwBSCone rpNewCone)
        {
            // Param Validation
            IwAssert.IsTrue(dSemiAngle >= 0.0 && dSemiAngle < 90.0);
            rpNewCone = new IwBSCone(crOrigin.Origin, crOrigin.XAxis, crOrigin.YAxis, 
                dRadius, dSemiAngle, false, false);
            IwAssert.NotNull(rpNewCone);
            if (rpNewCone.m_pGenCurve == null)
            {
                IwAssert.Fails();
            }

            // Convert the analytic into a NURBS surface.
            rpNewCone.MakeNurb();
        }

        /// <summary>
        /// Creates a full cone (STEP conical surface, which is unbounded) whose axial range just
        /// covers the model bounding box, stopping at the apex.
        /// </summary>
        /// <param name="placement">(input) Position of the cone; Z is the axis.</param>
        /// <param name="dRadius">(input) Radius at the origin.</param>
        /// <param name="dSemiAngleDeg">(input) Semi angle in degrees.</param>
        /// <param name="bbox">(input) Bounding box of the model.</param>
        public static IwBSCone CreateConeUsingBoundingBox(IwAxis2Placement placement, double dRadius,
            double dSemiAngleDeg, IwExtent3d bbox)
        {
            CreateCanonical(placement, dRadius, dSemiAngleDeg, out IwBSCone cone);
            IwExtent2d vDomain = AxialDomainOverBox(placement, bbox);
            if (dSemiAngleDeg > 0.0)
            {
                // The radius R + v tan(a) reaches zero at the apex, below which there is no cone.
                double dApex = -dRadius / Math.Tan(IwMath.DegreesToRadians(dSemiAngleDeg));
                vDomain = new IwExtent2d(new IwVector2d(0.0, Math.Max(vDomain.Min.y, dApex)),
                    new IwVector2d(360.0, Math.Max(vDomain.Max.y, dApex)));
            }
            cone.AdjustSTEPUVDomain(vDomain);
            return cone;
        }

        /// <summary>
        /// The analytic domain of a full turn whose axial (v) range spans the projections of the
        /// eight box corners on the axis of the placement.
        /// </summary>
        protected static IwExtent2d AxialDomainOverBox(IwAxis2Placement placement, IwExtent3d bbox)
        {
            IwVector3d[] aCorners = new IwVector3d[8];
            bbox.ComputeEightCorners(aCorners);
            double dMin = double.MaxValue, dMax = -double.MaxValue;
            foreach (IwVector3d vCorner in aCorners)
            {
                double dHeight = (vCorner - placement.Origin).Dot(placement.ZAxis);
                dMin = Math.Min(dMin, dHeight);
                dMax = Math.Max(dMax, dHeight);
            }
            return new IwExtent2d(new IwVector2d(0.0, dMin), new IwVector2d(360.0, dMax));
        }

        /// <summary>
        /// Create a new iso-parametric circle on the cone at the Z level of the reference point. 
        /// This will create a degenerate curve if the level is at an apex.
        /// </summary>
        /// <param name="crReferencePoint">(input) a point that will generate the iso-curve.</param>
        /// <param name="d3DTolerance">(input) The tolerance to find the point at.</param>
        /// <param name="rpCircle">(output) the iso-parametric circle created.</param>
        public void CreateIsoCircleFromPoint(IwVector3d crReferencePoint, 
            double d3DTolerance, out IwCurve rpCircle)
        {
            rpCircle = null;
            // Dissect the domain into u and v.
            IwSrfParamType eCircIso;
            // domV is the linear (generator) range of the NURBS domain, and eCircIso is its
            // direction.
            IwExtent1d domV = GetDomainAndParam(out eCircIso);
            // Extreme points on the surface in parameter space.
            IwExtent2d rNatUVDomain = NaturalUVDomain;
            IwVector2d dUVMin = rNatUVDomain.Min;
            rNatUVDomain = NaturalUVDomain;
            IwVector2d dUVMax = rNatUVDomain.Max;

            // Setting the circumferential coordinate of the max corner equal to the min corner's
            // leaves dUVMin and dUVMax at the two ends of one generator.
            if (eCircIso == IwSrfParamType.UDirection)
                dUVMax.y = dUVMin.y;
            else
                dUVMax.x = dUVMin.x;

            // Get the generator curve vector.
            IwVector3d dEvalPt1;
            dEvalPt1 = new IwVector3d();
            IwVector3d dEvalPt2;
            dEvalPt2 = new IwVector3d();
            EvaluatePoint(dUVMin, out dEvalPt1);
            EvaluatePoint(dUVMax, out dEvalPt2);
            IwVector3d vGenCurveVec = dEvalPt2 - dEvalPt1;

            IwVector3d vGenNorm = m_vPosition.ZAxis; // Local plane's Z-axis.
            // Find the affine parameter where the generator curve crosses at the reference point's z level.
            double dAffParam; bool bIntersected;
            // The generator is intersected with the plane through the reference point normal to
            // the axis. dAffParam is 0 at the bottom and 1 at the top of the generator. If there
            // is no intersection, no curve is produced.
            if (IwGeometryUtilities.LinePlaneIntersect(dEvalPt1, vGenCurveVec, crReferencePoint,
                vGenNorm, out dAffParam, out bIntersected) == false)
                return;

            double dGenLength = dEvalPt2.DistanceBetween(dEvalPt1);

            // Check tolerance on line points being out of range.
            if (dAffParam * dGenLength < -d3DTolerance) // Before the start of the generator curve.
                return;
            if (dAffParam * dGenLength > dGenLength + d3DTolerance) // After the end of the generator curve.
                return;

            // Clamp to the surface bounds.
            if (dAffParam < 0.0)
                dAffParam = 0.0;
            if (dAffParam > 1.0)
                dAffParam = 1.0;

            double dCircAtVal = domV.Evaluate(dAffParam);
            // Check for intersections with the bounds of the cones.
            IwVector3d dPole = new IwVector3d();
            bool bApex = false;
            // Levels within tolerance of an end snap exactly to that end of the domain. A radius
            // below 1e-12 there is an apex, so a point curve is made instead of a circle.
            if (dAffParam * dGenLength < d3DTolerance) // Start of the generator curve.
            {
                dCircAtVal = domV.Min;
                if (m_dBotRadius < 1.0e-12)
                {
                    bApex = true;
                    dPole = m_vPosition.Origin;
                }
            }
            else if (dAffParam * dGenLength > dGenLength - d3DTolerance) // End of the generator curve.
            {
                dCircAtVal = domV.Max;
                // A cylinder has no apex at its top, so the top radius is tested only for cones.
                if (IsCylinder() == false)
                {
                    if (TopRadius < 1.0e-12)
                    {
                        bApex = true;
                        dPole = m_vPosition.Origin + Height * m_vPosition.ZAxis;
                    }
                }
            }

            if (!bApex)
            {
                // Create the iso circle.
                CreateIsoParametricCurve(eCircIso, dCircAtVal, 0, out rpCircle);
            }
            else
            {
                // Create the pole at dPole.
                IwBSplineCurve rBS;
                // A degenerate degree-3 curve at the apex stands in for a circle of zero radius.
                IwBSplineCurve.CreateDegenerateCurve(3, dPole, out rBS);
                rpCircle = rBS;
            }
        }

        /// <summary>
        /// Construct the generator curve in world space given the input angle (<paramref name="dAngleDegArg"/> rotated around the axis).
        /// </summary>
        public override void CreateGeneratorFromAngle(double dAngleDegArg, out IwCurve rpGeneratorCurveArg)
        {
            // Start point of the generator on the bottom circle.
            IwVector3d vStart = m_vPosition.Origin + m_dBotRadius * m_vPosition.XAxis;
            IwVector3d vGenDirection = m_vPosition.ZAxis;
            IwVector3d vD = vGenDirection;
            double SemiAngle = m_dSemiAngle;

            // Scale vD by this.
            double dScale = 1.0;

            // Take care of the angled cone.
            if (SemiAngle != 0.0)
            {
                // First take care of the slope.
                dScale = 1.0 / Math.Cos(IwMath.DegreesToRadians(SemiAngle));
                IwVector3d vAxis = m_vPosition.ZAxis;
                // Take a point at one unit along the Z axis.
                IwVector3d vEnd = m_vPosition.Origin + vAxis;
                IwAxis2Placement vRotate = new IwAxis2Placement(false);
                vRotate.RotateAboutAxisAtPointDegrees(SemiAngle, m_vPosition.Origin, m_vPosition.YAxis);
                vRotate.TransformPoint(vEnd, out vEnd);
                vD = vEnd - m_vPosition.Origin;
            }

            // Create a vector with the unit end.
            IwVector3d vEndNew = vStart + vD;

            // Rotate the generator about the z axis by the given angle.
            IwAxis2Placement vEndRotate = new IwAxis2Placement(false);
            // The start point and tip are rotated together about the axis, which moves the
            // generator to the requested angle without changing its slope.
            vEndRotate.RotateAboutAxisAtPointDegrees(dAngleDegArg, m_vPosition.Origin, vGenDirection);
            vEndRotate.TransformPoint(vStart, out vStart);
            vEndRotate.TransformPoint(vEndNew, out vEndNew);

            vD = vEndNew - vStart;
            double dHeight = Height;
            // Both forms are parameterized 0..Height. The analytic line stores the slope scale,
            // while the NURBS segment builds it into its endpoint.
            if (m_bMakeNurbGenCurve == false)
            {
                // Create an analytic line.
                IwExtent1d rInt = new IwExtent1d(0.0, dHeight);
                IwLine pGen = new IwLine(vStart, vD, rInt, dScale);
                IwAssert.NotNull(pGen);
                rpGeneratorCurveArg = pGen;
            }
            else
            {
                IwExtent1d rInterval = new IwExtent1d(0.0, dHeight);
                // The NURBS endpoint is the start plus the unit direction times dScale times the
                // height, which is the full slant length.
                vEndNew = vStart + dScale * vD * (rInterval.Max - rInterval.Min);
                IwCurve pGenCrv;
				IwLine.CreateLineSegment(3, false, vStart, vEndNew, out pGenCrv);
                IwAssert.NotNull(pGenCrv);
                pGenCrv.EditParameterization(rInterval);
                rpGeneratorCurveArg = pGenCrv;
            }
        }

        /// <summary>
        /// This function is used to create an offset of the current surface. The radius of the resulting cone or cylinder will be modified accordingly.
        /// </summary>
        /// <param name="dSignedOffsetDistance">(input) +ve value indicates that the offset will be in the direction of the normal of the surface, while a -ve value indicates that the offset will be in the opposite direction.</param>
        /// <param name="dApproximationTolerance">(input)</param>
        /// <param name="rOffsetSurfaces">(output) The offset surfaces.</param>
        public override void CreateOffsetSurface(double dSignedOffsetDistance, double dApproximationTolerance, IwTArray<IwSurface> rOffsetSurfaces)
        {
            rOffsetSurfaces.ReSet();
            IwVector2d vToEval;
            IwVector2d vOtherToEval;
            IwVector2d vToEvalNormal;
            IwExtent2d rUVExt = NaturalUVDomain;
            if (SwapUVFlag)
            {
                // The two ends of one generator are found, together with the parameter midway
                // along it. The normal at that midpoint is applied to both ends, which is valid
                // because the normal is constant along a generator.
                vToEval = rUVExt.Evaluate(0.0, 0.0);
                vOtherToEval = rUVExt.Evaluate(1.0, 0.0);
                vToEvalNormal = rUVExt.Evaluate(0.5, 0.0);
            }
            else
            {
                vToEval = rUVExt.Evaluate(0.0, 0.0);
                vOtherToEval = rUVExt.Evaluate(0.0, 1.0);
                vToEvalNormal = rUVExt.Evaluate(0.0, 0.5);
            }

            // Create a generator with an offset curve.
            IwVector3d vFirstPt;
            vFirstPt = new IwVector3d();
            IwVector3d vSecondPt;
            vSecondPt = new IwVector3d();
            IwVector3d vRefNormal;
            vRefNormal = new IwVector3d();
            EvaluatePoint(vToEval, out vFirstPt);
            EvaluateNormal(vToEvalNormal, true, true, out vRefNormal);
            vFirstPt += dSignedOffsetDistance * vRefNormal;
            EvaluatePoint(vOtherToEval, out vSecondPt);
            vSecondPt += dSignedOffsetDistance * vRefNormal;
            IwCurve pGen;
            // Both ends are shifted along the same normal, so the offset generator stays parallel
            // to the original and keeps the semi angle.
            IwLine.CreateLineSegment(3,true, vFirstPt, vSecondPt, out pGen);

            double dDistanceStartFromBaseAxis;
            IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, m_vPosition.ZAxis, vFirstPt,
                out dDistanceStartFromBaseAxis);
            double dDistanceEndFromBaseAxis;
            IwGeometryUtilities.LinePointDistance(m_vPosition.Origin, m_vPosition.ZAxis, vSecondPt,
                out dDistanceEndFromBaseAxis);
            // When both offset ends lie on the axis within tolerance, the result would have no
            // radius, so no surface is returned and the output array stays empty.
            if ((dDistanceStartFromBaseAxis < dApproximationTolerance) && (dDistanceEndFromBaseAxis < dApproximationTolerance))
                return;
            // Generate a new surface of revolution with the new generator.
            double dDomainLength = EndAngleInDegrees - StartAngleInDegrees;
            IwBSplineSurface pRevSurface;
            IwVector3d vAxis = m_vPosition.ZAxis;
            // An inside-out cone is revolved about the reversed axis, which keeps the normals of
            // the offset surface pointing the same way.
            if (m_bInsideOut)
                vAxis = -vAxis;
            IwBSplineSurface.CreateSurfOfRevolution(pGen.GetNURBS(true), m_vPosition.Origin, vAxis, dDomainLength, out pRevSurface, SwapUVFlag);
            // The new surface is given this cone's parameter domain, so parameters correspond
            // between the cone and its offset.
            pRevSurface.Reparameterize(rUVExt);
            IwSurface pCone;
            pRevSurface.CopyAndAddAnalytics(out pCone);
            rOffsetSurfaces.Add(pCone);
        }

        /// <summary>
        /// Create the directrix curve from a given point.
        /// </summary>
        public void CreateDirectrixFromPoint(IwVector3d rPointArg, double d3DTolerance, out IwBSplineCurve rpDirectrixCurveArg)
        {
            rpDirectrixCurveArg = null;

            double dMinAngle = m_vAnalUVDomain.Min.x;
            double dMaxAngle = m_vAnalUVDomain.Max.x;

            double dAxisStart = 0.0;
            double dAxisEnd = Height;
            IwVector3d vAxisStart = m_vPosition.Origin;
            IwVector3d vAxisDirection = m_vPosition.ZAxis;  // Z-axis.

            // Find the closest point on the local axis to the point.
            double dAxisAtParam;
            IwGeometryUtilities.LineClosestPoint(vAxisStart, vAxisDirection, rPointArg,
                out dAxisAtParam);
            IwExtent1d rAxisInt = new IwExtent1d(dAxisStart, dAxisEnd);
            // A point within tolerance of either end of the height range is clamped onto it. Any
            // other point outside the range asserts.
            if (rAxisInt.IsValueOnBoundary(dAxisAtParam, d3DTolerance))
                dAxisAtParam = rAxisInt.ClampValue(dAxisAtParam);

            if (rAxisInt.ContainsValue(dAxisAtParam) == false)
                IwAssert.Fails();

            // Circle center position.
            IwVector3d vCircleCenter = new IwVector3d(vAxisStart + dAxisAtParam * vAxisDirection);

            // Find the radius of the directrix at the axis height.
            double dHeightParam = (dAxisAtParam - dAxisStart) / (dAxisEnd - dAxisStart); // between 0 and 1, where z = 0 at base.
            // The radius varies linearly with height. For example, bottom 2, top 4, height 10, at
            // axis parameter 5: radius 2 + 0.5 * 2 = 3.
            double dCircleRadius = m_dBotRadius + (dHeightParam * (TopRadius - m_dBotRadius));

            // Establish the local coordinates (the y axis is flipped for an inside out cone).
            IwVector3d vXAxis = m_vPosition.XAxis;
            IwVector3d vYAxis = m_vPosition.YAxis;
            // Reversing y reverses the circle's direction, which matches an inside-out cone's
            // reversed circumference.
            if (m_bInsideOut)
                vYAxis = -vYAxis;
            IwAxis2Placement rCircleCoords = new IwAxis2Placement(false);
            rCircleCoords.SetCanonical(vCircleCenter, vXAxis, vYAxis);
            
            // Create a circle segment from start angle to max angle.
            IwBSplineCurve rBS;
            // The circle spans the analytic angle range, in degrees.
            IwBSplineCurve.CreateCircleSegment(3, rCircleCoords, dCircleRadius, dMinAngle, dMaxAngle,
                 IwNurbCircleParam.Quadric, out rBS);
            IwAssert.NotNull(rBS);
            rpDirectrixCurveArg = rBS;
        }

        /// <summary>
		/// This method returns the properties of cone, which can be used for creating a cone with
        /// the same properties as the current one.
		/// </summary>
        /// <param name="rOrigin">(output) The Origin of the cone.</param>
        /// <param name="rdRadius">(output) The Radius of the cone.</param>
        /// <param name="rdSemiAngle">(output) The Semi Angle of the cone.</param>
        public void GetCanonical(ref IwAxis2Placement rOrigin,
                                 out double rdRadius, out double rdSemiAngle)
        {
            // The caller receives the cone's own placement object and not a copy.
            rOrigin = m_vPosition;
            rdRadius = m_dBotRadius;
            rdSemiAngle = m_dSemiAngle;
        }

        /// <summary>
        /// Returns the cone's height.
        /// </summary>
        public double Height
        {
            get
            {
                // Before any NURBS form exists, the height is the extent of the analytic linear
                // range. Afterwards it is the axial distance of the NURBS max corner from the
                // origin.
                if (NurbPointer == null)
                {
                    return m_vAnalUVDomain.Max.y - m_vAnalUVDomain.Min.y;
                }
                else
                {
                    IwVector2d dUV = NaturalUVDomain.Max;

                    IwVector3d vEvalPt;
                    vEvalPt = new IwVector3d();
                    EvaluatePoint(dUV, out vEvalPt);

                    IwAxis2Placement vAxis;
                    vAxis = new IwAxis2Placement();
                    vAxis = Position;

                    double dDisplacement;
                    IwGeometryUtilities.LineClosestPoint(vAxis.Origin, vAxis.ZAxis,
                        vEvalPt, out dDisplacement);

                    return dDisplacement;
                }
            }
        }

        /// <summary>
        /// Returns whether the cone is inside out.
        /// </summary>
        public override bool InsideOutFlag
        {
            get
            {
                return m_bInsideOut;
            }
        }

        /// <summary>
        /// Returns the cone's semi angle in degrees.
        /// </summary>
        public double SemiAngle
        {
            get
            {
                return m_dSemiAngle;
            }
        }

        /// <summary>
        /// Returns the cone's bottom radius.
        /// </summary>
        public double BottomRadius
        {
            get
            {
                return m_dBotRadius;
            }
        }

        /// <summary>
        /// Returns the cone's top radius.
        /// </summary>
        public double TopRadius
        {
            get
            {
                double dAngle = IwMath.DegreesToRadians(m_dSemiAngle);
                // For example, a bottom radius of 2, semi angle 45 and height 3 give a top radius
                // of 2 + 1 * 3 = 5. A semi angle at or beyond 90 would make the tangent unbounded.
                return m_dBotRadius + Math.Tan(dAngle) * Height;
            }
        }

        /// <summary>
        /// Returns the cone's bottom height.
        /// </summary>
        public double BottomHeight
        {
            get
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns the parameter extents and the linear parametric direction for the given
        /// surface.
        /// </summary>
        private IwExtent1d GetDomainAndParam(out IwSrfParamType pSurfParam)
        {
            IwExtent1d linearDomain;
            IwExtent2d uvDomain = NaturalUVDomain;
            // Unswapped UV means v is the linear (generator) direction.
            if (!SwapUVFlag)
            {
                linearDomain = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
                pSurfParam = IwSrfParamType.VDirection;
            }
            else
            {
                linearDomain = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
                pSurfParam = IwSrfParamType.UDirection;
            }
            return linearDomain;
        }

        /// <summary>
        /// Returns the height of the cone given the current domain limits.
        /// </summary>
        public double GetTopHeight()
        {
            return Height;
        }

        /// <summary>
        /// Returns the linear parametric extent of the surface's natural uv domain.
        /// </summary>
        /// <param name="pSurfParam">(output) The parametric direction of the linear parameter (u-dir/v-dir).</param>
        public IwExtent1d GetSTEPLinearParamExtent(out IwSrfParamType pSurfParam)
        {
            IwExtent2d uvDomain = NaturalUVDomain;
            IwExtent1d linearDomain;
            if (SwapUVFlag)
            {
                linearDomain = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
                pSurfParam = IwSrfParamType.UDirection;
            }
            else
            {
                linearDomain = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);
                pSurfParam = IwSrfParamType.VDirection;
            }
            return linearDomain;
        }

        /// <summary>
        /// The global surface intersect method finds the 3D intersection curves between
        /// this analytic surface and any other specified surface. Analytic intersections are
        /// tried first for planes, cones, spheres, extrusions and surfaces of revolution;
        /// when they are not sufficient the base class intersection is used.
        /// </summary>
        /// <param name="crUVDomain">(input) The surface region on this analytic surface.</param>
        /// <param name="crOtherSurface">(input) The surface to intersect with.</param>
        /// <param name="crOtherUVDomain">(input) The region of interest to consider on the surface crOtherSurface.</param>
        /// <param name="bUseSurfaceEdges">(input) Edge usage flags for the two surfaces.</param>
        /// <param name="pdOpt3DApproximationTol"> (input) Maximum approximation error to use in creating resulting geometry.</param>
        /// <param name="pdOptAngleTolRadians"> (input) Maximum angle error to use in creating resulting geometry.</param>
        /// <param name="pOpt3DCurves"> (optional output) The IwTArray of 3D spatial curves of intersection.</param>
        /// <param name="pOptSurface1UVCurves"> (optional output) The IwTArray of parameter space curves on this analytic surface corresponding to the 3D intersection curves.</param>
        /// <param name="pOptSurface2UVCurves">(optional output) The IwTArray of parameter space curves on the surface crOtherSurface corresponding to the 3D intersection curves.</param>
        /// <param name="pOptCurveTypes"> (optional output) The IwTArray of types corresponding to the type of intersection according to IwTsectCurveType.</param>
        /// <param name="pOptDeviations"> (optional output) The IwTArray of distance error at the intersection curve relative to its surfaces.</param>
        public override void GlobalSurfaceIntersect(IwExtent2d crUVDomain,
                IwSurface crOtherSurface, IwExtent2d crOtherUVDomain,
                bool[] bUseSurfaceEdges,
                double? pdOpt3DApproximationTol,
                double? pdOptAngleTolRadians,
                IwTArray<IwCurve> pOpt3DCurves,
                IwTArray<IwCurve> pOptSurface1UVCurves,
                IwTArray<IwCurve> pOptSurface2UVCurves,
                IwTArray<IwTsectCurveType> pOptCurveTypes,
                IwTArray<double> pOptDeviations)
        {
            // By default, we want to do a traditional surface intersection method.
            bool bTraditional = true;
            // Track down the other surface's class type.
            if(crOtherSurface is IwBSPlane)
            {
                this.IntersectWithPlane(crUVDomain, (IwBSPlane)crOtherSurface, crOtherUVDomain, 
                    bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bTraditional, 
                    pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, 
                    pOptDeviations);
            }
            else if (crOtherSurface is IwBSCone)
            {
                this.IntersectWithCone(crUVDomain,(IwBSCone)crOtherSurface,crOtherUVDomain,
                    bUseSurfaceEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bTraditional, 
                    pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, 
                    pOptDeviations);
            }
            else if (crOtherSurface is IwBSSphere)
            {
                // The other surface's method sees this cone as the second surface, so the edge
                // flags and the two UV curve arrays are passed in reverse order.
                bool[] bSwappedUseSurfEdges = new bool[2];
                bSwappedUseSurfEdges[0] = bUseSurfaceEdges[1];
                bSwappedUseSurfEdges[1] = bUseSurfaceEdges[0];
                ((IwBSSphere)(crOtherSurface)).IntersectWithCone(crOtherUVDomain, this, crUVDomain, 
                    bSwappedUseSurfEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bTraditional, 
                    pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, 
                    pOptDeviations);
            }
            else if (crOtherSurface is IwBSSurfOfExtrusion)
            {
                // Extrusion intersection is offered only for cylinders. Any other cone leaves
                // bTraditional true, so the base method handles it.
                if (this.IsCylinder())
                {
                    bool[] bSwappedUseSurfEdges = new bool[2];
                    bSwappedUseSurfEdges[0] = bUseSurfaceEdges[1];
                    bSwappedUseSurfEdges[1] = bUseSurfaceEdges[0];
                    ((IwBSSurfOfExtrusion)(crOtherSurface)).IntersectWithCylinder(crOtherUVDomain, this, crUVDomain,
                        bSwappedUseSurfEdges, pdOpt3DApproximationTol, pdOptAngleTolRadians, out bTraditional, 
                        pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, 
                        pOptDeviations);
                }
            }
            else if (crOtherSurface is IwBSSurfOfRevolution)
            {
                bool[] bSwappedUseSurfEdges = new bool[2];
                bSwappedUseSurfEdges[0] = bUseSurfaceEdges[1];
                bSwappedUseSurfEdges[1] = bUseSurfaceEdges[0];
                ((IwBSSurfOfRevolution)(crOtherSurface)).IntersectWithCone(crOtherUVDomain, this, crUVDomain,
                    bSwappedUseSurfEdges,
                    pdOpt3DApproximationTol, pdOptAngleTolRadians, out bTraditional,
                    pOpt3DCurves, pOptSurface2UVCurves, pOptSurface1UVCurves, pOptCurveTypes, 
                    pOptDeviations);
            }
            // If no analytic intersection was possible, fall back to the base class intersection.
            if (bTraditional)
            {
                base.GlobalSurfaceIntersect(crUVDomain, crOtherSurface, crOtherUVDomain, bUseSurfaceEdges,
                     pdOpt3DApproximationTol, pdOptAngleTolRadians, pOpt3DCurves,
                     pOptSurface1UVCurves, pOptSurface2UVCurves, pOptCurveTypes, pOptDeviations);
            }
        }

        /// <summary>
        /// This method intersects a cone with a plane and will create an ellipse, a circle or
        /// straight lines.
        /// </summary>
        /// <param name="crUVDomain">(input) The region of interest to consider on this cone.</param>
        /// <param name="crPlane">(input) The other plane to be intersected with.</param>
        /// <param name="crOtherUVDomain">(input) The region of interest to consider on the plane crPlane.</param>
        /// <param name="bUseSurfaceEdges">(input) Edge usage flags for the two surfaces.</param>
        /// <param name="pdOpt3DApproximationTol">(input) Maximum approximation error to use in creating resulting geometry.</param>
        /// <param name="pdOptAngleTolRadians">(input) Maximum angle error to use in creating resulting geometry.</param>
        /// <param name="rbNeedsMoreIntersections">(output) True if the surfaces need further intersections by other means.</param>
        /// <param name="pOpt3DCurves">(optional output) The IwTArray of 3D spatial curves of intersection.</param>
        /// <param name="pOptSurface1UVCurves">(optional output) The IwTArray of parameter space curves on this analytic surface corresponding to the 3D intersection curves.</param>
        /// <param name="pOptSurface2UVCurves">(optional output) The IwTArray of parameter space curves on the plane corresponding to the 3D intersection curves.</param>
        /// <param name="pOptCurveTypes">(optional output) The IwTArray of types corresponding to the type of intersection according to IwTsectCurveType.</param>
        /// <param name="pOptDeviations">(optional output) The IwTArray of distance error at the intersection curve relative to its surfaces.</param>
        public override void IntersectWithPlane(IwExtent2d crUVDomain, IwBSPlane crPlane,
                IwExtent2d crOtherUVDomain,
                bool[] bUseSurfaceEdges,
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

            // Validate optional arrays.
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

            // Compute the bounding box of the cone in the domains provided.
            IwExtent3d xBoundingBox;
            xBoundingBox = new IwExtent3d();
            IwExtent3d yBoundingBox;
            yBoundingBox = new IwExtent3d();
            CalculateBoundingBox(crUVDomain, ref xBoundingBox);
            crPlane.CalculateBoundingBox(crOtherUVDomain, ref yBoundingBox);
            // If there is a desired tolerance use that for expanding the boxes.
            double d3DTol = 1.0e-24;
            if (pdOpt3DApproximationTol != null)
                d3DTol = (double)pdOpt3DApproximationTol;
            // Only the plane's box is expanded.
            yBoundingBox.ExpandAbsolute(d3DTol);

            // See if the bounding boxes intersect.
            if (xBoundingBox.AreDisjoint(yBoundingBox) == true)
                return;

            // Get important cone information.
            double dSurfHeight = this.Height;
            double dStartAngle = this.StartAngleInDegrees;
            double dEndAngle = this.EndAngleInDegrees;

            // Get the plane information.
            IwVector3d vPlaneNormal, vPlaneAxisOrigin;
            vPlaneNormal = crPlane.Position.ZAxis;
            vPlaneAxisOrigin = crPlane.Position.Origin;

			// Get the cone axis and axis origin.
            IwVector3d vConeAxis, vConeAxisOrigin, vConeMaxAxis;
            vConeAxis = m_vPosition.ZAxis;
            vConeAxisOrigin = m_vPosition.Origin;
            vConeMaxAxis = vConeAxisOrigin + dSurfHeight * vConeAxis;

			// Declare variables to compute the intersection curves.
            IwCurve rCurve1 = null, rCurve2 = null;
            bool bTangent = false;
            double dPointAOrigAxis;
            IwVector3d vPointA;
            vPointA = new IwVector3d();

            // Define some precision.
            double dPrecision = 1.0e-6;

            // Compute the angle between the cone axis and the plane normal.
            double dAngleBetweenAxis;
            vConeAxis.AngleBetweenInRadians(vPlaneNormal, out dAngleBetweenAxis);

            // The angle is folded into 0..90 degrees and the normal flipped to match, so the later
            // tests and signed distances use a normal that points along the axis.
            if (dAngleBetweenAxis > 0.5 * Math.PI)
            {
                dAngleBetweenAxis = Math.PI - dAngleBetweenAxis;
                vPlaneNormal = -vPlaneNormal;
            }

            // Compute the distance between the location point of the cone and the plane.
            vPointA = vConeAxisOrigin - vPlaneAxisOrigin;
            // Signed distance from the cone origin to the plane along the adjusted normal.
            dPointAOrigAxis = vPointA.Dot(vPlaneNormal);
			
            // A plane parallel to the axis, within 1e-6 rad, gives straight lines, or nothing.
            if (0.5 * Math.PI - dAngleBetweenAxis < dPrecision)
            {
                // The plane is parallel to the cone axis.
                IwVector3d vGenNormal;
                double dDistance;
                IwExtent1d rCurveExt;
                double dScale;

                dScale = 0.0;

                rCurveExt = GetSTEPLinearParamExtent(out IwSrfParamType eParam);
                IwExtent1d rLineExt = new IwExtent1d(0.0, rCurveExt.Length);

                // Direction in the plane perpendicular to the cone axis.
                vGenNormal = vConeAxis * vPlaneNormal;
                if (IsCylinder())
                {
                    double dMaxTol = dPrecision;
                    if (pdOpt3DApproximationTol != null)
                        dMaxTol = (double)pdOpt3DApproximationTol;
                    
                    // A plane farther from the axis than the radius plus tolerance misses the
                    // cylinder.
                    if (Math.Abs(dPointAOrigAxis) > m_dBotRadius + dMaxTol)
                        return;

                    dScale = dSurfHeight / rCurveExt.Length;

                    // A plane within tolerance of the radius touches along one generator, which is
                    // reported as tangent.
                    if (Math.Abs(dPointAOrigAxis) > m_dBotRadius - dMaxTol)
                    {
                        // The plane touches the cylinder along one line.
                        IwVector3d vTouchDir = vPlaneNormal;
                        if (dPointAOrigAxis > 0.0)
                            vTouchDir = -vTouchDir;
                        // Every candidate line's angle around the axis is measured from x, negated
                        // for an inside-out cone, wrapped into 0..360, and kept only when it lies
                        // inside the cone's angle range.
                        vConeAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, vTouchDir, out dAngleBetweenAxis);
                        if (m_bInsideOut == true)
                            dAngleBetweenAxis = -dAngleBetweenAxis;
                        // Transform the angle into degrees between 0 and 2PI radians.
                        if (dAngleBetweenAxis < 0.0)
                            dAngleBetweenAxis += 2.0 * Math.PI;
                        // Convert to degrees so it can be compare to the surfaces domain.
                        dAngleBetweenAxis = IwMath.RadiansToDegrees(dAngleBetweenAxis);
                        if (dAngleBetweenAxis >= dStartAngle && dAngleBetweenAxis <= dEndAngle)
                        {
                            vPointA = vConeAxisOrigin + m_dBotRadius * vTouchDir;
                            rCurve1 = new IwLine(vPointA, vConeAxis, rLineExt, dScale);
                            bTangent = true;
                        }
                    }
                    else
                    {
                        // We need to compute the 2 points of the generator that intersect the plane.
                        vPointA = vConeAxisOrigin - dPointAOrigAxis * vPlaneNormal;

                        // Half the chord where the plane cuts the circle. For example, radius 5 at
                        // distance 3 gives 4.
                        double dMagX = IwMath.Sqrt(m_dBotRadius * m_dBotRadius - dPointAOrigAxis * dPointAOrigAxis);
                        IwVector3d vPoint = vPointA + dMagX * vGenNormal;
                        vConeAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, vPoint - vConeAxisOrigin,
                            out dAngleBetweenAxis);
                        if (m_bInsideOut == true)
                            dAngleBetweenAxis = -dAngleBetweenAxis;
                        // Transform the angle into degrees between 0 and 2PI radians.
                        if (dAngleBetweenAxis < 0.0)
                            dAngleBetweenAxis += 2.0 * Math.PI;
                        // Convert to degrees so it can be compare to the surfaces domain.
                        dAngleBetweenAxis = IwMath.RadiansToDegrees(dAngleBetweenAxis);
                        if (dAngleBetweenAxis >= dStartAngle && dAngleBetweenAxis <= dEndAngle)
                            rCurve1 = new IwLine(vPoint, vConeAxis, rLineExt, dScale);

                        vPoint = vPointA - dMagX * vGenNormal;
                        vConeAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, vPoint - vConeAxisOrigin,
                            out dAngleBetweenAxis);
                        if (m_bInsideOut == true)
                            dAngleBetweenAxis = -dAngleBetweenAxis;
                        // Transform the angle into degrees between 0 and 2PI radians.
                        if (dAngleBetweenAxis < 0.0)
                            dAngleBetweenAxis += 2.0 * Math.PI;
                        // Convert to degrees so it can be compare to the surfaces domain.
                        dAngleBetweenAxis = IwMath.RadiansToDegrees(dAngleBetweenAxis);
                        if (dAngleBetweenAxis >= dStartAngle && dAngleBetweenAxis <= dEndAngle)
                            rCurve2 = new IwLine(vPoint, vConeAxis, rLineExt, dScale);
                    }
                }
                else // Cone is not a cylinder.
                {
                    IwVector3d vPt = new IwVector3d();
                    // A slanted cone cut by a parallel plane that misses the axis gives a
                    // hyperbola, which this method does not build.
                    if (Math.Abs(dPointAOrigAxis) > 1.0e-12)
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                    // The plane contains the axis.
                    vPointA = vConeAxisOrigin - m_dBotRadius * vGenNormal;
                    vConeAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, -vGenNormal, out dAngleBetweenAxis);
                    if (m_bInsideOut == true)
                        dAngleBetweenAxis = -dAngleBetweenAxis;
                    // Transform the angle into degrees between 0 and 2PI radians.
                    if (dAngleBetweenAxis < 0.0)
                        dAngleBetweenAxis += 2.0 * Math.PI;
                    // Convert to degrees so it can be compare to the surfaces domain.
                    dAngleBetweenAxis = IwMath.RadiansToDegrees(dAngleBetweenAxis);
                    if (dAngleBetweenAxis >= dStartAngle && dAngleBetweenAxis <= dEndAngle)
                    {
                        // z = Height case.
                        vPt = vConeMaxAxis - TopRadius * vGenNormal;
                        vPt = vPt - vPointA;
                        dDistance = vPt.Length();
                        // The line is parameterized over the linear range, and the scale turns
                        // that parameter into slant length.
                        dScale = dDistance / rCurveExt.Length;
                        vPt.Unitize();
                        rCurve1 = new IwLine(vPointA, vPt, rLineExt, dScale);
                    }
                    vPointA = vConeAxisOrigin + m_dBotRadius * vGenNormal;
                    vConeAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, vGenNormal, out dAngleBetweenAxis);
                    if (m_bInsideOut == true)
                        dAngleBetweenAxis = -dAngleBetweenAxis;
                    if (dAngleBetweenAxis < 0.0)
                        dAngleBetweenAxis += 2.0 * Math.PI;
                    dAngleBetweenAxis = IwMath.RadiansToDegrees(dAngleBetweenAxis);
                    if (dAngleBetweenAxis >= dStartAngle && dAngleBetweenAxis <= dEndAngle)
                    {
                        vPt = vConeMaxAxis + TopRadius * vGenNormal;
                        vPt = vPt - vPointA;
                        dDistance = vPt.Length();
                        dScale = dDistance / rCurveExt.Length;
                        vPt.Unitize();
                        rCurve2 = new IwLine(vPointA, vPt, rLineExt, dScale);
                    }
                }
            }
            else if (dAngleBetweenAxis < dPrecision)
            {
                // The plane is perpendicular to the cone axis: the intersection is a circle.
                double dTestTol = dPrecision;
                if (pdOpt3DApproximationTol != null)
                    dTestTol = (double)pdOpt3DApproximationTol;

                CreateIsoCircleFromPoint(vPlaneAxisOrigin, dTestTol, out rCurve1);

                if (rCurve1 == null)
                    return;
            }
            else
            {
                // Test to see if we need further intersections by other means.
                if (!IsCylinder())
                {
                    // Create the angle of inclination used by the cone.
                    double dAngle = IwMath.DegreesToRadians(m_dSemiAngle);

                    // The intersection is not an ellipse when the plane is inclined at least
                    // as steeply as the cone's lateral surface.
                    if (dAngleBetweenAxis >= 0.5 * Math.PI - Math.Abs(dAngle))
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }

                // Have to be a certain proximity between the 2 axis.
                if (0.5 * Math.PI - dAngleBetweenAxis < IwMath.DegreesToRadians(2.0))
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }

                IwVector3d vPointABase, vPointABaseToMax;
                IwVector3d vPointOnSplit, vDirToCircleArc, vDirToCircleArc2;
                double dDotProdNormalPt, dEllipseOAxisLength;
                vPointABase = new IwVector3d();
                vPointABaseToMax = new IwVector3d();
                vPointOnSplit = IwVector3d.Zero;

				// Generate a unit vector perpendicular to the cone axis in the plane of the axis and the plane normal.
                IwVector3d vRadialDir = vConeAxis * vPlaneNormal;
                vRadialDir = vConeAxis * vRadialDir;
                vRadialDir.Unitize();

				// Intersect the plane with the generator on one side.
                vPointABase = vConeAxisOrigin - m_dBotRadius * vRadialDir;
                vPointABaseToMax = vConeMaxAxis - TopRadius * vRadialDir;
                vDirToCircleArc = vPointABaseToMax - vPointABase;
                vDirToCircleArc.Unitize();

                if (IwGeometryUtilities.LinePlaneIntersect(vPointABase, vDirToCircleArc,
                        vPlaneAxisOrigin, vPlaneNormal, out dDotProdNormalPt, out bTangent))
                {
                    // A generator lying in the plane gives a tangent line, and no ellipse is
                    // built.
                    if (bTangent == true)
                        rCurve1 = new IwLine(vPointABase, vDirToCircleArc,
                            new IwExtent1d(0.0, vPointABase.DistanceBetween(vPointABaseToMax)), 1.0);
                }
                else
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }

                if (rCurve1 == null)
                {
                    // Save the intersection point to create the ellipse. 
                    vPointOnSplit = vPointABase + dDotProdNormalPt * vDirToCircleArc;

                    // Try again with the generator on the opposite side.
                    vPointABase = vConeAxisOrigin + m_dBotRadius * vRadialDir;
                    vPointABaseToMax = vConeMaxAxis + TopRadius * vRadialDir;

                    vDirToCircleArc = vPointABaseToMax - vPointABase;
                    vDirToCircleArc.Unitize();

                    // Intersect the plane with the ray.
                    if (IwGeometryUtilities.LinePlaneIntersect(vPointABase, vDirToCircleArc,
                            vPlaneAxisOrigin, vPlaneNormal, out dDotProdNormalPt, out bTangent))
                    {
                        if (bTangent == true)
                            rCurve1 = new IwLine(vPointABase, vDirToCircleArc,
                                new IwExtent1d(0.0, vPointABase.DistanceBetween(vPointABaseToMax)), 1.0);
                    }
                    else
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }

                if (rCurve1 == null)
                {
                    // The ellipse center is halfway between the two generator intersections.
                    vDirToCircleArc2 = (vPointABase + dDotProdNormalPt * vDirToCircleArc - vPointOnSplit) / 2.0;
                    vPointOnSplit = vPointOnSplit + vDirToCircleArc2;
                    dEllipseOAxisLength = vDirToCircleArc2.Length();
                    vDirToCircleArc2.Unitize();

                    // Use the generator curve to figure out the orientation.
                    vConeAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, vDirToCircleArc2,
                        out dAngleBetweenAxis);
                    if (m_bInsideOut == true)
                        dAngleBetweenAxis = -dAngleBetweenAxis;
                    if (Math.Abs(dAngleBetweenAxis) < 1.0e-12)
                        dAngleBetweenAxis = 0.0;

                    // Transform the angle into degrees between 0 and 2PI radians.
                    if (dAngleBetweenAxis < 0.0)
                        dAngleBetweenAxis += 2.0 * Math.PI;
                    // Convert to degrees so it can be compare to the surfaces domain.
                    dAngleBetweenAxis = IwMath.RadiansToDegrees(dAngleBetweenAxis);

                    double dStartEllipseAngle;
                    // The ellipse's start angle is the cone's start angle measured relative to the
                    // direction of the major axis. Between start and end the axis is reversed and
                    // shifted by 180. For example, a cone start of 0 and an axis at 30 degrees
                    // give 150.
                    if (dAngleBetweenAxis <= dStartAngle)
                    {
                        dStartEllipseAngle = dStartAngle - dAngleBetweenAxis;
                    }
                    else if (dAngleBetweenAxis > dStartAngle && dAngleBetweenAxis < dEndAngle)
                    {
                        dStartEllipseAngle = 180.0 + dStartAngle - dAngleBetweenAxis;
                        vDirToCircleArc2 = -vDirToCircleArc2;
                    }
                    else
                    {
                        dStartEllipseAngle = 360.0 + dStartAngle - dAngleBetweenAxis;
                    }

                    if (dStartEllipseAngle < 0.0)
                        dStartEllipseAngle += 360.0;
                    else if (dStartEllipseAngle > 360.0)
                        dStartEllipseAngle -= 360.0;

                    // The second ellipse direction is normal × major direction, so both directions
                    // lie in the plane.
                    IwVector3d vEllipseO = vPlaneNormal * vDirToCircleArc2;
					
                    double dMajorAxis;
                    if (IsCylinder() == true)
                    {
                        dMajorAxis = m_dBotRadius;
                    }
                    else
                    {
                        // Use Pythagorean relations to find the radius at vPointOnSplit, then solve
                        // exactly for the dMajorAxis.
                        double dHeight = Height;
                        IwVector3d vPtToDistSqr = vPointOnSplit - vConeAxisOrigin;
                        double dProjAxis = vPtToDistSqr.Dot(vConeAxis);
                        double dRadiusAtHeight = ((TopRadius - m_dBotRadius) * dProjAxis)/dHeight + m_dBotRadius;
                        dMajorAxis = IwMath.Sqrt(dRadiusAtHeight * dRadiusAtHeight -
                         (vPtToDistSqr.LengthSquared() - dProjAxis * dProjAxis));
                    }

                    // Create parametric bounds for the ellipse portion of the Cone's cross-section.
                    double dEndAng = dStartEllipseAngle + dEndAngle - dStartAngle;
                    // An angle span that would wrap beyond 360 is not built here.
                    if (dEndAng <= 360.0)
                    {
                        IwExtent1d rAngleExt = new IwExtent1d(dStartEllipseAngle, dEndAng);
                        rCurve1 = new IwBSEllipse(vPointOnSplit, vDirToCircleArc2, vEllipseO,
                                rAngleExt, dEllipseOAxisLength, dMajorAxis);
                    }
                    else
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }
            }

            if (pOpt3DCurves != null)
            {
                if (rCurve1 != null)
                    pOpt3DCurves.Add(rCurve1);
                if (rCurve2 != null)
                    pOpt3DCurves.Add(rCurve2);
            }

            // Attach the curve types and deviations to the array (needs the same amount.)
            for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++)
            {
                if(pOptSurface1UVCurves != null)
                    pOptSurface1UVCurves.Add(null);

                if(pOptSurface2UVCurves != null)
                    pOptSurface2UVCurves.Add(null);

                if(pOptCurveTypes != null)
                {
                    if (bTangent == true)
                        pOptCurveTypes.Add(IwTsectCurveType.Tangent);
                    else
                        pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                }
                if(pOptDeviations != null)
                    pOptDeviations.Add(0.0);
            }
        }

        /// <summary>
        /// This method intersects a cone with another cone. It handles cylinders with parallel
        /// or crossing axes and coaxial cones; other cases are reported through
        /// <paramref name="rbNeedsMoreIntersections"/>.
        /// </summary>
        /// <param name="crUVDomain">(input) The region of interest to consider on this cone.</param>
        /// <param name="crCone">(input) The cone to intersect with.</param>
        /// <param name="crOtherUVDomain">(input) The region of interest to consider on the cone crCone.</param>
        /// <param name="bUseSurfaceEdges">(input) Edge usage flags for the two surfaces.</param>
        /// <param name="pdOpt3DApproximationTol">(input) Maximum approximation error to use in creating resulting geometry.</param>
        /// <param name="pdOptAngleTolRadians">(input) Maximum angle error to use in creating resulting geometry.</param>
        /// <param name="rbNeedsMoreIntersections">(output) True if the surfaces need further intersections by other means.</param>
        /// <param name="pOpt3DCurves">(optional output) The IwTArray of 3D spatial curves of intersection.</param>
        /// <param name="pOptSurface1UVCurves">(optional output) The IwTArray of parameter space curves on this analytic surface corresponding to the 3D intersection curves.</param>
        /// <param name="pOptSurface2UVCurves">(optional output) The IwTArray of parameter space curves on the cone crCone corresponding to the 3D intersection curves.</param>
        /// <param name="pOptCurveTypes">(optional output) The IwTArray of types corresponding to the type of intersection according to IwTsectCurveType.</param>
        /// <param name="pOptDeviations">(optional output) The IwTArray of distance error at the intersection curve relative to its surfaces.</param>
        public override void IntersectWithCone(IwExtent2d crUVDomain, IwBSCone crCone,
                IwExtent2d crOtherUVDomain,
                bool[] bUseSurfaceEdges,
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
            if (pOpt3DCurves == null)
                IwAssert.Fails();

            // Validate optional arrays.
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

            // A cone compared with itself has no intersection curves.
            if (this == crCone) // If same objects, no intersections.
                return;

            // Compute the bounding box of the cone in the domains provided.
            IwExtent3d xBoundingBox;
            xBoundingBox = new IwExtent3d();
            IwExtent3d yBoundingBox;
            yBoundingBox = new IwExtent3d();
            CalculateBoundingBox(crUVDomain, ref xBoundingBox);
            crCone.CalculateBoundingBox(crOtherUVDomain, ref yBoundingBox);

            // If there is a desired tolerance use that for expanding the boxes.
            IwVector3d dDistSize = yBoundingBox.DiagonalVector;
            // The default tolerance scales with the other cone's box. For example, a box diagonal
            // of 99 gives 1e-4.
            double d3DTol = 1.0e-6 * (1.0 + dDistSize.Length());
            if (pdOpt3DApproximationTol != null)
                d3DTol = (double)pdOpt3DApproximationTol;
            yBoundingBox.ExpandAbsolute(d3DTol);

            // See if the bounding boxes intersect.
            if (xBoundingBox.AreDisjoint(yBoundingBox) == true)
                return;

            double dSurfHeight = this.Height;

            // Get axis information of this cone.
            IwVector3d vConeAxisA = m_vPosition.ZAxis;
            IwVector3d vConeAxisOriginA = m_vPosition.Origin;
            IwVector3d vConeMaxPointA = vConeAxisOriginA + dSurfHeight * vConeAxisA;

            // Get axis information of the input cone.
            double dOtherHeight = crCone.Height;

            IwVector3d vConeAxisB = crCone.Position.ZAxis;
            IwVector3d vConeAxisOriginB = crCone.Position.Origin;
            IwVector3d vConeMaxPointB = vConeAxisOriginB + dOtherHeight * vConeAxisB;

			// Define some precision.
            double dPrecision = 1.0e-6;

            // Compute the angle between the two axes.
            double dAngleBetweenAxis;
            vConeAxisA.AngleBetweenInRadians(vConeAxisB, out dAngleBetweenAxis);

            if (dAngleBetweenAxis > 0.5 * Math.PI)
                dAngleBetweenAxis = Math.PI - dAngleBetweenAxis;

            double dScale;

            if (dAngleBetweenAxis < dPrecision)
            {
                // The axes are parallel.
                double dPointOriginOfBotoOfB;
                IwGeometryUtilities.LineClosestPoint(vConeAxisOriginA, vConeAxisA,
                    vConeAxisOriginB, out dPointOriginOfBotoOfB);
                IwVector3d vClosestOnAxisA = vConeAxisOriginA + dPointOriginOfBotoOfB * vConeAxisA;
                double dAxisDistance = vClosestOnAxisA.DistanceBetween(vConeAxisOriginB);
                double dMaxBottomDist, dMaxTopDist;
                // Parallel axes farther apart than the largest radii added together cannot meet,
                // and neither can one cone nested inside the other.
                dMaxBottomDist = Math.Max(this.BottomRadius, this.TopRadius);
                dMaxTopDist = Math.Max(crCone.BottomRadius, crCone.TopRadius);
                double dMinBottomDist = Math.Min(this.BottomRadius, this.TopRadius);
                double dMinTopDist = Math.Min(crCone.BottomRadius, crCone.TopRadius);

                // Check to see if out of bounds.
                if ((dAxisDistance - d3DTol) > dMaxBottomDist + dMaxTopDist)
                {
                    return;
                }
                else if (dMaxBottomDist + d3DTol < dMinTopDist - dAxisDistance)
                    return;
                else if (dMaxTopDist + d3DTol < dMinBottomDist - dAxisDistance)
                    return;

                // Check that the other cone's axis overlaps the height of this cone.
                double dPointBAxisPt;
                IwGeometryUtilities.LineClosestPoint(vConeAxisOriginA, vConeAxisA,
                    vConeMaxPointB, out dPointBAxisPt);
                // Both ends of the other cone's axis lying beyond the same end of this cone's
                // height means the cones do not overlap along the axis.
                if (dPointOriginOfBotoOfB > dSurfHeight + d3DTol && dPointBAxisPt > dSurfHeight + d3DTol)
                    return;
                else if (dPointOriginOfBotoOfB < 0.0 - d3DTol && dPointBAxisPt < 0.0 - d3DTol)
                    return;

                bool b11CaseCylinderStep1 = false;
                bool b11CaseCylinderStep2 = false;
                // Parallel axes that are not coincident are handled here only when both surfaces
                // are cylinders.
                if (dAxisDistance > d3DTol) // Not on the same axis.
                {
                    if (IsCylinder() == true && crCone.IsCylinder() == true)
                    {
                        b11CaseCylinderStep1 = true;
                    }
                    else
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }
                else if (this.IsCylinder() == true)
                {
                    if (crCone.IsCylinder() == true)
                    {
                        b11CaseCylinderStep2 = true;
                    }
                }

                if (b11CaseCylinderStep1 == true || b11CaseCylinderStep2 == true)
                {
                    // Find the common height range of the two cylinders along this axis.
                    double dIsoCurveMin = 0.0;
                    double dIsoCurveMax = dSurfHeight;
                    double dLowB = Math.Min(dPointOriginOfBotoOfB, dPointBAxisPt);
                    double dHighB = Math.Max(dPointOriginOfBotoOfB, dPointBAxisPt);
                    if (dLowB > dIsoCurveMax - d3DTol)
                        dIsoCurveMin = dIsoCurveMax;
                    if (dHighB < dIsoCurveMin + d3DTol)
                        dIsoCurveMax = dIsoCurveMin;
                    if (dLowB > dIsoCurveMin && dLowB <= dHighB)
                        dIsoCurveMin = dLowB;
                    if (dHighB < dIsoCurveMax && dHighB >= dIsoCurveMin)
                        dIsoCurveMax = dHighB;

                    // Coaxial cylinders are reported as coincident circles at the two ends of the
                    // common range, with a single circle when the range is shorter than the
                    // tolerance.
                    if (b11CaseCylinderStep2 == true)
                    {
                        // Coaxial cylinders: coincident circles at the ends of the common range.
                        IwCurve pInterCurve;
                        IwVector3d vPointOnBSide = vConeAxisOriginA + dIsoCurveMin * vConeAxisA;
                        CreateIsoCircleFromPoint(vPointOnBSide, d3DTol, out pInterCurve);
                        if (pInterCurve != null)
                        {
                            pOpt3DCurves.Add(pInterCurve);
                            if (pOptSurface1UVCurves != null)
                                pOptSurface1UVCurves.Add(null);
                            if (pOptSurface2UVCurves != null)
                                pOptSurface2UVCurves.Add(null);
                            if (pOptCurveTypes != null)
                                pOptCurveTypes.Add(IwTsectCurveType.Coincident);
                            if (pOptDeviations != null)
                                pOptDeviations.Add(0.0);
                        }
                        if (dIsoCurveMax - dIsoCurveMin > d3DTol)
                        {
                            IwVector3d vEndPointOnBSide = vConeAxisOriginA + dIsoCurveMax * vConeAxisA;
                            CreateIsoCircleFromPoint(vEndPointOnBSide, d3DTol, out pInterCurve);
                            if (pInterCurve != null)
                            {
                                pOpt3DCurves.Add(pInterCurve);
                                if (pOptSurface1UVCurves != null)
                                    pOptSurface1UVCurves.Add(null);
                                if (pOptSurface2UVCurves != null)
                                    pOptSurface2UVCurves.Add(null);
                                if (pOptCurveTypes != null)
                                    pOptCurveTypes.Add(IwTsectCurveType.Coincident);
                                if (pOptDeviations != null)
                                    pOptDeviations.Add(0.0);
                            }
                        }
                        return;
                    }

                    // Parallel cylinders on different axes cross along lines.
                    IwVector3d[] vIntersectionCrossingLines = new IwVector3d[6];
                    IwVector3d vPtOnGenOfA = vConeAxisOriginA + dPointOriginOfBotoOfB * vConeAxisA;

                    int iArrayCount;
                    IwGeometryUtilities.CircleCoPlanarCircleIntersect(vConeAxisA, vPtOnGenOfA,
                        this.BottomRadius, vConeAxisOriginB, crCone.BottomRadius, d3DTol,
                        out iArrayCount, vIntersectionCrossingLines);

                    // Must have less than 3 points of intersection.
                    if (iArrayCount < 3)
                    {
                        for (int i = 0; i < iArrayCount; i++)
                        {
                            // Move the point back to the base of this cylinder.
                            IwVector3d vLineBase = vIntersectionCrossingLines[i] - dPointOriginOfBotoOfB * vConeAxisA;
                            dScale = 1.0;
                            // A common range shorter than the tolerance is widened to 100 times
                            // the tolerance, so the line still has length.
                            if ((dIsoCurveMax - dIsoCurveMin) < d3DTol)
                                dIsoCurveMax = dIsoCurveMin + 100.0 * d3DTol;
                            IwExtent1d rTInt = new IwExtent1d(0.0, dIsoCurveMax - dIsoCurveMin);
                            IwLine pLineSeg = new IwLine(vLineBase + dIsoCurveMin * vConeAxisA,
                                vConeAxisA, rTInt, dScale);
                            pOpt3DCurves.Add(pLineSeg);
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
                    else
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                }
                else
                {
                    // Coaxial cones: the generators of both cones meet in circles.
                    IwVector3d vRadialDir = m_vPosition.XAxis;
                    IwVector3d vGenStartA = vConeAxisOriginA + BottomRadius * vRadialDir;
                    IwVector3d vGenEndA = vConeMaxPointA + TopRadius * vRadialDir;
                    IwVector3d vGenStartB = vConeAxisOriginB + crCone.BottomRadius * vRadialDir;
                    IwVector3d vGenEndB = vConeMaxPointB + crCone.TopRadius * vRadialDir;
                    IwTArray<IwVector3d> pGenPts = new IwTArray<IwVector3d>(2);
                    IwGeometryUtilities.SegmentSegmentIntersect(vGenStartA, vGenEndA,
                        vGenStartB, vGenEndB, d3DTol, pGenPts);
                    int iNumPts = pGenPts.Size;
                    for (int iPt = 0; iPt < iNumPts; iPt++)
                    {
                        IwCurve pCircle;
                        CreateIsoCircleFromPoint(pGenPts[iPt], d3DTol, out pCircle);
                        if (pCircle != null)
                            pOpt3DCurves.Add(pCircle);
                    }
                }
            }
            else
            {
                if (IsCylinder() && crCone.IsCylinder())
                {
                    // CASE: Two Cylinders with crossing axes.
                    if (Math.Abs(TopRadius - crCone.TopRadius) > d3DTol)
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }
                    
                    // Find where the 2 axis intersect.
                    IwTArray<IwVector3d> pPtsOut = new IwTArray<IwVector3d>(2);
                    IwGeometryUtilities.SegmentSegmentIntersect(vConeAxisOriginA, vConeMaxPointA,
                        vConeAxisOriginB, vConeMaxPointB, d3DTol, pPtsOut);

                    // Only one point should be returned within the tolerance specified.
                    if (pPtsOut.Size != 1)
                    {
                        rbNeedsMoreIntersections = true;
                        return;
                    }

				    IwVector3d vCrossProdA, vCrossProdB;
                    vCrossProdA = new IwVector3d();
                    vCrossProdB = new IwVector3d();
                    
                    IwGeometryUtilities.ParallelogramCrossVectors(vConeAxisA, vConeAxisB, TopRadius,
                        crCone.TopRadius, out vCrossProdA, out vCrossProdB);
                    double dEllipseAxisLength = vCrossProdA.Length();

                    // The ellipses lie in planes through the common normal of the two axes.
                    IwVector3d vAxisOfACrossB = vConeAxisA * vConeAxisB;
                    vAxisOfACrossB.Unitize();
                    IwVector3d vZEllipseInclined = vCrossProdA;
                    vZEllipseInclined.Unitize();
					
                    IwAxis2Placement vEllipticalPlane;
                    vEllipticalPlane = new IwAxis2Placement(false);
                    vEllipticalPlane.SetCanonical(pPtsOut[0], vAxisOfACrossB, vZEllipseInclined);

                    // Compute each elliptical segment as a half ellipse.
                    IwBSplineCurve pCurveSeg;
                    IwBSplineCurve.CreateEllipseSegment(3, vEllipticalPlane,TopRadius, 
                        dEllipseAxisLength, 0.0, 180.0, IwNurbCircleParam.Quadric, 
                        out pCurveSeg);
                    IwAssert.NotNull(pCurveSeg);

                    pOpt3DCurves.Add(pCurveSeg);

                    vEllipticalPlane.SetCanonical(pPtsOut[0], vAxisOfACrossB, -vZEllipseInclined);
                    IwBSplineCurve.CreateEllipseSegment(3, vEllipticalPlane,TopRadius,
                        dEllipseAxisLength, 0.0, 180.0, IwNurbCircleParam.Quadric,
                        out pCurveSeg);
                    IwAssert.NotNull(pCurveSeg);
                    pOpt3DCurves.Add(pCurveSeg);
                    
                    double dVecCrossRadians = vCrossProdB.Length();
                    vZEllipseInclined = vCrossProdB;
                    vZEllipseInclined.Unitize();
                    vEllipticalPlane.SetCanonical(pPtsOut[0], vAxisOfACrossB, vZEllipseInclined);
                    IwBSplineCurve.CreateEllipseSegment(3, vEllipticalPlane,TopRadius, 
                        dVecCrossRadians, 0.0, 180.0, IwNurbCircleParam.Quadric, 
                        out pCurveSeg);
                    IwAssert.NotNull(pCurveSeg);
                    pOpt3DCurves.Add(pCurveSeg);

                    vEllipticalPlane.SetCanonical(pPtsOut[0], vAxisOfACrossB, -vZEllipseInclined);
                    IwBSplineCurve.CreateEllipseSegment(3, vEllipticalPlane,TopRadius, 
                        dVecCrossRadians, 0.0, 180.0, IwNurbCircleParam.Quadric, 
                        out pCurveSeg);
                    IwAssert.NotNull(pCurveSeg);
                    pOpt3DCurves.Add(pCurveSeg);
                }
                else
                {
                    rbNeedsMoreIntersections = true;
                    return;
                }
            }
            // Each curve added in this method gets matching optional entries here, marked as
            // crossings. Branches that returned earlier have already added their own entries.
            for (int i = 0; i < pOpt3DCurves.Size; i++)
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
        }

        /// <summary>
        /// A query asking if the current analytic surface is a cylinder.
        /// </summary>
        /// <returns>True if the semi angle is zero.</returns>
        public virtual bool IsCylinder()
        {
            bool bIsCylinder = false;
            // A semi angle within 1e-12 of zero counts as a cylinder.
            if (Math.Abs(m_dSemiAngle) < 1.0e-12)
                bIsCylinder = true;

            return bIsCylinder;
        }

        /// <summary>
        /// This method examines the given nurbs surface to determine if it is a cone.
        /// A larger scale factor loosens the tolerances of the test.
        /// </summary>
        public static bool IsNurbSurfaceCone(IwBSplineSurface pNurbSurface, out IwBSCone rpCone,
                        double dToleranceScale)
        {
            rpCone = null;
            IwBSplineSurface pNurbSrf = pNurbSurface;
            int iUDeg = pNurbSrf.GetDegree(IwSrfParamType.UDirection);
            int iVDeg = pNurbSrf.GetDegree(IwSrfParamType.VDirection);
            // A cone's NURBS form is rational with degree 1 along the generator and degree 2
            // around the circle, so the two degrees must sum to 3.
            if ((iUDeg + iVDeg != 3) || (pNurbSrf.IsRational() == false))
                return false;

            // The linear direction must be a single segment.
            if ((iUDeg == 1 &&
                 pNurbSrf.GetNumberControlPoints(IwSrfParamType.UDirection) > 2) ||
                (iVDeg == 1 &&
                 pNurbSrf.GetNumberControlPoints(IwSrfParamType.VDirection) > 2))
                return false;

            IwExtent2d rUVDom = pNurbSrf.NaturalUVDomain;
            IwVector3d vLoPt;
            vLoPt = new IwVector3d();
            IwVector3d vHiPt;
            vHiPt = new IwVector3d();
            pNurbSrf.EvaluatePoint(rUVDom.Min, out vLoPt);
            pNurbSrf.EvaluatePoint(rUVDom.Max, out vHiPt);
            // The tolerance grows with the size of the corner points. For example, with scale 1
            // and corners of largest coordinate 10 and 20, dTol = 1e-10 * 31 = 3.1e-9.
            double dTol = dToleranceScale * 1.0e-12 * 100.0 *
                          (1.0 + vLoPt.MaxDimension + vHiPt.MaxDimension);
            double dRadiusA = 0.0, dStartAngleA = 0.0, dEndAngleA = 0.0;
            double dRadiusB = 0.0, dStartAngleB = 0.0, dEndAngleB = 0.0;

            // Angles and axis directions are compared with this looser tolerance, which also grows
            // with the scale factor.
            double dScale = 1.0e-6 * dToleranceScale;
            bool bSwappedUVFlag = false;
            IwCurve pBoundaryCurveA = null;
            IwCurve pBoundaryCurveB = null;
            IwAxis2Placement vIsoPlacementA = new IwAxis2Placement(false);
            IwAxis2Placement vIsoPlacementB = new IwAxis2Placement(false);

            // Parameterize the boundary curves.
            IwSrfParamType eParam;
            double dLoPt, dHiPt;
            // A degree-1 u direction means u runs along the generator. That is recorded as swapped
            // UV, and the boundary isos are taken at the u limits.
            if (iUDeg == 1)
            {
                bSwappedUVFlag = true;
                eParam = IwSrfParamType.UDirection;
                dLoPt = rUVDom.Min.x; dHiPt = rUVDom.Max.x;
            }
            else
            {
                eParam = IwSrfParamType.VDirection;
                dLoPt = rUVDom.Min.y; dHiPt = rUVDom.Max.y;
            }

            // Test if the upper boundary curve is an arc or degenerate (a pole).
            pNurbSrf.CreateIsoParametricCurve(eParam, dHiPt, 0.0, out pBoundaryCurveA);
            // The upper boundary is either a pole (the apex) or an arc spanning at least 5
            // degrees.
            bool SBADeg = true;
            if (!pBoundaryCurveA.IsDegenerate(dTol))
            {
                SBADeg = false;
                if (pBoundaryCurveA.IsArc(5, dTol, ref vIsoPlacementA, out dRadiusA, 
                    out dStartAngleA, out dEndAngleA) == false || dEndAngleA - dStartAngleA < 5.0)
                {
                    return false;
                }
            }

            // Test if the lower boundary curve is an arc or degenerate (a pole).
            pNurbSrf.CreateIsoParametricCurve(eParam, dLoPt, 0.0, out pBoundaryCurveB);
            bool SBBDeg = true;
            if (!pBoundaryCurveB.IsDegenerate(dTol))
            {
                SBBDeg = false;
                if (pBoundaryCurveB.IsArc(5, dTol, ref vIsoPlacementB, out dRadiusB, 
                    out dStartAngleB, out dEndAngleB) == false)
                {
                    return false;
                }
            }

            // A surface whose boundaries are both poles has no circular section and cannot be a
            // cone.
            if (SBADeg == true && SBBDeg == true)
                return false;

            // Where both boundaries are arcs, they must cover the same angular range.
            if (SBADeg == false && SBBDeg == false)
            {
                if (Math.Abs(dStartAngleA - dStartAngleB) > dScale ||
                    Math.Abs(dEndAngleA - dEndAngleB) > dScale)
                {
                    return false;
                }
            }

            // The origin and x axis are taken from boundary A's placement. When A is a pole, the
            // apex point, boundary B's x axis and B's angle range are used instead.
            IwVector3d dZBasePoint = vIsoPlacementA.Origin;
            IwVector3d dxAxis = vIsoPlacementA.XAxis;
            if (SBADeg == true)
            {
                dZBasePoint = vHiPt;
                dxAxis = vIsoPlacementB.XAxis;
                dStartAngleA = dStartAngleB;
                dEndAngleA = dEndAngleB;
            }

            // The x axes of both boundary placements must line up.
            if (SBADeg == false)
            {
                double dXAxisAngle;
                dxAxis.AngleBetweenInRadians(vIsoPlacementB.XAxis, out dXAxisAngle);
                if (Math.Abs(dXAxisAngle) > dScale)
                {
                    return false;
                }
            }

            IwVector3d dMofOrigA = dZBasePoint;
            IwVector3d dOriginOfB = vIsoPlacementB.Origin;
            IwVector3d vConeAxisOriginA = dMofOrigA - dOriginOfB;

            // The distance between the boundary centers is the height of the cone.
            double dHeight = vConeAxisOriginA.Length();
            // Boundary centres that nearly coincide give no usable height or axis direction.
            if (dHeight < 1.0e-6)
            {
                return false;
            }

            // The cone axis must be parallel to the boundary circle's normal.
            vConeAxisOriginA.Unitize();
            if (vConeAxisOriginA.IsParallelTo(vIsoPlacementB.ZAxis, dScale) == false)
            {
                return false;
            }

            // The cone is inside out when its axis points against the boundary circle's normal.
            bool bXAxisFlip = false;
            // The surface is marked inside out when the axis from B to A points against B's
            // normal.
            if (vConeAxisOriginA.Dot(vIsoPlacementB.ZAxis) < 0.0)
            {
                bXAxisFlip = true;
            }

            // Create the YAxis.
            IwVector3d dYAxis = vConeAxisOriginA * dxAxis;

            // Equal radii make a cylinder; two vanishing radii make no cone.
            if (Math.Abs(dRadiusB - dRadiusA) < 1.0e-12 * (1.0 + dRadiusB))
            {
                dRadiusA = dRadiusB;
            }
            else if (dRadiusB < dTol && dRadiusA < dTol)
            {
                return false;
            }

            // Argument order: the lower boundary (B) is the bottom and its centre the origin, the
            // upper boundary (A) gives the top radius, and the angle range comes from A. The last
            // argument requests a NURBS generator.
            rpCone = new IwBSCone(dOriginOfB, dxAxis, dYAxis, dRadiusB, dRadiusA,
                dStartAngleA, dEndAngleA, dHeight, bSwappedUVFlag, bXAxisFlip, true);
            // A cone that fails to build a generator is discarded and reported as not recognised.
            if (rpCone.m_pGenCurve == null)
            {
                rpCone = null;
                return false;
            }
            // The recognised cone takes over the source surface's NURBS data, so its NURBS and
            // analytic forms describe the same geometry.
            rpCone.SetFromNurbs(new IwNurbsSurface(pNurbSrf.NurbPointer));
            // Observers of the source surface are told that a copy now exists.
            pNurbSrf.Notify(IwNotifyOperation.CopyNotification, rpCone, null);

            // The polar converter is set up from the lower boundary arc only when it is not
            // already usable.
            if (rpCone.m_vPolarConverter.IsPolarConversionPossible() == false)
            {
                rpCone.m_vPolarConverter.SetUpPolarConversion(pBoundaryCurveB.GetNURBS(true),
                    rpCone.m_vPosition);
            }
            // Match the generator curve parameterization to the surface.
            IwExtent1d rCurveExt = new IwExtent1d(dLoPt, dHiPt);
            // The generator is reparameterized onto the source surface's linear range, so that
            // generator parameters match surface parameters.
            rpCone.m_pGenCurve.EditParameterization(rCurveExt);

            return true;
        }

        /// <summary>
        /// Create the NURBS surface of revolution for this Cone.
        /// </summary>
        public override void MakeNurb()
        {
            IwVector2d dLoUV = m_vAnalUVDomain.Min;
            IwVector2d dHiUV = m_vAnalUVDomain.Max;
            IwExtent1d dUInt = new IwExtent1d(dLoUV.x, dHiUV.x);
            IwExtent1d dVInt = new IwExtent1d(dLoUV.y, dHiUV.y);

            // Get the curve extends.
            IwExtent1d dCurveExt = m_pGenCurve.NaturalInterval;
            IwCurve pCurveGen = null;
            // The NURBS generator begins at the start angle, so the revolution covers start to
            // start plus span.
            CreateGeneratorFromAngle(dUInt.Min, out pCurveGen);
            // Both generators are reset when the linear domain differs from the generator's
            // interval.
            if (dVInt.IsContainedBy(dCurveExt) == false ||
                dCurveExt.IsContainedBy(dVInt) == false)
            {
                m_pGenCurve.AdjustSTEPInterval(dVInt);
                pCurveGen.AdjustSTEPInterval(dVInt);
            }

            IwBSplineSurface pNewCone = null;
            IwVector3d dRevAxis = m_vPosition.ZAxis;
            if (m_bInsideOut)
                dRevAxis = -dRevAxis;
            IwBSplineSurface.CreateSurfOfRevolution(pCurveGen.GetNURBS(true),
                 m_vPosition.Origin, dRevAxis,
                 dUInt.Length, out pNewCone, SwapUVFlag);
             
            // The revolved surface replaces this surface's NURBS data.
            SetFromNurbs(new IwNurbsSurface(pNewCone.NurbPointer));
        }

        /// <summary>
        /// Rotate a surface about the Z axis to the new position
        /// and create a cone with the rotation.
        /// </summary>
        public void RotationAboutAxisZ(double dAngleDeg, IwBSCone rpNewCone)
        {
            IwAxis2Placement rRotate = new IwAxis2Placement(false);
            rRotate.RotateAboutAxisAtPointDegrees(dAngleDeg, m_vPosition.Origin, m_vPosition.ZAxis);
            IwAxis2Placement rOldPlacement = new IwAxis2Placement(false);

            // The cone is rebuilt from the rotated placement, with the same bottom radius and semi
            // angle, and given this cone's STEP domain.
            m_vPosition.TransformAxis2Placement(rRotate, ref rOldPlacement);
            CreateCanonical(rOldPlacement, m_dBotRadius, m_dSemiAngle, out rpNewCone);
            rpNewCone.AdjustSTEPUVDomain(STEPUVDomain);
        }

        /// <summary>
        /// This method obtains the STEP uv parameters of a point on the surface.
        /// </summary>
        /// <param name="crAnalUVDomain">(input) The current analytic surface model's uv domain.</param>
        /// <param name="crPointOnSurf">(input) The point on the surface.</param>
        /// <param name="d3DTolerance">(input) The test tolerance to determine if a point is on the pole.</param>
        /// <param name="rdAnalUVParameter">(output) The analytic surface's uv parameter.</param>
        /// <param name="reLocation">(output) The point location within the surface's domain.</param>
        public override void STEPInversion(IwExtent2d crAnalUVDomain, IwVector3d crPointOnSurf, double d3DTolerance, 
            out IwVector2d rdAnalUVParameter, out IwLocationType reLocation)
        {
            reLocation = IwLocationType.Interior;
            int iCount;
            double[] daOutPramArr = new double[2];
            IwVector3d dSrfLocalPoint = new IwVector3d();
            // The point is rotated back into the start plane. Its count is the number of angular
            // parameters that match it; zero asserts.
            TransformPointToStartPlane(crPointOnSurf, out dSrfLocalPoint, out iCount, daOutPramArr);
            if (iCount == 0)
            {
                IwAssert.Fails();
            }
            IwVector3d dOrigin = m_vPosition.Origin;
            IwVector3d vGenNormal = m_vPosition.ZAxis; // Z Axis.
            double dLinePlane;

            // Parameter of the closest point on the axis.
            IwGeometryUtilities.LineClosestPoint(dOrigin, vGenNormal, crPointOnSurf, out dLinePlane);
            IwVector3d dIntersectPt = dOrigin + dLinePlane * vGenNormal;
            double dDist = dIntersectPt.DistanceBetweenSquared(crPointOnSurf);

            // Set the first parameter to the cross-section angle.
            rdAnalUVParameter.x = daOutPramArr[0];

            // Prefer the second angle unless it is at the end of the full circle.
            if (iCount > 1)
            {
                if (daOutPramArr[1] < (360.0 - 1.0e-12))
                    rdAnalUVParameter.x = daOutPramArr[1];
            }

            // Determine the location within the domain.
            if (dDist < d3DTolerance * d3DTolerance)
                reLocation = IwLocationType.Pole;
            else if (iCount == 2)
                reLocation = IwLocationType.USeam;
            else
                reLocation = IwLocationType.Interior;

            // Set the local v parameter on the generator curve.
            rdAnalUVParameter.y = dLinePlane;
        }

        /// <summary>
        /// Swaps the parameterization along the U and V parameter directions. The object acted upon is then modified.
        /// </summary>
        public override void SwapUV()
        {
            base.SwapUV();
            IwAxis2Placement dAxisPlace = new IwAxis2Placement(false);
            // An identity placement with no scale runs the full Transform path. That rebuilds the
            // analytic data and polar converter to match the swapped parameter directions.
            this.Transform(dAxisPlace, null);  // force refresh polar conversion
        }

        /// <summary>
        /// Transforms the cone and restores its analytic form. Only uniform scaling is supported.
        /// </summary>
        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null)
        {
            // Get the current scaling vector.
            if (cpOptScale != null)
            {
                IwVector3d oScale;
                oScale = cpOptScale.Value;

                // Scaling is checked only when some component differs from 1. Unequal components
                // would turn the circular sections into ellipses, which a cone cannot represent,
                // so only uniform scale passes.
                if (oScale.x != 1.0 || oScale.y != 1.0 || oScale.z != 1.0)
                {
                    if (!IwMath.AreSame(oScale.x, oScale.y) || !IwMath.AreSame(oScale.x, oScale.z))
                    {
                        // Only supported case is uniform XYZ scale.
                        IwAssert.Fails();
                    }
                }
            }

            // Call the base class transformation function.
            base.Transform(crRotateNMove, cpOptScale);

            // With the transform in NURBs we test if the end result is a cone and bring its analytic
            // form back to life.
            IwBSCone pNewCone;
            // The base transform leaves only a NURBS form, so the analytic data is rebuilt by
            // recognising a cone in it. The tolerance scale rises 1, 10, 100, 1000, and the first
            // success is kept, so the tightest fit that works wins.
            if (IsNurbSurfaceCone(this, out pNewCone, 1.0) == false)
            {
                // if we didn't succeed, try again at looser tolerances
                if (IsNurbSurfaceCone(this, out pNewCone, 10.0) == false)
                {
                    // if we didn't succeed, try again at looser tolerances
                    if (IsNurbSurfaceCone(this, out pNewCone, 100.0) == false)
                    {
                        // if we didn't succeed, try again at looser tolerances
                        if (IsNurbSurfaceCone(this, out pNewCone, 1000.0) == false)
                        {
                            // Fall back to degree reduction and analytic recognition.
                            IwBSplineSurface pSurface = new IwBSplineSurface(this);

                            IwExtent3d xtVolume = pSurface.CalculateBoundingBox();
                            IwVector3d dBoundingBoxSize = xtVolume.DiagonalVector;
                            double dMaxTol = dBoundingBoxSize.Length() * 1.0e-6;

                            pSurface.DegreeReduction(dMaxTol, true, IwSrfParamType.UDirection);
                            pSurface.DegreeReduction(dMaxTol, true, IwSrfParamType.VDirection);

                            IwSurface pTmpSurface;
                            pSurface.CopyAndAddAnalytics(out pTmpSurface);

                            if (pTmpSurface != null && pTmpSurface is IwBSCone)
                            {
                                pNewCone = pTmpSurface as IwBSCone;
                            }
                            else
                            {
                                IwAssert.Fails();
                            }
                        }
                    }
                }
            }

            // Swap the generator curve of the two cones.
            IwCurve pTmpGenCrv = m_pGenCurve;
            // The generator curves are exchanged rather than copied, so this cone takes the
            // recognised cone's generator and the temporary cone keeps the old one. Nothing else
            // here uses the old generator afterwards.
            m_pGenCurve = pNewCone.m_pGenCurve;
            pNewCone.m_pGenCurve = pTmpGenCrv;

            // Copy the necessary members from pNewCone.
            m_vPosition = pNewCone.m_vPosition;
            m_vAnalUVDomain = pNewCone.m_vAnalUVDomain;
            SwapUVFlag = pNewCone.SwapUVFlag;
            m_dBotRadius = pNewCone.m_dBotRadius;
            // Copy the polar converter.
            m_vPolarConverter.CopyFrom(pNewCone.m_vPolarConverter);
        }

        /// <summary>
        /// This method trims the surface with the specified domain.
        /// </summary>
        public override void TrimWithDomain(IwExtent2d rTrimDomain)
        {
            IwExtent2d rDomain = NaturalUVDomain;
            // A trim domain outside the current one asserts; a domain equal to the current one is
            // ignored.
            if (rTrimDomain.IsContainedBy(rDomain) == false)
                IwAssert.Fails();
            if (rDomain.IsContainedBy(rTrimDomain) == true)
                return;

            IwVector2d dMin, dMax;
            dMin = new IwVector2d();
            dMax = new IwVector2d();
            IwExtent2d rSaveDomain = rTrimDomain;
            // The STEP corners are converted before the base trim, because they refer to the
            // untrimmed surface.
            ConvertUVFromNURBSToSTEP(rTrimDomain.Min, out dMin);
            ConvertUVFromNURBSToSTEP(rTrimDomain.Max, out dMax);
            base.TrimWithDomain(rTrimDomain);
            rTrimDomain = NaturalUVDomain;
            IwVector3d dTrimOrigDifT;
            // When the trimmed domain differs from the requested one, the STEP corners come from
            // inverting the trimmed corner points. A pole or seam point there uses angle 0 at the
            // min corner and 360 at the max corner.
            if (rTrimDomain.IsContainedBy(rSaveDomain) == false ||
                rSaveDomain.IsContainedBy(rTrimDomain) == false)
            {
                // The trimmed domain differs from the requested one, so derive the
                // STEP parameters from the trimmed surface's corner points.
                IwVector3d vEvalPtTrimMin;
                vEvalPtTrimMin = new IwVector3d();
                IwVector3d vEvalPtTrimMax;
                vEvalPtTrimMax = new IwVector3d();
                EvaluatePoint(rTrimDomain.Min, out vEvalPtTrimMin);
                EvaluatePoint(rTrimDomain.Max, out vEvalPtTrimMax);
                double d3DTrimTol = 1.0e-6 * (1.0 + vEvalPtTrimMin.MaxDimension + 
                    vEvalPtTrimMax.MaxDimension);
                IwLocationType ePointLocation;
                IwVector2d vInversionParam;
                STEPInversion(m_vAnalUVDomain, vEvalPtTrimMin, d3DTrimTol, out vInversionParam, out ePointLocation);
                if (ePointLocation == IwLocationType.Pole || ePointLocation == IwLocationType.USeam)
                    vInversionParam.x = 0.0; // Start of generator.
                dMin = vInversionParam;

                STEPInversion(m_vAnalUVDomain, vEvalPtTrimMax, d3DTrimTol, out vInversionParam, out ePointLocation);
                if (ePointLocation == IwLocationType.Pole || ePointLocation == IwLocationType.USeam)
                    vInversionParam.x = 360.0; // End of generator.
                dMax = vInversionParam;
            }

            // Find the change in vertical axis offsetting the new Origin.
            double dTrimOrigDif = dMin.y - m_vAnalUVDomain.Min.y; // Change in Height.
            dTrimOrigDifT = m_vPosition.Origin + dTrimOrigDif * m_vPosition.ZAxis;
            m_vPosition.SetCanonical(dTrimOrigDifT, m_vPosition.XAxis, m_vPosition.YAxis);
            // The Botradius changed with the offset as well.
            m_dBotRadius = m_dBotRadius + dTrimOrigDif * Math.Tan(IwMath.DegreesToRadians(m_dSemiAngle));

            // Rebase the height range at zero.
            if (m_vAnalUVDomain.Min.y == 0.0)
            {
                dMax.y = dMax.y - dMin.y;
                dMin.y = 0.0;
            }

            // Check to make sure min and max are correct.
            if (dMin.x > dMax.x)
            {
                // Swap them.
                double dTmp = dMin.x;
                dMin.x = dMax.x;
                dMax.x = dTmp;
            }

            m_vAnalUVDomain.SetMinMax(dMin, dMax);

            // The generator is trimmed to the new linear range, which lies in u when UV is
            // swapped.
            IwExtent1d rInt = new IwExtent1d(rTrimDomain.Min.y, rTrimDomain.Max.y);
            if (SwapUVFlag)
                rInt.SetMinMax(rTrimDomain.Min.x, rTrimDomain.Max.x);

            m_pGenCurve.Trim(ref rInt);
        }

        /// <summary>
        /// Creates the full analytic cone equivalent to this surface.
        /// </summary>
        public override bool TryConvertToFullAnalytics(out IwAnalyticSurface rpAnalyticSurface)
        {
            rpAnalyticSurface = null;

            double dStart = StartAngleInDegrees;
            double dEnd = EndAngleInDegrees;
            double dHeight = Height;
            IwAxis2Placement vPlt = Position;
            double dTopRad = TopRadius;
            double dBtmRad = BottomRadius;
            bool bSwapUV = SwapUVFlag;
            bool bInsideOutFlag = InsideOutFlag;

            rpAnalyticSurface = new IwCone(vPlt.Origin, vPlt.XAxis, vPlt.YAxis,
                                           dBtmRad, dTopRad, dStart, dEnd, dHeight,
                                           bSwapUV, bInsideOutFlag);
            return true;
        }
    }
}
