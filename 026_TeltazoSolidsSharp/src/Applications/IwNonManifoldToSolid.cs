/*
 * Converts the creator's non-manifold poly brep into a solid-like shape by sorting faces into an
 * exterior set and an interior set of their mates, then deleting, splitting and refilling the
 * faces around non-manifold edges, vertices and laminas. InteriorExteriorCleanup is the main
 * sequence: small-shell cleanup, face classification, non-manifold splitting and deletion, lamina
 * corner filling, a second classification, and finally MakeManifoldAgain on the exterior set.
 * ExteriorFaces and InteriorFaces are shared state that later steps read, so FindExteriorFaces
 * must run before FindInteriorFaces, and ExpandInteriorExteriorFaces needs both sets. Separate
 * routines remove exterior laminas by ray firing and bridge nearby lamina vertices with wire edges
 * before building faces on them.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;
internal class IwNonManifoldToSolid
{
    /// <summary>
    /// Poly and the distance properties below read through Creator on every access, so they always
    /// reflect the creator's current poly and settings.
    /// </summary>
    internal IwCreateFacesOnWirePolyBrep Creator { get; set; }
    internal IwPolyBrep Poly => Creator.Poly;
    internal double ClearenceDistance => Creator.ClearenceDistance;
    internal double ShellDistance => Creator.ShellDistance;
    internal bool NotClosedSolid { get; set; }

    /// <summary>
    /// Null until FindExteriorFaces runs; each classification rebuilds it and then contracts and
    /// expands it in place.
    /// </summary>
    internal HashSet<IwPolyFace> ExteriorFaces { get; set; }
    /// <summary>
    /// Holds the mates of the contracted exterior faces, then grows during expansion; null until
    /// FindInteriorFaces runs.
    /// </summary>
    internal HashSet<IwPolyFace> InteriorFaces { get; set; }

    internal IwNonManifoldToSolid(IwCreateFacesOnWirePolyBrep creator, bool notClosedSolid)
    {
        NotClosedSolid = notClosedSolid;
        Creator = creator;
    }
    /// <summary>
    /// A shell is kept when it has more than one hundredth of all faces (integer division), more
    /// than 20 faces, and more than a quarter of its faces flagged exterior. Example: 5000 faces in
    /// the poly gives a size threshold of 50; a 60-face shell then needs at least 16 exterior
    /// faces, since 60 / 4 = 15 must be exceeded.
    /// </summary>
    internal HashSet<IwPolyShell> FindNonManifoldShellsToKeep()
    {
        IwTArray<IwPolyFace> allFaces2 = Poly.GetPolyFaces();
        HashSet<IwPolyShell> shellsToKeep = [];
        var stackFaces = IwPolyFace.CreateArray();
        foreach(IwPolyShell shell in Poly.GetPolyShells())
        {
            // The same scratch array is passed for every shell.
            shell.GetPolyFaces(stackFaces);
            if (stackFaces.Size > allFaces2.Size/100 && stackFaces.Size>20)
            {
                int exteriorCount = 0;
                foreach (IwPolyFace face in stackFaces)
                {
                    if (face.IsExteriorFace)
                    {
                        exteriorCount ++;
                    }
                }
                if (exteriorCount > stackFaces.Size / 4)
                {
                    shellsToKeep.Add(shell);
                }
            }
        }
        return shellsToKeep;
    }

    /// <summary>
    /// Groups exterior-flagged faces into edge-connected patches and keeps only patches with at
    /// least minAdjacentFaceCount faces. Faces of a rejected patch still go into usedFaces, so
    /// every face is visited once and a small patch cannot be revisited through a different seed.
    /// Example: with a minimum of 30, a 29-face patch is dropped and none of its faces can join a
    /// later patch.
    /// </summary>
    internal void FindExteriorFaces(int minAdjacentFaceCount)
    {
        
        ExteriorFaces = [];
        IwTArray<IwPolyFace> allFaces2 = Poly.GetPolyFaces();
        HashSet<IwPolyFace> usedFaces = [];
        IwTArray<IwPolyFace> connectedFaces = IwPolyFace.CreateArray();
        foreach (IwPolyFace face in allFaces2)
        {
            // Faces already reached by an earlier flood fill are skipped.
            if (usedFaces.Contains(face))
                continue;
            if (face.IsExteriorFace)
            {
                FindConnectedExteriorFaces(face, usedFaces, connectedFaces);
                if (connectedFaces.Size >= minAdjacentFaceCount)
                {
                    foreach (IwPolyFace connectedFace in connectedFaces)
                    {
                        ExteriorFaces.Add(connectedFace);
                    }
                }
            }
        }
    }



    /// <summary>
    /// Per-thread scratch arrays for the flood fill below, created on a thread's first call and
    /// reused afterwards so repeated fills do not allocate.
    /// </summary>
    [ThreadStatic]
    private static IwTArray<IwPolyFace> faceStack_FindConnectedExteriorFaces;
    [ThreadStatic]
    private static IwTArray<IwPolyEdge> faceEdges_FindConnectedExteriorFaces;
    [ThreadStatic]
    private static IwTArray<IwPolyEdge> faceEdges2_FindConnectedExteriorFaces;

    /// <summary>
    /// Depth-first flood fill from startFace across non-lamina edges into radial faces that are
    /// flagged exterior. connectedFaces is reset first and receives the start face and every face
    /// reached. A face is marked in usedFaces when it is pushed, so no face enters the stack twice,
    /// and the caller's later fills cannot claim it again.
    /// </summary>
    internal void FindConnectedExteriorFaces(IwPolyFace startFace, HashSet<IwPolyFace> usedFaces, IwTArray<IwPolyFace> connectedFaces)
    {
        connectedFaces.ReSet();
        if (faceStack_FindConnectedExteriorFaces == null)
        {
            faceStack_FindConnectedExteriorFaces = IwPolyFace.CreateArray();
            faceEdges_FindConnectedExteriorFaces = IwPolyEdge.CreateArray();
            faceEdges2_FindConnectedExteriorFaces = IwPolyEdge.CreateArray();
        }
        IwTArray<IwPolyFace> faceStack = faceStack_FindConnectedExteriorFaces;
        IwTArray<IwPolyEdge> faceEdges = faceEdges_FindConnectedExteriorFaces;
        faceStack.Add(startFace);
        connectedFaces.Add(startFace);
        usedFaces.Add(startFace);

        while (faceStack.Size > 0)
        {
            var currentFace = faceStack.LastElement;
            faceStack.RemoveLast();
            currentFace.GetPolyEdges(faceEdges);
            IwVector3d normalCurrent = currentFace.GetNormal(true);
            foreach (IwPolyEdge edge in faceEdges)
            {
                // A lamina edge has no radial face to cross into.
                if (!edge.IsLamina())
                {
                    IwPolyFace radial = edge.Radial.PolyFace;
                    if (usedFaces.Contains(radial))
                        continue;
                    if (radial.IsExteriorFace)
                    {
                        faceStack.Add(radial);
                        usedFaces.Add(radial);
                        connectedFaces.Add(radial);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the edge sectors around the vertex as one flat edge array plus a size per sector. With
    /// two or more sectors, the first kept sector stays on the vertex, and the edges of every other
    /// kept sector move to a new vertex at the same point and tolerance. A sector is skipped when
    /// one of its edges was already collected as a same-start-vertex non-manifold radial of a kept
    /// sector's edge. Returns true whenever two or more sectors exist, even if newVertices ends up
    /// empty.
    /// </summary>
    internal bool CanSplitNonManifoldVertex(IwPolyVertex vertex, out IwTArray<IwPolyVertex> newVertices)
    {
        newVertices = null;
        var edges = IwPolyEdge.CreateArray();
        IwTArray<int> sectorSizeArray = new();
        IwTArray<IwPolyEdge> allNonManifoldEdges = new();
        HashSet<IwPolyEdge> foundEdges = [];
        vertex.FindConnectedEdgeSectors(edges,sectorSizeArray);
        if (sectorSizeArray.Size > 1)
        {
            newVertices = new();

            IwTArray<IwTArray<IwPolyEdge>> edgeSectorsToKeep = new();
            // startIndex walks the flat edges array. Kept sectors advance it edge by edge while
            // copying, and skipped sectors advance it by their whole size. Example: sizes [3,2,4]
            // start at indices 0, 3 and 5.
            int startIndex = 0;
            for (int i = 0; i < sectorSizeArray.Size; i++)
            {
                bool foundExisting = false;
                for (int j = 0; j < sectorSizeArray[i]; j++)
                {
                    if (foundEdges.Contains(edges[j + startIndex]))
                    {
                        foundExisting = true;
                        break;
                    }
                }
                if (!foundExisting)
                {
                    IwTArray<IwPolyEdge> startEdges = new();
                    edgeSectorsToKeep.Add(startEdges);
                    for (int j = 0; j < sectorSizeArray[i]; j++)
                    {
                        startEdges.Add(edges[startIndex++]);

                        startEdges.LastElement.GetAllNonManifoldRadialsWithSameStartVertex(allNonManifoldEdges);
                        foreach (IwPolyEdge edge in allNonManifoldEdges)
                        {
                            foundEdges.Add(edge);
                        }
                    }
                }
                else
                    startIndex += sectorSizeArray[i];
            }

            // Index 0 is skipped, so the first kept sector stays attached to the original vertex.
            for (int edgeSetIndex = 1; edgeSetIndex < edgeSectorsToKeep.Size; edgeSetIndex++) {
                IwPolyVertex newVertex = new IwPolyVertex(vertex.Point, vertex.Tolerance);
                Poly.VertexListHead.PostInsert(newVertex);
                foreach (IwPolyEdge edge in edgeSectorsToKeep[edgeSetIndex])
                {
                    vertex.RemovePolyEdge(edge);
                    newVertex.AddPolyEdge(edge);
                }
                newVertices.Add(newVertex);
            }

            return true;
        }
        return false;
    }


    /// <summary>
    /// Runs in three phases. First, non-manifold edges touching a kept shell have their radial
    /// links rewired so two edges of the cycle detach from each other. Second, every vertex that
    /// now has several edge sectors is split, and its copies are pulled halfway toward their
    /// neighbours. Third, recorded pairs that still join the same two vertices are relinked along
    /// the next edges around, and the vertices of those edges are split again with a stronger 0.85
    /// pull.
    /// </summary>
    internal void SplitAndAverageNonManifoldEdgesAndVertices()
    {
        var shellWithNormalizedNormalsSet = FindNonManifoldShellsToKeep();
        IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
        IwTArray<IwPolyEdge> allRadials = IwPolyEdge.CreateArray();
        IwTArray<IwPolyEdge> allEdgeStackToSplit = IwPolyEdge.CreateArray();
        IwTArray<IwPolyEdge> allRadialStackToSplit = IwPolyEdge.CreateArray();
        foreach (IwPolyEdge anyEdge in allEdges)
        {
            if (anyEdge.IsNonManifold())
            {
                anyEdge.GetAllNonManifoldRadials(allRadials);
                // Only a radial cycle of exactly eight edges is rewired; any other count raises an
                // assert message and leaves the edge as it is.
                if (allRadials.Size != 8)
                    IwAssert.Message("Unhandled case in SplitAndAverageNonManifoldEdgesAndVertices");
                else
                {
                    // The first radial whose face lies in a kept shell is chosen; edges with no
                    // radial in a kept shell are not rewired.
                    IwPolyEdge edge1 = null;
                    foreach (IwPolyEdge edge in allRadials)
                    {
                        if (shellWithNormalizedNormalsSet.Contains(edge.PolyFace.PolyShell))
                        {
                            edge1 = edge;
                            break;
                        }
                    }
                    if (edge1 == null)
                        edge1 = anyEdge;
                    else
                    {
                        // Mate, then the mate's radial, then that edge's mate reaches the
                        // neighbouring edge on the other side of the cycle. edge1 and its former
                        // radial edge2 are each linked to such a neighbour, so they no longer face
                        // each other. The pair is recorded for the third phase.
                        IwPolyEdge edgeMate1 = edge1.Mate.Radial.Mate;
                        IwPolyEdge edge2 = edge1.Radial;
                        IwPolyEdge edgeMate2 = edge2.Mate.Radial.Mate;
                        allEdgeStackToSplit.Add(edge1);
                        allRadialStackToSplit.Add(edge2);
                        edge1.Radial = edgeMate1;
                        edgeMate1.Radial = edge1;
                        edge2.Radial = edgeMate2;
                        edgeMate2.Radial = edge2;
                    }
                }
            }
        }
        // Each split vertex and its copies start at the same point. Averaging each with weight 0.5
        // moves every copy toward its own sector's neighbours, which separates them.
        foreach (IwPolyVertex vert in Poly.GetPolyVertices())
        {
            if (CanSplitNonManifoldVertex(vert, out IwTArray<IwPolyVertex> newVertices))
            {
                foreach (IwPolyVertex vert2 in newVertices)
                {
                    AverageVertex(vert2, 0.5);
                }
                AverageVertex(vert, 0.5);
            }
        }

        IwTArray<IwPolyEdge> resplitEdges = IwPolyEdge.CreateArray();
        IwTArray<IwPolyEdge> resplitMateEdges = IwPolyEdge.CreateArray();
        for (int i = 0; i < allEdgeStackToSplit.Size; i++)
        {
            IwPolyEdge edge1 = allEdgeStackToSplit[i];
            IwPolyEdge edge1Mate = allRadialStackToSplit[i];
            // Only pairs whose edges still run between the same two vertices in opposite
            // directions are handled, meaning the vertex splitting did not separate them.
            if ((edge1.StartVertex == edge1Mate.EndVertex) && (edge1.EndVertex == edge1Mate.StartVertex))
            {
                // The pair is linked back to each other, and their previous radials are linked to
                // each other, closing the cycle as it was before the first phase.
                IwPolyEdge edgeRadial1 = edge1.Radial;
                IwPolyEdge edgeMateRadial = edge1Mate.Radial;
                edge1.Radial = edge1Mate;
                edge1Mate.Radial = edge1;
                edgeRadial1.Radial = edgeMateRadial;
                edgeMateRadial.Radial = edgeRadial1;

                edge1 = edge1.Mate;

                //edge1Mate is already on edge2, so we need to go the next one
                IwPolyEdge edge2 = edge1.Mate.Radial.Mate;
                IwPolyEdge edge2Mate = edge1.Radial;
                IwPolyEdge edge2MateMate = edge2Mate.Mate.Radial.Mate;
                // edge1 now refers to the mate side; it and the edge across from it are recorded
                // so their vertices are split again below.
                resplitEdges.Add(edge1);
                resplitMateEdges.Add(edge2Mate);
                edge1.Radial = edge2;
                edge2.Radial = edge1;
                edge2Mate.Radial = edge2MateMate;
                edge2MateMate.Radial = edge2Mate;
            }
        }

        // Both endpoints of each re-split edge are split again, and their copies move with weight
        // 0.85, more strongly than in the 0.5 pass.
        for (int i = 0; i < resplitEdges.Size; i++)
        {
            IwPolyEdge edge1 = resplitEdges[i];
            if (CanSplitNonManifoldVertex(edge1.StartVertex, out IwTArray<IwPolyVertex> newVertices))
            {
                foreach (IwPolyVertex vert2 in newVertices)
                {
                    AverageVertex(vert2, 0.85);
                }
                AverageVertex(edge1.StartVertex, 0.85);
            }
            if (CanSplitNonManifoldVertex(edge1.EndVertex, out IwTArray<IwPolyVertex> newVertices2))
            {
                foreach (IwPolyVertex vert2 in newVertices2)
                {
                    AverageVertex(vert2, 0.85);
                }
                AverageVertex(edge1.EndVertex, 0.85);
            }
        }
    }

    /// <summary>
    /// Moves the vertex toward the centroid of the end points of its outgoing edges: new point = (1
    /// - w) * point + w * centroid. Example: point (0,0,0), end points (2,0,0) and (0,2,0), and w =
    /// 0.5 give centroid (1,1,0) and new point (0.5,0.5,0).
    /// </summary>
    internal void AverageVertex(IwPolyVertex vertex, double weightOfAverage)
    {
        IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
        vertex.GetStartingPolyEdges(edges);
        IwVector3d sumPt = IwVector3d.Zero;
        foreach (IwPolyEdge edge in edges)
        {
            sumPt += edge.EndPoint;
        }
        IwVector3d averagePt = sumPt / edges.Size;
        vertex.Point = ((1-weightOfAverage)*vertex.Point + weightOfAverage * averagePt);
    }

    /// <summary>
    /// Debug display that erases the view, draws the poly, then outlines each exterior face's
    /// loops; it reads ExteriorFaces, so that set must already exist.
    /// </summary>
    internal void DrawExterior()
    {
        Gfx.Erase();
        Poly.DrawAndShow();
        foreach (IwPolyFace face in ExteriorFaces)
        {
            face.DrawLoops();
        }
        GfxShortcuts.Show();
    }
    /// <summary>
    /// The order matters. Exterior patches of 30 or more faces are found and then peeled by three
    /// rings. Interior faces become the mates of what remains, and the expansion then grows both
    /// sets and deletes every face outside them.
    /// </summary>
    internal void ExteriorInteriorFaceProcessing()
    {
        FindExteriorFaces(30);
        ContractExteriorFacesFaces(3);
        FindInteriorFaces();
        ExpandInteriorExteriorFaces();
    }

    /// <summary>
    /// Flood fill from startFace across manifold edges only, so the patch stops at lamina and
    /// non-manifold edges. It returns polyFaces2, the array that the hash array polyFaces was built
    /// over, which holds the collected faces.
    /// </summary>
    internal IwTArray<IwPolyFace> CollectFacesToNonManifold(IwPolyFace startFace)
    {
        IwTArray<IwPolyEdge> allEdges = startFace.GetPolyEdges();
        IwTArray<IwPolyFace> polyFaces2 = IwPolyFace.CreateArray();
        IwHashArray<IwPolyFace> polyFaces = new(polyFaces2, 20);
        IwTArray<IwPolyFace> polyFacesStack = IwPolyFace.CreateArray();

        polyFaces.AddUnique(startFace);
        polyFacesStack.Add(startFace);
        while (polyFacesStack.Size > 0)
        {
            var currentFace = polyFacesStack.PopLastElement();
            // The edge array taken from startFace is refilled for each face popped from the stack.
            currentFace.GetPolyEdges(allEdges);
            foreach (IwPolyEdge edge in allEdges)
            {
                if (edge.IsManifold())
                {
                    IwPolyFace radialFace = edge.Radial.PolyFace;
                    if (!polyFaces.Contains(radialFace))
                    {
                        polyFaces.AddUnique(radialFace);
                        polyFacesStack.Add(radialFace);
                    }
                }
            }
        }
        return polyFaces2;

    }
    /// <summary>
    /// Rebuilds shells, then splits each shell of at most 30 faces into manifold-connected patches.
    /// When a shell has two or more patches and some patch contains an edge that is both manifold
    /// and frozen, every patch with no such edge is deleted. Example: a 20-face shell split into a
    /// 12-face patch with 4 such edges and an 8-face patch with none loses the 8-face patch. Shells
    /// with a single patch or with no such edge are left unchanged.
    /// </summary>
    internal void CleanUpSmallShells()
    {
        Poly.BuildNonManifoldRegionsAndShells();
        IwTArray<IwPolyShell> allShells = Poly.GetPolyShells();
        IwTArray<IwTArray<IwPolyFace>> allFacesArray = new();
        IwTArray<int> allFacesArrayLaminaCount = new();
        HashSet<IwPolyFace> usedFaces = [];
        IwTArray<IwPolyFace> stackFaces = IwPolyFace.CreateArray();
        IwTArray<IwPolyEdge> allEdges = IwPolyEdge.CreateArray();
        HashSet<IwPolyFace> facesToDelete = [];
        foreach(IwPolyShell shell in allShells)
        {
            // allShells is fetched once before any deletion, so it can hold shells that have been
            // disposed by the time they are reached.
            if (shell.IsDisposed)
                continue;
            shell.GetPolyFaces(stackFaces);
            if (stackFaces.Size > 30)
                continue;
            foreach (IwPolyFace face in stackFaces)
            {
                // Faces already collected into a patch are not used as seeds again.
                if (usedFaces.Contains(face))
                    continue;
                IwTArray<IwPolyFace> newPlan = CollectFacesToNonManifold(face);
                allFacesArray.Add(newPlan);
                foreach (IwPolyFace currentFace in newPlan)
                { 
                    usedFaces.Add(currentFace);
                }
            }
            if (allFacesArray.Size >= 2)
            {
                int totalLaminaCount = 0;
                foreach (IwTArray<IwPolyFace> faces in allFacesArray)
                {
                    int laminaCount = 0;
                    foreach (IwPolyFace face in faces)
                    {
                        face.GetPolyEdges(allEdges);
                        foreach(IwPolyEdge edge in allEdges)
                        {
                            // Only edges that are both manifold and frozen are counted.
                            if (edge.IsManifold() && edge.IsFrozen)
                                laminaCount ++;
                        }
                    }
                    totalLaminaCount += laminaCount;
                    allFacesArrayLaminaCount.Add(laminaCount);
                }
                if (totalLaminaCount > 0)
                {
                    facesToDelete.Clear();
                    for (int i = 0; i < allFacesArrayLaminaCount.Size; i++)
                    {
                        if (allFacesArrayLaminaCount[i] == 0)
                        {
                            foreach(IwPolyFace face in allFacesArray[i])
                                facesToDelete.Add(face);
                        }
                    }
                    Poly.DeletePolyFaces(facesToDelete, false, true, true);
                }
            }
            // The per-shell patch lists are cleared after every shell, so no patch carries over
            // into the next shell's list.
            allFacesArray.DisposeContents();
            allFacesArray.ReSet();
            allFacesArrayLaminaCount.ReSet();
        }
    }

    /// <summary>
    /// Diagnostic stages are reported between steps so the poly can be inspected at each point.
    /// Classification runs twice, because deletions, splits and lamina filling change the faces.
    /// MakeManifoldAgain receives the exterior set computed after the last topology change.
    /// </summary>
    internal void InteriorExteriorCleanup()
    {
        IwShellingExec.ReportDiagnosticStage("interior-exterior-input", Poly);
        CleanUpSmallShells();

        ExteriorInteriorFaceProcessing();

        // Runs before and after the non-manifold splitting and deletion, since those steps can
        // leave new faces whose corners are all lamina vertices.
        DeleteThreeWireVertexFaces();
        SplitAndAverageNonManifoldEdgesAndVertices();
        IwShellingExec.ReportDiagnosticStage("nonmanifold-sector-splitting", Poly);
        DeleteFacesAroundNonManifoldEdgesAndVertices();
        IwShellingExec.ReportDiagnosticStage("nonmanifold-face-deletion", Poly);
        DeleteThreeWireVertexFaces();

        IwTArray<IwPolyFace> addedFaces7 = new IwTArray<IwPolyFace>();
        // The lamina corner fill runs twice with the same output array.
        Creator.FillLaminaCornersWithTriangles(false, addedFaces7);
        Creator.FillLaminaCornersWithTriangles(false, addedFaces7);

        ExteriorInteriorFaceProcessing();

        IwShellingExec.ReportDiagnosticStage("before-make-manifold", Poly);
        Poly.MakeManifoldAgain(ExteriorFaces);
        IwShellingExec.ReportDiagnosticStage("after-make-manifold", Poly);
    }

    /// <summary>
    /// Fires 20 rays from points offset around the edge midpoint. For i = 1 to 10 the directions
    /// are -normal plus or minus i/20 of the binormal; for example, i = 10 gives -n ± 0.5 b before
    /// unitizing. A miss or a hit on a face whose normal opposes the ray counts against the edge.
    /// The edge is judged outside when more than 15 of the 20 rays count against it, that is, when
    /// at most 4 rays hit a face whose normal points the same way.
    /// </summary>
    internal bool IsEdgeOutsideMeshWithRayFire(IwPolyEdge edge, IwMesh mesh)
    {
        IwVector3d edgeNormal = edge.PolyFace.GetNormal(true);
        IwVector3d edgeBinormal = edge.ComputeBinormal();
        IwVector3d pNormalAdjustedStartPoint = edge.Evaluate(0.5);
        int goodCount = 0;
        int badCount = 0;
        int hitCount = 0;
        for (int i = 1; i < 11; i++)
        {
            IwVector3d v1 = -edgeNormal + i * edgeBinormal / 20.0;
            IwVector3d v2 = -edgeNormal - i * edgeBinormal / 20.0;
            // The offsets use v1 and v2 before Unitize, so the offset length scales with the
            // unnormalized direction times ten tolerances.
            IwVector3d pNewStartPoint = pNormalAdjustedStartPoint + v1 * Poly.Tolerance*10;

            IwVector3d pNewStartPoint2 = pNormalAdjustedStartPoint + v2 * Poly.Tolerance*10;

            v1.Unitize();
            v2.Unitize();
            // A length near the largest double makes the ray effectively unbounded.
            mesh.RayFireOnMesh(pNewStartPoint, v1, 1.7976931348623158e+307, this.Poly.Tolerance, out var hit, out var hitPoint, out var hitNormal, out var _);
            if (hit==false)
                hitCount++;
            else if (hitNormal.Dot(v1) > 0)
                goodCount++;
            else
                badCount++;
            mesh.RayFireOnMesh(pNewStartPoint2, v2, 1.7976931348623158e+307, this.Poly.Tolerance, out hit, out hitPoint, out hitNormal, out _);
            if (hit==false)
                hitCount++;
            else if (hitNormal.Dot(v2) > 0)
                goodCount++;
            else
                badCount++;
        }
        if (badCount+hitCount > 15)
            return true;
        return false;
    }

    /// <summary>
    /// Returns at once when the poly has no lamina edges. Otherwise it runs up to ten rounds:
    /// reclassify faces, build a mesh from the exterior faces, and flood from each exterior lamina
    /// edge, marking faces whose edges the ray test judges outside. Marked faces are deleted until
    /// a round finds none. Wire edges are removed next. Exterior faces hanging at a vertex with
    /// only two outgoing edges, both lamina, are then trimmed in up to ten more rounds before a
    /// final reclassification.
    /// </summary>
    internal void RayFireAndRemoveExteriorLaminas()
    {
        IwTArray<IwPolyEdge> allEdges2 = Poly.GetPolyEdges();
        bool switchOn = false;
        foreach (var edge in allEdges2)
        {
            if (edge.IsLamina())
            {
                switchOn = true;
                break;
            }
        }
        if (!switchOn)
            return;
        HashSet<IwPolyFace> badFaces = [];
        // edgesUsed2 is not cleared between rounds, so an edge tested in one round is not tested
        // again in later rounds.
        HashSet<IwPolyEdge> edgesUsed2 = [];
        IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
        IwTArray<IwPolyEdge> dynStackArray = IwPolyEdge.CreateArray();
        for (int k = 0; k < 10; k++)
        {
            badFaces.Clear();
            ExteriorInteriorFaceProcessing();
            IwTArray<IwPolyFace> meshFaces = new IwTArray<IwPolyFace>(ExteriorFaces);
            IwMesh mesh = Poly.CreateMeshStructureFromPolyBrep(meshFaces, false);
            IwBVHTree tree = mesh.BVHTree;
            IwTArray<IwPolyEdge> edgeStack = IwPolyEdge.CreateArray();
            foreach (var edge2 in allEdges)
            {
                if (ExteriorFaces.Contains(edge2.PolyFace) == false || edge2.IsLamina() == false)
                    continue;
                edgeStack.Add(edge2);
                while (edgeStack.Size > 0)
                {
                    IwPolyEdge edge3 = edgeStack.PopLastElement();
                    if (edgesUsed2.Contains(edge3))
                        continue;
                    edgesUsed2.Add(edge3);
                    edgesUsed2.Add(edge3.Mate);
                    // When an edge is outside, the flood continues through the other non-lamina
                    // edges of its face into exterior faces not yet marked, spreading the removal
                    // across connected outside faces.
                    if (IsEdgeOutsideMeshWithRayFire(edge3, mesh))
                    {
                        lock (badFaces)
                        {
                            badFaces.Add(edge3.PolyFace);
                        }
                        edge3.PolyFace.GetPolyEdges(dynStackArray);
                        foreach (IwPolyEdge faceEdge in dynStackArray)
                        {
                            if (edgesUsed2.Contains(faceEdge) == false && faceEdge.IsLamina() == false)
                            {
                                IwPolyEdge radial = faceEdge.Radial;
                                if (ExteriorFaces.Contains(radial.PolyFace) && badFaces.Contains(radial.PolyFace) == false)
                                    edgeStack.Add(radial);
                            }
                        }
                    }
                }
            }
            if (badFaces.Count == 0)
                break;

            Poly.DeleteNonManifoldPolyFaces(badFaces);
        }

        // allEdges is refilled with the wire edges. Each edge and its mate are marked done, so
        // each wire pair is deleted once.
        Poly.GetWirePolyEdges(allEdges);
        HashSet<IwPolyEdge> allEdgesDone = [];
        foreach (IwPolyEdge edge2 in allEdges)
        {
            if (allEdgesDone.Contains(edge2))
                continue;
            allEdgesDone.Add(edge2);
            allEdgesDone.Add(edge2.Mate);
            Poly.DeleteWireEdge(edge2);
        }

        for (int k = 0; k < 10; k++)
        {
            badFaces.Clear();
            allEdges = Poly.GetPolyEdges();
            foreach (IwPolyEdge edge2 in allEdges)
            {
                if (ExteriorFaces.Contains(edge2.PolyFace) == false || edge2.IsLamina() == false)
                    continue;
                // A start vertex with exactly two outgoing edges, both lamina, marks a face that
                // hangs from the rest by one corner.
                edge2.StartVertex.GetStartingPolyEdges(dynStackArray);
                if (dynStackArray.Size == 2)
                {
                    if (dynStackArray[0].IsLamina() && dynStackArray[1].IsLamina())
                    {
                        badFaces.Add(edge2.PolyFace);
                    }
                }
            }
            if (badFaces.Count == 0)
                break;

            Poly.DeleteNonManifoldPolyFaces(badFaces);
        }

        ExteriorInteriorFaceProcessing();
    }

    /// <summary>
    /// For each lamina edge, the end of the next counter-clockwise edge is taken as the opposite
    /// corner, and its projection parameter on the edge's line is compared with one third of the
    /// edge length. When the parameter is smaller, only that corner is smoothed, which moves it
    /// away from the lamina edge's start.
    /// </summary>
    internal void FixLaminaEdgesWithThinTriangles()
    {
        foreach (IwPolyEdge edge in Poly.GetPolyEdges())
        {
            if (edge.IsLamina())
            {
                IwVector3d oppositePoint = edge.CCWPolyEdge.EndPoint;
                IwGeometryUtilities.LinePointDistance(edge.StartPoint, edge.CCWVector, oppositePoint, out double parameter);
                double length = edge.Length();
                if (parameter < length / 3)
                {
                    IwPolyVertex oppositeVertex = edge.CCWPolyEdge.EndVertex;
                    IwTArray<IwPolyVertex> verticesToSmooth = new();
                    verticesToSmooth.Add(oppositeVertex);
                    Poly.SimpleTriangleSmooth(null, verticesToSmooth, 3, 1, 0.5, false, false, 0.0, null, 0.0);
                }
            }
        }
    }

    /// <summary>
    /// Rejects a connection from vertex1 to vertex2 when they are the same vertex or already joined
    /// by edges. It also rejects it when any outgoing edge of vertex1 lies within 30 degrees of the
    /// direction to vertex2, when vertex1's two lamina edges are within 60 degrees of each other,
    /// or when vertex2 is reachable in two edge steps. The 30-degree test returns inside the loop,
    /// so laminaEdges is complete only when no edge fails it.
    /// </summary>
    internal bool IsGoodSingleVertexConnection(IwPolyVertex vertex1, IwPolyVertex vertex2)
    {
        if (vertex1 == vertex2)
            return false;
        IwTArray<IwPolyEdge> edgesBetween = IwPolyEdge.CreateArray();
        vertex1.FindOrientedPolyEdgesBetween(vertex2, edgesBetween);
        if (edgesBetween.Size > 0)
            return false;
        IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();
        vertex1.GetStartingPolyEdges(startingEdges);
        IwVector3d direction = vertex2.Point - vertex1.Point;
        IwTArray<IwPolyEdge> laminaEdges = IwPolyEdge.CreateArray();
        foreach (IwPolyEdge edge in startingEdges)
        {
            if (edge.IsLamina())
                laminaEdges.Add(edge);
            if (edge.CCWVector.AngleBetweenInDegrees(direction) < 30)
                return false;
        }
        if (laminaEdges.Size == 2)
        {
            if (laminaEdges[0].CCWVector.AngleBetweenInDegrees(laminaEdges[1].CCWVector) < 60)
                return false;
        }
        IwTArray<IwPolyEdge> neighbourEdges = IwPolyEdge.CreateArray();
        foreach (IwPolyEdge edge in startingEdges)
        {
            edge.EndVertex.GetPolyEdges(neighbourEdges);
            foreach (IwPolyEdge neighbourEdge in neighbourEdges)
            {
                if (neighbourEdge.EndVertex == vertex2)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The single-vertex test is not symmetric, so it is applied from both ends.
    /// </summary>
    internal bool IsGoodLaminaVertexConnection(IwPolyVertex vertex1, IwPolyVertex vertex2)
    {
        if (!IsGoodSingleVertexConnection(vertex1, vertex2))
            return false;
        if (!IsGoodSingleVertexConnection(vertex2, vertex1))
            return false;
        return true;
    }

    /// <summary>
    /// Runs three passes. Each pass smooths thin lamina triangles and refreshes Creator.FaceTree.
    /// It then collects the lamina start vertices in a spatial tree and joins pairs that are each
    /// other's nearest valid candidate with a wire edge. Faces are then built on the laminas with
    /// the argument values 4, 3, 5 and 6 in that order. Wire edges left standing alone are deleted
    /// after the last pass.
    /// </summary>
    internal void FindLaminaConnections()
    {
        for (int pass = 0; pass < 3; pass++)
        {
            FixLaminaEdgesWithThinTriangles();
            Creator.FaceTree = Poly.CreatePolyFaceTree();
            IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
            HashSet<IwPolyVertex> laminaVertices = [];
            IwExtent3d extent = default;
            extent.Init();
            foreach (IwPolyEdge edge in allEdges)
            {
                if (edge.IsLamina())
                {
                    laminaVertices.Add(edge.StartVertex);
                    extent.AddPoint3d(edge.StartPoint);
                }
            }
            IwTree<IwPolyVertex> vertexTree = new(extent);
            IwExtent3d box = default;
            foreach (IwPolyVertex vertex in laminaVertices)
            {
                IwVector3d point = vertex.Point;
                box.SetMinMax(point, point);
                vertexTree.AddToSpatialTree(box, vertex);
            }
            Dictionary<IwPolyVertex, IwTArray<WeightedPossibleEdge>> possibleEdges = new();
            IwTArray<IwPolyVertex> nearVertices = new();
            foreach (IwPolyVertex vertex in laminaVertices)
            {
                IwTArray<WeightedPossibleEdge> vertexPossibleEdges = new();
                possibleEdges.Add(vertex, vertexPossibleEdges);
                box.SetMinMax(vertex.Point, vertex.Point);
                // The search radius is the larger of 1.5 times the clearance and twice the
                // collapse distance. Example: clearance 1.0 and collapse 0.4 give max(1.5, 0.8) =
                // 1.5.
                double searchDistance = Math.Max(ClearenceDistance * 1.5, Creator.CollapseDistance * 2);
                box.ExpandAbsolute(searchDistance);
                vertexTree.GetObjectsInBox(box, nearVertices);
                for (int i = 0; i < nearVertices.Size; i++)
                {
                    IwPolyVertex nearVertex = nearVertices[i];
                    if (nearVertex == vertex)
                        continue;
                    double distance = nearVertex.Point.DistanceBetween(vertex.Point);
                    // A candidate must pass both vertex tests and cross no face; its weight is the
                    // distance, so a smaller weight means a closer vertex.
                    if (IsGoodLaminaVertexConnection(vertex, nearVertex) && !Creator.DoesAnyFaceIntersectSegment(vertex, nearVertex))
                        vertexPossibleEdges.Add(new WeightedPossibleEdge(vertex, nearVertex, distance));
                }
            }
            HashSet<IwPolyVertex> connectedVertices = [];
            foreach (KeyValuePair<IwPolyVertex, IwTArray<WeightedPossibleEdge>> pair in possibleEdges)
            {
                IwPolyVertex vertex = pair.Key;
                if (connectedVertices.Contains(vertex))
                    continue;
                WeightedPossibleEdge bestEdge = null;
                foreach (WeightedPossibleEdge possibleEdge in pair.Value)
                {
                    if (bestEdge == null || possibleEdge.Weight < bestEdge.Weight)
                        bestEdge = possibleEdge;
                }
                if (bestEdge == null)
                    continue;
                IwPolyVertex otherVertex = bestEdge.V2;
                WeightedPossibleEdge otherBestEdge = null;
                // V2 always comes from the lamina vertex tree, so it is a key in possibleEdges.
                foreach (WeightedPossibleEdge possibleEdge in possibleEdges[bestEdge.V2])
                {
                    if (otherBestEdge == null || possibleEdge.Weight < otherBestEdge.Weight)
                        otherBestEdge = possibleEdge;
                }
                // A wire edge is created only when the two vertices are each other's closest
                // candidate, so each vertex gets at most one new connection per pass.
                if (otherBestEdge != null && vertex == otherBestEdge.V2)
                {
                    connectedVertices.Add(vertex);
                    connectedVertices.Add(otherVertex);
                    Poly.CreateWireEdge(vertex.Point, otherVertex.Point, vertex, otherVertex, out IwPolyEdge _, out IwPolyEdge _);
                }
            }
            IwTArray<IwPolyFace> addedFaces = IwPolyFace.CreateArray();
            Creator.CreateNonManifoldFacesOnLaminas(4, 0, addedFaces, true);
            Creator.CreateNonManifoldFacesOnLaminas(3, 0, addedFaces, true);
            Creator.CreateNonManifoldFacesOnLaminas(5, 0, addedFaces, true);
            Creator.CreateNonManifoldFacesOnLaminas(6, 0, addedFaces, true);
        }
        Poly.DeleteStandaloneWireEdges();
    }

    /// <summary>
    /// Returns the edges of the given faces that are lamina or whose radial face lies outside the
    /// set.
    /// </summary>
    private HashSet<IwPolyEdge> FindBoundingEdges(HashSet<IwPolyFace> faces)
    {
        HashSet<IwPolyEdge> boundingEdges = [];
        IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
        foreach (IwPolyFace face in faces)
        {
            face.GetPolyEdges(faceEdges);
            foreach (IwPolyEdge edge in faceEdges)
            {
                if (edge.IsLamina())
                    boundingEdges.Add(edge);
                else if (!faces.Contains(edge.Radial.PolyFace))
                    boundingEdges.Add(edge);
            }
        }
        return boundingEdges;
    }

    /// <summary>
    /// Grows the exterior and interior sets from their boundary edges in the order the sorter
    /// yields. A face outside both sets joins the set of the face that reaches it first, and its
    /// edges leading to unclaimed faces are queued. Afterwards, one face of every exterior pair
    /// that are mates is deleted. Every face that is neither exterior nor the mate of an exterior
    /// face is deleted as well.
    /// </summary>
    internal void ExpandInteriorExteriorFaces()
    {
        HashSet<IwPolyEdge> exteriorBoundingEdges = FindBoundingEdges(ExteriorFaces);
        HashSet<IwPolyEdge> interiorBoundingEdges = FindBoundingEdges(InteriorFaces);
        IwEdgesToExpandSorter sorter = new IwEdgesToExpandSorter();
        foreach (IwPolyEdge edge in exteriorBoundingEdges)
            sorter.AddEdge(edge);
        foreach (IwPolyEdge edge in interiorBoundingEdges)
            sorter.AddEdge(edge);
        IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
        IwTArray<IwPolyEdge> radialFaceEdges = IwPolyEdge.CreateArray();
        while (sorter.Count > 0)
        {
            IwEdgeToExpand edgeToExpand = sorter.First();
            sorter.Remove(edgeToExpand);
            IwPolyEdge edge = edgeToExpand.Edge;
            if (ExteriorFaces.Contains(edge.PolyFace))
            {
                edge.PolyFace.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge faceEdge in faceEdges)
                {
                    if (faceEdge.IsLamina())
                        continue;
                    IwPolyFace radialFace = faceEdge.Radial.PolyFace;
                    if (!ExteriorFaces.Contains(radialFace) && !InteriorFaces.Contains(radialFace))
                    {
                        ExteriorFaces.Add(radialFace);
                        radialFace.GetPolyEdges(radialFaceEdges);
                        foreach (IwPolyEdge radialFaceEdge in radialFaceEdges)
                        {
                            IwPolyFace nextFace = radialFaceEdge.Radial.PolyFace;
                            if (!ExteriorFaces.Contains(nextFace) && !InteriorFaces.Contains(nextFace))
                                sorter.AddEdge(radialFaceEdge);
                        }
                    }
                }
            }
            else if (InteriorFaces.Contains(edge.PolyFace))
            {
                edge.PolyFace.GetPolyEdges(faceEdges);
                foreach (IwPolyEdge faceEdge in faceEdges)
                {
                    if (faceEdge.IsLamina())
                        continue;
                    IwPolyFace radialFace = faceEdge.Radial.PolyFace;
                    if (!ExteriorFaces.Contains(radialFace) && !InteriorFaces.Contains(radialFace))
                    {
                        InteriorFaces.Add(radialFace);
                        radialFace.GetPolyEdges(radialFaceEdges);
                        foreach (IwPolyEdge radialFaceEdge in radialFaceEdges)
                        {
                            IwPolyFace nextFace = radialFaceEdge.Radial.PolyFace;
                            if (!ExteriorFaces.Contains(nextFace) && !InteriorFaces.Contains(nextFace))
                                sorter.AddEdge(radialFaceEdge);
                        }
                    }
                }
            }
            else
                IwAssert.Fails();
        }
        HashSet<IwPolyFace> facesToDelete = [];
        foreach (IwPolyFace face in ExteriorFaces)
        {
            // The check on facesToDelete keeps one face of each exterior mate pair: whichever face
            // of the pair comes first is added, and its mate is then skipped.
            if (ExteriorFaces.Contains(face.Mate) && !facesToDelete.Contains(face.Mate))
                facesToDelete.Add(face);
        }
        Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        facesToDelete.Clear();
        foreach (IwPolyFace face in Poly.GetPolyFaces())
        {
            if (!ExteriorFaces.Contains(face) && !ExteriorFaces.Contains(face.Mate) && !facesToDelete.Contains(face.Mate))
                facesToDelete.Add(face);
        }
        Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        facesToDelete.Clear();
    }

    /// <summary>
    /// Splits the edge indices into ranges processed in parallel, each range with its own scratch
    /// arrays. An edge counts when it is non-manifold or its start vertex has more than one edge
    /// sector. The edge's face and the faces of all non-wire edges at its start vertex are then
    /// flagged. Example: 1000 edges on 8 processors gives ranges of 125; fewer edges than
    /// processors gives ranges of 1.
    /// </summary>
    internal void DeleteFacesAroundNonManifoldEdgesAndVertices()
    {
        IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
        int edgeCount = allEdges.Size;
        if (edgeCount == 0)
            return;
        IwTArray<IwPolyFace> allFaces = Poly.GetPolyFaces();
        Dictionary<IwPolyFace, int> faceIndex = new();
        for (int i = 0; i < allFaces.Size; i++)
            faceIndex.Add(allFaces[i], i);
        bool[] deleteFace = new bool[allFaces.Size];
        int processorCount = Environment.ProcessorCount;
        Parallel.ForEach(Partitioner.Create(0, edgeCount, Math.Max(1, edgeCount / processorCount)), range =>
        {
            IwTArray<IwPolyEdge> vertexEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> sectorEdges = IwPolyEdge.CreateArray();
            IwTArray<int> sectorSizes = new();
            for (int i = range.Item1; i < range.Item2; i++)
            {
                IwPolyEdge edge = allEdges[i];
                bool isNonManifold = false;
                if (edge.IsNonManifold())
                    isNonManifold = true;
                edge.StartVertex.FindConnectedEdgeSectors(sectorEdges, sectorSizes);
                if (sectorSizes.Size > 1)
                    isNonManifold = true;
                if (isNonManifold)
                {
                    if (!edge.IsWire())
                        deleteFace[faceIndex[edge.PolyFace]] = true;
                    edge.StartVertex.GetPolyEdges(vertexEdges);
                    foreach (IwPolyEdge vertexEdge in vertexEdges)
                    {
                        if (!vertexEdge.IsWire())
                            deleteFace[faceIndex[vertexEdge.PolyFace]] = true;
                    }
                }
            }
        });
        List<IwPolyFace> facesToDelete = [];
        for (int i = 0; i < allFaces.Size; i++)
        {
            if (deleteFace[i])
                facesToDelete.Add(allFaces[i]);
        }
        if (facesToDelete.Count > 0)
            Poly.DeleteNonManifoldPolyFaces(facesToDelete);
    }

    /// <summary>
    /// Repeats until a pass deletes nothing, because deleting faces can leave neighbouring faces
    /// meeting the rule. A face is deleted when every corner is a lamina vertex and none of its
    /// edges is manifold. The faces are checked in parallel ranges, and the flags are gathered in
    /// index order afterwards.
    /// </summary>
    internal void DeleteThreeWireVertexFaces()
    {
        List<IwPolyFace> facesToDelete = [];
        while (true)
        {
            facesToDelete.Clear();
            IwTArray<IwPolyFace> allFaces2 = Poly.GetPolyFaces();
            int faceCount = allFaces2.Size;
            if (faceCount == 0)
                break;
            bool[] deleteFace = new bool[faceCount];
            int processorCount = Environment.ProcessorCount;
            Parallel.ForEach(Partitioner.Create(0, faceCount, Math.Max(1, faceCount / processorCount)), range =>
            {
                IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
                for (int i = range.Item1; i < range.Item2; i++)
                {
                    allFaces2[i].GetPolyEdges(faceEdges);
                    bool keepFace = false;
                    foreach (IwPolyEdge edge in faceEdges)
                    {
                        // Either condition is enough to keep the face, so the scan stops at the
                        // first edge that meets one.
                        if (!edge.StartVertex.IsLaminaVertex())
                        {
                            keepFace = true;
                            break;
                        }
                        if (edge.IsManifold())
                        {
                            keepFace = true;
                            break;
                        }
                    }
                    if (!keepFace)
                        deleteFace[i] = true;
                }
            });
            for (int i = 0; i < faceCount; i++)
            {
                if (deleteFace[i])
                    facesToDelete.Add(allFaces2[i]);
            }
            if (facesToDelete.Count == 0)
                break;
            Poly.DeleteNonManifoldPolyFaces(facesToDelete);
        }
    }

    /// <summary>
    /// Replaces the interior set with the mate of each current exterior face, so it reflects the
    /// exterior set as contracted at the time of the call.
    /// </summary>
    internal void FindInteriorFaces()
    {
        InteriorFaces = [];
        foreach (IwPolyFace face in ExteriorFaces)
        {
            InteriorFaces.Add(face.Mate);
        }
    }

    /// <summary>
    /// Each pass removes every exterior face that has a lamina edge or an edge whose radial face is
    /// not exterior. Removal happens after the scan, so all faces in a pass are judged against the
    /// same set. Example: three passes strip up to three rings of border faces, and a patch only a
    /// few faces wide can vanish entirely.
    /// </summary>
    internal void ContractExteriorFacesFaces(int numberOfContractions)
    {
        for (int contraction = 0; contraction < numberOfContractions; contraction++)
        {
            HashSet<IwPolyFace> borderFaces = [];
            IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
            foreach (IwPolyFace face in ExteriorFaces)
            {
                face.GetPolyEdges(faceEdges);
                bool isInnerFace = true;
                foreach (IwPolyEdge edge in faceEdges)
                {
                    if (edge.IsLamina())
                    {
                        isInnerFace = false;
                        break;
                    }
                    if (!ExteriorFaces.Contains(edge.Radial.PolyFace))
                    {
                        isInnerFace = false;
                        break;
                    }
                }
                if (!isInnerFace)
                    borderFaces.Add(face);
            }
            foreach (IwPolyFace face in borderFaces)
            {
                ExteriorFaces.Remove(face);
            }
        }
    }

    /// <summary>
    /// Forwards drawing to the poly.
    /// </summary>
    internal void DrawAndShow()
    {
        Poly.DrawAndShow();
    }
}
