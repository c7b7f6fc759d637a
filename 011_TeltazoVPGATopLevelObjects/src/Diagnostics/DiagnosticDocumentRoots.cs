/*
 * Reconciles the assembly-definition container identity that a recorded script uses with the
 * container in the replay document. PrepareAssemblyDefinitions looks at every entry in advance. It
 * gathers the roots that events name and the containers that ImportFile results created, and
 * accepts at most one. It maps that one to the document's existing container id or to a new id,
 * and records the result in identities and known. Map translates each entry's material and
 * assembly-definition roots through a replay mapping. EnsureAssemblyDefinitions makes the
 * document's container match an entry's root, either by creating the container or by relabelling
 * an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using static System.Guid;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Keeps persistent roots created outside command tools stable.</summary>
static class DiagnosticDocumentRoots
{
    /// <summary>Chooses one root before planned commands create imported or derived geometry.</summary>
    internal static void PrepareAssemblyDefinitions(
        IEnumerable<DiagnosticSessionEvent> operations,
        PlatformContext context,
        Dictionary<Guid, Guid> identities,
        Dictionary<string, string?> known
    )
    {
        // The array is walked twice, once by the query and once by the loop at the end, so both
        // passes work on the same entry objects.
        var entries = operations.ToArray();
        // Each ImportFile entry that has an extension result is read as an import journal result.
        // The last path step of every created container object is that container's id.
        var imported = from entry in entries
                       where entry.Operation == "ImportFile" && entry.ExtensionResult is not null
                       from identity in JsonSerializer.Deserialize<DiagnosticImportJournal.Result>(entry.ExtensionResult.Value).Created
                       where identity.Type == typeof(VPGAAssemblyDefinitionContainer).FullName
                       select AssemblyObjectPath.Parse(identity.Path).Steps.Last();
        // Empty ids are dropped, so entries that never touched the container do not count. For
        // example, event roots {Empty, A, A} plus an imported A reduce to [A].
        var event_roots = (from entry in entries select entry.AssemblyDefinitionsRootId).Concat(imported)
            .Distinct().Where(id => id != Empty).ToArray();
        // Two distinct non-empty roots, such as A and B, would need two containers, and replay
        // maps them onto one document root.
        if (event_roots.Length > 1)
        {
            throw new InvalidDataException("The script changes its assembly-definition container identity.");
        }
        if (event_roots.Length is 0)
        {
            return;
        }

        var existing = context.GetSingleChild<VPGAAssemblyDefinitionContainer>();
        // The document's existing container keeps its id. A new Guid is used only when the
        // document has no container.
        var root = existing?.UniqueGUID ?? NewGuid();
        identities[event_roots[0]] = root;
        // The key joins the context id and the root id, each in "N" format (32 hex digits without
        // hyphens), with a slash.
        known[$"{context.UniqueGUID:N}/{root:N}"] = typeof(VPGAAssemblyDefinitionContainer).FullName;
        // Every entry gets the single root, including entries that recorded Empty. This way the
        // container is ensured before the first entry runs, whichever entry first used it.
        foreach (var entry in entries)
        {
            entry.AssemblyDefinitionsRootId = event_roots[0];
        }
    }

    /// <summary>Translates document roots inside entries to replay identities.</summary>
    internal static void Map(
        DiagnosticSessionEvent entry,
        DiagnosticReplayMapping map
    )
    {
        entry.MaterialRootId = map.MapId(entry.MaterialRootId);
        entry.AssemblyDefinitionsRootId = map.MapId(
            entry.AssemblyDefinitionsRootId
        );
    }

    /// <summary>Creates the saved container root when a replay needs it.</summary>
    internal static void EnsureAssemblyDefinitions(
        PlatformContext context,
        DiagnosticSessionEvent entry
    )
    {
        // An entry whose root is Empty does not need the container, so the document is left
        // untouched.
        if (entry.AssemblyDefinitionsRootId == Empty)
        {
            return;
        }

        var root = context.GetSingleChild<VPGAAssemblyDefinitionContainer>();
        if (root is null)
        {
            // With no container in the document, one is created for the context and carries the
            // entry's root id.
            new VPGAAssemblyDefinitionContainer(context)
            { UniqueGUID = entry.AssemblyDefinitionsRootId };
        }
        else if (root.UniqueGUID != entry.AssemblyDefinitionsRootId)
        {
            // An empty container can take the new id without losing anything. A container with
            // children means the document changed after the roots were chosen.
            if (root.GetChildren().Any())
            {
                throw new InvalidDataException(
                    "The document's assembly-definition container changed after script validation."
                );
            }
            root.UniqueGUID = entry.AssemblyDefinitionsRootId;
        }
    }
}
