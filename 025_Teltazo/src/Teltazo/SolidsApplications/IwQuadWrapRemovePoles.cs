/*
 * Links pairs of T-vertex edges in a polygon brep by walking face to face between them, then
 * splits edges along each path and adds an edge in the end face. RemovePoles collects the T-vertex
 * edges and searches from each one. Each search crosses quads until it reaches a five-sided face
 * whose edge three steps on is another T-vertex edge. Faces claimed by one connection go into
 * m_usedFaces, so the order in which T-vertex edges are visited decides which connections win.
 */
namespace Teltazo.SolidsApplications
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Mesh;
    using Teltazo.SolidsSharp.Polygon;
    using System;
    using System.Collections.Generic;

    public class IwQuadWrapRemovePoles
    {
        /// <summary>
        /// m_connections holds accepted connections in the order they are found, m_tVertexEdges is
        /// the set a search must reach, and m_usedFaces holds faces already claimed and skipped by
        /// later searches.
        /// </summary>
        public IwTArray<IwTVertexConnection> m_connections = new IwTArray<IwTVertexConnection>();
        public HashSet<IwPolyEdge> m_tVertexEdges = new HashSet<IwPolyEdge>();
        public HashSet<IwPolyFace> m_usedFaces = new HashSet<IwPolyFace>();

        public static void RemovePoles(IwPolyBrep result, IwMesh mesh)
        {
            HashSet<IwPolyEdge> tVertexEdges = new HashSet<IwPolyEdge>();
            result.FindTVertices(tVertexEdges);
            IwQuadWrapRemovePoles poles = new IwQuadWrapRemovePoles();
            poles.m_tVertexEdges = tVertexEdges;
            // Each search gets a distance of 5 and a radius of 0, so at each step only the quad
            // directly across is checked, with no side neighbours.
            foreach (IwPolyEdge edge in tVertexEdges)
            {
                poles.FindTVertexConnection(edge, 5, 0);
            }
            // These three are passed by ref to every MakeEdgeInFace call, so whatever one call
            // leaves in them is what the next connection starts with.
            IwPolyEdge nextEdgeInResultFace = null;
            IwPolyLoop resultLoop = null;
            IwPolyFace newFace = null;
            foreach (IwTVertexConnection connection in poles.m_connections)
            {
                bool flag;
                IwPolyEdge edge3;
                IwPolyEdge startTVertexEdge = connection.StartTVertexEdge;
                IwPolyEdge endTVertexEdge = connection.EndTVertexEdge;
                // The start edge is split once per face crossed and once more below, moving each
                // time to the edge the split returns; a path of 2 faces gives 3 splits.
                for (int i = 0; i < connection.PathToEnd.Size; i++)
                {
                    IwQuadWrapCleanup.SplitEdgeAndSnap(result, mesh, startTVertexEdge, out flag, out edge3);
                    startTVertexEdge = edge3;
                }
                bool flag2 = false;
                bool isClosed = false;
                bool newFaceIsHole = true;
                IwQuadWrapCleanup.SplitEdgeAndSnap(result, mesh, startTVertexEdge, out flag2, out edge3);
                startTVertexEdge = edge3;
                // The new edge runs inside the end T-vertex face, from the last split edge's start
                // vertex to the end edge's start vertex.
                result.MakeEdgeInFace(endTVertexEdge.PolyFace, startTVertexEdge.StartVertex, endTVertexEdge.StartVertex, startTVertexEdge.Tolerance, ref nextEdgeInResultFace, ref resultLoop, ref newFace, newFaceIsHole, isClosed);
            }
        }

        /// <summary>
        /// Accepts a step when the edge has one radial face that is unclaimed, has exactly four
        /// edges, and has valence 4 at all four corners. A radius above zero also checks the edges
        /// to either side with radius 0, moving one quad outward per round.
        /// </summary>
        public bool IsValidConnection(IwPolyEdge edgeInsideBottomFace, int maxSearchRadius)
        {
            if (!edgeInsideBottomFace.IsManifold())
            {
                return false;
            }
            IwPolyEdge radial = edgeInsideBottomFace.Radial;
            if (this.m_usedFaces.Contains(radial.PolyFace))
            {
                return false;
            }
            IwTArray<IwPolyEdge> polyEdges = radial.PolyFace.GetPolyEdges();
            if (polyEdges.Size != 4)
            {
                return false;
            }
            foreach (IwPolyEdge edge2 in polyEdges)
            {
                if (edge2.StartVertex.ComputeValence() != 4)
                {
                    return false;
                }
            }
            IwPolyEdge cWPolyEdge = edgeInsideBottomFace.CWPolyEdge;
            IwPolyEdge cCWPolyEdge = edgeInsideBottomFace.CCWPolyEdge;
            for (int i = 0; i < maxSearchRadius; i++)
            {
                if (!this.IsValidConnection(cWPolyEdge, 0))
                {
                    return false;
                }
                cWPolyEdge = cWPolyEdge.Radial.CCWPolyEdge.CCWPolyEdge;
                if (!this.IsValidConnection(cCWPolyEdge, 0))
                {
                    return false;
                }
                cCWPolyEdge = cCWPolyEdge.Radial.CCWPolyEdge.CCWPolyEdge;
            }
            return true;
        }

        public void FindTVertexConnection(IwPolyEdge startTEdge, int maxSearchDistance, int maxSearchRadius)
        {
            // A start face already claimed by an earlier connection ends the search at once.
            if (!this.m_usedFaces.Contains(startTEdge.PolyFace))
            {
                IwTArray<IwPolyEdge> sides = new IwTArray<IwPolyEdge>();
                HashSet<IwPolyFace> set = new HashSet<IwPolyFace> {
                    startTEdge.PolyFace
                };
                // Two CCW steps round the start face give the edge the walk crosses first.
                IwPolyEdge nextEdge = startTEdge.CCWPolyEdge.CCWPolyEdge;
                for (int i = 0; i < maxSearchDistance; i++)
                {
                    IwPolyEdge edge2 = nextEdge.Radial;
                    if (this.m_usedFaces.Contains(edge2.PolyFace))
                    {
                        return;
                    }
                    // A five-sided neighbour is a possible end; the connection is recorded only if
                    // its edge three CCW steps from the entry edge is a T-vertex edge.
                    if (edge2.PolyFace.GetNumberOfPolyEdges() == 5)
                    {
                        IwPolyEdge item = edge2.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                        if (this.m_tVertexEdges.Contains(item))
                        {
                            // If the match comes at the first step, the path list is empty.
                            IwTVertexConnection connection = new IwTVertexConnection {
                                StartTVertexEdge = startTEdge,
                                EndTVertexEdge = item,
                                PathToEnd = sides
                            };
                            this.m_connections.Add(connection);
                            this.AddUsedFacesOfConnection(connection);
                            return;
                        }
                    }
                    // An invalid step leaves nextEdge unchanged, so later rounds retest the same
                    // edge and the search ends with no connection.
                    if (this.IsValidConnection(nextEdge, maxSearchRadius))
                    {
                        if (set.Contains(edge2.PolyFace))
                        {
                            return;
                        }
                        // The face left behind is marked visited, the crossed edge is added to the
                        // path, and the walk continues from the edge two CCW steps round the new
                        // face.
                        set.Add(nextEdge.PolyFace);
                        sides.Add(edge2);
                        nextEdge = edge2.CCWPolyEdge.CCWPolyEdge;
                    }
                }
            }
        }

        /// <summary>
        /// Claims the start face, the end face and the face of every path edge; the set absorbs
        /// duplicates.
        /// </summary>
        public void AddUsedFacesOfConnection(IwTVertexConnection connection)
        {
            this.m_usedFaces.Add(connection.StartTVertexEdge.PolyFace);
            this.m_usedFaces.Add(connection.EndTVertexEdge.PolyFace);
            foreach (IwPolyEdge edge in connection.PathToEnd)
            {
                this.m_usedFaces.Add(edge.PolyFace);
            }
        }

        /// <summary>
        /// Debug view: draws the brep of one T-vertex edge, taken from the set with an immediate
        /// break, then draws each connection's edges after changing the current colour.
        /// </summary>
        public void DrawConnections()
        {
            if (this.m_tVertexEdges.Count > 0)
            {
                foreach (IwPolyEdge edge in this.m_tVertexEdges)
                {
                    edge.PolyBrep.DrawAndShow();
                    break;
                }
            }
            foreach (IwTVertexConnection connection in this.m_connections)
            {
                Gfx.ChangeCurrentColor();
                connection.StartTVertexEdge.Draw();
                connection.EndTVertexEdge.Draw();
                foreach (IwPolyEdge edge2 in connection.PathToEnd)
                {
                    edge2.Draw();
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// PathToEnd lists the radial edges crossed, in walk order, and its size sets how many
        /// extra splits RemovePoles makes.
        /// </summary>
        public class IwTVertexConnection
        {
            private IwPolyEdge startTVertexEdge;
            private IwPolyEdge endTVertexEdge;
            private int connectionOffset;
            private IwTArray<IwPolyEdge> pathToEnd;

            public IwTVertexConnection()
            {
            }

            public IwPolyEdge StartTVertexEdge
            {
                get
                {
                    return this.startTVertexEdge;
                }
                set
                {
                    this.startTVertexEdge = value;
                }
            }

            public IwPolyEdge EndTVertexEdge
            {
                get
                {
                    return this.endTVertexEdge;
                }
                set
                {
                    this.endTVertexEdge = value;
                }
            }

            public int ConnectionOffset
            {
                get
                {
                    return this.connectionOffset;
                }
                set
                {
                    this.connectionOffset = value;
                }
            }

            public IwTArray<IwPolyEdge> PathToEnd
            {
                get
                {
                    return this.pathToEnd;
                }
                set
                {
                    this.pathToEnd = value;
                }
            }
        }
    }
}
