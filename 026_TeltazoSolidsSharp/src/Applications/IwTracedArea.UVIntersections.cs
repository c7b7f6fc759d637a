/*
 * Cuts a straight UV segment through the faces of a traced area and then tidies the mesh around
 * the cut. ConnectWithIntersections builds an approximating surface and maps every area vertex to
 * UV. IntersectAndInsertWithUVPolyline then intersects each segment with the area's interior
 * edges, using IntersectLineWithFacesInUV, IntersectEdgeInUV and AddSortedSolution to get
 * crossings in order along the segment, splits the crossed edges and joins successive crossings
 * through MakeEdgeBetweenVertices. IntersectAndCleaupWithUVPolyline then merges thin triangles,
 * removes or splits around valence-2 vertices, fixes many-sided faces and smooths. The
 * uvVertexMap, FacesInArea and Exec.OrigPoly are shared and updated by all of these steps. The
 * remaining methods count corner valences, reorder BoundaryEdges and adjust subset quads on the
 * boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications
{
  internal partial class IwTracedArea: IwAObject
  {
    /// <summary>
    /// Inserts the polyline, then looks at each new edge (and its radial) whose face has at most
    /// three edges and chooses a neighbouring edge to remove. That neighbour is the CW neighbour
    /// when the new edge's angle is under 45°, otherwise the CCW neighbour when that edge's angle
    /// is under 45°. It is removed only when its radial face belongs to this area, which merges the
    /// thin triangle into that face.
    /// </summary>
    internal void IntersectAndCleaupWithUVPolyline(Dictionary<IwPolyVertex, IwVector2d> uvVertexMap, IwTArray<IwVector2d> uvPolyLine,
      IwPolyEdge startEdge, IwPolyEdge endEdge)
    {
      IwTArray<IwPolyEdge> newEdgesAndRadial = new IwTArray<IwPolyEdge>();
      IntersectAndInsertWithUVPolyline(uvVertexMap, uvPolyLine, startEdge.StartVertex, endEdge.StartVertex, newEdgesAndRadial);

      HashSet<IwPolyEdge> edgesToMakeCoplanar = new HashSet<IwPolyEdge>();
      foreach (IwPolyEdge newEdge in newEdgesAndRadial)
      {
        // The face normal is read before any edge is removed, and the same normal is reused for
        // the CCW neighbour's angle test.
        IwVector3d origPolyEdgeNormal = newEdge.PolyFace.GetNormal(true);
        double sharpAngleInDegs = newEdge.CalculatePositiveCCWAngleDeg(origPolyEdgeNormal);
        if (newEdge.PolyFace.GetNumberOfPolyEdges() <= 3)
        {
          if (sharpAngleInDegs < 45)
          {
            // Skips the edge when either half of the shared edge is already scheduled, so that one
            // edge is not removed twice from both of its faces.
            if (edgesToMakeCoplanar.Contains(newEdge.CWPolyEdge) || edgesToMakeCoplanar.Contains(newEdge.CWPolyEdge.Radial))
              continue;
            var startEdge1 = newEdge.CWPolyEdge;
            var endEdge1 = startEdge1.Radial;
            // Boundary edges with no radial, and edges shared with a face of another area, are
            // never removed.
            if (endEdge1 is null || Exec.FaceToAreaMap[endEdge1.PolyFace] != this)
              continue;
            edgesToMakeCoplanar.Add(startEdge1);
          }

          // The CCW test is reached only when the CW branch did not run, because that branch
          // always either continues or adds an edge that makes this test fail.
          var startEdge2 = newEdge.CCWPolyEdge;
          if (!edgesToMakeCoplanar.Contains(startEdge2) && !edgesToMakeCoplanar.Contains(startEdge2.Radial))
          {
            sharpAngleInDegs = startEdge2.CalculatePositiveCCWAngleDeg(origPolyEdgeNormal);
            if(sharpAngleInDegs<45)
            {
              var endEdge2= startEdge2.Radial;
              if (endEdge2 is not null && Exec.FaceToAreaMap[endEdge2.PolyFace] == this)
                edgesToMakeCoplanar.Add(startEdge2);
            }
          }
        }
      }

      // Endpoints are collected before the removals, because a removal can leave an endpoint with
      // valence 2.
      HashSet<IwPolyVertex> vertices = new HashSet<IwPolyVertex>();
      foreach (IwPolyEdge baseEdge in edgesToMakeCoplanar)
      {
        vertices.Add(baseEdge.StartVertex);
        vertices.Add(baseEdge.EndVertex);
      }
      foreach (IwPolyEdge baseEdge in edgesToMakeCoplanar)
      {
        // Both faces are captured before the removal. The face that the merge disposes of must
        // then be dropped from FacesInArea.
        IwPolyFace face1 = baseEdge.PolyFace;
        IwPolyFace face2 = baseEdge.Radial.PolyFace;
        Exec.OrigPoly.RemoveEdgeBetweenCoplanarFaces(baseEdge, true, null);
        if (face1.IsDisposed)
          FacesInArea.Remove(face1);
        if (face2.IsDisposed)
          FacesInArea.Remove(face2);
      }
      IwTArray<IwPolyEdge> validVertices = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> mergedInto = new IwTArray<IwPolyEdge>();
      foreach (IwPolyVertex vertex in vertices)
      {
        // A valence-2 vertex is deleted when its two edges are nearly straight: the angle between
        // their CCW vectors is over 150°, or both positive CCW angles are over 150°. For example,
        // a 170° angle between the vectors deletes the vertex.
        if (vertex.ComputeValence() == 2)
        {
          vertex.GetStartingPolyEdges(validVertices);
          IwPolyEdge edge0 = validVertices.FirstElement;
          IwPolyEdge edge1 = validVertices.LastElement;
          double angleBetweenInDegrees = edge0.CCWVector.AngleBetweenInDegrees(edge1.CCWVector);
          bool needToMerge = false;
          if (angleBetweenInDegrees > 150)
            needToMerge = true;
          if (!needToMerge)
          {
            double edge0angle = edge0.CalculatePositiveCCWAngleDeg();
            double edge1angle = edge1.CalculatePositiveCCWAngleDeg();
            if (edge0angle > 150 && edge1angle > 150)
              needToMerge = true;
          }
          if (needToMerge)
          {
            Exec.OrigPoly.DeleteTopologicalVertex(vertex, mergedInto);
            continue;
          }
          else
          {
            // When the vertex is kept, each six-edged face at it is split from this edge's corner
            // to the middle of the longer of the edges two and three steps CCW. The new face joins
            // the area.
            foreach (IwPolyEdge edge in validVertices)
            {
              if (edge.PolyFace.GetNumberOfPolyEdges() == 6)
              {
                var originalPolyEdge = edge.CCWPolyEdge.CCWPolyEdge;
                var short1 = originalPolyEdge.CCWPolyEdge;
                if(short1.Length() > originalPolyEdge.Length())
                  originalPolyEdge = short1;
                originalPolyEdge.PolyFace.MakeEdgeFromCornerToMidEdge(edge, originalPolyEdge, false, out var newVertex, out var oppositeEdge,
                  out var endingPolyedge, out var oppositeLoop, out var newFace, false);
                FacesInArea.Add(newFace);
              }
            }
          }
        }
      }
      // Faces that still have more than five edges go to the tracer fixer, and its wasReset result
      // is ignored.
      foreach (IwPolyFace polyFace in FacesInArea)
      {
        if (polyFace.GetNumberOfPolyEdges() > 5)
        {
          Exec.TracerExec.FixSixOrMoreSidedFaces(polyFace, out bool wasReset);
        }
      }
      Exec.TracerExec.SmoothVerticesOnMesh(GetInteriorVertices());
    }
    /// <summary>
    /// Looks through the edges that start at vertex2. It returns at once if an edge already ends at
    /// vertex1. Otherwise it uses the first face that also touches vertex1, provided that face
    /// accepts the new edge. At most one edge is made, and nothing happens when the two vertices
    /// share no face. Both halves of the new edge are recorded and the split-off face is added to
    /// the area.
    /// </summary>
    internal void MakeEdgeBetweenVertices(IwPolyVertex vertex1, IwPolyVertex vertex2, IwTArray<IwPolyEdge> newEdgesAndRadial)
    {

      IwTArray<IwPolyEdge> startning = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> vvalidFaces = new IwTArray<IwPolyFace>();
      vertex2.GetStartingPolyEdges(startning);
      vertex1.GetPolyFaces(vvalidFaces);
      foreach (IwPolyEdge polyEdge in startning)
      {
        if (polyEdge.EndVertex == vertex1)
          return;
        var face = polyEdge.PolyFace;
        if (face != null
          && vvalidFaces.Contains(face))
        {
          if (!face.CanMakeEdgeBetweenVerts(vertex1, vertex2))
            break;
          face.PolyBrep.MakeEdgeInFace(face, vertex1, vertex2, face.Tolerance, out var newEdge, out var smallLoop,
            out var smallFace, false, false);
          newEdgesAndRadial.Add(newEdge);
          newEdgesAndRadial.Add(newEdge.Radial);
          AddFace(smallFace);
          break;
        }
      }
    }
    /// <summary>
    /// Walks the polyline one segment at a time, handling each segment's crossings in order along
    /// it. A crossing inside an edge splits that edge and is joined to the previous inserted
    /// vertex. A crossing that lands on an existing vertex makes no edge and leaves lastAddedVertex
    /// unchanged. The last inserted vertex is finally joined to endVertex.
    /// </summary>
    internal void IntersectAndInsertWithUVPolyline(Dictionary<IwPolyVertex, IwVector2d> uvVertexMap, IwTArray<IwVector2d> uvPolyLine,
  IwPolyVertex startVertex, IwPolyVertex endVertex, IwTArray<IwPolyEdge> newEdgesAndRadials)
    {
      IwPolyVertex lastAddedVertex = startVertex;
      for (int i = 1; i < uvPolyLine.Size; i++)
      {
        IwVector2d uv0 = uvPolyLine[i - 1];
        IwVector2d uv1 = uvPolyLine[i];
        IwSolutionArray solutionArray = new IwSolutionArray(10);
        IntersectLineWithFacesInUV(uvVertexMap, uv0, uv1, solutionArray);
        for (int j = 0; j < solutionArray.Size; j++)
        {
          IwPolyVertex vertexOnEdge = null;
          IwSolution sol = solutionArray[j];
          // Overlapping (range) solutions are reported and skipped.
          if (sol.SolutionType == IwSolutionType.RangeOfValues)
          {
            IwAssert.Message("Double Solution");
            continue;
          }
          // Index 1 holds the fraction along the crossed edge that IntersectEdgeInUV stored.
          double edgeFitVal = sol.StartValues[1];
          var pedge = sol.Objects[0] as IwPolyEdge;
          if (pedge is null)
          {
            var pvert = sol.Objects[0] as IwPolyVertex;
            if (pvert is null)
              IwAssert.Fails();
            vertexOnEdge = pvert;
          }
          if (vertexOnEdge is null && pedge is not null)
          {
            IwVector3d pnt = pedge.Evaluate(edgeFitVal);
            // The split point is projected back onto the surface, and its UV is added to the map.
            // The two halves of the split edge then have UVs for both ends when later segments
            // intersect them. Dictionary.Add would throw if the vertex were already a key.
            pedge.PolyBrep.MakeVertexSplitPolyEdge(pedge, pnt, null, out var newEdge, out IwPolyVertex newVertex);
            ApproximatingSurface.DropPoint(pnt, out var uv);
            uvVertexMap.Add(newVertex, uv);
            // make edge between lastAddedVertex and newVertex
            MakeEdgeBetweenVertices(lastAddedVertex, newVertex, newEdgesAndRadials);
            lastAddedVertex = newVertex;
          }

        }//next j
      }//next i
      MakeEdgeBetweenVertices(lastAddedVertex, endVertex, newEdgesAndRadials);
    }
    /// <summary>
    /// Joins the start vertices of startEdge and endEdge with one straight UV segment across the
    /// area, then smooths the area together with two rings of faces around it.
    /// </summary>
    internal void ConnectWithIntersections(IwPolyEdge startEdge, IwPolyEdge endEdge)
    {
      // Only the first call, with counter id 0, draws the area in green, startEdge in red and
      // endEdge in blue.
      IwDebugCounter dc = new IwDebugCounter("ConnectWithIntersections", out var id);
      if(id==0)
      {
        Gfx.Erase();
        Gfx.Green();
        Draw(1);
        Gfx.Red();
        startEdge.Draw();
        Gfx.Blue();
        endEdge.Draw();
        Gfx.Show();
      }

      CreateApproximatingSurface();
      Dictionary<IwPolyVertex, IwVector2d> vertexUVMap = new Dictionary<IwPolyVertex, IwVector2d>();
      // Every vertex needs a UV entry before intersection, because IntersectEdgeInUV indexes the
      // map directly.
      DropVerticesToSurface(vertexUVMap);
      IwTArray<IwVector2d> UVPolyline = new IwTArray<IwVector2d>();
      var uv1 = vertexUVMap[startEdge.StartVertex];
      var uv2 = vertexUVMap[endEdge.StartVertex];
      // The segment is pulled in by 0.1% at each end so that it does not cross at its own endpoint
      // vertices. For example, uv1 (0,0) and uv2 (1,0) give a segment from (0.001,0) to (0.999,0).
      var uv2_ = uv1 + 0.999 * (uv2 - uv1);
      var uv1_ = uv1 + 0.001 * (uv2 - uv1);
      UVPolyline.Add(uv1_);
      UVPolyline.Add(uv2_);

      IntersectAndCleaupWithUVPolyline(vertexUVMap, UVPolyline, startEdge, endEdge);
      // Smoothing covers the area's faces plus two rings of neighbouring faces, so that the
      // vertices just outside the cut move as well.
      var adjacentFaces = IwPolyBrep.GetAdjacentFaceRings(FacesInArea, 2);
      adjacentFaces.UnionWith(FacesInArea);
      var verticesInArea = IwPolyBrep.GetVerticesOfFaces(adjacentFaces);
      Exec.TracerExec.SmoothVerticesOnMesh(verticesInArea);

    }
    /// <summary>
    /// Only interior edges of the area's faces are tested, and boundary edges are ignored. Marking
    /// each edge together with its radial makes every shared edge intersect once, not once per
    /// face.
    /// </summary>
    internal void IntersectLineWithFacesInUV(Dictionary<IwPolyVertex, IwVector2d> uvVertexMap, IwVector2d startUV, IwVector2d endUV, IwSolutionArray solutions)
    {
      IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> boundaryEdges = new IwTArray<IwPolyEdge>();
      IwPolyBrep.FindInteriorAndBoundaryEdgesOfFaces(FacesInArea, interiorEdges, boundaryEdges);
      HashSet<IwPolyEdge> edgesAlreadyIntersected = new HashSet<IwPolyEdge>();
      foreach (IwPolyEdge edge in interiorEdges)
      {
        if (!edgesAlreadyIntersected.Contains(edge))
        {
          edgesAlreadyIntersected.Add(edge);
          edgesAlreadyIntersected.Add(edge.Radial);
          IntersectEdgeInUV(uvVertexMap, edge, startUV, endUV, solutions);
        }
      }
    }
    /// <summary>
    /// Intersects one edge with the segment in UV and adds a sorted solution for each hit. Index 0
    /// is the fraction along the segment and index 1 is the fraction along the edge. A hit within
    /// 1e-6 of either edge end is reported as that vertex instead of the edge.
    /// </summary>
    internal void IntersectEdgeInUV(Dictionary<IwPolyVertex, IwVector2d> uvVertexMap, IwPolyEdge edge,
      IwVector2d startUV, IwVector2d endUV, IwSolutionArray solutions)
    {
      IwExtent2d uvExtent = new IwExtent2d(startUV);
      uvExtent.AddPoint2d(endUV);
      IwVector2d uvVert1 = uvVertexMap[edge.StartVertex];
      IwVector2d uvVert2 = uvVertexMap[edge.EndVertex];
      // This is a bounding-box quick reject. When neither edge endpoint lies in the segment's box,
      // the edge's box is grown by 1e-6 and the edge is skipped if the two boxes do not meet.
      if (!uvExtent.ContainsPoint2d(uvVert1) && !uvExtent.ContainsPoint2d(uvVert2))
      {
        IwExtent2d uvVertExtent = new IwExtent2d(uvVert1);
        uvVertExtent.AddPoint2d(uvVert2);
        uvVertExtent.ExpandAbsolute(1e-6, 1e-6);
        if (uvVertExtent.AreDisjoint(uvExtent))
          return;
      }
      IwVector3d edgeVec = edge.EndPoint - edge.StartPoint;
      ApproximatingSurface.EvaluatePoint(startUV, out var uvStartPoint);
      ApproximatingSurface.EvaluatePoint(endUV, out var uvEndPoint);
      // The surface vector runs from the segment's end to its start. angleSign is +1 when the edge
      // is within 45° of parallel or antiparallel to it, and -1 otherwise. For example, 30° or
      // 150° gives +1, and 90° gives -1.
      IwVector3d surfPolylineVec = uvStartPoint - uvEndPoint;
      double angle = edgeVec.AngleBetweenInDegrees(surfPolylineVec);
      double angleSign = 1;
      if (angle < 45 || angle > 135)
        angleSign = 1;
      else
        angleSign = -1;
      double edgeFitVal = edgeVec.Dot(surfPolylineVec);
      IwTArray<IwVector3d> intersections = new IwTArray<IwVector3d>();
      IwGeometryUtilities.SegmentSegmentIntersect(startUV, endUV, uvVert1,
        uvVert2, edge.Tolerance, intersections);
      foreach (IwVector3d uvPoint in intersections)
      {
        // Each hit is projected onto both lines, which gives its fraction along the segment (the
        // sort key) and along the edge.
        IwGeometryUtilities.Line2DClosestPoint(startUV, endUV - startUV, new IwVector2d(uvPoint.x, uvPoint.y), out var uvParamEdge);
        IwGeometryUtilities.Line2DClosestPoint(uvVert1, uvVert2 - uvVert1, new IwVector2d(uvPoint.x, uvPoint.y), out var edgeParam);
        // For example, an edge fraction of 0.5 gives an edge solution, while 0.0000005 or
        // 0.9999995 is snapped to the start or end vertex, with an edge value of 0.
        if (edgeParam < 1e-6)
        {
          IwSolution solution = new IwSolution();
          solution.SolutionType = IwSolutionType.SingleValue;
          solution.Objects[0] = edge.StartVertex;
          solution.NumVariables = 1;
          solution.StartValues[0] = uvParamEdge;
          solution.StartValues[1] = 0; //edge fit value....
          AddSortedSolution(solutions, solution);
        }
        else if (edgeParam > 0.999999)
        {
          IwSolution solution = new IwSolution();
          solution.SolutionType = IwSolutionType.SingleValue;
          solution.Objects[0] = edge.EndVertex;
          solution.NumVariables = 1;
          solution.StartValues[0] = uvParamEdge;
          solution.StartValues[1] = 0; //edge fit value....
          AddSortedSolution(solutions, solution);
        }
        else
        {
          IwSolution solution = new IwSolution();
          solution.SolutionType = IwSolutionType.SingleValue;
          solution.Objects[0] = edge;
          solution.NumVariables = 1;
          solution.StartValues[0] = uvParamEdge;
          solution.StartValues[1] = edgeParam;
          solution.StartValues[2] = angleSign;
          solution.StartValues.SolutionValue = edgeFitVal;

          AddSortedSolution(solutions, solution);
        }
      }
    }
    /// <summary>
    /// Keeps the solutions in ascending order of StartValues[0]. A solution within 1e-12 of one
    /// already present is dropped, and it is asserted to refer to the same object. Otherwise it is
    /// inserted before the first larger value. For example, with 0.2 and 0.6 present, 0.4 goes in
    /// at index 1.
    /// </summary>
    internal void AddSortedSolution(IwTArray<IwSolution> solutions, IwSolution solution)
    {
      bool needToInsert = false;
      int sortedPos = solutions.Size;
      for (int i = 0; i < solutions.Size; i++)
      {
        IwSolution thisSol = solutions[i];
        if (Math.Abs(thisSol.StartValues[0] - solution.StartValues[0]) < 1e-12)
        {
          if (solution.Objects[0] != thisSol.Objects[0])
            IwAssert.Fails();
          return;
        }
        if (thisSol.StartValues[0] > solution.StartValues[0])
        {
          sortedPos = i;
          needToInsert = true;
        }
        if (needToInsert)
          break;
      }//next i
      if (needToInsert)
        solutions.InsertAt(sortedPos, solution);
      else
        solutions.Add(solution);
    }
    /// <summary>
    /// Acts only when exactly two corners have a valence other than 4 and the caller asked for two.
    /// It then looks for a valence-5 and valence-3 pair on the left or right side. BoundaryEdges is
    /// rotated by 2, 1 or 3 depending on the side and order of the pair, and the same
    /// Connect5And3ValenceSmallArea then runs. The left pair with 5 at the bottom needs no
    /// rotation.
    /// </summary>
    internal void TryToFixSmallAreas(IwTArray<IwPolyEdge> edgesToDeleteAfter, int cornersToBeNonValence)
    {

      edgesToDeleteAfter.ReSet();
      int bottomleftValence = BottomEdge.Edges.FirstElement.StartVertex.ComputeValence();
      int bottomrightValence = BottomEdge.Edges.LastElement.EndVertex.ComputeValence();
      int topleftValence = TopEdge.Edges.FirstElement.StartVertex.ComputeValence();
      int toprightValence = TopEdge.Edges.LastElement.EndVertex.ComputeValence();
      int numCornersOffQuad = 0;
      if (bottomleftValence != 4) numCornersOffQuad++;
      if (bottomrightValence != 4) numCornersOffQuad++;
      if (toprightValence != 4) numCornersOffQuad++;
      if (topleftValence != 4) numCornersOffQuad++;
      if (cornersToBeNonValence == numCornersOffQuad && cornersToBeNonValence == 2)
      {
        if (bottomleftValence == 5 && topleftValence == 3)
        {
          Connect5And3ValenceSmallArea(edgesToDeleteAfter);
        }
        else if (bottomleftValence == 3 && topleftValence == 5)
        {
          BoundaryEdges.RotateArray(2);
          Connect5And3ValenceSmallArea(edgesToDeleteAfter);
        }
        else if (bottomrightValence == 5 && toprightValence == 3)
        {
          BoundaryEdges.RotateArray(1);
          Connect5And3ValenceSmallArea(edgesToDeleteAfter);
        }
        else if (bottomrightValence == 3 && toprightValence == 5)
        {
          BoundaryEdges.RotateArray(3);
          Connect5And3ValenceSmallArea(edgesToDeleteAfter);
        }
      }
    }
    /// <summary>
    /// Chooses a diagonal to connect from the corner valences. If the irregular corners, two or one
    /// as requested, are all on the left side, it connects bottom-left to upper-right. If they are
    /// all on the right side, it connects bottom-right to upper-left.
    /// </summary>
    internal void TryToConnectNonValenceCorners(IwTArray<IwPolyEdge> edgesToDeleteAfter, int cornersToBeNonValence)
    {
      edgesToDeleteAfter.ReSet();
      int bottomleftValence = BottomEdge.Edges.FirstElement.StartVertex.ComputeValence();
      int bottomrightValence = BottomEdge.Edges.LastElement.EndVertex.ComputeValence();
      int topleftValence = TopEdge.Edges.FirstElement.StartVertex.ComputeValence();
      int toprightValence = TopEdge.Edges.LastElement.EndVertex.ComputeValence();
      int numCornersOffQuad = 0;
      if (bottomleftValence != 4) numCornersOffQuad++;
      if (bottomrightValence != 4) numCornersOffQuad++;
      if (toprightValence != 4) numCornersOffQuad++;
      if (topleftValence != 4) numCornersOffQuad++;
      if (cornersToBeNonValence == numCornersOffQuad && cornersToBeNonValence == 2)
      {
        if (bottomleftValence != 4 && topleftValence != 4 && bottomrightValence == 4 && toprightValence == 4)
          ConnectBottomLeftAndUpperRightCorner(edgesToDeleteAfter);
        else if (bottomrightValence != 4 && toprightValence != 4 && bottomleftValence == 4 && topleftValence == 4)
          ConnectBottomRightAndUpperLeftCorner(edgesToDeleteAfter);
      }
      else if (cornersToBeNonValence == numCornersOffQuad && cornersToBeNonValence == 1)
      {
        if (bottomleftValence != 4 || topleftValence != 4)
        {
          if (bottomrightValence == 4 && toprightValence == 4)
          {
            ConnectBottomLeftAndUpperRightCorner(edgesToDeleteAfter);
            return;
          }
        }
        if (bottomrightValence != 4 || toprightValence != 4)
        {
          if (bottomleftValence == 4 && topleftValence == 4)
          {
            ConnectBottomRightAndUpperLeftCorner(edgesToDeleteAfter);
            return;
          }
        }
      }
      // These fallbacks run whenever no earlier branch returned. They test the first edges of two
      // sides with IsTEdgeInTree and pick the diagonal accordingly.
      if (bottomleftValence == 4 && topleftValence == 4)
      {
        var edge1 = BottomEdge.Edges.FirstElement;
        var edge2 = TopEdge.Edges.FirstElement;
        if (IsTEdgeInTree(edge1) && IsTEdgeInTree(edge2))
        {
          ConnectBottomRightAndUpperLeftCorner(edgesToDeleteAfter);
          return;
        }
      }
      if (bottomrightValence == 4 && topleftValence == 4)
      {
        var edge1 = RightEdge.Edges.FirstElement;
        var edge2 = LeftEdge.Edges.FirstElement;
        if (IsTEdgeInTree(edge1) && IsTEdgeInTree(edge2))
        {
          ConnectBottomLeftAndUpperRightCorner(edgesToDeleteAfter);
          return;
        }
      }
    }
    /// <summary>
    /// Returns false when the edge has no radial. It also returns false when the edge CCW of the
    /// radial is in the branch map, and either that edge has no radial or the edge CCW of that
    /// radial is also in the map. Every other case returns true.
    /// </summary>
    internal bool IsTEdgeInTree(IwPolyEdge edge)
    {
      var radial = edge.Radial;
      if (radial is null)
        return false;
      var preprev = radial.CCWPolyEdge;
      if (Exec.TracerExec.EdgeToBranchMap.ContainsKey(preprev))
      {
        var prev = preprev.Radial;
        if (prev is null)
          return false;
        var prevprev = prev.CCWPolyEdge;
        if (Exec.TracerExec.EdgeToBranchMap.ContainsKey(prevprev))
          return false;
      }
      return true;
    }
    /// <summary>
    /// Compares the smaller of the top and bottom counts with the smaller of the left and right
    /// counts, then rotates BoundaryEdges. For example, bottom 3, right 2, top 4 and left 5 gives 3
    /// against 2, and since left 5 is not less than right 2 it rotates by 1. Ties also take the
    /// left/right branch.
    /// </summary>
    internal void MoveSmallestBoundaryEdgeToBottom()
    {
      int numInBottom = BottomEdgeCount;
      int numInRight = RightEdgeCount;
      int numInTop = TopEdgeCount;
      int numInLeft = LeftEdgeCount;
      int min_RL = Math.Min(numInRight, numInLeft);
      int min_TB = Math.Min(numInTop, numInBottom);
      if (min_TB < min_RL)
      {
        if (numInTop < numInBottom)
          BoundaryEdges.RotateArray(2);
      }
      else
      {
        if (numInLeft < numInRight)
          BoundaryEdges.RotateArray(3);
        else
          BoundaryEdges.RotateArray(1);
      }

    }
    /// <summary>
    /// Works on the subset face matched to edgeInOriginal through OrigToSubsetRel, and only when
    /// the face across edgeInOriginal is in nonQuadFaces. A valence-3 start vertex whose next CCW
    /// angle exceeds 110° splits the quad from the corner. A valence-3 end vertex splits it with no
    /// angle test.
    /// </summary>
    internal void FixSubsetQuadOnBoundary(IwPolyEdge edgeInOriginal, HashSet<IwPolyFace> nonQuadFaces)
    {
      IwPolyEdge edgeInSubset = OrigToSubsetRel.GetSecond(edgeInOriginal) as IwPolyEdge;
      var polyFaceInSubset = edgeInOriginal.Radial.PolyFace;
      if (!nonQuadFaces.Contains(polyFaceInSubset))
        return;
      var edgeInLastSubsetQuad = edgeInSubset.Radial;
      var quadPoly = edgeInLastSubsetQuad.PolyFace;
      if (edgeInSubset.StartVertex.ComputeValence() == 3)
      {
        if (edgeInLastSubsetQuad.CCWPolyEdge.CalculatePositiveCCWAngleDeg() > 110)
        {
          var edgeStarting = edgeInLastSubsetQuad.CCWPolyEdge.CCWPolyEdge;
          var newVectro = edgeInSubset.CCWPolyEdge.CWVector;
          var newEdgeOrigPoint = edgeInSubset.StartPoint + newVectro;
          quadPoly.MakeEdgeFromCornerToMidEdge(edgeInLastSubsetQuad.CCWPolyEdge, edgeStarting, false, out var newVertex,
            out var oppositeEdges, out var endingPolyedge, out var oppositeLoop, out var newFace);
          // The new vertex is moved from where the split placed it to the subset edge's start
          // point plus the CW vector of that edge's CCW neighbour.
          newVertex.Point = newEdgeOrigPoint;
          // If the split leaves a triangle, edgeStarting is split as well, at a point offset in
          // the same way, so the face gets another vertex.
          if (newFace.GetNumberOfPolyEdges() == 3)
          {
            var newVectro0 = edgeStarting.StartPoint + edgeStarting.CCWPolyEdge.CWVector;
            SubsetBrep.MakeVertexSplitPolyEdge(edgeStarting, newVectro0, null, out endingPolyedge, out newVertex);

          }

        }
      }

      if (edgeInSubset.EndVertex.ComputeValence() == 3)
      {
        var edgeStarting = edgeInLastSubsetQuad.CCWPolyEdge.CCWPolyEdge;
        var newVectro = edgeInSubset.CCWPolyEdge.CWVector;
        var newEdgeOrigPoint = edgeInSubset.EndPoint + newVectro;
        quadPoly.MakeEdgeFromCornerToMidEdge(edgeInLastSubsetQuad, edgeStarting, false, out var newVertex,
          out var oppositeEdges, out var endingPolyedge, out var oppositeLoop, out var newFace);
        newVertex.Point = newEdgeOrigPoint;

        // Here the triangle check is made on quadPoly itself, and oppositeEdges is the edge that
        // gets the extra split.
        if (quadPoly.GetNumberOfPolyEdges() == 3)
        {
          var newVectro0 = oppositeEdges.StartPoint + oppositeEdges.CCWPolyEdge.CWVector;
          SubsetBrep.MakeVertexSplitPolyEdge(oppositeEdges, newVectro0, null, out var newInsertedEdge, out var vert);

        }
      }


    }


  }
}
