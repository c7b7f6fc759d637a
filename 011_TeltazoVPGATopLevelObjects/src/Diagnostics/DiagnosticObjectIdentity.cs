using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Complete absolute topology of a document captured immediately before a model
/// operation.  Replay creates using the same identities and destroys anything
/// left outside this list.
/// </summary>
public sealed class DiagnosticObjectIdentity
{
    /// <summary>
    /// Occurrence path string; capture sorts on it ordinally, so it is the comparison key.
    /// </summary>
    public string? Path { get; set; }
    /// <summary>
    /// Full runtime type name, compared as text.
    /// </summary>
    public string? Type { get; set; }
    /// <summary>
    /// Filled by DiagnosticConstructionPlanes.StandardName for each captured node.
    /// </summary>
    public string? StandardConstructionPlaneName { get; set; }

    /// <summary>
    /// Temporary B-rep objects are skipped, so they are never kept or destroyed by replay. The
    /// ordinal sort by path makes two captures of the same tree compare element by element.
    /// </summary>
    internal static DiagnosticObjectIdentity[] Capture(PlatformContext document)
        => document.GetChildrenRecursive<AbsGeometricObject>()
            .Where(n => n is not VPGATemporaryBrepObject)
            .Select(n => new DiagnosticObjectIdentity
            {
                Path = n.OccurrencePath.ToString(),
                Type = n.GetType().FullName,
                StandardConstructionPlaneName = DiagnosticConstructionPlanes.StandardName(n),
            })
            .OrderBy(n => n.Path, StringComparer.Ordinal)
            .ToArray();
}
