/*
 * Builds new two-sided faces across gaps in the polygonal mesh held in Poly, and strips faces
 * around non-manifold edges. Lamina and wire edges are the seeds. Candidate loops come from the
 * class's TryToCreateLoop methods, or from FindOptimalExteriorLoopWithLamina, which grows three-,
 * four- and five-edge loops from a lamina edge and keeps the one with the lowest ComputeLoopScore.
 * CreateNonManifoldFacesOnLaminas queues candidates in a sorter, rescores each one before building
 * it, and feeds loops from the new faces' edges back into the queue. CreateNonManifoldFace turns a
 * closed edge loop into a mated front and back face, gluing wire copies onto edges that are
 * already in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Math;
using Teltazo.SolidsSharp.NonManifoldConstruction;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Topology;

namespace Teltazo.SolidsApplications
{
    partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// Repeats passes until a pass queues nothing to delete. Each pass looks at edges that are
        /// neither manifold nor lamina and report IsNonManifold. For each such edge it scans the
        /// faces on its radials for the first face that has a lamina edge or whose edges are all
        /// non-manifold, and deletes only that face. If no radial face qualifies, it deletes every
        /// face around the edge. The edge list is fetched again each pass because the deletions
        /// change it.
        /// </summary>
        internal void FixNonManifoldEdges()
        {
            // Scratch arrays are reused for every edge and every pass instead of being allocated
            // per edge.
            var radialEdges = new IwTArray<IwPolyEdge>();
            var polyEdges = new IwTArray<IwPolyEdge>();

            for (; ; )
            {
                var edges = Poly.GetPolyEdges();
                // A set, so a face reached from several non-manifold edges is queued for deletion
                // only once.
                var combiFaces = new HashSet<IwPolyFace>();

                foreach (var edge in edges)
                {
                    if (edge.IsManifold())
                    {
                        continue;
                    }
                    if (edge.IsLamina())
                    {
                        continue;
                    }
                    if (edge.IsNonManifold() == false)
                    {
                        continue;
                    }

                    edge.GetAllRadials(radialEdges);

                    IwPolyFace foundFace = null;
                    foreach (var radial in radialEdges)
                    {
                        IwPolyFace face = radial.PolyFace;
                        face.GetPolyEdges(polyEdges);

                        // Counts this face's non-manifold edges. A count equal to the edge count
                        // means every edge is non-manifold; for example, a triangle with three
                        // non-manifold edges gives 3 == 3 and is picked.
                        int bettyShellOptions = 0;
                        foreach (var pe in polyEdges)
                        {
                            if (pe.IsLamina())
                            {
                                foundFace = face;
                                // This break leaves only the edge scan. The count test below still
                                // runs, and foundFace then stops the radial loop.
                                break;
                            }
                            if (pe.IsNonManifold())
                            {
                                bettyShellOptions++;
                            }
                        }

                        if (bettyShellOptions == polyEdges.Size)
                        {
                            foundFace = face;
                        }

                        // Stops at the first qualifying radial face, so at most one face is chosen
                        // per edge on this path.
                        if (foundFace != null)
                        {
                            break;
                        }
                    }

                    if (foundFace != null)
                    {
                        combiFaces.Add(foundFace);
                    }
                    else
                    {
                        // No single face qualified, so all faces around this edge are queued.
                        foreach (var radial in radialEdges)
                        {
                            combiFaces.Add(radial.PolyFace);
                        }
                    }
                }

                // The for loop ends only on a pass that queues no face at all.
                if (combiFaces.Count == 0)
                {
                    break;
                }

                Poly.ValidatePointers(true);
                Poly.DeletePolyFaces(combiFaces, true, true, true);
                Poly.ValidatePointers(true);
            }
        }

        /// <summary>
        /// For each lamina edge, asks TryToCreateLoopForLargeFaceOnLaminaEdge for loops and builds
        /// faces for each loop at once, in edge order. There is no rescoring or queue, unlike
        /// CreateNonManifoldFacesOnLaminas. Unless skipQualityChecks is set, lamina edges whose
        /// face is marked exterior are skipped. Faces go to the first shell of Poly, and
        /// createdFaces is cleared on entry.
        /// </summary>
        internal void CreateLargeNonManifoldFacesOnLaminas(
            int maxEdges,
            double maximumNormalAngle,
            IwTArray<IwPolyFace> createdFaces,
            bool skipQualityChecks = false)
        {
            createdFaces.ReSet();

            var shell = Poly.GetPolyShells().FirstElement;
            var modelFaces = IwPolyFace.CreateArray();

            var edges = Poly.GetPolyEdges();
            foreach (IwPolyEdge leLam in edges)
            {
                if (leLam.IsLamina() == false)
                {
                    continue;
                }

                if (skipQualityChecks == false)
                {
                    if (leLam.PolyFace.IsExteriorFace)
                    {
                        continue;
                    }
                }

                var le = leLam;
                var loops = TryToCreateLoopForLargeFaceOnLaminaEdge(le, maxEdges, 
                    maximumNormalAngle, skipQualityChecks);
                if (loops != null)
                {
                    foreach (var loopForFace in loops)
                    {
                        BuildNonManifoldFacesForLoop(loopForFace, shell, modelFaces);
                        // Only loops that actually produced faces add to the output.
                        if (modelFaces.Size > 0)
                        {
                            createdFaces.Append(modelFaces);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works in two phases. First it queues candidate loops from every eligible lamina edge in
        /// a sorter. Then it repeatedly takes the sorter's first entry, rescores it and either
        /// drops it, re-queues it or builds it. After each build, the new faces' lamina edges are
        /// tried from their mate side and any new loops are queued. The queue therefore grows
        /// outward from built faces until it is empty. createdFaces is cleared on entry and
        /// collects every face built.
        /// </summary>
        internal void CreateNonManifoldFacesOnLaminas(int maxEdges, double maximumNormalAngle, 
            IwTArray<IwPolyFace> createdFaces, bool skipQualityChecks = false)
        {
            createdFaces.ReSet();

            // Holds all pending loop candidates; First() gives the one handled next.
            var sorter = new IwLoopForFaceSorter();

            var edges = Poly.GetPolyEdges();
            foreach (IwPolyEdge leLam in edges)
            {
                if (leLam.IsLamina() == false)
                {
                    continue;
                }
                if (skipQualityChecks == false)
                {
                    if (leLam.PolyFace.IsExteriorFace)
                    {
                        continue;
                    }
                }

                var le = leLam;
                var loops =  TryToCreateLoopForFaceOnLaminaEdge(le, maxEdges, 
                    maximumNormalAngle, skipQualityChecks);
                if (loops != null)
                {
                    foreach (var loop in loops)
                    {
                        sorter.Add(loop);
                    }
                    // Only the container is disposed; its loops now live on in the sorter, and
                    // DisposeContents is not called.
                    loops.Dispose();
                }
            }

            var shell = Poly.GetPolyShells().FirstElement;
            var loopEdges = IwPolyEdge.CreateArray();
            var newFaces = IwPolyFace.CreateArray();

            while (sorter.Count > 0)
            {
                var loopForFace = sorter.First();
                // Confirms that Remove really took the entry out. If the count did not drop, the
                // while loop would pick the same entry forever, so it asserts and stops.
                var countBefore = sorter.Count;
                sorter.Remove(loopForFace);
                var countAfter = sorter.Count;
                if (countBefore == countAfter)
                {
                    IwAssert.Fails();
                    return;
                }

                // LoopWeight was set when the loop was queued, so the score is computed again here
                // before use.
                double weight = ComputeLoopScore(loopForFace.Loop);
                // A score at or above this value, the same one FindOptimalExteriorLoopWithLamina
                // starts its search from, drops the loop unless quality checks are skipped.
                if (weight >= 1.7976931348623158e+307 && skipQualityChecks == false)
                {
                    continue;
                }
                // Loops scoring above 135 are also dropped, but only when quality checks are on;
                // with skipQualityChecks both limits are ignored.
                if (weight > 135.0)
                {
                    if (skipQualityChecks == false)
                    {
                        continue;
                    }
                }
                // A score that got worse by more than 1e-6 re-queues the loop with its new weight
                // instead of building it now. Example: stored 40.0 and new 40.0000005 is within
                // the tolerance, so the loop is built; new 52.0 is stored and the loop is added
                // back.
                if (weight > loopForFace.LoopWeight + 1e-6)
                {
                    loopForFace.LoopWeight = weight;
                    sorter.Add(loopForFace);
                    continue;
                }

                // Loops whose score held are built on the first shell.
                BuildNonManifoldFacesForLoop(loopForFace, shell, newFaces);

                if (newFaces.Size > 0)
                {
                    createdFaces.Append(newFaces);
                }

                foreach (var face in newFaces)
                {
                    // Marked exterior, so later runs of the lamina methods with quality checks on
                    // skip lamina edges that lie on this face.
                    face.IsExteriorFace = true;

                    face.GetPolyEdges(loopEdges);
                    foreach (var leNew in loopEdges)
                    {
                        if (leNew.IsLamina() == false)
                        {
                            continue;
                        }

                        // Seeds new candidates from the mate of each lamina edge of the new face.
                        // The exterior-face filter of the first phase is not applied here.
                        var loops = TryToCreateLoopForFaceOnLaminaEdge(leNew.Mate, maxEdges, 
                            maximumNormalAngle, skipQualityChecks);
                        if (loops != null)
                        {
                            foreach (var loop in loops)
                            {
                                sorter.Add(loop);
                            }
                            loops.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes triangular holes next to sharply folded manifold edges. For each manifold edge
        /// whose chosen side has a binormal angle of at least 225 degrees, it pairs sector edges at
        /// its two ends that meet at a common vertex. The triangle is rejected if its sides share
        /// faces, if an edge crosses it, or if it has small angles. Each new face is added to the
        /// output and to the face tree before the next candidate is tested. newFaces is cleared on
        /// entry.
        /// </summary>
        internal void CreateNonManifoldFacesToFillTrangleHoles(IwTArray<IwPolyFace> newFaces)
        {
            newFaces.ReSet();

            var startEdges = IwPolyEdge.CreateArray();
            var endEdges = IwPolyEdge.CreateArray();
            var checkEdges = IwPolyEdge.CreateArray();
            var shell = Poly.GetPolyShells().FirstElement;

            var edges = Poly.GetPolyEdges();
            foreach (var edge in edges)
            {
                var edgeToSpinBy = edge;
                if (edgeToSpinBy.IsManifold() == false)
                {
                    continue;
                }
                // Chooses the side to spin by. Example: 100 on the edge is below 135, so the mate
                // is tried, and 260 there passes. 150 on the edge keeps the edge itself, then
                // fails the 225 test without the mate ever being tried.
                var binormalAngle = edgeToSpinBy.CalculateBinormalAngleInDegrees();
                if (binormalAngle < 135.0)
                {
                    edgeToSpinBy = edge.Mate;
                    binormalAngle = edgeToSpinBy.CalculateBinormalAngleInDegrees();
                }
                if (binormalAngle < 225.0)
                {
                    continue;
                }

                var polyEdge = edgeToSpinBy;
                // Collects the edges leaving the start vertex and the edges entering the end
                // vertex within their sectors; every pair is tried as the other two sides.
                polyEdge.GetSectorEdgesLeavingStartVertex(startEdges);
                polyEdge.GetSectorEdgesEnteringEndVertex(endEdges);

                foreach (var startEdge in startEdges)
                {
                    foreach (var endEdge in endEdges)
                    {
                        // The pair must meet at one vertex, so startEdge, endEdge and the spun
                        // edge span a triangle.
                        if (startEdge.EndVertex != endEdge.StartVertex)
                        {
                            continue;
                        }

                        // The radials of the two sector edges, not the sector edges themselves,
                        // become the triangle's other two sides.
                        IwPolyEdge edgeA = endEdge.Radial;
                        IwPolyEdge edgeC = startEdge.Radial;
                        // These six tests drop the triangle when two of its sides, or the sector
                        // edges and the spun edge's radial, lie on the same face.
                        if (edgeA.PolyFace == edgeC.PolyFace)
                        {
                            continue;
                        }
                        if (edgeA.PolyFace == edgeToSpinBy.PolyFace)
                        {
                            continue;
                        }
                        if (edgeC.PolyFace == edgeToSpinBy.PolyFace)
                        {
                            continue;
                        }
                        if (edgeToSpinBy.Radial.PolyFace == endEdge.PolyFace)
                        {
                            continue;
                        }
                        if (edgeToSpinBy.Radial.PolyFace == startEdge.PolyFace)
                        {
                            continue;
                        }
                        if (endEdge.PolyFace == startEdge.PolyFace)
                        {
                            continue;
                        }

                        // The order edgeC, edgeToSpinBy, edgeA is the order in which
                        // CreateNonManifoldFace threads the front face's loop.
                        checkEdges.ReSet();
                        checkEdges.Add(edgeC);
                        checkEdges.Add(edgeToSpinBy);
                        checkEdges.Add(edgeA);

                        if (DoesAnyEdgeIntersectTriangle(checkEdges))
                        {
                            continue;
                        }
                        if (DoesAnyEdgeHaveSmallAngleIssue(checkEdges))
                        {
                            continue;
                        }

                        var newFace = CreateNonManifoldFace(checkEdges, shell);
                        newFaces.Add(newFace);

                        AddFaceToFaceTree(newFace);
                    }
                }
            }
        }

        /// <summary>
        /// Hands every wire or lamina edge, meaning one that is neither manifold nor non-manifold,
        /// to TryToCreateNonManifoldOrientedFaceOnWireOrLaminaEdge with the given limits and flags.
        /// newFaces is cleared first.
        /// </summary>
        internal void CreateOrientedNonManifoldFaces(int numEdges, double normalMatchAngle,
            bool onlyWires, bool skipInteriorWires, bool testManifoldAlso, bool skipQualityAndFlatness,
            IwTArray<IwPolyFace> newFaces)
        {
            newFaces.ReSet();

            foreach (var edge in Poly.GetPolyEdges())
            {
                if (edge.IsManifold())
                {
                    continue;
                }
                if (edge.IsNonManifold())
                {
                    continue;
                }

                var le = edge;
                TryToCreateNonManifoldOrientedFaceOnWireOrLaminaEdge(
                    le, numEdges, normalMatchAngle, onlyWires, skipInteriorWires, skipQualityAndFlatness, newFaces);
            }
        }

        /// <summary>
        /// Same edge filter as CreateOrientedNonManifoldFaces, but uses
        /// TryToCreateNonManifoldFaceOnWireOrLaminaEdge. newFaces is cleared first.
        /// </summary>
        internal void CreateNonManifoldFaces(
            int numEdges, double normalMatchAngle,
            bool onlyWires, bool skipInteriorWires, bool testManifoldAlso, bool skipQualityAndFlatness,
            IwTArray<IwPolyFace> newFaces)
        {
            newFaces.ReSet();

            foreach (var edge in Poly.GetPolyEdges())
            {
                if (edge.IsManifold())
                {
                    continue;
                }
                if (edge.IsNonManifold())
                {
                    continue;
                }

                var le = edge;
                TryToCreateNonManifoldFaceOnWireOrLaminaEdge(
                    le, numEdges, normalMatchAngle, onlyWires, skipInteriorWires, skipQualityAndFlatness, newFaces);
            }
        }

        /// <summary>
        /// Unlike the other entry points, this method does not clear newFaces, so its results are
        /// added to whatever the array already holds.
        /// </summary>
        internal void CreateNonManifoldFacesToFillHoles(double minCornerAngle, 
            int numEdges, bool onlyWires, bool testManifoldAlso, bool skipQualityAndFlatness,
            IwTArray<IwPolyFace> newFaces)
        {
            foreach (var edge in Poly.GetPolyEdges())
            {
                if (edge.IsLamina() == false)
                {
                    continue;
                }
                // Only lamina edges whose face normal and radial-face normal differ by at least
                // minCornerAngle degrees are tried. Example: with minCornerAngle 30, normals 20
                // degrees apart skip the edge.
                var startNormal = edge.PolyFace.GetNormal(true);
                var endNormal = edge.Radial.PolyFace.GetNormal(true);
                if (startNormal.AngleBetweenInDegrees(endNormal) < minCornerAngle)
                {
                    continue;
                }
                var le = edge;
                // Tries the edge with a normal match angle of 0.0 and with interior wires not
                // skipped.
                TryToCreateNonManifoldFaceOnWireOrLaminaEdge(
                    le, numEdges, 0.0, onlyWires, false, skipQualityAndFlatness, newFaces);
            }
        }

        /// <summary>
        /// Consistency check that builds nothing. It traverses the non-manifold shell from face,
        /// collects the reached faces marked exterior, and asserts if any reached face has its Mate
        /// in that set. It uses the Poly parameter, which hides the class's own Poly.
        /// </summary>
        internal void ShellTraversalCheck(IwPolyBrep Poly, IwPolyFace face)
        {
            var tFaces = Poly.TraverseNonManifoldShell(face, 99999999);

            var extSet = new HashSet<IwPolyFace>();

            foreach (var tFace in tFaces)
            {
                if (tFace.IsExteriorFace)
                {
                    extSet.Add(tFace);
                }
            }

            foreach (var tFace in tFaces)
            {
                if (extSet.Contains(tFace.Mate))
                {
                    IwAssert.Fails("ShellTraversalCheck");
                }
            }
        }

        /// <summary>
        /// Turns a closed edge loop into a front face and a back face in shell, each the other's
        /// Mate. Edges that are not wires are replaced in the loop by new wire copies over the same
        /// points and vertices. After the loops are closed, each copy is glued to the edge it
        /// copies, and the frozen state is shared among that edge's radials. Returns the front
        /// face.
        /// </summary>
        internal IwPolyFace CreateNonManifoldFace(
            IwTArray<IwPolyEdge> loop, IwPolyShell shell)
        {
            var wireInLoop = new IwTArray<IwPolyEdge>();
            var wireLeOnShell = new IwTArray<IwPolyEdge>();

            Poly.MakeEmptyPolyFace(Poly.Tolerance, null, shell, out IwPolyFace face0);
            Poly.MakeEmptyPolyFace(Poly.Tolerance, null, shell, out IwPolyFace face1);
            face0.Mate = face1;
            face1.Mate = face0;

            face0.StartEdgeLoop(out IwPolyLoop loop0);
            face1.StartEdgeLoop(out IwPolyLoop loop1);

            foreach (var lwe in loop)
            {
                var le = lwe;
                var leMate = le.Mate;
                // A non-wire edge gets a wire copy whose two halves are set as each other's mate
                // and radial; the copy is used in the loops in place of the original.
                if (le.IsWire() == false)
                {
                    Poly.CreateWireEdge(
                        le.StartPoint, le.EndPoint, le.StartVertex, le.EndVertex,
                        out IwPolyEdge wireEdge, out IwPolyEdge wireEdgeMate);
                    // These two arrays are filled in step, so index i pairs each wire copy with
                    // the edge it copies.
                    wireInLoop.Add(wireEdge);
                    wireLeOnShell.Add(le);
                    le = wireEdge;
                    leMate = wireEdgeMate;
                    le.Mate = leMate;
                    leMate.Mate = le;
                    le.Radial = leMate;
                    leMate.Radial = le;
                }
                // Edges placed into a loop are taken off the wire edge list, for both halves.
                if (le.ListOwner == Poly.WireEdgesListHead)
                {
                    Poly.WireEdgesListHead.Remove(le);
                }
                if (leMate.ListOwner == Poly.WireEdgesListHead)
                {
                    Poly.WireEdgesListHead.Remove(leMate);
                }
                // le is appended to loop0 and its mate is prepended to loop1, so the back face
                // runs in reverse. Example: loop a, b, c gives loop0 a, b, c and loop1 c', b', a'.
                loop0.PostInsert(le);
                loop1.PreInsert(leMate);
            }
            loop0.m_closed = true;
            loop1.m_closed = true;

            var nextWires = IwPolyEdge.CreateArray();
            // Gluing waits until both loops are closed. It then runs once for each wire copy,
            // joining it to its original.
            for (int i = 0; i < wireInLoop.Size; ++i)
            {
                var wire = wireInLoop[i];
                var manfEdge = wireLeOnShell[i];
                Poly.NonManifoldSectorAndGlueEdges(manfEdge, wire);
                manfEdge.GetAllRadials(nextWires);
                // If any radial around the glued edge is frozen, all of them are marked frozen.
                bool isFaceFrozen = false;
                foreach (var rad in nextWires)
                {
                    if (rad.IsFrozen)
                    {
                        isFaceFrozen = true;
                    }
                }
                if (isFaceFrozen)
                {
                    foreach (var rad in nextWires)
                    {
                        rad.IsFrozen = true;
                    }
                }
            }

            // Only face0 is returned; face1 is reached through its Mate.
            return face0;
        }

        /// <summary>
        /// Finds loops of three, four or five edges that begin with startLaminaEdge and otherwise
        /// use lamina or wire edges. It returns the lowest-scoring loop with its score, or null.
        /// First sides come from edges leaving the lamina's start vertex (fwdEdges, which close the
        /// loop through their Mate) and its end vertex (bwdEdges). Each pair is closed directly,
        /// through one edge, or through two edges from CanFindTwoLaminasBetween. Unless
        /// skipQualityChecks is set, sides must leave within 60 degrees of the lamina's negated
        /// binormal, and corner normals must lie within maxNormalAngle of VertexNormals.
        /// </summary>
        internal IwLoopForFace FindOptimalExteriorLoopWithLamina(
                 IwPolyEdge startLaminaEdge, int maxNumEdges, 
                 double maxNormalAngle, bool skipQualityChecks)
        {
            var edges0 = IwPolyEdge.CreateArray();
            var fwdEdges = IwPolyEdge.CreateArray();
            var bwdEdges = IwPolyEdge.CreateArray();

            var visitedEdges = new HashSet<IwPolyEdge>();

            {
                // Seeds visitedEdges with the lamina's own non-manifold radials so that none of
                // them is taken as a side.
                var radialsAtStart = IwPolyEdge.CreateArray();
                startLaminaEdge.GetAllNonManifoldRadials(radialsAtStart);
                foreach (var radial in radialsAtStart)
                {
                    visitedEdges.Add(radial);
                }
            }

            // The negated binormal is the direction new sides should leave in; candidates more
            // than 60 degrees off it are dropped.
            var normalAtEndVertex0 = startLaminaEdge.ComputeBinormal();
            normalAtEndVertex0 = -normalAtEndVertex0;
            var radials = IwPolyEdge.CreateArray();

            startLaminaEdge.StartVertex.GetStartingPolyEdges(edges0);
            foreach (var lessEdge in edges0)
            {
                if (visitedEdges.Contains(lessEdge))
                {
                    continue;
                }
                if (lessEdge.IsLamina() == false &&
                    lessEdge.IsWire() == false)
                {
                    continue;
                }

                if (skipQualityChecks == false)
                {
                    var ccw00 = lessEdge.CCWVector;
                    var ccwDelta0 = ccw00.AngleBetweenInDegrees(normalAtEndVertex0);
                    if (ccwDelta0 > 60.0)
                    {
                        continue;
                    }

                    if (maxNormalAngle > 0.0)
                    {
                        // The `*` product of the two CCW vectors serves as the corner normal. It
                        // must lie within maxNormalAngle of the vertex normal, and a vertex normal
                        // with squared length below 1e-24 rejects the edge.
                        var normal0 = startLaminaEdge.CCWVector * lessEdge.CCWVector;
                        var vertexNormal0 = VertexNormals[startLaminaEdge.StartVertex];
                        if (vertexNormal0.LengthSquared() < 1e-24 ||
                            normal0.AngleBetweenInDegrees(vertexNormal0) > maxNormalAngle)
                        {
                            continue;
                        }
                    }
                }

                fwdEdges.Add(lessEdge);
                // Marking the chosen edge's radials as visited keeps other edges at the same place
                // from being added again.
                lessEdge.GetAllNonManifoldRadials(radials);
                foreach(var rad in radials)
                {
                    visitedEdges.Add(rad);
                }
            }

            // Backward candidates leave the lamina's end vertex and pass the same tests; the
            // corner product is rightEdge.CCWVector * startLaminaEdge.CWVector.
            startLaminaEdge.EndVertex.GetStartingPolyEdges(edges0);
            foreach (var rightEdge in edges0)
            {
                if (visitedEdges.Contains(rightEdge))
                {
                    continue;
                }
                if (rightEdge.IsLamina() == false && 
                    rightEdge.IsWire() == false)
                {
                    continue;
                }

                if (skipQualityChecks == false)
                {
                    var ccw01 = rightEdge.CCWVector;
                    var ccwDelta1 = ccw01.AngleBetweenInDegrees(normalAtEndVertex0);
                    if (ccwDelta1 > 60.0)
                    {
                        continue;
                    }

                    if (maxNormalAngle > 0.0)
                    {
                        var normal1 = rightEdge.CCWVector * startLaminaEdge.CWVector;
                        var vertexNormal1 = VertexNormals[startLaminaEdge.EndVertex];
                        if (vertexNormal1.LengthSquared() < 1e-24 ||
                            normal1.AngleBetweenInDegrees(vertexNormal1) > maxNormalAngle)
                        {
                            continue;
                        }
                    }
                }

                bwdEdges.Add(rightEdge);
                rightEdge.GetAllNonManifoldRadials(radials);
                foreach (var rad in radials)
                {
                    visitedEdges.Add(rad);
                }
            }

            // A loop needs both a forward and a backward side, so if either list is empty there is
            // nothing to pair.
            if (fwdEdges.Size == 0) 
            {
                return null;
            }
            if (bwdEdges.Size == 0)
            {
                return null;
            }

            var loopEdges = IwPolyEdge.CreateArray();
            var loops = new IwTArray<IwTArray<IwPolyEdge>>();

            foreach (var forwardEdge in fwdEdges)
            {
                foreach (var backwardEdge in bwdEdges)
                {
                    // Both candidates end at the same vertex V, which gives triangle S→E (lamina),
                    // E→V (backward), V→S (forward's mate). Triangles are collected whatever
                    // maxNumEdges is.
                    if (forwardEdge.EndVertex == backwardEdge.EndVertex)
                    {
                        if (skipQualityChecks == false)
                        {
                            if (maxNormalAngle > 0.0)
                            {
                                var normal1 = backwardEdge.CCWVector * forwardEdge.CWVector;
                                // A near-zero product means the two sides are collinear at that
                                // corner, so the triangle is skipped.
                                if (normal1.LengthSquared() < 1e-24)
                                {
                                    continue;
                                }
                                var vertexNormal1 = VertexNormals[backwardEdge.EndVertex];
                                if (vertexNormal1.LengthSquared() < 1e-24 ||
                                    normal1.AngleBetweenInDegrees(vertexNormal1) > maxNormalAngle)
                                {
                                    continue;
                                }
                            }
                        }

                        var loopForFace = new IwTArray<IwPolyEdge>();
                        loopForFace.Add(startLaminaEdge);
                        loopForFace.Add(backwardEdge);
                        loopForFace.Add(forwardEdge.Mate);
                        loops.Add(loopForFace);
                        continue;
                    }

                    // Four-edge loops need maxNumEdges above 3, and five-edge loops need it above
                    // 4.
                    if (maxNumEdges <= 3)
                    {
                        continue;
                    }

                    // With B and F as the far ends of the backward and forward edges, the quad S,
                    // E, B, F is refused if either diagonal, B–S or E–F, already has an oriented
                    // edge.
                    backwardEdge.EndVertex.FindOrientedPolyEdgesBetween(
                        startLaminaEdge.StartVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }
                    startLaminaEdge.EndVertex.FindOrientedPolyEdgesBetween(
                        forwardEdge.EndVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }

                    // An oriented edge from B to F closes the quad. Only the first one found is
                    // used, and it must be lamina or wire.
                    backwardEdge.EndVertex.FindOrientedPolyEdgesBetween(
                        forwardEdge.EndVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        var midBetween = edges0.FirstElement;
                        if (midBetween.IsLamina() == false &&
                            midBetween.IsWire() == false)
                        {
                            continue;
                        }
                        if (skipQualityChecks == false)
                        {
                            if (maxNormalAngle > 0.0)
                            {
                                var normal2 = midBetween.CCWVector * backwardEdge.CWVector;
                                if (normal2.LengthSquared() < 1e-24)
                                {
                                    continue;
                                }
                                var vertexNormal2 = VertexNormals[backwardEdge.EndVertex];
                                if (normal2.AngleBetweenInDegrees(vertexNormal2) > maxNormalAngle)
                                {
                                    continue;
                                }
                            }
                            if (maxNormalAngle > 0.0)
                            {
                                var normal3 = forwardEdge.CWVector * midBetween.CWVector;
                                if (normal3.LengthSquared() < 1e-24)
                                {
                                    continue;
                                }
                                var vertexNormal3 = VertexNormals[forwardEdge.EndVertex];
                                if (normal3.AngleBetweenInDegrees(vertexNormal3) > maxNormalAngle)
                                {
                                    continue;
                                }
                            }
                        }

                        // Loop order: lamina, backward edge, middle edge, forward edge's mate.
                        var loopForFace = new IwTArray<IwPolyEdge>();
                        loopForFace.Add(startLaminaEdge);
                        loopForFace.Add(backwardEdge);
                        loopForFace.Add(midBetween);
                        loopForFace.Add(forwardEdge.Mate);

                        loops.Add(loopForFace);
                        continue;
                    }

                    if (maxNumEdges <= 4)
                    {
                        continue;
                    }
                    
                    var edgeStart = backwardEdge;
                    var edgeEnd = forwardEdge;
                    IwPolyEdge edgeX, edgeY;
                    // CanFindTwoLaminasBetween supplies edgeX from B to some vertex X and edgeY
                    // from X on to F, giving the pentagon S, E, B, X, F.
                    if (CanFindTwoLaminasBetween(edgeStart, edgeEnd.Mate, out edgeX, out edgeY) == false)
                    {
                        continue;
                    }

                    // All five diagonals of the pentagon (B–S, B–F, E–F, E–X, S–X) must be free of
                    // oriented edges.
                    backwardEdge.EndVertex.FindOrientedPolyEdgesBetween(
                        startLaminaEdge.StartVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }
                    backwardEdge.EndVertex.FindOrientedPolyEdgesBetween(
                        forwardEdge.EndVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }

                    startLaminaEdge.EndVertex.FindOrientedPolyEdgesBetween(forwardEdge.EndVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }
                    startLaminaEdge.EndVertex.FindOrientedPolyEdgesBetween(edgeX.EndVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }
                    startLaminaEdge.StartVertex.FindOrientedPolyEdgesBetween(edgeX.EndVertex, edges0);
                    if (edges0.Size > 0)
                    {
                        continue;
                    }

                    // Corner normals are checked at B, F and X, and a near-zero product at any of
                    // them rejects the loop.
                    if (skipQualityChecks == false)
                    {
                        if (maxNormalAngle > 0.0)
                        {
                            var normal1 = edgeX.CCWVector * backwardEdge.CWVector;
                            if (normal1.LengthSquared() < 1e-24)
                            {
                                continue;
                            }
                            var vertexNormal1 = VertexNormals[backwardEdge.EndVertex];
                            if (normal1.AngleBetweenInDegrees(vertexNormal1) > maxNormalAngle)
                            {
                                continue;
                            }
                            var normal2 = forwardEdge.CWVector * edgeY.CWVector;
                            if (normal2.LengthSquared() < 1e-24)
                            {
                                continue;
                            }
                            var vertexNormal2 = VertexNormals[forwardEdge.EndVertex];
                            if (normal2.AngleBetweenInDegrees(vertexNormal2) > maxNormalAngle)
                            {
                                continue;
                            }
                        }
                        if (maxNormalAngle > 0.0)
                        {
                            var normal3 = edgeY.CCWVector * edgeX.CWVector;
                            if (normal3.LengthSquared() < 1e-24)
                            {
                                continue;
                            }
                            var vertexNormal3 = VertexNormals[edgeX.EndVertex];
                            if (normal3.AngleBetweenInDegrees(vertexNormal3) > maxNormalAngle)
                            {
                                continue;
                            }
                        }
                    }

                    var loopForFace = new IwTArray<IwPolyEdge>();
                    loopForFace.Add(startLaminaEdge);
                    loopForFace.Add(backwardEdge);
                    loopForFace.Add(edgeX);
                    loopForFace.Add(edgeY);
                    loopForFace.Add(forwardEdge.Mate);

                    loops.Add(loopForFace);
                }
            }

            if (loops.Size == 0)
            {
                return null;
            }

            // A loop scoring at or above the starting value is never picked; if no loop scores
            // lower, the method asserts and returns null.
            int bestIdx = -1;
            double bestScore = 1.7976931348623158e+307;

            for (int i = 0; i < loops.Size; ++i)
            {
                var loop = loops[i];

                double localScore = ComputeLoopScore(loop);
                if (localScore < bestScore)
                {
                    bestScore = localScore;
                    bestIdx = i;
                }
            }

            if (bestIdx < 0)
            {
                IwAssert.Fails();
                return null;
            }

            // A single loop is returned as is, without the manifold-edge check below.
            if (loops.Size == 1)
            {
                return new IwLoopForFace(loops.FirstElement, bestScore);
            }

            var bestLoop = loops[bestIdx];

            // The winner is removed before the rest are disposed, so its array survives and passes
            // to the returned IwLoopForFace.
            loops.RemoveAt(bestIdx);
            loops.DisposeContents<IwTArray<IwPolyEdge>>();
            loops.Dispose();

            // The chosen loop is expected to hold no manifold edge; the method asserts for each
            // one found.
            foreach (IwPolyEdge le in bestLoop)
            {
                if (le.IsManifold())
                {
                    IwAssert.Fails();
                }
            }

            return new IwLoopForFace(bestLoop, bestScore);
        }

        /// <summary>
        /// Looks for two lamina or wire edges leading from edgeStart's end vertex to edgeEnd's
        /// start vertex. It tries each edge leaving that vertex except edgeStart's mate, and for
        /// each one looks only at the first edge found between its far end and the target. The
        /// first passing pair is returned with true. Otherwise it returns false with both outputs
        /// null.
        /// </summary>
        internal bool CanFindTwoLaminasBetween(IwPolyEdge edgeStart, IwPolyEdge edgeEnd,
            out IwPolyEdge firstEdge, out IwPolyEdge secondEdge)
        {
            firstEdge = null;
            secondEdge = null;
            var edges = IwPolyEdge.CreateArray();
            var edges0 = IwPolyEdge.CreateArray();

            edgeStart.EndVertex.GetStartingPolyEdges(edges0);
            foreach (var edge0 in edges0)
            {
                if (edge0.Mate == edgeStart)
                {
                    continue;
                }
                if (edge0.IsLamina() == false && 
                    edge0.IsWire() == false)
                {
                    continue;
                }
                var edgeTest0 = edge0;
                edgeTest0.EndVertex.FindPolyEdgesBetween(edgeEnd.StartVertex, edges);
                if (edges.Size == 0)
                {
                    continue;
                }

                var midLeftEdge = edges[0];
                if (midLeftEdge.IsWire() == false &&
                    midLeftEdge.IsLamina() == false)
                {
                    continue;
                }

                firstEdge = edge0;
                secondEdge = midLeftEdge;
                return true;
            }

            return false;
        }
    }
}
