using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Mesh
{
	/// <summary>
	/// IwPathNode simple class to be used in IwMinimalPathOnMesh
	/// </summary>
	public class IwPathNode
	{
		/// <summary>
		/// Parent node
		/// </summary>
		private IwPathNode mParent;

		/// <summary>
		/// Child nodes
		/// </summary>
		private IwTArray<IwPathNode> mChildren;

		/// <summary>
		/// Distance accumulated from the search start to this vertex along the tree of parents.
		/// </summary>
		private double mG_score;

		/// <summary>
		/// Straight-line distance from this vertex to the goal; used as the estimate of the
		/// remaining cost.
		/// </summary>
		private double mH_score;

		/// <summary>
		/// Sum of G_score and H_score; the open set is always served in increasing order of this
		/// value.
		/// </summary>
		private double mF_score;

		// meshPolyBrep is null
		private IwPolyVertex mVertex;

		// meshPolyBrep is null
		private IwPolyEdge mEdgeFromParent;
			
		// meshPolyBrep is not null
		private IwMesh mMesh;
			
		// meshPolyBrep is not null
		private int mEdgeIndex;

		// meshPolyBrep is not null
		private int mVertexIndex;

		/// <summary>
		/// Number of edges between this node and the root; 0 for the root, parent's value plus 1
		/// for a child added through AddChild.
		/// </summary>
		private int mNumLevels;

		/// <summary>
		/// Default constructor
		/// </summary>
		public IwPathNode()
		{
		}
		/// <summary>
		/// Get/set a PathNode's parent
		/// </summary>
		public IwPathNode Parent
		{
			get
			{
				return mParent;
			}
			set
			{
				mParent = value;
			}
		}
		
		/// <summary>
		/// Get/set the children of the PathNode
		/// </summary>
		public IwTArray<IwPathNode> Children
		{
			get
			{
				return mChildren;
			}
			set
			{
				mChildren = value;
			}
		}
		/// <summary>
		/// Get/set the PathNode's g_score
		/// </summary>
		public double G_score
		{
			get
			{
				return mG_score;
			}
			set
			{
				mG_score = value;
			}
		}
		
		/// <summary>
		/// Get/set the PathNode's h_score
		/// </summary>
		public double H_score
		{
			get
			{
				return mH_score;
			}
			set
			{
				mH_score = value;
			}
		}
		
		/// <summary>
		/// Get/set the PathNode's f_score
		/// </summary>
		public double F_score
		{
			get
			{
				return mF_score;
			}
			set
			{
				mF_score = value;
			}
		}

		/// <summary>
		/// Get/set a PathNode's  vertex
		/// </summary>
		public IwPolyVertex Vertex
		{
			get
			{
				return mVertex;
			}
			set
			{
				mVertex = value;
			}
		}
		
		/// <summary>
		/// 	Get/set the PathNode's EdgeFromParent
		/// </summary>
		public IwPolyEdge EdgeFromParent
		{
			get
			{
				return mEdgeFromParent;
			}
			set
			{
				mEdgeFromParent = value;
			}
		}

		/// <summary>
		/// 	Get/set the mesh
		/// </summary>
		public IwMesh Mesh
		{
			get
			{
				return mMesh;
			}
			set
			{
				mMesh = value;
			}
		}

		/// <summary>
		/// 	if mesh != null
		/// 	Get/set the PathNode's edge index
		/// </summary>
		public int EdgeIndex
		{
			get
			{
				return mEdgeIndex;
			}
			set
			{
				mEdgeIndex = value;
			}
		}
		
		/// <summary>
		/// 	if mesh != null
		/// 	    Get/set the PathNode's vertex index
		/// </summary>
		public int VertexIndex
		{
			get
			{
				return mVertexIndex;
			}
			set
			{
				mVertexIndex = value;
			}
		}
		
		/// <summary>
		/// Get/set the PathNode's levels.
		/// Main purpose is to impose a maximum.
		/// </summary>
		public int NumLevels
		{
			get
			{
				return mNumLevels;
			}
			set
			{
				mNumLevels = value;
			}
		}

		/// <summary>
		/// Get the PathNode's Vertex Point
		/// </summary>
		public IwVector3d VertexPoint
		{
			get
			{
				// meshPolyBrep is not null
				if (Mesh != null)
				{
					// Mesh mode takes the point from the vertex index; otherwise Vertex must be
					// set or this throws.
					return Mesh.VertexPoints[VertexIndex];
				}
				// meshPolyBrep is null
				return Vertex.Point;
			}
		}
			
		/// <summary>
		/// 		Add a child PathNode
		/// </summary>
		public void AddChild(IwPathNode child)
		{
			// Allocate the childNode array if it is no already done.
			if(Children == null)
			{
				Children = new IwTArray<IwPathNode>();
			}
			Children.Add(child);
			child.Parent = this;
			// Set or update number of levels
			child.NumLevels = NumLevels + 1;
		}
		
		/// <summary>
		/// 		Prune a PathNode. Remove references to it.
		/// </summary>
		public void PruneNode()
		{
			IwPathNode parent = Parent;
			if (parent != null)
			{
				bool retVal = parent.Children.RemoveElement(this);
				// Once the last child is removed the parent's array is disposed, yet the reference
				// to it is kept.
				if (parent.Children.Size == 0)
				{
					parent.Children.Dispose();
				}
			}
		}

		/// <summary>
		/// 		Traverse all children and update their scores.
		/// </summary>
		public void UpdateChildrenScores()
		{
			if (Children != null)
			{
				foreach (var child in Children)
				{
					// A child's G_score is rebuilt from straight-line vertex distance only. For
					// the weighted search this drops vertex weights from descendants.
					child.G_score = G_score + VertexPoint.DistanceBetween(child.VertexPoint);
					child.F_score = child.G_score + child.H_score;
					child.UpdateChildrenScores();
				}
			}
		}

		public void RemoveChild(IwPathNode child)
		{
			if (Children != null)
			{
				bool retVal = Children.RemoveElement(child);
			}
			// The parent link is cleared even when this node has no children array.
			child.Parent = null;
		}

		/// <summary>
		/// Moves this node to the parent of newNode, which must already be attached under that
		/// parent, then copies newNode's scores and vertex data. newNode is detached afterwards, so
		/// the node kept in the open set and in the lookup dictionary stays the same object.
		/// </summary>
		public void UpdateNode(IwPathNode newNode)
		{
			// Get it out of the old tree
			PruneNode();
			// put it into the new tree
			newNode.Parent.AddChild(this);
			// get it out of the temp structure
			newNode.Parent.RemoveChild(newNode);
			
			F_score = newNode.F_score;
			G_score = newNode.G_score;
			H_score = newNode.H_score;
			Vertex = newNode.Vertex;
			EdgeFromParent = newNode.EdgeFromParent;
			Mesh = newNode.Mesh;
			EdgeIndex = newNode.EdgeIndex;
			VertexIndex = newNode.VertexIndex;
			// Descendants were scored from the old G_score; they are rescored with the new one so
			// their F scores stay consistent.
			UpdateChildrenScores();
		}
	}
	/// <summary>
	/// Class to calculate the minimal path on a Mesh using PolyBrep
	/// </summary>
	public class IwMinimalPathOnMesh
	{
		/// <summary>
		/// Empty Constructor
		/// </summary>
		public IwMinimalPathOnMesh()
		{
		}

		/// <summary>
		/// Find the minimal path between two points on the given mesh.
		/// </summary>
		public static bool FindMinimalPathBetweenMeshFaces(IwMesh mesh, int faceStart, int faceGoal,
							   IwVector3d pointOnFaceStart, IwVector3d pointOnFaceEnd,
							   int maxNumberOfEdges, IwTArray<int> minimalPathEdges)
		{
			IwTArray<int> vertexIndices = new IwTArray<int>();

			// Find the closest start vertex
			mesh.GetVertexIndicesOfFaceIndex(faceStart, vertexIndices);
			int startVertIndex = -1;
            // Seed larger than any real distance, so the first vertex of the face always becomes
            // the candidate. An empty face keeps the index at -1 and fails.
            double minVertDistToPointStart = 1.7976931348623158e+307;
			foreach(int vertIndex in vertexIndices)
			{
				IwVector3d vertexPoint = mesh.VertexPoints[vertIndex];
				double distance = vertexPoint.DistanceBetween(pointOnFaceStart);
				if (distance < minVertDistToPointStart)
				{
					startVertIndex = vertIndex;
					minVertDistToPointStart = distance;
				}
			}

			if (startVertIndex < 0)
			{
				return false;
			}
			
			// Find the closest end vertex
			int endVertIndex = -1;
            double minVertDistToPointEnd = 1.7976931348623158e+307;
			// The same list is reused; this relies on the call refilling it rather than adding to
			// the start face's vertices.
			mesh.GetVertexIndicesOfFaceIndex(faceGoal, vertexIndices);
			foreach(int vertIndex in vertexIndices)
			{
				IwVector3d vertexPoint = mesh.VertexPoints[vertIndex];
				double distance = vertexPoint.DistanceBetween(pointOnFaceEnd);
				if (distance < minVertDistToPointEnd)
				{
					minVertDistToPointEnd = distance;
					endVertIndex = vertIndex;
				}
			}

			if (endVertIndex < 0)
			{
				return false;
			}

			return FindMinimalPathBetweenVertices(mesh, startVertIndex, endVertIndex,
				                    maxNumberOfEdges, minimalPathEdges);
		}

		public static void GetMinimalPathPolyline(IwMesh mesh, IwTArray<int> minimalPathEdges,
					  IwTArray<IwVector3d> polyLine)
		{
			// Output is cleared first; an empty edge list gives an empty polyline.
			polyLine.ReSet();
			foreach(var entry in minimalPathEdges)
			{
				// The first edge also contributes its start point, so n chained edges give n + 1
				// points. Edges are assumed to run end to start in order.
				if (polyLine.Size == 0)
				{
					polyLine.Add(mesh.VertexPoints[mesh.MeshEdges[entry].startVertex]);
				}
				polyLine.Add(mesh.VertexPoints[mesh.MeshEdges[entry].endVertex]);
			}

		}

		public static void DrawMinimalPath(IwMesh mesh, IwTArray<int> minimalPathEdges)
		{
			IwTArray<IwVector3d> polyLine = new IwTArray<IwVector3d>();
			GetMinimalPathPolyline(mesh, minimalPathEdges, polyLine);
			Gfx.DrawPolyLine(polyLine);
		}
			
		public static bool FindMinimalPathBetweenVertices(IwMesh mesh, int vertStart, int vertGoal,
					int maxNumberOfEdges, IwTArray<int> minimalPathEdges)
		{
			minimalPathEdges.ReSet();

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
			
			HashSet <int> closedSetVertIndex = new HashSet<int>();
			Dictionary <int, IwPathNode> openSetSearchVertIndex = new Dictionary<int, IwPathNode>();
			IwTArray<IwPathNode> openSet = new IwTArray<IwPathNode>();
			IwVector3d vertGoalPoint = mesh.VertexPoints[vertGoal];

			IwVector3d vertStartPoint = mesh.VertexPoints[vertStart];

			IwPathNode pathNode = new IwPathNode();
			pathNode.Mesh = mesh;
			
			pathNode.G_score = 0;  // distance between start vertex and current vertex
			pathNode.H_score = vertStartPoint.DistanceBetween(vertGoalPoint);
			// straight line distance between goal and current vertex
			
			pathNode.F_score =  pathNode.H_score;
			// f_score is estimated total distance from start to goal going via this
			// vertex.
			pathNode.VertexIndex = vertStart;
			
			openSet.Add(pathNode);
			openSetSearchVertIndex.Add(vertStart, pathNode);

			IwTArray<int> edgeIndices = new IwTArray<int>();
			
			while(openSet.Size > 0)
			{
			    IwPathNode x = FindAndRemoveNodeWithSmallestF(openSet);
				
				// Nodes deeper than maxNumberOfEdges are dropped when taken from the open set, not
				// when created, so the goal is never reported with more than maxNumberOfEdges
				// edges.
				if (x.NumLevels > maxNumberOfEdges)
				{
					continue;
				}
				// The goal is tested when it is removed from the open set, not when it is first
				// reached, so a shorter route found later still replaces the first one.
				if(x.VertexIndex == vertGoal)
				{
					// The root has no parent, so the walk collects exactly one edge per step and
					// stops at the start; reversing gives start-to-goal order. When start equals
					// goal the list stays empty and true is returned.
					while(x.Parent != null)
					{
						minimalPathEdges.Add(x.EdgeIndex);
						x = x.Parent;
					}
					minimalPathEdges.ReverseArray();
					return true;
				}
				
				// Closing happens after the goal test, so the goal vertex never enters the closed
				// set.
				bool tmp = closedSetVertIndex.Add(x.VertexIndex); 
				IwVector3d vertexPoint = mesh.VertexPoints[x.VertexIndex];
				mesh.GetEdgeIndicesOfVertexIndex(x.VertexIndex, edgeIndices);
				foreach(var entry in edgeIndices)
				{
					// Only the end vertex of each edge is read, so only edges listed with this
					// vertex as their start let the search go further.
					int endVertIndex = mesh.MeshEdges[entry].endVertex;
					if (!closedSetVertIndex.Contains(endVertIndex))
					{
						IwVector3d endVertexPoint = mesh.VertexPoints[endVertIndex];
						double edgeLength = endVertexPoint.DistanceBetween(vertexPoint);
						double tentative_g_score = x.G_score + edgeLength;
						IwPathNode node = null;
						bool addNode = false;
						if (!openSetSearchVertIndex.ContainsKey(endVertIndex))
						{
							addNode = true;
						}
						else
						{
							node = openSetSearchVertIndex[endVertIndex];
							// An equal score keeps the existing node, so ties favour the route
							// found first.
							if (tentative_g_score < node.G_score)
							{
								addNode = true;
							}
							else
							{
								addNode = false;
							}
						}
						if (addNode)
						{
							IwPathNode newNode = new IwPathNode();
							newNode.VertexIndex = endVertIndex;
							newNode.EdgeIndex = entry;
							newNode.G_score = tentative_g_score;
							newNode.H_score = endVertexPoint.DistanceBetween(vertGoalPoint);
							newNode.F_score = newNode.G_score + newNode.H_score;
							x.AddChild(newNode);
							if (node != null)
							{
								// Move node in tree, maintaining F scores
								node.UpdateNode(newNode);
							}
							else
							{
								openSet.Add(newNode);
								openSetSearchVertIndex.Add(endVertIndex, newNode);
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Find the minimal path between two vertices.
		/// </summary>
		/// <param name="vertStart">Start vertex</param>
		/// <param name="vertGoal">Goal vertex</param>
		/// <param name="minimalPath">Path</param>
		public static bool FindMinimalPathBetweenVertices(IwPolyVertex vertStart,
			IwPolyVertex vertGoal, IwTArray<IwPolyEdge> minimalPath,
			HashSet<IwPolyEdge> forbidenEdges = null, double maxSearchDistance = 1.7976931348623158e+307)
		{
			minimalPath.ReSet();
			// Both vertices must have a first edge, and both must lie on the same PolyBrep.
			IwPolyBrep polyBrep = vertStart.FirstPolyEdge.PolyBrep;
			IwPolyBrep polyBrep2 = vertGoal.FirstPolyEdge.PolyBrep;
			IwAssert.IsTrue(polyBrep == polyBrep2);
			int mark = polyBrep.NewMark();

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

			Dictionary<IwPolyVertex, IwPolyVertex> closedSetVertices =
							new Dictionary<IwPolyVertex, IwPolyVertex>();

			Dictionary<IwPolyVertex, IwPathNode> openSetSearchVertices =
				new Dictionary<IwPolyVertex, IwPathNode>();

			IwTArray<IwPathNode> openSet = new IwTArray<IwPathNode>();

			IwPathNode pathNode = new IwPathNode();
			pathNode.G_score = 0;
			pathNode.H_score = vertStart.Point.DistanceBetween(vertGoal.Point);
			pathNode.F_score =  pathNode.H_score;
			pathNode.Vertex = vertStart;
			
			// add the source to the set
			openSet.Add(pathNode);
			openSetSearchVertices.Add(vertStart, pathNode);

			while(openSet.Size > 0)
			{
			    IwPathNode x = FindAndRemoveNodeWithSmallestF(openSet);

				if(x.Vertex == vertGoal)
				{
					while(x.Parent != null)
					{
						minimalPath.Add(x.EdgeFromParent);
						x = x.Parent;
					}
					minimalPath.ReverseArray();
					return true;
				}
				
				// Add throws on a duplicate key; each vertex is taken from the open set once
				// because a better route updates the existing node in place.
				closedSetVertices.Add(x.Vertex, x.Vertex);
				x.Vertex.GetStartingPolyEdges(edges);
				foreach(var entry in edges)
				{
					// A null set means no edge is forbidden.
					if (forbidenEdges != null)
					{
						if (forbidenEdges.Contains(entry))
						{
							continue;
						}
					}
					IwPolyVertex vertEnd = entry.EndVertex;
					if (!closedSetVertices.ContainsKey(vertEnd))
					{
						double tentative_g_score = x.G_score + entry.Length();
						// Routes longer than maxSearchDistance are never queued, so when the goal
						// is only reachable past the limit the search runs out and returns false.
						if (tentative_g_score > maxSearchDistance)
						{
							continue;
						}
						IwPathNode pathNodeEnd = null;
						bool addNode = false;
						if (!openSetSearchVertices.ContainsKey(vertEnd))
						{
							addNode = true;
						}
						else
						{
							pathNodeEnd = openSetSearchVertices[vertEnd];
							if (tentative_g_score < pathNodeEnd.G_score)
							{
								addNode = true;
							}
							else
							{
								addNode = false;
							}
						}
						if (addNode)
						{
							IwPathNode newNode = new IwPathNode();
							newNode.Vertex = vertEnd;
							newNode.EdgeFromParent = entry;
							newNode.G_score = tentative_g_score;
							newNode.H_score = vertEnd.Point.DistanceBetween(vertGoal.Point);
							newNode.F_score = newNode.G_score + newNode.H_score;
							x.AddChild(newNode);
							if (pathNodeEnd != null)
							{
								// Move node in tree, maintaining F scores
								pathNodeEnd.UpdateNode(newNode);
							}
							else
							{
								openSet.Add(newNode);
								openSetSearchVertices.Add(vertEnd, newNode);
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Get the node with the smallest F score, remove it from the array
		/// </summary>
		public static IwPathNode FindAndRemoveNodeWithSmallestF(IwTArray<IwPathNode> nodes)
		{
			int minIndex = 0;
			// Any F score below this seed wins, so a non-empty array always yields one of its own
			// nodes. On an empty array LastElement is read, so callers only call this while Size >
			// 0.
			double minF = 1.7976931348623158e+307;
			for (int ii = 0; ii < nodes.Size; ii++)
			{
				if (nodes[ii].F_score < minF)
				{
					minF = nodes[ii].F_score;
					minIndex = ii;
				}
			}

			IwPathNode lastNode = nodes.LastElement;
			IwPathNode returnNode = nodes[minIndex];
  		    // Swap-remove: the last node overwrites the chosen slot, so the order of the array is
  		    // not kept. With a single node, minIndex and the last index are both 0 and the array
  		    // simply empties.
  		    nodes[minIndex] = lastNode;
			nodes.RemoveLast();
			return returnNode;
		}

		/// <summary>
		/// Find the minimal path linking a polyline of vertices.
		/// </summary>
		public static void FindMinimalPathFromVertices(IwTArray<IwPolyVertex> vertArray,
						   IwTArray<IwPolyEdge> minimalPath)
		{
			minimalPath.ReSet();
			IwTArray <IwPolyEdge> partialPath = new IwTArray<IwPolyEdge>();
			// Consecutive pairs are joined: 4 vertices give 3 searches, appended in order. Fewer
			// than 2 vertices leave the path empty.
			for(int ii = 0; ii < vertArray.Size - 1; ii++)
			{	
				IwPolyVertex vertLeft = vertArray[ii];

				IwPolyVertex vertRight = vertArray[ii+1];
				// No forbidden edges and no effective distance limit.
				if (!FindMinimalPathBetweenVertices(vertLeft, vertRight, partialPath, null, 1.7976931348623158e+307))
				{
					IwAssert.Fails();
				}
				
				int retVal = minimalPath.Append(partialPath);
			}
		}
		/// <summary>
		/// Find the minimal path between two vertices.
		/// Each vertex reached adds its weight from the dictionary
		/// to the path cost; vertices not in the dictionary add 1.0.
		/// </summary>
		/// <param name="vertStart">Start vertex</param>
		/// <param name="vertGoal">Goal vertex</param>
		/// <param name="minimalPath">Path</param>
		public static bool FindMinimalPathBetweenVerticesWithVertexWeightDictionary(
			IwPolyVertex vertStart,
			IwPolyVertex vertGoal, Dictionary<IwPolyVertex, double> vertexWeightDic,
			IwTArray<IwPolyEdge> minimalPath)
		{
			minimalPath.ReSet();
			IwPolyBrep polyBrep = vertStart.FirstPolyEdge.PolyBrep;
			IwPolyBrep polyBrep2 = vertGoal.FirstPolyEdge.PolyBrep;
			IwAssert.IsTrue(polyBrep == polyBrep2);
			int mark = polyBrep.NewMark();

			IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

			Dictionary<IwPolyVertex, IwPolyVertex> closedSetVertices =
							new Dictionary<IwPolyVertex, IwPolyVertex>();

			Dictionary<IwPolyVertex, IwPathNode> openSetSearchVertices =
				new Dictionary<IwPolyVertex, IwPathNode>();

			IwTArray<IwPathNode> openSet = new IwTArray<IwPathNode>();

			IwPathNode pathNode = new IwPathNode();
			pathNode.G_score = 0;
			pathNode.H_score = vertStart.Point.DistanceBetween(vertGoal.Point);
			pathNode.F_score =  pathNode.H_score;
			pathNode.Vertex = vertStart;
			
			openSet.Add(pathNode);
			openSetSearchVertices.Add(vertStart, pathNode);

			while(openSet.Size > 0)
			{
			    IwPathNode x = FindAndRemoveNodeWithSmallestF(openSet);

				if(x.Vertex == vertGoal)
				{
					while(x.Parent != null)
					{
						minimalPath.Add(x.EdgeFromParent);
						x = x.Parent;
					}
					minimalPath.ReverseArray();
					return true;
				}
				
				closedSetVertices.Add(x.Vertex, x.Vertex);
				x.Vertex.GetStartingPolyEdges(edges);
				foreach(var entry in edges)
				{
					IwPolyVertex vertEnd = entry.EndVertex;
					if (!closedSetVertices.ContainsKey(vertEnd))
					{
						// A vertex missing from the dictionary adds 1.0, so even unweighted paths
						// pay 1.0 per step beyond their length. Example: two edges of length 2
						// through unlisted vertices cost 2 + 1 + 2 + 1 = 6.
						double weightOfVert = 1.0;
						if (vertexWeightDic.ContainsKey(vertEnd))
						{
							weightOfVert = vertexWeightDic[vertEnd];
						}
						double tentative_g_score = x.G_score + entry.Length() + weightOfVert;
						IwPathNode pathNodeEnd = null;
						bool addNode = false;
						if (!openSetSearchVertices.ContainsKey(vertEnd))
						{
							addNode = true;
						}
						else
						{
							pathNodeEnd = openSetSearchVertices[vertEnd];
							if (tentative_g_score < pathNodeEnd.G_score)
							{
								addNode = true;
							}
							else
							{
								addNode = false;
							}
						}
						if (addNode)
						{
							IwPathNode newNode = new IwPathNode();
							newNode.Vertex = vertEnd;
							newNode.EdgeFromParent = entry;
							newNode.G_score = tentative_g_score;
							// The estimate stays pure distance while G includes weights; weights
							// of zero or more keep it from overestimating.
							newNode.H_score = vertEnd.Point.DistanceBetween(vertGoal.Point);
							newNode.F_score = newNode.G_score + newNode.H_score;
							x.AddChild(newNode);
							if (pathNodeEnd != null)
							{
								// Move node in tree, maintaining F scores
								pathNodeEnd.UpdateNode(newNode);
							}
							else
							{
								openSet.Add(newNode);
								openSetSearchVertices.Add(vertEnd, newNode);
							}
						}
					}
				}
			}
			return false;
		}
	}
}
