/*
 * Turns polygon faces with more than four edges into quads by cutting a quad off at one
 * well-shaped corner and then moving on to the next corner of what remains. ConvertFaceToQuads
 * scores every edge of a face with IsCandidateStartingEdge and picks the one with the smallest
 * corner angle. It resets the shared m_iConvertCallCount and hands that edge to
 * ConvertFacesTopologyRecursively, which connects the corner with ConnectEdgeStarts and recurses
 * along the following edge. It then repeats on the single face that is left. ConvertFaceList sorts
 * a face list: faces with three or four edges go to AddQuad, faces with fewer than three are
 * removed, and the rest stay for later rounds. InsertTriangleToSplitEdge and the squeezing steps
 * change the mesh in PolyBrep directly, so edges held from before those calls can end up disposed.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations {
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon {
        /// <summary>
        /// Starts a conversion with fresh, empty output arrays and forceSplit false.
        /// m_iConvertCallCount is not reset here, so this path counts against whatever budget the
        /// last ConvertFaceToQuads reset left.
        /// </summary>
        private bool TryConvertFacesFromEdge(IwPolyEdge startingEdge, bool permitZeroAreaFaces, double cost) {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> convertedEdges = new IwTArray<IwPolyEdge>();
            return ConvertFacesTopologyRecursively(startingEdge, permitZeroAreaFaces, cost, faces, vertices, edges, convertedEdges, false);
        }
        /// <summary>
        /// Splits a manifold edge at its midpoint and then cuts the neighbouring face back into
        /// pieces with a new manifold edge, registering the new face with AddQuad. Returns true
        /// only when the edge is manifold and its radial loop has exactly four edges before the
        /// split. In every other case it returns false and changes nothing.
        /// </summary>
        public bool InsertTriangleToSplitEdge(IwPolyEdge edgeOnBoundary) {
            if (edgeOnBoundary.IsManifold()) {
                IwVector3d midPoint = edgeOnBoundary.Evaluate(0.5);
                IwPolyEdge newEdge;
                IwPolyVertex newVertex;
                IwPolyEdge radialEdge = edgeOnBoundary.Radial;
                // Only a quad neighbour is handled: after the split it has one extra vertex, and a
                // single diagonal cut from the corner after radialEdge's next edge brings it back
                // to quad-sized pieces.
                if (radialEdge.PolyLoop.GetNumberOfPolyEdges() == 4) {
                    PolyBrep.MakeVertexSplitPolyEdge(edgeOnBoundary, midPoint, out newEdge, out newVertex);
                    IwPolyFace newFace;
                    IwPolyLoop newLoop;
                    IwPolyEdge manifoldEdge;
                    IwVector3d cornerPoint = radialEdge.CWPolyEdge.StartPoint;
                    // Both candidate diagonals end at the start of radialEdge.CCWPolyEdge. The
                    // shorter one is chosen, so the cut goes to the nearer of the two opposite
                    // corners and the pieces stay less stretched.
                    double firstDiagonal = cornerPoint.DistanceBetween(radialEdge.CCWPolyEdge.StartPoint);
                    cornerPoint = radialEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.StartPoint;
                    double secondDiagonal = cornerPoint.DistanceBetween(radialEdge.CCWPolyEdge.StartPoint);
                    if (firstDiagonal < secondDiagonal) {
                        radialEdge.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, radialEdge.CWPolyEdge, radialEdge.CCWPolyEdge, false, true, true, out manifoldEdge, out newLoop, out newFace, false);
                        AddQuad(newFace);
                        return true;
                    }
                    radialEdge.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, radialEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, radialEdge.CCWPolyEdge, false, true, true, out manifoldEdge, out newLoop, out newFace, false);
                    AddQuad(newFace);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Converts one quad corner at startingEdge and then recurses along the next edge; the
        /// three output arrays are cleared on entry, and m_iConvertCallCount caps the total depth at 1000 calls.
        /// </summary>
        private bool ConvertFacesTopologyRecursively(IwPolyEdge startingEdge, bool permitZeroAreaFaces, double cost, IwTArray<IwPolyFace> faces, IwTArray<IwPolyVertex> vertices, IwTArray<IwPolyEdge> edges, IwTArray<IwPolyEdge> convertedEdges, bool forceSplit = false) {
            checkPF();
            vertices.ReSet();
            edges.ReSet();
            convertedEdges.ReSet();
            m_iConvertCallCount++;
            // m_iConvertCallCount is reset only by ConvertFaceToQuads, so this bound covers the whole recursion
            // for one selected edge.
            if (m_iConvertCallCount > 1000) {
                return false;
            }
            // cwEdge is read before any squeezing below, so it still refers to the edge that came
            // before startingEdge when the backward direction is taken from it.
            IwPolyEdge cwEdge = startingEdge.CWPolyEdge;
            double positiveAngle = startingEdge.CalculatePositiveCCWAngleDeg();
            // A reflex corner (over 180 degrees) followed by two valence-2 vertices means the next
            // edges form a small inward kink. Those edges can be collapsed onto the corner before
            // any quad is cut.
            if (positiveAngle > 180.0) {
                if (startingEdge.EndVertex.ComputeValence() == 2) {
                    if (startingEdge.CCWPolyEdge.EndVertex.ComputeValence() == 2) {
                        bool useKeepOut;
                        IwVector3d planeNormal = ComputeCornerNormal(startingEdge, out useKeepOut);
                        if (!useKeepOut) {
                            IwVector3d toNext = startingEdge.EndPoint - startingEdge.StartPoint;
                            IwVector3d toSecond = startingEdge.CCWPolyEdge.EndPoint - startingEdge.StartPoint;
                            IwVector3d toThird = startingEdge.CCWPolyEdge.CCWPolyEdge.EndPoint - startingEdge.StartPoint;
                            IwVector3d backward = cwEdge.CWVector;
                            IwVector3d origin = startingEdge.StartPoint;
                            // Each angle is measured counter-clockwise about the corner normal,
                            // from the reversed previous edge to the vector from the corner to
                            // each of the next three vertices. A smaller angle means that vertex
                            // lies closer to the backward line.
                            double angleToNext = planeNormal.CCWPositiveAngleBetweenInDegrees(backward, toNext);
                            double angleToSecond = planeNormal.CCWPositiveAngleBetweenInDegrees(backward, toSecond);
                            double angleToThird = planeNormal.CCWPositiveAngleBetweenInDegrees(backward, toThird);
                            // Example: angleToNext 100, angleToSecond 80 and angleToThird 70 give
                            // 3. angleToThird 300 also gives 3, because 360 - 300 = 60 < 80.
                            // angleToThird 150 is neither below 80 nor above 180, so the count
                            // stays 1 and nothing is squeezed.
                            int edgesToSqueeze = 1;
                            if (angleToSecond < angleToNext) {
                                if (angleToThird < angleToSecond) {
                                    edgesToSqueeze = 3;
                                }
                                else if (angleToThird > 180.0) {
                                    if (360.0 - angleToThird < angleToSecond) {
                                        edgesToSqueeze = 3;
                                    }
                                    else {
                                        edgesToSqueeze = 2;
                                    }
                                }
                            }
                            else {
                                // When the second vertex does not turn back past the next one, it
                                // is still squeezed if its projection onto the backward line lies
                                // before parameter 1.5.
                                double lineParameter;
                                IwGeometryUtilities.LineClosestPoint(origin, backward, startingEdge.CCWPolyEdge.EndPoint, out lineParameter);
                                if (lineParameter < 1.5) {
                                    edgesToSqueeze = 2;
                                }
                            }
                            // A three-edge squeeze is reduced to two when the third vertex
                            // projects beyond parameter 1.5 on the backward line, which limits how
                            // far the collapse reaches.
                            if (edgesToSqueeze == 3) {
                                double thirdParameter;
                                IwGeometryUtilities.LineClosestPoint(origin, backward, startingEdge.CCWPolyEdge.CCWPolyEdge.EndPoint, out thirdParameter);
                                if (thirdParameter > 1.5) {
                                    edgesToSqueeze = 2;
                                }
                            }
                            // Each SqueezeEdge collapses startingEdge.CCWPolyEdge onto its end
                            // vertex. After that, CCWPolyEdge refers to the next edge in line, so
                            // the same expression is repeated for the second squeeze.
                            if (edgesToSqueeze == 2) {
                                PolyBrep.SqueezeEdge(startingEdge.CCWPolyEdge, startingEdge.CCWPolyEdge.EndVertex, false, true);
                            }
                            else if (edgesToSqueeze == 3) {
                                PolyBrep.SqueezeEdge(startingEdge.CCWPolyEdge, startingEdge.CCWPolyEdge.EndVertex, false, true);
                                PolyBrep.SqueezeEdge(startingEdge.CCWPolyEdge, startingEdge.CCWPolyEdge.EndVertex, false, true);
                                // After two collapses, the face on the other side of startingEdge
                                // is removed. Its first two edges' radial partners are then glued
                                // together so the surrounding mesh stays closed.
                                if (startingEdge.IsManifold()) {
                                    IwPolyFace radialFace = startingEdge.Radial.PolyFace;
                                    IwTArray<IwPolyEdge> radialFaceEdges = radialFace.GetPolyEdges();
                                    if (radialFaceEdges.Size >= 2) {
                                        IwPolyEdge firstRadial = radialFaceEdges[0].Radial;
                                        IwPolyEdge secondRadial = radialFaceEdges[1].Radial;
                                        PolyBrep.DeletePolyFace(radialFace, false, true, true);
                                        PolyBrep.GlueSimple(firstRadial, secondRadial);
                                    }
                                    else {
                                        IwAssert.Fails();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            IwVector3d ccwVector = startingEdge.CCWVector;
            double vertexAngleDeg = ccwVector.AngleBetweenInDegrees(startingEdge.CWPolyEdge.CWVector);
            // A small closed loop at this edge is left alone and reported as not converted.
            if (IsSmallClosedLoop(startingEdge)) {
                return false;
            }
            double pathCost;
            // An unbalanced corner is handled first. With pathCost above 1, the radial side is
            // checked for edge lengths when the opposite corner is close, meaning nearer than 0.8
            // times startingEdge's length. Otherwise the previous edge may be split to give the
            // corner an extra vertex.
            if (IsUnbalancedCorner(startingEdge, cost, out pathCost)) {
                if (pathCost > 1.0) {
                    double startingEdgeLength = startingEdge.Length();
                    IwPolyEdge oppositeEdge = startingEdge.CWPolyEdge.CWPolyEdge;
                    IwVector3d startPoint = startingEdge.StartPoint;
                    if (startPoint.DistanceBetween(oppositeEdge.StartPoint) < 0.8 * startingEdgeLength) {
                        if (startingEdge.Radial != null) {
                            CheckEdgeLengths(faces, startingEdge.Radial, null, false);
                        }
                    }
                }
                else if (startingEdge.CWPolyEdge.Radial != null) {
                    // The split is skipped only when all three hold: the previous edge is under
                    // the maximum length, startingEdge is under the average length, and the end
                    // vertex has valence 2. That corner is already short enough to connect
                    // directly.
                    bool trySplit = true;
                    if (startingEdge.CWPolyEdge.Length() < Maximum3DEdgeLength) {
                        if (startingEdge.Length() < Average3DEdgeLength) {
                            if (startingEdge.EndVertex.ComputeValence() == 2) {
                                trySplit = false;
                            }
                        }
                    }
                    if (trySplit) {
                        IwPolyEdge edgeToSplit = startingEdge.CWPolyEdge;
                        bool splitStatus = InsertTriangleToSplitEdge(edgeToSplit);
                    }
                }
            }
            IwPolyEdge edgeFor = startingEdge.CCWPolyEdge;
            // The corner vertex being cut at is recorded first, so it leads the vertex list handed
            // back to the caller.
            vertices.Add(startingEdge.CCWPolyEdge.StartVertex);
            IwPolyEdge edgeCW = startingEdge.CWPolyEdge;
            IwPolyVertex endOfEdge = startingEdge.EndVertex;
            IwPolyVertex beginningOfEdgeCW = edgeCW.StartVertex;
            // When startingEdge's end is also the previous edge's start, the loop has folded back
            // on itself. A two-edge face is squeezed away if degenerate, and no quad can be cut.
            if (object.ReferenceEquals(endOfEdge, beginningOfEdgeCW)) {
                if (startingEdge.PolyFace.GetPolyEdges().Size == 2) {
                    IwPolyEdge firstEdge, secondEdge, thirdEdge, fourthEdge;
                    bool squeezed;
                    startingEdge.PolyFace.PolyBrep.SqueezeFaceIfDegenerate(startingEdge.PolyFace, startingEdge.Tolerance, out squeezed, out firstEdge, out secondEdge, out thirdEdge, out fourthEdge);
                }
                return false;
            }
            IwAssert.IsTrue(!object.ReferenceEquals(endOfEdge, beginningOfEdgeCW));
            IwPolyVertex diagonalVertex = edgeCW.CWPolyEdge.StartVertex;
            int connectionCase;
            // Links the end of startingEdge to the start of the previous edge. The result closes a
            // quad made of the previous edge, startingEdge and its next edge. With zero-area faces
            // permitted, ConnectEdgeStarts is still called even when CanConnectVertices reports
            // false.
            bool connected = CanConnectVertices(true, startingEdge.EndVertex, edgeCW.StartVertex, out connectionCase);
            if (!permitZeroAreaFaces && !connected) {
                return false;
            }
            ConnectEdgeStarts(connectionCase, startingEdge.CCWPolyEdge, edgeCW, faces, convertedEdges);
            // Recursion continues only when the connection produced more than one converted edge
            // and at least one remaining face, and the next edge survived the mesh changes.
            if (convertedEdges.Size > 1) {
                if (faces.Size > 0) {
                    if (!edgeFor.IsDisposed) {
                        if (edgeFor.IsWire()) {
                            return true;
                        }
                        bool startingEdgeReversed;
                        IwVector3d forwardNormal = ComputeCornerNormal(edgeFor, out startingEdgeReversed);
                        // A reversed normal at a spur, where the edge's end is also its previous
                        // edge's start, is removed by squeezing. The edge after it becomes the new
                        // next edge. A second reversal after that is treated as a computation
                        // error.
                        if (startingEdgeReversed) {
                            if (object.ReferenceEquals(edgeFor.EndVertex, edgeFor.CWPolyEdge.StartVertex)) {
                                IwAssert.Message("Unexpected condition handeled without test data");
                                IwPolyEdge tempEdge = edgeFor.CCWPolyEdge;
                                PolyBrep.SqueezeEdge(edgeFor, edgeFor.EndVertex, false, true);
                                edgeFor = tempEdge;
                                forwardNormal = ComputeCornerNormal(edgeFor, out startingEdgeReversed);
                                if (startingEdgeReversed) {
                                    IwAssert.Message("handling unexpected condition a second time");
                                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                                }
                            }
                        }
                        IwTArray<IwPolyEdge> temppolyEdgeList = new IwTArray<IwPolyEdge>();
                        double ccAngle;
                        bool keepOut;
                        bool reverseNormalCase;
                        // The next edge must pass the same candidate test, with concave corners
                        // allowed. Its signed corner angle becomes the cost for the deeper call.
                        if (IsCandidateStartingEdge(edgeFor, forwardNormal, temppolyEdgeList, true, permitZeroAreaFaces, out ccAngle, out keepOut, out reverseNormalCase)) {
                            IwTArray<IwPolyVertex> outArray2 = new IwTArray<IwPolyVertex>();
                            IwTArray<IwPolyEdge> outArray3 = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyEdge> outArray4 = new IwTArray<IwPolyEdge>();
                            if (edgeFor.IsDisposed) {
                                return true;
                            }
                            // The child gets its own output arrays so that its entry reset cannot
                            // clear this level's results. A failed deeper step still returns true,
                            // because this level has already cut its quad.
                            if (!ConvertFacesTopologyRecursively(edgeFor, permitZeroAreaFaces, ccAngle, faces, outArray2, outArray3, outArray4, forceSplit)) {
                                return true;
                            }
                            int edgeIndex = 0;
                            while (edgeIndex < edges.Size) {
                                foreach (IwPolyEdge convertedEdge in outArray4) {
                                    if (object.ReferenceEquals(convertedEdge, edges[edgeIndex])) {
                                        edges.RemoveAt(edgeIndex--);
                                        break;
                                    }
                                }
                                edgeIndex++;
                            }
                            // On success the child's converted edges, vertices and edges are added
                            // after this level's own, so the outermost caller sees the whole chain
                            // in order.
                            int appendedConvertedCount = convertedEdges.Append(outArray4);
                            int appendedVertexCount = vertices.Append(outArray2);
                            int appendedEdgeCount = edges.Append(outArray3);
                        }
                        else {
                            double len = edgeFor.Length();
                            double cwelength = edgeFor.CWPolyEdge.Length();
                            // When the next edge is not a candidate, overly long neighbouring
                            // edges are shortened by moving their shared vertex a quarter of the
                            // way along, if SetVertexPosition accepts the point.
                            if (len > Maximum3DEdgeLength) {
                                if (edgeFor.CCWPolyEdge.Length() < Maximum3DEdgeLength) {
                                    IwVector3d trix = edgeFor.Evaluate(0.75);
                                    IwVector3d outPoint;
                                    if (ReCenterPOI(edgeFor.EndVertex, trix, out outPoint)) {
                                        edgeFor.EndVertex.Point = outPoint;
                                    }
                                }
                            }
                            if (cwelength > Maximum3DEdgeLength) {
                                if (edgeFor.CWPolyEdge.CWPolyEdge.Length() < Maximum3DEdgeLength) {
                                    IwVector3d alter = edgeFor.CWPolyEdge.Evaluate(0.25);
                                    IwVector3d outPoint;
                                    if (ReCenterPOI(edgeFor.CWPolyEdge.StartVertex, alter, out outPoint)) {
                                        edgeFor.CWPolyEdge.StartVertex.Point = outPoint;
                                    }
                                }
                            }
                            bool smallLoop = IsSmallClosedLoop(edgeFor);
                        }
                    }
                }
            }
            checkPF();
            return true;
        }
        /// <summary>
        /// Tries to remove valence-2 vertices, with no lamina edges, from small faces (five edges
        /// or fewer). Each such vertex is handed to ConnectEdgeStarts case 2, together with the
        /// edge that starts there and the edge after it.
        /// </summary>
        private void ResolveValence2Vertices(IwPolyFace face) {
            if (face.GetNumberOfPolyEdges() > 5) {
                return;
            }
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyEdge edge in face.GetPolyEdges()) {
                if (!edge.IsDisposed) {
                    if (edge.Radial != null) {
                        // The starting edges of the vertex are collected. Exactly two with none
                        // lamina means the vertex lies inside the mesh and joins only two faces.
                        edge.StartVertex.GetStartingPolyEdges(startingEdges);
                        int laminaCount = 0;
                        foreach (IwPolyEdge startingEdge in startingEdges) {
                            if (startingEdge.IsLamina()) {
                                laminaCount++;
                            }
                        }
                        if (laminaCount == 0) {
                            if (startingEdges.Size == 2) {
                                IwPolyFace radialFace = edge.Radial.PolyFace;
                                IwTArray<IwPolyFace> convertedFaces = new IwTArray<IwPolyFace>();
                                IwTArray<IwPolyEdge> convertedEdges = new IwTArray<IwPolyEdge>();
                                ConnectEdgeStarts(2, edge.CCWPolyEdge, edge, convertedFaces, convertedEdges);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sorts faces by edge count after valence-2 cleanup. Faces disposed by that cleanup are
        /// dropped. Faces with fewer than three edges trigger a degenerate-face removal. Three- and
        /// four-edge faces are registered as quads. Only faces with five or more edges are written
        /// back into the caller's list.
        /// </summary>
        private void ConvertFaceList(IwTArray<IwPolyFace> faces) {
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> remainingFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> quadVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> degenerateFaces = new IwTArray<IwPolyFace>();
            using (IEnumerator<IwPolyFace> enumerator = faces.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    IwPolyFace face = enumerator.Current;
                    ResolveValence2Vertices(face);
                    if (face.IsDisposed)
                        continue;
                    face.GetPolyEdges(faceEdges);
                    int edgeCount = faceEdges.Size;
                    // A face with one or two edges has no area and cannot be a quad. Collecting it
                    // here only triggers the removal pass after the loop.
                    if (edgeCount < 3) {
                        degenerateFaces.Add(face);
                    }
                    else {
                        // Triangles are accepted alongside quads here, because both three and four
                        // edges count as final.
                        if (edgeCount < 5) {
                            AddQuad(face);
                            using (IEnumerator<IwPolyEdge> edgeEnumerator = faceEdges.GetEnumerator()) {
                                while (edgeEnumerator.MoveNext()) {
                                    IwPolyEdge edge = edgeEnumerator.Current;
                                    quadVertices.Add(edge.StartVertex);
                                }
                                continue;
                            }
                        }
                        remainingFaces.Add(face);
                    }
                }
            }
            // RemoveDegenerateFaces is called on the whole PolyBrep with tolerance 0.0, once after
            // the loop rather than once per face, so removal never happens while the list is being
            // walked.
            if (degenerateFaces.Size > 0) {
                PolyBrep.RemoveDegenerateFaces(0.0);
            }
            // The caller's list is overwritten with only the faces that still need splitting.
            faces.ReSet();
            int result = faces.Append(remainingFaces);
        }
        /// <summary>
        /// Returns the corner angle at edgeToTest's start vertex, measured counter-clockwise about
        /// the corner normal from the edge direction to the reversed previous edge, in the range 0
        /// to less than 360. A keep-out corner returns 360, the largest value.
        /// </summary>
        public double ComputePositiveCCWSectorAngle(IwPolyEdge edgeToTest) {
            IwPolyEdge IwPolyEdge_1 = edgeToTest;
            IwPolyEdge IwPolyEdge_2 = IwPolyEdge_1.CWPolyEdge;
            IwVector3d v0 = GetPoint(IwPolyEdge_1.EndVertex) - GetPoint(IwPolyEdge_1.StartVertex), v1 = GetPoint(IwPolyEdge_2.StartVertex) - GetPoint(IwPolyEdge_2.EndVertex);
            bool useKeepOut;
            IwVector3d planeNormal = ComputeCornerNormal(edgeToTest, out useKeepOut);
            if (useKeepOut)
                return 360.0;
            double vertexAngleDeg = planeNormal.CCWAngleBetweenInDegrees(v0, v1);
            // A signed result such as -90 is mapped to 270, so concave corners sort above convex
            // ones.
            if (vertexAngleDeg < 0.0)
                vertexAngleDeg = 360.0 + vertexAngleDeg;
            return vertexAngleDeg;
        }
        /// <summary>
        /// Decides whether a quad can be cut at edge's start vertex, and returns the signed corner
        /// angle in angle for callers to use as a cost. keepOut marks corners whose two sides
        /// differ in length by more than 2.5 times. reverseNormalCase stays false in every path
        /// shown. startingEdges is filled with the vertex's starting edges as a side output.
        /// </summary>
        private bool IsCandidateStartingEdge(IwPolyEdge edge, IwVector3d hardSurface2Plane, IwTArray<IwPolyEdge> startingEdges, bool allowConcave, bool permitZeroAreaFaces, out double angle, out bool keepOut, out bool reverseNormalCase) {
            keepOut = false;
            reverseNormalCase = false;
            angle = 0;
            if (edge.PolyFace.GetNumberOfPolyEdges() <= 4)
                return false;
            IwPolyEdge edgeForward = edge;
            IwPolyEdge edgeBackward = edgeForward.CWPolyEdge;
            // A very short previous edge is skipped, and the corner is measured against the edge
            // before it.
            if (edgeBackward.Length() < Minimum3DEdgeLength)
                edgeBackward = edgeBackward.CWPolyEdge;

            IwVector3d forwardVector = GetPoint(edgeForward.EndVertex) - GetPoint(edgeForward.StartVertex);
            IwVector3d backwardVector = GetPoint(edgeBackward.StartVertex) - GetPoint(edgeForward.StartVertex);
            double forwardLengthSquared = forwardVector.LengthSquared();
            double backwardLengthSquared = backwardVector.LengthSquared();
            // Squared lengths below 1e-24 mean an edge shorter than 1e-12, where no direction and
            // no angle can be formed.
            if (forwardLengthSquared < 1e-24 || backwardLengthSquared < 1e-24)
                return false;
            double lengthRatio = Math.Sqrt(forwardLengthSquared / backwardLengthSquared);
            // Example: forward length 3 and backward length 1 give a ratio of 3. That is above
            // 2.5, so the corner is keepOut; ratios from 0.4 to 2.5 are not.
            keepOut = lengthRatio > 2.5 || lengthRatio < 0.4;
            angle = hardSurface2Plane.CCWAngleBetweenInDegrees(forwardVector, backwardVector);
            IwTArray<IwPolyEdge> edgeForwardArray = new IwTArray<IwPolyEdge>(64);
            edgeForward.StartVertex.GetPolyEdges(edgeForwardArray);
            int index = 0;
            while (index < edgeForwardArray.Size) {
                IwPolyEdge radialEdge = edgeForwardArray[index];
                // Incoming edges that have a radial partner are dropped, so each interior edge is
                // counted once. The remaining count is the vertex valence; below 3 the vertex has
                // no spare edge and is rejected.
                if (object.ReferenceEquals(radialEdge.EndVertex, edgeForward.StartVertex)) {
                    if (radialEdge.Radial != null)
                        edgeForwardArray.RemoveAt(index--);
                }
                index++;
            }
            int valence = edgeForwardArray.Size;
            if (valence < 3) {
                return false;
            }
            // Signed angle limits: anything over 60 is rejected. Below -60 is rejected for
            // valence-3 vertices unless concave corners are allowed. Below -120 is always
            // rejected.
            double maxAngle = 60.0;
            double minAngle = 30.0;
            if (angle > maxAngle)
                return false;
            if (angle < -maxAngle && !allowConcave && valence == 3)
                return false;
            if (angle < -2.0 * maxAngle)
                return false;
            if (allowConcave && angle < -120.0)
                return false;
            edgeForward.StartVertex.GetStartingPolyEdges(startingEdges);
            int startingEdgeCount = startingEdges.Size;
            // Vertices with five or more starting edges may take corners up to 60 degrees. Others
            // are limited to 30. For example, 45 degrees passes only at a vertex with five or more
            // starting edges.
            double angleLimit = minAngle;
            if (startingEdgeCount >= 5) {
                angleLimit = maxAngle;
            }
            if (angle > angleLimit) {
                return false;
            }
            // Above 30 degrees, the corner is also rejected if the forward edge turns more than
            // 135 degrees away from the neighbouring face's edge across the previous edge.
            if (angle > minAngle && edgeForward.CWPolyEdge.Radial != null) {
                IwVector3d v1 = edgeForward.CWPolyEdge.Radial.CWPolyEdge.CWVector;
                if (forwardVector.AngleBetweenInDegrees(v1) > 135.0) return false;
            }
            // For a concave corner, the positive sector angles of all faces around the vertex are
            // summed. A total within 10 degrees of 360 means the faces close a full turn around
            // the vertex, and the corner is rejected.
            if (angle < 0) {
                edgeForward.StartVertex.GetStartingPolyEdges(startingEdges);
                double cumSum = 0.0;
                foreach (IwPolyEdge polyEdge in startingEdges) {
                    try {
                        IwVector3d v3 = polyEdge.CCWVector;
                        IwVector3d v2 = polyEdge.CWPolyEdge.CWVector;
                        if (v3.LengthSquared() < 1e-24 || v2.LengthSquared() < 1e-24)
                            continue;
                        double f0 = hardSurface2Plane.CCWPositiveAngleBetweenInDegrees(v3, v2);
                        cumSum += f0;
                    }
                    catch {
                        IwAssert.Message("degrees calculated as a positive ccw offset");
                    }
                }
                // Example: sectors of 90, 90, 95 and 80 sum to 355, which differs from 360 by 5
                // and is rejected. A sum of 300 differs by 60 and passes this test.
                double theDiff = Math.Abs(cumSum - 360.0);
                if (theDiff < 10.0) {
                    return false;
                }
                if (!allowConcave) {
                    if (Math.Abs(angle) > minAngle)
                        return false;
                }
            }
            // For small positive angles (0 to 20), the two sides must be within a factor of 3 in
            // length. For example, forward 4 and backward 1 are rejected.
            if (angle > 0 && angle < 20) {
                double forward = edge.Length(), backward = edgeBackward.Length();
                if (forward > 3 * backward || backward > 3 * forward)
                    return false;
            }
            // The two vertices to be joined must not be too close together, otherwise the new edge
            // would be degenerate.
            if (!NotCloseProximity(edge.EndVertex.Point, edgeBackward.StartVertex.Point))
                return false;

            int connectionCase = 0;
            // If the vertices cannot be connected normally, the corner is still accepted when the
            // dihedral angle at the edge is over 180 or under 30 degrees.
            bool handledCase = CanConnectVertices(true, edge.EndVertex, edgeBackward.StartVertex, out connectionCase);
            if (!handledCase) {
                double angleBetweenFaces = ComputeEdgeAngleDeg(edge);
                if (angleBetweenFaces > 180 || angleBetweenFaces < minAngle) {
                    handledCase = true;
                }
            }
            return handledCase;
        }
        /// <summary>
        /// Tries a conversion from one edge without allowing concave corners or zero-area faces. If
        /// the first try fails and the corner cost is below 20 degrees, zero-area faces are
        /// permitted and the longer side may be split before a second try.
        /// </summary>
        private bool TryConvertFromEdge(IwPolyEdge edge) {
            bool useKeepOut;
            IwVector3d normal = ComputeCornerNormal(edge, out useKeepOut);
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            bool allowConcave = false, permitZeroAreaFaces = false;
            double cost;
            bool keepOut;
            bool reverseNormalCase;
            if (IsCandidateStartingEdge(edge, normal, startingEdges, allowConcave, permitZeroAreaFaces, out cost, out keepOut, out reverseNormalCase)) {
                if (TryConvertFacesFromEdge(edge, permitZeroAreaFaces, cost)) {
                    return true;
                }
                if (cost < 0 || cost < 20.0) {
                    permitZeroAreaFaces = true;
                    // A side is split only when it is more than 1.4 times the other. Example: edge
                    // 2.0 and previous edge 1.2 give 2.0 > 1.68, so edge itself is split through
                    // InsertTriangleToSplitEdge.
                    if (edge.Length() > edge.CWPolyEdge.Length() * 1.4) {
                        bool tempStatus = InsertTriangleToSplitEdge(edge);
                    }
                    else if (edge.CWPolyEdge.Length() > edge.Length() * 1.4) {
                        bool tempStatus = InsertTriangleToSplitEdge(edge.CWPolyEdge);
                    }
                }

                if (TryConvertFacesFromEdge(edge, permitZeroAreaFaces, cost)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Repeatedly cuts quads from face until it has four edges or fewer, no candidate edge
        /// remains, or 20 rounds have passed. On return, convertedFaces holds the face left over
        /// from the last round. The result is false when the face started with four edges or fewer,
        /// or when the round limit is hit.
        /// </summary>
        private bool ConvertFaceToQuads(IwPolyFace face, IwTArray<IwPolyFace> convertedFaces, bool allowConcave, bool permitZeroAreaFaces, bool forceSplit = false) {
            checkPF();
            if (face.GetNumberOfPolyEdges() <= 4) {
                return false;
            }
            bool converted = false;
            convertedFaces.ReSet();
            convertedFaces.Add(face);
            IwTArray<IwPolyEdge> outArray1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> outArray4 = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> outArray5 = new IwTArray<IwPolyVertex>();
            int roundCount = 0;
            bool convertFaces = true;
            HashSet<IwPolyEdge> failedEdges = new HashSet<IwPolyEdge>();
            // Each round rescans the current face, because the previous round's recursion replaced
            // it with the leftover face.
            while (convertFaces) {
                convertFaces = false;
                face.GetPolyEdges(faceEdges);
                if (faceEdges.Size <= 4)
                    break;
                // These start far above any possible angle, so the first candidate found always
                // becomes the current minimum.
                double minimumAngle1 = 1.7976931348623158e+307;
                IwPolyEdge startingEdge = null;
                double minimumAngle2 = 1.7976931348623158e+307;
                IwPolyEdge startingEdge2 = null;
                IwPolyEdge selectedEdge = null;
                bool reverseNormalCase2 = false;
                bool reverseNormalCase1 = false;
                bool selectedReverseNormalCase = false;
                foreach (IwPolyEdge thisEdge in faceEdges) {
                    if (failedEdges.Contains(thisEdge)) continue;

                    bool useKeepOut;
                    IwVector3d ccwFace = ComputeCornerNormal(thisEdge, out useKeepOut);
                    // A keep-out corner on a spur, where the edge's end is also its previous
                    // edge's start, is squeezed away and skipped for this round. The rescan in the
                    // next round sees the cleaned face.
                    if (useKeepOut) {
                        if (object.ReferenceEquals(thisEdge.EndVertex, thisEdge.CWPolyEdge.StartVertex)) {
                            IwAssert.Message("Unexpected condition handeled without test data");
                            PolyBrep.SqueezeEdge(thisEdge, thisEdge.EndVertex, false, true);
                            checkPF();
                            continue;
                        }
                    }
                    double minAngle1Test;
                    bool keepOut;
                    bool reverseNormalCase;
                    // Candidates are ranked by corner angle in two groups. The smallest angle
                    // without keepOut wins, and keep-out corners are used only when no other
                    // candidate exists.
                    if (IsCandidateStartingEdge(thisEdge, ccwFace, startingEdges, allowConcave, permitZeroAreaFaces, out minAngle1Test, out keepOut, out reverseNormalCase)) {
                        if (keepOut) {
                            if (minAngle1Test < minimumAngle2) {
                                minimumAngle2 = minAngle1Test;
                                startingEdge2 = thisEdge;
                                reverseNormalCase2 = reverseNormalCase;
                            }
                        }
                        else if (minAngle1Test < minimumAngle1) {
                            minimumAngle1 = minAngle1Test;
                            startingEdge = thisEdge;
                            reverseNormalCase1 = reverseNormalCase;
                        }
                    }
                }
                if (startingEdge != null) {
                    selectedEdge = startingEdge;
                    selectedReverseNormalCase = reverseNormalCase1;
                }
                else {
                    selectedEdge = startingEdge2;
                    selectedReverseNormalCase = reverseNormalCase2;
                }
                if (selectedEdge != null) {
                    if (!selectedEdge.IsDisposed) {
                        if (!selectedEdge.IsWire()) {
                            converted = !selectedReverseNormalCase;
                            convertFaces = true;
                            convertedFaces.ReSet();
                            IwTArray<IwPolyEdge> outArray7 = new IwTArray<IwPolyEdge>();
                            // The call budget is reset here, once per selected edge, so each
                            // round's recursion gets the full limit of 1000 calls.
                            m_iConvertCallCount = 0;
                            // An edge whose recursion fails is remembered in failedEdges and
                            // skipped in later rounds, so the same corner is not retried
                            // endlessly.
                            if (!ConvertFacesTopologyRecursively(selectedEdge, permitZeroAreaFaces, minimumAngle1, outArray4, outArray5, outArray1, outArray7, forceSplit)) {
                                bool added = failedEdges.Add(selectedEdge);
                            }
                            checkPF();
                            // The recursion must leave at most one remaining face. More than one
                            // is treated as invalid data.
                            if (outArray4.Size > 1) {
                                IwAssert.Fails();
                                IwAssert.Throw(IwThrowExceptions.InvalidData);
                            }
                            // No remaining face means the whole polygon was consumed by quads, so
                            // conversion stops with the current result.
                            if (outArray4.Size == 0) {
                                return converted;
                            }
                            face = outArray4[0];
                            convertedFaces.Add(face);
                            // The leftover face becomes the next round's input. The round count
                            // stops runaway conversions after 20 cuts.
                            if (++roundCount > 20) {
                                return false;
                            }
                        }
                    }
                }

            }
            checkPF();
            return converted;
        }
    }
}
