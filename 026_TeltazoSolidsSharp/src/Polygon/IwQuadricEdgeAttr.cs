/*
 * Keeps a cost value and a candidate point for one polygon edge. It orders these records by cost
 * alone, so a sorted collection can rank edges, and SetPoint and GetPoint hold the point in the
 * meantime.
 */
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.SolidsSharp.Polygon;

internal class IwQuadricEdgeAttr : IwAttribute, IComparable
{
    internal IwPolyEdge OwningEdge { get; set; }
    private double m_error;
    /// <summary>
    /// Stays zero until SetPoint stores a value.
    /// </summary>
    private IwVector3d m_newPoint = IwVector3d.Zero;
    internal IwQuadricEdgeAttr(int lAttributeID,
        IwPolyEdge owningEdge,
        IwAttributeBehaviorType eBehavior =
                IwAttributeBehaviorType.Copy)
        : base(lAttributeID, eBehavior)
    {
        OwningEdge = owningEdge;
    }
    /// <summary>
    /// Ordering uses only Error, so two records with equal Error compare as equal even when they
    /// belong to different edges.
    /// </summary>
    public int CompareTo(object? otherQuadricEdgeAttr)
    {
        IwQuadricEdgeAttr other = (IwQuadricEdgeAttr)otherQuadricEdgeAttr!;
        return Error.CompareTo(other.Error);
    }

    internal void SetPoint(IwVector3d newPoint)
    {
        m_newPoint = newPoint;
    }
    internal IwVector3d GetPoint()
    {
        return m_newPoint;
    }

    internal double Error
    {
        set { m_error = value; }
        get { return m_error; }
    }
    public override string ToString()
    {
        StringBuilder theStringBuilder = new();
        theStringBuilder.AppendFormat("Edge = {0}, Error= {1}",
            OwningEdge.UniqueId, Error);
        return theStringBuilder.ToString();
    }
}
