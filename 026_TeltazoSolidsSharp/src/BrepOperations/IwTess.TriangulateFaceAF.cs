/*
 * Tessellates B-rep faces into polygon faces and supplies the edge-splitting and lookup helpers
 * the tessellator uses. TriangulateFaceAF hands the work to quad tessellation, driven by surface
 * split parameters and followed by optional smoothing. TriangulateFaceAFTriangles advances a front
 * inward from the face boundary: it scores boundary edges, adds an apex for the lowest-scoring
 * one, and pushes faces split off by new edges onto a work stack. UV poly edges reach their 3D
 * poly edge, TessAux record and edgeuse through chained m_pAuxData references, which
 * GetEdgeuseOfUVPolyEdge, GetUVCurveIntervalOfVPolyEdge and TrySplitSegment follow. The my_*
 * helpers estimate step sizes from curvature and tolerances, and keep sorted break lists.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Linq;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwTess : IwAObject
    {

        /// <summary>
        /// Value type that pairs a tessellator and a face array with a startFace/endFace index
        /// pair; because it is a struct, copies share the tess and faces references but have their
        /// own index fields.
        /// </summary>
        public struct ThreadedCreateCache
        {
            #region Constructors

            public ThreadedCreateCache(IwTess tessObj, IwTArray<IwFace> facesArray, int startFaceIdx, int endFaceIdx)
            {
                tess = tessObj;
                faces = facesArray;
                startFace = startFaceIdx;
                endFace = endFaceIdx;
            }

            #endregion

            #region Public Fields

            public IwTess tess;
            public IwTArray<IwFace> faces;
            public int startFace;
            public int endFace;

            #endregion

        }

        #region FENCE TRIANGULATION

        /// <summary>
        /// Tessellates face with quads, using AF method.
        /// All new faces are populated in array and returned
        /// </summary>
        public IwStatus TriangulateFaceAF(IwPolyFace pFaceIn, IwFace pFace, double dQuadSize, IwTArray<IwPolyFace> rNewFaces)
        {
            // Local list passed as the last argument of TessellateWithQuads; this list, not
            // rNewFaces, is the one handed to SmoothPolygons.
            IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>(256);
            // The face's cache is looked up in m_faceCaches and asserted non-null before use; its
            // tolerances drive the split search below.
            IwTessSrfCache cache = m_faceCaches[pFace];
            IwAssert.NotNull(cache);

            // The callback ties surface, cache, face and this tessellator together, and it carries
            // the split parameter lists that are filled next.
            IwUVTessCallback uvCB = new IwUVTessCallback(pFace.Surface, cache, pFace, this);

            //Prepare Splitting planes
            if (uvCB.m_vUSplits == null)
            {
                uvCB.m_vUSplits = new IwTArray<double>();
            }
            if (uvCB.m_vVSplits == null)
            {
                uvCB.m_vVSplits = new IwTArray<double>();
            }

            // MaximumSideLength3D is the only nonzero limit passed; the V-direction search fills
            // m_vUSplits and the U-direction search fills m_vVSplits.
            pFace.Surface.FindTessellationSplits(IwSrfParamType.VDirection, pFace.UVDomain,
                0.0, 0.0, cache.Tolerances.MaximumSideLength3D, 0.0, uvCB.m_vUSplits);
            pFace.Surface.FindTessellationSplits(IwSrfParamType.UDirection, pFace.UVDomain,
                0.0, 0.0, cache.Tolerances.MaximumSideLength3D, 0.0, uvCB.m_vVSplits);

            // Quad tessellation is driven by dQuadSize and the callback's splits, and it writes to
            // both rNewFaces and newFaces.
            pFaceIn.TessellateWithQuads(dQuadSize, uvCB, rNewFaces, newFaces);

            IwPolyBrep pb = pFaceIn.PolyBrep;

            // Smoothing runs only when m_smoothingData is set, using its pass count and step size;
            // the returned displacements are not used here.
            if (m_smoothingData != null)
            {
                var displacements = pb.SmoothPolygons(newFaces, m_smoothingData.m_lSmoothingPasses, m_smoothingData.m_dSmoothingStepSize, null, true);
            }

            // Returns Success whatever the tessellation and smoothing calls did.
            return IwStatus.Success;
        }

        /// <summary>
        /// Triangulates face with triangles, using specialized method, which fences triangulation inside the border
        /// </summary>
        /// <param name="pFaceIn">Polygonal face to triangulate</param>
        /// <param name="pBrepFace">Parent brep face of the polygonal face</param>
        /// <param name="dQuadSize">Unused parameter</param>
        /// <param name="rNewFaces">Result of triangulation - array of new faces</param>
        public IwStatus TriangulateFaceAFTriangles(IwPolyFace pFaceIn, IwFace pBrepFace, double dQuadSize,
                                          IwTArray<IwPolyFace> rNewFaces)
        {
            int nFaceMark = pFaceIn.NewMark();

            IwTArray<IwPolyVertex> loopVertices = new IwTArray<IwPolyVertex>(256);
            IwTArray<IwVector3d> compPoints = new IwTArray<IwVector3d>(64);
            IwTArray<IwPolyEdge> compEdges = new IwTArray<IwPolyEdge>(32);
            // edges is refilled for whichever face is being processed, so its contents change on
            // each pass.
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>(256);

            pFaceIn.GetPolyEdges(edges);
            //If the face has already less than 3 edges - return immediately;
            if (edges.Size < 3)
            {
                return IwStatus.Success;
            }

            IwTArray<IwPolyEdge> splitEdges = new IwTArray<IwPolyEdge>(256);

            // bIsApplicable stays false in the code shown, so the inner loop ends only through the
            // three-edge break or an early return.
            bool bIsApplicable = false;
            IwExtent3d extent = new IwExtent3d();
            pFaceIn.CalculateBoundingBox(ref extent);

            // Fixed +Z reference normal, passed to IsConvexCorner for every corner test.
            IwVector3d avgnormal = new IwVector3d(0, 0, 1);

            // Per-edge arrays indexed by an edge's UserIndex1: vMark holds the last selection
            // score, depth counts the fence steps that produced the edge, includedEdge is cleared
            // when an edge failed to yield a triangle, weights holds the mean of the edge's length
            // and its clockwise neighbour's, and centers holds the start points of the boundary
            // edges.
            IwTArray<int> vMark = new IwTArray<int>(512);
            IwTArray<int> depth = new IwTArray<int>(512);
            IwTArray<bool> includedEdge = new IwTArray<bool>(512);
            IwTArray<double> weights = new IwTArray<double>(512);
            IwTArray<IwVector3d> centers = new IwTArray<IwVector3d>(512);

            pFaceIn.GetPolyEdges(edges);

            double avgEdgeWeight = 0;
            double totalEdgeWeight = 0;

            // numEdges fixes how many original boundary entries the size interpolation below
            // reads; edges added later extend weights but not centers.
            int numEdges = edges.Size;
            for (int i = 0; i < edges.Size; i++)
            {
                IwPolyEdge edge = edges[i];
                // UserIndex1 links each boundary edge to its slot in the per-edge arrays; edges
                // created later get the next free slot.
                edge.UserIndex1 = i;

                vMark.Add(0);
                IwPolyEdge nextedge = edge.CWPolyEdge;

                var edgelen = edge.StartPoint.DistanceBetween(edge.EndPoint);
                // avgEdgeWeight keeps the largest length seen, so it ends as the longest boundary
                // edge and normalizes the length term of the score.
                if (edgelen > avgEdgeWeight)
                {
                    avgEdgeWeight = edgelen;
                }

                totalEdgeWeight += edgelen;
                // Weight example: an edge of length 2 followed clockwise by one of length 1 gets
                // weight 1.5.
                double weight = (edgelen + nextedge.StartPoint.DistanceBetween(nextedge.EndPoint)) / 2;
                weights.Add(weight);
                centers.Add(edge.StartPoint);
                includedEdge.Add(true);
                depth.Add(0);
            }
            // Mean boundary edge length; for edges of length 1, 2 and 3 it is 2, which bounds the
            // clamped edge and target lengths below to the range 1.333 to 3.
            double avgNeighborEdgeLen = totalEdgeWeight / edges.Size;


            //Triangulate pFaceIn
            int markTriangleEdge = 999999;

            // Faces still to be triangulated, processed last in, first out; faces split off by new
            // edges are pushed here.
            IwTArray<IwPolyFace> pendingfaces = new IwTArray<IwPolyFace>(32);
            pendingfaces.Add(pFaceIn);
            while (pendingfaces.Size > 0)
            {
                IwPolyFace face = pendingfaces.LastElement;

                pendingfaces.RemoveLast();
                #region Loop until found triangle
                while (!bIsApplicable)
                {
                    // The UserIndex1 values read below rely on every edge of the current face
                    // having been numbered, either in the boundary loop or when it was created.
                    face.GetPolyEdges(edges);

                    // A face already reduced to three edges is a triangle and needs no more
                    // fencing.
                    if (edges.Size == 3)
                    {
                        break;
                    }

                    int nMinMarkIndex = 0;

                    int nMinMark = markTriangleEdge;

                    #region Loop through all edges and determine best one
                    for (int iEdge = 0; iEdge < edges.Size; iEdge++)
                    {
                        IwPolyEdge edge = edges[iEdge];
                        if (!includedEdge[edge.UserIndex1])
                        {
                            //Already split
                            continue;
                        }
                        IwPolyEdge nextedge = edge.CWPolyEdge;
                        IwPolyEdge prevedge = edge.CCWPolyEdge;

                        IwPolyVertex nextvertex = nextedge.StartVertex;
                        IwPolyVertex prevvertex = prevedge.StartVertex;

                        int markvalue = 0;

                        double a;
                        double b;
                        bool convex;
                        // Score = corner value a from IsConvexCorner, plus 360 times the edge
                        // length over the longest boundary edge, plus 360 per level of depth; the
                        // convex flag and b are not used. For a = 60, an edge half the longest,
                        // and depth 1, the score is 60 + 180 + 360 = 600.
                        convex = edge.IsConvexCorner(avgnormal, out a, out b);
                        markvalue += (int)a;

                        double len = edge.StartPoint.DistanceBetween(edge.EndPoint);

                        markvalue += (int)(360.0 * len / avgEdgeWeight);
                        markvalue += (int)(360.0 * depth[edge.UserIndex1]);

                        vMark[edge.UserIndex1] = markvalue;

                        // The strict comparison keeps the first edge with the lowest score when
                        // scores tie.
                        if (vMark[edge.UserIndex1] < nMinMark)
                        {
                            nMinMark = vMark[edge.UserIndex1];
                            nMinMarkIndex = iEdge;
                        }
                    } // for iEdge
                    #endregion

                    // if we have a face still without any triangle to be split out from hole
                    if (nMinMark == markTriangleEdge)
                    {
                        IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>(32);
                        IwStatus stat = face.TriangulatePlanar(newFaces);
                        for (int i = 0; i < newFaces.Size; i++)
                        {
                            rNewFaces.Add(newFaces[i]);
                        }
                        if (stat != IwStatus.Success)
                        {
                            return stat;
                        }
                    }
                    else
                    {
                        //FENCE ALGORITHM
                        IwPolyEdge lEdge = edges[nMinMarkIndex];
                        // normal_binormal is the unit direction from ComputeBinormal along which
                        // the apex is pushed off the edge; the variable named binormal holds the
                        // edge midpoint from EvaluatePoint(0.5).
                        IwVector3d normal_binormal = lEdge.ComputeBinormal();
                        IwVector3d binormal = new IwVector3d();
                        lEdge.EvaluatePoint(0.5, out binormal);

                        normal_binormal.Unitize();

                        double edgeLength = lEdge.StartPoint.DistanceBetween(lEdge.EndPoint);

                        // The first trial apex sits half the edge length off the midpoint and is
                        // used only to sample the size field.
                        IwVector3d interpolatedvertex = binormal + normal_binormal * (edgeLength / 2);
                        double sum = 0;
                        double sum1 = 0.0;

                        // Inverse distance weighting over the original boundary: each weight w_k
                        // counts with w_k/d_k, giving targetSideLength = sum(w_k^2/d_k) /
                        // sum(w_k/d_k). With weights 1 and 2 at distances 1 and 2, this is (1 + 2)
                        // / (1 + 1) = 1.5.
                        for (int k = 0; k < numEdges; k++)
                        {
                            double length = interpolatedvertex.DistanceBetween(centers[k]);
                            double result = weights[k] / length;

                            sum1 += result;
                            sum += result * weights[k];
                        }
                        double targetSideLength = sum / sum1;

                        // The edge length and targetSideLength are both clamped to within a factor
                        // of 1.5 of the mean boundary edge, and targetSideLength to within 10 percent of the
                        // edge.
                        if (edgeLength > avgNeighborEdgeLen * 1.5)
                        {
                            edgeLength = avgNeighborEdgeLen * 1.5;
                        }
                        if (edgeLength < avgNeighborEdgeLen / 1.5)
                        {
                            edgeLength = avgNeighborEdgeLen / 1.5;
                        }
                        if (targetSideLength < avgNeighborEdgeLen / 1.5)
                        {
                            targetSideLength = avgNeighborEdgeLen / 1.5;
                        }
                        if (targetSideLength > avgNeighborEdgeLen * 1.5)
                        {
                            targetSideLength = avgNeighborEdgeLen * 1.5;
                        }
                        // Clamping targetSideLength to at least edgeLength / 1.1 keeps the square-root argument
                        // below non-negative only when targetSideLength >= edgeLength / 2, which this bound
                        // ensures; for edge 2 and targetSideLength 1.9 the apex height is sqrt(3.61 - 1) ≈
                        // 1.62.
                        if (targetSideLength < edgeLength / 1.1)
                        {
                            targetSideLength = edgeLength / 1.1;
                        }
                        if (targetSideLength > edgeLength * 1.1)
                        {
                            targetSideLength = edgeLength * 1.1;
                        }

                        // Apex height of an isosceles triangle whose two new sides equal
                        // targetSideLength; for edge 1 and target 1 it is sqrt(0.75) ≈ 0.866, an
                        // equilateral triangle.
                        double length1 = IwMath.Sqrt(targetSideLength * targetSideLength - (edgeLength / 2) * (edgeLength / 2));
                        interpolatedvertex = binormal + normal_binormal * length1;

                        IwPolyVertex foundVertex = null;
                        IwPolyVertex lBife;
                        // Find a close point in a radius.
                        IwPolyEdge closestEdge;

                        // An existing vertex within a quarter of the clamped edge length replaces
                        // the computed apex, so a mesh point is reused instead of a new one being
                        // added.
                        face.ClosestVertex(interpolatedvertex, edgeLength / 4, out closestEdge);

                        if (closestEdge != null)
                        {
                            lBife = closestEdge.StartVertex;
                            foundVertex = lBife;
                            interpolatedvertex = lBife.Point;
                        }
                        IwVector3d lStart = lEdge.StartPoint;
                        IwVector3d lEnd = lEdge.EndPoint;

                        IwPolyEdge foundEdge;

                        // If any vertex lies inside the triangle formed by the edge and the apex,
                        // the apex snaps to the start vertex of foundEdge instead.
                        face.FindVerticesInTriangle(lStart, lEnd, interpolatedvertex, null, null, splitEdges, out foundEdge);
                        if (splitEdges.Size > 0)
                        {
                            lBife = foundEdge.StartVertex;
                            foundVertex = lBife;
                            interpolatedvertex = lBife.Point;
                        }

                        // A crossing on the segment from either end of the edge to the apex
                        // excludes lEdge, so the next pass picks another edge; the exclusion lasts
                        // until an apex is accepted, which resets every flag.
                        face.IntersectSegment(lStart, interpolatedvertex, face.Tolerance, compPoints, compEdges, null);

                        if (compPoints.Size > 0)
                        {
                            includedEdge[lEdge.UserIndex1] = false;
                        }
                        else
                        {
                            face.IntersectSegment(lEnd, interpolatedvertex, face.Tolerance, compPoints, compEdges, null);
                            if (compPoints.Size > 0)
                            {
                                includedEdge[lEdge.UserIndex1] = false;
                            }
                            else
                            {
                                // A fresh apex becomes a vertex through a single-vertex loop
                                // inside the face before edges can join it.
                                if (foundVertex == null)
                                {
                                    IwPolyVertex lPVert;
                                    IwPolyEdge lPEdge;
                                    IwPolyLoop lPoly;
                                    face.MakeSingleVertexLoop(interpolatedvertex, face.Tolerance, out lPVert, out lPEdge, out lPoly);
                                    IwAssert.NotNull(lPVert);
                                    foundVertex = lPVert;
                                }

                                loopVertices.ReSet();

                                IwPolyEdge lPolyEdge1;
                                IwPolyEdge lPolyEdge2;

                                // Existing edges to either end of lEdge are reused; only the
                                // missing sides of the triangle are created.
                                foundVertex.FindPolyEdgeBetween(lEdge.StartVertex, out lPolyEdge1);
                                foundVertex.FindPolyEdgeBetween(lEdge.EndVertex, out lPolyEdge2);

                                if (lPolyEdge1 == null)
                                {
                                    IwPolyEdge lOffset;
                                    IwPolyLoop lPolyLoop;
                                    IwPolyFace lOffsetFaceCorrect;

                                    loopVertices.Add(foundVertex);
                                    loopVertices.Add(lEdge.StartVertex);

                                    face.PolyBrep.MakeEdgeInFace(face, foundVertex, lEdge.StartVertex, face.Tolerance,
                                                                          out lOffset, out lPolyLoop, out lOffsetFaceCorrect, false, false);
                                    IwAssert.NotNull(lOffset);

                                    // The new edge's radial partner takes the next slot in the
                                    // per-edge arrays, with depth one more than lEdge, so edges
                                    // from later fence steps score 360 higher per level.
                                    lOffset.Radial.UserIndex1 = includedEdge.Size;

                                    IwPolyEdge lOffsetCW = lOffset.Radial.CWPolyEdge;

                                    double newweigth1 = (lOffset.StartPoint.DistanceBetween(lOffset.EndPoint) +
                                                                                lOffsetCW.StartPoint.DistanceBetween(lOffsetCW.EndPoint)) / 2;
                                    weights.Add(newweigth1);
                                    vMark.Add(0);
                                    includedEdge.Add(true);
                                    depth.Add(depth[lEdge.UserIndex1] + 1);
                                    // When making the edge splits the face, both faces go onto the
                                    // stack and the split-off face is recorded; all edges are
                                    // re-included, and continue restarts the edge search on the
                                    // same face variable without creating the second side.
                                    if (lOffsetFaceCorrect != null)
                                    {
                                        pendingfaces.Add(lOffsetFaceCorrect);
                                        rNewFaces.Add(lOffsetFaceCorrect);

                                        pendingfaces.Add(face);

                                        for (int i = 0; i < includedEdge.Size; i++)
                                        {
                                            includedEdge[i] = true;
                                        }
                                        continue;
                                    }
                                }

                                // The second side follows the first, but it pushes only the
                                // split-off face, not the current one, and it always falls through
                                // to the flag reset.
                                if (lPolyEdge2 == null)
                                {
                                    IwPolyEdge lOffset1;
                                    IwPolyLoop lPolyLoop1;
                                    IwPolyFace lOffsetFaceCorrect;

                                    loopVertices.Add(foundVertex);
                                    loopVertices.Add(lEdge.EndVertex);

                                    face.PolyBrep.MakeEdgeInFace(face, foundVertex, lEdge.EndVertex, face.Tolerance,
                                                                          out lOffset1, out lPolyLoop1, out lOffsetFaceCorrect, false, false);
                                    IwAssert.NotNull(lOffset1);

                                    if (lOffsetFaceCorrect != null)
                                    {
                                        pendingfaces.Add(lOffsetFaceCorrect);
                                        rNewFaces.Add(lOffsetFaceCorrect);

                                    }
                                    lOffset1.Radial.UserIndex1 = includedEdge.Size;
                                    IwPolyEdge lOffsetCW = lOffset1.Radial.CWPolyEdge;

                                    double newweight1 = (lOffset1.StartPoint.DistanceBetween(lOffset1.EndPoint) +
                                                                                    lOffsetCW.StartPoint.DistanceBetween(lOffsetCW.EndPoint)) / 2;
                                    weights.Add(newweight1);
                                    vMark.Add(0);
                                    includedEdge.Add(true);
                                    depth.Add(depth[lEdge.UserIndex1] + 1);
                                }
                                // After an apex is accepted, every exclusion is cleared, so edges
                                // rejected earlier are scored again on the next pass.
                                for (int i = 0; i < includedEdge.Size; i++)
                                {
                                    includedEdge[i] = true;
                                }
                            }
                        }
                    } // if nMinMark == marktrianged 
                }
                #endregion
            }  // while pendingfaces.size > 0
            // Reached when the stack is empty; failures surface only through the planar fallback's
            // status.
            return IwStatus.Success;
        }

        #endregion

        /// <summary>
        /// Splits the 3D poly edge behind a UV poly edge at the point on its UV trim curve closest
        /// to crPointToSplit, and sets rbSegmentIsSplit only after the split call runs. It returns
        /// without splitting when no trim curve can be made, no TessAux is found, the solver finds
        /// nothing, the parameter falls in the end proximity band, or the point is within tolerance
        /// of an end.
        /// </summary>
        public void TrySplitSegment(IwPolyEdge pPEdgeToSplit, IwVector3d crPointToSplit, double dEndPointProximityPercentage, out bool rbSegmentIsSplit)
        {
            rbSegmentIsSplit = false;

            //Fixup UV curve
            if (GetEdgeuseOfUVPolyEdge(pPEdgeToSplit) == null)
            {
                  IwAssert.Fails();
            }

            IwCurve crv = GetEdgeuseOfUVPolyEdge(pPEdgeToSplit).UVTrimCurve;
            // A missing UV trim curve is built on demand and stored on the edgeuse with its trim
            // tolerance, so later calls reuse it.
            if (crv == null)
            {
                GetEdgeuseOfUVPolyEdge(pPEdgeToSplit).CreateUVTrimCurve(out double dTrimTolerance, out crv);
                if (crv != null)
                {
                    GetEdgeuseOfUVPolyEdge(pPEdgeToSplit).SetUVTrimCurve(crv, dTrimTolerance);
                }
            }

            if (crv == null)
            {
                return;
            }

            //Solve for closest point on crv
            IwSolutionArray aSolutions = new IwSolutionArray(16);

            //prefetch tessaux
            TessAux tessaux = GetTessAuxFromShadowPE(GetShadowPolyEdgeFromUVPE(pPEdgeToSplit));
            if (tessaux == null)
            {
                return;
            }


            IwExtent1d intervalToSearch = GetUVCurveIntervalOfVPolyEdge(pPEdgeToSplit); ;
            IwVector3d searchPoint = new IwVector3d(crPointToSplit);

            // One global minimization of distance to searchPoint over the edge's UV interval, with
            // tolerance 1e-12; only the first solution's start parameter is used.
            crv.GlobalPointSolve(intervalToSearch, IwSolverOperationType.Minimize, searchPoint, 1e-12, null, null, IwSolutionRequestedType.Single, aSolutions);

            if (aSolutions.Size == 0)
            {
                return;
            }
            IwSolution aSolution = aSolutions[0];
            double dSolvedParameter = aSolution.m_vStart[0];


            //Check if split point is close to existing end point with respect to dEndPointProximityPercentage
            double dStartParamProximity = intervalToSearch.Evaluate(dEndPointProximityPercentage * 0.01);
            double dEndParamProximity = intervalToSearch.Evaluate(1.0 - (dEndPointProximityPercentage * 0.01));

            if (dSolvedParameter < dStartParamProximity || dSolvedParameter > dEndParamProximity)
            {
                return;
            }

            // check to see if reported point is within tolerance of 
            // start or end vertex.  
            //if so, don't split, just exit - its already split
            IwPolyEdge p3dPolyEdge = pPEdgeToSplit.m_pAuxData as IwPolyEdge;

            // The 3D edge is evaluated at the solved trim curve parameter and compared with its
            // own end points, using its own tolerance.
            IwVector3d s = p3dPolyEdge.Evaluate(dSolvedParameter);
            double dStartDist = s.DistanceBetween(p3dPolyEdge.StartPoint);
            double dEndDist = s.DistanceBetween(p3dPolyEdge.EndPoint);

            if (dStartDist < p3dPolyEdge.Tolerance)
            {
                return;
            }

            if (dEndDist < p3dPolyEdge.Tolerance)
            {
                return;
            }

            IwPolyEdge lStart = null;
            IwPolyEdge lEnd = null;

            IwPolyVertex v;

            // MakeVertexSplitPolyEdge3D does the split on the 3D edge's poly brep; its output
            // edges and vertex are not used here.
            MakeVertexSplitPolyEdge3D(null, p3dPolyEdge.PolyBrep, p3dPolyEdge, dSolvedParameter, out lStart, out lEnd, out v);

            rbSegmentIsSplit = true;
        }

        /// <summary>
        /// Measures how far a 3D poly edge's ends lie from the surface points at the given UV ends,
        /// swapping the surface ends for opposite orientation; rdDist is the larger of the two
        /// gaps, so gaps of 0.01 and 0.03 give 0.03.
        /// </summary>
        public void Validate3dPolyEdgeAux(IwVector3d sStartUV, IwVector3d sEndUV, IwSurface pSurface, IwOrientationType eOrientation, IwPolyEdge p3dPolyEdge, out double rdDist)
        {
            IwVector3d sStart, sEnd;
            pSurface.EvaluatePoint(new IwVector2d(sStartUV), out sStart);
            pSurface.EvaluatePoint(new IwVector2d(sEndUV), out sEnd);
            if (eOrientation == IwOrientationType.OppositeOrientation)
            {
                IwMath.Swap(ref sStart, ref sEnd);
            }
            rdDist = Math.Max(p3dPolyEdge.StartPoint.DistanceBetween(sStart), p3dPolyEdge.EndPoint.DistanceBetween(sEnd));
        }

        /// <summary>
        /// Stores the edgeuse directly in m_pAuxData, replacing whatever was there; a null poly
        /// edge only reports a message.
        /// </summary>
        public void SetPolyEdgeEU(IwPolyEdge pPolyEdge, IwEdgeuse pEdgeuse)
        {
            if (pPolyEdge == null)
            {
                IwAssert.Message("Invalid argument");
                return;
            }
            // set the first poly edge to point to the edge
            // by convention, of the edgeuse.
            // in both uv and 3d meshes
            pPolyEdge.m_pAuxData = pEdgeuse;

        }

        /// <summary>
        /// Follows two links: the UV poly edge's m_pAuxData must be a 3D poly edge, and that edge's
        /// m_pAuxData must be a TessAux. Any missing or mistyped link gives null, since the as
        /// casts do not throw.
        /// </summary>
        public static IwEdgeuse GetEdgeuseOfUVPolyEdge(IwPolyEdge pPolyEdge)
        {

            if (pPolyEdge == null)
            {
                IwAssert.Message("Invalid argument");
                return null;
            }

            if (pPolyEdge.m_pAuxData == null)
            {
                return null;
            }

            // obtain first poly edge
            IwPolyEdge p3dPolyEdge = pPolyEdge.m_pAuxData as IwPolyEdge;

            if (p3dPolyEdge == null)
            {

                return null;
            }

            TessAux tessAux3d = p3dPolyEdge.m_pAuxData as TessAux;

            if (tessAux3d == null)
            {
                return null;
            }

            return (tessAux3d.edgeuse);
        }

        /// <summary>
        /// Maps the TessAux interval, read as fractions, onto the trim curve's natural interval; a
        /// null argument, a missing link or a missing trim curve returns a default-constructed
        /// extent.
        /// </summary>
        public static IwExtent1d GetUVCurveIntervalOfVPolyEdge(IwPolyEdge pPolyEdge)
        {
            IwExtent1d tReturn = new IwExtent1d();

            if (pPolyEdge == null)
            {
                IwAssert.Message("Invalid argument");
                return tReturn;
            }

            // retrieve the uv edge
            // obtain first poly edge
            IwPolyEdge p3dPolyEdge = pPolyEdge.m_pAuxData as IwPolyEdge;

            if (p3dPolyEdge == null)
            {

                return tReturn;
            }

            //obtain tessaux
            TessAux tessAux3d = p3dPolyEdge.m_pAuxData as TessAux;

            if (tessAux3d == null)
            {
                return tReturn;
            }

            double start = tessAux3d.interval.Min;
            double end = tessAux3d.interval.Max;

            // Opposite orientation mirrors the fractions: [0.2, 0.5] becomes [0.5, 0.8], which
            // keeps start below end.
            if (tessAux3d.edgeuse.Orientation == IwOrientationType.OppositeOrientation)
            {
                double dTemp = start;
                start = 1.0 - end;
                end = 1.0 - dTemp;
            }

            IwCurve crv = tessAux3d.edgeuse.UVTrimCurve;
            if (crv == null)
            {
                return tReturn;
            }

            tReturn.SetMinMax(crv.NaturalInterval.Evaluate(start), crv.NaturalInterval.Evaluate(end));
            return tReturn;
        }


        public static IwVertexuse GetPolyEdgeVU(IwPolyEdge pPolyEdge)
        {
            return null;
        }


        /// <summary>
        /// Orders edges by m_sortValue; CompareTo unboxes its argument, so anything other than an
        /// IwLinearSortedEdge throws.
        /// </summary>
        public struct IwLinearSortedEdge : IComparable
        {
            public double m_sortValue;
            public IwPolyEdge m_edge;
            public IwLinearSortedEdge(double value, IwPolyEdge edge)
            {
                m_sortValue = value;
                m_edge = edge;
            }

            public int CompareTo(object otherSortEdge)
            {
                IwLinearSortedEdge other = (IwLinearSortedEdge)otherSortEdge;
                return (this.m_sortValue.CompareTo(other.m_sortValue));
            }
        }

        /// <summary>
        /// Largest 3D step that meets both a chord height tolerance and an angle tolerance in
        /// radians on a circle of the given radius; a tolerance at or below 1e-12 is skipped, and
        /// if both are skipped the large start value is returned. For radius 10 and chord height
        /// 0.1 the chord is 2·sqrt(100 − 98.01) ≈ 2.82; an angle of 0.1 gives 2·sin(0.05)·10 ≈
        /// 1.00, so the result is about 1.00.
        /// </summary>
        public static double my_3d_step_estimate(double dRadiusOfCurvature, double dChordHeightTolerance, double dAngleTolerance)
        {
            double dStepSizeA = 1.7976931348623158e+307;

            // if the actual mesh tolerance is too small, don't even use it
            if (dChordHeightTolerance > 1e-12)
            {
                double dDelta = dRadiusOfCurvature - dChordHeightTolerance;
                // Chord whose sagitta equals the chord height tolerance; Abs keeps the root real
                // when the tolerance exceeds twice the radius.
                double dA = 2.0 * IwMath.Sqrt(Math.Abs(dRadiusOfCurvature * dRadiusOfCurvature - dDelta * dDelta));
                dStepSizeA = Math.Min(dStepSizeA, dA);
            }

            // and same for the angular tolerance
            if (dAngleTolerance > 1e-12)
            {
                double dB = 2.0 * Math.Sin(dAngleTolerance / 2.0) * dRadiusOfCurvature;
                if (dB > 0.0)
                {
                    dStepSizeA = Math.Min(dStepSizeA, dB);
                }
            }

            return (dStepSizeA);

        }


        /// <summary>
        /// Find a good UV step size for a mesh along the given extent of a bspline curve. 
        /// </summary>
        public static double my_estimate_step(IwExtent1d crInterval, IwVector3d[] aPVV, double dChordHeightTolerance, double dAngleTolerance)
        {
            // straight line case, step as big as you want
            if (IwMath.IsZero(aPVV[2].Length()))
            {
                // aPVV must hold at least three vectors. A zero-length aPVV[2] counts as a
                // straight line and returns the full interval width; otherwise the radius is 1
                // over the length of aPVV[2], the angle tolerance is converted from degrees, and
                // the 3D step is multiplied by the length of aPVV[1].
                return crInterval.Max - crInterval.Min;
            }

            // else classic definition of curvature, convert the angular tol to radians...
            return my_3d_step_estimate(1.0 / aPVV[2].Length(), dChordHeightTolerance, dAngleTolerance * Math.PI / 180.0) * aPVV[1].Length();

        }

        /// <summary>
        /// Appends the parameter and aPVV[0] to whichever output lists are non-null.
        /// </summary>
        public static void my_output(IwVector3d[] aPVV, double dParameter, IwTArray<double> pParameters, IwTArray<IwVector3d> pPoints)
        {

            if (pParameters != null)
            {
                pParameters.Add(dParameter);
            }

            if (pPoints != null)
            {
                pPoints.Add(aPVV[0]);
            }

        }

        /// <summary>
        /// Insert a new values in an increasing list.
        /// </summary>
        /// <param name="rDoubleArray">Sorted list to insert into</param>
        /// <param name="dNewDouble">Value to insert</param>
        public static void my_insert_sorted_breaks(IwTArray<double> rDoubleArray, double dNewDouble)
        {
            // insert new value
            for (int i = 0; i < rDoubleArray.Size; i++)
            {
                // check for same
                if (IwMath.AreSame(dNewDouble, rDoubleArray[i]))
                {
                    // The list must already be increasing; a value IwMath.AreSame judges equal to
                    // an entry is dropped, so no near duplicates are added.
                    return;
                }

                // its smaller, so we scored an insertion spot
                if (dNewDouble < rDoubleArray[i])
                {
                    // Inserting before the first larger entry keeps the order; for example, 0.25
                    // goes into [0, 0.5, 1] at index 1.
                    rDoubleArray.InsertAt(i, dNewDouble);
                    return;
                }
            }

            // its bigger than all, so add it to the end

            rDoubleArray.Add(dNewDouble);

        }
    }
}
