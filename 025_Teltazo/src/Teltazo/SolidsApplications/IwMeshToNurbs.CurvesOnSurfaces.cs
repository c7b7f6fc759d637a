/*
 * Builds the boundary curves of composite mesh edges, orders composite faces, swaps constraint
 * faces into the final B-rep and adds trimmed faces to it, all on the partial IwMeshToNurbs class.
 * The curve builders collect each composite edge once from unfrozen composite faces, visiting
 * faces with more original faces first. They store a UV curve on a tangent surface plus a lifted
 * 3D curve on each edge, then snap the ends to the composite endpoints. FinalBrep and the Frozen
 * flag are shared: BuildNurbsBrepFaces creates FinalBrep and freezes every face it builds, so
 * later edge collection skips those faces and FixCoincidentFaces does nothing until FinalBrep
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
	public partial class IwMeshToNurbs: IwAObject
	{
		#region create_curves_on_surfaces
		/// <summary>
		/// Creates the curve on one composite edge.
		/// </summary>
		/// <param name="ce">The ce.</param>
		/// <param name="maxApproxRatio">The maximum approx ratio.</param>
		/// <param name="maxEndPointDist">The maximum end point dist.</param>
		public void CreateCurveOnOneCompositeEdge(IwMTNCompositeEdge ce, double maxApproxRatio,
												  out double maxEndPointDist)
		{
			// Zero is what the caller gets back when the method returns early without building
			// anything.
			maxEndPointDist = 0;
			IwVector2d beginUV = default(IwVector2d);
			IwVector2d endUV = default(IwVector2d);
			double tolerance;
			IwVector2d newBegin = default(IwVector2d);
			IwVector2d newEnd = default(IwVector2d);
			IwTArray<IwVector3d> tanVec;
			bool inLimits = false;
			double u = 0;
			double v = 0;
			IwTArray<IwPolyEdge> tanPath = new IwTArray<IwPolyEdge>();
			IwTArray<IwVector3d> interpPts = new IwTArray<IwVector3d>();


			// An edge that already holds a 3D or UV curve is left alone, so a radial mate filled
			// by an earlier call is not rebuilt.
			if (ce.Curve != null)
			{
				return;
			}
			if (ce.UVCurveOfTanSurf != null)
			{
				return;
			}
			IwSurface tanSurf = ce.GetCompositeFace().PointSurface;
			// For edges with a non-smooth edge an intersection curve is tried first; if one
			// results, this edge and its radial mate are snapped to the composite ends and the
			// method stops, otherwise it falls through to the minimal-path construction.
			if (ce.HasNonSmoothEdge())
			{
				CreateIntersectionCurveOnCompositeEdge(ce, out maxEndPointDist);
				if (ce.Curve != null)
				{
					SnapCurveToEndsOfComposite(ce, out maxEndPointDist);
					IwMTNCompositeEdge ce2 = ce.GetMatchingRadialEdge();
					if (ce2 != null)
					{
						if (ce2.Curve != null)
						{
							SnapCurveToEndsOfComposite(ce2, out maxEndPointDist);
						}
					}
					if (ce.Curve != null)
					{
						return;
					}
				}
			}
			// The projected start and end become the first and last interpolation points, so the
			// UV curve starts and ends at the composite's endpoints.
			tanSurf.DropPoint(ce.GetStartPoint(), ref beginUV);
			tanSurf.DropPoint(ce.GetEndPoint(), ref endUV);
			IwBSplineCurve apprxCrv = null;
			int numInteriorPoints = 3;

			// The first start vertex and last end vertex of the adjacent-face path are the ends of
			// the mesh path search; with no path, or an empty one, the edge gets no curves.
			ce.CollectAdjacentFaces(tanPath);
			IwTArray<IwPolyEdge> minPath = new IwTArray<IwPolyEdge>();

			IwPolyVertex beginVertex = tanPath.FirstElement.StartVertex;
			IwPolyVertex endVertex = tanPath.LastElement.EndVertex;
			bool pathFound = IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(beginVertex, endVertex, minPath, null, 1.7976931348623158e+307);
			if (!pathFound || minPath.Size == 0)
			{
				return;
			}
			
			// tolerance starts at the B-rep tolerance, and LiftCurve later writes its achieved
			// tolerance back into it through the ref argument.
			tolerance = BrepGeometryTolerance;

			IwVector3d vec = ce.GetStartPoint();
			if (vec.DistanceBetween(ce.GetEndPoint()) < tolerance)
			{
				ce.UseEndTangents = true;
				ce.NumInteriorPoints = 3;
			}
			// These settings apply to every edge that reaches this point; the 100 interior points
			// are capped below by the path length.
			ce.UseEndTangents = true;
			ce.NumInteriorPoints = 100;
			IwTArray<IwVector3d> endTangents=null;
			if (ce.UseEndTangents)
			{
				// Start and end tangents come from the CCW vectors of the first and last path
				// edges, projected into UV at the begin and end parameters.
				IwVector3d startPolyVec = minPath.FirstElement.CCWVector;
				IwVector3d endPolyVec = minPath.LastElement.CCWVector;

				IwStatus sts1 = tanSurf.DropVector(beginUV, true, true, startPolyVec, ref newBegin);
				IwStatus sts2 = tanSurf.DropVector(endUV, true, true, endPolyVec, ref newEnd);
				endTangents = new IwTArray<IwVector3d>();
				endTangents.Add((IwVector3d)newBegin);
				endTangents.Add((IwVector3d)newEnd);
			}
			int numPts = ce.NumInteriorPoints;
			// At most one sample per interior path vertex; a path of 4 edges gives numPts = 3.
			if (numPts > minPath.Size - 1)
			{
				numPts = minPath.Size - 1;
			}

			interpPts.ReSet();
			interpPts.Add((IwVector3d)beginUV);
			for (int ii = 0; ii < numPts; ii++)
			{
				// When numPts = Size - 1 this gives index = ii, e.g. Size 4: floor(4/5)=0,
				// floor(8/5)=1, floor(12/5)=2, so each interior vertex is sampled in path order.
				int index = (int)Math.Floor((ii + 1.0) * (minPath.Size) / (minPath.Size + 1.0));
				IwPolyEdge pe = minPath[index];
				tanSurf.DropPoint(pe.EndPoint, ref newBegin);
				interpPts.Add((IwVector3d)newBegin);
			}
			interpPts.Add((IwVector3d)endUV);
			// Only two points and no tangents yield a straight UV segment; other cases interpolate
			// or approximate through the points.
			if (interpPts.Size == 2 && endTangents == null)
			{
				IwCurve crv;
				IwCurve.CreateLineSegment(2, false, (IwVector3d)beginUV, (IwVector3d)endUV, out crv);
				apprxCrv = crv as IwBSplineCurve;
			}
			else
			{
				if (endTangents == null)
				{
					if (interpPts.Size == 3)
					{
						numInteriorPoints = 2;
					}
					// Three points and no tangents use 2 as the interior-point argument, other
					// counts use 3.
					IwBSplineCurve.InterpolatePoints(interpPts, null, numInteriorPoints, null, null, false,
						IwCurveParameterizationType.UniformNonPeriodic, out apprxCrv);
				}
				else
				{
					// Each tangent is rescaled to five times its adjacent chord; a first chord of
					// 0.1 gives a tangent magnitude of 0.5 whatever its original length.
					vec = interpPts[0];
					double t1 = vec.DistanceBetween(interpPts[1]);
					vec = interpPts.NextToLastElement;
					double t2 = vec.DistanceBetween(interpPts.LastElement);
					tanVec = new IwTArray<IwVector3d>();
					tanVec.Add(5 * t1 * endTangents[0] / endTangents[0].Length());
					tanVec.Add(5 * t2 * endTangents[1] / endTangents[1].Length());
					// With three or fewer points the tangent magnitude drops back to one chord
					// length, and a single middle point is pulled halfway toward the ends'
					// midpoint: ends (0,0) and (2,0) with middle (1,1) give (1,0.5).
					if (interpPts.Size <= 3)
					{
						tanVec[0] = tanVec[0] / 5.0;
						tanVec[1] = tanVec[1] / 5.0;

						if (interpPts.Size == 3)
						{
							IwVector3d oldMidPt = (interpPts[0] + interpPts.LastElement) / 2.0;
							IwVector3d newMidPt = (oldMidPt + interpPts[1]) / 2.0;
							interpPts[1] = newMidPt;
						}
						// Exact interpolation is used for short point sets; longer ones go through
						// the least-squares loop below.
						IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.UniformNonPeriodic, 3, 3, interpPts, tanVec,
							null, true, out apprxCrv);
					}
					else
					{
						// The control-point count starts at min(5, points) and grows by 2 until
						// every point lies within aveChordLength * maxApproxRatio of the curve; 12
						// points try 5, 7, 9, 11 and then 12, after which the count cannot grow
						// and the last curve is kept.
						int numCtrlPts = Math.Min(5, interpPts.Size);
						double aveChordLength = 0;
						int ij;
						for (ij = 1; ij < interpPts.Size; ij++)
						{
							aveChordLength += interpPts[ij].DistanceBetween(interpPts[ij - 1]);
						}
						aveChordLength /= (interpPts.Size - 1);
						bool again = true;
						while (again)
						{
							again = false;
							IwBSplineCurve.CreateApproximatingCurve(numCtrlPts, IwCurveParameterizationType.UniformNonPeriodic, 3, 3,
								interpPts, null, tanVec, null, out apprxCrv, false);
							foreach (IwVector3d pt in interpPts)
							{
								// DropPoint clears inLimits when the point is farther from the
								// curve than the given distance, and one such point forces a
								// retry.
								apprxCrv.DropPoint(pt, aveChordLength*maxApproxRatio, ref inLimits, ref u, ref v);
								if (!inLimits)
								{
									again = true;
									break;
								}
							}
							if (again == false)
							{
								break;
							}
							int oldNumCtrlPts = numCtrlPts;
							numCtrlPts += 2;
							numCtrlPts = Math.Min(numCtrlPts, interpPts.Size);
							if (numCtrlPts == oldNumCtrlPts)
							{
								break;
							}
							// Each rejected attempt is disposed before the next fit, so only the
							// curve from the final pass survives.
							apprxCrv.Dispose();
							apprxCrv = null;

						}
					}
				}
			}
			IwExtent3d extents = new IwExtent3d();
			apprxCrv.CalculateBoundingBox(ref extents);
			IwExtent2d tanSurfDomain = tanSurf.NaturalUVDomain;
			IwVector3d ptMin = extents.Min;
			IwVector3d ptMax = extents.Max;
			IwVector2d pt1 = new IwVector2d(ptMin);
			IwVector2d pt2 = new IwVector2d(ptMax);
			//set crv
			ce.UVCurveOfTanSurf = apprxCrv;
			ce.TangentSurface = tanSurf;
			IwCurve newCrv = null;
			tanSurf.LiftCurve(apprxCrv, BrepGeometryTolerance / 3.0, ref tolerance, ref newCrv);
			ce.Curve = newCrv;
			// Snapping last makes the lifted 3D curve's ends agree with the composite edge's
			// endpoints.
			SnapCurveToEndsOfComposite(ce, out maxEndPointDist);
		}
		/// <summary>
		/// Creates the curves on surfaces.
		/// </summary>
		public void CreateCurvesOnSurfaces()
		{
			// cepair is reused for every face's ordered edges and finally for all composite edges.
			IwTArray<IwMTNCompositeFace> cstack = new IwTArray<IwMTNCompositeFace>();
			IwTArray<IwMTNCompositeEdge> cepair = new IwTArray<IwMTNCompositeEdge>();
			GetCompositeFaces(cstack);
			// Sorting ascending and reversing puts faces with the most original faces first, so
			// their edges head clist.
			IwMTNCompositeFace.SortArrayOfCompositeFaces(cstack, IwMTNCompositeFace.GetSortByOrigFaceCountAscending());
			cstack.ReverseArray();
			// create a list of the composite edges
			IwTArray<IwMTNCompositeEdge> clist = new IwTArray<IwMTNCompositeEdge>();
			Dictionary<IwMTNCompositeEdge, IwMTNCompositeEdge> visited = new Dictionary<IwMTNCompositeEdge, IwMTNCompositeEdge>();
			foreach (IwMTNCompositeFace ce in cstack)
			{
				// Frozen faces, which already have B-rep faces, and faces with no poly-face user
				// contribute no edges.
				if (!ce.Frozen)
				{
					if (ce.GetAnyUser<IwPolyFace>() != null)
					{
						ce.GetOrderdCompositeEdges(cepair, false);
						foreach (IwMTNCompositeEdge mtnEdge in cepair)
						{
							// Each edge is listed once; for a smooth edge its radial mate is
							// marked as seen so only one of the pair is built, while a non-smooth
							// edge's mate may be listed on its own. Dictionary.Add throws if the
							// mate is already a key.
							if (!visited.ContainsKey(mtnEdge))
							{
								clist.Add(mtnEdge);
								visited.Add(mtnEdge, mtnEdge);
								IwMTNCompositeEdge mate = mtnEdge.GetMatchingRadialEdge();
								bool isNonSmooth = mtnEdge.HasNonSmoothEdge();
								if (mate != null && !isNonSmooth)
								{
									visited.Add(mate, mate);
								}
							}
						}
					}
				}
			}
			//take the list and create intersection curves where appropriate
			int cecount = clist.Size;
			// One BuildCurveOnSurface call runs per listed edge in parallel, so each call must
			// touch only its own edge's data.
			var result = Parallel.For(0, cecount, ParallelOptions, index =>
			{
				IwMTNCompositeEdge ce = clist[index];
				ce.BuildCurveOnSurface(20, 0);
			});
			GetCompositeEdges(cepair);
			// After all curves exist, CheckEndpointDistances runs in parallel over every composite
			// edge, not just the listed ones.
			var checkResult = Parallel.ForEach<IwMTNCompositeEdge>(cepair, ParallelOptions, CheckEndpointDistances);
		}
		/// <summary>
		/// Creates the curve on surface by minimal path.
		/// </summary>
		public void CreateCurveOnSurfaceByMinimalPath()
		{
			// Edge collection matches CreateCurvesOnSurfaces, with the same face order and mate
			// handling.
			IwTArray<IwMTNCompositeFace> cstack = new IwTArray<IwMTNCompositeFace>();
			IwTArray<IwMTNCompositeEdge> cepair = new IwTArray<IwMTNCompositeEdge>();
			GetCompositeFaces(cstack);
			IwMTNCompositeFace.SortArrayOfCompositeFaces(cstack, IwMTNCompositeFace.GetSortByOrigFaceCountAscending());
			cstack.ReverseArray();
			// create a list of the composite edges
			IwTArray<IwMTNCompositeEdge> clist = new IwTArray<IwMTNCompositeEdge>();
			Dictionary<IwMTNCompositeEdge, IwMTNCompositeEdge> visited = new Dictionary<IwMTNCompositeEdge, IwMTNCompositeEdge>();
			foreach (IwMTNCompositeFace ce in cstack)
			{
				if (!ce.Frozen)
				{
					if (ce.GetAnyUser<IwPolyFace>() != null)
					{
						ce.GetOrderdCompositeEdges(cepair, false);
						foreach (IwMTNCompositeEdge mtnEdge in cepair)
						{
							if (!visited.ContainsKey(mtnEdge))
							{
								clist.Add(mtnEdge);
								visited.Add(mtnEdge, mtnEdge);
								IwMTNCompositeEdge mate = mtnEdge.GetMatchingRadialEdge();
								bool isNonSmooth = mtnEdge.HasNonSmoothEdge();
								if (mate != null && !isNonSmooth)
								{
									visited.Add(mate, mate);
								}
							}
						}
					}
				}
			}
			// 1.5 is the allowed point-to-curve distance as a multiple of the average chord
			// length.
			Double maxApproxRatio = 1.5;
			for (int ii = 0; ii < clist.Size; ii++)
			{
				var ce = clist[ii];
				// Edges are processed one at a time; each edge's Curve must be non-null afterward
				// because ApproximateLength is called on it when a mate exists.
				ce.BuildTangentCurve(maxApproxRatio, null);
				double maxEndPointDist = 0;
				SnapCurveToEndsOfComposite(ce, out maxEndPointDist);
				IwMTNCompositeEdge ce2 = ce.GetMatchingRadialEdge();
				if (ce2 != null)
				{
					ce2.BuildTangentCurve(maxApproxRatio, null);
					double maxEndPointDist2 = 0;
					SnapCurveToEndsOfComposite(ce2, out maxEndPointDist2);
					double len1 = ce.Curve.ApproximateLength(20);
					double len2 = ce2.Curve.ApproximateLength(20);
					// The shorter of the two curves wins and a reversed copy replaces the other
					// edge's curves; lengths 3.2 and 3.5 make ce's reversed curves replace ce2's.
					if (len1 <= len2)
					{
						IwCurve revUVCrv;
						ce.UVCurveOfTanSurf.Copy(out revUVCrv);
						revUVCrv.ReverseParameterization();
						IwBSplineCurve rev3dCurve = new IwBSplineCurve(ce.Curve as  IwBSplineCurve);
						rev3dCurve.ReverseParameterization();
						// replace the curve on the surface member
						if (ce2.UVCurveOfTanSurf != null)
						{
							// The replaced curves are disposed before new ones are assigned, so
							// the losing edge keeps no reference to them.
							ce2.UVCurveOfTanSurf.Dispose();
						}
						if (ce2.Curve != null)
						{
							ce2.Curve.Dispose();
						}
						ce2.UVCurveOfTanSurf = revUVCrv;
						ce2.TangentSurface = ce.TangentSurface;
						ce2.Curve = rev3dCurve;
					}
					else
					{
						// When the mate has only a 3D curve, a UV curve is first obtained by
						// dropping it onto the mate's tangent surface, so there is something to
						// copy and reverse.
						if (ce2.UVCurveOfTanSurf == null)
						{
							IwCurve revUVCrv;
							ce2.TangentSurface.DropCurve(ce2.Curve, BrepGeometryTolerance, out revUVCrv);
							ce2.UVCurveOfTanSurf = revUVCrv;
						}
						IwCurve revUVCrv2;
						ce2.UVCurveOfTanSurf.Copy(out revUVCrv2);
						revUVCrv2.ReverseParameterization();
						IwBSplineCurve rev3dCurve = new IwBSplineCurve(ce2.Curve as IwBSplineCurve);
						rev3dCurve.ReverseParameterization();
						// replace the curve on the surface member
						if (ce.UVCurveOfTanSurf != null)
						{
							ce.UVCurveOfTanSurf.Dispose();
						}
						if (ce.Curve != null)
						{
							ce.Curve.Dispose();
						}
						ce.UVCurveOfTanSurf = revUVCrv2;
						ce.TangentSurface = ce2.TangentSurface;
						ce.Curve = rev3dCurve;
					}
				}
			}
		}
		/// <summary>
		/// Finds the spiky surface.
		/// </summary>
		/// <param name="pFace">The p face.</param>
		/// <param name="CompositeFace">The composite face.</param>
		/// <returns></returns>
		public static bool FindSpikySurface(IwFace pFace, IwMTNCompositeFace CompositeFace)
		{
			// Returns true when the face's surface bounding-box diagonal is at least ten times the
			// composite face's; diagonals 50 and 4 give 50 >= 40, so true. A null surface is
			// reported through IwAssert.Fails.
			bool flag = false;
			IwSurface pSurf = pFace.Surface;
			if (pSurf == null)
			{
				IwAssert.Fails();
			}
			IwExtent3d BBox = pSurf.CalculateBoundingBox();

			// Check to see if this surface is a spiky surface
			//get the orig surface extent diagonal vector length
			IwExtent3d BBox1;
			CompositeFace.CalculateBoundingBox(out BBox1);

			double Orig_Surface_Diag_vector_length = BBox.DiagonalVector.Length();
			double Composite_Surface_Diag_vector_length = BBox1.DiagonalVector.Length();

			//see if orig diag vec length is ten times as long, if so, yes, this is spiked surface
			//    as that is our criteria.
			if (Orig_Surface_Diag_vector_length >= 10.0 * Composite_Surface_Diag_vector_length)
			{
				flag = true;
			}
			return flag;
		}
		#endregion
		#region ordering_routines
		/// <summary>
		/// Finds where current goes among the first len ascending entries of indexes: 0 if it is
		/// not above the first, jj where indexes[jj-1] &lt;= current &lt;= indexes[jj], otherwise
		/// len. For [2,5,9], 6 gives 2 and 12 gives 3.
		/// </summary>
		private static int FindInsertIndex(int current, int len, IwTArray<int> indexes)
		{
			int retVal = 99999999;
			if (len == 0)
			{
				retVal = 0;
			}
			if (len == 1)
			{
				if (current >= indexes.LastElement)
				{
					retVal = 1;
				}
				else
				{
					retVal = 0;
				}
			}
			else
			{
				for (int jj = 1; jj < len; jj++)
				{
					if (current <= indexes.FirstElement)
					{
						retVal = 0;
						break;
					}
					int index1 = indexes[jj - 1];
					int index2 = indexes[jj];
					if (current >= index1 && current <= index2)
					{
						retVal = jj;
						break;
					}
				}
			}
			if (retVal == 99999999)
			{
				retVal = len;
			}
			return retVal;
		}
		/// <summary>
		/// Insertion sort by original face count, ascending unless BigToSmall reverses it. A tie
		/// goes in front of the existing equal value, since 5 into [2,5,9] gives 1, so later faces
		/// precede earlier ones with the same count.
		/// </summary>
		private static
		void SortFacesByOriginalCount(IwTArray<IwMTNCompositeFace> mtnCompFaces, IwCreateSurfacesOrderType order,
			IwTArray<IwMTNCompositeFace> sortedMtnCompFaces)
		{
			sortedMtnCompFaces.ReSet();
			IwTArray<int> indexes = new IwTArray<int>();
			int size = mtnCompFaces.Size;
			sortedMtnCompFaces.SetDataSize(size);
			indexes.SetDataSize(size);
			int count = 0;
			foreach (IwMTNCompositeFace mtnCompFace in mtnCompFaces)
			{
				int val = mtnCompFace.GetOriginalFaceCount();
				int index = FindInsertIndex(val, count, indexes);
				count++;
				indexes.InsertAt(index, val);
				sortedMtnCompFaces.InsertAt(index, mtnCompFace);
			}
			if (order == IwCreateSurfacesOrderType.CreateSurfacesBigToSmall)
			{
				sortedMtnCompFaces.ReverseArray();
			}
		}
		/// <summary>
		/// Clears the output, then copies the range [beg, end) repeats times in a row; beg 2, end 4
		/// and 3 repeats give f2,f3,f2,f3,f2,f3.
		/// </summary>
		private static
		void AppendRangeRepeated(int beg, int end, int repeats, IwTArray<IwMTNCompositeFace> inCompFaces,
			IwTArray<IwMTNCompositeFace> outCompFaces)
		{
			outCompFaces.ReSet();
			int size = inCompFaces.Size;
			if (beg < 0 || end > size)
			{
				IwAssert.Fails();
			}
			for (int rr = 0; rr < repeats; rr++)
			{
				for (int ii = beg; ii < end; ii++)
				{
					outCompFaces.Add(inCompFaces[ii]);
				}
			}
		}
		/// <summary>
		/// Splits faces into bundles consecutive ranges of facesSize/bundles, the last taking the
		/// remainder, and repeats each range sections times. With 10 faces, 3 bundles and 2
		/// sections the ranges [0,3), [3,6), [6,10) give 20 entries. More bundles than faces yield
		/// a single bundle, and zero bundles throws on the integer division.
		/// </summary>
		private static void
		AppendChunkedCopies(int sections, int bundles, IwTArray<IwMTNCompositeFace> mtnCompFaces,
			IwTArray<IwMTNCompositeFace> bundledMtnCompFaces)
		{
			bundledMtnCompFaces.ReSet();
			int facesSize = mtnCompFaces.Size;
			int buffsize = facesSize*sections;
			bundledMtnCompFaces.SetDataSize(buffsize);
			IwTArray<IwMTNCompositeFace> localSortList = new IwTArray<IwMTNCompositeFace>();
			int sectionsPerBundle = facesSize/bundles;
			int allowableBundles = bundles;
			if (sectionsPerBundle == 0)
			{
				sectionsPerBundle = facesSize;
				allowableBundles = 1;
			}
			for (int jj = 0; jj < allowableBundles; jj++)
			{
				int start = jj*sectionsPerBundle;
				int end = start + sectionsPerBundle;
				if (jj == allowableBundles - 1)
				{
					end = facesSize;
				}
				AppendRangeRepeated(start, end, sections, mtnCompFaces, localSortList);
				int count = bundledMtnCompFaces.Append(localSortList);
			}
		}
		#endregion
		#region curve_set_operations
		/// <summary>
		/// Removes the closed loop composite edge.
		/// </summary>
		/// <param name="CEs">The ces.</param>
		public void RemoveClosedLoopCompositeEdge(IwTArray<IwMTNCompositeEdge> CEs)
		{
			// Walking backward lets RemoveAt shift only entries already checked; only closed-loop
			// edges that also have a lamina edge are removed.
			for (int jj = CEs.Size - 1; jj >= 0; jj--)
			{
				IwMTNCompositeEdge ce = CEs[jj];
				if (ce.IsClosedLoop())
				{
					if (ce.HasLaminaEdge())
					{
						CEs.RemoveAt(jj);
					}
				}
			}
		}
		#endregion
		#region fix_coincident_faces
		/// <summary>
		/// Fixes the coincident faces.
		/// </summary>
		/// <param name="constraintBrep">The constraint brep.</param>
		/// <returns></returns>
		public IwStatus FixCoincidentFaces(IwBrep constraintBrep)
		{
			// The method needs built B-rep faces to replace, so it aborts without FinalBrep.
			if (FinalBrep == null)
			{
				return IwStatus.IW_SLVS_ABORT;
			}
			IwTArray<IwFace> cleanupFaces = IwFace.Bin.RecycleArray();
			IwTArray<IwMTNCompositeFace> SpikySurfaces = new IwTArray<IwMTNCompositeFace>();
			IwTArray<IwPolyFace> FacesForComp = new IwTArray<IwPolyFace>();
			IwTArray<IwMTNCompositeFace> compFc= new IwTArray<IwMTNCompositeFace>();
			GetCompositeFaces(compFc);
			int count = compFc.Size;
			for (int ii = 0; ii < count; ii++)
			{
                var compFace = compFc[ii];
				IwSurface pSurf = compFace.Surface;
				if (pSurf != null)
				{
					if (pSurf.SurfaceOwner is IwFace)
					{
						compFace.GetOriginalFaces(FacesForComp);
						// Only the first original face's attribute decides, so GetOriginalFaces
						// must return at least one face; faces with a surface constraint are
						// replaced.
						BrepConstraintAttribute bca = FacesForComp[0].FindAttribute((int) IwPolyAttributeIds.fftBrepConstraint)
							as BrepConstraintAttribute;
						if (bca != null)
						{
							if (bca.SurfaceConstraint != null)
								SpikySurfaces.Add(compFace);
						}
					}
				}
			}
			if (SpikySurfaces.Size == 0)
			{
				return IwStatus.IW_SLVS_OK;
			}
			// Faces are copied out of a private copy, so constraintBrep itself is not changed.
			IwBrep constraintBrepCopy = new IwBrep(constraintBrep);
			FinalBrep.EditingEnabled = true;
			IwTArray<IwEdge> ifEdges = new IwTArray<IwEdge>();
			IwTArray<IwFace> ifFaces = new IwTArray<IwFace>();
			//remove the faces, and then add the constraint faces back in

			for (int ii = 0; ii < SpikySurfaces.Size; ii++)
			{
				IwMTNCompositeFace compFace = SpikySurfaces[ii];
				IwSurface pSurf = compFace.Surface;
				if (pSurf != null)
				{
					if (pSurf.SurfaceOwner is IwFace)
					{
						IwFace pFace = pSurf.SurfaceOwner as IwFace;
						if (pFace != null)
						{
							// ifEdges is passed empty; on success the composite face drops its
							// surface, its B-rep face is deleted, and the coincident constraint
							// faces are copied into FinalBrep in its place.
							IwStatus stat = constraintBrepCopy.FindCoincidentFacesFromEdges(ifEdges, ifFaces);
							if (stat != IwStatus.IW_SLVS_OK)
							{
								IwAssert.Message("ERROR in FixCoincidentFaces");
							}
							else
							{
								compFace.Surface = null;
								FinalBrep.DeleteFace(pFace);
								constraintBrepCopy.CopyFaces(ifFaces, FinalBrep, null);
							}
						}
					}
				}
			}
			// Editing is enabled only around the delete-and-copy loop.
			FinalBrep.EditingEnabled = false;
			return IwStatus.IW_SLVS_OK;
		}
		#endregion
		#region build_all_final_node_faces
		/// <summary>
		/// Builds the nurbs brep faces.
		/// </summary>
		public void BuildNurbsBrepFaces()
		{
			IwTArray<IwMTNCompositeFace> cstack = new IwTArray<IwMTNCompositeFace>();
			GetCompositeFaces(cstack);
			// FinalBrep is created lazily with the geometry tolerance, so repeated calls add faces
			// to the same B-rep.
			if (FinalBrep == null)
			{
				FinalBrep = new IwBrep();
				FinalBrep.SetTolerance(BrepGeometryTolerance);
			}
			foreach (var ce in cstack)
			{
				if (ce.Surface != null)
				{
					// Freezing marks the face as built, so the edge-collection passes skip it
					// afterward.
					ce.Frozen = true;
					IwFace pFace;
					double brepFaceTol = FinalBrep.Tolerance;
					ce.BuildFace(ce.Surface, brepFaceTol, FinalBrep, out pFace);
				}
			}
		}
		#endregion
	}
}
