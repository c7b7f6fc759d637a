/*
 * Joins pairs of T-vertices in a poly brep through strips of quad faces. RemovePoles gathers the
 * T-vertex edges, and FindTVertexConnection walks from each one through neighbouring quads until a
 * five-sided face presents another T-vertex edge, recording the pairing and the edges crossed.
 * Faces of each recorded connection go into m_usedFaces, which later searches on the same instance
 * check, so the connections found there share no face. Each connection is then applied by a chain
 * of ExtendFiveSidedToNextQuad calls and one MakeEdgeInFace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Applications;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

public class IwQuadWrapRemovePoles
{
    public static void RemovePoles(IwPolyBrep result, IwMesh mesh)
    {
        HashSet<IwPolyEdge> tVertexEdges = [];
        result.FindTVertices(tVertexEdges);

        IwQuadWrapRemovePoles polePather = new();
        polePather.m_tVertexEdges = tVertexEdges;

        foreach (IwPolyEdge startTVertexEdge in tVertexEdges)
        {
            polePather.FindTVertexConnection(startTVertexEdge, 200, 0);
        }

        foreach (IwTVertexConnection tVertexConnection in polePather.m_connections)
        {
            IwPolyEdge startTVertexEdge = tVertexConnection.StartTVertexEdge;
            IwPolyEdge endTVertexEdge = tVertexConnection.EndTVertexEdge;

            // Each call's edgeToEnd is the next call's input, so the order matters. There is one
            // call per path edge plus one more, e.g. a 2-edge path gives 3 calls.
            for (int i = 0; i < tVertexConnection.PathToEnd.Size; i++)
            {
                IwQuadWrapCleanup.ExtendFiveSidedToNextQuad(result, mesh, startTVertexEdge, out bool edgeExtended, out IwPolyEdge edgeToEnd);
                startTVertexEdge = edgeToEnd;
            }

            IwQuadWrapCleanup.ExtendFiveSidedToNextQuad(result, mesh, startTVertexEdge, out bool lastEdgeExtended, out IwPolyEdge lastEdgeToEnd);
            startTVertexEdge = lastEdgeToEnd;

            // Splits the end face with a new edge from the last edge reached to the start vertex
            // of the end T-vertex edge.
            result.MakeEdgeInFace(endTVertexEdge.PolyFace, startTVertexEdge.StartVertex, endTVertexEdge.StartVertex, startTVertexEdge.Tolerance, out IwPolyEdge twEdge1, out IwPolyLoop mLoop, out IwPolyFace mFace, true);
        }

        polePather = new();
        foreach (IwPolyEdge startTVertexEdge in tVertexEdges)
        {
            polePather.FindTVertexConnection(startTVertexEdge, 20, 1);
        }
    }

    /// <summary>
    /// A found pairing: the starting T-vertex edge, the T-vertex edge in the five-sided face where
    /// the walk ended, and the top edges of the quads crossed between them.
    /// </summary>
    internal class IwTVertexConnection
    {
        internal IwPolyEdge StartTVertexEdge { get; set; }

        internal IwPolyEdge EndTVertexEdge { get; set; }

        internal int ConnectionOffset { get; set; }

        internal IwTArray<IwPolyEdge> PathToEnd { get; set; }
    }

    internal IwTArray<IwTVertexConnection> m_connections = new();
    internal HashSet<IwPolyEdge> m_tVertexEdges = new();
    internal HashSet<IwPolyFace> m_usedFaces = new();

    /// <summary>
    /// Accepts an edge whose radial face is an unclaimed quad. A radius above 0 also checks the
    /// side edges with radius 0, stepping them across to the opposite edge of the next quad
    /// (Radial, then two CCW steps) each round.
    /// </summary>
    internal bool IsValidConnection(IwPolyEdge edgeInsideBottomFace, int maxSearchRadius)
    {
        if (edgeInsideBottomFace.IsManifold() == false)
        {
            return false;
        }

        IwPolyEdge topEdge = edgeInsideBottomFace.Radial;

        if (m_usedFaces.Contains(topEdge.PolyFace))
        {
            return false;
        }

        if (topEdge.PolyFace.GetPolyEdges().Size != 4)
        {
            return false;
        }

        IwPolyEdge cwEdge = edgeInsideBottomFace.CWPolyEdge;
        IwPolyEdge ccwEdge = edgeInsideBottomFace.CCWPolyEdge;

        for (int i = 0; i < maxSearchRadius; i++)
        {
            if (IsValidConnection(cwEdge, 0) == false)
            {
                return false;
            }

            cwEdge = cwEdge.Radial.CCWPolyEdge.CCWPolyEdge;

            if (IsValidConnection(ccwEdge, 0) == false)
            {
                return false;
            }

            ccwEdge = ccwEdge.Radial.CCWPolyEdge.CCWPolyEdge;
        }
        return true;
    }

    /// <summary>
    /// Each step crosses outerBottomEdge to its radial face and continues from the edge two CCW
    /// steps further on, which is the opposite side of a quad. An invalid step leaves
    /// outerBottomEdge unchanged, so later iterations repeat the same test and nothing is recorded.
    /// </summary>
    internal void FindTVertexConnection(IwPolyEdge startTEdge, int maxSearchDistance, int maxSearchRadius)
    {
        if (m_usedFaces.Contains(startTEdge.PolyFace))
        {
            return;
        }

        IwTArray<IwPolyEdge> edgePathToTVertex = new();
        HashSet<IwPolyFace> usedFaces = new();
        usedFaces.Add(startTEdge.PolyFace);

        IwPolyEdge outerBottomEdge = startTEdge.CCWPolyEdge.CCWPolyEdge;

        for (int i = 0; i < maxSearchDistance; i++)
        {
            IwPolyEdge topEdge = outerBottomEdge.Radial;

            if (m_usedFaces.Contains(topEdge.PolyFace))
            {
                return;
            }

            if (topEdge.PolyFace.GetNumberOfPolyEdges() == 5)
            {
                // In the five-sided face, the edge three CCW steps from topEdge is the side tested
                // against the T-vertex set.
                IwPolyEdge sideTEdge = topEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;

                if (m_tVertexEdges.Contains(sideTEdge))
                {
                    IwTVertexConnection tVertexConnection = new();
                    tVertexConnection.StartTVertexEdge = startTEdge;
                    tVertexConnection.EndTVertexEdge = sideTEdge;
                    tVertexConnection.PathToEnd = edgePathToTVertex;
                    m_connections.Add(tVertexConnection);
                    AddUsedFacesOfConnection(tVertexConnection);
                    return;
                }
            }

            if (IsValidConnection(outerBottomEdge, maxSearchRadius))
            {
                // Re-entering a face of this walk means the strip loops round, so the search ends.
                if (usedFaces.Contains(topEdge.PolyFace))
                {
                    return;
                }

                usedFaces.Add(outerBottomEdge.PolyFace);
                edgePathToTVertex.Add(topEdge);
                outerBottomEdge = topEdge.CCWPolyEdge.CCWPolyEdge;
            }
        }
    }

    internal void AddUsedFacesOfConnection(IwTVertexConnection connection)
    {
        m_usedFaces.Add(connection.StartTVertexEdge.PolyFace);
        m_usedFaces.Add(connection.EndTVertexEdge.PolyFace);
        foreach (IwPolyEdge edge in connection.PathToEnd)
        {
            m_usedFaces.Add(edge.PolyFace);
        }
    }

    /// <summary>
    /// Draws the brep of the first T-vertex edge only, then each connection in a new color.
    /// </summary>
    internal void DrawAndShow()
    {
        if (m_tVertexEdges.Count > 0)
        {
            foreach (IwPolyEdge edge in m_tVertexEdges)
            {
                edge.PolyBrep.DrawAndShow();
                break;
            }
        }

        foreach (IwTVertexConnection connection in m_connections)
        {
            Gfx.ChangeCurrentColor();
            connection.StartTVertexEdge.Draw();
            connection.EndTVertexEdge.Draw();
            foreach (IwPolyEdge edge in connection.PathToEnd)
            {
                edge.Draw();
            }
        }

        Gfx.Show(false);
    }
}
