/*
 * Builds quads for a paving front on a sculpted mesh. Create3DSolidQuad takes a node whose
 * PolyEdge is the front edge. It either joins existing front vertices across the face with
 * PoofNeighborEdgeOnSameVertex, or places a new vertex on the mesh and ties it to the front. New
 * positions are pulled onto the mesh through Mesh.ClosestPoint by CloseCurveLength, and the
 * two-point overload shortens a step until the turning angle along mesh samples stays within
 * MaximumAngleDeg. Split results go through Get4SideLoop, which picks the side with at most four
 * edges for AddQuadLoop and AddTopEdge. The node's PolyEdge, per-vertex sizes and the face
 * topology are shared state that these methods change in place.
 */
using System;
using System.Drawing;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.BrepOperations {
  /// <summary>
  /// class IwQuadTessOnSculptedMesh
  /// extension of IwQuadTessellatorCommon
  /// </summary>
  public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon {
    /// <summary>
    /// Returns a sum of turning angles in degrees, not a length. The polyline runs from a, through
    /// the mesh-snapped samples that were found, to b. Samples that fail to snap are dropped, so
    /// the polyline has 2 to 5 points. With only a and b the loop below never runs and the result
    /// is 0; if every sample lands on the chord, each angle is 0 as well.
    /// </summary>
    private double CalculateCurveLength(IwVector3d a, IwVector3d b) {
      double dist = a.DistanceBetween(b);
      // The path is sampled at the quarter, half and three-quarter points of the chord. Each
      // sample is snapped by GetClosestPointOnMesh, searching within twice the chord length.
      double[] parts = new double[3] { 0.25, 0.5, 0.75 };
      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      points.Add(a);
      for (int i = 0; i < 3; i++) {
        IwVector3d guess = a + parts[i] * (b - a);
        IwVector3d result;
        if (GetClosestPointOnMesh(guess, dist * 2, PolyBrep.Tolerance, out result)) {
          points.Add(result);
        }
      }
      points.Add(b);

      double totalAngle = 0;
      for (int i = 2; i < points.Size; i++) {
        IwVector3d v1 = points[i - 1] - points[i - 2];
        IwVector3d v2 = points[i] - points[i - 1];
        // The threshold is 1e-24 on squared length, and because of the "or" a corner is skipped
        // only when both adjacent vectors are that short.
        if (v1.LengthSquared() > 1e-12 * 1e-12 || v2.LengthSquared() > 1e-12 * 1e-12) {
          totalAngle = totalAngle + v1.AngleBetweenInDegrees(v2);
        }
      }

      return totalAngle;
    }

    /// <summary>
    /// Pulls b back toward a until the turning angle from CalculateCurveLength is at most
    /// MaximumAngleDeg. The step shrinks to 90%, 80% … 20%, 10% of the chord, then 9% down to 1%.
    /// success becomes true once any shortening happened. Without shortening, b is returned
    /// unchanged and unsnapped. Otherwise pv's vertex size is set to the distance from a to the
    /// shortened point, and that point is snapped to the mesh.
    /// </summary>
    private IwVector3d CloseCurveLength(IwVector3d a, IwVector3d b, out bool success, IwPolyVertex pv = null) {
      success = false;
      IwVector3d result = b;

      // result starts as a + 1·W, which is b itself, so W still equals b - a after the
      // reassignment.
      IwVector3d W = b - a;
      double angle = 0.0;
      double index = 1.0;
      result = a + index * W;
      W = result - a;
      angle = CalculateCurveLength(a, result);
      double units = 100;
      if (MaximumAngleDeg > 1e-12) {
        while(angle > MaximumAngleDeg && units > 1) {
          if(units > 10.1) {
            units = units - 10;
          } else units--;
          success = true;
          result = a + ((units * W) / 100);
          angle = CalculateCurveLength(a, result);
        }
      }

      if(success == false) return b;
      double vertexShift = ((units * W) / 100).Length();
      if (pv != null) {
        SetVertexSize(pv, vertexShift);
      }

      return CloseCurveLength(result);
    }

    /// <summary>
    /// Returns true when some closest-point pair reported for the two segments lies strictly inside
    /// both segments and its d2 value is below a tenth of the longer of the two lengths. For an
    /// edge of length 2 and a segment of length 1, that limit is 0.2. The expanded bounding boxes
    /// reject far-apart pairs before the closest-point call.
    /// </summary>
    private bool SegmentExposesEdge(IwVector3d va, IwVector3d vb, IwPolyEdge edge) {
      IwExtent3d boxa = new IwExtent3d(edge.StartPoint); boxa.AddPoint3d(edge.EndPoint); boxa.ExpandRelative(0.2);
      IwExtent3d boxb = new IwExtent3d(va); boxb.AddPoint3d(vb); boxb.ExpandRelative(0.2);
      if (boxa.AreDisjoint(boxb)) return false;
      double[] t1 = new double[4], t2 = new double[4];
      double[] d2 = new double[4];
      int found = 0;
      IwGeometryUtilities.SegmentSegmentClosestPoint(va, vb, edge.StartPoint, edge.EndPoint, edge.Tolerance,
                                                     out found, t1, t2, d2);
      if (found == 0) return false;
      for (int i = 0; i < found; i++) {
        double t1a = t1[i], t2a = t2[i];
        bool t1valid = false;
        // Parameters within 1e-12 of either end do not count, so segments that only meet at shared
        // endpoints are not reported.
        if (t1a > 1e-12 && t1a < 1.0 - 1e-12) t1valid = true;
        bool t2valid = false;
        if (t2a > 1e-12 && t2a < 1.0 - 1e-12) t2valid = true;
        double d2dist = d2[i];

        if (d2dist < Maximum3DEdgeLength / 5) {
          double l1 = edge.Length(), l2 = va.DistanceBetween(vb), maxToleratedDist = Math.Max(l1 / 10, l2 / 10);
          if (d2dist < maxToleratedDist && t1valid && t2valid) return true;
        }

        if (t1valid && t2valid) {
          IwVector3d p1 = edge.Evaluate(t1[i]);
          IwVector3d p2 = va + t2[i] * (vb - va);
          bool success;
          IwVector3d p1c;
          Mesh.ClosestPoint(va, 0.000000000001, out success, out p1c);
          IwVector3d p2c;
          Mesh.ClosestPoint(vb, 0.000000000001, out success, out p2c);


          double l1 = edge.Length(), l2 = va.DistanceBetween(vb), maxToleratedDist = Math.Max(l1 / 10, l2 / 10);
          double d1d2dist = p1c.DistanceBetween(p2c);
          if (d2dist < maxToleratedDist) return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Reports a hit on the first edge that SegmentExposesEdge flags; an empty array gives false.
    /// </summary>
    private bool SegmentExposesBrepEdges(IwVector3d va, IwVector3d vb, IwTArray<IwPolyEdge> edges) {
      for (int i = 0; i < edges.Size; i++)
        if (SegmentExposesEdge(va, vb, edges[i]) == true) return true;
      return false;
    }

    /// <summary>
    /// Check whether e2 is reached within the given number of steps around the loop from e1
    /// </summary>
    private bool SharedInCommonLoops(IwPolyEdge e1, IwPolyEdge e2,int length, bool ccw) {
      bool shared = false;

      IwPolyEdge temp= e1;
      if (ccw) {
        // The first step (i == 0) is excluded, so the immediate neighbour never counts; with
        // length 4 only the edges 2, 3 and 4 steps away can match.
        for (int i = 0; i < length; ++i) {
          temp = temp.CCWPolyEdge;
          if (i != 0 && temp == e2) { shared = true; break; }
        }
      }
      else {
        for (int i = 0; i < length; i++) {
          temp = temp.CWPolyEdge;
          if (i != 0 && temp == e2) { shared = true; break; }
        }
      }
      
      return shared;
    }

    /// <summary>
    /// Tries to close one quad at the node's front edge edgePP. Error means the local angle or
    /// geometry rules it out. Success covers the shortcut joins, the face split and the new-vertex
    /// construction. finalQuad and pavedSuccessfully are set only on the face-split path, or by the
    /// re-run through the recursive call.
    /// </summary>
    private IwStatus Create3DSolidQuad(IwPavingNode node, double minimumLength, bool defaultToThree, out IwPolyFace finalQuad, out bool pavedSuccessfully) {
      DisplayNodesLight();
      pavedSuccessfully = false;
      finalQuad = null;

      // start edge is PP
      IwPolyEdge edgePP = node.PolyEdge;
      // edgeP is the previous edge
      IwPolyEdge edgeP = edgePP.CWPolyEdge;
      // get previous start vertex
      IwPolyVertex V1 = edgeP.CWPolyEdge.StartVertex;
      // V1 is the start of the edge two clockwise steps before edgePP, and V2 the start of the
      // edge three steps before.
      IwPolyVertex V2 = edgeP.CWPolyEdge.CWPolyEdge.StartVertex;

      // quick check on node angel for Acute and Obtuse localized triangle tuck
      double pangle = ComputeNodeAngle(edgeP);
      // The angle at edgeP sorts the cases. Above 180 fails. Above 135 the obtuse case can still
      // fail. Below 45, V1 is joined to the node start to tuck a sharp corner. Between 45 and 135,
      // V2 may be joined to it. Cases that neither return nor fail fall through to the general
      // construction.
      if(pangle > 180 ) {
        return IwStatus.Error;
      } else if(pangle > 135) { // Obtuse angle
        if(ComputeNodeAngle(edgePP) < pangle) {
          return IwStatus.Error;
        }
        double d1 = edgeP.Length();
        double d2 = edgePP.StartPoint.DistanceBetween(V1.Point);

        // The obtuse case proceeds only when edgeP is no longer than Minimum3DEdgeLength and V1 is
        // within Maximum3DEdgeLength of the node start.
        if (d1 > Minimum3DEdgeLength || d2 > Maximum3DEdgeLength) return IwStatus.Error;
      } else if(pangle < 45) {
        double d1 = edgePP.StartPoint.DistanceBetween(V1.Point);
        double d2 = edgePP.StartPoint.DistanceBetween(V2.Point);
        if (d1 < d2) {
          if (d1 < Maximum3DEdgeLength) {
            // If V2 is edgePP's own end vertex, the new edge would join edgePP's two endpoints.
            if (V2 == edgePP.EndVertex) return IwStatus.Error;

              IwPolyEdge neworientededge;
              IwPolyFace newoutputface;
              // The split fails when an edge already joins the two vertices. The side with at most
              // four edges is then registered as a quad and its radial as a top edge.
              var r = PoofNeighborEdgeOnSameVertex(edgePP.PolyFace, V1, edgePP.StartVertex, out neworientededge, out newoutputface, false);
              if (neworientededge != null || newoutputface != null) {
                neworientededge = Get4SideLoop(neworientededge);

                AddQuadLoop(neworientededge.PolyLoop);
                AddTopEdge(neworientededge.Radial, false);
                return IwStatus.Success;
              }
          }
        }
      } else {
        if (edgePP.StartPoint.DistanceBetween(V2.Point) < Maximum3DEdgeLength) {
          double pangle2 = ComputeNodeAngle(edgeP.CWPolyEdge);

          // Example: angles 90 and 120 sum to 210, below 225, so V2 is joined; 100 and 130 sum to
          // 230, so they fall through.
          if (pangle2 < 135 && pangle+pangle2<225) {
            if (NotCloseProximity(V2.Point, edgePP.StartPoint)) {
              if (V2 == edgePP.EndVertex) return IwStatus.Error;

              IwPolyEdge neworientededge;
              IwPolyFace newoutputface;

              var r = PoofNeighborEdgeOnSameVertex(edgePP.PolyFace, V2, edgePP.StartVertex, out neworientededge, out newoutputface, false);
              if (neworientededge != null || newoutputface != null) {
                neworientededge = Get4SideLoop(neworientededge);
                if(neworientededge!=null) {
                  AddQuadLoop(neworientededge.PolyLoop);
                  AddTopEdge(neworientededge.Radial, false);
                }
              return IwStatus.Success;
              }
            }
          }
        }
      }

      // Re-derives the neighbour edges from edgePP for the general construction; P2 is the node's
      // start point.
      edgeP = edgePP.CWPolyEdge; // P contains the proposed edge/vertex
      V1 = edgeP.CWPolyEdge.StartVertex;
      V2 = edgeP.CWPolyEdge.CWPolyEdge.StartVertex;

      IwVector3d P2 = edgePP.StartPoint;
      IwVector3d P1 = edgeP.StartPoint;

      IwVector3d C1 = edgePP.EndPoint;

      // check to see if edgeP is overlapping second edge from pp
      edgeP.DropPoint(V1.Point, out double t1, out double l1);

      // When the l1 from DropPoint is below the current vertex size, the size shrinks. Below 60°
      // it becomes l1. Otherwise it becomes min(size, max(1.5·l1, Minimum3DEdgeLength)). Example:
      // size 1.0, l1 0.4, minimum 0.5 gives min(1.0, 0.6) = 0.6.
      double minl = GetVertexSize(node.PolyEdge.StartVertex);
      if (l1 < minl) {
        if(pangle < 60) {
          SetVertexSize(node.PolyEdge.StartVertex, l1);
        } else {
          SetVertexSize(node.PolyEdge.StartVertex, Math.Min(minl, Math.Max(l1 * 1.5, Minimum3DEdgeLength)));
        }
      }      

      IwPolyEdge edgePD = edgeP.CWPolyEdge;
      // minl still holds the size read before the adjustment above, so when that was below
      // Minimum3DEdgeLength the vertex size ends at Minimum3DEdgeLength.
      if (minl < Minimum3DEdgeLength) {
        minl = Minimum3DEdgeLength;
        SetVertexSize(node.PolyEdge.StartVertex, minl);
      }


      // edgeL is the line edge from the vertex ... center of quad
      IwPolyEdge edgeL = edgeP.CWPolyEdge;

      double length = edgeL.Length();
      IwVector3d lCenter = IwVector3d.Zero;
      IwVector3d vector = IwVector3d.Zero;
      IwVector3d ccVector = edgeL.CWVector;
      // limit iteration to 10, if we need more, we should change the algorithm
      for (int q = 0; q < 10; q++) {
        // A candidate centre P2 + offset is accepted when it is not behind edgeP's CCWVector as
        // seen from edgeL's start, and the offset does not run against edgeL's CWVector.
        vector = ComputeNodeOffsetVector(node, minimumLength, null);
        lCenter = P2 + vector;

        if (!(edgeP.CCWVector.Dot(lCenter - edgeL.StartPoint) < 0) && !(ccVector.Dot(vector) < 0))break;

        // On the first rejection the fallback is edgeL's start moved by half of edgeP's CCWVector,
        // snapped to the mesh. If that point is close to the node start, the node steps back one
        // edge and recurses with length 0.5 and defaultToThree. Its PolyEdge and angle are then
        // restored and this method re-runs, unless the original edge has become a wire.
        if (q == 0) {
          IwVector3d midp = (edgeP.CCWVector);
          IwVector3d cdist = CloseCurveLength(edgeL.StartPoint + midp * 0.5);
          if(!NotCloseProximity(cdist,node.PolyEdge.StartPoint)) {  
            // this moves node.PolyEdge inward
            var pe= node.PolyEdge;// maintain original edge pointer
            node.PolyEdge = node.PolyEdge.CWPolyEdge;
            double pangle3 = node.AngleAtStartDeg;
            node.AngleAtStartDeg = ComputeNodeAngle(node);
            IwStatus ops = Create3DSolidQuad(node, 0.5, true, out IwPolyFace _, out bool quad);
            if(ops == IwStatus.Error) return IwStatus.Error;

            if(pe.IsWire()) return ops;
            //reset to original
            node.PolyEdge = pe;
            node.AngleAtStartDeg = pangle3;
            return Create3DSolidQuad(node, minimumLength, defaultToThree, out finalQuad, out pavedSuccessfully);
          } else {
            lCenter = cdist;
            vector = lCenter - P2;
            break;
          }
        }

        minimumLength = 0.9 * minimumLength;
      }

      // A zero-length offset (squared length below 1e-24) leaves no direction to build along.
      if (vector.LengthSquared() < 1e-12 * 1e-12) return IwStatus.Error;


      //Check for TearDrop at center
      if (V1.Point.DistanceBetween(lCenter) < (edgeP.Length() / 4)) {
        // When V1 is within a quarter of edgeP's length of the centre, the offset is halved and
        // re-snapped; with edgeP of length 2, V1 closer than 0.5 triggers this.
        vector = 1 / 2.0 * vector;
        lCenter = CloseCurveLength(P2 + vector);
      }

      // projecting upcoming edge generated from arc along center vector
      IwGeometryUtilities.SegmentPointDistance(edgePD.StartPoint, edgePD.EndPoint, lCenter, out double dist, out double segParam);
      // A centre within a third of Minimum3DEdgeLength of edgePD is moved to edgePD's start plus a
      // third of edgeP's CCWVector, snapped to the mesh.
      if (dist < Minimum3DEdgeLength / 3) {
        IwVector3d adjustC = edgeP.CCWVector;
        adjustC = adjustC / 3;
        lCenter = CloseCurveLength(edgePD.StartPoint + adjustC);
      }

      // The same move applies when edgePD's start lies that close to the segment from the node
      // start to the centre.
      IwGeometryUtilities.SegmentPointDistance(node.PolyEdge.StartPoint, lCenter, edgePD.StartPoint, out dist, out segParam);
      if (dist < Minimum3DEdgeLength / 3) {
        IwVector3d adjustC = edgeP.CCWVector;
        adjustC = adjustC / 3;
        lCenter = CloseCurveLength(edgePD.StartPoint + adjustC);
      }
      // The tolerance is a quarter of the shorter of edgePD and the offset; lengths 2 and 1 give
      // 0.25. If P2→centre misses edgePD, the next edge clockwise is tested.
      double valid = 0.25 * Math.Min(edgePD.Length(), vector.Length());
      IwTArray<IwVector3d> intersect = new IwTArray<IwVector3d>();
      IwGeometryUtilities.SegmentSegmentIntersect(edgePD.StartPoint, edgePD.EndPoint, P2, lCenter, valid, intersect);
      if (intersect.Size == 0) {
        IwPolyEdge edgePL = edgePD.CWPolyEdge;
        IwGeometryUtilities.SegmentSegmentIntersect(edgePL.StartPoint, edgePL.EndPoint, P2, lCenter, valid, intersect);
      }
      
      // When the path to the centre crosses the front, V2 is joined straight to the node start
      // instead, but only if the angle at edgeL is between 10 and 170 degrees.
      if (intersect.Size >= 1) {
        var orientededge = edgeL;
        double angforedge = ComputeNodeAngle(orientededge);
        if(angforedge<170 && angforedge>10) {
          IwPolyEdge neworientededge = null;
          IwPolyFace newoutputface = null;
          if (V2 == edgePP.EndVertex) return IwStatus.Error;

          var r=PoofNeighborEdgeOnSameVertex(edgePP.PolyFace, V2, edgePP.StartVertex, out neworientededge, out newoutputface, false);
          if (neworientededge == null || newoutputface == null) return IwStatus.Error;

          neworientededge = Get4SideLoop(neworientededge);
          AddQuadLoop(neworientededge.PolyLoop);
          AddTopEdge(neworientededge.Radial, false);

          return IwStatus.Success;
        }
      }

      // check to see if the vector path within PP is within its body and not the adjacent face
      IwTArray<IwVector3d> pointArry = IwVector3d.Bin.RecycleArray();
      IwTArray<IwPolyEdge> edgeArry = IwPolyEdge.Bin.RecycleArray();
      IwPolyFace checkFace = edgePP.PolyFace;
      // The segment starts 1e-6 of the offset past P2 so that P2 itself is not reported as a hit.
      checkFace.IntersectSegment(P2 + 0.000001 * vector, lCenter, edgePP.Tolerance, pointArry, edgeArry, null);
      if (pointArry.Size > 0) {
        IwPolyEdge intersectedge = edgeArry.FirstElement;
        // A hit edge counts only if it lies 2 to 4 steps from edgePP in either direction around
        // the loop.
        bool crosscheck = SharedInCommonLoops(edgePP, intersectedge,4,true);
        if (!crosscheck) {
          crosscheck = SharedInCommonLoops(edgePP, intersectedge, 4, false);
        }
        if (crosscheck) {
          IwPolyVertex platev = intersectedge.StartVertex; // for edgevertex injection into PP face if angle coorelates correctly
          IwVector3d pt1 = intersectedge.StartPoint - P2;
          IwVector3d pt2 = intersectedge.EndPoint - P2;
          IwVector3d cvector = edgePP.CCWVector;
          IwVector3d dovector = edgePP.CWPolyEdge.CWVector;

          double vecangp = CalculateSpliceAngle(edgePP, cvector, dovector);

          double ai1 = CalculateSpliceAngle(edgePP, cvector, pt1);
          double ai2 = CalculateSpliceAngle(edgePP, cvector, pt2);

          // Each ratio equals 1 when an endpoint's splice angle is half of vecangp. Example:
          // vecangp 90, ai1 30 gives 0.5, and ai2 60 gives 2.0. The ratio 0.5 is not further from
          // 1 than 2.0, so the start vertex is kept.
          if (vecangp > ai1 && vecangp > ai2) {
            // we assume the point closest to 0 or 1 is larger then it would be mathematically
            double mpt0 = ai1 / (vecangp - ai1);
            double mpt1 = ai2 / (vecangp - ai2);

            if (Math.Abs(1 - mpt0) > Math.Abs(1 - mpt1)) {
              platev = intersectedge.EndVertex;
            }

            IwPolyEdge resultedge;
            IwPolyFace resultface;
            bool rf=PoofNeighborEdgeOnSameVertex(checkFace, edgePP.StartVertex,platev , out resultedge, out resultface, false);
            if (resultface != null) {
              // When both faces have at least 10 edges and either has several loops, the new edge
              // is removed and the split is retried with the vertices swapped. If that also
              // matches, the edge is removed again and resultface is cleared, so no quad is
              // reported.
              if (checkFace.GetNumberOfPolyEdges() >= 10 && resultface.GetNumberOfPolyEdges() >= 10 &&
                  (checkFace.GetNumberOfLoops() > 1 || resultface.GetNumberOfLoops() > 1)) {
                bool kill;
                IwPolyFace newPF;
                kill = checkFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(resultedge, true, checkFace.GetNormal(), null,out newPF, false);
                checkFace = newPF;
                rf = PoofNeighborEdgeOnSameVertex(checkFace, platev, edgePP.StartVertex, out resultedge, out resultface, false);
                if (checkFace.GetNumberOfPolyEdges() >= 10 && resultface.GetNumberOfPolyEdges() >= 10 &&
                    (checkFace.GetNumberOfLoops() > 1 || resultface.GetNumberOfLoops() > 1)) {
                  bool kill2;
                  IwPolyFace newPF2;
                  kill2 = checkFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(resultedge, true, checkFace.GetNormal(), null, out newPF2, false);
                  checkFace = newPF;
                  resultface = null;
                }
              }
            }
            IwPolyFace newCreatedFace = resultface;

            // The face with more edges becomes finalQuad; a tie goes to checkFace. The other face
            // is registered with AddQuad only when it has exactly 4 edges; otherwise
            // pavedSuccessfully is set.
            if (resultface != null) {
              int rl = resultface.GetNumberOfPolyEdges();
              int cl = checkFace.GetNumberOfPolyEdges();
              if (rl > cl) {
                finalQuad = resultface;
                newCreatedFace = checkFace;
              } else {
                finalQuad = checkFace;
                newCreatedFace = resultface;
              }
              if (newCreatedFace.GetNumberOfPolyEdges() == 4) {
                AddQuad(newCreatedFace);
              } else pavedSuccessfully = true;
              DisplayNodesLight();
              return IwStatus.Success;
            }
          }
        }
      }

      P2 = CloseCurveLength(P2);

      // The centre is pulled toward P2 under the angle limit, which also sets the node start's
      // vertex size to the step length. A shortened point is snapped once more.
      IwVector3d cPoint = CloseCurveLength(P2, lCenter, out bool closetemp, node.PolyEdge.StartVertex);
      if (closetemp == true) cPoint = CloseCurveLength(cPoint);

      IwVector3d remote = P2 - cPoint;

      //Check is cPoint is directionally off / Going in curcut
      IwVector3d get2tor = edgeL.CCWVector;
      IwVector3d cwVec = cPoint - edgeL.StartPoint;
      double size1 = cwVec.Length();
      double size2 = edgePP.CWPolyEdge.Length();
      // A point within 30° of edgeL's CCWVector is replaced by edgeL's start plus half of edgePP's
      // previous edge's CCWVector, snapped.
      if (get2tor.AngleBetweenInDegrees(cwVec) < 30) {
        cPoint = CloseCurveLength(edgeL.StartPoint + 0.5 * edgePP.CWPolyEdge.CCWVector);
      }
      double checkDistance = cPoint.DistanceBetween(V1.Point);
      IwPolyEdge Ocw1 = edgePP.CCWPolyEdge.CCWPolyEdge;
      IwVector3d checkon = Ocw1.EndPoint;
      if (checkon.DistanceBetween(cPoint) < Average3DEdgeLength) {
        IwPolyVertex CW2 = edgePP.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.EndVertex;
      }

      if (!NotCloseProximity(cPoint, edgePP.StartPoint)) {
        // This only raises an assertion message; construction continues.
        IwAssert.Message("check");
      }

      // Make Loop and new Center vertex
      edgePP.PolyFace.MakeSingleVertexLoop(cPoint, edgePP.Tolerance, out IwPolyVertex poof3, out IwPolyEdge poofedge,
                                           out IwPolyLoop poofloop);
      // poof3 is created as a single-vertex loop inside edgePP's face, and AddTriangleOnEdge ties
      // it to edgePP; the edge it returns becomes the connecting edge.
      AddTriangleOnEdge(poof3, edgePP, out IwPolyEdge swinging);
      poofedge = swinging;
      if (V1.Point.DistanceBetween(cPoint) < 1e-12) {
        // A vertex landing on V1 is nudged by 1e-11 times the offset and re-snapped.
        cPoint = CloseCurveLength(cPoint + vector * 1e-12 * 10);
        poof3.Point = cPoint;
      }
      IwPolyEdge quadEdge = null;
      IwPolyFace quadFace = null;
      if (defaultToThree) {
        // A point close to V1 is replaced by the first of the points at one third, one half and
        // two thirds of the way from it toward V1 that is clear of both the node start and V1. If
        // none is clear, the midpoint is used.
        if (!NotCloseProximity(cPoint, V1.Point)) {
          IwVector3d testtor = CloseCurveLength((2 * cPoint + V1.Point) / 3);
          bool inward = NotCloseProximity(testtor, edgePP.StartPoint) && NotCloseProximity(testtor, V1.Point);
          if (!inward) {
            testtor = CloseCurveLength((cPoint + V1.Point) / 2);
            inward = NotCloseProximity(testtor, edgePP.StartPoint) && NotCloseProximity(testtor, V1.Point);
          }
          if (!inward) {
            testtor = CloseCurveLength((cPoint + 2 * V1.Point) / 3);
            inward = NotCloseProximity(testtor, edgePP.StartPoint) && NotCloseProximity(testtor, V1.Point);
          }
          if (!inward) {
            IwAssert.Message("no inward named point found");
            testtor = CloseCurveLength((cPoint + V1.Point) / 2);
          }
          cPoint = testtor;
          poof3.Point = testtor;
        }
        // A face already down to four edges or fewer returns here, before poof3 is registered.
        if (edgePP.PolyFace.GetNumberOfPolyEdges() <= 4) {
          return IwStatus.Success;
        }

        bool ptri=PoofNeighborEdgeOnSameVertex(edgePP.PolyFace, V1, poof3,
                                out quadEdge, out quadFace, false);
      }

      // this edge goes to the side faces of poof3's edge tied in with poofedge to form the quad loop
      node.ConnectingPolyEdge = poofedge;
      // Records poofedge as the node's connecting edge and registers poof3 at the current pave
      // level.
      AddVertex(poof3, CurrentPaveLevel, null);

      quadEdge = Get4SideLoop(quadEdge);
      // Without defaultToThree, quadEdge stays null, so no quad is registered here.
      if (defaultToThree && quadEdge != null) {
        AddQuadLoop(quadEdge.PolyLoop);
        AddTopEdge(quadEdge.Radial, false);
      }

      DisplayNodesLight();
      return IwStatus.Success;
    }

    private IwVector3d CloseCurveLength(IwVector3d a) {
      // Snaps to the mesh within PolyBrep.Tolerance; a failed lookup raises IwAssert.Fails but b
      // is still returned.
      Mesh.ClosestPoint(a,PolyBrep.Tolerance,out bool closeisfive, out IwVector3d b);
      if(!closeisfive) IwAssert.Fails();
      return b;
    }

    /// <summary>
    /// Returns a if its loop has at most four edges, else its radial if that loop does. A null
    /// input gives null, and failing both asserts and gives null.
    /// </summary>
    private IwPolyEdge Get4SideLoop(IwPolyEdge a) {
      if(a == null)return null;
      int pep1 = a.PolyLoop.GetNumberOfPolyEdges();
      int pep2 = a.Radial.PolyLoop.GetNumberOfPolyEdges();
      if(pep1 <= 4)return a;
      if(pep2 <= 4)return a.Radial;
      IwAssert.Fails();
      return null;
    }

    private bool IntersectsInVolume(IwPolyEdge e1, IwPolyEdge e2) {
      // The tolerance is 3% of the shorter edge; lengths 2 and 1 give 0.03.
      double tolerance = Math.Min(e1.Length(), e2.Length()) * 0.03;
      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      IwGeometryUtilities.SegmentSegmentIntersect(e1.StartPoint, e1.EndPoint, e2.StartPoint, e2.EndPoint, tolerance,
                                                  points);
      if (points.Size > 0) return true;
      return false;
    }

    /// <summary>
    /// Takes the four corner products formed by IwVector3d's * operator and requires all six
    /// pairwise dot products to be non-negative. The shared negation cancels in each product. A dot
    /// product of zero passes.
    /// </summary>
    private bool ConvexTestOfCuadrilaterial(IwVector3d A, IwVector3d B, IwVector3d C, IwVector3d D) {
      // not true convex test but one thats works in most cases

      IwVector3d V = B - A;
      IwVector3d W = C - B;
      IwVector3d X = D - C;
      IwVector3d Z = A - D;

      IwVector3d VW = -V * W;
      IwVector3d WX = -W * X;
      IwVector3d XZ = -X * Z;
      IwVector3d ZV = -Z * V;

      if(VW.Dot(XZ) < 0) return false;

      if(WX.Dot(ZV) < 0)return false;

      if(VW.Dot(WX) < 0)return false;

      if(WX.Dot(XZ) < 0)return false;

      if(XZ.Dot(ZV) < 0) return false;
      if(ZV.Dot(VW) < 0) return false;
      return true;
    }

    /// <summary>
    /// Returns false at once if any edge already joins the two vertices. A non-manifold split is
    /// tried first, then the face's own check when nonplanar is false. With nonplanar, a non-convex
    /// quad is rejected. Exceptions in that block are swallowed and leave possible as it stood. The
    /// result is true only when MakeManifoldEdgeAdvanced yields an edge.
    /// </summary>
    private bool PoofNeighborEdgeOnSameVertex(IwPolyFace face, IwPolyVertex vStart, IwPolyVertex vEnd, out IwPolyEdge e,
                                              out IwPolyFace f, bool nonplanar = false) {
      e = null;
      f = null;

      IwTArray<IwPolyEdge> edgesBetween = new IwTArray<IwPolyEdge>();
      vStart.FindPolyEdgesBetween(vEnd, edgesBetween);
      if (edgesBetween.Size > 0) return false;

      IwPolyEdge poolpe1 = null;
      IwPolyEdge poolpe2 = null;
      bool possible = false;            
      try {
        possible = CanMakeManifoldNonPlanar(vStart, vEnd, out poolpe1, out poolpe2);
        if (!possible && !nonplanar)
          possible = face.CanMakeManifoldEdgeNonPlanar(vStart, vEnd, out poolpe1, out poolpe2);
        if (nonplanar && possible) {
          // Check to see if acceptable face?
          if(!ConvexTestOfCuadrilaterial(poolpe1.StartPoint, poolpe1.EndPoint, poolpe1.CCWPolyEdge.EndPoint,
                                      poolpe1.CCWPolyEdge.CCWPolyEdge.EndPoint)) {
            return false;
          }
        }
      }
      catch {
      }

      if (possible) {
        face.MakeManifoldEdgeAdvanced(face.PolyBrep, poolpe1, poolpe2, false, true, true, out e, out _, out f,
                                      false);
        if (e != null) return true;
      }
      else {
        return false;
      }

      return false;
    }

    private bool PoofSplitNeighborEdgeOnSameVertex(IwPolyEdge edge, IwPolyFace face, IwPolyVertex varHead, IwPolyVertex varTail,
                                                   out IwPolyEdge neworientededge, out IwPolyEdge splitEdge, out bool split) {
      split = false;
      neworientededge = null;
      splitEdge = null;

      IwPolyFace neighborFace;
      IwVector3d midPoint;
      IwPolyEdge newEdge;
      IwPolyVertex newVertex;
      // Coincident vertices (closer than 1e-12) and faces of four or fewer edges are rejected.
      if (varHead.Point.DistanceBetween(varTail.Point) < 1e-12) return false;

      if (face.GetNumberOfPolyEdges() <= 4) return false;

      if (!PoofNeighborEdgeOnSameVertex(face, varHead, varTail, out neworientededge, out neighborFace, false))
        return false;

      midPoint = (neworientededge.StartPoint + neworientededge.EndPoint) / 2;
      // The new edge is split at its midpoint. If it lies on neighborFace, both it and the split
      // piece are flipped to their radials before the four-sided side is registered.
      edge.PolyBrep.MakeVertexSplitPolyEdge(neworientededge, midPoint, out newEdge, out newVertex);
      if (newEdge == null) {
        IwAssert.Fails();
        return false;
      }

      splitEdge = newEdge;
      if (neworientededge.PolyFace == neighborFace) {
        neworientededge = neworientededge.Radial;
        splitEdge = splitEdge.Radial;
      }

      neworientededge = Get4SideLoop(neworientededge);
      if (neworientededge == null) {
        IwAssert.Fails();
        return false;
      }

      AddQuadLoop(neworientededge.PolyLoop);
      AddTopEdge(neworientededge.Radial, false);
      return true;
    }

    /// <summary>
    /// Guards: each of the two angles at most 180, their sum at most 270 (150 and 130 give 280,
    /// rejected), and a loop of more than four edges. If the neighbours' outer ends lie within a
    /// tenth of the shorter neighbour, they are merged first. If the neighbours cross, the call
    /// fails. Otherwise the face is split between varHead and varTail. The result is true even when
    /// no four-sided side is found.
    /// </summary>
    private bool PoofNeighborEdgeOnSameVertex(IwPolyEdge edge, IwPolyFace face, IwPolyVertex varHead, IwPolyVertex varTail,
                                            out IwPolyEdge neworientededge, out bool pavedSuccessfully) {
      DisplayNodesLight();

      pavedSuccessfully = false;
      neworientededge = null;


      // lets chuck the hippo if the angles are too obtuse ABORT
      double patt = ComputeNodeAngle(edge);
      IwPolyEdge edgepn = edge.CCWPolyEdge;

      double pattn = ComputeNodeAngle(edgepn);
      IwPolyEdge edgecn = edge.CWPolyEdge;
      if (patt > 180 || pattn > 180) return false;
      if (patt + pattn > 270) return false;

      if (edge.PolyLoop.GetNumberOfPolyEdges() <= 4) return false;

      double validdistance = Math.Min(edgecn.Length(), edgepn.Length())*0.1;

      IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
      // Identical end vertices of the two neighbours mean the loop closes around this edge.
      if (edgecn.StartVertex == edgepn.EndVertex) return false;

      IwPolyFace neighborFace;
      IwVector3d pt1 = edgecn.StartPoint;     
      if(pt1.DistanceBetween(edgepn.EndPoint)< validdistance) {
        IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
        CombineVerticesSimply(edgecn, edgepn.CCWPolyEdge, faces);
        AddQuadLoop(edgecn.PolyLoop);
      } else {
        IwGeometryUtilities.SegmentSegmentIntersect(edgecn.StartPoint, edgecn.EndPoint, edgepn.StartPoint, edgepn.EndPoint,
                                                    validdistance, points);
        if (points.Size > 0) return false;
      }

      
      if (face.GetNumberOfPolyEdges() <= 4) return false;

      if (!PoofNeighborEdgeOnSameVertex(face, varHead, varTail, out neworientededge, out neighborFace, false))
        return false;

        if (neworientededge.PolyFace == neighborFace) neworientededge = neworientededge.Radial;

      neworientededge = Get4SideLoop(neworientededge);
      if(neworientededge != null) {
        AddQuadLoop(neworientededge.PolyLoop);
        AddTopEdge(neworientededge.Radial, true);

        DisplayNodesLight();
      }

      return true;
    }
  }
}
