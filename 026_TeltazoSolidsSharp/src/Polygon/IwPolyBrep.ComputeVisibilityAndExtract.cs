/*
 * Repairs and reorganises a polygon mesh. It closes short or thin boundary loops by collapsing and
 * gluing edges, smooths faces around sharp folds, and triangulates faces that have many sides. It
 * also runs self-intersection searches and keeps per-mesh unique-ID mappers for faces, edges and
 * vertices. Most methods first take a snapshot list of faces or edges with GetPolyFaces or
 * GetPolyEdges and then change the mesh while walking that list. The ID methods share the
 * FaceIdMapper, EdgeIdMapper and VertexIdMapper fields: some create them, some fill them from the
 * IDs the objects already carry, and some read from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
namespace Teltazo.SolidsSharp.Polygon {
    public partial class IwPolyBrep {
        /// <summary>
        /// Shrinks an ordered loop of edges in three passes. First it collapses short edges. Then,
        /// for a closed loop, it snaps vertices that lie near the longest edge's line onto that
        /// line. Finally it glues pairs of neighbouring edges whose outer ends almost meet. Every
        /// edge taken out of the mesh is appended to rRemovedEdges, and rLoopEdges is kept up to
        /// date as edges disappear. A last sweep deletes degenerate or folded faces next to the
        /// loop's vertices.
        /// </summary>
        public void FixLaminaHoleProblem(double dChordHeightTol, IwTArray<IwPolyEdge> rLoopEdges, IwTArray<IwPolyEdge> rRemovedEdges) {
            int psi;
            bool boCompletelyClosed = false;
            // The closed test is made before any edit, so it describes the loop as the caller
            // passed it, even after the later passes reshape it.
            if (rLoopEdges[0].StartVertex == rLoopEdges.LastElement.EndVertex) {
                boCompletelyClosed = true;
            }
            psi = rLoopEdges.Size;
            // The size is re-read on every pass because each collapse removes at least one loop
            // entry. The pass stops once fewer than three edges remain or no edge is short enough.
            while ((psi = rLoopEdges.Size) >= 3) {
                int psj;
                double dMinEdgeLength;
                IwPolyEdge polyEdge;
                IwPolyFace polyFace;
                bool boIsTriangle;
                double dEdgeLength;
                // Starts the minimum search at a huge length, with 999999 meaning "none found".
                // For example, with lengths 0.5, 0.2, 0.3 and a tolerance of 0.4, both 0.2 and 0.3
                // qualify, and psj ends as 1.
                double ds = 1.7976931348623158e+307;
                psj = 999999;
                for (int psk = 0; psk < psi; psk++) {
                    dEdgeLength = rLoopEdges[psk].Length();
                    // The comparison is strict, so when two edges have equal length the earlier
                    // index wins.
                    if (dEdgeLength < dChordHeightTol && dEdgeLength < ds) {
                        ds = dEdgeLength;
                        psj = psk;
                    }
                }
                if (psj == 999999) {
                    break;
                }
                polyEdge = rLoopEdges[psj];
                polyFace = polyEdge.PolyFace;
                boIsTriangle = polyFace.IsTriangle();
                // A triangle's other two sides have to be handled with the chosen edge, because
                // collapsing one side of a triangle leaves a face that is no longer a triangle.
                if (boIsTriangle) {
                    int index;
                    IwPolyEdge polyEdgeCCW = polyEdge.CCWPolyEdge;
                    IwPolyEdge polyEdgeCW = polyEdge.CWPolyEdge;
                    // Neither of the other two sides has a radial partner, so the triangle touches
                    // the rest of the mesh only through the chosen edge. All three edges are
                    // recorded as removed, dropped from the loop, and the face is deleted without
                    // any squeeze. The search then starts again.
                    if (polyEdgeCCW.Radial == null && polyEdgeCW.Radial == null) {
                        rRemovedEdges.Add(polyEdgeCW);
                        rRemovedEdges.Add(polyEdgeCCW);
                        rRemovedEdges.Add(polyEdge);
                        rLoopEdges.RemoveAt(psj);
                        if (rLoopEdges.FindElement(polyEdgeCCW, out index)) {
                            rLoopEdges.RemoveAt(index);
                        }
                        if (rLoopEdges.FindElement(polyEdgeCW, out index)) {
                            rLoopEdges.RemoveAt(index);
                        }
                        DeletePolyFace(polyFace, false, true, true);
                        continue;
                    } else if (rLoopEdges.FindElement(polyEdgeCCW, out index)) {
                        IwPolyEdge polyEdgeCWRad = polyEdgeCW.Radial;
                        if (polyEdgeCWRad == null) {
                            SqueezeEdge(polyEdgeCCW, polyEdgeCCW.EndVertex, true, false);
                            rLoopEdges.RemoveAt(index);
                        } else {
                            // An edge that is its own radial would put a triangle edge back into
                            // the loop, so this case is asserted against.
                            if (polyEdgeCW == polyEdgeCWRad) {
                                IwAssert.Fails();
                            }
                            rLoopEdges[index] = polyEdgeCWRad;
                        }
                    } else if (rLoopEdges.FindElement(polyEdgeCW, out index)) {
                        IwPolyEdge polyEdgeCCWRad = polyEdgeCCW.Radial;
                        if (polyEdgeCCWRad == null) {
                            SqueezeEdge(polyEdgeCW, polyEdgeCW.EndVertex, true, false);
                            rLoopEdges.RemoveAt(index);
                        } else {
                            if (polyEdgeCCW == polyEdgeCCWRad) {
                                IwAssert.Fails();
                            }
                            rLoopEdges[index] = polyEdgeCCWRad;
                        }
                    }
                    // Both side edges are recorded as removed here, even when neither of them was
                    // on the loop.
                    rRemovedEdges.Add(polyEdgeCW);
                    rRemovedEdges.Add(polyEdgeCCW);
                }
                // Collapses the chosen edge onto its start vertex. For a triangle, the face is
                // deleted only after the squeeze and after the loop entry is removed.
                SqueezeEdge(polyEdge, polyEdge.StartVertex, true, false);
                rRemovedEdges.Add(polyEdge);
                rLoopEdges.RemoveAt(psj);
                if (boIsTriangle) {
                    DeletePolyFace(polyFace, false, true, true);
                }
            }
            psi = rLoopEdges.Size;
            bool boRollbackChordTol = true;
            // The snapping pass runs only for loops that were closed on entry and still have at
            // least three edges.
            if (boCompletelyClosed && psi >= 3) {
                {
                    double dHalfChordHeightTol = dChordHeightTol * 0.5;
                    double dMaxChordHeight = 0.0;
                    int edgeMaxChordIndex = 999999;
                    // Finds the longest edge. Its line is the reference that the other vertices
                    // are snapped to.
                    for (int i = 0; i < psi; i++) {
                        double dChordLength = rLoopEdges[i].Length();
                        if (dChordLength > dMaxChordHeight) {
                            edgeMaxChordIndex = i;
                            dMaxChordHeight = dChordLength;
                        }
                    }
                    IwPolyEdge edgeMaxChord = rLoopEdges[edgeMaxChordIndex];
                    IwVector3d lineStartPt = edgeMaxChord.StartPoint;
                    IwVector3d lineDirection = edgeMaxChord.EndPoint - lineStartPt;
                    // The longest edge's own two vertices are skipped: its start vertex and the
                    // start vertex of the next edge, which is its end. For example, with psi 5 and
                    // the longest edge at index 4, indices 4 and 0 are skipped.
                    int nextEdgeIndex = (edgeMaxChordIndex + 1) % psi;
                    for (int i = 0; i < psi; i++) {
                        if (i != edgeMaxChordIndex && i != nextEdgeIndex) {
                            IwPolyVertex actVertex = rLoopEdges[i].StartVertex;
                            IwVector3d actVertexPt = actVertex.Point;
                            double dActDistanceFromLine;
                            IwGeometryUtilities.LinePointDistance(lineStartPt, lineDirection, actVertexPt, out dActDistanceFromLine);
                            // Only vertices within half the tolerance are moved. With
                            // dChordHeightTol 0.2, a vertex 0.08 from the line is moved onto its
                            // perpendicular foot, while one at 0.12 stays and clears the rollback
                            // flag.
                            if (dActDistanceFromLine < dHalfChordHeightTol) {
                                double dParameterOnLine;
                                // The closest point on a infinite line from a point not on the line
                                // is the perpendicular foot from that point on the line
                                IwGeometryUtilities.LineClosestPoint(lineStartPt, lineDirection, actVertexPt, out dParameterOnLine);
                                IwVector3d movedPt = lineStartPt + (dParameterOnLine * lineDirection);
                                // The point is written first, and then UpdateMovedVertex is called
                                // so the mesh reacts to the new position.
                                actVertex.Point = movedPt;
                                actVertex.UpdateMovedVertex(false, true);
                            } else {
                                // A single vertex that is too far from the line is enough to keep
                                // the loop edges at the end of the method.
                                boRollbackChordTol = false;
                            }
                        }
                    }
                }
            }
            // Keeps a copy of the loop as it was before the gluing pass. The cleanup sweep below
            // visits vertices from this copy, even after gluing has taken entries out of
            // rLoopEdges.
            IwTArray<IwPolyEdge> aStoredLoopEdges = new IwTArray<IwPolyEdge>(32);
            int numFaceEdges = aStoredLoopEdges.Append(rLoopEdges);
            {
                double dLaminaLengthTol = dChordHeightTol;
                // The gluing pass needs at least four edges. For each index it measures the gap
                // between the start of one edge and the end of the following edge, which spans two
                // edges. The smallest gap under the tolerance is chosen.
                while (psi >= 4) {
                    int psl;
                    double ds = 1.7976931348623158e+307;
                    psl = 999999;
                    for (int psk = 0; psk < psi; psk++) {
                        IwVector3d pt_1 = rLoopEdges[psk].StartPoint;
                        IwVector3d pt_2 = rLoopEdges[(psk + 1) % psi].EndPoint;
                        double dEdgeLength = pt_1.DistanceBetween(pt_2);
                        if (dEdgeLength < dLaminaLengthTol && dEdgeLength < ds) {
                            ds = dEdgeLength;
                            psl = psk;
                        }
                    }
                    if (psl == 999999) {
                        break;
                    }
                    // Example: edges A from p0 to p1 and B from p1 to p2, with |p0 - p2| below the
                    // tolerance. A's start vertex is moved to p2, and A and B are then glued with
                    // opposite orientation, which closes the thin spike.
                    IwPolyEdge polyEdge = rLoopEdges[psl];
                    IwPolyEdge polyEdgeNext = rLoopEdges[(psl + 1) % psi];
                    IwPolyVertex vertex = polyEdge.StartVertex;
                    vertex.Point = polyEdgeNext.EndPoint;
                    GlueEdges(polyEdge, polyEdgeNext, IwOrientationType.OppositeOrientation, null, null);
                    // When the pair wraps past the end, its second edge sits at index 0. The last
                    // entry is removed first so that index psl is still valid. Removing index 0
                    // first would shift it.
                    if (psl == psi - 1) {
                        rLoopEdges.RemoveAt(psl);
                        rLoopEdges.RemoveAt(0);
                    } else {
                        rLoopEdges.RemoveAt(psl, 2);
                    }
                    // The vertex is updated only after gluing and after the loop entries are
                    // removed.
                    vertex.UpdateMovedVertex(true);
                    rRemovedEdges.Add(polyEdge);
                    rRemovedEdges.Add(polyEdgeNext);
                    psi = rLoopEdges.Size;
                }
            }
            // The cleanup sweep runs only when something was removed and more than one loop edge
            // remains.
            if (psi > 1) {
                if (rRemovedEdges.Size > 0) {
                    IwTArray<IwPolyFace> arrayFacesToDelete = new IwTArray<IwPolyFace>(32);
                    IwTArray<IwPolyEdge> removedFaceEdges = new IwTArray<IwPolyEdge>(4);
                    // For each stored loop vertex, every face that starts an edge there is walked
                    // CCW, for at most as many steps as its outer loop has edges. Each edge is
                    // compared with its radial edge. The walk of a face stops when it reaches an
                    // edge that is still in the loop, or when that face is queued because of a
                    // near-zero binormal angle.
                    for (int psk = 0; psk < aStoredLoopEdges.Size; psk++) {
                        IwPolyVertex vertex = aStoredLoopEdges[psk].StartVertex;
                        IwTArray<IwPolyEdge> vertexStartEdges = new IwTArray<IwPolyEdge>();
                        vertex.GetStartingPolyEdges(vertexStartEdges);
                        for (int psm = 0; psm < vertexStartEdges.Size; psm++) {
                            IwPolyEdge polyEdge = vertexStartEdges[psm];
                            if (polyEdge != null) {
                                IwPolyFace polyFace = polyEdge.PolyFace;
                                int faceEdgeCount = polyFace.GetOuterLoopEdgesCount();
                                for (int psi_1 = 0; psi_1 < faceEdgeCount; psi_1++) {
                                    IwPolyEdge polyEdgeRad = polyEdge.Radial;
                                    if (polyEdgeRad != null) {
                                        IwPolyFace polyFaceRad = polyEdgeRad.PolyFace;
                                        bool boIsFaceDegenerate = false;
                                        // Degenerate faces on either side of the edge are queued
                                        // through AddUnique, so a face reached from several
                                        // vertices is queued only once. The binormal test is
                                        // skipped for such a pair.
                                        if (polyFace.IsDegenerate(true)) {
                                            bool ruleOutVar;
                                            ruleOutVar = arrayFacesToDelete.AddUnique(polyFace);
                                            boIsFaceDegenerate = true;
                                        }
                                        if (polyFaceRad.IsDegenerate(true)) {
                                            bool ruleOutVar;
                                            ruleOutVar = arrayFacesToDelete.AddUnique(polyFaceRad);
                                            boIsFaceDegenerate = true;
                                        }
                                        if (boIsFaceDegenerate) continue;
                                        IwVector3d binormal = polyEdge.ComputeBinormal();
                                        IwVector3d binormalRad = polyEdgeRad.ComputeBinormal();
                                        double dAngleInRad;
                                        binormal.AngleBetweenInRadians(binormalRad, out dAngleInRad);
                                        // If the binormals of the edge and its radial edge differ
                                        // by less than 1e-6 radians, this face is queued and its
                                        // walk ends.
                                        if (dAngleInRad < 0.000001) {
                                            bool ruleOutVar;
                                            ruleOutVar = arrayFacesToDelete.AddUnique(polyFace);
                                            break;
                                        }
                                    }
                                    polyEdge = polyEdge.CCWPolyEdge;
                                    if (rLoopEdges.FindElement(polyEdge, out int index)) break;
                                }
                            }
                        }
                    }
                    // Deletion waits until the sweep has finished, so the face walks above never
                    // step onto deleted topology. The edges of each deleted face are recorded as
                    // removed and taken out of the loop.
                    for (int i = 0; i < arrayFacesToDelete.Size; i++) {
                        IwPolyFace actFace = arrayFacesToDelete[i];
                        actFace.GetPolyEdges(removedFaceEdges);
                        int ruleOutVar;
                        ruleOutVar = rRemovedEdges.Append(removedFaceEdges);
                        for (int j = 0; j < removedFaceEdges.Size; j++) {
                            if (rLoopEdges.FindElement(removedFaceEdges[j], out int index)) {
                                rLoopEdges.RemoveAt(index);
                            }
                        }
                        DeletePolyFace(actFace, false, true, true);
                    }
                }
            }
            // If the loop was closed and every vertex checked in the snapping pass was within half
            // the tolerance, the caller gets back an empty loop.
            if (boCompletelyClosed && boRollbackChordTol) {
                rLoopEdges.ReSet();
            }
        }
        /// <summary>
        /// Finds edges whose two neighbouring faces have normals more than 120 degrees apart. It
        /// gathers every face around both ends of each such edge and passes those faces to
        /// SmoothPolygons. Edges in optSkipEdgesHash are not examined.
        /// </summary>
        public void FixFlippedTriangles(HashSet<IwPolyEdge> optSkipEdgesHash = null) {
            IwTArray<IwPolyEdge> edgesArr = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> optFlippedEdgesArr = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> facesStoreArr = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> vertexFacesArr = new IwTArray<IwPolyFace>();
            GetPolyEdges(edgesArr);
            foreach (IwPolyEdge polyEdge in edgesArr) {
                if (optSkipEdgesHash != null) {
                    if (optSkipEdgesHash.Contains(polyEdge)) continue;
                }
                IwPolyEdge polyEdgeRad = polyEdge.Radial;
                if (polyEdgeRad != null) {
                    IwVector3d faceNormal = polyEdge.PolyFace.GetNormal();
                    IwVector3d faceNormalRad = polyEdgeRad.PolyFace.GetNormal();
                    double dDotProd = faceNormal.Dot(faceNormalRad);
                    const double dAngleDeg = 120.0;
                    // The sign of the dot product is a cheap filter: an angle above 120 degrees
                    // needs a negative dot product. Example: normals (0,0,1) and (0,0.5,-0.866)
                    // give a dot product of -0.866 and an angle of 150 degrees, so the edge is
                    // flagged.
                    if (dDotProd < 0.0) {
                        double dAngle = faceNormal.AngleBetweenInDegrees(faceNormalRad);
                        if (dAngle > dAngleDeg) {
                            optFlippedEdgesArr.Add(polyEdge);
                        }
                    }
                }
            }
            foreach (IwPolyEdge polyEdge in optFlippedEdgesArr) {
                polyEdge.StartVertex.GetPolyFaces(vertexFacesArr);
                foreach (IwPolyFace faceVert in vertexFacesArr) {
                    bool ruleOutVar;
                    // AddUnique keeps each face once, even when it surrounds several flagged
                    // vertices.
                    ruleOutVar = facesStoreArr.AddUnique(faceVert);
                }
                polyEdge.EndVertex.GetPolyFaces(vertexFacesArr);
                foreach (IwPolyFace faceVert in vertexFacesArr) {
                    bool ruleOutVar;
                    ruleOutVar = facesStoreArr.AddUnique(faceVert);
                }
            }
            Dictionary<IwPolyVertex, IwVector3d> newVertices = SmoothPolygons(facesStoreArr, 10, 0.1, null, true, false);
        }
        /// <summary>
        /// Walks a snapshot of the faces. Faces with no loops, with an outer loop of fewer than
        /// three entries, or that are degenerate are deleted with a warning. For the other faces,
        /// inner loops with fewer than three entries are deleted. A face left with only its outer
        /// loop and more than four edges is then triangulated in the plane. Triangles and quads are
        /// kept. A pentagon whose only hole has two edges loses the hole and is triangulated.
        /// </summary>
        public void FixNonQuadsWithTriangulation(out int rTotalFacesFixed) {
            rTotalFacesFixed = 0;
            IwTArray<IwPolyFace> arrayPolygons = new IwTArray<IwPolyFace>(256);
            IwTArray<IwPolyFace> arrayFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(arrayPolygons);
            int totalFacesDeleted = 0;
            for (int i = 0; i < arrayPolygons.Size; ++i) {
                IwPolyFace actPoly = arrayPolygons[i];
                IwTArray<IwPolyLoop> arrLoops = new IwTArray<IwPolyLoop>();
                actPoly.GetPolyLoops(arrLoops);
                if (arrLoops.Size == 0) {
                    IwAssert.Warning(IwMsg.GetMsg(12077));
                    DeletePolyFace(actPoly, false, true, true);
                    totalFacesDeleted++;
                    continue;
                }
                IwPolyLoop outerLoop = arrLoops[0];
                if (outerLoop.ListCount < 3 || actPoly.IsDegenerate(true)) {
                    IwAssert.Warning(IwMsg.GetMsg(12077));
                    DeletePolyFace(actPoly, false, true, true);
                    totalFacesDeleted++;
                    continue;
                }
                int nLoopsCounter = arrLoops.Size;
                // A face that already has one loop of three edges needs no work.
                if (nLoopsCounter != 1 || outerLoop.ListCount != 3) {
                    for (int j = 1; j < arrLoops.Size; j++) {
                        IwPolyLoop actLoop = arrLoops[j];
                        if (actLoop.ListCount < 3) {
                            DeletePolyLoop(actLoop, false, true, true);
                            --nLoopsCounter;
                        }
                    }
                    // Faces that still have valid inner loops are left alone, because
                    // triangulation is only tried when the outer loop is the only loop.
                    if (nLoopsCounter == 1 && outerLoop.ListCount > 4) {
                        try {
                            IwStatus status = actPoly.TriangulatePlanar(arrayFaces, null);
                        } catch {
                            IwAssert.Warning(IwMsg.GetMsg(12114));
                        }
                        // The counter sits after the try/catch, so it also counts faces whose
                        // triangulation threw and only produced a warning.
                        rTotalFacesFixed = rTotalFacesFixed + 1;
                    }
                }
            }
            return;
        }
        /// <summary>
        /// Follows the same cleanup steps as FixNonQuadsWithTriangulation. The differences are that
        /// quads are triangulated too, because the threshold here is more than three edges, and
        /// that TriangulateOptimally does the splitting.
        /// </summary>
        public void FixTriangulationOptimally(out int rTotalFacesFixed) {
            rTotalFacesFixed = 0;
            IwTArray<IwPolyFace> arrayPolygons = new IwTArray<IwPolyFace>(256);
            IwTArray<IwPolyFace> arrayFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(arrayPolygons);
            int totalFacesDeleted = 0;
            for (int i = 0; i < arrayPolygons.Size; ++i) {
                IwPolyFace actPoly = arrayPolygons[i];
                IwTArray<IwPolyLoop> arrLoops = new IwTArray<IwPolyLoop>();
                actPoly.GetPolyLoops(arrLoops);
                if (arrLoops.Size == 0) {
                    IwAssert.Warning(IwMsg.GetMsg(12077));
                    DeletePolyFace(actPoly, false, true, true);
                    totalFacesDeleted++;
                    continue;
                }
                IwPolyLoop outerLoop = arrLoops[0];
                if (outerLoop.ListCount < 3 || actPoly.IsDegenerate(true)) {
                    IwAssert.Warning(IwMsg.GetMsg(12077));
                    DeletePolyFace(actPoly, false, true, true);
                    totalFacesDeleted++;
                    continue;
                }
                int nLoopsCounter = arrLoops.Size;
                if (nLoopsCounter != 1 || outerLoop.ListCount != 3) {
                    for (int j = 1; j < arrLoops.Size; j++) {
                        IwPolyLoop actLoop = arrLoops[j];
                        if (actLoop.ListCount < 3) {
                            DeletePolyLoop(actLoop, false, true, true);
                            --nLoopsCounter;
                        }
                    }
                    if (nLoopsCounter == 1 && outerLoop.ListCount > 3) {
                        try {
                            IwStatus status = actPoly.TriangulateOptimally(arrayFaces);
                        } catch {
                            IwAssert.Warning(IwMsg.GetMsg(12114));
                        }
                        rTotalFacesFixed = rTotalFacesFixed + 1;
                    }
                }
            }
            return;
        }
        /// <summary>
        /// Follows the same loop cleanup and planar triangulation for faces of more than three
        /// edges, but deletes bad faces without warnings. It then removes degenerate faces and
        /// deletes every face whose edge count is not three, including faces that kept holes or
        /// failed to triangulate.
        /// </summary>
        public void FixTriangulation(out int rTotalFacesFixed) {
            rTotalFacesFixed = 0;
            IwTArray<IwPolyFace> arrayPolygons = new IwTArray<IwPolyFace>(256);
            IwTArray<IwPolyFace> arrayFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(arrayPolygons);
            int totalFacesDeleted = 0;
            for (int i = 0; i < arrayPolygons.Size; ++i) {
                IwPolyFace actPoly = arrayPolygons[i];
                IwTArray<IwPolyLoop> arrLoops = new IwTArray<IwPolyLoop>();
                actPoly.GetPolyLoops(arrLoops);
                if (arrLoops.Size == 0) {
                    DeletePolyFace(actPoly, false, true, true);
                    totalFacesDeleted++;
                    continue;
                }
                IwPolyLoop outerLoop = arrLoops[0];
                if (outerLoop.ListCount < 3 || actPoly.IsDegenerate(true)) {
                    DeletePolyFace(actPoly, false, true, true);
                    totalFacesDeleted++;
                    continue;
                }
                int nLoopsCounter = arrLoops.Size;
                if (nLoopsCounter != 1 || outerLoop.ListCount != 3) {
                    for (int j = 1; j < arrLoops.Size; j++) {
                        IwPolyLoop actLoop = arrLoops[j];
                        if (actLoop.ListCount < 3) {
                            DeletePolyLoop(actLoop, false, true, true);
                            --nLoopsCounter;
                        }
                    }
                    if (nLoopsCounter == 1 && outerLoop.ListCount > 3) {
                        try {
                            IwStatus status = actPoly.TriangulatePlanar(arrayFaces, null);
                        } catch {
                            IwAssert.Warning(IwMsg.GetMsg(12114));
                        }
                        rTotalFacesFixed = rTotalFacesFixed + 1;
                    }
                }
            }
            RemoveDegenerateFaces(360.0);
            // A fresh snapshot is taken because the triangulation and RemoveDegenerateFaces have
            // changed the face set.
            HashSet<IwPolyFace> selfIntFacesHash = new HashSet<IwPolyFace>();
            GetPolyFaces(arrayPolygons);
            foreach (IwPolyFace actPoly in arrayPolygons) {
                if (actPoly.GetNumberOfPolyEdges() != 3) {
                    bool ruleOutVar;
                    ruleOutVar = selfIntFacesHash.Add(actPoly);
                }
            }
            if (selfIntFacesHash.Count > 0) {
                DeletePolyFaces(selfIntFacesHash, false, true, true);
            }
        }
        /// <summary>
        /// Runs the self-intersection search of an IwPolyMerge that has this mesh on both sides,
        /// using the mesh tolerance and a fixed angle in radians. It then resets selfIntFaces and
        /// feeds the intersector's intersectingFaces through an IwHashArray built over that array,
        /// so repeated faces are added only once.
        /// </summary>
        public void FindSelfIntersection(IwTArray<IwPolyFace> selfIntFaces) {
            const double dRadAngle = 0.3490658503988659;
            IwPolyMerge polyMerge = new IwPolyMerge(this, this, Tolerance, dRadAngle, true);
            polyMerge.FindSelfIntersection();
            IwTArray<IwPolyEdge> aOutEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> aLaminaEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> aParaxialEdges = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> aRemovedVerts = new IwTArray<IwPolyVertex>();
            // Resetting before the hash array is built keeps faces from an earlier call out of
            // this result.
            selfIntFaces.ReSet();
            IwHashArray<IwPolyFace> hashOfSelfIntFaces = new IwHashArray<IwPolyFace>(selfIntFaces, 20);
            foreach (IwPolyFace polyFace in polyMerge.PolyIntersector.intersectingFaces) {
                bool ruleOutVar;
                ruleOutVar = hashOfSelfIntFaces.AddUnique(polyFace);
            }
        }
        /// <summary>
        /// Splits laminaEdge at its midpoint and then joins the new vertex across the face with
        /// MakeManifoldEdge. The edge counted beforehand decides which edge it connects to. If the
        /// split yields no edge, newLaminaEdge stays null and nothing else changes.
        /// </summary>
        public void SplitLaminaFace(IwPolyEdge laminaEdge, bool twoLevels, out IwPolyEdge newLaminaEdge) {
            newLaminaEdge = null;
            IwPolyVertex parameterVertex;
            IwPolyEdge newEdge;
            // The count is taken before the split, which adds one edge to the face. A quad, for
            // example, has five edges afterwards.
            int nFaceEdges = laminaEdge.PolyFace.GetNumberOfPolyEdges();
            MakeVertexSplitPolyEdge(laminaEdge, laminaEdge.Evaluate(0.50), out newEdge, out parameterVertex);
            if (newEdge == null) {
                return;
            }
            newLaminaEdge = newEdge;
            // For a quad, the edge two CCW steps beyond the new edge is also split at its
            // midpoint, and the two split points are joined.
            if (nFaceEdges == 4) {
                IwPolyEdge ccw2Edge = newEdge.CCWPolyEdge.CCWPolyEdge;
                IwPolyVertex parameterVertex1;
                IwPolyEdge newEdge1;
                IwVector3d paramPoint = ccw2Edge.Evaluate(0.50);
                MakeVertexSplitPolyEdge(ccw2Edge, paramPoint, out newEdge1, out parameterVertex1);
                IwPolyEdge insertedNEFEdge3;
                IwPolyLoop newLoop;
                IwPolyFace newFace;
                newEdge.PolyFace.MakeManifoldEdge(newEdge, newEdge1, false, out insertedNEFEdge3, out newLoop, out newFace, false);
                // With twoLevels set, the face across ccw2Edge is split the same way, but only
                // when it now has five edges and the split succeeded. A free ccw2Edge ends the
                // method.
                if (twoLevels) {
                    IwPolyEdge op = ccw2Edge.Radial;
                    if (op == null) {
                        return;
                    } else {
                        if (op.PolyFace.GetNumberOfPolyEdges() == 5) {
                            IwPolyEdge newEdge2;
                            IwPolyVertex parameterVertex2;
                            IwPolyEdge ccw2Edge1 = op.CCWPolyEdge.CCWPolyEdge;
                            MakeVertexSplitPolyEdge(ccw2Edge1, ccw2Edge1.Evaluate(0.50), out newEdge2, out parameterVertex2);
                            if (newEdge2 == null) {
                                return;
                            }
                            IwPolyEdge insertedNEFEdge5;
                            IwPolyLoop newLoop1;
                            IwPolyFace newFace1;
                            op.PolyFace.MakeManifoldEdge(op, newEdge2, false, out insertedNEFEdge5, out newLoop1, out newFace1, false);
                            return;
                        }
                    }
                }
            } else if (nFaceEdges == 3) {
                IwPolyEdge insertedNEFEdge1;
                IwPolyLoop newLoop;
                IwPolyFace newFace;
                newEdge.PolyFace.MakeManifoldEdge(newEdge, newEdge.CCWPolyEdge.CCWPolyEdge, false, out insertedNEFEdge1, out newLoop, out newFace, false);
                return;
            } else if (nFaceEdges > 4) {
                IwPolyEdge insertedNEFEdge1;
                IwPolyLoop newLoop;
                IwPolyFace newFace;
                newEdge.PolyFace.MakeManifoldEdge(newEdge, newEdge.CCWPolyEdge.CCWPolyEdge, false, out insertedNEFEdge1, out newLoop, out newFace, false);
            }
        }
        /// <summary>
        /// Runs the same self-intersection search as FindSelfIntersection, with the final
        /// IwPolyMerge flag false. It collects no result, so any effect comes from IwPolyMerge
        /// itself.
        /// </summary>
        public void SelfIntersectAndInsert() {
            const double dRadAngle = 0.3490658503988659;
            IwPolyMerge polyMerge = new IwPolyMerge(this, this, Tolerance, dRadAngle, false);
            polyMerge.FindSelfIntersection();
            return;
        }
        /// <summary>
        /// Writes each face's UniqueId to the console, followed by the UniqueIds of its edges. The
        /// format strings come from the message catalogue.
        /// </summary>
        public void DumpIDsByFace() {
            IwTArray<IwPolyEdge> aPolyEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> aPolyFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(aPolyFaces);
            foreach (IwPolyFace polyFace in aPolyFaces) {
                Console.WriteLine(IwMsg.GetMsg(12177), polyFace.UniqueId);
                polyFace.GetPolyEdges(aPolyEdges);
                foreach (IwPolyEdge polyEdge in aPolyEdges) {
                    Console.WriteLine(IwMsg.GetMsg(12220), polyEdge.UniqueId);
                }
            }
            return;
        }
        /// <summary>
        /// Rebuilds all three mappers from the IDs already carried by the topology. After that the
        /// mappers exist, so the assign step takes its branch that numbers only objects with
        /// UniqueId 0.
        /// </summary>
        public void IDMappersUpdate() {
            IDMappersGenerateUsingExistingUniqueIDs();
            IDMappersAssignIDsToNewTopology();
        }
        /// <summary>
        /// Replaces all three mappers with new ones filled from the faces', edges' and vertices'
        /// current IDs, rather than from new numbering.
        /// </summary>
        public void IDMappersGenerateUsingExistingUniqueIDs() {
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
            GetPolyFaces(faceArray);
            FaceIdMapper = new IwUniqueIdMapper<IwPolyFace>();
            FaceIdMapper.GenerateUsingExistingIDS(faceArray);
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edgeArray);
            EdgeIdMapper = new IwUniqueIdMapper<IwPolyEdge>();
            EdgeIdMapper.GenerateUsingExistingIDS(edgeArray);
            IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertexArray);
            VertexIdMapper = new IwUniqueIdMapper<IwPolyVertex>();
            VertexIdMapper.GenerateUsingExistingIDS(vertexArray);
        }
        /// <summary>
        /// Assigns ids to the faces, edges and vertices that have none yet (UniqueId 0). A mapper
        /// that does not exist yet is created and numbers all of its objects.
        /// </summary>
        public void IDMappersAssignIDsToNewTopology() {
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
            GetPolyFaces(faceArray);
            if (FaceIdMapper == null) {
                FaceIdMapper = new IwUniqueIdMapper<IwPolyFace>();
                FaceIdMapper.Generate(faceArray);
            } else {
                foreach (IwPolyFace face in faceArray)
                    if (face.UniqueId == 0)
                        FaceIdMapper.AssignID(face);
            }
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edgeArray);
            if (EdgeIdMapper == null) {
                EdgeIdMapper = new IwUniqueIdMapper<IwPolyEdge>();
                EdgeIdMapper.Generate(edgeArray);
            } else {
                foreach (IwPolyEdge edge in edgeArray)
                    if (edge.UniqueId == 0)
                        EdgeIdMapper.AssignID(edge);
            }
            IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertexArray);
            if (VertexIdMapper == null) {
                VertexIdMapper = new IwUniqueIdMapper<IwPolyVertex>();
                VertexIdMapper.Generate(vertexArray);
            } else {
                foreach (IwPolyVertex vertex in vertexArray)
                    if (vertex.UniqueId == 0)
                        VertexIdMapper.AssignID(vertex);
            }
        }
        /// <summary>
        /// Uses the existing mappers without null checks, so all three must have been created
        /// beforehand, for example by IDMappersGenerateUniqueIDs or IDMappersPopulate.
        /// </summary>
        public void IDMapperGenerateUniqueIDsAndSaveToGraphicID() {
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
            GetPolyFaces(faceArray);
            FaceIdMapper.GenerateWithGraphicID(faceArray);
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edgeArray);
            EdgeIdMapper.GenerateWithGraphicID(edgeArray);
            IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertexArray);
            VertexIdMapper.GenerateWithGraphicID(vertexArray);
        }
        /// <summary>
        /// Replaces all three mappers and numbers every face, edge and vertex through Generate,
        /// whatever IDs the objects carried before.
        /// </summary>
        public void IDMappersGenerateUniqueIDs() {
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
            GetPolyFaces(faceArray);
            FaceIdMapper = new IwUniqueIdMapper<IwPolyFace>();
            FaceIdMapper.Generate(faceArray);
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edgeArray);
            EdgeIdMapper = new IwUniqueIdMapper<IwPolyEdge>();
            EdgeIdMapper.Generate(edgeArray);
            IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertexArray);
            VertexIdMapper = new IwUniqueIdMapper<IwPolyVertex>();
            VertexIdMapper.Generate(vertexArray);
        }
        /// <summary>
        /// For each kind, the flag chooses between Generate, which produces new numbering, and the
        /// constructor that takes the objects with their current IDs. With the default false flags,
        /// all three mappers are built from existing IDs.
        /// </summary>
        public void IDMappersPopulate(bool generateFaceIDs = false, bool generateEdgeIDs = false,
                                      bool generateVertexIDs = false) {
            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
            GetPolyFaces(faceArray);
            if (generateFaceIDs) {
                FaceIdMapper = new IwUniqueIdMapper<IwPolyFace>();
                FaceIdMapper.Generate(faceArray);
            } else {
                FaceIdMapper = new IwUniqueIdMapper<IwPolyFace>(faceArray);
            }
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            GetPolyEdges(edgeArray);
            if (generateEdgeIDs) {
                EdgeIdMapper = new IwUniqueIdMapper<IwPolyEdge>();
                EdgeIdMapper.Generate(edgeArray);
            } else {
                EdgeIdMapper = new IwUniqueIdMapper<IwPolyEdge>(edgeArray);
            }
            IwTArray<IwPolyVertex> vertexArray = new IwTArray<IwPolyVertex>();
            GetPolyVertices(vertexArray);
            if (generateVertexIDs) {
                VertexIdMapper = new IwUniqueIdMapper<IwPolyVertex>();
                VertexIdMapper.Generate(vertexArray);
            } else {
                VertexIdMapper = new IwUniqueIdMapper<IwPolyVertex>(vertexArray);
            }
        }
        /// <summary>
        /// Returns null when the vertex mapper is missing or the ID is at or beyond
        /// ObjectArray.Size. With a size of 10, an ID of 10 gives null and an ID of 9 reaches the
        /// indexer.
        /// </summary>
        public IwPolyVertex IDMappersGetPolyVertex(int vertexUniqueID) {
            if (VertexIdMapper != null) {
                if (vertexUniqueID < VertexIdMapper.ObjectArray.Size) {
                    return VertexIdMapper[vertexUniqueID];
                }
            }
            return null;
        }
        /// <summary>
        /// Looks up a face in the same way as IDMappersGetPolyVertex, using the face mapper.
        /// </summary>
        public IwPolyFace IDMappersGetPolyFace(int faceUniqueID) {
            if (FaceIdMapper != null) {
                if (faceUniqueID < FaceIdMapper.ObjectArray.Size) {
                    return FaceIdMapper[faceUniqueID];
                }
            }
            return null;
        }
        /// <summary>
        /// Scans all faces linearly and returns the first one with a matching PersistentID, or
        /// null. The ID mappers play no part in this lookup.
        /// </summary>
        public IwPolyFace GetPolyFaceWithPersistentID(int persistentID) {
            IwTArray<IwPolyFace> faces = GetPolyFaces();
            foreach (IwPolyFace face in faces) {
                if (face.PersistentID == persistentID) {
                    return face;
                }
            }
            return null;
        }
        /// <summary>
        /// Looks up an edge in the same way as IDMappersGetPolyVertex, using the edge mapper.
        /// </summary>
        public IwPolyEdge IDMappersGetPolyEdge(int edgeUniqueID) {
            if (EdgeIdMapper != null) {
                if (edgeUniqueID < EdgeIdMapper.ObjectArray.Size) {
                    return EdgeIdMapper[edgeUniqueID];
                }
            }
            return null;
        }
        /// <summary>
        /// Empties the three id mappers that exist; the topology keeps the ids it carries.
        /// </summary>
        public void IDMappersClear() {
            FaceIdMapper?.ClearMap();
            EdgeIdMapper?.ClearMap();
            VertexIdMapper?.ClearMap();
        }
        /// <summary>
        /// Rebuilds the face, edge and vertex mappers at the same time, one per Parallel.For index.
        /// Each mapper that exists is cleared and refilled from the IDs the objects already carry.
        /// Missing mappers are not created. Parallel.For returns only after all three branches have
        /// finished.
        /// </summary>
        public void IDMappersRegenerate() {
            System.Threading.Tasks.Parallel.For(0, 3, idx => {
                switch (idx) {
                case 0:
                if (FaceIdMapper != null) {
                    FaceIdMapper.ClearMap();
                    FaceIdMapper.GenerateUsingExistingIDS(GetPolyFaces());
                }
                break;
                case 1:
                if (EdgeIdMapper != null) {
                    EdgeIdMapper.ClearMap();
                    EdgeIdMapper.GenerateUsingExistingIDS(GetPolyEdges());
                }
                break;
                case 2:
                if (VertexIdMapper != null) {
                    VertexIdMapper.ClearMap();
                    VertexIdMapper.GenerateUsingExistingIDS(GetPolyVertices());
                }
                break;
                }
            }
                );
        }
    }
}
