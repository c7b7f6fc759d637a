using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Base class for all surfaces.
    /// </summary>
    public abstract partial class IwSurface : IwAObject
    {
        #region Overloaded Public Methods

        /// <summary>
        /// Compute the second derivative (analytic tangent) of the trim curve.
        /// </summary>
        /// <param name="crUV"> The UV parameter pair. </param>
        /// <param name="crG1Deriv"> The normalized trim curve tangent. </param>
        /// <param name="rG2Deriv"> This value loaded with the second derivative of the trim curve. </param>
        public void ComputeHigherOrderDerivs(IwVector2d crUV, IwVector2d crG1Deriv, out IwVector3d rG2Deriv)
        {
            ComputeHigherOrderDerivs(crUV, crG1Deriv, out rG2Deriv, false, out IwVector3d _, false,
                out IwVector3d _);
        }

        /// <summary>
        /// Compute the second and third derivatives (analytic tangents) of the trim curve.
        /// </summary>
        /// <param name="crUV">The UV parameter pair.</param>
        /// <param name="crG1Deriv">The normalized trim curve tangent.</param>
        /// <param name="rG2Deriv">This value loaded with the second derivative of the trim curve.</param>
        /// <param name="pOptG3Deriv">This value loaded with the third derivative of the trim curve.</param>
        public void ComputeHigherOrderDerivs(IwVector2d crUV, IwVector2d crG1Deriv, out IwVector3d rG2Deriv, out IwVector3d pOptG3Deriv)
        {
            ComputeHigherOrderDerivs(crUV, crG1Deriv, out rG2Deriv, true, out pOptG3Deriv, false,
                out IwVector3d _);
        }


        /// <summary>
        /// Compute the second, third, and fourth derivatives (analytic tangents) of the trim curve.
        /// </summary>
        /// <param name="crUV">The UV parameter sample.</param>
        /// <param name="crG1Deriv">The normalized trim curve tangent.</param>
        /// <param name="rG2Deriv">This value will be loaded with the second derivative of the trim curve.</param>
        /// <param name="bComputeG3">true to compute Deriv3.loaded, false if not.</param>
        /// <param name="pOptG3Deriv">This value will be loaded with the third derivative of the trim curve.</param>
        /// <param name="bComputeG4">True to compute Deriv4.loaded, false if not.</param>
        /// <param name="pOptG4Deriv">This value will be loaded with the fourth derivative of the trim curve.</param>
        public void ComputeHigherOrderDerivs(IwVector2d crUV, IwVector2d crG1Deriv,
            out IwVector3d rG2Deriv,
            bool bComputeG3, out IwVector3d pOptG3Deriv,
            bool bComputeG4, out IwVector3d pOptG4Deriv)
        {
            rG2Deriv = new IwVector3d();
            pOptG3Deriv = new IwVector3d();
            pOptG4Deriv = new IwVector3d();

            // Step for the forward-difference estimates below; kept near 1e-9 so the divided
            // differences stay dominated by the derivative rather than by rounding.
            const double ePerturbSize = 9.999999999999999e-10;

            IwVector2d oVector = crG1Deriv;
            Evaluate2ndDerivatives(crUV, true, true, out IwVector3d _, out IwVector3d rDerivUu, out IwVector3d rDerivUv,
                out IwVector3d _, out IwVector3d rDerivVu, out IwVector3d rDerivVv);

            // When the tangent has almost no u component the trim curve runs along v, so the
            // derivatives come straight from the pure v partials scaled by powers of the tangent
            // length. For example, a tangent (0, 2) gives G2 = Svv * 4 and G3 = Svvv * 8.
            if (Math.Abs(crG1Deriv.x) < 1e-12)
            {
                double dLength = crG1Deriv.Length();
                rG2Deriv = rDerivVv * dLength * dLength;
                if (bComputeG3 || bComputeG4)
                {
                    // A 5 x 5 array holds every mixed partial up to order 4 in each direction,
                    // indexed [u order, v order], so [0,3] is the third v partial and [3,0] the
                    // third u partial.
                    IwVector3d[,] arrSrfCPs = new IwVector3d[5, 5];
                    Evaluate(crUV, 4, 4, true, true, true, arrSrfCPs);
                    if (bComputeG3)
                        pOptG3Deriv = arrSrfCPs[0, 3] * dLength * dLength * dLength;
                    if (bComputeG4)
                        pOptG4Deriv = arrSrfCPs[0, 4] * dLength * dLength * dLength * dLength;
                }

                return;
            }

            // Same shortcut for a tangent with almost no v component. The second derivative here
            // uses rDerivVu, which receives the pure u partial (the rDUU output of
            // Evaluate2ndDerivatives), and G3 and G4 use the pure u partials at [3,0] and [4,0].
            if (Math.Abs(crG1Deriv.y) < 1e-12)
            {
                double dLength = crG1Deriv.Length();
                rG2Deriv = rDerivVu * dLength * dLength;
                if (bComputeG3 || bComputeG4)
                {
                    IwVector3d[,] arrSrfCPs = new IwVector3d[5, 5];
                    Evaluate(crUV, 4, 4, true, true, true, arrSrfCPs);
                    if (bComputeG3)
                        pOptG3Deriv = arrSrfCPs[3, 0] * dLength * dLength * dLength;
                    if (bComputeG4)
                        pOptG4Deriv = arrSrfCPs[4, 0] * dLength * dLength * dLength * dLength;
                }

                return;
            }

            // Reference magnitude for judging the difference quotient. Results at or above ten
            // times the larger second partial are taken as untrustworthy, for example when a step
            // crosses a knot or a seam.
            double dMaxLength = Math.Max(rDerivVu.Length(), rDerivVv.Length());
            double dDelta = ePerturbSize;
            // At most two passes. The second pass repeats the estimate with the step sign reversed
            // and is reached only when the first result is rejected.
            for (int nPass = 0; nPass < 2; nPass++)
            {
                IwVector2d oPerturbed2d = crUV + dDelta * oVector;
                IwExtent2d oUVDomain = NaturalUVDomain;
                // A step that would leave the natural domain is flipped to the other side so that
                // the surface is never evaluated outside its parameter range.
                if (!oUVDomain.ContainsPoint2d(oPerturbed2d))
                {
                    dDelta = -dDelta;
                    oPerturbed2d = crUV + dDelta * oVector;
                }

                IwVector3d oVecU2, oVecV2, oVecUV2;
                oVecU2 = new IwVector3d();
                oVecV2 = new IwVector3d();
                oVecUV2 = new IwVector3d();
                IwVector3d oVec, oVecU, oVecV;

                // The base point is evaluated again on each pass, so oDir1 is the surface tangent
                // along the trim direction at crUV.
                Evaluate1stDerivatives(crUV, true, true, out oVec, out oVecU, out oVecV);
                IwVector3d oDir1 = oVecU * oVector.x + oVecV * oVector.y;

                Evaluate1stDerivatives(oPerturbed2d, true, true, out oVec, out oVecU2, out oVecV2);
                IwVector3d oDir2 = oVecU2 * oVector.x + oVecV2 * oVector.y;

                IwVector3d oDiff0 = oDir2 - oDir1;
                // Forward difference of the tangent along the trim direction, divided by the
                // signed step, which gives the directional second derivative.
                rG2Deriv = oDiff0 / dDelta;
                double dLength = rG2Deriv.Length();
                // Accepted when the estimate is essentially zero or of the same order as the
                // analytic second partials. Otherwise the step direction is reversed and the loop
                // tries again.
                if ((dLength < 1e-12) || (dLength < 10.0 * dMaxLength))
                {
                    if (!bComputeG3 && !bComputeG4)
                        break;

                    // Further points along the same direction supply the tangent samples for the
                    // higher differences. Each one moves another dDelta from the last.
                    IwVector2d oPerturbed2d1 = oPerturbed2d + dDelta * oVector;
                    Evaluate1stDerivatives(oPerturbed2d1, true, true, out oVec, out oVecU2, out oVecV2);
                    IwVector3d oDir3 = oVecU2 * oVector.x + oVecV2 * oVector.y;

                    // oDiff1 is taken as oDir3 - oDir2, the same order as oDiff0, so both share
                    // one sign convention.
                    IwVector3d oDiff1 = oDir3 - oDir2;
                    IwVector3d oG3Deriv2 = oDiff1 - oDiff0;

                    if (bComputeG3)
                        pOptG3Deriv = oG3Deriv2 / (dDelta * dDelta);

                    IwVector2d oPerturbed2d2 = oPerturbed2d1 + dDelta * oVector;
                    Evaluate1stDerivatives(oPerturbed2d2, true, true, out oVec, out oVecU2, out oVecV2);
                    IwVector3d oDir4 = oVecU2 * oVector.x + oVecV2 * oVector.y;
                    IwVector3d oDiff2 = oDir4 - oDir3;
                    // The fourth-order combination is built from the same samples. Callers that
                    // did not ask for it leave the loop before it is stored.
                    IwVector3d oG4Deriv = oDiff2 - oDiff1 - oG3Deriv2;

                    if (!bComputeG4)
                        break;
                    
                    pOptG4Deriv = oG4Deriv / dDelta;
                    break;
                }

                // This flips a step that may already have been flipped by the domain check, so the
                // second pass can use either sign.
                dDelta *= -1.0;
            }
        }

        /// <summary>
        /// This function computes the inward vector of a trimmed surface.
        /// It utilizes the derivative functions to calculate the inward vector at the parameter <paramref name="crUV"/>
        /// </summary>
        /// <param name="crUV"> The <see cref="IwVector2d"/> UV parameter value, at which the inward vector is to be evaluated. </param>
        /// <param name="rInwardVector"> The <see cref="IwVector3d"/> that defines the inward vector at the input U and V parameter. </param>
        public void ComputeInwardVector(IwVector2d crUV, out IwVector3d rInwardVector)
        {
            // Only the first partials are used, so the result depends on surface direction and not
            // on curvature.
            Evaluate1stDerivatives(crUV, true, true, out _, out IwVector3d rDerivU, out IwVector3d rDerivV);

            // Inward vector points toward middle of surface's u,v ranges and
            // is the sum of the partial derivative vectors

            // Get domain's mid u & v
            IwExtent2d oUVDomain = NaturalUVDomain;

            // Past the middle of the domain in u, the u partial points away from the interior and
            // is reversed. The v partial is handled the same way below.
            if (crUV.x > (oUVDomain.Max.x + oUVDomain.Min.x) / 2.0)
                rDerivU = -rDerivU;

            if (crUV.y > (oUVDomain.Max.y + oUVDomain.Min.y) / 2.0)
                rDerivV = -rDerivV;

            // Both partials are unitized before they are summed so neither direction dominates. A
            // zero partial, as at a pole, leaves only the other one contributing.
            rDerivU.Unitize();
            rDerivV.Unitize();

            rInwardVector = rDerivU + rDerivV;
            // The sum is unitized again so the result is a direction. Two opposite partials would
            // sum to nearly zero.
            rInwardVector.Unitize();
        }

        #endregion

        #region Public Methods
        
#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Builds a right-handed frame at a parameter of a UV curve lying on this surface. The
        /// origin is the surface point, X is the curve tangent mapped into 3D, and Y is normal
        /// cross X.
        /// </summary>
        public void ComputeLocalCurveFrame(double dParam, IwCurve crUVCurve, IwOrientationType eOrientation, out IwVector3d rOrigin, out IwVector3d rXAxis, out IwVector3d rYAxis)
        {
            int uDerivative = 1;
            bool bSplitPlusMinus = true;
            // The pooled array must be returned in the finally block even when an evaluation
            // throws.
            IwVector3d[] rEvalArray = IwVector3d.GetLittleVector3dArray();
            try
            {
                // Index 0 of the result holds the UV point and index 1 holds its first derivative
                // with respect to dParam.
                crUVCurve.Evaluate(dParam, uDerivative, bSplitPlusMinus, rEvalArray);

                IwVector2d oPointUV = new IwVector2d(rEvalArray[0].x, rEvalArray[0].y);

                IwVector3d oDerivativeU = new IwVector3d();
                IwVector3d oDerivativeV = new IwVector3d();

                Evaluate1stDerivatives(oPointUV, true, true, out rOrigin, out oDerivativeU, out oDerivativeV);

                IwVector3d oXAxis = new IwVector3d();
                // A degenerate UV tangent falls back to the u partial, then to the v partial, so
                // the frame still has an X axis.
                if (rEvalArray[1].LengthSquared() > 1e-24)
                {
                    oXAxis = oDerivativeU * rEvalArray[1].x + oDerivativeV * rEvalArray[1].y;
                }
                else
                {
                    oXAxis = oDerivativeU;

                    if (oXAxis.LengthSquared() < 1e-24)
                        oXAxis = oDerivativeV;

                    if (oXAxis.LengthSquared() < 1e-24)
                        IwAssert.Fails();
                }

                oXAxis.Unitize();

                // In this vector type the * operator between two vectors is the cross product,
                // here Su x Sv. The same holds for the Y axis below.
                IwVector3d oNormal = oDerivativeU * oDerivativeV;
                // A vanishing cross product, as at a pole or with parallel partials, falls back to
                // the analytic normal evaluation.
                if (oNormal.LengthSquared() < 1e-24)
                {
                    // bogus dervatives, do it the hard way with a analytic evaluation
                    EvaluateNormal(oPointUV, true, true, out oNormal);
                }


                // Reversing the normal flips the Y axis, so the frame follows the curve's
                // orientation on the face.
                if (eOrientation == IwOrientationType.OppositeOrientation)
                    oNormal = -oNormal;

                // Y is normal cross X. It is perpendicular to X and lies in the tangent plane when
                // X does.
                IwVector3d oYAxis = oNormal * oXAxis;
                oYAxis.Unitize();

                rXAxis = oXAxis;
                rYAxis = oYAxis;
            }
            finally { IwVector3d.RecycleLittleVector3dArray(rEvalArray); }

        }
#pragma warning restore IDE0060 // Remove unused parameter

        /// <summary>
        /// In this base class the two parameterizations coincide, so the UV pair is returned
        /// unchanged.
        /// </summary>
        public virtual void ConvertUVFromSTEPToNURBS(IwVector2d crSTEPUV, ref IwVector2d rNURBSUV)
        {
            rNURBSUV = crSTEPUV;
        }

        public virtual void ConvertUVFromNURBSToSTEP(IwVector2d crNURBSUV, out IwVector2d rSTEPUV)
        {
            rSTEPUV = crNURBSUV;
        }

        /// <summary>
        /// The base class cannot copy itself. Surface types that support copying must override this
        /// method.
        /// </summary>
        public virtual void Copy(out IwSurface rpNewSurface)
        {
            IwAssert.Fails();
            rpNewSurface = null;
        }

        public virtual void CopyAndAddAnalytics(out IwSurface rpNewSurface)
        {
            Copy(out rpNewSurface);
        }

        /// <summary> This method is used to create a grid of U x V points that hold the arc distances
        /// evaluated along the isoparametric directions of this surface.
        /// These points are then used by interpolation to construct a NURBS surface.
        /// </summary>
        public void CreateArcLengthUVSurface(int lNumUPoints, int lNumVPoints, out IwBSplineSurface rpUVSurface)
        {
            // Parameter grid: lNumUPoints stations across u and lNumVPoints across v, evenly
            // spaced over the natural domain. Each count must be at least 2, or the step divides
            // by zero.
            rpUVSurface = null;

            IwExtent2d oExtents = NaturalUVDomain;
            IwTArray<double> aRowParams = new IwTArray<double>(32);
            IwTArray<double> aColumnParams = new IwTArray<double>(32);

            for (int lCol = 0; lCol < lNumUPoints; lCol++)
            {
                // Fraction lCol / (n - 1) runs from 0 to 1 inclusive. For example, with n = 5 the
                // fractions are 0, 0.25, 0.5, 0.75 and 1.
                IwVector2d crUV = oExtents.Evaluate(1.0 * lCol / (lNumUPoints - 1), 0);
                aRowParams.Add(crUV.x);
            }

            for (int lRow = 0; lRow < lNumVPoints; lRow++)
            {
                IwVector2d crUV = oExtents.Evaluate(0, 1.0 * lRow / (lNumVPoints - 1));
                aColumnParams.Add(crUV.y);
            }

            IwTArray<IwVector3d> arrPoints = new IwTArray<IwVector3d>(100);

            //  starting with the first row of the grid, evaluate the point of each column
            //  and start its arc distance at zero.
            IwTArray<IwVector3d> arrPts = new IwTArray<IwVector3d>(32);
            IwTArray<double> aDistances = new IwTArray<double>(32);
            // arrPts holds the 3D points of the current u row for every v station, and aDistances
            // holds the accumulated u-direction arc length of each station.
            for (int lVStation = 0; lVStation < aColumnParams.Size; lVStation++)
            {
                IwVector2d crUV = new IwVector2d(aRowParams[0], aColumnParams[lVStation]);
                IwVector3d pt = new IwVector3d();
                EvaluatePoint(crUV, out pt);
                arrPts.Add(pt);
                aDistances.Add(0);
            }
            //  the remainder of the grid is generated by incrementing the arc distance
            //  along the lines connecting the points evaluated on each row, in the v direction.
            for (int lRow = 0; lRow < aRowParams.Size; lRow++)
            {
                // dDistance accumulates the chord length along v within the current row. Its value
                // at each station becomes that point's y coordinate.
                double dDistance = 0;
                double dVParam = aColumnParams[0];
                IwVector3d crPreviousPoint = new IwVector3d();
                IwVector3d oRowStart = new IwVector3d(aDistances[0], 0, 0);
                IwVector3d pNewPoint = new IwVector3d();
                // Except on the last row, the next row's point at each station is evaluated here
                // so that the u-direction chord to it can be added to aDistances.
                if (lRow < aRowParams.Size-1)
                {
                    //  also generate a new set of points for the next row so that arc distances can be computed
                    //   as single line arc lengths in the v direction.
                    EvaluatePoint(new IwVector2d(aRowParams[lRow+1], dVParam), out pNewPoint);
                    // The distance is measured from the old first point, before arrPts[0] is
                    // overwritten two lines below.
                    aDistances[0] += pNewPoint.DistanceBetween(arrPts[0]);
                }
                crPreviousPoint = arrPts[0];
                arrPts[0] = pNewPoint;
                arrPoints.Add(oRowStart); //  for now the u direction (x value) is just propagated 
                for (int i = 1; i < aColumnParams.Size; i++)
                {
                    dVParam = aColumnParams[i];
                    dDistance += crPreviousPoint.DistanceBetween(arrPts[i]);
                    crPreviousPoint = arrPts[i];
                    //  pNewPoint holds the first point of the next row.
                    IwVector2d arcLength = new IwVector2d(aDistances[i], dDistance);
                    // Each grid point stores (u arc length, v arc length, 0) through the 2D-to-3D
                    // conversion. Rows are appended consecutively, so the index is row * columns +
                    // column.
                    arrPoints.Add((IwVector3d)arcLength);
                    if (lRow < aRowParams.Size - 1)
                    {
                        IwVector3d pt = new IwVector3d();
                        EvaluatePoint(new IwVector2d(aRowParams[lRow + 1], dVParam), out pt );
                        // The distance is measured from this station's point on the current row
                        // to pt, the same station on the next row.
                        aDistances[i] += pt.DistanceBetween(crPreviousPoint);
                        arrPts[i] = pt;
                    }
                }
            }


            //  this unitization goes along the rows, shifting the points of each row by half
            //  of the arc distance spanned by that row in the v direction
            for ( int nRow = 0; nRow < aRowParams.Size; nRow++)
            {
                // Each row is shifted so that its v arc lengths are centred. For example, a row
                // spanning y from 0 to 6 becomes -3 to 3.
                int nNumCols = aColumnParams.Size;
                int nRowStart = nRow * nNumCols;
                int nRowEnd = (nRow + 1) * nNumCols;
                IwVector3d pStart = arrPoints[nRowStart];
                IwVector3d pEnd = arrPoints[nRowEnd - 1];
                //  area represented by this rectangle defined by arcLength from one side to the other.
                double dError = (pEnd.y - pStart.y)/2.0;
                for (int nCol = nRowStart; nCol < nRowEnd; nCol++)
                {
                    IwVector3d pPoint = arrPoints[nCol];
                    pPoint.y -= dError;
                    arrPoints[nCol] = pPoint;
                }
            }

            //  this unitization goes down the columns, shifting the points of each column by half
            //  of the arc distance spanned by that column in the u direction
            for (int nColumn = 0; nColumn < aColumnParams.Size; nColumn++)
            {
                int nNumCols = aColumnParams.Size;
                int nNumRows = aRowParams.Size;
                int nColumnStart = nColumn;
                // Index of the last row's entry in this column. Row-major storage means column
                // entries are nNumCols apart.
                int nColumnEnd = nNumCols * (nNumRows - 1) + nColumn;
                IwVector3d pStart = arrPoints[nColumnStart];
                IwVector3d pEnd = arrPoints[nColumnEnd];
                //  area represented by this trapezoid defined by arcLength from one side to the other.
                double dError = (pEnd.x - pStart.x) / 2.0;
                for (int nRow = 0; nRow < nNumRows; nRow++)
                {
                    nColumnStart = nRow * nNumCols + nColumn;
                    IwVector3d pPoint = arrPoints[nColumnStart];
                    pPoint.x -= dError;
                    arrPoints[nColumnStart] = pPoint;
                }
            }

            // A bicubic interpolant through the centred arc-length grid, with the original surface
            // parameters as the interpolation parameters.
            IwBSplineSurface.InterpolatePoints(arrPoints, aRowParams.Size, aColumnParams.Size, 3,3,null,aRowParams,aColumnParams,IwCurveParameterizationType.ChordLength, out rpUVSurface);
        }

        /// <summary>
        /// Simplified version of the CreateIsoParametricCurve. 
        /// </summary>
        /// <param name="eSurfParam"> Surface direction. </param>
        /// <param name="dIsoParameter"> The parameter value. </param> 
        /// <param name="d3DTolerance"> 3D tolerance to use for the approximation. </param>
        /// <param name="rpNewIsoCurve"> Gets set to the constructed <see cref="IwBSplineCurve"/> iso-parametric curve. </param>
        public virtual void CreateIsoParametricCurve(IwSrfParamType eSurfParam, double dIsoParameter, double d3DTolerance, out IwCurve rpNewIsoCurve)
        {
            CreateIsoParametricCurve(eSurfParam, dIsoParameter, d3DTolerance, out rpNewIsoCurve, null);
        }

        /// <summary>
        ///   Create an iso-parametric curve, on this surface, at the parameter location
        /// given. At a singularity a point curve is returned.
        /// </summary>
        /// <param name="eSurfParam"> Surface direction. </param>
        /// <param name="dIsoParameter"> The parameter value. </param>
        /// <param name="d3DTolerance"> 3D tolerance to use for the approximation. </param>
        /// <param name="rpNewIsoCurve"> The constructed <see cref="IwBSplineCurve"/> iso-parametric curve. </param>
        /// <param name="pOptDomain"> A bounding domain for the isoparametric curve. </param>
        public virtual void CreateIsoParametricCurve(IwSrfParamType eSurfParam, double dIsoParameter, double d3DTolerance, out IwCurve rpNewIsoCurve, IwExtent2d? pOptDomain)
        {
            rpNewIsoCurve = null;
            // The iso point sits at mid-domain in the other direction. The singularity test and
            // any point-curve result use that position.
            IwVector2d crUV = NaturalUVDomain.Evaluate(0.5, 0.5);
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                crUV.x = dIsoParameter;
            }
            else
            {
                crUV.y = dIsoParameter;
            }

            // An iso line that collapses to one 3D point becomes a degree-2 point curve instead of
            // being approximated.
            if (IsSingularity(crUV, out _))
            {
                IwVector3d oSin = new IwVector3d(); 
                EvaluatePoint(crUV, out oSin);
                IwBSplineCurve.CreatePointCurve(oSin, 2, out IwBSplineCurve pPointCurve);
                rpNewIsoCurve = pPointCurve;
                return;
            }

            IwIsoCurve crvApprox = new IwIsoCurve(this, eSurfParam, dIsoParameter, true);
            // The default tolerance scales with the curve size. It is the approximate length times
            // 1e-4, so a curve of length 100 gets a tolerance of 0.01. A non-zero d3DTolerance
            // overrides it.
            double dApproxTol = crvApprox.ApproximateLength(crvApprox.NaturalInterval, 5) * 1e-06 * 100;

            if (d3DTolerance != 0.0)
                dApproxTol = d3DTolerance;

            IwTArray<double> aMesh = new IwTArray<double>();

            // The approximation mesh uses the knots across the iso direction so that approximation
            // segments meet at the surface's own breaks.
            if (eSurfParam == IwSrfParamType.UDirection)
                GetKnots(IwSrfParamType.VDirection, aMesh);
            else
                GetKnots(IwSrfParamType.UDirection, aMesh);

            if (pOptDomain != null)
            {
                // For a u iso curve the running parameter is v, so the y bounds of the optional
                // domain apply. Otherwise the x bounds apply.
                double dMin = pOptDomain.Value.Min.x;
                if (eSurfParam == IwSrfParamType.UDirection)
                    dMin = pOptDomain.Value.Min.y;

                double dMax = pOptDomain.Value.Max.x;
                if (eSurfParam == IwSrfParamType.UDirection)
                    dMax = pOptDomain.Value.Max.y;

                // Knots at or below the lower bound are dropped, and then the bound itself is
                // inserted, so the mesh starts exactly at dMin without near-duplicates.
                while (aMesh.Size > 1 && aMesh[0] <= (dMin + 1e-12))
                    aMesh.RemoveAt(0, 1);

                if (aMesh.Size < 2 || (Math.Abs(aMesh[0] - dMin) > 1e-12))
                    aMesh.InsertAt(0, dMin);

                // Knots at or above the upper bound are dropped and dMax is appended, so the mesh
                // ends exactly at dMax.
                while (aMesh.Size > 1 && aMesh.LastElement >= dMax)
                    aMesh.RemoveLast();

                if (aMesh.Size < 2 || (Math.Abs(aMesh.LastElement - dMax) > 1e-12))
                    aMesh.Add(dMax);

                // A clipped range of essentially zero width yields a point curve, evaluated at
                // crUV and not at the clipped bound.
                if (aMesh.LastElement - aMesh[0] < 1e-12)
                {
                    IwVector3d oEval = new IwVector3d();
                    EvaluatePoint(crUV, out oEval);

                    IwBSplineCurve.CreatePointCurve(oEval, 2, out IwBSplineCurve pPointCurve);
                    rpNewIsoCurve = pPointCurve;
                    return;
                }
            }

            IwBSplineCurve pApproxCurve = null;
            crvApprox.ApproximateCurve(IwApproxAlgorithmType.Hermite, aMesh, dApproxTol, out double _, out pApproxCurve, false);

            rpNewIsoCurve = pApproxCurve;
        }

        /// <summary>
        /// This function returns the boundaries (as created with CreateIsoParametricCurve) of a surface.
        ///
        /// This function allows you to specify whether to get the isoparametric curves in the U or
        /// V direction.  The parameter rpMinCurve will be set to point to the isocurve that is the
        /// with the minimum isoparameter in the surface's parameter direction that was given.  The
        /// parameter rpMaxCurve will be set to point to the isocurve that is the with the maximum
        /// isoparameter in the surface's parameter direction that was specified.
        /// </summary>
        /// <param name="eSurfParam">The surface direction parameter.</param>
        /// <param name="d3DTolerance">3D tolerance to use for the approximation.</param>
        /// <param name="rpMinIsoCurve">Gets set to the <see cref="IwCurve"/> isoparametric curve at the minimum parameter.</param>
        /// <param name="rpMaxIsoCurve">Gets set to the <see cref="IwCurve"/> isoparametric curve at the maximum parameter.</param>
        public void CreateIsoBoundaries(IwSrfParamType eSurfParam, double d3DTolerance, out IwCurve rpMinIsoCurve,
            out IwCurve rpMaxIsoCurve)
        {
            rpMinIsoCurve = null;
            rpMaxIsoCurve = null;
            IwExtent2d oDomain = NaturalUVDomain;
            // The U case returns early. A direction that is neither U nor V leaves both curves
            // null.
            if (eSurfParam == IwSrfParamType.UDirection)
            {
                CreateIsoParametricCurve(IwSrfParamType.UDirection, oDomain.Min.x, d3DTolerance, out rpMinIsoCurve);
                CreateIsoParametricCurve(IwSrfParamType.UDirection, oDomain.Max.x, d3DTolerance, out rpMaxIsoCurve);
                return;
            }

            if (eSurfParam == IwSrfParamType.VDirection)
            {
                CreateIsoParametricCurve(IwSrfParamType.VDirection, oDomain.Min.y, d3DTolerance, out rpMinIsoCurve);
                CreateIsoParametricCurve(IwSrfParamType.VDirection, oDomain.Max.y, d3DTolerance, out rpMaxIsoCurve);
            }
        }

        /// <summary>
        /// This function will cause this surface to create a mirror surface of itself. The mirror
        /// plane provided specifies the plane that all of the surface's points will be mirrored through.
        /// </summary>
        /// <param name="crMirrorPlane">The <see cref="IwAxis2Placement"/> to mirror the surface through.</param>
        /// <param name="rpMirrorSurface">The mirror surface.</param>
        public virtual void CreateMirrorSurface(IwAxis2Placement crMirrorPlane, out IwSurface rpMirrorSurface)
        {
            // The base class has no mirror construction. Surface types that support mirroring must
            // override this method.
            rpMirrorSurface = null;
            IwAssert.Fails();
        }

        /// <summary>
        /// Use this method to create a set of curves that represent the surface's natural boundary in
        /// both 3d and UV space surface parameterization.
        /// </summary>
        public void CreateNaturalTrimCurves(IwExtent2d crUVDomain, IwSrfParamType eStartMinParamArg, bool bRemoveDegenerateCurves, IwTArray<IwCurve> r3DTrimmingCurvesArg, IwTArray<IwCurve> rUVTrimmingCurvesArg, IwTArray<IwOrientationType> rOrientsArg)
        {
            // The four sides are visited cyclically from the chosen start: u-min, v-min, u-max,
            // v-max. Starting at 1 wraps round to u-min last.
            int nSide = (eStartMinParamArg == IwSrfParamType.UDirection) ? 0 : 1;
            IwExtent2d oDomain = crUVDomain;

            // i counts sides visited, so every side is tried exactly once even when a degenerate
            // one is skipped.
            for (int i = 0; i < 4;)
            {
                switch (nSide)
                {
                    case 0:
                        {
                            i++;
                            nSide++;
                            double tol = 0.0;
                            CreateIsoParametricCurve(IwSrfParamType.UDirection, oDomain.Min.x, tol, out IwCurve pIntersectionCurve3D, oDomain);
                            if (bRemoveDegenerateCurves)
                            {
                                // Skipping a degenerate side still advances i and nSide, so the
                                // three output arrays stay index-aligned but may hold fewer than
                                // four entries.
                                if (pIntersectionCurve3D.IsDegenerate())
                                    break;
                            }

                            // The UV partner of each 3D curve is a straight segment along the same
                            // domain edge.
                            IwLine.CreateLineSegment(2, (IwVector3d)oDomain.Evaluate(0.0, 0.0), (IwVector3d)oDomain.Evaluate(0.0, 1.0), out IwLine pLineUV);

                            r3DTrimmingCurvesArg.Add(pIntersectionCurve3D);
                            // Edges at u-min and v-max run against the loop direction, so they are
                            // marked opposite. Edges at v-min and u-max are marked same.
                            rOrientsArg.Add(IwOrientationType.OppositeOrientation);
                            rUVTrimmingCurvesArg.Add(pLineUV);
                            break;
                        }
                    case 1:
                        {
                            i++;
                            nSide++;
                            double tol = 0.0;
                            CreateIsoParametricCurve(IwSrfParamType.VDirection, oDomain.Min.y, tol, out IwCurve pIntersectionCurve3D, oDomain);

                            if (bRemoveDegenerateCurves)
                            {
                                if (pIntersectionCurve3D.IsDegenerate())
                                    break;
                            }

                            IwLine.CreateLineSegment(2, (IwVector3d)oDomain.Evaluate(0.0, 0.0), (IwVector3d)oDomain.Evaluate(1.0, 0.0), out IwLine pLineUV);

                            r3DTrimmingCurvesArg.Add(pIntersectionCurve3D);
                            rOrientsArg.Add(IwOrientationType.SameOrientation);
                            rUVTrimmingCurvesArg.Add(pLineUV);
                            break;
                        }
                    case 2:
                        {
                            i++;
                            nSide++;
                            double tol = 0.0;
                            CreateIsoParametricCurve(IwSrfParamType.UDirection, oDomain.Max.x, tol, out IwCurve pIntersectionCurve3D, oDomain);

                            if (bRemoveDegenerateCurves)
                            {
                                if (pIntersectionCurve3D.IsDegenerate())
                                    break;
                            }

                            IwLine.CreateLineSegment(2, (IwVector3d)oDomain.Evaluate(1.0, 0.0), (IwVector3d)oDomain.Evaluate(1.0, 1.0), out IwLine pLineUV);

                            r3DTrimmingCurvesArg.Add(pIntersectionCurve3D);
                            rOrientsArg.Add(IwOrientationType.SameOrientation);
                            rUVTrimmingCurvesArg.Add(pLineUV);
                            break;
                        }
                    case 3:
                        {
                            i++;
                            nSide++;
                            double tol = 0.0;
                            CreateIsoParametricCurve(IwSrfParamType.VDirection, oDomain.Max.y, tol, out IwCurve pIntersectionCurve3D, oDomain);

                            if (bRemoveDegenerateCurves)
                            {
                                if (pIntersectionCurve3D.IsDegenerate())
                                    break;
                            }

                            IwLine.CreateLineSegment(2, (IwVector3d)oDomain.Evaluate(0.0, 1.0), (IwVector3d)oDomain.Evaluate(1.0, 1.0), out IwLine pLineUV);

                            r3DTrimmingCurvesArg.Add(pIntersectionCurve3D);
                            rOrientsArg.Add(IwOrientationType.OppositeOrientation);
                            rUVTrimmingCurvesArg.Add(pLineUV);
                            break;
                        }
                }

                if (nSide == 4)
                    nSide = 0;
            }
        }

        /// <summary>
        /// Generates a planar <see cref="IwSurface"/> that covers the input <see cref="IwExtent3d"/> box's extents.
        /// The algorithm computes a sphere bounding the box, projects its center onto the given plane and
        /// builds a bilinear patch around it. If the plane does not reach the bounding sphere, no surface is produced.
        /// </summary>
        /// <param name="crBoundingBox"> The bounding box to envelope. </param>
        /// <param name="crPlanePoint"> A point that lies in the plane. </param>
        /// <param name="crPlaneNormal"> A normal of the plane. </param>
        /// <param name="rpNewPlane"> The resulting plane. </param>
        public static void CreatePlaneFromBBox(IwExtent3d crBoundingBox, IwVector3d crPlanePoint, IwVector3d crPlaneNormal,
            out IwSurface rpNewPlane)
        {
            rpNewPlane = null;
            IwVector3d oCenterPoint = new IwVector3d();
            double dSphereRadius;

            // The plane is tested against the box's bounding sphere instead of its faces, so a
            // plane that passes near a corner can still produce a surface.
            crBoundingBox.ComputeSphereBound(out oCenterPoint, out dSphereRadius);

            // Normalize the plane normal to unit length
            IwVector3d oPlaneNormal = crPlaneNormal;
            oPlaneNormal.Unitize();

            // Project the center point of bounding box to the plane given to us.
            IwVector3d oSin = oCenterPoint.ProjectPointToPlane(crPlanePoint, oPlaneNormal);

            // Check if the projected point from the center of the Box is further away
            // than the SphereRadius of the box from the Center of that Box. If this is
            // the case then the plane misses the box, and thus we can return
            // without producing a Surface.
            if (dSphereRadius < oSin.DistanceBetween(oCenterPoint))
                return;

            // Compute the Offset Vector from the Plane point given to us
            IwVector3d oOffsetVector = oSin - crPlanePoint;

            // Distance in the plane from the given point to the projected centre. The patch is
            // laid out relative to crPlanePoint along that offset.
            double dOffsetDistance = oOffsetVector.Length();

            IwVector3d oPlaneT = new IwVector3d();
            IwVector3d oPlaneB = new IwVector3d();
            IwVector3d oPlaneU;

            // T is derived from the offset direction, so the patch is centred on the projected
            // sphere centre at distance dOffsetDistance along T.
            crPlaneNormal.MakeUnitOrthoVectors(oOffsetVector, out oPlaneU, out oPlaneT, out oPlaneB);

            // Now create a surface that describes the plane cutting across the Bound Box
            // with twice the sphere radius as pad on every side.
            double dExtendOffset = dSphereRadius * 2.0;
            // The corners extend two sphere radii each way, giving a square of side 4r around the
            // projected centre.
            IwVector3d aCorners_p0 = crPlanePoint + (dOffsetDistance - dExtendOffset) * oPlaneT - dExtendOffset * oPlaneB;
            IwVector3d aCorners_p1 = crPlanePoint + (dOffsetDistance + dExtendOffset) * oPlaneT - dExtendOffset * oPlaneB;
            IwVector3d aCorners_p2 = crPlanePoint + (dOffsetDistance + dExtendOffset) * oPlaneT + dExtendOffset * oPlaneB;
            IwVector3d aCorners_p3 = crPlanePoint + (dOffsetDistance - dExtendOffset) * oPlaneT + dExtendOffset * oPlaneB;

            // Corners are passed as p0, p1, p3, p2, which keeps the bilinear patch untwisted for
            // the corner layout above.
            IwBSplineSurface.CreateBilinearSurface(aCorners_p0, aCorners_p1, aCorners_p3, aCorners_p2, out IwBSplineSurface pSurface);
            IwAssert.NotNull(pSurface);

            // The bilinear patch must be recognised as a plane with tolerance 1.0. Failure is
            // asserted, and pPlane is returned either way.
            if (!IwBSPlane.IsNurbSurfacePlane(pSurface, out IwBSPlane pPlane, 1.0))
                IwAssert.Fails();

            rpNewPlane = pPlane;
        }

        #endregion

        /// <summary>
        /// Looks among the other points for the nearest one within the tolerance of the point at
        /// nPtIndexArg, which is excluded from the search.
        /// </summary>
        public static void my_search_point_list(IwTArray<IwVector3d> crPointsArg, int nPtIndexArg, double d3dToleranceArg, out bool rbIsFoundArg, out int rlFoundIndexArg, out double rdClosestDistanceArg)
        {
            rlFoundIndexArg = 0;
            IwVector3d crPointArg = crPointsArg[nPtIndexArg];
            rdClosestDistanceArg = 0.0;
            rbIsFoundArg = false;

            // The sentinel is close to double.MaxValue / 10. It compares squared distances, so it
            // stays above any finite squared distance here.
            double dMinDist = 1.7976931348623158e+307;

            for (int lPoint = 0; lPoint < crPointsArg.Size; lPoint++)
            {
                if (lPoint != nPtIndexArg)
                {
                    IwVector3d oDistVec = crPointsArg[lPoint] - crPointArg;
                    double distSq = oDistVec.LengthSquared();

                    if (distSq < d3dToleranceArg * d3dToleranceArg)
                    {
                        // Among candidates within tolerance, a later one replaces the current
                        // choice unless it is farther away, so ties go to the later index.
                        if (rbIsFoundArg && IwMath.Sqrt(distSq) > rdClosestDistanceArg)
                            continue;

                        rdClosestDistanceArg = IwMath.Sqrt(distSq);
                        rbIsFoundArg = true;
                        rlFoundIndexArg = lPoint;
                    }

                    if (distSq < dMinDist)
                    {
                        dMinDist = distSq;
                    }
                }
            }

            // This overwrites the found distance with the distance to the overall nearest point,
            // within tolerance or not. With one point, or none besides the index, it is the square
            // root of the sentinel.
            rdClosestDistanceArg = IwMath.Sqrt(dMinDist);
        }
    }
}
