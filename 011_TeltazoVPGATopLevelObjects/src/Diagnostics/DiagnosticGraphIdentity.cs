/*
 * Records the identities of graph nodes that a command creates, and imposes them again when the
 * command is replayed. Capture lists each node missing from a pre-command set by its path, runtime
 * type name, name and optional mesh face-group GUID. Bind pairs the newly created nodes with those
 * records by index, then overwrites their GUIDs and names. Capture and Bind must therefore list
 * the created nodes in the same order. VerifyMoves checks that recorded relocations happened
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

public sealed record DiagnosticGraphIdentity(
    string Path,
    string Type,
    string Name)
{
    public Guid? MeshFaceGroupId { get; init; }

    /// <summary>
    /// Reads the face-group GUID from either face-group node kind. Other node types and Guid.Empty
    /// give null.
    /// </summary>
    private static Guid? FaceGroupId(GraphNode node) =>
        ((node as MeshFaceGroupContainerCmd)?.FaceGroupGUID ??
         (node as VPGAMeshFaceGroupObject)?.GuidOfFaceGroup) is { } id && id != Guid.Empty
            ? id
            : null;

    public static void VerifyMoves(
        PlatformContext context,
        DiagnosticGraphMove[]? expected)
    {
        if (expected is null)
            return;

        foreach (var move in expected)
        {
            var before = AssemblyObjectPath.Parse(move.Before);
            var after = AssemblyObjectPath.Parse(move.After);
            var node = after.Resolve(context);
            // A move passes only if the paths differ and both end in the same final GUID. The new
            // path must also resolve to a node of the recorded type, and the old path must no
            // longer resolve to that node.
            if (move.Before == move.After ||
                before.Steps.Last() != after.Steps.Last() ||
                node is null ||
                node.GetType().FullName != move.Type ||
                before.Resolve(context) == node)
            {
                throw new InvalidDataException(
                    "Command did not reproduce its recorded history movement: " +
                    move.After);
            }
        }
    }

    /// <summary>
    /// Temporary brep objects are excluded, so they never count as created nodes or as used GUIDs.
    /// </summary>
    public static GraphNode[] Nodes(PlatformContext context) =>
        context.GetChildrenRecursive<GraphNode>()
            .Where(n => n is not VPGATemporaryBrepObject)
            .ToArray();

    public static DiagnosticGraphIdentity[] Capture(
        PlatformContext context,
        ISet<GraphNode> before) =>
        Nodes(context)
            .Where(n => !before.Contains(n))
            .Select(n => new DiagnosticGraphIdentity(
                AssemblyObjectPath.FromNode(n).ToString(),
                n.GetType().FullName!,
                n.Name) { MeshFaceGroupId = FaceGroupId(n) })
            .ToArray();

    public static void Bind(
        PlatformContext context,
        ISet<GraphNode> before,
        DiagnosticGraphIdentity[]? expected)
    {
        if (expected is null)
            return;

        // A count mismatch throws before any identity is changed.
        var created = Nodes(context).Where(n => !before.Contains(n)).ToArray();
        if (created.Length != expected.Length)
            throw new InvalidDataException(
                "Created graph node count differs: " +
                created.Length + " versus " + expected.Length);
        // Face groups are looked up before any GUID is rewritten. Entries are null for other node
        // types.
        var targets = created.Select(node =>
            (node as MeshFaceGroupContainerCmd)?.GetMeshFaceGroup() ??
            (node as VPGAMeshFaceGroupObject)?.GetMeshFaceGroup())
            .ToArray();
        // This set starts with the GUIDs of the pre-existing nodes. A replayed GUID therefore
        // cannot reuse one of them, or one assigned earlier in this loop.
        var usedGuids = Nodes(context).Where(before.Contains)
            .Select(n => n.UniqueGUID).ToHashSet();
        for (var i = 0; i < created.Length; i++)
        {
            if (created[i].GetType().FullName != expected[i].Type)
                throw new InvalidDataException(
                    "Created graph node type differs: " + expected[i].Path);
            // The last path step is the node's own GUID: a recorded path ending in G gives the
            // created node the GUID G.
            var guid = AssemblyObjectPath.Parse(expected[i].Path).Steps.Last();
            if (!usedGuids.Add(guid))
                throw new InvalidDataException(
                    "Duplicate replay node identity: " + guid);
            created[i].UniqueGUID = guid;
            created[i].Name = expected[i].Name;
            if (expected[i].MeshFaceGroupId is { } face)
            {
                if (face == Guid.Empty || targets[i] is null)
                    throw new InvalidDataException(
                        "Created mesh face-group identity cannot be resolved: " +
                        expected[i].Path);
                // The face group and the node's reference to it both receive the recorded GUID, so
                // they stay linked.
                targets[i]!.UniqueGUID = face;
                if (created[i] is MeshFaceGroupContainerCmd cmd)
                    cmd.FaceGroupGUID = face;
                else if (created[i] is VPGAMeshFaceGroupObject obj)
                    obj.GuidOfFaceGroup = face;
                else
                    throw new InvalidDataException(
                        "Unexpected mesh face-group identity on " +
                        expected[i].Path);
            }
        }
    }
}
