using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{   
    public partial class IwTess : IwAObject
    {
        //  SUPPORTING METHODS

        private void FinishPhase1Caches(IwTArray<IwFace> aFacesToTessellate_,
										IwTArray<IwVertex> aVertices2_,
										IwTArray<IwPolyEdge> aPolyBrep3dUniqueEdges_,
										IwTArray<IwPolyFace> aPolyFaces3d_
										)
		{
			// Both output arrays are cleared first, so on return they hold only this call's unique
			// polyedges and polyfaces.
			aPolyBrep3dUniqueEdges_.ReSet();
			aPolyFaces3d_.ReSet();

			// A poly brep left from an earlier run is disposed before a new one is built, so two
			// runs never share one.
			if (m_pShadowPolyBrep != null)
            {
                m_pShadowPolyBrep.Dispose();
                m_pShadowPolyBrep = null;
            }
			
			// The 3d poly brep tolerance is the brep tolerance over 1000; e.g. a brep tolerance of
			// 0.01 gives 1e-5 for every poly vertex, face and edge made here.
			double dBrepTol = m_pBrep.Tolerance/1000.0;
			//--- Make sure to set the index on the imported brep
			m_pBrep.IDMappersAssignIDsToNewTopology();
			m_pShadowPolyBrep = new IwPolyBrep(dBrepTol);
			if (m_shadowEdgeMap != null)
				m_shadowEdgeMap.Clear();
			else
				m_shadowEdgeMap = new Dictionary<IwEdgeuse, IwPolyEdge>();
	
			IwTArray<IwPolyVertex> apPolyBrepVertices = new IwTArray<IwPolyVertex>(256);
			//--- Operate on the 3d elements entire brep
			for (var i = 0; i < aVertices2_.Size; i++)
			{
				IwVertex pIwVertex = aVertices2_[i];
				// The vertex's UserIndex1 becomes its slot in apPolyBrepVertices; the loop
				// builders below look up poly vertices through it, so it must be set before any
				// face is walked.
				pIwVertex.UserIndex1 = i;

				IwPolyVertex aNewPolyVertex = IwPolyVertex.Recycle(pIwVertex.Point, dBrepTol);
				m_pShadowPolyBrep.VertexListHead.PostInsert(aNewPolyVertex);
				
				aNewPolyVertex.UserIndex1 = i;
				apPolyBrepVertices.Add(aNewPolyVertex);
			}	
			
			IwTArray<IwEdgeuse> aEdgeuses = new IwTArray<IwEdgeuse>(128);
			IwTArray<IwLoopuse> aLoopuses = new IwTArray<IwLoopuse>(32);	

			IwPolyShell pPreviousPolyShell_ = null;

			IwVector3d vAxisForInitialPolyCurves = new IwVector3d();
				
			IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
			IwTArray<IwEdgeuse> aEdgeuses3 = new IwTArray<IwEdgeuse>();
			
			m_pBrep.GetEdges(aEdges);
			foreach (IwEdge cpEdge in aEdges)
			{
				cpEdge.GetEdgeuses(aEdgeuses3);
				foreach(IwEdgeuse cpEdgeuse in aEdgeuses3)
				{
					// Every edgeuse of the brep starts at -1; only edgeuses given a polyedge below
					// get an index of zero or more, and the radial linking later skips all
					// negative values.
					cpEdgeuse.UserIndex1 = -1;
				}
			}

			for (var nO = 0; nO < aFacesToTessellate_.Size; nO++)
			{
				IwFace pFace = aFacesToTessellate_[nO];

				// Grab all the loops of the face's surface.
				pFace.GetUpwardLoopuses(aLoopuses);

				// Every face after the first is handed the first face's shell, so all polyfaces
				// end up in one shell.
				IwPolyFace aPolyFace = new IwPolyFace(dBrepTol, m_pShadowPolyBrep, null, pPreviousPolyShell_);

				// Cache all the new polyFaces created for each IwFace in the brep.
				aPolyFaces3d_.Add(aPolyFace);
				//--- Set the IwPolyFaceAux base index on the imported brep POINTER
				pFace.UserIndex1 = (aPolyFaces3d_.Size - 1);

				if (nO == 0)
				{
                    pPreviousPolyShell_ = aPolyFace.PolyShell;
				}
					
				for (int nI = aLoopuses.Size, nQ = 0; nQ < nI; nQ++)
				{
					IwPolyLoop aPolyNewLoop;
					aPolyFace.StartEdgeLoop(out aPolyNewLoop);
						
					IwLoopuse pLoopuseFromFace = aLoopuses[nQ];

					//--- Collect vertices and edges from this face's loop 
					pLoopuseFromFace.GetEdgeuses(aEdgeuses);

					int nSize = aEdgeuses.Size;
					IwPolyEdge pPreviousPolyEdge = null;
					IwPolyVertex pNextPolyVertex = null;

					//--- This is a loop of single vertex - make a tiny PolyBrep UVedge
					if (nSize == 0)
					{
						IwVertex uselessVertex = pLoopuseFromFace.Vertexuse.Vertex;
						aPolyNewLoop.AddEdge(dBrepTol, 
							                 uselessVertex.Point, uselessVertex.Point,
													apPolyBrepVertices[uselessVertex.UserIndex1], 
													apPolyBrepVertices[uselessVertex.UserIndex1],
													m_pShadowPolyBrep, 
													out pPreviousPolyEdge, 
													ref vAxisForInitialPolyCurves, 
													pNextPolyVertex, 
													out pNextPolyVertex);
					}
					else
					{
						IwEdgeuse[] edgeUsePointerArray = aEdgeuses.DataArray;
						for (int nZ = 0 ; nZ < nSize; nZ ++)
						{
							IwEdgeuse pEdgeu = edgeUsePointerArray[nZ];
							IwVertex ver1 = pEdgeu.Vertexuse.Vertex;
							IwVertex ver2 = pEdgeu.Edge.GetOtherVertex(ver1);

							aPolyNewLoop.AddEdge(dBrepTol, ver1.Point, ver2.Point, apPolyBrepVertices[ver1.UserIndex1], 
												 apPolyBrepVertices[ver2.UserIndex1],  
												m_pShadowPolyBrep, out pPreviousPolyEdge, 
											ref vAxisForInitialPolyCurves, pNextPolyVertex, out pNextPolyVertex);

							// Cache information to for QP setup and postprocessing of the 
							// tessellation UV points
							TessAux pEdgeFirstIntervalData = new TessAux();
							pEdgeFirstIntervalData.edgeuse = pEdgeu;
							pEdgeFirstIntervalData.interval = new IwExtent1d(0.0,1.0);
							// Every polyedge made from an edgeuse carries a TessAux over the full
							// 0..1 interval; the radial linking below reads the edgeuse back from
							// it.
							pPreviousPolyEdge.m_pAuxData = pEdgeFirstIntervalData;
								
							// UserIndex1 is the polyedge's slot in aPolyBrep3dUniqueEdges_. The
							// mate gets a negative mark, so it is skipped in the radial pass
							// unless its own face later sets it to a real index.
							pEdgeu.UserIndex1 = aPolyBrep3dUniqueEdges_.Size;
							pEdgeu.Mate.UserIndex1 = -99999999;
							aPolyBrep3dUniqueEdges_.Add(pPreviousPolyEdge);  

							// Cache the polyedge for use by other loops in the face.
							m_shadowEdgeMap.Add(pEdgeu, pPreviousPolyEdge);
						}
					}
				}
			}
			
			//--- Link the polyedges of all uses of the same brep edge into a radial cycle.
			IwTArray<IwPolyEdge> aRadialPolyEdges = new IwTArray<IwPolyEdge>();
			HashSet<IwPolyEdge> appPointers = new HashSet<IwPolyEdge>();
			// The set makes each radial cycle be built once: the first polyedge seen and every
			// radial found from it are added.
			foreach (IwPolyEdge curPolyEdge in aPolyBrep3dUniqueEdges_)
			{
				if (!appPointers.Contains(curPolyEdge))
				{
					bool bResult1 = appPointers.Add(curPolyEdge);
					GetTessAuxFromShadowPE(curPolyEdge).edgeuse.Edge.GetEdgeuses(aEdgeuses);
					int nEdgeuses = aEdgeuses.Size;
					IwEdgeuse[] aEdgeuseArray = aEdgeuses.DataArray;
					aRadialPolyEdges.ReSet();
					for (int nE = 0; nE < nEdgeuses; nE++)
					{
						IwEdgeuse pRadialEdgeuse = aEdgeuseArray[nE];
						if (pRadialEdgeuse.UserIndex1 >= 0)
						{
							IwPolyEdge pRadialPolyEdge = aPolyBrep3dUniqueEdges_[pRadialEdgeuse.UserIndex1];
							aRadialPolyEdges.Add(pRadialPolyEdge);
							bool bResult2 = appPointers.Add(pRadialPolyEdge);
						}
					}
					//--- Close the cycle back to the first polyedge
					aRadialPolyEdges.Add(aRadialPolyEdges[0]);
					int nRadials = aRadialPolyEdges.Size;
					for (int nR = 0; nR < nRadials - 1; nR++)
					{
						IwPolyEdge pThisPolyEdge = aRadialPolyEdges[nR];
						IwPolyEdge pNextPolyEdge = aRadialPolyEdges[nR + 1];
						pThisPolyEdge.m_pNextRadialE = pNextPolyEdge;
						pNextPolyEdge.m_pLastRadialE = pThisPolyEdge;
					}
				}
			}
		}

		/// <summary>
		/// Thread worker: builds caches for faces startFace to endFace inclusive; both bounds are
		/// indexes into dat.faces.
		/// </summary>
		public static object DoCreateCacheWork(object data)
		{
			ThreadedCreateCache dat = (ThreadedCreateCache)data;
			for (int i = dat.startFace; i <= dat.endFace; i++)
			{
				dat.tess.CreateFaceTessCache(dat.faces[i]);
			}
			return null;
		}

		/// Given a brep, sets up the preliminary topology needed before the actual tessellation starts.
        public virtual void Phase1SetupBrepMT(IwBrep pBrepUsedForTessellation,
                                              ParallelOptions parallelOpt,
                                              out bool rbSomeFacesFailedToTessellate, 
			                                  IwTArray<IwFace> pOptFacesToTessellate)
		{
			IwTArray<IwVertex> aVertices = new IwTArray<IwVertex>();
			pBrepUsedForTessellation.GetVertices(aVertices);		
			foreach (IwVertex v in aVertices)
			{
				// Reset every vertex of the brep so a stale UserIndex1 from an earlier run never
				// matches; FinishPhase1Caches sets real indexes only for vertices of faces being
				// tessellated.
				v.UserIndex1 = -9999;
			}
			
			rbSomeFacesFailedToTessellate = false;

            IwAssert.NotNull(pBrepUsedForTessellation);
			m_pBrep = pBrepUsedForTessellation;
            m_pBrep.EditingEnabled = true;
            m_pBrep.MakeComposites = true;
			
			// Clean out data left from previous mesh runs
			foreach (KeyValuePair<IwFace, IwTessSrfCache> fc in m_faceCaches)
			{
				fc.Value.Dispose();
			}
			m_faceCaches.Clear();
			
			IwTArray<IwFace> aFacesToTessellate = new IwTArray<IwFace>(64);
			if (pOptFacesToTessellate != null)
            {
				int nAppended = aFacesToTessellate.Append(pOptFacesToTessellate);
            }
			else
            {
				m_pBrep.GetFaces(aFacesToTessellate);
            }
			
			IwTArray<IwEdge> aAllEdges = new IwTArray<IwEdge>(256);
			IwTArray<IwEdge> aTempEdges = new IwTArray<IwEdge>(256);
			IwTArray<IwFace> aAdjFaces = new IwTArray<IwFace>(256);
			IwTArray<IwVertex> aVertices2 = new IwTArray<IwVertex>(256);
			IwTArray<IwVertex> aTempVertices = new IwTArray<IwVertex>(256);
			// One set holds faces, edges and vertices together, so each topology item is collected
			// just once.
			HashSet<IwTopology> foundApplicationPointers = new HashSet<IwTopology>();

			//--- Get all the vertices and edges of the faces we tessellate.
			for (int nO = 0; nO < aFacesToTessellate.Size; nO++)
			{
				IwFace pF = aFacesToTessellate[nO];
				bool bResult1 = foundApplicationPointers.Add(pF);
                pF.GetEdges(aTempEdges);
                
				foreach (IwEdge pEdge in aTempEdges)
				{
					if (!foundApplicationPointers.Contains(pEdge))
					{
						bool bResult2 = foundApplicationPointers.Add(pEdge);
						aAllEdges.Add(pEdge);
					}
				}
				pF.GetVertices(aTempVertices);
				
				int aTempVerticesSize = aTempVertices.Size;
				for (int nItr = 0; nItr < aTempVerticesSize; nItr++)
				{
					IwVertex pVertex = aTempVertices[nItr];
					if (!foundApplicationPointers.Contains(pVertex))
					{
						bool bResult3 = foundApplicationPointers.Add(pVertex);
						aVertices2.Add(pVertex);
					}
				}
			}
			
			// Apart from the default algorithm, faces next to any collected edge are tessellated
			// too. Only the edges of the first faces are walked, so this adds one ring of
			// neighbours and does not grow further.
			if (TessellationAlgorithm != IwTessAlgorithmType.Default)
			{
				//--- Add the faces adjacent to the collected edges.
				int nI = 0;
                while (nI < aAllEdges.Size)
                {
                    IwEdge iwEdge = aAllEdges[nI];
                    iwEdge.GetFaces(aAdjFaces);
                    int nJ = 0;
                    while (nJ < aAdjFaces.Size)
					{
						IwFace pAdjFace = aAdjFaces[nJ];
						if (!foundApplicationPointers.Contains(pAdjFace))
						{
							// Found an adjacent face we haven't done before, save it in a face array and add to the found list.
							bool bResult1 = foundApplicationPointers.Add(pAdjFace);
							aFacesToTessellate.Add(pAdjFace);
							
							// Look at this new face's vertices and save those we don't have already found
							pAdjFace.GetVertices(aTempVertices);	
							
							for (int nItr = aTempVertices.Size, nJtr = 0; nJtr < nItr; nJtr++)
							{
								IwVertex pVertex = aTempVertices[nJtr];
								if (!foundApplicationPointers.Contains(pVertex))
								{
									bool bResult2 = foundApplicationPointers.Add(pVertex);
									aVertices2.Add(pVertex);
								}
							}
						}
						nJ++;
					}
                    nI++;
                }
			}
			
			int nThreadStartFaceIndex = 0;
			int nThreadLastFaceIndex = 0;
			int nThreadFailedFaces = 0;
						
			int i0 = aFacesToTessellate.Size;
			// With no faces there is nothing to cache and nothing below may run, since the later
			// steps index into the face and polyface arrays.
			if (i0 == 0)
				return;
			// Per-face caches must all exist before FinishPhase1Caches and the edge tessellation,
			// which read them.
			ParallelLoopResult ret = Parallel.For(0, i0, parallelOpt, nFace => CreateFaceTessCache(aFacesToTessellate[nFace]));

			// Create preliminary topology and geometry arrays.  These should be the real vertices and edges at the
			// topologically correct locations on the boundaries of the surface UV domains.
			IwTArray<IwPolyEdge> aPolyBreps3dEdgesLastRadiusEWasNull = new IwTArray<IwPolyEdge>(16);
			IwTArray<IwPolyEdge> aPolyBrep3dUniqueEdges = new IwTArray<IwPolyEdge>(512);
            IwTArray<IwPolyFace> aFacesPoly3d = new IwTArray<IwPolyFace>(aFacesToTessellate.Size);
			FinishPhase1Caches(aFacesToTessellate, aVertices2, aPolyBrep3dUniqueEdges, aFacesPoly3d);
			
			HashSet<IwPolyEdge> appPointers = new HashSet<IwPolyEdge>();//--- This one used for CC algorithms only
			if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
			{
				// Corner cutting subdivides each radial cycle once; all radials of an edge are
				// marked before the subdivide call.
				for (int i1 = aPolyBrep3dUniqueEdges.Size, i2 = 0; i2 < i1; i2++)
				{
					IwPolyEdge iwPolyEdge = aPolyBrep3dUniqueEdges[i2];
					if (!appPointers.Contains(iwPolyEdge))
					{
						iwPolyEdge.GetAllRadials(aPolyBreps3dEdgesLastRadiusEWasNull);
						for (int i3 = aPolyBreps3dEdgesLastRadiusEWasNull.Size, i4 = 0; i4 < i3; i4++)
						{
							bool bResult = appPointers.Add(aPolyBreps3dEdgesLastRadiusEWasNull[i4]);
						}
						IsoEdgeSubdivide(iwPolyEdge, appPointers);
					}
				}
			}			
			
			// The unique polyedge list is fetched again because the subdivision above can add
			// polyedges.
			m_pShadowPolyBrep.GetUniquePolyEdges(aPolyBrep3dUniqueEdges);
			int i3_ = aPolyBrep3dUniqueEdges.Size;

			Dictionary<IwEdge, Int32> edgeToSegmentCountMap = null;
			if ((TessellationAlgorithm == IwTessAlgorithmType.Default) || (TessellationAlgorithm == IwTessAlgorithmType.QuadPavingForsubDProfile))
            {
				edgeToSegmentCountMap = new Dictionary<IwEdge, Int32>();
				IwQuadTessellator.ComputeEdgeSubdivisions(aFacesToTessellate, 
							                              m_rSurfaceTess.m_dMaxEdgeLength3D, 
													      m_rSurfaceTess.m_dAngleToleranceDegrees, 
													      edgeToSegmentCountMap);
            }

			// Each of these re-tessellates a single 3d polyedge with a "TessAux" object
			// added as the user data to the 3d polyedge.
			for (int i4_ = 0; i4_ < i3_; i4_ ++)
			{
				IwPolyEdge iwPolyEdge = aPolyBrep3dUniqueEdges[i4_];
				TessellatePolyEdge(iwPolyEdge, null, edgeToSegmentCountMap);
			}
		
			// For sub-d profiles, we can get away with the subdivision at the edges and skip all the rest
			// of the tessellation simplification, which is quite expensive.
			if (TessellationAlgorithm == IwTessAlgorithmType.QuadPavingForsubDProfile)
			{
				return;
			}
			
			double dNoRadial3DSegEndAngDgrsLimit = 1.1d;

			IwTArray<IwPolyEdge> tmpPolyEdgeArray = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> tmpPolyEdgeArrayV2 = new IwTArray<IwPolyEdge>();
			// Fetched once more, since TessellatePolyEdge can change the set of polyedges.
			m_pShadowPolyBrep.GetUniquePolyEdges(aPolyBrep3dUniqueEdges);
			for (int i6 = aPolyBrep3dUniqueEdges.Size, i7 = 0; i7 < i6; i7++)
			{
				IwPolyEdge iwPolyEdge2 = aPolyBrep3dUniqueEdges[i7];
				IwStatus nErr = SubdividePolyEdgeUsingCaches(appPointers, iwPolyEdge2, dNoRadial3DSegEndAngDgrsLimit, tmpPolyEdgeArrayV2, tmpPolyEdgeArray);
			}
			bool bThreadSuccess = false;
			int iRunCounter = 0;

			//--- Runs up to three passes until all faces merge successfully
			while (iRunCounter < 3)
			{
				bThreadSuccess = true;
				int newResult = aFacesToTessellate.Size;
				ParallelLoopResult ret2 = Parallel.For(0, newResult, parallelOpt, kk =>
				{
					IwPolyBrepMerger pIwPolyBrepMerger = null;
					IwStatus iStat = MergeQuadRegionPolyFace(aFacesPoly3d[kk], ref pIwPolyBrepMerger);
					if (iStat != IwStatus.Success)
					{
						bThreadSuccess = false; //--- Another pass is needed
					}
				});
				if (bThreadSuccess)
					break;
				++iRunCounter;
			}
			
			//--- Ensure that any self-intersecting loops are tessellated as quads.
			if (TessellationAlgorithm == IwTessAlgorithmType.Default)
			{
				IwStatus iStat = IwQuadTessellator.PrepareLoopBoundaries(m_pShadowPolyBrep, m_rSurfaceTess.m_dMaxEdgeLength3D, null);
			}
		}

		/// <summary>
		/// Merges the subdivided 3D boundary of one face (its polyface in the shadow poly brep) into
		/// the face's UV poly brep, built anew by RefineFaceUVSegments. The face is found through the
		/// edgeuses the polyface's edges carry. rpMerger is made when null and keeps the face and
		/// whether the boundary had to be refined. The status is Error when no face is found, when
		/// the UV poly brep cannot be built, or when it was refined, so that the caller merges again.
		/// </summary>
		private IwStatus MergeQuadRegionPolyFace(IwPolyFace polyFace3d, ref IwPolyBrepMerger rpMerger)
		{
			if (rpMerger == null)
				rpMerger = new IwPolyBrepMerger();
			rpMerger.m_pFace = null;
			rpMerger.m_bRefinementDone = false;
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			polyFace3d.GetPolyEdges(polyEdges);
			for (int i = 0; i < polyEdges.Size && rpMerger.m_pFace == null; i++)
			{
				TessAux aux = GetTessAuxFromShadowPE(polyEdges[i]);
				if (aux != null && aux.edgeuse != null)
					rpMerger.m_pFace = aux.edgeuse.Face;
			}
			if (rpMerger.m_pFace == null || !m_faceCaches.ContainsKey(rpMerger.m_pFace))
				return IwStatus.Error;
			IwStatus status = RefineFaceUVSegments(rpMerger.m_pFace, m_pShadowPolyBrep, polyFace3d, out rpMerger.m_bRefinementDone);
			if (status != IwStatus.Success || rpMerger.m_bRefinementDone)
				return IwStatus.Error;
			return IwStatus.Success;
		}

		public void InsertInteriorVertices(IwPolyBrep polyBrep, IwTessSrfCache cache)
		{
			IwExtent2d natuvDomain = cache.Surface.NaturalUVDomain;
			
			IwTArray<int> boundaryNodes = new IwTArray<int>();
			cache.FindUVNodesOfClass(natuvDomain, IwNodeClassType.OnBoundary, boundaryNodes);
			
			// Find any boundary nodes adjacent to the tree's lower left node that are on the boundary---these are
			// the missing vertices on the boundary quad that may not be integrated into the polygon yet.
			IwTArray<IwVector3d> verticesToAdd = new IwTArray<IwVector3d>();
			IwTreeLightNodeRef<int>[] pTreeNodes = cache.Tree.GetNodeArray();
			IwAuxDataRef[] fullGridNodesData = cache.GetAuxArray();
			IwTArray<int> aNeighborsOfLowerLeftCornerNode = new IwTArray<int>();

			foreach (int nodeIndex in boundaryNodes)
			{
				int nAuxIndex = pTreeNodes[nodeIndex].m_pData;
				IwExtent2d auxDomain = fullGridNodesData[nAuxIndex].m_sUVDomain;
				IwVector2d auxUvMin = auxDomain.Min;
					
				// Only nodes whose lower-left corner is inside the natural domain are tested;
				// corners on the domain border are already part of the boundary.
				if (natuvDomain.IsPoint2dOnBoundary(auxUvMin) == false)
				{
					IwExtent2d shrinkDom = new IwExtent2d(auxUvMin);
					// A tiny box of 1e-10 on each side around the corner picks up the nodes that
					// touch it.
					shrinkDom.ExpandAbsolute(1.0e-10, 1.0e-10);
					cache.FindUVNodesOfClass(shrinkDom, IwNodeClassType.OnBoundary, aNeighborsOfLowerLeftCornerNode);
					
					// Four boundary nodes meeting at one corner mark a vertex that is missing from
					// the polygon.
					if (aNeighborsOfLowerLeftCornerNode.Size == 4)
						// Found all four neighbors---likely that this is the missing vertex on the boundary.
						verticesToAdd.Add((IwVector3d)auxUvMin);
				}
			}
			
			IwTArray<IwPolyFace> facePolysByDist = polyBrep.GetPolyFaces();
			
			foreach (IwVector3d uvPointToAdd in verticesToAdd)
			{
				// Find the specific face that the point lies in.
				foreach (IwPolyFace uvPolyFace in facePolysByDist)
				{
					uvPolyFace.PointInPolygon(uvPointToAdd, out bool isInsidePoly, false);

					if (isInsidePoly == true)
					{
						uvPolyFace.ClosestEdgeOrVertex(uvPointToAdd, out IwVector3d closestPoint, out IwPolyEdge pClosestEdge, out IwPolyEdge pPrevEdgeOfClosestEdge);
						// A new single-vertex loop is made only when no edge or vertex lies within
						// the face tolerance, so existing vertices are not duplicated.
						if (uvPointToAdd.DistanceBetween(closestPoint) > uvPolyFace.Tolerance)
						{
							//--- There's no vertex nearby, so we make a new single-vertex closed loop here.
							uvPolyFace.MakeSingleVertexLoop(uvPointToAdd, polyBrep.Tolerance,
							                                    out IwPolyVertex pUselessPolyVertex2,
								                                out IwPolyEdge outUselessPolyEdge2,
								                                out IwPolyLoop outUselessPolyLoop2);
						}
					}
				}
			}
		}
		
		//--- Builds the tessellation tree of the face's cache and adds its quad boundaries.
        public virtual IwStatus Phase2CreateFacePolygons(IwFace pFace)
        {
			// Returns Error when no cache was built for the face, so callers must run Phase 1 on
			// this face first.
			if (m_faceCaches.ContainsKey(pFace) == false)
			{
				return IwStatus.Error;
			}
			IwTessSrfCache pCache = m_faceCaches[pFace];
	
			if (pCache == null)
			{
				Console.WriteLine("NULL CACHE");
				return IwStatus.Error;
			}
			
			try
			{
				pCache.BuildTree();
			}
			catch
			{
				Console.WriteLine("Build Tree failed");
				return IwStatus.Error;
			}
			
			if (AddQuadBoundaries(pFace) != IwStatus.Success)
			{
				Console.WriteLine("Add quad boundaries failed");
				return IwStatus.Error;
			}
			return IwStatus.Success;
        }
		
		/// Deletes the cache created by Phase2CreateFacePolygons. This is to free up memory after Phase3 is completed.
		public virtual void Phase3DeleteFacePolygons(IwFace pFace)
        {
			IwTessSrfCache pCache = null;
	
			// The lock covers only the map lookup and removal; Dispose runs outside it to keep the
			// lock short.
			lock (m_faceCaches)
			{
				if(m_faceCaches.ContainsKey(pFace))
				{
					pCache = m_faceCaches[pFace];
					if (pCache != null)
					{
						bool status = m_faceCaches.Remove(pFace);
					}
				}
			}
		
			if(pCache != null)
				pCache.Dispose();
        }

		// For a given face, computes the relevant segmentation of all UV boundaries and interation points.
		public IwStatus RefineFaceUVSegments(IwFace pFace, IwPolyBrep polyBrep3d, IwPolyFace polyFace3d, out bool rbRefinementDone)
		{
			rbRefinementDone = false;

			IwTessSrfCache cache = m_faceCaches[pFace];
			IwAssert.NotNull(cache);

			// Make linear tolerance proportional to size of UV-domain diagonal. 
			double dLinearTolerance = 9.999999999999999e-11;
			// The base tolerance is scaled by the UV diagonal; e.g. a 3 by 4 domain has diagonal
			// 5, giving about 5e-10.
			dLinearTolerance *= pFace.UVDomain.DiagonalVector.Length();

			// Clean old data while first, just in case...
			if (cache.m_pUVPolyBrep != null)
			{
				// When a UV poly brep is already cached, its tolerance replaces the scaled one
				// before that brep is disposed.
				dLinearTolerance = cache.m_pUVPolyBrep.Tolerance;
				cache.m_pUVPolyBrep.Dispose();
				cache.m_pUVPolyBrep = null;
			}
			
			// A floor of 1e-10 keeps the tolerance above zero, for example when the UV domain is
			// degenerate.
			dLinearTolerance = Math.Max(dLinearTolerance, 0.0000000001);
			
			IwPolyBrep UVpPolyBrep;
			IwTArray<IwPolyFace> allPolyFaces = new IwTArray<IwPolyFace>();

			// If tessellating a periodic surface, first build composite loops to handle
			// separate pieces of the same loop.
			IwPeriodicUVDomain uvPeriodicData = pFace.Surface.PeriodicUVDomain;

			bool bIsUPeriodic = uvPeriodicData.UInterval.IsFullPeriod;
			bool bIsVPeriodic = uvPeriodicData.VInterval.IsFullPeriod;
			
			// Make full - period composites along U and V boundaries
			if(bIsUPeriodic || bIsVPeriodic)
			{
				if(IwStatus.Success != MakePolygonWithUVComposites(pFace, polyBrep3d, polyFace3d, dLinearTolerance, out UVpPolyBrep, allPolyFaces))
				{
					return IwStatus.Error;
				}
			}
			else
			{
				IwPolyFace allPolyFace;
				if(IwStatus.Success != MakePolygon(pFace, polyBrep3d, polyFace3d, dLinearTolerance, out UVpPolyBrep, out allPolyFace))
				{
					return IwStatus.Error;
				}
				allPolyFaces.Add(allPolyFace);
			}

			foreach (IwPolyFace polyFace in allPolyFaces)
			{
				bool bAreCurvesIntersecting = false;
				CheckPolygonIntersections(polyFace, bAreCurvesIntersecting);
				
				bool bNestingViolation = false;
				if (IwStatus.Success != CheckPolygonNesting(polyFace, bNestingViolation))
				{
					return IwStatus.Error;
				}
				
				// Crossing curves or a nesting violation set rbRefinementDone; only a failed
				// nesting check ends the call with an error.
				if (bAreCurvesIntersecting || bNestingViolation)
				{
					rbRefinementDone = true;
				}
			}

			// Cache immediately for use later.
			cache.m_pUVPolyBrep = UVpPolyBrep;	
			
			return IwStatus.Success;
		}

		// Helper used to remove redundant vertices on a procedure.
		public static void RemoveTopologicalVertex(IwPolyVertex pVertexToRemove)
		{
			IwAssert.Fails();

			IwPolyEdge crPolyEdge = pVertexToRemove.FirstPolyEdge;
			IwAssert.NotNull(crPolyEdge);
			IwPolyBrep crPolyBrep = crPolyEdge.PolyBrep;					

			IwEdgeuse pUvEdgeUse = GetEdgeuseOfUVPolyEdge(crPolyEdge);
			IwAssert.NotNull(pUvEdgeUse);								
			IwEdge pUvEdge = pUvEdgeUse.Edge;								
			IwAssert.NotNull(pUvEdge);									
			IwVertexuse pVertexUVvu = GetPolyEdgeVU(crPolyEdge);
	
			if (pVertexUVvu != null)
			{
				IwVertex pUvVertex = pVertexUVvu.Vertex;
				IwBrep pParentBrep = pUvVertex.Brep;
				// Only a topological vertex is deleted from the UV brep, and only when a vertexuse
				// was found.
				if (pUvVertex.IsTopologicalVertex())
				{
					pParentBrep.DeleteTopologicalVertex(pUvVertex, pUvEdge);		
				}
			}
			IwTArray<IwPolyEdge> aPolyEdges_BEING_CREATED_IN_THIS_CALL = new IwTArray<IwPolyEdge>(16);
			crPolyBrep.DeleteTopologicalVertex(pVertexToRemove, aPolyEdges_BEING_CREATED_IN_THIS_CALL);
		}
		
		
		//Scale the supplied vector until its length is the 3D length of the supplied UV vector at the 
		//given UV point.  If the surface is NULL, assume that we are working in 3D
		public static IwVector3d ScaleUVVecTo3DLength(IwSurface cpSurface, IwVector3d crUVPoint, 
												      double d3DLength, IwVector3d crUVVector)
		{
			IwVector3d aVec = new IwVector3d();
			// With no surface the vector is scaled directly in 3d: a (3,4) vector with length 10
			// becomes (6,8).
			if (cpSurface == null)	
			{
				aVec = crUVVector;
				aVec.Unitize();
				aVec *= d3DLength;			
				return aVec;
			}
		
			IwVector3d aPoint = new IwVector3d(),
			  aUDeriv = new IwVector3d(),
			  aVDeriv = new IwVector3d();
		
			//Eval 1st derivatives at UV point
			IwVector2d aEvalUVPoint = new IwVector2d(crUVPoint.x, crUVPoint.y);
			cpSurface.Evaluate1stDerivatives(aEvalUVPoint, true, true, out aPoint, out aUDeriv, out aVDeriv);
	
			aVec = crUVVector;
			aVec.Unitize();

			double dUVLength;
			// The 3d length of a unit UV step is |Su*u + Sv*v|; if that is 2 and the wanted length
			// is 1, the UV vector is scaled to length 0.5.
			IwVector3d dTemp1 = aUDeriv * aVec.x + aVDeriv * aVec.y;
			dUVLength = dTemp1.Length();
			aVec *= d3DLength / dUVLength;

			return aVec;
		}
		
		
		//Get and set m_iSmoothingData
		public void SetSmoothingData(IwSmoothingData crSmoothingData)
		{
			m_smoothingData = crSmoothingData;
		}
		/// <summary>
		/// A failure inside tessellating one face or curve step that the caller may step over:
		/// any exception except running out of memory, a cancellation or an interrupted thread.
		/// </summary>
		public static bool IsRecoverableFailure(Exception error)
		{
			return !(error is OutOfMemoryException || error is OperationCanceledException || error is ThreadInterruptedException);
		}

		//Set boChecker
		public void SetChecker(bool bChecker)
		{ m_bIsPrepared = bChecker; }
    }

	/// <summary>
	/// State of IwTess.MergeQuadRegionPolyFace for one polyface: the brep face it belongs to and
	/// whether merging its boundary into the UV poly brep refined the boundary.
	/// </summary>
	internal sealed class IwPolyBrepMerger
	{
		public IwFace m_pFace;
		public bool m_bRefinementDone;
	}
}
