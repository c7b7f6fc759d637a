/*
 * Fits B-spline face surfaces so that they meet their neighbours tangentially along iso segments
 * taken from the polygon mesh edges, and supplies mesh-walking helpers for blend tangents.
 * RefineFaceIsoSegments visits each edgeuse of a face, builds an iso segment in each direction,
 * finds the surface across the radial poly edge and passes both to FitIsoSegmentToSurface. That
 * method compares normals, inserts knots near the boundaries with EnsureKnotSpacing, rebuilds the
 * surface through a Hermite grid and writes the result back into the face's surface object.
 * Edge-ring collectors gather runs of regular valence-4 edges, which ComputeVertexBlendTangent
 * turns into a curve whose derivative gives an edge tangent. OptimizeSurfaceControlPoint nudges
 * one control point along the normal to reduce the corner angles reported by MeasureCornerAngles.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;

using ExtSubDPoly = Teltazo.SolidsSharp.Polygon.ExtensionMethodsForSubDModeling;

namespace Teltazo.SolidsApplications
{
  public partial class IwQuadMeshToNurbs: IwMeshToNurbs
  {
    #region Constraint Methods

    /// <summary>
    /// For each edgeuse of the face's upward faceuse, builds one segment from the related starting
    /// poly edge and a reversed one from the related ending poly edge, both on the face's B-spline
    /// surface. Each segment is fitted against the surface across its radial edge, and nrb is
    /// modified in place.
    /// </summary>
    internal void RefineFaceIsoSegments(IwFace nFace, double nParam)
    { IwBSplineSurface nrb = nFace.Surface as IwBSplineSurface;
      IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
      nFace.UpwardFaceuse.GetEdgeuses(edgeuses);
      foreach(IwEdgeuse edgeuse in edgeuses)
      { IwPolyEdge polyEdge = GetRelatedStartingPolyEdge(edgeuse);
        bool errored = false;

        // MAKE TANGENT ALONG THE INITIAL DIRECTION
        IwSurfaceIsoSegment segment = new IwSurfaceIsoSegment(nrb, polyEdge.StartPoint, polyEdge.EndPoint, this.BrepGeometryTolerance, ref errored);
        if(!errored)
        { IwPolyEdge otherEdge = polyEdge.Radial;
          if(otherEdge != null)
          { IwEdgeuse otherEdgeuse = GetEdgeuseOfOrigPolyEdge(otherEdge);
            if(otherEdgeuse != null)
            { IwBSplineSurface otherFaceNurbs = otherEdgeuse.Faceuse.Face.Surface as IwBSplineSurface;
              bool surfaceChanged;
              // nrb is the child that gets rebuilt; the neighbour surface is only read, and the
              // surfaceChanged result is not used here.
              FitIsoSegmentToSurface(segment, nParam, nrb, otherFaceNurbs, out surfaceChanged);
            }
          }
        }

        // MAKE TANGENT ALONG THE REVERSE DIRECTION
        IwPolyEdge otherPolyEdge = GetRelatedEndingPolyEdge(edgeuse);
        IwSurfaceIsoSegment reverseSegment = new IwSurfaceIsoSegment(nrb, otherPolyEdge.EndPoint, otherPolyEdge.StartPoint, this.BrepGeometryTolerance, ref errored);
        if(!errored)
        { IwPolyEdge otherEdge = otherPolyEdge.Radial;
          if(otherEdge != null)
          { IwEdgeuse otherEdgeuse = GetEdgeuseOfOrigPolyEdge(otherEdge);
            if(otherEdgeuse != null)
            { IwBSplineSurface otherFaceNurbs = otherEdgeuse.Faceuse.Face.Surface as IwBSplineSurface;
              bool surfaceChanged;
              FitIsoSegmentToSurface(reverseSegment, nParam, nrb, otherFaceNurbs, out surfaceChanged);
            }
          }
        }
      }
    }



    /// <summary>
    /// Evaluates isoSegment at param, drops that 3D point onto the parent to get a matching UV, and
    /// compares the two normals there. Within TangentSurfaceAngleToleranceDeg it returns with the
    /// child untouched. Otherwise it adds knots, builds a Hermite grid, projects the grid normals
    /// next to the segment's start corner onto the parent, recomputes twists and puts the rebuilt
    /// NURBS into childSurface.
    /// </summary>
    internal void FitIsoSegmentToSurface(
      IwSurfaceIsoSegment isoSegment, double param
    , IwBSplineSurface childSurface
    , IwBSplineSurface parentSurface
    , out bool surfaceChanged
    )
    {
      surfaceChanged = false;

      IwVector2d childIsoUV = isoSegment.Evaluate(param);

      IwVector3d childIsoPt = new IwVector3d();
      childSurface.EvaluatePoint(childIsoUV, ref childIsoPt);

      IwVector3d childIsoPtNormal = new IwVector3d();
      childSurface.EvaluateNormal(childIsoUV, true, true, ref childIsoPtNormal);

      IwVector2d parentIsoUV = new IwVector2d();

      // DropPoint gives the parent UV nearest the child point; the parent normal is sampled there.
      parentSurface.DropPoint(childIsoPt, ref parentIsoUV);

      IwVector3d parentIsoPt = new IwVector3d();
      parentSurface.EvaluatePoint(parentIsoUV, ref parentIsoPt);

      double gap = childIsoPt.DistanceBetween(parentIsoPt);

      double itol = this.BrepGeometryTolerance;

      IwVector3d parentIsoPtNormal = new IwVector3d();
      parentSurface.EvaluateNormal(parentIsoUV, true, true, ref parentIsoPtNormal);

      double angle = parentIsoPtNormal.AngleBetweenInDegrees(childIsoPtNormal);
      // Example: with a tolerance of 1 degree, an angle of 0.4 returns here and no knots are
      // inserted.
      if(angle < TangentSurfaceAngleToleranceDeg) return;

      bool addedKnot;
      // Knots go in before the grid is built, so the grid has nodes within param of each boundary.
      EnsureKnotSpacing(param, childSurface, out addedKnot);

      IwHermiteSurfaceGrid hermiteGrid = new IwHermiteSurfaceGrid(childSurface);

      IwVector2d isoStartUV = isoSegment.GetStartUV();
      // The grid corner nearest the segment's start UV anchors the edit.
      IwIntVector2d cornerIndex = hermiteGrid.FindCorner(isoStartUV);

      // The index one step from that corner along IsoCurveDirection selects the grid points whose
      // normals are pulled toward the parent.
      IwIntVector2d adjacentMeshPointIndex = hermiteGrid.MoveOffCornerByOne(cornerIndex, isoSegment.IsoCurveDirection);

      ProjectGridNormalsToSurface(hermiteGrid
      , adjacentMeshPointIndex
      , isoSegment.NonIsoParameter, parentIsoUV, parentSurface);

      // Twist vectors are recomputed after the normals change, so the rebuilt surface uses the
      // edited grid data.
      hermiteGrid.ComputeBesselTwistVectors();

      IwBSplineSurface bsplineSurface = hermiteGrid.CreateSurfaceFromGrid();

      // Swapping with childSurface lets the caller's surface object carry the rebuilt geometry;
      // the temporary is disposed afterwards.
      bsplineSurface.SwapNurbs(childSurface);
      bsplineSurface.Dispose();

    }

    /// <summary>
    /// Samples both segments at the same five parameters and compares normals. It returns false at
    /// the first normal whose squared length is below 1e-24 (length below 1e-12), or at the first
    /// angle above a tenth of TangentSurfaceAngleToleranceDeg. It returns true only if all five
    /// samples pass; for example, a 2 degree tolerance gives a 0.2 degree threshold.
    /// </summary>
    internal bool AreSurfaceNormalsTangent(
      IwBSplineSurface parentSurface
    , IwBSplineSurface childSurface
    , IwSurfaceIsoSegment parentIsoSegment
    , IwSurfaceIsoSegment childIsoSegment
    )
    {
      // numTests must not exceed the five entries of uvValues.
      int numTests = 5;

      double[] uvValues = { .5, .25, .75, .125, 0.0625 };

      IwVector3d parentSrfNormal = new IwVector3d();
      IwVector3d childSrfNormal = new IwVector3d();
      for(int i = 0; i < numTests; i++)
      { IwVector2d parentSrfUV = parentIsoSegment.Evaluate(uvValues[i]);
        IwVector2d childSrfUV = childIsoSegment.Evaluate(uvValues[i]);
        parentSurface.EvaluateNormal(parentSrfUV, true, true, ref parentSrfNormal);
        childSurface.EvaluateNormal(childSrfUV, true, true, ref childSrfNormal);

        // A degenerate normal cannot be compared, so it counts as not tangent.
        if(parentSrfNormal.LengthSquared() < 1e-24)
            return false;

        if(childSrfNormal.LengthSquared() < 1e-24)
            return false;

        if(parentSrfNormal.AngleBetweenInDegrees(childSrfNormal) > (this.TangentSurfaceAngleToleranceDeg/10))
          return false;
      }

      return true;
    }

    /// <summary>
    /// Checks the first and last knot spans in U and then in V. Whenever a span is wider than param
    /// plus 1e-6, a knot of multiplicity 3 is inserted param after the first knot or param before
    /// the last. Example: U knots {0,1} with param 0.25 gets a knot at 0.25 and then one at 0.75;
    /// addedSplit reports any insertion.
    /// </summary>
    internal void EnsureKnotSpacing(double param, IwBSplineSurface surface, out bool addedSplit)
    {
      addedSplit = false;

      IwTArray<double> knots = new IwTArray<double>();
      surface.GetKnots(IwSrfParamType.iwSrfParamTypeU, knots);

      if((knots[1] - knots[0]) > param + 1e-6)
      { surface.InsertOneKnot(param, 3, IwSrfParamType.iwSrfParamTypeU);
        addedSplit = true;
      }

      // With only two knots, the first insertion also split the last span, so the knots are read
      // again. With more knots, the last span is separate from the first and the cached values
      // still hold.
      if(knots.Size == 2)
        surface.GetKnots(IwSrfParamType.iwSrfParamTypeU, knots);

      // Example: a last knot of 1 and param 0.25 insert at 0.75.
      if((knots.LastElement - knots.NextToLastElement) > param + 1e-6)
      { surface.InsertOneKnot(knots.LastElement - param, 3, IwSrfParamType.iwSrfParamTypeU);
        addedSplit = true;
      }

      // The V direction repeats the same two checks.
      surface.GetKnots(IwSrfParamType.iwSrfParamTypeV, knots);

      if((knots[1] - knots[0]) > param + 1e-6)
      { surface.InsertOneKnot(param, 3, IwSrfParamType.iwSrfParamTypeV);
        addedSplit = true;
      }

      if(knots.Size == 2)
        surface.GetKnots(IwSrfParamType.iwSrfParamTypeV, knots);

      if((knots.LastElement - knots.NextToLastElement) > param + 1e-6)
      { surface.InsertOneKnot(knots.LastElement - param, 3, IwSrfParamType.iwSrfParamTypeV);
        addedSplit = true;
      }
    }


    /// <summary>
    /// Returns false as soon as any knot in U or V has a multiplicity below 2. The degrees that are
    /// read do not affect the result.
    /// </summary>
    internal static bool HasValidKnotSpans(IwBSplineSurface surf)
    {
      IwTArray<double> knots = new IwTArray<double>();
      IwTArray<int> knotMults = new IwTArray<int>();

      surf.GetKnots(IwSrfParamType.iwSrfParamTypeU, knots, knotMults);
      int deg = surf.GetDegree(IwSrfParamType.iwSrfParamTypeU);
      foreach(int mult in knotMults)
        if(mult < 2)
          return false;

      surf.GetKnots(IwSrfParamType.iwSrfParamTypeV, knots, knotMults);
      int degV = surf.GetDegree(IwSrfParamType.iwSrfParamTypeV);
      foreach(int mult in knotMults)
        if(mult < 2)
          return false;

      return true;
    }

    #region FINE ANGLE SMOOTH TRANSITION
    /// <summary>
    /// Among the poly edges starting at sVert, returns the one whose CCWVector makes the smallest
    /// angle in degrees with ccwVector, and returns that angle through the out parameter. On a tie
    /// the first edge found is kept.
    /// </summary>
    internal IwPolyEdge FindClosestStartingPolyEdge(IwPolyVertex sVert, IwVector3d ccwVector, out double angle)
    {
      angle = 1.7976931348623158e+307;

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      sVert.GetStartingPolyEdges(edges);

      IwPolyEdge minCCWEdge = null;
      // Starts near the largest double, so any finite angle replaces it.
      double minVectorAngle = 1.7976931348623158e+307;

      foreach(IwPolyEdge ccwEdge in edges)
      { double thisAngle = ccwVector.AngleBetweenInDegrees(ccwEdge.CCWVector);
        if(thisAngle < minVectorAngle)
        { minVectorAngle = thisAngle;
          minCCWEdge = ccwEdge;
        }
      }

      // This is reached when sVert has no starting edges.
      if(minCCWEdge == null)
        IwAssert.Fails();

      angle = minVectorAngle;
      return minCCWEdge;
    }

    /// <summary>
    /// Maps an edge to a finer-level edge by following CCW connectors, with the number of steps set
    /// by FinerSubdivisionLevel. For 0.5, level 1 returns sEdge, level 2 takes one step and level 3
    /// takes three. For 0.25, level 2 returns sEdge and level 3 takes one step. For 0.125, level 3
    /// returns sEdge. Other combinations assert or return null.
    /// </summary>
    internal IwPolyEdge GetSubdivisionPolyEdge(IwPolyEdge sEdge, double nextLevelParam)
    {
      if(sEdge == null)
        IwAssert.Fails();

      // The comparisons are exact, so callers must pass the literal values 0.5, 0.25 or 0.125.
      if(nextLevelParam == 0.5)
      { if(FinerSubdivisionLevel == 1)
          return sEdge;
        else
        if(FinerSubdivisionLevel == 2)
        { IwPolyEdge ccwEdge = IwMeshToNurbs.GetCCWConnector(sEdge);

          if(ccwEdge == null)
            IwAssert.Fails();

          return ccwEdge;
        }
        else
        if(FinerSubdivisionLevel == 3)
        { IwPolyEdge ccw1Edge = IwMeshToNurbs.GetCCWConnector(sEdge);

          if(ccw1Edge == null)
            IwAssert.Fails();

          IwPolyEdge ccw2Edge = IwMeshToNurbs.GetCCWConnector(ccw1Edge);

          if(ccw2Edge == null)
            IwAssert.Fails();

          IwPolyEdge ccw4Edge = IwMeshToNurbs.GetCCWConnector(ccw2Edge);

          if(ccw4Edge == null)
            IwAssert.Fails();

          return ccw4Edge;
        }
      }
      else
      if(nextLevelParam == 0.25)
      { if(FinerSubdivisionLevel == 1)
          IwAssert.Fails();
        else
        if(FinerSubdivisionLevel == 2)
          return sEdge;
        else
        if(FinerSubdivisionLevel == 3)
        { IwPolyEdge ccw1Edge = IwMeshToNurbs.GetCCWConnector(sEdge);

          if(ccw1Edge == null)
            IwAssert.Fails();

          return ccw1Edge;
        }
      }
      else
      if(nextLevelParam == 0.125)
      { if(FinerSubdivisionLevel == 1)
          IwAssert.Fails();
        else
        if(FinerSubdivisionLevel == 2)
          IwAssert.Fails();
        else
        if(FinerSubdivisionLevel == 3)
          return sEdge;
      }

      // Reached for any other parameter or level.
      return null;
    }

    /// <summary>
    /// Clears interEdges, then walks CCW connectors from sEdge and appends each connector while its
    /// start vertex is regular. A regular vertex has exactly four starting edges, all manifold,
    /// with no SubD crease above 99.9 degrees. The walk stops at numRequired, at a null connector
    /// or at the first irregular vertex. sEdge itself is never added, and the output is ordered
    /// moving away from sEdge.
    /// </summary>
    internal void CollectCCWEdgeRing(IwPolyEdge sEdge, int numRequired
    , IwTArray<IwPolyEdge> interEdges)
    {
      interEdges.ReSet();

      IwPolyEdge nextCCWEdge = IwMeshToNurbs.GetCCWConnector(sEdge);

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

      while(interEdges.Size < numRequired && nextCCWEdge != null)
      { nextCCWEdge.StartVertex.GetStartingPolyEdges(edges);

        // A valence other than 4 ends the ring, and the edges gathered so far are kept.
        if(edges.Size != 4)
            return;

        foreach(IwPolyEdge edge in edges)
        { if(!edge.IsManifold())
            return;

          double angle = 0;

          if(edge.IsSubDCrease(out angle))
            if(angle > 99.9)
              return;
        }

        interEdges.Add(nextCCWEdge);

        nextCCWEdge = IwMeshToNurbs.GetCCWConnector(nextCCWEdge);

        if(nextCCWEdge == null)
            return;
      }
    }


    /// <summary>
    /// The clockwise mirror of CollectCCWEdgeRing. It tests the start vertex of the current edge,
    /// beginning with sEdge, before stepping to its CW connector. Each new edge is inserted at the
    /// front, so the list ends in order next to sEdge.
    /// </summary>
    internal void CollectCWEdgeRing(IwPolyEdge sEdge, int numRequired
    , IwTArray<IwPolyEdge> preceedingEdges)
    {
      preceedingEdges.ReSet();

      IwPolyEdge prevCWEdge = sEdge;

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

      while(preceedingEdges.Size < numRequired)
      { prevCWEdge.StartVertex.GetStartingPolyEdges(edges);

        if(edges.Size != 4)
            return;

        foreach(IwPolyEdge edge in edges)
        { if(!edge.IsManifold())
            return;

          double angle = 0;

          if(edge.IsSubDCrease(out angle))
            if(angle > 99.9)
              return;
        }

        prevCWEdge = IwMeshToNurbs.GetCWConnector(prevCWEdge);

        if(prevCWEdge == null)
            return;

        preceedingEdges.InsertAt(0, prevCWEdge);
      }
    }

    /// <summary>
    /// Orders up to eight CW-ring edges, then polyEdge, then up to eight CCW-ring edges. The start
    /// point of each edge plus the last end point become curve points with knots 0,1,2,…. The curve
    /// is built by the finer or coarse builder, depending on polyEdge's brep, and its first
    /// derivative is returned at polyEdge's start point.
    /// </summary>
    internal void ComputeVertexBlendTangent(IwPolyEdge polyEdge
    , out IwVector3d currentVert)
    {
      IwTArray<IwPolyEdge> preceedingPolyEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> followingPolyEdges = new IwTArray<IwPolyEdge>();

      this.CollectCCWEdgeRing(polyEdge, 8
      , followingPolyEdges);

      this.CollectCWEdgeRing(polyEdge, 8
      , preceedingPolyEdges);

      // Counted before polyEdge is appended, so it is the index of polyEdge's start point; with 3
      // preceding edges the curve is evaluated at 3.
      int numPts = preceedingPolyEdges.Size;

      preceedingPolyEdges.Add(polyEdge);
      int remain = preceedingPolyEdges.Append(followingPolyEdges);

      IwTArray<double> lclKnots = new IwTArray<double>();
      // n edges give knots 0..n, matching the n start points plus one end point.
      lclKnots.Add(0);

      IwTArray<IwVector3d> polyPts = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> ccPts = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> nextPts = new IwTArray<IwVector3d>();

      foreach(IwPolyEdge pe in preceedingPolyEdges)
      { polyPts.Add(pe.StartPoint);
        lclKnots.Add(lclKnots.LastElement + 1);
      }

      polyPts.Add(preceedingPolyEdges.LastElement.EndPoint);

      IwCurve iwCrv = null;

      if(polyEdge.PolyBrep == this.FinerPolyBrep)
        iwCrv = this.CreateVBCurveFiner(preceedingPolyEdges, polyPts
        , ccPts, nextPts, lclKnots, this.BrepGeometryTolerance);
      else
        iwCrv = this.CreateVBCurve(preceedingPolyEdges, polyPts
        , ccPts, nextPts, lclKnots, this.BrepGeometryTolerance);

      double param = (double) numPts;

      IwVector3d curvePoint = new IwVector3d();
      IwVector3d derivative = new IwVector3d();

      iwCrv.Evaluate1st(param, true, ref curvePoint, ref derivative);

      currentVert = derivative;

      // Only the derivative is kept, so the curve is disposed.
      iwCrv.Dispose();
    }

    /// <summary>
    /// Gets the blend tangent at polyEdge's start and at the start of the radial of its CW poly
    /// edge, plus a center offset from EstimateEdgeCenterOffset. Tangents are divided by 3, as
    /// cubic end derivatives are three times the handle length, and scaled by subdivisionLevel; the
    /// center term is scaled by its square over 9. Example: level 3 with param 0.5 gives tangents
    /// times 4/3 and the center term times 16/9.
    /// </summary>
    internal void ComputeScaledEdgeDerivatives(IwPolyEdge polyEdge, double param
    , out IwVector3d currentVert, out IwVector3d otherEdgeVert
    , out IwVector3d ccVert)
    {
      ComputeVertexBlendTangent(polyEdge, out currentVert);

      ComputeVertexBlendTangent(polyEdge.CWPolyEdge.Radial, out otherEdgeVert);

      ccVert = EstimateEdgeCenterOffset(polyEdge);

      double subdivisionLevel = 1.0;

      if(this.FinerSubdivisionLevel == 2)
      { if(param == 0.5)
          subdivisionLevel = 2.0;
      }

      if(this.FinerSubdivisionLevel == 3)
        if(param == 0.5)
          subdivisionLevel = 4.0;

      if(this.FinerSubdivisionLevel == 3)
        if(param == 0.25)
          subdivisionLevel = 2.0;

      currentVert = (currentVert/3.0)*subdivisionLevel;
      otherEdgeVert = (otherEdgeVert/3.0)*subdivisionLevel;
      ccVert = (subdivisionLevel*subdivisionLevel)*ccVert/9.0;
    }

    /// <summary>
    /// Works on the segment's own surface only. It takes test points at param/3 along the segment
    /// and along its other direction, raises each by the unit normal, and finds the closest point
    /// on the matching profile curve. It then measures the CCW angle between the test-to-profile
    /// and test-to-raised vectors, returning the sum of the absolute angles.
    /// </summary>
    private double MeasureCornerAngles(IwSurfaceIsoSegment parentIsoSegment
    , IwBSplineCurve parentIsoPolygon
    , IwBSplineCurve childIsoPolygon

    , double param, double tol
    , out double parentPolygonAngle, out double childPolygonAngle
    )
    {
      parentPolygonAngle = 0.0;
      childPolygonAngle = 0.0;


      IwVector2d startIsoUV = parentIsoSegment.GetStartUV();
      IwVector3d startIsoPt = new IwVector3d();
      parentIsoSegment.NurbSurface.EvaluatePoint(startIsoUV, ref startIsoPt);

      // Example: param 0.3 places both test points 0.1 from the start corner.
      IwVector2d parentTestPtUV = parentIsoSegment.GetUVPoint(param/3.0);
      IwVector2d childTestPtUV = parentIsoSegment.GetUVPointOtherDirection(param/3.0);

      // PARENT FACE
      IwVector3d parentTestVect = new IwVector3d();
      parentIsoSegment.NurbSurface.EvaluatePoint(parentTestPtUV, ref parentTestVect);

      IwVector3d parentNormal = new IwVector3d();
      parentIsoSegment.NurbSurface.EvaluateNormal(parentTestPtUV, true, true, ref parentNormal);

      // CHILD FACE
      IwVector3d childTestVect = new IwVector3d();
      parentIsoSegment.NurbSurface.EvaluatePoint(childTestPtUV, ref childTestVect);

      IwVector3d childNormal = new IwVector3d();
      parentIsoSegment.NurbSurface.EvaluateNormal(childTestPtUV, true, true, ref childNormal);

      IwSolutionArray solutionArray = new IwSolutionArray(5);

      parentNormal.Unitize();
      childNormal.Unitize();

      // The raise is one unit along the unit normal, matching how OptimizeSurfaceControlPoint
      // builds the profiles, so a matched surface puts this point on its profile.
      IwVector3d parentIsoRaisedPoint = parentTestVect + parentNormal;
      double parentClosestParam = parentIsoPolygon.ClosestPoint(parentIsoRaisedPoint);

      IwVector3d parentIsoPolygonOnePt = new IwVector3d();

      parentIsoPolygon.EvaluatePoint(parentClosestParam, ref parentIsoPolygonOnePt);

      IwVector3d parentVec = parentIsoPolygonOnePt - parentIsoRaisedPoint;

      IwVector3d parentVec2 = parentIsoPolygonOnePt - parentTestVect;
      IwVector3d parentVec3 = parentIsoRaisedPoint - parentTestVect;
      IwVector3d parentVec4 = startIsoPt - parentTestVect;

      double parentStripAngle = 0.0;

      // An angle is taken only when both vectors are longer than 1e-12 and the status call returns
      // 0; otherwise it stays 0.
      if(parentVec2.LengthSquared() > 1e-24)
      { if(parentVec3.LengthSquared() > 1e-24)
        { if(parentVec4.CCWAngleBetweenInDegrees(parentVec2, parentVec3, ref parentStripAngle) == 0)
            parentPolygonAngle = parentVec4.CCWAngleBetweenInDegrees(parentVec2, parentVec3);
        }
      }

      IwVector3d childIsoRaisedPoint = childTestVect + childNormal;
      double childClosestParam = childIsoPolygon.ClosestPoint(childIsoRaisedPoint);

      IwVector3d childIsoPolygonOnePt = new IwVector3d();

      childIsoPolygon.EvaluatePoint(childClosestParam, ref childIsoPolygonOnePt);

      IwVector3d childVec = childIsoPolygonOnePt - childIsoRaisedPoint;

      IwVector3d childVec2 = childIsoPolygonOnePt - childTestVect;
      IwVector3d childVec3 = childIsoRaisedPoint - childTestVect;
      IwVector3d childVec4 = childTestVect - startIsoPt;

      double childStripAngle = 0.0;

      if(childVec2.LengthSquared() > 1e-24)
      { if(childVec3.LengthSquared() > 1e-24)
        { if(childVec4.CCWAngleBetweenInDegrees(childVec2, childVec3, ref childStripAngle) == 0)
            childPolygonAngle = childStripAngle;
        }
      }

      // Absolute values keep errors of opposite sign from cancelling.
      return Math.Abs(parentPolygonAngle) + Math.Abs(childPolygonAngle);
    }

    /// <summary>
    /// Runs only on bicubic surfaces of quadpatch composite faces. It samples raised points at
    /// multiples of param in both directions, interpolates cubic chord-parameterized profiles, and
    /// then moves control point (1,1) along the start normal. Each move is a finite-difference
    /// Newton-like step damped by 0.2, with fallback moves whenever the angle grows.
    /// </summary>
    private void OptimizeSurfaceControlPoint(IwPolyEdge polyEdge
    , double param, IwBSplineSurface childSurface)
    { if(! (childSurface.GetDegree(IwSrfParamType.iwSrfParamTypeU) == 3 
          && childSurface.GetDegree(IwSrfParamType.iwSrfParamTypeV) == 3) )
        return;

      // errored starts true, so non-quadpatch faces return at the next check.
      bool errored = true;
      IwSurfaceIsoSegment desiredIsoSegment = null;

      if(ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(polyEdge).GetCompositeFace().ShapeType == IwMTNFaceShapeType.Quadpatch)
        desiredIsoSegment = new IwSurfaceIsoSegment(childSurface
        , polyEdge.StartPoint, polyEdge.EndPoint, BrepGeometryTolerance, ref errored);

      if(errored)
        return;

      // Example: with start 0.2, end 0 and param 0.1, the end becomes 0.1, keeping the segment's
      // direction.
      if(desiredIsoSegment.StartParameter < desiredIsoSegment.EndParameter)
          desiredIsoSegment.EndParameter = desiredIsoSegment.StartParameter + param;
      else
          desiredIsoSegment.EndParameter = desiredIsoSegment.StartParameter - param;

      IwTArray<IwVector3d> pptCurve = new IwTArray<IwVector3d>();
      IwTArray<IwVector3d> cpCurve = new IwTArray<IwVector3d>();

      IwExtent2d domain = desiredIsoSegment.NurbSurface.NaturalUVDomain;

      for(int i = 0; i < 10; i++)
      { IwVector2d pptCrvUV = desiredIsoSegment.GetUVPoint(i*param);

        // Samples outside the natural UV domain are skipped, so each profile may hold fewer than
        // ten points.
        if(domain.ContainsPoint2d(pptCrvUV))
        { IwVector3d ptAtS = new IwVector3d();
          desiredIsoSegment.NurbSurface.EvaluatePoint(pptCrvUV, ref ptAtS);

          IwVector3d surfNormal = new IwVector3d();
          desiredIsoSegment.NurbSurface.EvaluateNormal(pptCrvUV, true, true, ref surfNormal);

          surfNormal.Unitize();

          pptCurve.Add(ptAtS + surfNormal);
        }

        IwVector2d cpCrvUV = desiredIsoSegment.GetUVPointOtherDirection(i*param);

        if(domain.ContainsPoint2d(cpCrvUV))
        { IwVector3d ptAtT = new IwVector3d();
          desiredIsoSegment.NurbSurface.EvaluatePoint(cpCrvUV, ref ptAtT);

          IwVector3d surfNormal = new IwVector3d();
          desiredIsoSegment.NurbSurface.EvaluateNormal(cpCrvUV, true, true, ref surfNormal);

          surfNormal.Unitize();

          cpCurve.Add(ptAtT + surfNormal);
        }
      }

      // A single point cannot be interpolated.
      if(pptCurve.Size == 1 || cpCurve.Size == 1)
        return;

      IwBSplineCurve ppProfile;
      IwBSplineCurve ccProfile;

      IwBSplineCurve.InterpolatePoints(pptCurve, null, 3
      , null, null, false, IwCurveParameterizationType.iwCrvParamTypeChord
      , out ppProfile);

      IwBSplineCurve.InterpolatePoints(cpCurve, null, 3, null, null, false
      , IwCurveParameterizationType.iwCrvParamTypeChord, out ccProfile);

      IwVector2d startUV = desiredIsoSegment.GetStartUV();

      IwVector3d startIsoPt = new IwVector3d();
      desiredIsoSegment.NurbSurface.EvaluatePoint(startUV, ref startIsoPt);

      IwVector3d startIsoNormal = new IwVector3d();
      desiredIsoSegment.NurbSurface.EvaluateNormal(startUV, true, true, ref startIsoNormal);
      startIsoNormal.Unitize();

      // The distance between control points (1,1) and (0,0) sets the drift limit checked at the
      // end.
      IwVector3d srfPoint = desiredIsoSegment.GetCtrlPnt(1, 1);
      IwVector3d raisedPoint = desiredIsoSegment.GetCtrlPnt(0,0);

      double pointsDist = srfPoint.DistanceBetween(raisedPoint);

      // try to get the angle to something smaller than the allowable tolerance
      double offsetInc = 0.2;

      for(int i = 0; i < 10; i++)
      { double parentAngle;
        double childAngle;

        // must get the diff at current
        double angle = this.MeasureCornerAngles(desiredIsoSegment, ppProfile
        , ccProfile, param, polyEdge.Tolerance, out parentAngle, out childAngle);

        // must get the large angle change from one very short increment
        IwVector3d removeBackup = desiredIsoSegment.GetCtrlPnt(1
        , 1);

        // This is a probe step of 1e-6 along the normal; it is undone right after measuring.
        desiredIsoSegment.MoveCtrlPnt(1, 1, startIsoNormal*1e-6);

        double newParentAngle;
        double newChildAngle;

        double dSol_dPt = this.MeasureCornerAngles(desiredIsoSegment, ppProfile
        , ccProfile, param, polyEdge.Tolerance, out newParentAngle, out newChildAngle);

        desiredIsoSegment.SetCtrlPnt(1, 1, removeBackup);

        // Each rate is old minus new angle over the 1e-6 probe.
        double dParentSol_dPt = (parentAngle - newParentAngle)/1e-6;
        double dChildSol_dPt = (childAngle - newChildAngle)/1e-6;

        double parentIncrement = 0.0;
        double childIncrement = 0.0;

        // Near-zero rates are skipped to avoid huge steps.
        if(Math.Abs(dParentSol_dPt) > 1e-12)
          parentIncrement = offsetInc*parentAngle/dParentSol_dPt;

        if(Math.Abs(dChildSol_dPt) > 1e-12)
          childIncrement = offsetInc*childAngle/dChildSol_dPt;

        // sort of acting as newton's method to move along one side
        // and then the other to avoid angle compounding in one direction

        desiredIsoSegment.MoveCtrlPnt(1, 1
        , startIsoNormal*(parentIncrement + childIncrement)  );

        double finalAngle = this.MeasureCornerAngles(desiredIsoSegment, ppProfile
        , ccProfile, param, polyEdge.Tolerance, out newParentAngle, out newChildAngle);

        // When the step makes things worse, the control point is restored and fallbacks are tried
        // in order: the negated step, the step scaled by zeroAngleDeg, then -0.1 times the step.
        // If all of them are worse, the full step is reapplied.
        if(finalAngle > angle)
        { desiredIsoSegment.SetCtrlPnt(1, 1, removeBackup);

          // try now in the negative direction

          desiredIsoSegment.MoveCtrlPnt(1, 1
          , -startIsoNormal*(parentIncrement + childIncrement));

          if(this.MeasureCornerAngles(desiredIsoSegment, ppProfile
          , ccProfile, param, polyEdge.Tolerance, out newParentAngle, out newChildAngle) > angle)
          { // make this near coplanar direction 
            desiredIsoSegment.SetCtrlPnt(1, 1, removeBackup);
            desiredIsoSegment.MoveCtrlPnt(1, 1
            , zeroAngleDeg*startIsoNormal*(parentIncrement + childIncrement));

            if(this.MeasureCornerAngles(desiredIsoSegment, ppProfile
            , ccProfile, param, polyEdge.Tolerance, out newParentAngle, out newChildAngle) > angle)
            { // try now in the negative direction

              desiredIsoSegment.SetCtrlPnt(1, 1, removeBackup);
              desiredIsoSegment.MoveCtrlPnt(1, 1
              , -0.1*startIsoNormal*(parentIncrement + childIncrement));

              if(this.MeasureCornerAngles(desiredIsoSegment, ppProfile
              , ccProfile, param, polyEdge.Tolerance, out newParentAngle, out newChildAngle) > angle)
              { desiredIsoSegment.SetCtrlPnt(1, 1, removeBackup);

                if(i > 20)
                    break;
                
                desiredIsoSegment.MoveCtrlPnt(1, 1
                , startIsoNormal*(parentIncrement + childIncrement));
              }

            }
          }
        }

        if(finalAngle > angle && i > 20)
            break;
      }

      IwVector3d newPoint = desiredIsoSegment.GetCtrlPnt(1
      , 1);

      // Example: with pointsDist 0.5, a control point more than 5 from (0,0) is reset to its
      // original position.
      if(newPoint.DistanceBetween(raisedPoint) > 10*pointsDist)
        desiredIsoSegment.SetCtrlPnt(1, 1,srfPoint);
    }
    #endregion FINE ANGLE SMOOTH TRANSITION


    #endregion Constraint Methods
  }
}
