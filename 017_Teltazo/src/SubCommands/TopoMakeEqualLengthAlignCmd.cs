using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Makes selected closed edge loops into regular polygons on a best-fit circle. If none is
    /// closed, it spaces edges to the length of a reference edge.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.topomakeequallengthaligncmd", 1)]
    public class TopoMakeEqualLengthAlignCmd : SubDCommand
    {
        [PersistedField(1)]
        IwMoveVerticesPMO m_moveVerticesCMD;

        public TopoMakeEqualLengthAlignCmd(SubDExecutive executive) : base(executive) { }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                        m_moveVerticesCMD.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            PolyEdgeSelection EdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;

            Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();

            if (EdgeSelection != null)
            {
                // Get the selected edges
                IwTArray<IwPolyEdge> selectedEdges = EdgeSelection.GetSelectedEdges(true);

                // Remake regular polygons with equal edge lengths (and distributed points if using a boundary loop)
                IwTArray<IwPolyEdge> edgeGroup = new IwTArray<IwPolyEdge>();
                // edgeGroup is reused: it first holds all selected edges for grouping, then is
                // refilled with each group's edges.
                edgeGroup.Append(selectedEdges);
                bool foundHexagon = false;

                // Separate out independent loops for processing
                IwTGroups<IwPolyEdge> edgeLoops = new IwTGroups<IwPolyEdge>();
                // Splits the selection into connected groups so each loop is solved on its own.
                IwPolyModelerFunctions.GroupEdgesIfConnected(edgeGroup, edgeLoops);

                int groupCount = edgeLoops.Size;

                for (int groupIndex = 0; groupIndex < groupCount; ++groupIndex)
                {
                    // Every edge fetched into edgeGroup is consumed by the ordering below, so the
                    // array is rebuilt for each group.
                    edgeLoops.GetObjectsInGroup(groupIndex, edgeGroup);

                    IwTArray<IwPolyVertex> orderedVertices = new IwTArray<IwPolyVertex>();

                    // Assumes each group holds at least one edge.
                    IwPolyEdge edge = edgeGroup[0];

                    // Start with the first edge
                    IwPolyVertex vertex1 = edge.StartVertex;
                    orderedVertices.Add(vertex1);

                    IwPolyVertex vertex2 = edge.EndVertex;
                    // Make sure the vertices advance into ordered vertices to not loop forever
                    orderedVertices.Add(vertex2);
                    // The seed edge is removed so the search cannot match it again.
                    edgeGroup.RemoveFirst();

                    bool abortNoSequence = false;

                    // Re-order the vertices so that it can make a regular n-gon if needed
                    while (edgeGroup.Size > 0 && !abortNoSequence)
                    {
                        int indexToFind = -1;
                        for (int i = 0; i < edgeGroup.Size; ++i)
                        {
                            IwPolyEdge nextEdge = edgeGroup[i];

                            // Matches by shared vertex regardless of edge direction, so loops with
                            // mixed edge directions still chain.
                            if (nextEdge.StartVertex == orderedVertices.LastElement)
                            {
                                // Directly sequenced edge start
                                // Keep track of index, and make sure to remove that edge from the group
                                indexToFind = i;
                                edgeGroup.RemoveAt(indexToFind);

                                orderedVertices.Add(nextEdge.EndVertex);
                                break;
                            }
                            else if (nextEdge.EndVertex == orderedVertices.LastElement)
                            {
                                // Sequenced edge end (edge direction will have to be reversed later)
                                // Keep track of index, and make sure to remove that edge from the group
                                indexToFind = i;
                                edgeGroup.RemoveAt(indexToFind);

                                orderedVertices.Add(nextEdge.StartVertex);
                                break;
                            }
                        }

                        // Search backwards to repair directionality if needed
                        // Any loop nesting will halt the outer loop if the last attempt to find an edge failed to find any other edge
                        // This marks an irregular polygon that has no sequenced loop
                        if (indexToFind == -1)
                        {
                            // If nothing attaches at the tail, the head is tried, which lets the
                            // seed edge sit mid-chain.
                            for (int i = 0; i < edgeGroup.Size; ++i)
                            {
                                IwPolyEdge nextEdge = edgeGroup[i];

                                if (nextEdge.StartVertex == orderedVertices.FirstElement)
                                {
                                    // Directly sequenced edge start
                                    // Keep track of index, and make sure to remove that edge from the group
                                    indexToFind = i;
                                    edgeGroup.RemoveAt(indexToFind);

                                    // Special condition, adding to the beginning of the loop
                                    orderedVertices.InsertAt(0, nextEdge.EndVertex);
                                    break;
                                }
                                else if (nextEdge.EndVertex == orderedVertices.FirstElement)
                                {
                                    // Sequenced edge end (edge direction will have to be reversed later)
                                    // Keep track of index, and make sure to remove that edge from the group
                                    indexToFind = i;
                                    edgeGroup.RemoveAt(indexToFind);

                                    // Special condition, adding to the beginning of the loop
                                    orderedVertices.InsertAt(0, nextEdge.StartVertex);
                                    break;
                                }
                            }
                        }

                        if (indexToFind == -1)
                        {
                            // Abort! this is not a continuous edge loop
                            abortNoSequence = true;
                            // With the abort flag set, the while condition ends the loop on this
                            // continue.
                            continue;
                        }
                    }

                    // If it's a regular n-gon...
                    if (!abortNoSequence && orderedVertices.FirstElement == orderedVertices.LastElement)
                    {
                        // Flag that we have found at least one
                        foundHexagon = true;

                        // Remove last entry to facilitate n-gon math
                        orderedVertices.RemoveLast();

                        // Get the center of the loop
                        IwVector3d centerPoint = new IwVector3d(0.0, 0.0, 0.0);
                        foreach (IwPolyVertex orderedVertex in orderedVertices)
                        {
                            centerPoint += orderedVertex.Point;
                        }
                        // Centroid of the distinct vertices; a square with corners at x and y
                        // equal to ±1 gives the origin.
                        centerPoint /= orderedVertices.Size;

                        // Get the mean magnitude of the loop from the center
                        double meanPolyMagnitude = 0.0;
                        foreach (IwPolyVertex orderedVertex in orderedVertices)
                        {
                            meanPolyMagnitude += centerPoint.DistanceBetween(orderedVertex.Point);
                        }
                        // Mean distance from centre to vertex becomes the radius of the regular
                        // polygon.
                        meanPolyMagnitude /= orderedVertices.Size;

                        // Number of evenly-regular subdivisions of 360 degrees
                        double rotationIncrement = 360.0 / orderedVertices.Size;

                        // For orienting the re-calculated loop
                        orderedVertices.Add(orderedVertices.FirstElement);

                        IwVector3d cumulativeRotationalVector = new IwVector3d(0.0, 0.0, 0.0);
                        IwVector3d dummyX = new IwVector3d();
                        IwVector3d dummyY = new IwVector3d();
                        IwVector3d rotationalVector = new IwVector3d();

                        for (int i = 0; i < orderedVertices.Size - 1; ++i)
                        {
                            // Make vectors out of these lines
                            IwVector3d vertexLine = orderedVertices[i].Point - centerPoint;

                            IwVector3d nextVertexLine = orderedVertices[i + 1].Point - centerPoint;

                            // Make an orthogonal vector to complete the space, using the rotational vector as the reference vector
                            // The final vector is what we are after
                            vertexLine.MakeUnitOrthoVectors(nextVertexLine, out dummyX, out dummyY, out rotationalVector);

                            // Summing the per-pair orthogonal vectors gives an averaged normal for
                            // the loop, used to orient the circle plane.
                            cumulativeRotationalVector += rotationalVector;
                        }

                        // Remove placeholder
                        orderedVertices.RemoveLast();

                        // Make a vector out of an arbitrary vertex
                        IwVector3d orthoA = orderedVertices[0].Point - centerPoint;
                        // The product with orthoA gives a vector perpendicular to both the normal
                        // and the first radius, so with orthoA it spans the loop plane.
                        IwVector3d orthoC = cumulativeRotationalVector * orthoA;

                        // C as reference vector
                        orthoA.MakeUnitOrthoVectors(orthoC, out dummyX, out dummyY, out rotationalVector);

                        // Finally, make the circle for the loop
                        IwCircle loopCircle = new IwCircle(centerPoint, dummyX, dummyY, new IwPeriodicExtent1d(0.0, 360.0), meanPolyMagnitude, 3);

                        // Stepwise incrementer
                        double cycleSpeed = 0.0;
                        // Move the points of the loop in an nGon in the best-fit plane of the original loop
                        // Calculate movements first, then do this work after the movements are calculated
                        IwVector3d nextPoint = new IwVector3d();
                        foreach (IwPolyVertex orderedVertex in orderedVertices)
                        {
                            loopCircle.EvaluatePoint(cycleSpeed, out nextPoint);
                            // Add throws if a vertex is already in the map, for example a vertex
                            // shared by two selected loops.
                            vertexMovements.Add(orderedVertex, nextPoint - orderedVertex.Point);
                            // Parameters step by the increment, so vertex k lands at k times 360
                            // over n degrees in chain order.
                            cycleSpeed += rotationIncrement;
                        }
                    }
                }

                // Assuming that didn't already work...
                if (!foundHexagon && EdgeSelection.FirstObjectSelected > 0)
                {
                    // Use re-grouped, mean vector approach on unsuccessful cases
                    IwPolyEdge referenceEdge = SubDExec.ControlMesh.IDMappersGetPolyEdge(EdgeSelection.FirstObjectSelected);

                    // A missing reference edge returns invalid, discarding any partial offsets.
                    if (referenceEdge == null)
                    {
                        // Only one edge is selected, so can't re-run and can't work a solution
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }

                    // Every other selected edge is set to the reference edge's length.
                    double fixedEdgeLength = referenceEdge.Length();

                    HashSet<IwPolyVertex> solvedVertices = new HashSet<IwPolyVertex>();
                    // The reference edge's vertices count as solved but get no offset, so they
                    // stay where they are.
                    solvedVertices.Add(referenceEdge.StartVertex);
                    solvedVertices.Add(referenceEdge.EndVertex);

                    foreach (IwPolyEdge edge in selectedEdges)
                    {
                        if (edge != referenceEdge)
                        {
                            // Edges with both ends solved are skipped, so earlier targets are
                            // never moved twice.
                            if (!solvedVertices.Contains(edge.StartVertex) || !solvedVertices.Contains(edge.EndVertex))
                            {
                                // Unsolved, try to propagate a solution either directly or equidistantly
                                if (solvedVertices.Contains(edge.StartVertex))
                                {
                                    // Solved start plus the original direction to the end, scaled
                                    // to the fixed length; with length 2 and a unit x direction,
                                    // an end is placed 2 along x from the solved start.
                                    IwVector3d solvedStartPoint = (vertexMovements.ContainsKey(edge.StartVertex) ? vertexMovements[edge.StartVertex] : new IwVector3d(0.0, 0.0, 0.0)) + edge.StartPoint;
                                    IwVector3d solvedMainTipDirection = edge.EndPoint - solvedStartPoint;
                                    solvedMainTipDirection.Unitize();

                                    IwVector3d intermediatePoint = solvedStartPoint + (fixedEdgeLength * solvedMainTipDirection);

                                    // Add throws if this end already has an offset from an earlier
                                    // edge while not marked solved.
                                    vertexMovements.Add(edge.EndVertex, intermediatePoint - edge.EndVertex.Point);
                                    solvedVertices.Add(edge.EndVertex);
                                }
                                else if (solvedVertices.Contains(edge.EndVertex))
                                {
                                    IwVector3d solvedEndPoint = (vertexMovements.ContainsKey(edge.EndVertex) ? vertexMovements[edge.EndVertex] : new IwVector3d(0.0, 0.0, 0.0)) + edge.EndPoint;
                                    IwVector3d solvedMainTipDirection = edge.StartPoint - solvedEndPoint;

                                    solvedMainTipDirection.Unitize();

                                    IwVector3d intermediatePoint = solvedEndPoint + (fixedEdgeLength * solvedMainTipDirection);

                                    vertexMovements.Add(edge.StartVertex, intermediatePoint - edge.StartVertex.Point);
                                    solvedVertices.Add(edge.StartVertex);
                                }
                                else
                                {
                                    // Do solution equidistantly perpendicular off midpoint
                                    IwVector3d midPoint = edge.Evaluate(0.5);

                                    // Direction
                                    IwVector3d unitDirectionVec = edge.EndPoint - edge.StartPoint;
                                    // A zero-length edge gives no direction here.
                                    unitDirectionVec.Unitize();

                                    IwVector3d endPoint = midPoint + (0.5 * fixedEdgeLength * unitDirectionVec);
                                    vertexMovements.Add(edge.EndVertex, endPoint - edge.EndVertex.Point);

                                    IwVector3d startPoint = midPoint - (0.5 * fixedEdgeLength * unitDirectionVec);
                                    vertexMovements.Add(edge.StartVertex, startPoint - edge.StartVertex.Point);

                                    solvedVertices.Add(edge.StartVertex);
                                    solvedVertices.Add(edge.EndVertex);
                                }
                            }
                        }
                    }
                }
            }

            // The move is built after all offsets are computed, so every calculation above reads
            // original positions.
            m_moveVerticesCMD = new IwMoveVerticesPMO(vertexMovements, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(vertexMovements);

            return new GeomCommandExecutionResult(
                GeomOperationTypes.Topology
                | GeomOperationTypes.Geometry
                | GeomOperationTypes.Topology
                | GeomOperationTypes.All
                | GeomOperationTypes.ControlAndSubD);
        } 
    
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return "Align Equal Length";
        }
    }
}
