using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Applications
{
  internal partial class IwCreateFacesOnWirePolyBrep
  {
    /// <summary>
    /// Returns true as soon as any corner of the loop has an edge that leaves it into the sector
    /// between the incoming and outgoing path edges, within maxAngleOffPlaneDeg of the plane whose
    /// normal is pathNorm. An empty loop has no corners to test and returns false.
    /// </summary>
    internal bool DoesLoopHaveInteriorEdge(IwTArray<IwPolyEdge> loopPath, IwVector3d pathNorm, double maxAngleOffPlaneDeg)
    {
      // iterate over corners in loop to find an edge that can appear after corner
      for (int i = 0; i <= loopPath.Size; i += 1)
      {
        if (DoesCornerHaveInteriorEdge(loopPath, pathNorm, i, maxAngleOffPlaneDeg, out IwPolyEdge interiorEdge))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// For a wire edge, the radial edge starts at this edge's far end, so the result is the vector
    /// from this edge's start to its end.
    /// </summary>
    internal IwVector3d GetWireCCWVector(IwPolyEdge edge)
    {
      return edge.Radial.StartPoint - edge.StartPoint;
    }

    // checks all edges that attach at corner to see if any go into the interior of the loop
    internal bool DoesCornerHaveInteriorEdge(IwTArray<IwPolyEdge> loopPath, IwVector3d pathNormal, int indexOfCorner, double maxAngleOffPlaneDeg, out IwPolyEdge foundInteriorEdge)
    {
      foundInteriorEdge = null;
      IwPolyEdge currentEdge, nextEdge;

      IwTArray<IwPolyEdge> edgesFromCorner = new IwTArray<IwPolyEdge>();
      if (indexOfCorner == 0)
      {
        nextEdge = loopPath[0];
        currentEdge = loopPath.LastElement;
      }
      else if (indexOfCorner == loopPath.Size)
      {
        currentEdge = loopPath.LastElement;
        nextEdge = loopPath[0];
      }
      else
      {
        currentEdge = loopPath[indexOfCorner - 1];
        nextEdge = loopPath[indexOfCorner];
      }
      nextEdge.StartVertex.GetStartingPolyEdges(edgesFromCorner);
      // The incoming edge is reversed so that both vectors point away from the corner vertex and
      // the sector test sweeps from the arrival direction around to the departure direction.
      IwVector3d currentEdgeCCW = -GetWireCCWVector(currentEdge); // the direction the edge came from, so that we can rotate through the other potential options in CCW order
      IwVector3d nextEdgeCCW = GetWireCCWVector(nextEdge);
      // This cross product is near zero when the incoming edge is parallel to the path normal or
      // has zero length. The squared-length limit of 1e-24 equals a length of 1e-12.
      IwVector3d sectorNormCCW = currentEdgeCCW * pathNormal; // normal for CCW rotation test
      if (sectorNormCCW.LengthSquared() < 1e-24)
      {
        return false; // the path is doubling back on itself here, just exit
      }
      // ignore the next and current edges and find one that's CCW from currentEdgeCCW, but closest to it
      foreach (IwPolyEdge edge in edgesFromCorner)
      {
        // skip current edge, next edge, and lamina edges that bound the wire
        if (edge == nextEdge || edge == currentEdge.Radial || edge.Radial == null)
        {
          continue;
        }
        IwPolyVertex otherVertex = edge.Radial.StartVertex;
        if (!VertexNormals.ContainsKey(otherVertex))
        {
          // Poly may not be a closed thing (like single face); this edge won't be counted as internal to the path
          continue;
        }
        // A far vertex whose normal points against the path normal is on the other side of the
        // surface, so its edge is not counted as entering the loop.
        if (VertexNormals[otherVertex].Dot(pathNormal) < 0.0) // expect well positioned 
        {
          continue; // this edge peels away from the loop, it could still wiggle in a bad way, but ignore it for now
        }
        IwVector3d otherEdgeCCW = GetWireCCWVector(edge);
        if (!otherEdgeCCW.IsInsideSector(currentEdgeCCW, sectorNormCCW, nextEdgeCCW))
        {
          continue; // this is not in the sector we are concerned with
        }
        // this is in the sector we care about, but is it in internal to loop?
        // it could have a normal perpendicular but still not be internal
        // detect this by projecting the edge on to the path's normal
        IwGeometryUtilities.VectorProjectToPlane(otherEdgeCCW, pathNormal, out IwVector3d projectedToPathPlane);
        double angleOffPlane = projectedToPathPlane.AngleBetweenInDegrees(otherEdgeCCW);
        if (angleOffPlane < maxAngleOffPlaneDeg)
        {
          // if it's within clamp, it's good (e.g. on a ramp), also good enough if it's fairly perpendicular
          foundInteriorEdge = edge;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Walks one step around a face. At the far vertex of currentEdge it picks the outgoing edge
    /// with the smallest counterclockwise angle from the direction back toward currentEdge's start,
    /// measured about the vertex normal. VertexNormals must hold an entry for that vertex.
    /// issueFound is set when a candidate's radial is already in the loop or when no candidate
    /// exists, and null is returned only in the second case.
    /// </summary>
    internal IwPolyEdge GetNextEdgeInFace(IwPolyEdge currentEdge, IwTArray<IwPolyEdge> edgesAlreadyInLoop, out bool issueFound)
    {
      issueFound = false;
      double tol = Poly.Tolerance;
      // we are starting with the current edge, need to find the next radial edge
      IwVector3d pt1 = currentEdge.StartPoint;
      IwPolyEdge radialEdge = currentEdge.Radial;
      IwVector3d pt2 = radialEdge.StartPoint;
      IwPolyVertex startVertex = radialEdge.StartVertex;
      IwVector3d normalAtStartVertex = VertexNormals[radialEdge.StartVertex];
      IwVector3d startVector = pt1 - pt2;
      IwTArray<IwPolyEdge> edgesAtVertex = new IwTArray<IwPolyEdge>();
      startVertex.GetStartingPolyEdges(edgesAtVertex);

      // Starts near the largest double, so the first candidate always replaces it.
      double largestAngleDeg = 1.7976931348623158e+307;
      int foundEdgeIndex = -1;
      for (int i = 0; i < edgesAtVertex.Size; i++)
      {
        IwPolyEdge polyEdge = edgesAtVertex[i];
        // ignore any edges that are on the lamina edges (those should go from the current edge to the radial edge)
        IwPolyLoop owningLoop = polyEdge.ListOwner as IwPolyLoop;
        if (owningLoop != null)
        {
          continue;
        }
        IwPolyEdge polyRadial = polyEdge.Radial;
        if (polyRadial == currentEdge)
        {
          continue; // U turn
        }
        // the loop should not hit an edge that's already been used
        if (edgesAlreadyInLoop.DoesContainElement(polyRadial))
        {
          // Repeated use is recorded but does not reject the edge, so the caller still receives a
          // direction to follow.
          issueFound = true;
        }
        IwVector3d polyRadialStart = polyRadial.StartPoint;
        IwVector3d currentVector = polyRadialStart - pt2;
        double currentAngleDegrees = normalAtStartVertex.CCWPositiveAngleBetweenInDegrees(currentVector, startVector);
        if (currentAngleDegrees < largestAngleDeg)
        {
          largestAngleDeg = currentAngleDegrees;
          foundEdgeIndex = i;
        }
      }
      if (foundEdgeIndex == -1)
      {
        issueFound = true;
        return null;// can't find a version of the path that wasn't used yet, need to put in a lamina
      }
      else
      {
        return edgesAtVertex[foundEdgeIndex];
      }
    }

    /// <summary>
    /// Repeats until a pass finds no lamina-bounded face to delete, because each deletion can turn
    /// neighbouring edges into lamina edges.
    /// </summary>
    internal void CloseLaminaHolesInNonManPoly()
    {
      // find lamina holes (not radial faces)
      IwTArray<IwPolyEdge> edges = Poly.GetPolyEdges();
      IwTArray<IwPolyEdge> temp = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> edgesAtStart = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> edgesAtEnd = IwPolyEdge.CreateArray();
      bool promotedFaceToCoverLaminaHole = false;
      while (!promotedFaceToCoverLaminaHole)
      {
        promotedFaceToCoverLaminaHole = true;
        HashSet<IwPolyFace> facesToRemove = new HashSet<IwPolyFace>();
        foreach (IwPolyEdge edge in edges)
        {
          if (edge.IsLamina())
          {
            IwPolyVertex startVertex = edge.StartVertex;
            IwPolyVertex endVertex = edge.EndVertex;
            startVertex.GetStartingPolyEdges(temp);
            endVertex.GetStartingPolyEdges(edgesAtEnd);

            // do not remove faces if there exist manifold or lamina edges other than the lamina edge or radial edge
            int numManifoldEdge = 0;
            // Each count starts at 1 for the lamina edge being examined, so a value equal to the
            // number of edges at the vertex means every edge there is lamina.
            int numLaminaStart = 1, numLaminaEnd = 1;
            foreach (IwPolyEdge edgeAtStart in temp)
            {
              if (edgeAtStart != edge && edgeAtStart.IsLamina())
              {
                numManifoldEdge++;
                numLaminaStart++;
              }
            }
            foreach (IwPolyEdge edgeAtEnd in edgesAtEnd)
            {
              if (edgeAtEnd != edge.Radial && edgeAtEnd.IsLamina())
              {
                numManifoldEdge++;
                numLaminaEnd++;
              }
            }

            if (numManifoldEdge == 0 || numLaminaStart == temp.Size || numLaminaEnd == edgesAtEnd.Size)
            {
              // Only one face of each mate pair is queued, so deletion is never asked to remove
              // both sides of the same face.
              if (!facesToRemove.Contains(edge.PolyFace.Mate))
              {
                facesToRemove.Add(edge.PolyFace);
              }
            }
          }
        }
        if (facesToRemove.Count == 0)
        {
          break;
        }
        promotedFaceToCoverLaminaHole = false; // postpone finishing so we can do over list of edges again
        Poly.DeleteNonManifoldPolyFaces(facesToRemove);
        edges = Poly.GetPolyEdges();
      }
    }

    /// <summary>
    /// A shell is kept when it has more than 1% of all faces and more than 20 faces, and more than
    /// a quarter of its faces are exterior. For example, with 5000 faces a shell needs more than 50
    /// faces, and with 80 faces it needs more than 20 exterior ones.
    /// </summary>
    internal HashSet<IwPolyShell> FindNonManifoldShellsToKeep()
    {
      int numberOfFaces = Poly.GetPolyFaces().Size;
      HashSet<IwPolyShell> goodShells = new HashSet<IwPolyShell>();
      IwTArray<IwPolyFace> polyFaces = IwPolyFace.CreateArray();
      foreach (IwPolyShell polyShell in Poly.GetPolyShells())
      {
        polyShell.GetPolyFaces(polyFaces);
        if (polyFaces.Size > numberOfFaces / 100 && polyFaces.Size > 20)
        {
          // when the shell is big enough, looked at faces that are closer to exterior (filter out radials that are deep inside poly, but maybe on its own)
          int numExteriorFaces = 0;
          {
            IwPolyFace firstExteriorFace = null;
            foreach (IwPolyFace face in polyFaces)
            {
              if (face.IsExteriorFace)
              {
                numExteriorFaces++;
                if (firstExteriorFace == null)
                {
                  firstExteriorFace = face;
                }
              }
            }
          }

          // if too many of the exterior faces are missing, the shell is probably deep within the volume
          if (numExteriorFaces > polyFaces.Size / 4)
          {
            // this looks like a good outer shell
            goodShells.Add(polyShell);
          }
        }
      }
      return goodShells;
    }

    /// <summary>
    /// Removes the faces of a shell that has fewer than maxNumberOfFacesToRemove faces when every
    /// face's mate lies in one neighbour shell that is also that small. The neighbour is then
    /// marked so that it is not removed as well. A shell with no faces would fail at polyFaces[0].
    /// </summary>
    internal void RemoveSmallShellsInSpace(int maxNumberOfFacesToRemove)
    {
      // find small shells that are completely separated from the outer shell (i.e. in space)
      Poly.BuildNonManifoldRegionsAndShells();
      IwTArray<IwPolyShell> polyShells = Poly.GetPolyShells();
      HashSet<IwPolyFace> toRemove = new HashSet<IwPolyFace>();
      HashSet<IwPolyShell> toLeave = new HashSet<IwPolyShell>();
      foreach (IwPolyShell polyShell in polyShells)
      {
        if (toLeave.Contains(polyShell))
        {
          continue;
        }
        IwTArray<IwPolyFace> polyFaces = polyShell.GetPolyFaces();
        if (polyFaces.Size < maxNumberOfFacesToRemove)
        {
          // all neighbors must be the similarly sized
          IwPolyShell firstNeighborShell = polyFaces[0].Mate.PolyShell;
          bool allSameNeighbors = true;
          foreach (IwPolyFace polyFace in polyFaces)
          {
            if (polyFace.Mate.PolyShell != firstNeighborShell)
            {
              allSameNeighbors = false;
            }
          }
          if (allSameNeighbors)
          {
            int neighborShells = firstNeighborShell.GetPolyFaces().Size;
            if (neighborShells < maxNumberOfFacesToRemove)
            {
              toLeave.Add(polyShell);
              toLeave.Add(firstNeighborShell);
              foreach (IwPolyFace polyFace in polyFaces)
              {
                toRemove.Add(polyFace);
              }
            }
          }
        }
      }
      // Shells are rebuilt first in the next step, because this deletion changes shell membership.
      Poly.DeletePolyFaces(toRemove, false, true, true);
    }

    /// <summary>
    /// Removes a small shell whose faces all have mates in a single good shell. This takes in small
    /// pockets attached to the kept outer shells.
    /// </summary>
    internal void RemoveSmallShellsAdjacentToGoodShells(int maxNumberOfFacesToRemove)
    {
      Poly.BuildNonManifoldRegionsAndShells();
      HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();

      // find any shells that are not in the goodshells list that are adjacent to a good shell
      IwTArray<IwPolyShell> polyShells = Poly.GetPolyShells();
      HashSet<IwPolyFace> toRemove = new HashSet<IwPolyFace>();
      HashSet<IwPolyShell> toLeave = new HashSet<IwPolyShell>();
      foreach (IwPolyShell polyShell in polyShells)
      {
        if (toLeave.Contains(polyShell))
        {
          continue;
        }
        IwTArray<IwPolyFace> loopfaces = polyShell.GetPolyFaces();
        if (loopfaces.Size < maxNumberOfFacesToRemove)
        {
          // all neighbors must be the similarly sized
          IwPolyShell firstNeighborShell = loopfaces[0].Mate.PolyShell;
          if (goodShells.Contains(firstNeighborShell))
          {
            bool allSameNeighbor = true;
            foreach (IwPolyFace polyFace in loopfaces)
            {
              if (polyFace.Mate.PolyShell != firstNeighborShell)
              {
                allSameNeighbor = false;
              }
            }
            if (allSameNeighbor)
            {
              toLeave.Add(polyShell);
              foreach (IwPolyFace polyFace in loopfaces)
              {
                toRemove.Add(polyFace);
              }
            }
          }
        }
      }
      Poly.DeletePolyFaces(toRemove, false, true, true);
    }

    /// <summary>
    /// A face pair is deleted when its two sides are both in good shells or both outside them. Only
    /// a pair with one good side separates a kept volume from the outside. Each pair is checked
    /// once.
    /// </summary>
    internal void RemoveFacesNotBoundingGoodShells()
    {
      Poly.BuildNonManifoldRegionsAndShells();
      HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();

      HashSet<IwPolyFace> toRemove = new HashSet<IwPolyFace>();

      IwTArray<IwPolyFace> polyFaces = Poly.GetPolyFaces();
      HashSet<IwPolyFace> keep = new HashSet<IwPolyFace>();

      foreach (IwPolyFace face in polyFaces)
      {
        IwPolyFace mate = face.Mate;
        if (keep.Contains(face) || keep.Contains(mate))
        {
          continue;
        }
        keep.Add(face);
        keep.Add(mate);
        bool goodFace = goodShells.Contains(face.PolyShell);
        bool goodMate = goodShells.Contains(mate.PolyShell);
        if (goodFace == goodMate)
        {
          // both sides are good or both are not, so the face does not bound a good shell
          if (!toRemove.Contains(face.Mate))
          {
            toRemove.Add(face);
          }
        }
      }
      Poly.DeleteNonManifoldPolyFaces(toRemove);
    }

    /// <summary>
    /// Repeats until no edge is lamina, since deleting a face exposes new lamina edges on its
    /// neighbours.
    /// </summary>
    internal void RemoveLaminaEdgeFaces()
    {
      // if any face has at least one lamina edge, it should be removed
      bool promotedFaceToCoverLaminaEdge = false;
      while (!promotedFaceToCoverLaminaEdge)
      {
        HashSet<IwPolyFace> toRemove = new HashSet<IwPolyFace>();
        IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
        foreach (IwPolyEdge polyEdge in polyEdges)
        {
          if (polyEdge.IsLamina())
          {
            IwPolyFace face = polyEdge.PolyFace;
            if (!toRemove.Contains(face) && !toRemove.Contains(face.Mate))
            {
              toRemove.Add(face);
            }
          }
        }
        if (toRemove.Count == 0)
        {
          break;
        }
        Poly.DeleteNonManifoldPolyFaces(toRemove);
      }
    }

    /// <summary>
    /// The order matters. Lamina faces go first so that shells can be classified, small shells are
    /// then cleared and the good set is computed again, and only then are edges and vertices split
    /// before the final manifold rebuild.
    /// </summary>
    internal void KeepLargerShellsAndMakeManifold()
    {
      CheckNonManifoldEdgesSectoring();

      RemoveLaminaEdgeFaces();

      RemoveFacesNotBoundingGoodShells();

      RemoveSmallShellsInSpace(30);
      RemoveSmallShellsAdjacentToGoodShells(30);
      RemoveFacesNotBoundingGoodShells();

      SplitAndAverageNonManifoldEdgesAndVertices();

      Poly.BuildNonManifoldRegionsAndShells();
      HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();
      Poly.MakeManifoldAgain(goodShells);
    }
    /// <summary>
    /// Checks every non-manifold edge for a consistent rotation order of its radial faces around
    /// the edge. When the order is not as expected it draws the faces involved and asserts.
    /// </summary>
    internal void CheckNonManifoldEdgesSectoring()
    {
      Console.WriteLine("CheckNonManifoldEdgesSectoring");
      IwTArray<IwPolyEdge> edges = Poly.GetPolyEdges();
      IwTArray<IwPolyEdge> radials = IwPolyEdge.CreateArray();
      foreach (IwPolyEdge edge in edges)
      {
        if (edge.IsNonManifold())
        {
          edge.GetAllRadials(radials);
          if (radials.Size > 8)
          {
            IwAssert.Fails(); // unexpected for now
          }
          IwPolyEdge radial1 = edge.Radial;
          IwPolyEdge radial2 = edge.Mate.Radial;

          IwVector3d normMate1 = edge.PolyFace.GetNormal(true);
          IwVector3d normRadial1 = radial1.PolyFace.GetNormal(true);
          IwVector3d normRadial2 = radial2.PolyFace.GetNormal(true);
          IwVector3d normEdgeMate1 = edge.ComputeBinormal();

          IwVector3d edgeDir = radial1.CCWVector;
          IwVector3d normRadial1Zero = radial1.ComputeBinormal();
          IwVector3d normRadial2Zero = radial2.ComputeBinormal();

          var angle1 = edgeDir.CCWPositiveAngleBetweenInDegrees(normRadial1Zero, normEdgeMate1);
          var angle2 = edgeDir.CCWPositiveAngleBetweenInDegrees(normRadial1Zero, normRadial2Zero);
          // Angles within 0.001 degrees of each other cannot be ordered reliably.
          if (Math.Abs(angle1 - angle2) < 0.001)
          {
            IwAssert.Fails();
          }

          if (angle1 >= angle2)
          {
            IwVector3d midPt = (edge.StartPoint + edge.EndPoint) / 2.0;
            Gfx.Erase();
            radial1.Draw();
            Gfx.Cyan();
            edge.Draw();
            Gfx.Cyan();
            normEdgeMate1.Draw(midPt);
            Gfx.Blue();
            normRadial1Zero.Draw(midPt);
            normRadial1.Draw(midPt);
            Gfx.Red();
            normRadial2Zero.Draw(midPt);
            Gfx.Show(false);
            IwAssert.Fails("CheckNonManifoldEdgesSectoring");
          }
        }
      }
    }
    /// <summary>
    /// Checks the sectors of edges that meet at a vertex. When there is more than one sector, each
    /// sector after the first moves onto a new vertex at the same point, and true is returned. The
    /// first sector stays on the original vertex. newVertices is null when false is returned.
    /// </summary>
    internal bool CanSplitNonManifoldVertex(IwPolyVertex vertex, out IwTArray<IwPolyVertex> newVertices)
    {
      newVertices = null;
      IwTArray<IwPolyEdge> temp = IwPolyEdge.CreateArray();
      IwTArray<int> sectorNumbers = new IwTArray<int>(); // 1 for manifold, >1 for non manifold
      IwTArray<IwPolyEdge> temp2 = new IwTArray<IwPolyEdge>();
      HashSet<IwPolyEdge> edgesUsed = new HashSet<IwPolyEdge>();
      vertex.FindConnectedEdgeSectors(temp, sectorNumbers); // gets sector separation counts
      if (sectorNumbers.Size > 1)
      {
        newVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwTArray<IwPolyEdge>> edgeSectors = new IwTArray<IwTArray<IwPolyEdge>>();

        int index = 0;
        for (int i = 0; i < sectorNumbers.Size; i++)
        {
          bool alreadyAdded = false;
          // Sectors are stored one after another in temp, and sectorNumbers[i] gives each one's
          // length. index must advance past skipped sectors as well as used ones.
          for (int j = 0; j < sectorNumbers[i]; j++)
          {
            if (edgesUsed.Contains(temp[j + index]))
            {
              alreadyAdded = true;
            }
          }
          if (alreadyAdded)
          {
            index += sectorNumbers[i];
            continue;
          }
          IwTArray<IwPolyEdge> edgesInSector = new IwTArray<IwPolyEdge>();
          edgeSectors.Add(edgesInSector);
          for (int j = 0; j < sectorNumbers[i]; j++)
          {
            // we know index is the start of a potential sector
            edgesInSector.Add(temp[index++]);
            edgesInSector.LastElement.GetAllNonManifoldRadialsWithSameStartVertex(temp2); // we may not need the all here, but shouldnt' be much more expensive, temp2 is discarded
            foreach (var item in temp2)
            {
              edgesUsed.Add(item); // add all radials too to skip those
            }
          }
        }
        for (int i = 1; i < edgeSectors.Size; i++)
        {
          // create a new vertex for each split
          IwPolyVertex newVertex = new IwPolyVertex(vertex.Point, vertex.Tolerance);
          Poly.VertexListHead.PostInsert(newVertex);

          IwTArray<IwPolyEdge> edgesInSector = edgeSectors[i];
          foreach (IwPolyEdge edge in edgesInSector)
          {
            // get all the manifold connected edges from this edge
            edge.GetAllNonManifoldRadialsWithSameStartVertex(temp);
            foreach (IwPolyEdge manifoldConnected in temp)
            {
              // remove from old vertex
              vertex.RemovePolyEdge(manifoldConnected);
              // add to the new vertex
              newVertex.AddPolyEdge(manifoldConnected);
            }
          }
          newVertices.Add(newVertex);
        }
        // leave the first sector untouched
        return true;
      }
      return false;
    }

    internal void SplitAndAverageNonManifoldEdgesAndVertices()
    {
      // find any non-manifold edges that don't need to be split and split them
      HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();
      IwTArray<IwPolyEdge> edges = Poly.GetPolyEdges();
      IwTArray<IwPolyEdge> radials = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> edges1 = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> edges2 = IwPolyEdge.CreateArray();
      foreach (IwPolyEdge edge in edges)
      {
        if (edge.IsNonManifold())
        {
          edge.GetAllNonManifoldRadials(radials);
          // these should be in a very consistent order
          if (radials.Size != 8)
          {
            IwAssert.Message("Unhandled case in SplitAndAverageNonManifoldEdgesAndVertices");
          }
          else
          {
            IwPolyEdge preservedEdge = null;
            foreach (IwPolyEdge radial in radials)
            {
              if (goodShells.Contains(radial.PolyFace.PolyShell))
              {
                preservedEdge = radial;
                break;
              }
            }
            if (preservedEdge == null)
            {
              preservedEdge = edge;
            }
            else
            {
              // common case, split non-manifold into two manifolds
              IwPolyEdge edge1 = preservedEdge.Mate.Radial.Mate;
              IwPolyEdge radial1 = preservedEdge.Radial;
              IwPolyEdge radial1mate = radial1.Mate.Radial.Mate;
              edges1.Add(preservedEdge);
              edges2.Add(radial1);

              preservedEdge.Radial = edge1;
              edge1.Radial = preservedEdge;
              radial1.Radial = radial1mate;
              radial1mate.Radial = radial1;
            }
          }
        }
      }

      foreach (IwPolyVertex vertex in Poly.GetPolyVertices())
      {
        if (CanSplitNonManifoldVertex(vertex, out IwTArray<IwPolyVertex> newVertices))
        {
          foreach (var item in newVertices)
          {
            AverageVertex(item, 0.85);
          }
          AverageVertex(vertex, 0.85);
        }
      }
      IwTArray<IwPolyEdge> rebuildPolys = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> newPolys = IwPolyEdge.CreateArray();
      for (int i = 0; i < edges1.Size; i++)
      {
        IwPolyEdge edge1 = edges1[i];
        IwPolyEdge edge2 = edges2[i];
        // only split if radials are offset (completely split), otherwise it's not possible to create good non-manifold split / edges
        if (edge1.StartVertex == edge2.EndVertex && edge1.EndVertex == edge2.StartVertex) // non-manifold edge become manifold split edge
        {
          IwPolyEdge edge2Radial = edge1.Radial;
          IwPolyEdge edge1Radial = edge2.Radial;
          edge1.Radial = edge2;
          edge2.Radial = edge1;
          edge2Radial.Radial = edge1Radial;
          edge1Radial.Radial = edge2Radial;

          // repeat the split on the mate side, keeping connection to first edges
          edge1 = edge1.Mate;
          IwPolyEdge edge1RadialMateNext = edge1.Mate.Radial.Mate;
          IwPolyEdge edge1Mate = edge1.Radial;
          IwPolyEdge edge1Gap = edge1Mate.Mate.Radial.Mate;
          rebuildPolys.Add(edge1);
          newPolys.Add(edge1Mate);

          edge1.Radial = edge1RadialMateNext;
          edge1RadialMateNext.Radial = edge1;
          edge1Mate.Radial = edge1Gap;
          edge1Gap.Radial = edge1Mate;
        }
      }
      for (int i = 0; i < rebuildPolys.Size; i++)
      {
        IwPolyEdge edgeToSplit = rebuildPolys[i];
        if (CanSplitNonManifoldVertex(edgeToSplit.StartVertex, out IwTArray<IwPolyVertex> newStartVertices))
        {
          foreach (var item in newStartVertices)
          {
            AverageVertex(item, 0.85);
          }
          AverageVertex(edgeToSplit.StartVertex, 0.85);
        }
        if (CanSplitNonManifoldVertex(edgeToSplit.EndVertex, out IwTArray<IwPolyVertex> newEndVertices))
        {
          foreach (var item in newEndVertices)
          {
            AverageVertex(item, 0.85);
          }
          AverageVertex(edgeToSplit.EndVertex, 0.85); // the edge may push into a noisy region
        }
      }
    }

    /// <summary>
    /// Moves the vertex toward the mean end point of its outgoing edges. The weight sets how far it
    /// moves: 0 leaves it in place and 1 moves it onto the mean. For example, with a weight of
    /// 0.85, a vertex at 0 whose neighbours average 10 moves to 8.5. A vertex with no outgoing
    /// edges divides by zero.
    /// </summary>
    internal void AverageVertex(IwPolyVertex vertex, double weightOfAverage)
    {
      IwTArray<IwPolyEdge> edgesAtVertex = IwPolyEdge.CreateArray();
      vertex.GetStartingPolyEdges(edgesAtVertex);
      IwVector3d sum = IwVector3d.Zero;
      foreach (IwPolyEdge edge in edgesAtVertex)
      {
        sum += edge.EndPoint;
      }
      IwVector3d ave = sum / edgesAtVertex.Size;
      vertex.Point = (1.0 - weightOfAverage) * vertex.Point + weightOfAverage * ave;
    }

    internal void FixNonManifoldEdgesAdvanced()
    {
      Poly.BuildNonManifoldRegionsAndShells();
      HashSet<IwPolyFace> toRemove = new HashSet<IwPolyFace>();
      IwTArray<IwPolyFace> polyFaces = Poly.GetPolyFaces();

      // get rid of faces that are entirely non-manifold
      IwTArray<IwPolyEdge> onFaceEdges = IwPolyEdge.CreateArray();
      foreach (IwPolyFace face in polyFaces)
      {
        face.GetPolyEdges(onFaceEdges);
        bool allNonManifold = true;
        foreach (var edge in onFaceEdges)
        {
          if (!edge.IsNonManifold())
          {
            allNonManifold = false;
            break;
          }
        }
        if (allNonManifold)
        {
          if (!toRemove.Contains(face.Mate))
          {
            // make sure not to pick both faces of a mate pair
            toRemove.Add(face);
          }
        }
      }
      if (toRemove.Count > 0)
      {
        Poly.DeleteNonManifoldPolyFaces(toRemove);
      }
      toRemove.Clear();

      IwTArray<IwPolyEdge> radials = IwPolyEdge.CreateArray();
      // The loop stops after at most 10 single-face deletions.
      int tryEvenWithExtraNonmanifold = 0;
      while (true)
      {
        tryEvenWithExtraNonmanifold++;
        if (tryEvenWithExtraNonmanifold > 10)
        {
          break;
        }
        IwTArray<IwPolyEdge> edges = Poly.GetPolyEdges();
        // pick one face to delete, try to pick the face that has the highest edge count with both manifold and lamina edges (usually only one is manifold))
        IwPolyFace foundFace = null;
        int maxScore = 0;
        foreach (IwPolyEdge edge in edges)
        {
          if (!edge.IsManifold() && !edge.IsLamina() && !edge.IsWire() && edge.IsNonManifold())
          {
            edge.GetAllNonManifoldRadials(radials);
            foreach (IwPolyEdge radial in radials)
            {
              IwPolyFace badFace = radial.PolyFace;
              if (badFace == null)
              {
                IwAssert.Fails();
                continue;
              }
              badFace.GetPolyEdges(onFaceEdges);
              // count how many edges of each kind the face has
              int numNonManifolds = 0;
              int numLaminas = 0;
              int numManifolds = 0;
              foreach (var faceEdge in onFaceEdges)
              {
                if (faceEdge.IsManifold())
                {
                  numManifolds++;
                }
                else if (faceEdge.IsLamina())
                {
                  numLaminas++;
                }
                else if (faceEdge.IsNonManifold())
                {
                  numNonManifolds++;
                }
              }
              // Non-manifold edges count three times in a face's score, lamina edges twice and
              // manifold edges once. For example, a triangle with two non-manifold edges and one
              // lamina edge scores 3 + 4 + 1 = 8.
              var faceScore = onFaceEdges.Size + 2 * numNonManifolds + numLaminas;
              if (faceScore > maxScore)
              {
                foundFace = badFace;
                maxScore = faceScore;
              }
            }
          }
        }
        if (foundFace == null)
        {
          break;
        }
        else
        {
          toRemove.Clear();
          toRemove.Add(foundFace);
          Poly.DeleteNonManifoldPolyFaces(toRemove);
        }
      }

      Poly.BuildNonManifoldRegionsAndShells();
      IwTArray<IwPolyShell> shells = Poly.GetPolyShells();
      foreach (IwPolyShell remainingShell in shells)
      {
        IwTArray<IwPolyFace> remainingPolyFaces = remainingShell.GetPolyFaces();
        CleanupSmallShells(remainingPolyFaces);
      }
      Poly.BuildNonManifoldRegionsAndShells();
      IwTArray<IwPolyShell> remainingShells = Poly.GetPolyShells();

      HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();
      Poly.MakeManifoldAgain(goodShells);
      remainingShells = Poly.GetPolyShells();
    }
  }
}
