/*
 * Builds closed chains of lamina edges from the owner's organic mesh. The constructor makes two
 * passes. The first keeps only lamina edges whose two endpoints both have a point classification,
 * and registers one LaminaVertex per distinct poly vertex. The second walks the edge nodes into
 * loops, growing each unvisited seed forward through NextEdge and backward through PreviousEdge,
 * with one visited set so that each edge joins a single loop. A loop is marked as a boundary when
 * a junction vertex is classified on a curve, or on a face with G2 edge-crossing continuity. The
 * owner's OrganicMesh and PointClassificationsOnPoly must be set before construction.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Adjacency
{
    internal sealed partial class LaminaTopology
    {

        internal IwTArray<LaminaLoop> chains;
        /// <summary>
        /// One node per poly vertex. The TryGetValue checks below keep it free of duplicates, since
        /// Dictionary.Add throws on a repeated key.
        /// </summary>
        internal Dictionary<IwPolyVertex, LaminaVertex> vertexNodes;
        /// <summary>
        /// Seed set for loop building: each entry's LaminaEdge starts a new loop unless an earlier
        /// walk already visited it.
        /// </summary>
        internal Dictionary<IwPolyEdge, LaminaEdge> edgeNodes;
        private IwPolyBrep poly;
        private OrganicMeshContext owner;

        internal LaminaTopology(OrganicMeshContext context)
        {
            chains = new IwTArray<LaminaLoop>();
            vertexNodes = new Dictionary<IwPolyVertex, LaminaVertex>();
            edgeNodes = new Dictionary<IwPolyEdge, LaminaEdge>();
            // Owner has to be assigned before the next lines read Owner.OrganicMesh and
            // Owner.PointClassificationsOnPoly.
            Owner = context;

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            Owner.OrganicMesh.GetLaminaEdges(laminaEdges);
            for (int index = 0; index < laminaEdges.Size; index++)
            {
                IwPolyEdge edge = laminaEdges[index];
                IwPolyVertex startVertex = default(IwPolyVertex);
                IwPolyVertex endVertex = default(IwPolyVertex);
                startVertex = edge.StartVertex;
                endVertex = edge.EndVertex;

                // An edge with either endpoint unclassified is skipped entirely, so it gets no
                // lamina link, and its vertices get nodes only through some other qualifying edge.
                if (Owner.PointClassificationsOnPoly.ContainsKey(startVertex))
                {
                    if (Owner.PointClassificationsOnPoly.ContainsKey(endVertex))
                    {
                        LaminaEdge laminaEdge = AddLaminaLinkIfNecessary(edge);

                        LaminaVertex existingStart = default(LaminaVertex);
                        if (!vertexNodes.TryGetValue(startVertex, out existingStart))
                        {
                            LaminaVertex startNode = new LaminaVertex(this, startVertex);
                            vertexNodes.Add(startVertex, startNode);
                        }

                        LaminaVertex existingEnd = default(LaminaVertex);
                        if (!vertexNodes.TryGetValue(endVertex, out existingEnd))
                        {
                            LaminaVertex endNode = new LaminaVertex(this, endVertex);
                            vertexNodes.Add(endVertex, endNode);
                        }
                    }
                }
            }

            // Shared by every seed, so an edge already placed in a loop is neither reseeded nor
            // picked up again by a later walk.
            HashSet<LaminaEdge> visited = new HashSet<LaminaEdge>();
            foreach (KeyValuePair<IwPolyEdge, LaminaEdge> pair in edgeNodes)
            {
                LaminaEdge seed = pair.Value;
                if (!visited.Contains(seed))
                {
                    LaminaLoop loop = AddLaminaFace();
                    loop.AddLaminaLink(seed);
                    bool seedAdded = visited.Add(seed);

                    // The forward walk stops at a null NextEdge or at an already visited edge. For
                    // a ring e1→e2→e3→e1 seeded at e1, it appends e2 and e3, then stops because e1
                    // is visited.
                    while (true)
                    {
                        LaminaEdge last = loop.LastLaminaLink();
                        LaminaEdge next = last.NextEdge;
                        if (next == null) break;
                        if (visited.Contains(next)) break;
                        // Checks the classification of the vertex shared by the last edge and the
                        // next edge, before the next edge is appended. A null classification
                        // leaves the boundary flag unchanged.
                        PointClassification endClassification = last.EndLaminaVertex.Classification;
                        if (endClassification != null)
                        {
                            if (endClassification.EntityType == RoutingMode.Curve)
                            {
                                loop.MarkBoundary();
                            }

                            if (endClassification.EntityType == RoutingMode.Face)
                            {
                                if (endClassification.EdgeCrossingContinuity == IwContinuityType.G2)
                                {
                                    loop.MarkBoundary();
                                }
                            }
                        }
                        loop.AddLaminaLink(next);
                        bool nextAdded = visited.Add(next);
                    }

                    // Extends from the front. For the ring e1→e2→e3→e1 this stops at once, because
                    // e1's previous edge e3 is already visited. For an open chain seeded mid-way,
                    // it prepends edges until it reaches a null neighbour.
                    while (true)
                    {
                        LaminaEdge first = loop.FirstLaminaLink();
                        LaminaEdge previous = first.PreviousEdge;
                        if (previous == null) break;
                        if (visited.Contains(previous)) break;
                        PointClassification startClassification = first.StartLaminaVertex.Classification;
                        if (startClassification.EntityType == RoutingMode.Curve)
                        {
                            loop.MarkBoundary();
                        }

                        if (startClassification.EntityType == RoutingMode.Face)
                        {
                            if (startClassification.EdgeCrossingContinuity == IwContinuityType.G2)
                            {
                                loop.MarkBoundary();
                            }
                        }
                        loop.PrependLaminaLink(previous);
                        bool previousAdded = visited.Add(previous);
                    }

                    AddLaminaFaceIfNecessary(loop);

                    // A loop still open after both walks, such as a chain ending in a null
                    // neighbour, triggers an assertion with a resource string.
                    if (!loop.IsClosed)
                    {
                        IwAssert.Fails(EmbeddedResourceLoader.GetString(6357));
                    }
                }
            }
        }

        internal IwPolyBrep Poly
        {
            get { return poly; }
            set { poly = value; }
        }
        internal OrganicMeshContext Owner
        {
            get { return owner; }
            set { owner = value; }
        }
    }
}
