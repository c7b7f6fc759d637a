/*
 * Turns a polygon solid into a quad layout by growing chains of edges ("branches") out of
 * irregular vertices, meaning vertices whose valence is not 4, and splitting any face with more
 * than four sides that a chain reaches. PrepareQuadMeshForTracing cleans the polygon first: it
 * removes triangles, valence-5 and valence-2 vertices, bent T-vertex corners and faces with six or
 * more sides, then smooths the vertices onto the reference mesh.
 * EdgeDetectionByValenceTracePrecise seeds one tree per irregular vertex and grows every live
 * branch by one edge per round through TraceOneLevel and CanGetCCWTrace until nothing grows.
 * Trees, EdgeToBranchMap and UsedVertices are shared by all passes. Every edge split goes through
 * the *AndUpdateStructures helpers so that a branch keeps both pieces of a split edge.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

internal class IwQuadWrapTracerExec : IwAObject
{
    internal IwBrep? ResultingBrep { get; set; }
    /// <summary>
    /// The polygon solid that every pass edits in place, adding, removing, splitting and moving its
    /// edges and vertices.
    /// </summary>
    internal IwPolyBrep? OrigPoly { get; set; }
    /// <summary>
    /// Reference surface handed to SmoothSubDVertices whenever vertices are smoothed.
    /// </summary>
    internal IwMesh? Mesh { get; set; }
    /// <summary>
    /// Emptied, with each tree and branch disposed, when EdgeDetectionByValenceTracePrecise runs
    /// with resetTrees set.
    /// </summary>
    internal IwTArray<TracingTree> Trees { get; set; } = [];
    /// <summary>
    /// Looked up per half-edge to learn whether an edge already lies on a branch, and on which one.
    /// An edge and its Radial are separate keys, so callers test each side they care about.
    /// </summary>
    internal Dictionary<IwPolyEdge, TracingBranch> EdgeToBranchMap { get; set; } = [];
    /// <summary>
    /// End vertices where a branch stopped growing. The seeding loop skips them as origins and
    /// CanGetCCWTrace refuses a step whose start vertex is in the set. The set is cleared only on a
    /// tree reset.
    /// </summary>
    internal HashSet<IwPolyVertex> UsedVertices { get; set; } = [];

    internal IwQuadWrapTracerExec(IwPolyBrep origPoly, IwMesh mesh)
    {
        OrigPoly = origPoly;
        Mesh = mesh;
    }

    /// <summary>
    /// Debug view. Mode 1 colours each tree by its origin type and then redraws the last edge of
    /// every non-empty branch in cyan so that branch tips stand out. Any other mode shows only the
    /// polygon.
    /// </summary>
    internal void Draw(int mode = 1)
    {
        Gfx.Erase();
        OrigPoly.DrawAndShow();

        if (mode == 1)
        {
            foreach (var tree in Trees)
            {
                if (tree.OriginType == TracingOriginType.Valence5Vertex)
                    Gfx.Red();
                else if (tree.OriginType == TracingOriginType.Valence3Vertex)
                    Gfx.Yellow();
                else
                    Gfx.Green();

                foreach (var branch in tree.Branches)
                    foreach (var edge in branch.Edges)
                        edge.Draw();
            }

            Gfx.Cyan();
            foreach (var tree in Trees)
                foreach (var branch in tree.Branches)
                    if (branch.Edges.Size > 0)
                        branch.Edges.LastElement.Draw();
        }

        Gfx.Show(false);
    }

    /// <summary>
    /// Labels why each branch stopped, judged at the end vertex of its last edge. A lamina vertex
    /// or a vertex of valence other than 4 ends it. Otherwise another branch ahead on the straight
    /// continuation gives an I-junction, and one on either side edge gives a T-junction. If none of
    /// these apply, the assertion fires.
    /// </summary>
    internal void FindBranchEndConditions()
    {
        _ = new IwTArray<IwPolyEdge>();

        foreach (var tree in Trees)
        {
            foreach (var branch in tree.Branches)
            {
                // Each branch gets its first edge as soon as it is created during seeding, so
                // LastElement has an edge to return here.
                var edge = branch.Edges.LastElement;
                _ = edge.Radial; 
                var cornerVertex = edge.EndVertex;

                if (cornerVertex.IsLaminaVertex())
                {
                    branch.EndCondition = BranchEndCondition.LaminaVertex;
                    continue;
                }

                if (cornerVertex.ComputeValence() != 4)
                {
                    branch.EndCondition = BranchEndCondition.ValenceVertex;
                    continue;
                }

                // At a valence-4 vertex, stepping to the next edge of the face, across its Radial
                // and on to the next edge again gives the edge straight ahead, the same step that
                // GetCCWConnector takes.
                var ccwEdge = edge.CCWPolyEdge.Radial.CCWPolyEdge;

                if (EdgeToBranchMap.ContainsKey(ccwEdge))
                {
                    branch.EndCondition = BranchEndCondition.IJunction;
                    continue;
                }

                if (EdgeToBranchMap.ContainsKey(edge.CCWPolyEdge) || EdgeToBranchMap.ContainsKey(edge.Radial.CWPolyEdge))
                {
                    branch.EndCondition = BranchEndCondition.TJunction;
                    continue;
                }

                IwAssert.Fails();
            }
        }
    }

    /// <summary>
    /// Repeats until a pass moves nothing. Each pass retraces from scratch, classifies the branch
    /// ends, and picks valence-3 branches whose first or second vertex touches the start of another
    /// branch of three or more edges. For each branch picked it cuts new edges beside the branch's
    /// first edge, removes that edge, and slides the freed vertex a short way along the branch. A
    /// final retrace leaves Trees matching the edited polygon.
    /// </summary>
    internal void AlignNonValence4Vertices()
    {
        bool movedEdge;

        do
        {
            // The retrace resets Trees and the map, so the branches this pass reads reflect any
            // moves made by the previous pass.
            EdgeDetectionByValenceTracePrecise(true, null);
            var movingBranches = new HashSet<TracingBranch>();
            var startEdges = new IwTArray<IwPolyEdge>();
            // Origins already paired in this pass, both the moving branch's own start and the
            // other branch's start, so no origin takes part in two moves in one pass.
            var usedVertices = new HashSet<IwPolyVertex>();

            FindBranchEndConditions();

            foreach (var tree in Trees)
            {
                if (tree.OriginType != TracingOriginType.Valence3Vertex)
                    continue;

                foreach (var branch in tree.Branches)
                {
                    if (!tree.CanMoveDownBranch(branch))
                        continue;

                    var edge = branch.Edges.FirstElement;
                    var vertex = edge.EndVertex;

                    if (vertex.ComputeValence() != 4)
                        continue;

                    // startEdges is reused throughout, and each GetStartingPolyEdges call refills
                    // it with the half-edges leaving the given vertex.
                    vertex.GetStartingPolyEdges(startEdges);
                    bool foundBranch = false;

                    foreach (var startEdge in startEdges)
                    {
                        if (!EdgeToBranchMap.ContainsKey(startEdge))
                            continue;

                        var testBranch = EdgeToBranchMap[startEdge];
                        // A candidate must be a different branch with at least three edges that is
                        // not itself marked to move. This keeps two branches from moving toward
                        // each other in the same pass.
                        if (testBranch == branch || testBranch.Edges.Size < 3 || movingBranches.Contains(testBranch))
                            continue;

                        var otherVertex = testBranch.Edges.FirstElement.StartVertex;
                        if (usedVertices.Contains(otherVertex))
                            continue;

                        movingBranches.Add(branch);
                        usedVertices.Add(edge.StartVertex);
                        usedVertices.Add(otherVertex);
                        foundBranch = true;
                        break;
                    }

                    // A match at the first vertex ends the scan of this tree's branches. A match
                    // at the second vertex below does not set foundBranch, so the scan of the tree
                    // goes on after it.
                    if (foundBranch)
                        break;

                    if (branch.Edges.Size <= 1)
                        continue;

                    var secondEdge = branch.Edges[1];
                    var secondVertex = secondEdge.EndVertex;

                    if (secondVertex.ComputeValence() != 4)
                        continue;

                    secondVertex.GetStartingPolyEdges(startEdges);

                    foreach (var startEdge in startEdges)
                    {
                        if (!EdgeToBranchMap.ContainsKey(startEdge))
                            continue;

                        var testBranch = EdgeToBranchMap[startEdge];
                        if (testBranch == branch || testBranch.Edges.Size < 3 || movingBranches.Contains(testBranch))
                            continue;

                        var otherVertex = testBranch.Edges.FirstElement.StartVertex;
                        if (usedVertices.Contains(otherVertex))
                            continue;

                        movingBranches.Add(branch);
                        usedVertices.Add(edge.StartVertex);
                        usedVertices.Add(otherVertex);
                        break;
                    }
                }
            }

            // Stays false when no picked branch passes the checks below, and that ends the outer
            // loop.
            movedEdge = false;

            foreach (var b in movingBranches)
            {
                if (b.Edges.Size < 2)
                    continue;

                var edge0 = b.Edges.FirstElement;
                // Faces around the branch origin that have more than four sides are split into
                // quads before any edge there is removed.
                edge0.StartVertex.GetStartingPolyEdges(startEdges);

                var vert0 = edge0.EndVertex;

                if (edge0.EndVertex.ComputeValence() != 4)
                    continue;

                var edge1 = b.Edges[1];

                foreach (var se in startEdges)
                {
                    if (se.PolyFace.GetNumberOfPolyEdges() <= 4)
                        continue;

                    FillInFiveSidedOrMoreSquareFace(se.PolyFace, out _);
                }

                movedEdge = true;

                // Adds one cut on each side of edge0, one in each of its two faces, so that
                // removing edge0 next leaves quad-shaped faces rather than a bare merge.
                var edgeCornerCCW = edge0.CCWPolyEdge;
                MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edge0, edgeCornerCCW);

                var edgeCornerCW = edge0.Radial.CWPolyEdge;
                MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edge0.Radial.CCWPolyEdge, edgeCornerCW);

                // The branch drops edge0 before the polygon deletes it, so the branch never refers
                // to a removed edge.
                b.Edges.RemoveAt(0);

                OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge0, true, null);

                vert0.GetStartingPolyEdges(startEdges);

                foreach (var se in startEdges)
                {
                    if (se.PolyFace.GetNumberOfPolyEdges() <= 4)
                        continue;

                    FillInFiveSidedOrMoreSquareFace(se.PolyFace, out _);
                }

                // edge1 follows edge0 in the branch and starts at vert0. At parameter 0.2 the
                // vertex moves a fifth of the way toward the next vertex of the branch.
                vert0.Point = edge1.Evaluate(0.2);
            }
        }
        while (movedEdge);

        EdgeDetectionByValenceTracePrecise(true, null);
    }

    /// <summary>
    /// Seeds trees at irregular vertices and grows them to completion. On reset it clears all
    /// tracing state, unfreezes every edge and merges pairs of valence-5 vertices. Each call then
    /// splits triangles and 5-sided faces, seeds trees, traces in rounds until no branch grows,
    /// fixes faces with six or more sides and smooths every vertex onto the mesh. additionalStarts
    /// may be null.
    /// </summary>
    internal void EdgeDetectionByValenceTracePrecise(bool resetTrees, IwTArray<IwPolyEdge>? additionalStarts)
    {
        if (resetTrees)
        {
            UsedVertices.Clear();
            EdgeToBranchMap.Clear();

            foreach (var edge in OrigPoly.GetPolyEdges())
                edge.IsFrozen = false;

            foreach (var tree in Trees)
            {
                foreach (var branch in tree.Branches)
                    branch.Dispose();
                tree.Branches.ReSet();
                tree.Dispose();
            }

            Trees.ReSet();
            Change5x3ToTwo5Sided();
        }

        // Runs on every call, with or without a reset, so each trace starts from faces that have
        // been split into quads where possible.
        SplitTrianglesAnd5Sided();

        var edges = new IwTArray<IwPolyEdge>();
        OrigPoly.GetPolyEdges(edges);

        var tVertexEdges = new HashSet<IwPolyEdge>();
        // Fills tVertexEdges with the edges found by FindTVertices. The start vertex of each one
        // is treated below as a T vertex and never seeds a tree.
        ExtensionMethodsForSubDModeling.FindTVertices(OrigPoly, tVertexEdges);

        var tVertexPolyVertices = new HashSet<IwPolyVertex>();
        foreach (var tEdge in tVertexEdges)
            tVertexPolyVertices.Add(tEdge.StartVertex);

        var vertices = OrigPoly.GetPolyVertices();
        var vertexEdgesStarting = new IwTArray<IwPolyEdge>();

        foreach (var vertex in vertices)
        {
            // Used, T and lamina vertices never become origins.
            if (UsedVertices.Contains(vertex) || tVertexPolyVertices.Contains(vertex) || vertex.IsLaminaVertex())
                continue;

            int valence = vertex.ComputeValence();
            // The list is taken before the fill-in below, so branches start only along edges that
            // were at the vertex beforehand.
            vertex.GetStartingPolyEdges(vertexEdgesStarting);

            if (valence > 4)
            {
                bool foundT = false;
                foreach (var se in vertexEdgesStarting)
                {
                    // A vertex of valence 5 or more gets no tree when any neighbour has valence 3
                    // and is not a T vertex.
                    if (se.EndVertex.ComputeValence() == 3 && !tVertexPolyVertices.Contains(se.EndVertex))
                        foundT = true;
                }

                if (!foundT)
                {
                    FillIn5SidedAroundVertex(vertex, null);
                    var tree = new TracingTree(this, vertex, TracingOriginType.Valence5Vertex);

                    foreach (var se in vertexEdgesStarting)
                    {
                        // A branch never starts on an edge that already belongs to a branch or on
                        // a wire edge.
                        if (EdgeToBranchMap.ContainsKey(se) || se.IsWire())
                            continue;

                        var branch = new TracingBranch(tree);
                        branch.AddEdge(se);
                    }
                }
            }
            else if (valence == 3 || valence == 2)
            {
                FillIn5SidedAroundVertex(vertex, null);

                // Filling in may add edges at the vertex. A vertex whose valence rises above 3
                // because of that no longer seeds a tree.
                if (vertex.ComputeValence() <= 3)
                {
                    var tree = new TracingTree(this, vertex, TracingOriginType.Valence3Vertex);

                    foreach (var se in vertexEdgesStarting)
                    {
                        if (EdgeToBranchMap.ContainsKey(se) || se.IsWire())
                            continue;

                        var branch = new TracingBranch(tree);
                        branch.AddEdge(se);
                    }
                }
            }
        }

        if (additionalStarts != null)
        {
            foreach (var edge in additionalStarts)
            {
                if (EdgeToBranchMap.ContainsKey(edge))
                    continue;

                // Each extra start edge not already on a branch becomes a one-branch tree with
                // origin type Unknown.
                FillIn5SidedAroundVertex(edge.StartVertex, null);
                var tree = new TracingTree(this, edge.StartVertex, TracingOriginType.Unknown);
                var trace = new TracingBranch(tree);
                trace.AddEdge(edge);
            }
        }

        bool did3Levels = true;
        bool isComplete = false;

        // Each round first grows valence-3 trees by one edge, then valence-5 trees, then Unknown
        // ones. When branches of different types compete for an edge, the valence-3 branches claim
        // it first. Rounds continue until a whole round adds no edge.
        while (!isComplete)
        {
            isComplete = true;
            TraceOneLevel(TracingOriginType.Valence3Vertex, out bool addedOne);

            if (addedOne)
                isComplete = false;

            if (did3Levels)
            {
                TraceOneLevel(TracingOriginType.Valence5Vertex, out addedOne);
                if (addedOne)
                    isComplete = false;

                TraceOneLevel(TracingOriginType.Unknown, out addedOne);
                if (addedOne)
                    isComplete = false;
            }
        }

        // Tracing can leave faces with six or more sides, so they are cut into quads before the
        // final smoothing.
        FixSixSidedFaces();

        SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
    }

    /// <summary>
    /// Gives each live branch of the given origin type at most one more edge, so branches of a type
    /// grow in step. A branch that cannot continue is marked dead, and its end vertex goes into
    /// UsedVertices so that no later branch passes through it.
    /// </summary>
    internal void TraceOneLevel(TracingOriginType typeToTrace, out bool addedSome)
    {
        addedSome = false;

        foreach (var tree in Trees)
        {
            if (tree.OriginType != typeToTrace)
                continue;

            foreach (var branch in tree.Branches)
            {
                if (!branch.BranchIsLive)
                    continue;

                if (CanGetCCWTrace(branch, out var edge))
                {
                    branch.AddEdge(edge!);
                    addedSome = true;
                }
                else
                {
                    var lastEdge = branch.Edges.LastElement;
                    if (!UsedVertices.Contains(lastEdge.EndVertex))
                        UsedVertices.Add(lastEdge.EndVertex);
                    branch.BranchIsLive = false;
                }
            }
        }
    }

    /// <summary>
    /// Keeps looking for faces with more than five edges and fixing them, and runs again whenever
    /// any fix reports success. It stops after a run in which no fix succeeds.
    /// </summary>
    internal void FixSixSidedFaces()
    {
        var faces = OrigPoly.GetPolyFaces();
        bool completeRun = false;

        while (!completeRun)
        {
            completeRun = true;
            var sixFaces = new IwTArray<IwPolyFace>();

            foreach (var face in faces)
                if (face.GetNumberOfPolyEdges() > 5)
                    sixFaces.Add(face);

            foreach (var face in sixFaces)
            {
                FixSixOrMoreSidedFaces(face, out bool fixed6Value);
                if (fixed6Value)
                    completeRun = false;
            }
        }
    }

    /// <summary>
    /// Picks the edge a trace continues along from the end of edge. At a valence-4 end it goes
    /// straight across the vertex and returns null when that step meets a wire edge or a missing
    /// Radial. At any other valence it returns whichever of the two candidate edges has a direction
    /// vector closer in angle to edge's own.
    /// </summary>
    internal static IwPolyEdge? GetCCWConnector(IwPolyEdge edge)
    {
        if (edge.EndVertex.ComputeValence() != 4)
        {
            var ccw = edge.CCWPolyEdge;
            var ccwRadial = edge.CCWPolyEdge.Radial;
            var ccwEdgeVec = edge.CCWVector;
            var ccwVec = ccw.CCWVector;
            var ccwRadialVec = ccwRadial.CCWVector;

            double angleToCCW = ccwEdgeVec.AngleBetweenInDegrees(ccwVec);
            double angleToRad = ccwEdgeVec.AngleBetweenInDegrees(ccwRadialVec);

            return angleToCCW < angleToRad ? ccw : ccwRadial;
        }

        var ccwRadialEdge = edge.CCWPolyEdge.Radial;
        if (ccwRadialEdge == null || ccwRadialEdge.IsWire())
            return null;
        if (ccwRadialEdge.CCWPolyEdge.IsWire())
            return null;

        return ccwRadialEdge.CCWPolyEdge;
    }

    /// <summary>
    /// Splits faces with more than four sides around vertex, starting again after every successful
    /// split because the face list goes stale. With a trace edge given, it leaves the trace's own
    /// faces alone and keeps some 5-sided faces near T-vertex edges ahead. It handles a valence-3
    /// end vertex specially, and aligns cuts with the straight continuation when the end has
    /// valence 4.
    /// </summary>
    internal void FillIn5SidedAroundVertex(IwPolyVertex vertex, IwPolyEdge? currentTraceEdge)
    {
        var faces = new IwTArray<IwPolyFace>();

        bool addedSome = false;
        do
        {
            vertex.GetPolyFaces(faces);
            addedSome = false;

            foreach (var face in faces)
            {
                int numEdges = face.GetNumberOfPolyEdges();
                if (numEdges <= 4)
                    continue;

                // Skip faces attached to the current trace edge
                if (currentTraceEdge != null && (currentTraceEdge.PolyFace == face || currentTraceEdge.Radial.PolyFace == face))
                    continue;

                // Don't force-split faces with 5 edges when they involve a T Vertex Edge relationship!
                if (currentTraceEdge != null && numEdges == 5 &&
                    currentTraceEdge.PolyFace != face &&
                    currentTraceEdge.Radial.PolyFace != face &&
                    currentTraceEdge.StartVertex != vertex &&
                    currentTraceEdge.EndVertex.ComputeValence() == 4)
                {
                    // The edge straight ahead of the trace at its valence-4 end. The T-vertex
                    // tests below look at the edges of whichever of its two faces is the face in
                    // question, using a 30 degree tolerance.
                    var validScaffoldEdge = currentTraceEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                    if (validScaffoldEdge.PolyFace == face)
                    {
                        if (ExtensionMethodsForSubDModeling.IsTVertexEdge(validScaffoldEdge.CWPolyEdge, 30.0) ||
                            ExtensionMethodsForSubDModeling.IsTVertexEdge(validScaffoldEdge.CWPolyEdge.CWPolyEdge, 30.0))
                            continue;

                        if (ExtensionMethodsForSubDModeling.IsTVertexEdge(validScaffoldEdge.CCWPolyEdge.CCWPolyEdge, 30.0))
                            continue;
                    }
                    else if (validScaffoldEdge.Radial.PolyFace == face)
                    {
                        var radEdge = validScaffoldEdge.Radial;
                        if (ExtensionMethodsForSubDModeling.IsTVertexEdge(radEdge.CCWPolyEdge.CCWPolyEdge, 30.0) ||
                            ExtensionMethodsForSubDModeling.IsTVertexEdge(radEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, 30.0))
                            continue;

                        if (ExtensionMethodsForSubDModeling.IsTVertexEdge(radEdge.CWPolyEdge, 30.0))
                            continue;
                    }
                }

                // Check for special case: valence-3 end vertex with corner face
                if (currentTraceEdge != null && currentTraceEdge.EndVertex.ComputeValence() == 3 &&
                    currentTraceEdge.CCWPolyEdge.Radial.PolyFace == face)
                {
                    // Counted again here because the checks above may have been passed with a
                    // different count in mind. Five sides gets a corner cut, and more than five
                    // gets an edge across to the opposite side.
                    int faceEdges = face.GetNumberOfPolyEdges();

                    if (faceEdges == 5)
                    {
                        var ccwRadEdge = currentTraceEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                        var edgeToSplit = ccwRadEdge.CCWPolyEdge.CCWPolyEdge;
                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(ccwRadEdge, edgeToSplit);
                        addedSome = true;
                        // current is bad- start again
                        continue;
                    }
                    else if (faceEdges > 5)
                    {
                        MakeEdgeToOtherSide(face, currentTraceEdge.EndVertex);
                        addedSome = true;
                        continue;
                    }
                }

                if (currentTraceEdge != null && currentTraceEdge.PolyFace != face &&
                    currentTraceEdge.Radial.PolyFace != face &&
                    currentTraceEdge.StartVertex != vertex &&
                    currentTraceEdge.EndVertex.ComputeValence() == 4)
                {
                    // Passes the straight-ahead edge so that the fill can put its cuts in line
                    // with where the trace will go next.
                    var traceEdge = currentTraceEdge.CCWPolyEdge.Radial.CCWPolyEdge;
                    FillInFiveSidedOrMoreSquareFace(face, traceEdge, out bool filled);
                    if (filled) addedSome = true;
                }
                else
                {
                    FillInFiveSidedOrMoreSquareFace(face, out bool filled);
                    if (filled) addedSome = true;
                }
            }
        }
        while (addedSome);
    }

    /// <summary>
    /// Adds one edge from vertexToStartEdge across face to the opposite side. The vertex is only
    /// looked for where a side edge other than the first, corner, edge starts. An opposite side of
    /// one edge is split at its middle. A longer one is joined at the start of its middle edge;
    /// with three edges, mid is 3 / 2 = 1. Nothing happens if the face has no four sides or the
    /// vertex is not found.
    /// </summary>
    internal void MakeEdgeToOtherSide(IwPolyFace face, IwPolyVertex vertexToStartEdge)
    {
        if (Find4SidesOfQuad(face, out var newEdgesOfSide))
        {
            // Appending sides 0 and 1 again lets newEdgesOfSide[j + 2] wrap round. For j = 2 and j
            // = 3 the opposite sides are 0 and 1.
            newEdgesOfSide.Add(newEdgesOfSide.FirstElement);
            newEdgesOfSide.Add(newEdgesOfSide[1]);

            for (int j = 0; j < 4; j++)
            {
                var sideEdges = newEdgesOfSide[j];

                for (int k = 1; k < sideEdges.Size; k++)
                {
                    var thisEdge = sideEdges[k];
                    if (thisEdge.StartVertex == vertexToStartEdge)
                    {
                        var oppositeEdges = newEdgesOfSide[j + 2];

                        if (oppositeEdges.Size == 1)
                        {
                            MakeEdgeFromCornerToMidEdgeAndUpdateStructures(thisEdge, oppositeEdges.FirstElement);
                            return;
                        }
                        else if (oppositeEdges.Size >= 2)
                        {
                            int mid = oppositeEdges.Size / 2;
                            face.MakeManifoldEdge(thisEdge, oppositeEdges[mid], false, out _, out _, out _);
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides whether a branch can take one more edge and returns that edge. Faces around the
    /// branch tip are filled in first so that the continuation is picked on quads. The step is
    /// refused at a tip whose valence is not 4, across a change of material ID, onto an edge
    /// already on a branch, or from a vertex in UsedVertices.
    /// </summary>
    internal bool CanGetCCWTrace(TracingBranch branch, out IwPolyEdge? ccwTrace)
    {
        ccwTrace = null;
        var edge = branch.Edges.LastElement;
        double len = edge.Length();
        
        // The fill-in can split the branch's last edge, and the branch then takes the new piece,
        // which is why the edge is read again after the call.
        FillIn5SidedAroundVertex(edge.EndVertex, edge);

        // Re-read edge after modifications
        edge = branch.Edges.LastElement;

        if (edge.EndVertex.ComputeValence() != 4)
            return false;

        var seg = GetCCWConnector(edge);
        if (seg == null || seg.PolyFace == null)
            return false;
        if (edge.PolyFace == null)
            return false;
        if (seg.PolyFace.MaterialID != edge.PolyFace.MaterialID)
            return false;

        bool vertexUsedFlag = false;
        if (EdgeToBranchMap.ContainsKey(seg))
            vertexUsedFlag = true;
        else if (UsedVertices.Contains(seg.StartVertex))
            vertexUsedFlag = true;

        if (vertexUsedFlag)
            return false;

        ccwTrace = seg;
        return true;
    }

    /// <summary>
    /// Works on each valence-5 vertex. It first removes every manifold edge joining it to another
    /// valence-5 vertex, throwing if a branch owns the edge. Then it looks at the edges that remain
    /// and reshapes neighbouring faces where a valence-3 vertex sits next door, using corner cuts
    /// and edge removals.
    /// </summary>
    internal void Change5x3ToTwo5Sided()
    {
        var vertices = OrigPoly.GetPolyVertices();
        var starting = new IwTArray<IwPolyEdge>();

        foreach (var vert in vertices)
        {
            if (vert.ComputeValence() != 5)
                continue;

            vert.GetStartingPolyEdges(starting);

            foreach (var startEdge in starting)
            {
                if (!startEdge.IsManifold())
                    continue;
                if (startEdge.EndVertex.ComputeValence() != 5)
                    continue;

                if (EdgeToBranchMap.ContainsKey(startEdge))
                    IwAssert.Throw(IwThrowExceptions.UnhandledCase);

                OrigPoly.RemoveEdgeBetweenCoplanarFaces(startEdge, true, null);
            }

            foreach (var startEdge in starting)
            {
                if (!startEdge.IsManifold()) continue;

                IwPolyEdge edgeToSplit;

                // Both faces of startEdge must be quads. The cut goes into the face whose corner
                // angle at the vertex is larger, and startEdge is then removed.
                if (startEdge.EndVertex.ComputeValence() == 3 && !startEdge.EndVertex.IsTVertex())
                {
                    if (startEdge.PolyFace.GetNumberOfPolyEdges() != 4)
                        continue;
                    if (startEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                        continue;

                    double angTest = startEdge.CalculatePositiveCCWAngleDeg();
                    double angCCW = startEdge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                    // MakeEdgeFromCornerToMidEdge works in the face of its corner edge. The first
                    // call therefore cuts startEdge's own face, and the second cuts the face of
                    // startEdge.Radial.
                    if (angTest > angCCW)
                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(startEdge.CCWPolyEdge, startEdge.CWPolyEdge);
                    else
                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(startEdge.Radial, startEdge.Radial.CCWPolyEdge);
                    
                    if (EdgeToBranchMap.ContainsKey(startEdge))
                        IwAssert.Throw(IwThrowExceptions.UnhandledCase);

                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(startEdge, true, null);
                }
                else
                {
                    edgeToSplit = startEdge.CCWPolyEdge;

                    if (edgeToSplit.EndVertex.ComputeValence() != 3)
                        continue;

                    var test = edgeToSplit.CCWPolyEdge; 

                    // Set when any face near the next edge, or either face of startEdge, already
                    // has five or more sides. Only when none does is startEdge removed and a
                    // corner cut made from test.
                    bool sideOkayFlag = false;

                    if (test.PolyFace != null && test.PolyFace.GetNumberOfPolyEdges() == 5)
                        sideOkayFlag = true;

                    var testII = test.Radial;
                    if (testII != null)
                    {
                        var testIIFace = testII.PolyFace;
                        if (testIIFace != null && testIIFace.GetNumberOfPolyEdges() == 5)
                            sideOkayFlag = true;
                    }

                    if (startEdge.PolyFace.GetNumberOfPolyEdges() >= 5 ||
                        startEdge.Radial.PolyFace.GetNumberOfPolyEdges() >= 5)
                        sideOkayFlag = true;

                    if (edgeToSplit.Radial != null &&
                        edgeToSplit.Radial.PolyFace != null &&
                        edgeToSplit.Radial.PolyFace.GetNumberOfPolyEdges() >= 5)
                        sideOkayFlag = true;

                    if (!sideOkayFlag)
                    {
                        var removedEdges = new IwTArray<IwPolyEdge>();
                        OrigPoly.RemoveEdgeBetweenCoplanarFaces(startEdge, true, removedEdges);
                        var cornerEdge = test.CCWPolyEdge.CCWPolyEdge;
                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(test, cornerEdge);
                    }
                }
            }
        }
    }

    /// <summary>
    /// At vertices of valence 5 or more, looks for a narrow corner (at most 145 degrees) inside a
    /// 5-sided face with a triangle beyond each of the corner's two edges. It adds a diagonal that
    /// cuts that corner off and then removes both corner edges. This takes two edges away from the
    /// vertex, so a valence of 5 becomes 3.
    /// </summary>
    internal void FixValence5WithTwoTrianglesAnd5Sided()
    {
        var vertices = OrigPoly.GetPolyVertices();
        var starting = new IwTArray<IwPolyEdge>();

        foreach (var vert in vertices)
        {
            if (vert.ComputeValence() < 5)
                continue;

            vert.GetStartingPolyEdges(starting);

            foreach (var start in starting)
            {
                if (!start.IsManifold()) continue;
                if (start.CalculatePositiveCCWAngleDeg() > 145.0)
                    continue;

                int faceCount = start.PolyFace.GetNumberOfPolyEdges();
                if (faceCount != 5)
                    continue;

                var radialFace = start.Radial.PolyFace;
                int radialFaceCount = radialFace.GetNumberOfPolyEdges();
                if (radialFaceCount != 3)
                    continue;

                var cwEdge = start.CWPolyEdge;
                if (!cwEdge.IsManifold()) continue;

                int cwRadialFaceCount = cwEdge.Radial.PolyFace.GetNumberOfPolyEdges();
                if (cwRadialFaceCount != 3)
                    continue;

                start.PolyFace.MakeManifoldEdge(cwEdge, start.CCWPolyEdge, false,
                    out var dummy1, out var dummy2, out var dummy3);

                OrigPoly.RemoveEdgeBetweenCoplanarFaces(start, true, null);
                OrigPoly.RemoveEdgeBetweenCoplanarFaces(cwEdge, true, null);
            }
        }
    }

    /// <summary>
    /// Marks every given vertex as tied to the reference surface, then asks SmoothSubDVertices for
    /// offsets. Each result is keyed by an edge, and its offset is added to that edge's start
    /// vertex.
    /// </summary>
    internal void SmoothVerticesOnMesh(IEnumerable<IwPolyVertex> verticesToSmooth)
    {
        foreach (var vertex in verticesToSmooth)
            vertex.IsConstrainedToReference = true;

        var distances = ExtensionMethodsForSubDModeling.SmoothSubDVertices(OrigPoly!, Mesh!, verticesToSmooth, 5, 0.5, false);

        foreach (var kvp in distances)
            kvp.Key.StartVertex.Point += kvp.Value;
    }

    /// <summary>
    /// Two repairs at vertices of valence 5 or more. Next to a triangle whose far end has valence
    /// 4, a 5-sided face beyond it with a wide corner (over 135 degrees) gets a corner cut. After
    /// that, any manifold edge that leads to another vertex of valence 5 is removed.
    /// </summary>
    internal void Fix5ValenceVerticesWhenPossible()
    {
        var vertices = OrigPoly.GetPolyVertices();
        var starting = new IwTArray<IwPolyEdge>();

        foreach (var vert in vertices)
        {
            if (vert.ComputeValence() < 5)
                continue;

            vert.GetStartingPolyEdges(starting);

            foreach (var start in starting)
            {
                if (!(start.IsManifold() && start.Radial.CWPolyEdge.IsManifold()))
                    continue;

                if (start.PolyFace.GetNumberOfPolyEdges() == 3 && start.EndVertex.ComputeValence() == 4)
                {
                    var traceTest = start.Radial.CWPolyEdge.Radial;

                    if (traceTest.PolyFace.GetNumberOfPolyEdges() == 5 &&
                        traceTest.CalculatePositiveCCWAngleDeg() > 135.0)
                    {
                        MakeEdgeFromCornerToMidEdgeAndUpdateStructures(traceTest, traceTest.CCWPolyEdge.CCWPolyEdge);
                    }
                }

                if (!start.IsManifold()) continue;
                
                if (start.EndVertex.ComputeValence() == 5)
                {
                    var ccwEdge = start.Radial.CCWPolyEdge;
                    var cwEdge = start.Radial.CWPolyEdge;

                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(start, true, null);
                }
            }
        }
    }

    /// <summary>
    /// At interior valence-3 vertices, finds a nearly flat corner (over 150 degrees) in a quad
    /// whose next edge borders a 5-sided face. Removing that edge merges the two faces into one of
    /// 4 + 5 - 2 = 7 edges, which FixSixOrMoreSidedFaces then cuts into quads.
    /// </summary>
    internal void FixValence3In4SidedFaces()
    {
        var starting = new IwTArray<IwPolyEdge>();

        foreach (var vert in OrigPoly.GetPolyVertices())
        {
            if (vert.ComputeValence() != 3 || vert.IsLaminaVertex())
                continue;

            vert.GetStartingPolyEdges(starting);

            foreach (var edge in starting)
            {
                if (edge.CalculatePositiveCCWAngleDeg() <= 150.0)
                    continue;
                if (edge.PolyFace.GetNumberOfPolyEdges() != 4)
                    continue;
                if (!edge.CCWPolyEdge.IsManifold())
                    continue;
                if (edge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 5)
                    continue;

                OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge.CCWPolyEdge, true, null);
                FixSixOrMoreSidedFaces(edge.PolyFace, out _);
            }
        }
    }

    /// <summary>
    /// Splits a face's boundary into four sides by choosing four corners. Each edge's start gets a
    /// score: its corner angle, or 180 at an interior valence-3 vertex, plus the turn from the
    /// previous edge. The four lowest scores become corners, with ties going to the earlier edge.
    /// Each side then runs counterclockwise from one corner to the next, so the sides cover every
    /// edge once. Returns false below four edges.
    /// </summary>
    internal bool Find4SidesOfQuad(IwPolyFace face, out IwTArray<IwTArray<IwPolyEdge>> edgesOfSide)
    {
        edgesOfSide = [];
        var edges = face.GetPolyEdges();

        if (edges.Size < 4)
            return false;

        int numEdges = edges.Size;
        var norm = face.GetNormal(true);
        var angles = new IwTArray<double>();

        for (int j = 0; j < numEdges; j++)
        {
            var edge = edges[j];
            double posSum = edge.CalculatePositiveCCWAngleDeg(norm);

            // An interior valence-3 vertex scores as flat, which keeps a vertex where only one
            // edge runs inward from being chosen as a corner.
            if (edge.StartVertex.ComputeValence() == 3 && !edge.StartVertex.IsLaminaVertex())
                posSum = 180.0;

            double negSum = edge.CCWVector.AngleBetweenInDegrees(edge.CWPolyEdge.CWVector);
            angles.Add(negSum + posSum);
        }

        var usedList = new IwTArray<IwPolyEdge>();

        for (int j = 0; j < 4; j++)
        {
            double min = 1.7976931348623158e+307;
            int lowIdx = -1;

            for (int k = 0; k < angles.Size; k++)
            {
                var testEdge = edges[k];
                if (usedList.DoesContainElement(testEdge))
                    continue;

                double ang = angles[k];

                if (ang < min)
                {
                    min = ang;
                    lowIdx = k;
                }
            }

            usedList.Add(edges[lowIdx]);
        }

        // Puts the corners back in face order, so the sides come out in order round the face.
        // Example: in a 6-edge face with corners at edges 0, 1, 3 and 4, the sides have 1, 2, 1
        // and 2 edges.
        var pickupEdges = new IwTArray<IwPolyEdge>();

        for (int j = 0; j < numEdges; j++)
        {
            var edge = edges[j];
            if (usedList.DoesContainElement(edge))
                pickupEdges.Add(edge);
        }

        for (int j = 0; j < 4; j++)
        {
            var sideEdges = new IwTArray<IwPolyEdge>();
            var cornerEdge = pickupEdges[j];
            sideEdges.Add(cornerEdge);

            var nextEdge = cornerEdge.CCWPolyEdge;

            while (!usedList.DoesContainElement(nextEdge))
            {
                sideEdges.Add(nextEdge);
                nextEdge = nextEdge.CCWPolyEdge;
            }

            edgesOfSide.Add(sideEdges);
        }

        return true;
    }

    /// <summary>
    /// Returns the longest edge, the first of equal lengths, or null when no edge is longer than
    /// zero.
    /// </summary>
    internal IwPolyEdge? GetLargestEdgeOnSide(IwTArray<IwPolyEdge> sideEdges)
    {
        if (sideEdges.Size == 0)
            return sideEdges[0];

        IwPolyEdge? maxEdge = null;
        double maxLen = 0.0;

        foreach (var edge in sideEdges)
        {
            double len = edge.Length();
            if (len > maxLen)
            {
                maxEdge = edge;
                maxLen = len;
            }
        }

        return maxEdge;
    }

    /// <summary>
    /// Gives two opposite sides equal edge counts by splitting, at its midpoint, the longest edge
    /// of the side with fewer edges, once for each missing edge. Example: 4 edges against 2 gives
    /// two splits, each taking the longest edge at that moment. With oneWay set only oppositeSide
    /// is ever split. Fails when the edge to split is shorter than ten times the tolerance.
    /// </summary>
    internal IwStatus SyncronizeSides(IwTArray<IwPolyEdge> side, IwTArray<IwPolyEdge> oppositeSide, bool oneWay)
    {
        if (side.Size == oppositeSide.Size)
            return IwStatus.Success;

        if (!oneWay)
        {
            // Swap so that side is the LARGER number of edges
            if (side.Size < oppositeSide.Size)
            {
                var tmp = side;
                side = oppositeSide;
                oppositeSide = tmp;
            }
        }
        else
        {
            // oneWay: only skip if side <= opposite
            if (side.Size <= oppositeSide.Size)
                return IwStatus.Success;
        }

        int numExtraEdgesNeeded = side.Size - oppositeSide.Size;

        for (int j = 0; j < numExtraEdgesNeeded; j++)
        {
            var edgeToSplit = GetLargestEdgeOnSide(oppositeSide);

            if (edgeToSplit.Length() < OrigPoly.Tolerance * 10.0)
            {
                IwAssert.Fails();
                return IwStatus.Error;
            }

            SplitPolyEdgeAndUpdateStructures(edgeToSplit, out var newEdge);
            AddEdgeIntoSide(oppositeSide, newEdge);
        }

        return IwStatus.Success;
    }

    /// <summary>
    /// Splits at the parametric middle and, if the original edge is on a branch, adds the new piece
    /// to that branch.
    /// </summary>
    internal void SplitPolyEdgeAndUpdateStructures(IwPolyEdge edgeToSplit, out IwPolyEdge newEdge)
    {
        var pos = edgeToSplit.Evaluate(0.5);
        edgeToSplit.PolyBrep.MakeVertexSplitPolyEdge(edgeToSplit, pos, out var newEdgeResult, out _);
        newEdge = newEdgeResult;
        UpdateTreeStructuresAfterSplitEdge(edgeToSplit, newEdge);
    }

    internal void UpdateTreeStructuresAfterSplitEdge(IwPolyEdge originalEdge, IwPolyEdge splitEdge)
    {
        // Only the half-edge passed in is looked up. Its Radial is not checked.
        if (EdgeToBranchMap.ContainsKey(originalEdge))
            EdgeToBranchMap[originalEdge].AddEdgeAfterSplit(splitEdge, originalEdge);
    }

    internal void MakeEdgeFromCornerToMidEdgeAndUpdateStructures(IwPolyEdge cornerEdge, IwPolyEdge edgeToSplit)
    {
        // Works in the face holding cornerEdge, reached as the face of its clockwise neighbour.
        // The new cut's edge is reported as the split result, so the branch that owned edgeToSplit
        // keeps both pieces.
        cornerEdge.CWPolyEdge.PolyFace.MakeEdgeFromCornerToMidEdge(cornerEdge, edgeToSplit, false,
            out var newVertex, out var newEdge, out _, out _, out _);
        UpdateTreeStructuresAfterSplitEdge(edgeToSplit, newEdge);
    }

    /// <summary>
    /// Straightens a side. Its inner vertices are spread evenly on the straight line from its first
    /// point to its last. Example: with 3 edges they land at 1/3 and 2/3 of the way.
    /// </summary>
    internal void EqualizeDistances(IwTArray<IwPolyEdge> edgesOfSide)
    {
        var edgeFrom = edgesOfSide.LastElement.EndPoint - edgesOfSide.FirstElement.StartPoint;

        for (int j = 0; j < edgesOfSide.Size - 1; j++)
        {
            double num = (j + 1.0) / (edgesOfSide.Size);
            edgesOfSide[j].EndVertex.Point = edgesOfSide.FirstElement.StartPoint + num * edgeFrom;
        }
    }

    /// <summary>
    /// Spaces the longer side evenly, splits the shorter side until the counts match, then spaces
    /// it evenly too. The limit here is a thousand times the tolerance. On failure the shorter side
    /// is left partly split and not yet spaced.
    /// </summary>
    internal IwStatus SyncronizeByDistance(IwTArray<IwPolyEdge> maxEdges, IwTArray<IwPolyEdge> minEdges)
    {
        EqualizeDistances(maxEdges);
        int numExtraEdgesNeeded = maxEdges.Size - minEdges.Size;

        for (int j = 0; j < numExtraEdgesNeeded; j++)
        {
            var edgeToSplit = GetLargestEdgeOnSide(minEdges);

            if (edgeToSplit.Length() < OrigPoly.Tolerance * 1000.0)
                return IwStatus.Error;

            SplitPolyEdgeAndUpdateStructures(edgeToSplit, out var newEdge);
            AddEdgeIntoSide(minEdges, newEdge);
        }

        EqualizeDistances(minEdges);
        return IwStatus.Success;
    }

    /// <summary>
    /// Cuts a face of six or more sides toward quads. Because the four sides cover every edge, a
    /// 6-sided face with no side longer than two edges has sizes adding to 6, so exactly two sides
    /// have two edges. They are either neighbours, giving a corner cut, or opposite, giving a
    /// middle-to-middle edge. Other faces have opposite sides matched by distance and joined
    /// across.
    /// </summary>
    internal void FixSixOrMoreSidedFaces(IwPolyFace face, out bool successful)
    {
        successful = false;

        if (!Find4SidesOfQuad(face, out var sides))
        {
            IwAssert.Message("Failed To Fix 6 or more sided");
            return;
        }

        var side1 = sides[0];
        var side2 = sides[1];
        var side3 = sides[2];
        var side4 = sides[3];

        if (side1.Size <= 2 && side2.Size <= 2 && side3.Size <= 2 && side4.Size <= 2)
        {
            if (face.GetNumberOfPolyEdges() == 6)
            {
                IwTArray<IwPolyEdge>? mySide = null;
                IwTArray<IwPolyEdge>? oppositeSide = null;

                if (side4.Size == 2 && side1.Size == 2)
                {
                    mySide = side4;
                    oppositeSide = side1;
                }
                else if (side1.Size == 2 && side2.Size == 2)
                {
                    mySide = side1;
                    oppositeSide = side2;
                }
                else if (side2.Size == 2 && side3.Size == 2)
                {
                    mySide = side2;
                    oppositeSide = side3;
                }
                else if (side3.Size == 2 && side4.Size == 2)
                {
                    mySide = side3;
                    oppositeSide = side4;
                }

                if (mySide != null)
                {
                    // The two 2-edge sides meet at a corner. The cut starts from the middle vertex
                    // of the second side and splits the edge two steps ahead of it.
                    MakeEdgeFromCornerToMidEdgeAndUpdateStructures(oppositeSide![1], oppositeSide[1].CCWPolyEdge.CCWPolyEdge);
                    return;
                }

                if (side1.Size == 2 && side3.Size == 2)
                {
                    mySide = side1;
                    oppositeSide = side3;
                }

                if (side2.Size == 2 && side4.Size == 2)
                {
                    mySide = side2;
                    oppositeSide = side4;
                }

                if (mySide != null && oppositeSide != null)
                {
                    face.MakeManifoldEdge(mySide[1], oppositeSide[1], false, out _, out _, out _);
                    return;
                }
            }

            // Faces with every side at two edges or fewer that are not 6-sided, five sides for
            // example, fall back to the general fill.
            FillInFiveSidedOrMoreSquareFace(face, out successful);
            return;
        }

        IwTArray<IwPolyEdge>? larger = null;
        IwTArray<IwPolyEdge>? smaller = null;

        if (side1.Size > side3.Size)
        {
            larger = side1;
            smaller = side3;
        }
        else
        {
            larger = side3;
            smaller = side1;
        }

        // Sides 1 and 3 are used when the longer of them has more than two edges. Otherwise the
        // pair of sides 2 and 4 is matched.
        if (larger == null || larger.Size <= 2)
        {
            if (side2.Size > side4.Size)
            {
                larger = side2;
                smaller = side4;
            }
            else
            {
                larger = side4;
                smaller = side2;
            }
        }

        if (larger!.Size != smaller!.Size)
        {
            // The last edge of the larger side is dropped from the list before matching, so it
            // takes no part in the spacing or the cuts below.
            larger.RemoveAt(larger.Size - 1);
            if (SyncronizeByDistance(larger, smaller) != IwStatus.Success)
                return;
        }

        var faces = new IwTArray<IwPolyFace>();
        faces.Add(face);

        // Opposite sides run in opposite directions round the face, so indices from the end of
        // larger pair with indices from the start of smaller. Example: with 3 edges each,
        // larger[2] pairs with smaller[1] and larger[1] with smaller[2].
        for (int j = 0; j < larger.Size - 1; j++)
        {
            var testEdge = larger[larger.Size - 1 - j];
            var thisEdge = smaller[j + 1];

            testEdge.PolyFace.MakeManifoldEdge(thisEdge, testEdge, false, out var dummy1, out _, out var dummy2);

            if (dummy2 != null)
                faces.Add(dummy2);

            successful = true;
        }

        if (!successful)
            IwAssert.Message("Failed To Fix 6 or more sided");
    }

    /// <summary>
    /// Fill that keeps an edge ahead of a trace in line. It looks for a side that is exactly
    /// nextEdge with a one-edge side opposite it, then links the inner vertices of the two flanking
    /// sides in reversed order. Matching flanks of 2 to 4 edges get 1 to 3 links. One flank of 3 or
    /// 4 edges opposite a single edge gets a corner cut. Anything else falls back to the plain
    /// fill.
    /// </summary>
    internal void FillInFiveSidedOrMoreSquareFace(IwPolyFace face, IwPolyEdge nextEdge, out bool successOfFill)
    {
        successOfFill = false;

        if (!Find4SidesOfQuad(face, out var sides))
        {
            FillInFiveSidedOrMoreSquareFace(face, out successOfFill);
            return;
        }

        // Repeating sides 0 to 2 lets j - 1, j + 1 and j + 2 wrap. j runs from 1 to 4, so side 0
        // is tested as sides[4].
        sides.Add(sides[0]);
        sides.Add(sides[1]);
        sides.Add(sides[2]);

        for (int j = 1; j < sides.Size - 2; j++)
        {
            if (sides[j].Size != 1)
                continue;
            if (sides[j].FirstElement != nextEdge)
                continue;
            if (sides[j + 2].Size != 1)
                continue;

            var edgeArray = sides[j - 1];
            var lastArray = sides[j + 1];

            if (edgeArray.Size == lastArray.Size && edgeArray.Size > 1)
            {
                if (edgeArray.Size == 2)
                {
                    face.MakeManifoldEdge(edgeArray[1], lastArray[1], false, out _, out _, out _);
                    successOfFill = true;
                    return;
                }

                if (edgeArray.Size == 3)
                {
                    face.MakeManifoldEdge(edgeArray[1], lastArray[2], false, out _, out _, out _);
                    // The first link splits the face, so the face for each later link is read from
                    // its edge.
                    edgeArray[2].PolyFace.MakeManifoldEdge(edgeArray[2], lastArray[1], false, out _, out _, out _);
                    successOfFill = true;
                    return;
                }

                if (edgeArray.Size == 4)
                {
                    face.MakeManifoldEdge(edgeArray[1], lastArray[3], false, out _, out _, out _);
                    edgeArray[2].PolyFace.MakeManifoldEdge(edgeArray[2], lastArray[2], false, out _, out _, out _);
                    edgeArray[3].PolyFace.MakeManifoldEdge(edgeArray[3], lastArray[1], false, out _, out _, out _);
                    successOfFill = true;
                    return;
                }

                FillInFiveSidedOrMoreSquareFace(face, out successOfFill);
                return;
            }
            else
            {
                var small = edgeArray;
                var large = lastArray;

                // After the swap, small holds the side with more edges.
                if (small.Size < large.Size)
                {
                    var tmp = small; small = large; large = tmp;
                }

                // A 2-edge flank opposite a side of another length stops with no fill and no
                // fallback.
                if (small.Size == 2)
                {
                    successOfFill = false;
                    return;
                }

                if (small.Size == 3 && large.Size == 1)
                {
                    MakeEdgeFromCornerToMidEdgeAndUpdateStructures(small[1], large.FirstElement);
                    successOfFill = true;
                    return;
                }

                if (small.Size == 4 && large.Size == 1)
                {
                    MakeEdgeFromCornerToMidEdgeAndUpdateStructures(small[2], large.FirstElement);
                    successOfFill = true;
                    return;
                }
            }
        }

        FillInFiveSidedOrMoreSquareFace(face, out successOfFill);
    }

    /// <summary>
    /// Matches both pairs of opposite sides by splitting, then cuts straight across from the inner
    /// vertices of the side with more edges. Each new edge is split to match the other pair of
    /// sides, and the resulting strips are filled recursively. Example: sides of 3, 2, 3 and 2
    /// edges get two cuts, each split once, which leaves strips of 1, 2, 1 and 2 edges that the
    /// recursion cuts once more.
    /// </summary>
    internal void FillInFiveSidedOrMoreSquareFace(IwPolyFace face, out bool successOfFill)
    {
        successOfFill = false;

        if (!Find4SidesOfQuad(face, out var sides))
        {
            IwAssert.Message("Possible Issue");
            successOfFill = false;
            return;
        }

        var side1 = sides[0];
        var side2 = sides[1];
        var side3 = sides[2];
        var side4 = sides[3];

        if (SyncronizeSides(side1, side3, false) != IwStatus.Success)
        {
            successOfFill = false;
            return;
        }

        if (SyncronizeSides(side2, side4, false) != IwStatus.Success)
        {
            successOfFill = false;
            return;
        }

        // Both pairs are now matched, so side1 and side3 have the same count, and so do side2 and
        // side4. The swap makes side1 the longer pair.
        if (side1.Size < side2.Size)
        {
            var tmp = side1; side1 = side2; side2 = tmp;
            var tmp2 = side3; side3 = side4; side4 = tmp2;
        }

        var newEdges = new IwTArray<IwPolyEdge>();
        var needToTryFillFaces = new IwTArray<IwPolyFace>();

        for (int j = 0; j < side1.Size - 1; j++)
        {
            var edge1 = side3[(side1.Size - 1) - j];
            var edge2 = side1[j + 1];

            edge1.PolyFace.MakeManifoldEdge(edge2, edge1, false, out var newEdge, out _, out var newFace);

            newEdge.StartVertex.ComputeValence();
            newEdge.EndVertex.ComputeValence();

            needToTryFillFaces.Add(newFace);
            // side2.Size - 1 new vertices on each cut give every strip as many edges along the cut
            // as the sides it spans.
            SplitEdge(newEdge, side2.Size - 1);
        }

        if (side2.Size > 1)
        {
            // After the cuts, the original face is one of the strips, so it is filled as well.
            needToTryFillFaces.Add(face);

            foreach (var needToTryFace in needToTryFillFaces)
                FillInFiveSidedOrMoreSquareFace(needToTryFace, out _);
        }

        // Reported as success once matching succeeds, whatever the recursive fills report.
        successOfFill = true;
    }

    /// <summary>
    /// Runs SplitPolyEdgeAndUpdateStructures on edge once for each entry in splitList, numSplits
    /// times in all. Each run places a vertex at the middle of what edge is then.
    /// </summary>
    internal void SplitEdge(IwPolyEdge edge, int numSplits)
    {
        var splitList = new IwTArray<IwVector3d>();

        for (int j = 0; j < numSplits; j++)
        {
            double param = 1.0 - (j + 1.0) / (numSplits + 1);
            var pos = edge.Evaluate(param);
            splitList.Add(pos);
        }

        foreach (var pos in splitList)
            SplitPolyEdgeAndUpdateStructures(edge, out _);
    }

    /// <summary>
    /// Inserts the new edge just before the side edge it precedes in the face loop, so the side
    /// stays in boundary order. With no such edge it is appended.
    /// </summary>
    internal void AddEdgeIntoSide(IwTArray<IwPolyEdge> side, IwPolyEdge edge)
    {
        for (int j = 0; j < side.Size; j++)
        {
            if (side[j].CWPolyEdge == edge)
            {
                side.InsertAt(j, edge);
                return;
            }
        }

        side.Add(edge);
    }

    /// <summary>
    /// Cleanup run before tracing, in a fixed order. Triangles are turned into valence-3 layouts
    /// twice, the second pass working on the result of the first. T-vertex corners are straightened
    /// before the valence and face repairs. Valence-2 vertices are removed again after the face
    /// fixes, and a final smooth settles every vertex on the mesh.
    /// </summary>
    internal void PrepareQuadMeshForTracing()
    {
        FixValence5WithTwoTrianglesAnd5Sided();
        ChangeTrianglesIntoValence3();
        ChangeTrianglesIntoValence3();
        Change5x3ToTwo5Sided();

        FlattenTVertexEdges(OrigPoly);

        Fix5ValenceVerticesWhenPossible();
        FixValence3In4SidedFaces();
        RemoveValence2Vertices();

        FixSixSidedFaces();
        RemoveValence2Vertices();

        FixVerticesWithTriangleAnd5Sided();

        SmoothVerticesOnMesh(OrigPoly.GetPolyVertices());
    }

    internal void RemoveValence2Vertices()
    {
        var vertices = OrigPoly.GetPolyVertices();
        // Collected first and removed afterward, so the vertex list is not changed while it is
        // being read.
        var found = new IwTArray<IwPolyVertex>();

        foreach (var vert in vertices)
            if (vert.ComputeValence() == 2)
                found.Add(vert);

        foreach (var badVert in found)
            OrigPoly.RemoveValence2Vertex(badVert);
    }

    /// <summary>
    /// Finds vertices that touch both a triangle and a face with more than four sides, where every
    /// face around lies within 30 degrees of their average normal. Around each such triangle, one
    /// half of every manifold edge at its vertices is removed, which merges those faces. Valence-2
    /// vertices left behind are cleared.
    /// </summary>
    internal void FixVerticesWithTriangleAnd5Sided()
    {
        var faces = new IwTArray<IwPolyFace>();
        var vertices = OrigPoly.GetPolyVertices();
        var targetFaces = new IwTArray<IwPolyFace>();

        foreach (var vert in vertices)
        {
            vert.GetPolyFaces(faces);

            bool has3Face = false;
            bool has5Face = false;
            IwPolyFace? found3Face = null;

            var averageNormal = IwVector3d.Zero;

            foreach (var poly in faces)
            {
                averageNormal += poly.GetNormal(true);

                int numEdges = poly.GetNumberOfPolyEdges();

                if (numEdges == 3)
                {
                    has3Face = true;
                    found3Face = poly;
                }

                if (numEdges > 4)
                    has5Face = true;
            }

            averageNormal.Unitize();

            if (!(has3Face && has5Face))
                continue;

            bool haveCoPlanarFacesFlag = true;

            foreach (var poly in faces)
            {
                var polyNormal = poly.GetNormal(false);
                if (polyNormal.AngleBetweenInDegrees(averageNormal) > 30.0)
                    haveCoPlanarFacesFlag = false;
            }

            if (haveCoPlanarFacesFlag)
                targetFaces.Add(found3Face!);
        }

        var halfEdges = new IwTArray<IwPolyEdge>();
        var halfEdges2 = new IwTArray<IwPolyEdge>();

        foreach (var face in targetFaces)
        {
            foreach (var vert in face.GetPolyVertices())
            {
                vert.GetStartingPolyEdges(halfEdges2);

                foreach (var testEdge in halfEdges2)
                {
                    if (halfEdges.DoesContainElement(testEdge))
                        continue;

                    // Takes one half-edge per edge, leaving out any whose Radial is already
                    // listed, so no edge is removed twice.
                    if (!testEdge.IsManifold() || !halfEdges.DoesContainElement(testEdge.Radial))
                        halfEdges.Add(testEdge);
                }
            }
        }

        IwPolyFace? dummyFace = null;

        foreach (var edge in halfEdges)
            OrigPoly.RemoveEdgeBetweenCoplanarFaces(edge, true, new IwVector3d(1, 1, 1), null, out dummyFace, false);

        RemoveValence2Vertices();
    }

    /// <summary>
    /// Splits triangles and 5-sided faces, leaving quads, faces of more than five sides, faces with
    /// a lamina edge and 5-sided faces with a T-vertex edge (50 degree tolerance). A 5-sided face
    /// gets one corner cut, which turns it into a quad and a triangle. Faces of any other size
    /// either lose a sliver edge or are split with midpoints joined to a centre vertex.
    /// </summary>
    internal void SplitTrianglesAnd5Sided()
    {
        var faces = OrigPoly.GetPolyFaces();

        foreach (var face in faces)
        {
            if (face.GetNumberOfPolyEdges() == 4)
                continue;

            if (face.GetNumberOfPolyEdges() > 5)
                continue;

            if (face.GetNumberOfPolyEdges() == 5)
            {
                var edgeBetweenT = ExtensionMethodsForSubDModeling.FindTVertexEdgeOfFace(face);
                if (edgeBetweenT != null && ExtensionMethodsForSubDModeling.IsTVertexEdge(edgeBetweenT, 50.0))
                    continue;
            }

            var edges = face.GetPolyEdges();
            bool isBoundaryFlag = false;

            foreach (var e in edges)
                if (e.IsLamina())
                    isBoundaryFlag = true;

            if (isBoundaryFlag)
                continue;

            if (edges.Size == 5)
            {
                var needsFill = new IwTArray<IwPolyFace>();

                foreach (var edge in edges)
                {
                    if (!edge.IsManifold() || edge.Radial.PolyFace.GetNumberOfPolyEdges() < 5)
                        continue;

                    needsFill.Add(edge.Radial.PolyFace);
                }

                // Neighbours with five or more sides, and then this face, are filled first. The
                // face's edges are read again because its count may have changed.
                if (needsFill.Size > 0)
                {
                    needsFill.Add(face);
                    foreach (var needFill in needsFill)
                        FillInFiveSidedOrMoreSquareFace(needFill, out bool filled);

                    face.GetPolyEdges(edges);
                }
            }

            if (edges.Size == 5)
            {
                double tout = 0.0;
                int outInt = 0;
                IwPolyEdge? vert4 = null;

                for (int j = 0; j < edges.Size; j++)
                {
                    var edge = edges[j];
                    // A vertex of valence over 4 takes priority as the cut corner, the last one
                    // found if there are several. Otherwise the corner with the largest crease
                    // angles on its two edges is used.
                    if (edge.StartVertex.ComputeValence() > 4)
                        vert4 = edge;

                    double test = edge.CalculateFaceDifferenceRadialAngleInDegrees() +
                                  edge.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();

                    if (test > tout)
                    {
                        tout = test;
                        outInt = j;
                    }
                }

                IwPolyEdge edgeToSplit;

                if (vert4 != null)
                    edgeToSplit = vert4;
                else
                    edgeToSplit = edges[outInt];

                var cornerEdge = edgeToSplit.CCWPolyEdge.CCWPolyEdge;
                MakeEdgeFromCornerToMidEdgeAndUpdateStructures(edgeToSplit, cornerEdge);
            }
            else
            {
                var midV = IwVector3d.Zero;
                double min = 1.7976931348623158e+307;
                IwPolyEdge? smallestEdge = null;

                foreach (var edge in edges)
                {
                    midV += edge.Evaluate(0.5);

                    double test = edge.CalculatePositiveCCWAngleDeg();
                    if (test < min)
                    {
                        min = test;
                        smallestEdge = edge;
                    }
                }

                // A sharp corner under 45 degrees, together with wide neighbouring corners that
                // add up to more than 200 degrees, means a sliver. The longer of its two edges is
                // removed instead of subdividing.
                if (min < 45.0 && smallestEdge!.StartVertex.ComputeValence() == 4)
                {
                    double corner1CCW = smallestEdge.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();
                    double corner2CW = smallestEdge.CWPolyEdge.Radial.CalculatePositiveCCWAngleDeg();

                    if (corner1CCW + corner2CW + min > 200.0)
                    {
                        double small = smallestEdge.Length();

                        if (smallestEdge.CWPolyEdge.Length() > small)
                        {
                            if (EdgeToBranchMap.ContainsKey(smallestEdge.CWPolyEdge))
                                IwAssert.Throw(IwThrowExceptions.UnhandledCase);

                            OrigPoly.RemoveEdgeBetweenCoplanarFaces(smallestEdge.CWPolyEdge, true, null);
                        }
                        else
                        {
                            if (EdgeToBranchMap.ContainsKey(smallestEdge))
                                IwAssert.Throw(IwThrowExceptions.UnhandledCase);

                            OrigPoly.RemoveEdgeBetweenCoplanarFaces(smallestEdge, true, null);
                        }

                        continue;
                    }
                }

                // The average of the edge midpoints. For a triangle this equals the centroid.
                midV /= edges.Size;

                int count = 0;

                foreach (var edge in edges)
                {
                    var mid = edge.Evaluate(0.5);
                    count++;

                    SplitPolyEdgeAndUpdateStructures(edge, out var newEdge);
                    // Split vertices are frozen. Frozen flags are cleared again on the next tree
                    // reset.
                    newEdge.StartVertex.IsFrozen = true;

                    // The first split point is joined to a new vertex at the centre. Each later
                    // split point is joined by MakeManifoldEdge to the edge two steps clockwise of
                    // its own.
                    if (count == 1)
                    {
                        edge.PolyFace.MakeSingleVertexLoop(midV, edge.Tolerance, out var v, out _, out _);
                        edge.PolyFace.MakeEdgeToSingleVertexLoop(newEdge, v, out _);
                    }
                    else if (count > 1)
                    {
                        edge.PolyFace.MakeManifoldEdge(newEdge, edge.CWPolyEdge.CWPolyEdge, false, out _, out _, out _);
                    }
                }
            }
        }
    }

    /// <summary>
    /// For each 5-sided face with a T-vertex edge, straightens the T vertex. If its corner angle is
    /// 30 degrees or more away from 180, the vertex moves to the midpoint of its two neighbours.
    /// Example: 140 degrees is 40 away, so the vertex moves; 160 degrees is left alone.
    /// </summary>
    internal void FlattenTVertexEdges(IwPolyBrep poly)
    {
        var faces = poly.GetPolyFaces();

        foreach (var face in faces)
        {
            if (face.GetNumberOfPolyEdges() != 5)
                continue;

            var tEdge = ExtensionMethodsForSubDModeling.FindTVertexEdgeOfFace(face);

            if (tEdge == null)
                continue;

            double ang = tEdge.CalculatePositiveCCWAngleDeg();

            if (Math.Abs(180.0 - ang) < 30.0)
                continue;

            face.GetPolyEdges();

            {
                var pos = (tEdge.EndPoint + tEdge.CWPolyEdge.StartPoint) / 2.0;
                tEdge.StartVertex.Point = pos;
            }
        }
    }

    /// <summary>
    /// Removes triangles in four phases. First, edges shared by two triangles whose ends have
    /// valence over 3 are removed, leaving 3 + 3 - 2 = 4 sides. Then each remaining interior
    /// triangle loses one edge. Next, edges joining two valence-3 vertices between large faces are
    /// squeezed. Last, a triangle beside a 5-sided face is merged with it (3 + 5 - 2 = 6 sides) and
    /// the result is filled.
    /// </summary>
    internal void ChangeTrianglesIntoValence3()
    {
        var edges = OrigPoly.GetPolyEdges();
        var edgesUsed = new HashSet<IwPolyEdge>();

        foreach (var edge in edges)
        {
            if (edgesUsed.Contains(edge))
                continue;

            if (!edge.IsManifold())
                continue;

            if (edge.PolyFace == null || edge.PolyFace.GetNumberOfPolyEdges() != 3)
                continue;

            var testEdge = edge.Radial;

            if (testEdge.PolyFace == null || testEdge.PolyFace.GetNumberOfPolyEdges() != 3)
                continue;

            // Skipping an edge whose Radial is already listed keeps each shared edge from being
            // queued twice.
            if (edgesUsed.Contains(testEdge))
                continue;

            if (edge.StartVertex.ComputeValence() <= 3 || edge.EndVertex.ComputeValence() <= 3)
                continue;

            edgesUsed.Add(edge);
        }

        foreach (var theEdge in edgesUsed)
            OrigPoly.RemoveEdgeBetweenCoplanarFaces(theEdge, true, null);

        var theFaces = new IwTArray<IwPolyEdge>();

        foreach (var face in OrigPoly.GetPolyFaces())
        {
            // Faces merged away by earlier removals in this loop are disposed and skipped.
            if (face.IsDisposed || face.GetNumberOfPolyEdges() != 3)
                continue;

            bool boundary = false;
            IwPolyEdge? lowEdge = null;
            double lowest = 1.7976931348623158e+307;
            double highestVal = 0.0;

            face.GetPolyEdges(theFaces);

            foreach (var test in theFaces)
            {
                if (test.IsLamina())
                {
                    boundary = true;
                    break;
                }

                // testD is the corner angle left at the start of test once test is removed, made
                // from its own face's angle plus the neighbour face's angle at the same vertex.
                // testd2 is the same at the end of test.
                double testD = test.CalculatePositiveCCWAngleDeg() +
                             test.Radial.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                double testd2 = test.Radial.CalculatePositiveCCWAngleDeg() +
                              test.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                double testHighD = Math.Min(testD, testd2);
                double highD = Math.Max(testD, testd2);

                if (testHighD < lowest)
                {
                    lowEdge = test;
                    lowest = testHighD;
                    highestVal = highD;
                }
            }

            if (boundary)
                continue;

            // The edge with the smallest of the two merged angles is chosen. It is removed only if
            // its other merged angle exceeds 135 degrees; otherwise the first edge bordering a
            // face of more than four sides with no T-vertex edge is removed.
            if (highestVal > 135.0)
            {
                OrigPoly.RemoveEdgeBetweenCoplanarFaces(lowEdge!, true, null);
                continue;
            }
            
            foreach (var testEdge in theFaces)
            {
                if (testEdge.IsManifold() &&
                    testEdge.Radial.PolyFace.GetNumberOfPolyEdges() > 4 &&
                    testEdge.Radial.PolyFace.FindTVertexEdgeOfFace() == null)
                {
                    OrigPoly.RemoveEdgeBetweenCoplanarFaces(testEdge, true, null);
                    break;
                }
            }
        }

        foreach (var edge in OrigPoly.GetPolyEdges())
        {
            if (!edge.IsManifold())
                continue;

            if (edge.StartVertex.ComputeValence() != 3 || edge.EndVertex.ComputeValence() != 3)
                continue;

            if (edge.PolyFace.GetNumberOfPolyEdges() <= 4)
                continue;

            if (edge.Radial.PolyFace.GetNumberOfPolyEdges() <= 4)
                continue;

            if (edge.CWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                continue;

            if (edge.CCWPolyEdge.Radial.PolyFace.GetNumberOfPolyEdges() != 4)
                continue;

            // An edge joining two valence-3 vertices between two larger faces, with quads past
            // both of its ends, is collapsed with SqueezeEdge.
            OrigPoly.SqueezeEdge(edge, edge.StartVertex, true, true);
        }

        OrigPoly.RemoveValence2VerticesAndDeleteDuplicateFaces();

        var remEdges = OrigPoly.GetPolyEdges();
        var doGet = new IwTArray<IwPolyEdge>();

        foreach (var edge in remEdges)
        {
            if (edge.PolyFace == null || edge.PolyFace.GetNumberOfPolyEdges() != 3)
                continue;

            if (edge.Radial == null || edge.Radial.PolyFace == null || edge.Radial.PolyFace.GetNumberOfPolyEdges() != 5)
                continue;

            doGet.Add(edge);
        }

        foreach (var cornerEdge in doGet)
        {
            var cornerEdgeCCW = cornerEdge.CCWPolyEdge;

            // The CCW edge is kept beforehand because it survives the removal and leads to the
            // merged face that is then filled.
            OrigPoly.RemoveEdgeBetweenCoplanarFaces(cornerEdge, true, null);
            FillInFiveSidedOrMoreSquareFace(cornerEdgeCCW.PolyFace, out _);
        }
    }
}
