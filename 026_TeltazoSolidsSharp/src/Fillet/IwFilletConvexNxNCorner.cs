//! This class describes how to fillet a convex N-by-N corner.
/*! A convex N-by-N corner is the topological dual of a face. A typical
 *  example is the convex corners of a rectangular solid.
 */
    using A;
    using Teltazo.SolidsSharp;
    using Teltazo.SolidsSharp.BrepOperations;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    public class IwFilletConvexNxNCorner : IwFilletNxNCorner
    {
        /*! Constructor. This class is derived from the base class
        *  IwFilletNxNCorner, which, in turn, is derived from the base class
        *  IwFilletCorner.
        */
        public IwFilletConvexNxNCorner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs, IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
            : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        {
        }

        /*! If there are at most three fillet vertices, find the vertex whose
         *  two cross-section curves run parallel, have lengths within a
         *  factor of five of each other, and whose far ends lie farthest
         *  apart. If that distance is at least one-fifth of the shortest
         *  distance between neighbouring vertices, the vertex is split into
         *  a pair of mate vertices joined by a rail/rail interpolation curve.
         */
        public override void AdjustTopology()
        {
            int i;
            int iNumVertices = m_vVertices.Size;
            // 9999 is the marker for "no candidate vertex found"; it is tested after the loop and
            // before any change is made.
            int iTriangle = 9999;
            // Starts near the largest double so that the first measured distance between
            // neighbouring vertices always replaces it.
            double dShortestEdgeLength = 1.7976931348623158e+307;
            IwFilletVertex pFV1, pFV2;
            double dMaxDist = 0.0;
            IwFace pFace;
            IwSurface pSurface;

            // Only corners with three or fewer fillet vertices get this treatment; larger corners
            // keep the topology built by MakeCornerTopology unchanged.
            if (iNumVertices > 3)
            {
                return;
            }

            for (i = 0; i < iNumVertices; ++i)
            {
                pFV1 = m_vVertices[i];
                if (pFV1.TypeOfVertex != IwFilletVertexType.IW_FV_RAIL_X_RAIL)
                {
                    // Only rail/rail vertices are expected here, so AdjustTopology must run on
                    // topology built without setback or bevel.
                    IwAssert.Fails();
                }
                // The modulo wraps the last vertex back to vertex 0, so the shortest-distance scan
                // also measures the closing pair of the loop.
                pFV2 = m_vVertices[(i+1) % iNumVertices];

                IwVector3d vPnt1 = pFV1.Point;
                double dTempEdgeLength = vPnt1.DistanceBetween(pFV2.Point);
                if (dShortestEdgeLength > dTempEdgeLength)
                {
                    dShortestEdgeLength = dTempEdgeLength;
                }

                // Each fillet vertex is classified on a face; that face picks which rail of the
                // solver is evaluated below.
                pFace = (IwFace) pFV1.PointClassObject;
                IwAssert.NotNull(pFace);

                bool bParallelCurves = true;
                IwTArray<IwVertexuse> vUses = new IwTArray<IwVertexuse>();
                pFV1.GetVertexuses(vUses);
                IwVector3d[] aPnts = new IwVector3d[4];
                IwVector3d[] aTmps = new IwVector3d[2];

                int iCurveIndex = 0;
                // For each fillet edge...
                for (int v1 = 0; v1 < vUses.Size; ++v1)
                {
                    IwFilletEdgeuse pFEU1 = (IwFilletEdgeuse) vUses[v1].Edgeuse;
                    IwFilletEdge pFE = (IwFilletEdge) pFEU1.Edge;
                    if (pFE.FilletEdgeType == IwFilletEdgeType.IW_FE_CROSS_SECTION)
                    {
                        // For each cross-section curve edge...
                        IwFilletGeom pFG = pFEU1.FilletGeom;
                        // The geometry may be attached to either edgeuse of the cross-section
                        // edge, so the mate is checked when the primary has none.
                        if (pFG == null )
                        {
                            pFG = ((IwFilletEdgeuse) pFEU1.Mate).FilletGeom;
                        }
                        IwAssert.NotNull(pFG);
                        IwFilletSolver pFS = pFG.FilletSolver;
                        // The far end of the cross-section curve is the rail end at the other
                        // vertex of this edge; its UV on the face gives the point stored in aPnts.
                        IwTsectPnt pTP = ((IwFilletVertex) pFE.GetOtherVertex(pFV1)).GetVUAtRailEnd(pFG, null).IntersectionPoint;
                        int iWOI = pFS.FindIndexOfRailOnFace(pFace);
                        IwVector2d vUV = pTP.m_vUVCurvePV[iWOI,0];
                        pFace.Surface.EvaluatePoint(vUV, out aPnts[iCurveIndex]);
                        aTmps[iCurveIndex] = aPnts[iCurveIndex] - vPnt1;
                        IwEdge pEdge = pFS.GetEdgeuse(0).Edge;
                        IwExtent1d oInterval = pEdge.Interval;
                        IwVector3d[] aTmpTans = new IwVector3d[2];
                        IwCurve pCurve = pEdge.Curve;
                        IwAssert.NotNull(pCurve);
                        // The tangent is taken at whichever end of the sharp edge touches the
                        // corner vertex; at the Max end it is negated so that it always points
                        // away from the corner.
                        if (pEdge.StartVertex == m_cpVertex)
                        {
                            pCurve.Evaluate(oInterval.Min, 1, true, aTmpTans);
                        }
                        else
                        {
                            pCurve.Evaluate(oInterval.Max, 1, true, aTmpTans);
                            aTmpTans[1] = -aTmpTans[1];
                        }

                        // A small negative tolerance treats a nearly perpendicular tangent as
                        // still running with the curve; only a clearly backward direction rules
                        // this vertex out.
                        if (aTmpTans[1].Dot(aTmps[iCurveIndex]) < -1e-12)
                        {
                            bParallelCurves = false;
                            break;
                        }
                        ++iCurveIndex;
                    }
                }

                if (bParallelCurves)
                {
                    // With the loop finished, a rail/rail vertex must have had exactly two
                    // cross-section curves; aPnts and aTmps hold only two entries that are used.
                    IwAssert.IsTrue(iCurveIndex == 2 );
                    // Both tests together keep the two curve lengths within a factor of five, for
                    // example lengths 1.0 and 4.0 pass while 1.0 and 6.0 fail.
                    if (aTmps[0].Length() >= (0.2 * aTmps[1].Length()))
                    {
                        if (aTmps[1].Length() >= (0.2 * aTmps[0].Length()))
                        {
                            double dTmp = aPnts[0].DistanceBetween(aPnts[1]);
                            if (dTmp > dMaxDist)
                            {
                                dMaxDist = dTmp;
                                iTriangle = i;

                            }
                        }
                    }
                }
            }

            // No split is made unless the widest far-end gap is at least one fifth of the shortest
            // vertex spacing, for example a gap of 0.3 with spacing 2.0 is too small because 0.3 <
            // 0.4.
            if ( (iTriangle == 9999) || (dMaxDist < (dShortestEdgeLength / 5.0)) )
            {
                return;
            }

            pFV1 = m_vVertices[iTriangle];
            pFace = (IwFace) pFV1.PointClassObject;
            pSurface = pFace.Surface;
            IwAssert.NotNull(pSurface);

            int iOppFilletCurve = 9999;
            // The search starts from the last edge, so that if edge 0 is the one ending at pFV1,
            // pFEPrev is still the edge before it in the cyclic order.
            IwFilletEdge pFE1 = null, pFEPrev = m_vEdges[iNumVertices-1];
            for (i = 0; i < iNumVertices; ++i)
            {
                pFE1 = m_vEdges[i];
                if (pFE1.Vertex == pFV1)
                {
                    iOppFilletCurve = i;
                    break;
                }
                else
                {
                    pFEPrev = pFE1;
                }
            }

            IwAssert.IsTrue(iOppFilletCurve != 9999);
            IwFilletGeom pFG2 = ((IwFilletEdgeuse) pFEPrev.PrimaryEdgeuse).FilletGeom;
            IwAssert.NotNull(pFG2);
            // The previous vertex in the loop is the one reached by pFEPrev; its rail-end UV on
            // the shared face becomes pFV1's new position.
            pFV2 = m_vVertices[(iTriangle-1+iNumVertices) % iNumVertices];
            IwFilletVertexuse pFVU2 = pFV2.GetVUAtRailEnd(pFG2, null);
            int iWOI2 = pFG2.FilletSolver.FindIndexOfRailOnFace(pFace);
            IwTsectPnt pTP1 = pFVU2.IntersectionPoint;
            IwVector2d vUV1 = pTP1.m_vUVCurvePV[iWOI2,0];

            IwVector3d vPnt = new IwVector3d();
            pSurface.EvaluatePoint(vUV1, out vPnt);


            /* Set pFV1's UV to be pTP1's UV... */
            pFV1.SetOriginalUV( vUV1 );
            // pFV1 is moved onto the rail end of its neighbour and turns into a mate vertex paired
            // with that neighbour.
            pFV1.Point = vPnt;
            pFV1.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;

            pFV1.SetMate(0, pFV2);
            pFV2.SetMate(0, pFV1);

            IwFilletVertexuse pFVU1 = pFV1.GetVUAtRailEnd(pFG2, null);
            IwAssert.NotNull(pFVU1);
            IwTsectPnt pTP2 = pFVU1.IntersectionPoint;            
            // Both rows of the UV entry are copied so that pFV1's rail-end intersection matches
            // the neighbour's point.
            pTP2.m_vUVCurvePV[0,0] = pTP1.m_vUVCurvePV[0,0];     
            pTP2.m_vUVCurvePV[1,0] = pTP1.m_vUVCurvePV[1,0];
            
            //! Create a new fillet vertex...
            IwFilletVertex pFV3;
            pFV3 = new IwFilletVertex( m_pPseudoBrep, this );
            pFV3.SetPointClass(IwPointClassType.Face, pFace);


            IwFilletEdgeuse pFEU3 = (IwFilletEdgeuse) pFE1.PrimaryEdgeuse;
            IwFilletGeom pFG3 = pFEU3.FilletGeom;
            IwAssert.NotNull(pFG3);
            // The next vertex supplies the rail end for the new vertex pFV3, mirroring what was
            // done on the previous side for pFV1.
            IwFilletVertex pFV4 = m_vVertices[(iTriangle+1) % iNumVertices];            
            IwFilletVertexuse pFVU3 = pFV4.GetVUAtRailEnd(pFG3, null);
            int iWOI3 = pFG3.FilletSolver.FindIndexOfRailOnFace(pFace);
            IwTsectPnt pTP3 = pFVU3.IntersectionPoint;
            IwVector2d vUV2 = pTP3.m_vUVCurvePV[iWOI3,0];

            IwVector3d vPnt2 = new IwVector3d();
            pSurface.EvaluatePoint(vUV2, out vPnt2);

            pFV3.SetOriginalUV( vUV2 );
            pFV3.Point = vPnt2;            
            pFV3.SetPointClass(IwPointClassType.Face, pFace);            
            pFV3.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;

            pFV3.SetMate(0, pFV4);
            pFV4.SetMate(0, pFV3);   

            //! Set this new vertex to be Processed...
            pFV3.StatusOfVertex = IwFilStatus.Processed;

            // Replace the existing vertexuse with a vertexuse at the end of the IW_CROSS_SECTION fillet curve.
            IwFilletVertexuse pFVU3_ = pFV1.GetVUAtRailEnd(pFG3, null);
            IwAssert.NotNull(pFVU3_);
            IwTsectPnt pTP4 = pFVU3_.IntersectionPoint;
            pTP4.m_vUVCurvePV[0,0] = pTP3.m_vUVCurvePV[0,0];
            pTP4.m_vUVCurvePV[1,0] = pTP3.m_vUVCurvePV[1,0];

            // Moving the use from pFV1 to pFV3 makes the cross-section curve of pFE1 end at the
            // new vertex.
            pFV1.Remove(pFVU3_);
            pFV3.PostInsert(pFVU3_);

            // Replace the existing single vertexuse belonging the the IW_CROSS_SECTION fillet curve.
            IwVertexuse pVU4 = pFEU3.Vertexuse;
            // Either edgeuse of pFEU3 may carry the vertexuse at pFV1, so the mate is tried when
            // the primary does not.
            if (pVU4.Vertex != pFV1)
            {
                pVU4 = pFEU3.Mate.Vertexuse;
            }

            
            pFV1.Remove(pVU4);
            pFV3.PostInsert(pVU4);
            
            // Insert the new vertex into the fillet vertex array.
            m_vVertices.InsertAt(iTriangle + 1, pFV3);

            // Complete the job by connecting pFV1 and pFV3 with a rail/rail interpolation curve.
            IwFilletEdge pFEa = null;
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFV1, pFV3, out pFEa, this);
            pFEa.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION);
            pFEa.SetOriginalFace(pFace);
            // The edge is inserted at the index of pFE1 so that the edge array stays matched to
            // the new vertex order.
            m_vEdges.InsertAt(iOppFilletCurve, pFEa);

            m_bTopologyAdjusted = true;
            return;
        }
        

        /*! Get the type of this corner object.*/
        /*! 
            \return A value of type IwFilletCornerType.IW_FCR_N_x_N_CONVEX.
         */
        public override IwFilletCornerType CornerType
        {
            get{
                return IwFilletCornerType.IW_FCR_N_x_N_CONVEX;
            }
        }

        /*! Get the name of this corner object.*/
        /*! 
            \param pcMyName This string object will contain the name of this
                instance.
         */
        public override void GetName(string pcMyName)
        {
            pcMyName =  ac.ij(2475);
        }

        /*! Determine whether or not this corner is a chamfer corner.
        */
        /*!
            \return True if this corner is a chamfer corner.
        */
        public bool IsChamferCorner()
        {
            return m_bChamfer;
        }


        /*! Create the fillet vertices, the rails and the cross-section (or
        *   bevel) edges for this convex NxN corner. When a setback distance
        *   is in effect, each face gets a mate vertex and a setback vertex
        *   that are joined by a rail/rail interpolation edge.
        */
        public override void MakeCornerTopology()
        {
            bool bSetBack = false;
            // A setback shorter than one hundred approximation tolerances is ignored, so that tiny
            // setbacks do not make degenerate interpolation edges.
            if (m_dSetBackDist > (m_d3DApproximationTol * 100.0))
            {
                bSetBack = true;
            }

            //! Create the fillet vertices.
            int i, iNumEdges = m_pAllEUs.Size;

            IwTArray<IwEdge> vEdges = new IwTArray<IwEdge>();
            m_cpVertex.GetEdges(vEdges);

            // Starting from the last edgeuse pairs it with edgeuse 0, so every face between
            // neighbouring edgeuses, including the closing one, gets a vertex.
            IwEdgeuse pEU1 = m_pAllEUs.GetAt(iNumEdges-1);

            //! Get the solver for this edgeuse...
            IwFilletSolver pFS1 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU1);
            IwAssert.NotNull(pFS1);
            IwFilletSolver pFSPrev = pFS1;

            for (i=0; i<iNumEdges; ++i)
            {
                IwEdgeuse pEU2 = m_pAllEUs.GetAt(i);
                IwFilletSolver pFS2 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU2);
                if (pFS2 == null)
                {
                    // The solver may be registered on either edgeuse of the edge, so the mate is
                    // tried as well.
                    pFS2 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU2.Mate);
                    IwAssert.NotNull(pFS2);
                }

                IwFace pFace = my_get_face_by_two_edgeuses(pEU1, pEU2, null);
                IwAssert.NotNull(pFace);

                int iWOI1 = pFS1.FindIndexOfRailOnFace(pFace);
                int iWOI2 = pFS2.FindIndexOfRailOnFace(pFace);

                //! Create a vertex on this face...
                IwFilletVertex pFV3 = new IwFilletVertex( m_pPseudoBrep, this );
                pFV3.SetPointClass(IwPointClassType.Face, pFace);
                IwFilletGeom pFG1 = pFS1.FirstFilletGeom;
                IwFilletGeom pFG2 = pFS2.FirstFilletGeom;

                if (!bSetBack)
                {
                    pFV3.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_RAIL;
                    IwFilletEdgeuse pDummy;
                    pFG1.MakeRailEdgeuse(m_pPseudoBrep, iWOI1, pFV3, out pDummy, IwOrientationType.UnknownOrientation, null);
                    pFG2.MakeRailEdgeuse(m_pPseudoBrep, iWOI2, pFV3, out pDummy, IwOrientationType.UnknownOrientation, null);
                    //! Put this new vertex into the fillet vertex array...
                    m_vVertices.Add(pFV3);
                }
                else
                {
                    IwFilletVertex pFM = new IwFilletVertex( m_pPseudoBrep, this );
                    pFM.SetPointClass(IwPointClassType.Face, pFace);
                    pFM.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                    // With setback, each face adds two vertices in the order mate then setback;
                    // the second loop relies on that order as it steps w.
                    m_vVertices.Add(pFM);

                    m_vVertices.Add(pFV3);

                    IwFilletEdgeuse pDummy;
                    pFG1.MakeRailEdgeuse(m_pPseudoBrep, iWOI1, pFM, out pDummy, IwOrientationType.UnknownOrientation, null);
                    pFV3.TypeOfVertex = IwFilletVertexType.IW_FV_SETBACK;                    
                    pFG2.MakeRailEdgeuse(m_pPseudoBrep, iWOI2, pFV3, out pDummy, IwOrientationType.UnknownOrientation, null);

                }

                pFS1 = pFS2;
                pEU1 = pEU2;
            }
            
            IwFilletVertex pFT = null;
            if (m_bBevel)
            {
                m_bBlending = false;
                // A bevel corner is supported only where three edges meet.
                if(iNumEdges != 3)
                {
                    IwAssert.Fails();
                }
                pFT = new IwFilletVertex( m_pPseudoBrep, this );
                pFT.TypeOfVertex = IwFilletVertexType.IW_FV_FILLET_X2_FILLETS;
            }
            else
            {
                m_bBlending = true;
            }
            
            // Store the fillet vertex count.
            int iNumVertices = m_vVertices.Size;
            // The second loop goes through the same edgeuse pairs again, starting from the solver
            // of the last edgeuse.
            pFS1 = pFSPrev;

            // Get the first vertex.
            int w = 0;
            IwFilletVertex pFV1 = m_vVertices[w];

            for(i=0; i<iNumEdges; ++i)
            {
                IwEdgeuse pEU2 = m_pAllEUs.GetAt(i);
                IwFilletSolver pFS2 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU2);
                if (pFS2 == null)
                {
                    pFS2 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU2.Mate);
                    IwAssert.NotNull(pFS2);
                }
            
                IwFilletGeom pFG1 = pFS1.FirstFilletGeom;
                IwFilletGeom pFG2 = pFS2.FirstFilletGeom;
                
                //! Load the vertex on the far end of cross-section curve.
                w = (w + 1) % iNumVertices;
                IwFilletVertex pFV2 = m_vVertices[w];        

                IwFilletEdge pFE;
                if (bSetBack)
                {
                    IwFilletEdge pSB = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFV1, pFV2, out pSB, this);
                    pSB.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION);
                    IwFace pFaceSB = (IwFace) pFV2.PointClassObject;
                    IwAssert.NotNull(pFaceSB);
                    pSB.SetOriginalFace(pFaceSB);
                    m_vEdges.Add(pSB);

                    //! Load the vertex on the far end of the setback curve.
                    pFV1 = pFV2;
                    
                    w = (w + 1) % iNumVertices;
                    pFV2 = m_vVertices[w];        
                }

                if (m_bBevel)
                {
                    // In bevel mode every edge runs to the shared vertex pFT, with one edgeuse
                    // carrying each neighbouring solver's geometry.
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFV1, pFT, out pFE, this);
                    pFE.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_FILLET);

                    IwFilletEdgeuse pFEU1 = (IwFilletEdgeuse) pFE.PrimaryEdgeuse;
                    IwFilletEdgeuse pFEU2 = (IwFilletEdgeuse) pFEU1.Mate;

                    pFEU1.FilletGeom = pFG1;
                    pFEU2.FilletGeom = pFG2;
                }
                else
                {
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFV1, pFV2, out pFE, this);
                    pFE.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);

                    IwFilletEdgeuse pFU1 = (IwFilletEdgeuse) pFE.PrimaryEdgeuse;

                    pFU1.FilletGeom = pFG2;

                    if (bSetBack)
                    {
                        pFV1.SetMate(0, pFV2);
                        pFV2.SetMate(0, pFV1);
                    }
                }
                m_vEdges.Add(pFE);

                pFV1 = pFV2;
                pFS1 = pFS2;
            }

            if (pFT != null)
            {
                // pFT is appended only after the loop so that the modulo stepping over m_vVertices
                // never lands on it.
                m_vVertices.Add(pFT);
            }
        }
    }
}
