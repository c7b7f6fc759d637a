/*
 * Computes statistics for a triangle mesh and builds an occupancy octree from its faces, which
 * then classifies cells at a chosen level as face-holding, outside or boundary. IwMeshStats works
 * on the mesh alone: a bounding box, edge-length figures, surface area and an area-weighted
 * centre, plus a per-vertex dual area, with both loops split into index ranges run in parallel.
 * IwOccTree is filled by InputMeshFacesIntoOccTree, which splits each face into small triangles
 * and inserts their padded boxes into the root node. InitalOutsideMark then resets the
 * classifications, flood-fills the outside from a box corner and grows that region by one layer
 * before boundary cells are collected. The FixNonManifold passes turn boundary cells with too many
 * boundary sides into outside cells and repeat until a pass finds none.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Applications;

public class IwMeshStats
{
    public IwExtent3d MeshBox { get; set; }
    internal IwVector3d WeightedCenter { get; set; }
    public double AverageEdgeLength { get; set; }
    public double MaximumEdgeLength { get; set; }
    internal double SurfaceArea { get; set; }

    /// <summary>
    /// Triangles only: each face is read through its first three points. Each parallel range keeps
    /// its own sums and takes the lock once to merge them. Example: 1000 faces on 8 cores gives
    /// ranges of 125 faces.
    /// </summary>
    public static IwMeshStats ComputeMeshStats(IwMesh mesh)
    {
        var timer = new HiPerfTimer();
        timer.Start();
        var stats = new IwMeshStats();
        stats.MeshBox.Init();

        var meshBox = new IwExtent3d();
        meshBox.Init();
        foreach (var vtx in mesh.VertexPoints)
        {
            meshBox.AddPoint3d(vtx);
        }
        stats.MeshBox = meshBox;

        stats.MaximumEdgeLength = 0;
        stats.AverageEdgeLength = 0;
        stats.SurfaceArea = 0;
        stats.WeightedCenter = IwVector3d.Zero;

        var numFaces = mesh.NumberOfFaces;
        if (numFaces == 0)
            return stats;

        var numCores = Environment.ProcessorCount;
        // Math.Max keeps the range size at least 1 when there are fewer faces than cores, since
        // Partitioner.Create rejects a range size of zero.
        Parallel.ForEach(Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numCores)), range =>
        {
            (int rangeStart, int rangeEnd) = range;
            // One point buffer per range, reused for every face in it, so threads never share a
            // buffer.
            var facePoints = new IwTArray<IwVector3d>();
            double localSurfaceArea = 0;
            IwVector3d localWeightedCenter = new IwVector3d(0, 0, 0);
            double localAverageEdgeLength = 0;
            double localMaximumEdgeLength = 0;

            for (int i = rangeStart; i < rangeEnd; i++)
            {
                mesh.GetFacePoints(i, facePoints);
                // Despite its name, this ends up as the average of the three corner points, the
                // triangle's centroid.
                IwVector3d edgeMidpointSum = IwVector3d.Zero;

                for (int j = 0; j < 3; j++)
                {
                    // Edge j runs from point j to the next point, with point 2 wrapping back to
                    // point 0.
                    double weEdgeLength = (facePoints[j] - facePoints[(j == 2 ? 0 : j + 1)]).Length();
                    localAverageEdgeLength += weEdgeLength;
                    localMaximumEdgeLength = Math.Max(localMaximumEdgeLength, weEdgeLength);
                    edgeMidpointSum += facePoints[j];
                }

                edgeMidpointSum *= (1.0 / 3.0);
                var uVec = facePoints[1] - facePoints[0];
                var vVec = facePoints[2] - facePoints[0];
                var closeToNormal = uVec * vVec;
                // Half the length of uVec * vVec is the triangle area, with * used here as the
                // cross product. Example: legs (1,0,0) and (0,1,0) give a product of length 1 and
                // an area of 0.5.
                double area = 0.5 * closeToNormal.Length();

                localSurfaceArea += area;
                // The centroid is weighted by the triangle's area so that the later division by
                // the total area gives an area-weighted centre.
                localWeightedCenter += area * edgeMidpointSum;
            }

            lock (stats)
            {
                stats.SurfaceArea += localSurfaceArea;
                stats.WeightedCenter += localWeightedCenter;
                stats.AverageEdgeLength += localAverageEdgeLength;
                stats.MaximumEdgeLength = Math.Max(stats.MaximumEdgeLength, localMaximumEdgeLength);
            }
        });

        // Each face added three edge lengths, so this divides by three times the face count. An
        // edge shared by two faces is counted once for each face.
        stats.AverageEdgeLength /= mesh.NumberOfFaces * 3;
        stats.WeightedCenter /= stats.SurfaceArea;

        timer.ShowAndReStart("ComputeMeshStats");

        return stats;
    }

    /// <summary>
    /// Gives each vertex one third of the area of each triangle around it, found by walking its
    /// edges. The edge topology must exist first, which is why CreateEdgeTopology is called before
    /// the loop. Each index i belongs to exactly one range, so ret is written without a lock.
    /// </summary>
    internal static IwTArray<double> ComputeDualVertexAreas(IwMesh mesh)
    {
        var ret = new IwTArray<double>();
        mesh.CreateEdgeTopology();

        int numVertices = mesh.NumberOfVertices;
        ret.SetSize(numVertices);

        int pCount = Environment.ProcessorCount;
        Parallel.ForEach(Partitioner.Create(0, numVertices, Math.Max(1, numVertices / pCount)), range =>
        {
            (int rangeStart, int rangeEnd) = range;
            IwTArray<int> edgeIndices = new IwTArray<int>();

            for (int i = rangeStart; i < rangeEnd; ++i)
            {
                mesh.GetEdgeIndicesOfVertexIndex(i, edgeIndices);

                double area = 0.0;
                for (int j = 0; j < edgeIndices.Size; ++j)
                {
                    IwMeshEdge edge1 = mesh.MeshEdges[edgeIndices[j]];
                    // The counter-clockwise neighbour edge supplies the other two corners of the
                    // triangle that lies between the two edges.
                    IwMeshEdge edge2 = mesh.MeshEdges[edge1.ccwEdgeIndex];

                    var e1p1 = mesh.VertexPoints[edge1.startVertex];
                    var e2p1 = mesh.VertexPoints[edge2.startVertex];
                    var e2p2 = mesh.VertexPoints[edge2.endVertex];
                    var midPoint = (e1p1 + e2p2 + e2p1) * (1.0 / 3.0);

                    var midPointOne = (e1p1 + e2p2) * 0.5;
                    var midPointTwo = (e1p1 + e2p1) * 0.5;

                    // The triangles (corner, edge midpoint, centroid) each cover one sixth of the
                    // full triangle, because the medians cut a triangle into six equal parts. So
                    // the two products below add up to one third of its area.
                    var vec1 = (e1p1 - midPointOne) * (e1p1 - midPoint);
                    var vec2 = (e1p1 - midPointTwo) * (e1p1 - midPoint);

                    area += 0.5 * (vec1.Length() + vec2.Length());
                }
                ret[i] = area;
            }
        });

        return ret;
    }
}

/// <summary>
/// Records that propagation went from m_fromNode into m_adjacentNode across the given side.
/// </summary>
internal struct IwOccTreeAdjacency
{
    internal IwOccTreeNode m_fromNode;
    internal IwOccTreeNode m_adjacentNode;
    internal IwOccSideType m_sidePropigationFrom;

    internal IwOccTreeAdjacency(IwOccTreeNode fromNode, IwOccTreeNode toNode, IwOccSideType position)
    {
        m_fromNode = fromNode;
        m_adjacentNode = toNode;
        m_sidePropigationFrom = position;
    }
}

/// <summary>
/// Octree over the mesh box; m_numberSubdivisions is the depth of the finest cells and also the
/// depth used when elements are inserted.
/// </summary>
internal class IwOccTree
{
    internal IwOccTreeNode m_topNode;
    internal int m_numberSubdivisions = 5;

    internal IwOccTree(IwExtent3d box, int numberSubdivisions)
    {
        m_numberSubdivisions = numberSubdivisions;
        m_topNode = new IwOccTreeNode(this, box);
    }


    /// <summary>
    /// Looks among boundary cells at level for pairs meeting across a cell edge where both have
    /// boundary sides. The cell with more boundary sides is turned into an outside cell, and on a
    /// tie the cell being scanned is chosen. Then the pass is run again on freshly found boundary
    /// nodes until one finds nothing to fix.
    /// </summary>
    internal void FixNonManifoldEdgeNodes(int level)
    {
        var boundNodes = FindBoundaryNodes(level);

        // Limits the diagnostic message to one per call. Each recursive call starts again at zero.
        int debugCount = 0;

        var fixingNodes = new HashSet<IwOccTreeNode>();

        var edgeTypes = new IwTArray<IwOccTreeEdgeType>();
        foreach (var bndryNode in boundNodes)
        {
            if (!fixingNodes.Contains(bndryNode))
            {
                int numberOfBoundarySides = 0;
                for (int i = 0; i < 6; ++i)
                    if (bndryNode.m_boundarySides[i])
                        ++numberOfBoundarySides;

                // A cell needs at least two boundary sides to have a cell edge lying between two
                // of them.
                if (numberOfBoundarySides > 1)
                {
                    bndryNode.GetEdgesFromBoundarySides(edgeTypes);

                    foreach (var edgeType in edgeTypes)
                    {
                        var adjacentNode = bndryNode.GetAdjacentNodeOfEdge(edgeType, level);
                        if (!fixingNodes.Contains(adjacentNode))
                        {
                            if (adjacentNode.m_classification == IwOccTreeNodeClassification.Boundary)
                            {
                                if (adjacentNode.m_boundarySides != null)
                                {
                                    int checkNumberOfBoundarySides = 0;
                                    for (int i = 0; i < 6; ++i)
                                        if (adjacentNode.m_boundarySides[i])
                                            ++checkNumberOfBoundarySides;
                                    if (debugCount == 0)
                                    {
                                        ++debugCount;
                                        IwAssert.Message("FixNonManifoldNodes: Non Manifold Edge Found in OccTree");
                                    }

                                    // Example: the scanned cell has 2 sides and the neighbour has
                                    // 3, so the neighbour is queued and the scan goes on. If the
                                    // neighbour has 2, the scanned cell is queued and its
                                    // remaining edges are skipped by the break.
                                    if (checkNumberOfBoundarySides > numberOfBoundarySides)
                                    {
                                        //first we see if the adjacent node is the nonmanifold one.
                                        fixingNodes.Add(adjacentNode);
                                    }
                                    else
                                    {
                                        //if we see that the original node is the non-manifold node.
                                        fixingNodes.Add(bndryNode);
                                        break;
                                    }
                                }
                            }
                           
                        }
                    }
                }
            }
        }

        if (fixingNodes.Count > 0)
        {
            foreach (var node in fixingNodes)
            {
                // Clearing the sides along with the classification leaves the cell out of the next
                // pass's boundary list.
                node.m_boundarySides = null;
                node.m_classification = IwOccTreeNodeClassification.OutsideObject;

            }
            FixNonManifoldEdgeNodes(level);
        }

    }

    /// <summary>
    /// Same scheme as the edge pass, but neighbours are found across cell corners, and only cells
    /// with more than two boundary sides take part. A corner needs three sides meeting.
    /// </summary>
    internal void FixNonManifoldVertexNodes(int level)
    {
        var boundNodes = FindBoundaryNodes(level);

        int debugCount = 0;

        var fixingNodes = new HashSet<IwOccTreeNode>();

        var vertexTypes = new IwTArray<IwOccTreeVertexType>();
        foreach (var bndryNode in boundNodes)
        {
            if (!fixingNodes.Contains(bndryNode))
            {
                int numberOfBoundarySides = 0;
                for (int i = 0; i < 6; ++i)
                    if (bndryNode.m_boundarySides[i])
                        ++numberOfBoundarySides;

                if (numberOfBoundarySides > 2)
                {
                    bndryNode.GetVerticesFromBoundarySides(vertexTypes);

                    foreach (var vertexType in vertexTypes)
                    {
                        var adjacentNode = bndryNode.GetAdjacentNodeOfVertex(vertexType);
                        if (!fixingNodes.Contains(adjacentNode))
                        {
                            if (adjacentNode.m_classification == IwOccTreeNodeClassification.Boundary)
                            {
                                if (adjacentNode.m_boundarySides != null)
                                {
                                    int checkNumberOfBoundarySides = 0;
                                    for (int i = 0; i < 6; ++i)
                                        if (adjacentNode.m_boundarySides[i])
                                            ++checkNumberOfBoundarySides;
                                    if (debugCount == 0)
                                    {
                                        ++debugCount;
                                        IwAssert.Message("FixNonManifoldNodes: Non Manifold OnVertex Found in OccTree");
                                    }

                                    if (checkNumberOfBoundarySides > numberOfBoundarySides)
                                    {
                                        //first we see if the adjacent node is the nonmanifold one.
                                        fixingNodes.Add(adjacentNode);
                                    }
                                    else
                                    {
                                        //if we see that the original node is the non-manifold node.
                                        fixingNodes.Add(bndryNode);
                                        break;
                                    }
                                }

                            }

                        }
                    }
                }
            }
        }

        if (fixingNodes.Count > 0)
        {
            foreach (var node in fixingNodes)
            {
                node.m_classification = IwOccTreeNodeClassification.OutsideObject;

            }
            FixNonManifoldVertexNodes(level);
        }

    }
    /// <summary>
    /// Marks cells holding faces at level and takes the box's (1,1,1) corner as the seed point. It
    /// then flood-fills OutsideObject from the leaf holding that point, so the seed corner is taken
    /// to lie outside the object.
    /// </summary>
    internal void MarkOutsideNodes(int level)
    {
        m_topNode.MarkFaceContainmentAtLevel(level);

        var outsidePoint = m_topNode.m_bbox.Evaluate(1, 1, 1);

        var outsideNode = FindLeafOccOfPoint(outsidePoint);

        outsideNode.PropigateClassification(IwOccTreeNodeClassification.OutsideObject, IwOccSideType.MinXSide);

    }
    
    /// <summary>
    /// Leaf size is the root diagonal halved once per subdivision. Example: diagonal length 32 and
    /// 5 subdivisions give 1. Faces with more than three vertices are fanned from vertex 0, so
    /// (a,b,c,d) becomes (a,b,c) and (a,c,d).
    /// </summary>
    internal IwStatus InputMeshFacesIntoOccTree(IwMesh mesh, IwTArray<int> meshFaceIds, IwGrid pGrid, double tolerance)
    {
        int pnc = meshFaceIds.Size;

        var box = m_topNode.m_bbox;

        var diagVec = box.DiagonalVector;
        for (int i = 0; i < m_numberSubdivisions; ++i)
            diagVec /= 2;

        var size = diagVec.Length();

        var vertexIndicesOfFace = new IwTArray<int>();
        var vertexPoints = mesh.VertexPoints;
        for (int pnj = 0; pnj < pnc; ++pnj)
        {
            var faceIndex = meshFaceIds[pnj];
            mesh.GetVertexIndicesOfFaceIndex(faceIndex, vertexIndicesOfFace);
            var v0 = vertexPoints[vertexIndicesOfFace[0]];
            for (int j = 2; j < vertexIndicesOfFace.Size; ++j)
            {
                var v1 = vertexPoints[vertexIndicesOfFace[j - 1]];
                var v2 = vertexPoints[vertexIndicesOfFace[j]];
                AddTriangleRecursively(faceIndex, v0, v1, v2, size, tolerance);
            }
        }
        return IwStatus.Success;
    }

    /// <summary>
    /// Splits the triangle into four at its edge midpoints until its box diagonal is at most half
    /// the leaf size. Example: with a leaf size of 1, a diagonal of 1.2 splits to 0.6, which splits
    /// again to 0.3, so 16 pieces are inserted.
    /// </summary>
    internal void AddTriangleRecursively(int faceIndex, IwVector3d pnt1, IwVector3d pnt2, IwVector3d pnt3, double leafNodeSize, double tolerance)
    {

        var box = new IwExtent3d();
        box.Init();
        box.AddPoint3d(pnt1);
        box.AddPoint3d(pnt2);
        box.AddPoint3d(pnt3);
        if (box.DiagonalVector.Length() > leafNodeSize / 2)
        {
            var midOnE0 = (pnt1 + pnt2) / 2;
            var midOnE1 = (pnt2 + pnt3) / 2;
            var midOnE2 = (pnt3 + pnt1) / 2;

            AddTriangleRecursively(faceIndex, pnt1, midOnE0, midOnE2, leafNodeSize, tolerance);
            AddTriangleRecursively(faceIndex, pnt2, midOnE0, midOnE1, leafNodeSize, tolerance);
            AddTriangleRecursively(faceIndex, pnt3, midOnE2, midOnE1, leafNodeSize, tolerance);
            AddTriangleRecursively(faceIndex, midOnE0, midOnE2, midOnE1, leafNodeSize, tolerance);
        }
        else
        {
            // The padding by tolerance also lets pieces lying on a cell wall reach the cells on
            // both sides.
            box.ExpandAbsolute(tolerance);
            m_topNode.AddElement(faceIndex, box, m_numberSubdivisions);
            return;
        }
    }

    internal void Draw()
    {
        m_topNode.Draw(true);
        Gfx.Show(false);
    }

    internal void MarkKeepBoundaryNodes(int level, int fireLevel)
    {
        m_topNode.MarkKeepBoundaryNodes(level, fireLevel);
    }
    /// <summary>
    /// Grows the outside region by one layer at level. A cell not yet outside is collected if it
    /// touches an outside cell or the edge of the tree (null neighbour) and more than 40% of it is
    /// outside. Cells are collected before any are changed, so a change made in this pass does not
    /// cascade.
    /// </summary>
    internal void UnMarkOutsideNodes(int level)
    {

        var nodeStack = new IwTArray<IwOccTreeNode>();
        nodeStack.Add(m_topNode);
        var newOutsideNodes = new IwTArray<IwOccTreeNode>();
        while (nodeStack.Size > 0)
        {
            var node = nodeStack.LastElement;
            nodeStack.RemoveLast();

            // Only coarser cells are opened, so the walk stops at level and never visits deeper
            // cells.
            if (node.m_subdivisionLevel < level)
            {
                if (node.m_children != null)
                {
                    for (int i = 0; i < 8; ++i)
                        nodeStack.Add(node.m_children[i]);
                }
                continue;
            }

            if (node.m_subdivisionLevel == level)
            {
                if (node.m_classification != IwOccTreeNodeClassification.OutsideObject)
                {
                    //need to now check the adjacent nodes of each node.
                    //if this node is adjacent to an outside node we merge
                    var adjacent = new IwTArray<IwOccTreeAdjacency>();
                    node.FindAdjacentNodes(adjacent);

                    bool unmarkIt = false;
                    foreach (var adj in adjacent)
                    {
                        var adjacentNode = adj.m_adjacentNode;

                        if (adjacentNode == null || adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                        {
                            unmarkIt = true;
                            break;
                        }
                    }

                    if (unmarkIt == true)
                    {
                        if (node.CalculatePercentOutside() > 0.40)
                        {
                            newOutsideNodes.Add(node);
                        }
                    }
                }
            }


        }
        var newOutsideAdjacent = new IwTArray<IwOccTreeAdjacency>();
        foreach (var newOusideNode in newOutsideNodes)
        {
            bool reCheck = true;
            // Coarser neighbours are subdivided until every neighbour is at least as fine as this
            // cell. The neighbour list is fetched again after each split, because a split replaces
            // one neighbour with finer ones.
            while (reCheck == true)
            {
                newOusideNode.FindAdjacentNodes(newOutsideAdjacent);

                reCheck = false;
                foreach (var adjacent in newOutsideAdjacent)
                {
                    var outsideAdjacent = adjacent.m_adjacentNode;
                    if (outsideAdjacent != null)
                    {
                        if (outsideAdjacent.m_subdivisionLevel < newOusideNode.m_subdivisionLevel)
                        {
                            outsideAdjacent.SubdivideNode();
                            reCheck = true;
                        }
                    }
                }

            }

            newOusideNode.m_classification = IwOccTreeNodeClassification.OutsideObject;
            newOusideNode.m_boundarySides = null;

        }
    }
    /// <summary>
    /// Resets every node to None, then marks any node holding elements as ContainsFaces. Elements
    /// are expected only in leaves, so a node holding both elements and children fails the assert.
    /// </summary>
    internal void MarkAllNonFaceNodesAsNone()
    {
        var nodeStack = new IwTArray<IwOccTreeNode>();
        nodeStack.Add(m_topNode);
        while (nodeStack.Size > 0)
        {
            var node = nodeStack.LastElement;
            nodeStack.RemoveLast();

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
                for (int i = 0; i < 8; ++i)
                    nodeStack.Add(node.m_children[i]);
            }
        }
    }

    /// <summary>
    /// Besides returning the boundary cells at level, the root call also marks them.
    /// </summary>
    internal IwTArray<IwOccTreeNode> FindBoundaryNodes(int level)
    {
        var ret = new IwTArray<IwOccTreeNode>();
        m_topNode.FindAndMarkBoundaryNodes(level, ret);

        return ret;
    }

    /// <summary>
    /// Order matters here. Classifications are reset first so old outside marks cannot block the
    /// fill, and the finest level is filled before the chosen one. Boundary cells are found last so
    /// that they reflect the grown outside region; their list is discarded and only the marks are
    /// kept.
    /// </summary>
    internal void InitalOutsideMark(int level)
    {
        MarkAllNonFaceNodesAsNone();
        if (level != m_numberSubdivisions)
            MarkOutsideNodes(m_numberSubdivisions);

        MarkOutsideNodes(level);

        UnMarkOutsideNodes(level);
        var boundarynodes = new IwTArray<IwOccTreeNode>();
        m_topNode.FindAndMarkBoundaryNodes(level, boundarynodes);
    }
    internal void DrawBoundary()
    {
        m_topNode.DrawBoundary();
        Gfx.Show(false);
    }

    /// <summary>
    /// Returns the first leaf found, since a point on a shared cell wall can lie in several leaves.
    /// Returns null when no leaf contains the point.
    /// </summary>
    internal IwOccTreeNode FindLeafOccOfPoint(IwVector3d pnt)
    {
        var ret = new IwTArray<IwOccTreeNode>();
        m_topNode.FindLeafNodesOfPoint(pnt, ret);

        if (ret.Size > 0)
            return ret[0];

        return null;
    }
    internal void FindLeafNodesOfPoint(IwVector3d pnt, IwTArray<IwOccTreeNode> nodes)
    {
        m_topNode.FindLeafNodesOfPoint(pnt, nodes);
    }
    internal IwOccTreeNode FindNodeOfPointAtLevel(IwVector3d pnt, int level)
    {
        return m_topNode.FindNodeOfPointAtLevel(pnt, level);
    }




}
