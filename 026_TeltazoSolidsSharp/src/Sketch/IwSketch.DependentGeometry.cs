/*
 * Rebuilds or updates sketch geometry from caller-supplied curves and points, matching each input
 * to an existing edge or vertex by GUID. A first pass over points and curves edits matched objects
 * in place: it moves vertices, resizes circles and arcs, and refreshes spline data. Each curve it
 * consumes is nulled in the caller's array so the second pass skips it. The second pass builds new
 * line, circle, arc or spline edges from the curves that remain, then the GUID mappers are
 * regenerated. Finally, coincident candidate vertices are merged, Bezier handles are hidden,
 * touching arcs on a shared center are joined, and the edges' curves are updated.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.SolidsSharp.Sketch;

public partial class IwSketch : IwTopology {
  /// <summary>
  /// Updates or creates sketch edges and vertices from the given curves and points.
  /// </summary>
  public void CreateDependentGeometryFromCurvesAndPoints(
    IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> curves,
    IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> points,
    out IwTArray<IwSketchEdge> newEdges,
    out IwTArray<IwSketchVertex> newVertices,
    out IwTArray<IwSketchEdge> modifiedEdges
  ) {
    // All three outputs are allocated up front, so callers get empty arrays, never null, even when
    // both inputs are null.
    newVertices = new IwTArray<IwSketchVertex>();
    newEdges = new IwTArray<IwSketchEdge>();
    modifiedEdges = new IwTArray<IwSketchEdge>();

    // Working pool passed to every FindAndRemoveOrCreateAndAddVertex call in this method; a call
    // that creates a vertex grows it.
    IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
    // Circle and arc center vertices are collected here so they always join the coincidence check
    // later, even when they touch no other edge.
    IwTArray<IwSketchVertex> atOriginVertices = new IwTArray<IwSketchVertex>();
    IwTArray<IwSketchVertex> pcpVertices;
    IwHashArray<IwSketchVertex> checkFullyVertices;

    if (points != null) {
      for (int i = 0; i < points.Size; i++) {
        var v = points[i];
        // A point whose GUID already names a vertex moves that vertex and its constraints instead
        // of creating a new one.
        var dependantVertex = GetVertexFromGuid(v.Item3);
        if (dependantVertex != null) {
          MovePointAndConstraint(dependantVertex, v.Item1);
          // Clearing the GUID in the caller's array marks this point as consumed, so the loop
          // below skips it.
          points[i] = new Tuple<IwVector3d, IwSelectionAuxData, Guid>(v.Item1, v.Item2, Guid.Empty);
          continue;
        }
        // Growth of the pool is how a newly created vertex is detected; only such a vertex takes
        // the input GUID and is reported as new.
        var oldVertexCount = vertices.Size;
        FindAndRemoveOrCreateAndAddVertex(vertices, v.Item1);
        if (vertices.Size > oldVertexCount) {
          var newVertex = vertices.LastElement;
          newVertex.UniqueGUID = v.Item3;
          newVertices.Add(newVertex);
        }
      }
      // Runs only for points that were not matched by GUID above.
      foreach (var v in points) {
        if (v.Item3 != System.Guid.Empty) {
          FindAndRemoveOrCreateAndAddVertex(vertices, v.Item1);
        }
      }
    }

    if (curves != null) {
      //set all edges
      for (int i = 0; i < curves.Size; i++) {
        var curve = curves[i].Item1; //curve gets disposed once
        var edgeGUID = curves[i].Item3;

        // Normalized parameters 0 and 1 give the curve's start and end points, used to place the
        // edge's end vertices.
        curve.EvaluatePointNormalized(0.0, out var bCOB);
        curve.EvaluatePointNormalized(1.0, out var eCOB);
        var sketchEdge = GetEdgeFromGuid(edgeGUID);
        // Only curves whose GUID already names an edge are handled in this first pass; the rest
        // wait for the second loop.
        if (sketchEdge != null) {
          // add modified edges for caller rather then newvertices and newedges below
          modifiedEdges.AddUnique(sketchEdge);

          // A line replacing a line edge keeps the edge: its two end vertices are moved and the
          // edge's curve is refreshed.
          if (sketchEdge is IwSketchLineEdge && curve is IwLine) {
            var beginVertex = sketchEdge.StartVertex;
            MovePointAndConstraint(beginVertex, bCOB);
            var endVertex = sketchEdge.EndVertex;
            MovePointAndConstraint(endVertex, eCOB);
            sketchEdge.UpdateCurve();
            curve.Dispose();
            // Nulling the curve while keeping the tuple preserves index alignment with the input
            // and tells the second pass to skip this entry.
            curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(null, curves[i].Item2, edgeGUID);
            continue;
          }

          var bSplineCurveTester = curve as IwBSplineCurve;
          // A non-line curve that is not a B-spline cannot update the edge, so the edge is
          // disposed along with any vertex it leaves with no edges. The curve stays in the array,
          // so the second pass rebuilds it as a new edge under the same GUID.
          if (bSplineCurveTester == null) {
            var toRemove = new IwTArray<IwSketchVertex>(sketchEdge.Vertices);
            sketchEdge.Dispose();
            foreach (var v in toRemove) if (v.Edges.Size == 0) v.Dispose();
            continue;
          }
          // Asks whether the B-spline is exactly a line or circle, so the analytic cases can reuse
          // the existing edge.
          bSplineCurveTester.CreateAnalyticCurve(bSplineCurveTester.NaturalInterval, out var analyticCurve);
          if (analyticCurve != null && analyticCurve is IwLine) {
            var beginVertex = sketchEdge.StartVertex;
            MovePointAndConstraint(beginVertex, bCOB);
            var endVertex = sketchEdge.EndVertex;
            MovePointAndConstraint(endVertex, eCOB);
            sketchEdge.UpdateCurve();
            curve.Dispose();
            curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(null, curves[i].Item2, edgeGUID);
            continue;
          }
          else if (analyticCurve != null && analyticCurve is IwBSCircle) {
            var circle = analyticCurve as IwBSCircle;

            // For a circle edge, the center vertex follows the new center, the radius is set, and
            // any diameter dimension takes the new value 2r.
            if (sketchEdge is IwSketchCircleEdge) {
              var circleEdge = sketchEdge as IwSketchCircleEdge;
              _ = sketchEdge.Vertices;

              var cenPoint = circle.Position.Origin;
              var cenInternalVertex = circleEdge.CenterVertexOfCircleOrArc;
              if (cenInternalVertex != null) MovePointAndConstraint(cenInternalVertex, cenPoint);
              curve.Dispose();
              curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(null, curves[i].Item2, edgeGUID);


              //set the radius

              var r = circle.Radius;
              sketchEdge.Radius = r;
              var diameter = r * 2.0;
              var ids = circleEdge.Dimensions;
              var handledDiameter = false;
              foreach (var d in ids) {
                if (d.ConstraintType == IwConstraintType.DiameterDimension) {
                  d.Value = diameter;
                  handledDiameter = true;
                }
              }
              // When no diameter dimension exists yet, one is created below.
              if (handledDiameter) continue;

              //dimension did not exist
              var direction = new IwVector3d(-1.0, 1.0, 0.0);
              // The direction vector is not normalized, so the text sits 1.2r·√2 ≈ 1.7r from the
              // center; for r = 10 it lands at center + (-12, 12, 0).
              var textPosition = cenPoint + r * 1.2 * direction;
              new IwSketchDimension(IwConstraintType.DiameterDimension, this, circleEdge, diameter,
                textPosition);
              continue;
            }
            else if (sketchEdge is IwSketchArcEdge) {
              var arcEdge = sketchEdge as IwSketchArcEdge;
              _ = sketchEdge.Vertices;
              var cenPoint = circle.Position.Origin;
              var r = circle.Radius;
              sketchEdge.Radius = r;

              var cenInternalVertex = arcEdge.CenterVertexOfCircleOrArc;
              if (cenInternalVertex != null) MovePointAndConstraint(cenInternalVertex, cenPoint);

              var startVertex = sketchEdge.StartVertex;
              var endVertex = sketchEdge.EndVertex;

              var zAxisNormal = circle.Position.ZAxis;

              var originalStartVertexCOB = bCOB; //original begin vertices of the spline
              var originalEndVertexCOB = eCOB; //original end vertices of the spline

              // If the circle's normal has a positive z, the spline's start and end map to the
              // arc's start and end vertices. Otherwise the ends are swapped, so the arc keeps its
              // own orientation.
              if (zAxisNormal.z > 0) { //same direction
                MovePointAndConstraint(startVertex, originalStartVertexCOB);
                MovePointAndConstraint(endVertex, originalEndVertexCOB);
              }
              else { //different direction
                MovePointAndConstraint(startVertex, originalEndVertexCOB);
                MovePointAndConstraint(endVertex, originalStartVertexCOB);
              }

              curve.Dispose();
              curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(null, curves[i].Item2, edgeGUID);
              continue;
            }
          }
          // An existing control-point spline edge is kept only if its vertex list still fits the
          // new control polygon.
          if (sketchEdge is IwSketchControlNurbsEdge) {
            //vertices may need to be merged on periodic closed curves
            var cne = sketchEdge as IwSketchControlNurbsEdge;
            var vertList = sketchEdge.Vertices;
            var knotMultiplicity = new IwTArray<int>();
            var knots = new IwTArray<double>();
            var weights = new IwTArray<double>();
            var controlPoints = new IwTArray<IwVector3d>();
            bSplineCurveTester.GetCanonical(out var dimension, out var degree, controlPoints, out var form,
              knotMultiplicity, knots, out var knotType, weights);
            var isPeriodic = bSplineCurveTester.IsPeriodic();
            if (weights.Size == 0) weights = null;
            var fix = false;
            // A closed edge (start vertex equals end vertex) needs a closed curve and one more
            // control point than vertices. An open edge needs an open curve and exactly one vertex
            // per control point.
            if (cne.StartVertex == cne.EndVertex) {
              if (!bSplineCurveTester.IsClosed()) fix = true;
              else if (controlPoints.Size != vertList.Size + 1) fix = true;
              if (!fix) {
                // Only inner control points, indices 1 to Size-2, are moved here; for 5 control
                // points that is indices 1, 2 and 3.
                for (var j = 1; j < controlPoints.Size - 1; j++) {
                  MovePointAndConstraint(vertList[j], controlPoints[j]);
                }
              }
            }
            else {
              if (bSplineCurveTester.IsClosed()) fix = true;
              else if (controlPoints.Size != vertList.Size) fix = true;
              if (!fix) {
                for (var j = 1; j < controlPoints.Size - 1; j++) {
                  MovePointAndConstraint(vertList[j], controlPoints[j]);
                }
              }
            }
            // On a mismatch the edge and its orphaned vertices are disposed and the curve is left
            // in place, so the second pass builds a fresh edge for it.
            if (fix) {
              var toRemove = new IwTArray<IwSketchVertex>(vertList);
              cne.Dispose();
              foreach (var v in toRemove) if (v.Edges.Size == 0) v.Dispose();
              continue;
            }
            {
              // The edge survives, so the curve is marked consumed, and only degree and
              // periodicity need copying because the vertices already carry the new positions.
              curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(null, curves[i].Item2, edgeGUID);
              cne.Degree = degree;
              cne.Periodic = isPeriodic;
              continue;
            }
          }
          // Same fit test as for control-point edges, but a kept general NURBS edge also receives
          // the knots, multiplicities, weights and rational flag.
          if (sketchEdge is IwSketchNurbsCurveEdge) {
            //vertices may need to be merged on periodic closed curves
            var cne = sketchEdge as IwSketchNurbsCurveEdge;
            var vertList = sketchEdge.Vertices;
            var knotMultiplicity = new IwTArray<int>();
            var knots = new IwTArray<double>();
            var weights = new IwTArray<double>();
            var controlPoints = new IwTArray<IwVector3d>();
            bSplineCurveTester.GetCanonical(out var dimension, out var degree, controlPoints, out var form,
              knotMultiplicity, knots, out var knotType, weights);
            var isPeriodic = bSplineCurveTester.IsPeriodic();
            // An empty weight array means the spline is non-rational.
            var rational = true;
            if (weights.Size == 0) {
              rational = false;
              weights = null;
            }
            var fix = false;
            if (cne.StartVertex == cne.EndVertex) {
              if (!bSplineCurveTester.IsClosed()) fix = true;
              else if (controlPoints.Size != vertList.Size + 1) fix = true;

              if (!fix) {
                for (var j = 1; j < controlPoints.Size - 1; j++) {
                  MovePointAndConstraint(vertList[j], controlPoints[j]);
                }
              }
            }
            else {
              if (bSplineCurveTester.IsClosed()) fix = true;
              else if (controlPoints.Size != vertList.Size) fix = true;
              if (!fix) {
                for (var j = 1; j < controlPoints.Size - 1; j++) {
                  MovePointAndConstraint(vertList[j], controlPoints[j]);
                }
              }
            }
            if (fix) {
              var toRemove = new IwTArray<IwSketchVertex>(vertList);
              cne.Dispose();
              foreach (var v in toRemove) if (v.Edges.Size == 0) v.Dispose();
              continue;
            }
            {
              curves[i] = new Tuple<IwCurve, IwSelectionAuxData, Guid>(null, curves[i].Item2, edgeGUID);
              cne.SetKnotsAndMult(knots, knotMultiplicity);
              if (weights != null) cne.SetWeights(weights);
              cne.Rational = rational;
              cne.Degree = degree;
              cne.Periodic = isPeriodic;
              continue;
            }
          }
          // Reached when a matched edge has a B-spline curve that none of the branches above can
          // apply to it.
          IwAssert.Fails();
        }
      }
    }


    // The finally block regenerates both GUID maps from the current edges and vertices, even if
    // building an edge throws part way through.
    try {
      if (curves != null) {
        for (var i = 0; i < curves.Size; i++) {
          var curve = curves[i].Item1;
          // Null entries were consumed by the first pass.
          if (curve == null) continue; //created curve not doing anything but keeping index alignment

          var edgeGUID = curves[i].Item3; //for a new edge this is empty, regardless

          curve.EvaluatePointNormalized(0.0, out var beginCOB);
          curve.EvaluatePointNormalized(1.0, out var endCOB);

          var curveLine = curve as IwLine;
          var curveBCurve = curve as IwBSplineCurve;

          // Lines, and B-splines that are exactly lines, become line edges whose end vertices come
          // from the shared pool. AddUnique keeps an endpoint shared with an earlier curve from
          // being reported twice.
          if (curveLine != null) {
            var begVertex = FindAndRemoveOrCreateAndAddVertex(vertices, beginCOB);
            var endVertex = FindAndRemoveOrCreateAndAddVertex(vertices, endCOB);

            newVertices.AddUnique(begVertex);
            newVertices.AddUnique(endVertex);

            var eline = new IwSketchLineEdge(this, begVertex, endVertex, IwSketchEdgeClassification.StandardCurve);
            ChangeEdgeGuidFast(eline, edgeGUID);
            newEdges.Add(eline);
          }
          else if (curveBCurve != null) {
            var bCur = curveBCurve;
            bCur.CreateAnalyticCurve(bCur.NaturalInterval, out var analyticCurve);
            if (analyticCurve != null && analyticCurve is IwLine) {
              var begVertex = FindAndRemoveOrCreateAndAddVertex(vertices, beginCOB);
              var endVertex = FindAndRemoveOrCreateAndAddVertex(vertices, endCOB);

              newVertices.AddUnique(begVertex);
              newVertices.AddUnique(endVertex);

              var eline = new IwSketchLineEdge(this, begVertex, endVertex, IwSketchEdgeClassification.StandardCurve);
              ChangeEdgeGuidFast(eline, edgeGUID);
              newEdges.Add(eline);
            }
            else if (!Is3DSketch && analyticCurve != null && analyticCurve is IwBSCircle) {
              var circle = analyticCurve as IwBSCircle;
              // A periodic circle is a full circle: its edge gets only a center vertex, plus a
              // diameter dimension if none is present.
              if (circle.IsPeriodic()) {
                var pl = new IwAxis2Placement();
                circle.GetCanonical(ref pl, out var r);
                var cenPoint = pl.Origin;
                var circleSketchEdge = new IwSketchCircleEdge(this, IwSketchEdgeClassification.StandardCurve);
                var cenVertex = FindAndRemoveOrCreateAndAddVertex(vertices, cenPoint);
                newVertices.Add(cenVertex);
                atOriginVertices.Add(cenVertex);
                circleSketchEdge.AddSketchVertex(cenVertex);
                circleSketchEdge.Radius = r;

                //set the radius
                var diameter = r * 2.0;
                var ids = circleSketchEdge.Dimensions;
                var handledDiameter = false;
                foreach (var d in ids) {
                  if (d.ConstraintType == IwConstraintType.DiameterDimension) {
                    d.Value = diameter;
                    handledDiameter = true;
                  }
                }
                if (!handledDiameter) {
                  //dimension did not exist
                  var direction = new IwVector3d(-1.0, 1.0, 0.0);

                  var textPosition = cenPoint + r * 1.2 * direction;
                  new IwSketchDimension(IwConstraintType.DiameterDimension, this, circleSketchEdge,
                    diameter,
                    textPosition);
                }
                ChangeEdgeGuidFast(circleSketchEdge, edgeGUID);
                newEdges.Add(circleSketchEdge);
              }
              else {
                // A non-periodic circle becomes an arc edge with vertices in the order begin,
                // center, end.
                var begVertex = FindAndRemoveOrCreateAndAddVertex(vertices, beginCOB);
                var endVertex = FindAndRemoveOrCreateAndAddVertex(vertices, endCOB);
                newVertices.AddUnique(begVertex);
                newVertices.AddUnique(endVertex); //!!! new vertices modified for merge later on, if any

                var pl = new IwAxis2Placement();
                circle.GetCanonical(ref pl, out var radius);

                var cenPoint = pl.Origin;
                // The center vertex is created directly rather than taken from the pool, so it is
                // listed in atOriginVertices to be merged with coincident vertices later.
                var arcCenterVertex = new IwSketchVertex(this, cenPoint);
                newVertices.AddUnique(arcCenterVertex);

                circle.GetEnds(out var arcStart, out var arcEnd);

                var arcSketchEdge = new IwSketchArcEdge(this, IwSketchEdgeClassification.StandardCurve);
                ChangeEdgeGuidFast(arcSketchEdge, edgeGUID);
                arcSketchEdge.AddSketchVertex(begVertex);
                arcSketchEdge.AddSketchVertex(arcCenterVertex);
                atOriginVertices.Add(arcCenterVertex);
                arcSketchEdge.AddSketchVertex(endVertex);


                arcSketchEdge.Radius = radius;

                if (!Is3DSketch) {
                  // When the circle's normal points to negative z, the three vertices are unlinked
                  // and re-added as end, center, begin, so the edge's start vertex is the curve's
                  // end point.
                  if (pl.ZAxis.z > 0.0) arcSketchEdge.Orientation = IwOrientationType.SameOrientation;
                  else {
                    arcSketchEdge.Orientation = IwOrientationType.SameOrientation;
                    arcSketchEdge.UnlinkObjects(begVertex, IwObjectRelationType.Equal);
                    arcSketchEdge.UnlinkObjects(arcCenterVertex, IwObjectRelationType.Equal);
                    arcSketchEdge.UnlinkObjects(endVertex, IwObjectRelationType.Equal);
                    arcSketchEdge.AddSketchVertex(endVertex);
                    arcSketchEdge.AddSketchVertex(arcCenterVertex);
                    arcSketchEdge.AddSketchVertex(begVertex);
                  }
                }

                newEdges.Add(arcSketchEdge);
              }
            }
            else {
              // Any other B-spline becomes a spline edge; which type is chosen depends on its
              // knots, weights and closure.
              var knotMultiplicity = new IwTArray<int>();
              var knots = new IwTArray<double>();
              var weights = new IwTArray<double>();
              var controlPoints = new IwTArray<IwVector3d>();

              curveBCurve.GetCanonical(out var dimension, out var degree, controlPoints, out var form,
                knotMultiplicity, knots, out var knotType, weights);

              var rational = true;
              if (weights.Size == 0) {
                rational = false;
                weights = null;
              }
              var isPeriodic = false;
              var closed = false;
              var firstControlPoint = controlPoints.FirstElement;
              // The spline counts as closed when its first and last control points lie within
              // 1e-12 of each other; it is periodic only if it is closed and also reports itself
              // periodic.
              if (firstControlPoint.DistanceBetween(controlPoints.LastElement) < 1e-12) {
                closed = true;
                if (curveBCurve.IsPeriodic()) isPeriodic = true;
              }
              IwSketchEdge sketchSpline = null;
              // For a closed periodic non-rational spline whose first knot multiplicity is
              // degree+1, the legs P2→P1 and P(n-3)→P(n-2) of the control polygon are joined at
              // their closest point.
              if (isPeriodic && knotMultiplicity[0] == degree + 1 && !rational) {
                // join the first and last legs of the control polygon at their closest point
                var startLegBase = controlPoints[2];
                var startLegEnd = controlPoints[1];
                var endLegBase = controlPoints[controlPoints.Size - 3];
                var endLegEnd = controlPoints[controlPoints.Size - 2];
                var startLegDirection = startLegEnd - startLegBase;
                var endLegDirection = endLegEnd - endLegBase;
                IwGeometryUtilities.LineLineClosestPoint(startLegBase, startLegDirection, endLegBase, endLegDirection,
                  out var startLegParam, out var endLegParam);
                var joinPoint = startLegBase + startLegParam * startLegDirection;
                // The last two points are removed, the leading point is dropped by RemoveAt, and
                // the new first slot receives the join point.
                controlPoints.RemoveLast();
                controlPoints.RemoveLast();
                controlPoints.RemoveAt(0, 1);
                controlPoints[0] = joinPoint;
                var controlEdge = new IwSketchControlNurbsEdge(this, IwSketchEdgeClassification.StandardCurve);
                controlEdge.Periodic = true;
                controlEdge.Degree = degree;
                for (var k = 0; k < controlPoints.Size; k++) {
                  var controlVertex = FindAndRemoveOrCreateAndAddVertex(vertices, controlPoints[k]);
                  controlEdge.AddSketchVertex(controlVertex);
                }
                // Re-adding the first vertex closes the control loop, so the edge's start and end
                // vertex are the same.
                controlEdge.AddSketchVertex(controlEdge.Vertices.FirstElement);
                sketchSpline = controlEdge;
              }
              else if (knotMultiplicity[0] == degree + 1 && !rational) {
                var simpleInnerKnots = true;
                for (var k = 1; k < knotMultiplicity.Size - 1; k++) {
                  if (knotMultiplicity[k] != 1) {
                    simpleInnerKnots = false;
                    break;
                  }
                }
                if (simpleInnerKnots) {
                  var controlEdge = new IwSketchControlNurbsEdge(this, IwSketchEdgeClassification.StandardCurve);
                  controlEdge.Periodic = isPeriodic;
                  controlEdge.Degree = degree;
                  for (var k = 0; k < controlPoints.Size; k++) {
                    var controlVertex = FindAndRemoveOrCreateAndAddVertex(vertices, controlPoints[k]);
                    controlEdge.AddSketchVertex(controlVertex);
                  }
                  sketchSpline = controlEdge;
                }
                else {
                  sketchSpline = new IwSketchNurbsCurveEdge(this, degree, rational, closed, isPeriodic, controlPoints,
                    knotMultiplicity, knots, weights, null, null, IwSketchEdgeClassification.StandardCurve);
                }
              }
              else {
                sketchSpline = new IwSketchNurbsCurveEdge(this, degree, rational, closed, isPeriodic, controlPoints,
                  knotMultiplicity, knots, weights, null, null, IwSketchEdgeClassification.StandardCurve);
              }
              // Any edge still holding this GUID is disposed before the GUID moves to the new
              // spline, so the GUID does not end up on two edges.
              var oldEdge = GetEdgeFromGuid(edgeGUID);
              if (oldEdge != null) oldEdge.Dispose();
              ChangeEdgeGuidFast(sketchSpline, edgeGUID);
              // All spline vertices are reported as new, including control vertices taken from the
              // pool.
              foreach (var splineVertex in sketchSpline.Vertices) {
                newVertices.AddUnique(splineVertex);
              }
              newEdges.Add(sketchSpline);
            }
          }
          else IwAssert.Fails();

        }
      }
    }
    finally {
      EdgeGuidMapper.GenerateFromObjectList(GetEdges());
      VertexGuidMapper.GenerateFromObjectList(GetVertices());
    }
    // The hash array is built over pcpVertices, and the pairwise scan below reads pcpVertices, so
    // only vertices gathered here take part in merging.
    pcpVertices = new IwTArray<IwSketchVertex>();
    checkFullyVertices = new IwHashArray<IwSketchVertex>(pcpVertices, 20);
    foreach (var edge in newEdges) {
      var vert1 = edge.StartVertex;
      var vert2 = edge.EndVertex;
      if (vert1 != null) {
        // Only free ends are candidates: endpoints with exactly one real edge. A closed edge's
        // shared vertex is checked once.
        if (vert1.RealEdgeCount() == 1) checkFullyVertices.AddUnique(vert1);
        if (vert2 != null && vert1 != vert2 && vert2.RealEdgeCount() == 1) checkFullyVertices.AddUnique(vert2);
      }
    }
    foreach (var vert in atOriginVertices) {
      checkFullyVertices.AddUnique(vert);
    }

    for (var i = 0; i < pcpVertices.Size - 1; i++) {
      var vert1 = pcpVertices[i];
      for (var j = i + 1; j < pcpVertices.Size; j++) {
        var vert2 = pcpVertices[j];
        var point1 = vert1.Point;
        var distance = point1.DistanceBetween(vert2.Point);
        const double resolution = 1e-10;
        const double factor = 1.0;
        var point2 = vert1.Point;
        // The tolerance grows with the point's size: 1e-10·(1 + MaxDimension). If MaxDimension is
        // 100, points closer than 1.01e-8 are merged.
        if (distance < resolution * (factor + point2.MaxDimension)) {
          // vert2 is replaced by vert1; vert1 is then dropped from newVertices if it is listed,
          // and the inner scan stops.
          ReplaceSketchVertex(vert2, vert1);
          if (!newVertices.DoesContainElement(vert1)) break;
          newVertices.RemoveElement(vert1);
          break;
        }
      }
    }

    // Holds arcs disposed during merging, so the loop does not process them again.
    var visitedEdges = new HashSet<IwSketchEdge>();
    foreach (var edge in newEdges) {
      if (visitedEdges.Contains(edge)) continue;
      // On an open Bezier edge, the derivative vertex on the outer side of each end is hidden.
      if (edge is IwSketchBezierEdge) {
        var vert1 = edge.StartVertex;
        var vert2 = edge.EndVertex;
        if (vert1 != vert2) {
          (edge as IwSketchBezierEdge).GetDerivativeVerticesAtVertex(vert1, out var left1, out var right1,
            out var pointEdge);
          var bedge = edge as IwSketchBezierEdge;
          left1.IsVisible = false;
          bedge.GetDerivativeVerticesAtVertex(vert2, out right1, out var right2, out pointEdge);
          right2.IsVisible = false;
        }
      }
      // Looks for other arcs sharing this arc's center vertex that meet it end to start. Each such
      // arc's other end vertex is replaced by this arc's, and that arc is disposed and marked
      // visited.
      if (edge is IwSketchArcEdge) {
        var a1 = edge as IwSketchArcEdge;
        foreach (var ex in a1.CenterPointVertex().Edges) {
          if (ex == a1) continue;
          var a2 = ex as IwSketchArcEdge;
          if (a2 != null) {
            if (a1.StartVertex == a2.EndVertex) {
              if (newVertices.DoesContainElement(a1.StartVertex)) {
                newVertices.RemoveElement(a1.StartVertex);
              }
              ReplaceSketchVertex(a2.StartVertex, a1.StartVertex);
              a2.Dispose();
              visitedEdges.Add(a2);
            }
            if (a1.EndVertex == a2.StartVertex) {
              if (newVertices.DoesContainElement(a1.EndVertex)) {
                newVertices.RemoveElement(a1.EndVertex);
              }
              ReplaceSketchVertex(a2.EndVertex, a1.EndVertex);
              a2.Dispose();
              visitedEdges.Add(a2);
            }
          }
        }
      }
      // Each new edge that was not disposed above rebuilds its curve from its vertices after all
      // the moves and merges.
      edge.UpdateCurve();
    }
  }
}
