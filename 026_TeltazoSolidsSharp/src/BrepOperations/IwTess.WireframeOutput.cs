/*
 * Turns the cached UV tessellation of one face into output, either as 3D wireframe edges passed to
 * a polygon output callback or as new polygons added to a shared working poly brep.
 * OutputFaceWireframe gives each UV vertex a 3D point and records that point's index in the
 * vertex's UserIndex1. It then emits index pairs for the edges that the callback's output type
 * asks for, using the two normal helpers to test planarity and silhouettes. OutputToPolyBrep also
 * reads UserIndex1, using it to map UV vertices to new vertices, and rebuilds each UV face loop by
 * loop. PaveFace and my_get_fan work directly on UV poly faces.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwTess : IwAObject
	{
		/// <summary>
		/// Computes a unit normal for a triangle or quad face from its first edge and the end of
		/// the next CCW edge, reading positions from cr3DPoints through each vertex's UserIndex1.
		/// For a quad, only those three corners are used. It returns Error for any other edge
		/// count, for a side that is too short, or for collinear corners.
		/// </summary>
		public static IwStatus my_compute_polygon_normal(IwPolyFace pPolyFace, IwTArray<IwVector3d> cr3DPoints, out IwVector3d rPolygonNormal)
		{
			rPolygonNormal = default(IwVector3d);
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(16);
			pPolyFace.GetPolyEdges(polyEdges);
			if (polyEdges.Size < 3 || polyEdges.Size > 4)
			{
				return IwStatus.Error;
			}
			IwPolyVertex startVertex = polyEdges[0].StartVertex;
			IwPolyVertex endVertex = polyEdges[0].EndVertex;
			IwPolyVertex thirdVertex = polyEdges[0].CCWPolyEdge.EndVertex;
			IwVector3d point1 = cr3DPoints[startVertex.UserIndex1];
			IwVector3d point2 = cr3DPoints[endVertex.UserIndex1];
			IwVector3d point3 = cr3DPoints[thirdVertex.UserIndex1];
			IwVector3d firstSide = point2 - point1;
			// The length threshold grows with coordinate size. For example, if all three points
			// have MaxDimension 1000, tolerance is 1e-12 * 3001, about 3.0e-9.
			double tolerance = 1E-12 * (1.0 + point1.MaxDimension + point2.MaxDimension + point3.MaxDimension);
			double toleranceSquared = tolerance * tolerance;
			if (firstSide.LengthSquared() < toleranceSquared)
			{
				return IwStatus.Error;
			}
			IwVector3d secondSide = point3 - point2;
			if (secondSide.LengthSquared() < toleranceSquared)
			{
				return IwStatus.Error;
			}
			// A near-zero product of the two sides means the corners are collinear. This check
			// uses a fixed 1e-24 threshold rather than the scaled one.
			IwVector3d normal = firstSide * secondSide;
			if (normal.LengthSquared() < 1E-24)
			{
				return IwStatus.Error;
			}
			normal.Unitize();
			rPolygonNormal = normal;
			return IwStatus.Success;
		}

		/// <summary>
		/// Fallback for when a face's own normal fails. It steps to the next CCW edge, skipping one
		/// lamina edge, and takes the normal of the face across that edge's radial. It gives Error
		/// when both candidate edges are lamina.
		/// </summary>
		public static IwStatus my_get_opposite_side_poly_normal(IwPolyEdge pPolyEdge, IwPolyFace pPolyFace, IwTArray<IwVector3d> cr3DPoints, out IwVector3d rPolygonNormal)
		{
			rPolygonNormal = default(IwVector3d);
			IwPolyEdge nextEdge = pPolyEdge.CCWPolyEdge;
			if (nextEdge.IsLamina())
			{
				nextEdge = nextEdge.CCWPolyEdge;
			}
			if (nextEdge.IsLamina())
			{
				return IwStatus.Error;
			}
			return my_compute_polygon_normal(nextEdge.Radial.PolyFace, cr3DPoints, out rPolygonNormal);
		}

		public void OutputFaceWireframe(IwFace pFace, IwPolygonOutputCallback rPolygonOutput)
		{
			IwSurface surface = pFace.Surface;
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(1024);
			IwTArray<int> edgeIndices = new IwTArray<int>(1024);
			// If the face has no cache entry, nothing is emitted and the callback is never called.
			IwTessSrfCache tessCache = this.m_faceCaches[pFace];
			if (tessCache == null)
			{
				return;
			}
			IwPolyBrep pUVPolyBrep = tessCache.m_pUVPolyBrep;
			IwAssert.NotNull(pUVPolyBrep);
			// Rectangular grid case: u values come from m_pRectUVList and v values from
			// m_pRectUVList2. Points are stored row by row, so grid point (i, j) sits at i*n2 + j.
			// For example, in a 3x4 grid, point (1, 2) is index 6, its next-row neighbour is 10
			// and its next-column neighbour is 7.
			if (tessCache.m_pRectUVList != null)
			{
				// The grid path supports only AllPolygonEdges.
				if (rPolygonOutput.GetOutputType() != IwPolygonOutputType.AllPolygonEdges)
				{
					IwAssert.Fails();
					return;
				}
				IwVector2d uVPoint = default(IwVector2d);
				for (int i = 0; i < tessCache.m_pRectUVList.Size; i++)
				{
					uVPoint.x = tessCache.m_pRectUVList[i];
					for (int j = 0; j < tessCache.m_pRectUVList2.Size; j++)
					{
						uVPoint.y = tessCache.m_pRectUVList2[j];
						IwVector3d gridPoint;
						pFace.Surface.EvaluatePoint(uVPoint, out gridPoint);
						points.Add(gridPoint);
						int index = i * tessCache.m_pRectUVList2.Size + j;
						int nextRowIndex = index + tessCache.m_pRectUVList2.Size;
						int nextColumnIndex = index + 1;
						// Edges are added only toward neighbours that exist, so the last row and
						// last column get no outgoing edge in that direction.
						if (i != tessCache.m_pRectUVList.Size - 1)
						{
							edgeIndices.Add(index);
							edgeIndices.Add(nextRowIndex);
						}
						if (j != tessCache.m_pRectUVList2.Size - 1)
						{
							edgeIndices.Add(index);
							edgeIndices.Add(nextColumnIndex);
						}
						// Corner cutting also adds each cell's diagonal, from (i, j) to (i+1,
						// j+1).
						if (this.TessellationAlgorithm == IwTessAlgorithmType.CornerCutting)
						{
							if (i != tessCache.m_pRectUVList.Size - 1)
							{
								if (j != tessCache.m_pRectUVList2.Size - 1)
								{
									edgeIndices.Add(index);
									edgeIndices.Add(nextRowIndex + 1);
								}
							}
						}
					}
				}
				rPolygonOutput.OutputFaceWireframe(pFace, edgeIndices, points);
				return;
			}
			IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>(256);
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(16);
			HashSet<IwPolyFace> visitedFaces = new HashSet<IwPolyFace>();
			HashSet<IwPolyVertex> visitedVertices = new HashSet<IwPolyVertex>();
			HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();
			pUVPolyBrep.GetPolyFaces(polyFaces);
			// Pass 0 places only vertices whose edge maps to a brep edgeuse, taking the 3D point
			// from the brep poly edge linked through m_pAuxData. Pass 1 evaluates the surface for
			// the remaining vertices. As a result, boundary vertices get the lower point indices.
			for (int pass = 0; pass < 2; pass++)
			{
				for (int faceIndex = 0; faceIndex < polyFaces.Size; faceIndex++)
				{
					polyFaces[faceIndex].GetPolyEdges(polyEdges);
					if (polyEdges.Size >= 3)
					{
						for (int edgeIndex = 0; edgeIndex < polyEdges.Size; edgeIndex++)
						{
							IwPolyEdge polyEdge = polyEdges[edgeIndex];
							IwPolyVertex startVertex = polyEdge.StartVertex;
							IwVector3d point = default(IwVector3d);
							IwVector2d uvPoint = default(IwVector2d);
							if (!visitedVertices.Contains(startVertex))
							{
								IwVector3d startPoint = polyEdge.StartPoint;
								uvPoint.x = startPoint.x;
								uvPoint.y = startPoint.y;
								IwEdgeuse edgeuseOfUVPolyEdge = GetEdgeuseOfUVPolyEdge(polyEdge);
								if (edgeuseOfUVPolyEdge != null)
								{
									// Any such vertex should already have been placed in pass 0,
									// so reaching it in pass 1 is flagged.
									if (pass == 1)
									{
										IwAssert.Fails();
									}
									IwPolyEdge brepPolyEdge = polyEdge.m_pAuxData as IwPolyEdge;
									point = brepPolyEdge.StartVertex.Point;
								}
								else
								{
									if (pass == 0)
									{
										// Interior vertices are deferred to pass 1.
										continue;
									}
									surface.EvaluatePoint(uvPoint, out point);
								}
								startVertex.UserIndex1 = points.Size;
								visitedVertices.Add(startVertex);
								points.Add(point);
							}
						}
					}
				}
			}
			// Other output types are flagged, and the method returns without calling the callback.
			if (rPolygonOutput.GetOutputType() != IwPolygonOutputType.AllPolygonEdges && rPolygonOutput.GetOutputType() != IwPolygonOutputType.BoundaryEdges && rPolygonOutput.GetOutputType() != IwPolygonOutputType.BoundaryAndSilhouetteEdges && rPolygonOutput.GetOutputType() != IwPolygonOutputType.AllNonPlanarEdges)
			{
				IwAssert.Fails();
				return;
			}
			// Each shared edge is emitted at most once, because its radial twin is marked visited
			// together with it. Lamina edges have no twin and fall through to output for every
			// output type.
			for (int faceIndex = 0; faceIndex < polyFaces.Size; faceIndex++)
			{
				IwPolyFace polyFace = polyFaces[faceIndex];
				if (!visitedFaces.Contains(polyFace))
				{
					visitedFaces.Add(polyFace);
					polyFace.GetPolyEdges(polyEdges);
					for (int edgeIndex = 0; edgeIndex < polyEdges.Size; edgeIndex++)
					{
						IwPolyEdge polyEdge = polyEdges[edgeIndex];
						if (visitedEdges.Contains(polyEdge))
						{
							continue;
						}
						visitedEdges.Add(polyEdge);
						if (!polyEdge.IsLamina())
						{
							visitedEdges.Add(polyEdge.Radial);
							if (rPolygonOutput.GetOutputType() == IwPolygonOutputType.BoundaryAndSilhouetteEdges || rPolygonOutput.GetOutputType() == IwPolygonOutputType.AllNonPlanarEdges)
							{
								// Each side uses its face's own normal and falls back to the
								// neighbouring face. If both fail on either side, the edge is
								// skipped.
								IwVector3d pPolygonNormal = default(IwVector3d);
								IwVector3d pPolygonNormal2 = default(IwVector3d);
								if (my_compute_polygon_normal(polyFace, points, out pPolygonNormal) != IwStatus.Success && my_get_opposite_side_poly_normal(polyEdge, polyFace, points, out pPolygonNormal) != IwStatus.Success)
								{
									continue;
								}
								IwPolyFace radialFace = polyEdge.Radial.PolyFace;
								if (my_compute_polygon_normal(radialFace, points, out pPolygonNormal2) != IwStatus.Success && my_get_opposite_side_poly_normal(polyEdge.Radial, radialFace, points, out pPolygonNormal2) != IwStatus.Success)
								{
									continue;
								}
								if (rPolygonOutput.GetOutputType() == IwPolygonOutputType.AllNonPlanarEdges)
								{
									// The two normals are unit length, so a squared difference
									// below 1e-12 means the faces are coplanar, and the edge is
									// dropped.
									if ((pPolygonNormal - pPolygonNormal2).LengthSquared() < 1E-12)
									{
										continue;
									}
								}
								else
								{
									// A silhouette edge is kept only when the two normals face
									// opposite ways along the view direction. For example, dot
									// products of 0.5 and 0.3 give 0.15 and the edge is skipped,
									// while 0.5 and -0.3 give -0.15 and the edge is kept.
									IwVector3d viewDirection = rPolygonOutput.GetViewDirection(points[polyEdge.StartVertex.UserIndex1]);
									if (viewDirection.Dot(pPolygonNormal) * viewDirection.Dot(pPolygonNormal2) > -1E-12)
									{
										continue;
									}
								}
							}
							// BoundaryEdges keeps only lamina edges.
							if (rPolygonOutput.GetOutputType() == IwPolygonOutputType.BoundaryEdges)
							{
								continue;
							}
						}
						// Point indices come from the UserIndex1 values assigned during the two
						// passes.
						IwPolyVertex startVertex2 = polyEdge.StartVertex;
						edgeIndices.Add(startVertex2.UserIndex1);
						IwPolyVertex endVertex = polyEdge.EndVertex;
						edgeIndices.Add(endVertex.UserIndex1);
					}
				}
			}
			rPolygonOutput.OutputFaceWireframe(pFace, edgeIndices, points);
		}

		/// <summary>
		/// The first loop rotates from pPEdge through radial and CCW edges to find where the fan
		/// starts. It stops at a non-manifold edge or a marked face, or after a full turn back to
		/// pPEdge. The second loop gathers that edge, its CCW edge, and then successive CW edges,
		/// crossing radials while the next face is an unmarked triangle. rFanEdges is reset first.
		/// </summary>
		public void my_get_fan(HashSet<IwPolyFace> markedFaces, IwPolyEdge pPEdge, IwTArray<IwPolyEdge> rFanEdges)
		{
			rFanEdges.ReSet();
			IwPolyEdge fanEdge = pPEdge;
			do
			{
				if (!fanEdge.IsManifold())
				{
					break;
				}
				IwPolyEdge radial = fanEdge.Radial;
				IwAssert.NotNull(radial);
				IwPolyFace polyFace = radial.PolyFace;
				if (markedFaces.Contains(polyFace))
				{
					break;
				}
				fanEdge = radial.CCWPolyEdge;
			}
			while (fanEdge != pPEdge);
			rFanEdges.Add(fanEdge);
			rFanEdges.Add(fanEdge.CCWPolyEdge);
			do
			{
				IwPolyEdge cWPolyEdge = fanEdge.CWPolyEdge;
				rFanEdges.Add(cWPolyEdge);
				if (!cWPolyEdge.IsManifold())
				{
					break;
				}
				IwPolyEdge radial2 = cWPolyEdge.Radial;
				IwAssert.NotNull(radial2);
				IwPolyFace polyFace2 = radial2.PolyFace;
				if (markedFaces.Contains(polyFace2))
				{
					break;
				}
				if (!polyFace2.IsTriangle())
				{
					break;
				}
				fanEdge = radial2;
			}
			while (fanEdge != rFanEdges[0]);
		}

		/// <summary>
		/// Works only when the poly face's brep holds at most one face. It paves that face with
		/// quads sized by curvature, using the surface tessellation's maximum 3D edge length and
		/// angle tolerance, and turns any exception into Error.
		/// </summary>
		public IwStatus PaveFace(IwFace pFace, IwPolyFace polyFace)
		{
			IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
			polyFace.PolyBrep.GetPolyFaces(polyFaces);
			if (polyFaces.Size > 1)
			{
				return IwStatus.Error;
			}
			polyFaces.ReSet();
			polyFaces.Add(polyFace);
			IwQuadTessellator quadTessellator = new IwQuadTessellator(this.m_rSurfaceTess.m_dMaxEdgeLength3D, this.m_rSurfaceTess.m_dAngleToleranceDegrees);
			try
			{
				quadTessellator.PaveUVFacesWithQuads(polyFaces, QuadSizes.CurvatureBased, pFace.Surface);
			}
			catch
			{
				return IwStatus.Error;
			}
			return IwStatus.Success;
		}

		/// <summary>
		/// Copies the face's cached UV faces into m_pWorkPolyBrep as 3D polygons. Vertices come
		/// from GetOrCreateVertex, and the face's UserIndex1 is stored on each new poly face.
		/// </summary>
		public void OutputToPolyBrep(IwFace pFace, IwPolygonOutputCallback rPolygonOutput, IwTArray<IwVector3d> cr3DPoints, IwTArray<IwVector2d> crUVPoints, IwTArray<IwVector3d> cr3DNormals, IwTArray<IwVertex> crBrepVertices)
		{
			// Locked because the shared dictionary m_objectMap and poly brep m_pWorkPolyBrep are reset or extended per
			// call.
			lock (this)
			{
				// The map is reused across calls and emptied here instead of being replaced.
				if (this.m_objectMap == null)
				{
					this.m_objectMap = new Dictionary<IwAObject, IwAObject>();
				}
				else
				{
					this.m_objectMap.Clear();
				}
				double pFaceTolerance = pFace.Brep.Tolerance;
				// The work brep is created once, with the tolerance of the first face's brep, and
				// then accumulates faces across calls.
				if (this.m_pWorkPolyBrep == null)
				{
					this.m_pWorkPolyBrep = new IwPolyBrep(pFaceTolerance);
				}
				IwFaceuse upwardFaceuse = pFace.UpwardFaceuse;
				bool reversed = false;
				// When the upward faceuse's shell does not bound the brep's infinite region, the
				// loops are rebuilt with edge order reversed and each edge's vertices swapped, so
				// the output winds the opposite way.
				if (upwardFaceuse.Shell.Region != pFace.Brep.InfiniteRegion)
				{
					reversed = true;
				}
				IwTessSrfCache tessCache = this.m_faceCaches[pFace];
				if (tessCache == null)
				{
					return;
				}
				IwPolyBrep pUVPolyBrep = tessCache.m_pUVPolyBrep;
				IwAssert.NotNull(pUVPolyBrep);
				IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>(256);
				IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>(256);
				IwTArray<IwPolyFace> uvPolyFaces = new IwTArray<IwPolyFace>(256);
				pUVPolyBrep.GetPolyFaces(uvPolyFaces);
				IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>(16);
				IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>(256);
				IwTArray<IwPolyVertex> newVertices = new IwTArray<IwPolyVertex>(256);
				IwTArray<IwPolyVertAuxData> vertexAuxData = new IwTArray<IwPolyVertAuxData>(256);
				pUVPolyBrep.GetPolyVertices(polyVertices);
				// Both arrays are indexed by UserIndex1, so every UV vertex's UserIndex1 must be
				// below crBrepVertices.Size.
				newVertices.SetSize(crBrepVertices.Size);
				vertexAuxData.SetSize(crBrepVertices.Size);
				for (int i = 0; i < polyVertices.Size; i++)
				{
					IwPolyVertex pPolyVertex = polyVertices[i];
					IwPolyVertex newVertex;
					IwPolyVertAuxData auxData;
					this.GetOrCreateVertex(pPolyVertex, cr3DPoints, crUVPoints, cr3DNormals, crBrepVertices, true, out newVertex, out auxData);
					newVertex.IsVisible = true;
					newVertices[pPolyVertex.UserIndex1] = newVertex;
					vertexAuxData[pPolyVertex.UserIndex1] = auxData;
				}
				for (int j = 0; j < uvPolyFaces.Size; j++)
				{
					IwPolyFace uvPolyFace = uvPolyFaces[j];
					IwPolyFace newPolyFace = new IwPolyFace(pFaceTolerance, this.m_pWorkPolyBrep, null, null);
					newPolyFace.m_pFace = pFace;
					newPolyFace.UserLong1 = pFace.UserIndex1;
					uvPolyFace.GetPolyLoops(polyLoops);
					int edgeCount = 0;
					for (int k = 0; k < polyLoops.Size; k++)
					{
						IwVector3d pFaceNormal = default(IwVector3d);
						IwPolyVertex lastVertex = null;
						newPolyFace.StartEdgeLoop(out IwPolyLoop pPolyLoop);
						// The first loop is the outer boundary. Every later loop is marked with
						// opposite orientation.
						if (k > 0)
						{
							pPolyLoop.m_eOrientation = IwOrientationType.OppositeOrientation;
						}
						else
						{
							pPolyLoop.m_eOrientation = IwOrientationType.SameOrientation;
						}
						polyLoops[k].GetPolyEdges(polyEdges);
						if (reversed)
						{
							polyEdges.ReverseArray(0, polyEdges.Size);
						}
						for (int loopEdgeCount = polyEdges.Size, edgeIndex = 0; edgeIndex < loopEdgeCount; edgeIndex++)
						{
							IwPolyEdge polyEdge = polyEdges[edgeIndex];
							IwPolyVertex startVertex = polyEdge.StartVertex;
							IwPolyVertex endVertex = polyEdge.EndVertex;
							if (reversed)
							{
								IwPolyVertex swapVertex = startVertex;
								startVertex = endVertex;
								endVertex = swapVertex;
							}
							if (startVertex == endVertex)
							{
								IwAssert.Message("Degenerate");
							}
							IwPolyVertex newStartVertex = newVertices[startVertex.UserIndex1];
							IwPolyVertex newEndVertex = newVertices[endVertex.UserIndex1];
							// An edge is dropped when both ends map to the same new vertex, or
							// when it is shorter than tolerance/100. For example, a tolerance of
							// 0.01 drops edges under 0.0001. edgeCount counts only the kept edges,
							// summed over all loops.
							if (newStartVertex != newEndVertex)
							{
								IwVector3d point = newStartVertex.Point;
								IwVector3d point2 = newEndVertex.Point;
								if (!(point.DistanceBetween(point2) < pFaceTolerance / 100.0))
								{
									pPolyLoop.AddEdge(pFaceTolerance, point, point2, newStartVertex, newEndVertex, this.m_pWorkPolyBrep, out IwPolyEdge pPolyEdge, ref pFaceNormal, lastVertex, out lastVertex);
									pPolyEdge.SetAuxData(vertexAuxData[startVertex.UserIndex1]);
									pPolyEdge.IsVisible = true;
									edgeCount++;
								}
							}
						}
						pPolyLoop.FinishEdgeLoop(null, pFaceNormal);
					}
					// Faces left with fewer than three kept edges are deleted only after every
					// face has been built.
					if (edgeCount < 3)
					{
						facesToDelete.Add(newPolyFace);
					}
				}
				if (facesToDelete.Size > 0)
				{
					for (int deleteIndex = 0; deleteIndex < facesToDelete.Size; deleteIndex++)
					{
						this.m_pWorkPolyBrep.DeletePolyFace(facesToDelete[deleteIndex], false, true, true);
					}
					// Deleting faces can leave vertices with no edges, and those vertices are
					// removed here.
					this.m_pWorkPolyBrep.GetPolyVertices(polyVertices);
					for (int vertexIndex = 0; vertexIndex < polyVertices.Size; vertexIndex++)
					{
						IwPolyVertex polyVertex = polyVertices[vertexIndex];
						if (polyVertex.EdgeList == null)
						{
							this.m_pWorkPolyBrep.DeleteStandalonePolyVertex(polyVertex);
						}
					}
				}
			}
		}
	}
}
