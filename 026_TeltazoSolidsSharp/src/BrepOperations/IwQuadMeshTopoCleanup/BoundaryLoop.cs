using Teltazo.SolidsSharp.Core;

using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using System.Text;

namespace Teltazo.SolidsSharp.BrepOperations.IwQuadMeshTopoCleanup;
// a BoundaryLoop is a ring of PolyVertices (LoopNodes) in a PolyMesh on a specific surface
// it is the boundary of a topological depression in the mesh and is meant to be filled
// with a quad mesh (however a triangle can be accepted for example if it needs to be filled)

// the boundary loop can be extended to grow the topological depression, and the mesh
// can be scaled, shifted and smoothed afterwards

internal class BoundaryLoop {
	#region properties
	// the sides of the boundary loop. Most of the cases there will be 4 sides
	internal IwTArray<Side> Sides { get; private set; }
	// the nodes that completely circle the topological depression, for example:
	// one node for a star_3, 6, or 9 configuration
	// 5 nodes for a 5 configuration
	internal IwTArray<LoopNode> Nodes { get; private set; }
	// the mesh the BoundaryLoop is on
	public IwPolyBrep Mesh {
		get { return Cleaner.Mesh; }
	}
	public IwPolyVertex SeedDefect { get; private set; }
	public IwQuadMeshTopoCleaner Cleaner { get; private set; }
	internal HashSet<IwPolyFace> FacesInsideLoop { get; private set; }
	internal LoopMesh ResultMesh { get; private set; } // the quad mesh we are intending to put inside the topological depression
	public int Radius { get; private set; } // how many passes of expanding the topological depression have been done
	public int Num5SidedPolys { get; set; }
	public int NumTriangles { get; set; }
	public int NumDefects { get; set; }
	#endregion properties
	#region constructors
	/// <summary>
	/// Starts an empty loop around one seed vertex. Nodes and sides stay empty until
	/// TryBuildInitialLoop fills them, and Radius is 0 until then.
	/// </summary>
	public BoundaryLoop(IwQuadMeshTopoCleaner cleanup, IwPolyVertex seedDefect) {
		Cleaner = cleanup;
		SeedDefect = seedDefect;
		Sides = new IwTArray<Side>();
		Nodes = new IwTArray<LoopNode>();
		FacesInsideLoop = new HashSet<IwPolyFace>();
		Radius = 0;
	}
	/// <summary>
	/// Builds the loop straight from an ordered chain of edges, one node per edge. The edges are
	/// expected to run end to start, with the last one closing back on the first, because the ring
	/// links and sides are derived from them right away.
	/// </summary>
	public BoundaryLoop(IwQuadMeshTopoCleaner cleanup, IwTArray<IwPolyEdge> polyEdges) {
		Cleaner = cleanup;
		Sides = new IwTArray<Side>();
		Nodes = new IwTArray<LoopNode>();
		FacesInsideLoop = new HashSet<IwPolyFace>();
		Radius = 0;

		foreach (IwPolyEdge pe in polyEdges) {
			Nodes.Add(new LoopNode(pe));
		}

		UpdateDoublyLinkedNodeList();
		UpdateSides();
	}
	/// <summary>
	/// Takes only the faces, so Nodes and Sides stay empty until TryBuildLoopFromFacesInsideLoop is
	/// run.
	/// </summary>
	public BoundaryLoop(IwQuadMeshTopoCleaner cleanup, IwTArray<IwPolyFace> loopFaces) {
		Cleaner = cleanup;
		Sides = new IwTArray<Side>();
		Nodes = new IwTArray<LoopNode>();
		FacesInsideLoop = new HashSet<IwPolyFace>();
		foreach (IwPolyFace pf in loopFaces)
			FacesInsideLoop.Add(pf);
		Radius = 0;
	}
	#endregion constructors
	#region applying results to the mesh
	// after the loop has been finalised and a quad mesh has been tailored to fitting
	// inside the topological depression, perform that change on the mesh
	// smoothing can be set to level the surfaces of faces into a smooth
	// quad mesh (isparametric line style)
	internal void ApplyChangesToMesh(bool smoothResult) {

		// The interior edges must be collected before any removal, because removing them merges
		// the faces that this search walks over.
		IwTArray<IwPolyEdge> originalMeshInteriorEdges = new IwTArray<IwPolyEdge>();
		GetOriginalMeshInteriorEdges(originalMeshInteriorEdges);
		IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
		IwPolyFace faceFromSew = null;
		// remove all internal edges
		foreach (IwPolyEdge pe in originalMeshInteriorEdges) {
			Mesh.RemoveEdgeBetweenCoplanarFaces(pe, true, IwVector3d.UnitZ, newEdges, out faceFromSew, false);
		}
		// the faces shared an edge, when removing that edge the faces get merged. Here the merged face is deleted
		Mesh.DeletePolyFace(faceFromSew, false, true, true);

		// The result faces are listed before copying, and this list is handed to Sew2D below.
		IwTArray<IwPolyFace> facesFromLoopResult = new IwTArray<IwPolyFace>();
		ResultMesh.Mesh.GetPolyFaces(facesFromLoopResult);
		Dictionary<object, object> copyDictionary = new Dictionary<object, object>();

		// copies the loop result into the mesh, copyDictionary maps the copies to the originals
		Mesh.CopyFacesFrom(ResultMesh.Mesh, null, true, true, copyDictionary, null, false, false);
		// Each node is moved from its edge in the result mesh to the copy of that edge now in
		// Mesh. The dictionary maps copy to original, so it is searched by value.
		foreach (LoopNode loopNode in Nodes) {
			foreach (KeyValuePair<object, object> kvp in copyDictionary) {
				if (kvp.Value == loopNode.LoopMeshPolyEdge) {
					IwPolyEdge newPolyEdge = kvp.Key as IwPolyEdge;
					loopNode.PolyEdge = newPolyEdge;
				}
			}
		}
		// From here on, FacesInsideLoop holds the copied result faces rather than the removed
		// original faces.
		FacesInsideLoop.Clear();
		foreach (KeyValuePair<object, object> obj in copyDictionary) {
			if (obj.Key is IwPolyFace pf)
				FacesInsideLoop.Add(pf);
		}

		IwTArray<IwPolyFace> facesCreatedBySew = new IwTArray<IwPolyFace>();
		// Sewing happens after the nodes are remapped, so the nodes already refer to edges in
		// Mesh.
		Mesh.Sew2D(Mesh.Tolerance, facesCreatedBySew, out _, out _, facesFromLoopResult);

		if (smoothResult) {
			IwTArray<IwPolyVertex> verticesToSmooth = new IwTArray<IwPolyVertex>();
			// Interior vertices come from the new FacesInsideLoop, and the loop vertices are added
			// on top, so the ring itself gets smoothed too.
			GetOriginalMeshInteriorVertices(verticesToSmooth);
			foreach (LoopNode loopNode in Nodes)
				verticesToSmooth.Add(loopNode.PolyVertex);

			// Remove all vertices that are on the mesh boundary
			for (int verticesCounter = 0; verticesCounter < verticesToSmooth.Size; verticesCounter++) {
				if (verticesToSmooth[verticesCounter].GetTopologicalDistanceFromBoundary(null) == 0) {
					// The post-decrement steps the index back one, so the element that moves into
					// this slot is still checked.
					verticesToSmooth.RemoveAt(verticesCounter--);
				}
			}

			IwMeshSmoother.SmoothVertices(verticesToSmooth, 1e-06, 100, null, null);
		}
	}
	#endregion applying results to the mesh
	#region changing the loop by row structure
	// sometimes a side against the mesh boundary is isolated between two corners, a number of such
	// cases need to be handled. In these cases the sides are split up or concatenated to better describe
	// the situation
	internal void ConvertTo4Sided() {
		// Holds the trial side lengths; it is reset before each candidate.
		IwTArray<int> sideLengths = new IwTArray<int>(4);

		GetSideLengths(out int[] tempSideArray);

		// A three-sided loop becomes four-sided by cutting one side in two. Every cut of every
		// side is tried and the one with the lowest penalty is kept.
		if (Sides.Size == 3) {
			// it is unknown how to split the middle row, so try all options
			int min = 99999999;
			int minRow = -1;
			int minOffset = -1;
			for (int row = 0; row < 3; row++) {
				// The offset runs from 1 to length minus 1, so both parts keep at least one node.
				// For example, sides {3,4,5} cut on row 1 at offset 1 give {3,1,3,5}.
				for (int offset = 1; offset < tempSideArray[row]; offset++) {
					sideLengths.ReSet();
					sideLengths.Add(tempSideArray[0]);
					sideLengths.Add(tempSideArray[1]);
					sideLengths.Add(tempSideArray[2]);
					// The remainder is inserted after the cut side, and the cut side itself is set
					// to the offset, so the order around the loop is kept.
					sideLengths.InsertAt(row + 1, tempSideArray[row] - offset);
					sideLengths[row] = offset;
					int penalty = Cleaner.CurveQueryForRadiusOdd4Node(sideLengths.DataArray, 4);
					if (penalty < min) {
						min = penalty;
						minOffset = offset;
						minRow = row;
					}
				}
			}

			// the resulting side split
			Sides[minRow].Split(minOffset, out Side splittedSide);
			// The new side goes directly after the one that was split, matching the order that was
			// scored.
			Sides.InsertAt(minRow + 1, splittedSide);
			return;
		}
		// A five-sided loop becomes four-sided by joining one side with the next one around the
		// ring.
		if (Sides.Size == 5) {
			// concatenation between all directions is done, the one with the lowest cost is chosen
			int minPenalty = 99999999;
			int minSide = -1;
			for (int side = 0; side < 5; side++) {
				sideLengths.ReSet();
				int thisSide = side;
				// The modulo wraps the last side onto side 0. For example, with lengths
				// {2,3,2,4,3} and side 4, the trial becomes {3,2,4,5}: side 0 is dropped and its
				// length is added to side 4.
				int nextSide = (side + 1) % 5;
				for (int sideCounter = 0; sideCounter < 5; sideCounter++) {
					if (sideCounter == thisSide) {
						sideLengths.Add(tempSideArray[thisSide] + tempSideArray[nextSide]);
					} else if (sideCounter != nextSide) {
						sideLengths.Add(tempSideArray[sideCounter]);
					}
				}
				int penalty = Cleaner.CurveQueryForRadiusOdd4Node(sideLengths.DataArray, 4);
				if (penalty < minPenalty) {
					minPenalty = penalty;
					minSide = side;
				}
			}
			// performe the resulting side combination
			int nextS = (minSide + 1) % 5;
			// The nodes of the next side are appended, and then that side is removed. When minSide
			// is 4, the side removed is side 0.
			Sides[minSide].Append((IwTArray<LoopNode>)Sides[nextS]);
			Sides.RemoveAt(nextS);
			return;
		}

		// This is reached only when the loop has neither 3 nor 5 sides.
		IwAssert.Fails();
	}
	public bool IsConvex() {
		// A small negative outer angle, down to -0.2, still counts as convex here.
		return Nodes.All(n => n.GetTopologicalOuterAngle(null, true) >= -0.2);
	}
	internal bool TryGrowOneLevel() {
		// this is essentially what expands the depression by a layer of faces

		// each time this is called a new layer of surfaces is considered along with their vertices/edges
		if (!ExpandFaceInsideLoopByOneRing())
			return false;
		// construct a new loop resenting the boundary of these visited faces
		if (!TryBuildLoopFromFacesInsideLoop(false))
			return false;
		// Radius counts only layers that were added successfully.
		Radius++;
		return true;
	}

	#endregion changing the loop by row structure
	#region different special case handling of building the loop
	// Checks if a loop has inner loops. This is important to adjust the loop back to just contain the
	// outer loop
	private bool HasInnerLoop() {
		// Walks the ring from the first node. If fewer nodes are reached than Nodes holds, some
		// nodes form a separate cycle, meaning there is an inner loop.
		int loopCounter = 0;
		LoopNode currentNode = Nodes[0];
		LoopNode endNode = currentNode;
		do {
			currentNode = currentNode.NextNode;
			loopCounter++;
		} while (currentNode != endNode);

		if (Nodes.Size != loopCounter)
			return true;
		return false;
	}
	// Check if the loop touches itself (smallest case). This typically happens when the boundary
	// is law and a higher valence vertex touches it from the inside
	private bool IsLoopSelfIntersecting() {
		// Several nodes that share one vertex are the only way the loop can touch itself, so only
		// those groups are checked.
		ILookup<IwPolyVertex, LoopNode> Vertices2Nodes = Nodes.ToLookup(n => n.PolyVertex);
		foreach (IGrouping<IwPolyVertex, LoopNode> grouping in Vertices2Nodes) {
			if (grouping.Count() != 1) {
				foreach (LoopNode node in grouping) {
					LoopNode prevNode = node.PrevNode;
					IwPolyEdge curPolyEdge = prevNode.PolyEdge;
					bool doesNodeTouchOtherNode = false;
					bool foundConnection = false;
					do {
						// Turns around the shared vertex face by face. A null radial means the fan
						// reached the mesh boundary, and the search for that node stops.
						curPolyEdge = curPolyEdge.CCWPolyEdge.Radial;
						if (curPolyEdge == null)
							break;
						// Reaching this node's own outgoing edge first means the fan belongs to
						// this pass of the loop alone.
						if (curPolyEdge.Radial == node.PolyEdge) {
							foundConnection = true;
							doesNodeTouchOtherNode = false;
						} else if (grouping.Where(n => n.PolyEdge == curPolyEdge.Radial || n.PrevNode.PolyEdge == curPolyEdge).Any()) {
							foundConnection = true;
							doesNodeTouchOtherNode = true;
						}
					} while (!foundConnection);

					if (doesNodeTouchOtherNode) {
						// means our loop is self touching
						return true;
					}
				}
			}
		}
		return false;
	}
	// when the loop is self touching, split it up into two different parts
	private void FixSelfTouchingLoop() {
		// Maps each edge to its node index, so a node whose edge's radial is also on the loop can
		// be found in constant time.
		Dictionary<IwPolyEdge, int> polyEdges2Index = Nodes.Select((n, i) => new { Index = i, Node = n })
		  .ToDictionary(n => n.Node.PolyEdge, n => n.Index);
		IwTArray<int> indicesToDelete = new IwTArray<int>();
		// continue until all nodes are visited
		for (int nodeCounter = 0; nodeCounter < Nodes.Size; nodeCounter++) {
			LoopNode node = Nodes[nodeCounter];
			// only non-laminae are of interest, lamina face are part of the boundary of the loop
			// and cannot connect to another node
			if (!node.PolyEdge.IsLamina()) {
				// if the node has a radial loop node (meaning there is a different face that has the same
				// edge) both nodes are removed and their neighbours are linked up
				if (polyEdges2Index.TryGetValue(node.PolyEdge.Radial, out int pairRadialPolyEdge)) {
					LoopNode pairedNode = Nodes[pairRadialPolyEdge];
					// Both indices are queued, and both edges are removed from the map, so the
					// pair is not handled again when the loop reaches the partner node.
					indicesToDelete.Add(polyEdges2Index[node.PolyEdge]);
					indicesToDelete.Add(pairRadialPolyEdge);
					polyEdges2Index.Remove(node.PolyEdge);
					polyEdges2Index.Remove(pairedNode.PolyEdge);
					// These checks skip the relinking when the two nodes are next to each other,
					// so a node is never linked to itself.
					if (node.PrevNode != pairedNode)
						LinkupNodes(node.PrevNode, pairedNode.NextNode);
					if (pairedNode.PrevNode != node)
						LinkupNodes(pairedNode.PrevNode, node.NextNode);
				}
			}
		}
		// The indices are sorted, and each one is shifted by the number already removed. For
		// example, the indices {2,5} remove index 2 and then index 4.
		int[] toDelete = [.. indicesToDelete];
		Array.Sort(toDelete);
		for (int t = 0; t < toDelete.Length; t++)
			Nodes.RemoveAt(toDelete[t] - t);
	}

	private void LinkupNodes(LoopNode prevNode, LoopNode nextNode) {
		prevNode.NextNode = nextNode;
		nextNode.PrevNode = prevNode;
	}
	#endregion different special case handling of building the loop
	#region operations on the BoundaryLoop
	// update the double connected list
	private void UpdateDoublyLinkedNodeList() {
		// Starting prev at the last index makes the final link close the ring from the last node
		// back to the first.
		int prevCounter = Nodes.Size - 1;
		for (int currentCounter = 0; currentCounter < Nodes.Size; currentCounter++) {
			LinkupNodes(Nodes[prevCounter], Nodes[currentCounter]);
			prevCounter = currentCounter;
		}
	}
	// recalulate the location of the sides
	private void UpdateSides() {
		Sides.ReSet();
		IwTArray<LoopNode> tempSide = new IwTArray<LoopNode>();
		Side side = null;

		// More than 500 nodes is treated as a broken loop.
		if (Nodes.Size > 500)
			IwAssert.Fails();
		foreach (LoopNode node in Nodes) {
			// just some debugging checks for the data structure integrity
			if (node.PolyVertex != node.PrevNode.PolyEdge.EndVertex)
				IwAssert.Fails();

			// if it is a corner
			if (node.IsCorner(Cleaner.ReferenceSurface)) {
				// create a new side and take that as the current side
				side = new Side(this);
				Sides.Add(side);
			}
			if (side != null) {
				// add to the side
				side.Add(node);
				node.Side = side;
			} else {
				// don't have a side yet (the node is part of a corner before)
				// add to a temporary array to be added later
				tempSide.Add(node);
			}
		}

		// if no corner was found, the whole loop is a single side
		if (side == null) {
			side = new Side(this);
			Sides.Add(side);
		}
		// append the nodes before the first corner to the final side
		IwAssert.NotNull(side);
		// Because the loop is circular, the nodes before the first corner continue the last side
		// and are appended at its end.
		side.Append((IwTArray<LoopNode>)tempSide);
		foreach (LoopNode tNode in tempSide)
			tNode.Side = side;
	}
	public int GetTotalNumberOfSides() {
		// Sums the node counts of all sides, which is the total number of nodes sitting on a side.
		int sideCounter = 0;
		for (int i = 0; i < Sides.Size; i++)
			sideCounter += Sides[i].Size;
		return sideCounter;
	}
	// useful function to get all side lengths in an array
	public void GetSideLengths(out int[] sideLengths) {
		sideLengths = new int[Sides.Size];
		for (int i = 0; i < Sides.Size; i++)
			sideLengths[i] = Sides[i].Size;
	}

	// get selections with respect to the BoundaryLoop
	internal void GetOriginalMeshInteriorVertices(IwTArray<IwPolyVertex> vertices) {
		vertices.ReSet();
		// The hash is built over the output array, so unique vertices added to the hash are what
		// the caller receives.
		IwHashArray<IwPolyVertex> interiorVertexHash = new IwHashArray<IwPolyVertex>(vertices, 20);
		IwTArray<IwPolyEdge> startingPolyEdges = new IwTArray<IwPolyEdge>();
		IwTArray<IwPolyEdge> polyEdgesBuffer = new IwTArray<IwPolyEdge>();
		foreach (IwPolyFace face in FacesInsideLoop) {
			face.GetPolyEdges(polyEdgesBuffer);
			foreach (IwPolyEdge edge in polyEdgesBuffer) {
				// A vertex counts as interior only if every outgoing edge is manifold and lies in
				// a loop face. One boundary or outside face excludes it.
				if (edge.IsManifold()) {
					// This face also has a manifold edge, let's see if it's radial is one of our loop face
					IwPolyFace otherFace = edge.Radial.PolyFace;
					if (FacesInsideLoop.Contains(otherFace)) {
						// our face. But does it completely belong to the loop?
						if (!interiorVertexHash.Contains(edge.StartVertex)) {
							edge.StartVertex.GetStartingPolyEdges(startingPolyEdges);
							bool completelyOnLoop = true;
							foreach (IwPolyEdge startingEdge in startingPolyEdges) {
								if (!startingEdge.IsManifold()) {
									completelyOnLoop = false;
									break;
								}

								if (!FacesInsideLoop.Contains(startingEdge.PolyFace)) {
									completelyOnLoop = false;
									break;
								}
							}
							if (completelyOnLoop)
								interiorVertexHash.AddUnique(edge.StartVertex);
						}
					}
				}
			}
		}
	}
	// get all original mesh edges in the loop interior
	internal void GetOriginalMeshInteriorEdges(IwTArray<IwPolyEdge> edges) {
		edges.ReSet();
		// The hash writes into the output array.
		IwHashArray<IwPolyEdge> interiorEdgeHash = new IwHashArray<IwPolyEdge>(edges, 20);
		IwTArray<IwPolyEdge> polyEdgesBuffer = new IwTArray<IwPolyEdge>();
		foreach (IwPolyFace face in FacesInsideLoop) {
			face.GetPolyEdges(polyEdgesBuffer);
			foreach (IwPolyEdge edge in polyEdgesBuffer) {
				if (edge.IsManifold()) {
					IwPolyFace otherFace = edge.Radial.PolyFace;
					if (FacesInsideLoop.Contains(otherFace)) {
						// Each interior edge has two halves. Only one half is kept, so every edge
						// is removed once.
						if (!interiorEdgeHash.Contains(edge.Radial))
							interiorEdgeHash.AddUnique(edge);
					}
				}
			}
		}
	}
	internal void GetOriginalBoundaryEdges(IwTArray<IwPolyEdge> edges) {
		edges.ReSet();
		foreach (LoopNode loopNode in Nodes) {
			edges.Add(loopNode.PolyEdge);
		}
	}
	internal void GetResultMeshBoundaryEdges(IwTArray<IwPolyEdge> edges) {
		edges.ReSet();
		foreach (LoopNode loopNode in Nodes) {
			edges.Add(loopNode.LoopMeshPolyEdge);
		}
	}
	internal int GetOriginalMeshValence(IwPolyVertex vertexInOriginalMesh) {
		return Cleaner.GetValence(vertexInOriginalMesh);
	}
	internal int GetLoopMeshValence(IwPolyVertex vertexInLoopMesh) {
		foreach (LoopNode loopNode in Nodes) {
			if (loopNode.LoopMeshPolyVertex == vertexInLoopMesh) {
				return loopNode.GetInsideValence(true) + loopNode.GetOutsideValence(false);
			}
		}
		return Cleaner.GetValence(vertexInLoopMesh);
	}

	// compute the cost function for the original mesh topology (simpler than the result topology) to have
	// a quick comparison between results
	// this measure is additive for each face (non quads cost more) and each boundary vertex (valence deviation)
	internal int GetOriginalMeshTopologicalQuality() {
		// Cost per face: 1 for a quad, 4 for a triangle or pentagon, and 10 for more than five
		// sides.
		int topoQuality = 0;
		foreach (IwPolyFace pf in FacesInsideLoop) {
			int faceValence = pf.GetNumberOfPolyEdges();
			if (faceValence == 3 || faceValence == 5)
				topoQuality += 4;
			if (faceValence > 5)
				topoQuality += 10;
			if (faceValence == 4)
				topoQuality += 1;
		}
		using IwTArray<IwPolyVertex> tempVertices = new IwTArray<IwPolyVertex>();
		using IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
		using IwTArray<IwPolyFace> tempFaces = new IwTArray<IwPolyFace>();
		{
			// count the number of defects in the loop
			GetOriginalBoundaryEdges(tempEdges);
			// The edge start vertices are added on top of the collected vertices, so every loop
			// vertex is scored.
			IwMeshTraverser.CollectPolyVertices(tempEdges, tempVertices);
			foreach (IwPolyEdge edge in tempEdges) {
				tempVertices.Add(edge.StartVertex);
			}

			foreach (IwPolyVertex pv in tempVertices) {
				// vertices on the mesh boundary only count valences above 3
				int valence = Cleaner.GetValence(pv);
				// On the mesh boundary only the valence above 3 costs, so valence 5 adds 2.
				// Elsewhere it is the distance from 4, so valence 3 adds 1 and valence 6 adds 2.
				if (pv.IsLaminaVertex()) {
					topoQuality += Math.Max(0, valence - 3);
				} else {
					topoQuality += Math.Abs(4 - valence);
				}
			}
		}
		return topoQuality;
	}
	public int GetOriginalMeshDefectDistToBoundary() {
		IwTArray<IwPolyEdge> polyEdgesBuffer = new IwTArray<IwPolyEdge>();
		IwTArray<IwPolyVertex> polyVerticesBuffer = new IwTArray<IwPolyVertex>();
		GetOriginalBoundaryEdges(polyEdgesBuffer);
		IwMeshTraverser.CollectPolyVertices(polyEdgesBuffer, polyVerticesBuffer);
		foreach (LoopNode loopNode in Nodes) {
			polyVerticesBuffer.Add(loopNode.PolyVertex);
		}

		// If no defect is found, the large start value is returned.
		int minAgeDefects = 99999999;
		// find the minimum distance of the defects to the mesh boundary
		foreach (IwPolyVertex vertex in polyVerticesBuffer) {
			if (Cleaner.IsIrregular(vertex)) {
				minAgeDefects = Math.Min(vertex.GetTopologicalDistanceFromBoundary(null), minAgeDefects);
			}
		}
		return minAgeDefects;
	}

	// get the distance to the boundary on the resulting loop mesh. This function depends on
	// a computation on the loop mesh, therefore it's valences are known (from the original mesh
	// this just does a breadht first search)
	public int GetLoopMeshDefectDistToBoundary() {
		int minDefectAge = 99999999;
		foreach (LoopNode node in Nodes) {
			// defects on the loop itself use their age in the original mesh
			if (node.IsDefect(true)) {
				// The age of the loop vertex in the original mesh is used as its distance.
				minDefectAge = Math.Min(minDefectAge, Cleaner.GetDistanceFromBoundary(node.PolyVertex));
			}
		}
		IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
		IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
		GetResultMeshBoundaryEdges(edges);
		IwMeshTraverser.CollectPolyVertices(edges, vertices);

		Dictionary<IwPolyVertex, int> distanceMap = new Dictionary<IwPolyVertex, int>();
		foreach (IwPolyVertex boundaryVertex in vertices) {
			// Only result boundary vertices with a valence other than 4 start the distance search.
			if (ResultMesh.GetValence(boundaryVertex) != 4) {
				boundaryVertex.GetTopologicalDistanceFromBoundary(distanceMap);
				// bfs through the loop node mesh
				foreach (LoopNode loopNode in Nodes) {
					IwPolyVertex loopMeshVertex = loopNode.LoopMeshPolyVertex;
					// The distance inside the loop mesh plus the node's distance outside the loop
					// gives the distance within the whole mesh.
					int tempAge = distanceMap[loopMeshVertex] + loopNode.GetDistanceFromBoundary(false);

					minDefectAge = Math.Min(minDefectAge, tempAge);
				}
			}
		}

		return minDefectAge;
	}
	#endregion operations on the BoundaryLoop
	#region mesh creation
	// create the result loop mesh as a single face
	internal void MakeLoopMesh() {
		LoopMesh res = new LoopMesh(this);
		res.MakeFace();
		ResultMesh = res;
	}
	// takes an original loop and paves it with quads
	internal bool TryRemeshingWithOneFiveSidedPoly() {
		MakeLoopMesh();
		// Quads are allowed up to 1.2 times the cleaner's maximum edge length, and the
		// tessellator's own topological cleanup is switched off for this patch.
		IwQuadTessellator qt = new IwQuadTessellator(Cleaner.QuadTessellator.Maximum3DEdgeLength * 1.2, 180) { EnableTopologicalCleanupOfMesh = false };
		try {
			IwTArray<IwPolyFace> faces = ResultMesh.Mesh.GetPolyFaces();
			// pave with quads sized by the curvature
			qt.PaveUVFacesWithQuads(faces, QuadSizes.CurvatureBased, Cleaner.QuadTessellator.Surface);
		} catch {
			// Any failure in paving is reported as failure, not as an exception.
			return false;
		}
		// loop nodes whose loop mesh edge lost its vertex are reassigned to the lamina edge starting at their vertex

		foreach (LoopNode loopNode in Nodes) {
			// After paving, a node whose edge has lost its start vertex is given the lamina edge
			// that starts at its vertex, which is its new boundary edge.
			if (loopNode.LoopMeshPolyEdge.StartVertex == null) {
				IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
				loopNode.LoopMeshPolyVertex.GetStartingPolyEdges(edges);

				foreach (IwPolyEdge edge in edges) {
					if (edge.IsLamina())
						loopNode.LoopMeshPolyEdge = edge;
				}
			}
		}
		return true;
	}

	// takes an original loop with at least 3 sides and remeshes to have one defect in the center
	internal bool TryRemeshingWithOneDefect() {
		// the defect matrix has the description of how to fill the depression with
		// one defect somewhere inside the loop
		int[] outerLayer, innerLayer;
		GetSideLengths(out int[] tempSides);
		// At least three sides are needed to place one defect inside.
		if (Sides.Size < 3)
			return false;

		// if the solution of the defect matrix happens to be inconsistent return false
		if (!Cleaner.OddNodeNDecomp(tempSides, out outerLayer, out innerLayer))
			return false;
		MakeLoopMesh();
		// first choose the side with the special part
		// after the special side is found, just create everything relatively

		// make all other sides structured

		// this is using a face from the loop result mesh
		IwPolyFace startingFace = Sides[0][0].LoopMeshPolyEdge.PolyFace;
		IwPolyVertex defectVertex = null;
		int specialSide = 99999999;
		// A zero penalty means the defect sits on the ring. It is placed next to a side whose
		// inner layer is empty or spans the whole side.
		if (GetPenaltyFactor() == 0) {
			// if the case is not special chose the defect toward the structured faces
			for (int i = 0; i < Sides.Size && specialSide == 99999999; i++) {
				if (innerLayer[i] == 0) {
					specialSide = i - 1;
				} else if (innerLayer[i] == tempSides[i]) {
					specialSide = i + 1;
				}
			}
			// These lines wrap the neighbour index around the ring: -1 becomes the last side, and
			// the side count becomes 0.
			if (specialSide == -1)
				specialSide = Sides.Size - 1;
			else if (specialSide == Sides.Size)
				specialSide = 0;
			int innerLayerValue = innerLayer[specialSide];
			// An inner layer as long as the side points past its last node, so the defect moves to
			// the first node of the next side.
			if (innerLayerValue == tempSides[specialSide]) {
				specialSide = (specialSide + 1) % Sides.Size;
				innerLayerValue = 0;
			}

			defectVertex = Sides[specialSide][innerLayerValue].LoopMeshPolyVertex;
		} else {
			// special case, the defect is placed at the center of the face
			IwTArray<IwPolyVertex> tempPolyVertexBuffer = new IwTArray<IwPolyVertex>();
			startingFace.GetPolyVertices(tempPolyVertexBuffer);
			IwVector3d center = IwVector3d.Zero;

			foreach (IwPolyVertex pv in tempPolyVertexBuffer) {
				center += pv.Point;
			}
			center /= tempPolyVertexBuffer.Size;
			startingFace.MakeSingleVertexLoop(center, ResultMesh.Mesh.Tolerance, out defectVertex, out IwPolyEdge tempPolyEdge, out IwPolyLoop tempPolyLoop);
		}

		IwPolyFace[] facesNeedingStructure = new IwPolyFace[Sides.Size];
		// When no side was chosen, the starting face is stored in slot 0 so it still gets
		// structured.
		if (specialSide == 99999999)
			facesNeedingStructure[0] = startingFace;
		else
			facesNeedingStructure[specialSide] = startingFace;


		for (int i = 0; i < Sides.Size; i++) {
			// Sides with an empty inner or outer layer, and the special side, get no edge to the
			// defect.
			if (innerLayer[i] != 0 && outerLayer[i] != 0 && i != specialSide) {
				// connect the side node at the inner layer position to the defect
				LoopNode currentSideLast = Sides[i][innerLayer[i]];
				IwPolyFace currentFace = currentSideLast.LoopMeshPolyEdge.PolyFace;
				IwPolyEdge polyEdgeAfterManifold = null;
				// A lone defect vertex inside the face is joined with a single new edge. Otherwise
				// the face is cut, and the cut-off part is stored for that side.
				if (defectVertex.IsSingleVertexLoop()) {
					currentFace.MakeEdgeToSingleVertexLoop(currentSideLast.LoopMeshPolyVertex, defectVertex, true, out polyEdgeAfterManifold);
				} else {
					if (currentFace.CanMakeManifoldEdge(currentSideLast.LoopMeshPolyVertex, defectVertex, out IwPolyEdge edge1, out IwPolyEdge edge2)) {
						currentFace.MakeManifoldEdge(edge1, edge2, true, out polyEdgeAfterManifold, out _, out IwPolyFace tempPolyFace, false);
						facesNeedingStructure[i] = tempPolyFace;
					} else {
						return false;
					}
				}

				// sub divide from the replaced edge to defect side
				int AdjacentSide = (i + 1) % Sides.Size;
				int subDivisionCount = innerLayer[AdjacentSide];
				// The new edge is divided into equal steps. For example, with 3 steps, vertices
				// are placed at 1/3 and 2/3 of the way to the defect.
				IwVector3d step = (defectVertex.Point - currentSideLast.LoopMeshPolyVertex.Point) / subDivisionCount;

				for (int j = 1; j < subDivisionCount; j++) {
					IwVector3d tempPosition = currentSideLast.LoopMeshPolyVertex.Point + (step * j);
					currentFace.MakeVertexSplitPolyEdge(polyEdgeAfterManifold, tempPosition, out polyEdgeAfterManifold, out _);
				}
			}
		}

		IwTArray<IwPolyEdge> tempFaceEdges = new IwTArray<IwPolyEdge>();
		for (int i = 0; i < Sides.Size; i++) {
			IwPolyFace tempFace = facesNeedingStructure[i];
			if (tempFace != null) {
				tempFace.GetPolyEdges(tempFaceEdges);
				// Faces that are already quads need no further structuring.
				if (tempFaceEdges.Size != 4) {
					int valenceAdjacentInner = -1, valenceAdjacentOuter = -1;
					if (specialSide == 99999999) {
						int AdjacentSide = (i + 1) % Sides.Size;
						valenceAdjacentInner = innerLayer[AdjacentSide];
						valenceAdjacentOuter = outerLayer[i];
					} else {
						int AdjacentSide = (i + 1) % Sides.Size;
						if (i == specialSide) {
							valenceAdjacentInner = outerLayer[i];
							valenceAdjacentOuter = outerLayer[AdjacentSide];
						} else {
							valenceAdjacentInner = innerLayer[AdjacentSide];
							valenceAdjacentOuter = outerLayer[i];
						}
					}
					Tuple<int, int> adjacentSides = Tuple.Create(valenceAdjacentInner, valenceAdjacentOuter);
					if (!ResultMesh.Mesh.TryMakeStructuredQuadMeshFromFace(tempFace, defectVertex, adjacentSides)) {
						return false;
					}
				}
			}
		}
		return true;
	}
	// takes an original loop with n defects, splits it into parts and remeshes the remaining part recursively
	internal bool TryRemeshingWithNDefects() {
		bool success = true;
		// an odd total number of side nodes cannot be remeshed with quads
		if (GetTotalNumberOfSides() % 2 == 1) { return false; }
		bool remeshingDone = false;

		// special cases, if the loop is three or five sided, the sides are converted to four sides first
		double currentPenaltyValue = GetPenaltyFactor();
		// The side count is changed only when the loop does not already score zero.
		if ((Sides.Size == 3) || (Sides.Size == 5)) {
			if (currentPenaltyValue != 0) {
				// merge or split the necessary sides
				ConvertTo4Sided();
			}
		}
		// if they are still not 4-sided then exit
		if (Sides.Size != 4)
			return false;

		LoopMesh res = new LoopMesh(this);
		res.MakeFace();
		ResultMesh = res;

		GetSideLengths(out int[] tempSides);
		int row0 = tempSides[0];
		int col0 = tempSides[1];
		int row1 = tempSides[2];
		int col1 = tempSides[3];

		// Opposite sides of equal length can be filled with one regular grid.
		if ((row0 == row1)
		  && (col0 == col1)) {
			// center the face and just remesh the whole face
			IwPolyFace currentPolyFace = Nodes[0].LoopMeshPolyEdge.PolyFace;

			Tuple<int, int> sideConfig = Tuple.Create(row0, col0);
			if (!res.Mesh.TryMakeStructuredQuadMeshFromFace(currentPolyFace, Sides[0].StartCorner.LoopMeshPolyVertex, sideConfig)) {
				return false;
			}
			remeshingDone = true;
		} else {
			// general partitioning for n defect cases
			// check which partition yields the lowest cost function
			// then split off the structured parts and remesh the rest

			IwPolyFace extractedPolyFace = Nodes[0].LoopMeshPolyEdge.PolyFace;
			IwPolyFace face0 = null;
			IwPolyFace face1 = null;

			// check which partition has lower cost
			int[] s1 = { row0, row1, Math.Abs(col1 - col0) };
			int[] s2 = { col0, col1, Math.Abs(row1 - row0) };
			int penalty1 = Cleaner.CurveQueryForRadiusOdd4Node(s1, 3);
			int penalty2 = Cleaner.CurveQueryForRadiusOdd4Node(s2, 3);

			int extractSide;
			// The side that is cut must be longer than 2, and the opposite sides must differ in
			// length; otherwise nothing is gained.
			if ((penalty1 <= penalty2) && (col0 != col1) && (Math.Min(col0, col1) > 2)) {
				extractSide = (col0 < col1) ? 1 : 3;
			} else if ((Math.Min(row0, row1) > 2) && (row0 != row1)) {
				extractSide = (row0 < row1) ? 0 : 2;
			} else {
				return false;
			}
			int collidingSide = (extractSide + 2) % Sides.Size;
			// The cut starts from the middle node of the chosen side. For example, a side of 7
			// starts at node 3.
			int subDivisionCountExtracted = tempSides[extractSide] / 2;
			IwPolyVertex extractedVertexPoint = Sides[extractSide][subDivisionCountExtracted].LoopMeshPolyVertex;
			int subDivisionCountForExtractedVertex1 = tempSides[extractSide] - subDivisionCountExtracted;
			// The two target nodes on the opposite side are set in from the extracted vertex by
			// the part lengths.
			int subDivisionCountForExtractedVertex2 = tempSides[collidingSide] - subDivisionCountExtracted;

			IwPolyVertex collideVertex1 = Sides[collidingSide][subDivisionCountForExtractedVertex1].LoopMeshPolyVertex;
			IwPolyVertex collideVertex2 = Sides[collidingSide][subDivisionCountForExtractedVertex2].LoopMeshPolyVertex;

			int otherSide1 = collidingSide - 1;
			if (otherSide1 == -1)
				otherSide1 = Sides.Size - 1;
			int otherSide2 = (collidingSide + 1) % Sides.Size;

			int otherSubDiv1 = tempSides[otherSide1];
			int otherSubDiv2 = tempSides[otherSide2];

			// split the face from the extracted vertex to the colliding side, start by the first part
			if (extractedPolyFace.CanMakeManifoldEdge(collideVertex1, extractedVertexPoint, out IwPolyEdge pE1_new_3, out IwPolyEdge pE2_new_3)) {
				extractedPolyFace.MakeManifoldEdge(pE1_new_3, pE2_new_3, true, out IwPolyEdge finalPE, out IwPolyLoop emptyPL2, out face0, false);
				// subdivide the new polyedge

				IwVector3d step = (extractedVertexPoint.Point - collideVertex1.Point) / otherSubDiv1;
				for (int i = 1; i < otherSubDiv1; i++) {
					IwVector3d tempPosition = collideVertex1.Point + (step * i);
					extractedPolyFace.MakeVertexSplitPolyEdge(finalPE, tempPosition, out finalPE, out _);
				}
			} else {
				return false;
			}
			// now extract the second polygon part of the collidingSide
			if (face0.CanMakeManifoldEdge(collideVertex2, extractedVertexPoint, out IwPolyEdge pE1_new_4, out IwPolyEdge pE2_new_4)) {
				face0.MakeManifoldEdge(pE1_new_4, pE2_new_4, true, out IwPolyEdge finalPE, out IwPolyLoop emptyPL2, out face1, false);
				// subdivide the new polyedge

				IwVector3d step = (extractedVertexPoint.Point - collideVertex2.Point) / otherSubDiv2;

				for (int i = 1; i < otherSubDiv2; i++) {
					IwVector3d tempPosition = collideVertex2.Point + (step * i);
					face0.MakeVertexSplitPolyEdge(finalPE, tempPosition, out finalPE, out _);
				}
			} else {
				return false;
			}

			// mesh the parts sharing the extracted vertex as structured quad meshes

			success &= ResultMesh.Mesh.TryMakeStructuredQuadMeshFromFace(extractedPolyFace, extractedVertexPoint, Tuple.Create(tempSides[extractSide] - subDivisionCountExtracted, otherSubDiv1));
			success &= ResultMesh.Mesh.TryMakeStructuredQuadMeshFromFace(face1, extractedVertexPoint, Tuple.Create(otherSubDiv2, subDivisionCountExtracted));

			if (!success)
				return false;
			// try remeshing the middle part again
			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			face0.GetPolyEdges(edges);
			// The middle part is solved recursively as its own loop on the result mesh, using a
			// new cleaner for that mesh.
			BoundaryLoop loopFromEdges = MakeLoopFromBoundaryEdges(new IwQuadMeshTopoCleaner(ResultMesh.Mesh, Cleaner.ReferenceSurface, null), edges);
			if (loopFromEdges.TryRemeshingWithOneDefect() || loopFromEdges.TryRemeshingWithNDefects()) {
				loopFromEdges.ApplyChangesToMesh(false);
				LoopNode node = Sides[collidingSide][subDivisionCountForExtractedVertex1];

				// After the recursive changes, the nodes between the two target nodes are given
				// the lamina edge that now follows their previous node's edge.
				do {
					IwPolyEdge polyEdge = node.PrevNode.LoopMeshPolyEdge.CCWPolyEdge;
					while (!polyEdge.IsLamina())
						polyEdge = polyEdge.Radial.CCWPolyEdge;
					node.LoopMeshPolyEdge = polyEdge;
					node = node.NextNode;
				} while (node != Sides[collidingSide][subDivisionCountForExtractedVertex2]);

				remeshingDone = true;
			}
		}
		return remeshingDone;
	}
	public int GetPenaltyFactor() {
		int[] sideLengths;
		GetSideLengths(out sideLengths);
		return Cleaner.CurveQueryForRadiusOdd4Node(sideLengths, sideLengths.Length);
	}
	#endregion mesh creation
	#region building the actual loop (nodes in between sides melt towards a fully convex shape)
	// a loop is eligible for cleanup if no node has a too large outer angle
	public bool IsEligibleForCleanup() {
		foreach (LoopNode loopNode in Nodes) {
			// An outer angle above 1.2 at any node rules the loop out.
			if (loopNode.GetTopologicalOuterAngle(null, true) > 1.2)
				return false;
		}
		return true;
	}

	// reach convexity by adding the faces around a concave node at a time
	internal bool TryReachConvexity() {
		bool reachedConvexity = false;
		while (!reachedConvexity) {
			reachedConvexity = true;
			for (int i = 0; i < Nodes.Size; i++) {
				// a concave node is found
				LoopNode testNode = Nodes[i];
				// A negative outer angle marks the node as concave.
				if (testNode.GetTopologicalOuterAngle(Cleaner.ReferenceSurface, true) < 0) {
					reachedConvexity = false;
					// nodes on the mesh boundary (age 0) cannot be expanded
					if (Cleaner.GetDistanceFromBoundary(testNode.PolyVertex) != 0) {
						// add the faces around the node that are not inside the loop yet
						// if there is no radial face the vertex is on the boundary
						IwPolyEdge pe = testNode.PrevNode.PolyEdge.Radial;
						if (pe == null) {
							return false;
						}

						IwPolyEdge peFinal = testNode.PolyEdge;
						while (pe != peFinal) {
							FacesInsideLoop.Add(pe.PolyFace);
							pe = pe.CWPolyEdge.Radial;
							if (pe == null) {
								// means polygons around the vertices are missing, can't recover from this
								return false;
							}
						}

						if (!TryBuildLoopFromFacesInsideLoop(true)) {
							return false;
						}
						// The loop was rebuilt, so Nodes changed and the scan starts over from the
						// first node.
						break;
					} else {
						return false;
					}
				}
			}
		}
		return reachedConvexity;
	}
	#endregion building the actual loop (nodes in between sides melt towards a fully convex shape)
	#region drawing functionality
	// draw the loop and its sides
	public void Draw() {
		Gfx.Blue();
		IwExtent2d extent = new IwExtent2d();
		extent.Init();
		// compute the 2d extent of the nodes
		for (int i = 0; i < Nodes.Size; i++) {
			IwVector2d pt = new IwVector2d(Nodes[i].PolyVertex.Point);
			extent.AddPoint2d(pt);
		}
		double shiftValue = extent.DiagonalVector.Length();
		if (Sides.Size == 0) {
			foreach (LoopNode node in Nodes) {
				node.Draw();
			}
		} else {
			for (int i = 0; i < Sides.Size; i++) {
				// text
				IwVector3d tempMidPoint = Sides[i][0].PolyVertex.Point;
				StringBuilder sideLength = new StringBuilder();
				sideLength.AppendFormat("Side {0} (Length {1})", i, Sides[i].Size);
				IwVector3d tempMidPoint2 = tempMidPoint + new IwVector3d(shiftValue / 80, shiftValue / 80, 0);
				Gfx.DrawString(sideLength.ToString(), tempMidPoint2, shiftValue / 50);

				// now draw the side
				Gfx.ChangeCurrentColor();
				Sides[i].Draw();
			}
		}
	}
	#endregion drawing functionality
	#region helper functions
	// a face is a quad if it has exactly four edges
	public bool IsQuad(IwPolyFace polyFace) {
		IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
		polyFace.GetPolyEdges(edges);
		return edges.Size == 4;
	}
	// connect the boundary polyedges to build a sequence by going through them one by one
	internal bool BuildLoopFromFaces() {
		HashSet<IwPolyEdge> edges = new HashSet<IwPolyEdge>();
		HashSet<IwPolyFace> hashPolyFaces = new HashSet<IwPolyFace>();
		foreach (IwPolyFace pf in FacesInsideLoop)
			hashPolyFaces.Add(pf);
		// building the loop
		foreach (IwPolyFace pf in FacesInsideLoop) {
			// An edge is on the boundary when it has no radial face or when its radial face is
			// outside the loop.
			foreach (IwPolyEdge pe in pf.GetPolyEdges()) {
				// an edge is on the boundary if its radial face is not inside the loop
				IwPolyEdge radE = pe.Radial;
				if (radE == null) {
					edges.Add(pe);
				} else if (!hashPolyFaces.Contains(radE.PolyFace))
					edges.Add(pe);
			}
		}

		IwPolyEdge seedEdge = null;
		foreach (IwPolyEdge peTemp in edges) {
			seedEdge = peTemp;
			break;
		}

		if (seedEdge == null) {
			return false;
		}

		// construct the new loop list
		IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
		polyEdges.Add(seedEdge);
		// The chain grows from the end vertex of the last edge. No successor, or more than one,
		// fails the build, so the loop must be a simple ring.
		while (polyEdges.Size < edges.Count) {

			IwPolyVertex pvTemp = polyEdges.LastElement.EndVertex;
			bool hasAdded = false;
			foreach (IwPolyEdge pe in edges) {
				if (pe.StartVertex == pvTemp) {
					if (!hasAdded) {
						hasAdded = true;
						polyEdges.Add(pe);
					} else {
						return false;
					}
				}
			}

			if (!hasAdded) {
				return false;
			}
		}
		Nodes.ReSet();
		foreach (IwPolyEdge pe in polyEdges) {
			LoopNode node = new LoopNode(pe);
			Nodes.Add(node);
		}
		return true;
	}
	// add to the BoundaryLoop one more layer of faces around
	internal bool ExpandFaceInsideLoopByOneRing() {
		bool isNewFaceAdded = false;
		HashSet<IwPolyFace> currentFacesInsideLoop = new HashSet<IwPolyFace>(FacesInsideLoop);
		foreach (IwPolyFace pf in currentFacesInsideLoop) {
			// examine edges and vertices and their neighborhood
			foreach (IwPolyEdge pe in pf.GetPolyEdges()) {
				IwPolyEdge radE = pe.Radial;
				if (radE != null) {
					IwPolyFace radPf = radE.PolyFace;
					if (FacesInsideLoop.Contains(radPf) == false) {
						IwTArray<IwPolyVertex> pvs = radPf.GetPolyVertices();
						bool foundPerfectboundary = false;

						foreach (IwPolyVertex pv in pvs) {
							// faces touching the mesh boundary are not added
							if (Cleaner.GetDistanceFromBoundary(pv) == 0) {
								foundPerfectboundary = true;
							}
						}

						if (!foundPerfectboundary) {
							isNewFaceAdded = true;
							FacesInsideLoop.Add(radPf);
						}
					}
				}
			}
		}
		if (isNewFaceAdded == false)
			return false;

		return true;
	}
	// connect the whole loop to be connected, based on the faces inside the loop (vertices and edges are too fine-grained)
	internal bool TryBuildLoopFromFacesInsideLoop(bool skipConvexityTest) {
		// connect the loop
		if (!BuildLoopFromFaces())
			return false;
		// The chain must close: the first node's vertex is the end of the last edge.
		if (Nodes.FirstElement.PolyVertex != Nodes.LastElement.PolyEdge.EndVertex)
			return false;

		// invalidate the sides (update them later)
		Sides.ReSet();
		// update double connected list
		UpdateDoublyLinkedNodeList();

		// a self intersecting loop is rejected
		if (IsLoopSelfIntersecting()) {
			return false;
		}

		// possibly fix self touching loops
		FixSelfTouchingLoop();

		// a loop with inner loops is rejected
		if (HasInnerLoop()) {
			return false;
		}
		// make configuration convex
		if (!skipConvexityTest && !TryReachConvexity()) {
			return false;
		}
		// finally recompute the sides to the current nodes
		UpdateSides();

		// collect statistics
		Num5SidedPolys = 0;
		NumTriangles = 0;
		NumDefects = 0;
		IwTArray<IwPolyEdge> edgeBuffer = new IwTArray<IwPolyEdge>();
		HashSet<IwPolyVertex> polyVerticesDone = new HashSet<IwPolyVertex>();
		// count the number of defects, 5 sided polys and triangles
		foreach (IwPolyFace pf in FacesInsideLoop) {
			int polyEdgeCount = pf.GetNumberOfPolyEdges();
			if (polyEdgeCount == 5) {
				Num5SidedPolys++;
			}
			if (polyEdgeCount == 3) {
				NumTriangles++;
			}
			
			IwTArray<IwPolyVertex> polyVertices = pf.GetPolyVertices();
			foreach (IwPolyVertex polyVertex in polyVertices) {
				if (!polyVerticesDone.Contains(polyVertex)) {
					polyVerticesDone.Add(polyVertex);
					polyVertex.GetStartingPolyEdges(edgeBuffer);
					// A vertex with a valence other than 4 counts as a defect only if all of its
					// faces are inside the loop.
					if (edgeBuffer.Size != 4) {
						bool isGenuine = false;
						foreach (IwPolyEdge edge in edgeBuffer) {
							if (!FacesInsideLoop.Contains(edge.PolyFace)) {
								isGenuine = true;
								break;
							}
						}
						if (!isGenuine)
							NumDefects++;
					}
				}
			}


		}
		return true;
	}
	// create the first node list around the seed defect
	internal bool TryBuildInitialLoop() {
		IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
		IwTArray<IwPolyEdge> tempPolyEdges = new IwTArray<IwPolyEdge>();
		SeedDefect.GetStartingPolyEdges(polyEdges);
		tempPolyEdges.Add(polyEdges[0]);
		for (int i = 1; i < polyEdges.Size; i++) {
			// if the ring of faces around the seed is open, the case is invalid
			IwPolyEdge pE = tempPolyEdges[i - 1].CWPolyEdge.Radial;
			if (pE == null) {
				return false;
			}
			tempPolyEdges.Add(pE);
		}
		// include the faces around the seed in clockwise order
		foreach (IwPolyEdge pE in tempPolyEdges) {
			IwPolyFace pF = pE.PolyFace;
			if (!FacesInsideLoop.Contains(pF)) {
				IwTArray<IwPolyVertex> tempPolyVertices = pF.GetPolyVertices();
				bool foundPerfectBoundary = false;
				foreach (IwPolyVertex pV in tempPolyVertices) {
					// A face is skipped if any of its vertices has age 0, meaning it is on the
					// mesh boundary.
					if (Cleaner.GetDistanceFromBoundary(pV) == 0) {
						foundPerfectBoundary = true;
						break;
					}
				}
				// faces touching the mesh boundary are not included
				if (!foundPerfectBoundary) {
					FacesInsideLoop.Add(pF);
				}
			}
		}
		bool isFinal = TryBuildLoopFromFacesInsideLoop(false);
		// Radius is set to 1 even when the build fails.
		Radius = 1;
		return isFinal;
	}
	// helper function to create a loop based on boundary edges, used in recursive functions
	internal static BoundaryLoop MakeLoopFromBoundaryEdges(IwQuadMeshTopoCleaner cleanup, IwTArray<IwPolyEdge> polyEdges) {
		return new BoundaryLoop(cleanup, polyEdges);
	}
	#endregion helper functions

}
