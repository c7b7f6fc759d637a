/*
 * Finds and repairs defects in a loop of lamina edges of a polygon brep. The loop is kept as an
 * ordered edge array, and its vertices are read off as each edge's start vertex. IsStarShaped
 * looks for loop vertices that lie within the tolerance of one another and share lamina
 * neighbours, and sets the StarShaped flag when these line up. FixStarShapedLaminaLoops merges
 * such close vertex pairs and deletes faces around them, while FixNonStarShapedLaminaLoop caps the
 * loop with a new face and triangulates it. The fix methods and ThereAreTooManyEdges use the brep
 * given to the constructor, which the parameterless constructor leaves null; FindSimilarEdge
 * scores edge pairs across two loops to pick the closest match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{
    class IwPolyLaminaLoopArray
    {
        /// <summary>
        /// Flag bits describing the loop; IsStarShaped ORs in StarShaped, and nothing in this class
        /// clears it.
        /// </summary>
        internal TypeOfLoop loopType;
        /// <summary>
        /// Lamina edges in loop order; GetPolyVertices takes each edge's start vertex, so the i-th
        /// vertex is where the i-th edge begins.
        /// </summary>
        internal IwTArray<IwPolyEdge> m_laminaLoop = new IwTArray<IwPolyEdge>();
        /// <summary>
        /// Distance below which two loop vertices count as coinciding; both constructors set it to
        /// 1, and IsStarShaped and FixStarShapedLaminaLoops compare against it with a strict
        /// less-than.
        /// </summary>
        private double m_tolerance;
        /// <summary>
        /// Brep that the fix methods edit and that ThereAreTooManyEdges scans; the parameterless
        /// constructor leaves it null.
        /// </summary>
        private IwPolyBrep m_brep;

        /// <summary>
        /// Wraps a loop gathered by the caller, together with the brep it belongs to, which the fix
        /// methods will modify.
        /// </summary>
        internal IwPolyLaminaLoopArray(IwPolyBrep brep, IwTArray<IwPolyEdge> laminaEdgeArray)
        {
            m_laminaLoop = laminaEdgeArray;
            m_brep = brep;
            m_tolerance = 1;
        }

        /// <summary>
        /// Starts an empty loop to be filled with Add; m_brep stays null, so only methods that do
        /// not touch m_brep suit such an instance.
        /// </summary>
        internal IwPolyLaminaLoopArray()
        {
            m_laminaLoop = new IwTArray<IwPolyEdge>();
            m_tolerance = 1;
        }

        /// <summary>
        /// One vertex per edge, in loop order: for a closed loop A→B→C→A the result is A, B, C,
        /// because each edge's end vertex is the next edge's start.
        /// </summary>
        internal IwTArray<IwPolyVertex> GetPolyVertices()
        {
            IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
            foreach(IwPolyEdge edge in m_laminaLoop)
            {
                vertexArray.Add(edge.StartVertex);
            }
            return vertexArray;
        }

        /// <summary>
        /// Returns a new array holding the same edges, so callers can add or remove entries without
        /// changing m_laminaLoop, though the edge objects themselves are shared.
        /// </summary>
        internal IwTArray<IwPolyEdge> GetPolyEdges()
        {
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge edge in m_laminaLoop)
            {
                edgeArray.Add(edge);
            }
            return edgeArray;
        }

        /// <summary>
        /// Reads the brep from the first edge rather than from m_brep, so it also works for loops
        /// built with the parameterless constructor; the loop must hold at least one edge.
        /// </summary>
        internal IwPolyBrep GetPolyBrep()
        {
            return m_laminaLoop[0].PolyBrep;
        }

        /// <summary>
        /// Walks past leading wire edges to the first edge that is not a wire, then returns every
        /// face of that edge's brep, not only the faces that touch the loop.
        /// </summary>
        internal IwTArray<IwPolyFace> GetPolyFace()
        {
            IwPolyEdge edge = m_laminaLoop[0];
            int index = 1;
            // The index starts at 1 because edge 0 is already loaded; the walk needs at least one
            // non-wire edge in the loop.
            while(edge.IsWire())
            {
                edge = m_laminaLoop[index];
                index++;
            }
            return edge.PolyBrep.GetPolyFaces();
        }

        internal void Draw()
        {
            foreach (IwPolyEdge edge in m_laminaLoop)
            {
                edge.Draw();
            }
        }

        /// <summary>
        /// Edge count of the loop, returned as a double.
        /// </summary>
        internal double Size()
        {
            return m_laminaLoop.Size;
        }

        internal void RemoveElement(IwPolyEdge edge)
        {
            m_laminaLoop.RemoveElement(edge);
        }

        internal void Add(IwPolyEdge edge)
        {
            m_laminaLoop.Add(edge);
        }

        internal bool ContainsElement(IwPolyEdge edge)
        {
            if(m_laminaLoop.DoesContainElement(edge))
            {
                return true;
            }
            return false;
        }

        internal IwPolyEdge GetLast()
        {
            return m_laminaLoop.LastElement;
        }

        /// <summary>
        /// Merges loop vertices that lie within m_tolerance of each other. Vertices are taken from
        /// a stack, and each is compared with every other loop vertex close to it through the
        /// lamina neighbours the two share. That count decides the repair. With two shared
        /// neighbours, faces may be deleted and the pair is glued along the edges between them.
        /// With one shared neighbour, the two edges to it are removed or glued, the vertices are
        /// joined, and degenerate faces are purged.
        /// </summary>
        internal void FixStarShapedLaminaLoops()
        {
            // Vertices already handled as part of a close pair; a pair is skipped only when both
            // of its members are recorded here.
            IwTArray<IwPolyVertex> listOfRemovedVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            // Snapshots taken before any gluing; the outer loops keep walking these original
            // vertices even after the brep changes.
            edges = GetPolyEdges();
            vertices = GetPolyVertices();
            IwTArray<IwPolyVertex> unexaminedVertices = new IwTArray<IwPolyVertex>();
            foreach(IwPolyVertex vertex in vertices)
            {
                unexaminedVertices.Add(vertex);
            }

            // Works as a stack: the last vertex is read and then removed, so vertices are examined
            // from the loop's end back to its start, each one once.
            while(unexaminedVertices.Size > 0)
            {
                IwPolyVertex vertex1 = unexaminedVertices.LastElement;
                IwTArray<IwPolyEdge> v1edges = new IwTArray<IwPolyEdge>();
                vertex1.GetPolyEdges(v1edges);
                IwTArray<IwPolyVertex> adjacentNonLaminaVertices = new IwTArray<IwPolyVertex>();
                // Both endpoints of each lamina edge at vertex1 are added, so the list repeats
                // vertex1 alongside its lamina neighbours; despite the variable's name, only
                // lamina edges contribute.
                foreach (IwPolyEdge edge1 in v1edges)
                {
                    if(edge1.IsLamina())
                    {
                        adjacentNonLaminaVertices.Add(edge1.EndVertex);
                        adjacentNonLaminaVertices.Add(edge1.StartVertex);
                    }
                }
                unexaminedVertices.RemoveLast();

                foreach(IwPolyVertex vertex2 in vertices)
                {
                    if(vertex1 != vertex2)
                    {
                        vertex1.Point.DistanceBetween(vertex2.Point);
                        // Only vertices closer than the tolerance count as coinciding; with
                        // m_tolerance at 1, vertices 0.4 apart qualify and vertices 1.0 apart do
                        // not.
                        if(vertex1.Point.DistanceBetween(vertex2.Point) < m_tolerance)
                        {
                            // Both vertices are recorded once a pair is handled, so when the
                            // reverse pair (vertex2 as vertex1) comes up later, both are found
                            // here and the pair is not repaired twice.
                            if(listOfRemovedVertices.DoesContainElement(vertex2) && listOfRemovedVertices.DoesContainElement(vertex1))
                            {
                                continue;
                            }
                            listOfRemovedVertices.Add(vertex1);
                            listOfRemovedVertices.Add(vertex2);
                            IwTArray<IwPolyEdge> v2edges = new IwTArray<IwPolyEdge>();
                            vertex2.GetPolyEdges(v2edges);
                            IwTArray<IwPolyVertex> adjacentAndLaminaVertices2 = new IwTArray<IwPolyVertex>();
                            foreach(IwPolyEdge edge2 in v2edges)
                            {
                                if(edge2.IsLamina())
                                {
                                    adjacentAndLaminaVertices2.Add(edge2.EndVertex);
                                    adjacentAndLaminaVertices2.Add(edge2.StartVertex);
                                }
                            }
                            IwTArray<IwPolyVertex> commonElements = new IwTArray<IwPolyVertex>();
                            // Shared lamina neighbours of the two close vertices; the count
                            // selects the repair below, and counts other than 1 or 2 leave the
                            // pair unchanged apart from being recorded.
                            adjacentAndLaminaVertices2.FindCommonElements(adjacentNonLaminaVertices, commonElements);
                            // Two shared neighbours: the faces next to them may have to go before
                            // the two vertices are glued along the edges that link them.
                            if (commonElements.Size == 2)
                            {
                                IwTArray<IwPolyEdge> edgesFromV1ToV2 = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyFace> funkyFace = new IwTArray<IwPolyFace>();
                                // Collected once here and handed to GlueVertices after the
                                // per-neighbour checks.
                                vertex1.FindPolyEdgesBetween(vertex2, edgesFromV1ToV2);
                                foreach (IwPolyVertex commonVertex in commonElements)
                                {
                                    // The close pair and both shared neighbours are kept out of
                                    // every neighbour list below, so only outside vertices can
                                    // count as common.
                                    HashSet<IwPolyVertex> v3V4 = new HashSet<IwPolyVertex>();
                                    v3V4.Add(vertex1);
                                    v3V4.Add(vertex2);
                                    v3V4.Add(commonElements[0]);
                                    v3V4.Add(commonElements[1]);

                                    IwTArray<IwPolyVertex> v1AdjacentVertices = new IwTArray<IwPolyVertex>();
                                    IwTArray<IwPolyVertex> v2AdjacentVertices = new IwTArray<IwPolyVertex>();
                                    IwTArray<IwPolyVertex> v3AdjacentVertices = new IwTArray<IwPolyVertex>();
                                    IwTArray<IwPolyVertex> commonVertices1 = new IwTArray<IwPolyVertex>();

                                    IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
                                    vertex1.GetPolyEdges(vertexEdges);
                                    foreach (IwPolyEdge edge in vertexEdges)
                                    {
                                        if (!v1AdjacentVertices.DoesContainElement(edge.StartVertex) && !v3V4.Contains(edge.StartVertex))
                                        {
                                            v1AdjacentVertices.Add(edge.StartVertex);
                                        }
                                        if (!v1AdjacentVertices.DoesContainElement(edge.EndVertex) && !v3V4.Contains(edge.EndVertex))
                                        {
                                            v1AdjacentVertices.Add(edge.EndVertex);
                                        }
                                    }

                                    vertex2.GetPolyEdges(vertexEdges);
                                    foreach (IwPolyEdge edge in vertexEdges)
                                    {
                                        if (!v2AdjacentVertices.DoesContainElement(edge.StartVertex) && !v3V4.Contains(edge.StartVertex))
                                        {
                                            v2AdjacentVertices.Add(edge.StartVertex);
                                        }
                                        if (!v2AdjacentVertices.DoesContainElement(edge.EndVertex) && !v3V4.Contains(edge.EndVertex))
                                        {
                                            v2AdjacentVertices.Add(edge.EndVertex);
                                        }
                                    }

                                    commonVertex.GetPolyEdges(vertexEdges);
                                    foreach (IwPolyEdge edge in vertexEdges)
                                    {
                                        if (!v3AdjacentVertices.DoesContainElement(edge.StartVertex) && !v3V4.Contains(edge.StartVertex))
                                        {
                                            v3AdjacentVertices.Add(edge.StartVertex);
                                        }
                                        if (!v3AdjacentVertices.DoesContainElement(edge.EndVertex) && !v3V4.Contains(edge.EndVertex))
                                        {
                                            v3AdjacentVertices.Add(edge.EndVertex);
                                        }
                                    }

                                    IwTArray<IwPolyVertex> commonVertices2 = new IwTArray<IwPolyVertex>();
                                    // A vertex adjacent to vertex1, vertex2 and commonVertex alike
                                    // causes the faces on the edges to commonVertex to be deleted
                                    // before gluing.
                                    v1AdjacentVertices.FindCommonElements(v2AdjacentVertices, commonVertices1);
                                    commonVertices1.FindCommonElements(v3AdjacentVertices, commonVertices2);

                                    if (commonVertices2.Size > 0)
                                    {
                                        IwPolyEdge edgeToGlue1 = null;
                                        IwTArray<IwPolyEdge> edgesToCommon2 = new IwTArray<IwPolyEdge>();
                                        vertex1.FindPolyEdgesBetween(commonVertex, edgesToCommon2);
                                        // Exactly one edge is expected between each close vertex
                                        // and the shared neighbour; IwAssert.Fails is called when
                                        // more turn up, and index 0 is read afterwards.
                                        if (edgesToCommon2.Size > 1)
                                        {
                                            IwAssert.Fails();
                                        }
                                        edgeToGlue1 = edgesToCommon2[0];
                                        vertex2.FindPolyEdgesBetween(commonVertex, edgesToCommon2);
                                        if (edgesToCommon2.Size > 1)
                                        {
                                            IwAssert.Fails();
                                        }
                                        IwPolyEdge edgeToGlue2 = edgesToCommon2[0];
                                        IwPolyFace funkyFace1 = edgeToGlue1.PolyFace;
                                        IwPolyFace funkyFace2 = edgeToGlue2.PolyFace;
                                        // Deletes the faces carrying the edges from each close
                                        // vertex to the shared neighbour, using the same flag
                                        // values as every other DeletePolyFace call in this class.
                                        m_brep.DeletePolyFace(funkyFace1, false, true, true);
                                        m_brep.DeletePolyFace(funkyFace2, false, true, true);
                                    }
                                }

                                IwTArray<IwPolyEdge> v1edges2 = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> v2edges2 = new IwTArray<IwPolyEdge>();
                                vertex1.GetPolyEdges(v1edges2);
                                vertex2.GetPolyEdges(v2edges2);
                                IwTArray<IwPolyVertex> vertex1EdgeVertices = new IwTArray<IwPolyVertex>();
                                IwTArray<IwPolyVertex> vertex2EdgeVertices = new IwTArray<IwPolyVertex>();
                                vertex1EdgeVertices.FindCommonElements(vertex2EdgeVertices, new IwTArray<IwPolyVertex>());

                                // vertex2 is moved onto vertex1 first, so the glued vertex keeps
                                // vertex1's position; funkyFace is passed empty.
                                vertex2.Point = vertex1.Point;
                                m_brep.GlueVertices(vertex1, vertex2, edgesFromV1ToV2, funkyFace);
                                edgesFromV1ToV2.Clear();
                            }
                            // One shared neighbour: one edge runs from each close vertex to it,
                            // and these two must be removed or merged before the vertices are
                            // joined.
                            if(commonElements.Size == 1)
                            {
                                bool foundFunkyFace = false;
                                IwPolyEdge edge1 = null;
                                IwPolyEdge edge2 = null;
                                IwTArray<IwPolyEdge> edgesBetween = new IwTArray<IwPolyEdge>();
                                vertex1.FindPolyEdgesBetween(commonElements[0], edgesBetween);
                                edge1 = edgesBetween[0];
                                edgesBetween.Clear();
                                vertex2.FindPolyEdgesBetween(commonElements[0], edgesBetween);
                                edge2 = edgesBetween[0];
                                // The first edge found from each close vertex to the neighbour is
                                // the same edge; nothing is glued, and the break ends the vertex2
                                // scan for this vertex1 and returns to the stack.
                                if(edge1 == edge2)
                                {
                                    break;
                                }
                                IwPolyFace funkyFace1 = edge1.PolyFace;
                                IwPolyFace funkyFace2 = edge2.PolyFace;
                                IwTArray<IwPolyVertex> funkyFace1Verts = new IwTArray<IwPolyVertex>();
                                IwTArray<IwPolyVertex> funkyFace2Verts = new IwTArray<IwPolyVertex>();
                                IwTArray<IwPolyVertex> commonVertices = new IwTArray<IwPolyVertex>();
                                funkyFace1.GetPolyVertices(funkyFace1Verts);
                                funkyFace2.GetPolyVertices(funkyFace2Verts);
                                funkyFace1Verts.FindCommonElements(funkyFace2Verts, commonVertices);
                                // If the two edges' faces share at least two vertices, both faces
                                // are deleted instead of gluing the edges. For example, triangles
                                // V1-C-X and V2-C-X share C and X.
                                if(commonVertices.Size >= 2)
                                {
                                    m_brep.DeletePolyFace(funkyFace1, false, true, true);
                                    m_brep.DeletePolyFace(funkyFace2, false, true, true);
                                    foundFunkyFace = true;
                                }
                                IwTArray<IwPolyEdge> adjacentTriangleEdges1 = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> adjacentTriangleEdges2 = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                                if(foundFunkyFace == false)
                                {
                                    edge1.PolyBrep.GlueSimple(edge1, edge2);
                                }
                                IwTArray<IwPolyEdge> edgesFromV1ToCommon = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> edgesFromV2ToCommon = new IwTArray<IwPolyEdge>();
                                // Edges are looked up again after the deletion or glue above,
                                // because those steps change which edges link the vertices.
                                vertex1.FindPolyEdgesBetween(commonElements[0], edgesFromV1ToCommon);
                                vertex2.FindPolyEdgesBetween(commonElements[0], edgesFromV2ToCommon);
                                vertex2.Point = vertex1.Point;
                                // vertex2 is moved onto vertex1 before gluing; faces is passed
                                // empty.
                                m_brep.GlueVertices(vertex1, vertex2, edgesFromV1ToCommon, faces);
                                IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                                // After gluing, every face in the whole brep is checked, not only
                                // faces near the loop, and any face that fails either degeneracy
                                // test is deleted.
                                m_brep.GetPolyFaces(polyFaces);
                                foreach (IwPolyFace face in polyFaces)
                                {
                                    if(face.IsDegenerate(true) || face.IsDegenerateWithGoodEdgeLength())
                                    {
                                        m_brep.DeletePolyFace(face, false, true, true);
                                    }
                                    
                                }
                                edgesFromV1ToCommon.Clear();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every edge of m_brep and counts the edges that join its two endpoints; more than
        /// two between the same pair makes the result true. The scan does not stop at the first
        /// hit, so with three edges between A and B, each of the three reports a count of 3 and
        /// prints once.
        /// </summary>
        internal bool ThereAreTooManyEdges()
        {
            bool fail = false;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesBetween = new IwTArray<IwPolyEdge>();
            m_brep.GetPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                edgesBetween.Clear();
                edge.StartVertex.FindPolyEdgesBetween(edge.EndVertex, edgesBetween);
                if (edgesBetween.Size > 2)
                {
                    fail = true;
                    Console.WriteLine("bad");
                }
            }
            return fail;
        }

        /// <summary>
        /// Decides whether the loop's close vertex pairs come with matching shared lamina
        /// neighbours, and if so sets the StarShaped flag. For every ordered pair of distinct loop
        /// vertices nearer than m_tolerance, the lamina neighbours of both vertices are
        /// intersected, leaving the pair itself out. Distinct shared neighbours are tallied, along
        /// with the distinct vertices of pairs that have any shared neighbour, and the loop counts
        /// as star-shaped when the two tallies match.
        /// </summary>
        internal bool IsStarShaped()
        {
            bool isQuad = false;
            HashSet<IwPolyVertex> setOfRemovedVertices = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> listOfRemovedVertices = new IwTArray<IwPolyVertex>();
            HashSet<IwPolyVertex> setOfCommonVert = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> arrayOfCommonVerts = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> listOfCommonVert = new IwTArray<IwPolyVertex>();


            IwTArray<IwPolyVertex> vertices = GetPolyVertices();
            // A four-vertex loop gets special treatment: close pairs joined by an edge are
            // ignored, and the loop must end with exactly two shared neighbours.
            if (vertices.Size == 4)
            {
                isQuad = true;
            }
            // Pairs are ordered, so each close pair is examined twice, as (a, b) and (b, a); the
            // deduplicated lists below keep this from inflating the tallies.
            foreach (IwPolyVertex vert1 in vertices)
            {
                foreach(IwPolyVertex vert2 in vertices)
                {
                    if(vert1 != vert2)
                    {
                        vert1.Point.DistanceBetween(vert2.Point);
                        if(vert1.Point.DistanceBetween(vert2.Point) < m_tolerance)
                        {
                            IwTArray<IwPolyEdge> findEdges = new IwTArray<IwPolyEdge>();
                            vert1.FindPolyEdgesBetween(vert2, findEdges);
                            // In a quad, two close corners that are already joined by an edge are
                            // left out of the tallies.
                            if(findEdges.Size > 0 && isQuad)
                            {
                                continue;
                            }
                            // Cleared for each pair, so the set holds only the current two
                            // vertices and keeps them out of each other's neighbour lists.
                            setOfRemovedVertices.Clear();
                            if(!setOfRemovedVertices.Contains(vert1))
                            {
                                setOfRemovedVertices.Add(vert1);
                            }
                            if(!setOfRemovedVertices.Contains(vert2))
                            {
                                setOfRemovedVertices.Add(vert2);
                            }
                            IwTArray<IwPolyEdge> vert1Edges = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyEdge> vert2Edges = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyVertex> v1AdjacentLaminaVertices = new IwTArray<IwPolyVertex>();
                            IwTArray<IwPolyVertex> v2AdjacentLaminaVertices = new IwTArray<IwPolyVertex>();
                            vert1.GetPolyEdges(vert1Edges);
                            vert2.GetPolyEdges(vert2Edges);
                            foreach(IwPolyEdge edge in vert1Edges)
                            {
                                if(edge.IsLamina())
                                {
                                    if (!v1AdjacentLaminaVertices.DoesContainElement(edge.StartVertex) && !setOfRemovedVertices.Contains(edge.StartVertex))
                                    {
                                        v1AdjacentLaminaVertices.Add(edge.StartVertex);
                                    }
                                    if (!v1AdjacentLaminaVertices.DoesContainElement(edge.EndVertex) && !setOfRemovedVertices.Contains(edge.EndVertex))
                                    {
                                        v1AdjacentLaminaVertices.Add(edge.EndVertex);
                                    }
                                }
                            }
                            foreach (IwPolyEdge edge in vert2Edges)
                            {
                                if (edge.IsLamina())
                                {
                                    if (!v2AdjacentLaminaVertices.DoesContainElement(edge.StartVertex) && !setOfRemovedVertices.Contains(edge.StartVertex))
                                    {
                                        v2AdjacentLaminaVertices.Add(edge.StartVertex);
                                    }
                                    if (!v2AdjacentLaminaVertices.DoesContainElement(edge.EndVertex) && !setOfRemovedVertices.Contains(edge.EndVertex))
                                    {
                                        v2AdjacentLaminaVertices.Add(edge.EndVertex);
                                    }
                                }
                            }
                            // Shared lamina neighbours of the pair; a pair with none adds nothing
                            // to either tally.
                            v1AdjacentLaminaVertices.FindCommonElements(v2AdjacentLaminaVertices, arrayOfCommonVerts);
                            if (arrayOfCommonVerts.Size == 0)
                            {
                                continue;
                            }
                            foreach(IwPolyVertex vert in arrayOfCommonVerts)
                            {
                                if(!listOfCommonVert.DoesContainElement(vert))
                                {
                                    listOfCommonVert.Add(vert);
                                    setOfCommonVert.Add(vert);
                                }

                            }
                            foreach(IwPolyVertex vert in setOfRemovedVertices)
                            {
                                if(!listOfRemovedVertices.DoesContainElement(vert))
                                {
                                    listOfRemovedVertices.Add(vert);
                                }
                            }   
                        }
                    }
                }

            }
            // A quad must have exactly two distinct shared neighbours, whatever the tally
            // comparison below would say.
            if (isQuad && listOfCommonVert.Size != 2)
            {
                return false;
            }
            // Example: one close pair whose vertices share neighbours C and D gives 2 shared and 2
            // removed, so the loop is star-shaped; if they share only C, the tallies are 1 and 2
            // and the result is false.
            if (listOfCommonVert.Size == listOfRemovedVertices.Size)
            {
                this.loopType |= TypeOfLoop.StarShaped;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Caps the loop with one new face through its vertices in loop order, glued to the loop
        /// edges, and then triangulates that face. Returns the triangles followed by the new face
        /// itself, or null when the new face is degenerate.
        /// </summary>
        internal IwTArray<IwPolyFace> FixNonStarShapedLaminaLoop()
        {
            IwTArray<IwPolyVertex> vertices = GetPolyVertices();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach(IwPolyVertex vertex in vertices)
            {
                points.Add(vertex.Point);
            }
            IwPolyFace face = null;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            // edges receives the edges produced by the call; it is not read again here.
            face = m_brep.CreateFaceAndGlueEdges(points, vertices, out edges);
            if (face.IsDegenerate())
            {
                return null;
            }
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            face.TriangulateSimple(faces);
            faces.Add(face);
            return faces;

        }

        /// <summary>
        /// Picks the single edge pair, one edge from each loop, with the lowest score. The score is
        /// the angle between the edges, folded into 0–90 degrees and divided by 90, plus the
        /// midpoint distance divided by the shorter edge's length. Example: at 30 degrees, with
        /// midpoints 2 apart and a shorter length of 4, the score is 0.333 + 0.5 = 0.833. Both
        /// loops must be non-empty; otherwise closestEdge1 stays null and the dictionary
        /// initializer throws on the null key.
        /// </summary>
        internal Dictionary<IwPolyEdge, IwPolyEdge> FindSimilarEdge(IwPolyLaminaLoopArray otherLoop, double tol)
        {
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> otherEdgeArray = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeArray1 = GetPolyEdges();
            otherEdgeArray = otherLoop.GetPolyEdges();
            // Start value above any finite score, so the first pair with a finite score replaces
            // it.
            double hMin = 1.7976931348623158e+307;
            IwPolyEdge closestEdge1 = null;
            IwPolyEdge closestEdge2 = null;

            foreach (IwPolyEdge edge1 in edgeArray1)  //compare every edge pair of this loop and the other by angle and midpoint distance
            {
                foreach (IwPolyEdge edge2 in otherEdgeArray)
                {
                    double thetaTemp = 0;
                    double thetaDist = 0;
                    double lenTemp = 0;
                    double thetaHMin = edge1.AngleBetweenInDegrees(edge2);
                    // Folding: 250 degrees becomes 70 and stays there, while 170 degrees becomes
                    // 10, so edges pointing in opposite directions score like parallel ones.
                    if (thetaHMin > 180)
                    {
                        thetaHMin -= 180;
                    }
                    if (thetaHMin > 90)
                    {
                        thetaHMin = 180 - thetaHMin; //make sure theta is not more than 90 as it would throw off similar edge calculations
                    }
                    thetaTemp = thetaHMin / 90;
                    IwVector3d edge1Mid = (edge1.EndPoint + edge1.StartPoint) / 2;
                    IwVector3d edge2Mid = (edge2.EndPoint + edge2.StartPoint) / 2;
                    // lenTemp ends up as the shorter length, so the midpoint distance is measured
                    // against the smaller edge.
                    if (edge1.Length() > edge2.Length())
                    {
                        edge1.Length();
                        lenTemp = edge2.Length();
                    }
                    else
                    {
                        edge2.Length();
                        lenTemp = edge1.Length();
                    }
                    thetaDist = Math.Abs(edge2Mid.DistanceBetween(edge1Mid));
                    thetaTemp += thetaDist / lenTemp;
                    // The strict less-than keeps the first pair reached when scores tie.
                    if (thetaTemp < hMin)
                    {
                        hMin = thetaTemp;
                        closestEdge1 = edge1;
                        closestEdge2 = edge2;

                    }
                }
            }
            Dictionary<IwPolyEdge, IwPolyEdge> similarEdges = new Dictionary<IwPolyEdge, IwPolyEdge>()
            {
                { closestEdge1, closestEdge2 }
            };

            return similarEdges;

        }


    }
}
