/*
 * Checks and repairs the planar polygons that tessellation builds, and decides how finely a UV
 * segment must be split. BuildLaminaLoop makes a reversed copy of a loop and glues it to the
 * original. CheckPolygonNesting fixes loop orientation and nesting by splitting loop segments. The
 * edge-intersection checks put edge bounding boxes into a spatial tree (ForEachBBoxIntersection)
 * and split edges where they touch or cross, re-reading the edge list after each round.
 * CheckAgainstSurfaceTolerances and CheckAgainstSurfaceCache read the tessellation settings in
 * m_rSurfaceTess, the cache's tree node sizes and m_pBrep's tolerance.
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
		/// <summary>
		/// Builds a loop that runs through the same points as rEdgesOfLoop in reverse. Each new
		/// edge goes from an input edge's end to its start. An empty list triggers IwAssert.Fails,
		/// since the brep is read from the first edge.
		/// </summary>
		public void BuildLaminaLoop(IwTArray<IwPolyEdge> rEdgesOfLoop, out IwPolyLoop rpNewLoop)
		{
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>(256);
			if (rEdgesOfLoop.Size == 0)
			{
				IwAssert.Fails();
			}
			IwPolyBrep pPolyBrep = rEdgesOfLoop[0].PolyBrep;
			IwPolyLoop iwPolyLoop = new IwPolyLoop(null);
			// pEdgeNormal builds up across the AddEdge calls and is then handed to FinishEdgeLoop.
			// pNewStartVertex is passed in and back out so that each new edge starts at the vertex
			// the previous one ended at.
			IwVector3d pEdgeNormal = new IwVector3d();
			IwPolyVertex pNewStartVertex = null;
			for (int i = 0; i < rEdgesOfLoop.Size; i++)
			{
				IwPolyEdge iwPolyEdge = rEdgesOfLoop[i];
				IwVector3d startPoint = iwPolyEdge.StartPoint;
				IwVector3d endPoint = iwPolyEdge.EndPoint;
				IwPolyEdge rpNewEdge;
				iwPolyLoop.AddEdge(iwPolyEdge.Tolerance, endPoint, startPoint, null, null, pPolyBrep, out rpNewEdge, ref pEdgeNormal, pNewStartVertex, out pNewStartVertex);
				// The new edges are stored in input order, so iwTArray[j] is the reversed twin of
				// rEdgesOfLoop[j] in the gluing loop below.
				iwTArray.Add(rpNewEdge);
			}
			iwPolyLoop.FinishEdgeLoop(pPolyBrep, pEdgeNormal);
			for (int j = 0; j < rEdgesOfLoop.Size; j++)
			{
				// Gluing has to wait until FinishEdgeLoop has closed the new loop. Each pair is
				// glued with opposite orientation because the twin runs the other way.
				pPolyBrep.GlueEdges(rEdgesOfLoop[j], iwTArray[j], IwOrientationType.OppositeOrientation);
			}
			rpNewLoop = iwPolyLoop;
		}

		/// <summary>
		/// The first loop is treated as the outer loop and the rest as holes. A loop is refined
		/// when its orientation about +Z is wrong or its signed magnitude is below 1e-12. A nesting
		/// fix ends the method right after the first loop segment it splits.
		/// </summary>
		public IwStatus CheckPolygonNesting(IwPolyFace pPolygon, bool rbLoopRefinementDone)
		{
			rbLoopRefinementDone = false;
			IwTArray<IwPolyLoop> iwTArray = new IwTArray<IwPolyLoop>(256);
			pPolygon.GetPolyLoops(iwTArray);
			if (iwTArray.Size == 0)
			{
				return IwStatus.Success;
			}
			for (int i = 0; i < iwTArray.Size; i++)
			{
				IwPolyLoop aPolyLoop = iwTArray[i];
				bool bNeedsRefinement = false;
				double magnitude = 0.0;
				// The outer loop must have SameOrientation about +Z and every later loop
				// OppositeOrientation. A loop whose magnitude is near zero has no reliable
				// orientation, so it is refined whatever type it reports.
				aPolyLoop.ComputeLoopOrientation(new IwVector3d(0.0, 0.0, 1.0), out IwOrientationType rOrientationType, out magnitude);
				if (Math.Abs(magnitude) < 1E-12)
				{
					bNeedsRefinement = true;
				}
				else if (i == 0)
				{
					if (rOrientationType != IwOrientationType.SameOrientation)
					{
						bNeedsRefinement = true;
					}
				}
				else if (rOrientationType != IwOrientationType.OppositeOrientation)
				{
					bNeedsRefinement = true;
				}
				if (bNeedsRefinement)
				{
					IwTArray<IwPolyEdge> rArrayOfPolyedges = new IwTArray<IwPolyEdge>(256);
					// The edge list is taken before any split, so edges created by
					// SplitSegmentOfLoop are not visited again in this pass. Loops of 1000 edges
					// or more are not refined at all.
					aPolyLoop.GetPolyEdges(rArrayOfPolyedges);
					if (rArrayOfPolyedges.Size < 1000)
					{
						for (int j = 0; j < rArrayOfPolyedges.Size; j++)
						{
							SplitSegmentOfLoop(aPolyLoop, rArrayOfPolyedges[j].StartVertex, out bool _);
						}
					}
				}
			}
			// Each hole is tested with its first edge's start point. The point must lie inside
			// loop 0 and outside every other hole.
			for (int k = 1; k < iwTArray.Size; k++)
			{
				IwPolyEdge firstPolyEdge = iwTArray[k].FirstPolyEdge;
				for (int l = 0; l < iwTArray.Size; l++)
				{
					if (l == k)
					{
						continue;
					}
					pPolygon.PointInLoopTest(iwTArray[l], firstPolyEdge.StartPoint, out bool rbInside, false);
					// The loop continues unless the point is outside the outer loop or inside
					// another hole. Only those two cases break the nesting.
					if ((!rbInside || l == 0) && (rbInside || l != 0))
					{
						continue;
					}
					// Loop l is split at the point's start vertex, and if that fails, at its end
					// vertex. If neither splits, the nesting can't be repaired here and Error is
					// returned.
					SplitSegmentOfLoop(iwTArray[l], firstPolyEdge.StartVertex, out bool bSplit);
					if (!bSplit)
					{
						SplitSegmentOfLoop(iwTArray[l], firstPolyEdge.EndVertex, out bSplit);
						if (!bSplit)
						{
							return IwStatus.Error;
						}
					}
					rbLoopRefinementDone = true;
					return IwStatus.Success;
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Tests each tolerance only when its setting is positive. The chord-height and angle
		/// limits get a factor of 1.5, and all three limits are multiplied by scale. Example: a
		/// chord height of 0.1 at scale 1 rejects a sag above 0.15.
		/// </summary>
		public bool CheckAgainstSurfaceTolerances(IwTessSrfCache pTessCache, IwVector3d startUV, IwVector3d endUV, double scale)
		{
			pTessCache.Surface.EvaluatePoint(new IwVector2d(startUV), out IwVector3d rPoint);
			pTessCache.Surface.EvaluatePoint(new IwVector2d(endUV), out IwVector3d rPoint2);
			if (m_rSurfaceTess.m_dMaxEdgeLength3D > 0.0 && rPoint.DistanceBetween(rPoint2) > m_rSurfaceTess.m_dMaxEdgeLength3D * scale)
			{
				return false;
			}
			if (m_rSurfaceTess.m_dChordHeight > 0.0)
			{
				// The sag is measured from the 3D chord between the end points to the surface
				// point at the UV midpoint, not at the 3D midpoint.
				IwVector3d value = (startUV + endUV) / 2.0;
				pTessCache.Surface.EvaluatePoint(new IwVector2d(value), out IwVector3d rPoint3);
				IwGeometryUtilities.SegmentPointDistance(rPoint, rPoint2, rPoint3, out double rSegLength, out double _);
				if (rSegLength > m_rSurfaceTess.m_dChordHeight * 1.5 * scale)
				{
					return false;
				}
			}
			if (m_rSurfaceTess.m_dAngleToleranceDegrees > 0.0)
			{
				pTessCache.Surface.EvaluateNormal(new IwVector2d(startUV), true, true, out IwVector3d rNormal);
				pTessCache.Surface.EvaluateNormal(new IwVector2d(endUV), true, true, out IwVector3d rNormal2);
				// Example: an angle tolerance of 10 degrees at scale 2 allows end normals up to 30
				// degrees apart.
				if (rNormal.AngleBetweenInDegrees(rNormal2) > m_rSurfaceTess.m_dAngleToleranceDegrees * 1.5 * scale)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Gives the number of pieces the UV segment should be cut into so that no piece is longer
		/// than the smallest cache-tree node it crosses, times dSubdivisionRatio. The result is 0
		/// when no split is needed and is never above 200.
		/// </summary>
		public void CheckAgainstSurfaceCache(IwTessSrfCache pTessCache, IwVector3d startUV, IwVector3d endUV, double dSubdivisionRatio, bool bIsInteriorEdge, out int rlNumberSubdivisions)
		{
			rlNumberSubdivisions = 0;
			IwVector3d iwVector3d = endUV - startUV;
			// A zero minimum node size is filled in from the minimum domain size. This changes the
			// cache, so the value stays in place for later calls.
			if (pTessCache.m_sMinNodeSize.x == 0.0)
			{
				pTessCache.m_sMinNodeSize = pTessCache.m_sMinDomainSize;
			}
			// The 0.99 factor lets a segment that is just over the smallest node size in both U
			// and V be treated as short, so it returns 0 without a tree query.
			if (Math.Abs(iwVector3d.x) * 0.99 < pTessCache.m_sMinNodeSize.x * dSubdivisionRatio && Math.Abs(iwVector3d.y) * 0.99 < pTessCache.m_sMinNodeSize.y * dSubdivisionRatio)
			{
				return;
			}
			IwTreeLightRef<int> tree = pTessCache.Tree;
			// The query box runs from 1% to 99% along the segment, so it leaves out the end points
			// themselves.
			IwVector3d iwVector3d2 = startUV + 0.01 * iwVector3d;
			IwVector3d iwVector3d3 = startUV + 0.99 * iwVector3d;
			IwVector2d iwVector2d = new IwVector2d(iwVector3d2.x, iwVector3d2.y);
			IwVector2d iwVector2d2 = new IwVector2d(iwVector3d3.x, iwVector3d3.y);
			IwExtent2d iwExtent2d = new IwExtent2d(iwVector2d);
			iwExtent2d.AddPoint2d(iwVector2d2);
			IwVector2d iwVector2d3 = iwExtent2d.DiagonalVector;
			pTessCache.FindUVNodesMinSize(iwExtent2d, out IwVector2d rMinNodeSize);
			if (iwVector2d3.x > rMinNodeSize.x * dSubdivisionRatio)
			{
				// The count is the box diagonal divided by the scaled node size, truncated, taken
				// as the larger of U and V. Example: a diagonal of 0.49 in U with a node size of
				// 0.1 and ratio 1 gives 4.
				int lUSubdivisions = (int)(iwVector2d3.x / (rMinNodeSize.x * dSubdivisionRatio));
				if (lUSubdivisions > rlNumberSubdivisions)
				{
					rlNumberSubdivisions = lUSubdivisions;
				}
			}
			if (iwVector2d3.y > rMinNodeSize.y * dSubdivisionRatio)
			{
				int lVSubdivisions = (int)(iwVector2d3.y / (rMinNodeSize.y * dSubdivisionRatio));
				if (lVSubdivisions > rlNumberSubdivisions)
				{
					rlNumberSubdivisions = lVSubdivisions;
				}
			}
			// For boundary edges whose 3D length is under 20 times the brep tolerance, subdivision
			// is dropped. This happens when the path through the surface midpoint is longer than a
			// tenth of the tolerance and shorter than 20 times it.
			if (rlNumberSubdivisions > 0 && !bIsInteriorEdge)
			{
				IwSurface surface = pTessCache.Surface;
				IwVector3d rPoint;
				surface.EvaluatePoint(iwVector2d, out rPoint);
				IwVector3d rPoint2;
				surface.EvaluatePoint(iwVector2d2, out rPoint2);
				if (rPoint.DistanceBetween(rPoint2) < m_pBrep.Tolerance * 20.0)
				{
					IwVector2d value = (iwVector2d + iwVector2d2) / 2.0;
					IwVector3d rPoint3;
					surface.EvaluatePoint(value, out rPoint3);
					double dMidpointPathLength = rPoint.DistanceBetween(rPoint3) + rPoint3.DistanceBetween(rPoint2);
					if (dMidpointPathLength > m_pBrep.Tolerance / 10.0 && dMidpointPathLength < m_pBrep.Tolerance * 20.0)
					{
						rlNumberSubdivisions = 0;
					}
				}
			}
			if (rlNumberSubdivisions > 200)
			{
				rlNumberSubdivisions = 200;
			}
		}

		/// <summary>
		/// Returns the objects whose boxes the tree reports for bboxToFind. Objects whose computed
		/// box is invalid are never added, so they never appear in the result.
		/// </summary>
		public static IwTArray<T> FindNearbyObjects<T>(IwExtent3d sBBox, IwTArray<T> pObjects, Func<T, IwExtent3d> computeBBox, IwExtent3d bboxToFind) where T : class, IDisposable, ITreeObject
		{
			IwTree<T> iwTree = new IwTree<T>(sBBox);
			iwTree.MaxElementsPerNode = 10;
			IwAssert.NotNull(iwTree);
			int i = 0;
			int lObjectIndex = pObjects.Size - 1;
			// The loop reads index lObjectIndex, which starts at the last element and then trails i by one,
			// so it visits Size-1, 0, 1, ..., Size-2: every element exactly once, the last one
			// first.
			for (; i < pObjects.Size; i++)
			{
				T pObject = pObjects[lObjectIndex];
				IwExtent3d iwExtent3d = computeBBox(pObject);
				if (iwExtent3d.IsValid())
				{
					iwTree.AddToSpatialTree(iwExtent3d, pObject);
				}
				lObjectIndex = i;
			}
			IwTArray<T> iwTArray = new IwTArray<T>();
			iwTree.GetObjectsInBox(bboxToFind, iwTArray);
			return iwTArray;
		}

		/// <summary>
		/// Visits objects in the order Size-1, 0, 1, …, Size-2. Each object queries the tree before
		/// it is inserted, so it is matched only against objects inserted earlier. Each overlapping
		/// pair is therefore reported once, with the later object passed first.
		/// </summary>
		public static void ForEachBBoxIntersection<T>(IwExtent3d sBBox, IwTArray<T> pObjects, Func<T, IwExtent3d> computeBBox, Func<T, IwExtent3d, T, IwExtent3d, bool> doForEachBBoxIntersection) where T : class, IDisposable, ITreeObject
		{
			IwTree<T> iwTree = new IwTree<T>(sBBox);
			iwTree.MaxElementsPerNode = 10;
			IwAssert.NotNull(iwTree);
			int i = 0;
			int lObjectIndex = pObjects.Size - 1;
			for (; i < pObjects.Size; i++)
			{
				T pObject = pObjects[lObjectIndex];
				IwExtent3d iwExtent3d = computeBBox(pObject);
				if (iwExtent3d.IsValid())
				{
					IwTArray<T> candidateObjects = new IwTArray<T>();
					iwTree.GetObjectsInBox(iwExtent3d, candidateObjects);
					// The object is inserted after the query so it never finds itself. The
					// candidate list is gathered before any callback runs.
					iwTree.AddToSpatialTree(iwExtent3d, pObject);
					for (int j = 0; j < candidateObjects.Size; j++)
					{
						T pCandidate = candidateObjects[j];
						IwExtent3d iwExtent3d2 = computeBBox(pCandidate);
						if (doForEachBBoxIntersection(pObject, iwExtent3d, pCandidate, iwExtent3d2))
						{
							// A true return only stops the scan of the current object's
							// candidates; the walk goes on with the next object.
							break;
						}
					}
				}
				lObjectIndex = i;
			}
		}

		/// <summary>
		/// Splits the longer edge where a shorter edge of the same brep ends on it, for every pair
		/// of overlapping edge boxes. Any exception ends the method silently, and the status from
		/// each split attempt is not used.
		/// </summary>
		public void AddVerticesToNearbyEdgesOfDifferentSizes(IwPolyFace pPolygon)
		{
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>(256);
			try
			{
				bool iterateMore = true;
				int i = 0;
				pPolygon.GetPolyEdges(iwTArray);
				int size = iwTArray.Size;
				for (; iterateMore && i < 100; i++)
				{
					iterateMore = false;
					pPolygon.GetPolyEdges(iwTArray);
					// Stops when splitting has added more than 20 edges beyond the starting count,
					// which caps how far one call can grow the polygon.
					if (iwTArray.Size > size + 20)
					{
						return;
					}
					IwExtent3d sBBox = default(IwExtent3d);
					pPolygon.CalculateBoundingBox(ref sBBox);
					// The polygon box is enlarged by 1% so that edge boxes on its border still fit
					// inside the tree's root box.
					sBBox.ExpandRelative(0.01);
					ForEachBBoxIntersection(sBBox, iwTArray, (IwPolyEdge edge) => edge.BBox, delegate(IwPolyEdge edgeSource, IwExtent3d bboxSource, IwPolyEdge edgeTest, IwExtent3d bboxTest)
					{
						if (edgeSource == edgeTest || edgeSource.PolyBrep != edgeTest.PolyBrep)
						{
							return false;
						}
						IwExtent3d iwExtent3d = bboxSource.IntersectedWith(bboxTest);
						if (iwExtent3d.IsValid())
						{
							// The centre of the two boxes' overlap is used to pick which end of
							// the shorter edge to test.
							AddVerticesToNearbyEdgeOfDifferentSize(iwExtent3d.Center(), edgeSource, edgeTest);
						}
						return false;
					});
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Of two nearby edges, splits the longer one at the end of the shorter one that lies nearest
		/// to crCenter, when that end lies within the shorter edge's tolerance of the longer edge.
		/// Returns PartialSuccess when a split was made, Success when none was needed, and Error
		/// when the split failed.
		/// </summary>
		private IwStatus AddVerticesToNearbyEdgeOfDifferentSize(IwVector3d crCenter, IwPolyEdge pEdge1, IwPolyEdge pEdge2)
		{
			try
			{
				IwPolyEdge pLonger = pEdge1;
				IwPolyEdge pShorter = pEdge2;
				// On equal lengths pEdge1 stays the longer edge. The difference check below then
				// returns Success anyway.
				if (pEdge2.Length() > pEdge1.Length())
				{
					pLonger = pEdge2;
					pShorter = pEdge1;
				}
				// Edges of the same length, or without an edgeuse to split along, are left alone.
				if (pLonger.Length() - pShorter.Length() <= pShorter.Tolerance || GetEdgeuseOfUVPolyEdge(pLonger) == null)
				{
					return IwStatus.Success;
				}
				IwVector3d sPoint = pShorter.StartPoint;
				if (pShorter.EndPoint.DistanceBetween(crCenter) < sPoint.DistanceBetween(crCenter))
				{
					sPoint = pShorter.EndPoint;
				}
				// dDistance is how far sPoint lies from the longer edge. Example: at a tolerance
				// of 0.01, a point 0.005 away is split in and one 0.02 away is not.
				pLonger.DropPoint(sPoint, out double dParameter, out double dDistance);
				if (dDistance > pShorter.Tolerance)
				{
					return IwStatus.Success;
				}
				// The split is tried at sPoint itself with 0.01 passed as the split setting.
				// Whether it happened comes back in bSplit, which picks between PartialSuccess and
				// Success.
				TrySplitSegment(pLonger, sPoint, 0.01, out bool bSplit);
				return bSplit ? IwStatus.PartialSuccess : IwStatus.Success;
			}
			catch
			{
				return IwStatus.Error;
			}
		}

		/// <summary>
		/// Same pairing as AddVerticesToNearbyEdgesOfDifferentSizes, but run in up to two passes.
		/// The second pass runs only when a split in the first reported PartialSuccess. Edge growth
		/// of more than 20, or any exception, returns Error.
		/// </summary>
		public IwStatus CheckPolygonIntersectionsWithGenerics(IwPolyFace pPolygon, bool rbRefinementDone)
		{
			rbRefinementDone = false;
			IwTArray<IwPolyEdge> iwTArray = new IwTArray<IwPolyEdge>(256);
			bool keepRepeating = true;
			try
			{
				for (int i = 0; i < 2; i++)
				{
					if (!keepRepeating)
					{
						break;
					}
					keepRepeating = false;
					bool iterateMore = true;
					int j = 0;
					pPolygon.GetPolyEdges(iwTArray);
					int size = iwTArray.Size;
					for (; iterateMore && j < 100; j++)
					{
						iterateMore = false;
						pPolygon.GetPolyEdges(iwTArray);
						if (iwTArray.Size > size + 20)
						{
							return IwStatus.Error;
						}
						IwExtent3d sBBox = default(IwExtent3d);
						pPolygon.CalculateBoundingBox(ref sBBox);
						sBBox.ExpandRelative(0.01);
						ForEachBBoxIntersection(sBBox, iwTArray, (IwPolyEdge edge) => edge.BBox, delegate(IwPolyEdge edgeSource, IwExtent3d bboxSource, IwPolyEdge edgeTest, IwExtent3d bboxTest)
						{
							if (edgeSource == edgeTest || edgeSource.PolyBrep != edgeTest.PolyBrep)
							{
								return false;
							}
							IwExtent3d iwExtent3d = bboxSource.IntersectedWith(bboxTest);
							if (iwExtent3d.IsValid())
							{
								// Error stops the scan of this edge's candidates, and
								// PartialSuccess asks for the second pass. In both cases the outer
								// loops go on.
								switch (AddVerticesToNearbyEdgeOfDifferentSize(iwExtent3d.Center(), edgeSource, edgeTest))
								{
								case IwStatus.Error:
									return true;
								case IwStatus.PartialSuccess:
									keepRepeating = true;
									break;
								}
							}
							return false;
						});
					}
				}
			}
			catch
			{
				return IwStatus.Error;
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Finds crossings between edges of different edgeuses in the XY plane. Pass 0 tries to
		/// remove each crossing by splitting both edges at each other's end points. Pass 1 runs
		/// only if pass 0 saw a real interior crossing; there a crossing must be cleared by
		/// removing inside-out topological vertices, or Error is returned.
		/// </summary>
		public IwStatus CheckPolygonIntersections(IwPolyFace pPolygon, bool rbRefinementDone)
		{
			rbRefinementDone = false;
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(256);
			bool bNeedSecondPass = true;
			IwTArray<IwPolyEdge> candidateEdges = new IwTArray<IwPolyEdge>(256);
			for (int i = 0; i < 2; i++)
			{
				if (!bNeedSecondPass)
				{
					break;
				}
				bNeedSecondPass = false;
				bool bRefined = true;
				int j = 0;
				pPolygon.GetPolyEdges(polyEdges);
				int size = polyEdges.Size;
				candidateEdges.ReSet();
				// Each round stops at the first refinement and starts again with a fresh edge
				// list. After 100 rounds the method gives up with Error.
				while (bRefined && j < 100)
				{
					bRefined = false;
					j++;
					pPolygon.GetPolyEdges(polyEdges);
					if (polyEdges.Size > size + 20)
					{
						return IwStatus.Error;
					}
					bool bUseTree;
					IwTree<IwPolyEdge> iwTree = null;
					// Below 20 edges every edge is a candidate. The scan starts at lNextIndex and
					// skips edges that come earlier in the array.
					if (polyEdges.Size < 20)
					{
						bUseTree = false;
						candidateEdges.ReSet();
						int returnV = candidateEdges.Append(polyEdges);
					}
					else
					{
						bUseTree = true;
						IwExtent3d sBBox = default(IwExtent3d);
						pPolygon.CalculateBoundingBox(ref sBBox);
						sBBox.ExpandRelative(0.01);
						iwTree = new IwTree<IwPolyEdge>(sBBox);
						iwTree.MaxElementsPerNode = 10;
						IwAssert.NotNull(iwTree);
					}
					int lNextIndex = 0;
					// lEdgeIndex starts at the last edge and then trails lNextIndex by one, as in
					// ForEachBBoxIntersection.
					int lEdgeIndex = polyEdges.Size - 1;
					while (lNextIndex < polyEdges.Size && !bRefined)
					{
						IwPolyEdge aPolyEdge = polyEdges[lEdgeIndex];
						IwEdgeuse edgeuseOfUVPolyEdge = GetEdgeuseOfUVPolyEdge(aPolyEdge);
						if (edgeuseOfUVPolyEdge == null && GetPolyEdgeVU(aPolyEdge) == null)
						{
							lEdgeIndex = lNextIndex++;
							continue;
						}
						IwPolyEdge cCWPolyEdge = aPolyEdge.CCWPolyEdge;
						IwPolyEdge cWPolyEdge = aPolyEdge.CWPolyEdge;
						IwVector2d iwVector2d = new IwVector2d(aPolyEdge.StartPoint.x, aPolyEdge.StartPoint.y);
						IwVector2d pointA = new IwVector2d(aPolyEdge.EndPoint.x, aPolyEdge.EndPoint.y);
						IwExtent2d iwExtent2d = new IwExtent2d(iwVector2d);
						iwExtent2d.AddPoint2d(pointA);
						int l = lNextIndex;
						if (bUseTree)
						{
							l = 0;
							IwExtent3d sBBox2 = new IwExtent3d(aPolyEdge.StartPoint);
							sBBox2.AddPoint3d(aPolyEdge.EndPoint);
							// The edge queries the tree before it is inserted, so it meets only
							// edges visited before it. It is stored with its box enlarged
							// relatively by its tolerance.
							iwTree.GetObjectsInBox(sBBox2, candidateEdges);
							sBBox2.ExpandRelative(aPolyEdge.Tolerance);
							iwTree.AddToSpatialTree(sBBox2, aPolyEdge);
						}
						for (; l < candidateEdges.Size && !bRefined; l++)
						{
							IwPolyEdge iwPolyEdge = candidateEdges[l];
							// Adjacent edges in the loop always meet at a shared vertex, so they
							// are skipped along with the edge itself.
							if (iwPolyEdge == cCWPolyEdge || iwPolyEdge == cWPolyEdge || iwPolyEdge == aPolyEdge)
							{
								continue;
							}
							IwEdgeuse edgeuseOfUVPolyEdge2 = GetEdgeuseOfUVPolyEdge(iwPolyEdge);
							if (edgeuseOfUVPolyEdge == edgeuseOfUVPolyEdge2 || (edgeuseOfUVPolyEdge2 == null && GetPolyEdgeVU(iwPolyEdge) == null))
							{
								continue;
							}
							// Past the skips above, both edges have an edgeuse or a VU. A pair
							// where either one has no edgeuse ends the method with Error.
							if (edgeuseOfUVPolyEdge == null || edgeuseOfUVPolyEdge2 == null)
							{
								return IwStatus.Error;
							}
							IwVector2d iwVector2d2 = new IwVector2d(iwPolyEdge.StartPoint.x, iwPolyEdge.StartPoint.y);
							IwVector2d pointB = new IwVector2d(iwPolyEdge.EndPoint.x, iwPolyEdge.EndPoint.y);
							IwExtent2d iwExtent2d2 = new IwExtent2d(iwVector2d2);
							iwExtent2d2.AddPoint2d(pointB);
							iwExtent2d2.ExpandAbsolute(1E-06, 1E-06);
							if (iwExtent2d2.AreDisjoint(iwExtent2d))
							{
								continue;
							}
							IwTArray<double> rIntersectionParams = new IwTArray<double>();
							IwTArray<double> rIntersectionParams2 = new IwTArray<double>();
							IwTArray<double> rDistances = new IwTArray<double>();
							// The intersection tolerance scales with coordinate size. Example: end
							// points with largest coordinates 10 and 10 give 1e-12 × 21 = 2.1e-11.
							double dTolerance = 1E-12 * (1.0 + iwPolyEdge.StartPoint.MaxDimension + iwPolyEdge.EndPoint.MaxDimension);
							aPolyEdge.IntersectSegment(iwPolyEdge.StartPoint, iwPolyEdge.EndPoint, dTolerance, rIntersectionParams, rIntersectionParams2, rDistances);
							int lNumIntersections = rIntersectionParams.Size;
							if (rIntersectionParams.Size == 0)
							{
								continue;
							}
							double maxValue = dTolerance * 10.0;
							// When the first intersection lies within ten tolerances of an end on
							// both edges, the edges only touch at their ends. Such a pair is
							// skipped.
							if ((rIntersectionParams[0] < maxValue || rIntersectionParams[0] > 1.0 - maxValue) && (rIntersectionParams2[0] < maxValue || rIntersectionParams2[0] > 1.0 - maxValue))
							{
								continue;
							}
							if (i == 0)
							{
								// All four cross-splits are attempted even if an earlier one
								// succeeds. Any success restarts the round with a new edge list.
								TrySplitSegment(iwPolyEdge, aPolyEdge.StartPoint, 0.01, out bool bSplitSegment);
								if (bSplitSegment)
								{
									bRefined = true;
								}
								TrySplitSegment(iwPolyEdge, aPolyEdge.EndPoint, 0.01, out bSplitSegment);
								if (bSplitSegment)
								{
									bRefined = true;
								}
								TrySplitSegment(aPolyEdge, iwPolyEdge.StartPoint, 0.01, out bSplitSegment);
								if (bSplitSegment)
								{
									bRefined = true;
								}
								TrySplitSegment(aPolyEdge, iwPolyEdge.EndPoint, 0.01, out bSplitSegment);
								if (bSplitSegment)
								{
									bRefined = true;
								}
								if (bRefined)
								{
									rbRefinementDone = true;
									break;
								}
							}
							bool bRealCrossing = false;
							// A crossing counts as real only when both parameters lie within
							// 0.0001 to 0.9999 and the two evaluated points agree within 1e-12 ×
							// (1 + largest coordinate).
							IwExtent1d dRange = new IwExtent1d(0.0001, 0.9999);
							for (int k = 0; k < lNumIntersections; k++)
							{
								if (!dRange.ContainsValue(rIntersectionParams2[k]) || !dRange.ContainsValue(rIntersectionParams[k]))
								{
									continue;
								}
								aPolyEdge.EvaluatePoint(rIntersectionParams[k], out IwVector3d rPoint);
								iwPolyEdge.EvaluatePoint(rIntersectionParams2[k], out IwVector3d rPoint2);
								double dPointTol = 1E-12 * (1.0 + rPoint.MaxDimension);
								double dPointTolSq = dPointTol * dPointTol;
								if (rPoint.DistanceBetweenSquared(rPoint2) < dPointTolSq)
								{
									bRealCrossing = true;
									bNeedSecondPass = true;
								}
							}
							if (!bRealCrossing || i != 1)
							{
								continue;
							}
							IwTArray<IwPolyVertex> seg1BadVerts = new IwTArray<IwPolyVertex>();
							IwTArray<IwPolyVertex> seg2BadVerts = new IwTArray<IwPolyVertex>();
							// Only pass 1 gets here. If no inside-out vertices are found, the
							// crossing stays and Error is returned.
							FindInsideOutTopoVertices(aPolyEdge, iwPolyEdge, seg1BadVerts, seg2BadVerts);
							if (seg1BadVerts.Size > 0 || seg2BadVerts.Size > 0)
							{
								rbRefinementDone = true;
								bRefined = true;
								for (int l2 = 0; l2 < seg1BadVerts.Size; l2++)
								{
									RemoveTopologicalVertex(seg1BadVerts[l2]);
								}
								for (int m = 0; m < seg2BadVerts.Size; m++)
								{
									RemoveTopologicalVertex(seg2BadVerts[m]);
								}
								break;
							}
							return IwStatus.Error;
						}
						lEdgeIndex = lNextIndex++;
					}
					if (j >= 100)
					{
						return IwStatus.Error;
					}
				}
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Splits pPolyEdge in m_pShadowPolyBrep at each point with the parameter at the same
		/// index, so parametersToSplitWith needs at least as many entries. Points are used in array
		/// order, each on the part returned by the previous split.
		/// </summary>
		public virtual void ClampAndSplitPolyEdgeWithPoints(IwPolyEdge pPolyEdge, IwTArray<IwVector3d> pointsToSplitWith, IwTArray<double> parametersToSplitWith, HashSet<IwPolyEdge> processedEdges)
		{
			if (pointsToSplitWith.Size == 0)
			{
				return;
			}
			for (int i = 0; i < pointsToSplitWith.Size; i++)
			{
				try
				{
					MakeVertexSplitPolyEdge3D(processedEdges, m_pShadowPolyBrep, pPolyEdge, parametersToSplitWith[i], out IwPolyEdge _, out IwPolyEdge rpSplitEdgePart, out IwPolyVertex _, pointsToSplitWith[i]);
					if (rpSplitEdgePart != null)
					{
						// When no part is returned, the next point is applied to the same edge. A
						// split that throws is skipped and the loop goes on.
						pPolyEdge = rpSplitEdgePart;
					}
				}
				catch
				{
				}
			}
		}
	}
}
