/*
 * Scores and expands search states for stitching two vertex loops together with triangles. Each
 * node holds one index into the tree's outer loop and one into its inner loop. The root starts at
 * (0,0), each child advances exactly one index, and a node is terminal once both indices reach
 * their loop's last vertex, so each step along a root-to-terminal path adds one triangle.
 * CalculateNodeValue reads the loops and the average edge length from the owning
 * TriangulationDecisionTree, compares against the parent's indices and normal, and stores this
 * node's own normal for its children.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsSharp.Applications;

// Defines how the nodes will be distributed into the tree based on the node value
internal class TriangulationDecisionNode : IwDecisionNode
{

    protected int m_outerIndex;
    protected int m_innerIndex;
    /// <summary>
    /// Normal of the triangle formed by this node's step; set in CalculateNodeValue and read by
    /// child nodes.
    /// </summary>
    protected IwVector3d m_normal;

    /// <summary>
    /// Only a root (null parent) gets indices (0,0) and a zero normal here; children receive their
    /// indices through setIndex.
    /// </summary>
    internal TriangulationDecisionNode(
        IwDecisionNode parent,
        IwDecisionTree tree) : base(parent,tree)
    {
        m_tree = tree;
        if (parent == null)
        {
            m_outerIndex = 0;
            m_innerIndex = 0;
            m_normal = new IwVector3d(0, 0, 0);
        }
    }

    internal TriangulationDecisionTree GetTriangulationDecisionTree()
    {
        return (TriangulationDecisionTree)GetTree();
    }

    internal void setIndex(int outerIndex, int innerIndex)
    {
        m_outerIndex = outerIndex;
        m_innerIndex = innerIndex;
    }

    internal void GetIndex(out int outerIndex, out int innerIndex)
    {
        outerIndex = m_outerIndex;
        innerIndex = m_innerIndex;
    }

    internal void SetNormal(IwVector3d normal)
    {
        m_normal = normal;
    }

    internal IwVector3d GetNormal()
    {
        return m_normal;
    }

    // Triangulation DecisionNode Value weighs the edge length against deviation from parent normal
    internal double CalculateNodeValue()
    {
        double value = 0.0;
        double avgEdgeLength = GetTriangulationDecisionTree().avgEdgeLength;
        IwTArray<IwPolyVertex> outside = GetTriangulationDecisionTree().outerLoop;
        IwTArray<IwPolyVertex> inside = GetTriangulationDecisionTree().innerLoop;

        IwPolyVertex outerNode = outside[m_outerIndex];
        IwPolyVertex innerNode = inside[m_innerIndex];

        // Length of the rung between this node's outer and inner vertex, not a distance to the
        // parent node.
        double distToParent = outerNode.Point.DistanceBetween(innerNode.Point);

        int parentOuterIndex;
        int parentInnerIndex;
        TriangulationDecisionNode parentNode = (TriangulationDecisionNode)GetParent();
        parentNode.GetIndex(out parentOuterIndex, out parentInnerIndex);

        IwVector3d outerPoint = outside[parentOuterIndex].Point;
        // Edge vector from the parent's outer vertex to the parent's inner vertex.
        IwVector3d parentEndPoint = inside[parentInnerIndex].Point - outerPoint;
        // Stays zero only if both indices differ from the parent's; children made by SubdivideNode
        // change exactly one.
        IwVector3d parentInnerEndPoint = new IwVector3d(0, 0, 0);

        //Check if the parent node stayed on the outsideloop
        if (parentOuterIndex == m_outerIndex)
        {
            parentInnerEndPoint = inside[m_innerIndex].Point;
        }
        //Check if the parent node stayed on the innerloop
        else if (parentInnerIndex == m_innerIndex)
        {
            parentInnerEndPoint = outside[m_outerIndex].Point;
        }
        // Second triangle edge, from the parent's outer vertex to whichever vertex this step
        // added.
        IwVector3d parentInnerDir = parentInnerEndPoint - outerPoint;

        // The * product of the two edges is taken as this node's normal. A near-zero result, from
        // repeated or collinear points, scores 999999 and returns before SetNormal.
        IwVector3d normDir = parentEndPoint * parentInnerDir;
        if (normDir.Length() < 1e-12)
        {
            return 999999;
        }
        SetNormal(normDir);

        // The root's normal is zero from its constructor, so unless SetNormal is called on the
        // root, every child of the root returns 999999 here.
        IwVector3d parentNormal = parentNode.GetNormal();
        if (parentNormal.Length() < 1e-12)
        {
            return 999999;
        }
        double normAngle = normDir.AngleBetweenInDegrees(parentNormal);

        // The penalty grows linearly with the angle: 45 degrees gives 0.5 and 90 degrees gives 1.
        double normalPenalty = normAngle / 90;

        // This is the angle that triangles are currently allowed to deviate by
        if (normAngle > 150) { normalPenalty = 999999; }

        // Example: a rung length of 2 with an average edge length of 1 and a 45 degree turn scores
        // 2 + 0.5 = 2.5.
        double distToParentFactor = distToParent / avgEdgeLength;
        value += distToParentFactor;
        value += normalPenalty;
        return value;
    }

    /// <summary>
    /// GetIndex returns this node's own indices, so each test below reduces to whether the advanced
    /// index was clamped. A child is created only when its index can still move, and up to two
    /// children are returned, the inner-advancing one first.
    /// </summary>
    public override IwTArray<IwDecisionNode> SubdivideNode()
    {
        IwTArray<IwPolyVertex> outside = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyVertex> inside = new IwTArray<IwPolyVertex>();
        outside = GetTriangulationDecisionTree().outerLoop;
        inside = GetTriangulationDecisionTree().innerLoop;

        int outerIndex;
        int innerIndex;
        GetIndex(out outerIndex, out innerIndex);

        // Whether a node advancing along the inner loop is created
        bool createOutside = false;
        // Whether a node advancing along the outer loop is created
        bool createInside = false;

        IwTArray<IwDecisionNode> results = new IwTArray<IwDecisionNode>();
        // Both candidates are built up front; one is dropped when its index cannot advance.
        TriangulationDecisionNode outsideNode = new TriangulationDecisionNode(this, m_tree);
        TriangulationDecisionNode insideNode = new TriangulationDecisionNode(this, m_tree);

        // With a 4-vertex outer loop at outer index 3, the next index clamps back to 3 and no
        // inside node is created.
        int nextOuterIndex = m_outerIndex + 1;
        // Clamp to the last index in the loop
        if (nextOuterIndex > outside.Size - 1)
        {
            nextOuterIndex--;
        }

        int nextInnerIndex = m_innerIndex + 1;
        if (nextInnerIndex > inside.Size - 1)
        {
            nextInnerIndex--;
        }

        if ((m_outerIndex != outerIndex) || (nextInnerIndex != innerIndex))
        {
            outsideNode.setIndex(m_outerIndex, nextInnerIndex);
            createOutside = true;
            double outsideNodeValue = outsideNode.CalculateNodeValue();
            outsideNode.SetValueAndTotalValue(outsideNodeValue);
        }

        if ((nextOuterIndex != outerIndex) || (m_innerIndex != innerIndex))
        {
            insideNode.setIndex(nextOuterIndex, m_innerIndex);
            createInside = true;
            double insideNodeValue = insideNode.CalculateNodeValue();
            insideNode.SetValueAndTotalValue(insideNodeValue);

        }
        if (createOutside)
        {
            results.Add(outsideNode);
        }
        if (createInside)
        {
            results.Add(insideNode);
        }

        return results;
    }
    /// <summary>
    /// True only at the last vertex of both loops, which ends a complete stitching path.
    /// </summary>
    public override bool IsTerminalNode()
    {
        IwTArray<IwPolyVertex> outside = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyVertex> inside = new IwTArray<IwPolyVertex>();
        outside = GetTriangulationDecisionTree().outerLoop;
        inside = GetTriangulationDecisionTree().innerLoop;

        int outsideSize = outside.Size - 1;
        int insideSize = inside.Size - 1;

        if (m_outerIndex == outsideSize && m_innerIndex == insideSize)
        {
            return true;
        }
        return false;
    }
}
