/*
 * Builds quad faces over a polyhedral brep whose vertices are kept on a target mesh, paving row by
 * row with edge lengths driven by one average length. Minimum3DEdgeLength is half of that average
 * and Maximum3DEdgeLength is one and a half times it. GeneratePavedMesh builds a paving boundary
 * from one face of the previous pave level and pops its shapes one at a time for PaveRows.
 * Whenever a front error occurs, it rebuilds the boundary from the current level, and afterwards
 * it smooths over-long edge runs. PaveFront walks one front of paving nodes and, for each node,
 * either closes a corner or offsets columns and inserts quads according to the node's
 * classification. The remaining helpers pull vertices onto Mesh by ray fires or closest-point
 * queries and test for gaps in the mesh.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Linq;
namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {
        /// <summary>
        /// Only the average is stored; the minimum and maximum lengths derive from it. For example,
        /// an average of 2.0 gives a minimum of 1.0 and a maximum of 3.0.
        /// </summary>
        private double m_dAverage3DEdgeLength;
        private int m_iNumberRings;
        /// <summary>
        /// Target surface for every ray fire and closest-point query in this class.
        /// </summary>
        private IwMesh m_Mesh;
        [ThreadStatic]
        private static int m_iInfiniteLoopCounterInEdgeFaceFlipping;
        /// <summary>
        /// maximumAngleDeg goes to the base tessellator. Five-sided faces are always disabled for
        /// this surface type, whatever the caller passes.
        /// </summary>
        public IwQuadTessHardSurface(IwMesh mesh, int numberRings, double averageEdgeLength, double maximumAngleDeg = 180)
            : base(maximumAngleDeg)
        {
            Average3DEdgeLength = averageEdgeLength;
            AllowFiveSided = false;
            Mesh = mesh;
            NumberRings = numberRings;
        }
        public double Average3DEdgeLength
        {
            get { return m_dAverage3DEdgeLength; }
            set { m_dAverage3DEdgeLength = value; }
        }
        public double Minimum3DEdgeLength
        {
            // Half the average. GetBadSizedEdges uses it as the lower bound, and only for manifold
            // edges.
            get { return Average3DEdgeLength / 2; }
        }
        public double Maximum3DEdgeLength
        {
            // Used as the cap when deciding whether a closing edge, a pushed-back vertex or a
            // projection distance is acceptable.
            get { return 1.50 * Average3DEdgeLength; }
        }
        public int NumberRings
        {
            get { return m_iNumberRings; }
            set { m_iNumberRings = value; }
        }
        public IwMesh Mesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }
        /// <summary>
        /// A node counts as paved when its edge's clockwise neighbour no longer matches the one
        /// recorded in the node, meaning the topology changed after the front was built. It also
        /// counts as paved when the edge has no face, or when that face is already a processed
        /// quad.
        /// </summary>
        private bool IsNodeAlreadyPaved(IwPavingNode node)
        {
            IwPolyEdge polyEdge = node.PolyEdge;
            if (polyEdge.CWPolyEdge != node.CWPolyEdge)
            {
                return true;
            }
            if (polyEdge.PolyFace == null)
            {
                return true;
            }
            if (IsFaceProcessedQuad(polyEdge.PolyFace))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Paves one front built from firstRow. error set to true tells the caller to abandon this
        /// front; a plain return with error false means the front was consumed or was empty.
        /// </summary>
        private void PaveFront(IwPavingShape currentShape, IwPavingRow firstRow, out bool error)
        {
            // Used to detect spikes and near-zero corner angles. At these angles a new face would
            // be degenerate.
            double degAngleTolerance = 10.0;
            error = false;
            IwTArray<IwPavingNode> front = new IwTArray<IwPavingNode>();
            var t = front.Append(firstRow);
            // Only leading and trailing paved nodes are removed here. Paved nodes inside the front
            // stay and are skipped by the check in the loop.
            RemoveAlreadyPavedNodesFromFrontAndBack(front);
            if (front.Size == 0)
            {
                return;
            }
            // Vertex sizes must be set before any face is built, because the offset and insert
            // calls below rely on them.
            SetupDesiredQuadLengths(front);
            // Set once a node's paving succeeds; while it stays false, a successful corner face
            // uses up the last node of the previous row, which is then removed from it.
            bool firstNodeProcessed = false;
            IwPavingNode lastNode = front.LastElement;

            for (int i = 0; i < front.Size; i++)
            {
                IwPavingNode node = front[i];
                if (IsNodeAlreadyPaved(node))
                {
                    continue;
                }
                // Loops of six edges or fewer are tested as small closed loops and left unpaved.
                // This keeps the front from eating a hole that is about to close.
                if (node.PolyEdge.PolyLoop.GetNumberOfPolyEdges() <= 6)
                {
                    if (IsSmallClosedLoop(node.PolyEdge))
                    {
                        continue;
                    }
                }
                IwPolyEdge e = node.PolyEdge;
                // prev is one step clockwise from e, and next is two steps clockwise. The corner
                // tested below is therefore formed by e and prev, and closing it joins e's end to
                // next's start.
                IwPolyEdge prev = e.CWPolyEdge;
                IwPolyEdge next = prev.CWPolyEdge;
                // An angle under 10 degrees between e and prev means the two edges fold back on
                // each other. When e's start vertex has age zero, a connect-and-split is attempted
                // first. Either way, the front then ends with error.
                if (e.CCWVector.AngleBetweenInDegrees(prev.CWVector) < degAngleTolerance)
                {
                    if (e.StartVertex.GetAge() == 0)
                    {
                        IwPolyEdge newEdge, newCCW;
                        bool retVal;
                        if (ConnectAndSplitEdge(e, e.PolyFace, prev.StartVertex, e.EndVertex, out newEdge, out newCCW, out retVal))
                        {
                            if (!firstNodeProcessed)
                            {
                                bool deadEnd;
                                RemoveLastOfPreviousRow(firstRow, front, out deadEnd);
                            }
                        }
                    }
                    error = true;
                    return;
                }
                var eStartPointPrevEndPoint = GetPoint(prev.StartVertex);
                double lnPrev = eStartPointPrevEndPoint.DistanceBetween(GetPoint(prev.EndVertex));
                var eStartPointEndPoint = GetPoint(e.StartVertex);
                double lnE = eStartPointEndPoint.DistanceBetween(GetPoint(e.EndVertex));
                var nextStartPointEndPoint = GetPoint(next.StartVertex);
                double lnNext = nextStartPointEndPoint.DistanceBetween(GetPoint(next.EndVertex));
                double LmMaxPre = Math.Max(lnPrev, Math.Max(lnE, lnNext));
                var ePointEndNextPointStart = GetPoint(e.EndVertex);
                // Length of the diagonal that would close the corner at the shared vertex of e and
                // prev.
                double lnND = ePointEndNextPointStart.DistanceBetween(GetPoint(next.StartVertex));
                double lnN = e.Length();
                double lnD = prev.Length();
                bool bRightTurn = true;
                double LnMax = Math.Max(lnN, Math.Max(lnD, lnNext));
                // A diagonal more than 1.3 times the longest nearby edge is not treated as a
                // closable corner. For example, with all three edges 1.0, a diagonal of 1.4
                // exceeds 1.3 and is rejected.
                if (lnND > 1.30 * LnMax)
                {
                    bRightTurn = false;
                }
                if (bRightTurn)
                {
                    // Even a short diagonal is only used when IsFaceSpanningGapInMesh returns true
                    // for its endpoints.
                    bRightTurn = IsFaceSpanningGapInMesh(e.EndPoint, next.StartPoint);
                }
                if (lnND < Maximum3DEdgeLength & bRightTurn & true)
                {
                    double angleN = ComputeEdgeAngleDeg(e);
                    double angleD = ComputeEdgeAngleDeg(prev);
                    // Both angles below 180 degrees means a convex corner that a single closing
                    // edge can fill.
                    bool bNormalCorner = (angleN < 180.0) && (angleD < 180.0);
                    if (bNormalCorner)
                    {
                        // on excentric shapes it can make a long edge on the bottom corners
                        if (angleN < 190.0 && angleD < 190.0 && Math.Abs(angleN + angleD - 180.0) < 70.0)
                        {
                            IwPolyEdge newEdge;
                            bool retVal;
                            // For an aged start vertex, a shorter alternative diagonal, from
                            // next's start to prev's end, is tried first with e.
                            if (e.StartVertex.GetAge() > 0)
                            {
                                var nextStartPointPrevEndPoint = GetPoint(next.StartVertex);
                                if (nextStartPointPrevEndPoint.DistanceBetween(GetPoint(prev.EndVertex)) < lnND)
                                {
                                    // In this branch, a true result from CloseCorner ends the
                                    // front with error. A non-null newEdge without that result
                                    // moves on to the next node.
                                    if (CloseCorner(e, e.PolyFace, next.StartVertex, prev.EndVertex, out newEdge, out retVal))
                                    {
                                        error = true;
                                        return;
                                    }
                                    if (newEdge != null)
                                    {
                                        continue;
                                    }
                                }
                            }
                            // Closes the corner from prev. If this succeeds before any node has
                            // been paved, the previous row's last node is consumed and is removed
                            // from it.
                            if (CloseCorner(prev, e.PolyFace, next.StartVertex, e.EndVertex, out newEdge, out retVal))
                            {
                                if (!firstNodeProcessed)
                                {
                                    bool deadEnd;
                                    RemoveLastOfPreviousRow(firstRow, front, out deadEnd);
                                }
                            }
                            if (newEdge != null)
                            {
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // For a reflex corner, an angle under 10 degrees at either edge, combined
                        // with a true gap test across the corner, ends the front with error.
                        if (angleN < degAngleTolerance)
                        {
                            if (IsFaceSpanningGapInMesh(e.EndPoint, prev.StartPoint))
                            {
                                error = true;
                                return;
                            }
                        }
                        if (angleD < degAngleTolerance)
                        {
                            if (IsFaceSpanningGapInMesh(e.EndPoint, prev.StartPoint))
                            {
                                error = true;
                                return;
                            }
                        }
                    }

                }

                // The node is marked before its classification is used, so later
                // IsFaceProcessedQuad checks see it as handled.
                MarkPolyEdgeProcessed(node);
                if (i == 0)
                {
                    if (node.NodeClass == NodeClassification.RowEnd)
                    {
                        // The first node of the front, if it is a row end whose angle is close to
                        // straight, is downgraded to RowEndOrSide so it is paved like a side node.
                        if (node.AngleAtStartDeg > 180.0 - RowSideUpperTolDeg)
                        {
                            node.NodeClass = NodeClassification.RowEndOrSide;
                        }
                    }
                }
                CheckDiagnosticForProcessedFaces();
                // Pure row-end nodes build nothing here; only the corner-closing step at the
                // bottom of the loop can add a face for them.
                if (node.NodeClass != NodeClassification.RowEnd)
                {
                    bool nodeProcessed = false;
                    if (i == 1)
                    {
                        // The second node becomes a side node when the first node's angle is near
                        // straight, matching the reclassification done for node zero.
                        if (front[0].AngleAtStartDeg > 180.0 - RowSideUpperTolDeg)
                        {
                            node.NodeClass = NodeClassification.RowSide;
                        }
                    }
                    if (!nodeProcessed)
                    {
                        bool cornerStart = false;
                        if (i == 1)
                        {
                            // When the first node is a row end, the previous row's last node is
                            // removed. cornerStart records the dead-end result for the reversal
                            // case below.
                            if (front[0].NodeClass == NodeClassification.RowEnd)
                            {
                                RemoveLastOfPreviousRow(firstRow, front, out cornerStart);
                            }
                        }
                        if (node.NodeClass == NodeClassification.RowSide || node.NodeClass == NodeClassification.RowSideOrCorner ||
                            node.NodeClass == NodeClassification.RowEndOrSide)
                        {
                            IwPolyFace newFace;
                            // Side nodes offset a single column at half the desired length.
                            IwStatus paveStatus = OffsetColumnNode(node, 0.5, true, out newFace, out error);
                            if (error)
                            {
                                return;
                            }
                            if (paveStatus == IwStatus.Success)
                            {
                                nodeProcessed = true;
                            }
                            else
                            {
                                // On a failed side offset, the method looks at the following node.
                                // If that node is already paved, or there is no following node,
                                // the front ends with error. If the following node is a RowCorner,
                                // nothing is built for this node.
                                if (i + 1 < front.Size)
                                {
                                    if (!IsNodeAlreadyPaved(front[i + 1]))
                                    {
                                        if (front.Size > i + 1 && front[i + 1].NodeClass != NodeClassification.RowCorner)
                                        {
                                            double angle = ComputeEdgeAngleDeg(node.PolyEdge);
                                            bool bFaceBuilt = false;
                                            // When this node's angle is under 150 degrees, the
                                            // following node is offset on its own first. If that
                                            // fails, the two nodes are offset as a pair and the
                                            // loop skips past the second one.
                                            if (angle < 150)
                                            {
                                                paveStatus = OffsetColumnNode(front[i + 1], 0.5, true, out newFace, out error);
                                                if (paveStatus == IwStatus.Success)
                                                {
                                                    bFaceBuilt = true;
                                                }
                                            }
                                            if (!bFaceBuilt)
                                            {
                                                OffsetNodePair(node, front[i + 1], out error);
                                                if (error)
                                                {
                                                    return;
                                                }
                                                i++;
                                                node = front[i];
                                                nodeProcessed = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        error = true;
                                        return;
                                    }
                                }
                                else
                                {
                                    error = true;
                                    return;
                                }

                            }
                        }
                        if (node.NodeClass == NodeClassification.RowCorner || node.NodeClass == NodeClassification.RowCornerOrReversal)
                        {
                            IwPolyFace newFace;
                            // Corner nodes offset at two thirds of the length. If that returns
                            // Error and another node follows, the pair is offset instead.
                            // Otherwise, when no face came back, a quad is inserted at the node
                            // with factors one third and one half.
                            if (OffsetColumnNode(node, 2.0 / 3.0, true, out newFace, out error) == IwStatus.Error && i + 1 < front.Size)
                            {
                                OffsetNodePair(node, front[i + 1], out error);
                            }
                            else if (newFace == null)
                            {
                                nodeProcessed = true;
                                IwStatus retVal = InsertQuadAtNode(node, 1.0 / 3.0, 0.5, out error);
                                if (error || retVal == IwStatus.Error)
                                {
                                    return;
                                }
                            }
                            if (error)
                            {
                                return;
                            }
                        }
                        if (node.NodeClass == NodeClassification.RowReversal)
                        {
                            IwPolyFace newFace;
                            // Reversal nodes offset at three quarters, falling back to a pair
                            // offset on Error. Otherwise two quads are inserted at staggered
                            // factors, 0.5/0.625 and then 0.25/0.375, so that the turn gets stiff
                            // corners.
                            if (OffsetColumnNode(node, 0.75, true, out newFace, out error) == IwStatus.Error && i + 1 < front.Size)
                            {
                                OffsetNodePair(node, front[i + 1], out error);
                            }
                            else
                            {
                                if (error)
                                {
                                    return;
                                }
                                nodeProcessed = true;
                                if (firstRow.PreviousRow.Size == 1 & cornerStart)
                                {
                                    error = true;
                                }
                                IwStatus retVal = InsertQuadAtNode(node, 0.5, 0.625, out error); // stiff corners
                                if (error || retVal == IwStatus.Error)
                                {
                                    return;
                                }
                                retVal = InsertQuadAtNode(node, 0.25, 0.375, out error); // stiff corners
                                if (error || retVal == IwStatus.Error)
                                {
                                    return;
                                }
                            }

                        }
                    }
                    if (nodeProcessed)
                    {
                        // Once any node has been paved, later corner closings no longer trim the
                        // previous row.
                        firstNodeProcessed = true;
                    }
                }
                // The remaining gap at this node is closed with one edge when its face is still
                // not a processed quad. This happens either when this is the last node and it has
                // a connecting edge, or when the next edge's angle is at most 90 degrees plus
                // RowEndTolDeg.
                IwPolyEdge next1Edge = node.PolyEdge.CCWPolyEdge;
                bool AddTheLastFace = false;
                if (node.PolyEdge.PolyFace != null)
                {
                    if (!IsFaceProcessedQuad(node.PolyEdge.PolyFace))
                    {
                        if (!AddTheLastFace)
                        {
                            if (i == front.Size - 1)
                            {
                                if (node.ConnectingPolyEdge != null)
                                {
                                    AddTheLastFace = true;
                                }
                            }
                        }
                        if (!AddTheLastFace)
                        {
                            if (next1Edge.CalculatePositiveCCWAngleDeg() <= 90 + RowEndTolDeg)
                            {
                                AddTheLastFace = true;
                            }
                        }
                    }
                }
                if (AddTheLastFace)
                {
                    IwPolyVertex start = node.PolyEdge.CWPolyEdge.StartVertex;
                    IwPolyVertex end = node.PolyEdge.CCWPolyEdge.EndVertex;
                    try
                    {
                        // The closing edge runs from the clockwise edge's start to the
                        // counter-clockwise edge's end, and it is only made when it is shorter
                        // than the maximum length.
                        if (start.Point.DistanceBetween(end.Point) < Maximum3DEdgeLength)
                        {
                            IwPolyEdge retNewEdge;
                            bool retError;
                            CloseCorner(node.PolyEdge, node.PolyEdge.PolyFace, start, end, out retNewEdge, out retError);
                        }
                    }
                    catch
                    {
                        // An exception from the closing step is reported and swallowed, so the
                        // loop continues with the next node.
                        IwAssert.Message("exception");
                    }
                }
            }
        }
        /// <summary>
        /// Paves one level. deadEnd with no error means there was nothing to start from. A null
        /// boundary returns with both flags false.
        /// </summary>
        private void GeneratePavedMesh(out bool error, out bool deadEnd)
        {
            IwPolyFace currentLevelFirstFace;
            deadEnd = false;
            error = false;
            // The starting face comes from the previous level's loops, CurrentPaveLevel - 1, while
            // every boundary is built for the current level.
            currentLevelFirstFace = BuildSinglePaveFaceFromLargeLoops(CurrentPaveLevel - 1);
            if (currentLevelFirstFace == null)
            {
                deadEnd = true;
                return;
            }
            IwTArray<IwPolyFace> allFacesBeingPaved = new IwTArray<IwPolyFace>();
            allFacesBeingPaved.Add(currentLevelFirstFace);
            IwPavingBoundary currentBoundary = BuildPaveBoundary(allFacesBeingPaved, CurrentPaveLevel);
            if (currentBoundary == null)
            {
                return;
            }
            IwTArray<IwPolyEdge> effEdge = new IwTArray<IwPolyEdge>();
            // Face count recorded at the last front error. Together with the check below, it stops
            // the loop when repeated front errors add no faces.
            int nFacesBefore = 0;
            while (currentBoundary != null && currentBoundary.shapes.Size > 0)
            {
                // Shapes are taken from the end of the list, so the most recently added shape is
                // paved first.
                IwPavingShape currentShape = currentBoundary.shapes.LastElement;
                currentBoundary.shapes.RemoveLast();
                bool error1 = false;
                // Shapes whose face is no longer attached to a brep are dropped without paving.
                if (currentShape.PolyFace.PolyBrep != null)
                {
                    if (!IsPavedException(currentShape.PolyFace, effEdge))
                    {
                        bool frontError = false;
                        // A shape with neither inner nor outer rows has no front to pave.
                        if (currentShape.innerRows.Size == 0 && currentShape.outerRows.Size == 0)
                        {
                            continue;
                        }
                        PaveRows(currentShape, out error1, out frontError);
                        if (frontError)
                        {
                            int nFacesNow = PolyBrep.GetNumberPolyFaces();
                            // If a front error produced no new faces since the previous front
                            // error, paving would repeat forever, so the level stops with error
                            // and deadEnd.
                            if (nFacesNow == nFacesBefore)
                            {
                                error = true;
                                deadEnd = true;
                                return;
                            }
                            else
                            {
                                nFacesBefore = nFacesNow;
                            }

                            // The old boundary and all of its remaining shapes are discarded. The
                            // boundary is then rebuilt from the current level so that shapes
                            // reflect the faces just added.
                            currentBoundary.Dispose();
                            currentLevelFirstFace = BuildSinglePaveFaceFromLargeLoops(CurrentPaveLevel);
                            allFacesBeingPaved.ReSet();
                            if (currentLevelFirstFace != null)
                            {
                                allFacesBeingPaved.Add(currentLevelFirstFace);
                            }
                            currentBoundary = BuildPaveBoundary(allFacesBeingPaved, CurrentPaveLevel);
                        }

                        if (!error1)
                        {
                            error = true;
                            deadEnd = true;
                        }
                    }
                }
            }
            // Runs once after all shapes are done, then the graphics are cleared and redrawn.
            FixLongShortEdgesAfterPaveOneLevel();
            CheckDiagnosticForProcessedFaces();
            Gfx.Erase();
            Draw();
        }
        /// <summary>
        /// Looks at each run of four consecutive counter-clockwise edges on the current level's
        /// face. When none of the four is shorter than the average and their sum exceeds 5.5 times
        /// the average, the run is tightened. For example, with an average of 1.0, lengths 1.5,
        /// 1.4, 1.4 and 1.5 sum to 5.8 and trigger it. The end of the first edge moves to its 2/3
        /// point, the start of the fourth moves to its 1/3 point, and the vertices of the third
        /// edge's radial are projected onto the second edge's radial.
        /// </summary>
        public void FixLongShortEdgesAfterPaveOneLevel()
        {
            var level = CurrentPaveLevel;
            var face1 = BuildSinglePaveFaceFromLargeLoops(level);
            if (face1 == null)
            {
                return;
            }
            // The edge list is taken once up front, so the vertex moves made inside the loop do
            // not change which edges are visited.
            var polyEdges = face1.GetPolyEdges();
            foreach (var polyEdge in polyEdges)
            {
                double ledThis = polyEdge.Length();
                if (ledThis < Average3DEdgeLength)
                {
                    continue;
                }
                IwPolyEdge polyEdge2 = polyEdge.CCWPolyEdge;
                double led2 = polyEdge2.Length();
                if (led2 < Average3DEdgeLength)
                {
                    continue;
                }

                IwPolyEdge polyEdge3 = polyEdge2.CCWPolyEdge;
                double led3 = polyEdge3.Length();
                if (led3 < Average3DEdgeLength)
                {
                    continue;
                }

                IwPolyEdge polyEdge4 = polyEdge3.CCWPolyEdge;
                double led4 = polyEdge4.Length();
                if (led4 < Average3DEdgeLength)
                {
                    continue;
                }
                if (ledThis + led2 + led3 + led4 > Average3DEdgeLength * 5.5)
                {
                    polyEdge.EndVertex.Point = polyEdge.Evaluate(2.0 / 3.0);
                    polyEdge4.StartVertex.Point = polyEdge4.Evaluate(1.0 / 3.0);
                    MoveVerticesFromPolyEdgeToProjectionOnAnother(polyEdge3.Radial, polyEdge2.Radial);
                }
            }
        }
        /// <summary>
        /// Sets the desired size of each node's start vertex. Requires a non-empty list, since
        /// nodes[0] is read at once; PaveFront calls it only after its size check.
        /// </summary>
        public void SetupDesiredQuadLengths(IwTArray<IwPavingNode> nodes)
        {
            double lengthStart = nodes[0].PolyEdge.CWPolyEdge.Length();
            double lengthEnd = nodes.LastElement.PolyEdge.CCWPolyEdge.Length();
            bool firstEdgeTooSmall = false;
            bool lastEdgeTooSmall = false;
            double firstEdgeExtension = 0.0;
            double lastEdgeExtension = 0.0;
            // If the front closes on itself and does not start at a row end, both end lengths
            // become the mean length of the front's edges.
            if (nodes[0].PolyEdge.CWPolyEdge == nodes.LastElement.PolyEdge)
            {
                if (nodes[0].NodeClass != NodeClassification.RowEnd)
                {
                    double totalLength = 0;
                    for (int i = 0; i < nodes.Size; i++)
                    {
                        IwPolyEdge e = nodes[i].PolyEdge;
                        totalLength += e.Length();
                    }
                    lengthStart = lengthEnd = totalLength / nodes.Size;
                }
            }
            // A neighbour shorter than the average flags that end and gives it a size halfway
            // between the two. For example, with an average of 2.0 and an end length of 1.0, that
            // end gets 1.5. A neighbour longer than the maximum is simply reset to the average.
            if (lengthStart < m_dAverage3DEdgeLength)
            {
                firstEdgeTooSmall = true;
                firstEdgeExtension = (lengthStart + m_dAverage3DEdgeLength) / 2.0;
                lengthStart = m_dAverage3DEdgeLength;
            }
            if (lengthStart > Maximum3DEdgeLength)
            {
                lengthStart = m_dAverage3DEdgeLength;
            }
            if (lengthEnd < m_dAverage3DEdgeLength)
            {
                lastEdgeTooSmall = true;
                lastEdgeExtension = (lengthEnd + m_dAverage3DEdgeLength) / 2.0;
                lengthEnd = m_dAverage3DEdgeLength;
            }
            if (lengthEnd > Maximum3DEdgeLength)
            {
                lengthEnd = m_dAverage3DEdgeLength;
            }
            int first = 0;
            int last = nodes.Size;
            for (int i = 0; i < nodes.Size; i++)
            {
                double factor = i * 1.0 / last;
                if (first == 1)
                {
                    factor = (i - 1.0) / last;
                }
                IwPolyEdge e = nodes[i].PolyEdge;
                double len = lengthStart + factor * (lengthEnd - lengthStart);
                // The interpolated length is replaced by the average, so every start vertex gets
                // the average size, apart from the flagged first and last nodes.
                len = m_dAverage3DEdgeLength;
                SetVertexSize(e.StartVertex, len);
                // first stays 0, so the extension applies to the first node's start vertex. The
                // last node's start vertex gets lastEdgeExtension. With a single node, the
                // last-edge setting wins.
                if (firstEdgeTooSmall && i == first)
                {
                    SetVertexSize(e.StartVertex, firstEdgeExtension);
                }
                if (lastEdgeTooSmall)
                {
                    if (i == nodes.Size - 1)
                    {
                        SetVertexSize(e.StartVertex, lastEdgeExtension);
                    }
                }
            }
        }
        /// <summary>
        /// Trims from both ends until an unpaved node is found. It can leave the list empty, which
        /// PaveFront checks before going on.
        /// </summary>
        public void RemoveAlreadyPavedNodesFromFrontAndBack(IwTArray<IwPavingNode> nodes)
        {
            while (nodes.Size > 0)
            {
                if (!IsNodeAlreadyPaved(nodes[0]))
                {
                    break;
                }
                nodes.RemoveFirst();
            }
            while (nodes.Size > 0)
            {
                if (!IsNodeAlreadyPaved(nodes.LastElement))
                {
                    break;
                }
                nodes.RemoveLast();
            }
        }
        /// <summary>
        /// Moves a vertex a quarter of the way along its single edge that leads away from
        /// faceToPave. Lamina vertices are refused.
        /// </summary>
        public bool PushBackVertex(IwPolyVertex vert, IwPolyFace faceToPave)
        {
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>(), outerFaceEdges = new IwTArray<IwPolyEdge>();

            if (vert.IsLaminaVertex())
            {
                return false;
            }

            vert.GetStartingPolyEdges(edgeList);

            // An edge leads outward only if neither its own face nor its radial's face is
            // faceToPave. Exactly one such edge is required, otherwise the push direction would be
            // ambiguous.
            foreach (IwPolyEdge e in edgeList)
            {
                if (e.PolyFace != faceToPave)
                {
                    if (e.Radial.PolyFace != faceToPave)
                    {
                        outerFaceEdges.Add(e);
                    }
                }
            }

            if (outerFaceEdges.Size != 1)
            {
                return false;
            }

            // check for long edges
            IwVector3d origPt = vert.Point;
            bool error = false;
            vert.Point = outerFaceEdges[0].Evaluate(0.25);

            // If any starting edge becomes longer than the maximum after the move, the original
            // point is restored and the call reports failure.
            foreach (IwPolyEdge e in edgeList)
            {
                if (e.Length() > Maximum3DEdgeLength)
                {
                    error = true;
                }
            }
            if (error)
            {
                vert.Point = origPt;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Collects edges longer than the maximum, plus manifold edges shorter than the minimum.
        /// Returns null rather than an empty array, so callers must test for null.
        /// </summary>
        public IwTArray<IwPolyEdge> GetBadSizedEdges()
        {
            IwTArray<IwPolyEdge> badEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge e in PolyBrep.GetPolyEdges())
            {
                if (e.Length() > this.Maximum3DEdgeLength)
                {
                    badEdges.Add(e);
                }
                if (e.IsManifold())
                {
                    if (e.Length() < Minimum3DEdgeLength)
                    {
                        badEdges.Add(e);
                    }
                }
            }
            if (badEdges.Size == 0)
            {
                badEdges.Dispose();
                return null;
            }
            return badEdges;
        }

        /// <summary>
        /// Has no body, so the calls from PaveFront and GeneratePavedMesh do nothing.
        /// </summary>
        private void CheckDiagnosticForProcessedFaces()
        {
        }

        public override bool IsFaceFlippedAtEdge(IwPolyEdge edge)
        {
            // This surface type never reports a flipped face.
            return false;
        }
     
        public override double ComputeDesiredLength(IwPolyVertex vertex, double? optInteriorAngle=null)
        {
            // Sizing is uniform: the vertex and the interior angle are ignored.
            return Average3DEdgeLength;
        }
        /// <summary>
        /// Each vertex is moved to the nearer hit of two ray fires, along dir and against it, each
        /// reaching out to twice the maximum length. If only one ray hits, that hit is used. If
        /// neither hits, the closest mesh point within the same radius is used. If that also fails,
        /// the vertex stays where it is.
        /// </summary>
        private void MoveVerticesToProject(IwTArray<IwPolyVertex> verticesToMove, IwVector3d dir)
        {
            foreach (IwPolyVertex v in verticesToMove)
            {
                IwVector3d ptFound1, ptFound2, ptFoundReverse1, ptFoundReverse2;
                bool retVal1, retVal2;
                int uFace;
                Mesh.RayFireOnMesh(v.Point, dir, Maximum3DEdgeLength * 2, v.Tolerance, out retVal1, out ptFound1, out ptFound2, out uFace);
                Mesh.RayFireOnMesh(v.Point, -1 * dir, Maximum3DEdgeLength * 2, v.Tolerance, out retVal2, out ptFoundReverse1, out ptFoundReverse2, out uFace);

                if (retVal1 && retVal2)
                {
                    double dist1 = v.Point.DistanceBetween(ptFound1);
                    double dist2 = v.Point.DistanceBetween(ptFoundReverse1);
                    if (dist1 < dist2)
                    {
                        v.Point = ptFound1;
                    }
                    else
                    {
                        v.Point = ptFoundReverse1;
                    }
                }
                else if (retVal1 == true && retVal2 == false)
                {
                    v.Point = ptFound1;
                }
                else if (retVal2 == true && retVal1 == false)
                {
                    v.Point = ptFoundReverse1;
                }
                else
                {
                    if (GetClosestPointOnMesh(v.Point, Maximum3DEdgeLength * 2, v.Tolerance, out ptFound1))
                    {
                        v.Point = ptFound1;
                    }
                }
            }
        }
        /// <summary>
        /// Sums the start-vertex normals of the edges whose faces are not in surroundingFaces. It
        /// returns a direction, not a position.
        /// </summary>
        private IwVector3d GetPointWithStretchedNormal(IwPolyVertex vert, IwTArray<IwPolyFace> surroundingFaces)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vert.GetStartingPolyEdges(edges);
            IwVector3d combinedNormal = new IwVector3d(0, 0, 0);
            foreach (IwPolyEdge e in edges)
            {
                if (!surroundingFaces.Contains(e.PolyFace))
                {
                    combinedNormal += e.ComputeEdgeStartVertexNormal(true, false);
                }
            }
            // The vector is only normalized when it is clearly non-zero. If no edge contributes,
            // the zero vector is returned.
            if (combinedNormal.LengthSquared() > 1e-24)
            {
                combinedNormal.Unitize();
            }
            return combinedNormal;
        }
       /// <summary>
       /// Fires rays from the vertex along its reversed normal and then along its normal, and keeps
       /// the nearest hit as retNewPos. Returns true only when a hit exists and its distance is
       /// below lowerLimit. When it returns false, retNewPos may still hold a farther hit or the
       /// original point.
       /// </summary>
       private bool GetStretchPointToMakeFaceWithSmallestMaxLen(IwPolyVertex vert, IwTArray<IwPolyFace> surroundingFaces, double lowerLimit,
            double tolerance, out IwVector3d retNewPos)
        {
            retNewPos = vert.Point;
            // Starts above any realistic distance, so the first hit always replaces it. The test
            // at the end then tells "no hit" apart from a real one.
            double smallestMaxLen = 1.7976931348623158e+307;
            IwSolutionArray solution;
            solution = new IwSolutionArray(4);
            const int numDirections = 2;
            double confusionFactor = 1.7976931348623158e+307;
            IwVector3d startPt = vert.Point;
            IwPolyEdge e = vert.FirstPolyEdge;

            bool error;
            IwVector3d norm = ComputeVertexNormal(e, out error);
            if (error)
            {
                return false;
            }
            IwVector3d revNorm = -1 * norm;

            // try to find the normal to make a safe sized face but it will do the flip or closest seems point if we can't 
            IwVector3d[] normalDirections = new IwVector3d[numDirections];
            normalDirections[0] = revNorm;

            for (int dir = 0; dir < numDirections; dir++)
            {
                IwMeshSolverBVH.MeshPointSolve(Mesh, startPt, IwSolverOperationType.RayFire, IwSolutionRequestedType.Single, tolerance,
                    confusionFactor, normalDirections, solution);
                // The single direction slot is overwritten after the first solve, so the second
                // pass fires along the normal rather than its reverse.
                normalDirections[0] = norm;

                if (solution.Size != 0)
                {
                    IwSolution sol = solution[0];
                    double len = sol.m_vStart.m_dSolutionValue;
                    if (len < smallestMaxLen)
                    {
                        smallestMaxLen = len;
                        retNewPos = new IwVector3d(sol.m_vStart[0], sol.m_vStart[1], sol.m_vStart[2]);
                    }
                }
            }
            if (smallestMaxLen < 1.7976931348623158e+307 && smallestMaxLen < lowerLimit)
            {
                return true;
            }
            return false;
        }
        private bool GetClosestPointOnMesh(IwVector3d startpt, double maxDist, double tolerance, out IwVector3d closestPt)
        {
            IwVector3d normal;
            // The surface normal at the found point is discarded.
            return Mesh.CanGetClosestPointOnMeshWithRadius(startpt, maxDist, tolerance, out closestPt, out normal);
        }
        /// <summary>
        /// Treats the segment as crossing a gap when no mesh point lies within half its length of
        /// the midpoint. For example, points 4 apart are searched within a radius of 2 around their
        /// midpoint.
        /// </summary>
        public bool IsGapInMeshBetweenPoints(IwVector3d startPoint, IwVector3d endPoint)
        {
            double maxDist = startPoint.DistanceBetween(endPoint) / 2;
            IwVector3d midPoint = (startPoint + endPoint) / 2;
            IwVector3d closestPt;
            bool retVal = GetClosestPointOnMesh(midPoint, maxDist, Mesh.Tolerance, out closestPt);
            if (!retVal)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Try to make a face between two vertices being pulled separately to the mesh.
        /// </summary>
        private bool TryToMakeFace(IwPolyVertex vert1, IwPolyVertex vert2, out IwPolyEdge newPolyEdge, out IwPolyEdge newCCWPolyEdge)
        {
            // Samples the points at 20% and 80% of the way from vert1 to vert2. Each must have a
            // mesh point within the full distance between the vertices, and the normals found
            // there are used to build the edge. On any failure, both out edges stay null.
            newPolyEdge = newCCWPolyEdge = null;
            double tryDistance = vert1.Point.DistanceBetween(vert2.Point);
            IwVector3d nearVert1 = vert1.Point * 0.8 + vert2.Point * 0.2;
            IwVector3d nearVert2 = vert1.Point * 0.2 + vert2.Point * 0.8;
            IwVector3d closestPt1, closestPt2, normal1, normal2;
            if (!Mesh.CanGetClosestPointOnMeshWithRadius(nearVert1, tryDistance, vert1.Tolerance, out closestPt1, out normal1))
            {
                return false;
            }
            if (!Mesh.CanGetClosestPointOnMeshWithRadius(nearVert2, tryDistance, vert2.Tolerance, out closestPt2, out normal2))
            {
                return false;
            }
            if (!PolyBrep.CanMakeEdgeBetweenVerticesWithNormals(vert1, vert2, normal1, normal2, out newPolyEdge, out newCCWPolyEdge))
            {
                return false;
            }
            return true;
        }

    }
}
