using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// This class takes as input an IwPolyBrep that contains only wire edges.
/// and them connects the wire edges to each other to build new polyFaces.
/// </summary>
internal partial class IwCreateFacesOnWirePolyBrep
{
   /// <summary>
   /// Collect all of the polyfaces attached to the face on one side
   /// by tracing from neighbor-to-neighbor along the manifold edges.
   /// </summary>
   internal void TraverseShellSide(IwPolyFace            faceOnSide,
                                   IwTArray<IwPolyFace>  allFacesOnSide)
   {
      // The output array is cleared, so it holds only the faces found by this call.
      allFacesOnSide.ReSet();

      var edgeArray           = IwPolyEdge.CreateArray();
      var workingFaceArray    = IwPolyFace.CreateArray();
      var allFacesHashArray   = new IwHashArray<IwPolyFace>(allFacesOnSide, 20);

      workingFaceArray.Add(faceOnSide);
      allFacesHashArray.AddUnique(faceOnSide);

      // Depth-first walk using the array as a stack. The hash array stops any face from being
      // queued twice.
      while (workingFaceArray.Size > 0)
      {
         var face    = workingFaceArray.PopLastElement();

         face.GetPolyEdges(edgeArray);

         foreach (var edge in edgeArray)
         {
            // Only manifold, non-lamina edges are crossed, since only they have a single radial
            // face on the other side.
            if (!edge.IsNonManifold() &&
                !edge.IsLamina())
            {
               var adjEdge          = edge.Radial;
               var adjacentNeighbor = adjEdge.PolyFace;

               if (!allFacesHashArray.Contains(adjacentNeighbor))
               {
                  var binormal    = edge.ComputeBinormal();
                  var otherNormal = adjEdge.ComputeBinormal();

                  // Neighbours are followed only when the two binormals differ by at least 30
                  // degrees. The negated test also lets a NaN angle through, so such a neighbour
                  // is followed.
                  if (!(binormal.AngleBetweenInDegrees(otherNormal) < 30))
                  {
                     allFacesHashArray.AddUnique(adjacentNeighbor);
                     workingFaceArray.Add(adjacentNeighbor);
                  }
               }
            }
         }
      }
   }

   internal void FillLaminaHolesWhenPossible()
   {
      var polyEdgeArray = Poly.GetPolyEdges();
      var usedEdges     = new HashSet<IwPolyEdge>();

      foreach (var edge in polyEdgeArray)
      {
         if (edge.IsLamina() && !usedEdges.Contains(edge))
         {
            // The edge and its mate are both marked, so each hole is processed only once from
            // either side.
            usedEdges.Add(edge);
            usedEdges.Add(edge.Mate);

            var edgeLoop    = FindLaminaLoop(edge);
            var needFix     = false;
            var maxEdgeLen  = 0.0;

            foreach (var loopEdge in edgeLoop)
            {
               if (loopEdge.IsLamina())
                  needFix = true;                     // If any edge is lamina, then need to fix

               var eLen = loopEdge.Length();

               if (eLen > maxEdgeLen)
                  maxEdgeLen = eLen;

               usedEdges.Add(loopEdge);
               usedEdges.Add(loopEdge.Mate);
            }

            // 165 degrees is the largest corner that is closed with a new triangle. The longest
            // loop edge limits the length of the new edges.
            if (needFix && edgeLoop.Size > 0)
               FillLaminaLoop(edgeLoop, 165, maxEdgeLen);
         }
      }
   }

   private IwPolyEdge FindBestEdgeAtStartOfEdge(IwPolyEdge edge, double minCornerAngle)
   {
      var edgeAtStart = IwPolyEdge.CreateArray();

      edge.StartVertex.GetStartingPolyEdges(edgeAtStart);

      var    refBiNormal = -edge.ComputeBinormal();
      var    minAngle    = 1.7976931348623158e+307;
      IwPolyEdge  returnEdge  = null;

      foreach (var candidate in edgeAtStart)
      {
         if (candidate != edge)
         {
            var edgeNormal    = candidate.CCWVector;

            // Candidates pointing against the reversed binormal of the reference edge are
            // rejected. Among the rest, the one with the smallest included angle below
            // minCornerAngle wins.
            if (!(edgeNormal.Dot(refBiNormal) < 0))
            {
               var includedAngle = edge.CCWVector.AngleBetweenInDegrees(candidate.CCWVector);

               if (includedAngle < minCornerAngle)
               {
                  if (includedAngle < minAngle)
                  {
                     minAngle    = includedAngle;
                     // The mate ends at the loop's start vertex, so inserting it at index 0 keeps
                     // the chain connected.
                     returnEdge  = candidate.Mate;       // Return the mate so that we are appending the end of the edge.
                  }
               }
            }
         }
      }

      return returnEdge;
   }

   private IwPolyEdge FindBestEdgeAtEndOfEdge(IwPolyEdge edge, double minCornerAngle)
   {
      var edgeAtEnd = IwPolyEdge.CreateArray();

      edge.EndVertex.GetStartingPolyEdges(edgeAtEnd);

      var         refBiNormal = -edge.ComputeBinormal();
      var         minAngle    = 1.7976931348623158e+307;
      IwPolyEdge  returnEdge  = null;

      foreach (var candidate in edgeAtEnd)
      {
         if (candidate != edge.Mate)
         {
            var edgeNormal    = candidate.CCWVector;

            if (!(edgeNormal.Dot(refBiNormal) < 0))
            {
               var includedAngle = edge.CWVector.AngleBetweenInDegrees(candidate.CCWVector);

               if (includedAngle < minCornerAngle)
               {
                  if (includedAngle < minAngle)
                  {
                     minAngle    = includedAngle;
                     returnEdge  = candidate;            // The candidate starts at the loop's end vertex, so appending it keeps the chain connected.
                  }
               }
            }
         }
      }

      return returnEdge;
   }

   internal void FillLaminaLoop(IwTArray<IwPolyEdge> loop, double minCornerAngle, double maxEdgeLength)
   {
      IwPolyEdge     edge1       = null;
      IwPolyEdge     edge2       = null;
      // A very large start value, so the first qualifying corner always becomes the current best.
      var            minAngle    = 1.7976931348623158e+307;
      IwTArray<IwPolyEdge> cwEdges;
      IwTArray<IwPolyFace> newFaces;

      if (loop.Size == 0)
         return;

      // See if it looks like we have a closed loop. If we don't, then try to
      // insert an edge at the start and end of the loop that may be picking up
      // other areas around the existing loop.
      if (loop.FirstElement.StartVertex != loop.LastElement.EndVertex)
      {
         var newStartEdge    = FindBestEdgeAtStartOfEdge(loop.FirstElement, minCornerAngle);

         if (newStartEdge != null)
            loop.InsertAt(0, newStartEdge);
      }

      if (loop.FirstElement.StartVertex != loop.LastElement.EndVertex)
      {
         var newEndEdge    = FindBestEdgeAtEndOfEdge(loop.LastElement, minCornerAngle);

         if (newEndEdge != null)
            loop.Add(newEndEdge);
      }

      // Loop through all pairs of adjacent edges forming a corner, looking for the best corner fix.
      for (var adjIndex = 1; adjIndex < loop.Size; adjIndex++)
      {
         var prevEdge      = loop[adjIndex - 1];
         var nextEdge      = loop[adjIndex];
         var refBiNormal   = -prevEdge.ComputeBinormal();
         var cwVector      = nextEdge.CCWVector;            // get vector going into the neighbor

         // Corners whose next edge points against the reversed binormal of the previous edge are
         // skipped.
         if (!(refBiNormal.Dot(cwVector) < 0))
         {
            var includedAngle = prevEdge.CWVector.AngleBetweenInDegrees(cwVector);

            // Uses <= so that a corner at exactly minCornerAngle is still accepted.
            if (includedAngle <= minCornerAngle)     // Less then or equals in case the prior min was 180 degrees
            {
               if (includedAngle < minAngle)
               {
                  minAngle    = includedAngle;
                  edge2       = nextEdge;
                  edge1       = prevEdge;
               }
            }
         }
      }

      if (edge2 != null)
      {
         // The new edge runs from the end of edge2 back to the start of edge1, cutting off the
         // chosen corner as a triangle.
         var n1      = edge2.EndVertex;
         var n2      = edge1.StartVertex;

         // See if we are too close to an existing brep lina or manifold edge.
         if (DoesAnyFaceIntersectSegment(n1, n2))
         {
            IwAssert.Message("Fail in FillLaminaLoop");
            return;
         }

         newFaces    = IwPolyFace.CreateArray();

         // With at most two edges, one triangle on edge2 is all that can be built.
         if (loop.Size <= 2)
         {
            TryToCreateNonManifoldFaceOnWireOrLaminaEdge(edge2, 3, 0, false, false, false, newFaces);
            return;
         }

         // A closed loop of three edges is already a triangle, so it becomes one face.
         if ((loop.Size == 3) && (loop.FirstElement.StartVertex == loop.LastElement.EndVertex))
         {
            TryToCreateNonManifoldFaceOnWireOrLaminaEdge(loop.FirstElement, 3, 0, false, false, false, newFaces);
            return;
         }

         // Find any existing polyedges running from n1 to n2.
         cwEdges  = IwPolyEdge.CreateArray();
         n1.FindOrientedPolyEdgesBetween(n2, cwEdges);

         IwPolyEdge newEdge;
         IwPolyEdge newEdgeMate;

         // An existing edge between n1 and n2 is reused rather than creating a second coincident
         // edge.
         if (cwEdges.Size > 0) // If the two ground edges are already attached
         {
            newEdge     = cwEdges[0];
            newEdgeMate = newEdge.Mate;
         }
         else
         {
            Poly.CreateWireEdge(n1.Point, n2.Point, n1, n2, out newEdge, out newEdgeMate);
         }

         TryToCreateNonManifoldFaceOnWireOrLaminaEdge(newEdge, 3, 0, false, false, false, newFaces);

         if (newEdge.Length() > maxEdgeLength)
            SplitEdgeAndAdjacentTriangles(newEdge, maxEdgeLength);

         // If no face was made on the mate's side, it is still a loose wire edge. It is removed
         // and filling stops.
         if (newEdgeMate.IsWire())
         {
            Poly.DeleteWireEdge(newEdgeMate);
            return;
         }

         var newLoop = FindLaminaLoop(newEdgeMate);

         // Recursion happens only when the remaining loop is strictly shorter. Each call therefore
         // shrinks the loop, and this guarantees the filling terminates.
         if (newLoop.Size < loop.Size)
         {
            FillLaminaLoop(newLoop, minCornerAngle, maxEdgeLength);
         }
      }
   }

   internal void SplitEdgeAndAdjacentTriangles(IwPolyEdge edgeToSplit, double maxEdgeLength)
   {
      var edgeLength = edgeToSplit.Length();
      // A length exactly equal to the limit still gets one split at the midpoint.
      if (edgeLength < maxEdgeLength)
         return;

      var edgesToSplit = IwPolyEdge.CreateArray();
      // The radial edges are collected before splitting, so the loop below walks the edges as they
      // were before the split.
      edgeToSplit.GetAllNonManifoldRadialsWithSameStartVertex(edgesToSplit);

      // The edge is cut into count + 1 equal pieces, each shorter than maxEdgeLength. For example,
      // length 10 with max 3 gives count 3 and t 0.25, so the split points fall at 0.25, 0.5 and
      // 0.75, leaving pieces of 2.5.
      var count           = (int)(edgeLength / maxEdgeLength);
      var t               = 1.0 / (count + 1);
      // All split points are evaluated on the unsplit edge, before any split changes its geometry.
      var splitPoints     = new IwTArray<IwVector3d>();

      for (var i = 0; i < count; i++)
         splitPoints.Add(edgeToSplit.Evaluate(t + i * t));

      var newPolyEdgeArray = IwPolyEdge.CreateArray();
      for (var t_i = 0; t_i < count; t_i++)
      {
         Poly.MakeVertexSplitPolyEdge(edgeToSplit, splitPoints[t_i], out var polyEdge, out _);

         newPolyEdgeArray.Add(polyEdge);
      }

      // for each segment, split the radial triangles
      foreach (var edge in edgesToSplit)
      {
         if (!edge.IsWire())
         {
            var prevEdge1  = edge.CWPolyEdge;
            var prevEdge2  = prevEdge1.CWPolyEdge.CWPolyEdge;

            prevEdge1.PolyFace.MakeNonManifoldEdge(prevEdge1, prevEdge2, false,
                                                    out _, out _, out var newPolyFace, false);
         }
      }
   }

   private IwTArray<IwPolyEdge> FindLaminaLoop(IwPolyEdge edge)
   {
      var loop          = new IwTArray<IwPolyEdge>();
      var vertexArray   = new HashSet<IwPolyVertex>();
      var edgeArray     = IwPolyEdge.CreateArray();
      var edgeArray2    = IwPolyEdge.CreateArray();

      loop.Add(edge);
      vertexArray.Add(edge.StartVertex);
      vertexArray.Add(edge.EndVertex);

      bool addedNextEdge;
      bool addedPriorEdge;
      IwPolyVertex endVertex;
      IwPolyEdge startEdge;
      IwPolyVertex startVertex;

      do
      {
         var end = loop.LastElement;

         endVertex   = end.EndVertex;
         startEdge   = loop.FirstElement;
         startVertex = startEdge.StartVertex;

         end.GetAllNonManifoldRadials(edgeArray2);

         endVertex.GetStartingPolyEdges(edgeArray);
         addedNextEdge   = false;

         foreach (var candidate in edgeArray)
         {
            // An edge joins the loop only if it is lamina and its mate is not a radial of the
            // current end edge. This keeps the walk from turning back along the same edge.
            if (candidate.IsLamina() && !edgeArray2.Contains(candidate.Mate))
            {
               loop.Add(candidate);
               addedNextEdge = true;

               if (candidate.EndVertex == startVertex)
                  return loop;

               break;
            }
         }

         endVertex = loop.LastElement.EndVertex;

         if (addedNextEdge)
         {
            // Reaching a vertex already in the loop means it closed on itself. Only the closed
            // part is returned.
            if (vertexArray.Contains(endVertex))
               return ExtractClosedLoopAtVertex(loop, endVertex);

            vertexArray.Add(endVertex);
         }

         startEdge.GetAllNonManifoldRadials(edgeArray2);

         addedPriorEdge = false;

         startVertex.GetStartingPolyEdges(edgeArray);
         foreach (var candidate in edgeArray)
         {
            if (candidate.IsLamina() && !edgeArray2.Contains(candidate.Mate))
            {
               loop.InsertAt(0, candidate.Mate);

               addedPriorEdge = true;
               // The loop closes when the prepended edge meets the current end vertex.
               if (candidate.EndVertex == endVertex)
                  return loop;

               break;
            }
         }

         if (addedPriorEdge)
         {
            var newStart   = loop.FirstElement.StartVertex;

            if (vertexArray.Contains(newStart))
               return ExtractClosedLoopAtVertex(loop, newStart);

            vertexArray.Add(newStart);
         }
      } while (addedNextEdge || addedPriorEdge);

      // An open loop that cannot grow further is closed, where possible, with a shortest path over
      // the mesh. The loop's own edges and their mates are excluded from that path.
      if (loop.Size >= 1)
      {
         var usedEdges = new HashSet<IwPolyEdge>();

         foreach (var loopEdge in loop)
         {
            usedEdges.Add(loopEdge);
            usedEdges.Add(loopEdge.Mate);
         }

         var savedLoop  = FindMinimalClosingLoop(loop, usedEdges);

         if (savedLoop != null)
            return savedLoop;
      }

      return loop;
   }

   internal IwTArray<IwPolyEdge> FindMinimalClosingLoop(IwTArray<IwPolyEdge> laminaLoop, HashSet<IwPolyEdge> usedEdges)
   {
      var closeLoop     = IwPolyEdge.CreateArray();

      if (IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(laminaLoop.LastElement.EndVertex,
                                                              laminaLoop.FirstElement.StartVertex,
                                                              closeLoop, usedEdges, 1.7976931348623158e+307))
      {
         // The result is the closing path followed by the lamina edges.
         closeLoop.Append(laminaLoop);
         return closeLoop;
      }

      return null;
   }

   /// <summary>
   /// Extract a new closed loop from an existing open loop that has been closed on itself.
   /// This method returns either the subloop or orig loop, but the orig loop may be 
   /// truncated at the close.
   /// </summary>
   private IwTArray<IwPolyEdge> ExtractClosedLoopAtVertex(IwTArray<IwPolyEdge> origLoop,
                                                           IwPolyVertex          startVertex)
   {
      var newLoop    = IwPolyEdge.CreateArray();
      var started    = false;

      for (var loopIndex = 0; loopIndex < origLoop.Size; loopIndex++)
      {
         var edge       = origLoop[loopIndex];

         // Collects edges from the first one starting at startVertex through the first one ending
         // there.
         if (edge.StartVertex == startVertex)
            started    = true;

         if (started)
            newLoop.Add(edge);

         if (started && edge.EndVertex == startVertex)
         {
            return newLoop;
         }
      }

      // Reaching here means startVertex never closed the loop.
      IwAssert.Fails();
      return null;
   }

   internal void NonManifoldProcessing()
   {
      // First mark all of the vertices and edges as non-manifold
      Poly.MakeNonManifold();

      // Create a MidPoint tree to speed up searches.
      Poly.CreatePolyEdgeTree();

      // Delete all of the stand alone wire edges
      Poly.DeleteStandaloneWireEdges();

      // Faces with lamina and non-manifold edges are removed before regions and shells are built,
      // so they do not take part in the partition.
      Poly.RemoveFacesWithLaminaAndNonManifoldEdges();

      // Build all of the regions around the brep, so that we can partition
      // the regions and separate the top and bottom shells.
      Poly.BuildNonManifoldRegionsAndShells();

      // For all of the lamina wires, try to close the hole by
      // joining the end of the facets on either side.
      CloseLaminaHolesInNonManPoly();

      FixNonManifoldEdgesAdvanced();
   }

   internal void DrawAndShow()
   {
      Poly.DrawAndShow();
   }

   internal void DrawNormals()
   {
      Gfx.Red();
      foreach (var normal in VertexNormals)
      {
         // Each normal is drawn starting at its vertex's point.
         normal.Value.Draw(normal.Key.Point);
      }
      Gfx.Show(false);
   }
}
