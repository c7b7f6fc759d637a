/*
 * Builds, and later reworks, the fillet topology at a vertex where four edgeuses meet and two of
 * them are solver edgeuses. MakeCornerTopology first tests whether the faces across the two solver
 * edges meet with G1 blending. If they do not, it either hands off to
 * Make4x2ConcaveCornerTopology, when another edgeuse is tangential and the corner is concave, or
 * marks the corner as a bevel. On the main path it places one rail-crossing vertex on each
 * non-solver edgeuse and joins the two vertices with one cross-section edge shared by both fillet
 * geometries. AdjustTopology runs after those vertices are processed; for the blending single-edge
 * case it compares where each geometry's rail ends land, then retypes the edge or rebuilds it into
 * cross-section and blending-rail edges. m_vVertices, m_vEdges, m_bBlending and m_bBevel carry the
 * state between these steps.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// Reuses the 3x2 corner's constructor and its AdjustTopology for every case except a blending
    /// corner that holds exactly one edge.
    /// </summary>
    public class IwFillet4x2Corner : IwFillet3x2Corner
    {
        // Initialization constructor.
        public IwFillet4x2Corner(IwVertex                  cpVertex,     // Vertex at the end of the fillet solver edgeuses
                                 IwTArray<IwEdgeuse>      pSolverEUs,   // Array of edgeuses that are solver edgeuses of the  fillet builder thread. These edgeuses are pointing inward.
                                 IwTArray<IwEdgeuse>      pAllEUs,      // Array of all edgeuses, including this edgeuse, at the end of the fillet solver edgeuse.  These edgeuses are arranged in order they surround the vertex. 
                                 IwFilletExecutive         pExec,        // Fillet builder thread
                                 double                    d3DApproximationTol,  // 3D position tolerance
                                 double                    dTangencyTolRadians)    // Angle tolerance
            :base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
        }
        /// <summary>
        /// Gives a 3D point for a uv on the face's surface even when the uv lies outside the
        /// natural domain, by evaluating the extended surface. The rail-end uv of a neighbouring
        /// vertex may fall past the face's domain, which is why the extension is needed. The result
        /// is Success on both paths.
        /// </summary>
        private static IwStatus EvaluatePointOnFace(IwFace face, IwVector2d uv, out IwVector3d point)
        {
            IwSurface surface = face.Surface;
            IwAssert.NotNull(surface);
            IwExtent2d domain = surface.NaturalUVDomain;
            // Offset surfaces, and any uv inside the domain, use plain evaluation; only the
            // remaining case needs the extension.
            if (surface is IwOffsetSurface || domain.ContainsPoint2d(uv))
            {
                surface.EvaluatePoint(uv, out point);

            }
            else
            {
                // A surface that is neither offset nor containing the uv is required to be a
                // B-spline surface, because only that type offers extended evaluation here.
                IwBSplineSurface bsplineSurface = surface as IwBSplineSurface;
                IwAssert.NotNull(bsplineSurface);
                bsplineSurface.EvaluatePointOnExtendedSurface(uv, out point);
            }
            return IwStatus.Success;
        }
        // Adjust topology routine
        public override void    AdjustTopology()
        {
            // Only the shape MakeCornerTopology produces on its blending path, one cross-section
            // edge, is reworked below.
            if (m_vEdges.Size != 1 || !m_bBlending)
            {
                // The corner topology is done properly in make corner topology step in this cases.
                base.AdjustTopology();
                return;
            }
            IwFilletVertex v1 = m_vVertices[0];
            IwFilletVertex v2 = m_vVertices[1];
            // Both ends of that edge must be rail-x-edgeuse vertices that are already processed,
            // because their vertexuses' intersection points are read below.
            if (!(v1.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE &&
                    v2.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE &&
                    v1.IsProcessed() &&
                    v2.IsProcessed()))
            {
                IwAssert.Fails();
            }
            // Collects the fillet geometries meeting at v1; the loop below indexes exactly entries
            // 0 and 1.
            IwTArray<IwFilletGeom> v3 = new IwTArray<IwFilletGeom>();
            v1.GetFilletGeoms(v3);
            // Since this corner is G1 blending, all edgeuses are blending. So there are always 2 fillet geometries.
            if (v3.Size != 2)
            {
                IwAssert.Fails();
            }
            if (m_vEdges.Size != 1)
            {
                IwAssert.Fails();
                return;
            }
            IwFilletEdge edge = m_vEdges[0];
            // A rail-x-edgeuse vertex stores the side edgeuse it lies on, so its edge tolerance is
            // available.
            IwEdgeuse pRailEU1 = v1.PointClassObject as IwEdgeuse;
            IwAssert.NotNull(pRailEU1);
            double d3DToleranceOfEdge = pRailEU1.Edge.Tolerance;
            // Closeness threshold for two rail ends: ten times the larger of edge and
            // approximation tolerance, e.g. 1e-4 and 1e-3 give 1e-2.
            double dPosTol = 10.0 * Math.Max(d3DToleranceOfEdge, m_d3DApproximationTol);
            // Counts how many geometries were classed concave or convex; geometries whose two rail
            // ends are close are counted in neither.
            int nConcaveRail = 0;
            int nConvexRail = 0;
            bool bReverseFilletGeometries = false;
            // At this point, all edgeuses are blending edgeuses, and there are only 2 fillet geometries. We wannt to match
            // evaluation position of two faces (via the two fillet geometries)  at the end of solver edgeuse, in order to decide
            // if this corner is for concave 4x2 or convex 4x2 corner, by comparing their parameters on the solver edge curve. 
            for (int i = 0; i < 2; ++i)
            {
                IwFilletGeom pFilletGeom = v3[i];
                IwFilletVertexuse pVertexuse1 = v1.GetVUAtRailEnd(pFilletGeom, null);
                IwFilletVertexuse pVertexuse2 = v2.GetVUAtRailEnd(pFilletGeom, null);
                IwTsectPnt pIntersectionPoint1 = pVertexuse1.IntersectionPoint;
                IwTsectPnt pIntersectionPoint2 = pVertexuse2.IntersectionPoint;
                // Projection uses side 0 of each solver, i.e. the first surface of the solver and
                // the uv stored for it.
                int nProjectViaFaceIndex = 0;
                IwVector2d pos1 = pIntersectionPoint1.m_vUVCurvePV[nProjectViaFaceIndex, 0];
                IwVector2d pos2 = pIntersectionPoint2.m_vUVCurvePV[nProjectViaFaceIndex, 0];
                IwFilletSolver pFilletSolver = pFilletGeom.FilletSolver;
                IwOffsetSurface pSurfCtrl = pFilletSolver.m_pSurfaces[nProjectViaFaceIndex];
                // The base surface of the offset is evaluated, so the points lie on the original
                // face, not on the offset.
                IwSurface pSurface = pSurfCtrl.BaseSurface;
                IwVector3d ptOnFillet1 = new IwVector3d();
                pSurface.EvaluatePoint(pos1, out ptOnFillet1);
                IwVector3d ptOnFillet2 = new IwVector3d();
                pSurface.EvaluatePoint(pos2, out ptOnFillet2);
                // Distance between the same geometry's rail ends at v1 and at v2.
                double dDist = ptOnFillet1.DistanceBetween(ptOnFillet2);
                // If the 2 points are not close to each other, we compare their parameters on the extended solver edge curve.
                if (!(dDist < dPosTol))
                {
                    // The solver edge is reached through the solver's first edgeuse, and its curve
                    // is taken as a B-spline.
                    IwFilletEdgeuse oppositeEdgeuse = (IwFilletEdgeuse)pFilletSolver.GetEdgeuse(0);
                    IwEdge edgeSolver = oppositeEdgeuse.Edge;
                    IwBSplineCurve shlCrv = (IwBSplineCurve)edgeSolver.Curve;
                    IwExtent1d ciFrame = edgeSolver.Interval;
                    // Widens the edge's parameter interval by a quarter of its length, so
                    // closest-point solves can land beyond the edge ends.
                    ciFrame.ExpandAbsolute(0.25 * ciFrame.Length);
                    IwExtent1d edgeSolverDom = shlCrv.NaturalInterval;
                    IwBSplineCurve rightSideExtendedShlCrv = null;
                    // The curve is extended with G1 continuity only where the widened frame passes
                    // the natural interval. The start is extended first and the end afterwards on
                    // that result, so both ends can be covered.
                    if (ciFrame.Min < edgeSolverDom.Min)
                    {
                        shlCrv.CreateExtendedCurve(ciFrame.Min,
                           IwContinuityType.GeometricContinuity1,
                            out rightSideExtendedShlCrv, true);
                    }
                    else
                    {
                        rightSideExtendedShlCrv = shlCrv;
                    }
                    IwBSplineCurve fullExtendedShlCrv = null;
                    if (ciFrame.Max > edgeSolverDom.Max)
                    {
                        rightSideExtendedShlCrv.CreateExtendedCurve(ciFrame.Max,
                            IwContinuityType.GeometricContinuity1,
                            out fullExtendedShlCrv, true);
                    }
                    else
                    {
                        fullExtendedShlCrv = rightSideExtendedShlCrv;
                    }
                    // Closest-point solve for ptOnFillet1 within the frame; exactly one solution
                    // is required, and its start value is the curve parameter.
                    IwSolutionArray vSols = new IwSolutionArray(8);
                    fullExtendedShlCrv.GlobalPointSolve(ciFrame, IwSolverOperationType.Minimize, ptOnFillet1, m_d3DApproximationTol,
                            null, null, IwSolutionRequestedType.Single, vSols);
                    if (vSols.Size != 1 )
                    {
                        IwAssert.Fails();
                    }
                    IwSolution cSol = vSols[0];
                    double dPara1 = cSol.m_vStart[0];
                    // The same solution array is reused for the second point.
                    fullExtendedShlCrv.GlobalPointSolve(ciFrame, IwSolverOperationType.Minimize, ptOnFillet2, m_d3DApproximationTol,
                            null, null, IwSolutionRequestedType.Single, vSols);
                    if (vSols.Size != 1)
                    {
                        IwAssert.Fails();
                    }
                    cSol = vSols[0];
                    double dPara2 = cSol.m_vStart[0];
                    double dFrameMid = ciFrame.Evaluate(0.5);
                    // The geometry whose first rail end lies farther from the frame midpoint
                    // counts as concave. E.g. frame [-1,5] has mid 2; dPara1 4.5 and dPara2 3 give
                    // 2.5 > 1, so concave.
                    if (Math.Abs(dPara1 - dFrameMid) > Math.Abs(dPara2 - dFrameMid))
                    {
                        ++nConcaveRail;
                    }
                    else
                    {
                        ++nConvexRail;
                        // A convex result is remembered for geometry 0 only, so the later swap
                        // puts that geometry in slot 1.
                        if (i == 0)
                        {
                            bReverseFilletGeometries = true;
                        }
                    }
                }
            }
            // the following case implies fillets meet each other within the solver edge, and thus, need to eliminate such overlaps. 
            // That is, keep the common cross section edge only.
            if (!(nConcaveRail == 0 && nConvexRail == 0))
            {
                // Both geometries classed the same way: the one edge becomes a fillet-x-fillet
                // edge and blending is switched off.
                if (nConcaveRail == 2 || nConvexRail == 2)
                {
                    // This corner is definitely Fillet-X-Fillet
                    edge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_FILLET);
                    m_bBlending = false;
                }
                else
                {
                    IwFilletGeom pTemp;
                    // After this swap, slot 0 holds the geometry not recorded as convex and slot 1
                    // the one that was, matching the pass tests below.
                    if (bReverseFilletGeometries)
                    {
                        pTemp = v3[0];
                        v3[0] = v3[1];
                        v3[1] = pTemp;
                    }
                    // reconstruct the topology for 4x2 convex corner case. 
                    edge.Dispose();
                    m_vEdges.ReSet();
                    for (int i = 0; i < 2; ++i)
                    {
                        // Pass 0 runs from v1 to v2 with geometry v3[0]; pass 1 runs the other way
                        // with v3[1].
                        IwFilletVertex pSV = v1;
                        IwFilletVertex pEV = v2;
                        if (i == 1)
                        {
                            pSV = v2;
                            pEV = v1;
                        }
                        IwFilletGeom pGeom = v3[i];
                        IwFilletEdge pFilEdge = null;
                        IwFilletEdge pFilEdge2 = null;
                        // A pass gets one plain cross-section edge when no rail of its kind was
                        // counted (pass 0 without concave, pass 1 without convex); otherwise it is
                        // split at a new mate vertex.
                        if (i == 0 && nConcaveRail == 0 || i == 1 && nConvexRail == 0)
                        {
                            // Contribute only 1 cross section edge for this case.
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pEV, pSV, out pFilEdge, this);
                            pFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                            ((pFilEdge.PrimaryEdgeuse as IwFilletEdgeuse)).FilletGeom = pGeom;
                            // Add edge to Common Fillet Geometry
                            m_vEdges.Add(pFilEdge);
                        }
                        else
                        {
                            //Add an intermediate vertex
                            IwFilletVertex pMV = new IwFilletVertex(m_pPseudoBrep, this);
                            // Rail-end vertexuses of this geometry at the start and end vertices;
                            // the start one is moved to the mate vertex below.
                            IwFilletVertexuse pVertUse1 = pSV.GetVUAtRailEnd(pGeom, null);
                            IwFilletVertexuse pVertUse2 = pEV.GetVUAtRailEnd(pGeom, null);
                            IwTsectPnt pCommontPnt1 = pVertUse1.IntersectionPoint;
                            IwTsectPnt pCommontPnt2 = pVertUse2.IntersectionPoint;
                            pRailEU1 = pSV.PointClassObject as IwEdgeuse;
                            IwFace pOrigFace = pRailEU1.Face;
                            // Chooses the solver side whose face is the start vertex's edgeuse
                            // face or its radial's face; if side 0 matches neither, side 1 is
                            // used.
                            int nSideIndex = 0;
                            IwFilletSolver pf = pGeom.FilletSolver;
                            IwFace pFlFace = pf.GetEdgeuse(nSideIndex).Face;
                            if(pFlFace != pRailEU1.Face )
                            {
                                if(pFlFace != pRailEU1.Radial.Face )
                                {
                                    nSideIndex = 1;
                                    pFlFace = pf.GetEdgeuse(nSideIndex).Face;
                                }
                            }

                            // The mate vertex lies on that face and is mated both ways with the
                            // end vertex.
                            pMV.SetPointClass(IwPointClassType.Face, pFlFace);
                            pMV.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                            pMV.SetMate(0, pEV);
                            pEV.SetMate(0, pMV);
                            // Moving the vertexuse hands this geometry's rail end from the start
                            // vertex to the mate vertex.
                            pSV.Remove(pVertUse1);
                            pMV.PostInsert(pVertUse1);
                            // End to mate becomes a cross-section edge carrying the geometry; mate
                            // to start becomes a blending rail edge on the chosen face.
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pEV, pMV, out pFilEdge, this);
                            m_vEdges.Add(pFilEdge);
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pMV, pSV, out pFilEdge2, this);
                            m_vEdges.Add(pFilEdge2);
                            pFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                            pFilEdge2.SetFilletEdgeType(IwFilletEdgeType.IW_FE_BLENDING_RAIL);
                            ((pFilEdge.PrimaryEdgeuse as IwFilletEdgeuse)).FilletGeom = pGeom;
                            pFilEdge2.SetOriginalFace(pFlFace);
                            // The mate vertex takes the end vertex's rail-end uv on the chosen
                            // side and the face point at that uv, so it sits on the face at that
                            // rail end.
                            IwVector2d filletUV = pVertUse2.IntersectionPoint.m_vUVCurvePV[nSideIndex, 0];
                            IwVector3d filletPoint;
                            IwStatus Stat1 = EvaluatePointOnFace(pFlFace, filletUV, out filletPoint);
                            pMV.SetOriginalUV(filletUV);
                            pMV.Point = filletPoint;
                            // Marked processed here because its uv and point are already set.
                            pMV.StatusOfVertex = IwFilStatus.Processed ;
                        }
                    }

                    // Vertices are rebuilt as the start vertices of the new edges, in edge order.
                    m_vVertices.ReSet();
                    for (int i = 0; i < m_vEdges.Size; ++i)
                    {
                        m_vVertices.Add(m_vEdges[i].StartVertex as IwFilletVertex);
                    }
                }
            }
            return;
        }
        // This corner is 4x2 type.
        public override IwFilletCornerType CornerType
        { get { return IwFilletCornerType.IW_FCR_4_x_2; } }
        // Name of corner
        public override void GetName(String pcMyName)
        {
            pcMyName = "IwFillet4x2Corner";
        }
        // Make Corner Topology routine.
        public override void MakeCornerTopology()
        {
            // The two solver edgeuses; they may be swapped below.
            IwEdgeuse crossEdgeuse1 = m_pSolverEUs.GetAt(0);
            IwEdgeuse crossEdgeuse2 = m_pSolverEUs.GetAt(1);
            int nEUs = m_pAllEUs.Size;
            // Corner vertex should not be greater than edge of order 4. 
            if (nEUs > 4)
            {
                IwAssert.Fails();
            }
            double dBlendAngle;
            // Test if two surf-surf faces around this corner vertex are in G1 blending
            bool bTestG1Blending = my_test_G1_continuity(m_cpVertex, crossEdgeuse1.Edge, crossEdgeuse2.Edge,
                                                m_dTangencyTolRadians, out dBlendAngle);
            // In this case, we wannt to make sure there are at least 2 line segmnets in this corner, so that we
            // can make sure 4x2 topology is constructed properly.
            if (bTestG1Blending)
            {
                IwCurve ec1 = crossEdgeuse1.Edge.Curve;
                IwCurve ec2 = crossEdgeuse2.Edge.Curve;
                IwVector3d pt1 = new IwVector3d();
                IwVector3d pt2 = new IwVector3d();
                // In the blending case the solver edgeuses are swapped when only the second edge
                // curve is a line, so the first is a line whenever either one is.
                if (!ec1.IsLine(5, m_d3DApproximationTol, out pt1, out pt2))
                {
                    if(ec2.IsLine(5, m_d3DApproximationTol, out pt1, out pt2))
                    {
                        IwMath.Swap(ref crossEdgeuse1, ref crossEdgeuse2); 
                    }
                }
            }
            int nIndex1 = 0;
            int nIndex2 = 0;
            // Both solver edgeuses must be found in the ordered list of all edgeuses.
            if (!m_pAllEUs.FindElement(crossEdgeuse1, out nIndex1) || !m_pAllEUs.FindElement(crossEdgeuse2, out nIndex2))
            { IwAssert.Fails(); }
            // First and second edgeusees must be blending edgeusee. Otherwise meaning there is something wrong. 
            if ((nIndex1 + nIndex2) % 2 != 0)
            {
                IwAssert.Fails();
            }
            if (bTestG1Blending)
            {
                m_bBlending = true;
            }
            else
            {
                // Non-blending case: if any non-solver edgeuse among the four is tangential and
                // the corner is concave, the concave layout is built instead and nothing below
                // runs.
                for (int i = 0; i < 4; ++i)
                {
                    IwEdgeuse vi_Eu = m_pAllEUs.GetAt(i);
                    if (vi_Eu != crossEdgeuse1 && vi_Eu != crossEdgeuse2 &&
                            my_check_tangential_edgeuse(vi_Eu, m_dTangencyTolRadians))
                    {
                        if (my_check_concavity(m_cpVertex, crossEdgeuse1, crossEdgeuse2, null))
                        {
                            Make4x2ConcaveCornerTopology();
                            return;
                        }
                    }
                }
                // Otherwise the corner is a bevel and still gets the single-edge topology below.
                m_bBevel = true;
            }
            // Each solver edgeuse contributes its solver's first fillet geometry.
            IwFilletSolver pSLVR1 = FilletExecutive.GetFilletSolverOfEdgeuse(crossEdgeuse1);
            IwFilletSolver pSLVR2 = FilletExecutive.GetFilletSolverOfEdgeuse(crossEdgeuse2);
            IwFilletGeom pFilGeom1 = pSLVR1.FirstFilletGeom;
            IwFilletGeom pFilGeom2 = pSLVR2.FirstFilletGeom;
            for (int i = 0; i < nEUs; ++i)
            {
                IwEdgeuse eui = m_pAllEUs.GetAt(i);

                if (eui != crossEdgeuse1 && eui != crossEdgeuse2)
                {
                    // Each non-solver edgeuse yields one vertex on the side edgeuse found from the
                    // first solver edgeuse; both geometries end a rail there, the second through
                    // the radial side edgeuse.
                    IwFilletVertex v1 = new IwFilletVertex(m_pPseudoBrep, this);
                    IwEdgeuse vSideEu = my_find_side_edgeuse(crossEdgeuse1, eui);
                    v1.SetPointClass(IwPointClassType.Edgeuse, vSideEu);
                    v1.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
                    m_vVertices.Add(v1);    // Contribute a vertex that corresponds to this edgeuse to corner vertex list
                    int nRailIndex = pSLVR1.FindIndexOfRailXSideEdgeuse(vSideEu);

                    pFilGeom1.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex, v1, out IwFilletEdgeuse vOutFeu);

                    int nRailIndex2 = pSLVR2.FindIndexOfRailXSideEdgeuse(vSideEu.Radial);
                    pFilGeom2.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex2, v1, out IwFilletEdgeuse vOutFeu2);
                }
            }

            // Exactly two non-solver edgeuses, so two vertices, are expected.
            if (m_vVertices.Size != 2)
            {
                IwAssert.Fails();
            }
            IwFilletEdge vCrossSection = null;
            // One edge links the two vertices; its primary edgeuse carries geometry 1 and its mate
            // carries geometry 2.
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, m_vVertices[0], m_vVertices[1], out vCrossSection, this);
            IwFilletEdgeuse pFeu = (IwFilletEdgeuse)vCrossSection.PrimaryEdgeuse;
            pFeu.FilletGeom = pFilGeom1;
            IwFilletEdgeuse feu2 = (IwFilletEdgeuse)pFeu.Mate;
            feu2.FilletGeom = pFilGeom2;

            // A blending corner gets a cross-section edge; a bevel corner gets a fillet-x-fillet
            // edge.
            if (m_bBlending)
            {
                vCrossSection.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
            }
            else
            {
                vCrossSection.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_FILLET);
            }

            // Add edge to Common Fillet Geometry
            m_vEdges.Add(vCrossSection);
        }
        // This corner function makes corner topology for 4x2 corner.
        public void Make4x2ConcaveCornerTopology()
        {
            // Concave layout: each non-solver edgeuse yields a vertex on its side edgeuse. The
            // tangential one adds a mate vertex on a face, and the three vertices are joined in a
            // cycle of three edges.
            IwEdgeuse EU1 = m_pSolverEUs.GetAt(0);
            IwEdgeuse EU2 = m_pSolverEUs.GetAt(1);
            // First create two fillet geometries and their intermediate vertex
            IwFilletSolver SLVR1 = FilletExecutive.GetFilletSolverOfEdgeuse(EU1);
            IwFilletSolver SLVR2 = FilletExecutive.GetFilletSolverOfEdgeuse(EU2);
            IwFilletGeom first_Geom1 = SLVR1.FirstFilletGeom;
            IwFilletGeom first_Geom2 = SLVR2.FirstFilletGeom;
            // Face that holds the mate vertex and the rail-rail interpolation edge.
            IwFace containm_f1 = null;
            IwFilletVertex v1 = null;
            IwFilletVertex v2 = null;
            IwFilletGeom first_geom1 = null;
            IwFilletGeom first_geom2 = null;
            for (int i = 0; i < 4; ++i)
            {
                IwEdgeuse eloop = m_pAllEUs.GetAt(i);
                if (eloop != EU1 && eloop != EU2)
                {
                    IwFilletVertex vTemp = new IwFilletVertex(m_pPseudoBrep, this);
                    // Added before any swap, so m_vVertices keeps the edge vertex; the mate vertex
                    // is appended after the loop.
                    m_vVertices.Add(vTemp);
                    IwEdgeuse vTempEU = my_find_side_edgeuse(EU1, eloop);
                    vTemp.SetPointClass(IwPointClassType.Edgeuse, vTempEU);
                    vTemp.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
                    IwFilletVertex vTemp2 = null;
                    // For a tangential edgeuse, the angles from it to each solver edgeuse choose
                    // the face, bounded by it and one solver edgeuse, that holds the mate vertex.
                    if (my_check_tangential_edgeuse(eloop, m_dTangencyTolRadians))
                    {
                        double dOTuotEg = my_find_angle_between_edgeuses(m_cpVertex, eloop, EU1);
                        double dTotherEdge = my_find_angle_between_edgeuses(m_cpVertex, eloop, EU2);
                        // Angle to EU1 larger: the edge vertex moves to the radial side edgeuse,
                        // and the vertex pair and geometry pair are swapped, so geometry 1's rail
                        // ends on the mate vertex.
                        if (dOTuotEg > dTotherEdge)
                        {
                            containm_f1 = my_get_face_by_two_edgeuses(eloop, EU1, null);
                            vTemp.SetPointClass(IwPointClassType.Edgeuse, vTempEU.Radial);
                            vTemp2 = new IwFilletVertex(m_pPseudoBrep, this);
                            vTemp2.SetPointClass(IwPointClassType.Face, containm_f1);
                            v2 = vTemp2;
                            v2.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                            IwMath.Swap(ref vTemp, ref vTemp2);
                            first_geom2 = first_Geom1;
                            first_geom1 = first_Geom2;
                        }
                        else
                        if (dOTuotEg < dTotherEdge)
                        {
                            containm_f1 = my_get_face_by_two_edgeuses(eloop, EU2, null);
                            vTemp2 = new IwFilletVertex(m_pPseudoBrep, this);
                            vTemp2.SetPointClass(IwPointClassType.Face, containm_f1);
                            v2 = vTemp2;
                            v2.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                            first_geom2 = first_Geom2;
                            first_geom1 = first_Geom1;
                        }
                    }
                    else
                    {
                        // A non-tangential edgeuse ends both geometries' rails at the same vertex,
                        // recorded as v1.
                        vTemp2 = vTemp;
                        v1 = vTemp;
                    }
                    // Rails of both solvers end at the vertices chosen above, the second solver
                    // through the radial side edgeuse.
                    int nRailIndex1 = SLVR1.FindIndexOfRailXSideEdgeuse(vTempEU);
                    first_Geom1.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex1, vTemp, out IwFilletEdgeuse vFeuT1);

                    int nRailIndex2 = SLVR2.FindIndexOfRailXSideEdgeuse(vTempEU.Radial);
                    first_Geom2.MakeRailEdgeuse(m_pPseudoBrep, nRailIndex2, vTemp2, out IwFilletEdgeuse vFeuT2);
                }
            }
            // Exactly one tangential and one non-tangential edgeuse must have supplied v2 and v1;
            // they become mates of each other.
            IwAssert.NotNull(v2);
            IwAssert.NotNull(v1);
            v2.SetMate(0, v1);
            v1.SetMate(0, v2);
            m_vVertices.Add(v2);
            IwFilletVertex pRNV1 = v2;
            // Walks from the mate vertex through m_vVertices[0], [1] and [2], the last being the
            // mate vertex itself, closing a triangle.
            for (int i = 0; i < 3; ++i)
            {
                IwFilletVertex pTV = m_vVertices[i];
                IwFilletEdge pFilEdge = null;
                // Edges touching v1, and the middle edge, are cross sections; the middle one
                // carries first_geom1 and the others first_geom2. The remaining edge interpolates
                // between rails on the chosen face.
                if (i == 1 || pTV == v1 || pRNV1 == v1)
                {
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pRNV1, pTV, out pFilEdge, this);
                    pFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                    IwFilletEdgeuse pFeuT = (IwFilletEdgeuse)pFilEdge.PrimaryEdgeuse;
                    if (i == 1)
                    {
                        pFeuT.FilletGeom = first_geom1;
                    }
                    else
                    {
                        pFeuT.FilletGeom = first_geom2;
                    }
                }
                else
                {
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pRNV1, pTV, out pFilEdge, this);
                    pFilEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION);
                    pFilEdge.SetOriginalFace(containm_f1);
                }
                m_vEdges.Add(pFilEdge);
                pRNV1 = pTV;
            }
        }
    }
}
