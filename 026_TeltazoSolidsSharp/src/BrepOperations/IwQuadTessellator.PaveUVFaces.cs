using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations {
    public partial class IwQuadTessellator : IwQuadTessellatorCommon {
        public void PaveUVFacesWithQuads(
            IwTArray<IwPolyFace> facesToPave2d,
            QuadSizes sizeComputation,
            IwSurface optSurface = null
            ) {
            SetupForPaveUVFacesWithQuads(facesToPave2d, sizeComputation, optSurface);
            bool bDrawVertexPositionsEveryIteration = false;
            if (bDrawVertexPositionsEveryIteration) {
                Gfx.Erase();
                for (int i = 0; i < facesToPave2d.Size; i++)
                    facesToPave2d[i].Draw();
                Gfx.Show(false);
                IwTArray<IwPolyVertex> verticesUnderConsideration = new IwTArray<IwPolyVertex>();
                IwTArray<IwPolyVertex> verticesWithNonzeroAge = new IwTArray<IwPolyVertex>();

                PolyBrep.GetPolyVertices(verticesUnderConsideration);
                for (int i = 0; i < verticesUnderConsideration.Size; ++i) {
                    IwPolyVertex v = verticesUnderConsideration[i];
                    if (0 != v.GetAge()) {
                        verticesWithNonzeroAge.Add(v);
                    }
                }
                Gfx.Black();
                facesToPave2d[0].Draw();
                Gfx.White();
                for (int i = 0; i < verticesWithNonzeroAge.Size; i++) {
                    verticesWithNonzeroAge[i].Draw();
                }
                Gfx.Draw(false);
            }
            // Draw the 2d UV faces in 3D space to see what the pave looks like when its applied to the texture

            bool draw2DUVFacesInSeparateWindow = false;
            if ((Surface is IwBSPlane) && draw2DUVFacesInSeparateWindow) {
                IwExtent3d bboxPlane = new IwExtent3d();
                bboxPlane = Surface.CalculateBoundingBox();
                bboxPlane.ComputeSphereBound(out IwVector3d center, out double r);
                Gfx.Center(true, center, r / 2.0);
                Gfx.Black();
                Draw3D();
                Gfx.Show(false);
            }
            // perform quad tessellation of the polyface(s) by pushing array of
            // UV polyfaces to a second array (= faceStack) and popping the stack
            // repeatedly to decide if the double-diagonal pairs of vertices can
            // be connected to create quads. The non-diagonal vertices form the
            // edges of the quads and the results of the algorithm are 4 polyedges
            // and the polyface that represents each quad.
            //1st array = storing all faces still to be paved
            IwTArray<IwPolyFace> faceStack = new IwTArray<IwPolyFace>();
            // 2nd array = storing quads
            IwTArray<IwPolyFace> faceStack1 = new IwTArray<IwPolyFace>();
            // faceStack starts as a copy of the caller's faces, so the paving loop can reset and
            // refill it each round without touching the caller's array.
            int nz = faceStack.Append(facesToPave2d);
            int l = 0;
            //while orignal face has size >0
            while (faceStack.Size > 0 && l++ < 100) {
                bool bSomethingChangedInPass = true;
                CurrentPaveLevel++;
                // Each level first refreshes the paving grid and the size plane for the faces it
                // is about to pave, so quad sizes track the faces left from the last level.
                FillInGridOfFacesForPaving(faceStack);
                CalculateSizePlaneOfAllFaces(faceStack);
                boundaryEdges.ReSet();
                // faceStack[0] is read without a size check, which the outer loop condition allows
                // because the stack is non-empty here.
                faceStack[0].GetPolyEdges(boundaryEdges);
                // keep calling MakeQuadsFromFacesInFaceStack() unitl
                // a) there are a very odd number of vertices and the stack is empty
                // b) nothing changed in the most recent pass
                // c) all vertices in the stack have age 0
                //loop until bSomethingChangedInPass = false
                // A 2nd round is a paving attempt on the faces that couldn't be paved on the first round.
                // B 3rd round through 6th round, iterative paving of gaps left by previous rounds.
                while (bSomethingChangedInPass && faceStack.Size > 0) {
                    // The face count is taken before MakeQuadsFromFacesInFaceStack so it can be
                    // compared with the count after the call.
                    IwTArray<IwPolyFace> polyBrepFaces3 = PolyBrep.GetPolyFaces();
                    MakeQuadsFromFacesInFaceStack(faceStack, faceStack1, out bSomethingChangedInPass);

                    if (bDrawVertexPositionsEveryIteration) {
                        IwTArray<IwPolyVertex> verticesUnderConsideration3 = new IwTArray<IwPolyVertex>();
                        IwTArray<IwPolyVertex> verticesWithNonzeroAge3 = new IwTArray<IwPolyVertex>();
                        PolyBrep.GetPolyVertices(verticesUnderConsideration3);
                        for (int i = 0; i < verticesUnderConsideration3.Size; ++i) {
                            IwPolyVertex v = verticesUnderConsideration3[i];
                            if (0 != v.GetAge()) {
                                verticesWithNonzeroAge3.Add(v);
                            }
                        }
                        Gfx.Black();
                        facesToPave2d[0].Draw();
                        Gfx.White();
                        for (int i = 0; i < verticesWithNonzeroAge3.Size; i++) {
                            verticesWithNonzeroAge3[i].Draw();
                        }
                        Gfx.Draw(false);
                    }
                    IwTArray<IwPolyFace> polyBrepFaces4 = PolyBrep.GetPolyFaces();
                    // The faces left by this pass become the input of the next pass. faceStack1 is
                    // appended, so its contents carry over.
                    faceStack.ReSet();
                    int age = faceStack.Append(faceStack1);
                    // The inner loop stops early when no vertex is left under the current pave
                    // level, or when the pass did not change the number of faces in PolyBrep. The
                    // face-count check stops a pass that only moves faces between the stacks from
                    // repeating forever.
                    if ((!HaveVerticesUnderCurrentPaveLevel(faceStack)) || polyBrepFaces3.Size == polyBrepFaces4.Size) {
                        break;
                    }
                }
            }
            IwTArray<IwPolyEdge> verticesToDelete = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyVertex> faceVertices = IwPolyVertex.Bin.RecycleArray();
            IwTArray<IwPolyFace> pFacesFinal = new IwTArray<IwPolyFace>();
            PolyBrep.GetPolyFaces(pFacesFinal);
            int faceCount = pFacesFinal.Size;
            bool bFixedOne = false;
            // faceCount is taken once, so faces deleted inside the loop are still visited from the
            // snapshot in pFacesFinal.
            for (int i = 0; i < faceCount; i++) {
                IwPolyFace pFace = pFacesFinal[i];
                int size = pFace.GetNumberOfPolyEdges();
                pFace.GetPolyVertices(faceVertices);
                // A face with more edges than distinct vertices passes through some vertex twice.
                // It is dropped from quadFaces and PolyBrep, and it is not re-checked for
                // consecutive shared edges.
                if (size > faceVertices.Size) {
                    int index = default;
                    if (quadFaces.FindElement(pFace, out index))
                        quadFaces.RemoveAt(index);

                    PolyBrep.DeletePolyFace(pFace, false, true, true);
                    bFixedOne = true;
                    continue;
                }
                FixConsecutiveEdgesSharedBySameAdjacentPolygon(pFace, out bool _);
            }
            // Deleting faces leaves open boundaries, so the whole body is sewn once after all
            // deletions rather than once per deleted face.
            if (bFixedOne) {
                // Safer to just resew the entire body to close gaps
                PolyBrep.Sew(PolyBrep.Tolerance, true, false, true, out int _, out int _, false, false, null, true);
            }
            // Triangulation comes before smoothing, and smoothing before the topology cleaner, so
            // the cleaner works on faces that no longer intersect themselves.
            if (EnableTopologicalCleanupOfMesh) {
                TriangulateBadAreas();
                SmoothAllInteriorNodes();
                IwQuadMeshTopoCleaner topoCleaner = new IwQuadMeshTopoCleaner(PolyBrep, Surface, this);
                bool bDone = topoCleaner.CleanupMesh(false);
            }
            // Smoothing runs again, whether or not cleanup ran, so that the final validation sees
            // relaxed interior positions.
            SmoothAllInteriorNodes();
            ValidateQuadsAndCorrectProblems(true);
        }
        /// <summary>
        /// A face counts as self-intersecting when two of its edges cross strictly inside both
        /// segments. The 1e-06 margin on t1 and t2 leaves out edges that only touch at shared end
        /// points, such as neighbouring edges. Every edge pair is tested, so the cost is O(n^2) per
        /// face.
        /// </summary>
        public IwTArray<IwPolyFace> FindSelfIntersectingFaces() {
            IwTArray<IwPolyFace> concaveFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> olyBrepFaces2 = PolyBrep.GetPolyFaces();
            IwTArray<IwPolyEdge> outsidePolyEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace pFace in olyBrepFaces2) {
                pFace.GetPolyEdges(outsidePolyEdges);
                bool bIsConcave = false;
                for (int i = 0; i < (outsidePolyEdges.Size - 1); i++) {
                    IwPolyEdge edge1 = outsidePolyEdges[i];
                    IwVector3d lineSourcePoint1 = edge1.StartPoint;
                    IwVector3d lineSourceDirection1 = edge1.EndPoint - edge1.StartPoint;
                    for (int j = (i + 1); j < outsidePolyEdges.Size; j++) {
                        IwPolyEdge edge2 = outsidePolyEdges[j];
                        // t1 and t2 are only used when the closest-point solve succeeds, so
                        // parallel edges are never reported as crossing.
                        if (IwGeometryUtilities.LineLineClosestPoint(lineSourcePoint1, lineSourceDirection1, edge2.StartPoint, edge2.EndPoint - edge2.StartPoint, out double t1, out double t2)) {
                            if ((t1 > 1e-06) && (t1 < 0.999999) && (t2 > 1e-06) && (t2 < 0.999999)) {
                                bIsConcave = true;
                                break;
                            }
                        }
                    }
                    if (bIsConcave) {
                        break;
                    }
                }
                if (bIsConcave) {
                    concaveFaces.Add(pFace);
                }
            }
            return concaveFaces;
        }
        /// <summary>
        /// The vertex moves to the plain average of the end points of its outgoing edges. For
        /// example, neighbours at (0,0), (2,0) and (1,3) move it to (1,1). A vertex with no
        /// outgoing edges divides by zero.
        /// </summary>
        public void SmoothSingleVertex(IwPolyVertex vertex) {
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(startingEdges);

            IwVector3d splinedPoint = new IwVector3d(0, 0, 0);
            foreach (var startingEdge in startingEdges) {
                splinedPoint += startingEdge.EndPoint;
            }
            splinedPoint /= startingEdges.Size;
            vertex.Point = splinedPoint;
        }
        /// <summary>
        /// Delete manifold edges (edges with a valid neighboring face) in a PolyFace.
        /// </summary>
        /// <param name="faces">The Brep Faces we wish to delete the bordering edges from</param>
        public void DeleteManifoldEdgesOfFaces(IwTArray<IwPolyFace> faces) {
            HashSet<IwPolyEdge> edgesToDelete = new HashSet<IwPolyEdge>();
            foreach (IwPolyFace face in faces) {
                var edges = face.GetPolyEdges();
                foreach (var edge in edges) {
                    if (edge.IsManifold()) {
                        if (!edgesToDelete.Contains(edge.Radial)) {
                            bool success = edgesToDelete.Add(edge);
                        }
                    }
                }
            }
            IwTArray<IwPolyEdge> deletedPolyEdges = new IwTArray<IwPolyEdge>();
            foreach (var edge in edgesToDelete) {
                var status = PolyBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, deletedPolyEdges);
            }
        }
        /// <summary>
        /// Find faces with a negative area
        /// </summary>
        IwTArray<IwPolyFace> FindFaceWithNegativeArea() {
            IwTArray<IwPolyFace> facesWithNegativeArea = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in PolyBrep.GetPolyFaces()) {
                if (face.GetNumberOfPolyEdges() > 2) {
                    if (face.AreaOf2DPlanarFace() < 0) {
                        facesWithNegativeArea.Add(face);
                    }
                }
            }
            return facesWithNegativeArea;
        }
        /// <summary>
        /// Find self intersecting faces and either smooth out the edges of the faces, delete them,
        /// or recreate them as valid faces.
        /// </summary>
        public void TriangulateBadAreas() {
            HashSet<IwPolyFace> concaveFacesToTriangulate = new HashSet<IwPolyFace>();

            IwTArray<IwPolyFace> allPolyFaces = PolyBrep.GetPolyFaces();
            IwTArray<IwPolyEdge> outsidePolyEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyFace> concaveFaces = FindSelfIntersectingFaces();

            // Aged vertices are smoothed first because that may untangle crossings without
            // changing topology. Faces are only merged when crossings are still there after
            // smoothing.
            if (concaveFaces.Size > 0) { // If repair has created some concave faces, smooth and re-check
                foreach (var allPolyFace in allPolyFaces) // Smooth the aged vertices of all faces
                {
                    allPolyFace.GetPolyEdges(outsidePolyEdges);
                    foreach (var IwPoly in outsidePolyEdges) {
                        IwPolyVertex vertex = IwPoly.StartVertex;
                        if (vertex.GetAge() > 0) {
                            SmoothSingleVertex(vertex);
                        }
                    }
                }
                // The old list is disposed before the lookup runs again, so each stage works on a
                // fresh set of faces.
                concaveFaces.Dispose();
                concaveFaces = FindSelfIntersectingFaces();
            }
            if (concaveFaces.Size > 0) {
                // Sometimes, the repaired geometry wraps the reflex(unintersectped) side of the quad with a polygon, 
                // so we should prematurely clean them up
                DeleteManifoldEdgesOfFaces(concaveFaces);
                // A second merge round runs because the faces merged in the first round can still
                // cross themselves.
                concaveFaces = FindSelfIntersectingFaces();
                DeleteManifoldEdgesOfFaces(concaveFaces);
            }
            var negativeAreaFaces = FindFaceWithNegativeArea();
            DeleteManifoldEdgesOfFaces(negativeAreaFaces);
            // allPolyFaces is taken again after the merges, so it only lists faces that still
            // exist after DeleteManifoldEdgesOfFaces.
            allPolyFaces = PolyBrep.GetPolyFaces();
            foreach (IwPolyFace face in allPolyFaces) {
                //last resort. If any edge has an angle above 180 degrees, treat this polyface as concave!
                face.GetPolyEdges(outsidePolyEdges);
                foreach (var edge in outsidePolyEdges) {
                    // An interior angle over 180 degrees marks a reflex corner. The HashSet keeps
                    // each face once even if it has several such corners.
                    if (edge.CalculatePositiveCCWAngleDeg() > 180) {
                        bool success = concaveFacesToTriangulate.Add(face);
                        break;
                    }
                }
            }
            foreach (IwPolyFace face in concaveFacesToTriangulate) {
                IwTArray<IwPolyFace> possibleNonPlanarFaces = new IwTArray<IwPolyFace>();
                // Removing collinear vertices shared with one neighbour comes first, so the edge
                // count and concavity below reflect the true shape.
                IwStatus result1 = FixConsecutiveEdgesSharedBySameAdjacentPolygon(face, out bool _);
                bool bIsConcave = IsConcaveFace(face);
                // Convex quads and smaller faces are kept. Only faces with more than 4 edges, or
                // concave faces, are triangulated.
                if (face.GetNumberOfPolyEdges() > 4 || bIsConcave) {
                    //isn't a quad, triangulate face
                    IwStatus result = face.TriangulatePlanar(possibleNonPlanarFaces);
                }
            }
        }
        /// <summary>
        /// Check if the PolyFace is concave by verifying if an edge is clockwise-ward (from the face normal).
        /// </summary>
        /// <param name="pFace">The poly face we want to check to see if is a concave polygon (concave on at least 1 side)</param>
        public static bool IsConcaveFace(IwPolyFace pFace) {
            bool isConcave = false;
            IwTArray<IwPolyEdge> outsidePolyEdges = IwPolyEdge.Bin.RecycleArray();
            pFace.GetPolyEdges(outsidePolyEdges);
            int size = outsidePolyEdges.Size;
            for (int i = 0; i < size; i++) {
                if (outsidePolyEdges[i].CalculatePositiveCCWAngleDeg() > 180) {
                    isConcave = true;
                    break;
                }
            }
            return isConcave;
        }
        /// <summary>
        /// rConEdges gets the longest run of edges around pEdge whose radial face matches pEdge's
        /// radial face. The run is ordered clockwise-most first, then pEdge, then the
        /// counter-clockwise ones. If no neighbour shares that face, rConEdges stays empty. Each
        /// direction stops after about 100 steps, at a lamina edge, or when it comes back to pEdge.
        /// </summary>
        public static IwStatus FindConsecutiveEdgesSharedBySameAdjacentPolygon(IwPolyEdge pEdge, IwTArray<IwPolyEdge> rConEdges) {
            rConEdges.ReSet();
            if (pEdge.IsLamina() || pEdge.IsWire()) {
                return IwStatus.Success;
            }
            IwPolyFace pFace2 = pEdge.Radial.PolyFace;
            // An edge whose radial lies in its own face is left alone, since it has no separate
            // neighbour to merge with.
            if (pEdge.PolyFace == pFace2) {
                return IwStatus.Success;
            }
            IwTArray<IwPolyEdge> ccwArray = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> cwArray = IwPolyEdge.Bin.RecycleArray();
            int loopIndex = 0;
            IwPolyEdge tempEdge = pEdge;
            bool success = false;
            while (!success) {
                if (loopIndex > 100) {
                    break;
                }
                IwPolyEdge succEdge = tempEdge.CCWPolyEdge;
                if (succEdge == pEdge) {
                    break;
                }
                if (succEdge.IsLamina()) {
                    break;
                }
                if (succEdge.Radial.PolyFace != pFace2) {
                    break;
                }

                ccwArray.Add(succEdge);
                tempEdge = succEdge;
                loopIndex++;
            }
            loopIndex = 0;
            tempEdge = pEdge;
            while (!success) {
                if (loopIndex > 100) {
                    break;
                }
                IwPolyEdge predEdge = tempEdge.CWPolyEdge;
                if (predEdge == pEdge) {
                    break;
                }
                if (predEdge.IsLamina()) {
                    break;
                }
                if (predEdge.Radial.PolyFace != pFace2) {
                    break;
                }

                cwArray.Add(predEdge);
                tempEdge = predEdge;
                loopIndex++;
            }
            if (cwArray.Size == 0 && ccwArray.Size == 0) {
                return IwStatus.Success;
            }
            if (cwArray.Size > 0) {
                cwArray.ReverseArray();
                int num = rConEdges.Append(cwArray);
            }
            rConEdges.Add(pEdge);
            if (ccwArray.Size > 0) {
                int num = rConEdges.Append(ccwArray);
            }
            return IwStatus.Success;
        }
        /// <summary>
        /// Fixes a face where they have consecutive edges of the same neighboring(adjacent) Poly Faces by removing the vertices between them.
        /// </summary>
        /// <param name="pFace">The Brep Face we are verifying if it has consecutive edges shared by the same adjacent Polygon.</param>
        /// <param name="rbFixed">An out variable that stores if the problem was fixed</param>
        public static IwStatus FixConsecutiveEdgesSharedBySameAdjacentPolygon(IwPolyFace pFace, out bool rbFixed) {
            rbFixed = false;
            IwTArray<IwPolyEdge> polyEdgesArr = IwPolyEdge.Bin.RecycleArray();
            IwPolyBrep polyBrep = pFace.PolyBrep;
            pFace.GetPolyEdges(polyEdgesArr);
            int edgeCount = polyEdgesArr.Size;
            IwTArray<IwPolyEdge> polyEdgesForDeletingArr = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyEdge> removedEdgesFromPolyBrep = IwPolyEdge.Bin.RecycleArray();
            IwTArray<IwPolyVertex> vertsToDelete = IwPolyVertex.Bin.RecycleArray();
            HashSet<IwPolyEdge> alreadyAddedEdges = new HashSet<IwPolyEdge>();
            for (int i = 0; i < edgeCount; i++) {
                IwPolyEdge edge = polyEdgesArr[i];
                if (alreadyAddedEdges.Contains(edge))
                    continue;
                IwStatus status = FindConsecutiveEdgesSharedBySameAdjacentPolygon(edge, polyEdgesForDeletingArr);
                if (polyEdgesForDeletingArr.Size > 0) {
                    int size = polyEdgesForDeletingArr.Size;
                    for (int k = 0; k < size; k++) {
                        bool success = alreadyAddedEdges.Add(polyEdgesForDeletingArr[k]);
                    }
                    vertsToDelete.ReSet();
                    // The inner vertices of the run are the end vertices of every edge except the
                    // last. Deleting them joins the run into one edge shared with the neighbour,
                    // so a run of 3 edges loses 2 vertices.
                    for (int j = 0; j < size - 1; j++) {
                        vertsToDelete.Add(polyEdgesForDeletingArr[j].EndVertex);
                    }
                    int i2 = vertsToDelete.Size;
                    for (int k = 0; k < i2; k++) {
                        IwPolyVertex vert = vertsToDelete[k];
                        polyBrep.DeleteTopologicalVertex(vert, removedEdgesFromPolyBrep);
                    }
                    rbFixed = true;
                    continue;
                } else {
                    bool success = alreadyAddedEdges.Add(edge);
                }
            }
            return IwStatus.Success;
        }
        public void Draw3D() {
            if (Surface == null) {
                return;
            }
            // It is drawn black here so external procedure doesn't have to draw it black first
            Gfx.Black();
            IwTArray<IwPolyEdge> outsidePolyEdgesArr = new IwTArray<IwPolyEdge>();
            PolyBrep.GetPolyEdges(outsidePolyEdgesArr);
            foreach (IwPolyEdge polyEdge in outsidePolyEdgesArr) {
                // Edges whose face, or whose radial face, is not in quadAgeMap are drawn yellow,
                // so faces that were not paved stand out from the black quads.
                if (!quadAgeMap.ContainsKey(polyEdge.PolyFace) ||
                    polyEdge.Radial != null && !quadAgeMap.ContainsKey(polyEdge.Radial.PolyFace)) {
                    Gfx.Yellow();
                } else {
                    Gfx.Black();
                }
                Draw2DPolyedgeIn3D(polyEdge);
            }
            Gfx.Draw(false);
        }
        /// <summary>
        /// Edges live in UV space. Each end point is mapped through the surface, and the edge is
        /// drawn as a straight chord between the two mapped points.
        /// </summary>
        public void Draw2DPolyedgeIn3D(IwPolyEdge e) {
            IwVector3d p;
            Surface.EvaluatePoint(new IwVector2d(e.StartPoint), out p);
            IwVector3d v;
            Surface.EvaluatePoint(new IwVector2d(e.EndPoint), out v);
            Gfx.DrawPoint(p);
            Gfx.DrawLine(p, v);
        }
        public void Draw2DPolyfaceIn3D(IwPolyFace f) {
            IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();
            f.GetPolyEdges(startPolyEdges);
            foreach (IwPolyEdge e in startPolyEdges) {
                Draw2DPolyedgeIn3D(e);
            }
        }

    }
}
