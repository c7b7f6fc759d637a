//! This class describes how to fillet a concave N-by-N corner.
/*! A concave N-by-N corner is the topological dual of a face whose
 *  boundary passes over a pair of concave sharp edges.
 */
    using System;
    using A;
    using Teltazo.SolidsSharp;
    using Teltazo.SolidsSharp.BrepOperations;
    using Teltazo.SolidsSharp.Brep;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Curve;
    using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
    public class IwFilletConcaveNxNCorner : IwFilletConvexNxNCorner
    {
        /*! Constructor. This class is derived from the class
        *  IwFilletConvexNxNCorner, which is derived from IwFilletNxNCorner,
        *  which, in turn, is derived from the base class IwFilletCorner.
        */
        public IwFilletConcaveNxNCorner(IwVertex cpVertex, IwTArray<IwEdgeuse> pSolverEUs, IwTArray<IwEdgeuse> pAllEUs, IwFilletExecutive pExec, double d3DApproximationTol, double dTangencyTolRadians)
            : base(cpVertex, pSolverEUs, pAllEUs,pExec, d3DApproximationTol, dTangencyTolRadians)
        {
        }

        /*! Get the type of this corner object.*/
        /*! 
            \return A value of type IwFilletCornerType.IW_FCR_N_x_N_CONCAVE.
         */
        public override IwFilletCornerType CornerType
        {
            get{
                return IwFilletCornerType.IW_FCR_N_x_N_CONCAVE;
            }
        }

        /*! Get the name of this corner object.*/
        /*! 
            \param pcMyName This string object will contain the name of this
                instance.
         */
        public override void GetName(string pcMyName)
        {
            pcMyName = ac.ij(2522);
        }

        /*! Create the fillet vertices, rails and edges for this concave NxN
         *  corner. If a setback distance is in effect, the work is delegated
         *  to the convex parent.
         * 
         *  Between the two concave sharp edgeuses a pair of mate vertices is
         *  created: one ends a cross-section curve on the first rail, the
         *  other ends the second rail, and the two are joined by a rail/rail
         *  interpolation edge. Everywhere else the vertex is a rail/rail
         *  vertex joined to its predecessor by a cross-section curve.
         */
        public override void MakeCornerTopology()
        {
            // The same threshold as in the convex parent, so both classes agree on when a setback
            // is in effect.
            if (m_dSetBackDist > (m_d3DApproximationTol * 100.0))
            {
                //! A setback vertex is required; consequently, we
                //  delegate the work to the parent.
                base.MakeCornerTopology();
                return;
            }

            // Find concave sharp edge(s)
            IwTArray<IwEdgeuse> vConcaveEdgeuses = new IwTArray<IwEdgeuse>();
            IwFilletCorner.my_find_concave_edgeuses(m_cpVertex, m_pAllEUs, vConcaveEdgeuses);            
            // This layout needs exactly two concave sharp edgeuses; other counts are not handled.
            if (vConcaveEdgeuses.Size != 2)
            {
                IwAssert.Fails();
            }
            IwEdgeuse pSharpEdgeuse1 = vConcaveEdgeuses[0];
            IwEdgeuse pSharpEdgeuse2 = vConcaveEdgeuses[1];

            // Create one fillet vertex per edgeuse.
            int iNumSharpEdges = m_pAllEUs.Size;
            int iNumVertices = iNumSharpEdges;
            // One vertex per edgeuse is created in advance; a mate vertex is inserted later at the
            // concave pair, so the array grows by one.
            for (int w = 0; w < iNumVertices; ++w)
            {
                IwFilletVertex pFV = new IwFilletVertex(m_pPseudoBrep, this);
                m_vVertices.Add(pFV);
            }

            IwEdgeuse pEU1 = m_pAllEUs.GetAt(iNumSharpEdges - 1);
            // Get the solver for this edgeuse...
            IwFilletSolver pFS1 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU1);
            IwAssert.NotNull(pFS1);
            // Starting with the last vertex as predecessor makes the first cross-section curve
            // close the loop.
            IwFilletVertex pFVPrev = m_vVertices[iNumVertices - 1];
            int k = 0;
            int i = 0;
            while (k < iNumSharpEdges) {
                IwEdgeuse pEU2 = m_pAllEUs.GetAt(k);
                IwFilletVertex pFV2 = m_vVertices[i];

                IwFace pFace = IwFilletCorner.my_get_face_by_two_edgeuses(pEU1, pEU2, null);
                IwAssert.NotNull(pFace);
                pFV2.SetPointClass(IwPointClassType.Face, pFace);

                IwFilletSolver pFS2 = FilletExecutive.GetFilletSolverOfEdgeuse(pEU2);
               
                IwAssert.NotNull(pFS2);

                int iWOI1 = pFS1.FindIndexOfRailOnFace(pFace);
                int iWOI2 = pFS2.FindIndexOfRailOnFace(pFace);

                IwFilletGeom pFG1 = pFS1.FirstFilletGeom;
                IwFilletGeom pFG2 = pFS2.FirstFilletGeom;

                // The concave pair is matched in either order, since the pair may wrap around the
                // end of m_pAllEUs.
                if ( ((pEU1 == pSharpEdgeuse1) && (pEU2 == pSharpEdgeuse2)) || ((pEU1 == pSharpEdgeuse2) && (pEU2 == pSharpEdgeuse1)))
                {
                    // Mate vertex at the end of the first rail.
                    IwFilletVertex pFV3 = new IwFilletVertex(m_pPseudoBrep, this);

                    // Put this new vertex into the fillet vertex array and increment the vertex count.
                    m_vVertices.InsertAt(i++, pFV3);
                    iNumVertices++;

                    pFV3.SetPointClass(IwPointClassType.Face, pFace);                    
                    pFV3.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                    
                    // Create the rail on face 1 to pFV3.
                    IwFilletEdgeuse pFEUDummy;
                    pFG1.MakeRailEdgeuse(m_pPseudoBrep, iWOI1, pFV3, out pFEUDummy, IwOrientationType.UnknownOrientation, null);

                    // pFVPrev and pFV3 both lie on the first rail's cross-section curve, so they
                    // are paired as mates.
                    pFV3.SetMate(0, pFVPrev);
                    pFVPrev.SetMate(0, pFV3);

                    // Cross section curve from the previous vertex to pFV3.
                    IwFilletEdge pFE = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFVPrev, pFV3, out pFE, this);
                    pFE.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                    
                    IwFilletEdgeuse pFEU = (IwFilletEdgeuse) pFE.PrimaryEdgeuse;
                    pFEU.FilletGeom = pFG1;
                    m_vEdges.Add(pFE);

                    // pFV2 becomes a mate vertex at the end of the second rail.
                    pFV2.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                    pFG2.MakeRailEdgeuse(m_pPseudoBrep, iWOI2, pFV2, out pFEUDummy, IwOrientationType.UnknownOrientation, null);

                    // The next vertex in the loop is paired with pFV2 across the second rail; with
                    // the modulo, the last slot wraps to vertex 0.
                    IwFilletVertex pFVNext = m_vVertices[(i + 1) % iNumVertices];
                    pFV2.SetMate(0, pFVNext);
                    pFVNext.SetMate(0, pFV2);

                    // Interpolation edge between pFV3 and pFV2.
                    IwFilletEdge pFED = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFV3, pFV2, out pFED, this);
                    pFED.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION);
                    pFED.SetOriginalFace(pFace);
                    m_vEdges.Add(pFED);
                }
                else
                {
                    // Set pFV2 to be a rail/rail vertex...
                    
                    pFV2.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_RAIL;

                    //! Create the rail on face 1 to pFV2, which points to pFace...
                    IwFilletEdgeuse pFEUDummy;
                    pFG1.MakeRailEdgeuse(m_pPseudoBrep, iWOI1, pFV2, out pFEUDummy, IwOrientationType.UnknownOrientation, null);
                    //! Create the rail on face 2 to pFV2, which points to pFace...
                    pFG2.MakeRailEdgeuse(m_pPseudoBrep, iWOI2, pFV2, out pFEUDummy, IwOrientationType.UnknownOrientation, null);

                    //! Cross section curve from last rail to new rail.
                    IwFilletEdge pFE = null;
                    IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFVPrev, pFV2, out pFE, this);
                    pFE.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
                    IwFilletEdgeuse pFEU = (IwFilletEdgeuse) pFE.PrimaryEdgeuse;
                    pFEU.FilletGeom = pFG1;
                    m_vEdges.Add(pFE);
                }

                pFS1 = pFS2;
                pEU1 = pEU2;
                pFVPrev = pFV2;
                k++;
                // i advances with k; after an insertion it stays one ahead of k, so it keeps
                // pointing at the vertex for the current edgeuse.
                i++;
            }

            m_bBlending = true;
        }
        
        
        /*! This is a utility function provided to assist with testing and
         *  debugging. Given an interpolation curve that bridges between rails
         *  on opposite sides of a cross-section curve, the point of the curve
         *  closest to the corner vertex is found and the curve's normal there
         *  is compared with the direction towards the vertex.
         */
        /*!
            \param pCurve This is the interpolation curve of interest that stretches between
                the pair of rail curves on the opposite sides of a fillet cross
                section curve.
         
            \return True if the interpolation is in a concave fillet, or False if the
                interp curve is _Not_ in a concave fillet.
         */
        public bool TestRailRailInterpolationCurve(IwCurve pCurve)
        {
            bool bFoundBetterSoln = false;

            IwVector3d VPntOnConcavePortionOfVertex = m_cpVertex.Point;

            IwExtent1d rInt;
            rInt = pCurve.NaturalInterval;

            // Do a global minimize on the curve to find the
            // closest point to the vertex.
            IwSolutionArray pSols;
            pSols = new IwSolutionArray(8);
            // A single closest-point solution is requested; any other result count is treated as a
            // failure.
            pCurve.GlobalPointSolve(rInt, IwSolverOperationType.Minimize, VPntOnConcavePortionOfVertex, m_d3DApproximationTol, null, null, IwSolutionRequestedType.Single, pSols);
            if (pSols.Size != 1)
            {
                IwAssert.Fails();
            }

            double dUParam;
            IwVector3d[] ptVals;
            IwVector3d vNrm;

            IwSolution pSol = pSols[0];
            dUParam = pSol.m_vStart[0];

            ptVals = new IwVector3d[4];
            // Two derivatives are evaluated, and entry 2 is then used as the curve's normal
            // direction.
            pCurve.EvaluateGeometric(dUParam, 2, true, ptVals);
           
            // This vector points from the closest curve point toward the corner vertex.
            vNrm = VPntOnConcavePortionOfVertex - ptVals[0];

            ptVals[2].Unitize();
            vNrm.Unitize();
            double dDotP = vNrm.Dot( ptVals[2] );
           
            // A negative dot product means the normal points away from the vertex; exactly zero
            // counts as not concave.
            if (dDotP < 0.0)
            {
                bFoundBetterSoln = true;
            }

            return bFoundBetterSoln;
        }
    }
}
