namespace Teltazo.SolidsSharp.Brep
{

  using System;
  using System.Collections.Generic;

  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Curve;
  using Teltazo.SolidsSharp.Surface;

  public partial class IwFace : IwTopology, IIdentifiable
  {
    #region Public Methods

    // Internal method to identify the 4 sides of the surface as 0,1 ,2, 3
    private void TestIfPointIsOnAnEdgeOfSurface(
      IwVector3d pntUV, double dTol, IwTArray<int> rCorners, IwTArray<double> rCornerSideDistances)
    {
      // Both output arrays are cleared, so an empty result means the point lies within dTol of no
      // side.
      rCorners.ReSet();
      rCornerSideDistances.ReSet();
      var domain = m_pSurface.PeriodicUVDomain;
      // Sides are numbered 0 = min U, 1 = min V, 2 = max U, 3 = max V, and are always tested in
      // that order; callers rely on this ordering.
      var dist = Math.Abs(pntUV.x - domain.Min.x);
      if (dist < dTol)
      {
        rCorners.Add(0);
        rCornerSideDistances.Add(dist);
      }
      dist = Math.Abs(pntUV.y - domain.Min.y);
      if (dist < dTol)
      {
        rCorners.Add(1);
        rCornerSideDistances.Add(dist);
      }
      dist = Math.Abs(pntUV.x - domain.Max.x);
      if (dist < dTol)
      {
        rCorners.Add(2);
        rCornerSideDistances.Add(dist);
      }
      dist = Math.Abs(pntUV.y - domain.Max.y);
      if (dist < dTol)
      {
        rCorners.Add(3);
        rCornerSideDistances.Add(dist);
      }     
    }

    // Internal method to build the 3 valued key of a curve end for the sorted list of a side.
    private double[] BuildUVOnCurveArrayForSurfaceCoordinate(
      int nCorner, IwVector3d pnt, IwVector3d vTangent, bool b0)
    {
      var dRet = new double[3];
      // Sides 0 and 2 have constant U, so the position along them is V; sides 1 and 3 have
      // constant V, so the position is U.
      if (nCorner == 0 || nCorner == 2)
      {
        // V-direction change
        dRet[0] = pnt.y;
        dRet[1] = vTangent.y;
      }
      else
      {
        dRet[0] = pnt.x;
        dRet[1] = vTangent.x;
      }
      // The third key entry is 0 for a curve start and 1 for a curve end; the linking walk in
      // CreateTrimBoundary matches on these exact values.
      dRet[2] = (b0 ? 0 : 1);
      return dRet;
    }

    // A method to take three or four side distances and keep the sides closest to an endpoint.
    // Used by corner turning logic.
    private int DeterminePortionOfClosestTwo(
      IwTArray<int> rCorners, IwTArray<double> rCornerSideDistances, bool b0)
    {
      var nCnOut = rCorners[0];
      if (rCorners.Size > 2)
      {
        // Both slots start far below any real distance, so the first sides examined always fill
        // them.
        var dClosest = new[] { -1.7976931348623158e+307, -1.7976931348623158e+307 };
        var pClosestIndex = new[] { -1, -1 };
       
        // Find the two sides farthest from the point we are analyzing.
        for (var nCnWalk = 0; nCnWalk < rCorners.Size; nCnWalk++)
        {
          // Slot 0 holds the largest distance seen and slot 1 the runner-up; a new maximum pushes
          // the old one down to slot 1 before taking slot 0.
          for (var nClosestIndexChecker = 0; nClosestIndexChecker < 2; nClosestIndexChecker++)
          {
            if (rCornerSideDistances[nCnWalk] > dClosest[nClosestIndexChecker])
            {
              // Save the one to be moved to #2 slot
              if (nClosestIndexChecker == 0 && pClosestIndex[0] != -1)
              {
                dClosest[1] = dClosest[0];
                pClosestIndex[1] = pClosestIndex[0];
              }
              dClosest[nClosestIndexChecker] = rCornerSideDistances[nCnWalk];
              pClosestIndex[nClosestIndexChecker] = nCnWalk;
              break;
            } // if (rCornerSideDistances[nCnWalk] > dClosest[nClosestIndexChecker])
          } // for (var nClosestIndexChecker = 0; nClosestIndexChecker < 2; nClosestIndexChecker++)
        } // for (var nCnWalk = 0; nCnWalk < rCorners.Size; nCnWalk++)

        // Keep portion we want
        if (rCorners.Size == 4)
        {
          // With four sides the two largest distances are dropped, leaving the two nearest sides;
          // slot 1 is removed first so that index pClosestIndex[0] still refers to the same entry
          // when it is removed next.
          rCorners.RemoveAt(pClosestIndex[1]);
        }
        // With three sides only the single largest distance is dropped, again leaving two.
        rCorners.RemoveAt(pClosestIndex[0]);
      }

      // Two sides remain at a corner. Sides come in the order 0,1,2,3 from
      // TestIfPointIsOnAnEdgeOfSurface, so rCorners[0] < rCorners[1]; the pair 0 and 3 is the
      // corner where the numbering wraps and is handled on its own.
      if (rCorners.Size == 2)
      {
        if (b0)
        {
          // A start point takes the lower side of an ordinary pair, but side 3 for the wrapping
          // pair 0 and 3.
          if (rCorners[0] == 0 && rCorners[1] == 3)
          {
            nCnOut = 3;
          }
          else
          {
            nCnOut = rCorners[0];
          }
        }
        else
        {
          // An end point takes the higher side of an ordinary pair, but side 0 for the wrapping
          // pair 0 and 3.
          if (rCorners[0] == 0 && rCorners[1] == 3)
          {
            nCnOut = 0;
          }
          else
          {
            nCnOut = rCorners[1];
          }
        }
      }
      return nCnOut;
    }

    // Creates one sorted list per side of the UV block holding the composite curves whose ends
    // lie on that side, and a map from each curve to the side its end point lies on. These
    // collections are used to find a UVCompositeCurve #2 near to the end of a UVCompositeCurve #1,
    // which we then link with one or more IwLines around the corners of the UV block.
    private void MapCurveEndsOnSurfaceSides(
      IwTArray<IwUVCompositeCurve> pUVCurves, out SortedList<double[], IwUVCompositeCurve>[] rAll, 
      out Dictionary<IwUVCompositeCurve, int> rFindMap)
    {
      rAll = new SortedList<double[], IwUVCompositeCurve>[4];
      // Sides 0 and 3 sort descending and sides 1 and 2 ascending, so iterating any side runs in
      // the same rotation around the domain.
      rAll[0] = new SortedList<double[], IwUVCompositeCurve>(DescendingComparer.Instance);
      rAll[1] = new SortedList<double[], IwUVCompositeCurve>(AscendingComparer.Instance);
      rAll[2] = new SortedList<double[], IwUVCompositeCurve>(AscendingComparer.Instance);
      rAll[3] = new SortedList<double[], IwUVCompositeCurve>(DescendingComparer.Instance);
      rFindMap = new Dictionary<IwUVCompositeCurve, int>();

      var rCorners = new IwTArray<int>(4);
      var rCornerSideDistances = new IwTArray<double>(4);
      foreach (var pCompCurve in pUVCurves)
      {
        // 0 is the start point, 1 is the end point
        for (var nEnd = 0; nEnd < 2; nEnd++)
        {
          var bRight = nEnd != 0;
          // bRight is true only at the end point, so each end is evaluated from inside the curve.
          pCompCurve.Evaluate1st(pCompCurve.NaturalInterval.Evaluate(nEnd), bRight, out var pnt, out var tan);
          if (tan.IsZeroVector())
          {
            // Step a little into the curve to get a usable tangent
            const double dStep = 0.01;
            // The natural interval is evaluated at a fraction, so 0.01 means one percent into the
            // curve from that end.
            var dParam = nEnd == 0 ? nEnd + dStep : nEnd - dStep;
            pCompCurve.Evaluate1st(pCompCurve.NaturalInterval.Evaluate(dParam), bRight, out pnt, out tan);
            if (tan.IsZeroVector())
            {
              IwAssert.Fails();
            }
          }
          tan.Unitize();
          if (nEnd == 1)
          {
            // The end tangent is negated so that at both ends the tangent points into the curve.
            tan = -tan;
          }

          // The looser tolerance of the first and last components decides whether an end counts as
          // lying on a side.
          var dTol = Math.Max(pCompCurve.Components[0].Tolerance, pCompCurve.Components.LastElement.Tolerance);
          TestIfPointIsOnAnEdgeOfSurface(pnt, dTol, rCorners, rCornerSideDistances);
          if (rCorners.Size > 0)
          {
            var nCorner = DeterminePortionOfClosestTwo(rCorners, rCornerSideDistances, nEnd == 0);
            var dKey = BuildUVOnCurveArrayForSurfaceCoordinate(nCorner, pnt, tan, nEnd == 0);
            // SortedList.Add throws on a duplicate key, so two ends with identical position,
            // tangent and start/end flag on the same side cannot both be stored.
            rAll[nCorner].Add(dKey, pCompCurve);

            // Record the side on which the end point lies
            if (nEnd == 1)
            {
              // Only the end point is recorded, because linking always continues from where a
              // curve ends.
              rFindMap.Add(pCompCurve, nCorner);
            }
          }
        }
      }
    }

    // Orders the side keys element by element, smallest first.
    private sealed class AscendingComparer : IComparer<double[]>
    {
      public static readonly AscendingComparer Instance = new AscendingComparer();

      public int Compare(double[] a, double[] b)
      {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
          var c = a[i].CompareTo(b[i]);
          if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
      }
    }

    // Orders the side keys element by element, largest first.
    private sealed class DescendingComparer : IComparer<double[]>
    {
      public static readonly DescendingComparer Instance = new DescendingComparer();

      public int Compare(double[] a, double[] b) => AscendingComparer.Instance.Compare(b, a);
    }

    #endregion

    #region Private Methods

    // Builds a closed loop with positive rotation along the border of the UV domain.
    private IwUVCompositeCurve BuildPositiveRotationNaturalBorderCurve()
    {
      var domain = Surface.PeriodicUVDomain;

      // Create a Composite Curve
      var rCompCurve = new IwUVCompositeCurve(Surface);

      var pCorners = domain.GetCornerValues();

      // Again we add these in and positive rotation
      var nCnWalkFrom = 3;
      for (var nCnWalk = 0; nCnWalk < 4; nCnWalk++)
      {
        var start = (IwVector3d) pCorners[nCnWalkFrom];
        var dir = (IwVector3d) pCorners[nCnWalk] - start;
        var dist = dir.Length();
        dir.Unitize();
        // Each side is a line with a unit direction whose parameter runs from 0 to the side
        // length, so parameter equals UV distance.
        var pUVLine = new IwLine(start, dir, new IwExtent1d(0.0, dist), 1.0, 2);

        IwSrfParamType? eDesiredDirection = null;
        // Segments leaving corner 0 or 2 get the V direction and segments leaving corner 1 or 3
        // get the U direction, each only when the domain is periodic in it.
        if (nCnWalkFrom == 0 || nCnWalkFrom == 2)
        {
          if (domain.IsPeriodicV)
          {
            eDesiredDirection = IwSrfParamType.VDirection;
          }
        }
        else
        {
          if (domain.IsPeriodicU)
          {
            eDesiredDirection = IwSrfParamType.UDirection;
          }
        }

        rCompCurve.AddUVComponent(
          pUVLine, pUVLine.NaturalInterval, eDesiredDirection, 0, 0, IwOrientationType.SameOrientation,
          1e-12, null);
        nCnWalkFrom = nCnWalk;
      }
      rCompCurve.ComputeLoopOrientation();
      return rCompCurve;
    }

    #endregion

    /// <summary>
    /// Create array of curves (in UV space) that define the trimmed boundary.
    /// </summary>
    public void CreateTrimBoundary()
    {
      TrimBoundary = new IwTArray<IwUVCompositeCurve>();

      // Get the natural UV domain of the surface
      var extParam2d = Surface.NaturalUVDomain;

      // Get the loopuses that define the inner and outer boundary of the face.
      var pLoopuses = new IwTArray<IwLoopuse>();
      GetUpwardLoopuses(pLoopuses);

      // Get IwUVCompositeCurves on the surface from the loop of trim curves
      var pUVComponentCurves = new IwTArray<IwUVCompositeCurve>();
      var pSplitIntoNiceCurves = new IwTArray<IwUVCompositeCurve>();
      for (var nLoopusePosition = 0; nLoopusePosition < pLoopuses.Size; nLoopusePosition++)
      {
        var pLoopuse = pLoopuses[nLoopusePosition];
        if (pLoopuse.IsVertexLoopuse())
        {
          continue;
        }
        var pCurve = IwUVCompositeCurve.MakeFromLoopuse(pLoopuse);
        // Each loop is split into pieces whose ends can lie on the domain sides, and those pieces
        // are what the side lists index.
        pCurve.SplitAtBoundariesAndSingularities(pSplitIntoNiceCurves);
        pUVComponentCurves.Append(pSplitIntoNiceCurves);
      }

      if (pUVComponentCurves.Size > 0)
      {

        // Corner vars
        SortedList<double[], IwUVCompositeCurve>[] pBothCorners;
        Dictionary<IwUVCompositeCurve, int> findMap;
        {
          #region Map the curve ends on the sides of the UV domain

          // We make this array big enough for the sides 0,1,2,3 of a square UV domain.
          // Each entry is keyed like [n][t][e], where "e" is 0 for a start point and 1 for an end point.

          MapCurveEndsOnSurfaceSides(pUVComponentCurves, out pBothCorners, out findMap);

          #endregion

          #region Link the curves together into closed loops
          var pRealUVTrimBoundaries = new IwUVCompositeCurve(Surface);

          var pLinkedUp = new HashSet<IwUVCompositeCurve>();
          // Linking starts at the first piece; later loops start at the first piece not yet
          // linked.
          var pCompGetNext = pUVComponentCurves[0];

          while (pCompGetNext != null)
          {
            // We are walking a left-hand linked list
            IwVector3d pStart, pEnd;
            pCompGetNext.GetEnds(out pStart, out pEnd);
            var bContinueWhile = true;

            // bContinueWhile forces at least one pass even when the starting piece is already
            // closed on itself.
            while (pStart.DistanceBetween(pEnd) > 1e-6 || bContinueWhile)
            {
              bContinueWhile = false;

              // Meeting a piece already linked stops the walk so no piece is added to a loop
              // twice.
              if (pLinkedUp.Contains(pCompGetNext))
              {
                break;
              }

              var tempLinkUp = pLinkedUp.Add(pCompGetNext);

              // Add all associated IwUVComponentCurves
              foreach (var gu in pCompGetNext.Components)
              {
                pRealUVTrimBoundaries.AddUVComponent(gu);
              }
              pEnd = pRealUVTrimBoundaries.EndPoint;

              // Is there another curve that meets at this point?
              IwUVCompositeCurve pNextHash = null;
              int dir;
              // A piece whose end lies on no side is joined to any piece starting within 1e-6 of
              // its end; if none exists the loop stays open.
              if (!findMap.TryGetValue(pCompGetNext, out dir))
              {
                foreach (var iCrv in pUVComponentCurves)
                {
                  if (iCrv.StartPoint.DistanceBetween(pEnd) < 1e-6)
                  {
                    pNextHash = iCrv;
                    break;
                  }
                }

                if (pNextHash == null)
                {
                  break;
                }
              }

              var bHaveToAddToTrimCurve = false;
              // Each pass searches the side where the current end lies; if nothing follows there,
              // a line is added to the next corner and the search moves to the next side.
              while (pNextHash == null)
              {
                var pDir = pBothCorners[dir];

                // Walk along the side
                var bFoundOurCurve = false;
                foreach (var kIterateMap in pDir)
                {
                  // Find the end of our curve on this side.
                  if (!bFoundOurCurve)
                  {
                    // This key is the end point of a curve?
                    if (kIterateMap.Key[2] == 1.0)
                    {
                      // This key destination is our curve? - then start grabbing the next curve which should be the other.
                      if (ReferenceEquals(kIterateMap.Value, pCompGetNext))
                      {
                        bFoundOurCurve = true;
                        continue;
                      }
                    }
                  }

                  if (bFoundOurCurve)
                  {
                    // The first start point after our end, in the side's sort order, is taken as
                    // the next piece.
                    if (kIterateMap.Key[2] == 0.0)
                    {
                      pNextHash = kIterateMap.Value;
                      break;
                    }
                  }
                }


                // Its possible the curve is not connected because of modeler loop cusping or loops
                // slashing through each other but not necessarily touching. If we cannot find another
                // link, walk to the next corner of the domain.
                if (pNextHash == null)
                {
                  // But make sure we don't fold back onto ourselves
                  if (pStart.DistanceBetween(pEnd) < 1e-6)
                  {
                    // The loop is closed, there is no transition to add.
                    bHaveToAddToTrimCurve = true;
                    break;
                  }

                  // Side n runs toward corner n as placed below: side 0 to (minU,minV), 1 to
                  // (maxU,minV), 2 to (maxU,maxV), 3 to (minU,maxV).
                  var nCorner = dir; // In order from 0-3 as per pBothCorners[];

                  var pNewPoint = default(IwVector3d);
                  switch (nCorner)
                  {
                    case 0:
                      // Corners come from the natural domain, while the side sorting used the
                      // periodic domain.
                      pNewPoint = new IwVector3d(extParam2d.Min.x, extParam2d.Min.y, 0.0);
                      break;
                    case 1:
                      pNewPoint = new IwVector3d(extParam2d.Max.x, extParam2d.Min.y, 0.0);
                      break;
                    case 2:
                      pNewPoint = new IwVector3d(extParam2d.Max.x, extParam2d.Max.y, 0.0);
                      break;
                    case 3:
                      pNewPoint = new IwVector3d(extParam2d.Min.x, extParam2d.Max.y, 0.0);
                      break;
                  }

                  // Create a curve between here and there
                  var pCorner = pNewPoint - pEnd;
                  var dLength = pCorner.Length();
                  // Dividing by dLength gives a unit direction, so dLength must not be zero; the
                  // end should not already sit on the corner.
                  pCorner = pCorner / dLength;
                  var pUVLine = new IwLine(pEnd, pCorner, new IwExtent1d(0.0, dLength), 1.0, 2);

                  var bNeedhere = ((nCorner == 0 || nCorner == 2) ? IwSrfParamType.UDirection : IwSrfParamType.VDirection);
                  pRealUVTrimBoundaries.AddUVComponent(
                    pUVLine, pUVLine.NaturalInterval, bNeedhere, 0, 0, 
                    IwOrientationType.SameOrientation, 0.0, null);

                  // The points is now the end-point of the corner
                  pEnd = pNewPoint;

                  // Increment to the next corner
                  if (++nCorner > 3)
                  {
                    nCorner = 0;
                  }
                  dir = nCorner;

                  // Key of the corner point on the next side
                  var dMapPoint = new[] { pNewPoint.x, 1.0, 1.0 };
                  if (nCorner == 0 || nCorner == 2)
                  {
                    dMapPoint[0] = pNewPoint.y;
                  }

                  // Put the point back in (and try to re-find the point)
                  pBothCorners[nCorner].Add(dMapPoint, pCompGetNext); // Force add this since we want it there
                } // end if (pNextHash == null)
              } // end while (pNextHash == null)


              if (!bHaveToAddToTrimCurve)
              {
                // Finally create a transition between the curves because they are probably spatially
                // close but not really mathematically close to each other in terms of their endpoints.
                var pTransTo = pNextHash.StartPoint;
                if (pTransTo.DistanceBetween(pEnd) > 1e-6)
                {
                  // The tangent cannot be zero and we need high-res approx tangents like this.
                  var pPrev = pCompGetNext.Components.LastElement.Curve;
                  // The tangent length at the middle of the last component scales the bridging
                  // line, so its parameter speed matches that curve.
                  pPrev.Evaluate1st(pPrev.NaturalInterval.Evaluate(0.5), true, out var dWasteP0Sample, out var tan3d);
                  var dLength = tan3d.Length();

                  // Scale the delta to the curve we attach to with the length of that tangent.

                  var pTangent = pTransTo - pEnd; // delta
                  var edge1 = (Math.Abs(pTangent.x) < Math.Abs(pTangent.y)) ? IwSrfParamType.UDirection : IwSrfParamType.VDirection;


                  // Example: a tangent length of 2 and a gap of 0.5 give dRec = 4, a direction of
                  // length 2 and an interval of 0 to 0.25.
                  var dRec = dLength/pTangent.Length();
                  var pUVLine = new IwLine(pEnd, (pTangent*dRec), new IwExtent1d(0.0, (1.0/dRec)), 1.0, 2);

                  pRealUVTrimBoundaries.AddUVComponent(
                    pUVLine, pUVLine.NaturalInterval, edge1, 0, 0, IwOrientationType.SameOrientation, 
                    1e-12, null);
                  pEnd = pTransTo;
                }
                pCompGetNext = pNextHash;
              } // if (!bHaveToAddToTrimCurve)
            } // while (pStart.DistanceBetween(pEnd) > 1e-6 || bContinueWhile)

            // Close this loop into a chain and add it to the trim boundary.
            var dir3 = IwOrientationType.UnknownOrientation;
            // The first loop built is marked as the outer one; every later loop is marked
            // opposite, as a hole.
            if (TrimBoundary.Size == 0)
            {
              dir3 = IwOrientationType.SameOrientation;
            }
            else
            {
              dir3 = IwOrientationType.OppositeOrientation;
            }

            pRealUVTrimBoundaries.ComputeLoopOrientation(dir3);
            TrimBoundary.Add(pRealUVTrimBoundaries);

            // Start a new loop
            pRealUVTrimBoundaries = new IwUVCompositeCurve(Surface);

            // Find another curve that is not linked up yet
            pCompGetNext = null;
            foreach (var d in pUVComponentCurves)
            {
              if (!pLinkedUp.Contains(d))
              {
                pCompGetNext = d;
                break;
              }
            }
          } // while (pCompGetNext != null)
          #endregion
        }
      }

      #region Make sure the boundary that encompasses all the other boundaries is first

      // When no loop was built, or the first loop did not take the outer orientation, the domain
      // border is inserted first so the outer boundary is always at index 0.
      if (TrimBoundary.Size == 0 || TrimBoundary[0].Orientation != IwOrientationType.SameOrientation)
      {
        // The natural border of the surface becomes the outer boundary.
        var dGrowBoundary = BuildPositiveRotationNaturalBorderCurve();
        TrimBoundary.InsertAt(0, dGrowBoundary);
      }
      #endregion
    }

    public void CreateXHatch(DisplayParameters displayParameters, IwTArray<int> curvePointCounts, IwTArray<IwVector3d> curvePoints)
    {
      curvePointCounts.ReSet();
      curvePoints.ReSet();

      var pCountScrimp = new IwTArray<int>();
      var pPoints = new IwTArray<IwVector3d>(); ;

      // Get our natural range
      var nUDir = displayParameters.m_UHatchLines;
      var nVDir = displayParameters.m_VHatchLines;
      var rSurface = Surface;
      var pUKnots = new IwTArray<double>();
      rSurface.GetKnots(IwSrfParamType.UDirection, pUKnots);
      // The full parameter range spans from the first knot to the last.
      var Urng = new IwExtent1d(pUKnots[0], pUKnots.LastElement);

      var pVKnots = new IwTArray<double>();
      rSurface.GetKnots(IwSrfParamType.VDirection, pVKnots);
      var Vrng = new IwExtent1d(pVKnots[0], pVKnots.LastElement);

      // Draw the orthogonal hatch based on how far away we are
      IwVector2d pMouseMove;
      if (displayParameters.m_curveDisplay == CurveDisplayType.SurfaceDistanceHatch)
      {
        rSurface.ApproximateUVSize(out pMouseMove);
        // Example: an approximate size of 10 and a hatch distance of 1 give 11 lines, capped at
        // 20.
        nUDir = (int) (1.0 + pMouseMove.x/displayParameters.m_hatchDistance);
        nVDir = (int) (1.0 + pMouseMove.y/displayParameters.m_hatchDistance);
        if (nUDir > 20)
        {
          nUDir = 20;
        }
        if (nVDir > 20)
        {
          nVDir = 20;
        }
      }

      // Two square lines at the edges
      if (displayParameters.m_curveDisplay == CurveDisplayType.SurfaceCrossHatch ||
        displayParameters.m_curveDisplay == CurveDisplayType.SurfaceDistanceHatch)
      {
        // The cross hatch modes keep only the two domain edges as knots and fill between them with
        // evenly spaced lines.
        pUKnots.SetSize(2);
        pVKnots.SetSize(2);
        pUKnots[0] = m_vUVDomain.Min.x;
        pUKnots[1] = m_vUVDomain.Max.x;
        pVKnots[0] = m_vUVDomain.Min.y;
        pVKnots[1] = m_vUVDomain.Max.y;
      }

      // Draw and scrimp the U lines.
      for (var nUWalk = 0; nUWalk < pVKnots.Size; nUWalk++)
      {
        var wVConst = pVKnots[nUWalk];
        var pFrom = new IwVector2d(Urng.Min, wVConst);
        var pTo = new IwVector2d(Urng.Max, wVConst);
        TessellateUVIsoCurve(
          rSurface, pFrom, pTo, displayParameters.m_curveChordHeight, displayParameters.m_curveAngleTolDeg,
          pCountScrimp, pPoints);


        int nCrv;
        var nPts = curvePointCounts.Append(pCountScrimp);

        nCrv = curvePoints.Append(pPoints);

        if (displayParameters.m_curveDisplay != CurveDisplayType.SurfaceKnots)
        {
          if (nUWalk > 0)
          {
            // Extra lines are added only when there are few knots compared with the requested
            // count, so surfaces with dense knots stay readable.
            if (pVKnots.Size < (nVDir*3))
            {
              var rangeU = new IwExtent1d(pVKnots[nUWalk - 1], pVKnots[nUWalk]);
              for (var iU = 1; iU <= nVDir; iU++)
              {
                // Example: with nVDir = 3 the span is split at 1/4, 1/2 and 3/4.
                var wNewVConst = rangeU.Evaluate(iU/(nVDir + 1.0));
                pFrom = new IwVector2d(Urng.Min, wNewVConst);
                pTo = new IwVector2d(Urng.Max, wNewVConst);

                TessellateUVIsoCurve(
                  rSurface, pFrom, pTo, displayParameters.m_curveChordHeight, displayParameters.m_curveAngleTolDeg,
                  pCountScrimp, pPoints);


                nPts = curvePointCounts.Append(pCountScrimp);
                nCrv = curvePoints.Append(pPoints);
              }
            }
          }
        }
      }

      // Scrimp and draw the V lines
      for (var nVWalk = 0; nVWalk < pUKnots.Size; nVWalk++)
      {
        var wUConst = pUKnots[nVWalk];
        var pFrom = new IwVector2d(wUConst, Vrng.Min);
        var pTo = new IwVector2d(wUConst, Vrng.Max);
        TessellateUVIsoCurve(
          rSurface, pFrom, pTo, displayParameters.m_curveChordHeight, displayParameters.m_curveAngleTolDeg,
          pCountScrimp, pPoints);


        int nCrv;
        var nPts = curvePointCounts.Append(pCountScrimp);

        nCrv = curvePoints.Append(pPoints);

        if (displayParameters.m_curveDisplay != CurveDisplayType.SurfaceKnots)
        {
          if (nVWalk > 0)
          {
            if (pUKnots.Size < (nUDir*3))
            {
              var rangeU = new IwExtent1d(pUKnots[nVWalk - 1], pUKnots[nVWalk]);
              for (var iU = 1; iU <= nUDir; iU++)
              {
                var wNewUConst = rangeU.Evaluate(iU/(nUDir + 1.0));
                pFrom = new IwVector2d(wNewUConst, Vrng.Min);
                pTo = new IwVector2d(wNewUConst, Vrng.Max);

                TessellateUVIsoCurve(
                  rSurface, pFrom, pTo, displayParameters.m_curveChordHeight, displayParameters.m_curveAngleTolDeg,
                  pCountScrimp, pPoints);


                nPts = curvePointCounts.Append(pCountScrimp);
                nCrv = curvePoints.Append(pPoints);
              }
            }
          }
        }
      }
    }


    /// <summary>Draws the edges of the face's loops, each loop in the next colour.</summary>
    public virtual void Draw()
    {
      foreach (IwLoop loop in GetLoops())
        loop.Draw();
    }

    /// <summary>
    /// Draws the face for IwBrep.Draw(DisplayParameters): in edge-use mode the upward faceuse with
    /// its normal and edgeuses, otherwise the polylines of CreateXHatch.
    /// </summary>
    public void Draw(DisplayParameters displayParameters)
    {
      if (displayParameters.m_curveDisplay == CurveDisplayType.EdgeUseDisplay)
      {
        UpwardFaceuse.Draw(2);
        return;
      }
      var counts = new IwTArray<int>();
      var points = new IwTArray<IwVector3d>();
      CreateXHatch(displayParameters, counts, points);
      int start = 0;
      for (int i = 0; i < counts.Size; i++)
      {
        var polyline = new IwTArray<IwVector3d>();
        for (int j = 0; j < counts[i]; j++)
          polyline.Add(points[start + j]);
        Gfx.DrawPolyLine(polyline);
        start += counts[i];
      }
    }

    /// <summary>
    /// Creates 3D curves in the same direction as their oriented geometry partner
    /// faces in each associated shell. Since 3D curves may be closed, we cannot used closed intervals
    /// to describe the trim boundary. We also use the rLoop IwTArray to catalog how many 3D curves are in each
    /// loop.
    /// </summary>
    /// <param name="rLoops">Uses an IwTArray to give us the number of curves in each loop on the face.</param>
    /// <param name="rTrimBoundary">Oriented trim boundary curve set for the face.</param>
    public void CreateOriented3DTrimBoundary(IwTArray<int> rLoops, IwTArray<IwCurve> rTrimBoundary)
    {
      var rSurf = Surface;

      rLoops.ReSet();
      rTrimBoundary.ReSet();

      // Create the oriented trim boundary. Its an easier binary check.
      var rMFace = UpwardFaceuse;
      // This lookup requires the opposite faceuse to belong to a shell and a region.
      var pOtherRegion = rMFace.OtherFaceuse.Shell.Region;

      var pLoops = IwLoopuse.Bin.RecycleArray();
      var pEdgeUses = IwEdgeuse.Bin.RecycleArray();

      // The finally block returns the borrowed arrays to their bins even when an exception occurs.
      try
      {
        rMFace.GetLoopuses(pLoops);
        for (var nWalkLoops = 0; nWalkLoops < pLoops.Size; nWalkLoops++)
        {
          var pUse = pLoops[nWalkLoops];
          if (pUse.IsVertexLoopuse())
          {
            continue;
          }

          #region Else we can proceed to write the trim boundary
          {
            {
              // However, when we scrimp the new curves, care must be taken to scrimp original edges
              // that are reverse edges

              pUse.GetEdgeuses(pEdgeUses);
              var nCnt = 0;
              for (var nEws = 0; nEws < pEdgeUses.Size; nEws++)
              {
                var pUse2 = pEdgeUses[nEws];
                // Add regular orientation
                if (pUse2.Orientation == IwOrientationType.SameOrientation)
                {
                  var pCopy = pUse2.Edge.Curve;
                  IwAssert.NotNull(pCopy);
                  // The edge curve is copied and trimmed, so the edge's own curve is never
                  // changed.
                  pCopy.Copy(out var pCopy2);
                  var rExt = pUse2.Edge.Interval;
                  pCopy2.Trim(ref rExt);
                  rTrimBoundary.Add(pCopy2);
                  nCnt++;
                }
                else
                {
                  // Add reverse orientation (we do not just flip the bit, because we
                  // want a widely understood exact copy.
                  var pCopy = pUse2.Edge.Curve;
                  IwAssert.NotNull(pCopy);
                  pCopy.Copy(out var pCopy2);

                  var rExt = pUse2.Edge.Interval;
                  pCopy2.Trim(ref rExt);

                  var rExt2 = pCopy2.NaturalInterval;
                  // Reversed edgeuses get a reversed copy, so each curve runs in the loop's
                  // direction.
                  pCopy2.ReverseParameterization(rExt2, ref rExt2);
                  rTrimBoundary.Add(pCopy2);
                  nCnt++;
                }
              } // for
              // One count is stored per non-vertex loop, so the counts sum to the number of curves
              // added.
              rLoops.Add(nCnt);
            }
          }
          #endregion
        } // for
      } // try
      finally
      {
        IwLoopuse.Bin.RecycleArray(pLoops);
        IwEdgeuse.Bin.RecycleArray(pEdgeUses);
      }
    }

    /// <summary>
    /// Creates curves in the same direction as their oriented geometry partner
    /// faces in each associated shell. Since 3D curves may be closed, we cannot used closed intervals
    /// to describe the trim boundary. We also use the rLoops IwTArray to catalog how many curves are in each
    /// loop.
    /// </summary>
    /// <param name="rLoops">Uses an IwTArray to give us the number of curves in each loop on the face.</param>
    /// <param name="rTrimBoundary">Oriented trim boundary curve set for the face.</param>
    public void CreateOrientedTrimBoundary(
      bool bCreateParameterSpaceCurves, bool bMakeExtraParameterCurvesForSingularities, 
      IwTArray<int> rLoops, IwTArray<IwCurve> rTrimBoundary)
    {
      CreateLoopOrientedTrimBoundary(null, bCreateParameterSpaceCurves, bMakeExtraParameterCurvesForSingularities, rLoops, rTrimBoundary);
    }
  }
}
