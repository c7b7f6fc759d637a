/*
 * Builds and splits topology in a poly brep as steps of an undoable operation: standalone
 * vertices, vertices inside faces or on edges, wire edges, faces filled from wire loops, and edges
 * that cut a face in two. MergeLineSegmentsIntoFace classifies each segment's endpoints against a
 * face, turns each endpoint into a vertex by reusing one, splitting an edge through
 * InsertPointIntoEdge and MakeVertexSplitEdge, or adding a single-vertex loop, and then joins the
 * vertex pairs with MakeEdgeSplitFace. MakeImplicitQuadFillFaces adds closing wire edges and hands
 * each one to MakeAutoFillFaces, which finds edge loops and builds faces through
 * MakePolyFaceFromWireEdges. Most make methods record the new element's UniqueId in an undo list
 * unless UndoDisabled is set. Constraint and tangency-override attributes are copied from a split
 * edge to its new vertex and from a split face to its new edge.
 */
namespace Teltazo.SubCommands
{
    using Teltazo.SolidsSharp.BrepOperations;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Polygon;
    using System.Collections.Generic;

    abstract public partial class IwPolyModelingOperation : Teltazo.SolidsSharp.Core.IwUndoableOperation
    {
        /// <summary>
        /// Searches for edge loops that a quad could close next to newWireEdge, first from
        /// newWireEdge and then from its Radial edge. For each loop found, it adds a wire edge that
        /// closes the gap and fills faces around that edge with MakeAutoFillFaces, without N-sided
        /// faces. When propagateImplicitQuadCreation is true, each added edge is passed back into
        /// this method, so filling can spread from one new edge to the next.
        /// </summary>
        public IwModelerErrorCodes MakeImplicitQuadFillFaces(Teltazo.SolidsSharp.Polygon.IwPolyBrep polyBrep, Teltazo.SolidsSharp.Core.IwVector3d referenceNormal, Teltazo.SolidsSharp.Polygon.IwPolyEdge newWireEdge, bool propagateImplicitQuadCreation, double implicitQuadAngleToleranceDeg)
        {
            // Each MakeAutoFillFaces call resets this array first, so after a call it holds only
            // that call's faces and is not returned to the caller.
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> allFacesCreated = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace>();
            Teltazo.SolidsSharp.Core.IwTGroups<Teltazo.SolidsSharp.Polygon.IwPolyEdge> foundEdgeLoops = new Teltazo.SolidsSharp.Core.IwTGroups<IwPolyEdge>();
            IwTArray<ImpliedEdgePosition> edgeStatus = new IwTArray<ImpliedEdgePosition>();
            // Fills foundEdgeLoops with one group per candidate loop and edgeStatus with a
            // matching position value; the angle tolerance is passed through in degrees.
            IwPolyModelerFunctions.FindImpliedQuadFillingEdgeLoop(newWireEdge.StartVertex, newWireEdge.EndVertex, newWireEdge.StartPoint, newWireEdge.EndPoint, newWireEdge, implicitQuadAngleToleranceDeg, foundEdgeLoops, edgeStatus);
            for (int groupIterator = 0; groupIterator < foundEdgeLoops.Size; groupIterator++)
            {
                IwTArray<IwPolyEdge> group = new IwTArray<IwPolyEdge>();
                foundEdgeLoops.GetObjectsInGroup(groupIterator, group);

                // edgeStatus is read with the group index, so entry i is taken to describe group i
                // of foundEdgeLoops.
                if (edgeStatus[groupIterator] == ImpliedEdgePosition.BeforeEndVertex)
                {
                    // imply edge to connect end to start
                    IwPolyEdge newEdge;
                    // Closes the gap from the last edge's end vertex back to the new edge's start
                    // vertex, so the new edge and the group form one loop.
                    MakeWireEdgeBetweenTwoVertices(polyBrep, group.LastElement.EndVertex, newWireEdge.StartVertex, out newEdge);
                    // The just-added edge is the seed for face filling, and false keeps the filled
                    // faces to 3 to 5 sides.
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, newEdge, allFacesCreated);
                    // Recursion starts from the added edge with the same tolerance and flag, so
                    // the fill can continue from the edge just made.
                    if (propagateImplicitQuadCreation)
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, newEdge, propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
                }
                else if (edgeStatus[groupIterator] == ImpliedEdgePosition.BeforeEndVertex)
                {
                    // imply edge to connect start to end
                    IwPolyEdge newEdge;
                    MakeWireEdgeBetweenTwoVertices(polyBrep, group[0].StartVertex, newWireEdge.EndVertex, out newEdge);
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, newEdge, allFacesCreated);
                    if (propagateImplicitQuadCreation)
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, newEdge, propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
                }
                else
                {
                    // imply two edges to connect start to end and end to start
                    IwPolyEdge newEdge;
                    // This branch bridges the first edge's start vertex to the second edge's end
                    // vertex, so it reads group[0] and group[1] and expects the group to hold at
                    // least two edges.
                    var twoeStartEdge = group[0].StartVertex;
                    var twoeEndEdge = group[1].EndVertex;

                    MakeWireEdgeBetweenTwoVertices(polyBrep, twoeStartEdge, twoeEndEdge, out newEdge);
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, newEdge, allFacesCreated);
                    if (propagateImplicitQuadCreation)
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, newEdge, propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
                }
            }

            // The same search runs again from the Radial edge, with start and end taken in that
            // edge's own direction, so loops on its side are found too.
            IwPolyEdge radialEdge = newWireEdge.Radial;
            IwPolyModelerFunctions.FindImpliedQuadFillingEdgeLoop(radialEdge.StartVertex, radialEdge.EndVertex, radialEdge.StartPoint, radialEdge.EndPoint, radialEdge, implicitQuadAngleToleranceDeg, foundEdgeLoops, edgeStatus);
            for (int groupIterator = 0; groupIterator < foundEdgeLoops.Size; groupIterator++)
            {
                IwTArray<IwPolyEdge> group = new IwTArray<IwPolyEdge>();
                foundEdgeLoops.GetObjectsInGroup(groupIterator, group);
                if (edgeStatus[groupIterator] == ImpliedEdgePosition.BeforeEndVertex)
                {
                    // imply edge to connect end to start
                    IwPolyEdge newEdge;
                    // Mirrors the first pass, but closes the loop back to radialEdge's start
                    // vertex instead of newWireEdge's.
                    MakeWireEdgeBetweenTwoVertices(polyBrep, group.LastElement.EndVertex, radialEdge.StartVertex, out newEdge);
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, newEdge, allFacesCreated);
                    if (propagateImplicitQuadCreation)
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, newEdge, propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
                }
                else if (edgeStatus[groupIterator] == ImpliedEdgePosition.BeforeEndVertex)
                {
                    // imply edge to connect start to end
                    IwPolyEdge newEdge;
                    MakeWireEdgeBetweenTwoVertices(polyBrep, group[0].StartVertex, radialEdge.EndVertex, out newEdge);
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, newEdge, allFacesCreated);
                    if (propagateImplicitQuadCreation)
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, newEdge, propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
                }
                else
                {
                    // imply two edges to connect start to end and end to start
                    IwPolyEdge newEdge;
                    MakeWireEdgeBetweenTwoVertices(polyBrep, group[0].StartVertex, group[1].EndVertex, out newEdge);
                    MakeAutoFillFaces(polyBrep, referenceNormal, false, newEdge, allFacesCreated);
                    if (propagateImplicitQuadCreation)
                        MakeImplicitQuadFillFaces(polyBrep, referenceNormal, newEdge, propagateImplicitQuadCreation, implicitQuadAngleToleranceDeg);
                }
            }

            // Results of the inner calls are not inspected; Success is returned in all cases.
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Builds one face from a loop of wire edges and places it in the brep's first region and
        /// that region's first shell. With no regions the region and shell are passed as null; with
        /// a region but no shells only the shell is null. newFace stays null when no face is made.
        /// </summary>
        public IwModelerErrorCodes MakePolyFaceFromWireEdges(Teltazo.SolidsSharp.Polygon.IwPolyBrep polyBrep, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> wireEdges, out Teltazo.SolidsSharp.Polygon.IwPolyFace newFace)
        {
            // Set before any work so the out value is defined even when the brep call makes no
            // face.
            newFace = null;

            Teltazo.SolidsSharp.Polygon.IwPolyShell outerShell = null;
            Teltazo.SolidsSharp.Polygon.IwPolyRegion region = null;
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyRegion> polyRegions = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyRegion>();

            polyBrep.GetPolyRegions(polyRegions);

            if (polyRegions.Size > 0)
            {
                // Only the first region and its first shell are used; any others are ignored.
                region = polyRegions[0];
                Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyShell> polyShells = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyShell>();
                region.GetPolyShells(polyShells);
                if (polyShells.Size > 0)
                    outerShell = polyShells[0];
            }

            // makefacefromwireedges
            polyBrep.MakePolyFaceFromWireEdges(wireEdges, region, outerShell, out newFace);

            // Only a face that was actually made goes into the undo list.
            if (newFace != null && UndoDisabled == false)
                MakeFaceFromWiresUndoGet().Add(newFace.UniqueId);

            return IwModelerErrorCodes.Success;
        }
        /// <summary>
        /// Finds candidate edge loops through newWireEdge and turns the suitable ones into faces,
        /// collecting them in newFaces. A loop of four edges that are all wires with wire radials
        /// is skipped when its combined orientation points against referenceNormal. Other loops
        /// become faces when they have 3 to 5 edges, or of any size when allowNSidedFaces is true.
        /// </summary>
        public IwModelerErrorCodes MakeAutoFillFaces(Teltazo.SolidsSharp.Polygon.IwPolyBrep polyBrep, Teltazo.SolidsSharp.Core.IwVector3d referenceNormal, bool allowNSidedFaces, Teltazo.SolidsSharp.Polygon.IwPolyEdge newWireEdge,
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyFace> newFaces)
        {
            // newFaces holds only the faces made by this call.
            newFaces.ReSet();

            Teltazo.SolidsSharp.Core.IwTGroups<Teltazo.SolidsSharp.Polygon.IwPolyEdge> foundEdgeLoops = new Teltazo.SolidsSharp.Core.IwTGroups<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();
            // allowNSidedFaces also goes into the search, so it can return loops longer than five
            // edges.
            IwPolyModelerFunctions.FindQuadTriFillingEdgeLoop(newWireEdge, allowNSidedFaces, foundEdgeLoops);

            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge> foundLoop = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>();

            for (int groupIterator = 0; groupIterator < foundEdgeLoops.Size; groupIterator++)
            {
                foundEdgeLoops.GetObjectsInGroup(groupIterator, foundLoop);

                // Starts true and becomes false if any edge is not a wire, has no radial, or has a
                // radial that is not a wire.
                bool isAllWires = true;
                foreach (Teltazo.SolidsSharp.Polygon.IwPolyEdge edgeIterator in foundLoop)
                {
                    if (!edgeIterator.IsWire())
                    {
                        isAllWires = false;
                    }
                    // A missing radial clears the flag, and the loop moves to the next edge
                    // because there is no radial to test.
                    Teltazo.SolidsSharp.Polygon.IwPolyEdge radial = edgeIterator.Radial;
                    if (radial == null)
                    {
                        isAllWires = false;
                        continue;
                    }
                    if (!radial.IsWire())
                    {
                        isAllWires = false;
                    }
                }


                // Only four-edge loops made entirely of wires get the orientation test; for
                // example a three-edge loop, or a four-edge loop touching an existing face, goes
                // straight to the size check.
                if (isAllWires && foundLoop.Size == 4)
                {
                    IwVector3d twoDNormal1 = foundLoop[0].CCWVector;
                    IwVector3d twoDNormal2 = foundLoop[1].CCWVector;
                    IwVector3d twoDNormal3 = foundLoop[2].CCWVector;
                    IwVector3d twoDNormal4 = foundLoop[3].CCWVector;
                    // The * operator combines each pair of neighbouring CCWVector values around
                    // the loop, closing from the fourth back to the first, and the four results
                    // are summed into one vector that is then compared with referenceNormal.
                    var twoDNormal = (twoDNormal1 * twoDNormal2) + (twoDNormal2 * twoDNormal3) + (twoDNormal3 * twoDNormal4) + (twoDNormal4 * twoDNormal1);
                    if (twoDNormal.Dot(referenceNormal) < 0) // it become 2 dimensional , made a face for hole. So this condition.
                        continue;
                }
                // && binds tighter than ||, so this reads as (3 to 5 edges) or allowNSidedFaces: a
                // 4-edge loop always passes, while a 6-edge loop passes only when allowNSidedFaces
                // is true.
                if (foundLoop.Size >= 3 && foundLoop.Size <= 5 || allowNSidedFaces)
                {
                    IwPolyFace newFace;
                    // The returned error code is not checked; a null face is simply not added.
                    MakePolyFaceFromWireEdges(polyBrep, foundLoop, out newFace);
                    if (newFace != null)
                        newFaces.Add(newFace);
                }
            }
            return IwModelerErrorCodes.Success;
        }
        /// <summary>
        /// Splits edgeToCut at cutParameter by inserting a vertex and returns the new edge and
        /// vertex. The split point is the edge's evaluated point, or a curvature-based point when
        /// useCurvature is true. The edge's constraint and tangency-override attributes are then
        /// copied to the new vertex.
        /// </summary>
        public IwModelerErrorCodes MakeVertexSplitEdge(Teltazo.SolidsSharp.Polygon.IwPolyBrep polyBrep, Teltazo.SolidsSharp.Polygon.IwPolyEdge edgeToCut, double cutParameter, out Teltazo.SolidsSharp.Polygon.IwPolyEdge newEdge, out Teltazo.SolidsSharp.Polygon.IwPolyVertex newVertex, bool useCurvature = false)
        {
            IwVector3d pointOnEdge = default;
            // The evaluated point is always computed; with useCurvature it is then replaced.
            edgeToCut.EvaluatePoint(cutParameter, out pointOnEdge);

            if (useCurvature)
            {
                IwVector3d curvaturePointOnEdge;
                IwPolyModelerFunctions.ComputeCurvaturePointOnEdge(edgeToCut, cutParameter, out curvaturePointOnEdge);
                pointOnEdge = curvaturePointOnEdge;
            }

            polyBrep.MakeVertexSplitPolyEdge(edgeToCut, pointOnEdge, out newEdge, out newVertex);

            // Attributes are copied only when the split produced a vertex.
            if (newVertex != null)
                MoveEdgeAttributesToVertex(edgeToCut, newVertex);

            if (UndoDisabled == false)
                MakeVertexSplitPolyEdgeUndoGet().Add(newEdge.UniqueId);

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Adds an edge between two vertices inside faceToMakeEdgeIn, which may split the face and
        /// return the new face. If no edge is made it asserts and returns UnknownError before any
        /// undo entry is written; otherwise the face's attributes are copied onto the new edge.
        /// </summary>
        public IwModelerErrorCodes MakeEdgeSplitFace(Teltazo.SolidsSharp.Polygon.IwPolyFace faceToMakeEdgeIn, Teltazo.SolidsSharp.Polygon.IwPolyVertex startVertex, Teltazo.SolidsSharp.Polygon.IwPolyVertex endVertex, out Teltazo.SolidsSharp.Polygon.IwPolyEdge newEdge, out Teltazo.SolidsSharp.Polygon.IwPolyFace newFace)
        {
            IwPolyLoop newLoop;
            faceToMakeEdgeIn.PolyBrep.MakeEdgeInFace(faceToMakeEdgeIn, startVertex, endVertex, faceToMakeEdgeIn.Tolerance, out newEdge, out newLoop, out newFace, false, false);
            if (newEdge != null)
            {
                MoveFaceAttributesToEdge(faceToMakeEdgeIn, newEdge);
            }
            else
            {
                IwAssert.Fails();
                return IwModelerErrorCodes.UnknownError;
            }

            // This overload inserts at the front of the undo list, while the edge-based overload
            // appends at the end.
            if (UndoDisabled == false)
                MakeEdgeSplitFaceUndoGet().InsertAt(0, newEdge.UniqueId);

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Splits the face that startVertexEdge belongs to by joining the vertices given by the two
        /// edges, then copies that face's attributes to the new edge. Unlike the vertex overload it
        /// neither asserts nor returns an error when no edge is made.
        /// </summary>
        public IwModelerErrorCodes MakeEdgeSplitFace(Teltazo.SolidsSharp.Polygon.IwPolyEdge startVertexEdge, Teltazo.SolidsSharp.Polygon.IwPolyEdge endVertexEdge, out Teltazo.SolidsSharp.Polygon.IwPolyEdge newEdge)
        {
            IwPolyLoop newLoop;
            IwPolyFace newFace;
            startVertexEdge.PolyFace.MakeManifoldEdge(startVertexEdge, endVertexEdge, false, out newEdge, out newLoop, out newFace, false);
            if (newEdge != null)
                MoveFaceAttributesToEdge(startVertexEdge.PolyFace, newEdge);
            if (UndoDisabled == false)
                MakeEdgeSplitFaceUndoGet().Add(newEdge.UniqueId);
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Adds a vertex at point inside face as a loop of its own. The new vertex is marked
        /// IsConstrainedToReference only if every existing vertex of the face is; a face with no
        /// vertices also gives a constrained vertex, since the flag starts true.
        /// </summary>
        public IwModelerErrorCodes MakeSingleVertexLoopInFace(Teltazo.SolidsSharp.Polygon.IwPolyFace face, Teltazo.SolidsSharp.Core.IwVector3d point, out Teltazo.SolidsSharp.Polygon.IwPolyVertex newVertex)
        {
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyVertex> polyVertices = face.GetPolyVertices();
            bool constrain = true;
            foreach (Teltazo.SolidsSharp.Polygon.IwPolyVertex polyVertex in polyVertices)
            {
                if (polyVertex.IsConstrainedToReference == false)
                    constrain = false;
            }
            IwPolyEdge newEdge;
            IwPolyLoop newLoop;
            // The face's own tolerance is used for placing the vertex.
            face.MakeSingleVertexLoop(point, face.Tolerance, out newVertex, out newEdge, out newLoop);

            if (constrain)
                newVertex.IsConstrainedToReference = true;

            if (UndoDisabled == false)
                MakeSingleVertexLoopInFaceUndoGet().Add(newVertex.UniqueId);

            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Adds a vertex at vertexPoint that is not attached to any edge, using the brep's
        /// tolerance.
        /// </summary>
        public IwModelerErrorCodes MakeStandaloneVertex(Teltazo.SolidsSharp.Polygon.IwPolyBrep polyBrep, Teltazo.SolidsSharp.Core.IwVector3d vertexPoint, out Teltazo.SolidsSharp.Polygon.IwPolyVertex newVertex)
        {
            polyBrep.MakeStandalonePolyVertex(vertexPoint, polyBrep.Tolerance, out newVertex);
            // This method records the undo entry without checking UndoDisabled.
            MakeVerticesUndoGet().Add(newVertex.UniqueId);
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Makes a wire edge from startVertex to endVertex using their current points; the radial
        /// edge the brep returns is not passed back.
        /// </summary>
        public IwModelerErrorCodes MakeWireEdgeBetweenTwoVertices(IwPolyBrep polyBrep, IwPolyVertex startVertex, IwPolyVertex endVertex, out IwPolyEdge newEdge)
        {
            IwPolyEdge radialEdge;

            polyBrep.CreateWireEdge(startVertex.Point, endVertex.Point, startVertex, endVertex, out newEdge, out radialEdge);
            if (UndoDisabled == false)
                MakeWireEdgeUndoGet().Add(newEdge.UniqueId);
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Wraps one segment into one-element arrays and calls MergeLineSegmentsIntoFace with its
        /// defaults: every endpoint is forced to merge, no knot insertion, and no vertex movements
        /// map. The new edges list is local and is not returned.
        /// </summary>
        public IwModelerErrorCodes MergeLineSegmentIntoFace(Teltazo.SolidsSharp.Polygon.IwPolyFace face, IwVector3d startPoint, IwVector3d endPoint)
        {
            IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>();
            startPoints.Add(startPoint);
            endPoints.Add(endPoint);
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
            return MergeLineSegmentsIntoFace(face, startPoints, endPoints, newEdges);
        }

        /// <summary>
        /// Splits edge at edgeParam and returns the new vertex. When cosmeticEdge is true it also
        /// builds a control polygon around the edge from the displacements in vertexMovements and,
        /// if a second derivative is available, inserts a knot to get three control points. It then
        /// writes into vertexMovements the offset from each of the three affected vertices to its
        /// control point, keyed by that vertex's FirstPolyEdge.
        /// </summary>
        public void InsertPointIntoEdge(IwPolyBrep polyBrep, IwPolyEdge edge, double edgeParam, bool cosmeticEdge, Dictionary<IwPolyEdge, IwVector3d> vertexMovements, out IwPolyVertex newVertex)
        {
            newVertex = null;
            IwPolyEdge newEdge;
            bool isSecondDerivativeAvailable = false;
            IwPolyEdge radialEdge = null;
            // cvs receives the three control points from knot insertion: index 0 for the start of
            // the edge pair, 1 for the shared vertex, 2 for the end.
            IwVector3d[] cvs = new IwVector3d[3];
            IwVector3d[] neighbourCV = new IwVector3d[4];
            double[] knots = new double[5];

            // vertexMovements is only read or written along this path, so a caller may pass null
            // only when cosmeticEdge is false.
            if (cosmeticEdge)
            {
                Dictionary<IwPolyVertex, IwVector3d> vertexDisplacements = new Dictionary<IwPolyVertex, IwVector3d>();
                foreach (var movement in vertexMovements)
                {
                    // Re-keys each edge-keyed displacement by that edge's start vertex;
                    // Dictionary.Add throws if two edges share the same start vertex.
                    vertexDisplacements.Add(movement.Key.StartVertex, movement.Value);
                }
                // Fills neighbourCV and knots, and may set isSecondDerivativeAvailable and
                // radialEdge, the neighbouring edge used below.
                ExtensionMethodsForSubDModeling.GetControlPolygonFromEdge(edge, vertexDisplacements, neighbourCV, knots, ref isSecondDerivativeAvailable, ref radialEdge);

                if (isSecondDerivativeAvailable)
                {
                    double w = 0;
                    // The weight w is computed but not used afterwards.
                    ExtensionMethodsForSubDModeling.ComputeNURBKnotInsertion(edgeParam, knots, neighbourCV, cvs, ref w);
                }
            }

            // The split always happens, whether or not the control points were computed.
            MakeVertexSplitEdge(polyBrep, edge, edgeParam, out newEdge, out newVertex);

            // if neighbouring edge exists, please reallocate its vertices
            IwPolyEdge edgeStart = edge;
            IwPolyEdge edgeEnd = newEdge;

            if (radialEdge != null)
            {
                // If radialEdge ends where edge starts, the pair becomes (radialEdge, edge):
                // cvs[0] then goes to radialEdge's start, cvs[1] to the vertex they share, and
                // cvs[2] to edge's end.
                if (edgeStart.StartVertex == radialEdge.EndVertex)
                {
                    edgeEnd = edgeStart;
                    edgeStart = radialEdge;
                }
                else if (edgeEnd.EndVertex == radialEdge.StartVertex)
                {
                    // If newEdge ends where radialEdge starts, the pair becomes (newEdge,
                    // radialEdge) instead.
                    edgeStart = edgeEnd;
                    edgeEnd = radialEdge;
                }
                else
                {
                    // A radial edge that touches neither end is not expected; the pair is left as
                    // (edge, newEdge).
                    IwAssert.Fails();
                }
            }

            // Each offset is the control point minus the vertex's current position, so adding it
            // to the vertex moves the vertex onto the control point.
            if (isSecondDerivativeAvailable)
            {
                // Need to store these values for when the we later iterate over the points to pair them up
                if (!vertexMovements.ContainsKey(edgeStart.StartVertex.FirstPolyEdge))
                    vertexMovements.Add(edgeStart.StartVertex.FirstPolyEdge, cvs[0] - edgeStart.StartPoint);
                else
                {
                    // An existing entry for this key is replaced with the new offset; the old
                    // value is read but not used.
                    var a = vertexMovements[edgeStart.StartVertex.FirstPolyEdge];
                    vertexMovements.Remove(edgeStart.StartVertex.FirstPolyEdge);
                    vertexMovements.Add(edgeStart.StartVertex.FirstPolyEdge, cvs[0] - edgeStart.StartPoint);
                }
                // Same rule for the end vertex of the pair, using cvs[2].
                if (!vertexMovements.ContainsKey(edgeEnd.EndVertex.FirstPolyEdge))
                    vertexMovements.Add(edgeEnd.EndVertex.FirstPolyEdge, cvs[2] - edgeEnd.EndPoint);
                else
                {
                    var a = vertexMovements[edgeEnd.EndVertex.FirstPolyEdge];
                    vertexMovements.Remove(edgeEnd.EndVertex.FirstPolyEdge);
                    vertexMovements.Add(edgeEnd.EndVertex.FirstPolyEdge, cvs[2] - edgeEnd.EndPoint);
                }
                // Same rule for the vertex shared by the pair, using cvs[1].
                if (!vertexMovements.ContainsKey(edgeStart.EndVertex.FirstPolyEdge))
                    vertexMovements.Add(edgeStart.EndVertex.FirstPolyEdge, cvs[1] - edgeStart.EndPoint);
                else
                {
                    var a = vertexMovements[edgeStart.EndVertex.FirstPolyEdge];
                    vertexMovements.Remove(edgeStart.EndVertex.FirstPolyEdge);
                    vertexMovements.Add(edgeStart.EndVertex.FirstPolyEdge, cvs[1] - edgeStart.EndPoint);
                }
            }

        }

        /// <summary>
        /// Merges each segment (startPoints[i], endPoints[i]) into face. First, every endpoint is
        /// turned into a vertex: an existing vertex is reused, a point on an edge splits that edge,
        /// a point inside a face becomes a single-vertex loop, and any other point is forced onto
        /// face when forceAllPointsToMerge is true. Second, each start and end pair is joined with
        /// an edge that splits the face lying between them, and those edges are returned in
        /// newEdges.
        /// </summary>
        public IwModelerErrorCodes MergeLineSegmentsIntoFace(Teltazo.SolidsSharp.Polygon.IwPolyFace face, IwTArray<IwVector3d> startPoints, IwTArray<IwVector3d> endPoints, IwTArray<IwPolyEdge> newEdges,
            bool forceAllPointsToMerge = true, bool knotInsertion = false, Dictionary<IwPolyEdge, IwVector3d> vertexMovements = null)
        {
            newEdges.ReSet();

            // The two point arrays are paired by index, so a length mismatch throws.
            if (startPoints.Size != endPoints.Size)
                IwAssert.Throw(IwThrowExceptions.UnhandledCase);

            IwPolyBrep polyBrep = face.PolyBrep;
            IwTArray<IwPolyFace> facesAffected = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> allStartVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> allEndVertices = new IwTArray<IwPolyVertex>();


            for (int i = 0; i < startPoints.Size; i++)
            {
                // The segment is given as a start point and a direction vector, the end minus the
                // start, with the face's tolerance.
                IwLineSegClass vertices = new IwLineSegClass(3, startPoints[i], endPoints[i] - startPoints[i], face.Tolerance);

                // Classification fills vertices with results; only a result of exactly one entry
                // is handled, and a segment with any other count adds no vertices.
                face.LineSegOnClassify(true, vertices);

                // must split edges or add vertices

                if (vertices.Size == 1)
                {
                    // start
                    var startPointClass = vertices[0].StartPointClass;
                    // Start and end are handled the same way, so allStartVertices and
                    // allEndVertices grow together and stay paired by index.
                    if (startPointClass.PointClass == IwPolyPointClassType.OnVertex)
                    {
                        allStartVertices.Add(startPointClass.ObjectUsed as IwPolyVertex);
                    }
                    else if (startPointClass.PointClass == IwPolyPointClassType.OnEdge)
                    {
                        var edgeToCheck = startPointClass.ObjectUsed as IwPolyEdge;
                        var tParam = startPointClass.TParam;

                        IwPolyVertex newVertex = null;
                        // knotInsertion becomes InsertPointIntoEdge's cosmeticEdge flag, so
                        // vertexMovements must not be null when it is true.
                        InsertPointIntoEdge(polyBrep, edgeToCheck, tParam, knotInsertion, vertexMovements, out newVertex);

                        if (newVertex != null)
                            allStartVertices.Add(newVertex);
                    }
                    else if (startPointClass.PointClass == IwPolyPointClassType.OnFace)
                    {
                        IwPolyVertex newVertex;
                        // The vertex goes into the face found by classification, which may differ
                        // from face.
                        MakeSingleVertexLoopInFace(startPointClass.ObjectUsed as IwPolyFace, startPoints[i], out newVertex);
                        allStartVertices.Add(newVertex);
                    }
                    else if (forceAllPointsToMerge)
                    {
                        IwPolyVertex newVertex;
                        // A point outside every classified case is forced into face itself.
                        MakeSingleVertexLoopInFace(face, startPoints[i], out newVertex);
                        allStartVertices.Add(newVertex);
                    }
                    else
                    {
                        // With forcing turned off, an unclassified point asserts and adds no start
                        // vertex.
                        IwAssert.Fails();
                    }

                    // end 
                    var endPointClass = vertices[0].EndPointClass;
                    if (endPointClass.PointClass == IwPolyPointClassType.OnVertex)
                    {
                        allEndVertices.Add(endPointClass.ObjectUsed as IwPolyVertex);
                    }
                    else if (endPointClass.PointClass == IwPolyPointClassType.OnEdge)
                    {
                        var edgeToCheck = endPointClass.ObjectUsed as IwPolyEdge;
                        var tParam = endPointClass.TParam;

                        IwPolyVertex newVertex;
                        // Unlike the start point, this result is added even when it is null.
                        InsertPointIntoEdge(polyBrep, edgeToCheck, tParam, knotInsertion, vertexMovements, out newVertex);

                        allEndVertices.Add(newVertex);
                    }
                    else if (endPointClass.PointClass == IwPolyPointClassType.OnFace)
                    {
                        IwPolyVertex newVertex;

                        MakeSingleVertexLoopInFace(endPointClass.ObjectUsed as IwPolyFace, endPoints[i], out newVertex);
                        allEndVertices.Add(newVertex);
                    }
                    else if (forceAllPointsToMerge)
                    {
                        IwPolyVertex newVertex;
                        MakeSingleVertexLoopInFace(face, endPoints[i], out newVertex);
                        allEndVertices.Add(newVertex);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // Only face and the faces split off from it during this loop may be split, so an edge
            // is never cut through some other face between the two vertices.
            facesAffected.ReSet();
            facesAffected.Add(face);

            IwPolyEdge edge = null;
            IwPolyFace facebetween = null;
            // Pairs are processed in input order; each split can add a face that later pairs may
            // split further.
            for (int i = 0; i < allStartVertices.Size; i++)
            {
                var startVertex = allStartVertices[i];
                var endVertex = allEndVertices[i];

                // edge and facebetween are set afresh for each pair: null when this call finds
                // nothing, so no value from a previous pair carries over.
                startVertex.FindPolyEdgeOrFaceBetween(endVertex, out edge, out facebetween, false);

                if (facebetween != null && facesAffected.DoesContainElement(facebetween))
                {
                    IwPolyEdge newEdge;
                    IwPolyFace newFace;
                    // The face-based overload asserts and returns UnknownError when no edge is
                    // made; that result is not checked here.
                    MakeEdgeSplitFace(facebetween, startVertex, endVertex, out newEdge, out newFace);

                    if (newFace != null)
                        facesAffected.Add(newFace);
                    if (newEdge != null)
                        newEdges.Add(newEdge);
                }
            }

            return IwModelerErrorCodes.Success;
        }
        /// <summary>
        /// Copies the edge's constraint attribute (id 325) and tangency-override attribute (id 329)
        /// to vert, each only when vert has none of that type yet, so an existing vertex attribute
        /// is never replaced.
        /// </summary>
        public void MoveEdgeAttributesToVertex(IwPolyEdge edge, IwPolyVertex vert)
        {
            BrepConstraintAttribute edgeConstraint = edge.FindAttribute(325) as BrepConstraintAttribute;
            if (edgeConstraint != null && !(vert.FindAttribute(325) is BrepConstraintAttribute))
                vert.AddAttribute(edgeConstraint);
            BrepTangencyOverrideAttribute edgeTangOverride = edge.FindAttribute(329) as BrepTangencyOverrideAttribute;
            if (edgeTangOverride != null && !(vert.FindAttribute(329) is BrepTangencyOverrideAttribute))
                vert.AddAttribute(edgeTangOverride);
        }
        /// <summary>
        /// Same rule as MoveEdgeAttributesToVertex, applied from a face to one of its new edges:
        /// attribute ids 325 and 329 are copied only when the edge lacks them.
        /// </summary>
        public void MoveFaceAttributesToEdge(IwPolyFace face, IwPolyEdge edge)
        {
            BrepConstraintAttribute faceConstraint = face.FindAttribute(325) as BrepConstraintAttribute;
            if (faceConstraint != null && !(edge.FindAttribute(325) is BrepConstraintAttribute))
                edge.AddAttribute(faceConstraint);
            BrepTangencyOverrideAttribute faceTangOverride = face.FindAttribute(329) as BrepTangencyOverrideAttribute;
            if (faceTangOverride != null && !(edge.FindAttribute(329) is BrepTangencyOverrideAttribute))
                edge.AddAttribute(faceTangOverride);
        }

    }
}
