/*
 * Builds loops of connected lamina (boundary) edges from the owner's mesh and splits each loop
 * into curves at classified crossing points. The constructor keeps only edges whose two end
 * vertices both have a point classification, giving one LTEdge per poly edge and one LTVertex per
 * poly vertex. It then walks each unvisited edge forward through NextEdge and backward through
 * PrevEdge, and FinishLoop closes the loop. A new curve starts at a Brep vertex, or at an edge
 * crossing with G2 continuity. ValidatePointers checks these links afterward, and RemovePolyEdge
 * detaches an edge from its curve.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.Applications {
    class IwLaminaTopologyOnPolyBrep {

        internal IwPolyBrep Poly { get;  set; }
        internal IwPrepareMeshOnBreps Owner { get; set; }
        /// <summary>
        /// Loops in order; GetAllCurves, Draw, ValidatePointers and RemovePolyEdge all walk this
        /// collection.
        /// </summary>
        internal IwTArray<LTLoop> Loops = new IwTArray<LTLoop>();

        /// <summary>
        /// Holds at most one LTVertex per poly vertex, so edges that share an endpoint also share
        /// its LTVertex.
        /// </summary>
        internal Dictionary<IwPolyVertex, LTVertex> VertexMap = new Dictionary<IwPolyVertex, LTVertex>();
        internal Dictionary<IwPolyEdge, LTEdge> EdgeMap = new Dictionary<IwPolyEdge, LTEdge>();
        /// <summary>
        /// Repeated calls with the same poly edge return the same LTEdge instance; only the first
        /// call creates and registers it.
        /// </summary>
        internal LTEdge GetOrCreateEdge(IwPolyEdge edge) {
            if (EdgeMap.ContainsKey(edge)) return EdgeMap[edge];
            LTEdge sideEdge = new LTEdge(edge);
            EdgeMap.Add(edge, sideEdge);
            return sideEdge;
        }

        /// <summary>
        /// Every loop starts open; FinishLoop decides later whether it closes.
        /// </summary>
        internal LTLoop StartLoop() {
            LTLoop loop = new LTLoop(this) { IsClosed = false}; 
            return loop;
        }

        /// <summary>
        /// Flattens the curves of all loops into one new array, in loop order and then curve order.
        /// </summary>
        internal IwTArray<LTCurve> GetAllCurves() {
            IwTArray<LTCurve> curves = new IwTArray<LTCurve>();
            foreach (LTLoop loop in Loops)
                foreach (LTCurve curve in loop.Curves)
                    curves.Add(curve);
            return curves;
        }

        /// <summary>
        /// Removes leading and trailing curves that hold no edges, so the first and last edges used
        /// below belong to real curves.
        /// </summary>
        internal void FinishLoop(LTLoop loop) {

            // trim dangling curves
            while (loop.Curves[0].EdgeList.Size == 0 && loop.Curves.Size > 0) loop.Curves.RemoveAt(0);
            while (loop.Curves.LastElement.EdgeList.Size == 0 && loop.Curves.Size > 0) loop.Curves.RemoveLast();

            // Every curve held no edges, so there is no first or last edge to test.
            if (loop.Curves.Size == 0)
                IwAssert.Fails();

            LTEdge firstEdge = loop.GetFirstEdge();
            LTEdge lastEdge = loop.GetLastEdge();
            loop.IsClosed = false;
            // The loop counts as closed when the first edge starts at the vertex where the last
            // edge ends; if one curve holds both edges, that curve is closed too.
            if (firstEdge.PolyEdge.StartVertex == lastEdge.PolyEdge.EndVertex) {
                loop.IsClosed = true;
                if (firstEdge.Curve == lastEdge.Curve)
                    firstEdge.Curve.IsClosed = true;
            }

            // Walking from a middle edge can split one curve across the loop's seam, so its two
            // pieces sit at the front and back of the list.
            if (loop.Curves.Size > 1 && loop.IsClosed) {
                // combine beginning and ending Curves
                LTVertex start = firstEdge.StartLTVertex;
                LTVertex end = lastEdge.EndLTVertex;
                // The pieces are joined only when both ends share the same LTVertex and that point
                // is not a curve break.
                if (start == end) {
                    LTClassification crossingPointClassification = start.Classification;
                    // A crossing at a Brep vertex, or at an edge crossing with G2 continuity, is a
                    // real break, so the seam stays as a curve boundary.
                    if (crossingPointClassification.EntityType == IwBrepEntityType.Vertex)
                        return;
                    if (crossingPointClassification.EntityType == IwBrepEntityType.Edge &&
                        crossingPointClassification.EdgeCrossingContinuity == IwContinuityType.G2) {
                        return;
                    }
                    // For example, with edges e1..e6 and a Brep vertex only at the end of e3, the
                    // curves are [e1..e3] and [e4..e6]. Here the last curve absorbs the first,
                    // leaving one curve.
                    loop.Curves.LastElement.CombineAndAddToEndingOfCurve(loop.Curves.FirstElement);
                }
            }
        }
        public void Draw() {
            // draw loops
            foreach (var loop in Loops)
                loop.Draw();
            // Called once, after every loop has been drawn.
            Gfx.Show(false);
        }

        internal IwLaminaTopologyOnPolyBrep(IwPrepareMeshOnBreps owner) {
            Owner = owner;

            IwTArray<IwPolyEdge> sideEdges = new IwTArray<IwPolyEdge>();
            // Fills sideEdges from the owner's organic mesh.
            Owner.OrganicMesh.GetLaminaEdges(sideEdges);

            for (int i = 0; i < sideEdges.Size; i++) {
                IwPolyEdge polyEdge = sideEdges[i];
                IwPolyVertex v0 = polyEdge.StartVertex;
                IwPolyVertex v1 = polyEdge.EndVertex;
                // Edges with an unclassified endpoint get no LTEdge or LTVertex, so the walk below
                // never starts from them.
                if (Owner.PointClassificationsOnPoly.ContainsKey(v0) && Owner.PointClassificationsOnPoly.ContainsKey(v1)) {
                    GetOrCreateEdge(polyEdge);
                    if (!VertexMap.ContainsKey(v0)) {
                        LTVertex pcv = new LTVertex(this, v0);
                        VertexMap.Add(v0, pcv);
                    }
                    if (!VertexMap.ContainsKey(v1)) {
                        LTVertex pcv = new LTVertex(this, v1);
                        VertexMap.Add(v1, pcv);
                    }
                }
            }

            // Shared by all loops, so each LTEdge joins exactly one loop.
            HashSet<LTEdge> visitedEdges = new HashSet<LTEdge>();
            // loop over all edges
            foreach (KeyValuePair<IwPolyEdge, LTEdge> pair in EdgeMap) {
                LTEdge edge = pair.Value;
                if (!visitedEdges.Contains(edge)) {
                    LTLoop loop = StartLoop();
                    loop.AddEdgeToEnd(edge);
                    visitedEdges.Add(edge);
                    LTEdge next;
                    while (true) {
                        LTEdge lastEdge = loop.GetLastEdge();
                        // Stops at a missing neighbour, or at an edge already taken, which for a
                        // closed loop is its own first edge.
                        next = lastEdge.NextEdge;
                        if (next == null || visitedEdges.Contains(next)) break;
                        // Splits before appending the next edge, so the new curve begins at the
                        // classified crossing point.
                        LTClassification crossingPointClassification = lastEdge.EndLTVertex.Classification; ;
                        if (crossingPointClassification != null) {
                            if (crossingPointClassification.EntityType == IwBrepEntityType.Vertex)
                                loop.StartNewCurveOnEnd();
                            if (crossingPointClassification.EntityType == IwBrepEntityType.Edge &&
                                crossingPointClassification.EdgeCrossingContinuity == IwContinuityType.G2) {
                                loop.StartNewCurveOnEnd();
                            }
                        }
                        loop.AddEdgeToEnd(next);
                        visitedEdges.Add(next);
                    }
                    // coming around - go the other way
                    while (true) {
                        LTEdge firstEdge = loop.GetFirstEdge();
                        LTEdge prev = firstEdge.PrevEdge;
                        if (prev == null || visitedEdges.Contains(prev)) break;
                        LTClassification crossingPointClassification = firstEdge.StartLTVertex.Classification;
                        if (crossingPointClassification.EntityType == IwBrepEntityType.Vertex)
                            loop.StartNewCurveOnStart();
                        if (crossingPointClassification.EntityType == IwBrepEntityType.Edge &&
                            crossingPointClassification.EdgeCrossingContinuity == IwContinuityType.G2) {
                            loop.StartNewCurveOnStart();
                        }
                        loop.AddEdgeToStart(prev);
                        visitedEdges.Add(prev);
                    }
                    // A loop that FinishLoop leaves open is reported as an assertion failure.
                    FinishLoop(loop);
                    if (!loop.IsClosed)
                        IwAssert.Fails("Loop is not Closed - serious issue");
                }
            }
        }

        /// <summary>
        /// Stops at the first failure. Each curve needs both neighbours in its loop, and each edge
        /// must be live and point back to this curve.
        /// </summary>
        internal void ValidatePointers(bool checkHomogeneousCurvesOnEdges = false) {
            IwAssert.Message("Validate Pointers");
            foreach (LTLoop loop in Loops) {
                foreach (LTCurve curve in loop.Curves) {
                    LTCurve prev = curve.PreviousCurveInLoop();
                    LTCurve next = curve.NextCurveInLoop();
                    if (prev == null || next == null) {
                        IwAssert.Fails("Next/Last Curve is null");
                        return;
                    }
                    IwTArray<LTEdge> lSidePolies = curve.EdgeList;
                    IwEdge previousEdge = null;
                    foreach (LTEdge edge in lSidePolies) {
                        if (edge.PolyEdge.IsDisposed) {
                            IwAssert.Fails("Edge is disposed in validation");
                            return;
                        }
                        if (edge.Curve != curve) {
                            IwAssert.Fails("Validation Fails");
                            return;
                        }
                        // The curve's own two end points are skipped, since they may lie on
                        // another Brep edge. Interior crossing points are compared with the first
                        // Brep edge recorded.
                        LTClassification cp0 = edge.StartLTVertex.Classification;
                        if (cp0 != null && cp0.EntityType == IwBrepEntityType.Edge &&
                                lSidePolies.FirstElement != edge)  {
                            IwEdge brepEdge = cp0.Entity as IwEdge;
                            if (previousEdge != null && brepEdge != previousEdge) {
                                // A differing Brep edge is reported only when the caller asks for
                                // curves that stay on one Brep edge.
                                if (checkHomogeneousCurvesOnEdges) {
                                    IwAssert.Fails("LT Curve has multiple brep edges");
                                    return;
                                }
                            } else {
                                previousEdge = brepEdge;
                            }
                        }
                        LTClassification cp1 = edge.EndLTVertex.Classification;
                        if (cp1 != null && cp1.EntityType == IwBrepEntityType.Edge &&
                            lSidePolies.LastElement != edge) {
                            IwEdge brepEdge = cp1.Entity as IwEdge;
                            if (previousEdge != null && brepEdge != previousEdge) {
                                if (checkHomogeneousCurvesOnEdges) {
                                    IwAssert.Fails("LT Curve has multiple brep edges");
                                    return;
                                }
                            } else {
                                previousEdge = brepEdge;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Searches every curve for an LTEdge on the given poly edge. The mapped LTEdge is then
        /// asked to remove itself from its curve.
        /// </summary>
        internal void RemovePolyEdge(IwPolyEdge edgeToRemove) {
            int count;
            IwDebugCounter counter = new IwDebugCounter("RemovePolyEdge", out count);
            foreach (LTLoop loop in Loops) {
                foreach (LTCurve curve in loop.Curves) {
                    foreach (LTEdge edge in curve.EdgeList) {
                        // Poly edges that were never mapped are ignored.
                        if (edge.PolyEdge == edgeToRemove && EdgeMap.ContainsKey(edgeToRemove)) {
                            EdgeMap[edgeToRemove].RemoveFromCurve();
                        }
                    }
                }
            }
        }
    }
}
