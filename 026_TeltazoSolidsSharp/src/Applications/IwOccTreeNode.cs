/*
 * Stores one cell of an octree that splits a 3D extent so the space around a set of faces can be
 * classified. Cells are split on demand into eight half-size children, and face indices with their
 * boxes are pushed down to a chosen level. Cells are then labelled as holding faces, as outside,
 * or as lying on the boundary of the outside region. Point lookups go through the owning
 * IwOccTree, while neighbour queries build test points just past a cell's faces and look them up
 * at the cell's own level. The passes depend on each other's results in this order: subdivision
 * and insertion, face-containment marking, a classification flood fill, boundary marking, then
 * boundary analysis. Several routines draw cells through Gfx for inspection, and the boundary
 * drawing shares one static flag across all nodes.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;
using System.Text;

namespace Teltazo.SolidsSharp.Applications
{
    // Tree node which make up the Occ tree

    internal class IwOccTreeNode
    {
        // the address of a node is the number which, when reading
        // from most significant digit to least, tells how to find
        // that node in the tree. This is only used for debugging.
        // The number 9 is the root.  nodes at level 1 are numbered
        // 90 through 97.
        internal IwOccTreeNodeClassification m_classification;
        internal int m_address;
        /// <summary>
        /// Root is 0 and each child is one deeper, so a node at level n spans 1/2^n of the root
        /// extent along each axis; a level-3 node of an 80-unit root is 10 units wide.
        /// </summary>
        internal int m_subdivisionLevel;

        /// <summary>
        /// Axis-aligned extent of the node; a child's box is built in its constructor from its
        /// parent's midpoint and one parent corner, so siblings tile the parent and share faces.
        /// </summary>
        internal IwExtent3d m_bbox;

        internal IwOccTree m_tree; // pointer to parent tree
        internal IwOccTreeNode m_parent; // pointer to parent node
        internal IwOccChildPosition m_positionInParent;// NoParent if root, else position

        internal IwOccTreeNode[] m_children; // pointers down to children nodes
        // m_children is null unless this node has already been subdivided,
        // so the majority of nodes do not carry the burden of eight pointers.

        internal IwTArray<IwOccTreeElement> m_elements; // the other contained entity
        // m_elements doesn't exist unless some faces are entered into the node.
        // Array of indices of faces which overlap the node.

        internal bool[] m_boundarySides = null;

        internal IwTArray<IwPolyFace> m_facesOfChildren = null;

        // Constructor for the root node of the tree having a specific extent.
        internal IwOccTreeNode(IwOccTree tree, IwExtent3d bbox)
        {
            // Address 9 is the seed digit that each child constructor extends.
            m_address = 9;
            m_tree = tree;
            m_subdivisionLevel = 0;
            m_bbox = bbox;
            // The root keeps a null m_parent and the default m_classification.
            m_positionInParent = IwOccChildPosition.NoParent;
        }

        // Constructor for a non root node.
        internal IwOccTreeNode(IwOccTreeNode parent, int childPositionInt)
        {
            // Appends the child position as one decimal digit, so root 9, child 3, grandchild 5
            // gives 935; each level adds a digit, so the value fits in an int only down to level
            // 8.
            m_address = parent.m_address * 10 + childPositionInt;
            IwOccChildPosition childPosition = (IwOccChildPosition)childPositionInt;

            m_subdivisionLevel = parent.m_subdivisionLevel + 1;

            m_parent = parent;
            m_tree = parent.m_tree;
            m_positionInParent = childPosition;
            // Children start with the parent's classification, so a split node's label carries
            // down until a later pass changes it.
            m_classification = parent.m_classification;

            // The child array is created by the first child constructed, and every child then
            // registers itself in its own slot, which is how SubdivideNode links children without
            // storing the constructed objects.
            if (parent.m_children == null)
            {            // don't create the array of 8 children until it's needed
                parent.m_children = new IwOccTreeNode[8];
            }
            parent.m_children[(int)childPosition] = this;

            //  We know the 3D mid-point of the node's extent is the middle child of its parent.

            m_bbox.Init();
            // The box starts as the parent's midpoint and grows to one parent corner below, so the
            // child covers exactly the octant between them; for a parent from (0,0,0) to (8,8,8),
            // MaxXMinYMaxZ spans x 4..8, y 0..4, z 4..8.
            m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0.5, 0.5, 0.5));

            //  The outer extent of a node closely follows that of its parent node,
            //  but stops at the middle in each orthogonal axis direction.

            switch (childPosition)
            {
                // An unlisted position adds no corner, leaving the box as the single midpoint.
                default: break;
                case IwOccChildPosition.MinXMinYMinZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0.0, 0.0, 0.0));
                    break;
                case IwOccChildPosition.MinXMinYMaxZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0.0, 0.0, 1.0));
                    break;
                case IwOccChildPosition.MinXMaxYMinZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0.0, 1.0, 0.0));
                    break;
                case IwOccChildPosition.MinXMaxYMaxZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(0.0, 1.0, 1.0));
                    break;
                case IwOccChildPosition.MaxXMinYMinZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1.0, 0.0, 0.0));
                    break;
                case IwOccChildPosition.MaxXMinYMaxZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1.0, 0.0, 1.0));
                    break;
                case IwOccChildPosition.MaxXMaxYMinZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1.0, 1.0, 0.0));
                    break;
                case IwOccChildPosition.MaxXMaxYMaxZ:
                    m_bbox.AddPoint3d(parent.m_bbox.Evaluate(1.0, 1.0, 1.0));
                    break;
            }
        }

        // the simple task of finding a leaf node containing a point.
        internal IwOccTreeNode FindNodeOfPointAtLevel(IwVector3d pnt, int level)
        {
            // Walks down one branch without recursion and returns the node at exactly the
            // requested level, or the leaf reached first if the branch stops shallower; a point
            // outside this node's box gives null. The walk only moves while the current level is
            // at or below the requested one, so the requested level must be no smaller than this
            // node's own.
            IwOccTreeNode node = this;

            if (!m_bbox.ContainsPoint3d(pnt, 0.0))
                return null;

            while (node != null)
            {
                if (node.m_subdivisionLevel <= level)
                {
                    if (node.m_subdivisionLevel == level)
                        return node;

                    if (node.m_children != null)
                    {
                        // Picks the child octant by comparing with the midpoint: index bit 4 means
                        // max X, bit 2 max Y, bit 1 max Z, which must match the corner each child
                        // position takes in the constructor. Ties go to the max side, so a point
                        // on a shared face lands in the upper child; with mid (4,4,4), the point
                        // (5,2,4) goes to children[5].
                        IwVector3d mid = node.m_bbox.Evaluate(0.5, 0.5, 0.5);
                        if (pnt.x >= mid.x)
                        {
                            if (pnt.y >= mid.y)
                            {
                                if (pnt.z >= mid.z) node = node.m_children[7];
                                else node = node.m_children[6];
                            }
                            else
                            {
                                if (pnt.z >= mid.z) node = node.m_children[5];
                                else node = node.m_children[4];
                            }
                        }
                        else
                        {
                            if (pnt.y >= mid.y)
                            {
                                if (pnt.z >= mid.z) node = node.m_children[3];
                                else node = node.m_children[2];
                            }
                            else
                            {
                                if (pnt.z >= mid.z) node = node.m_children[1];
                                else node = node.m_children[0];
                            }
                        }
                    }
                    else return node;
                }
            }
            return null;
        }

        // This node has a corner of the bounding box.
        // Get a point that is "off" the corner. In other words
        // a point that is just outside the the node, but
        // in an axis direction off the corner.
        internal IwVector3d GetPointOffCornerOfVertex(IwOccTreeVertexType vertex)
        {
            // Evaluate takes parameters where 0 and 1 are the box bounds, so the offset is a
            // fraction of the box size; on a box from 0 to 10 the MinXMinYMinZ point is about
            // (-0.00001, -0.00001, -0.00001), outside on all three axes at once. An unrecognised
            // vertex returns the zero vector.
            double off = 0.000001;
            IwVector3d point = IwVector3d.Zero;
            switch (vertex)
            {
                case IwOccTreeVertexType.MinXMinYMinZ:
                    point = m_bbox.Evaluate(-off, -off, -off); break;
                case IwOccTreeVertexType.MinXMinYMaxZ:
                    point = m_bbox.Evaluate(-off, -off, 1.0 + off); break;
                case IwOccTreeVertexType.MinXMaxYMinZ:
                    point = m_bbox.Evaluate(-off, 1.0 + off, -off); break;
                case IwOccTreeVertexType.MinXMaxYMaxZ:
                    point = m_bbox.Evaluate(-off, 1.0 + off, 1.0 + off); break;
                case IwOccTreeVertexType.MaxXMinYMinZ:
                    point = m_bbox.Evaluate(1.0 + off, -off, -off); break;
                case IwOccTreeVertexType.MaxXMinYMaxZ:
                    point = m_bbox.Evaluate(1.0 + off, -off, 1.0 + off); break;
                case IwOccTreeVertexType.MaxXMaxYMinZ:
                    point = m_bbox.Evaluate(1.0 + off, 1.0 + off, -off); break;
                case IwOccTreeVertexType.MaxXMaxYMaxZ:
                    point = m_bbox.Evaluate(1.0 + off, 1.0 + off, 1.0 + off); break;
                default: break;
            }
            return point;
        }

        // This node has an edge of the bounding box.
        // Get a point that is "off" the edge. In other words
        // a point that is just outside the the node, but
        // in an axis direction off the edge.
        internal IwVector3d GetPointOffCornerOfEdge(IwOccTreeEdgeType edge)
        {
            // Same scheme as the vertex version with a larger offset near 1e-4 of the box size:
            // the two named axes are pushed just past their faces and the third stays at 0.5, so
            // the point sits beside the middle of the edge. On a 0..10 box MinXMinY gives about
            // (-0.001, -0.001, 5). An unrecognised edge returns the zero vector.
            double off = 9.999999999999999e-05;
            IwVector3d point = IwVector3d.Zero;
            switch (edge)
            {
                case IwOccTreeEdgeType.MinXMinY:
                    point = m_bbox.Evaluate(-off, -off, 0.5); break;
                case IwOccTreeEdgeType.MinXMaxY:
                    point = m_bbox.Evaluate(-off, 1.0 + off, 0.5); break;
                case IwOccTreeEdgeType.MinXMinZ:
                    point = m_bbox.Evaluate(-off, 0.5, -off); break;
                case IwOccTreeEdgeType.MinXMaxZ:
                    point = m_bbox.Evaluate(-off, 0.5, 1.0 + off); break;
                case IwOccTreeEdgeType.MaxXMinY:
                    point = m_bbox.Evaluate(1.0 + off, -off, 0.5); break;
                case IwOccTreeEdgeType.MaxXMaxY:
                    point = m_bbox.Evaluate(1.0 + off, 1.0 + off, 0.5); break;
                case IwOccTreeEdgeType.MaxXMinZ:
                    point = m_bbox.Evaluate(1.0 + off, 0.5, -off); break;
                case IwOccTreeEdgeType.MaxXMaxZ:
                    point = m_bbox.Evaluate(1.0 + off, 0.5, 1.0 + off); break;
                case IwOccTreeEdgeType.MinYMinZ:
                    point = m_bbox.Evaluate(0.5, -off, -off); break;
                case IwOccTreeEdgeType.MaxYMinZ:
                    point = m_bbox.Evaluate(0.5, 1.0 + off, -off); break;
                case IwOccTreeEdgeType.MinYMaxZ:
                    point = m_bbox.Evaluate(0.5, -off, 1.0 + off); break;
                case IwOccTreeEdgeType.MaxYMaxZ:
                    point = m_bbox.Evaluate(0.5, 1.0 + off, 1.0 + off); break;
                default: break;
            }
            return point;
        }

        /// <summary>
        /// This node has an edge that in on the bounding box of the whole tree.
        /// find the adjacent node to the edge at the given level.
        /// </summary>
        internal IwOccTreeNode GetAdjacentNodeOfEdge(IwOccTreeEdgeType edge, int level)
        {
            // Finds the leaf holding the point beside the edge, then climbs parent links until the
            // level is at most the requested one; a leaf already shallower than that is returned
            // unchanged.
            IwVector3d pnt = GetPointOffCornerOfEdge(edge);
            IwOccTreeNode node = m_tree.FindLeafOccOfPoint(pnt);
            while (node.m_subdivisionLevel > level)
                node = node.m_parent;
            return node;
        }

        /// <summary>
        /// This node has a vertex that in on the bounding box of the whole tree.
        /// find the smallest adjacent node to the vertex.
        /// </summary>
        internal IwOccTreeNode GetAdjacentNodeOfVertex(IwOccTreeVertexType vertex)
        {
            // There is no climb here, so the result is the leaf at whatever depth the tree reaches
            // beside the vertex.
            IwVector3d pnt = GetPointOffCornerOfVertex(vertex);
            IwOccTreeNode node = m_tree.FindLeafOccOfPoint(pnt);
            return node;
        }

        // Put the four children of this node that lie on the given side
        // in the 'childrenOnSide' array.
        internal void GetChildrenOnSide(IwOccSideType side, IwTArray<IwOccTreeNode> childrenOnSide)
        {
            // The output array is cleared first so one array can be reused across calls; a leaf
            // yields an empty array, as does a side value not matched below.
            childrenOnSide.ReSet();
            if (m_children == null) return;

            // Go along the array of 8 children, adding those that are on the particular side

            if (side == IwOccSideType.MaxXSide)
            {
                // Each side selects the four children whose position name has that side's Min or
                // Max on its axis; PropigateClassification uses these to enter a subdivided
                // neighbour through the face it shares with the node the fill came from.
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMinYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMinYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMaxYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMaxYMaxZ]);
            }
            else if (side == IwOccSideType.MaxYSide)
            {
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMaxYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMaxYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMaxYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMaxYMaxZ]);
            }
            else if (side == IwOccSideType.MaxZSide)
            {
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMinYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMaxYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMinYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMaxYMaxZ]);
            }
            else if (side == IwOccSideType.MinXSide)
            {
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMinYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMinYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMaxYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMaxYMaxZ]);
            }
            else if (side == IwOccSideType.MinYSide)
            {
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMinYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMinYMaxZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMinYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMinYMaxZ]);
            }
            else if (side == IwOccSideType.MinZSide)
            {
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMinYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MinXMaxYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMinYMinZ]);
                childrenOnSide.Add(m_children[(int)IwOccChildPosition.MaxXMaxYMinZ]);
            }
        }

        internal void GetEdgesFromBoundarySides(IwTArray<IwOccTreeEdgeType> edges)
        {
            // Requires m_boundarySides to be allocated, as FindAndMarkBoundaryNodes does for
            // boundary nodes. An edge is reported for each pair of flagged sides on different
            // axes, and opposite sides never pair. X-Y and X-Z pairs come from the two X blocks
            // and Y-Z pairs from the two Z blocks, so each of the twelve edges is covered once.
            // With MinX, MinY and MaxZ flagged the result is MinXMinY, MinXMaxZ and MinYMaxZ.
            edges.ReSet();

            if (m_boundarySides[(int)IwOccSideType.MinXSide])
            {
                if (m_boundarySides[(int)IwOccSideType.MinYSide])
                    edges.Add(IwOccTreeEdgeType.MinXMinY);
                if (m_boundarySides[(int)IwOccSideType.MaxYSide])
                    edges.Add(IwOccTreeEdgeType.MinXMaxY);
                if (m_boundarySides[(int)IwOccSideType.MinZSide])
                    edges.Add(IwOccTreeEdgeType.MinXMinZ);
                if (m_boundarySides[(int)IwOccSideType.MaxZSide])
                    edges.Add(IwOccTreeEdgeType.MinXMaxZ);
            }

            if (m_boundarySides[(int)IwOccSideType.MaxXSide])
            {
                if (m_boundarySides[(int)IwOccSideType.MinYSide])
                    edges.Add(IwOccTreeEdgeType.MaxXMinY);
                if (m_boundarySides[(int)IwOccSideType.MaxYSide])
                    edges.Add(IwOccTreeEdgeType.MaxXMaxY);
                if (m_boundarySides[(int)IwOccSideType.MinZSide])
                    edges.Add(IwOccTreeEdgeType.MaxXMinZ);
                if (m_boundarySides[(int)IwOccSideType.MaxZSide])
                    edges.Add(IwOccTreeEdgeType.MaxXMaxZ);
            }

            if (m_boundarySides[(int)IwOccSideType.MinZSide])
            {
                if (m_boundarySides[(int)IwOccSideType.MinYSide])
                    edges.Add(IwOccTreeEdgeType.MinYMinZ);
                if (m_boundarySides[(int)IwOccSideType.MaxYSide])
                    edges.Add(IwOccTreeEdgeType.MaxYMinZ);
            }

            if (m_boundarySides[(int)IwOccSideType.MaxZSide])
            {
                if (m_boundarySides[(int)IwOccSideType.MinYSide])
                    edges.Add(IwOccTreeEdgeType.MinYMaxZ);
                if (m_boundarySides[(int)IwOccSideType.MaxYSide])
                    edges.Add(IwOccTreeEdgeType.MaxYMaxZ);
            }
        }

        internal void GetVerticesFromBoundarySides(IwTArray<IwOccTreeVertexType> vertices)
        {
            // Also requires m_boundarySides; a corner is reported only when one side on each of
            // the three axes is flagged. With MinX, MinY and MaxZ flagged the only result is
            // MinXMinYMaxZ; with just MinX and MinY flagged there is none.
            vertices.ReSet();

            if (m_boundarySides[(int)IwOccSideType.MinXSide])
            {
                if (m_boundarySides[(int)IwOccSideType.MinYSide])
                {
                    if (m_boundarySides[(int)IwOccSideType.MinZSide])
                        vertices.Add(IwOccTreeVertexType.MinXMinYMinZ);
                    if (m_boundarySides[(int)IwOccSideType.MaxZSide])
                        vertices.Add(IwOccTreeVertexType.MinXMinYMaxZ);
                }
                if (m_boundarySides[(int)IwOccSideType.MaxYSide])
                {
                    if (m_boundarySides[(int)IwOccSideType.MinZSide])
                        vertices.Add(IwOccTreeVertexType.MinXMaxYMinZ);
                    if (m_boundarySides[(int)IwOccSideType.MaxZSide])
                        vertices.Add(IwOccTreeVertexType.MinXMaxYMaxZ);
                }
            }

            if (m_boundarySides[(int)IwOccSideType.MaxXSide])
            {
                if (m_boundarySides[(int)IwOccSideType.MinYSide])
                {
                    if (m_boundarySides[(int)IwOccSideType.MinZSide])
                        vertices.Add(IwOccTreeVertexType.MaxXMinYMinZ);
                    if (m_boundarySides[(int)IwOccSideType.MaxZSide])
                        vertices.Add(IwOccTreeVertexType.MaxXMinYMaxZ);
                }
                if (m_boundarySides[(int)IwOccSideType.MaxYSide])
                {
                    if (m_boundarySides[(int)IwOccSideType.MinZSide])
                        vertices.Add(IwOccTreeVertexType.MaxXMaxYMinZ);
                    if (m_boundarySides[(int)IwOccSideType.MaxZSide])
                        vertices.Add(IwOccTreeVertexType.MaxXMaxYMaxZ);
                }
            }
        }

        internal bool ContainsFaces()
        {
            // A non-null element array means at least one face was added, since AddElement creates
            // it only while adding. Otherwise the search recurses through the eight children and
            // stops at the first one that holds faces.
            if (m_elements != null) return true;
            if (m_children == null) return false;
            for (int i = 0; i < 8; i++)
            {
                if (m_children[i].ContainsFaces())
                    return true;
            }
            return false;
        }

        internal void MarkFaceContainmentAtLevel(int level)
        {
            // Post-order pass: children are marked first, and a subdivided node takes
            // ContainsFaces from any marked child only when its own level number is at least the
            // given level, so nodes above that level keep their label. Leaves are marked from
            // their own elements, while a subdivided node's own m_elements is not checked, and the
            // pass never clears a label. With level 2, a marked level-3 child marks its level-2
            // parent, but that parent does not mark its level-1 parent.
            if (m_children != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    m_children[i].MarkFaceContainmentAtLevel(level);
                    if (m_children[i].m_classification == IwOccTreeNodeClassification.ContainsFaces && m_subdivisionLevel >= level)
                        m_classification = IwOccTreeNodeClassification.ContainsFaces;
                }
            }
            else if (m_elements != null)
                m_classification = IwOccTreeNodeClassification.ContainsFaces;
        }

        internal void PropigateClassification(IwOccTreeNodeClassification classification, IwOccSideType fromDirection)
        {
            // Flood fill driven by an explicit stack of nodes paired with an entry direction, so
            // large regions do not recurse; both arrays are pushed and popped together and must
            // stay the same length. A node is put in alreadyTested when it is pushed, which keeps
            // it from being queued twice.
            IwTArray<IwOccTreeNode> nodesToDo = new IwTArray<IwOccTreeNode>();
            IwTArray<IwOccSideType> directions = new IwTArray<IwOccSideType>();
            nodesToDo.Add(this);
            directions.Add(fromDirection);

            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>();

            HashSet<IwOccTreeNode> alreadyTested = new HashSet<IwOccTreeNode>();
            alreadyTested.Add(this);

            while (nodesToDo.Size > 0)
            {
                IwOccTreeNode node = nodesToDo.LastElement;
                nodesToDo.RemoveLast();
                IwOccSideType dir = directions.LastElement;
                directions.RemoveLast();
                // Nodes that already carry the target label or hold faces stop the fill, so
                // face-holding cells act as walls the label cannot cross.
                if (node.m_classification != classification &&
                    node.m_classification != IwOccTreeNodeClassification.ContainsFaces)
                {
                    if (node.m_children == null)
                    {
                        // A leaf takes the label and queues each face neighbour from
                        // FindAdjacentNodes along with the side of that neighbour which touches
                        // this leaf; entries where no neighbour was found, and neighbours holding
                        // faces, are skipped.
                        node.m_classification = classification;
                        node.FindAdjacentNodes(adjacencies);
                        foreach (IwOccTreeAdjacency adj in adjacencies)
                        {
                            if (adj.m_adjacentNode != null &&
                                adj.m_adjacentNode.m_classification != IwOccTreeNodeClassification.ContainsFaces &&
                                !alreadyTested.Contains(adj.m_adjacentNode))
                            {
                                alreadyTested.Add(adj.m_adjacentNode);
                                nodesToDo.Add(adj.m_adjacentNode);
                                directions.Add(adj.m_sidePropigationFrom);
                            }
                        }
                    }
                    else
                    {
                        // A subdivided node is not labelled itself; the fill enters it through its
                        // four children on the face it was reached by, passing the same direction
                        // on so deeper subdivided children are entered the same way. A node lying
                        // on the min-X side of the leaf it came from arrives with MaxXSide and
                        // queues its four max-X children, the ones touching that leaf.
                        node.GetChildrenOnSide(dir, children);
                        foreach (IwOccTreeNode child in children)
                        {
                            if (node.m_classification != IwOccTreeNodeClassification.ContainsFaces &&
                                !alreadyTested.Contains(child))
                            {
                                alreadyTested.Add(child);
                                nodesToDo.Add(child);
                                directions.Add(dir);
                            }
                        }
                    }
                }
            }
        }

        internal void FindAdjacentNodes(IwTArray<IwOccTreeAdjacency> adjacencies)
        {
            // Yields exactly six entries, one per face, in the order MaxX, MaxY, MaxZ, MinX, MinY,
            // MinZ. DrawBoundary indexes the result by side value, so this order must match the
            // IwOccSideType numbering. The array is cleared first so it can be reused.
            adjacencies.ReSet();

            IwExtent3d box = m_bbox;
            IwVector3d middle = box.Evaluate(0.5, 0.5, 0.5);
            // Offsets below are 1e-10 times the MaxDimension of the midpoint vector, pushing each
            // test point just off the middle of a face.
            double size = middle.MaxDimension;

            // A test point that is  outside of but on the same plane as
            // the middle point on each of the six sides.
            IwVector3d testPointMaxX = box.Evaluate(0.0, 0.5, 0.5) - new IwVector3d(size * 1e-12 * 100, 0, 0);
            IwVector3d testPointMaxY = box.Evaluate(0.5, 0.0, 0.5) - new IwVector3d(0, size * 1e-12 * 100, 0);
            IwVector3d testPointMaxZ = box.Evaluate(0.5, 0.5, 0.0) - new IwVector3d(0, 0, size * 1e-12 * 100);
            IwVector3d testPointMinX = box.Evaluate(1.0, 0.5, 0.5) + new IwVector3d(size * 1e-12 * 100, 0, 0);
            IwVector3d testPointMinY = box.Evaluate(0.5, 1.0, 0.5) + new IwVector3d(0, size * 1e-12 * 100, 0);
            IwVector3d testPointMinZ = box.Evaluate(0.5, 0.5, 1.0) + new IwVector3d(0, 0, size * 1e-12 * 100);

            // tell the adjacent node which side of *its* box
            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d>();
            IwTArray<IwOccSideType> sides = new IwTArray<IwOccSideType>();

            // Each point is tagged with the side of the neighbour's box that faces this node, not
            // this node's own side: the point beyond this node's min-X face is tagged MaxXSide.
            // FindAndMarkBoundaryNodes flips the tag back with OppositeSide, and
            // PropigateClassification uses it to enter the neighbour.
            pnts.Add(testPointMaxX);
            sides.Add(IwOccSideType.MaxXSide);
            pnts.Add(testPointMaxY);
            sides.Add(IwOccSideType.MaxYSide);
            pnts.Add(testPointMaxZ);
            sides.Add(IwOccSideType.MaxZSide);
            pnts.Add(testPointMinX);
            sides.Add(IwOccSideType.MinXSide);
            pnts.Add(testPointMinY);
            sides.Add(IwOccSideType.MinYSide);
            pnts.Add(testPointMinZ);
            sides.Add(IwOccSideType.MinZSide);

            // an effiecency measure could be to start at *our* same 
            // level in the tree and work our way up.
            for (int i = 0; i < pnts.Size; i++)
            {
                IwVector3d pnt = pnts[i];
                // The lookup stops at this node's level, so a neighbour is the same size or a
                // coarser leaf, never a smaller cell; a null result is still recorded so the
                // six-entry layout holds.
                IwOccTreeNode adj = m_tree.FindNodeOfPointAtLevel(pnt, m_subdivisionLevel);
                if (adj != null)
                    adjacencies.Add(new IwOccTreeAdjacency(this, adj, sides[i]));
                else
                    adjacencies.Add(new IwOccTreeAdjacency(this, null, sides[i]));
            }
        }

        internal void FindLeafNodesOfPoint(IwVector3d pnt, IwTArray<IwOccTreeNode> nodes)
        {
            // Unlike FindNodeOfPointAtLevel, which follows one child per level, this tries all
            // eight children, so a point on a face shared by several leaves collects each leaf
            // whose containment test accepts it. Results are appended to nodes without clearing
            // it.
            if (!m_bbox.ContainsPoint3d(pnt, 0.0)) return;
            if (m_children == null)
            {
                nodes.Add(this);
                return;
            }

            for (int i = 0; i < 8; i++)
                m_children[i].FindLeafNodesOfPoint(pnt, nodes);
        }

        /// <summary>
        /// Allocate and Evaluate eight child nodes, based on the subdivision 
        /// flag at the current level supplied
        /// during tree construction. These routines are only called on
        /// a node if they are needed. Many branches terminate without subdividing
        /// to the lowest level.
        /// </summary>

        internal void SubdivideNode()
        {
            // Each constructor call links the new child into m_children itself. Called on a node
            // that already has children, this overwrites the slots and detaches the old subtrees,
            // so SubdivideToLevel and AddElement check m_children first.
            new IwOccTreeNode(this, 0);
            new IwOccTreeNode(this, 1);
            new IwOccTreeNode(this, 2);
            new IwOccTreeNode(this, 3);
            new IwOccTreeNode(this, 4);
            new IwOccTreeNode(this, 5);
            new IwOccTreeNode(this, 6);
            new IwOccTreeNode(this, 7);

            // each child actually points up to their parent
            // and the parent points down to all allocated children.
        }

        /// <summary>
        /// start at the root node of the tree, subdivide all children until
        /// a node at the specified level is reached. it is assumed that not all
        /// branches are subdivided to the lower levels.
        /// </summary>
        /// <param name="subdivisionLevel"> at which level to stop subdividing</param>

        internal void SubdivideToLevel(int subdivisionLevel)
        {
            // Only leaves are split: a node that already has children is left as it is and its
            // subtree is not descended, so an existing branch is not deepened by this call. From a
            // bare root to level 2 this creates 8 + 64 = 72 nodes.
            if (m_subdivisionLevel == subdivisionLevel) return;

            // we may allow a complex shape that has some
            // large faces sizes, such that some branches
            // of the tree need to be subdided to a higher level
            // than others. So test for null children.

            if (m_children == null)
            {
                SubdivideNode();
                for (int i = 0; i < 8; i++)
                    m_children[i].SubdivideToLevel(subdivisionLevel);
            }
        }

        internal void AddElement(int faceIndex, IwExtent3d faceBox, int subdivisionLevelToInsert)
        {
            // A face whose box misses this node is dropped for the whole branch. At the target
            // level the face index and box are stored in every node there that the box overlaps,
            // so a large face is recorded many times.
            if (faceBox.AreDisjoint(m_bbox)) return;

            // Test to see if we've gone to the subdivision level.
            if (m_subdivisionLevel == subdivisionLevelToInsert)
            {
                IwOccTreeElement element = new IwOccTreeElement(faceIndex, faceBox);
                if (m_elements == null)
                    m_elements = new IwTArray<IwOccTreeElement>();
                m_elements.Add(element);
            }
            else
            {
                // All eight children are created even when the face touches only one; the disjoint
                // test runs inside each child, so empty siblings remain. Inserting one small face
                // at level 3 into a bare root creates 8 nodes at each of levels 1, 2 and 3.
                if (m_children == null)
                    SubdivideNode();
                for (int i = 0; i < 8; i++)
                {
                    m_children[i].AddElement(faceIndex, faceBox, subdivisionLevelToInsert);
                }
            }
        }

        public override string ToString()
        {
            // Debug text with level, address, classification, position and box; the address digits
            // trace the path from the root.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Level = {0}, Address = {1}, Class = {2}, Pos = {3}, Box = {4}",
                m_subdivisionLevel,
                m_address,
                m_classification,
                m_positionInParent,
                m_bbox);
            return sb.ToString();
        }

        internal void Draw(bool recursive = false)
        {
            // The colour is changed on every call, including each recursive one.
            Gfx.ChangeCurrentColor();
            // Non-recursive calls draw this box in any case, while recursive calls draw only
            // leaves holding faces. The box is shrunk by a relative 0.1 first so edges of adjacent
            // cells do not coincide.
            if (!recursive || (m_children == null && m_elements != null))
            {
                IwExtent3d box = m_bbox;
                box.ExpandRelative(-0.1);
                box.Draw();
            }

            // A ContainsFaces node is drawn here as well and stops the recursion, so its subtree
            // is not shown and the node itself may be drawn twice.
            if (m_classification == IwOccTreeNodeClassification.ContainsFaces)
            {
                IwExtent3d box = m_bbox;
                box.ExpandRelative(-0.1);
                box.Draw();
            }
            else if (recursive)
            {
                if (m_children != null)
                {
                    for (int i = 0; i < 8; i++)
                        m_children[i].Draw(recursive);
                }
            }
        }

        internal IwOccSideType OppositeSide(IwOccSideType side)
        {
            switch (side)
            {
                case IwOccSideType.MaxXSide: return IwOccSideType.MinXSide;
                case IwOccSideType.MaxYSide: return IwOccSideType.MinYSide;
                case IwOccSideType.MaxZSide: return IwOccSideType.MinZSide;
                case IwOccSideType.MinXSide: return IwOccSideType.MaxXSide;
                case IwOccSideType.MinYSide: return IwOccSideType.MaxYSide;
                case IwOccSideType.MinZSide: return IwOccSideType.MaxZSide;
                default: break;
            }
            // Any other value falls back to MaxXSide.
            return IwOccSideType.MaxXSide;
        }

        internal void AnalyzeThreeSidedBoundaryNode(IwOccSideType side1, IwOccSideType side2, IwOccSideType side3, int testLevel)
        {
            // check to see if two sides are opposite of each other. this changes the algorithm
            bool twoSidesOpposite = false;
            // Checking every pair catches an opposite pair in any argument order.
            if (side1 == OppositeSide(side2) || side2 == OppositeSide(side3) || side1 == OppositeSide(side3))
                twoSidesOpposite = true;

            // collect all of the children that are side1, side2, or side3
            IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>(); 
            // Collects the nodes exactly testLevel levels below this one, level by level; branches
            // that end in a leaf before that depth drop out, so fewer than 8^testLevel nodes may
            // be counted.
            children.Add(this);

            int numChildren = 1;

            for (int i = 0; i < testLevel; i++)
            {
                numChildren *= 4;
                IwTArray<IwOccTreeNode> newChildren = new IwTArray<IwOccTreeNode>();
                foreach (IwOccTreeNode child in children)
                {
                    if (child.m_children != null)
                    {
                        for (int j = 0; j < 8; j++)
                            newChildren.Add(child.m_children[j]);
                    }
                }
                children.ReSet();
                children.Append(newChildren);
            }

            int[] boundaryCount = new int[6];
            // This box and each collected node's boundary are drawn while counting, so the
            // analysis also renders its input.
            m_bbox.Draw();
            foreach (IwOccTreeNode child in children)
            {
                if (child.m_boundarySides != null)
                {
                    child.DrawBoundary();
                    // boundaryCount[s] ends as the number of collected nodes that have side s
                    // flagged.
                    for (int i = 0; i < 6; i++)
                    {
                        if (child.m_boundarySides[i])
                            boundaryCount[i]++;
                    }
                }
            }

            int totalBoundaryCount = 0;
            for (int i = 0; i < 6; i++)
                totalBoundaryCount += boundaryCount[i];

            // If there are no boundary sides on the "outside"
            // of the box, then 
            int outside1 = (int)OppositeSide(side1);
            int outside2 = (int)OppositeSide(side2);
            int outside3 = (int)OppositeSide(side3);
            int totalBoundarySidesOutsideOfTest = boundaryCount[outside1] + boundaryCount[outside2] + boundaryCount[outside3];

            // what we're really looking for is two opposite sides
            // that all three test sides share.
            if (twoSidesOpposite)
            {
                if (side1 == OppositeSide(side2))
                    totalBoundarySidesOutsideOfTest = boundaryCount[(int)OppositeSide(side3)];
                else if (side2 == OppositeSide(side3))
                    totalBoundarySidesOutsideOfTest = boundaryCount[(int)OppositeSide(side1)];
                else if (side1 == OppositeSide(side3))
                    totalBoundarySidesOutsideOfTest = boundaryCount[(int)OppositeSide(side2)];
            }

            // With no such flags, every descendant down to testLevel loses its flags and goes back
            // to None, while this node keeps its own flags; otherwise only this node's flags are
            // cleared and the descendants are untouched.
            if (totalBoundarySidesOutsideOfTest == 0)
            {
                children.ReSet();
                children.Add(this);

                // Set all of the sides of the children to null and all 
                // of the nodes classifications to none.
                for (int level = 0; level < testLevel; level++)
                {
                    IwTArray<IwOccTreeNode> newChildren = new IwTArray<IwOccTreeNode>();
                    foreach (IwOccTreeNode child in children)
                    {
                        if (child.m_children != null)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                child.m_children[j].m_boundarySides = null;
                                child.m_children[j].m_classification = IwOccTreeNodeClassification.None;
                                newChildren.Add(child.m_children[j]);
                            }
                        }
                    }
                    children.ReSet();
                    children.Append(newChildren);
                }
            }
            else
            {
                // no sides need to be kept, remove the markings
                m_boundarySides = null;
            }
        }

        internal void AnalyzeTwoSidedBoundaryNode(IwOccSideType side1, IwOccSideType side2, int testLevel)
        {
            // check to see if two sides are opposite of each other. this changes the algorithm
            if (side1 == OppositeSide(side2))
            {
                m_boundarySides = null;
                return;
            }

            // collect all of the children that are side1 or side2
            IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>();
            // Gathers the nodes testLevel levels down as in the three-sided case, but without
            // drawing.
            children.Add(this);

            int numChildren = 1;

            for (int i = 0; i < testLevel; i++)
            {
                numChildren *= 4;
                IwTArray<IwOccTreeNode> newChildren = new IwTArray<IwOccTreeNode>();
                foreach (IwOccTreeNode child in children)
                {
                    if (child.m_children != null)
                    {
                        for (int j = 0; j < 8; j++)
                            newChildren.Add(child.m_children[j]);
                    }
                }
                children.ReSet();
                children.Append(newChildren);
            }

            int[] boundaryCount = new int[6];
            foreach (IwOccTreeNode child in children)
            {
                if (child.m_boundarySides != null)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        if (child.m_boundarySides[i])
                            boundaryCount[i]++;
                    }
                }
            }

            int totalBoundaryCount = 0;
            for (int i = 0; i < 6; i++)
                totalBoundaryCount += boundaryCount[i];

            // If there are no boundary sides on the "outside"
            // of the box, then 
            int outside1 = (int)OppositeSide(side1);
            int outside2 = (int)OppositeSide(side2);
            int totalBoundarySidesOutsideOfTest = boundaryCount[outside1] +
                                                  boundaryCount[outside2];

            // Descendants are reset only when none of them is flagged on either face opposite the
            // test sides and more than 14 flags are counted across all six sides; at testLevel 2
            // that means at least 15 flags among up to 64 nodes. In every other case only this
            // node's flags are cleared.
            if (totalBoundarySidesOutsideOfTest == 0 && totalBoundaryCount > 14)
            {
                children.ReSet();
                children.Add(this);

                // Set all of the sides of the children to null and all 
                // of the nodes classifications to none.
                for (int level = 0; level < testLevel; level++)
                {
                    IwTArray<IwOccTreeNode> newChildren = new IwTArray<IwOccTreeNode>();
                    foreach (IwOccTreeNode child in children)
                    {
                        if (child.m_children != null)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                child.m_children[j].m_boundarySides = null;
                                child.m_children[j].m_classification = IwOccTreeNodeClassification.None;
                                newChildren.Add(child.m_children[j]);
                            }
                        }
                    }
                    children.ReSet();
                    children.Append(newChildren);
                }
            }
            else
            {
                // no sides need to be kept, remove the markings
                m_boundarySides = null;
            }
        }

        internal bool AnalyzeOneSideBoundaryNode(IwOccSideType side, int testLevel)
        {
            // Finds the neighbour whose tag equals side; since tags name the neighbour's facing
            // side, for a node flagged on MinX this is the neighbour beyond the max-X face, away
            // from the exposed face.
            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            FindAdjacentNodes(adjacencies);

            // find the adjacent node based on the side we need to propagate
            IwOccTreeNode otherNode = null;
            foreach (IwOccTreeAdjacency adjacency in adjacencies)
            {
                if (adjacency.m_sidePropigationFrom == side)
                {
                    otherNode = adjacency.m_adjacentNode;
                    break;
                }
            }

            // collect all of the children that are on both sides
            IwTArray<IwOccTreeNode> children = new IwTArray<IwOccTreeNode>();
            // This node and that neighbour, when one exists, both seed the descent, so their
            // descendants are counted together.
            children.Add(this);
            if (otherNode != null)
                children.Add(otherNode);

            int numChildren = 1;

            for (int i = 0; i < testLevel; i++)
            {
                // numChildren ends at 4^testLevel, the number of nodes at that depth lying on one
                // face of a single node; with testLevel 2 it is 16.
                numChildren *= 4;
                IwTArray<IwOccTreeNode> newChildren = new IwTArray<IwOccTreeNode>();
                foreach (IwOccTreeNode child in children)
                {
                    if (child.m_children != null)
                    {
                        for (int j = 0; j < 8; j++)
                            newChildren.Add(child.m_children[j]);
                    }
                }
                children.ReSet();
                children.Append(newChildren);
            }

            int[] boundaryCount = new int[6];
            foreach (IwOccTreeNode child in children)
            {
                if (child.m_boundarySides != null)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        if (child.m_boundarySides[i])
                            boundaryCount[i]++;
                    }
                }
            }

            int totalBoundaryCount = 0;
            for (int i = 0; i < 6; i++)
                totalBoundaryCount += boundaryCount[i];

            // If there are no boundary sides on the "outside"
            // of the box, then 
            int outside = (int)OppositeSide(side);
            // Reset needs no flags on the face opposite side, exactly numChildren flags on side
            // itself, and fewer than numChildren on the other sides. At testLevel 2 that is
            // exactly 16 side flags, none opposite and at most 15 elsewhere; then descendants of
            // both nodes lose flags and labels and true is returned, otherwise this node's flags
            // are cleared and false is returned.
            if (boundaryCount[outside] == 0 && boundaryCount[(int)side] == numChildren && 
                (totalBoundaryCount-numChildren) < numChildren)
            {
                children.ReSet();
                children.Add(this);
                if (otherNode != null)
                    children.Add(otherNode);

                // Set all of the sides of the children to null and all 
                // of the nodes classifications to none.
                for (int level = 0; level < testLevel; level++)
                {
                    IwTArray<IwOccTreeNode> newChildren = new IwTArray<IwOccTreeNode>();
                    foreach (IwOccTreeNode child in children)
                    {
                        if (child.m_children != null)
                        {
                            for (int j = 0; j < 8; j++)
                            {
                                child.m_children[j].m_boundarySides = null;
                                child.m_children[j].m_classification = IwOccTreeNodeClassification.None;
                                newChildren.Add(child.m_children[j]);
                            }
                        }
                    }
                    children.ReSet();
                    children.Append(newChildren);
                }
                return true;
            }
            else
            {
                // no sides need to be kept, remove the markings
                m_boundarySides = null;
                return false;
            }
        }

        internal void MarkKeepBoundaryNodes(int level, int fireLevel)
        {
            // Walks down to nodes at exactly level; nodes below it are not visited, and branches
            // ending earlier are skipped.
            if (level != m_subdivisionLevel)
            {
                if (m_children != null)
                {
                    for (int i = 0; i < 8; i++)
                        m_children[i].MarkKeepBoundaryNodes(level, fireLevel);
                }
                return;
            }

            // Nodes without a flag array, or with no side set, are left alone.
            if (m_boundarySides == null) return;

            IwTArray<int> sides = new IwTArray<int>();
            for (int i = 0; i < 6; i++)
            {
                if (m_boundarySides[i])
                    sides.Add(i);
            }
            if (sides.Size == 0) return;

            // One flagged side runs the one-sided analysis and two run the two-sided one, both
            // looking two levels down; nodes with three or more sides are not analysed here, and
            // the one-sided result is not checked.
            if (sides.Size == 1)
                AnalyzeOneSideBoundaryNode((IwOccSideType)sides[0], 2);

            if (sides.Size == 2)
                AnalyzeTwoSidedBoundaryNode((IwOccSideType)sides[0], (IwOccSideType)sides[1], 2);
        }

        internal double CalculatePercentOutside()
        {
            // Returns the fraction, from 0 to 1, of this node's volume covered by OutsideObject
            // leaves, weighting each child by 1/8 since octants are equal. Only leaf labels count;
            // a subdivided node's own label is ignored. With eight leaf children of which three
            // are outside the result is 0.375, and a child whose own children are half outside
            // adds 0.5/8 = 0.0625.
            if (m_children == null)
            {
                if (m_classification == IwOccTreeNodeClassification.OutsideObject)
                    return 1.0;
                return 0.0;
            }
            double p = 0.0;
            for (int i = 0; i < 8; i++)
            {
                double pp = m_children[i].CalculatePercentOutside();
                p += pp/8.0;
            }
            return p;
        }
        internal void FindAndMarkBoundaryNodes(int level, IwTArray<IwOccTreeNode> boundaryNodes)
        {
            // Stack-based walk that descends only while a node has children and is above level, so
            // it processes nodes at level plus shallower leaves. boundaryNodes is appended to and
            // never cleared.
            IwTArray<IwOccTreeNode> nodesToDo = new IwTArray<IwOccTreeNode>();
            nodesToDo.Add(this);

            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();

            while (nodesToDo.Size > 0)
            {
                IwOccTreeNode node = nodesToDo.LastElement;
                nodesToDo.RemoveLast();

                if (node.m_children != null && node.m_subdivisionLevel < level)
                {
                    for (int i = 0; i < 8; i++)
                        nodesToDo.Add(node.m_children[i]);
                }
                else
                {
                    // Flags are rebuilt from scratch and an old Boundary label is reset to None,
                    // so running the pass again reflects the current OutsideObject labels.
                    // OutsideObject nodes only lose their flags.
                    node.m_boundarySides = null;
                    if (node.m_classification != IwOccTreeNodeClassification.OutsideObject)
                    {
                        if (node.m_classification == IwOccTreeNodeClassification.Boundary)
                            node.m_classification = IwOccTreeNodeClassification.None;
                        node.FindAdjacentNodes(adjacencies);
                        foreach (IwOccTreeAdjacency adj in adjacencies)
                        {
                            // A face is exposed when its neighbour is missing or labelled
                            // OutsideObject; the tag is flipped with OppositeSide to name this
                            // node's own face, so the neighbour beyond the min-X face, tagged
                            // MaxXSide, flags MinXSide. The array is allocated on the first
                            // exposed face, so nodes with none keep null.
                            if (adj.m_adjacentNode == null || adj.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                            {
                                if (node.m_boundarySides == null)
                                {
                                    node.m_boundarySides = new bool[6];
                                    for (int i = 0; i < 6; i++)
                                        node.m_boundarySides[i] = false;
                                }
                                node.m_boundarySides[(int)OppositeSide(adj.m_sidePropigationFrom)] = true;
                            }
                        }
                        if (node.m_boundarySides != null)
                        {
                            // Any node with an exposed face becomes Boundary, including one
                            // labelled ContainsFaces, which loses that label here.
                            node.m_classification = IwOccTreeNodeClassification.Boundary;
                            boundaryNodes.Add(node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shared by every node: set while DrawBoundary(int) draws neighbours and children, so the
        /// no-argument DrawBoundary keeps the current colour instead of changing it for each one.
        /// </summary>
        static bool insideLoop = false;
        internal void DrawBoundary(int type)
        {
            // Requires m_boundarySides to be non-null. type 1 draws only nodes with one flagged
            // side, 2 only those with two, 3 those with three or more; any other type draws every
            // node with at least one flag.
            int countSides = 0;
            for (int side = 0; side < 6; side++)
            {
                if (m_boundarySides[side])
                    countSides++;
            }
            if (countSides == 0) return; // no boundary sides
            if (type == 1 && countSides != 1) return; // one sided boundary
            if (type == 2 && countSides != 2) return; // two sided boundary
            if (type == 3 && countSides < 3) return; // three or more sided boundary

            IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
            FindAdjacentNodes(adjacencies);
            IwTArray<IwOccTreeNode> adjacentNodes = new IwTArray<IwOccTreeNode>();

            for (int side = 0; side < 6; side++)
            {
                if (m_boundarySides[side])
                {
                    // adjacencies is indexed by the neighbour's tag, so the neighbour beyond this
                    // node's flagged side sits at the index of the opposite side; this depends on
                    // FindAdjacentNodes adding in side-value order.
                    int i = (int)OppositeSide((IwOccSideType)side);
                    if (adjacencies[i].m_adjacentNode != null)
                        adjacentNodes.Add(adjacencies[i].m_adjacentNode);
                }
            }

            foreach (IwOccTreeNode node in adjacentNodes)
            {
                // Neighbours and children are drawn with insideLoop set so they keep this node's
                // colour, and it is reset after each call.
                insideLoop = true;
                node.DrawBoundary();
                insideLoop = false;
            }

            if (m_children != null)
            {
                for (int c = 0; c < 8; c++)
                {
                    insideLoop = true;
                    m_children[c].DrawBoundary();
                    insideLoop = false;
                }
            }

            // This node's own flagged faces are drawn last.
            for (int i = 0; i < 6; i++)
                if (m_boundarySides[i])
                    DrawSide((IwOccSideType)i);
        }

        internal void DrawBoundaryOutsideFace(int level)
        {
            // Only non-outside nodes at exactly level are tested; each exposed face redraws this
            // node in cyan and, when present, the outside neighbour in yellow, so a node with
            // several exposed faces is drawn several times. The walk continues into all children
            // whatever their level.
            if (m_classification != IwOccTreeNodeClassification.OutsideObject && m_subdivisionLevel == level)
            {
                IwTArray<IwOccTreeAdjacency> adjacencies = new IwTArray<IwOccTreeAdjacency>();
                FindAdjacentNodes(adjacencies);
                foreach (IwOccTreeAdjacency adj in adjacencies)
                {
                    if (adj.m_adjacentNode == null || adj.m_adjacentNode.m_classification == IwOccTreeNodeClassification.OutsideObject)
                    {
                        GfxShortcuts.Cyan();
                        Draw();
                        GfxShortcuts.Yellow();
                        if (adj.m_adjacentNode != null)
                            adj.m_adjacentNode.Draw();
                    }
                }
            }
            if (m_children != null)
            {
                for (int i = 0; i < 8; i++)
                    m_children[i].DrawBoundaryOutsideFace(level);
            }
        }

        internal void DrawBoundary()
        {
            // A node with flags draws its flagged faces, changing colour first only when not
            // inside DrawBoundary(int)'s loops; a node without flags passes the call to its
            // children, so only the shallowest flagged node on each branch is drawn.
            bool outer = false;
            if (m_boundarySides != null)
            {
                if (!insideLoop)
                {
                    outer = true;
                    Gfx.ChangeCurrentColor();
                }
                for (int i = 0; i < 6; i++)
                {
                    if (m_boundarySides[i])
                    {
                        DrawSide((IwOccSideType)i);
                    }
                }
                if (outer) insideLoop = false;
            }
            else if (m_children != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    m_children[i].DrawBoundary();
                }
            }
        }

        internal void DrawSide(IwOccSideType side)
        {
            // draw the side as a closed polyline
            IwTArray<IwVector3d> pnts = new IwTArray<IwVector3d> ();

            // Each face is a closed loop of five points, the first repeated at the end, walking
            // the four corners whose coordinate on the side's axis is 0 or 1; an unmatched side
            // leaves the list empty.
            switch (side)
            {
                case IwOccSideType.MaxXSide:
                    pnts.Add(m_bbox.Evaluate(1, 0, 0));
                    pnts.Add(m_bbox.Evaluate(1, 1, 0));
                    pnts.Add(m_bbox.Evaluate(1, 1, 1));
                    pnts.Add(m_bbox.Evaluate(1, 0, 1));
                    pnts.Add(m_bbox.Evaluate(1, 0, 0));
                    break;
                case IwOccSideType.MaxYSide:
                    pnts.Add(m_bbox.Evaluate(0, 1, 0));
                    pnts.Add(m_bbox.Evaluate(1, 1, 0));
                    pnts.Add(m_bbox.Evaluate(1, 1, 1));
                    pnts.Add(m_bbox.Evaluate(0, 1, 1));
                    pnts.Add(m_bbox.Evaluate(0, 1, 0));
                    break;
                case IwOccSideType.MaxZSide:
                    pnts.Add(m_bbox.Evaluate(0, 0, 1));
                    pnts.Add(m_bbox.Evaluate(1, 0, 1));
                    pnts.Add(m_bbox.Evaluate(1, 1, 1));
                    pnts.Add(m_bbox.Evaluate(0, 1, 1));
                    pnts.Add(m_bbox.Evaluate(0, 0, 1));
                    break;
                case IwOccSideType.MinXSide:
                    pnts.Add(m_bbox.Evaluate(0, 0, 0));
                    pnts.Add(m_bbox.Evaluate(0, 1, 0));
                    pnts.Add(m_bbox.Evaluate(0, 1, 1));
                    pnts.Add(m_bbox.Evaluate(0, 0, 1));
                    pnts.Add(m_bbox.Evaluate(0, 0, 0));
                    break;
                case IwOccSideType.MinYSide:
                    pnts.Add(m_bbox.Evaluate(0, 0, 0));
                    pnts.Add(m_bbox.Evaluate(1, 0, 0));
                    pnts.Add(m_bbox.Evaluate(1, 0, 1));
                    pnts.Add(m_bbox.Evaluate(0, 0, 1));
                    pnts.Add(m_bbox.Evaluate(0, 0, 0));
                    break;
                case IwOccSideType.MinZSide:
                    pnts.Add(m_bbox.Evaluate(0, 0, 0));
                    pnts.Add(m_bbox.Evaluate(1, 0, 0));
                    pnts.Add(m_bbox.Evaluate(1, 1, 0));
                    pnts.Add(m_bbox.Evaluate(0, 1, 0));
                    pnts.Add(m_bbox.Evaluate(0, 0, 0));
                    break;
            }

            Gfx.DrawPolyLine(pnts);
        }
    };
}
