/*
 * Cleans up a poly brep made by quad wrapping, using the mesh it wraps. Each pass looks for face
 * patterns such as pentagons with a T-vertex, faces with six or more edges, flat fans, obtuse
 * triangles and pairs of triangles, then splits, merges, flips or smooths them in place on the
 * brep passed in. The passes share no state of their own: each takes the brep, and where new
 * points are needed, the mesh. Many of them change the brep while walking its face or edge lists,
 * so they skip disposed items and check each face's edge count again before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Adjacency;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
	/// <summary>
	/// Contains algorithms related to cleaning up quad wrap artifacts.
	/// </summary>
	public partial class IwQuadWrapCleanup
	{
		#region Private (Other) Helper Functions
		/// <summary>
		/// CapPentagonCentroid steps two edges at a time, five times, so this fits a five-sided
		/// face: each edge is split once at its midpoint projected onto the mesh, giving ten edges,
		/// and then the middle is capped. edge1 keeps the new edge from the last split.
		/// </summary>
		internal static void SplitFaceAtEdgeMidpoints(IwPolyFace face, IwPolyBrep result, IwMesh mesh)
		{
			var faceEdges = face.GetPolyEdges();
			IwPolyEdge edge1 = null;
			foreach (var polyEdge in faceEdges)
			{
				IwVector3d midPoint = polyEdge.Evaluate(0.5);
				midPoint = ProjectToMeshAlongFaceNormal(midPoint, polyEdge, mesh);
				IwPolyVertex vertex1;
				result.MakeVertexSplitPolyEdge(polyEdge, midPoint, out edge1, out vertex1);
				// A failed split stops the whole step, but splits already made stay in the brep.
				if (edge1 == null)
				{
					IwAssert.Fails();
					return;
				}
			}

			// removeList and factor are shared by every TryFixFaceTVertex call below.
			CapPentagonCentroid(edge1, result, mesh);
			var removeList = IwPolyEdge.CreateArray();
			double factor = 0.0;
			foreach (var polyEdge in faceEdges)
			{
				// check is the neighbouring face's side of each original edge, so the neighbour
				// that now carries a new midpoint vertex is the one passed on.
				IwPolyEdge check = polyEdge.Radial;
				// Two CCW steps around the neighbour lead to an edge whose far-side face is also
				// passed on when it has five edges.
				IwPolyEdge check2 = check.CCWPolyEdge.CCWPolyEdge;
				if (check2.IsManifold())
				{
					IwPolyEdge check3 = check2.Radial;
					if (check3.PolyFace.GetNumberOfPolyEdges() == 5)
					{
						bool doneResult = TryFixFaceTVertex(check3.PolyFace, result, mesh, removeList, factor);
					}
				}
				bool done = TryFixFaceTVertex(check.PolyFace, result, mesh, removeList, factor);
			}
		}

		/// <summary>
		/// edge and its four partners are every second edge of the face, so their start vertices
		/// are five evenly spaced corners. The largest length among edge, edge2, edge4 and edge5
		/// (edge3 is left out) limits the mesh search for the centre point.
		/// </summary>
		internal static void CapPentagonCentroid(IwPolyEdge edge, IwPolyBrep result, IwMesh mesh)
		{
			IwPolyEdge edge2 = edge.CCWPolyEdge.CCWPolyEdge;
			IwPolyEdge edge3 = edge2.CCWPolyEdge.CCWPolyEdge;
			IwPolyEdge edge4 = edge3.CCWPolyEdge.CCWPolyEdge;
			IwPolyEdge edge5 = edge4.CCWPolyEdge.CCWPolyEdge;
			IwPolyFace face = edge.PolyFace;
			double mag1 = System.Math.Max(edge.Length(), edge2.Length());
			double mag2 = System.Math.Max(edge4.Length(), edge5.Length());
			mag1 = System.Math.Max(mag1, mag2);
			// The centre is the plain average of the five start points. The direction used to
			// search the mesh is the unitized sum of the five vertex normals; a zero sum stays
			// zero.
			IwVector3d sumPoint = (edge.StartPoint + edge2.StartPoint + edge3.StartPoint + edge4.StartPoint + edge5.StartPoint) / 5.0;
			IwVector3d sumNormal = edge.StartVertex.ComputeAverageNormal(true) + edge2.StartVertex.ComputeAverageNormal(true) + edge3.StartVertex.ComputeAverageNormal(true) +
				edge4.StartVertex.ComputeAverageNormal(true) + edge5.StartVertex.ComputeAverageNormal(true);
			sumNormal.UnitizeIfNonZero();
			sumPoint = FindNearestMeshHit(sumPoint, sumNormal, mesh, mag1);
			IwPolyVertex newVertex;
			IwPolyEdge newEdge;
			IwPolyFace f1, f2, f3, f4;
			IwPolyEdge e1;
			IwPolyLoop l1;
			// The centre vertex starts as a lone vertex loop inside the face, and the first spoke
			// joins it to edge.
			face.MakeSingleVertexLoop(sumPoint, edge.Tolerance, out newVertex, out e1, out l1);
			face.MakeEdgeToSingleVertexLoop(edge, newVertex, out newEdge);
			// Three clockwise steps back from edgeK cross two boundary edges and reach the spoke
			// made just before, so each call adds one spoke and cuts one four-sided face off the
			// rest. The five spokes together leave five quads.
			face.MakeManifoldEdge(edge2, edge2.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out e1, out l1, out f1, false);
			if (f1 == null)
			{
				IwAssert.Fails();
			}
			edge3.PolyFace.MakeManifoldEdge(edge3, edge3.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out e1, out l1, out f2, false);
			if (f2 == null)
			{
				IwAssert.Fails();
				return;
			}
			edge4.PolyFace.MakeManifoldEdge(edge4, edge4.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out e1, out l1, out f3, false);
			if (f3 == null)
			{
				IwAssert.Fails();
				return;
			}
			edge5.PolyFace.MakeManifoldEdge(edge5, edge5.CWPolyEdge.CWPolyEdge.CWPolyEdge, false, out e1, out l1, out f4, false);
			if (f4 == null)
			{
				IwAssert.Fails();
				return;
			}
		}

		/// <summary>
		/// Repeatedly collapses faces that have six or more edges.
		/// </summary>
		/// <param name="polyBrep"></param>
		/// <param name="mesh"></param>
		internal static void SplitLargeFaces(IwPolyBrep polyBrep, IwMesh mesh)
		{
			var faces = IwPolyEdge.CreateArray();
			var removeList = IwPolyEdge.CreateArray();
			// Runs at most five passes and stops early once a pass finds no face with six or more
			// edges. Faces disposed in an earlier pass are skipped.
			for (int j = 0; j < 5; j++)
			{
				bool clean = true;
				foreach (var face in polyBrep.GetPolyFaces())
				{
					if (face.IsDisposed) continue;
					if (face.GetNumberOfPolyEdges() >= 6)
					{
						clean = false;
						CollapseTriangleCorners(face, polyBrep, mesh);
					}
				}
				if (clean) break;
			}
		}

		/// <summary>
		/// Detects quads next to a valence three / valence five edge whose surrounding faces are flat,
		/// removes the edges of the valence three vertex and collapses the merged face.
		/// </summary>
		/// <param name="result">the poly brep that contains the face </param>
		/// <param name="mesh"></param>
		/// <param name="maxCrossAngle">Maximum allowable angle between neighbouring faces</param>
		internal static void RemoveFlatQuadEdges(IwPolyBrep result, IwMesh mesh, double maxCrossAngle)
		{
			var polyEdges = IwPolyEdge.CreateArray();
			var vs = IwPolyEdge.CreateArray();
			foreach (var face in result.GetPolyFaces())
			{
				if (face.IsDisposed) continue;
				switch (face.GetNumberOfPolyEdges())
				{
					case 4:
						{
							// polyEdges is reused for each quad, and edges already disposed by an
							// earlier removal in this loop are skipped.
							face.GetPolyEdges(polyEdges);
							foreach (var polyEdge in polyEdges)
							{
								if (polyEdge.IsDisposed) continue;
								int valence = polyEdge.StartVertex.ComputeValence();
								int valence2 = polyEdge.EndVertex.ComputeValence();
								// Only an edge joining a valence-3 vertex to a valence-5 vertex
								// qualifies, and vs gets the edges that start at the valence-3
								// end.
								if (valence == 3 && valence2 == 5)
								{
									polyEdge.StartVertex.GetStartingPolyEdges(vs);
								}
								else if (valence == 5 && valence2 == 3)
								{
									polyEdge.EndVertex.GetStartingPolyEdges(vs);
								}
								else
									continue;
								// final is taken before removal because vs[0] is disposed
								// afterwards, while its CCW neighbour lies on the boundary of the
								// merged face.
								var final = vs[0].CCWPolyEdge;
								bool flatAngleCheck = true;
								// v, v.CCW, v.CCW.CCW and v.CW are all four edges of a quad, so
								// every edge of every face around the vertex must meet its
								// neighbour within maxCrossAngle.
								foreach (var v in vs)
								{
									if (v.PolyFace.GetNumberOfPolyEdges() != 4)
										flatAngleCheck = false;
									var crossAngle = v.CalculateFaceDifferenceRadialAngleInDegrees();
									var crossAngle1 = v.CCWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
									var crossAngle2 = v.CCWPolyEdge.CCWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
									var crossAngle3 = v.CWPolyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
									if (crossAngle > maxCrossAngle || crossAngle1 > maxCrossAngle || crossAngle2 > maxCrossAngle || crossAngle3 > maxCrossAngle)
									{
										flatAngleCheck = false;
									}
								}
								if (flatAngleCheck)
								{
									// Three quads around a valence-3 vertex merge into one face
									// with 3×4−2×3 = 6 edges, which is then passed to
									// CollapseTriangleCorners.
									result.RemoveEdges(vs);
									CollapseTriangleCorners(final.PolyFace, result, mesh);
								}
							}
						}

						break;

					default:
						break;
				}
			}

		}

		internal static IwTArray<IwPolyEdge> FindExtendablePentagons(double maximumNDegrees, IwPolyBrep result)
		{
			IwTArray<IwPolyEdge> ePolyEdges = new IwTArray<IwPolyEdge>();
			// ePolyEdgeSet is built over ePolyEdges, and ePolyEdges gets entries only through
			// AddUnique, so the array returned holds each found edge once.
			var ePolyEdgeSet = new IwHashArray<IwPolyEdge>(ePolyEdges, 20);
			var ePolyFaces = new IwTArray<IwPolyFace>();
			// Pentagons are gathered first so that the face list is fully walked before any edge
			// is looked at.
			foreach (var polyFace in result.GetPolyFaces())
			{
				if (polyFace.GetNumberOfPolyEdges() == 5)
				{
					ePolyFaces.Add(polyFace);
				}
			}
			foreach (var polyFace in ePolyFaces)
			{
				var ePolyEdgeToAdd = FindPentagonSmoothEdge(polyFace, maximumNDegrees);
				if (ePolyEdgeToAdd != null)
					ePolyEdgeSet.AddUnique(ePolyEdgeToAdd);
			}
			return ePolyEdges;
		}

		/// <summary>
		/// A pentagon's interior angles add up to 540 = 180 + 4×90 degrees. The edge is returned
		/// only when one valence-3 corner is nearly flat and the other four are near right angles,
		/// as in a quad with a T-vertex on one side.
		/// </summary>
		internal static IwPolyEdge FindPentagonSmoothEdge(IwPolyFace face, double tol)
		{
			IwTArray<IwPolyEdge> inputEdges = new IwTArray<IwPolyEdge>();
			if (face.GetNumberOfPolyEdges() != 5)
			{
				return null;
			}
			face.GetPolyEdges(inputEdges);
			int fourCount = 0;
			IwPolyEdge candidateEdge = null;
			// Starts the best error at a huge value so that the first corner within tol always
			// becomes the candidate.
			double startingError = 1.7976931348623158e+307;
			foreach (var polyEdge in inputEdges)
			{
				var nbOfEdges = polyEdge.StartVertex.ComputeValence();
				if (nbOfEdges == 3)
				{
					var angle = polyEdge.CalculatePositiveCCWAngleDeg();
					var error = System.Math.Abs(180.0 - angle);
					// Of the valence-3 corners within tol of 180 degrees, the one closest to 180
					// wins.
					if (error < startingError && error < tol)
					{
						startingError = error;
						candidateEdge = polyEdge;
					}
				}
				if (nbOfEdges == 4) fourCount++;
			}
			if (candidateEdge != null)
			{
				var normal = face.GetNormal(true);
				// The winner is measured again against the face normal. Example with tol 10: a
				// corner of 175 passes with error 5, while another corner at 101 is outside 80 to
				// 100 and rejects the face.
				var angle = candidateEdge.CalculatePositiveCCWAngleDeg(normal);
				if (System.Math.Abs(180.0 - angle) < tol)
				{
					foreach (var polyEdge in inputEdges)
					{
						if (polyEdge == candidateEdge) continue;
						var otherAngle = polyEdge.CalculatePositiveCCWAngleDeg(normal);
						if (otherAngle < 90.0 - tol || otherAngle > 90.0 + tol)
						{
							return null;
						}
					}
					return candidateEdge;
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// tVertexEdges gets, without duplicates, the T-vertex edges of pentagons whose valence-3
		/// corner is sharp, under 30 degrees. Pentagons whose edge passes IsCollapsibleEdge are
		/// split instead, and their pieces are checked again until a round splits nothing.
		/// </summary>
		public static void Extend5SidedWithLargeTVertexAngle(double largestAngle,IwPolyBrep result,IwMesh mesh,out IwTArray<IwPolyEdge> tVertexEdges,
			double minSplitEdgeLength)
		{
			tVertexEdges = new IwTArray<IwPolyEdge>();
			var ePolyEdgeSet = new IwHashArray<IwPolyEdge>(tVertexEdges, 20);
			var ePolyFaces = new IwTArray<IwPolyFace>();
			foreach (var polyFace in result.GetPolyFaces())
			{
				if (polyFace.GetNumberOfPolyEdges() == 5)
				{
					ePolyFaces.Add(polyFace);
				}
			}

			// keep going until no face was split; faces created by a split are checked again in the next round
			while (true)
			{
				bool splitFace = false;
				IwTArray<IwPolyFace> splitSortedUniqueList = new IwTArray<IwPolyFace>();
				IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
				foreach (var polyFace in ePolyFaces)
				{
					// A face from the list may have changed its edge count since it was gathered,
					// so it is checked again.
					if (polyFace.GetNumberOfPolyEdges() == 5)
					{
						polyFace.GetPolyEdges(polyEdges);
						int fourCount = 0;
						IwPolyEdge candidateEdge = null;
						foreach (var polyEdge in polyEdges)
						{
							int edgeCountInThisVertex = polyEdge.StartVertex.ComputeValence();
							if (edgeCountInThisVertex == 3)
							{
								candidateEdge = polyEdge;
							}
							if (edgeCountInThisVertex == 4) fourCount++;
						}
						// all other vertices are valence 4
						if (fourCount == 4 && candidateEdge != null)
						{

							// The angle compares the CCW vectors of the candidate and of its
							// clockwise neighbour.
							var early = candidateEdge.CCWVector;
							var early2 = candidateEdge.CWPolyEdge.CCWVector;
							if (early.AngleBetweenInDegrees(early2) < 30)
							{
								var added = ePolyEdgeSet.AddUnique(candidateEdge);
							}
							else if (IsCollapsibleEdge(candidateEdge, minSplitEdgeLength))
							{
								bool result5;
								IwPolyEdge splittingEdge;
								SplitEdgeAndSnap(result, mesh, candidateEdge, out result5, out splittingEdge);
								if (result5)
								{
									splitFace = true;
									splitSortedUniqueList.Add(splittingEdge.PolyFace);
								}
							}
						}
					}
				}
				if (!splitFace)
				{
					break;
				}
				// The next round looks only at the faces that hold a new splitting edge, not at
				// every pentagon again.
				ePolyFaces.ReSet();
				var added2 = ePolyFaces.Append(splitSortedUniqueList);
			}
		}

		internal static void SplitHighValenceTriangles(IwPolyBrep result, IwMesh mesh)
		{
			var polyEdges = result.GetPolyEdges();
			foreach (var polyEdge in polyEdges)
			{
				if (polyEdge.IsDisposed) continue;
				if (polyEdge.IsManifold())
				{
					// Only a manifold edge between two triangles whose ends both have valence
					// above 3 is flipped.
					if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 3 &&
						polyEdge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
					{
						// factor is the crossing angle averaged before the flip. If the flip
						// raises it, the second CollapseCoplanarEdge call flips the new edge
						// again.
						double factor = GetAverageRadialAngle(polyEdge);
						var edge1 = polyEdge.CWPolyEdge;
						var edge2 = polyEdge.Radial.CWPolyEdge;
						double angle1 = edge1.CalculatePositiveCCWAngleDeg();
						double angle2 = edge2.CalculatePositiveCCWAngleDeg();
						int valence = polyEdge.StartVertex.ComputeValence();
						int valence2 = polyEdge.EndVertex.ComputeValence();
						if (valence > 3 && valence2 > 3)
						{
							IwPolyEdge scratch;
							CollapseCoplanarEdge(result, polyEdge, out scratch);
							if (scratch != null)
							{
								double result2Factor = GetAverageRadialAngle(scratch);
								if (factor < result2Factor)
								{
									CollapseCoplanarEdge(result, scratch, out scratch);
								}
							}
						}
					}
				}
			}
		}

		internal static void RemoveFlatValenceFourFans(IwPolyBrep result)
		{
			var polyEdges = result.GetPolyEdges();
			foreach (var polyEdge in polyEdges)
			{
				if (polyEdge.IsDisposed) continue;
				if (polyEdge.IsManifold())
				{
					// Picks a non-lamina valence-4 vertex with a triangle on this edge, then walks
					// the four faces around it through Radial.CCW.
					if (polyEdge.PolyFace.GetNumberOfPolyEdges() == 3 && polyEdge.StartVertex.ComputeValence() == 4)
					{
						if (!polyEdge.StartVertex.IsLaminaVertex())
						{
							var radiate = polyEdge;
							// traverse
							bool xCheck = true;
							for (int i = 0; i < 4; i++)
							{
								// After a failed check, radiate no longer moves and the remaining
								// turns keep xCheck false.
								if (!radiate.IsManifold())
								{
									xCheck = false;
								}
								else if (radiate.PolyFace.GetNumberOfPolyEdges() != 3)
								{
									xCheck = false;
								}
								else if (EdgeFaceNormalAngle(radiate) > 45)
								{
									xCheck = false;
								}
								else
								{
									radiate = radiate.Radial.CCWPolyEdge;
								}
							}
							if (xCheck)
							{
								// When all four triangles are manifold and within 45 degrees, each
								// edge starting at the vertex is removed between coplanar faces,
								// merging the fan.
								var tempArray = IwPolyEdge.CreateArray();
								polyEdge.StartVertex.GetStartingPolyEdges(tempArray);
								foreach (var arrayEdge in tempArray)
								{
									var success = result.RemoveEdgeBetweenCoplanarFaces(arrayEdge, true, null);
								}

							}
						}
					}
				}
			}
		}

		internal static double GetAverageRadialAngle(IwPolyEdge edge)
		{
			// A wire edge has no face, so it scores 0.
			if (edge.IsWire()) return 0;
			double avg = 0;
			int count = 0;
			var edges = IwPolyEdge.CreateArray();
			edge.PolyFace.GetPolyEdges(edges);
			foreach (var polyEdge in edges)
			{
				if (polyEdge.IsManifold())
				{
					avg += polyEdge.CalculateFaceDifferenceRadialAngleInDegrees();
					count++;
				}
			}
			// The shared edge is counted once in its own face's list, once here and once in the
			// radial face's list. With two triangles whose edges are all manifold, that gives
			// seven terms.
			if (edge.IsManifold())
			{
				avg += edge.CalculateFaceDifferenceRadialAngleInDegrees();
				count++;
				edge.Radial.PolyFace.GetPolyEdges(edges);
				foreach (var edge1 in edges)
				{
					if (edge1.IsManifold())
					{
						avg += edge1.CalculateFaceDifferenceRadialAngleInDegrees();
						count++;
					}
				}
			}
			// Returns 0 rather than dividing when no manifold edge was found.
			if (count == 0)
				return 0;
			return avg / count;
		}

		/// <summary>
		/// merge t point
		/// </summary>
		/// <param name="result"></param>
		/// <param name="polyEdge"></param>
		/// <param name="secondResult"></param>
		internal static void CollapseCoplanarEdge(IwPolyBrep result, IwPolyEdge polyEdge, out IwPolyEdge secondResult)
		{
			// Merges the two faces on polyEdge and then joins the merged face across two opposite
			// corners, reported through secondResult. secondResult stays null whenever the step
			// stops early.
			secondResult = null;
			var targetEdge = polyEdge.CCWPolyEdge;
			// A face whose CCW neighbour is the edge itself, its radial or its mate cannot give a
			// proper merged face, so the call stops with a message.
			if (polyEdge == targetEdge || (polyEdge.Radial == targetEdge || polyEdge.Mate == targetEdge))
			{
				IwAssert.Message(DevOnlyStrings.Polygon_IwSubDModeling_BreakPartition_success_Expected_two_triangles_fans_of_partitionable_nature_);
				return;
			}
			// If the corners to be joined already share an edge, the call stops before anything
			// changes, so no duplicate edge is made.
			if (AreVerticesConnected(targetEdge.CCWPolyEdge, polyEdge.Radial.CWPolyEdge))
				return;
			var success = result.RemoveEdgeBetweenCoplanarFaces(polyEdge, true, null);
			if (!success)
				return;
			IwPolyLoop loop;
			IwPolyFace face;
			// targetEdge.CCW and the edge three CCW steps on start at opposite corners of the
			// merged four-sided face.
			targetEdge.PolyFace.MakeManifoldEdge(targetEdge.CCWPolyEdge, targetEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out secondResult, out loop, out face, false);
		}

		internal static bool AreVerticesConnected(IwPolyEdge edge, IwPolyEdge edgeEnd)
		{
			IwPolyEdge newStuff;
			// Only the start vertices of the two edges are compared. FindPolyEdgeBetween returns
			// null in newStuff when no edge links them.
			edge.StartVertex.FindPolyEdgeBetween(edgeEnd.StartVertex, out newStuff);
			if (newStuff != null)
				return true;
			return false;
		}

		internal static void SplitTriangleNeighbors(IwPolyBrep result, double toleranceInDegrees = 60, double smoothTol = 45)
		{
			// The two degree tolerances, 60 and 45 by default, go only to SharpEdgeFinder, which
			// decides the order in which the queued edges come out.
			SharpEdgeFinder lp = new SharpEdgeFinder(toleranceInDegrees, smoothTol);
			// The set holds both half-edges of each pair, so each shared edge is queued at most
			// once, from whichever side comes first.
			var set = new HashSet<IwPolyEdge>();
			foreach (var e in result.GetPolyEdges())
			{
				if (e.IsDisposed) continue;
				if (e.IsManifold())
					if (!set.Contains(e))
					{
						var dis = set.Add(e);
						var dis2 = set.Add(e.Radial);
						if (e.PolyFace.GetNumberOfPolyEdges() == 3)
							if (e.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
							{
								double weight;
								if (!e.IsSubDCrease(out weight))
								{
									lp.Enqueue(e);
								}
							}
					}
			}

			while (lp.CandidateCount > 0)
			{
				var temp = lp.Peek();
				// Each edge is taken off the queue before its removal is tried, so the loop always
				// ends.
				lp.Remove(temp);
				var edge = temp.Edge;

				// Earlier removals can dispose an edge or merge its triangles, so the conditions
				// are checked again before RemoveSmoothQuadWrapEdge.
				if (edge.IsDisposed) continue;
				if (edge.IsManifold())
					if (edge.PolyFace.GetNumberOfPolyEdges() == 3)
						if (edge.Radial.PolyFace.GetNumberOfPolyEdges() == 3)
						{
							bool removed = RemoveSmoothQuadWrapEdge(result, edge);
						}
			}
		}

		internal static void SmoothNonCreaseVertices(IwPolyBrep result, IwMesh mesh)
		{
			IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
			var polyFaces = result.GetPolyFaces();
			HashSet<IwPolyVertex> afterStep1 = new HashSet<IwPolyVertex>();
			HashSet<IwPolyVertex> creaseVertices = new HashSet<IwPolyVertex>();
			// Both ends of every SubD crease edge are held fixed.
			foreach (var polyEdge in result.GetPolyEdges())
			{
				double weight;
				if (polyEdge.IsSubDCrease(out weight))
				{
					var dis = creaseVertices.Add(polyEdge.StartVertex);
					var dis2 = creaseVertices.Add(polyEdge.EndVertex);
				}
			}
			foreach (var face in polyFaces)
			{
				if (face.GetNumberOfPolyEdges() == 3)
				{
					face.GetPolyEdges(edges);
					foreach (var edge in edges)
					{
						// A triangle has at most one corner above 90 degrees, so each triangle
						// adds at most one vertex. The HashSet keeps a vertex shared by several
						// obtuse triangles from being added twice.
						if (edge.CalculatePositiveCCWAngleDeg() > 90.0)
						{
							if (!creaseVertices.Contains(edge.StartVertex))
							{
								var dis = afterStep1.Add(edge.StartVertex);
							}
						}
					}
				}
			}
			IwTArray<IwPolyVertex> newSetArray = new IwTArray<IwPolyVertex>(afterStep1);
			// The chosen vertices are smoothed with the arguments 3 and .5, and then the same
			// vertices go to SmoothTVerticesInPlace against the mesh.
			result.SmoothVertices(newSetArray, null, 3, .5);
			SmoothTVerticesInPlace(result, mesh, newSetArray);
		}
	}
}
