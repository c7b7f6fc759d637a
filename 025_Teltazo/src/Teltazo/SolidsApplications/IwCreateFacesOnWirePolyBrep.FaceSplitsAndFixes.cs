/*
 * Repairs and refines the polygon surface held in Poly, using Mesh only to snap new or moved
 * points onto the reference mesh. FixNonManifoldEdgesAdvanced deletes faces around non-manifold
 * edges, tidies four-triangle shells with CleanupSmallShells, then calls MakeManifoldAgain on the
 * shells chosen by FindNonManifoldShellsToKeep. SplitLargerFaces sends faces of five or more edges
 * to SplitLargerFacesOptimally, which cuts them with new edges and calls itself on pieces still
 * over five edges. Each cut is checked with DoesFaceOverlap and repaired by FixFaceOverlap, which
 * can in turn recurse into itself. The other methods add or remove wire edges, split non-manifold
 * vertices by smoothing, and score face groups at non-manifold edges; most take a snapshot of
 * Poly's lists before editing, so deleted elements are skipped through IsDisposed or a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;


namespace Teltazo.SolidsApplications
{
	partial class IwCreateFacesOnWirePolyBrep
	{
		/// <summary>
		/// Works in three passes. First it deletes faces whose every edge is non-manifold. Next it
		/// runs up to ten rounds, each deleting the single worst face beside a non-manifold edge.
		/// Last it cleans up small shells and rebuilds manifold shells. Regions and shells are
		/// rebuilt between passes, because each deletion changes them.
		/// </summary>
		internal void FixNonManifoldEdgesAdvanced()
		{
			Poly.BuildNonManifoldRegionsAndShells();

			HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();

			IwTArray<IwPolyFace> facesToCheck = Poly.GetPolyFaces();
			// One buffer is reused for every face; GetPolyEdges refills it on each call.
			IwTArray<IwPolyEdge> polyEdgesOfFace = IwPolyEdge.CreateArray();
			foreach(IwPolyFace face in facesToCheck)
			{
				face.GetPolyEdges(polyEdgesOfFace);
				bool allNonManifoldEdge = true;
				foreach(IwPolyEdge edge in polyEdgesOfFace)
				{
					if (!edge.IsNonManifold())
					{
						allNonManifoldEdge = false;
						break;
					}
				}
				// Only one face of a Mate pair is queued. When the face comes first its Mate is
				// not yet in the set, so the face is added; when the Mate comes later, its Mate
				// (this face) is already queued, so the Mate is skipped.
				if (allNonManifoldEdge && !facesToDelete.Contains(face.Mate))
				{
					facesToDelete.Add(face);
				}
			}

			if (facesToDelete.Count > 0)
			{
				Poly.DeleteNonManifoldPolyFaces(facesToDelete);
			}
			// The set is emptied so it can carry one face at a time in the rounds below.
			facesToDelete.Clear();

			IwTArray<IwPolyEdge> radialsOfNonManifoldEdge = IwPolyEdge.CreateArray();

			// Each round deletes at most one face, and the loop stops early once a round finds no
			// candidate, so at most ten faces are removed here.
			for (int iteration=0; iteration<10; iteration++)
			{
				// Edges are fetched again each round because the previous deletion changed the
				// topology.
				IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
				IwPolyFace polyFaceToRemove = null;
				int highestScore = 0;

				foreach (IwPolyEdge edge in polyEdges)
				{
					// Only edges that are non-manifold and are neither manifold, lamina nor wire
					// supply candidate faces.
					if (!edge.IsManifold() && !edge.IsLamina() && !edge.IsWire() && edge.IsNonManifold())
					{
						edge.GetAllNonManifoldRadials(radialsOfNonManifoldEdge);

						foreach (IwPolyEdge radial in radialsOfNonManifoldEdge)
						{
							IwPolyFace face = radial.PolyFace;
							if (face == null)
							{
								// A radial with no face is asserted against and skipped rather
								// than scored.
								IwAssert.Fails();
								continue;
							}

							face.GetPolyEdges(polyEdgesOfFace);
							int nonmanifoldEdgeCount = 0;
							int laminaEdgeCount = 0;
							int manifoldEdgeCount = 0;
							foreach (IwPolyEdge faceEdge in polyEdgesOfFace)
							{
								if (faceEdge.IsManifold())
								{
									manifoldEdgeCount++;
								}
								else if (faceEdge.IsLamina())
								{
									laminaEdgeCount++;
								}
								else if (faceEdge.IsNonManifold())
								{
									nonmanifoldEdgeCount++;
								}
							}
							// Faces with more edges, and more non-manifold or lamina edges, score
							// higher: a triangle with two non-manifold edges and one lamina edge
							// gives 3+2*2+1 = 8, while an all-manifold quad gives 4. Ties keep the
							// first face found, and any face with at least one edge beats the
							// starting score of 0.
							int score = polyEdgesOfFace.Size+2*nonmanifoldEdgeCount+laminaEdgeCount;
							if (score > highestScore)
							{
								polyFaceToRemove = face;
								highestScore = score;
							}
						}
					}
				}
				if (polyFaceToRemove == null)
				{
					break;
				}
				else
				{
					facesToDelete.Clear();
					facesToDelete.Add(polyFaceToRemove);
					Poly.DeleteNonManifoldPolyFaces(facesToDelete);
				}
			}
			Poly.BuildNonManifoldRegionsAndShells();

			// CleanupSmallShells may delete faces of a shell, so shells are rebuilt after this
			// loop.
			foreach(IwPolyShell shell in Poly.GetPolyShells())
			{
				IwTArray<IwPolyFace> facesOfShell = shell.GetPolyFaces();
				CleanupSmallShells(facesOfShell);
			}

			Poly.BuildNonManifoldRegionsAndShells();
			IwTArray<IwPolyShell> shells = Poly.GetPolyShells();

			HashSet<IwPolyShell> shellsToKeep = FindNonManifoldShellsToKeep();
			Poly.MakeManifoldAgain(shellsToKeep);
			shells = Poly.GetPolyShells();
		}

		/// <summary>
		/// Handles a shell of exactly four triangles. It looks for a vertex with six starting edges
		/// whose faces take in three of the shell's faces, leaving one face that does not touch it.
		/// If that vertex projects onto the remaining triangle and lies close to it, the other
		/// three faces are deleted and only the remaining triangle is kept.
		/// </summary>
		internal void CleanupSmallShells(IwTArray<IwPolyFace> facesOfShell)
		{
			if (facesOfShell.Size == 4)
			{
				bool allTriangles = true;
				foreach(IwPolyFace face in facesOfShell)
				{
					if (face.GetNumberOfPolyEdges() != 3)
					{
						allTriangles = false;
						break;
					}
				}

				if (allTriangles)
				{
					IwTArray<IwPolyEdge> polyEdgesOfFace = IwPolyEdge.CreateArray();
					IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
					IwTArray<IwPolyEdge> startingPolyEdges = IwPolyEdge.CreateArray();
					foreach(IwPolyFace face in facesOfShell)
					{
						face.GetPolyEdges(polyEdgesOfFace);
						foreach(IwPolyEdge edge in polyEdgesOfFace)
						{
							edge.StartVertex.GetStartingPolyEdges(startingPolyEdges);

							IwPolyVertex vertex = edge.StartVertex;
							// Only a vertex with exactly six starting edges is tested; every other
							// vertex is passed over.
							if (startingPolyEdges.Size == 6)
							{
								// Faces reached from the vertex are struck off, so the set ends
								// with the faces that do not meet the vertex.
								HashSet<IwPolyFace> facesOfShell2 = facesOfShell.CreateHashSet();
								double maxEdgeLength = 0;
								foreach (IwPolyEdge startingEdge in startingPolyEdges)
								{
									maxEdgeLength = Math.Max(maxEdgeLength, startingEdge.Length());
									if (startingEdge.PolyFace != null)
									{
										if (facesOfShell2.Contains(startingEdge.PolyFace))
										{
											facesOfShell2.Remove(startingEdge.PolyFace);
										}
									}
								}
								if (facesOfShell2.Count == 1)
								{
									foreach (IwPolyFace face2 in facesOfShell2)
									{
										face2.GetPolyEdges(polyEdges);
										IwExtent3d bbox = new IwExtent3d();
										face2.CalculateBoundingBox(ref bbox);
										bool onTriangle = false;
										double pointDistanceSquared = 0;
										IwVector3d closestPoint = default(IwVector3d);
										// All four faces are triangles, so the face's three edges
										// give the three corners of the triangle.
										IwGeometryUtilities.ClosestPointToTriangle(bbox, polyEdges[0].StartPoint,
											polyEdges[1].StartPoint, polyEdges[2].StartPoint,
											vertex.Point,
											ref onTriangle, ref pointDistanceSquared, ref closestPoint);

										double pointDistance = Math.Sqrt(pointDistanceSquared);
										// The distance limit scales with the longest starting
										// edge: if that edge is 2.0, the vertex must fall on the
										// triangle and within 0.2 of it.
										if (onTriangle && pointDistance < maxEdgeLength/10.0)
										{
											IwTArray<IwPolyFace> facesOfShell3 = IwPolyFace.CreateArray();
											facesOfShell3.Append(facesOfShell);
											facesOfShell3.RemoveElement(face2);
											// The method returns right away, since the deleted
											// faces are still in facesOfShell and must not be
											// visited again.
											Poly.DeleteNonManifoldPolyFaces(facesOfShell3);
											return;
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Faces are taken from a snapshot, so faces created by splitting are not revisited here;
		/// the recursion in SplitLargerFacesOptimally handles them. A pentagon is left as it is
		/// when exactly one valence-3 vertex has an angle between 150 and 210 degrees and at least
		/// three vertices have valence 4.
		/// </summary>
		internal void SplitLargerFaces()
		{
			IwTArray<IwPolyFace> facesToCheck = Poly.GetPolyFaces();
			IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();

			int i = 0;
			foreach (IwPolyFace face in facesToCheck)
			{
				i++;
				int edges = face.GetNumberOfPolyEdges();
				if (edges >= 5)
				{
					if (edges == 5)
					{
						face.GetPolyEdges(polyEdges);
						int numCuspVertices = 0;
						int numVertsOfValence4 = 0;

						foreach (IwPolyEdge edge in polyEdges)
						{
							int valence = edge.StartVertex.ComputeValence();
							if (valence == 3)
							{
								IwVector3d normal = edge.PolyFace.GetNormal(true);
								double angle = edge.CalculatePositiveCCWAngleDeg(normal);
								if (angle > 150 && angle < 210)
								{
									numCuspVertices++;
								}
								else
								{
									// Adding 10 makes sure that any valence-3 vertex outside the
									// angle range blocks the skip. For example, one near-straight
									// corner plus three valence-4 vertices counts 1, so the face
									// is skipped; two near-straight corners count 2, so the face
									// is split.
									numCuspVertices += 10;
								}
							}

							if (valence == 4)
							{
								numVertsOfValence4++;
							}
						}
						if (numCuspVertices == 1 && numVertsOfValence4 >= 3)
						{
							continue;
						}
					}
					SplitLargerFacesOptimally(face);
				}
			}
		}

		/// <summary>
		/// Resolves an overlap between two faces. If the larger face has a chord that cuts off one
		/// corner and is already present as an edge, the face is split along that chord and both
		/// pieces are checked again. Otherwise, for faces with the same vertices, opposite normals
		/// delete both faces and glue their neighbours together, while matching normals delete only
		/// the overlapping face.
		/// </summary>
		internal void FixFaceOverlap(IwPolyFace face, IwPolyFace overlapFace)
		{
			IwVector3d normal = face.GetNormal(true);
			IwVector3d overlapNormal = overlapFace.GetNormal(true);
			int numPolyEdges = face.GetNumberOfPolyEdges();
			int numPolyEdgesOverlap = overlapFace.GetNumberOfPolyEdges();
			// After the swap, face is the one with fewer edges. The normals are not swapped, but
			// their dot product below does not depend on order.
			if (numPolyEdges> numPolyEdgesOverlap)
			{
				IwMath.Swap(ref numPolyEdgesOverlap, ref numPolyEdges);
				IwMath.Swap(ref overlapFace, ref face);
			}
			if (numPolyEdgesOverlap > numPolyEdges)
			{
				IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.CreateArray();
				overlapFace.GetPolyEdges(polyEdges);
				foreach (IwPolyEdge edge in polyEdges)
				{
					IwPolyEdge edge2 = edge.CCWPolyEdge;

					IwPolyEdge polyEdgeBetween;
					// This finds an existing edge from this edge's start to the end of the next
					// edge, which would close off a triangle.
					edge.StartVertex.FindPolyEdgeBetween(edge2.EndVertex, out polyEdgeBetween);

					if (polyEdgeBetween!=null)
					{
						if (polyEdgeBetween.IsWire())
						{
							// A wire edge is swapped for its Radial.
							polyEdgeBetween = polyEdgeBetween.Radial;
						}
						IwPolyEdge newPolyEdge0;
						IwPolyLoop newPolyLoop;
						IwPolyFace newPolyFace;
						// The new edge runs from this edge's start to the start of the edge two
						// steps on, which matches the chord found above.
						overlapFace.MakeManifoldEdge(edge, edge.CCWPolyEdge.CCWPolyEdge, 
							false, out newPolyEdge0, out newPolyLoop, out newPolyFace);
						IwPolyEdge radial0 = newPolyEdge0.Radial;
						IwPolyEdge radial1 = polyEdgeBetween.Radial;

						IwPolyFace faceToFixOverlap;
						if (DoesFaceOverlap(overlapFace, out faceToFixOverlap))
						{
							FixFaceOverlap(overlapFace, faceToFixOverlap);
						}

						IwPolyFace faceToFixOverlap2;
						if (DoesFaceOverlap(newPolyFace, out faceToFixOverlap2))
						{
							FixFaceOverlap(newPolyFace,faceToFixOverlap2);
						}

						return;
					}
				}
			}
			if (normal.Dot(overlapNormal) < 0.0) //overlapNormal is flipped wrong way
			{
				if (numPolyEdges == numPolyEdgesOverlap && DoFacesHaveSameVertices(face, overlapFace))
				{
					IwTArray<IwPolyEdge> polyEdges = face.GetPolyEdges();
					IwTArray<IwPolyEdge> polyEdgesOverlap = overlapFace.GetPolyEdges();
					// The radials are gathered before deletion because the faces' own edges
					// disappear along with them. Both arrays have the same size, since the edge
					// counts were checked to be equal.
					for (int i = 0; i < polyEdges.Size; i++)
					{
						polyEdges[i] = polyEdges[i].Radial;
						polyEdgesOverlap[i] = polyEdgesOverlap[i].Radial;
					}
					Poly.DeletePolyFace(face, destroyConnectedWirePolyEdges: true, deleteOrphanVertices: true, deleteOrphanLoops: true);
					Poly.DeletePolyFace(overlapFace, destroyConnectedWirePolyEdges: true, deleteOrphanVertices: true, deleteOrphanLoops: true);
					foreach(IwPolyEdge edge in polyEdges)
					{
						// Deleting with destroyConnectedWirePolyEdges can dispose some radials, so
						// those are skipped.
						if (edge.IsDisposed)
						{
							continue;
						}
						if (!edge.IsWire())
						{
							foreach (IwPolyEdge edge2 in polyEdgesOverlap)
							{
								if (edge2.IsDisposed)
								{
									continue;
								}
								if (!edge2.IsWire())
								{
									// Two edges are glued only when they run in opposite
									// directions between the same two vertices.
									if (edge.StartVertex == edge2.EndVertex && edge.EndVertex == edge2.StartVertex)
									{
										Poly.GlueEdgesSimple(edge, edge2);
									}
								}
							}
						}
					}
				}
				else
				{
					IwAssert.Fails();
					return;
				}
			}
			else //overlapNormal is flipped right way
			{
				if (numPolyEdges == numPolyEdgesOverlap && DoFacesHaveSameVertices(face, overlapFace))
				{
					Poly.DeletePolyFace(overlapFace, destroyConnectedWirePolyEdges: true, deleteOrphanVertices: true, deleteOrphanLoops: true);
				}
				else
				{
					IwAssert.Fails();
				}
			}
		}

		/// <summary>
		/// Returns the closest mesh point found within Mesh.Tolerance, or the input point unchanged
		/// when none is found.
		/// </summary>
		internal IwVector3d DropPointToMesh(IwVector3d origPoint)
		{
			IwVector3d finalPoint = origPoint;
			bool closestPointFound = false;
			IwVector3d closestMeshPoint = default(IwVector3d);
			Mesh.ClosestPoint(finalPoint, Mesh.Tolerance, ref closestPointFound, ref closestMeshPoint);
			if (closestPointFound)
			{
				finalPoint = closestMeshPoint;
			}

			return finalPoint;
		}

		/// <summary>
		/// Inserts a vertex at the edge's parameter 0.5, moved onto the mesh in the same way as
		/// DropPointToMesh; the new edge and vertex it returns are not used.
		/// </summary>
		internal void SplitEdgeAndDropPoint(IwPolyEdge edgeToSplit)
		{
			IwVector3d midPoint = edgeToSplit.Evaluate(0.5);

			bool closestPointFound = false;
			IwVector3d closestMeshPoint = default(IwVector3d);
			Mesh.ClosestPoint(midPoint, Mesh.Tolerance, ref closestPointFound, ref closestMeshPoint);
			if (closestPointFound)
			{
				midPoint = closestMeshPoint;
			}

			IwPolyEdge newPolyEdge;
			IwPolyVertex midVertex;
			Poly.MakeVertexSplitPolyEdge(edgeToSplit, midPoint, out newPolyEdge, out midVertex);
		}

		/// <summary>
		/// Compares the faces by membership only: equal vertex counts, and every vertex of
		/// otherFace appears in face. Order and orientation are ignored, so faces that wind in
		/// opposite directions still match.
		/// </summary>
		internal bool DoFacesHaveSameVertices(IwPolyFace face, IwPolyFace otherFace)
		{
			IwTArray<IwPolyVertex> polyVerticesOfFace = IwPolyVertex.CreateArray();
			face.GetPolyVertices(polyVerticesOfFace);

			IwTArray<IwPolyVertex> polyVerticesOfOtherFace = IwPolyVertex.CreateArray();
			otherFace.GetPolyVertices(polyVerticesOfOtherFace);

			if (polyVerticesOfFace.Size != polyVerticesOfOtherFace.Size)
			{
				return false;
			}

			foreach(IwPolyVertex polyVertex in polyVerticesOfOtherFace)
			{
				if (!polyVerticesOfFace.DoesContainElement(polyVertex))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Has three paths. A face more than 30 degrees from flat is triangulated. A hexagon with
		/// two sharp cusps that are not opposite each other gets one extra vertex and is retried.
		/// Any other face is cut from a chosen edge's start to the start of the edge three steps
		/// on; for example, hexagon v0..v5 becomes v0v1v2v3 and v3v4v5v0. Each piece is then
		/// checked for overlap, and a long new chord is split.
		/// </summary>
		internal void SplitLargerFacesOptimally(IwPolyFace face)
		{
			IwTArray<IwPolyEdge> polyEdges = face.GetPolyEdges();
			IwPolyEdge edgeWithBestScore = null;
			double bestAngleScore = 0;
			IwVector3d normal = face.GetNormal(true);

			if (face.ComputeFlatnessAngle()>30)
			{
				IwTArray<IwPolyFace> newFaces = IwPolyFace.CreateArray();
				face.TriangulateOptimally(newFaces);
				// The original face is kept by triangulation, so it is added to the list and
				// checked too.
				newFaces.Add(face);
				foreach(IwPolyFace newFace in newFaces)
				{
					IwPolyFace faceToFixOverlap;
					if (DoesFaceOverlap(newFace, out faceToFixOverlap))
					{
						FixFaceOverlap(newFace, faceToFixOverlap);
					}
				}
				return;
			}

			int numVerticesOfValence4 = 0;
			int numCuspVertices = 0;
			IwPolyEdge sharpEdgePolyEdge = null;
			IwPolyEdge sharpEdgePolyEdge2 = null;

			for (int i = 0; i < polyEdges.Size; i++)
			{
				IwPolyEdge edge = polyEdges[i];
				int edgeValence = edge.StartVertex.ComputeValence();
				// A cusp counts here only when its angle is over 135 degrees; the first two such
				// edges are remembered.
				if (edgeValence == 3) //cusp
				{
					double angle = edge.CalculatePositiveCCWAngleDeg();
					if (angle > 135)
					{
						if (sharpEdgePolyEdge==null)
						{
							sharpEdgePolyEdge = edge;
						}
						else
						{
							sharpEdgePolyEdge2 = edge;
						}
						numCuspVertices++;
					}
				}
				else if (edgeValence == 4)
				{
					numVerticesOfValence4++;
				}

				IwPolyEdge secondEdge = edge.CCWPolyEdge.CCWPolyEdge; //2 away
				// This sum picks where to cut. For example, angles of 170 and 160 give 330, which
				// beats 150 and 140 giving 290.
				double score = edge.CalculatePositiveCCWAngleDeg() + secondEdge.CalculatePositiveCCWAngleDeg();
				if (score > bestAngleScore)
				{
					bestAngleScore = score;
					edgeWithBestScore = edge;
				}
			}

			// When numCuspVertices is 2, both sharp edges are set. The final test skips hexagons
			// whose two cusps are exactly three edges apart.
			if (polyEdges.Size==6 && numCuspVertices==2 && numVerticesOfValence4==4
				&& sharpEdgePolyEdge.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge != sharpEdgePolyEdge2)
			{
				IwPolyEdge splittableEdge = sharpEdgePolyEdge.CCWPolyEdge.CCWPolyEdge;
				IwPolyEdge splittableEdge2 = sharpEdgePolyEdge2.CCWPolyEdge.CCWPolyEdge;

				if (splittableEdge.Length() > splittableEdge2.Length())
				{
					SplitEdgeAndDropPoint(splittableEdge);
				}
				else
				{
					SplitEdgeAndDropPoint(splittableEdge2);
				}
				// The extra vertex makes the face a heptagon, so the retry takes the general split
				// rather than this branch.
				SplitLargerFacesOptimally(face);
				return;
			}

			// No edge is chosen only when no score is above 0, for example when the face has no
			// edges.
			if (edgeWithBestScore == null)
			{
				IwAssert.Fails();
				return;
			}
			IwPolyEdge opposingPolyEdge = edgeWithBestScore.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;
			IwPolyEdge newOpposingPolyEdge;
			IwPolyLoop newPolyLoop;
			IwPolyFace newPolyFace;
			face.MakeManifoldEdge(edgeWithBestScore, opposingPolyEdge,
				false, out newOpposingPolyEdge,
				out newPolyLoop, out newPolyFace);

			IwPolyFace faceOverlap;
			if (DoesFaceOverlap(face, out faceOverlap))
			{
				FixFaceOverlap(face, faceOverlap);
			}

			// Fixing the overlap of face can dispose the new face, so it is checked before use.
			if (newPolyFace != null && !newPolyFace.IsDisposed)
			{
				IwPolyFace faceOverlap2;
				if (DoesFaceOverlap(newPolyFace, out faceOverlap2))
				{
					FixFaceOverlap(newPolyFace, faceOverlap2);
				}
			}
			if (!newOpposingPolyEdge.IsDisposed)
			{
				// For example, with MaximumEdgeLength 1.0, a chord longer than 1.2 is split at its
				// snapped midpoint. This runs before the edge counts below are checked.
				if (newOpposingPolyEdge.Length() > MaximumEdgeLength * 1.2)
				{
					SplitEdgeAndDropPoint(newOpposingPolyEdge);
				}
			}

			if (newPolyFace != null && !newPolyFace.IsDisposed && newPolyFace.GetNumberOfPolyEdges() > 5)
			{
				SplitLargerFacesOptimally(newPolyFace);
			}

			if (face.GetNumberOfPolyEdges() > 5)
			{
				SplitLargerFacesOptimally(face);
			}
		}


		/// <summary>
		/// Removes wire edges in two cases. A wire pair is removed when neither of its vertices has
		/// another non-manifold edge. A wire pair is also removed when it runs beside one other
		/// edge between the same two vertices. Deleted edges and their radials are recorded so the
		/// snapshot loop skips them.
		/// </summary>
		internal void RemoveWiresBetweenVerticesAlreadyConnected()
		{
			IwTArray<IwPolyEdge> startingEdges = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> startingEdgesEnd = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> polyEdgesBetween = IwPolyEdge.CreateArray();
			IwTArray<IwPolyEdge> edges = Poly.GetPolyEdges();
			HashSet<IwPolyEdge> alreadyDeletedEdges = new HashSet<IwPolyEdge>();

			foreach (IwPolyEdge edge in edges)
			{
				if (alreadyDeletedEdges.Contains(edge) || edge.IsDisposed)
				{
					continue;
				}
				IwPolyVertex v0 = edge.StartVertex;
				IwPolyVertex v1 = edge.EndVertex;
				v0.FindOrientedPolyEdgesBetween(v1, polyEdgesBetween);

				if (edge.IsWire() && edge.Radial.IsWire())
				{
					v0.GetStartingPolyEdges(startingEdges);
					bool otherEdgesInVertexes = false;
					foreach (IwPolyEdge startingEdge in startingEdges)
					{
						if (startingEdge != edge && !startingEdge.IsManifold())
						{
							otherEdgesInVertexes = true;
						}
					}
					bool otherEdgesInVertexes2 = false;
					v1.GetStartingPolyEdges(startingEdgesEnd);
					foreach (IwPolyEdge startingEdge in startingEdgesEnd)
					{
						// At v1 the wire arrives rather than starts, so its partner is found as
						// the starting edge whose Radial is edge.
						if (startingEdge.Radial != edge && !startingEdge.IsManifold())
						{
							otherEdgesInVertexes2 = true;
						}
					}

					if (!otherEdgesInVertexes && !otherEdgesInVertexes2)
					{
						alreadyDeletedEdges.Add(edge);
						alreadyDeletedEdges.Add(edge.Radial);
						Poly.DeleteWireEdge(edge);
						continue;
					}
				}

				// For example, a face edge v0→v1 together with a wire v0→v1 gives two edges, and
				// the wire is the one deleted; three or more edges between the vertices are only
				// asserted against.
				if (polyEdgesBetween.Size > 1)
				{
					if (polyEdgesBetween.Size==2)
					{
						IwPolyEdge wire = polyEdgesBetween[0];
						if (!wire.IsWire())
						{
							wire = polyEdgesBetween[1];
						}
						if (wire.IsWire() && wire.Radial.IsWire())
						{
							alreadyDeletedEdges.Add(wire);
							alreadyDeletedEdges.Add(wire.Radial);
							Poly.DeleteWireEdge(wire);
							continue;
						}
						else
						{
							IwAssert.Fails("RemoveWiresBetweenVerticesAlreadyConnected");
						}
					}
					else
					{
						IwAssert.Fails("RemoveWiresBetweenVerticesAlreadyConnected");
					}
				}
			}
		}

		/// <summary>
		/// Only checks: every overlap found raises an assertion, and no face is changed.
		/// </summary>
		internal void ValidateOverlappingFaces()
		{
			foreach(IwPolyFace face in Poly.GetPolyFaces())
			{
				IwPolyFace overlapFace;
				if (DoesFaceOverlap(face, out overlapFace))
				{
					IwAssert.Fails();
				}
			}
		}

		/// <summary>
		/// For faces of four or more edges, a corner is cut off when the edge's start lies closer
		/// to the next edge's end than the shortest of the previous, this and next edges. For
		/// example, with edges of 1.0, 1.2 and 0.9 and a gap of 0.5, the triangle is split off. No
		/// edge is added if one already joins those vertices, and at most one cut is made per face.
		/// </summary>
		internal void FixReallyBadlyFormedQuadsAndNGons()
		{
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> polyFaces = Poly.GetPolyFaces();
			foreach (IwPolyFace face in polyFaces)
			{
				face.GetPolyEdges(polyEdges);
				if (polyEdges.Size < 3)
				{
					IwAssert.Fails("Degenerate Face found in FixReallyBadlyFormedQuadsAndNGons");
				}
				if(polyEdges.Size>3)
				{
					foreach(IwPolyEdge edge in polyEdges)
					{ 
						double edgeLength = edge.Length();
						IwPolyEdge edgeCCW = edge.CCWPolyEdge;
						double edgeLengthCCW = edgeCCW.Length();

						double distA = edge.StartPoint.DistanceBetween(edgeCCW.EndPoint);
						double edgeLengthCW = edge.CWPolyEdge.Length();
						if (distA < Math.Min(edgeLengthCW, Math.Min(edgeLength, edgeLengthCCW)))
						{
							IwPolyEdge poly;
							edge.StartVertex.FindPolyEdgeBetween(edgeCCW.CCWPolyEdge.StartVertex, out poly);
							if (poly==null)
							{
								IwPolyEdge newPolyEdge;
								IwPolyLoop newPolyLoop;
								IwPolyFace newPolyFace;
								face.MakeManifoldEdge(edge, edgeCCW.CCWPolyEdge,
									false, out newPolyEdge,
									out newPolyLoop, out newPolyFace);
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Separates a vertex shared by several face disks, provided every disk bounds an open
		/// region. Each disk gets its own vertex, moved 75 percent of the way toward the average
		/// end point of its edges and then dropped onto the mesh. For example, a vertex at the
		/// origin whose end points average (2,0,0) moves to (1.5,0,0).
		/// </summary>
		internal void FixNonManifoldVerticesBySmoothing()
		{
			IwTArray<IwPolyVertex> vertices = Poly.GetPolyVertices();
			IwPolyVertex.CreateArray();

			var faceDisks = new IwTArray<IwTArray<IwPolyEdge>>();
			var facesManifold = new IwTArray<bool>(); // do faces along face disk bound an open region?
			foreach (IwPolyVertex vertex in vertices)
			{
				vertex.GetConnectedFaceDisksAtVertex(false, faceDisks, facesManifold);
				if (faceDisks.Size > 1)
				{
					bool allManifold = true;
					foreach (var manifold in facesManifold)
					{
						if (!manifold)
						{
							allManifold = false;
						}
					}
					if (!allManifold)
					{
						continue;
					}

					// All positions are computed before any vertex moves, so each disk blends from
					// the vertex's original point.
					IwTArray<IwVector3d> newPositions = IwVector3d.CreateArray();
					for (int i = 0; i < faceDisks.Size; i++)
					{
						IwTArray<IwPolyEdge> faceDisk = faceDisks[i];
						IwVector3d avg = IwVector3d.Zero;
						foreach (IwPolyEdge polyEdge in faceDisk)
						{
							avg += polyEdge.EndPoint;
						}
						const double smoothing = .75;  // smooth between 0.0 (no smoothing) and 1.0 (fully smoothed)
						IwVector3d newPosition = ((1 - smoothing) * vertex.Point) + (smoothing * avg / faceDisk.Size);
						newPosition = DropPointToMesh(newPosition);
						newPositions.Add(newPosition);
					}

					for (int i = 0; i < faceDisks.Size; i++)
					{
						IwTArray<IwPolyEdge> faceDisk = faceDisks[i];
						if (i == 0)
						{
							vertex.Point = newPositions[i]; // simply move the original vertex
						}
						else
						{
							// Every disk after the first gets a new vertex, and its edges are
							// moved from the old start vertex onto that new vertex.
							IwPolyVertex duplicateVertex = new IwPolyVertex(newPositions[i], vertex.Tolerance);
							Poly.VertexListHead.PostInsert(duplicateVertex);
							foreach (IwPolyEdge faceBoundingEdge in faceDisk)
							{
								faceBoundingEdge.StartVertex.RemovePolyEdge(faceBoundingEdge);
								duplicateVertex.AddPolyEdge(faceBoundingEdge);
							}
						}
					}
					Poly.ValidatePointers(true);
				}

				// The disk arrays are disposed for each vertex before
				// GetConnectedFaceDisksAtVertex refills the list.
				faceDisks.DisposeContents();
			}
		}

		/// <summary>
		/// Gathers the end vertices of lamina edges; the set keeps each vertex once. For each pair
		/// closer than maxDistance, a wire edge is created when the pair shares neither an edge nor
		/// a face. Every pair is tested once, so the work grows with the square of the vertex
		/// count.
		/// </summary>
		internal void FindAndConnectLaminaVertices(double maxDistance)
		{
			HashSet<IwPolyVertex> vertexesConnectToNonManifold = new HashSet<IwPolyVertex>();
			IwTArray<IwPolyEdge> polyEdges = Poly.GetPolyEdges();
			foreach (IwPolyEdge edge in polyEdges)
			{
				if (edge.IsLamina())
				{
					vertexesConnectToNonManifold.Add(edge.StartVertex);
					vertexesConnectToNonManifold.Add(edge.EndVertex);
				}
			}

			IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>(vertexesConnectToNonManifold);
			IwTArray<IwPolyEdge> polyEdgesBetween = IwPolyEdge.CreateArray();
			IwTArray<IwPolyFace> polyFacesBetween = IwPolyFace.CreateArray();

			for (var i = 0; i < polyVertices.Size; i++)
			{
				IwPolyVertex polyVertex = polyVertices[i];
				for (var j = i + 1; j < polyVertices.Size; j++)
				{
					IwPolyVertex polyVertex2 = polyVertices[j];
					if (polyVertex != polyVertex2)
					{
						if (polyVertex.Point.DistanceBetween(polyVertex2.Point) < maxDistance)
						{
							polyVertex.FindPolyEdgesBetween(polyVertex2, polyEdgesBetween);
							if (polyEdgesBetween.Size == 0)
							{
								polyVertex.FindPolyFacesBetween(polyVertex2, polyFacesBetween);
								if (polyFacesBetween.Size == 0)
								{
									IwPolyEdge newEdge;
									IwPolyEdge newEdgeMate;
									Poly.CreateWireEdge(polyVertex.Point, polyVertex2.Point, polyVertex, polyVertex2, out newEdge, out newEdgeMate);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns one score per group, in input order. For each non-manifold edge of a group's
		/// faces, it adds the angle in degrees between the edge's negated binormal and the binormal
		/// of each other radial whose face lies in no group. Faces in any group are gathered first,
		/// so radials in other groups are left out as well.
		/// </summary>
		internal IwTArray<double> ComputeNonManifoldQualityScore(IwTArray<IwTArray<IwPolyFace>> insideFaceGroups)
		{
			IwTArray<double> scoreList = new IwTArray<double>();
			HashSet<IwPolyFace> allFaces = new HashSet<IwPolyFace>();
			foreach(IwTArray<IwPolyFace> facesToChange in insideFaceGroups)
			{
				foreach (IwPolyFace iface in facesToChange)
				{
					iface.GetNormal(true);
					allFaces.Add(iface);
				}
			}

			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> polyEdgesOfFace = new IwTArray<IwPolyEdge>();
			foreach (IwTArray<IwPolyFace> facesToChange in insideFaceGroups)
			{
				double score = 0;
				foreach (IwPolyFace iface in facesToChange)
				{
					iface.GetPolyEdges(polyEdgesOfFace);
					foreach (IwPolyEdge polyEdge in polyEdgesOfFace)
					{
						if (polyEdge.IsNonManifold())
						{
							polyEdge.GetAllRadials(polyEdges);
							IwVector3d normal = -polyEdge.ComputeBinormal();
							foreach (IwPolyEdge edge in polyEdges)
							{
								if (edge != polyEdge)
								{
									if (!allFaces.Contains(edge.PolyFace))
									{
										edge.PolyFace.GetNormal(true);
										IwVector3d normal2 = edge.ComputeBinormal();

										double angle = normal2.AngleBetweenInDegrees(normal);
										score += angle;
									}
								}
							}
						}
					}
				}
				scoreList.Add(score);
			}
			return scoreList;
		}

	}
}
