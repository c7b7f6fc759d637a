/*
 * Flattens an assembly tree into a list of command and geometry entries, plus the nested
 * subassemblies that hold more than one counted object. It then gives each node whose trimmed name
 * is shared, ignoring case, a unique numbered display name. Static helpers check visibility and
 * build a root-first ownership path by walking up through parents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

internal sealed class AssemblySceneProjection
{
    public List<GraphNode> Entries { get; } = new();
    public List<VPGAAssemblyObject> Subassemblies { get; } = new();
    private readonly Dictionary<GraphNode, string> displayNames = new();

    public AssemblySceneProjection(VPGAAssemblyObject root)
    {
        // Collect must run first, because AssignDisplayNames reads the lists it fills.
        Collect(root, root);
        AssignDisplayNames(root);
    }

    internal string DisplayName(GraphNode node)
        => displayNames.TryGetValue(node, out string? value) ? value : node.Name?.Trim() ?? string.Empty;

    // GraphNode names frequently repeat. Numbered suffixes keep identical entries
    // distinguishable.
    private void AssignDisplayNames(VPGAAssemblyObject root)
    {
        GraphNode[] allNodes = new GraphNode[] { root }.Concat(Entries).Concat(Subassemblies).ToArray();
        Dictionary<string, int> counts = allNodes
            .GroupBy(node => node.Name?.Trim() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        HashSet<string> used = new HashSet<string>(allNodes.Select(node => node.Name?.Trim() ?? string.Empty), StringComparer.OrdinalIgnoreCase);

        foreach (GraphNode node in allNodes)
        {
            string name = node.Name?.Trim() ?? string.Empty;
            if (counts[name] < 2) continue;

            int ordinal = 0;
            string candidate;
            // Example: three nodes named Bolt become Bolt [1], Bolt [2] and Bolt [3]. If another
            // node is already named Bolt [1], the ordinals skip ahead to the next free suffix,
            // because used starts out holding every plain name.
            do { candidate = $"{name} [{++ordinal}]"; }
            while (!used.Add(candidate));
            displayNames[node] = candidate;
        }
    }

    private int Collect(VPGAAssemblyObject assembly, VPGAAssemblyObject root)
    {
        // Captured before recursing, so this assembly is inserted ahead of any subassemblies found
        // beneath it.
        int startIndex = Subassemblies.Count;
        int count = 0;
        foreach (GraphNode child in assembly.GetChildren())
        {
            if (child is VPGAAssemblyObject childAssembly) count += Collect(childAssembly, root);
            else if (child is AbstractTopLevelCommand || child is AbsGeometricObject)
            {
                Entries.Add(child);
                count += CountObjects(child);
            }
        }
        // The root is never listed, and an assembly holding at most one counted object is not
        // listed either.
        if (!ReferenceEquals(assembly, root) && count > 1) Subassemblies.Insert(startIndex, assembly);
        return count;
    }

    private static int CountObjects(GraphNode node)
    {
        // Construction planes and lines are not counted.
        if (node is VPGAConstructionPlane or VPGAConstructionLine) return 0;
        if (node is AbsGeometricObject && node is not VPGAAssemblyObject) return 1;
        // Other nodes, such as commands, count the objects beneath them.
        return node.GetChildren().Sum(CountObjects);
    }

    internal static bool IsVisible(GraphNode node)
    {
        // One hidden or suppressed ancestor hides the node.
        for (GraphNode? current = node; current != null; current = current.Parent)
            if (!current.IsNodeVisible || current.IsNodeSuppressed) return false;
        return true;
    }

    internal static string OwnershipPath(GraphNode node, VPGAAssemblyObject root)
    {
        Stack<string> reversed = new Stack<string>();
        // The walk stops after adding root, or at the top of the tree if root is not an ancestor.
        // The stack reverses the order so the path reads root first.
        for (GraphNode? current = node; current != null; current = current.Parent)
        {
            reversed.Push(current.Name);
            if (ReferenceEquals(current, root)) break;
        }
        return string.Join(" / ", reversed);
    }
}
