/*
 * Builds three control-mesh edits out of lower-level poly-modeling commands. Corner squaring works
 * one chosen vertex at a time. For each vertex it runs a pair of edge-creation commands beside
 * each qualifying crease edge, then one edge-removal command, and appends every command to the
 * caller's lists. Inset/extrude/bevel groups the selected faces once, then repeats three steps for
 * each section: compute the moves, run a split-move-bridge command, and snap when the executive is
 * SubD. Lamina extension grows one quad outward from each open edge, shares new corner vertices
 * between neighbours, and records entity ids for undo unless undo is disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    public abstract partial class IwPolyModelingOperation : IwUndoableOperation
    {
        /// <summary>
        /// For each corner vertex, a crease edge starting there qualifies when its CWPolyEdge
        /// neighbour and its Radial's CCWPolyEdge neighbour are both non-creases. Each qualifying
        /// crease gets two new edges that cut across the corner. Commands run on controlMesh at
        /// once and are appended in execution order. The method has a single return, of type None.
        /// </summary>
        public static GeomCommandExecutionResult ExecuteSquareOffCorners(IwPolyBrep controlMesh, IwTArray<IwPolyVertex> cornersToSquare, double edgeStepbackForRounderCorners, IwTArray<IwUndoableOperation> edgeOperations, IwTArray<IwUndoableOperation> removeOperations)
        {
            var starting = new IwTArray<IwPolyEdge>();
            double sharpness = 0;
            foreach (var vertex in cornersToSquare)
            {
                vertex.GetStartingPolyEdges(starting);
                // add edges and store operations
                foreach (var edge in starting)
                {
                    // don't have to deal with lamina or non-manifolds for corners since they cannot happen
                    if (edge.IsSubDCrease(out sharpness))
                    {
                        var ccw = edge.CWPolyEdge;
                        if (ccw != null && !ccw.IsSubDCrease(out sharpness))
                        {
                            var cw = edge.Radial;
                            if (cw != null)
                            {
                                var cw2 = cw.CCWPolyEdge;
                                if (cw2 != null && !cw2.IsSubDCrease(out sharpness))
                                {
                                    // found good starting edge, now add to it
                                    var size = (cw2.Length() + ccw.Length()) / 2;
                                    // Projects the far ends of both side edges onto the crease
                                    // edge, giving parameters u1 and u2, then measures how far
                                    // each projection lies from the corner.
                                    edge.DropPoint(ccw.StartPoint, out var u1, out _);
                                    edge.DropPoint(cw2.EndPoint, out var u2, out _);
                                    var startLoc = edge.Evaluate(u1);
                                    var opppositeLoc = edge.Evaluate(u2);
                                    var dist1 = startLoc.DistanceBetween(vertex.Point);
                                    var dist2 = opppositeLoc.DistanceBetween(vertex.Point);
                                    IwVector3d placementPoint;
                                    // Example: size 3 gives a threshold of 1. Distances 2 and 1.5
                                    // differ by 0.5, so the edge is cut at the parameter midpoint.
                                    // Distances 4 and 1 differ by 3, so the farther projection,
                                    // startLoc, is used.
                                    if (Math.Abs(dist1 - dist2) < size/3)
                                    {
                                        // mostly equidistant, so just bisect
                                        placementPoint = edge.Evaluate((u1 + u2) / 2);
                                    }
                                    else if (dist1 > dist2)
                                    {
                                        placementPoint = startLoc;
                                    }
                                    else
                                    {
                                        placementPoint = opppositeLoc;
                                    }

                                    // add first
                                    var cmd = new IwCreatePolyEdgePMO(placementPoint, ccw.StartPoint, null, ccw.StartVertex, edge, null, null, null, false, false, false, 0, false, new IwVector3d(0,0,0));
                                    // The first command links the placement point on the crease
                                    // edge to the side edge's start. It must run before the second
                                    // command, which reads its startVertex to join the other side
                                    // edge's end to that same point.
                                    cmd.ExecuteCommand(controlMesh);
                                    edgeOperations.Add(cmd);
                                    // add second
                                    cmd = new IwCreatePolyEdgePMO(cw2.EndPoint, cmd.startVertex.Point, cw2.EndVertex, cmd.startVertex, null, null, null, null, false, false, false, 0, false, new IwVector3d(0,0,0));
                                    cmd.ExecuteCommand(controlMesh);
                                    edgeOperations.Add(cmd);
                                }
                            }
                        }
                    }
                }
                // Starting edges are gathered again after the cuts so the new edges are included.
                // Every non-crease edge then at the corner goes into a single removal command.
                var newStartingEdges = new IwTArray<IwPolyEdge>();
                vertex.GetStartingPolyEdges(starting);
                foreach (var edge in starting)
                {
                    if (!edge.IsSubDCrease(out sharpness))
                    {
                        newStartingEdges.Add(edge);
                    }
                }

                var cmds4 = new IwRemoveEdgesPMO(newStartingEdges, true);
                cmds4.ExecuteCommand(controlMesh);
                removeOperations.Add(cmds4);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }



        /// <summary>
        /// Fills faceGroups from the selection according to myGroupingType, then runs
        /// numberSections extrude/inset rounds, each executed at once and appended to operations.
        /// extrudeDistance returns the summed first-movement distance. A section count of zero or
        /// less runs nothing and returns None with distance 0. An empty move set returns Error, and
        /// earlier rounds stay executed and listed.
        /// </summary>
        public static GeomCommandExecutionResult ExecuteInsetExtrudeBevel(IwPolyBrep controlMesh, AbstractExecutive absExecutive, IwTArray<IwPolyFace> selectedPolyFaces, IwPolyFaceGroupingType myGroupingType, IwMovementType movementType, int numberSections, double extrudeDistDelta, double bevelDistDelta, double rotationAngleDelta, double finalScale, IwNormalComputationType normalComputationType, IwMagnitudeType magnitudeType, IwTArray<IwUndoableOperation> operations, IwTGroups<IwPolyFace> faceGroups, out double extrudeDistance)
        {
            extrudeDistance = 0;
            var sections = numberSections;
            IwPolyModelerFunctions.GetAdjacentFaceGroups(selectedPolyFaces, myGroupingType, faceGroups);

            var movementDescription = new IwVertexMovementDescription(movementType);

            var mirrorCrossing = false;
            if (myGroupingType == IwPolyFaceGroupingType.MirrorCrossing)
            {
                mirrorCrossing = true;
            }

            for (var i = 0; i < numberSections; i++)
            {
                var vertexMoves = new System.Collections.Generic.Dictionary<IwPolyEdge, IwVector3d>();

                movementDescription.NormalType = normalComputationType;
                movementDescription.MagnitudeType = magnitudeType;
                movementDescription.FirstMovementDistance = extrudeDistDelta;
                movementDescription.OptionalSecondMovementDistance = bevelDistDelta;
                movementDescription.EdgeLengthProportionalInsetAngle = false;
                movementDescription.RotationAngle = rotationAngleDelta;
                movementDescription.SymmetryCrossing = mirrorCrossing;
                /////////////////////////////////////////////////////////////////////////
                // Handle Scale for Final Cap
                /////////////////////////////////////////////////////////////////////////    
                var subtractor = ((finalScale - 1.0) / sections);
                // Each round takes a linear share of the remaining scale, and finalScale is
                // divided by it, so the round scales multiply to the requested scale. Example:
                // finalScale 2 over 2 sections gives 1.5, leaving 2/1.5 ≈ 1.333, and the last
                // round uses that whole remainder: 1.5 × 1.333 = 2.
                sections--;
                movementDescription.Scale = 1.0 + subtractor;
                finalScale = finalScale / movementDescription.Scale;

                // Only use the first move's values to make consistent scale
                IwPolyModelerFunctions.ComputeFaceGroupsVertexMoves(faceGroups, movementDescription, vertexMoves, absExecutive);
                // From the second round on, the stored first-round movements are reused, and each
                // round's PreviousFirstMovement is added to the running extrusion total.
                movementDescription.UsePreviousMovements = true;
                extrudeDistance = IwMath.CleanUpNoise(extrudeDistance + movementDescription.PreviousFirstMovement);

                if (vertexMoves.Count == 0)
                {
                    return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                }

                var cmd = new IwSplitMoveBridgePMO(faceGroups, vertexMoves, mirrorCrossing);
                cmd.ExecuteCommand(controlMesh);
                // Snapping to reference or symmetry planes applies only under a SubD executive,
                // after the command has run on the mesh.
                if (absExecutive is SubDExecutive sub)
                {
                    sub.SnapVerticesToReferenceOrSymmetryPlane(vertexMoves);
                }

                operations.Add(cmd);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }
        /// <summary>
        /// Builds one quad per lamina edge, offset along extensionDirections, and glues it to that
        /// edge. extensionDirections needs an entry for every endpoint, because the lookups use the
        /// indexer. newFaces and newBottomEdges are reset, then filled in input order. Success is
        /// the only return value.
        /// </summary>
        public IwModelerErrorCodes ExtendAdjacentLaminaEdges(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> laminaEdges, Dictionary<IwPolyVertex, IwVector3d> extensionDirections, IwTArray<IwPolyFace> newFaces, IwTArray<IwPolyEdge> newBottomEdges)
        {

            newFaces.ReSet();
            newBottomEdges.ReSet();
            var vertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var faceGlueEdges = new IwTArray<IwPolyEdge>();
            // want to remove the cylinderized wires that end up on lamina edges for SubD work
            // so find any wires on lamina and remove them
            foreach (var laminaEdge in laminaEdges)
            {
                // First pass: any wire hanging on a lamina edge's Radial is detached, and its
                // (lamina id, wire id) pair is kept for undo.
                if (laminaEdge.IsLamina() && laminaEdge.Radial != null)
                {
                    var wire = laminaEdge.Radial;
                    IwAssert.IsTrue(wire.IsWire());
                    if (!UndoDisabled)
                    {
                        RemoveWiresFromLaminasUndoGet().Add(new KeyValuePair<int, int>(laminaEdge.UniqueId, wire.UniqueId));
                    }
                    polyBrep.RemoveAnyWireFromLamina(laminaEdge);
                }
            }

            var mixedVertices = new IwTArray<IwPolyVertex>();
            IwPolyEdge buildEdgeBottom = null;
            IwPolyEdge buildEdgeLeft = null;
            IwPolyEdge buildEdgeTop = null;
            IwPolyEdge buildEdgeRight = null;
            IwPolyEdge newWireEdgeHalf = null;
            double sharp = 0;

            for (var index = 0; index < laminaEdges.Size; index++)
            {
                var edge = laminaEdges[index];
                var vertexStart = edge.StartVertex;
                var vertexEnd = edge.EndVertex;
                // vertexMap lets adjacent lamina edges share offset vertices. The first edge to
                // touch an original vertex creates its copy at Point + direction, and later edges
                // reuse that copy, so neighbouring quads meet at one corner.
                vertexMap.TryGetValue(vertexStart, out var newStartVertex);
                vertexMap.TryGetValue(vertexEnd, out var newEndVertex);
                if (newStartVertex == null)
                {
                    // make adjacent quad face for extension, copying position and attibutes
                    var startPoint = vertexStart.Point + extensionDirections[vertexStart];
                    polyBrep.MakeStandalonePolyVertex(startPoint, polyBrep.Tolerance, out newStartVertex);
                    vertexMap.Add(vertexStart, newStartVertex);
                    // A crease vertex passes its SubD attribute to its copy and is collected once
                    // in mixedVertices for the cleanup after the loop.
                    if (vertexStart.IsSubDCrease(out sharp))
                    {
                        if (!mixedVertices.Contains(vertexStart))
                        {
                            mixedVertices.Add(vertexStart);
                            var newVertexAttr = new VertexSubDAttr(vertexStart.GetSubDAttribute());
                            newStartVertex.AddAttribute(newVertexAttr);
                        }
                    }
                }
                if (newEndVertex == null)
                {
                    var endPoint = vertexEnd.Point + extensionDirections[vertexEnd];
                    polyBrep.MakeStandalonePolyVertex(endPoint, polyBrep.Tolerance, out newEndVertex);
                    vertexMap.Add(vertexEnd, newEndVertex);
                    if (vertexEnd.IsSubDCrease(out sharp))
                    {
                        if (!mixedVertices.Contains(vertexEnd))
                        {
                            mixedVertices.AddUnique(vertexEnd);
                            var newVertexAttr = new VertexSubDAttr(vertexEnd.GetSubDAttribute());
                            newEndVertex.AddAttribute(newVertexAttr);
                        }
                    }
                }
                if (vertexStart.IsOnSymmetryZPlane)
                {
                    newStartVertex.IsOnSymmetryZPlane = true;
                }
                if (vertexEnd.IsOnSymmetryZPlane)
                {
                    newEndVertex.IsOnSymmetryZPlane = true;
                }
                if (vertexStart.IsOnSymmetryYPlane)
                {
                    newStartVertex.IsOnSymmetryYPlane = true;
                }
                if (vertexEnd.IsOnSymmetryYPlane)
                {
                    newEndVertex.IsOnSymmetryYPlane = true;
                }
                if (vertexStart.IsOnSymmetryXPlane)
                {
                    newStartVertex.IsOnSymmetryXPlane = true;
                }
                if (vertexEnd.IsOnSymmetryXPlane)
                {
                    newEndVertex.IsOnSymmetryXPlane = true;
                }

                // construct incident face and connect up edges
                polyBrep.CreateQuadPolyFromVertices(edge.PolyFace.PolyShell, newStartVertex, newEndVertex, vertexEnd, vertexStart, out buildEdgeBottom, out buildEdgeLeft, out buildEdgeTop, out buildEdgeRight);
                // Corners go new start, new end, original end, original start. So the bottom edge
                // is outer and the top edge lies over the original edge. A null bottom edge skips
                // the rest of the work for that edge.
                if (buildEdgeBottom != null)
                {
                    newBottomEdges.Add(buildEdgeBottom);
                    newFaces.Add(buildEdgeBottom.PolyFace);
                    // get edge ids to find after undo and redo
                    if (!UndoDisabled)
                    {
                        MakeFacesUndoGet().Add(buildEdgeBottom.PolyFace.UniqueId);
                    }

                    // connect original edge to edge above
                    polyBrep.GlueSimple(buildEdgeTop, edge);
                    // copy attributes from original edge, especially the crease strength
                    var copyEdgeAttrib = edge.GetSubDAttribute();
                    // Only a positive crease strength is carried to the glued top edge.
                    if (copyEdgeAttrib != null && copyEdgeAttrib.CreaseStrength > 0)
                    {
                        buildEdgeTop.AddAttribute(copyEdgeAttrib);
                    }
                    // Bottom, right and left sides are still open, so each gets a wire edge half,
                    // whose id is kept for undo.
                    polyBrep.CreateWireEdgeOnLamina(buildEdgeBottom, out newWireEdgeHalf);
                    if (!UndoDisabled)
                    {
                        NewWireEdgeHalfsUndoGet().Add(newWireEdgeHalf.UniqueId);
                    }
                    polyBrep.CreateWireEdgeOnLamina(buildEdgeRight, out newWireEdgeHalf);
                    if (!UndoDisabled)
                    {
                        NewWireEdgeHalfsUndoGet().Add(newWireEdgeHalf.UniqueId);
                    }
                    polyBrep.CreateWireEdgeOnLamina(buildEdgeLeft, out newWireEdgeHalf);
                    if (!UndoDisabled)
                    {
                        NewWireEdgeHalfsUndoGet().Add(newWireEdgeHalf.UniqueId);
                    }
                    // Side edges are collected so that one sewing pass after the loop can join
                    // consecutive quads.
                    faceGlueEdges.Add(buildEdgeRight);
                    faceGlueEdges.Add(buildEdgeLeft);
                }
            }

            // Runs only after all quads exist, on the crease vertices collected during the loop.
            if (mixedVertices.Size > 0)
            {
                RemoveAttributeFromVertices(mixedVertices, 0x147);
            }
            polyBrep.SewWithTopologyOnly(faceGlueEdges, polyBrep.Tolerance, true, false, 0, out _, out _);
            return IwModelerErrorCodes.Success;
        }
    }

}
