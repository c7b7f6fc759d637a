/*
 * Builds a quad dual mesh from a polygon brep, rebuilds polygons from such a dual, and edits the
 * dual locally in between. CreateDualMesh tags vertices through UserIndex1: 1 for copies of
 * original vertices and -1 for face centroids. Each dual quad runs original vertex, own centroid,
 * original vertex, opposite centroid. CreatePolyFromDual relies on those tags, so edits made in
 * between must keep them right. CleanUpDualMesh finds valence patterns and drives CollapseFace,
 * EdgeSplit and the Move/Split helpers, which retag vertices, move the valence-3 end of a 5-3 edge
 * and smooth a four-ring neighbourhood against the IwMesh.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications
{

	/// <summary>
	/// Every member is static, so nothing is kept between calls; the only shared state is what the
	/// dual brep carries in its UserIndex1 tags and frozen flags.
	/// </summary>
	class DualPolyExecutive : IwAObject
	{
		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static IwPolyBrep CreatePolyFromDual(IwPolyBrep dualPoly)
		{
			// Vertices tagged 1 become the new vertices and each vertex tagged -1 becomes one
			// face, which inverts the tagging done by CreateDualMesh.
			IwPolyBrep newPolyBrep = new IwPolyBrep(dualPoly.Tolerance);

			// The face loop below indexes this map directly, so reaching a dual vertex not tagged
			// 1 throws KeyNotFoundException.
			Dictionary<IwPolyVertex, IwPolyVertex> vertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
			IwTArray<IwPolyVertex> dualPolyVertices = dualPoly.GetPolyVertices();
			foreach (IwPolyVertex dualPolyVertex in dualPolyVertices)
			{
				if (dualPolyVertex.UserIndex1 == 1)
				{
					IwPolyVertex polyVertex = new IwPolyVertex(dualPolyVertex.Point, dualPoly.Tolerance);
					newPolyBrep.VertexListHead.PostInsert(polyVertex);
					vertexMap.Add(dualPolyVertex, polyVertex);
				}
			}

			IwTArray<IwPolyEdge> polyEdgesAboutVertex = new IwTArray<IwPolyEdge>();
			IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
			foreach (IwPolyVertex dualPolyVertex in dualPolyVertices)
			{
				if (dualPolyVertex.UserIndex1 == -1)
				{
					IwPolyFace polyFace = new IwPolyFace(dualPoly.Tolerance, newPolyBrep);

					IwPolyLoop polyEdgeList;
					polyFace.StartEdgeLoop(out polyEdgeList);

					// Only the first starting edge is used, as a seed for the walk below.
					dualPolyVertex.GetStartingPolyEdges(polyEdgesAboutVertex);

					edgeList.ReSet();
					edgeList.Add(polyEdgesAboutVertex.FirstElement);
					// CWPolyEdge.Radial steps from one quad around the centroid to the next
					// outgoing edge, and the walk stops on returning to the seed, giving one edge
					// per surrounding quad in rotation order.
					for (;;)
					{
						IwPolyEdge edge = edgeList.LastElement.CWPolyEdge.Radial;
						if (edge == edgeList.FirstElement)
						{
							break;
						}
						edgeList.Add(edge);
					}

					// lastPt and lastVertex start at the loop's first corner and are threaded
					// through every AddEdge call; FinishEdgeLoop closes the loop back to that same
					// point.
					IwVector3d lastPt = edgeList.FirstElement.EndVertex.Point;
					IwPolyVertex lastVertex = edgeList.FirstElement.EndVertex;

					foreach (IwPolyEdge edge in edgeList)
					{
						// edge runs from the centroid to one original vertex, and two CCW steps
						// around the same quad reach the edge ending at the quad's other original
						// vertex; those two vertices form the rebuilt edge.
						IwPolyVertex startVertex = vertexMap[edge.EndVertex];
						IwPolyVertex endVertex = vertexMap[edge.CCWPolyEdge.CCWPolyEdge.EndVertex];

						IwPolyEdge newPolyEdge;
						IwPolyVertex newLastVertex;
						polyEdgeList.AddEdge(dualPoly.Tolerance, startVertex.Point, endVertex.Point,
											 startVertex, endVertex, newPolyBrep,
											 out newPolyEdge, ref lastPt, lastVertex, out newLastVertex);
					}
					polyEdgeList.FinishEdgeLoop(newPolyBrep, edgeList.FirstElement.EndVertex.Point);

					polyEdgeList.Orientation = IwOrientationType.SameOrientation;
				}
			}

			bool success;
			int errorCount;
			// Joins the separately built faces along shared edges; success and errorCount are not
			// read, so the brep is returned whatever the sew reports.
			newPolyBrep.SewWithTopologyOnly(newPolyBrep.GetPolyEdges(), newPolyBrep.Tolerance, true, false, 0, out success, out errorCount);
			return newPolyBrep;
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static IwPolyBrep CreateDualMesh(IwPolyBrep origPolyBrep)
		{
			// Builds one quad per usable original edge, then sews them together.
			IwPolyBrep dualMesh = new IwPolyBrep(origPolyBrep.Tolerance);
			Dictionary<IwPolyFace, IwPolyVertex> faceMap = new Dictionary<IwPolyFace, IwPolyVertex>();
			Dictionary<IwPolyVertex, IwPolyVertex> vertexMap = new Dictionary<IwPolyVertex, IwPolyVertex>();
			Dictionary<IwPolyEdge, IwPolyVertex> midVertices = new Dictionary<IwPolyEdge, IwPolyVertex>();

			IwTArray<IwPolyFace> polyFaceArray = origPolyBrep.GetPolyFaces();
			// Every original vertex is copied, tagged 1 and keeps its frozen flag, which
			// CleanUpDualMesh checks before collapsing a face.
			foreach (IwPolyVertex polyVertex in origPolyBrep.GetPolyVertices())
			{
				IwPolyVertex newVertex = new IwPolyVertex(polyVertex.Point, dualMesh.Tolerance);
				dualMesh.VertexListHead.PostInsert(newVertex);
				vertexMap.Add(polyVertex, newVertex);
				newVertex.UserIndex1 = 1;
				newVertex.IsFrozen = polyVertex.IsFrozen;
			}

			IwTArray<IwPolyVertex> polyVerticesArray = new IwTArray<IwPolyVertex>();
			foreach (IwPolyFace polyFace in polyFaceArray)
			{
				polyFace.GetPolyVertices(polyVerticesArray);
				IwVector3d average = IwVector3d.Zero;
				foreach (IwPolyVertex polyVertex in polyVerticesArray)
				{
					average += polyVertex.Point;
				}
				// Unweighted vertex average; e.g. a triangle (0,0,0), (3,0,0), (0,3,0) gives
				// (1,1,0).
				average /= polyVerticesArray.Size;

				{
					{
						IwPolyVertex polyVertex = new IwPolyVertex(average, dualMesh.Tolerance);
						dualMesh.VertexListHead.PostInsert(polyVertex);
						faceMap.Add(polyFace, polyVertex);
						// Tag -1 marks the centroids that CreatePolyFromDual turns back into
						// faces.
						polyVertex.UserIndex1 = -1;
					}
				}
			}

			IwTArray<IwPolyEdge> polyEdgeArray = origPolyBrep.GetPolyEdges();
			// A manifold edge and its radial are both marked when the first is seen, so each
			// shared edge yields one quad, not two.
			HashSet<IwPolyEdge> processedEdges = new HashSet<IwPolyEdge>();
			foreach (IwPolyEdge edge in polyEdgeArray)
			{
				if (!processedEdges.Contains(edge))
				{
					processedEdges.Add(edge);
					// Edges that are neither lamina nor manifold get no quad.
					if (edge.IsLamina() || edge.IsManifold()) // is lamina or manifold
					{
						IwPolyFace newFace = new IwPolyFace(dualMesh.Tolerance, dualMesh);
						IwPolyLoop edgeList;
						newFace.StartEdgeLoop(out edgeList);

						IwPolyVertex svertex = vertexMap[edge.StartVertex];
						IwPolyVertex evertex = vertexMap[edge.EndVertex];
						IwPolyVertex faceVertex = faceMap[edge.PolyFace];
						IwPolyVertex oppFaceVertex = null;
						if (edge.IsLamina())
						{
							// A lamina edge has no neighbour face, so its centroid is mirrored
							// through the edge midpoint: midpoint (0,0,0) and centroid (1,2,0)
							// give (-1,-2,0). No UserIndex1 is assigned to this vertex here.
							IwVector3d midPt = (svertex.Point + evertex.Point) / 2;
							IwVector3d lFbPt = faceVertex.Point - midPt;
							oppFaceVertex = new IwPolyVertex(midPt - lFbPt, dualMesh.Tolerance);
							dualMesh.VertexListHead.PostInsert(oppFaceVertex);
							midVertices.Add(edge, oppFaceVertex);
						}
						else // is manifold
						{
							oppFaceVertex = faceMap[edge.Radial.PolyFace];
							//mark edge as processed
							processedEdges.Add(edge.Radial);
						}

						IwPolyEdge? newPolyEdge;
						IwPolyVertex? newLastVertex;
						// All four AddEdge calls share lastPt and pass svertex as the loop's last
						// vertex, building s to own centroid to e to opposite centroid and back to
						// s.
						IwVector3d lastPt = svertex.Point;

						edgeList.AddEdge(dualMesh.Tolerance, svertex.Point, faceVertex.Point, svertex, faceVertex, dualMesh, out newPolyEdge, ref lastPt, svertex, out newLastVertex);
						edgeList.AddEdge(dualMesh.Tolerance, faceVertex.Point, evertex.Point, faceVertex, evertex, dualMesh, out newPolyEdge, ref lastPt, svertex, out newLastVertex);
						edgeList.AddEdge(dualMesh.Tolerance, evertex.Point, oppFaceVertex.Point, evertex, oppFaceVertex, dualMesh, out newPolyEdge, ref lastPt, svertex, out newLastVertex);
						edgeList.AddEdge(dualMesh.Tolerance, oppFaceVertex.Point, svertex.Point, oppFaceVertex, svertex, dualMesh, out newPolyEdge, ref lastPt, svertex, out newLastVertex);
						edgeList.FinishEdgeLoop(dualMesh, svertex.Point);
						edgeList.Orientation = IwOrientationType.SameOrientation;
					}
				}
			}

			bool success;
			int errorCount;
			// Joins the separately built quads along shared edges; the sew result is not read.
			dualMesh.SewWithTopologyOnly(dualMesh.GetPolyEdges(), dualMesh.Tolerance, true, false, 0, out success, out errorCount);
			return dualMesh;
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void CleanUpDualMesh(IwPolyBrep dualPoly, IwMesh mesh)
		{
			// First pass: in each face, find a corner and its diagonal corner that are both
			// valence 3, interior and unfrozen, and collapse the face to merge them.
			IwTArray<IwPolyFace> polyFaces = dualPoly.GetPolyFaces();
			IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();

			foreach (IwPolyFace polyFace in polyFaces)
			{
				polyFace.GetPolyEdges(edgeList);
				foreach (IwPolyEdge edge in edgeList)
				{
					// Two CCW steps from edge reach the edge starting at the diagonal corner of a
					// quad.
					if (edge.StartVertex.ComputeValence() == 3 && edge.StartVertex.IsLaminaVertex() == false)
					{
						IwPolyEdge ccwPolyEdge = edge.CCWPolyEdge.CCWPolyEdge;
						if (ccwPolyEdge.StartVertex.ComputeValence() == 3 && ccwPolyEdge.StartVertex.IsLaminaVertex() == false && !edge.StartVertex.IsFrozen && !ccwPolyEdge.StartVertex.IsFrozen)
						{
							IwPolyEdge? afterEdge;
							CollapseFace(dualPoly, mesh, edge, out afterEdge);
							// Only one collapse per face, since that face and its edges no longer
							// exist afterwards.
							break;
						}
					}
				}
			}

			// Fetched again because the first pass deleted faces.
			polyFaces = dualPoly.GetPolyFaces();
			foreach (IwPolyFace polyFace in polyFaces)
			{
				polyFace.GetPolyEdges(edgeList);
				foreach (IwPolyEdge edge in edgeList)
				{
					// Matches a face whose corners read 5, 4, 5, 4 going CCW from edge's start,
					// with both valence-5 corners interior.
					if (edge.StartVertex.ComputeValence() == 5    && edge.StartVertex.IsLaminaVertex() == false &&
						edge.CCWPolyEdge.StartVertex.ComputeValence() == 4 &&
						edge.CCWPolyEdge.CCWPolyEdge.StartVertex.ComputeValence() == 5 && edge.CCWPolyEdge.CCWPolyEdge.StartVertex.IsLaminaVertex() == false &&
						edge.CWPolyEdge.StartVertex.ComputeValence() == 4)
					{
						// edge1 and edge2 reach over neighbouring faces from the two valence-5
						// corners; if both end at valence-3 vertices, each is moved away and the
						// resulting 5-3 edge is collapsed.
						IwPolyEdge edge1 = edge.Radial.CCWPolyEdge.Radial.CCWPolyEdge;
						IwPolyEdge edge2 = edge.CCWPolyEdge.CCWPolyEdge.Radial.CCWPolyEdge.Radial.CCWPolyEdge;
						if (edge1.EndVertex.ComputeValence() == 3 && edge2.EndVertex.ComputeValence() == 3)
						{
							IwPolyEdge? afterEdge;
							IwPolyEdge? newFiveThreeEdge;
							MoveUpAwayFromTVertex(dualPoly, mesh, edge1, out newFiveThreeEdge);
							edge.EndVertex.UserIndex1 = 1;
							MoveUpAwayFromTVertex(dualPoly, mesh, edge2, out newFiveThreeEdge);
							if (newFiveThreeEdge != null)
								CollapseFace(dualPoly, mesh, newFiveThreeEdge.Radial, out afterEdge);
							break;
						}

						// Otherwise the T-vertex is shifted sideways; if that leaves a valence-6
						// start vertex, SplitValence6 gets the second edge found by three
						// CW-then-radial steps.
						IwPolyEdge startEdge = edge;
						IwPolyEdge ccwEdge = edge.CCWPolyEdge.CCWPolyEdge;
						IwPolyEdge cwEdge = startEdge.CWPolyEdge.Radial.CWPolyEdge.Radial;
						if (cwEdge.EndVertex.ComputeValence() == 3 && ccwEdge.CWPolyEdge.Radial.CWPolyEdge.Radial.EndVertex.ComputeValence() == 3)
						{
							IwPolyEdge? newFiveThreeEdge;
							MoveTVertexRight(dualPoly, mesh, cwEdge, out newFiveThreeEdge);

							if (newFiveThreeEdge != null && newFiveThreeEdge.StartVertex.ComputeValence() == 6)
							{
								IwPolyEdge edge3 = newFiveThreeEdge.CWPolyEdge.Radial.CWPolyEdge.Radial.CWPolyEdge.Radial;

								SplitValence6(dualPoly, mesh, newFiveThreeEdge, edge3);
								break;
							}
						}
					}
				}
			}
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void SplitValence6(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge sixThree1, IwPolyEdge sixThree2)
		{	/*
              a--e---c
             / \     /\
            /   \   /  \
           3------6------3
			\ / \   \    /
			 \   \   \  /
		      b--f-d--a
				  |
				  sixThree
			*/

			IwPolyFace face1 = sixThree1.PolyFace;
			// edge and edgeRad are captured before any change, so RemoveEdges later targets those
			// two edge objects.
			IwPolyEdge edge = sixThree1.CWPolyEdge.Radial;
			IwPolyEdge edgeRad = edge.CWPolyEdge.Radial;
			IwVector3d point = edge.Evaluate(0.5);
			IwPolyEdge a1;
			IwPolyVertex? p1;
			// The split vertex p1 is tagged -1, so later passes and CreatePolyFromDual treat it as
			// a centroid.
			dualPoly.MakeVertexSplitPolyEdge(edge, point, null, out a1!, out p1);
			p1!.UserIndex1 = -1;

			IwPolyEdge? newEdge1;
			IwPolyLoop? newLoop1;
			IwPolyFace? newFace1;
			// A diagonal in face1 from sixThree1's next edge to the edge across from the split
			// divides that face around the new vertex.
			face1.MakeManifoldEdge(sixThree1.CCWPolyEdge, edge.Radial, false, out newEdge1, out newLoop1, out newFace1);

			IwPolyEdge? newEdge2;
			IwPolyLoop? newLoop2;
			IwPolyFace? newFace2;
			// A second diagonal, from a1 to two CW steps along its loop, divides the face on the
			// other side of the split.
			a1.PolyFace.MakeManifoldEdge(a1, a1.CWPolyEdge.CWPolyEdge, false, out newEdge2, out newLoop2, out newFace2);

			IwTArray<IwPolyEdge> edgesToDelete = [edge, edgeRad];
			dualPoly.RemoveEdges(edgesToDelete);

			IwPolyEdge edgeThree = sixThree2.Radial;
			IwPolyEdge? newEdge;
			IwPolyLoop? newLoop;
			IwPolyFace? newFace;
			// The second 6-3 corner is closed with a diagonal spanning three CCW steps in the face
			// across sixThree2.
			edgeThree.PolyFace.MakeManifoldEdge(edgeThree, edgeThree.CCWPolyEdge.CCWPolyEdge.CCWPolyEdge, false, out newEdge, out newLoop, out newFace);

			IwTArray<IwPolyVertex> contextVertices = [];
			// Four rings around p1 are smoothed, 5 passes with factor 0.5, against mesh; every
			// smoothing call in this class uses these settings.
			p1.GetAdjacentVertexRings(4, contextVertices);
			dualPoly.SmoothVertices(contextVertices, null, 5, 0.5, mesh);
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void MoveUpTowardTVertex(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge newFiveThreeResult)
		{
			// Collapses the face after the 5-3 edge, then the face across the edge that collapse
			// reports; both collapses must report an edge, since the results are used without
			// checks.
			IwPolyEdge? afterEdge;
			CollapseFace(dualPoly, mesh, fiveThreeEdge.CCWPolyEdge, out afterEdge);
			CollapseFace(dualPoly, mesh, afterEdge!.Radial, out newFiveThreeResult);
			// The new 5-3 edge is retagged: its start as a centroid, its end as an original
			// vertex.
			newFiveThreeResult!.StartVertex.UserIndex1 = -1;
			newFiveThreeResult.EndVertex.UserIndex1 = 1;
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void MoveTVertexLeft(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge  newFiveThreeResult)
		{
			IwPolyEdge? afterEdge;
			// Split, then collapse: the edge across the CW neighbour is split, and the face after
			// the reported edge is collapsed, with the result retagged as in MoveUpTowardTVertex.
			EdgeSplit(dualPoly, mesh, fiveThreeEdge.CWPolyEdge.Radial, out afterEdge);
			CollapseFace(dualPoly, mesh, afterEdge!.CCWPolyEdge, out newFiveThreeResult);
			newFiveThreeResult!.StartVertex.UserIndex1 = -1;
			newFiveThreeResult.EndVertex.UserIndex1 = 1;
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void MoveTVertexRight(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge? newFiveThreeResult)
		{
			IwPolyEdge? afterEdge;
			EdgeSplit(dualPoly, mesh, fiveThreeEdge.Radial.CCWPolyEdge, out afterEdge);
			// If the split finds no 5-3 edge, the move stops with a null result and no collapse; a
			// null from the collapse likewise skips retagging.
			if (afterEdge == null)
			{
				newFiveThreeResult = null;
				return;
			}
			CollapseFace(dualPoly, mesh, afterEdge.Radial, out newFiveThreeResult);
			if (newFiveThreeResult != null)
			{
				newFiveThreeResult.StartVertex.UserIndex1 = -1;
				newFiveThreeResult.EndVertex.UserIndex1 = 1;
			}
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void MoveUpAwayFromTVertex(IwPolyBrep dualPoly, IwMesh mesh, IwPolyEdge fiveThreeEdge, out IwPolyEdge? newFiveThreeResult)
		{
			// Asserts its inputs, then runs two EdgeSplit calls, the second starting from the edge
			// the first reports; nothing is collapsed or retagged here.
			if (fiveThreeEdge == null || fiveThreeEdge.CCWPolyEdge.Radial == null)
			{
				IwAssert.Fails();
			}
			IwPolyEdge? afterEdge;
			EdgeSplit(dualPoly, mesh, fiveThreeEdge.CWPolyEdge.Radial, out afterEdge);
			if (afterEdge == null)
			{
				IwAssert.Fails();
			}
			EdgeSplit(dualPoly, mesh, afterEdge.Radial.CCWPolyEdge, out newFiveThreeResult);
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void EdgeSplit(IwPolyBrep polyBrep, IwMesh mesh, IwPolyEdge edgeLeavingSplitVertex, out IwPolyEdge? newFiveThreeEdge)
		{
			// Stays null unless one of the two new edges joins a valence-5 and a valence-3 vertex.
			newFiveThreeEdge = null;

			IwPolyEdge edge1 = edgeLeavingSplitVertex;
			// The new vertex inherits the tag of edge1's start vertex, so splitting from a
			// centroid gives a centroid-tagged vertex.
			int index = edge1.StartVertex.UserIndex1;
			IwPolyEdge edgeB = edge1.Radial;
			// Neighbour edges are read before the split so they refer to the edges as they were
			// around edge1.
			IwPolyEdge edge2 = edgeB.CCWPolyEdge;
			IwPolyEdge edge3 = edge1.CWPolyEdge;
			IwVector3d splitPoint = edge1.Evaluate(0.5);
			IwPolyEdge? existEdge;
			IwPolyVertex? newVertex;
			polyBrep.MakeVertexSplitPolyEdge(edge1, splitPoint, null, out existEdge!, out newVertex);
			newVertex!.UserIndex1 = index;

			IwPolyEdge? newEdge1, newEdge2;
			IwTArray<IwPolyVertex> contextVertices;
			IwPolyLoop? newLoop;
			IwPolyFace? newFace;
			// Diagonals in both faces meet the new vertex; the edge after edge3 is then removed,
			// joining the faces on either side of it.
			edge1.PolyFace.MakeManifoldEdge(edge3, edge1.CCWPolyEdge, false, out newEdge1, out newLoop, out newFace);
			edgeB.PolyFace.MakeManifoldEdge(edge2.CCWPolyEdge, edge2.CWPolyEdge, false, out newEdge2, out newLoop, out newFace);

			polyBrep.RemoveEdgeBetweenCoplanarFaces(edge3.CCWPolyEdge, true, null);

			contextVertices = [];
			// The four-ring is gathered before the 5-3 search and the vertex move, and is the set
			// smoothed at the end.
			newEdge1!.StartVertex.GetAdjacentVertexRings(4, contextVertices);

			if (newEdge2!.StartVertex.ComputeValence() == 5 && newEdge2.EndVertex.ComputeValence() == 3)
			{
				newFiveThreeEdge = newEdge2;
			}
			else if (newEdge2.StartVertex.ComputeValence() == 3 && newEdge2.EndVertex.ComputeValence() == 5)
			{
				newFiveThreeEdge = newEdge2.Radial;
			}
			// newEdge1 is tested last, so it wins when both new edges qualify; either way the
			// stored edge runs from the valence-5 vertex to the valence-3 one.
			if (newEdge1.StartVertex.ComputeValence() == 5 && newEdge1.EndVertex.ComputeValence() == 3)
			{
				newFiveThreeEdge = newEdge1;
			}
			else if (newEdge1.StartVertex.ComputeValence() == 3 && newEdge1.EndVertex.ComputeValence() == 5)
			{
				newFiveThreeEdge = newEdge1.Radial;
			}

			if (newFiveThreeEdge != null)
			{
				// Moves the valence-3 end to the midpoint of two points taken two edges along in
				// the faces on each side, e.g. (2,0,0) and (0,2,0) give (1,1,0).
				newFiveThreeEdge.EndVertex.Point = (newFiveThreeEdge.CCWPolyEdge.CCWPolyEdge.EndPoint + newFiveThreeEdge.Radial.CWPolyEdge.CWPolyEdge.StartPoint) / 2;
			}
			polyBrep.SmoothVertices(contextVertices, null, 5, 0.5, mesh);
		}

		//-------------------------------------------------------------------
		//	Property:	(None)
		//	Methods:	(None)
		//-------------------------------------------------------------------
		internal static void CollapseFace(IwPolyBrep polyBrep, IwMesh mesh, IwPolyEdge edgeStartCollapse, out IwPolyEdge? newFiveThreeEdge)
		{	/*
                   startvertex
                        s
                       / \
                      /   \
                     /     \
                    /       \
                   /         \
                  /           \
                 /             \
                e--------------b
              /
		     s11
		     */
			IwPolyVertex svertex = edgeStartCollapse.StartVertex;
			// evertex is the corner diagonal to svertex in a quad; both go to their midpoint and
			// are merged, e.g. (0,0,0) and (2,2,0) meet at (1,1,0).
			IwPolyVertex evertex = edgeStartCollapse.CCWPolyEdge.CCWPolyEdge.StartVertex;
			IwVector3d midpoint = (svertex.Point + evertex.Point) / 2;

			// Each face edge is swapped for its radial before the face is deleted, keeping edges
			// of the neighbouring faces for the 5-3 search below.
			IwTArray<IwPolyEdge> ccwEdges = edgeStartCollapse.PolyFace.GetPolyEdges();
			for (int i = 0; i < ccwEdges.Size; i++)
			{
				ccwEdges[i] = ccwEdges[i].Radial;
			}
			polyBrep.DeletePolyFace(edgeStartCollapse.PolyFace, false, true, true);

			svertex.Point = midpoint;
			evertex.Point = midpoint;

			IwTArray<IwPolyVertex> vertices = [svertex, evertex];

			int newVertexCount;
			// Sewing the two coincident vertices merges them into one.
			polyBrep.SewVertices(vertices, polyBrep.Tolerance, true, out newVertexCount);

			// If svertex was the one absorbed it has no edges left, so evertex becomes the centre
			// for smoothing.
			if (svertex.FirstPolyEdge == null)
			{
				svertex = evertex;
			}

			newFiveThreeEdge = null;
			foreach (IwPolyEdge ccwEdge in ccwEdges)
			{
				// The start may have valence 5 or more here, unlike the exact 5 in EdgeSplit; the
				// first match in the face's edge order wins.
				if (ccwEdge.StartVertex.ComputeValence() >= 5 && ccwEdge.EndVertex.ComputeValence() == 3)
				{
					newFiveThreeEdge = ccwEdge;
					break;
				}
			}

			if (newFiveThreeEdge != null)
			{
				// Same midpoint move of the valence-3 end as in EdgeSplit.
				newFiveThreeEdge.EndVertex.Point = (newFiveThreeEdge.CCWPolyEdge.CCWPolyEdge.EndPoint + newFiveThreeEdge.Radial.CWPolyEdge.CWPolyEdge.StartPoint) / 2;
			}

			IwTArray<IwPolyVertex> contextVertices = [];
			// The ring is gathered after the merge, around the surviving vertex, then smoothed
			// with the shared settings.
			svertex.GetAdjacentVertexRings(4, contextVertices);
			polyBrep.SmoothVertices(contextVertices, null, 5, 0.5, mesh);
		}
	};
}
