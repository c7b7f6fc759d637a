using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Orients the faces and sews the edges of the polybrep surface to itself if possible.
        /// The lamina edges are sewn where the radial is opposite direction
        /// of the start lamina edge. 
        /// </summary>
        /// <param name="dTolerance">sewing tolerance</param>
        /// <param name="bEnableEdgeSplitting">Enables edge splitting during sewing</param>
        /// <param name="rlNumberEdgesSewn">[OUT] the number of edges that were sewn</param>
        /// <param name="rlNumberLaminaRemaining">[OUT] the number of lamina edges that remain</param>
        /// <param name="bOptKeepTriangles">[IN Optional- Default= false] If this param is true, and IwBrep surface is comprised of triangular faces any split edges created 
        /// during start lamina edge insertion will
        /// also split the two triangular faces by creating quad faces and then subsequently triangulating. 
        /// It is recommended that this param be true when the original IwBrep was derived from a triangulated
        /// surface such as a .stl model or BrepMesh.</param>
        /// <param name="bOptCheckFaceDegeneracy">[IN Optional- Default= true] If this param is true, all newly create polygons 
        /// will be checked for degeneracy after the sew to ensure all
        /// newly created faces are non-degenerate. </param>
        /// <param name="pdOptMinSewAngle">[IN Optional- Default ~= zero value] If this param > zero, then the minimum sew angle 
        /// between face normals will be at least as great as this value. The value should be
        /// provided in degrees.
        /// </param>
        public void OrientedSew(double dTolerance, bool bEnableEdgeSplitting,
            out int rlNumberEdgesSewn,
            out int rlNumberLaminaRemaining,
            bool bOptKeepTriangles,
            bool bOptCheckFaceDegeneracy ,
            double pdOptMinSewAngle)
        {
            // With the default near zero almost any angle passes. A caller's value is given in
            // degrees and becomes radians here.
            double MIN_SEW_ANGLE = 0.000000000001;
            if (pdOptMinSewAngle != 0.0)
            {
                MIN_SEW_ANGLE = IwMath.DegreesToRadians(pdOptMinSewAngle);
            }

            this.Notify(IwNotifyOperation.PreEditNotification, null, null);

            // Initialize variables for edge sewn counting
            rlNumberEdgesSewn = 0;
            rlNumberLaminaRemaining = 0;
            IwExtent3d cBoundBox = new IwExtent3d();
            CalculateBoundingBox(ref cBoundBox);

            var edges = new IwTArray<IwPolyEdge>(512);
            GetPolyEdges(edges);
            int edges_Size = edges.Size;
            IwTree<IwPolyEdge> edgeTree = new IwTree<IwPolyEdge>(cBoundBox);
            var allIdenticalEdges = new IwTArray<IwPolyEdge>();
            var uniqueRadials = new IwTArray<IwPolyEdge>();
            for (int iIndex = 0; iIndex < edges.Size; )
            {
                IwPolyEdge edge1 = edges[iIndex];

                if (edge1 == null)
                {
                    iIndex++;
                    continue;
                }

                var edgeVector = edge1.StartPoint;
                // Edges shorter than the tolerance are collapsed. Each distinct coincident edge
                // between the same two vertices is glued opposite to edge1, and its face is
                // reversed first when it runs the same way. Then the edge is squeezed out.
                if (edgeVector.DistanceBetween(edge1.EndPoint) < dTolerance)
                {
                    edge1.GetAllRadials(uniqueRadials);

                    IwPolyVertex edge1StartVertex = edge1.StartVertex;
                    IwPolyVertex edge1EndEdge = edge1.EndVertex;
                    edge1StartVertex.FindPolyEdgesBetween(edge1EndEdge, allIdenticalEdges);

                    for (int iEdgeNdx = 0; iEdgeNdx < allIdenticalEdges.Size; iEdgeNdx++)
                    {

                        var edgeNext = allIdenticalEdges[iEdgeNdx];

                        IwPolyFace pNextFace = edgeNext.PolyFace;

                        int lUniqueNdx = 0;
                        if (!uniqueRadials.FindElement(edgeNext, out lUniqueNdx))
                        {
                            if (edgeNext.StartVertex == edge1StartVertex)
                            {
                                //make end vertex start 
                                pNextFace.ReverseOrientation();
                            }

                            GlueEdges(edge1, edgeNext, IwOrientationType.OppositeOrientation);

                            uniqueRadials.Add(edgeNext);
                        }
                    }

                    // edge1 and every radial glued to it are nulled or removed from the list, so
                    // that later passes do not touch edges that the squeeze has destroyed.
                    edges[iIndex] = null;

                    for (int iEdgeNdx2 = 0; iEdgeNdx2 < uniqueRadials.Size; iEdgeNdx2++)
                    {
                        REMOVE_ARRAY_ENTRY(edges, (uniqueRadials[iEdgeNdx2]));
                    }

                    this.SqueezeEdge(edge1, edge1StartVertex, true, false);
                }
                else
                {
                    var isLamina = edge1.IsLamina();
                }

                iIndex++;

            } // edge loop

            var polyFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(polyFaces);

            for (int iIndex = 0; iIndex < polyFaces.Size; )
            {
                IwPolyFace face = polyFaces[iIndex];

                // Faces left degenerate by the collapse are deleted before the spatial tree is
                // built, so the sew never pairs edges of such faces.
                if (face.IsDegenerate(false))
                {
                    DeletePolyFace(face, false, true, true);
                }

                iIndex++;

            } // face loop

            // The edge list is read again because the squeeze and the deletions above changed the
            // topology.
            GetPolyEdges(edges);
            edges_Size = edges.Size;

            // all edges
            IwExtent3d cBoundBox1;
            for (int iIndex2 = 0; iIndex2 < edges_Size; iIndex2++)
            {
                IwPolyEdge pEdge = edges[iIndex2];

                if (pEdge == null)
                {
                    continue;
                }

                // Each edge goes into the tree under a box around its midpoint, widened by the
                // edge tolerance. Lookups use the same kind of midpoint box, so only edges whose
                // midpoints lie within about two tolerances of each other are found.
                IwVector3d dMidPoint1 = new IwVector3d(0.0, 0.0, 0.0);
                pEdge.EvaluatePoint(0.5, out dMidPoint1);
                cBoundBox1 = new IwExtent3d(dMidPoint1);
                cBoundBox1.ExpandAbsolute(pEdge.Tolerance);
                edgeTree.AddToSpatialTree(cBoundBox1, pEdge);
            }

            var foundEdges = new IwTArray<IwPolyEdge>(256);
            var facesNeedingSew = new IwTArray<IwPolyFace>(512);

            GetPolyFaces(polyFaces);
            IwPolyFace seedface = polyFaces[0];
            var markedFaces = new Dictionary<IwPolyFace, IwPolyFace>();

            while (true)
            {
                // Records the sewn count before this pass. Each pass marks at least its seed
                // face, so the loop ends once every face has been marked.
                int rlNumberLaminaFound = rlNumberEdgesSewn;

                if (seedface == null)
                {
                    break;
                }

                IwPolyShell pShell = seedface.PolyShell;
                facesNeedingSew.Add(seedface);

                markedFaces.Add(seedface, seedface);

                while (facesNeedingSew.Size > 0)
                {
                    // Works as a stack: faces reached through a sewn edge are pushed and handled
                    // depth first, so orientation spreads out from the seed face.
                    var currentFace = facesNeedingSew.LastElement;
                    facesNeedingSew.RemoveLast();
                    var poly_edge_array = new IwTArray<IwPolyEdge>();
                    currentFace.GetPolyEdges(poly_edge_array);
                    for (int iFEdgeNdx = 0; iFEdgeNdx < poly_edge_array.Size; iFEdgeNdx++)
                    {
                        var faceEdge = poly_edge_array[iFEdgeNdx];

                        if (!faceEdge.IsLamina())
                        {
                            continue;
                        }

                        var faceEdgeVector = new IwVector3d(0, 0, 0);
                        faceEdge.EvaluatePoint(0.5, out faceEdgeVector);
                        var extent3d = new IwExtent3d(faceEdgeVector);
                        extent3d.ExpandAbsolute(faceEdge.Tolerance);
                        edgeTree.GetObjectsInBox(extent3d, foundEdges);

                        IwPolyEdge closestEdge = null;
                        double closestDistance = 1.7976931348623158e+307;
                        var closestOrientation = IwOrientationType.SameOrientation;

                        for (int iEdgeNdx = 0; iEdgeNdx < foundEdges.Size; iEdgeNdx++)
                        {
                            var foundEdge = foundEdges[iEdgeNdx];
                            if (foundEdge == faceEdge)
                            {
                                continue;
                            }

                            //check if found-edge is lamina
                            if (!foundEdge.IsLamina())
                            {
                                continue;
                            }

                            var dist = 0.0;
                            IwOrientationType orientationType;
                            bool bMatch = faceEdge.IsCoincidentWith(dTolerance, foundEdge, out orientationType, out dist);
                            if (!bMatch || !(dist < closestDistance))
                            {
                                continue;
                            }

                            closestEdge = foundEdge;
                            closestDistance = dist;
                            closestOrientation = orientationType;
                        }

                        if (closestEdge == null)
                        {
                            continue;
                        }

                        IwPolyFace closePolyF = closestEdge.PolyFace;

                        // A match with the same orientation means the neighbour winds the wrong
                        // way. A neighbour that is already marked has had its winding fixed in
                        // this pass, so it is skipped instead of being reversed again.
                        if (closestOrientation == IwOrientationType.SameOrientation)
                        {
                            if (markedFaces.ContainsKey(closePolyF))
                            {
                                continue;
                            }

                            closePolyF.ReverseOrientation();
                        }

                        if (bOptCheckFaceDegeneracy)
                        {
                            //check if the polyEdge surfaces are  degenerate
                            if (faceEdge.PolyFace.IsDegenerate() || closePolyF.IsDegenerate())
                            {
                                //Cannot assess lamina edge degeneracy at this point because
                                //we do not know the order in which the lamina edges are to be sewn
                                continue;//continue with next face edge
                            }
                        }

                        IwVector3d binormalVector = faceEdge.ComputeBinormal();
                        IwVector3d foundBinormalVector = closestEdge.ComputeBinormal();

                        // A binormal whose squared length is below 1e-24 has no usable direction,
                        // so the angle test that follows would have no meaning.
                        if (binormalVector.LengthSquared() < 1e-24)
                        {
                            continue;
                        }

                        if (foundBinormalVector.LengthSquared() < 1e-24)
                        {
                            continue;
                        }

                        // Skips pairs whose binormals are closer than MIN_SEW_ANGLE. This keeps
                        // edges that continue one another, rather than face one another, from
                        // being glued. The default of 1e-12 radians only rules out pairs that are
                        // practically parallel.
                        if (binormalVector.AngleBetweenInRadians(foundBinormalVector) < MIN_SEW_ANGLE)
                        {
                            continue;
                        }

                        var rpEdgesSewn = new IwTArray<IwPolyVertex>();
                        this.GlueEdges(faceEdge, closestEdge, IwOrientationType.OppositeOrientation);

                        rlNumberEdgesSewn++;
                        var unique = facesNeedingSew.AddUnique(closePolyF);
                        // The indexer tolerates a face reached again through a second edge
                        // after it was marked.
                        markedFaces[closePolyF] = closePolyF;
                    }

                } // while seedPoly has value

                // Nothing was sewn from this seed and every face is marked, so no more faces
                // are visited.
                if (rlNumberLaminaFound == rlNumberEdgesSewn && markedFaces.Count >= polyFaces.Size)
                {
                    break;
                }

                seedface = null;

                // Seed new PolyShell
                IwPolyShell polyShell = null;

                for (int iCnt = 0; iCnt < polyFaces.Size; iCnt++)
                {

                    IwPolyFace cSeedFace = polyFaces[iCnt];


                    if (markedFaces.ContainsKey(cSeedFace))
                    {
                        continue;
                    }

                    // The first unmarked face becomes the next seed. Every unmarked face moves
                    // from the old shell into one new shell, so each shell that follows starts
                    // from faces that are still unvisited.
                    if (seedface == null)
                    {
                        seedface = cSeedFace;

                        IwPolyRegion cPolyR = new IwPolyRegion(this);

                        IwAssert.NotNull(cPolyR);

                        polyShell = new IwPolyShell(cPolyR);

                        IwAssert.NotNull(polyShell);
                    }

                    pShell.Remove(cSeedFace);
                    polyShell.PostInsert(cSeedFace);

                } // polyshell loop

            }   // changes to previous polyshell

            var polyVertices = new IwTArray<IwPolyVertex>(256);

            // Get Polyvertices
            GetPolyVertices(polyVertices);
            double dMaxVertexRadiusSqared = 0;
            IwPolyVertex pStartVertex = null;

            // The vertex with the largest squared distance from the origin lies on the hull of the
            // mesh, so a ray leaving it along its normal should reach open space. If every vertex
            // sits at the origin, pStartVertex stays null and the call below fails.
            for (int iIndex = 0; iIndex < polyVertices.Size; iIndex++)
            {
                IwPolyVertex polyVertex = polyVertices[iIndex];
                var vertexPoint = polyVertex.Point;
                double dMyVertexRadiusSqared = vertexPoint.LengthSquared();

                if (dMyVertexRadiusSqared <= dMaxVertexRadiusSqared)
                {
                    continue;
                }

                dMaxVertexRadiusSqared = dMyVertexRadiusSqared;
                pStartVertex = polyVertex;
            }

            var polyEdgeArray = new IwTArray<IwPolyEdge>(64);
            pStartVertex.GetStartingPolyEdges(polyEdgeArray);
            IwVector3d polyEdgeNormal = new IwVector3d(0.0, 0.0, 0.0);
            IwVector3d dFaceNormal = new IwVector3d();

            // Each adjacent face normal is weighted by the dot value from IsConvexCorner before it
            // is added, so the faces that meet at the start vertex give one averaged direction for
            // the ray.
            for (int iIndex = 0; iIndex < polyEdgeArray.Size; iIndex++)
            {
                IwPolyEdge pPolyEdge = polyEdgeArray[iIndex];
                pPolyEdge.PolyFace.GetNormal(false, false, out dFaceNormal);
                double dDot = 0.0;
                double dCross;
                bool bRet = pPolyEdge.IsConvexCorner(dFaceNormal, out dDot, out dCross);
                polyEdgeNormal += dFaceNormal * dDot;
            };

            polyEdgeNormal.Unitize();

            //trace ray giving a point on the bounding extent of the solid and in the vector oppposite
            //the start vertex normal
            cBoundBox.ExpandAbsolute(1.0);

            var grid_res = new int[] { 20, 20, 20 };

            var grid = new IwGrid(cBoundBox, grid_res);

            var cDiagVector = cBoundBox.DiagonalVector;
            var dDiagLength = cDiagVector.Length();

            var rayTracer = new IwRayTracer(grid, 0.00001, 1.0E-08);
            rayTracer.AddPolyBrepToGrid(this, 0.001);
            //firing the ray through the polybrep grid and see if it hits anything
            var t1Params = new IwTArray<double>(256);
            var t2Params = new IwTArray<double>(256);
            var gridElements = new IwTArray<IwGridElement>(256);
            var inSol = new IwSolution();

            bool bHit = false;

            // The start vertex is pushed outward along its position vector by 0.00001 of the box
            // diagonal, so the ray does not hit the faces that meet at that vertex. For example, a
            // diagonal of 100 moves the point 0.001 away from the origin.
            var diagOffset = pStartVertex.Point;
            var unitize = diagOffset;
            unitize.Unitize();
            diagOffset += unitize * 0.00001 * dDiagLength;

            var diagVector = polyEdgeNormal;

            rayTracer.HitAnyThing = false;

            // The ray starts just outside the vertex farthest from the origin and points along the
            // averaged outward normal; if it hits any part of this mesh, that normal points
            // inward, so every face is reversed below.
            rayTracer.FireRay(diagOffset, diagVector, 1.7976931348623158e+307, out bHit, ref inSol, gridElements,
                t1Params, t2Params);

            if (bHit)
            {
                // flip the orientation of all faces for this brep
                IwTArray<IwPolyFace> polyBrepFaces = new IwTArray<IwPolyFace>(256);
                GetPolyFaces(polyBrepFaces);

                for (int iCnt = 0; iCnt < polyBrepFaces.Size; iCnt++)
                {
                    polyBrepFaces[iCnt].ReverseOrientation();
                }
            }

            // Counts the open edges after orienting. This decides whether edge splitting is tried.
            for (int iNdx = 0; iNdx < edges.Size; iNdx++)
            {
                if (edges[iNdx].IsLamina())
                {
                    rlNumberLaminaRemaining++;
                }
            }

            // Enable edge splitting 
            bool bTopologyChanged = false;

            if (rlNumberLaminaRemaining > 0 && bEnableEdgeSplitting)
            {
                IwTree<IwPolyEdge> pTempEdgeTree = null;
                IwTArray<IwPolyEdge> tempLaminaEdges = null;

                // 10. All remaining un-sewn lamina edges must be inspected after the normal pass to check for other colinear edges.

                // build tree for all remaining remaining lamina edges for quick search
                {
                    pTempEdgeTree = new IwTree<IwPolyEdge>(cBoundBox);
                    tempLaminaEdges = new IwTArray<IwPolyEdge>();

                    GetPolyEdges(tempLaminaEdges);

                    foundEdges = new IwTArray<IwPolyEdge>();

                    //add all lamina edges to the tree for search purpose
                    for (int iIndex = 0; iIndex < tempLaminaEdges.Size; iIndex++)
                    {
                        var edge = tempLaminaEdges[iIndex];
                        if (edge.IsLamina())
                        {
                            IwVector3d laminaStartPoint = new IwVector3d();
                            IwVector3d laminaEndPoint = new IwVector3d();
                            edge.GetEnds(out laminaStartPoint, out laminaEndPoint);
                            IwExtent3d edgeBounds = new IwExtent3d(laminaStartPoint);
                            edgeBounds.AddPoint3d(laminaEndPoint);
                            edgeBounds.ExpandAbsolute(edge.Tolerance);
                            pTempEdgeTree.AddToSpatialTree(edgeBounds, edge);
                        }
                    }
                }

                // looking for lamina edges that were not sewn because of some topologies
                for (int iIndex = 0; iIndex < tempLaminaEdges.Size; iIndex++)
                {
                    var edge = tempLaminaEdges[iIndex];

                    //only care if this is a lamina edge
                    if (edge.IsLamina())
                    {
                        IwVector3d midpoint = new IwVector3d();
                        edge.EvaluatePoint(0.5, out midpoint);
                        IwExtent3d box3 = new IwExtent3d(midpoint);
                        box3.ExpandAbsolute(edge.Tolerance);

                        // look for all lamina candidates
                        pTempEdgeTree.GetObjectsInBox(box3, foundEdges);

                        // sort out the one that is closest
                        IwPolyEdge closestLamina = null;

                        double closestDelta = 1.7976931348623158e+307;
                        for (int iLocCnt = 0; iLocCnt < foundEdges.Size; iLocCnt++)
                        {
                            var foundEdge = foundEdges[iLocCnt];
                            
                            if (foundEdge != edge)//must be different edges
                            {
                                //Is this found edge lamina?
                                if (foundEdge.IsLamina())
                                {
                                    
                                    var edgeBinormal = edge.ComputeBinormal();
                                    var foundEdgesBinormal = foundEdge.ComputeBinormal();
                                    
                                    if (edgeBinormal.LengthSquared() >= 1e-24)
                                    {
                                        if (foundEdgesBinormal.LengthSquared() >= 1e-24)
                                        {
                                            // Nearly parallel binormals mean the edges continue
                                            // one another rather than meet face to face, so they
                                            // are not split against each other.
                                            if (edgeBinormal.AngleBetweenInRadians(foundEdgesBinormal) < MIN_SEW_ANGLE)
                                            {
                                                continue;//skip continuing edges
                                            }
                                           
                                            IwVector3d cv_start_pnt = new IwVector3d();
                                            IwVector3d t_end_pnt = new IwVector3d();
                                            edge.GetEnds(out cv_start_pnt, out t_end_pnt);

                                            IwVector3d fr_start_pnt = new IwVector3d();
                                            IwVector3d fr_end_pnt = new IwVector3d();
                                            foundEdge.GetEnds(out fr_start_pnt, out fr_end_pnt);

                                            double dist = edge.Tolerance + foundEdge.Tolerance ;
                                            var ptOut2 = IwVector3d.Bin.RecycleArray();
                                            IwGeometryUtilities.SegmentSegmentIntersect(cv_start_pnt, t_end_pnt,
                                                fr_start_pnt, fr_end_pnt, dist, ptOut2);
                                            
                                            // The segments only overlap when the intersection
                                            // returns two points. The largest drop distance of
                                            // those points to either edge measures how well the
                                            // edges fit, and the smallest such value wins.
                                            if(ptOut2.Size == 2)
                                            {
                                                double temp_shortest = 0.0;
                                                for (int iC = 0; iC < 2; iC++)
                                                {
                                                    double t_pnt = 0.0;
                                                    double t_dist;

                                                    edge.DropPoint(ptOut2[iC], out t_pnt, out t_dist);

                                                    if (t_dist > temp_shortest)
                                                    {
                                                        temp_shortest = t_dist;
                                                    }

                                                    foundEdge.DropPoint(ptOut2[iC], out t_pnt, out t_dist);

                                                    if (t_dist <= temp_shortest)
                                                    {
                                                        continue;
                                                    }

                                                    temp_shortest = t_dist;
                                                }

                                                if (!(temp_shortest < closestDelta))
                                                {
                                                    continue;
                                                }

                                                closestLamina = foundEdge;
                                                closestDelta = temp_shortest;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (closestLamina != null)
                        {
                            // check point in between each others

                            var startPnt = new IwVector3d();
                            var endPnt = new IwVector3d();

                            edge.GetEnds(out startPnt, out endPnt);

                            var ssStartPnt = new IwVector3d();
                            var ssEndPnt = new IwVector3d();

                            closestLamina.GetEnds(out ssStartPnt, out ssEndPnt);

                            double ssdist = edge.Tolerance + closestLamina.Tolerance;

                            var ptOut = IwVector3d.Bin.RecycleArray();

                            try
                            {
                                IwGeometryUtilities.SegmentSegmentIntersect(startPnt, endPnt, ssStartPnt, ssEndPnt,
                                    ssdist, ptOut);

                                var ptOutSize = ptOut.Size;

                                for (int i = 0; i < 2; i++)
                                {
                                    //Vertex split is request along the _pEdge at the end directions of wpEdgeFirstNeighbor.
                                    //Get the parameter on the _pEdge that is closest to the end of  wpEdgeFirstNeighbor at iv(0)
                                    double dParam = 0.0;
                                    double dDistance;
                                    edge.DropPoint(ptOut[i], out dParam, out dDistance);

                                    //if point of closest approach is not duplicate of the endpoint of the _pEdge 
                                    var dPoca = new IwVector3d();
                                    edge.EvaluatePoint(dParam, out dPoca);
                                    double dDist = dPoca.DistanceBetween(edge.StartPoint);
                                    double dDist2 = dPoca.DistanceBetween(edge.EndPoint);

                                    // A split happens only when the point is farther than the
                                    // tolerance from both ends. A split at an existing vertex
                                    // would create an edge of zero length.
                                    if (dDist > edge.Tolerance && dDist2 > edge.Tolerance)
                                    {
                                        bTopologyChanged = true;
                                        IwPolyFace pPolyFace = edge.PolyFace;
                                        IwAssert.NotNull(pPolyFace);

                                        IwPolyEdge pNewEdge;
                                        IwPolyVertex pNewVertex;

                                        // Split edge where they crossed
                                        pPolyFace.MakeVertexSplitPolyEdge(edge, (ptOut[i]), out pNewEdge,
                                            out pNewVertex);

                                        IwVector3d sp_pnt = new IwVector3d();
                                        IwVector3d ed_pnt = new IwVector3d();
                                        pNewEdge.GetEnds(out sp_pnt, out ed_pnt);
                                        IwExtent3d bound1 = new IwExtent3d(sp_pnt);
                                        bound1.AddPoint3d(ed_pnt);
                                        
                                        // New edges go into the tree so that later lamina edges in
                                        // this loop can find them.
                                        pTempEdgeTree.AddToSpatialTree(bound1, pNewEdge);

                                        // Splitting one triangle edge turns the face into a quad,
                                        // so it is triangulated again to keep the mesh made of
                                        // triangles.
                                        if (bOptKeepTriangles)
                                        {
                                            var facesCreated = new IwTArray<IwPolyFace>();
                                            pNewEdge.PolyFace.TriangulatePlanar(facesCreated, null);
                                        }
                                    }

                                    // Get the parameter on the _ssEdge that is closest to the end of  ss edge at iv(i)
                                    dParam = 0.0;
                                    closestLamina.DropPoint(ptOut[i], out dParam, out dDistance);

                                    // if point of closest approach is not duplicate of the endpoint of the ss edge 
                                    var dPoca2 = new IwVector3d();
                                    closestLamina.EvaluatePoint(dParam, out dPoca2);

                                    double dDist3 = dPoca2.DistanceBetween(closestLamina.StartPoint);
                                    double dDist4 = dPoca2.DistanceBetween(closestLamina.EndPoint);

                                    if (dDist3 > closestLamina.Tolerance && dDist4 > closestLamina.Tolerance)
                                    {
                                        bTopologyChanged = true;
                                        IwPolyFace pPolyFace = closestLamina.PolyFace;
                                        IwPolyEdge pNewEdge;
                                        
                                        IwAssert.NotNull(pPolyFace);

                                        IwPolyVertex pNewVertex;

                                        // Perform VertexSplitPolyEdge on the closest lamina that was found to intersect with the current lamina edge 
                                        pPolyFace.MakeVertexSplitPolyEdge(closestLamina, (ptOut[i]), out pNewEdge,
                                            out pNewVertex);

                                        IwVector3d sp_pnt = new IwVector3d();
                                        IwVector3d ed_pnt = new IwVector3d();
                                        pNewEdge.GetEnds(out sp_pnt, out ed_pnt);

                                        IwExtent3d bound1 = new IwExtent3d(sp_pnt);
                                        bound1.AddPoint3d(ed_pnt);
                                        
                                        pTempEdgeTree.AddToSpatialTree(bound1, pNewEdge);

                                        if (bOptKeepTriangles)
                                        {
                                            var facesCreated = new IwTArray<IwPolyFace>();
                                            pNewEdge.PolyFace.TriangulatePlanar(facesCreated, null);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                IwVector3d.Bin.RecycleArray(ptOut);
                            }
                        }
                    }
                }

                // A general sew runs only when splits happened, to glue the new shorter edges. The
                // sewn count grows by what it joins.
                if (bTopologyChanged)
                {
                    int rlNumberSewn;
                    int rlOrientationErrors;
                    Sew(dTolerance, true, false, false, out rlNumberSewn, out rlOrientationErrors,
                        false, false, 0, true);
                    rlNumberEdgesSewn += rlNumberSewn;
                }
            }

            // The open edges are counted again on a fresh edge list, because splitting and sewing
            // have changed the edges.
            rlNumberLaminaRemaining = 0;

            GetPolyEdges(edges);

            for (int iIndex = 0; iIndex < edges.Size; iIndex++)
            {
                if (edges[iIndex].IsLamina())
                {
                    rlNumberLaminaRemaining++;
                }
            }

            this.Notify(IwNotifyOperation.PostEditNotification, null, null);
        }


        /// <summary>
        /// Orients the faces to remove any orientation errors from the IwPolyBrep object.
        /// Sews lamina edges that are within the dTolerance to cleanup the brep and further remove
        /// any orientation issues.
        /// </summary>
        /// <param name="bIsSolidMesh">Flag to indicate this mesh is a solid</param>
        /// <param name="pdOptMinSewAngle">Optional  Minimum sew angle for sewing edges. 
        ///  In Degrees. If pdVal > zero then minimum angle for edge sewing will at least this angle.</param>
        /// <param name="bOptKeepTriangles">Optional- Default= true. This parameter is used during the first sew operation  to split edges (if alowed).
        /// So if we are dealing with a all triangular faces polybrep, and if the first sew splits edges, then
        /// we try to preserve that fact by triangulating the resultant edges and preserving the triangular degree
        /// of the surface patches</param>
        /// <param name="bOptDoDecimation">Optional- Default= true</param>
        public void OrientedSewWithCleanup(bool bIsSolidMesh,
            double pdOptMinSewAngle,
            bool bOptKeepTriangles,
            bool bOptDoDecimation)
        {
            double dCleanTolerance = Tolerance;

            OrientedSew(dCleanTolerance, true, out var rlNumberEdgesSewn, out var rlNumberLaminaRemaining,
                bOptKeepTriangles, true, pdOptMinSewAngle);

            //sew to clean up orientation errors and cleanup edge issues
            if (rlNumberLaminaRemaining > 1)
            {
                this.Sew(dCleanTolerance, true, true, false, out rlNumberEdgesSewn, out rlNumberLaminaRemaining,
                    bOptKeepTriangles, true, 0.0, true);
            }

            // Cleanup runs on a closed mesh, or on any mesh not flagged as solid. A solid that is
            // still open is left as it is.
            if (rlNumberLaminaRemaining == 0 || !bIsSolidMesh)
            {
                //fix broken triangles and do some general cleanup
                CleanSolidMesh(Tolerance * 10, 10, false);
            }

        }

        /// <summary>
        /// Convert this PolyBrep into a Teltazo.SolidsSharp.NativeIO.BRepMesh object. 
        /// </summary>
        /// <param name="rPolygonVertexCount">Output array for the number of vertices per polygon</param>
        /// <param name="rPolygonVertexIndices">Output array for the vertex indices  per polygon</param>
        /// <param name="rPolygonNormalIndices">Output array for the normal indices per polygon vertex</param>
        /// <param name="rPolygon3DPoints">Output array for all polygon points</param>
        /// <param name="rSurfaceNormals">Output array for the surface normals</param>
        /// <param name="rBrepFaces">Output array for all BrepFaces as objects</param>
        public virtual void OutputBrepMesh(IwTArray<int> rPolygonVertexCount,
            IwTArray<int> rPolygonVertexIndices,
            IwTArray<int> rPolygonNormalIndices,
            IwTArray<IwVector3d> rPolygon3DPoints,
            IwTArray<IwVector3d> rSurfaceNormals,
            IwTArray<object> rBrepFaces)
        {
            rPolygon3DPoints.ReSet();
            rSurfaceNormals.ReSet();
            rPolygonVertexCount.ReSet();
            rPolygonVertexIndices.ReSet();
            rPolygonNormalIndices.ReSet();
            rBrepFaces.ReSet();

            var polyBrepFaces = new IwTArray<IwPolyFace>();
            var polyEdges = new IwTArray<IwPolyEdge>();
            var polyVertices = new IwTArray<IwPolyVertex>();
            var pPolyVxDictionary = new Dictionary<IwPolyVertex, int>();

            // Get Polyvertices
            GetPolyVertices(polyVertices);

            // Set Vertex Data and place the 3d points in the array
            for (int iCnt = 0; iCnt < polyVertices.Size; iCnt++)
            {
                IwPolyVertex pPlyVx = polyVertices[iCnt];
                // A vertex index is its position in rPolygon3DPoints, and the faces below look it
                // up here.
                pPolyVxDictionary.Add(pPlyVx, rPolygon3DPoints.Size);
                rPolygon3DPoints.Add(pPlyVx.Point);
            }

            // Set Poly Vx Aux Data to the index of vertexnormalArray
            var auxData = new IwTArray<IwPolyVertAuxData>();
            GetAuxDataList(auxData);

            for (int iCnt = 0; iCnt < auxData.Size; iCnt++)
            {
                var pAuxDa = auxData[iCnt];
                // Each aux record stores its own index, so the faces can write normal indices that
                // line up with rSurfaceNormals.
                pAuxDa.SetLongValue(iCnt);
                rSurfaceNormals.Add(pAuxDa.m_vNormal);
            }

            // iterate and ouput polyface

            GetPolyFaces(polyBrepFaces);

            for (int iCnt = 0; iCnt < polyBrepFaces.Size; iCnt++)
            {
                IwPolyFace pPolyFace = polyBrepFaces[iCnt];

                pPolyFace.GetPolyEdges(polyEdges);
                rPolygonVertexCount.Add(polyEdges.Size);//the number of vertices per poly 
                rBrepFaces.Add(pPolyFace.m_pFace);

                for (int jCnt = 0; jCnt < polyEdges.Size; jCnt++)
                {
                    // A face's vertices are the start vertices of its edges in loop order, so the
                    // index order follows the face winding.
                    IwPolyVertex pPlyVx = polyEdges[jCnt].StartVertex;
                    // Every face edge must carry an IwPolyVertAuxData; the assert enforces it,
                    // since the normal index comes from it.
                    IwPolyVertAuxData pVxData = polyEdges[jCnt].AuxillaryEdgeData as IwPolyVertAuxData;
                    IwAssert.NotNull(pVxData);

                    //get normal index and assign
                    rPolygonNormalIndices.Add(pVxData.GetLongValue());
                    //get vertex index and assign
                    rPolygonVertexIndices.Add(pPolyVxDictionary[pPlyVx]);
                }
            }
        }

    }
}
