/*
 * Writes the tessellation of one B-rep face to an output callback, in whatever form the callback's
 * output type asks for. Wireframe types go straight to OutputFaceWireframe. Every other type reads
 * the face's entry in m_faceCaches, which is either a grid of U and V parameter values or a UV
 * poly-brep, and turns it into parallel arrays of positions, UVs, normals and vertex references.
 * Those arrays are static scratch fields shared by every call; they are created on first use and
 * reset for each face, and poly vertices find their slot through UserIndex1. The arrays then feed
 * a poly-brep, an indexed mesh, or strips, fans, quadrilaterals and single polygons, with winding
 * and normals flipped when the face's shell does not bound the brep's infinite region.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwTess : IwAObject
    {
        /// <summary>
        /// Every return statement yields IwStatus.Success, so callers learn nothing from the
        /// status; the real result is the sequence of calls made on rPolygonOutput. The face's
        /// entry in m_faceCaches must be non-null for anything beyond wireframe to be written.
        /// </summary>
        public IwStatus OutputFacePolygons(IwFace pFace, IwPolygonOutputCallback rPolygonOutput)
        {
            // The four wireframe output types all take this same early exit. No surface cache,
            // scratch array or StartFace/EndFace pair from this method is involved for them.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.AllPolygonEdges)
            {
                this.OutputFaceWireframe(pFace, rPolygonOutput);
                return IwStatus.Success;
            }
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.BoundaryEdges)
            {
                this.OutputFaceWireframe(pFace, rPolygonOutput);
                return IwStatus.Success;
            }
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.BoundaryAndSilhouetteEdges)
            {
                this.OutputFaceWireframe(pFace, rPolygonOutput);
                return IwStatus.Success;
            }
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.AllNonPlanarEdges)
            {
                this.OutputFaceWireframe(pFace, rPolygonOutput);
                return IwStatus.Success;
            }
            // bInverted is set when the shell holding the face's upward faceuse bounds a region
            // other than the brep's infinite one. Every branch below reads it. Grid normals are
            // negated, mesh triangles are reversed with their edge slots repaired, and strip, fan,
            // quad and polygon vertex lists are reordered, so the output faces the opposite way.
            IwFaceuse pUpwardFaceuse = pFace.UpwardFaceuse;
            bool bInverted = false;
            if(pUpwardFaceuse.Shell.Region != pFace.Brep.InfiniteRegion)
            {
                bInverted = true;
            }
            IwSurface pSurface = pFace.Surface;
            IwExtent2d sUVDomain = pFace.UVDomain;
            // A null cache entry ends the call with Success before StartFace is ever called, so
            // the callback receives nothing for this face.
            IwTessSrfCache pSrfCache = this.m_faceCaches[pFace];
            if(pSrfCache == null)
            {
                return IwStatus.Success;
            }
            // The sixteen static arrays are created together, so testing s_pUVs alone decides for
            // all of them. The constructor numbers are only starting capacities; the arrays grow
            // through Add and Append and keep their storage between calls.
            if(IwTess.s_pUVs == null)
            {
                IwTess.s_pUVs = new IwTArray<IwVector2d>(1024);
                IwTess.s_pXYZs = new IwTArray<IwVector3d>(1024);
                IwTess.s_pNormals = new IwTArray<IwVector3d>(1024);
                IwTess.s_papVertices = new IwTArray<IwVertex>(1024);
                IwTess.s_papPolyFaces = new IwTArray<IwPolyFace>(256);
                IwTess.s_papPolyEdges = new IwTArray<IwPolyEdge>(16);
                IwTess.s_pUVPolyStripUVs = new IwTArray<IwVector2d>(256);
                IwTess.s_pUVPolyStripXYZs = new IwTArray<IwVector3d>(256);
                IwTess.s_pUVPolyStripNormals = new IwTArray<IwVector3d>(256);
                IwTess.s_pMeshFaceVertexCounts = new IwTArray<int>(64);
                IwTess.s_pMeshFaceVertexIndices = new IwTArray<int>(64);
                IwTess.s_pMeshFaceEdgeVisibilities = new IwTArray<bool>(64);
                IwTess.s_pMeshFaceEdgeuses = new IwTArray<IwEdgeuse>(64);
                IwTess.s_pFaceuseEdgeFaceIndices = new IwTArray<int>(64);
                IwTess.s_pFaceuseEdgeFaceVisibilities = new IwTArray<bool>(64);
                IwTess.s_pFaceuseEdgeuses = new IwTArray<IwEdgeuse>(64);
            }
            // The four per-vertex arrays must start empty for every face, because an array
            // position becomes a vertex index, both in the grid's index arithmetic and in
            // UserIndex1 below. Stale entries from a previous face would shift every index. The
            // mesh-building arrays are cleared later, separately in each branch.
            IwTess.s_pUVs.ReSet();
            IwTess.s_pXYZs.ReSet();
            IwTess.s_pNormals.ReSet();
            IwTess.s_papVertices.ReSet();
            IwTess.s_papPolyFaces.ReSet();
            IwTess.s_papPolyEdges.ReSet();
            IwTess.s_pUVPolyStripUVs.ReSet();
            IwTess.s_pUVPolyStripXYZs.ReSet();
            IwTess.s_pUVPolyStripNormals.ReSet();
            // The grid branch is taken when the cache holds U parameter values. It then reads
            // m_pVPoints as well, so the cache is expected to fill both lists together.
            if(pSrfCache.m_pUPoints != null)
            {
                int iUCount = pSrfCache.m_pUPoints.Size;
                double[] pUValues = pSrfCache.m_pUPoints.DataArray;
                int iVCount = pSrfCache.m_pVPoints.Size;
                double[] pVValues = pSrfCache.m_pVPoints.DataArray;
                IwVector2d sUV = default(IwVector2d);
                // Points are stored U-major: the outer loop walks U and the inner loop walks V, so
                // grid point (iU, iV) lands at flat index iU * iVCount + iV. With 3 U values and 4
                // V values there are 12 entries, and point (1, 2) sits at index 6. The triangle
                // loop addresses these entries through sIndexer[iU, iV].
                for(int iU = 0; iU < iUCount; iU++)
                {
                    sUV.x = pUValues[iU];
                    for(int iV = 0; iV < iVCount; iV++)
                    {
                        sUV.y = pVValues[iV];
                        IwVector3d sPoint;
                        IwVector3d sNormal;
                        // Only the Normal performance setting uses the approximate evaluation;
                        // every other setting takes the exact EvaluateNormal. Both return the
                        // point and the normal together.
                        if(this.TessellationPerformance == Performance.IwTessPerformanceType.Normal)
                        {
                            pSurface.EvaluateNormalApprox(sUV, true, true, out sPoint, out sNormal);
                        }
                        else
                        {
                            pSurface.EvaluateNormal(sUV, true, true, out sPoint, out sNormal);
                        }
                        // Negating here keeps normals consistent with the reversed triangle
                        // winding applied below to the same inverted faces.
                        if(bInverted)
                        {
                            sNormal = -sNormal;
                        }
                        IwTess.s_pNormals.Add(sNormal);
                        IwTess.s_pUVs.Add(sUV);
                        IwTess.s_pXYZs.Add(sPoint);
                        // A null is added for every grid point so that s_papVertices stays the
                        // same length as the other three arrays, which OutputToPolyBrep receives
                        // side by side.
                        IwTess.s_papVertices.Add(null);
                    }
                }
                IwTess.s_pMeshFaceVertexCounts.ReSet();
                IwTess.s_pMeshFaceVertexIndices.ReSet();
                IwTess.s_pMeshFaceEdgeVisibilities.ReSet();
                IwTess.s_pMeshFaceEdgeuses.ReSet();
                IwTess.s_pFaceuseEdgeFaceIndices.ReSet();
                IwTess.s_pFaceuseEdgeFaceVisibilities.ReSet();
                IwTess.s_pFaceuseEdgeuses.ReSet();
                IwArrayIndexer sIndexer = new IwArrayIndexer(iUCount, iVCount);
                IwEdgeuse pBottomEdgeuse = null;
                IwEdgeuse pRightEdgeuse = null;
                IwEdgeuse pTopEdgeuse = null;
                IwEdgeuse pLeftEdgeuse = null;
                // The face's edgeuses are gathered into s_pMeshFaceEdgeuses only as a working list
                // for naming the sides. The list is cleared again before the triangles start
                // appending their own edgeuses to it.
                pFace.UpwardFaceuse.GetEdgeuses(IwTess.s_pMeshFaceEdgeuses);
                // With four edgeuses, the side whose two endpoints share y while x rises is taken
                // as the bottom. RotateArray is relied on to bring that edgeuse to slot 0. Slots 0
                // to 3 are then read as bottom, right, top and left, so GetEdgeuses must return
                // them in loop order around the face.
                if(IwTess.s_pMeshFaceEdgeuses.Size == 4)
                {
                    bool bFoundBottom = false;
                    for(int iEdge = 0; iEdge < IwTess.s_pMeshFaceEdgeuses.Size; iEdge++)
                    {
                        IwVector3d sStart;
                        IwVector3d sEnd;
                        // Normalized parameters 0 and 1 give each edgeuse's two endpoints. The
                        // 1e-12 margin means x must rise by more than that amount, so a side whose
                        // endpoints nearly coincide in x does not count as the bottom.
                        IwTess.s_pMeshFaceEdgeuses[iEdge].NormalizedEvaluate(0.0, true, out sStart);
                        IwTess.s_pMeshFaceEdgeuses[iEdge].NormalizedEvaluate(1.0, true, out sEnd);
                        if(IwMath.AreSame(sStart.y, sEnd.y) && sStart.x < sEnd.x - 1e-12)
                        {
                            bFoundBottom = true;
                            if(iEdge == 0)
                            {
                                break;
                            }
                            IwTess.s_pMeshFaceEdgeuses.RotateArray(iEdge);
                        }
                    }
                    if(bFoundBottom)
                    {
                        pBottomEdgeuse = IwTess.s_pMeshFaceEdgeuses[0];
                        pRightEdgeuse = IwTess.s_pMeshFaceEdgeuses[1];
                        pTopEdgeuse = IwTess.s_pMeshFaceEdgeuses[2];
                        pLeftEdgeuse = IwTess.s_pMeshFaceEdgeuses[3];
                    }
                    else
                    {
                        // If no side qualifies as the bottom, the assertion fires and all four
                        // side variables stay null. Boundary triangles then still get visible
                        // flags but carry null edgeuses.
                        IwAssert.Fails(A.ac.ij(54051));
                    }
                }
                // With three edgeuses, each side is classified by its own direction rather than
                // its position: same y with x rising is bottom, same y with x falling is top, same
                // x with y rising is right, and same x with y falling is left. For example,
                // endpoints (0,0) to (1,0) give the bottom and (1,1) to (0,1) give the top. One
                // role stays null, and a side matching no rule gets no role.
                if(IwTess.s_pMeshFaceEdgeuses.Size == 3)
                {
                    for(int iEdge = 0; iEdge < IwTess.s_pMeshFaceEdgeuses.Size; iEdge++)
                    {
                        IwVector3d sStart;
                        IwTess.s_pMeshFaceEdgeuses[iEdge].NormalizedEvaluate(0.0, true, out sStart);
                        IwVector3d sEnd;
                        IwTess.s_pMeshFaceEdgeuses[iEdge].NormalizedEvaluate(1.0, true, out sEnd);
                        if(IwMath.AreSame(sStart.y, sEnd.y) && sStart.x < sEnd.x - 1e-12)
                        {
                            pBottomEdgeuse = IwTess.s_pMeshFaceEdgeuses[iEdge];
                        }
                        else if(IwMath.AreSame(sStart.y, sEnd.y) && sStart.x > sEnd.x + 1e-12)
                        {
                            pTopEdgeuse = IwTess.s_pMeshFaceEdgeuses[iEdge];
                        }
                        else if(IwMath.AreSame(sStart.x, sEnd.x) && sStart.y < sEnd.y - 1e-12)
                        {
                            pRightEdgeuse = IwTess.s_pMeshFaceEdgeuses[iEdge];
                        }
                        else if(IwMath.AreSame(sStart.x, sEnd.x) && sStart.y > sEnd.y + 1e-12)
                        {
                            pLeftEdgeuse = IwTess.s_pMeshFaceEdgeuses[iEdge];
                        }
                    }
                }
                // Emptied so that the per-triangle edgeuses appended below start at index 0 and
                // line up with s_pMeshFaceVertexCounts and s_pMeshFaceVertexIndices.
                IwTess.s_pMeshFaceEdgeuses.ReSet();
                // Each grid cell with corners a = (iU-1, iV-1), b = (iU, iV-1), c = (iU, iV) and d
                // = (iU-1, iV) becomes two triangles, a-b-c and a-c-d. In both, slot i of the
                // visibility and edgeuse lists describes the edge from vertex i to vertex i+1,
                // wrapping round, so the shared diagonal a-c is never visible. A grid of 3 by 4
                // values gives 2 * 3 cells and 12 triangles.
                for(int iU = 1; iU < iUCount; iU++)
                {
                    for(int iV = 1; iV < iVCount; iV++)
                    {
                        IwTess.s_pFaceuseEdgeFaceIndices.ReSet();
                        IwTess.s_pFaceuseEdgeFaceVisibilities.ReSet();
                        IwTess.s_pFaceuseEdgeuses.ReSet();
                        IwTess.s_pFaceuseEdgeFaceIndices.Add(sIndexer[iU - 1, iV - 1]);
                        IwTess.s_pFaceuseEdgeFaceIndices.Add(sIndexer[iU, iV - 1]);
                        IwTess.s_pFaceuseEdgeFaceIndices.Add(sIndexer[iU, iV]);
                        IwTess.s_pFaceuseEdgeFaceVisibilities.Add(false);
                        IwTess.s_pFaceuseEdgeFaceVisibilities.Add(false);
                        IwTess.s_pFaceuseEdgeFaceVisibilities.Add(false);
                        IwTess.s_pFaceuseEdgeuses.Add(null);
                        IwTess.s_pFaceuseEdgeuses.Add(null);
                        IwTess.s_pFaceuseEdgeuses.Add(null);
                        // Only cells in the first V column have a-b on the bottom side, and only
                        // cells in the last U row have b-c on the right side, so only those slots
                        // become visible and take the matching edgeuse. A 2 by 2 grid has one
                        // cell, which sets all four boundary slots across its two triangles.
                        if(iV == 1)
                        {
                            IwTess.s_pFaceuseEdgeFaceVisibilities[0] = true;
                            IwTess.s_pFaceuseEdgeuses[0] = pBottomEdgeuse;
                        }
                        if(iU == iUCount - 1)
                        {
                            IwTess.s_pFaceuseEdgeFaceVisibilities[1] = true;
                            IwTess.s_pFaceuseEdgeuses[1] = pRightEdgeuse;
                        }
                        // Reversing [a, b, c] gives [c, b, a], whose edges c-b, b-a and a-c were
                        // old slots 1, 0 and 2. Swapping slots 0 and 1 therefore keeps each flag
                        // and edgeuse on the same geometric edge, while slot 2, the diagonal,
                        // stays where it is.
                        if(bInverted)
                        {
                            IwTess.s_pFaceuseEdgeFaceIndices.ReverseArray();
                            bool bSwapVisible = IwTess.s_pFaceuseEdgeFaceVisibilities[0];
                            IwTess.s_pFaceuseEdgeFaceVisibilities[0] = IwTess.s_pFaceuseEdgeFaceVisibilities[1];
                            IwTess.s_pFaceuseEdgeFaceVisibilities[1] = bSwapVisible;
                            IwEdgeuse pSwapEdgeuse = IwTess.s_pFaceuseEdgeuses[0];
                            IwTess.s_pFaceuseEdgeuses[0] = IwTess.s_pFaceuseEdgeuses[1];
                            IwTess.s_pFaceuseEdgeuses[1] = pSwapEdgeuse;
                        }
                        // Each triangle appends exactly three entries to the index, visibility and
                        // edgeuse lists and a 3 to the counts. This keeps the combined lists
                        // aligned in runs of three.
                        IwTess.s_pMeshFaceVertexCounts.Add(3);
                        IwTess.s_pMeshFaceVertexIndices.Append(IwTess.s_pFaceuseEdgeFaceIndices);
                        IwTess.s_pMeshFaceEdgeVisibilities.Append(IwTess.s_pFaceuseEdgeFaceVisibilities);
                        IwTess.s_pMeshFaceEdgeuses.Append(IwTess.s_pFaceuseEdgeuses);
                        IwTess.s_pFaceuseEdgeFaceIndices.ReSet();
                        IwTess.s_pFaceuseEdgeFaceVisibilities.ReSet();
                        IwTess.s_pFaceuseEdgeuses.ReSet();
                        IwTess.s_pFaceuseEdgeFaceIndices.Add(sIndexer[iU - 1, iV - 1]);
                        IwTess.s_pFaceuseEdgeFaceIndices.Add(sIndexer[iU, iV]);
                        IwTess.s_pFaceuseEdgeFaceIndices.Add(sIndexer[iU - 1, iV]);
                        IwTess.s_pFaceuseEdgeFaceVisibilities.Add(false);
                        IwTess.s_pFaceuseEdgeFaceVisibilities.Add(false);
                        IwTess.s_pFaceuseEdgeFaceVisibilities.Add(false);
                        IwTess.s_pFaceuseEdgeuses.Add(null);
                        IwTess.s_pFaceuseEdgeuses.Add(null);
                        IwTess.s_pFaceuseEdgeuses.Add(null);
                        // In the second triangle a-c-d, slot 1 is edge c-d, which lies on the top
                        // side only in the last V column. Slot 2 is edge d-a, which lies on the
                        // left side only in the first U row.
                        if(iV == iVCount - 1)
                        {
                            IwTess.s_pFaceuseEdgeFaceVisibilities[1] = true;
                            IwTess.s_pFaceuseEdgeuses[1] = pTopEdgeuse;
                        }
                        if(iU == 1)
                        {
                            IwTess.s_pFaceuseEdgeFaceVisibilities[2] = true;
                            IwTess.s_pFaceuseEdgeuses[2] = pLeftEdgeuse;
                        }
                        // Reversing [a, c, d] gives [d, c, a], with edges d-c, c-a and a-d taken
                        // from old slots 1, 0 and 2. The same swap of slots 0 and 1 is all that is
                        // needed.
                        if(bInverted)
                        {
                            IwTess.s_pFaceuseEdgeFaceIndices.ReverseArray();
                            bool bSwapVisible = IwTess.s_pFaceuseEdgeFaceVisibilities[0];
                            IwTess.s_pFaceuseEdgeFaceVisibilities[0] = IwTess.s_pFaceuseEdgeFaceVisibilities[1];
                            IwTess.s_pFaceuseEdgeFaceVisibilities[1] = bSwapVisible;
                            IwEdgeuse pSwapEdgeuse = IwTess.s_pFaceuseEdgeuses[0];
                            IwTess.s_pFaceuseEdgeuses[0] = IwTess.s_pFaceuseEdgeuses[1];
                            IwTess.s_pFaceuseEdgeuses[1] = pSwapEdgeuse;
                        }
                        IwTess.s_pMeshFaceVertexCounts.Add(3);
                        IwTess.s_pMeshFaceVertexIndices.Append(IwTess.s_pFaceuseEdgeFaceIndices);
                        IwTess.s_pMeshFaceEdgeVisibilities.Append(IwTess.s_pFaceuseEdgeFaceVisibilities);
                        IwTess.s_pMeshFaceEdgeuses.Append(IwTess.s_pFaceuseEdgeuses);
                    }
                }
                // For poly-brep output, OutputToPolyBrep receives the grid's four per-vertex
                // arrays.
                if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.CreateAPolyBrep)
                {
                    this.OutputToPolyBrep(pFace, rPolygonOutput, IwTess.s_pXYZs, IwTess.s_pUVs, IwTess.s_pNormals, IwTess.s_papVertices);
                    return IwStatus.Success;
                }
                // Every other output type gets the grid as one indexed mesh between StartFace and
                // EndFace. s_pMeshFaceVertexIndices fills three argument positions at once, so
                // each triangle corner uses a single index into the parallel s_pXYZs, s_pNormals
                // and s_pUVs arrays.
                rPolygonOutput.StartFace(pFace);
                rPolygonOutput.OutputMesh(IwTess.s_pMeshFaceVertexCounts, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pXYZs, IwTess.s_pNormals, IwTess.s_pUVs, pFace, IwTess.s_pMeshFaceEdgeVisibilities, IwTess.s_pMeshFaceEdgeuses, null);
                rPolygonOutput.EndFace();
                return IwStatus.Success;
            }
            // Without a U list, the cache must hold a UV poly-brep, whose point x and y are read
            // as u and v below. The assertion checks that it is present before its faces are
            // gathered.
            IwPolyBrep pUVPolyBrep = pSrfCache.m_pUVPolyBrep;
            IwAssert.NotNull(pUVPolyBrep);
            // sDoneFaces records UV poly faces already written or merged into a larger primitive.
            // Each later section skips these, and the final loop writes only what is left.
            // sDoneVertices gives each poly vertex exactly one slot in the per-vertex arrays, even
            // though it is reached from several edges.
            HashSet<IwPolyFace> sDoneFaces = new HashSet<IwPolyFace>();
            HashSet<IwPolyVertex> sDoneVertices = new HashSet<IwPolyVertex>();
            pUVPolyBrep.GetPolyFaces(IwTess.s_papPolyFaces);
            int iFaceCount = IwTess.s_papPolyFaces.Size;
            IwPolyFace[] pPolyFaces = IwTess.s_papPolyFaces.DataArray;
            IwVector3d sDefaultNormal = new IwVector3d(1.0, 1.0, 1.0);
            // Two passes run over the same faces. In pass 0, only start vertices whose UV edge
            // carries an XYZ poly edge in m_pAuxData are stored, using that edge's 3D start point;
            // all others are skipped without being marked done. Pass 1 stores the rest from the
            // surface, so vertices with a known 3D point get lower indices than evaluated ones.
            for(int iPass = 0; iPass < 2; iPass++)
            {
                for(int iFace = 0; iFace < iFaceCount; iFace++)
                {
                    pPolyFaces[iFace].GetPolyEdges(IwTess.s_papPolyEdges);
                    IwPolyEdge[] pPolyEdges = IwTess.s_papPolyEdges.DataArray;
                    int iEdgeCount = IwTess.s_papPolyEdges.Size;
                    // Faces with fewer than three edges contribute no vertices here, and no later
                    // section writes them either.
                    if(iEdgeCount >= 3)
                    {
                        for(int iEdge = 0; iEdge < iEdgeCount; iEdge++)
                        {
                            IwPolyEdge pPolyEdge = pPolyEdges[iEdge];
                            GetEdgeuseOfUVPolyEdge(pPolyEdge);
                            IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                            IwVector3d sPoint = default(IwVector3d);
                            IwVector3d sNormal = new IwVector3d(0.0, 0.0, 0.0);
                            IwVector2d sUV = default(IwVector2d);
                            if(!sDoneVertices.Contains(pStartVertex))
                            {
                                IwVector3d sStartPoint = pPolyEdge.StartPoint;
                                sUV.x = sStartPoint.x;
                                sUV.y = sStartPoint.y;
                                // The start point's x and y are read as u and v and clamped by the
                                // face's UV domain. The clamped value is the one evaluated on the
                                // surface and stored in s_pUVs.
                                sUV = sUVDomain.ClampPoint2d(sUV);
                                IwVertex pVertex = null;
                                // A null m_pAuxData, or one that is not a poly edge, gives null
                                // here and sends the vertex down the surface path.
                                IwPolyEdge pXYZPolyEdge = pPolyEdge.m_pAuxData as IwPolyEdge;
                                bool bHavePoint = false;
                                if(pXYZPolyEdge != null)
                                {
                                    // By pass 1, every vertex with an XYZ edge has already been
                                    // stored in pass 0 through this same edge, so reaching this
                                    // block then is treated as a failure.
                                    if(iPass == 1)
                                    {
                                        IwAssert.Fails();
                                    }
                                    sPoint = pXYZPolyEdge.StartPoint;
                                    bHavePoint = true;
                                    // The position comes from the XYZ edge, but when normals are
                                    // requested the normal still comes from the surface, and the
                                    // surface point returned alongside it is discarded. Without
                                    // the flag the normal stays (0,0,0).
                                    if(rPolygonOutput.GenerateNormalsFlag)
                                    {
                                        IwVector3d sSurfacePoint;
                                        sNormal = GetSurfaceNormal(pStartVertex, pSurface, sDefaultNormal, out sSurfacePoint);
                                        if(pFace.UpwardFaceuse.Shell.Region != pFace.Brep.InfiniteRegion)
                                        {
                                            sNormal = -sNormal;
                                        }
                                    }
                                }
                                if(!bHavePoint)
                                {
                                    // Skipping in pass 0 without touching sDoneVertices is what
                                    // lets pass 1 store this vertex.
                                    if(iPass == 0)
                                    {
                                        continue;
                                    }
                                    // When normals are requested, GetSurfaceNormal supplies both
                                    // the normal and the point, so no separate evaluation runs.
                                    // Otherwise the point comes from EvaluatePoint at the clamped
                                    // UV, and the normal stays zero.
                                    if(rPolygonOutput.GenerateNormalsFlag)
                                    {
                                        sNormal = GetSurfaceNormal(pStartVertex, pSurface, sDefaultNormal, out sPoint);
                                        bHavePoint = true;
                                        if(pFace.UpwardFaceuse.Shell.Region != pFace.Brep.InfiniteRegion)
                                        {
                                            sNormal = -sNormal;
                                        }
                                    }
                                    if(!bHavePoint)
                                    {
                                        pSurface.EvaluatePoint(sUV, out sPoint);
                                    }
                                }
                                // UserIndex1 receives the array size before the four Adds, which
                                // is exactly the slot the vertex's data is about to occupy. If 7
                                // vertices are already stored, this vertex gets 7, and its point,
                                // UV, normal and vertex entry all land at index 7. Every section
                                // below reads positions, normals and UVs through this index.
                                pStartVertex.UserIndex1 = IwTess.s_pXYZs.Size;
                                sDoneVertices.Add(pStartVertex);
                                IwTess.s_pXYZs.Add(sPoint);
                                IwTess.s_pUVs.Add(sUV);
                                IwTess.s_pNormals.Add(sNormal);
                                IwTess.s_papVertices.Add(pVertex);
                            }
                        }
                    }
                }
            }
            // As in the grid branch, poly-brep output receives only the four per-vertex arrays.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.CreateAPolyBrep)
            {
                this.OutputToPolyBrep(pFace, rPolygonOutput, IwTess.s_pXYZs, IwTess.s_pUVs, IwTess.s_pNormals, IwTess.s_papVertices);
                return IwStatus.Success;
            }
            // These static lists may still hold data from an earlier call, because only the grid
            // branch cleared them. They are emptied here before either mesh output type appends to
            // them.
            IwTess.s_pMeshFaceVertexCounts.ReSet();
            IwTess.s_pMeshFaceVertexIndices.ReSet();
            IwTess.s_pMeshFaceEdgeVisibilities.ReSet();
            IwTess.s_pMeshFaceEdgeuses.ReSet();
            IwTess.s_pFaceuseEdgeFaceIndices.ReSet();
            IwTess.s_pFaceuseEdgeFaceVisibilities.ReSet();
            IwTess.s_pFaceuseEdgeuses.ReSet();
            // TriangleMesh writes only faces with exactly three edges; faces with more edges are
            // marked done and left out of this output. An edge counts as visible exactly when
            // GetEdgeuseOfUVPolyEdge finds an edgeuse for it. Slot i again belongs to the edge
            // that starts at vertex i.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.TriangleMesh)
            {
                for(int iFace = 0; iFace < iFaceCount; iFace++)
                {
                    IwPolyFace pPolyFace = pPolyFaces[iFace];
                    if(!sDoneFaces.Contains(pPolyFace))
                    {
                        sDoneFaces.Add(pPolyFace);
                        pPolyFace.GetPolyEdges(IwTess.s_papPolyEdges);
                        int iEdgeCount = IwTess.s_papPolyEdges.Size;
                        IwPolyEdge[] pPolyEdges = IwTess.s_papPolyEdges.DataArray;
                        if(iEdgeCount >= 3 && iEdgeCount <= 3)
                        {
                            IwTess.s_pMeshFaceVertexCounts.Add(3);
                            IwTess.s_pFaceuseEdgeFaceIndices.ReSet();
                            IwTess.s_pFaceuseEdgeFaceVisibilities.ReSet();
                            IwTess.s_pFaceuseEdgeuses.ReSet();
                            for(int iEdge = 0; iEdge < iEdgeCount; iEdge++)
                            {
                                IwPolyEdge pPolyEdge = pPolyEdges[iEdge];
                                IwEdgeuse pEdgeuse = GetEdgeuseOfUVPolyEdge(pPolyEdge);
                                IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                                IwTess.s_pFaceuseEdgeFaceIndices.Add(pStartVertex.UserIndex1);
                                bool bVisible = true;
                                if(pEdgeuse == null)
                                {
                                    bVisible = false;
                                }
                                IwTess.s_pFaceuseEdgeFaceVisibilities.Add(bVisible);
                                IwTess.s_pFaceuseEdgeuses.Add(pEdgeuse);
                            }
                            // Reversing [p, q, r] gives [r, q, p], whose edges r-q, q-p and p-r
                            // were slots 1, 0 and 2. The same swap of slots 0 and 1 used for the
                            // grid keeps the flags and edgeuses on their edges.
                            if(bInverted)
                            {
                                IwTess.s_pFaceuseEdgeFaceIndices.ReverseArray(0, IwTess.s_pFaceuseEdgeFaceIndices.Size);
                                bool bSwapVisible = IwTess.s_pFaceuseEdgeFaceVisibilities[0];
                                IwTess.s_pFaceuseEdgeFaceVisibilities[0] = IwTess.s_pFaceuseEdgeFaceVisibilities[1];
                                IwTess.s_pFaceuseEdgeFaceVisibilities[1] = bSwapVisible;
                                IwEdgeuse pSwapEdgeuse = IwTess.s_pFaceuseEdgeuses[0];
                                IwTess.s_pFaceuseEdgeuses[0] = IwTess.s_pFaceuseEdgeuses[1];
                                IwTess.s_pFaceuseEdgeuses[1] = pSwapEdgeuse;
                            }
                            IwTess.s_pMeshFaceVertexIndices.Append(IwTess.s_pFaceuseEdgeFaceIndices);
                            IwTess.s_pMeshFaceEdgeVisibilities.Append(IwTess.s_pFaceuseEdgeFaceVisibilities);
                            IwTess.s_pMeshFaceEdgeuses.Append(IwTess.s_pFaceuseEdgeuses);
                        }
                    }
                }
                rPolygonOutput.StartFace(pFace);
                rPolygonOutput.OutputMesh(IwTess.s_pMeshFaceVertexCounts, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pXYZs, IwTess.s_pNormals, IwTess.s_pUVs, pFace, IwTess.s_pMeshFaceEdgeVisibilities, IwTess.s_pMeshFaceEdgeuses, null);
                rPolygonOutput.EndFace();
                return IwStatus.Success;
            }
            // QuadTriMesh writes faces with four or more edges whole, and tries to pair each
            // triangle with the neighbour across its longest edge to form a quad. Unlike
            // TriangleMesh, visibility here marks non-manifold edges, except that every edge of a
            // face with four or more edges is set visible.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.QuadTriMesh)
            {
                for(int iFace = 0; iFace < IwTess.s_papPolyFaces.Size; iFace++)
                {
                    IwPolyFace pPolyFace = IwTess.s_papPolyFaces[iFace];
                    if(!sDoneFaces.Contains(pPolyFace))
                    {
                        sDoneFaces.Add(pPolyFace);
                        pPolyFace.GetPolyEdges(IwTess.s_papPolyEdges);
                        if(IwTess.s_papPolyEdges.Size >= 3)
                        {
                            IwTess.s_pFaceuseEdgeFaceVisibilities.ReSet();
                            IwTess.s_pFaceuseEdgeFaceIndices.ReSet();
                            IwTess.s_pFaceuseEdgeuses.ReSet();
                            // Larger faces are walked with CCWPolyEdge starting from edge 0,
                            // adding the start vertex of each edge. Vertex i and slot i therefore
                            // describe the edge leaving vertex i.
                            if(IwTess.s_papPolyEdges.Size >= 4)
                            {
                                IwPolyEdge pPolyEdge = IwTess.s_papPolyEdges[0];
                                IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                                for(int iEdge = 0; iEdge < IwTess.s_papPolyEdges.Size; iEdge++)
                                {
                                    IwTess.s_pFaceuseEdgeFaceIndices.Add(pStartVertex.UserIndex1);
                                    IwTess.s_pFaceuseEdgeFaceVisibilities.Add(true);
                                    IwTess.s_pFaceuseEdgeuses.Add(GetEdgeuseOfUVPolyEdge(pPolyEdge));
                                    pPolyEdge = pPolyEdge.CCWPolyEdge;
                                    pStartVertex = pPolyEdge.StartVertex;
                                }
                                IwTess.s_pMeshFaceVertexCounts.Add(IwTess.s_papPolyEdges.Size);
                            }
                            else if(IwTess.s_papPolyEdges.Size == 3)
                            {
                                // Edge lengths here are measured between stored UVs. The minimum
                                // starts huge so that the first edge always replaces it; the
                                // maximum starts at zero, and the longest-edge index defaults to
                                // 0.
                                double dMinLengthSquared = 1.7976931348623158E+307;
                                int iLongestEdge = 0;
                                double dMaxLengthSquared = 0.0;
                                for(int iEdge = 0; iEdge < IwTess.s_papPolyEdges.Size; iEdge++)
                                {
                                    IwPolyEdge pPolyEdge = IwTess.s_papPolyEdges[iEdge];
                                    IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                                    IwPolyVertex pEndVertex = pPolyEdge.GetOtherVertex(pStartVertex);
                                    IwVector2d sDelta = IwTess.s_pUVs[pEndVertex.UserIndex1] - IwTess.s_pUVs[pStartVertex.UserIndex1];
                                    double dLengthSquared = sDelta.LengthSquared();
                                    if(dLengthSquared > dMaxLengthSquared)
                                    {
                                        dMaxLengthSquared = dLengthSquared;
                                        iLongestEdge = iEdge;
                                    }
                                    if(dLengthSquared < dMinLengthSquared)
                                    {
                                        dMinLengthSquared = dLengthSquared;
                                    }
                                }
                                // A triangle with an edge shorter than 1e-12 in UV (squared length
                                // below 1e-24) is skipped. Because it was already added to
                                // sDoneFaces, it is left out of this output altogether.
                                if(dMinLengthSquared < 1e-24)
                                {
                                    continue;
                                }
                                // If the longest edge runs from A to B and the third vertex is C,
                                // the walk starting at the next edge gives vertices [B, C, A],
                                // stored as first, second and third. Their slots are for edges
                                // B-C, C-A and A-B, and a slot is visible when its edge is not
                                // manifold. LastElement, read right after each Add, is that
                                // vertex's index.
                                int iVertexCount = 3;
                                IwPolyEdge pLongestEdge = IwTess.s_papPolyEdges[iLongestEdge];
                                IwPolyEdge pCurrentEdge = pLongestEdge.CCWPolyEdge;
                                IwPolyVertex pCurrentVertex = pCurrentEdge.StartVertex;
                                IwTess.s_pFaceuseEdgeFaceIndices.Add(pCurrentVertex.UserIndex1);
                                IwTess.s_pFaceuseEdgeFaceVisibilities.Add(!pCurrentEdge.IsManifold());
                                IwTess.s_pFaceuseEdgeuses.Add(GetEdgeuseOfUVPolyEdge(pCurrentEdge));
                                int iFirstIndex = IwTess.s_pFaceuseEdgeFaceIndices.LastElement;
                                pCurrentEdge = pCurrentEdge.CCWPolyEdge;
                                pCurrentVertex = pCurrentEdge.StartVertex;
                                IwTess.s_pFaceuseEdgeFaceIndices.Add(pCurrentVertex.UserIndex1);
                                IwTess.s_pFaceuseEdgeFaceVisibilities.Add(!pCurrentEdge.IsManifold());
                                IwTess.s_pFaceuseEdgeuses.Add(GetEdgeuseOfUVPolyEdge(pCurrentEdge));
                                int iSecondIndex = IwTess.s_pFaceuseEdgeFaceIndices.LastElement;
                                pCurrentEdge = pCurrentEdge.CCWPolyEdge;
                                pCurrentVertex = pCurrentEdge.StartVertex;
                                IwTess.s_pFaceuseEdgeFaceIndices.Add(pCurrentVertex.UserIndex1);
                                IwTess.s_pFaceuseEdgeFaceVisibilities.Add(!pCurrentEdge.IsManifold());
                                IwTess.s_pFaceuseEdgeuses.Add(GetEdgeuseOfUVPolyEdge(pCurrentEdge));
                                int iThirdIndex = IwTess.s_pFaceuseEdgeFaceIndices.LastElement;
                                // The loop body runs at most once, since every path ends in break.
                                // It tries to merge the neighbour triangle B-A-D across the
                                // longest edge into a quad. The radial face must not be done yet,
                                // and the distance from C to D must be within 1 percent of the
                                // longest edge's length, both measured on the UV poly-brep. For
                                // lengths 2.0 and 2.01 the ratio is about 0.005, so merging
                                // continues; 2.1 gives about 0.049 and stops.
                                while(pLongestEdge.IsManifold())
                                {
                                    IwPolyEdge pRadialEdge = pLongestEdge.Radial;
                                    IwPolyFace pRadialFace = pRadialEdge.PolyFace;
                                    if(sDoneFaces.Contains(pRadialFace))
                                    {
                                        break;
                                    }
                                    IwVector3d sApex = pLongestEdge.CCWPolyEdge.EndPoint;
                                    IwVector3d sRadialApex = pRadialEdge.CCWPolyEdge.EndPoint;
                                    double dEdgeLength = pLongestEdge.Length();
                                    double dApexDistance = sApex.DistanceBetween(sRadialApex);
                                    if(Math.Abs(dEdgeLength - dApexDistance) / ((dEdgeLength + dApexDistance) / 2.0) > 0.01)
                                    {
                                        break;
                                    }
                                    // D is the start of the edge before the radial edge in its
                                    // face, and the flatness test runs on stored 3D points. Sides
                                    // B-C and B-A are unitized and their product is used as the
                                    // plane normal. D may lie no farther from that plane than the
                                    // average of the two side lengths, so sides of 1 and 3 allow a
                                    // distance of 2.
                                    IwPolyEdge pRadialPrevEdge = pRadialEdge.CWPolyEdge;
                                    IwPolyVertex pRadialVertex = pRadialPrevEdge.StartVertex;
                                    IwVector3d sRadialPoint = IwTess.s_pXYZs[pRadialVertex.UserIndex1];
                                    IwVector3d sSide1 = IwTess.s_pXYZs[iSecondIndex] - IwTess.s_pXYZs[iFirstIndex];
                                    IwVector3d sSide2 = IwTess.s_pXYZs[iThirdIndex] - IwTess.s_pXYZs[iFirstIndex];
                                    double dAverageLength = (sSide1.Length() + sSide2.Length()) / 2.0;
                                    if(sSide1.LengthSquared() < 1e-24 || sSide2.LengthSquared() < 1e-24)
                                    {
                                        break;
                                    }
                                    sSide1.Unitize();
                                    sSide2.Unitize();
                                    IwVector3d sPlaneNormal = sSide1 * sSide2;
                                    if(sPlaneNormal.LengthSquared() < 1e-24)
                                    {
                                        break;
                                    }
                                    sPlaneNormal.Unitize();
                                    IwVector3d sProjected = default(IwVector3d);
                                    IwGeometryUtilities.PointProjectToPlane(sRadialPoint, IwTess.s_pXYZs[iFirstIndex], sPlaneNormal, out sProjected);
                                    double dPlaneDistance = sProjected.DistanceBetween(sRadialPoint);
                                    double dTolerance = dAverageLength;
                                    if(dPlaneDistance > dTolerance)
                                    {
                                        break;
                                    }
                                    // On success, the last slot, which belonged to the shared edge
                                    // A-B, is replaced by slots for edges A-D and D-B taken from
                                    // the radial face. With vertices [B, C, A, D], slot i still
                                    // describes the edge leaving vertex i.
                                    sDoneFaces.Add(pRadialFace);
                                    IwTess.s_pFaceuseEdgeFaceIndices.Add(pRadialVertex.UserIndex1);
                                    IwTess.s_pFaceuseEdgeFaceVisibilities.RemoveLast();
                                    IwTess.s_pFaceuseEdgeuses.RemoveLast();
                                    IwTess.s_pFaceuseEdgeFaceVisibilities.Add(!pRadialPrevEdge.CWPolyEdge.IsManifold());
                                    IwTess.s_pFaceuseEdgeuses.Add(GetEdgeuseOfUVPolyEdge(pRadialPrevEdge.CWPolyEdge));
                                    IwTess.s_pFaceuseEdgeFaceVisibilities.Add(!pRadialPrevEdge.IsManifold());
                                    IwTess.s_pFaceuseEdgeuses.Add(GetEdgeuseOfUVPolyEdge(pRadialPrevEdge));
                                    iVertexCount = 4;
                                    break;
                                }
                                // The count is 3 when no merge happened and 4 when one did,
                                // matching the number of indices just collected.
                                IwTess.s_pMeshFaceVertexCounts.Add(iVertexCount);
                            }
                            // After reversal, slot i must still describe the edge from vertex i to
                            // vertex i+1. Reversing [a, b, c] needs slots [e1, e0, e2], where ek
                            // is old slot k. Reversing the flags gives [e2, e1, e0], and
                            // RotateArray(Size - 1) is relied on to bring the old slot 1 entry to
                            // slot 0, producing [e1, e0, e2]. A quad works out the same way.
                            if(bInverted)
                            {
                                IwTess.s_pFaceuseEdgeFaceIndices.ReverseArray();
                                IwTess.s_pFaceuseEdgeFaceVisibilities.ReverseArray();
                                IwTess.s_pFaceuseEdgeFaceVisibilities.RotateArray(IwTess.s_pFaceuseEdgeFaceVisibilities.Size - 1);
                                IwTess.s_pFaceuseEdgeuses.ReverseArray();
                                IwTess.s_pFaceuseEdgeuses.RotateArray(IwTess.s_pFaceuseEdgeuses.Size - 1);
                            }
                            IwTess.s_pMeshFaceVertexIndices.Append(IwTess.s_pFaceuseEdgeFaceIndices);
                            IwTess.s_pMeshFaceEdgeVisibilities.Append(IwTess.s_pFaceuseEdgeFaceVisibilities);
                            IwTess.s_pMeshFaceEdgeuses.Append(IwTess.s_pFaceuseEdgeuses);
                        }
                    }
                }
                rPolygonOutput.StartFace(pFace);
                rPolygonOutput.OutputMesh(IwTess.s_pMeshFaceVertexCounts, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pMeshFaceVertexIndices, IwTess.s_pXYZs, IwTess.s_pNormals, IwTess.s_pUVs, pFace, IwTess.s_pMeshFaceEdgeVisibilities, IwTess.s_pMeshFaceEdgeuses, null);
                rPolygonOutput.EndFace();
                return IwStatus.Success;
            }
            // The remaining output types share one StartFace. The strip, fan and quadrilateral
            // sections each run only for their own types. The final loop then writes every undone
            // face with three or more edges as a single polygon, so no such face is missed
            // whatever the type.
            rPolygonOutput.StartFace(pFace);
            // The strip section works only from triangles and uses its own per-call lists. In pass
            // 0 a strip may start only at a triangle with a lamina edge, so those triangles are
            // tried first; pass 1 allows any triangle not yet done. TraceQuads is asked for a run
            // in both the U and V directions from the same triangle.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.TriangleStrips || rPolygonOutput.GetOutputType() == IwPolygonOutputType.StripsOrFans)
            {
                IwTArray<IwPolyFace> pUFaces = new IwTArray<IwPolyFace>(256);
                IwTArray<IwPolyFace> pVFaces = new IwTArray<IwPolyFace>(256);
                IwTArray<IwPolyVertex> pUSecondVertices = new IwTArray<IwPolyVertex>(256);
                IwTArray<IwPolyVertex> pUFirstVertices = new IwTArray<IwPolyVertex>(256);
                IwTArray<IwPolyVertex> pVFirstVertices = new IwTArray<IwPolyVertex>(256);
                IwTArray<IwPolyVertex> pVSecondVertices = new IwTArray<IwPolyVertex>(256);
                for(int iPass = 0; iPass < 2; iPass++)
                {
                    for(int iFace = 0; iFace < IwTess.s_papPolyFaces.Size; iFace++)
                    {
                        IwPolyFace pPolyFace = IwTess.s_papPolyFaces[iFace];
                        if(!sDoneFaces.Contains(pPolyFace))
                        {
                            pPolyFace.GetPolyEdges(IwTess.s_papPolyEdges);
                            if(IwTess.s_papPolyEdges.Size == 3)
                            {
                                IwTess.s_pUVPolyStripXYZs.ReSet();
                                IwTess.s_pUVPolyStripNormals.ReSet();
                                IwTess.s_pUVPolyStripUVs.ReSet();
                                if(IwTess.s_papPolyEdges.Size >= 3)
                                {
                                    IwPolyEdge pLaminaEdge = null;
                                    if(iPass == 0)
                                    {
                                        int iEdge = 0;
                                        while(iEdge < IwTess.s_papPolyEdges.Size)
                                        {
                                            IwPolyEdge pPolyEdge = IwTess.s_papPolyEdges[iEdge];
                                            if(pPolyEdge.IsLamina())
                                            {
                                                pLaminaEdge = pPolyEdge;
                                            }
                                            iEdge++;
                                        }
                                    }
                                    if(iPass != 0 || pLaminaEdge != null)
                                    {
                                        TraceQuads(sDoneFaces, IwSrfParamType.UDirection, pPolyFace, false, pUFaces, pUFirstVertices, pUSecondVertices);
                                        TraceQuads(sDoneFaces, IwSrfParamType.VDirection, pPolyFace, false, pVFaces, pVFirstVertices, pVSecondVertices);
                                        // The direction with more faces wins, with ties going to
                                        // V, and its faces are marked done. A strip is written
                                        // when either direction's first-vertex list has at least
                                        // three entries.
                                        if(pUFirstVertices.Size >= 3 || pVFirstVertices.Size >= 3)
                                        {
                                            if(pUFaces.Size > pVFaces.Size)
                                            {
                                                for(int iStripFace = 0; iStripFace < pUFaces.Size; iStripFace++)
                                                {
                                                    sDoneFaces.Add(pUFaces[iStripFace]);
                                                }
                                                int iVertex = 0;
                                                while(iVertex < pUFirstVertices.Size)
                                                {
                                                    IwPolyVertex pFirstVertex = pUFirstVertices[iVertex];
                                                    IwPolyVertex pSecondVertex = pUSecondVertices[iVertex];
                                                    // Each step adds a pair of vertices, and the order
                                                    // within the pair depends on both the direction and
                                                    // bInverted. Non-inverted U writes second then
                                                    // first, non-inverted V writes first then second,
                                                    // and inversion swaps each pair. This flips the
                                                    // winding of every strip triangle without reversing
                                                    // the list.
                                                    if(bInverted)
                                                    {
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pSecondVertex.UserIndex1]);
                                                    }
                                                    else
                                                    {
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pFirstVertex.UserIndex1]);
                                                    }
                                                    iVertex++;
                                                }
                                            }
                                            else
                                            {
                                                int iStripFace = 0;
                                                while(iStripFace < pVFaces.Size)
                                                {
                                                    sDoneFaces.Add(pVFaces[iStripFace]);
                                                    iStripFace++;
                                                }
                                                int iVertex = 0;
                                                while(iVertex < pVFirstVertices.Size)
                                                {
                                                    IwPolyVertex pFirstVertex = pVFirstVertices[iVertex];
                                                    IwPolyVertex pSecondVertex = pVSecondVertices[iVertex];
                                                    if(bInverted)
                                                    {
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pFirstVertex.UserIndex1]);
                                                    }
                                                    else
                                                    {
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pFirstVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pSecondVertex.UserIndex1]);
                                                        IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pSecondVertex.UserIndex1]);
                                                    }
                                                    iVertex++;
                                                }
                                            }
                                            // The strip goes out as one OutputPolygon call, with 4
                                            // as its first argument and the interleaved vertex
                                            // count as its size. The points, normals and UVs
                                            // passed with it were read from the stored arrays
                                            // through UserIndex1.
                                            rPolygonOutput.OutputPolygon(4, IwTess.s_pUVPolyStripXYZs.Size, IwTess.s_pUVPolyStripXYZs.DataArray, IwTess.s_pUVPolyStripNormals.DataArray, IwTess.s_pUVPolyStripUVs.DataArray, pFace.Surface);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // For fan output, each undone triangle is tried with my_get_fan from each of its three
            // edges. The edge giving the most fan edges wins, with the earliest edge kept on ties.
            // For example, with a minimum of 2 fan triangles, a fan needs at least 4 edges to be
            // written.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.TriangleFans || rPolygonOutput.GetOutputType() == IwPolygonOutputType.StripsOrFans)
            {
                rPolygonOutput.StartFace(pFace);
                IwTArray<IwPolyEdge> pFanEdges = new IwTArray<IwPolyEdge>(64);
                int iMinFanTriangles = rPolygonOutput.GetMinFanTriangles();
                for(int iFace = 0; iFace < IwTess.s_papPolyFaces.Size; iFace++)
                {
                    IwPolyFace pPolyFace = IwTess.s_papPolyFaces[iFace];
                    if(!sDoneFaces.Contains(pPolyFace))
                    {
                        pPolyFace.GetPolyEdges(IwTess.s_papPolyEdges);
                        if(IwTess.s_papPolyEdges.Size == 3)
                        {
                            int iBestEdge = 0;
                            int iBestFanSize = 0;
                            for(int iEdge = 0; iEdge < IwTess.s_papPolyEdges.Size; iEdge++)
                            {
                                IwPolyEdge pPolyEdge = IwTess.s_papPolyEdges[iEdge];
                                // my_get_fan refills pFanEdges for each edge tried, and only its
                                // size is compared here.
                                my_get_fan(sDoneFaces, pPolyEdge, pFanEdges);
                                if(pFanEdges.Size > iBestFanSize)
                                {
                                    iBestEdge = iEdge;
                                    iBestFanSize = pFanEdges.Size;
                                }
                            }
                            if(iBestFanSize > iMinFanTriangles + 1)
                            {
                                // my_get_fan runs again on the best edge, because pFanEdges still
                                // holds the result for the last edge tried. Each fan edge's face
                                // is then marked done, and the edge's start vertex becomes the
                                // next fan vertex.
                                my_get_fan(sDoneFaces, IwTess.s_papPolyEdges[iBestEdge], pFanEdges);
                                IwTess.s_pUVPolyStripXYZs.ReSet();
                                IwTess.s_pUVPolyStripNormals.ReSet();
                                IwTess.s_pUVPolyStripUVs.ReSet();
                                for(int iFanEdge = 0; iFanEdge < pFanEdges.Size; iFanEdge++)
                                {
                                    IwPolyEdge pFanEdge = pFanEdges[iFanEdge];
                                    IwPolyFace pFanFace = pFanEdge.PolyFace;
                                    sDoneFaces.Add(pFanFace);
                                    IwPolyVertex pStartVertex = pFanEdge.StartVertex;
                                    IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pStartVertex.UserIndex1]);
                                    IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pStartVertex.UserIndex1]);
                                    IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pStartVertex.UserIndex1]);
                                }
                                // Only entries from index 1 onward are reversed. The first fan
                                // vertex stays first while the others flip order, which reverses
                                // the fan's winding.
                                if(bInverted)
                                {
                                    IwTess.s_pUVPolyStripXYZs.ReverseArray(1, IwTess.s_pUVPolyStripXYZs.Size);
                                    IwTess.s_pUVPolyStripNormals.ReverseArray(1, IwTess.s_pUVPolyStripNormals.Size);
                                    IwTess.s_pUVPolyStripUVs.ReverseArray(1, IwTess.s_pUVPolyStripUVs.Size);
                                }
                                rPolygonOutput.OutputPolygon(3, IwTess.s_pUVPolyStripXYZs.Size, IwTess.s_pUVPolyStripXYZs.DataArray, IwTess.s_pUVPolyStripNormals.DataArray, IwTess.s_pUVPolyStripUVs.DataArray, pFace.Surface);
                            }
                        }
                    }
                }
            }
            // Quadrilateral output keeps faces with four edges as they are, and tries to pair each
            // triangle with its neighbour across its longest edge, measured here in 3D. Any
            // triangle that fails a test is left undone, so the final loop writes it as a
            // triangle.
            if(rPolygonOutput.GetOutputType() == IwPolygonOutputType.Quadralaterals)
            {
                for(int iFace = 0; iFace < IwTess.s_papPolyFaces.Size; iFace++)
                {
                    IwPolyFace pPolyFace = IwTess.s_papPolyFaces[iFace];
                    if(!sDoneFaces.Contains(pPolyFace))
                    {
                        pPolyFace.GetPolyEdges(IwTess.s_papPolyEdges);
                        if(IwTess.s_papPolyEdges.Size == 3 || IwTess.s_papPolyEdges.Size == 4)
                        {
                            IwTess.s_pUVPolyStripXYZs.ReSet();
                            IwTess.s_pUVPolyStripNormals.ReSet();
                            IwTess.s_pUVPolyStripUVs.ReSet();
                            if(IwTess.s_papPolyEdges.Size == 3)
                            {
                                double dMinLengthSquared = 1.7976931348623158E+307;
                                int iLongestEdge = 0;
                                double dMaxLengthSquared = 0.0;
                                for(int iEdge = 0; iEdge < IwTess.s_papPolyEdges.Size; iEdge++)
                                {
                                    IwPolyEdge pPolyEdge = IwTess.s_papPolyEdges[iEdge];
                                    IwPolyVertex pStartVertex = pPolyEdge.StartVertex;
                                    IwPolyVertex pEndVertex = pPolyEdge.GetOtherVertex(pStartVertex);
                                    IwVector3d sDelta = IwTess.s_pXYZs[pEndVertex.UserIndex1] - IwTess.s_pXYZs[pStartVertex.UserIndex1];
                                    double dLengthSquared = sDelta.LengthSquared();
                                    if(dLengthSquared > dMaxLengthSquared)
                                    {
                                        dMaxLengthSquared = dLengthSquared;
                                        iLongestEdge = iEdge;
                                    }
                                    if(dLengthSquared < dMinLengthSquared)
                                    {
                                        dMinLengthSquared = dLengthSquared;
                                    }
                                }
                                if(dMinLengthSquared < 1e-24)
                                {
                                    continue;
                                }
                                // Pairing needs a manifold longest edge whose radial face is not
                                // yet done. For longest edge A-B the vertices collected are again
                                // [B, C, A], and D is the start of the edge before the radial
                                // edge.
                                IwPolyEdge pLongestEdge = IwTess.s_papPolyEdges[iLongestEdge];
                                if(!pLongestEdge.IsManifold() || sDoneFaces.Contains(pLongestEdge.Radial.PolyFace))
                                {
                                    continue;
                                }
                                IwPolyEdge pCurrentEdge = pLongestEdge.CCWPolyEdge;
                                IwPolyVertex pCurrentVertex = pCurrentEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                                IwPolyEdge pNextEdge = pCurrentEdge.CCWPolyEdge;
                                pCurrentVertex = pNextEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                                pCurrentVertex = pNextEdge.CCWPolyEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                                IwPolyEdge pRadialPrevEdge = pLongestEdge.Radial.CWPolyEdge;
                                IwPolyVertex pRadialVertex = pRadialPrevEdge.StartVertex;
                                IwVector3d sRadialPoint = IwTess.s_pXYZs[pRadialVertex.UserIndex1];
                                IwVector3d sSide1 = IwTess.s_pUVPolyStripXYZs[1] - IwTess.s_pUVPolyStripXYZs[0];
                                IwVector3d sSide2 = IwTess.s_pUVPolyStripXYZs[2] - IwTess.s_pUVPolyStripXYZs[0];
                                IwVector3d sPlaneNormal = sSide1 * sSide2;
                                if(sPlaneNormal.LengthSquared() < 1e-24)
                                {
                                    continue;
                                }
                                sPlaneNormal.Unitize();
                                IwVector3d sProjected = default(IwVector3d);
                                IwGeometryUtilities.PointProjectToPlane(sRadialPoint, IwTess.s_pUVPolyStripXYZs[0], sPlaneNormal, out sProjected);
                                double dPlaneDistanceSquared = sProjected.DistanceBetweenSquared(sRadialPoint);
                                // The tolerance scales with D: it is 1e-12 times one plus D's
                                // MaxDimension, so a MaxDimension of 100 gives 1.01e-10. D must
                                // lie within this distance of the plane through B, C and A, and
                                // must not coincide with B or A within it. All comparisons use
                                // squared distances.
                                double dTolerance = 1E-12 * (1.0 + sRadialPoint.MaxDimension);
                                if(dPlaneDistanceSquared > dTolerance * dTolerance || sRadialPoint.DistanceBetweenSquared(IwTess.s_pUVPolyStripXYZs[0]) < dTolerance * dTolerance || sRadialPoint.DistanceBetweenSquared(IwTess.s_pUVPolyStripXYZs[2]) < dTolerance * dTolerance)
                                {
                                    continue;
                                }
                                // Only now are the triangle and its neighbour marked done, and D
                                // is appended to give the quad [B, C, A, D].
                                sDoneFaces.Add(pPolyFace);
                                IwPolyFace pRadialFace = pRadialPrevEdge.PolyFace;
                                sDoneFaces.Add(pRadialFace);
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pRadialVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(sRadialPoint);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pRadialVertex.UserIndex1]);
                            }
                            else
                            {
                                // A four-edge face is read from the start of edge 1 around to the
                                // start of edge 0. This is a rotation of the face's cycle that
                                // keeps its order.
                                sDoneFaces.Add(pPolyFace);
                                IwPolyEdge pFirstEdge = IwTess.s_papPolyEdges[0];
                                IwPolyEdge pSecondEdge = pFirstEdge.CCWPolyEdge;
                                IwPolyVertex pCurrentVertex = pSecondEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                                IwPolyEdge pThirdEdge = pSecondEdge.CCWPolyEdge;
                                pCurrentVertex = pThirdEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                                IwPolyEdge pFourthEdge = pThirdEdge.CCWPolyEdge;
                                pCurrentVertex = pFourthEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                                pCurrentVertex = pFourthEdge.CCWPolyEdge.StartVertex;
                                IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pCurrentVertex.UserIndex1]);
                                IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pCurrentVertex.UserIndex1]);
                            }
                            // Quadrilaterals are reversed in full, which flips their winding.
                            if(bInverted)
                            {
                                IwTess.s_pUVPolyStripXYZs.ReverseArray(0, IwTess.s_pUVPolyStripXYZs.Size);
                                IwTess.s_pUVPolyStripNormals.ReverseArray(0, IwTess.s_pUVPolyStripNormals.Size);
                                IwTess.s_pUVPolyStripUVs.ReverseArray(0, IwTess.s_pUVPolyStripUVs.Size);
                            }
                            rPolygonOutput.OutputPolygon(1, IwTess.s_pUVPolyStripXYZs.Size, IwTess.s_pUVPolyStripXYZs.DataArray, IwTess.s_pUVPolyStripNormals.DataArray, IwTess.s_pUVPolyStripUVs.DataArray, pFace.Surface);
                        }
                    }
                }
            }
            // Every face not yet done is marked done here. Faces with three or more edges are
            // written as one polygon of their edges' start vertices, and smaller faces produce
            // nothing. The first argument is 1 when the polygon has four vertices and 0 otherwise.
            for(int iFace = 0; iFace < IwTess.s_papPolyFaces.Size; iFace++)
            {
                IwPolyFace pPolyFace = IwTess.s_papPolyFaces[iFace];
                if(!sDoneFaces.Contains(pPolyFace))
                {
                    sDoneFaces.Add(pPolyFace);
                    pPolyFace.GetPolyEdges(IwTess.s_papPolyEdges);
                    IwTess.s_pUVPolyStripXYZs.ReSet();
                    IwTess.s_pUVPolyStripNormals.ReSet();
                    IwTess.s_pUVPolyStripUVs.ReSet();
                    if(IwTess.s_papPolyEdges.Size >= 3)
                    {
                        for(int iEdge = 0; iEdge < IwTess.s_papPolyEdges.Size; iEdge++)
                        {
                            IwPolyVertex pStartVertex = IwTess.s_papPolyEdges[iEdge].StartVertex;
                            IwTess.s_pUVPolyStripNormals.Add(IwTess.s_pNormals[pStartVertex.UserIndex1]);
                            IwTess.s_pUVPolyStripXYZs.Add(IwTess.s_pXYZs[pStartVertex.UserIndex1]);
                            IwTess.s_pUVPolyStripUVs.Add(IwTess.s_pUVs[pStartVertex.UserIndex1]);
                        }
                        if(bInverted)
                        {
                            IwTess.s_pUVPolyStripXYZs.ReverseArray(0, IwTess.s_pUVPolyStripXYZs.Size);
                            IwTess.s_pUVPolyStripNormals.ReverseArray(0, IwTess.s_pUVPolyStripNormals.Size);
                            IwTess.s_pUVPolyStripUVs.ReverseArray(0, IwTess.s_pUVPolyStripUVs.Size);
                        }
                        int iPolygonType = 0;
                        if(IwTess.s_pUVPolyStripXYZs.Size == 4)
                        {
                            iPolygonType = 1;
                        }
                        rPolygonOutput.OutputPolygon(iPolygonType, IwTess.s_pUVPolyStripXYZs.Size, IwTess.s_pUVPolyStripXYZs.DataArray, IwTess.s_pUVPolyStripNormals.DataArray, IwTess.s_pUVPolyStripUVs.DataArray, pFace.Surface);
                    }
                }
            }
            // Closes the face opened before the strip section. Every output path other than the
            // wireframe, mesh and poly-brep ones ends here.
            rPolygonOutput.EndFace();
            return IwStatus.Success;
        }
    }
}
