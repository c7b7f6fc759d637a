using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Builds non-manifold faces between wires in a wire IwPolyBrep.
    /// </summary>
    internal partial class IwCreateFacesOnWirePolyBrep
    {
        /// <summary>
        /// This function removes wire edges that we can determine are not the true
        /// exterior or interior wire edges.
        /// </summary>
        internal void ClassifyAndCleanWireEdges()
        {
            // first build a list of edge classification
            EdgeClassification = new Dictionary<IwPolyEdge, IwWireEdgeClassification>();

            foreach (IwPolyEdge edge in Poly.GetPolyEdges())
            {
                // Each edge is added together with its mate, so the mate is already present when
                // the loop reaches it and must be skipped; adding it again would throw on the
                // duplicate key.
                if (!EdgeClassification.ContainsKey(edge))
                {
                    IwPolyVertex start = edge.StartVertex;
                    IwPolyVertex end = edge.EndVertex;
                    IwVector3d startNormal = VertexNormals[start];
                    IwVector3d endNormal = VertexNormals[end];
                    // A zero-length normal gives no direction to measure against, so the edge is
                    // left Unknown and is neither kept as good nor deleted below.
                    if (startNormal.LengthSquared() < 1e-24
                        || endNormal.LengthSquared() < 1e-24)
                    {
                        EdgeClassification.Add(edge, IwWireEdgeClassification.Unknown);
                        EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.Unknown);
                        continue;
                    }
                    // The start angle uses the edge's CCW vector and the end angle uses its CW
                    // vector, so each angle is measured from the normal toward the other end of
                    // the edge.
                    double startAngle = startNormal.AngleBetweenInDegrees(edge.CCWVector);
                    double endAngle = endNormal.AngleBetweenInDegrees(edge.CWVector);

                    // If it's really a rounded edge, the vertex normal should
                    // point at least a bit in the direction of the wire edge.
                    if (startAngle < 70.0 && endAngle < 70.0)
                    {
                        EdgeClassification.Add(edge, IwWireEdgeClassification.ExteriorEdge);
                        EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.ExteriorEdge);
                        continue;
                    }

                    // if the vertex normal is in some distant direction, and
                    // if both vertex normals do not point at the wire edge
                    if (startAngle >= 110.0 && endAngle >= 110.0)
                    {
                        EdgeClassification.Add(edge, IwWireEdgeClassification.InteriorEdge);
                        EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.InteriorEdge);
                        continue;
                    }
                    // classify the rest as wire edge that lay on an edge which is better.
                    EdgeClassification.Add(edge, IwWireEdgeClassification.OnEdge);
                    EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.OnEdge);
                }
            }
            var edgesToDelete = new HashSet<IwPolyEdge>();
            foreach (KeyValuePair<IwPolyEdge, IwWireEdgeClassification> pair in EdgeClassification)
            {
                if (pair.Value == IwWireEdgeClassification.ExteriorEdge || pair.Value == IwWireEdgeClassification.InteriorEdge)
                {
                    // here we have either an exterior or interior wire edge.
                    // let's test out the adjacent wire edges at the vertices of each end.
                    IwPolyEdge edge = pair.Key;
                    // Both ends must have a good sector; a single bad end keeps the edge, because
                    // the loop through it is not closed on that side.
                    if (DoesVertexHaveGoodSector(edge.StartVertex, EdgeClassification)
                        && DoesVertexHaveGoodSector(edge.EndVertex, EdgeClassification))
                    {
                        // Only one edge of each radial pair goes into the set, so DeleteWireEdge
                        // is called once per wire.
                        if (!edgesToDelete.Contains(edge.Radial))
                            edgesToDelete.Add(edge);
                    }
                }
            }
            foreach (IwPolyEdge edge in edgesToDelete)
            {
                // this edge and vertices are part of a nice outside or an inner wire edge loop.
                // We can delete them because these will be built into a face.
                EdgeClassification.Remove(edge);
                // The radial's entry is removed as well so the dictionary holds no edge that is
                // about to be deleted.
                EdgeClassification.Remove(edge.Radial);
                Poly.DeleteWireEdge(edge);
            }
        }

        /// <summary>
        /// This function looks at all of the adjacent edges to this vertex and determines
        /// if they are evenly spaced and all point that the same direction.
        /// </summary>
        internal bool DoesVertexHaveGoodSector(IwPolyVertex vertex, Dictionary<IwPolyEdge, IwWireEdgeClassification> edgeClassification)
        {
            IwTArray<IwPolyEdge> startArray = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(startArray);

            IwTArray<IwPolyEdge> otherWireEdges = new IwTArray<IwPolyEdge>();
            for (int i = 0; i < startArray.Size; i++)
            {
                if (edgeClassification[startArray[i]] == IwWireEdgeClassification.OnEdge)
                {
                    otherWireEdges.Add(startArray[i]);
                }
            }
            // Fewer than three OnEdge neighbours cannot form evenly spread sectors, so the vertex
            // is rejected before any angle is measured.
            if (otherWireEdges.Size < 3)
            {
                return false;
            }
            IwVector3d vertexNormalOne = VertexNormals[vertex];
            // The last OnEdge edge is taken out and used as the zero-degree reference; every other
            // edge is measured counter-clockwise from it about the vertex normal.
            IwPolyEdge firstEdge = otherWireEdges.LastElement;
            otherWireEdges.RemoveLast();
            IwTArray<double> angle = new IwTArray<double>();
            for (int i = 0; i < otherWireEdges.Size; i++)
            {
                double d = vertexNormalOne.CCWPositiveAngleBetweenInDegrees(firstEdge.CCWVector, otherWireEdges[i].CCWVector);
                angle.Add(d);
            }
            // Sorting the angles ascending also reorders the edges, so neighbouring entries bound
            // one sector.
            otherWireEdges.BubbleSortAscending(angle);
            // The 0 and 360 sentinels close the circle: with angles 90 and 200 the sectors are 90,
            // 110 and 160 degrees, and the widest is 160.
            angle.Add(360.00);
            angle.InsertAt(0, 0.0);
            double maximumSectorDegrees = 0.0;
            for (int i = 1; i < angle.Size; i++)
            {
                double start = angle[i - 1];
                double end = angle[i];
                double span = end - start;
                if (span > maximumSectorDegrees)
                {
                    maximumSectorDegrees = span;
                }
            }
            // A sector wider than 120 degrees means the wires do not surround the vertex evenly,
            // so the vertex is not counted as good.
            if (maximumSectorDegrees > 120.0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the new face overlaps another face, one of the two is deleted: a triangle loses to
        /// a triangle or quad, and a face with more than four sides loses to a triangle or quad.
        /// The survivor is then tested again for further overlaps.
        /// </summary>
        internal void DeleteNonManifoldFaceIfSmallBinormalAngles(IwPolyFace newFace, out bool faceDeleted)
        {
            faceDeleted = false;
            IwPolyBrep poly = newFace.PolyBrep;
            IwPolyFace testFace;
            if (!DoesFaceOverlap(newFace, out testFace))
                return;
            int size = newFace.GetNumberOfPolyEdges();
            int sizeTest = testFace.GetNumberOfPolyEdges();
            // The pair is swapped so that newFace is always the one with fewer edges, which the
            // size tests below depend on.
            bool swapped = size > sizeTest;
            if (size > sizeTest)
            {
                IwPolyFace tform = newFace;
                newFace = testFace;
                testFace = tform;
                int switchSize = size;
                size = sizeTest;
                sizeTest = switchSize;
            }
            bool faceDeleted2;
            if (size == 3 && sizeTest <= 4)
            {
                Console.WriteLine("DeletePolyFace - 1");
                poly.DeletePolyFace(newFace, true, true, true);
                faceDeleted = true;
                DeleteFaceIfSmallBinormalAngles(testFace, out faceDeleted2);
                return;
            }
            // This branch reaches the larger face only when size is 4, since size 3 with sizeTest
            // above 4 has already been caught; faceDeleted is also set when the larger face was
            // the one passed in.
            if (sizeTest > 4 && size <= 4)
            {
                Console.WriteLine("DeletePolyFace - 2");
                poly.DeletePolyFace(testFace, true, true, true);
                DeleteFaceIfSmallBinormalAngles(newFace, out faceDeleted);
                faceDeleted = faceDeleted || swapped;
                return;
            }
            Console.WriteLine("DeletePolyFace - 3");
            poly.DeletePolyFace(newFace, true, true, true);
            faceDeleted = true;
            DeleteFaceIfSmallBinormalAngles(testFace, out faceDeleted2);
        }

        /// <summary>
        /// This is the same rule without console output. It calls itself after every deletion, and
        /// the recursion ends once the surviving face overlaps nothing.
        /// </summary>
        internal void DeleteFaceIfSmallBinormalAngles(IwPolyFace newFace, out bool faceDeleted)
        {
            faceDeleted = false;
            IwPolyBrep poly = newFace.PolyBrep;
            IwPolyFace testFace;
            if (!DoesFaceOverlap(newFace, out testFace))
                return;
            int size = newFace.GetNumberOfPolyEdges();
            int sizeTest = testFace.GetNumberOfPolyEdges();
            bool swapped = size > sizeTest;
            if (size > sizeTest)
            {
                IwPolyFace tform = newFace;
                newFace = testFace;
                testFace = tform;
                int switchSize = size;
                size = sizeTest;
                sizeTest = switchSize;
            }
            bool faceDeleted2;
            if (size == 3 && sizeTest <= 4)
            {
                poly.DeletePolyFace(newFace, true, true, true);
                faceDeleted = true;
                DeleteFaceIfSmallBinormalAngles(testFace, out faceDeleted2);
                return;
            }
            if (sizeTest > 4 && size <= 4)
            {
                poly.DeletePolyFace(testFace, true, true, true);
                DeleteFaceIfSmallBinormalAngles(newFace, out faceDeleted);
                faceDeleted = faceDeleted || swapped;
                return;
            }
            poly.DeletePolyFace(newFace, true, true, true);
            faceDeleted = true;
            DeleteFaceIfSmallBinormalAngles(testFace, out faceDeleted2);
        }

        /// <summary>
        /// A face is deleted when a non-wire edge already joins a vertex to the vertex two steps
        /// on, or, for faces of five or more sides, to the vertex three steps on, because that edge
        /// would cut across the face.
        /// </summary>
        internal void DeleteFaceIfEdgeBetweenCornersOfQuadOrFiveSided(IwPolyFace newFace, out bool faceDeleted)
        {
            faceDeleted = false;
            IwPolyBrep poly = newFace.PolyBrep;
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            int size = newFace.GetNumberOfPolyEdges();
            // A triangle has no non-adjacent corners, so there is nothing to test.
            if (size <= 3)
            {
                return;
            }
            newFace.GetPolyEdges(edgeArray);
            int number = edgeArray.Size;
            for (int i = 0; i < edgeArray.Size; i++)
            {
                IwPolyEdge edge = edgeArray[i];
                IwPolyEdge ccw = edge.CCWPolyEdge.CCWPolyEdge;
                IwPolyVertex start = ccw.StartVertex;
                IwPolyVertex end = ccw.CCWPolyEdge.StartVertex;
                IwPolyEdge edgeTest;
                edge.StartVertex.FindPolyEdgeBetween(start, out edgeTest);
                if (edgeTest != null && !edgeTest.IsWire())
                {
                    poly.DeletePolyFace(newFace, true, true, true);
                    faceDeleted = true;
                    return;
                }
                if (number <= 4)
                {
                    continue;
                }
                edgeTest = null;
                edge.StartVertex.FindPolyEdgeBetween(end, out edgeTest);
                if (edgeTest != null && !edgeTest.IsWire())
                {
                    poly.DeletePolyFace(newFace, true, true, true);
                    faceDeleted = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Adds an edge to the tree which can be used to prevent creation of overlapping edges.
        /// </summary>
        internal void AddEdgeToEdgeTree(IwPolyEdge edge)
        {
            // A null tree means edge tracking is turned off at this point, so new edges are simply
            // not recorded.
            if (EdgeTree == null || edge.IsDisposed)
                return;
            IwExtent3d extent = new IwExtent3d();
            extent.Init();
            extent.AddPoint3d(edge.StartPoint);
            extent.AddPoint3d(edge.EndPoint);
            EdgeTree.AddToSpatialTree(extent, edge);
        }

        /// <summary>
        /// Adds a face to a spatial tree that we'll use to prevent overlapping triangles.
        /// </summary>
        internal void AddFaceToFaceTree(IwPolyFace face)
        {
            if (FaceTree == null || face.IsDisposed)
                return;
            IwExtent3d extent = new IwExtent3d();
            extent.Init();
            face.CalculateBoundingBox(ref extent);
            FaceTree.AddToSpatialTree(extent, face);
        }

        /// <summary>
        /// Joins the far ends of two lamina edges that leave the same vertex less than 150 degrees
        /// apart with a wire, unless a wire between those ends already exists or the segment would
        /// cross an existing face.
        /// </summary>
        internal void MakeWiresBetweenAdjacentLaminaEdgesNonManifold()
        {
            IwTArray<IwPolyEdge> initialEdges = Poly.GetPolyEdges();
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> orientedEdges = IwPolyEdge.CreateArray();

            FaceTree = Poly.CreatePolyFaceTree();

            foreach (IwPolyEdge originalEdge in initialEdges)
            {
                if (originalEdge.IsLamina())
                {
                    originalEdge.StartVertex.GetStartingPolyEdges(edges);
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (edge == originalEdge || !edge.IsLamina())
                            continue;
                        double d = originalEdge.CCWVector.AngleBetweenInDegrees(edge.CCWVector);
                        // Edges at 150 degrees or more are close to opposite each other, and a
                        // wire between their ends would span a nearly straight run.
                        if (d >= 150)
                        {
                            continue;
                        }
                        edge.EndVertex.FindOrientedPolyEdgesBetween(originalEdge.EndVertex, orientedEdges);
                        if (orientedEdges.Size > 0)
                            continue;
                        if (DoesAnyFaceIntersectSegment(originalEdge.EndVertex, edge.EndVertex))
                            continue;
                        IwPolyEdge newEdge, newEdgeReversed;
                        Poly.CreateWireEdge(originalEdge.EndPoint, edge.EndPoint, originalEdge.EndVertex, edge.EndVertex, out newEdge, out newEdgeReversed);
                        AddEdgeToEdgeTree(newEdge);
                    }
                }
            }
            // The face tree is only valid while this pass runs, because faces built later are not
            // added to it.
            FaceTree = null;
        }

        internal bool DoesAnyFaceIntersectSegment(IwPolyVertex start, IwPolyVertex end)
        {
            if (FaceTree == null)
                return false;
            HashSet<IwPolyFace> ignoredFaces = new HashSet<IwPolyFace>();
            IwTArray<IwPolyFace> faces = IwPolyFace.CreateArray();
            // get a list of all faces attached to the start vertex and the end vertex
            // remember these as 'initial or ignored ' faces.  These are done already.
            start.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                ignoredFaces.Add(face);
            }
            end.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                ignoredFaces.Add(face);
            }
            // expand the bounding box a bit to catch coincident endpoints
            IwExtent3d box = new IwExtent3d();
            box.Init();
            box.AddPoint3d(start.Point);
            box.AddPoint3d(end.Point);
            // The box is grown by the tolerance so that faces lying within tolerance of the
            // segment, including flat or coincident ones, are still returned by the tree.
            box.ExpandAbsolute(Poly.Tolerance);
            // now get all faces that might be in the neighborhood of this one.
            IwTArray<IwPolyFace> facesInBox = IwPolyFace.CreateArray();
            FaceTree.GetObjectsInBox(box, facesInBox);
            // Loop over all of the faces in the array.  If we find one that is
            // not in the initial set and is not disposed, then check for the intersection
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            bool intersections = false;
            double parameter = 0.0;
            foreach (IwPolyFace face in facesInBox)
            {
                if (ignoredFaces.Contains(face))
                    continue;
                if (face.IsDisposed)
                    continue;
                face.GetPolyEdges(edges);
                // If this isnt a triangle, we have other problems.  Nonmanifold faces now
                // must always be triangular.
                if (edges.Size != 3)
                {
                    IwAssert.Fails();
                    continue;
                }
                IwGeometryUtilities.SegmentTriangleIntersection(start.Point, end.Point, edges[0].StartPoint, edges[1].StartPoint,
                    edges[2].StartPoint, ref intersections, ref parameter);
                // test whether there is an intersection that isn't at the endpoints..
                if (intersections && parameter > 1e-6 && parameter < 1.0-1e-6)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool DoesAnyEdgeIntersectTriangle(IwTArray<IwPolyEdge> triangleLoop)
        {
            if (EdgeTree == null)
                return false;

            if (triangleLoop.Size != 3)
            {
                IwAssert.Fails();
            }
            var endPoints = new HashSet<IwPolyVertex>();
            IwExtent3d extent = new IwExtent3d();
            extent.Init();
            for (int i = 0; i < 3; i++)
            {
                IwPolyEdge edge = triangleLoop[i];
                endPoints.Add(edge.StartVertex);
                extent.AddPoint3d(edge.StartPoint);
            }
            // The box is grown by ten times the tolerance, more than for the face test, so that
            // edges close to the triangle's plane are still found.
            extent.ExpandAbsolute(Poly.Tolerance * 10.0);
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            EdgeTree.GetObjectsInBox(extent, edges);
            bool intersections = false;
            double parameter = 0.0;
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsDisposed)
                    continue;
                // Edges sharing a vertex with the triangle meet it only at that vertex and are
                // excluded.
                if (endPoints.Contains(edge.StartVertex) || endPoints.Contains(edge.EndVertex))
                    continue;
                IwGeometryUtilities.SegmentTriangleIntersection(edge.StartPoint, edge.EndPoint, triangleLoop[0].StartPoint, triangleLoop[1].StartPoint,
                    triangleLoop[2].StartPoint, ref intersections, ref parameter);
                if (intersections && parameter > 1e-6 && parameter < 1.0-1e-6)
                {
                    return true;
                }
            }
            return false;
        }

        internal void MarkGoodExteriorFaces(double goodAngle)
        {
            // Here we have to mark all faces that are worth trying to remove the interior and exterior.
            // Look at the original faces and their vertex normals - if all of them are pointing
            // in the same direction as the binormal - then we mark it as an Exterior face.
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            foreach (IwPolyFace face in Poly.GetPolyFaces())
            {
                IwVector3d binormal = face.GetNormal(true);
                face.GetPolyEdges(edges);
                bool goodFace = true;
                foreach (IwPolyEdge edge in edges)
                {
                    IwVector3d normal = VertexNormals[edge.StartVertex];
                    // Vertices or faces with no usable normal do not count against the face, so a
                    // face with no usable normals at all is marked exterior.
                    if (normal.LengthSquared() < 1e-24)
                        continue;
                    if (binormal.LengthSquared() < 1e-24)
                        continue;
                    double angle = normal.AngleBetweenInDegrees(binormal);
                    if (angle > goodAngle)
                    {
                        goodFace = false;
                        break;
                    }
                }
                if (goodFace)
                {
                    face.IsExteriorFace = true;
                }
                else
                {
                    face.IsExteriorFace = false;
                }
            }
        }

        /// <summary>
        /// A vertex counts as closed when it has no lamina edges and at least four manifold edges;
        /// a wire between two such vertices lies inside the surface and is not needed.
        /// </summary>
        internal bool IsClosedVertex(IwPolyVertex vertexToTest)
        {
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            vertexToTest.GetStartingPolyEdges(edges);
            int count = 0;
            foreach (IwPolyEdge edge in edges)
            {
                if (edge.IsLamina())
                {
                    return false;
                }
                if (edge.IsManifold())
                    count++;
            }
            if (count < 4)
                return false;
            return true;
        }

        internal void RemoveInteriorWiresBetweenClosedVertices()
        {
            HashSet<IwPolyEdge> used = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgesToDelete = IwPolyEdge.CreateArray();
            foreach (IwPolyEdge edge in Poly.GetPolyEdges())
            {
                if (used.Contains(edge))
                    continue;
                // Both edges of a radial pair are recorded as used so the wire is deleted once;
                // deletion waits until the scan is done so the edge list is not changed while it
                // is being walked.
                if (!edge.IsWire())
                    continue;
                if (IsClosedVertex(edge.StartVertex) && IsClosedVertex(edge.EndVertex))
                {
                    edgesToDelete.Add(edge);
                    used.Add(edge);
                    used.Add(edge.Radial);
                }
            }
            foreach (IwPolyEdge edge in edgesToDelete)
            {
                Poly.DeleteWireEdge(edge);
            }
        }

        /// <summary>
        /// The order of the steps matters. The original edges are frozen before any faces are added
        /// so that RemoveNonFrozenEdges at the end merges only new faces. Passes run from strict to
        /// loose, quads before triangles and small angles before wide ones, so that better faces
        /// claim the edges first.
        /// </summary>
        internal void NonManifoldProcessingForQuads()
        {
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            Poly.MakeNonManifold();
            MarkAllOriginalEdgesAsFrozen(Poly);
            EdgeTree = Poly.CreatePolyEdgeTree();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            CreateOrientedNonManifoldFaces(4, 30, true, true, false, false, faces);
            foreach (IwPolyFace face in faces)
            {
                face.IsExteriorFace = true;
            }

            FaceTree = Poly.CreatePolyFaceTree();
            CreateNonManifoldFacesOnLaminas(4, 30, faces, false);
            CreateNonManifoldFacesOnLaminas(4, 0, faces, false);
            CreateNonManifoldFacesOnLaminas(3, 0, faces, true);
            CreateLargeNonManifoldFacesOnLaminas(8, 60, faces, false);
            CreateLargeNonManifoldFacesOnLaminas(8, 0, faces, true);
            RemoveInteriorWiresBetweenClosedVertices();
            timer.ShowAndReStart("Building Faces On Laminas");

            MarkGoodExteriorFaces(60);
            RemoveInteriorWiresBetweenClosedVertices();
            
            CreateNonManifoldFaces(4, 0, false, false, false, true, faces);
            CreateNonManifoldFaces(3, 0, false, false, true, false, faces);
            // fill in any 90 degree bends - allow inserting wire edges between exisiting edges.
            FillLaminaCornersWithTriangles(false, faces);
            FillLaminaCornersWithTriangles(true,  faces);
            RemoveHangingTrianglesWithNonLaminaAndTwoLaminaEdges();
            timer.ShowAndReStart("Building Non-Manifold Faces");
            CreateNonManifoldFacesToFillTrangleHoles(faces);
            RemoveFacesBetweenSmallShells(30);
            RemoveLaminasSurroundedByNonManifolds(200);
            // Regions and shells are rebuilt, and the edge and face trees created again, because
            // the passes above have added and deleted faces since the trees were made.
            Poly.BuildNonManifoldRegionsAndShells();
            EdgeTree = Poly.CreatePolyEdgeTree();
            FaceTree = Poly.CreatePolyFaceTree();
            Poly.DeleteStandaloneWireEdges();
            timer.ShowAndReStart("Before InteriorExterior");
            CollapseDistance = MaximumEdgeLength;
            IwNonManifoldToSolid wireExperiment = new IwNonManifoldToSolid(this, NotClosedSolid);
            wireExperiment.InteriorExteriorCleanup();
            RemoveNonFrozenEdges(Poly, 60);
            timer.ShowAndReStart("Finished Creating Faces");
        }

        internal void RemoveHangingTrianglesWithNonLaminaAndTwoLaminaEdges()
        {
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            IwTArray<IwPolyEdge> laminas = IwPolyEdge.CreateArray();
            foreach (IwPolyEdge edge in Poly.GetPolyEdges())
            {
                if (edge.IsLamina())
                {
                    laminas.Add(edge);
                }
            }
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            foreach (IwPolyEdge edge in laminas)
            {
                edge.EndVertex.GetStartingPolyEdges(edges);
                // The vertex must have exactly two outgoing edges, both lamina, so that the
                // triangle hangs on by a single vertex and its third edge is non-manifold.
                if (edges.Size == 2)
                {
                    if (edges[0].IsLamina() && edges[1].IsLamina()
                        && edge.CCWPolyEdge.IsLamina()
                        && edge.CCWPolyEdge.CCWPolyEdge.IsNonManifold())
                    {
                        facesToDelete.Add(edge.PolyFace);
                    }
                }
            }
            if (facesToDelete.Count > 0)
            {
                Poly.DeleteNonManifoldPolyFaces(facesToDelete);
            }
        }

        /// <summary>
        /// There is a maximum distance that we want to create
        /// a face between two lamina edges.  Faces larger than this we presume to be 
        /// an error.  Once we run over all of the lamina edges, we should use the other algorithms
        /// to fill in whatever is left.
        /// </summary>
        internal void FillLaminaCornersWithTriangles(bool useExistingEdges, IwTArray<IwPolyFace> newFaces)
        {
            // Before the new faces are added, newFaces is cleared, so on return it holds only the
            // triangles from this pass.
            newFaces.ReSet();
            // this remembers all lamina edges that we don't want to reconsider.  Once you start the 'walk' we
            // will never use these edges again, so we dont keep checking them.
            var skipList = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> previousEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> laminas = IwPolyEdge.CreateArray();

            IwTArray<IwPolyShell> shells = Poly.GetPolyShells();
            // Every new face is placed in the first shell, so at least one shell must exist.
            if (shells.Size == 0)
            {
                IwAssert.Fails("FillLaminaCornersWithTriangles");
                return;
            }
            IwPolyShell shell = shells[0];
            foreach (IwPolyEdge edge in Poly.GetPolyEdges())
            {
                if (edge.IsLamina())
                {
                    laminas.Add(edge);
                }
            }
            bool bFinished = false;
            while (!bFinished)
            {
                // Look for lamina edge pairs that are adjacent to make a sharp angle.
                // track the minimum (best) values and the endpoints.
                double minimumDegrees = 1.7976931348623158e+307;
                IwPolyEdge foundEdgeOne = null;
                IwPolyEdge foundEdgeTwo = null;
                IwPolyEdge foundEdgeThree = null;
                // The closing edge must be shorter than twice the maximum edge length; longer gaps
                // are left for the later passes to fill.
                double distanceLimit = MaximumEdgeLength * 2.0;
                foreach (IwPolyEdge currentEdge in laminas)
                {
                    if (currentEdge.IsDisposed)
                        continue;
                    if (!currentEdge.IsLamina())
                        continue;
                    // we might have added this edge in a previous example to keep from overlapping
                    if (skipList.Contains(currentEdge))
                        continue;
                    currentEdge.EndVertex.GetStartingPolyEdges(edges);
                    foreach (IwPolyEdge polyEdge in edges)
                    {
                        if (polyEdge.Radial == currentEdge)
                            continue;
                        if (!(polyEdge.IsWire() || polyEdge.IsLamina()))
                            continue;
                        // Two laminas bordering the same face would produce a triangle folded back
                        // onto that face.
                        if (polyEdge.IsLamina() && (currentEdge.PolyFace == polyEdge.PolyFace || currentEdge.PolyFace == polyEdge.Radial.PolyFace))
                            continue;
                        double angle = polyEdge.CCWVector.AngleBetweenInDegrees(currentEdge.CWVector);
                        double distance = currentEdge.StartPoint.DistanceBetween(polyEdge.EndPoint);
                        if (angle >= minimumDegrees || distance >= distanceLimit)
                        {
                            continue;
                        }
                        IwPolyEdge existingPolyEdge = null;
                        polyEdge.EndVertex.FindOrientedPolyEdgesBetween(currentEdge.StartVertex, previousEdges);
                        bool intersects = false;
                        if (!useExistingEdges)
                        {
                            if (previousEdges.Size > 0)
                            {
                                // Without reuse, an existing edge between the corners may be taken
                                // only when it is a lamina or a wire; any other edge vetoes the
                                // corner.
                                if (!previousEdges[0].IsLamina() && !previousEdges[0].IsWire())
                                {
                                    continue;
                                }
                                existingPolyEdge = previousEdges[0];
                            }
                        }
                        else
                        {
                            // The problem with calling AllowDuplicateEdges is that this test won't prevent
                            // overlapping existing edges yielding 4-edge loops (2 faces) between coincident edges.
                            if (previousEdges.Size > 0)
                            {
                                // this forces it to take the previously allocated edges
                                // normally this test would find that the edge already existed...
                                existingPolyEdge = previousEdges[0];
                            }
                            else
                            {
                                existingPolyEdge = null;
                            }
                        }
                        if (DoesAnyFaceIntersectSegment(polyEdge.EndVertex, currentEdge.StartVertex))
                        {
                            intersects = true;
                        }
                        if (!intersects)
                        {
                            minimumDegrees = angle;
                            foundEdgeOne = currentEdge;
                            foundEdgeTwo = polyEdge;
                            foundEdgeThree = existingPolyEdge;
                        }
                    }
                }
                if (foundEdgeOne == null)
                {
                    break;
                }
                if (foundEdgeOne.IsLamina() && foundEdgeTwo.IsLamina())
                {
                    // test whether we should NOT make a face here because the edge isn't between
                    // the ends of the edges.  Now we should have the shortest pair of lamina edges
                    // between us.
                    IwVector3d normalOne = foundEdgeOne.ComputeBinormal();
                    IwVector3d v2 = foundEdgeTwo.EndPoint - foundEdgeOne.StartPoint;
                    IwVector3d normalTwo = foundEdgeTwo.ComputeBinormal();
                    IwVector3d v1 = foundEdgeOne.StartPoint - foundEdgeTwo.EndPoint;
                    // When each edge's binormal points toward the other edge's far end, the
                    // triangle would fold into the mesh. The loop stops entirely here instead of
                    // trying the next candidate.
                    if (normalOne.Dot(v2) > 0.0)
                    {
                        if (normalTwo.Dot(v1) > 0.0)
                        {
                            /*
                             * apparently here we have a situation where connecting
                             * the lamina edges results in pushing the triangle
                             * INTO the mesh rather than to make it flat or outside
                             * it.  This may be the right thing to do if we could
                             * ensure that the eventual outcome pops to the other
                             * side of a hollow mesh.
                             */
                            break;
                        }
                    }
                }
                // The edge goes on the skip list before the face is built, so a failed build still
                // cannot pick the same corner on the next round and the loop cannot run forever.
                skipList.Add(foundEdgeOne);
                IwPolyEdge edgeToJoinCorners = null;
                if (foundEdgeThree != null)
                {
                    edgeToJoinCorners = foundEdgeThree;
                }
                else
                {
                    IwPolyEdge edgeOne, edgeTwo;
                    Poly.CreateWireEdge(foundEdgeTwo.EndPoint, foundEdgeOne.StartPoint,
                        foundEdgeTwo.EndVertex, foundEdgeOne.StartVertex, out edgeOne, out edgeTwo);
                    if (edgeOne == null)
                    {
                        IwAssert.Fails("Create WireEdge Fails");
                        // Continuing after a failed wire creation is still safe from looping,
                        // because foundEdgeOne is already on the skip list.
                        continue;
                    }
                    edgeToJoinCorners = edgeOne;
                    // The new wire becomes a candidate later, so triangles can chain along the
                    // hole.
                    laminas.Add(edgeToJoinCorners);
                }
                AddEdgeToEdgeTree(edgeToJoinCorners);
                //-- Build a face between the two lamina edges with the edge we built above
                var loop = new IwTArray<IwPolyEdge>();
                loop.Add(foundEdgeOne);
                loop.Add(foundEdgeTwo);
                loop.Add(edgeToJoinCorners);
                var face = CreateNonManifoldFace(loop, shell);
                if (face != null)
                {
                    newFaces.Add(face);
                    AddFaceToFaceTree(face);
                }
            }
        }

        /// <summary>
        /// Removes the manifold edges that are not frozen and whose adjacent faces
        /// differ by less than the given angle.
        /// </summary>
        /// <param name="poly"></param>
        /// <param name="maximumAngleToDelete"></param>
        internal void RemoveNonFrozenEdges(IwPolyBrep poly, double maximumAngleToDelete)
        {
            IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
            HashSet<IwPolyEdge> used = new HashSet<IwPolyEdge>();
            IwTArray<IwPolyEdge> radials = IwPolyEdge.CreateArray();
            foreach (IwPolyEdge edge in poly.GetPolyEdges())
            {
                if (used.Contains(edge))
                    continue;
                edge.GetAllRadials(radials);
                bool frozen = false;
                foreach (IwPolyEdge radial in radials)
                {
                    // An edge that has any frozen radial is kept, because it belongs to the
                    // original mesh.
                    if (radial.IsFrozen)
                        frozen = true;
                    used.Add(radial);
                }
                if (!frozen)
                {
                    if (edge.IsManifold())
                    {
                        if (edge.CalculateFaceDifferenceRadialAngleInDegrees() < maximumAngleToDelete)
                        {
                            edges.Add(edge);
                        }
                    }
                }
            }
            // The edges are collected first and then removed, so the edge list is not changed
            // while it is being walked.
            foreach (IwPolyEdge edge in edges)
            {
                // The problem is that this function returns without returning any
                // information about whether it succeeded or failed.
                poly.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
            }
        }

        /// <summary>
        /// Mark all edges frozen.
        /// </summary>
        internal void MarkAllOriginalEdgesAsFrozen(IwPolyBrep poly)
        {
            foreach (IwPolyEdge edge in poly.GetPolyEdges())
            {
                edge.IsFrozen = true;
            }

        }
    }
}
