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
		/// Casts a ray from the sole vertex of a one-vertex loop and records a bridge pair: the
		/// loop's edge goes into loopEdges and the hit boundary edge into faceEdges, at matching
		/// indices. If the ray hits nothing, neither list is changed.
		/// </summary>
		public void FireSingleRayFromSingleVertexLoop(IwPolyLoop singleVertexLoop, IwVector3d rayVector, IwPolygonGrid2D polygonGrid, IwTArray<IwPolyEdge> loopEdges, IwTArray<IwPolyEdge> faceEdges)
		{
			bool flag;
			// The start point is nudged 1E-12 along the ray so the vertex does not report a hit on
			// itself.
			IwVector3d startPoint = singleVertexLoop.FirstPolyEdge.StartPoint + 1E-12 * rayVector;
			IwSolution solution = polygonGrid.RayFire2D(startPoint, rayVector, out flag);
			if (!flag)
			{
				return;
			}
			IwSolution solution1 = solution;
			IwSimple2DLineOrPoint item = solution1.m_apObjects[0] as IwSimple2DLineOrPoint;
			IwPolyEdge relatedObject = item.m_relatedObject as IwPolyEdge;
			IwPolyVertex iwPolyVertex = item.m_relatedObject as IwPolyVertex;
			if (relatedObject != null)
			{
				IwVector3d startPoint1 = startPoint + solution1.m_vStart[0] * rayVector;
				double num = startPoint1.DistanceBetween(relatedObject.StartPoint);
				double endPoint = startPoint1.DistanceBetween(relatedObject.EndPoint);
				// Of the two ends of the hit edge, the bridge goes to the nearer one. If the start
				// is nearer, the edge is used as is. Otherwise its CCW neighbour is used, since
				// that edge starts at this edge's end point.
				if (num <= endPoint)
				{
					loopEdges.Add(singleVertexLoop.FirstPolyEdge);
					faceEdges.Add(relatedObject);
					return;
				}
				loopEdges.Add(singleVertexLoop.FirstPolyEdge);
				faceEdges.Add(relatedObject.CCWPolyEdge);
				return;
			}
			// A hit object that is neither an edge nor a vertex is unexpected.
			if (iwPolyVertex == null)
			{
				IwAssert.Fails();
				return;
			}
			loopEdges.Add(singleVertexLoop.FirstPolyEdge);
			faceEdges.Add(iwPolyVertex.FirstPolyEdge);
		}

		/// <summary>
		/// Bridges each inner loop of pFace to other edges of the face so that every resulting face
		/// has a single outline. Returns pFace and any faces split off from it. The loop runs at
		/// most twice. The first pass uses min/max or ray-cast candidates with a surface tolerance
		/// factor of 1. If some face still has an unresolved orientation, the pieces are merged
		/// back and a second pass uses corner candidates with a factor of 10.
		/// </summary>
		public IwTArray<IwPolyFace> ConnectInnerLoopsOfFace(IwPolyFace pFace, IwVector3d inverseScale, IwTessSrfCache pTessCache, IwExtent2d sFaceDomain, int numXElements, int numYElements)
		{
			bool flag = false;
			IwTArray<IwPolyFace> iwTArray = new IwTArray<IwPolyFace>();
			for (int i = 0; i < 2; i++)
			{
				IwTArray<IwPolyLoop> polyLoops = pFace.GetPolyLoops();
				IwTArray<IwPolyEdge> iwTArray1 = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> iwTArray2 = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> iwTArray3 = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyEdge> iwTArray4 = new IwTArray<IwPolyEdge>();
				IwTArray<IwTess.IwLinearSortedEdge> iwTArray5 = new IwTArray<IwTess.IwLinearSortedEdge>();
				IwTArray<IwTess.IwLinearSortedEdge> iwTArray6 = new IwTArray<IwTess.IwLinearSortedEdge>();
				IwTArray<IwPolyEdge> iwTArray7 = new IwTArray<IwPolyEdge>();
				pFace.GetPolyEdges(iwTArray7);
				using (IEnumerator<IwPolyEdge> enumerator = iwTArray7.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						IwPolyEdge current = enumerator.Current;
						IwVector3d startPoint = current.StartPoint;
						// Edges are indexed by start x and by start y, so the closest-point
						// searches can use sorted lookups.
						iwTArray5.Add(new IwTess.IwLinearSortedEdge(startPoint.x, current));
						iwTArray6.Add(new IwTess.IwLinearSortedEdge(startPoint.y, current));
					}
				}
				// The data arrays are trimmed to the live size first. Otherwise Array.Sort would
				// also sort the unused capacity slots.
				iwTArray5.SetSizeExact(iwTArray5.Size);
				iwTArray6.SetSizeExact(iwTArray6.Size);
				Array.Sort<IwTess.IwLinearSortedEdge>(iwTArray5.DataArray);
				Array.Sort<IwTess.IwLinearSortedEdge>(iwTArray6.DataArray);
				IwPolygonGrid2D iwPolygonGrid2D = new IwPolygonGrid2D(sFaceDomain, numXElements, numYElements);
				iwPolygonGrid2D.AddEdgesAndVerticesToGrid(iwTArray7);
				// Loop 0 is the outer loop, so only the inner loops from index 1 on are bridged.
				for (int j = 1; j < polyLoops.Size; j++)
				{
					IwPolyLoop item = polyLoops[j];
					if (i != 0)
					{
						this.FindClosestPointsToCorners(item, iwTArray5, iwTArray6, iwTArray1, iwTArray2);
					}
					else if (!item.IsVertexLoop())
					{
						this.FindClosestPointsToMinMaxOfLoop(polyLoops[j], iwTArray5, iwTArray6, iwTArray1, iwTArray2);
					}
					else
					{
						this.FindClosestIsoRayFirePointsOfVertexLoop(item, iwPolygonGrid2D, iwTArray1, iwTArray2);
					}
					for (int k = 0; k < iwTArray1.Size; k++)
					{
						IwPolyEdge startPoint1 = iwTArray1[k];
						IwPolyEdge endPoint = iwTArray2[k];
						// A candidate bridge crossing one already accepted is dropped. Accepted
						// bridges are added to the grid, so later candidates are tested against
						// them too.
						if (!this.DoesSegIntersectPreviousSeg(iwPolygonGrid2D, startPoint1.StartPoint, endPoint.StartPoint))
						{
							IwExtent2d iwExtent2d = new IwExtent2d(new IwVector2d(startPoint1.StartPoint));
							iwExtent2d.AddPoint2d(new IwVector2d(endPoint.StartPoint));
							iwExtent2d.ExpandAbsolute(startPoint1.Tolerance, endPoint.Tolerance);
							IwSimple2DLineOrPoint iwSimple2DLineOrPoint = new IwSimple2DLineOrPoint(startPoint1.StartPoint, endPoint.StartPoint, startPoint1, startPoint1.Tolerance);
							iwPolygonGrid2D.AddObject(iwSimple2DLineOrPoint, iwExtent2d);
							iwTArray3.Add(startPoint1);
							iwTArray4.Add(endPoint);
						}
					}
				}
				IwTArray<IwPolyEdge> polyEdges = pFace.GetPolyEdges();
				iwTArray.Add(pFace);
				// This factor is passed to CheckAgainstSurfaceTolerances. It is 10 on the retry
				// pass, so more bridges are accepted there.
				double num = 1;
				if (i == 1)
				{
					num = 10;
				}
				for (int l = 0; l < iwTArray3.Size; l++)
				{
					IwPolyEdge item1 = iwTArray3[l];
					IwPolyEdge item2 = iwTArray4[l];
					// CanMakeEdgeBetweenVertices may replace item1 and item2 with the edges that
					// actually share the face at those vertices.
					if (pFace.PolyBrep.CanMakeEdgeBetweenVertices(item1.StartVertex, item2.StartVertex, out item1, out item2))
					{
						IwVector3d vector3d = EleDiv(item1.StartPoint, inverseScale);
						IwVector3d vector3d1 = EleDiv(item2.StartPoint, inverseScale);
						if (this.CheckAgainstSurfaceTolerances(pTessCache, vector3d, vector3d1, num))
						{
							IwPolyFace iwPolyFace = item1.PolyFace;
							IwPolyFace iwPolyFace1 = null;
							IwPolyEdge iwPolyEdge = null;
							IwPolyLoop iwPolyLoop = null;
							iwPolyFace.PolyBrep.MakeEdgeInFace(iwPolyFace, item1.StartVertex, item2.StartVertex, pFace.Tolerance, out iwPolyEdge, out iwPolyLoop, out iwPolyFace1, false, true);
							if (iwPolyEdge != null)
							{
								// Both sides of each new edge are added, so the final fix-up call
								// sees the full edge set.
								polyEdges.Add(iwPolyEdge);
								polyEdges.Add(iwPolyEdge.Radial);
							}
							if (iwPolyFace1 != null)
							{
								iwTArray.Add(iwPolyFace1);
							}
						}
					}
				}
				InsertFacesIntoBrep(pFace, polyEdges, iwTArray);
				flag = false;
				if (iwTArray.Size > 0)
				{
					using (IEnumerator<IwPolyFace> enumerator1 = iwTArray.GetEnumerator())
					{
						while (enumerator1.MoveNext())
						{
							IwTArray<IwPolyLoop> polyLoops1 = enumerator1.Current.GetPolyLoops();
							if (polyLoops1.Size > 1)
							{
								IwAssert.Fails();
							}
							IwOrientationType iwOrientationType = IwOrientationType.Unknown;
							double num1 = 0;
							// A piece whose loop is not counter-clockwise about +Z (clockwise or of
							// unresolved orientation) marks this attempt for a retry. On the second
							// pass that same result is treated as an invalid loop.
							polyLoops1[0].ComputeLoopOrientation(IwVector3d.UnitZ, out iwOrientationType, out num1);
							if (iwOrientationType != IwOrientationType.CounterClockwise)
							{
								flag = true;
							}
						}
					}
				}
				if (flag && i == 1)
				{
					IwAssert.Fails("Invalid loop detected");
				}
				// To retry, every loop of each split-off face is moved back into the first face
				// and the emptied face is disposed, which rebuilds the original face before pass
				// two.
				if (flag)
				{
					IwPolyFace item3 = iwTArray[0];
					for (int m = 1; m < iwTArray.Size; m++)
					{
						IwPolyFace polyFaces = iwTArray[m];
						using (IEnumerator<IwPolyLoop> enumerator2 = polyFaces.GetPolyLoops().GetEnumerator())
						{
							while (enumerator2.MoveNext())
							{
								IwPolyLoop current1 = enumerator2.Current;
								current1.PolyFace.Remove(current1);
								item3.PostInsert(current1);
							}
						}
						polyFaces.Dispose();
					}
					pFace = item3;
				}
				else
				{
					break;
				}
			}
			return iwTArray;
		}

		/// <summary>
		/// Triangulates a face in place by cutting off corners, best score first. It calls itself
		/// for the faces it splits off. The scratch arrays are static and shared across calls, and
		/// nesting depth is counted in s_iCounter. Past a depth of 15 the call returns Error. Subdividing
		/// and retriangulating long edges only happens at depths below 3.
		/// </summary>
		public IwStatus TriangulateFace(IwPolyFace pFace, IwPolygonGrid2D pOldVertexGrid, IwVector3d inverseScale)
		{
			// The scratch buffers are allocated once. Each use calls ReSet instead of allocating
			// again.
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
			int num = IwTess.s_iCounter;
			IwTess.s_iCounter = num + 1;
			try
			{
				if (IwTess.s_iCounter <= 15)
				{
					IwPolyEdge relatedObject = null;
					IwPolyLoop relatedObject1 = null;
					IwPolyFace relatedObject2 = null;
					IwFace originalFace = pFace.GetOriginalFace() as IwFace;
					IwTArray<IwPolyEdge> iwTArray = IwTess.s_polyEdgeScratch3;
					pFace.GetPolyEdges(iwTArray);
					int faceEdges = iwTArray.Size;
					if (faceEdges == 0)
					{
						return IwStatus.Success;
					}
					IwExtent3d mMaxVertexSize = new IwExtent3d();
					pFace.CalculateBoundingBox(ref mMaxVertexSize);
					IwExtent2d iwExtent2d = new IwExtent2d(new IwVector2d(mMaxVertexSize.Min), new IwVector2d(mMaxVertexSize.Max));
					// The grid size is 30x30 cells, or 15x15 for faces with fewer than 100 edges.
					int num1 = 30;
					int num2 = 30;
					if (iwTArray.Size < 100)
					{
						num1 = 15;
						num2 = 15;
					}
					bool flag = false;
					// When m_bUseSmoothing is set, planar surfaces are detected, whether a true plane or a
					// B-spline that tests as a plane. Such faces skip corner cutting once they
					// have 4 or more edges.
					if (this.m_bUseSmoothing)
					{
						IwSurface surface = originalFace.Surface;
						if (surface is IwBSPlane)
						{
							flag = true;
						}
						else
						{
							IwBSplineSurface iwBSplineSurface = surface as IwBSplineSurface;
							if (iwBSplineSurface != null)
							{
								IwBSPlane iwBSPlane = null;
								if (IwBSPlane.IsNurbSurfacePlane(iwBSplineSurface, out iwBSPlane, 1))
								{
									flag = true;
									iwBSPlane.Dispose();
								}
							}
						}
					}
					IwTessSrfCache item = this.m_faceCaches[originalFace];
					IwTArray<IwPolyEdge> iwTArray1 = IwTess.s_polyEdgeScratch2;
					iwTArray1.ReSet();
					IwTArray<IwPolyLoop> polyLoops = IwTess.s_polyLoopScratch;
					pFace.GetPolyLoops(polyLoops);
					// Faces with holes are first split into single-loop faces, and each piece is
					// then triangulated on its own. Any failing piece makes the whole call return
					// Error.
					if (polyLoops.Size > 1)
					{
						IwTArray<IwPolyFace> iwTArray2 = this.ConnectInnerLoopsOfFace(pFace, inverseScale, item, iwExtent2d, num1, num2);
						if (iwTArray2 == null)
						{
							IwAssert.Fails();
						}
						bool flag1 = false;
						using (IEnumerator<IwPolyFace> enumerator = iwTArray2.GetEnumerator())
						{
							while (enumerator.MoveNext())
							{
								if (this.TriangulateFace(enumerator.Current, pOldVertexGrid, inverseScale) != IwStatus.Success)
								{
									flag1 = true;
								}
							}
						}
						if (flag1)
						{
							return IwStatus.Error;
						}
						return IwStatus.Success;
					}
					IwPolyVertex relatedObject3 = null;
					// This bridging path only runs if more than one loop remains. The smallest
					// inner loop is joined to its closest point on the face each time round.
					while (polyLoops.Size > 1)
					{
						IwPolyLoop item1 = null;
						int num3 = 99999999;
						for (int i = 1; i < polyLoops.Size; i++)
						{
							if (polyLoops[i].ListCount < num3)
							{
								item1 = polyLoops[i];
								num3 = item1.ListCount;
							}
						}
						IwPolyEdge closestEdge;
						IwPolyEdge closestLoopEdge;
						pFace.FindClosestPointToLoop(item1, null, out closestEdge, out closestLoopEdge);
						if (closestEdge == null)
						{
							return IwStatus.Error;
						}
						if (closestEdge.StartVertex.IsSingleVertexLoop())
						{
							relatedObject3 = closestEdge.StartVertex;
						}
						if (closestLoopEdge.StartVertex.IsSingleVertexLoop())
						{
							relatedObject3 = closestLoopEdge.StartVertex;
						}
						// Coincident closest vertices mean the model is not sewn. The model is
						// sewn before reporting the error.
						if (closestEdge.StartVertex == closestLoopEdge.StartVertex)
						{
							int num4 = 0;
							int num5 = 0;
							pFace.PolyBrep.Sew(pFace.Tolerance * 1000, true, true, true, out num4, out num5, false, true, null, true);
							IwAssert.Fails();
							return IwStatus.Error;
						}
						pFace.PolyBrep.MakeEdgeInFace(pFace, closestEdge.StartVertex, closestLoopEdge.StartVertex, pFace.Tolerance, out relatedObject, out relatedObject1, out relatedObject2, false, false);
						if (relatedObject != null)
						{
							pFace.GetPolyLoops(polyLoops);
							this.TrySubdivideManifoldEdge(relatedObject, inverseScale, item, pOldVertexGrid);
						}
						else
						{
							IwAssert.Fails("Loop bridging of concave and convex loops error.");
						}
					}
					IwPolyEdge[] dataArray = iwTArray.DataArray;
					// Faces with three or fewer edges are already triangles, or degenerate, and
					// are left as they are.
					if (faceEdges < 3)
					{
						return IwStatus.Success;
					}
					if (faceEdges == 3)
					{
						return IwStatus.Success;
					}
					if (this.m_bUseSmoothing && flag && faceEdges >= 4)
					{
						return IwStatus.Success;
					}
					// For a quad that is fully convex, the shorter diagonal is cut. Otherwise the
					// diagonal is cut between the two convex opposite corners.
					if (faceEdges == 4)
					{
						IwVector3d unitZ = new IwVector3d(0, 0, 1);
						double num6 = 0;
						double num7 = 0;
						if (iwTArray[0].IsConvexCorner(unitZ, out num6, out num7) && iwTArray[1].IsConvexCorner(unitZ, out num6, out num7) && iwTArray[2].IsConvexCorner(unitZ, out num6, out num7) && iwTArray[3].IsConvexCorner(unitZ, out num6, out num7))
						{
							if (iwTArray[0].StartPoint.DistanceBetween(iwTArray[2].StartPoint) < iwTArray[1].StartPoint.DistanceBetween(iwTArray[3].StartPoint))
							{
								pFace.MakeManifoldEdge(iwTArray[0], iwTArray[2], true, out relatedObject, out relatedObject1, out relatedObject2, false);
							}
							else
							{
								pFace.MakeManifoldEdge(iwTArray[1], iwTArray[3], true, out relatedObject, out relatedObject1, out relatedObject2, false);
							}
							return IwStatus.Success;
						}
						if (iwTArray[0].IsConvexCorner(unitZ, out num6, out num7) && iwTArray[2].IsConvexCorner(unitZ, out num6, out num7))
						{
							pFace.MakeManifoldEdge(iwTArray[1], iwTArray[3], true, out relatedObject, out relatedObject1, out relatedObject2, false);
							return IwStatus.Success;
						}
						if (iwTArray[1].IsConvexCorner(unitZ, out num6, out num7) && iwTArray[3].IsConvexCorner(unitZ, out num6, out num7))
						{
							pFace.MakeManifoldEdge(iwTArray[0], iwTArray[2], true, out relatedObject, out relatedObject1, out relatedObject2, false);
							return IwStatus.Success;
						}
					}
					IwTArray<IwPolyEdge> iwTArray3 = IwTess.s_polyEdgeScratch4;
					iwTArray3.ReSet();
					bool flag2 = false;
					// A grid passed in by the caller is reused. Otherwise a new grid of the start
					// vertices is built. UniqueId is cleared here because it gates the advanced
					// scoring further down.
					IwPolygonGrid2D iwPolygonGrid2D = pOldVertexGrid;
					if (iwPolygonGrid2D == null)
					{
						iwPolygonGrid2D = new IwPolygonGrid2D(iwExtent2d, num1, num2);
						for (int j = 0; j < faceEdges; j++)
						{
							IwPolyEdge item2 = dataArray[j];
							item2.UniqueId = 0;
							IwPolyVertex startVertex = item2.StartVertex;
							IwExtent2d iwExtent2d1 = new IwExtent2d(new IwVector2d(startVertex.Point));
							iwExtent2d1.ExpandAbsolute(startVertex.Tolerance, startVertex.Tolerance);
							iwPolygonGrid2D.AddEdgeAsStartVertex(item2, iwExtent2d1);
						}
					}
					IwVector3d unitZ1 = new IwVector3d(0, 0, 1);
					IwTArray<double> iwTArray4 = IwTess.s_doubleScratch3;
					iwTArray4.ReSet();
					IwTArray<double> iwTArray5 = IwTess.s_doubleScratch4;
					iwTArray5.ReSet();
					IwTArray<IwPolyEdge> iwTArray6 = IwTess.s_polyEdgeScratch5;
					iwTArray6.ReSet();
					// UserIndex1 ties each edge to its slot in the score, side score and partner
					// arrays. A score of 0 means the slot still needs scoring.
					for (int k = 0; k < faceEdges; k++)
					{
						dataArray[k].UserIndex1 = k;
						iwTArray4.Add(0);
						iwTArray5.Add(0);
						iwTArray6.Add(null);
					}
					int size = iwTArray.Size;
					// numArray holds up to 10 best candidate slots, ordered best first. num9,
					// 999999, marks a corner that cannot be cut.
					int num8 = 10;
					int[] numArray = new int[num8];
					int size1 = 0;
					int num9 = 999999;
					while (!flag2)
					{
						// An empty edge list means an earlier cut failed or split the face. The
						// edges are reloaded and all scores reset.
						if (iwTArray.Size == 0)
						{
							pFace.GetPolyEdges(iwTArray);
							size = iwTArray.Size;
							iwTArray4.ReSet();
							iwTArray6.ReSet();
							iwTArray5.ReSet();
							for (int l = 0; l < size; l++)
							{
								iwTArray[l].UserIndex1 = l;
								iwTArray4.Add(0);
								iwTArray5.Add(0);
								iwTArray6.Add(null);
							}
						}
						if (size == 3)
						{
							break;
						}
						IwPolyEdge[] jB = iwTArray.DataArray;
						double[] numArray1 = iwTArray4.DataArray;
						double[] jD = iwTArray5.DataArray;
						IwPolyEdge[] jR = iwTArray6.DataArray;
						int size2 = iwTArray.Size;
						size1 = 0;
						for (int m = 0; m < size2; m++)
						{
							IwPolyEdge item3 = jB[m];
							if (item3 != null)
							{
								if (numArray1[item3.UserIndex1] == 0)
								{
									ComputeInteriorAngleScores(item3, unitZ1, relatedObject3, numArray1, jR, jD);
								}
								DeleteUnnecessary(item3, numArray1, jD, ref size1, num8, numArray);
							}
						}
						IwPolyEdge iwPolyEdge = null;
						// num10 is the worst score in the candidate list. A rescored corner only
						// goes back into the list if it beats this value.
						double num10 = numArray1[numArray[size1 - 1]];
						for (int n = 0; size1 > 0; n++)
						{
							if (size == 3)
							{
								break;
							}
							int num11 = numArray[0];
							for (int o = 0; o < size1 - 1; o++)
							{
								numArray[o] = numArray[o + 1];
							}
							size1--;
							double num12 = numArray1[num11];
							// If the best candidate is uncuttable on the first try, the face is
							// given up with a warning. On later tries the inner loop is restarted
							// instead.
							if (num12 == num9)
							{
								if (n > 0)
								{
									break;
								}
								IwAssert.Warning("Unable to triangulate.");
								return IwStatus.Success;
							}
							iwPolyEdge = iwTArray[num11];
							if (iwPolyEdge == null)
							{
								continue;
							}
							// At most 3 advanced scorings are done per edge, as limited by
							// UniqueId. A scoring that succeeds requeues the corner instead of
							// cutting it.
							if (iwPolyEdge.UniqueId < 3)
							{
								double num13 = 0;
								IwPolyEdge relatedObject4 = null;
								if (this.ComputeAdvancedScores(iwPolyEdge, inverseScale, pFace, item, num12, iwPolygonGrid2D, iwTArray3, out num13, out relatedObject4))
								{
									numArray1[num11] = num13;
									iwTArray6[num11] = relatedObject4;
									if (!(num13 < num10))
									{
										continue;
									}
									DeleteUnnecessary(iwPolyEdge, numArray1, jD, ref size1, num8, numArray);
									continue;
								}
							}
							// Scores over 99999 carry a flag in their upper digits. The remainder
							// divided by 1000 gives the subdivision weight. For example, 102500
							// becomes 2500, then 2.5.
							double num14 = iwTArray4[iwPolyEdge.UserIndex1];
							if (num14 > 99999)
							{
								num14 = num14 % 100000;
							}
							double num15 = num14 / 1000;
							IwPolyEdge item4 = iwTArray6[iwPolyEdge.UserIndex1];
							// With no partner edge, the ear is cut between the neighbouring
							// vertices. The new edge takes the removed corner's slot, and the CW
							// neighbour's slot is set to null.
							if (item4 == null)
							{
								IwPolyEdge cWPolyEdge = iwPolyEdge.CWPolyEdge;
								IwPolyEdge cCWPolyEdge = iwPolyEdge.CCWPolyEdge;
								IwPolyVertex startVertex1 = cWPolyEdge.StartVertex;
								IwPolyVertex iwPolyVertex = cCWPolyEdge.StartVertex;
								try
								{
									numArray1[cCWPolyEdge.UserIndex1] = 0;
									numArray1[cWPolyEdge.UserIndex1] = 0;
									numArray1[iwPolyEdge.UserIndex1] = 0;
									DeleteFromArray(iwPolyEdge.UserIndex1, ref size1, numArray);
									DeleteFromArray(cWPolyEdge.UserIndex1, ref size1, numArray);
									DeleteFromArray(cCWPolyEdge.UserIndex1, ref size1, numArray);
									pFace.MakeManifoldEdge(cWPolyEdge, cCWPolyEdge, true, out relatedObject, out relatedObject1, out relatedObject2, false);
									if (relatedObject2 == null || relatedObject.PolyFace != pFace)
									{
										IwAssert.Fails();
									}
									IwPolyEdge radial = relatedObject.Radial;
									AddEdgeStartVertexToVertexTree(relatedObject, iwPolygonGrid2D);
									if (num15 > 0 && IwTess.s_iCounter < 3)
									{
										if (num15 > 20)
										{
											num15 = 20;
										}
										iwTArray1.Add(relatedObject);
									}
									dataArray[iwPolyEdge.UserIndex1] = relatedObject;
									numArray1[iwPolyEdge.UserIndex1] = 0;
									relatedObject.UserIndex1 = iwPolyEdge.UserIndex1;
									iwTArray[cWPolyEdge.UserIndex1] = null;
									ComputeInteriorAngleScores(relatedObject, unitZ1, relatedObject3, numArray1, jR, jD);
									if (numArray1[relatedObject.UserIndex1] < num10)
									{
										DeleteUnnecessary(relatedObject, numArray1, jD, ref size1, num8, numArray);
									}
									ComputeInteriorAngleScores(cCWPolyEdge, unitZ1, relatedObject3, numArray1, jR, jD);
									if (numArray1[cCWPolyEdge.UserIndex1] < num10)
									{
										DeleteUnnecessary(cCWPolyEdge, numArray1, jD, ref size1, num8, numArray);
									}
									size--;
								}
								catch
								{
									// A failed cut clears the edge list, which forces a full
									// reload and rescore on the next pass.
									iwTArray.ReSet();
								}
							}
							else
							{
								iwTArray.ReSet();
								numArray1[item4.UserIndex1] = 0;
								numArray1[iwPolyEdge.UserIndex1] = 0;
								try
								{
									pFace.MakeManifoldEdge(iwPolyEdge, item4, true, out relatedObject, out relatedObject1, out relatedObject2, false);
									// Both sides of the new edge get new slots appended to the
									// score arrays. The partner array is not extended, so it must
									// not be indexed at these slots.
									relatedObject.UserIndex1 = iwTArray4.Size;
									iwTArray4.Add(0);
									iwTArray5.Add(0);
									relatedObject.Radial.UserIndex1 = iwTArray4.Size;
									iwTArray4.Add(0);
									iwTArray5.Add(0);
									AddEdgeStartVertexToVertexTree(relatedObject, iwPolygonGrid2D);
									AddEdgeStartVertexToVertexTree(relatedObject.Radial, iwPolygonGrid2D);
									if (num15 > 0 && IwTess.s_iCounter < 3)
									{
										if (num15 > 20)
										{
											num15 = 20;
										}
										iwTArray1.Add(relatedObject);
									}
									ComputeInteriorAngleScores(relatedObject, unitZ1, relatedObject3, numArray1, jR, jD);
									if (numArray1[relatedObject.UserIndex1] < num10)
									{
										DeleteUnnecessary(relatedObject, numArray1, jD, ref size1, num8, numArray);
									}
									ComputeInteriorAngleScores(relatedObject.Radial, unitZ1, relatedObject3, numArray1, jR, jD);
									if (numArray1[relatedObject.Radial.UserIndex1] < num10)
									{
										DeleteUnnecessary(relatedObject.Radial, numArray1, jD, ref size1, num8, numArray);
									}
									ComputeInteriorAngleScores(item4, unitZ1, relatedObject3, numArray1, jR, jD);
									if (numArray1[item4.UserIndex1] < num10)
									{
										DeleteUnnecessary(item4, numArray1, jD, ref size1, num8, numArray);
									}
									if (relatedObject2 != null)
									{
										IwStatus iwStatu = this.TriangulateFace(pFace, iwPolygonGrid2D, inverseScale);
										IwStatus iwStatu1 = this.TriangulateFace(relatedObject2, iwPolygonGrid2D, inverseScale);
										return IwStatus.Success;
									}
								}
								catch
								{
								}
							}
						}
					}
					// At shallow depth, the recorded cut edges are subdivided when both adjacent
					// triangles have an aspect ratio above 0.003. The faces on both sides are then
					// triangulated again.
					if (IwTess.s_iCounter < 3)
					{
						for (int p = 0; p < iwTArray1.Size; p++)
						{
							IwPolyEdge item5 = iwTArray1[p];
							double num16 = 0;
							double num17 = 1;
							item5.ComputeAspectRatio(out num16);
							if (item5.Radial != null)
							{
								item5.Radial.ComputeAspectRatio(out num17);
							}
							if (num16 > 0.003 && num17 > 0.003)
							{
								this.TrySubdivideManifoldEdge(iwTArray1[p], inverseScale, item, iwPolygonGrid2D);
							}
						}
						if (iwTArray1.Size > 0)
						{
							// The list is copied before the loop, because the recursive calls
							// reset the shared static s_polyEdgeScratch2.
							IwTArray<IwPolyEdge> iwTArray7 = new IwTArray<IwPolyEdge>();
							iwTArray7.Append(iwTArray1);
							for (int q = 0; q < iwTArray7.Size; q++)
							{
								IwPolyEdge item6 = iwTArray7[q];
								IwPolyFace polyFace = item6.PolyFace;
								IwStatus iwStatu2 = this.TriangulateFace(polyFace, null, inverseScale);
								if (item6.IsManifold())
								{
									IwPolyFace polyFace1 = item6.m_pNextRadialE.PolyFace;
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
