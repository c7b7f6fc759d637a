/*
 * Paves one row of nodes of a polygonal face during quad meshing. PaveRow gives each node a target
 * vertex size along the row, then walks the nodes in order. It either closes small gaps with
 * direct splits or classifies each node and cuts quads off the current face, and at the end it
 * stores the face still to be paved back on the shape. CloseQuadOnEdge builds one quad on a given
 * edge by placing two offset vertices and splitting the face between them; PaveRow calls it when
 * the row's final connection ends at a row corner. The ordinal helpers read and copy entries in
 * the shared vertexOrdinal map, and StepAlongSurface moves a parameter point a given 3D distance
 * in a 3D direction across the surface, with shrinking retries and boundary fallbacks.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
namespace Teltazo.SolidsSharp.BrepOperations;

public partial class IwQuadTessellator : Teltazo.SolidsSharp.BrepOperations.IwQuadTessellatorCommon
{
    /// <summary>
    /// reversalClosed turns true only when a RowReversal node is handled after
    /// RemoveFailedPavingNode reported true for the first node and the previous row has one node;
    /// it stays false on every other path, including the early returns.
    /// </summary>
    private void PaveRow(Teltazo.SolidsSharp.BrepOperations.IwPavingShape shape, Teltazo.SolidsSharp.BrepOperations.IwPavingRow row, out bool reversalClosed)
    {
        reversalClosed = false;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> faceEdges = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.BrepOperations.IwPavingNode> nodes = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.BrepOperations.IwPavingNode>();
        // nodes collects the row's nodes. Node 1 is used to pick the starting face, so a row with
        // fewer than two nodes returns without paving.
        int appended = nodes.Append(row);
        Teltazo.SolidsSharp.Polygon.IwPolyFace currentFace = null;
        if (nodes.Size > 1)
        {
            currentFace = nodes[1].PolyEdge.PolyFace;
        }
        else
        {
            return;
        }
        Teltazo.SolidsSharp.Polygon.IwPolyFace shapeFace = shape.PolyFace;
        double startLength;
        double endLength;
        bool similarLengths;
        bool paved;
        int currentEdgeCount;
        int nodeCount;
        bool onRow;
        int faceIndex;
        // When node 1 lies on a face other than the shape's current face, the shape's face is
        // still chosen if it has more edges and some node from index 2 onward lies on it. Paving
        // then goes on over the larger remaining face.
        if (currentFace != shapeFace)
        {
            currentEdgeCount = currentFace.GetNumberOfPolyEdges();
            if (shapeFace.GetNumberOfPolyEdges() > currentEdgeCount)
            {
                nodeCount = nodes.Size;
                onRow = false;
                for (faceIndex = 2; faceIndex < nodeCount; faceIndex++)
                {
                    if (nodes[faceIndex].PolyEdge.PolyFace == shapeFace)
                    {
                        onRow = true;
                        break;
                    }
                }
                if (onRow)
                {
                    currentFace = shapeFace;
                }
            }
        }
        // The sizes at the two ends come from the edges just outside the row: the clockwise
        // neighbour of the first node's edge and the counterclockwise neighbour of the last node's
        // edge.
        startLength = Get3DLengthOf2DPolyEdge(nodes[0].PolyEdge.CWPolyEdge);
        endLength = Get3DLengthOf2DPolyEdge(nodes.LastElement.PolyEdge.CCWPolyEdge);

        double totalLength;
        int edgeIndex;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge rowEdge;

        // In a closed row, the first node's clockwise neighbour is the last node's edge, so there
        // are no outside edges. Both ends then use the mean 3D length of the row's own edges; for
        // example, edges of 2, 3 and 4 give 3 at both ends.
        if ((nodes[0].PolyEdge.CWPolyEdge == nodes.LastElement.PolyEdge))
        {
            totalLength = 0d;
            edgeIndex = 0;
            while (edgeIndex < nodes.Size)
            {
                rowEdge = nodes[edgeIndex].PolyEdge;
                totalLength += Get3DLengthOf2DPolyEdge(rowEdge);
                edgeIndex++;
            }
            startLength = endLength = totalLength / nodes.Size;
        }
        similarLengths = false;
        // Ends within a tenth of Maximum3DEdgeLength of each other count as similar. Only ends
        // that are not similar get the lower bound applied below.
        if (System.Math.Abs(startLength - endLength) < 0.1 * Maximum3DEdgeLength)
        {
            similarLengths = true;
        }

        // Each end is clamped: it is raised to 0.66 of the maximum unless the ends are similar,
        // and it is always capped at the maximum. With a maximum of 10, ends of 2 and 12 differ by
        // 10, so they become 6.6 and 10.
        if (startLength < 0.66 * Maximum3DEdgeLength && !similarLengths)
        {
            startLength = 0.66 * Maximum3DEdgeLength;
        }
        if (startLength > Maximum3DEdgeLength)
        {
            startLength = Maximum3DEdgeLength;
        }
        if (endLength < 0.66 * Maximum3DEdgeLength && !similarLengths)
        {
            endLength = 0.66 * Maximum3DEdgeLength;
        }
        if (endLength > Maximum3DEdgeLength)
        {
            endLength = Maximum3DEdgeLength;
        }
        int lengthIndex = 0;
        double fraction;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge nodeEdge;
        double targetLength;
        // Each node's start vertex gets a size interpolated linearly by its index over the node
        // count, so the last node stops short of endLength. With 4 nodes, a start of 6 and an end
        // of 10, the sizes are 6, 7, 8 and 9.
        while (lengthIndex < nodes.Size)
        {
            fraction = lengthIndex * 1d / nodes.Size;
            nodeEdge = nodes[lengthIndex].PolyEdge;
            targetLength = startLength + fraction * (endLength - startLength);
            SetVertexSize(nodeEdge.StartVertex, targetLength);
            lengthIndex++;
        }
        // paved turns true once any node has been handled through classification. Until then, a
        // node left redundant by a split is dropped from the row through RemoveFailedPavingNode.
        paved = false;
        int current = 0;
        while (current < nodes.Size)
        {
            IwPavingNode node = nodes[current];
            // Only nodes not yet paved that lie on the current face are processed; any other node
            // is passed over by the increment at the end of the loop.
            if (!node.AlreadyPaved)
            {
                if (node.PolyEdge.PolyFace == currentFace)
                {
                    node.AlreadyPaved = true;
                    currentFace.GetPolyEdges(faceEdges);
                    // A face already down to four edges stops the walk and is stored on the shape.
                    // A five-sided face is handed to FixFiveSidedQuad, and the method returns at
                    // once, leaving shape.PolyFace as it was.
                    if (faceEdges.Size <= 4)
                    {
                        break;
                    }
                    if (faceEdges.Size == 5)
                    {
                        FixFiveSidedQuad(currentFace);
                        return;
                    }
                    // edge is the node's edge, cwEdge is its clockwise neighbour and farEdge is
                    // the edge after that. The gap is the 3D distance from edge's end vertex to
                    // farEdge's start vertex, and FaceIsBetweenVertices checks that this gap
                    // crosses the face.
                    Teltazo.SolidsSharp.Polygon.IwPolyEdge edge = node.PolyEdge;
                    Teltazo.SolidsSharp.Polygon.IwPolyEdge cwEdge = edge.CWPolyEdge;
                    Teltazo.SolidsSharp.Polygon.IwPolyEdge farEdge = cwEdge.CWPolyEdge;
                    double edgeLength;
                    double farEdgeLength;
                    double gapDistance;
                    bool gapInside;
                    Teltazo.SolidsSharp.Core.IwVector3d ccwVector;
                    Teltazo.SolidsSharp.Core.IwVector3d cwVector;
                    double angle;
                    Teltazo.SolidsSharp.Core.IwVector3d normal;
                    bool wideAngle;
                    Teltazo.SolidsSharp.Core.IwVector3d point = GetPoint(cwEdge.StartVertex);
                    double cwEdgeLength = point.DistanceBetween(GetPoint(cwEdge.EndVertex));
                    point = GetPoint(edge.StartVertex);
                    edgeLength = point.DistanceBetween(GetPoint(edge.EndVertex));
                    point = GetPoint(farEdge.StartVertex);
                    farEdgeLength = point.DistanceBetween(GetPoint(farEdge.EndVertex));
                    double maxLength = System.Math.Max(cwEdgeLength, System.Math.Max(edgeLength, farEdgeLength));
                    point = GetPoint(edge.EndVertex);
                    gapDistance = point.DistanceBetween(GetPoint(farEdge.StartVertex));
                    gapInside = FaceIsBetweenVertices(edge.EndPoint, farEdge.StartPoint);
                    ccwVector = edge.CCWVector;
                    cwVector = cwEdge.CWVector;
                    angle = 0d;
                    normal = currentFace.GetNormal();
                    // With a usable face normal, the angle between the two neighbouring vectors is
                    // measured counterclockwise about that normal. For a near-zero normal, the
                    // plain angle between them is used instead.
                    if (normal.Length() > 1e-12)
                    {
                        angle = normal.CCWPositiveAngleBetweenInDegrees(ccwVector, cwVector);
                    }
                    else
                    {
                        angle = ccwVector.AngleBetweenInDegrees(cwVector);
                    }

                    double edgeSpan = edge.Length();
                    double cwEdgeSpan = cwEdge.Length();
                    wideAngle = angle > 120d;
                    bool nodeDone = false;
                    // A short gap (under 1.3 times the maximum edge length) that lies inside the
                    // face, at a corner of at most 120 degrees, is closed directly with
                    // IterativeSplit rather than by classifying the node. nodeDone records that
                    // this shortcut took over.
                    if (gapDistance < Maximum3DEdgeLength * 1.3 & gapInside && !wideAngle)
                    {
                        double edgeAngle = ComputeNodeAngle(edge);
                        double cwEdgeAngle = ComputeNodeAngle(cwEdge);
                        bool edgeConvex = edgeAngle < 180d;
                        bool cwEdgeConvex = cwEdgeAngle < 180d;
                        if (edgeConvex & cwEdgeConvex)
                        {
                            // Two convex node angles below 170 whose sum is within 60 of 180
                            // describe a gap that one new edge can close. For example, 100 and 110
                            // sum to 210 and pass, while 100 and 150 sum to 250 and fail, leaving
                            // the node for classification.
                            if (edgeAngle < 170d && cwEdgeAngle < 170d && System.Math.Abs(edgeAngle + cwEdgeAngle - 180d) < 60d)
                            {
                                nodeDone = true;
                                bool joined = false;
                                Teltazo.SolidsSharp.Polygon.IwPolyEdge farSplitEdge;
                                Teltazo.SolidsSharp.Polygon.IwPolyEdge nearSplitEdge;
                                // An angle under 30 degrees at edge is closed across that corner
                                // first, from cwEdge's start to edge's end, but only when that
                                // span is shorter than the gap.
                                if (edgeAngle < 30d)
                                {
                                    point = GetPoint(cwEdge.StartVertex);
                                    if (point.DistanceBetween(GetPoint(edge.EndVertex)) < gapDistance)
                                    {
                                        bool nearSplit = IterativeSplit(edge, edge.PolyFace, cwEdge.StartVertex, edge.EndVertex, out nearSplitEdge);
                                        joined = true;
                                    }
                                }
                                Teltazo.SolidsSharp.Polygon.IwPolyEdge cwSplitEdge;
                                bool cwPaved;
                                // Otherwise, an angle under 30 degrees at cwEdge is closed from
                                // farEdge's start to cwEdge's end. On success, current is stepped
                                // back and the node unmarked, so the loop's increment brings
                                // processing back to the same index on the changed face.
                                if (!joined && cwEdgeAngle < 30d)
                                {
                                    point = GetPoint(farEdge.StartVertex);
                                    if (point.DistanceBetween(GetPoint(cwEdge.EndVertex)) < gapDistance)
                                    {
                                        joined = true;
                                        if (IterativeSplit(edge, edge.PolyFace, farEdge.StartVertex, cwEdge.EndVertex, out cwSplitEdge))
                                        {
                                            if (!paved)
                                            {
                                                RemoveFailedPavingNode(row, nodes, out cwPaved);
                                            }
                                            current--;
                                            node.AlreadyPaved = false;
                                        }
                                    }
                                }
                                // With no corner cut made, the gap itself is closed, from
                                // farEdge's start to edge's end.
                                if (!joined && IterativeSplit(edge, edge.PolyFace, farEdge.StartVertex, edge.EndVertex, out farSplitEdge) && !paved)
                                {
                                    bool farPaved;
                                    RemoveFailedPavingNode(row, nodes, out farPaved);
                                }
                            }
                        }
                        else if (edgeAngle < 30d)
                        {
                            nodeDone = true;
                            Teltazo.SolidsSharp.Polygon.IwPolyEdge cornerSplitEdge;
                            bool cornerSplit = IterativeSplit(edge, edge.PolyFace, cwEdge.StartVertex, edge.EndVertex, out cornerSplitEdge);
                        }
                        else if (cwEdgeAngle < 30d)
                        {
                            nodeDone = true;
                            Teltazo.SolidsSharp.Polygon.IwPolyEdge sideSplitEdge;
                            if (IterativeSplit(edge, edge.PolyFace, farEdge.StartVertex, cwEdge.EndVertex, out sideSplitEdge))
                            {
                                if (!paved)
                                {
                                    bool sidePaved;
                                    RemoveFailedPavingNode(row, nodes, out sidePaved);
                                }
                                current--;
                                node.AlreadyPaved = false;
                            }
                        }
                    }
                    if (!nodeDone)
                    {
                        // Nodes not closed by a shortcut are classified. A RowEnd node gets no
                        // connection here, but it can still make the final connection below when
                        // it is the last node.
                        ClassifyNode(node);
                        if (node.NodeClass != NodeClassification.RowEnd)
                        {
                            bool handled = false;
                            bool rowStart = false;
                            // A node starts a run when it is first in the row, or when its
                            // clockwise neighbour is not the previous node's edge, which means the
                            // row is broken just before it.
                            if (current == 0)
                            {
                                rowStart = true;
                            }
                            else if (node.PolyEdge.CWPolyEdge != nodes[current - 1].PolyEdge)
                            {
                                rowStart = true;
                            }
                            if (rowStart)
                            {
                                // At a run start, a side-like node is paired with the following
                                // node through Split6Sided, and current is advanced so that the
                                // following node is skipped. A RowEndOrSide start that is not the
                                // first node counts as handled with no change.
                                if (node.NodeClass == NodeClassification.RowEndOrSide)
                                {
                                    if (current == 0)
                                    {
                                        if (nodes.Size < 2)
                                        {
                                            Teltazo.SolidsSharp.Core.IwAssert.Fails();
                                        }
                                        Split6Sided(node, nodes[1]);
                                        current++;

                                        handled = true;
                                    }
                                    else
                                    {
                                        handled = true;
                                    }
                                }
                                if (!handled && (node.NodeClass == NodeClassification.RowSide || node.NodeClass == NodeClassification.RowSideOrCorner))
                                {
                                    if (nodes.Size > current + 1)
                                    {
                                        Split6Sided(node, nodes[current + 1]);
                                        current++;

                                        handled = true;
                                    }
                                    else
                                    {
                                        // With no following node, a side start cannot be paired,
                                        // so a message is reported and the node falls through to
                                        // the general handling below.
                                        Teltazo.SolidsSharp.Core.IwAssert.Message(A.ac.ij(47694));
                                        handled = false;
                                    }
                                }
                                if (!handled && node.NodeClass == NodeClassification.RowCorner)
                                {
                                    if (nodes.Size < 2)
                                    {
                                        Teltazo.SolidsSharp.Core.IwAssert.Fails();
                                    }
                                    // A corner at a run start is connected and split through
                                    // ConnectAndSplitRow at fractions one third and one half.
                                    ConnectAndSplitRow(node, 0.3333333333333333, 0.5);
                                    handled = true;
                                }
                            }
                            if (!handled)
                            {
                                bool previousPaved = false;
                                // When processing reaches the second node and the first was
                                // classified RowEnd, that first node is dropped. previousPaved
                                // keeps the result, and together with a one-node previous row it
                                // moves currentFace to the node's own face.
                                if (current == 1)
                                {
                                    if (nodes[0].NodeClass == NodeClassification.RowEnd)
                                    {
                                        RemoveFailedPavingNode(row, nodes, out previousPaved);
                                    }
                                }
                                if (node.NodeClass == NodeClassification.RowSide || node.NodeClass == NodeClassification.RowSideOrCorner || node.NodeClass == NodeClassification.RowEndOrSide)
                                {
                                    Teltazo.SolidsSharp.Polygon.IwPolyFace splitFace;
                                    // Side-like nodes get one connection at fraction 0.5. Only a
                                    // successful connection counts as handled, and a face returned
                                    // from the split becomes the face paved next.
                                    if (AddUniqueConnection(node, 0.5, true, out splitFace) == IwStatus.Success)
                                    {
                                        handled = true;
                                        if (row.PreviousRow.Size == 1 & previousPaved)
                                        {
                                            currentFace = node.PolyEdge.PolyFace;
                                        }
                                        if (splitFace != null)
                                        {
                                            currentFace = splitFace;
                                        }
                                    }
                                }
                                if (node.NodeClass == NodeClassification.RowCorner || node.NodeClass == NodeClassification.RowCornerOrReversal)
                                {
                                    Teltazo.SolidsSharp.Polygon.IwPolyFace cornerFace;
                                    // Corner-like nodes try a connection at two thirds. When it
                                    // yields a face, paving moves there but the node is not marked
                                    // handled. When it yields none, the node counts as handled and
                                    // the row is split at one third and one half instead.
                                    Teltazo.SolidsSharp.Core.IwStatus cornerStatus = AddUniqueConnection(node, 0.6666666666666666, true, out cornerFace);
                                    if (cornerFace != null)
                                    {
                                        currentFace = cornerFace;
                                    }
                                    if (cornerFace == null)
                                    {
                                        handled = true;
                                        if (row.PreviousRow.Size == 1 & previousPaved)
                                        {
                                            currentFace = node.PolyEdge.PolyFace;
                                        }
                                        SplitRow(node, 0.3333333333333333, 0.5);
                                    }
                                }
                                if (node.NodeClass == NodeClassification.RowReversal)
                                {
                                    Teltazo.SolidsSharp.Polygon.IwPolyFace reversalFace;
                                    // A reversal gets a connection at 0.75 followed by two row
                                    // splits, first at 0.5 and 0.625, then at 0.25 and 0.375. It
                                    // counts as handled whatever the connection returns.
                                    Teltazo.SolidsSharp.Core.IwStatus reversalStatus = AddUniqueConnection(node, 0.75, true, out reversalFace);
                                    handled = true;
                                    if (row.PreviousRow.Size == 1 & previousPaved)
                                    {
                                        reversalClosed = true;
                                        currentFace = node.PolyEdge.PolyFace;
                                    }
                                    SplitRow(node, 0.5, 0.625);
                                    SplitRow(node, 0.25, 0.375);
                                }
                            }
                            if (handled)
                            {
                                paved = true;
                            }
                        }
                        // When the last node carries a connecting edge, it is joined across its
                        // face to the end of its counterclockwise neighbour. The method then
                        // returns after saving the current face, without reaching the code after
                        // the loop.
                        if (current == nodes.Size - 1 && node.ConnectingPolyEdge != null)
                        {
                            Teltazo.SolidsSharp.Polygon.IwPolyVertex startVertex = node.ConnectingPolyEdge.StartVertex;
                            // The split starts at the connecting edge's vertex that is not shared
                            // with the node's start. If that vertex is null, the node's own start
                            // vertex is used.
                            if (startVertex == node.PolyEdge.StartVertex)
                            {
                                startVertex = node.ConnectingPolyEdge.EndVertex;
                            }
                            if (startVertex == null)
                            {
                                startVertex = node.PolyEdge.StartVertex;
                            }
                            Teltazo.SolidsSharp.Polygon.IwPolyVertex endVertex = node.PolyEdge.CCWPolyEdge.EndVertex;
                            bool endsAtCorner = false;
                            // endsAtCorner is set when the end vertex's edge list is linked in the
                            // shape's paving boundary to a node classified RowCorner. In that
                            // case, a full quad is also closed on the new edge.
                            if (endVertex.EdgeList != null)
                            {
                                Teltazo.SolidsSharp.BrepOperations.IwPavingBoundary boundary = shape.PavingBoundary;
                                if (boundary.edgeLinks.ContainsKey(endVertex.EdgeList))
                                {
                                    if (boundary.edgeLinks[endVertex.EdgeList].NodeClass == NodeClassification.RowCorner)
                                    {
                                        endsAtCorner = true;
                                        System.Console.WriteLine("");
                                    }
                                }
                            }
                            try
                            {
                                Teltazo.SolidsSharp.Polygon.IwPolyEdge connectingEdge;
                                bool connected = IterativeSplit(node.PolyEdge, node.PolyEdge.PolyFace, startVertex, endVertex, out connectingEdge);
                                // When the next row has at least two nodes, its first node is
                                // marked paved and its second receives the new edge as its
                                // connecting edge. If a quad is closed at a corner, that edge is
                                // replaced by the counterclockwise neighbour of the quad's top
                                // edge.
                                if (row.NextRow.Size > 1)
                                {
                                    row.NextRow[0].AlreadyPaved = true;
                                    row.NextRow[1].ConnectingPolyEdge = connectingEdge;
                                }
                                if (endsAtCorner && connectingEdge != null)
                                {
                                    Teltazo.SolidsSharp.Polygon.IwPolyEdge topEdge = null;
                                    Teltazo.SolidsSharp.Polygon.IwPolyFace nextFace = null;
                                    Teltazo.SolidsSharp.Core.IwStatus closeStatus = CloseQuadOnEdge(connectingEdge, currentFace, out topEdge, out nextFace);
                                    if (nextFace != null)
                                    {
                                        currentFace = nextFace;
                                    }
                                    if (row.NextRow.Size > 1 && topEdge != null)
                                    {
                                        row.NextRow[0].AlreadyPaved = true;
                                        row.NextRow[1].ConnectingPolyEdge = topEdge.CCWPolyEdge;
                                    }
                                }
                            }
                            catch
                            {
                                // Any exception from the split or from closing the quad is
                                // reported as a message, and the current face is still saved on
                                // the shape below.
                                Teltazo.SolidsSharp.Core.IwAssert.Message(A.ac.ij(47715));
                            }
                            if (currentFace == null)
                            {
                                Teltazo.SolidsSharp.Core.IwAssert.Fails();
                            }
                            // Saving here lets the shape carry the face left over after the final
                            // connection.
                            shape.PolyFace = currentFace;
                            return;
                        }
                    }
                }
            }
            current++;
        }
        // Both ways of leaving the walk end here: running past the last node, or stopping at a
        // face of four or fewer edges. Either way, the face that paving should continue on is
        // stored.
        if (currentFace == null)
        {
            Teltazo.SolidsSharp.Core.IwAssert.Fails();
        }
        shape.PolyFace = currentFace;
    }

    /// <summary>
    /// Builds one quad on baseEdge inside face by adding two vertices offset from the edge's ends
    /// and joining them. On Success, remainingFace is the leftover face with more edges and
    /// nextTopEdge is the new top edge. Error is returned before any change when the edge is not on
    /// the latest quad face or the offsets keep crossing the face. Faces of five edges or fewer
    /// come back untouched as the remaining face.
    /// </summary>
    private Teltazo.SolidsSharp.Core.IwStatus CloseQuadOnEdge(
        Teltazo.SolidsSharp.Polygon.IwPolyEdge baseEdge,
        Teltazo.SolidsSharp.Polygon.IwPolyFace face,
        out Teltazo.SolidsSharp.Polygon.IwPolyEdge nextTopEdge,
        out Teltazo.SolidsSharp.Polygon.IwPolyFace remainingFace)
    {
        nextTopEdge = null;
        remainingFace = null;
        if (face.GetNumberOfPolyEdges() <= 5)
        {
            remainingFace = face;
            return IwStatus.Success;
        }
        Teltazo.SolidsSharp.Polygon.IwPolyEdge edge = baseEdge;
        // The quad is built from the side of baseEdge that lies on the most recent face in
        // quadFaces, taking the radial partner when needed. If neither side lies on it, Error is
        // returned.
        if (edge.PolyFace != quadFaces.LastElement)
        {
            edge = edge.Radial;
            if (edge.PolyFace != quadFaces.LastElement)
            {
                return IwStatus.Error;
            }
        }
        // Each new vertex is placed by adding the vector of the neighbouring edge at that end to
        // the end point, so the quad's sides follow the directions of the adjacent edges.
        Teltazo.SolidsSharp.Core.IwVector3d startOffset = edge.CWPolyEdge.CCWVector;
        Teltazo.SolidsSharp.Core.IwVector3d startTarget = edge.StartPoint + startOffset;
        Teltazo.SolidsSharp.Core.IwVector3d endOffset = edge.CCWPolyEdge.CWVector;
        Teltazo.SolidsSharp.Core.IwVector3d endTarget = edge.EndPoint + endOffset;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> hitPoints = Teltazo.SolidsSharp.Core.IwVector3d.Bin.RecycleArray();
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> hitEdges = Teltazo.SolidsSharp.Polygon.IwPolyEdge.Bin.RecycleArray();
        // Each test segment starts a millionth of the offset away from the edge's end, so that the
        // end vertex itself is not reported as a hit. A crossing halves the offset once, and a
        // second crossing returns Error before the face is changed.
        face.IntersectSegment(edge.StartPoint + 1e-06 * startOffset, startTarget, edge.Tolerance, hitPoints, hitEdges, null);
        if (hitPoints.Size > 0)
        {
            startTarget = edge.StartPoint + startOffset * 0.5;
            face.IntersectSegment(edge.StartPoint + 1e-06 * startOffset, startTarget, edge.Tolerance, hitPoints, hitEdges, null);
            if (hitPoints.Size > 0)
            {
                return IwStatus.Error;
            }
        }
        face.IntersectSegment(edge.EndPoint + 1e-06 * endOffset, endTarget, edge.Tolerance, hitPoints, hitEdges, null);
        if (hitPoints.Size > 0)
        {
            endTarget = edge.EndPoint + endOffset * 0.5;
            face.IntersectSegment(edge.EndPoint + 1e-06 * endOffset, endTarget, edge.Tolerance, hitPoints, hitEdges, null);
            if (hitPoints.Size > 0)
            {
                return IwStatus.Error;
            }
        }
        Teltazo.SolidsSharp.Polygon.IwPolyVertex startVertex;
        Teltazo.SolidsSharp.Polygon.IwPolyVertex endVertex;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge startLoopEdge;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge endLoopEdge;
        Teltazo.SolidsSharp.Polygon.IwPolyLoop startLoop;
        // Each target becomes a new vertex in its own loop of the face. The start vertex is tied
        // by a manifold mesh edge to baseEdge's counterclockwise neighbour, and the end vertex to
        // baseEdge; each is then registered at the current pave level.
        face.MakeSingleVertexLoop(startTarget, edge.Tolerance, out startVertex, out startLoopEdge, out startLoop);
        Teltazo.SolidsSharp.Polygon.IwPolyLoop endLoop;
        Teltazo.SolidsSharp.Polygon.IwPolyEdge splitEdge;
        MakeManifoldMeshEdge(startVertex, baseEdge.CCWPolyEdge, out splitEdge);
        AddVertex(startVertex, CurrentPaveLevel);
        face.MakeSingleVertexLoop(endTarget, edge.Tolerance, out endVertex, out endLoopEdge, out endLoop);
        MakeManifoldMeshEdge(endVertex, baseEdge, out splitEdge);
        Teltazo.SolidsSharp.Polygon.IwPolyFace otherFace;
        // MakeBoundaryEdge splits face between the two new vertices into face and otherFace; if it
        // fails, a computation error is thrown.
        if (!MakeBoundaryEdge(face, startVertex, endVertex, out splitEdge, out otherFace))
        {
            Teltazo.SolidsSharp.Core.IwAssert.Throw(Teltazo.SolidsSharp.Core.IwThrowExceptions.ComputationError);
        }
        int otherEdgeCount;
        // If both halves are still large (ten or more edges) and one has inner loops, the split is
        // undone by merging and redone in the reverse vertex order. A second bad result merges
        // again and returns Error with the merged face as the remaining face.
        if (face.GetNumberOfPolyEdges() >= 10 && otherFace.GetNumberOfPolyEdges() >= 10 && (face.GetNumberOfLoops() > 1 || otherFace.GetNumberOfLoops() > 1))
        {
            Teltazo.SolidsSharp.Polygon.IwPolyFace mergedFace;
            bool removed = face.PolyBrep.RemoveEdgeBetweenCoplanarFaces(splitEdge, true, face.GetNormal(), null, out mergedFace, false);
            face = mergedFace;
            bool resplit = MakeBoundaryEdge(face, endVertex, startVertex, out splitEdge, out otherFace);
            if (face.GetNumberOfPolyEdges() >= 10 && otherFace.GetNumberOfPolyEdges() >= 10 && (face.GetNumberOfLoops() > 1 || otherFace.GetNumberOfLoops() > 1))
            {
                Teltazo.SolidsSharp.Polygon.IwPolyFace remergedFace;
                bool removedAgain = face.PolyBrep.RemoveEdgeBetweenCoplanarFaces(splitEdge, true, face.GetNormal(), null, out remergedFace, false);
                face = remergedFace;
                otherFace = null;
                remainingFace = face;
                return IwStatus.Error;
            }
        }
        // Of the two halves, the one with more edges stays to be paved and the other becomes the
        // quad. On a tie, otherFace is kept and face becomes the quad.
        int faceEdgeCount = face.GetNumberOfPolyEdges();
        otherEdgeCount = otherFace.GetNumberOfPolyEdges();
        if (faceEdgeCount > otherEdgeCount)
        {
            remainingFace = face;
        }
        else
        {
            remainingFace = otherFace;
            otherFace = face;
        }
        AddVertex(endVertex, CurrentPaveLevel);
        // The top edge is the side of the split edge on the remaining face. It is recorded against
        // baseEdge and returned, so the caller can hand its neighbour to the next row.
        Teltazo.SolidsSharp.Polygon.IwPolyEdge topEdge = splitEdge;
        if (topEdge.PolyFace != remainingFace)
        {
            topEdge = topEdge.Radial;
        }
        AddTopEdge(topEdge, baseEdge);
        AddQuad(otherFace);
        nextTopEdge = topEdge;
        return IwStatus.Success;
    }

    /// <summary>
    /// Returns the ordinal stored for vertex. A vertex with no entry triggers a failed assertion
    /// and, if that call returns, yields 0.
    /// </summary>
    private int GetVertexOrdinal(Teltazo.SolidsSharp.Polygon.IwPolyVertex vertex)
    {
        if (vertexOrdinal.ContainsKey(vertex))
        {
            return vertexOrdinal[vertex];
        }
        Teltazo.SolidsSharp.Core.IwAssert.Fails();
        return 0;
    }

    /// <summary>
    /// Gives target the age and ordinal of source, replacing any ordinal target already had. source
    /// is read through the indexer with no presence check, so it needs an entry.
    /// </summary>
    private void CopyVertexOrdinal(Teltazo.SolidsSharp.Polygon.IwPolyVertex source, Teltazo.SolidsSharp.Polygon.IwPolyVertex target)
    {
        MyExtensionsQuadTess.SetAge(target, MyExtensionsQuadTess.GetAge(source));
        int ordinal = vertexOrdinal[source];
        // Removing any existing entry first lets Add succeed when target is already in the map.
        if (vertexOrdinal.ContainsKey(target))
        {
            bool removed = vertexOrdinal.Remove(target);
        }
        vertexOrdinal.Add(target, ordinal);
    }

    /// <summary>
    /// Returns the parameter point reached by walking distance along the 3D direction from uv on
    /// Surface, within the trimmed domain. It tries up to ten shrinking steps with point solves. If
    /// those fail, it uses where the plane of the step meets a boundary iso-curve, then the hit of
    /// the parameter ray with a domain edge, and finally the unchanged input uv.
    /// </summary>
    private Teltazo.SolidsSharp.Core.IwVector2d StepAlongSurface(Teltazo.SolidsSharp.Core.IwVector2d uv, Teltazo.SolidsSharp.Core.IwVector3d direction, double distance)
    {
        Teltazo.SolidsSharp.Core.IwVector2d startUV = uv;
        Teltazo.SolidsSharp.Core.IwExtent2d domain = UVDomainTrimmed;
        // Distances under 1e-12 return the input as it is, before any clamping.
        if (distance < 1e-12)
        {
            return uv;
        }
        if (!direction.IsUnitizedVector())
        {
            direction.Unitize();
        }
        // A start outside the domain is clamped onto it; startUV keeps the unclamped input for the
        // last fallback.
        if (!domain.ContainsPoint2d(uv))
        {
            uv = domain.ClampPoint2d(uv);
        }
        Teltazo.SolidsSharp.Core.IwVector2d diagonal = domain.DiagonalVector;
        Teltazo.SolidsSharp.Core.IwVector3d normal;
        Teltazo.SolidsSharp.Core.IwVector3d startPoint;
        Surface.EvaluatePoint(uv, out startPoint);
        Teltazo.SolidsSharp.Core.IwVector2d uvDirection;
        // The 3D direction is dropped into parameter space. If a step along it would leave the
        // domain, the step is cut to 85 percent of the room left; for example, a request of 10
        // with 4 available becomes 3.4.
        Teltazo.SolidsSharp.Core.IwStatus dropStatus = Surface.DropVector(uv, false, false, direction, out uvDirection);
        double clippedDistance = domain.ClipLine2d(uv, uvDirection, distance);
        if (clippedDistance < distance - 1e-12)
        {
            distance = clippedDistance * 0.85;
        }

        // targetUV and targetPoint are linear first guesses in parameter space and in 3D,
        // recomputed in each attempt from the current distance.
        Teltazo.SolidsSharp.Core.IwVector2d targetUV = uv + distance * uvDirection;
        Teltazo.SolidsSharp.Core.IwVector3d targetPoint = startPoint + distance * direction;
        Teltazo.SolidsSharp.Core.IwVector2d domainSize;
        Teltazo.SolidsSharp.Core.IwVector3d planeNormal;
        Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector2d> candidates;
        Teltazo.SolidsSharp.Core.IwSolutionArray solutions;
        // Each attempt projects the 3D target onto the surface, then solves for the point at
        // exactly distance along direction from the start. A failure or a boundary result shrinks
        // distance by a quarter, so the tenth attempt uses about 0.075 of the first distance.
        for (int attempt = 0; attempt < 10; attempt++)
        {
            targetUV = uv + distance * uvDirection;
            targetPoint = startPoint + distance * direction;

            bool solved = false;
            Teltazo.SolidsSharp.Core.IwSolution solution = default;
            Teltazo.SolidsSharp.Core.IwVector2d resultUV = default;

            double boundaryTolerance;
            Teltazo.SolidsSharp.Core.IwVector2d domainDiagonal = domain.DiagonalVector;

            boundaryTolerance = domainDiagonal.MaxDimension * 1e-12;
            // The local projection starts from the linear guess and is rejected if its result lies
            // more than a tenth of the domain span from uv in either parameter. A rejected or
            // boundary result falls back to a global solve, whose first solution is taken.
            Surface.LocalPointSolve(domain, Teltazo.SolidsSharp.Core.IwSolverOperationType.Minimize, targetPoint, targetUV, out solved, ref solution);
            if (solved)
            {
                targetUV = new Teltazo.SolidsSharp.Core.IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                Teltazo.SolidsSharp.Core.IwVector2d shift = uv - targetUV;
                if (System.Math.Abs(shift.x) > diagonal.x / 10d || System.Math.Abs(shift.y) > diagonal.y / 10d)
                {
                    solved = false;
                }
            }
            if (!solved || domain.IsPoint2dOnBoundary(targetUV, boundaryTolerance))
            {
                Teltazo.SolidsSharp.Core.IwSolutionArray globalSolutions = new Teltazo.SolidsSharp.Core.IwSolutionArray(2);
                Surface.GlobalPointSolve(domain, Teltazo.SolidsSharp.Core.IwSolverOperationType.Minimize, targetPoint, 0d, null, Teltazo.SolidsSharp.Core.IwSolutionRequestedType.Single, globalSolutions);
                if (globalSolutions.Size > 0)
                {
                    solved = true;
                    Teltazo.SolidsSharp.Core.IwSolution best = globalSolutions[0];
                    targetUV.x = best.m_vStart[0];
                    best = globalSolutions[0];
                    targetUV.y = best.m_vStart[1];
                }
            }
            if (solved)
            {
                if (!domain.IsPoint2dOnBoundary(targetUV, boundaryTolerance))
                {
                    Surface.EvaluateNormal(targetUV, false, false, out normal);
                    solved = false;
                    // The directed solve enforces the surface distance from startPoint. Only an
                    // interior result is accepted, and it is passed through
                    // AdjustForLooseConnections together with the start, both as 3D vectors built
                    // from the 2D points.
                    Surface.LocalPointSolve(domain, Teltazo.SolidsSharp.Core.IwSolverOperationType.DirectedAtGivenDistance, startPoint, targetUV, distance, direction, out solved, ref solution);
                    if (solved)
                    {
                        resultUV = new Teltazo.SolidsSharp.Core.IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                        if (!domain.IsPoint2dOnBoundary(resultUV, boundaryTolerance))
                        {
                            return new Teltazo.SolidsSharp.Core.IwVector2d(AdjustForLooseConnections(new Teltazo.SolidsSharp.Core.IwVector3d(uv), new Teltazo.SolidsSharp.Core.IwVector3d(resultUV), null));
                        }
                    }
                }
            }
            distance *= 0.75;
        }
        // When every attempt fails, the plane through startPoint, whose normal is built from
        // direction and the surface normal at uv, is intersected with the domain's boundary
        // iso-curves in u and v.
        uvDirection.Unitize();
        domainSize = domain.DiagonalVector;
        Surface.EvaluateNormal(uv, true, true, out normal);
        planeNormal = direction * normal;
        planeNormal.Unitize();
        candidates = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector2d>();
        solutions = new Teltazo.SolidsSharp.Core.IwSolutionArray(4);
        for (int paramIndex = 0; paramIndex < 2; paramIndex++)
        {
            Teltazo.SolidsSharp.Surface.IwSrfParamType paramType = paramIndex == 0 ? IwSrfParamType.U : IwSrfParamType.V;
            for (int side = 0; side < 2; side++)
            {
                // For each parameter, side 0 and side 1 select a domain corner, and that corner's
                // u or v value fixes the iso-curve; degenerate iso-curves are passed over.
                Teltazo.SolidsSharp.Core.IwVector2d corner = domain.Evaluate(side, side);
                double paramValue = (paramType == IwSrfParamType.U) ? corner.x : corner.y;
                Teltazo.SolidsSharp.Curve.IwCurve isoCurve;
                Surface.CreateIsoParametricCurve(paramType, paramValue, 1e-12, out isoCurve);
                if (!isoCurve.IsDegenerate())
                {
                    // The plane is passed to GlobalPropertyAnalysis as its normal plus the
                    // constant minus planeNormal dot startPoint, over each curve's natural
                    // interval.
                    isoCurve.GlobalPropertyAnalysis(isoCurve.NaturalInterval, IwCurvePropertyType.PlaneIntersection, -planeNormal.Dot(startPoint), planeNormal, 1e-12, solutions);
                    foreach (Teltazo.SolidsSharp.Core.IwSolution planeSolution in solutions)
                    {
                        double curveParam;
                        Teltazo.SolidsSharp.Core.IwVector2d candidate;
                        Teltazo.SolidsSharp.Core.IwSolutionEnd solutionStart = planeSolution.m_vStart;
                        curveParam = solutionStart[0];
                        // Each crossing becomes a uv point whose fixed coordinate is the iso value
                        // and whose other coordinate is the curve parameter.
                        candidate = new Teltazo.SolidsSharp.Core.IwVector2d(curveParam, curveParam);
                        if (paramType == IwSrfParamType.U)
                        {
                            candidate.x = paramValue;
                        }
                        else
                        {
                            candidate.y = paramValue;
                        }
                        candidates.Add(candidate);
                    }
                }
            }
        }
        if (candidates.Size > 0)
        {
            // The crossing whose surface point lies nearest to targetPoint is returned;
            // targetPoint still holds the point from the last and shortest attempt.
            double bestDistance = 1.7976931348623158e+307;
            Teltazo.SolidsSharp.Core.IwVector2d bestCandidate = default;
            foreach (Teltazo.SolidsSharp.Core.IwVector2d candidateUV in candidates)
            {
                Teltazo.SolidsSharp.Core.IwVector3d candidatePoint;
                Surface.EvaluatePoint(candidateUV, out candidatePoint);
                double candidateDistance = System.Math.Abs(targetPoint.DistanceBetweenSquared(candidatePoint));
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    bestCandidate = candidateUV;
                }
            }
            return bestCandidate;
        }
        // With no crossings, the parameter ray from uv is met with the domain edges it heads
        // towards, chosen by the signs of its components. The edge along u is tried first, then
        // the edge along v. A hit inside an edge's extent returns the point lineParam along the
        // unitized uv direction.
        int uSide = uvDirection.x > 0d ? 1 : 0;
        int vSide = uvDirection.y > 0d ? 1 : 0;
        Teltazo.SolidsSharp.Core.IwVector3d vEdgeStart = (Teltazo.SolidsSharp.Core.IwVector3d)domain.Evaluate(0d, vSide);
        Teltazo.SolidsSharp.Core.IwVector3d uEdgeStart = (Teltazo.SolidsSharp.Core.IwVector3d)domain.Evaluate(uSide, 0d);
        double lineParam, edgeParam;
        bool foundOnU = Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineLineClosestPoint((Teltazo.SolidsSharp.Core.IwVector3d)uv, (Teltazo.SolidsSharp.Core.IwVector3d)uvDirection, vEdgeStart, Teltazo.SolidsSharp.Core.IwVector3d.UnitX, out lineParam, out edgeParam);
        if (edgeParam >= 0d && edgeParam < domainSize.x)
        {
            return uv + uvDirection * lineParam;
        }
        bool foundOnV = Teltazo.SolidsSharp.Core.IwGeometryUtilities.LineLineClosestPoint((Teltazo.SolidsSharp.Core.IwVector3d)uv, (Teltazo.SolidsSharp.Core.IwVector3d)uvDirection, uEdgeStart, Teltazo.SolidsSharp.Core.IwVector3d.UnitY, out lineParam, out edgeParam);
        if (edgeParam >= 0d && edgeParam < domainSize.y)
        {
            return uv + uvDirection * lineParam;
        }
        return startUV;
    }
}
