/*
 * Scores and expands the states of a search that stitches triangles between the outer and inner
 * vertex loops held by the owning TriangulationDecisionTree. Each node pairs one outer-loop index
 * with one inner-loop index. SubdivideNode makes up to two children by advancing one of the two
 * indices, and CalculateNodeValue prices each child from the triangle it forms with its parent. A
 * path ends once both indices reach the last vertex of their loops. The root, made with a null
 * parent, starts at indices 0,0 with a zero normal.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class represents a Decision Node for triangulation generation.
    /// </summary>
    public class TriangulationDecisionNode : IwDecisionNode
    {
        /// <summary>
        /// Position in the tree's outer loop; m_innerIndex pairs it with a vertex of the inner
        /// loop.
        /// </summary>
        protected int m_outerIndex;
        protected int m_innerIndex;
        /// <summary>
        /// Normal of the triangle this node closes; CalculateNodeValue sets it, and the children's
        /// scoring reads it.
        /// </summary>
        protected IwVector3d m_normal;

        #region Constructors

        public TriangulationDecisionNode(IwDecisionNode parent, IwDecisionTree tree)
            : base(parent, tree)
        {
            m_tree = tree;
            // Only a root gets explicit start values; children receive their indices through
            // setIndex in SubdivideNode.
            if (parent == null)
            {
                m_outerIndex = 0;
                m_innerIndex = 0;
                m_normal = new IwVector3d(0, 0, 0); // default normal
            }
        }

        /// <summary>
        /// The tree must be a TriangulationDecisionTree, otherwise the cast throws
        /// InvalidCastException.
        /// </summary>
        public TriangulationDecisionTree GetTriangulationDecisionTree()
        {
            return (TriangulationDecisionTree)GetTree();
        }

        #endregion

        #region Public Methods

        public void setIndex(int outerIndex, int innerIndex)
        {
            m_outerIndex = outerIndex;
            m_innerIndex = innerIndex;
        }

        public void GetIndex(out int outerIndex, out int innerIndex)
        {
            outerIndex = m_outerIndex;
            innerIndex = m_innerIndex;
        }

        public void SetNormal(IwVector3d normal)
        {
            m_normal = normal;
        }

        public IwVector3d GetNormal()
        {
            return m_normal;
        }

        #endregion

        #region Virtual Methods

        /// <summary>
        /// Lower is better: the distance between the paired vertices over the tree's average edge
        /// length, plus the angle to the parent's normal over 90. For example, dist 2,
        /// avgEdgeLength 4 and angle 45 give 0.5 + 0.5 = 1.0. It needs a parent node, since it
        /// reads the parent's indices and normal.
        /// </summary>
        public double CalculateNodeValue()
        {
            double candidate = 0;
            double avgEdgeLength = GetTriangulationDecisionTree().avgEdgeLength;

            IwTArray<IwPolyVertex> outerArray = GetTriangulationDecisionTree().outerLoop;
            IwTArray<IwPolyVertex> innerArray = GetTriangulationDecisionTree().innerLoop;

            IwPolyVertex outerVertex = outerArray[m_outerIndex];
            IwPolyVertex innerVertex = innerArray[m_innerIndex];

            double dist = outerVertex.Point.DistanceBetween(innerVertex.Point);

            TriangulationDecisionNode parentNode = (TriangulationDecisionNode)GetParent();
            int parentOuterIndex, parentInnerIndex;
            parentNode.GetIndex(out parentOuterIndex, out parentInnerIndex);
            IwVector3d parentMarkerPoint = outerArray[parentOuterIndex].Point;

            // The triangle's corners are the parent's outer vertex, the parent's inner vertex and
            // the vertex this child advanced to.
            IwVector3d V1 = innerArray[parentInnerIndex].Point - parentMarkerPoint;

            IwVector3d childCeilingPoint = new IwVector3d(0, 0, 0);
            // Children from SubdivideNode differ from their parent in exactly one index, so one
            // branch applies; if both differed, the third corner would stay at the origin.
            if (parentOuterIndex == m_outerIndex)
            {
                childCeilingPoint = innerArray[m_innerIndex].Point;
            }
            else if (parentInnerIndex == m_innerIndex)
            {
                childCeilingPoint = outerArray[m_outerIndex].Point;
            }

            IwVector3d V2 = childCeilingPoint - parentMarkerPoint;

            // prevent degenerate triangles
            IwVector3d normal = V1 * V2;
            // A near-zero product marks collinear corners; 999999 pushes such a node out of
            // contention.
            if (normal.Length() < 1e-12)
            {
                return 999999;
            }

            SetNormal(normal);

            // find angle from last normal
            IwVector3d parentNormal = parentNode.GetNormal();
            // A parent with a zero normal, such as a root whose normal was never set, also yields
            // 999999.
            if (parentNormal.Length() < 1e-12)
            {
                return 999999;
            }
            double angle = normal.AngleBetweenInDegrees(parentNormal);
            double angleVal = angle / 90;
            // Folds sharper than 150 degrees replace angleVal, so the total becomes 999999 plus
            // disVal.
            if (angle > 150)
            {
                angleVal = 999999;
            }
            double disVal = dist / avgEdgeLength;

            candidate += disVal;
            candidate += angleVal;

            return candidate;
        }

        public override IwTArray<IwDecisionNode> SubdivideNode()
        {
            IwTArray<IwPolyVertex> outerLoop = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> innerLoop = new IwTArray<IwPolyVertex>();

            outerLoop = GetTriangulationDecisionTree().outerLoop;
            innerLoop = GetTriangulationDecisionTree().innerLoop;

            // These are this node's own indices, so the checks below only reject a child whose
            // advanced index was clamped back onto this node.
            int rootOuterIndex, rootInnerIndex;
            GetIndex(out rootOuterIndex, out rootInnerIndex);

            bool markInner = false;
            bool markOuter = false;

            IwTArray<IwDecisionNode> children = new IwTArray<IwDecisionNode>();
            // Both candidates are built up front; one left unmarked is simply not returned.
            TriangulationDecisionNode advInnerNode = new TriangulationDecisionNode(this, m_tree);
            TriangulationDecisionNode advOuterNode = new TriangulationDecisionNode(this, m_tree);

            // Clamping at the last index makes an exhausted loop give an index equal to the
            // current one, which the check rejects. Example: loops of 5 and 3 vertices at (4,1)
            // give no outer child and only the inner child (4,2).
            int plusOneOuterIndex = m_outerIndex + 1;
            if (plusOneOuterIndex > outerLoop.Size - 1)
            {
                plusOneOuterIndex -= 1;
            }

            int plusOneInnerIndex = m_innerIndex + 1;
            if (plusOneInnerIndex > innerLoop.Size - 1)
            {
                plusOneInnerIndex -= 1;
            }

            // dual node subdivision
            // check if the combination of n and n+1 are different from root

            // first
            if (m_outerIndex != rootOuterIndex || plusOneInnerIndex != rootInnerIndex)
            {
                advInnerNode.setIndex(m_outerIndex, plusOneInnerIndex);
                markInner = true;

                double node1Candidate = advInnerNode.CalculateNodeValue();
                advInnerNode.SetValueAndTotalValue(node1Candidate);
            }
            // second
            if (plusOneOuterIndex != rootOuterIndex || m_innerIndex != rootInnerIndex)
            {
                advOuterNode.setIndex(plusOneOuterIndex, m_innerIndex);
                markOuter = true;

                double node2Candidate = advOuterNode.CalculateNodeValue();
                advOuterNode.SetValueAndTotalValue(node2Candidate);
            }

            if (markInner)
            {
                children.Add(advInnerNode);
            }
            if (markOuter)
            {
                children.Add(advOuterNode);
            }

            return children;
        }

        /// <summary>
        /// True only at the pair of last indices, e.g. (4,2) for loops of 5 and 3 vertices.
        /// </summary>
        public override bool IsTerminalNode()
        {
            new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> innerLoop = new IwTArray<IwPolyVertex>();

            IwTArray<IwPolyVertex> outerLoop = GetTriangulationDecisionTree().outerLoop;
            innerLoop = GetTriangulationDecisionTree().innerLoop;

            int outerSize = outerLoop.Size - 1;
            int innerSize = innerLoop.Size - 1;

            if (m_outerIndex == outerSize)
            {
                if (m_innerIndex == innerSize)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
