using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    public partial class IwQuadWrapWithOccTree
    {
        #region -------------------- methods --------------------

        # region --Attached to other funtions--

        #region -------------------- Remove one face extrudes --------------------
        /// <summary>
        /// Removes four sided faces that are extruded from a neighbouring face by removing
        /// their edges and the adjacent radial edges between coplanar faces.
        /// </summary>
        /// <param name="polyBrep">the poly brep to clean</param>
        internal static void RemoveOneFaceExtrudes(IwPolyBrep polyBrep)
        {
            // valence 3 vertices while iterating
            var valence3Verts = new HashSet<IwPolyVertex>();

            // Only the valence is needed here; the set lets the face loop test membership cheaply.
            foreach (var vertex in polyBrep.GetPolyVertices())
            {
                // note: all lamina vertices have valence 2, no need to test for them
                if (!vertex.IsLaminaVertex() && vertex.ComputeValence() == 3)
                {
                    valence3Verts.Add(vertex);
                }
            }

            // find the one faced faces (every edge has a valence 3 vertex and is between almost 
            // parallel faces and all radial faces are 4 sided); these faces are extruded pancakes 
            // attaced to another face

            var edges = new IwTArray<IwPolyEdge>();
            var oneFacedFaces = new IwTArray<IwPolyFace>();

            var faces = polyBrep.GetPolyFaces();

            foreach (var face in faces)
            {
                face.GetPolyEdges(edges);
                // a pancake must have 4 sides
                if (edges.Size == 4)
                {
                    var allEdgesGood = true;
                    foreach (var edge in edges)
                    {
                        // each edge must have a valence 3 vertex
                        if (!valence3Verts.Contains(edge.StartVertex))
                        {
                            allEdgesGood = false;
                            break;
                        }

                        // each edge must have a four sided radial face
                        if (edge.Radial == null 
                            || edge.Radial.PolyFace == null 
                            || edge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                        {
                            allEdgesGood = false;
                            break;
                        }

                        // the radial faces must be parallel
                        if (edge.CalculateFaceDifferenceRadialAngleInDegrees() > 20.0)
                        {
                            allEdgesGood = false;
                            break;
                        }

                        // each edge must not connect to another valence 3 vertex
                        // through the CCW edge of the radial face
                        if (edge.Radial != null && edge.Radial.PolyFace != null)
                        {
                            // This is the edge opposite the shared edge across the four-sided
                            // radial face; valence 3 vertices there would mean a neighbouring
                            // pancake rather than a flat base.
                            var ccwEdge = edge.Radial.CCWPolyEdge.CCWPolyEdge;
                            if (valence3Verts.Contains(ccwEdge.StartVertex)
                                || valence3Verts.Contains(ccwEdge.EndVertex))
                            {
                                allEdgesGood = false;
                                break;
                            }
                        }
                    }

                    if (allEdgesGood)
                    {
                        oneFacedFaces.Add(face);
                    }
                }

            }

            // collect the edges of each one faced face and the next edge of their manifold radials
            var edgesToRemove = new IwTArray<IwPolyEdge>();
            foreach (var face in oneFacedFaces)
            {
                face.GetPolyEdges(edges);
                edgesToRemove.Append(edges);
                foreach (var edge in edges)
                {
                    // Non-manifold edges have no single radial face, so no edge is taken from
                    // their side.
                    if (edge.IsManifold())
                    {
                        var ccwEdge = edge.Radial.CCWPolyEdge;
                        edgesToRemove.Add(ccwEdge);
                    }
                }
            }

            // remove the edges 
            foreach (var edge in edgesToRemove)
            {
                // Removing one edge can dispose of others in the list, and duplicates can also
                // occur, so disposed edges are skipped.
                if (!edge.IsDisposed)
                {
                    polyBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
                }

            }


        }
        #endregion

        #region -------------------- Subdivid face complex --------------------
        /// <summary>
        /// Subdivides a face one level deeper, subdividing lower level neighbours first.
        /// </summary>
        /// <param name="f">the face to subdivide</param>
        internal static void SubdivideFaceComplex(IwPolyFace f)
        {
            // this function deals with a level 2 face next to a level 1 face 
            // this is where we add the edge center from the level2 face to a 
            // valence 3 center 
            // special cases cold exist for radial faces too
            int thisFaceSubDLevel = GetFaceSubDLevel(f);

            var edges = f.GetPolyEdges();

            var lineSegmentsStart = new IwTArray<IwVector3d>();
            var lineSegmentsEnd = new IwTArray<IwVector3d>();
            for (int i = 0; i < edges.Size; i++)
            {
                IwPolyEdge edge = edges[i];
                var radEdge = edge.Radial;

                if (radEdge == null)
                {
                    lineSegmentsStart.Add(edge.Evaluate(0.5));
                    continue;
                }

                // the face we will add a middle vertex too 
                var face = radEdge.PolyFace;

                // the Level of this face.
                int faceDSubLevel = GetFaceSubDLevel(face);

                // lets make sure this face has been subdivided
                if (faceDSubLevel < thisFaceSubDLevel)
                {
                    // Lower-level neighbours are subdivided first, so this face is only ever split
                    // against neighbours at its own level or finer.
                    SubdivideFaceComplex(face);
                }

                // Compares against the level read before the recursive call, so a neighbour that
                // has just been subdivided still counts as coarser or equal here.
                if (faceDSubLevel <= thisFaceSubDLevel)
                {
                    // the center of the edge
                    lineSegmentsStart.Add(edge.Evaluate(0.5));
                }

                // the radial face is one level deeper
                else if (faceDSubLevel == thisFaceSubDLevel + 1)
                {
                    // the edge end point
                    lineSegmentsStart.Add(edge.EndPoint);
                    // The radial face is split one level finer, so this edge is paired with the
                    // next one; the extra step skips the partner edge.
                    i++;
                }
                else if (faceDSubLevel == thisFaceSubDLevel + 2)
                {
                    // skipping to the next ccw edge after this one.
                    // the edge end point
                    lineSegmentsStart.Add(edge.CCWPolyEdge.EndPoint);
                    // Two levels finer means this side is cut into four edges; the point taken is
                    // the end of the following edge, and the extra three steps skip the rest of
                    // that side.
                    i += 3;
                }
                else
                {
                    IwAssert.Fails();
                }
            }

            // Fewer than three spoke points cannot form a fan around the centre, so the face is
            // left unchanged.
            if (lineSegmentsStart.Size < 3)
            {
                IwAssert.Message("Issue in SubdivideFaceComplex");
                return;
            }
            
            // calculate the average vertex 
            var avgVertex = IwVector3d.Zero;
            foreach (var vertex in lineSegmentsStart)
            {
                avgVertex += vertex;
            }
            // The centre is the plain average of the spoke points, for example midpoints (0,0,0),
            // (2,0,0), (2,2,0) and (0,2,0) give (1,1,0).
            avgVertex /= lineSegmentsStart.Size;

            foreach (var vertex in lineSegmentsStart)
            {
               lineSegmentsEnd.Add(avgVertex);
            }

            var rimEdges = new IwTArray<IwPolyEdge>();
            var moreNewFaces = new IwTArray<IwPolyFace>();

            f.MergeLineSegmentsIntoFace(lineSegmentsStart, lineSegmentsEnd, rimEdges, moreNewFaces, true);
            // update the sub D level of all the faces
            foreach(var newFace in moreNewFaces)
            {
                // The level is encoded as the material id in thousands, so level 1 becomes 1000
                // and GetFaceSubDLevel reads it back as 1.
                newFace.MaterialID = (thisFaceSubDLevel + 1) * 1000;
            }

            f.MaterialID = (thisFaceSubDLevel + 1 ) * 1000;
        }
        #endregion

        #region -------------------- Getting the face sub D level --------------------
        /// <summary>
        /// Gets the subdivision level stored in the material id of the face.
        /// </summary>
        /// <param name="f">the face</param>
        /// <returns>the subdivision level</returns>
        internal static int GetFaceSubDLevel(IwPolyFace f)
        {
            // Integer division drops any remainder, so ids 2000 to 2999 all read as level 2.
            return f.MaterialID / 1000;
        }
        #endregion


        
        #region -------------------- Create and smooth the intial quad wrap --------------------

        /// <summary>
        /// Creates the initial quad wrap from the occ tree and smooths it onto the mesh.
        /// </summary>
        /// <param name="progress">the progress tracker</param>
        /// <returns>the status</returns>
        internal IwStatus CreateAndSmoothInitialQuadWrap(IwProgressTracker progress)
        {
            // Step1 Create Initial Poly Brep

            // 2. Calculate the the "Bounding Box" -> OccTree depth calculation
            IwExtent3d extent = m_mesh.GetOrCalculateBoundingBox();

            // create a tree the smallest specified size
            var diagonal = extent.DiagonalVector;
            // Stepping an 80% diagonal: with a diagonal of 100 and an edge size of 10, 80 halves
            // to 5 after four steps, so the grid depth is 4.
            var diagonalLength = diagonal.Length() * 0.8;

            int occTreeMinimumDepthForGrid = 0;
            while (diagonalLength > m_edgeSize)
            {
                diagonalLength /= 2.0;
                occTreeMinimumDepthForGrid++;
            }


            // After the loop diagonalLength is at most the edge size, so the quotient is zero or
            // more; with the numbers above it is 10 / 5 - 1 = 1 and the extent grows by a quarter.
            double quotient = m_edgeSize / diagonalLength - 1;
            extent.ExpandRelative(quotient / 4);

            int preQuadWrapDepth = occTreeMinimumDepthForGrid;
            // At most two refinement levels are added beyond the grid depth, whatever
            // m_numberRefinements asks for.
            int treeDepth = occTreeMinimumDepthForGrid + Math.Min(2, m_numberRefinements);

            // Shallower trees get a larger relative margin; from depth 7 on the margin stays at
            // 1%.
            if (occTreeMinimumDepthForGrid == 3)
            {
                extent.ExpandRelative(0.1);
            }
            else if (occTreeMinimumDepthForGrid == 4)
            {
                extent.ExpandRelative(0.07);

            }
            else if (occTreeMinimumDepthForGrid == 5)
            {
                extent.ExpandRelative(0.03);

            }
            else if (occTreeMinimumDepthForGrid == 6)
            {
                extent.ExpandRelative(0.02);

            }
            else if (occTreeMinimumDepthForGrid >= 7)
            {
                extent.ExpandRelative(0.01);
            }

            // 3. Create an octree with this calculated depth 
            var occTree = new IwOccTree(extent, treeDepth);

            // 4. Put the mesh into the octree
            var meshInput = new IwTArray<int>();
            var faces = m_mesh.NumberOfFaces;

            for (int i = 0; i < faces; ++i)
            {
                meshInput.Add(i);
            }
            progress.UpdateCurrentTaskPercentage(.13);

            occTree.InputMeshFacesIntoOccTree(m_mesh, meshInput, m_Grid, m_mesh.Tolerance);
            progress.UpdateCurrentTaskPercentage(.20);

            // Outside marking and the non-manifold fixes run at the grid depth, the same depth
            // used to build the shell below.
            occTree.InitalOutsideMark(preQuadWrapDepth);
            occTree.FixNonManifoldEdgeNodes(preQuadWrapDepth);
            occTree.FixNonManifoldVertexNodes(preQuadWrapDepth);

            // store this information for later generating polygons
            m_occTree = occTree;

            progress.UpdateCurrentTaskPercentage(.42);

            IwStatus status = CreatePolyBrepFromExternalFacesOfMarkedOccTreeNodes(preQuadWrapDepth, out IwPolyBrep startPolyBrep, progress);
            if (status != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            // Step2 : find non manifold edges and fix them
            var nonManifoldEdges = new IwTArray<IwPolyEdge>(); ;
            // A true result means non-manifold edges remain after the octree fixes, and the shell
            // is not smoothed.
            if (FindNonmanifoldEdges(startPolyBrep, nonManifoldEdges))
            {
                IwAssert.Fails();
                return IwStatus.Error;
            }

            // Diamond cleanup and extrude removal run before the snap pass, which only handles the
            // diamonds still left afterwards.
            startPolyBrep.CleanDiamondPolygons();
            RemoveOneFaceExtrudes(startPolyBrep);

            var facesWithIssue = new IwTArray<IwPolyFace>();
            var allFaces = new IwTArray<IwPolyFace>();

            startPolyBrep.GetPolyFaces(allFaces);
            for (int i = 0; i < allFaces.Size; i++)
            {
                var badFace = allFaces[i];
                if (IwPolyBrep.IsDiamondPolygon(badFace, out IwPolyVertex v1, out IwPolyVertex v2))
                {
                    facesWithIssue.Add(badFace);
                }
            }

            if (startPolyBrep.SnapDiamondFaces(facesWithIssue) != IwStatus.Success)
            {
                return IwStatus.Error;
            }

            progress.UpdateCurrentTaskPercentage(.4700);

            // Snapping can create new non-manifold edges, so the check is repeated before
            // smoothing.
            if (FindNonmanifoldEdges(startPolyBrep, nonManifoldEdges))
            {
                return IwStatus.Error;
            }

            int smoothingIterations = 5;
            double preQuadWrapPercent = .47;
            // Smoothing fills the progress range from 47% to 66%, split evenly across the
            // iterations.
            double remeshPercentage = .66 - .47;

            double perIterationIncrement = remeshPercentage / smoothingIterations;

            // needs verticies for the smoothing
            startPolyBrep.GetPolyVertices();

            var timer = new HiPerfTimer();
            timer.Start();

            // Each iteration projects with the mu weight and then smooths with the lambda weight,
            // so the shell follows the mesh without collapsing.
            for (int i = 0; i < smoothingIterations; i++)
            {
                QuadWrapVerticesProjection(null, m_MuValue);
                VerticesSmoothing(null, m_LamdaValue);
                progress.UpdateCurrentTaskPercentage(preQuadWrapPercent + (i + 1) * perIterationIncrement);

            }
            // final projection
            QuadWrapVerticesProjection(null, 1.0);
            timer.ShowAndReStart("Shrink Wrap Projection");

            // start with an intial quad wrap  
            return IwStatus.Success;
        }

        #endregion

        #region -------------------- Quad wrap high valence removal --------------------
        /// <summary>
        /// a function that will reduce the valenece ot the quad wrap through a technique
        /// of removing pairs of alterenate edges' ends from the polyBrep
        /// </summary>
        internal void FixHighValenceVertices()
        {
            // Limited to five passes; it stops early once no interior vertex of valence 6 or more
            // is left.
            for (int passCount = 0; passCount < 5; passCount++)
            {
                var vertices = m_quadWrapBrep.GetPolyVertices(); ;

                var valenceGreater46Vertices = new IwTArray<IwPolyVertex>();

                foreach (var vertex in vertices)
                {
                    // valenec 5 vertices have problem and valence 6 and above have a huge problem
                    if (!vertex.IsLaminaVertex() && vertex.ComputeValence() >= 6)
                    {
                        valenceGreater46Vertices.Add(vertex);
                    }
                }

                if (valenceGreater46Vertices.Size == 0)
                {
                    break;
                }

                var manifoldStartEdges = new IwTArray<IwPolyEdge>();

                foreach (var vertex in valenceGreater46Vertices)
                {
                    vertex.GetStartingPolyEdges(manifoldStartEdges);

                    // Starts near the largest double so that the first candidate always replaces
                    // it.
                    double badnessSmallAngle = 1.7976931348623158e+307;
                    IwPolyEdge bestEdgeSmallAngle = null;

                    double badnessLowValence = 1.7976931348623158e+307;
                    IwPolyEdge bestEdgeLowValence = null;

                    foreach (var startEdge in manifoldStartEdges)
                    {
                        var vec1 = startEdge.CCWVector;
                        var e2 = startEdge.Radial.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CCWPolyEdge;
                        var vec2 = e2.CWVector;
                        double localBadnessSmallAngle = vec1.AngleBetweenInDegrees(vec2);
                        var nextEdge = startEdge.CWPolyEdge;

                        double localBadnessLowValence = startEdge.CalculatePositiveCCWAngleDeg();
                        // Gluing merges the two vertices, so the pair is only taken when their
                        // valences add up to 7 or less.
                        if (startEdge.EndVertex.ComputeValence() + nextEdge.StartVertex.ComputeValence() <= 7 &&
                            localBadnessLowValence < badnessLowValence)
                        {
                            bestEdgeLowValence = startEdge;
                            badnessLowValence = localBadnessLowValence;
                        }

                        if (startEdge.EndVertex.ComputeValence() < 5 &&
                            e2.EndVertex.ComputeValence() < 5 &&
                            localBadnessSmallAngle < badnessSmallAngle)
                        {
                            bestEdgeSmallAngle = startEdge;
                            badnessSmallAngle = localBadnessSmallAngle;
                        }
                    }

                    // use small angle preferance to low valence
                    if (badnessLowValence < 50.0 || (bestEdgeLowValence != null && bestEdgeSmallAngle == null))
                    {
                        var CWEdge2 = bestEdgeLowValence.CWPolyEdge;
                        var edgeToRemoveEndVert = bestEdgeLowValence.CCWPolyEdge.EndVertex;
                        var midpoint = (bestEdgeLowValence.EndPoint + CWEdge2.StartPoint) / 2.0;

                        var startVertex = bestEdgeLowValence.EndVertex;
                        var endVertex = CWEdge2.StartVertex;

                        // Both vertices are moved to the midpoint first, so the glue joins them at
                        // that shared position.
                        startVertex.Point = midpoint;
                        endVertex.Point = midpoint;

                        var newFaceSet = new IwTArray<IwPolyFace>();
                        var edgeSet = new IwTArray<IwPolyEdge>();

                        m_quadWrapBrep.GlueVerticesOnFaceWithCleanup(bestEdgeLowValence.CCWPolyEdge,
                            CWEdge2, newFaceSet, edgeSet);

                        // After the glue, a vertex of valence 2 sits between two collinear edges,
                        // and both of those edges are removed.
                        if (edgeToRemoveEndVert.ComputeValence() == 2)
                        {
                            var edgeToRemove1 = edgeToRemoveEndVert.FirstPolyEdge;
                            var edgeToRemove2 = edgeToRemove1.CWPolyEdge;

                            // by definition these edges being rmoved are perpendicular
                            // and so will not need a local face update
                            // these are expensive calls so avoid both
                            m_quadWrapBrep.RemoveEdgeBetweenCoplanarFaces(edgeToRemove1, true, null);
                            m_quadWrapBrep.RemoveEdgeBetweenCoplanarFaces(edgeToRemove2, true, null);
                        }
                    }
                    else if (bestEdgeSmallAngle != null)
                    {
                        var bestStartEdges = bestEdgeSmallAngle.CWPolyEdge.Radial;
                        var bestEndEdges = bestStartEdges.CWPolyEdge.Radial;

                        m_quadWrapBrep.RemoveEdgeBetweenCoplanarFaces(bestStartEdges, true, null);
                        m_quadWrapBrep.RemoveEdgeBetweenCoplanarFaces(bestEndEdges, true, null);

                        var ccwOfBestStartEdges = bestEdgeSmallAngle.CCWPolyEdge;
                        // The start point counts twice, weighting the new vertex towards the
                        // high-valence vertex.
                        var fourProngToRemove = (bestEdgeSmallAngle.StartPoint + bestEdgeSmallAngle.StartPoint +
                                (bestEdgeSmallAngle.CCWPolyEdge.CCWPolyEdge.EndPoint) +
                                (bestEdgeSmallAngle.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.EndPoint)) / 4.0;

                        bestEdgeSmallAngle.PolyFace.MakeSingleVertexLoop(
                            fourProngToRemove, bestEdgeSmallAngle.Tolerance,
                            out IwPolyVertex newVertex, out IwPolyEdge newEdge, out IwPolyLoop newLoop);

                        bestEdgeSmallAngle.PolyFace.MakeEdgeToSingleVertexLoop(
                            bestEdgeSmallAngle.EndVertex, newVertex, true, out newEdge);

                        bestEdgeSmallAngle.PolyFace.MakeManifoldEdgeAdvanced(m_quadWrapBrep,
                            newEdge, bestEdgeSmallAngle.CWPolyEdge,
                            false, true, true, out newEdge, out newLoop, out IwPolyFace newFace, false);

                        var bestend = ccwOfBestStartEdges.CCWPolyEdge.CCWPolyEdge;
                        var bestendCWEdge = bestend.CCWPolyEdge;

                        // now we break the ends apart
                        ccwOfBestStartEdges.PolyFace.MakeManifoldEdgeAdvanced(m_quadWrapBrep,
                            ccwOfBestStartEdges.CWPolyEdge,
                            bestend, false, true, true, out newEdge, out newLoop, out newFace, false);

                        var bestendCCW = bestend.CCWPolyEdge.CCWPolyEdge;
                        bestendCWEdge.PolyFace.MakeManifoldEdgeAdvanced(m_quadWrapBrep,
                            bestend.CWPolyEdge,
                            bestendCCW, false, true, true, out newEdge, out newLoop, out newFace, false);
                    }
                }

            }
        }

        #endregion

        #region -------------------- Add subdivided faces for visual debugging --------------------
        internal void AddSubdividedFace(IwPolyFace face, HashSet<IwPolyFace> subdividedFaces, int currentLevel)
        {
            // The lock lets several threads add to the same set.
            lock (subdividedFaces)
            {
                if (!subdividedFaces.Contains(face))
                {

                    subdividedFaces.Add(face);
                }
            }
        }
        #endregion

        #region -------------------- Draw subdivided faces for visual debugging --------------------
        internal void DrawSubdividedFaces(HashSet<IwPolyFace> faces)
        {
            foreach (IwPolyFace face in faces)
            {
                face.Draw();
            }

            Gfx.Show();
        }
        #endregion

        #endregion

        #endregion
    }
}
