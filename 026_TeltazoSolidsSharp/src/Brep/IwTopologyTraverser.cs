using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// Walks the connected topology of a brep: faceuses joined across their edges (through each
    /// edgeuse's radial), faces sharing edges, wire edges sharing vertices and the vertices of a
    /// shell. The vertices reached by ShellTraversal stay marked until NewMark.
    /// </summary>
    public class IwTopologyTraverser
    {
        private readonly HashSet<IwVertex> m_visitedVertices = new HashSet<IwVertex>();

        /// <summary>
        /// Clears the marks of earlier traversals of the given shell.
        /// </summary>
        public void NewMark(IwShell pShell)
        {
            m_visitedVertices.Clear();
        }

        /// <summary>
        /// Whether a ShellTraversal since the last NewMark reached the vertex.
        /// </summary>
        public bool IsMarked(IwVertex pVertex)
        {
            return m_visitedVertices.Contains(pVertex);
        }

        /// <summary>
        /// Walks the edges connected to the start vertex, and through the faces of pShell met on the
        /// way to all their loops, marking each vertex reached, and gathers the wire edgeuses and
        /// the faceuses of pShell met on the way.
        /// </summary>
        public void ShellTraversal(IwVertex pStartVertex, IwShell pShell,
            IwTArray<IwEdgeuse> pOptWireEdgeuses = null, IwTArray<IwFaceuse> pOptFaceuses = null)
        {
            var faceuses = new HashSet<IwFaceuse>();
            var edges = new IwTArray<IwEdge>();
            var edgeuses = new IwTArray<IwEdgeuse>();
            var stack = new Stack<IwVertex>();
            if (m_visitedVertices.Add(pStartVertex)) stack.Push(pStartVertex);
            while (stack.Count > 0)
            {
                IwVertex pVertex = stack.Pop();
                edges.ReSet();
                pVertex.GetEdges(edges);
                for (int i = 0; i < edges.Size; i++)
                {
                    IwEdge pEdge = edges[i];
                    edgeuses.ReSet();
                    pEdge.GetEdgeuses(edgeuses);
                    for (int j = 0; j < edgeuses.Size; j++)
                    {
                        IwEdgeuse pEdgeuse = edgeuses[j];
                        if (pEdgeuse.IsShellEdgeuse())
                        {
                            if (pOptWireEdgeuses != null && !pOptWireEdgeuses.Contains(pEdgeuse)) pOptWireEdgeuses.Add(pEdgeuse);
                        }
                        else
                        {
                            IwFaceuse pFaceuse = pEdgeuse.Faceuse;
                            if (pFaceuse != null && (pShell == null || pFaceuse.Shell == pShell) && faceuses.Add(pFaceuse))
                            {
                                pOptFaceuses?.Add(pFaceuse);
                                // A face joins its loops: the vertices of its other loops are reached through it.
                                foreach (IwVertex pFaceVertex in pFaceuse.Face.GetVertices())
                                    if (m_visitedVertices.Add(pFaceVertex)) stack.Push(pFaceVertex);
                            }
                        }
                    }
                    IwVertex pOther = pEdge.GetOtherVertex(pVertex);
                    if (pOther != null && m_visitedVertices.Add(pOther)) stack.Push(pOther);
                }
            }
        }

        /// <summary>
        /// Gathers the faceuses reached from the start faceuse by crossing each of its edgeuses to
        /// the radial edgeuse's faceuse. rbSuccess is false when an edgeuse of a reached faceuse has
        /// no radial faceuse (inconsistent topology); the faceuses reached are still gathered.
        /// </summary>
        public void FaceuseTraversal(IwFaceuse pStartFaceuse, out bool rbSuccess, IwTArray<IwFaceuse> rFaceuses)
        {
            rbSuccess = true;
            if (pStartFaceuse == null) { rbSuccess = false; return; }
            var reached = new HashSet<IwFaceuse> { pStartFaceuse };
            var edgeuses = new IwTArray<IwEdgeuse>();
            rFaceuses.Add(pStartFaceuse);
            for (int k = 0; k < rFaceuses.Size; k++)
            {
                edgeuses.ReSet();
                rFaceuses[k].GetEdgeuses(edgeuses);
                for (int i = 0; i < edgeuses.Size; i++)
                {
                    IwEdgeuse pRadial = edgeuses[i].Radial;
                    IwFaceuse pNext = pRadial?.Faceuse;
                    if (pNext == null) rbSuccess = false;
                    else if (reached.Add(pNext)) rFaceuses.Add(pNext);
                }
            }
        }

        /// <summary>
        /// Whether the faceuses reached from the start faceuse bound a closed sheet: the walk does
        /// not come round to the other side of the start face.
        /// </summary>
        public void ClosureTraversal(IwFaceuse pStartFaceuse, out bool rbIsClosed)
        {
            var faceuses = new IwTArray<IwFaceuse>();
            FaceuseTraversal(pStartFaceuse, out bool bSuccess, faceuses);
            rbIsClosed = bSuccess && !faceuses.Contains(pStartFaceuse.OtherFaceuse);
        }

        /// <summary>
        /// Moves every faceuse reached from the start faceuse into pNewShell and returns them.
        /// </summary>
        public void FaceuseShellReplacement(IwFaceuse pStartFaceuse, IwShell pNewShell, IwTArray<IwFaceuse> rFaceuses)
        {
            FaceuseTraversal(pStartFaceuse, out bool bSuccess, rFaceuses);
            for (int i = 0; i < rFaceuses.Size; i++)
            {
                IwFaceuse pFaceuse = rFaceuses[i];
                if (pFaceuse.Shell != pNewShell)
                {
                    pFaceuse.Shell.Remove(pFaceuse);
                    pNewShell.PostInsert(pFaceuse);
                }
            }
        }

        /// <summary>
        /// Moves the children of pShell into pRecipient, leaving pShell empty (the caller removes it).
        /// </summary>
        public void RemoveShell(IwShell pShell, IwShell pRecipient)
        {
            pShell.TransferChildrenTo(pRecipient, null);
        }

        /// <summary>
        /// Gathers the faces connected to pFace through shared unmarked edges (pFace included) and
        /// marks them.
        /// </summary>
        public void CollectFaces(IwFace pFace, IwTArray<IwFace> rFaces)
        {
            // The callers mark the edges that bound the piece (intersection edges) before they
            // collect, so marked edges are not crossed; rFaces holds only this call's faces.
            rFaces.ReSet();
            var markedEdges = new HashSet<IwTopology>();
            foreach (IwEdge pEdge in pFace.Brep.GetEdges())
            {
                if (pEdge.IsMarked()) markedEdges.Add(pEdge);
            }
            CollectFacesWithHash(pFace, markedEdges, rFaces);
            // The faces gathered are marked too: the boolean skips marked faces as classified
            // already. Left unmarked, one piece was gathered again from each of its intersection
            // edges and listed for deletion several times.
            for (int i = 0; i < rFaces.Size; i++)
            {
                rFaces[i].Mark();
            }
        }

        /// <summary>
        /// Gathers the faces connected to pFace through shared edges, not crossing the edges held in
        /// pOptBoundaryEdges.
        /// </summary>
        public static void CollectFacesWithHash(IwFace pFace, HashSet<IwTopology> pOptBoundaryEdges, IwTArray<IwFace> rFaces)
        {
            var reached = new HashSet<IwFace> { pFace };
            var edges = new IwTArray<IwEdge>();
            var faces = new IwTArray<IwFace>();
            rFaces.Add(pFace);
            for (int k = 0; k < rFaces.Size; k++)
            {
                edges.ReSet();
                rFaces[k].GetEdges(edges);
                for (int i = 0; i < edges.Size; i++)
                {
                    if (pOptBoundaryEdges != null && pOptBoundaryEdges.Contains(edges[i])) continue;
                    faces.ReSet();
                    edges[i].GetFaces(faces);
                    for (int j = 0; j < faces.Size; j++)
                    {
                        if (reached.Add(faces[j])) rFaces.Add(faces[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the wire edges connected to pWireEdge through shared vertices (pWireEdge included).
        /// </summary>
        public static void CollectWireEdges(IwEdge pWireEdge, IwTArray<IwEdge> rWireEdges)
        {
            var reached = new HashSet<IwEdge> { pWireEdge };
            var edges = new IwTArray<IwEdge>();
            rWireEdges.Add(pWireEdge);
            for (int k = 0; k < rWireEdges.Size; k++)
            {
                IwEdge pEdge = rWireEdges[k];
                foreach (IwVertex pVertex in new[] { pEdge.Vertex, pEdge.GetOtherVertex(pEdge.Vertex) })
                {
                    if (pVertex == null) continue;
                    edges.ReSet();
                    pVertex.GetEdges(edges);
                    for (int i = 0; i < edges.Size; i++)
                    {
                        if (edges[i].IsWire() && reached.Add(edges[i])) rWireEdges.Add(edges[i]);
                    }
                }
            }
        }
    }
}
