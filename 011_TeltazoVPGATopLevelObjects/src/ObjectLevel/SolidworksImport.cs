/*
 * Keeps a persisted node tree of SolidWorks imports: one registry holds a source-document node per
 * imported file, and each document holds link nodes for its imported bodies or components. The
 * registry looks up documents by path and flattens every link into identity records. All three
 * node types turn off selection and name editing.
 */
#nullable enable
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

/// <summary>
///     Identifies one imported SolidWorks body or component.
/// </summary>
public sealed record SolidworksBodyIdentity(
    string SourcePath,
    Guid ObjectId,
    string ComponentIdPath,
    string PersistentReference);

[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.objectlevel.solidworksimportregistry", 1)]
public sealed class SolidworksImportRegistry : GraphNode
{
    public SolidworksImportRegistry() : this(null) { }

    public SolidworksImportRegistry(GraphNode? parent) : base(parent)
    {
        Name = "SolidWorks imports";
        IsNodeSelectable = false;
        IsNodeNameEditable = false;
    }

    /// <summary>
    /// Matches paths ignoring case and returns the first matching child, or null if there is none.
    /// </summary>
    public SolidworksSourceDocument? FindDocument(string sourcePath)
    {
        foreach (var document in GetChildren<SolidworksSourceDocument>())
        {
            if (string.Equals(document.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                return document;
            }
        }
        return null;
    }

    /// <summary>
    /// Record order follows the order in which documents and links are enumerated. ContainerId and
    /// HiddenByImport are not carried into the records.
    /// </summary>
    public IReadOnlyList<SolidworksBodyIdentity> Snapshot()
    {
        var bodies = new List<SolidworksBodyIdentity>();
        foreach (var document in GetChildren<SolidworksSourceDocument>())
        {
            foreach (var link in document.GetChildren<SolidworksObjectLink>())
            {
                bodies.Add(new SolidworksBodyIdentity(
                    document.SourcePath,
                    link.SourceObjectId,
                    link.ComponentIdPath,
                    link.PersistentReference));
            }
        }
        return bodies.AsReadOnly();
    }
}

[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.objectlevel.solidworkssourcedocument", 1)]
public sealed class SolidworksSourceDocument : GraphNode
{
    /// <summary>
    /// The numbers passed to PersistedField key each stored field within contract version 1.
    /// </summary>
    [field: PersistedField(1)] public string SourcePath { get; set; } = "";
    [field: PersistedField(2)] public Guid TargetPartId { get; set; }

    public SolidworksSourceDocument() : this(null) { }

    public SolidworksSourceDocument(GraphNode? parent) : base(parent)
    {
        IsNodeSelectable = false;
        IsNodeNameEditable = false;
    }
}

[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.objectlevel.solidworksobjectlink", 1)]
public sealed class SolidworksObjectLink : GraphNode
{
    /// <summary>
    /// ContainerId and HiddenByImport are stored on the link but appear only here, not in the
    /// identity records.
    /// </summary>
    [field: PersistedField(1)] public Guid SourceObjectId { get; set; }
    [field: PersistedField(2)] public Guid ContainerId { get; set; }
    [field: PersistedField(3)] public string ComponentIdPath { get; set; } = "";
    [field: PersistedField(4)] public string PersistentReference { get; set; } = "";
    [field: PersistedField(5)] public bool HiddenByImport { get; set; }

    public SolidworksObjectLink() : this(null) { }

    public SolidworksObjectLink(GraphNode? parent) : base(parent)
    {
        IsNodeSelectable = false;
        IsNodeNameEditable = false;
    }
}
