/*
 * Splits faces with five or more edges into quad strips around flow transition areas (FTAs) in
 * OrigPoly. The Split5Sided... drivers pick candidate faces near an FTA and hand them to
 * FillInFiveSidedOrMoreSquareFace or its SkipBoundary variant. The fill finds four sides with
 * Find4SidesOfQuad and evens out opposite sides with SyncronizeSides, which splits edges and keeps
 * sides ordered through AddEdgeIntoSide. It then cuts the face into strips with MakeManifoldEdge
 * and SplitEdge and recurses on the pieces. FaceToAreaMap is the shared record of which face
 * belongs to which FTA, and new faces are added back into the owning area.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.SolidsSharp.ApplicationsNew;

internal partial class IwQuadWrapOptimizer : IwAObject
{
  #region Internal Methods


  #region Split Edges to Remove Mises
  /// <summary>
  /// Runs in rounds. Each round fills faces with five or more edges that lie outside the current
  /// edge set of one boundary. If any fill succeeded, the edge set is grown by walking CCW around
  /// the boundary and the next round starts. The loop ends after the first round that makes no
  /// fill.
  /// </summary>
  internal void Split5SidedFacesAroundFTAWithBoundaryEdge(IwFlowTransitionArea fta, IwBoundaryEdge boundary, out bool splitMade)
  {
    //   1480 12/14/15 - Poor uses of TArrays when links and their validity is the issue...
    //   1480 Hard to explain what is going on here. I am using a TArray to act like a link list....
    splitMade = false;
    IwTArray<IwPolyEdge> currentEdges = new IwTArray<IwPolyEdge>(boundary.EdgesOfBoundary);
    // The end vertex of the last boundary edge is the stop point for the CCW walk below, so the
    // walk does not run all the way around.
    IwPolyVertex startPolyVertex = currentEdges.LastElement.EndVertex;
    while (true)
    {
      // Go around the Exterior Faces of the boundary to find 5 or more sided faces...
      bool splitSuccess = false;
      // Candidates are taken fresh from the current edge set on every round, so faces created by
      // earlier fills are seen once the edge set has grown.
      foreach (IwPolyFace currentFace in this.GetFacesOutsideEdgesOfFTABoundaryEdge(fta, currentEdges))
      {
        if (currentFace.GetNumberOfPolyEdges()< 5) continue;
        IwTArray<IwPolyEdge> faceEdges = currentFace.GetPolyEdges();
        IwVector3d normal = currentFace.GetNormal(true);

        IwPolyEdge edgeToSplit = null;
        double divergenceOfPi = 0;

        // Check to see if there is are Mises...
        IwPolyEdge edgeThatIsNotMovedYet = null;
        // A valence-3 start vertex marks the edge to split; when several exist, the last one in
        // face order wins. Independently, the edge with the largest positive CCW angle is kept as
        // a fallback. Because the running maximum starts at 0, an angle of 0 or less is never
        // chosen.
        foreach (IwPolyEdge faceEdge in faceEdges)
        {
          if (faceEdge.StartVertex.ComputeValence()==3)
          {
            edgeToSplit = faceEdge;
          }

          // Otherwise Look for the Smallest Angle...
          double divergence = faceEdge.CalculatePositiveCCWAngleDeg(normal);
          if (divergence>divergenceOfPi)
          {
            divergenceOfPi = divergence;
            edgeThatIsNotMovedYet = faceEdge;
          }
        }

        // The angle fallback is used only when no edge in the face has a valence-3 start vertex.
        if (edgeToSplit == null && edgeThatIsNotMovedYet != null)
        {
          edgeToSplit = edgeThatIsNotMovedYet;  // This is the case there the Mises has already been moved...
        }

        // Reached only when no vertex has valence 3 and every angle was 0 or less.
        if (edgeToSplit == null) continue;
          // This means that there is no difference larger than Pi so it does not make sense to go any further...

        IwPolyFace faceToSquareOff = edgeToSplit.PolyFace;

        // Cannot Handle a Square, FTA Boundary for Any Reason...
        if (FaceToAreaMap.ContainsKey(faceToSquareOff))
          continue;

        // Only a fill that actually split something counts toward another round; a face already
        // mapped to an FTA is skipped before this point.
        FillInFiveSidedOrMoreSquareFace(faceToSquareOff, null, out bool localSplitMade);
        if (localSplitMade)
        {
          splitMade = true;
          splitSuccess = true;
        }
      }

      // Growing the edge set happens only after a successful round, so the outer while(true)
      // always ends once a round makes no fill.
      if (!splitSuccess)
        break;
      // Go around the Boundary Edge to find the next set of faces...
      IwTArray<IwPolyEdge> nextEdges = new IwTArray<IwPolyEdge>();
      foreach (IwPolyEdge edge in currentEdges)
      {
        nextEdges.Add(edge);
        IwPolyEdge currentPolyEdge = edge;
        // From each edge the walk steps CCW around its face. It stops at a non-manifold edge, at
        // the boundary's start vertex, or at an edge whose radial face is inside the FTA. Every
        // other edge it passes is collected.
        while (true)
        {
          currentPolyEdge = currentPolyEdge.CCWPolyEdge;
          if (currentPolyEdge.IsManifold() == false)
            break;

          // Don't have to go around the whole face...
          if (currentPolyEdge.StartVertex == startPolyVertex)
            break;

          IwPolyEdge radial = currentPolyEdge.Radial;
          // Don't go around the FTA to get to the other side of the FTA boundary...
          if (fta.FacesInArea.Contains(radial.PolyFace))
            break;

          nextEdges.Add(currentPolyEdge);
        }
      }

      // This is a lazy way to restart the scanning from the start point of the booundary edge...
      currentEdges.ReSet();
      currentEdges.Append(nextEdges);
    }
  }
  /// <summary>
  /// Uses the same edge selection as the boundary version, but its candidates are all faces outside
  /// the FTA. It repeats passes until one pass makes no successful fill, and reports through
  /// splitMade whether any pass did.
  /// </summary>
  internal void Split5SidedFacesAroundFTA(IwFlowTransitionArea fta, out bool splitMade)
  {
    splitMade = false;

    bool success;
    do
    {
      success = false;
      foreach (IwPolyFace currentFace in this.GetFacesOutsideEdgesOfFTA(fta))
      {
        if (currentFace.GetNumberOfPolyEdges()>= 5)
        {
          IwTArray<IwPolyEdge> faceEdges = currentFace.GetPolyEdges();
          IwVector3d normal = currentFace.GetNormal(true);

          IwPolyEdge edgeToSplit = null;
          double divergenceOfPi = 0;

          // Check to see if there is are Mises...
          IwPolyEdge edgeThatIsNotMovedYet = null;
          foreach (IwPolyEdge faceEdge in faceEdges)
          {
            if (faceEdge.StartVertex.ComputeValence()==3)
            {
              edgeToSplit = faceEdge;
            }

            // Otherwise Look for the Smallest Angle...
            double divergence = faceEdge.CalculatePositiveCCWAngleDeg(normal);
            if (divergence>divergenceOfPi)
            {
              divergenceOfPi = divergence;
              edgeThatIsNotMovedYet = faceEdge;
            }
          }

          if (edgeToSplit == null && edgeThatIsNotMovedYet != null)
          {
            edgeToSplit = edgeThatIsNotMovedYet;  // This is the case there the Mises has already been moved...
          }

          if (edgeToSplit != null)
          {
            IwPolyFace faceToSquareOff = edgeToSplit.PolyFace;

            // Cannot Handle a Square, FTA Boundary for Any Reason...
            if (FaceToAreaMap.ContainsKey(faceToSquareOff))
              continue;

            FillInFiveSidedOrMoreSquareFace(faceToSquareOff, null, out bool localSplitMade);
            if (localSplitMade)
            {
              splitMade = true;
              success = true;
            }
          }
          // This means that there is no difference larger than Pi so it does not make sense to go any further...
        }
      }


    } while(success);
  }

  /// <summary>
  /// Returns the longest edge by Length; on a tie the first one wins. Because the comparison is
  /// strictly greater than a start of 0, a side made only of zero-length edges yields null.
  /// </summary>
  internal IwPolyEdge GetLargestEdgeOnSide(IwTArray<IwPolyEdge> sideEdges)
  {
    if (sideEdges.Size == 0)
      return sideEdges[0];

    IwPolyEdge foundEdge = null;
    double maxLength = 0;
    foreach (IwPolyEdge edge in sideEdges)
    {
      double length = edge.Length();
      if (length > maxLength)
      {
        foundEdge = edge;
        maxLength = length;
      }
    }

    return foundEdge;
  }

  /// <summary>
  /// Treats a polygon as a quad with subdivided sides. It picks four edges as side starts, then
  /// groups each with the non-start edges that follow it CCW. It returns false only when the face
  /// has fewer than four edges.
  /// </summary>
  internal bool Find4SidesOfQuad(IwPolyFace face, out IwTArray<IwTArray<IwPolyEdge>> edgesOfSide)
  {
    edgesOfSide = new IwTArray<IwTArray<IwPolyEdge>>();
    IwTArray<IwPolyEdge> faceEdges = face.GetPolyEdges();
    if (faceEdges.Size<4) return false;
    int numEdges = faceEdges.Size;

    IwVector3d normal = face.GetNormal(true);

    // Creates two arrays of doubles, One is the Angle to Pi, otheer is 2Pi, so that they can search on them...
    IwTArray<double> arrayOfPis = new IwTArray<double>();
    IwTArray<double> arrayOf2Pis = new IwTArray<double>();
    for (int index = 0; index < numEdges; index++)
    {
      IwPolyEdge edgeToCheck = faceEdges[index];
      // The ranking value for each edge is its positive CCW angle plus the angle between its CCW
      // vector and the previous edge's CW vector. The four edges with the smallest sums become
      // side starts.
      double positiveCCAngle = edgeToCheck.CalculatePositiveCCWAngleDeg(normal);
      arrayOfPis.Add(positiveCCAngle);
      double internalAngle = edgeToCheck.CCWVector.AngleBetweenInDegrees(edgeToCheck.CWPolyEdge.CWVector);

      arrayOf2Pis.Add(internalAngle+positiveCCAngle);
    }

    IwTArray<IwPolyEdge> foundEdges = new IwTArray<IwPolyEdge>();
    for (int edgeIndex = 0; edgeIndex < 4; edgeIndex++)
    {
      // A sentinel near double.MaxValue, so that any real sum replaces it on the first comparison.
      double bestValue = 1.7976931348623158e+307;
      int indexTofind = -1;
      for (int index = 0; index < arrayOf2Pis.Size; index++)
      {
        IwPolyEdge edgeToCheck = faceEdges[index];

        if (foundEdges.DoesContainElement(edgeToCheck))
          continue;

        double newValue = arrayOf2Pis[index];
        if (newValue < bestValue)
        {
          bestValue = newValue;
          indexTofind = index;
        }
      }
      // With at least four edges, each of the four passes still has an unused edge left, so
      // indexTofind is never -1 here.
      foundEdges.Add(faceEdges[indexTofind]);
    }

    // Puts the chosen edges back into the face's own edge order, so consecutive sides follow each
    // other around the face.
    IwTArray<IwPolyEdge> foundEdgesReordered = new IwTArray<IwPolyEdge>();
    for (int index = 0; index < numEdges; index++)
    {
      IwPolyEdge edge = faceEdges[index];

      if (foundEdges.DoesContainElement(edge))
      {
        foundEdgesReordered.Add(edge);
      }
    }

    // A side holds its start edge plus at most two following non-start edges. For example, in a
    // 6-edge face with starts at edges 0, 1, 2 and 4, the sides are {0}, {1}, {2,3} and {4,5}.
    for (int index = 0; index < 4; index++)
    {
      IwTArray<IwPolyEdge> edgeGroup = new IwTArray<IwPolyEdge>();
      IwPolyEdge firstEdge = foundEdgesReordered[index];
      edgeGroup.Add(firstEdge);
      IwPolyEdge nextEdge = firstEdge.CCWPolyEdge;
      if (foundEdges.DoesContainElement(nextEdge) == false)
      {
        edgeGroup.Add(nextEdge);
        IwPolyEdge nextEdge2 = nextEdge.CCWPolyEdge;
        if (foundEdges.DoesContainElement(nextEdge2) == false)
          edgeGroup.Add(nextEdge2);
      }

      edgesOfSide.Add(edgeGroup);
    }
    return true;
  }

  /// <summary>
  /// Makes two opposite sides have the same edge count by splitting edges on the shorter side at
  /// their midpoints. With oneWay false, the two arguments are swapped so that side is the longer
  /// one. With oneWay true, only oppositeSide is ever split, and only when it is the shorter one.
  /// </summary>
  internal IwStatus SyncronizeSides(IwTArray<IwPolyEdge> side, IwTArray<IwPolyEdge> oppositeSide, bool oneWay, HashSet<IwPolyEdge> optBoundaryEdges)
  {
    if (side.Size == oppositeSide.Size)
      return IwStatus.Success;

    if (oneWay==false)
    {
      if (side.Size < oppositeSide.Size)
      {
        IwTArray<IwPolyEdge> replacement = side;
        side = oppositeSide;
        oppositeSide = replacement;
      }
    }
    else
    { // MUST PASS BASED on ONE WAY NOT EQUAL>>>
      if (side.Size <= oppositeSide.Size)
        return IwStatus.Success;
    }

    // For example, if side has 3 edges and oppositeSide has 1, two splits are made. The first
    // halves the single edge; the second halves the longer of the two resulting pieces, or the
    // first piece if they are equal.
    int splitsToPerform = side.Size - oppositeSide.Size;
    for (int index = 0; index < splitsToPerform; index++)
    {
      IwPolyEdge edgeToSplit = this.GetLargestEdgeOnSide(oppositeSide);
      // A side is left partly split when this fails: splits made in earlier iterations are not
      // undone.
      if (edgeToSplit.Length()<OrigPoly.Tolerance*1000)
      {
        return IwStatus.Error;
      }

      IwVector3d fHalfPoint = edgeToSplit.Evaluate(.5);
      OrigPoly.MakeVertexSplitPolyEdge(edgeToSplit, fHalfPoint, out IwPolyEdge middle, out IwPolyVertex middlePoly);

      // Keeps the optional boundary set whole after a split. If the split edge was a boundary
      // edge, the new middle edge joins the set. If instead middle's radial edge is in the set,
      // the split edge's radial edge is added.
      if (optBoundaryEdges != null)
      {
        if (optBoundaryEdges.Contains(edgeToSplit))
        {
          optBoundaryEdges.Add(middle);
        }
        else if (middle.IsManifold())
        {
          IwPolyEdge rad = middle.Radial;
          if (optBoundaryEdges.Contains(rad))
          {
            optBoundaryEdges.Add(edgeToSplit.Radial);
          }
        }
      }

      // The next iteration's GetLargestEdgeOnSide sees the new edge, because it is inserted into
      // the same side array.
      AddEdgeIntoSide(oppositeSide, middle); // The two sides must continue to be ccw sorted...
    }
    return IwStatus.Success;
  }

  /// <summary>
  /// An edge counts as an FTA boundary when it is non-manifold or when either of its faces has no
  /// area. It also counts when its two faces map to different areas. Only an edge whose two faces
  /// share one FTA returns false.
  /// </summary>
  internal bool IsEdgeOnFTABoundary(IwPolyEdge edge)
  {
    if (edge.IsManifold() == false)
      return true;
    if (FaceToAreaMap.ContainsKey(edge.PolyFace)==false)
      return true;
    if (FaceToAreaMap.ContainsKey(edge.Radial.PolyFace)==false)
      return true;
    IwFlowTransitionArea areaForEdge = FaceToAreaMap[edge.PolyFace];
    IwFlowTransitionArea radialArea = FaceToAreaMap[edge.Radial.PolyFace];
    if (areaForEdge == radialArea)
      return false;
    return true;
  }

  /// <summary>
  /// A variant of FillInFiveSidedOrMoreSquareFace that syncs each opposite pair one way, based on
  /// whether a side lies on an FTA boundary. It recurses the same way on the faces it creates, and
  /// splitSomething is set as soon as any cut is made.
  /// </summary>
  internal void FillInFiveSidedOrMoreSquareFaceSkipBoundary(IwPolyFace face, out bool splitSomething)
  {
    splitSomething=false;
    // If I encounter an FTA, I need to know it so that I can add faces into it later...
    IwFlowTransitionArea areaForFace = null;
    if (this.FaceToAreaMap.ContainsKey(face))
    {
      areaForFace = FaceToAreaMap[face];
    }

    if (Find4SidesOfQuad(face, out IwTArray<IwTArray<IwPolyEdge>> edgesOfSide))
    {
      IwTArray<IwPolyEdge> current0 = edgesOfSide[0];
      IwTArray<IwPolyEdge> current1 = edgesOfSide[1];
      IwTArray<IwPolyEdge> current2 = edgesOfSide[2];
      IwTArray<IwPolyEdge> current3 = edgesOfSide[3];

      // When a side's first edge is on an FTA boundary, it is swapped into the current2/current3
      // slot, so current0 and current1 prefer interior sides.
      if (IsEdgeOnFTABoundary(current0[0]))
      {
        IwTArray<IwPolyEdge> reorder = current0;
        current0 = current2;
        current2 = reorder;
      }

      if (IsEdgeOnFTABoundary(current1[0]))
      {
        IwTArray<IwPolyEdge> reorder = current1;
        current1 = current3;
        current3 = reorder;
      }

      // In a one-way sync, the second argument is split up to the length of the first. Here
      // current0 is split only when it is shorter and current2's first edge is interior; otherwise
      // current2 may be split to match current0.
      if (current0.Size<current2.Size && IsEdgeOnFTABoundary(current2[0]) == false)
      {
        if (SyncronizeSides(current2, current0, true, null)!=IwStatus.Success) return;
      }
      else
      {
        if (SyncronizeSides(current0, current2, true, null)!=IwStatus.Success) return;
      }

      if (current1.Size<current3.Size && IsEdgeOnFTABoundary(current3[0]) == false)
      {
        if (SyncronizeSides(current3, current1, true, null)!=IwStatus.Success) return;
      }
      else
      {
        if (SyncronizeSides(current1, current3, true, null)!=IwStatus.Success) return;
      }

      // Swaps both pairs together so that current0/current2 is the pair with at least as many
      // edges as current1/current3.
      if (current0.Size < current1.Size)
      {
        IwTArray<IwPolyEdge> replace = current0;
        current0 = current1;
        current1 = replace;
        IwTArray<IwPolyEdge> replace2 = current2;
        current2 = current3;
        current3 = replace2;
      }

      IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
      // Makes current0.Size-1 cuts. Each cut joins edge index+1 of current0 to the matching edge
      // of current2, counted from its far end because that side runs the opposite way. For
      // example, with current0 of size 3 and current1 of size 2, there are two cuts, and each new
      // edge is split once.
      for (int index = 0; index < current0.Size - 1; index++)
      {
        IwPolyEdge start = current2[(current0.Size - 1) - index];
        IwPolyEdge end = current0[index + 1];
        start.PolyFace.MakeManifoldEdge(end, start, false, out IwPolyEdge newEdge, out IwPolyLoop newLoop, out IwPolyFace newFace, false);
        newFaces.Add(newFace);
        // Each cut is subdivided into current1.Size pieces, so every strip's cross edges match the
        // other pair's count.
        this.SplitEdge(newEdge, current1.Size - 1);
        splitSomething = true;
      }

      if (areaForFace != null)
      {
        areaForFace.AddFaces(newFaces);
      }


      // When the other pair has more than one edge, every strip still has subdivided sides. The
      // strips and the shrunk original face are filled again, and the recursion stops once
      // current1 has a single edge.
      if (current1.Size > 1)
      {
        newFaces.Add(face);
        foreach (IwPolyFace newFace in newFaces)
        {
          FillInFiveSidedOrMoreSquareFaceSkipBoundary(newFace, out bool internalSplitSomething);
          if (internalSplitSomething)
            splitSomething = true;
        }
      }
    }
    else
    {
      // Reached only for faces with fewer than four edges.
      IwAssert.Fails();
    }
  }

  /// <summary>
  /// Cuts a face with five or more edges into a grid of quads. Both opposite pairs are synced in
  /// both directions, with optional boundary-edge bookkeeping. successOfFill is false only when
  /// sides cannot be found or a sync fails at the top level.
  /// </summary>
  internal void FillInFiveSidedOrMoreSquareFace(IwPolyFace face, HashSet<IwPolyEdge> optBoundaryEdges, out bool successOfFill)
  {
    successOfFill=false;
    // If I encounter an FTA, I need to know it so that I can add faces into it later...
    IwFlowTransitionArea areaForFace = null;
    if (this.FaceToAreaMap.ContainsKey(face))
    {
      areaForFace = FaceToAreaMap[face];
    }

    if (Find4SidesOfQuad(face, out IwTArray<IwTArray<IwPolyEdge>> edgesOfSide))
    {
      IwTArray<IwPolyEdge> current0 = edgesOfSide[0];
      IwTArray<IwPolyEdge> current1 = edgesOfSide[1];
      IwTArray<IwPolyEdge> current2 = edgesOfSide[2];
      IwTArray<IwPolyEdge> current3 = edgesOfSide[3];

      // A failed sync returns at once, so any splits already made stay and no cuts follow.
      if (SyncronizeSides(current0, current2, false, optBoundaryEdges)!=IwStatus.Success)
      {
        successOfFill = false;
        return;
      }
      if (SyncronizeSides(current1, current3, false, optBoundaryEdges)!=IwStatus.Success)
      {
        successOfFill = false;
        return;
      }

      if (current0.Size < current1.Size)
      {
        IwTArray<IwPolyEdge> replace = current0;
        current0 = current1;
        current1 = replace;
        IwTArray<IwPolyEdge> replace2 = current2;
        current2 = current3;
        current3 = replace2;
      }

      IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
      for (int index = 0; index < current0.Size - 1; index++)
      {
        IwPolyEdge start = current2[(current0.Size - 1) - index];
        IwPolyEdge end = current0[index + 1];
        start.PolyFace.MakeManifoldEdge(end, start, false, out IwPolyEdge newEdge, out IwPolyLoop newLoop, out IwPolyFace newFace, false);
        newFaces.Add(newFace);
        this.SplitEdge(newEdge, current1.Size - 1);
      }

      if (areaForFace != null)
      {
        areaForFace.AddFaces(newFaces);
      }


      // Results of the recursive fills are not checked, so success reflects only this face's own
      // sync and cuts.
      if (current1.Size > 1)
      {
        newFaces.Add(face);
        foreach (IwPolyFace newFace in newFaces)
        {
          this.FillInFiveSidedOrMoreSquareFace(newFace, optBoundaryEdges, out bool success2);
        }
      }
      successOfFill=true;
    }
    else
    {
      IwAssert.Message("Possible Issue");
      successOfFill=false;
    }
  }

  /// <summary>
  /// All split points are computed from the unsplit edge before any split is made. For numSplits 2,
  /// the parameters are 2/3 and then 1/3, and for 0 nothing is split.
  /// </summary>
  internal void SplitEdge(IwPolyEdge edge, int numSplits)
  {
    IwTArray<IwVector3d> splitPoints = new IwTArray<IwVector3d>();
    for (int index = 0; index < numSplits; index++)
    {
      var pert = 1d - (index + 1d) / (numSplits + 1);
      IwVector3d splitPoint = edge.Evaluate(pert);
      splitPoints.Add(splitPoint);
    }

    foreach (IwVector3d point in splitPoints)
    {
      OrigPoly.MakeVertexSplitPolyEdge(edge, point, out _, out _);
    }
  }

  /// <summary>
  /// Inserts edge just before the element whose CW neighbour it is, which keeps the side in order.
  /// If no element has it as CW neighbour, the edge is appended at the end.
  /// </summary>
  internal void AddEdgeIntoSide(IwTArray<IwPolyEdge> side, IwPolyEdge edge)
  {
    for (int index = 0; index < side.Size; index++)
    {
      if (side[index].CWPolyEdge == edge)
      {
        side.InsertAt(index, edge);
        return;
      }
    }
    side.Add(edge);
  }

  #endregion

  /// <summary>
  /// Repeats passes over the faces along the FTA's boundary edges, filling those with five or more
  /// edges using the boundary-aware variant. The boundary edges are recomputed before the first
  /// pass and after every pass.
  /// </summary>
  internal void Split5SidedFacesInFTASkipBoundary(IwFlowTransitionArea fta, out bool splitMade)
  {
    splitMade = false;
    // First Split Along the Boundary Edges...
    fta.FindCCWBoundaryEdges(10000);

    bool success;
    do
    {
      success = false;
      HashSet<IwPolyFace> facesToProcess = new HashSet<IwPolyFace>();

      foreach (IwBoundaryEdge boundary in fta.BoundaryEdges)
      {
        foreach (IwPolyEdge edge in boundary.EdgesOfBoundary)
        {
          if (edge.PolyFace != null)
            facesToProcess.Add(edge.PolyFace);
        }
      }

      foreach (IwPolyFace face in facesToProcess)
      {
        if (face.GetNumberOfPolyEdges() >= 5)
        {
          FillInFiveSidedOrMoreSquareFaceSkipBoundary(face, out bool localSplitMade);
          if (localSplitMade == true)
          {
            success = true;
            splitMade = true;
          }
        }
      }

      // Boundary edges change after cuts, so they are rebuilt before the while condition decides
      // on another pass.
      fta.FindCCWBoundaryEdges(10000);
    }while(success);
  }

  /// <summary>
  /// Repeats fill passes until one makes no successful fill. With justSplitExterior, only faces on
  /// the FTA's boundary edges are tried. Otherwise all faces of the area are tried, under an extra
  /// condition on their neighbours.
  /// </summary>
  internal void Split5SidedFacesInFTA(IwFlowTransitionArea fta, bool justSplitExterior, out bool splitMade)
  {
    splitMade = false;
    IwTArray<IwPolyEdge> localEdges = new IwTArray<IwPolyEdge>();

    bool success;
    do
    {
      success = false;
      HashSet<IwPolyFace> facesToProcess = new HashSet<IwPolyFace>();

      foreach (IwBoundaryEdge boundary in fta.BoundaryEdges)
      {
        foreach (IwPolyEdge edge in boundary.EdgesOfBoundary)
        {
          if (edge.PolyFace != null)
            facesToProcess.Add(edge.PolyFace);
        }
      }

      if (justSplitExterior)
      {
        foreach (IwPolyFace face in facesToProcess)
        {
          if (face.GetNumberOfPolyEdges() >= 5)
          {
            FillInFiveSidedOrMoreSquareFace(face, null, out bool localSplitMade);
            if (localSplitMade == true)
            {
              success = true;
              splitMade = true;
            }
          }
        }
      }
      else
      {
        // The pass iterates an array built from FacesInArea before filling, because fills add new
        // faces to the area.
        IwTArray<IwPolyFace> allFacesInArea = new IwTArray<IwPolyFace>(fta.FacesInArea);
        foreach (IwPolyFace face in allFacesInArea)
        {
          if (face.GetNumberOfPolyEdges() >= 5)
          {
            face.GetPolyEdges(localEdges);
            bool allFacesInSide = true;
            foreach (IwPolyEdge edge in localEdges)
            {
              // A face is filled only if every manifold edge whose start vertex has valence below
              // 4 has its radial face inside this FTA.
              if (edge.StartVertex.ComputeValence() < 4 && edge.IsManifold())
              {
                IwPolyFace radialFace = edge.Radial.PolyFace;
                if (fta.FacesInArea.Contains(radialFace)==false)
                  allFacesInSide = false;
              }
            }

            if (allFacesInSide)
            {
              FillInFiveSidedOrMoreSquareFace(face, null, out bool localSplitMade);
              if (localSplitMade == true)
              {
                success = true;
                splitMade = true;
              }
            }
          }
        }
      }
    }while(success);
  }


  /// <summary>
  /// A boundary edge can expand only if every edge of it is live and not lamina, and its radial
  /// face is not in any FTA and is not a triangle. Both end vertices must also have valence 4 or
  /// less; for an empty boundary it returns true.
  /// </summary>
  internal bool CanExpandBoundaryEdge(IwFlowTransitionArea fta, IwBoundaryEdge boundaryEdge)
  {
    foreach (IwPolyEdge edge in boundaryEdge.EdgesOfBoundary)
    {
      if (edge.IsDisposed)
        return (false);
      if (edge.IsLamina())
        return (false);
      IwPolyFace radialFace = edge.Radial.PolyFace;
      if (this.FaceToAreaMap.ContainsKey(radialFace))
        return (false);
      int startValence = edge.StartVertex.ComputeValence();
      int endValence = edge.EndVertex.ComputeValence();
      if (startValence > 4 || endValence > 4)
        return (false);
      if (radialFace.GetNumberOfPolyEdges() == 3)
        return (false);

    }
    return (true);
  }

  /// <summary>
  /// Sorts areas in ascending order of face count, in place, and stops early after a pass with no
  /// swap.
  /// </summary>
  internal void BubbleSortFTAArray(IwTArray<IwFlowTransitionArea> ftaArray)
  {
    for (int count = 0; count < ftaArray.Size - 1; count++)
    {
      bool switched = false;
      for (int index = 0; index < ftaArray.Size - 1; index++)
      {
        IwFlowTransitionArea oldArea = ftaArray[index];
        IwFlowTransitionArea newArea = ftaArray[index + 1];

        int sizeOld = oldArea.FacesInArea.Count;
        int sizeNew = newArea.FacesInArea.Count;
        if (sizeOld > sizeNew)
        {
          switched = true;
          ftaArray[index] = newArea;
          ftaArray[index + 1] = oldArea;
        }
      }
      if (switched == false)
        break;
    }
  }

        /// <summary>
        /// Disposed faces are skipped, since faces handled earlier in the loop may be disposed
        /// during cleanup.
        /// </summary>
        internal void FillIn6SidedAndUp()
        {
            foreach (IwPolyFace polyFace in this.OrigPoly.GetPolyFaces())
            {
                if (!polyFace.IsDisposed && polyFace.GetNumberOfPolyEdges() >= 6)
                {
                    IwQuadWrapCleanup.FillIn6SidedAndUpFace(polyFace, this.OrigPoly, this.Mesh);
                }
            }
        }

        // This function traces around the FTA Boundary...
        internal IwTArray<IwPolyFace> GetFacesInTraceArea(IwPolyFace face)
      {
          IwTArray<IwPolyFace> traceArea = new IwTArray<IwPolyFace>();
	       traceArea.Add(face);
          // The hash records every visited face, so each face is queued once and the walk ends.
          IwHashArray<IwPolyFace> traceAreaHash = new IwHashArray<IwPolyFace>(traceArea, 20);
          IwPolyFace.CreateArray();
	       IwTArray<IwPolyFace> facesToCheck = IwPolyFace.CreateArray();
	       facesToCheck.Add(face);
	       IwTArray<IwPolyFace> nextfaceToCheck = IwPolyFace.CreateArray();
	       IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
	       // A breadth-first walk: each round crosses the edges of the current layer to their
	       // radial faces and collects unvisited ones as the next layer. Edges in TracedEdges act
	       // as walls that are never crossed.
	       while(facesToCheck.Size>0)
	       {
	          nextfaceToCheck.ReSet();
	  		  foreach(IwPolyFace curFace in facesToCheck)
		      {
        		 curFace.GetPolyEdges(faceEdges);

     	     	 foreach(IwPolyEdge edge in faceEdges)
     	     	 {
     	     	   if (this.TracedEdges.Contains(edge))
                      continue;
                   IwPolyEdge radial = edge.Radial;
   	     	 	   if (radial==null)
     	     	  	   continue;

		   	       IwPolyFace newFace = radial.PolyFace;
     	          	
                   if (newFace==null)
   	     	  	   continue;
    		   	     if (traceAreaHash.Contains(newFace)==false)
	      	     	{
           	    	  traceAreaHash.AddUnique(newFace);
	                  nextfaceToCheck.Add(newFace);
	            	}
	         	  }
		      }
		      if (nextfaceToCheck.Size==0)
                 break;
		      facesToCheck.ReSet();
		      facesToCheck.Append(nextfaceToCheck);
      	  }
      	  return traceArea;
      }

  /// <summary>
  /// Only areas with more than one face that are not already four-sided are handled. The area is
  /// grown before its validity is checked and a three-sided fixup is applied.
  /// </summary>
  internal void RepaveFlowTransitionArea(IwFlowTransitionArea fta)
  {
    if (fta.FacesInArea == null)
      return;
    if (fta.FacesInArea.Count > 1 && fta.IsFourSided() == false)
    {
      IwTArray<IwPolyFace> localFaces = new IwTArray<IwPolyFace>();
      bool edgesAdded = false;
      foreach (IwBoundaryEdge boundaryEdge in fta.BoundaryEdges)
      {
        foreach (IwPolyEdge edge in boundaryEdge.EdgesOfBoundary)
        {
          if (edge.IsManifold() == true)
          {
            IwPolyEdge radial = edge.Radial;
            // Radial faces across the boundary that are not quads are pulled into the area.
            if (radial.PolyFace.GetNumberOfPolyEdges() != 4)
            {
              fta.AddFaceIntelligently(radial.PolyFace);
              edgesAdded = true;
            }

            IwPolyVertex start = edge.StartVertex;
            // Each boundary start vertex whose valence is not 4 brings all of its faces into the
            // area.
            if (start.ComputeValence() != 4)
            {
              start.GetPolyFaces(localFaces);
              foreach (IwPolyFace face in localFaces)
              {
                fta.AddFaceIntelligently(face);
                edgesAdded = true;
              }
            }
          }
        }
      }
      // After any growth, concave pockets are filled and the boundary edges are rebuilt, so the
      // validity check and area type see the enlarged area.
      if (edgesAdded)
      {
        IwTArray<IwFlowTransitionArea> ftaArray = new IwTArray<IwFlowTransitionArea>();
        fta.FillInConcaveAreas(ftaArray);
        fta.FindCCWBoundaryEdges(10000);
      }
      // Only valid areas go on, and only those whose type is ThreeSided are passed to
      // Fixup3And5SidedArea.
      if (fta.IsValidForRepaving() == false)
        return;

      if (fta.TypeOfArea == AreaType.ThreeSided)
        this.Fixup3And5SidedArea(fta);
    }
  }

  /// <summary>
  /// Applies RepaveFlowTransitionArea to each area, in order, from an array built from
  /// TransitionAreas.
  /// </summary>
  internal void RepaveFlowTransitionAreasWhenPossible()
  {
    IwTArray<IwFlowTransitionArea> ftaArray = new IwTArray<IwFlowTransitionArea>(this.TransitionAreas);
    for (int index = 0; index < ftaArray.Size; index++)
    {
      IwFlowTransitionArea fta = ftaArray[index];
      this.RepaveFlowTransitionArea(fta);
    }
  }



  #endregion
}
