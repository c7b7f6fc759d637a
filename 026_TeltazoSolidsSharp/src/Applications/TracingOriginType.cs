using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// A Tracing Origin point may be a valence 3, valence 5, or boundary vertex.  This type contains this information.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.tracingorigintype")]
enum TracingOriginType
{
    /// <summary>
    /// A valence 3 vertex
    /// </summary>
    Valence3Vertex,
    /// <summary>
    /// A valence 5 vertex
    /// </summary>
    Valence5Vertex,
    /// <summary>
    /// unknown / boundary
    /// </summary>
    Unknown,
};
