/*
 * Turns the open polygon faces of a mesh into quads, one boundary shape at a time. Cascade2 builds
 * a paving boundary from a queue of faces and hands each shape to PaveShape. PaveShape sends faces
 * of six edges or fewer to AddFinalFace, which splits them by pairing opposite edges or by
 * inserting a point; larger faces have one boundary row at a time paved through PaveOneRow. Nodes
 * are classified by the turning angle at their start vertex, measured in a plane whose normal is
 * averaged from the neighbouring faces. Adjust2 and AdvancePoints clean up afterwards by merging
 * faces and sliding vertices away from short edges, and all of these share the class's quad lists,
 * vertex ages and CurrentPaveLevel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using static System.Math;
using PolyEdges = Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Polygon.IwPolyEdge>;
using BoolVec = Teltazo.SolidsSharp.Core.IwTArray<bool>;
namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessOnMesh : IwQuadTessellator
    {
        /// <summary>
        /// Closes out a face of three to six edges. A disposed face is skipped. When the face
        /// normal points below the XY plane, the face is first cascaded vertically, because that
        /// can change its edge count. Triangles and quads are added directly and pentagons go to
        /// TryToMakeQuad. Hexagons are split using their boundary rows, and any other count
        /// asserts. In the hexagon branches, numQuadsAdded is set to a code for the matched pattern
        /// of descending row sizes (for example 411 or 2121) rather than to a count.
        /// </summary>
        void AddFinalFace(IwPavingShape ps, out int numQuadsAdded)
        {
            numQuadsAdded = 0;
            if (ps.PolyFace.IsDisposed)
                return;
            var numEdges = ps.PolyFace.GetNumberOfPolyEdges();
            // In a six-edge loop, the edge three CCW steps away from an edge is the opposite edge.
            // This is why the hexagon branches below build their pairs from triple CCWPolyEdge
            // hops.
            if (numEdges < 7) // if 7 or greater we may be able to produce quad(s) by other means so only flip if < 7
            {
                var fnormOrig = ps.PolyFace.ComputeFaceNormal(true);
                if (fnormOrig.Dot(IwVector3d.UnitZ) < 0.0)
                {
                    // simply twisted wrong, has nice normal, so flip normal and cascade in vertical direction
                    var qfaces = new IwTArray<IwPolyFace>();
                    qfaces.Add(ps.PolyFace);
                    // The cascade can reshape the face, so the edge count is read again before the
                    // branch on it.
                    var tmp = CascadeQuadsInVerticalDirection(qfaces, true, true, false);
                    numEdges = ps.PolyFace.GetNumberOfPolyEdges();
                }
            }
            if (numEdges == 4)
            {
                AddQuad(ps.PolyFace);
                return;
            }
            else if (numEdges == 3)
            {
                AddQuad(ps.PolyFace);
                return;
            }
            else if (numEdges == 5)
            {
                TryToMakeQuad(ps.PolyFace);
                return;
            }
            else if (numEdges == 6)
            {
                var boundaryFaces = new IwTArray<IwPolyFace>();
                boundaryFaces.Add(ps.PolyFace);
                IwPavingBoundary pbA = null;
                var shape = ps;
                // The shape passed in may carry a node count different from its six edges. In that
                // case a fresh boundary is built from the face alone, with a very high pave level,
                // and its first shape must have exactly six nodes.
                if (shape.NumNodes() != 6)
                {
                    pbA = BuildPaveBoundary(boundaryFaces, 99999999);
                    var tmpShape = pbA.shapes[0];
                    if (tmpShape.NumNodes() != 6)
                    {
                        IwAssert.Fails();
                    }
                    shape = tmpShape;
                }
                PolyEdges edges0 = new PolyEdges(); PolyEdges edges1 = new PolyEdges();
                if (shape.outerRows.Size == 1)
                {
                    numQuadsAdded = 1;
                    var row = shape.outerRows[0];
                    // With a single row, a leading RowEnd node means the row starts at a corner.
                    // Only rows 1 and 2 are paired with their opposites, which gives two cut
                    // pairs. Otherwise the three consecutive edges 0..2 are paired with 3..5,
                    // which gives three pairs.
                    if (row[0].NodeClass == NodeClassification.RowEnd)
                    {
                        edges0.Add(row[1].PolyEdge);
                        edges1.Add(row[1].PolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                        edges0.Add(row[2].PolyEdge);
                        edges1.Add(row[2].PolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                    }
                    else
                    {
                        edges0.Add(row[0].PolyEdge);
                        edges1.Add(row[3].PolyEdge);

                        edges0.Add(row[1].PolyEdge);
                        edges1.Add(row[4].PolyEdge);

                        edges0.Add(row[2].PolyEdge);
                        edges1.Add(row[5].PolyEdge);
                    }
                    // edges0[k] and edges1[k] form matched opposite pairs, and the pentagon
                    // tessellator uses them to run cuts across the face.
                    var success = QuadTessellatePentagon(edges0, edges1);
                    if (!success)
                    {
                        IwAssert.Message("failed to create quad cascade");
                    }
                }
                else if (shape.outerRows.Size == 2)
                {
                    numQuadsAdded = 2;
                    var rows = new IwTArray<IwPavingRow>();
                    var sz = rows.Append(shape.outerRows);
                    var vecs = new IwTArray<PolyEdges>();
                    var firstVec = new IwTArray<IwPolyEdge>();
                    var secondVec = new IwTArray<IwPolyEdge>();
                    vecs.Add(firstVec);
                    vecs.Add(secondVec);
                    // A one-node row contributes its edge and the next CCW edge. Longer rows skip
                    // their first node's edge, so only edges inside the row are candidates.
                    for (int i = 0; i < 2; i++)
                    {
                        var row = rows[i];
                        if (row.Size == 1)
                        {
                            vecs[i].Add(row[0].PolyEdge);
                            vecs[i].Add(row[0].PolyEdge.CCWPolyEdge);
                        }
                        else
                        {
                            for (int j = 1; j < row.Size; j++)
                            {
                                vecs[i].Add(row[j].PolyEdge);
                            }
                        }
                    }
                    // Only candidates from the first row whose opposite edge (three CCW steps on)
                    // is among the second row's candidates become cut pairs.
                    foreach (var edgeA in firstVec)
                    {
                        foreach (var edgeB in secondVec)
                        {
                            if (edgeA.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge == edgeB)
                            {
                                edges0.Add(edgeA);
                                edges1.Add(edgeB);
                            }
                        }
                    }
                    var success = QuadTessellatePentagon(edges0, edges1);
                    if (!success)
                    {
                        IwAssert.Message("failed to create quad cascade");
                    }
                }
                else if (shape.outerRows.Size >= 3)
                {
                    var rows = new IwTArray<IwPavingRow>();
                    // Insertion sort on row size. Each row goes in front of the first strictly
                    // larger one, so equal sizes keep their order. Example: sizes 2, 4, 1 give
                    // [2], then [2,4], then [1,2,4], and the reversal below makes this [4,2,1].
                    foreach (var row in shape.outerRows)
                    {
                        var index = -1;
                        for (int i = 0; i < rows.Size; i++)
                        {
                            if (rows[i].Size > row.Size)
                            {
                                index = i;
                                break;
                            }
                        }
                        if (index == -1)
                        {
                            rows.Add(row);
                        }
                        else
                        {
                            rows.InsertAt(index, row);
                        }
                    }
                    rows.ReverseArray();
                    if (shape.outerRows.Size == 3)
                    {
                        // Three two-node rows form a triangle with bends. Each row's second edge
                        // is handed to the triangle-with-point split.
                        if (rows[0].Size == 2 && rows[1].Size == 2 && rows[2].Size == 2)
                        {
                            numQuadsAdded = 222;
                            var status = QuadTessellateTriangleWithPoint(rows[0][1].PolyEdge, rows[1][1].PolyEdge, rows[2][1].PolyEdge);
                        }
                        else if (rows[0].Size == 4)
                        {
                            numQuadsAdded = 411;
                            IwAssert.IsTrue(rows[1].Size == 1);
                            // The third corner is taken two CCW steps past the row's last edge.
                            var status = QuadTessellateTriangleWithPoint(rows[0][1].PolyEdge, rows[0][3].PolyEdge, rows[0][3].PolyEdge.CCWPolyEdge.CCWPolyEdge);
                        }
                        else if (rows[0].Size == 3 && rows[1].Size == 2)
                        {
                            numQuadsAdded = 321;
                            IwAssert.IsTrue(rows[1].Size == 2);
                            // For sizes 3 and 2, one cut is made: from the second row's inner edge
                            // across to its opposite edge.
                            edges1.Add(rows[1][1].PolyEdge);
                            var last = edges1[0].CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
                            edges0.Add(last);
                            var success = QuadTessellatePentagon(edges0, edges1);
                            if (!success)
                            {
                                IwAssert.Message("failed to create quad cascade");
                            }
                        }
                        else
                        {
                            // For any other three-row pattern, four consecutive edges from the
                            // face's first edge are each paired with their opposite edge.
                            var pe = shape.PolyFace.GetFirstPolyEdge();
                            edges0.Add(pe);
                            edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            pe = pe.CCWPolyEdge;
                            edges0.Add(pe);
                            edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            pe = pe.CCWPolyEdge;
                            edges0.Add(pe);
                            edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            pe = pe.CCWPolyEdge;
                            edges0.Add(pe);
                            edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                            var success = QuadTessellatePentagon(edges0, edges1);
                            if (!success)
                            {
                                IwAssert.Message("failed to create quad cascade");
                            }
                        }
                    }
                    else if (shape.outerRows.Size == 4)
                    {
                        if (rows[0].Size == 3)
                        {
                            numQuadsAdded = 3111;
                            // Splits off a quad at the start of the three-node row. A vertex is
                            // placed midway between the start points of the edge before the row
                            // and the row's second edge. The vertex is created as a single-vertex
                            // loop inside the face and then tied to stepDownB's start vertex.
                            // MakeEdgeInFace then links stepDownA's start vertex to it, which cuts
                            // the new face off. The steps must run in this order because each one
                            // needs the vertex or edge made by the step before it.
                            var stepDownA = rows[0][0].PolyEdge.CWPolyEdge;
                            var stepDownB = rows[0][1].PolyEdge;
                            var midCutPt = (stepDownA.StartPoint + stepDownB.StartPoint) / 2.0;
                            var stepDownFaceA = stepDownA.PolyFace;
                            IwPolyVertex middleStepVertex;
                            IwPolyEdge newStepDownEdge;
                            IwPolyLoop newStepDownLoop;
                            stepDownFaceA.MakeSingleVertexLoop(midCutPt, stepDownB.Tolerance, out middleStepVertex,
                                out newStepDownEdge, out newStepDownLoop);
                            stepDownFaceA.MakeEdgeToSingleVertexLoop(stepDownB.StartVertex, middleStepVertex, true,
                                out newStepDownEdge);
                            IwPolyFace newStepDownFace;
                            stepDownA.PolyBrep.MakeEdgeInFace(stepDownA.PolyFace, stepDownA.StartVertex,
                                middleStepVertex, stepDownA.Tolerance,
                                out newStepDownEdge, out newStepDownLoop, out newStepDownFace, false);
                            // The new vertex gets the current pave level so that later age checks
                            // treat it as part of this front.
                            AddVertex(middleStepVertex, CurrentPaveLevel);
                            AddQuad(newStepDownFace);
                            var lastEdge = rows[0][2].PolyEdge;
                            // The remainder is split with a point, using the row's last edge and
                            // the edges two steps CCW and two steps CW from it.
                            var status1 = QuadTessellateTriangleWithPoint(lastEdge, lastEdge.CCWPolyEdge.CCWPolyEdge, lastEdge.CWPolyEdge.CWPolyEdge);
                        }
                        else if (rows[0].Size == 2)
                        {
                            numQuadsAdded = 2121;
                            var boundaryRow = rows[0];
                            // When the two-node row has single-node rows on both sides, the face
                            // is cut with four opposite-edge pairs. Otherwise it is split with a
                            // point from three row edges.
                            if (boundaryRow.NextRow.Size == 1 && boundaryRow.PreviousRow.Size == 1)
                            {
                                var pe = shape.PolyFace.GetFirstPolyEdge();
                                edges0.Add(pe);
                                edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                pe = pe.CCWPolyEdge;
                                edges0.Add(pe);
                                edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                pe = pe.CCWPolyEdge;
                                edges0.Add(pe);
                                edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                pe = pe.CCWPolyEdge;
                                edges0.Add(pe);
                                edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);

                                var success = QuadTessellatePentagon(edges0, edges1);
                                if (!success)
                                {
                                    IwAssert.Message("failed to create quad cascade");
                                }
                            }
                            else
                            {
                                numQuadsAdded = 2211;
                                var row2 = rows[1];
                                var row3 = rows[2];
                                // If the row after the third sorted row has one node, that next
                                // row supplies the third edge instead.
                                if (row3.NextRow.Size == 1)
                                    row3 = row3.NextRow;
                                var status = QuadTessellateTriangleWithPoint(boundaryRow[1].PolyEdge, row2[1].PolyEdge, row3[0].PolyEdge);
                            }
                        }
                    }
                    else if (shape.outerRows.Size > 4)
                    {
                        numQuadsAdded = 3111;
                        // With more than four rows, three consecutive edges from the largest row
                        // (from its second node when it has two) are paired with their opposite
                        // edges.
                        var pe = rows[0][0].PolyEdge;
                        if (rows[0].Size == 2)
                            pe = rows[0][1].PolyEdge;
                        edges0.Add(pe);
                        edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        edges0.Add(pe.CCWPolyEdge);
                        edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        edges0.Add(pe.CCWPolyEdge.CCWPolyEdge);
                        edges1.Add(pe.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge);
                        var success = QuadTessellatePentagon(edges0, edges1);
                        if (!success)
                        {
                            IwAssert.Message("failed to create quad cascade");
                        }
                    }
                }
                else
                {
                    IwAssert.Fails();
                }
                // The temporary boundary is built only when the shape's node count was off, so it
                // is disposed only then.
                if (pbA != null)
                {
                    pbA.Dispose();
                }
            }
            else
            {
                IwAssert.Fails();
            }
        }
        /// <summary>
        /// Paves a single boundary row of the shape's face. It advances edges across the row,
        /// collects adjacent quads into m_currentRowEdges, and fills corners. It then cascades and
        /// adjusts, and reports the touched faces in changedPolyFaces. paved can already be set by
        /// AdvanceEdgesAcrossRow, and the later steps can only turn it on.
        /// </summary>
        void PaveOneRow(IwPavingRow row, IwPavingShape shape, out bool paved, IwTArray<IwPolyFace> changedPolyFaces)
        {
            paved = false;
            // Both output collections are cleared first, so callers see only this row's results.
            changedPolyFaces.ReSet();
            m_currentRowEdges.ReSet();
            var originalQuadsSz = quadFaces.Size;

            // 1. Go across the row.
            AdvanceEdgesAcrossRow(shape, row, out paved);

            var facesA = new IwTArray<IwPolyFace>();
            facesA.Add(shape.PolyFace);

            // Get all of the quads between the outer row and this row, and any that connect cw of ccw or ccw of cw across to next row.
            AddFrontRowAdjacentQuadsToRowEdgesForNextEvaluation(m_currentRowEdges);

            bool faceAdjusted = false;
            var adjustmentEnabled = AdjustmentEnabled;
            bool modified = false;
            // Advancing may have consumed almost the whole face. A two-edge face is squeezed if
            // degenerate, a zero-edge face is deleted, and a one-edge face is deleted and the brep
            // re-sewn. Each of these cases drops the face from the shape and counts as paved.
            if (shape.PolyFace.GetNumberOfPolyEdges() <= 2)
            {
                if (shape.PolyFace.GetNumberOfPolyEdges() == 2)
                {
                    IwPolyEdge squeezedEdgeA, squeezedEdgeB, squeezedEdgeC, squeezedEdgeD;
                    bool squeezed;
                    PolyBrep.SqueezeFaceIfDegenerate(shape.PolyFace, PolyBrep.Tolerance, out squeezed,
                        out squeezedEdgeA, out squeezedEdgeB, out squeezedEdgeC, out squeezedEdgeD);
                    shape.PolyFace = null;
                    paved = true;
                    return;
                }
                if (shape.PolyFace.GetNumberOfPolyEdges() == 0)
                {
                    PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
                    shape.PolyFace = null;
                    paved = true;
                    return;
                }
                // After the zero- and two-edge returns, only one edge can remain here, so the sew
                // below always runs.
                var numFaceEdges = shape.PolyFace.GetNumberOfPolyEdges();
                PolyBrep.DeletePolyFace(shape.PolyFace, false, true, true);
                shape.PolyFace = null;
                paved = true;
                if (numFaceEdges == 1)
                {
                    int numSewnA, numSewnB;
                    PolyBrep.Sew(PolyBrep.Tolerance, true, true, true, out numSewnA, out numSewnB, false, false, null, true);
                }
                return;
            }

            // 3. Check for new edges joined to start or end of row, and add new quads in those corners.
            bool deletePs = AddQuadsOrReshapePolyFaceForCornerSituation(row, shape.PolyFace);
            bool didCascade = CascadeQuadsInVerticalDirection(facesA, false, false, false);
            faceAdjusted = AdjustFacesAsNeeded(row, facesA);
            changedPolyFaces.Append(facesA);
            // An empty facesA also counts as paved, because the face was consumed by the preceding
            // steps.
            if (didCascade || faceAdjusted || modified || facesA.Size == 0)
            {
                paved = true;
            }
            var dic = new HashSet<IwPolyFace>();
            for (int i = 0; i < facesA.Size; i++)
            {
                var face = changedPolyFaces[i];
                if (!dic.Contains(face))
                    dic.Add(face);
            }
        }
        /// <summary>
        /// Paves one shape. modified starts true and stays true for the final-face route and for
        /// the return after a row paves. The while loop ends only when a row paves or
        /// ChooseRowToPave returns null.
        /// </summary>
        void PaveShape(IwPavingShape shape, IwTArray<IwPolyFace> changedPolyFaces, out bool modified)
        {
            modified = true;
            changedPolyFaces.ReSet();
            // Faces of six or fewer edges take the final-face route, and changedPolyFaces stays
            // empty.
            if (shape.PolyFace.GetNumberOfPolyEdges() <= 6)
            {
                int count;
                AddFinalFace(shape, out count);
                return;
            }
            var paveCascade = new IwTArray<IwPolyFace>();
            var activeBoundaryRow = shape.ChooseRowToPave(CurrentPaveLevel);
            while (activeBoundaryRow != null)
            {
                bool addedQuad;
                PaveOneRow(activeBoundaryRow, shape, out addedQuad, paveCascade);
                if (addedQuad)
                {
                    foreach (var face in paveCascade)
                    {
                        changedPolyFaces.AddUnique(face);
                    }
                    // Stops after the first row that changed something. The caller re-evaluates
                    // the shape before paving more.
                    return;
                }
                activeBoundaryRow = shape.ChooseRowToPave(CurrentPaveLevel);
            }
            // changedPolyFaces is filled only just before the early return, so reaching this point
            // means no row paved and modified becomes false.
            if (changedPolyFaces.Size == 0)
            {
                modified = false;
            }
            if (shape.PolyFace != null)
            {
                // A face that still exists and is not yet a tracked quad is reported so that it is
                // evaluated again.
                if (!quadAgeMap.ContainsKey(shape.PolyFace))
                {
                    changedPolyFaces.AddUnique(shape.PolyFace);
                }
            }
        }
        /// <summary>
        /// Returns the CCW-positive angle in degrees from firstVec to secondVec. Both vectors are
        /// projected onto the plane of the averaged normal at the edge. A zero normal or projection
        /// gives 180, which is treated as a straight angle.
        /// </summary>
        internal double ComputeAngleBetweenEdgesUsingNodalMeshPlaneNormal(IwPolyEdge edge, IwVector3d firstVec, IwVector3d secondVec)
        {
            var raw_edge = edge;
            var ccw_edge = edge.Radial;
            var raw_prev = raw_edge.CWPolyEdge.Radial;
            var primaryNormal = ComputeAverageNormalAtOrigin(edge);
            var firstProj = firstVec.ProjectToPlane(primaryNormal);
            var secondProj = secondVec.ProjectToPlane(primaryNormal);
            if (primaryNormal.IsZeroVector() || firstProj.IsZeroVector() || secondProj.IsZeroVector())
            {
                IwAssert.Message("zero vector computed in compute angle between edges");
                return 180.0;
            }

            return primaryNormal.CCWPositiveAngleBetweenInDegrees(firstProj, secondProj);
        }
        /// <summary>
        /// If all of the quads were planr, this would return the plane normal.  
        /// It is actually the average of the normals of the quads that may be
        /// distorted from the shape of the mesh as a whole.
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        internal IwVector3d ComputeAverageNormalAtOrigin(IwPolyEdge edge)
        {
            // A true flag means no normal could be found at that vertex.
            bool startHasWayPoint = false;
            var pnorm = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge, out startHasWayPoint);
            bool endHasWaypoint = false;
            var pnorm2 = ComputeAverageNormalAtStartVertexOfDirectedEdge(edge.CCWPolyEdge, out endHasWaypoint);
            // Both ends failing throws, because there is nothing to fall back to.
            if (startHasWayPoint == true && endHasWaypoint == true)
            {
                IwAssert.Message("failed to find edge normal");
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }
            IwVector3d norm = IwVector3d.Zero;
            // If one end failed, the other end's normal is used alone. Otherwise the two are
            // summed and unitized. Example: (0,0,1) and (0,1,0) sum to (0,1,1), which becomes
            // about (0,0.707,0.707).
            if (startHasWayPoint == true)
            {
                norm = pnorm2;
            }
            else if (endHasWaypoint == true)
            {
                norm = pnorm;
            }
            else
            {
                norm = pnorm + pnorm2;
            }
            norm.Unitize();
            return norm;
        }

        /// <summary>
        /// Returns a unit normal at the edge's start vertex. Wire edges ask the mesh for a
        /// closest-point normal. Two-edge vertices average the partial normals of the two
        /// neighbouring vertices on the face. Other vertices use their own partial normal and fall
        /// back to summed normals of the other faces around them. When every route gives a squared
        /// length under 1e-24 (length under 1e-12), waypoint is set and a zero vector is returned.
        /// </summary>
        internal IwVector3d ComputeAverageNormalAtStartVertexOfDirectedEdge(IwPolyEdge edge, out bool waypoint)
        {
            waypoint = false;
            var pv = edge.StartVertex;
            var edges = new IwTArray<IwPolyEdge>();
            pv.GetStartingPolyEdges(edges);

            if (edge.IsWire())
            {
                IwVector3d norm;
                IwVector3d pt;
                // A failed mesh drop only logs a message, and the code falls through to the
                // topological estimates below.
                if (CanDropPointOnMeshUsingClosestPoint(pv.Point, out pt, out norm))
                {
                    return norm;
                }
                else
                {
                    IwAssert.Message("normal not found");
                }
            }
            // A vertex with exactly two outgoing edges gives little information of its own, so the
            // estimate is taken from the vertices at the edge's end and at the CW edge's start.
            if (edges.Size == 2)
            {
                var normEdgeA = edge.EndVertex.ComputePartialAverageNormal(true, edge.PolyFace);
                var normEdgeB = edge.CWPolyEdge.StartVertex.ComputePartialAverageNormal(true, edge.PolyFace);
                var normEdge = normEdgeA + normEdgeB;
                if (normEdge.LengthSquared() > 1e-24)
                {
                    normEdge.Unitize();
                    return normEdge;
                }
            }

            var mixedPNorm = pv.ComputePartialAverageNormal(true, edge.PolyFace);
            if (mixedPNorm.LengthSquared() < 1e-24)
            {
                mixedPNorm = IwVector3d.Zero;
                foreach (var startPt in edges)
                {
                    // The edge's own face is left out of the fallback sum.
                    if (startPt.PolyFace != edge.PolyFace)
                    {
                        var fnorm = startPt.PolyFace.GetNormal(true);
                        mixedPNorm += fnorm;
                    }
                }
                if (mixedPNorm.LengthSquared() < 1e-24)
                {
                    IwAssert.Message("failed to find normal");
                    waypoint = true;
                    return new IwVector3d(0, 0, 0);// Error
                }
            }
            mixedPNorm.Unitize();
            return mixedPNorm;
        }
        /// <summary>
        /// Turning angle at the edge's start vertex, from the edge's CCWVector to the CWVector of
        /// the previous (CW) edge, measured CCW about the vertex normal. Any failed normal or zero
        /// projection returns 180.
        /// </summary>
        internal double ComputeEdgeAngle(IwPolyEdge a)
        {
            var rawEdge = a;
            var ccwEdge = rawEdge.CWPolyEdge;
            bool isWayPt;
            var normal = ComputeAverageNormalAtStartVertexOfDirectedEdge(rawEdge, out isWayPt);
            if (isWayPt)
            {
                IwAssert.Message("failed to find waypoint for normal computation");
                return 180;
            }
            if (normal.IsZeroVector())
                return 180.0;
            // The normal is unitized before projection so that ProjectToPlane works against a unit
            // normal.
            normal.Unitize();
            var rprev = rawEdge.CCWVector.ProjectToPlane(normal);
            var rnext = ccwEdge.CWVector.ProjectToPlane(normal);

            if (normal.IsZeroVector() || rprev.IsZeroVector() || rnext.IsZeroVector())
            {
                IwAssert.Message("zero vector computed in compute edge angle");
                return 180.0;
            }
            return normal.CCWPositiveAngleBetweenInDegrees(rprev, rnext);
        }
        /// <summary>
        /// Maps the node angle onto classes through ascending thresholds, and the first match wins.
        /// For example, an angle of exactly 90 + RowEndTolDeg is still RowEnd. The bands that can
        /// be ambiguous are narrowed by edge count. A node with three edges falls to RowSide, and
        /// one with more than two edges near reversal falls to RowCorner.
        /// </summary>
        internal override void ClassifyNode(IwPavingNode node)
        {
            node.AngleAtStartDeg = ComputeNodeAngle(node);
            var node_angle = node.AngleAtStartDeg;
            if (node_angle <= 90 + RowEndTolDeg)
                node.NodeClass = NodeClassification.RowEnd;
            else
            if (node_angle <= 180 - RowSideLowerTolDeg)
                node.NodeClass = NodeClassification.RowEndOrSide;
            else
            if (node_angle <= 180 + RowSideUpperTolDeg)
                node.NodeClass = NodeClassification.RowSide;
            else
            if (node_angle <= 270 - RowCornerLowerTolDeg)
            {
                if (node.NumEdges == 3)
                    node.NodeClass = NodeClassification.RowSide;
                else
                    node.NodeClass = NodeClassification.RowSideOrCorner;
            }
            else
            if (node_angle <= 270 + RowCornerUpperTolDeg)
                node.NodeClass = NodeClassification.RowCorner;
            else
            if (node_angle < 360 - RowReversalTolDeg)
            {
                if (node.NumEdges > 2)
                {
                    node.NodeClass = NodeClassification.RowCorner;
                }
                else
                {
                    node.NodeClass = NodeClassification.RowCornerOrReversal;
                }
            }
            else
            {
                node.NodeClass = NodeClassification.RowReversal;
            }
            // This check overrides the angle result. A node whose start vertex has age 0 while the
            // previous vertex has age 1 is forced to RowEnd.
            if (MyExtensionsQuadTess.GetAge(node.PolyEdge.StartVertex) == 0 && 
                MyExtensionsQuadTess.GetAge(node.PolyEdge.CWPolyEdge.StartVertex) == 1)
            {
                node.NodeClass = NodeClassification.RowEnd;
            }
        }
        override public double ComputeNodeAngle(IwPavingNode node)
        {
            return ComputeEdgeAngle(node.PolyEdge);
        }
        /// <summary>
        /// Paves every shape of the boundary built from queue, and fills resultQueue with the faces
        /// each pave touched. A null boundary passes queue straight through, with modified false.
        /// Shapes are popped from the end, so the last shape is paved first.
        /// </summary>
        void Cascade2(IwTArray<IwPolyFace> queue, IwTArray<IwPolyFace> resultQueue, out bool modified, out bool preferQuad)
        {
            preferQuad = false;
            resultQueue.ReSet();
            modified = false;
            var boundaryOfQueue = BuildPaveBoundary(queue, CurrentPaveLevel);
            if (boundaryOfQueue == null)
            {
                var s = resultQueue.Append(queue);
                return;
            }
            var faces = new IwTArray<IwPolyFace>();
            var addedFaces = new IwTArray<IwPolyEdge>();
            while (boundaryOfQueue.shapes.Size > 0)
            {
                var shape = boundaryOfQueue.shapes.LastElement;
                boundaryOfQueue.shapes.RemoveLast();
                bool chg = false;
                // A face deleted by an earlier shape's paving has no PolyBrep and is skipped.
                if (shape.PolyFace.PolyBrep == null)
                    continue; //the face has been deleted
                if (!PolyMeshHasEdge(shape.PolyFace, addedFaces))
                {
                    // PaveShape clears faces on each call. After the loop, faces holds only the
                    // last paved shape's faces, and that is what PrioritizeQuad sees.
                    PaveShape(shape, faces, out chg);
                    modified = modified | chg;
                    var s = resultQueue.Append(faces);
                }
            }

            bool prioritize;
            PrioritizeQuad(faces, out prioritize);
            if (prioritize)
            {
                preferQuad = true;
                return;
            }
        }
        /// <summary>
        /// Removes firstEdge and merges the faces on its two sides. Both faces are dropped from
        /// quad tracking first, while both still exist, so no merged-away face stays recorded as a
        /// quad.
        /// </summary>
        void Adjust2(IwPolyEdge firstEdge)
        {
            if (firstEdge.PolyFace == null)
                return;
            RemoveQuad(firstEdge.PolyFace);
            var radial = firstEdge.Radial;
            if (radial != null)
                RemoveQuad(radial.PolyFace);
            var removedEdges = new IwTArray<IwPolyEdge>();
            var merged = PolyBrep.RemoveEdgeBetweenCoplanarFaces(firstEdge,
                true, removedEdges);
        }
        /// <summary>
        /// Spreads vertices away from short edges in three passes, since each move changes
        /// neighbouring lengths. An edge shorter than a quarter of its CCW or CW neighbour pulls
        /// the shared vertex along that neighbour. Frozen edges and vertices and negative-age
        /// vertices never move. Example: an edge of length 1 next to one of length 8 qualifies,
        /// since 1 &lt; 2, while length 3 does not.
        /// </summary>
        void AdvancePoints(IwTArray<IwPolyFace> queue)
        {
            for (int i = 0; i < 3; i++)
            {
                var testedVertices = new HashSet<IwPolyVertex>();
                foreach (var face in queue)
                {
                    var edges = face.GetPolyEdges();
                    foreach (var edge in edges)
                    {
                        if (edge.IsFrozen)
                            continue;
                        var edge_ccw = edge.CCWPolyEdge;
                        // This holds the current edge's own length, which is compared against both
                        // neighbours.
                        var ccwLength = edge.Length();
                        {
                            if (!( edge_ccw.IsFrozen || edge_ccw.StartVertex.IsFrozen))
                            {
                                var edge_ccwLen = edge_ccw.Length();
                                if (ccwLength < edge_ccwLen / 4)
                                {
                                    if (MyExtensionsQuadTess.GetAge(edge_ccw.StartVertex) >= 0)
                                    {
                                        var lenOK = IsEdgeLengthOK(edge_ccw);
                                        if (lenOK)
                                        {
                                            // The shared vertex is the CCW edge's start, and it is
                                            // moved to Evaluate(.25) on that neighbour, only when
                                            // IsEdgeLengthOK accepts the neighbour.
                                            var mid = edge_ccw.Evaluate(.25);
                                            MoveVertex(queue, edge_ccw.StartVertex, mid);
                                        }
                                    }
                                }
                            }
                        }
                        var edge_cw = edge.CWPolyEdge;
                        if (! (edge_cw.IsFrozen || edge.StartVertex.IsFrozen))
                        {
                            double edge_cwLen = edge_cw.Length();
                            if (ccwLength < edge_cwLen / 4)
                            {
                                if (MyExtensionsQuadTess.GetAge(edge.StartVertex) >= 0)
                                {
                                    bool lenOK = IsEdgeLengthOK(edge_cw);
                                    if (lenOK)
                                    {
                                        // On the CW side, the shared vertex is this edge's start,
                                        // so the CW neighbour is evaluated at .75.
                                        var mid = edge_cw.Evaluate(.75);
                                        MoveVertex(queue, edge.StartVertex, mid);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
