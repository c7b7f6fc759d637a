/*
 * Reduces triangles in a poly brep over several passes, mostly by removing an edge between a
 * triangle and a neighbouring triangle or quad. After SplitHighValenceTriangles runs, the method
 * merges runs of three triangles around valence-5 vertices, then picks at most one removable edge
 * per triangle, handles pairs of picked edges that border the same quad, and removes the picked
 * edges that are left. Later passes clear valence-3 vertices that touch one triangle and two
 * quads, move vertices near T-vertices, and finally call SplitEdgesNextToPentagons with the
 * tolerance. The mesh is passed to FindNearestMeshHit and CollapseTriangleCorners, and maxAngle
 * (degrees) limits the face angles any removal may cross.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using System.Collections.Generic;
using System.Linq;


namespace Teltazo.SolidsApplications
{
  public partial class IwQuadWrapCleanup
  {

    /// <summary>
    /// The maxAngle default of 60 is compared against dihedral angles, face-normal angles and
    /// corner angles, all in degrees.
    /// </summary>
    internal static void CleanUpTriangleQuads(IwPolyBrep brep, IwMesh mesh, double tolerance, double maxAngle = 60)
    {
      // These parameters and parallel flags are filled by LinePlaneIntersect in the T-vertex
      // passes near the end; they are declared once and reused for every edge.
      double startParam = 0, cwParam = 0;
      bool isParallel = false;
      double forwardParam = 0, radialParam = 0;
      bool forwardParallel = false;
      double backParam = 0, backRadialParam = 0;
      bool backParallel = false;
      SplitHighValenceTriangles(brep, mesh);
      IwTArray<IwPolyFace> faces = brep.GetPolyFaces();
      // This holds the edges picked for removal, one per triangle at most; the pair pass below
      // takes entries out of it as they are handled.
      HashSet<IwPolyEdge> collapseEdges = new HashSet<IwPolyEdge>();
      IwTArray<IwPolyEdge> sharpEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyEdge> vertexEdges = IwPolyEdge.CreateArray();
      IwTArray<IwPolyEdge> endEdges, spokeEdges;
      HashSet<IwPolyVertex> visitedVertices;
      HashSet<IwPolyEdge> tVertexEdges;
      // First pass: at an interior vertex with five manifold spokes, look for three triangles in a
      // row whose corner angles at the vertex add up to nearly a straight line.
      foreach (IwPolyVertex vertex in brep.GetPolyVertices())
        if (!vertex.IsLaminaVertex())
        {
          vertex.GetStartingPolyEdges(vertexEdges);
          if (vertexEdges.Size == 5)
          {
            bool allManifold = true;
            foreach (IwPolyEdge edge in vertexEdges)
              if (!edge.IsManifold())
              {
                allManifold = false;
                break;
              }
            if (allManifold)
              foreach (IwPolyEdge edge in vertexEdges)
                if (edge.PolyFace.GetNumberOfPolyEdges() == 3)
                  if (edge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                    if (!(edge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle))
                    {
                      // Stepping to Radial.CCWPolyEdge moves to the next spoke around the vertex,
                      // so edge, nextEdge and thirdEdge are consecutive spokes bounding three fan
                      // triangles.
                      IwPolyEdge nextEdge = edge.Radial.CCWPolyEdge;
                      if (!(nextEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle))
                        if (nextEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                        {
                          IwPolyEdge thirdEdge = nextEdge.Radial.CCWPolyEdge;
                          double angleSum =
                            edge.CalculatePositiveCCWAngleDeg() +
                            nextEdge.CalculatePositiveCCWAngleDeg() +
                            thirdEdge.CalculatePositiveCCWAngleDeg();
                          // With a sum of 170 degrees the triangles qualify, but 150 or 210 does
                          // not; only a fan that is close to flat across the vertex is merged.
                          if (angleSum > 160 && angleSum < 200)
                          {
                            // The corners just outside the three-triangle run must each be at
                            // least maxAngle, and the dihedral angles on the bounding spokes must
                            // stay within maxAngle.
                            double prevAngle = edge.CWPolyEdge.CalculatePositiveCCWAngleDeg();
                            double nextAngle = thirdEdge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                            if (!(prevAngle < maxAngle) && !(nextAngle < maxAngle))
                              if (!(edge.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle))
                                if (!(thirdEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle))
                                  if (!(nextEdge.CCWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle))
                                  {
                                    // Removing the two inner spokes joins the three triangles into
                                    // one face.
                                    brep.RemoveEdgeBetweenCoplanarFaces(edge, true,
                                      null);
                                    brep.RemoveEdgeBetweenCoplanarFaces(nextEdge, true,
                                      null);
                                    // Only one merge is done per vertex, because the spoke list
                                    // read earlier no longer matches the faces once two spokes are
                                    // gone.
                                    break;
                                  }
                          }
                        }
                    }
          }
        }
      // Second pass: for each triangle, choose the edge whose removal would join it to its
      // neighbour.
      foreach (IwPolyFace face in faces)
        if (face.GetNumberOfPolyEdges() == 3)
        {
          face.GetPolyEdges(faceEdges);
          var chosenEdge = default(IwPolyEdge);
          foreach (IwPolyEdge edge in faceEdges)
            if (edge.IsManifold())
            {
              double creaseWeight;
              // An edge qualifies only if its start vertex has valence above 4, its end vertex has
              // valence 4 or less, and the previous edge's start vertex also has valence 4 or
              // less. In that case either this edge or the previous edge may be removed.
              if (!edge.IsSubDCrease(out creaseWeight))
              {
                IwPolyEdge prevEdge = edge.CWPolyEdge;
                if (edge.PolyFace.GetNumberOfPolyEdges() <= 4)
                  if (edge.Radial == null || edge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                    if (edge.StartVertex.ComputeValence() > 4)
                      if (edge.EndVertex.ComputeValence() <= 4)
                        if (prevEdge.StartVertex.ComputeValence() <= 4)
                        {
                          // The huge value stands in for the angle of an edge that was ruled out.
                          // It always exceeds maxAngle and the other edge's angle, so the
                          // comparisons below then pick the other edge.
                          double edgeAngle = 1.7976931348623158e+307;
                          if (edge.IsManifold())
                            edgeAngle = EdgeFaceNormalAngle(edge);
                          double prevEdgeAngle = 1.7976931348623158e+307;
                          if (prevEdge.IsManifold())
                            prevEdgeAngle = EdgeFaceNormalAngle(prevEdge);
                          // Each edge that fails the 30-degree flatness test is dropped as a
                          // candidate; if both fail, nothing is chosen here and the scan moves to
                          // the next edge.
                          int candidates = 2;
                          if (!IsNearlyFlatQuadEdge(edge, 30))
                          {
                            edgeAngle = 1.7976931348623158e+307;
                            candidates--;
                          }
                          if (!IsNearlyFlatQuadEdge(prevEdge, 30))
                          {
                            prevEdgeAngle = 1.7976931348623158e+307;
                            candidates--;
                          }
                          // The longer edge is preferred unless its face-normal angle is above
                          // maxAngle and larger than the shorter edge's angle. For example, with
                          // maxAngle 60, if the longer edge has 70 and the previous edge has 20,
                          // the previous edge is chosen.
                          if (candidates != 0)
                              if (edge.Length() > prevEdge.Length())
                              {
                                if (!edge.IsManifold())
                                  break;
                                if (edgeAngle > maxAngle && prevEdgeAngle < edgeAngle)
                                {
                                  chosenEdge = prevEdge;
                                  break;
                                }
                                chosenEdge = edge;
                                break;
                              }
                              else
                              {
                                if (!prevEdge.IsManifold())
                                  break;
                                if (prevEdgeAngle > maxAngle && edgeAngle < prevEdgeAngle)
                                {
                                  chosenEdge = edge;
                                  break;
                                }
                                chosenEdge = prevEdge;
                                break;
                              }
                        }
              }
            }
          // When no edge met the valence rules, the longest edge of the triangle is used instead,
          // provided it is manifold.
          if (chosenEdge == null)
          {
            double maxLength = 0;
            IwPolyEdge longestEdge = null;
            foreach (IwPolyEdge edge in faceEdges)
            {
              double length = edge.Length();
              if (length > maxLength)
              {
                maxLength = length;
                longestEdge = edge;
              }
            }
            if (longestEdge != null)
              if (longestEdge.IsManifold())
                chosenEdge = longestEdge;
          }
          // An edge is rejected if either face it joins has a boundary edge or a boundary vertex;
          // this keeps the mesh outline unchanged.
          if (chosenEdge != null)
          {
            chosenEdge.PolyFace.GetPolyEdges(faceEdges);
            bool touchesBoundary = false;
            foreach (IwPolyEdge edge in faceEdges)
            {
              if (edge.IsLamina())
                touchesBoundary = true;
              if (edge.StartVertex.IsLaminaVertex())
                touchesBoundary = true;
            }
            chosenEdge.Radial.PolyFace.GetPolyEdges(faceEdges);
            foreach (IwPolyEdge edge in faceEdges)
            {
              if (edge.IsLamina())
                touchesBoundary = true;
              if (edge.StartVertex.IsLaminaVertex())
                touchesBoundary = true;
            }

            if (touchesBoundary)
              chosenEdge = null;
          }
          // If the neighbour face has five or more edges, removing the shared edge would not give
          // a quad, so the edge is dropped.
          if (chosenEdge != null)
            if (chosenEdge.Radial.PolyFace.GetNumberOfPolyEdges() >
              4)
              chosenEdge = null;
          if (chosenEdge != null)
          {
            double creaseWeight;
            if (!chosenEdge.IsSubDCrease(out creaseWeight))
            {
              // Between them, the vertex checks cover every corner of both faces: the edge's two
              // ends, the triangle's third corner, and the remaining corners of the neighbour. For
              // a triangle neighbour, the last two checks land on the same vertex.
              double faceAngle = EdgeFaceNormalAngle(chosenEdge);
              bool tooSharp = false;
              if (faceAngle > maxAngle)
                tooSharp = true;
              if (MaxAdjacentFaceAngle(chosenEdge.StartVertex) > maxAngle)
                tooSharp = true;
              if (MaxAdjacentFaceAngle(chosenEdge.EndVertex) > maxAngle)
                tooSharp = true;
              if (MaxAdjacentFaceAngle(chosenEdge.CCWPolyEdge.EndVertex) > maxAngle)
                tooSharp = true;
              if (MaxAdjacentFaceAngle(chosenEdge.CWPolyEdge.StartVertex) > maxAngle)
                tooSharp = true;
              if (MaxAdjacentFaceAngle(chosenEdge.Radial.CCWPolyEdge.EndVertex) > maxAngle)
                tooSharp = true;
              if (MaxAdjacentFaceAngle(chosenEdge.Radial.CWPolyEdge.StartVertex) > maxAngle)
                tooSharp = true;
              if (!tooSharp)
              {
                collapseEdges.Add(chosenEdge);
              }
              else
                sharpEdges.Add(chosenEdge);
            }
          }
        }
      // Pair pass: it iterates over a copy because collapseEdges is changed inside the loop, and
      // earlier removals can dispose edges that are still in the copy.
      endEdges = IwPolyEdge.CreateArray();
      spokeEdges = IwPolyEdge.CreateArray();
      HashSet<IwPolyEdge> candidateEdges = new HashSet<IwPolyEdge>(collapseEdges);
      IwTArray<IwPolyVertex> vertices;
      foreach (IwPolyEdge edge in candidateEdges)
      {
        if (edge.IsDisposed)
          continue;
        if (edge.PolyFace.GetNumberOfPolyEdges() == 3)
        {
          // It looks for a second picked triangle edge that starts where this edge ends. The loop
          // breaks unless both edges border the same quad from the other side.
          edge.EndVertex.GetStartingPolyEdges(endEdges);
          foreach (IwPolyEdge nextEdge in endEdges)
            if (nextEdge != edge)
              if (collapseEdges.Contains(nextEdge))
                if (nextEdge.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                  if (edge.Radial.PolyFace != nextEdge.Radial.PolyFace ||
                    nextEdge.Radial.PolyFace.
                    GetNumberOfPolyEdges() != 4)
                    break;
                  int endValence = edge.EndVertex.ComputeValence(),
                  startValence = edge.StartVertex.ComputeValence(),
                  nextEndValence = nextEdge.EndVertex.ComputeValence();
                  // If a vertex has a high valence, both triangle edges are removed. The shared
                  // vertex is then moved and the corners of the resulting face are collapsed. If
                  // either removal fails, the remaining edges stay in collapseEdges for the later
                  // removal pass.
                  if (endValence > 5 || startValence > 4 || nextEndValence > 4)
                  {
                    IwPolyEdge faceEdge = edge.Radial.CCWPolyEdge,
                    cwEdge = edge.CWPolyEdge,
                    radialCwEdge = nextEdge.Radial.CWPolyEdge;
                    IwPolyVertex centerVertex = edge.EndVertex;
                    IwVector3d normal = centerVertex.ComputeAverageNormal(true);
                    if (!RemoveSmoothQuadWrapEdge(brep, edge))
                      break;
                    collapseEdges.Remove(edge);
                    if (!RemoveSmoothQuadWrapEdge(brep, nextEdge))
                      break;
                    collapseEdges.Remove(nextEdge);

// The centre starts as the vertex point weighted by the spoke count and gets each spoke end added,
// then is divided by twice the count. With 4 spokes this gives (4P + sum of ends) / 8, the
// midpoint between P and the average spoke end.
centerVertex.GetStartingPolyEdges(spokeEdges);
                    IwVector3d center = centerVertex.Point * spokeEdges.Size;
                    double maxLength = 0;
                    foreach (IwPolyEdge spoke in spokeEdges)
                    {
                      center += spoke.EndPoint;
                      maxLength = System.Math.Max(maxLength, spoke.Length());
                    }
                    center /= 2 * spokeEdges.Size;
                    // The longest spoke length is passed as the search distance, together with the
                    // normal that was averaged before the removals.
                    center = FindNearestMeshHit(center, normal, mesh, maxLength);
                    centerVertex.Point = center;
                    // The removals may have disposed the first face edge, so the edge that picks
                    // the face for CollapseTriangleCorners falls back through the other saved
                    // edges in order.
                    if (faceEdge.IsDisposed)
                    {
                      faceEdge = cwEdge;
                      if (faceEdge.IsDisposed)
                        faceEdge = radialCwEdge;
                    }
                    if (!faceEdge.IsDisposed)
                      CollapseTriangleCorners(faceEdge.PolyFace, brep, mesh);
                    else
                      IwAssert.Fails(Adjacency.EmbeddedResourceLoader.
                      gt(
                      3287));
                    
                    break;
                  }
                  // Otherwise, for low valences, the centroid of the three corners along the two
                  // edges is moved to the mesh along the unit sum of their vertex normals. The
                  // first edge is removed, the second is split at that point, and a new edge links
                  // the split to the quad's far side.
                  IwVector3d centroid = (edge.StartPoint + edge.EndPoint + nextEdge.EndPoint) / 3;
                  IwVector3d startNormal = edge.StartVertex.ComputeAverageNormal(true);
                  IwVector3d endNormal = edge.EndVertex.ComputeAverageNormal(true);
                  IwVector3d nextNormal = nextEdge.EndVertex.ComputeAverageNormal(true);
                  IwVector3d averageNormal = startNormal + endNormal + nextNormal;
                  IwPolyEdge radialCcwEdge = edge.Radial.CCWPolyEdge;
                  double searchDistance =
                    System.Math.Max(edge.Length(), nextEdge.Length());
                  averageNormal.Unitize();
                  centroid = FindNearestMeshHit(centroid, averageNormal, mesh, searchDistance);
                  if (!RemoveSmoothQuadWrapEdge(brep, edge))
                    break;
                  brep.MakeVertexSplitPolyEdge(nextEdge, centroid, out IwPolyEdge newEdge, out IwPolyVertex newVertex);
                  if (!radialCcwEdge.IsDisposed)
                    radialCcwEdge.PolyFace.MakeManifoldEdge(radialCcwEdge, nextEdge.Radial, false,
                      out IwPolyEdge manifoldEdge,
                      out IwPolyLoop newLoop, out IwPolyFace newFace);
                  collapseEdges.Remove(edge);
                  collapseEdges.Remove(nextEdge);
                  break;
                }
        }
      }
      // Any picked edge that is still alive is removed here if both of its faces have at most four
      // edges. Failures are ignored.
      foreach (IwPolyEdge edge in collapseEdges)
      {
        if (edge.PolyFace != null)
          if (edge.PolyFace.GetNumberOfPolyEdges() <= 4)
            if (edge.Radial != null)
              if (edge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
              {
                RemoveSmoothQuadWrapEdge(brep, edge);
              }
      }
      // Third pass: an interior valence-3 vertex is chosen when it touches exactly one triangle
      // and two quads and none of its spokes is a crease or sharper than maxAngle.
      vertices = brep.GetPolyVertices();
      collapseEdges.Clear();
      visitedVertices = new HashSet<IwPolyVertex>();
      foreach (IwPolyVertex vertex in vertices)
      {
        if (!visitedVertices.Contains(vertex))
          if (vertex.ComputeValence() == 3)
            if (!vertex.IsLaminaVertex())
            {
              vertex.GetStartingPolyEdges(vertexEdges);
              int triangleCount = 0;
              int quadCount = 0;
              foreach (IwPolyEdge edge in vertexEdges)
              {
                int edgeCount = edge.PolyFace.GetNumberOfPolyEdges();
                if (edgeCount == 3)
                  triangleCount++;
                if (edgeCount == 4)
                  quadCount++;
                double creaseWeight;
                if (edge.IsSubDCrease(out creaseWeight))
                {
                  triangleCount = 0;
                  quadCount = 0;
                  break;
                }
                if (edge.CalculateFaceDifferenceRadialAngleInDegrees() > maxAngle)
                {
                  triangleCount = 0;
                  quadCount = 0;
                  break;
                }
              }
              if (triangleCount == 1 && quadCount == 2)
              {
                // The spoke ends and the next corners of each face are marked visited. This stops
                // a neighbouring vertex from also queueing spokes into faces that are about to
                // merge.
                foreach (IwPolyEdge edge in vertexEdges)
                {
                  visitedVertices.Add(edge.EndVertex);
                  visitedVertices.Add(edge.CCWPolyEdge.EndVertex);
                }
                  foreach (IwPolyEdge edge in vertexEdges)
                  {
                    collapseEdges.Add(edge);
                  }
                }
              }
            }
      // All three spokes of each chosen vertex are removed; an edge is skipped if its PolyFace is
      // already null.
      foreach (IwPolyEdge edge in collapseEdges)
      {
        if (edge.PolyFace != null)
        {
          RemoveSmoothQuadWrapEdge(brep, edge);
        }
      }
      // T-vertex pass: the start vertex of each non-crease T-vertex edge is moved toward the plane
      // halfway between the edge's end and the previous edge's start, with the plane normal along
      // the line between them.
      tVertexEdges = new HashSet<IwPolyEdge>();
      ExtensionMethodsForSubDModeling.FindTVertices(brep, tVertexEdges);
      foreach (IwPolyEdge edge in tVertexEdges)
      {
        double creaseWeight;
        if (!edge.IsSubDCrease(out creaseWeight))
        {
          IwVector3d midpoint = (edge.EndPoint + edge.CWPolyEdge.StartPoint) / 2;
          IwVector3d planeNormal = edge.EndPoint - edge.CWPolyEdge.StartPoint;
          planeNormal.UnitizeIfNonZero();
          IwGeometryUtilities.LinePlaneIntersect(edge.StartPoint, edge.CCWVector,
            midpoint, planeNormal, ref startParam, ref isParallel);
          IwGeometryUtilities.LinePlaneIntersect(edge.CWPolyEdge.StartPoint,
            edge.CWPolyEdge.CCWVector, midpoint, planeNormal, ref cwParam, ref isParallel);
          IwVector3d newPoint = edge.StartPoint;
          // The point on this edge is used if its parameter is between 1e-12 and 0.75. Otherwise
          // the point on the previous edge is used if its parameter is between 0.25 and just under
          // 1. If neither fits, the vertex stays where it is.
          if (startParam < 0.75 && startParam > 1E-12)
            newPoint = edge.Evaluate(startParam);
          else if (cwParam > 0.25 && cwParam < 0.999999999999)
            newPoint = edge.CWPolyEdge.Evaluate(cwParam);
          edge.StartVertex.Point = newPoint;
        }
      }
      // A second sweep over the same edges straightens the face's neighbours. The block below
      // works forward from the edge, and the following block mirrors it from the fourth edge after
      // it.
      foreach (IwPolyEdge edge in tVertexEdges)
      {
        double creaseWeight;
        if (!edge.IsSubDCrease(out creaseWeight))
        {
          IwVector3d faceNormal = edge.PolyFace.GetNormal(true);
          IwPolyEdge ccwEdge1 = edge.CCWPolyEdge;
          IwPolyEdge ccwEdge2 = ccwEdge1.CCWPolyEdge;
          IwPolyEdge ccwEdge3 = ccwEdge2.CCWPolyEdge;
          IwPolyEdge ccwEdge4 = ccwEdge3.CCWPolyEdge;
          if (ccwEdge2.Radial != null)
            if (edge.Radial != null)
              if (ccwEdge1.Radial != null)
                if (ccwEdge2.StartVertex.ComputeValence() == 4)
                  if (edge.EndVertex.ComputeValence() == 4)
                  {
                    IwPolyEdge outerEdge = ccwEdge2.Radial.CCWPolyEdge;
                    IwVector3d outerDir = outerEdge.CCWVector;
                    IwVector3d sideDir = ccwEdge1.CCWVector;
                    IwPolyEdge radialEdge = edge.Radial.CWPolyEdge;
                    IwVector3d baseDir = radialEdge.CCWVector;
                    // Both angles are measured from the base direction around the face normal. The
                    // vertices are moved only when the side edge turns more than 3 degrees past
                    // the outer edge.
                    double sideAngle = faceNormal.CCWAngleBetweenInDegrees(baseDir, sideDir);
                    double outerAngle = faceNormal.CCWAngleBetweenInDegrees(baseDir, outerDir);
                    if (sideAngle - outerAngle > 3)
                    {
                      IwVector3d span = outerEdge.EndPoint - radialEdge.StartPoint;
                      if (span.LengthSquared() >
                        1E-24)
                      {
                        // The cutting plane passes through the outer edge's end, and its normal is
                        // built from the span and the face normal.
                        IwVector3d cutNormal = span * faceNormal;
                        cutNormal.Unitize();
                        IwVector3d cutPoint = outerEdge.EndPoint;
                        IwGeometryUtilities.LinePlaneIntersect(edge.StartPoint,
                          edge.CCWVector, cutPoint, cutNormal, ref forwardParam, ref forwardParallel);
                        // Only parameters in the far half of the edge, between 0.5 and 1, are
                        // accepted, so the end vertex can slide back along its edge but never
                        // cross the midpoint.
                        if (forwardParam > 0.5 && forwardParam < 1)
                          edge.EndVertex.Point = edge.Evaluate(forwardParam);
                        IwPolyEdge sideRadialEdge = ccwEdge1.Radial.CWPolyEdge;
                        IwGeometryUtilities.LinePlaneIntersect(sideRadialEdge.StartPoint, sideRadialEdge.CCWVector,
                          cutPoint, cutNormal, ref radialParam, ref forwardParallel);
                        if (radialParam > 0.5 && radialParam < 1)
                          sideRadialEdge.EndVertex.Point = sideRadialEdge.Evaluate(radialParam);
                      }
                    }
                  }
          if (ccwEdge2.Radial != null)
            if (ccwEdge4.Radial != null)
              if (ccwEdge3.Radial != null)
                if (ccwEdge2.EndVertex.ComputeValence() == 4)
                  if (ccwEdge4.StartVertex.ComputeValence() == 4)
                  {
                    IwPolyEdge outerEdge = ccwEdge2.Radial.CWPolyEdge;
                    // This block mirrors the one above: directions and the face normal are negated
                    // so the same angle test works from the other end of the face.
                    IwVector3d outerDir = -outerEdge.CCWVector;
                    IwVector3d sideDir = -ccwEdge3.CCWVector;
                    IwPolyEdge radialEdge = ccwEdge4.Radial.CCWPolyEdge;
                    IwVector3d baseDir = -radialEdge.CCWVector;
                    faceNormal = -faceNormal;
                    double sideAngle = faceNormal.CCWAngleBetweenInDegrees(baseDir, sideDir);

double outerAngle =
                                            faceNormal.CCWAngleBetweenInDegrees(baseDir, outerDir);
                    if (sideAngle - outerAngle > 3)
                    {
                      IwVector3d span = outerEdge.StartPoint - radialEdge.EndPoint;
                      if (span.Length() > 1E-12)
                      {
                        IwVector3d cutNormal = span * faceNormal;
                        cutNormal.Unitize();
                        IwVector3d cutPoint = outerEdge.StartPoint;
                        IwGeometryUtilities.LinePlaneIntersect(ccwEdge4.StartPoint,
                          ccwEdge4.CCWVector, cutPoint, cutNormal, ref backParam, ref backParallel);
                        // In the mirrored case only parameters between 0 and 0.5 are accepted, so
                        // start vertices slide forward within the near half of their edges.
                        if (backParam > 0 && backParam < 0.5)
                          ccwEdge4.StartVertex.Point = ccwEdge4.Evaluate(backParam);

IwPolyEdge sideRadialEdge = ccwEdge3.Radial.CCWPolyEdge;
                        IwGeometryUtilities.LinePlaneIntersect(sideRadialEdge.StartPoint,
                          sideRadialEdge.CCWVector, cutPoint, cutNormal, ref backRadialParam, ref backParallel);
                        if (backRadialParam > 0 && backRadialParam < 0.5)
                          sideRadialEdge.StartVertex.Point = sideRadialEdge.Evaluate(backRadialParam);
                      }
                    }
                  }
        }
      }
      // Splitting edges next to pentagons is the last step, once all removals and vertex moves are
      // done.
      SplitEdgesNextToPentagons(brep, tolerance);
    }
  }
}
