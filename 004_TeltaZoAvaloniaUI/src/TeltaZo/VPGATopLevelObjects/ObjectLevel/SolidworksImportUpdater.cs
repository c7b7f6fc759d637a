/*
 * Merges a SolidWorks import result into the open platform context by matching each imported body
 * to an earlier linked container through its source object id. Unavailable lists the linked
 * objects that are missing from the new import and whose containers still exist. Apply needs a
 * decision for each of those objects. It then replaces the geometry of matched containers and
 * creates containers for unmatched bodies. If any body fails, it restores the original geometry,
 * color and material flag of existing containers and disposes the new ones. Only after the
 * geometry step succeeds does it write links into the per-source-path document, hide or delete the
 * unavailable containers, and return counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

internal static class SolidworksImportUpdater {
    /// <summary>
    /// Validation runs first, so malformed input throws before any lookup. A link counts only when
    /// its container still resolves, so links emptied by an earlier Delete are never offered again.
    /// </summary>
    internal static IReadOnlyList<SolidworksUnavailableObject> Unavailable(PlatformContext context, SolidworksImportResult imported) {
        Validate(imported);
        SolidworksSourceDocument? document = context.SolidworksImports.FindDocument(imported.SourcePath);
        HashSet<Guid> present = imported.Bodies.Select(body => body.Identity.ObjectId).ToHashSet();
        List<SolidworksUnavailableObject> result = new();
        if(document != null)
            foreach(SolidworksObjectLink link in document.GetChildren<SolidworksObjectLink>()) {
                RealBrepContainer? container = FindContainer(context, link);
                if(!present.Contains(link.SourceObjectId) && container != null)
                    result.Add(new SolidworksUnavailableObject(link.SourceObjectId, container.Name));
            }
        return result;
    }

    internal static SolidworksUpdateCounts Apply(PlatformContext context, PartHistoryContainer selectedPart,
        SolidworksImportResult imported, IReadOnlyDictionary<Guid, SolidworksUnavailableAction> decisions) {
        // Rejects the call when the context is no longer the open one or the selected part is
        // gone.
        if(context.IsDisposed || !ReferenceEquals(Global.OpenContext, context) || selectedPart == null || selectedPart.IsDisposed)
            throw new InvalidOperationException("The destination document or part changed while importing. Please import again.");
        // Recomputed here so that Validate runs and the list matches the current registry. Every
        // unavailable id needs a defined enum value in decisions; extra entries are ignored.
        IReadOnlyList<SolidworksUnavailableObject> unavailable = Unavailable(context, imported);
        foreach(SolidworksUnavailableObject item in unavailable)
            if(!decisions.TryGetValue(item.ObjectId, out SolidworksUnavailableAction decision) || !Enum.IsDefined(decision))
                throw new InvalidOperationException("Choose what to do with every unavailable SolidWorks object before importing.");

        SolidworksImportRegistry registry = context.SolidworksImports;
        SolidworksSourceDocument? document = registry.FindDocument(imported.SourcePath);
        // A part recorded by an earlier import of the same source wins over selectedPart while it
        // still resolves, so repeat imports land in the same part.
        PartHistoryContainer? destination = document?.TargetPartId is Guid targetId && targetId != Guid.Empty
            ? context.GetChildByGuid(targetId) as PartHistoryContainer : null;
        destination ??= selectedPart;

        Dictionary<Guid, SolidworksObjectLink> links = new();
        if(document != null)
            foreach(SolidworksObjectLink link in document.GetChildren<SolidworksObjectLink>())
                links.Add(link.SourceObjectId, link);
        List<RealBrepContainer> createdContainers = new();
        List<(SolidworksImportedBody Body, RealBrepContainer Container)> applied = new();
        List<(RealBrepContainer Container, IwBrep OriginalBrep, IwColor OriginalColor,
            bool OriginalDisplayMaterials)> changedBeforeTransaction = new();
        HashSet<RealBrepContainer> changed = new();
        int updated = 0;
        try {
            // First pass copies the brep, color and material flag of every existing matched
            // container before anything changes, so the catch block has originals to restore.
            foreach(SolidworksImportedBody body in imported.Bodies) {
                RealBrepContainer? container = links.TryGetValue(body.Identity.ObjectId, out SolidworksObjectLink? link)
                    ? FindContainer(context, link) : null;
                if(container == null)
                    continue;
                changedBeforeTransaction.Add((container, new IwBrep(container.PartBrepObject.Brep),
                    container.PartBrepObject.ObjectColor, container.PartBrepObject.DisplayMaterials));
            }
            foreach(SolidworksImportedBody body in imported.Bodies) {
                RealBrepContainer? container = links.TryGetValue(body.Identity.ObjectId, out SolidworksObjectLink? link)
                    ? FindContainer(context, link) : null;
                // A body with no link, or whose link's container is gone, gets a new container in
                // the destination part.
                bool added = container == null;
                if(container == null) {
                    container = new RealBrepContainer(destination);
                    createdContainers.Add(container);
                    // The name is made unique in the context, and the brep object's name is
                    // derived from it.
                    container.Name = context.GetUniqueName(body.Name);
                    container.PartBrepObject.Name = container.Name + " Brep";
                } else { changed.Add(container); updated++; }
                VPGARealBrepObject brepObject = container.PartBrepObject;
                // DisplayMaterials is read before the brep is replaced and written back
                // afterwards, but only for existing containers, so an updated container keeps its
                // setting.
                bool displayMaterials = brepObject.DisplayMaterials;
                brepObject.BrepExec.ClearSelection();
                brepObject.Brep = body.TakeBrep();
                if(!added) brepObject.DisplayMaterials = displayMaterials;
                if(body.Color is IwColor bodyColor) brepObject.ObjectColor = bodyColor;
                if(added) {
                    brepObject.SurfaceInfoDisplay = SurfaceDisplayType.CurveCurvature;
                    brepObject.HideEdges = false;
                    IwAxis2Placement placement = IwAxis2Placement.Identity;
                    // Sets the pivot of a new object to the center of its local bounding box
                    // (parameters 0.5, 0.5, 0.5).
                    placement.Translate(brepObject.LocalBoundingBox.Evaluate(0.5, 0.5, 0.5));
                    brepObject.NodePivotPlacement = placement;
                }
                applied.Add((body, container));
            }
        } catch {
            // Restores only containers in changed, which are the ones the second pass reached. It
            // assigns a fresh copy because the finally block disposes the snapshots. New
            // containers are disposed and the exception is rethrown.
            foreach((RealBrepContainer container, IwBrep brep, IwColor color, bool displayMaterials) in changedBeforeTransaction.Where(item => changed.Contains(item.Container))) {
                container.PartBrepObject.Brep = new IwBrep(brep);
                container.PartBrepObject.ObjectColor = color;
                container.PartBrepObject.DisplayMaterials = displayMaterials;
            }
            foreach(RealBrepContainer container in createdContainers) container.Dispose();
            throw;
        } finally {
            // Snapshot breps are disposed on both success and failure.
            foreach(var original in changedBeforeTransaction) original.OriginalBrep.Dispose();
        }
        // The link document is created only once all geometry has been applied, so a failed import
        // leaves the registry untouched.
        document ??= new SolidworksSourceDocument(registry) {
            SourcePath = imported.SourcePath, Name = imported.DocumentTitle
        };
        document.TargetPartId = destination.UniqueGUID;
        foreach((SolidworksImportedBody body, RealBrepContainer container) in applied) {
            if(!links.TryGetValue(body.Identity.ObjectId, out SolidworksObjectLink? link)) {
                link = new SolidworksObjectLink(document) { SourceObjectId = body.Identity.ObjectId };
                links.Add(link.SourceObjectId, link);
            }
            // A body that reappears after an import hid it becomes visible again. Objects the user
            // hid stay hidden because HiddenByImport is false for them.
            if(link.HiddenByImport) container.IsNodeVisible = true;
            link.HiddenByImport = false;
            link.ContainerId = container.UniqueGUID;
            link.Name = body.Name;
            link.ComponentIdPath = body.Identity.ComponentIdPath;
            link.PersistentReference = body.Identity.PersistentReference;
        }
        int hidden = 0, deleted = 0;
        foreach(SolidworksUnavailableObject item in unavailable) {
            // Unavailable was built from these links with resolved containers, so the indexer and
            // the null-forgiving operator depend on that.
            SolidworksObjectLink link = links[item.ObjectId];
            RealBrepContainer container = FindContainer(context, link)!;
            switch(decisions[item.ObjectId]) {
                case SolidworksUnavailableAction.Hide:
                    // Records the hide only if the object was visible; a container that was
                    // already hidden is not marked, so a later reappearance will not unhide it.
                    link.HiddenByImport |= container.IsNodeVisible;
                    container.IsNodeVisible = false;
                    hidden++;
                    break;
                case SolidworksUnavailableAction.Delete:
                    // The container is removed and disposed, but the link is kept with an empty
                    // ContainerId so FindContainer returns null and the object is not reported
                    // again.
                    context.ObjectExec?.RemoveObject(container.PartBrepObject);
                    context.ObjectExec?.RemoveObject(container);
                    container.Dispose();
                    link.ContainerId = Guid.Empty;
                    link.HiddenByImport = false;
                    deleted++;
                    break;
            }
        }
        context.IsContextModified = true;
        // Created is the number of new containers; updated counts reused containers.
        return new SolidworksUpdateCounts(createdContainers.Count, updated, hidden, deleted);
    }

    private static RealBrepContainer? FindContainer(PlatformContext context, SolidworksObjectLink link) =>
        link.ContainerId == Guid.Empty ? null : context.GetChildByGuid(link.ContainerId) as RealBrepContainer;

    /// <summary>
    /// Requires a non-blank source path. Each body needs a brep, an identity, a non-empty object id
    /// and the same source path (compared case-insensitively), and ids must be unique.
    /// </summary>
    private static void Validate(SolidworksImportResult imported) {
        if(string.IsNullOrWhiteSpace(imported.SourcePath)) throw new InvalidDataException("The import has no source document path.");
        HashSet<Guid> identifiers = new();
        foreach(SolidworksImportedBody body in imported.Bodies)
            if(body.Brep == null || body.Identity == null || body.Identity.ObjectId == Guid.Empty
                || !string.Equals(body.Identity.SourcePath, imported.SourcePath, StringComparison.OrdinalIgnoreCase)
                || !identifiers.Add(body.Identity.ObjectId))
                throw new InvalidDataException("The import contains missing or duplicate body identities. No objects were changed.");
    }
}
