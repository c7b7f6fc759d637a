namespace Teltazo.SolidsSharp.Surface {
    using System;
    using Teltazo.SolidsSharp.Core;        // For IwPeriodicUVDomain.
    using Teltazo.SolidsSharp.Curve;       // For IwCircle.
    using Teltazo.SolidsSharp.Performance; // For IwTreeNodeRef.
    /// Class that defines a section of a Torus surface defined in analytic form. 
    public class IwTorus : IwAnalyticSurface {
        // Data Members

        /// The major radius of the torus.
        private double m_dMajorRadius;

        /// The minor radius of the torus.
        private double m_dMinorRadius;

        // Methods
        /// Creates an analytic torus with supplied parameters. 
        /// <remarks> 
        /// If bSwapUV is false then the torus surface is parameterized in the 
        /// u direction on the circle extending radially outward in the torus, and v 
        /// from the minor center circle. If bSwapUV, is true then u and 
        /// v are flipped so v in the direction outward from the center and u is on 
        /// simple circle centered at the major center origin.
        /// The input parameter bounds must be in the range 0.0 to 360.0. 
        /// An affine transformation is then applied to this surface based on the 
        /// position. 
        /// The position may be any right handed coordinate sytem. It does
        /// not necessarily need to be an orthonormal position.
        /// The UV minimum and maximum values must be strictly less than 360 degrees
        /// apart in the u direction and 360 degrees apart in the v direction.
        /// </remarks>
        /// <param name="crOrigin"></param>
        ///   The position of the torus. The origin of this position is
        ///   the center of the torus. The ZAxis is the axis of revolution
        ///   for the torus. The XAxis is the major radius direction vector
        ///   at U = 0. The YAxis is the direction of the minor radius at
        ///   V = 0. 
        /// <param name="crXAxis"></param>
        ///   The position of the torus. The origin of this position is 
        ///   the center of the torus. The ZAxis is the axis of revolution
        ///   for the torus. The XAxis is the major radius direction vector 
        ///   at U = 0. The YAxis is the direction of the minor radius at 
        ///   V= 0. 
        /// <param name="crYAxis"></param> 
        /// <param name="crAnalUVDomain"></param> 
        ///   UV parameter bounds that may be inside or outside of 0 to 360, 
        ///   but must be 360 degrees or less apart in both u and v.
        /// <param name="dMajorRadius"></param>
        ///   The radius from the center of the torus to the center of a swept circle.
        ///   The swept circle is the "tube" shape of a torus.
        /// <param name="dMinorRadius"></param>
        ///   The radius of the swept circle. The swept circle is the
        ///   "tube" shape of a torus.
        /// <param name="bSwapUV"></param>
        ///   If true, u and v are flipped so v is around the minor radius.
        /// <seealso cref="examples/src/C#/AnalyticSurface/IwTorus/examples.cs"></seealso>
        /// 
        public IwTorus(
            IwVector3d crOrigin,
            IwVector3d crXAxis,
            IwVector3d crYAxis,
            IwPeriodicUVDomain crAnalUVDomain,
            double dMajorRadius,
            double dMinorRadius,
            bool bSwapUV
        )
            : base(crOrigin, crXAxis, crYAxis, crAnalUVDomain, bSwapUV) {
            m_dMajorRadius = dMajorRadius;
            m_dMinorRadius = dMinorRadius;
            IwVector2d vMin = crAnalUVDomain.Min;
            IwVector2d vMax = crAnalUVDomain.Max;
            // Bounds must lie in 0 to 360. The domain is then treated as periodic with period 360
            // in both directions.
            IwAssert.IsTrue(vMin.x >= 0 && vMax.x <= 360);
            IwAssert.IsTrue(vMin.y >= 0 && vMax.y <= 360);
            m_vAnalUVDomain = crAnalUVDomain;
            m_vAnalUVDomain.SetPeriodicU(true, 360.0);
            m_vAnalUVDomain.SetPeriodicV(true, 360.0);
        }
        /// Creates a copy of the supplied IwTorus.
        /// <param name="crTorus"></param> 
        public IwTorus(IwTorus crTorus) :
          base(crTorus) {
            m_dMinorRadius = crTorus.m_dMinorRadius;
            m_dMajorRadius = crTorus.m_dMajorRadius;
        }
        /// Makes a copy of this torus and returns it as an IwSurface pointer.
        /// <param name="rpNewSurface"></param> 
        /// <seealso cref="examples/src/C#/AnalyticSurface/IwTorus/Copy.cs"></seealso>
        public override void Copy(out IwSurface rpNewSurface) {
            IwTorus pNewTorus = new IwTorus(this);
            IwAssert.NotNull(pNewTorus);
            rpNewSurface = pNewTorus;
        }

        /// Create a torus in canonical form.
        /// <remarks>
        /// In canonical form the origin of the underlying position is coincident
        /// with the world origin. The axis of rotation is coincident with the z axis
        /// and the positive x axis points in the direction of the zero degree point
        /// on the major radius (U).
        /// </remarks>
        /// <param name="crOrigin"></param>        
        /// <param name="dMajorRadius"></param>
        /// <param name="dMinorRadius"></param>
        /// <param name="rpNewTorus"></param>
        /// <seealso cref="examples/src/C#/AnalyticSurface/IwTorus/CreateCanonical.cs"></seealso>
        public static void CreateCanonical(
            IwAxis2Placement crOrigin,
            double dMajorRadius,
            double dMinorRadius,
            out IwTorus rpNewTorus
        ) {
            IwPeriodicUVDomain vAnalUVDomain = new IwPeriodicUVDomain(
              new IwVector2d(0.0, 0.0),
              new IwVector2d(360.0, 360.0)
            );

            rpNewTorus = new IwTorus(
                    crOrigin.Origin,
                    crOrigin.XAxis,
                    crOrigin.YAxis,
                    vAnalUVDomain,
                    dMajorRadius,
                    dMinorRadius,
                    false
            );
        }
        /// Creates an IwCurve object that represents the requested isoparameter 
        /// curve.
        /// <param name="eSurfParam"></param>
        ///   Surface direction (u or v) that is held constant (isoparameter)
        /// <param name="dIsoParameter"></param>
        ///   Requested parameter value for isoparameter curve
        /// <param name="d3DTolerance"></param>
        ///   3D positional tolerance for newly-created IwCurve
        /// <param name="rpNewIsoCurve"></param>
        ///   Newly-created isoparameter curve
        /// <param name="pOptDomain"></param>
        ///   UV domain over which isoparameter is created. If NULL bounding 
        ///   domain of surface is used.
        /// <seealso cref="examples/src/C#/AnalyticSurface/IwTorus/CreateIsoParametricCurve.cs"></seealso>
        public override void CreateIsoParametricCurve(
            IwSrfParamType eSurfParam,
            double dIsoParameter,
            double d3DTolerance,
            out IwCurve rpNewIsoCurve,
            IwExtent2d? pOptDomain
        ) {
            IwExtent1d vMinMax = new IwExtent1d();
            if (eSurfParam == IwSrfParamType.U) {
                if (pOptDomain != null) {
                    // A U iso-curve is a tube circle swept over the v extent.
                    vMinMax.SetMinMax(pOptDomain.Value.Min.y, pOptDomain.Value.Max.y);
                }
                else {
                    vMinMax.SetMinMax(m_vAnalUVDomain.Min.y, m_vAnalUVDomain.Max.y);
                }
                double dCos;
                double dSin;
                IwMath.ComputeCosAndSin(dIsoParameter, out dCos, out dSin);
                // This is the unit radial direction at angle u. The tube circle lies in the plane
                // of this direction and the axis.
                IwVector3d vPointOnTheLine = dCos * Position.XAxis + dSin * Position.YAxis;
                IwVector3d vPointOnTorus = Position.Origin + MajorRadius * vPointOnTheLine;
                rpNewIsoCurve = new IwCircle(
                     vPointOnTorus,
                     vPointOnTheLine,
                     Position.ZAxis,
                     new IwPeriodicExtent1d(vMinMax.Min, vMinMax.Max),
                     MinorRadius,
                     3
                   );
            }
            else {
                if (pOptDomain != null) {
                    vMinMax.SetMinMax(pOptDomain.Value.Min.x, pOptDomain.Value.Max.x);
                }
                else {
                    vMinMax.SetMinMax(m_vAnalUVDomain.Min.x, m_vAnalUVDomain.Max.x);
                }
                double dCos;
                double dSin;
                IwMath.ComputeCosAndSin(dIsoParameter, out dCos, out dSin);
                // The ring at tube angle v is lifted along the axis by r sin v.
                IwVector3d vCenter = Position.Origin + dSin * MinorRadius * Position.ZAxis;
                // R + r cos v is negative when r > R. For example, R = 1, r = 3 and v = 180 give
                // -2, so the absolute value is taken and the radius is 2.
                double dRadius = Math.Abs((MajorRadius + MinorRadius * dCos));
                rpNewIsoCurve = new IwCircle(
                          vCenter,
                          Position.XAxis,
                          Position.YAxis,
                          new IwPeriodicExtent1d(vMinMax.Min, vMinMax.Max),
                          dRadius,
                          3
                          );
            }
        }
        /// Evaluates and returns a point.
        /// <param name="crUV"></param>
        ///    UV parameters, which may be outside or inside of the U and V domain 
        ///    extents.
        /// <param name="rPoint"></param>
        ///    point on the surface.
        /// <seealso cref="examples/src/C#/AnalyticSurface/IwTorus/EvaluatePoint.cs"></seealso>
        public override void EvaluatePoint(IwVector2d crUV, out IwVector3d rPoint) {
            // Parameters outside the domain are clamped to it and not extrapolated.
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV)) {
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);
            }
            IwVector3d vOrigin = m_vPosition.Origin;
            IwVector3d vXAxis = m_vPosition.XAxis;
            IwVector3d vYAxis = m_vPosition.YAxis;
            // The product of the X and Y axes gives the axis of revolution.
            IwVector3d vZAxis = vXAxis * vYAxis;
            double dCosOfU;
            double dSinOfU;
            IwMath.ComputeCosAndSin(crUV.x, out dCosOfU, out dSinOfU);
            double dCosOfV;
            double dSinOfV;
            IwMath.ComputeCosAndSin(crUV.y, out dCosOfV, out dSinOfV);

            double dCP = (MajorRadius + MinorRadius * dCosOfV);
            rPoint =
                vOrigin + dCP * (dCosOfU * vXAxis + dSinOfU * vYAxis) +
                vZAxis * (dSinOfV * MinorRadius);
        }

        /// Evaluates a point and its normal.
        /// <param name="crUV">
        ///    UV parameters inside or outside of the U and V domain extents.
        /// </param>
        /// <param name="bUFromLeft">
        ///    Unused.
        /// </param>
        /// <param name="bVFromLeft">
        ///    Unused.
        /// </param>
        /// <param name="surfacePoint">
        ///    Point on the surface.
        /// </param>
        /// <param name="rSurfaceNormal">
        ///    Normal vector at this point.
        /// </param>
        public override void EvaluateNormal(
            IwVector2d crUV,
            bool bUFromLeft,
            bool bVFromLeft,
            out IwVector3d surfacePoint,
            out IwVector3d rSurfaceNormal
        ) {
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV)) {
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);
            }
            IwVector3d vOrigin = m_vPosition.Origin;
            IwVector3d vXAxis = m_vPosition.XAxis;
            IwVector3d vYAxis = m_vPosition.YAxis;
            IwVector3d vZAxis = vXAxis * vYAxis;
            double dCosOfU;
            double dSinOfU;
            IwMath.ComputeCosAndSin(crUV.x, out dCosOfU, out dSinOfU);
            double dCosOfV;
            double dSinOfV;
            IwMath.ComputeCosAndSin(crUV.y, out dCosOfV, out dSinOfV);
            // The point on the two dimensional circle at angle dCosOfV
            double dCP = MajorRadius + MinorRadius * dCosOfV;
            surfacePoint =
                vOrigin + dCP * (dCosOfU * vXAxis + dSinOfU * vYAxis) +
                vZAxis * (dSinOfV * MinorRadius);
            IwVector3d vCenter = vOrigin + MajorRadius * (dCosOfU * vXAxis + dSinOfU * vYAxis);
            // The offset from the tube centre has length r on an orthonormal position, so dividing
            // by r gives a unit outward normal.
            rSurfaceNormal = (surfacePoint - vCenter) / MinorRadius;
        }

        /// Evaluates this surface and derivatives.
        /// <param name="crUV">UV parameters inside or outside of the U and V domain extents.</param> 
        /// <param name="lHighestUDeriv">Local U derivative order.</param> 
        /// <param name="lHighestVDeriv">Local V derivative order.</param> 
        /// <param name="bUFromLeft">ignored.</param> 
        /// <param name="bVFromLeft">ignored.</param> 
        /// <param name="bOnlyUpperHalf">false.</param> 
        /// <param name="aDerivatives">Derivatives array of 3D vectors.</param>
        public override void Evaluate(
            IwVector2d crUV,
            int lHighestUDeriv,
            int lHighestVDeriv,
            bool bUFromLeft,
            bool bVFromLeft,
            bool bOnlyUpperHalf,
            IwVector3d[,] aDerivatives
        ) {
            if (!m_vAnalUVDomain.ContainsPoint2d(crUV)) {
                crUV = m_vAnalUVDomain.ClampPoint2d(crUV);
            }
            IwVector3d vOrigin = m_vPosition.Origin;
            IwVector3d vXAxis = m_vPosition.XAxis;
            IwVector3d vYAxis = m_vPosition.YAxis;
            IwVector3d vZAxis = m_vPosition.ZAxis;

            double dCosOfU;
            double dSinOfU;
            IwMath.ComputeCosAndSin(crUV.x, out dCosOfU, out dSinOfU);
            double dCosOfV;
            double dSinOfV;
            IwMath.ComputeCosAndSin(crUV.y, out dCosOfV, out dSinOfV);
            // Parameters are in degrees, so each derivative with respect to u or v carries one
            // factor of pi/180. For example, with R = 10, r = 2 and v = 0, the first u derivative
            // has length (10 + 2) * 0.017453, about 0.2094 per degree.
            const double dScale = Math.PI / 180.0;
            double dCP = MajorRadius + MinorRadius * dCosOfV;
            aDerivatives[0, 0] =
                vOrigin + dCP * (dCosOfU * vXAxis + dSinOfU * vYAxis) +
                vZAxis * (dSinOfV * MinorRadius);

            // These tables hold the repeating derivative pattern of cosine: cos, -sin, -cos, sin.
            // Entry i % 4 gives the coefficient of the cosine-side axis for the i-th derivative,
            // and entry (i + 3) % 4 gives the coefficient of the sine-side axis. For i = 1 the u
            // table yields -sin u * X + cos u * Y, the derivative of cos u * X + sin u * Y.
            double[] aCosSinCycle = { dCosOfU, -dSinOfU, -dCosOfU, dSinOfU };
            double[] aCosSinCycleNeg = { dCosOfV, -dSinOfV, -dCosOfV, dSinOfV };
            int i;
            // The pure u derivatives scale the whole ring radius R + r cos v. After i passes of
            // the loop the factor is (R + r cos v) * (pi/180)^i.
            double dScaleToPower = MajorRadius + MinorRadius * dCosOfV;
            // Skip the first row and column since they are already computed above.
            for (i = 1; i <= lHighestUDeriv; ++i) {
                dScaleToPower *= dScale;
                // The ring direction depends only on u, so the Z term drops out of every pure u
                // derivative.
                aDerivatives[i, 0] = vXAxis * aCosSinCycle[i % 4] + vYAxis * aCosSinCycle[(i + 3) % 4];
                aDerivatives[i, 0] *= dScaleToPower;
            }
            // The pure v derivatives only involve the tube circle, so their scale starts from the
            // minor radius and not from the ring radius.
            dScaleToPower = MinorRadius;
            IwVector3d vBasis = vXAxis * dCosOfU + vYAxis * dSinOfU;
            for (i = 1; i <= lHighestVDeriv; ++i) {
                dScaleToPower *= dScale;
                // This differentiates r cos v * vBasis + r sin v * Z. vBasis is the fixed radial
                // direction at this u.
                aDerivatives[0, i] = vBasis * aCosSinCycleNeg[i % 4] + vZAxis * aCosSinCycleNeg[(i + 3) % 4];
                aDerivatives[0, i] *= dScaleToPower;
            }
            for (int j = 1; j <= lHighestUDeriv; ++j) {
                for (i = 1; i <= lHighestVDeriv; ++i) {
                    // With bOnlyUpperHalf set, a row stops once the total order j + i exceeds the
                    // larger requested order. The remaining entries of that row are left as they
                    // were in aDerivatives.
                    if (bOnlyUpperHalf && (j + i > Math.Max(lHighestUDeriv, lHighestVDeriv))) {
                        break; // need only do upper half triangle.
                    }
                    // Only the r cos v part of the position depends on both u and v. The R term
                    // has no v and the Z term has no u, so both vanish from every mixed
                    // derivative. Each mixed entry of order j + i is therefore r * cosine-cycle(v)
                    // times the radial direction differentiated j times, scaled by (pi/180)^(j+i).
                    aDerivatives[j, i] = Math.Pow(dScale, j + i) *
                                         (MinorRadius * aCosSinCycleNeg[i % 4]) *
                                         (vXAxis * aCosSinCycle[j % 4] + vYAxis * aCosSinCycle[(j + 3) % 4]);
                }
            }
        }
        // METHOD: GetCanonical
        public void GetCanonical(
            ref IwAxis2Placement rOrigin,
            out double rdMajorRadius,
            out double rdMinorRadius
        ) {
            rOrigin = m_vPosition;
            rdMajorRadius = m_dMajorRadius;
            rdMinorRadius = m_dMinorRadius;
        }
        /// Rotates about the Z axis that passes through the torus's center.
        /// <param name="dAngleDeg">
        ///   Angle to rotate. Positive in CCW direction, negative in CW direction.
        /// </param>
        /// <param name="rpNewTorus">New torus that already exists.</param>
        /// <seealso cref="examples/src/C#/AnalyticSurface/IwTorus/RotationAboutAxisZ.cs"></seealso>
        public void RotationAboutAxisZ(double dAngleDeg, IwTorus rpNewTorus) {
            // The rotation turns the position about its own Z axis through its origin. The
            // resulting torus copies this one's domain.
            IwAxis2Placement vRotate = new IwAxis2Placement(false /*Don't init the rotation to identity*/);
            vRotate.RotateAboutAxisAtPointDegrees(dAngleDeg,
                                                  m_vPosition.Origin,
                                                  m_vPosition.ZAxis
                                                 );
            IwAxis2Placement vNew = new IwAxis2Placement(false /*Don't init rotation to identity*/);
            m_vPosition.TransformAxis2Placement(vRotate, ref vNew);
            IwTorus.CreateCanonical(vNew, m_dMajorRadius, m_dMinorRadius, out rpNewTorus);
            rpNewTorus.AdjustSTEPUVDomain(this.STEPUVDomain);
        }
        /// Gets the major radius of this torus.
        /// <returns> 
        /// The major radius of this torus.
        /// </returns>
        public double MajorRadius {
            get { return m_dMajorRadius; }
        }

        /// Gets the minor radius of this torus.
        /// <returns> 
        /// The minor of this torus.
        /// </returns>
        public double MinorRadius {
            get { return m_dMinorRadius; }
        }

        /// Calculates the approximation grid. 
        /// <param name="crTol"> 
        ///   Tessellation tolerances: chord height, angle and side lengths.
        /// </param> 
        /// <param name="rnUSpans"> 
        ///    Number of spans used to initially divide a surface grid in the u direction.
        /// </param>
        /// <param name="rnVSpans"> 
        ///    Number of spans used to initially divide a surface grid in the v direction.
        /// </param>
        internal override void GetCacheDimensions(A.TessellationTolerances crTol, out int rnUSpans, out int rnVSpans) {
            double dAngleRadians = crTol.AngleInRadians;
            double dChordHeight = crTol.ChordHeight;
            double dAngleStep;

            // A zero angle tolerance means there is no angular limit. The huge step makes Math.Min
            // pick the chord step.
            if (dAngleRadians == 0)
                dAngleStep = 1.7976931348623158e+307;
            else
                dAngleStep = dAngleRadians * 180.0 / Math.PI;
            double dMajorRadius = m_dMajorRadius;

            // A chord height above the major radius cannot be met, so it is treated as no chord
            // limit. This keeps the Acos argument within 0 to 1.
            if (dChordHeight > dMajorRadius)
                dChordHeight = 0;
            // This is the angle whose chord sags dChordHeight on a circle of radius R. For R = 10
            // and h = 0.1 it is 2 * acos(0.99) = 0.283 rad, or 16.2 degrees, giving 23 spans over
            // 360.
            double dChordAngle = 2 * Math.Acos((dMajorRadius - dChordHeight) / dMajorRadius);
            double dChordStep;

            if (dChordHeight == 0)
                dChordStep = 1.7976931348623158e+307;
            else
                dChordStep = dChordAngle * 180.0 / Math.PI;
            double dURange;
            double dVRange;
            IwVector2d vUDiagonal = NaturalUVDomain.DiagonalVector;
            dURange = vUDiagonal.x;
            IwVector2d vVDiagonal = NaturalUVDomain.DiagonalVector;
            dVRange = vVDiagonal.y;

            // find approximate number of horizontal and vertical spans initially
            rnUSpans = (int)Math.Ceiling(dURange / Math.Min(dAngleStep, dChordStep));
            rnVSpans = (int)Math.Ceiling(dVRange / Math.Min(dAngleStep, dChordStep));
            // Without any side-length limits the angle-based spans are final.
            if ((crTol.MaximumSideLength3D == 0) &&
               (crTol.MinimumSideLength3D == 0) &&
               (crTol.MinimumSideLengthRatioUV == 0)) { return; }
            double dVStep = dVRange / rnVSpans;
            double dUStep = dURange / rnUSpans;
            IwVector3d vCorner = new IwVector3d();
            IwVector3d vUCorner = new IwVector3d();
            IwVector3d vVCorner = new IwVector3d();

            EvaluatePoint(NaturalUVDomain.Min, out vCorner);
            // The distances across one span of the first row and column estimate the 3D side
            // lengths.
            EvaluatePoint(new IwVector2d(NaturalUVDomain.Min.x + dUStep, NaturalUVDomain.Min.y), out vUCorner);
            EvaluatePoint(new IwVector2d(NaturalUVDomain.Min.x, NaturalUVDomain.Min.y + dVStep), out vVCorner);
            double dUDist = vCorner.DistanceBetween(vUCorner);
            double dMaxSide;

            if (crTol.MaximumSideLength3D == 0)
                dMaxSide = dUDist;
            else
                dMaxSide = crTol.MaximumSideLength3D;
            // The side length is clamped between the minimum and maximum side lengths.
            double dUSide = Math.Max(crTol.MinimumSideLength3D, Math.Min(dMaxSide, dUDist));
            double dVDist;
            double dVSide;

            if (dUSide != dUDist) {
                // The step is scaled by side length. For example, a 30-degree step that is 5 units
                // long with a maximum side of 2 becomes 12 degrees, or 30 spans over 360.
                double dNewUStep = dUStep * dUSide / dUDist;
                rnUSpans = (int)Math.Ceiling(dURange / dNewUStep);
            }
            dVDist = vCorner.DistanceBetween(vVCorner);
            // When a maximum side is given, dMaxSide keeps that value for v as well.
            if (crTol.MaximumSideLength3D == 0)
                dMaxSide = dVDist;
            dVSide = Math.Max(crTol.MinimumSideLength3D, Math.Min(dMaxSide, dVDist));
            if (dVSide != dVDist) {
                double dNewVStep = dVStep * dVSide / dVDist;
                rnVSpans = (int)Math.Ceiling(dVRange / dNewVStep);
            }

            if (crTol.MinimumSideLengthRatioUV != 0) {
                // A ratio caps the span count at 1 / ratio. For example, 0.05 allows at most 20
                // spans.
                int nMaxSpans = (int)(1.0 / crTol.MinimumSideLengthRatioUV);
                rnUSpans = Math.Min(rnUSpans, nMaxSpans);
                rnVSpans = Math.Min(rnVSpans, nMaxSpans);
            }
        }

        /// Calculates the bounding box over a given UV region of a surface.
        /// <param name="crUVDomain"> 
        ///   UV parameters within the U and V domain extents.
        /// </param> 
        /// <param name="pNormalBox"> 
        ///   Bounding box in standard XYZ space, maintained in IwExtent3d.
        /// </param> 
        /// <param name="pPseudoBox"> 
        ///   Bounding box in nonstandard space that is aligned with the surface.
        /// </param> 
        /// <param name="pPolarBox"> 
        ///   Bounding box that contains surface normals.
        /// </param>
        public override void CalculateBoundingBox(
            IwExtent2d crUVDomain,
            bool bDoNormalBox,
            ref IwExtent3d pNormalBox,
            bool bDoPseudoBox,
            ref IwPseudoBox pPseudoBox,
            bool bDoPolarBox,
            ref IwPolarBox pPolarBox
          ) {
            // The angles are in degrees, so kPI is half a turn. Either the u or the v range must exceed
            // 180 degrees: a 200-degree range passes and 150 does not. The full-torus box is then
            // used.
            const double kPI = 180.0;
            if ((Math.Abs(kPI * 2.0 - crUVDomain.DiagonalVector.x) < kPI) ||
                (Math.Abs(kPI * 2.0 - crUVDomain.DiagonalVector.y) < kPI)) {
                IwVector3d vOrigin = Position.Origin;
                if (bDoPseudoBox || bDoNormalBox) {
                    // All box corners for any torus starting position are
                    // the same all the time. In the Torus's current coordinate system
                    // they are located at (Position.XAxis + Position.YAxis,  MinorRadius * Position.ZAxis),
                    // and others. Just rotate and translate them into the real coordinate system.
                    double dXY = MajorRadius + MinorRadius;
                    // The whole torus lies within ±(R + r) along X and Y and within ±r along Z, so
                    // these eight points bound any patch of it.
                    IwVector3d[] aBoxPoints = { vOrigin + dXY * (Position.XAxis + Position.YAxis) + MinorRadius * Position.ZAxis,
                                          vOrigin + dXY * (-Position.XAxis + Position.YAxis) + MinorRadius * Position.ZAxis,
                                          vOrigin + dXY *  (Position.XAxis - Position.YAxis) + MinorRadius * Position.ZAxis,
                                          vOrigin + dXY * (-Position.XAxis - Position.YAxis) + MinorRadius * Position.ZAxis,
                                          vOrigin + dXY *  (Position.XAxis + Position.YAxis) - MinorRadius * Position.ZAxis,
                                          vOrigin + dXY * (-Position.XAxis + Position.YAxis) - MinorRadius * Position.ZAxis,
                                          vOrigin + dXY *  (Position.XAxis - Position.YAxis) - MinorRadius * Position.ZAxis,
                                          vOrigin + dXY * (-Position.XAxis - Position.YAxis) - MinorRadius * Position.ZAxis
                                        };
                    if (bDoNormalBox) {
                        pNormalBox.Init();
                        for (int i = 0; i < 8; ++i) {
                            pNormalBox.AddPoint3d(aBoxPoints[i]);
                        }
                    }
                    if (bDoPseudoBox) {
                        IwVector3d vDir = aBoxPoints[1] - aBoxPoints[0];
                        IwVector3d vDirNext = aBoxPoints[2] - aBoxPoints[0];
                        // This guards against a degenerate direction when the radii make the
                        // corners coincide.
                        if (vDir.LengthSquared() > IwTolerance.IwDefaultTolerance) {
                            IwVector3d vX, vY, vZ;
                            vDir.MakeUnitOrthoVectors(vDirNext, out vX, out vY, out vZ);
                            pPseudoBox.SetBasis(vX, vY, vZ);
                        }
                        else {
                            pPseudoBox.Init();
                        }
                        for (int i = 0; i < 8; ++i) {
                            pPseudoBox.AddPoint3d(aBoxPoints[i]);
                        }
                    }
                }
                if (bDoPolarBox) {
                    // A patch wider than half a turn spans a wide spread of normals, so the box
                    // is given both directions of each axis.
                    pPolarBox = new IwPolarBox();
                    pPolarBox.AddVector3d(Position.XAxis);
                    pPolarBox.AddVector3d(-1.0 * Position.XAxis);
                    pPolarBox.AddVector3d(Position.YAxis);
                    pPolarBox.AddVector3d(-1.0 * Position.YAxis);
                    pPolarBox.AddVector3d(Position.ZAxis);
                    pPolarBox.AddVector3d(-1.0 * Position.ZAxis);
                }
                return;
            }
            // For patches no wider than 180 degrees, the box is built from four corners plus a
            // centre bulge.
            IwVector3d vP0 = new IwVector3d();
            IwVector3d vPv = new IwVector3d();
            IwVector3d vP = new IwVector3d();
            IwVector3d vPu = new IwVector3d();
            IwVector3d vPuv = new IwVector3d();
            if (bDoNormalBox || bDoPseudoBox) {
                // Seems an easy solution to compute bounding box is to take
                // values at the corners
                // Adding some points in the middle does not work in some cases 
                // such as when the torus's project is symmetrical with respect the the torus's origin,
                // that is, when the bounding box of the projection becomes closer to a square.
                // The better solution would be to find extremes (minimum and maximum)
                // on both u and v using normals as direction vectors.
                // The proper solution takes some time, so bounding box turns out to be conservative.
                EvaluatePoint(crUVDomain.Evaluate(0.0, 0.0), out vP0);
                EvaluatePoint(crUVDomain.Evaluate(0.0, 1.0), out vPv);
                EvaluatePoint(crUVDomain.Evaluate(0.5, 0.5), out vP);
                EvaluatePoint(crUVDomain.Evaluate(1.0, 0.0), out vPu);
                EvaluatePoint(crUVDomain.Evaluate(1.0, 1.0), out vPuv);
            }
            // This is the offset of the patch midpoint from the average of its corners. Adding it
            // to each corner pushes the box out to cover the bulge of the patch.
            IwVector3d vFullBoxVert = vP - (vP0 + vPv + vPuv + vPu) / 4;
            if (bDoNormalBox) {
                pNormalBox.Init();
                pNormalBox.AddPoint3d(vP0);
                pNormalBox.AddPoint3d(vP0 + vFullBoxVert);
                pNormalBox.AddPoint3d(vPu);
                pNormalBox.AddPoint3d(vPu + vFullBoxVert);
                pNormalBox.AddPoint3d(vPv);
                pNormalBox.AddPoint3d(vPv + vFullBoxVert);
                pNormalBox.AddPoint3d(vPuv);
                pNormalBox.AddPoint3d(vPuv + vFullBoxVert);
            }
            if (bDoPseudoBox) {
                pPseudoBox.Init();
                pPseudoBox.AddPoint3d(vP0);
                pPseudoBox.AddPoint3d(vP0 + vFullBoxVert);
                pPseudoBox.AddPoint3d(vPu);
                pPseudoBox.AddPoint3d(vPu + vFullBoxVert);
                pPseudoBox.AddPoint3d(vPv);
                pPseudoBox.AddPoint3d(vPv + vFullBoxVert);
                pPseudoBox.AddPoint3d(vPuv);
                pPseudoBox.AddPoint3d(vPuv + vFullBoxVert);
            }
            if (bDoPolarBox) {
                pPolarBox = new IwPolarBox();
                IwVector3d vNPt = new IwVector3d();
                EvaluateNormal(crUVDomain.Evaluate(0.0, 0.0), false, false, out vNPt);
                pPolarBox.AddVector3d(vNPt);
                EvaluateNormal(crUVDomain.Evaluate(0.0, 1.0), false, false, out vNPt);
                pPolarBox.AddVector3d(vNPt);
                EvaluateNormal(crUVDomain.Evaluate(1.0, 0.0), false, false, out vNPt);
                pPolarBox.AddVector3d(vNPt);
                EvaluateNormal(crUVDomain.Evaluate(1.0, 1.0), false, false, out vNPt);
                pPolarBox.AddVector3d(vNPt);
            }
        }

        internal override void CreateCache(
                                  IwSurfaceCacheRef pCache,
                                  bool bDoNormalBox,
                                  bool bDoPseudoBox,
                                  bool bDoPolarBox
                                 ) {
            int nUSpans = pCache.NumberUSpans;
            int nVSpans = pCache.NumberVSpans;
            // In the optimized layout, each v row stores a corner and a midpoint per u span plus
            // one closing corner, giving 2 * nUSpans + 1 entries. A final row holds the nUSpans +
            // 1 top corners. For 3 by 2 spans that is 2 * 7 + 4 = 18 points.
            IwVector3d[] aPoints = new IwVector3d[nVSpans * (nUSpans * 2 + 1) + nUSpans + 1];
            // Normals are held only at span corners, as an (nVSpans + 1) by (nUSpans + 1) grid in
            // v-major order.
            IwVector3d[] aNormals = new IwVector3d[(nVSpans + 1) * (nUSpans + 1)];
            IwVector3d vP0, vPv, vP, vPu, vPuv,
             vFullBoxVert;
            if (m_bOptimize) {
                int nPoint, nNormal;
                nPoint = 0;
                nNormal = 0;
                for (int nV = 0; nV < nVSpans; ++nV) {
                    for (int nU = 0; nU < nUSpans; ++nU) {
                        // Tree nodes are numbered u-major, with nU * nVSpans + nV.
                        int nNode = nU * nVSpans + nV;
                        IwTreeNodeRef<int> vNode = pCache.Tree.GetTreeNode(nNode);
                        IwExtent2d vAuxDomain = pCache.GetAuxUVDomain(vNode.m_pData);
                        if (bDoNormalBox || bDoPseudoBox) {
                            EvaluatePoint(vAuxDomain.Evaluate(0.0, 0.0), out aPoints[nPoint++]);
                            EvaluatePoint(vAuxDomain.Evaluate(0.5, 0.5), out aPoints[nPoint++]);
                            if (nU == nUSpans - 1)
                                EvaluatePoint(vAuxDomain.Evaluate(1.0, 0.0), out aPoints[nPoint++]);
                        }
                        if (bDoPolarBox) {
                            EvaluateNormal(vAuxDomain.Evaluate(0.0, 0.0), false, false, out aNormals[nNormal++]);
                            if (nU == nUSpans - 1)
                                EvaluateNormal(vAuxDomain.Evaluate(1.0, 0.0), false, false, out aNormals[nNormal++]);
                        }
                    }
                }
                // The top corners of the last v row are stored after all the other rows.
                for (int nU = 0; nU < nUSpans; ++nU) {
                    int nNode = nU * nVSpans + (nVSpans - 1);
                    IwTreeNodeRef<int> vNode = pCache.Tree.GetTreeNode(nNode);
                    IwExtent2d vAuxDomain = pCache.GetAuxUVDomain(vNode.m_pData);
                    if (bDoNormalBox || bDoPseudoBox) {
                        // the same as above: points of index both v and u can't be needed.
                        EvaluatePoint(vAuxDomain.Evaluate(0.0, 1.0), out aPoints[nPoint++]);
                        if (nU == nUSpans - 1)
                            EvaluatePoint(vAuxDomain.Evaluate(1.0, 1.0), out aPoints[nPoint++]);
                    }
                    if (bDoPolarBox) {
                        EvaluateNormal(vAuxDomain.Evaluate(0.0, 1.0), false, false, out aNormals[nNormal++]);
                        if (nU == nUSpans - 1)
                            EvaluateNormal(vAuxDomain.Evaluate(1.0, 1.0), false, false, out aNormals[nNormal++]);
                    }
                }
            }
            vP0 = new IwVector3d();
            vPv = new IwVector3d();
            vP = new IwVector3d();
            vPu = new IwVector3d();
            vPuv = new IwVector3d();
            for (int nU = 0; nU < nUSpans; ++nU) {
                for (int nV = 0; nV < nVSpans; ++nV) {
                    int nNode = nU * nVSpans + nV;
                    IwTreeNodeRef<int> vNode = pCache.Tree.GetTreeNode(nNode);
                    if (m_bOptimize) {
                        // In row nV, entry +1 is the midpoint and +2 is the next u corner. The
                        // next row's matching corners are at +2 * nUSpans + 1 and +2 * nUSpans +
                        // 3.
                        int nIndex = nV * (nUSpans * 2 + 1) + nU * 2;
                        vP0 = aPoints[nIndex];
                        vP = aPoints[nIndex + 1];
                        vPu = aPoints[nIndex + 2];
                        if (nV != nVSpans - 1) {
                            vPv = aPoints[nIndex + 2 * nUSpans + 1];
                            vPuv = aPoints[nIndex + 2 * nUSpans + 3];
                        }
                        else {
                            // The final row holds corners only, so the span's top corners sit at
                            // offsets nU and nU + 1 within it.
                            nIndex = (nV + 1) * (nUSpans * 2 + 1) + nU;
                            vPv = aPoints[nIndex];
                            vPuv = aPoints[nIndex + 1];
                        }
                    }
                    else {
                        IwExtent2d vAuxDomain = pCache.GetAuxUVDomain(vNode.m_pData);
                        EvaluatePoint(vAuxDomain.Evaluate(0.0, 0.0), out vP0);
                        EvaluatePoint(vAuxDomain.Evaluate(0.0, 1.0), out vPv);
                        EvaluatePoint(vAuxDomain.Evaluate(0.5, 0.5), out vP);
                        EvaluatePoint(vAuxDomain.Evaluate(1.0, 0.0), out vPu);
                        EvaluatePoint(vAuxDomain.Evaluate(1.0, 1.0), out vPuv);
                    }
                    vFullBoxVert = vP - (vP0 + vPv + vPuv + vPu) / 4.0;
                    if (bDoNormalBox) {
                        IwExtent3d vBox = new IwExtent3d(vP0);
                        vBox.AddPoint3d(vP0 + vFullBoxVert);
                        vBox.AddPoint3d(vPu);
                        vBox.AddPoint3d(vPu + vFullBoxVert);
                        vBox.AddPoint3d(vPv);
                        vBox.AddPoint3d(vPv + vFullBoxVert);
                        vBox.AddPoint3d(vPuv);
                        vBox.AddPoint3d(vPuv + vFullBoxVert);
                        pCache.Tree.SetNodeBBox(nNode, vBox);
                    }
                    if (bDoPseudoBox) {
                        IwPseudoBox vPseudoBox = new IwPseudoBox();
                        IwVector3d vDir = new IwVector3d();
                        // If the bottom u edge collapses to a point, the top edge supplies the box
                        // direction.
                        if (vP0.DistanceBetweenSquared(vPu) <
                            IwTolerance.IwDefaultTolerance * IwTolerance.IwDefaultTolerance) {
                            vDir = vPv - vPuv;
                        }
                        else {
                            vDir = vP0 - vPu;
                        }
                        IwVector3d vDirNext = vP0 - vPv;
                        IwExtent1d vFullBoxInterval;
                        if (vDir.LengthSquared() > IwTolerance.IwDefaultTolerance) {
                            IwVector3d vX, vY, vZ;
                            vDir.MakeUnitOrthoVectors(vDirNext, out vX, out vY, out vZ);
                            vPseudoBox.SetBasis(vX, vY, vZ);
                        }
                        else {
                            vPseudoBox.Init();
                        }
                        // The intervals are emptied before the points are added, so the box holds
                        // only this span's points.
                        vFullBoxInterval = new IwExtent1d();
                        vFullBoxInterval.Init();
                        vPseudoBox.SetIntervals(vFullBoxInterval, vFullBoxInterval, vFullBoxInterval);
                        vPseudoBox.AddPoint3d(vP0);
                        vPseudoBox.AddPoint3d(vP0 + vFullBoxVert);
                        vPseudoBox.AddPoint3d(vPu);
                        vPseudoBox.AddPoint3d(vPu + vFullBoxVert);
                        vPseudoBox.AddPoint3d(vPv);
                        vPseudoBox.AddPoint3d(vPv + vFullBoxVert);
                        vPseudoBox.AddPoint3d(vPuv);
                        vPseudoBox.AddPoint3d(vPuv + vFullBoxVert);
                        pCache.SetNodePseudoBox(nNode, vPseudoBox);
                    }
                    if (bDoPolarBox) {
                        IwPolarBox vPolarBox = new IwPolarBox();
                        // This indexes the corner-normal grid: +1 is the next u corner and
                        // +nUSpans + 1 is the next v row.
                        int nIndex = nV * (nUSpans + 1) + nU;
                        if (!m_bOptimize) {
                            IwExtent2d vAuxDomain = pCache.GetAuxUVDomain(vNode.m_pData);
                            EvaluateNormal(vAuxDomain.Evaluate(0.0, 0.0), false, false, out aNormals[nIndex]);
                            EvaluateNormal(vAuxDomain.Evaluate(1.0, 0.0), false, false, out aNormals[nIndex + 1]);
                            EvaluateNormal(vAuxDomain.Evaluate(0.0, 1.0), false, false, out aNormals[nIndex + nUSpans + 1]);
                            EvaluateNormal(vAuxDomain.Evaluate(1.0, 1.0), false, false, out aNormals[nIndex + nUSpans + 2]);
                        }
                        vPolarBox.AddVector3d(aNormals[nIndex]);
                        vPolarBox.AddVector3d(aNormals[nIndex + 1]);
                        vPolarBox.AddVector3d(aNormals[nIndex + nUSpans + 1]);
                        vPolarBox.AddVector3d(aNormals[nIndex + nUSpans + 2]);
                        pCache.SetNodePolarBox(nNode, vPolarBox);
                    }
                }
            }
        }

        /// Calculates the continuities of this surface on a given surface parameter.
        /// <param name="eSurfParam"> Surface parameter u or v.</param> 
        /// <param name="reMinContinuityInSurfaceKnot"> 
        ///   Minimum continuity found between knots.
        /// </param> 
        /// <param name="rContinuitiesAtKnots"> 
        ///   Continuity values at each knot of selected surface parameter
        /// </param>
        public override void CalculateContinuities(
           IwSrfParamType eSurfParam,
           out IwContinuityType reMinContinuityInSurfaceKnot,
           IwTArray<IwContinuityType> rContinuitiesAtKnots
          ) {
            // A domain end short of the full 0 to 360 range is an open boundary and counts as
            // discontinuous. A full turn joins smoothly.
            reMinContinuityInSurfaceKnot = IwContinuityType.MathContinuity1And2;
            if (eSurfParam == IwSrfParamType.U) {
                if (NaturalUVDomain.Min.x > 0) {
                    rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
                    reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
                }
                else {
                    rContinuitiesAtKnots.Add(IwContinuityType.MathContinuity1And2);
                }

                if (NaturalUVDomain.Max.x < 360) {
                    rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
                    reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
                }
                else {
                    rContinuitiesAtKnots.Add(IwContinuityType.MathContinuity1And2);
                }
            }
            else {
                if (NaturalUVDomain.Min.y > 0) {
                    rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
                    reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
                }
                else {
                    rContinuitiesAtKnots.Add(IwContinuityType.MathContinuity1And2);
                }

                if (NaturalUVDomain.Max.y < 360) {
                    rContinuitiesAtKnots.Add(IwContinuityType.Discontinuous);
                    reMinContinuityInSurfaceKnot = IwContinuityType.Discontinuous;
                }
                else {
                    rContinuitiesAtKnots.Add(IwContinuityType.MathContinuity1And2);
                }
            }
        }

        /// Advisory.
        /// <returns> 
        /// False.
        /// </returns>
        public override bool InsideOutFlag {
            get { return false; }
        }

        /// Replaces the analytic (STEP) domain of the torus.
        /// <param name="crNewSTEPUVDomain">New domain in degrees.</param>
        public override void AdjustSTEPUVDomain(IwPeriodicUVDomain crNewSTEPUVDomain) {
            m_vAnalUVDomain = crNewSTEPUVDomain;
        }

        /// Creates the generator of the torus at a given angle about its axis: the tube circle,
        /// which is the u iso-curve at that angle.
        /// <param name="dAngleDegArg">Angle about the axis in degrees.</param>
        /// <param name="rpGeneratorCurveArg">The tube circle.</param>
        public override void CreateGeneratorFromAngle(double dAngleDegArg, out IwCurve rpGeneratorCurveArg) {
            CreateIsoParametricCurve(IwSrfParamType.U, dAngleDegArg, 0.0, out rpGeneratorCurveArg, null);
        }

        /// Finds the analytic parameters (degrees) of a point on the torus: u is the angle about
        /// the axis from the XAxis, v the angle about the tube centre from the radial direction.
        /// Angles are moved by whole turns into crAnalUVDomain. A point on the axis is a pole; a
        /// point at the start of a full 360-degree range lies on the seam.
        /// <param name="crAnalUVDomain">Analytic domain in degrees.</param>
        /// <param name="crPointOnSurf">Point on the torus.</param>
        /// <param name="d3DTolerance">3D tolerance for the pole and seam tests.</param>
        /// <param name="rdAnalUVParameter">Analytic parameters of the point.</param>
        /// <param name="reLocation">Where the point lies on the domain.</param>
        public override void STEPInversion(IwPeriodicUVDomain crAnalUVDomain, IwVector3d crPointOnSurf,
            double d3DTolerance, out IwVector2d rdAnalUVParameter, out IwLocationType reLocation) {
            IwVector3d vLocal = crPointOnSurf - m_vPosition.Origin;
            double dX = vLocal.Dot(m_vPosition.XAxis);
            double dY = vLocal.Dot(m_vPosition.YAxis);
            double dZ = vLocal.Dot(m_vPosition.ZAxis);
            double dAxisDist = Math.Sqrt(dX * dX + dY * dY);
            double[] adAngles = {
                IwMath.RadiansToDegrees(Math.Atan2(dY, dX)),
                IwMath.RadiansToDegrees(Math.Atan2(dZ, dAxisDist - m_dMajorRadius)) };
            double[] adMin = { crAnalUVDomain.Min.x, crAnalUVDomain.Min.y };
            double[] adMax = { crAnalUVDomain.Max.x, crAnalUVDomain.Max.y };
            // Arc length per degree in u and v, used to test the seam in 3D.
            double[] adScale = { dAxisDist * Math.PI / 180.0, m_dMinorRadius * Math.PI / 180.0 };
            bool[] abSeam = new bool[2];
            const double dAngleEps = 1.0e-9;
            for (int i = 0; i < 2; i++) {
                while (adAngles[i] < adMin[i] - dAngleEps)
                    adAngles[i] += 360.0;
                while (adAngles[i] > adMax[i] + dAngleEps)
                    adAngles[i] -= 360.0;
                abSeam[i] = adMax[i] - adMin[i] >= 360.0 - dAngleEps &&
                    Math.Min(Math.Abs(adAngles[i] - adMin[i]), Math.Abs(adAngles[i] - adMax[i])) * adScale[i] <= d3DTolerance;
            }
            rdAnalUVParameter = new IwVector2d(adAngles[0], adAngles[1]);
            if (dAxisDist <= d3DTolerance)
                reLocation = IwLocationType.Pole;
            else if (abSeam[0] && abSeam[1])
                reLocation = IwLocationType.UVSeam;
            else if (abSeam[0])
                reLocation = IwLocationType.USeam;
            else if (abSeam[1])
                reLocation = IwLocationType.VSeam;
            else
                reLocation = IwLocationType.Interior;
        }
        /// Gets the parametric bounds of this analytic surface.
        /// <returns> 
        /// Surface periodic domain. These parametric bounds are not limited 
        /// to lie within the native 0 to 360 range.
        /// </returns>
        public override IwExtent2d PeriodicUVDomainUnbounded {
            get { return new IwExtent2d(m_vAnalUVDomain.TrimMin, m_vAnalUVDomain.TrimMax); }
        }

        /// <summary>
        /// This splits the circle at the one or two parameters in crParams within its own interval. When
        /// crParams spans the full circle or is empty, the circle itself is returned in rPieces
        /// unchanged.
        /// </summary>
        private static IwStatus SplitCircleAtParameters(IwCircle pCircle, IwExtent1d crParams, IwTArray<IwCircle> rPieces) {
            rPieces.ReSet();
            IwTArray<IwExtent1d> aIntervals = new IwTArray<IwExtent1d>();
            if (Math.Abs(crParams.Min) <= IwTolerance.IwDefaultTolerance && Math.Abs(crParams.Max - 360.0) <= IwTolerance.IwDefaultTolerance) {
                rPieces.Add(pCircle);
                return IwStatus.Success;
            }
            // These values are the bounds of an extent that received no values, meaning there is
            // nowhere to split.
            if (crParams.Min == 1.7976931348623158e+307 || crParams.Max == -1.7976931348623158e+307) {
                rPieces.Add(pCircle);
                return IwStatus.Success;
            }
            // A single split parameter cuts the circle's own interval in two at that value.
            if (crParams.Length <= IwTolerance.IwDefaultTolerance) {
                IwExtent1d vSTEPInterval = pCircle.STEPInterval;
                IwExtent1d vLower = new IwExtent1d(vSTEPInterval.Min, crParams.Min);
                IwExtent1d vUpper = new IwExtent1d(crParams.Min, vSTEPInterval.Max);
                aIntervals.Add(vLower);
                aIntervals.Add(vUpper);
            }
            else if (Math.Abs(crParams.Min) <= IwTolerance.IwDefaultTolerance) {
                IwExtent1d vUpper = new IwExtent1d(crParams.Max, pCircle.STEPInterval.Max);
                aIntervals.Add(crParams);
                aIntervals.Add(vUpper);
            }
            else if (Math.Abs(crParams.Max - 360.0) <= IwTolerance.IwDefaultTolerance) {
                IwExtent1d vLower = new IwExtent1d(pCircle.STEPInterval.Min, crParams.Min);
                aIntervals.Add(vLower);
                aIntervals.Add(crParams);
            }
            else {
                IwExtent1d vSTEPInterval = pCircle.STEPInterval;
                IwExtent1d vLower = new IwExtent1d(vSTEPInterval.Min, crParams.Min);
                IwExtent1d vUpper = new IwExtent1d(crParams.Max, vSTEPInterval.Max);
                aIntervals.Add(vLower);
                aIntervals.Add(crParams);
                aIntervals.Add(vUpper);
            }
            for (int nIndex = 0; nIndex < aIntervals.Size; ++nIndex) {
                IwExtent1d vInterval = aIntervals[nIndex];
                // Zero-length intervals, produced when a split value sits on 0 or 360, are not
                // returned as pieces.
                if (vInterval.Length > IwTolerance.IwDefaultTolerance) {
                    IwCircle pNewCircle = new IwCircle(pCircle);
                    pNewCircle.AdjustSTEPInterval(vInterval);
                    rPieces.Add(pNewCircle);
                }
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Up to two plane crossings are added to rParams as circle parameters. rbIntersects stays
        /// false when the plane misses. A crossing that cannot be projected back onto the circle
        /// returns Error.
        /// </summary>
        private static IwStatus IntersectCircleWithPlane(IwCircle pCircle, IwVector3d crPlanePoint, IwVector3d crPlaneNormal, double dTolerance, ref IwExtent1d rParams, out bool rbIntersects) {
            rbIntersects = false;
            int nPoints = 0;
            IwVector3d[] aPoints = new IwVector3d[2];
            IwGeometryUtilities.CirclePlaneIntersect(dTolerance, pCircle.Radius, pCircle.Position.Origin, pCircle.Position.ZAxis, crPlanePoint, crPlaneNormal, out nPoints, ref aPoints);
            if (nPoints != 1 && nPoints != 2)
                return IwStatus.Success;
            double dDist = 0;
            double dParam = 0;
            bool bFound = false;
            IwExtent1d vDomain = new IwExtent1d(pCircle.AnalyticInterval.Min, pCircle.AnalyticInterval.Max);
            pCircle.DropPointSTEP(vDomain, aPoints[0], dTolerance, 0, out bFound, out dParam, out dDist);
            if (bFound == false)
                return IwStatus.Error;
            rParams.AddValue(dParam);
            if (nPoints == 2) {
                pCircle.DropPointSTEP(vDomain, aPoints[1], dTolerance, 0, out bFound, out dParam, out dDist);
                if (bFound == false)
                    return IwStatus.Error;
                rParams.AddValue(dParam);
            }
            rbIntersects = true;
            return IwStatus.Success;
        }
        /// <summary>
        /// The arc's side is judged at its parametric midpoint. A midpoint on the plane counts as
        /// not positive.
        /// </summary>
        private static IwStatus IsArcOnPositiveSide(IwCircle pCircle, IwExtent1d crInterval, IwVector3d crPlanePoint, IwVector3d crPlaneNormal, out bool rbPositive) {
            rbPositive = false;
            double dMid = (crInterval.Min + crInterval.Max) / 2;
            IwVector3d[] aPoint = new IwVector3d[1];
            pCircle.EvaluateSTEP(dMid, 0, true, aPoint);
            IwVector3d vProjected;
            IwGeometryUtilities.PointProjectToPlane(aPoint[0], crPlanePoint, crPlaneNormal, out vProjected);
            if ((aPoint[0] - vProjected).Dot(crPlaneNormal) > 0)
                rbPositive = true;
            return IwStatus.Success;
        }
        /// <summary>
        /// This keeps the part of the circle on the positive side of the plane, which crParams
        /// bounds. rbKept is false when nothing stays.
        /// </summary>
        private static IwStatus TrimCircleByPlane(IwCircle pCircle, IwVector3d crPlanePoint, IwVector3d crPlaneNormal, IwExtent1d crParams, out bool rbKept) {
            rbKept = false;
            IwExtent1d vDomain = new IwExtent1d(pCircle.AnalyticInterval.Min, pCircle.AnalyticInterval.Max);
            if (crParams.IsContainedBy(vDomain)) {
                bool bPositive = false;
                if (IsArcOnPositiveSide(pCircle, crParams, crPlanePoint, crPlaneNormal, out bPositive) != IwStatus.Success)
                    return IwStatus.Error;
                if (bPositive == true) {
                    pCircle.AdjustSTEPInterval(crParams);
                    rbKept = true;
                }
                else {
                    return IwStatus.Success;
                }
            }
            else if ((vDomain.ContainsValue(crParams.Min) || vDomain.ContainsValue(crParams.Max)) &&
                     !vDomain.IsValueOnBoundary(crParams.Min) && !vDomain.IsValueOnBoundary(crParams.Max)) {
                double dSplit = 0;
                if (vDomain.ContainsValue(crParams.Min)) {
                    dSplit = crParams.Min;
                }
                else if (vDomain.ContainsValue(crParams.Max)) {
                    dSplit = crParams.Max;
                }
                IwExtent1d vLower = new IwExtent1d(vDomain.Min, dSplit);
                IwExtent1d vUpper = new IwExtent1d(dSplit, vDomain.Max);

                bool bLowerPositive = false;

                if (IsArcOnPositiveSide(pCircle, vLower, crPlanePoint, crPlaneNormal, out bLowerPositive) != IwStatus.Success)
                    return IwStatus.Error;
                if (bLowerPositive == true)
                    pCircle.AdjustSTEPInterval(vLower);
                else
                    pCircle.AdjustSTEPInterval(vUpper);

                rbKept = true;
            }
            else {
                bool bPositive = false;
                if (IsArcOnPositiveSide(pCircle, vDomain, crPlanePoint, crPlaneNormal, out bPositive) != IwStatus.Success)
                    return IwStatus.Error;
                if (bPositive == true) {
                    rbKept = true;
                }
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// This clips a circle to the convex quadrilateral aCorners[0..3], one edge at a time. Arcs
        /// outside any edge are dropped, and rResult receives the surviving arcs. aCorners needs
        /// five entries, with the fifth equal to the first.
        /// </summary>
        private static IwStatus TrimCircleToBoundary(double dTolerance, IwCircle pCircle, IwTArray<IwVector3d> aCorners, IwTArray<IwCurve> rResult) {
            rResult.ReSet();
            IwAxis2Placement vPos = pCircle.Position;
            IwVector3d vNormal = vPos.ZAxis;
            IwVector3d vCentroid = new IwVector3d(0, 0, 0);
            for (int nCorner = 0; nCorner < 4; nCorner++)
                vCentroid += aCorners[nCorner];
            vCentroid /= 4.0;
            IwTArray<IwCircle> aRemaining = new IwTArray<IwCircle>();
            IwTArray<IwCircle> aPieces = new IwTArray<IwCircle>();
            aRemaining.Add(pCircle);
            for (int nEdge = 0; nEdge < 4; nEdge++) {
                // Once the only entry left has been dropped, nothing remains to clip.
                if (aRemaining.Size == 1 && aRemaining[0] == null)
                    break;
                IwVector3d vEdgeStart = aCorners[nEdge];
                IwVector3d vEdgeDir = aCorners[nEdge + 1] - vEdgeStart;
                IwVector3d vSideNormal = vNormal * vEdgeDir;
                IwVector3d vSidePoint = vEdgeStart;
                IwVector3d vToCentroid = vCentroid - vEdgeStart;
                // The side normal is made to point toward the centroid, so the positive side of
                // every edge is the inside of the quadrilateral.
                if (vSideNormal.Dot(vToCentroid) < 0)
                    vSideNormal = -1.0 * vSideNormal;
                int nVisited = 0;
                // Pieces appended during this edge are already on the inner side. nCount and
                // nVisited stop the loop before it reaches them, so they are tested only against
                // later edges.
                int nCount = aRemaining.Size;
                for (int nCircle = 0; nCircle < aRemaining.Size; nCircle++) {
                    if (aRemaining[nCircle] == null) {
                        nVisited++;
                        continue;
                    }
                    IwCircle vCircle = aRemaining[nCircle];
                    IwExtent1d vInterval = new IwExtent1d(vCircle.AnalyticInterval.Min, vCircle.AnalyticInterval.Max);
                    bool bCrossed = false;
                    IwExtent1d vCrossParams = new IwExtent1d();
                    int nHits = 0;
                    double[] aHitParams = new double[2];
                    IwGeometryUtilities.LineCoPlanarCircleIntersect(vEdgeStart, vEdgeDir, vCircle.Position.Origin, vCircle.Position.ZAxis,
                                                                    vCircle.Radius, dTolerance, out nHits, aHitParams);
                    // Only a full two-point crossing splits the arc. A tangent touch or a miss
                    // falls through to the whole-arc side test.
                    if (nHits != 2)
                        bCrossed = false;
                    else {
                        double dDist = 0;
                        double dParam = 0;
                        bool bFound = false;
                        IwVector3d vHit0 = vEdgeStart + aHitParams[0] * vEdgeDir;
                        IwVector3d vHit1 = vEdgeStart + aHitParams[1] * vEdgeDir;
                        vCircle.DropPointSTEP(vInterval, vHit0, dTolerance, 0, out bFound, out dParam, out dDist);
                        if (bFound == false)
                            return IwStatus.Error;
                        // Only hits inside the arc's own parameter range count as split points.
                        if (vInterval.ContainsValue(dParam)) {
                            vCrossParams.AddValue(dParam);
                            bCrossed = true;
                        }
                        vCircle.DropPointSTEP(vInterval, vHit1, dTolerance, 0, out bFound, out dParam, out dDist);
                        if (bFound == false)
                            return IwStatus.Error;
                        if (vInterval.ContainsValue(dParam)) {
                            vCrossParams.AddValue(dParam);
                            bCrossed = true;
                        }
                    }
                    if (bCrossed == true) {
                        if (SplitCircleAtParameters(vCircle, vCrossParams, aPieces) != IwStatus.Success)
                            return IwStatus.Error;
                        // The original arc is replaced by those of its pieces that lie on the
                        // inner side.
                        aRemaining[nCircle] = null;
                        for (int nPiece = 0; nPiece < aPieces.Size; nPiece++) {
                            IwCircle vPiece = aPieces[nPiece];
                            bool bInside = false;
                            IwExtent1d vPieceInterval = new IwExtent1d(vPiece.AnalyticInterval.Min, vPiece.AnalyticInterval.Max);
                            if (IsArcOnPositiveSide(vPiece, vPieceInterval, vSidePoint, vSideNormal, out bInside) != IwStatus.Success)
                                return IwStatus.Error;
                            if (bInside == true)
                                aRemaining.Add(vPiece);
                        }
                    }
                    else {
                        bool bKeep = false;
                        IwExtent1d vWholeInterval = new IwExtent1d(vCircle.AnalyticInterval.Min, vCircle.AnalyticInterval.Max);
                        if (IsArcOnPositiveSide(vCircle, vWholeInterval, vSidePoint, vSideNormal, out bKeep) != IwStatus.Success)
                            return IwStatus.Error;
                        if (bKeep == false) {
                            aRemaining[nCircle] = null;
                        }
                    }
                    nVisited++;
                    if (nVisited == nCount)
                        break;
                }
            }
            for (int nIndex = 0; nIndex < aRemaining.Size; nIndex++) {
                if (aRemaining[nIndex] != null)
                    rResult.Add(aRemaining[nIndex]);
            }
            return IwStatus.Success;
        }

        /// Calculates intersections of this torus with an IwBSPlane. If no intersections 
        /// are found, returns NULL; if only tangent intersections are found, returns 
        /// an IwPoint3d for each point of tangency.
        /// <param name="crUVDomain">
        ///   UV domain in which to calculate intersections.
        /// </param>
        /// <param name="crPlane">
        ///   Plane to intersect.
        /// </param>
        /// <param name="crOtherUVDomain">
        ///   UV domain of plane.
        /// </param>
        /// <param name="bUseSurfaceEdges">
        ///   For each surface edge, indicate whether or not you want the algorithm to calculate
        ///   intersections at that edge. Options are: [west, east, south, north].
        /// </param>
        /// <param name="pdOpt3DApproximationTol">
        ///   The resulting 3D curve may deviate from the true intersection curve by as much
        ///   as this tolerance.
        /// </param>
        /// <param name="pdOptAngleTolRadians">
        ///   The angle according to the surface normals that is the minimum allowed
        ///   to be .
        /// </param>
        /// <param name="rbNeedsMoreIntersections">
        ///   On return, is set to TRUE if there are wierd situations preventing a robust intersection.
        /// </param>
        /// <param name="pOpt3DCurves">
        ///    Optional resulting 3D curves.
        /// </param>
        /// <param name="pOptSurface1UVCurves">
        ///   An array of 2D curves in the UV parameter space of this surface
        ///   (resulting from the intersection). This array is parallel to the pOpt3DCurves
        ///   (that means has the same number of entries as pOpt3DCurves arrays).
        /// </param>
        /// <param name="pOptSurface2UVCurves">
        ///    An array of 2D curves in the UV parameter space of plane
        ///    (resulting from the intersection). This array is parallel to the pOpt3DCurves
        ///    (that means has the same number of entries as pOpt3DCurves arrays).
        /// </param>
        /// <param name="pOptCurveTypes">
        ///    An array describing whether or not pieces of the intersection 
        ///    curves found are tangent or crossing the other surface (parallel
        ///    or non-parallel).
        /// </param>
        /// <param name="pOptDeviations">
        ///    An array containing the deviation found at each intersection curve
        ///    meaning the distance from the approximation to the true intersection.
        /// </param>
        /// <returns>
        /// Success if the intersection is found. Error if the intersection is not found.
        /// </returns>
        public IwStatus IntersectWithPlane(
            IwExtent2d crUVDomain,
            IwBSPlane crPlane,
            IwExtent2d crOtherUVDomain,
            bool[] bUseSurfaceEdges,
            double? pdOpt3DApproximationTol,
            double pdOptAngleTolRadians,
            out bool rbNeedsMoreIntersections,
            IwTArray<IwCurve> pOpt3DCurves,
            IwTArray<IwCurve> pOptSurface1UVCurves,
            IwTArray<IwCurve> pOptSurface2UVCurves,
            IwTArray<IwTsectCurveType> pOptCurveTypes,
            IwTArray<double> pOptDeviations
          ) {
            rbNeedsMoreIntersections = false;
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
            IwExtent3d vBoundingBoxSurface = new IwExtent3d();
            IwExtent3d vBoundingBoxPlane = new IwExtent3d();
            // If the boxes are disjoint there is no intersection: Success is returned with the
            // output arrays left empty.
            CalculateBoundingBox(crUVDomain, ref vBoundingBoxSurface);
            crPlane.CalculateBoundingBox(crOtherUVDomain, ref vBoundingBoxPlane);
            double dExpString = IwTolerance.IwDefaultTolerance;
            // The approximation tolerance, when given, also serves as the distance tolerance for
            // every later test.
            if (pdOpt3DApproximationTol != null)
                dExpString = (double)pdOpt3DApproximationTol;
            // Only the plane box is grown by the tolerance, so touching within tolerance is not
            // rejected.
            vBoundingBoxPlane.ExpandAbsolute(dExpString);
            if (vBoundingBoxSurface.AreDisjoint(vBoundingBoxPlane))
                return IwStatus.Success;
            IwAxis2Placement vPos = Position;
            double dMajorRadius = m_dMajorRadius;
            double dMinorRadius = m_dMinorRadius;
            IwVector3d vTorusZAxis = vPos.ZAxis;
            IwVector3d vTorusOrigin = vPos.Origin;
            IwExtent2d vTorusAnalUVDomain = new IwExtent2d(m_vAnalUVDomain.Min, m_vAnalUVDomain.Max);
            bool bTorusUVSwap = m_bSwapUV;
            IwVector3d vPlaneZAxis = crPlane.Position.ZAxis;
            IwVector3d vPlaneOrigin = crPlane.Position.Origin;
            bool bParallel = false;
            double dAngleDeg;
            double dAngleTol = 1e-6;
            vTorusZAxis.AngleBetweenInRadians(vPlaneZAxis, out dAngleDeg);
            IwAxis2Placement vInvPos = new IwAxis2Placement();
            vPos.Invert(ref vInvPos);
            IwTArray<IwCircle> aIntersectCircles = new IwTArray<IwCircle>();
            // The two normals are nearly parallel, so the plane is perpendicular to the axis of
            // revolution. The returned angle is in radians, and dAngleTol is compared with it in
            // radians.
            if (dAngleDeg < dAngleTol || Math.PI - dAngleDeg < dAngleTol) {
                IwVector3d vOriginPlaneInTorusILCS;
                vInvPos.TransformPoint(vPlaneOrigin, out vOriginPlaneInTorusILCS);
                double dZDist = vOriginPlaneInTorusILCS.z;
                // A plane further than r (plus tolerance) from the equator along the axis misses
                // the tube entirely.
                if (dZDist > dMinorRadius + dExpString || dZDist < -1.0 * dMinorRadius - dExpString)
                    return IwStatus.Success;
                IwExtent1d vPlaneUInterval = new IwExtent1d(
                  vTorusAnalUVDomain.Min.y,
                  vTorusAnalUVDomain.Max.y
                );
                IwExtent1d vPlaneVInterval = new IwExtent1d(
                  vTorusAnalUVDomain.Min.x,
                  vTorusAnalUVDomain.Max.x
                );
                // When u and v are swapped, the roles of the x and y domain ranges swap as well.
                if (bTorusUVSwap == true) {
                    vPlaneVInterval.SetMinMax(vTorusAnalUVDomain.Min.y, vTorusAnalUVDomain.Max.y);
                    vPlaneUInterval.SetMinMax(vTorusAnalUVDomain.Min.x, vTorusAnalUVDomain.Max.x);
                }
                // A plane strictly between the top and bottom of the tube cuts it in two coaxial
                // circles of radius R ∓ sqrt(r² - z²). For example, R = 10, r = 2 and z = 1 give
                // radii 8.268 and 11.732.
                if (dZDist > -1.0 * dMinorRadius + dExpString &&
                    dZDist < dMinorRadius - dExpString) {
                    bool bUCircle = true;
                    bool bVCircle = true;
                    // When the tube angle range is the full 360 degrees, both circles are kept
                    // without testing.
                    if (Math.Abs(vPlaneUInterval.Length - 360.0) > IwTolerance.IwDefaultTolerance) {
                        double dUMin = 0.0;
                        double dVMin = 0.0;
                        // This is the tube angle where the cut lies, asin(|z| / r). For z = 1 and
                        // r = 2 it is 30 degrees, giving 150 for the inner circle and 30 for the
                        // outer circle when z > 0. For z < 0 they are 210 and 330.
                        double dAngle = Math.Asin(Math.Abs(dZDist / dMinorRadius));
                        dAngle = IwMath.RadiansToDegrees(dAngle);
                        if (Math.Abs(dZDist) <= IwTolerance.IwDefaultTolerance) {
                            dUMin = 180;
                            dVMin = 0;
                        }
                        else if (dZDist < -1E-12) {
                            dUMin = 180.0 + dAngle;
                            dVMin = 360.0 - dAngle;
                        }
                        else {
                            dUMin = 180.0 - dAngle;
                            dVMin = dAngle;
                        }
                        if (vPlaneUInterval.ContainsValue(dUMin) == false)
                            bUCircle = false;
                        if (vPlaneUInterval.ContainsValue(dVMin) == false)
                            bVCircle = false;
                    }
                    // If neither circle's tube angle falls inside the domain, the plane meets no
                    // part of this patch.
                    if (bUCircle == false && bVCircle == false)
                        return IwStatus.Success;
                    IwVector3d vCenter = vTorusOrigin + vTorusZAxis * dZDist;
                    double dCircleRadius = IwMath.Sqrt(dMinorRadius * dMinorRadius - dZDist * dZDist);
                    double dURadius = dMajorRadius - dCircleRadius;
                    double dVRadius = dMajorRadius + dCircleRadius;
                    if (bUCircle == true) {
                        IwCircle vUCircle = new IwCircle(vCenter,
                            vPos.XAxis,
                            vPos.YAxis,
                            new IwPeriodicExtent1d(
                                vPlaneVInterval.Min,
                                vPlaneVInterval.Max
                            ),
                            dURadius,
                            3
                        );
                        if (vUCircle == null) {
                            rbNeedsMoreIntersections = true;
                            return IwStatus.Success;
                        }
                        aIntersectCircles.Add(vUCircle);
                    }
                    if (bVCircle == true) {
                        IwCircle vVCircle = new IwCircle(vCenter,
                            vPos.XAxis,
                            vPos.YAxis,
                            new IwPeriodicExtent1d(
                                vPlaneVInterval.Min,
                                vPlaneVInterval.Max
                            ),
                            dVRadius,
                            3
                        );
                        if (vVCircle == null) {
                            rbNeedsMoreIntersections = true;
                            return IwStatus.Success;
                        }
                        aIntersectCircles.Add(vVCircle);
                    }
                }
                else {
                    // A plane within tolerance of the top or bottom of the tube touches it along a
                    // single circle of radius R, at tube angle 90 or 270.
                    IwVector3d vCenter = new IwVector3d();
                    if (dZDist >= -1.0 * dMinorRadius - dExpString &&
                        dZDist <= -1.0 * dMinorRadius + dExpString) {
                        if (vPlaneUInterval.ContainsValue(270.0 - dAngleTol) == false)
                            return IwStatus.Success;
                        vCenter = vTorusOrigin - vTorusZAxis * dMinorRadius;
                    }
                    else if (dZDist >= dMinorRadius - dExpString &&
                             dZDist <= dMinorRadius + dExpString) {
                        if (vPlaneUInterval.ContainsValue(90.0 - dAngleTol) == false)
                            return IwStatus.Success;
                        vCenter = vTorusOrigin + vTorusZAxis * dMinorRadius;
                    }
                    double dCenterRadius = dMajorRadius;
                    IwCircle vCenterCircle = new IwCircle(vCenter,
                      vPos.XAxis,
                      vPos.YAxis,
                      new IwPeriodicExtent1d(
                        vPlaneVInterval.Min,
                        vPlaneVInterval.Max
                      ),
                      dCenterRadius,
                      3
                    );
                    if (vCenterCircle == null) {
                        rbNeedsMoreIntersections = true;
                        return IwStatus.Success;
                    }
                    aIntersectCircles.Add(vCenterCircle);
                }
            }
            else {
                double dDist = 0;
                // A tilted plane that misses the origin yields a general quartic section. This
                // method does not build such curves and only raises the flag.
                IwGeometryUtilities.PlanePointDistance(vPlaneOrigin, vPlaneZAxis, vTorusOrigin, out dDist);
                if (dDist > IwTolerance.IwDefaultTolerance) {
                    rbNeedsMoreIntersections = true;
                    return IwStatus.Success;
                }
                IwExtent1d vTorusUInterval = new IwExtent1d(
                  vTorusAnalUVDomain.Min.x,
                  vTorusAnalUVDomain.Max.x
                );
                IwExtent1d vTorusVInterval = new IwExtent1d(
                  vTorusAnalUVDomain.Min.y,
                  vTorusAnalUVDomain.Max.y
                );
                if (bTorusUVSwap == true) {
                    vTorusUInterval.SetMinMax(vTorusAnalUVDomain.Min.y, vTorusAnalUVDomain.Max.y);
                    vTorusVInterval.SetMinMax(vTorusAnalUVDomain.Min.x, vTorusAnalUVDomain.Max.x);
                }
                // The plane contains the axis, so it cuts two meridian circles of radius r. Their
                // centres are where the ring of radius R crosses the plane.
                if (Math.Abs(Math.PI / 2.0 - dAngleDeg) < dAngleTol) {
                    int nVersicycles = 0;
                    IwVector3d[] aVersicycles = new IwVector3d[2];
                    IwGeometryUtilities.CirclePlaneIntersect(
                      dExpString,
                      dMajorRadius,
                      vTorusOrigin,
                      vTorusZAxis,
                      vPlaneOrigin,
                      vPlaneZAxis,
                      out nVersicycles,
                      ref aVersicycles
                    );
                    // A plane through the axis crosses the ring in two points, so any other count
                    // returns Error.
                    if (nVersicycles != 2)
                        return IwStatus.Error;
                    double dURadius = 0;
                    double dVRadius = 0;
                    double dTorusCenterRadAngle = 0;
                    IwVector3d vOrigToTop = aVersicycles[0] - vTorusOrigin;
                    vOrigToTop.Unitize();
                    IwVector3d vXAxis = vPos.XAxis;
                    vTorusZAxis.CCWAngleBetweenInRadians(vXAxis, vOrigToTop, out dTorusCenterRadAngle);
                    dTorusCenterRadAngle = IwMath.RadiansToDegrees(dTorusCenterRadAngle);
                    // The meridian angles are set 180 degrees apart. A negative CCW angle is
                    // shifted up by 360 to stay in 0 to 360.
                    if (dTorusCenterRadAngle >= 0) {
                        dURadius = dTorusCenterRadAngle;
                        dVRadius = 180 + dTorusCenterRadAngle;
                    }
                    else {
                        dURadius = 360 + dTorusCenterRadAngle;
                        dVRadius = 180 + dTorusCenterRadAngle;
                    }
                    bool bUCircle = true;
                    bool bVCircle = true;
                    // With a full ring range both meridians are kept. Otherwise only those whose
                    // angle lies in the u interval are kept.
                    if (Math.Abs(vTorusUInterval.Length - 360.0) > IwTolerance.IwDefaultTolerance) {
                        if (vTorusUInterval.ContainsValue(dURadius) == false)
                            bUCircle = false;
                        if (vTorusUInterval.ContainsValue(dVRadius) == false)
                            bVCircle = false;
                    }
                    if (bUCircle == false && bVCircle == false)
                        return IwStatus.Success;
                    if (bUCircle == true) {
                        IwCircle vTopCircle = new IwCircle(aVersicycles[0],
                                                            vOrigToTop,
                                                            vTorusZAxis,
                                                            new IwPeriodicExtent1d(
                                                                vTorusVInterval.Min,
                                                                vTorusVInterval.Max
                                                            ),
                                                            dMinorRadius,
                                                            3
                                                          );
                        aIntersectCircles.Add(vTopCircle);
                    }
                    if (bVCircle == true) {
                        IwCircle vBottomCircle = new IwCircle(aVersicycles[1],
                                                                -1.0 * vOrigToTop,
                                                                vTorusZAxis,
                                                                new IwPeriodicExtent1d(
                                                                    vTorusVInterval.Min,
                                                                    vTorusVInterval.Max
                                                                ),
                                                                dMinorRadius,
                                                                3
                                                              );
                        aIntersectCircles.Add(vBottomCircle);
                    }
                }
                else {
                    // The plane is tilted but passes through the torus origin. The code builds two
                    // circles of major radius R, centred r either side of the origin along
                    // vAxisCross, which are the Villarceau pair. They lie in the plane only when
                    // the plane touches the tube tangentially, and line 1337 checks for that.
                    IwVector3d vPlaneUVector = vPlaneZAxis * vTorusZAxis;
                    vPlaneUVector.Unitize();
                    int nVersicycles = 0;
                    IwVector3d[] aVersicycles = new IwVector3d[2];
                    IwGeometryUtilities.CirclePlaneIntersect(
                      dExpString,
                      dMajorRadius,
                      vTorusOrigin,
                      vTorusZAxis,
                      vTorusOrigin,
                      vPlaneUVector,
                      out nVersicycles,
                      ref aVersicycles
                    );
                    if (nVersicycles != 2)
                        return IwStatus.Error;
                    IwVector3d vFrontPoint;
                    IwGeometryUtilities.PointProjectToPlane(aVersicycles[0], vPlaneOrigin, vPlaneZAxis, out vFrontPoint);
                    // The plane point above the ring must lie exactly one minor radius from the
                    // ring point. If it does not, the plane is not in the bitangent position and
                    // the two circles do not lie on the torus, so the caller is told that more
                    // intersection work is needed.
                    if (Math.Abs(vFrontPoint.DistanceBetween(aVersicycles[0]) - dMinorRadius) > dExpString) {
                        rbNeedsMoreIntersections = true;
                        return IwStatus.Success;
                    }
                    IwVector3d vBackPoint;
                    // vOtherPoint is vFrontPoint mirrored through the torus origin. Both circles
                    // are split at the parameters of these two points.
                    vBackPoint = vFrontPoint - vTorusOrigin;
                    IwVector3d vOtherPoint = vTorusOrigin - vBackPoint;
                    vBackPoint.Unitize();
                    IwVector3d vAxisCross = vBackPoint * vPlaneZAxis;
                    vAxisCross.Unitize();
                    IwVector3d vMajorCenter = vTorusOrigin + vAxisCross * dMinorRadius;
                    IwVector3d vOtherMajorCenter = vTorusOrigin - vAxisCross * dMinorRadius;
                    IwExtent1d vMinorInterval = vTorusVInterval;
                    IwCircle vMajorCircle = new IwCircle(vMajorCenter, vAxisCross, vBackPoint, new IwPeriodicExtent1d(vMinorInterval.Min, vMinorInterval.Max), dMajorRadius, 3);
                    IwCircle vOtherMajorCircle = new IwCircle(vOtherMajorCenter, -1.0 * vAxisCross, vBackPoint, new IwPeriodicExtent1d(vMinorInterval.Min, vMinorInterval.Max), dMajorRadius, 3);
                    IwExtent1d vMajorCircleDomain = new IwExtent1d(vMajorCircle.AnalyticInterval.Min, vMajorCircle.AnalyticInterval.Max);
                    IwExtent1d vOtherMajorCircleDomain = new IwExtent1d(vOtherMajorCircle.AnalyticInterval.Min, vOtherMajorCircle.AnalyticInterval.Max);
                    IwExtent1d vMajorCircleParams = new IwExtent1d();
                    IwExtent1d vOtherMajorCircleParams = new IwExtent1d();
                    double dCircleParam = 0;
                    double dCircleDist = 0;
                    bool bDropped = false;
                    vMajorCircle.DropPointSTEP(vMajorCircleDomain, vFrontPoint, dExpString, 0, out bDropped, out dCircleParam, out dCircleDist);
                    if (bDropped == false)
                        return IwStatus.Error;
                    if (vMinorInterval.ContainsValue(dCircleParam))
                        vMajorCircleParams.AddValue(dCircleParam);
                    vMajorCircle.DropPointSTEP(vMajorCircleDomain, vOtherPoint, dExpString, 0, out bDropped, out dCircleParam, out dCircleDist);
                    if (bDropped == false)
                        return IwStatus.Error;
                    if (vMinorInterval.ContainsValue(dCircleParam))
                        vMajorCircleParams.AddValue(dCircleParam);
                    vOtherMajorCircle.DropPointSTEP(vOtherMajorCircleDomain, vFrontPoint, dExpString, 0, out bDropped, out dCircleParam, out dCircleDist);
                    if (bDropped == false)
                        return IwStatus.Error;
                    if (vMinorInterval.ContainsValue(dCircleParam))
                        vOtherMajorCircleParams.AddValue(dCircleParam);
                    vOtherMajorCircle.DropPointSTEP(vOtherMajorCircleDomain, vOtherPoint, dExpString, 0, out bDropped, out dCircleParam, out dCircleDist);
                    if (bDropped == false)
                        return IwStatus.Error;
                    if (vMinorInterval.ContainsValue(dCircleParam))
                        vOtherMajorCircleParams.AddValue(dCircleParam);
                    IwTArray<IwCircle> aVersicyclesMajorCircle = new IwTArray<IwCircle>();
                    IwTArray<IwCircle> aVersicyclesOtherMajorCircle = new IwTArray<IwCircle>();
                    if (SplitCircleAtParameters(vMajorCircle, vMajorCircleParams, aVersicyclesMajorCircle) != IwStatus.Success)
                        return IwStatus.Error;
                    if (SplitCircleAtParameters(vOtherMajorCircle, vOtherMajorCircleParams, aVersicyclesOtherMajorCircle) != IwStatus.Success)
                        return IwStatus.Error;
                    // A partial u range is trimmed by two half-planes through the axis at the u
                    // limits dMin and dMax. Each half-plane is oriented toward the point at mid u,
                    // so the arcs kept are the ones inside the u range.
                    if (Math.Abs(vTorusUInterval.Length - 360.0) > dExpString) {
                        double dMin = vTorusUInterval.Min;
                        double dMax = vTorusUInterval.Max;
                        IwCircle vMidMajorUCircle = new IwCircle(
                          vTorusOrigin,
                          vPos.XAxis,
                          vPos.YAxis,
                          new IwPeriodicExtent1d(0.0, 360.0),
                          dMajorRadius, /* The radius doesn't actually matter here. */
                          3
                        );
                        IwCircle vMidMinorUCircle = new IwCircle(
                          vTorusOrigin,
                          vPos.XAxis,
                          vPos.YAxis,
                          new IwPeriodicExtent1d(0.0, 360.0),
                          dMinorRadius, /* The radius doesn't actually matter here. */
                          3
                        );
                        IwVector3d[] aPos = new IwVector3d[1];
                        vMidMajorUCircle.EvaluateSTEP(
                          (dMin + dMax) / 2.0,
                          0,
                          true,
                          aPos
                        );
                        IwVector3d vUPoint = aPos[0];
                        for (int i = 0; i < 2; i++) {
                            double dAngle = 0;
                            if (i == 0)
                                dAngle = dMin;
                            else
                                dAngle = dMax;
                            vMidMinorUCircle.EvaluateSTEP(
                              dAngle,
                              0,
                              true,
                              aPos
                            );
                            IwVector3d vMinorPoint = aPos[0];
                            vMidMajorUCircle.EvaluateSTEP(
                              dAngle,
                              0,
                              true,
                              aPos
                            );
                            IwVector3d vMajorPoint = aPos[0];
                            IwVector3d vProjectPoint = vMinorPoint;
                            // The plane normal is perpendicular both to the radial direction at
                            // angle dAngle and to the axis, so the plane contains the axis and
                            // that direction.
                            IwVector3d vProjectNormal = (vMajorPoint - vMinorPoint) * vTorusZAxis;
                            vProjectNormal.Unitize();
                            IwVector3d vOutProject;
                            IwGeometryUtilities.PointProjectToPlane(
                              vUPoint,
                              vProjectPoint,
                              vProjectNormal,
                              out vOutProject
                            );
                            IwVector3d vDist = vUPoint - vOutProject;
                            // The normal is flipped to point toward mid u, so that "positive side"
                            // means inside the u range.
                            if (vDist.Dot(vProjectNormal) < 0)
                                vProjectNormal = -1.0 * vProjectNormal;
                            bool bMajorReversal = false;
                            IwExtent1d vMajorProjectInterval = new IwExtent1d();
                            IwExtent1d vMinorProjectInterval = new IwExtent1d();
                            if (IntersectCircleWithPlane(
                                  vMajorCircle,
                                  vProjectPoint,
                                  vProjectNormal,
                                  dExpString,
                                  ref vMajorProjectInterval,
                                  out bMajorReversal
                                ) != IwStatus.Success)
                                return IwStatus.Error;
                            if (IntersectCircleWithPlane(
                                  vOtherMajorCircle,
                                  vProjectPoint,
                                  vProjectNormal,
                                  dExpString,
                                  ref vMinorProjectInterval,
                                  out bMajorReversal
                                ) != IwStatus.Success)
                                return IwStatus.Error;
                            for (int j = 0; j < aVersicyclesMajorCircle.Size; j++) {
                                if (aVersicyclesMajorCircle[j] != null) {
                                    IwCircle vCircle = aVersicyclesMajorCircle[j];
                                    bool bCReversal = false;
                                    if (TrimCircleByPlane(vCircle, vProjectPoint, vProjectNormal, vMajorProjectInterval, out bCReversal) != IwStatus.Success)
                                        return IwStatus.Error;
                                    if (bCReversal == false) {
                                        vCircle.Dispose();
                                        aVersicyclesMajorCircle[j] = null;
                                    }
                                }
                            }
                            for (int j = 0; j < aVersicyclesOtherMajorCircle.Size; j++) {
                                if (aVersicyclesOtherMajorCircle[j] != null) {
                                    IwCircle vCircle = aVersicyclesOtherMajorCircle[j];
                                    bool bCReversal = false;
                                    if (TrimCircleByPlane(vCircle, vProjectPoint, vProjectNormal, vMinorProjectInterval, out bCReversal) != IwStatus.Success)
                                        return IwStatus.Error;
                                    if (bCReversal == false) {
                                        vCircle.Dispose();
                                        aVersicyclesOtherMajorCircle[j] = null;
                                    }
                                }
                            }
                        }
                    }
                    for (int i = 0; i < aVersicyclesMajorCircle.Size; i++) {
                        if (aVersicyclesMajorCircle[i] != null)
                            aIntersectCircles.Add(aVersicyclesMajorCircle[i]);
                    }
                    for (int i = 0; i < aVersicyclesOtherMajorCircle.Size; i++) {
                        if (aVersicyclesOtherMajorCircle[i] != null)
                            aIntersectCircles.Add(aVersicyclesOtherMajorCircle[i]);
                    }
                    bParallel = true;
                }
            }
            // The plane patch's corners bound the result, so circles are clipped to the finite
            // plane and not the whole infinite plane.
            IwVector3d vSurface0, vSurface1, vSurface2, vSurface3;
            crPlane.EvaluatePoint(crPlane.NaturalUVDomain.Evaluate(0.0, 0.0), out vSurface0);
            crPlane.EvaluatePoint(crPlane.NaturalUVDomain.Evaluate(1.0, 0.0), out vSurface1);
            crPlane.EvaluatePoint(crPlane.NaturalUVDomain.Evaluate(0.0, 1.0), out vSurface2);
            crPlane.EvaluatePoint(crPlane.NaturalUVDomain.Evaluate(1.0, 1.0), out vSurface3);
            IwTArray<IwVector3d> aPlaneBoundaryCorners = new IwTArray<IwVector3d>();
            aPlaneBoundaryCorners.Add(vSurface0);
            aPlaneBoundaryCorners.Add(vSurface1);
            // The order 0, 1, 3, 2 walks the patch boundary around its perimeter and not across a
            // diagonal. The repeated first corner closes the loop so that edge nEdge runs from
            // corner nEdge to corner nEdge + 1.
            aPlaneBoundaryCorners.Add(vSurface3);
            aPlaneBoundaryCorners.Add(vSurface2);
            aPlaneBoundaryCorners.Add(vSurface0); // Add this to be a loop.
            IwTArray<IwCurve> aTrimmedIntersectCircles = new IwTArray<IwCurve>();
            for (int i = 0; i < aIntersectCircles.Size; i++) {
                IwCircle vCircle = aIntersectCircles[i];
                IwTArray<IwCurve> aTrimmedCircle = new IwTArray<IwCurve>();
                if (TrimCircleToBoundary(dExpString, vCircle, aPlaneBoundaryCorners, aTrimmedCircle) != IwStatus.Success)
                    return IwStatus.Error;
                aTrimmedIntersectCircles.Append(aTrimmedCircle);
            }
            if (pOpt3DCurves != null) {
                if (aTrimmedIntersectCircles.Size > 0) {
                    int nAppended = pOpt3DCurves.Append(aTrimmedIntersectCircles);
                }
            }
            // The UV and type arrays are kept parallel to pOpt3DCurves by adding one entry per 3D
            // curve. A null entry stands where no UV curve is built.
            for (int i = 0; pOpt3DCurves != null && i < pOpt3DCurves.Size; i++) {
                if (pOptSurface1UVCurves != null)
                    pOptSurface1UVCurves.Add(null); // we don't have these curves.
                if (pOptSurface2UVCurves != null) {
                    pOptSurface2UVCurves.Add(null); // we don't have these curves.
                }
                if (pOptCurveTypes != null) {
                    // bParallel is set only in the tilted-through-origin branch, whose circles
                    // touch the tube tangentially. Every other result is reported as crossing.
                    if (bParallel)
                        pOptCurveTypes.Add(IwTsectCurveType.Tangent);
                    else
                        pOptCurveTypes.Add(IwTsectCurveType.Crossing);
                }
                if (pOptDeviations != null) {
                    // Each circle is built analytically, so its deviation is reported as zero.
                    pOptDeviations.Add(0.0);
                }
            }
            return IwStatus.Success;
        }
    }
}
