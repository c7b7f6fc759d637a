/*
 * Grows a quad mesh inward from a face boundary, one boundary node or node pair at a time. For
 * each step the code either closes off a short stretch of boundary with a single new edge, splits
 * the face toward an edge it would cross, or places a new interior vertex and stitches it to the
 * boundary. ConnectVertices performs every edge insertion. GetQuadSideEdge then picks the
 * half-edge whose loop has at most four edges, so AddQuadLoop and AddTopEdge can register the
 * finished quad and its opposite side for the next row.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
  public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
  {
    /// <summary>
    /// Advances one node: first tries cheap closures, then computes an offset point, then falls
    /// back to a face split or a new vertex. On Success, largerFace is set only by the split path,
    /// and faceNotQuad reports that the smaller split piece has more than four edges.
    /// </summary>
    private IwStatus OffsetColumnNode(IwPavingNode node,
      double offsetLength,
      bool connectNeighbour,
      out IwPolyFace largerFace,
      out bool faceNotQuad)
    {
      // The out values are cleared first because every early Error or closure return leaves them
      // untouched.
      faceNotQuad = false;
      largerFace = null;
      IwPolyEdge nodeEdge = node.PolyEdge;
      IwPolyEdge nextEdge = nodeEdge.CWPolyEdge;
      IwPolyVertex nearVertex = nextEdge.CWPolyEdge.StartVertex;
      IwPolyVertex farVertex = nextEdge.CWPolyEdge.CWPolyEdge.StartVertex;
      double nextAngle = this.ComputeEdgeAngleDeg(nextEdge);
      // Closes the two-edge stretch ahead when the far vertex is within reach and the two corner
      // angles are not too open. For example, 120 + 140 = 260 stays under the 270 limit.
      if (nodeEdge.StartPoint.DistanceBetween(farVertex.Point) < this.Maximum3DEdgeLength && this.ComputeEdgeAngleDeg(nextEdge.CWPolyEdge) + nextAngle < 270.0)
      {
        IwPolyEdge closingEdge;
        IwPolyFace closingFace;
        this.ConnectVertices(nodeEdge.PolyFace, farVertex, nodeEdge.StartVertex, out closingEdge, out closingFace);
        if (closingEdge != null || closingFace != null)
        {
          closingEdge = this.GetQuadSideEdge(closingEdge);
          this.AddQuadLoop(closingEdge.PolyLoop);
          this.AddTopEdge(closingEdge.Radial);
          return IwStatus.Success;
        }
      }
      // A reflex corner at the next edge cannot be offset from this node.
      if (nextAngle > 180.0)
        return IwStatus.Error;
      // Corners between 150 and 180 degrees are accepted only when the next edge is shorter than
      // the minimum length, the near vertex lies within the maximum length, and this node's own
      // angle is at least as large.
      if (nextAngle > 150.0)
      {
        if (this.ComputeEdgeAngleDeg(nodeEdge) < nextAngle)
          return IwStatus.Error;
        double nextLength = nextEdge.Length();
        if (nextLength > this.Minimum3DEdgeLength || nodeEdge.StartPoint.DistanceBetween(nearVertex.Point) > this.Maximum3DEdgeLength)
          return IwStatus.Error;
      }
      // For a sharp corner under 45 degrees, cutting straight to the near vertex is preferred when
      // it is nearer than the far vertex and short enough.
      if (nextAngle < 45.0)
      {
        double nearDistance = nodeEdge.StartPoint.DistanceBetween(nearVertex.Point);
        double farDistance = nodeEdge.StartPoint.DistanceBetween(farVertex.Point);
        if (nearDistance < farDistance && nearDistance < this.Maximum3DEdgeLength)
        {
          IwPolyEdge closingEdge;
          IwPolyFace closingFace;
          this.ConnectVertices(nodeEdge.PolyFace, nearVertex, nodeEdge.StartVertex, out closingEdge, out closingFace);
          if (closingEdge != null || closingFace != null)
          {
            closingEdge = this.GetQuadSideEdge(closingEdge);
            this.AddQuadLoop(closingEdge.PolyLoop);
            this.AddTopEdge(closingEdge.Radial);
            return IwStatus.Success;
          }
        }
      }
      nextEdge = nodeEdge.CWPolyEdge;
      nearVertex = nextEdge.CWPolyEdge.StartVertex;
      farVertex = nextEdge.CWPolyEdge.CWPolyEdge.StartVertex;
      IwVector3d startPoint = nodeEdge.StartPoint;
      double dropDistance;
      // dropDistance is how far the near vertex lies from the next edge according to DropPoint. A
      // small value shrinks the size allowed at this node's vertex.
      nextEdge.DropPoint(nearVertex.Point, out double _, out dropDistance);
      double vertexSize = this.GetVertexSize(node.PolyEdge.StartVertex);
      if (dropDistance < vertexSize)
      {
        // Sharp corners take the drop distance directly. Otherwise the size becomes min(size,
        // max(1.5·drop, minimum)), so size 2, drop 1 and minimum 0.5 give 1.5.
        if (nextAngle < 60.0)
          this.SetVertexSize(node.PolyEdge.StartVertex, dropDistance);
        else
          this.SetVertexSize(node.PolyEdge.StartVertex, Math.Min(vertexSize, Math.Max(dropDistance * 1.5, this.Minimum3DEdgeLength)));
      }
      IwPolyEdge followingEdge = nextEdge.CWPolyEdge;
      // The check uses the size read before the shrink above, and raises it to the minimum edge
      // length if it is below that.
      if (vertexSize < this.Minimum3DEdgeLength)
      {
        vertexSize = this.Minimum3DEdgeLength;
        this.SetVertexSize(node.PolyEdge.StartVertex, vertexSize);
      }
      IwPolyEdge polyEdge = nextEdge.CWPolyEdge;
      double edgeLength = polyEdge.Length();
      double searchRadius = 1.5 * edgeLength;
      IwVector3d newPoint = IwVector3d.Zero;
      IwVector3d offset = IwVector3d.Zero;
      IwVector3d cwVector = polyEdge.CWVector;
      // The first direction is kept if the new point is not behind the following edge's start and
      // the offset does not oppose that edge. On a failure at index 0, the code always breaks or
      // returns, so in practice it never reaches a second pass.
      for (int index = 0; index < 10; ++index)
      {
        offset = this.GetPavingDirection(node, offsetLength);
        newPoint = startPoint + offset;
        if (!(nextEdge.CCWVector.Dot(newPoint - polyEdge.StartPoint) < 0.0) && !(cwVector.Dot(offset) < 0.0))
          break;
        if (index == 0)
        {
          IwVector3d midPoint = polyEdge.StartPoint + 0.5 * nextEdge.CCWVector;
          // When the fallback midpoint lies close to the node, a quad is inserted from the next
          // node instead. The node's edge and angle are then restored before the whole offset is
          // retried recursively.
          if (!this.NotCloseProximity(midPoint, node.PolyEdge.StartPoint))
          {
            IwPolyEdge originalEdge = node.PolyEdge;
            node.PolyEdge = originalEdge.CWPolyEdge;
            double angleAtStartDeg = node.AngleAtStartDeg;
            node.AngleAtStartDeg = this.ComputeNodeAngle(node);
            bool insertFailed;
            if (this.InsertQuadAtNode(node, 0.5, 2.0 / 3.0, out insertFailed) == IwStatus.Error)
              return IwStatus.Error;
            node.PolyEdge = originalEdge;
            node.AngleAtStartDeg = angleAtStartDeg;
            return this.OffsetColumnNode(node, offsetLength, connectNeighbour, out largerFace, out faceNotQuad);
          }
          newPoint = midPoint;
          offset = newPoint - startPoint;
          break;
        }
        offsetLength *= 0.9;
      }
      // A zero-length offset would put the new vertex on top of the node.
      if (offset.LengthSquared() < 1E-24)
        IwAssert.Fails();
      // The point is pulled back halfway if it lands within a quarter of the next edge's length of
      // the near vertex. For a next edge of length 4, a point 0.8 away is closer than 1, so it is
      // moved.
      if (nearVertex.Point.DistanceBetween(newPoint) < nextEdge.Length() / 4.0)
      {
        offset *= 0.5;
        newPoint = startPoint + offset;
      }
      double distance;
      IwGeometryUtilities.SegmentPointDistance(followingEdge.StartPoint, followingEdge.EndPoint, newPoint, out distance, out double _);
      // A point almost touching the following edge is moved to a third of the way along the next
      // edge's CCW vector from that edge's start.
      if (distance < this.Minimum3DEdgeLength / 3.0)
      {
        IwVector3d shift = nextEdge.CCWVector;
        shift /= 3.0;
        newPoint = followingEdge.StartPoint + shift;
      }
      // The same relocation applies when the following edge's start nearly touches the new offset
      // segment itself.
      IwGeometryUtilities.SegmentPointDistance(node.PolyEdge.StartPoint, newPoint, followingEdge.StartPoint, out distance, out double _);
      if (distance < this.Minimum3DEdgeLength / 3.0)
      {
        IwVector3d shift = nextEdge.CCWVector;
        shift /= 3.0;
        newPoint = followingEdge.StartPoint + shift;
      }
      // The intersection tolerance is one ten-thousandth of the shorter of the following edge and
      // the offset.
      double tolerance = Math.Min(followingEdge.Length(), offset.Length()) * 0.0001;
      IwTArray<IwVector3d> bag = new IwTArray<IwVector3d>();
      IwGeometryUtilities.SegmentSegmentIntersect(followingEdge.StartPoint, followingEdge.EndPoint, startPoint, newPoint, tolerance, bag);
      if (bag.Size == 0)
        IwGeometryUtilities.SegmentSegmentIntersect(followingEdge.CWPolyEdge.StartPoint, followingEdge.CWPolyEdge.EndPoint, startPoint, newPoint, tolerance, bag);
      // Two hits mean the offset segment overlaps the boundary edge instead of just crossing it.
      if (bag.Size >= 2)
      {
        IwAssert.Fails();
        return IwStatus.Error;
      }
      // A single crossing of the next boundary edges is handled by closing to the far vertex, but
      // only when that edge's angle is between 10 and 170 degrees.
      if (bag.Size == 1)
      {
        double edgeAngle = this.ComputeEdgeAngleDeg(polyEdge);
        if (edgeAngle < 170.0 && edgeAngle > 10.0)
        {
          IwPolyEdge closingEdge;
          IwPolyFace closingFace;
          this.ConnectVertices(nodeEdge.PolyFace, farVertex, nodeEdge.StartVertex, out closingEdge, out closingFace);
          if (closingEdge == null || closingFace == null)
            return IwStatus.Error;
          closingEdge = this.GetQuadSideEdge(closingEdge);
          this.AddQuadLoop(closingEdge.PolyLoop);
          this.AddTopEdge(closingEdge.Radial);
          return IwStatus.Success;
        }
        return IwStatus.Error;
      }
      IwPolyFace polyFace = nodeEdge.PolyFace;
      IwTArray<IwVector3d> location = IwVector3d.Bin.RecycleArray();
      IwTArray<IwPolyEdge> intersectedEdges = IwPolyEdge.Bin.RecycleArray();
      // The start is nudged 1e-6 of the offset inward so the segment does not report the node's
      // own vertex as a hit.
      polyFace.IntersectSegment(startPoint + 1E-06 * offset, newPoint, nodeEdge.Tolerance, location, intersectedEdges, null);
      if (location.Size > 0)
      {
        IwPolyEdge crossedEdge = intersectedEdges.FirstElement;
        // Splitting toward the crossed edge is allowed only if that edge is within four steps of
        // the node in either direction around the boundary.
        bool canConnect = this.IsEdgeWithinSteps(nodeEdge, crossedEdge, 4, true);
        if (!canConnect)
          canConnect = this.IsEdgeWithinSteps(nodeEdge, crossedEdge, 4, false);
        if (canConnect)
        {
          IwPolyVertex targetVertex = crossedEdge.StartVertex;
          IwVector3d toStart = crossedEdge.StartPoint - startPoint;
          IwVector3d toEnd = crossedEdge.EndPoint - startPoint;
          IwVector3d v1 = nodeEdge.CCWVector;
          IwVector3d v2 = nodeEdge.CWPolyEdge.CWVector;
          double cornerValue = this.PreventingAreaInside(nodeEdge, v1, v2);
          double startValue = this.PreventingAreaInside(nodeEdge, v1, toStart);
          double endValue = this.PreventingAreaInside(nodeEdge, v1, toEnd);
          // The split goes to whichever end of the crossed edge gives a PreventingAreaInside ratio
          // closer to 1. Both values must stay below the corner value so the ratios remain
          // positive and finite.
          if (cornerValue > startValue && cornerValue > endValue)
          {
            double startRatio = startValue / (cornerValue - startValue);
            double endRatio = endValue / (cornerValue - endValue);
            if (Math.Abs(1.0 - startRatio) > Math.Abs(1.0 - endRatio))
              targetVertex = crossedEdge.EndVertex;
            IwPolyEdge splitEdge;
            IwPolyFace splitFace;
            this.ConnectVertices(polyFace, nodeEdge.StartVertex, targetVertex, out splitEdge, out splitFace);
            // If both pieces have at least ten edges and either has more than one loop, the edge
            // is removed again and the connection is retried in reverse vertex order. A second
            // such result removes it for good and leaves splitFace null.
            if (splitFace != null && polyFace.GetNumberOfPolyEdges() >= 10 && splitFace.GetNumberOfPolyEdges() >= 10 && (polyFace.GetNumberOfLoops() > 1 || splitFace.GetNumberOfLoops() > 1))
            {
              IwPolyFace mergedFace;
              polyFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(splitEdge, true, polyFace.GetNormal(), null, out mergedFace, false);
              polyFace = mergedFace;
              this.ConnectVertices(polyFace, targetVertex, nodeEdge.StartVertex, out splitEdge, out splitFace);
              if (splitFace != null && polyFace.GetNumberOfPolyEdges() >= 10 && splitFace.GetNumberOfPolyEdges() >= 10 && (polyFace.GetNumberOfLoops() > 1 || splitFace.GetNumberOfLoops() > 1))
              {
                polyFace.PolyBrep.RemoveEdgeBetweenCoplanarFaces(splitEdge, true, polyFace.GetNormal(), null, out IwPolyFace _, false);
                splitFace = null;
              }
            }
            // If no split survives, control falls through to placing a new vertex.
            if (splitFace != null)
            {
              IwPolyFace smallerFace;
              if (splitFace.GetNumberOfPolyEdges() > polyFace.GetNumberOfPolyEdges())
              {
                largerFace = splitFace;
                smallerFace = polyFace;
              }
              else
              {
                largerFace = polyFace;
                smallerFace = splitFace;
              }
              // Only a four-edge smaller piece is registered as a quad. Any other size is reported
              // through faceNotQuad.
              if (smallerFace.GetNumberOfPolyEdges() == 4)
                this.AddQuad(smallerFace);
              else
                faceNotQuad = true;
              return IwStatus.Success;
            }
          }
        }
      }
      // startPoint is replaced by its projection onto the mesh, and both the step limit and the
      // new vertex are based on it.
      if (!this.GetClosestPointOnMesh(startPoint, searchRadius, nodeEdge.PolyBrep.Tolerance, out startPoint))
        return IwStatus.Error;
      bool projected;
      IwVector3d vertexPoint = this.LimitStepByAngle(startPoint, newPoint, out projected, node.PolyEdge.StartVertex);
      if (projected && !this.GetClosestPointOnMesh(vertexPoint, searchRadius, nodeEdge.PolyBrep.Tolerance, out vertexPoint))
        return IwStatus.Error;
      IwVector3d followingVector = followingEdge.CCWVector;
      IwVector3d toVertex = vertexPoint - followingEdge.StartPoint;
      // A point lying within 30 degrees of the following edge's direction would form a sliver. It
      // is moved to the middle of the next edge's CCW vector and projected again.
      if (followingVector.AngleBetweenInDegrees(toVertex) < 30.0)
      {
        vertexPoint = followingEdge.StartPoint + 0.5 * nodeEdge.CWPolyEdge.CCWVector;
        if (!this.GetClosestPointOnMesh(vertexPoint, searchRadius, nodeEdge.PolyBrep.Tolerance, out vertexPoint))
          return IwStatus.Error;
      }
      IwPolyVertex newVertex;
      IwPolyEdge newStartEdge;
      IwPolyLoop startLoop;
      nodeEdge.PolyFace.MakeSingleVertexLoop(vertexPoint, nodeEdge.Tolerance, out newVertex, out newStartEdge, out startLoop);
      IwPolyEdge connectingEdge;
      this.InsertSingleVertexLoop(newVertex, nodeEdge, out connectingEdge);
      // A new vertex that coincides with the near vertex is pushed 1e-11 of the offset away so the
      // two never share a position.
      if (nearVertex.Point.DistanceBetween(vertexPoint) < 1E-12)
      {
        vertexPoint += offset * 1E-12 * 10.0;
        newVertex.Point = vertexPoint;
      }
      IwPolyEdge sideEdge = null;
      IwPolyFace sideFace = null;
      // Without connectNeighbour the new vertex is only attached to the node. GetQuadSideEdge then
      // receives null and returns null, so no quad is registered.
      if (connectNeighbour)
        this.ConnectVertices(nodeEdge.PolyFace, nearVertex, newVertex, out sideEdge, out sideFace);
      node.ConnectingPolyEdge = connectingEdge;
      this.AddVertex(newVertex, this.CurrentPaveLevel);
      sideEdge = this.GetQuadSideEdge(sideEdge);
      if (connectNeighbour && sideEdge != null)
      {
        this.AddQuadLoop(sideEdge.PolyLoop);
        this.AddTopEdge(sideEdge.Radial);
      }
      return IwStatus.Success;
    }

    /// <summary>
    /// Returns the edge itself if its loop has at most four edges, otherwise its radial twin if
    /// that twin's loop qualifies. It returns null only after an assertion when neither does.
    /// </summary>
    private IwPolyEdge GetQuadSideEdge(IwPolyEdge edge)
    {
      if (edge == null)
        return null;
      int numberOfPolyEdges = edge.PolyLoop.GetNumberOfPolyEdges();
      int radialLoopSize = edge.Radial.PolyLoop.GetNumberOfPolyEdges();
      if (numberOfPolyEdges <= 4)
        return edge;
      if (radialLoopSize <= 4)
        return edge.Radial;
      IwAssert.Fails();
      return null;
    }

    /// <summary>
    /// The tolerance is 3% of the shorter edge, so edges of length 2 and 5 count as touching within
    /// 0.06.
    /// </summary>
    private bool EdgesIntersect(IwPolyEdge first, IwPolyEdge second)
    {
      double intersectTol = Math.Min(first.Length(), second.Length()) * 0.03;
      IwTArray<IwVector3d> bag = new IwTArray<IwVector3d>();
      IwGeometryUtilities.SegmentSegmentIntersect(first.StartPoint, first.EndPoint, second.StartPoint, second.EndPoint, intersectTol, bag);
      return bag.Size > 0;
    }

    /// <summary>
    /// Builds one corner vector per vertex from consecutive sides and requires every pair of them
    /// to have a non-negative dot product. This means all corners turn the same way, and degenerate
    /// zero products pass.
    /// </summary>
    private bool IsConvexQuad(IwVector3d point1,
      IwVector3d point2,
      IwVector3d point3,
      IwVector3d point4)
    {
      IwVector3d side1 = point2 - point1;
      IwVector3d side2 = point3 - point2;
      IwVector3d side3 = point4 - point3;
      IwVector3d side4 = point1 - point4;
      IwVector3d normal1 = -side1 * side2;
      IwVector3d normal2 = -side2 * side3;
      IwVector3d normal3 = -side3 * side4;
      IwVector3d normal4 = -side4 * side1;
      if (normal1.Dot(normal3) < 0.0 || normal2.Dot(normal4) < 0.0 || normal1.Dot(normal2) < 0.0 || normal2.Dot(normal3) < 0.0 || normal3.Dot(normal4) < 0.0)
        return false;
      return !(normal4.Dot(normal1) < 0.0);
    }

    /// <summary>
    /// Tries TryToMakeFace first. Unless convexity is required, it then falls back to a non-planar
    /// manifold check. The edge is built only when one of them finds start and end half-edges.
    /// </summary>
    private bool ConnectVertices(IwPolyFace face,
      IwPolyVertex startVertex,
      IwPolyVertex endVertex,
      out IwPolyEdge newEdge,
      out IwPolyFace newFace,
      bool requireConvex = false)
    {
      newEdge = null;
      newFace = null;
      IwPolyEdge startEdge = null;
      IwPolyEdge endEdge = null;
      bool canConnect = false;
      // Any exception is swallowed, leaving canConnect at its last assigned value. A throw inside
      // TryToMakeFace therefore counts as a failed connection.
      try
      {
        canConnect = this.TryToMakeFace(startVertex, endVertex, out startEdge, out endEdge);
        if (!canConnect && !requireConvex)
          canConnect = face.CanMakeManifoldEdgeNonPlanar(startVertex, endVertex, out startEdge, out endEdge);
        // With requireConvex, the quad formed by startEdge and its next two CCW edges must be
        // convex. If it is not, the call returns false without an assertion.
        if (requireConvex && canConnect && !this.IsConvexQuad(startEdge.StartPoint, startEdge.EndPoint, startEdge.CCWPolyEdge.EndPoint, startEdge.CCWPolyEdge.CCWPolyEdge.EndPoint))
          return false;
      }
      catch
      {
      }
      if (canConnect)
      {
        IwPolyLoop newLoop;
        face.MakeManifoldEdgeAdvanced(face.PolyBrep, startEdge, endEdge, false, true, true, out newEdge, out newLoop, out newFace);
        if (newEdge != null)
          return true;
      }
      else
        IwAssert.Fails();
      return false;
    }

    /// <summary>
    /// Connects two vertices in a face with more than four edges, then splits the new edge at its
    /// midpoint. For example, endpoints (0,0,0) and (2,0,0) get a vertex at (1,0,0). The rejected
    /// flag is never set to true.
    /// </summary>
    private bool ConnectAndSplitEdge(
      IwPolyEdge edge,
      IwPolyFace face,
      IwPolyVertex startVertex,
      IwPolyVertex endVertex,
      out IwPolyEdge newEdge,
      out IwPolyEdge splitEdge,
      out bool rejected)
    {
      rejected = false;
      newEdge = null;
      splitEdge = null;
      if (face.GetNumberOfPolyEdges() <= 4)
        return false;
      IwPolyFace polyFace;
      if (!this.ConnectVertices(face, startVertex, endVertex, out newEdge, out polyFace))
        return false;
      IwVector3d midPoint = (newEdge.StartPoint + newEdge.EndPoint) / 2.0;
      edge.PolyBrep.MakeVertexSplitPolyEdge(newEdge, midPoint, out splitEdge, out IwPolyVertex _);
      // When the returned edge lies on the newly created face, both edges are switched to their
      // radial twins. This keeps them on the original face's side.
      if (newEdge.PolyFace == polyFace)
      {
        newEdge = newEdge.Radial;
        splitEdge = splitEdge.Radial;
      }
      newEdge = this.GetQuadSideEdge(newEdge);
      this.AddQuadLoop(newEdge.PolyLoop);
      this.AddTopEdge(newEdge.Radial);
      return true;
    }

    /// <summary>
    /// Cuts off a corner with one edge when both corner angles are convex and sum to at most 270.
    /// For example, 100 + 120 is accepted and 150 + 130 is refused.
    /// </summary>
    private bool CloseCorner(IwPolyEdge edge,
      IwPolyFace face,
      IwPolyVertex startVertex,
      IwPolyVertex endVertex,
      out IwPolyEdge newEdge,
      out bool rejected)
    {
      rejected = false;
      newEdge = null;
      double edgeAngle = this.ComputeEdgeAngleDeg(edge);
      IwPolyEdge ccwPolyEdge = edge.CCWPolyEdge;
      double ccwEdgeAngle = this.ComputeEdgeAngleDeg(ccwPolyEdge);
      IwPolyEdge cwPolyEdge = edge.CWPolyEdge;
      if (edgeAngle > 180.0 || ccwEdgeAngle > 180.0)
        return false;
      if (edgeAngle + ccwEdgeAngle > 270.0)
        return false;
      // A loop with four edges or fewer is already quad-sized and must not be split further.
      if (edge.PolyLoop.GetNumberOfPolyEdges() <= 4)
        return false;
      // The neighbouring edges must not cross within 10% of the shorter one, otherwise the closing
      // edge would cut through them.
      double tolerance = Math.Min(cwPolyEdge.Length(), ccwPolyEdge.Length()) * 0.1;
      IwTArray<IwVector3d> bag = new IwTArray<IwVector3d>();
      IwGeometryUtilities.SegmentSegmentIntersect(cwPolyEdge.StartPoint, cwPolyEdge.EndPoint, ccwPolyEdge.StartPoint, ccwPolyEdge.EndPoint, tolerance, bag);
      if (bag.Size > 0)
        return false;
      IwPolyFace polyFace;
      if (!this.ConnectVertices(face, startVertex, endVertex, out newEdge, out polyFace))
        return false;
      if (newEdge.PolyFace == polyFace)
        newEdge = newEdge.Radial;
      newEdge = this.GetQuadSideEdge(newEdge);
      this.AddQuadLoop(newEdge.PolyLoop);
      this.AddTopEdge(newEdge.Radial);
      this.checkPF();
      return true;
    }

    /// <summary>
    /// Offsets both ends of the first node's edge at once, adds the two new vertices and joins
    /// them, forming a full quad on top of the edge.
    /// </summary>
    private void OffsetNodePair(IwPavingNode firstNode,
      IwPavingNode secondNode,
      out bool rejected)
    {
      rejected = false;
      IwPolyEdge baseEdge = firstNode.PolyEdge;
      IwVector3d startPoint = baseEdge.StartPoint;
      IwVector3d endPoint = baseEdge.EndPoint;
      IwVector3d firstOffset = this.GetPavingDirection(firstNode, 0.5);
      IwVector3d firstPoint = startPoint + firstOffset;
      IwVector3d secondOffset = this.GetPavingDirection(secondNode, 0.5);
      IwVector3d secondPoint = endPoint + secondOffset;
      double firstLength = firstOffset.Length();
      double secondLength = secondOffset.Length();
      // Neither offset may exceed 1.2 times the other. For lengths 3 and 2, the first is cut to
      // 2.4.
      if (firstLength > secondLength * 1.2)
      {
        firstOffset.Unitize();
        firstOffset = firstOffset * secondLength * 1.2;
        firstPoint = startPoint + firstOffset;
      }
      if (secondLength > firstLength * 1.2)
      {
        secondOffset.Unitize();
        secondOffset = secondOffset * firstLength * 1.2;
        secondPoint = endPoint + secondOffset;
      }
      // Opposing offsets would twist the quad, so the first node reuses the second offset and is
      // projected onto the mesh within three maximum edge lengths.
      if (firstOffset.Dot(secondOffset) < 0.0)
      {
        firstPoint = startPoint + secondOffset;
        firstOffset = secondOffset;
        this.GetClosestPointOnMesh(firstPoint, this.Maximum3DEdgeLength * 3.0, baseEdge.Tolerance, out firstPoint);
      }
      double newPointsDistance = firstPoint.DistanceBetween(secondPoint);
      double baseLength = baseEdge.Length();
      // New points closer than a third of the base edge are pulled in halfway. With a base of 3,
      // points 0.8 apart are moved.
      if (newPointsDistance < baseLength / 3.0)
      {
        firstPoint = startPoint + 0.5 * firstOffset;
        secondPoint = endPoint + 0.5 * secondOffset;
      }
      double tolerance = Math.Min(firstOffset.Length(), secondOffset.Length()) * 0.2;
      IwTArray<IwVector3d> location = new IwTArray<IwVector3d>(2);
      IwGeometryUtilities.SegmentSegmentIntersect(startPoint, firstPoint, endPoint, secondPoint, tolerance, location);
      // If the two offset segments cross beyond their first tenth, the endpoints are swapped so
      // the quad's sides no longer cross.
      if (location.Size == 1)
      {
        double parameter;
        IwGeometryUtilities.LineClosestPoint(startPoint, firstPoint - startPoint, location[0], out parameter);
        if (parameter > 0.1)
        {
          IwGeometryUtilities.LineClosestPoint(endPoint, secondPoint - endPoint, location[0], out parameter);
          if (parameter > 0.1)
          {
            IwVector3d swapPoint = firstPoint;
            firstPoint = secondPoint;
            secondPoint = swapPoint;
          }
        }
      }
      IwPolyVertex newVertex1;
      IwPolyEdge newPolyEdge;
      IwPolyLoop loop;
      baseEdge.PolyFace.MakeSingleVertexLoop(firstPoint, baseEdge.Tolerance, out newVertex1, out newPolyEdge, out loop);
      IwPolyEdge endEdge;
      this.InsertSingleVertexLoop(newVertex1, baseEdge, out endEdge);
      this.AddVertex(newVertex1, this.CurrentPaveLevel);
      firstNode.ConnectingPolyEdge = endEdge;
      IwPolyVertex newVertex2;
      baseEdge.PolyFace.MakeSingleVertexLoop(secondPoint, baseEdge.Tolerance, out newVertex2, out newPolyEdge, out loop);
      // The second vertex is inserted on baseEdge's CCW neighbour, read after the first insertion
      // has changed the loop.
      this.InsertSingleVertexLoop(newVertex2, baseEdge.CCWPolyEdge, out endEdge);
      secondNode.ConnectingPolyEdge = endEdge;
      IwPolyFace newFace;
      // Joining the two new vertices is mandatory here, and failure raises a computation error
      // instead of returning a status.
      if (!this.ConnectVertices(baseEdge.PolyFace, newVertex1, newVertex2, out newPolyEdge, out newFace))
        IwAssert.Throw(IwThrowExceptions.ComputationError);
      newPolyEdge = this.GetQuadSideEdge(newPolyEdge);
      this.AddVertex(newVertex2, this.CurrentPaveLevel);
      this.AddQuadLoop(newPolyEdge.PolyLoop);
      this.AddTopEdge(newPolyEdge.Radial);
      this.checkPF();
    }
  }
}
