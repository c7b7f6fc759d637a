/*
 * Turns the faces of a B-rep into polygon meshes built in each face's UV parameter space, keeping
 * one tessellation cache per face and a shadow PolyBrep whose edges carry TessAux data naming the
 * edgeuse and interval they came from. FindTessellationSplits fills a face cache's U and V split
 * lists. AddQuadBoundaries takes the cache's UV PolyBrep, inserts interior vertices, adds an
 * interior grid for corner cutting, regroups loops into faces and then paves or triangulates each
 * face. The shadow lookups map between B-rep edgeuses, shadow PolyEdges and UV PolyEdges through
 * m_shadowEdgeMap and auxiliary edge data. Dispose releases the calling thread's scratch arrays
 * together with the instance's caches and PolyBreps.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwTess : IwAObject
	{
		private IwSmoothingData m_smoothingData;

		private bool m_bUseSmoothing;

		private IwBrep m_pBrep;

		private IwPolyBrep m_pShadowPolyBrep;

		private IwCurveTessDriver m_rCurveTess;

		private IwSurfaceTessDriver m_rSurfaceTess;

		/// <summary>
		/// One tessellation cache per B-rep face, looked up by AddQuadBoundaries; Dispose disposes
		/// every cached value before dropping the dictionary.
		/// </summary>
		private Dictionary<IwFace, IwTessSrfCache> m_faceCaches;

		/// <summary>
		/// Maps an edgeuse to one of its shadow PolyEdges; GetShadowPolyEdges starts its walk from
		/// that edge, and GetShadowPolyFace reads the face from it.
		/// </summary>
		private Dictionary<IwEdgeuse, IwPolyEdge> m_shadowEdgeMap;

		private IwPolyBrep m_pWorkPolyBrep;

		private Dictionary<IwAObject, IwAObject> m_objectMap;

		private bool m_bIsPrepared;

		private IwTessPerformanceType m_eTessPerformance;

		private IwTessAlgorithmType m_eTessAlgorithm;

		/// <summary>
		/// Defaults to the processor count in the constructor and can be overridden through
		/// NumberThreads.
		/// </summary>
		private int m_iNumberThreads;

		/// <summary>
		/// ThreadStatic gives each thread its own copy of these scratch fields, so threads never
		/// share an array, but every IwTess instance on the same thread does share them.
		/// </summary>
		[ThreadStatic] private static IwTArray<int> s_intScratch1;

		[ThreadStatic] private static IwTArray<IwEdgeuse> s_edgeuseScratch1;

		[ThreadStatic] private static IwTArray<double> s_doubleScratch1;

		[ThreadStatic] private static IwVector3d[] s_vectorScratch;

		[ThreadStatic] private static IwTArray<IwVector2d> s_pUVs;

		[ThreadStatic] private static IwTArray<IwVector3d> s_pXYZs;

		[ThreadStatic] private static IwTArray<IwVector3d> s_pNormals;

		[ThreadStatic] private static IwTArray<IwVertex> s_papVertices;

		[ThreadStatic] private static IwTArray<IwPolyFace> s_papPolyFaces;

		[ThreadStatic] private static IwTArray<IwPolyEdge> s_papPolyEdges;

		[ThreadStatic] private static IwTArray<IwVector2d> s_pUVPolyStripUVs;

		[ThreadStatic] private static IwTArray<IwVector3d> s_pUVPolyStripXYZs;

		[ThreadStatic] private static IwTArray<IwVector3d> s_pUVPolyStripNormals;

		[ThreadStatic] private static IwTArray<int> s_pMeshFaceVertexCounts;

		[ThreadStatic] private static IwTArray<int> s_pMeshFaceVertexIndices;

		[ThreadStatic] private static IwTArray<bool> s_pMeshFaceEdgeVisibilities;

		[ThreadStatic] private static IwTArray<int> s_pFaceuseEdgeFaceIndices;

		[ThreadStatic] private static IwTArray<bool> s_pFaceuseEdgeFaceVisibilities;

		[ThreadStatic] private static IwTArray<IwEdgeuse> s_pMeshFaceEdgeuses;

		[ThreadStatic] private static IwTArray<IwEdgeuse> s_pFaceuseEdgeuses;

		[ThreadStatic] private static IwTArray<double> s_doubleScratch2;

		private const int c_iLargeCount = 999999;

		[ThreadStatic] private static IwTArray<int> s_intScratch5;

		[ThreadStatic] private static IwTArray<IwPolyEdge> s_polyEdgeScratch2;

		[ThreadStatic] private static IwTArray<IwPolyLoop> s_polyLoopScratch;

		[ThreadStatic] private static IwTArray<IwPolyEdge> s_polyEdgeScratch3;

		[ThreadStatic] private static IwTArray<IwPolyEdge> s_polyEdgeScratch4;

		[ThreadStatic] private static IwTArray<double> s_doubleScratch3;

		[ThreadStatic] private static IwTArray<IwPolyEdge> s_polyEdgeScratch5;

		[ThreadStatic] private static IwTArray<double> s_doubleScratch4;

		/// <summary>
		/// Reset in the constructor and before each UV face in AddQuadBoundaries; being
		/// ThreadStatic, a reset only affects the thread that performs it.
		/// </summary>
		[ThreadStatic] private static int s_iCounter;

		public IwTess(IwCurveTessDriver rCurveTess, IwSurfaceTessDriver rSurfaceTess)
		{
			// Defaults are corner-cutting tessellation tuned for speed, no smoothing and not yet
			// prepared; the Brep, object map and work PolyBrep start empty.
			m_iNumberThreads = Environment.ProcessorCount;
			m_pBrep = null;
			m_rCurveTess = rCurveTess;
			m_rSurfaceTess = rSurfaceTess;
			m_objectMap = null;
			m_pWorkPolyBrep = null;
			m_faceCaches = new Dictionary<IwFace, IwTessSrfCache>();
			s_iCounter = 0;
			m_bIsPrepared = false;
			TessellationPerformance = IwTessPerformanceType.FasterTessellation;
			TessellationAlgorithm = IwTessAlgorithmType.CornerCutting;
			m_bUseSmoothing = false;
		}

		public IwBrep Brep
		{
			get
			{
				return m_pBrep;
			}
		}

		public IwPolyBrep ShadowPolyBrep
		{
			get
			{
				return m_pShadowPolyBrep;
			}
			set
			{
				m_pShadowPolyBrep = value;
			}
		}

		public IwTessPerformanceType TessellationPerformance
		{
			get
			{
				return m_eTessPerformance;
			}
			set
			{
				m_eTessPerformance = value;
			}
		}

		public IwTessAlgorithmType TessellationAlgorithm
		{
			get
			{
				return m_eTessAlgorithm;
			}
			set
			{
				m_eTessAlgorithm = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The IsDisposed guard makes a second Dispose call do nothing.
			if (!IsDisposed)
			{
				if (disposing)
				{
					// These are thread-static, so only the arrays of the thread running Dispose
					// are released, which also affects other instances on that thread; each is set
					// to null after disposal so it is not disposed twice.
					if (s_pUVs != null)
					{
						s_pUVs.Dispose();
						s_pUVs=null;
					}
					if (s_pXYZs != null)
					{
						s_pXYZs.Dispose();
						s_pXYZs=null;
					}
					if (s_pNormals != null)
					{
						s_pNormals.Dispose();
						s_pNormals=null;
					}
					if (s_papVertices != null)
					{
						s_papVertices.Dispose();
						s_papVertices=null;
					}
					if (s_papPolyFaces != null)
					{
						s_papPolyFaces.Dispose();
						s_papPolyFaces=null;
					}
					if (s_papPolyEdges != null)
					{
						s_papPolyEdges.Dispose();
						s_papPolyEdges=null;
					}
					if (s_pUVPolyStripUVs != null)
					{
						s_pUVPolyStripUVs.Dispose();
						s_pUVPolyStripUVs=null;
					}
					if (s_pUVPolyStripXYZs != null)
					{
						s_pUVPolyStripXYZs.Dispose();
						s_pUVPolyStripXYZs=null;
					}
					if (s_pUVPolyStripNormals != null)
					{
						s_pUVPolyStripNormals.Dispose();
						s_pUVPolyStripNormals=null;
					}
					if (s_pMeshFaceVertexCounts != null)
					{
						s_pMeshFaceVertexCounts.Dispose();
						s_pMeshFaceVertexCounts=null;
					}
					if (s_pMeshFaceVertexIndices != null)
					{
						s_pMeshFaceVertexIndices.Dispose();
						s_pMeshFaceVertexIndices=null;
					}
					if (s_pMeshFaceEdgeVisibilities != null)
					{
						s_pMeshFaceEdgeVisibilities.Dispose();
						s_pMeshFaceEdgeVisibilities=null;
					}
					if (s_pFaceuseEdgeFaceIndices != null)
					{
						s_pFaceuseEdgeFaceIndices.Dispose();
						s_pFaceuseEdgeFaceIndices=null;
					}
					if (s_pFaceuseEdgeFaceVisibilities != null)
					{
						s_pFaceuseEdgeFaceVisibilities.Dispose();
						s_pFaceuseEdgeFaceVisibilities=null;
					}
					if (s_intScratch5 != null)
					{
						s_intScratch5.Dispose();
						s_intScratch5=null;
					}
					if (s_polyEdgeScratch2 != null)
					{
						s_polyEdgeScratch2.Dispose();
						s_polyEdgeScratch2=null;
					}
					if (s_polyLoopScratch != null)
					{
						s_polyLoopScratch.Dispose();
						s_polyLoopScratch=null;
					}
					if (s_polyEdgeScratch3 != null)
					{
						s_polyEdgeScratch3.Dispose();
						s_polyEdgeScratch3=null;
					}
					if (s_polyEdgeScratch4 != null)
					{
						s_polyEdgeScratch4.Dispose();
						s_polyEdgeScratch4=null;
					}
					if (s_polyEdgeScratch4 != null)
					{
						s_polyEdgeScratch4.Dispose();
						s_polyEdgeScratch4=null;
					}
					if (s_doubleScratch3 != null)
					{
						s_doubleScratch3.Dispose();
						s_doubleScratch3=null;
					}
					if (s_polyEdgeScratch5 != null)
					{
						s_polyEdgeScratch5.Dispose();
						s_polyEdgeScratch5=null;
					}
					if (s_doubleScratch4 != null)
					{
						s_doubleScratch4.Dispose();
						s_doubleScratch4=null;
					}
					if (m_pWorkPolyBrep != null)
					{
						m_pWorkPolyBrep.Dispose();
						m_pWorkPolyBrep=null;
					}
					if (m_objectMap != null)
					{
						m_objectMap=null;
					}
					if (m_pShadowPolyBrep != null)
					{
						m_pShadowPolyBrep.Dispose();
						m_pShadowPolyBrep=null;
					}
					// The cached values are disposed before the dictionary is cleared and set to
					// null, so the instance cannot look up a face cache after Dispose.
					using (Dictionary<IwFace, IwTessSrfCache>.Enumerator enumerator = m_faceCaches.GetEnumerator())
					{
						while (enumerator.MoveNext())
						{
							enumerator.Current.Value.Dispose();
						}
					}
					m_faceCaches.Clear();
					m_faceCaches = null;
				}
				IsDisposed = true;
			}
		}

		public int NumberThreads
		{
			get
			{
				return m_iNumberThreads;
			}
			set
			{
				m_iNumberThreads = value;
			}
		}

		///
		/// Given that shadowPE is a shadow edge, returns the edge in the
		/// topology of the original B-rep that was tessellated to create
		/// the edge in the (shadow) PolyBrep.
		///
		/// param name="shadowPE">
		/// a shadow PolyEdge in the PolyBrep that caches the tessellation of
		/// <IwBrep>
		///
		public IwEdgeuse GetEdgeuseFromShadowPE(IwPolyEdge shadowPE)
		{
			// Only shadow edges built by the tessellator carry TessAux data; any other edge fails
			// the assertion and yields null.
			TessAux tessAux = shadowPE.m_pAuxData as TessAux;
			if (tessAux != null)
			{
				return tessAux.edgeuse;
			}
			IwAssert.Fails();
			return null;
		}

		///
		/// Given that shadowPE is a shadow edge, returns the UV interval along the edge
		/// that originated the shadowPE.
		///
		public IwExtent1d GetNormalizedEUIntervalFromShadowPE(IwPolyEdge shadowPE)
		{
			TessAux tessAux = shadowPE.m_pAuxData as TessAux;
			if (tessAux != null)
			{
				return tessAux.interval;
			}
			IwAssert.Fails();
			// With no TessAux data the fallback is the whole normalized edge range, 0 to 1.
			return new IwExtent1d(0.0, 1.0);
		}

		///
		/// Given that shadowPE is on the boundary of a tessellation, return
		/// the TessAux which contains auxillary data on the tessellation.
		///
		public static TessAux GetTessAuxFromShadowPE(IwPolyEdge shadowPE)
		{
			return shadowPE.m_pAuxData as TessAux;
		}

		///
		/// Given that uvPolyEdge is on the boundary of a tessellation
		/// return the shadow edge from which this edge originated.
		///
		public static IwPolyEdge GetShadowPolyEdgeFromUVPE(IwPolyEdge uvPolyEdge)
		{
			return uvPolyEdge.AuxillaryEdgeData as IwPolyEdge;
		}

		private void AddNodeToUVPolyBrep(IwTessSrfCache rTessSrfCache, int targetNode, IwPolyBrep uvPolyBrep, IwFace pFace, IwTree<IwPolyVertex> rBoundaryVertexTree)
		{
		}

		///
		/// Delete the specified shadow vertex from the shadow polybrep.
		///
		/// param name="shadowVertex">
		/// the shadow vertex to delete.  This should only reside in the shadow
		/// PolyBrep.
		///
		public void DeleteShadowVertex(IwPolyVertex shadowVertex)
		{
			// The array receives the edges reported by the deletion and is then discarded; the
			// vertex is removed from whichever PolyBrep owns its first PolyEdge.
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
			shadowVertex.FirstPolyEdge.PolyBrep.DeleteTopologicalVertex(shadowVertex, iwTArray);
		}

		///
		/// Given that edgeuse resides on a face that has been tessellated,
		/// the pe structure will remain constant regardsless of the number
		/// of trimming edges contained in the face because they are cut 
		/// into the face when is tessellated.  Return the collection of 
		/// these shadow edges, organized in the reverse direction, as required
		/// by a loop.
		///
		public IwTArray<IwPolyEdge> GetShadowPolyEdges(IwEdgeuse edgeuse)
		{
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>();
			// An edgeuse that was never mapped gives an empty array rather than an error.
			if (m_shadowEdgeMap.ContainsKey(edgeuse))
			{
				IwPolyEdge pE = m_shadowEdgeMap[edgeuse];
				// The walk follows CCWPolyEdge while each edge's TessAux still names this edgeuse,
				// so it stops at the first edge made from a different edgeuse or without TessAux
				// data.
				for (TessAux tessAux = GetTessAuxFromShadowPE(pE); tessAux != null && tessAux.edgeuse == edgeuse; tessAux = GetTessAuxFromShadowPE(pE))
				{
					iwTArray.Add(pE);
					pE = pE.CCWPolyEdge;
					// If every edge of the loop belongs to this edgeuse, the walk comes back to
					// its first edge; stopping there keeps it from cycling forever.
					if (pE == iwTArray[0])
					{
						break;
					}
				}
			}

			return iwTArray;
		}

		///
		/// Returns the collection of shadow edges in the tessellation that
		/// are associated with a particular trimming edge in the underlying
		/// B-rep topology.  The PolyEdges are organized in the reverse direction
		/// as is required when the PolyEdges are used to create a PolyLoop.
		///
		public IwTArray<IwPolyEdge> GetShadowPolyEdges(IwEdge edge)
		{
			IwTArray<IwFace> iwTArray = new IwTArray<IwFace>();
			edge.GetFaces(iwTArray);
			// The edgeuse is taken on the upward faceuse of the first face the edge reports, so
			// the edge must have at least one face.
			IwEdgeuse eU = edge.GetEdgeuseOfFaceuse(iwTArray[0].UpwardFaceuse);
			return GetShadowPolyEdges(eU);
		}

		///
		/// Given an IwFace that has been tessellated,
		/// return the PolyFace that is the UV shadow of the face.
		///
		public IwPolyFace GetShadowPolyFace(IwFace face)
		{
			IwPolyFace result = null;
			IwTArray<IwEdgeuse> iwTArray = new IwTArray<IwEdgeuse>();
			face.UpwardFaceuse.GetEdgeuses(iwTArray);
			// Only the first edgeuse of the upward faceuse is checked; if it has no shadow edge,
			// the result stays null.
			if (m_shadowEdgeMap.ContainsKey(iwTArray[0]))
			{
				result = m_shadowEdgeMap[iwTArray[0]].PolyFace;
			}

			return result;
		}

		private void CutNodeIntoPolyFace(IwTessSrfCache rTessSrfCache, int targetNode, IwPolyFace pF, IwTree<IwPolyVertex> rBoundaryVertexTree, IwTArray<IwPolyEdge> cutPolyEdges)
		{
		}

		/// <summary>
		/// Collects the split parameters for the face along U (into m_pTessUSplits) and V (into m_pTessVSplits) from
		/// chord height, angle tolerance and maximum 3D side length. The minimum UV edge length is
		/// the natural-domain extent times the configured ratio, e.g. a U range of 0..4 with ratio
		/// 0.01 gives 0.04.
		/// </summary>
		private void FindTessellationSplits(IwFace pFace, IwTessSrfCache rTessSrfCache)
		{
			IwSurface surface = pFace.Surface;
			var uvDomain = pFace.UVDomain;
			IwExtent2d iwExtent2d = surface.NaturalUVDomain;
			double length = uvDomain.DiagonalVector.Length();
			double length2 = iwExtent2d.DiagonalVector.Length();
			bool isFullDomain = IwMath.AreSame(length, length2);
			rTessSrfCache.m_pTessVSplits = new IwTArray<double>(64);
			rTessSrfCache.m_pTessUSplits = new IwTArray<double>(64);
			double minEdgeLengthUV = (iwExtent2d.Max.x - iwExtent2d.Min.x) * m_rSurfaceTess.m_dMinEdgeLengthRatioUV;
			double minEdgeLengthUV2 = (iwExtent2d.Max.y - iwExtent2d.Min.y) * m_rSurfaceTess.m_dMinEdgeLengthRatioUV;
			surface.FindTessellationSplits(IwSrfParamType.UDirection, uvDomain, m_rSurfaceTess.m_dChordHeight, m_rSurfaceTess.m_dAngleToleranceDegrees, rTessSrfCache.Tolerances.MaximumSideLength3D, minEdgeLengthUV, rTessSrfCache.m_pTessUSplits);
			// More than 1000 splits in one direction raises an assertion message, but the splits
			// are kept.
			if (rTessSrfCache.m_pTessUSplits.Size > 1000)
			{
				IwAssert.Message(A.ac.ij(1922));
			}
			// V uses the height of the natural domain, so each direction gets its own minimum
			// length.
			surface.FindTessellationSplits(IwSrfParamType.VDirection, uvDomain, m_rSurfaceTess.m_dChordHeight, m_rSurfaceTess.m_dAngleToleranceDegrees, rTessSrfCache.Tolerances.MaximumSideLength3D, minEdgeLengthUV2, rTessSrfCache.m_pTessVSplits);
			if (rTessSrfCache.m_pTessVSplits.Size > 1000)
			{
				IwAssert.Message(A.ac.ij(1922));
			}
		}

		private void CreateInteriorGrid(IwFace pFace, IwTessSrfCache rTessSrfCache)
		{
			IwPolyBrep iwPolyBrep = rTessSrfCache.m_pUVPolyBrep;
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>(256);
			IwTArray<int> insideNodes = new IwTArray<int>(256);
			IwNodeClassType iwNodeClassType = IwNodeClassType.Inside;
			// The inside nodes are found in the face's own UV domain, before the copy below is
			// widened.
			rTessSrfCache.FindUVNodesOfClass(pFace.UVDomain, iwNodeClassType, insideNodes);
			var UVDomain = pFace.UVDomain;
			var iwVector2d = UVDomain.DiagonalVector;
			// The grid domain is widened by one hundredth of the domain's width and height; for a
			// UV domain of 0..2 by 0..1 that is 0.02 in U and 0.01 in V, which keeps nodes on the
			// domain border inside the grid.
			UVDomain.ExpandAbsolute(iwVector2d.x / 100.0, iwVector2d.y / 100.0);
			int numXElements = 20;
			int numYElements = 20;
			// A 20 by 20 polygon grid is used unless the cache already holds an interior grid,
			// whose element counts are then reused.
			if (rTessSrfCache.m_pInteriorGrid != null)
			{
				numXElements = rTessSrfCache.m_pInteriorGrid.m_numberXElements;
				numYElements = rTessSrfCache.m_pInteriorGrid.m_numberYElements;
			}
			IwPolygonGrid2D iwPolygonGrid2D = new IwPolygonGrid2D(UVDomain, numXElements, numYElements);
			IwPolyShell iwPolyShell = null;
			IwTArray<IwPolyEdge> iwTArray3 = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyVertex> iwTArray4 = new IwTArray<IwPolyVertex>();
			try
			{
				double tolerance = iwPolyBrep.Tolerance;
				for (int i = 0; i < insideNodes.Size; i++)
				{
					int nodeIndex = insideNodes[i];
					int nodeData = rTessSrfCache.Tree.GetNodeData(nodeIndex);
					// A leaf node whose data marks an implicit block is filled with that block's
					// triangles; any other inside node becomes one rectangle covering the node's
					// UV box.
					if (rTessSrfCache.Tree.GetChild1OfNode(nodeIndex) == -1 && rTessSrfCache.IsAuxImplicitBlock(nodeData))
					{
						// The shell is passed by reference, so the block can create it or add to
						// the one already in use.
						rTessSrfCache.m_sImplicitBlocks [rTessSrfCache.GetAuxImplicitBlockIndex(nodeData)].CreateGridOfTriangles(iwPolyBrep, pFace, iwPolygonGrid2D, iwTArray3, iwTArray, ref iwPolyShell);
						rTessSrfCache.SetAuxFace(nodeData, pFace);
					} else
					{
						IwExtent2d auxUVDomain = rTessSrfCache.GetAuxUVDomain(nodeData);
						IwAxis2Placement location = new IwAxis2Placement(new IwVector3d(auxUVDomain.Min));
						IwVector2d iwVector2d2 = auxUVDomain.DiagonalVector;
						iwPolyBrep.CreateRectangle(tolerance, iwVector2d2.x, iwVector2d2.y, location, iwPolygonGrid2D, iwPolyShell, false, out var pPolyFace);
						// The shell of the first rectangle is kept so later rectangles go into the
						// same PolyShell; until then a null shell is passed.
						if (i == 0)
						{
							iwPolyShell = pPolyFace.PolyShell;
						}
						pPolyFace.m_pFace = pFace;
						rTessSrfCache.SetAuxFace(nodeData, pFace);
					}
				}
			} finally
			{
				iwTArray3.Dispose();
			}
		}

		private void ResetState()
		{
		}

		private void StretchPolyBrep(IwPolyBrep uvPolyBrep, IwVector3d stretch)
		{
			// Each vertex is scaled coordinate by coordinate and written back through its Point
			// setter; with stretch (1, 0.5, 1) a vertex at (2, 4, 0) moves to (2, 2, 0).
			IwTArray<IwPolyVertex> iwTArray = new IwTArray<IwPolyVertex>(256);
			uvPolyBrep.GetPolyVertices(iwTArray);
			for (int i = 0; i < iwTArray.Size; i++)
			{
				IwPolyVertex iwPolyVertex = iwTArray[i];
				var point = iwPolyVertex.Point;
				point.x *= stretch.x;
				point.y *= stretch.y;
				point.z *= stretch.z;
				iwPolyVertex.Point = point;
			}
		}

		public IwStatus AddQuadBoundaries(IwFace pFace)
		{
			IwStatus iwStatus = IwStatus.Success;
			try
			{
				// The face must already have a cache; a missing key throws, which the outer catch
				// reports as an error.
				IwTessSrfCache iwTessSrfCache = m_faceCaches [pFace];
				IwAssert.NotNull(iwTessSrfCache);
				IwPolyBrep iwPolyBrep = iwTessSrfCache.m_pUVPolyBrep;
				InsertInteriorVertices(iwPolyBrep, iwTessSrfCache);
				IwAssert.NotNull(iwPolyBrep);
				IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>(256);
				IwTArray<IwPolyLoop> innerLoops = new IwTArray<IwPolyLoop>(32);
				IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>(32);
				IwTArray<IwPolyLoop> faceLoops = new IwTArray<IwPolyLoop>();
				iwPolyBrep.GetPolyFaces(polyFaces);
				int loopCount = 0;
				// For each UV face the first loop stays as the face's boundary, and any further
				// loops are collected as inner loops; loopCount counts all loops, boundaries
				// included.
				foreach (IwPolyFace iwPolyFace in polyFaces)
				{
					iwPolyFace.GetPolyLoops(faceLoops);
					if (faceLoops.Size != 0)
					{
						loopCount += faceLoops.Size;
						faceLoops.RemoveAt(0);
						int num2 = innerLoops.Append(faceLoops);
					}
				}
				// A UV PolyBrep with no loops at all has nothing to tessellate and is reported as
				// success.
				if (loopCount == 0)
				{
					Console.WriteLine(A.ac.ij(53666));
					return IwStatus.Success;
				}
				// Inner loops are detached from their faces here and are inserted again, after
				// sewing, into whichever face contains them.
				for (int i = 0; i < innerLoops.Size; i++)
				{
					innerLoops[i].PolyFace.Remove(innerLoops[i]);
				}
				bool deleteFirstFace = false;

				// A naturally trimmed face can be filled with quads directly.
				if (pFace.IsNaturallyTrimmed() && TessellationAlgorithm == IwTessAlgorithmType.Grid)
				{
					try
					{
						if (IwQuadTessellator.FillNaturallyTrimmedSurfaceWithQuads(pFace, polyFaces[0]))
						{
							return IwStatus.Success;
						}
					} catch
					{
						return IwStatus.Error;
					}
				}
				if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
				{
					CreateInteriorGrid(pFace, iwTessSrfCache);
				}
				IwTArray<IwPolyFace> newFaces = new IwTArray<IwPolyFace>();
				// Sewing merges the UV faces along shared edges and fills newFaces; faces consumed
				// by the sewing lose their PolyBrep.
				iwPolyBrep.Sew2D(iwPolyBrep.Tolerance, polyFaces, out int edgesSewn, out int laminaRemaining, newFaces);
				for (int j = 0; j < polyFaces.Size; j++)
				{
					// Faces left without a PolyBrep are dropped, and j is decremented so the
					// element shifted into slot j is still checked.
					if (polyFaces[j].PolyBrep == null)
					{
						polyFaces.RemoveAt(j--);
					}
				}


				int num5 = polyFaces.Append(newFaces);
				newFaces.Dispose();
				if (deleteFirstFace)
				{
					iwPolyBrep.DeletePolyFace(polyFaces[0], false, true, true);
				} else
				{
					iwPolyBrep.GetLaminaEdges(iwTArray);
					IwTArray<IwPolyEdge> edgesOfLoop = new IwTArray<IwPolyEdge>(256);
					for (int k = 0; k < iwTArray.Size; k++)
					{
						IwPolyEdge iwPolyEdge = iwTArray[k];
						// A lamina edge on a face that is not in the list belongs to a loop not
						// yet attached to any known face, so its loop is traced and rebuilt.
						if (iwPolyEdge.PolyFace != null && iwPolyEdge.IsLamina())
						{
							IwPolyFace polyFace = iwPolyEdge.PolyFace;
							bool isKnownFace = false;
							foreach (IwPolyFace knownFace in polyFaces)
							{
								if (knownFace == polyFace)
								{
									isKnownFace = true;
									break;
								}
							}
							if (!isKnownFace)
							{
								TraceLaminaLoop(iwPolyEdge, iwTessSrfCache, edgesOfLoop);
								BuildLaminaLoop(edgesOfLoop, out var pPolyLoop);
								IwVector3d rkVecDirection = new IwVector3d(0.0, 0.0, 1.0);
								// Orientation is measured looking along +Z in the UV plane: a
								// counterclockwise loop becomes the outer loop of a new face tied
								// to the same B-rep face, a clockwise loop is treated as a hole.
								pPolyLoop.ComputeLoopOrientation(rkVecDirection, out var pOrientation, out double _);
								pPolyLoop.m_eOrientation = pOrientation;
								if (pOrientation == IwOrientationType.CounterClockwise)
								{
									IwPolyFace iwPolyFace2 = new IwPolyFace(iwPolyBrep.Tolerance, iwPolyBrep);
									iwPolyFace2.m_pFace = polyFaces[0].m_pFace;
									iwPolyFace2.PostInsert(pPolyLoop);
									polyFaces.Add(iwPolyFace2);
								} else
								{
									innerLoops.Add(pPolyLoop);
								}
							}
						}
					}
					// Each inner loop is placed by its first point; with a single face no
					// containment test is needed.
					for (int l = 0; l < innerLoops.Size; l++)
					{
						IwPolyLoop iwPolyLoop = innerLoops[l];
						IwVector3d point = iwPolyLoop.FirstPolyEdge.StartPoint;
						IwPolyFace targetFace = null;
						if (polyFaces.Size == 1)
						{
							targetFace = polyFaces[0];
						} else
						{
							// Among the faces whose outer loop contains the point, a candidate
							// replaces the current choice when it does not contain the current
							// face's first boundary point, which favours the innermost containing
							// face.
							for (int m = 0; m < polyFaces.Size; m++)
							{
								IwPolyFace candidateFace = polyFaces[m];
								IwPolyLoop iwPolyLoop2 = candidateFace.OuterLoop;
								candidateFace.PointInLoopTest(iwPolyLoop2, point, out bool pbIsInside, false);
								if (!pbIsInside)
								{
									continue;
								}
								if (targetFace == null)
								{
									targetFace = candidateFace;
									continue;
								}
								IwVector3d point2 = targetFace.OuterLoop.FirstPolyEdge.StartPoint;
								candidateFace.PointInLoopTest(iwPolyLoop2, point2, out bool pbIsInside2, false);
								if (!pbIsInside2)
								{
									targetFace = candidateFace;
								}
							}
						}
						targetFace.PostInsert(iwPolyLoop);
					}
				}
				IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>(256);
				IwTArray<IwPolyFace> iwTArray8 = new IwTArray<IwPolyFace>(256);

				IwExtent2d iwExtent2d = pFace.UVDomain;
				pFace.Surface.ApproximateUVSizeOnDomain(iwExtent2d, out var pvecSize);
				IwVector2d iwVector2d = iwExtent2d.DiagonalVector;
				// The ratio compares UV proportions with 3D size: a UV diagonal of (1, 1) over a
				// surface about 10 by 2 in size gives 1 * 2 / (1 * 10) = 0.2.
				double aspectRatio = iwVector2d.x * pvecSize.y / (iwVector2d.y * pvecSize.x);
				// The ratio is floored at 0.001 so the V stretch never collapses the PolyBrep to a
				// line.
				if (aspectRatio < 0.001)
				{
					aspectRatio = 0.001;
				}
				IwVector3d stretch = new IwVector3d(1.0, aspectRatio, 1.0);
				IwVector3d stretch2 = new IwVector3d(1.0, 1.0 / aspectRatio, 1.0);
				// Non-grid algorithms triangulate in a UV space rescaled in V to match the 3D
				// proportions; the inverse stretch below restores the original coordinates.
				if (TessellationAlgorithm != IwTessAlgorithmType.Grid)
				{
					StretchPolyBrep(iwPolyBrep, stretch);
				}
				iwPolyBrep.GetPolyFaces(allFaces);
				bool isSingleFace = allFaces.Size == 1;
				for (int n = 0; n < allFaces.Size; n++)
				{
					IwPolyFace uvFace = allFaces[n];
					s_iCounter = 0;
					if (TessellationAlgorithm == IwTessAlgorithmType.Grid)
					{
						IwPolyBrep uvPolyBrep = new IwPolyBrep(uvFace.Tolerance);
						IwTArray<IwPolyFace> iwTArray9 = new IwTArray<IwPolyFace>(1);
						// With more than one face, each face is moved into its own temporary
						// PolyBrep for paving and then moved back; a single face is paved in
						// place.
						if (!isSingleFace)
						{
							iwTArray9.ReSet();
							iwTArray9.Add(uvFace);
							iwPolyBrep.MoveFaces(iwTArray9, uvPolyBrep);
						}
						if (PaveFace(pFace, uvFace) != 0)
						{
							iwStatus = IwStatus.Error;
						}
						if (!isSingleFace)
						{
							iwTArray9.ReSet();
							uvPolyBrep.GetPolyFaces(iwTArray9);
							uvPolyBrep.MoveFaces(iwTArray9, iwPolyBrep);
						}
					} else if (uvFace.GetNumberOfPolyEdges() > 3 && TriangulateFace(uvFace, null, stretch2) != 0)
					{
						Console.WriteLine(A.ac.ij(53743));
						iwStatus = IwStatus.Error;
					}
				}
				if (TessellationAlgorithm != IwTessAlgorithmType.Grid)
				{
					StretchPolyBrep(iwPolyBrep, stretch2);
				}
				allFaces.Dispose();
				iwTArray8.Dispose();
				// Smoothing runs only after the inverse stretch, so it works on the original UV
				// coordinates.
				if (TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
				{
					SmoothPolygons(iwPolyBrep);
				}
			} catch
			{
				// Any exception raised during the boundary work is reported as an error status
				// instead of being passed to the caller.
				Console.WriteLine(A.ac.ij(53838));
				return IwStatus.Error;
			}

			return iwStatus;
		}
	}
}
