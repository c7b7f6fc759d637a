using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Construction;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
		/// <summary>
		/// Connect any lamina edges together.  Great for improving sewing results to solid.
		/// </summary>
		/// <param name="maxDistance"></param>
		public void ConnectLaminaEdges(double maxDistance)
        {
			// Composites are turned off for the duration of the repair; the value is not restored
			// afterwards.
			MakeComposites = false;

			IwTArray<IwTArray<IwEdge>> loops = FindLaminaLoops();
			IwTArray<IwShape> edgeShapes = new IwTArray<IwShape>();
			IwTArray<IwShape> vertexShapes = new IwTArray<IwShape>();

			foreach (var loop in loops)
			{
				var verts = GetVerticesOfEdges(loop);
				edgeShapes.Add(new IwShape(null, null, loop, null));
				vertexShapes.Add(new IwShape(null, null, null, verts));
			}

			IwTArray<IwEdge> commonEdges = new IwTArray<IwEdge>();
			HashSet<IwVertex> fixedVertexSet = new HashSet<IwVertex>();
			IwSolutionArray solutions = new IwSolutionArray(5);

			for (int iA = 0; iA < loops.Size; iA++)
			{
				var loop = loops[iA];
				var verts = GetVerticesOfEdges(loop);

				foreach (var vert in verts)
				{
					if (!fixedVertexSet.Contains(vert))
					{
						// Sentinels above any real squared distance, so the first solution found
						// always replaces them.
						double dMinimumVertexDistance = 1.7976931348623158e+307;
						IwVertex keepVertex = null;
						double dMinimumEdgeDistance = 1.7976931348623158e+307;
						double edgeDistance = 0;
						IwEdge keepEdge = null;
						int edgeLoop = 0;

						for (int iB = 0; iB < loops.Size; iB++)
						{
							if (iA == iB)
							{
								continue;
							}

							var vertexShape = vertexShapes[iB];
							var edgeShape = edgeShapes[iB];

							// Get approximate minimum of this vertex to vertices of other loop

							IwTopologySolver.ShapePointSolve(vertexShape, vert.Point, IwSolverOperationType.Minimize,
								IwSolutionRequestedType.Single, Tolerance, maxDistance * maxDistance,
								null, solutions);

							if (solutions.Size > 0)
							{
								IwSolution solution = solutions[0];

								if (solution.m_vStart.m_dSolutionValue < dMinimumVertexDistance)
								{
									dMinimumVertexDistance = solution.m_vStart.m_dSolutionValue;
									keepVertex = solution.m_apObjects[0] as IwVertex;
								}
							}

							// Get approximate minimum of this vertex to edges of other loop

							IwTopologySolver.ShapePointSolve(edgeShape, vert.Point, IwSolverOperationType.Minimize,
								IwSolutionRequestedType.Single, Tolerance, maxDistance * maxDistance,
								null, solutions);

							if (solutions.Size > 0)
							{
								IwSolution solution = solutions[0];

								if (solution.m_vStart.m_dSolutionValue < dMinimumEdgeDistance)
								{
									dMinimumEdgeDistance = solution.m_vStart.m_dSolutionValue;
									edgeDistance = solution.m_vStart[0];
									keepEdge = solution.m_apObjects[0] as IwEdge;
									edgeLoop = iB;
								}
							}
						}

						// Is edge closer than vertex?  If so, then split it and set as keepVertex
						if (dMinimumEdgeDistance * 1.04 < dMinimumVertexDistance)
						{
							IwEdge cutEdge;
							IwEdge newEdge;
							IwVertex newVertex;
							var stat = MakeVertexSplitEdge(keepEdge, edgeDistance, out cutEdge, out newEdge, out newVertex);

							if (newEdge != null)
							{
								// The new vertex and edge are added to the cached shapes of that
								// loop so later vertices in this pass can snap to them without
								// rebuilding the shapes.
								vertexShapes[edgeLoop].AddVertex(newVertex);
								edgeShapes[edgeLoop].AddEdge(newEdge);
								keepVertex = newVertex;
							}
						}

						// Build line between this existing vertex and new keep vertex

						if (keepVertex != null)
						{
							keepVertex.GetCommonEdges(vert, commonEdges);

							// A wire line is only built when the two vertices are not already
							// joined, so a pair is never bridged twice.
							if (commonEdges.Size == 0)
							{
								var edge = MakeWireLineBetween(vert, keepVertex);

								// Both ends are marked fixed, so a vertex reached from the other
								// loop later does not get a second bridge.
								bool add1 = fixedVertexSet.Add(keepVertex);
								bool add2 = fixedVertexSet.Add(vert);
							}
						}
					}
				}
			}



			// Walking The Edges

			var workingLoops = FindLaminaLoops();

			IwTArray<IwEdge> aEdges = new IwTArray<IwEdge>();
			IwTArray<IwEdge> bEdges = new IwTArray<IwEdge>();
			IwTArray<IwEdge> cEdges = new IwTArray<IwEdge>();
			IwTArray<IwEdge> dEdges = new IwTArray<IwEdge>();

			HashSet<IwEdge> visitedEdges = new HashSet<IwEdge>();

			foreach (var loop in workingLoops)
			{
				foreach (var edge in loop)
				{
					if (edge.IsLamina())
					{
						if (!visitedEdges.Contains(edge))
						{
							edge.StartVertex.GetEdges(aEdges);
							edge.EndVertex.GetEdges(bEdges);

							IwVertex closeVertex = null;

							foreach (var aEdge in aEdges)
							{
								foreach (var bEdge in bEdges)
								{
									IwVertex common0 = aEdge.GetOtherVertex(edge.StartVertex);
									IwVertex common1 = bEdge.GetOtherVertex(edge.EndVertex);

									// Both ends of this lamina edge reach the same vertex through
									// one edge each, so the gap is a triangle and is filled by
									// blending the edge to that single point.
									if (common0 == common1)
									{
										closeVertex = common0;
										break;
									}
								}
							}

							//
							//			^
							//			|
							//		a---->
							//			i
							//			\
							//			 \
							//			  v
							//

							if (closeVertex != null)
							{
								bool added = visitedEdges.Add(edge);
								CreateEdgePointBlend(1, 1.0, edge.PrimaryEdgeuse, closeVertex.Point, out var surface);
								CreateFaceFromSurface(surface, surface.NaturalUVDomain, out var face);
							}
							else
							{
								IwTArray<IwEdge> closeEdges = new IwTArray<IwEdge>();

								//
								//			^
								//			|
								//		a---->
								//			i
								//			 \
								//			  \
								//			   v
								//

								foreach (var aEdge in aEdges)
								{
									// Only wire edges, the bridges built above, are followed; the
									// quad case needs a lamina edge whose two ends are the far
									// ends of two bridges from this edge.
									if (aEdge.IsWire())
									{
										foreach (var bEdge in bEdges)
										{
											if (bEdge.IsWire())
											{
												IwVertex aVertex = aEdge.GetOtherVertex(edge.StartVertex);
												IwVertex bVertex = bEdge.GetOtherVertex(edge.EndVertex);

												aVertex.GetEdges(cEdges);
												bVertex.GetEdges(dEdges);

												foreach (var cEdge in cEdges)
												{
													foreach (var dEdge in dEdges)
													{
														if (cEdge.IsLamina() && cEdge == dEdge)
														{
															// Make sure I don't blend off an edge that has already been used

															if (!visitedEdges.Contains(cEdge))
															{
																closeEdges.Add(cEdge);
															}
														}
													}
												}
											}
										}
									}
								}

								// Get closest edge

								if (closeEdges.Size > 0)
								{
									// The midpoint of this edge picks which candidate edge lies
									// closest, and its tangent there sets the direction check
									// below.
									double u0 = edge.Interval.Evaluate(0.5);
									edge.Curve.Evaluate1st(u0, true, out var v0p1, out var v0p2);

									double dMinimumDistance = 1.7976931348623158e+307;
									IwEdge closeEdge = null;
									double closeParameter = 0;

									foreach (var crv in closeEdges)
									{
										crv.ClosestPoint(v0p1, out var verticesCoincide, out var direction, out var distance);

										if (distance < dMinimumDistance)
										{
											dMinimumDistance = distance;
											closeEdge = crv;
											closeParameter = direction;
										}
									}

									if (closeEdge != null)
									{
										var tEdgeuse = edge.PrimaryEdgeuse;

										closeEdge.Curve.Evaluate1st(closeParameter, true, out var v1p1, out var v1p2);

										var sEdgeuse = closeEdge.PrimaryEdgeuse;

										// When the tangents point opposite ways the mate edgeuse
										// is taken, so both edgeuses run the same way and the
										// blend surface is not twisted.
										if (v1p2.Dot(v0p2) < 0)
										{
											sEdgeuse = sEdgeuse.Mate;
										}

										IwEdgeEdgeBlend algorithm = new IwEdgeEdgeBlend();
										algorithm.m_lBlendType = 1;

										CreateEdgeEdgeBlend(algorithm, tEdgeuse, sEdgeuse, out var surface);
										CreateFaceFromSurface(surface, surface.NaturalUVDomain, out var face);

										bool add1 = visitedEdges.Add(edge);
										bool add2 = visitedEdges.Add(closeEdge);
									}
								}
							}
						}
					}
				}
			}

			// Check for any remaining wire edges and delete them

			IwTArray<IwEdge> edgeArray = new IwTArray<IwEdge>();
			// Bridges not used as a filler boundary are removed before sewing so no wire edges
			// remain in the model.
			GetWireEdges(edgeArray);

			foreach (var edge in edgeArray)
			{
				DeleteWireEdgeSimple(edge);
			}

			ParallelOptions parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

			IwSew.SewIntoSolid(this, parallelOptions, out var successful, out var numberConnections,
				out var totalSeconds, out var lastStatusSeconds);
		}

		public void CombineCoincidentVertices(IwVertex pSurvivingVertex, IwVertex pVertexToDelete, out IwEdge rpDeletedEdge)
        {
	        rpDeletedEdge = null;

	        /* get the appropriate edge, face, and vertexuse info */
	        IwTArray<IwEdge> aEdgesAtSurvivingVertex = new IwTArray<IwEdge>();
	        IwTArray<IwEdge> aEdgesAtDeletedVertex = new IwTArray<IwEdge>();
	
	        pSurvivingVertex.GetEdges(aEdgesAtSurvivingVertex);
	        pVertexToDelete.GetEdges(aEdgesAtDeletedVertex);

	        /* do the vertex manipulations as needed */
	        var vPoint = pSurvivingVertex.Point;

	        /* record the distance between the vertices and increase slightly to be sure */
	        double dDistBetween = vPoint.DistanceBetween(pVertexToDelete.Point);

	        // Tolerance grows to twice the gap when the gap exceeds the vertex tolerance, else to
	        // gap plus tolerance. Example: gap 0.3 with tolerance 0.1 gives 0.6; gap 0.05 gives
	        // 0.15.
	        if (dDistBetween > pVertexToDelete.Tolerance)
	        {
		        dDistBetween = 2.0 * dDistBetween;
	        }
	        else
	        {
		        dDistBetween += pVertexToDelete.Tolerance;
	        }

	        double dNewSurvivingVertexTol = Math.Max(pSurvivingVertex.Tolerance, dDistBetween);

	        /* we want to reverse surviving and deleted in order to keep the shape */
	        if (aEdgesAtDeletedVertex.Size > aEdgesAtSurvivingVertex.Size)
	        {
		        dDistBetween = vPoint.DistanceBetween(pVertexToDelete.Point);

		        if (dDistBetween > pSurvivingVertex.Tolerance)
		        {
			        dDistBetween = 2.0 * dDistBetween;
		        }
		        else
		        {
			        dDistBetween += pSurvivingVertex.Tolerance;
		        }

		        vPoint = pVertexToDelete.Point;
		        dNewSurvivingVertexTol = Math.Max(pVertexToDelete.Tolerance, dDistBetween);
	        }

	        if (aEdgesAtDeletedVertex.Size == 0)
	        {
		        /* delete the vertex */
		        DeleteVertex(pVertexToDelete, false);

		        /* now modify the surviving vertex information like point */
		        pSurvivingVertex.Point = vPoint;
		        pSurvivingVertex.Tolerance = dNewSurvivingVertexTol;
		        return;
	        }

	        // Only the surviving vertex is bare here, so the vertexuses are swapped between the
	        // two objects and the surviving object keeps the connected topology.
	        if (aEdgesAtSurvivingVertex.Size == 0)
	        {
		        IwTArray<IwVertexuse> aVertexuses = new IwTArray<IwVertexuse>();
		        IwTArray<IwVertexuse> aVertexuses1 = new IwTArray<IwVertexuse>();

		        /* collect the vertexuses from both */
		        pSurvivingVertex.GetVertexuses(aVertexuses);
		        pVertexToDelete.GetVertexuses(aVertexuses1);

		        /* move all vertexuses from vertex we want to logically delete */
		        for (int i = 0; i < aVertexuses.Size; i++)
		        {
			        pSurvivingVertex.Remove(aVertexuses[i]);
			        pVertexToDelete.PostInsert(aVertexuses[i]);
		        }

		        /* move all the vertexuses from the surviving vertex */
		        for (int i = 0; i < aVertexuses1.Size; i++)
		        {
			        pVertexToDelete.Remove(aVertexuses1[i]);
			        pSurvivingVertex.PostInsert(aVertexuses1[i]);
		        }

		        /* delete the vertices */
		        DeleteVertex(pVertexToDelete, false);

		        /* now modify the surviving vertex information like point */
		        pSurvivingVertex.Point = vPoint;
		        pSurvivingVertex.Tolerance = dNewSurvivingVertexTol;
		        return;
	        }

	        IwEdge pCommonEdge = null;

	        /* make sure there is no common edge, since we can't disconnect two connected vertices */
	        for (int i = 0; i < aEdgesAtSurvivingVertex.Size; i++)
	        {
		        IwEdge pEdge = aEdgesAtSurvivingVertex[i];

		        if (pEdge.GetOtherVertex(pSurvivingVertex) == pVertexToDelete)
		        {
			        if (pCommonEdge != null) /* shouldn't be any with two or more connections */
				        IwAssert.Fails();

			        pCommonEdge = pEdge;
		        }
	        }

	        /* some futher heavy cleanup might be required depending on what kind*/
	        /* of edges we have to deal with */
	        if (pCommonEdge != null)
	        {
		        // The joining edge being squeezed must be manifold or lamina.
		        if (!pCommonEdge.IsManifold())
		        {
			        if (!pCommonEdge.IsLamina())
			        {
				        IwAssert.Fails();
			        }
		        }

		        /* do further cleanup after this edge is squeezed */
		        rpDeletedEdge = pCommonEdge;
	        }
	        else /* a somewhat heavy-weight fix-up is required */
	        {
		        IwFace pCommonFace = null;
		        IwTArray<IwFace> aFacesAtSurvivingVertex = new IwTArray<IwFace>();
		        IwTArray<IwFace> aFacesAtDeletedVertex = new IwTArray<IwFace>();

		        /* get the faces adjacent to each vertex */
		        pSurvivingVertex.GetFaces(aFacesAtSurvivingVertex);
		        pVertexToDelete.GetFaces(aFacesAtDeletedVertex);

		        /* see if there is a common face to both surviving and deleted */
		        for (int i = 0; i < aFacesAtSurvivingVertex.Size; i++)
		        {
			        for (int j = 0; j < aFacesAtDeletedVertex.Size; j++)
			        {
				        if (aFacesAtSurvivingVertex[i] == aFacesAtDeletedVertex[j])
				        {
					        if (pCommonFace != null) // shouldn't be more than one
						        IwAssert.Fails();

					        pCommonFace = aFacesAtSurvivingVertex[i];
				        }
			        }
		        }

		        if (pCommonFace != null)
		        {
			        IwTArray<IwVertexuse> aVertexuses = new IwTArray<IwVertexuse>();

			        /* get the vertexuses of the vertex we want to keep */
			        pSurvivingVertex.GetVertexuses(aVertexuses);

			        /*
			         * verify that we can do the face modification ok, based on what
			         * vertices we are deleting
			         */
			        for (int i = 0; i < aVertexuses.Size; i++)
			        {
				        IwVertexuse pVertexuse = aVertexuses[i];

				        if (pVertexuse.Faceuse != null)
				        {
					        // A loop vertexuse on the shared face at the surviving vertex breaks
					        // the rule for splitting that face.
					        if (pVertexuse.Faceuse.Face == pCommonFace)
					        {
						        if (pVertexuse.IsLoopVertexuse())
						        {
							        IwAssert.Fails();
						        }
					        }
				        }
			        }

			        IwVector3d SP = pSurvivingVertex.Point;
			        IwVector3d WVP = pVertexToDelete.Point;

			        IwCurve pCurve;

			        /* if the points are within 1e-12 to make an artificial edge/curve */
			        if (SP.DistanceBetween(WVP) < 1e-12)
			        {
				        IwVector3d SPNew = new IwVector3d(SP);
				        SPNew.x += dDistBetween; SPNew.y += dDistBetween; SPNew.z += dDistBetween;
				        IwCurve.CreateLineSegment(3, true, SP, SPNew, out pCurve);
			        }
			        else
			        {
				        IwCurve.CreateLineSegment(3, true, SP, WVP, out pCurve);
			        }

			        /* create the edge for this connection */
			        MakeEdgeInFace(pCommonFace, pSurvivingVertex, pVertexToDelete,
					        pCurve, null, pCurve.NaturalInterval, IwOrientationType.SameOrientation, 1e-12,
					        out var pNewEdge, out var pNewLoop, out var pNewFace);

			        // The new edge inside the shared face is then squeezed away like any existing
			        // joining edge.
			        pCommonEdge = pNewEdge;
		        }
	        }

	        /* no common edges; vertices are not connected */
	        if (pCommonEdge == null)
	        {
		        /*
		         * there are no common edges; so just directly move the vertexuses to the
		         * surviving vertex (from the vertex to delete)
		         */
		        IwTArray<IwVertexuse> aVertexuses = new IwTArray<IwVertexuse>();

		        pVertexToDelete.GetVertexuses(aVertexuses);

		        for (int i = 0; i < aVertexuses.Size; i++)
		        {
			        pVertexToDelete.Remove(aVertexuses[i]);
			        pSurvivingVertex.PostInsert(aVertexuses[i]);
		        }

		        /* remove from the vertex list */
		        RemoveFromVertexListHead(pVertexToDelete);
	        }
	        else
	        {
		        SqueezeEdge(pCommonEdge, pSurvivingVertex);
	        }

	        /* modify point info */
	        pSurvivingVertex.Point = vPoint;
	        pSurvivingVertex.Tolerance = dNewSurvivingVertexTol;

	        /* make sure modification of the edge geometry, to actually reflect */
	        /* distance between the vertex endpoints is updated */
	        UpdateVertexEdgeIntervals(pSurvivingVertex);
        }

		public void SplitAtPoles()
        {
			foreach (var face in GetFaces())
			{
				IwTrimmingTools.SplitFaceEdgesAtPoles(face);
			}
		}

		public IwStatus PostTranslationCleanup(bool doSewingIfOpenEdges, out bool sewingDone)
        {
            sewingDone = false;

	        double dTolerance = Tolerance;

	        // Orientations are fixed before splitting at seams and poles, which rely on consistent
	        // edge direction.
	        FixBadEdgeOrientations(out var somethingUpdated);

	        IwTArray<IwFace> aNewFaces = new IwTArray<IwFace>();

	        SplitAtSeams(false, aNewFaces, false, true);

	        SplitAtPoles();

			var faces = GetFaces();
			int numberOfFaces = faces.Size;

			// Editing stays on through trimming, sewing and tolerance updates, and is turned off
			// only before the infinite region is found.
			EditingEnabled = true;

			// Each face updates only its own trimming and loops, so faces are processed in
			// parallel; the face list is read again afterwards.
			var result = Parallel.For(0, numberOfFaces, iface =>
	        {
		        var a = faces[iface];
		        a.UpdateTrimming();

		        IwTArray<IwLoop> oLoops = a.GetLoops();

		        foreach (var loop in oLoops)
		        {
			        loop.UpdateEdgePairStatus();
		        }
	        });

			faces = GetFaces();
			IwTrimmingTools.CheckFaces(faces, dTolerance);

			IwTArray<IwEdge> aLaminaEdges = new IwTArray<IwEdge>();

	        GetLaminaEdges(aLaminaEdges);

	        if (doSewingIfOpenEdges)
	        {
		        // Sewing runs only when asked and only if open edges remain.
		        if (aLaminaEdges.Size > 0)
		        {
			        IwSew.TrimmedSurfaceSewing(this, dTolerance, out var numberOfConnections);
			        sewingDone = true;
		        }
	        }

	        ValidateAndUpdateTolerances(false, true, null, out var successful,
		        out var highMaximumGap, out var highAverageGap, null);

	        EditingEnabled = false;

	        FindAndSetInfiniteRegion(null);

	        // Success is returned whatever the steps above reported.
	        return IwStatus.Success;
        }
    }
}
