/*
 * Smooths and repairs the polygon brep held in PolyBrep. Three relaxation routines move vertices
 * toward averaged or solved positions, each first removing the caller's skip set from the vertex
 * list the same way. RelaxVertexPoints and BlendVerticesTowardTargets compute every new position
 * of a pass before writing any, so the result does not depend on vertex order. The static repair
 * routines work on a brep passed in: they keep only the connected face group with the largest
 * bounding box, snap diamond face pairs around six-valent vertices, turn edges at five-valent
 * vertices, and gather non-lamina, non-manifold edges.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
	public partial class IwQuadWrapWithOccTree
	{
		/// <summary>
		/// relax the vertices of the polygon brep
		/// </summary>
		IwStatus RelaxVertexPoints(IwPolyBrep sourcePolyBrep, IwMesh mesh, HashSet<IwPolyVertex> setVerticesToSkip, double relaxationFactor)
		{
			// Vertices are taken from the brep given as a parameter, not from PolyBrep, so this
			// can relax any brep against the given mesh.
			var vertices = IwPolyVertex.Bin.RecycleArray();
			sourcePolyBrep.GetPolyVertices(vertices);
			var tolerance = sourcePolyBrep.Tolerance;

			// eventually get rid of set of boundary vertices
			if (setVerticesToSkip != null)
			{
				var okVertices = new IwTArray<IwPolyVertex>();
				foreach (var v in vertices)
					if (!setVerticesToSkip.Contains(v))
						okVertices.Add(v);
				// The filtered vertices are copied back into the same array, so positions i below
				// refer to the filtered order.
				vertices.ReSet();
				vertices.Append(okVertices);
			}

			var numVertices = vertices.Size;

			var relaxedPoints = IwVector3d.Bin.RecycleArray();
			var setVerticesToImmobilize = new HashSet<IwPolyVertex>();

			bool reapeat = false;
			// The solver fills relaxedPoints in the same order as vertices, since the loop below
			// reads relaxedPoints[i] for vertices[i]. It also reports which vertices must not take
			// a solved point, and sets reapeat when those need a second treatment.
			var stat = SolvePointsInParallel(vertices, mesh, tolerance, relaxationFactor, relaxedPoints, setVerticesToImmobilize, out reapeat, false);


			// create a new array of vertices to move (those not on laminas)
			var notOnLaminaVertices = IwPolyVertex.Bin.RecycleArray();

			// then update the positions of the polyvertices
			for (int i = 0; i < numVertices; ++i)
			{
				var pv = vertices[i];
				// Immobilized vertices keep their position here and are queued for neighbour
				// averaging. All other vertices take their solved point.
				if (setVerticesToImmobilize.Contains(pv))
				{
					notOnLaminaVertices.Add(pv);
				}
				else
				{
					var pt = relaxedPoints[i];
					pv.Point = pt;
				}
			}

			// skew-symmetric vertices should share same position (on a manifold poly-brep)
			if (reapeat)
			{
				// Every new point is stored in okPoints before any is written back. Each average
				// therefore uses the positions left by the first pass, not positions already
				// changed in this loop.
				var neighborVertices = IwPolyVertex.Bin.RecycleArray();
				var okVertices = IwPolyVertex.Bin.RecycleArray();
				var okPoints = IwVector3d.Bin.RecycleArray();
				var nv = notOnLaminaVertices.Size;
				for (int i = 0; i < nv; ++i)
				{
					var pv = notOnLaminaVertices[i];

					// get adjacent ring of distance 1
					pv.GetAdjacentVertexRings(1, neighborVertices);

					var nnv = neighborVertices.Size;
					int cntNbh = nnv;
					var centralPoint = new IwVector3d(0, 0, 0);
					for (int j = 0; j < nnv; ++j)
					{
						var avj = neighborVertices[j];
						// The vertex itself and other immobilized vertices are left out of the
						// mean, and the divisor is reduced for each one. For example, a ring of 5
						// with 1 immobilized neighbour averages 4 points.
						if (pv == avj || setVerticesToImmobilize.Contains(avj))
							-- cntNbh;
						else
							centralPoint += avj.Point;
					}
					// If every ring member was excluded, the vertex keeps its current point, so no
					// division by zero happens.
					if (cntNbh > 0)
						centralPoint /= (double)cntNbh;
					else
						centralPoint = pv.Point;

					okVertices.Add(pv);
					okPoints.Add(centralPoint);
				}

				// finally save points to corresponding vertices
				var nn = okVertices.Size;
				for (int i = 0; i < nn; ++i)
				{
					var av = okVertices[i];
					var ap = okPoints[i];
					av.Point = ap;
				}
			}

			return IwStatus.IW_SUCCESS;
		}

		IwStatus RelaxBrepVertices(HashSet<IwPolyVertex> setVerticesToSkip, double relaxationFactor)
		{
			if (PolyBrep == null)
				return IwStatus.IW_FAILURE;

			var pb = PolyBrep;

			// Relaxes the class's own PolyBrep against its Mesh. A missing brep or any non-success
			// result from the relaxation is reported as IW_FAILURE.
			if (this.RelaxVertexPoints(pb, this.Mesh, setVerticesToSkip, relaxationFactor) != IwStatus.IW_SUCCESS)
				return IwStatus.IW_FAILURE;
			return IwStatus.IW_SUCCESS;
		}

		IwStatus ComputeEdgeDirectionAverage(IwPolyVertex pv, out IwVector3d avgEdgeVector)
		{
			var arPE = IwPolyEdge.Bin.RecycleArray();
			pv.GetStartingPolyEdges(arPE);
			var numEdges = arPE.Size;

			var avgV = new IwVector3d(0, 0, 0);
			for (var i = 0; i < numEdges; ++i)
			{
				var ccwV = arPE[i].CCWVector;
				avgV += ccwV;
			}

			// The plain mean of the CCW vectors of the edges that start at pv, not normalized.
			avgEdgeVector = avgV / numEdges;

			return IwStatus.IW_SUCCESS;
		}

		IwStatus ComputeFaceNormalAverage(IwPolyVertex pv, out IwVector3d avgFaceNormal)
		{
			var arPF = IwPolyFace.Bin.RecycleArray();
			pv.GetPolyFaces(arPF);
			var numFaces = arPF.Size;

			var avgN = new IwVector3d(0, 0, 0);
			for (var i = 0; i < numFaces; ++i)
			{
				var avgFaceNormal_i = arPF[i].GetNormal();
				avgN += avgFaceNormal_i;
			}

			// The arithmetic mean of the normals of the faces around pv. It is not unitized, so
			// its length shrinks when the normals diverge.
			avgFaceNormal = avgN / numFaces;

			return IwStatus.IW_SUCCESS;
		}

		IwStatus ComputeTangentProjection(IwPolyVertex pv, out IwVector3d ridgeInDirectionOfFaceNormal)
		{
			IwVector3d avgEdgeVector;
			var stat1 = this.ComputeEdgeDirectionAverage(pv, out avgEdgeVector);

			IwVector3d avgFaceNormal;
			var stat2 = ComputeFaceNormalAverage(pv, out avgFaceNormal);

			// Removes from the averaged edge vector its part along the averaged normal, e -
			// (e·n)n. For example, e=(1,0,1) and n=(0,0,1) give (1,0,0).
			var vector_i = avgEdgeVector - avgEdgeVector.Dot(avgFaceNormal) * avgFaceNormal;

			ridgeInDirectionOfFaceNormal = vector_i;
			return IwStatus.IW_SUCCESS;
		}

		IwStatus BlendVerticesTowardTargets(HashSet<IwPolyVertex> setVerticesToSkip, double relaxationFactor)
		{
			if (PolyBrep == null)
				return IwStatus.IW_FAILURE;

			var pb = PolyBrep;

			// Only ever created here, so lookups against it see an empty set.
			HashSet<IwPolyVertex> setBadVertices = new HashSet<IwPolyVertex>();

			var vertices = IwPolyVertex.Bin.RecycleArray();
			pb.GetPolyVertices(vertices);

			// eventually get rid of set of boundary vertices
			if (setVerticesToSkip != null)
			{
				var okVertices = new IwTArray<IwPolyVertex>();
				foreach (var v in vertices)
					if (!setVerticesToSkip.Contains(v))
						okVertices.Add(v);
				vertices.ReSet();
				vertices.Append(okVertices);
			}


			var pesOk = new IwTArray<IwPolyEdge>();
			var pesAll = new IwTArray<IwPolyEdge>();
			var okPoints = new IwTArray<IwVector3d>();

			// Each branch below adds exactly one point to okPoints for each vertex. This keeps
			// okPoints[i] aligned with vertices[i] for the update loop.
			foreach (var pv in vertices)
			{

				// Lamina vertices get their own point as target, so the blend leaves them in
				// place.
				if (pv.IsLaminaVertex())
				{
					okPoints.Add(pv.Point);
					continue;
				}

				if (setBadVertices.Contains(pv))
				{
					okPoints.Add(pv.Point);
					continue;
				}

				pv.GetStartingPolyEdges(pesAll);
				pesOk.ReSet();

				// first find existing external radial edges pointing out from a boundary vertex
				bool calculatedOk = false;
				{
					foreach (var pe in pesAll)
					{
						if (setBadVertices.Contains(pe.EndVertex))
						{
							// With exactly four starting edges, the target becomes the midpoint of
							// the far point reached through the clockwise edge's radial and this
							// edge's end point.
							if (pesAll.Size == 4)
							{
								var crossRadial = pe.CWPolyEdge.Radial;
								if (crossRadial != null)
								{
									var p1 = crossRadial.CWPolyEdge.StartPoint;
									var p2 = pe.EndPoint;
									var pFunkyPoint = (p1 + p2) / 2;
									okPoints.Add(pFunkyPoint);
									calculatedOk = true;
									break;
								}
							}
						}
					}
				}

				if (!calculatedOk)
				{

					if (pesOk.Size > 0)
					{
						okPoints.Add(pv.Point);
					}
					else
					{
						// The default target is the centroid of the end points of the starting
						// edges, which is the one-ring of pv.
						var avgPoint = IwVector3d.Zero;
						{
							foreach (var pe in pesAll)
							{
								avgPoint += (pe.EndPoint);
							}
						}
						avgPoint /= pesAll.Size;
						okPoints.Add(avgPoint);
					}
				}
			}

			// then update the positions of the polyvertices
			for (int i = 0; i < vertices.Size; ++i)
				vertices[i].Point = relaxationFactor * okPoints[i] + (1 - relaxationFactor) * vertices[i].Point;

			return IwStatus.IW_SUCCESS;
		}

		IwStatus ParallelRelaxVertices(HashSet<IwPolyVertex> setVerticesToSkip, double relaxationFactor)
		{
			var context = new RefineVertexContext();
			context.Owner = this;
			context.Threshold = relaxationFactor;

			if (PolyBrep == null)
				return IwStatus.IW_FAILURE;

			var pb = PolyBrep;

			context.Vertices = IwPolyVertex.Bin.RecycleArray();
			pb.GetPolyVertices(context.Vertices);

			// eventually get rid of set of boundary vertices
			if (setVerticesToSkip != null)
			{
				var okVertices = new IwTArray<IwPolyVertex>();
				foreach (var v in context.Vertices)
					if (!setVerticesToSkip.Contains(v))
						okVertices.Add(v);
				context.Vertices.ReSet();
				context.Vertices.Append(okVertices);
			}

			int numVerts = context.Vertices.Size;

			// let's gain some speed using parallel processing

			// read-only parallel loop
			if(numVerts == 0)
				return IwStatus.IW_SUCCESS;

			context.Points = IwVector3d.Bin.RecycleArray();
			context.Points.SetSize(numVerts);
			int numThreads = Environment.ProcessorCount;
			// The chunk size is vertices per core, at least 1. For example, 10 vertices on 4 cores
			// give chunks of 2, which is 5 ranges.
			var rangePartitioner = Partitioner.Create(0, numVerts, Math.Max(1, numVerts / numThreads));

			// Parallel.ForEach returns only after all iterations end. The read pass therefore
			// finishes filling context.Points before the write pass starts.
			var resultsRead = Parallel.ForEach(rangePartitioner, context.afo);

			// write-only parallel loop
			var resultsWrite = Parallel.ForEach(rangePartitioner, context.afp);


			return IwStatus.IW_SUCCESS;
		}

		static IwStatus CollectConnectedFaces(IwPolyFace pivotPolyFace, IwTArray<IwPolyFace> ptiling)
		{
			// empty results
			ptiling.ReSet();

			// A face is marked visited when it is pushed, not when it is popped, so each face
			// enters the stack at most once.
			HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();
			var tmpNeighFaces  = IwPolyFace.Bin.RecycleArray();
			var facesToCheck   = IwPolyFace.Bin.RecycleArray();
			facesToCheck.Add(pivotPolyFace);
			visitedFaces.Add(pivotPolyFace);
			bool finito = false;
			while (!finito)
			{
				// check if we visited all the faces
				if (facesToCheck.Size == 0)
				{
					break;
				}

				// otherwise take last check face
				var pf = facesToCheck.LastElement;
				// Popping from the end makes the traversal depth-first. The result holds every
				// face reachable through adjacency from the pivot, including the pivot.
				facesToCheck.RemoveLast();

				// add it to the results
				ptiling.Add(pf);

				// let's consider all neighbors
				pf.GetAdjacentPolyFaces(false, 0, tmpNeighFaces);
				for (int i = 0; i < tmpNeighFaces.Size; ++i)
				{
					var tpf = tmpNeighFaces[i];

					// eventually add it to set of faces to check
					if (!visitedFaces.Contains(tpf))
					{
						facesToCheck.Add(tpf);
						var xxxxa = visitedFaces.Add(tpf);
					}
				}
			}

			// let's return results
			return IwStatus.IW_SUCCESS;
		}

		static IwStatus KeepLargestFaceGroup(IwPolyBrep pb)
		{
			var faces = IwPolyFace.Bin.RecycleArray();
			pb.GetPolyFaces(faces);
			var numFaces = faces.Size;

			// find all tilings
			var tilings = new IwTGroups<IwPolyFace>();
			var visitedFaces = new HashSet<IwPolyFace>();
			var tmpUnion   = IwPolyFace.Bin.RecycleArray();
			for (int i = 0; i < numFaces; ++i)
			{
				var pf = faces[i];
				// A face already placed in a group belongs to a connected component that has
				// already been collected, so it is skipped.
				if (visitedFaces.Contains(pf))
					continue;

				var stat = CollectConnectedFaces(pf, tmpUnion);
				var numNewFaces = tmpUnion.Size;
				if (numNewFaces == 0)
					continue;

				tilings.NewGroup();
				for (int j = 0; j < numNewFaces; ++j)
				{
					var npf = tmpUnion[j];
					if(!visitedFaces.Contains(npf))
					{
						var aaa = visitedFaces.Add(npf);
						tilings.AddObjectToCurrentGroup(npf);

					}
				}
			}

			var numTilings = tilings.Size;

			// keep tiling with biggest bounding box
			{
				// A strict > keeps the earliest group on ties. Because maxBoxInd starts at 0,
				// group 0 survives if every diagonal is zero. For example, groups with diagonals 3
				// and 5 keep the second.
				var maxDiag = 0.0;
				int maxBoxInd = 0;
				for (int i = 0; i < numTilings; ++i)
				{
					tilings.GetObjectsInGroup(i, tmpUnion);
					{
						IwExtent3d ext = new IwExtent3d();
						ext.Init();
						var ne = tmpUnion.Size;
						for (int j = 0; j < ne; ++j)
						{
							IwExtent3d box = new IwExtent3d();
							tmpUnion[j].CalculateBoundingBox(ref box);
							// Grows ext to the union of all face boxes in the group, starting from
							// the Init state.
							ext.Union(box, ref ext);
						}

						var ll = ext.DiagonalVector.Length();
						if (ll > maxDiag)
						{
							maxDiag = ll;
							maxBoxInd = i;
						}
					}
				}

				// remove all other pfs except the ones in the biggest box
				for (int i = 0; i < numTilings; ++i)
				{
					if (i == maxBoxInd)
						continue;

					tilings.GetObjectsInGroup(i, tmpUnion);
					{
						var ne = tmpUnion.Size;
						for (int j = 0; j < ne; ++j)
						{
							var pf = tmpUnion[j];
							// Deletes every face outside the chosen group. The groups were
							// collected before any deletion, so the face lists are complete.
							pb.DeletePolyFace(pf, false, true, true);
						}
					}
				}
			}

			return IwStatus.IW_SUCCESS;
		}

		static bool HasOnlyManifoldEdges(IwPolyVertex pv, int polyDegree)
		{
			bool res = false;
			var pes = IwPolyEdge.Bin.RecycleArray();
			pv.GetPolyEdges(pes);
			// The vertex qualifies only with exactly 2·polyDegree edges, none of them lamina. For
			// example, polyDegree 6 requires 12 edges.
			if (pes.Size != polyDegree * 2)
				return res;

			{
				// any lamina edge rules this vertex out
				for (int i = 0; i < polyDegree * 2; ++i)
					if (pes[i].IsLamina())
						return res;
			}

			res = true;
			return res;
		}

		static IwStatus WalkRadialEdges(IwPolyEdge pe, int numRadials, out IwPolyEdge res)
		{
			res = null;
			var pers = pe;
			// Each step moves to the next edge around the shared vertex through CWPolyEdge.Radial.
			// Three steps from a face at a six-valent vertex reach the face across from it.
			for (int i = 0; i < numRadials; ++i)
				pers = pers.CWPolyEdge.Radial;

			res = pers;
			return IwStatus.IW_SUCCESS;
		}

		static IwStatus FindDiamondFacePair(IwPolyVertex pv, out bool found, out IwPolyFace pf1, out IwPolyFace pf2)
		{
			pf1 = null;
			pf2 = null;
			found = false;
			var firstPE = pv.FirstPolyEdge;
			// The walk must start on an edge leaving pv, so an incoming first edge is swapped for
			// its radial.
			if (firstPE.StartVertex != pv)
				firstPE = firstPE.Radial;

			var startPE = firstPE;
            bool finito = false;

			IwPolyVertex pv0 = null, pv1 = null;
            while (!finito)
            {
				var pF = startPE.PolyFace;
				if (IwPolyBrep.IsDiamondPolygon(pF, ref pv0, ref pv1))
				{
					IwPolyEdge pePE1;
					// Pairs the diamond face with the face three steps further around the vertex.
					// Both must be diamonds for a match, and the first such pair found is
					// returned.
					var rez = WalkRadialEdges(startPE, 3, out pePE1);
					if (pePE1 == null)
						return IwStatus.IW_FAILURE;
					var pF1= pePE1.PolyFace;
					if (IwPolyBrep.IsDiamondPolygon(pF1, ref pv0, ref pv1))
					{
						found = true;
						pf1 = pF;
						pf2 = pF1;
						return IwStatus.IW_SUCCESS;
					}
				}

				startPE = startPE.CWPolyEdge.Radial;
				// The loop ends when the walk gets back to its starting edge without finding a
				// pair. Both faces then stay null and found stays false.
				if (startPE == firstPE)
					break;
			}

			return IwStatus.IW_SUCCESS;
		}

		static IwStatus SnapDiamondVertexFaces(IwPolyBrep pb, out bool foundSadlePattern)
		{
			foundSadlePattern = false;

			var vertices = IwPolyVertex.Bin.RecycleArray();
			pb.GetPolyVertices(vertices);

			var pfsToSnap = IwPolyFace.Bin.RecycleArray();

			var numVerts = vertices.Size;
			var mappedFaces = new HashSet<IwPolyFace>();

			// find all such special (quad) faces
			var pvsToSnap = IwPolyVertex.Bin.RecycleArray();
			for (int i = 0; i < numVerts; ++i)
			{
				var pv = vertices[i];

				if (!HasOnlyManifoldEdges(pv, 6))
					continue;

				bool found = false;
				IwPolyFace pf1, pf2;
				var stat = FindDiamondFacePair(pv, out found, out pf1, out pf2);
				if (stat != IwStatus.IW_SUCCESS)
					return IwStatus.IW_FAILURE;
				if (found)
				{
					if ((pf1 == null) || (pf2 == null))
						return IwStatus.IW_FAILURE;
					pvsToSnap.Add(pv);
					// Faces shared by several six-valent vertices go into pfsToSnap only once.
					if(!mappedFaces.Contains(pf1))
					{
						pfsToSnap.Add(pf1);
						var aaaa = mappedFaces.Add(pf1);
					}
					if (!mappedFaces.Contains(pf2))
					{
						pfsToSnap.Add(pf2);
						var aaaa = mappedFaces.Add(pf2);
					}
				}
			}

			var nn = pfsToSnap.Size;
			if (nn == 0)
				return IwStatus.IW_SUCCESS;

			var stat1 = pb.SnapDiamondFaces(pfsToSnap, null, null);
			if (stat1 != IwStatus.IW_SUCCESS)
				return IwStatus.IW_FAILURE;

			// Set only after a successful snap. On the empty and failure paths the flag stays
			// false.
			foundSadlePattern = true;
			return IwStatus.IW_SUCCESS;
		}

		static IwStatus ReduceFiveValentVertices(IwPolyBrep pb)
		{
			var vertices = IwPolyVertex.Bin.RecycleArray();
			pb.GetPolyVertices(vertices);
			var numVerts = vertices.Size;

			var tolerance = pb.Tolerance;
			var radials = IwPolyEdge.Bin.RecycleArray();
			// The vertex list is taken once, before any edits. Later vertices are tested against
			// the topology as already changed by earlier iterations.
			for (int i = 0; i < numVerts; ++i)
			{
				var pv = vertices[i];

				if (IwQuadWrapWithOccTree.HasOnlyManifoldEdges(pv, 5))
				{
					IwPolyEdge pePivot = null;
					pv.GetStartingPolyEdges(radials);
					{
						var nr = radials.Size;
						for (int j = 0; j < nr; ++j)
						{
							var pr = radials[j];
							// The pivot is the first outgoing edge whose end vertex has 6
							// non-lamina edges, which is three-valent by the same count used for
							// five-valent pv.
							if (HasOnlyManifoldEdges(pr.EndVertex, 3))
							{
								pePivot = pr;
								break;
							}
						}
					}

					if (pePivot != null)
					{
						var v1 = pePivot.EndVertex;
						var pe1 = pePivot.CWPolyEdge;
						var pe2 = pe1.Radial.CCWPolyEdge;
						var v2 = pe2.EndVertex;

						var n1 = pePivot.PolyFace.GetNormal();
						var n2 = pe2.PolyFace.GetNormal();
						// The averaged normal of the two faces on either side of pe1 is unitized
						// only when its length is at least 1e-12. This avoids dividing a near-zero
						// vector when the normals almost cancel.
						var avgNormal = (n1 + n2) / 2;
						if (avgNormal.Length() >= 1e-12)
							avgNormal.Unitize();
						IwPolyFace newPF;
						// Merges the two faces by removing pe1. The merged face then gets a new
						// edge from v1 to v2, which turns the shared edge to the other diagonal.
						// The result of MakeEdgeInFace is not checked.
						if(!pb.RemoveEdgeBetweenCoplanarFaces(pe1, true, avgNormal, null, out newPF, false))
							return IwStatus.IW_FAILURE;

						IwPolyEdge rpe = null;
						IwPolyLoop rpl = null;
						IwPolyFace newF = null;
						pb.MakeEdgeInFace(newPF, v1, v2, tolerance, ref rpe, ref rpl, ref newF, false, false);
					}
				}


			} // next i

			return IwStatus.IW_SUCCESS;
		}


		static bool CollectNonManifoldEdges(IwPolyBrep pb, IwTArray<IwPolyEdge> results)
		{
			bool res = false;
			results.ReSet();

			var edges = IwPolyEdge.Bin.RecycleArray();
			pb.GetPolyEdges(edges);
			for (int i = 0; i < edges.Size; ++i)
			{
				var pe = edges[i];
				// Lamina edges are excluded, so only interior edges that are not manifold are
				// collected. An empty brep returns false with results left empty.
				if (!pe.IsLamina())
				{
					if (!pe.IsManifold())
					{
						results.Add(pe);
						res = true;
					}
				}
			}

			return res;
		}
	}
}
