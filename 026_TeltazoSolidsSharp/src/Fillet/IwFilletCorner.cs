/*
 * Builds the patch that closes a fillet at a solid vertex where several filleted edges meet. The
 * static Create walks the edgeuses around the vertex, keeps the smallest approximation and
 * tangency tolerances of the fillet solvers involved, and picks a concrete corner subclass from
 * the number of solver edgeuses and the number of distinct edges around the vertex. An instance
 * holds the corner's fillet vertices, fillet edges and patch surfaces. CalcCornerVertGeom and
 * CalcCornerEdgeGeom compute their geometry, CalcCornerGeom and CreateCornerPatch then read the
 * edge curves to build an analytic, blended or lofted surface, and MakeFaceBrep turns the stored
 * surfaces into faces of the executive's fillet brep. InsertIntersectionTopology relates the new
 * brep edges to the data held by the executive's topology intersector, and state shared between
 * corners (extended-surface map, pseudo brep, topology edge list, attribute users) lives on the
 * executive.
 */
using System;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Abstract base of all corner kinds: subclasses supply CornerType, GetName and
    /// MakeCornerTopology, while the shared geometry steps below work on m_vVertices, m_vEdges and
    /// m_vSurfaces. CreateCornerPatch and MakeVariableRadiusFillet branch on CornerType to choose
    /// the loop start edge, the blend options and the radius law.
    /// </summary>
    public abstract class IwFilletCorner : IwAObject
    {
        /// <summary>
        /// Taken from the executive in the constructor; the rail edges built by
        /// MakeConstantRadiusFillet, MakeVariableRadiusFillet and UpdateCornerGeometry are created
        /// in it, and CheckDegeneracy removes the corner's fillet edges from it.
        /// </summary>
        public IwFilletBrep m_pPseudoBrep;
        /// <summary>
        /// The solid vertex being filleted; CheckDegeneracy collapses the fillet vertices onto it
        /// and InsertIntersectionTopology reads its adjacent faces for blending corners.
        /// </summary>
        public IwVertex m_cpVertex;
        /// <summary>
        /// m_bBevel makes CalcCornerGeom skip the patch; m_bBlending makes
        /// InsertIntersectionTopology register intersections between the vertex's faces and the
        /// corner surfaces; m_bDegenerate is set by CheckDegeneracy; m_bChamfer, set by Create when
        /// every solver is linear, makes IsAnalyticCorner build a flat patch. All five start false
        /// in the constructor.
        /// </summary>
        public bool m_bBevel, m_bBlending, m_bDegenerate, m_bChamfer, m_bTopologyAdjusted;
        /// <summary>
        /// Starts at zero and is only read and written through GetSetBackDist and SetSetBackDist in
        /// this class.
        /// </summary>
        public double m_dSetBackDist;
        public IwFilletExecutive m_pExecutive;
        /// <summary>
        /// Smallest approximation tolerance and tangency angle over all solver edgeuses, as
        /// computed by Create; every curve match, blend and fit in this class uses these values.
        /// </summary>
        public double m_d3DApproximationTol, m_dTangencyTolRadians;

        /// <summary>
        /// Edgeuses at this vertex that carry a fillet solver; Create branches on their count and
        /// takes the tolerance minimum over them.
        /// </summary>
        public IwTArray<IwEdgeuse> m_pSolverEUs;
        /// <summary>
        /// Every distinct edge around the vertex, in the radial order gathered by Create; where an
        /// edge also appears among the solver edgeuses, the solver's edgeuse is stored in place of
        /// the walked one.
        /// </summary>
        public IwTArray<IwEdgeuse> m_pAllEUs;
        public IwFilStatus m_eStatus;

        /// <summary>
        /// Corner vertices; CheckDegeneracy reduces them to one, UpdateCornerGeometry adds two when
        /// it splits an edge, and the three-edge branch of CreateCornerPatch reads the first three
        /// in cyclic order.
        /// </summary>
        public IwTArray<IwFilletVertex> m_vVertices;
        /// <summary>
        /// Boundary edges in loop order: CreateCornerPatch treats neighbouring entries (with
        /// wraparound) as adjacent sides, and MakeFaceBrep passes them as one closed loop. Entries
        /// can be null between the two loops of CalcCornerEdgeGeom.
        /// </summary>
        public IwTArray<IwFilletEdge> m_vEdges;
        /// <summary>
        /// Patch surfaces; MakeFaceBrep bounds a single surface by the corner edges and each of
        /// several surfaces by its own four iso curves.
        /// </summary>
        public IwTArray<IwSurface> m_vSurfaces;

        /// <summary>
        /// Kind of the concrete corner, compared against the IW_FCR values in CreateCornerPatch and
        /// MakeVariableRadiusFillet.
        /// </summary>
        public abstract IwFilletCornerType CornerType { get; }

        /// <summary>
        /// The evaluator last built on this corner.
        /// </summary>
        public IwFilletCornerEvaluator Evaluator { get; set; }

        public abstract void GetName(string pcMyName);

        /// <summary>
        /// Implemented by subclasses to build the fillet vertices and edges of the corner; it is
        /// not called from the code in this class.
        /// </summary>
        public abstract void MakeCornerTopology();

        //
        // constructor
        //
        public IwFilletCorner(IwVertex cpVertex,
                              IwTArray<IwEdgeuse> pSolverEUs,
                              IwTArray<IwEdgeuse> pAllEUs,
                              IwFilletExecutive pExec,
                              double d3DApproximationTol,
                              double dTangencyTolRadians)
        {
            m_pSolverEUs = new IwTArray<IwEdgeuse>();
            m_pAllEUs = new IwTArray<IwEdgeuse>();

            m_vVertices = new IwTArray<IwFilletVertex>();
            m_vEdges = new IwTArray<IwFilletEdge>();
            m_vSurfaces = new IwTArray<IwSurface>();

            //
            m_cpVertex = cpVertex;
            // The two edgeuse arrays handed in by Create replace the empty arrays made just above;
            // the finalizer later disposes whatever these fields hold.
            m_pSolverEUs = pSolverEUs;
            m_pAllEUs = pAllEUs;
            m_pExecutive = pExec;

            // Every state flag starts false, so a freshly built corner counts as neither blending,
            // degenerate, chamfer nor bevel until Create or a later step sets it.
            m_bBlending = false;
            m_bDegenerate = false;
            m_bChamfer = false;
            m_bTopologyAdjusted = false;

            m_d3DApproximationTol = d3DApproximationTol;
            m_dTangencyTolRadians = dTangencyTolRadians;

            //
            m_bBevel = false;
            m_dSetBackDist = 0.0;
            // The executive must be non-null here, since its pseudo brep is read without a check.
            m_pPseudoBrep = pExec.m_pPseudoBrep;
        }

        //
        // destructor
        //
        ~IwFilletCorner()
        {
            // Runs when the corner is collected and disposes both edgeuse arrays; the null checks
            // let it run even when a null array was passed in.
            if (m_pSolverEUs != null)
            {
                m_pSolverEUs.Dispose();
            }
            if (m_pAllEUs != null)
            {
                m_pAllEUs.Dispose();
            }
        }

        //
        public void AddExtendedOriginalSurface(IwFace pOriginalFace, IwSurface pExtSurface)
        {
            // The map is owned by the executive and shared by every corner, so it keeps at most
            // one extended surface per original face. A new surface whose UV domain lies inside
            // the stored one is disposed and the stored one kept; otherwise the stored surface is
            // disposed and replaced. Example: stored [0,2]x[0,2], new [0,1]x[0,1] is dropped; new
            // [-1,2]x[0,2] replaces it. Either way the caller no longer owns pExtSurface.
            var map = m_pExecutive.m_vExtendedSurfacesMap;
            if (map.ContainsKey(pOriginalFace))
            {
                IwSurface pPrevious = map[pOriginalFace];
                IwExtent2d extPrevSurfCvDomain = pPrevious.NaturalUVDomain;
                IwExtent2d extUVDomain = pExtSurface.NaturalUVDomain;

                if (extUVDomain.IsContainedBy(extPrevSurfCvDomain))
                {
                    // The stored surface already covers this domain, so the new one is released
                    // and nothing is added.
                    pExtSurface.Dispose();
                    return;
                }
                // The old surface must be removed from the map before Add, because Add on an
                // existing key would not replace it.
                pPrevious.Dispose();
                bool bIsRemoved = map.Remove(pOriginalFace);
            }

            map.Add(pOriginalFace, pExtSurface);
        }

        //
        public virtual void AdjustTopology()
        {
        }

        //
        public void BuildTangentField(int lCurveIndex, bool bIsIsoDir, IwTangentField pTanField)
        {
        }

        //
        public void CalcCornerEdgeGeom()
        {
            // Each edge computes its own curve at the corner's approximation tolerance. A failure
            // is tolerated only for a FILLET_X_SIDE_FACE edge while the executive does a global
            // merge; any other failure is reported through InterpreteStatus and IwAssert.Fails. A
            // failed edge is deleted from its brep and its slot set to null.
            for (int i = 0; i < m_vEdges.Size; i++)
            {
                IwFilletEdge pFilEdge = m_vEdges[i];
                if (pFilEdge != null)
                {
                    try
                    {
                        pFilEdge.CalcCornerEdgeGeom(m_d3DApproximationTol);
                    }
                    catch
                    {
                        // Side-face edges under a global merge may fail silently; every other
                        // failure reports the edge status before the edge is dropped.
                        if (!m_pExecutive.m_bDoGlobalMerge || pFilEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE)
                        {
                            IwFilStatus eStatus = pFilEdge.GetStatus();
                            InterpreteStatus(eStatus);
                            IwAssert.Fails();
                        }
                        pFilEdge.Brep.DeleteEdge(pFilEdge, false);
                        // The slot is nulled rather than removed so that index i stays valid for
                        // the rest of this loop; the loop below compacts the array.
                        m_vEdges[i] = null;
                        continue;
                    }

                    // A computed edge is marked processed; except for edges lying on existing
                    // solid edges, its trim interval becomes the full natural interval of the new
                    // curve. ON_EDGE edges keep their interval, which MakeFaceBrep later trims to.
                    pFilEdge.SetStatus(IwFilStatus.Processed);
                    if (pFilEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_ON_EDGE)
                    {
                        var pCurve = pFilEdge.Curve;
                        IwAssert.NotNull(pCurve);
                        IwExtent1d extInterval = pCurve.NaturalInterval;
                        pFilEdge.Interval = extInterval;
                    }
                }
            }

            // remove empty entries of m_vEdges
            for (int i = 0; i < m_vEdges.Size; i++)
            {
                // Decrementing i after RemoveAt re-examines the slot the next element moved into.
                // Example: [a, null, null, b] removes at i=1, checks i=1 again, removes again,
                // then reaches b.
                if (m_vEdges[i] == null)
                {
                    m_vEdges.RemoveAt(i);
                    --i;
                }
            }

            // Vertices get the same compaction, so later steps such as CalcCornerVertGeom see no
            // null entries left by earlier steps.
            for (int i = 0; i < m_vVertices.Size; i++)
            {
                if (m_vVertices[i] == null)
                {
                    m_vVertices.RemoveAt(i);
                    --i;
                }
            }
        }

        //
        public virtual void CalcCornerGeom()
        {
            int lNumEdges = m_vEdges.Size;

            // A bevel corner gets no patch, and fewer than three boundary edges cannot enclose
            // one, so both cases return without building geometry.
            if (m_bBevel || lNumEdges < 3)
            {
                return;
            }

            CreateCornerPatch();
        }

        //
        public void CalcCornerVertGeom()
        {
            // Every vertex must be non-null here; a vertex whose geometry fails has its status
            // passed to InterpreteStatus and IwAssert.Fails is raised.
            for (int i = 0; i < m_vVertices.Size; ++i)
            {
                IwFilletVertex pFilVert = m_vVertices[i];
                IwAssert.NotNull(pFilVert);
                try
                {
                    pFilVert.CalcCornerVertGeom();
                }
                catch
                {
                    IwFilStatus eStatus = pFilVert.StatusOfVertex;
                    InterpreteStatus(eStatus);
                    IwAssert.Fails();
                }
            }
        }

        //
        public bool CheckDegeneracy()
        {
            // The corner is degenerate only when every fillet vertex is processed and lies within
            // the approximation tolerance of the solid vertex; the first vertex that is
            // unprocessed or farther away returns false with nothing changed.
            IwVector3d vpCurCornerVertPt = m_cpVertex.Point;

            for (int i = 0; i < m_vVertices.Size; i++)
            {
                IwFilletVertex pFilVert = m_vVertices[i];
                IwAssert.NotNull(pFilVert);
                if (!pFilVert.IsProcessed())
                {
                    return false;
                }

                IwVector3d v3dPt = pFilVert.Point;
                if (v3dPt.DistanceBetween(vpCurCornerVertPt) > m_d3DApproximationTol)
                {
                    return false;
                }
            }

            for (int i = 0; i < m_vEdges.Size; i++)
            {
                IwFilletEdge pFilEdge = m_vEdges[i];

                // Each fillet edge is removed from the pseudo brep, disposed and dropped from the
                // executive's topology edge list, so no shared list keeps a reference to a
                // discarded edge.
                m_pPseudoBrep.RemoveEdge(pFilEdge);
                pFilEdge.Dispose();

                if (m_pExecutive.m_vTopoEdges.FindElement(pFilEdge, out int lIndex))
                {
                    m_pExecutive.m_vTopoEdges.RemoveAt(lIndex);
                }
            }
            m_vEdges.Clear();

            // All fillet vertices collapse into the first one: the vertexuses of the others are
            // moved onto it and their intersection points marked as singularities, since they now
            // meet at one point; the emptied vertices are disposed.
            IwFilletVertex pFilVert0 = m_vVertices[0];
            for (int i = 1; i < m_vVertices.Size; i++)
            {
                IwFilletVertex pFilVert = m_vVertices[i];
                IwAssert.NotNull(pFilVert);

                var pTmpVertexuses = new IwTArray<IwVertexuse>();
                pFilVert.GetVertexuses(pTmpVertexuses);

                for (int j = 0; j < pTmpVertexuses.Size; j++)
                {
                    var pFilVertexuse = (IwFilletVertexuse)pTmpVertexuses[j];

                    pFilVert.Remove(pFilVertexuse);
                    pFilVert0.PostInsert(pFilVertexuse);
                    pFilVertexuse.IntersectionPoint.m_ePointType = IwIntersectionPointType.IW_IP_SINGULARITY;
                }
                pFilVert.Dispose();
            }
            // The vertex list is rebuilt to hold just the surviving vertex, which is then
            // classified as sitting on the solid vertex.
            m_vVertices.ReSet();
            m_vVertices.Add(pFilVert0);
            pFilVert0.SetPointClass(IwPointClassType.Vertex, m_cpVertex);
            pFilVert0.TypeOfVertex = IwFilletVertexType.IW_FV_ON_VERTEX;

            // For each vertexuse now on the surviving vertex, the UV of the solid vertex on the
            // original face of its fillet edge is written into the intersection point slot of the
            // rail that runs on that face, so the fillet ends exactly at the vertex.
            var pVertexuses = new IwTArray<IwVertexuse>();
            m_cpVertex.GetVertexuses(pVertexuses);

            var pPreVertexuses = new IwTArray<IwVertexuse>();
            pFilVert0.GetVertexuses(pPreVertexuses);

            for (int i = 0; i < pPreVertexuses.Size; ++i)
            {
                var pFilVertexuse = (IwFilletVertexuse)pPreVertexuses[i];

                var pIntPnt = pFilVertexuse.IntersectionPoint;
                var pFilEU = (IwFilletEdgeuse)pFilVertexuse.Edgeuse;
                var pEdge = (IwFilletEdge)pFilEU.Edge;
                var pOriFace = pEdge.OriginalFace;
                IwAssert.NotNull(pOriFace);

                var pFilletGeom = pFilEU.FilletGeom;
                IwAssert.NotNull(pFilletGeom);

                // Picks the rail of this edge's fillet solver that lies on the original face; that
                // index selects the row of m_vUVCurvePV to overwrite.
                int lIndex = pFilletGeom.FilletSolver.FindIndexOfRailOnFace(pOriFace);
                IwSurface pSurf;
                // The UV point is computed against a copy of the face's surface rather than the
                // face's own surface object.
                pOriFace.Surface.Copy(out pSurf);

                for (int j = 0; j < pVertexuses.Size; j++)
                {
                    var pVertexuse = pVertexuses[j];
                    if (pVertexuse.Faceuse != null)
                    {
                        // The first solid vertexuse whose faceuse belongs to the same original
                        // face supplies the UV; the loop stops there.
                        if (pVertexuse.Faceuse.Face == pOriFace)
                        {
                            IwVector2d vParamUV = new IwVector2d();
                            pVertexuse.ComputeUVPoint(ref vParamUV, pSurf);

                            pIntPnt.m_vUVCurvePV[lIndex, 0] = vParamUV;

                            break;
                        }
                    }
                }
            }

            // Only reached after the collapse, so m_bDegenerate marks corners whose edges were
            // already discarded.
            m_bDegenerate = true;
            return true;
        }

        //
        public static IwFilletCorner Create(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwFilletExecutive pExec)
        {
            // Create picks the corner class from this count of solver edgeuses and from the count
            // of all distinct edges found around the vertex; the class names read as all x solver,
            // e.g. three edges with two filleted give IwFillet3x2Corner.
            int lNumEdgeuses_Orig = pSolverEUs.Size;

            IwFilletCorner pCorner = null;
            bool bContainLamina = false;

            bool bIsInterpolationCornerPatch = true;

            // The walk starts from the first solver edgeuse and repeatedly moves to the radial of
            // the clockwise neighbour until it returns to the start, adding each edge not yet
            // seen.
            var pAllEUs = new IwTArray<IwEdgeuse>();
            IwEdgeuse pFirstEU = pSolverEUs.GetAt(0);
            pAllEUs.Add(pFirstEU);
            IwEdgeuse pEU = pFirstEU;
            IwEdgeuse pEUMate;

            do
            {
                pEUMate = pEU;
                pEU = pEUMate.CWEdgeuse.Radial;
                if (pEU == pFirstEU)
                {
                    break;
                }

                // A step whose clockwise neighbour lies on the same edge adds nothing and the walk
                // continues.
                if (pEUMate.Edge == pEUMate.CWEdgeuse.Edge)
                {
                    continue;
                }

                bool bContind = false;
                // Edges already recorded are skipped, so each edge appears in pAllEUs once even
                // when the walk passes it from both sides.
                for (int i = 0; i < pAllEUs.Size; i++)
                {
                    IwEdgeuse pUsedEU = pAllEUs.GetAt(i);
                    if (pEU.Edge == pUsedEU.Edge)
                    {
                        bContind = true;
                        break;
                    }
                }
                if (bContind)
                {
                    continue;
                }

                // A lamina edge at the vertex later steers a single-solver corner to
                // IwFilletOpenCorner.
                if (pEU.Edge.IsLamina())
                {
                    bContainLamina = true;
                }

                // When a solver edgeuse of the same edge exists but is not the walked one, it is
                // stored instead, so pAllEUs uses the solver's side of each filleted edge.
                IwEdgeuse pEU_1 = null;
                for (int i = 0; i < lNumEdgeuses_Orig; ++i)
                {
                    pEU_1 = pSolverEUs.GetAt(i);
                    if (pEU != pEU_1 && pEU.Edge == pEU_1.Edge)
                    {
                        break;
                    }
                    pEU_1 = null;
                }

                if (pEU_1 != null)
                {
                    pAllEUs.Add(pEU_1);
                }
                else
                {
                    pAllEUs.Add(pEU);
                }
            } while (true);

            int lNumAllEdgeuses = pAllEUs.Size;

            // Both minima start at a very large value so the first solver's tolerances replace
            // them; the corner then uses the tightest values. Example: solvers with 0.01 and 0.001
            // give 0.001.
            double dMinApproxTol = 1.7976931348623158E+307;
            double dMinTanTol = 1.7976931348623158E+307;
            for (int i = 0; i < lNumEdgeuses_Orig; ++i)
            {
                IwEdgeuse pOrigEU = pSolverEUs.GetAt(i);
                IwFilletSolver pFilSlvr = pExec.GetFilletSolverOfEdgeuse(pOrigEU);

                double d3DTol = pFilSlvr.ApproximationTol;
                double dAngTol = pFilSlvr.TangencyTolerance;

                if (d3DTol < dMinApproxTol)
                {
                    dMinApproxTol = d3DTol;
                }
                if (dAngTol < dMinTanTol)
                {
                    dMinTanTol = dAngTol;
                }

                // Stays true only when every solver builds its surface with the Linear generator;
                // such a corner is flagged as a chamfer at the end and skips the concavity search.
                if (bIsInterpolationCornerPatch)
                {
                    if (pFilSlvr.m_pFSG.FilletSurfaceGeneratorType != IwFilletSurfaceGeneratorType.Linear)
                    {
                        bIsInterpolationCornerPatch = false;
                    }
                }
            }

            bool bUnknown = false;
            switch (lNumEdgeuses_Orig)
            {
                case 1:
                    {
                        IwEdgeuse pEU_0 = pSolverEUs.GetAt(0);
                        IwEdge pEdge0 = pEU_0.Edge;

                        // A closed single filleted edge meets itself at the vertex. With no other
                        // edge the start and end tangents must be G1 within the tangency
                        // tolerance; with one or two other edges an Nx1 closed corner is used; any
                        // other count yields only a warning and no corner.
                        if (pEdge0.IsClosed())
                        {
                            if (lNumAllEdgeuses == 1)
                            {
                                if (my_test_G1_continuity(cpVertex, pEdge0, pEdge0, dMinTanTol, out double dAnglf))
                                {
                                    pCorner = new IwFillet1x1Corner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                                }
                                else
                                {
                                    IwAssert.Warning("Failed to create a fillet corner patch at a vertex");
                                }
                            }
                            else if (lNumAllEdgeuses == 2 || lNumAllEdgeuses == 3)
                            {
                                pCorner = new IwFilletNx1ClosedCorner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                            }
                            else
                            {
                                IwAssert.Warning("Failed to create a fillet corner patch at a vertex");
                            }
                            break;
                        }

                        // For an open single edge, a degenerate Nx1 configuration takes
                        // precedence; otherwise a lamina edge at the vertex chooses the open
                        // corner and the plain Nx1 corner covers the rest.
                        if (IwFilletNx1Corner.CheckNx1Degeneracy(cpVertex, pEU_0))
                        {
                            pCorner = new IwFilletDegenerateCorner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                        }
                        else
                        {
                            if (bContainLamina)
                            {
                                pCorner = new IwFilletOpenCorner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                            }
                            else
                            {
                                pCorner = new IwFilletNx1Corner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                            }
                        }
                        break;
                    }
                case 2:
                    {
                        var pEU_0 = pSolverEUs.GetAt(0);
                        var pEU_1 = pSolverEUs.GetAt(1);

                        // Two filleted edges: the total edge count picks the class. With two edges
                        // they must be G1 across the vertex; with three, differing convex-sector
                        // tests on the two edgeuses choose the mixed-convexity variant; four give
                        // 4x2; other totals warn and return no corner.
                        switch (lNumAllEdgeuses)
                        {
                            case 2:
                                {
                                    var pEdge0 = pEU_0.Edge;
                                    if (my_test_G1_continuity(cpVertex, pEdge0, pEU_1.Edge, dMinTanTol, out double dAng))
                                    {
                                        pCorner = new IwFillet2x2Corner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                                    }
                                    else
                                    {
                                        IwAssert.Warning("Failed to create a fillet corner patch at a vertex");
                                    }
                                    break;
                                }
                            case 3:
                                {
                                    if (pEU_0.IsConvexRadialSector(4, false) != pEU_1.IsConvexRadialSector(4, false))
                                    {
                                        // avoid tangency checkup: pEU_0 and pEU_1 may not be convex edge - convex sector is assured
                                        pCorner = new IwFillet3x2MixedConvexityCorner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                                    }
                                    else
                                    {
                                        pCorner = new IwFillet3x2Corner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                                    }
                                    break;
                                }
                            case 4:
                                {
                                    pCorner = new IwFillet4x2Corner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                                    break;
                                }
                            default:
                                {
                                    IwAssert.Warning("Failed to create a fillet corner patch at a vertex");
                                    break;
                                }
                        }
                        break;
                    }
                case 3:
                    {
                        // Three filleted edges among four: the one unfilleted edge is tested
                        // between its cyclic neighbours, e.g. with four edges and the free edge at
                        // i=0 the neighbours are indices 3 and 1. A concave pair rejects the
                        // corner.
                        if (lNumAllEdgeuses == 4)
                        {
                            bool bReject = false;
                            for (int i = 0; i < lNumAllEdgeuses; ++i)
                            {
                                IwEdgeuse pTestEU = pAllEUs.GetAt(i);
                                if (pSolverEUs.FindElement(pTestEU, out int lIndex))
                                {
                                    continue;
                                }
                                IwEdgeuse pEU1 = pAllEUs.GetAt((i - 1 + lNumAllEdgeuses) % lNumAllEdgeuses);
                                IwEdgeuse pEU2 = pAllEUs.GetAt((i + 1) % lNumAllEdgeuses);
                                if (my_check_concavity(cpVertex, pEU1, pEU2, null))
                                {
                                    // In case of the canal, this corner has never been a fillet corner.
                                    bReject = true;
                                    break;
                                }
                            }

                            if (bReject)
                            {
                                IwAssert.Warning("Failed to create a fillet corner patch at a vertex");
                                break;
                            }
                            else
                            {
                                pCorner = new IwFillet4x3Corner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                            }
                        }
                        else
                        {
                            // Three filleted edges with a total other than four fall through to
                            // the generic NxN handling below.
                            bUnknown = true;
                        }
                        break;
                    }
                case 0:
                    {
                        break;
                    }
                default:
                    {
                        bUnknown = true;
                        break;
                    }
            }

            // The generic NxN path is taken only when every edge around the vertex is filleted;
            // otherwise a warning is issued and null returned.
            if (bUnknown)
            {
                if (lNumAllEdgeuses != lNumEdgeuses_Orig)
                {
                    IwAssert.Warning("Failed to create a fillet corner patch at a vertex");
                    return null;
                }
                var pConcaveEdgeuses = new IwTArray<IwEdgeuse>();

                // Concave pairs are searched only for non-linear generators, so linear
                // interpolation corners always land on the convex class.
                if (!bIsInterpolationCornerPatch)
                {
                    my_find_concave_edgeuses(cpVertex, pAllEUs, pConcaveEdgeuses);
                }

                // An empty result means no adjacent pair around the vertex is concave, giving the
                // convex NxN corner; any concave pair chooses the concave one.
                if (pConcaveEdgeuses.Size == 0)
                {
                    pCorner = new IwFilletConvexNxNCorner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                }
                else
                {
                    pCorner = new IwFilletConcaveNxNCorner(cpVertex, pSolverEUs, pAllEUs, pExec, dMinApproxTol, dMinTanTol);
                }
            }

            if (pCorner != null)
            {
                if (bIsInterpolationCornerPatch)
                {
                    // Corners whose solvers are all linear are flagged as chamfers, which makes
                    // IsAnalyticCorner build a flat patch for them.
                    pCorner.SetChamfer(true);
                }
            }

            return pCorner;
        }

        //
        public virtual void CreateCornerPatch()
        {
            // IsAnalyticCorner both tests and, when it succeeds, appends the analytic surface to
            // m_vSurfaces, so the face is made right away and the lofting below is skipped; a face
            // build failure is reported to the executive and asserted.
            if (IsAnalyticCorner())
            {
                try
                {
                    MakeFaceBrep();
                }
                catch
                {
                    m_pExecutive.FilletCornerErr(this, IwFilletErrorType.CornerGeometryComputationFailure);
                    IwAssert.Fails();
                }
                return;
            }

            // loft new surface
            var rOrdered3D = new IwTArray<IwCurve>();
            // These four arrays run in parallel, one entry per corner edge in loop order from
            // lStartEdgeIndex: NURBS 3D curve, orientation, UV curve on the neighbouring surface
            // (or null), and that neighbouring surface.
            var vOrderedCurvesUV = new IwTArray<IwBSplineCurve>();
            var rOrients = new IwTArray<IwOrientationType>();
            var vOrderedSurfs = new IwTArray<IwSurface>();

            int lEdges = m_vEdges.Size;

            int lStartEdgeIndex = 0;
            IwFilletVertex pConvexVert = null;
            IwFilletEdge pInterpCurveEdge = null;

            var eCornerType = this.CornerType;

            // For three edges the loop starts at the edge leaving a chosen convex vertex. For 4x2
            // and 3x2 corners an ON_VERTEX start vertex wins (the last one found), else the first
            // RAIL_X_EDGEUSE start vertex.
            if (lEdges == 3)
            {
                if (eCornerType == IwFilletCornerType.IW_FCR_4_x_2 || eCornerType == IwFilletCornerType.IW_FCR_3_x_2)
                {
                    for (int i = 0; i < m_vEdges.Size; i++)
                    {
                        IwFilletVertex pStartVert = (IwFilletVertex)m_vEdges[i].StartVertex;
                        IwFilletVertexType eVertType = pStartVert.TypeOfVertex;

                        switch (eVertType)
                        {
                            case IwFilletVertexType.IW_FV_ON_VERTEX:
                                {
                                    pConvexVert = pStartVert;
                                    break;
                                }
                            case IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE:
                                {
                                    if (pConvexVert == null)
                                    {
                                        pConvexVert = pStartVert;
                                    }
                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }
                    }
                }
                else if (eCornerType == IwFilletCornerType.IW_FCR_3_x_2_MIXED)
                {
                    // In a mixed-convexity corner the first edge whose start vertex is a
                    // RAIL_X_RAIL vertex marks the convex vertex.
                    for (int i = 0; i < m_vEdges.Size; ++i)
                    {
                        IwFilletVertex pStartVert = (IwFilletVertex)m_vEdges[i].StartVertex;
                        if (pStartVert.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_RAIL)
                        {
                            pConvexVert = pStartVert;
                            break;
                        }
                    }
                }
                else if (eCornerType == IwFilletCornerType.IW_FCR_N_x_N_CONVEX)
                {
                    // For a convex NxN corner the convex vertex is taken only if exactly one
                    // vertex is RAIL_X_RAIL; a second one resets the choice to null and the length
                    // heuristic below is used.
                    for (int i = 0; i < m_vVertices.Size; i++)
                    {
                        IwFilletVertex pStartVert = m_vVertices[i];
                        if (pStartVert.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_RAIL)
                        {
                            if (pConvexVert == null)
                            {
                                pConvexVert = pStartVert;
                            }
                            else
                            {
                                pConvexVert = null;
                                break;
                            }
                        }
                    }
                }

                // convexity is unknown
                if (pConvexVert == null)
                {
                    // The first three vertices are treated as a triangle in cyclic order; arg1[i]
                    // is the length of side i to i+1.
                    double[] arg1 = new double[4];
                    for (int i = 0; i < 3; i++)
                    {
                        int i1 = i + 1;
                        if (i1 == 3)
                        {
                            i1 = 0;
                        }

                        IwVertex vert0 = m_vVertices[i];
                        IwVector3d v0 = vert0.Point;
                        double d1 = v0.DistanceBetween(m_vVertices[i1].Point);
                        arg1[i] = d1;
                    }
                    arg1[3] = arg1[0];

                    // Picks the vertex whose two adjacent sides differ least in length, starting
                    // with vertex 0 (sides 2 and 0). Example: sides 3, 5, 4 give differences 1, 2,
                    // 1; the tie at vertex 2 is not strictly smaller, so vertex 0 is chosen.
                    int lIndex = 0;
                    double d3DMinDist = Math.Abs(arg1[2] - arg1[0]);
                    for (int i = 1; i < 3; i++)
                    {
                        double d3DLengthDiff = Math.Abs(arg1[i - 1] - arg1[i]);
                        if (d3DLengthDiff < d3DMinDist)
                        {
                            d3DMinDist = d3DLengthDiff;
                            lIndex = i;
                        }
                    }
                    pConvexVert = m_vVertices[lIndex];
                }

                // The start edge is the one whose Vertex is the convex vertex; if none matches the
                // loop starts at edge 0.
                for (int i = 0; i < 3; i++)
                {
                    IwFilletEdge pEdge_i = m_vEdges[i];
                    if (pEdge_i.Vertex == pConvexVert)
                    {
                        lStartEdgeIndex = i;
                        break;
                    }
                }
            }
            else if (lEdges == 4)
            {
                // For four edges the loop starts right after the rail-rail interpolation edge,
                // placing it last; e.g. found at index 1 gives order 2, 3, 0, 1.
                // UpdateCornerGeometry relies on that edge sitting at position 3 of the ordered
                // arrays.
                for (int i = 0; i < lEdges; i++)
                {
                    IwFilletEdge pEdge_i = m_vEdges[i];
                    if (pEdge_i.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                    {
                        pInterpCurveEdge = pEdge_i;
                        lStartEdgeIndex = (i + 1) % lEdges;
                        break;
                    }
                }

                // A 4x2 corner without an interpolation edge starts at edge 1 unless edge 0 is
                // already a cross section.
                if (pInterpCurveEdge == null && eCornerType == IwFilletCornerType.IW_FCR_4_x_2)
                {
                    if (m_vEdges[0].FilletEdgeType != IwFilletEdgeType.IW_FE_CROSS_SECTION)
                    {
                        lStartEdgeIndex = 1;
                    }
                }
            }

            for (int i = 0; i < lEdges; i++)
            {
                IwFilletEdge pFilEdge = m_vEdges[(lStartEdgeIndex + i) % lEdges];
                IwCurve pCurveUV = null;
                IwSurface pSurf = null;

                var pFilEU = (IwFilletEdgeuse)pFilEdge.PrimaryEdgeuse;
                var pFilEUMate = (IwFilletEdgeuse)pFilEU.Mate;

                var eFilEdgeType = pFilEdge.FilletEdgeType;
                var pFilEdgeCurve = pFilEdge.Curve;

                if (pFilEdge.OriginalFace != null)
                {
                    // Edges on an original face must be interpolation, on-edge, cross-section or
                    // extended-edge edges.
                    IwAssert.IsTrue(eFilEdgeType == IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION
                        || eFilEdgeType == IwFilletEdgeType.IW_FE_ON_EDGE
                        || eFilEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION
                        || eFilEdgeType == IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE);
                    // An extended-edge boundary of a mixed-convexity corner gets no neighbouring
                    // surface, leaving null in vOrderedSurfs; every other face-bound edge uses the
                    // original face's surface.
                    if (!(eFilEdgeType == IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE && CornerType == IwFilletCornerType.IW_FCR_3_x_2_MIXED))
                    {
                        pSurf = pFilEdge.OriginalFace.Surface;
                    }

                    // Instead of the trim curve from the fillet edge, we use the trim curve
                    // from its mate edgeuse.
                    pCurveUV = pFilEUMate.UVTrimCurve;
                }
                else
                {
                    // Adjust the boundary curve if this edge has been blended with
                    // another corner patch.
                    if (eFilEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                    {
                        // A cross section is adjusted only when a convex vertex or an
                        // interpolation edge fixed the loop start and both loop neighbours are
                        // cross sections as well.
                        if (pConvexVert != null || pInterpCurveEdge != null)
                        {
                            IwFilletEdge pPreEdge = m_vEdges[(lStartEdgeIndex + i + 1) % lEdges];
                            IwFilletEdge pNextEdge = m_vEdges[(lEdges + lStartEdgeIndex + i - 1) % lEdges];
                            var edgeType = pNextEdge.FilletEdgeType;

                            // With an interpolation edge, the scale is the ratio of its
                            // first-derivative lengths at start and end, clamped to [0.25, 4].
                            // Example: lengths 2 and 10 give 0.2, raised to 0.25; without one the
                            // scale stays 1.
                            double dScaleFactor = 1.0;
                            if (pPreEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                            {
                                if (edgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                                {
                                    if (pInterpCurveEdge != null)
                                    {
                                        var pRailRailCurve = pInterpCurveEdge.Curve;
                                        IwExtent1d extInterval = pRailRailCurve.NaturalInterval;

                                        var vDers = new IwVector3d[2];
                                        pRailRailCurve.Evaluate(extInterval.Min, 1, true, vDers);
                                        double d3DLength1 = vDers[1].Length();

                                        pRailRailCurve.Evaluate(extInterval.Max, 1, true, vDers);
                                        double d3DLength2 = vDers[1].Length();

                                        dScaleFactor = d3DLength1 / d3DLength2;
                                        if (dScaleFactor < 0.25)
                                        {
                                            dScaleFactor = 0.25;
                                        }
                                        else if (dScaleFactor > 4.0)
                                        {
                                            dScaleFactor = 4.0;
                                        }
                                    }

                                    // The adjustment tolerance is a tenth of the approximation
                                    // tolerance unless the filleted vertex exists, in which case
                                    // its brep tolerance is used.
                                    double d3DTol = m_d3DApproximationTol / 10.0;
                                    var pVertex = FilletedVertex;
                                    if (pVertex != null)
                                    {
                                        d3DTol = pVertex.Brep.Tolerance;
                                    }
                                    pFilEdge.AdjustCrossSection(d3DTol, dScaleFactor, pConvexVert);
                                }
                            }
                        }
                    }

                    // A fillet side face contributes its own trim curve and the fillet surface of
                    // its geometry.
                    pCurveUV = pFilEU.UVTrimCurve;

                    // this edge is a fillet side face
                    var pFilletGeom = pFilEU.FilletGeom;
                    IwAssert.NotNull(pFilletGeom);
                    pSurf = pFilletGeom.FilletSurface;
                }

                // A missing UV curve is stored as null so that all four arrays stay aligned by
                // index.
                if (pCurveUV == null)
                {
                    vOrderedCurvesUV.Add(null);
                }
                else
                {
                    vOrderedCurvesUV.Add(pCurveUV.GetNURBS(true));
                }
                // UpdateCornerGeometry reads the fillet edge back through the Owner of these 3D
                // entries.
                rOrdered3D.Add(pFilEdge.Curve.GetNURBS(true));
                rOrients.Add(IwOrientationType.SameOrientation);
                vOrderedSurfs.Add(pSurf);
            }

            // create new corner surface
            var rNewSurfaces = new IwTArray<IwSurface>();
            // Corners of up to four sides first try IwBlendSurface. The mixed-convexity corner
            // uses a limited blend scale of 0.4 and no exact blending; the others try exact
            // blending except 4x2 with four edges, and force G1 at the convex vertex for
            // four-sided convex NxN corners without an interpolation edge.
            if (lEdges <= 4)
            {
                bool bForceG1_at_ConvexVert = false, bTryExactBlending = false;
                int lNewBoundaryCurvesType = 0;
                var rNewBoundaryCurves = new IwTArray<IwBSplineCurve>();

                if (eCornerType == IwFilletCornerType.IW_FCR_3_x_2_MIXED)
                {
                    bTryExactBlending = false;
                    double dMaxBlendScale = 0.4;
                    IwBlendSurface.CreateCornerBlend(rOrdered3D, rOrients, vOrderedCurvesUV, vOrderedSurfs,
                                                     m_d3DApproximationTol, m_dTangencyTolRadians, bForceG1_at_ConvexVert, bTryExactBlending, dMaxBlendScale,
                                                     rNewSurfaces, rNewBoundaryCurves, out lNewBoundaryCurvesType);
                }
                else
                {
                    bTryExactBlending = true;
                    if (eCornerType == IwFilletCornerType.IW_FCR_N_x_N_CONVEX && lEdges == 4 && pInterpCurveEdge == null)
                    {
                        bForceG1_at_ConvexVert = true;
                    }

                    if (eCornerType == IwFilletCornerType.IW_FCR_4_x_2 && lEdges == 4)
                    {
                        bTryExactBlending = false;
                    }

                    IwBlendSurface.CreateCornerBlend(rOrdered3D, rOrients, vOrderedCurvesUV, vOrderedSurfs,
                                                     m_d3DApproximationTol, m_dTangencyTolRadians, bForceG1_at_ConvexVert, bTryExactBlending, null,
                                                     rNewSurfaces, rNewBoundaryCurves, out lNewBoundaryCurvesType);
                }

                // When the blend revised any boundary curves, the corner edges and the ordered
                // arrays are updated to match before the surface is used.
                if (rNewBoundaryCurves.Size > 0)
                {
                    UpdateCornerGeometry(rOrdered3D, rOrients, vOrderedCurvesUV, vOrderedSurfs,
                                         rNewBoundaryCurves, lNewBoundaryCurvesType);
                }
            }

            // Corners with more than four sides, or whose blend produced no surface, fall back to
            // the B-spline corner blend.
            if (rNewSurfaces.Size == 0)
            {
                IwBSplineSurface.CreateCornerBlend(rOrdered3D, rOrients, vOrderedCurvesUV, vOrderedSurfs,
                                                   m_d3DApproximationTol, m_dTangencyTolRadians, rNewSurfaces);
            }

            // The new surfaces join m_vSurfaces, which MakeFaceBrep turns into faces of the fillet
            // brep.
            int lNum = m_vSurfaces.Append(rNewSurfaces);

            try
            {
                MakeFaceBrep();
            }
            catch
            {
                m_pExecutive.FilletCornerErr(this, IwFilletErrorType.CornerGeometryComputationFailure);
                IwAssert.Fails();
            }
        }

        //
        public void CreateEndPatch()
        {
            // Only the first FILLET_X_SIDE_FACE edge is handled: its original face's extended
            // surface is used when the executive holds one, else the face's own surface, and a
            // copy with analytics added becomes the end patch.
            for (int i = 0; i < m_vEdges.Size; i++)
            {
                IwFilletEdge pFilEdge = m_vEdges[i];
                IwAssert.NotNull(pFilEdge);
                if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE)
                {
                    IwFace pOldFace = pFilEdge.OriginalFace;
                    IwAssert.NotNull(pOldFace);

                    IwSurface pTmpSurface = GetExtendedSurface(pOldFace);
                    if (pTmpSurface == null)
                    {
                        pTmpSurface = pOldFace.Surface;
                    }

                    IwSurface pExtendedSurface = null;
                    pTmpSurface.CopyAndAddAnalytics(out pExtendedSurface);
                    m_vSurfaces.Add(pExtendedSurface);

                    try
                    {
                        // The face is made once and the loop stops, so at most one end-patch
                        // surface is added per call.
                        MakeFaceBrep();
                    }
                    catch
                    {
                        m_pExecutive.FilletCornerErr(this, IwFilletErrorType.CornerGeometryComputationFailure);
                        IwAssert.Fails();
                    }
                    break;
                }
            }
        }

        //
        public double GetApproximationTol()
        {
            return m_d3DApproximationTol;
        }

        //
        public IwSurface GetExtendedSurface(IwFace pOriginalFace)
        {
            // Returns the executive map's entry for the face, or null; the map keeps ownership, so
            // callers copy before keeping it, as CreateEndPatch does.
            var map = m_pExecutive.m_vExtendedSurfacesMap;
            if (map.ContainsKey(pOriginalFace))
            {
                return map[pOriginalFace];
            }
            return null;
        }

        //
        public IwFilletExecutive FilletExecutive
        {
            get
            {
                return m_pExecutive;
            }
        }

        //
        public void GetFilletEdges(IwTArray<IwFilletEdge> rEdges)
        {
            // Appends to rEdges without clearing it, so existing entries are kept.
            rEdges.Append(m_vEdges);
        }

        //
        public IwVertex FilletedVertex
        {
            get
            {
                return m_cpVertex;
            }
        }

        //
        public double GetSetBackDist()
        {
            return m_dSetBackDist;
        }

        //
        public IwFilStatus GetStatus()
        {
            return m_eStatus;
        }

        //
        public double GetTangencyTolRadians()
        {
            return m_dTangencyTolRadians;
        }

        //
        public void InsertIntersectionTopology()
        {
            IwTopologyIntersector pTopoInters = m_pExecutive.TopologyIntersector;

            // for flush usage
            var rNewSurfSurfCurves = new IwTArray<IwCurve>();
            // These scratch arrays only satisfy RegisterExistingSSI's parameters; their contents
            // are not read afterwards.
            var rNewSurfVertices = new IwTArray<IwCurve>();
            var rNewSurfFaces = new IwTArray<IwCurve>();
            var rNewSurfDimensions = new IwTArray<double>();
            var rNewSurfCurveTypes = new IwTArray<IwTsectCurveType>();

            //
            if (m_bBlending)
            {
                // A blending corner registers each pair of (face at the solid vertex, corner
                // surface) as an existing surface-surface intersection.
                var rAdjacentFaces = new IwTArray<IwFace>();
                m_cpVertex.GetFaces(rAdjacentFaces);

                for (int i = 0; i < rAdjacentFaces.Size; ++i)
                {
                    var rFace = rAdjacentFaces[i];
                    for (int j = 0; j < m_vSurfaces.Size; j++)
                    {
                        var pSurf = m_vSurfaces[j];
                        pTopoInters.RegisterExistingSSI(rFace.Surface, pSurf, false,
                                                        rNewSurfSurfCurves,
                                                        rNewSurfVertices, rNewSurfFaces,
                                                        rNewSurfCurveTypes, rNewSurfDimensions,
                                                        false);
                    }
                }
            }

            //
            var pAllAttributeUsers = new IwTArray<IwAObject>();
            for (int i = 0; i < m_vEdges.Size; ++i)
            {
                IwFilletEdge pFilEdge = m_vEdges[i];
                if (pFilEdge == null)
                {
                    continue;
                }

                IwFace pOriginalFace = pFilEdge.OriginalFace;
                if (pOriginalFace == null)
                {
                    continue;
                }

                // fillet side face
                if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_ON_EDGE)
                {
                    // An on-edge fillet edge may end at a vertex the intersector has already
                    // mapped to a brep vertex; the main vertex is tried first, then the mate, and
                    // the other end is kept as the reference vertex.
                    var pBrepEdge = pFilEdge.GetFilletBrepEdge();
                    IwAssert.NotNull(pBrepEdge);

                    // Check if the previous vertex is merged or not.
                    // If the previous vertex is merged with a blendsurface, this curve
                    // has to be updated.

                    // find potential dependent edges
                    var pMainVertex = pBrepEdge.Vertex;
                    var pMateVertex = pBrepEdge.GetOtherVertex(pMainVertex);

                    var pBrepVertex = (IwVertex)pTopoInters.GetBrep(pMainVertex);
                    var pInfoVertex = pMateVertex;
                    if (pBrepVertex == null)
                    {
                        pBrepVertex = (IwVertex)pTopoInters.GetBrep(pMateVertex);
                        pInfoVertex = pMainVertex;
                    }

                    // if the corner vertex has been merged...
                    if (pBrepVertex != null)
                    {
                        // Among the mapped vertex's edges, the first whose far vertex either maps
                        // to the reference vertex or lies within the reference vertex's tolerance
                        // is the matching edge; a tolerance match also records the vertex
                        // relation.
                        IwEdge pAdjEdge = null;
                        var aEdge = new IwTArray<IwEdge>();
                        pBrepVertex.GetEdges(aEdge);
                        for (int j = 0; j < aEdge.Size; ++j)
                        {
                            var pTmpEdge = aEdge[j];
                            var pOtherVert = pTmpEdge.GetOtherVertex(pBrepVertex);

                            if (pInfoVertex == pTopoInters.GetOther(pOtherVert))
                            {
                                pAdjEdge = pTmpEdge;
                                break;
                            }

                            var crdVertCheck = pOtherVert.Point;
                            if (crdVertCheck.DistanceBetween(pInfoVertex.Point) < pInfoVertex.Tolerance)
                            {
                                pTopoInters.Relate(pOtherVert, pInfoVertex);

                                pAdjEdge = pTmpEdge;
                                break;
                            }
                        }

                        // if the corner edge is found, relate it to the fillet edge.
                        if (pAdjEdge != null)
                        {
                            pTopoInters.Relate(pAdjEdge, pBrepEdge);
                        }
                    }
                }

                // Each brep edge made from this fillet edge is merged onto the original face's
                // surface only if it is an attribute user, non-manifold, not yet mapped by the
                // intersector, and has exactly one parent face.
                var pBrepEdgeArray = new IwTArray<IwEdge>();
                pFilEdge.GetFilletBrepEdges(pBrepEdgeArray);
                for (int j = 0; j < pBrepEdgeArray.Size; ++j)
                {
                    var pBrepEdge = pBrepEdgeArray[j];
                    if (pBrepEdge == null)
                    {
                        continue;
                    }

                    m_pExecutive.m_pAttributeE.GetUsers(pAllAttributeUsers);
                    if (pAllAttributeUsers.FindElement(pBrepEdge, out int lIndex))
                    {
                        // An edge its fillet geom already merged (as a side edge) is not merged
                        // a second time.
                        if (!pBrepEdge.IsManifold() && pTopoInters.GetBrep(pBrepEdge) == null)
                        {
                            var pParentFaces = new IwTArray<IwFace>();
                            pBrepEdge.GetFaces(pParentFaces);

                            if (pParentFaces.Size == 1)
                            {
                                IwFace pParentFace = pParentFaces[0];

                                IwCurve pWireCurve = null;
                                IwCurve pWireBrepCurve = pBrepEdge.Curve;

                                // With one brep edge the fillet edge's own curve is used, trimmed
                                // to the fillet interval when either end strays beyond the edge
                                // tolerance from the brep vertices. Squared distances are compared
                                // with the squared tolerance, e.g. tolerance 0.01 gives 1e-4.
                                if (pBrepEdgeArray.Size == 1)
                                {
                                    pWireBrepCurve = pFilEdge.Curve;
                                    IwExtent1d extDomain = pWireBrepCurve.NaturalInterval;
                                    IwExtent1d extTrimInterval = pFilEdge.Interval;
                                    IwVector3d vpStartPt = pWireBrepCurve.StartPoint;
                                    IwVector3d vpEndPt = pWireBrepCurve.EndPoint;

                                    IwVertex pStartVertex = pBrepEdge.StartVertex;
                                    IwVector3d v3DPt0 = pStartVertex.Point;
                                    IwVector3d v3DPt1 = pBrepEdge.GetOtherVertex(pStartVertex).Point;
                                    double dSqDist0 = vpStartPt.DistanceBetweenSquared(v3DPt0);
                                    double dSqDist1 = vpEndPt.DistanceBetweenSquared(v3DPt1);
                                    double dSqTol = pBrepEdge.Tolerance * pBrepEdge.Tolerance;

                                    if (dSqDist0 > dSqTol || dSqDist1 > dSqTol)
                                    {
                                        pWireBrepCurve.Trim(ref extTrimInterval);
                                    }
                                    pWireCurve = pFilEdge.GetOriginalUVCurve();
                                }

                                // Interpolation edges go through MergeFilletEdgeOnSurfaces; all
                                // others through MergeCurveOnSurfaces with the curve's bounding
                                // box. The face pair is then registered as an existing
                                // intersection.
                                if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                                {
                                    pTopoInters.MergeFilletEdgeOnSurfaces(pOriginalFace.Surface, pBrepEdge.Tolerance,
                                                                          pWireBrepCurve, pWireCurve, pBrepEdge,
                                                                          out bool bInsertPoints);
                                }
                                else
                                {
                                    IwExtent3d extCurveBox = new IwExtent3d();
                                    pWireBrepCurve.CalculateBoundingBox(ref extCurveBox);

                                    pTopoInters.MergeCurveOnSurfaces(pOriginalFace.Surface, null, pBrepEdge.Tolerance,
                                                                     pWireBrepCurve, extCurveBox, pWireCurve, null,
                                                                     null, pBrepEdge,
                                                                     out bool bInsertPoints);
                                }
                                pTopoInters.RegisterExistingSSI(pOriginalFace.Surface, pParentFace.Surface, false,
                                                                rNewSurfSurfCurves,
                                                                rNewSurfVertices, rNewSurfFaces,
                                                                rNewSurfCurveTypes, rNewSurfDimensions,
                                                                false);
                            }
                        }
                    }
                }
            }
        }

        //
        public virtual void InterpreteStatus(IwFilStatus eStatus)
        {
        }

        //
        public bool IsBevelCorner()
        {
            return m_bBevel;
        }

        //
        public bool IsBlendingCorner()
        {
            return m_bBlending;
        }

        //
        public bool IsDegenerateCorner()
        {
            return m_bDegenerate;
        }

        //
        public bool IsAnalyticCorner()
        {
            // Only three- or four-sided corners can be analytic.
            int lNumEdges = m_vEdges.Size;
            if (lNumEdges < 3 || lNumEdges > 4)
            {
                return false;
            }

            // A blend curve cross section cannot form an analytic corner
            for (int i = 0; i < m_vEdges.Size; ++i)
            {
                var pFilEU = (IwFilletEdgeuse)m_vEdges[i].PrimaryEdgeuse;
                var pFilletGeom = pFilEU.FilletGeom;
                if (pFilletGeom != null)
                {
                    var pFilletSolver = pFilletGeom.FilletSolver;
                    var pFSG = pFilletSolver.FilletSurfaceGenerator;
                    if (pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.BlendCurve)
                    {
                        return false;
                    }
                }
            }

            // Chamfer corners collect each edge's start point for a flat patch; otherwise the last
            // interpolation edge index is recorded, and any other edge whose fillet geometry (on
            // its primary edgeuse or mate) uses a variable-radius solver rules the corner out.
            bool bExistBICurve = false;
            var vCurvesUV = new IwTArray<IwBSplineCurve>();

            var vPointsOfChamferedFace = new IwTArray<IwVector3d>();
            int lBICurveEdgeIndex = 0;

            for (int i = 0; i < m_vEdges.Size; ++i)
            {
                IwFilletEdge pCurrentEdge = m_vEdges[i];
                if (m_bChamfer)
                {
                    vPointsOfChamferedFace.Add(pCurrentEdge.StartVertex.Point);
                }
                else if (pCurrentEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                {
                    bExistBICurve = true;
                    lBICurveEdgeIndex = i;
                }
                else
                {
                    var pFilEU = (IwFilletEdgeuse)pCurrentEdge.PrimaryEdgeuse;
                    var pFilletGeom = pFilEU.FilletGeom;
                    if (pFilletGeom == null)
                    {
                        pFilEU = (IwFilletEdgeuse)pFilEU.Mate;
                        pFilletGeom = pFilEU.FilletGeom;
                    }
                    if(pFilletGeom != null)
                    {
                        if (pFilletGeom.FilletSolver.SolverType == IwFilletSolverType.VariableRadius)
                        { 
                            return false;
                        }
                    }
                }

                //
                IwBSplineCurve pBSplineCurve = m_vEdges[i].Curve as IwBSplineCurve;
                // Each boundary must be a B-spline curve or a line converted into one; anything
                // else raises IwAssert.Fails.
                if (pBSplineCurve == null)
                {
                    var pCurve = m_vEdges[i].Curve;
                    if (pCurve is IwLine)
                    {
                        IwLine aux = pCurve as IwLine;
                        IwBSplineCurve pLine = null;
                        IwBSplineCurve.CreateLineSegment(3, aux.StartPoint, aux.EndPoint, out pLine);
                        pBSplineCurve = pLine;
                    }
                }

                if (pBSplineCurve == null)
                {
                    IwAssert.Fails();
                }
                vCurvesUV.Add(pBSplineCurve);
            }

            IwBSplineSurface pFacetedSurf = null;
            if (m_bChamfer)
            {
                // Needs one start point per edge; three points give a plane, four a bilinear
                // patch.
                IwAssert.IsTrue(vPointsOfChamferedFace.Size == lNumEdges);
                try
                {
                    my_create_planar_surface(vPointsOfChamferedFace, m_d3DApproximationTol, out pFacetedSurf);
                }
                catch
                {
                    // A failed plane construction means the corner is not analytic, and
                    // CreateCornerPatch falls back to lofting.
                    return false;
                }

                //
                for (int i = 0; i < m_vEdges.Size; i++)
                {
                    IwFilletEdge pFilEdge = m_vEdges[i];
                    var pCurve = pFilEdge.Curve;
                    if (pCurve == null)
                    {
                        IwAssert.Fails();
                    }

                    IwVector3d vBasePt = new IwVector3d();
                    IwVector3d vEndPt = new IwVector3d();
                    // Straight boundaries already lie in the flat patch and are kept; curved ones
                    // are recomputed as the intersection of their neighbouring surface with the
                    // patch.
                    if (pCurve.IsLine(10, m_d3DApproximationTol, out vBasePt, out vEndPt))
                    {
                        continue;
                    }

                    //
                    IwFilletEdgeuse pEU = (IwFilletEdgeuse)pFilEdge.PrimaryEdgeuse;
                    var vTmpUVCurve = pEU.UVTrimCurvePointer;
                    double dTmpTol;
                    double dTmpAngTol;

                    IwBSplineSurface pTmpSurface = null;
                    // An interpolation edge intersects its original face's surface at the face
                    // tolerance and a fixed 30 degree angle tolerance; other edges use their
                    // fillet surface and the solver's tolerances.
                    if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                    {
                        var pFace = pFilEdge.OriginalFace;
                        IwAssert.NotNull(pFace);
                        pTmpSurface = (IwBSplineSurface)pFace.Surface;
                        dTmpTol = pFace.Tolerance;
                        dTmpAngTol = IwMath.DegreesToRadians(30.0);
                    }
                    else
                    {
                        var pFilletGeom = pEU.FilletGeom;
                        pTmpSurface = pFilletGeom.FilletSurface;
                        var pSolver = pFilletGeom.FilletSolver;
                        dTmpTol = pSolver.ApproximationTol;
                        dTmpAngTol = pSolver.AngleTolerance;
                    }
                    IwAssert.NotNull(pTmpSurface);

                    //
                    IwCurve c3D = null, curveUV1 = null, curveUV2 = null;

                    // The vector from start to end vertex guides the surface-surface intersection
                    // along the edge.
                    var pStartVertex = pFilEdge.StartVertex;
                    var pEndVertex = pFilEdge.GetOtherVertex(pStartVertex);
                    var arg01 = pEndVertex.Point - pStartVertex.Point;
                    IwFilletEdge.my_srf_srf_intersection(pStartVertex, pEndVertex, arg01,
                                                      pTmpSurface, pFacetedSurf,
                                                      dTmpTol, dTmpAngTol,
                                                      out c3D, out curveUV1, out curveUV2,
                                                      false);

                    // The intersection curve replaces the edge curve and is owned by the edge; the
                    // UV on the neighbouring surface goes to the primary edgeuse.
                    pFilEdge.Curve = c3D;
                    c3D.SetOwner(pFilEdge);
                    pEU.CurveUV = curveUV1;
                }
                //
                m_vSurfaces.Add(pFacetedSurf);
                return true;
            }
            else
            {
                // Without chamfer, an interpolation edge leads to a surface of revolution around
                // that edge's arc, otherwise a sphere is fitted through the arc boundaries; a null
                // result or exception means not analytic.
                if (bExistBICurve)
                {
                    try
                    {
                        my_create_surf_of_revo(vCurvesUV, lBICurveEdgeIndex, m_d3DApproximationTol, out pFacetedSurf);
                        if (pFacetedSurf == null)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                {
                    var rConvert3Darray = new IwTArray<IwCurve>();
                    var rConvert3DArrayOrients = new IwTArray<IwOrientationType>();

                    IwBSplineSurface.CreateSphereFromArcs(vCurvesUV, m_d3DApproximationTol, rConvert3Darray, rConvert3DArrayOrients, out pFacetedSurf);
                    if (pFacetedSurf == null)
                    {
                        return false;
                    }
                }
            }

            m_vSurfaces.Add(pFacetedSurf);
            return true;
        }

        //
        public void MakeConstantRadiusFillet(IwBSplineSurface rpSurface)
        {
            // Requires exactly three cross-section edges. The shortest one (edge0) must be an arc;
            // its neighbours supply two fillet surfaces, and a new constant-radius fillet with the
            // arc's radius between them replaces the neighbours' curves and trim curves.
            int lNumEdges = m_vEdges.Size;
            if (lNumEdges != 3)
            {
                IwAssert.Fails();
            }

            int lEdge0Index = 9999;
            // Large start value so the first edge length replaces it; lEdge0Index ends at the
            // shortest edge.
            double d3DDist0 = 1.7976931348623158E+307;

            for (int i = 0; i < m_vEdges.Size; ++i)
            {
                IwFilletEdge pFilEdge = m_vEdges[i];
                if (pFilEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_CROSS_SECTION)
                {
                    IwAssert.Fails();
                }
                var vStartPoint = pFilEdge.Vertex.Point;
                var vEndPoint = pFilEdge.GetOtherVertex(pFilEdge.Vertex).Point;
                double dLength = vStartPoint.DistanceBetween(vEndPoint);
                if (d3DDist0 > dLength)
                {
                    d3DDist0 = dLength;
                    lEdge0Index = i;
                }
            }

            var axsPlc = new IwAxis2Placement(false);
            var pEdge0 = m_vEdges[lEdge0Index];
            double d3DTol = m_d3DApproximationTol;
            var pCurve = (IwBSplineCurve)pEdge0.Curve;

            double dStartAngle, dEndAngle, dRad;
            if (!pCurve.IsArc(5, d3DTol, ref axsPlc, out dRad, out dStartAngle, out dEndAngle))
            {
                IwAssert.Fails();
            }

            // Cyclic neighbours of edge0: with three edges and edge0 at 0, these are edges 2 and
            // 1.
            var pFilEdge_0 = m_vEdges[(lEdge0Index - 1 + lNumEdges) % lNumEdges];
            var pFilEdge_1 = m_vEdges[(lEdge0Index + 1) % lNumEdges];

            var pFilEU_0 = (IwFilletEdgeuse)pFilEdge_0.PrimaryEdgeuse;
            var pFilletGeom_0 = pFilEU_0.FilletGeom;
            IwAssert.NotNull(pFilletGeom_0);
            var pFilSrf_0 = pFilletGeom_0.FilletSurface;
            IwAssert.NotNull(pFilSrf_0);

            var pFilEU_1 = (IwFilletEdgeuse)pFilEdge_1.PrimaryEdgeuse;
            var pFilletGeom_1 = pFilEU_1.FilletGeom;
            IwAssert.NotNull(pFilletGeom_1);
            var pFilSrf_1 = pFilletGeom_1.FilletSurface;
            IwAssert.NotNull(pFilSrf_1);

            var vOrigin = axsPlc.Origin;

            var pVert0 = pFilEdge_0.Vertex;
            var vPoint0 = pVert0.Point;
            var vAxisZ = axsPlc.ZAxis;

            // vPoint0 is projected onto the arc's axis; the axis segment from that point to the
            // arc origin guides ReCalcFilletGeom below.
            IwGeometryUtilities.LineClosestPoint(vOrigin, vAxisZ, vPoint0, out double dDist);
            var vPointOnAxis = vOrigin + vAxisZ * dDist;
            IwLine pAxisLine = null;
            IwLine.CreateLineSegment(3, vPointOnAxis, vOrigin, out pAxisLine);

            var pVert1 = pEdge0.Vertex;
            var vOnCrnrPoint0 = pVert1.Point;

            // Each end of edge0 is located on one fillet surface; exactly one solution is required
            // for each.
            var rSolutions = new IwSolutionArray(10);
            var vExtDom = new IwExtent2d();
            var vParamUV = new IwVector2d();
            vExtDom = pFilSrf_0.NaturalUVDomain;
            pFilSrf_0.GlobalPointSolve(vExtDom, IwSolverOperationType.Intersect, vOnCrnrPoint0, d3DTol, null, IwSolutionRequestedType.All, rSolutions);
            if (rSolutions.Size != 1)
            {
                IwAssert.Fails();
            }
            vParamUV.x = rSolutions[0].m_vStart[0];
            vParamUV.y = rSolutions[0].m_vStart[1];

            var pVert2 = pEdge0.GetOtherVertex(pVert1);
            var vOnCrnrPoint1 = pVert2.Point;
            var vExtDom1 = pFilSrf_1.NaturalUVDomain;
            pFilSrf_1.GlobalPointSolve(vExtDom1, IwSolverOperationType.Intersect, vOnCrnrPoint1, d3DTol, null, IwSolutionRequestedType.All, rSolutions);
            if (rSolutions.Size != 1)
            {
                IwAssert.Fails();
            }
            var vParamUV0 = new IwVector2d(rSolutions[0].m_vStart[0], rSolutions[0].m_vStart[1]);

            var pFSG_0 = pFilletGeom_0.FilletSolver.FilletSurfaceGenerator;
            var pFSG_1 = pFilletGeom_1.FilletSolver.FilletSurfaceGenerator;
            var eFSGType = pFSG_0.FilletSurfaceGeneratorType;

            // Blend scale defaults to 1.5 and continuity to 0; for blend-curve generators both
            // sides must share the blend scale to within 1e-12, and continuity comes from the
            // second generator.
            double dSclFctr = 1.5;
            int lContinuity = 0;
            if (eFSGType != pFSG_1.FilletSurfaceGeneratorType)
            {
                IwAssert.Fails();
            }
            if (eFSGType == IwFilletSurfaceGeneratorType.BlendCurve)
            {
                var pBFSG = (IwBlendCurveCrossSectionFSG)pFSG_0;
                dSclFctr = pBFSG.BlendScale;
                pBFSG = (IwBlendCurveCrossSectionFSG)pFSG_1;
                if (Math.Abs(dSclFctr - pBFSG.BlendScale) > 1E-12)
                {
                    IwAssert.Fails();
                }
                int lTmpCnt = pBFSG.Continuity;
                if (lTmpCnt > lContinuity)
                {
                    lContinuity = lTmpCnt;
                }
            }

            IwFilletSolver pNewFilletSolver = null;
            var linearCrossSection = new IwLinearCrossSectionFSG();
            // All three generators are built but only the one matching eFSGType is attached;
            // linear generators raise IwAssert.Fails.
            var circularCrossSection = new IwCircularCrossSectionFSG(true, 1E-03, false, false);
            var blendCrossSection = new IwBlendCurveCrossSectionFSG(dSclFctr, lContinuity);

            switch (eFSGType)
            {
                case IwFilletSurfaceGeneratorType.Circular:
                    {
                        // The new solver uses a tenth of the approximation tolerance, 10 and 2
                        // degree angle tolerances, and the arc radius for both rails.
                        pNewFilletSolver = new IwConstantRadiusFS(d3DTol * 0.1, IwMath.DegreesToRadians(10.0), IwMath.DegreesToRadians(2.0),
                                                                  dRad, dRad,
                                                                  pFilSrf_0, pFilSrf_1, true, true);
                        pNewFilletSolver.SetFilletSurfaceGenerator(circularCrossSection);
                        break;
                    }
                case IwFilletSurfaceGeneratorType.BlendCurve:
                    {
                        pNewFilletSolver = new IwConstantRadiusFS(d3DTol * 0.1, IwMath.DegreesToRadians(10.0), IwMath.DegreesToRadians(2.0),
                                                                  dRad, dRad,
                                                                  pFilSrf_0, pFilSrf_1, true, true);
                        pNewFilletSolver.SetFilletSurfaceGenerator(blendCrossSection);
                        break;
                    }
                case IwFilletSurfaceGeneratorType.Linear:
                    {
                        IwAssert.Fails();
                        break;
                    }
            }
            pNewFilletSolver.SetFilletExecutive(m_pExecutive);

            //----
            var pNewFilletGeom = pNewFilletSolver.FirstFilletGeom;
            // Both new rails start at pVert0 and end at edge0's two vertices, one per fillet
            // surface.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, (IwFilletVertex)pVert0, (IwFilletVertex)pVert1, out pNewFilletGeom.m_vRails[0], null);
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, (IwFilletVertex)pVert0, (IwFilletVertex)pVert2, out pNewFilletGeom.m_vRails[1], null);

            //----
            IwFilletEdge pNewRail_0 = pNewFilletGeom.m_vRails[0];
            IwFilletEdge pNewRail_1 = pNewFilletGeom.m_vRails[1];

            var pEU_0 = (IwFilletEdgeuse)pNewRail_0.PrimaryEdgeuse;
            var pEU_1 = (IwFilletEdgeuse)pNewRail_1.PrimaryEdgeuse;
            var vTmpVert = (IwFilletVertexuse)pEU_0.Vertexuse;
            var vTmpVert1 = (IwFilletVertexuse)pEU_1.Vertexuse;

            // At the pVert0 end both rails receive the UV of vPoint0 on each fillet surface, so
            // the two intersection points carry identical values.
            var vIntPnt = vTmpVert.IntersectionPoint;
            var vIntPnt1 = vTmpVert1.IntersectionPoint;

            pFilSrf_0.GlobalPointSolve(vExtDom, IwSolverOperationType.Intersect, vPoint0, d3DTol, null, IwSolutionRequestedType.All, rSolutions);
            if (rSolutions.Size != 1)
            {
                IwAssert.Fails();
            }
            var vResultUV_0 = new IwVector2d(rSolutions[0].m_vStart[0], rSolutions[0].m_vStart[1]);

            pFilSrf_1.GlobalPointSolve(vExtDom1, IwSolverOperationType.Intersect, vPoint0, d3DTol, null, IwSolutionRequestedType.All, rSolutions);
            if (rSolutions.Size != 1)
            {
                IwAssert.Fails();
            }
            var vResultUV1 = new IwVector2d(rSolutions[0].m_vStart[0], rSolutions[0].m_vStart[1]);

            vIntPnt.m_vUVCurvePV[0, 0] = vResultUV_0;
            vIntPnt.m_vUVCurvePV[1, 0] = vResultUV1;
            vIntPnt1.m_vUVCurvePV[0, 0] = vIntPnt.m_vUVCurvePV[0, 0];
            vIntPnt1.m_vUVCurvePV[1, 0] = vIntPnt.m_vUVCurvePV[1, 0];

            // The mate edgeuses hold the far ends; they receive the UVs of edge0's endpoints found
            // earlier.
            pEU_0 = (IwFilletEdgeuse)pEU_0.Mate;
            pEU_1 = (IwFilletEdgeuse)pEU_1.Mate;

            vTmpVert = (IwFilletVertexuse)pEU_0.Vertexuse;
            vTmpVert1 = (IwFilletVertexuse)pEU_1.Vertexuse;

            var vIntPnt2 = vTmpVert.IntersectionPoint;
            var vIntPnt3 = vTmpVert1.IntersectionPoint;

            vIntPnt2.m_vUVCurvePV[0, 0] = vParamUV;
            vIntPnt2.m_vUVCurvePV[1, 0] = vParamUV0;
            vIntPnt3.m_vUVCurvePV[0, 0] = vIntPnt2.m_vUVCurvePV[0, 0];
            vIntPnt3.m_vUVCurvePV[1, 0] = vIntPnt2.m_vUVCurvePV[1, 0];
            //----
            pNewFilletGeom.FilletGeomType = IwFilletGeomType.IW_FG_CORNER_FILLET;

            // recompute the fillet geom with the representative fillet radius
            var vMidPoint = new IwVector3d();
            // The direction from vPoint0 to the arc's midpoint orients the recomputed fillet.
            pCurve.EvaluatePoint(pCurve.NaturalInterval.Evaluate(0.5), out vMidPoint);
            var vTmpVec3d = vMidPoint - vPoint0;
            try
            {
                pNewFilletGeom.ReCalcFilletGeom(false, vTmpVec3d, pAxisLine);
            }
            catch
            {
                var pFilSrf = pNewFilletGeom.FilletSurface;
                IwAssert.Fails();
            }

            //----
            // Note that BrepDeleter cannot use the trim curve as IwSurface::m_pDeleter cannot be null.
            var pTmpCurve = pFilEU_0.UVTrimCurvePointer;
            // The neighbour's old trim curve is disposed and the new rail's mate trim curve is
            // moved over; the rail's reference is cleared so the curve has one holder. The second
            // rail's curve is reversed first.
            if (pTmpCurve != null)
            {
                pTmpCurve.Dispose();
            }
            pTmpCurve = pEU_0.UVTrimCurvePointer;
            pEU_0.CurveUV = null;
            pFilEU_0.CurveUV = pTmpCurve;

            pTmpCurve = pFilEU_1.UVTrimCurvePointer;
            if (pTmpCurve != null)
            {
                pTmpCurve.Dispose();
            }
            pTmpCurve = pEU_1.UVTrimCurvePointer;

            var extTIntInterval = pTmpCurve.NaturalInterval;
            pTmpCurve.ReverseParameterization(extTIntInterval, ref extTIntInterval);
            pEU_1.CurveUV = null;
            pFilEU_1.CurveUV = pTmpCurve;

            var extCurveInterval = new IwExtent1d();
            // The 3D rail curves move to the neighbouring edges the same way, with new owners and
            // intervals; the second is reversed.
            pTmpCurve = pFilEdge_0.Curve;
            if (pTmpCurve != null)
            {
                pTmpCurve.Dispose();
            }
            pTmpCurve = pNewRail_0.Curve;
            IwAssert.NotNull(pTmpCurve);
            pNewRail_0.Curve = null;
            extCurveInterval = pTmpCurve.NaturalInterval;
            pFilEdge_0.Curve = pTmpCurve;
            pTmpCurve.SetOwner(pFilEdge_0);
            pFilEdge_0.Interval = extCurveInterval;

            pTmpCurve = pFilEdge_1.Curve;
            if (pTmpCurve != null)
            {
                pTmpCurve.Dispose();
            }
            pTmpCurve = pNewRail_1.Curve;
            IwAssert.NotNull(pTmpCurve);
            pNewRail_1.Curve = null;
            extCurveInterval = pTmpCurve.NaturalInterval;
            pTmpCurve.ReverseParameterization(extCurveInterval, ref extCurveInterval);
            pFilEdge_1.Curve = pTmpCurve;
            pTmpCurve.SetOwner(pFilEdge_1);
            pFilEdge_1.Interval = extCurveInterval;

            rpSurface = pNewFilletGeom.FilletSurface;
        }

        //
        public void MakeVariableRadiusFillet(IwBSplineSurface rpSurface)
        {
            // Requires four edges with a rail-rail interpolation edge (edge0); the edge two steps
            // away (edge_1) is the opposite rail and the two between are cross sections. Example:
            // edge0 at 1 makes edge_1 index 3 and the sides 0 and 2.
            var pSelf = this;
            int lNumEdges = m_vEdges.Size;
            if (lNumEdges != 4)
            {
                IwAssert.Fails();
            }

            int lEdge0Index = 9999;
            for (int i = 0; i < m_vEdges.Size; ++i)
            {
                var pTmpEdge = m_vEdges[i];
                if (pTmpEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                {
                    lEdge0Index = i;
                    break;
                }
            }
            if (lEdge0Index == 9999)
            {
                IwAssert.Fails();
            }

            IwFilletEdge pFilEdge_0 = m_vEdges[lEdge0Index];
            IwFilletEdge pFilEdge_1 = m_vEdges[(lEdge0Index + 2) % lNumEdges];

            var apFilEdges = new IwFilletEdge[2];
            apFilEdges[0] = m_vEdges[(lEdge0Index - 1 + lNumEdges) % lNumEdges];
            apFilEdges[1] = m_vEdges[(lEdge0Index + 1) % lNumEdges];

            var pRail0Vert = (IwFilletVertex)pFilEdge_0.Vertex;
            var pRail0Vert1 = (IwFilletVertex)pFilEdge_0.GetOtherVertex(pRail0Vert);
            var pRail1Vert = (IwFilletVertex)pFilEdge_1.Vertex;
            var pRail1Vert1 = (IwFilletVertex)pFilEdge_1.GetOtherVertex(pRail1Vert);

            IwVector3d v3DPt = pRail1Vert.Point;
            var v3DPtRail1Vert1 = pRail1Vert1.Point;

            double d3DApproxTol = m_d3DApproximationTol;
            double dRadius0 = 0.0;
            double dRadius1 = 0.0;
            var vNormal0 = new IwVector3d();
            var vNormal1 = new IwVector3d();
            var eFilSurfaceType = IwFilletSurfaceGeneratorType.Unknown;
            double dInitWidthRatio = 1.0;
            int lMaxContinuity = 0;
            var vCenter0 = new IwVector3d();
            var vCenter1 = new IwVector3d();
            bool bAdjBlend = false;
            double dBlendTol = 0.001;
            // Both side cross sections must use the same generator type and, for blend curves, the
            // same blend scale within 1e-12; continuity is taken from the first side.
            for (int i = 0; i < 2; i++)
            {
                IwFilletEdge pFilEdge_2 = apFilEdges[i];
                if (pFilEdge_2.FilletEdgeType != IwFilletEdgeType.IW_FE_CROSS_SECTION)
                {
                    IwAssert.Fails();
                }
                var pFilletGeom = ((IwFilletEdgeuse)pFilEdge_2.PrimaryEdgeuse).FilletGeom;
                IwAssert.NotNull(pFilletGeom);
                var pFSG = pFilletGeom.FilletSolver.FilletSurfaceGenerator;
                if (i == 0)
                {
                    eFilSurfaceType = pFSG.FilletSurfaceGeneratorType;
                    if (eFilSurfaceType == IwFilletSurfaceGeneratorType.BlendCurve)
                    {
                        IwBlendCurveCrossSectionFSG pBFSG = (IwBlendCurveCrossSectionFSG)pFSG;
                        dInitWidthRatio = pBFSG.BlendScale;
                        int lTmpCnt = pBFSG.Continuity;
                        if (lTmpCnt > lMaxContinuity)
                        {
                            lMaxContinuity = lTmpCnt;
                        }
                    }
                }
                else if (eFilSurfaceType != pFSG.FilletSurfaceGeneratorType)
                {
                    IwAssert.Fails();
                }
                else if (eFilSurfaceType == IwFilletSurfaceGeneratorType.BlendCurve)
                {
                    double dTmpSclFctr = ((IwBlendCurveCrossSectionFSG)pFSG).BlendScale;
                    if (Math.Abs(dInitWidthRatio - dTmpSclFctr) > 1E-12)
                    {
                        IwAssert.Fails();
                    }
                }

                //
                var pCenterCurve = pFilletGeom.CenterLineCurve;
                if (pCenterCurve == null)
                {
                    IwAssert.Fails();
                }
                var c3DCurveInterval = pCenterCurve.NaturalInterval;

                var rSolution = new IwSolutionArray(8);

                var pVertex = pFilEdge_2.Vertex;
                var vPt0 = pVertex.Point;
                var vPt1 = pFilEdge_2.GetOtherVertex(pVertex).Point;
                var vCenterPt = new IwVector3d();
                // The section radius is the distance from each end point to its closest point on
                // the fillet centre line; both ends must agree within 0.01% of the radius, e.g. 5
                // allows 0.0005.
                pCenterCurve.GlobalPointSolve(c3DCurveInterval, IwSolverOperationType.Minimize, vPt0, d3DApproxTol, null, null, IwSolutionRequestedType.Single, rSolution);
                if (rSolution.Size != 1)
                {
                    IwAssert.Fails();
                }
                pCenterCurve.EvaluatePoint(rSolution[0].m_vStart[0], out vCenterPt);
                var vDist = vPt0 - vCenterPt;
                double dRadius = vDist.Length();

                pCenterCurve.GlobalPointSolve(c3DCurveInterval, IwSolverOperationType.Minimize, vPt1, d3DApproxTol, null, null, IwSolutionRequestedType.Single, rSolution);
                if (rSolution.Size != 1)
                {
                    IwAssert.Fails();
                }
                pCenterCurve.EvaluatePoint(rSolution[0].m_vStart[0], out vCenterPt);
                var vDist1 = vPt1 - vCenterPt;
                double dRadiusEnd = vDist1.Length();

                if (Math.Abs(dRadius - dRadiusEnd) > (dRadius * 0.0001))
                {
                    IwAssert.Fails();
                }

                // The product of the two radius vectors, unitized, serves as the section plane
                // normal at this side.
                var v3DNormal = vDist * vDist1;
                v3DNormal.Unitize();
                if (i == 0)
                {
                    dRadius0 = dRadius;
                    vCenter0 = vCenterPt;
                    vNormal0 = v3DNormal;
                }
                else
                {
                    dRadius1 = dRadius;
                    vCenter1 = vCenterPt;
                    vNormal1 = v3DNormal;
                }
            }

            var pOriginalFace = pFilEdge_0.OriginalFace;
            IwAssert.NotNull(pOriginalFace);
            var pRail0Surface = pOriginalFace.Surface;
            IwAssert.NotNull(pRail0Surface);

            if (pFilEdge_1.FilletEdgeType != IwFilletEdgeType.IW_FE_CROSS_SECTION)
            {
                IwAssert.Fails();
            }
            IwFilletEdgeuse pEdgeUse = (IwFilletEdgeuse)pFilEdge_1.PrimaryEdgeuse;
            var pRail1Geom = pEdgeUse.FilletGeom;
            if (pRail1Geom == null)
            {
                IwAssert.Fails();
            }
            var pRail1Surface = pRail1Geom.FilletSurface;
            IwAssert.NotNull(pRail1Surface);

            //
            if (pRail1Geom.FilletSolver.m_pFSG.FilletSurfaceGeneratorType == IwFilletSurfaceGeneratorType.Linear)
            {
                IwAssert.Fails();
            }

            //
            double dOrientation = 1.0;
            var cpOtherSideEdges = new IwTArray<IwEdge>();
            pFilEdge_0.Vertex.GetEdges(cpOtherSideEdges);
            bool bOtherSideFound = false;
            for (int i = 0; i < cpOtherSideEdges.Size; i++)
            {
                var pTestEdge = (IwFilletEdge)cpOtherSideEdges[i];
                if (pTestEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL)
                {
                    var pTestGeom = ((IwFilletEdgeuse)pTestEdge.PrimaryEdgeuse).FilletGeom;
                    IwAssert.NotNull(pTestGeom);
                    var pTestSolver = pTestGeom.FilletSolver;
                    if (pTestEdge == pTestGeom.GetRail(0))
                    {
                        dOrientation = pTestSolver.GetOrientation(0);
                    }
                    else if (pTestEdge == pTestGeom.GetRail(1))
                    {
                        dOrientation = pTestSolver.GetOrientation(1);
                    }
                    else
                    {
                        IwAssert.Fails();
                    }
                    bOtherSideFound = true;
                    break;
                }
            }
            if (!bOtherSideFound)
            {
                IwAssert.Fails();
            }

            //
            double dOffsetOrientation = 1.0;
            // dOffsetOrientation becomes -1 when the rail-1 surface normal at v3DPt points away
            // from the side's centre.
            var rSolnArray = new IwSolutionArray(8);
            var rSolnUVExtent = pRail1Surface.NaturalUVDomain;
            pRail1Surface.GlobalPointSolve(rSolnUVExtent, IwSolverOperationType.Intersect, v3DPt, d3DApproxTol, null, IwSolutionRequestedType.Single, rSolnArray);
            if (rSolnArray.Size != 1)
            {
                IwAssert.Fails();
            }
            var v2DRail1UV0 = new IwVector2d(rSolnArray[0].m_vStart[0], rSolnArray[0].m_vStart[1]);

            pRail1Surface.GlobalPointSolve(rSolnUVExtent, IwSolverOperationType.Intersect, v3DPtRail1Vert1, d3DApproxTol, null, IwSolutionRequestedType.Single, rSolnArray);
            if (rSolnArray.Size != 1)
            {
                IwAssert.Fails();
            }
            var v2DRail1UV1 = new IwVector2d(rSolnArray[0].m_vStart[0], rSolnArray[0].m_vStart[1]);

            var v3DNormalAtPt = new IwVector3d();
            pRail1Surface.EvaluateNormal(v2DRail1UV0, true, true, out v3DNormalAtPt);
            v3DNormalAtPt.Unitize();
            var vToCenter = vCenter1 - v3DPt;
            if (v3DNormalAtPt.Dot(vToCenter) < -1E-12)
            {
                dOffsetOrientation = -1.0;
            }

            // find the opposite point on the boundary of the rail surface
            var v2DOppositeUV = v2DRail1UV1;
            // When the two rail-1 UVs span the full v range, the opposite point keeps UV1's v with
            // UV0's u; when they span the full u range, UV1's u with UV0's v. The tolerance is
            // 1e-11 times the larger diagonal extent, e.g. 2e-11 for a diagonal of (2, 1).
            var v2DDiagonal = rSolnUVExtent.DiagonalVector;
            double dUVTol = v2DDiagonal.MaxDimension * 10.0 * 1E-12;
            if (Math.Abs(Math.Abs(v2DRail1UV0.y - v2DRail1UV1.y) - v2DDiagonal.y) < dUVTol)
            {
                v2DOppositeUV.x = v2DRail1UV0.x;
            }
            else if (Math.Abs(Math.Abs(v2DRail1UV0.x - v2DRail1UV1.x) - v2DDiagonal.x) < dUVTol)
            {
                v2DOppositeUV.y = v2DRail1UV0.y;
            }
            else
            {
                IwAssert.Fails();
            }

            var v3DOppositePt = new IwVector3d();
            var v3DOppositeNormal = new IwVector3d();
            pRail1Surface.EvaluatePoint(v2DOppositeUV, out v3DOppositePt);
            pRail1Surface.EvaluateNormal(v2DOppositeUV, true, true, out v3DOppositeNormal);
            v3DOppositeNormal.Unitize();
            // The mid radius and angle span come from the circle tangent to both surface normals
            // at v3DPt and at the opposite point.
            my_get_fillet_radius(v3DPt, v3DNormalAtPt, v3DOppositePt, v3DOppositeNormal, dOffsetOrientation, out double dMidRadius, out double dAngleSpan);

            //
            var pRail1Curve = pFilEdge_1.Curve;
            IwAssert.NotNull(pRail1Curve);
            // The spine is a reversed copy of the rail-1 curve; each section normal is flipped
            // where needed to agree with the spine tangent at its end.
            IwCurve pSpineCurve = null;
            pRail1Curve.Copy(out pSpineCurve);
            var extSpineInterval = pSpineCurve.NaturalInterval;
            pSpineCurve.ReverseParameterization(extSpineInterval, ref extSpineInterval);

            vNormal0.Unitize();
            vNormal1.Unitize();
            var vDers = new IwVector3d[2];
            pSpineCurve.Evaluate(extSpineInterval.Min, 1, true, vDers);
            if (vNormal0.Dot(vDers[1]) < -1E-12)
            {
                vNormal0 = -vNormal0;
            }
            pSpineCurve.Evaluate(extSpineInterval.Max, 1, true, vDers);
            if (vNormal1.Dot(vDers[1]) < -1E-12)
            {
                vNormal1 = -vNormal1;
            }

            //
            IwLawCurve pSideRailLawCurve = null;
            // Near-equal end radii (within 1% of the larger, e.g. 5 and 5.03) or a concave NxN
            // corner use a linear law; otherwise a B-spline law through the mid radius is used
            // only when that exceeds both end radii.
            dRadius0 = IwMath.CleanUpNoise(dRadius0);
            dRadius1 = IwMath.CleanUpNoise(dRadius1);
            double dRadiusTol = Math.Max(dRadius0, dRadius1) / 100.0;
            if (CornerType == IwFilletCornerType.IW_FCR_N_x_N_CONCAVE || Math.Abs(dRadius0 - dRadius1) < dRadiusTol)
            {
                pSideRailLawCurve = new IwLinearLawCurve(dRadius0, dRadius1, null);
            }
            else if (dMidRadius > dRadius1 && dMidRadius > dRadius0)
            {
                pSideRailLawCurve = new IwBSplineLawCurve(dRadius0, dRadius1, dMidRadius, dAngleSpan, 0.0, 0.0, null);
            }
            else
            {
                IwAssert.Fails();
            }

            // The new variable-radius solver uses a 30 degree and a 2 degree angle tolerance
            // between the original face and the rail-1 fillet surface.
            var pNewFilSolver = new IwVariableRadiusFS(d3DApproxTol, IwMath.DegreesToRadians(30.0), IwMath.DegreesToRadians(2.0), pRail0Surface, pRail1Surface, dOrientation, dOffsetOrientation, pSpineCurve, pSideRailLawCurve, false);
            pNewFilSolver.SetFilletExecutive(m_pExecutive);
            var linearCrossSection = new IwLinearCrossSectionFSG();
            var circularCrossSection = new IwCircularCrossSectionFSG(bAdjBlend, dBlendTol, false, false);
            var blendCrossSection = new IwBlendCurveCrossSectionFSG(dInitWidthRatio, lMaxContinuity);

            switch (eFilSurfaceType)
            {
                case IwFilletSurfaceGeneratorType.Circular:
                    {
                        pNewFilSolver.SetFilletSurfaceGenerator(circularCrossSection);
                        break;
                    }
                case IwFilletSurfaceGeneratorType.Linear:
                    {
                        pNewFilSolver.SetFilletSurfaceGenerator(linearCrossSection);
                        break;
                    }
                case IwFilletSurfaceGeneratorType.BlendCurve:
                    {
                        pNewFilSolver.SetFilletSurfaceGenerator(blendCrossSection);
                        break;
                    }
            }

            IwFilletGeom pNewFilGeom = pNewFilSolver.FirstFilletGeom;
            // Rail 0 runs from edge0's vertex to its other vertex; rail 1 runs from the far vertex
            // of edge_1 back to its Vertex.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pRail0Vert, pRail0Vert1, out pNewFilGeom.m_vRails[0], null);
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pRail1Vert1, pRail1Vert, out pNewFilGeom.m_vRails[1], null);
            IwFilletEdge pNewRail0 = pNewFilGeom.m_vRails[0];
            IwFilletEdge pNewRail1 = pNewFilGeom.m_vRails[1];
            IwFilletEdgeuse pNewEU0 = (IwFilletEdgeuse)pNewRail0.PrimaryEdgeuse;
            IwFilletEdgeuse pNewEU1 = (IwFilletEdgeuse)pNewRail1.PrimaryEdgeuse;
            IwFilletVertexuse pNewEUVert0 = (IwFilletVertexuse)pNewEU0.Vertexuse;
            IwFilletVertexuse pNewEUVert1 = (IwFilletVertexuse)pNewEU1.Vertexuse;
            IwTsectPnt pVertex0 = pNewEUVert0.IntersectionPoint;
            IwTsectPnt pVertex1 = pNewEUVert1.IntersectionPoint;
            // The start ends get spine parameter Min, centre0 and normal0; the mate ends below get
            // Max, centre1 and normal1, fixing the radius law's two ends.
            pVertex0.m_vUVCurvePV[0, 0] = pRail0Vert.OriginalSurfaceUV;
            pVertex0.m_vUVCurvePV[1, 0] = v2DRail1UV1;
            pVertex1.m_vUVCurvePV[0, 0] = pVertex0.m_vUVCurvePV[0, 0];
            pVertex1.m_vUVCurvePV[1, 0] = pVertex0.m_vUVCurvePV[1, 0];
            pVertex0.m_adUserDoubles[0] = extSpineInterval.Min;
            pVertex1.m_adUserDoubles[0] = extSpineInterval.Min;
            pVertex0.m_dCurveParameter = extSpineInterval.Min;
            pVertex1.m_dCurveParameter = extSpineInterval.Min;
            pVertex0.m_v3DCurvePV[0] = vCenter0;
            pVertex0.m_v3DCurvePV[1] = vNormal0;
            pVertex1.m_v3DCurvePV[0] = vCenter0;
            pVertex1.m_v3DCurvePV[1] = vNormal0;

            pNewEU0 = (IwFilletEdgeuse)pNewEU0.Mate;
            pNewEU1 = (IwFilletEdgeuse)pNewEU1.Mate;
            pNewEUVert0 = (IwFilletVertexuse)pNewEU0.Vertexuse;
            pNewEUVert1 = (IwFilletVertexuse)pNewEU1.Vertexuse;
            IwTsectPnt pVertex2 = pNewEUVert0.IntersectionPoint;
            IwTsectPnt pVertex3 = pNewEUVert1.IntersectionPoint;
            pVertex2.m_vUVCurvePV[0, 0] = pRail0Vert1.OriginalSurfaceUV;
            pVertex2.m_vUVCurvePV[1, 0] = v2DRail1UV0;
            pVertex3.m_vUVCurvePV[0, 0] = pVertex2.m_vUVCurvePV[0, 0];
            pVertex3.m_vUVCurvePV[1, 0] = pVertex2.m_vUVCurvePV[1, 0];
            pVertex2.m_adUserDoubles[0] = extSpineInterval.Max;
            pVertex3.m_adUserDoubles[0] = extSpineInterval.Max;
            pVertex2.m_dCurveParameter = extSpineInterval.Max;
            pVertex3.m_dCurveParameter = extSpineInterval.Max;
            pVertex2.m_v3DCurvePV[0] = vCenter1;
            pVertex2.m_v3DCurvePV[1] = vNormal1;
            pVertex3.m_v3DCurvePV[0] = vCenter1;
            pVertex3.m_v3DCurvePV[1] = vNormal1;
            pNewFilGeom.FilletGeomType = IwFilletGeomType.IW_FG_CORNER_FILLET;
            // The geometry is recomputed using the spine's start tangent as the direction hint.
            pSpineCurve.Evaluate(extSpineInterval.Min, 1, true, vDers);
            pNewFilGeom.ReCalcFilletGeom(false, vDers[1], pSpineCurve);

            if (CornerType == IwFilletCornerType.IW_FCR_N_x_N_CONCAVE)
            {
                IwCurve pInterpCurve = pNewRail0.Curve;
                // For concave NxN corners a true result from TestRailRailInterpolationCurve raises
                // IwAssert.Fails.
                if (((IwFilletConcaveNxNCorner)pSelf).TestRailRailInterpolationCurve(pInterpCurve))
                {
                    IwAssert.Fails();
                }
            }

            //
            // NOTE that BrepDeleter cannot use the trim curve as IwSurface::m_pDeleter cannot be null.
            //
            var pRail0EUMate = (IwFilletEdgeuse)pFilEdge_0.PrimaryEdgeuse.Mate;
            // Trim curves are moved off the new rails onto edge0's mate and edge_1's primary
            // edgeuse, the rail-1 one reversed; the old edge0 mate trim curve is disposed first.
            IwCurve pCurve = pRail0EUMate.UVTrimCurvePointer;
            if (pCurve != null)
            {
                pCurve.Dispose();
            }
            pCurve = pNewEU0.UVTrimCurvePointer;
            pNewEU0.CurveUV = null;
            pRail0EUMate.CurveUV = pCurve;
            pCurve = pNewEU1.UVTrimCurvePointer;
            IwExtent1d extRange = pCurve.NaturalInterval;
            pCurve.ReverseParameterization(extRange, ref extRange);
            pNewEU1.CurveUV = null;
            pEdgeUse.CurveUV = pCurve;

            IwExtent1d extParamRange = new IwExtent1d();
            // The 3D curves transfer the same way, taking new owners and intervals, with rail 1
            // reversed.
            IwCurve pOldCurve = pFilEdge_0.Curve;
            if (pOldCurve != null)
            {
                pOldCurve.Dispose();
            }
            IwCurve pNewRail0Curve = pNewRail0.Curve;
            IwAssert.NotNull(pNewRail0Curve);
            pNewRail0.Curve = null;
            extParamRange = pNewRail0Curve.NaturalInterval;
            pFilEdge_0.Curve = pNewRail0Curve;
            pNewRail0Curve.SetOwner(pFilEdge_0);
            pFilEdge_0.Interval = extParamRange;

            IwCurve pNewRail1Curve = pNewRail1.Curve;
            IwAssert.NotNull(pNewRail1Curve);
            pNewRail1.Curve = null;
            extParamRange = pNewRail1Curve.NaturalInterval;
            pNewRail1Curve.ReverseParameterization(extParamRange, ref extParamRange);
            pFilEdge_1.Curve = pNewRail1Curve;
            pNewRail1Curve.SetOwner(pFilEdge_1);
            pFilEdge_1.Interval = extParamRange;
            rpSurface = pNewFilGeom.FilletSurface;
        }

        //
        public virtual void MakeFaceBrep()
        {
            IwBrep pFilBrep = m_pExecutive.m_pFilletBrep;

            int lNumSurfaces = m_vSurfaces.Size;
            // With no surfaces there is nothing to make.
            if (lNumSurfaces == 0)
            {
                return;
            }
            else if (lNumSurfaces == 1)
            {
                IwSurface pCornerSurface = m_vSurfaces[0];

                // if there are surfaces defining the corner fillet patch
                int lNumEdges = m_vEdges.Size;

                // A single surface becomes one face whose single loop is made of every corner edge
                // in order.
                var vPnts = new IwTArray<IwVector3d>();
                IwRegion pInfiRegion = pFilBrep.InfiniteRegion;

                var rLoopArray = new IwTArray<int>();
                rLoopArray.Add(lNumEdges);

                var vOrients = new IwTArray<IwOrientationType>();

                var rNewCurves = new IwTArray<IwCurve>();
                var rNewCurves3D = new IwTArray<IwCurve>();

                bool bUsesParm = false;

                var rParams = new IwVector2d[4];
                var rPnts = new IwVector3d[4];
                if (lNumEdges == 4)
                {
                    // check direction of boundary curves
                    bUsesParm = true;
                    // For four sides, the UV domain's corners (min, (umin,vmax), (umax,vmin), max)
                    // are evaluated in 3D so each edge's ends can be matched to a corner.
                    IwExtent2d extUVDom = pCornerSurface.NaturalUVDomain;
                    IwVector2d v2DUVMin = extUVDom.Min;
                    IwVector2d v2DUVMax = extUVDom.Max;

                    rParams[0] = v2DUVMin;
                    rParams[1] = new IwVector2d(v2DUVMin.x, v2DUVMax.y);
                    rParams[2] = new IwVector2d(v2DUVMax.x, v2DUVMin.y);
                    rParams[3] = v2DUVMax;

                    for (int i = 0; i < 4; ++i)
                    {
                        pCornerSurface.EvaluatePoint(rParams[i], out rPnts[i]);
                    }
                }

                for (int i = 0; i < lNumEdges; ++i)
                {
                    IwFilletEdge pFilEdge = m_vEdges[i];
                    IwCurve pTmpCurve;
                    pFilEdge.Curve.Copy(out pTmpCurve);
                    IwExtent1d extBoundaryDomain = pTmpCurve.NaturalInterval;
                    IwOrientationType eOri = IwOrientationType.SameOrientation;

                    // Edges on existing solid edges are trimmed to their interval and take the
                    // orientation of their primary edgeuse; others use the full curve in same
                    // orientation.
                    if (pFilEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_ON_EDGE)
                    {
                        extBoundaryDomain = pFilEdge.Interval;
                        pTmpCurve.Trim(ref extBoundaryDomain);
                        eOri = pFilEdge.PrimaryEdgeuse.Orientation;
                    }

                    rNewCurves3D.Add(pTmpCurve);
                    vOrients.Add(eOri);

                    IwCurve pUVCurve = null;
                    if (bUsesParm)
                    {
                        IwVector3d v3DPntMin = new IwVector3d();
                        IwVector3d v3DPntMax = new IwVector3d();
                        IwExtent1d extParams = pTmpCurve.NaturalInterval;
                        pTmpCurve.EvaluatePoint(extParams.Min, out v3DPntMin);
                        pTmpCurve.EvaluatePoint(extParams.Max, out v3DPntMax);

                        // Each edge end is matched to a domain corner within the approximation
                        // tolerance; the UV boundary is the straight segment between the matched
                        // corners, reparameterized to the 3D curve's domain.
                        int lIndex0 = 999999, lIndex1 = 999999;
                        for (int j = 0; j < 4; ++j)
                        {
                            if (v3DPntMin.DistanceBetween(rPnts[j]) < m_d3DApproximationTol)
                            {
                                lIndex0 = j;
                            }
                            if (v3DPntMax.DistanceBetween(rPnts[j]) < m_d3DApproximationTol)
                            {
                                lIndex1 = j;
                            }
                        }

                        if (lIndex0 == 999999 || lIndex1 == 999999)
                        {
                            // One unmatched end turns UV curves off for the whole loop, leaving
                            // MakeFaceWithCurves to compute them.
                            bUsesParm = false;
                        }
                        else
                        {
                            IwCurve.CreateLineSegment(2, false, (IwVector3d)rParams[lIndex0], (IwVector3d)rParams[lIndex1], out pUVCurve);
                            rNewCurves.Add(pUVCurve);
                            pUVCurve.EditParameterization(extBoundaryDomain);
                        }
                    }
                }

                IwTArray<IwCurve> pBoundaryCurvesUV = null;
                if (bUsesParm)
                {
                    pBoundaryCurvesUV = rNewCurves;
                }

                pFilBrep.MakeFaceWithCurves(pInfiRegion, rLoopArray, rNewCurves3D, pBoundaryCurvesUV, vOrients, vPnts,
                                            pCornerSurface, pCornerSurface.NaturalUVDomain, IwOrientationType.SameOrientation,
                                            out _, out var pShell, out var pFace);

                var pNewLoops = new IwTArray<IwLoop>();
                pFace.GetLoops(pNewLoops);

                // The face is flipped when its first loop does not run in the same orientation.
                pFace.ComputeLoopOrientation(pNewLoops[0], out IwOrientationType eOri0, null, false, out _);
                if (eOri0 != IwOrientationType.SameOrientation)
                {
                    pFace.FlipFaceOrientation();
                }
            }
            else
            {
                // Several surfaces each become a separate face bounded by four iso curves: u=min
                // and v=max forward, u=max and v=min reversed, forming one closed loop.
                for (int i = 0; i < lNumSurfaces; ++i)
                {
                    var pExtSurf = m_vSurfaces[i];

                    var rashNewCurves3D = new IwTArray<IwCurve>();
                    var vOrients = new IwTArray<IwOrientationType>();
                    IwCurve pCurve;

                    IwExtent2d vExtRctDom = pExtSurf.NaturalUVDomain;
                    IwSurface rpSurface = pExtSurf;
                    rpSurface.CreateIsoParametricCurve(IwSrfParamType.IW_SPT_U, vExtRctDom.Min.x, 0.0, out pCurve);
                    rashNewCurves3D.Add(pCurve);
                    vOrients.Add(IwOrientationType.SameOrientation);

                    IwSurface pSurface = pExtSurf;
                    pSurface.CreateIsoParametricCurve(IwSrfParamType.IW_SPT_V, vExtRctDom.Max.y, 0.0, out pCurve);
                    rashNewCurves3D.Add(pCurve);
                    vOrients.Add(IwOrientationType.SameOrientation);

                    IwSurface sSurface = pExtSurf;
                    sSurface.CreateIsoParametricCurve(IwSrfParamType.IW_SPT_U, vExtRctDom.Max.x, 0.0, out pCurve);
                    rashNewCurves3D.Add(pCurve);
                    vOrients.Add(IwOrientationType.OppositeOrientation);

                    IwSurface wSurface = pExtSurf;
                    wSurface.CreateIsoParametricCurve(IwSrfParamType.IW_SPT_V, vExtRctDom.Min.y, 0.0, out pCurve);
                    rashNewCurves3D.Add(pCurve);
                    vOrients.Add(IwOrientationType.OppositeOrientation);

                    IwRegion mInfRegion = pFilBrep.InfiniteRegion;

                    var axs0 = new IwTArray<int>();
                    axs0.Add(4);

                    var vecEmpty = new IwTArray<IwVector3d>();

                    IwOrientationType eSameOri = IwOrientationType.SameOrientation;

                    pFilBrep.MakeFaceWithCurves(mInfRegion, axs0, rashNewCurves3D, null, 
                                                vOrients, vecEmpty, pExtSurf, pExtSurf.NaturalUVDomain, 
                                                eSameOri, out _, 
                                                out IwShell zShll, out IwFace zFace);

                    var pLoops = new IwTArray<IwLoop>();
                    zFace.GetLoops(pLoops);

                    // As for the single-surface case, the face is flipped when its loop
                    // orientation does not come out the same.
                    zFace.ComputeLoopOrientation(pLoops[0], out var eFinalOri, null, false, out _);
                    if (eFinalOri != IwOrientationType.SameOrientation)
                    {
                        zFace.FlipFaceOrientation();
                    }
                }
            }
        }

        //
        public void ReInitializeCornerEdges()
        {
            // Detaches the 3D curve and both trim curves from each corner edge, leaving the edges
            // without geometry.
            for (int i = 0; i < m_vEdges.Size; ++i)
            {
                IwFilletEdge pFilEdge = m_vEdges[i];
                IwCurve pCurve = pFilEdge.Curve;
                pFilEdge.Curve = null;

                var pFilEU = (IwFilletEdgeuse)pFilEdge.PrimaryEdgeuse;
                var pFilEUMate = (IwFilletEdgeuse)pFilEU.Mate;

                if (pFilEU.UVTrimCurvePointer != null)
                {
                    pFilEU.CurveUV = null;
                }
                if (pFilEUMate.UVTrimCurvePointer != null)
                {
                    pFilEUMate.CurveUV = null;
                }
            }
        }

        //
        public void SetBevel(bool bIsBevel)
        {
            m_bBevel = bIsBevel;
        }

        //
        public void SetChamfer(bool bIsChamferCorner)
        {
            m_bChamfer = bIsChamferCorner;
        }

        //
        public void SetSetBackDist(double dSetBackDist)
        {
            m_dSetBackDist = dSetBackDist;
        }

        //
        public void SetStatus(IwFilStatus eStatus)
        {
            m_eStatus = eStatus;
        }

        //
        public void UpdateCornerGeometry(IwTArray<IwCurve> rOrdered3D, IwTArray<IwOrientationType> rOrients,
                                         IwTArray<IwBSplineCurve> rOrderedUV, IwTArray<IwSurface> rOrderedSurfs,
                                         IwTArray<IwBSplineCurve> rNewBoundaryCurves,
                                         int lNewCurvesType)
        {
            //
            // This method is used to update the corner patch geometry
            // after a corner patch is blended with other corner patches.
            // Activities:
            //      1) delete 3D and UV curves of RAILs or BLENDs on OriginalFaces
            //      2) associate the new revised curves to the RAILs or BLENDs

            if (lNewCurvesType == 0 || lNewCurvesType == 1)
            {
                // Types 0 and 1 revise two side curves: new curve 0 goes to ordered index 1 and
                // curve 1 to index 3. Each is dropped onto its neighbouring surface, which must
                // yield exactly one UV curve.
                for (int i = 0; i < rNewBoundaryCurves.Size; i++)
                {
                    IwBSplineCurve pNewCurve = rNewBoundaryCurves[i];
                    int lOrdered3DIndex = i == 1 ? 3 : 1;
                    IwCurve pCurve = rOrdered3D[lOrdered3DIndex];
                    var pFilEdge = (IwFilletEdge)pCurve.Owner;
                    IwSurface pSurface = rOrderedSurfs[lOrdered3DIndex];

                    var rTmpCurve = new IwTArray<IwCurve>();
                    int lTmp = pSurface.DropCurve(pSurface.NaturalUVDomain, pNewCurve, pNewCurve.NaturalInterval, m_d3DApproximationTol, out double dMax, out double dMin, rTmpCurve);
                    if (rTmpCurve.Size != 1)
                    {
                        IwAssert.Fails();
                    }

                    IwCurve pNewCurveUV = rTmpCurve[0];

                    // use the mate's trim curve when the primary edgeuse has none
                    var pFilEU = (IwFilletEdgeuse)pFilEdge.PrimaryEdgeuse;
                    IwCurve pOldCurveUV = pFilEU.UVTrimCurvePointer;
                    if (pOldCurveUV == null)
                    {
                        pFilEU = (IwFilletEdgeuse)pFilEU.Mate;
                        pOldCurveUV = pFilEU.UVTrimCurvePointer;
                    }

                    // The old 3D and UV curves are disposed, and the new ones stored in the
                    // ordered arrays and on the edge, the UV on whichever edgeuse held the old
                    // one.
                    pCurve.Dispose();
                    pOldCurveUV.Dispose();

                    rOrdered3D[lOrdered3DIndex] = pNewCurve;
                    rOrderedUV[lOrdered3DIndex] = pNewCurveUV.GetNURBS(true);

                    pFilEdge.Curve = pNewCurve;
                    pNewCurve.SetOwner(pFilEdge);
                    pFilEU.CurveUV = pNewCurveUV;
                }
            }
            else if (lNewCurvesType == 2)
            {
                // create new corner surface(s)
                int lFilGeomIndex = 3;

                // get the fillet edge
                var pFilEdge = (IwFilletEdge)rOrdered3D[lFilGeomIndex].Owner;
                // Type 2 splits the interpolation edge placed at ordered index 3 by
                // CreateCornerPatch; anything else there raises IwAssert.Fails.
                if (pFilEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION)
                {
                    IwAssert.Fails();
                }
                IwFace pOriginalFace = pFilEdge.OriginalFace;

                IwCurve pUVOldCurve = ((IwFilletEdgeuse)pFilEdge.PrimaryEdgeuse.Mate).UVTrimCurvePointer;

                IwFilletVertex pStartFilVert = (IwFilletVertex)pFilEdge.StartVertex;
                IwFilletVertex pEndFilVert = (IwFilletVertex)pFilEdge.GetOtherVertex(pStartFilVert);

                // update the fillet structure
                if (m_vEdges.FindElement(pFilEdge, out int lIndex))
                {
                    // The old edge is removed from m_vEdges and disposed before its replacements
                    // are made.
                    m_vEdges.RemoveAt(lIndex);
                }
                pFilEdge.Dispose();

                // create two interpolation vertices
                if (rOrients[lFilGeomIndex] == IwOrientationType.OppositeOrientation)
                {
                    // Opposite orientation swaps the ends so the new chain follows the ordered
                    // loop direction.
                    IwMath.Swap(ref pStartFilVert, ref pEndFilVert);
                }

                // New fillet is created along two new interpolation curves.
                var pFilVert0 = new IwFilletVertex(m_pPseudoBrep, this);
                var pFilVert1 = new IwFilletVertex(m_pPseudoBrep, this);
                m_vVertices.Add(pFilVert0);
                m_vVertices.Add(pFilVert1);

                var pFilVert_s = new IwFilletVertex[4];
                pFilVert_s[0] = pStartFilVert;
                pFilVert_s[1] = pFilVert0;
                pFilVert_s[2] = pFilVert1;
                pFilVert_s[3] = pEndFilVert;

                // create fillet edges
                for (int i = 0; i < 3; i++)
                {
                    // Each new edge is an interpolation edge on the same original face; new curves
                    // 0-2 are the 3D curves and 3-5 the UV curves, so six curves are expected.
                    IwFilletEdge pNewFilEdge = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilVert_s[i], pFilVert_s[i + 1], out pNewFilEdge, this);

                    pNewFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION);
                    pNewFilEdge.SetOriginalFace(pOriginalFace);
                    pNewFilEdge.SetStatus(IwFilStatus.Processed);

                    m_vEdges.Add(pNewFilEdge);

                    IwBSplineCurve pNewCurve3D = rNewBoundaryCurves[i];
                    IwBSplineCurve pNewCurveUV = rNewBoundaryCurves[i + 3];

                    pNewFilEdge.Curve = pNewCurve3D;
                    pNewCurve3D.SetOwner(pNewFilEdge);

                    var pFilEU = (IwFilletEdgeuse)pNewFilEdge.PrimaryEdgeuse;
                    var pFilEUMate = (IwFilletEdgeuse)pFilEU.Mate;

                    pFilEUMate.CurveUV = pNewCurveUV;
                }
            }
        }

        //
        public override string ToString()
        {
            // Shows the runtime type with edge and vertex counts, e.g. "Corner(<type>:3x3)" for
            // three edges and three vertices.
            return string.Format("Corner({0}:{1}x{2})",
                GetType(),
                m_vEdges.Size,
                m_vVertices.Size);
        }

        //
        public static IwEdgeuse my_find_side_edgeuse(IwEdgeuse pFilEdgeuse, IwEdgeuse pSideEU)
        {
            // Returns pSideEU when its clockwise neighbour lies on the fillet edge, else its
            // radial when that radial's counter-clockwise neighbour does, else null.
            IwEdge pFilEdge = pFilEdgeuse.Edge;

            IwEdgeuse pTestEU = pSideEU;
            IwEdge pTestEdge = pTestEU.CWEdgeuse.Edge;
            if (pFilEdge != pTestEdge)
            {
                pTestEU = pTestEU.Radial;
                pTestEdge = pTestEU.CCWEdgeuse.Edge;

                if (pFilEdge != pTestEdge)
                {
                    return null;
                }
            }

            return pTestEU;
        }

        //
        public static IwEdgeuse my_find_closed_side_edgeuse(int lRailIndex, IwFilletSolver pFilSolver, IwEdgeuse pSideEU)
        {
            // Picks a candidate beside the solver's first edgeuse: for rail 0, the clockwise mate
            // or the counter-clockwise edgeuse; for other rails, the clockwise edgeuse or the
            // counter-clockwise mate, depending on whether both share a start vertex. It is
            // returned only if on the side edge.
            IwEdgeuse pEU = pFilSolver.GetEdgeuse(0);

            IwVertex pVert0 = pEU.Vertexuse.Vertex;
            IwVertex pVert1 = pSideEU.Vertexuse.Vertex;

            IwEdgeuse pMateCandidate = null;
            if (lRailIndex == 0)
            {
                if (pVert1 == pVert0)
                {
                    pMateCandidate = pEU.CWEdgeuse.Mate;
                }
                else
                {
                    pMateCandidate = pEU.CCWEdgeuse;
                }
            }
            else
            {
                if (pVert1 == pVert0)
                {
                    pMateCandidate = pEU.CWEdgeuse;
                }
                else
                {
                    pMateCandidate = pEU.CCWEdgeuse.Mate;
                }
            }

            if (pMateCandidate.Edge != pSideEU.Edge)
            {
                pMateCandidate = null;
            }

            return pMateCandidate;
        }

        //
        public static bool my_test_G1_continuity(IwVertex pVert, IwEdge pEdge1, IwEdge pEdge2, double dG1AngTolRad, out double pdAngle)
        {
            // Returns false with angle 0 for null input or a zero-length tangent (squared length
            // at most 1e-24).
            pdAngle = 0.0;

            if (pVert == null || pEdge1 == null || pEdge2 == null)
            {
                return false;
            }

            var pCurve0 = pEdge1.Curve;
            var extCurveParam0 = pEdge1.Interval;

            var v3DTanVec0 = new IwVector3d[2];
            // The first edge is evaluated at the end touching pVert; the second at its Max end
            // when it is the same edge or does not start at pVert, so a closed edge compares its
            // start and end tangents.
            if (pEdge1.StartVertex == pVert)
            {
                pCurve0.Evaluate(extCurveParam0.Min, 1, true, v3DTanVec0);
            }
            else
            {
                pCurve0.Evaluate(extCurveParam0.Max, 1, true, v3DTanVec0);
            }

            var pCurve1 = pEdge2.Curve;
            var extCurveParam1 = pEdge2.Interval;

            var v3DTanVec1 = new IwVector3d[2];
            if (pEdge2 == pEdge1 || pEdge2.StartVertex != pVert)
            {
                pCurve1.Evaluate(extCurveParam1.Max, 1, true, v3DTanVec1);
            }
            else
            {
                pCurve1.Evaluate(extCurveParam1.Min, 1, true, v3DTanVec1);
            }

            if (v3DTanVec0[1].LengthSquared() > 1E-24)
            {
                if (v3DTanVec1[1].LengthSquared() > 1E-24)
                {
                    v3DTanVec0[1].AngleBetweenInRadians(v3DTanVec1[1], out double dAngle);

                    // The angle is folded into [0, pi/2], so opposite directions count as
                    // continuous; e.g. 170 degrees becomes 10.
                    if (dAngle > Math.PI / 2.0)
                    {
                        dAngle = Math.PI - dAngle;
                    }
                    pdAngle = dAngle;

                    if (dAngle < dG1AngTolRad)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        //
        public static IwFace my_get_face_by_two_edgeuses(IwEdgeuse pEU1, IwEdgeuse pEU2, IwEdgeuse pEU3)
        {
            // Returns the first face shared by the two edgeuses or their radials, skipping pEU3's
            // face; null when none or when either input is null.
            if ((pEU1 == null) || (pEU2 == null))
            {
                return null;
            }

            var pFaces1 = new IwTArray<IwFace>();
            pFaces1.Add(pEU1.Face);
            pFaces1.Add(pEU1.Radial.Face);

            var pFaces2 = new IwTArray<IwFace>();
            pFaces2.Add(pEU2.Face);
            pFaces2.Add(pEU2.Radial.Face);

            for (int i = 0; i < pFaces1.Size; i++)
            {
                IwFace pFace1 = pFaces1[i];
                if (pEU3 != null && pEU3.Face == pFace1)
                {
                    continue;
                }

                // try to find the corresponding face in the other edge list
                for (int j = 0; j < pFaces2.Size; j++)
                {
                    IwFace pFace2 = pFaces2[j];
                    if (pFace1 == pFace2)
                    {
                        return pFace2;
                    }
                }
            }
            return null;
        }

        //
        public static bool my_check_tangential_edgeuse(IwEdgeuse pEU, double dAngleTolRad)
        {
            // Evaluates both sides of the edge at the middle of its interval and reports whether
            // the last returned vectors are parallel within the tolerance converted to degrees.
            var pFilCrCurve = pEU.Edge;
            double dCurveTrimParam = pFilCrCurve.Interval.Evaluate(0.5);

            var v3DPosition1 = new IwVector3d();
            var v3DUTangent1 = new IwVector3d();
            var v3DVTangent1 = new IwVector3d();
            var v3DNormal1 = new IwVector3d();

            pEU.EvaluateBinormal(dCurveTrimParam, true, out v3DPosition1, out v3DUTangent1, out v3DNormal1, out v3DVTangent1);

            var v3DPosition2 = new IwVector3d();
            var v3DUTangent2 = new IwVector3d();
            var v3DVTangent2 = new IwVector3d();
            var v3DNormal2 = new IwVector3d();

            pEU.Radial.EvaluateBinormal(dCurveTrimParam, true, out v3DPosition2, out v3DUTangent2, out v3DNormal2, out v3DVTangent2);

            double dAngle = IwMath.RadiansToDegrees(dAngleTolRad);
            if (v3DVTangent1.IsParallelTo(v3DVTangent2, dAngle))
            {
                return true;
            }
            return false;
        }

        //
        public static bool my_check_concavity(IwVertex pCornerVert,
                                              IwEdgeuse pTestEU1, IwEdgeuse pTestEU2,
                                              IwEdgeuse pOptEUInBetween)
        {
            IwEdgeuse pEU0 = pTestEU1;
            IwEdgeuse pEU1 = pTestEU2;

            // Both edgeuses are brought onto the shared face, switching to a radial where that
            // radial lies on it.
            IwFace pFace = null;
            if (pOptEUInBetween != null)
            {
                pFace = pOptEUInBetween.Face;
            }
            else
            {
                pFace = my_get_face_by_two_edgeuses(pTestEU1, pTestEU2, null);
            }

            if (pTestEU2.Radial.Face == pFace)
            {
                pEU1 = pTestEU2.Radial;
            }
            else if (pTestEU1.Radial.Face == pFace)
            {
                pEU0 = pTestEU1.Radial;
            }

            // Parameter 1 picks the interval end at the corner vertex when the vertexuse
            // orientation points away from it; otherwise 0.
            double dParam0 = 0.0;
            IwVertex pEU_0_Vert = pEU0.Vertexuse.Vertex;

            if ((pCornerVert == pEU_0_Vert && pEU0.Orientation == IwOrientationType.OppositeOrientation)
                || (pCornerVert != pEU_0_Vert && pEU0.Orientation == IwOrientationType.SameOrientation))
            {
                dParam0 = 1.0;
            }

            var v3EUPos0 = new IwVector3d();
            var v3EUBinormal0 = new IwVector3d();
            var v3EUNormal0 = new IwVector3d();
            var v3EUBinormal1 = new IwVector3d();
            var v3EUNormal1 = new IwVector3d();

            var pFilCurve0 = pEU0.Edge;
            var extInterval0 = pFilCurve0.Interval;
            pEU0.EvaluateBinormal(extInterval0.Evaluate(dParam0), true, out v3EUPos0, out v3EUNormal0, out v3EUBinormal0);

            if (pCornerVert != pEU_0_Vert)
            {
                // The binormal is negated when the corner vertex is not the edgeuse's vertexuse
                // vertex, so both binormals are taken consistently relative to the corner.
                v3EUBinormal0 = -v3EUBinormal0;
            }

            //
            double dParam1 = 0.0;
            IwVertex pEU_1_Vert = pEU1.Vertexuse.Vertex;
            if ((pCornerVert == pEU_1_Vert && pEU1.Orientation == IwOrientationType.OppositeOrientation)
                || (pCornerVert != pEU_1_Vert && pEU1.Orientation == IwOrientationType.SameOrientation))
            {
                dParam1 = 1.0;
            }

            var extInterval1 = pEU1.Edge.Interval;
            pEU1.EvaluateBinormal(extInterval1.Evaluate(dParam1), true, out v3EUPos0, out v3EUNormal1, out v3EUBinormal1);
            if (pCornerVert != pEU_1_Vert)
            {
                v3EUBinormal1 = -v3EUBinormal1;
            }

            // unitize binormals and normals
            v3EUNormal0.Unitize();
            v3EUNormal1.Unitize();
            v3EUBinormal0.Unitize();
            v3EUBinormal1.Unitize();

            // check dot product: normal0 * binormal1, normal1 * binormal0
            double dDot0 = v3EUNormal0.Dot(v3EUBinormal1);
            double dDot1 = v3EUNormal1.Dot(v3EUBinormal0);

            // both dDot0 and dDot1 are assumed to be negative values
            if (dDot0 < -1E-12 && dDot1 < -1E-12)
            {
                return true;
            }
            return false;
        }

        //
        public static void my_find_concave_edgeuses(IwVertex cpVertex, IwTArray<IwEdgeuse> pAllEUs, IwTArray<IwEdgeuse> rConcaveEUs)
        {
            // Tests cyclic neighbour pairs starting with (last, first); the first concave pair is
            // added and the search stops, so rConcaveEUs gains zero or two entries. Example: three
            // edgeuses are tested as (2,0), (0,1), (1,2).
            int lSizeAllEUs = pAllEUs.Size;
            IwEdgeuse pPreEU = pAllEUs.GetAt(lSizeAllEUs - 1);
            for (int i = 0; i < lSizeAllEUs; ++i)
            {
                var pEU = pAllEUs.GetAt(i);
                if (my_check_concavity(cpVertex, pPreEU, pEU, null))
                {
                    rConcaveEUs.Add(pPreEU);
                    rConcaveEUs.Add(pEU);
                    break;
                }
                pPreEU = pEU;
            }
        }

        //
        public static double my_find_angle_between_edgeuses(IwVertex cpCornerVert, IwEdgeuse pEU1, IwEdgeuse pEU2)
        {
            // The tangent at the end touching the corner is taken and negated where the edgeuse
            // runs against it; the returned value is the angle between the two.
            bool bEU1OrientationPositive = true;
            var pEU1Vert = pEU1.Vertexuse.Vertex;

            if ((cpCornerVert == pEU1Vert && pEU1.Orientation == IwOrientationType.OppositeOrientation)
                || (cpCornerVert != pEU1Vert && pEU1.Orientation == IwOrientationType.SameOrientation))
            {
                bEU1OrientationPositive = false;
            }

            var v3DTangent1 = new IwVector3d();
            var pFilCrCurve1 = pEU1.Edge;

            pFilCrCurve1.GetEndTangent(bEU1OrientationPositive, out v3DTangent1);
            if (!bEU1OrientationPositive)
            {
                v3DTangent1 = -v3DTangent1;
            }

            bool bEU2OrientationPositive = true;
            var pEU2Vert = pEU2.Vertexuse.Vertex;
            if ((cpCornerVert == pEU2Vert && pEU2.Orientation == IwOrientationType.OppositeOrientation)
                || (cpCornerVert != pEU2Vert && pEU2.Orientation == IwOrientationType.SameOrientation))
            {
                bEU2OrientationPositive = false;
            }

            var v3DTangent2 = new IwVector3d();
            var pFilCrCurve2 = pEU2.Edge;

            pFilCrCurve2.GetEndTangent(bEU2OrientationPositive, out v3DTangent2);
            if (!bEU2OrientationPositive)
            {
                v3DTangent2 = -v3DTangent2;
            }

            v3DTangent1.AngleBetweenInRadians(v3DTangent2, out double dAngle);
            return dAngle;
        }

        //
        public static double my_find_surface_extension_dist_at_corner(IwEdgeuse pFilEdgeuse, IwFilletSolver pFilSolver, IwVertex cpNx1CornerVert)
        {
            // Returns three times the largest radius at this corner: max of both rails for
            // constant radius, the distance for constant distance, and the radius at the corner
            // end for variable radius. Example: radii 2 and 3 give 9.
            double dMaxFilletRadius = 0;

            switch (pFilSolver.SolverType)
            {
                case IwFilletSolverType.ConstantRadius:
                case IwFilletSolverType.ConstRadiusAssisted:
                    {
                        var pFilSlvr = (IwConstantRadiusFS)pFilSolver;
                        for (int i = 0; i < 2; ++i)
                        {
                            double dFilRad = pFilSlvr.GetFilletRadius(i);
                            if (dFilRad > dMaxFilletRadius)
                            {
                                dMaxFilletRadius = dFilRad;
                            }
                        }
                        break;
                    }
                case IwFilletSolverType.ConstantDistance:
                    {
                        dMaxFilletRadius = ((IwConstantDistanceFS)pFilSolver).Distance;
                        break;
                    }
                case IwFilletSolverType.VariableRadius:
                    {
                        var pFilSlvr = (IwVariableRadiusFS)pFilSolver;
                        var extInterval = pFilEdgeuse.Edge.Interval;
                        double d1DPos = extInterval.Min;
                        var pVert = pFilEdgeuse.Vertexuse.Vertex;
                        if (cpNx1CornerVert == pVert)
                        {
                            if (pFilEdgeuse.Orientation == IwOrientationType.OppositeOrientation)
                            {
                                d1DPos = extInterval.Max;
                            }
                        }
                        else if (pFilEdgeuse.Orientation == IwOrientationType.SameOrientation)
                        {
                            d1DPos = extInterval.Max;
                        }
                        dMaxFilletRadius = pFilSlvr.GetFilletRadius(d1DPos);
                        break;
                    }
                default:
                    {
                        // Unknown solver types only raise a message and leave the radius 0, so the
                        // result is 0.
                        IwAssert.Message("This must be an error!");
                        break;
                    }
            }

            return 3.0 * dMaxFilletRadius;
        }

        //
        public static void my_create_surf_of_revo(IwTArray<IwBSplineCurve> crCurves,
                                          int lMajorArcIndex,
                                          double d3DTolerance,
                                          out IwBSplineSurface rpNewSurface)
        {
            rpNewSurface = null;

            int lNumCurves = crCurves.Size;

            //
            var pMajorCurve = crCurves[lMajorArcIndex];
            var plc = new IwAxis2Placement(false);
            // A non-arc major curve returns a null surface without throwing.
            if (!pMajorCurve.IsArc(5, d3DTolerance, ref plc, out double dRad, out double dStart, out double dEnd))
            {
                rpNewSurface = null;
                return;
            }

            //
            var v3Position = plc.Origin;
            var vZAxis = plc.ZAxis;
            double aux = dEnd - dStart;

            IwBSplineSurface pNewSrf;
            // With four curves, the curve opposite the major arc must also be an arc on a colinear
            // axis with a span differing by no more than 2.0; otherwise a computation error is
            // thrown.
            if (lNumCurves == 4)
            {
                var pZCurve = crCurves[(lMajorArcIndex + 2) % 4];
                var plc_Z = new IwAxis2Placement(false);

                if (!pZCurve.IsArc(5, d3DTolerance, ref plc_Z, out double dRad1, out double dStart1, out double dEnd1))
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }

                var position = plc_Z.Origin;
                var vZAxis_Z = plc_Z.ZAxis;
                double continued = dEnd1 - dStart1;

                if (!vZAxis.IsColinearWith(vZAxis_Z, v3Position, position) || Math.Abs(aux - continued) > 2.0)
                {
                    IwAssert.Throw(IwThrowExceptions.ComputationError);
                }
            }

            var pCrvTmp = crCurves[(lMajorArcIndex - 1 + lNumCurves) % lNumCurves];

            // The curve before the major arc is revolved about the arc axis through 1.1 times the
            // arc span, e.g. 1.5 becomes 1.65.
            aux *= 1.1;
            pNewSrf = null;
            IwBSplineSurface.CreateSurfOfRevolution(pCrvTmp, v3Position, vZAxis, aux, out pNewSrf, false);
            IwAssert.NotNull(pNewSrf);

            // The curve after the major arc must lie on the new surface, else a computation error
            // is thrown.
            var pTmpCurve = crCurves[(lMajorArcIndex + 1) % lNumCurves];

            var sln = new IwSolution();
            var bIsCoinc = false;

            var extInterval = pTmpCurve.NaturalInterval;
            var extUVDomain = pNewSrf.NaturalUVDomain;
            pNewSrf.SimpleCoincidenceChecker(extUVDomain, pTmpCurve, extInterval,
                                             d3DTolerance, out bIsCoinc, ref sln);
            if (!bIsCoinc)
            {
                IwAssert.Throw(IwThrowExceptions.ComputationError);
            }

            rpNewSurface = pNewSrf;
        }

        //
        public static void my_create_planar_surface(IwTArray<IwVector3d> rPlanePnts, double d3DTolerance, out IwBSplineSurface rpNewSurface)
        {
            rpNewSurface = null;

            int lSizePlanePnts = rPlanePnts.Size;
            IwBSplineSurface pNewSrf = null;

            // Three points give a plane through their centroid with a normal from two edge vectors
            // and a square UV domain of plus/minus the sum of those edge lengths, e.g. sides 3 and
            // 4 give [-7,7].
            if (lSizePlanePnts == 3)
            {
                var vPtCenter = (rPlanePnts[0] + rPlanePnts[1] + rPlanePnts[2]) / 3.0;
                var v3DCenter = rPlanePnts[1] - rPlanePnts[0];
                var v3UTangent = rPlanePnts[2] - rPlanePnts[0];

                var v3DNormal = new IwVector3d();
                v3DNormal = v3DCenter * v3UTangent;
                v3DNormal.Unitize();

                pNewSrf = new IwBSPlane(vPtCenter, v3DNormal);

                double dTotalLength = v3DCenter.Length() + v3UTangent.Length();
                var extUVExtents = new IwExtent2d(new IwVector2d(-dTotalLength, -dTotalLength),
                                                  new IwVector2d(dTotalLength, dTotalLength));

                pNewSrf.AdjustSTEPUVDomain(extUVExtents);
                rpNewSurface = pNewSrf;
            }
            else if (lSizePlanePnts == 4)
            {
                // Four points give a bilinear patch, passed in the order 0, 1, 3, 2; other counts
                // raise IwAssert.Fails.
                IwBSplineSurface.CreateBilinearSurface(rPlanePnts[0], rPlanePnts[1], rPlanePnts[3], rPlanePnts[2],
                                                       out pNewSrf);
                rpNewSurface = pNewSrf;
            }
            else
            {
                IwAssert.Fails();
            }
        }

        //
        public static void my_get_fillet_radius(IwVector3d sSurfPnt,
                                         IwVector3d sSurfNormal,
                                         IwVector3d sSurfPnt2,
                                         IwVector3d sSurfNormal2,
                                         double dOffsetOrientation,
                                         out double rdRadius,
                                         out double rdAngleSpan)
        {
            // Normals are flipped when the offset orientation is positive; the angle from the
            // first normal to the second about their common axis is folded to at most pi.
            if (dOffsetOrientation > 0.0)
            {
                sSurfNormal *= -1.0;
                sSurfNormal2 *= -1.0;
            }
            var v3ZAxis = sSurfNormal * sSurfNormal2;
            v3ZAxis.Unitize();

            double dAngle;
            v3ZAxis.CCWAngleBetweenInRadians(sSurfNormal, sSurfNormal2, out dAngle);

            if (dAngle > Math.PI)
            {
                dAngle = 2.0 * Math.PI - dAngle;
            }

            var dFilletDist = sSurfPnt.DistanceBetween(sSurfPnt2);
            // Radius is the chord divided by 2 sin(angle/2); e.g. points 2 apart with 90 degrees
            // give about 1.414.
            var dRadius = dFilletDist / 2.0 / Math.Sin(dAngle / 2.0);
            rdRadius = dRadius;
            rdAngleSpan = dAngle;
        }
    }
}
