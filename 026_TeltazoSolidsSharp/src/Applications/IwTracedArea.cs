/*
 * Repaves one traced region of the polygon mesh held by the exec. RepaveFlowTransitionArea picks a
 * strategy from the region's face count and side count. The chosen strategy removes the region's
 * interior edges, then refills the region by recursive paving: each step scores every side, paves
 * one row along the best side and recurses. Sides are IwBoundaryEdge chains in BoundaryEdges,
 * rebuilt by CreateBoundaryEdges after paving, and vertices are smoothed last. Scores compare edge
 * lengths with the exec's QuadSize; paving points are offset from a side and dropped onto the
 * mesh, or found by stepping along the mesh when the drop drifts.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwTracedArea: IwAObject
{
  internal bool CanConvertToQuads { get; set; }
  internal AreaType TypeOfArea { get; set; }
 
  internal IwQuadWrapAreaExec Exec { get; set; }
  /// <summary>
  /// Faces that belong to this area; AddFace puts faces in, and the repave methods clear it before
  /// refilling it through paving.
  /// </summary>
  internal HashSet<IwPolyFace> FacesInArea { get; set; }
 
  /// <summary>
  /// Ordered sides of the area; IsValidForRepaving requires each side's last poly edge to have the
  /// next side's first poly edge as its CCW neighbour, wrapping around.
  /// </summary>
  internal IwTArray<IwBoundaryEdge> BoundaryEdges { get; set; }

  internal IwBSplineSurface ApproximatingSurface { get; set; }
  internal IwBSplineSurface FinalSurface { get; set; }

  internal IwPolyBrep SubsetBrep { get; set; }
  internal IwRelation<object, object> OrigToSubsetRel { get; set; } = new(IwRelationCardinalityType.OneToOne);
  internal HashSet<IwPolyVertex> AveragedVertices = [];

  /// <summary>
  /// Shared by all instances, so NodeNumber runs 1, 2, 3… in construction order.
  /// </summary>
  internal static int Counter = 0;
  internal IwTracedArea(IwQuadWrapAreaExec exec, IEnumerable<IwPolyFace> startingFaces)
  {
    Counter++;
    NodeNumber = Counter;
    Exec = exec;
    BoundaryEdges = new();
    FacesInArea = new();

    foreach (var face in startingFaces)
    {
      // A starting face that AddFace rejects triggers an assertion; the area is still registered
      // in Exec.Areas below.
      if (AddFace(face) == false)
      {
        IwAssert.Fails();
      }
    }

    Exec.Areas.Add(this);
  }
  /// <summary>
  /// The four side accessors assume at least four entries and read fixed indices 0 to 3.
  /// </summary>
  internal IwBoundaryEdge BottomEdge => BoundaryEdges[0];
  internal IwBoundaryEdge RightEdge => BoundaryEdges[1];
  internal IwBoundaryEdge TopEdge => BoundaryEdges[2];
  internal IwBoundaryEdge LeftEdge => BoundaryEdges[3];

  internal int BottomEdgeCount => BoundaryEdges[0].Edges.Size;
  internal int RightEdgeCount => BoundaryEdges[1].Edges.Size;
  internal int TopEdgeCount => BoundaryEdges[2].Edges.Size;
  internal int LeftEdgeCount => BoundaryEdges[3].Edges.Size;

  internal void RepaveSquareFourSided()
  {  // Get all boundary edges of the new areas before removing faces.
    // Boundary poly edges are collected first because they must survive the edge removal that
    // merges the area's faces.
    var boundaryPolyEdges = new HashSet<IwPolyEdge>();
    foreach (var bdyEdge in BoundaryEdges)
    {
      foreach (var polyEdge in bdyEdge.Edges)
      {
        _ = boundaryPolyEdges.Add(polyEdge);
      }
    }

    // Get all Edges to delete
    var edgesToDelete = new HashSet<IwPolyEdge>();
    var polyEdges = new IwTArray<IwPolyEdge>();
    foreach (var polyFace in FacesInArea)
    {
      polyFace.GetPolyEdges(polyEdges);
      foreach (var polyEdge in polyEdges)
      {
        // Only interior edges with a radial partner are queued, and only one edge of each radial
        // pair, so RemoveEdges gets each shared edge once.
        if (boundaryPolyEdges.Contains(polyEdge) == false &&
          polyEdge.Radial is not null &&
          edgesToDelete.Contains(polyEdge.Radial) == false)
        {
          edgesToDelete.Add(polyEdge);
        }
      }
    }

    // This things will be thrown out and rebuilt
    DisconnectFacesFromOptimizer();

    // delete the polyedged
    Exec.OrigPoly.RemoveEdges(edgesToDelete);
    // Cleared because the merged faces are replaced; RecursivePave4Sided re-adds a face from the
    // first side's first edge.
    FacesInArea.Clear();

    RecursivePave4Sided();

    // This things will be thrown out and rebuilt
    CreateBoundaryEdges(10000);
    SmoothVerticesOnMesh(10, .5);

    foreach (var polyFace in FacesInArea)
    {
      // After smoothing, any triangle left in the area only produces an assertion message; the
      // area is not repaved again.
      if (polyFace.GetNumberOfPolyEdges() == 3)
      {
        IwAssert.Message("");
      }
    }
  }
  internal void RepaveUnequalFourSided()
  {
    if (BoundaryEdges.Size != 4)
    {
      IwAssert.Fails();
    }
    int numberQuads = 0;
    bool removeAll = false;
    // Counts non-quad faces with exactly four valence-4 start vertices and one valence-3 start
    // vertex whose CCW angle lies in [150, 210]; any triangle, any face with more than 5 edges, or
    // any other non-quad pattern sets removeAll.
    foreach (var polyface in FacesInArea)
    {
      int numberEdges = polyface.GetNumberOfPolyEdges();
      if (numberEdges == 3)
      {
        removeAll = true;
      }
      if (numberEdges != 4)
      {
        if (numberEdges > 5)
        {
          // Keep this face
          removeAll = true;
        }
        var polyEdges = polyface.GetPolyEdges();
        int numberCent = 0;
        int numberBdyVal = 0;
        foreach (var polyEdge in polyEdges)
        {
          var startVertex = polyEdge.StartVertex;
          int vertexValence = startVertex.ComputeValence();
          if (vertexValence == 4)
          {
            numberCent++;
          }
          if (vertexValence == 3)
          {
            double angleBetween = polyEdge.CalculatePositiveCCWAngleDeg();
            if (!(angleBetween < 150) && !(angleBetween > 210))
            {
              numberBdyVal++;
            }
          }
        }
        if (numberBdyVal != 1 || numberCent != 4)
        {
          removeAll = true;
        }
        else
        {
          numberQuads++;
        }
      }
    }
    // An area holding exactly one such face and no rejected face is left as it is.
    if (numberQuads == 1 && !removeAll)
    {
      return;
    }
    // These locals read indices 0 to 3 in order; the names are used only by the ratio tests below.
    int left = BoundaryEdges[0].Edges.Size;
    int right = BoundaryEdges[1].Edges.Size;
    int top = BoundaryEdges[2].Edges.Size;
    int bottom = BoundaryEdges[3].Edges.Size;

    bool repaveAsSquare = false;
    // Sides 0 and 2 with one edge each and sides 1 and 3 in a 2:1 ratio (e.g. 1, 2, 1, 4, where
    // 2×2 = 4) mark the square case; the second test is the same with the roles swapped.
    if (left == 1 && top == 1)
    {
      if (right == 2 * bottom || right * 2 == bottom)
      {
        repaveAsSquare = true;
      }
    }
    if (right == 1 && bottom == 1)
    {
      if (left == 2 * top || left * 2 == top)
      {
        repaveAsSquare = true;
      }
    }
    if (repaveAsSquare)
    {
      bool isValid = false;
      foreach (var polyFace in FacesInArea)
      {
        if (polyFace.GetNumberOfPolyEdges() != 5)
        {
          isValid = true;
        }
      }
      // In that case the area is left alone when every face is a pentagon, because isValid stays
      // false.
      if (isValid == false)
      {
        return;
      }
    }

    // Opposite sides are brought to equal edge counts before paving, so the square paver sees a
    // grid-compatible boundary.
    SyncronizeBoundaryEdges(BoundaryEdges[0], BoundaryEdges[2]);
    SyncronizeBoundaryEdges(BoundaryEdges[1], BoundaryEdges[3]);
    RepaveSquareFourSided();
  }

  /// <summary>
  /// Splits the longest edge of the shorter side until the counts match, e.g. 3 against 5 gives two
  /// splits on the 3-edge side. The loops end only if each SplitLargestEdge call adds one edge.
  /// </summary>
  internal void SyncronizeBoundaryEdges(IwBoundaryEdge edge, IwBoundaryEdge oppositeEdge)
  {
    if (edge.Edges.Size == oppositeEdge.Edges.Size)
    {
      return;
    }
    while (edge.Edges.Size > oppositeEdge.Edges.Size)
    {
      oppositeEdge.SplitLargestEdge();
    }
    while (oppositeEdge.Edges.Size > edge.Edges.Size)
    {
      edge.SplitLargestEdge();
    }
  }

  internal void RepaveFlowTransitionArea()
  {
    if (FacesInArea == null)
    {
      return;
    }
 
    // An area with a single face is never repaved; four-sided areas go to the square or unequal
    // paver depending on whether opposite sides match.
    if (FacesInArea.Count >= 2 && IsFourSided())
    {
      var bottom = BoundaryEdges.FirstElement;
      var right = BoundaryEdges[1];
      var top = BoundaryEdges[2];
      var left = BoundaryEdges[3];
      if (bottom.Edges.Size == top.Edges.Size &&
        right.Edges.Size == left.Edges.Size)
      {
        RepaveSquareFourSided();
      }
      else
      {
        RepaveUnequalFourSided();
      }
    }
    else if (FacesInArea.Count > 1 && IsFourSided() == false)
    {
      if (IsValidForRepaving() == false)
      {
        return;
      }
      // Non-four-sided areas are changed only when they are three- or five-sided and pass
      // IsValidForRepaving.
      if (TypeOfArea == AreaType.ThreeSided ||
          TypeOfArea == AreaType.FiveSided)
      {
        Fixup3And5SidedArea();
      }
    }
  }

  internal bool IsValidForRepaving()
  {
    for (int i = 0; i < BoundaryEdges.Size; i++)
    {  // All bounday edges must hook up, This isn't true right after split area
      var edge0 = BoundaryEdges[i];
      var edge1 = BoundaryEdges.GetWithWrapAround(i+1);
      var lastPolyEdge0 = edge0.Edges.LastElement;
      var firstPolyEdge1 = edge1.Edges.FirstElement;
      // A gap between consecutive sides means the loop is not closed, so repaving is refused.
      if (lastPolyEdge0.CCWPolyEdge != firstPolyEdge1)
      {
        return false;
      }
    }

    // A three-sided area made of exactly three quads is also refused, so it keeps its current
    // faces.
    if (BoundaryEdges.Size == 3 && FacesInArea.Count == 3 && TypeOfArea == AreaType.ThreeSided)
    {
      bool allQuads = true;
      foreach (var polyFace in FacesInArea)
      {
        if (polyFace.GetNumberOfPolyEdges() != 4)
        {
          allQuads = false;
          break;
        }
      }
      if (allQuads)
      {  // Very funny, cannot see lone otherwise
        return false;
      }
    }
    return true;
  }
  internal void Fixup3And5SidedArea()
  {

    // Get all boundary edges of the new areas before removing faces.
    var boundaryPolyEdges = new HashSet<IwPolyEdge>();
    foreach (var bdyEdge in BoundaryEdges)
    {
      foreach (var polyEdge in bdyEdge.Edges)
      {
        _ = boundaryPolyEdges.Add(polyEdge);
      }
    }

    // Get all Edges to delete
    var edgesToDelete = new HashSet<IwPolyEdge>();
    var polyEdges = new IwTArray<IwPolyEdge>();
    foreach (var polyFace in FacesInArea)
    {
      polyFace.GetPolyEdges(polyEdges);
      foreach (var polyEdge in polyEdges)
      {
        if (boundaryPolyEdges.Contains(polyEdge) == false &&
          polyEdge.Radial is not null &&
          edgesToDelete.Contains(polyEdge.Radial) == false)
        {
          edgesToDelete.Add(polyEdge);
        }
      }
    }

    // This things will be thrown out and rebuilt
    DisconnectFacesFromOptimizer();

    // delete the polyedged
    Exec.OrigPoly.RemoveEdges(edgesToDelete);

    // some null valence 2 points may be interncal or on the boundary
    RemoveValence2VerticesFromBoundaries();
    FacesInArea.Clear();

    if (TypeOfArea == AreaType.ThreeSided)
    {
      RecursivePave3Sided();
    }
    else
    { // must be 5 sided
      // Called only for ThreeSided and FiveSided areas, so this branch handles the five-sided
      // case.
      RecursivePave5Sided();
    }
    // Pentagons left by paving are split away from the interior, then valence-2 interior vertices
    // are removed before the boundaries are rebuilt and smoothed.
    Extend5SidedToBoundary();
    RemoveValence2VerticesFromInside();

    // This things will be thrown out and rebuilt
    CreateBoundaryEdges(10000);
    SmoothVerticesOnMesh(10, .5);
  }
  /// <summary>
  /// Repeats full passes until a pass makes no change. Each change rebuilds the boundary edges and
  /// restarts the pass, because the interior vertex set and the faces are then different.
  /// </summary>
  internal void Extend5SidedToBoundary()
  {
    CreateBoundaryEdges(10000);
    bool isExtended = false;
    while (isExtended == false)
    {
      isExtended = true;
      foreach (var vertex in GetInteriorVertices())
      {
        if (vertex.ComputeValence() == 3)
        {
          var se = new IwTArray<IwPolyEdge>();
          vertex.GetStartingPolyEdges(se);
          foreach (var pe in se)
          {
            if(pe.PolyFace.GetNumberOfPolyEdges() == 5)
            {
              // pe2 lies two steps CCW from pe in the pentagon. Splitting it at its straight
              // midpoint, without dropping the point onto the mesh, gives the face six edges,
              // which the new edge from pe can cut into two four-edged faces.
              var pe2 = pe.CCWPolyEdge.CCWPolyEdge;
              var midPoint = (pe2.StartPoint + pe2.EndPoint) / 2;
              Exec.OrigPoly.MakeVertexSplitPolyEdge(pe2, midPoint, out _, out _);
              pe2.PolyFace.MakeManifoldEdge(pe, pe2.CCWPolyEdge, false, out _, out _, out var newFace, false);
              _ = AddFace(newFace);                      
              isExtended = false;
              CreateBoundaryEdges(10000);
              break;
            }
          }
          if (isExtended ==false)
          {
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// The edge removal uses fta's sides and faces, while the paving, boundary rebuild and smoothing
  /// run on this area's own state.
  /// </summary>
  internal void RepaveSquareFourSided(IwTracedArea fta)
  {  // Get all boundary edges of the new areas before removing faces.
    var boundaryPolyEdges = new HashSet<IwPolyEdge>();
    foreach (var bdyEdge in fta.BoundaryEdges)
    {
      foreach (var polyEdge in bdyEdge.Edges)
 {
        _ = boundaryPolyEdges.Add(polyEdge);
      }
    }

    // Get all Edges to delete
    var edgesToDelete = new HashSet<IwPolyEdge>();
    var polyEdges = new IwTArray<IwPolyEdge>();
    foreach (var polyFace in fta.FacesInArea)
    {
      polyFace.GetPolyEdges(polyEdges);
      foreach (var polyEdge in polyEdges)
      {
        if (boundaryPolyEdges.Contains(polyEdge) == false &&
          polyEdge.Radial is not null &&
          edgesToDelete.Contains(polyEdge.Radial) == false)
        {
          edgesToDelete.Add(polyEdge);
        }
      }
    }

    // This things will be thrown out and rebuilt
    fta.DisconnectFacesFromOptimizer();

    // delete the polyedged
    Exec.OrigPoly.RemoveEdges(edgesToDelete);
    fta.FacesInArea.Clear();

    RecursivePave4Sided();

    // This things will be thrown out and rebuilt
    CreateBoundaryEdges(10000);
    SmoothVerticesOnMesh(10, .5);

    foreach (var polyFace in fta.FacesInArea)
    {
      if (polyFace.GetNumberOfPolyEdges() == 3)
      {
        IwAssert.Message("");
      }
    }
  }
  internal void RecursivePave4Sided()
  {
    int maxSide = 0;
    int minSide = 99999999;
    int totalEdgeCount = 0;
    // An area with no sides, or with an empty first side, is left unpaved.
    if(BoundaryEdges.Size == 0 || BoundaryEdges.FirstElement.Edges.Size == 0)
    {
      return;
    }
    var polyEdge = BoundaryEdges.FirstElement.Edges.FirstElement;
    if (polyEdge == null)
    {
      return;
    }
    // Seeds the emptied face set with the face on the first boundary poly edge.
    _ = AddFace(polyEdge.PolyFace);
    foreach (var be in BoundaryEdges)
    {
      int bedgeSize = be.Edges.Size;
      totalEdgeCount += bedgeSize;
    }
    // A total below 5 edges means a single quad or less is left, which ends the recursion.
    if (totalEdgeCount < 5)
    {
      return;
    }
    var scores = new IwTArray<double>();
    var sizes = new IwTArray<int>();
    int bep = 0;
    foreach (var be in BoundaryEdges)
    {
      int bedgeSize = be.Edges.Size;
      sizes.Add(bedgeSize);
      scores.Add(ComputePaveQualityScore(bep));
      bep++;
      maxSide = System.Math.Max(maxSide, bedgeSize);
      minSide = System.Math.Min(minSide, bedgeSize);
    }
    // Four sides of two edges each form an eight-edge ring, filled in one step by a star pattern.
    if (minSide == 2 && maxSide == 2)
    {
      MakeStarInEightSided(BoundaryEdges[0].Edges[1]);
      return;
    }
    int index = -1;
    // The sentinel equals the score given to unpaveable sides, so the strict < test never selects
    // them.
    double min = 1.7976931348623158e+307;
    for (int i = 0; i < sizes.Size; i++)
    {
      int before = sizes.GetWithWrapAround(i-1);
      int after = sizes.GetWithWrapAround(i+1);
      // A side is chosen only when neither neighbouring side has exactly two edges; if every side
      // fails this test, paving stops.
      if (before != 2 && after != 2 && scores[i] < min)
      {
        index = i;
        min = scores[i];
      }
    }
    if (index == -1)
    {
      return;
    }

    // Paving a side changes the boundaries, so the recursion recomputes all sides and scores from
    // scratch.
    PaveOneBoundaryEdge(index);
    RecursivePave4Sided();
  }

  internal void RecursivePave5Sided()
  {
    int maxSide = 0;
    int minSide = 99999999;
    int totalEdgeCount = 0;

    IwPolyEdge polyEdge = null;

    foreach (var be in BoundaryEdges)
    {
      int bedgeSize = be.Edges.Size;

      if (bedgeSize != 0)
      {
        IwPolyEdge firstEdge = be.Edges.FirstElement;
        if (polyEdge == null)
        {
          polyEdge = firstEdge;
        }
        // Only the first non-empty side adds a face, provided that AddFace call succeeds, since
        // the count is then no longer zero.
        if (FacesInArea.Count == 0 && bedgeSize > 0)
        {
          _ = AddFace(firstEdge.PolyFace);
        }

        totalEdgeCount += bedgeSize;
      }
    }
    if (totalEdgeCount < 6)
    {
      return;
    }
    // Ring totals of 6 and 8 are filled directly with star patterns instead of paving rows.
    if (totalEdgeCount == 6)
    {
      MakeStarInSixSided(polyEdge);
      return;
    }
    if (totalEdgeCount == 8)
    {
      MakeStarInEightSided(polyEdge);
      return;
    }
    if (totalEdgeCount < 10)
    {
      // see if we can split any large 
      bool containsLarge = false;
      foreach (var be in BoundaryEdges)
      {
        if (be.Edges.Size > 2)
        {
          containsLarge = true;
        }
      }
      // When no side has more than two edges, single-edge sides are split in order until the total
      // reaches 10. For example, sizes 2, 2, 1, 1, 1 (total 7) become 2, 2, 2, 2, 2, which the
      // star test below fills.
      if (!containsLarge)
      {
        foreach (var be in BoundaryEdges)
        {
          if (be.Edges.Size == 1)
          {
            SplitEdgeInBoundaryEdge(be, 0);
            totalEdgeCount++;
          }
          if(totalEdgeCount == 10)
          {
            break;
          }
        }
      }
    }
    var scores = new IwTArray<double>();
    var sizes = new IwTArray<int>();
    int bep = 0;
    foreach (var be in BoundaryEdges)
    {
      int bedgeSize = be.Edges.Size;
      sizes.Add(bedgeSize);
      scores.Add(ComputePaveQualityScore(bep));
      bep++;
      maxSide = System.Math.Max(maxSide, bedgeSize);
      minSide = System.Math.Min(minSide, bedgeSize);
    }
    // All sides having two edges is treated as a ten-edge ring here.
    if (minSide == 2 && maxSide == 2)
    {
      MakeStarInTenSided(BoundaryEdges[0].Edges[1]);
      return;
    }
    int index = -1;
    double min = 1.7976931348623158e+307;
    for (int i = 0; i < sizes.Size; i++)
    {
      int before = sizes.GetWithWrapAround(i - 1);
      int after = sizes.GetWithWrapAround(i + 1);
      if (before != 2 && after != 2 && scores[i] < min)
      {
        index = i;
        min = scores[i];
      }
    }

    // Or if one is two it must not be adjacent to another small one
    if (index == -1 && minSide == 2)
    {
      min = 1.7976931348623158e+307;
      for (int i = 0; i < sizes.Size; i++)
      {
        if (scores[i] < min)
        {
          int before = sizes.GetWithWrapAround(i - 1);
          int after = sizes.GetWithWrapAround(i + 1);
          if (before > 2 || after > 2)
          {
            index = i;
            min = scores[i];
          }
        }
      }
      if (index != -1)
      {
        var befBe = BoundaryEdges.GetWithWrapAround(index-1);
        var aftBe = BoundaryEdges.GetWithWrapAround(index+1);

        IwBoundaryEdge splittableBe = null;
        if (befBe.Edges.Size == 2 && befBe.HasAllAdjacent4Sided())
        {
          splittableBe = befBe;
        }
        if (splittableBe == null && aftBe.Edges.Size == 2 && aftBe.HasAllAdjacent4Sided())
        {
          splittableBe = aftBe;
        }
        if(splittableBe != null)
        {
          int splitIndex = 0;
          if (splittableBe.Edges.LastElement.Length() > splittableBe.Edges.FirstElement.Length())
          {
            splitIndex = 1;
          }
          SplitEdgeInBoundaryEdge(splittableBe, splitIndex);
        }
        else
        {
          // Without a splittable neighbour, the fallback is abandoned and the size-based choice
          // below is used.
          index = -1;
        }
      }
    }
    // If there is no clean way to to find separate boundary edges to split, just go with the edge of least length.
    if (index == -1)
    {
      double smallestSizeScore = 1.7976931348623158e+307;
      int smallestSize = 99999999;
      int bestIndex = -1;
      for (int i = 0; i < sizes.Size; i++)
      {
        // Each new pick must beat both the smallest size and the smallest score found so far. For
        // example, sizes 3, 2 with scores 5, 9 keep index 0, because size 2 does not also have the
        // lower score.
        if (sizes[i] < smallestSize && sizes[i] > 0 && scores[i] < smallestSizeScore)
        {
          smallestSize = sizes[i];
          smallestSizeScore = scores[i];
          bestIndex = i;
        }
      }
      index = bestIndex;
    }
    if (index == -1)
    {
      IwAssert.Fails("Unable to Pave any Boundaries");
      return;
    }

    PaveOneBoundaryEdge(index);
    RecursivePave5Sided();
  }

  internal void RecursivePave3Sided()
  {
    int maxSide = 0;
    int minSide = 99999999;
    int totalEdgeCount = 0;
    // Unlike the other pavers, this one does not check for an empty boundary before reading the
    // first side's first edge.
    var polyEdge = BoundaryEdges.FirstElement.Edges.FirstElement;
    _ = AddFace(polyEdge.PolyFace);

    foreach (var be in BoundaryEdges)
    {
      int bedgeSize = be.Edges.Size;
      totalEdgeCount += bedgeSize;
    }
    if (totalEdgeCount < 6)
    {
      return;
    }

    var scores = new IwTArray<double>();
    var sizes = new IwTArray<int>();
    int bep = 0;
    foreach (var be in BoundaryEdges)
    {
      int bedgeSize = be.Edges.Size;
      sizes.Add(bedgeSize);
      scores.Add(ComputePaveQualityScore(bep));
      bep++;
      maxSide = System.Math.Max(maxSide, bedgeSize);
      minSide = System.Math.Min(minSide, bedgeSize);
    }
    // Three sides of two edges each form a six-edge ring, filled by a star.
    if (minSide == 2 && maxSide == 2)
    {
      MakeStarInSixSided(BoundaryEdges[0].Edges[1]);
      return;
    }
    int index = -1;
    double min = 1.7976931348623158e+307;
    for (int i = 0; i < sizes.Size; i++)
    {
      int before = sizes.GetWithWrapAround(i - 1);
      int after = sizes.GetWithWrapAround(i + 1);
      // Only sides with the minimum edge count compete here, in addition to the neighbour test
      // used by the other pavers.
      if (before != 2 && after != 2 && scores[i] < min && sizes[i] == minSide)
      {
        index = i;
        min = scores[i];
      }
    }
    // Or if one is two it must not be adjacent to another small one
    if (index == -1 && minSide == 2)
    {
      min = 1.7976931348623158e+307;
      for (int i = 0; i < sizes.Size; i++)
      {
        if (scores[i] < min)
        {
          int before = sizes.GetWithWrapAround(i - 1);
          int after = sizes.GetWithWrapAround(i + 1);
          if (before > 2 || after > 2)
          {
            index = i;
            min = scores[i];
          }
        }
      }
      if (index != -1)
      {
        var befBe = BoundaryEdges.GetWithWrapAround(index - 1);
        var aftBe = BoundaryEdges.GetWithWrapAround(index + 1);

        IwBoundaryEdge splittableBe = null;
        // Unlike the five-sided case, any two-edge neighbour is split here, without checking its
        // adjacent faces.
        if (befBe.Edges.Size == 2)
        {
          splittableBe = befBe;
        }
        else if (aftBe.Edges.Size == 2)
        {
          splittableBe = aftBe;
        }
        if (splittableBe != null)
        {
          int splitIndex = 0;
          if (splittableBe.Edges.LastElement.Length() > splittableBe.Edges.FirstElement.Length())
          {
            splitIndex = 1;
          }
          SplitEdgeInBoundaryEdge(splittableBe, splitIndex);
        }
        else
        { // we only want one large divison in the middle
          IwAssert.Fails();
        }
      }
    }
    // No candidate ends the recursion without paving.
    if (index < 0)
    {
      return;
    }

    PaveOneBoundaryEdge(index);
    RecursivePave3Sided();
  }

  internal void SplitEdgeInBoundaryEdge(IwBoundaryEdge be, int edgeIndex)
  {
    var edgeToSplit = be.Edges[edgeIndex];
    SplitEdge( edgeToSplit, be);
  }

  internal IwVector3d StepAlongMeshInDirection(IwVector3d startPoint, IwVector3d directionOfStep, double desiredLength)
  {
    double maximumStepBackwards = 1.7976931348623158e+307;
    // The backward-step limit is effectively unbounded, and each step targets a third of the
    // desired length.
    double stepFraction = desiredLength / 3.0;

    var stepAlong = new IwStepAlongMesh(Exec.Mesh, startPoint, directionOfStep * desiredLength, maximumStepBackwards, desiredLength, stepFraction);
    // At most 10 steps of factor 0.20 are taken; the last stepped point is returned whether or not
    // stepping finished.
    for (int i = 0; i < 10; i++)
    {
      stepAlong.MakeStep(0.20);
      if (stepAlong.m_doneStepping)
      {
        break;
      }
    }
    return stepAlong.m_steppedPoints.LastElement;
  }

  internal IwTArray<IwVector3d> ComputeNewPavingPoints(int boundaryEdgeToPave)
  {
    var newPointsOnThisEdge = new IwTArray<IwVector3d>();
    var edge = BoundaryEdges[boundaryEdgeToPave];
    // A side whose end edges are disposed cannot be paved; the null result makes
    // ComputePaveQualityScore rank the side as unusable.
    if (edge.Edges.FirstElement.IsDisposed || edge.Edges.LastElement.IsDisposed)
    {
      return null;
    }
    var precede = edge.Edges.FirstElement.CWPolyEdge;
    var success = edge.Edges.LastElement.CCWPolyEdge;
    newPointsOnThisEdge.Add(precede.StartPoint);
    double distBeforeThisEdge = precede.Length();
    // Offsets are interpolated from the length of the preceding edge toward the length of the
    // following edge. For example, lengths 1.0 and 2.0 on a four-edge side give a step of 0.25 and
    // offsets 1.5, 1.75 and 2.0 for interior vertices 1 to 3.
    double chorddist = (success.Length() - distBeforeThisEdge) / edge.Edges.Size;
    for (int index = 1; index < edge.Edges.Size; index++)
    {
      var startPoint = edge.Edges[index];

      var opt = ComputeUnpavedEdgeOptimalDirection(startPoint);
      double dist = distBeforeThisEdge + chorddist * (1 + index);
      var oldPoint = startPoint.StartPoint + dist * opt;

      _ = Exec.DropPointFindNormal(startPoint.StartPoint, out var origNormal);
      oldPoint = Exec.DropPointFindNormal(oldPoint, out var dropNormal);
      double zeroTo90 = dropNormal.AngleBetweenInDegrees(origNormal);
      double distTraveled = oldPoint.DistanceBetween(startPoint.StartPoint);
      // The dropped point is rejected if its normal turns more than 45 degrees from the start
      // normal or its distance leaves the range 80% to 120% of the target.
      if (zeroTo90 > 45 || distTraveled < dist * .80 || distTraveled > dist * 1.2)
      {

        var unitizedDir = oldPoint - startPoint.StartPoint;
        // With a nearly zero direction (length below 1e-12), the dropped point is kept.
        if (unitizedDir.LengthSquared() > 1e-24)
        {
          unitizedDir.Unitize();
          oldPoint = StepAlongMeshInDirection(startPoint.StartPoint, unitizedDir, dist);
        }
      }
      // The result holds size + 1 points: the preceding edge's start, one point per interior
      // vertex, and the following edge's end.
      newPointsOnThisEdge.Add(oldPoint);
    }
    newPointsOnThisEdge.Add(success.EndPoint);
    return newPointsOnThisEdge;
  }

  internal double ComputePaveQualityScore(int boundaryEdgeToPave)
  {
    var edge = BoundaryEdges[boundaryEdgeToPave];
    if (edge.Edges.Size == 0)
    {
      return 1.7976931348623158e+307;
    }
    if (edge.Edges.Size == 1)
    {
      // A single-edge side scores 0, the best possible, so it is paved before any longer side.
      return 0;
    }
    // The paving points are computed here only to detect a side that cannot be paved.
    var pavingPoints = ComputeNewPavingPoints(boundaryEdgeToPave);

    if (pavingPoints is null)
    {
      return 1.7976931348623158e+307;
    }
    // Each edge adds twice its length deviation from QuadSize. For example, two edges of length
    // 0.5 and 2 with QuadSize 1 both have ratio 2, so the score is 2 + 2 + 2 = 6. A zero-length
    // edge makes the score infinite.
    double score = edge.Edges.Size;
    for (int i = 0; i < edge.Edges.Size; i++)
    {
      double origLength = edge.Edges[i].Length();
      double ratio = origLength / Exec.QuadSize;
      if (ratio < 1)
      {
        ratio = 1 / ratio;
      }
      score += (ratio - 1) * 2;
    }
    // Each PavingLevel adds 100, so a side at a higher paving level usually loses to a side at a
    // lower level.
    return score + 100 * edge.PavingLevel;
  }

  // Compute an average normal to use in dropping this point on the mesh
  internal IwVector3d ComputeEdgeMidpointNormal(IwPolyEdge edgeToSplit)
  {
    var normal1 = edgeToSplit.StartVertex.ComputeAverageNormal(true);
    var normal2 = edgeToSplit.EndVertex.ComputeAverageNormal(true);

    var avg = normal1 + normal2;
    // If the two normals cancel, the zero vector is returned unchanged.
    avg.UnitizeIfNonZero();
    return avg;
  }
  // Have to deal with all the weirdness that might occur with boundary edges.
  internal void SplitEdge(IwPolyEdge edgeToSplit, IwBoundaryEdge be)
  {
    var point = edgeToSplit.Evaluate(.5);
    // The midpoint is dropped onto the mesh along the averaged normal, so the new vertex lies on
    // the surface rather than on the chord.
    point = Exec.DropPointWithNormal(point, ComputeEdgeMidpointNormal(edgeToSplit));
    Exec.OrigPoly.MakeVertexSplitPolyEdge(
      edgeToSplit,
      point,
      out var left,
      out var right);
    // The new piece is inserted directly after the split edge, which keeps the side's edges in
    // loop order.
    if(be != null && be.Edges.FindElement(edgeToSplit, out int index))
    {
      be.Edges.InsertAt(index+1, left);
    }

    var newPolyEdge = left.Radial;
    if (newPolyEdge is not null)
    {
      // The split adds a vertex to the neighbouring face across the edge. Inside the area, a
      // second split and a cut bring a neighbouring quad from five edges to six and then to two
      // four-edged faces. A neighbouring face outside the area keeps the extra vertex.
      if (FacesInArea.Contains(newPolyEdge.PolyFace))
      {
        var pe2 = newPolyEdge.CCWPolyEdge;
        var pe3 = pe2.CCWPolyEdge.CCWPolyEdge;
        var midpoint1 = pe3.Evaluate(.5);
        midpoint1 = Exec.DropPointWithNormal(midpoint1, ComputeEdgeMidpointNormal(pe3));
        Exec.OrigPoly.MakeVertexSplitPolyEdge(
          pe3,
          midpoint1,
          out var newLeft,
          out _);
        pe2.PolyFace.MakeManifoldEdge(pe2, newLeft, false, out _, out _, out var newFace, false);
        _ = AddFace(newFace);
      }
    }
  }
}
