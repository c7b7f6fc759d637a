/*
 * Fills small open boundary loops of the poly with quad-paved faces, scores candidate edge loops
 * against the stored vertex normals, and reduces a non-manifold poly to manifold form by deleting
 * faces and splitting shared edges and vertices. All methods work on the class's shared Poly, and
 * some also use Mesh, VertexNormals and Gfx. KeepLargerShellsAndMakeManifold runs the cleanup
 * steps in a fixed order: lamina faces go first, then faces that do not separate a kept shell from
 * the rest, then small shells. Remaining eight-radial non-manifold edges are then relinked into
 * pairs, the vertices they share are split and smoothed, and Poly.MakeManifoldAgain gets a freshly
 * computed set of kept shells.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsApplications
{
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        internal void FillFacesWithQuadFill(int tooBigLoopEdgeCount)
        {

            // The outer loop runs exactly once, so the lamina loops are found a single time and no
            // loop created by a fill is revisited.
            for (int i = 0; i < 1; i++)
            {
                IwTArray<IwTArray<IwPolyEdge>> laminaLoops = Poly.FindAllLaminaLoops();

                for (int j = 0; j < laminaLoops.Size; j++) {
                    IwTArray<IwPolyEdge> loop = laminaLoops[j];
                    // Loops with more edges than tooBigLoopEdgeCount are left open. A limit of 8
                    // skips a 9-edge hole but fills an 8-edge one.
                    if (loop.Size > tooBigLoopEdgeCount) {
                        continue;
                    }

                    // Adds up the angles between the face normals of each pair of consecutive loop
                    // edges. The wrap-around pair is included because the first pass compares the
                    // last edge with the first. Normals turning 30, 40, 20 and 10 degrees give 100
                    // and the loop is filled; a total above 360 marks the hole as too twisted and
                    // it is skipped.
                    double totalAngle = 0.0;
                    IwPolyEdge lastLoopTestEdge = loop.LastElement;
                    foreach (IwPolyEdge faceTestEdge in loop) {
                        IwPolyFace faceLast = lastLoopTestEdge.PolyFace;
                        IwPolyFace faceThis = faceTestEdge.PolyFace;
                        IwVector3d normalLast = faceLast.GetNormal();
                        IwVector3d normalThis = faceThis.GetNormal();
                        double angle = normalLast.AngleBetweenInDegrees(normalThis);
                        totalAngle += angle;
                        lastLoopTestEdge = faceTestEdge;
                        if (faceTestEdge.IsLamina() == false) {
                            IwAssert.Fails();
                        }
                    }
                    if (totalAngle > 360.0) {
                        continue;
                    }

                    // FillLaminaHole collects the faces it creates in newFaces, and the paving
                    // step then works on exactly those faces. If paving reports failure, those
                    // faces are deleted so the hole returns to its open state before the next loop
                    // is tried.
                    IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
                    Poly.FillLaminaHole(loop, newFaces, false);
                    bool filled;
                    IwQuadPaving.QuadFillLaminaWithPaving(Poly, Mesh, 1000, 1.0, newFaces, true, false, out filled);
                    if (!filled) {
                        Poly.DeletePolyFaces(newFaces, false, true, true); 
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the mean dot product of the loop normal with the stored normals at the loop's
        /// start vertices, and halves it for loops with more than four edges. The huge sentinel is
        /// returned when the loop normal is degenerate or an interior edge crosses the loop.
        /// Vertices without a stored normal add nothing but still count in the divisor. With four
        /// edges and dots 1, 1, 0.8 plus one missing vertex, the result is 2.8 / 4 = 0.7.
        /// </summary>
        internal double ComputeEdgeLoopQuality(IwTArray<IwPolyEdge> loopPath, double angleTestDegForGoodNormals, out bool allVertexNormalsGood, out double minCornerAngleDeg)
        {
            IwVector3d pathNorm = ComputeLoopNormal(loopPath, out minCornerAngleDeg);
            // A near-zero loop normal means no plane can be trusted. The flags are set to false
            // and 0 here, overriding whatever ComputeLoopNormal wrote into minCornerAngleDeg.
            if(pathNorm.Length() < 0.000000000001) {
                allVertexNormalsGood = false;
                minCornerAngleDeg = 0.0;
                return 1.7976931348623158e+307;
            }
            allVertexNormalsGood = true;
            // The degree limit becomes a cosine threshold. For 30 degrees it is about 0.866, so
            // for unit vectors any vertex normal more than 30 degrees off the loop normal clears
            // allVertexNormalsGood.
            double normalCheckValue = Math.Cos(angleTestDegForGoodNormals * Math.PI / 180.0);
            double totalDot = 0.0;
            for (int i = 0; i < loopPath.Size; i++) {
                if (VertexNormals.ContainsKey(loopPath[i].StartVertex)) {
                    IwVector3d vertexNorm = VertexNormals[loopPath[i].StartVertex];
                    if (vertexNorm.Dot(pathNorm) < normalCheckValue) {
                        allVertexNormalsGood = false;
                    }
                    totalDot += vertexNorm.Dot(pathNorm);
                }
            }
            totalDot /= loopPath.Size;
            if(loopPath.Size > 4) {
                totalDot /= 2.0;
            }
            // The interior-edge test runs after the average is computed and overrides it with the
            // sentinel, using a fixed 30-degree limit off the loop plane.
            if (DoesLoopHaveInteriorEdge(loopPath, pathNorm, 30.0)) {
                return 1.7976931348623158e+307;
            }
            return totalDot;
        }

        internal bool DoesLoopHaveInteriorEdge(IwTArray<IwPolyEdge> loopPath, IwVector3d pathNorm, double maxAngleOffPlaneDeg)
        {
            // The bound includes loopPath.Size. DoesCornerHaveInteriorEdge maps that index to the
            // same corner as index 0: the last edge comes in and the first edge goes out.
            for(int i = 0; i <= loopPath.Size; i++) {
                IwPolyEdge interiorEdge;
                if(DoesCornerHaveInteriorEdge(loopPath, pathNorm, i, maxAngleOffPlaneDeg, out interiorEdge)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the vector from this edge's start point to its radial's start point. The corner
        /// test uses it as the direction leaving a vertex along the wire.
        /// </summary>
        internal IwVector3d GetWireCCWVector(IwPolyEdge edge)
        {
            return edge.Radial.StartPoint - edge.StartPoint;
        }

        /// <summary>
        /// Tests one corner of the loop for an edge leaving the corner vertex that runs into the
        /// area the loop encloses. A candidate must have its far vertex's stored normal facing
        /// against pathNormal, point within the sector between the incoming and outgoing wire
        /// directions, and lie within maxAngleOffPlaneDeg of the loop plane. The first such edge is
        /// returned through foundInteriorEdge.
        /// </summary>
        internal bool DoesCornerHaveInteriorEdge(IwTArray<IwPolyEdge> loopPath, IwVector3d pathNormal, int indexOfCorner, double maxAngleOffPlaneDeg, out IwPolyEdge foundInteriorEdge)
        {
            foundInteriorEdge = null;
            IwPolyEdge edgeIn, edgeOut;
            IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
            if (indexOfCorner == 0) {
                edgeOut = loopPath[0];
                edgeIn = loopPath.LastElement;
            }
            else if (indexOfCorner == loopPath.Size) {
                edgeIn = loopPath.LastElement;
                edgeOut = loopPath[0];
            }
            else {
                edgeIn = loopPath[indexOfCorner - 1];
                edgeOut = loopPath[indexOfCorner];
            }
            edgeOut.StartVertex.GetStartingPolyEdges(vertexEdges);
            // The incoming vector is negated so that, when edgeIn ends where edgeOut starts, both
            // vectors point away from the corner, as IsInsideSector compares them from a shared
            // origin.
            IwVector3d ccwVectorIn = -GetWireCCWVector(edgeIn);
            IwVector3d ccwVectorOut = GetWireCCWVector(edgeOut);
            IwVector3d binormal = ccwVectorIn * pathNormal;
            if (binormal.LengthSquared() < 0.000000000000000000001) {
                //if the two edges are basically parallel we cannot reliably get a binormal
                //so we'll just skip this corner.  
                return false;
            }
            foreach (IwPolyEdge testEdge in vertexEdges) {
                // Skips the loop's own outgoing edge, the radial of the incoming edge, and any
                // edge with no radial or radial start vertex, since its far end cannot be located.
                // Edges whose far vertex has no stored normal are ignored below.
                if (testEdge != edgeOut && testEdge != edgeIn.Radial && testEdge.Radial != null && testEdge.Radial.StartVertex != null) {
                    IwPolyVertex testVertex = testEdge.Radial.StartVertex;
                    if (VertexNormals.ContainsKey(testVertex)) {
                        if(VertexNormals[testVertex].Dot(pathNormal) >= 0.0) {
                            //The vertex is facing the same way as the hole.  Does not matter
                            continue;
                        }
                        IwVector3d ccwVectorTest = GetWireCCWVector(testEdge);
                        if (ccwVectorTest.IsInsideSector(ccwVectorIn, binormal, ccwVectorOut)) {
                            IwVector3d testVectorProjectedToPlane = new IwVector3d();
                            // The angle between the candidate and its projection onto the loop
                            // plane is its tilt out of that plane. An edge steeper than
                            // maxAngleOffPlaneDeg is not counted as interior.
                            IwGeometryUtilities.VectorProjectToPlane(ccwVectorTest, pathNormal, ref testVectorProjectedToPlane);
                            if(testVectorProjectedToPlane.AngleBetweenInDegrees(ccwVectorTest) < maxAngleOffPlaneDeg) {
                                foundInteriorEdge = testEdge; 
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks from currentEdge to the vertex at its far end, the start of its radial, and picks
        /// the next edge by turning around that vertex's stored normal. It chooses the candidate
        /// with the smallest counter-clockwise angle from its direction to the direction back along
        /// currentEdge. Unlike the other methods, it reads VertexNormals with no ContainsKey check,
        /// so that vertex must already have an entry.
        /// </summary>
        internal IwPolyEdge GetNextEdgeInFace(IwPolyEdge currentEdge, IwTArray<IwPolyEdge> edgesAlreadyInLoop, out bool issueFound)
        {
            issueFound = false;
            double t = Poly.Tolerance;
            IwVector3d edgeStartPoint = currentEdge.StartPoint;
            IwPolyEdge radialEdge = currentEdge.Radial;
            IwVector3d radialPoint = radialEdge.StartPoint;
            IwPolyVertex vertex = radialEdge.StartVertex;
            IwVector3d vertexNormal = VertexNormals[radialEdge.StartVertex];

                //Find the radial edge that is parallel with the current edge.
            IwVector3d decendingEdge = edgeStartPoint - radialPoint;
            IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(vertexEdges);
            double bestDot = 1.7976931348623158e+307;
            int index = -1;
            for (int i = 0; i < vertexEdges.Size; i++) {
                IwPolyEdge testEdge = vertexEdges[i];
                // Edges owned by an IwPolyLoop are excluded from the candidates.
                if (testEdge.ListOwner is IwPolyLoop) {
                    continue;
                }
                IwPolyEdge testEdgeRadial = testEdge.Radial;
                // Skips the edge that leads straight back along currentEdge.
                if (testEdgeRadial == currentEdge) {
                    continue;
                }
                // A candidate already in the loop sets issueFound, but it stays eligible, so the
                // caller receives both an edge and the warning.
                if (edgesAlreadyInLoop.DoesContainElement(testEdgeRadial)) {
                    issueFound = true;
                }
                IwVector3d ascendingTestEdge = testEdgeRadial.StartPoint - radialPoint;
                double testDot = vertexNormal.CCWPositiveAngleBetweenInDegrees(ascendingTestEdge, decendingEdge);
                if (testDot < bestDot) {
                    bestDot = testDot;
                    index = i;
                }
            }
            // Returns null with issueFound set when every edge at the vertex was excluded.
            if (index == -1) {
                issueFound = true;
                return null;
            }
            return vertexEdges[index];
        }
        
        /// <summary>
        /// Repeatedly deletes faces along lamina edges that either touch no other lamina edge at
        /// either end, or sit at a vertex whose starting edges are all lamina. It stops when a pass
        /// flags nothing. Each total counter starts at 1 to include the tested edge. At a start
        /// vertex with three edges where only the tested edge and one other are lamina, the total
        /// is 2, not 3, so that end alone does not flag the face.
        /// </summary>
        internal void CloseLaminaHolesInNonManPoly()
        {
            IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
            IwTArray<IwPolyEdge> empty = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> vertexEdges1 = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> vertexEdges2 = IwPolyEdge.CreateArray();

            bool doneLooking = false;

            while (doneLooking == false) {
                doneLooking = true;

                           
                HashSet<IwPolyFace> facesOfBadLaminaEdges = new HashSet<IwPolyFace>();
                foreach (var testEdge in allEdges) {
                    if (testEdge.IsLamina() == false) {
                        continue;
                    }
                    var startingVertex = testEdge.StartVertex;
                    var endingVertex = testEdge.EndVertex;
                    startingVertex.GetStartingPolyEdges(vertexEdges1);
                    endingVertex.GetStartingPolyEdges(vertexEdges2);
                    int laminaEdging = 0;
                    int totalLaminaEdges1 = 1;
                    int totalLaminaEdges2 = 1;
                    foreach (var vertEdge in vertexEdges1) {
                        if (vertEdge != testEdge && vertEdge.IsLamina()) {
                            ++laminaEdging;
                            ++totalLaminaEdges1;
                        }
                    }
                    foreach (var vertEdge in vertexEdges2) {
                        // At the end vertex the tested edge's radial is the one excluded, while at
                        // the start vertex the tested edge itself is.
                        if (vertEdge != testEdge.Radial && vertEdge.IsLamina()) {
                            ++laminaEdging;
                            ++totalLaminaEdges2;
                        }
                    }
                    if (laminaEdging == 0 || totalLaminaEdges1 == vertexEdges1.Size || totalLaminaEdges2 == vertexEdges2.Size) {
                        // Only one face of each face/mate pair is queued, so
                        // DeleteNonManifoldPolyFaces is not handed both sides of the same face.
                        if(facesOfBadLaminaEdges.Contains(testEdge.PolyFace.Mate) == false) {
                            facesOfBadLaminaEdges.Add(testEdge.PolyFace);
                        }
                       
                    }
                }
                if(facesOfBadLaminaEdges.Count == 0) {
                    break;
                }
                doneLooking = false;
                Poly.DeleteNonManifoldPolyFaces(facesOfBadLaminaEdges);
            }
        }

        /// <summary>
        /// Selects the shells worth keeping. A shell must have more faces than 1% of the whole poly
        /// (integer division) and more than 20 faces, and more than a quarter of its faces must
        /// report IsExteriorFace. With 5000 faces the size bar is 50, so a 200-face shell with 60
        /// exterior faces qualifies because 60 &gt; 50. The result is built in badShells, and every
        /// caller treats it as the set to keep.
        /// </summary>
        internal HashSet<IwPolyShell> FindNonManifoldShellsToKeep()
        {
            IwTArray<IwPolyFace> allFaces = Poly.GetPolyFaces();
            HashSet<IwPolyShell> badShells = new HashSet<IwPolyShell>();
            IwTArray<IwPolyFace> buffer = IwPolyFace.CreateArray();
            foreach (var shell in Poly.GetPolyShells()) {
                shell.GetPolyFaces(buffer);
                if (buffer.Size > allFaces.Size / 100) {
                    if (buffer.Size > 20) {
                        int badCount = 0;
                        IwPolyFace firstExtFace = null;
                        foreach (var face in buffer) {
                            if (face.IsExteriorFace) {
                                ++badCount;
                                if (firstExtFace == null) {
                                    firstExtFace = face;
                                }
                            }
                        }
                        if (badCount > buffer.Size / 4) {
                            badShells.Add(shell);
                        }
                    }
                }
            }
            return badShells;
        }

        /// <summary>
        /// Removes pairs of small shells that only face each other. A shell with fewer than
        /// maxNumberOfFacesToRemove faces qualifies when every face's mate lies in one shell that
        /// is also small. Both shells are marked so the mate shell is not processed again later,
        /// but only the first shell's faces are passed to DeletePolyFaces. facesInShell[0] requires
        /// each shell to have at least one face.
        /// </summary>
        internal void RemoveSmallShellsInSpace(int maxNumberOfFacesToRemove)
        {
            // Shells are rebuilt first because earlier deletions change which faces are connected.
            Poly.BuildNonManifoldRegionsAndShells();
            IwTArray<IwPolyShell> shells = Poly.GetPolyShells();

            HashSet<IwPolyFace> removedFaces = new HashSet<IwPolyFace>();

            HashSet<IwPolyShell> removedShells = new HashSet<IwPolyShell>();

            foreach (var shell in shells) {
                if(removedShells.Contains(shell)) {
                    continue;
                }
                IwTArray<IwPolyFace> facesInShell = shell.GetPolyFaces();
                if (facesInShell.Size < maxNumberOfFacesToRemove) {
                    IwPolyShell bufferShell = facesInShell[0].Mate.PolyShell;
                    bool allMateShellsTheSame = true;
                    foreach (var face in facesInShell) {
                        if (face.Mate.PolyShell != bufferShell) {
                            allMateShellsTheSame = false;
                        }
                    }
                    if(allMateShellsTheSame && bufferShell.GetPolyFaces().Size < maxNumberOfFacesToRemove) {
                        removedShells.Add(shell);
                        removedShells.Add(bufferShell);
                        foreach (var face in facesInShell) {
                            removedFaces.Add(face);
                        }
                    }

                }
            }
            Poly.DeletePolyFaces(removedFaces, false, true, true);
        }

        /// <summary>
        /// Removes small shells whose faces all mate into a single kept shell. The flag stays true
        /// only when every face's mate lies in the same shell as the first face's mate. Shells
        /// whose mates spread over several shells, or whose mate shell is not kept, survive.
        /// </summary>
        internal void RemoveSmallShellsAdjacentToGoodShells(int maxNumberOfFacesToRemove)
        {
            Poly.BuildNonManifoldRegionsAndShells();
            var shellsToKeep = FindNonManifoldShellsToKeep();
            IwTArray<IwPolyShell> shells = Poly.GetPolyShells();

            HashSet<IwPolyFace> removedFaces = new HashSet<IwPolyFace>();

            HashSet<IwPolyShell> removedShells = new HashSet<IwPolyShell>();

            foreach (var shell in shells) {
                if (removedShells.Contains(shell)) {
                    continue;
                }
                IwTArray<IwPolyFace> facesInShell = shell.GetPolyFaces();
                if (facesInShell.Size < maxNumberOfFacesToRemove) {
                    IwPolyShell mateShell = facesInShell[0].Mate.PolyShell;
                    if (shellsToKeep.Contains(mateShell)) {
                        bool allMateShellsAreDifferent = true;
                        foreach (var face in facesInShell) {
                            if (face.Mate.PolyShell != mateShell) {
                                allMateShellsAreDifferent = false;
                            }
                        }
                        if (allMateShellsAreDifferent) {
                            removedShells.Add(shell);
                            foreach (var face in facesInShell) {
                                removedFaces.Add(face);
                            }
                        }
                    }
                }
            }
            Poly.DeletePolyFaces(removedFaces, false, true, true);
            return;
        }

        /// <summary>
        /// Visits each face/mate pair once and deletes the first face when both sides lie in kept
        /// shells or both lie outside them. The faces that remain separate a kept shell from a
        /// shell that is not kept.
        /// </summary>
        internal void RemoveFacesNotBoundingGoodShells()
        {
            Poly.BuildNonManifoldRegionsAndShells();
            var shellsToKeep = FindNonManifoldShellsToKeep();
            HashSet<IwPolyFace> badFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> allFaces = Poly.GetPolyFaces();

            HashSet<IwPolyFace> facesThatHaveBeenTestedForBadMate = new HashSet<IwPolyFace>();
            foreach (var firstFace in allFaces) {
                IwPolyFace matePolyFace = firstFace.Mate;
                if(facesThatHaveBeenTestedForBadMate.Contains(firstFace) || facesThatHaveBeenTestedForBadMate.Contains(matePolyFace)){
                    continue;
                }
                facesThatHaveBeenTestedForBadMate.Add(firstFace);
                facesThatHaveBeenTestedForBadMate.Add(matePolyFace);

                bool firstInWantedShell = shellsToKeep.Contains(firstFace.PolyShell);
                bool mateFaceShell = shellsToKeep.Contains(matePolyFace.PolyShell);
                if (firstInWantedShell == mateFaceShell && badFaces.Contains(firstFace.Mate) == false) {
                    badFaces.Add(firstFace);
                }
            }
            Poly.DeleteNonManifoldPolyFaces(badFaces);
        }

        /// <summary>
        /// Deletes every face that has a lamina edge, one face per face/mate pair. It rescans the
        /// current edge list after each deletion and stops only when a pass finds no lamina edge.
        /// </summary>
        internal void RemoveLaminaEdgeFaces()
        {
            while (true) {
                HashSet<IwPolyFace> badFaces = new HashSet<IwPolyFace>();
                foreach (var polyEdge in Poly.GetPolyEdges()) {
                    if (polyEdge.IsLamina() == false) {
                        continue;
                    }
                    IwPolyFace face = polyEdge.PolyFace;
                    if (badFaces.Contains(face) == false && badFaces.Contains(face.Mate) == false) {
                        badFaces.Add(face);
                    }
                }
                if (badFaces.Count == 0) {
                    break;
                }
                Poly.DeleteNonManifoldPolyFaces(badFaces);
            }
        }

        /// <summary>
        /// The cleanup order matters. Lamina faces are removed before shells are classified.
        /// RemoveFacesNotBoundingGoodShells runs again after the small-shell removals because those
        /// removals change the shells. The kept set is recomputed after the edge and vertex split
        /// so MakeManifoldAgain sees the split connectivity.
        /// </summary>
        internal void KeepLargerShellsAndMakeManifold()
        {
            CheckNonManifoldEdgesSectoring();
            RemoveLaminaEdgeFaces();
            RemoveFacesNotBoundingGoodShells();
            RemoveSmallShellsInSpace(30);
            RemoveSmallShellsAdjacentToGoodShells(30);
            RemoveFacesNotBoundingGoodShells();
            SplitAndAverageNonManifoldEdgesAndVertices();
            Poly.BuildNonManifoldRegionsAndShells();
            HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();
            Poly.MakeManifoldAgain(goodShells);
            
        }

        /// <summary>
        /// Checks each non-manifold edge for consistent ordering around its radials. Measured
        /// counter-clockwise about Edge1's direction from Edge1's binormal, the edge's own binormal
        /// must come before Edge2's binormal. A near tie within 0.001 degrees, or more than eight
        /// radials, also fails the assertion. On a wrong ordering it draws the edge and binormals
        /// at the edge midpoint before asserting.
        /// </summary>
        internal void CheckNonManifoldEdgesSectoring()
        {
            System.Console.WriteLine("CheckNonManifoldEdgesSectoring");
            IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
            IwTArray<IwPolyEdge> edgesAroundVertexBuffer = IwPolyEdge.CreateArray();
            foreach (var edge in allEdges) {
                if (edge.IsNonManifold()) {
                    edge.GetAllRadials(edgesAroundVertexBuffer);
                    if (edgesAroundVertexBuffer.Size > 8) {
                        IwAssert.Fails();
                    }
                    var Edge1 = edge.Radial;
                    var Edge2 = edge.Mate.Radial;

                    var Edge0Normal = edge.PolyFace.GetNormal();
                    var Edge1Normal = Edge1.PolyFace.GetNormal();
                    var Edge2Normal = Edge2.PolyFace.GetNormal();
                    
                    
                    var edge0BinormNeg = edge.ComputeBinormal();


                    var bnEdge1CCW = Edge1.CCWVector;
                    var bnEdge1Normal = Edge1.ComputeBinormal();
                    var bnEdge2Normal = Edge2.ComputeBinormal();

                    double anglefrom0to1 = bnEdge1CCW.CCWPositiveAngleBetweenInDegrees(bnEdge1Normal, edge0BinormNeg);
                    double anglefrom0to2 = bnEdge1CCW.CCWPositiveAngleBetweenInDegrees(bnEdge1Normal, bnEdge2Normal);
                    if (System.Math.Abs(anglefrom0to1 - anglefrom0to2) < .001) {
                        IwAssert.Fails();
                    }
                    // Debug drawing colours: cyan for the edge and its binormal, blue for Edge1's
                    // binormal and face normal, red for Edge2's binormal.
                    if (anglefrom0to1 >= anglefrom0to2) {
                        IwVector3d bindown = (edge.StartPoint + edge.EndPoint) / 2.0;
                        Gfx.Erase();
                        TintPostGfxErase();
                        Gfx.Cyan();
                        edge.TintWire();
                        Gfx.Cyan();
                        edge0BinormNeg.Draw(bindown);

                        Gfx.Blue();
                        bnEdge1Normal.Draw(bindown);
                        Edge1Normal.Draw(bindown);
                        Gfx.Red();
                        bnEdge2Normal.Draw(bindown);

                        Gfx.Show();
                        IwAssert.Fails(nameof(CheckNonManifoldEdgesSectoring));
                    }
                }
            }
        }

        /// <summary>
        /// Splits a vertex whose edges fall into several disconnected sectors.
        /// FindConnectedEdgeSectors lists the edges grouped by sector, and ringCounts gives each
        /// group's size. Groups are read with a running offset. For ringCounts {3,2,3}, the groups
        /// are at offsets 0-2, 3-4 and 5-7. The first surviving ring stays on the original vertex,
        /// and each later ring moves to a new vertex at the same point. The method returns true
        /// whenever there is more than one sector, even if the new-vertex list ends up empty.
        /// </summary>
        internal bool CanSplitNonManifoldVertex(IwPolyVertex vertex, out IwTArray<IwPolyVertex> newVertices)
        {
            newVertices = null;
            IwTArray<IwPolyEdge> edgesOnVertex = IwPolyEdge.CreateArray();
            IwTArray<int> ringCounts = new IwTArray<int>();
            IwTArray<IwPolyEdge> edgesForRingBuffer = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyEdge> edgesAlreadesVisitedInRing = new HashSet<IwPolyEdge>();

            vertex.FindConnectedEdgeSectors(edgesOnVertex, ringCounts);

            if (ringCounts.Size > 1) {
                //May need to be split.  Make a vertex for the starting points of the ringCounts and make suacces faces.
                newVertices = new IwTArray<IwPolyVertex>();
                IwTArray<IwTArray<IwPolyEdge>> edgeRings = new IwTArray<IwTArray<IwPolyEdge>>();
                int edgeCount = 0;
                for (int ringIndex = 0; ringIndex < ringCounts.Size; ringIndex++) {
                    {
                        //It is possible that this edge sector has already been covered in a different loop. 
                        bool edgeAlreadyVisited = false;
                        // A group is skipped if any of its edges was reached as a non-manifold
                        // radial of an earlier ring. The offset still advances past it so later
                        // groups stay aligned.
                        for (int i = 0; i < ringCounts[ringIndex]; i++) {
                            if (edgesAlreadesVisitedInRing.Contains(edgesOnVertex[i + edgeCount])) {
                                edgeAlreadyVisited = true;
                            }
                        }
                        if (edgeAlreadyVisited) {
                            edgeCount += ringCounts[ringIndex];
                            continue;
                        }
                    }
                    IwTArray<IwPolyEdge> edgeRing = new IwTArray<IwPolyEdge>();
                    edgeRings.Add(edgeRing);
                    for (int secondInd = 0; secondInd < ringCounts[ringIndex]; secondInd++) {
                        //GetStarting edges from connected edges.  Visit edges allready visisted.
                        edgeRing.Add(edgesOnVertex[edgeCount++]);
                        // Marks every non-manifold radial sharing this start vertex, so a sector
                        // that is reached through those radials is not made into a second ring.
                        edgeRing.LastElement.GetAllNonManifoldRadialsWithSameStartVertex(edgesForRingBuffer);
                        foreach (var radEdge in edgesForRingBuffer) {
                            edgesAlreadesVisitedInRing.Add(radEdge);
                        }
                    }
                }
                // Ring 0 keeps the original vertex. Each further ring moves its edges and their
                // same-start radials from the old vertex to a new one.
                for (int i = 1; i < edgeRings.Size; i++) {
                    var newVtx = new IwPolyVertex(vertex.Point, vertex.Tolerance);
                    Poly.VertexListHead.PostInsert(newVtx);
                    foreach (var edge in edgeRings[i]) {
                        edge.GetAllNonManifoldRadialsWithSameStartVertex(edgesForRingBuffer);
                        foreach (var badEdge in edgesForRingBuffer) {
                            vertex.RemovePolyEdge(badEdge);
                            newVtx.AddPolyEdge(badEdge);
                        }
                    }
                    newVertices.Add(newVtx);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles only non-manifold edges with exactly eight radials. For each, it finds the first
        /// radial in a kept shell and relinks the radial pointers so that edge and its neighbour
        /// each pair with one partner, splitting the radial ring. Vertices whose sectors are now
        /// disconnected are split and smoothed with weight 0.85. Pairs recorded as exact reverses
        /// of each other are then swapped and relinked from the mate side, and their end vertices
        /// are split the same way.
        /// </summary>
        internal void SplitAndAverageNonManifoldEdgesAndVertices()
        {
            HashSet<IwPolyShell> goodShells = FindNonManifoldShellsToKeep();
            IwTArray<IwPolyEdge> allEdges = Poly.GetPolyEdges();
            IwTArray<IwPolyEdge> allRadials = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> goodEdgeRadials = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> badEdgeRadials = IwPolyEdge.CreateArray();
            foreach (var edge in allEdges) {
                if(edge.IsNonManifold() == false) {
                    continue;
                }
                edge.GetAllNonManifoldRadials(allRadials);
                if(allRadials.Size != 8) {
                    IwAssert.Message("Unhandled case in SplitAndAverageNonManifoldEdgesAndVertices");
                    continue;
                }
                IwPolyEdge goodEdge = null;
                foreach (var nonManEdge in allRadials) {
                    if (goodShells.Contains(nonManEdge.PolyFace.PolyShell)) {
                        goodEdge = nonManEdge;
                        break;
                    }
                }
                // When no radial lies in a kept shell, no radial pointers are changed and nothing
                // is recorded for this edge.
                if(goodEdge == null) {
                    //all of the edges are no good.  We may have selected a non-manifold bow tie that is a hole, so we'll rotate the edges.
                    goodEdge = edge;
                }
                else {
                    // Radial pointers are set in both directions for each new pair: goodEdge with
                    // goodRadLeft and goodRight with goodRadRight. Setting only one side would
                    // leave the ring inconsistent.
                    IwPolyEdge goodRadLeft = goodEdge.Mate.Radial.Mate;
                    IwPolyEdge goodRight = goodEdge.Radial;
                    IwPolyEdge goodRadRight = goodRight.Mate.Radial.Mate;
                    goodEdgeRadials.Add(goodEdge);
                    badEdgeRadials.Add(goodRight);
                    goodEdge.Radial = goodRadLeft;
                    goodRadLeft.Radial = goodEdge;
                    goodRight.Radial = goodRadRight;
                    goodRadRight.Radial = goodRight;
                }
            }
            foreach(var vertex in Poly.GetPolyVertices()) {
                if (CanSplitNonManifoldVertex(vertex, out var newBadVertices)) {
                    foreach(var newBadVert in newBadVertices) {
                        AverageVertex(newBadVert, .85);
                    }
                    AverageVertex(vertex, .85);
                }
            }

            //Now that we've split goodEdgeRadials and badEdgeRadials there may be some unmated pairs.  We will average 
            //these to make the geometry even
            var startEdgeSet = IwPolyEdge.CreateArray();
            var endEdgeSet = IwPolyEdge.CreateArray();
            for (int i =0; i < goodEdgeRadials.Size; ++i) {
                var goodEdge = goodEdgeRadials[i];
                var badEdge = badEdgeRadials[i];
                // The second pass only handles recorded pairs that run between the same two
                // vertices in opposite directions.
                if(goodEdge.StartVertex != badEdge.EndVertex || goodEdge.EndVertex != badEdge.StartVertex) {
                    continue; //We've already split the geometry around their vertices.
                }
                //These edges are reversed.  We need to swap these edges and then split each vertex.
                var goodRadials = goodEdge.Radial;
                var badRadials = badEdge.Radial;
                goodEdge.Radial = badEdge;
                badEdge.Radial = goodEdge;
                goodRadials.Radial = badRadials;
                badRadials.Radial = goodRadials;

                // After the swap, the relinking is repeated from the mate's side, and the result
                // is recorded for the final vertex splits.
                goodEdge = goodEdge.Mate;
                var goodEdgeLeft = goodEdge.Mate.Radial.Mate;
                var goodEdgeRight = goodEdge.Radial;
                var goodEdgeRight2 = goodEdgeRight.Mate.Radial.Mate;
                startEdgeSet.Add(goodEdge);
                endEdgeSet.Add(goodEdgeRight);
                goodEdge.Radial = goodEdgeLeft;
                goodEdgeLeft.Radial = goodEdge;
                goodEdgeRight.Radial = goodEdgeRight2;
                goodEdgeRight2.Radial = goodEdgeRight;
            }

            // The original vertex is smoothed as well as each split-off vertex, so both sides of
            // the split move toward their own neighbours.
            for (int i = 0; i < startEdgeSet.Size; ++i) {
                var goodEdge = startEdgeSet[i];
                if(CanSplitNonManifoldVertex(goodEdge.StartVertex, out var startingBadVertices)) {
                    foreach (var splitVertex in startingBadVertices) {
                        AverageVertex(splitVertex, .85);
                    }
                    AverageVertex(goodEdge.StartVertex, .85);
                }
                if (CanSplitNonManifoldVertex(goodEdge.EndVertex, out var endingBadVertices)) {
                    foreach (var splitVertex in endingBadVertices) {
                        AverageVertex(splitVertex, .85);
                    }
                    AverageVertex(goodEdge.EndVertex, .85);
                }
            }
        }


        /// <summary>
        /// Moves the vertex toward the average end point of its starting edges by weightOfAverage.
        /// With weight 0.85, a vertex at the origin whose edges end at (1,0,0) and (0,1,0) has
        /// average (0.5,0.5,0) and moves to (0.425,0.425,0).
        /// </summary>
        internal void AverageVertex(IwPolyVertex vertex, double weightOfAverage)
        {
            var allEdgesAroundVertex = IwPolyEdge.CreateArray();
            vertex.GetStartingPolyEdges(allEdgesAroundVertex);
            IwVector3d sum = IwVector3d.Zero;
            foreach (var edge in allEdgesAroundVertex) {
                sum += edge.EndPoint;
            }
            IwVector3d avg = sum / allEdgesAroundVertex.Size;
            vertex.Point = (1.0 - weightOfAverage) * vertex.Point + weightOfAverage * avg;
        }

    }
}
