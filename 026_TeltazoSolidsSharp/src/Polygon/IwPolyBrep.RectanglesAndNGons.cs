using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.SolidsSharp.Polygon
{
	/// <summary>
	/// A polygonal representation of a B-reb (boundary representation) of a 3-D object.
	/// </summary>
	public partial class IwPolyBrep : IwListOwner
	{
		/// <summary>
		/// This creates a new triangle strip row in these polygons from these verts and attaches it to the "shell" top and bottom row.
		/// The triangle strip is created in a very specific way so we can intelligently fit it to the shell of the polyBrep.
		/// A triangle strip row is created by starting with the last vert on each side and then "walking" up the shell top and
		/// shell bot toward the front of the vert tree.  The two vertices on top and the 1 vert on the bot create the first
		/// triangle of this strip. Then the next triangle takes the following top vert with the previous two verts on the bot.
		/// This continues on until one of the two trees "runs out of" data, but not both tree since that is how the loop keeps
		/// going.  After one of the verts trees is used completely the remaining verts are added to the edges created and put
		/// on one of the two front surfaces created by the members call to merg.  Specific order of the triangles in a triangle
		/// strip is critical to make sure things all line up correctly.
		/// </summary>
		public void CreateTriangleStripWithMatchingVertices(IwPolyShell shell,
												 IwTArray<IwPolyVertex> verticesOnTop,
												 IwTArray<IwPolyVertex> verticesOnBottom,
												 IwTArray<IwVector3d> optNormalsOnTop,
												 IwTArray<IwVector3d> optNormalsOnBot,
												 IwTArray<IwPolyEdge> edgesCreatedAcrossLoop)
		{
			// Cleared first so the caller gets only the edges created by this call, never ones
			// left from an earlier strip.
			edgesCreatedAcrossLoop.ReSet();
			// Normals are applied only when both normal arrays are given; if just one is given,
			// all normals stay at zero. Each normal array must then stay the same length as its
			// vertex row, because both are trimmed together.
			bool normalsAndMatchingVertices = false;
			if (optNormalsOnTop != null)
			{
				if (optNormalsOnBot != null)
				{
					normalsAndMatchingVertices = true;
				}
			}
			IwTArray<IwPolyEdge> createdEdges = new IwTArray<IwPolyEdge>();
			bool readyToCreateTriAtBot = true;
			// The loop runs while either row still has a vertex it can step past. It stops when
			// both rows are down to one vertex. For example, top has 3 vertices and bottom has 2:
			// the steps are top, bottom, top, which makes 3 triangles, one per vertex consumed.
			while (verticesOnTop.Size > 1 || verticesOnBottom.Size > 1)
			{
				// Rows are consumed from their last element toward the front, so the strip is
				// built from the end of each row back to its start.
				IwPolyVertex currTopVert = verticesOnTop.LastElement;
				IwVector3d currTopNorm = IwVector3d.Zero;
				if (normalsAndMatchingVertices)
				{
					currTopNorm = optNormalsOnTop.LastElement;

				}
				IwPolyVertex prevTopVert = null;
				IwVector3d prevTopNorm = IwVector3d.Zero;
				if (verticesOnTop.Size > 1)
				{
					prevTopVert = verticesOnTop.NextToLastElement;
					if (normalsAndMatchingVertices)
					{
						prevTopNorm = optNormalsOnTop.NextToLastElement;
					}
				}
				IwPolyVertex currBotVert = verticesOnBottom.LastElement;
				IwVector3d currBotNorm = IwVector3d.Zero;
				if (normalsAndMatchingVertices)
				{
					currBotNorm = optNormalsOnBot.LastElement;
				}
				IwPolyVertex prevBotVert = null;
				IwVector3d prevBotNorm = IwVector3d.Zero;
				if (verticesOnBottom.Size > 1)
				{
					prevBotVert = verticesOnBottom.NextToLastElement;
					if (normalsAndMatchingVertices)
					{
						prevBotNorm = optNormalsOnBot.NextToLastElement;
					}

				}
				//The winding order is important.
				//Since the polytope is the counter part to this polyBrep
				//it's winding order for its maps has to be the same as the
				//windings order used here so we can wrap things around the polytopes.
				IwPolyEdge topEdgeCreated = null;
				//Since the verts on both the top and bottom are strung together in a linked
				//"row".  When the last verts power the tops row is done before the last verts pwoer the bottoms row
				//the triangles between the rows will then all just use the last bottom vert for all the remaining
				//triangles.
				IwPolyEdge currEdgeCreated, prevEdgeCreated;
				// The top row is down to its last vertex. Each remaining bottom vertex makes a
				// triangle fanned around that single top vertex.
				if (prevTopVert == null)
				{
					// The triangle is bottom-prev, bottom-curr, top-curr. The argument order sets
					// the winding, and the winding has to match the one used when wrapping around
					// the polytope.
					if (CreateTriPolyFromVertices(shell, prevBotVert, currBotVert, currTopVert, out topEdgeCreated, out currEdgeCreated, out prevEdgeCreated) == null)
					{
						//these verts must have been too close together.
						break;
					}
					// Each edge takes the normal of its start vertex, in the same order the
					// vertices were passed to CreateTriPolyFromVertices.
					if (normalsAndMatchingVertices == true)
					{
						topEdgeCreated.SetNormal(prevBotNorm);
						currEdgeCreated.SetNormal(currBotNorm);
						prevEdgeCreated.SetNormal(currTopNorm);
					}
					//the edges needed to make a clean loop for the remainder of the verts created for the parent.
					edgesCreatedAcrossLoop.Add(currEdgeCreated);
					edgesCreatedAcrossLoop.Add(prevEdgeCreated);
					//all each edge created has two verts we can just clear out one cause we are done with it.
					verticesOnBottom.RemoveLast();
					//the edge created above uses two normals so we just empty out one of them.
					//the edge created above uses two verts so we just empty out one of them.
					if (normalsAndMatchingVertices == true)
					{
						optNormalsOnBot.RemoveLast();
					}
				}
				else if (prevBotVert == null)
				{
					// The bottom row is down to its last vertex, so the remaining top vertices are
					// fanned around it.
					if (CreateTriPolyFromVertices(shell, currBotVert, currTopVert, prevTopVert, out topEdgeCreated, out currEdgeCreated, out prevEdgeCreated) == null)
					{
						//these verts must have been too close together.
						break;
					}
					if (normalsAndMatchingVertices == true)
					{
						topEdgeCreated.SetNormal(currBotNorm);
						currEdgeCreated.SetNormal(currTopNorm);
						prevEdgeCreated.SetNormal(prevTopNorm);
					}
					//the edges needed to make a clean loop for the remainder of the verts created for the parent.
					edgesCreatedAcrossLoop.Add(topEdgeCreated);
					edgesCreatedAcrossLoop.Add(prevEdgeCreated);
					IwVector3d tempVec99 = topEdgeCreated.PolyFace.GetNormal();

					//all each edge created has two verts we can just clear out one cause we are done with it.
					verticesOnTop.RemoveLast();
					//the edge created above uses two verts so we just empty out one of them.
					//the edge created above uses two normals so we just empty out one of them.
					if (normalsAndMatchingVertices == true)
					{
						optNormalsOnTop.RemoveLast();
					}
				}
				else
				{
					// Both rows still have vertices to step past. The triangles alternate between
					// advancing the top row and advancing the bottom row, which keeps the strip
					// balanced between the two rows.
					if (readyToCreateTriAtBot == true)
					{
						// A top-advancing triangle: bottom-curr, top-curr, top-prev.
						if (CreateTriPolyFromVertices(shell, currBotVert, currTopVert, prevTopVert, out topEdgeCreated, out currEdgeCreated, out prevEdgeCreated) == null)
						{
							//these verts must have been too close together.
							break;
						}
						if (normalsAndMatchingVertices == true)
						{
							topEdgeCreated.SetNormal(currBotNorm);
							currEdgeCreated.SetNormal(currTopNorm);
							prevEdgeCreated.SetNormal(prevTopNorm);
						}
						//the edges needed to make a clean loop for the remainder of the verts created for the parent.
						edgesCreatedAcrossLoop.Add(topEdgeCreated);
						edgesCreatedAcrossLoop.Add(prevEdgeCreated);

						//all each edge created has two verts we can just clear out one cause we are done with it.
						verticesOnTop.RemoveLast();
						//the edge created above uses two verts so we just empty out one of them.
						if (normalsAndMatchingVertices == true)
						{
							optNormalsOnTop.RemoveLast();
						}
						//the edge created above uses two normals so we just empty out one of them.
					}
					else
					{
						// A bottom-advancing triangle: bottom-curr, top-curr, bottom-prev.
						if (CreateTriPolyFromVertices(shell, currBotVert, currTopVert, prevBotVert, out topEdgeCreated, out currEdgeCreated, out prevEdgeCreated) == null)
						{
							//these verts must have been too close together.
							break;
						}
						if (normalsAndMatchingVertices == true)
						{
							topEdgeCreated.SetNormal(currBotNorm);
							currEdgeCreated.SetNormal(currTopNorm);
							prevEdgeCreated.SetNormal(prevBotNorm);
						}
						//the edges needed to make a clean loop for the remainder of the verts created for the parent.
						edgesCreatedAcrossLoop.Add(topEdgeCreated);
						edgesCreatedAcrossLoop.Add(currEdgeCreated);
						//all each edge created has two verts we can just clear out one cause we are done with it.
						verticesOnBottom.RemoveLast();
						//the edge created above uses two verts so we just empty out one of them.
						if (normalsAndMatchingVertices == true)
						{
							optNormalsOnBot.RemoveLast();
						}
						//the edge created above uses two normals so we just empty out one of them.
					}
					// Flipped only while both rows still have vertices, so the alternation
					// restarts from the state it was left in.
					readyToCreateTriAtBot = !readyToCreateTriAtBot;
				}
				// All three edges of every triangle are collected so the sewing pass below can
				// join the edges shared by neighbouring triangles.
				createdEdges.Add(topEdgeCreated);
				createdEdges.Add(currEdgeCreated);
				createdEdges.Add(prevEdgeCreated);
				IwVector3d tempVec2 = topEdgeCreated.PolyFace.GetNormal();
			}
			// The triangles are built separately, each with its own edges. This pass joins
			// coincident edges topologically, so the strip becomes a connected surface.
			SewWithTopologyOnly(createdEdges, Tolerance, false, false, 0.0, out bool didEdgeTolProblems, out int err);
		}

		/// <summary>
		/// This deletes all the log data that build up a changed mesh during processing.
		/// </summary>
		public void DeleteLoggers()
		{
			// Each log is set to null after disposal, so calling this twice, or before
			// CreateLoggers, has no effect.
			if (newVerticesLog != null)
			{
				newVerticesLog.Dispose();
				newVerticesLog = null;
			}
			if (newEdgesLog != null)
			{
				newEdgesLog.Dispose();
				newEdgesLog = null;
			}
			if (newFacesLog != null)
			{
				newFacesLog.Dispose();
				newFacesLog = null;
			}
		}

		/// <summary>
		/// This function creates these loggers into which a polygon mesh can add new items will logging should be enabled.
		/// In this way all you new edges can be put into the edges logger and the same goes for the face and vert loggers.
		/// These loggers can be accessed later when generating your new rendering function.
		/// </summary>
		public void CreateLoggers()
		{
			// Old logs are discarded first, so each call starts with empty vertex, edge and face
			// logs.
			DeleteLoggers();
			IwTArray<IwPolyEdge> nEdgeLog = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyFace> nFaceLog = new IwTArray<IwPolyFace>();
			IwTArray<IwPolyVertex> nVertLog = new IwTArray<IwPolyVertex>();
			newEdgesLog = nEdgeLog;
			newFacesLog = nFaceLog;
			newVerticesLog = nVertLog;
			// An existing change logger is kept and restarted rather than replaced.
			if (ChangeLogger == null)
			{
				var tempMesh1 = new IwPolyBrepChangeLogger();
				ChangeLogger = tempMesh1;
			}
			else
			{
				ChangeLogger.ReStartLog();
			}
		}

		/// <summary>
		/// Creates a three sided polygon (a triangle) in an existing mesh.  All three vertices should be in the same
		/// polymesh. Only the edges and polygon need to be created.  The polygon normal is calculated.  The
		/// edges are returned by reference. This function is not usually called by applications developers.
		/// </summary>
		public IwPolyFace CreateTriPolyFromVertices(IwPolyShell shell,
										IwPolyVertex vert1, IwPolyVertex vert2, IwPolyVertex vert3,
										out IwPolyEdge edgeFromV1ToV2, out IwPolyEdge edgeFromV2ToV3,
										out IwPolyEdge edgeFromV3ToV1)
		{
			IwPolyEdge RadialEdge;
			// The triangle is built as a quad whose fourth corner repeats vert1. The side from
			// that corner back to vert1 has zero length and is skipped, so only three edges are
			// made. The fourth out edge is discarded.
			return CreateQuadPolyFromVertices(shell, vert1, vert2, vert3, vert1, out edgeFromV1ToV2, out edgeFromV2ToV3, out edgeFromV3ToV1, out RadialEdge);
		}

		/// <summary>
		/// Creates a three-or-four sided polygon (a triangle or rectangle) in an existing mesh.  All vertices should be in the same
		/// polymesh. Only the edges and polygon need to be created.  The polygon normal is calculated.  The
		/// edges are returned by reference.  If the supplied edges pointers are to rectangle edges, they are hooked to the new ones!
		/// In this way a rectangle of triangles could be created where the internal edges are shared thus reducing the total edge count.
		/// This function is not usually called by application developers.
		/// </summary>
		public IwPolyFace CreateQuadPolyFromVertices(IwPolyShell shell,
										IwPolyVertex lowerLeftVert, IwPolyVertex lowerRightVert, IwPolyVertex upperRightVert, IwPolyVertex upperLeftVert,
										out IwPolyEdge bottomEdge, out IwPolyEdge rightEdge, out IwPolyEdge topEdge, out IwPolyEdge leftEdge)
		{

			// All edges start out null. A side that is too short leaves its edge null, and callers
			// can see that.
			bottomEdge = null;
			rightEdge = null;
			leftEdge = null;
			topEdge = null;

			// Starts at four and drops by one for each side shorter than the combined tolerance of
			// its two ends. For a triangle passed as a quad, the repeated corner always removes
			// one, which leaves 3. Any further short side gives 2, and the call returns null.
			int iNumVerts = 4;
			if (lowerLeftVert.Point.DistanceBetween(lowerRightVert.Point) < (lowerLeftVert.Tolerance + lowerRightVert.Tolerance))
			{
				iNumVerts--;
			}
			if (lowerRightVert.Point.DistanceBetween(upperRightVert.Point) < (lowerRightVert.Tolerance + upperRightVert.Tolerance))
			{
				iNumVerts--;
			}
			if (upperRightVert.Point.DistanceBetween(upperLeftVert.Point) < (upperRightVert.Tolerance + upperLeftVert.Tolerance))
			{
				iNumVerts--;
			}
			if (upperLeftVert.Point.DistanceBetween(lowerLeftVert.Point) < (upperLeftVert.Tolerance + lowerLeftVert.Tolerance))
			{
				iNumVerts--;
			}
			// The check runs before any face is created, so a degenerate input allocates nothing.
			if (iNumVerts < 3)
			{
				return null;
			}
			double tol = Tolerance;
			IwPolyFace polyFace = new IwPolyFace(tol, this, null, shell);
			IwPolyLoop tempList;
			polyFace.StartEdgeLoop(out tempList);
			// Seeded with the first corner point and passed by reference through every AddEdge
			// call. FinishEdgeLoop then uses the accumulated value.
			IwVector3d edgeNormal = lowerLeftVert.Point;
			IwPolyVertex currVert = null;

			// Check for lowerLeft->lowerRight being a valid edge (ie not too short)
			if (lowerLeftVert.Point.DistanceBetween(lowerRightVert.Point) > (lowerLeftVert.Tolerance + lowerRightVert.Tolerance))
			{
				tempList.AddEdge(tol, lowerLeftVert.Point, lowerRightVert.Point, lowerLeftVert, lowerRightVert, this,
								 out bottomEdge, ref edgeNormal, currVert, out currVert);
			}

			// Check for lowerRight->upperRight being a valid edge (ie not too short)
			if (lowerRightVert.Point.DistanceBetween(upperRightVert.Point) > (lowerRightVert.Tolerance + upperRightVert.Tolerance))
			{
				tempList.AddEdge(tol, lowerRightVert.Point, upperRightVert.Point, lowerRightVert, upperRightVert, this,
								 out rightEdge, ref edgeNormal, currVert, out currVert);
			}

			// Check for upperRight->upperLeft being a valid edge (ie not too short)
			if (upperRightVert.Point.DistanceBetween(upperLeftVert.Point) > (upperRightVert.Tolerance + upperLeftVert.Tolerance))
			{
				tempList.AddEdge(tol, upperRightVert.Point, upperLeftVert.Point, upperRightVert, upperLeftVert, this,
								 out topEdge, ref edgeNormal, currVert, out currVert);
			}

			// Check for upperLeft->lowerLeft being a valid edge (ie not too short)
			if (upperLeftVert.Point.DistanceBetween(lowerLeftVert.Point) > (upperLeftVert.Tolerance + lowerLeftVert.Tolerance))
			{
				tempList.AddEdge(tol, upperLeftVert.Point, lowerLeftVert.Point, upperLeftVert, lowerLeftVert, this,
								 out leftEdge, ref edgeNormal, currVert, out currVert);
			}

			// Check the loop is valid
			if (tempList.ListCount < 3)
			{
				// New face loop isn't suitable - delete the new face
				IwAssert.Fails();
				polyFace.Dispose();
				return null;
			}

			// Closes the loop. Until this runs, the face has no complete boundary.
			tempList.FinishEdgeLoop(this, edgeNormal);

			// Call notify function to signal a new face has been created
			polyFace.Notify(IwNotifyOperation.ConstructionNotification, null, null);
			return polyFace;
		}

		/// <summary>
		/// Creates an N-sided polygon (an NGon for procedural based texture and material implementations) in this
		/// polygon brep.  All vertices should be in the same polymesh. Only the edges and polygon need to be created.
		/// The polygon normal is calculated.  The edges are returned by reference. ie they are put into a tmp_poly
		/// array on the parent to this face.
		/// </summary>
		public void CreateNGonFromVertices(IwPolyShell shell,
								IwTArray<IwPolyVertex> pVerts,
								out IwTArray<IwPolyEdge> rEdges)
		{
			// One entry is added for each input vertex, including a null for any side skipped as
			// too short. This keeps index x lined up with the side that starts at pVerts[x].
			IwTArray<IwPolyEdge> returnEdges = new IwTArray<IwPolyEdge>();
			double tol = Tolerance;
			IwPolyFace polyFace = new IwPolyFace(tol, this, null, shell);
			polyFace.StartEdgeLoop(out IwPolyLoop edgeList);
			IwVector3d edgeNormal = pVerts[0].Point;
			IwPolyVertex currVert = null;
			// Side x runs from pVerts[x] to pVerts[x+1]. The last side wraps back to pVerts[0].
			// With 4 vertices the sides are 0-1, 1-2, 2-3 and 3-0.
			for (int x = 0; x < pVerts.Size; x++)
			{
				IwPolyEdge currEdge = null;
				if (x < pVerts.Size - 1)
				{
					if (pVerts[x].Point.DistanceBetween(pVerts[x + 1].Point) > (pVerts[x].Tolerance + pVerts[x + 1].Tolerance))
					{
						edgeList.AddEdge(tol, pVerts[x].Point, pVerts[x + 1].Point, pVerts[x], pVerts[x + 1], this,
										out currEdge, ref edgeNormal, currVert, out currVert);
					}
				}
				else
				{
					if (pVerts[x].Point.DistanceBetween(pVerts[0].Point) > (pVerts[x].Tolerance + pVerts[0].Tolerance))
					{
						edgeList.AddEdge(tol, pVerts[x].Point, pVerts[0].Point, pVerts[x], pVerts[0], this,
										out currEdge, ref edgeNormal, currVert, out currVert);
					}
				}
				returnEdges.Add(currEdge);
			}

			// Assigned before the validity check, so the output array is filled even when the face
			// is discarded below.
			rEdges = returnEdges;
			// Check the loop is valid
			if (edgeList.ListCount < 3)
			{
				// New face loop isn't suitable - delete the new face
				IwAssert.Fails();
				polyFace.Dispose();
				return;
			}

			edgeList.FinishEdgeLoop(this, edgeNormal);

			// Call notify function to signal a new face has been created
			polyFace.Notify(IwNotifyOperation.ConstructionNotification, null, null);
		}

		/// <summary>
		/// Creates an N-sided polygon (an NGon for procedural based texture and material implementations) in this
		/// polygon brep.  All vertices should be in the same polymesh. Only the edges and polygon need to be created.
		/// The polygon normal is calculated.  The edges are returned by reference. ie they are put into a tmp_poly
		/// array on the parent to this face.  The new polygon must have at least three sides.
		/// </summary>
		public void CreateNGonFromVertices(IwPolyShell shell,
								IwTArray<IwPolyVertex> pVerts,
								IwTArray<IwVector3d> optNormals,
								IwTArray<IwVector2d> optUvs,
								out IwPolyFace rFace)
		{
			// Only edges that were actually created are added here, so index positions in this
			// array can differ from vertex indices.
			IwTArray<IwPolyEdge> returnEdges = new IwTArray<IwPolyEdge>();
			double tol = Tolerance;
			IwPolyFace polyFace = new IwPolyFace(tol, this, null, shell);
			polyFace.StartEdgeLoop(out IwPolyLoop edgeList);
			IwVector3d edgeNormal = pVerts[0].Point;
			IwPolyVertex currVert = null;
			for (int x = 0; x < pVerts.Size; x++)
			{
				IwPolyEdge currEdge = null;
				if (x < pVerts.Size - 1)
				{
					if (pVerts[x].Point.DistanceBetween(pVerts[x + 1].Point) > (pVerts[x].Tolerance + pVerts[x + 1].Tolerance))
					{
						edgeList.AddEdge(tol, pVerts[x].Point, pVerts[x + 1].Point, pVerts[x], pVerts[x + 1], this,
										out currEdge, ref edgeNormal, currVert, out currVert);
					}
				}
				else
				{
					if (pVerts[x].Point.DistanceBetween(pVerts[0].Point) > (pVerts[x].Tolerance + pVerts[0].Tolerance))
					{
						edgeList.AddEdge(tol, pVerts[x].Point, pVerts[0].Point, pVerts[x], pVerts[0], this,
										out currEdge, ref edgeNormal, currVert, out currVert);
					}
				}
				// Normals and UVs are looked up by vertex index x, not by edge count. Any
				// non-empty optNormals or optUvs array must hold at least as many entries as
				// pVerts.
				if (currEdge != null)
				{
					returnEdges.Add(currEdge);
					// There are three exclusive cases: normal only, normal with UV, or UV only.
					// Each created edge receives exactly one aux-data object, or none when both
					// arrays are empty.
					if (optNormals != null)
					{
						if (optNormals.Size > 0)
						{
							if (optUvs == null || optUvs.Size == 0)
							{
								var tempV1 = new IwPolyVertAuxData();
								tempV1.m_vNormal = optNormals[x];
								currEdge.SetAuxData(tempV1);
							}
						}
					}

					if (optNormals != null)
					{
						if (optNormals.Size > 0)
						{
							if (optUvs != null)
							{
								if (optUvs.Size > 0)
								{
									var tempV2 = new IwPolyVertAuxData();
									tempV2.m_vNormal = optNormals[x];
									tempV2.m_vUV = optUvs[x];
									currEdge.SetAuxData(tempV2);
								}
							}
						}
					}
					if (optNormals == null || optNormals.Size == 0)
					{
						if (optUvs != null)
						{
							if (optUvs.Size > 0)
							{
								var tempV3 = new IwPolyVertAuxData();
								tempV3.m_vUV = optUvs[x];
								currEdge.SetAuxData(tempV3);
							}
						}
					}
				}
			}

			// Assigned before validation. On failure it still points at the face that was passed
			// to DeletePolyFace.
			rFace = polyFace;
			// Check the loop is valid
			if (edgeList.ListCount < 3)
			{
				// New face loop isn't suitable - delete the new face
				IwAssert.Fails();
				// Unlike the overload above, this one removes the face through DeletePolyFace
				// instead of only disposing it.
				DeletePolyFace(polyFace, false, true, true);
				return;
			}

			edgeList.FinishEdgeLoop(this, edgeNormal);

			// Call notify function to signal a new face has been created
			polyFace.Notify(IwNotifyOperation.ConstructionNotification, null, null);
		}

		/// <summary>
		/// This function basically takes the face and all the points and create a set of minimal
		/// triangles from the supplied face. Use this to create traingles from a non planar set of points.
		/// A null face is created on pShell and handed back through rpPolyFace.
		/// </summary>
		public void CreateNonPlanarPoly(IwPolyShell pShell,
										IwTArray<IwVector3d> rPnts,
										ref IwPolyFace rpPolyFace)
		{
			double vTol = Tolerance;
			IwPolyFace face = rpPolyFace;
			if (face == null)
			{
				face = new IwPolyFace(vTol, this, null, pShell);
			}
			face.StartEdgeLoop(out IwPolyLoop edgeList);
			// Every point becomes a vertex. No points are merged by distance here, so duplicate
			// consecutive points produce zero-length edges.
			int t1 = rPnts.Size;
			var baryPnt = new IwVector3d();
			IwPolyVertex currVert = null;
			for (int t2 = 0; t2 < t1; t2++)
			{
				// The modulo closes the loop: with 5 points, t2 = 4 pairs with index 0.
				int tp1 = (t2 + 1) % t1;
				edgeList.AddEdge(vTol, rPnts[t2], rPnts[tp1], null, null, this,
								 out var currE, ref baryPnt, currVert, out currVert);
			}
			edgeList.FinishEdgeLoop(this, baryPnt);
			var tempNorm = new IwVector3d();
			// Computes the face normal from the finished loop. The returned vector itself is not
			// used.
			face.GetNormal(true, false, out tempNorm);
			rpPolyFace = face;
		}
		/// <summary>
		/// This function creates a simple rectangle of arbitrary orientation with the specified position and x and y sizes.
		/// No consideration is given to regions. The new face is put on the specified polyshell unless that is null.
		/// When null the per thread shell is used as the PolyTope code expects multiple shells to be assigned. This is
		/// a convenence function that takes an edge grid which can be used to do bulk checks for neighboring rectangles faces.
		/// </summary>
		public void CreateRectangle(double dTolerance,
										double dXSize, double dYSize,
										IwAxis2Placement crPosition,
										IwPolygonGrid2D edgeVertexGrid,
										IwPolyShell polyShellOfFace,
										bool makeTriangles,
										out IwPolyFace rpPolyFace)
		{
			IwTArray<IwSimple2DLineOrPoint> tempObjList = new IwTArray<IwSimple2DLineOrPoint>(64);
			IwTArray<IwPolyEdge> tempEdgeList = new IwTArray<IwPolyEdge>(64);
			IwVector3d bottomLeft = crPosition.Origin;
			// Corners come from the placement axes: BR = O + x·X, TL = O + y·Y, TR = TL + x·X.
			// With the origin at (0,0,0), X along the x-axis, Y along the y-axis and sizes 2 and
			// 3, TR is (2,3,0).
			IwVector3d bottomRight = bottomLeft + (dXSize * (crPosition.XAxis));
			IwVector3d topLeft = bottomLeft + (dYSize * (crPosition.YAxis));
			IwVector3d topRight = topLeft + (dXSize * (crPosition.XAxis));
			IwPolyEdge bLEdge = null;
			IwPolyEdge bREdge = null;
			IwPolyEdge tLEdge = null;
			IwPolyEdge tREdge = null;
			IwTArray<IwSimple2DLineOrPoint> objList = tempObjList;
			objList.ReSet();
			// The grid is searched in the plane only, using the x and y of BL and TR, so z plays
			// no part in finding candidates.
			IwExtent2d searchExtent = new IwExtent2d(new IwVector2d(bottomLeft.x, bottomLeft.y));
			searchExtent.AddPoint2d(new IwVector2d(topRight.x, topRight.y));
			// Squared distances are compared against the squared tolerance, which avoids a square
			// root. A tolerance of 0.01 gives 0.0001.
			double tol2 = dTolerance * dTolerance;
			//There is a BIG in here where the gird doesnt update if you add an edge but not an edges start vertex.
			edgeVertexGrid.GetObjectsInBox(searchExtent, objList);
			for (int x = 0; x < objList.Size; x++)
			{
				// Grid entries are edges registered at their start vertex, so the candidate vertex
				// is that start vertex.
				IwPolyVertex currPolyVert = (objList[x].m_relatedObject as IwPolyEdge).StartVertex;
				IwVector3d tempPnt = currPolyVert.Point;
				// Because of the else-if chain, a vertex within tolerance of several corners is
				// matched only to the first of them, in the order BL, BR, TL, TR.
				if (tempPnt.DistanceBetweenSquared(bottomLeft) < tol2)
				{
					currPolyVert.GetStartingPolyEdges(tempEdgeList);
					int arrayLength = tempEdgeList.Size;
					IwPolyEdge[] tempArray = tempEdgeList.DataArray;
					for (int y = 0; y < arrayLength; y++)
					{
						IwPolyEdge tempEdge = tempArray[y];
						// Only lamina edges, which belong to one face, are taken for gluing. If
						// several match, the last one in the list wins.
						if (tempEdge.IsLamina())
						{
							bLEdge = tempEdge;
						}
					}
				}
				else if (tempPnt.DistanceBetweenSquared(bottomRight) < tol2)
				{
					currPolyVert.GetStartingPolyEdges(tempEdgeList);
					int arrayLength = tempEdgeList.Size;
					IwPolyEdge[] tempArray = tempEdgeList.DataArray;
					for (int y = 0; y < arrayLength; y++)
					{
						IwPolyEdge tempEdge = tempArray[y];
						if (tempEdge.IsLamina())
						{
							bREdge = tempEdge;
						}
					}
				}
				else if (tempPnt.DistanceBetweenSquared(topLeft) < tol2)
				{
					currPolyVert.GetStartingPolyEdges(tempEdgeList);
					int arrayLength = tempEdgeList.Size;
					IwPolyEdge[] tempArray = tempEdgeList.DataArray;
					for (int y = 0; y < arrayLength; y++)
					{
						IwPolyEdge tempEdge = tempArray[y];
						if (tempEdge.IsLamina())
						{
							tLEdge = tempEdge;
						}
					}
				}
				else if (tempPnt.DistanceBetweenSquared(topRight) < tol2)
				{
					currPolyVert.GetStartingPolyEdges(tempEdgeList);
					int arrayLength = tempEdgeList.Size;
					IwPolyEdge[] tempArray = tempEdgeList.DataArray;
					for (int y = 0; y < arrayLength; y++)
					{
						IwPolyEdge tempEdge = tempArray[y];
						if (tempEdge.IsLamina())
						{
							tREdge = tempEdge;
						}
					}
				}
			}

			CreateRectangle(dTolerance, bottomLeft, bottomRight,
							topLeft, topRight,
							bLEdge, bREdge, tLEdge, tREdge,
							crPosition.ZAxis,
							edgeVertexGrid, polyShellOfFace,
							out rpPolyFace);
		}

		/// <summary>
		/// Connects two compatible edges (ie they have opposite directions) so
		/// that they are shared between two polygons.
		/// </summary>
		public void GlueSimple(IwPolyEdge pEdge1, IwPolyEdge pEdge2)
		{
			// Both edges must already sit in circular radial rings with non-null links. The four
			// assignments splice the two rings into one, so each edge becomes a radial neighbour
			// of the other.
			IwPolyEdge Temp1 = pEdge1.m_pNextRadialE;
			IwPolyEdge Temp2 = pEdge2.m_pLastRadialE;

			pEdge1.m_pNextRadialE = pEdge2;
			pEdge2.m_pLastRadialE = pEdge1;

			Temp2.m_pNextRadialE = Temp1;
			Temp1.m_pLastRadialE = Temp2;
		}
		/// <summary>
		/// This function created a rectangle out of four explicitly identified corner points but some
		/// of the points may already have polyEdges SO the rectangle has to use the existing edge
		/// as its complete edge. Of course the edges also have to connect to other edges. The endpoints of this
		/// face can be null or supplied.  If they are null the edge getting added to the polyFace will be
		/// left alone and not put on the given list.
		/// </summary>
		public void CreateRectangle(double dTolerance,
										IwVector3d sBL, IwVector3d sBR, IwVector3d sTL, IwVector3d sTR,
										IwPolyEdge pBL, IwPolyEdge pBR, IwPolyEdge pTL, IwPolyEdge pTR,
										IwVector3d polyNormal, IwPolygonGrid2D edgeVertexGrid,
										IwPolyShell polyShellOfFace,
										out IwPolyFace rpPolyFace)
		{
			IwPolyFace polyFace = new IwPolyFace(dTolerance, this, null, polyShellOfFace);
			IwPolyBrep polyBrep = polyFace.PolyBrep;
			polyFace.StartEdgeLoop(out IwPolyLoop edgeList);
			IwPolyVertex el1 = null;
			IwPolyVertex el2 = null;
			IwPolyVertex el3 = null;
			IwPolyVertex el4 = null;
			if (pBL != null)
			{
				el1 = pBL.StartVertex;
			}
			if (pBR != null)
			{
				el2 = pBR.StartVertex;
			}
			if (pTL != null)
			{
				el3 = pTL.StartVertex;
			}
			if (pTR != null)
			{
				el4 = pTR.StartVertex;
			}
			var mD = new IwVector3d();
			IwPolyVertex currVert = null;
			// The side is built from the two corners' existing vertices when they are known, so
			// neighbouring faces share the same vertices.
			edgeList.AddEdge(dTolerance, sBL, sBR, el1, el2, polyBrep, out IwPolyEdge currEdge, ref mD, currVert, out currVert);
			if (pBR != null)
			{
				//The winding order is very important here I do a four way
				//check of the two edges to determine if they stayed pointed the correct way.
				if (ReferenceEquals(pBR.EndVertex, currEdge.StartVertex))
				{
					el1 = currEdge.EndVertex;
					polyBrep.GlueSimple(currEdge, pBR);
				}
			}
			// If no existing vertex was found, the new edge is registered in the grid at its start
			// vertex, so later rectangles can find and reuse it.
			if (el1 == null && edgeVertexGrid != null)
			{
				el1 = currEdge.StartVertex;
				IwExtent2d tExtent = new IwExtent2d(new IwVector2d(el1.Point));
				edgeVertexGrid.AddEdgeAsStartVertex(currEdge, tExtent);
			}
			// The corner variables are reused as this loop walks BL, BR, TR, TL. Each side's end
			// vertex has to be known before the next side is built, or the corners will not be
			// shared.
			edgeList.AddEdge(dTolerance, sBR, sTR, el2, el4, polyBrep, out currEdge, ref mD, currVert, out currVert);
			if (pTR != null)
			{
				//The winding order is very important here I do a four way
				//check of the two edges to determine if they stayed pointed the correct way.
				if (ReferenceEquals(pTR.EndVertex, currEdge.StartVertex))
				{
					el2 = currEdge.EndVertex;
					polyBrep.GlueSimple(pTR, currEdge);
				}
			}
			if (el2 == null && edgeVertexGrid != null)
			{
				el2 = currEdge.StartVertex;
				IwExtent2d tExtent = new IwExtent2d(new IwVector2d(el2.Point));
				edgeVertexGrid.AddEdgeAsStartVertex(currEdge, tExtent);
			}
			edgeList.AddEdge(dTolerance, sTR, sTL, el4, el3, polyBrep, out currEdge, ref mD, currVert, out currVert);
			if (pTL != null)
			{
				//The winding order is very important here I do a four way
				//check of the two edges to determine if they stayed pointed the correct way.
				if (ReferenceEquals(pTL.EndVertex, currEdge.StartVertex))
				{
					el4 = currEdge.EndVertex;
					polyBrep.GlueSimple(pTL, currEdge);
				}
			}
			if (el4 == null && edgeVertexGrid != null)
			{
				el4 = currEdge.StartVertex;
				IwExtent2d tExtent = new IwExtent2d(new IwVector2d(el4.Point));
				edgeVertexGrid.AddEdgeAsStartVertex(currEdge, tExtent);
			}
			edgeList.AddEdge(dTolerance, sTL, sBL, el3, el1, polyBrep, out currEdge, ref mD, currVert, out currVert);
			if (pBL != null)
			{
				//The winding order is very important here I do a four way
				//check of the two edges to determine if they stayed pointed the correct way.
				if (ReferenceEquals(pBL.EndVertex, currEdge.StartVertex))
				{
					el3 = currEdge.EndVertex;
					polyBrep.GlueSimple(pBL, currEdge);
				}
			}
			if (el3 == null && edgeVertexGrid != null)
			{
				el3 = currEdge.StartVertex;
				IwExtent2d tExtent = new IwExtent2d(new IwVector2d(el3.Point));
				edgeVertexGrid.AddEdgeAsStartVertex(currEdge, tExtent);
			}
			edgeList.FinishEdgeLoop(polyBrep, mD);
			rpPolyFace = polyFace;
			// The caller's normal is set after FinishEdgeLoop, so it replaces whatever normal the
			// loop produced. A deviation of zero marks the face as exactly planar.
			polyFace.m_vNormal = polyNormal;
			polyFace.m_dMaxDeviation = 0.0;
		}

		/// <summary>
		/// This function created a rectangle out of four explicitly identified corner
		/// points but some of the points may already have polyEdges SO the rectangle
		/// has to use the existing edge as its complete edge. Of course the edges also
		/// have to connect to other edges.  The endpoints of this face can be null or
		/// supplied.  If they are null the edge getting added to the polyFace will be
		/// left alone and not put on the given list.
		/// </summary>
		public void CreateRectangle(double dTolerance,
										double dXSize, double dYSize,
										IwAxis2Placement crPosition,
										bool makeTriangles,
										out IwPolyFace rpPolyFace,
										IwTArray<IwPolyEdge> pOptEdges,
										IwTree<IwPolyVertex> pOptVertTree)
		{
			IwVector3d bottomLeft = crPosition.Origin;
			IwVector3d bottomRight = bottomLeft + (dXSize * (crPosition.XAxis));
			IwVector3d topLeft = bottomLeft + (dYSize * (crPosition.YAxis));
			IwVector3d topRight = topLeft + (dXSize * (crPosition.XAxis));
			IwPolyVertex bLPolyVertex = null;
			IwPolyVertex bRPolyVertex = null;
			IwPolyVertex tLPolyVertex = null;
			IwPolyVertex tRPolyVertex = null;
			if (pOptVertTree != null)
			{
				IwTArray<IwPolyVertex> tempVertList = new IwTArray<IwPolyVertex>();
				tempVertList.ReSet();
				// The search box is the 3-D box spanned by BL and TR.
				IwExtent3d searchExtent = new IwExtent3d(bottomLeft);
				searchExtent.AddPoint3d(topRight);
				double tol2 = dTolerance * dTolerance;
				pOptVertTree.GetObjectsInBox(searchExtent, tempVertList);
				for (int x = 0; x < tempVertList.Size; x++)
				{
					IwPolyVertex currPolyVert = tempVertList[x];
					IwVector3d tempPnt = currPolyVert.Point;
					// Squared distances again. Each vertex is matched to at most one corner, the
					// first in BL, BR, TL, TR order.
					if (tempPnt.DistanceBetweenSquared(bottomLeft) < tol2)
					{
						bLPolyVertex = currPolyVert;
					}
					else if (tempPnt.DistanceBetweenSquared(bottomRight) < tol2)
					{
						bRPolyVertex = currPolyVert;
					}
					else if (tempPnt.DistanceBetweenSquared(topLeft) < tol2)
					{
						tLPolyVertex = currPolyVert;
					}
					else if (tempPnt.DistanceBetweenSquared(topRight) < tol2)
					{
						tRPolyVertex = currPolyVert;
					}
				}
			}
			CreateRectangle(dTolerance, bottomLeft, bottomRight,
							topLeft, topRight,
							bLPolyVertex, bRPolyVertex, tLPolyVertex, tRPolyVertex,
							crPosition.ZAxis,
							makeTriangles, out rpPolyFace,
							pOptEdges, pOptVertTree);
		}
		/// <summary>
		/// This function created a rectangle out of four explicitly identified corner points but some
		/// of the points may already have polyEdges SO the rectangle has to use the existing edge
		/// as its complete edge. Of course the edges also have to connect to other edges. The endpoints of this
		/// face can be null or supplied.  If they are null the edge getting added to the polyFace will be
		/// left alone and not put on the given list.
		/// </summary>
		public void CreateRectangle(double dTolerance,
										IwVector3d sBL, IwVector3d sBR, IwVector3d sTL, IwVector3d sTR,
										IwPolyVertex pBL, IwPolyVertex pBR, IwPolyVertex pTL, IwPolyVertex pTR,
										IwVector3d polyNormal, bool makeTriangles,
										out IwPolyFace rpPolyFace, IwTArray<IwPolyEdge> pOptEdges, IwTree<IwPolyVertex> pOptVertTree)
		{
			// Cleared so the output holds only this rectangle's edges, in creation order.
			if (pOptEdges != null)
			{
				pOptEdges.ReSet();
			}
			// A null shell is passed here, unlike the grid overloads.
			IwPolyFace polyFace = new IwPolyFace(dTolerance, this, null, null);
			IwPolyBrep polyBrep = polyFace.PolyBrep;
			polyFace.StartEdgeLoop(out IwPolyLoop edgeList);
			var mD = new IwVector3d();
			IwPolyVertex currVert = null;
			edgeList.AddEdge(dTolerance, sBL, sBR, pBL, pBR, polyBrep,
							 out IwPolyEdge currEdge, ref mD, currVert, out currVert);
			// A corner with no existing vertex takes the one the new edge created and adds it to
			// the tree. Later rectangles then reuse it instead of duplicating it.
			if (pBL == null && pOptVertTree != null)
			{
				pBL = currEdge.StartVertex;
				IwExtent3d tempSearchExtent2 = new IwExtent3d(pBL.Point, pBL.Point);
				pOptVertTree.AddToSpatialTree(tempSearchExtent2, pBL);
			}
			if (pOptEdges != null)
			{
				pOptEdges.Add(currEdge);
			}
			edgeList.AddEdge(dTolerance, sBR, sTR, pBR, pTR, polyBrep,
							 out currEdge, ref mD, currVert, out currVert);
			if (pBR == null && pOptVertTree != null)
			{
				pBR = currEdge.StartVertex;
				IwExtent3d tempSearchExtent2 = new IwExtent3d(pBR.Point, pBR.Point);
				pOptVertTree.AddToSpatialTree(tempSearchExtent2, pBR);
			}
			if (pOptEdges != null)
			{
				pOptEdges.Add(currEdge);
			}
			IwPolyEdge tempEdgeBL2TR = null;
			IwPolyEdge tempEdgeTR2BL = null;
			// In triangle mode the first face is BL-BR-TR, closed by the diagonal TR to BL, and it
			// is finished here. A second face BL-TR-TL begins with the opposite diagonal, BL to
			// TR.
			if (makeTriangles)
			{
				edgeList.AddEdge(dTolerance, sTR, sBL, pTR, pBL, polyBrep,
								 out tempEdgeBL2TR, ref mD, currVert, out currVert);
				if (pOptEdges != null)
				{
					pOptEdges.Add(tempEdgeBL2TR);
				}
				edgeList.FinishEdgeLoop(polyBrep, mD);
				polyFace.m_vNormal = polyNormal;
				polyFace.m_dMaxDeviation = 0.0;
				polyFace = new IwPolyFace(dTolerance, this, null, null);
				polyFace.StartEdgeLoop(out edgeList);
				// Reset so the second face's loop does not continue from the first face's last
				// vertex.
				currVert = null;
				edgeList.AddEdge(dTolerance, sBL, sTR, pBL, pTR, polyBrep,
								 out tempEdgeTR2BL, ref mD, currVert, out currVert);
			}
			edgeList.AddEdge(dTolerance, sTR, sTL, pTR, pTL, polyBrep,
							 out currEdge, ref mD, currVert, out currVert);
			if (pTR == null && pOptVertTree != null)
			{
				pTR = currEdge.StartVertex;
				IwExtent3d tempSearchExtent2 = new IwExtent3d(pTR.Point, pTR.Point);
				pOptVertTree.AddToSpatialTree(tempSearchExtent2, pTR);
			}
			if (pOptEdges != null)
			{
				pOptEdges.Add(currEdge);
			}
			edgeList.AddEdge(dTolerance, sTL, sBL, pTL, pBL, polyBrep,
							 out currEdge, ref mD, currVert, out currVert);
			if (pTL == null && pOptVertTree != null)
			{
				pTL = currEdge.StartVertex;
				IwExtent3d tempSearchExtent2 = new IwExtent3d(pTL.Point, pTL.Point);
				pOptVertTree.AddToSpatialTree(tempSearchExtent2, pTL);
			}
			if (pOptEdges != null)
			{
				pOptEdges.Add(currEdge);
			}
			edgeList.FinishEdgeLoop(polyBrep, mD);
			rpPolyFace = polyFace;
			polyFace.m_vNormal = polyNormal;
			polyFace.m_dMaxDeviation = 0.0;
			// The two diagonals run in opposite directions and are glued only after both faces are
			// complete, so they become one shared internal edge.
			if (tempEdgeBL2TR != null)
			{
				polyBrep.GlueSimple(tempEdgeBL2TR, tempEdgeTR2BL);
			}
		}
	}
}
