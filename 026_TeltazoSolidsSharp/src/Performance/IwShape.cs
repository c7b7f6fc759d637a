/*
 * Gathers breps, faces, edges and vertices into spatial trees for geometric lookups, along with
 * lists of the faces, edges and vertices involved. The constructor makes two passes. The first
 * unions every input's bounding box into one extent and seeds the lists. The second builds vertex,
 * curve and surface trees over that extent and walks each input's sub-topology, with one visited
 * set preventing double insertion. AddEdge rebuilds the curve and vertex trees over an enlarged
 * extent, and the Get methods copy the lists out.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance
{
    public class IwShape
    {
        /// <summary>
        /// Holds IwVertex objects, each keyed by a box around its point; it stays null if the
        /// constructor received nothing.
        /// </summary>
        private IwTree<IwAObject> vertexTree;
        /// <summary>
        /// Holds each edge's IwCurve rather than the edge, boxed over the edge interval. The edge
        /// can be reached from the curve through curve.Owner, as the brep pass does.
        /// </summary>
        private IwTree<IwAObject> curveTree;
        /// <summary>
        /// Holds each face's IwSurface rather than the face, boxed by the face that owns the
        /// surface.
        /// </summary>
        private IwTree<IwAObject> surfaceTree;
        /// <summary>
        /// The constructor fills these lists with AddUnique, but AddVertex and AddEdge append with
        /// Add.
        /// </summary>
        private IwTArray<IwFace> faces = new IwTArray<IwFace>();
        private IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
        private IwTArray<IwVertex> vertices = new IwTArray<IwVertex>();

        /// <summary>
        /// Any of the four arrays may be null. Each pass visits breps, faces, edges and vertices in
        /// that order.
        /// </summary>
        public IwShape(IwTArray<IwBrep> crBreps, IwTArray<IwFace> crFaces, IwTArray<IwEdge> crEdges, IwTArray<IwVertex> crVertices)
        {
            IwExtent3d totalBox;
            totalBox = new IwExtent3d();
            // lastTopology only records whether any input was seen; it is compared only against
            // null.
            IwTopology lastTopology = null;
            if (crBreps != null)
            {
                int brepIndex = 0;
                while (brepIndex < crBreps.Size)
                {
                    IwBrep brep = crBreps[brepIndex];
                    lastTopology = brep.InfiniteRegion;
                    IwExtent3d brepBox;
                    brepBox = new IwExtent3d();
                    // Brep boxes join the total extent here, but brep faces, edges and vertices
                    // enter the lists only in the second pass.
                    brep.CalculateBoundingBox(ref brepBox, false);
                    totalBox.Union(brepBox, ref totalBox);
                    ++brepIndex;
                }
            }
            if (crFaces != null)
            {
                int faceIndex = 0;
                while (faceIndex < crFaces.Size)
                {
                    IwFace face = crFaces[faceIndex];
                    lastTopology = face;
                    faces.AddUnique(face);
                    IwExtent3d faceBox;
                    faceBox = new IwExtent3d();
                    face.CalculateBoundingBox(ref faceBox);
                    totalBox.Union(faceBox, ref totalBox);
                    ++faceIndex;
                }
            }
            if (crEdges != null)
            {
                int edgeIndex = 0;
                while (edgeIndex < crEdges.Size)
                {
                    IwEdge edge = crEdges[edgeIndex];
                    lastTopology = edge;
                    edges.AddUnique(edge);
                    IwExtent3d edgeBox;
                    edgeBox = new IwExtent3d();
                    // The edge box covers only the edge's interval of its curve, not the whole
                    // curve.
                    edge.Curve.CalculateBoundingBox(edge.Interval, ref edgeBox);
                    totalBox.Union(edgeBox, ref totalBox);
                    ++edgeIndex;
                }
            }
            if (crVertices != null)
            {
                int vertexIndex = 0;
                while (vertexIndex < crVertices.Size)
                {
                    IwVertex vertex = crVertices[vertexIndex];
                    lastTopology = vertex;
                    vertices.AddUnique(vertex);
                    IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                    totalBox.Union(vertexBox, ref totalBox);
                    ++vertexIndex;
                }
            }
            // With all four arrays null or empty, the trees stay null after the assertion message.
            // AddVertex and AddEdge use the trees, so they need a shape built from at least one
            // object.
            if (lastTopology == null)
            {
                IwAssert.Message("IwShape::IwShape - no supported objects passed into constructor." + "(1)");
                return;
            }
            // All three trees share the extent from the first pass, so every object inserted below
            // lies inside it.
            vertexTree = new IwTree<IwAObject>(totalBox);
            IwAssert.IsTrue(vertexTree != null);
            curveTree = new IwTree<IwAObject>(totalBox);
            IwAssert.IsTrue(curveTree != null);
            surfaceTree = new IwTree<IwAObject>(totalBox);
            IwAssert.IsTrue(surfaceTree != null);
            IwTArray<IwVertex> tempVertices = new IwTArray<IwVertex>();
            IwTArray<IwEdge> tempEdges = new IwTArray<IwEdge>();
            IwTArray<IwFace> tempFaces = new IwTArray<IwFace>();
            // One set spans vertices, edges and faces across every input. An object reached
            // through a brep is therefore not inserted again when it is passed directly or shared
            // by another brep.
            HashSet<IwListNode> visited = new HashSet<IwListNode>();
            if (crBreps != null)
            {
                int brepIndex = 0;
                while (brepIndex < crBreps.Size)
                {
                    IwBrep brep = crBreps[brepIndex];
                    brep.GetVertices(tempVertices);
                    int vertexIndex = 0;
                    while (vertexIndex < tempVertices.Size)
                    {
                        IwVertex vertex = tempVertices[vertexIndex];
                        if (!visited.Contains(vertex))
                        {
                            vertices.AddUnique(vertex);
                            visited.Add(vertex);
                            IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                            vertexTree.AddToSpatialTree(vertexBox, vertex);
                        }
                        ++vertexIndex;
                    }
                    brep.GetEdges(tempEdges);
                    int edgeIndex = 0;
                    while (edgeIndex < tempEdges.Size)
                    {
                        IwEdge edge = tempEdges[edgeIndex];
                        if (!visited.Contains(edge))
                        {
                            edges.AddUnique(edge);
                            visited.Add(edge);
                            IwExtent3d edgeBox = new IwExtent3d();
                            IwCurve curve = edge.Curve;
                            // The box uses the interval of the curve's owning edge, found through
                            // curve.Owner; the face and edge passes below use edge.Interval
                            // instead.
                            IwEdge ownerEdge = curve.Owner as IwEdge;
                            curve.CalculateBoundingBox(ownerEdge.Interval, ref edgeBox);
                            curveTree.AddToSpatialTree(edgeBox, curve);
                        }
                        ++edgeIndex;
                    }
                    brep.GetFaces(tempFaces);
                    int faceIndex = 0;
                    while (faceIndex < tempFaces.Size)
                    {
                        IwFace face = tempFaces[faceIndex];
                        if (!visited.Contains(face))
                        {
                            double unused;
                            // Trim curves are created before the face is boxed; the six numeric
                            // outputs are discarded.
                            face.CreateTrimCurves(true, null, null, out unused, out unused, out unused, out unused, out unused, out unused);
                            faces.AddUnique(face);
                            visited.Add(face);
                            IwExtent3d faceBox;
                            faceBox = new IwExtent3d();
                            // The box comes from the face that owns the surface, and the surface,
                            // not the face, is stored in the tree.
                            IwSurface surface = face.Surface;
                            (surface.SurfaceOwner as IwFace).CalculateBoundingBox(ref faceBox);
                            surfaceTree.AddToSpatialTree(faceBox, surface);
                        }
                        ++faceIndex;
                    }
                    ++brepIndex;
                }
            }
            // Faces passed directly are already in the faces list from the first pass, so only
            // their tree entries and their unseen edges and vertices are added here. Faces already
            // reached through a brep are skipped entirely.
            if (crFaces != null)
            {
                int faceIndex = 0;
                while (faceIndex < crFaces.Size)
                {
                    IwFace face = crFaces[faceIndex];
                    if (!visited.Contains(face))
                    {
                        visited.Add(face);
                        double unused;
                        face.CreateTrimCurves(true, null, null, out unused, out unused, out unused, out unused, out unused, out unused);
                        IwExtent3d faceBox;
                        faceBox = new IwExtent3d();
                        IwSurface surface = face.Surface;
                        (surface.SurfaceOwner as IwFace).CalculateBoundingBox(ref faceBox);
                        surfaceTree.AddToSpatialTree(faceBox, surface);
                        face.GetEdges(tempEdges);
                        int edgeIndex = 0;
                        while (edgeIndex < tempEdges.Size)
                        {
                            IwEdge edge = tempEdges[edgeIndex];
                            if (!visited.Contains(edge))
                            {
                                edges.AddUnique(edge);
                                visited.Add(edge);
                                IwExtent3d edgeBox = new IwExtent3d();
                                IwCurve curve = edge.Curve;
                                curve.CalculateBoundingBox(edge.Interval, ref edgeBox);
                                curveTree.AddToSpatialTree(edgeBox, curve);
                            }
                            ++edgeIndex;
                        }
                        face.GetVertices(tempVertices);
                        int vertexIndex = 0;
                        while (vertexIndex < tempVertices.Size)
                        {
                            IwVertex vertex = tempVertices[vertexIndex];
                            if (!visited.Contains(vertex))
                            {
                                vertices.AddUnique(vertex);
                                visited.Add(vertex);
                                IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                                vertexTree.AddToSpatialTree(vertexBox, vertex);
                            }
                            ++vertexIndex;
                        }
                    }
                    ++faceIndex;
                }
            }
            // Directly passed edges add their curve and any of their vertices not yet seen; the
            // edges themselves are already in the list.
            if (crEdges != null)
            {
                int edgeIndex = 0;
                while (edgeIndex < crEdges.Size)
                {
                    IwEdge edge = crEdges[edgeIndex];
                    if (!visited.Contains(edge))
                    {
                        visited.Add(edge);
                        IwExtent3d edgeBox;
                        edgeBox = new IwExtent3d();
                        IwCurve curve = edge.Curve;
                        curve.CalculateBoundingBox(edge.Interval, ref edgeBox);
                        curveTree.AddToSpatialTree(edgeBox, curve);
                        edge.GetVertices(tempVertices);
                        int vertexIndex = 0;
                        while (vertexIndex < tempVertices.Size)
                        {
                            IwVertex vertex = tempVertices[vertexIndex];
                            if (!visited.Contains(vertex))
                            {
                                vertices.AddUnique(vertex);
                                visited.Add(vertex);
                                IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                                vertexTree.AddToSpatialTree(vertexBox, vertex);
                            }
                            ++vertexIndex;
                        }
                    }
                    ++edgeIndex;
                }
            }
            // Directly passed vertices go into the tree only, because the list already holds them
            // from the first pass.
            if (crVertices != null)
            {
                int vertexIndex = 0;
                while (vertexIndex < crVertices.Size)
                {
                    IwVertex vertex = crVertices[vertexIndex];
                    if (!visited.Contains(vertex))
                    {
                        visited.Add(vertex);
                        IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                        vertexTree.AddToSpatialTree(vertexBox, vertex);
                    }
                    ++vertexIndex;
                }
            }
        }

        /// <summary>
        /// The trees are null when the constructor returned early, hence the checks.
        /// </summary>
        ~IwShape()
        {
            if (vertexTree != null) vertexTree.Dispose();
            if (curveTree != null) curveTree.Dispose();
            if (surfaceTree != null) surfaceTree.Dispose();
        }

        public IwTree<IwAObject> VertexTree { get { return vertexTree; } }

        public IwTree<IwAObject> CurveTree { get { return curveTree; } }

        public IwTree<IwAObject> SurfaceTree { get { return surfaceTree; } }

        /// <summary>
        /// Appends without a uniqueness check. It inserts into the existing vertex tree without
        /// growing the tree's extent, unlike AddEdge.
        /// </summary>
        public void AddVertex(IwVertex newVertex)
        {
            vertices.Add(newVertex);
            IwExtent3d vertexBox = new IwExtent3d(newVertex.Point);
            vertexTree.AddToSpatialTree(vertexBox, newVertex);
        }

        /// <summary>
        /// Grows the extent to include the new edge, then discards the curve and vertex trees and
        /// rebuilds both from the full edges and vertices lists. The surface tree is untouched.
        /// Every call does a full rebuild, so adding k edges one at a time rebuilds the trees k
        /// times.
        /// </summary>
        public void AddEdge(IwEdge newEdge)
        {
            IwExtent3d totalBox;
            // Starts from the curve tree's current top box; the constructor gave all three trees
            // the same extent.
            totalBox = curveTree.TopNode.m_sBBox;
            IwExtent3d newEdgeBox;
            newEdgeBox = new IwExtent3d();
            newEdge.Curve.CalculateBoundingBox(newEdge.Interval, ref newEdgeBox);
            totalBox.Union(newEdgeBox, ref totalBox);
            // A fresh visited set prevents duplicate insertion only within this rebuild.
            HashSet<IwVertex> visited = new HashSet<IwVertex>();
            IwTArray<IwVertex> edgeVertices = new IwTArray<IwVertex>();
            // Uses Add, not AddUnique, so passing an edge the shape already holds lists it twice
            // and inserts its curve twice.
            edges.Add(newEdge);
            // Both trees are disposed before being replaced; the new ones use the enlarged extent.
            curveTree.Dispose();
            vertexTree.Dispose();
            curveTree = new IwTree<IwAObject>(totalBox);
            // The rebuilt vertex tree holds vertices reachable from edges, then every other vertex
            // in the vertices list, including those added alone or passed without an edge.
            vertexTree = new IwTree<IwAObject>(totalBox);
            int edgeIndex = 0;
            while (edgeIndex < edges.Size)
            {
                IwEdge edge = edges[edgeIndex];
                IwExtent3d edgeBox;
                edgeBox = new IwExtent3d();
                IwCurve curve = edge.Curve;
                curve.CalculateBoundingBox(edge.Interval, ref edgeBox);
                curveTree.AddToSpatialTree(edgeBox, curve);
                edge.GetVertices(edgeVertices);
                int vertexIndex = 0;
                while (vertexIndex < edgeVertices.Size)
                {
                    IwVertex vertex = edgeVertices[vertexIndex];
                    if (!visited.Contains(vertex))
                    {
                        visited.Add(vertex);
                        // Vertices of edges not yet in the list are added to it, so the list can
                        // grow during the rebuild.
                        vertices.AddUnique(vertex);
                        IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                        vertexTree.AddToSpatialTree(vertexBox, vertex);
                    }
                    ++vertexIndex;
                }
                ++edgeIndex;
            }
            int listIndex = 0;
            // vertices.Size is read on every pass, and this loop inserts the vertices that no edge
            // reached.
            while (listIndex < vertices.Size)
            {
                IwVertex vertex = vertices[listIndex];
                if (!visited.Contains(vertex))
                {
                    visited.Add(vertex);
                    IwExtent3d vertexBox = new IwExtent3d(vertex.Point);
                    vertexTree.AddToSpatialTree(vertexBox, vertex);
                }
                ++listIndex;
            }
        }

        public void GetEdges(IwTArray<IwEdge> rEdges)
        {
            // Each Get method clears the caller's array first, so the array ends up holding
            // exactly the shape's list in insertion order.
            rEdges.ReSet();
            rEdges.Append(edges);
        }

        public void GetFaces(IwTArray<IwFace> rFaces)
        {
            rFaces.ReSet();
            rFaces.Append(faces);
        }

        public void GetVertices(IwTArray<IwVertex> rVertices)
        {
            rVertices.ReSet();
            rVertices.Append(vertices);
        }
    }
}
