/*
 * Creates non-manifold faces in a poly mesh, either by closing short loops of lamina and wire
 * edges or by filling triangular holes next to sharply folded manifold edges. On the lamina path,
 * each seed edge yields candidate loops through TryToCreateLoopForFaceOnLaminaEdge and
 * FindOptimalExteriorLoopWithLamina. The candidates go into a loop sorter, are rescored with
 * ComputeLoopScore when taken out, and are turned into faces; lamina edges on each new face then
 * seed further candidates. CreateNonManifoldFace builds a mated pair of faces on a shell and glues
 * new wire duplicates into the radial sectors of the non-wire edges they replace. All methods work
 * on the class's shared Poly and VertexNormals and return their faces through arrays supplied by
 * the caller.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// Class used to create faces on wires on the Poly.
    /// </summary>
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Create new faces out of boundary wires.
        /// </summary>
        internal void CreateNonManifoldFacesOnLaminas(
            int maxEdges,
            double maximumNormalAngle,
            IwTArray<IwPolyFace> createdFaces,
            bool skipQualityChecks = false
            )
        {
            // Cleared first so that the caller's array holds only the faces created by this call.
            createdFaces.ReSet();

            // Holds every pending candidate loop, each with the LoopWeight it had when it was
            // added; it is drained by the while loop below and refilled as new faces expose new
            // lamina edges.
            IwLoopForFaceSorter loopSorter = new IwLoopForFaceSorter();

            foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
            {
                // if edge is a lamina, try to create a loop for the face
                if (polyEdge.IsLamina())
                {
                    if (skipQualityChecks == false)
                    {
                        if (polyEdge.PolyFace.IsExteriorFace)
                        {
                            continue;
                        }
                    }

                    IwPolyEdge currentEdge = polyEdge;

                    // Returns null when no loop can be formed on this edge; otherwise its loops
                    // are moved into the sorter and the container is disposed.
                    IwTArray<IwLoopForFace> loops = TryToCreateLoopForFaceOnLaminaEdge(currentEdge, maxEdges, maximumNormalAngle, skipQualityChecks);

                    if (loops != null)
                    { 
                        foreach(IwLoopForFace loopFace in loops)
                        {
                            loopSorter.Add(loopFace);
                        }
                        loops.Dispose();
                    }
                }
            }

            // Every face built here goes onto the first shell of the poly.
            IwPolyShell shell = Poly.GetPolyShells().FirstElement;

            // Scratch array, refilled with the edges of each new face in turn.
            IwTArray<IwPolyEdge> addedEdges = IwPolyEdge.CreateArray();

            // Receives the faces that BuildNonManifoldFacesForLoop builds for the current loop; it
            // is read right after each call.
            IwTArray<IwPolyFace> addedFaces = IwPolyFace.CreateArray();

            // Runs until no candidate is left; the sorter can grow while this runs, so the loop
            // ends only once every newly seeded loop has been built or rejected.
            while (loopSorter.Count > 0)
            {
                IwLoopForFace loopFace = loopSorter.First();

                // The sizes are compared around Remove because a Remove that does not shrink the
                // sorter would make this while loop repeat forever on the same element; that case
                // asserts and abandons the whole pass.
                int count1 = loopSorter.Count;

                loopSorter.Remove(loopFace);

                int count2 = loopSorter.Count;

                if (count1 == count2)
                {
                    IwAssert.Fails();
                    return;
                }

                // Rescored because faces built since this loop was queued can stop its edges from
                // being laminas, and ComputeLoopScore only counts lamina edges.
                double newLoopScore = ComputeLoopScore(loopFace.Loop);

                // A score this large is the initial value from ComputeLoopScore, which it keeps
                // when no edge of the loop is a lamina any more, so there is nothing left to
                // attach to.
                if (newLoopScore >= 1.7976931348623158e+307 && skipQualityChecks == false)
                {
                    continue;
                }

                // With quality checks on, a loop is dropped when even its best-aligned lamina edge
                // deviates by more than 135 degrees.
                if (newLoopScore > 135.0 && skipQualityChecks == false)
                {
                    continue;
                }

                // A loop whose score has worsened since it was queued is re-added with the new
                // weight instead of being built, so it competes again at its current value; for
                // example, a weight of 20 that now scores 35 is requeued as 35, and on its next
                // turn, if it still scores 35, it is built. The 0.000001 margin keeps rounding
                // noise from requeuing a loop forever.
                if (newLoopScore > loopFace.LoopWeight + 0.000001)
                {
                    loopFace.LoopWeight = newLoopScore;
                    loopSorter.Add(loopFace);
                    continue;
                }

                BuildNonManifoldFacesForLoop(loopFace, shell, addedFaces);

                if (addedFaces.Size > 0)
                { 
                    createdFaces.Append(addedFaces);
                }

                // Marking new faces exterior stops their lamina edges from being picked up as
                // seeds by a later run of the first loop, and it is also the flag that
                // ShellTraversalCheck inspects.
                foreach (IwPolyFace face in addedFaces)
                {
                    face.IsExteriorFace = true;

                    face.GetPolyEdges(addedEdges);

                    foreach (IwPolyEdge addedEdge in addedEdges)
                    {
                        // A lamina edge on a freshly built face is open boundary, so its mate
                        // seeds new candidates that are fed back into the same sorter.
                        if (addedEdge.IsLamina())
                        {
                             IwTArray<IwLoopForFace> loops = TryToCreateLoopForFaceOnLaminaEdge(
                                 addedEdge.Mate, 
                                 maxEdges, 
                                 maximumNormalAngle, 
                                 skipQualityChecks
                                 );

                            if (loops != null) 
                            { 
                                foreach (IwLoopForFace loopForFace in loops)
                                {
                                     loopSorter.Add(loopForFace);
                                }
                                loops.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each manifold edge, the side whose binormal angle reaches at least 225 degrees is
        /// chosen; the code then looks for a triangle on that side formed by the edge and the
        /// radials of two sector edges that meet at a shared third vertex, and each accepted
        /// triangle becomes a new non-manifold face.
        /// </summary>
        internal void CreateNonManifoldFacesToFillTrangleHoles(
            IwTArray<IwPolyFace> newFaces
            )
        {
            // Cleared so that newFaces holds only the faces added by this call.
            newFaces.ReSet();

            IwTArray<IwPolyEdge> sectorPolyEdgesLeavingPolyEdgeStartVertex = IwPolyEdge.CreateArray();

            IwTArray<IwPolyEdge> sectorPolyEdgesEnteringPolyEdgeEndVertex = IwPolyEdge.CreateArray();

            // the goal is to create non-manifold faces on 2 triangles on opposite sides of a manifold edge so we will end up with a quad that
            // is made-up of 2 manifold triangles and 2 non-manifold triangles

            IwTArray<IwPolyEdge> loop = IwPolyEdge.CreateArray();

            // New faces are placed on the first shell of the poly.
            IwPolyShell shell = Poly.GetPolyShells().FirstElement;

            foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
            {
                IwPolyEdge polyEdgeA = polyEdge;

                // Only manifold edges are examined; wires, laminas and edges that are already
                // non-manifold are skipped.
                if (polyEdgeA.IsManifold() == false)
                {
                    continue;
                }

                double angle = polyEdgeA.CalculateBinormalAngleInDegrees();

                // Below 135 degrees the other side is measured instead; for example, 100 degrees
                // on polyEdge makes the mate the candidate, and it goes on only if the mate
                // measures at least 225. An edge measuring between 135 and 225 on the first side
                // is never flipped and fails the test below.
                if (angle < 135.0)
                {
                    polyEdgeA = polyEdge.Mate; // flip logic statements around to make code smaller
                    angle = polyEdgeA.CalculateBinormalAngleInDegrees();
                }

                if (angle >= 225.0)
                {
                    // this manifold edge needs work to fix a hole
                    polyEdgeA.GetSectorEdgesLeavingStartVertex(sectorPolyEdgesLeavingPolyEdgeStartVertex);

                    polyEdgeA.GetSectorEdgesEnteringEndVertex(sectorPolyEdgesEnteringPolyEdgeEndVertex);

                    foreach (IwPolyEdge edgeA in sectorPolyEdgesLeavingPolyEdgeStartVertex)
                    { 
                        foreach (IwPolyEdge edgeB in sectorPolyEdgesEnteringPolyEdgeEndVertex)
                        {
                            // The edge leaving the start vertex and the edge entering the end
                            // vertex must meet at a common vertex to close a triangle with
                            // polyEdgeA.
                            if (edgeA.EndVertex != edgeB.StartVertex)
                            { 
                                continue;
                            }

                            IwPolyEdge possibleThirdEdge = edgeB.Radial;

                            IwPolyEdge possibleFourthEdge = edgeA.Radial; 

                            // Rejects the pair when any two of the faces involved coincide,
                            // meaning the triangle would reuse a face that already borders one of
                            // its sides on either side of the edge.
                            if (possibleThirdEdge.PolyFace == possibleFourthEdge.PolyFace ||
                                possibleThirdEdge.PolyFace == polyEdgeA.PolyFace ||
                                possibleFourthEdge.PolyFace == polyEdgeA.PolyFace ||
                                polyEdgeA.Radial.PolyFace == edgeB.PolyFace || polyEdgeA.Radial.PolyFace == edgeA.PolyFace ||
                                edgeB.PolyFace == edgeA.PolyFace)
                            {
                                continue;
                            }
                            // loop is now filled with the candidate polyedges for a new face
                            loop.ReSet();

                            loop.Add(possibleFourthEdge);
                            loop.Add(polyEdgeA);
                            loop.Add(possibleThirdEdge);

                            // Candidates that fail either geometric test are skipped before any
                            // topology is changed.
                            if (DoesAnyEdgeIntersectTriangle(loop))
                            {
                                continue;
                            }

                            if (DoesAnyEdgeHaveSmallAngleIssue(loop))
                            {
                                continue;
                            }

                            IwPolyFace newFace = CreateNonManifoldFace(loop, shell);

                            newFaces.Add(newFace);

                            // all new faces are added to the facetree
                            //
                            AddFaceToFaceTree(newFace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Try to create oriented non-manifold faces on every wire or lamina edge.
        /// </summary>
        internal void CreateOrientedNonManifoldFaces(
            int numEdges,
            double normalMatchAngle,
            bool onlyWires,
            bool skipInteriorWires,
            bool testManifoldAlso,
            bool skipQualityAndFlatness,
            IwTArray<IwPolyFace> newFaces
            )
        {
            // Cleared so that newFaces collects only the faces from this pass.
            newFaces.ReSet();

            foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
            {
                // Manifold and non-manifold edges are skipped, so only wire and lamina edges reach
                // the oriented builder.
                if (polyEdge.IsManifold())
                { 
                    continue;
                }

                if (polyEdge.IsNonManifold())
                {
                    continue;
                }

                IwPolyEdge polyEdgeA = polyEdge;

                TryToCreateNonManifoldOrientedFaceOnWireOrLaminaEdge(polyEdgeA, numEdges, normalMatchAngle, onlyWires, skipInteriorWires, skipQualityAndFlatness, newFaces);
            }
        }

        internal void CreateNonManifoldFaces(
            int numEdges,
            double normalMatchAngle,
            bool onlyWires,
            bool skipInteriorWires,
            bool testManifoldAlso,
            bool skipQualityAndFlatness,
            IwTArray<IwPolyFace> newFaces
            )
        {
            // Same filtering as the oriented variant, but each edge is handed to the unoriented
            // builder.
            newFaces.ReSet();

            foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
            {
                if (polyEdge.IsManifold())
                {
                    continue;
                }

                if (polyEdge.IsNonManifold())
                {
                    continue;
                }

                IwPolyEdge polyEdgeA = polyEdge;

                TryToCreateNonManifoldFaceOnWireOrLaminaEdge(polyEdgeA, numEdges, normalMatchAngle, onlyWires, skipInteriorWires, skipQualityAndFlatness, newFaces);
            }
        }

        /// <summary>
        /// newFaces is not reset here, so faces from this pass are appended to whatever the
        /// caller's array already holds.
        /// </summary>
        internal void CreateNonManifoldFacesToFillHoles(
            double minCornerAngle,
            int numEdges,
            bool onlyWires,
            bool testManifoldAlso,
            bool skipQualityAndFlatness,
            IwTArray<IwPolyFace> newFaces
            )
        {
            // find all sharp edges in the poly and create new faces on wires at those edges

            // go through the polyedges and fill in
            foreach (IwPolyEdge polyEdge in Poly.GetPolyEdges())
            {
                // Only lamina edges are examined, and an edge is used only when the normals of its
                // own face and of its radial's face differ by at least minCornerAngle degrees,
                // which means the edge lies on a sharp crease.
                if (polyEdge.IsLamina())
                {
                    IwVector3d myFaceNormal = polyEdge.PolyFace.GetNormal(true);

                    IwVector3d neighborFaceNormal = polyEdge.Radial.PolyFace.GetNormal(true);

                    if (myFaceNormal.AngleBetweenInDegrees(neighborFaceNormal) < minCornerAngle)
                    { 
                        continue;
                    }

                    IwPolyEdge polyEdgeA = polyEdge;

                    // The normal-match angle is fixed at 0.0 and interior wires are not skipped
                    // for hole filling.
                    TryToCreateNonManifoldFaceOnWireOrLaminaEdge(polyEdgeA, numEdges, 0.0, onlyWires, false, skipQualityAndFlatness, newFaces);
                }
            }
        }

        /// <summary>
        /// Do a graph traversal of the non-manifold shell connected to the face given (inclusive).  Count the number of faces
        /// We do a simple traversal to catch issues.
        /// </summary>
        internal void ShellTraversalCheck(
            IwPolyBrep Poly,
            IwPolyFace face
            )
        {
            // The Poly parameter, not the class member of the same name, is the one traversed,
            // starting from face.
            IwTArray<IwPolyFace> addedFaces = Poly.TraverseNonManifoldShell(face, 99999999);

            // First gathers every exterior face reached, then asserts once for each reached face
            // whose mate is also a reached exterior face.
            HashSet<IwPolyFace> exteriors = new HashSet<IwPolyFace>();

            foreach (IwPolyFace addedFace in addedFaces)
            {
                if (addedFace.IsExteriorFace)
                { 
                    exteriors.Add(addedFace);
                }
            }

            foreach (IwPolyFace addedFace in addedFaces)
            { 
                if (exteriors.Contains(addedFace.Mate))
                {
                    IwAssert.Fails("ShellTraversalCheck");
                }
            }
        }

        /// <summary>
        /// Given a loop of polyedges, create a new polyshell and 2 faces on the new shell, then create create wires and 
        /// make sectors out of the non-manifold edges created around all the wire edges 
        /// </summary>
        internal IwPolyFace CreateNonManifoldFace(
            IwTArray<IwPolyEdge> loop,
            IwPolyShell shell
            )
        {
            // The two arrays run in parallel: index i of newWireEdges is the wire created to
            // replace oldNonManifoldEdges[i].
            IwTArray<IwPolyEdge> newWireEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> oldNonManifoldEdges = new IwTArray<IwPolyEdge>();

            // Two empty faces are made on the given shell and mated to each other as the two sides
            // of the new face.
            Poly.MakeEmptyPolyFace(Poly.Tolerance, null, shell, out IwPolyFace faceA);

            Poly.MakeEmptyPolyFace(Poly.Tolerance, null, shell, out IwPolyFace faceB);

            faceA.Mate = faceB;

            faceB.Mate = faceA;

            faceA.StartEdgeLoop(out IwPolyLoop loopA);

            faceB.StartEdgeLoop(out IwPolyLoop loopB);

            foreach (IwPolyEdge polyEdge in loop)
            {
                IwPolyEdge edgeA = polyEdge;

                IwPolyEdge edgeB = edgeA.Mate;

                // A loop edge that is already a wire is used as it is, together with its mate; any
                // other edge is replaced by a new wire between the same vertices, mated and made
                // radial to itself, so that the new faces do not take over an edge another face
                // already owns.
                if (edgeA.IsWire() == false)
                {
                    // make a new wire and mate it
                    Poly.CreateWireEdge(edgeA.StartPoint, edgeA.EndPoint, edgeA.StartVertex, edgeA.EndVertex, out IwPolyEdge wireEdgeA, out IwPolyEdge wireEdgeB);

                    newWireEdges.Add(wireEdgeA);

                    oldNonManifoldEdges.Add(edgeA);

                    edgeA = wireEdgeA;

                    edgeB = wireEdgeB;

                    edgeA.Mate = edgeB;

                    edgeB.Mate = edgeA;

                    edgeA.Radial = edgeB;

                    edgeB.Radial = edgeA;
                }

                // remove from wire edges list head
                if (edgeA.ListOwner == Poly.WireEdgesListHead)
                {
                    Poly.WireEdgesListHead.Remove(edgeA);
                }

                if (edgeB.ListOwner == Poly.WireEdgesListHead)
                {
                    Poly.WireEdgesListHead.Remove(edgeB);
                }

                // add to new faces edgeloops
                loopA.PostInsert(edgeA);

                loopB.PreInsert(edgeB);
            }

            // Both loops are flagged closed only after all of their edges are in place.
            loopA.m_bClosed = true;

            loopB.m_bClosed = true;

            IwTArray<IwPolyEdge> linkedList = IwPolyEdge.CreateArray();

            // the new wire needs a sector ordering; perform that here
            for (int i = 0; i < newWireEdges.Size; i++)
            {
                IwPolyEdge newWireEdge = newWireEdges[i];

                IwPolyEdge oldEdge = oldNonManifoldEdges[i];

                Poly.NonManifoldSectorAndGlueEdges(oldEdge, newWireEdge);

                // Gathers all radials of the old edge, which after the glue step also include the
                // new wire; linkedList is reused for each pair.
                oldEdge.GetAllRadials(linkedList);

                bool anyMarked = false;

                foreach (IwPolyEdge linkedEdge in linkedList)
                {
                    if (linkedEdge.IsFrozen)
                    {
                        anyMarked = true;
                    }
                }

                // If any edge in the radial group is frozen, the whole group is frozen, so the
                // flag stays the same across edges that share a position.
                if (anyMarked)
                {
                    foreach (IwPolyEdge linkedEdge in linkedList)
                    {
                        linkedEdge.IsFrozen = true;
                    }
                }
            }

            // Only faceA is returned; faceB can be reached through faceA.Mate.
            return faceA;
        }

        /// <summary>
        /// Find the loop that is within the angle spec and should be on a mesh edge and a boundary edge; given the mesh edge
        /// </summary>
        internal IwLoopForFace FindOptimalExteriorLoopWithLamina(
            IwPolyEdge startLaminaEdge,
            int maxNumEdges,
            double maxNormalAngle,
            bool skipQualityChecks
            )
        {
            // Collects side edges at both ends of the starting lamina, combines them into closing
            // triangles, quads (when maxNumEdges is above 3) or pentagons (when it is above 4),
            // and returns the candidate with the lowest ComputeLoopScore, wrapped with that score
            // as its weight, or null when no candidate exists.
            IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();

            IwTArray<IwPolyEdge> nextPossibleClosingEdges = IwPolyEdge.CreateArray();

            IwTArray<IwPolyEdge> secondNextPossibleClosingEdges = IwPolyEdge.CreateArray();

            HashSet<IwPolyEdge> usedEdges = new HashSet<IwPolyEdge>();

            // The reversed binormal of the starting lamina is the direction in which the new face
            // should continue; with quality checks on, a side edge is kept only if its CCWVector
            // lies within 60 degrees of it.
            IwVector3d continuingLoopPolyDirection = startLaminaEdge.ComputeBinormal();

            continuingLoopPolyDirection = -continuingLoopPolyDirection;

            IwTArray<IwPolyEdge> temp = IwPolyEdge.CreateArray();

            // The radials of the starting edge are marked used so that neither the edge nor any of
            // its radial partners can be picked as a side; the radials of each accepted side are
            // added to the same set later for the same reason.
            startLaminaEdge.GetAllNonManifoldRadials(temp);

            foreach (IwPolyEdge startLaminaRadial in temp)
            {
                usedEdges.Add(startLaminaRadial);
            }

            // The first pass looks at edges leaving the start vertex of the lamina.
            startLaminaEdge.StartVertex.GetStartingPolyEdges(startingEdges);

            foreach (IwPolyEdge firstEdge in startingEdges)
            {
                if (usedEdges.Contains(firstEdge))
                { 
                    continue;
                }

                // A side must itself be a lamina or a wire, since manifold and non-manifold edges
                // already have faces.
                if (firstEdge.IsLamina() == false && firstEdge.IsWire() == false)
                { 
                    continue;
                }

                if (skipQualityChecks == false)
                {
                    IwVector3d polyEdgeNormal = firstEdge.CCWVector;

                    double checkValue = polyEdgeNormal.AngleBetweenInDegrees(continuingLoopPolyDirection);

                    if (checkValue > 60.0)
                    { 
                        continue;
                    }

                    if (maxNormalAngle > 0.0)
                    {
                        // The product of the lamina direction and the side direction stands for
                        // the normal of the corner, and it must lie within maxNormalAngle of the
                        // stored vertex normal; a vertex normal of about zero length rejects the
                        // side because the angle would have no meaning.
                        IwVector3d popClosingVector = startLaminaEdge.CCWVector * firstEdge.CCWVector;

                        IwVector3d vertexNormal = VertexNormals[startLaminaEdge.StartVertex];

                        double angleCheck = popClosingVector.AngleBetweenInDegrees(vertexNormal);

                        if (vertexNormal.LengthSquared() < 1e-24 || angleCheck > maxNormalAngle)
                        { 
                            continue;
                        }
                    }
                }

                nextPossibleClosingEdges.Add(firstEdge);

                firstEdge.GetAllNonManifoldRadials(temp);

                foreach (IwPolyEdge radial in temp)
                { 
                    usedEdges.Add(radial); 
                }
            }

            // The second pass repeats the filtering for edges leaving the end vertex, with the
            // same usedEdges set, so a radial already taken in the first pass is not taken again
            // here.
            startLaminaEdge.EndVertex.GetStartingPolyEdges(startingEdges);

            foreach (IwPolyEdge secondEdge in startingEdges)
            {
                if (usedEdges.Contains(secondEdge))
                { 
                    continue;
                }

                if (secondEdge.IsLamina() == false && secondEdge.IsWire() == false)
                {
                    continue;
                }

                if (skipQualityChecks == false)
                {
                    IwVector3d polyEdgeNormal = secondEdge.CCWVector;

                    double checkValue = polyEdgeNormal.AngleBetweenInDegrees(continuingLoopPolyDirection);

                    if (checkValue > 60.0)
                    { 
                        continue;
                    }

                    if (maxNormalAngle > 0.0)
                    {
                        // The factors are swapped relative to the first pass (side CCW times
                        // lamina CW) so that the corner at this end is tested with the same
                        // handedness.
                        IwVector3d popClosingVector = secondEdge.CCWVector * startLaminaEdge.CWVector;

                        IwVector3d vertexNormal = VertexNormals[startLaminaEdge.EndVertex];

                        double angleCheck = popClosingVector.AngleBetweenInDegrees(vertexNormal);

                        if (vertexNormal.LengthSquared() < 1e-24 || angleCheck > maxNormalAngle)
                        { 
                            continue; 
                        }
                    }
                }

                secondNextPossibleClosingEdges.Add(secondEdge);

                secondEdge.GetAllNonManifoldRadials(temp);

                foreach (IwPolyEdge radial in temp)
                {
                    usedEdges.Add(radial);
                }
            }

            // A loop needs one side at each end of the lamina, so either list being empty ends the
            // search.
            if (nextPossibleClosingEdges.Size == 0)
            {
                return null;
            }

            if (secondNextPossibleClosingEdges.Size == 0)
            {
                return null;
            }

            IwTArray<IwPolyEdge> candidateLoops = IwPolyEdge.CreateArray();

            IwTArray<IwTArray<IwPolyEdge>> finalLoopCandidates = new IwTArray<IwTArray<IwPolyEdge>>();

            foreach (IwPolyEdge firstEdge in nextPossibleClosingEdges)
            {
                foreach (IwPolyEdge secondEdge in secondNextPossibleClosingEdges)
                {
                    // check for special triangle case
                    if (firstEdge.EndVertex == secondEdge.EndVertex)
                    {
                        if (skipQualityChecks == false && maxNormalAngle > 0.0)
                        {
                            // need to do lamina normal check ccwvector * cwvector
                            IwVector3d lamCheck = secondEdge.CCWVector * firstEdge.CWVector;

                            if (lamCheck.LengthSquared() < 1e-24)
                            {
                                continue;
                            }

                            // endvertex normal checks
                            IwVector3d endVertexNormal = VertexNormals[secondEdge.EndVertex];

                            if (endVertexNormal.LengthSquared() < 1e-24 || lamCheck.AngleBetweenInDegrees(endVertexNormal) > maxNormalAngle)
                            {
                                continue;
                            }
                        }

                        IwTArray<IwPolyEdge> candidate3 = new IwTArray<IwPolyEdge>();

                        candidate3.Add(startLaminaEdge); candidate3.Add(secondEdge); candidate3.Add(firstEdge.Mate);

                        finalLoopCandidates.Add(candidate3);
                    }
                    else if (maxNumEdges > 3)
                    {
                        // if another edge bridges the radials then make a loop with 4 edges
                        secondEdge.EndVertex.FindOrientedPolyEdgesBetween(startLaminaEdge.StartVertex, candidateLoops);

                        if (candidateLoops.Size > 0)
                        {
                            continue;
                        }

                        startLaminaEdge.EndVertex.FindOrientedPolyEdgesBetween(firstEdge.EndVertex, candidateLoops);

                        if (candidateLoops.Size > 0)
                        {
                            continue;
                        }

                        secondEdge.EndVertex.FindOrientedPolyEdgesBetween(firstEdge.EndVertex, candidateLoops);

                        // now we have a closing edge
                        if (candidateLoops.Size > 0)
                        {
                            // Only the first closing edge found is considered, and it must be a
                            // lamina or a wire.
                            IwPolyEdge closingEdge = candidateLoops[0];

                            if (closingEdge.IsLamina() || closingEdge.IsWire())
                            {
                                if (skipQualityChecks == false)
                                {
                                    if (maxNormalAngle > 0.0)
                                    {
                                        IwVector3d lamOrienterCheck = closingEdge.CCWVector * secondEdge.CWVector;

                                        if (lamOrienterCheck.LengthSquared() < 1e-24)
                                        { 
                                            continue;
                                        }

                                        IwVector3d vertexNormalA = VertexNormals[secondEdge.EndVertex];

                                        if (lamOrienterCheck.AngleBetweenInDegrees(vertexNormalA) > maxNormalAngle)
                                        {
                                            continue;
                                        }
                                    }

                                    if (maxNormalAngle > 0.0)
                                    {
                                        IwVector3d edgeCheckA = firstEdge.CWVector * closingEdge.CWVector;

                                        if (edgeCheckA.LengthSquared() < 1e-24)
                                        { 
                                            continue;
                                        }

                                        IwVector3d vertexNormal = VertexNormals[firstEdge.EndVertex];

                                        if (edgeCheckA.AngleBetweenInDegrees(vertexNormal) > maxNormalAngle)
                                        {
                                            continue;
                                        }
                                    }
                                }

                                IwTArray<IwPolyEdge> candidateLoop = new IwTArray<IwPolyEdge>();

                                candidateLoop.Add(startLaminaEdge); candidateLoop.Add(secondEdge); candidateLoop.Add(closingEdge); candidateLoop.Add(firstEdge.Mate);

                                finalLoopCandidates.Add(candidateLoop);
                            }
                        }
                        else
                        {
                            // try for pentagon
                            if (maxNumEdges > 4)
                            {
                                // For a pentagon, CanFindTwoLaminasBetween supplies edgeOne from Y
                                // to Z and edgeTwo from Z to X; the five checks that follow reject
                                // the loop if any shortcut Y–S, Y–X, E–X, E–Z or S–Z already
                                // exists.
                                if (CanFindTwoLaminasBetween(secondEdge, firstEdge.Mate, out IwPolyEdge edgeOne, out IwPolyEdge edgeTwo))
                                {
                                    secondEdge.EndVertex.FindOrientedPolyEdgesBetween(startLaminaEdge.StartVertex, candidateLoops);

                                    if (candidateLoops.Size > 0)
                                        continue;

                                    secondEdge.EndVertex.FindOrientedPolyEdgesBetween(firstEdge.EndVertex, candidateLoops);

                                    if (candidateLoops.Size > 0)
                                        continue;

                                    startLaminaEdge.EndVertex.FindOrientedPolyEdgesBetween(firstEdge.EndVertex, candidateLoops);

                                    if (candidateLoops.Size > 0)
                                        continue;

                                    startLaminaEdge.EndVertex.FindOrientedPolyEdgesBetween(edgeOne.EndVertex, candidateLoops);

                                    if (candidateLoops.Size > 0)
                                        continue;

                                    startLaminaEdge.StartVertex.FindOrientedPolyEdgesBetween(edgeOne.EndVertex, candidateLoops);

                                    if (candidateLoops.Size > 0)
                                        continue;

                                    // Each of the three corners at Y, X and Z must pass the same
                                    // normal test used for the sides, with any degenerate product
                                    // rejected.
                                    if (skipQualityChecks == false)
                                    {
                                        // need to do lamina normal check ccwvector * cwvector
                                        if (maxNormalAngle > 0.0)
                                        {
                                            IwVector3d edgeCheck1 = edgeOne.CCWVector * secondEdge.CWVector;

                                            if (edgeCheck1.LengthSquared() < 1e-24)
                                            {
                                                continue;
                                            }

                                            // endvertex normal checks on angle pop edge
                                            IwVector3d vertexNormal = VertexNormals[secondEdge.EndVertex];

                                            if (edgeCheck1.AngleBetweenInDegrees(vertexNormal) > maxNormalAngle)
                                            {
                                                continue;
                                            }
                                        }

                                        // determine match between lamina
                                        if (maxNormalAngle > 0.0)
                                        {
                                            IwVector3d edgeCheck2 = firstEdge.CWVector * edgeTwo.CWVector;

                                            if (edgeCheck2.LengthSquared() < 1e-24)
                                            { 
                                                continue;
                                            }

                                            IwVector3d vertexNormal = VertexNormals[firstEdge.EndVertex];

                                            if (edgeCheck2.AngleBetweenInDegrees(vertexNormal) > maxNormalAngle)
                                            {
                                                continue;
                                            }
                                        }

                                        // determine match between lamina
                                        if (maxNormalAngle > 0.0)
                                        {
                                            IwVector3d edgeCheck3 = edgeTwo.CCWVector * edgeOne.CWVector;

                                            if (edgeCheck3.LengthSquared() < 1e-24)
                                            { 
                                                continue;
                                            }

                                            IwVector3d vertexNormal = VertexNormals[edgeOne.EndVertex];

                                            if (edgeCheck3.AngleBetweenInDegrees(vertexNormal) > maxNormalAngle)
                                            {
                                                continue;
                                            }
                                        }
                                    }

                                    // Assembles the loop S→E, E→Y, Y→Z, Z→X, X→S.
                                    IwTArray<IwPolyEdge> candidateLoop = new IwTArray<IwPolyEdge>();

                                    candidateLoop.Add(startLaminaEdge);
                                    candidateLoop.Add(secondEdge);
                                    candidateLoop.Add(edgeOne); candidateLoop.Add(edgeTwo);
                                    candidateLoop.Add(firstEdge.Mate);

                                    finalLoopCandidates.Add(candidateLoop);
                                }
                            }
                        }
                    }
                }
            }

            if (finalLoopCandidates.Size == 0)
            {
                return null;
            }

            // look for a minimum final loop
            int minElementIndex = -1;

            // Starts at the same sentinel that ComputeLoopScore returns when a loop has no lamina
            // edge.
            double minAngle = 1.7976931348623158e+307;

            for (int q = 0; q < finalLoopCandidates.Size; q++)
            {
                IwTArray<IwPolyEdge> elementA = finalLoopCandidates[q];

                double elementScore = ComputeLoopScore(elementA);

                // The strict comparison means that, on a tie, the earliest candidate is kept.
                if (elementScore < minAngle)
                {
                    minAngle = elementScore;

                    minElementIndex = q;
                }
            }

            // The index stays at -1 only when every candidate scored the sentinel; that case
            // asserts and returns null.
            if (minElementIndex < 0)
            {
                IwAssert.Fails();
                return null;
            }

            // With a single candidate, it is returned directly and the list of candidates is not
            // disposed.
            if (finalLoopCandidates.Size == 1)
            {
                return new IwLoopForFace(finalLoopCandidates.FirstElement, minAngle);
            }
            

            // The winner is taken out of the list before the list and its remaining loops are
            // disposed, so the loop that is returned stays intact.
            IwTArray<IwPolyEdge> minLoop = finalLoopCandidates[minElementIndex];
            
            // this is important so each loop can be a set of unique loop objects with non-manifold edges

            finalLoopCandidates.RemoveAt(minElementIndex);

            finalLoopCandidates.DisposeContents<IwTArray<IwPolyEdge>>();

            finalLoopCandidates.Dispose();

            // The chosen loop is expected to contain no manifold edge, and an assertion fires for
            // each one it does contain.
            foreach (IwPolyEdge polyEdge in minLoop)
            {
                if (polyEdge.IsManifold())
                {
                    IwAssert.Fails();
                }
            }

            return new IwLoopForFace(minLoop, minAngle);
        }

        /// <summary>
        /// This checks to see if the edgeStart and edgeEnde vertex configuration has an additional loop for a quad face.
        /// f1, f2 and target edge
        /// </summary>
        internal bool CanFindTwoLaminasBetween(
            IwPolyEdge edgeStart,
            IwPolyEdge edgeEnd,
            out IwPolyEdge firstEdge,
            out IwPolyEdge secondEdge
            )
        {
            // Both outputs are null whenever the method returns false.
            firstEdge = null;

            secondEdge = null;

            IwTArray<IwPolyEdge> bridgeEdges = IwPolyEdge.CreateArray();

            IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();

            // Searches the edges leaving edgeStart's end vertex, skipping the mate of edgeStart
            // because it only leads back to where that edge began.
            edgeStart.EndVertex.GetStartingPolyEdges(startingEdges);

            foreach (IwPolyEdge veryFirstEdge in startingEdges)
            {
                if (veryFirstEdge.Mate == edgeStart)
                { 
                    continue;
                }

                if (veryFirstEdge.IsLamina() || veryFirstEdge.IsWire())
                {
                    // For each lamina or wire edge, FindPolyEdgesBetween looks for an edge from
                    // its end vertex to the start of edgeEnd; only the first bridge found is
                    // checked, and it must also be a lamina or wire.
                    veryFirstEdge.EndVertex.FindPolyEdgesBetween(edgeEnd.StartVertex, bridgeEdges);

                    if (bridgeEdges.Size == 0)
                    {
                        continue;
                    }

                    IwPolyEdge veryBridge = bridgeEdges[0];

                    if (veryBridge.IsWire() || veryBridge.IsLamina())
                    {
                        // The first qualifying pair is returned immediately, so the order of
                        // startingEdges decides which pair wins when several exist.
                        firstEdge = veryFirstEdge;

                        secondEdge = veryBridge;

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compute the loop score of the loop by seeing how badly the target edges deviate from their polyface normal.  Large angles indicate badly oriented loops.
        /// </summary>
        internal double ComputeLoopScore(
            IwTArray<IwPolyEdge> loop
            )
        {
            // Stays at this sentinel when the loop has no lamina edge, and callers use that value
            // to recognise the case.
            double angle = 1.7976931348623158e+307;

            IwVector3d pointC = IwVector3d.Zero;

            // traverse the loop
            for (int a = 0; a < loop.Size; a++)
            {
                IwPolyEdge edgeA = loop[a];

                // For each lamina edge, the score measures the angle between the normal of its
                // mate's face and the vector from the lamina's midpoint to a point on the far side
                // of the loop; the result is the smallest such angle over the loop.
                IwVector3d pointA = edgeA.Evaluate(0.5);

                if (edgeA.IsLamina())
                {
                    IwVector3d normalB = edgeA.Mate.PolyFace.GetNormal(true);

                    IwPolyEdge edgeB = loop.GetWithWrapAround(a + 1);

                    IwPolyEdge edgeC = loop.GetWithWrapAround(a + 2);

                    // In a triangle, the far point is the end of the next edge, which is the
                    // vertex opposite the lamina; in longer loops, it is the midpoint of the edge
                    // two places ahead, which is the opposite side in a quad.
                    if (loop.Size == 3)
                    {
                        pointC = edgeB.EndPoint;

                    }
                    else
                    {
                        pointC = edgeC.Evaluate(0.5);
                    }

                    IwVector3d vectorCToA = pointC - pointA;

                    // A degenerate vector only raises a message, and the angle is still computed
                    // and compared.
                    if (vectorCToA.LengthSquared() < 1e-24 || normalB.LengthSquared() < 1e-24)
                    {
                        IwAssert.Message("Bad Vector found");
                    }

                    double tempAngle = vectorCToA.AngleBetweenInDegrees(normalB);

                    if (tempAngle < angle)
                    {
                        angle = tempAngle;
                    }
                }
            }

            // For example, a triangle whose only lamina gives 30 degrees scores 30; a quad whose
            // two laminas give 50 and 40 scores 40, and a lower score makes a loop more likely to
            // be chosen and built.
            return angle;
        }
    }
}
