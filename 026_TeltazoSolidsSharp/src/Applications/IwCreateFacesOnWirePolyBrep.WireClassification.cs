/*
 * Builds faces on a wire polyhedron held in Poly and removes the wire edges and faces that do not
 * fit. ClassifyAndCleanWireEdges sorts each edge by how the vertex normals at its ends lean
 * against the edge direction. It then deletes exterior and interior wires whose ends sit among
 * evenly spread OnEdge edges. NonManifoldProcessingForQuads runs the main sequence: it freezes the
 * input edges, builds quads, triangles and larger faces along lamina edges, clears wire cages,
 * marks exterior faces, runs the interior/exterior cleanup, and merges near-coplanar faces across
 * the edges it created. EdgeTree and FaceTree are spatial indexes used by the segment and triangle
 * crossing tests; when either is null, the test that uses it reports no crossing.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

internal partial class IwCreateFacesOnWirePolyBrep
{
    internal void ClassifyAndCleanWireEdges()
    {
        // Starts from a new empty dictionary, so every call classifies all edges again. Each edge
        // and its Mate always get the same class. With thresholds 70 and 110, angles (40, 60) give
        // ExteriorEdge, (120, 130) give InteriorEdge, and any mixed or middle pair such as (40,
        // 120) or (80, 90) gives OnEdge.
        EdgeClassification = [];
        const double tiltedThrottle = 70.0;
        const double onePerpThrottle = 110.0;
        IwPolyEdge edge;
        IwPolyVertex vertex1;
        IwPolyVertex vertex2;
        IwVector3d vertex1Normal;
        IwVector3d vertex2Normal;
        double angle1;
        double angle2;
        HashSet<IwPolyEdge> edgesToDelete;
        foreach (var edgeT in Poly.GetPolyEdges())
        {
            edge = edgeT;
            // An edge already added as the Mate of an earlier edge is skipped, so each pair is
            // measured once, from the first of the two that is enumerated.
            if (!EdgeClassification.ContainsKey(edge))
            {
                vertex1 = edge.StartVertex;
                vertex2 = edge.EndVertex;
                vertex1Normal = VertexNormals[vertex1];
                vertex2Normal = VertexNormals[vertex2];
                // The squared length is compared with 1e-24, so a normal shorter than 1e-12 counts
                // as missing and the pair is marked Unknown instead of being measured.
                if ((vertex1Normal.LengthSquared() < 1e-12 * 1e-12) || (vertex2Normal.LengthSquared() < 1e-12 * 1e-12))
                {
                    EdgeClassification.Add(edge, IwWireEdgeClassification.Unknown);
                    EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.Unknown);
                }
                else
                {
                    // The start vertex normal is measured against CCWVector and the end vertex
                    // normal against CWVector, so each end is tested with the direction vector
                    // taken at that end.
                    angle1 = vertex1Normal.AngleBetweenInDegrees(edge.CCWVector);
                    angle2 = vertex2Normal.AngleBetweenInDegrees(edge.CWVector);
                    if ((angle1 < tiltedThrottle) && (angle2 < tiltedThrottle))
                    {
                        EdgeClassification.Add(edge, IwWireEdgeClassification.ExteriorEdge);
                        EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.ExteriorEdge);
                    }
                    else if ((angle1 >= onePerpThrottle) && (angle2 >= onePerpThrottle))
                    {
                        EdgeClassification.Add(edge, IwWireEdgeClassification.InteriorEdge);
                        EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.InteriorEdge);
                    }
                    else
                    {
                        EdgeClassification.Add(edge, IwWireEdgeClassification.OnEdge);
                        EdgeClassification.Add(edge.Mate, IwWireEdgeClassification.OnEdge);
                    }
                }
            }
        }
        // Candidates are collected first and deleted afterwards, because removing keys from
        // EdgeClassification while it is being enumerated would make the .NET enumerator throw.
        edgesToDelete = [];
        foreach (var kvp in EdgeClassification)
        {
            if ((kvp.Value == IwWireEdgeClassification.ExteriorEdge) || (kvp.Value == IwWireEdgeClassification.InteriorEdge))
            {
                edge = kvp.Key;
                // A wire is deleted only when both of its ends pass the sector test. The Radial
                // check keeps just one edge of each radial pair in the set, so DeleteWireEdge is
                // called once per pair.
                if (DoesVertexHaveGoodSector(edge.StartVertex, EdgeClassification) && DoesVertexHaveGoodSector(edge.EndVertex, EdgeClassification) &&
                    !edgesToDelete.Contains(edge.Radial))
                {
                    edgesToDelete.Add(edge);
                }
            }
        }
        foreach (var edgeToDelete in edgesToDelete)
        {
            // Both the edge and its Radial are removed from the classification before the wire
            // goes, so no deleted edge is left as a key.
            EdgeClassification.Remove(edgeToDelete);
            EdgeClassification.Remove(edgeToDelete.Radial);
            Poly.DeleteWireEdge(edgeToDelete);
        }
    }
    /// <summary>
    /// Returns true when the vertex has at least three OnEdge starting edges and no angular gap
    /// between neighbouring ones, measured around the vertex normal, is wider than 120 degrees. The
    /// dictionary indexer throws if any starting edge has no entry, so every edge at the vertex
    /// must already be classified.
    /// </summary>
    internal bool DoesVertexHaveGoodSector(IwPolyVertex vertex, Dictionary<IwPolyEdge, IwWireEdgeClassification> edgeClassification)
    {
        var startingPolyEdges = new IwTArray<IwPolyEdge>();
        vertex.GetStartingPolyEdges(startingPolyEdges);

        var onEdgeEdges = new IwTArray<IwPolyEdge>();
        for (var i = 0; i < startingPolyEdges.Size; i++)
        {
            if (edgeClassification[startingPolyEdges[i]] == IwWireEdgeClassification.OnEdge)
            {
                onEdgeEdges.Add(startingPolyEdges[i]);
            }
        }

        const int minimumOnEdges = 3; // This separates Internal Edges with two sides from Center Edges with three sides
        if (onEdgeEdges.Size < minimumOnEdges)
        {
            return false;
        }

        var vertexNormal = VertexNormals[vertex];
        // The last OnEdge edge is the reference direction, at angle 0. Every other OnEdge edge is
        // measured counterclockwise from it, giving a value in the 0 to 360 range.
        var ccwEdge0 = onEdgeEdges.LastElement;
        onEdgeEdges.RemoveLast(); // First edge is always 0 degrees
        var angleArray = new IwTArray<double>();
        for (var i = 0; i < onEdgeEdges.Size; i++)
        {
            var angle = vertexNormal.CCWPositiveAngleBetweenInDegrees(ccwEdge0.CCWVector, onEdgeEdges[i].CCWVector);
            angleArray.Add(angle);
        }
        onEdgeEdges.BubbleSortAscending(angleArray);
        // Bracketing the angles with 0 and 360 closes the circle, so the gap that wraps back to
        // the reference edge is counted too. Three edges at 0, 100 and 250 give [0, 100, 250,
        // 360], with gaps 100, 150 and 110; the largest is 150, which exceeds 120, so the result
        // is false. Four edges at 0, 90, 180 and 270 give gaps of 90 and pass.
        angleArray.Add(360.0);
        angleArray.InsertAt(0, 0.0);
        var maximumAngle = 0.0;
        for (var iAngle = 1; iAngle < angleArray.Size; iAngle++)
        {
            var lowAngle = angleArray[iAngle - 1];
            var highAngle = angleArray[iAngle];
            var difference = highAngle - lowAngle;
            if (difference > maximumAngle)
            {
                maximumAngle = difference;
            }
        }

        const double maximumAllowedSector = 120.0;
        if (maximumAngle > maximumAllowedSector)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// When newFace overlaps an existing face, one of the two is deleted, chosen only by edge
    /// counts, and the survivor is checked again. After the swap, newFace is the face with fewer
    /// edges. A triangle facing a face of at most four edges is deleted. A face with more than four
    /// edges facing one of at most four edges is deleted instead. In every other case the smaller
    /// face goes. The recursion calls DeleteFaceIfSmallBinormalAngles and ends once DoesFaceOverlap
    /// finds no overlap for the face passed in.
    /// </summary>
    internal void DeleteNonManifoldFaceIfSmallBinormalAngles(IwPolyFace newFace, out bool faceDeleted)
    {
        faceDeleted = false;
        var poly = newFace.PolyBrep;
        if (!DoesFaceOverlap(newFace, out var existingFace))
        {
            return;
        }
        var newFaceNEdges = newFace.GetNumberOfPolyEdges();
        var existingFaceNEdges = existingFace.GetNumberOfPolyEdges();
        // swapped records that the caller's face was the larger one, so in the second branch,
        // where the larger face is deleted, faceDeleted still reports true. For example, new 5
        // edges against existing 3: after the swap the 3-edge face is kept, the caller's 5-edge
        // face is deleted, and faceDeleted is true.
        bool swapped = newFaceNEdges > existingFaceNEdges;
        if (newFaceNEdges > existingFaceNEdges)
        {
            var tempFace = newFace;
            newFace = existingFace;
            existingFace = tempFace;
            var tempEdges = newFaceNEdges;
            newFaceNEdges = existingFaceNEdges;
            existingFaceNEdges = tempEdges;
        }
        if ((newFaceNEdges == 3) && (existingFaceNEdges <= 4))
        {
            Console.WriteLine("DeletePolyFace - 1");
            poly.DeletePolyFace(newFace, true, true, true);
            faceDeleted = true;
            DeleteFaceIfSmallBinormalAngles(existingFace, out _);  // Recursive!
        }
        else if ((existingFaceNEdges > 4) && (newFaceNEdges <= 4))
        {
            Console.WriteLine("DeletePolyFace - 2");
            poly.DeletePolyFace(existingFace, true, true, true);
            DeleteFaceIfSmallBinormalAngles(newFace, out faceDeleted);  // Recursive!
            faceDeleted = faceDeleted || swapped;
        }
        else
        {
            Console.WriteLine("DeletePolyFace - 3");
            poly.DeletePolyFace(newFace, true, true, true);
            faceDeleted = true;
            DeleteFaceIfSmallBinormalAngles(existingFace, out _);  // Recursive!
        }
    }
    /// <summary>
    /// Follows the same edge-count rules as DeleteNonManifoldFaceIfSmallBinormalAngles without the
    /// console output, and recurses on itself until the face passed in has no overlapping face.
    /// </summary>
    internal void DeleteFaceIfSmallBinormalAngles(IwPolyFace newFace, out bool faceDeleted)
    {
        faceDeleted = false;
        var poly = newFace.PolyBrep;
        if (!DoesFaceOverlap(newFace, out var existingFace))
        {
            return;
        }
        var newFaceNEdges = newFace.GetNumberOfPolyEdges();
        var existingFaceNEdges = existingFace.GetNumberOfPolyEdges();
        bool swapped = newFaceNEdges > existingFaceNEdges;
        if (newFaceNEdges > existingFaceNEdges)
        {
            var tempFace = newFace;
            newFace = existingFace;
            existingFace = tempFace;
            var tempEdges = newFaceNEdges;
            newFaceNEdges = existingFaceNEdges;
            existingFaceNEdges = tempEdges;
        }
        if ((newFaceNEdges == 3) && (existingFaceNEdges <= 4))
        {
            poly.DeletePolyFace(newFace, true, true, true);
            faceDeleted = true;
            DeleteFaceIfSmallBinormalAngles(existingFace, out _);  // Recursive!
        }
        else if ((existingFaceNEdges > 4) && (newFaceNEdges <= 4))
        {
            poly.DeletePolyFace(existingFace, true, true, true);
            DeleteFaceIfSmallBinormalAngles(newFace, out faceDeleted);  // Recursive!
            faceDeleted = faceDeleted || swapped;
        }
        else
        {
            poly.DeletePolyFace(newFace, true, true, true);
            faceDeleted = true;
            DeleteFaceIfSmallBinormalAngles(existingFace, out _);  // Recursive!
        }
    }
    /// <summary>
    /// For a face with more than three edges, looks for an existing non-wire edge joining the start
    /// of each edge to the vertex two steps further counterclockwise, which in a quad is a
    /// diagonal. If it finds one, it deletes the face and reports it. Triangles are never deleted
    /// here.
    /// </summary>
    internal void DeleteFaceIfEdgeBetweenCornersOfQuadOrFiveSided(IwPolyFace newFace, out bool faceDeleted)
    {
        faceDeleted = false;
        var poly = newFace.PolyBrep;
        var polyEdges = new IwTArray<IwPolyEdge>();
        if (newFace.GetNumberOfPolyEdges() > 3)
        {
            newFace.GetPolyEdges(polyEdges);
            var nPolyEdges = polyEdges.Size;
            for (var i = 0; i < polyEdges.Size; i++)
            {
                var edge1 = polyEdges[i];
                var edge2 = edge1.CCWPolyEdge.CCWPolyEdge;
                edge1.StartVertex.FindPolyEdgeBetween(edge2.StartVertex, out var edgeBetween);
                if ((edgeBetween != null) && (!edgeBetween.IsWire()))
                {
                    poly.DeletePolyFace(newFace, true, true, true);
                    faceDeleted = true;
                    return;
                }
                if (nPolyEdges > 4)
                {
                    edge1.StartVertex.FindPolyEdgeBetween(edge2.StartVertex, out edgeBetween);
                    if ((edgeBetween != null) && (!edgeBetween.IsWire()))
                    {
                        poly.DeletePolyFace(newFace, true, true, true);
                        faceDeleted = true;
                        return;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Indexes the edge by the box around its two endpoints. Nothing happens when no edge tree is
    /// built or the edge is disposed, so callers may call it at any stage.
    /// </summary>
    internal void AddEdgeToEdgeTree(IwPolyEdge edge)
    {
        if ((EdgeTree == null) || (edge.IsDisposed))
        {
            return;
        }
        IwExtent3d edgeBox = new();
        edgeBox.Init();
        edgeBox.AddPoint3d(edge.StartPoint);
        edgeBox.AddPoint3d(edge.EndPoint);
        EdgeTree.AddToSpatialTree(edgeBox, edge);
    }
    /// <summary>
    /// Indexes the face by its bounding box so later DoesAnyFaceIntersectSegment calls can see it.
    /// Nothing happens when FaceTree is null or the face is disposed.
    /// </summary>
    internal void AddFaceToFaceTree(IwPolyFace face)
    {
        if ((FaceTree == null) || (face.IsDisposed))
        {
            return;
        }
        IwExtent3d faceBox = new();
        faceBox.Init();
        face.CalculateBoundingBox(ref faceBox);
        FaceTree.AddToSpatialTree(faceBox, face);
    }
    /// <summary>
    /// For each pair of lamina edges leaving the same vertex at less than 150 degrees apart, adds a
    /// wire joining their far ends. This happens only when no oriented edge already joins those
    /// ends and the new segment would not cross a face. The face tree is built just for these
    /// crossing tests and cleared afterwards.
    /// </summary>
    internal void MakeWiresBetweenAdjacentLaminaEdgesNonManifold()
    {
        var edges = Poly.GetPolyEdges();
        var startEdges = IwPolyEdge.CreateArray();
        var edgesBetween = IwPolyEdge.CreateArray();
        FaceTree = Poly.CreatePolyFaceTree();
        foreach (var edge in edges)
        {
            if (edge.IsLamina())
            {
                edge.StartVertex.GetStartingPolyEdges(startEdges);
                foreach (var otherEdge in startEdges)
                {
                    if (!ReferenceEquals(otherEdge, edge) && otherEdge.IsLamina())
                    {
                        if (edge.CCWVector.AngleBetweenInDegrees(otherEdge.CCWVector) < 150.0)
                        {
                            otherEdge.EndVertex.FindOrientedPolyEdgesBetween(edge.EndVertex, edgesBetween);
                            if ((edgesBetween.Size <= 0) &&
                                (!DoesAnyFaceIntersectSegment(edge.EndVertex, otherEdge.EndVertex)))
                            {
                                Poly.CreateWireEdge(edge.EndPoint, otherEdge.EndPoint, edge.EndVertex, otherEdge.EndVertex,
                                    out var makeWireEdge, out var _);
                                AddEdgeToEdgeTree(makeWireEdge);
                            }
                        }
                    }
                }
            }
        }
        // Clearing FaceTree makes later DoesAnyFaceIntersectSegment calls return false until a new
        // tree is built.
        FaceTree = null;
    }
    /// <summary>
    /// Returns true on the first indexed face that the segment between the two vertices crosses
    /// strictly inside its length. Hits within a fraction of 0.000001 of either end are ignored, so
    /// a segment that only touches a face at an endpoint does not count.
    /// </summary>
    internal bool DoesAnyFaceIntersectSegment(IwPolyVertex start, IwPolyVertex end)
    {
        if (FaceTree == null)
        {
            return false;
        }
        // Faces attached to either endpoint already share a point with the segment, so they are
        // excluded from the test.
        var facesToIgnore = new HashSet<IwPolyFace>();
        var attachedFaces = IwPolyFace.CreateArray();
        start.GetPolyFaces(attachedFaces);
        foreach (var attachedFace in attachedFaces)
        {
            facesToIgnore.Add(attachedFace);
        }
        end.GetPolyFaces(attachedFaces);
        foreach (var attachedFace in attachedFaces)
        {
            facesToIgnore.Add(attachedFace);
        }
        var segmentPotentialShadow = new IwExtent3d();
        segmentPotentialShadow.Init();
        segmentPotentialShadow.AddPoint3d(start.Point);
        segmentPotentialShadow.AddPoint3d(end.Point);
        // The segment's box is grown by the polyhedron tolerance so that faces lying near an
        // axis-aligned segment, whose box is flat, are still returned by the tree.
        segmentPotentialShadow.ExpandAbsolute(Poly.Tolerance);
        var foundFaces = IwPolyFace.CreateArray();
        FaceTree.GetObjectsInBox(segmentPotentialShadow, foundFaces);
        var corners = IwPolyEdge.CreateArray();
        foreach (var face in foundFaces)
        {
            if (!facesToIgnore.Contains(face))
            {
                if (!face.IsDisposed)
                {
                    face.GetPolyEdges(corners);
                    // Only triangles are tested. Any other face raises an assertion and is
                    // skipped.
                    if (corners.Size != 3)
                    {
                        IwAssert.Fails();
                    }
                    else
                    {
                        IwGeometryUtilities.SegmentTriangleIntersection(start.Point, end.Point, corners[0].StartPoint, corners[1].StartPoint, corners[2].StartPoint,
                            out var intersected, out var fraction);
                        if (intersected && (fraction > 0.000001) && (fraction < 0.999999))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Returns true when any indexed edge crosses the triangle given by the three start points of
    /// triangleLoop strictly inside the edge's length. Edges that touch any triangle corner are
    /// skipped, since they meet the triangle by construction. The search box is grown by ten times
    /// the tolerance.
    /// </summary>
    internal bool DoesAnyEdgeIntersectTriangle(IwTArray<IwPolyEdge> triangleLoop)
    {
        if (EdgeTree == null)
        {
            return false;
        }
        if (triangleLoop.Size != 3)
        {
            IwAssert.Fails();
        }
        var verticesIReferenceLoop = new HashSet<IwPolyVertex>();
        var box = new IwExtent3d();
        box.Init();
        for (var i = 0; i < 3; i++)
        {
            var edge = triangleLoop[i];
            verticesIReferenceLoop.Add(edge.StartVertex);
            box.AddPoint3d(edge.StartPoint);
        }
        box.ExpandAbsolute(Poly.Tolerance * 10.0);
        var edgesInBox = IwPolyEdge.CreateArray();
        EdgeTree.GetObjectsInBox(box, edgesInBox);
        foreach (var edge in edgesInBox)
        {
            if (!edge.IsDisposed)
            {
                if (!verticesIReferenceLoop.Contains(edge.StartVertex) && (!verticesIReferenceLoop.Contains(edge.EndVertex)))
                {
                    IwGeometryUtilities.SegmentTriangleIntersection(edge.StartPoint, edge.EndPoint,
                        triangleLoop[0].StartPoint, triangleLoop[1].StartPoint, triangleLoop[2].StartPoint,
                        out var intersected, out var fraction);
                    if (intersected && (fraction > 0.000001) && (fraction < 0.999999))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Sets IsExteriorFace on every face, overwriting earlier marks. A face is exterior unless some
    /// corner vertex normal differs from the face normal by more than goodAngle degrees. Corners
    /// with a near-zero normal, or a near-zero face normal, are not tested, so a face with no
    /// testable corner counts as exterior.
    /// </summary>
    internal void MarkGoodExteriorFaces(double goodAngle) // This is only a specific Mark Exterior Faces
    {
        var edgesOnFace = IwPolyEdge.CreateArray();
        var faces = Poly.GetPolyFaces();
        foreach (var face in faces)
        {
            var reference_normal = face.GetNormal(true);
            face.GetPolyEdges(edgesOnFace);
            var isGoodFace = true;
            foreach (var edge in edgesOnFace)
            {
                var vertexNormal = VertexNormals[edge.StartVertex];
                if ((vertexNormal.LengthSquared() < 1e-12 * 1e-12) || (reference_normal.LengthSquared() < 1e-12 * 1e-12))
                {
                    continue;
                }
                var angle = vertexNormal.AngleBetweenInDegrees(reference_normal);
                if (angle > goodAngle)
                {
                    isGoodFace = false;
                    break;
                }
            }
            if (isGoodFace)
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
    /// A vertex is closed when none of its starting edges is lamina and at least four of them are
    /// manifold. A single lamina edge makes it open at once.
    /// </summary>
    internal bool IsClosedVertex(IwPolyVertex vertexToTest)
    {
        var startingEdges = IwPolyEdge.CreateArray();
        vertexToTest.GetStartingPolyEdges(startingEdges);
        var nManifoldEdges = 0;
        foreach (var edge in startingEdges)
        {
            if (edge.IsLamina())
            {
                return false; // Should not be asked for objects by surface 
            }
            if (edge.IsManifold())
            {
                nManifoldEdges++;
            }
        }
        const int goodNumberOfManifolds = 4;
        if (nManifoldEdges >= goodNumberOfManifolds)
        {
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// Deletes every wire edge whose two ends are both closed vertices. threadEdges holds each
    /// queued edge and its Radial so the pair is queued once, and deletion waits until the scan is
    /// finished.
    /// </summary>
    internal void RemoveInteriorWiresBetweenClosedVertices()
    {
        var threadEdges = new HashSet<IwPolyEdge>();
        var wiresToDeleteEdges = IwPolyEdge.CreateArray();
        var edges = Poly.GetPolyEdges();
        foreach (var edge in edges)
        {
            if (!threadEdges.Contains(edge))
            {
                if (edge.IsWire())
                {
                    if (IsClosedVertex(edge.StartVertex))
                    {
                        if (IsClosedVertex(edge.EndVertex))
                        {
                            wiresToDeleteEdges.Add(edge);
                            threadEdges.Add(edge);
                            threadEdges.Add(edge.Radial);
                        }
                    }
                }
            }
        }
        foreach (var wiresToDeleteEdge in wiresToDeleteEdges)
        {
            Poly.DeleteWireEdge(wiresToDeleteEdge);
        }
    }
    /// <summary>
    /// Runs the face-building sequence in a fixed order. It freezes the input edges first, so the
    /// last step, RemoveNonFrozenEdges, can merge faces only across edges created here. It builds
    /// quads before triangles and larger faces, clears wire cages before the exterior marking, and
    /// rebuilds both spatial trees after regions and shells change. The timer prints the elapsed
    /// time for each stage.
    /// </summary>
    internal void NonManifoldProcessingForQuads()
    {
        var timer = new HiPerfTimer();
        timer.Start();
        Poly.MakeNonManifold(); // supress error on vertex to edge angles
        MarkAllOriginalEdgesAsFrozen(Poly); // It has to be the quads that are perfect;
        //    this is an attempt to only have frozen edges be original quads
        EdgeTree = Poly.CreatePolyEdgeTree();
        var newNonManifoldFaces = new IwTArray<IwPolyFace>();
        CreateOrientedNonManifoldFaces(4, 30.0,
            true, true, false, false,
            newNonManifoldFaces);
        foreach (var face in newNonManifoldFaces)
        {
            // These flags are overwritten later by MarkGoodExteriorFaces, which sets
            // IsExteriorFace on every face.
            face.IsExteriorFace = true;  // perfect Quads Are ok
        }
        FaceTree = Poly.CreatePolyFaceTree();
        // Trying to add trending faces ---- Perfect Quads first
        CreateNonManifoldFacesOnLaminas(4, 30.0, newNonManifoldFaces, false);
        // Ok build Quads from 0.0 degrees to 90.0 degrees
        // This seems to be critical,
        CreateNonManifoldFacesOnLaminas(4, 0.0, newNonManifoldFaces, false);
        // What remains are mostly triangles,  but will create from 90.0 degrees to 30.0
        CreateNonManifoldFacesOnLaminas(3, 0.0,newNonManifoldFaces, true);
        CreateLargeNonManifoldFacesOnLaminas(8, 60.0, newNonManifoldFaces, false);
        CreateLargeNonManifoldFacesOnLaminas(8, 0.0, newNonManifoldFaces, true);
        //   Need to remove disjoint wire cages here to make trending faces because they mostly take forever
        RemoveInteriorWiresBetweenClosedVertices();
        timer.ShowAndReStart("Building Faces On Laminas");
        // Mark Exterior Faces needs the vertex normals ---
        MarkGoodExteriorFaces(60.0); // This is only a specific Mark Exterior Faces
        RemoveInteriorWiresBetweenClosedVertices();
        // the remaining laminas
        CreateNonManifoldFaces(4, 0.0, false, false, false, true, newNonManifoldFaces);
        CreateNonManifoldFaces(3, 0.0, false, false, true, false, newNonManifoldFaces);
        // The first pass refuses closing edges that already carry faces. The second pass reuses
        // any existing edge between the corners. FillLaminaCornersWithTriangles resets the list
        // passed to it, so earlier entries of newNonManifoldFaces are dropped here.
        FillLaminaCornersWithTriangles(false, newNonManifoldFaces);
        FillLaminaCornersWithTriangles(true, newNonManifoldFaces);
        // this should not cause a connectivity problem, but it might, it does matter
        RemoveHangingTrianglesWithNonLaminaAndTwoLaminaEdges();
        timer.ShowAndReStart("Building Non-Manifold Faces");
        CreateNonManifoldFacesToFillTrangleHoles(newNonManifoldFaces);
        RemoveFacesBetweenSmallShells(30);
        RemoveLaminasSurroundedByNonManifolds(200);
        Poly.BuildNonManifoldRegionsAndShells();
        // Both trees are rebuilt because the face and shell changes above leave the old indexes
        // stale for the cleanup that follows.
        EdgeTree = Poly.CreatePolyEdgeTree();
        FaceTree = Poly.CreatePolyFaceTree();
        Poly.DeleteStandaloneWireEdges();
        timer.ShowAndReStart("Before InteriorExterior");
        // CollapseDistance is set before IwNonManifoldToSolid is created, and that object is
        // passed this instance.
        CollapseDistance = MaximumEdgeLength;
        var nonManifoldToSolid = new IwNonManifoldToSolid(this, NotClosedSolid);
        nonManifoldToSolid.InteriorExteriorCleanup(); // The input polyhedron will be simplified by this also
        // Merges manifold faces across non-frozen edges whose face difference angle is below 60
        // degrees.
        RemoveNonFrozenEdges(Poly, 60.0);
        timer.ShowAndReStart("Finished Creating Faces");
    }
    /// <summary>
    /// Deletes the face of each lamina edge whose end vertex has exactly two starting edges, both
    /// lamina, when the next edge counterclockwise is also lamina and the one after it is
    /// non-manifold. The faces are collected in a set so each is deleted once, after the scan.
    /// </summary>
    internal void RemoveHangingTrianglesWithNonLaminaAndTwoLaminaEdges()
    {
        var polyFacesToDelete = new HashSet<IwPolyFace>();
        var hangingTriangles = IwPolyEdge.CreateArray();
        foreach (var edge in Poly.GetPolyEdges())
        {
            if (edge.IsLamina())
            {
                hangingTriangles.Add(edge);
            }
        }
        var vertexEdges = IwPolyEdge.CreateArray();
        foreach (var hangingTriangle in hangingTriangles)
        {
            hangingTriangle.EndVertex.GetStartingPolyEdges(vertexEdges);
            if ((vertexEdges.Size == 2) && (vertexEdges[0].IsLamina()) &&
                (vertexEdges[1].IsLamina()) && (hangingTriangle.CCWPolyEdge.IsLamina()) && (hangingTriangle.CCWPolyEdge.CCWPolyEdge.IsNonManifold()))
            {
                polyFacesToDelete.Add(hangingTriangle.PolyFace);
            }
        }
        if (polyFacesToDelete.Count > 0)
        {
            Poly.DeleteNonManifoldPolyFaces(polyFacesToDelete);
        }
    }
    /// <summary>
    /// Closes corners on lamina edges one triangle at a time. Each round looks at every live
    /// candidate edge and the lamina or wire edges at its end vertex. It keeps the pair with the
    /// smallest angle whose far ends are closer than twice MaximumEdgeLength and whose closing
    /// segment crosses no face. A triangle is then built from the two edges and a closing edge in
    /// the first shell. Edges created here join the candidate list.
    /// </summary>
    internal void FillLaminaCornersWithTriangles(bool useExistingEdges, IwTArray<IwPolyFace> newFaces)
    {
        newFaces.ReSet();
        var shells = Poly.GetPolyShells();
        if (shells.Size == 0)
        {
            IwAssert.Fails("FillLaminaCornersWithTriangles");
            return;
        }
        var shell = shells[0];
        var facesToAvoid = new HashSet<IwPolyEdge>();
        var neighbors = IwPolyEdge.CreateArray();
        var edgesBetween = IwPolyEdge.CreateArray();
        var laminaEdgesUneven = IwPolyEdge.CreateArray();
        foreach (var polyEdge in Poly.GetPolyEdges())
        {
            if (polyEdge.IsLamina())
            {
                laminaEdgesUneven.Add(polyEdge);
            }
        }
        var done = false;
        while (!done)
        {
            // Starts the search with a value far above any angle, so the first valid pair in each
            // round is always taken.
            var smallestAngleCandidate = 1.7976931348623158e+307;
            IwPolyEdge bestEdge1 = null;
            IwPolyEdge bestEdge2 = null;
            IwPolyEdge bestEdgeBetween = null;
            var adjacentLaminaMaximumDistance = MaximumEdgeLength * 2.0;
            foreach (var laminaEdge in laminaEdgesUneven)
            {
                if (!laminaEdge.IsDisposed)
                {
                    if (laminaEdge.IsLamina())
                    {
                        if (!facesToAvoid.Contains(laminaEdge))
                        {
                            laminaEdge.EndVertex.GetStartingPolyEdges(neighbors);
                            foreach (var neighbor in neighbors)
                            {
                                // I think this was to stop dumb ping-pong faces
                                if (!ReferenceEquals(neighbor.Radial, laminaEdge))
                                {
                                    if (neighbor.IsWire() || neighbor.IsLamina())
                                    {
                                        // A lamina neighbour on the same face as the candidate
                                        // edge, or whose radial is on that face, would fold the
                                        // triangle back onto that face, so only lamina edges from
                                        // other faces or wire edges qualify.
                                        if ((!neighbor.IsLamina()) || ((!ReferenceEquals(laminaEdge.PolyFace, neighbor.PolyFace)) &&
                                            (!ReferenceEquals(laminaEdge.PolyFace, neighbor.Radial.PolyFace))))
                                        {
                                            var angleBetween = neighbor.CCWVector.AngleBetweenInDegrees(laminaEdge.CWVector);
                                            var distance = laminaEdge.StartPoint.DistanceBetween(neighbor.EndPoint);
                                            if ((angleBetween < smallestAngleCandidate) && (distance < adjacentLaminaMaximumDistance))
                                            {
                                                IwPolyEdge existingEdge = null;
                                                neighbor.EndVertex.FindOrientedPolyEdgesBetween(laminaEdge.StartVertex, edgesBetween);
                                                // When existing edges are not allowed, a closing
                                                // edge that already exists must still be lamina or
                                                // wire to be reused. An edge with faces on both
                                                // sides rejects this neighbour.
                                                if (!useExistingEdges)
                                                {
                                                    if (edgesBetween.Size > 0)
                                                    {
                                                        if (!edgesBetween[0].IsLamina() && (!edgesBetween[0].IsWire()))
                                                        {
                                                            continue;
                                                        }
                                                        existingEdge = edgesBetween[0];
                                                    }
                                                }
                                                else if (edgesBetween.Size > 0)
                                                {
                                                    existingEdge = edgesBetween[0];
                                                }
                                                if (!DoesAnyFaceIntersectSegment(neighbor.EndVertex, laminaEdge.StartVertex))
                                                {
                                                    smallestAngleCandidate = angleBetween;
                                                    bestEdge1 = laminaEdge;
                                                    bestEdge2 = neighbor;
                                                    bestEdgeBetween = existingEdge; // Can be null
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (bestEdge1 == null) // Nothing left to do
            {
                break;
            }
            if (bestEdge1.IsLamina() && bestEdge2.IsLamina())
            {
                // This is tricky -- can't have an edge crossing an edge already made for tiny triangle refills
                var bestEdge1Binormal = bestEdge1.ComputeBinormal();
                var bestEdge1ToBestEdge2 = bestEdge2.EndPoint - bestEdge1.StartPoint;
                var bestEdge2Binormal = bestEdge2.ComputeBinormal();
                var bestEdge2ToBestEdge1 = bestEdge1.StartPoint - bestEdge2.EndPoint;
                // If each lamina edge's binormal points toward the other edge's far end, the whole
                // fill stops rather than just skipping this pair.
                if ((bestEdge1Binormal.Dot(bestEdge1ToBestEdge2) > 0) && (bestEdge2Binormal.Dot(bestEdge2ToBestEdge1) > 0))
                {
                    break;
                }
            }
            // The chosen edge is never picked again. This also covers the case where wire creation
            // fails and the round is retried, so that failure is not repeated with the same pair.
            facesToAvoid.Add(bestEdge1);
            IwPolyEdge newWireEdge;
            if (bestEdgeBetween != null)
            {
                newWireEdge = bestEdgeBetween;
            }
            else
            {
                Poly.CreateWireEdge(bestEdge2.EndPoint, bestEdge1.StartPoint, bestEdge2.EndVertex, bestEdge1.StartVertex,
                    out var wire1, out var _);
                if (wire1 == null)
                {
                    IwAssert.Fails("Create WireEdge Fails");
                    continue;
                }
                newWireEdge = wire1;
                laminaEdgesUneven.Add(newWireEdge);
            }
            //  This is where the edge tree is updated
            AddEdgeToEdgeTree(newWireEdge);
            var faceEdges = new IwTArray<IwPolyEdge>();
            faceEdges.Add(bestEdge1);
            faceEdges.Add(bestEdge2);
            faceEdges.Add(newWireEdge);
            var newTriangle = CreateNonManifoldFace(faceEdges, shell);
            if (newTriangle != null)
            {
                newFaces.Add(newTriangle);
                AddFaceToFaceTree(newTriangle);
            }
        }
    }
    /// <summary>
    /// Visits each group of radial edges once through seenEdges. It removes a manifold edge whose
    /// face difference angle is below maximumAngleToDelete only when no radial in its group is
    /// frozen. Removal goes through RemoveEdgeBetweenCoplanarFaces, which merges the two faces.
    /// With a limit of 60, an unfrozen edge at 20 degrees is removed, while one at 75 degrees
    /// stays.
    /// </summary>
    internal void RemoveNonFrozenEdges(IwPolyBrep poly, double maximumAngleToDelete)
    {
        var edgesToDelete = IwPolyEdge.CreateArray();
        var seenEdges = new HashSet<IwPolyEdge>();
        var radialEdges = IwPolyEdge.CreateArray();
        foreach (var edge in poly.GetPolyEdges())
        {
            if (!seenEdges.Contains(edge))
            {
                edge.GetAllRadials(radialEdges);
                var failRule = false;
                foreach (var radialEdge in radialEdges)
                {
                    if (radialEdge.IsFrozen)
                    {
                        failRule = true;
                    }
                    seenEdges.Add(radialEdge);
                }
                if ((!failRule) && (edge.IsManifold()) && (edge.CalculateFaceDifferenceRadialAngleInDegrees() < maximumAngleToDelete))
                {
                    edgesToDelete.Add(edge);
                }
            }
        }
        foreach (var edge in edgesToDelete)
        {
            poly.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
        }
    }
    /// <summary>
    /// Every edge present when this is called is frozen. Edges created later stay unfrozen, and
    /// that is what RemoveNonFrozenEdges uses to tell them apart.
    /// </summary>
    internal void MarkAllOriginalEdgesAsFrozen(IwPolyBrep poly)
    {
        var edges = poly.GetPolyEdges();
        foreach (var edge in edges)
        {
            edge.IsFrozen = true;
        }
    }
}
