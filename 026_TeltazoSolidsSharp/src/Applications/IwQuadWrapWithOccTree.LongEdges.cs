using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Linq;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>Quad wrap using occ tree to determine where to try to see if wrap can be merged</summary>
	public partial class IwQuadWrapWithOccTree
    {
		internal void SimplifyMesh()
		{
            /*This function simplifies the quad mesh by trying to remove edges between faces in the quad mesh. The occ tree is used to find out which quad faces belong together.
			 * 
			 * The mapping from the original quad wrap is used to retrieve the correct tree node given a face. The parent nodes are kept in a hash set, and for each of them the edges between its child faces are removed when they form a complete group.
			 * */

			
            IwTArray<IwPolyFace> allFaces = m_quadWrapBrep.GetPolyFaces();
			HashSet<IwOccTreeNode> set = new HashSet<IwOccTreeNode>();
            foreach (IwPolyFace polyFace in allFaces)
			{
                // Faces are grouped by the parent of their tree node, so siblings from the same
                // refinement end up in one group.
                IwOccTreeNode node = m_faceToNodeMap[polyFace].m_parent;

                if (node.m_facesOfChildren == null)
                {
                    node.m_facesOfChildren = new IwTArray<IwPolyFace>();
                }

				node.m_facesOfChildren.Add(polyFace);

				if (set.Contains(node) == false)
				{
					set.Add(node);
				}
			}

			foreach (IwOccTreeNode node in set)
			{
				/*obtain all adjacent faces to the faces contained within this node*/

                HashSet<IwPolyFace> adjacentFaces = new HashSet<IwPolyFace>();

				foreach (IwPolyFace childFace in node.m_facesOfChildren)
				{
					IwTArray<IwPolyFace> childAdjacentFaces = new IwTArray<IwPolyFace>();
					childFace.GetAdjacentPolyFaces(true, 0.0, childAdjacentFaces, null);

					foreach (IwPolyFace adjFace in childAdjacentFaces)
					{
						adjacentFaces.Add(adjFace);
					}
				}

                /*at the quad level first, we only try to remove 4 edges, to see if we can go back to a square. The edges are only removed when all 4 interior edges are found*/

                if (node.m_facesOfChildren.Size == 4)
                {
                    IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();

                    FindInteriorEdgesOfAdjFaces(node.m_facesOfChildren, interiorEdges);

                    // Edges are removed only when the group yields exactly as many interior edges
                    // as it has faces. A partly deleted or deformed group is left alone.
                    if (interiorEdges.Size == 4)
                    {
						foreach (IwPolyEdge edge in interiorEdges)
						{
							m_quadWrapBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
						}
					}
                }

                /*if the node has 6 faces, only remove the edges when all 6 interior edges are found*/
                if (node.m_facesOfChildren.Size == 6)
				{
                    IwTArray<IwPolyEdge> interiorEdges = new IwTArray<IwPolyEdge>();

                    FindInteriorEdgesOfAdjFaces(node.m_facesOfChildren, interiorEdges);

                    if (interiorEdges.Size == 6)
                    {
                        foreach (IwPolyEdge edge in interiorEdges)
                        {
                            m_quadWrapBrep.RemoveEdgeBetweenCoplanarFaces(edge, true, null);
                        }
                    }
                }
			}
		}

        internal static IwStatus SWCreatePolyBrep(double edgeSize, int quadWrapRefinements, bool doConcaveRepaving, IwGrid pGrid, IwMesh inputMesh, bool dropPointsToMesh, int lIteration, double muValue, double lamdaValue, int lSubDLevel, IwProgressTracker progress, out IwPolyBrep rNewPolyBrep)
        {
            rNewPolyBrep = null;

            // The quad wrap and the closest-point queries need the input mesh's edge topology, so
            // it is built first.
            inputMesh.CreateEdgeTopology();

			IwQuadWrapWithOccTree quadWrapper = new IwQuadWrapWithOccTree(pGrid, inputMesh, edgeSize, quadWrapRefinements, muValue, lamdaValue);

            IwStatus status;
            status = quadWrapper.CreateAndSmoothInitialQuadWrap(progress);
            if (status != IwStatus.Success)
            {
                IwAssert.Message("Error in QuadWrap");
				return IwStatus.Error;
            }

            HashSet<IwPolyVertex> usedOctTreeVertices;

            // Faces on the wrong side are deleted only when there is no concave repaving, because
            // repaving relies on those faces still being present.
            if (quadWrapRefinements == 0 || doConcaveRepaving == false)
            {
                /*getting rid of black faces is reasonably fine if we are not going to do repaving lets face it*/
                HashSet<IwPolyFace> wrongSideFaces = new HashSet<IwPolyFace>();
                quadWrapper.AddFacesOnWrongSideOfMesh(wrongSideFaces);

                IwTArray<IwPolyFace> toDeleteFaces = new IwTArray<IwPolyFace>();
                foreach (IwPolyFace faceOnWrongSide in wrongSideFaces)
                {
					toDeleteFaces.Add(faceOnWrongSide);
				}

				quadWrapper.m_quadWrapBrep.DeletePolyFaces(toDeleteFaces, false, true, true);
			}

			quadWrapper.TestMeshForIssues();

			usedOctTreeVertices = new HashSet<IwPolyVertex>();
			quadWrapper.m_mesh.PlanarDepthVertexSmoothing(quadWrapper.m_quadWrapBrep, quadWrapper.m_maxProjectionScale, quadWrapper.m_maxProjectionScale, usedOctTreeVertices, 0.3);

			if (doConcaveRepaving)
            {
                //do some quad paving for the concave areas

                IwQuadPaving quadPaving = new IwQuadPaving(quadWrapper.m_quadWrapBrep, inputMesh, true);
                // Paving uses an edge size 2.25 times the wrap edge size. With an edge size of 4,
                // the paving edge size is 9.
                quadPaving.m_edgeSize = edgeSize * 2.25;

                status = quadPaving.FixConcaveAreasWithQuadPaving(progress);

                if (status != IwStatus.Success)
                {
                    IwAssert.Message("Error in QuadWrap");
					return IwStatus.Error;
				}
            }

            progress.UpdateCurrentTaskPercentage(0.95);

            rNewPolyBrep = quadWrapper.m_quadWrapBrep;

			return IwStatus.Success;
        }

		internal void FindAndSubdivideLongAndOffMeshEdges(int currentSubdivisionLevel)
		{
			HashSet<IwPolyEdge> longEdges = new HashSet<IwPolyEdge>();
			IwTArray<IwPolyEdge> allEdges = m_quadWrapBrep.GetPolyEdges();
			int numEdges = allEdges.Size;
			int numThreads = Environment.ProcessorCount;
			
			// Edges are split into contiguous index ranges of about numEdges / ProcessorCount
			// each; Math.Max keeps the range size at least 1 when there are fewer edges than
			// processors. Only longEdges is shared between threads, so every write to it happens
			// under the lock.
			Parallel.ForEach(Partitioner.Create(0, numEdges, Math.Max(1, numEdges / numThreads)), (range, loopState) => {
				int loopStart = range.Item1;
				int loopEnd = range.Item2;
				for (int index = loopStart; index < loopEnd; index++)
				{
					IwPolyEdge edge = allEdges[index];
					bool longEdge = false;

					/*this is the length of the polyedge. edges shorter than half the edge size are skipped*/
					double length = edge.Length();

					// Edges shorter than half the edge size are never marked by themselves. With
					// m_edgeSize 10, an edge of 4.9 is skipped and one of 12.1 counts as long
					// without any mesh query.
					if (length < m_edgeSize / 2)
					{
						continue;
					}

					if (length > m_edgeSize * 1.2)
					{
						/*long edge*/
						longEdge = true;
					}
					else
					{
						/*a rounding test*/
						IwVector3d meshPoint;
						bool valid;

						IwVector3d edgeMiddle = edge.Evaluate(0.5);

						m_mesh.ClosestPoint(edgeMiddle, m_quadWrapBrep.Tolerance, out valid, out meshPoint);

						if (valid == true)
						{
							/*the edge is off the mesh when its middle is further away than a third of its length*/
							if (edgeMiddle.DistanceBetween(meshPoint) > length / 3.0)
							{
								longEdge = true;
							}
						}
					}

					if (longEdge == true)
					{
						lock (longEdges)
						{
							if (longEdges.Contains(edge) == false)
							{
								longEdges.Add(edge);
								// Both half edges of a shared edge are recorded, so the cut is
								// made on the faces on both sides.
								if ((edge.Radial != null) && (longEdges.Contains(edge.Radial) == false))
								{
									longEdges.Add(edge.Radial);
								}
							}

							/*check to see if we need to cut two edges away from the next/prev edge*/

							IwPolyEdge nextCCWEdge = edge.CCWPolyEdge;
							// The edge two CCW steps on is the opposite side in a quad face. It is
							// cut as well, so the face is split across its whole width rather than
							// on one side only.
							IwPolyEdge nextCCWEdge2 = nextCCWEdge.CCWPolyEdge;
							// The opposite edge is added whenever it exceeds half the edge size,
							// even if it is not long by itself. Radial is added without a Contains
							// check because HashSet.Add ignores duplicates.
							if (nextCCWEdge2.Length() > m_edgeSize * 0.5)
							{
								if (longEdges.Contains(nextCCWEdge2) == false)
								{
									longEdges.Add(nextCCWEdge2);
								}
								if (nextCCWEdge2.Radial != null)
								{
									longEdges.Add(nextCCWEdge2.Radial);
								}
							}
						}
					}
				}
			});

			/*we cut around the edges that need it first, then we project and smooth*/

			DoubleEdgeCutLongEdges(longEdges);

			HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();
			m_mesh.RayBasedProjection(m_quadWrapBrep, m_maxProjectionScale, usedVertices);
			m_mesh.PlanarDepthVertexSmoothing(m_quadWrapBrep, m_maxProjectionScale, m_maxProjectionScale, usedVertices, 1.0);
		}

		internal void DoubleEdgeCutLongEdges(HashSet<IwPolyEdge> longEdges)
		{
			/*we need to keep track of each long edge pair, as we are cutting around each of the long edges (so we don't deform it)*/
			Dictionary<IwPolyEdge, IwPolyEdge> longEdgePairToCut = new Dictionary<IwPolyEdge, IwPolyEdge>();
			/*we also need all long edges, as we are cutting around them, so we dont deform them*/
			foreach (IwPolyEdge edge in longEdges)
			{
				if (edge.IsManifold())
				{
					IwPolyEdge radial = edge.Radial;

					// Only one half of each manifold pair is kept as a key. Non-manifold edges are
					// still cut but get no pair entry.
					if (longEdgePairToCut.ContainsKey(edge) == false && longEdgePairToCut.ContainsKey(radial) == false)
					{
						longEdgePairToCut.Add(edge, radial);
					}

				}
			}

			IwTArray<IwPolyFace> allNewFaces = new IwTArray<IwPolyFace>();

			/*first we make a double cut around the long edges so that we don't deform the edges too much*/
			Dictionary<IwPolyFace, IwTArray<IwVector3d>> cutLines = IwPolyBrep.CreateDoubleEdgeFaceCuttingLines(longEdges, true);

			/*figure out what vertices we should ignore while fixing the mesh by seeing what verts are added in cutting around the long edges*/
			HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();
			IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
			foreach (var item in cutLines)
			{
				// The vertices are read before SubdivideWithCutLines merges and clears cutLines,
				// because after that the keys can no longer be enumerated.
				item.Key.GetPolyVertices(vertices);
				foreach (IwPolyVertex vert in vertices)
				{
					usedVertices.Add(vert);
				}
			}

			HashSet<IwPolyVertex> ignoreVertices;
			// ignoreVertices receives every brep vertex that did not start an edge of a cut face.
			// The cut-line dictionary is disposed and emptied by this call.
			SubdivideWithCutLines(m_quadWrapBrep, cutLines, 0, allNewFaces, out ignoreVertices);

			LongEdgeProjection(usedVertices, ignoreVertices, longEdgePairToCut);
		}

		private void WalkDownLongEdgePair(IwPolyEdge end1, IwPolyEdge end2, HashSet<IwPolyVertex> usedVertices, IwTArray<IwPolyVertex> movedVerts, IwTArray<IwVector3d> newPoints)
		{
			IwPolyVertex end1EndVert = end1.EndVertex;
			IwPolyVertex end2EndVert = end2.EndVertex;

			// The two end vertices are expected to share an edge. If they do not, the code asserts
			// but still continues.
			end1EndVert.FindPolyEdgeBetween(end2EndVert, out IwPolyEdge connectingEdge);

			if (connectingEdge == null)
			{
				IwAssert.Fails();
			}

			double tolerance = m_edgeSize * 0.2;
			double maxLengthFromInitialPoint = m_edgeSize * 0.8;

			/*step things in opposite directions*/
			IwStepAlongMesh stepper1 = new IwStepAlongMesh(m_mesh, end1.StartPoint, end1.CCWVector, 30, maxLengthFromInitialPoint, tolerance);
			IwStepAlongMesh stepper2 = new IwStepAlongMesh(m_mesh, end2.StartPoint, end2.CCWVector, 30, maxLengthFromInitialPoint, tolerance);

			int maxIterations = 30;
			for (int i = 0; i < maxIterations; i++)
			{
				stepper1.MakeStep(0.1, null);
				stepper2.MakeStep(0.1, null);

				bool stop = false;

				if (stepper1.m_doneStepping == true && stepper2.m_doneStepping == true)
				{
					stop = true;
				}

				/*if the distance between the endpoints of the stepper is less than the current stepper distance, the edge should have been cut away*/
				if (stepper1.m_steppedPoints.LastElement.DistanceBetween(stepper2.m_steppedPoints.LastElement) < Math.Max(stepper1.m_currentDistanceToStart, stepper2.m_currentDistanceToStart))
				{
					stop = true;
				}

				if (stop == true)
				{
					// Only the end vertices are moved. Start vertices stay fixed so that the
					// smoothing does not pull them.
					usedVertices.Add(end1EndVert);
					usedVertices.Add(end2EndVert);

					/*dont add StartVertex_CCW as we don't want it included in the smoothing*/
					movedVerts.Add(end1EndVert);
					newPoints.Add(stepper1.m_steppedPoints.LastElement);

					movedVerts.Add(end2EndVert);
					newPoints.Add(stepper2.m_steppedPoints.LastElement);

					break;
				}
			}
		}

		/*Project the verts onto the mesh, using the verts around the cut faces and the given ignore verts as the used list*/
		private IwStatus LongEdgeProjection(HashSet<IwPolyVertex> verticesAroundCuts, HashSet<IwPolyVertex> ignoreVerts, Dictionary<IwPolyEdge, IwPolyEdge> longEdgePairs)
		{
			/*faces to use for a crude ray based projection. We want to read these back off to the mesh surface without changing its surface normals (same as quad fixing with quad paving). 
			 * Because the cuts were done with cut lines meant for recreating faces, cut faces after the first cut does not contain only faces made in the 
			 * making of a cut line. We instead get a list of the vertices from each cut made, add the vertices fed in, and use them for the projection.
			 */

			HashSet<IwPolyVertex> usedVertices = new HashSet<IwPolyVertex>();

			foreach (var vert in verticesAroundCuts)
			{
				usedVertices.Add(vert);
			}

			foreach (var ignorev in ignoreVerts)
			{
				usedVertices.Add(ignorev);
			}

			m_mesh.RayBasedProjection(m_quadWrapBrep, m_maxProjectionScale, usedVertices);
			
			return IwStatus.Success;
		}

		/// <summary>on the given mesh, Project all vertices onto thier nearest mesh location and then do one iteration of averaging smoothing on all vertices</summary>
		internal void ProjectAndSmoothVertices(HashSet<IwPolyVertex> ignoreVertices)
		{
			Dictionary<IwPolyVertex, double> floatingVertices = new Dictionary<IwPolyVertex, double>();
			// The whole project-and-smooth cycle runs twice. floatingVertices persists across both
			// passes, so vertices that float in the first pass stay in the set.
			for (int loopIterations = 0; loopIterations < 2; loopIterations++)
			{
				IwTArray<IwPolyVertex> allBrepVertices = m_quadWrapBrep.GetPolyVertices();

				IwTArray<IwVector3d> newPoints = new IwTArray<IwVector3d>();
				IwTArray<IwPolyVertex> newPointVerts = new IwTArray<IwPolyVertex>();		

				foreach (IwPolyVertex polyVertex in allBrepVertices)
				{
					if (ignoreVertices.Contains(polyVertex) == false)
					{
						newPointVerts.Add(polyVertex);
					}
				}

				newPoints.SetSize(newPointVerts.Size);

				int loopSize = newPointVerts.Size;

				if (loopSize == 0)
				{
					continue;
				}

				int numThreads = Environment.ProcessorCount;
				Parallel.ForEach(Partitioner.Create(0, loopSize, Math.Max(1, loopSize / numThreads)), (range3, loopState) => {

					int loopStart = range3.Item1;
					int loopEnd = range3.Item2;

					IwTArray<IwPolyEdge> startPolyEdges = new IwTArray<IwPolyEdge>();

					for (int index = loopStart; index < loopEnd; ++index)
					{
						IwPolyVertex polyVertex = newPointVerts[index];

						m_mesh.ClosestPoint(polyVertex.Point, m_quadWrapBrep.Tolerance, out bool valid, out IwVector3d projPoint);

						if (valid == false)
						{
							newPoints[index] = polyVertex.Point;
							continue;
						}

						polyVertex.GetStartingPolyEdges(startPolyEdges);

						double averageEdgeLength = 0.0;
						double averageProjLengthLength = 0.0;
						foreach (IwPolyEdge startEdge in startPolyEdges)
						{
							IwVector3d edgeEnd = startEdge.EndPoint;
							averageEdgeLength += edgeEnd.DistanceBetween(polyVertex.Point);
							averageProjLengthLength += edgeEnd.DistanceBetween(projPoint);
						}

						// If a vertex has no starting edges, this divides by zero and gives NaN
						// averages.
						averageEdgeLength = averageEdgeLength / (startPolyEdges.Size);
						averageProjLengthLength = averageProjLengthLength / (startPolyEdges.Size);

						//moving at all here is kidna bad! we should just bypass the vertex
						if (polyVertex.Point.DistanceBetween(projPoint) > averageEdgeLength / 3.0)
						{
							lock (floatingVertices)
							{
								if (floatingVertices.ContainsKey(polyVertex) == false)
								{
									floatingVertices.Add(polyVertex, averageEdgeLength);
								}
							}
							newPoints[index] = polyVertex.Point;
							continue;
						}

						// Projection is refused when the edges to the projected point would be
						// more than twice their current average length. This avoids stretching the
						// neighbouring faces.
						if (averageEdgeLength < averageProjLengthLength / 2.0)
						{
							newPoints[index] = polyVertex.Point;
						}
						else
						{
							newPoints[index] = projPoint;
						}
					}

				});

				foreach (var item in floatingVertices)
				{
					IwPolyVertex vert = item.Key;

					double length = item.Value;

					IwVector3d avgNormal = vert.ComputeAverageNormal(false);

					// The ray reaches up to 30 times the recorded edge length along the average
					// normal. A vertex whose ray misses stays put.
					m_mesh.RayFireUpDownOnMesh(vert.Point, avgNormal, m_quadWrapBrep.Tolerance, length * 30.0, out bool valid, out IwVector3d newPoint);
					if (!valid)
					{
						continue;
					}

					// The move along the ray is capped at one average edge length. Farther hits
					// only move the vertex that far in the same direction.
					if (newPoint.DistanceBetween(vert.Point) < length)
					{
						newPointVerts.Add(vert);
						newPoints.Add(newPoint);
						continue;
					}

					IwVector3d dir = newPoint - vert.Point;
					dir.Unitize();

					newPoint = vert.Point + length * dir;

					newPointVerts.Add(vert);
					newPoints.Add(newPoint);
				}

				// Positions are written only after the parallel pass has finished, so every
				// projection reads the neighbour positions from before the move.
				for (int i = 0; i < newPointVerts.Size; i++)
				{
					newPointVerts[i].Point = newPoints[i];
				}

				// Each pass averages a floating vertex with its floating neighbours at a weight of
				// 0.5. Vertices with fewer than two floating neighbours are skipped. The collected
				// points are applied at the end of each pass.
				for (int smoothIter = 0; smoothIter < 5; smoothIter++)
				{
					newPointVerts.ReSet();
					newPoints.ReSet();

					IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
					foreach (var item in floatingVertices)
					{
						IwPolyVertex vert = item.Key;

						vert.GetStartingPolyEdges(startingEdges);

						int count = 0;
						IwVector3d summedPoint = IwVector3d.Zero;
						foreach (IwPolyEdge edge2 in startingEdges)
						{
							if (floatingVertices.ContainsKey(edge2.EndVertex) == true)
							{
								count++;
								summedPoint += edge2.EndVertex.Point;
							}
						}

						if (count < 2)
						{
							continue;
						}

						summedPoint = summedPoint / count;

						newPointVerts.Add(vert);
						newPoints.Add(0.5 * vert.Point + 0.5 * summedPoint);
					}

					for (int i = 0; i < newPointVerts.Size; i++)
					{
						newPointVerts[i].Point = newPoints[i];
					}
				}

				StandardVertexSmoothing(ignoreVertices, 0.5);
				StandardVertexSmoothing(ignoreVertices, 0.5);
			}
		}

		

		#region Static Functions



		/*a brep for faces being removed from and faceCutLines is for cuts being made along the same faces*/
		internal static void SubdivideWithCutLines(IwPolyBrep polyBrep, Dictionary<IwPolyFace, IwTArray<IwVector3d>> faceCutLines, int materialID, IwTArray<IwPolyFace> allCutFaces, out HashSet<IwPolyVertex> ignoreVertices)
		{
			IwTArray<IwPolyEdge> cutLineEdges = new IwTArray<IwPolyEdge>();
			HashSet<IwPolyVertex> cutLineVerts = new HashSet<IwPolyVertex>();


			/*the first step is to determine what verts need to be ignored, so that the cut lines are fine, but subsequent calls are mantaining analytical precision*/

			foreach (var lineCuts in faceCutLines)
			{
				lineCuts.Key.GetPolyEdges(cutLineEdges);

				foreach (IwPolyEdge cutEdge in cutLineEdges)
				{
					/*place the start verts into the hash set*/

					cutLineVerts.Add(cutEdge.StartVertex);
				}
			}

			IwTArray<IwPolyVertex> brepVertices = polyBrep.GetPolyVertices();
			
			ignoreVertices = new HashSet<IwPolyVertex>();

			// The ignore set is the complement of the cut-face vertices, so only vertices on faces
			// being cut can move in later projection.
			foreach (IwPolyVertex vertex in brepVertices)
			{
				if (cutLineVerts.Contains(vertex) == false)
				{
					ignoreVertices.Add(vertex);
				}
			}

			/*merge the cut lines into the faces*/
			IwPolyBrep.MergeCutLinesIntoFaces(faceCutLines, true, allCutFaces);

			// The cut-line arrays are disposed and the dictionary is cleared after merging, so
			// callers must not reuse faceCutLines.
			foreach (var item in faceCutLines)
			{
				item.Value.Dispose();
			}
			
			faceCutLines.Clear();

			foreach (IwPolyFace face in allCutFaces)
			{
				face.MaterialID = materialID;
			}
		}
		
		internal static void CheckForAdjacentSingleLongEdgeFaces(IwTArray<IwPolyEdge> longEdges)
		{
			IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

			IwHashArray<IwPolyEdge> longEdgeHash = new IwHashArray<IwPolyEdge>(longEdges);

			IwTArray<IwPolyEdge> newLongEdges = new IwTArray<IwPolyEdge>();

			/*we are mostly concerned with small concave shapes here, i.e., edges near the corners. So only process long edges whose face holds no other long edge
			 * 
			 * if the face across the opposite edge has a long edge opposite to it, we need to continue subdividing the edge
			 * */
			for (int i = 0; i < longEdges.Size; i++)
			{
				IwPolyEdge edge = longEdges[i];

				if (edge.IsWire())
				{
					continue;
				}

				edge.PolyFace.GetPolyEdges(polyEdges);

				int numAdjacentFaces = 0;
				foreach (IwPolyEdge polyEdge in polyEdges)
				{
					if (longEdgeHash.Contains(polyEdge))
					{
						numAdjacentFaces += 1;
					}
				}

				// Only faces with exactly one long edge are treated, which are the isolated cases
				// near concave corners.
				if (numAdjacentFaces != 1)
				{
					continue;
				}

				IwPolyEdge nextEdge = edge.CCWPolyEdge.CCWPolyEdge;
				IwPolyEdge radialEdge = nextEdge.Radial;

				/*only remove edges with an edge on the radial, or else we could get into an infinite loop of removed edges!*/
				if (radialEdge == null || longEdgeHash.Contains(radialEdge) || longEdgeHash.Contains(radialEdge.CCWPolyEdge) || longEdgeHash.Contains(radialEdge.CWPolyEdge))
				{
					continue;
				}

				/*used to make sure this doesn't screw up*/
				IwPolyEdge radialEdgeNext = radialEdge.CCWPolyEdge.CCWPolyEdge;
				// The neighbour face must already have a long edge opposite the radial, so that
				// the cut continues through both faces.
				if (longEdgeHash.Contains(radialEdgeNext) == false)
				{
					continue;
				}

				/*mark both edges to be subdivided, including both radial edegs*/

				newLongEdges.Add(nextEdge);
				newLongEdges.Add(radialEdge);
			}

			longEdges.Append(newLongEdges);
		}

		private static IwVector3d ProjectPointToMesh(IwVector3d projPoint, IwMesh mesh, IwTree<object> meshFaceTree, double tol)
		{
			IwSolutionArray solutionArray = new IwSolutionArray(4);
			// Only a single minimising solution is accepted. Any other count asserts and returns
			// the zero vector.
			IwMeshSolver.MeshPointSolve(mesh, meshFaceTree, projPoint, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, tol, 1.7976931348623158e+307, null, solutionArray);

			if (solutionArray.Size != 1)
			{
				IwAssert.Fails();
				return IwVector3d.Zero;
			}

			IwSolution solution = solutionArray[0];

			return new IwVector3d() { x = solution.StartValues[0], y = solution.StartValues[1], z = solution.StartValues[2] };
		}

		#endregion
	}
}
