/*
 * Refines a quad-wrap poly-brep over m_numberRefinements levels so that it follows m_mesh more
 * closely. Each level first pulls apart near-zero-length edges. Four parallel tests then mark
 * faces into one shared set: the fold across valence-4 edges, the distance from edge midpoints to
 * the mesh, how far a vertex's edges tilt out of plane, and the quad diagonal ratio and diagonal
 * midpoint distance. The set is grown by a border layer, by strips that would leave bowties, and
 * by faces whose subdivision level does not match. It is then split with cut lines and smoothed.
 * Debug helpers draw accuracy gaps and assert on non-quad faces, and a flood search collects edges
 * shared between faces of a given set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{   public partial class IwQuadWrapWithOccTree
    {
        /// <summary>
        /// Always returns Success once every level has run; the cleanup calls after the loop run
        /// even when m_numberRefinements is zero or negative. Progress is reported as 0.67 plus the
        /// level times the increment, so level 3 reports about 0.7333.
        /// </summary>
        internal IwStatus RefineMeshToLevel(IwProgressTracker progress)
        {
            double baseProgress = 0.67;
            double progressIncrement = 0.021111111111111105;

            // Starts empty, so the first smoothing pass locks no vertices.
            HashSet<IwPolyVertex> surroundedLockVertices = new HashSet<IwPolyVertex>(); 

            // Smooths once before any refinement with factor 1.0; the per-level passes later use
            // 0.5 and lock the vertices that cut-line subdivision returns.
            m_mesh.PlanarDepthVertexSmoothing(m_quadWrapBrep, m_maxProjectionScale, m_maxProjectionScale, surroundedLockVertices, 1.0);

            int currentSubdivisionLevel = 1;
            while (currentSubdivisionLevel <= m_numberRefinements)
            {
                progress.UpdateCurrentTaskPercentage(baseProgress + (currentSubdivisionLevel * progressIncrement));

                // These arrays are fetched once per level, so faces and edges created by this
                // level's subdivision are only tested on the next level.
                IwTArray<IwPolyFace> allFaces = m_quadWrapBrep.GetPolyFaces();
                IwTArray<IwPolyEdge> allEdges = m_quadWrapBrep.GetPolyEdges();

                foreach (IwPolyEdge edge in allEdges)
                {
                    // For an edge shorter than 1e-12, each end vertex is moved halfway toward the
                    // average end point of the edges that start at it. Example: a start vertex at
                    // the origin with outgoing edges ending at (1,0,0), (0,1,0), (-1,0,0) and
                    // (0,0,0) averages to (0,0.25,0) and moves to (0,0.125,0).
                    if (edge.Length() < 1e-12)
                    {
                        // Be sure the edge vertices are very close together by moving each vertex to the average of the local edge's ends.
                        IwTArray<IwPolyEdge> startEdges = new IwTArray<IwPolyEdge>(); 
                        IwTArray<IwPolyEdge> endEdges = new IwTArray<IwPolyEdge>();

                        edge.StartVertex.GetStartingPolyEdges(startEdges);
                        edge.EndVertex.GetStartingPolyEdges(endEdges);

                        IwVector3d startAverage = IwVector3d.Zero; 
                        foreach (IwPolyEdge sEdge in startEdges)
                        { 
                            startAverage += sEdge.EndPoint; 
                        }

                        startAverage /= startEdges.Size; 

                        IwVector3d endAverage = IwVector3d.Zero; 
                        foreach (IwPolyEdge eEdge in endEdges)
                        { 
                            endAverage += eEdge.EndPoint; 
                        }

                        endAverage /= endEdges.Size; 

                        edge.StartVertex.Point = (edge.StartPoint + startAverage) / 2.0;
                        edge.EndVertex.Point = (edge.EndPoint  + endAverage) / 2.0;

                        // A still-degenerate edge only raises an assertion message; refinement
                        // carries on.
                        if (edge.Length() < 1e-12)
                            IwAssert.Message("Zero Length Edge"); 
                    }
                }

                // Every marking step in this level adds to this set through AddSubdividedFace,
                // including calls made from the parallel loops below.
                HashSet<IwPolyFace> subdivideFaces = new HashSet<IwPolyFace>(); 

                // Check if we need to subdivide faces because of two offset CCW vector and CW vector offset in 
                double[] edgeParams = new double[] { 0.5};

                HashSet<IwPolyEdge>  adjacentEdges = new HashSet<IwPolyEdge>();

                // Holds one half-edge of each radial pair and no wire edges, so the midpoint
                // distance test runs once per shared edge. Once edge A is taken, A.Radial is
                // recorded and skipped when it is reached.
                IwTArray<IwPolyEdge> uniqueEdges = new IwTArray<IwPolyEdge>();

                foreach (IwPolyEdge polyEdge in allEdges)
                {
                    if (!adjacentEdges.Contains(polyEdge) && !polyEdge.IsWire())
                    {
                        adjacentEdges.Add(polyEdge);
                        uniqueEdges.Add(polyEdge);
                        if (polyEdge.Radial != null)
                            adjacentEdges.Add(polyEdge.Radial);
                    }
                }
                
                // PARALLEL: Edge similarity checking
                int numThreads2 = Environment.ProcessorCount;
                    

                // This pass walks allEdges, both halves of each pair, not uniqueEdges. Ranges are
                // edges divided by processor count, at least 1: 1000 edges on 8 processors gives
                // ranges of 125.
                int numEdges2 = allEdges.Size;

                Parallel.ForEach(
                 Partitioner.Create(0, numEdges2, Math.Max(1, numEdges2 / numThreads2)),
                (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            IwPolyEdge polyEdge = allEdges[i];

                            // Only interior edges whose end vertex has valence 4 are tested;
                            // boundary edges and irregular vertices are skipped.
                            if (polyEdge.PolyFace == null || polyEdge.Radial == null)
                                continue; 

                            if (polyEdge.EndVertex.ComputeValence() != 4)
                                continue;

                            IwVector3d edgeVec = polyEdge.CCWVector;
                            if (edgeVec.LengthSquared() < 1e-24) 
                                continue; 

                            // Unitized because it is used as the plane normal for the projections
                            // below.
                            edgeVec.Unitize();

                            IwVector3d CCWPolyEdgeVec = polyEdge.CCWPolyEdge.CCWVector;
                            IwVector3d radialCWVec = polyEdge.Radial.CWPolyEdge.CCWVector;
                            // Projecting onto the plane normal to the edge removes each neighbor's
                            // component along the edge. The angle between the two projections then
                            // measures how far the edges on either side of this edge diverge at
                            // its end vertex.
                            IwGeometryUtilities.VectorProjectToPlane(CCWPolyEdgeVec, edgeVec,  out CCWPolyEdgeVec);
                            IwGeometryUtilities.VectorProjectToPlane(radialCWVec, edgeVec,  out radialCWVec);

                            // A neighbor lying along the edge projects to almost nothing and has
                            // no usable angle, so the edge is skipped.
                            if (CCWPolyEdgeVec.LengthSquared() < 1e-24 || radialCWVec.LengthSquared() < 1e-24)
                                continue; 

                            double angle = CCWPolyEdgeVec.AngleBetweenInDegrees(radialCWVec); // Both run into edge and should be parallel.

                            if (angle > m_subdivisionAngleDeg)
                            {
                                // Every marking call in this level passes
                                // currentSubdivisionLevel-1, which is 0 on the first level. That
                                // is the same level later compared with GetFaceSubDLevel.
                                AddSubdividedFace(polyEdge.PolyFace, subdivideFaces, currentSubdivisionLevel-1);
                                if (polyEdge.Radial != null && polyEdge.Radial.PolyFace != null)
                                {
                                    AddSubdividedFace(polyEdge.Radial.PolyFace, subdivideFaces, currentSubdivisionLevel-1); 
                                }
                            }
                        }
                       });

                // PARALLEL: Edge closest point checking
                int numThreads4 = Environment.ProcessorCount;
                    

                int numEdges4 = uniqueEdges.Size;

                Parallel.ForEach(
                 Partitioner.Create(0, numEdges4, Math.Max(1, numEdges4 / numThreads4)),
                (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            IwPolyEdge polyEdge = uniqueEdges[i];

                            // Stays 0 when ClosestPoint finds nothing, so such an edge is never
                            // marked by this test.
                            double maxDistance = 0; 
                            for (int p = 0; p < 1; p++)
                            {
                                IwVector3d edgePoint = polyEdge.Evaluate(edgeParams[p]); 
                                m_mesh.ClosestPoint(edgePoint, m_quadWrapBrep.Tolerance, out bool foundPoint, out IwVector3d closestPoint);
                                if (foundPoint)
                                {
                                    maxDistance = Math.Max(maxDistance, closestPoint.DistanceBetween(edgePoint)); 
                                }
                            }

                            double edgeLength = polyEdge.Length(); 
                            double ccwEdgeLength = polyEdge.CCWPolyEdge.Length(); 
                            double cwEdgeLength = polyEdge.CWPolyEdge.Length(); 

                            // The threshold is the average length of the edge and its two face
                            // neighbors divided by m_edgeDistanceRatio. Lengths 2, 3 and 4 with a
                            // ratio of 10 give 0.3, so a midpoint 0.5 from the mesh marks both
                            // faces of the edge.
                            double averageEdgeLength = (edgeLength + ccwEdgeLength + cwEdgeLength) / 3.0;

                            if (maxDistance > averageEdgeLength /m_edgeDistanceRatio)
                            {
                                if (polyEdge.PolyFace != null)
                                {
                                    AddSubdividedFace(polyEdge.PolyFace, subdivideFaces, currentSubdivisionLevel-1);
                                    if (polyEdge.Radial != null && polyEdge.Radial.PolyFace != null)
                                    {
                                        AddSubdividedFace(polyEdge.Radial.PolyFace, subdivideFaces, currentSubdivisionLevel-1);
                                    }
                                }
                            }

                        }
                    });

                IwTArray<IwPolyVertex> allVertices = m_quadWrapBrep.GetPolyVertices();

                // PARALLEL: Vertex angle checking
                int numVertices2 = allVertices.Size;
                int numThreads1 = Environment.ProcessorCount;

                Parallel.ForEach(
                 Partitioner.Create(0, numVertices2, Math.Max(1, numVertices2 / numThreads1)),
                (range3, loopState) =>
                    {
                        for (int v = range3.Item1; v < range3.Item2; v++)
                        {
                            IwPolyVertex vertex = allVertices[v];
                            // Allocated per vertex, so no array is shared between the parallel
                            // ranges.
                            IwTArray<IwPolyEdge> ccwPolyEdges = new IwTArray<IwPolyEdge>();

                            IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();

                            vertex.GetStartingPolyEdges(ccwPolyEdges);

                            // Needs at least three outgoing edges and a manifold first edge before
                            // a reference plane is built.
                            if (ccwPolyEdges.Size >= 3 && ccwPolyEdges[0].IsManifold())
                            {                 
                                // The reference normal comes from the first outgoing edge and the
                                // edge before it in its face. If it has nearly zero length
                                // (squared length under 1e-24), the vertex is skipped.
                                IwVector3d vertexVec = ccwPolyEdges[0].CCWVector * ccwPolyEdges[0].CWPolyEdge.CWVector;

                                if (vertexVec.LengthSquared() < 1e-24) 
                                    continue; 

                                vertexVec.Unitize();

                                bool needsSubdivision = false; 

                                // Each further outgoing edge is projected onto the reference
                                // plane, and the angle between the edge and its projection is its
                                // tilt out of that plane. An edge along the normal projects to
                                // zero and counts as 90 degrees. A 30 degree tilt with
                                // m_subdivisionAngleDeg at 20 marks every face around the vertex.
                                for (int e = 1; e < ccwPolyEdges.Size; e++)
                                {
                                    IwVector3d edgeVector = ccwPolyEdges[e].CCWVector;

                                    if (edgeVector.LengthSquared() < 1e-24) 
                                        continue;

                                    IwVector3d planarVec;
                                    
                                    IwGeometryUtilities.VectorProjectToPlane(edgeVector, vertexVec, out planarVec); 

                                    double planarAngle = (planarVec.LengthSquared() < 1e-24) ? 90.0 : planarVec.AngleBetweenInDegrees(edgeVector); 
                                        
                                    if (planarAngle > m_subdivisionAngleDeg)
                                    {
                                        needsSubdivision = true; 
                                        break;
                                    }
                                }

                                if (needsSubdivision)
                                {

                                    vertex.GetPolyFaces(vertexFaces);
                                    foreach (IwPolyFace face in vertexFaces)
                                    {
                                        AddSubdividedFace(face, subdivideFaces, currentSubdivisionLevel-1);
                                    }
                                }
                            }
                        }
                 }); 

                // PARALLEL: Face edge checking
                int numFaces = allFaces.Size;
                int numThreads = Environment.ProcessorCount;

                Parallel.ForEach(
                 Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numThreads)),
                (range2, loopState) =>
                    {
                        for (int f = range2.Item1; f < range2.Item2; f++)
                        {
                            IwPolyFace face = allFaces[f];

                            // Only quads are tested; faces of other sizes are left to the later
                            // steps.
                            if (face.GetNumberOfPolyEdges() == 4)
                            {
                                
                                // The check is locked because other ranges may be adding to the
                                // same set at that moment.
                                lock (subdivideFaces)
                                {
                                    if (subdivideFaces.Contains(face)) 
                                        continue; 
                                }

                                IwPolyEdge firstEdge = face.GetFirstPolyEdge(); 
                                // For quad a-b-c-d with first edge a to b, distance2 is the
                                // diagonal a-c and distance1a is the diagonal b-d.
                                double distance2 = firstEdge.StartPoint.DistanceBetween(firstEdge.CCWPolyEdge.EndPoint); 
                                double distance1a = firstEdge.EndPoint.DistanceBetween(firstEdge.CWPolyEdge.StartPoint);

                                // Diagonals differing by more than a factor of 3, say 1 and 3.5,
                                // mark the quad as too skewed.
                                if (distance2 > 3.0 * distance1a || distance1a > 3.0 * distance2)
                                {
                                    AddSubdividedFace(face, subdivideFaces, currentSubdivisionLevel-1); 
                                }
                                else  // Check for cross quad edges which are too far out of plane.
                                {
                                    // The threshold is the sum of both diagonals over
                                    // m_edgeDistanceRatio. Diagonals of 2 and 2 with a ratio of 8
                                    // give 0.5, tested against the distance from each diagonal's
                                    // midpoint to the mesh.
                                    double length = distance2 + distance1a; 
                                    IwVector3d pointIx = (firstEdge.EndPoint + firstEdge.CWPolyEdge.StartPoint)/ 2.0; 
                                    m_mesh.ClosestPoint(pointIx, m_quadWrapBrep.Tolerance, out bool foundPoint, out IwVector3d closestPoint);

                                    if (foundPoint && closestPoint.DistanceBetween(pointIx) > length / m_edgeDistanceRatio)
                                    {
                                        AddSubdividedFace(face, subdivideFaces, currentSubdivisionLevel-1); 
                                    }

                                    IwVector3d pointIy = (firstEdge.StartPoint + firstEdge.CCWPolyEdge.EndPoint)/ 2.0; 
                                    m_mesh.ClosestPoint(pointIy, m_quadWrapBrep.Tolerance, out foundPoint, out closestPoint);

                                    if (foundPoint && closestPoint.DistanceBetween(pointIy) > length / m_edgeDistanceRatio)
                                    {
                                        AddSubdividedFace(face, subdivideFaces, currentSubdivisionLevel-1); 
                                    }
                                }
                            }
                        }
                     });
                
                // One ring of neighbors is added, except on the last level when there are more
                // than three refinements.
                int addBorderLayerIterations = 1; 
                if (currentSubdivisionLevel == m_numberRefinements && m_numberRefinements > 3)
                    addBorderLayerIterations = 0; 

                for (int borderLayers = 0; borderLayers < addBorderLayerIterations; borderLayers++)
                {
                    // Go around and add each adjacent layer of faces.  
                    IwTArray<IwPolyFace> borderFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> surroundingFaces = new IwTArray<IwPolyFace>(); 
                    // Neighbors are gathered into borderFaces first and marked afterward, because
                    // adding to a HashSet while enumerating it throws InvalidOperationException.
                    foreach (IwPolyFace face in subdivideFaces)
                    {
                        face.GetAdjacentPolyFaces(true, 0.0, surroundingFaces, subdivideFaces);
                        borderFaces.Append(surroundingFaces); 
                    }

                    foreach (IwPolyFace borderFace in borderFaces)
                    {
                        AddSubdividedFace(borderFace, subdivideFaces, currentSubdivisionLevel-1); 
                    }
                }


                // Walks outward from each unmarked face bordering the set. A quad with four face
                // neighbors, all but at most one already marked, is marked, and the walk moves
                // into the single unmarked neighbor. A quad with three marked neighbors is
                // therefore marked and its fourth neighbor tested next. Passes repeat until one
                // adds nothing.
                bool noBowtieFaces = false; // Assure that there are no bowtie faces (faces that are linked for only one edge)
                while (!noBowtieFaces)
                {
                    noBowtieFaces = true; 
                    IwTArray<IwPolyFace> polyFaces = m_quadWrapBrep.GetPolyFaces();
                    IwTArray<IwPolyFace> addCutFaces = new IwTArray<IwPolyFace>();
                    
                    IwTArray<IwPolyEdge> allEdges1 = new IwTArray<IwPolyEdge>();
                    
                    HashSet<IwPolyFace> borderFaces = new HashSet<IwPolyFace>(); 
                    foreach (IwPolyFace polyFace in subdivideFaces )
                    {
                        polyFace.GetPolyEdges(allEdges1);
                        
                        foreach (IwPolyEdge edge in allEdges1)
                        {
                            if (edge.Radial != null && edge.Radial.PolyFace != null)
                            {
                                IwPolyFace borderFace = edge.Radial.PolyFace; 
                                if (!subdivideFaces.Contains(borderFace))
                                    borderFaces.Add(borderFace); 
                            }
                        }
                    }

                    foreach (IwPolyFace borderFace in  borderFaces)
                    {
                        if (subdivideFaces.Contains(borderFace))
                            continue; 

                        IwPolyFace testFace0 = borderFace;
                        while (testFace0 != null)
                        {
                            addCutFaces.ReSet();
                            testFace0.GetPolyEdges(allEdges1);
                            // Only quads are walked; the walk stops at any other face size or at a
                            // face with fewer than four face neighbors.
                            if (allEdges1.Size != 4)
                                break;

                            foreach (IwPolyEdge edge in allEdges1)
                            {
                                if (edge.Radial != null && edge.Radial.PolyFace != null)
                                    addCutFaces.Add(edge.Radial.PolyFace);
                            }

                            if (addCutFaces.Size != 4)
                                break;

                            int notMarked = 0; 
                            IwPolyFace oneNotMarked = null; 
                            foreach (IwPolyFace checkFace in addCutFaces)
                            {
                                if (!subdivideFaces.Contains(checkFace))
                                {
                                    notMarked++;
                                    oneNotMarked = checkFace; 
                                }
                            }
                            
                            // Two or more unmarked neighbors mean the face is not pinched, so the
                            // walk stops. With none, oneNotMarked stays null and the walk ends
                            // after marking.
                            if (notMarked > 1)
                                break; 

                            // Assure that faces all subdividing at the same level.
                            AddSubdividedFace(testFace0, subdivideFaces, currentSubdivisionLevel - 1);

                            testFace0 = oneNotMarked;
                            noBowtieFaces = false;

                        }
                    }
                }

                // Makes every marked face sit at level currentSubdivisionLevel-1. Marked faces at
                // another level, and coarser neighbors of marked faces, are taken out of the set
                // and split at once with SubdivideFaceComplex. The scan then repeats, since each
                // split can expose new mismatches, until a pass finds nothing.
                bool onlySubdividedNeighbors = false; 
                while (!onlySubdividedNeighbors)
                {
                    onlySubdividedNeighbors = true; 

                    HashSet<IwPolyFace> addToSubdivide = new HashSet<IwPolyFace>(); 
                    // Iterates a copy because the loop removes entries from subdivideFaces.
                    IwTArray<IwPolyFace> subdivideFaceArray = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>(); 

                    foreach (IwPolyFace face in subdivideFaces )
                        subdivideFaceArray.Add(face);

                    foreach (IwPolyFace borderFace in subdivideFaceArray)
                    {
                        if (GetFaceSubDLevel(borderFace) != (currentSubdivisionLevel-1) )
                        {
                            subdivideFaces.Remove(borderFace); 
                            addToSubdivide.Add(borderFace);
                            continue;
                        }
                        
                        borderFace.GetPolyEdges(faceEdges); 
                        foreach (IwPolyEdge edge in faceEdges)
                        {
                            if (edge.Radial != null && edge.Radial.PolyFace != null)
                            {
                                IwPolyFace neighborFace = edge.Radial.PolyFace;
                                if (GetFaceSubDLevel(neighborFace) < (currentSubdivisionLevel-1))
                                {
                                    if (subdivideFaces.Contains(neighborFace))
                                        subdivideFaces.Remove(neighborFace); 

                                    addToSubdivide.Add(neighborFace); 
                                    continue;
                                }
                            }
                        }
                    }

                    if (addToSubdivide.Count == 0)
                        break;

                    IwTArray<IwPolyFace> orderedSubdivideFaces = new IwTArray<IwPolyFace>(); 
                    // Sorting by UniqueId makes the split order follow face ids rather than
                    // hash-set order.
                    foreach (IwPolyFace prior in addToSubdivide.OrderBy(face => face.UniqueId))
                    {
                        orderedSubdivideFaces.Add(prior);
                    }


                    foreach (IwPolyFace reSubFace in orderedSubdivideFaces)
                    {
                        SubdivideFaceComplex(reSubFace);
                    }

                    onlySubdividedNeighbors = false;
                }

                IwTArray<IwPolyFace> nonSubdividedFaces = new IwTArray<IwPolyFace>();
                HashSet<IwPolyFace> subdividedFaces = new HashSet<IwPolyFace>(); 
                // Marked quads go to the cut-line path and all other marked faces go to
                // SubdivideFaceComplex. Both are taken in UniqueId order.
                foreach (IwPolyFace subFace in subdivideFaces.OrderBy(face => face.UniqueId))
                {
                    if (subFace.GetNumberOfPolyEdges() == 4)
                    {
                        subdividedFaces.Add(subFace);
                    }
                    else
                    {
                        nonSubdividedFaces.Add(subFace);
                    }
                }

                // Builds cutting lines per quad from the whole marked set at once, so cuts on
                // shared edges are made together.
                Dictionary<IwPolyFace, IwTArray<IwVector3d>> edgeFaceCorrections = IwPolyBrep.CreateSingleEdgeFaceCuttingLines(subdividedFaces); 

                IwTArray<IwPolyFace> subFaces = new IwTArray<IwPolyFace>();
                SubdivideWithCutLines(m_quadWrapBrep,  edgeFaceCorrections, currentSubdivisionLevel * 1000, subFaces, out HashSet<IwPolyVertex> lockedPolyVertices);


                foreach (IwPolyFace subFace in nonSubdividedFaces)
                {
                    SubdivideFaceComplex(subFace);
                }

                // Subdivision may return no locked set, so an empty one is supplied for smoothing.
                if (lockedPolyVertices == null)
                    lockedPolyVertices = new HashSet<IwPolyVertex>(); 

                // Smooths at half strength, leaving the vertices locked by cut-line subdivision in
                // place.
                m_mesh.PlanarDepthVertexSmoothing(m_quadWrapBrep, m_maxProjectionScale, m_maxProjectionScale, lockedPolyVertices, 0.5);

                currentSubdivisionLevel++;
            }

            // Runs once after every level has finished, removing diamond polygons, degenerate
            // faces and collapsed edges.
            m_quadWrapBrep.CleanDiamondPolygons();
            m_quadWrapBrep.RemoveDegenerateFaces(360.0);
            m_quadWrapBrep.RemoveCollapsedEdges();

            return IwStatus.Success;
        }

        /// <summary>
        /// Copies the brep, fixes its triangulation and builds a mesh from the copy. It then draws
        /// the brep and, in red, a line from each m_mesh vertex to its closest point on that mesh
        /// whenever the gap is over a third of m_edgeSize. With m_edgeSize 0.3 the cutoff is 0.1.
        /// </summary>
        internal void TestAccuracy()
        {
            IwPolyBrep polyBCopy = new IwPolyBrep(m_quadWrapBrep, false, true);
            
            polyBCopy.FixTriangulation(out int numberFixed);
            IwMesh auxMesh = polyBCopy.CreateMeshStructureFromPolyBrep(true, true);
            double allowableDist = m_edgeSize / 3.0;

            m_quadWrapBrep.Draw(0);
            Gfx.Red();
            for (int d = 0; d < m_mesh.NumberOfVertices; d++)
            {
                IwVector3d normalPoint = m_mesh.VertexPoints[d];

                auxMesh.ClosestPoint(normalPoint, m_quadWrapBrep.Tolerance, out bool foundPoint, out IwVector3d foundPointv);
                if (foundPointv.DistanceBetween(normalPoint) > allowableDist)
                    Gfx.DrawLine(foundPointv, normalPoint);
            }

            Gfx.Show(false);

        }

        /// <summary>
        /// Asserts on valence-2 vertices that are not lamina, and on faces with fewer or more than
        /// four edges.
        /// </summary>
        internal void TestMeshForIssues()
        {
            IwTArray<IwPolyVertex> polyVertices = m_quadWrapBrep.GetPolyVertices();
            foreach (IwPolyVertex vertex in polyVertices)
            {
                int valence = vertex.ComputeValence();
                if (valence == 2 && !vertex.IsLaminaVertex())
                {
                    IwAssert.Message("Topological OnVertex");
                }
            }

            IwTArray<IwPolyFace> polyFaces = m_quadWrapBrep.GetPolyFaces();
            foreach (IwPolyFace face in polyFaces)
            {
                int numEdges = face.GetNumberOfPolyEdges();
                if (numEdges < 4)
                {
                    IwAssert.Message("Triangle");
                }

                if (numEdges > 4)
                {
                    IwAssert.Message("5 or more sided");
                }
            }

            IwTArray<IwPolyEdge> polyEdges = m_quadWrapBrep.GetPolyEdges();
            foreach (IwPolyEdge edge in polyEdges)
            {
                double length = edge.Length(); 
            }
            
        } // TestMeshForIssues

        /// <summary>
        /// Clears interiorEdges and passes it to an IwHashArray. The flood below then adds edges
        /// through that array's AddUnique. Starting from each unvisited edge of the given faces, it
        /// queues edges in fringeEdges and visits each edge and its radial once. An edge is added
        /// when its radial face belongs to the set. Edges with no radial or a marked radial are not
        /// expanded.
        /// </summary>
        internal void FindInteriorEdgesOfAdjFaces(IwTArray<IwPolyFace> surroundingFaces, IwTArray<IwPolyEdge> interiorEdges)
        {
            interiorEdges.ReSet();
            IwHashArray<IwPolyEdge> uniqueEdges = new IwHashArray<IwPolyEdge>(interiorEdges, 20);

            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>(); 

            HashSet<IwPolyEdge> adjacentEdges = new HashSet<IwPolyEdge>();

            HashSet<IwPolyFace> adjacentFaces = new HashSet<IwPolyFace>();

            IwTArray<IwPolyEdge> fringeEdges = new IwTArray<IwPolyEdge>();

            // Find edges on the border of quad border. Singly shared edges are outside border.

            foreach (IwPolyFace face in surroundingFaces)
            {
                // Set form of surroundingFaces for constant-time membership tests; duplicates in
                // the input collapse here.
                if (!adjacentFaces.Contains(face))
                    adjacentFaces.Add(face);
            }

            IwTArray<IwPolyEdge> connectedEdges = new IwTArray<IwPolyEdge>(); 

            IwTArray<IwPolyEdge> polyEdgeArray = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in surroundingFaces)
            {
                face.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge polyEdge in faceEdges )
                {
                    if (adjacentEdges.Contains(polyEdge))
                        continue;

                    fringeEdges.Add(polyEdge);

                    while (fringeEdges.Size > 0)
                    {
                        IwPolyEdge edge = fringeEdges.FirstElement;

                        fringeEdges.RemoveFirst();
                        
                        if (adjacentEdges.Contains(edge))
                            continue; 
                        
                        // Both halves are recorded as visited, so a shared edge is handled once
                        // from either side.
                        adjacentEdges.Add(edge);
                        
                        IwPolyEdge radialEdge = edge.Radial; 
                        
                        if (radialEdge==null)
                            continue;

                        if (radialEdge.IsMarked())
                            continue;
                        
                        if (adjacentEdges.Contains(radialEdge))
                            continue;

                        adjacentEdges.Add(radialEdge);

                        // Check if the faces are in 
                        if (adjacentFaces.Contains(radialEdge.PolyFace))
                        {
                            uniqueEdges.AddUnique(edge); 
                        }


                        // The flood grows only through outgoing edges at either end vertex whose
                        // own face and radial face are both in the set. Two quads sharing one edge
                        // therefore yield just that shared edge.
                        edge.StartVertex.GetStartingPolyEdges(connectedEdges);

                        foreach (IwPolyEdge cEdge in connectedEdges)
                        {
                            if (adjacentEdges.Contains(cEdge))
                                continue;

                            if (!adjacentFaces.Contains(cEdge.PolyFace))
                                continue;

                            IwPolyEdge cRadial = cEdge.Radial;

                            if (cRadial == null)
                                continue;

                            if (!adjacentFaces.Contains(cRadial.PolyFace))
                                continue;

                            fringeEdges.Add(cEdge); 
                        }

                        edge.EndVertex.GetStartingPolyEdges(connectedEdges);

                        foreach (IwPolyEdge cEdge in connectedEdges)
                        {
                            if (adjacentEdges.Contains(cEdge))
                                continue;

                            if (!adjacentFaces.Contains(cEdge.PolyFace))
                                continue;

                            IwPolyEdge cRadial = cEdge.Radial;

                            if (cRadial == null)
                                continue;

                            if (!adjacentFaces.Contains(cRadial.PolyFace))
                                continue;

                            fringeEdges.Add(cEdge);
                        }
                    }
                }
            }
        }
    }
}
