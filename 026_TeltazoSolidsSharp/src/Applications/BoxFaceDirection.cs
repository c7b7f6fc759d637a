using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Enumeration of 6 different axis aligned directions.
/// </summary>
[PersistedEnum("psiw.solidsharp.applications.boxfacedirection")]
enum BoxFaceDirection
{
    /// <summary>
    /// Persisted by ordinal; keep the max and min pairs in this order.
    /// </summary>
    xMax,
    xMin,
    yMax,
    yMin,
    zMax,
    zMin
};
