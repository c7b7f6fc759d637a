/*
 * Builds and queries an octree over a 3D box, where each node owns one octant of its parent and
 * links back to its parent and the shared tree. AddElement pushes face bounding boxes down to a
 * fixed depth and stores each one in every overlapping node there. MarkFaceContainmentAtLevel then
 * tags nodes holding faces, and PropigateClassification floods a classification through
 * neighbouring nodes without passing through face-holding ones. FindAndMarkBoundaryNodes flags the
 * faces of nodes touching OutsideObject nodes or the tree's exterior, and MarkKeepBoundaryNodes
 * with the Analyze methods clears flags according to patterns found in descendants. Neighbours are
 * found by probing points just past a face, edge or corner, and the later passes read the
 * classifications and flags left on the nodes by the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.TopologyBasic;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Mapping;

namespace Teltazo.SolidsApplications
{
    using Teltazo.SolidsSharp.Polygon;
	/// <summary>
	/// Nodes are mutable and every field is public; a child stores itself into its parent's
	/// m_children from its own constructor, so constructing a child is enough to link it.
	/// </summary>
	public class IwOccTreeNode
	{            
        /// <summary>
        /// Copied from the parent when a child is constructed, then rewritten by the marking,
        /// flood-fill and analysis passes below.
        /// </summary>
        public IwOccTreeNodeClassification	m_classification;
		/// <summary>
		/// Path code in decimal: the root is 9 and each child appends its octant index as one more
		/// digit, e.g. root 9, octant 3 gives 93, whose octant 5 gives 935; in this file it is only
		/// read by ToString.
		/// </summary>
		public int							m_address;
        /// <summary>
        /// Depth from the root, which is 0; a child is always one deeper than its parent.
        /// </summary>
        public int							m_subdivisionLevel;
        /// <summary>
        /// Axis-aligned box of this node; Evaluate(u,v,w) is used throughout with 0 and 1 for the
        /// min and max faces and .5 for the middle.
        /// </summary>
        public IwExtent3d					m_bbox;
        public IwOccTree					m_tree;
        public IwOccTreeNode                m_parent;
        /// <summary>
        /// NoParent for the root, otherwise the octant this node occupies in its parent.
        /// </summary>
        public IwOccChildPosition			m_positionInParent;
		/// <summary>
		/// Null for a leaf; otherwise eight entries indexed 4·x + 2·y + z, where each bit is 1 for
		/// the max half on that axis, as the branches in FindNodeOfPointAtLevel show. The methods
		/// here that visit children read all eight without null checks.
		/// </summary>
		public IwOccTreeNode[]				m_children;		
		/// <summary>
		/// Non-null only on nodes at the insertion depth of AddElement whose box overlaps at least
		/// one face box; a face overlapping several such nodes appears in each of them.
		/// </summary>
		public IwTArray<IwOccTreeElement>	m_elements;		
		/// <summary>
		/// Null, or six flags that FindAndMarkBoundaryNodes sets at the int value of a side; a true
		/// flag marks a face of this node that touches an outside or missing neighbour.
		/// </summary>
		public bool[]						m_boundarySides;		
		public IwTArray<IwPolyFace>			m_facesOfChildren;

		/// <summary>
		/// Creates the root: address 9, level 0, no parent and no children; the classification
		/// keeps its default value.
		/// </summary>
		public IwOccTreeNode(IwOccTree tree, IwExtent3d bbox)
		{
			m_address = 9;
			m_tree = tree;
			m_subdivisionLevel = 0;
			m_bbox = bbox;
			m_positionInParent = IwOccChildPosition.NoParent;
		}

		/// <summary>
		/// Creates the child in octant childPositionInt of parent and stores it at that index of
		/// parent.m_children, allocating the array on the first child, so an existing child at that
		/// index is replaced. The box is built from the parent's centre and the parent's corner for
		/// the octant, giving exactly one eighth of the parent.
		/// </summary>
		public IwOccTreeNode(IwOccTreeNode parent, int childPositionInt)
		{
			// Appends the octant as one decimal digit, e.g. parent 93 with position 5 gives 935.
			m_address = parent.m_address * 10 + childPositionInt;
			var childPosition = (IwOccChildPosition)childPositionInt;
			m_subdivisionLevel = parent.m_subdivisionLevel + 1;
			m_parent = parent;
			m_tree = parent.m_tree;
			m_positionInParent =  childPosition;
			// Children inherit the parent's classification, so marks made before subdividing carry
			// down.
			m_classification = parent.m_classification;

			if(parent.m_children == null)
				parent.m_children = new IwOccTreeNode[8];

			parent.m_children[(int)childPosition] = this;
			// The box is reset and then grown to span the parent's centre plus the matching parent
			// corner chosen in the switch.
			m_bbox.Init();						
			m_bbox.AddPoint3d(parent.m_bbox.Evaluate(.5,.5,.5));

			switch (childPosition)
			{
				case IwOccChildPosition.MinXMinYMinZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0,0,0));
					break;
				case IwOccChildPosition.MinXMinYMaxZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0,0,1));
					break;
				case IwOccChildPosition.MinXMaxYMinZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0,1,0));
					break;
				case IwOccChildPosition.MinXMaxYMaxZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0,1,1));
					break;
				case IwOccChildPosition.MaxXMinYMinZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1,0,0));
					break;
				case IwOccChildPosition.MaxXMinYMaxZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1,0,1));
					break;
				case IwOccChildPosition.MaxXMaxYMinZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1,1,0));
					break;
				case IwOccChildPosition.MaxXMaxYMaxZ:
					m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1,1,1));
					break;
			}
		}		

        /// <summary>
        /// Walks down from this node toward the node at depth level containing pnt, choosing one
        /// child per step by comparing against the box centre. Returns null if pnt is outside this
        /// box (tolerance 1e-12) or this node is already deeper than level. If the branch ends
        /// above level it returns that leaf, so the result may be shallower than asked for.
        /// </summary>
        public IwOccTreeNode FindNodeOfPointAtLevel(IwVector3d pnt, int level)
        {
            IwOccTreeNode node = this;
            if (!node.m_bbox.ContainsPoint3d(pnt, 1e-12))
                return null;

            while (node != null)
            {
                // Only the starting node can be deeper than level, because each step goes down one
                // level and returns on reaching it.
                if (node.m_subdivisionLevel > level)
                    break;
                else if (node.m_subdivisionLevel == level)
                    return node;
                else
                {
                    if (node.m_children != null)
                    {
                        IwVector3d center = node.m_bbox.Evaluate(.5, .5, .5);
                        // Coordinates equal to the centre go to the max half, so a point on a
                        // shared face lands in exactly one child; e.g. centre (0,0,0) and point
                        // (1,-1,0) gives x max, y min, z max, index 5.
                        if (pnt.x >= center.x)
                            if (pnt.y >= center.y)
                                if (pnt.z >= center.z)
                                    node = node.m_children[7];	//max x, max y, max z	
                                else
                                    node = node.m_children[6];	//max x, max y, min z	
                            else
                                if (pnt.z >= center.z)
                                    node = node.m_children[5];	//max x, min y, max z	
                                else
                                    node = node.m_children[4];	//max x, min y, min z	
                        else
                            if (pnt.y >= center.y)
                                if (pnt.z >= center.z)
                                    node = node.m_children[3];	//min x, max y, max z	
                                else
                                    node = node.m_children[2];	//min x, max y, min z	
                            else
                                if (pnt.z >= center.z)
                                    node = node.m_children[1];	//min x, min y, max z	
                                else
                                    node = node.m_children[0];	//min x, min y, min z	
                    }
                    else
                        return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a point just outside the given corner of this box, using parameters -1e-6 or
        /// 1+1e-6 on each axis, so it lies in the region diagonally across that corner; an
        /// unmatched value returns the zero vector.
        /// </summary>
        public IwVector3d GetPointOffCornerOfVertex(IwOccTreeVertexType vertex)
		{
			const double eps = 1.0e-6;
			IwVector3d pnt = IwVector3d.Zero;
			switch (vertex)
			{                
				case IwOccTreeVertexType.MinXMinYMinZ:
					pnt = m_bbox.Evaluate(-eps, -eps, -eps);
					break;                
				case IwOccTreeVertexType.MinXMinYMaxZ:
					pnt = m_bbox.Evaluate(-eps, -eps, 1.0 + eps);
					break;
				case IwOccTreeVertexType.MinXMaxYMinZ:
					pnt = m_bbox.Evaluate(-eps, 1.0 + eps, -eps);
					break;
				case IwOccTreeVertexType.MinXMaxYMaxZ:
					pnt = m_bbox.Evaluate(-eps, 1.0 + eps, 1.0 + eps);
					break;
				case IwOccTreeVertexType.MaxXMinYMinZ:
					pnt = m_bbox.Evaluate(1.0 + eps, -eps, -eps);
					break;
				case IwOccTreeVertexType.MaxXMinYMaxZ:
					pnt = m_bbox.Evaluate(1.0 + eps,-eps,1.0 + eps);
					break;
				case IwOccTreeVertexType.MaxXMaxYMinZ:
					pnt = m_bbox.Evaluate(1.0 + eps,1.0 + eps,-eps);
					break;
				case IwOccTreeVertexType.MaxXMaxYMaxZ:
					pnt = m_bbox.Evaluate(1.0 + eps,1.0 + eps,1.0 + eps);
					break;
                default:
                    break;
			}
			return pnt;
		}

		/// <summary>
		/// Like GetPointOffCornerOfVertex but for an edge: the point sits at the middle of the
		/// edge's free axis (.5) and 1e-4 past the box on the two named axes, e.g. MinXMinY gives
		/// parameters (-1e-4, -1e-4, .5).
		/// </summary>
		public IwVector3d GetPointOffCornerOfEdge(IwOccTreeEdgeType edge)
		{
            const double eps = 1.0e-6 * 100.0;
            IwVector3d pnt = IwVector3d.Zero;
			switch (edge)
			{
				case IwOccTreeEdgeType.MinXMinY:
					pnt = m_bbox.Evaluate(-eps, -eps, .5);
					break;
				case IwOccTreeEdgeType.MinXMaxY:
					pnt = m_bbox.Evaluate(-eps, 1.0 + eps, .5);
					break;
				case IwOccTreeEdgeType.MinXMinZ:
					pnt = m_bbox.Evaluate(-eps, .5, -eps);
					break;
				case IwOccTreeEdgeType.MinXMaxZ:
					pnt = m_bbox.Evaluate(-eps, .5, 1.0 + eps);
					break;
				case IwOccTreeEdgeType.MaxXMinY:
					pnt = m_bbox.Evaluate(1.0 + eps, -eps, .5);
					break;
				case IwOccTreeEdgeType.MaxXMaxY:
					pnt = m_bbox.Evaluate(1.0 + eps, 1.0 + eps, .5);
					break;
				case IwOccTreeEdgeType.MaxXMinZ:
					pnt = m_bbox.Evaluate(1.0 + eps, .5, -eps);
					break;
				case IwOccTreeEdgeType.MaxXMaxZ:
					pnt = m_bbox.Evaluate(1.0 + eps, .5, 1.0 + eps);
					break;
				case IwOccTreeEdgeType.MinYMinZ:
					pnt = m_bbox.Evaluate(.5, -eps, -eps);
					break;
				case IwOccTreeEdgeType.MaxYMinZ:
					pnt = m_bbox.Evaluate(.5, 1.0 + eps, -eps);
					break;
				case IwOccTreeEdgeType.MinYMaxZ:
					pnt = m_bbox.Evaluate(.5, -eps, 1.0 + eps);
					break;
				case IwOccTreeEdgeType.MaxYMaxZ:
					pnt = m_bbox.Evaluate(.5, 1.0 + eps, 1.0 + eps);
					break;
                default:
                    break;
			}
			return pnt;
		}

		/// <summary>
		/// Takes the leaf containing the point just across the given edge and climbs its parents
		/// until its depth is at most level; a leaf already at or above level is returned
		/// unchanged.
		/// </summary>
		public IwOccTreeNode GetAdjacentNodeOfEdge(IwOccTreeEdgeType edge, int level)
		{
			IwOccTreeNode adjacent = m_tree.FindLeafOccOfPoint(GetPointOffCornerOfEdge(edge));

			//Always find the node that is at the given level.
			while (adjacent.m_subdivisionLevel > level)			
				adjacent = adjacent.m_parent;
			
			return adjacent;
		}

		/// <summary>
		/// Returns the leaf holding the point just across the given corner, at whatever depth that
		/// leaf has.
		/// </summary>
		public IwOccTreeNode GetAdjacentNodeOfVertex(IwOccTreeVertexType vertex)
		{			
			return m_tree.FindLeafOccOfPoint(GetPointOffCornerOfVertex(vertex));			
		}
        
        /// <summary>
        /// Fills childrenOnSide with the four children touching the given face of this box, chosen
        /// by the axis bit of the child index: MaxX 4–7, MaxY 2,3,6,7, MaxZ 1,3,5,7, MinX 0–3, MinY
        /// 0,1,4,5, MinZ 0,2,4,6. The list is emptied first and stays empty for a leaf or an
        /// unmatched side.
        /// </summary>
        public void GetChildrenOnSide(IwOccSideType side, IwTArray<IwOccTreeNode> childrenOnSide)
        {
            childrenOnSide.ReSet();
            if (m_children == null)
                return;

            const int MaxXMinYMinZ = 4;
            const int MaxXMinYMaxZ = 5;
            const int MaxXMaxYMinZ = 6;
            const int MaxXMaxYMaxZ = 7;
            if (side == IwOccSideType.MaxXSide)
            {
                childrenOnSide.Add(m_children[MaxXMinYMinZ]);
                childrenOnSide.Add(m_children[MaxXMinYMaxZ]);
                childrenOnSide.Add(m_children[MaxXMaxYMinZ]);
                childrenOnSide.Add(m_children[MaxXMaxYMaxZ]);
            }

            const int MinXMaxYMinZ = 2;
            const int MinXMaxYMaxZ = 3;
            if (side == IwOccSideType.MaxYSide)
            {
                childrenOnSide.Add(m_children[MinXMaxYMinZ]);
                childrenOnSide.Add(m_children[MinXMaxYMaxZ]);
                childrenOnSide.Add(m_children[MaxXMaxYMinZ]);
                childrenOnSide.Add(m_children[MaxXMaxYMaxZ]);
            }

            const int MinXMinYMaxZ = 1;
            const int MaxXMinYMaxZ2 = 5;
            if (side == IwOccSideType.MaxZSide)
            {
                childrenOnSide.Add(m_children[MinXMinYMaxZ]);
                childrenOnSide.Add(m_children[MinXMaxYMaxZ]);
                childrenOnSide.Add(m_children[MaxXMinYMaxZ2]);
                childrenOnSide.Add(m_children[MaxXMaxYMaxZ]);
            }

            const int MinXMinYMinZ = 0;
            const int MinXMaxYMinZ2 = 2;
            if (side == IwOccSideType.MinXSide)
            {
                childrenOnSide.Add(m_children[MinXMinYMinZ]);
                childrenOnSide.Add(m_children[MinXMinYMaxZ]);
                childrenOnSide.Add(m_children[MinXMaxYMinZ2]);
                childrenOnSide.Add(m_children[MinXMaxYMaxZ]);
            }

            const int MinXMinYMinZ2 = 0;
            const int MaxXMinYMinZ2 = 4;
            if (side == IwOccSideType.MinYSide)
            {
                childrenOnSide.Add(m_children[MinXMinYMinZ2]);
                childrenOnSide.Add(m_children[MinXMinYMaxZ]);
                childrenOnSide.Add(m_children[MaxXMinYMinZ2]);
                childrenOnSide.Add(m_children[MaxXMinYMaxZ2]);
            }

            const int MinXMinYMinZ3 = 0;
            const int MinXMaxYMinZ3 = 2;
            const int MaxXMinYMinZ3 = 4;
            const int MaxXMaxYMinZ3 = 6;
            if (side == IwOccSideType.MinZSide)
            {
                childrenOnSide.Add(m_children[MinXMinYMinZ3]);
                childrenOnSide.Add(m_children[MinXMaxYMinZ3]);
                childrenOnSide.Add(m_children[MaxXMinYMinZ3]);
                childrenOnSide.Add(m_children[MaxXMaxYMinZ3]);
            }
        }

		/// <summary>
		/// Lists the box edges where two flagged faces meet, after emptying edges; m_boundarySides
		/// must be non-null, and the flag indices are the constants declared here. For example
		/// flags at MinX, MinY and MinZ yield MinXMinY, MinXMinZ and MinYMinZ; opposite faces never
		/// pair, so at most twelve edges result.
		/// </summary>
		public void GetEdgesFromBoundarySides(IwTArray<IwOccTreeEdgeType> edges)
		{
            const int MaxXSide = 3;
            const int MaxYSide = 1;
            const int MaxZSide = 5;
            const int MinXSide = 2;
            const int MinYSide = 0;
            const int MinZSide = 4;

            edges.ReSet();
			if (m_boundarySides[MinXSide])
			{ 
				if (m_boundarySides[MinYSide]) {edges.Add(IwOccTreeEdgeType.MinXMinY);}
				if (m_boundarySides[MaxYSide]) {edges.Add(IwOccTreeEdgeType.MinXMaxY);}
				if (m_boundarySides[MinZSide]) {edges.Add(IwOccTreeEdgeType.MinXMinZ);}
				if (m_boundarySides[MaxZSide]) {edges.Add(IwOccTreeEdgeType.MinXMaxZ);}
			}
			if (m_boundarySides[MaxXSide])
			{ 
				if (m_boundarySides[MinYSide]) {edges.Add(IwOccTreeEdgeType.MaxXMinY);}
				if (m_boundarySides[MaxYSide]) {edges.Add(IwOccTreeEdgeType.MaxXMaxY);}
				if (m_boundarySides[MinZSide]) {edges.Add(IwOccTreeEdgeType.MaxXMinZ);}
				if (m_boundarySides[MaxZSide]) {edges.Add(IwOccTreeEdgeType.MaxXMaxZ);}
			}
			if (m_boundarySides[MinZSide])
			{ 
				if (m_boundarySides[MinYSide]) {edges.Add(IwOccTreeEdgeType.MinYMinZ);}
				if (m_boundarySides[MaxYSide]) {edges.Add(IwOccTreeEdgeType.MaxYMinZ);}
			}
			if (m_boundarySides[MaxZSide])
			{ 
				if (m_boundarySides[MinYSide]) {edges.Add(IwOccTreeEdgeType.MinYMaxZ);}
				if (m_boundarySides[MaxYSide]) {edges.Add(IwOccTreeEdgeType.MaxYMaxZ);}
			}
		}

		/// <summary>
		/// Lists the corners where three flagged faces meet, one face from each axis, using the
		/// same index constants as GetEdgesFromBoundarySides; with all six flags set, all eight
		/// corners are listed.
		/// </summary>
		public void GetVerticesFromBoundarySides(IwTArray<IwOccTreeVertexType> vertices)
		{
            const int MaxXSide = 3;
            const int MaxYSide = 1;
            const int MaxZSide = 5;
            const int MinXSide = 2;
            const int MinYSide = 0;
            const int MinZSide = 4;

            vertices.ReSet();
			if (m_boundarySides[MinXSide])
			{ 
				if (m_boundarySides[MinYSide])
				{
					if (m_boundarySides[MinZSide]) {vertices.Add(IwOccTreeVertexType.MinXMinYMinZ);}
					if (m_boundarySides[MaxZSide]) {vertices.Add(IwOccTreeVertexType.MinXMinYMaxZ);}
				}
				if (m_boundarySides[MaxYSide])
				{
					if (m_boundarySides[MinZSide]) {vertices.Add(IwOccTreeVertexType.MinXMaxYMinZ);}
					if (m_boundarySides[MaxZSide]) {vertices.Add(IwOccTreeVertexType.MinXMaxYMaxZ);}
				}
			}
			if (m_boundarySides[MaxXSide])
			{ 
				if (m_boundarySides[MinYSide])
				{
					if (m_boundarySides[MinZSide]) {vertices.Add(IwOccTreeVertexType.MaxXMinYMinZ);}
					if (m_boundarySides[MaxZSide]) {vertices.Add(IwOccTreeVertexType.MaxXMinYMaxZ);}
				}
				if (m_boundarySides[MaxYSide])
				{
					if (m_boundarySides[MinZSide]) {vertices.Add(IwOccTreeVertexType.MaxXMaxYMinZ);}
					if (m_boundarySides[MaxZSide]) {vertices.Add(IwOccTreeVertexType.MaxXMaxYMaxZ);}
				}
			}
		}

		/// <summary>
		/// True when this node or any descendant has a non-null element list; the search returns at
		/// the first match.
		/// </summary>
		public bool ContainsFaces()
		{			
			if(m_elements != null)
				return true;
			else if (m_children != null)
				for (int i = 0; i < 8; i++)
					if(m_children[i].ContainsFaces())
						return true;
			return false;
		}

		/// <summary>
		/// Post-order pass: a leaf with elements becomes ContainsFaces, and an inner node becomes
		/// ContainsFaces when any child is ContainsFaces and its own depth is at least level, so
		/// nodes above level keep their classification. No node is set to any other value, so
		/// earlier marks persist.
		/// </summary>
		public void MarkFaceContainmentAtLevel(int level)
		{
			if (m_children != null)
			{
				for (int i = 0; i < 8; i++)
				{
					m_children[i].MarkFaceContainmentAtLevel(level);
					if(m_children[i].m_classification == IwOccTreeNodeClassification.ContainsFaces)
						if(m_subdivisionLevel >= level)
							m_classification = IwOccTreeNodeClassification.ContainsFaces;
				}
			}
			else
			{
				if(m_elements != null)				
					m_classification = IwOccTreeNodeClassification.ContainsFaces;			
			}
		}

		/// <summary>
		/// Flood fill from this node using an explicit stack; nodes that already have
		/// classification or are ContainsFaces are neither changed nor passed through. A leaf takes
		/// the classification and pushes its unvisited face neighbours. An inner node stays
		/// unchanged and pushes its four children on the side recorded with it, which is the face
		/// touching the node it was reached from. processedSet lets each node be pushed at most
		/// once, so the fill ends.
		/// </summary>
		public void PropigateClassification(IwOccTreeNodeClassification classification, IwOccSideType fromDirection)
		{
			IwTArray<IwOccTreeNode> temp = new IwTArray<IwOccTreeNode>();			
			IwTArray<IwOccSideType> sides = new IwTArray<IwOccSideType>();
            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            IwTArray<IwOccTreeNode> childrenOnSide = new IwTArray<IwOccTreeNode>();
            
            // temp and sides are parallel stacks: entry k of sides is the face through which entry
            // k of temp was entered, and the start node uses fromDirection.
            temp.Add(this);
			sides.Add(fromDirection);

            //We should only mark leaves.
            HashSet<IwOccTreeNode> processedSet = new HashSet<IwOccTreeNode>();
            // The start node is recorded as visited so that its neighbours cannot push it again.
            bool inserted = processedSet.Add(this);
    
			while (temp.Size > 0)
			{
				IwOccTreeNode node = temp.LastElement;
				temp.RemoveLast();
				IwOccSideType side = sides.LastElement;
				sides.RemoveLast();				
	
				if(node.m_classification != classification)
					if(node.m_classification != IwOccTreeNodeClassification.ContainsFaces)
					{
						if(node.m_children == null)
						{
							node.m_classification = classification;
							// adjacencies is reused because FindAdjacentNodes empties it first; a
							// neighbour may be an inner node, which the else branch then splits
							// down to its touching children.
							node.FindAdjacentNodes(adjacencies);
							foreach(IwOccTreeAdjacency adjacency in adjacencies)
								if (adjacency.m_adjacentNode != null)
									if (adjacency.m_adjacentNode.m_classification != IwOccTreeNodeClassification.ContainsFaces)
										if (!processedSet.Contains(adjacency.m_adjacentNode))
										{
											bool status = processedSet.Add(adjacency.m_adjacentNode);
											temp.Add(adjacency.m_adjacentNode);
											sides.Add(adjacency.m_sidePropigationFrom);
										}
						}
						else
						{
							// E.g. for a node reached with MaxXSide, children 4–7 are the ones
							// that touch the node it was reached from.
							node.GetChildrenOnSide(side, childrenOnSide);
							foreach (IwOccTreeNode childNode in childrenOnSide)
								if (node.m_classification != IwOccTreeNodeClassification.ContainsFaces)
									if (!processedSet.Contains(childNode))
									{
										bool status = processedSet.Add(childNode);
										temp.Add(childNode);
										sides.Add(side);
									}
						}
					}
			}
		}

		/// <summary>
		/// Finds the six face neighbours of this node at its own depth and appends one adjacency
		/// per face, always six, in the order MaxX, MaxY, MaxZ, MinX, MinY, MinZ, with a null node
		/// where none is found. Each probe is a face centre moved slightly outward, and the probe
		/// tagged MaxXSide sits on this node's min-x face, so each tag names the neighbour's face
		/// that touches this node.
		/// </summary>
		public void FindAdjacentNodes(IwTArray<IwOccTreeAdjacency> adjacencies)
		{
			adjacencies.ReSet();
			IwExtent3d ext = m_bbox;
			IwVector3d center = ext.Evaluate(.5, .5, .5);
			// The outward offset is maxDim·1e-10, taken from the centre vector's MaxDimension
			// rather than from the box size.
			double maxDim = center.MaxDimension;		
									
			//Xmax side
			IwVector3d xMaxNeighbor = ext.Evaluate(0, .5, .5) 
				- new IwVector3d(maxDim * 1e-12 * 100.0, 0.0, 0.0);
			//Ymax side
			IwVector3d yMaxNeighbor = ext.Evaluate(.5, 0, .5)
				- new IwVector3d(0.0, maxDim * 1e-12 * 100.0, 0.0);
			//Zmax side
			IwVector3d zMaxNeighbor = ext.Evaluate(.5, .5, 0)
				- new IwVector3d(0.0, 0.0, maxDim * 1e-12 * 100.0);

			//Xmin side
			IwVector3d xMinNeighbor = ext.Evaluate(1, .5, .5)
				+ new IwVector3d(maxDim * 1e-12 * 100.0, 0.0, 0.0);
			//Ymin side
			IwVector3d yMinNeighbor = ext.Evaluate(.5, 1, .5)
				+ new IwVector3d(0.0, maxDim * 1e-12 * 100.0, 0.0);
			//Zmin side
			IwVector3d zMinNeighbor = ext.Evaluate(.5, .5, 1)
				+ new IwVector3d(0.0, 0.0, maxDim * 1e-12 * 100.0);
			
			IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
			IwTArray<IwOccSideType> sideOfPoints = new IwTArray<IwOccSideType>();

			points.Add(xMaxNeighbor);
			sideOfPoints.Add(IwOccSideType.MaxXSide);

			points.Add(yMaxNeighbor);
			sideOfPoints.Add(IwOccSideType.MaxYSide);

			points.Add(zMaxNeighbor);
			sideOfPoints.Add(IwOccSideType.MaxZSide);

			points.Add(xMinNeighbor);
			sideOfPoints.Add(IwOccSideType.MinXSide);

			points.Add(yMinNeighbor);
			sideOfPoints.Add(IwOccSideType.MinYSide);

			points.Add(zMinNeighbor);
			sideOfPoints.Add(IwOccSideType.MinZSide);

			// Each probe is looked up at this node's depth; when the lookup returns null, the
			// adjacency is still added with a null node so that the list keeps six entries.
			for (int i = 0; i < points.Size; i++)
			{
				IwVector3d point = points[i];
				IwOccTreeNode adjacent = m_tree.FindNodeOfPointAtLevel(point, m_subdivisionLevel);
				if (adjacent != null)				
					adjacencies.Add(new IwOccTreeAdjacency(this, adjacent, sideOfPoints[i]));				
				else				
					adjacencies.Add(new IwOccTreeAdjacency(this, null, sideOfPoints[i]));				
			}
		}

        /// <summary>
        /// Appends every leaf under this node whose box contains pnt within 1e-12, visiting all
        /// children instead of one, so a point on shared faces yields several leaves. nodes is not
        /// emptied first.
        /// </summary>
        public void FindLeafNodesOfPoint(IwVector3d pnt, IwTArray<IwOccTreeNode> nodes)
        {
            if (!m_bbox.ContainsPoint3d(pnt, 1e-12))            
                return;

            if (m_children == null)
            {
                nodes.Add(this);
                return;
            }

            for (int i = 0; i < 8; i++)
            {
                m_children[i].FindLeafNodesOfPoint(pnt, nodes);
            }
        }

		/// <summary>
		/// Creates all eight children; each constructor stores itself into m_children, so calling
		/// this on an already subdivided node replaces its children and their subtrees.
		/// </summary>
		public void SubdivideNode()
		{			
			new IwOccTreeNode(this, (int)IwOccChildPosition.MinXMinYMinZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MinXMinYMaxZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MinXMaxYMinZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MinXMaxYMaxZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MaxXMinYMinZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MaxXMinYMaxZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MaxXMaxYMinZ);
			new IwOccTreeNode(this, (int)IwOccChildPosition.MaxXMaxYMaxZ);
		}

		/// <summary>
		/// Grows full subtrees under leaves down to depth subdivisionLevel, e.g. a leaf at level 1
		/// with target 3 ends with 64 leaves at level 3. A node that already has children is left
		/// as it is, and the only stop test is equality, so the target must not be shallower than
		/// this node.
		/// </summary>
		public void SubdivideToLevel(int subdivisionLevel)
		{
			if (m_subdivisionLevel == subdivisionLevel)
				return;

			if (m_children == null)
            {
                SubdivideNode();
                for (int i = 0; i < 8; i++)
                    m_children[i].SubdivideToLevel(subdivisionLevel);
            }
        }

        /// <summary>
        /// Pushes a face box down to depth subdivisionLevelToInsert, splitting leaves on the way,
        /// and stores it in every node at that depth whose box is not disjoint from it. A split
        /// creates all eight children but only overlapping ones are entered, so the others stay
        /// empty leaves. The target depth must be at least this node's depth.
        /// </summary>
        public void AddElement(int faceIndex, IwExtent3d faceBox, int subdivisionLevelToInsert)
        {
            if (faceBox.AreDisjoint(m_bbox))
                return;

            if (m_subdivisionLevel == subdivisionLevelToInsert)
            {
                //This element regardless of size will be inserted at the leaf level.
                IwOccTreeElement element = new IwOccTreeElement(faceIndex, faceBox);
                if (m_elements == null)
                    m_elements = new IwTArray<IwOccTreeElement>();
                m_elements.Add(element);
                return;
            }
            else
            {
                //Continue sub-dividing.
                //The element may be inserted in multiple leafs.
                if (m_children == null)
                    SubdivideNode();

                for (int i = 0; i < 8; i++)
                    m_children[i].AddElement(faceIndex, faceBox, subdivisionLevelToInsert);
            }
        }

        /// <summary>
        /// Formats depth, address, classification, position in parent and box, separated by single
        /// spaces.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            StringBuilder result = sb.AppendFormat("{0} {1} {2} {3} {4}",
            m_subdivisionLevel,
            m_address,
            m_classification,
            m_positionInParent,
            m_bbox);

            return sb.ToString();
        }

        /// <summary>
        /// Debug drawing in a new colour on every call, with each box shrunk by ExpandRelative(-.1)
        /// before drawing. Non-recursive mode draws this node; recursive mode draws only leaves
        /// holding elements. A ContainsFaces node is drawn and its children are not visited.
        /// </summary>
        public void Draw(bool recursive = false)
        {
            Gfx.ChangeCurrentColor();

            if(!recursive || (m_children == null && m_elements != null))
            { 
                IwExtent3d tmp = m_bbox;
                tmp.ExpandRelative(-.1);
                tmp.Draw();
            }

            if (m_classification == IwOccTreeNodeClassification.ContainsFaces)
            { 
                IwExtent3d tmp = m_bbox;
                tmp.ExpandRelative(-.1);
                tmp.Draw();
                return;
            }
            
            if (recursive && m_children != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    m_children[i].Draw(recursive);
                }
            }
        }

        /// <summary>
        /// Maps each side to the one across the box on the same axis; an unmatched value gives
        /// MaxXSide.
        /// </summary>
        public IwOccSideType OppositeSide(IwOccSideType side)
        {
            switch (side)
            {
                case IwOccSideType.MaxXSide:
                    return IwOccSideType.MinXSide;
                case IwOccSideType.MaxYSide:
                    return IwOccSideType.MinYSide;
                case IwOccSideType.MaxZSide:
                    return IwOccSideType.MinZSide;
                case IwOccSideType.MinXSide:
                    return IwOccSideType.MaxXSide;
                case IwOccSideType.MinYSide:
                    return IwOccSideType.MaxYSide;
                case IwOccSideType.MinZSide:
                    return IwOccSideType.MaxZSide;
                default:
                    return IwOccSideType.MaxXSide;
            }
        }

        /// <summary>
        /// Counts, per side, the boundary flags of the nodes testLevel levels below this one and
        /// sums the counts on the sides opposite side1, side2 and side3. When that sum is zero,
        /// every descendant down to testLevel loses its flags and is set to None; otherwise this
        /// node's own flags are cleared. It also draws this box and the boundaries of the counted
        /// nodes.
        /// </summary>
        public void AnalyzeThreeSidedBoundaryNode(IwOccSideType side1, IwOccSideType side2, IwOccSideType side3, int testLevel)
        {
            bool testCornerCase = false;
            // When two of the sides face each other, only the count opposite the remaining side is
            // tested, e.g. MinX, MaxX and MinY test only the MaxY count.
            if (side1 == OppositeSide(side2) || side2 == OppositeSide(side3) || side1 == OppositeSide(side3))            
                testCornerCase = true;            

            IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>();
            children.Add(this);

            int numNodes = 1;
            // Each round replaces the list with all children of its subdivided entries and drops
            // leaves, so only nodes exactly testLevel deeper remain; if this node is a leaf the
            // list ends empty and every count is zero.
            for (int i = 0; i < testLevel; i++)
            {
                numNodes *= 4;
                IwTArray<IwOccTreeNode> tmp = new IwTArray<IwOccTreeNode>();
                foreach (IwOccTreeNode node in children)                
                    if (node.m_children != null)                        
                        for (int j = 0; j < 8; j++)                            
                            tmp.Add(node.m_children[j]);

                children.ReSet();
                int adj = children.Append(tmp);
            }
            int[] sides = new int[6];

            m_bbox.Draw();
            foreach (var child in children)
                if (null != child.m_boundarySides)
                {
                    child.DrawBoundary();
                    for (int i = 0; i < 6; i++)
                        if (child.m_boundarySides[i])
                            sides[i]++;
                }

            int total = 0;
            for (int i = 0; i < 6; i++)            
                total += sides[i];
            
            var oppSide1 = OppositeSide(side1);
            var oppSide2 = OppositeSide(side2);
            var oppSide3 = OppositeSide(side3);

            int sideTestTotal = sides[(int)oppSide1] + sides[(int)oppSide2] + sides[(int)oppSide3];
            if (testCornerCase)
            {
                if (side1 == OppositeSide(side2) )
                    sideTestTotal = sides[(int)oppSide3];
                else if (side2 == OppositeSide(side3))
                    sideTestTotal = sides[(int)oppSide1];
                else if (side1 == OppositeSide(side3))
                    sideTestTotal = sides[(int)oppSide2];
            }

            // The clearing covers every intermediate level, not only the bottom one, while this
            // node keeps its own flags.
            if (sideTestTotal == 0)
            {
                children.ReSet();
                children.Add(this);
                for (int i = 0; i < testLevel; i++)
                {
                    IwTArray<IwOccTreeNode> tmp = new IwTArray<IwOccTreeNode>();
                    foreach (IwOccTreeNode node in children)
                    {
                        if (node.m_children != null)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                node.m_children[j].m_boundarySides = null;
                                node.m_children[j].m_classification = IwOccTreeNodeClassification.None;
                                tmp.Add(node.m_children[j]);
                            }                            
                        }
                    }
                    children.ReSet();
                    int adj = children.Append(tmp);
                }
            }
            else
                m_boundarySides = null;
        }

        /// <summary>
        /// Two-sided variant: opposite sides clear this node's flags at once. Otherwise the flags
        /// of the nodes testLevel below are counted; if none lie on the sides opposite side1 or
        /// side2 and more than 14 flags are set in total, all descendants down to testLevel lose
        /// their flags and are set to None, else this node's flags are cleared.
        /// </summary>
        public void AnalyzeTwoSidedBoundaryNode(IwOccSideType side1, IwOccSideType side2, int testLevel)
        {
            if (side1 == OppositeSide(side2))
                m_boundarySides = null;
            else
            {
                IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>();
                children.Add(this);

                int numNodes = 1;
                for (int i = 0; i < testLevel; i++)
                {
                    numNodes *= 4;
                    IwTArray<IwOccTreeNode> tmp = new IwTArray<IwOccTreeNode>();
                    foreach (IwOccTreeNode node in children)
                    {
                        if (node.m_children != null)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                tmp.Add(node.m_children[j]);
                            }
                        }
                    }
                    children.ReSet();
                    int adj = children.Append(tmp);
                }

                int[] sides = new int[6];

                foreach (var child in children)
                {
                    if (child.m_boundarySides != null)
                    {
                        for (int i = 0; i < 6; i++)
                            if (child.m_boundarySides[i])
                                sides[i]++;
                    }
                }

                int total = 0;
                for (int i = 0; i < 6; i++)
                    total += sides[i];

                var oppSide1 = OppositeSide(side1);
                var oppSide2 = OppositeSide(side2);                

                // total counts flags, not nodes: with testLevel 2 there are at most 64 nodes and
                // 384 flags, and at least 15 flags are needed to pass.
                if ((sides[(int)oppSide1] + sides[(int)oppSide2]) == 0 && total > 14)
                {
                    children.ReSet();
                    children.Add(this);
                    for (int i = 0; i < testLevel; i++)
                    {
                        IwTArray<IwOccTreeNode> tmp = new IwTArray<IwOccTreeNode>();
                        foreach (IwOccTreeNode node in children)
                        {
                            if (node.m_children != null)
                            {
                                for (int j = 0; j < 8; j++)
                                {
                                    node.m_children[j].m_boundarySides = null;
                                    node.m_children[j].m_classification = IwOccTreeNodeClassification.None;
                                    tmp.Add(node.m_children[j]);
                                }
                            }
                        }
                        children.ReSet();
                        int adj = children.Append(tmp);
                    }
                }
                else
                    m_boundarySides = null;
            }
        }

        /// <summary>
        /// One-sided variant: collects the nodes testLevel below both this node and the neighbour
        /// tagged side, which, by FindAdjacentNodes' tagging, lies across this node's face opposite
        /// side. When the pattern below matches it clears flags and classification in both subtrees
        /// down to testLevel and returns true; otherwise it clears this node's flags and returns
        /// false.
        /// </summary>
        public bool AnalyzeOneSideBoundaryNode(IwOccSideType side, int testLevel)
        {
            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            FindAdjacentNodes(adjacencies);

            IwOccTreeNode adjPropigationNode = null;
            foreach (var adjacency in adjacencies)
                if (adjacency.m_sidePropigationFrom == side)
                {
                    adjPropigationNode = adjacency.m_adjacentNode;
                    break;
                }

            IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>();
            children.Add(this);

            if (adjPropigationNode != null)
                children.Add(adjPropigationNode);

            // numNodes ends as 4^testLevel, the number of depth-testLevel cells along one face of
            // a node, e.g. 16 for testLevel 2.
            int numNodes = 1;
            for (int i = 0; i < testLevel; i++)
            {
                numNodes *= 4;
                IwTArray<IwOccTreeNode> tmp = new IwTArray<IwOccTreeNode>();
                foreach (IwOccTreeNode node in children)
                {
                    if (node.m_children != null)
                    {
                        for (int j = 0; j < 8; j++)
                        {
                            tmp.Add(node.m_children[j]);
                        }
                    }
                }
                children.ReSet();
                int adj = children.Append(tmp);
            }
            int[] sides = new int[6];

            foreach (var child in children)
            {
                if (child.m_boundarySides != null)
                {
                    for (int i = 0; i < 6; i++)
                        if (child.m_boundarySides[i])
                            sides[i]++;
                }
            }

            int total = 0;
            for (int i = 0; i < 6; i++)
                total += sides[i];

            var oppSide = OppositeSide(side);

            // Matches when no collected node is flagged on the opposite side, exactly numNodes are
            // flagged on side, and the remaining flags number fewer than numNodes; e.g. with
            // testLevel 2, sixteen flags on side and at most fifteen elsewhere.
            if ((sides[(int)oppSide]) == 0 &&  sides[(int)side] == numNodes && total - numNodes < numNodes)
            {
                children.ReSet();
                children.Add(this);
                if (adjPropigationNode != null)
                    children.Add(adjPropigationNode);

                for (int i = 0; i < testLevel; i++)
                {
                    IwTArray<IwOccTreeNode> tmp = new IwTArray<IwOccTreeNode>();
                    foreach (IwOccTreeNode node in children)
                    {
                        if (node.m_children != null)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                node.m_children[j].m_boundarySides = null;
                                node.m_children[j].m_classification = IwOccTreeNodeClassification.None;
                                tmp.Add(node.m_children[j]);
                            }
                        }
                    }
                    children.ReSet();
                    int adj = children.Append(tmp);
                }
                return true;
            }
            else
            {
                m_boundarySides = null;
                return false;
            }
        }

        /// <summary>
        /// Recurses down to depth level and analyses each flagged node there: one flagged face goes
        /// to AnalyzeOneSideBoundaryNode and two go to AnalyzeTwoSidedBoundaryNode, both with
        /// testLevel 2, while nodes with three or more flags are left unchanged. Nodes deeper than
        /// level are not visited.
        /// </summary>
        public void MarkKeepBoundaryNodes(int level, int fireLevel)
        {
            if (level != m_subdivisionLevel)
            {
                if(m_children != null)
                    for (int i = 0; i < 8; i++)
                        m_children[i].MarkKeepBoundaryNodes(level,fireLevel);
                return;
            }

            if (null == m_boundarySides)
                return;

            // trueSides holds the indices of the flagged faces, which are cast back to
            // IwOccSideType for the analysis calls.
            IwTArray<int> trueSides = new IwTArray<int>();
            for (int i = 0; i < 6; i++)
                if (m_boundarySides[i])
                    trueSides.Add(i);

            if (trueSides.Size == 0)
                return;

            if (trueSides.Size == 1)
            { 
                bool marked = AnalyzeOneSideBoundaryNode((IwOccSideType)trueSides[0], 2);
            }
            if (trueSides.Size == 2)
            {
                AnalyzeTwoSidedBoundaryNode((IwOccSideType)trueSides[0],(IwOccSideType)trueSides[1], 2);
            }
        }

        /// <summary>
        /// Fraction of this box's volume lying in OutsideObject leaves: a leaf gives 1 or 0, and an
        /// inner node averages its eight equal children, ignoring its own classification. E.g. one
        /// outside child plus one child with half of its children outside gives 1/8 + 0.5/8 =
        /// 0.1875.
        /// </summary>
        public double CalculatePercentOutside()
        {
            if (m_children == null)
            {
                if (m_classification == IwOccTreeNodeClassification.OutsideObject)
                    return 1.0;
                else
                    return 0.0;
            }

            double percentOutside = 0.0;
            for (int i = 0; i < 8; i++)
            {
                double percentOutsideChild = m_children[i].CalculatePercentOutside();
                percentOutside += (percentOutsideChild / 8.0);
            }

            return percentOutside;
        }

        /// <summary>
        /// Visits, using an explicit stack, every node at depth level plus every shallower leaf,
        /// and flags its faces that touch a missing or OutsideObject neighbour. Flagged nodes
        /// become Boundary and are appended to boundaryNodes, which is not emptied here; a former
        /// Boundary node without flags drops back to None, and OutsideObject nodes are left without
        /// flags.
        /// </summary>
        public void FindAndMarkBoundaryNodes(int level, IwTArray<IwOccTreeNode> boundaryNodes)
        {
            IwTArray<IwOccTreeNode> stack = new IwTArray<IwOccTreeNode>();
            stack.Add(this);

            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            while (stack.Size > 0)
            {
                IwOccTreeNode node = stack.LastElement;
                stack.RemoveLast();

                if (node.m_children != null)
                {
                    if (node.m_subdivisionLevel < level)
                    {
                        for (int i = 0; i < 8; i++)
                            stack.Add(node.m_children[i]);
                        continue;
                    }
                }

                // Flags are rebuilt from scratch on every visit, so stale flags from an earlier
                // pass do not survive.
                node.m_boundarySides = null;
                if (node.m_classification != IwOccTreeNodeClassification.OutsideObject)
                {
                    if (node.m_classification == IwOccTreeNodeClassification.Boundary)
                        node.m_classification = IwOccTreeNodeClassification.None;

                    node.FindAdjacentNodes(adjacencies);
                    foreach (var adjacency in adjacencies)
                    {
                        if (adjacency.m_adjacentNode == null || adjacency.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                        {
                            if (node.m_boundarySides == null)
                            {
                                node.m_boundarySides = new bool[6];
                                for (int i = 0; i < 6; i++)
                                    node.m_boundarySides[i] = false;
                            }

                            // The neighbour's tag names its own touching face, so the opposite
                            // side is this node's touching face; e.g. an outside neighbour tagged
                            // MaxXSide flags this node's MinX face.
                            node.m_boundarySides[(int)OppositeSide(adjacency.m_sidePropigationFrom)] = true;
                        }                            
                    }

                    if (node.m_boundarySides != null)
                    {
                        node.m_classification = IwOccTreeNodeClassification.Boundary;
                        boundaryNodes.Add(node);
                    }
                }
            }
        }        
        
        /// <summary>
        /// Debug draw filtered by type: 1 draws only nodes with exactly one flag, 2 only those with
        /// exactly two, 3 those with three or more, and other values any flagged node.
        /// m_boundarySides must be non-null. It draws the boundaries of the neighbours behind the
        /// flagged faces and of the children in the current colour, then this node's flagged faces.
        /// </summary>
        public void DrawBoundary(int type)
        {
            int numSidesMarked = 0;
            for (int i = 0; i < 6; i++)
                if (m_boundarySides[i])
                    numSidesMarked++;

            if(numSidesMarked == 0)
                return;

            if (type == 1 && numSidesMarked != 1)
                return;

            if (type == 2 && numSidesMarked != 2)
                return;

            if (type == 3 && numSidesMarked < 3)
                return;

            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            FindAdjacentNodes(adjacencies);

            IwTArray<IwOccTreeNode> adjacentMarkedSides = new IwTArray<IwOccTreeNode>();
            for (int i = 0; i < 6; i++)
            {                
                if(m_boundarySides[i])
                { 
                    // Flag i was set from the neighbour tagged OppositeSide(i), so that side's
                    // index is used to look up the neighbour behind it.
                    int opp = (int)OppositeSide((IwOccSideType)i);
                    if (adjacencies[opp].m_adjacentNode != null)
                        adjacentMarkedSides.Add(adjacencies[opp].m_adjacentNode);
                }
            }

            foreach (var node in adjacentMarkedSides)
            {
                // Setting nr keeps the nested DrawBoundary in the current colour instead of
                // switching colours, and it is reset after each call.
                nr = true;
                node.DrawBoundary();
                nr = false;
            }

            if (m_children != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    nr = true;
                    m_children[i].DrawBoundary();
                    nr = false;
                }
            }


            for (int i = 0; i < 6; i++)
            {
                if (m_boundarySides[i])
                    DrawSide((IwOccSideType)i);
            }
        }

        /// <summary>
        /// Debug draw: at each node of depth level that is not OutsideObject, every face touching a
        /// missing or OutsideObject neighbour draws this node in cyan and that neighbour in yellow,
        /// so a node with several such faces is drawn repeatedly. Children are visited whatever
        /// their depth or classification.
        /// </summary>
        public void DrawBoundaryOutsideFace(int level)
        {
            if (m_classification != IwOccTreeNodeClassification.OutsideObject)
            {
                if (m_subdivisionLevel == level)
                {
                    IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
                    FindAdjacentNodes(adjacencies);
                    foreach (var adjacency in adjacencies)
                    {
                        if (adjacency.m_adjacentNode == null || adjacency.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                        {
                            DebugDraw.cyan();
                            Draw();
                            DebugDraw.yellow();
                            if (adjacency.m_adjacentNode != null)
                                adjacency.m_adjacentNode.Draw();
                        }
                    }
                }
            }

            if (m_children != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    m_children[i].DrawBoundaryOutsideFace(level);
                }
            }
        }

        /// <summary>
        /// Shared by all nodes: while true, DrawBoundary() leaves the current colour unchanged, so
        /// nested calls draw in their caller's colour.
        /// </summary>
        static bool nr = false;
        /// <summary>
        /// Draws the flagged faces of this node, in a new colour unless nr is set; a node without
        /// flags passes the call on to its children, and a flagged node does not descend further.
        /// </summary>
        public void DrawBoundary()
        {
            bool turnedOffFlag = false;
            if (m_boundarySides != null)
            {
                if (nr == false)
                {
                    turnedOffFlag = true;
                    Gfx.ChangeCurrentColor();
                }
                for (int i = 0; i < 6; i++)
                {
                    if (m_boundarySides[i])
                        DrawSide((IwOccSideType)i);
                }
                if(turnedOffFlag)
                    nr = false;
            }
            else if (m_children != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    m_children[i].DrawBoundary();
                }
            }
        }

        /// <summary>
        /// Draws one face of this box as a polyline through its four corners, repeating the first
        /// corner to close the loop; an unmatched side passes an empty list.
        /// </summary>
        public void DrawSide(IwOccSideType side)
        {
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            switch (side)
            {
                case IwOccSideType.MaxXSide:
                    points.Add(m_bbox.Evaluate(1, 0, 0));
                    points.Add(m_bbox.Evaluate(1, 1, 0));
                    points.Add(m_bbox.Evaluate(1, 1, 1));
                    points.Add(m_bbox.Evaluate(1, 0, 1));
                    points.Add(m_bbox.Evaluate(1, 0, 0));
                    break;
                case IwOccSideType.MaxYSide:
                    points.Add(m_bbox.Evaluate(0, 1, 0));
                    points.Add(m_bbox.Evaluate(1, 1, 0));
                    points.Add(m_bbox.Evaluate(1, 1, 1));
                    points.Add(m_bbox.Evaluate(0, 1, 1));
                    points.Add(m_bbox.Evaluate(0, 1, 0));
                    break;
                case IwOccSideType.MaxZSide:
                    points.Add(m_bbox.Evaluate(0, 0, 1));
                    points.Add(m_bbox.Evaluate(1, 0, 1));
                    points.Add(m_bbox.Evaluate(1, 1, 1));
                    points.Add(m_bbox.Evaluate(0, 1, 1));
                    points.Add(m_bbox.Evaluate(0, 0, 1));
                    break;
                case IwOccSideType.MinXSide:
                    points.Add(m_bbox.Evaluate(0, 0, 0));
                    points.Add(m_bbox.Evaluate(0, 1, 0));
                    points.Add(m_bbox.Evaluate(0, 1, 1));
                    points.Add(m_bbox.Evaluate(0, 0, 1));
                    points.Add(m_bbox.Evaluate(0, 0, 0));
                    break;
                case IwOccSideType.MinYSide:
                    points.Add(m_bbox.Evaluate(0, 0, 0));
                    points.Add(m_bbox.Evaluate(1, 0, 0));
                    points.Add(m_bbox.Evaluate(1, 0, 1));
                    points.Add(m_bbox.Evaluate(0, 0, 1));
                    points.Add(m_bbox.Evaluate(0, 0, 0));
                    break;
                case IwOccSideType.MinZSide:
                    points.Add(m_bbox.Evaluate(0, 0, 0));
                    points.Add(m_bbox.Evaluate(1, 0, 0));
                    points.Add(m_bbox.Evaluate(1, 1, 0));
                    points.Add(m_bbox.Evaluate(0, 1, 0));
                    points.Add(m_bbox.Evaluate(0, 0, 0));
                    break;
            }

            Gfx.DrawPolyLine(points);
        }
    }
}
