using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Performance;

public struct IwVertexListRef
{
    /// <summary>
    ///     next point in cached vertex list
    /// </summary>
    public int m_next;

    /// <summary>
    /// Entries link by index through m_next; the UV values are in the face's parameter space.
    /// </summary>
    public IwVertexuse? m_vertexUse;

    /// <summary>
    ///     uv location in face of vertex location
    /// </summary>
    public IwVector2d m_UVPoint;

    /// <summary>
    ///     uv tolerance in face of location, used in projection with tolerance algorithms.
    /// </summary>
    public IwVector2d m_UVTol;
}
