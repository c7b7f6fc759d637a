/*
 * Turns the polygon mesh held in OrigPoly into flow transition areas, the face groups kept in
 * TransitionAreas and FaceToAreaMap, and then reshapes the mesh inside and between them. Both
 * entry methods run the same chain: condition the mesh, move every vertex along its averaged
 * normal, seed areas, keep the three- and five-sided ones, grow them with ExpandFTA, cover the
 * remaining faces with four-sided areas, and split, squeeze, smooth and validate. Between topology
 * edits, FindCCWBoundaryEdges is called again so the next step works from boundaries of the
 * current faces. The valence-based variant also traces edge paths from irregular vertices and
 * draws intermediate states through Gfx. SplitEdgesBetweenFTAs passes each area's boundary chains
 * to SplitBoundaryEdgesOfFTA, which evens out the vertex spacing with MakeEdgesEquallySpaced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.ApplicationsNew
{
   internal partial class IwQuadWrapOptimizer : IwAObject
   {
      // Find Transition Areas starts
      //
      internal void FindFlowTransitionAreas()
      {
         // Timer runs over the whole pipeline and reports at the end through ShowAndReStart.
         HiPerfTimer hpt = new();

         hpt.Start();
         HashSet<IwPolyFace> piercedFaces = [];

         // These two calls change the mesh, so the vertex list below is taken afterwards and
         // includes any vertices they add.
         ChangeTrianglesIntoValence3();
         SplitTrianglesAnd5Sided();

         // This one list serves both the normal projection and the seeding loop below.
         IwTArray<IwPolyVertex> vertices = OrigPoly.GetPolyVertices();
         foreach (IwPolyVertex vertex in vertices)
         {
            IwVector3d avgNormal = vertex.ComputeAverageNormal(true);
            // Every vertex is moved first and only then are normals refreshed, so each average is
            // computed from unmoved neighbours.
            vertex.Point = DropPointWithNormal(vertex.Point, avgNormal);
         }
         OrigPoly.UpdateNormalsAndPoints();

         // Reused buffers; GetPolyEdges and GetPolyFaces fill them on every call.
         IwTArray<IwPolyEdge> polyEdges = [];
         IwTArray<IwPolyFace> polyFaces = [];
         HashSet<IwPolyFace> faceSet = [];
         int count = 0;
         foreach (IwPolyVertex vertex in vertices)
         {
            int valence = vertex.ComputeValence();
            // Boundary (lamina) vertices never seed an area.
            if (vertex.IsLaminaVertex())
            {
               continue;
            }
            // A valence-3 vertex may still be rejected as a seed when one of its five-edged faces
            // passes the opposition test below.
            if (valence == 3)
            {
               vertex.GetPolyEdges(polyEdges);

               // check for face opposition
               bool skip = false;
               foreach (IwPolyEdge polyEdge in polyEdges)
               {
                  // Test applies only when the other four corners of the pentagon, taken as start
                  // vertices of the four edges following polyEdge, all have valence 4.
                  if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 5)
                  {
                     IwPolyEdge p1 = polyEdge.CCWPolyEdge;
                     IwPolyEdge p2 = p1.CCWPolyEdge;
                     IwPolyEdge p3 = p2.CCWPolyEdge;
                     IwPolyEdge p4 = p3.CCWPolyEdge;
                     bool areTheFivesIfTheChildren = true;
                     if (p1.StartVertex.ComputeValence() != 4)
                     {
                        areTheFivesIfTheChildren = false;
                     }
                     if (p2.StartVertex.ComputeValence() != 4)
                     {
                        areTheFivesIfTheChildren = false;
                     }
                     if (p3.StartVertex.ComputeValence() != 4)
                     {
                        areTheFivesIfTheChildren = false;
                     }
                     if (p4.StartVertex.ComputeValence() != 4)
                     {
                        areTheFivesIfTheChildren = false;
                     }
                     if (!areTheFivesIfTheChildren)
                     {
                        continue;
                     }
                     IwVector3d cuv = polyEdge.CCWVector;
                     IwVector3d cwv = polyEdge.CWPolyEdge.CCWVector;
                     // If this edge's vector and its clockwise neighbour's differ by less than 30
                     // degrees (say 20), the vertex stops being a seed and the pentagon is marked
                     // pierced, so it becomes its own area later.
                     if (cuv.AngleBetweenInDegrees(cwv) < 30.0)
                     {
                        skip = true;
                        piercedFaces.Add(polyEdge.PolyFace);
                     }
                  }
               }
               if (skip)
               {
                  continue;
               }
            }
            // Any remaining vertex with a valence other than 4, for example 3 or 5, seeds one area
            // made of all faces around it.
            if (valence != 4)
            {
               count++;
               if (count == 0)
               {
                  IwAssert.Message("Test");
               }
               vertex.GetPolyFaces(polyFaces);
               // The new object is discarded; later steps reach it only through TransitionAreas
               // and FaceToAreaMap.
               _ = new IwFlowTransitionArea(this, polyFaces);
            }
         }

         // Pierced faces that no vertex-seeded area has claimed become single-face areas.
         foreach (IwPolyFace piercedFace in piercedFaces)
         {
            if (!FaceToAreaMap.ContainsKey(piercedFace))
            {
               _ = new IwFlowTransitionArea(this, piercedFace);
            }
         }

         IwTArray<IwPolyFace> facesInFTA = [];
         IwTArray<IwFlowTransitionArea> workingAreas = [];
         // Every face still unclaimed gets an area: a non-quad collects its adjacent faces, and a
         // quad stands alone as FourSidedNatural.
         foreach (IwPolyFace polyFace in OrigPoly.GetPolyFaces())
         {
            if (piercedFaces.Contains(polyFace) || FaceToAreaMap.ContainsKey(polyFace))
            {
               continue;
            }
            if (polyFace.GetNumberOfPolyEdges() != 4)
            {
               // The adjacent faces are gathered first, and the face itself is appended after
               // them.
               polyFace.GetAdjacentPolyFaces(true, 180.0, facesInFTA, null);
               facesInFTA.Add(polyFace);
               IwFlowTransitionArea fta = new(this, facesInFTA);
               // FillInConcaveAreas reports the areas it absorbs in workingAreas, and those are
               // disposed here.
               fta.FillInConcaveAreas(workingAreas);
               foreach (IwFlowTransitionArea area in workingAreas)
               {
                  area.Dispose();
               }

               fta.FindCCWBoundaryEdges(10000);
            }
            else
            {
               // The buffer is cleared so the quad's area holds only this face.
               facesInFTA.ReSet();
               facesInFTA.Add(polyFace);
               IwFlowTransitionArea fta = new(this, facesInFTA);
               fta.TypeOfArea = AreaType.FourSidedNatural;
            }
         }

         // A copy is iterated because FillInConcaveAreas and Dispose can remove areas; the
         // Contains check skips areas that an earlier iteration already disposed.
         IwTArray<IwFlowTransitionArea> ftas = new IwTArray<IwFlowTransitionArea>(TransitionAreas);
         IwTArray<IwFlowTransitionArea> areasToDispose = [];
         for (int i = 0; i < ftas.Size; i++)
         {
            IwFlowTransitionArea fta = ftas[i];
            if (TransitionAreas.Contains(fta))
            {
               fta.FillInConcaveAreas(areasToDispose);
               foreach (IwFlowTransitionArea area in areasToDispose)
               {
                  area.Dispose();
               }

               fta.FindCCWBoundaryEdges(10000);
            }
         }
         RepaveFlowTransitionAreasWhenPossible();
         FillIn6SidedAndUp();

         // Four-sided and unknown areas are dropped, which leaves their faces free for the later
         // passes.
         foreach (IwFlowTransitionArea toDispose in new IwTArray<IwFlowTransitionArea>(TransitionAreas))
         {
            if (toDispose.TypeOfArea == AreaType.FourSided || toDispose.TypeOfArea == AreaType.FourSidedNatural || toDispose.TypeOfArea == AreaType.FourSidedWithCorner || toDispose.TypeOfArea == AreaType.Unknown)
            {
               toDispose.Dispose();
            }
         }

         // Split5SidedFacesInFTA runs here with true, and again after the quad pass with false.
         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            Split5SidedFacesInFTA(area, true, out _);
         }

         // Boundaries are recomputed after the splits, and only ThreeSided areas survive into
         // expansion.
         IwTArray<IwFlowTransitionArea> ta = new(TransitionAreas);
         foreach (IwFlowTransitionArea area in ta)
         {
            area.FindCCWBoundaryEdges(10000);
            if (area.TypeOfArea != AreaType.ThreeSided)
            {
               area.Dispose();
            }
         }

         // Vertices are recorded before expansion, but this method clears the set before
         // smoothing.
         HashSet<IwPolyVertex> verticesHashSet = OrigPoly.GetPolyVertices().CreateHashSet();
         ta.Dispose();

         // Work list rebuilt from the areas that are still alive.
         ta = new IwTArray<IwFlowTransitionArea>(TransitionAreas);
         int expansionCount = 0;
         bool done = false;
         // Each pass sorts the list and grows the first three-sided area that ExpandFTA can grow,
         // then restarts because the sort order may change; the loop ends once a full pass grows
         // nothing.
         while (!done)
         {
            BubbleSortFTAArray(ta);
            done = true;
            for (int i = 0; i < ta.Size; i++)
            {
               IwFlowTransitionArea area = ta[i];
               if (area.TypeOfArea == AreaType.ThreeSided)
               {
                  if (ExpandFTA(area, out bool toDispose))
                  {
                     done = false;
                     expansionCount++;
                     break;
                  }
                  else if (toDispose)
                  {
                     area.Dispose();
                  }
               }
            }
         }
         // Five-sided areas are grown only after no three-sided area can grow any more, using the
         // same restart rule.
         done = false;
         while (!done)
         {
            BubbleSortFTAArray(ta);
            done = true;
            for (int i = 0; i < ta.Size; i++)
            {
               IwFlowTransitionArea area = ta[i];
               if (area.TypeOfArea == AreaType.FiveSided)
               {
                  if (ExpandFTA(area, out bool toDispose))
                  {
                     done = false;
                     expansionCount++;
                     break;
                  }
                  else if (toDispose)
                  {
                     area.Dispose();
                  }
               }
            }
         }
         int ftaCount = 0;
         HashSet<IwPolyFace> hsFaces = [];
         // Greedy pass that covers leftover faces of at most four edges with FourSided areas, one
         // seed per round, until no such face is unclaimed or excluded.
         while (true)
         {
            IwTArray<IwPolyFace> allPolyFaces = OrigPoly.GetPolyFaces();
            double most = 0;
            IwPolyFace mostPF = null;
            foreach (IwPolyFace polyF in allPolyFaces)
            {
               // Faces already in an area, or left over from a discarded area in hsFaces, are
               // never chosen.
               if (FaceToAreaMap.ContainsKey(polyF) || hsFaces.Contains(polyF))
               { }
               else
               {
                  polyF.GetPolyEdges(polyEdges);
                  if (polyEdges.Size <= 4)
                  {
                     // The first eligible face is a fallback with score 1, so a seed is chosen
                     // even when no face touches a boundary.
                     if (most == 0.0)
                     {
                        most = 1.0;
                        mostPF = polyF;
                     }
                     // Score is 1 plus the number of edges that are lamina or border a claimed
                     // face; for example, a quad with one lamina edge and one edge next to an area
                     // scores 3.
                     int bCount = 0;
                     foreach (IwPolyEdge pEdge in polyEdges)
                     {
                        if (pEdge.IsLamina())
                        {
                           bCount++;
                        }

                        if (pEdge.IsManifold() && FaceToAreaMap.ContainsKey(pEdge.Radial.PolyFace))
                        {
                           bCount++;
                        }
                     }
                     // The comparison is strict, so ties keep the face seen first.
                     if (bCount + 1 > most)
                     {
                        mostPF = polyF;
                        most = 1 + bCount;
                     }

                     // A score of 3 stops the scan at once instead of looking for a higher one.
                     if (most == 3.0)
                     {
                        break;
                     }
                  }
               }
            }
            if (mostPF != null)
            {
               IwFlowTransitionArea fta = new(this);
               fta.AddFace(mostPF);
               fta.TypeOfArea = AreaType.FourSided;
               ftaCount++;
               // The seed grows until ExpandFTA fails.
               while (true)
               {
                  if (!ExpandFTA(fta, out bool toDispose))
                  {
                     break;
                  }

                  // When expansion asks for disposal, the area's faces go into hsFaces before it
                  // is disposed, so later rounds do not pick them again.
                  if (toDispose)
                  {
                     foreach (IwPolyFace pf in fta.FacesInArea)
                     {
                        hsFaces.Add(pf);
                     }

                     fta.Dispose();
                  }
               }
            }
            else
            {
               break;
            }
         }

         // Cleanup that splits areas into quads and splits five-sided faces, first across the
         // whole area and then skipping boundary faces.
         SplitFTAsIntoQuads();

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            Split5SidedFacesInFTA(area, false, out _);
         }

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            Split5SidedFacesInFTASkipBoundary(area, out _);
         }

         RemoveSmallEdgeStringsOfEachFTA();

         // The squeeze changes edges, so every boundary is recomputed before 5-sided faces are
         // consolidated.
         SqueezeEdgesBetweenOppositeValence3BoundaryVertices();

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            area.FindCCWBoundaryEdges(10000);
         }

         ConsolidateOpposing5SidedFaces();

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            area.FindCCWBoundaryEdges(10000);
         }

         // Boundary chains are split and evened out after the topology stops changing.
         SplitEdgesBetweenFTAs();

         verticesHashSet.Clear();
         // Runs with an emptied vertex set, three passes and movement 0.5.
         SmoothNewVertices(verticesHashSet, passes: 3, movement: 0.5);

         // Smoothing moved points, so boundaries are recomputed before validation.
         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            area.FindCCWBoundaryEdges(10000);
         }

         #region FTA Health Check 
         // The map is rebuilt from the current areas before it is validated.
         RefreshFaceToAreaMap();
         ValidateFaceToAreaMap();
         #endregion

         // Counts are checked after sub-edges are built and again after they are connected.
         BuildSubEdges();
         ValidateCounts();

         ConnectSubEdges();
         ValidateCounts();

         #region Output
         hpt.ShowAndReStart("FindFlowTransitionAreas");

         #endregion
      }

      /// <summary>
      /// Each area's boundary chains are split and respaced one area at a time.
      /// </summary>
      internal void SplitEdgesBetweenFTAs()
      {
         foreach (IwFlowTransitionArea fta in TransitionAreas)
         {
            SplitBoundaryEdgesOfFTA(fta);
         }
      }

      /// <summary>
      /// Moves the interior vertices of an edge chain onto evenly spaced points of a cubic curve
      /// through the chain; the chain must not be empty, since LastElement is read.
      /// </summary>
      internal void MakeEdgesEquallySpaced(IwTArray<IwPolyEdge> edges)
      {
         // n edges give n+1 interpolation points: every start point plus the last end point.
         IwTArray<IwVector3d> points = [];
         foreach (IwPolyEdge pe in edges)
         {
            points.Add(pe.StartPoint);
         }
         points.Add(edges.LastElement.EndPoint);
         // Degree 3 with chord-length parameterization, so longer edges take a larger share of the
         // parameter range.
         IwBSplineCurve.InterpolatePoints
            (
               points, null, 3, null, null, false, IwCurveParameterizationType.ChordLength,
               out IwBSplineCurve crv
            );
         IwExtent1d natInterval = crv.NaturalInterval;
         IwTArray<IwVector3d> pointsOut = [];
         // The spacing tolerance is the mesh tolerance scaled by 100.
         crv.EquallySpacedPoints(natInterval.Min, natInterval.Max, edges.Size, OrigPoly.Tolerance * 100.0, pointsOut, null);
         // The first and last output points are skipped, so the chain's ends stay fixed; entry i
         // moves the end vertex of edge i-1, for example entries 1 and 2 of a four-point result
         // move the ends of edges 0 and 1.
         for (int i = 1; i < pointsOut.Size - 1; i++)
         {
            edges[i - 1].EndVertex.Point = pointsOut[i];
         }
      }

      /// <summary>
      /// Splits the mesh along each boundary chain, removes chain vertices left with only two
      /// edges, and respaces the chains of four-sided areas.
      /// </summary>
      internal void SplitBoundaryEdgesOfFTA(IwFlowTransitionArea fta)
      {
         foreach (IwBoundaryEdge be in fta.BoundaryEdges)
         {
            IwTArray<IwPolyEdge> edgesOfBoundary = be.EdgesOfBoundary;
            OrigPoly.SplitMeshAtEdges(edgesOfBoundary);
            IwTArray<IwPolyEdge> polyEdges = [];
            for (int i = 0; i < edgesOfBoundary.Size; i++)
            {
               IwPolyEdge polyEdge = edgesOfBoundary[i];

               // A vertex with valence 2 has no other edge leaving it, so its edge is squeezed
               // into the end vertex; the first edge (i == 0) is always kept so the chain start
               // stays in place.
               if ((i > 0) && (polyEdge.StartVertex.ComputeValence() == 2))
               {
                  OrigPoly.SqueezeEdge(polyEdge, polyEdge.EndVertex, false, false);
               }
               else
               {
                  polyEdges.Add(polyEdge);
               }
            }
            // The chain is replaced by the edges that survived the squeezes.
            be.EdgesOfBoundary.ReSet();
            be.EdgesOfBoundary.Append(polyEdges);
         }
         // Spacing is evened only when the area has exactly four boundary chains.
         if (fta.BoundaryEdges.Size == 4)
         {
            foreach (IwBoundaryEdge be in fta.BoundaryEdges)
            {
               IwTArray<IwPolyEdge> edgesOfBoundary = be.EdgesOfBoundary;
               MakeEdgesEquallySpaced(edgesOfBoundary);
            }
         }
      }

      /// <summary>
      /// Valence-driven variant: it conditions triangles only, seeds areas from pierced faces and
      /// leftover faces instead of from vertices, traces edge paths from irregular vertices for
      /// display, and draws intermediate states.
      /// </summary>
      internal void FindFlowTransitionAreasUsingValences()
      {
         HiPerfTimer hpt = new();

         hpt.Start();
         HashSet<IwPolyFace> piercedFaces = [];
         ChangeTrianglesIntoValence3();

         OrigPoly.Draw(10);
         IwTArray<IwPolyVertex> vertices = OrigPoly.GetPolyVertices();
         foreach (IwPolyVertex vertex in vertices)
         {
            IwVector3d avgNormal = vertex.ComputeAverageNormal(true);
            vertex.Point = DropPointWithNormal(vertex.Point, avgNormal);
         }
         OrigPoly.UpdateNormalsAndPoints();

         IwTArray<IwPolyEdge> polyEdges = [];
         IwTArray<IwPolyFace> polyFaces = [];
         HashSet<IwPolyFace> faceSet = [];
         HashSet<IwPolyVertex> vertSet = [];
         IwTArray<IwPolyEdge> edgesValence3 = [];
         foreach (IwPolyVertex vertex in vertices)
         {
            int valence = vertex.ComputeValence();
            // Only interior vertices of valence 3 are tested for face opposition.
            if (vertex.IsLaminaVertex() || valence != 3)
            {
               continue;
            }
            vertex.GetPolyEdges(polyEdges);

            // check for face opposition
            bool skip = false;
            foreach (IwPolyEdge polyEdge in polyEdges)
            {
               // Unlike the first method, this test covers faces with five or more edges and does
               // not require valence-4 corners.
               if (polyEdge.PolyFace.GetNumberOfPolyEdges() >= 5)
               {
                  IwVector3d cuv = polyEdge.CCWVector;
                  IwVector3d cwv = polyEdge.CWPolyEdge.CCWVector;
                  if (cuv.AngleBetweenInDegrees(cwv) < 30.0)
                  {
                     skip = true;
                     piercedFaces.Add(polyEdge.PolyFace);
                     // The start vertex of the near-straight edge pair is recorded so it is left
                     // out of the validated set.
                     vertSet.Add(polyEdge.StartVertex);
                  }
               }
            }
         }

         IwTArray<IwPolyVertex> allVertices = OrigPoly.GetPolyVertices();
         IwTArray<IwPolyVertex> validatedVertices = [];
         // Validated vertices are those of valence 3 not recorded above, plus those of valence
         // greater than 4; this check does not exclude lamina vertices.
         foreach (IwPolyVertex vertex in allVertices)
         {
            int valence = vertex.ComputeValence();
            if (valence == 3 && !vertSet.Contains(vertex))
            {
               validatedVertices.Add(vertex);
            }
            else if (valence > 4)
            {
               validatedVertices.Add(vertex);
            }
         }

         // Unique IDs are generated before the mesh and validated vertices are drawn.
         OrigPoly.IDMappersGenerateUniqueIDs();

         Gfx.Erase();
         OrigPoly.Draw();
         Gfx.Cyan();
         foreach (IwPolyVertex pv in validatedVertices)
         {
            pv.Draw();
         }
         Gfx.Show();

         HashSet<IwPolyVertex> verticesFound = [];
         HashSet<IwPolyEdge> edgesFound = [];

         IwTArray<IwPolyEdge> edgesToProcess = [];
         IwTArray<IwEdgePathList> pathLists = [];

         // Each validated vertex is marked found, and each edge starting at it whose end vertex is
         // not yet found starts a path; every edge around it goes into edgesFound.
         for (int i = 0; i < validatedVertices.Size; i++)
         {
            IwPolyVertex vertex = validatedVertices[i];
            verticesFound.Add(vertex);
            vertex.GetPolyEdges(edgesToProcess);
            foreach (IwPolyEdge edgeToProcess in edgesToProcess)
            {
               if (edgeToProcess.StartVertex == vertex)
               {
                  if (!verticesFound.Contains(edgeToProcess.EndVertex))
                  {
                     verticesFound.Add(edgeToProcess.EndVertex);
                     IwEdgePathList path = new(edgeToProcess);
                     pathLists.Add(path);
                  }
               }
               edgesFound.Add(edgeToProcess);
            }
         }

         // Unterminated paths are extended in turn until all are terminated; the shared found sets
         // let one path block another.
         bool done = false;
         while (!done)
         {
            done = true;
            foreach (IwEdgePathList path in pathLists)
            {
               if (!path.PathTerminated)
               {
                  done = false;
                  path.ExtendPath(verticesFound, edgesFound);
               }
            }
         }
         // The mesh, traced paths and found vertices are drawn for display.
         Gfx.Erase();
         OrigPoly.Draw();
         Gfx.Show();
         foreach (IwEdgePathList path in pathLists)
         {
            path.DrawAndShow();
         }
         Gfx.Yellow();
         foreach (IwPolyVertex vertexFound in verticesFound)
         {
            IwVector3d point = vertexFound.Point;
            point.Draw();
         }
         Gfx.Show();


         // Buffer cleared before the area-seeding steps reuse it.
         polyEdges.ReSet();
         // With no vertex seeding here, pierced faces are the first areas created.
         foreach (IwPolyFace polyFace in piercedFaces)
         {
            if (!FaceToAreaMap.ContainsKey(polyFace))
            {
               _ = new IwFlowTransitionArea(this, polyFace);
            }
         }

         IwTArray<IwPolyFace> facesInFTA = [];
         IwTArray<IwFlowTransitionArea> workingAreas = [];
         foreach (IwPolyFace polyFace in OrigPoly.GetPolyFaces())
         {
            if (piercedFaces.Contains(polyFace) || FaceToAreaMap.ContainsKey(polyFace))
            {
               continue;
            }
            if (polyFace.GetNumberOfPolyEdges() != 4)
            {
               polyFace.GetAdjacentPolyFaces(true, 180.0, facesInFTA, null);
               facesInFTA.Add(polyFace);
               IwFlowTransitionArea fta = new(this, facesInFTA);
               fta.FillInConcaveAreas(workingAreas);
               foreach (IwFlowTransitionArea area in workingAreas)
               {
                  area.Dispose();
               }

               fta.FindCCWBoundaryEdges(10000);
            }
            else
            {
               facesInFTA.ReSet();
               facesInFTA.Add(polyFace);
               IwFlowTransitionArea fta = new(this, facesInFTA)
               {
                  TypeOfArea = AreaType.FourSidedNatural
               };
            }
         }

         IwTArray<IwFlowTransitionArea> ftas = new(TransitionAreas);
         IwTArray<IwFlowTransitionArea> areasToDispose = [];
         for (int i = 0; i < ftas.Size; i++)
         {
            IwFlowTransitionArea fta = ftas[i];
            if (TransitionAreas.Contains(fta))
            {
               fta.FillInConcaveAreas(areasToDispose);
               foreach (IwFlowTransitionArea area in areasToDispose)
               {
                  area.Dispose();
               }

               fta.FindCCWBoundaryEdges(10000);
            }
         }
         RepaveFlowTransitionAreasWhenPossible();
         FillIn6SidedAndUp();

         foreach (IwFlowTransitionArea toDispose in new IwTArray<IwFlowTransitionArea>(TransitionAreas))
         {
            if (toDispose.TypeOfArea == AreaType.FourSided || toDispose.TypeOfArea == AreaType.FourSidedNatural || toDispose.TypeOfArea == AreaType.FourSidedWithCorner || toDispose.TypeOfArea == AreaType.Unknown)
            {
               toDispose.Dispose();
            }
         }

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            Split5SidedFacesInFTA(area, true, out _);
         }

         // This variant keeps five-sided areas as well as three-sided ones for expansion.
         IwTArray<IwFlowTransitionArea> ta = new(TransitionAreas);
         foreach (IwFlowTransitionArea area in ta)
         {
            area.FindCCWBoundaryEdges(10000);
            if (area.TypeOfArea != AreaType.FiveSided && area.TypeOfArea != AreaType.ThreeSided)
            {
               area.Dispose();
            }
         }

         HashSet<IwPolyVertex> verticesHashSet = OrigPoly.GetPolyVertices().CreateHashSet();
         ta.Dispose();

         ta = new IwTArray<IwFlowTransitionArea>(TransitionAreas);
         int expansionCount = 0;

         Gfx.Erase();
         Draw(10);
         // The flag left over from path tracing is reset for the expansion loops.
         done = false;
         while (!done)
         {
            BubbleSortFTAArray(ta);
            done = true;
            for (int i = 0; i < ta.Size; i++)
            {
               IwFlowTransitionArea area = ta[i];
               if (area.TypeOfArea == AreaType.ThreeSided)
               {
                  // Same restart rule as the first method: the first successful growth breaks the
                  // pass and the list is sorted again.
                  if (ExpandFTA(area, out bool toDispose))
                  {
                     done = false;
                     expansionCount++;
                     break;
                  }
                  if (toDispose)
                  {
                     area.Dispose();
                  }
               }
            }
         }
         done = false;
         while (!done)
         {
            BubbleSortFTAArray(ta);
            done = true;
            for (int i = 0; i < ta.Size; i++)
            {
               IwFlowTransitionArea area = ta[i];
               if (area.TypeOfArea == AreaType.FiveSided)
               {
                  if (ExpandFTA(area, out bool toDispose))
                  {
                     done = false;
                     expansionCount++;
                     break;
                  }
                  if (toDispose)
                  {
                     area.Dispose();
                  }
               }
            }
         }
         // Same greedy quad pass as the first method, scoring faces by lamina edges and edges next
         // to claimed faces.
         int ftaCount = 0;
         HashSet<IwPolyFace> hsFaces = [];
         while (true)
         {
            IwTArray<IwPolyFace> allPolyFaces = OrigPoly.GetPolyFaces();
            double most = 0;
            IwPolyFace mostPF = null;
            foreach (IwPolyFace polyF in allPolyFaces)
            {
               if (FaceToAreaMap.ContainsKey(polyF) || hsFaces.Contains(polyF))
               {
               }
               else
               {
                  polyF.GetPolyEdges(polyEdges);
                  if (polyEdges.Size <= 4)
                  {
                     if (most == 0.0)
                     {
                        most = 1.0;
                        mostPF = polyF;
                     }
                     int bCount = 0;
                     foreach (IwPolyEdge pEdge in polyEdges)
                     {
                        if (pEdge.IsLamina())
                        {
                           bCount++;
                        }

                        if (pEdge.IsManifold() && FaceToAreaMap.ContainsKey(pEdge.Radial.PolyFace))
                        {
                           bCount++;
                        }
                     }
                     if (bCount + 1 > most)
                     {
                        mostPF = polyF;
                        most = 1 + bCount;
                     }

                     if (most == 3.0)
                     {
                        break;
                     }
                  }
               }
            }
            if (mostPF != null)
            {
               IwFlowTransitionArea fta = new(this);
               fta.AddFace(mostPF);
               fta.TypeOfArea = AreaType.FourSided;
               ftaCount++;
               while (true)
               {
                  if (!ExpandFTA(fta, out bool toDispose))
                  {
                     break;
                  }

                  if (toDispose)
                  {
                     foreach (IwPolyFace pf in fta.FacesInArea)
                     {
                        hsFaces.Add(pf);
                     }

                     fta.Dispose();
                  }
               }
            }
            else
            {
               break;
            }
         }

         // Same cleanup and boundary recomputation order as the first method, except that boundary
         // edges between areas are not split here.
         SplitFTAsIntoQuads();

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            Split5SidedFacesInFTA(area, false, out _);
         }

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            Split5SidedFacesInFTASkipBoundary(area, out _);
         }

         RemoveSmallEdgeStringsOfEachFTA();

         SqueezeEdgesBetweenOppositeValence3BoundaryVertices();

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            area.FindCCWBoundaryEdges(10000);
         }

         ConsolidateOpposing5SidedFaces();

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            area.FindCCWBoundaryEdges(10000);
         }

         // Here the set still holds the vertices recorded before expansion, not an emptied set.
         SmoothNewVertices(verticesHashSet, passes: 3, movement: 0.5);

         foreach (IwFlowTransitionArea area in TransitionAreas)
         {
            area.FindCCWBoundaryEdges(10000);
         }

         #region FTA Health Check 
         // Map rebuilt and validated before sub-edges are built and connected.
         RefreshFaceToAreaMap();
         ValidateFaceToAreaMap();
         #endregion

         BuildSubEdges();
         ValidateCounts();

         ConnectSubEdges();
         ValidateCounts();

         #region Output
         // The label matches the first method's report.
         hpt.ShowAndReStart("FindFlowTransitionAreas");

         #endregion
      }
   }
}
