/*
 * Turns a polygonal brep into a quad-like layout and traces lines of edges across it.
 * IwQuadWrapTracerExec first rewrites OrigPoly in place: it merges triangles, splits faces of five
 * or more edges and removes valence-2 vertices. It then grows TracingTree branches one edge at a
 * time from suitable vertices of valence 2, 3 or above 4. A branch passes only through valence-4
 * vertices, using GetCCWConnector. Trees, EdgeToBranchMap and UsedVertices are shared by every
 * pass, so edges are split through the ...AndUpdateStructures helpers, which report each split to
 * the branch owning the edge. PrepareQuadMeshForTracing, EdgeDetectionByValenceTracePrecise and
 * AlignNonValence4Vertices all finish by smoothing vertices against Mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Holds the working polygon, the reference mesh and the tracing state; its methods edit
    /// OrigPoly in place rather than building a new polygon.
    /// </summary>
    public class IwQuadWrapTracerExec: IwAObject
    {
        public IwBrep ResultingBrep { get; set; }
        /// <summary>
        /// The polygon that every cleanup, split and trace in this class works on and changes.
        /// </summary>
        public IwPolyBrep OrigPoly { get; set; }
        /// <summary>
        /// Reference surface handed to SmoothSubDVertices; vertices are marked
        /// IsConstrainedToReference before each smoothing against it.
        /// </summary>
        public IwMesh Mesh { get; set; }
        /// <summary>
        /// All tracing trees; they are disposed and the list emptied only when
        /// EdgeDetectionByValenceTracePrecise runs with resetTrees.
        /// </summary>
        public IwTArray<TracingTree> Trees { get; set; } = new IwTArray<TracingTree>();
        /// <summary>
        /// Maps a traced edge to the branch that owns it. CanGetCCWTrace refuses to step onto an
        /// edge found here, FindBranchEndConditions reads it to classify junctions, and several
        /// cleanup steps raise IW_SYSTEMERROR rather than remove an edge found here.
        /// </summary>
        public Dictionary<IwPolyEdge, TracingBranch> EdgeToBranchMap { get; set; } = new Dictionary<IwPolyEdge, TracingBranch>();
        /// <summary>
        /// End vertices of branches that could not grow. No branch may step onto an edge starting
        /// at one of them, and a later trace without reset seeds no tree at one.
        /// </summary>
        public HashSet<IwPolyVertex> UsedVertices { get; set; } = new HashSet<IwPolyVertex>();

        public IwQuadWrapTracerExec(IwPolyBrep origPoly, IwMesh mesh)
        {
            this.OrigPoly = origPoly;
            this.Mesh = mesh;
        }

        /// <summary>
        /// Redraws from scratch. The polygon is always drawn. In mode 1 every branch edge is also
        /// drawn in its tree's colour, then the last edge of each branch is drawn again in cyan,
        /// over the colours, to mark where branches stop. Any other mode shows just the polygon.
        /// </summary>
        public void Draw(int mode = 1)
        {
            Gfx.Erase();

            OrigPoly.DrawAndShow();
            if (mode == 1)
            {
                foreach (var tree in this.Trees)
                {
                    // Red marks Valence5Vertex origins, yellow marks Unknown, and green marks
                    // every other origin type.
                    if (tree.OriginType == TracingOriginType.Valence5Vertex) Gfx.Red();
                    else if (tree.OriginType == TracingOriginType.Unknown) Gfx.Yellow();
                    else Gfx.Green();

                    foreach (var branch in tree.Branches)
                    {
                        foreach (var pe in branch.Edges)
                        {
                            pe.Draw();
                        }
                    }
                }

                Gfx.Cyan();
                foreach (var tree in this.Trees)
                {
                    foreach (var branch in tree.Branches)
                    {
                        // An empty branch has no last edge to mark.
                        if (branch.Edges.Size > 0)
                        {
                            branch.Edges.LastElement.Draw();
                        }
                    }
                }
            }
            Gfx.Show(false);
        }

        /// <summary>
        /// Sets EndCondition on every branch from its last edge e and e's end vertex. A lamina end
        /// vertex is checked first, then any valence other than 4. At a valence-4 end, the edge
        /// straight across the vertex decides between IJunction and TJunction. Any other layout
        /// reaches IwAssert.Fails.
        /// </summary>
        public void FindBranchEndConditions()
        {
            var InvalidStarts = new IwTArray<IwPolyEdge>();
            foreach (var tree in this.Trees)
            {
                foreach (var branch in tree.Branches)
                {
                    var e = branch.Edges.LastElement;
                    var r = e.Radial;
                    var ev = e.EndVertex;

                    // Lamina takes priority: a lamina vertex of valence 3 is still classed
                    // LaminaVertex.
                    if (ev.IsLaminaVertex())
                    {
                        branch.EndCondition = BranchEndCondition.LaminaVertex;
                    }
                    else if (ev.ComputeValence() != 4)
                    {
                        branch.EndCondition = BranchEndCondition.ValenceVertex;
                    }
                    else
                    {
                        var pe3 = e.CCWPolyEdge.Radial.CCWPolyEdge;
                        // pe3 is the edge across the vertex: the next edge of e's face, then
                        // across to the neighbouring face, then its next edge. This is the same
                        // step GetCCWConnector takes at valence 4. If a branch owns pe3, two lines
                        // meet end to end.
                        if (this.EdgeToBranchMap.ContainsKey(pe3))
                        {
                            branch.EndCondition = BranchEndCondition.IJunction;
                        }
                        else if (this.EdgeToBranchMap.ContainsKey(e.CCWPolyEdge) || this.EdgeToBranchMap.ContainsKey(e.Radial.CWPolyEdge) )
                        {
                            // Otherwise a branch owning one of the two side edges at the vertex,
                            // e.CCWPolyEdge or e.Radial.CWPolyEdge, makes the stop a T junction.
                            branch.EndCondition = BranchEndCondition.TJunction;
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Repeatedly retraces from scratch and looks, in trees of Unknown origin, for a branch
        /// whose first or second edge ends at a valence-4 vertex. That vertex must also start an
        /// edge owned by another branch of three or more edges. For each branch picked, the
        /// branch's first edge is taken out of the mesh and out of the branch. A corner-to-mid-edge
        /// split is made on each side of that edge, larger faces near both of its ends are filled,
        /// and the surviving vertex moves onto the branch's second edge. The loop stops after a
        /// pass that picks nothing, and a final trace follows.
        /// </summary>
        public void AlignNonValence4Vertices()
        {
            bool continueFixing = true;
            while (continueFixing)
            {
                // Each pass rebuilds Trees, EdgeToBranchMap and UsedVertices, so the search below
                // sees branches traced on the mesh as the previous pass left it.
                this.EdgeDetectionByValenceTracePrecise(true, null);
                continueFixing = false;
                // seenEdges holds the branches picked for moving this pass. seenVerts holds the
                // origins of picked branches and of their partners, so a partner whose origin is
                // already involved is not used again in the same pass.
                var seenEdges = new HashSet<TracingBranch>();
                var edgesOfVertex = new IwTArray<IwPolyEdge>();
                var seenVerts = new HashSet<IwPolyVertex>();

                this.FindBranchEndConditions();
                foreach (var tree in this.Trees)
                {
                    if (tree.OriginType == TracingOriginType.Unknown)
                    {
                        foreach (var branch in tree.Branches)
                        {
                            // CanMoveDownBranch is asked of the tree; a branch it rejects is never
                            // picked.
                            if (!tree.CanMoveDownBranch(branch)) continue;

                            var foundScenario = false;
                            var firstEdge = branch.Edges.FirstElement;

                            var ev1 = firstEdge.EndVertex;
                            // First case: the branch's first edge ends at a valence-4 vertex. An
                            // edge leaving that vertex qualifies if a different branch owns it,
                            // that branch has at least three edges and was not picked, and its
                            // origin is not yet in seenVerts. The first such edge makes this
                            // branch a pick, and both origins are recorded.
                            if (ev1.ComputeValence() == 4)
                            {
                                ev1.GetStartingPolyEdges(edgesOfVertex);
                                foreach (var sedge in edgesOfVertex)
                                {
                                    if (this.EdgeToBranchMap.ContainsKey(sedge))
                                    {
                                        var otherBranch = this.EdgeToBranchMap[sedge];
                                        if (otherBranch == branch) continue;
                                        if (otherBranch.Edges.Size < 3) continue;
                                        if (seenEdges.Contains(otherBranch)) continue;
                                        var ov1 = otherBranch.Edges.FirstElement.StartVertex;
                                        if (seenVerts.Contains(ov1)) continue;

                                        seenEdges.Add(branch);
                                        seenVerts.Add(firstEdge.StartVertex);
                                        seenVerts.Add(ov1);
                                        foundScenario = true;
                                        break;
                                    }
                                }
                                // A pick from the first-edge check ends the scan of this tree's
                                // branches for this pass; a pick from the second-edge check below
                                // does not.
                                if (foundScenario)
                                {
                                    break;
                                }
                                else if (branch.Edges.Size > 1)
                                {
                                    // Second case: the same partner search one edge further along,
                                    // at the end vertex of the branch's second edge. The branch
                                    // still moves by its first edge.
                                    var secondEdge = branch.Edges[1];
                                    var ev2 = secondEdge.EndVertex;
                                    if (ev2.ComputeValence() == 4)
                                    {
                                        ev2.GetStartingPolyEdges(edgesOfVertex);
                                        foreach (var sedge in edgesOfVertex)
                                        {
                                            if (this.EdgeToBranchMap.ContainsKey(sedge))
                                            {
                                                var otherBranch = this.EdgeToBranchMap[sedge];
                                                if (otherBranch == branch) continue;
                                                if (otherBranch.Edges.Size < 3) continue;
                                                if (seenEdges.Contains(otherBranch)) continue;
                                                var ov1 = otherBranch.Edges.FirstElement.StartVertex;
                                                if (seenVerts.Contains(ov1)) continue;

                                                seenEdges.Add(branch);
                                                
                                                seenVerts.Add(firstEdge.StartVertex);
                                                seenVerts.Add(ov1);
                                                foundScenario = true;
                                                break;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                // Apply the moves. A branch with fewer than two edges is skipped because its
                // second edge receives the moved vertex. A branch whose first edge no longer ends
                // at a valence-4 vertex is skipped as well.
                if (seenEdges.Count > 0)
                {
                    continueFixing = false;
                    foreach (var item in seenEdges)
                    {
                        if (item.Edges.Size < 2) continue;
                        var moveEdge = item.Edges.FirstElement;
                        // sv, the end vertex of the edge being removed, is the vertex that is
                        // repositioned once the edge is gone.
                        var sv = moveEdge.EndVertex;
                        moveEdge.StartVertex.GetStartingPolyEdges(edgesOfVertex);
                        if (moveEdge.EndVertex.ComputeValence() != 4) continue;
                        var posEdge = item.Edges[1]; 

                        // Every face of more than four edges around the branch origin is filled
                        // before any split; the continue lets each such face be tried in turn.
                        foreach (var pe in edgesOfVertex)
                        {
                            //make sure do not mess with 5 sided face
                            if (pe.PolyFace.GetNumberOfPolyEdges() > 4)
                            {
                                FillInFiveSidedOrMoreSquareFace(pe.PolyFace, out bool bb);
                                continue;
                            }

                        }
                        continueFixing = true;
                        // Both splits start from moveEdge's neighbours: the first goes from
                        // moveEdge into its CCW neighbour, the second from the radial's CCW edge
                        // into the radial's CW neighbour. They therefore run while moveEdge still
                        // exists.
                        var ccw1 = moveEdge.CCWPolyEdge;
                        this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(moveEdge, ccw1);

                        var cw1 = moveEdge.Radial.CWPolyEdge;
                        this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(moveEdge.Radial.CCWPolyEdge, cw1);
                        // The branch drops its first edge before that edge is deleted from the
                        // mesh, so the branch does not keep a removed edge.
                        item.Edges.RemoveAt(0);

                        // Removing the edge merges the faces on its two sides; larger faces around
                        // sv are then filled again.
                        this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(moveEdge, true);

                        sv.GetStartingPolyEdges(edgesOfVertex);
                        foreach (var pe in edgesOfVertex)
                        {
                            //make sure do not mess with 5 sided face
                            if (pe.PolyFace.GetNumberOfPolyEdges() > 4)
                            {
                                FillInFiveSidedOrMoreSquareFace(pe.PolyFace, out bool bb);
                                continue;
                            }

                        }
                        // The surviving vertex goes to parameter 0.2 on the branch's former second
                        // edge, now its first. Elsewhere in this class, parameter 0.5 on the same
                        // scale gives an edge's midpoint.
                        sv.Point = posEdge.Evaluate(.2);
                    }

                }
            }
            // One last trace with reset, so Trees and EdgeToBranchMap describe the mesh after the
            // final move.
            this.EdgeDetectionByValenceTracePrecise(true, null);
        }

        /// <summary>
        /// Builds trees and grows their branches. With resetTrees, all tracing state is discarded
        /// and every edge unfrozen first. Without it, existing trees stay and UsedVertices keeps
        /// blocking seeds. Seeds come from vertices and from any additionalStarts. Growth then runs
        /// in rounds, after which faces above five edges are fixed and every vertex is smoothed
        /// against Mesh.
        /// </summary>
        public void EdgeDetectionByValenceTracePrecise(bool resetTrees, IwTArray<IwPolyEdge> additionalStarts)
        {
            if (resetTrees)
            {
                this.UsedVertices.Clear();
                this.EdgeToBranchMap.Clear();
                // Unfreezing runs only on a reset; later splits in SplitTrianglesAnd5Sided freeze
                // the new midpoint vertices again.
                foreach (var edge in this.OrigPoly.GetPolyEdges())
                {
                    edge.IsFrozen = false;
                }

                foreach (var tree in this.Trees)
                {
                    foreach (var branch in tree.Branches)
                    {
                        // Branches are disposed before their tree, and both lists are emptied, so
                        // nothing from the previous trace remains reachable.
                        branch.Dispose();
                    }
                    tree.Branches.ReSet();
                    tree.Dispose();
                }
                this.Trees.ReSet();
                // This runs after EdgeToBranchMap is cleared, so its IW_SYSTEMERROR checks on
                // traced edges cannot fire during a reset.
                this.Change5x3ToTwo5Sided();
            }
            // Runs on every call, reset or not. Any split it makes of a traced edge is reported to
            // the owning branch.
            this.SplitTrianglesAnd5Sided();

            var polyEdges = new IwTArray<IwPolyEdge>();

            this.OrigPoly.GetPolyEdges(polyEdges);

            //The borders down the center were causing issues when generating patterns, the best way to see it is to turn
            //on sizeMode but the borders down the center would come out different widths 
            //videos list what they are currently.  So added new vertex penalty for vertices close to t-vertices
            var vertexToTVertPenalty = new HashSet<IwPolyVertex>();
            // tVertices receives edges from FindTVertices; the start vertex of each one goes into
            // vertexToTVertPenalty and is barred as a seed below.
            var tVertices = new HashSet<IwPolyEdge>();
            this.OrigPoly.FindTVertices(tVertices);
            foreach (var item in tVertices)
            {
                vertexToTVertPenalty.Add(item.StartVertex);
            }

            var verts = this.OrigPoly.GetPolyVertices();
            var vertsToTrace = new IwTArray<IwPolyEdge>();
            foreach (var vert in verts)
            {
                if (!this.UsedVertices.Contains(vert) && !vertexToTVertPenalty.Contains(vert))
                {
                    // Lamina vertices never seed a tree.
                    if (vert.IsLaminaVertex()) continue;
                    var valence = vert.ComputeValence();

                    // vertsToTrace is read once, before any filling, and both seed kinds below
                    // start branches from these edges.
                    vert.GetStartingPolyEdges(vertsToTrace);

                    // A vertex above valence 4 seeds a tree only if no vertex across one of its
                    // edges has valence 3, vertices in vertexToTVertPenalty aside; otherwise it is
                    // skipped. Example: a valence-5 vertex whose five neighbours all have valence
                    // 4 seeds a Valence5Vertex tree with up to five single-edge branches.
                    if (valence > 4)
                    {
                        var iJunctionValenceExists = false;
                        foreach (var ve in vertsToTrace)
                        {
                            // Only one match is needed to skip the vertex; the loop keeps running
                            // but changes nothing more.
                            if (ve.EndVertex.ComputeValence() == 3 && !vertexToTVertPenalty.Contains(ve.EndVertex))
                            {
                                iJunctionValenceExists = true;
                            }
                        }
                        if (!iJunctionValenceExists)
                        {
                            // Faces of more than four edges around the seed are filled before its
                            // branches are created.
                            this.FillIn5SidedAroundVertex(vert, null);
                            var tree = new TracingTree(this, vert, TracingOriginType.Valence5Vertex);
                            foreach (var edge in vertsToTrace)
                            {
                                // An edge already owned by another branch, or a wire edge, gets no
                                // branch of its own.
                                if (this.EdgeToBranchMap.ContainsKey(edge)) continue;
                                if (edge.IsWire()) continue;

                                var newBranch = new TracingBranch(tree);
                                newBranch.AddEdge(edge);
                            }
                        }
                        else continue;

                    }
                    else if (valence == 3 || valence == 2)
                    {
                        // Vertices of valence 2 or 3 are filled around first. The fill can change
                        // their valence, so one seeds a Valence3Vertex tree only if its valence is
                        // still 3 or less afterwards.
                        this.FillIn5SidedAroundVertex(vert, null);
                        if (vert.ComputeValence() <= 3)
                        {
                            var tree = new TracingTree(this, vert, TracingOriginType.Valence3Vertex);
                            foreach (var edge in vertsToTrace)
                            {
                                if (this.EdgeToBranchMap.ContainsKey(edge)) continue;
                                if (edge.IsWire()) continue;

                                var newBranch = new TracingBranch(tree);
                                newBranch.AddEdge(edge);
                            }
                        }
                    }
                }
            }

            // An extra start edge that a branch already owns is skipped. Any other becomes the
            // single edge of a branch in a new Unknown-origin tree, after the faces around its
            // start vertex are filled.
            if (additionalStarts != null)
            {
                foreach (var edge in additionalStarts)
                {
                    if (this.EdgeToBranchMap.ContainsKey(edge)) continue;

                    this.FillIn5SidedAroundVertex(edge.StartVertex, null);

                    var tree = new TracingTree(this, edge.StartVertex, TracingOriginType.Unknown);
                    var branch = new TracingBranch(tree);
                    branch.AddEdge(edge);
                }
            }


            bool done = false;
            
            var countUntilSingleStep = false;
            
            // Each round advances every live branch by at most one edge: Valence3Vertex trees
            // first, then Valence5Vertex, then Unknown. The loop ends after the first round in
            // which no branch grew. Within a round, this order decides which trees try each
            // contested edge first.
            while (!done)
            {
                done = true;

                this.TraceOneLevel(TracingOriginType.Valence3Vertex, out bool addedSome);
                if (addedSome) done = false;

                if (!countUntilSingleStep)
                {
                    this.TraceOneLevel(TracingOriginType.Valence5Vertex, out addedSome);
                    if (addedSome) done = false;

                    this.TraceOneLevel(TracingOriginType.Unknown, out addedSome);
                    if (addedSome) done = false;
                }
            }

            if (countUntilSingleStep)
            {
                done = false;
                while (!done)
                {
                    done = true;
                    this.TraceOneLevel(TracingOriginType.Valence5Vertex, out bool forceContinue);
                    if (forceContinue) done = false;
                }
                done = false;
                while (!done)
                {
                    done = true;
                    this.TraceOneLevel(TracingOriginType.Unknown, out bool forceContinue);
                    if (forceContinue) done = false;
                }
            }

            // Faces still above five edges after tracing are fixed, then all vertices are
            // smoothed.
            this.FixSixSidedFaces();
            this.SmoothVerticesOnMesh(this.OrigPoly.GetPolyVertices());
        }

        /// <summary>
        /// Advances each live branch of trees with the given origin by at most one edge. A branch
        /// that cannot step is ended for good: its last end vertex joins UsedVertices and the
        /// branch is marked not live. addedSome reports whether any branch grew in this call.
        /// </summary>
        internal void TraceOneLevel(TracingOriginType typeToTrace, out bool addedSome)
        {
            addedSome = false;
            foreach (var tree in this.Trees)
            {
                if (tree.OriginType == typeToTrace)
                {
                    foreach (var branch in tree.Branches)
                    {
                        // Ended branches are skipped; nothing here revives one.
                        if (!branch.BranchIsLive) continue;

                        IwPolyEdge nextEdge = null;
                        if (CanGetCCWTrace(branch, out nextEdge))
                        {
                            branch.AddEdge(nextEdge);
                            addedSome = true;
                        }
                        else
                        {
                            // The branch's end vertex is recorded so that no later branch steps
                            // onto an edge starting there.
                            var le = branch.Edges.LastElement;
                            if (!this.UsedVertices.Contains(le.EndVertex))
                            {
                                this.UsedVertices.Add(le.EndVertex);
                            }
                            branch.BranchIsLive = false;
                        }                               
                    }
                }
            }
        }

        /// <summary>
        /// Repeats until a pass fixes nothing. Each pass collects from polyFaces, which is fetched
        /// once before the loop, the faces with more than five edges, and hands each to
        /// FixSixOrMoreSidedFaces. A face the fixer does not report as fixed does not keep the loop
        /// going.
        /// </summary>
        public void FixSixSidedFaces()
        {
            var polyFaces = this.OrigPoly.GetPolyFaces();

            var completed = false;
            while (!completed)
            {
                completed = true;
                var facesToFix = new IwTArray<IwPolyFace>();
                foreach (var face in polyFaces)
                {
                    if (face.GetNumberOfPolyEdges() > 5)
                    {
                        facesToFix.Add(face);
                    }
                }

                foreach (var face in facesToFix)
                {
                    this.FixSixOrMoreSidedFaces(face, out var fixed1);
                    if (fixed1) completed = false;
                }
            }
        }

        /// <summary>
        /// Picks the edge a trace continues on after edge. At a valence-4 end vertex it crosses the
        /// vertex as described below. At any other valence it compares edge's CCWVector with the
        /// CCWVector of edge's CCW neighbour and of that neighbour's radial, and returns the one at
        /// the smaller angle. Example: angles of 20 and 70 degrees return the CCW neighbour.
        /// </summary>
        public static IwPolyEdge GetCCWConnector(IwPolyEdge edge)
        {
            if (edge.EndVertex.ComputeValence() != 4)
            {
                var ccw = edge.CCWPolyEdge;
                var ccwRadial = edge.CCWPolyEdge.Radial;
                var edgeVector = edge.CCWVector;
                var ccwVector = ccw.CCWVector;
                var ccwRadialVector = ccwRadial.CCWVector;
                var angleToCCW = edgeVector.AngleBetweenInDegrees(ccwVector);
                var angleToRadial = edgeVector.AngleBetweenInDegrees(ccwRadialVector);
                // On a tie the radial side is returned, since only a strictly smaller angle picks
                // the CCW neighbour.
                if (angleToCCW < angleToRadial)
                {
                    return ccw;
                }
                return ccwRadial;
            }

            // The next edge of edge's face is crossed to its radial, and that radial's next edge
            // is the result. A missing or wire radial, or a wire result, returns null and stops
            // the trace.
            var connector = edge.CCWPolyEdge.Radial;
            if (connector == null || connector.IsWire()) return null;
            if (connector.CCWPolyEdge.IsWire()) return null;
            return connector.CCWPolyEdge;
        }

        /// <summary>
        /// Splits the faces around vertex that have more than four edges. Whenever a pass changes
        /// something, the scan starts again from the top, until a pass changes nothing. When
        /// currentTraceEdge is given, it is the last edge of a branch being extended. Its own two
        /// faces are then left alone, and the split of each remaining face depends on where the
        /// trace would continue.
        /// </summary>
        public void FillIn5SidedAroundVertex(IwPolyVertex vertex, IwPolyEdge currentTraceEdge)
        {
            var facesAroundVertex = new IwTArray<IwPolyFace>();
            bool changedSomething;
            do
            {
                // Faces are fetched again on every pass because each split changes the faces
                // around vertex.
                vertex.GetPolyFaces(facesAroundVertex);
                changedSomething = false;
                foreach (var face in facesAroundVertex)
                {
                    var numEdges = face.GetNumberOfPolyEdges();
                    if (numEdges <= 4) continue;
                    if (currentTraceEdge != null && (currentTraceEdge.PolyFace == face || currentTraceEdge.Radial.PolyFace == face)) continue;

                    // continuesTrace holds when the trace edge does not start at vertex and its
                    // end vertex has valence 4, so a straight-across continuation exists.
                    var continuesTrace = currentTraceEdge != null && currentTraceEdge.StartVertex != vertex &&
                                         currentTraceEdge.EndVertex.ComputeValence() == 4;

                    if (numEdges == 5 && continuesTrace)
                    {
                        //leave faces whose extra vertex is a t-vertex next to the trace alone
                        var nextEdge = currentTraceEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                        if (nextEdge.PolyFace == face)
                        {
                            if (nextEdge.CWPolyEdge.IsTVertexEdge(30d) || nextEdge.CWPolyEdge.CWPolyEdge.IsTVertexEdge(30d) ||
                                nextEdge.CCWPolyEdge.CCWPolyEdge.IsTVertexEdge(30d))
                            {
                                continue;
                            }
                        }
                        else if (nextEdge.Radial.PolyFace == face)
                        {
                            var radial = nextEdge.Radial;
                            if (radial.CCWPolyEdge.CCWPolyEdge.IsTVertexEdge(30d) || radial.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge.IsTVertexEdge(30d) ||
                                radial.CWPolyEdge.IsTVertexEdge(30d))
                            {
                                continue;
                            }
                        }
                    }

                    // At a valence-3 trace end, the face across the trace edge's CCW neighbour is
                    // split directly. A pentagon is split from the corner edge just past the trace
                    // into the edge two CCW steps further. A larger face gets a new edge from the
                    // end vertex through MakeEdgeToOtherSide.
                    if (currentTraceEdge != null && currentTraceEdge.EndVertex.ComputeValence() == 3 &&
                        currentTraceEdge.CCWPolyEdge.Radial.PolyFace == face)
                    {
                        if (face.GetNumberOfPolyEdges() == 5)
                        {
                            var cornerEdge = currentTraceEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                            this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(cornerEdge, cornerEdge.CCWPolyEdge.CCWPolyEdge);
                            changedSomething = true;
                            continue;
                        }
                        if (face.GetNumberOfPolyEdges() > 5)
                        {
                            this.MakeEdgeToOtherSide(face, currentTraceEdge.EndVertex);
                            changedSomething = true;
                            continue;
                        }
                    }

                    // A continuing trace passes nextEdge to the steering overload, which may use
                    // the side holding nextEdge to orient the cuts. Otherwise the plain overload
                    // fills the face.
                    if (continuesTrace)
                    {
                        var nextEdge = currentTraceEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                        this.FillInFiveSidedOrMoreSquareFace(face, nextEdge, out var filled);
                        if (filled) changedSomething = true;
                    }
                    else
                    {
                        this.FillInFiveSidedOrMoreSquareFace(face, out var filled);
                        if (filled) changedSomething = true;
                    }
                }
            } while (changedSomething);
        }

        /// <summary>
        /// Adds one edge from vertexToStartEdge across the face to the opposite side found by
        /// Find4SidesOfQuad. The vertex must be the start of an inner edge of a side: j starts at
        /// 1, skipping each side's corner edge. If no such edge is found, nothing changes.
        /// </summary>
        public void MakeEdgeToOtherSide(IwPolyFace face, IwPolyVertex vertexToStartEdge)
        {
            if (this.Find4SidesOfQuad(face, out var edgesOfSides))
            {
                // Sides 0 and 1 are appended again, so index i+2 is the opposite side for every i
                // from 0 to 3.
                edgesOfSides.Add(edgesOfSides.FirstElement);
                edgesOfSides.Add(edgesOfSides[1]);
                for (var i = 0; i < 4; i++)
                {
                    var side = edgesOfSides[i];
                    for (var j = 1; j < side.Size; j++)
                    {
                        var edge = side[j];
                        if (edge.StartVertex == vertexToStartEdge)
                        {
                            var oppositeSide = edgesOfSides[i + 2];
                            // A one-edge opposite side is split at its middle by a
                            // corner-to-mid-edge edge.
                            if (oppositeSide.Size == 1)
                            {
                                this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edge, oppositeSide.FirstElement);
                                return;
                            }
                            if (oppositeSide.Size >= 2)
                            {
                                // A longer opposite side is reached at oppositeSide[Size/2]: index
                                // 1 for three edges, 2 for four or five.
                                var middle = oppositeSide.Size / 2;
                                face.MakeManifoldEdge(edge, oppositeSide[middle], false, out var newEdge, out var newLoop, out var newFace);
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether branch can take one more edge and returns it in ccwTrace. Faces around
        /// the end vertex are filled first. That can split the last edge, which is reported to the
        /// branch, so LastElement is read again.
        /// </summary>
        public bool CanGetCCWTrace(TracingBranch branch, out IwPolyEdge ccwTrace)
        {
            ccwTrace = null;

            var bLastEdge = branch.Edges.LastElement;

            var threshold = bLastEdge.Length() / 100d;

            this.FillIn5SidedAroundVertex(bLastEdge.EndVertex, bLastEdge);
            bLastEdge = branch.Edges.LastElement;

            // Only a valence-4 end vertex lets a trace continue.
            if (bLastEdge.EndVertex.ComputeValence() != 4) return false;
            var ccwConnector = IwQuadWrapTracerExec.GetCCWConnector(bLastEdge);

            if (ccwConnector == null || ccwConnector.PolyFace == null) return false;
            if (bLastEdge == null || bLastEdge.PolyFace == null) return false;
            // A trace never crosses into a face with a different MaterialID.
            if (ccwConnector.PolyFace.MaterialID != bLastEdge.PolyFace.MaterialID) return false;
            bool canMoveForwardMap = false;
            // The step is refused if the connector is already owned by any branch, or if it starts
            // at a vertex in UsedVertices where a branch has ended.
            if (this.EdgeToBranchMap.ContainsKey(ccwConnector))
            {
                canMoveForwardMap = true;
            }
            else
            {
                if (this.UsedVertices.Contains(ccwConnector.StartVertex))
                {
                    canMoveForwardMap = true;
                }
            }

            if (canMoveForwardMap) return false;

            ccwTrace = ccwConnector;
            return true;

        }

        /// <summary>
        /// Reworks the edges around every valence-5 vertex in two passes over the same
        /// starting-edge list. The first pass removes manifold edges that lead to another valence-5
        /// vertex. The second handles manifold edges toward valence-3 vertices in one of two ways,
        /// described below. Removing an edge that a branch owns raises IW_SYSTEMERROR instead.
        /// </summary>
        public void Change5x3ToTwo5Sided()
        {
            var origPolyVertices = this.OrigPoly.GetPolyVertices();
            var edges = new IwTArray<IwPolyEdge>();

            foreach (var poly in origPolyVertices)
            {
                if (poly.ComputeValence() == 5)
                {
                    poly.GetStartingPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        if (edge.IsManifold())
                        {
                            var ev = edge.EndVertex;
                            var valence = ev.ComputeValence();

                            // Two adjacent valence-5 vertices lose the edge between them, which
                            // merges its two faces.
                            if (valence == 5)
                            {
                                if (this.EdgeToBranchMap.ContainsKey(edge))
                                {
                                    IwAssert.Throw(IwThrowExceptions.IW_SYSTEMERROR);
                                }
                                this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true);
                            }
                        }
                    }
                    foreach (var edge in edges)
                    {
                        if (edge.IsManifold())
                        {
                            var ev = edge.EndVertex;
                            var valence = ev.ComputeValence();

                            // A valence-3 non-T-vertex end between two quads: one face gets a
                            // corner-to-mid-edge split, then the edge is removed.
                            if (valence == 3 && !ev.IsTVertex())
                            {
                                if (edge.PolyFace.GetNumberOfPolyEdges() == 4 &&
                                    edge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                                {
                                    var fd1Angle = edge.CalculatePositiveCCWAngleDeg();
                                    var fd2Angle = edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                                    // Example: fd1Angle 120 against fd2Angle 100 puts the split in
                                    // edge's own face, from its CCW neighbour into its CW
                                    // neighbour; otherwise the split starts at the radial.
                                    if (fd1Angle > fd2Angle)
                                    {
                                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edge.CCWPolyEdge, edge.CWPolyEdge);
                                    }
                                    else
                                    {
                                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edge.Radial, edge.Radial.CCWPolyEdge);
                                    }
                                    if (this.EdgeToBranchMap.ContainsKey(edge))
                                    {
                                        IwAssert.Throw(IwThrowExceptions.IW_SYSTEMERROR);
                                    }
                                    this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true);
                                }
                            }
                            else
                            {
                                // Other ends are handled only when the next edge, cwEdge, ends at
                                // a valence-3 vertex.
                                var cwEdge = edge.CCWPolyEdge;
                                if (cwEdge.EndVertex.ComputeValence() == 3)
                                {
                                    // canChange becomes true if any nearby face checked below
                                    // already has enough edges. That means exactly five for either
                                    // face of edgeOf5Sided, or five or more for edge's faces or
                                    // cwEdge's radial face. Only when none qualifies is edge
                                    // removed and edgeOf5Sided split toward the edge two CCW steps
                                    // on.
                                    var canChange = false;
                                    var edgeOf5Sided = cwEdge.CCWPolyEdge;
                                    if (edgeOf5Sided.PolyFace != null)
                                    {
                                        if (edgeOf5Sided.PolyFace.GetNumberOfPolyEdges() == 5)
                                        {
                                            canChange = true;
                                        }
                                    }
                                    var checkFace = edgeOf5Sided.Radial;
                                    if (checkFace != null)
                                    {
                                        var checkFaceTwo = checkFace.PolyFace;
                                        if (checkFaceTwo != null)
                                        {
                                            if (checkFaceTwo.GetNumberOfPolyEdges() == 5)
                                            {
                                                canChange = true;
                                            }
                                        }
                                    }
                                    if (edge.PolyFace.GetNumberOfPolyEdges() >= 5 ||
                                        edge.Radial.PolyFace.GetNumberOfPolyEdges() >= 5)
                                    {
                                        canChange = true;
                                    }
                                    if (cwEdge.Radial != null && cwEdge.Radial.PolyFace != null)
                                    {
                                        if (cwEdge.Radial.PolyFace.GetNumberOfPolyEdges() >= 5)
                                        {
                                            canChange = true;
                                        }
                                    }

                                    if (!canChange)
                                    {
                                        var splitEdges = new IwTArray<IwPolyEdge>();
                                        this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true, splitEdges);
                                        var cwceE = edgeOf5Sided.CCWPolyEdge.CCWPolyEdge;
                                        this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edgeOf5Sided, cwceE);
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Around vertices of valence 5 or more, finds a manifold edge with a CCW angle of at most
        /// 145 degrees that has a pentagon on its own side and a triangle on its radial side. If
        /// edge's CW neighbour also borders a triangle, a new edge is made in the pentagon from
        /// that neighbour to edge.CCWPolyEdge. Both original edges are then removed.
        /// </summary>
        public void FixValence5WithTwoTrianglesAnd5Sided()
        {
            var origPolyVertices = this.OrigPoly.GetPolyVertices();
            var edges = new IwTArray<IwPolyEdge>();

            foreach (var poly in origPolyVertices)
            {
                if (poly.ComputeValence() >= 5)
                {
                    poly.GetStartingPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        if (edge.IsManifold() && edge.CalculatePositiveCCWAngleDeg() <= 145d)
                        {
                            var f1 = edge.PolyFace;
                            var f2 = edge.Radial.PolyFace;
                            if (f1.GetNumberOfPolyEdges() == 5 && f2.GetNumberOfPolyEdges() == 3)
                            {
                                var otherEdge = edge.CWPolyEdge;
                                if (otherEdge.IsManifold() && otherEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
                                {
                                    IwPolyEdge newEdge;
                                    // The new edge is made before either removal, while f1 and
                                    // both edges still exist.
                                    f1.MakeManifoldEdge(otherEdge, edge.CCWPolyEdge, false, out newEdge, out var newLoop, out var newFace);
                                    this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true);
                                    this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(otherEdge, true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the given vertices as constrained to the reference, then asks SmoothSubDVertices
        /// for offsets against Mesh, with the arguments 5 and .5 as passed. Each result entry is
        /// keyed by an edge, and its offset is added to that edge's start vertex. Every offset is
        /// computed before any vertex moves.
        /// </summary>
        public void SmoothVerticesOnMesh(IEnumerable<IwPolyVertex> verticesToSmooth)
        {
            foreach (var vertex in verticesToSmooth)
            {
                vertex.IsConstrainedToReference = true;
            }
            var moveDictionary = this.OrigPoly.SmoothSubDVertices(this.Mesh, verticesToSmooth, 5, .5);
            foreach (var item in moveDictionary)
            {
                var edge = item.Key;
                var sv = edge.StartVertex;
                sv.Point = sv.Point + item.Value;
            }
        }

        /// <summary>
        /// At each vertex of valence 5 or more, checks each starting edge whose radial's CW
        /// neighbour is manifold. The checks are described below.
        /// </summary>
        public void Fix5ValenceVerticesWhenPossible()
        {
            var vertices = this.OrigPoly.GetPolyVertices();
            var edges = new IwTArray<IwPolyEdge>();

            foreach (var vertex in vertices)
            {
                if (vertex.ComputeValence() >= 5)
                {
                    vertex.GetStartingPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        if (edge.IsManifold() && edge.Radial.CWPolyEdge.IsManifold())
                        {
                            // If edge's face is a triangle ending at a valence-4 vertex, the face
                            // across edge.Radial.CWPolyEdge is examined. When that face is a
                            // pentagon with an angle above 135 degrees at otherEdge, it gets a
                            // corner-to-mid-edge split two CCW steps on.
                            if (edge.PolyFace.GetNumberOfPolyEdges() == 3 && edge.EndVertex.ComputeValence() == 4)
                            {
                                var otherEdge = edge.Radial.CWPolyEdge.Radial;
                                if (otherEdge.PolyFace.GetNumberOfPolyEdges() == 5 && otherEdge.CalculatePositiveCCWAngleDeg() > 135d)
                                {
                                    this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(otherEdge, otherEdge.CCWPolyEdge.CCWPolyEdge);
                                }
                            }
                            // Separately, an edge whose end vertex has valence exactly 5 is
                            // removed.
                            if (edge.IsManifold() && edge.EndVertex.ComputeValence() == 5)
                            {
                                this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// At non-lamina valence-3 vertices, looks for an edge with a CCW angle above 150 degrees
        /// in a quad whose next edge borders a pentagon. That next edge is removed, and the face
        /// read afterwards from edge.PolyFace goes to FixSixOrMoreSidedFaces. Example: a quad and a
        /// pentagon sharing one edge make a face of up to 4 + 5 - 2 = 7 edges.
        /// </summary>
        public void FixValence3In4SidedFaces()
        {
            var edges = new IwTArray<IwPolyEdge>();
            foreach (var vertex in this.OrigPoly.GetPolyVertices())
            {
                if (vertex.ComputeValence() == 3 && !vertex.IsLaminaVertex())
                {
                    vertex.GetStartingPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        if (edge.CalculatePositiveCCWAngleDeg() > 150d && edge.PolyFace.GetNumberOfPolyEdges() == 4 &&
                            edge.CCWPolyEdge.IsManifold() && edge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 5)
                        {
                            this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge.CCWPolyEdge, true);
                            this.FixSixOrMoreSidedFaces(edge.PolyFace, out var fixedFace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups a face's edges into four sides, so a face with any number of edges can be handled
        /// like a quad. The four edges with the lowest corner scores start the sides. Each side is
        /// a corner edge followed by CCW edges up to the next corner. Example: six edges with
        /// corners at indices 0, 2, 3 and 5 give sides of 2, 1, 2 and 1 edges. Returns false only
        /// for faces of fewer than four edges.
        /// </summary>
        public bool Find4SidesOfQuad(IwPolyFace face, out IwTArray<IwTArray<IwPolyEdge>> edgesOfSide)
        {
            edgesOfSide = new IwTArray<IwTArray<IwPolyEdge>>();
            var polyEdges = face.GetPolyEdges();
            if (polyEdges.Size < 4) return false;

            var numEdges = polyEdges.Size;
            var normal = face.GetNormal(true);
            var cornerScores = new IwTArray<double>();
            for (var i = 0; i < numEdges; i++)
            {
                var pe = polyEdges[i];
                var angle = pe.CalculatePositiveCCWAngleDeg(normal);
                // A non-lamina valence-3 start vertex has its angle forced to 180, which raises
                // its score so it is less likely to become a corner.
                if (pe.StartVertex.ComputeValence() == 3 && !pe.StartVertex.IsLaminaVertex())
                {
                    angle = 180d;
                }
                // Score is the angle between pe.CCWVector and its CW neighbour's CWVector plus the
                // CCW angle about the face normal; lower scores win.
                var turnAngle = pe.CCWVector.AngleBetweenInDegrees(pe.CWPolyEdge.CWVector);
                cornerScores.Add(turnAngle + angle);
            }

            //the four sharpest corners start the sides
            var cornerEdges = new IwTArray<IwPolyEdge>();
            for (var corner = 0; corner < 4; corner++)
            {
                // Starts above any real score; each pass takes the lowest remaining score, and on
                // a tie the earliest index.
                var lowestScore = 1.7976931348623158e+307;
                var lowestIndex = -1;
                for (var i = 0; i < cornerScores.Size; i++)
                {
                    var pe = polyEdges[i];
                    if (cornerEdges.DoesContainElement(pe)) continue;
                    var score = cornerScores[i];
                    if (score < lowestScore)
                    {
                        lowestScore = score;
                        lowestIndex = i;
                    }
                }
                cornerEdges.Add(polyEdges[lowestIndex]);
            }

            // Corners are put back into loop order, so side k is followed by side k+1 around the
            // face.
            var orderedCorners = new IwTArray<IwPolyEdge>();
            for (var i = 0; i < numEdges; i++)
            {
                var pe = polyEdges[i];
                if (cornerEdges.DoesContainElement(pe))
                {
                    orderedCorners.Add(pe);
                }
            }

            for (var side = 0; side < 4; side++)
            {
                var sideEdges = new IwTArray<IwPolyEdge>();
                var cornerEdge = orderedCorners[side];
                sideEdges.Add(cornerEdge);
                // The walk stops at the next corner edge, so the four sides together hold every
                // edge exactly once.
                for (var pe = cornerEdge.CCWPolyEdge; !cornerEdges.DoesContainElement(pe); pe = pe.CCWPolyEdge)
                {
                    sideEdges.Add(pe);
                }
                edgesOfSide.Add(sideEdges);
            }
            return true;
        }

        /// <summary>
        /// Returns the longest edge of the side; on equal lengths the first one wins, since only a
        /// strictly longer edge replaces it. SyncronizeSides and SyncronizeByDistance split the
        /// edge returned here.
        /// </summary>
        public IwPolyEdge GetLargestEdgeOnSide(IwTArray<IwPolyEdge> sideEdges)
        {
            if (sideEdges.Size == 0)
            {
                return sideEdges[0];
            }
            IwPolyEdge largestEdge = null;
            var largestLength = 0d;
            foreach (var edge in sideEdges)
            {
                var length = edge.Length();
                if (length > largestLength)
                {
                    largestEdge = edge;
                    largestLength = length;
                }
            }
            return largestEdge;
        }

        /// <summary>
        /// Gives two opposite sides the same edge count. It splits the longest edge of the shorter
        /// side at its midpoint once per missing edge and inserts each new piece into that side's
        /// list. Example: sizes 4 and 2 lead to two splits.
        /// </summary>
        public IwStatus SyncronizeSides(IwTArray<IwPolyEdge> side, IwTArray<IwPolyEdge> oppositeSide, bool oneWay)
        {
            if (side.Size == oppositeSide.Size) return IwStatus.OK;

            // Without oneWay, the lists are swapped when needed so the shorter one is split. With
            // oneWay, only oppositeSide is ever split, and nothing happens unless side is the
            // longer.
            if (!oneWay)
            {
                if (side.Size < oppositeSide.Size)
                {
                    var tmp = side;
                    side = oppositeSide;
                    oppositeSide = tmp;
                }
            }
            else if (side.Size <= oppositeSide.Size)
            {
                return IwStatus.OK;
            }

            var numToAdd = side.Size - oppositeSide.Size;
            for (var i = 0; i < numToAdd; i++)
            {
                var edgeToSplit = this.GetLargestEdgeOnSide(oppositeSide);
                // Below ten times OrigPoly.Tolerance the method asserts and returns
                // INSUFFICIENT_DATA. Splits already made stay in the mesh.
                if (edgeToSplit.Length() < this.OrigPoly.Tolerance * 10d)
                {
                    IwAssert.Fails();
                    return IwStatus.INSUFFICIENT_DATA;
                }
                this.SplitPolyEdgeAndUpdateStructures(edgeToSplit, out var newEdge);
                this.AddEdgeIntoSide(oppositeSide, newEdge);
            }
            return IwStatus.OK;
        }

        /// <summary>
        /// Splits a face of six or more edges using its four sides. When no side has more than two
        /// edges, six-edge faces get a single new edge and other faces go to
        /// FillInFiveSidedOrMoreSquareFace. Otherwise the edge counts of one pair of opposite sides
        /// are matched, and rungs are cut between them.
        /// </summary>
        public void FixSixOrMoreSidedFaces(IwPolyFace face, out bool successful)
        {
            successful = false;
            if (this.Find4SidesOfQuad(face, out var edgesOfSides))
            {
                IwTArray<IwPolyEdge> side0 = edgesOfSides[0];
                IwTArray<IwPolyEdge> side1 = edgesOfSides[1];
                IwTArray<IwPolyEdge> side2 = edgesOfSides[2];
                IwTArray<IwPolyEdge> side3 = edgesOfSides[3];

                if (side0.Size <= 2 && side1.Size <= 2 && side2.Size <= 2 && side3.Size <= 2)
                {//All sides only have one at most

                    // With six edges and no side above two, exactly two sides have two edges each.
                    // Those two sides are either adjacent, handled first, or opposite, handled
                    // below.
                    if (face.GetNumberOfPolyEdges() == 6) //Simple case where can add 1 edge and have two 5 sided pieces
                    {
                        IwTArray<IwPolyEdge> sideToPlaceMidPoint = null;
                        IwTArray<IwPolyEdge> oppositeSide = null;
                        // Adjacent pairs are tried in the order 3-0, 0-1, 1-2, 2-3, and the first
                        // match wins.
                        if (side3.Size == 2 && side0.Size == 2)
                        {
                            sideToPlaceMidPoint = side3;
                            oppositeSide = side0;
                        }
                        else if (side0.Size == 2 && side1.Size == 2)
                        {
                            sideToPlaceMidPoint = side0;
                            oppositeSide = side1;
                        }
                        else if (side1.Size == 2 && side2.Size == 2)
                        {
                            sideToPlaceMidPoint = side1;
                            oppositeSide = side2;
                        }
                        else if (side2.Size == 2 && side3.Size == 2)
                        {
                            sideToPlaceMidPoint = side2;
                            oppositeSide = side3;
                        }

                        if (sideToPlaceMidPoint != null)
                        {
                            // The split starts at oppositeSide[1], the second edge of the later
                            // side of the pair, and runs into the edge two CCW steps on.
                            MakeEdgeFromCornerToMidEdgeAndUpdateStructures(oppositeSide[1], oppositeSide[1].CCWPolyEdge.CCWPolyEdge);
                            return;
                        }
                        if (side0.Size == 2 && side2.Size == 2)
                        {
                            sideToPlaceMidPoint = side0;
                            oppositeSide = side2;
                        }
                        if (side1.Size == 2 && side3.Size == 2)
                        {
                            sideToPlaceMidPoint = side1;
                            oppositeSide = side3;
                        }
                        if (sideToPlaceMidPoint != null)
                        {
                            // Two opposite two-edge sides are joined through the inner vertex of
                            // each.
                            face.MakeManifoldEdge(sideToPlaceMidPoint[1], oppositeSide[1], false, out var newEdge, out var newLoop, out var newFace);

                            return;
                        }
                    }
                    //Complex case where Sides are all 1 or less trying to trap config 2 deep
                    this.FillInFiveSidedOrMoreSquareFace(face, out successful);
                    return;
                }

                // The longer of sides 0 and 2 is used unless it has two or fewer edges. In that
                // case the longer of sides 1 and 3 is used. On equal sizes the later side of the
                // pair counts as longer.
                IwTArray<IwPolyEdge> longerSide;
                IwTArray<IwPolyEdge> shorterSide;
                if (side0.Size > side2.Size)
                {
                    longerSide = side0;
                    shorterSide = side2;
                }
                else
                {
                    longerSide = side2;
                    shorterSide = side0;
                }
                if (longerSide == null || longerSide.Size <= 2)
                {
                    if (side1.Size > side3.Size)
                    {
                        longerSide = side1;
                        shorterSide = side3;
                    }
                    else
                    {
                        longerSide = side3;
                        shorterSide = side1;
                    }
                }

                // Before matching, the longer side's last edge is dropped from its list.
                // SyncronizeByDistance then evens the spacing and splits the shorter side up to
                // the reduced count. Example: 4 against 2 edges becomes 3 against 2, so one split.
                if (longerSide.Size != shorterSide.Size)
                {
                    longerSide.RemoveAt(longerSide.Size - 1);
                    if (this.SyncronizeByDistance(longerSide, shorterSide) != IwStatus.OK)
                    {
                        IwAssert.Message("Failed To Fix 6 or more sided");
                        return;
                    }
                }
                var facesCreated = new IwTArray<IwPolyFace>();
                facesCreated.Add(face);

                // Rungs pair the longer side read backwards with the shorter side read forwards,
                // skipping the first edge of each. Example with three edges each: longerSide[2] to
                // shorterSide[1], then longerSide[1] to shorterSide[2].
                for (var i = 0; i < longerSide.Size - 1; i++)
                {
                    IwPolyEdge edgeToSplit1 = longerSide[longerSide.Size - 1 - i];
                    IwPolyEdge edgeToSplit2 = shorterSide[i + 1];

                    // Each rung is made in whatever face edgeToSplit1 belongs to at that moment,
                    // since earlier rungs have already cut the original face.
                    edgeToSplit1.PolyFace.MakeManifoldEdge(edgeToSplit2, edgeToSplit1, false, out var newEdge, out var newLoop, out var newFace);
                    if (newFace != null)
                    {
                        facesCreated.Add(newFace);
                    }
                    successful = true;
                }
            }
            if (!successful)
                IwAssert.Message("Failed To Fix 6 or more sided");
        }

        /// <summary>
        /// Fill used while a trace is extending. It looks for a side consisting only of nextEdge
        /// whose opposite side is also a single edge. Its two flanking sides are then joined by
        /// cuts. If no side matches, or a matched case is not handled, it falls back to the plain
        /// overload.
        /// </summary>
        public void FillInFiveSidedOrMoreSquareFace(IwPolyFace face, IwPolyEdge nextEdge, out bool successOfFill)
        {
            successOfFill = false;
            if (this.Find4SidesOfQuad(face, out var edgesOfSides))
            {
                // Sides 0 to 2 are appended again so i-1, i+1 and i+2 wrap around. i runs from 1
                // to 4, so each of the four sides is tested once as the middle side.
                edgesOfSides.Add(edgesOfSides[0]);
                edgesOfSides.Add(edgesOfSides[1]);
                edgesOfSides.Add(edgesOfSides[2]);
                for (var i = 1; i < edgesOfSides.Size - 2; i++)
                {
                    if (edgesOfSides[i].Size == 1)
                    {
                        if (edgesOfSides[i].FirstElement == nextEdge)
                        {
                            if (edgesOfSides[i + 2].Size == 1)
                            {
                                var side1 = edgesOfSides[i - 1];
                                var side2 = edgesOfSides[i + 1];

                                // Equal flanking sides of two to four edges are joined inner
                                // vertex to inner vertex, pairing side1 forwards with side2
                                // backwards. Example with three edges each: side1[1] to side2[2],
                                // then side1[2] to side2[1] in the face that now holds side1[2].
                                // Equal sides of five or more go to the plain overload.
                                if (side1.Size == side2.Size && side1.Size > 1)
                                {
                                    if (side1.Size == 2)
                                    {
                                        face.MakeManifoldEdge(side1[1], side2[1], false, out var newEdge, out var newLoop, out var newFace);
                                        successOfFill = true;
                                        return;
                                    }
                                    if (side1.Size == 3)
                                    {
                                        face.MakeManifoldEdge(side1[1], side2[2], false, out var newEdge, out var newLoop, out var newFace);
                                        side1[2].PolyFace.MakeManifoldEdge(side1[2], side2[1], false, out newEdge, out newLoop, out newFace);
                                        successOfFill = true;
                                        return;
                                    }
                                    if (side1.Size == 4)
                                    {
                                        face.MakeManifoldEdge(side1[1], side2[3], false, out var newEdge, out var newLoop, out var newFace);
                                        side1[2].PolyFace.MakeManifoldEdge(side1[2], side2[2], false, out newEdge, out newLoop, out newFace);
                                        side1[3].PolyFace.MakeManifoldEdge(side1[3], side2[1], false, out newEdge, out newLoop, out newFace);
                                        successOfFill = true;
                                        return;
                                    }
                                    this.FillInFiveSidedOrMoreSquareFace(face, out successOfFill);
                                    return;
                                }

                                // For unequal flanks, the longer is RemainingSide and the shorter
                                // is shortSide.
                                var RemainingSide = side1;
                                var shortSide = side2;
                                if (RemainingSide.Size < shortSide.Size)
                                {
                                    var tmp = RemainingSide;
                                    RemainingSide = shortSide;
                                    shortSide = tmp;
                                }
                                // A longer flank of exactly two edges returns false, with no
                                // fallback fill.
                                if (RemainingSide.Size == 2)
                                {
                                    successOfFill = false;
                                    return;
                                }
                                if (RemainingSide.Size == 3 && shortSide.Size == 1)
                                {
                                    // A longer flank of three or four edges against a single-edge
                                    // flank gets one corner-to-mid-edge split. It starts at index
                                    // 1 or 2 of the longer flank and ends at the middle of the
                                    // short flank. Other combinations keep scanning the remaining
                                    // sides.
                                    this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(RemainingSide[1], shortSide.FirstElement);
                                    successOfFill = true;
                                    return;
                                }
                                if (RemainingSide.Size == 4 && shortSide.Size == 1)
                                {
                                    this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(RemainingSide[2], shortSide.FirstElement);
                                    successOfFill = true;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no side matched or no matched case returned.
            this.FillInFiveSidedOrMoreSquareFace(face, out successOfFill);
        }

        /// <summary>
        /// Fills a face by cutting it into a grid between its four sides. First, each pair of
        /// opposite sides is given equal edge counts, and any failure there returns false. The
        /// pairs are then swapped if needed so that sides 0 and 2 are the longer pair. Each inner
        /// vertex of side0 is joined across to side2 in reverse order, and each cut is split so it
        /// gets side1.Size - 1 new vertices. Example: sides of 3, 2, 3 and 2 edges give two cuts,
        /// each split once.
        /// </summary>
        public void FillInFiveSidedOrMoreSquareFace(IwPolyFace face, out bool successOfFill)
        {
            successOfFill = false;
            if (this.Find4SidesOfQuad(face, out var edgesOfSides))
            {
                IwTArray<IwPolyEdge> side0 = edgesOfSides[0];
                IwTArray<IwPolyEdge> side1 = edgesOfSides[1];
                IwTArray<IwPolyEdge> side2 = edgesOfSides[2];
                IwTArray<IwPolyEdge> side3 = edgesOfSides[3];

                // Syncing adds vertices to the shorter side of each pair, so after both calls
                // sides 0 and 2 match, and sides 1 and 3 match.
                if (this.SyncronizeSides(side0, side2, false) != IwStatus.OK)
                {
                    successOfFill = false;
                    return;
                }

                if (this.SyncronizeSides(side1, side3, false) != IwStatus.OK)
                {
                    successOfFill = false;
                    return;
                }

                if (side0.Size < side1.Size)
                {
                    var tmp = side0;
                    side0 = side1;
                    side1 = tmp;
                    var tmp1 = side2;
                    side2 = side3;
                    side3 = tmp1;
                }

                var imidedSides = new IwTArray<IwPolyEdge>();
                var facesCreated = new IwTArray<IwPolyFace>();
                for (var i = 0; i < side0.Size - 1; i++)
                {
                    // side2 is read backwards against side0 forwards, skipping each side's first
                    // edge, because opposite sides run in opposite directions around the face.
                    IwPolyEdge edgeToSplit1 = side2[side0.Size - 1 - i];
                    IwPolyEdge edgeToSplit2 = side0[i + 1];
                    edgeToSplit1.PolyFace.MakeManifoldEdge(edgeToSplit2, edgeToSplit1, false, out var newEdge, out var newLoop, out var newFace);

                    var val1 = newEdge.StartVertex.ComputeValence();
                    var val2 = newEdge.EndVertex.ComputeValence();

                    facesCreated.Add(newFace);
                    // Splitting each cut gives the strips between cuts vertices that match the
                    // edges along side1.
                    this.SplitEdge(newEdge, side1.Size - 1);
                }

                // When side1 has more than one edge, every face created, plus the original, is
                // filled again. Any leftover face of more than four edges in the grid is handled
                // by the same method recursively.
                if (side1.Size > 1)
                {
                    facesCreated.Add(face);
                    foreach (var item in facesCreated)
                    {
                        this.FillInFiveSidedOrMoreSquareFace(item, out var success);
                    }
                }

                successOfFill = true;
                return;
            }
            // Only a face of fewer than four edges reaches this point.
            IwAssert.Message("Possible Issue");
            successOfFill = false;
        }


        /// <summary>
        /// Calls SplitPolyEdgeAndUpdateStructures on edge once per requested split. Each call
        /// splits edge at its own midpoint as it stands at that moment.
        /// </summary>
        public void SplitEdge(IwPolyEdge edge, int numSplits)
        {
            var verts = new IwTArray<IwVector3d>();
            for (var i = 0; i < numSplits; i++)
            {
                var ratio = 1 - ((i + 1) / (double)(numSplits + 1));
                var pt = edge.Evaluate(ratio);
                verts.Add(pt);
            }

            foreach (var vert in verts)
            {
                this.SplitPolyEdgeAndUpdateStructures(edge, out var _);
            }
        }

        /// <summary>
        /// Splits the edge at parameter 0.5 with MakeVertexSplitPolyEdge. If a branch owns the
        /// original edge, the new piece is passed to it through UpdateTreeStructuresAfterSplitEdge.
        /// </summary>
        public void SplitPolyEdgeAndUpdateStructures(IwPolyEdge edgeToSplit, out IwPolyEdge newEdge)
        {
            var pt = edgeToSplit.Evaluate(0.5);
            edgeToSplit.PolyBrep.MakeVertexSplitPolyEdge(edgeToSplit, pt, out var newEdge1, out var poly);
            newEdge = newEdge1;
            this.UpdateTreeStructuresAfterSplitEdge(edgeToSplit, newEdge1);
        }

        /// <summary>
        /// An edge that no branch owns needs nothing. For an owned edge, AddEdgeAfterSplit is
        /// called on its branch with the new piece and the original.
        /// </summary>
        public void UpdateTreeStructuresAfterSplitEdge(IwPolyEdge originalEdge, IwPolyEdge splitEdge)
        {
            if (this.EdgeToBranchMap.ContainsKey(originalEdge))
            {
                var branchForEdge = this.EdgeToBranchMap[originalEdge];
                branchForEdge.AddEdgeAfterSplit(splitEdge, originalEdge);
            }
        }

        /// <summary>
        /// Makes an edge from the corner at cornerEdge to a new vertex on edgeToSplit, using the
        /// face of cornerEdge's CW neighbour. The split of edgeToSplit is then reported to any
        /// branch that owns it.
        /// </summary>
        public void MakeEdgeFromCornerToMidEdgeAndUpdateStructures(IwPolyEdge cornerEdge, IwPolyEdge edgeToSplit)
        {
            cornerEdge.CWPolyEdge.PolyFace.MakeEdgeFromCornerToMidEdge(cornerEdge, edgeToSplit, false, out var newVertex,
                out var newEdge, out var newEdgePointingAt, out var newLoop, out var newFace);
            this.UpdateTreeStructuresAfterSplitEdge(edgeToSplit, newEdge);
        }

        /// <summary>
        /// Moves the inner vertices of a side onto evenly spaced points along the straight line
        /// from the side's first start point to its last end point. The two end vertices stay where
        /// they are. Example: a side of four edges gets ratios 0.25, 0.5 and 0.75.
        /// </summary>
        public void EqualizeDistances(IwTArray<IwPolyEdge> edgesOfSide)
        {
            var dist = edgesOfSide.LastElement.EndPoint - edgesOfSide.FirstElement.StartPoint;

            for (var i = 0; i < edgesOfSide.Size - 1; i++)
            {
                var ratio = (i + 1) / (double)(edgesOfSide.Size);
                var vert = edgesOfSide[i];
                vert.EndVertex.Point = edgesOfSide.FirstElement.StartPoint + (ratio * dist);
            }
        }

        /// <summary>
        /// Evens the spacing on maxEdges, splits the longest edge of minEdges until the counts
        /// match, then evens minEdges. If minEdges is already at least as long, nothing is split
        /// but both sides are still evened.
        /// </summary>
        public IwStatus SyncronizeByDistance(IwTArray<IwPolyEdge> maxEdges, IwTArray<IwPolyEdge> minEdges)
        {
            EqualizeDistances(maxEdges);
            var numToAdd = maxEdges.Size - minEdges.Size;
            for (var i = 0; i < numToAdd; i++)
            {
                IwPolyEdge edgeToSplit1 = GetLargestEdgeOnSide(minEdges);
                // Fails at 1000 times OrigPoly.Tolerance, a larger limit than the 10 times used by
                // SyncronizeSides. Vertices already moved and splits already made stay as they
                // are.
                if (edgeToSplit1.Length() < OrigPoly.Tolerance * 1000d)
                {
                    return IwStatus.INSUFFICIENT_DATA;
                }
                this.SplitPolyEdgeAndUpdateStructures(edgeToSplit1, out var newEdge7);
                this.AddEdgeIntoSide(minEdges, newEdge7);
            }
            EqualizeDistances(minEdges);
            return IwStatus.OK;
        }

        /// <summary>
        /// Inserts edge just ahead of the first entry whose CWPolyEdge is edge; if no entry
        /// matches, edge is appended at the end.
        /// </summary>
        public void AddEdgeIntoSide(IwTArray<IwPolyEdge> side, IwPolyEdge edge)
        {
            for (var i = 0; i < side.Size; i++)
            {
                if (side[i].CWPolyEdge == edge)
                {
                    side.InsertAt(i, edge);
                    return;
                }
            }

            side.Add(edge);
        }



        /// <summary>
        /// Cleanup run before tracing, in a fixed order: each step works on the faces and valences
        /// left by the one before. Triangle-and-pentagon pairs at high-valence vertices go first,
        /// and triangle merging runs twice. RemoveValence2Vertices runs on both sides of
        /// FixSixSidedFaces. Everything ends with smoothing every vertex against Mesh.
        /// </summary>
        public void PrepareQuadMeshForTracing()
        {
            this.FixValence5WithTwoTrianglesAnd5Sided();
            this.ChangeTrianglesIntoValence3();
            this.ChangeTrianglesIntoValence3();
            this.Change5x3ToTwo5Sided();
            FlattenTVertexEdges(this.OrigPoly);
            this.Fix5ValenceVerticesWhenPossible();
            this.FixValence3In4SidedFaces();
            this.RemoveValence2Vertices();
            this.FixSixSidedFaces();
            this.RemoveValence2Vertices();
            this.FixVerticesWithTriangleAnd5Sided();
            this.SmoothVerticesOnMesh(this.OrigPoly.GetPolyVertices());
        }




        /// <summary>
        /// Valence-2 vertices are collected first and removed afterwards, so the vertex list is not
        /// changed while it is being walked.
        /// </summary>
        public void RemoveValence2Vertices()
        {
            var vertices = this.OrigPoly.GetPolyVertices();
            var valence2 = new IwTArray<IwPolyVertex>();
            foreach (var vertex in vertices)
            {
                if (vertex.ComputeValence() == 2)
                {
                    valence2.Add(vertex);
                }
            }

            foreach (var vertex in valence2)
            {
                this.OrigPoly.RemoveValence2Vertex(vertex);
            }
        }

        /// <summary>
        /// Finds vertices touched by both a triangle and a face of five or more edges where every
        /// surrounding face normal is within 30 degrees of their average. The last triangle seen at
        /// such a vertex is recorded. Every edge that starts at a vertex of a recorded triangle is
        /// then removed, each radial pair once. Valence-2 vertices are cleared at the end.
        /// </summary>
        public void FixVerticesWithTriangleAnd5Sided()
        {
            var facesAroundVertex = new IwTArray<IwPolyFace>();
            var vertices = this.OrigPoly.GetPolyVertices();
            var facesToFix = new IwTArray<IwPolyFace>();
            foreach (var vertex in vertices)
            {
                vertex.GetPolyFaces(facesAroundVertex);
                var hasThree = false;
                var hasFiveOrMore = false;
                var averageNormal = IwVector3d.Zero;
                IwPolyFace triangleFace = null;
                foreach (var face in facesAroundVertex)
                {
                    averageNormal += face.GetNormal(true);
                    var numEdges = face.GetNumberOfPolyEdges();
                    if (numEdges == 3)
                    {
                        hasThree = true;
                        triangleFace = face;
                    }

                    if (numEdges > 4) hasFiveOrMore = true;
                }
                // The normals are summed and then unitized, so the comparison below is against
                // their mean direction.
                averageNormal.Unitize();
                if (hasThree && hasFiveOrMore)
                {
                    var allNormalsMatch = true;
                    foreach (var face in facesAroundVertex)
                    {
                        var faceNormal = face.GetNormal(false);
                        if (faceNormal.AngleBetweenInDegrees(averageNormal) > 30)
                        {
                            allNormalsMatch = false;
                        }
                    }

                    if (allNormalsMatch)
                    {
                        facesToFix.Add(triangleFace);
                    }
                }
            }

            var edges = new IwTArray<IwPolyEdge>();
            var edges2 = new IwTArray<IwPolyEdge>();
            foreach (var item in facesToFix)
            {
                foreach (var vert1 in item.GetPolyVertices())
                {
                    vert1.GetStartingPolyEdges(edges2);
                    foreach (var edge in edges2)
                    {
                        // An edge is listed once, and it is skipped when its radial is already
                        // listed, so each shared edge is removed only once.
                        if (!edges.DoesContainElement(edge))
                        {
                            if (edge.IsManifold() && edges.DoesContainElement(edge.Radial))
                            {
                                continue;
                            }
                            edges.Add(edge);
                        }
                    }
                }
            }

            IwPolyFace newFace = null;

            foreach (var edge in edges)
            {
                // The overload is called with the direction (1, 1, 1) and null as given; newFace
                // is overwritten on every call and not read.
                this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true, new IwVector3d(1, 1, 1), null, out newFace);
            }

            this.RemoveValence2Vertices();
        }

        /// <summary>
        /// Splits leftover triangles and pentagons. Quads, faces above five edges, pentagons whose
        /// T-vertex edge passes IsTVertexEdge(50) and any face with a lamina edge are left alone. A
        /// pentagon gets one corner-to-mid-edge split. Other faces either lose an edge when they
        /// are thin or are split around a new vertex.
        /// </summary>
        public void SplitTrianglesAnd5Sided()
        {
            var origPolyFaces = this.OrigPoly.GetPolyFaces();


            foreach (var face in origPolyFaces)
            {
                if (face.GetNumberOfPolyEdges() == 4 || face.GetNumberOfPolyEdges() > 5) continue;
                if (face.GetNumberOfPolyEdges() == 5)
                {
                    var tVertEdge = face.FindTVertexEdgeOfFace();
                    if (tVertEdge != null)
                    {
                        if (tVertEdge.IsTVertexEdge(50))
                        {
                            continue;
                        }
                    }
                }
                var origPolyEdges = face.GetPolyEdges();
                var hasLamina = false;
                foreach (var edge in origPolyEdges)
                {
                    if (edge.IsLamina())
                    {
                        hasLamina = true;
                        break;
                    }
                }

                if (!hasLamina)
                {
                    if (origPolyEdges.Size == 5)
                    {
                        // Neighbouring faces of five or more edges are filled first, together with
                        // this face, and the edge list is fetched again because the fill may have
                        // changed this face.
                        var facesToFill = new IwTArray<IwPolyFace>();
                        foreach (var edge in origPolyEdges)
                        {
                            if (edge.IsManifold() && edge.Radial.PolyFace.GetNumberOfPolyEdges() >= 5)
                            {
                                facesToFill.Add(edge.Radial.PolyFace);
                            }
                        }
                        if (facesToFill.Size > 0)
                        {
                            facesToFill.Add(face);
                            foreach (var fillB in facesToFill)
                            {
                                this.FillInFiveSidedOrMoreSquareFace(fillB, out var filled);
                            }
                            face.GetPolyEdges(origPolyEdges);
                        }
                    }
                    if (origPolyEdges.Size == 5)
                    {
                        // The split starts at the last edge whose start vertex has valence above
                        // 4. If there is none, it starts at the edge with the largest sum of
                        // face-difference radial angles for itself and its CW neighbour. It then
                        // runs into the edge two CCW steps on.
                        var best = 0d;
                        var bestIndex = 0;
                        IwPolyEdge validStart = null;
                        for (var i = 0; i < origPolyEdges.Size; i++)
                        {
                            var pe = origPolyEdges[i];
                            if (pe.StartVertex.ComputeValence() > 4)
                            {
                                validStart = pe;
                            }

                            var val = pe.CalculateFaceDifferenceRadialAngleInDegrees() + pe.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
                            if (val > best)
                            {
                                best = val;
                                bestIndex = i;
                            }
                        }

                        IwPolyEdge firstEdgeToTest;
                        if (validStart != null)
                        {
                            firstEdgeToTest = validStart;
                        }
                        else
                        {
                            firstEdgeToTest = origPolyEdges[bestIndex];
                        }

                        var ccwOfCW = firstEdgeToTest.CCWPolyEdge.CCWPolyEdge;
                        
                        this.MakeEdgeFromCornerToMidEdgeAndUpdateStructures(firstEdgeToTest, ccwOfCW);
                    }
                    else
                    {
                        // Faces reaching this branch do not have five edges. For them the smallest
                        // CCW angle, its edge and the sum of the edge midpoints are found.
                        var avgPt = IwVector3d.Zero;
                        var edgeMin = double.MaxValue;
                        IwPolyEdge minEdge = null;
                        foreach (var pe in origPolyEdges)
                        {
                            avgPt += pe.Evaluate(0.5);
                            var angleCalcd = pe.CalculatePositiveCCWAngleDeg();
                            if (angleCalcd < edgeMin)
                            {
                                edgeMin = angleCalcd;
                                minEdge = pe;
                            }
                        }

                        // A corner under 45 degrees at a valence-4 vertex, where it and the
                        // neighbouring angles ae1 and ae2 add up to more than 200, leads to an
                        // edge removal instead. The CW neighbour is removed if it is longer than
                        // minEdge, otherwise minEdge. Example: 30 + 90 + 90 = 210 removes an edge,
                        // while 30 + 80 + 80 = 190 splits the face.
                        if (edgeMin < 45)
                        {
                            if (minEdge.StartVertex.ComputeValence() == 4)
                            {
                                var ae1 = minEdge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                                var ae2 = minEdge.CWPolyEdge.Radial.CalculatePositiveCCWAngleDeg();
                                if (ae1 + ae2 + edgeMin > 200)
                                {
                                    var minLength = minEdge.Length();
                                    if (minEdge.CWPolyEdge.Length() > minLength)
                                    {
                                        if (this.EdgeToBranchMap.ContainsKey(minEdge.CWPolyEdge))
                                        {
                                            IwAssert.Throw(IwThrowExceptions.IW_SYSTEMERROR);
                                        }
                                        this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(minEdge.CWPolyEdge, true);
                                        continue;
                                    }
                                    if (this.EdgeToBranchMap.ContainsKey(minEdge))
                                    {
                                        IwAssert.Throw(IwThrowExceptions.IW_SYSTEMERROR);
                                    }
                                    this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(minEdge, true);
                                    continue;
                                }
                            }
                        }

                        // Otherwise every edge is split at its midpoint and each new vertex is
                        // frozen. The first split adds a vertex at avgPt inside the face and
                        // connects it. Each later split makes an edge from its new piece to
                        // pe.CWPolyEdge.CWPolyEdge. Example: a triangle's three midpoints average
                        // to its centroid.
                        avgPt /= origPolyEdges.Size;
                        var splitEdge = 0;
                        foreach (var pe in origPolyEdges)
                        {
                            var pt = pe.Evaluate(0.5);
                            splitEdge += 1;
                            this.SplitPolyEdgeAndUpdateStructures(pe, out var newEdge1);
                            newEdge1.StartVertex.IsFrozen = true;
                            if (splitEdge == 1)
                            {
                                pe.PolyFace.MakeSingleVertexLoop(avgPt, pe.Tolerance, out var newVertex45, out var newEdge2, out var newLoop2);
                                pe.PolyFace.MakeEdgeToSingleVertexLoop(newEdge1, newVertex45, out var newEdge3);
                                continue;
                            }
                            if (splitEdge > 1)
                            {
                                pe.PolyFace.MakeManifoldEdge(newEdge1, pe.CWPolyEdge.CWPolyEdge, false, out var n556, out var nl556, out var q);
                                continue;
                            }
                        }
                    }
                }
            }

        }



        /// <summary>
        /// For each pentagon with a T-vertex edge whose CCW angle is 30 degrees or more away from
        /// 180, moves that edge's start vertex. It goes to the midpoint between tVertEdge.EndPoint
        /// and its CW neighbour's StartPoint. Example: an angle of 160 is left alone, since it is
        /// 20 from 180, while 130 is moved.
        /// </summary>
        public void FlattenTVertexEdges(IwPolyBrep poly)
        {

            var allPolyFaces = poly.GetPolyFaces();
            foreach (var polyFace in allPolyFaces)
            {
                if (polyFace.GetNumberOfPolyEdges() == 5)
                {
                    var tVertEdge = polyFace.FindTVertexEdgeOfFace();
                    if (tVertEdge != null)
                    {
                        var abCalc = tVertEdge.CalculatePositiveCCWAngleDeg();
                        if (Math.Abs(180d - abCalc) < 30d)
                            continue;

                        var polyEdges = polyFace.GetPolyEdges();
                        if (tVertEdge != null)
                        {
                            var midPoint = (tVertEdge.EndPoint + tVertEdge.CWPolyEdge.StartPoint) / 2;
                            tVertEdge.StartVertex.Point = midPoint;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reduces triangles in four passes. First, an edge shared by two triangles is removed when
        /// both of its ends have valence above 3. Second, each remaining triangle without a lamina
        /// edge loses an edge. Third, some edges between two valence-3 vertices are squeezed and
        /// valence-2 vertices and duplicate faces are cleaned up. Fourth, each triangle beside a
        /// pentagon loses the shared edge, and the merged face is filled.
        /// </summary>
        public void ChangeTrianglesIntoValence3()
        {
            var polyEdges = this.OrigPoly.GetPolyEdges();
            var edgesOfTrianglesToFlip = new  HashSet<IwPolyEdge>();
            foreach (var edge in polyEdges)
            {
                // Edges are collected first and removed afterwards. The Contains checks keep both
                // halves of one shared edge from being queued.
                if (!edgesOfTrianglesToFlip.Contains(edge) && edge.IsManifold() && edge.PolyFace?.GetNumberOfPolyEdges() == 3)
                {
                    var otherEdge = edge.Radial;
                    if (otherEdge.PolyFace != null && otherEdge.PolyFace.GetNumberOfPolyEdges() == 3 && !edgesOfTrianglesToFlip.Contains(otherEdge))
                    {
                        if (edge.StartVertex.ComputeValence() > 3 && edge.EndVertex.ComputeValence() > 3)
                        {
                            edgesOfTrianglesToFlip.Add(edge);
                        }

                    }
                }
            }

            foreach (var item in edgesOfTrianglesToFlip)
            {
                this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(item, true);
            }

            foreach (var poly in this.OrigPoly.GetPolyFaces())
            {
                // Faces disposed by the removals above are skipped.
                if (poly.IsDisposed) continue;
                if (poly.GetNumberOfPolyEdges() == 3)
                {
                    var polyEdges5x3 = poly.GetPolyEdges();
                    var hasLamina = false;
                    IwPolyEdge edgeToMake = null;
                    var lowestAngle = double.MaxValue;
                    var angleOfThatEdge = 0d;
                    foreach (var edge in polyEdges5x3)
                    {

                        if (edge.IsLamina())
                        {
                            hasLamina = true;
                            break;
                        }
                        // angleCalcd and angleCalcd2 each add two CCW angles taken around the
                        // edge; max keeps the smaller sum and max2 the larger. The edge with the
                        // smallest max is chosen, and if its max2 exceeds 135 degrees that edge is
                        // removed. Example: sums of 100 and 150 give max 100 and max2 150.
                        var angleCalcd = edge.CalculatePositiveCCWAngleDeg() + edge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                        var angleCalcd2 = edge.Radial.CalculatePositiveCCWAngleDeg() + edge.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                        var max = Math.Min(angleCalcd, angleCalcd2);
                        var max2 = Math.Max(angleCalcd, angleCalcd2);
                        if (max < lowestAngle)
                        {
                            edgeToMake = edge;
                            lowestAngle = max;
                            angleOfThatEdge = max2;
                        }
                    }
                    if (!hasLamina)
                    {
                        if (angleOfThatEdge > 135d)
                        {
                            this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edgeToMake, true);
                        }
                        else
                        {
                            // Otherwise, for each edge bordering a face of more than four edges,
                            // the edge's CW neighbour is removed.
                            foreach (var edge in polyEdges5x3)
                            {
                                if(edge.IsManifold() && edge.Radial.PolyFace.GetNumberOfPolyEdges() > 4)
                                {
                                    // A neighbour face that has a T-vertex edge is left alone.
                                    if (edge.Radial.PolyFace.FindTVertexEdgeOfFace() != null)
                                        continue;

                                    this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge.CWPolyEdge, true);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var edge in this.OrigPoly.GetPolyEdges())
            {
                // Squeezes a manifold edge joining two valence-3 vertices when both of its faces
                // have more than four edges and the faces across its CW and CCW neighbours are
                // quads.
                if (edge.IsManifold() && edge.StartVertex.ComputeValence() == 3 && edge.EndVertex.ComputeValence() == 3  && 
                    edge.PolyFace.GetNumberOfPolyEdges() > 4 && edge.Radial.PolyFace.GetNumberOfPolyEdges() > 4 &&
                    edge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4 &&
                    edge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 4)
                {
                    this.OrigPoly.SqueezeEdge(edge, edge.StartVertex, true, true);
                }
            }
            this.OrigPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();

            // The fourth pass collects triangle edges that border a pentagon before changing
            // anything.
            var edgesToFixIJunctions = this.OrigPoly.GetPolyEdges();

            var pairsOfEdges = new IwTArray<IwPolyEdge>();
            foreach (var edge in edgesToFixIJunctions)
            {
                if (edge.PolyFace != null && edge.PolyFace.GetNumberOfPolyEdges() == 3)
                {
                    if (edge.Radial != null && edge.Radial.PolyFace != null && edge.Radial.PolyFace.GetNumberOfPolyEdges() == 5)
                    {
                        pairsOfEdges.Add(edge);
                    }
                }
            }
            foreach (var item in pairsOfEdges)
            {
                // The CCW edge is read before the removal, so an edge of the merged face is at
                // hand for the fill that follows.
                var edgeAskEdgeNowToSplit = item.CCWPolyEdge;
                this.OrigPoly.RemoveEdgeBetweenCoplanarFaces(item, true);
                bool fc;
                this.FillInFiveSidedOrMoreSquareFace(edgeAskEdgeNowToSplit.PolyFace, out fc);
            }
        }



    }
}
