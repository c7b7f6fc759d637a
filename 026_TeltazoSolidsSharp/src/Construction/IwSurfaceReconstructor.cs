/*
 * Builds B-spline surfaces from sampled data. The two curve-grid overloads pass a curve network to
 * a sample grid, which subdivides it, fits it and returns the result in Bezier form. The Hermite
 * path works on a grid of surface samples indexed [u][v], each holding a position, both first
 * partials and the twist from GenerateSurfacePointData. ApproximateSurfaceWithPoints refines such
 * a grid until TestSegment finds every Hermite edge within tolerance. CreateSurfaceUsingHermite
 * takes a grid of the same shape and turns it into a bicubic piecewise Bezier surface, with
 * FillBezierPoints placing the control points around each sample.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;


namespace Teltazo.SolidsSharp.Construction
{
  /// <summary>
  /// Every method is static, and the instance constructor has no state to set up.
  /// </summary>
  public class IwSurfaceReconstructor
  {

    public IwSurfaceReconstructor()
    {
    }

    /// <summary>
    /// Starts the grid with OriginalKnotsSubdivide, where the other overload takes caller-given
    /// knots; both then run ApproximateWithPoints and GetBezierSurface in that order.
    /// </summary>
    public static void CreateSurfaceWithCurveGrid(double boundaryAngleToleranceDeg, IwTArray<IwBSplineCurve> curvesUDirection, IwTArray<IwBSplineCurve> curvesVDirection, IwBSplineCurve minUCurveOffset, IwBSplineCurve maxUCurveOffset, IwBSplineCurve minVCurveOffset, IwBSplineCurve maxVCurveOffset, out IwBSplineSurface newSurface)
    {
      IwSurfaceSampleGrid grid = new IwSurfaceSampleGrid(new IwBorderAlignSurfSampler(boundaryAngleToleranceDeg, curvesUDirection, curvesVDirection, minUCurveOffset, maxUCurveOffset, minVCurveOffset, maxVCurveOffset));
      grid.OriginalKnotsSubdivide();
      grid.ApproximateWithPoints();
      grid.GetBezierSurface(out var outBezierSurface);
      newSurface = outBezierSurface;
    }

    /// <summary>
    /// Follows the same pipeline as the overload above, but the first split comes from
    /// optInitUKnots and optInitVKnots through ManualSubdivide.
    /// </summary>
    public static void CreateSurfaceWithCurveGrid(double boundaryAngleToleranceDeg, IwTArray<IwBSplineCurve> curvesUDirection, IwTArray<IwBSplineCurve> curvesVDirection, IwBSplineCurve minUCurveOffset, IwBSplineCurve maxUCurveOffset, IwBSplineCurve minVCurveOffset, IwBSplineCurve maxVCurveOffset, out IwBSplineSurface newSurface, IwTArray<double> optInitUKnots, IwTArray<double> optInitVKnots)
    {
      IwSurfaceSampleGrid grid = new IwSurfaceSampleGrid(new IwBorderAlignSurfSampler(boundaryAngleToleranceDeg, curvesUDirection, curvesVDirection, minUCurveOffset, maxUCurveOffset, minVCurveOffset, maxVCurveOffset));
      grid.ManualSubdivide(optInitUKnots, optInitVKnots);
      grid.ApproximateWithPoints();
      grid.GetBezierSurface(out var outBezierSurface);
      newSurface = outBezierSurface;
    }

    /// <summary>
    /// Knot values are read from column 0 for U and row 0 for V, so the grid is assumed
    /// rectangular, with every row as long as row 0 and parameters shared along each row and
    /// column; rpNewSurface stays null until CreateCanonical sets it.
    /// </summary>
    public static void CreateSurfaceUsingHermite(IwTArray<IwTArray<IwSurfacePointData>> rPointData, bool bUseGivenKnotVector, out IwBSplineSurface rpNewSurface)
    {
      rpNewSurface=null;
      IwAssert.IsTrue(rPointData.Size>1);
      int creatingNumUKnots = rPointData.Size;
      int creatingNumVKnots = rPointData[0].Size;
      // Interior knots get multiplicity 3, equal to the degree, so each span is its own cubic
      // Bezier patch, joined to its neighbours only through shared control points.
      int creatingMultiplicity=3;

      IwTArray<double> aUKnots = new IwTArray<double>();
      IwTArray<double> aVKnots = new IwTArray<double>();
      IwTArray<int> aUMults = new IwTArray<int>();
      IwTArray<int> aVMults = new IwTArray<int>();
      aUKnots.SetSize(creatingNumUKnots);
      aVKnots.SetSize(creatingNumVKnots);
      aUMults.SetSize(creatingNumUKnots);
      aVMults.SetSize(creatingNumVKnots);

      for(int i=0; i<creatingNumUKnots; i++)
      {
        IwSurfacePointData pPointData = rPointData[i][0];
        IwVector2d size = pPointData.m_vUV;
        aUKnots[i] = size.x;
      }

      for(int i=0; i<creatingNumVKnots; i++)
      {
        IwSurfacePointData pPointData = rPointData[0][i];
        IwVector2d size = pPointData.m_vUV;
        aVKnots[i] = size.y;
      }

      for(int i=0; i<creatingNumUKnots; i++)
      {
        aUMults[i] = creatingMultiplicity;
      }
      // Raising the end knots to 4 clamps the surface and keeps the counts consistent: with 3 U
      // samples the multiplicities are 4,3,4, which sum to 11, and 11 equals 7 control points plus
      // degree 3 plus 1.
      aUMults[0]=aUMults[0]+1;
      aUMults[creatingNumUKnots-1]=aUMults[creatingNumUKnots-1]+1;

      for(int i=0; i<creatingNumVKnots; i++)
      {
        aVMults[i] = creatingMultiplicity;
      }
      aVMults[0]=aVMults[0]+1;
      aVMults[creatingNumVKnots-1]=aVMults[creatingNumVKnots-1]+1;

      // Each sample owns control index 3i together with its neighbours 3i-1 and 3i+1, so n samples
      // need 3(n-1)+1 points per direction; for example, 3 samples give 7.
      int iUCPs = (creatingNumUKnots-1) * 3+1;
      int iVCPs = (creatingNumVKnots-1) * 3+1;
      IwVector3d[,] aControlPoints = new IwVector3d[iUCPs,iVCPs];

      for(int i=0; i<creatingNumUKnots; i++)
      {
        for(int j=0; j<creatingNumVKnots; j++)
        {
          bool bUBack=true;
          bool bUForward=true;
          bool bVBack=true;
          bool bVForward=true;
          IwVector2d sizeBack=new IwVector2d(1, 1);
          IwVector2d sizeForward=new IwVector2d(1, 1);

          // The flags stop FillBezierPoints from writing outside the net at the borders; where
          // there is no neighbour, the span size keeps its default of 1 but is never used.
          if(i==0)
          {
            bUBack=false;
          }
          else
          {
            sizeBack.x=aUKnots[i]-aUKnots[i-1];
          }
          if(i==creatingNumUKnots-1)
          {
            bUForward=false;
          }
          else
          {
            sizeForward.x=aUKnots[i+1]-aUKnots[i];
          }
          if(j==0)
          {
            bVBack=false;
          }
          else
          {
            sizeBack.y=aVKnots[j]-aVKnots[j-1];
          }
          if(j==creatingNumVKnots-1)
          {
            bVForward=false;
          }
          else
          {
            sizeForward.y=aVKnots[j+1]-aVKnots[j];
          }
          // Every control point is written exactly once: index 3i+1 comes from the forward side of
          // sample i, and 3i+2 from the backward side of sample i+1.
          FillBezierPoints(i*3, j*3, bUBack, bUForward, bVBack, bVForward, rPointData[i][j],
            sizeBack, sizeForward, aControlPoints);
        }
      }

      // The control points were already scaled with the real parameter spans above, so renumbering
      // the knots to 0,1,2,... keeps each patch's shape and changes only its parameter values.
      if(!bUseGivenKnotVector)
      {
        for(int i=0; i<creatingNumUKnots; i++)
        {
          aUKnots[i] = i*1.0;
        }
        for(int i=0; i<creatingNumVKnots; i++)
        {
          aVKnots[i] = i*1.0;
        }
      }

      IwBSplineSurface.CreateCanonical(3, 3, aControlPoints,
        IwBSplineSurfaceForm.Unspecified, aUMults, aVMults, aUKnots, aVKnots,
        IwKnotType.PiecewiseBezierKnots, null, null, out rpNewSurface);

    }

    /// <summary>
    /// Places up to nine control points around the sample at (iu, iv) by turning its Hermite data
    /// into Bezier form. An edge neighbour sits one third of the span along the partial, and a
    /// corner also adds the twist times both spans over 9. For example, with DU=(3,0,0) and a
    /// forward U span of 2, the point at iu+1 is P+(2,0,0).
    /// </summary>
    public static void FillBezierPoints(int iu, int iv, bool bUBack, bool bUForward, bool bVBack, bool bVForward, IwSurfacePointData crPointData, IwVector2d crUVSizeBack, IwVector2d crUVSizeForward, 
        IwVector3d [,]rPoints)
    {
      rPoints[iu,iv]=crPointData.m_vP;
      // back_u uses the forward span and goes to iu+1, while front_u uses the backward span,
      // negated, and goes to iu-1; the V pair follows the same pattern.
      IwVector3d back_u=crUVSizeForward.x*crPointData.m_vDU/3;
      IwVector3d front_u=-crUVSizeBack.x*crPointData.m_vDU/3;
      IwVector3d back_v=crUVSizeForward.y*crPointData.m_vDV/3;
      IwVector3d front_v=-crUVSizeBack.y*crPointData.m_vDV/3;
      if(bUBack)
      {
        rPoints[iu-1, iv] = crPointData.m_vP + front_u;
      }
      if(bVBack)
      {
        rPoints[iu, iv-1] = crPointData.m_vP + front_v;
      }
      if(bUForward)
      {
        rPoints[iu+1, iv] = crPointData.m_vP + back_u;
      }
      if(bVForward)
      {
        rPoints[iu, iv+1] = crPointData.m_vP + back_v;
      }
      if(bUBack & bVBack)
      {
        rPoints[iu-1, iv-1]=crPointData.m_vP+front_u+front_v+crUVSizeBack.x*crUVSizeBack.y*crPointData.m_vDUV/9;
      }
      if(bUForward & bVForward)
      {
        rPoints[iu+1, iv+1]=crPointData.m_vP+back_u+back_v+crUVSizeForward.x*crUVSizeForward.y*crPointData.m_vDUV/9;
      }
      if(bUForward & bVBack)
      {
        // Mixed corners subtract the twist term because one of the two offsets runs backward,
        // which makes the product of the signed spans negative.
        rPoints[iu+1, iv-1]=crPointData.m_vP+back_u+front_v-crUVSizeForward.x*crUVSizeBack.y*crPointData.m_vDUV/9;
      }
      if(bUBack & bVForward)
      {
        rPoints[iu-1, iv+1]=crPointData.m_vP+front_u+back_v-crUVSizeBack.x*crUVSizeForward.y*crPointData.m_vDUV/9;
      }
    }

    /// <summary>
    /// Refines samples of pSurf until every Hermite edge between neighbouring samples lies within
    /// d3DTolerance of the surface at the test fractions. rPointData is expected to be empty on
    /// entry, because the corners are written into its entries 0 and 1.
    /// </summary>
    public static void ApproximateSurfaceWithPoints(IwSurface pSurf, double d3DTolerance, IwTArray<IwTArray<IwSurfacePointData>> rPointData)
    {
      // These are the fractions of each segment that TestSegment checks.
      IwTArray<double> aTestParams = new IwTArray<double>();
      aTestParams.Add(0.5);
      aTestParams.Add(0.25);
      aTestParams.Add(0.75);

      IwExtent2d ds = pSurf.NaturalUVDomain;
      IwVector2d min = ds.Min;
      // The domain size turns a real midpoint back into the normalized coordinates that
      // GenerateSurfacePointData takes; for a domain from (2,0) to (6,4), a midpoint u of 3 maps
      // to (3-2)/4 = 0.25.
      IwVector3d diff = (IwVector3d)(ds.Max - min);

      IwTArray<IwSurfacePointData> rU0 = new IwTArray<IwSurfacePointData>();
      IwTArray<IwSurfacePointData> rUN = new IwTArray<IwSurfacePointData>();

      rPointData.Add(rU0);
      rPointData.Add(rUN);

      rPointData[0].Add(GenerateSurfacePointData(new IwVector2d(0.0, 0.0), pSurf));
      rPointData[0].Add(GenerateSurfacePointData(new IwVector2d(0.0, 1.0), pSurf));
      rPointData[1].Add(GenerateSurfacePointData(new IwVector2d(1.0, 0.0), pSurf));
      rPointData[1].Add(GenerateSurfacePointData(new IwVector2d(1.0, 1.0), pSurf));

      // Queues the four outer edges of the starting 2x2 grid: U edges at v index 0 and 1, and V
      // edges at u index 0 and 1.
      IwTArray<IwIndexDir> aSegmentsToTest = new IwTArray<IwIndexDir>();
      IwIndexDir indexDir = new IwIndexDir(0, 0, IwSrfParamType.UDirection);
      aSegmentsToTest.Push(indexDir);
      indexDir = new IwIndexDir(0, 1, IwSrfParamType.UDirection);
      aSegmentsToTest.Push(indexDir);
      indexDir = new IwIndexDir(0, 0, IwSrfParamType.VDirection);
      aSegmentsToTest.Push(indexDir);
      indexDir = new IwIndexDir(1, 0, IwSrfParamType.VDirection);
      aSegmentsToTest.Push(indexDir);

      bool bSuccess;
      IwIndexDir eSegmentToTest = new IwIndexDir(0, 0, IwSrfParamType.UDirection);

      // Queued entries are shifted whenever an insertion moves their indices; the loop only ends
      // once every queued segment passes.
      while(aSegmentsToTest.Size>0)
      {
        bool isPopped = aSegmentsToTest.Pop(out eSegmentToTest);
        // Each entry names a start sample and a direction, and the end sample is the next one
        // along that direction.
        IwSurfacePointData pP1 = rPointData[eSegmentToTest.UIndex].GetAt(eSegmentToTest.VIndex);
        IwSurfacePointData pP2;

        if(eSegmentToTest.ParamType==IwSrfParamType.UDirection)
        {
          pP2 = rPointData[eSegmentToTest.UIndex+1].GetAt(eSegmentToTest.VIndex);
        }
        else
        {
          pP2 = rPointData[eSegmentToTest.UIndex].GetAt(eSegmentToTest.VIndex+1);
        }
        TestSegment(eSegmentToTest.ParamType, pP1, pP2, pSurf, d3DTolerance, aTestParams, out bSuccess);

        if((!bSuccess) && (eSegmentToTest.ParamType==IwSrfParamType.UDirection))
        {
          // Only rows after UIndex move, so only entries with a larger UIndex are shifted.
          for(int k=0; k<aSegmentsToTest.Size; k++)
          {
            IwIndexDir q = aSegmentsToTest[k];
            if(q.UIndex>eSegmentToTest.UIndex)
            {
              aSegmentsToTest[k] = new IwIndexDir(q.UIndex+1, q.VIndex, q.ParamType);
            }
          }
          IwTArray<IwSurfacePointData> rArray = new IwTArray<IwSurfacePointData>();
          rPointData.InsertAt(eSegmentToTest.UIndex+1, rArray);

          // A whole row is inserted so the grid stays rectangular. Each new sample sits at the
          // parametric midpoint of its neighbours in rows UIndex and UIndex+2, the latter being
          // the old UIndex+1.
          for(int i=0; i<rPointData[0].Size; i++)
          {
            IwSurfacePointData sP1 = rPointData[eSegmentToTest.UIndex].GetAt(i);
            IwVector2d uv1=sP1.m_vUV;
            IwSurfacePointData sP2 = rPointData[eSegmentToTest.UIndex+2].GetAt(i);
            IwVector2d uv2=sP2.m_vUV;
            IwSurfacePointData pP = GenerateSurfacePointData(new IwVector2d((0.5*(uv2.x+uv1.x)-min.x)/diff.x, (0.5*(uv2.y+uv1.y)-min.y)/diff.y), pSurf);
            rPointData[eSegmentToTest.UIndex+1].Add(pP);

            // Queues the U edges leaving the new row, the U edges of the old row whose end sample
            // changed, and the V edges inside the new row. The failed segment is skipped here and
            // queued last, now covering only its first half.
            indexDir = new IwIndexDir(eSegmentToTest.UIndex+1, i, IwSrfParamType.UDirection);
            aSegmentsToTest.Push(indexDir);
            if(i!=eSegmentToTest.VIndex)
            {
              indexDir = new IwIndexDir(eSegmentToTest.UIndex, i, IwSrfParamType.UDirection);
              aSegmentsToTest.Push(indexDir);
            }
            if(i>0)
            {
              indexDir = new IwIndexDir(eSegmentToTest.UIndex+1, i-1, IwSrfParamType.VDirection);
              aSegmentsToTest.Push(indexDir);
            }
          }

          indexDir = new IwIndexDir(eSegmentToTest.UIndex, eSegmentToTest.VIndex, IwSrfParamType.UDirection);
          aSegmentsToTest.Push(indexDir);
        }

        // Mirrors the U case: a new column is inserted into every row at VIndex+1, and entries
        // with a larger VIndex are shifted.
        if((!bSuccess) && (eSegmentToTest.ParamType==IwSrfParamType.VDirection))
        {
          for(int k=0; k<aSegmentsToTest.Size; k++)
          {
            IwIndexDir q = aSegmentsToTest[k];
            if(q.VIndex>eSegmentToTest.VIndex)
            {
              aSegmentsToTest[k] = new IwIndexDir(q.UIndex, q.VIndex+1, q.ParamType);
            }
          }
          for(int i=0; i<rPointData.Size; i++)
          {
            IwSurfacePointData sP1 = rPointData[i].GetAt(eSegmentToTest.VIndex);
            IwVector2d uv1=sP1.m_vUV;
            IwSurfacePointData sP2 = rPointData[i].GetAt(eSegmentToTest.VIndex+1);
            IwVector2d uv2=sP2.m_vUV;
            IwSurfacePointData pP = GenerateSurfacePointData(new IwVector2d((0.5*(uv2.x+uv1.x)-min.x)/diff.x, (0.5*(uv2.y+uv1.y)-min.y)/diff.y), pSurf);
            rPointData[i].InsertAt(eSegmentToTest.VIndex+1, pP);

            indexDir = new IwIndexDir(i, eSegmentToTest.VIndex+1, IwSrfParamType.VDirection);
            aSegmentsToTest.Push(indexDir);
            if(i!=eSegmentToTest.UIndex)
            {
              indexDir = new IwIndexDir(i, eSegmentToTest.VIndex, IwSrfParamType.VDirection);
              aSegmentsToTest.Push(indexDir);
            }
            if(i>0)
            {
              indexDir = new IwIndexDir(i-1, eSegmentToTest.VIndex+1, IwSrfParamType.UDirection);
              aSegmentsToTest.Push(indexDir);
            }
          }

          indexDir = new IwIndexDir(eSegmentToTest.UIndex, eSegmentToTest.VIndex, IwSrfParamType.VDirection);
          aSegmentsToTest.Push(indexDir);
        }

      }
    }

    public static void TestSegment(IwSrfParamType eParamType, IwSurfacePointData sP1, IwSurfacePointData sP2, 
                                         IwSurface pSurf, double d3DTolerance, 
                                         IwTArray<double> aTestParams, out bool bGoodSegment)
    {
      bGoodSegment=true;
      // Each surface partial is multiplied by the parameter distance between the two samples in
      // the tested direction, so the tangent spans the whole step. The U curve is always built
      // first and is replaced when the direction is V.
      IwVector2d first2d = sP2.m_vUV - sP1.m_vUV;
      IwHermiteCurve pHermite3d = new IwHermiteCurve(
        sP1.m_vP,
        sP1.m_vDU*first2d.x,
        sP2.m_vP,
        sP2.m_vDU*first2d.x,
        3);

      if(eParamType == IwSrfParamType.VDirection)
      {
        pHermite3d = new IwHermiteCurve(
          sP1.m_vP,
          sP1.m_vDV*first2d.y,
          sP2.m_vP,
          sP2.m_vDV*first2d.y,
          3);
      }

      for(int i=0; i<aTestParams.Size; i++)
      {		
        double hermite_t=aTestParams[i];
        IwExtent1d intHermite = pHermite3d.NaturalInterval;
        // The fraction is mapped into the curve's natural interval, while the surface is sampled
        // at the same fraction of the straight UV line between the samples; the first distance
        // over tolerance fails the segment and ends the test.
        double hermite_global_t = intHermite.Evaluate(hermite_t);
        IwVector3d hermite_point;
        pHermite3d.EvaluatePoint(hermite_global_t, out hermite_point);

        IwVector3d surf_point;
        IwVector2d uv_actual=sP1.m_vUV+hermite_t*(sP2.m_vUV-sP1.m_vUV);
        pSurf.EvaluatePoint(uv_actual, out surf_point);

        if(hermite_point.DistanceBetween(surf_point)>d3DTolerance)
        {
          bGoodSegment=false;
          return;
        }
      }
    }

    /// <summary>
    /// Takes coordinates normalized to pSurf's natural domain, from (0,0) to (1,1), and stores the
    /// real uv. Position, both first partials and the mixed partial are read from a 2x2 derivative
    /// array indexed [order in u, order in v].
    /// </summary>
    public static IwSurfacePointData GenerateSurfacePointData(IwVector2d sNormUV, IwSurface pSurf)
    {
      IwSurfacePointData pPointData = new IwSurfacePointData();
      IwExtent2d ds = pSurf.NaturalUVDomain;
      IwVector2d uv = ds.Evaluate(sNormUV.x, sNormUV.y);
      pPointData.m_vUV=uv;
      IwVector3d[,] aPoints = new IwVector3d[2,2];
      pSurf.Evaluate(uv, 1, 1, true, true, false, aPoints);
      pPointData.m_vP = aPoints[0,0];
      pPointData.m_vDU = aPoints[1,0];
      pPointData.m_vDV = aPoints[0,1];
      pPointData.m_vDUV = aPoints[1,1];
      return(pPointData);
    }
  }

}
