/*
 * Builds a voxel-style occupancy tree over a fixed box and uses it to sort the cells around a mesh
 * into outside and boundary cells. The constructor makes the root node. InputMeshFacesIntoOccTree
 * breaks every face into triangles no larger than about half a leaf and files each piece's
 * tolerance-padded box into the tree. InitalOutsideMark then resets every node's classification,
 * floods OutsideObject inward from a corner of the root box, turns more edge cells outside, and
 * marks the boundary. The two FixNonManifold passes then repeat until no boundary cell conflicts
 * with a neighbour. Each step works on the shared m_classification and m_boundarySides fields of
 * the nodes.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsApplications
{
    public class IwOccTree
    {
        /// <summary>
        /// Root of the tree; every walk, search and classification starts here, and the constructor
        /// replaces this initial null.
        /// </summary>
        public IwOccTreeNode m_topNode = null;
        /// <summary>
        /// Maximum depth of the tree, which also sets the leaf size; with 5, the root diagonal is
        /// halved five times, so a leaf is 1/32 of the root diagonal.
        /// </summary>
        public int m_numberSubdivisions = 5;

        /// <summary>
        /// Each pass takes boundary nodes with at least two boundary sides and, across each edge
        /// shared by two such sides, compares the cell with the boundary neighbour there. The cell
        /// with more boundary sides is turned outside; on a tie the current cell is turned outside.
        /// Passes repeat by recursion until one marks nothing.
        /// </summary>
        public void FixNonManifoldEdgeNodes(int level)
        {
            // Recomputed on each pass so that cells turned outside by the previous pass are no
            // longer treated as boundary.
            IwTArray<IwOccTreeNode> boundaryNodes = FindBoundaryNodes(level);
            // Local flag so the warning below is raised at most once per pass, and only when a
            // comparison actually happens.
            var b = 0;
            // Cells chosen this pass; they are skipped both as candidates and as neighbours so
            // that no cell is judged twice.
            HashSet<IwOccTreeNode> outsideNodesBecauseThereNonManifold = new HashSet<IwOccTreeNode>();
            IwTArray<IwOccTreeEdgeType> responsiblePlanes = new IwTArray<IwOccTreeEdgeType>();
            foreach (IwOccTreeNode node in boundaryNodes)
            {
                if (outsideNodesBecauseThereNonManifold.Contains(node))
                {
                    continue;
                }
                var n0 = 0;
                // Counts how many of the six faces are flagged as boundary; a cell flagged on MinX
                // and MinY gives n0 = 2.
                for (int i = 0; i < 6; i++)
                {
                    if (node.m_boundarySides[i])
                    {
                        n0++;
                    }
                }
                // At least two boundary faces are needed for two of them to meet along an edge.
                if (n0 > 1)
                {
                    node.GetEdgesFromBoundarySides(responsiblePlanes);
                    foreach (IwOccTreeEdgeType subTree in responsiblePlanes)
                    {
                        IwOccTreeNode adjacentNode = node.GetAdjacentNodeOfEdge(subTree, level);
                        if (outsideNodesBecauseThereNonManifold.Contains(adjacentNode))
                        {
                            continue;
                        }
                        // Only boundary neighbours can share the non-manifold edge, so any other
                        // class is ignored.
                        if (!(adjacentNode.m_classification == IwOccTreeNodeClassification.Boundary))
                        {
                            continue;
                        }
                        // Guards the indexing below; the array is nulled on cells turned outside.
                        if (adjacentNode.m_boundarySides == null)
                        {
                            continue;
                        }
                        var n1 = 0;
                        for (int i = 0; i < 6; i++)
                        {
                            if (adjacentNode.m_boundarySides[i])
                            {
                                n1++;
                            }
                        }
                        if (b == 0)
                        {
                            b++;
                            IwAssert.Message("FIX NON_MANIFOLD EDGE IS NOT SUPPORTED!");
                        }
                        // Example: n0 = 2 and n1 = 3 marks the neighbour, and the scan goes on to
                        // the next edge. n1 = 2 ties and marks this cell, and the break stops the
                        // scan because the cell itself is leaving.
                        if (n1 > n0)
                        {
                            outsideNodesBecauseThereNonManifold.Add(adjacentNode);
                        }
                        else
                        {
                            outsideNodesBecauseThereNonManifold.Add(node);
                            break;
                        }
                    }
                }
            }
            // Only a pass that marked something recurses, so the loop ends on the first pass that
            // finds no conflict.
            if (outsideNodesBecauseThereNonManifold.Count > 0)
            {
                foreach (IwOccTreeNode markNode in outsideNodesBecauseThereNonManifold)
                {
                    // Clearing the sides makes later passes skip this cell at the null check.
                    markNode.m_boundarySides = null;
                    markNode.m_classification = IwOccTreeNodeClassification.OutsideObject;
                }
                FixNonManifoldEdgeNodes(level);
            }
        }

        /// <summary>
        /// Same scheme as the edge pass, but it needs three boundary faces meeting at a corner and
        /// looks at the neighbour across that vertex.
        /// </summary>
        public void FixNonManifoldVertexNodes(int level)
        {
            IwTArray<IwOccTreeNode> boundaryNodes = FindBoundaryNodes(level);
            var b = 0;
            HashSet<IwOccTreeNode> outsideNodesBecauseThereNonManifold = new HashSet<IwOccTreeNode>();
            IwTArray<IwOccTreeVertexType> responsiblePlanes = new IwTArray<IwOccTreeVertexType>();
            foreach (IwOccTreeNode node in boundaryNodes)
            {
                if (outsideNodesBecauseThereNonManifold.Contains(node))
                {
                    continue;
                }
                var n0 = 0;
                for (int i = 0; i < 6; i++)
                {
                    if (node.m_boundarySides[i])
                    {
                        n0++;
                    }
                }
                // Three boundary faces, for example MinX, MinY and MinZ, are the fewest that can
                // share one corner vertex.
                if (n0 > 2)
                {
                    node.GetVerticesFromBoundarySides(responsiblePlanes);
                    foreach (IwOccTreeVertexType subTree in responsiblePlanes)
                    {
                        IwOccTreeNode adjacentNode = node.GetAdjacentNodeOfVertex(subTree);
                        if (outsideNodesBecauseThereNonManifold.Contains(adjacentNode))
                        {
                            continue;
                        }
                        if (!(adjacentNode.m_classification == IwOccTreeNodeClassification.Boundary))
                        {
                            continue;
                        }
                        if (adjacentNode.m_boundarySides == null)
                        {
                            continue;
                        }
                        var n1 = 0;
                        for (int i = 0; i < 6; i++)
                        {
                            if (adjacentNode.m_boundarySides[i])
                            {
                                n1++;
                            }
                        }
                        if (b == 0)
                        {
                            b++;
                            IwAssert.Message("FIX NON_MANIFOLD VERTEX IS NOT SUPPORTED!");
                        }
                        if (n1 > n0)
                        {
                            outsideNodesBecauseThereNonManifold.Add(adjacentNode);
                        }
                        else
                        {
                            outsideNodesBecauseThereNonManifold.Add(node);
                            break;
                        }
                    }
                }
            }
            if (outsideNodesBecauseThereNonManifold.Count > 0)
            {
                foreach (IwOccTreeNode markNode in outsideNodesBecauseThereNonManifold)
                {
                    // Only the classification is changed here; the next pass rebuilds the boundary
                    // list from scratch.
                    markNode.m_classification = IwOccTreeNodeClassification.OutsideObject;
                }
                FixNonManifoldVertexNodes(level);
            }
        }


        /// <summary>
        /// The flood starts from the leaf that contains the box point at parameters (1, 1, 1) and
        /// spreads OutsideObject from there. Face containment at the given level is marked first so
        /// the spread has regions to stop at.
        /// </summary>
        public void MarkOutsideNodes(int level)
        {
            m_topNode.MarkFaceContainmentAtLevel(level);
            IwVector3d pnt1 = m_topNode.m_bbox.Evaluate(1.0, 1.0, 1.0);
            IwOccTreeNode startingOccTree = FindLeafOccOfPoint(pnt1);
            startingOccTree.PropigateClassification(IwOccTreeNodeClassification.OutsideObject, IwOccSideType.MinXSide);
        }

        /// <summary>
        /// Each face is split as a fan around its first vertex. A quad with vertices 0, 1, 2, 3
        /// gives the triangles (0, 1, 2) and (0, 2, 3). Every triangle is then refined and
        /// inserted. The method returns success once all the listed faces have been processed.
        /// </summary>
        public IwStatus InputMeshFacesIntoOccTree(IwMesh mesh, IwTArray<int> meshFaceIds, IwGrid pGrid, double dTolerance)
        {
            var numFaces = meshFaceIds.Size;
            IwExtent3d box = m_topNode.m_bbox;
            IwVector3d size = box.DiagonalVector;
            // Halving the whole diagonal vector once per level gives the leaf diagonal; for a root
            // diagonal of length 32 and 5 levels, leafNodeSize is 1.
            for (int i = 0; i < m_numberSubdivisions; i++)
            {
                size /= 2.0;
            }
            double leafNodeSize = size.Length();
            var CoordinateIndices = new IwTArray<int>();
            IwTArray<IwVector3d> points = mesh.VertexPoints;
            for (int i = 0; i < numFaces; i++)
            {
                var nFaceIndex = meshFaceIds[i];
                mesh.GetVertexIndicesOfFaceIndex(nFaceIndex, CoordinateIndices);
                IwVector3d point1 = points[CoordinateIndices[0]];
                for (int j = 2; j < CoordinateIndices.Size; j++)
                {
                    IwVector3d point2 = points[CoordinateIndices[j - 1]];
                    IwVector3d point3 = points[CoordinateIndices[j]];
                    AddTriangleRecursively(nFaceIndex, point1, point2, point3, leafNodeSize, dTolerance);
                }
            }
            return IwStatus.IW_SUCCESS;
        }

        /// <summary>
        /// Splits the triangle at its edge midpoints into four half-scale copies until its
        /// bounding-box diagonal is no more than half a leaf. Example: with leaf size 1, a diagonal
        /// of 3 becomes 1.5, then 0.75, then 0.375, so the triangle is inserted as 64 pieces.
        /// </summary>
        public void AddTriangleRecursively(int faceIndex, IwVector3d pnt1, IwVector3d pnt2, IwVector3d pnt3, double  leafNodeSize, double  tolerance)
        {
            IwExtent3d triangleExtents = new IwExtent3d();
            triangleExtents.Init();
            triangleExtents.AddPoint3d(pnt1);
            triangleExtents.AddPoint3d(pnt2);
            triangleExtents.AddPoint3d(pnt3);
            // Each of the four sub-triangles is a half-size copy of its parent, so its extent
            // halves exactly and the recursion always reaches the threshold.
            if (triangleExtents.DiagonalVector.Length() > leafNodeSize / 2.0)
            {
                IwVector3d midPoint1 = (pnt1 + pnt2) / 2.0;
                IwVector3d midPoint2 = (pnt2 + pnt3) / 2.0;
                IwVector3d midPoint3 = (pnt3 + pnt1) / 2.0;
                AddTriangleRecursively(faceIndex, pnt1, midPoint1, midPoint3, leafNodeSize, tolerance);
                AddTriangleRecursively(faceIndex, pnt2, midPoint1, midPoint2, leafNodeSize, tolerance);
                AddTriangleRecursively(faceIndex, pnt3, midPoint3, midPoint2, leafNodeSize, tolerance);
                AddTriangleRecursively(faceIndex, midPoint1, midPoint3, midPoint2, leafNodeSize, tolerance);
            }
            else
            {
                // Pads the piece's box by the tolerance so cells just touching the triangle also
                // receive the face index, and inserts no deeper than m_numberSubdivisions.
                triangleExtents.ExpandAbsolute(tolerance);
                m_topNode.AddElement(faceIndex, triangleExtents, m_numberSubdivisions);
            }
        }

        public void Draw()
        {
            m_topNode.Draw(true);
            Gfx.Show(false);
        }

        public void MarkKeepBoundaryNodes(int level, int fireLevel)
        {
            m_topNode.MarkKeepBoundaryNodes(level, fireLevel);
        }

        /// <summary>
        /// Turns extra cells outside. It collects cells at the given level that are not yet
        /// outside, touch a missing or outside neighbour, and are more than 40% outside. It then
        /// refines any coarser neighbours of those cells and marks them outside.
        /// </summary>
        public void UnMarkOutsideNodes(int level)
        {
            IwTArray<IwOccTreeNode> remainingNodes = new IwTArray<IwOccTreeNode>();
            remainingNodes.Add(m_topNode);
            IwTArray<IwOccTreeNode> nonBoundaryNodes = new IwTArray<IwOccTreeNode>();
            // Depth-first walk with an explicit stack; it only descends through nodes above the
            // target level.
            while (remainingNodes.Size > 0)
            {
                IwOccTreeNode node = remainingNodes.LastElement;
                remainingNodes.RemoveLast();
                if (node.m_subdivisionLevel < level)
                {
                    if (node.m_children != null)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            remainingNodes.Add(node.m_children[i]);
                        }
                    }
                }
                else
                {
                    if (node.m_subdivisionLevel != level)
                    {
                        continue;
                    }
                    if (node.m_classification == IwOccTreeNodeClassification.OutsideObject)
                    {
                        continue;
                    }
                    IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
                    node.FindAdjacentNodes(adjacencies);
                    var findOutside = false;
                    foreach (IwOccTreeAdjacency adjacency in adjacencies)
                    {
                        if (adjacency.m_adjacentNode == null || adjacency.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                        {
                            findOutside = true;
                            break;
                        }
                    }
                    if (!findOutside)
                    {
                        continue;
                    }
                    // The test is strict: 0.5 selects the cell, and exactly 0.4 does not.
                    if (node.CalculatePercentOutside() > 0.4)
                    {
                        nonBoundaryNodes.Add(node);
                    }
                }
            }
            // Selection is finished before any cell is reclassified, so the choice of one cell
            // does not depend on others marked in this call.
            IwTArray<IwOccTreeAdjacency> adjacencies_1 = new IwTArray<IwOccTreeAdjacency>();
            foreach (IwOccTreeNode node_1 in nonBoundaryNodes)
            {
                var spin = true;
                // Adjacency is fetched again after every split, because subdividing a neighbour
                // changes which node lies across each face. The loop stops once no neighbour is
                // coarser than this cell.
                while (spin)
                {
                    node_1.FindAdjacentNodes(adjacencies_1);
                    spin = false;
                    foreach (IwOccTreeAdjacency adjacency in adjacencies_1)
                    {
                        IwOccTreeNode adjacentNode = adjacency.m_adjacentNode;
                        if ((adjacentNode != null) && (adjacentNode.m_subdivisionLevel < node_1.m_subdivisionLevel))
                        {
                            adjacentNode.SubdivideNode();
                            spin = true;
                        }
                    }
                }
                node_1.m_classification = IwOccTreeNodeClassification.OutsideObject;
                node_1.m_boundarySides = null;
            }
        }
        /// <summary>
        /// Visits every node and resets it to None, or to ContainsFaces if it holds elements; the
        /// assert catches an element-holding node that also has children.
        /// </summary>
        public void MarkAllNonFaceNodesAsNone()
        {
            IwTArray<IwOccTreeNode> remaingingNodes = new IwTArray<IwOccTreeNode>();
            remaingingNodes.Add(m_topNode);
            while (remaingingNodes.Size > 0)
            {
                IwOccTreeNode node = remaingingNodes.LastElement;
                remaingingNodes.RemoveLast();
                node.m_classification = IwOccTreeNodeClassification.None;
                if (node.m_elements != null)
                {
                    node.m_classification = IwOccTreeNodeClassification.ContainsFaces;
                    if (node.m_children != null)
                    {
                        IwAssert.Fails();
                    }
                }
                if (node.m_children != null)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        remaingingNodes.Add(node.m_children[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a fresh list of the level's boundary nodes, which the non-manifold passes
        /// rebuild on each pass.
        /// </summary>
        public IwTArray<IwOccTreeNode> FindBoundaryNodes(int level)
        {
            IwTArray<IwOccTreeNode> boundaryNodes = new IwTArray<IwOccTreeNode>();
            m_topNode.FindAndMarkBoundaryNodes(level, boundaryNodes);
            return boundaryNodes;
        }

        /// <summary>
        /// Order matters: the reset has to run before the outside flood, which in turn comes before
        /// extra cells are turned outside and the boundary is marked. When the level is coarser
        /// than the full depth, the flood is also run at full depth first.
        /// </summary>
        public void InitalOutsideMark(int level)
        {
            MarkAllNonFaceNodesAsNone();
            if (level != m_numberSubdivisions)
            {
                MarkOutsideNodes(m_numberSubdivisions);
            }
            MarkOutsideNodes(level);
            UnMarkOutsideNodes(level);
            IwTArray<IwOccTreeNode> boundaryNodes = new IwTArray<IwOccTreeNode>();
            // The collected list is not returned by this method.
            m_topNode.FindAndMarkBoundaryNodes(level, boundaryNodes);
        }

        public void DrawBoundary()
        {
            m_topNode.DrawBoundary();
            Gfx.Show(false);
        }

        /// <summary>
        /// Returns the first leaf reported for the point, or null when none is found.
        /// </summary>
        public IwOccTreeNode FindLeafOccOfPoint(IwVector3d pnt)
        {
            IwTArray<IwOccTreeNode> outputList = new IwTArray<IwOccTreeNode>();
            m_topNode.FindLeafNodesOfPoint(pnt, outputList);
            if (outputList.Size > 0)
            {
                return outputList[0];
            }
            return null;
        }

        public void FindLeafNodesOfPoint(IwVector3d pnt, IwTArray<IwOccTreeNode> nodes)
        {
            m_topNode.FindLeafNodesOfPoint(pnt, nodes);
        }

        public IwOccTreeNode FindNodeOfPointAtLevel(IwVector3d pnt, int level)
        {
            return m_topNode.FindNodeOfPointAtLevel(pnt, level);
        }

        /// <summary>
        /// The depth is stored before the root is built over the box, and the root is handed a
        /// reference back to this tree.
        /// </summary>
        public IwOccTree(IwExtent3d box, int numberSubdivisions)
        {
            m_numberSubdivisions = numberSubdivisions;
            m_topNode = new IwOccTreeNode(this, box);
        }
    }
}
