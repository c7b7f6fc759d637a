/*
 * Splits a tessellation face into triangles using the x and y coordinates of its points.
 * TriangulateFace is the entry point. A face with inner loops goes first to
 * ConnectInnerLoopsOfFace, which joins each inner loop to other face vertices with new edges, and
 * each resulting piece is then triangulated by a recursive call. Corners are cut best score first.
 * The work uses scratch arrays held in static fields and a 2D polygon grid for spatial queries.
 * The static s_iCounter tracks nesting depth, which bounds recursion and limits edge subdivision
 * to shallow depths.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwTess : IwAObject
	{
		/// <summary>
		/// Casts a ray through the grid from a single-vertex loop and records one bridge pair. The
		/// loop's edge goes into loopEdges and the target edge goes into faceEdges at the same
		/// index, so the two lists stay parallel. A ray that hits nothing adds nothing.
		/// </summary>
		public void FireSingleRayFromSingleVertexLoop(IwPolyLoop singleVertexLoop, IwVector3d rayVector, IwPolygonGrid2D polygonGrid, IwTArray<IwPolyEdge> loopEdges, IwTArray<IwPolyEdge> faceEdges)
		{
			bool hitSomething;
			// The start is nudged 1E-12 along the ray, so the cast begins just off the loop's own
			// vertex rather than exactly on it.
			IwVector3d startPoint = singleVertexLoop.FirstPolyEdge.StartPoint + 1E-12 * rayVector;
			IwSolution solution = polygonGrid.RayFire2D(startPoint, rayVector, out hitSomething);
			if (!hitSomething)
			{
				return;
			}
			IwSolution solution1 = solution;
			// Only the first reported object is used. Its m_relatedObject is either the edge or
			// the vertex that was registered in the grid.
			IwSimple2DLineOrPoint hitObject = solution1.m_apObjects[0] as IwSimple2DLineOrPoint;
			IwPolyEdge hitEdge = hitObject.m_relatedObject as IwPolyEdge;
			IwPolyVertex hitVertex = hitObject.m_relatedObject as IwPolyVertex;
			if (hitEdge != null)
			{
				// m_vStart[0] is the ray parameter of the hit, so the hit point is the start plus
				// that multiple of rayVector.
				IwVector3d hitPoint = startPoint + solution1.m_vStart[0] * rayVector;
				double startDistance = hitPoint.DistanceBetween(hitEdge.StartPoint);
				double endDistance = hitPoint.DistanceBetween(hitEdge.EndPoint);
				// The nearer end of the hit edge decides what is recorded: hitEdge when its start
				// is nearer, otherwise its CCWPolyEdge. Example: distances of 0.3 to the start and
				// 0.7 to the end pick hitEdge, and a tie also picks hitEdge.
				if (startDistance <= endDistance)
				{
					loopEdges.Add(singleVertexLoop.FirstPolyEdge);
					faceEdges.Add(hitEdge);
					return;
				}
				loopEdges.Add(singleVertexLoop.FirstPolyEdge);
				faceEdges.Add(hitEdge.CCWPolyEdge);
				return;
			}
			// A hit that is neither an edge nor a vertex asserts and records nothing.
			if (hitVertex == null)
			{
				IwAssert.Fails();
				return;
			}
			loopEdges.Add(singleVertexLoop.FirstPolyEdge);
			faceEdges.Add(hitVertex.FirstPolyEdge);
		}

		/// <summary>
		/// Bridges each inner loop (every loop after index 0) to other face vertices with new
		/// edges, so the face splits into pieces expected to have one loop each. It makes at most
		/// two passes. The first pass picks targets by loop type. The second uses loop corners and
		/// a tenfold looser surface tolerance. If a pass yields a piece whose loop is not
		/// counter-clockwise, that pass is undone and retried.
		/// </summary>
		public IwTArray<IwPolyFace> ConnectInnerLoopsOfFace(IwPolyFace pFace, IwVector3d inverseScale, IwTessSrfCache pTessCache, IwExtent2d sFaceDomain, int numXElements, int numYElements)
		{
			bool needsRetry = false;
			IwTArray<IwPolyFace> resultFaces = new IwTArray<IwPolyFace>();
			for (int i = 0; i < 2; i++)
			{
				IwTArray<IwPolyLoop> polyLoops = pFace.GetPolyLoops();
				IwTArray<IwPolyEdge> loopEdgesFound = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> faceEdgesFound = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> bridgeLoopEdges = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> bridgeFaceEdges = new IwTArray<IwPolyEdge>();
				IwTArray<IwTess.IwLinearSortedEdge> sortedInXVerts = new IwTArray<IwTess.IwLinearSortedEdge>();
				IwTArray<IwTess.IwLinearSortedEdge> sortedInYVerts = new IwTArray<IwTess.IwLinearSortedEdge>();
				IwTArray<IwPolyEdge> allFaceEdges = new IwTArray<IwPolyEdge>();
				// Every edge's start point is indexed twice, once by x and once by y, so the
				// closest-point searches can scan sorted coordinates.
				pFace.GetPolyEdges(allFaceEdges);
				using (IEnumerator<IwPolyEdge> enumerator = allFaceEdges.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						IwPolyEdge current = enumerator.Current;
						IwVector3d startPoint = current.StartPoint;
						sortedInXVerts.Add(new IwTess.IwLinearSortedEdge(startPoint.x, current));
						sortedInYVerts.Add(new IwTess.IwLinearSortedEdge(startPoint.y, current));
					}
				}
				// The sorts run over the whole backing DataArray, so it is trimmed to Size first.
				sortedInXVerts.SetSizeExact(sortedInXVerts.Size);
				sortedInYVerts.SetSizeExact(sortedInYVerts.Size);
				Array.Sort<IwTess.IwLinearSortedEdge>(sortedInXVerts.DataArray);
				Array.Sort<IwTess.IwLinearSortedEdge>(sortedInYVerts.DataArray);
				// The grid over the face domain holds every face edge and vertex. Accepted bridge
				// segments are added to it too, which lets later candidates be tested against
				// bridges already chosen.
				IwPolygonGrid2D iwPolygonGrid2D = new IwPolygonGrid2D(sFaceDomain, numXElements, numYElements);
				iwPolygonGrid2D.AddEdgesAndVerticesToGrid(allFaceEdges);
				for (int j = 1; j < polyLoops.Size; j++)
				{
					IwPolyLoop innerLoop = polyLoops[j];
					// Pass 0 chooses targets by loop type (vertex loops by ray firing, other loops
					// by their min and max points). Pass 1 uses loop corners for every loop.
					if (i != 0)
					{
						this.FindClosestPointsToCorners(innerLoop, sortedInXVerts, sortedInYVerts, loopEdgesFound, faceEdgesFound);
					}
					else if (!innerLoop.IsVertexLoop())
					{
						this.FindClosestPointsToMinMaxOfLoop(polyLoops[j], sortedInXVerts, sortedInYVerts, loopEdgesFound, faceEdgesFound);
					}
					else
					{
						this.FindClosestIsoRayFirePointsOfVertexLoop(innerLoop, iwPolygonGrid2D, loopEdgesFound, faceEdgesFound);
					}
					// Each candidate pair joins the loop edge's start point to the face edge's
					// start point. A segment that crosses an earlier one is dropped.
					for (int k = 0; k < loopEdgesFound.Size; k++)
					{
						IwPolyEdge loopEdge = loopEdgesFound[k];
						IwPolyEdge faceEdge = faceEdgesFound[k];
						if (!this.DoesSegIntersectPreviousSeg(iwPolygonGrid2D, loopEdge.StartPoint, faceEdge.StartPoint))
						{
							IwExtent2d iwExtent2d = new IwExtent2d(new IwVector2d(loopEdge.StartPoint));
							iwExtent2d.AddPoint2d(new IwVector2d(faceEdge.StartPoint));
							// The segment is registered with its box widened by both tolerances,
							// so near touches also count in later intersection tests.
							iwExtent2d.ExpandAbsolute(loopEdge.Tolerance, faceEdge.Tolerance);
							IwSimple2DLineOrPoint iwSimple2DLineOrPoint = new IwSimple2DLineOrPoint(loopEdge.StartPoint, faceEdge.StartPoint, loopEdge, loopEdge.Tolerance);
							iwPolygonGrid2D.AddObject(iwSimple2DLineOrPoint, iwExtent2d);
							bridgeLoopEdges.Add(loopEdge);
							bridgeFaceEdges.Add(faceEdge);
						}
					}
				}
				IwTArray<IwPolyEdge> polyEdges = pFace.GetPolyEdges();
				resultFaces.Add(pFace);
				// The second pass multiplies the surface tolerance check by 10.
				double toleranceFactor = 1;
				if (i == 1)
				{
					toleranceFactor = 10;
				}
				for (int l = 0; l < bridgeLoopEdges.Size; l++)
				{
					IwPolyEdge loopEdge = bridgeLoopEdges[l];
					IwPolyEdge faceEdge = bridgeFaceEdges[l];
					// CanMakeEdgeBetweenVertices may replace loopEdge and faceEdge with the edges that
					// actually share the face at those vertices.
					if (pFace.PolyBrep.CanMakeEdgeBetweenVertices(loopEdge.StartVertex, faceEdge.StartVertex, out loopEdge, out faceEdge))
					{
						// EleDiv divides each component by inverseScale, taking the points back to
						// unscaled coordinates before the surface tolerance test.
						IwVector3d vector3d = EleDiv(loopEdge.StartPoint, inverseScale);
						IwVector3d vector3d1 = EleDiv(faceEdge.StartPoint, inverseScale);
						if (this.CheckAgainstSurfaceTolerances(pTessCache, vector3d, vector3d1, toleranceFactor))
						{
							IwPolyFace iwPolyFace = loopEdge.PolyFace;
							IwPolyFace iwPolyFace1 = null;
							IwPolyEdge iwPolyEdge = null;
							IwPolyLoop iwPolyLoop = null;
							// The edge is made in the face that owns loopEdge at this moment.
							// After earlier bridges in this loop have split pieces off, that face
							// need not be pFace.
							iwPolyFace.PolyBrep.MakeEdgeInFace(iwPolyFace, loopEdge.StartVertex, faceEdge.StartVertex, pFace.Tolerance, out iwPolyEdge, out iwPolyLoop, out iwPolyFace1, false, true);
							if (iwPolyEdge != null)
							{
								// Both halves of the new edge go into the edge list that
								// InsertFacesIntoBrep receives.
								polyEdges.Add(iwPolyEdge);
								polyEdges.Add(iwPolyEdge.Radial);
							}
							if (iwPolyFace1 != null)
							{
								resultFaces.Add(iwPolyFace1);
							}
						}
					}
				}
				InsertFacesIntoBrep(pFace, polyEdges, resultFaces);
				needsRetry = false;
				if (resultFaces.Size > 0)
				{
					using (IEnumerator<IwPolyFace> enumerator1 = resultFaces.GetEnumerator())
					{
						while (enumerator1.MoveNext())
						{
							IwTArray<IwPolyLoop> polyLoops1 = enumerator1.Current.GetPolyLoops();
							// Each piece should have a single loop by now, and more than one
							// asserts.
							if (polyLoops1.Size > 1)
							{
								IwAssert.Fails();
							}
							IwOrientationType iwOrientationType = IwOrientationType.Unknown;
							double loopArea = 0;
							// A piece whose loop is not counter-clockwise about +Z (clockwise or of
							// unresolved orientation) marks this attempt for a retry. On the second
							// pass that same result is treated as an invalid loop.
							polyLoops1[0].ComputeLoopOrientation(IwVector3d.UnitZ, out iwOrientationType, out loopArea);
							if (iwOrientationType != IwOrientationType.CounterClockwise)
							{
								needsRetry = true;
							}
						}
					}
				}
				// A bad orientation on the second pass has no further fallback, so it asserts.
				if (needsRetry && i == 1)
				{
					IwAssert.Fails("Invalid loop detected");
				}
				// Undoes the split. Every loop of the pieces after the first is moved back into
				// the first face, and each emptied piece is disposed. The next pass then starts
				// from that rebuilt face.
				if (needsRetry)
				{
					IwPolyFace firstFace = resultFaces[0];
					for (int m = 1; m < resultFaces.Size; m++)
					{
						IwPolyFace splitFace = resultFaces[m];
						using (IEnumerator<IwPolyLoop> enumerator2 = splitFace.GetPolyLoops().GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								IwPolyLoop movedLoop = enumerator2.Current;
								movedLoop.PolyFace.Remove(movedLoop);
								firstFace.PostInsert(movedLoop);
							}
						}
						splitFace.Dispose();
					}
					pFace = firstFace;
				}
				else
				{
					// Every piece is counter-clockwise, so no retry is needed.
					break;
				}
			}
			return resultFaces;
		}

		/// <summary>
		/// Triangulates a face in place by cutting off corners, best score first. It calls itself
		/// for the faces it splits off. The scratch arrays are static and shared across calls, and
		/// nesting depth is counted in s_iCounter. Past a depth of 15 the call returns Error. Subdividing
		/// and retriangulating long edges only happens at depths below 3.
		/// </summary>
		public IwStatus TriangulateFace(IwPolyFace pFace, IwPolygonGrid2D pOldVertexGrid, IwVector3d inverseScale)
		{
			// The shared scratch arrays are created once, on the first call, and s_intScratch5
			// being null serves as the test.
			if (IwTess.s_intScratch5 == null)
			{
				IwTess.s_intScratch5 = new IwTArray<int>(64);
				IwTess.s_polyEdgeScratch2 = new IwTArray<IwPolyEdge>(64);
				IwTess.s_polyLoopScratch = new IwTArray<IwPolyLoop>(64);
				IwTess.s_polyEdgeScratch3 = new IwTArray<IwPolyEdge>(256);
				IwTess.s_polyEdgeScratch4 = new IwTArray<IwPolyEdge>(256);
				IwTess.s_doubleScratch3 = new IwTArray<double>(512);
				IwTess.s_polyEdgeScratch5 = new IwTArray<IwPolyEdge>(512);
				IwTess.s_doubleScratch4 = new IwTArray<double>(512);
			}
			// s_iCounter is the recursion depth. It is decremented in the finally block, so every exit
			// path leaves it balanced.
			int previousDepth = IwTess.s_iCounter;
			IwTess.s_iCounter = previousDepth + 1;
			try
			{
				if (IwTess.s_iCounter <= 15)
				{
					IwPolyEdge newEdge = null;
					IwPolyLoop newLoop = null;
					IwPolyFace newFace = null;
					IwFace originalFace = pFace.GetOriginalFace() as IwFace;
					// faceEdgeList is a shared static array, so its contents hold only until a
					// nested call refills it.
					IwTArray<IwPolyEdge> faceEdgeList = IwTess.s_polyEdgeScratch3;
					pFace.GetPolyEdges(faceEdgeList);
					int faceEdgeCount = faceEdgeList.Size;
					// A face with no edges has nothing to triangulate.
					if (faceEdgeCount == 0)
					{
						return IwStatus.Success;
					}
					IwExtent3d mMaxVertexSize = new IwExtent3d();
					pFace.CalculateBoundingBox(ref mMaxVertexSize);
					// Only the x and y of the 3D bounding box are used as the 2D grid domain.
					IwExtent2d iwExtent2d = new IwExtent2d(new IwVector2d(mMaxVertexSize.Min), new IwVector2d(mMaxVertexSize.Max));
					int numXElements = 30;
					int numYElements = 30;
					// Grids are 15 by 15 cells for faces with fewer than 100 edges, and 30 by 30
					// otherwise.
					if (faceEdgeList.Size < 100)
					{
						numXElements = 15;
						numYElements = 15;
					}
					bool isPlanar = false;
					// When m_bUseSmoothing is set, planar surfaces are detected, whether a true plane or a
					// B-spline that tests as a plane. Such faces skip corner cutting once they
					// have 4 or more edges.
					if (this.m_bUseSmoothing)
					{
						IwSurface surface = originalFace.Surface;
						if (surface is IwBSPlane)
						{
							isPlanar = true;
						}
						else
						{
							IwBSplineSurface iwBSplineSurface = surface as IwBSplineSurface;
							if (iwBSplineSurface != null)
							{
								IwBSPlane iwBSPlane = null;
								// The plane returned by the test is only used for the yes or no
								// answer, and it is disposed.
								if (IwBSPlane.IsNurbSurfacePlane(iwBSplineSurface, out iwBSPlane, 1))
								{
									isPlanar = true;
									iwBSPlane.Dispose();
								}
							}
						}
					}
					IwTessSrfCache tessCache = this.m_faceCaches[originalFace];
					IwTArray<IwPolyEdge> cutEdges = IwTess.s_polyEdgeScratch2;
					cutEdges.ReSet();
					IwTArray<IwPolyLoop> polyLoops = IwTess.s_polyLoopScratch;
					pFace.GetPolyLoops(polyLoops);
					// A face with inner loops is bridged into pieces, and each piece is
					// triangulated by a recursive call. If any piece fails, the whole call returns
					// Error.
					if (polyLoops.Size > 1)
					{
						IwTArray<IwPolyFace> splitFaces = this.ConnectInnerLoopsOfFace(pFace, inverseScale, tessCache, iwExtent2d, numXElements, numYElements);
						if (splitFaces == null)
						{
							IwAssert.Fails();
						}
						bool anyFailed = false;
						using (IEnumerator<IwPolyFace> enumerator = splitFaces.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								if (this.TriangulateFace(enumerator.Current, pOldVertexGrid, inverseScale) != IwStatus.Success)
								{
									anyFailed = true;
								}
							}
						}
						if (anyFailed)
						{
							return IwStatus.Error;
						}
						return IwStatus.Success;
					}
					IwPolyVertex singleLoopVertex = null;
					while (polyLoops.Size > 1)
					{
						IwPolyLoop smallestLoop = null;
						int fewestEdges = 99999999;
						for (int i = 1; i < polyLoops.Size; i++)
						{
							if (polyLoops[i].ListCount < fewestEdges)
							{
								smallestLoop = polyLoops[i];
								fewestEdges = smallestLoop.ListCount;
							}
						}
						IwPolyEdge closestEdge;
						IwPolyEdge closestLoopEdge;
						pFace.FindClosestPointToLoop(smallestLoop, null, out closestEdge, out closestLoopEdge);
						if (closestEdge == null)
						{
							return IwStatus.Error;
						}
						if (closestEdge.StartVertex.IsSingleVertexLoop())
						{
							singleLoopVertex = closestEdge.StartVertex;
						}
						if (closestLoopEdge.StartVertex.IsSingleVertexLoop())
						{
							singleLoopVertex = closestLoopEdge.StartVertex;
						}
						if (closestEdge.StartVertex == closestLoopEdge.StartVertex)
						{
							int edgesSewn = 0;
							int laminaRemaining = 0;
							pFace.PolyBrep.Sew(pFace.Tolerance * 1000, true, true, true, out edgesSewn, out laminaRemaining, false, true, null, true);
							IwAssert.Fails();
							return IwStatus.Error;
						}
						pFace.PolyBrep.MakeEdgeInFace(pFace, closestEdge.StartVertex, closestLoopEdge.StartVertex, pFace.Tolerance, out newEdge, out newLoop, out newFace, false, false);
						if (newEdge != null)
						{
							pFace.GetPolyLoops(polyLoops);
							this.TrySubdivideManifoldEdge(newEdge, inverseScale, tessCache, pOldVertexGrid);
						}
						else
						{
							IwAssert.Fails("Loop bridging of concave and convex loops error.");
						}
					}
					// dataArray is the backing array of faceEdgeList, so writes through either one
					// reach the same slots.
					IwPolyEdge[] dataArray = faceEdgeList.DataArray;
					// A face with three or fewer edges needs no cut.
					if (faceEdgeCount < 3)
					{
						return IwStatus.Success;
					}
					if (faceEdgeCount == 3)
					{
						return IwStatus.Success;
					}
					if (this.m_bUseSmoothing && isPlanar && faceEdgeCount >= 4)
					{
						return IwStatus.Success;
					}
					// A quad is split along one diagonal. When all four corners are convex, the
					// shorter diagonal is used. Example: for start points (0,0), (2,-1), (4,0),
					// (2,1), the 0-2 distance is 4 and the 1-3 distance is 2, so edges 1 and 3 are
					// joined. A tie also joins 1 and 3.
					if (faceEdgeCount == 4)
					{
						IwVector3d unitZ = new IwVector3d(0, 0, 1);
						double angleDegrees = 0;
						double chordDistance = 0;
						if (faceEdgeList[0].IsConvexCorner(unitZ, out angleDegrees, out chordDistance) && faceEdgeList[1].IsConvexCorner(unitZ, out angleDegrees, out chordDistance) && faceEdgeList[2].IsConvexCorner(unitZ, out angleDegrees, out chordDistance) && faceEdgeList[3].IsConvexCorner(unitZ, out angleDegrees, out chordDistance))
						{
							if (faceEdgeList[0].StartPoint.DistanceBetween(faceEdgeList[2].StartPoint) < faceEdgeList[1].StartPoint.DistanceBetween(faceEdgeList[3].StartPoint))
							{
								pFace.MakeManifoldEdge(faceEdgeList[0], faceEdgeList[2], true, out newEdge, out newLoop, out newFace, false);
							}
							else
							{
								pFace.MakeManifoldEdge(faceEdgeList[1], faceEdgeList[3], true, out newEdge, out newLoop, out newFace, false);
							}
							return IwStatus.Success;
						}
						// If only one opposite pair of corners is convex, the diagonal joins the
						// other two corners. If neither pair is fully convex, the quad falls
						// through to the general cutting below.
						if (faceEdgeList[0].IsConvexCorner(unitZ, out angleDegrees, out chordDistance) && faceEdgeList[2].IsConvexCorner(unitZ, out angleDegrees, out chordDistance))
						{
							pFace.MakeManifoldEdge(faceEdgeList[1], faceEdgeList[3], true, out newEdge, out newLoop, out newFace, false);
							return IwStatus.Success;
						}
						if (faceEdgeList[1].IsConvexCorner(unitZ, out angleDegrees, out chordDistance) && faceEdgeList[3].IsConvexCorner(unitZ, out angleDegrees, out chordDistance))
						{
							pFace.MakeManifoldEdge(faceEdgeList[0], faceEdgeList[2], true, out newEdge, out newLoop, out newFace, false);
							return IwStatus.Success;
						}
					}
					IwTArray<IwPolyEdge> insideVertices = IwTess.s_polyEdgeScratch4;
					insideVertices.ReSet();
					bool isDone = false;
					IwPolygonGrid2D iwPolygonGrid2D = pOldVertexGrid;
					// Without a grid from the caller, one is built that holds each edge's start
					// vertex as a box the size of its vertex tolerance. UniqueId is zeroed only
					// here, so edges used with a caller's grid keep the UniqueId they already had.
					if (iwPolygonGrid2D == null)
					{
						iwPolygonGrid2D = new IwPolygonGrid2D(iwExtent2d, numXElements, numYElements);
						for (int j = 0; j < faceEdgeCount; j++)
						{
							IwPolyEdge faceEdge = dataArray[j];
							faceEdge.UniqueId = 0;
							IwPolyVertex startVertex = faceEdge.StartVertex;
							IwExtent2d iwExtent2d1 = new IwExtent2d(new IwVector2d(startVertex.Point));
							iwExtent2d1.ExpandAbsolute(startVertex.Tolerance, startVertex.Tolerance);
							iwPolygonGrid2D.AddEdgeAsStartVertex(faceEdge, iwExtent2d1);
						}
					}
					IwVector3d unitZ1 = new IwVector3d(0, 0, 1);
					IwTArray<double> scoreArray = IwTess.s_doubleScratch3;
					scoreArray.ReSet();
					IwTArray<double> sideScoreArray = IwTess.s_doubleScratch4;
					sideScoreArray.ReSet();
					IwTArray<IwPolyEdge> partnerArray = IwTess.s_polyEdgeScratch5;
					partnerArray.ReSet();
					// UserIndex1 gives each edge its slot, and the score, side score and partner
					// arrays are all indexed by that slot. A corner score of 0 means the score has
					// not been computed yet.
					for (int k = 0; k < faceEdgeCount; k++)
					{
						dataArray[k].UserIndex1 = k;
						scoreArray.Add(0);
						sideScoreArray.Add(0);
						partnerArray.Add(null);
					}
					int size = faceEdgeList.Size;
					// candidateSlots holds up to 10 best candidate slots, ordered best first. uncuttableScore,
					// 999999, marks a corner that cannot be cut.
					int maxCandidates = 10;
					int[] candidateSlots = new int[maxCandidates];
					int candidateCount = 0;
					int uncuttableScore = 999999;
					while (!isDone)
					{
						// An emptied list means a partner cut or an exception changed the face
						// beyond what the slots track. The edges are reloaded from the face, and
						// all slots and scores start over.
						if (faceEdgeList.Size == 0)
						{
							pFace.GetPolyEdges(faceEdgeList);
							size = faceEdgeList.Size;
							scoreArray.ReSet();
							partnerArray.ReSet();
							sideScoreArray.ReSet();
							for (int l = 0; l < size; l++)
							{
								faceEdgeList[l].UserIndex1 = l;
								scoreArray.Add(0);
								sideScoreArray.Add(0);
								partnerArray.Add(null);
							}
						}
						// Three edges left means the face is a triangle.
						if (size == 3)
						{
							break;
						}
						IwPolyEdge[] slotEdges = faceEdgeList.DataArray;
						double[] cornerScores = scoreArray.DataArray;
						double[] sideScores = sideScoreArray.DataArray;
						IwPolyEdge[] partners = partnerArray.DataArray;
						int slotCount = faceEdgeList.Size;
						candidateCount = 0;
						// Fills in missing corner scores and offers each live slot to the
						// candidate list. Null slots belong to edges merged away by earlier cuts.
						for (int m = 0; m < slotCount; m++)
						{
							IwPolyEdge candidateEdge = slotEdges[m];
							if (candidateEdge != null)
							{
								if (cornerScores[candidateEdge.UserIndex1] == 0)
								{
									ComputeInteriorAngleScores(candidateEdge, unitZ1, singleLoopVertex, cornerScores, partners, sideScores);
								}
								DeleteUnnecessary(candidateEdge, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
							}
						}
						IwPolyEdge iwPolyEdge = null;
						// worstCandidateScore is the worst score in the candidate list. A rescored corner only
						// goes back into the list if it beats this value.
						double worstCandidateScore = cornerScores[candidateSlots[candidateCount - 1]];
						// Candidates are taken best first by removing the head of candidateSlots
						// and shifting the rest left.
						for (int n = 0; candidateCount > 0; n++)
						{
							if (size == 3)
							{
								break;
							}
							int bestSlot = candidateSlots[0];
							for (int o = 0; o < candidateCount - 1; o++)
							{
								candidateSlots[o] = candidateSlots[o + 1];
							}
							candidateCount--;
							double bestScore = cornerScores[bestSlot];
							// If the best candidate is uncuttable on the first pick, the face is
							// left as it is, with a warning and Success. On a later pick the outer
							// loop rescans instead.
							if (bestScore == uncuttableScore)
							{
								if (n > 0)
								{
									break;
								}
								IwAssert.Warning("Unable to triangulate.");
								return IwStatus.Success;
							}
							iwPolyEdge = faceEdgeList[bestSlot];
							if (iwPolyEdge == null)
							{
								continue;
							}
							// Edges with UniqueId below 3 can be rescored by
							// ComputeAdvancedScores. When it returns true, the corner is not cut
							// now, and its new score goes back into the candidates only if it
							// beats the worst listed score.
							if (iwPolyEdge.UniqueId < 3)
							{
								double newScore = 0;
								IwPolyEdge vertexClosestToCorner = null;
								if (this.ComputeAdvancedScores(iwPolyEdge, inverseScale, pFace, tessCache, bestScore, iwPolygonGrid2D, insideVertices, out newScore, out vertexClosestToCorner))
								{
									cornerScores[bestSlot] = newScore;
									partnerArray[bestSlot] = vertexClosestToCorner;
									if (!(newScore < worstCandidateScore))
									{
										continue;
									}
									DeleteUnnecessary(iwPolyEdge, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
									continue;
								}
							}
							// Scores above 99999 keep only their remainder mod 100000, and a
							// thousandth of that is the subdivision weight. Example: 250500 gives
							// 50500 and a weight of 50.5. Any positive weight at a depth below 3
							// queues the new edge for subdivision.
							double rawScore = scoreArray[iwPolyEdge.UserIndex1];
							if (rawScore > 99999)
							{
								rawScore = rawScore % 100000;
							}
							double subdivisionWeight = rawScore / 1000;
							IwPolyEdge partnerEdge = partnerArray[iwPolyEdge.UserIndex1];
							// With no partner, the corner is cut off by joining the start vertices
							// of the CW and CCW neighbour edges. The scores and candidate entries
							// of all three edges are cleared first, since the cut changes those
							// corners.
							if (partnerEdge == null)
							{
								IwPolyEdge cWPolyEdge = iwPolyEdge.CWPolyEdge;
								IwPolyEdge cCWPolyEdge = iwPolyEdge.CCWPolyEdge;
								IwPolyVertex startVertex1 = cWPolyEdge.StartVertex;
								IwPolyVertex iwPolyVertex = cCWPolyEdge.StartVertex;
								try
								{
									cornerScores[cCWPolyEdge.UserIndex1] = 0;
									cornerScores[cWPolyEdge.UserIndex1] = 0;
									cornerScores[iwPolyEdge.UserIndex1] = 0;
									DeleteFromArray(iwPolyEdge.UserIndex1, ref candidateCount, candidateSlots);
									DeleteFromArray(cWPolyEdge.UserIndex1, ref candidateCount, candidateSlots);
									DeleteFromArray(cCWPolyEdge.UserIndex1, ref candidateCount, candidateSlots);
									pFace.MakeManifoldEdge(cWPolyEdge, cCWPolyEdge, true, out newEdge, out newLoop, out newFace, false);
									// The new edge must stay on pFace, the face still being cut,
									// and a new face must be split off.
									if (newFace == null || newEdge.PolyFace != pFace)
									{
										IwAssert.Fails();
									}
									IwPolyEdge radial = newEdge.Radial;
									AddEdgeStartVertexToVertexTree(newEdge, iwPolygonGrid2D);
									if (subdivisionWeight > 0 && IwTess.s_iCounter < 3)
									{
										if (subdivisionWeight > 20)
										{
											subdivisionWeight = 20;
										}
										cutEdges.Add(newEdge);
									}
									// The new edge takes over the cut corner's slot and the CW
									// neighbour's slot is nulled. The slot arrays keep their
									// length, while size, the live edge count, drops by one.
									dataArray[iwPolyEdge.UserIndex1] = newEdge;
									cornerScores[iwPolyEdge.UserIndex1] = 0;
									newEdge.UserIndex1 = iwPolyEdge.UserIndex1;
									faceEdgeList[cWPolyEdge.UserIndex1] = null;
									// Only the corners touched by the cut are rescored. Each one
									// rejoins the candidates only if it beats the worst listed
									// score.
									ComputeInteriorAngleScores(newEdge, unitZ1, singleLoopVertex, cornerScores, partners, sideScores);
									if (cornerScores[newEdge.UserIndex1] < worstCandidateScore)
									{
										DeleteUnnecessary(newEdge, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
									}
									ComputeInteriorAngleScores(cCWPolyEdge, unitZ1, singleLoopVertex, cornerScores, partners, sideScores);
									if (cornerScores[cCWPolyEdge.UserIndex1] < worstCandidateScore)
									{
										DeleteUnnecessary(cCWPolyEdge, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
									}
									size--;
								}
								catch
								{
									// On any exception the list is emptied, so the next round
									// reloads the face.
									faceEdgeList.ReSet();
								}
							}
							else
							{
								// With a partner, the corner is joined to that edge's vertex
								// instead. The list is emptied first so the next round reloads it.
								// The new edge and its radial get fresh slots appended to the
								// score arrays.
								faceEdgeList.ReSet();
								cornerScores[partnerEdge.UserIndex1] = 0;
								cornerScores[iwPolyEdge.UserIndex1] = 0;
								// Exceptions from this cut are ignored, and the loop goes on with
								// the emptied list.
								try
								{
									pFace.MakeManifoldEdge(iwPolyEdge, partnerEdge, true, out newEdge, out newLoop, out newFace, false);
									newEdge.UserIndex1 = scoreArray.Size;
									scoreArray.Add(0);
									sideScoreArray.Add(0);
									newEdge.Radial.UserIndex1 = scoreArray.Size;
									scoreArray.Add(0);
									sideScoreArray.Add(0);
									AddEdgeStartVertexToVertexTree(newEdge, iwPolygonGrid2D);
									AddEdgeStartVertexToVertexTree(newEdge.Radial, iwPolygonGrid2D);
									if (subdivisionWeight > 0 && IwTess.s_iCounter < 3)
									{
										if (subdivisionWeight > 20)
										{
											subdivisionWeight = 20;
										}
										cutEdges.Add(newEdge);
									}
									ComputeInteriorAngleScores(newEdge, unitZ1, singleLoopVertex, cornerScores, partners, sideScores);
									if (cornerScores[newEdge.UserIndex1] < worstCandidateScore)
									{
										DeleteUnnecessary(newEdge, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
									}
									ComputeInteriorAngleScores(newEdge.Radial, unitZ1, singleLoopVertex, cornerScores, partners, sideScores);
									if (cornerScores[newEdge.Radial.UserIndex1] < worstCandidateScore)
									{
										DeleteUnnecessary(newEdge.Radial, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
									}
									ComputeInteriorAngleScores(partnerEdge, unitZ1, singleLoopVertex, cornerScores, partners, sideScores);
									if (cornerScores[partnerEdge.UserIndex1] < worstCandidateScore)
									{
										DeleteUnnecessary(partnerEdge, cornerScores, sideScores, ref candidateCount, maxCandidates, candidateSlots);
									}
									// When the cut splits off a new face, both sides are
									// triangulated by recursive calls. This call returns Success
									// whatever those calls report.
									if (newFace != null)
									{
										IwStatus iwStatu = this.TriangulateFace(pFace, iwPolygonGrid2D, inverseScale);
										IwStatus iwStatu1 = this.TriangulateFace(newFace, iwPolygonGrid2D, inverseScale);
										return IwStatus.Success;
									}
								}
								catch
								{
								}
							}
						}
					}
					// Edge subdivision and retriangulation run only at depths below 3. A cut edge
					// is subdivided only when the aspect ratios on both its sides exceed 0.003. An
					// edge without a radial counts as 1 on that side.
					if (IwTess.s_iCounter < 3)
					{
						for (int p = 0; p < cutEdges.Size; p++)
						{
							IwPolyEdge cutEdge = cutEdges[p];
							double aspectRatio = 0;
							double radialAspectRatio = 1;
							cutEdge.ComputeAspectRatio(out aspectRatio);
							if (cutEdge.Radial != null)
							{
								cutEdge.Radial.ComputeAspectRatio(out radialAspectRatio);
							}
							if (aspectRatio > 0.003 && radialAspectRatio > 0.003)
							{
								this.TrySubdivideManifoldEdge(cutEdges[p], inverseScale, tessCache, iwPolygonGrid2D);
							}
						}
						if (cutEdges.Size > 0)
						{
							// The list is copied before the loop, because the recursive calls
							// reset the shared static s_polyEdgeScratch2.
							IwTArray<IwPolyEdge> cutEdgesCopy = new IwTArray<IwPolyEdge>();
							cutEdgesCopy.Append(cutEdges);
							// Each face beside a cut edge is retriangulated with a newly built
							// grid, and the far side only when the edge is manifold. The statuses
							// these calls return are not used.
							for (int q = 0; q < cutEdgesCopy.Size; q++)
							{
								IwPolyEdge copiedEdge = cutEdgesCopy[q];
								IwPolyFace polyFace = copiedEdge.PolyFace;
								IwStatus iwStatu2 = this.TriangulateFace(polyFace, null, inverseScale);
								if (copiedEdge.IsManifold())
								{
									IwPolyFace polyFace1 = copiedEdge.m_pNextRadialE.PolyFace;
									IwStatus iwStatu3 = this.TriangulateFace(polyFace1, null, inverseScale);
								}
							}
						}
					}
					return IwStatus.Success;
				}
				else
				{
					return IwStatus.Error;
				}
			}
			finally
			{
				IwTess.s_iCounter--;
			}
		}
	}
}
