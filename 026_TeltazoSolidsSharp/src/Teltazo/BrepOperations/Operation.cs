using System.ComponentModel;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.BrepOperations;

/// <summary>
/// Enumeration of solid BREP operations
/// </summary>
[PersistedEnum("psiw.brepoperations.operation")]
enum Operation
{
    /// <summary>
    /// No solid operation
    /// </summary>
    None,
    /// <summary>
    /// Find all points that have a maximal coincident distance.
    /// </summary>
    [Description("Find Points of Maximal Coincident Distance")]
    FindPointsOfMaximalCoincidence,
    /// <summary>
    /// Difference operation, A - B.
    /// </summary>
    [Description(("Diff"))]
    Diff,
    /// <summary>
    /// Union operation , A + B
    /// </summary>
    [Description("Union")]
    Union,
    /// <summary>
    /// intersection operation, A &amp; B
    /// </summary>
    [Description("Intersection")]
    Intersection,
    /// <summary>
    /// Has no Description attribute, so UI text built from descriptions will not provide one for
    /// it.
    /// </summary>
    Triangulate
};
