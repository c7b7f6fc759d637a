/*
 * Holds one link from an IwOccTreeNode to an adjacent IwOccTreeNode, plus the IwOccSideType the
 * link propagates from.
 */
namespace Teltazo.SolidsApplications
{
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.SubD;
    public struct IwOccTreeAdjacency
    {
        public IwOccTreeNode m_fromNode;
        public IwOccTreeNode m_adjacentNode;
        public IwOccSideType m_sidePropigationFrom;

        public IwOccTreeAdjacency(IwOccTreeNode fromNode, IwOccTreeNode toNode, IwOccSideType position)
        {
            m_fromNode = fromNode;
            m_adjacentNode = toNode;
            m_sidePropigationFrom = position;
        }
    }
}
