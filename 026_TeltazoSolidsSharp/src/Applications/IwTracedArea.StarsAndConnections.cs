/*
 * Grows and reshapes a patch of polyfaces tracked in FacesInArea and bounded by the BoundaryEdges
 * lists. Paving adds a row of faces along one boundary edge: it inserts vertices at computed
 * paving points, cuts faces with manifold edges, then evens out the new rung lengths and makes
 * those rungs the boundary edge's new edge list. The star routines split a six-, eight- or
 * ten-sided face around one new interior vertex, and FillConcaveCorners keeps adding neighbouring
 * faces until a full scan adds none. DropVerticesToSurface maps every patch vertex into the UV
 * domain of ApproximatingSurface. ConnectWithIntersectionsOffsetAlongEdges builds that surface
 * first, then uses the map to shoot a UV polyline between two edges.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwTracedArea : IwAObject
{
  /// <summary>
  /// Paves the specified boundary edge, creating a new row of quad polyfaces.
  /// </summary>
  /// <param name="boundaryEdgeToPave">Index of the boundary edge to pave.</param>
  internal void PaveOneBoundaryEdge(int boundaryEdgeToPave)
  {
    var thisEdge = BoundaryEdges[boundaryEdgeToPave];
    // The level is raised before any check, so it stays raised even when no paving points come
    // back and the method returns early.
    thisEdge.PavingLevel++;
    var leftEdge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 1);
    var rightEdge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 1);

    // Each neighbour loses the edge that touches this boundary edge: its last edge on the left,
    // its first on the right. If the direct neighbour is empty, the boundary edge two steps away
    // is trimmed instead; if that one is empty too, nothing is removed.
    if (leftEdge.Edges.Size > 0)
      leftEdge.Edges.RemoveLast();
    else
    {
      leftEdge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave - 2);
      if (leftEdge.Edges.Size > 0)
        leftEdge.Edges.RemoveLast();
    }
    if (rightEdge.Edges.Size > 0)
      rightEdge.Edges.RemoveFirst();
    else
    {
      rightEdge = BoundaryEdges.GetWithWrapAround(boundaryEdgeToPave + 2);
      if (rightEdge.Edges.Size > 0)
        rightEdge.Edges.RemoveFirst();
    }

    var newQuadEdges = new IwTArray<IwPolyEdge>();

    // A null result ends the method after the neighbour lists were trimmed, and before any face is
    // made.
    var newPavingPoints = ComputeNewPavingPoints(boundaryEdgeToPave);
    if (newPavingPoints == null)
      return;
    // The end points are dropped so that newPavingPoints[j] lines up with edge j. For a boundary
    // edge of 4 edges, the loop reads indices 0 to 2, so at least 3 points must remain after
    // trimming.
    newPavingPoints.RemoveFirst();
    newPavingPoints.RemoveLast();

    IwPolyFace? newFace;
    bool split;
    // Every edge except the last gets its own new vertex. The vertex is added to the face, joined
    // to the edge's CCW edge, and then joined by a manifold edge to the CW edge, which cuts off a
    // new face that joins the area.
    for (int j = 0; j < thisEdge.Edges.Size - 1; j++)
    {
      IwPolyEdge polyEdge = thisEdge.Edges[j];
      var newPoint = newPavingPoints[j];

      // Insert intermediate vertex on shared boundary to make individual quad.
      polyEdge.PolyFace.MakeSingleVertexLoop(newPoint, polyEdge.Tolerance, out IwPolyVertex newVertex, out IwPolyEdge? edgeN, out IwPolyLoop? loopN);
      polyEdge.PolyFace.MakeEdgeToSingleVertexLoop(polyEdge.CCWPolyEdge, newVertex, out IwPolyEdge edgeToNewVertex);
      polyEdge.PolyFace.MakeManifoldEdge(edgeToNewVertex, polyEdge.CWPolyEdge, false, out IwPolyEdge newEdge0, out IwPolyLoop? newLoop0, out newFace, false);
      if (newFace != null)
        AddFace(newFace);
      else
        IwAssert.Fails();

      split = false;
      // An over-long new edge is split through its radial. Both resulting pieces are then recorded
      // below, so the new boundary list covers the full row.
      if (newEdge0.Length() > Exec.MaximumQuadEdgeLength)
      {
        SplitEdge(newEdge0.Radial, null);
        split = true;
      }

      // The rung kept for the new boundary is the radial of the edge two steps CCW from polyEdge,
      // read after any split.
      newQuadEdges.Add(polyEdge.CCWPolyEdge.CCWPolyEdge.Radial);
      if (split)
        newQuadEdges.Add(polyEdge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);
    }
    // The last edge gets no new vertex. Its manifold edge joins the edge two steps CCW to its CW
    // edge, closing the row with existing vertices.
    IwPolyEdge edge = thisEdge.Edges.LastElement;
    edge.PolyFace.MakeManifoldEdge(edge.CCWPolyEdge.CCWPolyEdge, edge.CWPolyEdge, false, out IwPolyEdge newEdge1, out IwPolyLoop? newLoop1, out newFace, false);
    // Unlike the loop above, the face is used here without a null check.
    AddFace(newFace!);
    split = false;
    if (newEdge1.Length() > Exec.MaximumQuadEdgeLength)
    {
      SplitEdge(newEdge1.Radial, null);
      split = true;
    }
    newQuadEdges.Add(edge.CCWPolyEdge.CCWPolyEdge.Radial);
    if (split)
      newQuadEdges.Add(edge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge);

    // Smooth out new quad rung points
    for (int i = 0; i < 5; i++)
    {
      for (int j = 1; j < newQuadEdges.Size; j++)
      {
        IwPolyEdge quadPolyEdge0 = newQuadEdges[j - 1];
        IwPolyEdge quadPolyEdge1 = newQuadEdges[j];
        IwPolyEdge? leftRung = quadPolyEdge0;
        IwPolyEdge rightRung = quadPolyEdge1;

        var length0 = leftRung.Length();
        var length1 = rightRung.Length();

        // The left rung is more than 20% longer. critical is the fraction along it at the mean
        // length: for lengths 3 and 2 that is 2.5 / 3 ≈ 0.833. The point there is dropped along
        // the right start vertex's averaged normal, averaged with the current start point, and
        // dropped again, which moves the vertex about halfway.
        if (length0 > length1 * 1.2)
        {
          var critical = (length0 + length1) / 2.0 / length0;
          var point = leftRung.Evaluate(critical);
          var normal = rightRung.StartVertex!.ComputeAverageNormal(true);
          point = Exec.DropPointWithNormal(point, normal);
          var newPoint = (point + rightRung.StartPoint) / 2.0;
          newPoint = Exec.DropPointWithNormal(newPoint, normal);
          rightRung.StartVertex!.Point = newPoint;
        }
        if (length1 > length0 * 1.2)
        {
          // The right rung is more than 20% longer. For lengths 2 and 3 the mean is 2.5, so
          // relCrit = 1 − 2.5 / 3 ≈ 0.167 along the right rung. The same half-step and drop then
          // move its start vertex.
          var critical = (length0 + length1) / 2.0;
          var relCrit = 1.0 - critical / length1;
          var point = rightRung.Evaluate(relCrit);
          var normal = rightRung.StartVertex!.ComputeAverageNormal(true);
          point = Exec.DropPointWithNormal(point, normal);
          var newPoint = (point + rightRung.StartPoint) / 2.0;
          newPoint = Exec.DropPointWithNormal(newPoint, normal);
          rightRung.StartVertex!.Point = newPoint;
        }
      }
    }
    // The rungs replace the old list, so the next paving of this boundary edge works from the row
    // just made.
    thisEdge.Edges.ReSet();
    thisEdge.Edges.Append(newQuadEdges);
  }

  /// <summary>
  /// Measures two spans: from the start of the first edge to the end of its CCW edge, and from the
  /// start of that CCW edge to the end of the next one. If one span is under half the other, for
  /// example 1 against 3, the face is cut with a manifold edge and the new face goes to fta.
  /// Otherwise the face is left unchanged.
  /// </summary>
  internal void SplitSkinnyQuadFace(IwPolyFace face, IwTracedArea fta)
  {
    var edge = face.GetPolyEdges()[0];
    double len0, len1;

    len0 = edge.StartPoint.DistanceBetween(edge.CCWPolyEdge.EndPoint);
    len1 = edge.CCWPolyEdge.StartPoint.DistanceBetween(edge.CCWPolyEdge.CCWPolyEdge.EndPoint);
    if (len0 < len1 / 2.0)
    {
      edge.PolyFace.MakeManifoldEdge(edge, edge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge, out IwPolyLoop? newLoop, out IwPolyFace? newFace, false);
      fta.AddFace(newFace!);
    }
    else if (len1 < len0 / 2.0)
    {
      edge.PolyFace.MakeManifoldEdge(edge.CCWPolyEdge, edge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge, out IwPolyLoop? newLoop, out IwPolyFace? newFace, false);
      fta.AddFace(newFace!);
    }
    return;
  }

  /// <summary>
  /// Inserts a vertex near the center of the face, connects it to the middle of side 1 and splits the face into quads around it.
  /// </summary>
  internal void MakeStarInEightSided(IwPolyEdge middleOfSide1)
  {
    // Edges are taken every second step CCW, so each is the start of a later side. This matches
    // middleOfSide1 lying at a side's middle vertex.
    var edge2 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
    var edge3 = edge2.CCWPolyEdge.CCWPolyEdge;
    var edge4 = edge3.CCWPolyEdge.CCWPolyEdge;
    var edge5 = edge4.CCWPolyEdge.CCWPolyEdge;
    var face = middleOfSide1.PolyFace;
    // The new centre is the average of three start points, dropped along the unitized sum of their
    // averaged vertex normals.
    var point = (middleOfSide1.StartPoint + edge2.StartPoint + edge3.StartPoint) / 3.0;
    var normal = middleOfSide1!.StartVertex!.ComputeAverageNormal(true) + edge2!.StartVertex!.ComputeAverageNormal(true) + edge3!.StartVertex!.ComputeAverageNormal(true);
    normal.UnitizeIfNonZero();
    point = Exec.DropPointWithNormal(point, normal);

    // Insert intermediate vertex on shared boundary to make individual quad.
    face.MakeSingleVertexLoop(point, middleOfSide1.Tolerance, out IwPolyVertex newVertex, out IwPolyEdge? edgeN, out IwPolyLoop? loopN);
    face.MakeEdgeToSingleVertexLoop(middleOfSide1, newVertex, out IwPolyEdge middleToNewVertex);

    // Each cut joins an edge to the edge three CW steps back and splits off one face. If a cut
    // yields no face, the method returns and keeps the faces already added.
    face.MakeManifoldEdge(edge2, edge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge newEdgeN, out IwPolyLoop? newLoopN, out IwPolyFace? newFace1, false);
    if (newFace1 != null)
      AddFace(newFace1);
    else
    {
      IwAssert.Fails();
      return;
    }

    edge3.PolyFace.MakeManifoldEdge(edge3, edge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdgeN, out newLoopN, out IwPolyFace? newFace2, false);
    if (newFace2 != null)
      AddFace(newFace2);
    else
    {
      IwAssert.Fails();
      return;
    }
    edge4.PolyFace.MakeManifoldEdge(edge4, edge4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdgeN, out newLoopN, out IwPolyFace? newFace3, false);
    if (newFace3 != null)
      AddFace(newFace3);
    else
    {
      IwAssert.Fails();
      return;
    }
    return;
  }

  /// <summary>
  /// Follows the same steps as the eight-sided case, with a fourth cut from edge5. Afterwards all
  /// five pieces are checked for skinny shapes.
  /// </summary>
  internal void MakeStarInTenSided(IwPolyEdge middleOfSide1)
  {
    var edge2 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
    var edge3 = edge2.CCWPolyEdge.CCWPolyEdge;
    var edge4 = edge3.CCWPolyEdge.CCWPolyEdge;
    var edge5 = edge4.CCWPolyEdge.CCWPolyEdge;
    var face = middleOfSide1.PolyFace;
    var point = (middleOfSide1.StartPoint + edge2.StartPoint + edge3.StartPoint) / 3.0;
    var normal = middleOfSide1!.StartVertex!.ComputeAverageNormal(true) + edge2!.StartVertex!.ComputeAverageNormal(true) + edge3!.StartVertex!.ComputeAverageNormal(true);
    normal.UnitizeIfNonZero();
    point = Exec.DropPointWithNormal(point, normal);

    // Insert intermediate vertex on shared boundary to make individual quad.
    face.MakeSingleVertexLoop(point, middleOfSide1.Tolerance, out IwPolyVertex newVertex, out IwPolyEdge? edgeN, out IwPolyLoop? loopN);
    face.MakeEdgeToSingleVertexLoop(middleOfSide1, newVertex, out IwPolyEdge middleToNewVertex);

    face.MakeManifoldEdge(edge2, edge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge newEdgeN, out IwPolyLoop? newLoopN, out IwPolyFace? newFace1, false);
    if (newFace1 != null)
      AddFace(newFace1);
    else
    {
      IwAssert.Fails();
      return;
    }

    edge3.PolyFace.MakeManifoldEdge(edge3, edge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdgeN, out newLoopN, out IwPolyFace? newFace2, false);
    if (newFace2 != null)
      AddFace(newFace2);
    else
    {
      IwAssert.Fails();
      return;
    }
    edge4.PolyFace.MakeManifoldEdge(edge4, edge4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdgeN, out newLoopN, out IwPolyFace? newFace3, false);
    if (newFace3 != null)
      AddFace(newFace3);
    else
    {
      IwAssert.Fails();
      return;
    }
    edge5.PolyFace.MakeManifoldEdge(edge5, edge5.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdgeN, out newLoopN, out IwPolyFace? newFace4, false);
    if (newFace4 != null)
      AddFace(newFace4);
    else
    {
      IwAssert.Fails();
      return;
    }

    // The early returns above guarantee that all four new faces are non-null here. Any extra faces
    // from the splits are added through this object.
    SplitSkinnyQuadFace(face, this);
    SplitSkinnyQuadFace(newFace1, this);
    SplitSkinnyQuadFace(newFace2, this);
    SplitSkinnyQuadFace(newFace3, this);
    SplitSkinnyQuadFace(newFace4, this);

    return;
  }

  /// <summary>
  /// Differs from the larger stars: the centre is the plain average of the three start points, with
  /// no drop along a normal, and only two cuts are made.
  /// </summary>
  internal void MakeStarInSixSided(IwPolyEdge middleOfSide1)
  {
    var edge2 = middleOfSide1.CCWPolyEdge.CCWPolyEdge;
    var edge3 = edge2.CCWPolyEdge.CCWPolyEdge;
    var face = middleOfSide1.PolyFace;
    var point = (middleOfSide1.StartPoint + edge2.StartPoint + edge3.StartPoint) / 3.0;

    // Insert intermediate vertex on shared boundary to make individual quad.
    face.MakeSingleVertexLoop(point, middleOfSide1.Tolerance, out IwPolyVertex newVertex, out IwPolyEdge? edgeN, out IwPolyLoop? loopN);
    face.MakeEdgeToSingleVertexLoop(middleOfSide1, newVertex, out IwPolyEdge middleToNewVertex);

    face.MakeManifoldEdge(edge2, edge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out IwPolyEdge newEdgeN, out IwPolyLoop? newLoopN, out IwPolyFace? newFace1, false);
    if (newFace1 != null)
      AddFace(newFace1);
    else
    {
      IwAssert.Fails();
      return;
    }

    edge3.PolyFace.MakeManifoldEdge(edge3, edge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out newEdgeN, out newLoopN, out IwPolyFace? newFace2, false);
    if (newFace2 != null)
      AddFace(newFace2);
    else
    {
      IwAssert.Fails();
      return;
    }
  }

  /// <summary>
  /// Creates new polyfaces to fill the voids (concave corners) in the polyface patch.
  /// </summary>
  internal void FillConcaveCorners()
  {
    // Draws the area before filling, for visual inspection.
    Gfx.Erase();
    Draw(1);
    Gfx.Show(false);

    var edges = new IwTArray<IwPolyEdge>();

    bool addedFace = false;
    // After every added face the scan breaks out of both loops and starts again. This way
    // FacesInArea is never enumerated on after a change, and the loop ends only after a full scan
    // adds nothing.
    do
    {
      addedFace = false;
      foreach (var thisFace in FacesInArea)
      {
        thisFace.GetPolyEdges(edges);
        foreach (var edge in edges)
        {
          var valence = edge.StartVertex.ComputeValence();
          // Lamina vertices are skipped. The valence is computed before this check, even for
          // vertices that are skipped.
          if (edge.StartVertex.IsLaminaVertex())
            continue;
          var ccwAngle = edge.CalculatePositiveCCWAngleDeg();
          // A nearly flat corner, over 165 degrees, at a valence-3 vertex. Of the faces across
          // this edge and across its CW edge, if exactly one is outside the area, that face is
          // added. If both are in or both are out, the check falls through to the next test.
          if (ccwAngle > 165 && valence == 3)
          {
            // Add a single new face to smooth out valence 3 vertex.
            IwPolyFace newFace0 = edge.Radial.PolyFace;
            IwPolyFace newFace1 = edge.CWPolyEdge.Radial.PolyFace;
            if (FacesInArea.Contains(newFace0) != FacesInArea.Contains(newFace1))
            {
              if (!FacesInArea.Contains(newFace0))
              {
                AddFace(newFace0);
                addedFace = true;
                break;
              }
              if (!FacesInArea.Contains(newFace1))
              {
                AddFace(newFace1);
                addedFace = true;
                break;
              }
            }
          }
          var tempPolyEdge = edge.Radial;
          // The face across the edge is outside the area. Its angle at the vertex is added to this
          // face's angle to give the total opening.
          if (!FacesInArea.Contains(tempPolyEdge.PolyFace))
          {
            ccwAngle += tempPolyEdge.CalculatePositiveCCWAngleDeg();
            // At valence 4, or with a total under 225 degrees, the outside face is added only when
            // the two faces further around, clockwise, are in the area and the second is not
            // thisFace. For example, valence 3 with 120 + 110 = 230 degrees skips this test and
            // adds the face at once.
            if (valence == 4 || ccwAngle < 225)
            {
              var tempPolyEdge1 = edge.CWPolyEdge.Radial;
              if (!FacesInArea.Contains(tempPolyEdge1.PolyFace))
                continue;
              var tempPolyEdge2 = tempPolyEdge1.CWPolyEdge.Radial;
              if (!FacesInArea.Contains(tempPolyEdge2.PolyFace) || thisFace == tempPolyEdge2.PolyFace)
                continue;
            }
            var newFace = tempPolyEdge.PolyFace;
            AddFace(newFace);
            addedFace = true;
            break;
          }
        }
        if (addedFace)
          break;
      }
    }
    while (addedFace);
    return;
  }

  /// <summary>
  /// Drops the points of the quad patch polylines down to the 
  /// dummy surface and stores the now planar sets of vertices.
  /// This will later be used to pave the polygonal patch in 2D.
  /// </summary>
  /// <param name="uvOfVertices">Receives the parametric location of each vertex.</param>
  internal void DropVerticesToSurface(Dictionary<IwPolyVertex, IwVector2d> uvOfVertices)
  {
    // Drop down the boundary edge vertices first.
    // If the quad edge vertex is the first of a boundary
    // make sure it is at one of the corners of the surface.
    var domain = ApproximatingSurface!.NaturalUVDomain;
    // Boundary lists 0 to 3 are pinned to the domain: list 0 to the minimum-x side, 1 to the
    // maximum-y side, 2 to the maximum-x side and 3 to the minimum-y side. The first vertex of
    // each list goes to a corner. Any lists past index 3 keep their dropped uv.
    for (int boundaryIndex = 0; boundaryIndex < BoundaryEdges.Size; boundaryIndex++)
    {
      IwBoundaryEdge? boundaryEdge = BoundaryEdges[boundaryIndex];
      for (int edgeIndex = 0; edgeIndex < boundaryEdge!.Edges.Size; edgeIndex++)
      {
        var vertex = boundaryEdge.Edges[edgeIndex].StartVertex;
        ApproximatingSurface.DropPoint(vertex!.Point, out IwVector2d uv);
        if (boundaryIndex == 0 && edgeIndex == 0)
          uv = domain.Min;
        else if (boundaryIndex == 1 && edgeIndex == 0)
          uv = domain.Evaluate(0.0, 1.0);
        else if (boundaryIndex == 2 && edgeIndex == 0)
          uv = domain.Max;
        else if (boundaryIndex == 3 && edgeIndex == 0)
          uv = domain.Evaluate(1.0, 0.0);
        else if (boundaryIndex == 0)
          uv.x = domain.Min.x;
        else if (boundaryIndex == 1)
          uv.y = domain.Max.y;
        else if (boundaryIndex == 2)
          uv.x = domain.Max.x;
        else if (boundaryIndex == 3)
          uv.y = domain.Min.y;
        // Dictionary.Add throws if the vertex is already a key, so a vertex may appear only once
        // across all boundary lists and must not be in the map passed in.
        uvOfVertices.Add(vertex!, uv);
      }
    }

    // Now drop the remaining vertices. They should all be in the interior of the area.
    var polyedges = new IwTArray<IwPolyEdge>();
    foreach (var face in FacesInArea)
    {
      face.GetPolyEdges(polyedges);
      foreach (var polyedge in polyedges)
      {
        // Boundary vertices were added first, so they keep their pinned uv; each interior vertex
        // is dropped only once.
        if (uvOfVertices.ContainsKey(polyedge.StartVertex))
          continue;
        var vertex = polyedge.StartVertex;
        ApproximatingSurface.DropPoint(vertex!.Point, out IwVector2d uv);
        uvOfVertices.Add(vertex!, uv);
      }
    }
  }


  internal void ConnectBottomLeftAndUpperRightCorner(IwTArray<IwPolyEdge> edgesToDeleteAfter)
  {
    // Uses the second-to-last edge of each side, so both sides need at least two edges. The
    // connection runs between the CCW edges of the edges recorded for deletion.
    IwPolyEdge startEdge = LeftEdge.Edges[LeftEdge.Edges.Size - 2];
    IwPolyEdge endEdge = RightEdge.Edges[RightEdge.Edges.Size - 2];
    edgesToDeleteAfter.Add(startEdge);
    edgesToDeleteAfter.Add(endEdge);
    ConnectWithIntersections(startEdge.CCWPolyEdge, endEdge.CCWPolyEdge);
  }

  /// <summary>
  /// Only areas of exactly 4 or 9 faces are handled; other counts do nothing. The 4-face branch
  /// adds two faces and leaves the count at 6, so the 9-face branch never runs after it.
  /// </summary>
  internal void Connect5And3ValenceSmallArea(IwTArray<IwPolyEdge> edgesToDeleteAfter)
  {
    // This area was formed by tracing to the left while traversing one direction along the contour.
    if (FacesInArea.Count == 4)
    {
      // Edges to delete are recorded before the cuts. Each cut joins an edge to the edge two steps
      // CCW, and the new face goes straight into FacesInArea.
      IwPolyEdge startEdge = BottomEdge.Edges.FirstElement;
      IwPolyEdge endEdge = TopEdge.Edges.FirstElement;
      edgesToDeleteAfter.Add(startEdge);
      edgesToDeleteAfter.Add(startEdge.CWPolyEdge);
      edgesToDeleteAfter.Add(endEdge.CCWPolyEdge);
      edgesToDeleteAfter.Add(endEdge.CCWPolyEdge.CCWPolyEdge);
      startEdge.PolyFace.MakeManifoldEdge(startEdge, startEdge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge0, out IwPolyLoop? newLoop0, out IwPolyFace? newFace0, false);
      endEdge.PolyFace.MakeManifoldEdge(endEdge, endEdge.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge1, out IwPolyLoop? newLoop1, out IwPolyFace? newFace1, false);
      FacesInArea.Add(newFace0!);
      FacesInArea.Add(newFace1!);
    }
    // This area was formed by tracing to the left while traversing one direction along the contour, and
    // encountered a self-intersection recursively, and traced more to the left. The start and
    // end edges of the closed contour are on the bottom and top of the box respectively.
    if (FacesInArea.Count == 9)
    {
      IwPolyEdge startEdge0 = BottomEdge.Edges.FirstElement;
      IwPolyEdge startEdge1 = TopEdge.Edges.FirstElement;
      // The third start edge is reached by stepping across two radials from the bottom start edge,
      // into the next face of the area.
      var edge2 = startEdge0.CCWPolyEdge.Radial.CWPolyEdge.Radial;
      edgesToDeleteAfter.Add(startEdge0);
      edgesToDeleteAfter.Add(startEdge0.CWPolyEdge);
      edgesToDeleteAfter.Add(startEdge1.CCWPolyEdge);
      edgesToDeleteAfter.Add(startEdge1.CCWPolyEdge.CCWPolyEdge);
      edgesToDeleteAfter.Add(edge2);
      edgesToDeleteAfter.Add(edge2.CWPolyEdge);
      startEdge0.PolyFace.MakeManifoldEdge(startEdge0, startEdge0.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge0, out IwPolyLoop? newLoop0, out IwPolyFace? newFace0, false);
      startEdge1.PolyFace.MakeManifoldEdge(startEdge1, startEdge1.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge1, out IwPolyLoop? newLoop1, out IwPolyFace? newFace1, false);
      edge2.PolyFace.MakeManifoldEdge(edge2, edge2.CCWPolyEdge.CCWPolyEdge, false, out IwPolyEdge newEdge2, out IwPolyLoop? newLoop2, out IwPolyFace? newFace2, false);
      FacesInArea.Add(newFace0!);
      FacesInArea.Add(newFace1!);
      FacesInArea.Add(newFace2!);
    }
  }

  internal void ConnectBottomRightAndUpperLeftCorner(IwTArray<IwPolyEdge> edgesToDeleteAfter)
  {
    // Uses the second edge of each side, index 1, so each side needs at least two edges.
    IwPolyEdge startEdge = RightEdge.Edges[1];
    IwPolyEdge endEdge = LeftEdge.Edges[1];
    edgesToDeleteAfter.Add(startEdge);
    edgesToDeleteAfter.Add(endEdge);
    ConnectWithIntersections(startEdge, endEdge);
  }

  internal void ConnectWithIntersectionsOffsetAlongEdges(IwTArray<IwPolyEdge> edges, IwPolyEdge startEdge, IwPolyEdge endEdge)
  {
    // The debug drawing runs only when the counter reports call number 0.
    new IwDebugCounter("ConnectWithIntersectionsOffsetAlongEdges", out int lastCallNumber);
    if (lastCallNumber == 0)
    {
      Gfx.Erase();
      Gfx.Green();
      Draw(1);
      Gfx.Red();
      startEdge.Draw();
      Gfx.Blue();
      endEdge.Draw();
      IwPolyEdge.DrawArray(edges);
      Gfx.Show(false);
    }

    // The surface must exist before DropVerticesToSurface reads it. Both lookups below throw if an
    // endpoint vertex is missing from the map.
    CreateApproximatingSurface();
    var uvOfVertices = new Dictionary<IwPolyVertex, IwVector2d>();
    DropVerticesToSurface(uvOfVertices);

    var startPoint = uvOfVertices[startEdge.StartVertex];
    var endPoint = uvOfVertices[endEdge.StartVertex];

    // Guess a distance vector as the smallest edge length of either the starting or ending edge.
    double distanceVector = startEdge.StartPoint.DistanceBetween(edges.FirstElement.StartPoint);
    double dist = startEdge.StartPoint.DistanceBetween(edges.LastElement.EndPoint);
    if (dist < distanceVector)
      distanceVector = dist;
    double len1 = endEdge.EndPoint.DistanceBetween(edges.FirstElement.StartPoint);
    double len2 = endEdge.EndPoint.DistanceBetween(edges.LastElement.EndPoint);
    if (len2 < len1)
      len1 = len2;

    // Requested point to connect at the start and end, which may not be reachable. So we
    // need to adjust locally by taking a shot at the intersection, and adjusting to
    // converge on something close to it.
    var targetUVEndPoint = startPoint + 0.999 * (endPoint - startPoint);
    var targetUVStartPoint = startPoint + 0.001 * (endPoint - startPoint);
    // Integer division: 7 edges give 2 samples, at timePt 0.5 and 1.0. With fewer than 3 edges the
    // polyline holds only its two end targets.
    int numIner = edges.Size / 3;

    var newLoop = new IwTArray<IwVector2d>();
    newLoop.Add(targetUVStartPoint);
    var uvDir = targetUVEndPoint - targetUVStartPoint;

    // Guess a direction for tangents in the parametric domain.
    var isUU = true;
    // The surface tangent follows the dominant UV direction: vDer when |Δv| exceeds |Δu|,
    // otherwise uDer.
    if (System.Math.Abs(uvDir.y) > System.Math.Abs(uvDir.x))
    {
      isUU = false;
    }
    for (int i = 0; i < numIner; i++)
    {
      var timePt = (i + 1.0) / numIner;
      var lenghtPt = distanceVector + timePt * (len1 - distanceVector);
      var uvPoint = targetUVStartPoint + timePt * uvDir;
      ApproximatingSurface.Evaluate1stDerivatives(uvPoint, true, true, out IwVector3d srfPt, out IwVector3d uDer, out IwVector3d vDer);
      var srfDir = uDer;
      if (!isUU)
        srfDir = vDer;
      srfDir.Unitize();
      var hitPoint = IwVector3d.Zero;
      var hit = false;
      foreach (var edge in edges)
      {
        var p0 = edge.StartPoint;
        var segDir = edge.EndPoint - edge.StartPoint;
        // The plane runs through the surface point with the tangent as its normal. The first chain
        // segment that crosses it with t in (0, 1] gives the hit point; a sample with no hit adds
        // no point.
        IwGeometryUtilities.LinePlaneIntersect(p0, segDir, srfPt, srfDir, out double t, out bool parallel);
        if (t > 0.0 && t <= 1.0)
        {
          hit = true;
          hitPoint = p0 + t * segDir;
          break;
        }
      }
      if (hit)
      {
        var segdir = (srfPt - hitPoint);
        var distGuess = segdir.Length();
        segdir.Unitize();
        // The first target lies at the wanted offset from the hit point, toward the surface point.
        var targetPt = hitPoint + lenghtPt * segdir;

        // Now we have an approximate location to shoot for, but there's no guarantee we can hit it.
        // Let's shoot toward it and see where we land, and adjust iteratively to try to hit 
        // closer to the desired point.
        var actualPt = IwVector3d.Zero;
        var actualUV = new IwVector2d();
        var count = 0;
        var adjDist = lenghtPt;
        // Each pass drops the target to the surface and measures its distance from the hit point.
        // A result within 10% of the wanted offset ends the loop. Otherwise the direction is
        // projected into the plane and the offset is scaled by 0.95 or 1.05. After 100 passes the
        // last uv is kept.
        while (true)
        {
          count++;
          if (count > 100)
            break;
          ApproximatingSurface.DropPoint(targetPt, out actualUV);
          ApproximatingSurface.EvaluatePoint(actualUV, out actualPt);
          double newDist = actualPt.DistanceBetween(hitPoint);
          if (!(System.Math.Abs(newDist - lenghtPt) / lenghtPt > 0.1))
            break;
          IwVector3d adjDelta = actualPt - hitPoint;
          adjDelta.Unitize();
          IwGeometryUtilities.VectorProjectToPlane(adjDelta, srfDir, out IwVector3d proj);
          segdir = proj;
          segdir.Unitize();
          if (newDist > lenghtPt)
          {
            adjDist = adjDist * 0.95;
            targetPt = hitPoint + adjDist * segdir;
          }
          if (newDist < lenghtPt)
          {
            adjDist = adjDist * 1.05;
            targetPt = hitPoint + adjDist * segdir;
          }
        }
        // Points landing on the domain boundary are pulled into [0.01, 0.99] in each coordinate.
        // These are fixed values, not fractions of the domain.
        if (ApproximatingSurface!.NaturalUVDomain.IsPoint2dOnBoundary(actualUV))
        {
          if (actualUV.x <= 0.01)
            actualUV.x = 0.01;
          if (actualUV.x >= 0.99)
            actualUV.x = 0.99;
          if (actualUV.y <= 0.01)
            actualUV.y = 0.01;
          if (actualUV.y >= 0.99)
            actualUV.y = 0.99;
        }
        newLoop.Add(actualUV);
      }
    }
    newLoop.Add(targetUVEndPoint);
    // The finished polyline, from start target through the samples to end target, is handed over
    // together with the vertex uv map.
    IntersectAndCleaupWithUVPolyline(uvOfVertices, newLoop, startEdge, endEdge);
  }

}
