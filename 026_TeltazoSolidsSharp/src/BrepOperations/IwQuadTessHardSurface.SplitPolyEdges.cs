/*
 * Private helpers of a partial quad-tessellation class that move, split and merge vertices, edges
 * and faces of a polygon brep, plus public methods that close small loops into quads.
 * IsMoveAcceptable tries up to three ways of bringing a vertex pair together, ordered by vertex
 * age, and reports the first acceptable one as a levels code. That code has the same meaning in
 * SplitPolyEdge(vertex, vertex, levels): 0 moves the second vertex onto the first, 1 moves the
 * first onto the second, and 2 moves both to their midpoint. SelectHorriblePolyEdges applies such
 * a move, merges the vertices and removes degenerate faces, keeping the caller's face list and the
 * quad set (AddQuad/RemoveQuad) in step. Vertex age is read and rewritten throughout, so changes
 * to how ages are set affect every decision here.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwQuadTessHardSurface : IwQuadTessellatorCommon
	{
		// ------------------------------------------------------------------------ 
		//  Local Method -- SnapOrSplit
		// ------------------------------------------------------------------------
		private void SnapOrSplit(IwTArray<IwPolyEdge> adjacentSelectedEdges)
		{
			// With no edges there are no vertices to collect, so the call returns without touching
			// the mesh.
			if (adjacentSelectedEdges.Size == 0)
			{
				return;
			}

			// Gathers the start vertex of every selected edge in input order; nothing filters
			// duplicates, so two edges starting at the same vertex add it twice.
			IwTArray<IwPolyVertex> smoothVertices = new IwTArray<IwPolyVertex>();
			foreach (IwPolyEdge polyEdge in adjacentSelectedEdges)
			{
				smoothVertices.Add(polyEdge.StartVertex);
			}

			SnapOrSplit(smoothVertices, SmoothingVertexLevels, false);
		}

		// ------------------------------------------------------------------------
		//  Local Method -- SplitPolyEdge
		// ------------------------------------------------------------------------
		private void SplitPolyEdge(
			IwPolyEdge     polyEdge,
			IwVector3d     splitLocation, 
			out IwPolyVertex splitVertex, 
			out IwPolyEdge   splitPolyEdge)
		{
			// Takes whichever endpoint has the larger age as the vertex whose age data is copied
			// to the new vertex; on a tie the start vertex is used.
			IwPolyVertex startPolyVertex = polyEdge.StartVertex;
			IwPolyVertex endPolyVertex = polyEdge.EndVertex;

			if (endPolyVertex.GetAge() > startPolyVertex.GetAge())
			{
				startPolyVertex = endPolyVertex;
			}

			// The owning face inserts a vertex at splitLocation, returning both the new vertex and
			// the new edge piece to the caller.
			polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, splitLocation, out splitPolyEdge, out splitVertex);
			CopyAge(startPolyVertex, splitVertex);
			// After CopyAge, the age is overwritten with the larger endpoint age, e.g. endpoint
			// ages 2 and 5 give the new vertex age 5.
			splitVertex.SetAge(Math.Max(polyEdge.StartVertex.GetAge(), endPolyVertex.GetAge()));

			// Raises a zero result to 1, so a vertex made by this split never reports age 0, e.g.
			// endpoint ages 0 and 0 give 1.
			if (splitVertex.GetAge() == 0)
			{
				splitVertex.SetAge(1);
			}
		}

		// ------------------------------------------------------------------------
		//  Local Method -- DeselectHorriblePolyEdge
		// ------------------------------------------------------------------------
		private void DeselectHorriblePolyEdge(
			IwPolyEdge polyEdge, 
			bool       strutting, 
			out bool   isHorriblePolyEdge)
		{
			double edgeParam;
			// Samples the edge at parameters 2/3 and 1/3; these points are projected onto the mesh
			// below and become the two split locations.
			polyEdge.EvaluatePoint(2.0 / 3.0, out IwVector3d startOutPoint);
			polyEdge.EvaluatePoint(1.0 / 3.0, out IwVector3d startInPoint);

			IwVector3d normal = ComputeZeroEdgeNormal(polyEdge, true, out edgeParam);
			// A squared length under 1e-24 (length under 1e-12) means no usable direction, so the
			// edge is reported as not horrible and the mesh is left unchanged.
			if (normal.LengthSquared() < 1.0e-24)
			{
				isHorriblePolyEdge = false;
				return;
			}

			double polyEdgeLength = polyEdge.Length();

			IwVector3d backIntersectionPoint;
			// Each sample point must project along the normal, up or down, within one third of the
			// edge length; if either projection fails, the method leaves the mesh as it is and
			// reports false.
			if (!Mesh.CanProjectPointWithNormalUpDown(startOutPoint, normal, polyEdgeLength / 3.0, out backIntersectionPoint))
			{
				isHorriblePolyEdge = false;
				return;
			}

			IwVector3d frontIntersectionPoint;
			if (!Mesh.CanProjectPointWithNormalUpDown(startInPoint, normal, polyEdgeLength / 3.0, out frontIntersectionPoint))
			{
				isHorriblePolyEdge = false;
				return;
			}

			// From here on the topology changes. The forward edge, two CCW steps away, and its
			// distances to the sample points are measured before the splits.
			ClearBoundaryEdgeLength(polyEdge);
			IwPolyEdge forwardPolyEdge = polyEdge.CCWPolyEdge.CCWPolyEdge;
			double frontDistance = forwardPolyEdge.EndPoint.DistanceBetween(startOutPoint);
			double invBackDistance = forwardPolyEdge.StartPoint.DistanceBetween(startInPoint);
			// The first split is at the projection of the 2/3 point and the second at the
			// projection of the 1/3 point; each new vertex copies the age of the edge's current
			// start vertex.
			polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, backIntersectionPoint, out IwPolyEdge newPolyEdge1, out IwPolyVertex polyVertex1);
			CopyAge(polyEdge.StartVertex, polyVertex1);

			polyEdge.PolyFace.MakeVertexSplitPolyEdge(polyEdge, frontIntersectionPoint, out IwPolyEdge newPolyEdge2, out IwPolyVertex polyVertex2);
			CopyAge(polyEdge.StartVertex, polyVertex2);

			IwPolyEdge middlePolyEdge = polyEdge.CCWPolyEdge;
			// Despite its name, "age" holds a vertex size: the start vertex's size is divided by
			// three and given to it and to both new vertices, e.g. 0.9 becomes 0.3 each.
			double age = GetVertexSize(polyEdge.StartVertex) / 3.0;
			SetVertexSize(polyEdge.StartVertex, age);
			SetVertexSize(polyVertex1, age);
			SetVertexSize(polyVertex2, age);

			bool makeFaces = false;
			// The face-building direction depends on the mode and on which sample point lies
			// closer to the forward edge. When not strutting and the 1/3 point is nearer its
			// start, the branch connecting from newPolyEdge2 is taken.
			if (!strutting && invBackDistance < frontDistance)
			{
				makeFaces = true;
			}

			if (makeFaces)
			{
				// Connects newPolyEdge2 to the edge three CCW steps ahead of it, cutting a new
				// face off the loop; that face is registered as a quad.
				IwPolyEdge midirPolyEdge = newPolyEdge2.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
				IwPolyEdge insertPolyEdge = newPolyEdge2;
				polyEdge.PolyFace.MakeManifoldEdge(insertPolyEdge, midirPolyEdge, true, out newPolyEdge1, out IwPolyLoop polyLoop, out IwPolyFace polyFace, false);
				AddQuad(polyFace);
			}
			else
			{
				// Otherwise the new edge runs from newPolyEdge1 to the edge just CW of polyEdge;
				// the out parameter reuses newPolyEdge1, so the first split's edge is no longer
				// held.
				IwPolyEdge midirPolyEdge = polyEdge.CWPolyEdge;
				IwPolyEdge insertPolyEdge = newPolyEdge1;
				polyEdge.PolyFace.MakeManifoldEdge(insertPolyEdge, midirPolyEdge, true, out newPolyEdge1, out IwPolyLoop polyLoop, out IwPolyFace polyFace, false);
				AddQuad(polyFace);
			}

			// True is reported only once both splits and the new face have been made.
			isHorriblePolyEdge = true;
		}

		// ------------------------------------------------------------------------
		//  Local Method -- SplitPolyEdge
		// ------------------------------------------------------------------------
		private void SplitPolyEdge(
			IwPolyVertex polyVertex, 
			IwPolyVertex polyVertexPair,
			int          levels)
		{
			// Lamina handling comes first. When the first vertex is not lamina and the pair is,
			// levels becomes 1, so the first vertex moves onto the lamina pair and the lamina
			// vertex keeps its position.
			if (!polyVertex.IsLaminaVertex())
			{
				if (polyVertexPair.IsLaminaVertex())
				{
					if (polyVertex.IsLaminaVertex())
					{
						levels = 0;
					}
					else
					{
						if (polyVertexPair.IsLaminaVertex())
						{
							levels = 1;
						}
					}
				}
			}

			// Level 0 moves the pair vertex onto polyVertex, level 1 moves polyVertex onto the
			// pair, and level 2 moves both to the midpoint, e.g. (0,0,0) and (2,0,0) both go to
			// (1,0,0).
			if (levels == 0)
			{
				SplitPolyEdge(polyVertexPair, polyVertex.Point);
				return;
			}
			else
			{
				if (levels == 1)
				{
					SplitPolyEdge(polyVertex, polyVertexPair.Point);
					return;
				}
				else
				{
					if (levels == 2)
					{
						IwVector3d splitPoint = (polyVertex.Point + polyVertexPair.Point) / 2.0;
						SplitPolyEdge(polyVertex, splitPoint);
						SplitPolyEdge(polyVertexPair, splitPoint);
						return;
					}
				}
			}

			// Any other levels value, such as 3, reaches this assertion without moving either
			// vertex.
			IwAssert.Fails();
		}

		// ------------------------------------------------------------------------
		//  Local Method -- IsMoveAcceptable
		// ------------------------------------------------------------------------
		private bool IsMoveAcceptable(
			bool       strutting,
			IwPolyVertex polyVertex1,
			IwPolyVertex polyVertex2, 
			out int    levels)
		{
			// levels starts at 0 so the out value is set on every return path, including the early
			// rejections.
			levels = 0;
			// When both vertices are lamina, neither may move, so no move is offered.
			if (polyVertex1.IsLaminaVertex())
			{
				if (polyVertex2.IsLaminaVertex())
				{
					return false;
				}
			}

			// Saves the original positions. Every attempt starts from them, and the finally block
			// puts them back, so the method only tests moves; the caller must apply the returned
			// levels itself.
			IwVector3d movePoint1 = polyVertex1.Point;
			IwVector3d movePoint2 = polyVertex2.Point;
			bool changedTopology = false;

			try
			{
				// Up to three attempts, ordered by age. When vertex1 is younger (smaller age) the
				// order is 0,1,2, moving the older vertex first; when vertex2 is younger it is
				// 1,0,2. With equal ages the midpoint is tried first (2,0,1), and two age-0
				// vertices are rejected outright.
				for (int att = 0; att < 3; att++)
				{
					int tryLevels = 0;
					changedTopology = false;

					if (polyVertex1.GetAge() < polyVertex2.GetAge())
					{
						if (att == 0)
						{
							tryLevels = 0;
						}
						else
						{
							if (att == 1)
							{
								tryLevels = 1;
							}
							else
							{
								if (att == 2)
								{
									tryLevels = 2;
								}
							}
						}
					}
					else
					{
						if (polyVertex2.GetAge() < polyVertex1.GetAge())
						{
							if (att == 0)
							{
								tryLevels = 1;
							}
							else
							{
								if (att == 1)
								{
									tryLevels = 0;
								}
								else
								{
									if (att == 2)
									{
										tryLevels = 2;
									}
								}
							}
						}
						else
						{
							if (polyVertex1.GetAge() == 0)
							{
								if (polyVertex2.GetAge() == 0)
								{
									return false;
								}
							}
							if (att == 0)
							{
								tryLevels = 2;
							}
							else
							{
								if (att == 1)
								{
									tryLevels = 0;
								}
								else
								{
									if (att == 2)
									{
										tryLevels = 1;
									}
								}
							}
						}
					}

					// A lamina vertex is never moved: if vertex1 is lamina every attempt becomes
					// level 0, otherwise a lamina vertex2 forces level 1. In those cases all three
					// attempts are the same move.
					if (polyVertex1.IsLaminaVertex())
					{
						tryLevels = 0;
					}
					else
					{
						if (polyVertex2.IsLaminaVertex())
						{
							tryLevels = 1;
						}
					}

					// Restores the saved positions so the previous attempt's move does not
					// accumulate with this one.
					polyVertex1.Point = movePoint1;
					polyVertex2.Point = movePoint2;

					if (tryLevels == 0)
					{
						SplitPolyEdge(polyVertex2, polyVertex1.Point);
					}
					else
					{
						if (tryLevels == 1)
						{
							SplitPolyEdge(polyVertex1, polyVertex2.Point);
						}
						else
						{
							if (tryLevels == 2)
							{
								IwVector3d splitPoint = (polyVertex1.Point + polyVertex2.Point) / 2.0;
								SplitPolyEdge(polyVertex1, splitPoint);
								SplitPolyEdge(polyVertex2, splitPoint);
							}
						}
					}

					// Only in strutting mode are the moved vertices' outgoing edges checked. An
					// edge longer than Maximum3DEdgeLength, or one that fails
					// CheckValid3DEdgeLength, rejects the attempt. The break leaves only the
					// current vertex's loop, so the second vertex is still scanned.
					IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
					if (strutting)
					{
						for (int i = 0; i < 2; i++)
						{
							if (i == 0)
							{
								polyVertex1.GetStartingPolyEdges(startingPolyEdges);
							}
							else
							{
								polyVertex2.GetStartingPolyEdges(startingPolyEdges);
							}

							foreach (IwPolyEdge polyEdge in startingPolyEdges)
							{
								if (polyEdge.Length() > Maximum3DEdgeLength)
								{
									changedTopology = true;
									break;
								}

								if (!CheckValid3DEdgeLength(polyEdge))
								{
									changedTopology = true;
									break;
								}
							}
						}

						if (changedTopology)
						{
							continue;
						}
					}

					// Without strutting nothing can reject an attempt, so the first one in the age
					// order is always accepted.
					if (!changedTopology)
					{
						levels = tryLevels;
						return true;
					}
				}

				// All three attempts were rejected. levels still gets the age-ordered default with
				// the lamina overrides, but false is returned, so callers must check the result
				// before using it.
				if (polyVertex1.GetAge() < polyVertex2.GetAge())
				{
					levels = 0;
				}
				else
				{
					if (polyVertex2.GetAge() < polyVertex1.GetAge())
					{
						levels = 1;
					}
					else
					{
						levels = 2;
					}
				}

				if (polyVertex1.IsLaminaVertex())
				{
					levels = 0;
				}

				if (polyVertex2.IsLaminaVertex())
				{
					levels = 1;
				}
			}
			finally
			{
				// Runs on every exit, including an exception from a move or a length check, so the
				// vertices are always back at their entry positions.
				polyVertex1.Point = movePoint1;
				polyVertex2.Point = movePoint2;
			}


			return false;
		}

		// ------------------------------------------------------------------------
		//  Local Method -- SplitPolyEdge
		// ------------------------------------------------------------------------
		private void SplitPolyEdge(IwPolyVertex polyVertex, IwVector3d splitPoint)
		{
			// Only relocates the vertex; no edge is split and the topology is unchanged despite
			// the name.
			polyVertex.Point = splitPoint;
		}

		// ------------------------------------------------------------------------
		//  Local Method -- DeleteFaceIfDegenerate
		// ------------------------------------------------------------------------
		private bool DeleteFaceIfDegenerate(IwPolyFace polyFace, IwTArray<IwPolyEdge> polyEdges)
		{
			bool deleted = false;
			IwPolyBrep polyBrep = polyFace.PolyBrep;

			// A face not attached to a brep cannot be squeezed, so it is reported as not deleted.
			if (polyBrep == null)
			{
				return deleted;
			}

			// Collapses the face if it is degenerate within its own tolerance; the out edges
			// describe what the collapse joined.
			polyBrep.SqueezeFaceIfDegenerate(polyFace, polyFace.Tolerance, out deleted, out IwPolyEdge polyEdgeA, out IwPolyEdge polyEdgeB, out IwPolyEdge polyEdge1, out IwPolyEdge polyEdge2);

			if (deleted)
			{
				// The pair of edges the collapse brought together is returned to the caller
				// through polyEdges, with their cached boundary lengths cleared.
				if (polyEdgeA != null)
				{
					polyEdges.Add(polyEdgeA);
					polyEdges.Add(polyEdgeB);
					ClearBoundaryEdgeLength(polyEdgeA);
					ClearBoundaryEdgeLength(polyEdgeB);
				}

				if (polyEdge1 != null)
				{
					// When either edge of the second pair is a strut, the edge between the
					// adjoining coplanar faces is removed and the boundary lengths of both edges
					// are cleared.
					if (polyEdge1.IsStrut() || polyEdge2.IsStrut())
					{
						IwTArray<IwPolyEdge> removedPolyEdges = new IwTArray<IwPolyEdge>();
						bool merged = polyEdge1.PolyBrep.RemoveEdgeBetweenCoplanarFaces(polyEdge1, false, removedPolyEdges);
						ClearBoundaryEdgeLength(polyEdge1);
						ClearBoundaryEdgeLength(polyEdge2);
					}
				}
			}

			return deleted;
		}

		// ------------------------------------------------------------------------
		//  Local Method -- SelectHorriblePolyEdges
		// ------------------------------------------------------------------------
		private void SelectHorriblePolyEdges(
			int             evaluationStrategy, 
			IwPolyEdge     startPolyEdge, 
			IwPolyEdge     endPolyEdge, 
			IwTArray<IwPolyFace> currentFaces, 
			IwTArray<IwPolyEdge> resultingPolyEdges)
		{
			// The two edges must start at different vertices; merging a vertex with itself is not
			// handled.
			IwAssert.IsTrue(startPolyEdge.StartVertex != endPolyEdge.StartVertex);
			// evaluationStrategy is used directly as the levels code, so the two start vertices
			// are first moved onto each other or to their midpoint.
			SplitPolyEdge(startPolyEdge.StartVertex, endPolyEdge.StartVertex, evaluationStrategy);

			// selected vertices are now in good position.
			// Select the new edges for surface cleanup.
			IwPolyVertex movePolyVertex = startPolyEdge.StartVertex;
			IwPolyVertex targetVertex = endPolyEdge.StartVertex;

			// movePolyVertex becomes the vertex with the larger age, and it takes the smaller age,
			// e.g. ages 4 and 2 leave the moved vertex with age 2.
			if (movePolyVertex.GetAge() < targetVertex.GetAge())
			{
				movePolyVertex = endPolyEdge.StartVertex;
				targetVertex = startPolyEdge.StartVertex;
			}

			movePolyVertex.SetAge(Math.Min(movePolyVertex.GetAge(), targetVertex.GetAge()));

			IwTArray<IwPolyFace> penningFaces;
			IwTArray<IwPolyFace> affectedFaces = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyEdge> startingPolyEdges, startingFinishingPolyEdges, removedPolyEdges;

			// When the vertices already share an edge in the same loop, a single glue with cleanup
			// does the whole merge. Removed edges are reported, and removed faces are dropped from
			// currentFaces and from the quad set before returning.
			if (endPolyEdge.CCWPolyEdge.EndVertex == startPolyEdge.StartVertex)
			{
				// this case is the easiest because we know that the two polyedges are already connected.
				// we can combine the PolyEdges, PolyLoops and PolyFaces
				removedPolyEdges = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyFace> removedFaces = new IwTArray<IwPolyFace>();

				bool added = currentFaces.AddUnique(startPolyEdge.PolyFace);
				startPolyEdge.PolyBrep.GlueVerticesOnFaceWithCleanup(startPolyEdge, endPolyEdge, removedFaces, removedPolyEdges);

				int nb = resultingPolyEdges.Append(removedPolyEdges);

				foreach (IwPolyFace polyFace in removedFaces)
				{
					if (currentFaces.DoesContainElement(polyFace))
					{
						bool succeeded = currentFaces.RemoveElement(polyFace);
					}

					RemoveQuad(polyFace);
				}

				return;
			}

			// Collects every face touched by both vertices; these faces shrink when the vertices
			// merge and are later checked for degeneracy.
			penningFaces = new IwTArray<IwPolyFace>();
			startingPolyEdges = new IwTArray<IwPolyEdge>();
			startingFinishingPolyEdges = new IwTArray<IwPolyEdge>();
			movePolyVertex.GetStartingPolyEdges(startingPolyEdges);
			targetVertex.GetStartingPolyEdges(startingFinishingPolyEdges);

			for (int count = 0; count < startingPolyEdges.Size; ++count)
			{
				IwPolyFace polyFace = startingPolyEdges[count].PolyFace;

				for (int j = 0; j < startingFinishingPolyEdges.Size; ++j)
				{
					if (startingFinishingPolyEdges[j].PolyFace == polyFace)
					{
						bool added = penningFaces.AddUnique(polyFace);
					}
				}
			}

			// Loops and faces are captured before CombineCoincidentVertices, because the splice
			// below needs the edges' original loop ownership.
			IwPolyLoop startLoop = startPolyEdge.PolyLoop;
			IwPolyFace startFace = startLoop.PolyFace;

			IwPolyLoop endLoop = endPolyEdge.PolyLoop;
			IwPolyFace endFace = endLoop.PolyFace;

			startPolyEdge.PolyBrep.CombineCoincidentVertices(movePolyVertex, targetVertex, false, true, resultingPolyEdges, affectedFaces);

			// With two different faces, swapping the CW neighbours of the two edges joins both
			// edge cycles into the start loop. The end loop is then cleared, notified and
			// disposed, and its face is deleted once it has no loops left.
			if (startFace != endFace)
			{
				IwPolyEdge currPnlEdge = startPolyEdge.CWPolyEdge;
				IwPolyEdge currPnrEdge = endPolyEdge.CWPolyEdge;
				startPolyEdge.CWPolyEdge = currPnrEdge;
				currPnrEdge.CCWPolyEdge = startPolyEdge;
				endPolyEdge.CWPolyEdge = currPnlEdge;
				currPnlEdge.CCWPolyEdge = endPolyEdge;

				startLoop.UpdateList(startPolyEdge, 0);

				endLoop.ClearList();
				endLoop.Notify(IwNotifyOperation.DestructionNotification, null, null);
				endLoop.Dispose();

				IwTArray<IwPolyLoop> polyLoops = new IwTArray<IwPolyLoop>();
				endFace.GetPolyLoops(polyLoops);

				if (polyLoops.Size == 0)
				{
					PolyBrep.DeletePolyFace(endFace, false, true, true);
				}
			}

			// The affected faces are the merge's own results, the shared faces and the surviving
			// start face.
			foreach (IwPolyFace polyFace in penningFaces)
			{
				bool added = affectedFaces.AddUnique(polyFace);
			}

			if (startPolyEdge.PolyFace != null)
			{
				bool added = affectedFaces.AddUnique(startPolyEdge.PolyFace);
			}

			// Each affected face is checked for degeneracy. Survivors join currentFaces. Deleted
			// faces leave currentFaces and the quad set, and the edges their collapse joined are
			// added to resultingPolyEdges.
			for (int k = 0; k < affectedFaces.Size; k++)
			{
				IwPolyFace polyFace = affectedFaces[k];
				IwTArray<IwPolyEdge> tempPolyEdges = new IwTArray<IwPolyEdge>();
				bool deleted = DeleteFaceIfDegenerate(polyFace, tempPolyEdges);

				if (!deleted)
				{
					bool added = currentFaces.AddUnique(polyFace);
				}
				else
				{
					int idelpnl;

					if (currentFaces.FindElement(polyFace, out idelpnl))
					{
						currentFaces.RemoveAt(idelpnl, 1);
					}

					RemoveQuad(polyFace);
					int onpepa = resultingPolyEdges.Append(tempPolyEdges);
				}
			}
		}

		// ------------------------------------------------------------------------
		//  Local Method -- FineCurvatureDirection
		// ------------------------------------------------------------------------
		private IwVector3d FineCurvatureDirection(IwPolyEdge polyEdge)
		{
			// The direction is the raw start-to-end vector taken from GetPoint and is not
			// unitized, so its length equals the edge length.
			return GetPoint(polyEdge.EndVertex) - GetPoint(polyEdge.StartVertex);
		}

		// ------------------------------------------------------------------------
		//  Local Method -- ComputeZeroEdgeNormalEx
		// ------------------------------------------------------------------------
		private IwVector3d ComputeZeroEdgeNormalEx(IwPolyEdge polyEdge, IwVector3d normal, out double edgeParam)
		{
			// The line is start + t*dir with dir the full edge vector, so t = 0 is the start
			// vertex and t = 1 the end vertex; the normal argument is used as the point being
			// located.
			IwVector3d start = GetPoint(polyEdge.StartVertex);
			IwVector3d dir = GetPoint(polyEdge.EndVertex) - start;

			IwGeometryUtilities.LineClosestPoint(start, dir, normal, out edgeParam);

			return start + edgeParam * dir;
		}

		// ------------------------------------------------------------------------
		//  Local Method -- ComputeCCWScaleFactor
		// ------------------------------------------------------------------------
		private bool ComputeCCWScaleFactor(IwPolyEdge polyEdge, double radiusOfCurvature, out double scaleFactor)
		{
			// The default factor is 1, and factors above 2 or below 1/2 count as out of range.
			scaleFactor = 1.0;
			double maximum = 2.0;

			IwPolyEdge cwPolyEdge = polyEdge.CWPolyEdge;
			IwPolyVertex interiorPolyVertex;
			IwPolyVertex intermediatePolyVertex;
			IwPolyVertex exteriorPolyVertex;
			IwVector3d interiorPoint;
			IwVector3d intermediatePoint;
			IwVector3d exteriorPoint;
			double interiorDistance;
			double exteriorDistance;

			// ~negative so we are shortening the polyedge toward its start vertex
			if (radiusOfCurvature < 0.0)
			{
				if (polyEdge.EndVertex.GetAge() < cwPolyEdge.StartVertex.GetAge())
				{
					interiorPolyVertex = cwPolyEdge.Radial.CCWPolyEdge.EndVertex;
					intermediatePolyVertex = cwPolyEdge.CWPolyEdge.Radial.CCWPolyEdge.EndVertex;
					exteriorPolyVertex = polyEdge.EndVertex;

					interiorPoint = GetPoint(interiorPolyVertex);
					intermediatePoint = GetPoint(intermediatePolyVertex);
					exteriorPoint = GetPoint(exteriorPolyVertex);

					interiorDistance = exteriorPoint.DistanceBetween(interiorPoint);
					exteriorDistance = exteriorPoint.DistanceBetween(intermediatePoint);

					// The interior vertex is nearer than the intermediate one, so the parameter is
					// clamped to [0.5, 0.8] and the factor is 1 minus it, between 0.2 and 0.5,
					// e.g. 0.65 gives 0.35.
					if (interiorDistance < exteriorDistance)
					{
						IwVector3d endPoint = GetPoint(polyEdge.CCWPolyEdge.EndVertex);

						if (endPoint.DistanceBetween(interiorPoint) > interiorDistance)
						{
							return false;
						}

						IwVector3d projected = ComputeZeroEdgeNormalEx(cwPolyEdge, exteriorPoint, out double distanceAlongPolyEdge);

						if (distanceAlongPolyEdge < 0.5)
						{
							distanceAlongPolyEdge = 0.5;
						}

						if (distanceAlongPolyEdge > 0.80)
						{
							distanceAlongPolyEdge = 0.80;
						}

						double invDistanceAlongPolyEdge = 1.0 - distanceAlongPolyEdge;
						scaleFactor = invDistanceAlongPolyEdge;
						return true;
					}
					else
					{
						// Otherwise the parameter of the interior point on polyEdge is clamped to
						// [0.2, 0.5] and inverted, giving a factor between 2 and 5, e.g. 0.25
						// gives 4.
						IwVector3d projected = ComputeZeroEdgeNormalEx(polyEdge, interiorPoint, out double distanceAlongPolyEdge);

						if (distanceAlongPolyEdge > 0.5)
						{
							distanceAlongPolyEdge = 0.5;
						}

						if (distanceAlongPolyEdge < 0.2)
						{
							distanceAlongPolyEdge = 0.2;
						}

						scaleFactor = 1.0 / distanceAlongPolyEdge;
						return true;
					}
				}

				// The mirror case, where polyEdge's end vertex is older: the same two rules apply
				// with polyEdge and cwPolyEdge swapping roles.
				if (polyEdge.EndVertex.GetAge() > cwPolyEdge.StartVertex.GetAge())
				{
					interiorPolyVertex = polyEdge.Radial.CWPolyEdge.StartVertex;
					intermediatePolyVertex = polyEdge.CCWPolyEdge.Radial.CWPolyEdge.StartVertex;
					exteriorPolyVertex = cwPolyEdge.StartVertex;

					interiorPoint = GetPoint(interiorPolyVertex);
					intermediatePoint = GetPoint(intermediatePolyVertex);
					exteriorPoint = GetPoint(exteriorPolyVertex);

					interiorDistance = exteriorPoint.DistanceBetween(interiorPoint);
					exteriorDistance = exteriorPoint.DistanceBetween(intermediatePoint);

					if (interiorDistance < exteriorDistance)
					{
						IwVector3d startPoint = GetPoint(cwPolyEdge.CWPolyEdge.StartVertex);

						if (interiorPoint.DistanceBetween(startPoint) > interiorDistance)
						{
							return false;
						}

						IwVector3d projected = ComputeZeroEdgeNormalEx(polyEdge, GetPoint(cwPolyEdge.StartVertex), out double distanceAlongPolyEdge);

						if (distanceAlongPolyEdge > 0.5)
						{
							distanceAlongPolyEdge = 0.5;
						}

						if (distanceAlongPolyEdge < 0.2)
						{
							distanceAlongPolyEdge = 0.2;
						}

						scaleFactor = 1.0 / distanceAlongPolyEdge;
						return true;
					}
					else
					{
						IwVector3d projected = ComputeZeroEdgeNormalEx(cwPolyEdge, interiorPoint, out double distanceAlongPolyEdge);

						if (distanceAlongPolyEdge < 0.50)
						{
							distanceAlongPolyEdge = 0.50;
						}

						if (distanceAlongPolyEdge > 0.80)
						{
							distanceAlongPolyEdge = 0.80;
						}

						double invDistanceAlongPolyEdge = 1.0 - distanceAlongPolyEdge;
						scaleFactor = invDistanceAlongPolyEdge;
						return true;
					}
				}

				// With equal ages the factor is the plain length ratio, reported only when out of
				// range, e.g. lengths 3 and 1 give 3 and true, lengths 1.5 and 1 give false.
				double polyEdgeLength = polyEdge.Length();
				double cwPolyEdgeLength = polyEdge.CWPolyEdge.Length();
				scaleFactor = polyEdgeLength / cwPolyEdgeLength;

				if (scaleFactor > maximum || scaleFactor < 1.0 / maximum)
				{
					return true;
				}

				return false;
			}

			if (radiusOfCurvature >= 0.0)
			{
				// The parameter of the CW edge's start vertex along polyEdge is inverted. A
				// negative parameter gives no factor, and a parameter below 0.5 is out of range,
				// e.g. 0.4 gives 2.5 and true.
				if (polyEdge.EndVertex.GetAge() < cwPolyEdge.StartVertex.GetAge())
				{
					IwVector3d startPoint = GetPoint(cwPolyEdge.StartVertex);
					IwVector3d projected = ComputeZeroEdgeNormalEx(polyEdge, startPoint, out double distance);

					if (distance < 0.0)
					{
						return false;
					}

					scaleFactor = 1.0 / distance;

					if (scaleFactor > maximum || scaleFactor < 1.0 / maximum)
					{
						return true;
					}

					// In the 0.5 to 2 range, parameters above 1.2 or below 0.8 still count when a
					// shorter alternative connection exists or the edge on that side exceeds
					// Maximum3DEdgeLength.
					if (distance > 1.2)
					{
						double dist = cwPolyEdge.StartPoint.DistanceBetween(polyEdge.EndPoint);

						if (cwPolyEdge.StartPoint.DistanceBetween(polyEdge.CCWPolyEdge.EndPoint) < dist)
						{
							return true;
						}

						if (polyEdge.CWPolyEdge.Length() > Maximum3DEdgeLength)
						{
							return true;
						}
					}

					if (distance < 0.8)
					{
						double dist = polyEdge.EndPoint.DistanceBetween(cwPolyEdge.StartPoint);

						if (polyEdge.EndPoint.DistanceBetween(cwPolyEdge.CWPolyEdge.StartPoint) < dist)
						{
							return true;
						}

						if (polyEdge.Length() > Maximum3DEdgeLength)
						{
							return true;
						}
					}

					return false;
				}
			}

			if (radiusOfCurvature >= 0.0)
			{
				// Projects polyEdge's end vertex onto the CW edge, with factor 1 minus the
				// parameter. Parameters above 1 give no factor, and any above 0.5 are out of
				// range, e.g. 0.7 gives 0.3 and true.
				if (polyEdge.EndVertex.GetAge() > cwPolyEdge.StartVertex.GetAge())
				{
					IwVector3d endPoint = GetPoint(polyEdge.EndVertex);
					IwVector3d projected = ComputeZeroEdgeNormalEx(cwPolyEdge, endPoint, out double distance);

					if (distance > 1.0)
					{
						return false;
					}

					scaleFactor = 1.0 - distance;

					if (scaleFactor > maximum || scaleFactor < 1.0 / maximum)
					{
						return true;
					}

					if (distance > 0.2)
					{
						double dist = cwPolyEdge.StartPoint.DistanceBetween(polyEdge.EndPoint);

						if (cwPolyEdge.StartPoint.DistanceBetween(polyEdge.CCWPolyEdge.EndPoint) < dist)
						{
							return true;
						}
					}

					if (distance < -0.2)
					{
						double dist = polyEdge.EndPoint.DistanceBetween(cwPolyEdge.StartPoint);

						if (polyEdge.EndPoint.DistanceBetween(cwPolyEdge.CWPolyEdge.StartPoint) < dist)
						{
							return true;
						}
					}

					return false;
				}
			}

			// Reached only with a non-negative radius and equal ages. u and the reversed v are
			// unit edge directions, and their sum bisects the corner at polyEdge's start; a zero
			// sum means the directions cancel and no factor is computed.
			IwVector3d u = FineCurvatureDirection(polyEdge);
			IwVector3d v = FineCurvatureDirection(cwPolyEdge);

			v = -v;
			u.Unitize();
			v.Unitize();

			IwVector3d normal = u + v;
			if (normal.LengthSquared() < 1.0e-24)
			{
				return false;
			}

			normal.Unitize();

			IwVector3d startPoint1 = GetPoint(polyEdge.StartVertex);
			// Both neighbour vertices are located along the bisector from polyEdge's start, and
			// the factor is the ratio of their parameters, e.g. 3 and 1 give 3.
			IwGeometryUtilities.LineClosestPoint(startPoint1, normal, GetPoint(polyEdge.EndVertex), out double polyEdgeParam);
			IwGeometryUtilities.LineClosestPoint(startPoint1, normal, GetPoint(cwPolyEdge.StartVertex), out double cwPolyEdgeParam);

			if (cwPolyEdgeParam < 0.0)
			{
				IwAssert.Fails();
			}

			scaleFactor = polyEdgeParam / cwPolyEdgeParam;

			if (scaleFactor > maximum || scaleFactor < 1.0 / maximum)
			{
				return true;
			}

			return false;
		}

		// ------------------------------------------------------------------------ 
		//  Method -- IsClosed5or6Sided
		// ------------------------------------------------------------------------ 
		public bool IsClosed5or6Sided(IwPolyEdge edge)
		{
			IwPolyLoop polyLoop = edge.PolyLoop;
			int numberOfPolyEdges = polyLoop.GetNumberOfPolyEdges();

			// Only loops of exactly five or six edges are closed here.
			if (numberOfPolyEdges < 5 || numberOfPolyEdges > 6)
			{
				return false;
			}

			IwPolyFace polyFace = edge.PolyFace;
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			polyLoop.GetPolyEdges(polyEdges);

			foreach (IwPolyEdge polyEdge in polyEdges)
			{
				// A valence-2 vertex that is not lamina stops the attempt, and the loop is left as
				// it is.
				if (polyEdge.StartVertex.ComputeValence() == 2)
				{
					if (!polyEdge.StartVertex.IsLaminaVertex())
					{
						return false; // stop
					}
				}
			}

			IwPolyEdge startPolyEdge;
			IwPolyEdge endPolyEdge;

			startPolyEdge = null;
			endPolyEdge = null;

			if (numberOfPolyEdges == 5)
			{
				// The huge starting value is replaced by the first candidate with a smaller angle,
				// so the edge with the smallest positive CCW sector angle is chosen.
				double bestAngle = 1.7976931348623158e+307;
				IwPolyEdge bestPolyEdge = null;
				foreach (IwPolyEdge candidatePolyEdge in polyEdges)
				{
					double angle = ComputePositiveCCWSectorAngle(candidatePolyEdge);
					if (angle < bestAngle)
					{
						bestPolyEdge = candidatePolyEdge;
						bestAngle = angle;
					}
				}

				if (bestPolyEdge != null)
				{
					// The new connection joins the vertices one edge before and one edge after the
					// chosen edge's start, cutting across that corner.
					bool gotit = TryToMakeFace(bestPolyEdge.CWPolyEdge.StartVertex, bestPolyEdge.EndVertex, out startPolyEdge, out endPolyEdge);
				}
			}

			if (numberOfPolyEdges == 6)
			{
				IwPolyEdge bestTwoEdge = null;
				double shortestEdge = 1.7976931348623158e+307;
				foreach (IwPolyEdge candidatePolyEdge in polyEdges)
				{
					// For six edges, the candidate is the chord spanning three edges that has the
					// shortest length; joining its ends splits the hexagon into two four-sided
					// loops.
					double shortness = candidatePolyEdge.StartPoint.DistanceBetween(candidatePolyEdge.CCWPolyEdge.CCWPolyEdge.EndPoint);

					if (shortness < shortestEdge)
					{
						bestTwoEdge = candidatePolyEdge;
						shortestEdge = shortness;
					}
				}

				if (bestTwoEdge != null)
				{
					bool gotit = TryToMakeFace(bestTwoEdge.StartVertex, bestTwoEdge.CCWPolyEdge.CCWPolyEdge.EndVertex, out startPolyEdge, out endPolyEdge);
				}
			}


			// TryToMakeFace leaves the edges null when it finds no connection, and then the loop
			// is reported as not closed.
			if (startPolyEdge != null && endPolyEdge != null)
			{
				startPolyEdge.PolyFace.MakeManifoldEdgeAdvanced(PolyBrep, startPolyEdge, endPolyEdge, false, true, true, out IwPolyEdge finalPolyEdge, out IwPolyLoop finalPolyLoop, out IwPolyFace finalPolyFace, false);

				// The new edge may be replaced during the diamond-pattern glue, so the loops on
				// both of its sides are read from the returned edge and registered as quads.
				finalPolyEdge = GlueForNiceDiamondPattern(finalPolyEdge);
				AddQuadLoop(finalPolyEdge.PolyLoop);
				AddQuadLoop(finalPolyEdge.Radial.PolyLoop);
				return true;
			}

			return false;
		}

		// ========================================================================
		//  Method -- AddQuadLoop
		// ========================================================================
		public void AddQuadLoop(IwPolyLoop quadLoop)
		{
			IwPolyFace polyFace = quadLoop.PolyFace;

			// A face with one loop is the quad itself; a face with more loops has this loop moved
			// into a new face in the same shell, with the same tolerance, so each quad owns its
			// own face.
			if (polyFace.GetNumberOfLoops() == 1)
			{
				AddQuad(polyFace);
				return;
			}

			IwPolyFace newFace = new IwPolyFace(polyFace.Tolerance, null, null, polyFace.PolyShell);

			polyFace.Remove(quadLoop);
			newFace.PostInsert(quadLoop);

			AddQuad(newFace);
		}

		// ========================================================================
		//  Method -- IsSmallClosedLoop
		// ========================================================================
		public bool IsSmallClosedLoop(IwPolyEdge edge)
		{
			// The five- and six-sided case is tried first, then a two-edge loop, then a loop of
			// three or four edges.
			if (IsClosed5or6Sided(edge))
			{
				return true;
			}

			// A two-edge loop is removed. Its loop is isolated if the face is shared, and the
			// radial partners of both edges are saved before the face is deleted. Those partners
			// are then glued directly to each other, closing the slit.
			if (edge.CCWPolyEdge.CCWPolyEdge == edge)
			{
				IwPolyLoop polyLoop = edge.PolyLoop;
				IwPolyFace polyFace = edge.PolyFace;

				IwPolyFace modifiedFace = null;
				if (polyFace.GetNumberOfLoops() > 1)
				{
					IwPolyFace newFace = new IwPolyFace(polyFace.Tolerance, null, null, polyFace.PolyShell);
					polyFace.Remove(polyLoop);
					newFace.PostInsert(polyLoop);
					modifiedFace = newFace;
				}
				else
				{
					modifiedFace = polyFace;
				}

				if (modifiedFace != null)
				{
					IwPolyEdge radialPolyEdge = edge.Radial;
					IwPolyEdge radialPolyEdge1 = edge.CCWPolyEdge.Radial;
					PolyBrep.DeletePolyFace(modifiedFace, false, true, true);

					if (radialPolyEdge != null && radialPolyEdge1 != null)
					{
						PolyBrep.GlueSimple(radialPolyEdge, radialPolyEdge1);
					}
				}
				else
				{
					IwAssert.Fails();
				}

				return true;
			}

			// if one of the next 2 pnle's belongs to the original loop, then
			// ok to glue it into the original loop
			IwPolyEdge startPolyEdge = edge.CCWPolyEdge.CCWPolyEdge;
			// The loop has three edges when the edge two steps ahead returns to edge, and four
			// edges when the edge three steps ahead does; either loop is registered as a quad, and
			// longer loops report false.
			IwPolyEdge endPolyEdge = startPolyEdge.CCWPolyEdge;

			if (startPolyEdge.CCWPolyEdge == edge || endPolyEdge.CCWPolyEdge == edge)
			{
				AddQuadLoop(edge.PolyLoop);
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
