using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
	public partial class IwQuadMeshToNurbs : IwMeshToNurbs
	{
		private void FixSurfaceTangenciesSeq(double uvmatch, double fullmatch, IwTArray<IwFace> secondarysurfaces, 
			Dictionary<IwFace, IwBSplineSurface> newsurfs, Dictionary<IwFace, IwSurfaceSubdivisionType> fc_surface_subdivisiontype,
			Dictionary<IwFace, IwTArray<IwParameterSide>> fc_surfacetoconstrain)
		{
			//	get all internal vertices of origmesh with valence 4 where all radial sections are quads
			//	these are the points where four secondary patches and four primary patches meet
			IwTArray<IwPolyEdge> internalvertiexedges = new IwTArray<IwPolyEdge>();
			CollectQuadpatchEdges(OrigMesh, internalvertiexedges);
			// If no edges are found, newsurfs is left untouched.
			if (internalvertiexedges.Size == 0)
				return;

			//	the isomapping is a map between surface curves on a face from a point to the shared location on another face
			Dictionary<IwSurfaceIsoSegment, IwPolyEdge> isomapping = new Dictionary<IwSurfaceIsoSegment, IwPolyEdge>();

			//	store a hermite grid for each face. Before we go in to fix surface tangencies, Calculate a hermite grid for each face.
			//	This grid will then be updated in all faces, then it will be used to update all surfaces so tangencies
			//	are consistent.
			Dictionary<IwFace, IwBSplineSurface> fc_prevmodified = new Dictionary<IwFace, IwBSplineSurface>();
			IwTArray<IwSurfaceIsoSegment> surfacecurves = new IwTArray<IwSurfaceIsoSegment>();
			BuildIsoSegments(internalvertiexedges, surfacecurves, secondarysurfaces, fc_prevmodified, 
				fc_surface_subdivisiontype, isomapping, fc_surfacetoconstrain);

			//	fill out surface hermite grids while we still have old surface data
			Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> surf_hermitgrid = new Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid>();

			ApplyEndpointGridAdjustments(secondarysurfaces, fc_prevmodified, surf_hermitgrid);

			//	go over all isosegments and write data
			ApplyEndpointGridAdjustments(surfacecurves, surf_hermitgrid, isomapping);

			//	initialize copies of surfaces with correct control points, before we modify them
			Dictionary<IwBSplineSurface, IwBSplineSurface> newsurfid = new Dictionary<IwBSplineSurface, IwBSplineSurface>();

			CreateSurfacesFromGrids(secondarysurfaces, fc_prevmodified, surf_hermitgrid, newsurfid);

			//	replace copies in iso segments
			int surfcurvessize = surfacecurves.Size;
			// Each segment is pointed at the copy made from its surface. The dictionary indexer
			// throws if that surface is not a key, and the "as" cast yields null for a surface
			// that is not an IwBSplineSurface.
			for (int i = 0; i < surfcurvessize; i++)
			{
				IwSurfaceIsoSegment isoseg = surfacecurves[i];
				IwBSplineSurface bs = newsurfid[isoseg.NurbSurface as IwBSplineSurface];
				isoseg.NurbSurface = bs;
			}

			//	find/insert knot so that tangential vector can be modified right before the start point and end point
			IwTArray<IwSurfaceIsoSegment> middleisocurves = new IwTArray<IwSurfaceIsoSegment>();
			IwTArray<IwSurfaceIsoSegment> newisocurves = new IwTArray<IwSurfaceIsoSegment>();
			for (int i = 0; i < surfcurvessize; i++)
			{
				IwSurfaceIsoSegment surfcu = surfacecurves[i];
				bool res;
				SubdivideIsoSegments(surfcu, fullmatch, uvmatch, newisocurves, out res);
				if (res)
				{
					middleisocurves.Append(newisocurves);
				}
			}

			int newisocurvessize = middleisocurves.Size;
			//	before going on to recompute hermite grids of the shared surfaces, we need to make sure that the shared surface
			//	end tangencies line up with ourisosegment endpoints, so insert knots as needed
			if (newisocurvessize == 0)
			{
				// 	update the surface with the new edited surface
				CopyFaceSurfaces(fc_prevmodified, newsurfs);
				// When no segment was subdivided, the copies from the first pass are written back
				// as they are, with no second grid pass.
				return;
			}
			for (int i = 0; i < newisocurvessize; i++)
			{
				IwSurfaceIsoSegment isoseg = middleisocurves[i];
				IwBSplineSurface bs = isoseg.NurbSurface;
				IwSrfParamType dir = isoseg.IsoCurveDirection;

				// The knot goes at the middle of the segment, e.g. start 0.25 and end 0.75 give
				// 0.5.
				double uv = (isoseg.StartParameter + isoseg.EndParameter) / 2;
				//	check if knot already exists
				int residx = 99999999;
				if (dir == IwSrfParamType.IW_SPTYPE_U)
					residx = FindKnotIndexInArray(bs.NurbPointer.m_uBasis.KnotVector, uv);
				else
					residx = FindKnotIndexInArray(bs.NurbPointer.m_vBasis.KnotVector, uv);

				// The 99999999 sentinel means no matching knot was found. Only then is a knot
				// inserted at the midpoint, so this loop never adds a knot where one already sits.
				if (residx == 99999999)
				{
					//	otherwise, insert a knot
					bs.InsertOneKnot(uv, 3, dir);
				}
			}

			//	we need to recompute surface hermite grids in all secondary edges, to match the four edges around the point
			Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid> surfs_hermitgrids_2 = new Dictionary<IwBSplineSurface, IwHermiteSurfaceGrid>();
			// The grids are rebuilt after the knot insertion, so they see the new knots. A grid
			// from the first pass would not line up with the changed knot vectors.
			ApplyEndpointGridAdjustments(secondarysurfaces, fc_prevmodified, surfs_hermitgrids_2);

			//	recollect data (includes all isosegments across the four edges)
			ApplyMidpointGridAdjustments(middleisocurves, surfs_hermitgrids_2);

			//	this updates isosegments to point to newly created surfaces
			ApplyEndpointGridAdjustments(surfacecurves, surfs_hermitgrids_2, null);

			// A null map means no new copy table is filled on this second pass.
			CreateSurfacesFromGrids(secondarysurfaces, fc_prevmodified, surfs_hermitgrids_2, null);

			// 	update the surface with the new edited surface
			CopyFaceSurfaces(fc_prevmodified, newsurfs);
		}

		private void FixSurfaceTangenciesPar2(IwTArray<IwFace> secondarysurfaces, Dictionary<IwFace, IwBSplineSurface> newsurfaces,
			Dictionary<IwFace, IwSurfaceSubdivisionType> fc_surface_subdivisiontype, 
			Dictionary<IwFace, IwTArray<IwParameterSide>> fc_surfacetoconstrain)
		{
			FaceConversionContext cx = new FaceConversionContext();
			cx.secondarysurfaces = secondarysurfaces;
			cx.newsurfaces = newsurfaces;
			cx.fc_surface_subdivisiontype = fc_surface_subdivisiontype;
			cx.fc_surfacetoconstrain = fc_surfacetoconstrain;
			cx.htm = this;

			int numberofpolyedges = cx.secondarysurfaces.Size;
			if (numberofpolyedges == 0)
				return;

			//	get maximum number of logical processors that we can run on
			int uThreadCount = Environment.ProcessorCount;

			uThreadCount = Math.Min(uThreadCount, MaximumNumberThreads);
			// This also sets the ParallelOptions member that the face pass in
			// CollectQuadPatchEdges uses. MaxDegreeOfParallelism must be positive or -1, so a
			// MaximumNumberThreads of 0 makes this throw.
			ParallelOptions = new ParallelOptions { MaxDegreeOfParallelism = uThreadCount };
			cx.FullMatchThreshold = 2;
			ParallelLoopResult result = Parallel.For(0, numberofpolyedges, ParallelOptions, cx.FixTangenciesOnEdgePointFromList);
		}

		internal void CollectQuadPatchEdges(int level, double tolerance, IwTArray<IwPolyEdge> outarray)
		{
			EdgeCollectionContext cx = new EdgeCollectionContext();
			cx.htm = this;
			cx.tolerance = tolerance;
			outarray.ReSet();

			//	This one gets all edges from origmesh and checks if they have mtncompositeedge data
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			OrigMesh.GetPolyEdges(edges);
			IwTArray<IwPolyEdge> internaledge = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge e in edges)
			{
				if (e.GetMTNCompositeEdge() != null)
				{
					internaledge.Add(e);
				}
			}

			// Edges next to a sharp SubD crease (sharpness at least 100) that are not creases
			// themselves are gathered here. They are then treated like edges at irregular
			// vertices.
			int mark = OrigMesh.NewMark();
			//	all 4-valence vertices
			HashSet<IwPolyEdge> useedges = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> startingedges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge e in internaledge)
			{
				IwPolyEdge originalPolyEdge = this.OriginalInputPolyBrep.IDMappersGetPolyEdge(e.UniqueId);
				if (originalPolyEdge != null)
				{
					//	ignore edges who are not subD creases
					double creaseSharpness;
					if (!ExtensionMethodsForSubDModeling.IsSubDCrease(originalPolyEdge, out creaseSharpness) || creaseSharpness < 100)
					{
						continue;
					}

					e.StartVertex.GetStartingPolyEdges(startingedges);

					//	loop all neighbor edges of each polyedge
					foreach (IwPolyEdge pei in startingedges)
					{
						// A neighbour with no original edge is kept. A neighbour that is a crease
						// of any sharpness is left out.
						if (pei != e)
						{
							bool flag = true;
							int originalIdToCheck = pei.UniqueId;
							IwPolyEdge pei_original = this.OriginalInputPolyBrep.IDMappersGetPolyEdge(originalIdToCheck);
							if (pei_original != null)
							{
								double pei_creaseSharpness;
								if (ExtensionMethodsForSubDModeling.IsSubDCrease(pei_original, out pei_creaseSharpness))
								{
									flag = false;
								}
							}

							if (flag)
							{
								IwPolyEdge pei2 = pei;
								if (pei2 != null)
								{
									if (!useedges.Contains(pei2))
									{
										var add1 = useedges.Add(pei2);
									}
								}
							}
						}
					}
				}
			}

			IwTArray<IwPolyEdge> valTwo = new IwTArray<IwPolyEdge>();
			foreach (IwPolyEdge e in internaledge)
			{
				if (e.StartVertex.FindAttribute(325) is BrepConstraintAttribute)
					continue;
				// An exception on one edge only drops that edge, and the loop goes on with the
				// next.
				try
				{
					//	handle both quad-quad and tri-quad cases
					if (e.GetStartVertexValence() > 4 || e.GetStartVertexValence() == 3 || useedges.Contains(e))
					{
						IwPolyEdge opp = e.Radial;
						if (opp == null)
							continue;
						if ((e.GetMTNCompositeEdge() == null) || (e.GetMTNCompositeEdge()._g_mtnedge() == null))
							continue;
						if ((opp.GetMTNCompositeEdge() == null) || (opp.GetMTNCompositeEdge()._g_mtnedge() == null))
							continue;
						// An edge passes when either its own composite edge or its radial's is a
						// Quadpatch.
						if (e.GetMTNCompositeEdge()._g_mtnedge().ShapeType != IwMTNFaceShapeType.Quadpatch && opp != null)
						{
							if (opp.GetMTNCompositeEdge()._g_mtnedge().ShapeType != IwMTNFaceShapeType.Quadpatch)
								continue;
						}
						IwPolyEdge oppe = e;
						double diffFaceBasePolyEdgeAngle = 0.0f;
						if (opp != null)
							diffFaceBasePolyEdgeAngle = oppe.CalculateFaceDifferenceRadialAngleInDegrees();

						if (diffFaceBasePolyEdgeAngle < 360f)
						{
							outarray.Add(e);
						}
					}
					else
					{
						// At a lamina vertex, only vertices with exactly two starting edges and
						// manifold edges qualify.
						if (e.StartVertex.IsLaminaVertex())
						{
							e.StartVertex.GetStartingPolyEdges(valTwo);
							if (valTwo.Size == 2)
							{
								if (e.IsManifold())
								{
									IwPolyEdge opp = e.Radial;
									if ((opp.GetMTNCompositeEdge() == null) || (opp.GetMTNCompositeEdge()._g_mtnedge() == null))
										continue;
									if ((e.GetMTNCompositeEdge() == null) || (e.GetMTNCompositeEdge()._g_mtnedge() == null))
										continue;
									if (e.GetMTNCompositeEdge()._g_mtnedge().ShapeType != IwMTNFaceShapeType.Quadpatch && opp != null)
									{
										if (opp.GetMTNCompositeEdge()._g_mtnedge().ShapeType != IwMTNFaceShapeType.Quadpatch)
											continue;
									}
									outarray.Add(e);
								}
							}
						}
					}
				}
				catch
				{
					IwAssert.Message("?????");
				}
			}

			//	process the collected edges in passes until all are done
			cx.edgecount = outarray.Size;
			cx.processedcount = 0;
			cx.modifiedsurfaces = new HashSet<IwSurface>();
			int passes = 0;
			cx.edges = new IwTArray<IwPolyEdge>(outarray);
			// The pass counter caps the loop at edgecount rounds, so it ends even if some edges
			// never count as processed. modifiedsurfaces is cleared before each round, and this
			// loop uses the default parallel options, not ParallelOptions.
			while (cx.processedcount < cx.edgecount && passes < cx.edgecount)
			{
				passes++;
				cx.modifiedsurfaces.Clear();
				ParallelLoopResult result = Parallel.For(0, cx.edgecount, cx.ProcessEdge);
			}

			//	collect the faces on both sides of quadpatch edges
			Dictionary<IwFace, IwFace> secondaryfaces = new Dictionary<IwFace, IwFace>();
			foreach (IwPolyEdge e in outarray)
			{
				// This test is stricter than the one above: the edge's own composite edge must be
				// a Quadpatch, so edges accepted only through their radial add no faces.
				if (e.GetMTNCompositeEdge()._g_mtnedge().ShapeType == IwMTNFaceShapeType.Quadpatch)
				{
					IwPolyEdge opp = e.Radial;
					if (opp != null)
					{
						IwEdgeuse eu = GetEdgeuseOfOrigPolyEdge(e);
						if (eu != null)
						{
							IwFace fc = eu.Face;
							if (!secondaryfaces.ContainsKey(fc))
								secondaryfaces.Add(fc, fc);
						}
						IwEdgeuse oppeu = GetEdgeuseOfOrigPolyEdge(opp);
						if (oppeu != null)
						{
							IwFace oppfc = oppeu.Face;
							if (!secondaryfaces.ContainsKey(oppfc))
								secondaryfaces.Add(oppfc, oppfc);
						}
					}
				}
			}

			cx.faces = new IwTArray<IwFace>();
			foreach (KeyValuePair<IwFace, IwFace> kv in secondaryfaces)
			{
				cx.faces.Add(kv.Value);
			}

			if (FixSecondarySurfaceTangencies)
			{
				int numberoffaces = cx.faces.Size;
				cx.processedcount = 0;
				ParallelLoopResult faceresult = Parallel.For(0, numberoffaces, ParallelOptions, cx.FixFaceTangencies);
			}
		}

		private IwStatus Calculate2ArrayOuterKnot(IwNurbsSurface su, IwSrfParamType dir, IwParameterSide side, 
			double disttoend, out int start, out int end)
		{
			start = 99999999;
			end = 99999999;

			//	get knots
			IwTArray<double> knotarray = new IwTArray<double>();
			// The knots are read from the direction across dir. For U the returned range indexes
			// the second control point dimension, for V the first.
			if (dir == IwSrfParamType.IW_SPTYPE_U)
				su.GetKnots(IwSrfParamType.IW_SPTYPE_V, knotarray);
			else
				su.GetKnots(IwSrfParamType.IW_SPTYPE_U, knotarray);

			if (side == IwParameterSide.IW_PS_START)
			{
				double uvupper = knotarray[0] + disttoend;
				int key = FindKnotIndexInList(knotarray, uvupper);
				if (key == 99999999)
				{
					return IwStatus.IW_SS_FAILURE;
				}

				//	multiply by degree
				start = 0;
				// Worked example: if the knot found lies at index 2, control points 0 to 6 are
				// covered.
				end = key * 3;
				return IwStatus.IW_SS_SUCCESS;
			}

			if (side == IwParameterSide.IW_PS_END)
			{
				double uvlower = knotarray.LastElement - disttoend;
				int key = FindKnotIndexInList(knotarray, uvlower);
				if (key == 99999999)
				{
					return IwStatus.IW_SS_FAILURE;
				}

				//	I am assuming clamped knot in both ends here
				int index = knotarray.Size - 1 - key;
				int opp;
				if (dir == IwSrfParamType.IW_SPTYPE_U)
					opp = su.ControlPoints.GetLength(1);
				else
					opp = su.ControlPoints.GetLength(0);

				//	indexing starts from 0
				end = (opp - 1);
				start = end - index * 3;
				return IwStatus.IW_SS_SUCCESS;
			}

			if (side == IwParameterSide.IW_PS_BOTH)
			{
				start = 0;
				if (dir == IwSrfParamType.IW_SPTYPE_U)
					end = su.ControlPoints.GetLength(1) - 1;
				else
					end = su.ControlPoints.GetLength(0) - 1;
				return IwStatus.IW_SS_SUCCESS;
			}
			// Any other side still reports success but leaves start and end at 99999999.
			return IwStatus.IW_SS_SUCCESS;
		}

		IwStatus CopyNurbsSurfacesControlPoints(IwBSplineSurface originalsurface, IwBSplineSurface edited, IwSrfParamType dir, 
			int startdegree, IwParameterSide parameterside)
		{
			//	resync knots of copy surface to knots of original surface
			IwStatus status1 = originalsurface.SyncronizeSurfaceKnots(edited, IwSrfParamType.IW_SPTYPE_U);
			IwStatus status2 = originalsurface.SyncronizeSurfaceKnots(edited, IwSrfParamType.IW_SPTYPE_V);

			IwNurbsSurface duplicateoriginal = originalsurface.NurbPointer;
			IwNurbsSurface duplicateedited = edited.NurbPointer;

			//	copy control points of the edited range from the edited surface
			int originalcontrolpointsizeu = duplicateoriginal.ControlPoints.GetLength(0);
			int originalcontrolpointsizev = duplicateoriginal.ControlPoints.GetLength(1);

			//	the knots are resynched, but the number of control points might be different. Compute the control point index range.
			int start;
			int end;
			// Knots were synced in both directions first, so the index range worked out on the
			// original also addresses the edited surface. The knot sync status values are not checked.
			IwStatus status = Calculate2ArrayOuterKnot(duplicateoriginal, dir, parameterside, 1.0f, out start, out end);
			if (status != IwStatus.IW_SS_SUCCESS)
				return status;

			if (dir == IwSrfParamType.IW_SPTYPE_U)
			{
				// Only rows startdegree through size-startdegree-1 are copied; e.g. 10 rows with
				// startdegree 2 copy rows 2 to 7. The outer rows keep the original points.
				for (int uk = startdegree; uk < originalcontrolpointsizeu - startdegree; uk++)
				{
					for (int vl = start; vl <= end; vl++)
					{
						duplicateoriginal.ControlPoints[uk, vl] = duplicateedited.ControlPoints[uk, vl];
					}
				}
			}
			else
			{
				for (int vl = startdegree; vl < originalcontrolpointsizev - startdegree; vl++)
				{
					for (int uk = start; uk <= end; uk++)
					{
						duplicateoriginal.ControlPoints[uk, vl] = duplicateedited.ControlPoints[uk, vl];
					}
				}
			}
			return IwStatus.IW_SS_SUCCESS;
		}

		internal double SumNormalAngles(IwTArray<IwSurfaceIsoSegment> isosegments, IwTArray<IwSurfaceIsoSegment> otherisosegments, double parameter)
		{
			double anglesum = 0;
			IwVector3d normal = default(IwVector3d);
			IwVector3d othernormal = default(IwVector3d);
			IwVector3d point = default(IwVector3d);
			IwVector3d otherpoint = default(IwVector3d);
			for (int i = 0; i < isosegments.Size; i++)
			{
				IwSurfaceIsoSegment isoseg = isosegments[i];
				IwSurfaceIsoSegment otherisoseg = otherisosegments[i];
				// Both segments are sampled at parameter/1.5, e.g. 0.9 samples at 0.6. The lists
				// are paired by index, so otherisosegments must be at least as long as
				// isosegments.
				IwVector2d uv = isoseg.Evaluate(parameter / 1.5);
				IwVector2d otheruv = otherisoseg.Evaluate(parameter / 1.5);
				isoseg.NurbSurface.EvaluateNormal(uv, true, true, ref normal);
				otherisoseg.NurbSurface.EvaluateNormal(otheruv, true, true, ref othernormal);
				isoseg.NurbSurface.EvaluatePoint(uv, ref point);
				otherisoseg.NurbSurface.EvaluatePoint(otheruv, ref otherpoint);
				// The result is a sum in degrees over all pairs. An empty list gives 0.
				anglesum += normal.AngleBetweenInDegrees(othernormal);
			}
			return anglesum;
		}

		internal IwVector3d EstimateEdgeCenterOffset(IwPolyEdge edge)
		{
			//	all neighboring edges of both faces around the edge must be present
			if (edge.Radial == null || edge.Radial.CWPolyEdge == null || edge.Radial.CCWPolyEdge == null
				|| edge.Radial.CCWPolyEdge.Radial == null || edge.Radial.CCWPolyEdge.Radial.CWPolyEdge == null
				|| edge.CWPolyEdge == null || edge.CWPolyEdge.Radial == null || edge.CWPolyEdge.Radial.CCWPolyEdge == null)
			{
				// A zero offset is returned when any required neighbour is missing.
				return new IwVector3d(0, 0, 0);
			}
			IwVector3d ccwend = edge.CCWPolyEdge.EndPoint;
			IwVector3d radialcwstart = edge.Radial.CWPolyEdge.StartPoint;
			IwVector3d radialccwstart = edge.Radial.CCWPolyEdge.Radial.CWPolyEdge.StartPoint;
			IwVector3d cwend = edge.CWPolyEdge.Radial.CCWPolyEdge.EndPoint;
			double divisor = 4;
			// Worked example: with x components 4, 2, 1 and 1, the result is (4+2-1-1)/4 = 1.
			return (radialcwstart + cwend - radialccwstart - ccwend) / divisor;
		}

		internal bool IsRegularQuadVertex(IwPolyVertex vertex, IwTArray<IwPolyEdge> startingedges)
		{
			if (vertex.Attr().valence != 4)
				return false;
			// startingedges is filled as a side effect once the valence test passes, even if a
			// later test fails.
			vertex.GetStartingPolyEdges(startingedges);
			if (startingedges.Size != 4)
				return false;
			foreach (IwPolyEdge pe in startingedges)
			{
				if (pe.PolyFace.GetNumberOfPolyEdges() != 4)
					return false;
			}
			return true;
		}

		internal void ProcessEdgePartitions()
		{
			EdgePartitionContext cx = new EdgePartitionContext();
			cx.htm = this;
			cx.edges = new IwTArray<IwPolyEdge>();
			OrigMesh.GetPolyEdges(cx.edges);
			int numberofpolyedges = cx.edges.Size;
			int processorcount = Environment.ProcessorCount;
			ParallelLoopResult result = Parallel.ForEach(
				Partitioner.Create(0, numberofpolyedges, Math.Max(1, numberofpolyedges / processorcount)),
				new Action<Tuple<int, int>, ParallelLoopState>(cx.ProcessRange));
		}
	}
}
