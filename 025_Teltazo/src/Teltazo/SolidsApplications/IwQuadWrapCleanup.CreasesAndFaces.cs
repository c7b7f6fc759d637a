/*
 * These static helpers refine a polygon brep that wraps a reference mesh. They mark sharp or
 * string-aligned edges as subdivision creases of strength 100 and smooth vertices near T-junctions
 * and folded faces. They delete faces around split vertex fans, around vertices of too-high
 * valence, and along folds. They also rebuild quads ringed by triangles around a new center
 * vertex. Every projection onto the mesh goes through FindNearestMeshHit, which tries a ray, then
 * a closest-point query, and otherwise returns the input point unchanged. SmoothAndCleanFaces
 * calls SmoothTVerticesInPlace with the vertices it gathered near folds.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
	public partial class IwQuadWrapCleanup
	{
		/// <summary>
		/// Works in three phases: tag crease edges, then remove some triangle edges at crease
		/// endpoints, then extend creases that end at a vertex. Non-manifold edges and edges that
		/// are already creased are never retagged. closestA and closestB are only scratch
		/// out-parameters shared by every string search.
		/// </summary>
		internal static void MarkSharpEdgesAsCreases(IwPolyBrep brep, IwMesh mesh, double angleTolerance)
		{
			double closestA = 0;
			double closestB = 0;
			IwTArray<IwPolyEdge> edges = brep.GetPolyEdges();
			HashSet<IwPolyVertex> creaseVertices = new HashSet<IwPolyVertex>();
			foreach (IwPolyEdge edge in edges)
			{
				if (!edge.IsManifold())
				{
					continue;
				}

				double existingStrength;
				if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out existingStrength))
				{
					continue;
				}
				IwVector3d midPoint = edge.Evaluate(.5);
				// The search radius is a fifth of the edge length, so an edge of length 10
				// searches within 2. The edge is tagged only if its midpoint and both endpoints
				// lie near a string; otherwise control falls through to the angle test.
				if (mesh.FindClosestString(midPoint, edge.Length() / 5.0, ref closestA, ref closestB) != null)
				{
					IwStringEdge startString = mesh.FindClosestString(edge.StartPoint, edge.Length() / 5.0, ref closestB, ref closestA);
					IwStringEdge endString = mesh.FindClosestString(edge.EndPoint, edge.Length() / 5.0, ref closestA, ref closestB);
					if (startString != null && endString != null)
					{
						EdgeSubDAttr stringCrease = new EdgeSubDAttr();
						stringCrease.Style = EdgeSubDStyle.IwPCrease;
						stringCrease.CreaseStrength = 100.0;
						// The attribute goes on both half-edges so the crease is seen from either
						// adjacent face.
						edge.AddAttribute(stringCrease);
						edge.Radial.AddAttribute(stringCrease);
						// Both endpoints are remembered so the later phases can inspect how
						// creases meet there.
						bool addedStart = creaseVertices.Add(edge.StartVertex);
						bool addedEnd = creaseVertices.Add(edge.EndVertex);
						continue;
					}
				}
				double binormalAngle = edge.CalculateBinormalAngleInDegrees();
				// An angle of 180 means a flat edge. With a tolerance of 20, only angles outside
				// 160 to 200 go on to the mesh check below.
				if (binormalAngle > 180.0 + angleTolerance || binormalAngle < 180.0 - angleTolerance)
				{
					// Points are offset a quarter of the edge length along each side's binormal.
					// Each offset end is paired with the radial side's offset start, and both
					// pairs must confirm a crease on the mesh before the edge is tagged.
					double offset = edge.Length() / 4.0;
					IwVector3d binormal = edge.ComputeBinormal();

					IwVector3d offsetEnd = edge.EndPoint + offset * binormal;
					IwVector3d offsetStart = edge.StartPoint + offset * binormal;

					IwVector3d radialBinormal = edge.Radial.ComputeBinormal();

					IwVector3d radialOffsetEnd = edge.Radial.EndPoint + offset * radialBinormal;
					IwVector3d radialOffsetStart = edge.Radial.StartPoint + offset * radialBinormal;

					bool endIsCrease = IsCreaseBetweenPoints(offsetEnd, radialOffsetStart, mesh, angleTolerance);
					bool startIsCrease = IsCreaseBetweenPoints(offsetStart, radialOffsetEnd, mesh, angleTolerance);
					if (endIsCrease && startIsCrease)
					{
						EdgeSubDAttr angleCrease = new EdgeSubDAttr();
						angleCrease.Style = EdgeSubDStyle.IwPCrease;
						angleCrease.CreaseStrength = 100.0;
						edge.AddAttribute(angleCrease);
						edge.Radial.AddAttribute(angleCrease);

						bool addedStart = creaseVertices.Add(edge.StartVertex);
						bool addedEnd = creaseVertices.Add(edge.EndVertex);
					}
				}
			}

			// Second phase: at a vertex where exactly one starting edge is creased, the crease
			// ends there. For each uncreased edge of a triangle at that vertex, the triangle's
			// next edge is tested against the mesh, and if it spans a crease it is removed to
			// merge the triangle with its neighbour.
			IwTArray<IwPolyEdge> vertexEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyVertex vertex in creaseVertices)
			{
				vertex.GetStartingPolyEdges(vertexEdges);
				int creaseCount = 0;
				foreach (IwPolyEdge vertexEdge in vertexEdges)
				{
					double strength;
					if (ExtensionMethodsForSubDModeling.IsSubDCrease(vertexEdge, out strength))
					{
						creaseCount++;
					}
				}

				if (creaseCount == 1)
				{
					foreach (IwPolyEdge vertexEdge in vertexEdges)
					{
						if (!ExtensionMethodsForSubDModeling.IsSubDCrease(vertexEdge, out _) &&
							vertexEdge.PolyFace.GetNumberOfPolyEdges() == 3)
						{
							IwPolyEdge oppositeEdge = vertexEdge.CCWPolyEdge;
							if (IsCreaseBetweenPoints(oppositeEdge.StartPoint, oppositeEdge.EndPoint, mesh, angleTolerance))
							{
								bool removed = vertexEdge.PolyBrep.RemoveEdgeBetweenCoplanarFaces(oppositeEdge, true, null);
							}
						}
					}
				}
			}

			// Third phase recounts creases because the second phase can change edges and faces. A
			// crease that still ends here is extended.
			foreach (IwPolyVertex vertex in creaseVertices)
			{
				vertex.GetStartingPolyEdges(vertexEdges);
				int creaseCount = 0;
				foreach (IwPolyEdge vertexEdge in vertexEdges)
				{
					double strength;
					if (ExtensionMethodsForSubDModeling.IsSubDCrease(vertexEdge, out strength))
					{
						creaseCount++;
					}
				}

				if (creaseCount == 1)
				{
					foreach (IwPolyEdge vertexEdge in vertexEdges)
					{
						if (!vertexEdge.IsManifold())
						{
							continue;
						}
						double strength;
						if (ExtensionMethodsForSubDModeling.IsSubDCrease(vertexEdge, out strength))
						{
							continue;
						}
						// The first uncreased manifold edge whose far end already touches a crease
						// is tagged, which joins the two creases. The break stops the vertex from
						// gaining more than one continuation this way.
						if (CountSubDCreaseEdges(vertexEdge.EndVertex) > 0)
						{
							EdgeSubDAttr continuationCrease = new EdgeSubDAttr();
							continuationCrease.Style = EdgeSubDStyle.IwPCrease;
							continuationCrease.CreaseStrength = 100.0;
							vertexEdge.AddAttribute(continuationCrease);
							vertexEdge.Radial.AddAttribute(continuationCrease);
							break;
						}
						else if (vertexEdge.PolyFace.GetNumberOfPolyEdges() == 4)
						{
							// Two CCW steps around the quad give the edge whose start vertex is
							// the corner diagonal to this vertex. If that corner touches a crease,
							// the quad is split along the diagonal and the new edge is creased.
							// This branch does not break, so several quads at one vertex can be
							// split.
							IwPolyEdge farEdge = vertexEdge.CCWPolyEdge.CCWPolyEdge;
							if (CountSubDCreaseEdges(farEdge.StartVertex) > 0)
							{
								IwPolyEdge newEdge;
								IwPolyFace newFace;
								IwPolyLoop newLoop;
								vertexEdge.PolyFace.MakeManifoldEdge(vertexEdge, farEdge, false, out newEdge, out newLoop, out newFace, false);
								if (newEdge != null)
								{
									EdgeSubDAttr diagonalCrease = new EdgeSubDAttr();
									diagonalCrease.Style = EdgeSubDStyle.IwPCrease;
									diagonalCrease.CreaseStrength = 100.0;
									newEdge.AddAttribute(diagonalCrease);
									newEdge.Radial.AddAttribute(diagonalCrease);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws, each time in a newly chosen color, the pairs of consecutive face edges whose CCW
		/// angle about the face normal is below 40 degrees.
		/// </summary>
		internal static void DrawLowAngleEdges(IwPolyBrep brep)
		{
			IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
			foreach (IwPolyFace face in brep.GetPolyFaces())
			{
				IwVector3d faceNormal = face.ComputeFaceNormal(true, true);
				face.GetPolyEdges(faceEdges);
				foreach (IwPolyEdge edge in faceEdges)
				{
					if (edge.CalculatePositiveCCWAngleDeg(faceNormal) < 40.0)
					{
						// scaffolding code to visualize when a set of edges with a very sharp angle between them is encountered
						Gfx.ChangeCurrentColor();
						edge.Draw();
						edge.CWPolyEdge.Draw();
					}
				}
			}
		}

		/// <summary>
		/// Constrains every vertex and the brep to the reference before moving anything. Without
		/// tEdges, the T-vertex edges are found over the whole brep.
		/// </summary>
		internal static void SmoothTVerticesInPlace(IwPolyBrep brep, IwMesh mesh, IwTArray<IwPolyEdge> tEdges = null)
		{
			foreach (IwPolyVertex vertex in brep.GetPolyVertices())
			{
				vertex.IsConstrainedToReference = true;
			}

			brep.IsConstrainedToReference = true;

			HashSet<IwPolyEdge> tEdgeSet = new HashSet<IwPolyEdge>();
			if (tEdges != null)
			{
				foreach (IwPolyEdge tEdge in tEdges)
				{
					bool added = tEdgeSet.Add(tEdge);
				}
			}
			else
			{
				ExtensionMethodsForSubDModeling.FindTVertices(brep, tEdgeSet);
			}

			// Gathers every vertex of every face around each T-edge's start vertex, so a whole
			// neighbourhood is smoothed rather than the T-vertex alone.
			HashSet<IwPolyVertex> verticesToSmooth = new HashSet<IwPolyVertex>();
			IwTArray<IwPolyFace> vertexFaces = IwPolyFace.CreateArray();
			IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
			foreach (IwPolyEdge tEdge in tEdgeSet)
			{
				tEdge.StartVertex.GetPolyFaces(vertexFaces);
				foreach (IwPolyFace face in vertexFaces)
				{
					face.GetPolyEdges(edges);
					foreach (IwPolyEdge edge in edges)
					{
						bool added = verticesToSmooth.Add(edge.StartVertex);
					}
				}
			}

			// A vertex is added once per crease edge it touches, so duplicates can occur. Removing
			// them from the hash set below is harmless.
			IwTArray<IwPolyVertex> creaseVertices = new IwTArray<IwPolyVertex>();
			foreach (IwPolyVertex vertex in verticesToSmooth)
			{
				vertex.GetPolyEdges(edges);
				foreach (IwPolyEdge edge in edges)
				{
					double strength;
					if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out strength))
					{
						creaseVertices.Add(vertex);
					}
				}
			}

			foreach (IwPolyVertex creaseVertex in creaseVertices)
			{
				bool removed = verticesToSmooth.Remove(creaseVertex);
			}

			// Runs 5 iterations with factor 0.5. Each returned displacement is applied to its key
			// edge's start vertex.
			foreach (KeyValuePair<IwPolyEdge, IwVector3d> displacement in ExtensionMethodsForSubDModeling.SmoothSubDVertices(brep, mesh, verticesToSmooth, 5, 0.5, false))
			{
				displacement.Key.StartVertex.Point += displacement.Value;
			}
		}

		/// <summary>
		/// Finds vertices whose face fan is split into separate sectors, keeps the largest sector
		/// at each one, and deletes the faces of the others. Deletion is batched after the scan so
		/// every walk sees unchanged topology.
		/// </summary>
		internal static void DeleteMinorFaceSectors(IwPolyBrep brep, IwMesh mesh)
		{
			IwTArray<IwPolyVertex> vertices = brep.GetPolyVertices();
			IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> groupEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> facesToDelete = IwPolyFace.CreateArray();
			foreach (IwPolyVertex vertex in vertices)
			{
				vertex.GetStartingPolyEdges(startingEdges);
				if (startingEdges.Size <= 1)
				{
					continue;
				}

				IwPolyEdge edge = startingEdges[0];

				if (edge.IsWire())
				{
					continue;
				}
				// Walks around the vertex through CWPolyEdge.Radial, counting starting edges until
				// the walk returns to the first edge or reaches a boundary.
				int connectedCount = 1;
				while (edge != null && !edge.IsWire())
				{
					edge = edge.CWPolyEdge.Radial;
					if (edge == null || edge == startingEdges[0])
					{
						break;
					}

					if (edge != null)
					{
						connectedCount++;
					}
				}

				// If the first walk closed the loop, the reverse walk is skipped. Otherwise it
				// restarts from the first edge in the other direction through Radial.CCWPolyEdge.
				edge = edge == startingEdges[0] ? null : startingEdges[0];
				while (edge != null)
				{
					if (edge.Radial == null)
					{
						break;
					}
					edge = edge.Radial.CCWPolyEdge;
					if (edge == startingEdges[0])
						break;

					if (edge != null)
					{
						connectedCount++;
					}
				}

				// A count below the number of starting edges means some edges are unreachable, so
				// the fan is split. For example, 6 starting edges with only 4 reached gives
				// sectors of 4 and 2, and the faces of the smaller sector are queued for deletion.
				if (connectedCount < startingEdges.Size)
				{
					IwTGroups<IwPolyEdge> sectors = vertex.FindConnectedFaceSectors();
					int largestSector = -1;
					int largestSize = 0;
					// find the largest sector, which is kept
					for (int sectorIndex = 0; sectorIndex < sectors.Size; sectorIndex++)
					{
						int sectorSize = sectors.GetGroupSize(sectorIndex);
						if (sectorSize > largestSize)
						{
							largestSector = sectorIndex;
							largestSize = sectorSize;
						}
					}

					for (int sectorIndex = 0; sectorIndex < sectors.Size; sectorIndex++)
					{
						if (sectorIndex == largestSector)
						{
							continue;
						}
						sectors.GetObjectsInGroup(sectorIndex, groupEdges);
						foreach (IwPolyEdge groupEdge in groupEdges)
						{
							if (groupEdge.PolyFace != null)
							{
								bool added = facesToDelete.AddUnique(groupEdge.PolyFace);
							}
						}
					}
				}
			}

			if (facesToDelete.Size > 0)
			{
				brep.DeletePolyFaces(facesToDelete, false, true, true);
				facesToDelete.ReSet();
			}
		}

		/// <summary>
		/// Two passes detect folds: pass 0 smooths around them, and pass 1 deletes whatever folded
		/// faces remain. Material IDs are reset afterwards.
		/// </summary>
		internal static void SmoothAndCleanFaces(IwPolyBrep brep, IwMesh mesh)
		{
			for (int pass = 0; pass < 2; pass++)
			{
				IwTArray<IwPolyFace> foldedFaces = IwPolyFace.CreateArray();
				foreach (IwPolyFace face in brep.GetPolyFaces())
				{
					IwVector3d faceNormal = face.GetNormal(true);
				}

				IwTArray<IwPolyEdge> uniqueEdges = new IwTArray<IwPolyEdge>();
				brep.GetUniquePolyEdges(uniqueEdges);
				foreach (IwPolyEdge edge in uniqueEdges)
				{
                    if (!edge.IsManifold())
                    {
                        continue;
                    }
                    double strength;
					if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out strength))
					{
						continue;
					}

					IwPolyFace face = edge.PolyFace;
					IwPolyFace radialFace = edge.Radial.PolyFace;

					IwVector3d faceNormal = face.GetNormal();

					IwVector3d radialNormal = radialFace.GetNormal();

					// A normal difference above 155 degrees across an uncreased manifold edge
					// counts as a fold. Only the face on this edge's side is recorded.
					if (faceNormal.AngleBetweenInDegrees(radialNormal) > 155.0)
					{
						bool added = foldedFaces.AddUnique(face);
					}
				}

				if (pass == 0)
				{
					IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();
					HashSet<IwPolyVertex> nearbyVertices = new HashSet<IwPolyVertex>();
					IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();
					// Collects each folded face's vertices plus the far ends of their starting
					// edges, a one-ring around the fold.
					foreach (IwPolyFace foldedFace in foldedFaces)
					{
						foldedFace.GetPolyEdges(faceEdges);
						foreach (IwPolyEdge faceEdge in faceEdges)
						{
							bool addedStart = nearbyVertices.Add(faceEdge.StartVertex);

							faceEdge.StartVertex.GetStartingPolyEdges(startingEdges);
							foreach (IwPolyEdge startingEdge in startingEdges)
							{
								bool addedEnd = nearbyVertices.Add(startingEdge.EndVertex);
							}
						}
					}

					IwTArray<IwPolyVertex> verticesToSmooth = new IwTArray<IwPolyVertex>(nearbyVertices);
					// Smooths with 3 iterations and a factor of 0.5, then applies the T-vertex
					// smoothing to the same set.
					brep.SmoothVertices(verticesToSmooth, null, 3, .5);

					SmoothTVerticesInPlace(brep, mesh, verticesToSmooth);
				}
				else if (foldedFaces.Size > 0)
				{
					brep.DeletePolyFaces(foldedFaces, false, true, true);
					foldedFaces.ReSet();
				}
			}

			foreach (IwPolyFace face in brep.GetPolyFaces())
			{
				face.MaterialID = 0;
			}
		}

		/// <summary>
		/// Every face touching a vertex of valence above maxValence is queued once, and all are
		/// deleted together.
		/// </summary>
		internal static void DeleteHighValenceFaces(IwPolyBrep brep, IwMesh mesh, int maxValence)
		{
			IwTArray<IwPolyFace> facesToDelete = IwPolyFace.CreateArray();
			IwTArray<IwPolyVertex> vertices = brep.GetPolyVertices();

			IwTArray<IwPolyFace> vertexFaces = new IwTArray<IwPolyFace>();
			foreach (IwPolyVertex vertex in vertices)
			{
				if (vertex.ComputeValence() <= maxValence)
				{
					continue;
				}

				vertex.GetPolyFaces(vertexFaces);

				foreach (IwPolyFace face in vertexFaces)
				{
					bool added = facesToDelete.AddUnique(face);
				}
			}

			if (facesToDelete.Size > 0)
			{
				brep.DeletePolyFaces(facesToDelete, false, true, true);
				facesToDelete.ReSet();
			}
		}

		/// <summary>
		/// Finds quads whose four neighbours are all triangles. A boundary edge disqualifies a quad
		/// outright.
		/// </summary>
		internal static void CollapseQuadFaces(IwPolyBrep brep, IwMesh mesh)
		{
			IwTArray<IwPolyEdge> faceEdges = IwPolyEdge.CreateArray();

			IwTArray<IwPolyFace> faces = brep.GetPolyFaces();
			IwTArray<IwPolyFace> quadsSurroundedByTriangles = IwPolyFace.CreateArray();
			IwTArray<IwPolyFace> quadsMostlySurroundedByTriangles = IwPolyFace.CreateArray();
			foreach (IwPolyFace face in faces)
			{
				face.GetPolyEdges(faceEdges);
				if (faceEdges.Size != 4)
				{
					continue;
				}

				int triangleCount = 0;
				bool allTriangles = true;
				foreach (IwPolyEdge faceEdge in faceEdges)
                {
                    var radial = faceEdge.Radial;
                    if (radial == null)
                    {
						allTriangles = false;
						triangleCount = 0;
						break;
					}
					if (radial.PolyFace.GetNumberOfPolyEdges() != 3)
					{
						allTriangles = false;
					}
					else
					{
						triangleCount++;
					}
				}

				if (allTriangles)
				{
					quadsSurroundedByTriangles.Add(face);
				}
				else if (triangleCount > 2)
				{
					quadsMostlySurroundedByTriangles.Add(face);
				}
			}

			foreach (IwPolyFace quad in quadsSurroundedByTriangles)
			{
				quad.GetPolyEdges(faceEdges);
				// The center is the average of the four corners. It is projected onto the mesh
				// along the quad normal, no farther than the longest edge.
				IwVector3d center = IwVector3d.Zero;
				double maxLength = 0;
				foreach (IwPolyEdge edge in faceEdges)
				{
					center += edge.StartPoint;
					maxLength = Math.Max(maxLength, edge.Length());
				}

				center /= (double)faceEdges.Size;

				IwVector3d quadNormal = quad.GetNormal(true);

				IwVector3d centerOnMesh = FindNearestMeshHit(center, quadNormal, mesh, maxLength);
				// Inserts the center vertex and a first spoke to the first edge. Each further
				// spoke is built from the previous spoke's radial, so faceEdges must stay in loop
				// order.
				quad.MakeSingleVertexLoop(centerOnMesh, quad.Tolerance, out var centerVertex, out IwPolyEdge loopEdge, out var _);
				quad.MakeEdgeToSingleVertexLoop(faceEdges[0], centerVertex, out IwPolyEdge firstSpoke);
				faceEdges[1].PolyFace.MakeManifoldEdge(faceEdges[1], firstSpoke, false, out IwPolyEdge secondSpoke, out var _, out var _, false);
				faceEdges[2].PolyFace.MakeManifoldEdge(faceEdges[2], secondSpoke.Radial, false, out IwPolyEdge thirdSpoke, out var _, out var _, false);
				faceEdges[3].PolyFace.MakeManifoldEdge(faceEdges[3], thirdSpoke.Radial, false, out IwPolyEdge fourthSpoke, out var _, out var _, false);

				// Removing the original edges joins each spoke triangle with the triangle across
				// it.
				brep.RemoveEdges(faceEdges);
			}
		}

		/// <summary>
		/// Projects along the start vertex's averaged normal. The limit is the longer of this edge
		/// and its CW neighbour.
		/// </summary>
		internal static IwVector3d ProjectToMeshAlongVertexNormal(IwVector3d point, IwPolyEdge edge, IwMesh mesh)
		{
			IwVector3d direction = edge.StartVertex.ComputeAverageNormal(true);
			double maxDistance = Math.Max(edge.Length(), edge.CWPolyEdge.Length());

			return FindNearestMeshHit(point, direction, mesh, maxDistance);
		}

		internal static IwVector3d ProjectToMeshAlongFaceNormal(IwVector3d point, IwPolyEdge edge, IwMesh mesh)
		{
			// On a manifold edge the two face normals are summed and unitized, giving their
			// bisecting direction.
			IwVector3d direction = edge.PolyFace.GetNormal(true);
			if (edge.IsManifold())
			{
				direction += edge.Radial.PolyFace.GetNormal(true);
				direction.Unitize();
			}

			double maxDistance = edge.Length();

			return FindNearestMeshHit(point, direction, mesh, maxDistance);
		}

		internal static IwVector3d FindNearestMeshHit(IwVector3d point, IwVector3d direction, IwMesh mesh, double maxDistance)
		{
			bool found = false;
			IwVector3d hitPoint = default(IwVector3d);
			// The ray gets an effectively unlimited range, so the distance limit is enforced
			// afterwards.
			mesh.RayFireUpDownOnMesh(point, direction, mesh.Tolerance, 1.7976931348623158E+307, ref found, ref hitPoint);

			// A hit farther than maxDistance is rejected. For example, with a limit of 2, a ray
			// hit at 3 falls back to the closest point, which is used if it lies within 2.
			if (point.DistanceBetween(hitPoint) > maxDistance)
			{
				found = false;
			}

			if (!found)
			{
				mesh.ClosestPoint(point, mesh.Tolerance, ref found, ref hitPoint);
				if (point.DistanceBetween(hitPoint) > maxDistance)
				{
					found = false;
				}

				if (!found)
				{
					// With neither query within range, the input point is returned unchanged.
					return point;
				}
			}

			return hitPoint;
		}
	}
}
