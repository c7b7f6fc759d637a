using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;


namespace Teltazo.SolidsSharp.Surface
{
    //------------------------------------------------------------------
    // Name:  IwBSSurfOfRevolution
    //
    // Class: Surface of revolution
    //
    // Base Class:
    //         IwBSplineSurface
    //
    // Notes:
    //
    //------------------------------------------------------------------

    public partial class IwBSSurfOfRevolution: IwBSplineSurface
    {
        protected bool m_bMakeNurbGenCurve; // Is it necessary to make generator curve NURBS?
        protected IwCurve m_pGenCurve; // Surface of rev's generator curve
        protected bool m_bPlanarGenerator;  // Is the generator curve a planar
        // Domain of the surface of revolution in terms of angular extent
        // and the extent along the generator curve. 
        protected IwExtent2d m_vAnalUVDomain;
        protected bool m_bSwapUV; // Whether 1st param is Y instead of X
        protected IwAxis2Placement m_vPosition = new IwAxis2Placement(false); // Position of the revolution axis.
        protected IwPolarConversion m_vPolarConverter = new IwPolarConversion(); // for polar surf


        //------------------------------------------------------------------
        // Name: IwBSSurfOfRevolution
        //
        // Purpose:  Creates an empty instance
        //
        // Inputs:   none
        //
        // Outputs:  none
        //
        // Returns:  none
        //
        // Notes:
        //   No initialization is performed in the
        //     Constructor.
        //
        //------------------------------------------------------------------
        public IwBSSurfOfRevolution() {
        }


        //------------------------------------------------------------------
        // Name: IwBSSurfOfRevolution
        //
        // Purpose: Construct an instance of an IwBSSurfOfRevolution
        //                  with a generator, axis point, axis direction and angular extent.
        //
        // Inputs:
        //      pGenCurve              - the generating curve
        //      crOrigin               - a point on the axis of revolution
        //      crXAxis                - axis of rotation at the start of
        //                                    generatrix revolution
        //      crYAxis                - second axis of the placement
        //      crAnalUVDomain         - the canonical domain in angle and curve units
        //      bSwapUV                - whether the UV parameters are swapped
        //            
        // Outputs:
        //      None
        //
        // Returns:
        //      None
        //
        //------------------------------------------------------------------
        public IwBSSurfOfRevolution(IwCurve pGenCurve, IwVector3d crOrigin, IwVector3d crXAxis, IwVector3d crYAxis, IwExtent2d crAnalUVDomain, bool bSwapUV) {
            // The generator curve is held by reference, not copied; the caller must not dispose it
            // afterwards because this surface owns it from here on.
            m_pGenCurve = pGenCurve;
            m_vAnalUVDomain = crAnalUVDomain;
            this.SwapUVFlag = bSwapUV;

            m_bMakeNurbGenCurve = false;
            m_bPlanarGenerator = true;
            
            IwVector3d sPointOnPlane = new IwVector3d();
            if (pGenCurve != null) {
                pGenCurve.EvaluatePoint(pGenCurve.NaturalInterval.Evaluate(0.5), out sPointOnPlane);
                // Tolerance scales with the magnitude of the mid-curve point, so a curve near the
                // origin gets about 1e-10 and one at coordinates near 1000 gets about 1e-7.
                double dTol = 1e-10 * (1.0 +  sPointOnPlane.MaxDimension);
                if (!pGenCurve.IsPlanar(dTol)) {
                    m_bPlanarGenerator = false;
                }
                double dDistFromOrigin; 
                // The generator counts as planar only when it lies in the plane through the axis
                // origin with normal crYAxis; a curve that is planar but lies in some other plane
                // is still marked non-planar, which turns off the fast intersection and inversion
                // paths.
                if (!pGenCurve.IsOnPlane(crOrigin, crYAxis, dTol, out dDistFromOrigin)) {
                    m_bPlanarGenerator = false;
                }
                else {
                    m_bPlanarGenerator = true;
                }
            }
            // The placement is built from the X and Y axes, and the revolution axis is the
            // resulting Z axis; the angular parameter is measured from X about that Z.
            m_vPosition.SetCanonical(crOrigin, crXAxis, crYAxis);

            // Tags the underlying B-spline so that code working on the generic surface can tell it
            // came from a revolution.
            m_eBSplineSurfaceForm = IwBSplineSurfaceForm.SurfOfRevolution;
        }




        //------------------------------------------------------------------
        // Name: IwBSSurfOfRevolution
        //
        // Class:   IwBSSurfOfRevolution
        //
        // Purpose: Construct one instance of a IwBSSurfOfRevolution
        //                 from another
        //
        // Input:  crSource -    The instance of IwBSSurfOfRevolution
        //                                to be copied into
        //              the instance of IwBSSurfOfRevolution to
        //                                be created
        //
        // Output: none
        //
        // Returns: none
        //
        // Notes:
        //          1. The IwBSSurfOfRevolution that this member function
        //                  is a member of is being created with the copy
        //                  constructor from crSource
        //
        //------------------------------------------------------------------

        public IwBSSurfOfRevolution(IwBSSurfOfRevolution crSource)
            : base(crSource) {
            m_bMakeNurbGenCurve = crSource.m_bMakeNurbGenCurve;
            // Placement and polar converter are assigned, not deep-copied here, so the copy shares
            // whatever the assignment semantics of those types give.
            m_vPosition = crSource.m_vPosition;
            m_vAnalUVDomain = crSource.m_vAnalUVDomain;
            SwapUVFlag = crSource.SwapUVFlag;
            m_vPolarConverter = crSource.m_vPolarConverter;
            m_bPlanarGenerator = crSource.m_bPlanarGenerator;

            if (m_pGenCurve == null) {
                m_pGenCurve = null;
            }

            // The generator is always deep-copied, so the copy and the source can each dispose or
            // trim their own curve independently.
            if (crSource.m_pGenCurve != null) {
                IwCurve pNewCurve;

                crSource.m_pGenCurve.Copy(out pNewCurve);

                m_pGenCurve = pNewCurve;

                if (m_pGenCurve == null) {
                    IwAssert.Message("Invalid curve!");
                }
            }
            else {
                IwAssert.Message("Invalid curve!");
            }
        }





        //------------------------------------------------------------------
        // Name: AdjustSTEPUVDomain
        //
        // Class:
        //      IwBSSurfOfRevolution
        //
        // Purpose:
        //      If new domain is smaller enlarge it, if bigger
        //      reduce domain size and modify parameters.
        //
        // Inputs:
        //      crNewSTEPUVDomain - The new STEP UV domain.
        //
        // Outputs:
        //      None
        //
        // Returns:
        //      None
        //
        //------------------------------------------------------------------
        public override void AdjustSTEPUVDomain(IwExtent2d crNewSTEPUVDomain) {
            // If new domain is smaller enlarge it, if bigger
            // reduce domain size and modify parameters:

            if (crNewSTEPUVDomain.IsContainedBy(m_vAnalUVDomain)) {
                // Equal domains (each contains the other) leave the surface untouched, avoiding a
                // costly NURBS rebuild.
                if (m_vAnalUVDomain.IsContainedBy(crNewSTEPUVDomain)) {
                    return; // nothing to do
                }
            }
            m_vAnalUVDomain = crNewSTEPUVDomain;

            IwVector2d sMin = m_vAnalUVDomain.Min;
            IwVector2d sMax = m_vAnalUVDomain.Max;
            // Only the V (generator) range is pushed onto the curve; the U (angle) range takes
            // effect through MakeNurb, which reads m_vAnalUVDomain again.
            IwExtent1d sNewENDomain = new IwExtent1d(sMin.y, sMax.y);
            // The curve interval must be adjusted before MakeNurb, because MakeNurb builds the
            // surface from the current curve interval.
            m_pGenCurve.AdjustSTEPInterval(sNewENDomain);
            MakeNurb();
        }



        //------------------------------------------------------------------
        // 
        // Name: Copy
        //
        // Class:   IwBSSurfOfRevolution
        //
        // Purpose: Provides the client with a copy of the input IwBSSurfOfRevolution.
        //
        // Inputs:
        //       none
        //   
        // Outputs:
        //       rpNewSurface - pointer to an IwSurface
        //
        // Returns:
        //       nothing
        // 
        //------------------------------------------------------------------
        public override void Copy(out IwSurface rpNewSurface) {
            IwBSSurfOfRevolution sSurf = new IwBSSurfOfRevolution(this);

            IwAssert.NotNull(sSurf);

            rpNewSurface = sSurf;
        }

        /// <summary>
        /// Create a new instance of a IwBSSurfOfRevolution
        /// </summary>
        /// <param name="pSweptCurve">curve to be swept</param>
        /// <param name="rAxisPoint">Point</param>
        /// <param name="rAxisDirection">Axis direction</param>
        /// <param name="rpNewSurfOfRevolution"> surf of revolution</param>
        public static void CreateCanonical(IwCurve pSweptCurve, IwVector3d rAxisPoint, IwVector3d rAxisDirection, out IwBSSurfOfRevolution rpNewSurfOfRevolution) {
            // sZDir is a copy of the caller's vector, so unitizing it does not alter
            // rAxisDirection.
            IwVector3d sXDir, sZDir = rAxisDirection;
            sZDir.Unitize();
            IwExtent1d sCurveEN = pSweptCurve.NaturalInterval;
            IwVector3d[] a_pPts = new IwVector3d[1];
            pSweptCurve.EvaluateSTEP(sCurveEN.Min, 0, true, a_pPts);
            IwVector3d vX = a_pPts[0] - rAxisPoint;
            // A start point on or along the axis gives no usable radial direction, so a point at
            // 45 % of the curve interval is tried instead; if that also lies on the axis the cross
            // product below is zero and the frame is degenerate.
            if (vX.Length() < 1e-6 || vX.IsParallelTo(sZDir, 1.0)) {
                pSweptCurve.EvaluateSTEP(sCurveEN.Evaluate(0.45), 0, true, a_pPts);
                vX = a_pPts[0] - rAxisPoint;
            }
            // The cross products build an orthonormal frame: sXDir is perpendicular to both the
            // axis and the start point, and sZDir is then rebuilt as the in-plane radial
            // direction, so the generator lies in the X/Y-argument plane of the constructor.
            sXDir = sZDir * vX;
            sXDir.Unitize();
            sZDir = sXDir * sZDir;

            // Canonical surfaces always sweep a full 0 to 360 degrees in U, and V follows the
            // curve's natural interval unchanged.
            IwExtent2d sAnalUVDomain = new IwExtent2d(new IwVector2d(0.0, sCurveEN.Min), new IwVector2d(360.0, sCurveEN.Max));

            // The constructor receives the radial vector as crXAxis and the old cross product as
            // crYAxis, so the constructor's planarity test uses the plane containing the axis and
            // the start point.
            rpNewSurfOfRevolution = new IwBSSurfOfRevolution(pSweptCurve.GetNURBS(true), rAxisPoint, sZDir, sXDir, sAnalUVDomain, false);

            IwAssert.NotNull(rpNewSurfOfRevolution);

            // The constructor leaves the NURBS representation empty, so it is built here before
            // the surface is returned.
            rpNewSurfOfRevolution.MakeNurb();
        }




        //------------------------------------------------------------------
        // Name:CreateOffsetSurface
        //
        // Purpose:
        //      Create offset surfaces from this surface.
        //      The generator curve is offset in its plane and each
        //      resulting curve is revolved again.
        //
        // Inputs:
        //      dSignedOffsetDistance - Signed distance between
        //      2 offset surfaces
        //      dApproximationTolerance - surface approximating 
        //  tolerance
        //
        // Outputs:
        //      rOffsetSurfaces - Offset surfaces of surface of
        //      revolution
        //
        // Returns: Nothing
        //
        //------------------------------------------------------------------
        public override void
        CreateOffsetSurface(double dSignedOffsetDistance,
                     double dApproximationTolerance,
                     IwTArray<IwSurface> rOffsetSurfaces) {
            rOffsetSurfaces.ReSet();

            // The generator is wrapped in a one-element composite curve because the offset routine
            // used below is only on composite curves; the copy keeps the stored generator
            // unmodified.
            IwTArray<IwCurve> sSingleElement = new IwTArray<IwCurve>();

            IwCurve pTempCurve;
            m_pGenCurve.Copy(out pTempCurve);
            sSingleElement.Add(pTempCurve);
            bool bCompositeCurveIsClosed = m_pGenCurve.IsClosed(m_pGenCurve.NaturalInterval);
            IwCompositeCurve pGenCurve = new IwCompositeCurve(3, sSingleElement, bCompositeCurveIsClosed, null, null);
            // The offset direction is taken from the negated Y axis, the normal of the generator's
            // plane, so the offset stays in that plane.
            IwVector3d vY = new IwVector3d(-m_vPosition.YAxis);

            double dOffsetDist = System.Math.Abs(dSignedOffsetDistance);
            double dNormalMult = 1.0;    //assumes default positioning

            // the generator will be pointing away from the other curve
            // in the generated revolved surface

            if (!SwapUVFlag) {
                // The sign of the offset picks the side by flipping the plane normal, and swapping
                // U and V reverses surface orientation, so the rule is inverted when SwapUVFlag is
                // set; the magnitude goes separately into dOffsetDist.
                if (dSignedOffsetDistance < 0.0) {
                    dNormalMult = -1.0;
                }
            }
            else {
                if (dSignedOffsetDistance >= 0.0) {
                    dNormalMult = -1.0;
                }
            }
            vY *= dNormalMult;

            IwTArray<IwBSplineCurve> aResultCurves = new IwTArray<IwBSplineCurve>();

            // Offsetting uses a tenth of the requested tolerance so that the knot removal and
            // revolution below still stay inside the overall tolerance.
            pGenCurve.CreateTrimmedOffsets(dApproximationTolerance / 10, vY, IwOffsetCornerType.FilletCorner, IwOffsetDirectionType.RightHandSide, true, dOffsetDist, aResultCurves);

            for (int ii = 0; ii < aResultCurves.Size; ++ii) {
                IwBSplineCurve pCurve = aResultCurves[ii];
                pCurve.RemoveExtraKnots(dApproximationTolerance / 10);

                IwVector3d vXAxis = m_vPosition.XAxis;
                // dD and the X axis define the plane through the axis origin with normal X; the
                // classification splits each offset curve into pieces by the side of that plane it
                // lies on, so one offset curve can give several surfaces.
                double dD = -vXAxis.Dot(m_vPosition.Origin);
                IwVector3d[] sXAxis = new IwVector3d[1] { vXAxis };
                IwSolutionArray pSolutions = IwSolutionArray.RecycleSolution();
                try {
                    pCurve.GlobalPropertyAnalysis(pCurve.NaturalInterval, IwCurvePropertyType.PlaneClassify, dD, sXAxis, 1e-12, pSolutions);
                    for (int jj = 0; jj < pSolutions.Size; ++jj) {
                        IwBSplineCurve pNewCurve = new IwBSplineCurve(pCurve);
                        IwSolution sln = pSolutions[jj];
                        IwExtent1d domain = new IwExtent1d(sln.m_vStart[0], sln.m_vEnd[0]);
                        pNewCurve.Trim(ref domain);

                        IwBSplineSurface pNewSurface;
                        // Each piece is revolved through the same angular span as this surface,
                        // not its absolute angles; the angular part of the domain is then reset
                        // from this surface.
                        IwBSplineSurface.CreateSurfOfRevolution(pNewCurve, m_vPosition.Origin, m_vPosition.ZAxis, this.EndAngleInDegrees - this.StartAngleInDegrees, out pNewSurface, SwapUVFlag);
                        IwExtent2d sTempDomain = pNewSurface.NaturalUVDomain;
                        IwExtent2d sTempAnalDomain = NaturalUVDomain;
                        if (this.SwapUVFlag) {
                            // Only the angular coordinate is copied from this surface's natural
                            // domain, and which coordinate is angular depends on SwapUVFlag; the
                            // generator direction keeps the new surface's own parameters.
                            sTempDomain.SetMinMax(new IwVector2d(sTempDomain.Min.x, sTempAnalDomain.Min.y),
                                new IwVector2d(sTempDomain.Max.x, sTempAnalDomain.Max.y));
                        }
                        else {
                            sTempDomain.SetMinMax(new IwVector2d(sTempAnalDomain.Min.x, sTempDomain.Min.y),
                                new IwVector2d(sTempAnalDomain.Max.x, sTempDomain.Max.y));
                        }
                        pNewSurface.Reparameterize(sTempDomain);
                        rOffsetSurfaces.Add(pNewSurface);
                    }
                }
                finally {
                    IwSolutionArray.RecycleSolution(pSolutions);
                }
            }
        }

        //------------------------------------------------------------------
        // Name: GetCanonical
        //
        // Class:
        //      IwBSSurfOfRevolution
        //
        // Purpose: Return the canonical form of the generator curve
        // being revolved in 'this' surface
        //
        //
        // Inputs:
        //      none
        //
        // Outputs:
        //      rpSweptCurve - The generator curve of the surface
        //      rAxisPoint - Axis point
        //      rAxisDirection - Axis direction
        //
        // Returns:
        //      none
        //
        //------------------------------------------------------------------
        public void
        GetCanonical(out IwCurve pSweptCurve,
                           out IwVector3d rAxisPoint,
                           out IwVector3d rAxisDirection) {
            // Returns the stored generator itself, not a copy, so a caller that changes or
            // disposes it changes this surface.
            pSweptCurve = this.m_pGenCurve;
            rAxisPoint = this.m_vPosition.Origin;
            rAxisDirection = this.m_vPosition.ZAxis;
        }



        //------------------------------------------------------------------
        // Name: GetPosition
        //
        // Purpose:  Get the surface of rev's position
        //
        // Inputs:
        //      none
        //
        // Outputs:
        //      None
        //
        // Returns:
        //      IwAxis2Placement
        //
        //------------------------------------------------------------------
        public override IwAxis2Placement Position {
            get {
                return (m_vPosition);
            }
        }

        //------------------------------------------------------------------
        // Name: GetInsideOutFlag
        //
        // Purpose: Get the surface's inside/outside flag
        //
        // Inputs:
        //   none
        //
        // Outputs:
        //   none
        //
        // Returns:
        //      Orientation flag
        //
        //------------------------------------------------------------------
        public virtual bool InsideOutFlag {
            get {
                // This class never reports an inside-out surface; the Z axis negations in
                // evaluation only take effect in a subclass that overrides this.
                return (false);
            }
        }

        public bool GetMakeNurbsGenCurve() {
            return (m_bMakeNurbGenCurve);
        }

        //------------------------------------------------------------------
        //
        //    StartAngleInDegrees
        //
        //    This function returns the start angle of revolution in degrees.
        //
        //    Inputs:   None
        //
        //    Outputs:  None
        //
        //    Returns:  The start angle of revolution in degrees.
        //
        //------------------------------------------------------------------
        public double
        StartAngleInDegrees { get { return m_vAnalUVDomain.Min.x; } }

        //------------------------------------------------------------------
        //
        //    EndAngleInDegrees
        //
        //    This function returns the end angle of revolution in degrees.
        //    If the revolution is 2-PI, then this angle will return 360.0
        //
        //    Inputs:   None
        //
        //    Outputs:  None
        //
        //    Returns:  The end angle of revolution in degrees.
        //
        //------------------------------------------------------------------
        public double
        EndAngleInDegrees {
            // A full revolution gives 360.0 here, not 0.
            get { return (m_vAnalUVDomain.Max.x); }
        }

        //------------------------------------------------------------------
        //
        //    GetGeneratorStartParam
        //
        //    This function returns the parameter value at the lower end of 
        //    the stored generator curve, corresponding to the ISO-parametric
        //    curve at the lower end of the V domain.
        //
        //    Inputs:   None
        //
        //    Outputs:  None
        //
        //    Returns:  The parameter value at the lower end of the stored 
        //              generator curve, corresponding to the ISO-parametric
        //              curve at the lower end of the V domain.
        //
        //------------------------------------------------------------------
        public double
        GetGeneratorStartParam() {
            return m_vAnalUVDomain.Min.y;
        }

        //------------------------------------------------------------------
        //
        //    GetGeneratorEndParam
        //
        //    This function returns the parameter value at the upper end of 
        //    the stored generator curve, corresponding to the ISO-parametric
        //    curve at the upper end of the V domain.
        //
        //    Inputs:   None
        //
        //    Outputs:  None
        //
        //    Returns:  The parameter value at the upper end of the stored 
        //              generator curve, corresponding to the ISO-parametric
        //              curve at the upper end of the V domain.
        //
        //------------------------------------------------------------------
        public double
        GetGeneratorEndParam() {
            return m_vAnalUVDomain.Max.y;
        }

        //------------------------------------------------------------------
        // Name: STEPUVDomain
        //
        // Purpose:  Get the domain of 'this' surface
        //
        // Inputs:
        //      None
        //
        // Outputs:
        //      None
        //
        // Returns:
        //      IwExtent2d
        //
        //------------------------------------------------------------------
        public override IwExtent2d STEPUVDomain {
            get {
                return m_vAnalUVDomain;
            }
        }

        public bool SwapUVFlag {
            get { return m_bSwapUV; }
            set { m_bSwapUV = value; }
        }

        public bool HavePolarConversion() {
            return m_vPolarConverter.IsPolarConversionPossible();
        }

        public IwCurve GetGenCurve() {
            return m_pGenCurve;
        }

        /// <summary>
        /// The previous generator is disposed, so any reference obtained earlier through
        /// GetGenCurve or GetCanonical becomes invalid.
        /// </summary>
        public void SetGenCurve(IwCurve newGenCurve) {
            if (m_pGenCurve != null) {
                m_pGenCurve.Dispose();
            }
            m_pGenCurve = newGenCurve;
        }




        //------------------------------------------------------------------
        // Name: CreateDirectrixAtGeneratorParam
        //
        // Purpose: Given the parameter of the generator curve, calculate
        // the corresponding radius of the directrix, i.e. distance from
        // the point on the generator curve to the point on the axis
        // pAxisPoint; calculate a rational circle directrix of all
        // its characteristics are the same as those of the curve.
        //
        // Inputs:
        //      dGeneratorParamArg - Parameter on the generator curve
        //
        // Outputs:
        //      rpDirectrixArg - Directrix circle
        //      dRadiusArg - Radius of the circle
        //      sAxisPointArg - Center of the circle
        //
        // Returns: Nothing
        //
        //------------------------------------------------------------------
        public virtual void
        CreateDirectrixAtGeneratorParam(double dGeneratorParamArg,
                                 out IwBSplineCurve rpDirectrixArg,
                                 out double dRadiusArg,
                                 out IwVector3d sAxisPointArg) {

            rpDirectrixArg = null;

            IwCurve sAssuredGenCurve = m_pGenCurve;
            IwExtent1d sGenCurveEN = new IwExtent1d(sAssuredGenCurve.NaturalInterval);

            // A parameter outside the generator's interval fails the assertion; evaluation below
            // still runs with that value.
            if (!sGenCurveEN.ContainsValue(dGeneratorParamArg)) {
                IwAssert.Fails();
            }

            IwVector3d vPointOnGen = default;
            sAssuredGenCurve.EvaluatePoint(dGeneratorParamArg, out vPointOnGen);

            IwVector3d vAxisPoint = new IwVector3d(m_vPosition.Origin);
            IwVector3d vAxisDirection = new IwVector3d(m_vPosition.ZAxis);

            //get closest point on the axis to pPointOnGen
            IwGeometryUtilities.LineClosestPoint(vAxisPoint, vAxisDirection, vPointOnGen, out double dParamAlongLine);

            IwVector3d vPointOnLine = new IwVector3d(vAxisPoint + dParamAlongLine * vAxisDirection);

            IwAxis2Placement sDirectrixAxis = new IwAxis2Placement(m_vPosition);

            // The copied placement is moved along the axis to the circle centre, so the circle
            // keeps this surface's X direction and the same start and end angles.
            sDirectrixAxis.Translate(vPointOnLine - vAxisPoint);
            dRadiusArg = (vPointOnGen - vPointOnLine).Length();


            // A point on the axis has no circle; a degree-3 degenerate curve at that point is
            // returned instead so callers always get a curve.
            if (System.Math.Abs(dRadiusArg) < 1e-12) {
                IwBSplineCurve.CreateDegenerateCurve(3, sDirectrixAxis.Origin, out rpDirectrixArg);
                sAxisPointArg = sDirectrixAxis.Origin;
                return;
            }
            else {
                IwBSplineCurve pNewCircle;

                IwBSplineCurve.CreateCircleSegment(3, sDirectrixAxis, dRadiusArg, this.StartAngleInDegrees, this.EndAngleInDegrees,
                        IwNurbCircleParam.Quadric, out pNewCircle);

                IwAssert.NotNull(pNewCircle);

                rpDirectrixArg = pNewCircle;
                sAxisPointArg = vPointOnLine;
            }
        }

        /// <summary>
        /// Rotate a copy of curve to the given angle
        /// </summary>
        /// <param name="dAngleDegArg">Angle in degree</param>
        /// <param name="rpGeneratorCurveArg">IwCurve rotated</param>
        public virtual void CreateGeneratorFromAngle(double dAngleDegArg, out IwCurve rpGeneratorCurveArg) {

            IwCurve tmpCurve = null;
            m_pGenCurve.Copy(out tmpCurve);
            // A zero angle returns the copy unrotated.
            if (Math.Abs(dAngleDegArg) > 1e-12) {
                IwAxis2Placement transf = new IwAxis2Placement(false);
                // Rotation is about the surface axis through its origin, so a 90 degree angle
                // gives the generator as it stands a quarter turn around the surface.
                transf.RotateAboutAxisAtPointDegrees(dAngleDegArg, m_vPosition.Origin, m_vPosition.ZAxis);
                tmpCurve.Transform(transf);
            }
            rpGeneratorCurveArg = tmpCurve;
        }





        public override void ConvertUVFromSTEPToNURBS(IwVector2d crSTEPUV, ref IwVector2d rNURBSUV) {


            // With no polar converter the mapping is solved numerically: a linear domain map gives
            // the starting guess and a minimisation from the evaluated 3D point refines it.
            if (!HavePolarConversion()) { //Unitized Surface
                IwExtent2d nurbs_domain = NaturalUVDomain;
                IwVector2d vSTEPMap = default;
                m_vAnalUVDomain.Point2dMapToDomain(crSTEPUV, nurbs_domain, SwapUVFlag, ref vSTEPMap);
                IwVector2d vCrSTEPUV = vSTEPMap;
                IwVector3d tempParam = default;
                this.EvaluateSTEPPoint(crSTEPUV, out tempParam);
                bool bSolved;
                IwSolution sln = default;
                LocalPointSolve(NaturalUVDomain, IwSolverOperationType.Minimize,
                      tempParam, vCrSTEPUV, out bSolved, ref sln);
                if (!bSolved) {
                    IwAssert.Fails();
                }
                rNURBSUV.x = sln.m_vStart[0];
                rNURBSUV.y = sln.m_vStart[1];
                return;
            }

            // bIsIsoParam is set if the v-parameter converted to nurbs space lies in a linear region
            // of the parameter space of the generator curve.
            m_vPolarConverter.ConvertToNURBSParameter(crSTEPUV.x, out rNURBSUV.x, out bool bIsIsoParam);                 // convert the u-parameter.
            // U and V are converted independently: U through the polar converter, V through the
            // generator curve's own conversion, still in unswapped order.
            m_pGenCurve.ConvertTFromSTEPToNURBS(crSTEPUV.y, out rNURBSUV.y);      // convert the v-parameter.

            //If cannot find linear parameters for v-parameter then u-parameter cannot
            //be computed from the corresponding arc (positioned at that v-parameter along the
            //surface of revolution) on a plane. This is the situation where the STEP-U parameter
            //can be computed only through the more general surface mechanisms for determining the
            //plane parameter.  If the v-parameter lies along a linear region then the surface of
            //revolution becomes a planar surface and usual planar parameterization applies.
            if (!bIsIsoParam) {
                IwSrfParamType eParamDir = IwSrfParamType.VDirection;
                if (SwapUVFlag) {
                    eParamDir = IwSrfParamType.UDirection;
                }
                // The iso curve is taken at the already converted generator parameter, and a point
                // inversion on it fixes the angular NURBS parameter when no linear relation
                // exists.
                IwIsoCurve v_iso = new IwIsoCurve(this, eParamDir, rNURBSUV.y, true);
                IwVector3d sTest = default;
                this.EvaluateSTEPPoint(crSTEPUV, out sTest);
                IwSolution soln = default;
                bool bSolved;
                IwExtent1d sENDomain = v_iso.NaturalInterval;
                IwVector3d[] sSTEPPoint = new IwVector3d[] { sTest };
                v_iso.LocalPropertyAnalysis(sENDomain, IwCurvePropertyType.PointInversion, rNURBSUV.x, 0.0,
                      sSTEPPoint, out bSolved, ref soln);
                if (bSolved) {
                    rNURBSUV.x = soln.m_vStart[0];
                }
                else {
                    IwAssert.Fails();
                }
            }
            // Conversion is done in canonical (angle, generator) order; the result is swapped last
            // to match a surface whose parameters are swapped.
            if (SwapUVFlag) {
                IwMath.Swap(ref rNURBSUV.x, ref rNURBSUV.y);
            }


            return;
        } // IwBSSurfOfRevolution::ConvertUVFromSTEPToNURBS()




        public override void ConvertUVFromNURBSToSTEP(IwVector2d crNURBSUV, out IwVector2d rSTEPUV) {
            rSTEPUV = default;
            IwExtent2d nurbs_domain = NaturalUVDomain;
            // The linear domain map is only the initial guess; it is kept as the answer only when
            // the polar conversion reports an exact iso parameter.
            nurbs_domain.Point2dMapToDomain(crNURBSUV, m_vAnalUVDomain, SwapUVFlag, ref rSTEPUV);


            IwVector2d vCrNURBSUV = crNURBSUV;
            if (SwapUVFlag) {
                // The polar and curve conversions expect (angle, generator) order, so swapped
                // input is brought back to that order first.
                IwMath.Swap(ref vCrNURBSUV.x, ref vCrNURBSUV.y);
            }


            bool bIsIsoParam = false;
            if (HavePolarConversion()) {
                m_vPolarConverter.ConvertToPolarParameter(vCrNURBSUV.x,
                       out rSTEPUV.x, out bIsIsoParam);         //Udir
                m_pGenCurve.ConvertTFromNURBSToSTEP(vCrNURBSUV.y, out rSTEPUV.y);    //Vdir
            }

            // Do surface level inversion if param conversion could not inverse
            if (!bIsIsoParam) {
                IwVector2d vTempSTEPUV = rSTEPUV;
                // A wrapper surface evaluated in STEP parameters is solved in its own domain, so
                // the solver output is already a STEP pair.
                IwSTEPSurface pSTEPSurface = new IwSTEPSurface(this, false);
                IwVector3d sTest;
                this.EvaluatePoint(crNURBSUV, out sTest);
                bool bSolved;
                IwSolution sln = default;
                pSTEPSurface.LocalPointSolve(pSTEPSurface.NaturalUVDomain,
                      IwSolverOperationType.Intersect,
                      sTest, vTempSTEPUV, out bSolved, ref sln);
                if (!bSolved) {
                    IwAssert.Fails();
                }
                rSTEPUV.x = sln.m_vStart[0];
                rSTEPUV.y = sln.m_vStart[1];
                return;
            }
        }

        public override bool DropPointFast(
            IwExtent2d crUVDomain,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            IwVector3d? cpOptInteriorPointingVector,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions) {
            // Always reports that no fast drop is available, so callers fall back to the general
            // point solver.
            return (false);
        }

        /// <summary>
        /// Evaluates a surface through STEP parameters.
        /// </summary>
        /// <param name="crUV">Parameter</param>
        /// <param name="lHighestUDeriv">Highest u derivative</param>
        /// <param name="lHighestVDeriv">Highest v derivative</param>
        /// <param name="bUFromLeft">Parameter side in u direction</param>
        /// <param name="bVFromLeft">Parameter side in v direction</param>
        /// <param name="bOnlyUpperHalf">only Upper Half</param>
        /// <param name="aDerivatives">derivatives evaluated</param>
        public override void EvaluateSTEP(IwVector2d crUV,
                int lHighestUDeriv,
                int lHighestVDeriv,
                bool bUFromLeft,
                bool bVFromLeft,
                bool bOnlyUpperHalf,
                IwVector3d[,] aDerivatives) {

            IwVector2d vUV = crUV;
            if (!m_vAnalUVDomain.ContainsPoint2d(vUV)) {
                // Parameters outside the domain are clamped, so an angle of 370 on a 0 to 360
                // surface is evaluated at 360 rather than extrapolated.
                vUV = m_vAnalUVDomain.ClampPoint2d(vUV);
            }
            EvaluateSTEPPoint(vUV, out aDerivatives[0, 0]);
            IwVector3d zAxis = m_vPosition.ZAxis;
            if (InsideOutFlag) {
                zAxis = -zAxis;
            }


            if (lHighestVDeriv > 0) {
                IwVector3d[] sTempP = new IwVector3d[2];
                m_pGenCurve.EvaluateSTEP(vUV.y, 1, true, sTempP);
                // The V derivative is the generator tangent rotated by the same angle as the
                // point, because rotation is linear and commutes with differentiation along the
                // generator.
                aDerivatives[0, 1] = sTempP[1];
                IwAxis2Placement sTransform = new IwAxis2Placement(false);
                sTransform.RotateAboutAxisDegrees(vUV.x, zAxis);
                sTransform.TransformVector(aDerivatives[0, 1], out aDerivatives[0, 1]);
            }

            if (lHighestUDeriv > 0) {
                IwVector3d vPointOnAxis = m_vPosition.Origin;
                IwGeometryUtilities.LinePointDistance(vPointOnAxis, zAxis,
                    aDerivatives[0, 0], out double lineDist);

                // On the axis the angular derivative is zero, and higher entries of aDerivatives
                // are left as the caller supplied them.
                if (lineDist < 1e-12) // the point is on the pole
                {
                    aDerivatives[1, 0] = new IwVector3d(0.0, 0.0, 0.0);
                    return;
                }
                IwVector3d vXAxis = m_vPosition.XAxis;
                IwVector3d vYAxis = m_vPosition.YAxis;

                double dThetaInRads = IwMath.DegreesToRadians(vUV.x);
                // The U derivative is radius times the unit tangent of the circle, then scaled by
                // pi/180 because U is in degrees; for radius 2 this gives about 0.0349 per degree.
                IwVector3d vRadialDirection = lineDist * (-System.Math.Sin(dThetaInRads) * vXAxis
                                                + System.Math.Cos(dThetaInRads) * vYAxis);
                aDerivatives[1, 0] = vRadialDirection * System.Math.PI / 180.0;
            }
        }

        public override void EvaluateSTEPPoint(IwVector2d crUV, out IwVector3d rPoint) {
            IwVector3d vUV = (IwVector3d)crUV;

            if (!m_vAnalUVDomain.ContainsPoint2d(crUV))
                vUV = (IwVector3d)m_vAnalUVDomain.ClampPoint2d(crUV);

            IwVector3d vPointOnGen = default;
            m_pGenCurve.EvaluateSTEP(vUV.y, 0, true, ref vPointOnGen);
            
            IwVector3d vOrigin = m_vPosition.Origin;
            IwVector3d vZAxis = m_vPosition.ZAxis;
            if (InsideOutFlag) {
                vZAxis = -vZAxis;
            }

            IwVector3d vAxisToPoint = vPointOnGen - vOrigin;

            // The angle uses crUV.x, not the clamped value, so an out-of-range angle still rotates
            // beyond the domain even though V is clamped.
            double dTheta = crUV.x * System.Math.PI / 180.0;

            double dCosTheta = System.Math.Cos(dTheta);
            double dSinTheta = System.Math.Sin(dTheta); // assuming ccw angle

            IwVector3d vCrossVectors = vZAxis * vAxisToPoint;

            // Rodrigues' rotation of the vector from the origin about the unit Z axis by theta; at
            // theta 0 it returns the generator point unchanged.
            rPoint = vOrigin + vAxisToPoint * dCosTheta + vZAxis.Dot(vAxisToPoint) * vZAxis * (1.0 - dCosTheta)
                + vCrossVectors * dSinTheta;
        } // IwBSSurfOfRevolution::EvaluateSTEPPoint() const



        public override void GlobalPointSolveSTEP(
            IwExtent2d crAnalUVDomain,
            IwSolverOperationType eSolverOperation,
            IwVector3d crTestPoint,
            double dDistanceTolerance,
            double? cpdOptTargetDistance,
            IwSolutionRequestedType eSolutionRequested,
            IwSolutionArray rSolutions) {

            IwAssert.IsTrue(eSolverOperation == IwSolverOperationType.Minimize ||
                         eSolverOperation == IwSolverOperationType.Maximize ||
                         eSolverOperation == IwSolverOperationType.Normalize ||
                         eSolverOperation == IwSolverOperationType.Intersect);
            // This changes the surface's own domain and rebuilds its NURBS before solving, so the
            // call has a lasting side effect on this object.
            this.AdjustSTEPUVDomain(crAnalUVDomain);
            IwExtent2d sNaturalDomain = NaturalUVDomain;
            GlobalPointSolve(sNaturalDomain, eSolverOperation, crTestPoint,
                     dDistanceTolerance, cpdOptTargetDistance, eSolutionRequested, rSolutions);

            if (rSolutions.Size == 0) {
                return;
            }
            IwVector2d vTemp = crAnalUVDomain.DiagonalVector;
            // Duplicate solutions are matched within 1e-4 times one plus the domain diagonal; for
            // a 360 by 1 domain that is about 0.036.
            double dDuplicationTol = 9.999999999999999e-05 * (1.0 + vTemp.x + vTemp.y);
            int lNumCornerSolutions = 0;
            int lNumRhoSeamSolutions = 0;
            for (int ii = 0; ii < rSolutions.Size; ii++) {
                IwVector3d sSlnPt = default;
                IwSolution sln = rSolutions[ii];
                IwVector2d sAnalUV = new IwVector2d(sln.m_vStart[0], sln.m_vStart[1]);


                // Solutions come back in NURBS parameters and are re-expressed in STEP parameters
                // by evaluating the 3D point and inverting it.
                EvaluatePoint(sAnalUV, out sSlnPt);
                STEPInversion(crAnalUVDomain, sSlnPt, dDistanceTolerance,
                          out IwVector2d sSTEPUV, out IwLocationType eLocationType);

                sln.m_vStart[0] = sSTEPUV.x;
                sln.m_vStart[1] = sSTEPUV.y;
                rSolutions[ii] = sln;


                if (eLocationType == IwLocationType.Interior) {
                    continue;
                }

                if (eLocationType == IwLocationType.USeam) {
                    ++lNumCornerSolutions;
                }
                else if (eLocationType == IwLocationType.UVSeam) {
                    ++lNumRhoSeamSolutions;
                }
                // Each boundary solution is compared only with earlier ones; a near duplicate is
                // moved to the opposite seam so the pair covers both sides of the seam instead of
                // repeating a point.
                for (int ii_1 = 0; ii_1 < ii; ii_1++) {

                    IwSolution aux = rSolutions[ii_1];

                    IwVector2d prev_sln = new IwVector2d(aux.m_vStart[0], aux.m_vStart[1]);

                    if (sSTEPUV.DistanceBetween(prev_sln) > dDuplicationTol) {
                        continue;
                    }

                    switch (eLocationType) {
                        case IwLocationType.USeam:
                            sln.m_vStart[0] = 360;
                            break;
                        case IwLocationType.VSeam:
                            sln.m_vStart[1] = crAnalUVDomain.Max.y;
                            break;
                        case IwLocationType.UVSeam:
                            if (lNumRhoSeamSolutions > 2) {
                                sln.m_vStart[0] = 360;
                            }


                            // Only every second UV-seam duplicate has its generator parameter
                            // moved to the upper end.
                            if (lNumRhoSeamSolutions % 2 != 0) {
                                continue;
                            }
                            sln.m_vStart[1] = crAnalUVDomain.Max.y;
                            break;
                        case IwLocationType.Pole:
                            if (lNumCornerSolutions == 2) {
                                sln.m_vStart[0] = crAnalUVDomain.Max.x;
                            }
                            else if (lNumCornerSolutions > 2) {
                                // Pole duplicates are spread evenly across the angular range; with
                                // five solutions and a 360-degree range the step is 90 degrees.
                                double wide = vTemp.x / (rSolutions.Size - 1);
                                sln.m_vStart[0] = crAnalUVDomain.Min.x + wide * (lNumCornerSolutions - 2);
                            }
                            break;
                    }
                }
                rSolutions[ii] = sln;
            }
            return;
        }

        public override void GlobalSurfaceIntersect(IwExtent2d crUVDomain,
            IwSurface crOtherSurface, IwExtent2d crOtherUVDomain,
            bool[] bUseSurfaceEdges, double? pdOpt3DApproximationTol,
            double? pdOptAngleTolRadians, IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations) {

            bool bNeedsMoreIntersections = true;
            // Special cases are tried first for a few analytic surface types; any of them can set
            // bNeedsMoreIntersections to hand the work to the general B-spline intersector.
            if (crOtherSurface is IwBSPlane) {
                IntersectWithPlane(crUVDomain, (IwBSPlane)crOtherSurface,
                       crOtherUVDomain, bUseSurfaceEdges,
                       pdOpt3DApproximationTol,
                       pdOptAngleTolRadians,
                       out bNeedsMoreIntersections,
                       pOpt3DCurves, pOptSurface1UVCurves, pOptSurface2UVCurves,
                       pOptCurveTypes, pOptDeviations);
            }
            else if (crOtherSurface is IwBSSphere) {
                IntersectWithSphere(crUVDomain, (IwBSSphere)crOtherSurface,
                       crOtherUVDomain, bUseSurfaceEdges,
                       pdOpt3DApproximationTol,
                       pdOptAngleTolRadians,
                       out bNeedsMoreIntersections,
                       pOpt3DCurves, pOptSurface1UVCurves,
                       pOptSurface2UVCurves, pOptCurveTypes,
                       pOptDeviations);
            }
            else if (crOtherSurface is IwBSCone) {
                IntersectWithCone(crUVDomain, (IwBSCone)crOtherSurface,
                       crOtherUVDomain, bUseSurfaceEdges,
                       pdOpt3DApproximationTol, pdOptAngleTolRadians,
                       out bNeedsMoreIntersections, pOpt3DCurves,
                       pOptSurface1UVCurves, pOptSurface2UVCurves,
                       pOptCurveTypes, pOptDeviations);
            }
            else if (crOtherSurface is IwBSSurfOfRevolution) {
                IntersectWithSurfOfRevolution(crUVDomain,
                    (IwBSSurfOfRevolution)crOtherSurface,
                    crOtherUVDomain, bUseSurfaceEdges,
                    pdOpt3DApproximationTol, pdOptAngleTolRadians,
                    out bNeedsMoreIntersections, pOpt3DCurves,
                    pOptSurface1UVCurves, pOptSurface2UVCurves,
                    pOptCurveTypes, pOptDeviations);
            }

            if (bNeedsMoreIntersections) {
                base.GlobalSurfaceIntersect(crUVDomain, crOtherSurface, crOtherUVDomain,
                       bUseSurfaceEdges,
                       pdOpt3DApproximationTol,
                       pdOptAngleTolRadians,
                       pOpt3DCurves,
                       pOptSurface1UVCurves,
                       pOptSurface2UVCurves,
                       pOptCurveTypes,
                       pOptDeviations);
            }
        } // IwBSSurfOfRevolution::GlobalSurfaceIntersect



        //------------------------------------------------------------------
        // Name: IntersectWithPlane
        //
        // Purpose:  Plane intersects an IwBSSurfOfRevolution.
        // 
        // Inputs:
        //     crUVDomain           - Domain of the current surface (not required)
        //     crPlane              - Other surface param is Plane
        //     crPlaneUVDomain      - UV Domain of the other plane (not required)
        //     bUseSurfaceEdges     - Flags noting which surface is on the boundary (not required for this class)
        //     pdOpt3DApproximationTol - Not required for this class
        //     pdOptAngleTolRadians - Not required for this class
        //     pOpt3DCurves         - Optional 3D curves in global space
        //     pOptSurface1UVCurves - Optional 2D curves
        //     pOptSurface2UVCurves - Optional 2D curves
        //     pOptCurveTypes       - Optional curve types
        //     pOptDeviations       - Optional deviation measures
        //
        // Outputs:
        //     rbNeedsMoreIntersections - Whether this surface can intersect with Plane
        // Notes:
        //     This function can handle only few cases.
        //------------------------------------------------------------------
        public override void
        IntersectWithPlane(IwExtent2d crUVDomain,
                    IwBSPlane crPlane,
                    IwExtent2d crPlaneUVDomain,
                    bool[] bUseSurfaceEdges,
                    double? pdOpt3DApproximationTol,
                    double? pdOptAngleTolRadians,
                    out bool rbNeedsMoreIntersections,
                    IwTArray<IwCurve> pOpt3DCurves,
                    IwTArray<IwCurve> pOptSurface1UVCurves,
                    IwTArray<IwCurve> pOptSurface2UVCurves,
                    IwTArray<IwTsectCurveType> pOptCurveTypes,
                    IwTArray<double> pOptDeviations) {

            rbNeedsMoreIntersections = false;

            if (pOpt3DCurves != null) {
                pOpt3DCurves.ReSet();
            }

            if (pOptSurface1UVCurves != null) {
                pOptSurface1UVCurves.ReSet();
            }

            if (pOptSurface2UVCurves != null) {
                pOptSurface2UVCurves.ReSet();
            }

            if (pOptCurveTypes != null) {
                pOptCurveTypes.ReSet();
            }

            if (pOptDeviations != null) {
                pOptDeviations.ReSet();
            }

            // The closed-form cases below need the generator to lie in a plane through the axis;
            // otherwise the general intersector is used.
            if (!m_bPlanarGenerator) {
                rbNeedsMoreIntersections = true;
                return;
            }

            IwVector3d vNormal;
            IwVector3d vPointOnPlane;
            IwVector3d vZAxis;

            vNormal = crPlane.Position.ZAxis;
            vPointOnPlane = crPlane.Position.Origin;
            vZAxis = m_vPosition.ZAxis;

            double tol = 1e-6;

            // A plane containing the axis cuts the surface along rotated copies of the generator.
            if (vZAxis.IsPerpendicularTo(vNormal, tol)) {

                IwVector3d vPointOnAxis = m_vPosition.Origin - vPointOnPlane;
                double dProjectionToPlane = vPointOnAxis.Dot(vNormal);

                double dTol = 1e-10 * (1.0 + vPointOnPlane.MaxDimension);

                // A plane parallel to the axis but not containing it gives non-generator curves,
                // left to the general intersector.
                if (System.Math.Abs(dProjectionToPlane) > dTol) {
                    rbNeedsMoreIntersections = true;
                    return;
                }

                double startAngleRad = StartAngleInDegrees * System.Math.PI / 180.0;
                double endAngleRad = EndAngleInDegrees * System.Math.PI / 180.0;

                // The cross product of the axis and the plane normal lies in the plane and is
                // perpendicular to the axis, so it and its negation give the two half-planes where
                // generator copies lie.
                IwVector3d vTemp = vZAxis * vNormal;

                double dAngleBetweenXAxisAndPlaneNormal;
                vZAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, vTemp, out dAngleBetweenXAxisAndPlaneNormal);

                // The counter-clockwise angle is brought into 0 to 2 pi so it can be compared with
                // the surface's start and end angles.
                if (dAngleBetweenXAxisAndPlaneNormal < 0.0) {
                    dAngleBetweenXAxisAndPlaneNormal = 2.0 * System.Math.PI + dAngleBetweenXAxisAndPlaneNormal;
                }
                if ((dAngleBetweenXAxisAndPlaneNormal > startAngleRad - tol) && (dAngleBetweenXAxisAndPlaneNormal < endAngleRad + tol)) {
                    IwCurve pDirectrix;
                    m_pGenCurve.Copy(out pDirectrix);
                    IwAxis2Placement sTransf = new IwAxis2Placement(false);
                    sTransf.Translate(-m_vPosition.Origin);
                    // The rotation is relative to the start angle, consistent with the generator
                    // being stored at the start angle.
                    sTransf.RotateAboutAxisDegrees(IwMath.RadiansToDegrees(dAngleBetweenXAxisAndPlaneNormal - startAngleRad),
                        m_vPosition.ZAxis);
                    sTransf.Translate(m_vPosition.Origin);

                    pDirectrix.Transform(sTransf);
                    if (pOpt3DCurves != null) {
                        pOpt3DCurves.Add(pDirectrix);
                    }
                }

                vZAxis.CCWAngleBetweenInRadians(m_vPosition.XAxis, -vTemp, out dAngleBetweenXAxisAndPlaneNormal);

                if (dAngleBetweenXAxisAndPlaneNormal < 0.0) {
                    dAngleBetweenXAxisAndPlaneNormal = 2.0 * System.Math.PI + dAngleBetweenXAxisAndPlaneNormal;
                }
                if ((dAngleBetweenXAxisAndPlaneNormal > startAngleRad - tol) && (dAngleBetweenXAxisAndPlaneNormal < endAngleRad + tol)) {

                    IwCurve pDirectrix2;
                    m_pGenCurve.Copy(out pDirectrix2);
                    IwAxis2Placement sTransf = new IwAxis2Placement(false);
                    sTransf.Translate(-m_vPosition.Origin);
                    sTransf.RotateAboutAxisDegrees(IwMath.RadiansToDegrees(dAngleBetweenXAxisAndPlaneNormal - startAngleRad),
                        m_vPosition.ZAxis);
                    sTransf.Translate(m_vPosition.Origin);
                    pDirectrix2.Transform(sTransf);
                    if (pOpt3DCurves != null) {
                        pOpt3DCurves.Add(pDirectrix2);
                    }
                }
            }
            else if (vZAxis.IsParallelTo(vNormal, tol)) {

                IwVector3d[] a_pOut = new IwVector3d[3];
                double dWhereIntersects;
                IwSrfParamType eParamDir = IwSrfParamType.VDirection;

                if (SwapUVFlag) {
                    eParamDir = IwSrfParamType.UDirection;
                }

                IwSolutionArray a_pSols = IwSolutionArray.RecycleSolution();
                try {

                    double dPreInver = -vPointOnPlane.Dot(vNormal);

                    IwExtent1d sGenCurveDomain = m_pGenCurve.NaturalInterval;

                    // Plane crossings of the generator are found with a tolerance of 1e-5, with
                    // dPreInver as the plane's constant term.
                    m_pGenCurve.GlobalPropertyAnalysis(sGenCurveDomain, IwCurvePropertyType.PlaneIntersection, dPreInver, vNormal, 1e-5, a_pSols);


                    bool bGenCurveIsClosed = m_pGenCurve.IsClosed(sGenCurveDomain);

                    for (int ii = 0; ii < a_pSols.Size; ii++) {
                        a_pOut[0] = new IwVector3d(default, default, default);
                        a_pOut[1] = new IwVector3d(default, default, default);
                        a_pOut[2] = new IwVector3d(default, default, default);

                        IwCurve pResultPlanarCurveFromParallel = null;
                        IwSolution aux = a_pSols[ii];
                        dWhereIntersects = aux.m_vStart[0];
                        m_pGenCurve.Evaluate(dWhereIntersects, 2, true, a_pOut);

                        // A generator tangent to the plane with negligible curvature suggests a
                        // whole straight segment in the plane, meaning a planar region, which this
                        // method does not handle.
                        if (a_pOut[1].IsPerpendicularTo(vNormal, tol)) {
                            if (a_pOut[2].Length() < 1.0e-6) {
                                // The early exit discards the circles already found.
                                if (pOpt3DCurves != null)
                                    pOpt3DCurves.ReSet();
                                rbNeedsMoreIntersections = true;
                                return;
                            }
                        }

                        if (bGenCurveIsClosed) {
                            // On a closed generator the end parameter repeats the start point, so
                            // skipping it avoids adding the same circle twice.
                            if (IwMath.AreSame(dWhereIntersects, sGenCurveDomain.Max)) {
                                continue;
                            }
                        }


                        CreateIsoParametricCurve(eParamDir, dWhereIntersects,
                                0.0, out pResultPlanarCurveFromParallel);

                        if (pOpt3DCurves != null && pResultPlanarCurveFromParallel != null) {
                            pOpt3DCurves.Add(pResultPlanarCurveFromParallel);
                        }
                    }
                }
                finally {
                    IwSolutionArray.RecycleSolution(a_pSols);
                }
            }
            else {
                rbNeedsMoreIntersections = true;
                return;
            }

            // The UV curves are not computed; one null and one zero deviation per 3D curve keep
            // the parallel output arrays the same length.
            for (int ii = 0; pOpt3DCurves != null && ii < pOpt3DCurves.Size; ii++) {

                //
                // Add in the curves in the UV space
                if (pOptSurface1UVCurves != null) {
                    pOptSurface1UVCurves.Add(null);
                }
                if (pOptSurface2UVCurves != null) {
                    pOptSurface2UVCurves.Add(null);
                }
                if (pOptCurveTypes != null) {
                    pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                }
                if (pOptDeviations != null) {
                    pOptDeviations.Add(0.0);
                }
            }
        }

        public virtual void IntersectWithCone(IwExtent2d crUVDomain,
            IwBSCone crCone,
            IwExtent2d crConeUVDomain,
            bool[] bUseSurfaceEdges,
            double? pdOpt3DApproximationTol,
            double? pdOptAngleTolRadians,
            out bool rbNeedsMoreIntersections,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations) {

            // Cones are handled as a surface of revolution with a straight generator.
            if (!m_bPlanarGenerator) {
                rbNeedsMoreIntersections = true;
                return;
            }
            IntersectWithSurfOfRevolution(crUVDomain,
                crCone, crConeUVDomain, bUseSurfaceEdges,
                pdOpt3DApproximationTol, pdOptAngleTolRadians,
                out rbNeedsMoreIntersections, pOpt3DCurves,
                pOptSurface1UVCurves, pOptSurface2UVCurves,
                pOptCurveTypes, pOptDeviations);
        }

        public virtual void IntersectWithSphere(IwExtent2d crUVDomain,

              IwBSSphere crSphere,
              IwExtent2d crSphereUVDomain,
              bool[] bUseSurfaceEdges,
              double? pdOpt3DApproximationTol,
              double? pdOptAngleTolRadians,
              out bool rbNeedsMoreIntersections,
              IwTArray<IwCurve> pOpt3DCurves,
              IwTArray<IwCurve> pOptSurface1UVCurves,
              IwTArray<IwCurve> pOptSurface2UVCurves,
              IwTArray<IwTsectCurveType> pOptCurveTypes,
              IwTArray<double> pOptDeviations) {

            rbNeedsMoreIntersections = true;

            if (!m_bPlanarGenerator) {
                rbNeedsMoreIntersections = true;
                return;
            }
            IntersectWithSurfOfRevolution(crUVDomain, crSphere,
                crSphereUVDomain, bUseSurfaceEdges,
                pdOpt3DApproximationTol, pdOptAngleTolRadians,
                out rbNeedsMoreIntersections, pOpt3DCurves,
                pOptSurface1UVCurves, pOptSurface2UVCurves,
                pOptCurveTypes, pOptDeviations);
        }

        public virtual void IntersectWithSurfOfRevolution(
            IwExtent2d crUVDomain,
            IwBSSurfOfRevolution crSurfOfRevolution,
            IwExtent2d crPlaneUVDomain,
            bool[] bUseSurfaceEdges,
            double? pdOpt3DApproximationTol,
            double? pdOptAngleTolRadians,
            out bool rbNeedsMoreIntersections,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations) {

            rbNeedsMoreIntersections = false;

            if (pOpt3DCurves != null) { pOpt3DCurves.ReSet(); }

            if (pOptSurface1UVCurves != null) { pOptSurface1UVCurves.ReSet(); }

            if (pOptSurface2UVCurves != null) { pOptSurface2UVCurves.ReSet(); }

            if (pOptCurveTypes != null) { pOptCurveTypes.ReSet(); }

            if (pOptDeviations != null) { pOptDeviations.ReSet(); }

            if (!m_bPlanarGenerator || !crSurfOfRevolution.m_bPlanarGenerator) {
                rbNeedsMoreIntersections = true;
                return;
            }

            // Intersecting a surface with itself gives the whole surface, which is left to the
            // general intersector.
            if (this == crSurfOfRevolution) {
                rbNeedsMoreIntersections = true;
                return;
            }

            var pOtherAxis = crSurfOfRevolution.Position;
            IwVector3d vOZAxis = pOtherAxis.Origin;
            IwVector3d sOZAxis = pOtherAxis.ZAxis;
            IwVector3d sOXAxis = pOtherAxis.XAxis;

            double dTol = 1e-6;

            var sMyAxis = Position;
            IwVector3d myZAxis = sMyAxis.ZAxis;
            IwVector3d myZAxisOrigin = sMyAxis.Origin;
            IwVector3d myXAxis = sMyAxis.XAxis;

            // Only coaxial pairs are solved here; their intersections are circles and shared
            // generator pieces.
            if (!myZAxis.IsParallelTo(sOZAxis, dTol)) {
                rbNeedsMoreIntersections = true;
                return;
            }

            double dSSITolerance = 0.0;

            IwExtent3d sBox;
            double dDistFromMyZAxisToOZAxis;

            if (pdOpt3DApproximationTol == null) {

                sBox = default;

                CalculateBoundingBox(crUVDomain, ref sBox);

                IwVector3d vDiagonal = sBox.DiagonalVector;

                // Without a supplied tolerance it is 1e-6 times one plus the bounding box
                // diagonal; a box with a 100-unit diagonal gives about 1e-4.
                dSSITolerance = 1e-6 * (1.0 + vDiagonal.Length());
            }
            else {
                dSSITolerance = pdOpt3DApproximationTol.Value;
            }

            IwGeometryUtilities.LinePointDistance(myZAxisOrigin, myZAxis,
                        vOZAxis, out dDistFromMyZAxisToOZAxis);


            // The axes are required to coincide within a hundredth of the intersection tolerance,
            // not merely be parallel.
            if (dDistFromMyZAxisToOZAxis > dSSITolerance / 100.0) {
                rbNeedsMoreIntersections = true;
                return;
            }

            bool bAngularDomainsIntersect;
            IwPeriodicExtentIntersectionType eIntersectionType;
            double[] angularIntersectionValues = new double[2];
            double[] otherAngularIntersectionValues = new double[2];
            IwPeriodicExtent1d sCommonAngularDomainOnThis = new IwPeriodicExtent1d(0.0);
            IwPeriodicExtent1d sCommonAngularDomainOnO = new IwPeriodicExtent1d(0.0);

            my_angular_domains_intersect(this, sOZAxis, sOXAxis,
               crSurfOfRevolution.StartAngleInDegrees,
               crSurfOfRevolution.EndAngleInDegrees,
               out bAngularDomainsIntersect, out eIntersectionType,
               ref sCommonAngularDomainOnThis, ref sCommonAngularDomainOnO,
               angularIntersectionValues, otherAngularIntersectionValues);

            // Angular ranges that do not overlap mean no intersection at all, so the general
            // intersector is not asked either.
            if (!bAngularDomainsIntersect) {
                rbNeedsMoreIntersections = false;
                return;
            }

            my_intersect_generators(this, crSurfOfRevolution,
                dSSITolerance, eIntersectionType,
                sCommonAngularDomainOnThis, sCommonAngularDomainOnO,
                angularIntersectionValues, otherAngularIntersectionValues,
                pOpt3DCurves, pOptCurveTypes);

            // The curve types come from my_intersect_generators, so only the UV curve and
            // deviation arrays are padded here; pOpt3DCurves must not be null.
            for (int ii = 0; ii < pOpt3DCurves.Size; ii++) {

                if (pOptSurface1UVCurves != null) {
                    pOptSurface1UVCurves.Add(null);
                }

                if (pOptSurface2UVCurves != null) {
                    pOptSurface2UVCurves.Add(null);
                }

                if (pOptDeviations != null) {
                    pOptDeviations.Add(0.0);
                }
            }
            return;
        }





        public override bool IsBounded() {
            return (m_pGenCurve.IsBounded);
        }




        //------------------------------------------------------------------
        // Name: IsNurbSurfaceSurfOfRevolution
        //
        // Purpose:
        //      Test whether "this" in SurfOfRevolution form.
        //      Set the Surf of REvolution surface pointed by
        //      prpSurfOfRevolution if "this" surface is presented
        //      in Surf of Revolution form.
        //
        // Inputs:
        //      dToleranceScale - User specified tolerance scale
        //
        // Outputs:
        //      rpSurfOfRevolution - Surf of Rev surface represented
        //      by the NURBS surface
        //
        // Returns:
        //      true if yes,false if no.
        //
        //------------------------------------------------------------------
        public static bool IsNurbSurfaceSurfOfRevolution(IwBSplineSurface pNurbSurface, out IwBSSurfOfRevolution rpSurfOfRevolution, double dToleranceScale) {
            rpSurfOfRevolution = null;

            // Sanity check: Are there 2 rational directrices?
            IwBSplineSurface pCurrentSurface = pNurbSurface;

            int lUDegree = pCurrentSurface.GetDegree(IwSrfParamType.UDirection);
            int lVDegree = pCurrentSurface.GetDegree(IwSrfParamType.VDirection);

            // A revolved NURBS has a rational degree-2 (circular) direction; a surface lacking
            // both is rejected at once.
            if ((lUDegree != 2 && lVDegree != 2) || !pCurrentSurface.IsRational()) {
                return false;
            }

            // At this point we know that there are 1 or 2 circular directrices.
            // If there is any circular directrix set up the logic to find it by
            // assigning its parameter direction to eTestDir.
            // 
            // 
            IwSrfParamType eTestDir = IwSrfParamType.VDirection;
            // With both directions of degree 2 each is tried in turn as the circular direction,
            // starting with the U degree direction.
            int lNumDirectrices = 0;

            if (lUDegree == 2) {
                ++lNumDirectrices;
                eTestDir = IwSrfParamType.VDirection;
            }

            if (lVDegree == 2) {
                if (lNumDirectrices == 0) {
                    eTestDir = IwSrfParamType.UDirection;
                }
                ++lNumDirectrices;
            }

            // Tolerances
            //
            IwExtent2d sNaturalDomain = pCurrentSurface.NaturalUVDomain;

            IwVector3d vStartUVPoint = default;
            IwVector3d vEndUVPoint = default;
            pCurrentSurface.EvaluatePoint(sNaturalDomain.Min, out vStartUVPoint);
            pCurrentSurface.EvaluatePoint(sNaturalDomain.Max, out vEndUVPoint);
            // Tolerances scale with dToleranceScale, so a caller can retry with looser values; at
            // scale 1 and points around 100 the coincidence tolerance is about 2e-8.
            double dCoincidenceTol = dToleranceScale * 100.0 * 1e-12 * (1.0 + vStartUVPoint.MaxDimension + vEndUVPoint.MaxDimension);
            double dAngleTol = 1e-6 * dToleranceScale;

            // Perform a quantitative test that we do have an surface of revolution.
            // This is an exhaustive test that quite rigorously determines if the 
            // surface compares to an appropriate surface of revolution. Test either
            // both directions, or just one of the directions which is known to be the
            // circular directrix. Illustration of the test:
            // 
            // 
            //                                +
            //                           o         o
            //                      o                    o     .
            //                    o                         o   .
            //                  o                             o .
            //                 o                               o........
            //                 o                               o 
            //                  o                             o 
            //                    o                          o
            //                      o                     o  
            //                          o             o 
            //                             o       o
            //                               .o.o.
            //
            // Here the curve drawn in 'o' characters is a directrix of the surface
            // tested for surface of revolution. The vertical direction is a generator
            // curve. The "dot" curve is the axis of the surface of revolution, and all
            // the rotations of the generator curve are symmetric with respect to the axis.

            for (int lIndex = 0; lIndex < lNumDirectrices; ++lIndex) {
                bool bFailed = false;
                IwCurve pCurrentDirectrix = null;
                IwAxis2Placement sDircAxis = new IwAxis2Placement(false);
                IwAxis2Placement sIsoAxis = new IwAxis2Placement(false);

                double dDircRadius;
                double dDircStart = 0.0;
                double dDircEnd = 0.0;

                IwTArray<double> a_dKnots = new IwTArray<double>();
                a_dKnots.ReSet();

                // On the second pass the test direction flips, so both candidate circular
                // directions are checked.
                if (lIndex == 1) {
                    //Inverting eTestDir
                    eTestDir = eTestDir == IwSrfParamType.UDirection ? IwSrfParamType.VDirection : IwSrfParamType.UDirection;
                }

                // We need to test that some intervening curve on each iso parameter curve
                // will match well with the known directrix.
                // Use the unique knots to do this.

                pCurrentSurface.GetKnots(eTestDir, a_dKnots);
                for (int lIsoCTestIndex = 0; lIsoCTestIndex < a_dKnots.Size; lIsoCTestIndex++) {
                    pCurrentSurface.CreateIsoParametricCurve(eTestDir, a_dKnots[lIsoCTestIndex], 0.0, out pCurrentDirectrix);

                    if (pCurrentDirectrix.IsDegenerate(dCoincidenceTol)) {
                        continue;
                    }
                    if (!pCurrentDirectrix.IsArc(5, dCoincidenceTol, ref sDircAxis, out dDircRadius, out dDircStart, out dDircEnd)
                        || dDircEnd - dDircStart < 5.0) {
                        bFailed = true;
                        break;
                    }
                }

                if (bFailed) {
                    continue;
                }
                // The axis of the last accepted arc is the reference that every later iso curve
                // must match.
                IwVector3d vAxisNormal = sDircAxis.XAxis;
                IwVector3d vAxisDirection = sDircAxis.ZAxis;
                IwVector3d vAxisPoint = sDircAxis.Origin;

                // Search across all the iso curves in eTestDir to see that 
                // the directrices match as expected.
                for (int lIsoCTestIndex = 1; lIsoCTestIndex < a_dKnots.Size; lIsoCTestIndex++) {

                    // Search across iso curves between two knots on the 
                    // circular directrix curve, i.e. on the visible portion
                    // of the surface of revolution.
                    const int MAX_DIVISIONS = 3;
                    // Each knot span is sampled at three points, with the last one set exactly on
                    // the knot to avoid rounding drift.
                    double dTotalParamSpan = (a_dKnots[lIsoCTestIndex] - a_dKnots[lIsoCTestIndex - 1]) / MAX_DIVISIONS;
                    for (int lSubDivideIdx = 1; lSubDivideIdx <= MAX_DIVISIONS; lSubDivideIdx++) {
                        double dIntervalParam = a_dKnots[lIsoCTestIndex - 1] + dTotalParamSpan * lSubDivideIdx;

                        // Last iteration take care for precision issues
                        if (lSubDivideIdx == MAX_DIVISIONS) {
                            dIntervalParam = a_dKnots[lIsoCTestIndex];
                        }
                        pCurrentSurface.CreateIsoParametricCurve(eTestDir, dIntervalParam,
                              0.0, out pCurrentDirectrix);

                        // Uninteresting case, skip.
                        if (pCurrentDirectrix.IsDegenerate(dCoincidenceTol)) {
                            continue;
                        }

                        if (!pCurrentDirectrix.IsArc(5, dCoincidenceTol, ref sIsoAxis, out dDircRadius, out double dIsoStart, out double dIsoEnd)) {
                            bFailed = true;
                            break;
                        }

                        // Each sampled arc must share the reference start direction and start and
                        // end angles, or it is not the same rotation.
                        vAxisNormal.AngleBetweenInRadians(sIsoAxis.XAxis, out double dTempAngleInRads);

                        if (Math.Abs(dTempAngleInRads) > dAngleTol) {
                            bFailed = true;
                            break;
                        }

                        if (Math.Abs(dIsoStart - dDircStart) > dAngleTol ||
                            Math.Abs(dIsoEnd - dDircEnd) > dAngleTol) {
                            bFailed = true;
                            break;
                        }

                        IwVector3d vVectorTowardsAxis = sIsoAxis.Origin - vAxisPoint;

                        if (vVectorTowardsAxis.LengthSquared() > (1e-6 * 1e-6)) {
                            // Arc centres may differ only along the axis; a centre offset sideways
                            // beyond the coincidence tolerance means the circles are not coaxial.
                            if (!vAxisDirection.IsParallelTo(vVectorTowardsAxis, dAngleTol)) {
                                // An approximation has been used that is too coarse. Only
                                // handle the exact surface
                                if (vVectorTowardsAxis.Length() > dCoincidenceTol) {
                                    bFailed = true;
                                    break;
                                }
                            }
                        }
                    } // dIndex

                    if (bFailed) {
                        break;
                    }
                } // dUIndex

                if (!bFailed) {
                    // Make sure the other NURBS parameter (iso param curve
                    // perpendicular to the known directrix) matches
                    // the expectation of being a generator curve
                    bool bSwapUV = false;
                    IwSrfParamType eOTestDir;

                    if (eTestDir == IwSrfParamType.VDirection) {
                        eOTestDir = IwSrfParamType.UDirection;
                    }
                    else {
                        eOTestDir = IwSrfParamType.VDirection;
                        // When the circles run along U the generator is the V direction, which is
                        // the swapped layout.
                        bSwapUV = true;
                    }

                    double[] adKnots2 = new double[3];
                    // The generator is taken at the first knot of the other direction, so it lies
                    // at the start angle of the arcs.
                    pCurrentSurface.GetKnotsExpert(eOTestDir, 0, 0, adKnots2);

                    double dKnot = adKnots2[0];
                    pCurrentSurface.CreateIsoParametricCurve(eOTestDir, dKnot, 0.0, out pCurrentDirectrix);

                    if (!pCurrentDirectrix.IsDegenerate(dCoincidenceTol)) {
                        IwVector3d vGenDirection = vAxisDirection * vAxisNormal;
                        IwExtent1d sGenDomain = pCurrentDirectrix.NaturalInterval;

                        IwExtent2d sSurfOfRevDomain = new IwExtent2d(new IwVector2d(dDircStart, sGenDomain.Min),
                            new IwVector2d(dDircEnd, sGenDomain.Max));


                        vAxisNormal.Unitize();
                        vGenDirection.Unitize();

                        // Create the surface of revolution. This class restructures the
                        // parameterization to be a canonical surface of revolution with the
                        // generator curve on the U parameter
                        rpSurfOfRevolution = new IwBSSurfOfRevolution(pCurrentDirectrix.GetNURBS(true), vAxisPoint, vAxisNormal, vGenDirection, sSurfOfRevDomain, bSwapUV);


                        if (rpSurfOfRevolution != null) {
                            // The existing NURBS is kept as the representation, so recognition
                            // does not change the geometry.
                            rpSurfOfRevolution.SetFromNurbs(new IwNurbsSurface(pCurrentSurface.NurbPointer));

                            // We use a middle knot value here; this is not very precise
                            // but should be sufficient for the tests done.
                            pCurrentSurface.CreateIsoParametricCurve(eTestDir, a_dKnots[1], 0.0, out pCurrentDirectrix);

                            // The polar converter is built from an interior iso arc so NURBS to
                            // angle conversion can be done in closed form later.
                            if (!rpSurfOfRevolution.m_vPolarConverter.IsPolarConversionPossible()) {
                                rpSurfOfRevolution.m_vPolarConverter.SetUpPolarConversion(pCurrentDirectrix.GetNURBS(true), sDircAxis);
                            }

                            // The recognised surface is registered as a copy of the source so
                            // listeners follow the replacement.
                            pCurrentSurface.Notify(IwNotifyOperation.CopyNotification, rpSurfOfRevolution, null);

                            return true;
                        }
                    }
                }
            }
            return false;
        }




        //------------------------------------------------------------------
        // Name: MakeNurb
        //
        // Purpose: 
        //     Make a Non-uniform Rational B-spline surface to represent 
        //   'this' surface of revolution.
        //
        // Input:
        //      None
        //
        //   Output: 
        //      None
        //
        // Returns: Nothing
        //
        // Notes: 
        //    This also sets the Nurb Surface of 'this' surface of revolution.
        //
        //------------------------------------------------------------------
        public override void MakeNurb() {
            IwVector2d sMin = m_vAnalUVDomain.Min;
            IwVector2d sMax = m_vAnalUVDomain.Max;
            IwExtent1d sENDomain = new IwExtent1d(sMin.x, sMax.x);
            IwExtent1d sNewENDomain = new IwExtent1d(sMin.y, sMax.y);
            IwExtent1d sGenCurveEN = m_pGenCurve.STEPInterval;

            IwCurve pCurveForSurfOfRev;
            // The NURBS is built from the generator rotated to the start angle and swept by the
            // span length, so a 30 to 120 degree domain revolves the rotated curve through 90
            // degrees.
            this.CreateGeneratorFromAngle(sENDomain.Min, out pCurveForSurfOfRev);

            // The curve interval is adjusted only when it differs from the V range; adjusting both
            // the stored and the rotated copy keeps them consistent.
            if (!sNewENDomain.IsContainedBy(sGenCurveEN) 
                || !sGenCurveEN.IsContainedBy(sNewENDomain)) {
                m_pGenCurve.AdjustSTEPInterval(sNewENDomain);
                pCurveForSurfOfRev.AdjustSTEPInterval(sNewENDomain);
            }


            // Create the nurb surface
            IwBSplineSurface pResult = null;
            IwBSplineSurface.CreateSurfOfRevolution(pCurveForSurfOfRev.GetNURBS(true),
                  m_vPosition.Origin, m_vPosition.ZAxis, sENDomain.Length, out pResult, SwapUVFlag);


            // The new NURBS replaces this surface's representation; the temporary pResult is only
            // a source of data.
            this.SetFromNurbs(new IwNurbsSurface(pResult.NurbPointer));


            return;
        }

        //*=====================================================================================
        // Name:        RotationAboutAxisZ
        // Purpose:     Creates a surface of revolution from the initial surface by additional rotating it
        //             about the revolution Z axis on certain degree.
        //
        // Inputs:     dAngleDeg - degrees on which the initial surface of revolution being rotated
        // Outputs:    rpNewSurf - created surface of revolution
        // Returns:    none
        //=====================================================================================
        public void RotationAboutAxisZ(double dAngleDeg, out IwBSSurfOfRevolution rpNewSurf) {
            IwCurve pNewCurve = null;
            this.CreateGeneratorFromAngle(dAngleDeg, out pNewCurve);

            IwAxis2Placement transfAngle = new IwAxis2Placement(false);
            transfAngle.RotateAboutAxisAtPointDegrees(dAngleDeg, m_vPosition.Origin, m_vPosition.ZAxis);
            IwAxis2Placement rotatedAxis = new IwAxis2Placement(false);
            // The placement is rotated with the generator so the new surface keeps the same
            // angular domain relative to its own X axis.
            m_vPosition.TransformAxis2Placement(transfAngle, ref rotatedAxis);


            rpNewSurf = new IwBSSurfOfRevolution(pNewCurve.GetNURBS(true),
           rotatedAxis.Origin, rotatedAxis.XAxis, rotatedAxis.YAxis,
           m_vAnalUVDomain, SwapUVFlag);

            // The returned surface gets a NURBS representation when this surface has one.
            if (NurbPointer != null) {
                rpNewSurf.MakeNurb();
            }
            return;
        }



        public override void SwapUV() {
            base.SwapUV();
            // An identity transform is applied so Transform re-recognises the swapped NURBS and
            // refreshes the revolution data to match it.
            IwAxis2Placement imaginary = new IwAxis2Placement(false);
            this.Transform(imaginary, null);
        }


        //------------------------------------------------------------------
        // Name:
        //  STEPInversion
        //
        // Purpose:
        //  Returns analytic UV Parameter and location for Point on surface.
        //
        // Inputs:
        //      crAnalDomain - domain on which drop point is desired
        //    crPointOnSurf - 3d point to perform the drop on.
        //    d3DTolerance - optional 3d distance tolerance, expressed as a radius.
        //    Desired solutions must lie inside this radius of crPointOnSurf
        //
        // Outputs:
        //  rdAnalUVParameter - Corresponding UV parameter for Input surface
        //    reLocation - Whether it is in interior or on boundary
        //
        // Returns:
        //      None
        //
        //------------------------------------------------------------------
        public override void STEPInversion(IwExtent2d crAnalDomain,
                   IwVector3d crPointOnSurf,
                   double d3DTolerance,
                   out IwVector2d rdAnalUVParameter,
                   out IwLocationType reLocation) {
            // Without a planar generator through the axis the closed-form inversion does not
            // apply, so the generic NURBS inversion is used and converted.
            if (!m_bPlanarGenerator) {
                base.STEPInversion(crAnalDomain, crPointOnSurf, d3DTolerance,
                      out IwVector2d vTemp, out reLocation);
                ConvertUVFromNURBSToSTEP(vTemp, out rdAnalUVParameter);
                return;
            }

            reLocation = IwLocationType.Interior;

            double[] adParam = new double[2];
            IwVector3d sTransformedPoint = default;
            TransformPointToStartPlane(crPointOnSurf, out sTransformedPoint,
                  out int elNumSolution, adParam);

            // Test Script should not call this function if point is not on the surface

            if (elNumSolution == 0) {
                IwAssert.Fails();
            }

            IwGeometryUtilities.LinePointDistance(m_vPosition.Origin,
                  m_vPosition.ZAxis,
                  crPointOnSurf, out double dDistFromAxis);

            rdAnalUVParameter.x = adParam[0];

            // When two angles are found the second is preferred unless it is at 360, so a seam
            // point reports the end angle only when the start would be 360.
            if (elNumSolution > 1 && adParam[1] < 359.999999999999) {
                rdAnalUVParameter.x = adParam[1];
            }

            // A point within tolerance of the axis is a pole, which takes precedence over the seam
            // classification.
            if (dDistFromAxis < d3DTolerance) {
                reLocation = IwLocationType.Pole;
            }
            else if (elNumSolution == 2) {
                reLocation = IwLocationType.USeam;
            }

            IwExtent1d sGenCurveEN = m_pGenCurve.STEPInterval;
            IwSolutionArray pSolns = IwSolutionArray.RecycleSolution();
            try {
                m_pGenCurve.GlobalPointSolveSTEP(sGenCurveEN,IwSolverOperationType.Intersect,
                      sTransformedPoint, d3DTolerance, null,
                      null, IwSolutionRequestedType.All, pSolns);

                //NOTE: must handle the solutions if want multiple possible V's

                if (pSolns.Size == 0) {
                    // Without an exact intersection the nearest generator parameter is used, so
                    // points slightly off the surface still get a V value.
                    rdAnalUVParameter.y = m_pGenCurve.ClosestPoint(sTransformedPoint);
                }
                else {
                    IwSolution sln = pSolns[0];
                    rdAnalUVParameter.y = sln.m_vStart[0];
                }

                // Only a closed generator with several hits on its seam yields a V seam, combined
                // with a U seam into a UV seam.
                if (pSolns.Size > 1) {
                    if (m_pGenCurve.IsClosed(sGenCurveEN, d3DTolerance)) {
                        if (sGenCurveEN.IsValueOnBoundary(rdAnalUVParameter.y)) {
                            if (reLocation == IwLocationType.Interior) {
                                reLocation = IwLocationType.VSeam;
                            }
                            else if (reLocation == IwLocationType.USeam) {
                                reLocation = IwLocationType.UVSeam;
                            }
                        }
                    }
                }
            }
            finally {
                IwSolutionArray.RecycleSolution(pSolns);
            }
        } // IwBSSurfOfRevolution::STEPInversion()

        public virtual void TransformPointToStartPlane(
            IwVector3d crPointToTransform,
            out IwVector3d rTransformedPoint,
            out int rlNumAngles,
            double[] adAnglesDeg) {


            IwVector3d vOrigin = m_vPosition.Origin;
            IwVector3d vZAxis = m_vPosition.ZAxis;

            // testing if point on the axis
            IwGeometryUtilities.LinePointDistance(m_vPosition.Origin,
                  vZAxis, crPointToTransform, out double dTestDist);

            double dTolerance = 1e-10 * (1.0 + crPointToTransform.MaxDimension);
            // A point on the axis matches every angle, so both ends of the angular range are
            // returned.
            if (dTestDist < dTolerance) {
                adAnglesDeg[0] = this.StartAngleInDegrees;
                adAnglesDeg[1] = this.EndAngleInDegrees;
                rTransformedPoint = crPointToTransform;
                rlNumAngles = 2;
                return;
            }


            IwVector3d vPointToAxis = crPointToTransform - vOrigin;

            IwVector3d vStartPlaneNormal = m_vPosition.XAxis;

            if (InsideOutFlag) {
                vZAxis = -vZAxis;
            }

            vZAxis.CCWAngleBetweenInRadians(vStartPlaneNormal, vPointToAxis, out double dAngleOfPointToStartPlane);

            if (dAngleOfPointToStartPlane < 0.0) {
                // Angles just below zero, within 10 degrees (0.1745 radians), can belong to the
                // start or, wrapped, to the end of the range, so up to two answers are produced.
                if (dAngleOfPointToStartPlane > -0.17453292519943295) {
                    double dAngleToStartPlaneInDegrees = Math.Abs(dAngleOfPointToStartPlane * 180.0 / System.Math.PI);

                    rlNumAngles = 0;
                    if (this.StartAngleInDegrees + dAngleToStartPlaneInDegrees < 10.0) {
                        adAnglesDeg[rlNumAngles] = this.StartAngleInDegrees;
                        rlNumAngles++;
                    }

                    if (360.0 - dAngleToStartPlaneInDegrees - this.EndAngleInDegrees < 10.0) {
                        adAnglesDeg[rlNumAngles] = Math.Min(180 * (2.0 * System.Math.PI + dAngleOfPointToStartPlane)
                                                                / System.Math.PI, this.EndAngleInDegrees);
                        rlNumAngles++;
                    }
                }
                else {
                    rlNumAngles = 1;
                    adAnglesDeg[0] = (180.0 * (2.0 * System.Math.PI + dAngleOfPointToStartPlane)) / System.Math.PI;
                }
            }
            else {
                double theta = (dAngleOfPointToStartPlane * 180.0 / System.Math.PI);

                // Positive angles under 10 degrees can also be near a start angle above them or an
                // end angle close to 360.
                if (Math.Abs(theta) < 10.0) {
                    rlNumAngles = 0;
                    if (this.StartAngleInDegrees < theta) {
                        rlNumAngles = 1;
                        adAnglesDeg[0] = theta;
                    }
                    else if (this.StartAngleInDegrees - theta < 10.0) {
                        rlNumAngles = 1;
                        adAnglesDeg[0] = this.StartAngleInDegrees;
                    }

                    if (this.EndAngleInDegrees > theta + 270.0) {
                        if (360.0 - this.EndAngleInDegrees + theta < 10.0) {
                            adAnglesDeg[rlNumAngles] = this.EndAngleInDegrees;
                            rlNumAngles++;
                        }
                    }
                }
                else {
                    rlNumAngles = 1;
                    adAnglesDeg[0] = theta;
                }
            }

            IwExtent1d sMyAngularDomain = new IwExtent1d(StartAngleInDegrees, EndAngleInDegrees);
            IwExtent1d sMyAngularDomainExpanded = sMyAngularDomain;
            // Angles are accepted only within 10 degrees outside the domain and then clamped onto
            // it, so 365 on a 0 to 360 surface becomes 360.
            sMyAngularDomainExpanded.ExpandAbsolute(10.0);

            if (rlNumAngles == 2) {
                if (!sMyAngularDomainExpanded.ContainsValue(adAnglesDeg[1])) {
                    rlNumAngles = 1;
                }
                else {
                    adAnglesDeg[1] = sMyAngularDomain.ClampValue(adAnglesDeg[1]);
                }
            }

            if (rlNumAngles > 0) {
                if (!sMyAngularDomainExpanded.ContainsValue(adAnglesDeg[0])) {
                    // If the first angle is rejected the second one, if any, moves into its place
                    // so valid answers stay at the front of the array.
                    if (rlNumAngles == 2) {
                        adAnglesDeg[0] = adAnglesDeg[1];
                        rlNumAngles = 1;
                    }
                    else {
                        rlNumAngles = 0;
                    }
                }
                else {
                    adAnglesDeg[0] = sMyAngularDomain.ClampValue(adAnglesDeg[0]);
                }
            }

            double dDecomposeToZ = vZAxis.Dot(vPointToAxis);
            IwVector3d vProjectToStartPlane = default;

            IwGeometryUtilities.VectorProjectToPlane(vPointToAxis, vZAxis, out vProjectToStartPlane);
            double dLengthOfRadialComponent = vProjectToStartPlane.Length();
            // The point is rotated into the start plane by keeping its axial height and radial
            // distance and putting the radius along the X axis.
            rTransformedPoint = vOrigin + vZAxis * dDecomposeToZ
                            + vStartPlaneNormal * (dLengthOfRadialComponent);
            return;
        }


        public override void Transform(IwAxis2Placement crRotateNMove, IwVector3d? cpOptScale = null) {

            if (cpOptScale.HasValue) {
                // Only uniform scaling keeps a surface of revolution, so differing scale
                // components fail the assertion.
                if (cpOptScale.Value.x != 1.0 || cpOptScale.Value.y != 1.0 || cpOptScale.Value.z != 1.0) {
                    if (!(IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.y) &&
                        IwMath.AreSame(cpOptScale.Value.x, cpOptScale.Value.z))) {
                        IwAssert.Fails();
                    }
                }
            }

            base.Transform(crRotateNMove, cpOptScale);

            // After the NURBS is transformed the revolution data is recovered by recognition,
            // loosening the tolerance tenfold each try up to 1000.
            if (!IsNurbSurfaceSurfOfRevolution(this, out IwBSSurfOfRevolution pToRevSurf, 1.0))
                if (!IsNurbSurfaceSurfOfRevolution(this, out pToRevSurf, 10.0))
                    if (!IsNurbSurfaceSurfOfRevolution(this, out pToRevSurf, 100.0))
                        if (!IsNurbSurfaceSurfOfRevolution(this, out pToRevSurf, 1000.0)) {
                            IwBSplineSurface surfMe = new IwBSplineSurface(this);
                            IwExtent3d sBoundingBox = surfMe.CalculateBoundingBox();

                            double dTol = sBoundingBox.DiagonalVector.Length();
                            // As a last resort the degree is reduced to 1e-6 of the box diagonal
                            // and analytic recognition is attempted on the result.
                            surfMe.DegreeReduction(dTol * 1e-6, true, IwSrfParamType.UDirection);
                            surfMe.DegreeReduction(dTol * 1e-6, true, IwSrfParamType.VDirection);
                            IwSurface tempS;
                            surfMe.CopyAndAddAnalytics(out tempS);

                            if (tempS != null && tempS is IwBSSurfOfRevolution) {
                                pToRevSurf = tempS as IwBSSurfOfRevolution;
                            }
                            else {
                                IwAssert.Fails();
                            }
                        }

            // The generators are swapped rather than copied, so disposing pToRevSurf frees the old
            // generator and this surface keeps the new one.
            IwCurve pSwapCurve = m_pGenCurve;
            m_pGenCurve = pToRevSurf.m_pGenCurve;
            pToRevSurf.m_pGenCurve = pSwapCurve;

            m_vPosition = pToRevSurf.m_vPosition;
            m_vAnalUVDomain = pToRevSurf.m_vAnalUVDomain;
            this.SwapUVFlag = pToRevSurf.SwapUVFlag;
            m_vPolarConverter.CopyFrom(pToRevSurf.m_vPolarConverter);
            pToRevSurf.Dispose();
        }




        //------------------------------------------------------------------
        // Name: TrimWithDomain
        //
        // Purpose: When the surface is trimmed by a 2D domain in STEP , 
        // the function changes STEP domain accordingly, so no need of 
        // reparameterization but setting Natural domain if necessary
        //
        // Inputs:
        //   rTrimDomain - The 2D Domain to trim this surface
        //
        // Outputs: 
        //     None
        //
        // Returns: Nothing
        //
        //------------------------------------------------------------------
        public override void TrimWithDomain(IwExtent2d rTrimDomain) {
            IwExtent2d sNaturalDomain = NaturalUVDomain;
            // The trim domain must lie inside the natural domain; trimming to the full domain
            // changes nothing.
            if (!rTrimDomain.IsContainedBy(sNaturalDomain)) {
                IwAssert.Fails();
            }
            // Trimming domain with the whole domain (natural domain)
            if (sNaturalDomain.IsContainedBy(rTrimDomain)) {
                return;
            }

            IwVector2d sMin2d;
            ConvertUVFromNURBSToSTEP(rTrimDomain.Min, out sMin2d);
            IwVector2d sMax2d;
            ConvertUVFromNURBSToSTEP(rTrimDomain.Max, out sMax2d);
            // The STEP domain and generator interval are updated from the converted corners before
            // the NURBS trim, so the two representations stay in step.
            m_vAnalUVDomain.SetMinMax(sMin2d, sMax2d);
            IwExtent1d sENDomain = new IwExtent1d(sMin2d.y, sMax2d.y);
            m_pGenCurve.AdjustSTEPInterval(sENDomain);

            base.TrimWithDomain(rTrimDomain);
        }

        public override bool TryConvertToFullAnalytics(out IwAnalyticSurface rpAnalyticSurface) {
            rpAnalyticSurface = null;
            GetCanonical(out IwCurve pSweptCurve, out IwVector3d axisPoint, out IwVector3d axisDirection);

            // Only a straight generator becomes a cone; any other profile returns false.
            if (pSweptCurve.IsLine(5, 0.0001, out IwVector3d cp1, out IwVector3d cp2)) {
                IwVector3d lastP = cp1 + cp2;
                IwVector3d pointOnLine = IwGeometryUtilities.LineClosestPoint(this.Position.Origin, axisDirection, cp1);
                double startRadius = pointOnLine.DistanceBetween(cp1);
                IwGeometryUtilities.LinePointDistance(this.Position.Origin, axisDirection, lastP, out double endRadius);
                double deltaZ = cp2.Dot(axisDirection);
                IwVector3d myYAxis = this.Position.YAxis;
                IwVector3d myXAxis = this.Position.XAxis;
                bool insideOutFlag = this.InsideOutFlag;

                // A generator pointing against the axis direction is not converted.
                if (deltaZ < 0.0) {
                    return false;
                }

                cp2.Unitize();
                double startAngle = this.StartAngleInDegrees;
                double endAngle = this.EndAngleInDegrees;
                bool swapUV = this.SwapUVFlag;
                rpAnalyticSurface = new IwCone(pointOnLine, myXAxis, myYAxis,
                       startRadius, endRadius,
                       startAngle, endAngle, deltaZ,
                       swapUV, insideOutFlag);
                return true;
            }


            return false;
        }


    }
}
