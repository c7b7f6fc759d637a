/*
 * Handles fillets whose rails roll over onto neighbouring faces. ProcessRollOver walks the
 * curve-class intervals of both rails together. At each interval end that lands on an edge it
 * splits the rails or the fillet geometry, retypes the corner vertices, may swap an offset surface
 * onto the adjacent face, and then rebuilds and trims the geometry. When each rail has a single
 * interval and the corner is N_x_1_CLOSED or 1_x_1, it hands off to ProcessFullRollOver, which
 * cuts one rail once per edge of its face loop and builds a cliff side fillet for each piece.
 * RailEdgeuseIntersect is a separate local solve for where an edgeuse meets a rail on the offset
 * surfaces.
 */
using System;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Fillet
{
	public abstract partial class IwFilletSolver : IwAObject
	{
		/// <summary>
		/// Turns the rail at lRollOverRailIndex into a chain of cliff rails, one piece per edge in
		/// the first loop of the rail's original face, and gives each piece its own side fillet
		/// geometry.
		/// </summary>
		public void ProcessFullRollOver(
			IwFilletGeom pFilletGeom,
			int          lRollOverRailIndex
		)
		{
			// The convexity flag here is the negation of the sector test, unlike in
			// ProcessRollOver. It chooses between the convex intersection path and the concave
			// support-edge path below.
			bool                bConvex     = !GetEdgeuse(0).IsConvexRadialSector(10, false);
			IwFilletBrep        pBrep       = FilletExecutive.PseudoBrep;

			pFilletGeom.FilletGeomType = IwFilletGeomType.IW_FG_CLIFF_ROLLOVER;

			var       pSurface    =  pFilletGeom.FilletSurface;
			IwAssert.NotNull( pSurface );

			var       pRail0      = pFilletGeom.GetRail(lRollOverRailIndex);
			var       pCurve0     = pRail0.Curve;
			IwAssert.NotNull( pCurve0 );
			var       pFace       = pRail0.OriginalFace;
			IwAssert.NotNull( pFace );
			var       pSurface0   = pFace.Surface;
			var       pFaceuse    = pFace.UpwardFaceuse;
			var       activeLoops = new IwTArray<IwLoopuse>(10);
			IwTArray<IwVertex> adjacentVertices = new IwTArray<IwVertex>(20);

			pFaceuse.GetLoopuses( activeLoops );
			// Only the first loopuse of the face is walked; its edgeuses form the chain the rail
			// rolls over.
			var       pArcLoop    = activeLoops[0];
			IwTArray<IwEdgeuse> arcEdgeuses = new IwTArray<IwEdgeuse>();
			pArcLoop.GetEdgeuses( arcEdgeuses );

			// find the arc edgeuse in the arc loop that is attached at the vertex point in pFilletGeom.m_rail0, this is the start edgeuse for steping along the arc edgeuse chain.
			var       pPointOnArcStart   = ((IwFilletVertex)pRail0.Vertex).Point;

			// Running minimum of the solver's solution value over the edges; it starts very large
			// so the first edge that yields a solution is taken.
			var       dMinDist    = 1.7976931348623158e+307;
			var uses = arcEdgeuses.Size;
			IwEdgeuse pStartEdgeuse = null;

			// create a vector
			IwVector3d vStartDir = new IwVector3d();
			IwVector3d[] pCC = new IwVector3d[2];

			for ( var i = 0; i < uses; i++ )
			{
				IwEdgeuse pEdgeuse = arcEdgeuses[i];
				var       pEdge    = pEdgeuse.Edge;

				bool      bIntEdgeHasBothFacesAdjacentToRollOver = false;
				// An edge shared by two faces that are both next to the roll over is not handled
				// by this walk, so it is reported and asserted.
				if (my_test_manifold_tangent_edge(pEdge, out bIntEdgeHasBothFacesAdjacentToRollOver, 1e-06))
				{
					IwAssert.Warning(
						"found an edge in full fillet roll over that is shared by two faces adjacent to the roll over");
					IwAssert.Fails();
				}

				var       pCurve   = pEdge.Curve;
				var       edgeExt  = pEdge.Interval;
				var       pSolns = new IwSolutionArray(16);

				// Finds the closest point on each edge curve to the rail's start point, asking for
				// a single solution.
				pCurve.GlobalPointSolve( edgeExt, IwSolverOperationType.Minimize, pPointOnArcStart, 1e-06, null, null, IwSolutionRequestedType.Single, pSolns );

				if ( pSolns.Size > 0 )
				{
					var       pSoln  = pSolns[0];
					var       dt     = pSoln.m_vStart.m_dSolutionValue;

					// The edge with the smallest value wins, and its first derivative at the
					// closest point is kept to fix the walking direction.
					if ( dt < dMinDist )
					{
						dMinDist     = dt;
						pStartEdgeuse = pEdgeuse;
						pCurve.Evaluate( pSolns[0].m_vStart[0], 1, true, pCC );
						vStartDir = pCC[1];
					}
				}
			}

			var       rail0Interval = pRail0.Interval;
			pCurve0.Evaluate( rail0Interval.Min, 1, true, pCC );
			// Picks the use that runs with the rail. When the rail's start tangent and the edge
			// tangent agree (positive dot), the chosen use must have orientation 0, otherwise 1,
			// and a mismatch switches to the mate. For example, a dot of -0.3 expects orientation
			// 1, so a use with orientation 0 is swapped.
			if ( ( pCC[1].Dot(vStartDir) > 0.0 ? 0 : 1 ) != (int)pStartEdgeuse.Orientation )
			{
				pStartEdgeuse = pStartEdgeuse.Mate;
				IwAssert.NotNull( pStartEdgeuse );
			}

			// now we have the start edgeuse, create the new rail along with a new corner vertex.
			pRail0.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CLIFF_RAIL);
			IwTArray<IwFilletVertex> pNewVertices = new IwTArray<IwFilletVertex>();
			pNewVertices.SetDataSize(uses);

			IwEdgeuse pLastEdgeuse = pStartEdgeuse;

			// Runs uses+1 times. Each pass handles the current edge and cuts the rail, except the
			// final pass (k == uses), which does no split and only builds a side fillet for the
			// last rail piece.
			for ( var k = 0; k <= uses; k++ )
			{
				var       pNextEdgeuse = pLastEdgeuse.CCWEdgeuse;
				IwEdgeuse pRadialUse   = pLastEdgeuse;
				var       pEdgeToSplit = pLastEdgeuse.Edge;

				// The radial use belongs to the neighbouring face across this edge; that face is
				// the side the rail rolls onto.
				pRadialUse   = pRadialUse.Radial;
				var       pSideFace    = pRadialUse.Face;
				IwAssert.NotNull( pSideFace );

				// End vertex of the current edge in walk direction, taken from the next edgeuse's
				// vertexuse; in the concave case it is the far end of the support edge.
				var       pStartRollOverVertex   = pNextEdgeuse.Vertexuse.Vertex;
				IwFilletEdge pNewRail   = null;

				if ( k != uses )
				{
					IwFilletVertex pCornerVertex = null;
					IwFilletEdge   pSupportEdge = null;
					// Cuts pRail0, yielding the corner vertex at the cut and the remaining rail
					// piece, which becomes pRail0 at the end of the pass.
					my_split_rail( pFilletGeom, pRail0, out pCornerVertex, out pNewRail );

					pCornerVertex.TypeOfVertex = IwFilletVertexType.IW_FV_CLIFF_RAIL_X_EDGE;
					// The corner is classed on the CW neighbour of the radial use.
					pCornerVertex.SetPointClass( IwPointClassType.Edgeuse, pRadialUse.CWEdgeuse );
					pNewVertices.Add( pCornerVertex );

					// New pieces go to the other-rails list that matches the side of the rolled
					// rail.
					if ( lRollOverRailIndex == 0 )
						pFilletGeom.m_vOtherRails1.Add(pNewRail);
					else
						pFilletGeom.m_vOtherRails2.Add(pNewRail);

					pNewRail.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CLIFF_RAIL);

					// create the support edge that connects the two new rails on this side edge
					if ( !bConvex )
					{
						var       pTempVertex = new IwFilletVertex(pBrep, null)
						{
							Point = pStartRollOverVertex.Point,
							StatusOfVertex = IwFilStatus.Processed
						};
						IwFilletEdge.MakeFilletEdge(pBrep, pTempVertex, pCornerVertex, out pSupportEdge, null);
						pSupportEdge.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE);
					}
				}

				// the fillet geom object is actually the object that stores the new rail edges whos curves will trim the fillet surface,
				// we don't need to create a new one, but we do have to NULL out its pointer which was already set by the new rail edge's constructor
				// we do not add the new fg to the list at the end of this class because we do not want the new fgs that we create here to be processed by the Solver.

				IwFilletGeom pNewFilletGeom = null;
				
				pRail0.SetFilletEdgeType(IwFilletEdgeType.IW_FE_CLIFF_RAIL);

				// The offset distance is always taken, as a positive value, from the first offset
				// surface, whichever rail rolls.
				var       dOffsetDistance = Math.Abs( GetSurface(0).OffsetDistance );

				CreateCliffRollOverSideFG( pRail0, pEdgeToSplit, pSideFace, bConvex, dOffsetDistance, pNewFilletGeom );

				// Advances to the uncut remainder so the next pass cuts further along the rail.
				if (pNewRail != null)
					pRail0 = pNewRail;

				// crawl the radial structure
				pLastEdgeuse = pNextEdgeuse;

			} // for loop around arc edgeuses

			// This second pass solves each corner only after all pieces exist. Convex corners are
			// solved through the cliff rail against the fillet surface, and concave ones through
			// their support edge.
			for ( var d = 0; d < uses; d++ )
			{
				IwFilletVertex pCornerVertex = pNewVertices[d];

				if (bConvex)
				{
					pCornerVertex.CalcCliffRailIntEdge( pSurface, m_dApproximationTol );
				}
				else
				{
					var       vEdges = new IwTArray<IwEdge>();
					pCornerVertex.GetEdges(vEdges);
					// A concave corner is expected to carry exactly three edges: the two rail
					// pieces and the support edge made above.
					IwAssert.IsTrue( vEdges.Size == 3 );
					IwFilletEdge pSupportEdge = null;
					for  ( var i = 0; i < 3; i++ )
					{
						IwFilletEdge pEdge = (IwFilletEdge)vEdges[i];
						if ( pEdge.FilletEdgeType == IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE )
						{
							pSupportEdge = pEdge;
							break;
						}
					}
					IwAssert.NotNull( pSupportEdge );
					my_compute_support_edge( pSupportEdge, pSurface, m_dApproximationTol, m_dAngleTolerance );
				}
			}
			// The cliff rails are trimmed only after every corner has been solved.
			pFilletGeom.TrimCliffRails();
		}

		/// <summary>
		/// Processes roll over for one fillet geometry, adding to rAdjustedCorners any corner whose
		/// rail-edgeuse vertex was touched, so the caller can revisit it. Blend geometry is
		/// skipped.
		/// </summary>
		public void ProcessRollOver(
			IwFilletGeom                 pFilletGeom,
			IwTArray<IwFilletCorner>     rAdjustedCorners
		)
		{

			if ( pFilletGeom.FilletGeomType == IwFilletGeomType.IW_FG_BLENDS )
				return;

			// compute the 2 curve classes

			IwCurveClass[] pCrvCls = new IwCurveClass[2];
			IwFilletEdge[] pFilletRail = new IwFilletEdge[2];
			
			int[] lCrvClCount  = new int[2];
			for ( int i = 0; i < 2; i++ )
			{
				pFilletRail[i] = pFilletGeom.GetRail( i );
				pCrvCls[i] = pFilletRail[i].CurveClass;
				IwAssert.NotNull( pCrvCls[i] );
				lCrvClCount[i] = pCrvCls[i].Size;
			}

			// With a single interval on each rail, the roll over is decided only by where that
			// interval's midpoint lies. If both lie on edges, rail 1 is chosen because its test
			// runs last.
			if ( lCrvClCount[0] == 1 && lCrvClCount[1] == 1 )
			{
				var       pInterval0 = pCrvCls[0][0];
				var       pInterval1 = pCrvCls[1][0];
				// 999999 marks that neither rail has an edge midpoint; in that case nothing is
				// done.
				int       lGeomRail = 999999;

				if ( pInterval0.MidPointClass.PointClass == IwPointClassType.Edge )
					lGeomRail = 0;

				if ( pInterval1.MidPointClass.PointClass == IwPointClassType.Edge )
					lGeomRail = 1;

				if ( lGeomRail == 999999 )
				{
					return;
				}

				var       pCornerVtx = ((IwFilletVertex)pFilletRail[0].Vertex).FilletCorner;
				IwAssert.NotNull( pCornerVtx );
				var       type = pCornerVtx.CornerType;

				// Only these two corner types get the full roll over; any other type returns with
				// nothing changed.
				if ( type == IwFilletCornerType.IW_FCR_N_x_1_CLOSED || type == IwFilletCornerType.IW_FCR_1_x_1 )
				{
					// perform special "linear rail" solver that only uses the two adjacent offset surfaces
					ProcessFullRollOver( pFilletGeom, lGeomRail );
				}

				return;
			}

			// do shallow copies of the sort of curves we will be needed in the code after this

			bool bConvex = GetEdgeuse(0).IsConvexRadialSector(10, false);
			var       pSurface = pFilletGeom.FilletSurface;
			IwAssert.NotNull( pSurface );

			IwBSSurfOfRevolution pSOR = null;
			// Only the yes/no answer is kept, and the revolution surface built by the test is
			// disposed at once. The flag later steers ReCalcFilletGeom.
			var       bIsSOR = IwBSSurfOfRevolution.IsNurbSurfaceSurfOfRevolution(pSurface, out pSOR, 1.0);
			pSOR?.Dispose();

			IwCurve[] pCurve3d    = new IwCurve[2];
			IwCurve[] pCurveUV = new IwCurve[2];

			// Copies of the rail curves and the surface stay fixed while the rails themselves are
			// split and re-solved in the walk, so split points are read from the starting
			// geometry.
			for ( int i = 0; i < 2; i++ )
			{
				pFilletRail[i].Curve.Copy( out pCurve3d[i] );
				var       pCurve = pFilletRail[i].PrimaryEdgeuse.UVTrimCurvePointer;
				IwAssert.NotNull( pCurve );
				pCurve.Copy( out pCurveUV[i] );
			}

			IwSurface pSurface0 = null;
			pSurface.Copy( out pSurface0 );

			bool bSeparateRail0 = false, bSeparateRail1 = false;
			bool bDualCliffRollOver = false;

			int[] vCurveIndices = new int[2];
			IwEdgeuse pRollOverSideEdgeuse = null;
			IwVertex pRollOverSideVertex = null;
			var       pOtherRails = new IwTArray<IwFilletEdge>();

			IwFilletGeom filletGeom = pFilletGeom;

			// Walks both rails' interval lists together. Each pass handles the interval end that
			// comes first, and the walk stops when either list is used up or after the final pair.
			while ( vCurveIndices[0] < lCrvClCount[0] && vCurveIndices[1] < lCrvClCount[1] )
			{
				bool bStart = vCurveIndices[0] == 0 && vCurveIndices[1] == 0;
				bool bFinal = vCurveIndices[0] == lCrvClCount[0] - 1 && vCurveIndices[1] == lCrvClCount[1] - 1;

				// Snapshot of the offset surfaces at the start of the pass. It is compared below
				// to detect a swapped surface and restored after a tangent roll over.
				IwFilletSolverOffsetsData pOffsetData = new IwFilletSolverOffsetsData();

				GetOffsetsData( pOffsetData );

				IwFilletGeomType lType = IwFilletGeomType.IW_FG_DEFAULT;

				IwFace[] pOrigFace  = new IwFace[2];
				IwEdge[] pRollEdge  = new IwEdge[2];
				bool[] bCliffRail    = new bool[2];
				bool[] bAlreadyCliffRail = new bool[2];
				
				for ( int i = 0; i < 2; i++ )
				{
					var       pEdge = pRollEdge[i];
					pOrigFace[i] = null;
					pRollEdge[i] = null;

					// A rail with a single interval has no roll edge to find.
					if ( lCrvClCount[i] == 1 )
						continue;

					// find the roll over edge that goes with the current interval
					bool bUseCall1 = false;
					// This call may advance the rail's interval index, and it sets the shared side
					// edgeuse and vertex used for cliff handling.
					my_find_rollover_side_edge( pCrvCls[i], ref vCurveIndices[i], pFilletRail[i],
					                            pCurve3d[i], pCurveUV[i], pSurface0, bConvex, out pRollEdge[i], out bCliffRail[i],
					                            out bAlreadyCliffRail[i], out bUseCall1, ref pRollOverSideEdgeuse, ref pRollOverSideVertex );

					if ( pRollEdge[i] == null )
					{
						// if we have not found a roll over edge,  and the surface is a SOR, we still need to continue around closed end SOR to close it off with a corner edge.
						if ( vCurveIndices[i] == lCrvClCount[i] - 1 )
						{
							pRollEdge[i] = pEdge;
							bFinal = vCurveIndices[1] == lCrvClCount[1] - 1;
						}

						continue;
					}

					// When the interval's midpoint lies on an edge, the face across that edge from
					// the rail's original face is the face rolled onto.
					if ( pCrvCls[i][vCurveIndices[i]].MidPointClass.PointClass == IwPointClassType.Edge )
					{
						var       pOriginalFace = pFilletRail[i].OriginalFace;
						IwAssert.NotNull( pOriginalFace );
						var       faces = new IwTArray<IwFace>();
						pRollEdge[i].GetFaces(faces);

						for ( int j = 0; j < faces.Size; j++ )
						{
							if (faces[j] != pOriginalFace)
							{
								pOrigFace[i] = faces[j];
								break;
							}
						}
						IwAssert.NotNull( pOrigFace[i] );

						var       pFaceSurface = pOrigFace[i].Surface;

						// A non-cliff rail or one that is already a cliff rail gives a cliff roll
						// over. Otherwise the rail rolls tangentially and its offset surface is
						// rebuilt on the adjacent face's surface with the same distance, negated
						// together with the orientation when bUseCall1 is set.
						if ( !bCliffRail[i] || bAlreadyCliffRail[i] )
						{
							lType = IwFilletGeomType.IW_FG_CLIFF_ROLLOVER;
						}
						else
						{
							lType = IwFilletGeomType.IW_FG_TANGENT_ROLLOVER;
							var       fNewOffset = m_pSurfaces[i].OffsetDistance;

							if ( bUseCall1 )
							{
								fNewOffset   *= -1.0;
								m_dOrientations[i] *= -1.0;
							}

							m_pSurfaces[i] = new IwOffsetSurface(fNewOffset, pFaceSurface, false);
							m_pSurfaces[i].SetAllowExtension(true);
						}
						filletGeom.FilletGeomType = lType;
					}
				}

				// compute the parameter on the isoparameteric curves at the end of the current curve class interval which wil be used to split the rail curves from the last to the present offset
				var       pCrvIntrv0 = pCrvCls[0][vCurveIndices[0]].Interval;
				var       pCrvIntrv1 = pCrvCls[1][vCurveIndices[1]].Interval;
				var       dMax0 = pCrvIntrv0.Max;
				var       dMax1 = pCrvIntrv1.Max;

				double    dMax  = 0.001;
				double    uvSplit  = 0.0;

				// Without a side edgeuse, the split parameter is the nearer of the two interval
				// ends, and ends within 0.001 count as equal so both rails advance. Example: ends
				// 0.5 and 0.7 give uvSplit 0.5 and advance only rail 0, while ends 0.5 and 0.5005
				// advance both.
				if ( pRollOverSideEdgeuse == null )
				{
					if ( Math.Abs( dMax0 - dMax1 ) < dMax )
					{
						uvSplit = dMax0;
						vCurveIndices[0]++;
						vCurveIndices[1]++;
					}
					else if ( dMax0 < dMax1 )
					{
						uvSplit = dMax0;
						vCurveIndices[0]++;
					}
					else
					{
						uvSplit = dMax1;
						vCurveIndices[1]++;
					}
				}

				// check for exit conditions
				if (pRollEdge[0] == null && pRollEdge[1] == null)
				{
					if (!bFinal)
						continue;
					if (!bDualCliffRollOver)
						return;
				}

				// From here on, a later final pass with no roll edges still finishes the geometry.
				bDualCliffRollOver = true;
				IwFilletGeom pNewGeom = null;
				IwFilletEdge pNewRail0 = null;
				IwFilletEdge pNewRail1 = null;
				IwFilletVertex[] pCornerVertices = new IwFilletVertex[2];

				if ( !bFinal )
				{
					// create the new corner edges that split the rail edges at the end of the current interval
					if ( lType == IwFilletGeomType.IW_FG_CLIFF_ROLLOVER ||
					     (lType == IwFilletGeomType.IW_FG_DEFAULT && !bCliffRail[0] && !bCliffRail[1]) )
					{
						if ( pRollEdge[0] != null )
						{
							my_split_rail( filletGeom, pFilletRail[0], out pCornerVertices[0], out pNewRail0 );
							filletGeom.m_vOtherRails1.Add( pNewRail0 );
						}

						if ( pRollEdge[1] != null )
						{
							my_split_rail( filletGeom, pFilletRail[1], out pCornerVertices[1], out pNewRail1 );
							filletGeom.m_vOtherRails2.Add( pNewRail1 );
						}
					}
					else
					{
						filletGeom.TopologySplit( IwFilletGeomType.IW_FG_DEFAULT, out pNewGeom );
						m_vFilletGeoms.Add( pNewGeom );

						for ( int i = 0; i < 2; i++ )
						{
							var pVertex = pFilletRail[i].Vertex;
							pCornerVertices[i] = (IwFilletVertex)pFilletRail[i].GetOtherVertex( pVertex );
						}

						pCornerVertices[0].SetMate( 0, pCornerVertices[1] );
						pCornerVertices[1].SetMate( 0, pCornerVertices[0] );
					}

					for ( int i = 0; i < 2; i++ )
					{
						// A swapped offset surface means the rail now runs on the adjacent face,
						// so its original face is updated.
						if ( m_pSurfaces[i] != pOffsetData.m_pSurfaces[i] )
						{
							pFilletRail[i].SetOriginalFace( pOrigFace[i] );
						}

						if ( pRollEdge[i] == null )
							continue;

						// Cliff rails, and cases with no side edgeuse, get a rail-edge
						// intersection solve. The guess is the copied rail curve at uvSplit when
						// there is no side edgeuse; otherwise no guess point is given.
						if ( bCliffRail[i] || pRollOverSideEdgeuse == null )
						{
							IwAssert.NotNull( pCornerVertices[i] );
							pCornerVertices[i].TypeOfVertex = IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE;

							if ( pCornerVertices[1 - i] != null )
								pCornerVertices[1 - i].TypeOfVertex =  IwFilletVertexType.IW_FV_MATE;

							IwVector3d? pt = null;

							if ( pRollOverSideEdgeuse == null )
							{
								pCurve3d[i].EvaluatePoint( uvSplit, out IwVector3d evalPoint );
								pt = evalPoint;
							}

							pCornerVertices[i].SetPointClass( IwPointClassType.Edge, pRollEdge[i] );
							my_calc_rail_x_edge( pCornerVertices[i], filletGeom, i, pFilletRail[i], pRollEdge[i], pt );
						}
						else
						{
							// Otherwise the corner is only typed as a cliff corner on the side
							// edgeuse; its support edge is made in the cliff branch below.
							pCornerVertices[i].TypeOfVertex = IwFilletVertexType.IW_FV_CLIFF_RAIL_X_EDGE;
							pCornerVertices[i].SetPointClass( IwPointClassType.Edgeuse, pRollOverSideEdgeuse );
						}
					}
				}
				else
				{
					for ( int i = 0; i < 2; i++ )
					{
						if ( m_pSurfaces[i] != pOffsetData.m_pSurfaces[i] )
							pFilletRail[i].SetOriginalFace( pOrigFace[i] );
					}
				}

				// fix cliffs to hook up with the next fg rails if we have flanges that intercept the continuation edges between the faces
				if ( !bStart )
				{
					for ( int i = 0; i < 2; i++ )
					{
						if ( i == 0 && !bSeparateRail0 )
							continue;

						if ( i == 1 && !bSeparateRail1 )
							continue;

						var       pParentVertex = (IwFilletVertex)pFilletRail[i].Vertex;

						if ( pParentVertex.TypeOfVertex != IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE )
							continue;

						var       pRollEdgeuse = (IwEdge)pParentVertex.PointClassObject;
						IwAssert.NotNull( pRollEdgeuse );			
						var       pt4 = pParentVertex.Point;

						if ( my_test_manifold_tangent_edge( pRollEdgeuse, out bool _, 1e-06 ) )
							my_calc_rail_x_edge( pParentVertex, filletGeom , i , pFilletRail[i], pRollEdgeuse, pt4 );
					}
				}

				// Cliff roll over: only the first rail with a roll edge gets side fillet geometry,
				// because the loop breaks after it.
				if( lType == IwFilletGeomType.IW_FG_CLIFF_ROLLOVER )
				{
					// handle any cliff rail edge creation along side rolls
					for( int i = 0; i < 2; i++ )
					{
						if (pRollEdge[i] == null)
							continue;

						// split up the cliff rail into 2 pieces
						IwFilletGeom pTempGeom = null;

						// A new side edge from the roll-over side vertex to the corner is queued
						// in pOtherRails and solved as a support edge once the fillet surface is
						// rebuilt.
						if ( pRollOverSideEdgeuse != null && !bAlreadyCliffRail[i] )
						{
							// create a side edge from the end of the cliff rail vertex, destined to become a support edge
							IwFilletBrep pBrep = FilletExecutive.PseudoBrep;
							IwFilletVertex pTempVertex = new IwFilletVertex(pBrep, null)
							{
								Point = pRollOverSideVertex.Point,
								TypeOfVertex = IwFilletVertexType.IW_FV_ON_VERTEX,
								StatusOfVertex = IwFilStatus.Processed
							};

							IwFilletEdge pCornerToEndVtxSegment = null;
							IwFilletEdge.MakeFilletEdge( pBrep, pTempVertex, pCornerVertices[i], out pCornerToEndVtxSegment, null );
							pCornerToEndVtxSegment.SetFilletEdgeType(IwFilletEdgeType.IW_FE_ON_EXTEND_EDGE);
							pOtherRails.Add( pCornerToEndVtxSegment );
						}

						pTempGeom = null;
						pFilletRail[i].SetFilletEdgeType(IwFilletEdgeType.IW_FE_CLIFF_RAIL);
						// The distance comes from the snapshot, so it is the one in force before
						// any swap made in this pass.
						var       dOffsetDistance = Math.Abs( pOffsetData.m_pSurfaces[i].OffsetDistance );
						CreateCliffRollOverSideFG( pFilletRail[i], pRollEdge[i], pOrigFace[i], bAlreadyCliffRail[i], dOffsetDistance, pTempGeom );
						break;
					}
				}
				else if ( bStart || bFinal )
				{
					// At the start or final pair, the rail vertex at that end is added to
					// rAdjustedCorners if it is a rail-edgeuse vertex with a corner. Non-tangent
					// passes stop after the first such corner.
					for( int i = 0; i < 2; i++ )
					{
						var pFilletEdge = filletGeom.GetRail( i );
						IwFilletVertex pParentVertex = (IwFilletVertex)pFilletEdge.Vertex;
						if (bFinal)
							pParentVertex = (IwFilletVertex)pFilletEdge.GetOtherVertex(pParentVertex);

						if (pParentVertex.TypeOfVertex != IwFilletVertexType.IW_FV_RAIL_X_EDGEUSE)
							continue;

						IwFilletCorner pCorner = pParentVertex.FilletCorner;
						if ( pCorner == null )
							continue;

						var bAdded = rAdjustedCorners.AddUnique( pCorner );
						if ( lType != IwFilletGeomType.IW_FG_TANGENT_ROLLOVER )
							break;

						pParentVertex.StatusOfVertex = IwFilStatus.Unprocessed;	// set to unprocessed to avoid get slm to work on
						var       pMateVertex = pParentVertex.GetMate(0);

						if ( pMateVertex!= null )
						{ 
							pMateVertex.StatusOfVertex = IwFilStatus.Unprocessed;	// set to unprocessed to avoid get slm to work on
							// Each mate is classed on the adjacent face found for the opposite
							// rail.
							if (i == 0)
								pMateVertex.SetPointClass(IwPointClassType.Face, pOrigFace[1]);
							else
								pMateVertex.SetPointClass(IwPointClassType.Face, pOrigFace[0]);
						}

						// Re-solves the vertex on its edgeuse; a failure to converge is asserted.
						pParentVertex.CalcRailIntEdgeuse(filletGeom);
						if (pParentVertex.StatusOfVertex != IwFilStatus.SolverNotConverge)
							break;

						IwAssert.Fails();
						break;
					}
				}

				// At the end, or when a cliff rail is met, the fillet surface is cleared and
				// rebuilt.
				if ( bFinal || bCliffRail[0] || bCliffRail[1] )
				{
					// mix it up when we hit a cliff edge or at the end (which might be a cliff edge eventually)
					if ( filletGeom.FilletSurface != null )
						filletGeom.SetFilletSurface( null );

					// create biased guesses for all of the cliff edges were about to solve for by shifting the lastly computed out along the original surface normals
					IwVector3d pVertexColinearPoint = filletGeom.GetRail( 0 ).Vertex.Point;
					// The tangent of the copied rail 0 curve at the point nearest rail 0's start
					// vertex steers the rebuild.
					IwSolutionArray pSoln = new IwSolutionArray(4);
					pCurve3d[0].GlobalPointSolve( pCurve3d[0].NaturalInterval, IwSolverOperationType.Minimize, pVertexColinearPoint, 1e-06, null,
					                              null, IwSolutionRequestedType.Single, pSoln );

					if ( pSoln.Size < 1 )
						IwAssert.Fails();

					IwVector3d[] pCC = new IwVector3d[2];
					pCurve3d[0].Evaluate( pSoln[0].m_vStart[0], 1, true, pCC );

					filletGeom.ReCalcFilletGeom( bIsSOR, pCC[1], null );

					// do any splitting and solving for the cliff edges left over from the call to my_calc_rail_x_edge previously
					for ( int j = 0; j < pOtherRails.Size; j++ )
					{
						my_compute_support_edge( pOtherRails[j], filletGeom.FilletSurface, m_dApproximationTol, m_dAngleTolerance );
					}
					pOtherRails.ReSet();

					filletGeom.TrimRailCurves();

					// A tangent roll over restores the offset surfaces saved at the start of the
					// pass, undoing the swap to the adjacent face.
					if ( lType == IwFilletGeomType.IW_FG_TANGENT_ROLLOVER )
						SetOffsetsData( pOffsetData );
				}

				if ( bFinal )
					break;

				// The next pass works on the pieces made here, and the separate flags tell it
				// which rail start vertices to re-solve.
				bSeparateRail0 = bSeparateRail1 = false;

				if (pNewGeom != null)
				{
					filletGeom = pNewGeom;
					pFilletRail[0] = pNewGeom.GetRail(0);
					pFilletRail[1] = pNewGeom.GetRail(1);
					bSeparateRail0 = bSeparateRail1 = true;
				}
				else
				{
					if (pNewRail0 != null )
					{
						pFilletRail[0] = pNewRail0;
						bSeparateRail0 = true;
					}

					if (pNewRail1 != null)
					{
						pFilletRail[1] = pNewRail1;
						bSeparateRail1 = true;
					}
				}
			}
		}

		/// <summary>
		/// Solves locally for where an edgeuse meets the rail of one offset surface, starting from
		/// a guess parameter on the edgeuse. Both outputs start as false and 0, and rTsectPnt is
		/// filled only on success.
		/// </summary>
		public void RailEdgeuseIntersect(
			int             lRailIndex,
			IwEdgeuse       pEdgeuse,
			double          dGuessEdgeParameter,
			out bool        rbFoundIntersection,
			IwTsectPnt      rTsectPnt,
			out double      rdEdgeuseParameter
		)
		{
			rbFoundIntersection = false;
			rdEdgeuseParameter = 0.0;

			if ( m_pSurfaces[0] == null || m_pSurfaces[1] == null )
				IwAssert.Fails();

			var       pEdge = pEdgeuse.Edge;
			var       pEdgeuseCurve = pEdge.Curve;
			var       pEduCurveUV = pEdgeuse.UVTrimCurve;

			// A missing UV trim curve is built and stored on the edgeuse, so later calls reuse it.
			if ( pEduCurveUV == null )
			{
				pEdgeuse.CreateUVTrimCurve(out var pCrvTol, out pEduCurveUV);
				pEdgeuse.SetUVTrimCurve(pEduCurveUV, pCrvTol);
			}

			var       vPt = new IwVector3d();
			// The UV curve is evaluated as a 3D point, and its x and y serve as the UV guess.
			pEduCurveUV.EvaluatePoint( dGuessEdgeParameter, out vPt );
			var       vGuessUVPos = new IwVector2d( vPt.x, vPt.y );

			// Variable bounds are the edgeuse curve's parameter, then u and v over the base
			// surface's domain widened by the extension factor; none of them is periodic.
			var       intervals = new IwExtentNd(GetJacobianSize() + 1);
			intervals[0] = pEduCurveUV.NaturalInterval;
			var       pSurfaceBase = GetSurface(lRailIndex).BaseSurface;
			var       uvDomain = pSurfaceBase.NaturalUVDomain;
			SetupOffsetExtension( pSurfaceBase, ref uvDomain, SurfaceExtensionFactor );
			intervals[1] = new IwExtent1d(uvDomain.Min.x, uvDomain.Max.x);
			intervals[2] = new IwExtent1d(uvDomain.Min.y, uvDomain.Max.y);

			var       bPeriodicity = new IwTArray<bool>(16);
			var       guessT = new IwTArray<double>(16);
			bPeriodicity.Add(false);
			bPeriodicity.Add(false);
			bPeriodicity.Add(false);
			guessT.Add(dGuessEdgeParameter);
			guessT.Add(vGuessUVPos.x);
			guessT.Add(vGuessUVPos.y);

			var       pSurface = GetSurface( lRailIndex );
			IwSurface pOtherSurface = null;
			var       lNumVariables = 3;
			var       lSurface1Index = 1;
			var       lSurface2Index = 0;

			// LoadInitialValues receives these arrays, along with ref slots for the other surface
			// and for the index where that surface's UV pair sits in the solution vector; the copy
			// below reads that index.
			LoadInitialValues( lNumVariables, lRailIndex, pSurface, lSurface1Index, ref pOtherSurface,
			                   ref lSurface2Index, intervals, bPeriodicity, guessT );

			IwTArray<double> T = new IwTArray<double>(16);

			IwLocalSolveNd nDSolve = new IwLocalSolveNd(new IwRailUVCurveIntersectENFO(pEduCurveUV, pEduCurveUV.NaturalInterval,
				pSurface, lRailIndex, this ), intervals, bPeriodicity );

			// The solve uses a very tight accuracy, at most 30 iterations and up to 8 boundary
			// hits; its tolerance adds the edge's own tolerance to the approximation tolerance.
			nDSolve.SetDesiredAccuracy( 1.0e-24 );
			nDSolve.SetBoundaryHandler( IwBoundaryHandlerType.TotalBoundaryHits, 8 );
			nDSolve.SetMaximumItterations( 30 );

			nDSolve.SolveIt( guessT, m_dApproximationTol + pEdge.Tolerance, out bool bIntersects, T );

			if ( bIntersects )
			{
				rbFoundIntersection = true;
				rdEdgeuseParameter = T[0];

				// T holds the edge parameter at 0, this rail's UV at 1 and 2, the other surface's
				// UV starting at lSurface2Index, and any extra variables after that.
				rTsectPnt.m_vUVCurvePV[lRailIndex, 0].x = T[lSurface1Index];
				rTsectPnt.m_vUVCurvePV[lRailIndex, 0].y = T[lSurface1Index + 1];
				rTsectPnt.m_vUVCurvePV[1 - lRailIndex, 0].x = T[lSurface2Index];
				rTsectPnt.m_vUVCurvePV[1 - lRailIndex, 0].y = T[lSurface2Index + 1];
				rTsectPnt.m_dCurveParameter = rdEdgeuseParameter;

				var       j = 0;

				// Any remaining variables go to the user doubles; more than IW_MAX_USER_DOUBLES of
				// them asserts.
				for ( var i = lSurface2Index + 2; i < T.Size; i++ )
				{
					if ( j == IwTsectPnt.IW_MAX_USER_DOUBLES )
						IwAssert.Fails();

					rTsectPnt.m_adUserDoubles[j++] = T[i];
				}
			}
		}
	}
}
