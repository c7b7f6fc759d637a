using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Maps recorded identifiers and paths to replay identifiers and paths.</summary>
public sealed class DiagnosticReplayMapping
{
    /// <summary>
    /// The mapping only forwards to these delegates; the replay session that builds it owns the
    /// real lookup and allocation logic.
    /// </summary>
    private readonly Func<string, string> mapPath;
    private readonly Func<Guid, Guid> mapId;
    private readonly Action<Guid> newIdentity;
    private readonly Action<string, string?> requirePath;
    /// <summary>
    /// Shared with the creator, so AddKnown and RemoveKnown change the session's own path table,
    /// not a copy.
    /// </summary>
    private readonly Dictionary<string, string> known;

    /// <summary>Gets the replay context.</summary>
    public PlatformContext Context { get; }
    /// <summary>Gets identifiers allocated for this replay.</summary>
    public IReadOnlyDictionary<Guid, Guid> Identities { get; }

    internal DiagnosticReplayMapping(PlatformContext context, Dictionary<Guid, Guid> identities, Func<string, string> mapPath, Func<Guid, Guid> mapId, Action<Guid> newIdentity, Action<string, string?> requirePath, Dictionary<string, string> known)
    { Context = context; Identities = identities; this.mapPath = mapPath; this.mapId = mapId; this.newIdentity = newIdentity; this.requirePath = requirePath; this.known = known; }

    /// <summary>Maps one recorded absolute path.</summary>
    public string MapPath(string path) => mapPath(path);
    /// <summary>Maps one recorded identifier.</summary>
    public Guid MapId(Guid id) => mapId(id);
    /// <summary>Registers an identifier created by the current adapter operation.</summary>
    public void NewIdentity(Guid id) => newIdentity(id);
    /// <summary>Creates container objects required by a recorded path.</summary>
    public void RequirePath(string path, string? type = null) => requirePath(path, type);
    /// <summary>Adds a path already known to the replay session.</summary>
    public void AddKnown(string path, string type) => known[path] = type;
    /// <summary>Removes a path and its descendants from the known-path set.</summary>
    public void RemoveKnown(string path)
    {
        // The "/" suffix limits removal to whole segments: removing "a/b" drops "a/b" and "a/b/c"
        // but keeps "a/bc". ToArray snapshots the keys so removal does not disturb the
        // enumeration.
        foreach (var key in known.Keys.Where(k => k == path || k.StartsWith(path + "/", StringComparison.Ordinal)).ToArray())
            known.Remove(key);
    }
}
