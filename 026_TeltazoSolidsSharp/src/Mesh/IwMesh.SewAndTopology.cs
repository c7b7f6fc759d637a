using System;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;

using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Mesh
{
    public partial class IwMesh : IwAObject, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// subdividedMesh is expected to have the edges that were passed in by the original mesh.
        /// </summary>
        /// <param name="subdividedMesh"></param>
        public void MoveEdgeStringsToSubdividedMesh(IwMesh subdividedMesh)
        {
            IwMesh original = this;
            IwTArray<IwStringEdge> originalEdges = original.StringEdges;

            // With no string edges there is nothing to carry over, and the subdivided mesh is left
            // untouched.
            if (!(originalEdges != null && originalEdges.Size != 0))
                return;

            // create the grid and move all of the points from the original grid to the new one.
            IwExtent3d mshExt = subdividedMesh.GetOrCalculateBoundingBox(true, false);
            IwVector3d mshExtDiag = mshExt.DiagonalVector;
            double maxSize = mshExtDiag.MaxDimension;
            // The tolerance is relative to the largest extent, so it scales with model size. A box
            // of 1000 units gives 1e-9.
            double ptTol = maxSize * 1.0e-12;
            // The grid gets 500 blocks along the longest axis and proportionally fewer on the
            // others, never fewer than one. For a diagonal of (10, 5, 0.1), maxSize is 10, ptTol
            // is 1e-11 and the blocks are 500, 250 and 5. A flat axis still gets one block.
            int xblocks = (int)Math.Max(1, 500 * mshExtDiag.x / maxSize);
            int yblocks = (int)Math.Max(1, 500 * mshExtDiag.y / maxSize);
            int zblocks = (int)Math.Max(1, 500 * mshExtDiag.z / maxSize);
            // The grid is widened by ten tolerances so that each vertex's tolerance-expanded box,
            // including those on the boundary, still fits inside it.
            mshExt.ExpandAbsolute(ptTol * 10.0);
            var meshMultiGrid = new IwGridMultiLevel(mshExt, xblocks, yblocks, zblocks, 100, 3);
            int numMshPts = subdividedMesh.NumberOfVertices;
            var mshPts = subdividedMesh.VertexPoints.DataArray;
            IwExtent3d extent = new IwExtent3d();
            // add all of the points to the grid
            for (int i = 0; i < numMshPts; i++)
            {
                IwVector3d pt = mshPts[i];
                // The same extent object is reused for every vertex. Each vertex is added as a box
                // of half-width ptTol around it.
                extent.SetMinMax(pt, pt);
                extent.ExpandAbsolute(ptTol);
                meshMultiGrid.AddElement(i, extent);
            }

            // now search the grid for all of the mesh points with respect to the edge (plus tol dist) 

            // initialize some things.
            IwTArray<int> nearInters = new IwTArray<int>();
            IwTArray<double> bxts = new IwTArray<double>();
            IwTArray<int> idxs = new IwTArray<int>();

            // go through the current edges
            foreach (IwStringEdge prvEdge in originalEdges)
            {
                // Edge endpoints come from this mesh's vertices, but the matches are indices into
                // subdividedMesh's vertices.
                IwVector3d staPt = original.VertexPoints[prvEdge.m_startVertex];
                IwVector3d endPt = original.VertexPoints[prvEdge.m_endVertex];
                IwExtent3d edgeExtent = new IwExtent3d(staPt);

                edgeExtent.AddPoint3d(endPt);
                edgeExtent.ExpandAbsolute(ptTol);

                // The box query only narrows the candidates. The exact distance test below decides
                // which ones count.
                meshMultiGrid.GetElementIndicesInBox(edgeExtent, idxs);

                // clear the bounding boxed list
                bxts.ReSet();
                // clear the indices
                nearInters.ReSet();

                // check each index in the grid that is "near" the edge (bouinding box)
                foreach (int i in idxs)
                {
                    // point
                    IwVector3d checkPt = mshPts[i];
                    double distAtoB;
                    double bxt;
                    // get the bxt of the checkPt with respect to the Edge.  If the distance from the edge at the bxt is < tol, add it.
                    IwGeometryUtilities.SegmentPointDistance(staPt, endPt, checkPt, out distAtoB, out bxt);

                    // Only vertices within ptTol of the segment are kept. bxt is their parameter
                    // along the segment from staPt to endPt.
                    if (distAtoB < ptTol) // if at bxt, add it to the list
                    {
                        // insert it to the index list (assume it comes from edge straignt off as this will 
                        // always be faster than sorting.
                        int insertIdx = (-1);
                        // This is an insertion sort that keeps bxts ascending and nearInters
                        // parallel to it. The comparison is strict, so equal parameters keep their
                        // arrival order.
                        for (int j = 0; j < bxts.Size; j++)
                        {
                            if (bxt < bxts[j])
                            {
                                insertIdx = j;
                                break;
                            }
                        }

                        // No larger parameter was found, so the point goes at the end.
                        if (insertIdx == (-1))
                        {
                            bxts.Add(bxt);
                            nearInters.Add(i);
                        }
                        else
                        {
                            // Both arrays are inserted at the same position so that nearInters[k]
                            // still belongs to bxts[k].
                            bxts.InsertAt(insertIdx, bxt);
                            nearInters.InsertAt(insertIdx, i);
                        }
                    }
                }

                // now, if we have 2 or more points, make the string(s) of edges
                if (bxts.Size > 1)
                {
                    // Each pair of neighbours in parameter order gives one string edge on the
                    // subdivided mesh. Points at sorted parameters 0, 0.5 and 1 give two edges.
                    // Zero or one match gives none.
                    for (int i = 1; i < bxts.Size; i++)
                    {
                        new IwStringEdge(subdividedMesh, prvEdge.m_edgeType, nearInters[i - 1], nearInters[i]);
                    }
                }
            }
        }
        public void MergeMesh(IwMesh mergingMesh, bool sewResults)
        {
            // need to clear out m_faceStarts so things stay in sync.
            if (m_faceVertexStarts != null)
            {
                // The cached face start offsets no longer match once faces are appended. Dropping
                // them lets them be rebuilt from the new counts.
                m_faceVertexStarts.Dispose();
                m_faceVertexStarts = null;
            }

            //
            // vertex start position so that we can attach the indices there on this
            //
            int thisVertexStart = VertexPoints.Size;

            //
            // face info
            //
            int cnt = mergingMesh.FaceVertexCounts.Size;
            // Counts, flags and material IDs are appended together so the per-face arrays stay the
            // same length and in the same order.
            for (int i = 0; i < cnt; i++)
            {
                FaceVertexCounts.Add(mergingMesh.FaceVertexCounts[i]);
                FaceBitFlags.Add(mergingMesh.FaceBitFlags[i]);
                FaceMaterialIDs.Add(mergingMesh.FaceMaterialIDs[i]);
            }

            //
            // add on vertex point info
            //
            int retSze = VertexPoints.Append(mergingMesh.VertexPoints);

            //
            // face indicies for vertices
            //
            cnt = mergingMesh.FaceVertexIndicies.Size;
            for (int i = 0; i < cnt; i++)
            {
                // This uses the offset taken before the vertex append, so the shifted indices
                // point into the merged vertices.
                m_faceVertexIndicies.Add(mergingMesh.m_faceVertexIndicies[i] + thisVertexStart);
            }

            //
            // normal vectors
            //
            if (m_normalVectors != null && m_normalVectors.Size > 0 && mergingMesh.m_normalVectors != null && mergingMesh.m_normalVectors.Size > 0)
            {
                // Normal indices are shifted by the old normal count, in the same way as vertex
                // indices.
                int currentNormalVectorLocationSize = m_normalVectors.Size;
                int normalVectorLocStart = m_normalVectors.Append(mergingMesh.m_normalVectors);
                cnt = mergingMesh.FaceNormalIndicies.Size;
                for (int i = 0; i < cnt; i++)
                {
                    m_faceNormalIndicies.Add(mergingMesh.m_faceNormalIndicies[i] + currentNormalVectorLocationSize);
                }
            }
            else
            {
                // assume we need to create normals.
                ComputeNormals(20.0);
            }

            //
            // texture coord vectors (optional, ignore if null)
            //
            if (m_textureCoordinates != null && m_textureCoordinates.Size > 0 && mergingMesh.m_textureCoordinates != null && mergingMesh.m_textureCoordinates.Size > 0)
            {
                // Texture indices are shifted by the old coordinate count.
                int currentTextureVectorLocationSize = m_textureCoordinates.Size;
                int textureVectorLocStart = m_textureCoordinates.Append(mergingMesh.m_textureCoordinates);
                cnt = mergingMesh.FaceTextureIndicies.Size;
                for (int i = 0; i < cnt; i++)
                {
                    m_faceTextureIndices.Add(mergingMesh.m_faceTextureIndices[i] + currentTextureVectorLocationSize);
                }
            }
            else
            {
                // If either side lacks texture data, all of it is dropped, including this mesh's
                // own.
                m_textureCoordinates?.ReSet();
                m_faceTextureIndices?.ReSet();
            }

            //
            // Smoothing Groups
            //
            if (m_faceSmoothingGroups != null && m_faceSmoothingGroups.Size > 0 && mergingMesh.m_faceSmoothingGroups != null && mergingMesh.m_faceSmoothingGroups.Size > 0)
            {
                int retVal = m_faceSmoothingGroups.Append(mergingMesh.m_faceSmoothingGroups);
            }
            else
            {
                // if this smoothing group list doesn't exist.
                m_faceSmoothingGroups.ReSet();
            }

            if (sewResults)
            {
                // calculate bounding box
                IwExtent3d composite = GetOrCalculateBoundingBox(true, false);
                // bounding box diagonal length
                double dotSquaredLength = composite.DiagonalVector.Length();
                // tolerance
                double sewTol = dotSquaredLength * 1.0e-12;

                // Sew is what joins coincident vertices across the two merged parts.
                Sew(sewTol);
            }
        }

        public IwTree<int> CreateVertexTree()
        {
            IwExtent3d composite = GetOrCalculateBoundingBox(true, false);
            // makes things faster
            composite.ExpandRelative(1.0e-4);
            IwTree<int> tree = new IwTree<int>(composite);
            for (int i = 0; i < m_vertexPoints.Size; i++)
            {
                // Each vertex is stored as a zero-size box at its position, and its value is the
                // vertex index.
                IwExtent3d extent = new IwExtent3d(m_vertexPoints[i]);
                tree.AddToSpatialTree(extent, i);
            }
            return tree;
        }

        public void CollapseMeshVerticesToThroughPoints(IwTArray<IwVector3d> throughPoints, IwTArray<IwVector3d> throughVectors,
            double collapseDistance, out IwTArray<int> collapsedVertices, out IwTArray<IwVector3d> collapsedVectors)
        {

            collapsedVertices = new IwTArray<int>();
            collapsedVectors = new IwTArray<IwVector3d>();
            // The tree holds the positions from before any snapping. Moved vertices keep their old
            // tree boxes.
            IwTree<int> tree = CreateVertexTree();
            IwTArray<int> vertexIdxsFound = new IwTArray<int>();
            // A vertex is snapped only by the first through point, in array order, that reaches
            // it. Later through points skip it.
            HashSet<int> usedIndices = new HashSet<int>();


            for (int i = 0; i < throughPoints.Size; i++)
            {
                IwVector3d pt = throughPoints[i];
                // throughVectors is indexed in parallel with throughPoints, so it needs at least
                // as many entries.
                IwVector3d vctr = throughVectors[i];
                FindVerticesWithinDistanceOfPoint(pt, collapseDistance, tree, vertexIdxsFound);
                foreach (int idx in vertexIdxsFound)
                {
                    if (!usedIndices.Contains(idx))
                    {
                        usedIndices.Add(idx);
                        // The vertex is moved onto the through point. collapsedVertices and
                        // collapsedVectors grow in step, one entry per moved vertex.
                        VertexPoints[idx] = pt;
                        collapsedVertices.Add(idx);
                        collapsedVectors.Add(vctr);
                    }
                }
            }
        }

        public void FindVerticesWithinDistanceOfPoint(IwVector3d pnt, double radiusOfSearch, IwTree<int> vertexTree, IwTArray<int> verticesFound)
        {
            // Results replace, and do not add to, any earlier contents of verticesFound.
            verticesFound.ReSet();

            IwExtent3d searchExtent = new IwExtent3d(pnt);
            // A cube of half-width radiusOfSearch prefilters the candidates. The strict distance
            // check then trims them to the sphere.
            searchExtent.ExpandAbsolute(radiusOfSearch);
            IwTArray<IwBoxedNode<int>> objectList = new IwTArray<IwBoxedNode<int>>();
            vertexTree.GetObjectListInBox(searchExtent, objectList);
            foreach (var boxedNode in objectList)
            {
                int idx = boxedNode.m_pObject;
                IwVector3d meshPt = m_vertexPoints[idx];
                if (meshPt.DistanceBetween(pnt) < radiusOfSearch)
                {
                    verticesFound.Add(idx);
                }
            }
        }

        public void Sew(double tolerance)
        {
            // Add all points to a tree
            // go through all m_vertexPoints and determine index locations by added the point to the tree.  Use tree.ObjectList to determine closeness.
            // create a list of points that are not redundant.  Keep track of the index to replace. (indexer)
            // create a new point list
            // assign m_vertexPoints = to newPointList
            // go through m_faceVertexIndicies and reassign them with indexer.

            IwTArray<int> indexer = new IwTArray<int>(m_vertexPoints.Size, m_vertexPoints.Size);

            IwExtent3d structExtent = GetOrCalculateBoundingBox(true, false);
            structExtent.ExpandRelative(1.0e-4); // makes things faster
            IwTree<int> tree = new IwTree<int>(structExtent);
            IwTArray<IwVector3d> newPointList = new IwTArray<IwVector3d>();
            IwTArray<IwBoxedNode<int>> objectList = new IwTArray<IwBoxedNode<int>>();

            for (int i = 0; i < m_vertexPoints.Size; i++)
            {
                IwExtent3d extent = new IwExtent3d(m_vertexPoints[i]);
                // Each point is queried as a zero-size box. Only kept points are in the tree,
                // stored with boxes grown by the tolerance, so a hit means the point lies within
                // tolerance on every axis of a kept point.
                tree.GetObjectListInBox(extent, objectList);

                int idx = (-1);
                // The first hit wins. When tolerance boxes overlap, which kept point a vertex
                // joins depends on the tree's order.
                foreach (var boxedNode in objectList)
                {
                    idx = boxedNode.m_pObject;
                    break;
                }

                if (idx >= 0) // we found an index from the tree
                {
                    indexer[i] = idx;
                }
                else // we didn't find an index
                {
                    // No kept point is near, so this point becomes the next welded vertex. Its
                    // index is the new list's current size.
                    int nIdx = newPointList.Size; // point to the next pt
                    indexer[i] = nIdx; // point to the next pt 
                    newPointList.Add(m_vertexPoints[i]); // add the point to the tree
                    extent.ExpandAbsolute(tolerance);
                    tree.AddToSpatialTree(extent, nIdx);
                }
            }

            // The vertices are replaced only after the whole mapping is built, because the loop
            // reads from m_vertexPoints.
            m_vertexPoints.ReSet();
            int retSze = m_vertexPoints.Append(newPointList);
            m_vertexPoints.SetSizeExact(m_vertexPoints.Size);

            for (int i = 0; i < m_faceVertexIndicies.Size; i++)
            {
                // Face indices are remapped through indexer. With points A, B and A' where A' is
                // within tolerance of A, the indexer is [0, 1, 0].
                m_faceVertexIndicies[i] = indexer[m_faceVertexIndicies[i]];
            }

            // Welding changes connectivity, so normals are rebuilt.
            ComputeNormals(20.0);
        }

        public IwTArray<IwTArray<int>> GetElements()
        {
            IwTArray<IwTArray<int>> rets = new IwTArray<IwTArray<int>>();
            // notExposed holds faces already placed in a group, so that each face belongs to
            // exactly one returned group.
            HashSet<int> notExposed = new HashSet<int>();

            for (int faceIndex = 0; faceIndex < NumberOfFaces; faceIndex++)
            {
                if (!notExposed.Contains(faceIndex))
                {
                    IwMeshFace mfStart = new IwMeshFace(this, faceIndex);
                    var arr = new IwTArray<IwMeshFace>();
                    arr.Add(mfStart);
                    // The very large ring count lets the ring growth run until the whole connected
                    // set of faces is reached.
                    var retArr = IwMeshFace.GetSurroundingFaceRings(arr, 99999999);
                    if (retArr != null && retArr.Size > 0)
                    {
                        IwTArray<int> rings = new IwTArray<int>();
                        foreach (var mf in retArr)
                        {
                            rings.Add(mf.Index);
                            notExposed.Add(mf.Index);
                        }
                        rets.Add(rings);
                    }
                    retArr.Dispose();
                }
            }
            return rets;
        }

        public void CleanupEdgeTopology()
        {
            // need to delete any edge topology if it exists.
            if (m_meshEdges != null)
                m_meshEdges.Dispose();
            // Each array is disposed before the field is nulled, so a later CreateEdgeTopology
            // rebuilds from scratch.
            if (m_vertexEdgeHead != null)
                m_vertexEdgeHead.Dispose();
            if (m_faceEdgeHead != null)
                m_faceEdgeHead.Dispose();

            m_meshEdges = null;
            m_vertexEdgeHead = null;
            m_faceEdgeHead = null;
        }
        /// <summary>
        /// Builds half-edges: one per face side, each linked counter-clockwise within its face and
        /// into a singly linked list per start vertex. Sides shared by faces are paired radially.
        /// </summary>
        public void CreateEdgeTopology()
        {
            // need to clean up this object and make sure it doesn't exist already
            if (m_vertexEdgeHead != null)
                return;

            // Topology that exists is kept as is. Callers must clean it up after changing faces or
            // vertices.
            CleanupEdgeTopology();

            int nFaces = m_faceVertexCounts.Size;

            m_meshEdges = new IwTArray<IwMeshEdge>();

            // intialize the vertex heads for the edges
            m_vertexEdgeHead = new IwTArray<int>();
            m_vertexEdgeHead.SetSize(m_vertexPoints.Size);
            for (int i = 0; i < m_vertexEdgeHead.Size; i++)
            {
                // -1 marks the end of each vertex's edge list.
                m_vertexEdgeHead[i] = -1;
            }

            // intitialize the face heads for the edges
            m_faceEdgeHead = new IwTArray<int>();
            m_faceEdgeHead.SetSize(nFaces);

            // avoid function call overhead by using the data array directly
            var faceEdgeHeadArray = m_faceEdgeHead.DataArray;

            // avoid repeated declarations in the loop.  
            IwTArray<int> nodeArray = new IwTArray<int>();// keep outside of loop so that memory doesn't need to be repeated.
            for (int faceIdx = 0; faceIdx < nFaces; faceIdx++)
            {
                // get the vertices in order for this face.  Notice that the array will be a copy by reference,
                // so we are done using the memory location for this operation when we don't need this copy.
                GetVertexIndicesOfFaceIndex(faceIdx, nodeArray);
                // Edge indices for this face start at the current edge count, which becomes the
                // target of the closing edge's link.
                int headEdgeIdx = m_meshEdges.Size; // head edge is always at the current size
                // complete the loop
                nodeArray.Add(nodeArray.FirstElement);

                // avoid repeated function call expenses by going straight to the data array
                int nSze = nodeArray.Size;
                var nodeList = nodeArray.DataArray; 

                // store this edge as the head edge for this face.
                faceEdgeHeadArray[faceIdx] = m_meshEdges.Size;

                // go through each element in the nodelist
                // alwayse be ignoring the starting node and building edge information.
                // edges are always built from startvert(enodeList[i-1]) to endvert(nodeList[i])
                for (int i = 1; i < nSze; i++) // assume the last one is the head edge
                {
                    // get a symetric edge index (need to tie back in the end)
                    int currentEdgeIdx = m_meshEdges.Size; // the edges will always be added to the end.
                    // Edges of one face are consecutive, so the next counter-clockwise edge is
                    // simply the next index.
                    int nextEdgeIdx = currentEdgeIdx+1; // symetric indices are always one from each other (on purpose)
                    if (i == nSze - 1) // we need the last edge to loop
                        nextEdgeIdx = headEdgeIdx; // if this is the last edge, the loop reverts to the start edge
                    // The new edge is pushed onto the front of its start vertex's list, linking to
                    // the previous head.
                    IwMeshEdge newEdge = new IwMeshEdge(this, currentEdgeIdx, faceIdx, nextEdgeIdx, nodeList[i - 1], nodeList[i], m_vertexEdgeHead[nodeList[i-1]]);
                    m_meshEdges.Add(newEdge);
                    // previous edge that connected at this vertex needs to be updated.
                    m_vertexEdgeHead[nodeList[i-1]] = currentEdgeIdx;

                    // need to flag any duplicate edges as non-manifold or change their radial index if new edge is the last duplicate
                    int duplEdgeIdx = (-1);
                    // The twin of start→end is an existing edge end→start, so the search begins at
                    // this edge's end vertex.
                    if (HasEdgeOfVertices(nodeList[i], nodeList[i-1], out duplEdgeIdx))
                    {
                        // if the other edge is nonmanifold, set this one to nonmanifold and dont assign the radial edge index
                        IwMeshEdge otherEdge = m_meshEdges[duplEdgeIdx];
                        // Once any edge on a side is non-manifold, every later edge on that side
                        // is non-manifold too.
                        if (otherEdge.nonManifold)
                        {
                            newEdge.nonManifold = true;
                            newEdge.radialEdgeIndex = -1;
                        }
                        else if (otherEdge.IsLamina()) // if the other edge is a lamina edge, then the radial edge is the found edge.
                        {
                            newEdge.radialEdgeIndex = duplEdgeIdx;
                            otherEdge.radialEdgeIndex = currentEdgeIdx;
                            m_meshEdges[duplEdgeIdx] = otherEdge; // update the mesh edge
                        }
                        else // set the radial edge to the radial edge of the other edge, clear the radial index of 
                            // the other edge and mark them nonmanifold
                        {
                            IwMeshEdge radialEdge = m_meshEdges[otherEdge.radialEdgeIndex];
                            radialEdge.nonManifold = true;
                            radialEdge.radialEdgeIndex = -1;
                            m_meshEdges[otherEdge.radialEdgeIndex] = radialEdge;

                            otherEdge.nonManifold = true;
                            otherEdge.radialEdgeIndex = -1;
                            m_meshEdges[duplEdgeIdx] = otherEdge;

                            newEdge.nonManifold = true;
                            newEdge.radialEdgeIndex = -1;
                        }
                        // The edges are written back as values, so the updated copy must be stored
                        // back into the array.
                        m_meshEdges[currentEdgeIdx] = newEdge; // update the new mesh edge
                    }
                }
            }
        }

        public bool HasEdgeOfVertices(int vertIndexStart, int vertexIndexEnd, out int edgeIndex)
        {
            edgeIndex = (-1);
            // This needs edge topology to exist. It returns the first edge in the vertex's list
            // that goes from vertIndexStart to vertexIndexEnd.
            int edgeIdx = m_vertexEdgeHead[vertIndexStart];
            while (edgeIdx != -1)
            {
                IwMeshEdge edge = m_meshEdges[edgeIdx];
                if (edge.endVertex == vertexIndexEnd)
                {
                    edgeIndex = edgeIdx;
                    return true;
                }
                edgeIdx = edge.nextEdgeAtVertex;
            }

            return false;
        }

        public void GetAdjacentVertexIndices(int vertexIndex, IwTArray<int> adjVertices)
        {
            adjVertices.ReSet();

            IwTArray<int> edgeIndices = new IwTArray<int>();
            GetEdgeIndicesOfVertexIndex(vertexIndex, edgeIndices);

            int start = 0;
            for (int i = 0; i < edgeIndices.Size; i++)
            {
                // find the index of the first edge - this is the start of the ring.
                IwMeshEdge edge = m_meshEdges[edgeIndices[i]];

                // now gather the end pts
                // if this is a boundary edge, then we want the start pnt of the first edge
                int faceEdgeCount = FaceVertexCounts[edge.faceIndex];
               
                IwMeshEdge workingEdge = edge;
                // Stepping faceEdgeCount-1 times counter-clockwise reaches the edge of the same
                // face that ends at this vertex.
                for (int j = 0; j < faceEdgeCount-1; j++)
                {
                    workingEdge = m_meshEdges[workingEdge.ccwEdgeIndex];
                }

                // If that incoming edge is a boundary edge, its start vertex would otherwise be
                // missed, so it is added. Its position is remembered.
                if (workingEdge.IsLamina())
                {
                    start = adjVertices.Size;
                    adjVertices.Add(workingEdge.startVertex);
                }

                // now just add each end vertex
                adjVertices.Add(edge.endVertex);
            }

            // rotate the array to move the lamina edge point to the front
            if (start > 0)
            {
                // Rotating puts the boundary neighbour first, so an open fan starts at the
                // boundary.
                adjVertices.RotateArray(start);
            }
        }

        public void GetEdgeIndicesOfVertexIndex(int vertIndex, IwTArray<int> edges)
        {
            // this will always generate edge topology if it doesn't exist
            CreateEdgeTopology();

            // run through all of the edges attached to this vertex cycle.
            edges.ReSet();

            // get the head
            int thisHeadIdx = m_vertexEdgeHead[vertIndex];
            // The walk lists every edge whose start is this vertex, newest first.
            while (thisHeadIdx != -1)
            {
                edges.Add(thisHeadIdx);
                thisHeadIdx = m_meshEdges[thisHeadIdx].nextEdgeAtVertex;
            }
        }

        public IwTArray<IwVector3d> CreateAllFaceNormals()
        {
            // we need to add or calculate the faceStarts array
            CleanupFaceVertexStarts();
            // The face start offsets are rebuilt first, so every face normal reads current
            // offsets.
            SetupFaceVertexStarts();

            // go through all of the faces and calculate their normals
            int nFaces = FaceVertexCounts.Size;
            IwTArray<IwVector3d> faceNormals = new IwTArray<IwVector3d>();
            faceNormals.SetSize(nFaces);

            int numProcs = System.Environment.ProcessorCount;
            // The chunk size is the face count divided by the processor count, at least one. 1000
            // faces on 8 processors give ranges of 125. Each index is written by exactly one
            // range.
            var rangePartitioner = Partitioner.Create(0, nFaces, Math.Max(1, nFaces / numProcs));

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    faceNormals[i] = ComputeFaceNormal(i);
            });

            return faceNormals;
        }

        public void ConsolidateToOneToOneNormals()
        {
            // go through all of the vertices and collect a normal.
            IwTArray<IwVector3d> vertexNormals = new IwTArray<IwVector3d>();
            vertexNormals.SetSize(VertexPoints.Size);

            IwTArray<int> fvi = new IwTArray<int>();
            IwTArray<int> vni = new IwTArray<int>();
            IwTArray<IwVector3d> fni = new IwTArray<IwVector3d>();
            for (int fi = 0; fi < NumberOfFaces; fi++) // face i
            {
                GetVertexIndicesOfFaceIndex(fi, fvi);
                GetFaceNormalsAndIndices(fi, fni, vni);
                for (int j = 0; j < fvi.Size; j++) // vertex j in face i
                {
                    var vn = fni[j];
                    int vi = fvi[j];
                    // Corner normals are summed per vertex without weighting, then normalized
                    // below.
                    var nn = vn + vertexNormals[vi];
                    vertexNormals[vi] = nn;
                }
            }

            for (int vi = 0; vi < vertexNormals.Size; vi++)
            {
                var vn = vertexNormals[vi];
                // A zero sum falls back to +Z. A length under 1e-12 is scaled by 1e6 before a
                // second check, then normalized.
                if (vn.Length() == 0)
                    vn = IwVector3d.UnitZ;
                else if (vn.LengthSquared() < 1.0e-24)
                    vn *= 1.0e6;

                if (vn.LengthSquared() < 1.0e-24)
                    vn = IwVector3d.UnitZ;
                else
                    vn.Unitize();

                vertexNormals[vi] = vn;
            }

            m_normalVectors.Dispose();
            m_normalVectors = vertexNormals;

            m_faceNormalIndicies.Dispose();
            // With one normal per vertex, each corner's normal index equals its vertex index.
            m_faceNormalIndicies = new IwTArray<int>(m_faceVertexIndicies);
        }

        public void CreateOneToOneNormalPointMapping()
        {
            // need vertex connectivity
            // go thru each face to get the approx normals
            if (OneToOneNormals)
                return;

            bool madeTopo = false;
            // Topology is built only if absent and, in that case, freed afterwards, so the
            // caller's topology state is left as it was.
            if (m_vertexEdgeHead == null)
            {
                madeTopo = true;
                CreateEdgeTopology();
            }
            IwTArray<IwVector3d> faceNormals = CreateAllFaceNormals();
            NormalVectors.SetSize(VertexPoints.Size);

            
            int nPntSze = VertexPoints.Size;
            int numProcs = System.Environment.ProcessorCount;
            // Each vertex is handled by one range, so every NormalVectors slot is written once.
            var rangePartitioner = Partitioner.Create(0, nPntSze, Math.Max(1, nPntSze / numProcs));

            Parallel.ForEach(rangePartitioner, (range, loopState) =>
            {
                for (int vi = range.Item1; vi < range.Item2; vi++) // foreach vertex get the faces
                {
                    IwTArray<IwVector3d> contributingNormals = new IwTArray<IwVector3d>();
                    IwTArray<int> faceIndices = new IwTArray<int>();
                    GetFaceIndicesOfVertexIndex(vi, faceIndices);
                    foreach (int fi in faceIndices)
                        contributingNormals.Add(faceNormals[fi]);
                    // Face normals at the vertex are averaged, leaving out those more than 80
                    // degrees from the plain average.
                    NormalVectors[vi] = GetAverageIwVector3dNormalOfNormals(contributingNormals, 80);
                }
            });


            // a given face will point the normal index to the vertex index because it is now by definition one-to-one
            m_faceNormalIndicies = new IwTArray<int>();
            // The normal indices are copied from the vertex indices, so normal i belongs to vertex
            // i.
            int szeAdded = m_faceNormalIndicies.Append(m_faceVertexIndicies);
            m_oneToOneNormals = true;
            if (madeTopo)
                CleanupEdgeTopology();
        }

        public void CreateManyToOneFlatNormals()
        {
            m_oneToOneNormals = false;
            var faceNormals = CreateAllFaceNormals(); // geometry approx normals
            m_normalVectors = faceNormals;
            // Every corner of face i points to normal i, the flat face normal.
            m_faceNormalIndicies = new IwTArray<int>();

            IwTArray<int> vertices = new IwTArray<int>();
            for (int i = 0; i < NumberOfFaces; i++) // for each face
            {
                GetVertexIndicesOfFaceIndex(i, vertices);
                for (int j = 0, max = vertices.Size; j < max; j++) // each index of each face
                {
                    // the normal index for this face is the face index.
                    m_faceNormalIndicies.Add(i);
                }
            }
        }

        public void GetEdgeIndicesOfFaceIndex(int faceIndex, IwTArray<int> edges)
        {
            // this will always generate edge topology if it doesn't exist
            CreateEdgeTopology();

            // avoid function call overhead by using the data array directly
            var meshEdgeArray = m_meshEdges.DataArray;

            // continues the cycle based on the starting index.
            edges.ReSet();
            // The output is sized to the face's vertex count. The walk stops when the cycle
            // returns to the head or reaches -1.
            int faceVertCnt = FaceVertexCounts[faceIndex];
            edges.SetSize(faceVertCnt);
            int[] edgeArray = edges.DataArray;

            // get the head
            int thisHeadIdx = m_faceEdgeHead[faceIndex];
            int cycleHeadIdx = thisHeadIdx;

            int faceIdx = 0;
            while(thisHeadIdx != -1)
            {
                edgeArray[faceIdx++] = thisHeadIdx;
                thisHeadIdx = meshEdgeArray[thisHeadIdx].ccwEdgeIndex;
                if (thisHeadIdx == cycleHeadIdx)
                    break;
            }
        }

        public void GetFaceIndicesOfVertexIndex(int vertIndex, IwTArray<int> faceIndices)
        {
            GetEdgeIndicesOfVertexIndex(vertIndex, faceIndices);

            // now get the face from each edge
            for (int i = 0; i < faceIndices.Size; i++)
            {
                // The edge index list is reused in place and replaced by face indices. A face
                // appears once for each of its edges that start at this vertex.
                IwMeshEdge eg = m_meshEdges[faceIndices[i]];
                faceIndices[i] = eg.faceIndex;
            }
        }

        public bool AddToMesh(IwTArray<IwPolyFace> pFaces)
        {
            // Edits are bracketed by pre- and post-edit notifications.
            Notify(IwNotifyOperation.PreEditNotification, null, null);
            // make a collection of all unique vertices making up the faces
            HashSet<IwPolyVertex> polyVertexHashSet = new HashSet<IwPolyVertex>();
            IwTArray<IwPolyVertex> faceVertexArray = new IwTArray<IwPolyVertex>();
            Dictionary<IwPolyVertex, int> polyDictionary = new Dictionary<IwPolyVertex, int>();
            foreach (IwPolyFace pf in pFaces)
            {
                pf.GetPolyVertices(faceVertexArray);
                foreach (var pv in faceVertexArray)
                {
                    // Poly vertices are deduplicated by the hash set's equality, so a vertex
                    // shared by several faces is added only once.
                    if (!polyVertexHashSet.Contains(pv))
                    {
                        polyDictionary.Add(pv, m_vertexPoints.Size);
                        m_vertexPoints.Add(pv.Point);
                        bool added = polyVertexHashSet.Add(pv);
                    }
                }
            }

            // add faces
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            int nFaceStarts = m_faceVertexCounts.Size;
            int nFaceIndStarts = m_faceVertexIndicies.Size;
            foreach (IwPolyFace pf in pFaces)
            {
                pf.GetPolyEdges(edgeArray);
                m_faceVertexCounts.Add(edgeArray.Size);
                m_faceBitFlags.Add(ListNodeBitFlags.NoBits);
                m_faceMaterialIDs.Add(0);
                foreach (IwPolyEdge edge in edgeArray)
                {
                    // Each edge contributes its start vertex, so the face's corners follow its
                    // edge order.
                    m_faceVertexIndicies.Add(polyDictionary[edge.StartVertex]);
                }
            }
            var faceStarts = FaceVertexStarts;
            int nFinalFaceCnt = m_faceVertexCounts.Size;
            if (nFinalFaceCnt > nFaceStarts && m_faceVertexStarts != null)
            {
                m_faceVertexStarts.Add(nFaceIndStarts);
                for (int i = nFaceStarts; i < nFinalFaceCnt - 1; i++)
                {
                    int nFaceVertCnt = m_faceVertexCounts[i];
                    nFaceIndStarts += nFaceVertCnt;
                    m_faceVertexStarts.Add(nFaceIndStarts);
                }
            }

            // New faces make any old topology stale, and normals must cover them as well.
            CleanupEdgeTopology();
            ComputeNormals(20.0);
            Notify(IwNotifyOperation.PostEditNotification, null, null);
            return true;
        }
    }
}
