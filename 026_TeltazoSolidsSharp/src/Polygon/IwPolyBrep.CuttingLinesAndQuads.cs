/*
 * Builds and edits quad-dominant polygon meshes for IwPolyBrep. One routine plans cutting lines
 * for quad faces that border marked edges, and it can also move some vertices. Those lines are
 * assembled from point-pair helpers that append segments to a shared list. Other routines collapse
 * skinny quads and merge triangle pairs into quads, which changes topology in place. The rest
 * covers ID mappers, lazy static recycling, initialization, serialization-based copying and an
 * attribute-ID dispatcher.
 */
#define NO_DOUBLE_CHECK_VALIDATE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
  public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
  {
    /// <summary>
    /// The ID mappers can be replaced only inside the class, while the change logger can be swapped
    /// by any caller.
    /// </summary>
    public IwUniqueIdMapper<IwPolyEdge> EdgeIdMapper { get; private set; }
    public IwUniqueIdMapper<IwPolyFace> FaceIdMapper { get; private set; }
    public IwUniqueIdMapper<IwPolyVertex> VertexIdMapper { get; private set; }
    public IwPolyBrepChangeLogger ChangeLogger { get; set; }

    #region Static methods

    /// <summary>
    /// Returns, for each quad face touching a non-wire edge in edgesToCut, a flat list in which
    /// each consecutive pair of points is one segment. The pattern is chosen by how many of the
    /// face's four edges are marked (1 to 4). Faces with any other edge count get no entry. When
    /// allowAveraging is true, vertices of the faces may be moved as a side effect.
    /// </summary>
    public static Dictionary<IwPolyFace, IwTArray<IwVector3d>> CreateDoubleEdgeFaceCuttingLines(HashSet<IwPolyEdge> edgesToCut, bool allowAveraging = true)
    {
      var outputLinesByFace = new Dictionary<IwPolyFace, IwTArray<IwVector3d>>();
      // Despite the name, this holds faces, and the HashSet keeps each face once even when several
      // of its edges are marked.
      var edgesWithFaceToCut = new HashSet<IwPolyFace>();
      foreach (var edge in edgesToCut)
      {
        // Wire edges have no face to cut, so they contribute nothing.
        if (!edge.IsWire()) edgesWithFaceToCut.Add(edge.PolyFace);
      }

      var baseEdges = new IwTArray<IwPolyEdge>();
      var doesEdgeNeedToBeCut = new IwTArray<bool>();
      foreach (var polyFace in edgesWithFaceToCut)
      {
        polyFace.GetPolyEdges(baseEdges);
        // Only quads are handled, because every pattern below indexes edges 0..3 and pairs
        // opposite sides.
        if (baseEdges.Size != 4) continue; // Not Quad
        var faceNormal = polyFace.GetNormal(true);
        // The per-edge flags are rebuilt for each face so that index i matches baseEdges[i].
        doesEdgeNeedToBeCut.ReSet();
        var numCuttingEdges = 0;
        foreach (var edge in baseEdges)
        {
          var doesEdgeNeedCutting = edgesToCut.Contains(edge);
          doesEdgeNeedToBeCut.Add(doesEdgeNeedCutting);
          if (doesEdgeNeedCutting) numCuttingEdges++;

          if (allowAveraging)
          {
            // A near-zero edge, a near-zero neighbour, or a concave corner would distort the
            // third-points below. The start vertex is therefore moved to the mean of the end
            // points of the edges leaving it. For example, three outgoing edges ending at (0,0,0),
            // (3,0,0) and (0,3,0) give (1,1,0).
            if (edge.Length() < 1e-12 ||
                edge.CWPolyEdge.Length() < 1e-12 ||
                edge.IsConcaveCorner(faceNormal))
            {
              var paloonEdges = new IwTArray<IwPolyEdge>();
              edge.StartVertex.GetStartingPolyEdges(paloonEdges);
              var averagedPoint = IwVector3d.Zero;
              foreach (var poolyEdge in paloonEdges)
              {
                averagedPoint += poolyEdge.EndPoint;
              }
              averagedPoint /= paloonEdges.Size;
              edge.StartVertex.Point = averagedPoint;
            }
          }
        }

        // One marked edge: an H is drawn whose two legs start at the marked edge's third-points
        // and whose arms reach the corners of the opposite edge.
        if (numCuttingEdges == 1)
        {
          IwPolyEdge edgeToCut = null;
          for (var i = 0; i < doesEdgeNeedToBeCut.Size; i++)
          {
            // With exactly one flag set, the loop leaves edgeToCut on that single edge.
            if (doesEdgeNeedToBeCut[i]) edgeToCut = baseEdges[i];
          }
          // Two CCW steps around a quad reach the side opposite the marked edge.
          var opposingEdge = edgeToCut.CCWPolyEdge.CCWPolyEdge;
          var lineVertices = new IwTArray<IwVector3d>();

          var frontLeft = edgeToCut.Evaluate(1.0/3);
          var backRight = opposingEdge.Evaluate(2.0/3);
          var frontRight = edgeToCut.Evaluate(2.0/3);
          var backLeft = opposingEdge.Evaluate(1.0/3);
          // The crossbar ends sit midway between a front third-point and the back third-point on
          // the same side. Because the opposite edge runs the other way, its 2/3 point faces the
          // front 1/3 point.
          var startSegment = (frontRight + backLeft) / 2;
          var endSegment = (frontLeft + backRight) / 2;

          var splitOutsideAngle = double.MaxValue;
          foreach (var polyEdge in baseEdges)
          {
            // This is the corner angle between each edge and the edge before it, and the smallest
            // over all four corners is kept.
            var outsideAngle = polyEdge.CCWVector.AngleBetweenInDegrees(polyEdge.CWPolyEdge.CWVector);
            if (outsideAngle < splitOutsideAngle) splitOutsideAngle = outsideAngle;
          }
          // If some corner is sharper than 60 degrees, each crossbar end also averages in an
          // opposite-edge corner, which pulls the H toward the back of the face.
          if (splitOutsideAngle < 60)
          {
            // make a 3-way split
            startSegment = (frontRight + backLeft + opposingEdge.StartPoint)/3;
            endSegment = (frontLeft + backRight + opposingEdge.EndPoint)/3;
          }

          AddHShapeLines(frontLeft, frontRight, endSegment, startSegment, opposingEdge.EndPoint, opposingEdge.StartPoint, lineVertices);
          outputLinesByFace.Add(polyFace, lineVertices);
        }
        else if (numCuttingEdges == 2)
        {
          // With exactly two flags set, flags 0 and 2 being equal means the marked edges are 0 and
          // 2 or 1 and 3, i.e. opposite sides.
          var adjacentFaces = doesEdgeNeedToBeCut[0] == doesEdgeNeedToBeCut[2];
          if (adjacentFaces)
          {
            var edge1 = baseEdges[0];
            var edge2 = baseEdges[2];
            // If edge 0 is unmarked, the marked pair must be 1 and 3.
            if (!doesEdgeNeedToBeCut[0])
            {
              edge1 = baseEdges[1];
              edge2 = baseEdges[3];
            }
            var edge1A = edge1.Evaluate(1.0/3);
            var edge1B = edge1.Evaluate(2.0/3);
            // The second edge is sampled in reverse order (2/3 then 1/3) so each of the two
            // segments joins points that face each other across the quad.
            var edge2A = edge2.Evaluate(2.0/3);
            var edge2B = edge2.Evaluate(1.0/3);
            var lineVertices = new IwTArray<IwVector3d>();
            lineVertices.Add(edge1A);
            lineVertices.Add(edge2A);
            lineVertices.Add(edge1B);
            lineVertices.Add(edge2B);
            outputLinesByFace.Add(polyFace, lineVertices);
          }
          else
          {
            // Edge 0 is appended after edge 3 so the consecutive-pair scan also sees the
            // wrap-around pair (3,0).
            doesEdgeNeedToBeCut.Add(doesEdgeNeedToBeCut[0]);
            baseEdges.Add(baseEdges[0]);
            IwPolyEdge opposingEdge = null;
            IwPolyEdge edgeToCut = null;
            for (var i = 1; i < doesEdgeNeedToBeCut.Size; i++)
            {
              // The earlier edge of the marked pair becomes opposingEdge and the later one becomes
              // edgeToCut.
              if (doesEdgeNeedToBeCut[i - 1] && doesEdgeNeedToBeCut[i])
              {
                opposingEdge = baseEdges[i - 1];
                edgeToCut = baseEdges[i];
              }
            }
            if (opposingEdge == null)
            {
              IwAssert.Fails();
            }
            var opposingCCW = edgeToCut.CCWPolyEdge.EndPoint;
            var beforeFirst = edgeToCut.Evaluate(1.0/3);
            var mid1 = edgeToCut.Evaluate(2.0/3);
            var secondBefore = opposingEdge.Evaluate(2.0/3);
            var mid0 = opposingEdge.Evaluate(1.0/3);


            // The trunk top averages the far corner with one third-point from each marked edge.
            // The branch junction then averages that point with the remaining two third-points,
            // and both points stay inside the quad.
            var mid1Mid = (edgeToCut.CCWPolyEdge.EndPoint + mid1 + mid0)/3;
            var backMid = (mid1Mid + beforeFirst + secondBefore)/3;
            var tmpLines = new IwTArray<IwVector3d>();
            // The trunk runs from the corner after edgeToCut to mid1Mid, and the branches reach
            // the four third-points on the two marked edges.
            AddTreeShapeLines(opposingCCW, mid1Mid, backMid, mid1, beforeFirst, mid0, secondBefore, tmpLines);
            outputLinesByFace.Add(polyFace, tmpLines);
          }
        }
        else if (numCuttingEdges == 3)
        {
          // Edges 0 and 1 are appended so that triples wrapping past edge 3 are found. With three
          // marked edges exactly one run of three consecutive marked edges exists.
          doesEdgeNeedToBeCut.Add(doesEdgeNeedToBeCut[0]);
          doesEdgeNeedToBeCut.Add(doesEdgeNeedToBeCut[1]);
          baseEdges.Add(baseEdges[0]);
          baseEdges.Add(baseEdges[1]);
          IwPolyEdge firstOpposingEdge = null;
          IwPolyEdge firstEdgeToCut = null;
          IwPolyEdge lastEdgeToCut = null;
          for (var i = 2; i < doesEdgeNeedToBeCut.Size; i++)
          {
            if (doesEdgeNeedToBeCut[i - 2] && doesEdgeNeedToBeCut[i - 1] && doesEdgeNeedToBeCut[i])
            {
              firstOpposingEdge = baseEdges[i - 2];
              firstEdgeToCut = baseEdges[i - 1];
              lastEdgeToCut = baseEdges[i];
            }
          }

          // The middle marked edge of the run (firstEdgeToCut) carries the trunk. The flanking
          // marked edges feed the two branch pairs.
          var firstPoint = firstEdgeToCut.Evaluate(1.0/3);
          var secondPoint = firstEdgeToCut.Evaluate(2.0/3);
          var thirdPoint = firstOpposingEdge.Evaluate(2.0/3);
          var fourthPoint = firstOpposingEdge.Evaluate(1.0/3);
          var fifthPoint = lastEdgeToCut.Evaluate(1.0/3);
          var sixthPoint = lastEdgeToCut.Evaluate(2.0/3);

          var tmpLines = new IwTArray<IwVector3d>();
          AddThickTreeShapeLines(firstPoint, secondPoint, thirdPoint, fourthPoint, fifthPoint, sixthPoint, tmpLines);

          // make an extruded 'I'
          var lastEdge = lastEdgeToCut.CCWPolyEdge;
          // These equal the upper crossbar ends that AddThickTreeShapeLines computes from leftTop
          // = fourthPoint and rightTop = sixthPoint. The H therefore starts on the tree's own
          // vertices.
          var fourthWayPoint = (2.0/3) * fourthPoint + (1.0/3) * sixthPoint;
          var fifthWayPoint = (1.0/3) * fourthPoint + (2.0/3) * sixthPoint;
          // Midpoints between those crossbar ends and the corners of the unmarked edge form the H
          // crossbar, and the arms end at the unmarked edge's corners.
          var lastPoint = (fifthWayPoint + lastEdge.EndPoint)/2;
          var firstHalfPoint = (fourthWayPoint + lastEdge.StartPoint)/2;

          AddHShapeLines(fourthWayPoint, fifthWayPoint, lastPoint, firstHalfPoint, lastEdge.EndPoint, lastEdge.StartPoint, tmpLines);
          outputLinesByFace.Add(polyFace, tmpLines);
        }
        else if (numCuttingEdges == 4)
        {
          // All four sides are marked, so a grid with four interior points and three cells per
          // side is built.
          var firstEdge = baseEdges[0];
          var secondEdge = baseEdges[1];
          var thirdEdge = baseEdges[2];
          var fourthEdge = baseEdges[3];

          var firstPoint = firstEdge.Evaluate(1.0/3);
          var secondPoint = firstEdge.Evaluate(2.0/3);
          var thirdPoint = secondEdge.Evaluate(1.0/3);
          var fourthPoint = secondEdge.Evaluate(2.0/3);
          var fifthPoint = thirdEdge.Evaluate(1.0/3);
          var sixthPoint = thirdEdge.Evaluate(2.0/3);
          var seventhPoint = fourthEdge.Evaluate(1.0/3);
          var eighthPoint = fourthEdge.Evaluate(2.0/3);
          var lines = new IwTArray<IwVector3d>();

          AddTickTackToeShapedLines(firstPoint, secondPoint, thirdPoint, fourthPoint, fifthPoint, sixthPoint, seventhPoint, eighthPoint, lines);
          outputLinesByFace.Add(polyFace, lines);
        }
        else
        {
          // A quad face reached here should have 1 to 4 marked edges, so any other count is
          // reported as an assertion failure.
          IwAssert.Fails();
        }
      }
      return outputLinesByFace;
    }


    /// <summary>
    /// Bad left-to-right order in chirality to the function below
    /// </summary>
    public static void AddTickTackToeShapedLines(IwVector3d bottomLeft, IwVector3d bottomRight, IwVector3d rightLower, IwVector3d rightUpper, IwVector3d topRight, IwVector3d topLeft, IwVector3d leftUpper, IwVector3d leftLower, IwTArray<IwVector3d> lines)
    {
      // The interior points interpolate at 1/3 and 2/3 between opposite side points. For example,
      // leftLower (0,1) and rightLower (3,1) give (1,1) and (2,1).
      var lowerLeftSegment = (2.0/3) * leftLower + (1.0/3) * rightLower;
      var lowerRightSegment = (1.0/3) * leftLower + (2.0/3) * rightLower;
      var upperLeftSegment = (2.0/3) * leftUpper + (1.0/3) * rightUpper;
      var upperRightSegment = (1.0/3) * leftUpper + (2.0/3) * rightUpper;

      // Twelve segments are appended: one from each of the eight boundary points to its nearest
      // interior point, plus the four sides of the interior square.
      lines.Add(bottomLeft);
      lines.Add(lowerLeftSegment);

      lines.Add(lowerRightSegment);
      lines.Add(lowerLeftSegment);

      lines.Add(lowerRightSegment);
      lines.Add(bottomRight);

      lines.Add(rightLower);
      lines.Add(lowerRightSegment);

      lines.Add(upperRightSegment);
      lines.Add(lowerRightSegment);

      lines.Add(upperRightSegment);
      lines.Add(rightUpper);

      lines.Add(topRight);
      lines.Add(upperRightSegment);

      lines.Add(upperRightSegment);
      lines.Add(upperLeftSegment);

      lines.Add(topLeft);
      lines.Add(upperLeftSegment);

      lines.Add(leftUpper);
      lines.Add(upperLeftSegment);

      lines.Add(lowerLeftSegment);
      lines.Add(upperLeftSegment);

      lines.Add(leftLower);
      lines.Add(lowerLeftSegment);

    }


    /// <summary>
    /// Input order speced for clockwise winding
    /// </summary>
    public static void AddThickTreeShapeLines(IwVector3d leftTrunk, IwVector3d rightTrunk, IwVector3d leftBottom, IwVector3d leftTop, IwVector3d rightBottom, IwVector3d rightTop, IwTArray<IwVector3d> lines)
    {
      // The four junction points split the bottom and top rungs into thirds toward the left side,
      // as in the tick-tack-toe grid.
      var lowerLeftSegment = (2.0/3) * leftBottom + (1.0/3) * rightBottom;
      var lowerRightSegment = (1.0/3) * leftBottom + (2.0/3) * rightBottom;
      var upperLeftSegment = (2.0/3) * leftTop + (1.0/3) * rightTop;
      var upperRightSegment = (1.0/3) * leftTop + (2.0/3) * rightTop;


      // Ten segments are appended: two trunk lines, the lower rung, four lines from the lower
      // junctions to leftBottom/rightBottom and up to the upper junctions, two lines out to
      // leftTop/rightTop, and the upper rung.
      lines.Add(leftTrunk);
      lines.Add(lowerLeftSegment);

      lines.Add(lowerRightSegment);
      lines.Add(lowerLeftSegment);

      lines.Add(leftBottom);
      lines.Add(lowerLeftSegment);

      lines.Add(rightTrunk);
      lines.Add(lowerRightSegment);

      lines.Add(rightBottom);
      lines.Add(lowerRightSegment);

      lines.Add(lowerLeftSegment);
      lines.Add(upperLeftSegment);

      lines.Add(lowerRightSegment);
      lines.Add(upperRightSegment);

      lines.Add(leftTop);
      lines.Add(upperLeftSegment);

      lines.Add(upperRightSegment);
      lines.Add(rightTop);

      lines.Add(upperLeftSegment);
      lines.Add(upperRightSegment);

    }

    /// <summary>
    /// Input order speced for clockwise winding
    /// </summary>
    public static void AddTreeShapeLines(IwVector3d bottom, IwVector3d midBottom, IwVector3d midTop, IwVector3d leftBottom, IwVector3d leftTop, IwVector3d rightBottom, IwVector3d rightTop, IwTArray<IwVector3d> lines)
    {
      // Six segments are appended, all meeting at midBottom or midTop: the trunk, two lower
      // branches, the link between the junctions, and two upper branches.
      lines.Add(bottom);
      lines.Add(midBottom);

      lines.Add(midBottom);
      lines.Add(leftBottom);

      lines.Add(midBottom);
      lines.Add(rightBottom);

      lines.Add(midBottom);
      lines.Add(midTop);

      lines.Add(midTop);
      lines.Add(leftTop);

      lines.Add(midTop);
      lines.Add(rightTop);
    }

    /// <summary>
    ///  Input order is speced for clockwise winding, bottom2 and mid2 are same as bottom1 + mid1
    /// </summary>
    public static void AddHShapeLines(IwVector3d bottom1, IwVector3d bottom2, IwVector3d mid1, IwVector3d mid2, IwVector3d top1, IwVector3d top2, IwTArray<IwVector3d> lines)
    {
      // Five segments are appended: two legs from the bottom points, the crossbar mid1-mid2, and
      // two arms to the top points. The caller's point order decides which leg meets which arm.
      lines.Add(bottom1);
      lines.Add(mid1);

      lines.Add(mid1);
      lines.Add(mid2);

      lines.Add(mid2);
      lines.Add(bottom2);

      lines.Add(mid1);
      lines.Add(top1);

      lines.Add(mid2);
      lines.Add(top2);
    }

    /// <summary>
    /// Four segments are appended: the base bottomThird-bottomTwoThirds, a link from
    /// bottomTwoThirds to center, and spokes from center to both corners.
    /// </summary>
    public static void AddThreeWaySplitLines(IwVector3d bottomCorner, IwVector3d bottomThird, IwVector3d bottomTwoThirds, IwVector3d center, IwVector3d upperCorner, IwTArray<IwVector3d> lines)
    {
      lines.Add(bottomThird);
      lines.Add(bottomTwoThirds);

      lines.Add(bottomTwoThirds);
      lines.Add(center);

      lines.Add(center);
      lines.Add(bottomCorner);

      lines.Add(center);
      lines.Add(upperCorner);
    }
    #endregion

    /// <summary>
    /// After each collapse the scan restarts with a fresh edge list, because squeezing edges
    /// invalidates the one being iterated. The loop ends only after a full pass that collapses
    /// nothing.
    /// </summary>
    public void CollapseSkinnyQuads(double minDistanceBetweenQuadSides)
    {
      var polyEdges = new IwTArray<IwPolyEdge>(512);

      var foundNoEdges = false;
      while (!foundNoEdges)
      {
        foundNoEdges = true;
        GetPolyEdges(polyEdges);
        foreach (var polyEdge in polyEdges)
        {
          // Only hidden edges that have a radial partner are tested, so both neighbouring faces
          // are examined.
          if (polyEdge.IsVisible) continue;
          var radial = polyEdge.Radial;
          if (radial == null) continue;
          // The midpoint of the shared edge is projected onto the next edge of each adjacent face.
          // Both faces must measure a distance below half the limit; for example, with
          // minDistanceBetweenQuadSides 0.2 both must be under 0.1.
          var edgeMidpointOnComplimentaryLocation = polyEdge.Evaluate(0.5);
          double dist, otherDist;
          polyEdge.CCWPolyEdge.DropPoint(edgeMidpointOnComplimentaryLocation, out dist, out otherDist);
          if (otherDist >= minDistanceBetweenQuadSides/2) continue;
          radial.CCWPolyEdge.DropPoint(edgeMidpointOnComplimentaryLocation, out dist, out otherDist);
          if (otherDist >= minDistanceBetweenQuadSides/2) continue;

          // In each of the two faces, the edge before the shared one is collapsed to its midpoint.
          // The start vertex is moved first, and then the edge is squeezed onto it.
          var edgeToCollapse = polyEdge.CWPolyEdge;
          edgeToCollapse.StartVertex.Point = (edgeToCollapse.StartPoint + edgeToCollapse.EndPoint)/2;
          SqueezeEdge(edgeToCollapse, edgeToCollapse.StartVertex, false, false);

          var edgeToCollapse2 = radial.CWPolyEdge;
          edgeToCollapse2.StartVertex.Point = (edgeToCollapse2.StartPoint + edgeToCollapse2.EndPoint)/2;
          SqueezeEdge(edgeToCollapse2, edgeToCollapse2.StartVertex, false, false);

          foundNoEdges = false;
          break;
        }
      }
    }

    /// <summary>
    /// No validation done here!  This code can introduce T-junctions!
    /// </summary>
    public void ConvertTrianglesToQuadsOptimally(IwTArray<IwPolyEdge> edgesToTest, double maxFaceAngleDeg, double maxCornerAngleOff90Deg, IwTArray<IwPolyEdge> edgesNotToRemove, IwTArray<IwPolyEdge> edgesToTestThatSurvive)
    {
      // A greedy pass picks the best-scoring triangle pair among the remaining candidates and
      // merges it. It then follows the neighbouring triangle strip from that edge before scoring
      // again.
      edgesToTestThatSurvive.ReSet();
      var removalEdges = new IwTArray<IwPolyEdge>();
      var checkableEdgesToTest = new IwTArray<IwPolyEdge>(edgesToTest);
      var workingArray = new IwTArray<IwPolyEdge>(edgesToTest);
      var foundNoMoreValidEdges = false;
      while (!foundNoMoreValidEdges)
      {
        foundNoMoreValidEdges = true;
        IwPolyEdge candidateEdge = null;
        double bestAngle = double.MaxValue;
        foreach (var polyEdge in checkableEdgesToTest)
        {
          // A candidate must be manifold, not protected, and shared by two triangles.
          if (!polyEdge.IsManifold()) continue;
          if (edgesNotToRemove.DoesContainElement(polyEdge)) continue;
          if (polyEdge.PolyFace.GetNumberOfPolyEdges() != 3) continue;
          var radialEdge = polyEdge.Radial;
          if (radialEdge.PolyFace.GetNumberOfPolyEdges() != 3) continue;
          var faceNormal = polyEdge.PolyFace.GetNormal();
          var faceAngleDeg = faceNormal.AngleBetweenInDegrees(radialEdge.PolyFace.GetNormal());
          if (faceAngleDeg > maxFaceAngleDeg) continue;
          var leftOut = polyEdge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
          var rightOut = radialEdge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
          // These angles are measured at the corners of the quad that would result. The two angles
          // at each end of the removed edge are summed, because that edge disappears from those
          // corners.
          var leftRight = polyEdge.CalculatePositiveCCWAngleDeg() + radialEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
          var rightRight = radialEdge.CalculatePositiveCCWAngleDeg();
          var leftRightOut = polyEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
          // Each score term is a corner's deviation from 90 degrees. A corner of 100 degrees
          // contributes 10, and any term above maxCornerAngleOff90Deg rejects the pair.
          var maxLeftRightOut = Math.Abs(leftOut - 90);
          var maxRightRightOut = Math.Abs(rightOut - 90);
          var maxLeftRight = Math.Abs(leftRight - 90);
          var maxRightRight = Math.Abs(rightRight + leftRightOut - 90);
          if (maxLeftRightOut > maxCornerAngleOff90Deg) continue; // less than 90deg 
          if (maxRightRightOut > maxCornerAngleOff90Deg) continue; // less than 90deg 
          if (maxLeftRight > maxCornerAngleOff90Deg) continue; // less than 90deg 
          if (maxRightRight > maxCornerAngleOff90Deg) continue; // less than 90deg 
          // The score adds the fold angle between the two face normals to the four corner
          // deviations, and the lowest score wins. A flat pair with four right-angle corners
          // scores 0.
          var combinedAngles = faceAngleDeg + maxLeftRightOut + maxRightRightOut + maxLeftRight + maxRightRight;
          if (combinedAngles < bestAngle)
          {
            bestAngle = combinedAngles;
            candidateEdge = polyEdge;
          }
        }
        if (candidateEdge == null) break;
        foundNoMoreValidEdges = false;
        while (candidateEdge != null)
        {
          var radial = candidateEdge.Radial;
          // The candidate and its radial are removed from the checkable list so neither is picked
          // or chained again.
          workingArray.ReSet();
          foreach (var edge in checkableEdgesToTest)
          {
            if (edge != candidateEdge && edge != radial)
            {
              workingArray.Add(edge);
            }
          }
          checkableEdgesToTest.ReSet();
          var numChecked = checkableEdgesToTest.Append(workingArray);

          // This edge is captured before the merge because it survives it; its radial leads into
          // the next triangle of the strip. A lamina edge has no neighbour, so the following edge
          // is used instead.
          var edgeWithNoOpposingEdgeOnRadialFace = candidateEdge.CCWPolyEdge;
          if (edgeWithNoOpposingEdgeOnRadialFace.IsLamina()) edgeWithNoOpposingEdgeOnRadialFace = edgeWithNoOpposingEdgeOnRadialFace.CCWPolyEdge;

          removalEdges.Add(candidateEdge);
          removalEdges.Add(candidateEdge.Radial);
          var removed = RemoveEdgeBetweenCoplanarFaces(candidateEdge, true, null);

          var edgeThatMightBeANewCandidate = edgeWithNoOpposingEdgeOnRadialFace.Radial;
          if (edgeThatMightBeANewCandidate == null) break; // lamina;
          candidateEdge = null;
          if (edgeThatMightBeANewCandidate.PolyFace.GetNumberOfPolyEdges() == 3)
          {
            edgeWithNoOpposingEdgeOnRadialFace = edgeThatMightBeANewCandidate.CCWPolyEdge;
            if (edgeWithNoOpposingEdgeOnRadialFace.IsLamina()) edgeWithNoOpposingEdgeOnRadialFace = edgeWithNoOpposingEdgeOnRadialFace.CCWPolyEdge;
            // In the neighbouring triangle, the next edge still in the checkable list is chosen,
            // checking up to two steps CCW.
            if (checkableEdgesToTest.Contains(edgeWithNoOpposingEdgeOnRadialFace))
            {
              candidateEdge = edgeWithNoOpposingEdgeOnRadialFace;
            }
            else
            {
              edgeWithNoOpposingEdgeOnRadialFace = edgeWithNoOpposingEdgeOnRadialFace.CCWPolyEdge;
              if (checkableEdgesToTest.Contains(edgeWithNoOpposingEdgeOnRadialFace))
              {
                candidateEdge = edgeWithNoOpposingEdgeOnRadialFace;
              }
            }
            // The chained edge continues only if its other side is also a triangle. Its radial
            // then becomes the next edge to remove, accepted without re-scoring.
            if (candidateEdge != null && (candidateEdge.Radial == null || candidateEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 3))
            {
              candidateEdge = null;
            }
            if (candidateEdge != null)
            {
              candidateEdge = candidateEdge.Radial;
            }
          }
        }
      }
      // Survivors are reported in the caller's order, since removalEdges holds both halves of
      // every merged edge.
      foreach (var polyEdge in edgesToTest)
      {
        if (!removalEdges.Contains(polyEdge)) edgesToTestThatSurvive.Add(polyEdge);
      }
    }
    /// <summary>
    /// Merges triangle pairs in input order, with no angle scoring. After a merge, the faces on
    /// later edges can be quads and are skipped.
    /// </summary>
    public void ConvertTrianglesToQuadsNonOptimal(IwTArray<IwPolyEdge> edgesToTest, IwTArray<IwPolyEdge> edgesNotToRemove, IwTArray<IwPolyEdge> edgesBetweenLoopsThatSurvive)
    {
      edgesBetweenLoopsThatSurvive.ReSet();
      var removalEdges = new IwTArray<IwPolyEdge>();

      var sizeTest = edgesToTest.Size;
      for (var i = 0; i < sizeTest; i++)
      {
        var polyEdge = edgesToTest[i];
        if (!polyEdge.IsManifold()) continue;
        if (edgesNotToRemove.DoesContainElement(polyEdge)) continue;
        if (polyEdge.PolyFace.GetNumberOfPolyEdges() != 3) continue;
        if (polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 3) continue;
        removalEdges.Add(polyEdge);
        removalEdges.Add(polyEdge.Radial);
        var removed = RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
      }
      foreach (var polyEdge in edgesToTest)
      {
        if (!removalEdges.Contains(polyEdge)) edgesBetweenLoopsThatSurvive.Add(polyEdge);
      }
    }

    #region Basic

    public bool IsNonManifold { get { return m_isNonManifold; } }
    public bool Is2DPolyBrep
    {
      get { return is2DPolyBrep; }
      set { is2DPolyBrep = value; }
    }

    public IwListOwner VertexListHead { get { return m_pVertexListHead; } }
    public IwListOwner CFaceListHead { get { return m_pCFaceListHead; } }
    public IwListOwner WireEdgesListHead { get { return m_pWireEdgesListHead; } }

    public static IwTArrayRecycleBin<IwPolyBrep> Bin
    {
      get
      {
        // The shared recycle bin is created on first access and then reused.
        if (m_recycleBins == null) m_recycleBins = new IwTArrayRecycleBin<IwPolyBrep>();
        return m_recycleBins;
      }
    }

    public int GetNextPersistentID()
    {
      // The current value is returned and the counter advances by 2, so IDs keep the same parity;
      // a counter at 10 hands out 10, 12, 14.
      var nextId = m_lNextPersistentID;
      m_lNextPersistentID += 2;

      return nextId;
    }

    public bool FreezePersistentID { get; set; }

    #endregion

    #region Initializing

    /// <summary>
    /// Resets tolerance and starts empty vertex, face and wire-edge lists. Only the wire-edge list
    /// head is given this brep as its owner.
    /// </summary>
    public void Initialize(double dTolerance)
    {
      m_dTolerance = dTolerance;
      m_pDeletedFaces = null;
      m_pVertexListHead = new IwListOwner();
      m_pCFaceListHead = new IwListOwner();
      m_pWireEdgesListHead = new IwListOwner {ListOwner = this};
    }
    #endregion

    #region Serialization

    [OnSerializing]
    public void OnSerializing(StreamingContext sc)
    {
    }

    /// <summary>
    /// A copy with serialization
    /// </summary>
    /// <returns></returns>
    public IwPolyBrep CopyWithStream()
    {
      // The brep is deep-copied by serializing it into memory and deserializing it. The stream
      // must be rewound to 0 before reading it back.
      var s = new MemoryStream();
      var formatter = new BinaryFormatter();
      formatter.Serialize(s, this);
      s.Flush();
      s.Position = 0;
      var newPolyBrep = (IwPolyBrep)formatter.Deserialize(s);
      s.Dispose();
      return newPolyBrep;
    }

    #endregion


    /// <summary>
    /// Each known attribute ID is sent to its type's DirectRead, with the behavior integer cast to
    /// IwAttributeBehaviorType. Any other ID returns null.
    /// </summary>
    public static IwAttribute DirectAttributeReader(IwDatabaseIO rDB, int attributeID, int attributeBehavior)
    {
      switch (attributeID)
      {
        case 324:
          return EdgeSubDAttr.DirectRead(rDB, attributeID, (IwAttributeBehaviorType)attributeBehavior);
        case 323:
          return FaceSubDAttr.DirectRead(rDB, attributeID, (IwAttributeBehaviorType)attributeBehavior);
        case 327:
          return VertexSubDAttr.DirectRead(rDB, attributeID, (IwAttributeBehaviorType)attributeBehavior);
        case 325:
          return BrepConstraintAttribute.DirectRead(rDB, attributeID, (IwAttributeBehaviorType)attributeBehavior);
        case 329:
          return BrepTangencyOverrideAttribute.DirectRead(rDB, attributeID, (IwAttributeBehaviorType)attributeBehavior);
        case 328:
          return MultiSurfacesConstraintAttribute.DirectRead(rDB, attributeID, (IwAttributeBehaviorType)attributeBehavior);
      }
      return null;
    }
  }
}
