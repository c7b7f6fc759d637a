using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// enumeration of results of a wire-edge classification while refereincing a surface.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.iwwireedgeclassification")]
enum IwWireEdgeClassification
{
    /// <summary>
    /// Unknown is zero and the default; values are saved by ordinal.
    /// </summary>
    Unknown,
    ExteriorEdge,
    InteriorEdge,
    OnEdge
};
