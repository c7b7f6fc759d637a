using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
	public abstract partial class IwPolyModelingOperation : IwUndoableOperation
	{
		public IwModelerErrorCodes BridgeNonSynchronizedEdges(IwPolyBrep polyBrep, IwTArray<IwPolyEdge> edgeList1, IwTArray<IwPolyEdge> edgeList2, int edgeList1Rotation, int edgeList2Rotation, ref int numSegments, double weight1, double weight2, IwTArray<IwPolyFace> newFaces, ref IwVector3d normal1, ref IwVector3d normal2)
		{
			// Ensure any newly made faces are only those made by the bridge operation.
			newFaces.ReSet();

			// Determine properties about the two given closed edge chains.
			bool edgeList1IsClosed, edgeList1IsRadial;
			GetEdgeListInfo(edgeList1, out edgeList1IsClosed, out edgeList1IsRadial);
			bool edgeList2IsClosed, edgeList2IsRadial;
			GetEdgeListInfo(edgeList2, out edgeList2IsClosed, out edgeList2IsRadial);

			// Determine the average of the two closed or open edge chains, averaging the midpoints of each edge in each
			// array.
			IwVector3d avgPoint1 = new IwVector3d(0, 0, 0);
			IwVector3d avgPoint2 = new IwVector3d(0, 0, 0);

			foreach (IwPolyEdge edge in edgeList1)
			{
				avgPoint1 += edge.Evaluate(0.5);
			}
			// Divides by the edge count, so an empty list gives a non-finite average.
			avgPoint1 /= edgeList1.Size;

			foreach (IwPolyEdge edge in edgeList2)
			{
				avgPoint2 += edge.Evaluate(0.5);
			}
			avgPoint2 /= edgeList2.Size;

			// Optionally rotate the first and second edge chains based on which are closed or radial.
			IwVector3d unitX = new(), unitY = new(), unitZ = new();
			// Canonical rotation only applies to closed chains; open chains keep the caller's
			// order and the rotation indices are ignored for them.
			if (edgeList1IsClosed || edgeList2IsClosed)
			{
				// Align edgelists in a canonical orientation.
				// Compute an orthobasis from the vector between the midpoints of the edge lists.
				IwVector3d unitVec = avgPoint2 - avgPoint1;
				// Both chains are aligned against the same basis so that their start edges
				// correspond before the user offset is applied.
				unitVec.MakeUnitOrthoVectors(
					null, out unitX, out unitY, out unitZ
				);

				// Rotate them to find the index that yields the smallest offset.
				if (edgeList1IsClosed)
				{
					// Rotate the first edge list to the minimum offset.
					RotateClosedEdgeArrayToMinimum(
						edgeList1, edgeList1IsRadial, unitY, unitZ
					);

					// Identify numeric rotation offset.
					RotateClosedEdgeArrayByIndex(edgeList1, edgeList1Rotation);
				}

				if (edgeList2IsClosed)
				{
					// Rotate the second edge list to the minimum offset.
					RotateClosedEdgeArrayToMinimum(
						edgeList2, edgeList2IsRadial, unitY, unitZ
					);

					// Identify numeric rotation offset.
					RotateClosedEdgeArrayByIndex(edgeList2, edgeList2Rotation);
				}
			}

			// Determine the normal of each edge list by averaging the  binormal of each edge
			// and taking the final average.
			IwVector3d edgeList1Normal = new IwVector3d();
			IwVector3d edgeList2Normal = new IwVector3d();
			for (int i = 0; i < edgeList1.Size; i++)
			{
				// The first chain's binormals are negated while the second's are not, so both
				// normals face the gap from opposite sides.
				IwVector3d unitNormal = -edgeList1[i].ComputeBinormal();
				edgeList1Normal += unitNormal;
			}

			// Unitize the normal, but only if it is non-zero.
			edgeList1Normal.UnitizeIfNonZero();

			// Do the same for the second edge list.
			for (int i = 0; i < edgeList2.Size; i++)
			{
				IwVector3d unitNormal = edgeList2[i].ComputeBinormal();
				edgeList2Normal += unitNormal;
			}

			// Unitize the normal, but only if it is non-zero.
			edgeList2Normal.UnitizeIfNonZero();

			// Optionally transfer the average normals to the output normal variables
			// if the given normals are very close to zero.
			if (normal1.Length() < 1e-12)
			{
				normal1 = edgeList1Normal;
				normal2 = edgeList2Normal;
			}
			else
			{
				// Determine if the normal1 is pointing in the same direction as
				// the edge lists.
				IwVector3d vecToList2 = avgPoint2 - avgPoint1;
				// Only normal1 is tested against the direction from chain 1 to chain 2, and
				// normal2 is flipped with it to keep the pair consistent.
				if (normal1.Dot(vecToList2) < 0)
				{
					normal1 = -normal1;
					normal2 = -normal2;
				}
			}

			return BridgeSynchronizedEdges(
				polyBrep, edgeList1, edgeList1IsRadial, edgeList2, edgeList2IsRadial,
				(!edgeList1IsClosed && !edgeList2IsClosed), ref numSegments, weight1,
				weight2, normal1, normal2, newFaces
			);
		}

		public IwModelerErrorCodes AddAttributeToFaces(IwTArray<IwPolyFace> faces, IwAttribute attribute)
		{
			foreach (IwPolyFace face in faces)
			{
				// An existing attribute with the same id is removed first so a face never carries
				// two attributes with one id.
				IwAttribute foundAttribute = face.FindAttribute(attribute.AttributeId);
				if (foundAttribute != null)
				{
					face.RemoveAttribute(foundAttribute);
					// Recorded regardless of UndoDisabled, unlike the add record below.
					RemoveFaceAttributesUndoGet().Add(
						new KeyValuePair<int, IwAttribute>(face.UniqueId, foundAttribute)
					);
				}

				face.AddAttribute(attribute);
				if (!UndoDisabled)
				{
					AddFaceAttributesUndoGet().Add(
						new KeyValuePair<int, int>(face.UniqueId, attribute.AttributeId)
					);
				}
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes SetMatieralOnFaces(IwTArray<IwPolyFace> faces, int materialID)
		{
			foreach (IwPolyFace face in faces)
			{
				if (!UndoDisabled)
				{
					// The old material is recorded before overwriting so undo can restore each
					// face's previous value.
					SetFaceMaterialUndoGet().Add(
						new KeyValuePair<int, int>(face.UniqueId, face.MaterialID)
					);
				}

				face.MaterialID = materialID;
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes RemoveAttributeFromEdges(IwTArray<IwPolyEdge> edges, int attributeId)
		{
			foreach (IwPolyEdge edge in edges)
			{
				IwAttribute attribute = edge.FindAttribute(attributeId);
				if (attribute != null)
				{
					edge.RemoveAttribute(attribute);
					// Removal is expected to clear every attribute with this id; a second match
					// means duplicates were present.
					if (edge.FindAttribute(attributeId) != null)
					{
						IwAssert.Fails();
					}

					if (!UndoDisabled)
					{
						RemoveEdgeAttributesUndoGet().Add(
							new KeyValuePair<int, IwAttribute>(
								edge.UniqueId, attribute
							)
						);
					}
				}
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes RemoveAttributeFromEdgesAndTheirVertices(IwTArray<IwPolyEdge> edges, int attributeId)
		{
			IwTArray<IwPolyVertex> vertices = new();
			foreach (IwPolyEdge edge in edges)
			{
				IwAttribute attribute = edge.FindAttribute(attributeId);
				if (attribute != null)
				{
					edge.RemoveAttribute(attribute);
					if (!UndoDisabled)
					{
						RemoveEdgeAttributesUndoGet().Add(
							new KeyValuePair<int, IwAttribute>(
								edge.UniqueId, attribute
							)
						);
					}
				}

				// Vertices are gathered for every edge, even ones lacking the attribute, so shared
				// vertices are cleaned once each.
				vertices.AddUnique(edge.StartVertex);
				vertices.AddUnique(edge.EndVertex);
			}

			// Remove the attribute from the verticies too.
			RemoveAttributeFromVertices(vertices, attributeId);

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes RemoveAttributeFromVertices(IwTArray<IwPolyVertex> verts, int attributeId)
		{
			foreach (IwPolyVertex vert in verts)
			{
				// Just to make sure, create a infinite loop limiting counter.
				for (int i = 0; i < 20; i++)
				{
					IwAttribute attribute = vert.FindAttribute(attributeId);
					if (attribute == null)
					{
						break;
					}

					vert.RemoveAttribute(attribute);
					if (!UndoDisabled)
					{
						RemoveVertexAttributesUndoGet().Add(
							new KeyValuePair<int, IwAttribute>(
								vert.UniqueId, attribute
							)
						);
					}
				}
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes AddAttributeToEdges(IwTArray<IwPolyEdge> edges, IwAttribute attribute, bool forceOverride = false)
		{
			foreach (IwPolyEdge edge in edges)
			{
				IwAttribute foundAttribute = edge.FindAttribute(attribute.AttributeId);
				if (foundAttribute != null)
				{
					// In the case of BrepConstraint attributes, if the found attribute on the edge points
					// to a CurveEdge id, then the new constraint attribute must define a constraint to a
					// surface to the same point or a curve edge before overriding. This is done to avoid the scenario
					// where a simple operation (like the General Sweep preview) is adding constraints.
					// In this mode, the constraints are preserved even if the new constraint is really a
					// constraint to its own nose. Preserving this allows for the preview to use a reasonable
					// position to visualize the preview.
					BrepConstraintAttribute bca1 = foundAttribute as BrepConstraintAttribute;
					if (bca1 != null)
					{
						BrepConstraintAttribute bca2 = attribute as BrepConstraintAttribute;
						if (bca2 != null && !forceOverride)
						{
							// Keeps an existing curve-edge constraint when the new one would only
							// tie the edge to a surface; forceOverride bypasses this and the old
							// attribute is replaced.
							if (bca1.CurveEdgeID != 0
								&& bca2.CurveEdgeID == 0
								&& bca2.SurfaceFaceID != 0)
							{
								// Skips this edge entirely, so neither the add nor its undo record
								// happens.
								continue;
							}
						}
					}

					edge.RemoveAttribute(foundAttribute);
					// Unlike the add below, this removal is recorded even when undo is disabled.
					RemoveEdgeAttributesUndoGet().Add(
						new KeyValuePair<int, IwAttribute>(
							edge.UniqueId, foundAttribute
						)
					);
				}

				edge.AddAttribute(attribute);
				if (!UndoDisabled)
				{
					AddEdgeAttributesUndoGet().Add(
						new KeyValuePair<int, int>(
							edge.UniqueId, attribute.AttributeId
						)
					);
				}
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes AddAttributeToVertices(IwTArray<IwPolyVertex> vertices, IwAttribute attribute, bool forceOverride = false)
		{
			foreach (IwPolyVertex vertex in vertices)
			{
				IwAttribute foundAttribute = vertex.FindAttribute(attribute.AttributeId);
				if (foundAttribute != null)
				{
					// In the case of BrepConstraint attributes, if the found attribute on the vertex points
					// to a point vertex, then the new constraint attribute must define a constraint to a point
					// vertex, a curve edge or a surface to the same point or a curve edge before overriding.
					// This is done to avoid the scenario where a simple operation (like the General Sweep preview)
					// is adding constraints. In this mode, the constraints are preserved even if the new constraint
					// points a higher constraint kind (from point to edge or surface,  or edge to surface).
					// Preserving this allows for the preview to use a reasonable position to visualize the preview.
					BrepConstraintAttribute bca1 = foundAttribute as BrepConstraintAttribute;
					if (bca1 != null && !forceOverride)
					{
						BrepConstraintAttribute bca2 = attribute as BrepConstraintAttribute;
						if (bca2 != null)
						{
							// Keeps the existing constraint when the new one is a lower kind: a
							// point constraint yields only to another point, a curve-edge
							// constraint not to a bare surface.
							if ((bca1.PointVertexID != 0 && bca2.PointVertexID == 0)
								|| (bca1.CurveEdgeID != 0
									&& bca2.PointVertexID == 0
									&& bca2.CurveEdgeID == 0
									&& bca2.SurfaceFaceID != 0)
							)
							{
								continue;
							}
						}
					}

					vertex.RemoveAttribute(foundAttribute);
					RemoveVertexAttributesUndoGet().Add(
						new KeyValuePair<int, IwAttribute>(
							vertex.UniqueId, foundAttribute
						)
					);
				}

				vertex.AddAttribute(attribute);
				if (!UndoDisabled)
				{
					AddVertexAttributesUndoGet().Add(
						new KeyValuePair<int, int>(
							vertex.UniqueId, attribute.AttributeId
						)
					);
				}
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes MoveVertices(Dictionary<IwPolyEdge, IwVector3d> vertexMovements, IwTArray<IwPolyFace>? optFacesToMove = null, bool constrainedMove = false)
		{
			IwTArray<IwPolyFace> polyFaces = new();
			HashSet<IwPolyVertex> movedVertexSet = new();
			var vertexMovementsToApply = vertexMovements;

			// Adjust the movements based on any vertex constraints.
			if (constrainedMove)
			{
				var vertexMovementsAdjusted = new Dictionary<IwPolyEdge, IwVector3d>();
				// From here on only the adjusted map is applied; the caller's map is read but
				// never changed.
				vertexMovementsToApply = vertexMovementsAdjusted;
				IwTArray<IwPolyEdge> startingPolyEdges = new();
				foreach (var vertexMovementPair in vertexMovements)
				{
					IwPolyVertex vertex = vertexMovementPair.Key.StartVertex;
					IwVector3d projectedPoint = vertexMovementPair.Value + vertex.Point;
					IwVector3d projectedPointOut = projectedPoint;
					// Starts at one tenth of double.MaxValue and doubles as "no edge accepted
					// yet"; the check after the loop relies on the same literal, so change both
					// together.
					double dMinPrm = 1.7976931348623158e+307;
					vertex.GetStartingPolyEdges(startingPolyEdges);
					foreach (var startingPolyEdge in startingPolyEdges)
					{
						double dPrm, dDistance;
						startingPolyEdge.DropPoint(projectedPoint, out dPrm, out dDistance);
						// Only strictly interior drops count (parameter 0 or 1 would land on an
						// end vertex), and the closest such edge wins by distance despite the
						// variable name.
						if (dPrm > 0 && dPrm < 1 && dDistance < dMinPrm)
						{
							projectedPointOut = startingPolyEdge.Evaluate(dPrm);
							dMinPrm = dDistance;
						}
					}

					// If the vertex is found on an edge, get the difference between its original and projected
					// point and use that instead.
					if (dMinPrm < 1.7976931348623158e+307)
					{
						// A vertex whose target drops onto none of its starting edges gets no
						// entry here, so in constrained mode it is not moved at all.
						vertexMovementsAdjusted.Add(vertexMovementPair.Key, projectedPointOut - vertex.Point);
					}
				}
			}

			if (vertexMovementsToApply != null)
			{
				foreach (var vertexMovementPair in vertexMovementsToApply)
				{
					IwPolyFace polyFace = vertexMovementPair.Key.PolyFace;
					// With a face filter, entries whose edge belongs to another face are skipped
					// before any undo record is made.
					if (optFacesToMove != null && !optFacesToMove.DoesContainElement(polyFace))
					{
						continue;
					}

					if (vertexMovementPair.Key.IsDisposed)
					{
						continue;
					}

					IwPolyVertex startVertex = vertexMovementPair.Key.StartVertex;
					// Several keys can share a start vertex; the set makes the first entry win so
					// a vertex is moved, and its old point recorded for undo, at most once.
					if (startVertex != null && !movedVertexSet.Contains(startVertex))
					{
						if (!UndoDisabled)
						{
							MoveVerticesUndoGet().Add(
								new KeyValuePair<int, IwVector3d>(
									startVertex.UniqueId, startVertex.Point
								)
							);
						}
						movedVertexSet.Add(startVertex);
						// Movements are offsets added to the current point, not absolute targets.
						startVertex.Point = vertexMovementPair.Value + startVertex.Point;
						// Every face touching the moved vertex is notified so its cached geometry
						// updates, not just the face of the key edge.
						startVertex.GetPolyFaces(polyFaces);
						foreach (IwPolyFace polyFaceInList in polyFaces)
						{
							polyFaceInList.Notify(IwNotifyOperation.ModificationNotification, null, null);
						}
					}
				}
			}

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes CreateFacesFromPointGrid(IwPolyShell polyShell, int numberOfPointsPerRow, int numberOfPointsPerColumn, IwVector3d[,] gridOfPoints, IwTArray<IwPolyEdge>? optRadialBottomRowEdges, IwTArray<IwPolyEdge>? optRadialTopRowEdges, IwTArray<IwPolyEdge>? optRadialLeftColumnEdges, IwTArray<IwPolyEdge>? optRadialRightColumnEdges, IwTArray<IwPolyEdge>? optNewBottomRowEdges, IwTArray<IwPolyEdge>? optNewTopRowEdges, IwTArray<IwPolyEdge>? optNewLeftColumnEdges, IwTArray<IwPolyEdge>? optNewRightColumnEdges)
		{
			// Empty the optional arrays if they were given. This is done so only the new faces
			// created from this operation are placed in the arrays.
			optNewBottomRowEdges?.ReSet();
			optNewTopRowEdges?.ReSet();
			optNewLeftColumnEdges?.ReSet();
			optNewRightColumnEdges?.ReSet();

			// Reverse the bottom row and right column directions as they go from left to right.
			optRadialBottomRowEdges?.ReverseArray();
			optRadialRightColumnEdges?.ReverseArray();

			IwPolyBrep polyBrep = polyShell.PolyBrep;

			// Create the given verticies in space and match them with the poly verticies on any
			// radial edge given.
			IwPolyVertex[,] polyVertexGrid = new IwPolyVertex[numberOfPointsPerColumn, numberOfPointsPerRow];
			for (int rowIndex = 0; rowIndex < numberOfPointsPerColumn; rowIndex++)
			{
				for (int columnIndex = 0; columnIndex < numberOfPointsPerRow; columnIndex++)
				{
					IwPolyVertex polyVertex = null;
					if (rowIndex == 0 && optRadialBottomRowEdges != null)
					{
						if (columnIndex == 0)
						{
							if (optRadialBottomRowEdges[0] != null)
							{
								// Index 0 is taken first in reversed order, so column 0 uses its
								// end vertex and column c uses edge c-1's start vertex.
								polyVertex = optRadialBottomRowEdges[0].EndVertex;
							}
						}
						else
						{
							if (optRadialBottomRowEdges[columnIndex-1] != null)
							{
								polyVertex = optRadialBottomRowEdges[columnIndex-1].StartVertex;
							}
						}
					}
					// Top-row edges run the other way: column c uses edge c's start vertex and the
					// last column uses edge c-1's end vertex.
					if (rowIndex == numberOfPointsPerColumn -1 && optRadialTopRowEdges != null)
					{
						if(columnIndex == numberOfPointsPerRow - 1)
						{
							if (optRadialTopRowEdges[columnIndex-1] != null)
							{
								polyVertex = optRadialTopRowEdges[columnIndex-1].EndVertex;
							}
						}
						else
						{
							if (optRadialTopRowEdges[columnIndex] != null)
							{
								polyVertex = optRadialTopRowEdges[columnIndex].StartVertex;
							}
						}
					}
					// Corner vertices already taken from a row edge are not overridden by a column
					// edge.
					if(polyVertex == null)
					{
						if (columnIndex == 0 && optRadialLeftColumnEdges != null)
						{
							if (rowIndex == numberOfPointsPerColumn - 1)
							{
								if (optRadialLeftColumnEdges[rowIndex - 1] != null)
								{
									polyVertex = optRadialLeftColumnEdges[rowIndex - 1].EndVertex;
								}
							}
							else
							{
								if (optRadialLeftColumnEdges[rowIndex] != null)
								{
									polyVertex = optRadialLeftColumnEdges[rowIndex].StartVertex;
								}
							}
						}
						if (columnIndex == numberOfPointsPerRow - 1 && optRadialRightColumnEdges != null)
						{
							if (rowIndex == 0)
							{
								if (optRadialRightColumnEdges[0] != null)
								{
									polyVertex = optRadialRightColumnEdges[0].EndVertex;
								}
							}
							else
							{
								if (optRadialRightColumnEdges[rowIndex - 1] != null)
								{
									polyVertex = optRadialRightColumnEdges[rowIndex - 1].StartVertex;
								}
							}
						}
					}

					if (polyVertex == null)
					{
						// If nothing was found, create a new vertex and use its values.
						IwVector3d point = gridOfPoints[rowIndex, columnIndex];
						polyBrep.MakeStandalonePolyVertex(
							point, polyBrep.Tolerance, out polyVertex
						);
					}
					else
					{
						// Reused vertices keep their own position; a gap over 1e-6 only asserts.
						if (polyVertex.Point.DistanceBetween(gridOfPoints[rowIndex, columnIndex])
							> 1e-06)
						{
							// Not really a problem, but would be unexpected to have the surface not pass through the surface
							// points.
							IwAssert.Fails();
						}
					}

					polyVertexGrid[rowIndex, columnIndex] = polyVertex;
				}
			}

			// Create the new faces and edges.
			IwTArray<IwPolyEdge> previousTopRowEdges = new();
			// One slot per column of quads, initially null, so the first row has nothing to glue
			// below it.
			previousTopRowEdges.SetSize(numberOfPointsPerRow - 1);
			for (int rowIndex = 1; rowIndex < numberOfPointsPerColumn; rowIndex++)
			{
				// Reset per row so the first quad of each row is not glued to the last quad of the
				// previous row.
				IwPolyEdge previousRightColumnEdge = null;
				for (int columnIndex = 1; columnIndex < numberOfPointsPerRow; columnIndex++)
				{
					polyBrep.CreateQuadPolyFromVertices(
						polyShell,
						polyVertexGrid[rowIndex - 1,columnIndex - 1],
						polyVertexGrid[rowIndex-1,columnIndex],
						polyVertexGrid[rowIndex,columnIndex],
						polyVertexGrid[rowIndex, columnIndex-1],
						out IwPolyEdge bottomRowEdge,
						out IwPolyEdge rightColumnEdge,
						out IwPolyEdge topRowEdge,
						out IwPolyEdge leftColumnEdge
					);

					// Glue the previous quad's right column edge to the new quad's left column edge.
					if (previousRightColumnEdge != null)
					{
						// Shared grid vertices alone do not join faces; adjacent quads are glued
						// edge to edge here.
						polyBrep.GlueSimple(previousRightColumnEdge, leftColumnEdge);
					}
					previousRightColumnEdge = rightColumnEdge;

					// Glue the top row edge of the previous quad to the bottom row edge of the new quad.
					if (previousTopRowEdges[columnIndex - 1] != null)
					{
						polyBrep.GlueSimple(bottomRowEdge, previousTopRowEdges[columnIndex-1]);
					}
					previousTopRowEdges[columnIndex - 1] = topRowEdge;

					// Glue the boundary edges to the radial edges if needed.
					if (rowIndex == 1)
					{
						if (optRadialBottomRowEdges != null && optRadialBottomRowEdges[columnIndex - 1] != null)
						{
							polyBrep.GlueSimple(bottomRowEdge, optRadialBottomRowEdges[columnIndex - 1]);
						}
						optNewBottomRowEdges?.Add(bottomRowEdge);
					}

					if (columnIndex == 1)
					{
						if (optRadialLeftColumnEdges != null && optRadialLeftColumnEdges[rowIndex - 1] != null)
						{
							polyBrep.GlueSimple(leftColumnEdge, optRadialLeftColumnEdges[rowIndex - 1]);
						}
						optNewLeftColumnEdges?.Add(leftColumnEdge);
					}

					if (rowIndex == numberOfPointsPerColumn - 1)
					{
						if (optRadialTopRowEdges != null && optRadialTopRowEdges[columnIndex - 1] != null)
						{
							polyBrep.GlueSimple(topRowEdge, optRadialTopRowEdges[columnIndex - 1]);
						}
						optNewTopRowEdges?.Add(topRowEdge);
					}

					if (columnIndex == numberOfPointsPerRow - 1)
					{
						if (optRadialRightColumnEdges != null && optRadialRightColumnEdges[rowIndex - 1] != null)
						{
							polyBrep.GlueSimple(rightColumnEdge, optRadialRightColumnEdges[rowIndex - 1]);
						}
						optNewRightColumnEdges?.Add(rightColumnEdge);
					}
				}
			}

			// Reverse the left and top row directions as they go from left to right and top to bottom.
			optNewLeftColumnEdges?.ReverseArray();
			optNewTopRowEdges?.ReverseArray();

			return IwModelerErrorCodes.Success;
		}

		public IwModelerErrorCodes CreateFacesFromCircularPointGrid(IwPolyShell polyShell, int numberOfPointsPerRow, int numberOfPointsPerColumn, IwVector3d[,] gridOfPoints, IwTArray<IwPolyEdge>? optNewBottomRowEdges, IwTArray<IwPolyEdge>? optNewTopRowEdges, IwTArray<IwPolyEdge>? optNewLeftColumnEdges, IwTArray<IwPolyEdge>? optNewRightColumnEdges)
		{
			// Empty the optional arrays if they were given. This is done so only the new faces
			// created from this operation are placed in the arrays.
			optNewBottomRowEdges?.ReSet();
			optNewTopRowEdges?.ReSet();
			optNewLeftColumnEdges?.ReSet();
			optNewRightColumnEdges?.ReSet();
			// Draws every grid point in cyan as a debug aid before building geometry.
			Gfx.Cyan();
			for (int rowIndex = 0; rowIndex < numberOfPointsPerColumn; rowIndex++)
			{
				for (int columnIndex = 0; columnIndex < numberOfPointsPerRow; columnIndex++)
				{
					gridOfPoints[rowIndex, columnIndex].Draw();
				}
			}
			Gfx.Show(false);

			IwPolyBrep polyBrep = polyShell.PolyBrep;

			// Create the given verticies in space.
			IwPolyVertex[,] polyVertexGrid = new IwPolyVertex[numberOfPointsPerColumn, numberOfPointsPerRow];
			for (int rowIndex = 0; rowIndex < numberOfPointsPerColumn; rowIndex++)
			{
				for (int columnIndex = 0; columnIndex < numberOfPointsPerRow; columnIndex++)
				{
					IwPolyVertex polyVertex;

					// Create a new vertex and use its values.
					IwVector3d point = gridOfPoints[rowIndex, columnIndex];
					// Every vertex is new here, so grid boundaries are never joined to existing
					// edges.
					polyBrep.MakeStandalonePolyVertex(
						point, polyBrep.Tolerance, out polyVertex
					);

					polyVertexGrid[rowIndex, columnIndex] = polyVertex;
				}
			}

			// Create the new faces and edges.
			IwTArray<IwPolyEdge> previousTopRowEdges = new();
			previousTopRowEdges.SetSize(numberOfPointsPerRow - 1);
			for (int rowIndex = 1; rowIndex < numberOfPointsPerColumn; rowIndex++)
			{
				IwPolyEdge previousRightColumnEdge = null;
				for (int columnIndex = 1; columnIndex < numberOfPointsPerRow; columnIndex++)
				{
					polyBrep.CreateQuadPolyFromVertices(
						polyShell,
						polyVertexGrid[rowIndex - 1, columnIndex - 1],
						polyVertexGrid[rowIndex - 1, columnIndex],
						polyVertexGrid[rowIndex, columnIndex],
						polyVertexGrid[rowIndex, columnIndex - 1],
						out IwPolyEdge bottomRowEdge,
						out IwPolyEdge rightColumnEdge,
						out IwPolyEdge topRowEdge,
						out IwPolyEdge leftColumnEdge
					);

					// Glue the previous quad's right column edge to the new quad's left column edge.
					if (previousRightColumnEdge != null)
					{
						polyBrep.GlueSimple(previousRightColumnEdge, leftColumnEdge);
					}
					previousRightColumnEdge = rightColumnEdge;

					// Glue the top row edge of the previous quad to the bottom row edge of the new quad.
					if (previousTopRowEdges[columnIndex - 1] != null)
					{
						polyBrep.GlueSimple(bottomRowEdge, previousTopRowEdges[columnIndex - 1]);
					}
					previousTopRowEdges[columnIndex - 1] = topRowEdge;

					// Collect the boundary edges if requested.
					if (rowIndex == 1)
					{
						optNewBottomRowEdges?.Add(bottomRowEdge);
					}

					if (columnIndex == 1)
					{
						optNewLeftColumnEdges?.Add(leftColumnEdge);
					}

					if (rowIndex == numberOfPointsPerColumn - 1)
					{
						optNewTopRowEdges?.Add(topRowEdge);
					}

					if (columnIndex == numberOfPointsPerRow - 1)
					{
						optNewRightColumnEdges?.Add(rightColumnEdge);
					}
				}
			}

			// Reverse the left and top row directions as they go from left to right and top to bottom.
			optNewLeftColumnEdges?.ReverseArray();
			optNewTopRowEdges?.ReverseArray();

			return IwModelerErrorCodes.Success;
		}
	}
}
