/*
 * Reconnects the object ids stored in an animation sequence's tracks after the scene has changed.
 * Refresh keeps each id that still resolves to a live, moveable geometric object. It tries to
 * replace every other id with the one scene object that carries the name saved for it, and returns
 * counts of reconnected, missing and ambiguous ids. The name index and the cross-track conflict
 * set are built lazily, at most once per call, and only when some track needs them. ImportedNames
 * adds generated names for references inside top-level assembly instances, and Descendants and
 * Ancestors walk the node graph for both.
 */
using System.Globalization;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Animation;

public static class AnimationObjectReferences
{
    /// <summary>
    /// With reconnect false, no id is replaced and every unresolved id counts as missing, though
    /// saved names of live ids are still refreshed.
    /// </summary>
    public static Result Refresh(IwAnimationSequence sequence, PlatformContext context, bool reconnect = true)
    {
        ArgumentNullException.ThrowIfNull(sequence);
        ArgumentNullException.ThrowIfNull(context);

        // Lazy caches shared by the local functions below; null means not built yet in this call.
        Dictionary<string, AbsGeometricObject[]>? byName = null;
        Dictionary<Guid, string>? importNames = null;
        HashSet<Guid>? conflictingIds = null;

        void BuildNameLookup()
        {
            if (byName is not null)
            {
                return;
            }

            AbsGeometricObject[] current = Descendants(context.GraphicObjContainer)
                .OfType<AbsGeometricObject>()
                .Where(item => !item.IsDisposed && item.IsMoveable && !string.IsNullOrWhiteSpace(item.Name))
                .ToArray();
            List<(string Name, AbsGeometricObject Object)> values =
                current.Select(item => (item.Name, item)).ToList();
            (string Name, AbsGeometricObject Object)[] imported = ImportedNames(context, current).ToArray();
            values.AddRange(imported);

            // Names are grouped ordinally, so "Bolt" and "bolt" are separate keys, and Distinct
            // keeps an object once even if it arrives under the same name twice.
            byName = values.GroupBy(pair => pair.Name, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Select(pair => pair.Object).Distinct().ToArray(), StringComparer.Ordinal);
            // Imported names are kept for renaming only when exactly one object carries that name.
            importNames = imported
                .Where(pair => byName[pair.Name].Length == 1)
                .ToDictionary(pair => pair.Object.UniqueGUID, pair => pair.Name);
        }

        // Looks across all tracks, not just the current one, so an id cannot be reconnected
        // differently in two tracks.
        void BuildConflictLookup()
        {
            if (conflictingIds is not null)
            {
                return;
            }

            BuildNameLookup();

            // Each pair links an id stored in a track to the object it would resolve to: itself
            // when live, otherwise the unique object bearing its saved name.
            List<(Guid StoredId, Guid CandidateId)> candidates = [];
            foreach (IwAnimationTrack track in sequence.ObjectTracks)
            {
                IReadOnlyDictionary<Guid, string> names = track.ObjectNames;
                foreach (Guid storedId in track.ObjectIds)
                {
                    GraphNode? node = context.GetChildByGuid(storedId);
                    if (node is AbsGeometricObject { IsDisposed: false, IsMoveable: true })
                    {
                        candidates.Add((storedId, storedId));
                        continue;
                    }

                    if (!names.TryGetValue(storedId, out string? name) ||
                        !byName!.TryGetValue(name, out AbsGeometricObject[]? matches) || matches.Length != 1)
                    {
                        continue;
                    }

                    candidates.Add((storedId, matches[0].UniqueGUID));
                }
            }

            // A stored id conflicts when another stored id lands on the same object, such as a
            // missing id named "Bolt" and a live id that already is Bolt.
            conflictingIds = candidates
                .GroupBy(pair => pair.CandidateId)
                .Where(group => group.Select(pair => pair.StoredId).Distinct().Count() > 1)
                .SelectMany(group => group.Select(pair => pair.StoredId))
                .ToHashSet();
            // A stored id also conflicts when tracks saved different names for it and it resolves
            // to different objects.
            conflictingIds.UnionWith(candidates
                .GroupBy(pair => pair.StoredId)
                .Where(group => group.Select(pair => pair.CandidateId).Distinct().Count() > 1)
                .Select(group => group.Key));
        }

        int reconnected = 0;
        int missing = 0;
        int ambiguous = 0;
        foreach (IwAnimationTrack track in sequence.ObjectTracks)
        {
            List<Guid> objectIds = track.ObjectIds;
            // Working copy of the saved names, written back only if it ends up different.
            Dictionary<Guid, string> names = new(track.ObjectNames);
            Dictionary<Guid, Guid> replacements = [];
            HashSet<Guid> existing = [];

            foreach (Guid id in objectIds)
            {
                GraphNode? node = context.GetChildByGuid(id);
                if (node is not AbsGeometricObject element || element.IsDisposed || !element.IsMoveable)
                {
                    continue;
                }

                existing.Add(id);
                // Live ids take their current name, so a later reconnection searches for the
                // latest name.
                names[id] = element.Name ?? string.Empty;
                // References inside an assembly prefer their generated import name, which is the
                // key BuildNameLookup indexes them under.
                if (element is VPGAReferenceObject)
                {
                    BuildNameLookup();
                    if (importNames!.TryGetValue(id, out string? importedName))
                    {
                        names[id] = importedName;
                    }
                }
            }

            // Distinct makes an id listed twice in the track count once.
            foreach (Guid id in objectIds.Where(id => !existing.Contains(id)).Distinct())
            {
                if (!reconnect || !names.TryGetValue(id, out string? name) || string.IsNullOrWhiteSpace(name))
                {
                    missing++;
                    continue;
                }

                BuildNameLookup();
                if (!byName!.TryGetValue(name, out AbsGeometricObject[]? matches))
                {
                    missing++;
                    continue;
                }

                BuildConflictLookup();
                // Several objects with the name, a cross-track conflict, or a target already
                // present in this track all leave the id unresolved.
                if (matches.Length != 1 || conflictingIds!.Contains(id) || existing.Contains(matches[0].UniqueGUID))
                {
                    ambiguous++;
                    continue;
                }

                replacements[id] = matches[0].UniqueGUID;
            }

            // Two missing ids in one track that picked the same object are both dropped, each
            // counted as ambiguous; ToArray lets the dictionary be changed inside the loop.
            foreach (Guid conflicting in replacements
                         .GroupBy(pair => pair.Value)
                         .Where(group => group.Count() > 1)
                         .SelectMany(group => group.Select(pair => pair.Key))
                         .ToArray())
            {
                replacements.Remove(conflicting);
                ambiguous++;
            }

            if (replacements.Count > 0)
            {
                Guid mirrorId = track.MirrorExplodeDriverId;
                // Ids without a replacement map to themselves, so list order and repeats are kept.
                track.ObjectIds = objectIds.Select(id => replacements.GetValueOrDefault(id, id)).ToList();
                // Saved names are re-keyed so they follow the new ids.
                names = names.ToDictionary(
                    pair => replacements.GetValueOrDefault(pair.Key, pair.Key),
                    pair => pair.Value);
                // The mirror explode driver is moved along when its id was one of those replaced.
                if (replacements.TryGetValue(mirrorId, out Guid newMirrorId))
                {
                    track.ObjectTransformSettings.MirrorExplodeDriverId = newMirrorId;
                }

                reconnected += replacements.Count;
            }

            IReadOnlyDictionary<Guid, string> savedNames = track.ObjectNames;
            // Names are written only when the count or any entry differs from what is saved.
            if (names.Count != savedNames.Count || names.Any(pair =>
                    !savedNames.TryGetValue(pair.Key, out string? savedName) || savedName != pair.Value))
            {
                track.SetObjectNames(names);
            }
        }

        // Only a sequence whose grandparent is this context is marked modified.
        if (reconnected > 0 && sequence.Parent?.Parent == context)
        {
            sequence.MarkModified();
        }

        return new Result(reconnected, missing, ambiguous);
    }

    /// <summary>
    /// Yields a generated name for each qualifying reference inside a top-level assembly instance
    /// whose referenced solid lives under the assembly definitions.
    /// </summary>
    private static IEnumerable<(string Name, AbsGeometricObject Object)> ImportedNames(
        PlatformContext context, AbsGeometricObject[] objects)
    {
        VPGAAssemblyDefinitionContainer? definitions = context.GetSingleChild<VPGAAssemblyDefinitionContainer>();
        if (definitions is null)
        {
            yield break;
        }

        HashSet<VPGABrepObject> sources = Descendants(definitions).OfType<VPGABrepObject>().ToHashSet();
        // Top-level means the assembly has a definition id and no ancestor assembly does, so
        // nested instances are reached only through their outermost one.
        IEnumerable<VPGAAssemblyObject> topLevel = objects.OfType<VPGAAssemblyObject>()
            .Where(assembly => assembly.DefinitionId != Guid.Empty && !Ancestors(assembly)
                .OfType<VPGAAssemblyObject>().Any(parent => parent.DefinitionId != Guid.Empty));

        foreach (VPGAAssemblyObject assembly in topLevel)
        {
            HashSet<AbsGeometricObject> seen = [];
            // Counters restart for every top-level assembly, so numbering is local to it.
            Dictionary<string, int> counters = new(StringComparer.Ordinal);
            foreach (VPGAReferenceObject reference in Descendants(assembly).OfType<VPGAReferenceObject>())
            {
                if (reference.ObjectBeingReferenced is not VPGABrepObject source || !sources.Contains(source))
                {
                    continue;
                }

                string name;
                // The first reference to a solid uses its name; later ones become "Ref. basis N",
                // for example "Bolt", then "Ref. Fasteners 1", then "Ref. Fasteners 2" when Bolt's
                // parent is Fasteners.
                if (seen.Add(source))
                {
                    name = source.Name;
                }
                else
                {
                    string? basis = source.Parent?.Name;
                    if (string.IsNullOrWhiteSpace(basis))
                    {
                        basis = source.Name;
                    }

                    if (string.IsNullOrWhiteSpace(basis))
                    {
                        continue;
                    }

                    string prefix = $"Ref. {basis.Trim()} ";
                    // An absent prefix leaves count at 0, so the first duplicate gets 1.
                    counters.TryGetValue(prefix, out int count);
                    counters[prefix] = ++count;
                    name = prefix + count.ToString(CultureInfo.InvariantCulture);
                }

                VPGAAssemblyObject? owner = Ancestors(reference).OfType<VPGAAssemblyObject>().FirstOrDefault();
                // Only references named after their nearest assembly's instance name are yielded,
                // yet seen and the counters have already advanced for skipped ones.
                if (reference.IsMoveable && owner is not null &&
                    reference.Name == owner.InstanceName && !string.IsNullOrWhiteSpace(name))
                {
                    yield return (name, reference);
                }
            }
        }
    }

    /// <summary>
    /// Yields the parent chain nearest first, excluding the node itself.
    /// </summary>
    private static IEnumerable<GraphNode> Ancestors(GraphNode node)
    {
        GraphNode? parent = node.Parent;
        while (parent is not null)
        {
            yield return parent;
            parent = parent.Parent;
        }
    }

    /// <summary>
    /// Depth-first pre-order walk including the root; the visited set stops shared nodes or cycles
    /// from repeating, and a disposed node is skipped along with the children it would push.
    /// </summary>
    private static IEnumerable<GraphNode> Descendants(GraphNode? root)
    {
        if (root == null)
        {
            yield break;
        }

        Stack<GraphNode> pending = new();
        HashSet<GraphNode> visited = new();
        pending.Push(root);
        while (pending.TryPop(out GraphNode? node))
        {
            if (!visited.Add(node) || node.IsDisposed)
            {
                continue;
            }

            yield return node;

            // Pushing children in reverse makes them pop in their original order.
            foreach (GraphNode child in node.GetChildren().Reverse())
            {
                pending.Push(child);
            }
        }
    }

    /// <summary>
    /// Counts per Refresh call; an id is counted once per track it appears in.
    /// </summary>
    public sealed record Result(int Reconnected, int Missing, int Ambiguous);
}
