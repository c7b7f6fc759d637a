/*
 * Builds a set of fill surfaces over a closed loop of three or more 3D boundary curves, and can
 * optionally match a tangent surface along each boundary. CreateBoundaries must run before
 * CreateSurfaces. It trims each curve to the span between its contacts with the other curves and
 * wraps each curve in an IwBlendSection. It then reorders these into a continuous loop and records
 * an orientation for each. CreateSurfaces passes the three index-aligned arrays m_boundaries,
 * m_orients and m_useTangentFields to IwBSplineSurface.CreateCornerBlend. ReplaceSurfaceEnds
 * splits a surface at step-back positions and rebuilds each end through ReplaceSurfaceEdge, which
 * fills a four-sided patch with a temporary instance of this class.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;



namespace Teltazo.SolidsSharp.Construction;

/// <summary>
/// to create a network of boundary curves so there are surfaces
/// along all combos of network, with tangents inside.
/// </summary>
internal class IwFillSurface : IwAdvancedSurfacing, IDisposable
   {
      /// <summary>
      /// Follows the standard dispose pattern: it releases the blend sections through Dispose(true)
      /// and then tells the runtime that no finalizer call is needed.
      /// </summary>
      public void Dispose()
         {
            Dispose(true);
            GC.SuppressFinalize(this);
         }

      /// <summary>
      /// With disposing false nothing is released; otherwise each blend section in m_boundaries is
      /// disposed after its UV curve.
      /// </summary>
      protected virtual void Dispose(bool disposing)
         {
            if (disposing)
               {
                  int n = m_boundaries.Size;
                  for (int ia = 0; ia < n; ia++)
                     {
                        IwBlendSection pBS = m_boundaries[ia];
                        // Boundaries built without a tangent field hold a null UV curve, so the
                        // null check is needed before disposing it.
                        if (pBS.m_pUVCurve != null)
                           {
                              pBS.m_pUVCurve.Dispose();
                           }
                        pBS.Dispose();
                     }
               }
         }
      /// <summary>
      /// Passes the four tolerances to the base class and stores the gap settings; here the gap
      /// floor does not depend on fixGaps, unlike in SetFixGap.
      /// </summary>
      public IwFillSurface(
         double tolerance3D,
         double g1AngleToleranceDeg,
         double g2RadialTolerance,
         double g3VectorTolerance,
         bool fixGaps,
         double maxGapSize)
         : base(tolerance3D, g1AngleToleranceDeg, g2RadialTolerance, g3VectorTolerance)
         {
            IwAssert.Fails();

            m_fixGaps = fixGaps;
            m_maxGapSize = maxGapSize;
            // The gap size is never allowed below the 3D tolerance: for example, tolerance3D 0.01
            // with maxGapSize 0.001 leaves m_maxGapSize at 0.01.
            if (m_maxGapSize < tolerance3D)
               {
                  m_maxGapSize = tolerance3D;
               }
         }

      /// <summary>
      /// to create boundaries with auto tolerances, the tangents, and orientation
      /// </summary>
      public void CreateBoundaries(IwTArray<IwCurve> curves3D, IwTArray<IwBSplineSurface?> rTangentFields, IwTArray<bool>? optUseTangentFields)
         {
            // Trimming runs first, so every later endpoint test sees curves cut back to the span
            // between their contacts with the other curves; each input curve must be an
            // IwBSplineCurve, because both the helper and the loop below cast to it.
            my_test_and_trim_boundaries(curves3D, m_maxGapSize);

            int nBoundaries = curves3D.Size;
            // Needs at least three boundaries, one tangent-field entry per boundary (entries may
            // be null), and, if flags are given, one flag per boundary.
            if (nBoundaries < 3
               || rTangentFields.Size != nBoundaries
               || (optUseTangentFields != null && optUseTangentFields.Size != nBoundaries))
               {
                  IwAssert.Fails();
               }

            for (int ia = 0; ia < nBoundaries; ia++)
               {
                  if (curves3D[ia] == null)
                     {
                        IwAssert.Fails();
                     }
               }

            // auto-create blend sections and assemble in an arbitrary order
            m_boundaries.ReSet();
            // All three member arrays are reset together, so a repeated call starts from an empty
            // loop rather than appending to an old one.
            m_orients.ReSet();
            m_useTangentFields.ReSet();
            // Without explicit flags, every boundary defaults to not using its tangent field.
            if (optUseTangentFields != null)
               {
                  m_useTangentFields.Append(optUseTangentFields);
               }
            else
               {
                  for (int ia = 0; ia < nBoundaries; ia++)
                     {
                        m_useTangentFields.Add(false);
                     }
               }

            IwSolutionArray solutions = new IwSolutionArray(4);
            IwTArray<IwBSplineCurve> constructionCurves = new IwTArray<IwBSplineCurve>();
            for (int ia = 0; ia < nBoundaries; ia++)
               {
                  // The cast throws InvalidCastException for any curve that is not a B-spline.
                  IwBSplineCurve curve3D = (IwBSplineCurve)curves3D[ia];
                  IwBSplineSurface? tangentField = rTangentFields[ia];
                  // The field's U and V are swapped before any projection, so the UV curve found
                  // below lives in the swapped parameter space.
                  tangentField?.SwapUV();

                  IwCurve? uvCurve = null;
                  // A UV curve is sought only when the flag is set and a field exists; a flagged
                  // boundary with a null field reaches the NotNull check with no UV curve.
                  if (m_useTangentFields[ia] && tangentField != null)
                     {
                        IwExtent1d i1Domain = curve3D.NaturalInterval;
                        IwVector3d midPoint = new IwVector3d();
                        // Evaluates the curve's start point, at the minimum of its interval;
                        // GlobalPointSolve then minimizes the distance from that point over the
                        // whole field domain, and the first solution gives a UV seed.
                        curve3D.EvaluatePoint(i1Domain.Min, out midPoint);
                        IwExtent2d uvDomain = tangentField.NaturalUVDomain;
                        tangentField.GlobalPointSolve(uvDomain, IwSolverOperationType.Minimize, midPoint,
                            m_d3DTolerance, null, IwSolutionRequestedType.Single, solutions);
                        if (solutions.Size > 0)
                           {
                              IwVector2d uv = new IwVector2d();
                              // The solution's two start values are read as u and v in that order.
                              uv.x = solutions[0].StartValues[0];
                              uv.y = solutions[0].StartValues[1];
                              bool success;
                              // Tries to find an isoparametric curve through the seed that matches
                              // the 3D curve; the success flag is not read, and the attempt counts
                              // as failed only when uvCurve stays null.
                              tangentField.DropIsoCurve(uvDomain, curve3D, i1Domain, uv,
                                  m_d3DTolerance, out success, out _, out uvCurve);
                           }

                        // Falls back to a general projection when no seed was found or no iso
                        // curve resulted; the first projected UV curve is taken and removed from
                        // the temporary array.
                        if (uvCurve == null)
                           {
                              IwTArray<IwCurve> uvCurves = new IwTArray<IwCurve>();
                              tangentField.DropCurve(uvDomain, curve3D, i1Domain,
                                  m_d3DTolerance, out _, out _, uvCurves);
                              if (uvCurves.Size == 0)
                                 {
                                    IwAssert.Fails();
                                 }
                              uvCurve = uvCurves[0];
                              uvCurves.RemoveAt(0);
                           }
                     }

                  // Each boundary that uses its tangent field must end up with a B-spline UV
                  // curve, so such a boundary without one stops at this check.
                  IwBSplineCurve? uvBSpline = uvCurve as IwBSplineCurve;
                  if (m_useTangentFields[ia])
                     {
                        IwAssert.NotNull(uvBSpline);
                     }
                  // Every section is built with the UDirection parameter type and G1
                  // cross-boundary continuity, and the property is set to G1 again just after.
                  IwBlendSection pBS = new IwBlendSection(
                      uvBSpline, tangentField, curve3D,
                      IwSrfParamType.UDirection,
                      IwCrossBoundaryType.GeometricContinuity1, false);
                  pBS.CrossBoundaryType = IwCrossBoundaryType.GeometricContinuity1;
                  m_boundaries.Add(pBS);
               }

            // now in a continuous loop order
            IwTArray<IwOrientationType> rOrientations = new IwTArray<IwOrientationType>();
            // The first boundary anchors the loop direction and keeps its own orientation; every
            // other orientation is measured against the chain grown from it.
            rOrientations.Add(IwOrientationType.SameOrientation);

            IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>(4);
            // Greedy chaining: slot ia takes the first remaining boundary (index ia or later)
            // whose start or end lies within m_maxGapSize of the previous boundary's far end, and
            // that end is at t = 1, or t = 0 when the previous boundary is reversed.
            for (int ia = 1; ia < nBoundaries; ia++)
               {
                  bool found = false;
                  IwVector3d ePnt = new IwVector3d();
                  double t = 1.0;
                  if (rOrientations[ia - 1] == IwOrientationType.OppositeOrientation)
                     {
                        t = 0.0;
                     }
                  // Section parameters 0 and 1 are used as the two ends of each boundary in all
                  // the endpoint tests here.
                  m_boundaries[ia - 1].Evaluate(t, 0, out ePnt, endPoints);
                  for (int ib = ia; ib < nBoundaries; ib++)
                     {
                        IwVector3d bet = new IwVector3d();
                        m_boundaries[ib].Evaluate(0.0, 0, out bet, endPoints);
                        IwVector3d eet = new IwVector3d();
                        m_boundaries[ib].Evaluate(1.0, 0, out eet, endPoints);

                        // The start is tested before the end, so a boundary shorter than the gap
                        // size, with both ends in range, is taken as SameOrientation. Example: A
                        // runs P0→P1 and B runs P2→P1; A's end P1 meets B's end, so B is
                        // OppositeOrientation and its far end becomes P2.
                        if (ePnt.DistanceBetween(bet) < m_maxGapSize)
                           {
                              rOrientations.Add(IwOrientationType.SameOrientation);
                           }
                        else if (ePnt.DistanceBetween(eet) < m_maxGapSize)
                           {
                              rOrientations.Add(IwOrientationType.OppositeOrientation);
                           }
                        else
                           {
                              continue;
                           }

                        if (ib != ia)
                           {
                              // The found boundary trades places with slot ia, and its flag moves
                              // with it, so each boundary stays aligned with its flag.
                              IwMath.Swap(ref m_boundaries.DataArray[ib], ref m_boundaries.DataArray[ia]);
                              IwMath.Swap(ref m_useTangentFields.DataArray[ib], ref m_useTangentFields.DataArray[ia]);
                           }
                        found = true;
                        break;
                     }

                  // When nothing continues from the tail, the chain is grown backwards from its
                  // head: the start of boundary 0, or its end when it is reversed.
                  if (!found)
                     {
                        IwVector3d sPnt = new IwVector3d();
                        double t3 = 0.0;
                        if (rOrientations[0] == IwOrientationType.OppositeOrientation)
                           {
                              t3 = 1.0;
                           }
                        m_boundaries[0].Evaluate(t3, 0, out sPnt, endPoints);

                        for (int ib = ia; ib < nBoundaries; ib++)
                           {
                              IwVector3d bst = new IwVector3d();
                              m_boundaries[ib].Evaluate(0.0, 0, out bst, endPoints);
                              IwVector3d est = new IwVector3d();
                              m_boundaries[ib].Evaluate(1.0, 0, out est, endPoints);

                              // A boundary whose end touches the head runs in the chain's
                              // direction and gets SameOrientation; one whose start touches it is
                              // reversed. Its orientation is inserted at index 0 to match its new
                              // position.
                              if (sPnt.DistanceBetween(est) < m_maxGapSize)
                                 {
                                    rOrientations.InsertAt(0, IwOrientationType.SameOrientation);
                                 }
                              else if (sPnt.DistanceBetween(bst) < m_maxGapSize)
                                 {
                                    rOrientations.InsertAt(0, IwOrientationType.OppositeOrientation);
                                 }
                              else
                                 {
                                    continue;
                                 }

                              // move current to first, ...
                              IwBlendSection hold = m_boundaries[ib];
                              // Remove-and-insert moves the boundary to the front and shifts the
                              // placed chain up by one, so positions 0 to ia stay filled and keep
                              // their order; a swap would break the chain.
                              m_boundaries.RemoveAt(ib);
                              m_boundaries.InsertAt(0, hold);
                              bool bHold = m_useTangentFields[ib];
                              m_useTangentFields.RemoveAt(ib);
                              m_useTangentFields.InsertAt(0, bHold);

                              found = true;
                              break;
                           }
                     }

                  // A boundary that fits neither end of the chain hits IwAssert.Fails, so
                  // disconnected or branching input stops here.
                  if (!found)
                     {
                        IwAssert.Fails();
                     }
               }

            // m_orients gets one entry per boundary, in the final loop order.
            m_orients.Append(rOrientations);

            // check the gaps
            IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
            // Collects each boundary's start in loop order (t = 1 when reversed); only the last
            // boundary's far end is compared with the first start, because the chaining already
            // enforced the other joins.
            for (int ib = 0; ib < nBoundaries; ib++)
               {
                  IwVector3d sPnt = new IwVector3d();
                  double t = 0.0;
                  if (rOrientations[ib] == IwOrientationType.OppositeOrientation)
                     {
                        t = 1.0;
                     }
                  m_boundaries[ib].Evaluate(t, 0, out sPnt, endPoints);
                  startPoints.Add(sPnt);

                  if (ib == nBoundaries - 1)
                     {
                        IwVector3d ePnt = new IwVector3d();
                        m_boundaries[ib].Evaluate(1.0 - t, 0, out ePnt, endPoints);
                        if (ePnt.DistanceBetween(startPoints[0]) > m_maxGapSize)
                           {
                              IwAssert.Fails();
                           }
                     }
               }

            // for triangles, start at the corner whose adjacent sides are closest in length
            if (nBoundaries == 3)
               {
                  // For triangles, lengths[ia] is the chord from corner ia to the next corner,
                  // wrapping 2 to 0.
                  double[] lengths = new double[4];
                  for (int ia = 0; ia < 3; ia++)
                     {
                        int ib = ia + 1;
                        if (ib == 3)
                           {
                              ib = 0;
                           }
                        lengths[ia] = startPoints[ia].DistanceBetween(startPoints[ib]);
                     }
                  lengths[3] = lengths[0];

                  int iMaxRot = 0;
                  // Corner 0 is scored from sides 2 and 0, and corner ia from sides ia-1 and ia;
                  // the smallest difference wins and a tie keeps the earlier corner. Example:
                  // sides 3, 4, 5 give scores 2, 1, 1, so iMaxRot is 1.
                  double maxDiff = Math.Abs(lengths[2] - lengths[0]);
                  for (int ia = 1; ia < 3; ia++)
                     {
                        double diff = Math.Abs(lengths[ia - 1] - lengths[ia]);
                        if (diff < maxDiff)
                           {
                              maxDiff = diff;
                              iMaxRot = ia;
                           }
                     }

                  if (iMaxRot > 0)
                     {
                        // All three parallel arrays are rotated by the same amount, so each
                        // boundary keeps its own flag and orientation.
                        m_boundaries.RotateArray(iMaxRot);
                        m_useTangentFields.RotateArray(iMaxRot);
                        m_orients.RotateArray(iMaxRot);
                     }
               }
         }

      /// <summary>
      /// to create the surfaces
      /// </summary>
      public void CreateSurfaces(IwTArray<IwSurface> rFillSurfs)
         {
            // Must follow CreateBoundaries. Each boundary adds a NURBS form of its 3D curve, plus
            // its UV curve and tangent field only when flagged; otherwise it adds null entries,
            // which keep every array aligned with m_orients.
            IwTArray<IwCurve> rCurve3Ds = new IwTArray<IwCurve>();
            IwTArray<IwBSplineCurve> uvCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<IwSurface> tangentFields = new IwTArray<IwSurface>();
            int nI = m_boundaries.Size;
            for (int ia = 0; ia < nI; ia++)
               {
                  IwBlendSection pBS = m_boundaries[ia];
                  IwCurve curve3D = pBS.m_p3DCurve;
                  IwCurve? uvCurve = null;
                  IwSurface? tangentField = null;
                  if (m_useTangentFields[ia])
                     {
                        uvCurve = pBS.m_pUVCurve;
                        tangentField = pBS.m_pSurface;
                     }
                  rCurve3Ds.Add(curve3D.GetNURBS(true));
                  uvCurves.Add(uvCurve?.GetNURBS(true));
                  tangentFields.Add(tangentField);
               }

            // CreateCornerBlend takes the G1 angle in radians: for example, 1 degree becomes about
            // 0.01745.
            double angleTolerance = IwMath.DegreesToRadians(m_dG1AngleToleranceDeg);

            IwBSplineSurface.CreateCornerBlend(rCurve3Ds, m_orients, uvCurves, tangentFields,
                m_d3DTolerance, angleTolerance, rFillSurfs);
         }

      /// <summary>
      /// replace the edges of the surface at the beginning or end of the parameter direction ...
      /// </summary>
      public static void ReplaceSurfaceEnds(double tolerance, IwBSplineSurface surface, IwSrfParamType eParam,
          IwTArray<IwBlendSection> rEndTangents, IwTArray<double> rStepBacks, IwTArray<IwBSplineSurface> rStepBackSurfaces)
         {
            // The output is cleared first, so with no end tangents the method returns an empty
            // list.
            rStepBackSurfaces.ReSet();

            IwVector3d pntOne = new IwVector3d();
            IwVector3d pntTwo = new IwVector3d();
            IwExtent2d uvBounds = surface.NaturalUVDomain;
            // pntOne and pntTwo are the midpoints of the two edges that bound eParam, taken at
            // fractions 0 and 1 along it and 0.5 across it; they are used to sort each end tangent
            // onto a side.
            if (eParam == IwSrfParamType.UDirection)
               {
                  surface.EvaluatePoint(uvBounds.Evaluate(0.0, 0.5), out pntOne);
                  surface.EvaluatePoint(uvBounds.Evaluate(1.0, 0.5), out pntTwo);
               }
            else
               {
                  surface.EvaluatePoint(uvBounds.Evaluate(0.5, 0.0), out pntOne);
                  surface.EvaluatePoint(uvBounds.Evaluate(0.5, 1.0), out pntTwo);
               }

            bool lastStepBack = false;
            double lastStepBackPosValue = 0.0;
            bool firstStepBack = false;
            double firstStepBackPosValue = 0.0;
            IwBlendSection? lastStepBackSection = null;
            IwBlendSection? firstStepBackSection = null;

            IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>(5);
            // Each end tangent's midpoint (t = 0.5) is assigned to the nearer edge midpoint. The
            // pntOne side sets the "last" step back and the other side sets the "first"; a second
            // tangent on the same side hits IwAssert.Fails.
            for (int ia = 0; ia < rEndTangents.Size; ia++)
               {
                  IwBlendSection pET = rEndTangents[ia];

                  IwVector3d ePnt = new IwVector3d();
                  pET.Evaluate(0.5, 0, out ePnt, endPoints);

                  if (ePnt.DistanceBetween(pntOne) < ePnt.DistanceBetween(pntTwo))
                     {
                        if (lastStepBack)
                           {
                              IwAssert.Fails();
                           }
                        lastStepBack = true;
                        IwVector2d uvCorner = uvBounds.Evaluate(rStepBacks[ia] / 100, rStepBacks[ia] / 100);
                        if (eParam == IwSrfParamType.UDirection)
                           {
                              lastStepBackPosValue = uvCorner.x;
                           }
                        else
                           {
                              lastStepBackPosValue = uvCorner.y;
                           }
                        lastStepBackSection = pET;
                     }
                  else
                     {
                        if (firstStepBack)
                           {
                              IwAssert.Fails();
                           }
                        firstStepBack = true;
                        IwVector2d uvCorner = uvBounds.Evaluate(1.0 - (rStepBacks[ia] / 100), 1.0 - (rStepBacks[ia] / 100));
                        if (eParam == IwSrfParamType.UDirection)
                           {
                              firstStepBackPosValue = uvCorner.x;
                           }
                        else
                           {
                              firstStepBackPosValue = uvCorner.y;
                           }
                        firstStepBackSection = pET;
                     }
               }

            IwBSplineSurface currentSrf = surface;
            IwTArray<IwSurface> newSrfs = new IwTArray<IwSurface>();
            // The pntOne side is handled first: srfOne is rebuilt with doMinSide true, and srfTwo
            // carries on. When no second split follows, srfTwo is added unchanged as the middle
            // piece.
            if (lastStepBack)
               {
                  currentSrf.SplitAt(lastStepBackPosValue, eParam, out IwSurface srfOne, out IwSurface srfTwo);
                  currentSrf = (IwBSplineSurface)srfTwo;
                  bool doMinSide = true;
                  ReplaceSurfaceEdge(tolerance, (IwBSplineSurface)srfOne, eParam, doMinSide,
                      lastStepBackSection!, newSrfs);
                  rStepBackSurfaces.Append(newSrfs);
                  if (!firstStepBack)
                     {
                        rStepBackSurfaces.Add((IwBSplineSurface)srfTwo);
                     }
               }

            // Splits whatever remains after the first step: the original surface, or srfTwo from
            // above. The result order is pntOne-side replacement, middle, other-side replacement,
            // leaving out any side with no tangent.
            if (firstStepBack)
               {
                  currentSrf.SplitAt(firstStepBackPosValue, eParam, out IwSurface srfOne, out IwSurface srfTwo);
                  rStepBackSurfaces.Add((IwBSplineSurface)srfOne);
                  bool doMinSide = false;
                  ReplaceSurfaceEdge(tolerance, (IwBSplineSurface)srfTwo, eParam, doMinSide,
                      firstStepBackSection!, newSrfs);
                  // newSrfs can be reused for both calls because ReplaceSurfaceEdge clears it on
                  // entry.
                  rStepBackSurfaces.Append(newSrfs);
               }
         }

      /// <summary>
      /// to replace a surface end with a different tangent butt against a blend between the original two edges...
      /// </summary>
      public static void ReplaceSurfaceEdge(double tolerance, IwBSplineSurface pOrigSurface,
          IwSrfParamType eParam, bool doMinSide, IwBlendSection pReplacementEdge,
          IwTArray<IwSurface> newSurfaces)
         {
            // Output is cleared so the caller's list holds only this patch's surfaces.
            newSurfaces.ReSet();

            // The temporary builder uses ten times the tolerance and no extra gap; SetFixGap then
            // widens the gap to a thousandth of the bounding-box diagonal. For example, a diagonal
            // of 500 gives a gap of 0.5 and an iso-boundary tolerance of 0.005.
            IwFillSurface pFS3D = new IwFillSurface(tolerance * 10.0, 0.0, 0.0, 0.0, false, 0.0);
            IwExtent3d bbox = new IwExtent3d();
            pOrigSurface.CalculateBoundingBox(pOrigSurface.NaturalUVDomain, ref bbox);
            double diagLen = bbox.DiagonalVector.Length();
            double maxGapSize = diagLen / 1000.0;
            pFS3D.SetFixGap(true, maxGapSize);

            // Boundary indices 0 to 3 are stored in pMinUBoundary, pMaxUBoundary, pMinVBoundary
            // and pMaxVBoundary, in that order.
            IwSurfaceIsoBoundary pMinUBoundary = new IwSurfaceIsoBoundary(pOrigSurface, maxGapSize / 100.0, 0);
            IwSurfaceIsoBoundary pMaxUBoundary = new IwSurfaceIsoBoundary(pOrigSurface, maxGapSize / 100.0, 1);
            IwSurfaceIsoBoundary pMinVBoundary = new IwSurfaceIsoBoundary(pOrigSurface, maxGapSize / 100.0, 2);
            IwSurfaceIsoBoundary pMaxVBoundary = new IwSurfaceIsoBoundary(pOrigSurface, maxGapSize / 100.0, 3);

            IwTArray<IwCurve> rFillCrvs = new IwTArray<IwCurve>();
            IwTArray<IwBSplineSurface> tangentFields = new IwTArray<IwBSplineSurface>();
            // One shared morph at parameter 0 with a tangent length of a third of the diagonal,
            // and with no rotation or curvature, defines every derived tangent surface; only the
            // sample count changes per curve.
            IwDerivSurfDefinition tanSrfDef = new IwDerivSurfDefinition();
            IwDerivMorph morph = new IwDerivMorph();
            morph.m_dParameter = 0.0;
            morph.m_dTanLength = diagLen / 3.0;
            morph.m_dRotationAroundCurveDeg = 0.0;
            morph.m_dRotationAlongCurveDeg = 0.0;
            morph.m_dRadiusOfCurvature = 0.0;
            tanSrfDef.m_vMorphs.Add(morph);

            IwCurve curve3D = pReplacementEdge.Curve3D;
            IwTArray<IwBSplineCurve> constructionCurves = new IwTArray<IwBSplineCurve>();
            // If the replacement curve is rebuilt, the new curve is used in its place.
            if (my_fixup_curve(curve3D, out IwBSplineCurve tempCurve))
               {
                  constructionCurves.Add(tempCurve);
                  curve3D = tempCurve;
               }

            // Four slots are filled in the order min U, max V, max U, min V. The replacement edge
            // takes the slot chosen by eParam and doMinSide, and each other slot gets an iso curve
            // of the original surface with a derived tangent surface.
            if (eParam == IwSrfParamType.UDirection && doMinSide)
               {
                  rFillCrvs.Add(curve3D);
                  tangentFields.Add((IwBSplineSurface)pReplacementEdge.Surface);
               }
            else
               {
                  IwCurve curveIso = pMinUBoundary.CreateIsoCurve();

                  // Samples scale with the iso curve's knots: for example, 10 natural knots give
                  // 33 samples.
                  tanSrfDef.m_lNumSamples = curveIso.NumberNaturalKnots * 3 + 3;
                  tanSrfDef.m_eCurvatureType = IwCurvatureType.NoCurvature;
                  IwBSplineSurface? pTanSrfDef = null;
                  IwVector2d uvBinormal = pMinUBoundary.GetUVBinormal();
                  tanSrfDef.CreateIsoDerivativeSurface(curveIso, null, pOrigSurface, uvBinormal, tolerance, pTanSrfDef);
                  tangentFields.Add(pTanSrfDef);
                  if (my_fixup_curve(curveIso, out IwBSplineCurve newCurve))
                     {
                        constructionCurves.Add(newCurve);
                        curveIso = newCurve;
                     }

                  rFillCrvs.Add(curveIso);
               }

            if (eParam == IwSrfParamType.VDirection && !doMinSide)
               {
                  rFillCrvs.Add(curve3D);
                  tangentFields.Add((IwBSplineSurface)pReplacementEdge.Surface);
               }
            else
               {
                  IwCurve curveIso = pMaxVBoundary.CreateIsoCurve();

                  tanSrfDef.m_lNumSamples = curveIso.NumberNaturalKnots * 3 + 3;
                  tanSrfDef.m_eCurvatureType = IwCurvatureType.NoCurvature;
                  IwBSplineSurface? pTanSrfDef = null;
                  IwVector2d uvBinormal = pMaxVBoundary.GetUVBinormal();
                  tanSrfDef.CreateIsoDerivativeSurface(curveIso, null, pOrigSurface, uvBinormal, tolerance, pTanSrfDef);
                  tangentFields.Add(pTanSrfDef);
                  if (my_fixup_curve(curveIso, out IwBSplineCurve newCurve))
                     {
                        constructionCurves.Add(newCurve);
                        curveIso = newCurve;
                     }

                  rFillCrvs.Add(curveIso);
               }

            if (eParam == IwSrfParamType.UDirection && !doMinSide)
               {
                  rFillCrvs.Add(curve3D);
                  tangentFields.Add((IwBSplineSurface)pReplacementEdge.Surface);
               }
            else
               {
                  IwCurve maxUCurveIso = pMaxUBoundary.CreateIsoCurve();

                  tanSrfDef.m_lNumSamples = maxUCurveIso.NumberNaturalKnots * 3 + 3;
                  tanSrfDef.m_eCurvatureType = IwCurvatureType.NoCurvature;
                  IwBSplineSurface? pTanSrfDef = null;
                  IwVector2d uvBinormal = pMaxUBoundary.GetUVBinormal();
                  tanSrfDef.CreateIsoDerivativeSurface(maxUCurveIso, null, pOrigSurface, uvBinormal, tolerance, pTanSrfDef);
                  tangentFields.Add(pTanSrfDef);
                  if (my_fixup_curve(maxUCurveIso, out IwBSplineCurve newCurve))
                     {
                        constructionCurves.Add(newCurve);
                        maxUCurveIso = newCurve;
                     }

                  rFillCrvs.Add(maxUCurveIso);
               }

            if (eParam == IwSrfParamType.VDirection && doMinSide)
               {
                  rFillCrvs.Add(curve3D);
                  tangentFields.Add((IwBSplineSurface)pReplacementEdge.Surface);
               }
            else
               {
                  IwCurve minVCurveIso = pMinVBoundary.CreateIsoCurve();

                  tanSrfDef.m_lNumSamples = minVCurveIso.NumberNaturalKnots * 3 + 3;
                  tanSrfDef.m_eCurvatureType = IwCurvatureType.NoCurvature;
                  IwBSplineSurface? pTanSrfDef = null;
                  IwVector2d uvBinormal = pMinVBoundary.GetUVBinormal();
                  tanSrfDef.CreateIsoDerivativeSurface(minVCurveIso, null, pOrigSurface, uvBinormal, tolerance, pTanSrfDef);
                  tangentFields.Add(pTanSrfDef);

                  if (my_fixup_curve(minVCurveIso, out IwBSplineCurve newCurve))
                     {
                        constructionCurves.Add(newCurve);
                        minVCurveIso = newCurve;
                     }

                  rFillCrvs.Add(minVCurveIso);
               }

            // All four boundaries are flagged, so in CreateBoundaries each must end up with a
            // B-spline UV curve on its tangent field.
            IwTArray<bool> useTanFields = new IwTArray<bool>();
            useTanFields.Add(true);
            useTanFields.Add(true);
            useTanFields.Add(true);
            useTanFields.Add(true);
            // Boundaries must be set before surfaces are created, since CreateSurfaces reads the
            // member arrays that CreateBoundaries fills.
            pFS3D.CreateBoundaries(rFillCrvs, tangentFields, useTanFields);

            pFS3D.CreateSurfaces(newSurfaces);

            // Each resulting surface has its U and V swapped before the method returns.
            for (int ia = 0; ia < newSurfaces.Size; ia++)
               {
                  newSurfaces[ia].SwapUV();
               }
         }

      // some members ...
      private IwTArray<IwBlendSection> m_boundaries = new IwTArray<IwBlendSection>();
      /// <summary>
      /// One orientation per boundary, index-aligned with m_boundaries and m_useTangentFields;
      /// every reorder in CreateBoundaries moves all three arrays together.
      /// </summary>
      private IwTArray<IwOrientationType> m_orients = new IwTArray<IwOrientationType>();
      private IwTArray<bool> m_useTangentFields = new IwTArray<bool>();
      /// <summary>
      /// Distance under which two endpoints count as joined; it is used for contact trimming, loop
      /// chaining and the closure check.
      /// </summary>
      private double m_maxGapSize;
      private bool m_fixGaps = true;

      // local functions ...
      private void SetFixGap(bool fixGaps, double maxGapSize)
         {
            // Resets the gap to the 3D tolerance and raises it to maxGapSize only when gap fixing
            // is on: for example, a tolerance of 0.01 with a request of 0.5 gives 0.5, or 0.01
            // when fixGaps is false.
            m_fixGaps = fixGaps;

            m_maxGapSize = m_d3DTolerance;
            if (m_fixGaps && m_maxGapSize < maxGapSize)
               {
                  m_maxGapSize = maxGapSize;
               }
         }

      /// <summary>
      /// Moves one end of a boundary to rNewEndPnt; OppositeOrientation selects the end side. With
      /// no UV curve, only the 3D curve's endpoint is edited.
      /// </summary>
      private static void my_fix_gap(IwBSplineCurve curve3D, IwCurve? pUVCurve, IwBSplineSurface? pTangentField,
          IwOrientationType eOrient, IwVector3d rNewEndPnt, double tolerance)
         {
            IwAssert.NotNull(curve3D);

            bool atEnd = false;
            if (eOrient == IwOrientationType.OppositeOrientation)
               {
                  atEnd = true;
               }

            if (pUVCurve == null)
               {
                  curve3D.EditEndPoint(rNewEndPnt, atEnd);
                  return;
               }

            IwExtent1d param = pUVCurve.NaturalInterval;
            IwVector3d sPnt = new IwVector3d();
            pUVCurve.EvaluatePoint(param.Min, out sPnt);
            IwVector3d ePnt = new IwVector3d();
            pUVCurve.EvaluatePoint(param.Max, out ePnt);

            // The UV curve's end points are evaluated as vectors whose x and y hold u and v; uvPnt
            // takes the start when atEnd is true and the end otherwise.
            IwVector3d uvPnt = sPnt;
            if (!atEnd)
               {
                  uvPnt = ePnt;
               }

            IwBSplineSurface? tangentField = pTangentField;
            IwAssert.NotNull(tangentField);
            IwExtent2d uvBounds = tangentField.NaturalUVDomain;
            IwVector2d dMinUV = uvBounds.Min;
            IwVector2d dMaxUV = uvBounds.Max;

            // The u and v spans of the UV curve are measured. If the curve is iso in u (span under
            // 1e-12), the field's v range narrows to the curve's v span, and the reverse if it is
            // iso in v; the field is then trimmed to that domain.
            IwExtent1d uDomain = new IwExtent1d();
            uDomain.AddValue(sPnt.x);
            uDomain.AddValue(ePnt.x);

            IwExtent1d vDomain = new IwExtent1d();
            vDomain.AddValue(sPnt.y);
            vDomain.AddValue(ePnt.y);

            IwExtent2d newUVDomain = new IwExtent2d();
            if (uDomain.Length < 0.000000000001)
               {
                  dMinUV.y = vDomain.Min;
                  dMaxUV.y = vDomain.Max;
               }
            else if (vDomain.Length < 0.000000000001)
               {
                  dMinUV.x = uDomain.Min;
                  dMaxUV.x = uDomain.Max;
               }
            newUVDomain.SetMinMax(dMinUV, dMaxUV);

            tangentField.TrimWithDomain(newUVDomain);

            // uvPnt must sit on a u bound and a v bound of the trimmed domain within 1e-12, so it
            // has to be a corner; any other position hits IwAssert.Fails.
            bool uMin = false;
            if (Math.Abs(uvPnt.x - dMinUV.x) < 0.000000000001)
               {
                  uMin = true;
               }
            else if (Math.Abs(uvPnt.x - dMaxUV.x) < 0.000000000001)
               {
                  uMin = false;
               }
            else
               {
                  IwAssert.Fails();
               }

            bool vMin = false;
            if (Math.Abs(uvPnt.y - dMinUV.y) < 0.000000000001)
               {
                  vMin = true;
               }
            else if (Math.Abs(uvPnt.y - dMaxUV.y) < 0.000000000001)
               {
                  vMin = false;
               }
            else
               {
                  IwAssert.Fails();
               }

            // The corner control point is replaced as a non-rational point with weight 1.0, using
            // the first or last index in each direction.
            IwNurbsSurface nrb = tangentField.NurbPointer!;
            int iU = 0;
            if (!uMin)
               {
                  iU = nrb.NumUCtrlPts - 1;
               }
            if (vMin)
               {
                  nrb.SetControlPoint(IwControlPointFormType.NonRational, iU, 0, rNewEndPnt, 1.0);
               }
            else
               {
                  nrb.SetControlPoint(IwControlPointFormType.NonRational, iU, nrb.NumVCtrlPts - 1, rNewEndPnt, 1.0);
               }

            IwCurve? pCurv = null;
            // The UV curve is lifted back through the edited field at a tenth of the tolerance,
            // and the resulting NURBS data is exchanged with curve3D through SwapNurbsCurves.
            tangentField.LiftCurve(uvBounds, pUVCurve, param, tolerance / 10, out _, out pCurv, false);
            IwAssert.NotNull(pCurv);
            pCurv.GetNURBS(false).SwapNurbsCurves(curve3D);
         }

      /// <summary>
      /// Each pair of curves is tested once for its closest approach. A pair closer than maxGapSize
      /// records its contact parameter on both curves, and each curve is then trimmed to the span
      /// of its contacts.
      /// </summary>
      private static void my_test_and_trim_boundaries(IwTArray<IwCurve> curves3D, double maxGapSize)
         {
            int size = curves3D.Size;
            IwSolutionArray sols = new IwSolutionArray(4);

            IwTArray<IwExtent1d> params1d = new IwTArray<IwExtent1d>();
            IwTArray<int> count = new IwTArray<int>();
            params1d.SetDataSize(size);
            count.SetDataSize(size);
            // Starts each curve with an empty contact extent and a zero contact count.
            for (int ia = 0; ia < size; ia++)
               {
                  params1d.Add(new IwExtent1d());
                  count.Add(0);
               }

            for (int i1 = 0; i1 < size; i1++)
               {
                  IwCurve curve1 = curves3D[i1];
                  IwExtent1d domain1 = curve1.NaturalInterval;
                  IwExtent1d params1 = params1d[i1];

                  for (int i2 = i1 + 1; i2 < size; i2++)
                     {
                        IwCurve curve2 = curves3D[i2];
                        IwExtent1d domain2 = curve2.NaturalInterval;
                        IwExtent1d params2 = params1d[i2];
                        // Minimizes the distance between the two curves over their full domains at
                        // 1e-6, asking for a single solution; SolutionValue is then compared with
                        // the gap.
                        curve1.GlobalCurveSolve(domain1, curve2,
                            domain2, IwSolverOperationType.Minimize,
                            0.000001, null, null, IwSolutionRequestedType.Single, sols);
                        if (sols.Size > 0)
                           {
                              IwSolution sol = sols[0];
                              if (sol.StartValues.SolutionValue < maxGapSize)
                                 {
                                    double par1 = sol.StartValues[0];
                                    double par2 = sol.StartValues[1];
                                    params1.AddValue(par1);
                                    params2.AddValue(par2);
                                    // Each updated extent is stored back into the array, and
                                    // params1 is stored after the inner loop, so the array holds
                                    // every grown extent.
                                    params1d[i2] = params2;
                                    count[i1]++;
                                    count[i2]++;
                                 }
                           }
                     }

                  params1d[i1] = params1;
               }

            for (int i = 0; i < size; i++)
               {
                  IwBSplineCurve c3d = (IwBSplineCurve)curves3D[i];
                  IwExtent1d dom = c3d.NaturalInterval;
                  IwExtent1d par = params1d[i];
                  // A curve with no contact hits IwAssert.Fails.
                  if (count[i] == 0)
                     {
                        IwAssert.Fails();
                     }

                  // A curve whose contacts all fall at one parameter value also fails, for example
                  // when both neighbours meet it at the same point.
                  if (par.Length < 0.000001)
                     {
                        IwAssert.Fails();
                     }

                  // Trims only when the contacts lie inside the domain without covering it.
                  // Contacts at 0.1 and 0.9 on a [0, 1] domain trim the curve to [0.1, 0.9], while
                  // contacts at 0 and 1 leave it unchanged.
                  if (par.IsContainedBy(dom) && !dom.IsContainedBy(par))
                     {
                        c3d.Trim(ref par);
                     }
               }
         }

      private static bool my_fixup_curve(IwCurve pReplace, out IwBSplineCurve? rNewCurve)
         {
            // Non-B-spline curves are left as they are and return false with a null result.
            rNewCurve = null;
            if (pReplace is not IwBSplineCurve)
               {
                  return false;
               }

            IwBSplineCurve bs = (IwBSplineCurve)pReplace;
            // A B-spline with fewer than 30 control points is rebuilt by point approximation, and
            // the new curve is returned with true. Larger curves are reparametrized by arc length
            // in place and return false, so callers keep the original object.
            if (bs.NumberControlPoints < 30)
               {
                  bs.CurveReconstruction(IwCurveReconstructionType.ApproximatePoints, 1, false,
                      200, 0.0, 0.0, 0.0, 3, 30, IwCurveParameterizationType.Uniform, out IwBSplineCurve? reconstructed);

                  rNewCurve = reconstructed;
                  return true;
               }
            else
               {
                  bs.ReparametrizeWithArcLength();
                  return false;
               }
         }
   }
