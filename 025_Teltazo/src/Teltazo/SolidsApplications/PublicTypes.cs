/*
 * Declares tracing origin kinds (valence-3 vertex, valence-5 vertex or unknown) and brep entity
 * kinds (none, face, edge or vertex).
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    public enum TracingOriginType
    {
        Valence3Vertex,
        Valence5Vertex,
        Unknown
    }

    internal enum IwBrepEntityType
    {
        None,
        Face,
        Edge,
        Vertex,
    }
}
