/*
 * Prepares a polygon brep for quad tessellation. PreparePolyBrepForInitialQuads removes zero-area
 * loops and near-zero-length edges, records the extremes of the boundary edge lengths, and
 * registers boundary vertices with their corner angles. It then adds interior edges in two passes:
 * first joining inner loops to the rest of the face, then linking each unconnected vertex to a
 * nearby one. Afterwards it removes some of those edges again, depending on the edge counts of the
 * two faces beside them, and appends any new faces to the caller's array. The rest of the file
 * holds a static boundary preparation step that shares a static mesh flag, plus helpers for edge
 * length, edge segmentation, sizing dispatch and base-length lookup.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp;
using System.Linq;
namespace Teltazo.SolidsSharp.BrepOperations
{
	/// <summary>
	/// Quadrilateral tessellator
	/// </summary>
	public partial class IwQuadTessellator : IwQuadTessellatorCommon
	{
		/// <summary>
		/// Expects tessFaces to be non-empty, because the brep comes from its first face. All faces
		/// of the brep are recorded before TreatUnitLoops and FixFacesForProblemBoundaries run. Any
		/// face found afterwards that is not in that record was made by those calls, and its
		/// vertices are checked later as possible orphans.
		/// </summary>
		private void PreparePolyBrepForInitialQuads(IwTArray<IwPolyFace> tessFaces)
		{
			PolyBrep = tessFaces[0].PolyBrep;
			CurrentPaveLevel = 0;

			var faces = new IwTArray<IwPolyFace>();
			var tessFaceSet = new HashSet<IwPolyFace>();
			PolyBrep.GetPolyFaces(faces);

			for (int i = 0; i < faces.Size; i++)
			{
				tessFaceSet.Add(faces[i]);
			}

			TreatUnitLoops(PolyBrep);

			bool currentPolyBrepModified = FixFacesForProblemBoundaries(tessFaces);

			var facesToCheckForCloning = new IwTArray<IwPolyFace>();
			PolyBrep.GetPolyFaces(faces);

			for (int i = 0; i < faces.Size; i++)
			{
				var face = faces[i];
				if (!tessFaceSet.Contains(face))
				{
					facesToCheckForCloning.Add(face);
				}
			}

			var polyLoops = new IwTArray<IwPolyLoop>();
			foreach (var face in tessFaces)
			{
				face.GetPolyLoops(polyLoops);
				foreach (var loop in polyLoops)
				{
					IwOrientationType orient;
					double area;
					// With no PlaneNormal, orientation is computed against UnitZ. Only the area is
					// used here: every loop whose area IwMath.IsZero accepts is deleted together
					// with its wires and standalone vertices.
					var normal = PlaneNormal ?? IwVector3d.UnitZ;
					loop.ComputeLoopOrientation(normal, out orient, out area);
					if (IwMath.IsZero(area))
					{
						PolyBrep.DeletePolyLoop(loop, leaveWireEdges: false, deleteWiresOnLaminas: true,
							deleteStandaloneVertices: true);
					}
				}
			}

			var vertexSet = new HashSet<IwPolyVertex>();
			var edgeSet = new HashSet<IwPolyEdge>();

			// Max starts at 0 and Min at Double.MaxValue, so the first edge of at least 1e-12 sets
			// both. If every edge is shorter than that, Min stays at Double.MaxValue.
			MaxBoundaryEdgeLength = 0.0;
			MinBoundaryEdgeLength = Double.MaxValue;
			var edges = new IwTArray<IwPolyEdge>();

			foreach (var tessFace in tessFaces)
			{
				tessFace.GetPolyEdges(edges);
				bool wasChanged = false;
				var numTotalEdgesInFace = 0;

				foreach (var edge in edges)
				{
					edgeSet.Add(edge);
					double lengthIn3D = 0.0;
					numTotalEdgesInFace++;

					// An edge whose auxiliary data is another edge takes that edge's length.
					// Otherwise the length is the sum of two halves through the surface image of
					// the uv midpoint, which follows curvature better than a chord. Without a
					// Surface the three points are collinear, so the result is just the straight
					// length.
					var reference = edge.m_pAuxData as IwPolyEdge;
					if (reference != null)
					{
						lengthIn3D = reference.Length();
					}
					else
					{
						IwVector3d startPoint3D = edge.StartPoint, start = startPoint3D;
						IwVector3d endPoint3D = edge.EndPoint, end = endPoint3D;
						var center = (start + end) / 2.0;
						IwVector3d center3D = center;

						if (Surface != null)
						{
							Surface.EvaluatePoint(new IwVector2d(start), out startPoint3D);
							Surface.EvaluatePoint(new IwVector2d(end), out endPoint3D);
							Surface.EvaluatePoint(new IwVector2d(center), out center3D);
						}

						lengthIn3D = startPoint3D.DistanceBetween(center3D) + center3D.DistanceBetween(endPoint3D);
					}

					// A near-zero closed edge, whose start vertex equals its end vertex, is
					// unlinked by hand from its loop, its vertex and its radial ring, then
					// recycled. Any other such edge is squeezed onto its start vertex. Such edges
					// can still raise MaxBoundaryEdgeLength, but they never lower
					// MinBoundaryEdgeLength.
					if (lengthIn3D < 1e-12)
					{
						if (edge.StartVertex == edge.EndVertex)
						{
							wasChanged = true;
							edge.PolyLoop.Remove(edge);
							edge.StartVertex.RemovePolyEdge(edge);

							edge.m_pLastRadialE.m_pNextRadialE = edge.m_pNextRadialE;
							edge.m_pNextRadialE.m_pLastRadialE = edge.m_pLastRadialE;
							edge.m_pLastRadialE = null;
							edge.m_pNextRadialE = null;
							IwPolyEdge.Recycle(edge);
						}
						else
						{
							wasChanged = true;
							PolyBrep.SqueezeEdge(edge, edge.StartVertex, false, false);
						}
					}

					if (lengthIn3D > MaxBoundaryEdgeLength)
					{
						MaxBoundaryEdgeLength = lengthIn3D;
					}

					if (lengthIn3D >= 1e-12 && lengthIn3D < MinBoundaryEdgeLength)
					{
						MinBoundaryEdgeLength = lengthIn3D;
					}
				}

				// Retrieve a new lists of edges, just in case some edges were removed in the previous loop
				if (wasChanged)
				{
					tessFace.GetPolyEdges(edges);
				}

				foreach (IwPolyEdge bedge in edges)
				{
					// Every boundary start vertex is registered at level 0 with its corner angle
					// converted to radians. vertexSet remembers these so the orphan pass below
					// does not register them a second time.
					AddVertex(bedge.StartVertex, 0, IwMath.DegreesToRadians(bedge.CalculatePositiveCCWAngleDeg()));
					if (!vertexSet.Contains(bedge.StartVertex))
					{
						vertexSet.Add(bedge.StartVertex);
					}
				}
			}

			// Check for some orphan vertices
			if (facesToCheckForCloning.Size > 0)
			{
				var orphans = new IwTArray<IwPolyVertex>();
				for (int i = 0; i < facesToCheckForCloning.Size; i++)
				{
					facesToCheckForCloning[i].GetPolyVertices(orphans);
					var count = orphans.Size;
					for (int j = 0; j < count; j++)
					{
						var vert = orphans[j];
						if (!vertexSet.Contains(vert))
						{
							AddVertex(vert);
						}
					}
				}
			}

			// Interior edges longer than 1.2 times the face's longest edge are rejected. For
			// example, a longest edge of 10 allows new edges of up to 12.
			double interiorEdgeFactor = 1.2;

			var newFaces = new IwTArray<IwPolyFace>();
			var produced = new IwTArray<IwPolyEdge>();
			var closestVertex = new IwTArray<IwPolyLoop>();

			// Add internal edges to faces
			foreach (var face in tessFaces)
			{
				IwTArray<IwPolyVertex> verts = face.GetPolyVertices();
				IwExtent3d extent = new IwExtent3d();
				extent.Init();

				foreach (IwPolyVertex v in verts)
				{
					extent.AddPoint3d(GetPoint(v));
				}

				// The tree holds each face vertex as a point extent, so the second pass can query
				// neighbours within a box.
				var octreeCB = new IwTree<IwPolyVertex>(extent);
				var nearbyVertices = new IwTArray<IwPolyVertex>();
				IwExtent3d e = default;
				var connectedVertices = new HashSet<IwPolyVertex>();

				double maxEdgeLength = 0;

				// This limit uses Get3DLengthOf2DPolyEdge, the straight 3D chord, not the
				// midpoint-based length used for the boundary statistics.
				var faceEdges = face.GetPolyEdges();
				foreach (var e2 in faceEdges)
				{
					double lengthIn3D = Get3DLengthOf2DPolyEdge(e2);
					if (lengthIn3D > maxEdgeLength)
					{
						maxEdgeLength = lengthIn3D;
					}
				}

				foreach (IwPolyVertex polyVertex in verts)
				{
					var p = GetPoint(polyVertex);
					e = new IwExtent3d();

					e.Init();
					e.AddPoint3d(p);
					octreeCB.AddToSpatialTree(e, polyVertex);
				}

				// While the face has more than one loop, the untried loop with the fewest edges is
				// picked, starting from index 1, so the loop at index 0 is never chosen.
				// loopsTried caps each loop at one attempt, and the loop ends once every candidate
				// has been tried. The loops are fetched again after each new edge because adding
				// it changes them.
				face.GetPolyLoops(closestVertex);
				var loopsTried = new HashSet<IwPolyLoop>();
				while (closestVertex.Size > 1)
				{
					IwPolyLoop polyLoop = null;
					int smallestCount = 99999999;

					for (int k = 1; k < closestVertex.Size; k++)
					{
						if (loopsTried.Contains(closestVertex[k]))
						{
							continue;
						}

						if (closestVertex[k].ListCount < smallestCount)
						{
							polyLoop = closestVertex[k];
							smallestCount = polyLoop.ListCount;
						}
					}

					if (polyLoop == null)
					{
						break;
					}

					loopsTried.Add(polyLoop);

					IwPolyEdge startEdge;
					IwPolyEdge endEdge;
					// The start vertices of the two returned edges are the end points of the
					// candidate bridge. Its length is measured through the surface midpoint, and
					// it must pass the length, topology, 2D intersection and face-between tests.
					face.FindClosestPointToLoop(polyLoop, null, out startEdge, out endEdge);

					var start = GetPoint(startEdge.StartVertex);
					var end = GetPoint(endEdge.StartVertex);

					var center = (startEdge.StartVertex.Point + endEdge.StartVertex.Point) / 2.0;

					IwVector3d center3D = center;
					if (Surface != null)
					{
						Surface.EvaluatePoint(new IwVector2d(center), out center3D);
					}

					var length = start.DistanceBetween(center3D) +
						end.DistanceBetween(center3D);

					if (length > maxEdgeLength * interiorEdgeFactor)
					{
						continue;
					}

					if (!PolyBrep.CanMakeEdgeBetweenVertices(startEdge.StartVertex, endEdge.StartVertex, out var newEdge1,
						out var newEdge2))
					{
						continue;
					}

					if (!PolyBrep.CanMakeEdgeWithout2DIntersections(startEdge, endEdge))
					{
						continue;
					}

					if (!FaceIsBetweenVertices(startEdge.StartVertex.Point, endEdge.StartVertex.Point))
					{
						continue;
					}

					// If inserting the edge splits off a second face, that face is collected so it
					// can be added to tessFaces at the end.
					startEdge.PolyFace.MakeManifoldEdge(startEdge, endEdge, true, out var _e, out var _poly, out var _face2, false);
					produced.Add(_e);

					connectedVertices.Add(_e.EndVertex);
					connectedVertices.Add(_e.StartVertex);

					if (_face2 != null)
					{
						newFaces.Add(_face2);
					}

					face.GetPolyLoops(closestVertex);
				}

				// Second pass: each face vertex not touched by an edge made in this face gets at
				// most one new edge. The target is the best candidate inside a box of
				// Maximum3DEdgeLength around the vertex.
				for (var i = 0; i < verts.Size; ++i)
				{
					var point = verts[i];

					if (connectedVertices.Contains(point))
					{
						continue;
					}

					var pt = GetPoint(point);
					e = new IwExtent3d();

					e.Init();
					e.AddPoint3d(pt);
					e.ExpandAbsolute(Maximum3DEdgeLength);

					octreeCB.GetObjectsInBox(e, nearbyVertices);

					IwPolyEdge bestStart = null;
					IwPolyEdge bestEnd = null;

					// A candidate replaces the current best when its length is at most bestDist,
					// so on equal lengths the later candidate wins.
					double bestDist = 1.7976931348623158e+307;

					foreach (var bv in nearbyVertices)
					{
						if (bv == point)
						{
							continue;
						}
						var pt2 = GetPoint(bv);

						var center = (point.Point + bv.Point) / 2.0;
						IwVector3d center3D;
						Surface.EvaluatePoint(new IwVector2d(center), out center3D);

						var length = pt2.DistanceBetween(center3D) + pt.DistanceBetween(center3D);

						if (length > maxEdgeLength * interiorEdgeFactor)
						{
							continue;
						}

						if (!(length <= bestDist))
						{
							continue;
						}

						var center0 = (pt2 + pt) / 2.0;

						var capD = center0.DistanceBetween(center3D);

						var sideD = pt2.DistanceBetween(pt);

						if (!PolyBrep.CanMakeEdgeBetweenVertices(point, bv, out var possibleEdgeStart, out var possibleEdgeEnd))
						{
							continue;
						}

						if (!PolyBrep.CanMakeEdgeWithout2DIntersections(possibleEdgeStart, possibleEdgeEnd))
						{
							continue;
						}

						// The face normal crossed with each edge's CCW vector gives an in-face
						// perpendicular; a zero-length perpendicular discards the candidate. The
						// direction between the two edge midpoints must lie in the sector from ccw
						// through perp to -ccw at both ends, reversed at the far end, so the new
						// edge runs into the face interior.
						var normal = new IwVector3d();
						possibleEdgeStart.PolyFace.GetNormal(false, false, out normal);

						IwVector3d ccwOne = possibleEdgeStart.CCWVector;
						IwVector3d ccwTwo = possibleEdgeEnd.CCWVector;

						IwVector3d perpOne = normal * ccwOne;
						IwVector3d perpTwo = normal * ccwTwo;

						if (perpOne.Length() <= 1e-12)
						{
							continue;
						}

						perpOne.Unitize();

						if (perpTwo.Length() <= 1e-12)
						{
							continue;
						}

						perpTwo.Unitize();

						possibleEdgeStart.EvaluatePoint(0.5, out var point3D);

						possibleEdgeEnd.EvaluatePoint(0.5, out var pointThree);

						var newEdgeTest = pointThree - point3D;

						bool isInside = newEdgeTest.IsInsideSector(ccwOne, perpOne, -ccwOne);

						if (isInside)
						{
							isInside = (-newEdgeTest).IsInsideSector(ccwTwo, perpTwo, -ccwTwo);
						}

						if (!isInside)
						{
							continue;
						}

						IwVector3d newEdge = pt2 - pt;

						if (newEdge.LengthSquared() < 1e-24)
						{
							continue;
						}

						bool onSameLoop = true;

						if (possibleEdgeStart.PolyLoop != possibleEdgeEnd.PolyLoop)
						{
							onSameLoop = false;
						}

						// For edges collected as boundary edges, and only when both ends lie on
						// the same loop, the candidate is rejected if it comes within 50 degrees
						// of an adjacent boundary direction at either vertex. This keeps thin
						// slivers out.
						if (edgeSet.Contains(possibleEdgeStart))
						{
							IwVector3d cv = possibleEdgeStart.CCWVector;

							if (newEdge.AngleBetweenInDegrees(cv) < 50.0 && onSameLoop)
							{
								continue;
							}
						}

						if (edgeSet.Contains(possibleEdgeEnd))
						{
							IwVector3d cv2 = -possibleEdgeEnd.CCWVector;

							if (newEdge.AngleBetweenInDegrees(cv2) < 50.0 && onSameLoop)
							{
								continue;
							}
						}

						if (edgeSet.Contains(possibleEdgeStart.CWPolyEdge))
						{
							IwVector3d cv3 = -possibleEdgeStart.CWPolyEdge.CCWVector;

							if (newEdge.AngleBetweenInDegrees(cv3) < 50.0 && onSameLoop)
							{
								continue;
							}
						}

						if (edgeSet.Contains(possibleEdgeEnd.CWPolyEdge))
						{
							IwVector3d cv4 = possibleEdgeEnd.CWPolyEdge.CCWVector;

							if (newEdge.AngleBetweenInDegrees(cv4) < 50.0 && onSameLoop)
							{
								continue;
							}
						}

						if (!FaceIsBetweenVertices(point.Point, bv.Point))
						{
							continue;
						}

						bestDist = length;
						bestStart = possibleEdgeStart;
						bestEnd = possibleEdgeEnd;
					}

					if (bestStart == null)
					{
						continue;
					}

					bestStart.PolyFace.MakeManifoldEdge(bestStart, bestEnd, true, out var e2, out var _, out var newFace, false);
					produced.Add(e2);

					connectedVertices.Add(e2.EndVertex);
					connectedVertices.Add(e2.StartVertex);

					if (newFace != null)
					{
						newFaces.Add(newFace);
					}
				}
			}

			// A produced edge is removed when both of its faces are triangles, or when a triangle
			// faces a polygon with more than four edges. For example, 3|3 and 3|5 lose the edge,
			// while 3|4 and 4|4 keep it.
			foreach (var edge in produced)
			{
				var face1 = edge.PolyFace;
				var face2 = edge.Radial.PolyFace;

				var sz1 = face1.GetNumberOfPolyEdges();
				var sz2 = face2.GetNumberOfPolyEdges();
				if (sz1 == 3 && sz2 == 3)
				{
					var result = PolyBrep.RemoveEdgeBetweenCoplanarFaces(edge, false, null);
				}
				else if (sz1 == 3 && sz2 > 4)
				{
					var result = PolyBrep.RemoveEdgeBetweenCoplanarFaces(edge, false, null);
				}
				else if (sz2 == 3 && sz1 > 4)
				{
					var result = PolyBrep.RemoveEdgeBetweenCoplanarFaces(edge, false, null);
				}
			}

			// Removing edges above can dispose collected faces, so only faces still alive are
			// appended to the caller's tessFaces.
			foreach (var face in newFaces)
			{
				if (!face.IsDisposed)
				{
					tessFaces.Add(face);
				}
			}
		}

		/// <summary>
		/// Wraps a static field, so the flag is shared by all instances. Once PrepareLoopBoundaries
		/// sets it to true, nothing here resets it.
		/// </summary>
		private static bool TessellationMesh
		{
			get { return s_bTessellationMesh; }
			set { s_bTessellationMesh = value; }
		}

		/// <summary>
		/// Prepare loops to be treated for the tessellation
		/// </summary>
		/// <param name="polyBrep">Input <see cref="IwPolyBrep"/></param>
		/// <param name="maxEdgeLength">Maximum edge length</param>
		/// <param name="tessellator">IwTess object to query for z values</param>
		/// <returns></returns>
		public static new IwStatus PrepareLoopBoundaries(IwPolyBrep polyBrep, double maxEdgeLength = 0, IwTess tessellator = null)
		{
			// With a tessellator, the naturally trimmed faces are re-tessellated in repeated
			// passes. A pass repeats while the last qualifying TessellateFace call in it returned
			// true. Then each face with TessAux data on its first outer edge and a uv edge has
			// that uv face checked for intersections and nesting, and any non-success status
			// returns Error. Without a tessellator nothing is done and the method returns Success.
			if (polyBrep == null)
			{
				throw new ArgumentNullException("polyBrep");
			}

			if (tessellator != null)
			{
				TessellationMesh = true;
			}

			var faces = new IwTArray<IwPolyFace>();
			var tryAgain = false;

			if (TessellationMesh && tessellator != null)
			{
				polyBrep.GetPolyFaces(faces);

				do
				{
					foreach (var polyFace in faces)
					{
						if ((polyFace.OuterLoop.FirstPolyEdge.AuxillaryEdgeData as TessAux)?.edgeuse.Face.IsNaturallyTrimmed() == true)
						{
							tryAgain = TessellateFace(polyFace, maxEdgeLength, tessellator);
						}
					}
				} while (tryAgain);
			}

			if (TessellationMesh && tessellator != null)
			{
				foreach (var polyFace in faces)
				{
					var faceAux = polyFace.OuterLoop.FirstPolyEdge.AuxillaryEdgeData as TessAux;

					if (faceAux == null)
					{
						// The check loop stops at the first face whose first outer edge carries no
						// TessAux, skipping every face after it.
						break;
					}

					if (faceAux.uvPolyEdge != null)
					{
						IwPolyFace face = faceAux.uvPolyEdge.PolyFace;
						var selfIntersect = false;

						if (tessellator.CheckPolygonIntersections(face, selfIntersect) != IwStatus.Success)
						{
							return IwStatus.Error;
						}

						var vertexInside = false;

						if (tessellator.CheckPolygonNesting(face, vertexInside) != IwStatus.Success)
						{
							return IwStatus.Error;
						}

						if (selfIntersect | vertexInside)
						{
							tryAgain = true;
						}
					}
				}

				IwAssert.IsTrue(TreatUnitLoops(polyBrep));
			}

			return IwStatus.Success;
		}

		/// <summary>
		/// Get the lenth of a 2 dimensional PolyEdge (uses 3D points)
		/// </summary>
		/// <param name="e">PolyEdge to get the length of</param>
		/// <returns>The actual 3 dimensional length of the PolyEdge</returns>
		public double Get3DLengthOf2DPolyEdge(IwPolyEdge e)
		{
			// Without a Surface this is the plain edge length. With one, it is the chord between
			// the evaluated end points; for example, uv ends that map to 3D points 3 apart give 3.
			var length = e.Length();

			if (Surface != null)
			{
				IwVector3d startPoint;
				IwVector3d endPoint;
				Surface.EvaluatePoint(new IwVector2d(e.StartPoint), out startPoint);
				Surface.EvaluatePoint(new IwVector2d(e.EndPoint), out endPoint);
				length = (endPoint - startPoint).Length();
			}

			return length;
		}

		/// <summary>
		/// Segment an edge based on the desired spacing along the surface
		/// </summary>
		/// <param name="face">The face you wish to segment edges in.</param>
		/// <param name="size">The desired size or maximum length of an edge.</param>
		public void SegmentEdges(IwPolyFace face, double size)
		{
			// size only decides which edges are split, while the number of cuts comes from
			// QuadSize. For a length of 10 and a QuadSize of 3, floor(10/3 + 1) - 1 gives 3 cuts
			// spaced 10/4 = 2.5 apart, so the first cut falls at parameter 0.25. An edge longer
			// than size but shorter than QuadSize gets 0 cuts.
			IwPolyBrep brep = face.PolyBrep;
			var edges = new IwTArray<IwPolyEdge>();
			face.GetPolyEdges(edges);

			foreach (IwPolyEdge edge in edges)
			{
				var edgeLength = edge.Length();

				if (edgeLength > size)
				{
					var newEdgeCount = ((int)System.Math.Floor(edgeLength / QuadSize + 1.0)) - 1;

					var distanceBetweenCuts = edgeLength / (newEdgeCount + 1);

					IwPolyEdge splitEdge = edge;

					for (int j = 0; j < newEdgeCount; j++)
					{
						splitEdge.EvaluatePoint(distanceBetweenCuts / splitEdge.Length(), out var midPoint);
						face.MakeVertexSplitPolyEdge(splitEdge, midPoint, out var newEdge, out _);
						splitEdge = newEdge;
					}
				}
			}
		}

		/// <summary>
		/// Chooses the target edge length by QuadSizingFunction. An unknown value fails an
		/// assertion and returns 0.
		/// </summary>
		public override double ComputeDesiredLength(IwPolyVertex vertex, double? optInteriorAngle = null)
		{
			switch (QuadSizingFunction)
			{
				case QuadSizes.BoundaryBased:
					return IwSizingFunctions.QuadBoundarySizing(this, vertex);
				case QuadSizes.Constant:
					return QuadSize;
				case QuadSizes.CurvatureBased:
					return IwSizingFunctions.CurvatureSizing(this, vertex);
				default:
					IwAssert.Fails("Incorrect QuadSize used.");
					return 0;
			}
		}

		/// <summary>
		/// The edge itself is looked up first, then its radial partner. baseLength is 0 whenever
		/// the method returns false.
		/// </summary>
		public bool DoesEdgeHaveBaseLength(IwPolyEdge edge, out double baseLength)
		{
			baseLength = 0;

			if (boundaryEdgeLengthMap.ContainsKey(edge))
			{
				baseLength = boundaryEdgeLengthMap[edge];
				return true;
			}

			var radial = edge.Radial;

			if (radial != null)
			{
				if (boundaryEdgeLengthMap.ContainsKey(radial))
				{
					baseLength = boundaryEdgeLengthMap[radial];
					return true;
				}
			}

			return false;
		}
	}
}
