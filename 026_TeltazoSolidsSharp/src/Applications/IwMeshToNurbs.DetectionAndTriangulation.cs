using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Teltazo.SolidsSharp.Applications
{

	public partial class IwMeshToNurbs : IwAObject
	{
		internal IwSurface CreateInitialProjectionSurface(IwTArray<IwPolyFace> faceGroup, IwTArray<IwMTNCompositeEdge> curves, IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals, IwVector3d? optPlaneNormal = null)
		{

			return CreatePlaneProjectionSurface(faceGroup, curves, points, normals, optPlaneNormal);

		}
		internal void CreateCurves(bool singleCurveForEachEdge, bool createOffsetsAlso)
		{
			IwTArray<IwMTNCompositeEdge> compEdges = new IwTArray<IwMTNCompositeEdge>();
			GetCompositeEdges(compEdges);
			int cnt = compEdges.Size;
			// Each composite edge gets its curve in parallel. Edges that already have a curve are
			// left as they are.
			var comedgeLoopResult =
				Parallel.For(0, cnt, ParallelOptions,
					(int i) =>
					{
						IwMTNCompositeEdge compEdge = compEdges[i];
						if (compEdge.Curve == null)
						{
							if (singleCurveForEachEdge)
							{
								compEdge.BuildJustMyCurve(-1, createOffsetsAlso);
							}
							else
							{
								compEdge.BuildCurve(0, createOffsetsAlso);
							}
						}
						// The result is not used after this call.
						var polyEdges = new IwTArray<IwPolyEdge>();
						compEdge.GetOriginalPolyEdges(polyEdges);
					});
		}

		internal IwPolyFace DeleteorigMeshEdge(IwPolyEdge edge, IwVector3d averageNorm)
		{
			IwPolyFace CombinedFace;
			IwTArray<IwPolyEdge> rRemovedEdges  = new IwTArray<IwPolyEdge>();
			// Merges the two faces next to edge and returns the combined face through the out
			// parameter.
			OrigMesh.RemoveEdgeBetweenCoplanarFaces(edge, true, averageNorm, rRemovedEdges, out  CombinedFace);
			return CombinedFace;
		}

		internal void ExtractCurvaturesFromSurfaces()
		{
		}

		internal static bool DoEdgesInflect(IwPolyEdge firstEdge, IwPolyEdge secondEdge, IwPolyEdge thirdEdge)
		{
			IwVector3d firstNormal = firstEdge.CCWVector;
			IwVector3d secondNormal = secondEdge.CCWVector;
			IwVector3d thirdNormal = thirdEdge.CCWVector;
			IwVector3d firstCross = firstNormal * secondNormal;
			IwVector3d secondCross = secondNormal * thirdNormal;
			double angle = firstCross.Dot(secondCross);
			// The value is a dot product of cross products, not an angle. Zero or negative means
			// the turn changes sense between the two edge pairs, which counts as an inflection.
			if (angle < 1e-12)
			{
				return true;
			}

			return false;
		}
		internal void DrawMinimalPathWithRefinement(IwTArray<IwPolyEdge> polyEdges, double accuracyScale)
		{

			IwTArray<IwPolyEdge> pathArray = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> unmarkedEdges = new IwTArray<IwPolyEdge>();
			IwPolyVertex start = polyEdges.FirstElement.StartVertex;
			IwPolyVertex end = polyEdges.LastElement.EndVertex;
			if (start == end)
			{
				// A closed loop has no distinct endpoints for a shortest path, so it is split into
				// up to four runs. For example, 10 edges give stepSize 2.5 and runs of 2, 3, 2 and
				// 3 edges.
				int numParts = Math.Min(4, polyEdges.Size);
				double stepSize = ((double)polyEdges.Size) / (numParts);
				int offset = 0;
				for (int i = 0; i < numParts; i++)
				{
					int numPartEdges = (int)((i + 1) * stepSize) - offset;
					unmarkedEdges.ReSet();
					for (int j = 0; j < numPartEdges; j++)
					{
						unmarkedEdges.Add(polyEdges.FirstElement);
						polyEdges.RemoveFirst();
					}
					offset += numPartEdges;
					DrawMinimalPathWithRefinement(unmarkedEdges, accuracyScale);
				}
				return;
			}

			IwMinimalPathOnMesh.FindMinimalPathBetweenVertices(start, end, pathArray);

			double averageEdgeLength = MeasureAverageEdgeSize(polyEdges);
			// When the shortest path strays from the chain by more than accuracyScale average edge
			// lengths, the chain is halved and each half is traced on its own. A single edge is
			// never split further, which ends the recursion.
			if (MeasureDistanceToMinPath(pathArray, polyEdges) > averageEdgeLength * accuracyScale && polyEdges.Size > 1)
			{
				// recursively create sub edges until the edges follow the original mesh 
				int size1 = polyEdges.Size / 2;
				// unmarkedEdges takes the first half and polyEdges keeps the rest: after Append,
				// the tail is trimmed by SetSize while polyEdges drops the same leading edges.
				unmarkedEdges.Append(polyEdges);
				polyEdges.RemoveAt(0, size1);

				unmarkedEdges.SetSize(size1);

				DrawMinimalPathWithRefinement(unmarkedEdges, accuracyScale);
				DrawMinimalPathWithRefinement(polyEdges, accuracyScale);
			}
			else
			{
				foreach (var edge in pathArray)
				{
					ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = false;
					if (edge.Radial != null)
					{
						ExtensionMethodsMeshToNurbs.Attr(edge.Radial).IsSmooth = false;
					}
				}
				// Path endpoints become brep vertices, and DrawOnOriginalMesh uses those to decide
				// where its runs of edges stop.
				ExtensionMethodsMeshToNurbs.Attr(start).isBrepVertex = true;
				ExtensionMethodsMeshToNurbs.Attr(end).isBrepVertex = true;
			}
		}
		internal void DrawOnOriginalMesh(double accuracyScale)
		{
			IwTArray<IwMTNCompositeFace> mTNFaces = new IwTArray<IwMTNCompositeFace>();
			GetCompositeFaces(mTNFaces);
			IwTArray<IwMTNCompositeEdge> faceEdgeLoop = new IwTArray<IwMTNCompositeEdge>();
			IwTArray<IwPolyEdge> origEdgeLoop = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> unmarkedEdges = new IwTArray<IwPolyEdge>();
			foreach (var face in mTNFaces)
			{
				face.GetOrderdCompositeEdges(faceEdgeLoop, false);
				foreach (var edge in faceEdgeLoop)
				{
					edge.GetOriginalPolyEdges(origEdgeLoop);
					while (origEdgeLoop.Size > 0)
					{
						unmarkedEdges.ReSet();
						unmarkedEdges.Add(origEdgeLoop.FirstElement);
						origEdgeLoop.RemoveFirst();
						// Collects edges up to the next brep vertex, so each run passed to the
						// path tracer lies between two brep vertices.
						foreach (var tempEdge in origEdgeLoop)
						{
							if (ExtensionMethodsMeshToNurbs.Attr(tempEdge.StartVertex).isBrepVertex)
								break;

							unmarkedEdges.Add(tempEdge);
						}
						// The first edge was already removed, so only the edges added after it are
						// removed here.
						if (unmarkedEdges.Size > 1)
							origEdgeLoop.RemoveAt(0, unmarkedEdges.Size - 1);

						DrawMinimalPathWithRefinement(unmarkedEdges, accuracyScale);
					}
				}
			}
		}
		// Detects edges with different edge lengths for each face on the sides of the edes
		// This routine helps to detect edges on large faces that need to be touched for 
		// sub-division. This only works on manifold meshes.
		internal static void EdgeDetectionByFaceMaxEdgeLength(IwPolyBrep mesh, double maxLengthRatio, IwTArray<IwPolyEdge> edgesFound)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			mesh.GetPolyEdges(edges);

			mesh.NewMark();
			foreach (var edge in edges)
			{
				if (edge.IsMarked())
				{
					continue;
				}

				edge.Mark();
				if (edge.IsManifold())
				{
					// This only applies to manifold edges; others are marked and skipped without a
					// test.
					edge.Radial.Mark();
					double edgeMaxLength = edge.PolyFace.MaxEdgeLength();
					double radMaxLength = edge.Radial.PolyFace.MaxEdgeLength();
					if (edgeMaxLength > maxLengthRatio * radMaxLength ||
							radMaxLength > maxLengthRatio * edgeMaxLength)
					{
						edgesFound.Add(edge);
					}
				}
			}

		}
		// 
		// This routine finds the edges among the given edges that meet a defined
		// criteria; there are two different ways of marking edges: 
		// a) Flag that the edge is non-manifold OR
		// b) The angle between the normals of the radial faces is greater than a defined angleBetweenEdges
		//
		// The intent of this routine is to find the sharp edges in any given mesh.  It 
		// is not perfect, but it is useful - and it is the base for all MeshToNurbs 
		// conversions.
		internal static void InputEdgesDetectionByFaceAngle(
			IwTArray<IwPolyEdge> edges,
			double angleOfEdgeDeg,
			IwTArray<IwPolyEdge> edgesFound,
			// Normal behavior
			// is to output all edges with (faceAngle >= angle OR numRadials > 2)
			// This flag allows you to only output edges with (faceAngle >= Angle)
			bool CollectBiggerAngleEdgeOnly = false)
		{
			edgesFound.ReSet();
			if (edges.Size == 0)
			{
				return;
			}
			// Marks are shared across the whole brep, so a fresh mark is started before use and
			// any earlier marks do not hide edges.
			edges.FirstElement.PolyBrep.NewMark();
			var edgeRadials = new IwTArray<IwPolyEdge>();
			foreach (var edge in edges)
			{
				if (edge.IsMarked())
				{
					continue;
				}
				edge.Mark();
				if (!edge.IsManifold())
				{
					// All radials of a non-manifold edge are marked, so only the first one reached
					// is reported and the others are skipped.
					edge.GetAllRadials(edgeRadials);  // gets all edges, including edge
					if (!CollectBiggerAngleEdgeOnly)
					{
						edgesFound.Add(edge);
					}
					// Mark all the radials since we want to keep them together
					foreach (var rad in edgeRadials)
					{
						rad.Mark();
					}
					continue;
				}

				// The radial half-edge is marked so that each manifold edge is tested and reported
				// once, not twice.
				edge.Radial.Mark();
				if (edge.GetRadialAngleInDegrees() >= angleOfEdgeDeg)
				{
					edgesFound.Add(edge);
				}
			}
		}
		// Collects the vertices of the face that lie inside the triangle spanned by
		// the start vertices of the three given edges.
		internal static IwStatus FindVerticesInTriangleOnPolyFace(
		IwPolyFace polyFace,
		IwPolyEdge pV0,
		IwPolyEdge pCCWV,
		IwPolyEdge pCWV,
		IwTArray<IwPolyVertex> rInsideVertices)
		{
			rInsideVertices.ReSet();  // Returning all vertices inside the triangle

			var polyVertices = new IwTArray<IwPolyVertex>();
			polyFace.GetPolyVertices(polyVertices);

			var baseTriangle = new IwTArray<IwPolyVertex>();
			baseTriangle.Add(pV0.StartVertex);
			baseTriangle.Add(pCCWV.StartVertex);
			baseTriangle.Add(pCWV.StartVertex);
			var triPoints = new IwTArray<IwVector3d>();
			for (int i = 0; i < 3; i++)
			{
				triPoints.Add(baseTriangle[i].Point);
			}
			IwVector3d dir1 = triPoints[1] - triPoints[0];
			IwVector3d dir2 = triPoints[2] - triPoints[0];
			IwVector3d pt = triPoints[0];
			IwVector3d trinormal = dir1 * dir2;
			trinormal.Unitize();
			// Unitize leaves a near-zero length for degenerate (collinear) triangles, and for
			// these there is no plane to test against.
			if (trinormal.LengthSquared() <= 1e-12)
			{
				return IwStatus.Error;
			}
			double distOfV2 = 0;

			IwGeometryUtilities.LinePointDistance(triPoints[0], dir1, triPoints[2], out distOfV2);
			double area = dir1.Length() * distOfV2 / 2;   // area of the triangle
			double tol = polyFace.Tolerance;
			//There are multiple ways to do this, as long as:
			//the non-involved vertices should not lay within the polygon, 
			//the ordering of the vertices are correct, 
			//the vertices aren't too far off to the plane,
			//etc
			double planeTol = area * tol;
			for (int i = 0; i < polyVertices.Size; i++)
			{
				IwPolyVertex v = polyVertices[i];
				int dummy = 0;
				// The triangle's own corners are not counted as inside.
				if (baseTriangle.FindElement(v, out dummy))
				{
					continue;
				}

				double distance = 0;
				IwVector3d point = v.Point;
				IwGeometryUtilities.PlanePointDistance(pt, trinormal, point, out distance);
				if (distance > planeTol)
					continue;

				if (IwGeometryUtilities.IsPointInTriangle(triPoints[0], triPoints[1], triPoints[2], point, polyFace.Tolerance))
				{
					rInsideVertices.Add(v);
				}
			}

			return IwStatus.Success;
		}
		internal static IwStatus TriangulateSingleLoopNonPlanarPolyFace(IwPolyFace polyFace, IwTArray<IwPolyFace> rNewPolyFaces)
		{
			rNewPolyFaces.ReSet();

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			polyFace.GetPolyEdges(polyEdges);

			var costArray = new IwTArray<double>();  // cost of each edge

			for (int i = 0; i < polyEdges.Size; i++)
			{
				polyEdges[i].UserIndex1 = i;
				costArray.Add(0);
			}
			//Normal of the face determines the direction of the face
			// this could cause problems with really high radius cylinderish sections where the triangles are smallish vs the radius
			// need something that boosts the angle size
			// give 3 orthoginal weights: CW, CCW and dotProductToNormal with a user passed weight factor
			double angleScale = 10.0;
			double normalScale = 10;
			// Acts as an "impossible" cost: a corner that is not convex gets exactly this value,
			// and if the cheapest corner still reaches it the whole face is rejected with Error.
			double waterTightNess = 1.7976931348623158e+307;

			var insideVerites = new IwTArray<IwPolyVertex>();
			var adjacentFaces = new IwTArray<IwPolyFace>();
			while (true)
			{
				double minCost = 1.7976931348623158e+307;  //Find the minimized edge
				int minIndex = 0;

				polyFace.GetPolyEdges(polyEdges);
				// The loop ends when one triangle is left; each pass cuts exactly one ear off
				// polyFace.
				if (polyEdges.Size == 3)
				{
					break;
				}
				for (int i = 0; i < polyEdges.Size; i++)
				{
					IwPolyEdge pV0 = polyEdges[i];
					IwPolyEdge pCCWV = pV0.CWPolyEdge;
					IwPolyEdge pCWV = pV0.CCWPolyEdge;
					if (pCWV == null || pCCWV == null)
						continue;

					// A cost of zero means the corner has not been scored yet; a scored corner
					// keeps its cached cost until a cut touches it.
					if (costArray[pV0.UserIndex1] == 0)
					{
						var currentVertex = pV0.StartVertex;
						var v2Vertex = pCCWV.StartVertex;
						var v3Vertex = pCWV.StartVertex;
						double totalCost = 0;
						var v1v2 = v2Vertex.Point - currentVertex.Point;
						var v1v3 = v3Vertex.Point - currentVertex.Point;
						//try to discard edge pairs that are parallel and facing in the same direction - prevents junk triangles
						if (v1v3.IsParallelTo(v1v2, 10) && v1v3.AngleBetweenInDegrees(v1v2) > 170)
						{
							continue;
						}
						//try to discard edge pairs that are exactly parallel, colinear and overlapping
						var cross = v1v3 * v1v2;
						if (cross.Length() <= 1e-9)
						{
							continue;
						}
						cross.Unitize();
						//adjust the scale based on how much this triangle would flip normals of adjacent faces
						double scale = 0;
						currentVertex.GetPolyFaces(adjacentFaces);
						for (int n = 0; n < adjacentFaces.Size; n++)
						{
							var normal = adjacentFaces[n].GetNormal();
							scale += cross.AngleBetweenInDegrees(normal);
						}
						totalCost += scale * normalScale;

						var angle1 = 0.0;
						var angle2 = 0.0;
						//try to keep angles away from 0 and 180, as those angles will lead to very skewed quads
						if (!pV0.IsConvexCorner(cross, out angle1, out angle2))
						{
							totalCost = waterTightNess;
						}
						totalCost += angle1 * angleScale;
						FindVerticesInTriangleOnPolyFace(polyFace, pV0, pCWV, pCCWV, insideVerites);
						if (insideVerites.Size > 0)
						{
							// A triangle that would enclose other face vertices is heavily
							// penalised rather than forbidden, so it is chosen only when no clean
							// ear exists.
							totalCost += 100000;
						}
						costArray[pV0.UserIndex1] = totalCost;
					}
					if (costArray[pV0.UserIndex1] < minCost)
					{
						minCost = costArray[pV0.UserIndex1];
						minIndex = i;
					}
				}
				// No candidate corner scored below the rejection cost, so every remaining corner
				// is either skipped or not convex and the face cannot be cut further.
				if (minCost >= waterTightNess)
					return IwStatus.Error;

				// Cut one set
				IwPolyEdge e0 = polyEdges[minIndex];
				IwPolyEdge e1 = e0.CWPolyEdge;
				IwPolyEdge e2 = e0.CCWPolyEdge;
				IwPolyEdge newEdge = null;
				IwPolyLoop newLoop = null;
				IwPolyFace newFace = null;
				polyFace.MakeManifoldEdge(e1, e2, false, out newEdge, out newLoop, out newFace);

				if (newEdge == null || newFace == null)
				{
					return IwStatus.Error;
				}

				rNewPolyFaces.Add(newFace);

				//Clear the status in costArray.
				costArray[e2.UserIndex1] = 0;
				costArray[e1.UserIndex1] = 0;
				costArray[e0.UserIndex1] = 0;

				// New edges get fresh slots at the end of costArray so that UserIndex1 stays a
				// valid index into it; both the edge and its radial need one.
				newEdge.UserIndex1 = costArray.Size;
				costArray.Add(0);
				newEdge.Radial.UserIndex1 = costArray.Size;
				costArray.Add(0);
			}
			return IwStatus.Success;
		}
		// Forces nicer quad corners by removing too acute or too wide quad corner angles.  
		internal static void TriangulateInvalidQuads(IwPolyBrep mesh, double angleOfEdgeDeg)
		{
			IwTArray<IwPolyFace> invalidFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgesFound = new IwTArray<IwPolyEdge>();
			Dictionary<IwPolyFace, int> usedFaces = new Dictionary<IwPolyFace, int>();
			// Triangulating can leave new non-triangle faces with bad corners, so the scan repeats
			// until a pass finds no invalid face.
			do
			{
				invalidFaces.ReSet();
				edgesFound.ReSet();
				edges.ReSet();
				mesh.GetPolyEdges(edges);

				if (edges.Size == 0)
				{
					return;
				}
				int cnt = edges.Size;
				int numCPU = System.Environment.ProcessorCount;
				Parallel.ForEach(Partitioner.Create(0, cnt, Math.Max(1, cnt / numCPU)),
					(range, loopState) =>
					{
						int lower = range.Item1;
						int upper = range.Item2;

						for (int i = lower; i < upper; i++)
						{
							IwPolyEdge e = edges[i];
							IwPolyFace pFace = e.PolyFace;
							if (pFace.GetNumberOfPolyEdges() != 3)
							{
								double posAngle = e.CalculatePositiveCCWAngleDeg();
								// A corner on a non-triangle face is invalid when it is within
								// angleOfEdgeDeg of 0 or 180 degrees.
								if (posAngle >= 180 - angleOfEdgeDeg || posAngle <= angleOfEdgeDeg)
								{
									// edgesFound, usedFaces and invalidFaces are shared by the
									// parallel partitions, so all updates to them are made under
									// one lock.
									lock (edgesFound)
									{
										edgesFound.Add(e);
										if (!usedFaces.ContainsKey(pFace))
										{
											usedFaces.Add(pFace, 0);
										}
										else
										{
											usedFaces[pFace]++;
										}

										// The count is kept across passes, so a face is queued at
										// most three times. This limits reprocessing of faces that
										// stay invalid.
										if (usedFaces[pFace] < 3)
										{
											invalidFaces.Add(pFace);
										}
									}
								}
							}
						}
					});
				IwTArray<IwPolyFace> rNewPolyFaces = new IwTArray<IwPolyFace>();
				foreach (var fac in invalidFaces)
				{
					fac.TriangulateSimple(rNewPolyFaces);
				}

			}
			while (invalidFaces.Size != 0);
		}
		// This routine finds the edges on the mesh that meet a defined criteria;
		// there are two different ways of marking edges; a) Flag that the edge
		// is non-manifold or b) The angle between the normals of the radial
		// faces is greater than a defined angleBetweenEdges.
		//
		// The intent of this routine is to find the sharp edges in any given mesh.  It 
		// is not perfect, but it is useful - and it is the base for all MeshToNurbs 
		// conversions.

		internal static void EdgeDetectionByFaceAngle(
			IwPolyBrep mesh,
			double angleOfEdgeDeg,
			IwTArray<IwPolyEdge> edgesFound,
			// Normal behavior
			// is to output all edges with (faceAngle >= angle OR numRadials > 2)
			// This flag allows you to only output edges with (faceAngle >= Angle)
			bool CollectBiggerAngleEdgeOnly = false)
		{

			edgesFound.ReSet();

			IwTArray<IwPolyEdge> edges = new();

			mesh.GetPolyEdges(edges);
			InputEdgesDetectionByFaceAngle(edges, angleOfEdgeDeg, edgesFound, CollectBiggerAngleEdgeOnly);
		}
		internal static void ResetSmoothFlag(IwPolyBrep mesh)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			mesh.GetPolyEdges(edges);
			foreach (var edge in edges)
			{
				ExtensionMethodsMeshToNurbs.Attr(edge).IsSmooth = true;
			}
		}

		internal static void EdgeDetectionBySmoothingGroup(IwPolyBrep mesh, IwTArray<IwPolyEdge> edgesFound)
		{
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgeRadials = new IwTArray<IwPolyEdge>();
			mesh.GetPolyEdges(edges);

			mesh.NewMark();
			foreach (var edge in edges)
			{
				if (edge.IsMarked())
				{
					continue;
				}

				edge.Mark();
				if (!edge.IsManifold())
				{
					edge.GetAllRadials(edgeRadials);  // gets all edges, including edge
					// Mark all the radials since we want to keep them together
					foreach (var rad in edgeRadials)
					{
						rad.Mark();
					}
					continue;
				}
				edge.Radial.Mark();
				// Manifold edges are reported only when the faces on either side belong to
				// different smoothing groups; non-manifold edges are always skipped.
				if (edge.PolyFace.m_lSmoothGroup != edge.Radial.PolyFace.m_lSmoothGroup)
				{
					edgesFound.Add(edge);
				}
			}
		}

	}
	//End of class
}
