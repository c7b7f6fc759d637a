using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Polygon
{
    // <summary>
    // This class maintains a list of IwPoly objects such as polygonal faces.
    // Instantiation of this class yields the class Handle for use with subsequent
    // SolidsSharp PolyFace methods. Example applications are many,
    // with the most obvious one being the polygonalization of an IwBrep object,
    // or for CAD support where T-Spline surfaces having higher valence vertices are built.
    // </summary>
    public partial class IwPolyBrep : IwListOwner, System.Runtime.Serialization.ISerializable,
                                      IIdentifiableContainer, IDisposable
    {
        #region Public methods

        // <summary>
        // This function splits a face with five or more sides at a corner vertex
        /// adjacent to the longest edge found. (This corner vertex is also the start
        /// vertex of the longest edge.) In addition, if a corner with valence 3 exists,
        /// it will be used instead.
        // </summary>
        public void SplitFiveOrMoreSidedFace(IwPolyFace f)
        {
            // Faces with four or fewer edges fall through untouched; five sides allow the
            // valence-3 corner path, six force the smallest-angle path with a two-step offset, and
            // more than six assert.
            int numPolyEdges = f.GetNumberOfPolyEdges();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            bool checkOnlyValence4Splits = false;

            if (numPolyEdges > 4)
            {
                if (numPolyEdges > 5)
                {
                    if (numPolyEdges == 6)
                    {
                        // With six sides, the valence-3 corner search result is ignored and the
                        // split is always chosen by angle, so each half gets four edges.
                        checkOnlyValence4Splits = true;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                }

                f.GetPolyEdges(polyEdges);

                // Starts just under double.MaxValue, so any finite angle from the first edge
                // replaces it; smallestAngleHedge stays null only if no edge yields a finite
                // angle.
                double smallestAngle = 1.7976931348623158e+307;
                IwPolyEdge smallestAngleHedge = null;
                IwPolyEdge firstValence3Hedge = null;
                IwPolyEdge secondValence3Hedge = null;

                foreach (var hedge in polyEdges)
                {
                    // A lamina vertex with valence 2 is treated like an interior valence-3 vertex,
                    // since a boundary corner has one fewer edge.
                    if ((hedge.StartVertex.ComputeValence() == 3 && !hedge.StartVertex.IsLaminaVertex()) ||
                        (hedge.StartVertex.ComputeValence() == 2 && hedge.StartVertex.IsLaminaVertex()))
                    {
                        // Found a valence 3 vertex
                        if (firstValence3Hedge == null)
                            firstValence3Hedge = hedge;
                        else secondValence3Hedge = hedge;
                    }

                    // computed angle, which could add a lot of time if we don't do this. Perhaps we should
                    // precompute normals, however?
                    double angle = hedge.CalculatePositiveCCWAngleDeg();

                    if (angle < smallestAngle)
                    {
                        smallestAngleHedge = hedge;
                        smallestAngle = angle;
                    }
                }

                IwPolyEdge newVertexHedge;
                IwPolyLoop newVertexLoop;
                IwPolyFace firstFace;

                // The corner path is used only when exactly one valence-3 corner was found; with
                // two or more, the angle rule decides instead.
                if (!checkOnlyValence4Splits && firstValence3Hedge != null && secondValence3Hedge == null)
                {
                    // Now try to make the split at a corner with valence 4 instead
                    IwPolyEdge nextValence4Split = firstValence3Hedge.CCWPolyEdge.CCWPolyEdge;
                    IwPolyEdge nextValence4Split2 = nextValence4Split.CCWPolyEdge;

                    int split1Valence = nextValence4Split.StartVertex.ComputeValence();
                    int split2Valence = nextValence4Split2.StartVertex.ComputeValence();

                    bool split1 = true;
                    // The lower-valence corner is preferred so the new edge raises the smaller
                    // valence; split1 starts true, so equal valences only change via the distance
                    // tie-break.
                    if (split1Valence < split2Valence)
                        split1 = true;
                    else if (split2Valence < split1Valence)
                        split1 = false;
                    else
                    {
                        // On equal valence, the closer candidate wins; a tie in distance also
                        // favours split1.
                        if (nextValence4Split.StartPoint.DistanceBetween(firstValence3Hedge.StartPoint) <=
                            nextValence4Split2.StartPoint.DistanceBetween(firstValence3Hedge.StartPoint))
                            split1 = true;
                        else split1 = false;
                    }

                    if (split1)
                    {
                        // Vertices are moved before the new edge is made, so the smoothing sees
                        // the face still unsplit.
                        SmoothOutFiveSidedSplit(firstValence3Hedge, nextValence4Split);

                        // Success is not checked here; if the edge cannot be made, the face stays
                        // five-sided.
                        f.MakeManifoldEdgeAdvanced(this, firstValence3Hedge, nextValence4Split,
                            false, true, true, out newVertexHedge, out newVertexLoop, out firstFace);
                    }
                    else
                    {
                        SmoothOutFiveSidedSplit(firstValence3Hedge, nextValence4Split2);

                        f.MakeManifoldEdgeAdvanced(this, firstValence3Hedge, nextValence4Split2,
                            false, true, true, out newVertexHedge, out newVertexLoop, out firstFace);
                    }
                }

                else
                if (smallestAngleHedge != null)
                {
                    // By default the new edge joins the corners just before and after the sharpest
                    // corner, cutting that corner off the face.
                    IwPolyEdge next1 = smallestAngleHedge.CWPolyEdge;
                    IwPolyEdge next2 = smallestAngleHedge.CCWPolyEdge;

                    if (checkOnlyValence4Splits)
                    {
                        // For a six-sided face one end is pushed one more step away, moving to the
                        // side whose adjacent corner angle is larger, so the cut runs across the
                        // face rather than off a corner.
                        double next1Angle = next1.CalculatePositiveCCWAngleDeg();
                        double next2Angle = next2.CCWPolyEdge.CalculatePositiveCCWAngleDeg();

                        if (next1Angle < next2Angle)
                            next1 = next1.CWPolyEdge;
                        else
                            next2 = next2.CCWPolyEdge;
                    }
                    f.MakeManifoldEdgeAdvanced(this, next1, next2, false, true,
                                                            true, out newVertexHedge, out newVertexLoop, out firstFace);
                }
            }
        }

        public void SplitFiveSidedFaces()
        {
            IwPolyBrep brep = this;

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            // Faces created by a split are appended to the mesh; whether this loop visits them
            // depends on what GetPolyFaces returns.
            foreach (var polyFace in brep.GetPolyFaces())
            {
                SplitFiveOrMoreSidedFace(polyFace);
            }
        }

        // <summary>
        // This function fixes T-splines where edge twisting has occurred due to
        // splitting five-sided faces. (Although they usually also occur spontaneously
        // as the user edits nets.
        // </summary>
        public void FixTwistedFaces()
        {
            // Faces whose internal test exceeds 90 degrees are treated as twisted; the threshold
            // is passed through to DQ.
            var twistedFaces = FindTwistedFaces(90.0);

            IwTArray<IwPolyFace> otherFaces = new IwTArray<IwPolyFace>();

            foreach (var twistedFace in twistedFaces)
            {
                // Triangulation results are collected in otherFaces but not used afterwards; a
                // failing status leaves that face as it was.
                var status = twistedFace.TriangulateNonPlanar(otherFaces);
            }
        }

        public IwTArray<IwPolyFace> FindTwistedFaces(double testAngle)
        {
            var twistedAngle = new DQ
            {
                testAngle = testAngle,
                twistedFaces = new IwTArray<IwPolyFace>(),
                polyFaces  = GetPolyFaces()
            };

            // An empty mesh returns at once, which also keeps the partition range size from being
            // computed over zero faces.
            var numberOfFaces = twistedAngle.polyFaces.Size;

            if (numberOfFaces == 0)
            {
                return twistedAngle.twistedFaces;
            }

            var numberOfCores = Environment.ProcessorCount;

            // Range size is faces divided by cores, clamped to at least 1. For example, 10 faces
            // on 16 cores gives size 1, so 10 ranges; 100 faces on 8 cores gives 12, so 9 ranges.
            var rangePartitioner = Partitioner.Create(0, numberOfFaces, Math.Max(1, numberOfFaces / numberOfCores));
            // The ranges are processed concurrently, so whatever DQ.Execute writes into
            // twistedFaces is reached from several threads at once.
            var parallelLoopResult = Parallel.ForEach(rangePartitioner, twistedAngle.Execute);

            return twistedAngle.twistedFaces;
        }

        // <summary>
        // This function removes an h-shaped edge by either subdividing two quad faces, or deleting
        // two triangles, providing opportunities to remove the H shape at a higher valence vertex,
        // or remove the h-shape without subdividing or deleting a triangle altogether.
        // </summary>
        public void RemoveHShapedEdges()
        {
            // Now find fifth pass of vertices, which removes any h-shapes. This happens when
            // faces are subdivided and one edge that separates the faces is not subdivided. While
            // that's possible, it's undesireable for a surface net.

            IwPolyBrep brep = this;
            bool resetIterParam = false;
            // The loop repeats until one full pass over the edges changes nothing; each change
            // breaks out and restarts with fresh valences.
            while (!resetIterParam)
            {
                resetIterParam = true;
                // get all the valences
                // Store them in a dictionary for fast access
                Dictionary<IwPolyVertex, int> valenceDictionary = new Dictionary<IwPolyVertex, int>();

                // Valences are computed once per pass, so the dictionary is stale after any mesh
                // change; that is why each change is followed by a break.
                foreach (var vertex in brep.GetPolyVertices())
                {
                    valenceDictionary.Add(vertex, vertex.ComputeValence());
                }

                foreach (var polyEdge in brep.GetPolyEdges())
                {
                    // H shape has a cuspy edge with high valence on both ends, on each side of a short edge. This
                    // is true of both manifold and non-manifold cases.
                    if (polyEdge.IsManifold())
                    {
                        // make sure neither vertex is a lamina vertex, so that tests of high valence vertex
                        // adjacent to cuspy edge can be tested on all edges and vertices without checking
                        // for lamina cases.
                        var sv = polyEdge.StartVertex;
                        var ev = polyEdge.EndVertex;

                        if (!sv.IsLaminaVertex() && !ev.IsLaminaVertex())
                        {
                            // We also would like for the valence of the vertices on the edge to be
                            // valence 3, given that both interior faces are quads.
                            if (valenceDictionary[sv] == 3 && valenceDictionary[ev] == 3)
                            {
                                // look radially
                                var radialEdge = polyEdge.Radial;
                                var cwEdge = polyEdge.CWPolyEdge;
                                var ccwEdge = polyEdge.CCWPolyEdge;

                                var otherCWEdge = radialEdge.CWPolyEdge;
                                var otherCCWEdge = radialEdge.CCWPolyEdge;

                                // if all other interior valences are > 3, it qualifies as an h.
                                if (valenceDictionary[cwEdge.StartVertex] > 3)
                                {
                                    if (valenceDictionary[ccwEdge.EndVertex] > 3)
                                    {
                                        if (valenceDictionary[otherCWEdge.StartVertex] > 3)
                                        {
                                            if (valenceDictionary[otherCCWEdge.EndVertex] > 3)
                                            {
                                                // Setting this false forces another pass after the
                                                // break, since the mesh changed.
                                                resetIterParam = false;

                                                double closerCw;

                                                // The pair of outer corners that are closer together
                                                // decides which side is merged; the other side's
                                                // pair is kept apart.
                                                if (cwEdge.StartPoint.DistanceBetween(otherCWEdge.StartPoint) <
                                                    ccwEdge.EndPoint.DistanceBetween(otherCCWEdge.EndPoint))
                                                {
                                                    // Merge on the ccwEdge of the pair of quads, and squeeze at
                                                    // the otherCWEdge.
                                                    // Note that the squeeze can actually be performed on any edge,
                                                    // but this approach is best here, because it leaves only one
                                                    // edge longer. The remainder of the edges are equal in length.
                                                    bool mergeStatus1 = RemoveEdgeBetweenCoplanarFaces(ccwEdge, true, null);

                                                    bool mergeStatus2 = RemoveEdgeBetweenCoplanarFaces(otherCCWEdge, true, null);

                                                    {
                                                        // The squeezes run after the merges so that polyEdge
                                                        // and cwEdge still refer to edges that survived the
                                                        // merges.
                                                        SqueezeEdge(polyEdge, polyEdge.StartVertex);
                                                        SqueezeEdge(cwEdge, cwEdge.StartVertex);
                                                    }
                                                }
                                                else
                                                {

                                                    // Merge on the ccwEdge of the pair of quads, and squeeze at
                                                    // the otherCWEdge.
                                                    // Note that the squeeze can actually be performed on any edge,
                                                    // but this approach is best here, because it leaves only one
                                                    // edge longer. The remainder of the edges are equal in length.
                                                    bool mergeStatus1 = RemoveEdgeBetweenCoplanarFaces(cwEdge, true, null);

                                                    bool mergeStatus2 = RemoveEdgeBetweenCoplanarFaces(otherCWEdge, true, null);

                                                    {
                                                        SqueezeEdge(polyEdge, polyEdge.StartVertex);
                                                        SqueezeEdge(ccwEdge, ccwEdge.EndVertex);
                                                    }
                                                }

                                                // The two steps above could break or alter the sought result, but this can only
                                                // happen in rare circumstances.

                                                // break so that valence ranges are not stale.
                                                break;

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

        // <summary>
        // This function removes valence 2 vertices, which typically
        // occur when T-spline surfaces are nets are built.
        /// Note that if the vertex is non-manifold, and the attached edges
        /// is coincident, then any coincident face edge is deleted. Otherwise
        /// the vertex is just deleted with no change to the underlying ct-spline
        /// control surface.
        /// Non-general polygons are not supported.
        /// </summary>
        public void RemoveValence2VerticesAndDeleteDuplicateFaces()
        {
            IwPolyBrep brep = this;

            IwTArray<IwPolyEdge> otherEdge = IwPolyEdge.CreateArray();
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

            bool resetIterParam = false;
            // Passes repeat until no vertex is changed; vertices disposed during a pass are
            // skipped by the IsDisposed check.
            while (!resetIterParam)
            {
                resetIterParam = true;

                foreach (var vertex in brep.GetPolyVertices())
                {
                    if (vertex.IsDisposed)
                        continue;

                    // Boundary vertices are never removed, since their low valence is expected.
                    if (vertex.IsLaminaVertex())
                        continue;

                    int vertexValence = vertex.ComputeValence();

                    switch (vertexValence)
                    {
                    case 1:
                        {
                            // Get the single edge
                            IwTArray<IwPolyEdge> tEdge = new IwTArray<IwPolyEdge>();

                            // With valence 1 exactly one starting edge is expected, so tEdge[0] is
                            // that edge.
                            vertex.GetStartingPolyEdges(tEdge);

                            // delete wire edge, if it exists.
                            if (tEdge[0].IsWire())
                            {
                                // A dangling wire edge is deleted along with its now-isolated
                                // vertex; this does not request another pass.
                                DeleteWireEdge(tEdge[0]);
                                DeleteStandalonePolyVertex(vertex);
                            }
                            else
                            {
                                resetIterParam = false;
                                // A non-wire single edge is merged away, which changes the mesh,
                                // so another pass is requested.
                                var status = RemoveEdgeBetweenCoplanarFaces(tEdge[0], true, null);
                            }
                        }
                        break;

                    case 2:
                        // No other manifold = 4 or n-sided faces. This has to be qualified,
                        // however, because the other faces might have a manifold wire edge (hanging)
                        // or a valence 2 vertex on the outside part of the face.

                        // first need to check for instances where a wire edge is
                        // present. This will result in an extra wire edge loop when
                        // the valence 2 vertex is removed.
                        vertex.GetPolyEdges(polyEdges);
                        bool hasWireOnEdge = false;
                        foreach (var edge in polyEdges)
                        {
                            double gg;
                            // Any crease on an attached edge, or a crease or corner flag on the
                            // vertex itself, keeps the vertex so its sharpness data is preserved.
                            if (edge.IsSubDCrease(out gg))
                                hasWireOnEdge = true;
                        }
                        {
                            double gg;
                            if (vertex.IsSubDCorner(out gg) ||
                                vertex.IsSubDCrease(out gg))
                                hasWireOnEdge = true;
                        }
                        if (!hasWireOnEdge)
                        {
                            // Only a successful removal requests another pass; a false result
                            // leaves the vertex and does not loop again.
                            if (RemoveValence2Vertex(vertex))
                            {
                                resetIterParam = false;
                            }
                        }
                        break;
                    }
                }
            }
        }

        public bool RemoveValence2Vertex(IwPolyVertex vertex)
        {
            IwTArray<IwPolyFace> polyFaces = IwPolyFace.CreateArray();
            IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

            IwTArray<IwPolyEdge> tEdge = new IwTArray<IwPolyEdge>();
            // Exactly two starting edges are assumed for a valence-2 vertex; tEdge[1] would be out
            // of range otherwise.
            vertex.GetStartingPolyEdges(tEdge);
            // Get the two faces
            var poly1 = tEdge[0].PolyFace;
            var poly2 = tEdge[1].PolyFace;

            // A missing face on either side means a non-general polygon; the vertex is left alone
            // and false is returned.
            if (poly1 == null || poly2 == null)
            {
                // Answer questions about the viability of a non-general polygon
                // later.
                return false;
            }

            // if the vertices are pinch point vertices, add in the 
            // respective faces here to make sure an expansion of the
            // undesired faces is performed.

            // For example, we can imagine a configuration like this:
            // o---o---o---#
            // |   |0  | 0 # 
            // 0------ 0   #
            // |   |   |   #
            // 0---0---0###0
            // |   |   |  #0<-- A pinch point configuration!!! = valence 1 vertex
            // |   |   |   #0
            // 0---0---0---#

            if (tEdge[0].CCWPolyEdge.EndVertex == tEdge[1].CCWPolyEdge.EndVertex)
            {
                bool r1 = polyFaces.AddUnique(poly1);
                bool r2 = polyFaces.AddUnique(poly2);
            }

            // If any of the faces has fewer than four edges, then the vertex isn't
            // suitable for removal, because it would collapse at least on edge
            // within a face
            if (poly1.GetNumberOfPolyEdges() == 3 ||
               poly2.GetNumberOfPolyEdges() == 3)
            {
                bool removeStatus1 = RemoveEdgeBetweenCoplanarFaces(tEdge[0], true, null);

                bool removeStatus2 = RemoveEdgeBetweenCoplanarFaces(tEdge[1], true, null);
            }
            else if (poly1.GetNumberOfPolyEdges() == 4 &&
                     poly2.GetNumberOfPolyEdges() == 4)
            {
                // polyEdges is passed in empty; whatever DeleteTopologicalVertex places in it is
                // not read here.
                DeleteTopologicalVertex(vertex, polyEdges);
            }

            else
            {
                // Don't delete the other two edges related to this vertex. Need an
                // operation similar to delete face that doesn't delete edges at a
                // non-manifold vertex.
                DeleteTopologicalVertex(vertex, polyEdges);
            }

            // Duplicate faces are deleted last so the edge operations above still see them in
            // place.
            if (polyFaces.Size > 0)
                DeletePolyFaces(polyFaces);

            // True is returned even when the merges above fail, so the caller's loop will run
            // another pass.
            return true;
        }

        // <summary>
        // This function takes a set of cut lines formed inside a face,
        // sorted by the face each cut line intersects for each
        // of a number of faces, and merges the cut lines into the faces
        // to perform the subdivision.
        // </summary>
        public static IwStatus MergeCutLinesIntoFaces(
            Dictionary<IwPolyFace, IwTArray<IwVector3d>> facesCutLines, bool facesMayNotBePlanar,
            IwTArray<IwPolyFace> allCutFaces)
        {
            allCutFaces.ReSet();

            IwTArray<IwVector3d> startPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> endPoints = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> newCoincidentEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> newCutFaces = new IwTArray<IwPolyFace>();

            foreach (KeyValuePair<IwPolyFace, IwTArray<IwVector3d>> kvp in facesCutLines)
            {
                IwTArray<IwVector3d> value = kvp.Value;

                startPoints.ReSet();
                endPoints.ReSet();
                // Points are read as consecutive start/end pairs: six points give three segments;
                // an odd trailing point is ignored.
                for (int i = 1; i < value.Size; i += 2)
                {
                    startPoints.Add(value[i - 1]);
                    endPoints.Add(value[i]);
                }
                // The status of each face merge is discarded and Success is always returned.
                IwStatus rc = kvp.Key.MergeLineSegmentsIntoFace(
                                               startPoints, endPoints,
                                               newCoincidentEdges, newCutFaces,
                                               facesMayNotBePlanar);

                // newCutFaces is reused for every face; the appended faces accumulate in
                // allCutFaces, which was cleared on entry.
                allCutFaces.Append(newCutFaces);
            }

            return IwStatus.Success;
        }

        // Edge must not be a lamina edge. Wire edges are not supported.
        // Faces may be nonplanar.
        public static void DoubleEdgeSubdivide(HashSet<IwPolyEdge> edges, IwTArray<IwPolyFace> allCutFaces,
            bool allowAveraging = true)
        {
            // Faces are not assumed to be planar. Each cut-line has four points output,
            // sorted by face by the function called here.
            var faceCutLines = CreateDoubleEdgeFaceCuttingLines(edges, allowAveraging);

            // When merging faces, we need to create cut lines for every face adjacent to each edge.
            // (Other than for lamina edges, new points must be inserted in each of two faces.
            // This function takes the resulting face cut lines and merges them into the original
            // faces so that all faces will finally be subdivided.
            SubdivideWithCutLines(faceCutLines, allCutFaces);
        }

        // Edge pair subdivide is often members of a quad strip that is perpendicular to at least one
        // face containing the quad. In this case, an attempt to relocate control points may confound
        // the relative affect of control points on each cut line. For this reason, this version of the
        // edge subdivide function generates cut lines for all four faces, with one change. The two
        // cut lines on the faces NOT at the triple coincident vertaex are generated using the split
        // vertex location. This way it remains the relative contribution of the two new verteices
        // on the quad line free to be determined, independently from the attempt to relocate the
        // control points.
        public static void EdgePairSubdivide(IwPolyEdge quadEdge, IwPolyEdge prevQuadEdge,
                                      IwTArray<IwPolyFace> allCutFaces)
        {
            // The new corner points are placed 1.1 times further along the direction from the far
            // edge's midpoint to the split point, so they land just beyond the original edge.
            const double scalar = 1.1;

            // Make new split points on each edge.

            // Faces are not assumed to be planar. Each cut-line has four points output,
            // sorted by face by the function called here.

            // We will simply take all the points - no averaging here.

            Dictionary<IwPolyFace, IwTArray<IwVector3d>> faceCutLines = new Dictionary<IwPolyFace, IwTArray<IwVector3d>>();

            IwTArray<IwVector3d> points1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> points2 = new IwTArray<IwVector3d>();

            IwPolyFace f1 = quadEdge.PolyFace;
            IwPolyFace f2 = prevQuadEdge.PolyFace;

            // The split point sits at the middle of quadEdge; the cut lines meet at the average of
            // it and the three other edge midpoints.
            IwVector3d newPt = quadEdge.Evaluate(0.5);

            // For example, side lengths 4 and 6 give edgeLength 5 and parallelLength 2.5; with
            // scalar 1.1 newPtA lands 5.5 and newPtB 2.75 from midPoint along dir.
            double edgeLength = (quadEdge.CCWPolyEdge.Length() + quadEdge.CWPolyEdge.Length()) / 2.0;
            double parallelLength = edgeLength / 2.0;

            IwVector3d ccwPoint = quadEdge.CCWPolyEdge.Evaluate(0.5);
            IwVector3d cwPoint = quadEdge.CWPolyEdge.Evaluate(0.5);

            // Two steps ccw from quadEdge is the opposite side of the quad, so dir runs across the
            // quad from that side toward the split point.
            IwVector3d midPoint = quadEdge.CCWPolyEdge.CCWPolyEdge.Evaluate(0.5);
            IwVector3d dir = newPt - midPoint;
            dir.Unitize();

            // points are just being added in groups of pairs
            IwVector3d point1 = quadEdge.CWPolyEdge.StartPoint;

            // All three segments share point2, so the face is cut into pieces meeting at this
            // centre point.
            IwVector3d point2 = (newPt + ccwPoint + cwPoint + midPoint) / 4.0;
            points1.Add(point1);
            points1.Add(point2);

            // duplicate directly opposite to make sure a nice 90 degree split is achieved here.
            points1.Add(point2);
            points1.Add(ccwPoint);

            points1.Add(point2);
            points1.Add(newPt);

            faceCutLines.Add(f1, points1);

            // Both points are computed from this face's values now, because edgeLength, midPoint
            // and dir are overwritten for the second face below.
            IwVector3d newPtB = midPoint + scalar * parallelLength * dir;
            IwVector3d newPtA = midPoint + scalar * edgeLength * dir;

            // Now do the other face in the first pair of multi-faces at the
            // triple-coincident vertices.
            IwVector3d newPt2 = prevQuadEdge.Evaluate(0.5);

            // The second face repeats the layout mirrored: it starts from the ccw edge's end point
            // and cuts toward the cw midpoint.
            edgeLength = (prevQuadEdge.CCWPolyEdge.Length() + prevQuadEdge.CWPolyEdge.Length()) / 2.0;
            parallelLength = edgeLength / 2.0;

            ccwPoint = prevQuadEdge.CCWPolyEdge.Evaluate(0.5);
            cwPoint = prevQuadEdge.CWPolyEdge.Evaluate(0.5);

            midPoint = prevQuadEdge.CCWPolyEdge.CCWPolyEdge.Evaluate(0.5);

            point1 = prevQuadEdge.CCWPolyEdge.EndPoint;
            dir = newPt2 - midPoint;
            dir.Unitize();

            point2 = (newPt2 + ccwPoint + cwPoint + midPoint) / 4.0;
            points2.Add(point1);
            points2.Add(point2);

            // duplicate directly opposite to make sure a nice 90 degree split is achieved here.
            points2.Add(point2);
            points2.Add(cwPoint);

            points2.Add(point2);
            points2.Add(newPt2);

            faceCutLines.Add(f2, points2);

            IwVector3d newPtD = midPoint + scalar * parallelLength * dir;
            IwVector3d newPtC = midPoint + scalar * edgeLength * dir;

            // Merge sorts out the pairs in each vertex array.

            SubdivideWithCutLines(faceCutLines, allCutFaces);

            // These vertices are reached through the edges after the faces were cut, so they
            // depend on how the merge relinks quadEdge and prevQuadEdge.
            quadEdge.EndVertex.Point = newPtA;
            quadEdge.CCWPolyEdge.EndVertex.Point = newPtB;
            prevQuadEdge.EndVertex.Point = newPtC;
            prevQuadEdge.CCWPolyEdge.EndVertex.Point = newPtD;
        }

        /// <summary>
        /// Merges a set of face cutting lines created by a function like double/single edge
        /// subdivide to merge the resulting cut faces into an input brep.
        /// </summary>
        /// <param name="faceCutLines"></param>
        /// <param name="allCutFaces"></param>
        public static void SubdivideWithCutLines(Dictionary<IwPolyFace, IwTArray<IwVector3d>> faceCutLines, IwTArray<IwPolyFace> allCutFaces)
        {
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            HashSet<IwPolyVertex> verticesImpacted = new HashSet<IwPolyVertex>();

            // When merging faces, we need to create cut lines for every face adjacent to each edge.
            // (Other than for lamina edges, new points must be inserted in each of two faces.
            // This function takes the resulting face cut lines and merges them into the original
            // faces so that all faces will finally be subdivided.
            foreach (KeyValuePair<IwPolyFace, IwTArray<IwVector3d>> kvp in faceCutLines)
            {
                // capture modified vertex locations for quick push/pull smoothing
                kvp.Key.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                    verticesImpacted.Add(edge.StartVertex);
            }

            IwTArray<IwPolyFace> cutFaces = new IwTArray<IwPolyFace>();

            // Cut lines are passed as possibly nonplanar, and the merge status is not checked.
            IwStatus rc = MergeCutLinesIntoFaces(faceCutLines, true, allCutFaces);

            // The point arrays are disposed and the dictionary cleared, so the caller's dictionary
            // is empty and its arrays unusable after this call.
            foreach (KeyValuePair<IwPolyFace, IwTArray<IwVector3d>> kvp in faceCutLines)
                kvp.Value.Dispose();

            faceCutLines.Clear();
        }

        #endregion Public methods

        #region Public data members

        #region Read/write accessible Data Members

        #endregion Read/write accessible Data Members

        #region Read-only accessible Data Members

        #endregion Read-only accessible Data Members

        #endregion Public data members
    }
}
