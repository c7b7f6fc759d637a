/*
 * Evaluates abstract curves and builds numeric routines on that evaluation: point, derivative,
 * Frenet-frame and STEP queries all go through the virtual Evaluate, which a subclass must supply
 * together with NaturalInterval. EquallySpacedPoints, EuclidianStepOff and
 * FindEndParameterByLength each iterate Newton-style corrections on Evaluate output, clamped to an
 * interval. The knot queries treat the curve as a single span over NaturalInterval unless a
 * subclass overrides GetKnots. GlobalPropertyAnalysis gets a search tree from the cache manager
 * and drives a shared global curve solver, which must be set up before it is solved. The lazily
 * created scratch arrays belong to the instance, so every call on one curve that uses them shares
 * them.
 */
#region Using Statements
using System;
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;
#endregion

namespace Teltazo.SolidsSharp.Curve
{
   /// 
   /// 
   /// 
   /// <include file="Doc/IwTags.xml" path="IwDoc/IwClass[@name='IwCurve']/*" />
   /// 
   public abstract partial class IwCurve : IwAObject, ITreeObject, IDisposable
   {
      // Per-instance scratch buffers of the evaluators below, made on first use.
      [NonSerialized] private IwVector3d[] m_aOldDerivatives, m_aNewDerivatives, m_aPointAndTwoDerivatives, m_aPointAndDerivative;
      /// <summary>
      /// Receives the multiplicities that GetKnots(rKnots) asks for and then ignores; it is
      /// refilled on every call.
      /// </summary>
      [NonSerialized] private IwTArray<int> m_aKnotMultiplicities;

      #region Methods

      #region protected Methods

      #endregion protected Methods

      #region public Methods

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EquallySpacedPoints']/*" />
      public virtual void EquallySpacedPoints(double t0, double t1, int numSegments, double dTol,
                                              IwTArray<IwVector3d> pOptPoints,
                                              IwTArray<double> pOptParams)
      {
         // Both outputs are optional, and clearing them here means the results replace any earlier
         // content rather than being added to it.
         if (null != pOptPoints) {
            pOptPoints.ReSet();
         }

         if (null != pOptParams) {
            pOptParams.ReSet();
         }

         // allocate arrays as needed
         if (1 < numSegments)
         {
            // Reached for two or more segments: dPointParams holds the current n+1 parameters,
            // dPointParams0 the chord lengths between neighbouring points, and dNewParams the next
            // set of parameters being built.
            IwTArray<double>    dPointParams  = new IwTArray<double>();
            IwTArray<double>    dPointParams0 = new IwTArray<double>();
            IwTArray<double>    dNewParams = new IwTArray<double>();
            IwTArray<IwVector3d>     dPoints  = new IwTArray<IwVector3d>();
            double              dLength, dExpectedPtDistance, dPtDistance;
            bool                bConst;
            IwSolutionArray     aSolutions = new IwSolutionArray(4);

            // The start is uniform in parameter, e.g. t0 = 0, t1 = 1 and 4 segments give 0, 0.25,
            // 0.5, 0.75 and then 1.
            dLength = (t1 - t0) / numSegments;

            for (int i = 0; i < numSegments; i++) {
               double         d = t0 + i * dLength;
               dPointParams.Add(d);
            }

            // t1 is added directly rather than as t0 + n * dLength, so the last parameter is
            // exactly t1.
            dPointParams.Add(t1);

            // At most 100 passes; the last pass hands back its points even if the chords are still
            // uneven.
            int   iMax = 100;

            for (int l = 0; l < iMax; l++) {
               dPoints.ReSet();

               dPointParams0.ReSet();

               // evaluate the points
               double   dLenTot = 0.0;
               double   d;

               // bConst turns false as soon as one chord differs from the chord before it by more
               // than dTol; chords are compared with their neighbours, not with the mean.
               bConst = true;

               for (int k = 0; k < dPointParams.Size; k++) {
                  IwVector3d  dx;
                  d = dPointParams[k];
                  EvaluatePoint(d, out dx);

                  // The first point has no predecessor, so it adds no chord.
                  if (0 < dPoints.Size) {
                     dPtDistance = dx.DistanceBetween(dPoints.LastElement);
                     dLenTot += dPtDistance;

                     if (0 < dPointParams0.Size) {
                        if (Math.Abs(dPtDistance - dPointParams0.LastElement) > dTol)
                           bConst = false;
                     }

                     dPointParams0.Add(dPtDistance);
                  }

                  dPoints.Add(dx);
               }

               // Output happens only here, so if the refinement never settles the caller gets the
               // points from the final pass.
               if (bConst || l == iMax - 1) {
                  if (null != pOptPoints)
                     pOptPoints.Append(dPoints);

                  if (null != pOptParams)
                     pOptParams.Append(dPointParams);

                  break;
               }

               // The target chord is the mean of the chords, e.g. a total of 3 over 4 segments
               // gives 0.75. The local solver receives its square (0.5625) and the global solver
               // receives the unsquared 0.75.
               double dExpectedArcLength = dLenTot / (dPointParams.Size - 1);
               dExpectedPtDistance = dExpectedArcLength * dExpectedArcLength;

               dNewParams.ReSet();
               // The first parameter stays fixed; each interior parameter is solved in turn,
               // starting from the point at the previous new parameter.
               dNewParams.Add(dPointParams[0]);

               for (int k = 1; k < numSegments; k++) {
                  IwVector3d  dxf;
                  double      dcurrParam = dNewParams.LastElement;
                  EvaluatePoint(dcurrParam, out dxf);

                  bool                    bGuessCloseEnough;
                  IwSolution   sol;
                  IwExtent1d           crInterval;

                  sol = new IwSolution();
                  // The search starts 1e-6 past the current parameter so the solver cannot return
                  // the current point at distance zero, and it ends at the last parameter.
                  crInterval = new IwExtent1d(dcurrParam + 1e-6, dPointParams.LastElement);


                  // The first local attempt guesses just ahead of the current parameter; if it
                  // fails, the second guesses one uniform step ahead.
                  LocalPointSolve(crInterval, IwSolverOperationType.AtGivenDistance, dxf, dTol/10000, dExpectedPtDistance, null,
                                  dcurrParam + 1e-06d, out bGuessCloseEnough, ref sol);

                  if (!bGuessCloseEnough) {
                     // try +delta guess
                     LocalPointSolve(crInterval, IwSolverOperationType.AtGivenDistance, dxf, dTol/10000, dExpectedPtDistance, null,
                                     dcurrParam + dLength, out bGuessCloseEnough, ref sol);
                  }

                  // A solution at t1 would collapse an interior point onto the end, so it is
                  // treated as a miss and sent to the global solver.
                  if (Math.Abs(sol.m_vStart[0] - t1) <= 1e-12)
                     bGuessCloseEnough = false;

                  if (!bGuessCloseEnough) {
                     GlobalPointSolve(crInterval, IwSolverOperationType.AtGivenDistance, dxf,
                                      dTol / 10000, dExpectedArcLength, dxf, IwSolutionRequestedType.Single, aSolutions);

                     // With no global solution the interior filling stops, and dNewParams goes on
                     // with fewer parameters than before.
                     if (0 == aSolutions.Size)
                        break;

                     sol = aSolutions[0];
                  }

                  // set the next param guess
                  double   dSolverParam = sol.m_vStart[0];

                  // When the solution lies within about 1e-5 of the end, no more interior
                  // parameters are added.
                  if (dPointParams.LastElement - dSolverParam < 9.999999999999999e-06)
                     break;

                  // The new value is the average of the old parameter at this index and the solver
                  // result, which damps the movement: old 0.25 and solver 0.3 give 0.275. When
                  // there are more than four parameters, dLastParam equals the solver value, so
                  // the average is just the solver result.
                  double   dLastParam = dNewParams.Size < dPointParams.Size ? dPointParams[dNewParams.Size] : dSolverParam;

                  // safety check
                  if (dPointParams.Size > 4)
                     dLastParam = dSolverParam ;

                  dNewParams.Add((dLastParam + dSolverParam) / 2.0);
               }

               // The end parameter is added last, so the next pass again spans from the first
               // parameter to the last.
               dNewParams.Add(dPointParams.LastElement);

               // copy the new params over
               dPointParams.ReSet();
               dPointParams.Append(dNewParams);
            }
         } else {
            // For one segment or fewer (including zero or negative counts) only the two end
            // parameters and their points are returned.
            if (null != pOptParams) {
               pOptParams.Add(t0);
               pOptParams.Add(t1);
            }

            if (null != pOptPoints) {
               IwVector3d  dx;
               EvaluatePoint(t0, out dx);
               pOptPoints.Add(dx);
               EvaluatePoint(t1, out dx);
               pOptPoints.Add(dx);
            }
         }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EquallySpacedPoints']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EuclidianStepOff']/*" />
      public void EuclidianStepOff(IwExtent1d crInterval, double dStartParam,
                                   IwOrientationType eStepDirection, double dStepOffDistance,
                                   double d3DTolerance, out bool rbClampped, out double rdEndParam)
      {
         // The defaults describe "no move": not clamped, and the end parameter equals the start.
         rbClampped = false;
         rdEndParam = dStartParam;

         // A zero-length step returns the start parameter without evaluating anything.
         if (Math.Abs(dStepOffDistance) < 1e-12)
            return;

         // Both buffers are created together, so checking one is enough; their length of 4 is more
         // than the point and first derivative need.
         if (null == m_aOldDerivatives) {
            m_aOldDerivatives    = new IwVector3d[4];
            m_aNewDerivatives    = new IwVector3d[4];
         }

         IwVector3d[]   adxOld = m_aOldDerivatives;
         IwVector3d[]   adxNew = m_aNewDerivatives;

         // The start point stays in adxOld for all iterations; every distance is the straight-line
         // chord measured from it, not arc length.
         Evaluate(dStartParam, 1, true, adxOld);

         double   dStepDirection = 1.0;

         if (IwOrientationType.Forward != eStepDirection) {
            dStepDirection = -1.0;
         }

         // The first guess divides the distance by the speed at the start, e.g. distance 1 and
         // tangent length 2 give a parameter step of 0.5, with the sign set by the direction.
         double   dNewParam = dStartParam + dStepDirection * dStepOffDistance / adxOld[1].Length();

         int   iCount = 0;
         int   iClamps = 0;

         // At most 30 correction passes.
         while (iCount < 30) {
            iCount++;

            // Check if the point is within the interval of this curve
            if (!crInterval.ContainsValue(dNewParam)) {
               // A guess outside the interval is pulled onto its boundary and counted; the fourth
               // clamp returns that boundary with rbClampped set.
               dNewParam = crInterval.ClampValue(dNewParam);

               iClamps++;
               if (iClamps > 3) {
                  rbClampped   = true;
                  rdEndParam   = dNewParam;
                  return;
               }
            }

            Evaluate(dNewParam, 1, true, adxNew);

            double   dCurrentDistance = adxNew[0].DistanceBetween(adxOld[0]);

            // Converged once the chord is within d3DTolerance of the requested distance.
            if (Math.Abs(dCurrentDistance - dStepOffDistance) < d3DTolerance)
               break;

            // The correction is the chord error divided by the current speed, e.g. wanting 1,
            // having 0.8 and a tangent length of 2 gives 0.1, applied in the step direction.
            double   dAdjust = (dStepOffDistance - dCurrentDistance) / adxNew[1].Length();
            dNewParam = dNewParam + dStepDirection * dAdjust;

            // we missed it, just give the last computed one back
            if (iCount == 30) {
               // The returned parameter already has the last correction applied but has not been
               // evaluated again.
               rdEndParam = dNewParam;
               return;
            }
         }

         // Reached after the tolerance test breaks the loop.
         rdEndParam = dNewParam;
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EuclidianStepOff']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='Evaluate(dParameter, lNumDerivatives)']/*" />
      public virtual void Evaluate(
         double          dParameter,
         int             lNumDerivatives,
         IwVector3d[]    aPointAndDerivatives
         )
      {
         // Uses the from-the-left value, which matters only where the curve is not smooth.
         Evaluate(dParameter, lNumDerivatives, true, aPointAndDerivatives);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='Evaluate(dParameter, lNumDerivatives)']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='Evaluate(dParameter, lNumDerivatives, bFromLeft, aPointAndDeriva']/*" />
      public virtual void Evaluate(
         double         dParameter,
         int            lNumDerivatives,
         bool           bFromLeft,
         IwVector3d[]   aPointAndDerivatives 
         )
      {
         // The base has no geometry, so subclasses must override this. Index 0 receives the point
         // and index k the k-th derivative, so the array needs at least lNumDerivatives + 1 slots.
         IwAssert.Fails();
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='Evaluate(dParameter, lNumDerivatives, bFromLeft, aPointAndDeriva']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='Evaluate2nd']/*" />
      public virtual void Evaluate2nd(
         double         dParameter,
         bool           bFromLeft,
         out IwVector3d       point, 
         out IwVector3d       firstDerivative,
         out IwVector3d       secondDerivative
         )
      {
         // The three-slot buffer is made once per instance and reused by every Evaluate2nd call on
         // this curve.
         if (null == m_aPointAndTwoDerivatives)
            m_aPointAndTwoDerivatives = new IwVector3d[3];

         // The outputs are read from the shared buffer, which the next call on this curve
         // overwrites.
         Evaluate(dParameter, 2, bFromLeft, m_aPointAndTwoDerivatives);
         point           = m_aPointAndTwoDerivatives[0];
         firstDerivative = m_aPointAndTwoDerivatives[1];
         secondDerivative = m_aPointAndTwoDerivatives[2];
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='Evaluate2nd']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='Evaluate1st']/*" />
      public virtual void Evaluate1st(
         double         dParameter,
         bool           bFromLeft,
         out IwVector3d       point, 
         out IwVector3d       firstDerivative
         )
      {
         if (null == m_aPointAndDerivative)
            m_aPointAndDerivative = new IwVector3d[2];

         // This buffer is also used by Evaluate1stApprox.
         Evaluate(dParameter, 1, bFromLeft, m_aPointAndDerivative);
         point           = m_aPointAndDerivative[0];
         firstDerivative = m_aPointAndDerivative[1];
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='Evaluate1st']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='Evaluate1stApprox']/*" />
      public virtual void Evaluate1stApprox(
         double         dParameter,
         bool           bFromLeft,
         out IwVector3d       point, 
         out IwVector3d       firstDerivative
         )
      {
         if (null == m_aPointAndDerivative)
            m_aPointAndDerivative = new IwVector3d[2];

         // In the base this is the same exact evaluation as Evaluate1st; only an override can make
         // it approximate.
         Evaluate(dParameter, 1, bFromLeft, m_aPointAndDerivative);
         point = m_aPointAndDerivative[0];
         firstDerivative = m_aPointAndDerivative[1];
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='Evaluate1stApprox']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EvaluatePointNormalized']/*" />
      public void EvaluatePointNormalized(
         double       normalizedParameter,
         out IwVector3d point
         )
      {
         // Maps the normalized value into NaturalInterval before evaluating, so the result depends
         // on the subclass interval.
         double iParameter = NaturalInterval.Evaluate(normalizedParameter);

         EvaluatePoint(iParameter, out point);
      }

      /// <summary>
      /// Evaluate1st at a normalized parameter: 0 and 1 map to the ends of NaturalInterval. The
      /// derivative is taken with respect to the curve's own parameter.
      /// </summary>
      public void Evaluate1stNormalized(
         double         normalizedParameter,
         bool           bFromLeft,
         out IwVector3d point,
         out IwVector3d firstDerivative
         )
      {
         Evaluate1st(NaturalInterval.Evaluate(normalizedParameter), bFromLeft, out point, out firstDerivative);
      }

      /// <summary>
      /// The point of a UV curve as a 2D point (z dropped).
      /// </summary>
      public void EvaluatePoint2d(
         double         dParameter,
         out IwVector2d rPoint
         )
      {
         // Dispatches to the IwVector2d overload of EvaluatePoint, so an override of that overload
         // changes this result too.
         EvaluatePoint(dParameter, out rPoint);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EvaluatePointNormalized']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EvaluatePoint(dParameter, x, y)']/*" />
      public virtual void EvaluatePoint(
         double         dParameter,
         out IwVector2d rPoint
         )
      {
         IwVector3d      xpoint;

         EvaluatePoint(dParameter, out xpoint);

         // The 3D point is evaluated in full and only x and y are kept.
         rPoint = new IwVector2d(xpoint.x, xpoint.y);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EvaluatePoint(dParameter, x, y)']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EvaluatePoint(dParameter, x, y, z)']/*" />
      public virtual void EvaluatePoint(
         double         dParameter,
         out IwVector3d rPoint
         )
      {

         // A new one-slot array is made for each call, so point evaluation never touches the
         // instance scratch buffers.
         IwVector3d[]   adxPoint = new IwVector3d[1];

         // Zero derivatives, so only the point slot is filled.
         Evaluate(dParameter, 0, true, adxPoint);

         rPoint = adxPoint[0];
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EvaluatePoint(dParameter, x, y, z)']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EvaluateSTEP(dSTEPParameter, lNumDerivatives, bFromLeft, aPointA']/*" />
      public virtual void EvaluateSTEP(
         double         dSTEPParameter, 
         int            lNumDerivatives,
         bool           bFromLeft,
         IwVector3d[]   aPointAndDerivatives
         )
      {
         // In the base the STEP parameter is passed to Evaluate as the curve's own parameter.
         Evaluate(dSTEPParameter, lNumDerivatives, bFromLeft,aPointAndDerivatives);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EvaluateSTEP(dSTEPParameter, lNumDerivatives, bFromLeft, aPointA']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EvaluateSTEP']/*" />
      public virtual void EvaluateSTEP(
         double         dSTEPParameter, 
         int            lNumDerivatives,
         bool           bFromLeft,
         ref IwVector3d aPoint
         )
      {
         IwAssert.IsTrue(0 == lNumDerivatives);
         // Two slots are allocated even though the assertion above allows only the point to be
         // asked for.
         IwVector3d[]   apoints = new IwVector3d[2];
         EvaluateSTEP(dSTEPParameter, lNumDerivatives, bFromLeft, apoints);
         aPoint =apoints[0];
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EvaluateSTEP']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='EvaluateGeometric']/*" />
      public void EvaluateGeometric(
         double       dParameter,
         int          lNumGeometricVectors,
         bool         bFromLeft,
         IwVector3d[] aPointAndFernetFrameVectors
         )
      {
         // The output array needs lNumGeometricVectors + 1 slots: point, tangent, normal and
         // binormal.
         IwAssert.IsTrue(lNumGeometricVectors <= 3);

         // Four slots hold the point and up to three derivatives whatever the request.
         IwVector3d[]   xpoints = new IwVector3d[4];

         Evaluate(dParameter, lNumGeometricVectors, bFromLeft, xpoints);

         aPointAndFernetFrameVectors[0] = xpoints[0];      // the point

         if (0 == lNumGeometricVectors)
            return;

         aPointAndFernetFrameVectors[1] = xpoints[1];      // the tangent

         if (1 == lNumGeometricVectors)
            return;

         // the normal and binormal
         aPointAndFernetFrameVectors[2] = new IwVector3d(0.0, 0.0, 0.0);
         aPointAndFernetFrameVectors[3] = new IwVector3d(0.0, 0.0, 0.0);

         // Normal and binormal were set to zero first, so each early return below leaves zeros.
         // dDenominator is the squared speed, e.g. tangent (3,4,0) gives 25, so dDenominator2
         // below is 625.
         double   dDenominator = xpoints[1].LengthSquared();

         if (dDenominator < 1e-12)
            return;

         double   dDenominator2 = dDenominator * dDenominator;

         if (Math.Abs(dDenominator2) < 1e-12)
            return;

         // The normal is built from products of the first and second derivatives divided by the
         // fourth power of the speed; it is not unitized.
         aPointAndFernetFrameVectors[2] = xpoints[1] * xpoints[2] * xpoints[1] / dDenominator2;

         if (2 == lNumGeometricVectors)
            return;

         // A third vector needs a nonzero second derivative; when it is zero only the assertion
         // reports it, and the code goes on.
         if (IwMath.IsZero(xpoints[2].Length()))
            IwAssert.Fails();

         // binormal
         {
            IwVector3d  dxcross = xpoints[1] * xpoints[2];
            double   dLen2 = dxcross.Length();
            double dEDenomsquared = dLen2 * dLen2;

            if (Math.Abs(dEDenomsquared) < 1e-24)
               return;

            // dK divides the determinant of the first three derivatives by the squared length of
            // the product of the first two; a near-zero product returns with the binormal left at
            // zero.
            double dK = IwGeometryUtilities.Determinant3Vectors(xpoints[1], xpoints[2], xpoints[3]) / dEDenomsquared;

            // The binormal direction comes from the output tangent and normal, is unitized unless
            // it is tiny, and then takes dK as its length.
            IwVector3d  dBinormal =  aPointAndFernetFrameVectors[1] * aPointAndFernetFrameVectors[2];

            if (dBinormal.LengthSquared() > 1e-24)
               dBinormal.Unitize();

            dBinormal *= dK;

            aPointAndFernetFrameVectors[3] = dBinormal;
         }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='EvaluateGeometric']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='FindEndParameterByLength']/*" />
      public void FindEndParameterByLength(double dStartParam, double dArcLength,
                                           out double rdEndParam)
      {
         // The default tolerance grows with the target length, e.g. an arc length of 10 gives
         // 1.1e-5.
         FindEndParameterByLength(dStartParam, dArcLength, (Math.Abs(dArcLength) + 1.0) * 1e-06, out rdEndParam);
      }

      /// <summary>
      /// As above, with the tolerance on the arc length given by the caller.
      /// </summary>
      public void FindEndParameterByLength(double dStartParam, double dArcLength,
                                           double dRelLenToler, out double rdEndParam)
      {
         rdEndParam = 0.0;

         IwExtent1d     xThisInterval = this.NaturalInterval;
         IwExtent1d     xResInterval = xThisInterval;

         // The step tolerance scales with the interval, e.g. an interval of length 4 gives 5e-12.
         double   dToler = (xThisInterval.Length + 1.0) * 1e-12;
         double   dCurrParam = dStartParam;
         double   dSolverLenSoFar = 0.0;
         // The huge first value means the stall test and the cutback test cannot match on the
         // first pass.
         double   dLastStep = 1.7976931348623158e+307;

         // our iteration array
         IwVector3d[]   adx1 = new IwVector3d[2] ;

         int   iCount = 0;

         double   dRelLen;

         do {
            iCount++;

            // Only the first derivative is needed; its length is the local speed.
            Evaluate(dCurrParam, 1, true, adx1);

            double   dTangentLen = adx1[1].Length();
            // Newton step: the remaining length divided by the speed. A negative target length, or
            // an overshoot, gives a negative step, so the search can move backwards.
            double   dStep = (dArcLength - dSolverLenSoFar) / dTangentLen;

            // Three early exits: the step has become negligible, the step has stopped changing
            // after 30 passes, or 100 passes have been made.
            if (Math.Abs(dStep) < dToler) {
               rdEndParam = dCurrParam;
               return;
            }

            if (Math.Abs(dStep - dLastStep) < dToler && iCount > 30) {
               rdEndParam = dCurrParam;
               return;
            }

            if (iCount > 100) {
               rdEndParam = dCurrParam;
               return;
            }

            double   dOldParam = dCurrParam;

            dCurrParam = dOldParam + dStep;
            // After clamping, dStep is recomputed as the distance actually moved, so a clamp at an
            // end shortens it.
            dStep = (dCurrParam = xThisInterval.ClampValue(dCurrParam)) - dOldParam;

            // a cutback
            if (Math.Abs(dStep) > Math.Abs(0.9999 * dLastStep) && dStep * dLastStep < 0.0) {
               // A step that reverses direction while almost as large as the previous one signals
               // oscillation, so it is halved, e.g. a last step of 0.4 followed by -0.4 becomes
               // -0.2.
               dStep /= 2.0;
               dCurrParam = dOldParam + dStep;
               dCurrParam = xThisInterval.ClampValue(dCurrParam);
            }

            // SetMinMax is given the smaller parameter first whichever side of the start the
            // search is on.
            if (dCurrParam > dStartParam)
               xResInterval.SetMinMax(dStartParam, dCurrParam);
            else
               xResInterval.SetMinMax(dCurrParam, dStartParam);

            // The length is measured again from the start each pass, not accumulated, so earlier
            // errors do not build up.
            Length(xResInterval, dRelLenToler, out dSolverLenSoFar);

            // Length before the start counts as negative, matching the sign convention of
            // dArcLength.
            if (dCurrParam < dStartParam)
               dSolverLenSoFar = -dSolverLenSoFar;

            dLastStep = dStep;
            dRelLen = Math.Abs(dArcLength - dSolverLenSoFar);
            
         } while (!(dRelLen < dRelLenToler));

         // Reached once the measured length is within dRelLenToler of the target.
         rdEndParam = dCurrParam;
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='FindEndParameterByLength']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='get_Degree']/*" />
      public virtual int Degree
      {
         // The base reports degree 3 whatever the geometry; subclasses override it.
         get { return 3; }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='get_Degree']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetEnds']/*" />
      public virtual void GetEnds(
         out IwVector3d    rStartPoint,
         out IwVector3d    rEndPoint
         )
      {
         // Both ends come from NaturalInterval, so they follow the subclass parameter range.
         IwExtent1d     xInterval = NaturalInterval;

         this.EvaluatePoint(xInterval.Min, out rStartPoint);

         this.EvaluatePoint(xInterval.Max, out rEndPoint);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetEnds']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetEndsWithWeights']/*" />
      public virtual void GetEndsWithWeights(
         out IwVector3d    rStartPoint,
         out IwVector3d    rEndPoint,
         out double        pdStartW, 
         out double        pdEndW
         )
      {
         // The base reports a weight of 1 at both ends and takes the points from GetEnds.
         pdStartW = 1.0;
         pdEndW = 1.0;

         GetEnds(out rStartPoint, out rEndPoint);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetEndsWithWeights']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='get_StartPoint']/*" />
      public IwVector3d StartPoint
      {
         get 
         { 
            IwVector3d     xPoint;
            IwExtent1d     xInterval = NaturalInterval ;

            this.EvaluatePoint(xInterval.Min, out xPoint) ;

            return xPoint;
         }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='get_StartPoint']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='get_EndPoint']/*" />
      public IwVector3d EndPoint
      {
         get 
         { 
            IwVector3d     xPoint;
            IwExtent1d     xInterval = NaturalInterval ;

            this.EvaluatePoint(xInterval.Max, out xPoint) ;

            return xPoint;
         }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='get_EndPoint']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetKnots(rKnots, pKnotMultiplicities)']/*" />
      public virtual void GetKnots(
         IwTArray<double> rKnots,
         IwTArray<int>    pKnotMultiplicities
         )
      {
         // Both arrays are cleared and then filled, so both must be non-null.
         rKnots.ReSet();
         pKnotMultiplicities.ReSet();

         IwExtent1d  xThisInterval = this.NaturalInterval;

         // The base describes one span covering the whole natural interval, each end knot with
         // multiplicity 1.
         rKnots.Add(xThisInterval.Min);
         rKnots.Add(xThisInterval.Max);

         pKnotMultiplicities.Add(1);
         pKnotMultiplicities.Add(1);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetKnots(rKnots, pKnotMultiplicities)']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetKnotSpanInterval']/*" />
      public virtual IwExtent1d GetKnotSpanInterval(
         double parameter, 
         bool fromLeft)
      {
         // Span i lies between knots i and i+1, so the index must be below the knot count minus
         // one.
         int iIndex = GetKnotSpanIndex(parameter, fromLeft);
         IwTArray<double> knots = new IwTArray<double>();
         GetKnots(knots);
         return new IwExtent1d(knots[iIndex], knots[iIndex + 1]);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetKnotSpanInterval']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetKnotSpanIndex(dParameter, knotsFromLeft)']/*" />
      public virtual int GetKnotSpanIndex(double parameter, bool fromLeft)
      {
         // The knots are fetched again on every call, through the overload that discards
         // multiplicities.
         IwTArray<double> adKnotValues = new IwTArray<double>();
         GetKnots(adKnotValues);
         IwAssert.IsTrue(0 < adKnotValues.Size);

         double[] data = adKnotValues.DataArray;
         int min, max, middle, prevMiddle;

         int iMaxIndex = adKnotValues.Size - 1;

         double u = parameter;

         int ret = 0;

         try
         {
            min = 0;
            max = iMaxIndex;
            middle = (min + max) / 2;
            prevMiddle = middle;

            if (fromLeft)
            {
               // With half-open spans [k_i, k_i+1) the last knot would belong to no span, so it is
               // assigned to the last span, e.g. knots 0,1,2,3 and u = 3 give 2.
               if (u == data[iMaxIndex])
               {
                  ret = iMaxIndex - 1 ;
                  return ret;
               }

               while (true)
               {
                  // Knots 0,1,2,3 with u = 1.5 give middle 1 at once (1 <= 1.5 < 2); u = 1 from
                  // the left also gives 1.
                  if (data[middle] <= u && u < data[middle + 1])
                     break;

                  if (u < data[middle])
                     max = middle;
                  else
                     min = middle ;

                  middle = (min + max) / 2;

                  if (middle == prevMiddle)
                     break;

                  prevMiddle = middle;
               }
            }
            else
            {
               // From the right the spans are (k_i, k_i+1], so the first knot is assigned to span
               // 0.
               if (u == data[0])
               {
                  ret = 0;
                  return ret;
               }

               while (true)
               {
                  // Knots 0,1,2,3 with u = 1 from the right: middle 1 fails, max becomes 1, middle
                  // 0 satisfies 0 < 1 <= 1, giving 0.
                  if (data[middle] < u && u <= data[middle + 1])
                     break;

                  if (u > data[middle])
                     min = middle;
                  else
                     max = middle;

                  middle = (min + max) / 2;

                  // The search stops when middle repeats. For a parameter outside the knots it
                  // ends at a boundary span, e.g. knots 0,1,2,3 with u = 5 from the left settle on
                  // 2, and u = -1 on 0.
                  if (middle == prevMiddle)
                     break;

                  prevMiddle = middle;
               }
            }

            ret = middle;
         }
         catch
         {
            // Any exception in the search, such as an index past the knot data, is reported
            // through IwAssert.Fails and the method returns 0.
            IwAssert.Fails();
         }

         return ret;
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetKnotSpanIndex(dParameter, knotsFromLeft)']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetKnots(rKnots)']/*" />
      public virtual void GetKnots(IwTArray<double> rKnots)
      {
         // The multiplicity list is created once per instance; its contents are overwritten on
         // each call and not returned.
         if (null == m_aKnotMultiplicities) {
            m_aKnotMultiplicities  = new IwTArray<int>();
         }

         IwTArray<int>  aiMult = m_aKnotMultiplicities;

         GetKnots(rKnots, aiMult);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetKnots(rKnots)']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='get_NaturalInterval']/*" />
      public virtual IwExtent1d NaturalInterval
      {
         get { 
            // The base has no interval; every evaluator and knot query here depends on a subclass
            // override.
            IwAssert.Fails() ; 
            return new IwExtent1d() ; 
         }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='get_NaturalInterval']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='get_NumberNaturalKnots']/*" />
      public virtual int NumberNaturalKnots
      {
         get
         {
            // The count comes from building the full knot list.
            IwTArray<double>    rKnots = new IwTArray<double>();
            GetKnots(rKnots);
            return rKnots.Size;
         }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='get_NumberNaturalKnots']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetNURBS']/*" />
      public virtual IwBSplineCurve GetNURBS(bool bAnalytic
         )
      {
         // The base cannot convert itself to a B-spline; it asserts and returns null.
         IwAssert.Fails();
         return null;
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetNURBS']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='get_Owner']/*" />
      public virtual Object Owner
      {
         get { return m_pOwner; }
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='get_Owner']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GetPolygon']/*" />
      public virtual void GetPolygon(
         IwExtent1d crInterval, IwTArray<IwVector3d> rEuclidianPolygon
         )
      {
         // The base has no control polygon and throws a computation error.
         IwAssert.Throw(IwThrowExceptions.ComputationError);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GetPolygon']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[@name='GlobalCoincidenceChecker']/*" />
      public void GlobalCoincidenceChecker(
         IwExtent1d         crInterval, 
         IwCurve            crOtherCurve,
         IwExtent1d      crOtherInterval,
         double             d3dTolerance,
         out bool           rbAdditionalWorkNeeded,
         IwSolutionArray    rSolutions
         )
      {
         // All the work is delegated; this curve is passed as the first curve.
         IwCoincidenceChecker.PerformCoincidenceCheck(this, crInterval,
                                                      crOtherCurve, crOtherInterval,
                                                      d3dTolerance, out rbAdditionalWorkNeeded,
                                                      rSolutions);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[@name='GlobalCoincidenceChecker']/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[GlobalPropertyAnalysis(crInterval, eCurveProperty, dPropertyValue)]/*" />
      public virtual void GlobalPropertyAnalysis(
         IwExtent1d              crInterval,
         IwCurvePropertyType     eCurveProperty,
         double                  cpdPropertyValue,
         IwVector3d              singleVector,
         double                  dDistanceTolerance,
         IwSolutionArray   rSolutions
         )
      {
         // Wraps the single vector in a one-element array for the array overload.
         IwVector3d[] vectors = new IwVector3d[] { singleVector };
         GlobalPropertyAnalysis(crInterval, eCurveProperty, cpdPropertyValue,
                                vectors, dDistanceTolerance, rSolutions);
      }
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwEndgroup[GlobalPropertyAnalysis(crInterval, eCurveProperty, dPropertyValue)]/*" />

      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwBegroup[@name='IwCurve']/*" />
      /// <include file="Doc/IwTags.xml"                  path="IwDoc/IwMethod[GlobalPropertyAnalysis(crInterval, eCurveProperty, dPropertyValue, cpOptVector)]/*" />
      public virtual void GlobalPropertyAnalysis(
         IwExtent1d              crInterval, 
         IwCurvePropertyType     eCurveProperty,
         double                  cpdPropertyValue,
         IwVector3d[]            cpOptVectors,
         double                  dDistanceTolerance,
         IwSolutionArray   rSolutions
         )
      {
         // Results replace, rather than extend, what the caller passed in.
         rSolutions.ReSet();

         // The cache and its tree are looked up by this curve through the cache manager and
         // asserted to exist before any branch uses them.
         IwCurveCacheRef   pCurveCacheRef = (IwCurveCacheRef)IwCacheMgr.GetOrCreateObjectCache(IwObjectCacheType.Curve, this);

         IwAssert.NotNull(pCurveCacheRef);

         IwTreeRef<int>  pTreeRef = pCurveCacheRef.Tree;
         
         IwAssert.NotNull(pTreeRef);


         if (eCurveProperty == IwCurvePropertyType.PlaneClassify)
         {
            // Plane classification needs the plane: the first vector is its normal and
            // cpdPropertyValue its offset.
            IwAssert.IsTrue(null != cpOptVectors);
            IwSolutionArray solutions = IwSolutionArray.RecycleSolution();
            try
            {
               // The crossings with the same plane split the interval into gaps; each gap lies
               // wholly on one side of the plane.
               GlobalPropertyAnalysis(crInterval, IwCurvePropertyType.PlaneIntersection, cpdPropertyValue, cpOptVectors, dDistanceTolerance, solutions);

               double fcD = cpdPropertyValue;

               // Only the first vector is used as the normal.
               IwVector3d norm = new IwVector3d(cpOptVectors[0]);

               // handle all solutions
               for (int ifp = 0 ; ifp <= solutions.Size ; ifp++)
               {
                  double      dParam;

                  // first solution, so use the interval min
                  if (0 == ifp)
                  {
                     // n crossings give n + 1 gaps; the first gap starts at the interval minimum.
                     dParam = crInterval.Min;
                  }
                  else
                  {
                     IwSolution   xSolution = solutions[ifp - 1] ;
                     dParam = xSolution.m_vStart[0] ;

                     IwSolution  xSol = solutions[ifp - 1] ;

                     // A range solution lies on the plane along its whole length, so the next gap
                     // starts at its end, not its start.
                     if (xSol.m_eSolutionType == IwSolutionType.RangeOfValues)
                     {
                        xSol = solutions[ifp - 1] ;
                        dParam = xSol.m_vEnd[0] ;
                     }
                  }

                  double      dNextParam;

                  // The last gap ends at the interval maximum.
                  if (ifp == solutions.Size)
                  {
                     dNextParam = crInterval.Max;
                  }
                  else
                  {
                     IwSolution  xSol = solutions[ifp] ;
                     dNextParam = xSol.m_vStart[0] ;
                  }

                  // One sample at the gap midpoint classifies the whole gap, e.g. crossings at 0.3
                  // and 0.7 on [0,1] are sampled at 0.15, 0.5 and 0.85.
                  double      d = (dParam + dNextParam) / 2.0;
                  IwVector3d     xValue;

                  // evaluate the point
                  EvaluatePoint(d, out xValue);

                  // Only gaps whose signed distance exceeds the tolerance on the normal's side are
                  // reported, each as a range of values.
                  if (xValue.Dot(norm) + fcD > dDistanceTolerance)
                  {
                     IwSolution  xSolution = new IwSolution();
                     xSolution.m_eSolutionType = IwSolutionType.RangeOfValues;
                     xSolution.m_vStart[0] = dParam;
                     xSolution.m_vEnd[0] = dNextParam;

                     rSolutions.Add(xSolution);
                  }
               }
            }
            finally
            {
               // The borrowed array is handed back even if the analysis throws.
               IwSolutionArray.RecycleSolution(solutions);
            }
         }
         else
         {
            // The solver is a shared singleton: SetUp stores the tree, interval, property and
            // vectors in it, so it must come right before Instance and SolveIt.
            GlobalSolvers.IwGlobalCurveSolver.SetUp(pTreeRef, crInterval, eCurveProperty, cpdPropertyValue, cpOptVectors);

            GlobalSolvers.IwGlobalCurveSolver thisCurveSolver = GlobalSolvers.IwGlobalCurveSolver.Instance;
            // Properties that no rule below names are treated as a search for where they hold.
            IwSolverOperationType   eOperation = IwSolverOperationType.FindSomething;

            switch (eCurveProperty)
            {
            case IwCurvePropertyType.MaximizeRadiusOfCurvature :
            case IwCurvePropertyType.MinimizeCcwAngle :
            case IwCurvePropertyType.MinimizeAngleToPlane :
            case IwCurvePropertyType.ProjectedPointMinimize :
               // These four properties are solved by minimizing.
               eOperation = IwSolverOperationType.Minimize;
               break ;
            }

            if (eCurveProperty == IwCurvePropertyType.MinimizeDirectedAngle)
            {
               // The directed angle needs a signed minimization.
               eOperation = IwSolverOperationType.SignedDirectedMinimize;
            }

            switch (eCurveProperty)
            {
            case IwCurvePropertyType.MaximizeFirstDerivative :
            case IwCurvePropertyType.MinimizeFirstDerivative :
            case IwCurvePropertyType.MinimizeRadiusOfCurvature :
               // These three properties are also mapped to Minimize.
               eOperation = IwSolverOperationType.Minimize;
               break ;
            }

            if (eCurveProperty == IwCurvePropertyType.ProjectedPointMaximize)
            {
               // ProjectedPointMaximize is the only property mapped to Maximize.
               eOperation = IwSolverOperationType.Maximize;
            }
   
            // Every solution is requested, with the largest bound of about 1.8e307.
            thisCurveSolver.SolveIt(eOperation, IwSolutionRequestedType.All,
                                    dDistanceTolerance, 1.7976931348623158e+307, cpOptVectors,
                                    rSolutions) ;
         }

         switch (eCurveProperty)
         {
         case IwCurvePropertyType.PlaneIntersection :
         {
            // get rid of cases for planar curve at x - y = 0
            // where there is all solution and two consecutive empties
            if (rSolutions.Size > 1)
            {
               // Duplicates are solutions whose start parameters are closer than 1e-12 of the
               // interval length, e.g. 1e-11 for an interval of length 10.
               double   dcomp = 1e-12 * crInterval.Length;

               // Walking backwards means a removal does not shift the solutions still to be
               // checked, and the earlier copy is kept.
               for (int i = rSolutions.Size - 1 ; i > 0 ; i--)
               {
                  IwSolution  xSol = rSolutions[i] ;

                  double   dp = xSol.m_vStart[0];

                  for (int j = 0 ; j < i ; j++)
                  {
                     xSol = rSolutions[j] ;  

                     double   dp2 = xSol.m_vStart[0];

                     if (Math.Abs(dp - dp2) < dcomp)
                     {
                        // Only the later duplicate is removed; the inner loop then stops for this
                        // index.
                        rSolutions.RemoveAt(i, 1);
                        break;
                     }
                  }
               }
            }
            break;
         }
         }
      }
      #endregion

      #endregion

      #region Inner Classes

      #region protected Classes

      #endregion protected Classes

      #region public Classes

      #endregion public Classes

      #endregion Inner Classes
   }
}
