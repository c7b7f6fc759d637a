/*
 * Repair passes that run on the polygon brep in Poly while faces are built over a wire network.
 * They split faces with five or more edges, resolve pairs of overlapping faces, drop redundant
 * wire edges, separate and smooth non-manifold vertices, delete faces around non-manifold edges
 * and join nearby lamina vertices with wires. SplitLargerFaces drives SplitLargerFacesOptimally,
 * which cuts a face, checks both halves with DoesFaceOverlap and hands any clash to
 * FixFaceOverlap; both methods call themselves again on the pieces they make. Every point that is
 * created or moved is snapped onto Mesh within Mesh.Tolerance through DropPointToMesh or
 * SplitEdgeAndDropPoint. All passes edit the shared Poly, so later steps re-read edge counts or
 * check IsDisposed after earlier steps have changed the topology.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Applications
{
  internal partial class IwCreateFacesOnWirePolyBrep
  {
    // This deletes small shells that are closed tetrahedrons, without removing
    // needed faces that were removed by SplitLargerFaces
    internal void CleanupSmallShells(IwTArray<IwPolyFace> facesOfShell)
    {
      // Only a shell of exactly four faces, all of them triangles, is a candidate; any other shell
      // is left as it is.
      if (facesOfShell.Size == 4)
      {
        bool allTriangles = true;
        foreach (IwPolyFace face in facesOfShell)
        {
          if (face.GetNumberOfPolyEdges() != 3)
          {
            allTriangles = false;
            break;
          }
        }

        if (allTriangles)
        {
          IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
          IwTArray<IwPolyEdge> otherFaceEdges = IwPolyEdge.CreateArray();
          IwTArray<IwPolyEdge> edgesAroundVertex = IwPolyEdge.CreateArray();

          foreach (IwPolyFace face in facesOfShell)
          {
            face.GetPolyEdges(faceEdges);
            foreach (IwPolyEdge edge in faceEdges)
            {
              // The vertex is the start of this face edge, and only a vertex with exactly six
              // starting edges is examined further.
              edge.StartVertex.GetStartingPolyEdges(edgesAroundVertex);
              IwPolyVertex originalVertex = edge.StartVertex;

              if (edgesAroundVertex.Size == 6)
              {
                // The set starts with all four shell faces, and each face that has an edge
                // starting at the vertex is removed. In a tetrahedron that leaves only the face
                // opposite the vertex.
                HashSet<IwPolyFace> otherFaces = facesOfShell.CreateHashSet();
                // The longest edge leaving the vertex sets the scale for the distance test below.
                double maxLength = 0.0;
                foreach (IwPolyEdge otherEdge in edgesAroundVertex)
                {
                  maxLength = Math.Max(maxLength, otherEdge.Length());
                  if (otherEdge.PolyFace != null && otherFaces.Contains(otherEdge.PolyFace))
                  {
                    otherFaces.Remove(otherEdge.PolyFace);
                  }
                }

                // Exactly one shell face must be left untouched by the vertex; otherwise this
                // vertex is skipped.
                if (otherFaces.Count == 1)
                {
                  foreach (IwPolyFace otherFace in otherFaces)
                  {
                    otherFace.GetPolyEdges(otherFaceEdges);
                    IwExtent3d bbox = new IwExtent3d();
                    otherFace.CalculateBoundingBox(ref bbox);
                    bool hasIntersection;
                    double intersectSqDist;
                    IwVector3d intersectPoint;
                    // Finds the point of the opposite triangle closest to the vertex, using the
                    // triangle's first three edge start points and its bounding box.
                    IwGeometryUtilities.ClosestPointToTriangle(bbox, otherFaceEdges[0].StartPoint,
                      otherFaceEdges[1].StartPoint, otherFaceEdges[2].StartPoint, originalVertex.Point,
                      out hasIntersection, out intersectSqDist, out intersectPoint);
                    // Example: if the longest edge at the vertex is 5.0, the vertex must lie
                    // within 0.5 of the opposite triangle for the shell to be removed.
                    if (hasIntersection && Math.Sqrt(intersectSqDist) < maxLength / 10)
                    {
                      // Every shell face except the opposite one is passed for deletion, so the
                      // opposite face survives. The method returns after the first deletion, so
                      // each shell is handled at most once.
                      IwTArray<IwPolyFace> faces = IwPolyFace.CreateArray();
                      faces.Append(facesOfShell);
                      faces.RemoveElement(otherFace);
                      Poly.DeleteNonManifoldPolyFaces(faces);
                      return;
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Visits every face of Poly and sends each face with five or more edges to
    /// SplitLargerFacesOptimally, except one kind of pentagon that is kept whole.
    /// </summary>
    internal void SplitLargerFaces()
    {
      IwTArray<IwPolyFace> faces = Poly.GetPolyFaces();
      IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();

      int numFaces = 0;
      foreach (IwPolyFace face in faces)
      {
        numFaces++;
        int numEdges = face.GetNumberOfPolyEdges();
        if (numEdges >= 5)
        {
          if (numEdges == 5)
          {
            face.GetPolyEdges(faceEdges);
            // Scoring: each valence-3 corner adds 1 when its interior angle is between 150 and 210
            // degrees, and 10 otherwise. A total of exactly 1 therefore means a single, nearly
            // straight valence-3 corner; one bent corner already pushes the total to 10 or more.
            int num3ValciesVertex4Valence = 0;
            int num4ValencyVertices = 0;
            foreach (IwPolyEdge faceEdge in faceEdges)
            {
              int valency = faceEdge.StartVertex.ComputeValence();
              if (valency == 3)
              {
                IwVector3d normal = faceEdge.PolyFace.GetNormal(true);
                double angle = faceEdge.CalculatePositiveCCWAngleDeg(normal);
                if (angle > 150 && angle < 210)
                {
                  num3ValciesVertex4Valence++;
                }
                else
                {
                  num3ValciesVertex4Valence += 10;
                }
              }
              if (valency == 4)
              {
                num4ValencyVertices++;
              }
            }
            if (num3ValciesVertex4Valence == 1 && num4ValencyVertices >= 3)
            {
              // Don't triangulate what should stay as a trivalency tetrahedron
              continue;
            }
          }
          // Every other face with five or more edges is cut, as are pentagons that fail the test
          // above.
          SplitLargerFacesOptimally(face);
        }
      }
    }

    /// <summary>
    /// Resolves a face that overlaps another face. If their edge counts differ, it cuts the larger
    /// face along a diagonal that already exists elsewhere and checks the pieces again. If both
    /// faces have the same vertices, it removes or stitches the pair depending on whether their
    /// normals point the same way.
    /// </summary>
    internal void FixFaceOverlap(IwPolyFace face, IwPolyFace overlapFace)
    {
      // Both normals are taken before the swap below; the dot product is symmetric, so the swap
      // does not affect that test.
      IwVector3d normal = face.GetNormal(true);
      IwVector3d otherNormal = overlapFace.GetNormal(true);
      int numEdges = face.GetNumberOfPolyEdges();
      int numOverlapEdges = overlapFace.GetNumberOfPolyEdges();

      // After this swap, face holds the face with fewer edges and overlapFace the one with more.
      if (numEdges > numOverlapEdges)
      {
        IwMath.Swap(ref numOverlapEdges, ref numEdges);
        IwMath.Swap(ref overlapFace, ref face);
      }
      if (numOverlapEdges > numEdges)
      {
        IwTArray<IwPolyEdge> overlapFaceEdges = IwPolyEdge.CreateArray();
        overlapFace.GetPolyEdges(overlapFaceEdges);
        foreach (IwPolyEdge polyEdge in overlapFaceEdges)
        {
          // Looks for two corners of overlapFace two steps apart (this edge's start and the next
          // edge's end) that are already joined by some other edge. That pair is the diagonal to
          // cut along.
          IwPolyEdge ccwEdge = polyEdge.CCWPolyEdge;
          IwPolyEdge edgeBetween;
          polyEdge.StartVertex.FindPolyEdgeBetween(ccwEdge.EndVertex, out edgeBetween);
          if (edgeBetween != null)
          {
            if (edgeBetween.IsWire())
            {
              // A wire edge is replaced by its radial, the half that has a face.
              edgeBetween = edgeBetween.Radial;
            }
            IwPolyEdge newEdge1;
            IwPolyLoop loop;
            IwPolyFace newFace2;
            // Cuts overlapFace between the start of polyEdge and the start of the edge two steps
            // on, the same vertex pair found above. newFace2 receives the other piece.
            overlapFace.MakeManifoldEdge(polyEdge, polyEdge.CCWPolyEdge.CCWPolyEdge, false, out newEdge1, out loop, out newFace2);
            IwPolyEdge newEdge1Radial = newEdge1.Radial;
            IwPolyEdge edgeBetweenRadial = edgeBetween.Radial;
            IwPolyFace faceOverlap;
            // Both pieces are tested again and fixed recursively. The method returns after the
            // first cut, so at most one diagonal is added per call.
            if (DoesFaceOverlap(overlapFace, out faceOverlap))
            {
              FixFaceOverlap(overlapFace,faceOverlap);
            }
            IwPolyFace faceOverlap2;
            if (DoesFaceOverlap(newFace2, out faceOverlap2))
            {
              FixFaceOverlap(newFace2, faceOverlap2);
            }
            return;
          }
        }
      }
      double dotProduct = normal.Dot(otherNormal);
      // With opposite normals, the two faces are back-to-back copies, so both are removed and the
      // faces around them are joined across the gap.
      if (dotProduct < 0)
      {
        if (numEdges == numOverlapEdges && DoFacesHaveSameVertices(face, overlapFace))
        {
          // The radials are saved before deletion, so the neighbouring half-edges on the far side
          // of each boundary can still be reached afterwards.
          IwTArray<IwPolyEdge> faceEdges = face.GetPolyEdges();
          IwTArray<IwPolyEdge> overlapFaceEdges = overlapFace.GetPolyEdges();
          for (int i = 0; i < faceEdges.Size; i++)
          {
            faceEdges[i] = faceEdges[i].Radial;
            overlapFaceEdges[i] = overlapFaceEdges[i].Radial;
          }
          Poly.DeletePolyFace(face);
          Poly.DeletePolyFace(overlapFace);

          // Each surviving non-wire radial is glued to an overlap-side radial that runs the same
          // pair of vertices in the opposite direction, so the faces around the pair are stitched
          // directly together.
          foreach (IwPolyEdge faceEdge in faceEdges)
          {
            if (!faceEdge.IsDisposed && !faceEdge.IsWire())
            {
              foreach (IwPolyEdge overlapEdge in overlapFaceEdges)
              {
                if (!overlapEdge.IsDisposed && !overlapEdge.IsWire() &&
                  faceEdge.StartVertex == overlapEdge.EndVertex && faceEdge.EndVertex == overlapEdge.StartVertex)
                {
                  Poly.GlueSimple(faceEdge, overlapEdge);
                }
              }
            }
          }
        }
        else
        {
          // Opposite normals with different vertex sets, or a cut diagonal that could not be
          // found, end here with no change.
          IwAssert.Fails();
        }
      }
      else
      {
        // Normals pointing the same way with the same vertices mean overlapFace duplicates face,
        // so only overlapFace is deleted.
        if (numEdges == numOverlapEdges && DoFacesHaveSameVertices(face, overlapFace))
        {
          Poly.DeletePolyFace(overlapFace);
        }
        else
        {
          IwAssert.Fails();
        }
      }
    }

    /// <summary>
    /// Returns the closest point on Mesh if one is found within Mesh.Tolerance; otherwise it
    /// returns origPoint unchanged.
    /// </summary>
    internal IwVector3d DropPointToMesh(IwVector3d origPoint)
    {
      IwVector3d testPoint = origPoint;
      bool closePointFound;
      IwVector3d closePoint;
      Mesh.ClosestPoint(testPoint, Mesh.Tolerance, out closePointFound, out closePoint);
      if (closePointFound)
      {
        testPoint = closePoint;
      }
      return testPoint;
    }

    internal void SplitEdgeAndDropPoint(IwPolyEdge edgeToSplit)
    {
      // The split point is the parameter midpoint of the edge, snapped onto Mesh when a close
      // point is found.
      IwVector3d splitPoint = edgeToSplit.Evaluate(0.5);
      bool closePointFound;
      IwVector3d closePoint;
      Mesh.ClosestPoint(splitPoint, Mesh.Tolerance, out closePointFound, out closePoint);
      if (closePointFound)
      {
        splitPoint = closePoint;
      }
      IwPolyEdge outEdge;
      IwPolyVertex outVertex;
      Poly.MakeVertexSplitPolyEdge(edgeToSplit, splitPoint, out outEdge, out outVertex);
    }

    /// <summary>
    /// Compares the two faces' vertices as sets, ignoring order and starting corner. Faces ABCD and
    /// DCBA give true, while ABC and ABD give false.
    /// </summary>
    internal bool DoFacesHaveSameVertices(IwPolyFace face, IwPolyFace otherFace)
    {
      IwTArray<IwPolyVertex> faceVertices = IwPolyVertex.CreateArray();
      face.GetPolyVertices(faceVertices);
      IwTArray<IwPolyVertex> otherFaceVertices = IwPolyVertex.CreateArray();
      otherFace.GetPolyVertices(otherFaceVertices);

      if (faceVertices.Size != otherFaceVertices.Size)
      {
        return false;
      }

      foreach (IwPolyVertex vertex in otherFaceVertices)
      {
        if (!faceVertices.DoesContainElement(vertex))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Cuts a face with five or more edges into smaller faces and repeats on any piece that still
    /// has more than five edges. Each piece is checked for overlap as it is made.
    /// </summary>
    internal void SplitLargerFacesOptimally(IwPolyFace face)
    {
      IwTArray<IwPolyEdge> faceEdges = face.GetPolyEdges();
      IwPolyEdge bestEdge = null;
      double largestAngle = 0.0;
      IwVector3d normal = face.GetNormal(true);

      // A face that bends more than 30 degrees is triangulated completely. The triangles, and what
      // is left of the original face, are then checked for overlap, and no single diagonal is
      // chosen.
      if (face.ComputeFlatnessAngle() > 30)
      {
        IwTArray<IwPolyFace> tris = IwPolyFace.CreateArray();
        face.TriangulateOptimally(tris);
        tris.Add(face);

        foreach (IwPolyFace tri in tris)
        {
          IwPolyFace faceOverlap;
          if (DoesFaceOverlap(tri, out faceOverlap))
          {
            FixFaceOverlap(tri, faceOverlap);
          }
        }
        return;
      }

      int num4Valencies = 0;
      int num3Valencies = 0;
      // These hold the first and the last valence-3 corner whose interior angle is above 135
      // degrees.
      IwPolyEdge only3Valence = null;
      IwPolyEdge only3Valence2 = null;
      for (int j = 0; j < faceEdges.Size; j++)
      {
        IwPolyEdge edge = faceEdges[j];
        int valence = edge.StartVertex.ComputeValence();
        if (valence == 3)
        {
          if (edge.CalculatePositiveCCWAngleDeg() > 135)
          {
            if (only3Valence == null)
              only3Valence = edge;
            else only3Valence2 = edge;
            num3Valencies++;
          }
        }
        else if (valence == 4)
        {
          num4Valencies++;
        }

        // Each candidate scores the angle at its own start plus the angle at the start of the edge
        // two steps on, and the edge with the largest sum is kept. A candidate must score above
        // zero, because largestAngle starts at zero.
        IwPolyEdge nextEdge = edge.CCWPolyEdge.CCWPolyEdge;
        double angle = edge.CalculatePositiveCCWAngleDeg() + nextEdge.CalculatePositiveCCWAngleDeg();
        if (angle > largestAngle)
        {
          largestAngle = angle;
          bestEdge = edge;
        }
      }

      // Case: a hexagon with two wide valence-3 corners and four valence-4 corners.
      if (faceEdges.Size == 6 && num3Valencies == 2 && num4Valencies == 4)
      {
        // When the two wide corners are not exactly three steps apart, the longer of the two edges
        // two steps after each corner is split. This makes a heptagon, and the cut is chosen
        // again. Example: corners at positions 0 and 2 compare edges 2 and 4.
        if (only3Valence.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge != only3Valence2)
        {
          IwPolyEdge only3ValenceEdge1 = only3Valence.CCWPolyEdge.CCWPolyEdge;
          IwPolyEdge only3ValenceEdge2 = only3Valence2.CCWPolyEdge.CCWPolyEdge;

          if (only3ValenceEdge1.Length() > only3ValenceEdge2.Length())
          {
            SplitEdgeAndDropPoint(only3ValenceEdge1);
          }
          else
          {
            SplitEdgeAndDropPoint(only3ValenceEdge2);
          }

          // Now try again.
          SplitLargerFacesOptimally(face);
          return;
        }
      }

      // bestEdge stays null only if no candidate scored an angle sum above zero.
      if (bestEdge == null)
      {
        IwAssert.Fails();
        return;
      }

      // The cut runs from bestEdge's start to the start of the edge three steps on. A hexagon
      // splits into two quads, and a pentagon into a quad and a triangle.
      IwPolyEdge otherEdge = bestEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
      IwPolyEdge newdge1;
      IwPolyLoop newLoop;
      IwPolyFace newFace;
      // Don't skip tests for overlap in this case where faces are already all quads
      face.MakeManifoldEdge(bestEdge, otherEdge, false, out newdge1, out newLoop, out newFace);


      IwPolyFace faceOverlap1;
      // Either piece may overlap an existing face, so each piece is checked and fixed on its own.
      if (DoesFaceOverlap(face, out faceOverlap1))
      {
        FixFaceOverlap(face, faceOverlap1);
      }

      IwPolyFace faceOverlap2;
      if (newFace != null && DoesFaceOverlap(newFace, out faceOverlap2))
      {
        FixFaceOverlap(newFace, faceOverlap2);
      }

      // The new diagonal may already have been deleted by an overlap fix. If it survives and is
      // longer than 1.2 times MaximumEdgeLength, it is split; with a maximum of 10, a 12.5
      // diagonal is split.
      if (!newdge1.IsDisposed && newdge1.Length() > MaximumEdgeLength * 1.2)
      {
        SplitEdgeAndDropPoint(newdge1);
      }

      // Because it might have been alreday split, need to check the size again before proceeding
      if (newFace != null && newFace.GetNumberOfPolyEdges() > 5)
      {
        SplitLargerFacesOptimally(newFace);
      }

      // Because it might have been alreday split, need to check the size again before proceeding
      if (face.GetNumberOfPolyEdges() > 5)
      {
        SplitLargerFacesOptimally(face);
      }
    }

    /// <summary>
    /// Deletes free wire edges (wires on both halves) when neither end vertex carries another
    /// non-manifold edge. It also deletes the wire of exactly two edges running between the same
    /// vertices.
    /// </summary>
    internal void RemoveWiresBetweenVerticesAlreadyConnected()
    {
      IwTArray<IwPolyEdge> vertexAdjacentEdges = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> otherVertexAdjacentEdges = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> edgesBetweenVertices = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
      // Both halves of each deleted wire go into this set, so the loop skips them if it reaches
      // them later.
      HashSet<IwPolyEdge> wiresToKeep = new HashSet<IwPolyEdge>();
      foreach (IwPolyEdge polyEdge in allEdges)
      {
        if (!wiresToKeep.Contains(polyEdge) && !polyEdge.IsDisposed)
        {
          IwPolyVertex startVertex = polyEdge.StartVertex;
          IwPolyVertex endVertex = polyEdge.EndVertex;

          // Collects every edge running from startVertex to endVertex, which is used by the
          // duplicate test further down.
          startVertex.FindOrientedPolyEdgesBetween(endVertex, edgesBetweenVertices);
          if (polyEdge.IsWire() && polyEdge.Radial.IsWire())
          {
            startVertex.GetStartingPolyEdges(vertexAdjacentEdges);

            bool startHasNonManifoldEdges = false;
            foreach (IwPolyEdge edge in vertexAdjacentEdges)
            {
              // At the start vertex, polyEdge itself is excluded from the test. At the end vertex,
              // the excluded edge is polyEdge's radial, which starts there.
              if (edge != polyEdge && !edge.IsManifold())
              {
                startHasNonManifoldEdges = true;
              }
            }
            bool endPointHasNonManifoldEdges = false;
            endVertex.GetStartingPolyEdges(otherVertexAdjacentEdges);
            foreach (IwPolyEdge edge in otherVertexAdjacentEdges)
            {
              if (edge.Radial != polyEdge && !edge.IsManifold())
              {
                endPointHasNonManifoldEdges = true;
              }
            }
            if (!startHasNonManifoldEdges && !endPointHasNonManifoldEdges)
            {
              wiresToKeep.Add(polyEdge);
              wiresToKeep.Add(polyEdge.Radial);
              Poly.DeleteWireEdge(polyEdge);
              continue;
            }
          }

          // More than one edge in the same direction between the vertices means a duplicate
          // connection. Exactly two edges are resolved; any other count is reported through an
          // assertion.
          if (edgesBetweenVertices.Size > 1)
          {
            if (edgesBetweenVertices.Size == 2)
            {
              // Example: for [face edge, wire], keepEdge moves to index 1 and the wire is deleted.
              // It is deleted only if both of its halves are wires.
              IwPolyEdge keepEdge = edgesBetweenVertices[0];
              if (keepEdge.IsWire() == false)
              {
                keepEdge = edgesBetweenVertices[1];
              }
              if (keepEdge.IsWire() && keepEdge.Radial.IsWire())
              {
                wiresToKeep.Add(keepEdge);
                wiresToKeep.Add(keepEdge.Radial);
                Poly.DeleteWireEdge(keepEdge);
              }
              else
              {
                IwAssert.Fails("RemoveWiresBetweenVerticesAlreadyConnected");
              }
            }
            else
            {
              IwAssert.Fails("RemoveWiresBetweenVerticesAlreadyConnected");
            }
          }
        }
      }
    }

    /// <summary>
    /// Reports each face of Poly that overlaps another face through an assertion, without changing
    /// anything.
    /// </summary>
    internal void ValidateOverlappingFaces()
    {
      IwTArray<IwPolyFace> faces = Poly.GetPolyFaces();
      foreach (IwPolyFace face in faces)
      {
        IwPolyFace faceOverlap;
        if (DoesFaceOverlap(face, out faceOverlap))
        {
          IwAssert.Fails();
        }
      }
    }

    /// <summary>
    /// For each face with more than three edges, a corner is pinched when the gap from its edge's
    /// start to the next edge's end is shorter than the prior, current and next edges. The first
    /// pinched corner is cut off with a diagonal. Example: edge lengths 5, 5 and 5 with a gap of 2
    /// cause a cut.
    /// </summary>
    internal void FixReallyBadlyFormedQuadsAndNGons()
    {
      // if quad or n-gon, check for bisecting diagonal on interior angles
      IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> faces = Poly.GetPolyFaces();
      foreach (IwPolyFace face in faces)
      {
        face.GetPolyEdges(faceEdges);
        if (faceEdges.Size < 3)
        {
          // A face with fewer than three edges is reported and then skipped by the size test
          // below.
          IwAssert.Fails("Degenerate Face found in FixReallyBadlyFormedQuadsAndNGons");
        }
        if (faceEdges.Size > 3)
        {
          foreach (IwPolyEdge faceEdge in faceEdges)
          {
            double thisLength = faceEdge.Length();
            IwPolyEdge nextEdge = faceEdge.CCWPolyEdge;
            double nextLength = nextEdge.Length();
            double distance = faceEdge.StartPoint.DistanceBetween(nextEdge.EndPoint);
            double priorLength = faceEdge.CWPolyEdge.Length();
            if (distance < Math.Min(priorLength, Math.Min(thisLength, nextLength)))
            {
              IwPolyEdge edgeBetween;
              faceEdge.StartVertex.FindPolyEdgeBetween(nextEdge.CCWPolyEdge.StartVertex, out edgeBetween);
              // The cut is made only if the two vertices are not already joined; otherwise the
              // next corner is tried.
              if (edgeBetween == null)
              {
                IwPolyEdge newEdge1;
                IwPolyLoop outPolyLoop;
                IwPolyFace outPolyFace;
                face.MakeManifoldEdge(faceEdge, nextEdge.CCWPolyEdge, false, out newEdge1, out outPolyLoop, out outPolyFace);

                // The face's edges have just changed, so the scan of this face stops after one
                // cut.
                break;
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Splits each vertex that joins more than one separate fan of faces into one vertex per fan.
    /// Each copy is moved toward the average of its fan's neighbouring vertices and snapped onto
    /// Mesh.
    /// </summary>
    internal void FixNonManifoldVerticesBySmoothing()
    {
      IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();
      IwPolyVertex.CreateArray();
      IwTArray<IwTArray<IwPolyEdge>> disks = new IwTArray<IwTArray<IwPolyEdge>>();
      IwTArray<bool> outAllManifold = new IwTArray<bool>();

      foreach (IwPolyVertex vertex in vertices)
      {
        vertex.GetConnectedFaceDisksAtVertex(false, disks, outAllManifold);

        if (disks.Size > 1)
        {
          // The flag stays true only when every fan at the vertex is reported as manifold; the
          // vertex is skipped if any fan is not.
          bool hasLamina = true;
          foreach (bool hasL in outAllManifold)
          {
            if (hasL == false)
            {
              hasLamina = false;
            }
          }
          if (!hasLamina) 
            continue;

          IwTArray<IwVector3d> pointsCalculated = IwVector3d.CreateArray();
          for (int j = 0; j < disks.Size; j++)
          {
            IwTArray<IwPolyEdge> edges = disks[j];
            IwVector3d total = IwVector3d.Zero;
            foreach (IwPolyEdge edge in edges)
            {
              // The sum collects the end points of the fan's edges, which are the neighbouring
              // vertices of this vertex.
              total += edge.EndPoint;
            }

            double alpha = 0.75f;

            // Move new point part way towards the average of other vertices
            IwVector3d movedPoint = ((1 - alpha) * vertex.Point) + ((alpha * total / edges.Size));

            movedPoint = DropPointToMesh(movedPoint);
            pointsCalculated.Add(movedPoint);
          }

          for (int j = 0; j < disks.Size; j++)
          {
            IwTArray<IwPolyEdge> edges = disks[j];
            // The first fan keeps the original vertex at its new point. Every later fan gets a new
            // vertex, and its edges are moved off the original vertex onto it.
            if (j == 0)
            {
              vertex.Point = pointsCalculated[j];
            }
            else
            {
              IwPolyVertex newVertex = new IwPolyVertex(pointsCalculated[j], vertex.Tolerance);
              Poly.VertexListHead.PostInsert(newVertex);
              foreach (IwPolyEdge edge in edges)
              {
                edge.StartVertex.RemovePolyEdge(edge);
                newVertex.AddPolyEdge(edge);
              }
            }
          }
          Poly.ValidatePointers(true);
        }
        // The fan arrays are released at the end of each vertex, so they are not reused with stale
        // contents.
        disks.DisposeContents();
      }
    }

    /// <summary>
    /// Gathers the distinct end vertices of all lamina edges. It then joins with a wire edge each
    /// pair closer than maxDistance that shares neither an edge nor a face. Every pair is compared,
    /// so the work grows with the square of the vertex count.
    /// </summary>
    internal void FindAndConnectLaminaVertices(double maxDistance)
    {
      HashSet<IwPolyVertex> vertices = new HashSet<IwPolyVertex>();
      foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
      {
        if (polyEdge.IsLamina())
        {
          vertices.Add(polyEdge.StartVertex);
          vertices.Add(polyEdge.EndVertex);
        }
      }

      IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>(vertices);
      IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
      IwTArray<IwPolyFace> polyFaces = IwPolyFace.CreateArray();
      for (int i = 0; i < vertexArray.Size; i++)
      {
        IwPolyVertex vertex1 = vertexArray[i];
        for (int j = i + 1; j < vertexArray.Size; j++)
        {
          IwPolyVertex vertex2 = vertexArray[j];
          if (vertex1 != vertex2)
          {
            if (vertex1.Point.DistanceBetween(vertex2.Point) < maxDistance)
            {
              vertex1.FindPolyEdgesBetween(vertex2, polyEdges);
              if (polyEdges.Size == 0)
              {
                vertex1.FindPolyFacesBetween(vertex2, polyFaces);
                if (polyFaces.Size == 0)
                {
                  IwPolyEdge newEdgeStart;
                  IwPolyEdge newEdgeEnd;
                  Poly.CreateWireEdge(vertex1.Point, vertex2.Point, vertex1, vertex2, out newEdgeStart, out newEdgeEnd);
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns one score per face group, in group order. For each non-manifold edge of the group,
    /// it adds the angle between the negated binormal of the edge and the binormal of each radial
    /// whose face lies outside every group.
    /// </summary>
    internal IwTArray<double> ComputeNonManifoldQualityScore(IwTArray<IwTArray<IwPolyFace>> insideFaceGroups)
    {
      IwTArray<double> scores = new IwTArray<double>();
      // A face that appears in any group counts as inside for all groups.
      HashSet<IwPolyFace> insideFaces = new HashSet<IwPolyFace>();

      foreach (IwTArray<IwPolyFace> group in insideFaceGroups)
      {
        foreach (IwPolyFace face in group)
        {
          face.GetNormal(true);
          insideFaces.Add(face);
        }
      }

      IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

      foreach (IwTArray<IwPolyFace> group in insideFaceGroups)
      {
        double score = 0.0;
        foreach (IwPolyFace face in group)
        {
          face.GetPolyEdges(polyEdges);
          foreach (IwPolyEdge edge in polyEdges)
          {
            if (edge.IsNonManifold())
            {
              edge.GetAllRadials(radialEdges);
              IwVector3d outNormalOfEdge = -edge.ComputeBinormal();

              foreach (IwPolyEdge radial in radialEdges)
              {
                if (radial != edge && insideFaces.Contains(radial.PolyFace) == false)
                {
                  IwVector3d normal2 = radial.PolyFace.GetNormal(true);
                  IwVector3d outNormal2 = radial.ComputeBinormal();
                  double angle = outNormal2.AngleBetweenInDegrees(outNormalOfEdge);
                  // Example: two outside radials at 30 and 150 degrees add 180 to the group's
                  // score.
                  score += angle;
                }
              }
            }
          }
        }
        scores.Add(score);
      }
      return scores;
    }

    /// <summary>
    /// Repeats until a full pass finds nothing to delete. For each non-manifold edge, it deletes
    /// the first radial face that either has a lamina edge or consists only of non-manifold edges.
    /// If no face qualifies, it deletes every radial face of that edge.
    /// </summary>
    internal void FixNonManifoldEdges()
    {
      IwTArray<IwPolyEdge> polyEdges2 = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> allOuterEdgesForNonmanifold = new IwTArray<IwPolyEdge>();

      for (; ; )
      {
        IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
        // Faces are collected in a set, so a face chosen by several edges is deleted once, and
        // deletion waits until the scan of the whole pass is done.
        HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
        foreach (IwPolyEdge polyEdge in polyEdges)
        {
          if (!polyEdge.IsManifold() && !polyEdge.IsLamina() && polyEdge.IsNonManifold())
          {
            polyEdge.GetAllRadials(polyEdges2);
            IwPolyFace outerFace = null;

            foreach (IwPolyEdge radial in polyEdges2)
            {
              IwPolyFace polyFace = radial.PolyFace;
              polyFace.GetPolyEdges(allOuterEdgesForNonmanifold);
              int count = 0;
              foreach (IwPolyEdge faceEdge in allOuterEdgesForNonmanifold)
              {
                if (faceEdge.IsLamina())
                {
                  outerFace = polyFace;
                  break;
                }
                else if (faceEdge.IsNonManifold())
                {
                  count++;
                }
              }
              // All edges of the face are non-manifold, so the face is chosen. If a lamina edge
              // broke the count loop early, outerFace is already set.
              if (count == allOuterEdgesForNonmanifold.Size)
              {
                outerFace = polyFace;
              }
              if (outerFace != null)
              {
                break;
              }
            }
            if (outerFace != null)
            {
              facesToDelete.Add(outerFace);
            }
            else
            {
              foreach (IwPolyEdge radial in polyEdges2)
              {
                facesToDelete.Add(radial.PolyFace);
              }
            }
          }
        }
        if (facesToDelete.Count == 0)
        {
          break;
        }
        Poly.ValidatePointers(true);
        Poly.DeletePolyFaces(facesToDelete);
        Poly.ValidatePointers(true);
      }
    }

    /// <summary>
    /// Clears createdFaces and then tries to grow large faces from each lamina edge. Unless quality
    /// checks are skipped, it only does this where the edge's face is not an exterior face. Every
    /// face built for each loop is added into the first shell of Poly and appended to createdFaces.
    /// </summary>
    internal void CreateLargeNonManifoldFacesOnLaminas(int maxEdges, double maximumNormalAngle, IwTArray<IwPolyFace> createdFaces, bool skipQualityChecks = false)
    {
      createdFaces.ReSet();
      IwPolyShell polyShell = Poly.GetPolyShells().FirstElement;

      IwTArray<IwPolyFace> tempNewFaces = IwPolyFace.CreateArray();
      // Try to place these on the laminas
      foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
      {
        if (polyEdge.IsLamina())
        {
          if (skipQualityChecks || !polyEdge.PolyFace.IsExteriorFace)
          {
            IwPolyEdge startLamina = polyEdge;
            // A null result means no loop could be formed from this lamina edge, and the edge is
            // passed over.
            IwTArray<IwLoopForFace> loops = TryToCreateLoopForLargeFaceOnLaminaEdge(startLamina, maxEdges, maximumNormalAngle, skipQualityChecks);
            if (loops != null)
            {
              foreach (IwLoopForFace loop in loops)
              {
                BuildNonManifoldFacesForLoop(loop, polyShell, tempNewFaces);
                createdFaces.Append(tempNewFaces);
              }
            }
          }
        }
      }
    }
  }
}
