using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance;

public struct IwCurveListRef
{
    /// <summary>
    /// Index of the next entry, which makes a linked list inside an array.
    /// </summary>
    public int m_next; // next point in cached curve list

    public IwAObject? m_edgeUse;
}
