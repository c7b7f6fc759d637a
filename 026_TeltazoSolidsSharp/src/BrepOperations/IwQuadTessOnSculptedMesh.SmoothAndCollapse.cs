using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.BrepOperations
{
	public partial class IwQuadTessOnSculptedMesh : IwQuadTessellatorCommon
	{
		/// <summary>
		///  Collapses a poly vertex in a new position that is bumped out 
		///  of the surrounding quad forming a polar geomtery. If the point is 
		///  in an error state it does not move the vertex.
		/// </summary>
		/// <param name="vertex"></param>
		/// <param name="startingPolyedges"></param>
		private void CollapseIntoPointOnSurface(IwPolyVertex vertex, IwTArray<IwPolyEdge> startingPolyedges,
			IwReferenceGeometryContainer container = null)
		{
			IwTArray<IwPolyEdge> startEdges = startingPolyedges;
			vertex.GetStartingPolyEdges(startEdges);
			// Valence 2 and 4 vertices keep their position; only other valences are relocated.
			if (startEdges.Size == 2 || startEdges.Size == 4)
			{
				return;
			}

			// The plain average of the neighbouring end points is the fallback target when some
			// quad around the vertex is not four-sided.
			IwVector3d sum = new IwVector3d(0, 0, 0);
			foreach (var edge in startEdges)
			{
				sum += GetPoint(edge.EndVertex);
			}

			// A valence of zero cannot reach here, because the early return above accepts only
			// sizes other than 2 and 4; a size of 0 would divide by zero.
			IwVector3d centroid = sum / startEdges.Size;
			bool allQuads = true;  // we should only adjust vertices that have all quads around them.
			int numberQuads = 0;
			IwVector3d newQuadPosition = new IwVector3d(0, 0, 0);   // this is for 3 and 4 valence vertices only, used if allQuads.
			IwVector3d newUVCoords = new IwVector3d(0, 0, 0);

			IwPolyEdge edgeOnLamina = null;
			double distanceOnLamina = 0;
			// Starts near the largest double so the first edge length always replaces it.
			double minimumOtherEdge = 1.7976931348623158e+307;
			foreach (var edge in startEdges)
			{
				double d = edge.Length();
				if (d < minimumOtherEdge)
				{
					minimumOtherEdge = d;
				}

				IwPolyFace face = edge.PolyFace;
				if (face == null)
				{
					continue;
				}

				// Faces that are not quads add nothing to numberQuads or to the quad position
				// sums.
				if (!IsQuadFace(face))
				{
					continue;
				}

				if (face.GetNumberOfPolyEdges() != 4)
				{
					allQuads = false;
				}

				if (edge.Radial != null)
				{
					if (edge.Radial.PolyFace != null)
					{
						if (IsQuadFace(edge.Radial.PolyFace))
						{
							// The last qualifying edge wins, so with several lamina neighbours
							// only one is remembered.
							if (edge.EndVertex.IsLaminaVertex())
							{
								edgeOnLamina = edge;
								distanceOnLamina = GetBoundaryEdgeLength(edge.EndVertex);
							}
						}
					}
				}
				numberQuads++;

				// Walking the quad counter-clockwise from this edge, the three other corners are
				// added, subtracted and added. For a parallelogram a+c-b lands on the corner
				// opposite the far one, so the sum predicts where this vertex would make the quad
				// a parallelogram.
				IwPolyEdge ccw1 = edge.CCWPolyEdge;

				newQuadPosition += GetPoint(ccw1.StartVertex);
				newUVCoords += ccw1.StartPoint;

				IwPolyEdge ccw2 = ccw1.CCWPolyEdge;

				newQuadPosition -= GetPoint(ccw2.StartVertex);
				newUVCoords -= ccw2.StartPoint;


				IwPolyEdge ccw3 = ccw2.CCWPolyEdge;

				newQuadPosition += GetPoint(ccw3.StartVertex);
				newUVCoords += ccw3.StartPoint;
			}

			// No quad around the vertex means there is no target to move toward.
			if (numberQuads == 0)
			{
				// we are exiting early no move.
				return;
			}

			if (allQuads)
			{
				// Averages the per-quad parallelogram predictions. For example, two quads
				// predicting (0,0,2) and (0,0,4) give (0,0,3).
				centroid = newQuadPosition / numberQuads;
			}

			// Computed before the vertex moves; it is used below to detect a degenerate direction.
			IwVector3d vectorFromVertex = centroid - GetPoint(vertex);
			// this is for average valence
			if (numberQuads != 2 || edgeOnLamina == null)
			{
				// This will remove the float, if the mesh has been modified since
				// the quad tess was first created.
				Mesh.ClosestPoint(centroid, .000000000001, out bool goodPoint, 
					out IwVector3d newPosition);
				// If the projection fails, the unprojected centroid is still written to the
				// vertex.
				if (goodPoint)
				{
					centroid = newPosition;
				}
				vertex.Point = centroid;
				return;
			}

			// here we are orthogonal to a face and we want to div by a factor that is
			// distance on the face divided by distance off the face. 
			// The face

			IwPolyVertex otherVertex = edgeOnLamina.GetOtherVertex(vertex);
			// The far end of the lamina edge acts as the pivot that the vertex is scaled about.
			IwVector3d otherPosition = GetPoint(otherVertex);

			IwVector3d currentPosition = GetPoint(vertex);

			// this is the intended distance off the lamina. 
			double distanceOffLamina = otherPosition.DistanceBetween(centroid);

			double distanceOnLamina3d = distanceOnLamina;
			// With no stored boundary length the ratio becomes 1, so the target is the centroid
			// itself.
			if (distanceOnLamina3d == 0)
			{
				// do not have a height type measured from the boundary.
				distanceOnLamina3d = distanceOffLamina;
			}

			/// Generate a new vector for the vertex to move.
			IwVector3d huh = otherVertex.Point;

			IwVector3d newLocation = currentPosition;
			// The sum is centroid - otherPosition. When it is zero the centroid sits on the pivot,
			// so the vertex stays put instead of being scaled along a zero vector.
			if ((vectorFromVertex + (currentPosition - otherPosition)).IsZeroVector() == false)
			{
				// Rescales the pivot-to-centroid direction to the boundary length. For example, a
				// distance off the lamina of 2 and a boundary length of 3 give a factor of 1.5
				// along that direction.
				newLocation = new IwVector3d(otherPosition + (centroid - otherPosition) * (distanceOnLamina3d / distanceOffLamina));
			}

			IwVector3d bump = newLocation - currentPosition;

			IwVector3d newLocation2 = currentPosition + bump;

			// The huge tolerance accepts any nearest point, so the vertex is snapped back to the
			// mesh however far it was pushed.
			Mesh.ClosestPoint(newLocation2, 1.7976931348623158e+307, out bool goodPoint2,
				out IwVector3d newPosition2);
			if (goodPoint2)
			{
				newLocation2 = newPosition2;
			}

			vertex.Point = newLocation2;
		}


		public override void SmoothInteriorVertices(IwTArray<IwPolyVertex> vertices, double convergeDistance,
			IwReferenceGeometryContainer referenceGeometry = null)
		{
			if (InteriorSmoothingEnabled == false)
			{
				return;
			}
			// Every vertex passed in is treated as a boundary vertex, and every other vertex in
			// the brep counts as interior.
			HashSet<IwPolyVertex> hashInterior = new HashSet<IwPolyVertex>();
			HashSet<IwPolyVertex> boundaryVertices = new HashSet<IwPolyVertex>();
			foreach (var vertex in vertices)
			{
				bool isNew = boundaryVertices.Add(vertex);
			}

			foreach (var vertex in PolyBrep.GetPolyVertices())
			{
				if (boundaryVertices.Contains(vertex) == false)
				{
					// so it is not a boundary vertex. 
					bool isnew = hashInterior.Add(vertex);
				}
			}

			// The smoothing pass is run twice; the passed convergence distance and reference
			// geometry are not used here.
			Mesh.PlanarDepthVertexSmoothing(PolyBrep, 4, 4, hashInterior, 1);
			Mesh.PlanarDepthVertexSmoothing(PolyBrep, 4, 4, hashInterior, 1);
		}


		public override void SmoothBoundaryNodes(IwTArray<IwPolyVertex> boundaryVertices, double convergeTolerance,
			IwReferenceGeometryContainer referenceGeometry = null)
		{
			if (BoundarySmoothingEnabled == false)
			{
				return;
			}

			// A single scratch array is shared by every call, and CollapseIntoPointOnSurface
			// refills it per vertex.
			IwTArray<IwPolyEdge> edgeScratchSpace = new IwTArray<IwPolyEdge>();
			bool hasConverged = false;
			int iterations = 0;
			while (!hasConverged)
			{
				iterations++;
				// The iteration cap bounds the loop when the moves never fall under the tolerance.
				if (iterations > MaxBoundarySmoothIterations)
				{
					break;
				}
				hasConverged = true;
				double maxDistance = 0;
				foreach (var vertex in boundaryVertices)
				{
					IwVector3d oldPosition = vertex.Point;
					CollapseIntoPointOnSurface(vertex, edgeScratchSpace, referenceGeometry);
					// Only the largest single move of a sweep decides convergence, so one restless
					// vertex keeps every vertex iterating.
					double distanceVertexMove = oldPosition.DistanceBetween(vertex.Point);
					if (distanceVertexMove > maxDistance)
					{
						maxDistance = distanceVertexMove;
					}
				}
				if (maxDistance > convergeTolerance)
				{
					hasConverged = false;
				}
			}
		}


		/// <summary>
		/// Generates two tarry of PolyVertices.
		/// </summary>
		/// <param name="vertices"></param>
		/// <param name="levels"></param>
		/// <param name="accumVertices"></param>
		/// <param name="accumLaminaVertices"></param>
		private void GetPolyVerticesForLaminaSmoothing(IwTArray<IwPolyVertex> vertices, int levels,
			IwTArray<IwPolyVertex> accumVertices, IwTArray<IwPolyVertex> accumLaminaVertices)
		{
			if (vertices.Size == 0)
			{
				return;
			}

			// Both output arrays are cleared first, and the hash arrays are built over them, so
			// earlier contents never leak into the result.
			accumVertices.ReSet();
			accumLaminaVertices.ReSet();
			IwHashArray<IwPolyVertex> processedVertices = new IwHashArray<IwPolyVertex>(accumVertices, 20);
			IwHashArray<IwPolyVertex> processedLaminaVertices = new IwHashArray<IwPolyVertex>(accumLaminaVertices, 20);

			IwTArray<IwPolyVertex> tempVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> seedVertices = new IwTArray<IwPolyVertex>();
			IwHashArray<IwPolyVertex> processedTemp = new IwHashArray<IwPolyVertex>(seedVertices, 20);

			IwTArray<IwPolyEdge> currentEdges = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
			IwPolyVertex originalVertex = vertices[0];
			// The seeds are only copied forward level by level and are never expanded to
			// neighbours, so each level re-sorts the same vertices.
			int numberOriginalVertices = seedVertices.Append(vertices);

			for (int i = 0; i < levels; i++)
			{
				tempVertices.ReSet();
				int numberNewVertices = tempVertices.Append(seedVertices);
				seedVertices.ReSet();

				foreach (var nv in tempVertices)
				{
					if (nv.IsLaminaVertex())
					{
						accumLaminaVertices.Add(nv);
					}
					else
					{
						// Every vertex that is not a lamina vertex is collected for interior
						// smoothing.
						accumVertices.Add(nv);
					}
				}
			}
		}

		/// <summary>
		/// Smooths the non laminar vertices around the given vertices.
		/// </summary>
		/// <param name="vertices"></param>
		/// <param name="levels"></param>
		private void SmoothInteriorVerticesCaller(IwTArray<IwPolyVertex> vertices, int levels, bool checkForLamina)
		{
			IwTArray<IwPolyVertex> returnVertices = new IwTArray<IwPolyVertex>();
			IwTArray<IwPolyVertex> returnLaminaVertices = new IwTArray<IwPolyVertex>();

			GetPolyVerticesForLaminaSmoothing(vertices, levels,
				returnVertices, returnLaminaVertices);

			if (returnVertices.Size > 0)
			{
				// The tolerance is the minimum edge length divided by the convergence ratio; for
				// example 1.0/10 gives 0.1.
				SmoothInteriorVertices(returnVertices, Minimum3DEdgeLength/SmoothingConvergenceRatio);
				SmoothInteriorVertices(returnVertices, Minimum3DEdgeLength / SmoothingConvergenceRatio);
			}
		}


		private void SmoothInteriorVerticesCaller(IwTArray<IwPolyEdge> edgeArray)
		{
			if (edgeArray.Size == 0)
			{
				return;
			}

			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();

			// Only the start vertex of each edge seeds the smoothing.
			foreach (var edge in edgeArray)
			{
				// choose one of the two vertices to use.

				vertices.Add(edge.StartVertex);
			}

			SmoothInteriorVerticesCaller(vertices, SmoothingVertexLevels, false);
		}

		/// <summary>
		/// This will split the poly vertex the amout of the quad. 
		/// </summary>
		/// <param name="edge"></param>
		/// <param name="vertexPosition"></param>
		/// <param name="newVertex"></param>
		/// <param name="newEdge"></param>
		private void DoSplitPolyVertexAtQuadTransition(IwPolyEdge edge, IwVector3d vertexPosition,
			out IwPolyVertex newVertex, out IwPolyEdge newEdge)
		{
			IwPolyVertex vertex0 = edge.StartVertex;
			IwPolyVertex vertex1 = edge.EndVertex;

			// we want to base the new vertices on the older vertices. 
			// meaning younger vertices are moved.
			// we could use the age versus the stored boundary age here as well.

			if (vertex1.GetAge() > vertex0.GetAge())
			{
				vertex0 = vertex1;
			}

			// it is not going to matter so much which polyvertex 
			edge.PolyFace.MakeVertexSplitPolyEdge(edge, vertexPosition, out newEdge, out newVertex);
			CopyVertexAge(vertex0, newVertex);
			// we want it to be older, so it will be collapsed first.
			newVertex.SetAge(System.Math.Max(edge.StartVertex.GetAge(), vertex1.GetAge()));

			// Age 0 is never given to a new vertex; elsewhere two age-0 vertices are refused for
			// merging.
			if (newVertex.GetAge() == 0)
			{
				newVertex.SetAge(1);
			}
		}


		/// <summary>
		/// This is a better way to simplify the mesh.
		/// </summary>
		/// <param name="edge"></param>
		/// <param name="makeHoleBlacker"></param>
		/// <param name="createdNewQuad">outparam created new quads.</param>
		private void SqueezeOutQuad(IwPolyEdge edge, bool makeHoleBlacker, out bool createdNewQuad)
		{
			// The two split points sit at 1/3 and 2/3 along the edge, giving three equal segments.
			const double portionMoved = 2 / 3.0;
			// now project the points down.
			// 
			IwVector3d moveOnePoint;
			edge.EvaluatePoint(portionMoved, out moveOnePoint);

			IwVector3d moveTwoPoint;
			edge.EvaluatePoint(1 / 3.0, out moveTwoPoint);

			// at least one end should be able to project.
			// maybe there's a better way to decide which normal to use.
			double normalLocation;
			IwVector3d Normal = GetCenteredNormal(edge, true, out normalLocation);
			// the quad normal seems to cause trouble here
			// something is coming out processed, found it it is when the edge being
			// processed is close to deleted geometry. 
			if (Normal.LengthSquared() < 1e-24)
			{
				createdNewQuad = false;
				return;
			}

			double edgeLength = edge.Length();
			IwVector3d moveOnePointUp;
			// Both points must be projectable within a third of the edge length before any
			// topology changes, so a failure leaves the mesh untouched.
			if (Mesh.CanProjectPointWithNormalUpDown(moveOnePoint, Normal, edgeLength / 3, out moveOnePointUp) ==
				false)
			{
				createdNewQuad = false;
				return;
			}

			IwVector3d moveTwoPointUp;
			if (Mesh.CanProjectPointWithNormalUpDown(moveTwoPoint, Normal, edgeLength / 3, out moveTwoPointUp) ==
				false)
			{
				createdNewQuad = false;
				return;
			}

			ClearBoundaryEdgeLength(edge);

			IwPolyEdge secondEdge = edge.CCWPolyEdge.CCWPolyEdge;

			// These distances are measured before the splits, while secondEdge is still the edge
			// opposite in the original quad.
			double distance1 = secondEdge.EndPoint.DistanceBetween(moveOnePoint);
			double distanceTwo = secondEdge.StartPoint.DistanceBetween(moveTwoPoint);

			edge.PolyFace.MakeVertexSplitPolyEdge(edge, moveOnePointUp, out IwPolyEdge edgeOnePending,
				out IwPolyVertex vertexOne);
			CopyVertexAge(edge.StartVertex, vertexOne);
			edge.PolyFace.MakeVertexSplitPolyEdge(edge, moveTwoPointUp, out IwPolyEdge edgeTwoPending,
				out IwPolyVertex vertexTwo);
			CopyVertexAge(edge.StartVertex, vertexTwo);
			IwPolyEdge finalOriginalEdge = edge.CCWPolyEdge;

			// the edge being used for the access becomes the next new edge, two up, two down.
			double uvDistance = GetBoundaryEdgeLength(edge.StartVertex) / 3.0;
			SetBoundaryEdgeLength(edge.StartVertex, uvDistance);
			SetBoundaryEdgeLength(vertexOne, uvDistance);
			SetBoundaryEdgeLength(vertexTwo, uvDistance);


			bool secondEdgeClosest = false;
			// makeHoleBlacker forces the first split vertex to be joined, whatever the distances.
			if (!makeHoleBlacker)
			{
				if (distanceTwo < distance1)
				{
					secondEdgeClosest = true;
				}
			}

			if (secondEdgeClosest)
			{
				// Three counter-clockwise steps from the pending edge reach the vertex across the
				// face, so the new edge cuts off a quad.
				IwPolyEdge quadTransitionEdge = edgeTwoPending.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge;

				edge.PolyFace.MakeManifoldEdge(edgeTwoPending, quadTransitionEdge, true, out IwPolyEdge newEdge,
					out IwPolyLoop newLoop, out IwPolyFace newFace);

				AddQuad(newFace);
			}
			else
			{
				IwPolyEdge quadTransitionEdge = edge.CWPolyEdge;

				edge.PolyFace.MakeManifoldEdge(edgeOnePending, quadTransitionEdge, true, out IwPolyEdge newEdge,
					out IwPolyLoop newLoop, out IwPolyFace newFace);

				AddQuad(newFace);
			}


			createdNewQuad = true;
		}


		private void CombineVertices(IwPolyVertex vertex0, IwPolyVertex vertex1, int useThis)
		{
			// A lamina vertex's position always wins when it is paired with an interior one.
			if (vertex0.IsLaminaVertex() == false)
			{
				if (vertex1.IsLaminaVertex())
				{
					useThis = 1;
				}
			}

			if (useThis == 0)
			{
				vertex1.Point = vertex0.Point;
			}
			else if (useThis == 1)
			{
				vertex0.Point = vertex1.Point;
			}
			else if (useThis == 2)
			{
				// The midpoint is projected onto the model before both vertices take it.
				IwVector3d rawPosition = (vertex0.Point + vertex1.Point) / 2.0;

				IwVector3d newPosition = CloseCurveLength(rawPosition);

				vertex0.Point = newPosition;
				vertex1.Point = newPosition;
			}
			else
			{
				// Only the values 0, 1 and 2 are valid choices.
				IwAssert.Fails();
			}
		}


		private bool Compare2(bool getPoints, IwPolyVertex vertex0, IwPolyVertex vertex1, out int useThis)
		{
			useThis = 0;
			// Two lamina vertices are never merged.
			if (vertex0.IsLaminaVertex())
			{
				if (vertex1.IsLaminaVertex())
				{
					return false;
				}
			}

			IwVector3d posa = vertex0.Point;
			IwVector3d posb = vertex1.Point;

			bool isBadInternal = false;
			try
			{


				// Up to three merge choices are tried, starting with the younger vertex as master;
				// each trial starts from the saved positions.
				for (int tryOrder = 0; tryOrder < 3; tryOrder++)
				{
					isBadInternal = false;
					if (vertex0.GetAge() < vertex1.GetAge())
					{
						// favor vertex zero as the master.
						if (tryOrder == 0)
						{
							useThis = 0;
						}
						else if (tryOrder == 1)
						{
							useThis = 1;
						}
						else if (tryOrder == 2)
						{
							useThis = 2;
						}
					}
					else if (vertex1.GetAge() < vertex0.GetAge())
					{
						// favor vertex one as the master.
						if (tryOrder == 0)
						{
							useThis = 1;
						}
						else if (tryOrder == 1)
						{
							useThis = 0;
						}
						else if (tryOrder == 2)
						{
							useThis = 2;
						}
					}
					else
					{
						// same ages. evaluate where corners differ the most.
						if (vertex0.GetAge() == 0)
						{
							// When both vertices have age 0 they are refused outright.
							if (vertex1.GetAge() == 0)
							{
								return false;
							}
						}

						if (tryOrder == 0)
						{
							useThis = 2;
						}
						else if (tryOrder == 1)
						{
							useThis = 0;
						}
						else if (tryOrder == 2)
						{
							useThis = 1;
						}
					}

					// Lamina vertices override the age order, so for a lamina vertex all three
					// tries may test the same choice.
					if (vertex0.IsLaminaVertex())
					{
						useThis = 0;
					}
					else if (vertex1.IsLaminaVertex())
					{
						useThis = 1;
					}

					vertex0.Point = posa;
					vertex1.Point = posb;

					if (useThis == 0)
					{
						vertex1.Point = vertex0.Point;
					}
					else if (useThis == 1)
					{
						vertex0.Point = vertex1.Point;
					}
					else if (useThis == 2)
					{
						IwVector3d pointMid = (vertex0.Point + vertex1.Point) / 2.0;
						IwVector3d pointNew = CloseCurveLength(pointMid);
						vertex0.Point = pointNew;
						vertex1.Point = pointNew;
					}

					IwTArray<IwPolyEdge> adjQuads = new IwTArray<IwPolyEdge>();
					if (getPoints)
					{
						// Only the vertex that moved has its adjacent edges checked against the
						// length limit and the projection test.
						for (int i = 0; i < 2; ++i)
						{
							if (i == 0)
							{
								if (useThis == 0)
								{
									continue;
								}

								vertex0.GetStartingPolyEdges(adjQuads);
							}
							else
							{
								if (useThis == 1)
								{
									continue;
								}

								vertex1.GetStartingPolyEdges(adjQuads);
							}

							foreach (var edge in adjQuads)
							{
								// we do have a face, because we have just not projected.
								if (edge.Length() > Maximum3DEdgeLength)
								{
									isBadInternal = true; // try another order to average
									break;
								}

								if (CanProjectQuadFaceOntoRealModel(edge) == false)
								{
									isBadInternal = true;
									break;
								}
							}
						}


						if (isBadInternal)
						{
							continue;
						}
					}

					// With getPoints false the first choice is accepted unchecked.
					if (isBadInternal == false)
					{
						return true;
					}
				}

				// here we have to choose one of the two early. 
				if (vertex0.GetAge() < vertex1.GetAge())
				{
					useThis = 0;
				}
				else if (vertex1.GetAge() < vertex0.GetAge())
				{
					useThis = 1;
				}
				else
				{
					useThis = 2;
				}

				if (vertex0.IsLaminaVertex())
				{
					useThis = 0;
				}

				if (vertex1.IsLaminaVertex())
				{
					useThis = 1;
				}

				// reset to allows us to move points later.
				vertex0.Point = posa;
				vertex1.Point = posb;
			}
			finally
			{
				// fixed position every time.
				vertex0.Point = posa;
				vertex1.Point = posb;
			}

			return false;
		}


		/// <summary>
		/// This tries 3 time to heal a face to one quad or makes a face none
		/// quad. 
		/// </summary>
		/// <param name="face"></param>
		/// <param name="badQuadList"></param>
		/// <returns>false does not need to remove from bad list</returns>
		private bool TryHealBadQuadTwice(IwPolyFace face, IwTArray<IwPolyEdge> badQuadList)
		{
			// FixDegenerateFaces need not be called here. squeeze only calls it 
			// if it detects a degeneracy. 
			bool faceWasSqueezed = false;

			// A face already detached from its brep cannot be squeezed.
			if (face.PolyBrep == null)
			{
				return faceWasSqueezed;
			}

			// somethings squeezing the shell faces.
			// we could give face knowledge of its normal
			// and only squeeze perpindicular vertices.
			face.PolyBrep.SqueezeFaceIfDegenerate(face, face.Tolerance, out faceWasSqueezed,
				out IwPolyEdge merged1, out IwPolyEdge merged2, out IwPolyEdge merged3, out IwPolyEdge merged4);

			if (faceWasSqueezed)
			{
				// Squeezed-out merge edges are queued for bad-quad handling, and their boundary
				// lengths are reset.
				if (merged1 != null)
				{
					badQuadList.Add(merged1);
					badQuadList.Add(merged2);

					ClearBoundaryEdgeLength(merged1);
					ClearBoundaryEdgeLength(merged2);
				}

				if (merged3 != null)
				{
					if (merged3.IsStrut() || merged4.IsStrut())
					{
						// need to remove the face here too, because it may be dead.
						IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

						bool removedEdge =
						merged3.PolyBrep.RemoveEdgeBetweenCoplanarFaces(merged3, false, edges);

						ClearBoundaryEdgeLength(merged3);
						ClearBoundaryEdgeLength(merged4);
					}
				}
			}

			return faceWasSqueezed;
		}


		private void CollapsePolyVertices(int useThis, IwPolyEdge edge1, IwPolyEdge edge2,
			IwTArray<IwPolyFace> collapsedFaces, IwTArray<IwPolyEdge> edgesThrownOff)
		{
			// Gluing a vertex to itself is not allowed.
			IwAssert.IsTrue(!ReferenceEquals(edge1.StartVertex, edge2.StartVertex));

			// stitches the quads by moving the vertices into a common position. 
			CombineVertices(edge1.StartVertex, edge2.StartVertex, useThis);

			IwPolyEdge iffy1;

			IwPolyEdge newEdgeOn1 = edge1;
			IwPolyEdge newEdgeOn2 = edge2;

			// actually lets set the age on this one manually, but don't set 
			// on the other bases on this one. 
			IwPolyVertex hackVertex2 = edge1.StartVertex;
			IwPolyVertex hackVertex1 = edge2.StartVertex;

			if (edge1.StartVertex.GetAge() < edge2.StartVertex.GetAge())
			{
				newEdgeOn1 = edge2;
				newEdgeOn2 = edge1;

				hackVertex2 = edge2.StartVertex;
				hackVertex1 = edge1.StartVertex;
			}

			// insurance against infinite squeezing
			hackVertex2.SetAge(System.Math.Min(hackVertex2.GetAge(), hackVertex1.GetAge()));

			// potentially squeeze the faces of those two and their opposite boundary as well.
			IwTArray<IwPolyFace> squeezeFaces = new IwTArray<IwPolyFace>();

			// if the faces are wrapped with three edges. 
			// sequence is combine with a face collapse

			if (ReferenceEquals(edge2.CCWPolyEdge.EndVertex, edge1.StartVertex))
			{
				IwTArray<IwPolyEdge> edgeOutArray = new IwTArray<IwPolyEdge>();
				IwTArray<IwPolyFace> deadPatchFaces = new IwTArray<IwPolyFace>();

				// remove the patch in subroutine so that we need not do bad quad evaluation
				// inside of here.
				bool hasAdded = collapsedFaces.AddUnique(edge1.PolyFace);

				edge1.PolyBrep.GlueVerticesOnFaceWithCleanup(edge1, edge2, deadPatchFaces,
					edgeOutArray);

				int numEdgesRemaining =
				edgesThrownOff.Append(edgeOutArray);
				foreach (var faceDying in deadPatchFaces)
				{
					if (collapsedFaces.DoesContainElement(faceDying))
					{
						bool removed = collapsedFaces.RemoveElement(faceDying);
					}
					RemoveQuad(faceDying);
				}

				return;
			}

			// With a connecting edge the edge is squeezed; otherwise the coincident vertices are
			// combined inside the face.
			newEdgeOn1.StartVertex.FindPolyEdgeBetween(newEdgeOn2.StartVertex, out iffy1);
			if (iffy1 != null)
			{
				IwPolyBrep brickWall2 = edge1.PolyBrep;



				brickWall2.SqueezeEdge(iffy1, newEdgeOn1.StartVertex, false, true);
			}
			else
			{
				// do not glue them.
				IwPolyBrep newBrep = edge1.PolyBrep;
				newBrep.CombineCoincidentVerticesInFace(newEdgeOn1, newEdgeOn2);
			}

			// we are not guarenteed to find a common edge if the faces are separate. 
			if (edge1.PolyFace != null)
			{
				bool added = squeezeFaces.AddUnique(edge1.PolyFace);
			}

			if (edge2.PolyFace != null)
			{
				bool added = squeezeFaces.AddUnique(edge2.PolyFace);
			}

			// This will combine coincident vertices. I think squeeze face is about better
			// geomtery.
			for (int i = 0; i < squeezeFaces.Size; ++i)
			{
				IwPolyFace currentFace = squeezeFaces[i];

				IwTArray<IwPolyEdge> deadSqueezeEdges = new IwTArray<IwPolyEdge>();
				bool isBadStill = TryHealBadQuadTwice(currentFace, deadSqueezeEdges);

				// A face that was not squeezed is kept as collapsed; a squeezed one is removed as
				// a quad, and its thrown-off edges are reported.
				if (isBadStill == false)
				{
					bool age = collapsedFaces.AddUnique(currentFace);
				}
				else
				{
					int emptyIndex;
					if (collapsedFaces.FindElement(currentFace, out emptyIndex))
					{
						collapsedFaces.RemoveAt(emptyIndex, 1);
					}

					RemoveQuad(currentFace);

					int numberAppended = edgesThrownOff.Append(deadSqueezeEdges);
				}
			}
		}

		private IwVector3d GetEdgeVector(IwPolyEdge edge)
		{
			return GetPoint(edge.EndVertex) - GetPoint(edge.StartVertex);
		}

		private IwVector3d GetClosestPointOnEdgeLine(IwPolyEdge edge, IwVector3d point, out double parameter)
		{
			IwVector3d origin = GetPoint(edge.StartVertex);
			IwVector3d direction = GetPoint(edge.EndVertex) - origin;
			IwGeometryUtilities.LineClosestPoint(origin, direction, point, out parameter);
			// Returns the point on the infinite line through the edge; the parameter is 0 at the
			// start and 1 at the end.
			return origin + parameter * direction;
		}
	}
}
