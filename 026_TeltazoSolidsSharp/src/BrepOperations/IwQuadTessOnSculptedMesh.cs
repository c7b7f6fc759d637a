namespace Teltazo.SolidsSharp.BrepOperations
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Core;
    using Mesh;
    using Polygon;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    /// <summary>
    /// Quad tessellation class.
    /// </summary>
    /// <remarks>
    /// Quad Tessellation is a technique that involves creating an all Quadrilateral faced mesh. 
    /// The primary use case is in Finite Element Analysis. In order to improve FEA solver accuracy most solver benchmarks recommend
    /// using an Element size multiple times smaller than the smallest feature size of interest to the engineer.
    /// Quad tessellation creates a quadrilateral mesh based on a given surface and a desired element length. 
    /// it consists of a number of stages. 
    /// In order to improve the overall quality of interior elements we develop a Pave and Waddle algorithm. 
    /// We start midway and work our way out in a spiraling outwards manner.
    /// </remarks>
    public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
    {
        private double _average3DEdgeLength;
        private int _numberRings;
        private IwMesh _mesh;
        private bool _triangulate5Sided;
        [ThreadStatic]
        static int monitorThreads = 0;

        /// <summary>
        /// Constructor for the quad tessellator.
        /// </summary>
        /// <param name="numberRings"></param>
        /// <param name="averageEdgeLength"></param>
        /// <param name="maximumAngleDeg"></param>
        /// <param name="mesh">The mesh to constrain ztormal directions to.</param>
        public IwQuadTessOnSculptedMesh(IwMesh mesh, int numberRings, double averageEdgeLength, double maximumAngleDeg = 180.0) : base(maximumAngleDeg)
        {
            this.Average3DEdgeLength = averageEdgeLength;
            this.AllowFiveSided = false;
            this.Mesh = mesh;
            this.NumberRings = numberRings;
        }

        /// <summary>
        /// The desired edge length.
        /// </summary>
        public double Average3DEdgeLength
        {
            get { return _average3DEdgeLength; }
            set { _average3DEdgeLength = value; }
        }

        /// <summary>
        /// The desired minimum edge length.
        /// </summary>
        /// <remarks>
        /// By default 1/8 the ::Average3DEdgeLength.
        /// </remarks>
        public double Minimum3DEdgeLength
        {
            // With an average of 8, the minimum is 1 and the maximum is 12. Both follow any change
            // to Average3DEdgeLength.
            get { return this.Average3DEdgeLength / 8.0; }
        }

        /// <summary>
        /// The desired maximal edge length.
        /// </summary>
        /// <remarks>
        /// By default 1.5 times the ::Average3DEdgeLength.
        /// </remarks>
        public double Maximum3DEdgeLength
        {
            get { return 1.5 * this.Average3DEdgeLength; }
        }

        /// <summary>
        /// Paving levels setup.
        /// </summary>
        public int NumberRings
        {
            get { return _numberRings; }
            set { _numberRings = value; }
        }

        /// <summary>
        /// The mesh that sets the parameterization range.
        /// </summary>
        public IwMesh Mesh
        {
            get { return _mesh; }
            set { _mesh = value; }
        }

        /// <summary>
        /// Use 5 sided faces as an accpetable final configuration for portions of the quad mesh.
        /// </summary>
        public bool Triangulate5Sided
        {
            get { return _triangulate5Sided; }
            set { _triangulate5Sided = value; }
        }

        /// <summary>
        /// An edge with no face is treated as already paved, so boundary edges are never paved
        /// from.
        /// </summary>
        private bool IsEdgeStartAlreadyPaved(IwPavingNode node)
        {
            IwPolyEdge edge = node.PolyEdge;
            if (edge.PolyFace == null)
            {
                return true;
            }

            if (this.IsFaceProcessedQuad(edge.PolyFace))
            {
                return true;
            }
            return false;
        }

        private IwStatus InsertQuadsAroundNodes(
                     IwPavingShape currentShape,
                     IwPavingRow row,
                     out bool hasNewActiveShapes)
        {
            hasNewActiveShapes = false;

            IwTArray<IwPavingNode> nodes = new IwTArray<IwPavingNode>();
            int dummy = nodes.Append(row);

            // Trimming already-paved nodes from both ends can leave the list empty, which counts
            // as a finished row.
            this.RemoveAlreadyPavedNodesFromFrontAndBack(nodes);
            if (nodes.Size == 0)
            {
                return IwStatus.Success;  // done with this shape, all into the nodes already
            }

            this.SetupDesiredQuadLengths(nodes);

            IwPavingNode lastNode = nodes.LastElement;
            for (int i = 0; i < nodes.Size; i++)
            {
                IwPavingNode node = nodes[i];
                if (this.IsEdgeStartAlreadyPaved(node))
                {
                    continue; // positioned at the start edge of a node that has already been paved, move forward
                }

                // Loops of six edges or fewer that already form a small closed loop are skipped
                // even though they are still listed as active.
                if (node.PolyEdge.PolyLoop.GetNumberOfPolyEdges() <= 6 && this.IsSmallClosedLoop(node.PolyEdge))
                {
                    continue;  // the loop has already been paved, but still in the list of active nodes
                }

                int depthOfRecursion = 0;
                if (this.InsertQuadsAroundNode(node, depthOfRecursion) != IwStatus.Success)
                {
                    return IwStatus.Error;
                }

                // End condition
                // 1. The total size of the nodes is 1, i.e. the current node is the last node in the row
                // 2. The angle at the next ccw edge closes the row
                IwPolyEdge ccwPolyEdge = node.PolyEdge.CCWPolyEdge;

                bool doneWithNode = false;
                // The row is closed only while the node's face is still unpaved. It closes either
                // at the last node when a connecting edge exists, or when the next CCW corner is
                // at most 90 + RowEndTolDeg.
                if (node.PolyEdge.PolyFace != null)
                {
                    if (!this.IsFaceProcessedQuad(node.PolyEdge.PolyFace))
                    {
                        if (!doneWithNode)
                        {
                            if (i == (nodes.Size - 1))
                            {
                                if (node.ConnectingPolyEdge != null)
                                {
                                    doneWithNode = true;
                                }
                            }
                        }
                        if (!doneWithNode)
                        {
                            if (ccwPolyEdge.CalculatePositiveCCWAngleDeg() <= (90 + RowEndTolDeg))
                            {
                                doneWithNode = true;
                            }
                        }
                    }
                }

                if (doneWithNode)
                {
                    IwPolyVertex vertCWEdgeStartVertex = node.PolyEdge.CWPolyEdge.StartVertex;
                    IwPolyVertex vertCCWEdgeEnd = node.PolyEdge.CCWPolyEdge.EndVertex;
                    try
                    {
                        IwPolyEdge edge;
                        IwVector3d point = vertCWEdgeStartVertex.Point;
                        // The closing edge is added only when the gap is shorter than
                        // Maximum3DEdgeLength. A longer gap leaves the row open. Any exception
                        // here is reported as Error.
                        if (point.DistanceBetween(vertCCWEdgeEnd.Point) < this.Maximum3DEdgeLength)
                        {
                            bool success;
                            bool dummy321 = this.AddToRing(node.PolyEdge, node.PolyEdge.PolyFace, vertCWEdgeStartVertex, vertCCWEdgeEnd, out edge, out success);
                        }
                    }

                    catch
                    {
                        IwAssert.Message(@"close the ring");
                        return IwStatus.Error;
                    }
                }

                if (node.PolyEdge.PolyFace != null)
                {
                    if (!this.IsFaceProcessedQuad(node.PolyEdge.PolyFace))
                    {
                        // A new node is queued only when both neighbouring vertices are younger
                        // than this edge's end vertices. This means the CCW neighbour still
                        // belongs to the front being paved. Appending to nodes lengthens the loop
                        // that is running.
                        if (node.PolyEdge.EndVertex.GetAge() < node.PolyEdge.CCWPolyEdge.EndVertex.GetAge())
                        {
                            if (node.PolyEdge.StartVertex.GetAge() < node.PolyEdge.CWPolyEdge.StartVertex.GetAge())
                            {
                                // creating a new node would advance past the back edge, advance the next ccw edge a position,
                                // will push another node to the end of the parent node array.
                                IwPavingNode newNode = new IwPavingNode(node.PolyEdge.CCWPolyEdge);
                                nodes.Add(newNode);
                            }
                        }
                    }
                }
            }

            return IwStatus.Success;                     //all nodes paved, everybody's happy!
        }


        /// <summary>
        /// Inserts quads automatic(routine without selection).
        /// </summary>
        /// <param name="node">. The node.</param>
        /// <param name="depthOfRecursion">The depth of the recursion, monitors against infinite loops.</param>
        /// <returns>
        /// True if it succeeds, false if it fails.
        /// </returns>
        public IwStatus InsertQuadsAroundNode(IwPavingNode node, int depthOfRecursion)
        {
            depthOfRecursion += 1;           // prevent infinite recursion loops!
            double minAngleCorner = 10.0;

            if (node.PolyEdge.IsDisposed)
            {                                // massive failure, this is baaad
                IwAssert.Fails();            // stop
                return IwStatus.Error;
            }
            // A success here returns at once because the insertion may have disposed the node's
            // edge. The CCW neighbour is tried second.
            if (this.InsertStartingQuadHere(node.PolyEdge, minAngleCorner))
            {                                // try a quadrilateral at the node
                return IwStatus.Success;           // responses here must be ignored, since insertQuad might dispose "node"
            }
            if (this.InsertStartingQuadHere(node.PolyEdge.CCWPolyEdge, minAngleCorner))
            {                                // try a quadrilateral at the node
                return IwStatus.Success;           // responses here must be ignored, since insertQuad might dispose "node"
            }

            // This check comes after the two starting-quad tries, so even the deepest call still
            // gets a chance to place a quad before it returns Error.
            if (depthOfRecursion > 5)
            {
                return IwStatus.Error;             // don't recurse past this point, same results will obtain
            }

            // compute the new node angle, it changes as we insert quadrilaterals at the node
            node.AngleAtStartDeg = this.ComputeNodeAngle(node);

            // if the angle at the start is small, then drop a chord (clamping the angle) and return, do not continue
            if (node.AngleAtStartDeg < 135.0)
            {
                if (node.AngleAtStartDeg < 30.0)
                {
                    bool dummy321 = this.CloseChord(node.PolyEdge, true, node.AngleAtStartDeg);
                }

                return IwStatus.Success;
            }

            double v2AngleAtEnd = this.ComputeNodeAngle(node.PolyEdge.CWPolyEdge);

            double percentToInsertNewQuad = 0.5;
            // Wider start angles put the new quad further along the corner: 0.75 from 315 degrees,
            // 2/3 above 225 degrees, and 0.5 otherwise.
            if (node.AngleAtStartDeg >= 315.0)
            {
                percentToInsertNewQuad = (0.75);
            }
            else if (node.AngleAtStartDeg > 225.0)
            {                                       // interior angle
                percentToInsertNewQuad = (2.0 / 3.0);
            }
            else
            {
                percentToInsertNewQuad = 0.5;
            }

            // see if we need to move to the right to offset a very short previous edge 
            if (v2AngleAtEnd < 90.0)
            {
                // The quad is moved toward a sharp following corner only when the split is still
                // the even 0.5. For example, start angle 200 and end angle 60 give widthM1 = 100,
                // rem = 180 - 160 = 20, theta = 10, and a fraction of (100 - 10) / 200 = 0.45.
                if (percentToInsertNewQuad == 0.5)
                {
                    // take the quad toward the small angle by 1/2 the angle at the next node
                    double widthM1 = node.AngleAtStartDeg / 2.0;
                    double combined = widthM1 + v2AngleAtEnd;
                    double rem = 180.0 - combined;     // angle remaining after th negative quad
                    // If half the start angle plus the end angle reaches 180, there is no room
                    // left, so the fraction stays at 0.5.
                    if (rem > 0)                      // positive quad can fit
                    {
                        double theta = rem / 2.0;
                        percentToInsertNewQuad = (widthM1 - theta) / node.AngleAtStartDeg;
                    }
                }
            }

            IwStatus status1 = IwStatus.Error;
            if (v2AngleAtEnd > 135.0)
            {
                // insert from the end angle, in which the angle going up is small
                // bisect the next angle
                double percentAtEnd1 = 0.5;
                // Near-reflex end angles take a smaller slice from the end: 0.25 from 315 degrees,
                // 1/3 above 225 degrees, and 0.5 otherwise.
                if (v2AngleAtEnd >= 315)
                {
                    percentAtEnd1 = 0.25;
                }
                else if (v2AngleAtEnd > 225)
                {
                    percentAtEnd1 = 1.0 / 3.0;
                }
                status1 = this.InsertQuadFromEnd(node.PolyEdge.CWPolyEdge, percentAtEnd1, percentToInsertNewQuad);
            }
            else
            {
                // go to the end of the row
                bool outCCWNeighborStillToPave = false;
                IwPolyFace face;
                status1 = this.Create3DSolidQuad(
                    node, percentToInsertNewQuad,
                    true,
                    out face,
                    out outCCWNeighborStillToPave);
            }

            // The method recurses on the same node until a starting quad fits, the angle drops
            // below 135, or the depth passes 5. It stops if the node edge has been disposed by the
            // insertion.
            if (status1 == IwStatus.Success)
            {
                if (!node.PolyEdge.IsDisposed)
                {
                    IwStatus status2 = this.InsertQuadsAroundNode(node, depthOfRecursion);
                }
            }

            return status1;
        }


        /// <summary>
        /// Function to insert a starting quad at the given anchor edge node position.
        /// </summary>
        /// <param name="nodeEdge">. The node edge.</param>
        /// <param name="minAngleCorner">The minimum angle corner.</param>
        /// <returns>
        /// True if it succeeds, false if it fails.
        /// </returns>
        public bool InsertStartingQuadHere(IwPolyEdge nodeEdge, double minAngleCorner)
        {
            IwPolyEdge peB = nodeEdge;

            if (peB == null)
            {
                IwAssert.Fails();         // not going to happen
                return false;
            }
            IwPolyEdge peD = peB.CWPolyEdge;
            if (peD == null)
            {
                IwAssert.Fails();
                return false;
            }
            IwPolyEdge peE = peD.CWPolyEdge;

            // Both direction vectors must be non-zero, with squared length at least 1e-24, before
            // the angle between them means anything.
            if (peB.CCWVector.LengthSquared() < 1e-24 || peD.CWVector.LengthSquared() < 1e-24)
            {
                IwAssert.Fails(@"zero length ref dir vectors");
                return false;             // bail out, nothing else can be done
            }

            // if the two edges move in the same direction, this is an "ok" place to slice a quad
            // but it should not disgorge new ring members.
            if (peB.CCWVector.AngleBetweenInDegrees(peD.CWVector) < (minAngleCorner))
            {
                if (peB.StartVertex.GetAge() == 0)
                {
                    // can only insert ring at the starting edge of a node, the starting node has age == 0 only
                    if (Math.Abs(peB.StartPoint.DistanceBetween(peB.EndPoint)) < 1e-12)
                    {
                        return false;
                    }

                    IwPolyEdge newEdge;
                    IwPolyEdge otherEdge;
                    bool success;
                    if (this.AddToRing(peB, peB.PolyFace, peD.StartVertex, peB.EndVertex, out newEdge, out otherEdge, out success) == true)
                    {
                        return true;  // the quad has been inserted
                    }
                }
            }

            double d1 = this.GetPoint(peB.StartVertex).DistanceBetween(this.GetPoint(peB.EndVertex));
            double d2 = this.GetPoint(peD.StartVertex).DistanceBetween(this.GetPoint(peD.EndVertex));
            double d3 = this.GetPoint(peE.StartVertex).DistanceBetween(this.GetPoint(peE.EndVertex));
            double maxLength = Math.Max(d1, Math.Max(d2, d3));
            double BD = this.GetPoint(peB.EndVertex).DistanceBetween(this.GetPoint(peE.StartVertex));

            bool okBD = true;
            // The diagonal BD is rejected when it is more than 1.3 times the longest of the three
            // edges. For example, with edges 1, 1 and 1, a BD of 1.4 is refused. Otherwise it must
            // also pass the polar-pinch check and stay below Maximum3DEdgeLength.
            if (BD > (1.3 * Math.Max(peB.Length(), Math.Max(peD.Length(), d3))))
            {
                okBD = false;
            }
            else
            {
                okBD = this.AvoidPolarPinch(peB.EndPoint, peE.StartPoint);
            }

            if ((BD < this.Maximum3DEdgeLength) && okBD)
            {
                double angleBcorner = this.ComputeNodeAngle(peB);
                double angleDcorner = this.ComputeNodeAngle(peD);

                bool is90DegArray = true;
                if (angleBcorner >= 180.0)
                {
                    is90DegArray = false;
                }
                if (angleDcorner >= 180.0)
                {
                    is90DegArray = false;
                }

                if (is90DegArray)
                {                                      // both angles can support the new edge
                    // the angles at the two corners must sum to 180 deg
                    if (Math.Abs(angleBcorner + angleDcorner - 180.0) < (45.0))
                    {
                        IwPolyEdge newEdge;
                        bool success;
                        // For an aged start vertex, the other diagonal is tried first when it is
                        // shorter than BD. If it fails, the method falls back to the BD edge.
                        if (peB.StartVertex.GetAge() > 0)
                        {
                            if (this.GetPoint(peE.StartVertex).DistanceBetween(this.GetPoint(peD.EndVertex)) < BD)
                            {
                                IwPolyEdge ringEdge;
                                bool dummy;
                                if (this.AddToRing(peB, peB.PolyFace, peE.StartVertex, peD.EndVertex, out ringEdge, out dummy) == true)
                                {
                                    if (ringEdge != null)
                                    {
                                        return true;       // the quad has been inserted
                                    }
                                }
                            }
                        }
                        if (this.AddToRing(peD, peB.PolyFace, peE.StartVertex, peB.EndVertex, out newEdge, out success) == true)
                        {
                            if (newEdge != null)
                            {
                                return true;    // the quad has been inserted, care must be taken not to continue processing this cw node edge
                            }
                        }
                    }
                }
            }

            return false;
        }

        // pave one face level
        private IwStatus PaveOneLevel(out bool reject, out bool success)
        {
            success = false;
            reject = false;

            // The face is built from the previous level's loops. Rebuilds below use the current
            // level.
            IwPolyFace faceToPave = this.BuildSinglePaveFaceFromLargeLoops(this.CurrentPaveLevel - 1);
            if (faceToPave == null)
            {                                          // this happens when no interior faces are of quad processing type
                success = true;               // don't do anything more
                return IwStatus.Success;
            }
            IwTArray<IwPolyFace> feces = new IwTArray<IwPolyFace>();
            feces.Add(faceToPave);
            IwPavingBoundary boundaries = this.BuildPaveBoundary(feces, this.CurrentPaveLevel);

            if (boundaries == null)
            {
                return IwStatus.Success;
            }

            IwTArray<IwPolyEdge> edgesUsed = new IwTArray<IwPolyEdge>();

            // this loop walks the list of polyshapes looking for places to insert quads
            int count = 0;
            while (boundaries != null)
            {
                if ((boundaries.shapes.Size <= 0))
                {
                    break;
                }

                // Shapes are taken from the end of the list, so the most recently built shape is
                // paved first.
                IwPavingShape shape = boundaries.shapes.LastElement;
                boundaries.shapes.RemoveLast();
                bool doneWithShape = false;
                if (shape.PolyFace.PolyBrep == null)
                {                                         // this means the face has
                    continue;                       // already been disposed
                }
                if ((this.AtFrozenEdge(shape.PolyFace, edgesUsed)))
                {
                    continue;
                }
                bool rebuildBoundary = false;
                if ((shape.innerRows.Size == 0) && (shape.outerRows.Size == 0))
                {
                    break;
                }

                // fill up the shape with the available rows
                IwStatus xstatus = this.InsertQuadsAroundNodes(shape, out doneWithShape, out rebuildBoundary);

                if ((xstatus != IwStatus.Success))
                {
                    return xstatus;
                }

                if ((rebuildBoundary))
                {
                    // the polybrep may have changed, create the list again to make sure we have
                    // an updated list of faces.
                    int nFaces = this.PolyBrep.GetNumberPolyFaces();
                    // If a rebuild sees the same face count as the previous rebuild, nothing was
                    // consumed between the two passes, so the method returns Error to avoid
                    // cycling forever. count starts at 0, so the first rebuild never trips this.
                    if (nFaces == count)
                    {
                        return IwStatus.Error;    // no faces were deleted on the last pass, indicating a problem, return fast
                    }
                    count = nFaces;

                    // delete the unpaved boundary in the shapes list
                    // this will force a new rebuild of the shapes list
                    boundaries.Dispose();
                    IwPolyFace newLevelMinus1Face = null;
                    newLevelMinus1Face = this.BuildSinglePaveFaceFromLargeLoops(this.CurrentPaveLevel);
                    feces.ReSet();
                    if (newLevelMinus1Face != null)
                    {
                        feces.Add(newLevelMinus1Face);
                    }
                    boundaries = this.BuildPaveBoundary(feces, this.CurrentPaveLevel);
                }

                // An unfinished shape does not fail the level. It sets reject together with
                // success so the caller can start again with another method.
                if ((!doneWithShape))
                {
                    reject = true;         // start again and try another method.
                    success = true;
                }
            }

            this.FixLongShortEdgesAfterPaveOneLevel();

            return IwStatus.Success;
        }

        /// <summary>
        /// Adjusts edge lengths in the vicinity of edges spanning long boundaries.
        /// </summary>
        public void FixLongShortEdgesAfterPaveOneLevel()
        {
            IwPolyFace face = this.BuildSinglePaveFaceFromLargeLoops(this.CurrentPaveLevel);
            if (face == null)
            {
                return;
            }

            foreach (IwPolyEdge edge in face.GetPolyEdges())
            {
                double dis1 = edge.Length();

                if (dis1 < this.Average3DEdgeLength)
                {
                    continue;
                }

                IwPolyEdge ccw1 = edge.CCWPolyEdge;
                double dis2 = ccw1.Length();
                if (dis2 < this.Average3DEdgeLength)
                {
                    continue;
                }

                IwPolyEdge ccw2 = ccw1.CCWPolyEdge;
                double dis3 = ccw2.Length();
                if (dis3 < this.Average3DEdgeLength)
                {
                    continue;
                }

                IwPolyEdge ccw3 = ccw2.CCWPolyEdge;
                double dis4 = ccw3.Length();
                if (dis4 < this.Average3DEdgeLength)
                {
                    continue;
                }

                double start = dis1 + dis2 + dis3 + dis4;

                // This runs only when four consecutive edges are each at least the average length
                // and together exceed 5.5 averages. For example, with an average of 1, lengths
                // 1.5, 1.5, 1.4 and 1.2 sum to 5.6. The first end vertex then moves to 2/3 along
                // its edge and the last start vertex to 1/3 along, which shortens the two middle
                // edges.
                if (start > (5.5 * this.Average3DEdgeLength))
                {
                    edge.EndVertex.Point = edge.Evaluate(2.0 / 3.0);
                    ccw3.StartVertex.Point = ccw3.Evaluate(1.0 / 3.0);

                    // Normals are rechecked only when the middle edge has a radial partner,
                    // because ccw1.Radial is passed along with it.
                    if (ccw2.Radial != null)
                    {
                        this.CheckZtormalsForPaveLevel(ccw2.Radial, ccw1.Radial);
                    }
                }
            }
        }

        // pave up to the next adjacent level one level at a time
        /// <summary>
        /// Fills the face with quads from the free edge toward the inside of the face.
        /// </summary>
        // we are starting at the edge between two sculpted meshes, where they intersect and proceeding inward
        private void CoverFace()
        {
            IwPolyFace faceToPave = this.BuildSinglePaveFaceFromLargeLoops(0);
            HashSet<IwPolyEdge> dualEdgesToDelete = new HashSet<IwPolyEdge>();

            // get all the boundary edges, start at each one and fill up.
            IwTArray<IwPolyEdge> edgesToTry = this.PolyBrep.GetPolyEdges();
            IwTArray<IwPolyEdge> availableBoundaryEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyEdge tryEdge in edgesToTry)
            {
                // Only manifold edges are collected as starting edges. With none, the face is left
                // as it is.
                if (tryEdge.IsManifold())
                {
                    availableBoundaryEdges.Add(tryEdge);
                }
            }

            int entriesM1 = availableBoundaryEdges.Size;
            if (entriesM1 == 0)
            {
                return;            // done, and there are no red boundary to process
            }

            // now pave around the edges that have been discovered
            int numProc = System.Environment.ProcessorCount;
            // Each worker gets a contiguous block of about entriesM1 / ProcessorCount boundary
            // edges, with at least one per block. For example, 10 edges on 4 processors gives
            // blocks of 2, so 5 blocks share the threads.
            Partitioner<Tuple<int, int>> range = Partitioner.Create(0, entriesM1, Math.Max(1, entriesM1 / numProc));


            var result = Parallel.ForEach(range, ((tpl, loopState) =>
     {
         // monitorThreads is ThreadStatic, so the count is per thread. A body that starts on a
         // thread already inside this loop body asserts and returns without walking its block.
         if (monitorThreads > 0)
         {
             IwAssert.Fails("Run away recursion!");
             return;                  // this is a kludge to work around the infinite recursion problem
         }
         monitorThreads++;
         for (int i = tpl.Item1; i < tpl.Item2; i++)
         {
             IwPolyEdge manifoldEdge = availableBoundaryEdges[i];
             // All workers add to the one shared dualEdgesToDelete set while they walk. It is only
             // read after Parallel.ForEach has returned.
             this.CircularWalkPolyFacesFromStartEdge(manifoldEdge, 40000, dualEdgesToDelete);
         }
         monitorThreads--;
     })); // end parallel foreach
            if (dualEdgesToDelete.Count > 0)
            {
                // now the loops have been closed, and we can fill the center death blossom with quads

                IwTArray<IwPolyFace> newFaceArray = new IwTArray<IwPolyFace>();
                // The vertex set is taken before subdivision, so only edges whose two vertices are
                // both new can pass. Adding each accepted edge's vertices means no vertex is
                // shared between two passed edges.
                HashSet<IwPolyVertex> vertexSet = this.PolyBrep.GetPolyVertices().CreateHashSet();
                // This runs only after every parallel walk has finished, because the subdivision
                // changes the shared PolyBrep.
                IwPolyBrep.DoubleEdgeSubdivide(dualEdgesToDelete, newFaceArray, false);

                IwTArray<IwPolyEdge> passList;

                IwTArray<IwPolyEdge> allEdges = this.PolyBrep.GetPolyEdges();

                HashSet<IwPolyEdge> skipHash = new HashSet<IwPolyEdge>();
                passList = new IwTArray<IwPolyEdge>();

                foreach (IwPolyEdge edge in allEdges)
                {
                    if (skipHash.Contains(edge))
                    {
                        continue;
                    }

                    if (!edge.IsManifold())
                    {
                        continue;
                    }

                    if (vertexSet.Contains(edge.StartVertex) || vertexSet.Contains(edge.EndVertex))
                    {
                        continue;                  // edge vertext do not conform, exclude from smoothing
                    }

                    // Only edges whose own face is faceToPave and whose radial face is a different
                    // face are kept.
                    if (edge.Radial.PolyFace == faceToPave)
                    {
                        continue;
                    }
                    if (edge.PolyFace != faceToPave)
                    {
                        continue;
                    }

                    passList.Add(edge);
                    skipHash.Add(edge);
                    skipHash.Add(edge.Radial);
                    vertexSet.Add(edge.StartVertex);
                    vertexSet.Add(edge.EndVertex);
                }

                IwTArray<IwPolyVertex> smoothingVertices = new IwTArray<IwPolyVertex>();

                foreach (IwPolyEdge radEdge in passList)
                {
                    // The radial face's normal is read before
                    // DropMiddleEdgeToMeshWithCircularWalk, and the same normal is used again for
                    // DropEdgeToMeshAlongNormal.
                    IwVector3d normal = radEdge.Radial.PolyFace.GetNormal(true);
                    this.DropMiddleEdgeToMeshWithCircularWalk(radEdge.CWPolyEdge.StartPoint, radEdge.CCWPolyEdge.EndPoint, radEdge, normal);
                    IwPolyEdge re = radEdge.Radial.CCWPolyEdge.CCWPolyEdge;
                    smoothingVertices.Add(re.StartVertex);
                    smoothingVertices.Add(re.EndVertex);
                    this.UpdateVertexOrdinal(re.StartVertex);
                    this.UpdateVertexOrdinal(re.EndVertex);
                    DropEdgeToMeshAlongNormal(re, normal);
                }

                // Every non-lamina vertex is repositioned, not just the new ones. Lamina vertices
                // keep their points.
                foreach (IwPolyVertex vert in this.PolyBrep.GetPolyVertices())
                {
                    if (vert.IsLaminaVertex())
                    {
                        continue;
                    }
                    vert.Point = this.GetNewVertexPosition(vert.Point);
                }

                this.FixPolyVert();
                // Smoothing stops at a tolerance of Minimum3DEdgeLength /
                // SmoothingConvergenceRatio. The edge checks run both before and after it.
                this.SmoothInteriorVertices(smoothingVertices, this.Minimum3DEdgeLength / SmoothingConvergenceRatio, null);
                this.FixPolyVert();
            }
        }

        private void SnapNewQuadVerticesIntoTheMesh(IwTArray<IwPolyVertex> newVertices, IwVector3d normalDirection)
        {
            foreach (IwPolyVertex vert in newVertices)
            {
                // get mesh at this point
                IwVector3d uniqueNormal;
                bool intersect1, intersect2;
                IwVector3d pt1, pt2;
                IwVector3d outVert1, outVert2;
                int ndx;
                // The vertex is probed along both directions of the normal, up to twice the
                // maximum edge length. It snaps to the nearer hit. If neither ray hits, it falls
                // back to the closest mesh point, and if that also fails the vertex is left where
                // it is.
                this.Mesh.RayFireOnMesh(vert.Point, normalDirection, this.Maximum3DEdgeLength * 2.0, vert.Tolerance, out intersect1, out outVert1, out uniqueNormal, out ndx);
                this.Mesh.RayFireOnMesh(vert.Point, -normalDirection, this.Maximum3DEdgeLength * 2.0, vert.Tolerance, out intersect2, out outVert2, out uniqueNormal, out ndx);
                if (intersect1 && intersect2)
                {
                    // set the vertex point to the closest point
                    double dis1 = vert.Point.DistanceBetween(outVert1);
                    double Dis2 = vert.Point.DistanceBetween(outVert2);
                    if (dis1 < Dis2)
                        vert.Point = outVert1;
                    else
                        vert.Point = outVert2;
                    continue;
                }
                else if (intersect1 && !intersect2)
                {
                    // set the vertex point to the closest point
                    vert.Point = outVert1;
                    continue;
                }
                else if (intersect2 && !intersect1)
                {
                    // set the vertex point to the closest point
                    vert.Point = outVert2;
                    continue;
                }

                bool atMeshPoint = this.GetClosestPointOnMesh(vert.Point, this.Maximum3DEdgeLength * 2.0, vert.Tolerance, out pt1);

                if (atMeshPoint)
                {
                    vert.Point = pt1;
                }
            }
        }

        public void SetupDesiredQuadLengths(IwTArray<IwPavingNode> nodes)
        {
            double startLength = nodes[0].PolyEdge.CWPolyEdge.Length();
            double endLength = nodes[nodes.Size - 1].PolyEdge.CCWPolyEdge.Length();


            // When the row wraps around to itself and is not a row end, both end lengths become
            // the mean node edge length. For example, edges 2, 4 and 3 give 3.
            if (nodes[0].PolyEdge.CWPolyEdge == nodes[nodes.Size - 1].PolyEdge)
            {
                if (nodes[0].NodeClass != NodeClassification.RowEnd)       // this is a 1 sided node
                {
                    double nodeSize = 0.0;
                    for (int i = 0; i < nodes.Size; i++)
                    {
                        IwPolyEdge edge = nodes[i].PolyEdge;
                        nodeSize += edge.Length();
                    }

                    startLength = endLength = nodeSize / nodes.Size;
                }
            }

            bool adjStart = false;
            bool adjEnd = false;
            double adjustedValStart = 0.0;
            double adjustedValEnd = 0.0;

            // A short end is raised to the average, and its own vertex is given the midpoint. For
            // example, 0.6 with an average of 1 gives 0.8. An end longer than the maximum is reset
            // to the average.
            if (startLength < this.Average3DEdgeLength)
            {
                adjStart = true;
                adjustedValStart = (startLength + this.Average3DEdgeLength) / 2.0;
                startLength = this.Average3DEdgeLength;
            }
            if (startLength > this.Maximum3DEdgeLength)
            {
                startLength = this.Average3DEdgeLength;
            }

            if (endLength < this.Average3DEdgeLength)
            {
                adjEnd = true;
                adjustedValEnd = (endLength + this.Average3DEdgeLength) / 2.0;
                endLength = this.Average3DEdgeLength;
            }
            if (endLength > this.Maximum3DEdgeLength)
            {
                endLength = this.Average3DEdgeLength;
            }

            int start = 0;
            int end = nodes.Size;

            for (int i = start; i < nodes.Size; i++)
            {
                double t = (i) * 1.0 / (end);
                if (start == 1)
                {
                    t = (i - 1.0) / end;
                }

                IwPolyEdge edge = nodes[i].PolyEdge;
                double size = startLength + t * (endLength - startLength);
                // Every vertex's target is the average length. Only the first and last vertices
                // can receive the midpoint values set just below.
                size = (this.Average3DEdgeLength);
                this.SetVertexSize(edge.StartVertex, size);
                if (adjStart)
                {
                    if (i == start)
                        this.SetVertexSize(edge.StartVertex, adjustedValStart);
                }
                if (adjEnd)
                {
                    if (i == (nodes.Size - 1))
                    {
                        this.SetVertexSize(edge.StartVertex, adjustedValEnd);
                    }
                }
            }
        }

        public void RemoveAlreadyPavedNodesFromFrontAndBack(IwTArray<IwPavingNode> nodes)
        {
            // remove all nodes at the front and back that have been paved

            // front of list
            while (nodes.Size > 0)
            {
                if (!this.IsEdgeStartAlreadyPaved(nodes[0]))
                {
                    break;
                }

                nodes.RemoveFirst();
            }

            // back of list
            while (nodes.Size > 0)
            {
                if (!this.IsEdgeStartAlreadyPaved(nodes.LastElement))
                {
                    break;
                }

                nodes.RemoveLast();
            }

            // since we are looking at edge starts, and closed loops only contain 1 vertex, the 
            // nodes can go empty
        }

        public bool PushBackVertex(IwPolyVertex vert, IwPolyFace faceToPave)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> otherFaces = new IwTArray<IwPolyEdge>();
            if (vert.IsLaminaVertex())
            {
                return false;
            }

            vert.GetStartingPolyEdges(edges);
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.PolyFace != faceToPave)
                {
                    if (edge.Radial.PolyFace != faceToPave)
                    {
                        otherFaces.Add(edge);
                    }
                }
            }

            // A vertex is moved only when exactly one of its edges lies outside faceToPave on both
            // of its sides.
            if (otherFaces.Size != 1)
            {
                return false;
            }

            IwVector3d origPoint = vert.Point;
            bool orig = true;
            // The vertex moves a quarter of the way along that outside edge. If any of its edges
            // then exceeds Maximum3DEdgeLength, the original point is restored and the method
            // returns false.
            vert.Point = otherFaces[0].Evaluate(0.25);
            foreach (IwPolyEdge tryEdge in edges)
            {
                if (tryEdge.Length() > this.Maximum3DEdgeLength)
                {
                    orig = false;
                }
            }

            if (!orig)
            {
                vert.Point = origPoint;
                return false;
            }

            return true;
        }

        public IwTArray<IwPolyEdge> GetBadSizedEdges()
        {
            IwTArray<IwPolyEdge> result = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge edge in this.PolyBrep.GetPolyEdges())
            {
                // Any edge counts as too long, but only manifold edges count as too short. The
                // method returns null rather than an empty array when nothing is found.
                if (edge.Length() > this.Maximum3DEdgeLength)
                {
                    result.Add(edge);
                }

                if (edge.IsManifold())
                {
                    if (edge.Length() < this.Minimum3DEdgeLength)
                    {
                        result.Add(edge);
                    }
                }
            }

            if (result.Size == 0)
            {
                result.Dispose();
                return null;
            }
            else
            {
                return result;
            }
        }

        private void FixPolyVert()
        {
            foreach (IwPolyEdge edge in this.PolyBrep.GetPolyEdges())
            {
                // These checks only report through an assertion. Collapsed edges are not removed.
                if (edge.StartVertex == edge.EndVertex)
                {
                    IwAssert.Message("Edge collapsed cant do anything");
                }
                if (edge.Length() < 1e-12)
                {
                    IwAssert.Message("Edge collapsed cant do anything");
                }
            }
        }

        /// <summary>
        /// Determines whether the polyedge is flipping 
        /// </summary>
        /// <param name="edge">The edge.</param>
        /// <returns>Always false.</returns>
        public override bool IsFaceFlippedAtEdge(IwPolyEdge edge)
        {
            return false;
        }

        /// <summary>
        /// Gets the desired edge length at a vertex.
        /// </summary>
        /// <param name="vertex">The vertex.</param>
        /// <param name="optInteriorAngle">The optional interior angle.</param>
        /// <returns>The fixed average edge length.</returns>
        /// <remarks>Overriden from quad tessellator.</remarks>
        public override double ComputeDesiredLength(IwPolyVertex vertex, double? optInteriorAngle = null)
        {
            // always return a fixed dimensional length
            return this.Average3DEdgeLength;
        }

        private IwVector3d ComputeNormalDirectionFromStartEdge(IwPolyVertex vertex, IwTArray<IwPolyFace> polyFaces)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(edges);
            IwVector3d averageNormal = new IwVector3d(0, 0, 0);

            foreach (IwPolyEdge edge in edges)
            {
                if (!polyFaces.Contains(edge.PolyFace))
                {
                    averageNormal += edge.ComputeEdgeStartVertexNormal(true, false);
                }
            }

            // gets rid of cracks with differing normals
            if (averageNormal.LengthSquared() > 1e-24)
            {
                averageNormal.Unitize();
            }
            return averageNormal;
        }
    }
}
