using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;
using IwVector3d = Teltazo.SolidsSharp.Core.IwVector3d;

namespace Teltazo.SolidsSharp.Fillet
{
    /// <summary>
    /// IwFilletCorner3x2 is a corner class for corners of the 
    /// IW_FCR_3_x_2 type, that is corners of three solid faces
    /// and two fillets (e.g, convex, concave, or even corners if 
    /// the initial solid has been pre-blunted).
    /// </summary>
    public class IwFillet3x2Corner : IwFilletCorner
    {
        public IwFillet3x2Corner(IwVertex cpVertex,
            IwTArray<IwEdgeuse> pSolverEUs,
            IwTArray<IwEdgeuse> pAllEUs,
            IwFilletExecutive pExec,
            double d3DApproximationTol,
            double dTangencyTolRadians)
            : base(cpVertex, pSolverEUs, pAllEUs, pExec, d3DApproximationTol, dTangencyTolRadians)
        { }

        /// <summary>
        /// This function adjusts the corner topology
        /// for a concave corner of type 3x2.
        /// 
        /// On entry, the topology of the corner 
        /// has been built before the fillet geometry, so it is as shown here.
        /// The original solid corner is V. The CCFs of the two faces along 
        /// the corner rails are FA and FB. There is a fillet that is 
        /// FAB and a facet that is FC. The corner has a side fillet 
        /// edge between FA and FAB, a JC between FC and FAB, and a 
        /// CC between FA and FB. There is a JC on the FC side
        /// between FC and FAB. There is a facet edge on the FB side
        /// between FC and FB. The adjacent corners with a rail
        /// going into this corner have outgoing JCs between FA and FB
        /// and between FAB and FC. They also have outgoing CCs between
        /// FA and FAB and between FB and FAB.
        /// 
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///              fFC          |       fFB     
        ///                           |               
        ///                           |               
        ///  ____________V____________| Vadj           
        ///              V            |          vvv   
        ///               v           |         vv     
        ///                 v                 vvv      
        ///                  v     fFAB vvvvv          
        ///  CC                  vvvv                  
        ///                 vvvvv       V  vvv         
        ///              vvv           V      vvv      
        ///           vv               V          vvv  
        ///                            V             vv
        ///               fFA          V               
        /// 
        /// 
        /// 
        /// On exit, we want the side of the CC to contact the side of the
        /// JC that connects FA and FB, so that we then have a convex corner vertex
        /// between the CC and JC. The corner also needs an extra CC that intersects
        /// FAB and FC.
        /// 
        /// 
        /// 
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///                           |               
        ///              fFC          |       fFB     
        ///                           |               
        ///                           |               
        ///  ____________Vx______xxxxxV               
        ///              V            x         vvv   
        ///               v           x        vv     
        ///                 v       xxx     vvv       
        ///                  v     x    vvvv           
        ///                   v   x vvvv              
        ///                    vvvvv       V  vvv     
        ///                  vvv           V      vvv  
        ///              xxx               V          
        ///              x                 V          
        ///              x    fFA          V          
        /// 
        /// 
        /// 
        /// This is accomplished by:
        /// - changing the vertex V type to be a convex corner type,
        /// - creating an extra spur vertex Vx on the rail edge.
        /// - if the spur is long enough, creating a setback vertex 
        /// of type IW_FV_SETBACK, Vadj, classified on FA.
        /// - making the fillet edge from V to Vx.
        /// - extending the surface of FA so the new edge is complete.
        /// - if there is a setback vertex, making a topological edge
        /// from Vx to Vadj and a rail extension from Vadj to V.
        /// </summary>
        /// 
        public void AdjustConcaveCornerTopology()
        {

            //
            // Find the "fillet X fillet" vertex.
            // 

            IwFilletVertex pTheFilletVertex = null;
            IwTArray<IwFilletGeom> vFilletGeoms = new IwTArray<IwFilletGeom>();
            IwFilletGeom pFilletGeom0;
            IwFilletGeom pFilletGeom1;
            IwEdgeuse pRailEdgeuse;
            IwFilletVertexuse pVUAtRailEnd0;
            IwFilletVertexuse pVUAtRailEnd1;
            double dParam0;
            double dParam1;
            IwVector3d vPt0;
            IwVector3d vPt1;
            double dApproxTol;
            double dDist;
            IwFilletVertex pSpurVertex;
            IwFilletVertex pSetbackVertex;
            IwFilletGeom pGeomToRotate;
            IwFilletGeom pHelperGeom;
            IwVertexuse pAdjOfOriginalVU;
            IwVertexuse pSpurEndVU;
            IwFace pOriginalFace;  // face on which original rail lies.
            IwSurface pSurface;

            int iVertex;
            for (iVertex = 0; iVertex < m_vVertices.Size; ++iVertex)
            {
                IwFilletVertex pVertex = m_vVertices[iVertex];
                if (pVertex.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE)
                {
                    pVertex.GetFilletGeoms(vFilletGeoms);
                    if (vFilletGeoms.Size == 2)
                    {
                        pTheFilletVertex = pVertex;
                        break;
                    }
                }
            }
            // The loop stops at the first rail-cross-edgeuse vertex with exactly two fillet geoms;
            // vFilletGeoms holds that vertex's geoms because of the break, so it must not be
            // reused before the indexing below.
            IwAssert.NotNull(pTheFilletVertex);
            pFilletGeom0 = vFilletGeoms[0];
            pFilletGeom1 = vFilletGeoms[1];
            pRailEdgeuse = (IwEdgeuse)pTheFilletVertex.PointClassObject;
            pVUAtRailEnd0 = pTheFilletVertex.GetVUAtRailEnd(pFilletGeom0, null);
            // The first vertexuse is passed so the second lookup returns the other rail end,
            // giving two distinct ends for the two geoms.
            pVUAtRailEnd1 = pTheFilletVertex.GetVUAtRailEnd(pFilletGeom1, pVUAtRailEnd0);
            dParam0 = pVUAtRailEnd0.IntersectionPoint.m_dCurveParameter;
            dParam1 = pVUAtRailEnd1.IntersectionPoint.m_dCurveParameter;
            vPt0 = new IwVector3d();
            vPt1 = new IwVector3d();
            IwCurve pCurve = pRailEdgeuse.Edge.Curve;
            pCurve.EvaluatePoint(dParam0, out vPt0);
            pCurve.EvaluatePoint(dParam1, out vPt1);

            //
            // Check to see if we need to create a spur. 
            // If the two rail ends are within the edge tolerance
            // of each other, no spur is made.
            // 

            dApproxTol = pRailEdgeuse.Edge.Tolerance;
            dDist = vPt0.DistanceBetween(vPt1);
            // A spur shorter than the rail edge tolerance would make a degenerate edge, so the
            // corner is left unchanged and m_bTopologyAdjusted is not set here.
            if (dDist < dApproxTol)
            {
                // No need for spur.
                return;
            }

            // Make the spur.
            pSpurVertex = new IwFilletVertex(m_pPseudoBrep, this);
            pSpurVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
            m_vVertices.Add(pSpurVertex);

            // Make the setback vertex.
            pSetbackVertex = null;
            // The setback vertex is only made when the spur is more than 1.5 times the edge
            // tolerance, e.g. a tolerance of 0.01 needs a spur over 0.015; between 1.0 and 1.5
            // times the tolerance only the spur vertex is made and the new edge lies on the rail
            // edge.
            if (dDist > 1.5 * dApproxTol)
            {
                pSetbackVertex = new IwFilletVertex(m_pPseudoBrep, this);
                pSetbackVertex.TypeOfVertex = IwFilletVertexType.IW_FV_SETBACK;
                m_vVertices.Add(pSetbackVertex);
            }


            //
            // Adjust the original vertex. We need to make it be
            // of convex type.
            // 

            pTheFilletVertex.TypeOfVertex = IwFilletVertexType.IW_FV_FILLET_X_FILLET;
            // Resetting the status to Unprocessed makes the vertex go through processing again as
            // a fillet-cross-fillet vertex.
            pTheFilletVertex.StatusOfVertex = IwFilStatus.Unprocessed;


            //
            // Set up the spur and setback point locations.
            // 

            IwVector3d vCornerPt = m_cpVertex.Point;
            pGeomToRotate = null;
            pHelperGeom = null;
            pAdjOfOriginalVU = null;
            pSpurEndVU = null;
            pOriginalFace = null;

            // The spur goes to the rail end farther from the corner point; the nearer end stays
            // with the original vertex or, with a setback, moves to the setback vertex.
            if (vPt0.DistanceBetween(vCornerPt) < vPt1.DistanceBetween(vCornerPt))
            {
                pSpurVertex.Point = vPt1;
                pSpurVertex.SetOriginalTParam(dParam1);
                pGeomToRotate = pFilletGeom1;
                pHelperGeom = pFilletGeom0;
                pAdjOfOriginalVU = pVUAtRailEnd1;
                pSpurEndVU = pVUAtRailEnd0;
                // The face used for classification and surface extension follows which rail end
                // was chosen: the edgeuse face in this branch, the radial face in the other.
                pOriginalFace = pRailEdgeuse.Face;
            }
            else
            {
                pSpurVertex.Point = vPt0;
                pSpurVertex.SetOriginalTParam(dParam0);
                pGeomToRotate = pFilletGeom0;
                pHelperGeom = pFilletGeom1;
                pAdjOfOriginalVU = pVUAtRailEnd0;
                pSpurEndVU = pVUAtRailEnd1;
                pOriginalFace = pRailEdgeuse.Radial.Face;
            }

            pSpurVertex.StatusOfVertex = IwFilStatus.Processed;

            // Move the vertexuse at the far rail end into the spur vertex.
            pTheFilletVertex.Remove(pAdjOfOriginalVU);

            // Insert in spur vertex.
            pSpurVertex.PostInsert(pAdjOfOriginalVU);

            if (pSetbackVertex != null)
            {
                pTheFilletVertex.Remove(pSpurEndVU);

                // Move the other vertexuse into the setback vertex.
                pSetbackVertex.PostInsert(pSpurEndVU);

                // Classify it to belong to FA. 
                pSetbackVertex.SetPointClass(IwPointClassType.Face, pOriginalFace);

                // The setback distance is the largest of half the helper fillet's offset distance,
                // twice the spur length and 100 times the 3D approximation tolerance; e.g. offset
                // 4, spur 0.3 and tolerance 0.001 give max(2, 0.6, 0.1) = 2.
                double dOffsetDist = 0.5 * pHelperGeom.FilletSolver.m_pSurfaces[0].OffsetDistance;
                dOffsetDist = Math.Abs(dOffsetDist);
                dOffsetDist = Math.Max(2.0 * dDist, dOffsetDist);
                dOffsetDist = Math.Max(100 * m_d3DApproximationTol, dOffsetDist);

                // m_dSetBackDist only grows, so a larger setback set elsewhere in the corner is
                // kept.
                if (m_dSetBackDist < dOffsetDist)
                {
                    m_dSetBackDist = dOffsetDist;
                }
                // The setback geometry is computed after m_dSetBackDist is updated, because the
                // new distance must be in place when the point is computed.
                pSetbackVertex.CalcCornerVertGeom();
            }


            //
            // Cap smooth the rail which is essentially a trim curve 
            // on FA.
            // 

            IwFilletEdge pNewFilletEdge = null;
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                        pTheFilletVertex, pSpurVertex,
                                        out pNewFilletEdge,
                                        this);

            IwFilletEdgeuse pNewFilletEdgeuse = (IwFilletEdgeuse)pNewFilletEdge.PrimaryEdgeuse;
            pNewFilletEdge.SetOriginalFace(pOriginalFace);
            pNewFilletEdgeuse.FilletGeom = pGeomToRotate;

            // With a setback, the new edge meets the side face; without one, it lies on the
            // original rail edge and is registered as a side fillet edgeuse of the rotated geom.
            if (pSetbackVertex != null)
            {
                pNewFilletEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE);
            }
            else
            {
                pNewFilletEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EDGE);
                pNewFilletEdge.SetOriginalEdge(pRailEdgeuse.Edge);
                pGeomToRotate.AddSideFilletEdgeuse(pNewFilletEdgeuse);
            }

            // Put the new fillet edge in the corner. 
            m_vEdges.Add(pNewFilletEdge);

            // We have to extend the surface on FA 
            // to get a complete edge.
            // An offset surface is just set to be extendable; 
            // a B-spline surface is replaced by an extended copy.

            pSurface = pOriginalFace.Surface;

            // The spur edge can run past the face boundary, so the face surface must cover it: an
            // offset surface only needs extension allowed, while a B-spline surface is replaced by
            // an extended copy.
            if (pSurface is IwOffsetSurface)
            {
                IwOffsetSurface pOffsetSurface = (pSurface as IwOffsetSurface);
                pOffsetSurface.SetAllowExtension(true);
            }
            else
            {
                IwBSplineSurface pBSSurface;
                pBSSurface = pSurface as IwBSplineSurface;
                IwAssert.NotNull(pBSSurface);

                // Extend the surface by ten times the spur length.
                IwBSplineSurface pExtendedBSSurface = null;

                // The extension is ten times the spur length, so a spur of 0.2 extends the surface
                // by 2.0, with G1 continuity to the original.
                pBSSurface.CreateExtendedSurface(10.0 * dDist,
                                               IwContinuityType.GeometricContinuity1,
                                               out pExtendedBSSurface);
                IwSurface pExtendedSurface;
                pExtendedBSSurface.CopyAndAddAnalytics(out pExtendedSurface);
                AddExtendedOriginalSurface(pOriginalFace, pExtendedSurface);
            }


            // The setback case closes the loop spur -> setback -> original vertex with a
            // topological edge and a rail extension, matching the lower diagram.
            if (pSetbackVertex != null)
            {
                // The edge between pSpurVertex and pSetbackVertex
                IwFilletEdge pSE1 = null;
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                            pSpurVertex, pSetbackVertex,
                                            out pSE1,
                                            this);
                pSE1.SetFilletEdgeType(IwFilletEdgeType.IW_FE_TOPO_EDGE_ON_SIDE_FACE);
                pSE1.SetOriginalFace(pOriginalFace);

                // During the edge adjust phase, 
                // we need to add smooth G2 geom for 
                // this pseudo face, because it is not a real 
                // part of the solid.
                m_pExecutive.AddTopoEdges(pSE1);

                // Connect the setback and the original vertex.
                IwFilletEdge pSE2 = null;
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                            pSetbackVertex, pTheFilletVertex,
                                            out pSE2,
                                            this);
                pSE2.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_EXTENSION);
                pSE2.SetOriginalFace(pOriginalFace);
                IwFilletEdgeuse pSE2EU = (IwFilletEdgeuse)pSE2.PrimaryEdgeuse;
                pSE2EU.FilletGeom = pHelperGeom;

                // Put the new edges in the corner.
                m_vEdges.Add(pSE1);
                m_vEdges.Add(pSE2);

            }

            // A concave corner adjusted here is no longer treated as a blend, and the flag stops
            // the adjustment from running again.
            m_bBlending = false;
            m_bTopologyAdjusted = true;
        }

        // virtual function.
        public override void AdjustTopology()
        {
            // Three edges is the concave blend topology built by MakeCornerTopology, which gets
            // its own adjustment.
            if (m_vEdges.Size == 3)
            {
                AdjustConcaveCornerTopology();
                return;
            }
            int iVertex;
            for (iVertex = 0; iVertex < m_vVertices.Size; ++iVertex)
            {
                IwFilletVertex pVertex = m_vVertices[iVertex];
                if (pVertex.TypeOfVertex == IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE
                    && pVertex.IsProcessed())
                {
                    IwTArray<IwFilletGeom> vFilletGeoms = new IwTArray<IwFilletGeom>();
                    pVertex.GetFilletGeoms(vFilletGeoms);

                    if (vFilletGeoms.Size != 2)
                    {
                        // Each processed rail-cross-edgeuse vertex must carry exactly two fillet
                        // geoms; the indexing below depends on it.
                        IwAssert.Fails();
                    }

                    IwFilletGeom pFilletGeom0 = vFilletGeoms[0];
                    IwFilletGeom pFilletGeom1 = vFilletGeoms[1];
                    IwEdgeuse pRailEdgeuse = (IwEdgeuse)pVertex.PointClassObject;
                    IwFilletVertexuse pVUAtRailEnd0 = pVertex.GetVUAtRailEnd(pFilletGeom0, null);
                    IwFilletVertexuse pVUAtRailEnd1 = pVertex.GetVUAtRailEnd(pFilletGeom1, pVUAtRailEnd0);
                    double dParam0 = pVUAtRailEnd0.IntersectionPoint.m_dCurveParameter;
                    double dParam1 = pVUAtRailEnd1.IntersectionPoint.m_dCurveParameter;
                    IwVector3d vPt0 = new IwVector3d();
                    IwVector3d vPt1 = new IwVector3d();
                    IwCurve pCurve = pRailEdgeuse.Edge.Curve;
                    pCurve.EvaluatePoint(dParam0, out vPt0);
                    pCurve.EvaluatePoint(dParam1, out vPt1);
                    double dDist = vPt0.DistanceBetween(vPt1);

                    if (IsBlendingCorner())
                    {
                        IwFilletExecutive pExec = FilletExecutive;
                        bool bConverted;

                        // Test the blend geoms. 
                        pExec.TestAndConvertFilletGeom(pFilletGeom0, out bConverted);
                        // The second geom is tested only when the first was not converted, so at
                        // most one conversion starts per pass.
                        if (!bConverted)
                        {
                            pExec.TestAndConvertFilletGeom(pFilletGeom1, out bConverted);
                        }

                        if (bConverted)
                        {
                            // We did an edge conversion, which will be running into 
                            // this corner later, so return now. 
                            // The topology adjustment will run again after the 
                            // conversion completes.
                            return;
                        }

                        // Issue a warning when we first convert to bevel.
                        if (dDist > m_d3DApproximationTol * 500)
                        {
                            IwAssert.Warning("Converting to bevel corner.");
                        }
                    }
                    else
                    {
                        // Outside blending only bevel corners reach here; rail ends closer than
                        // the 3D tolerance are left as they are.
                        IwAssert.IsTrue(m_bBevel);
                        if (dDist < m_d3DApproximationTol)
                        {
                            continue;
                        }

                        //
                        // Find out which fillet goes over topology.
                        //

                        IwVector3d vCornerPt = m_cpVertex.Point;
                        IwFilletGeom pGeomToRotate = null;
                        IwFilletGeom pHelperGeom = null;
                        IwVertexuse pAdjOfOriginalVU = null;
                        IwFace pOriginalFace = null;
                        IwVector3d vOriginalPt = new IwVector3d();

                        // The vertex moves to the rail end farther from the corner point and the
                        // new vertex takes the nearer end, the opposite of the assignment in
                        // AdjustConcaveCornerTopology.
                        if (vPt0.DistanceBetween(vCornerPt) < vPt1.DistanceBetween(vCornerPt))
                        {
                            pVertex.Point = vPt1;
                            pVertex.SetOriginalTParam(dParam1);
                            pOriginalFace = pRailEdgeuse.Face;
                            pAdjOfOriginalVU = pVUAtRailEnd0;
                            pGeomToRotate = pFilletGeom0;
                            pHelperGeom = pFilletGeom1;
                            vOriginalPt = vPt0;
                        }
                        else
                        {
                            pVertex.Point = vPt0;
                            pVertex.SetOriginalTParam(dParam0);
                            pOriginalFace = pRailEdgeuse.Radial.Face;
                            pAdjOfOriginalVU = pVUAtRailEnd1;
                            pGeomToRotate = pFilletGeom1;
                            pHelperGeom = pFilletGeom0;
                            vOriginalPt = vPt1;
                        }

                        pVertex.StatusOfVertex = IwFilStatus.Processed;


                        //
                        // pVertex is moved to the rail end farther from the corner point.
                        // The other rail end gets a new vertex:
                        // - create the new vertex at vOriginalPt, classified on pOriginalFace
                        // - move pAdjOfOriginalVU from pVertex to the new vertex
                        // - insert a side fillet edge between pVertex and the new vertex, using pHelperGeom
                        // - insert a fillet x fillet edge between the new vertex and its neighbour in the list
                        //

                        IwFilletVertex pFilletVertex0 = pVertex;
                        IwFilletVertex pFilletVertex1 = new IwFilletVertex(m_pPseudoBrep, this);
                        IwAssert.NotNull(pFilletVertex1);
                        pFilletVertex1.Point = vOriginalPt;
                        pFilletVertex1.SetPointClass(IwPointClassType.Face, pOriginalFace);
                        pFilletVertex1.TypeOfVertex = IwFilletVertexType.IW_FV_FILLET_X_FILLET;


                        //
                        // Add the new vertex to m_vVertices just after pVertex, 
                        // or, if pVertex is the last one, just before it.
                        // 

                        bool bAddingNewAboveCurrent = true;
                        int iInsertLocation = iVertex + 1;
                        IwFilletVertex pNextVertexInList = null;
                        if (iInsertLocation < m_vVertices.Size)
                        {
                            pNextVertexInList = m_vVertices[iInsertLocation];
                        }
                        else
                        {
                            // When pVertex is last, the new vertex goes just before it and its
                            // list neighbour is the vertex before that, so at least two vertices
                            // must already exist.
                            iInsertLocation--;
                            bAddingNewAboveCurrent = false;
                            pNextVertexInList = m_vVertices[iInsertLocation - 1];
                        }

                        m_vVertices.InsertAt(iInsertLocation, pFilletVertex1);

                        pFilletVertex0.Remove(pAdjOfOriginalVU);
                        pFilletVertex1.PostInsert(pAdjOfOriginalVU);

                        // The side edge between the two vertices, oriented 
                        // along the list order.
                        IwFilletEdge pSideEdge = null;
                        // Both new edges are oriented to follow the vertex list order, so their
                        // direction flips when the vertex is inserted before pVertex.
                        if (bAddingNewAboveCurrent == true)
                        {
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilletVertex0, pFilletVertex1, out pSideEdge, this);
                        }
                        else
                        {
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilletVertex1, pFilletVertex0, out pSideEdge, this);
                        }

                        pSideEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE);
                        IwFilletEdgeuse pSideEU = (IwFilletEdgeuse)pSideEdge.PrimaryEdgeuse;
                        pSideEU.FilletGeom = pHelperGeom;
                        pSideEdge.SetOriginalFace(pOriginalFace);

                        // Make another edge between the new vertex and its 
                        // neighbour in the list.
                        IwFilletEdge pJumpEdge = null;
                        if (bAddingNewAboveCurrent == true)
                        {
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pFilletVertex1, pNextVertexInList, out pJumpEdge, this);
                        }
                        else
                        {
                            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep, pNextVertexInList, pFilletVertex1, out pJumpEdge, this);
                        }
                        pJumpEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_FILLET);

                        // One side gets the helper geom, the mate gets the rotated geom.
                        IwFilletEdgeuse pJumpEU = (IwFilletEdgeuse)pJumpEdge.PrimaryEdgeuse;
                        pJumpEU.FilletGeom = pHelperGeom;
                        ((IwFilletEdgeuse)pJumpEU.Mate).FilletGeom = pGeomToRotate;

                        // After this decrement the index points at the edge that joins pVertex to
                        // its old neighbour, which is replaced by the side and jump edges.
                        iInsertLocation--;

                        // Remove the edge at that location and replace it. The new edges are 
                        // added in reverse order if we are on the other side of iVertex.
                        IwFilletEdge pNextEdgeInList = m_vEdges[iInsertLocation];
                        m_vEdges.RemoveAt(iInsertLocation);

                        if (bAddingNewAboveCurrent == true)
                        {
                            // The new edges are appended at the end of m_vEdges, not placed at the
                            // removed slot, so edge order no longer matches vertex order.
                            m_vEdges.Add(pSideEdge);
                            m_vEdges.Add(pJumpEdge);
                        }
                        else
                        {
                            m_vEdges.Add(pJumpEdge);
                            m_vEdges.Add(pSideEdge);
                        }

                        // The inserted vertex is skipped so it is not processed again in this
                        // loop.
                        ++iVertex;
                    }
                }
            }
            m_bTopologyAdjusted = true;
        }

        // virtual function
        /// <summary>
        /// The 3x2 corner currently uses a special function for creating the first patch, 
        /// because the topology is different from all the other corner types. 
        /// 
        /// We determine which case is appropriate by looking at the number of edges: 
        /// if it's 6, the concave adjustment added a spur and a setback, 
        /// if it's 4 and this is a 3x2 corner, the extra edges are set aside 
        /// while the base patch is created.
        /// 
        /// The base class function is responsible for
        /// - creating the trim curve edges 
        /// - making all the geometry compatible by executing
        /// MatchConstraints on the vertices ordering from corners to center. 
        /// 
        /// The topology is the same as shown in AdjustTopology, with the added twist 
        /// that it covers a face. 
        /// 
        ///                      |               
        ///                      |               
        ///                      |               
        ///                      |               
        ///                      |               
        ///                      |               
        ///                      |               
        ///                      |               
        ///                    fFC               
        ///                      |               
        ///   _____V_____________|___V___            
        ///          V V         |      VV     
        ///           V  V       |       VV    
        /// fFA         V  V        V   VV  fFB    
        ///             |  V  V    VV  V          
        ///             |   V  V  VV  V           
        ///             |    vVvvvv  V      
        ///             | fFAB    VVvvv  VV     
        ///             |         V    VvvVV  
        ///             |         V        V  
        /// 
        /// </summary>
        public override void CreateCornerPatch()
        {
            int iNumberOfEdges = m_vEdges.Size;
            IwTArray<IwFilletEdge> vFilletXFilletEdges = new IwTArray<IwFilletEdge>(3);
            IwTArray<IwFilletEdge> vPseudos = new IwTArray<IwFilletEdge>(3);
            IwSurface pEndSurface = null;

            // Six edges come from a concave adjustment with spur and setback; four edges on a 3x2
            // corner come from a concave adjustment with only the spur. In both cases the first
            // three edges form the base patch and the rest are set aside.
            if (iNumberOfEdges == 6 ||
                (iNumberOfEdges == 4 && CornerType == IwFilletCornerType.IW_FCR_3_x_2))
            {
                int iEdge;
                for (iEdge = 0; iEdge < 3; iEdge++)
                {
                    vFilletXFilletEdges.Add(m_vEdges[iEdge]);
                }
                for (iEdge = 3; iEdge < m_vEdges.Size; iEdge++)
                {
                    vPseudos.Add(m_vEdges[iEdge]);
                }

                // This is the second iteration of a concave 3x2 corner. 
                // We need to do some additional clean up now.

                if (iNumberOfEdges == 6)
                {
                    IwFilletEdge pRailToCap = null;
                    // For the end patch, m_vEdges briefly holds only the extra edges, so
                    // CreateEndPatch works on the extension loop alone.
                    m_vEdges.ReSet();
                    int iDone = m_vEdges.Append(vPseudos);

                    // Find out which pseudo is the rail extension.
                    IwFilletEdge pThePseudo;
                    for (int iPseudo = 0; iPseudo < vPseudos.Size; ++iPseudo)
                    {
                        pThePseudo = vPseudos[iPseudo];
                        IwAssert.NotNull(pThePseudo);
                        if (pThePseudo.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL_EXTENSION)
                        {
                            pRailToCap = pThePseudo;
                            break;
                        }
                    }
                    IwAssert.NotNull(pRailToCap);
                    IwCurve pCurve = pRailToCap.Curve;
                    IwExtent1d foo = pCurve.NaturalInterval;

                    // The extension is only patched when its approximate length, sampled at 5
                    // points, is more than the 3D tolerance.
                    if (pCurve.ApproximateLength(foo, 5) > m_d3DApproximationTol)
                    {
                        // do end patch on extension and save its surface 
                        // it will be joined to the other patch. We don't want 
                        // to do a second patch on the same edges. 
                        CreateEndPatch();
                        // The end patch surface is kept aside and m_vSurfaces emptied, so the base
                        // patch starts from an empty list and this surface is added back after it.
                        pEndSurface = m_vSurfaces[0];
                        m_vSurfaces.ReSet();
                    }
                    else
                    {
                        // The edge is squeezed to zero length. Drop the first 
                        // pseudo that is neither a side face edge nor the 
                        // rail extension.
                        IwTArray<IwVertex> vVerts = new IwTArray<IwVertex>();
                        pRailToCap.GetVertices(vVerts);

                        // Only the first edge that is neither a side face edge nor the rail
                        // extension is dropped, so the removal is done at most once.
                        for (int iFillEdge = 0; iFillEdge < vPseudos.Size; ++iFillEdge)
                        {
                            IwFilletEdge pFillEdge = vPseudos[iFillEdge];
                            if ((pFillEdge.FilletEdgeType != IwFilletEdgeType.IW_FE_FILLET_X_SIDE_FACE)
                                && (pFillEdge != pRailToCap))
                            {
                                vPseudos.RemoveAt(iFillEdge);
                                break;
                            }
                        }
                    }
                }

                // The base class sees only the three fillet-cross-fillet edges; the extra edges
                // are appended back after the base patch.
                m_vEdges.ReSet();
                int iDone2 = m_vEdges.Append(vFilletXFilletEdges);
            }

            base.CreateCornerPatch();

            if (pEndSurface != null)
            {
                m_vSurfaces.Add(pEndSurface);
            }
            int iDone3 = m_vEdges.Append(vPseudos);
        }

        public override IwFilletCornerType CornerType
        {
            get
            {
                return IwFilletCornerType.IW_FCR_3_x_2;
            }
        }

        // virtual function.
        public override void GetName(string pcMyName)
        {
            // The parameter is passed by value, so this assignment does not reach the caller.
            pcMyName = "IwFillet3x2Corner";
        }

        /// <summary>
        /// This function makes the corner topology of a corner with only 
        /// two angled faces and two other transitions. This is the most common form of 
        /// convex corner. 
        /// 
        /// The corner topology is set up with a facet between the blend and
        /// the angled surface. The extra transition edgeuse will control 
        /// the geometry of the side fillet edgeuse.
        /// 
        ///  ______V_____V______                 
        ///           V  V      VVVV
        /// fFA         V V     VV   VV
        ///              VV            VV fFB
        ///               VV       VV  V
        ///                 V   V   V  |  
        ///                 V  V    V  | 
        ///                 VV fFC  V  |  
        ///                   V     V  |  
        ///                   VvvvvV   | 
        ///                   V   V    | 
        ///                   VvvvvV   | 
        ///                       V    | 
        ///                       V    | 
        ///                       V    | 
        ///                       V 
        ///                   fFAB 
        ///          
        /// </summary>
        public override void MakeCornerTopology()
        {
            IwEdgeuse pOnARail = m_pSolverEUs.GetAt(0);
            IwEdgeuse pOnBRail = m_pSolverEUs.GetAt(1);
            int iNumberOfEUs = m_pAllEUs.Size;

            // A 3x2 corner has at most three edgeuses: the two rails and one more.
            if (iNumberOfEUs > 3)
            {
                IwAssert.Fails();
            }

            double dStangencyCos;
            bool bTangent = my_test_G1_continuity(m_cpVertex,
                                                    pOnARail.Edge,
                                                    pOnBRail.Edge,
                                                    m_dTangencyTolRadians,
                                                    out dStangencyCos);

            // if the two edges are a line and a curve, make the line be the
            // one that is parallel to the coaxial side edgeuse
            if (bTangent)
            {
                IwCurve pEdge0Curve = pOnARail.Edge.Curve;
                IwCurve pEdge1Curve = pOnBRail.Edge.Curve;

                IwVector3d vStart = new IwVector3d();
                IwVector3d vEnd = new IwVector3d();
                if (pEdge0Curve.IsLine(5, m_d3DApproximationTol, out vStart, out vEnd) == false)
                {
                    if (pEdge1Curve.IsLine(5, m_d3DApproximationTol, out vStart, out vEnd) == true)
                    {
                        IwMath.Swap(ref pOnARail, ref pOnBRail);
                    }
                }
            }

            bool bConcave = false;
            // Concavity is only tested for non-tangent rails; tangent rails are blended whether
            // convex or concave.
            if (bTangent == false)
            {
                if (my_check_concavity(m_cpVertex, pOnARail, pOnBRail, null) == true)
                {
                    bConcave = true;
                }
            }

            // Make the fillet geoms of the rails.
            // Note - arbitrarily chose one of the fillets attached to this corner
            // to build rail geom on.

            IwFilletSolver pSolverForARails = FilletExecutive.GetFilletSolverOfEdgeuse(pOnARail);
            IwFilletSolver pSolverForBRails = FilletExecutive.GetFilletSolverOfEdgeuse(pOnBRail);
            IwFilletGeom pHostFGToAddARails = pSolverForARails.FirstFilletGeom;
            IwFilletGeom pHostFGToAddBRails = pSolverForBRails.FirstFilletGeom;

            // Continued below.
            int i;
            for (i = 0; i < iNumberOfEUs; ++i)
            {
                IwEdgeuse pSideEUOfFillet = m_pAllEUs.GetAt(i);
                if (pSideEUOfFillet == pOnARail || pSideEUOfFillet == pOnBRail)
                {
                    continue;
                }

                IwFilletVertex pVertex = new IwFilletVertex(m_pPseudoBrep, this);

                // Find the side edgeuse of the A rail on the other fillet.
                IwEdgeuse pSolverToSideEU;
                // Each non-rail edgeuse gives one rail-cross-edgeuse vertex, so with three
                // edgeuses m_vVertices holds exactly one vertex after this loop.
                pSolverToSideEU = my_find_side_edgeuse(pOnARail, pSideEUOfFillet);
                IwAssert.NotNull(pSolverToSideEU);
                pVertex.SetPointClass(IwPointClassType.Edgeuse, pSolverToSideEU);
                pVertex.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;
                m_vVertices.Add(pVertex);

                // Build the fillet geoms
                int iRailIndex;
                IwFilletEdgeuse pResultEU;
                iRailIndex = pSolverForARails.FindIndexOfRailXSideEdgeuse(pSolverToSideEU);
                pHostFGToAddARails.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex, pVertex,
                    out pResultEU, IwOrientationType.UnknownOrientation, null);

                // The B rail uses the radial mate of the side edgeuse found from the A rail, so
                // both rails meet at the same vertex.
                iRailIndex = pSolverForBRails.FindIndexOfRailXSideEdgeuse(pSolverToSideEU.Radial);
                pHostFGToAddBRails.MakeRailEdgeuse(m_pPseudoBrep, iRailIndex, pVertex,
                    out pResultEU, IwOrientationType.UnknownOrientation, null);
            }

            //
            // continued from above.
            // Make the cross-section fillet geoms. The face on which the rails sit.
            //
            IwEdgeuse pSolverToFacetEU = null;
            IwEdgeuse pEU;
            for (int j = 0; j < 3; ++j)
            {
                pEU = m_pAllEUs.GetAt(j);
                if (pEU != pOnARail && pEU != pOnBRail)
                {
                    pSolverToFacetEU = pEU;
                    break;
                }
            }

            IwFace pFaceOnWhichRailsSit = my_get_face_by_two_edgeuses(
                pOnARail, pOnBRail, pSolverToFacetEU);

            int iRailOnFaceIndex = pSolverForARails.FindIndexOfRailOnFace(pFaceOnWhichRailsSit);
            int iRailOnFaceIndex2 = pSolverForBRails.FindIndexOfRailOnFace(pFaceOnWhichRailsSit);
            // pVertex1 is the only vertex made in the loop above; this relies on there being
            // exactly one non-rail edgeuse.
            IwFilletVertex pVertex1 = m_vVertices[0];
            IwFilletVertex pVertex2 = new IwFilletVertex(m_pPseudoBrep, this);
            pVertex2.SetPointClass(IwPointClassType.Face, pFaceOnWhichRailsSit);
            m_vVertices.Add(pVertex2);

            IwFilletEdgeuse pResultEU1;

            // Only concave, non-bevel corners with a tangency cosine above 0.1 get the
            // three-vertex blend loop; all others get a single edge between two vertices.
            if (bConcave && m_bBevel == false && dStangencyCos > 0.1)
            {

                //
                // Normal blend fillet.
                // 

                m_bBlending = true;
                pVertex2.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                pVertex2.SetMate(0, pVertex1);
                pVertex1.SetMate(0, pVertex2);
                pHostFGToAddARails.MakeRailEdgeuse(m_pPseudoBrep, iRailOnFaceIndex, pVertex2,
                    out pResultEU1, IwOrientationType.UnknownOrientation, null);
                IwFilletVertex pVertex3 = new IwFilletVertex(m_pPseudoBrep, this);
                m_vVertices.Add(pVertex3);
                pVertex3.SetPointClass(IwPointClassType.Face,
                    pFaceOnWhichRailsSit);
                pVertex3.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                pVertex3.SetMate(0, pVertex1);
                pVertex1.SetMate(1, pVertex3);

                pHostFGToAddBRails.MakeRailEdgeuse(m_pPseudoBrep, iRailOnFaceIndex2, pVertex3,
                    out pResultEU1, IwOrientationType.UnknownOrientation, null);
                //
                // The cross-section edges (interior to the fillet)
                // Notice that we have all the parts we need of the topology
                // except the edge between the two blend vertices.
                // 
                IwFilletEdge pNewFilletXSection = null;
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                            pVertex1,
                                            pVertex2,
                                            out pNewFilletXSection,
                                            this);
                pNewFilletXSection.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);

                IwFilletEdgeuse pNewFilletXSectionEU =
                    (IwFilletEdgeuse)pNewFilletXSection.PrimaryEdgeuse;
                IwFilletGeom pGeomForXSection = pSolverForARails.FirstFilletGeom;
                pNewFilletXSectionEU.FilletGeom = pGeomForXSection;

                m_vEdges.Add(pNewFilletXSection);

                // Make the next XS
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                            pVertex2,
                                            pVertex3,
                                            out pNewFilletXSection,
                                            this);
                pNewFilletXSection.SetFilletEdgeType(IwFilletEdgeType.IW_FE_RAIL_RAIL_INTERPOLATION);
                pNewFilletXSection.SetOriginalFace(pFaceOnWhichRailsSit);
                m_vEdges.Add(pNewFilletXSection);

                // Third time's a charm. 
                IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                            pVertex3,
                                            pVertex1,
                                            out pNewFilletXSection,
                                            this);
                pNewFilletXSection.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);

                pNewFilletXSectionEU = (IwFilletEdgeuse)pNewFilletXSection.PrimaryEdgeuse;
                IwFilletGeom pGeomForYSection = pSolverForBRails.FirstFilletGeom;
                pNewFilletXSectionEU.FilletGeom = pGeomForYSection;

                m_vEdges.Add(pNewFilletXSection);
                // The concave blend case has its three edges and must skip the two-vertex edge
                // made at the end.
                return;
            }
            else if (bTangent)
            {
                // Two edges are tangent at each other, blend it even 
                // if it's convex.

                m_bBlending = true;
                pVertex2.TypeOfVertex = IwFilletVertexType.IW_FV_MATE;
                pVertex2.SetMate(0, pVertex1);
                pVertex1.SetMate(0, pVertex2);

                // Rail edgeuses. 
                pHostFGToAddARails.MakeRailEdgeuse(m_pPseudoBrep, iRailOnFaceIndex, pVertex2,
                    out pResultEU1, IwOrientationType.UnknownOrientation, null);
                pHostFGToAddBRails.MakeRailEdgeuse(m_pPseudoBrep, iRailOnFaceIndex2, pVertex2,
                    out pResultEU1, IwOrientationType.UnknownOrientation, null);
            }
            else
            {
                pVertex2.TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_RAIL;

                // Never call RBend for this corner type
                m_bBevel = true;

                // Rail edgeuses. 
                pHostFGToAddARails.MakeRailEdgeuse(m_pPseudoBrep, iRailOnFaceIndex, pVertex2,
                    out pResultEU1, IwOrientationType.UnknownOrientation, null);
                pHostFGToAddBRails.MakeRailEdgeuse(m_pPseudoBrep, iRailOnFaceIndex2, pVertex2,
                    out pResultEU1, IwOrientationType.UnknownOrientation, null);
            }

            //
            // Create the fillet edge between the two side vertices. 
            // This applies to all the cases except the concave blend 
            // case, which already returned at this point. 
            //
            // The pseudobrep had better have two vertices!
            if (m_vVertices.Size != 2)
            {
                IwAssert.Fails();
            }
            IwFilletEdge pFilletEdge = null;
            IwFilletEdge.MakeFilletEdge(m_pPseudoBrep,
                                        m_vVertices[0],
                                        m_vVertices[1],
                                        out pFilletEdge,
                                        this);

            IwFilletEdgeuse pFilletEU = (IwFilletEdgeuse)pFilletEdge.PrimaryEdgeuse;
            // The edge's primary side uses the A rail geom and its mate the B rail geom.
            pFilletEU.FilletGeom = pHostFGToAddARails;
            ((IwFilletEdgeuse)pFilletEU.Mate).FilletGeom = pHostFGToAddBRails;
            pHostFGToAddARails.AddSideFilletEdgeuse(pFilletEU);
            pHostFGToAddBRails.AddSideFilletEdgeuse((IwFilletEdgeuse)pFilletEU.Mate);
            if (m_bBlending == true)
            {
                pFilletEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CROSS_SECTION);
            }
            else
            {
                pFilletEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_FILLET_X_FILLET);
            }
            m_vEdges.Add(pFilletEdge);

            // All done.
        }

        /// <summary>
        /// SqueezeEdge squeezes an edge by selecting one of the two 
        /// vertices attached to the edge and moving its rail vertexuses 
        /// into the other vertex that is attached to the edge. 
        /// The vertex being squeezed must have the status ToBeDeleted. 
        /// Non-rail edges at that vertex and the vertex itself are 
        /// cleared from the corner's lists.
        /// </summary>
        /// <param name="pEdgeToSqueeze"></param>
        public void SqueezeEdge(IwFilletEdge pEdgeToSqueeze)
        {
            IwFilletVertex pVertexForOutgoingEdges =
                (IwFilletVertex)pEdgeToSqueeze.Vertex;
            IwFilletVertex pVertexForIncomingEdges =
                (IwFilletVertex)pEdgeToSqueeze.GetOtherVertex(pVertexForOutgoingEdges);

            // Check the status of the vertex we want to squeeze, 
            // and swap if needed so it is the one marked ToBeDeleted.
            if (pVertexForIncomingEdges.StatusOfVertex != IwFilStatus.ToBeDeleted)
            {
                IwMath.Swap(ref pVertexForOutgoingEdges, ref pVertexForIncomingEdges);
            }
            if (pVertexForIncomingEdges.StatusOfVertex != IwFilStatus.ToBeDeleted)
            {
                IwAssert.Fails();
            }

            IwTArray<IwVertexuse> vVertexUses = new IwTArray<IwVertexuse>();

            // Note that we don't bother to tell the other objects that their points get 
            // into a bad state. They are about to be deleted.
            pVertexForIncomingEdges.GetVertexuses(vVertexUses);
            int iFound;
            int i;
            for (i = 0; i < vVertexUses.Size; ++i)
            {
                IwFilletVertexuse vu = (IwFilletVertexuse)vVertexUses[i];
                IwFilletEdge pEdge = (IwFilletEdge)vu.Edgeuse.Edge;
                // Rail vertexuses move to the surviving vertex so the rails stay connected; every
                // other edge at the squeezed vertex is dropped from the corner.
                if (pEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_RAIL)
                {
                    // A rail. 

                    // Remove and insert into the other vertex.
                    pVertexForIncomingEdges.Remove(vu);
                    pVertexForOutgoingEdges.PostInsert(vu);
                }
                else
                {
                    // Any other edge is cleared from the corner's edge list.
                    bool bFound = m_vEdges.FindElement(pEdge, out iFound);
                    if (!bFound)
                    {
                        IwAssert.Fails();
                    }

                    // List slots are set to null rather than removed, so the indexes of the other
                    // edges and vertices stay unchanged and callers must allow null entries.
                    m_vEdges[iFound] = null;  // Does not delete anything.
                }
            }

            // Clear the squeezed vertex from the corner's vertex list.
            bool b = m_vVertices.FindElement(pVertexForIncomingEdges, out iFound);
            if (!b)
            {
                IwAssert.Fails();
            }
            m_vVertices[iFound] = null;
        }
    }
}
