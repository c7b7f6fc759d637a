/*
 * Declares how a wire edge can be classified (exterior, interior, on an edge or unknown), and a
 * loop type that is either none or star-shaped.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Intersection;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.BrepWireframe;

namespace Teltazo.SolidsApplications
{
    internal enum IwWireEdgeClassification
    {
        Unknown,
        ExteriorEdge,
        InteriorEdge,
        OnEdge
    }
    internal enum TypeOfLoop
    {
        None,
        StarShaped
    }
}
