/*
 * Merges and connects polygon faces during quad tessellation of a hard surface by finding pairs of
 * nearby edges that share no vertex and joining their start vertices. collapseAllFacesAroundVertex
 * and CollapseSmallOuterEdge search for candidate edges using segment-to-segment closest points.
 * Each picks the closest connectable pair through getClosestEdgeSides and hands it to
 * CombineVerticesAndSeam, which connects the starts via ConnectEdgeStarts and then runs
 * IsSmallClosedLoop on the affected faces. mergeArrayOfFaces and combineFacesAtJunctions drive
 * these steps over face lists and replace each list's contents with the faces that remain, while
 * combineInnerLoopsWithOuterLoop uses the same pairing to join hole loops to a face's outer loop.
 * ReCenterPOI and IsEdgeInValidPosition test vertex positions against the mesh, and the Draw
 * helpers render the brep with nearby mesh for inspection.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;



using System.Diagnostics.CodeAnalysis;


using System.Linq;





namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
    {

        /// <summary>
        /// Runs combineVertexToClosestFreeJunction on every face of Junction that is not a
        /// processed quad and reports whether any call changed something. Junction is then emptied
        /// and refilled with the faces gathered along the way, so faces skipped as processed quads
        /// are no longer in the list afterwards.
        /// </summary>
        private bool combineFacesAtJunctions(IwTArray<IwPolyFace> Junction, bool preferTangentJunction, bool doT, bool onlyNonOrthogonalJunctions = false)
        {

            bool changed = false;
            int i;

            // One list is created here and handed to every call in the loop; its contents are
            // appended to allRemainingFaces after each face.
            IwTArray<IwPolyFace> newRemainingFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> allRemainingFaces = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace face in Junction)
            {
                if (IsFaceProcessedQuad(face))
                    continue;


                bool s = combineVertexToClosestFreeJunction(face, newRemainingFaces, preferTangentJunction, doT, onlyNonOrthogonalJunctions);
                changed |= s;

                i = allRemainingFaces.Append(newRemainingFaces);

            }
            // The collected faces pass through ConvertFaceList before they replace Junction's
            // contents.
            ConvertFaceList(allRemainingFaces);
            // Junction is cleared only after the foreach ends, so the enumeration above never sees
            // the list change.
            Junction.ReSet();

            int ret = Junction.Append(allRemainingFaces);

            return changed;

        }

        /// <summary>
        /// Chooses, from edge1 and edge2 together with their CW and CCW neighbours (three edges
        /// each, nine pairs), the pair whose start vertices are closest and connectable by
        /// CanConnectVertices. When no pair qualifies it outputs null edges and the starting
        /// sentinel distance, so callers must check both edges for null before using them.
        /// </summary>
        private void getClosestEdgeSides(IwPolyEdge edge1, IwPolyEdge edge2, out IwPolyEdge retStartEdge, out IwPolyEdge retEndEdge, out double retMinEndpointDistance)
        {
            retStartEdge = null;
            retEndEdge = null;

            // A large starting value that any real distance beats; it is returned unchanged when
            // no pair is accepted.
            double minEdgeSum = 1.7976931348623158e+307;


            IwTArray<IwPolyEdge> calcEdges1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> calcEdges2 = new IwTArray<IwPolyEdge>();

            calcEdges1.Add(edge1.CWPolyEdge);
            calcEdges1.Add(edge1);
            calcEdges1.Add(edge1.CCWPolyEdge);

            calcEdges2.Add(edge2.CWPolyEdge);
            calcEdges2.Add(edge2);
            calcEdges2.Add(edge2.CCWPolyEdge);



            foreach (IwPolyEdge ce1 in calcEdges1)
            {
                foreach (IwPolyEdge ce2 in calcEdges2)
                {
                    // Rejects pairs where ce1 is ce2 itself or lies within two steps of ce2 in
                    // either direction around its loop, so the same edge or a near neighbour on
                    // one loop is never paired.
                    if (ce1 != ce2)
                    {
                        if (ce1 != ce2.CCWPolyEdge)
                        {
                            if (ce1 != ce2.CWPolyEdge)
                            {
                                if (ce1 != ce2.CCWPolyEdge.CCWPolyEdge)
                                {
                                    if (ce1 != ce2.CWPolyEdge.CWPolyEdge)
                                    {
                                        // Pairs whose crossing endpoints have ages summing to zero
                                        // are skipped, checked in both directions.
                                        if (ce1.StartVertex.GetAge() + ce2.EndVertex.GetAge() != 0)
                                        {
                                            if (ce1.EndVertex.GetAge() + ce2.StartVertex.GetAge() != 0)
                                            {
                                                // Lamina edges shorter than Minimum3DEdgeLength are
                                                // not used as connection sides.
                                                if (ce1.Length() < Minimum3DEdgeLength && ce1.IsLamina())
                                                {
                                                    continue;
                                                }

                                                if (ce2.Length() < Minimum3DEdgeLength && ce2.IsLamina())
                                                {
                                                    continue;
                                                }


                                                // Only the start vertices are tested and measured;
                                                // the orientation output is discarded here and
                                                // recomputed by combine_Edges_and_faces_twoTree.
                                                bool foundJunction = CanConnectVertices(true, ce1.StartVertex, ce2.StartVertex, out int _);
                                                if (foundJunction)
                                                {
                                                    double endpointDistance = this.GetPoint(ce1.StartVertex).DistanceBetween(this.GetPoint(ce2.StartVertex));


                                                    if (endpointDistance < minEdgeSum)
                                                    {
                                                        // A pair that already shares its start vertex would
                                                        // connect a vertex to itself, so it is not recorded
                                                        // even at distance zero.
                                                        if (ce1.StartVertex != ce2.StartVertex)
                                                        {
                                                            minEdgeSum = endpointDistance;
                                                            retStartEdge = ce1;
                                                            retEndEdge = ce2;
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
                }
            }

            retMinEndpointDistance = minEdgeSum;

        }


        /// <summary>
        /// Returns the vertex's stored 3D position, so every distance in this file is measured in
        /// model space.
        /// </summary>
        public override IwVector3d GetPoint(IwPolyVertex vertex)
        {
            return vertex.Point;
        }

        /// <summary>
        /// Connects the start vertices of edge1 and edge2 through ConnectEdgeStarts, using the
        /// orientation that CanConnectVertices reports. The boolean result of that check is not
        /// tested here. The callers in this file pass edges chosen by getClosestEdgeSides, which
        /// already required the check to succeed for the same two start vertices. Any faces
        /// produced are written into newRemainingFaces by ConnectEdgeStarts.
        /// </summary>
        private void combine_Edges_and_faces_twoTree(IwPolyEdge edge1, IwPolyEdge edge2, IwTArray<IwPolyFace> newRemainingFaces)
        {
            IwPolyVertex p1 = edge1.StartVertex;
            IwPolyVertex p2 = edge2.StartVertex;

            bool foundJunction = CanConnectVertices(true, p1, p2, out int newStartEdgeOrientation);

            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();

            this.ConnectEdgeStarts(newStartEdgeOrientation, edge1, edge2, newRemainingFaces, newEdges);

        }

        /// <summary>
        /// For a face with holes, joins each inner loop whose bounding box lies inside the outer
        /// loop's box to that outer loop by connecting the closest pair of edge starts. Returns
        /// false only when the face has fewer than two loops; otherwise it returns true whether or
        /// not any connection was made.
        /// </summary>
        private bool combineInnerLoopsWithOuterLoop(IwPavingRow row, IwPolyFace poly)
        {


            IwTArray<IwPolyLoop> iwPolyLoops = new IwTArray<IwPolyLoop>();
            IwTArray<IwPolyEdge> PolyEdges = new IwTArray<IwPolyEdge>();


            poly.GetPolyLoops(iwPolyLoops);

            if (iwPolyLoops.Size < 2)
            {
                return false;
            }



            //rotate array so that the positive orientation loop is first



            for (int li = 0; li < iwPolyLoops.Size; li++)
            {
                if (iwPolyLoops[li].Orientation == IwOrientationType.SameOrientation)
                {
                    // Putting the first SameOrientation loop at index 0 makes the exterior box and
                    // edge list get set before any inner loop is tested against them.
                    iwPolyLoops.RotateArray(li);
                    break;
                }
            }


            IwExtent3d tempext = new IwExtent3d();
            IwTArray<IwPolyEdge> tempExteriorLoop = null;


            foreach (IwPolyLoop polyLoop in iwPolyLoops)
            {
                polyLoop.GetPolyEdges(PolyEdges);




                // A loop's box is the union of each edge's bounding box, starting from an
                // initialised empty extent.
                IwExtent3d loop_extent = new IwExtent3d();
                loop_extent.Init();
                foreach (IwPolyEdge edge in PolyEdges)
                {

                    IwExtent3d edgeExtent = new IwExtent3d();
                    edgeExtent.Init();

                    edge.CalculateBoundingBox(ref edgeExtent);

                    loop_extent.Union(edgeExtent, ref loop_extent);

                }


                if (polyLoop.Orientation == IwOrientationType.SameOrientation)
                {
                    tempext = loop_extent;
                    // The copy is needed because PolyEdges is refilled for each later loop; it
                    // keeps the exterior edges available for comparison with every inner loop.
                    tempExteriorLoop = new IwTArray<IwPolyEdge>(PolyEdges);
                    continue;
                }

                // Inner loops whose box extends outside the exterior box are left unjoined.
                if (loop_extent.IsContainedBy(tempext))
                {

                    double minEdgeDist = 1.7976931348623158e+307;

                    IwPolyEdge edgeExterior = null;
                    IwPolyEdge edgeInterior = null;

                    foreach (IwPolyEdge tExteriorEdge in tempExteriorLoop)
                    {
                        foreach (IwPolyEdge edgeInteriorItor in PolyEdges)
                        {



                            IwVector3d p1 = this.GetPoint(tExteriorEdge.StartVertex);
                            IwVector3d p2 = this.GetPoint(edgeInteriorItor.EndVertex);

                            // Squared distances keep the same order as distances (3 and 4 compare
                            // as 9 and 16), so no square root is needed for the minimum search.
                            double distsq = p1.DistanceBetweenSquared(p2);



                            if (distsq < minEdgeDist)
                            {

                                // The interior loop's edge is stored in edgeExterior and the
                                // exterior edge in edgeInterior, and they are passed to
                                // getClosestEdgeSides in that order.
                                edgeExterior = edgeInteriorItor;
                                edgeInterior = tExteriorEdge;

                                minEdgeDist = distsq;

                            }

                        }
                    }



                    IwTArray<IwPolyFace> newJunctionFaces = new IwTArray<IwPolyFace>();



                    double minimumEndPointDistance;
                    IwPolyEdge startEdge;
                    IwPolyEdge endEdge;


                    // getClosestEdgeSides widens the search to the neighbours of both edges and
                    // keeps only start pairs that can be connected.
                    getClosestEdgeSides(edgeExterior, edgeInterior, out startEdge, out endEdge, out minimumEndPointDistance);

                    if (startEdge == null || endEdge == null)
                    {
                        continue;
                    }


                    this.combine_Edges_and_faces_twoTree(startEdge, endEdge, newJunctionFaces);


                    // Both sides of the new connection are checked for small closed loops; the
                    // results are not used.
                    bool changedOne = this.IsSmallClosedLoop(startEdge);
                    bool changedTwo = this.IsSmallClosedLoop(endEdge);


                }
            }

            return true;

        }

        /// <summary>
        /// Returns every face of PolyBrep that has more than five edges. Faces with three, four or
        /// five edges are left out, so a six-edge face is kept and a five-edge face is not.
        /// </summary>
        private IwTArray<IwPolyFace> GetPolyFaces_Ignore_Quads()
        {


            IwTArray<IwPolyFace> allFaces = PolyBrep.GetPolyFaces();

            IwTArray<IwPolyFace> newRemainingFaces = new IwTArray<IwPolyFace>();

            foreach (IwPolyFace loop in allFaces)
            {
                if (loop.GetNumberOfPolyEdges() <= 5)
                {
                    continue;
                }

                newRemainingFaces.Add(loop);

            }
            return newRemainingFaces;
        }

        /// <summary>
        /// Searches all faces not in quadAgeMap for an edge that passes close to edgeToCollapse,
        /// then connects the closest connectable start vertices of the two edges through
        /// CombineVerticesAndSeam. Returns false when no candidate is found. It also returns false
        /// when TryToMakeFace succeeds and the chosen starts lie within three edges of each other
        /// along the loop.
        /// </summary>
        private bool CollapseSmallOuterEdge(IwPolyEdge edgeToCollapse)
        {
            int trackCount;
            IwDebugCounter tempdbg = new IwDebugCounter("Here10.", out trackCount);


            // When the debug counter reports zero, the current state is redrawn before the search.
            if (trackCount == 0)
            {
                Gfx.Erase();


                this.Draw();

                Gfx.Show(false);
            }


            IwTArray<IwPolyFace> faces = PolyBrep.GetPolyFaces();


            IwPolyEdge mainEdge = edgeToCollapse;

            IwPolyEdge mainCCW = mainEdge.CCWPolyEdge;
            IwPolyEdge mainCW = mainEdge.CWPolyEdge;


            IwPolyEdge minEdge = null;
            IwPolyEdge minEdgeCCW = null;

            double minSum = 1.7976931348623158e+307;

            foreach (IwPolyFace poly in faces)
            {
                if (quadAgeMap.ContainsKey(poly))
                {
                    continue;
                }


                foreach (IwPolyEdge nonCollapseCandidateEdge in poly.GetPolyEdges())
                {

                    bool txError = false;


                    // The edge itself and its direct neighbours are never candidates.
                    if (nonCollapseCandidateEdge == mainCCW)
                    {
                        continue;
                    }
                    if (nonCollapseCandidateEdge == mainCW)
                    {
                        continue;
                    }

                    if (nonCollapseCandidateEdge == mainEdge)
                    {
                        continue;
                    }

                    double[] cparm1 = new double[4];
                    double[] cparm2 = new double[4];
                    double[] mindist = new double[4];


                    int numClosestPts = 0;


                    // Fills up to numClosestPts closest-point pairs between the two segments, with
                    // parameters in cparm1 and cparm2 and distances in mindist.
                    IwGeometryUtilities.SegmentSegmentClosestPoint(mainEdge.StartPoint, mainEdge.EndPoint,
                                  nonCollapseCandidateEdge.StartPoint, nonCollapseCandidateEdge.EndPoint, edgeToCollapse.Tolerance, out numClosestPts, cparm1, cparm2, mindist);



                    bool hasIntersection = false;

                    if (numClosestPts > 0)
                    {
                        for (int i = 0; i < numClosestPts; i++)
                        {
                            double u = cparm1[i];
                            double w = cparm2[i];


                            bool uisbetween = false;
                            bool wisbetween = false;

                            // A parameter counts as interior only when it is more than 1e-12 from
                            // both segment ends, so a closest point lying at an endpoint is not
                            // interior.
                            if (u > 1e-12 && u < 0.999999999999)
                            {
                                uisbetween = true;
                            }

                            if (w > 1e-12 && w < 0.999999999999)
                            {
                                wisbetween = true;
                            }



                            double dist = mindist[i];


                            // A pair is close when its distance is under both a third of
                            // Maximum3DEdgeLength and a third of the longer edge. Example: with
                            // Maximum3DEdgeLength 3 and edges of length 0.6 and 0.9, the limits
                            // are 1 and 0.3, so a distance of 0.2 qualifies.
                            if (dist < Maximum3DEdgeLength / 3.0)
                            {


                                double el1 = mainEdge.Length();
                                double el2 = nonCollapseCandidateEdge.Length();
                                double eldiv3 = Math.Max(el1 / 3.0, el2 / 3.0);

                                if (dist < eldiv3)
                                {
                                    hasIntersection = true;
                                    if (uisbetween && wisbetween)
                                    {
                                        txError = true;
                                    }
                                }
                            }


                            // When the edge-length limit fails, a pair with both parameters
                            // interior still counts if it is under a third of Maximum3DEdgeLength.
                            // With the numbers above, a distance of 0.5 fails the 0.3 limit but is
                            // under 1, so it is flagged here if both closest points lie inside
                            // their segments.
                            if (!hasIntersection)
                                if (uisbetween && wisbetween)
                                {

                                    IwVector3d p1 = mainEdge.Evaluate(cparm1[i]);
                                    IwVector3d p2 = nonCollapseCandidateEdge.Evaluate(cparm2[i]);

                                    bool is3D;
                                    // The mesh points c1 and c2 are not used by the test that
                                    // follows.
                                    this.Mesh.ClosestPoint(p1, 0.000000000001, out is3D, out IwVector3d c1);
                                    this.Mesh.ClosestPoint(p2, 0.000000000001, out is3D, out IwVector3d c2);


                                    if (dist < Maximum3DEdgeLength / 3.0)
                                    {

                                        hasIntersection = true;
                                        if (uisbetween && wisbetween)
                                        {
                                            txError = true;
                                        }
                                    }
                                }

                        }
                    }

                    if (hasIntersection)
                    {

                        // Candidates that share any vertex with mainEdge are not considered.
                        if ((mainEdge.StartVertex != nonCollapseCandidateEdge.StartVertex))
                        {
                            if ((mainEdge.StartVertex != nonCollapseCandidateEdge.EndVertex))
                            {
                                if ((mainEdge.EndVertex != nonCollapseCandidateEdge.StartVertex))
                                {
                                    if ((mainEdge.EndVertex != nonCollapseCandidateEdge.EndVertex))
                                    {
                                        this.getClosestEdgeSides(mainEdge, nonCollapseCandidateEdge, out var orient1, out var orient2, out double sum);

                                        if (orient1 != null && orient2 != null)
                                        {
                                            if ((orient1.StartVertex != orient2.StartVertex))
                                            {
                                                if ((orient1.StartVertex != orient2.EndVertex))
                                                {
                                                    if ((orient1.EndVertex != orient2.StartVertex))
                                                    {
                                                        if (orient1.EndVertex != orient2.EndVertex)
                                                        {


                                                            // Pairs whose closest points lie inside both
                                                            // segments keep their distance, while the rest are
                                                            // weighted by 100. So an interior pair at 0.5 beats
                                                            // an endpoint-only pair at 0.01, which scales to
                                                            // 1.0.
                                                            double scale = 100.0;
                                                            if (txError)
                                                            {
                                                                scale = 1.0;
                                                            }

                                                            sum *= scale;

                                                            if (sum < minSum)
                                                            {
                                                                minSum = sum;
                                                                minEdge = orient1;
                                                                minEdgeCCW = orient2;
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
                    }
                }
            }

            // No face had an edge close enough to mainEdge.
            if (minEdge == null)
            {
                return false;
            }

            // Wire edges reaching this point are reported through IwAssert.
            if (minEdge.IsWire() || minEdgeCCW.IsWire())
            {
                IwAssert.Fails();
            }



            // This list receives faces produced by the connection but is not returned to callers.
            IwTArray<IwPolyFace> newRemainingFaces = new IwTArray<IwPolyFace>();


            IwPolyEdge startEdge;
            IwPolyEdge endEdge;

            // If a face can be made between the two starts, the walk below rejects the pair when
            // either start is reached within three CCW steps from the other edge.
            if (this.TryToMakeFace(minEdge.StartVertex, minEdgeCCW.StartVertex, out startEdge, out endEdge))
            {


                IwPolyEdge e1 = minEdge;
                IwPolyEdge e2 = minEdgeCCW;

                // Each iteration checks the end vertex of the current edge before advancing, so
                // the ends of three consecutive edges are examined on each side.
                for (int i = 0; i < 3; i++)
                {

                    if (e1.EndVertex == minEdgeCCW.StartVertex)
                    {
                        return false;
                    }

                    if (e2.EndVertex == minEdge.StartVertex)
                    {
                        return false;
                    }

                    e1 = e1.CCWPolyEdge;
                    e2 = e2.CCWPolyEdge;
                }


            }




            // Reached either when TryToMakeFace fails or when the starts are more than three edges
            // apart.
            return this.CombineVerticesAndSeam(minEdge, minEdgeCCW, newRemainingFaces);


        }

        /// <summary>
        /// Looks for an edge of poly that passes close to another edge, either in a face with more
        /// than five edges or earlier in poly itself. It connects the closest connectable start
        /// vertices through CombineVerticesAndSeam and returns false when no pair is found.
        /// newRemainingFaces is cleared first, so on return it holds only faces from this call's
        /// connection.
        /// </summary>
        private bool collapseAllFacesAroundVertex(IwPavingRow row, IwPolyFace poly, IwTArray<IwPolyFace> newRemainingFaces)
        {
            int trackCount;
            IwDebugCounter tempdbg = new IwDebugCounter("Here1.", out trackCount);


            if (trackCount == 0)
            {
                Gfx.Erase();


                this.Draw();

                Gfx.Show(false);
            }



            // Cleared here because mergeArrayOfFaces reuses the same list across calls and appends
            // its contents after every success.
            newRemainingFaces.ReSet();

            IwTArray<IwPolyEdge> PolyEdges = new IwTArray<IwPolyEdge>();

            IwTArray<IwPolyEdge> calcLocalEdges = new IwTArray<IwPolyEdge>(200);

            poly.GetPolyEdges(PolyEdges);



            IwPolyEdge minCloseEdge = null;
            IwPolyEdge primaryFreeEdge = null;
            double minEdgeSum = 1.7976931348623158e+307;



            IwExtent3d ext = new IwExtent3d();

            poly.CalculateBoundingBox(ref ext);

            // The tree bounds come from poly's bounding box, grown slightly.
            ext.ExpandRelative(0.01);


            bool changed = false;
            IwTree<IwPolyEdge> spatialEdgeTree = null;

            do
            {
                changed = false;


                // Disposes any previous tree before building a new one; the final tree is disposed
                // after the loop.
                spatialEdgeTree?.Dispose();
                spatialEdgeTree = new IwTree<IwPolyEdge>(ext);

                spatialEdgeTree.MaxElementsPerNode = 10;

                // Faces with five or fewer edges never enter the tree, so their edges are never
                // candidates.
                foreach (IwPolyFace qtface in this.GetPolyFaces_Ignore_Quads())
                {

                    if (qtface == poly)
                    {
                        continue;
                    }


                    qtface.GetPolyEdges(calcLocalEdges);



                    foreach (IwPolyEdge edge in calcLocalEdges)
                    {
                        IwExtent3d ext2 = new IwExtent3d(edge.StartPoint);
                        ext2.AddPoint3d(edge.EndPoint);

                        // Tree entries are grown so that edges near a query box, not only
                        // overlapping it, can be returned.
                        ext2.ExpandRelative(0.2);

                        spatialEdgeTree.AddToSpatialTree(ext2, edge);
                    }


                }




                for (int i = 0; i < PolyEdges.Size - 1 && !changed; i++)
                {

                    IwPolyEdge edgeInQuestion = PolyEdges[i];

                    IwExtent3d ext3 = new IwExtent3d(edgeInQuestion.StartPoint);
                    ext3.AddPoint3d(edgeInQuestion.EndPoint);


                    // The query uses the edge's own unexpanded box, and the edge is added to the
                    // tree only after querying. Later edges of poly can therefore find earlier
                    // ones, but an edge never finds itself through the tree.
                    spatialEdgeTree.GetObjectsInBox(ext3, calcLocalEdges);


                    ext3.ExpandRelative(0.2);

                    spatialEdgeTree.AddToSpatialTree(ext3, edgeInQuestion);





                    IwPolyEdge lEdge = edgeInQuestion.CCWPolyEdge;
                    IwPolyEdge rEdge = edgeInQuestion.CWPolyEdge;

                    IwPolyEdge lEdgeOut = lEdge.CCWPolyEdge;
                    IwPolyEdge rEdgeOut = rEdge.CWPolyEdge;


                    for (int j = 0; j < calcLocalEdges.Size; j++)
                    {


                        bool isTangentlyAdjacent = false;


                        IwPolyEdge test_edge = calcLocalEdges[j];



                        // Excludes the edge and the two edges on each side of it in its loop.
                        if (test_edge == lEdgeOut || test_edge == rEdgeOut || test_edge == lEdge || test_edge == rEdge || test_edge == edgeInQuestion)
                        {
                            continue;
                        }



                        IwExtent3d tempExt4 = new IwExtent3d(test_edge.StartPoint);
                        tempExt4.AddPoint3d(test_edge.EndPoint);
                        tempExt4.ExpandRelative(0.2);



                        // A cheap box test runs before the segment closest-point computation; both
                        // boxes are grown by the same factor.
                        if (tempExt4.AreDisjoint(ext3))
                        {
                            continue;
                        }


                        double[] cparm1 = new double[4];
                        double[] cparm2 = new double[4];
                        double[] dist = new double[4];


                        int numClosestPts = 0;

                        IwGeometryUtilities.SegmentSegmentClosestPoint(edgeInQuestion.StartPoint, edgeInQuestion.EndPoint, test_edge.StartPoint, test_edge.EndPoint, edgeInQuestion.Tolerance, out numClosestPts,
                            cparm1, cparm2, dist);

                        bool doRemoveSizable = false;

                        if (numClosestPts > 0)
                        {

                            for (int closestPair = 0; closestPair < numClosestPts; closestPair++)
                            {
                                double u = cparm1[closestPair];
                                double w = cparm2[closestPair];


                                bool uisbetween = false;
                                bool wisbetween = false;

                                if (u > 1e-12 && u < 0.999999999999)
                                {
                                    uisbetween = true;
                                }

                                if (w > 1e-12 && w < 0.999999999999)
                                {
                                    wisbetween = true;
                                }



                                double distval = dist[closestPair];



                                // This is the same two-limit closeness test as in
                                // CollapseSmallOuterEdge, but with a fifth of Maximum3DEdgeLength.
                                // Example: with Maximum3DEdgeLength 5 and edges of 1.5 and 0.6,
                                // the limits are 1 and 0.5, so a distance of 0.4 qualifies.
                                if (distval < Maximum3DEdgeLength / 5.0)
                                {



                                    double el1 = edgeInQuestion.Length();
                                    double el2 = test_edge.Length();

                                    double eldiv3 = Math.Max(el1 / 3.0, el2 / 3.0);




                                    if (distval < eldiv3)
                                    {
                                        isTangentlyAdjacent = true;

                                        if (uisbetween && wisbetween)
                                        {
                                            doRemoveSizable = true;
                                        }
                                    }



                                }




                                // Interior pairs under a fifth of Maximum3DEdgeLength qualify even
                                // when over the edge-length limit. With the numbers above, a
                                // distance of 0.8 qualifies only when both closest points are
                                // interior.
                                if (!isTangentlyAdjacent)
                                    if (uisbetween && wisbetween)
                                    {

                                        IwVector3d p1 = edgeInQuestion.Evaluate(cparm1[closestPair]);
                                        IwVector3d p2 = test_edge.Evaluate(cparm2[closestPair]);



                                        bool is3D;
                                        this.Mesh.ClosestPoint(p1, 0.000000000001, out is3D, out IwVector3d c1);
                                        this.Mesh.ClosestPoint(p2, 0.000000000001, out is3D, out IwVector3d c2);





                                        if (distval < Maximum3DEdgeLength / 5.0)
                                        {

                                            isTangentlyAdjacent = true;

                                            if (uisbetween && wisbetween)
                                            {
                                                doRemoveSizable = true;
                                            }

                                        }

                                    }



                            }


                        }

                        if (isTangentlyAdjacent)
                        {



                            if ((edgeInQuestion.StartVertex != test_edge.StartVertex))
                            {
                                if ((edgeInQuestion.StartVertex != test_edge.EndVertex))
                                {
                                    if ((edgeInQuestion.EndVertex != test_edge.StartVertex))
                                    {
                                        if ((edgeInQuestion.EndVertex != test_edge.EndVertex))
                                        {

                                            this.getClosestEdgeSides(edgeInQuestion, test_edge, out IwPolyEdge eendge1, out IwPolyEdge eendge2, out double sumzz);


                                            if (eendge1 != null && eendge2 != null)
                                            {
                                                if ((eendge1.StartVertex != eendge2.StartVertex))
                                                {
                                                    if ((eendge1.StartVertex != eendge2.EndVertex))
                                                    {
                                                        if ((eendge1.EndVertex != eendge2.StartVertex))
                                                        {
                                                            if (eendge1.EndVertex != eendge2.EndVertex)
                                                            {


                                                                // Non-interior pairs are weighted by 100 so that
                                                                // pairs whose closest points lie inside both
                                                                // segments are preferred.
                                                                if (!doRemoveSizable)
                                                                {
                                                                    sumzz *= 100;
                                                                }


                                                                if (sumzz < minEdgeSum)
                                                                {
                                                                    minEdgeSum = sumzz;

                                                                    minCloseEdge = eendge1;
                                                                    primaryFreeEdge = eendge2;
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
                        }
                    }
                }

            }
            while (changed);

            // Disposed once after the loop, since only the last tree is still held.
            spatialEdgeTree.Dispose();




            if (minCloseEdge == null)
            {
                return false;
            }

            // Wire edges reaching this point are reported through IwAssert.
            if (minCloseEdge.IsWire() || primaryFreeEdge.IsWire())
            {
                IwAssert.Fails();
            }

            bool doContinue = this.CombineVerticesAndSeam(minCloseEdge, primaryFreeEdge, newRemainingFaces);
            return doContinue;
        }

        /// <summary>
        /// Connects the start vertices of e1 and e2, then checks each edge's face for a small
        /// closed loop unless the face is missing or a processed quad. The check runs twice per
        /// edge, the second time only for manifold edges. PolyFace is re-read each time because
        /// earlier steps may change which face an edge belongs to. Returns true if either
        /// first-pass check reported a change.
        /// </summary>
        public bool CombineVerticesAndSeam(IwPolyEdge e1, IwPolyEdge e2, IwTArray<IwPolyFace> facesRemaining)
        {
            this.combine_Edges_and_faces_twoTree(e1, e2, facesRemaining);

            bool changedOne = false;
            bool changedTwo = false;

            if (e1.PolyFace != null)
            {
                if (!IsFaceProcessedQuad(e1.PolyFace))
                {
                    changedOne = this.IsSmallClosedLoop(e1);
                }
            }

            if (e2.PolyFace != null)
            {
                if (!IsFaceProcessedQuad(e2.PolyFace))
                {
                    changedTwo = this.IsSmallClosedLoop(e2);
                }
            }

            // Results of this second pass are discarded; only the first pass decides the return
            // value.
            if (e1.PolyFace != null)
            {
                if (!IsFaceProcessedQuad(e1.PolyFace))
                {
                    if (e1.IsManifold())
                    {
                        bool smallOne = this.IsSmallClosedLoop(e1);
                    }
                }
            }

            if (e2.PolyFace != null)
            {
                if (!IsFaceProcessedQuad(e2.PolyFace))
                {
                    if (e2.IsManifold())
                    {
                        bool smallTwo = this.IsSmallClosedLoop(e2);
                    }
                }
            }

            // A non-short-circuit OR; both values are already computed.
            return changedOne | changedTwo;
        }

        /// <summary>
        /// Processes arrayOfFaces as a stack, taking faces from its end. A face whose
        /// collapseAllFacesAroundVertex call succeeds is dropped, and the faces that call produced
        /// are pushed for processing; a face that fails is kept. At the end the array holds only
        /// the kept faces, and the loop ends only once no pending face remains.
        /// </summary>
        private bool mergeArrayOfFaces(IwPavingRow row, IwTArray<IwPolyFace> arrayOfFaces)
        {
            bool changed = false;
            IwTArray<IwPolyFace> newRemainingFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> remainingFaces = new IwTArray<IwPolyFace>();

            while (arrayOfFaces.Size > 0)
            {
                IwPolyFace face = arrayOfFaces.LastElement;
                arrayOfFaces.RemoveLast();

                if (this.collapseAllFacesAroundVertex(row, face, newRemainingFaces))
                {
                    changed = true;
                    // collapseAllFacesAroundVertex cleared newRemainingFaces at its start, so only
                    // this call's faces are pushed.
                    int appended = arrayOfFaces.Append(newRemainingFaces);
                    continue;
                }

                remainingFaces.Add(face);
            }

            arrayOfFaces.ReSet();
            int ret = arrayOfFaces.Append(remainingFaces);

            return changed;
        }

        /// <summary>
        /// Redraws the brep and the mesh inside the brep's bounding box, grown by a relative 0.10,
        /// for visual inspection.
        /// </summary>
        public void DrawWithMesh()
        {
            Gfx.Erase();

            this.Draw();


            IwExtent3d ext = new IwExtent3d();
            this.PolyBrep.CalculateBoundingBox(ref ext);

            ext.ExpandRelative(0.10);



            Gfx.Gray();
            this.Mesh.DrawInside(ext.Min, ext.Max);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the brep plus the mesh in a box around one edge, grown by a relative 2.0 so the
        /// surrounding mesh is visible.
        /// </summary>
        public void DrawMeshAroundEdge(IwPolyEdge edge)
        {
            Gfx.Erase();

            this.Draw();


            IwExtent3d ext = new IwExtent3d();
            ext.Init();

            ext.AddPoint3d(edge.StartPoint);
            ext.AddPoint3d(edge.EndPoint);

            ext.ExpandRelative(2.0);



            Gfx.Gray();
            this.Mesh.DrawInside(ext.Min, ext.Max);
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the brep plus the mesh inside the face's bounding box, grown by a relative 0.20.
        /// </summary>
        public void DrawMeshAroundFace(IwPolyFace face)
        {
            Gfx.Erase();

            this.Draw();


            IwExtent3d ext = new IwExtent3d();


            ext.Init();

            face.CalculateBoundingBox(ref ext);

            ext.ExpandRelative(0.20);



            Gfx.Gray();
            this.Mesh.DrawInside(ext.Min, ext.Max);
            Gfx.Show(false);
        }

        /// <summary>
        /// Tests whether vertex could move to newpoint. It moves the vertex there, snaps it to the
        /// closest mesh point within twice Maximum3DEdgeLength when one is found, and checks every
        /// edge starting at it with IsEdgeInValidPosition. The finally block restores the original
        /// position on every path, including the early false return. foundPoint is set to newpoint
        /// before any test and is not changed afterwards.
        /// </summary>
        private bool ReCenterPOI(IwPolyVertex vertex, IwVector3d newpoint, out IwVector3d foundPoint)
        {
            foundPoint = newpoint;



            var oldpoint = vertex.Point;
            try
            {
                vertex.Point = newpoint;



                // The snap applies only if GetClosestPointOnMesh succeeds; otherwise newpoint is
                // tested as given.
                if (this.GetClosestPointOnMesh(vertex.Point, this.Maximum3DEdgeLength * 2.0, vertex.Tolerance, out IwVector3d pt))
                {
                    vertex.Point = pt;
                }



                var calcEdges = new IwTArray<IwPolyEdge>();

                vertex.GetStartingPolyEdges(calcEdges);

                foreach (IwPolyEdge edge in calcEdges)
                {
                    if (!this.IsEdgeInValidPosition(edge))
                    {
                        return false;
                    }
                }

            }
            finally
            {
                vertex.Point = oldpoint;
            }

            return true;
        }

        /// <summary>
        /// Edges shorter than a fifth of Maximum3DEdgeLength always pass. Longer ones must satisfy
        /// the mesh chord-height test with an allowance of max(distance/7.5,
        /// Maximum3DEdgeLength/10). Example: with Maximum3DEdgeLength 10, edges under 2 pass,
        /// distance 6 uses max(0.8, 1) = 1 and distance 15 uses max(2, 1) = 2. The allowance grows
        /// with length once distance exceeds 7.5.
        /// </summary>
        private bool IsEdgeInValidPosition(IwVector3d start, IwVector3d end)
        {
            double distance = start.DistanceBetween(end);

            if (distance < Maximum3DEdgeLength / 5.0)
            {
                return true;
            }


            double chordheight = Math.Max(distance / 7.5, Maximum3DEdgeLength / 10.0);

            return this.Mesh.DoesSegmentSatisfyChordHeight(start, end, chordheight);



        }

        /// <summary>
        /// Uses the edge's StartPoint and EndPoint as they are at the time of the call.
        /// </summary>
        private bool IsEdgeInValidPosition(IwPolyEdge edge)
        {
            return IsEdgeInValidPosition(edge.StartPoint, edge.EndPoint);
        }

        /// <summary>
        /// Passes the edge's endpoints to the point-pair overload.
        /// </summary>
        private bool IsCurvedEdge(IwPolyEdge edge)
        {
            return IsCurvedEdge(edge.StartPoint, edge.EndPoint);
        }
    }
}
