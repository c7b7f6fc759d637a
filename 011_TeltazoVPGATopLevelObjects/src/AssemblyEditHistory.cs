/*
 * Records structural edits to one assembly's scene graph as full before/after snapshots of every
 * node under the graphic container, along with the active part and edit objects. Execute runs an
 * action between two captures and pushes the pair onto the undo stack. Undo and Redo detach and
 * disconnect every node either side mentions, then rebuild the tree and links from the stored
 * snapshot. Both are offered only while a fresh capture exactly matches the side the top entry
 * expects, so any change made outside the history blocks them.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects.Diagnostics;
namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Saves and restores the mutable structure of one assembly's scene graph.
///
/// Commands mutate real SolidsSharp nodes rather than rebuilding trees from
/// screen state. The history therefore saves the small graph edits
/// the operation makes. Validation caches are cleared and recomputed on every
/// transition instead of being copied around.
/// </summary>
public sealed class AssemblyEditHistory : IDisposable {
    /// <summary>
    /// One node's position and properties. Matrix is null for nodes that are not geometry, and
    /// Layout falls back to 0 for nodes that are not assembly objects.
    /// </summary>
    private sealed record State(GraphNode Node, GraphNode Parent, int Index,
                                double[]? Matrix, AssemblyTransformLayout Layout,
                                double[]? Restore, string Name, bool Visible,
                                Link[] Inputs, Link[] Outputs);

	/// <summary>
	/// For an input, Node is the source feeding this node. For an output, Node is the consumer that
	/// receives this node under Name.
	/// </summary>
	sealed record Link(GraphNode Node, string Name);

    sealed record EditingState(PartHistoryContainer ActivePart,
                               AbsGeometricObject? EditObject,
                               AbsGeometricObject? PersistentEditObject);

    /// <summary>
    /// Before and After are ordered snapshots of the whole tree, taken by Capture before and after
    /// the action.
    /// </summary>
    sealed record Edit(State[] Before, State[] After,
                       EditingState BeforeEditing, EditingState AfterEditing);

    readonly PlatformContext context;
    readonly Stack<Edit> undo = new();
    readonly Stack<Edit> redo = new();

    // Every node seen on either side of a recorded edit. Nodes left detached
    // from the tree are disposed together with the history.
    readonly HashSet<GraphNode> retained = new();

    public AssemblyEditHistory(PlatformContext context) => this.context = context;

    /// <summary>
    /// Walks the tree depth-first in pre-order, so each parent's state comes before its children.
    /// Siblings appear in increasing Index order, which Restore relies on when it reinserts them.
    /// </summary>
    State[] Capture()
    {
        List<State> states = new();
        void Walk(GraphNode parent)
        {
            int index = 0;
            foreach (GraphNode child in parent.GetChildren())
            {
                states.Add(new State(child, parent, index++,
                    child is AbsGeometricObject geometry
                        ? AssemblyTransforms.Pack(geometry.LocalTransformMatrix) : null,
                    (child as VPGAAssemblyObject)?.StoredTransformLayout ?? 0,
                    (child as VPGAAssemblyObject)?.HierarchyRestoreTransform?.ToArray(),
                    child.Name, child.IsNodeVisible, InputLinks(child), OutputLinks(child)));
                Walk(child);
            }
        }
        Walk(context.GraphicObjContainer);
        return states.ToArray();
    }

    /// <summary>
    /// An edit object counts only if it is undisposed and present in the given snapshot; otherwise
    /// it is stored as null.
    /// </summary>
    EditingState CaptureEditingState(State[] scene)
    {
        HashSet<GraphNode> live = scene.Select(s => s.Node).ToHashSet();
        AbsGeometricObject? Live(AbsGeometricObject? node)
            => node is null || node.IsDisposed || !live.Contains(node) ? null : node;
        var container = context.GraphicObjContainer;
        return new EditingState(context.ActivePart,
            Live(container.EditObject), Live(container.PersistentEditObject));
    }

    void RestoreEditingState(EditingState state)
    {
        var container = context.GraphicObjContainer;
        // Compared before assignment so the UI is notified only when the edit object actually
        // changes.
        bool editChanged = container.EditObject != state.EditObject;
        context.ActivePart = state.ActivePart;
        container.EditObject = state.EditObject;
        container.PersistentEditObject = state.PersistentEditObject;
        if (editChanged && context == Global.OpenContext)
            GlobalCore.UICallback?.SetEditingObject(state.EditObject, skipModeChange: true);
    }

    static Link[] InputLinks(GraphNode node)
        => node.GetInputsRelationships()
               .Select(r => new Link(r.MatesGraphNode, r.Name))
               .ToArray();

    static Link[] OutputLinks(GraphNode node)
    {
        // The returned nodes and the names array are parallel, so the item at position i pairs
        // with names[i].
        IwTArray<string> names;
        return node.GetOutputsWithNames(out names)
                   .Select((n, i) => new Link(n, names[i]))
                   .ToArray();
    }

    static void Disconnect(IEnumerable<GraphNode> nodes)
    {
        foreach (var n in nodes) { n.RemoveAllInputs(); n.RemoveAllOutputs(); }
    }

    /// <summary>
    /// Order-sensitive: a sibling reorder or any link change anywhere in the tree makes the
    /// snapshots differ.
    /// </summary>
    bool Matches(State[] expected)
    {
        State[] current = Capture();
        return current.Length == expected.Length && current.Zip(expected).All(pair =>
            ReferenceEquals(pair.First.Node, pair.Second.Node)
         && ReferenceEquals(pair.First.Parent, pair.Second.Parent)
         && pair.First.Index == pair.Second.Index
         && pair.First.Name == pair.Second.Name
         && pair.First.Visible == pair.Second.Visible
         && pair.First.Layout == pair.Second.Layout
         && Equal(pair.First.Matrix, pair.Second.Matrix)
         && Equal(pair.First.Restore, pair.Second.Restore)
         && pair.First.Inputs.SequenceEqual(pair.Second.Inputs)
         && pair.First.Outputs.SequenceEqual(pair.Second.Outputs));
    }

    /// <summary>
    /// Null equals only null. Otherwise both arrays must hold the same values in the same order.
    /// </summary>
    static bool Equal(double[]? a, double[]? b)
        => a is null ? b is null : b is not null && a.SequenceEqual(b);

    public bool CanUndo => undo.Count > 0 && Matches(undo.Peek().After);
    public bool CanRedo => redo.Count > 0 && Matches(redo.Peek().Before);

    /// Runs and records one structural assembly edit. Failed edits restore the
    /// original tree and leave the earlier undo entries intact.
    public void Execute(Action action)
    {
        // Refuses to edit while any geometry shows an animation preview, before any snapshot is
        // taken.
        if (context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>().Any(g => g.HasAnimationPreview))
            throw new InvalidOperationException("Stop animation preview before editing the assembly structure.");

        State[] before = Capture();
        EditingState editingBefore = CaptureEditingState(before);
        try
        {
            action();
            HashSet<GraphNode> live = Capture().Select(s => s.Node).ToHashSet();
            // Nodes the action removed lose all their links so they stop feeding live nodes. Their
            // links remain in the before states for undo.
            Disconnect(before.Select(s => s.Node).Where(n => !live.Contains(n)));
            State[] after = Capture();
            EditingState editingAfter = CaptureEditingState(after);
            // Applies the filtered editing state so the container drops references to edit objects
            // the action removed.
            RestoreEditingState(editingAfter);
            foreach (var state in before.Concat(after))
                retained.Add(state.Node);
            undo.Push(new Edit(before, after, editingBefore, editingAfter));
            // A new edit makes the redo entries unreachable.
            redo.Clear();
            Changed();
        }
        catch
        {
            // The current capture is passed as the other side so any nodes the failed action added
            // are detached too.
            Restore(before, Capture(), editingBefore);
            throw;
        }
    }

    void Restore(State[] target, State[] other, EditingState editing)
    {
        GraphNode[] nodes = target.Concat(other).Select(s => s.Node).Distinct().ToArray();
        // Checked before any mutation, so this throw leaves the tree untouched.
        if (nodes.Any(n => n.IsDisposed))
            throw new InvalidOperationException("The assembly edit can no longer be restored.");

        Disconnect(nodes);
        // Reversed pre-order detaches deeper and later nodes before their parents.
        foreach (var node in nodes.Reverse())
            node.Parent?.RemoveChild(node);

        foreach (var state in target)
        {
            // Inserting in snapshot order fills each parent's slots from 0 upward. For example,
            // children at indices 0, 1 and 2 land at exactly those positions.
            state.Parent.InsertChild(state.Node, state.Index);
            state.Node.Name = state.Name;
            state.Node.IsNodeVisible = state.Visible;
            if (state.Node is AbsGeometricObject g) g.LocalTransformMatrix = AssemblyTransforms.Unpack(state.Matrix);
            if (state.Node is VPGAAssemblyObject d)
            {
                d.StoredTransformLayout = state.Layout;
                d.HierarchyRestoreTransform = state.Restore?.ToArray();
            }
        }
        // Links are rebuilt only after every node is placed. A link recorded as one node's input
        // and another's output is added once, because both loops use AddNamedInputUnique.
        foreach (var state in target)
        {
            foreach (var input in state.Inputs)
                state.Node.AddNamedInputUnique(input.Node, input.Name);
            foreach (var output in state.Outputs)
                output.Node.AddNamedInputUnique(state.Node, output.Name);
        }
        HashSet<GraphNode> targetNodes = target.Select(s => s.Node).ToHashSet();
        // Handles nodes that exist only on the side being left, which Restore detached above.
        foreach (var state in other.Where(s => !targetNodes.Contains(s.Node)))
        {
            // Geometry objects retain their relationship to the owning part
            // outside this child tree and may still be stored in part history.
            // Attaching an already-parented node here would corrupt that tree.
            if (!targetNodes.Contains(state.Parent)
                && !ReferenceEquals(state.Parent, context.GraphicObjContainer)
                && state.Node.Parent is null)
                state.Parent.InsertChild(state.Node, state.Parent.GetChildren().Size);
        }
        RestoreEditingState(editing);
        Changed();
    }

    public void Undo()
    {
        if (!CanUndo) throw new InvalidOperationException("No assembly edit can be undone after intervening scene changes.");
        // Complete runs only after Restore returns without throwing.
        using var mutation = DiagnosticObjectOperations.Begin(context, "Undo");
        var edit = undo.Pop();
        // Undo targets Before, with After describing the current tree whose nodes must be cleared.
        Restore(edit.Before, edit.After, edit.BeforeEditing);
        redo.Push(edit);
        mutation?.Complete();
    }

    public void Redo()
    {
        if (!CanRedo) throw new InvalidOperationException("No assembly edit can be redone after intervening scene changes.");
        using var mutation = DiagnosticObjectOperations.Begin(context, "Redo");
        var edit = redo.Pop();
        // Mirror of Undo: the tree is rebuilt from After and the entry returns to the undo stack.
        Restore(edit.After, edit.Before, edit.AfterEditing);
        undo.Push(edit);
        mutation?.Complete();
    }

    /// <summary>
    /// Runs after every transition: it invalidates transform caches, marks the context modified,
    /// empties the selection and invalidates all graphics instead of copying cached validation
    /// state.
    /// </summary>
    void Changed()
    {
        AssemblyTransforms.Invalidate();
        context.IsContextModified = true;
        context.ObjectExec?.CurrentObjectSelection?.Clear();
        foreach (var geometry in context.GraphicObjContainer.GetChildrenRecursive<AbsGeometricObject>())
            geometry.Invalidate(ValidationTypes.AllGraphics);
    }

    public void Dispose()
    {
        // Disposes only retained nodes that are unparented and not yet disposed; nodes still in a
        // tree are left alone. The filter is materialized before any disposal begins.
        foreach (GraphNode node in retained.Where(n => n.Parent is null && !n.IsDisposed).ToArray())
            node.Dispose();
        retained.Clear();
        undo.Clear();
        redo.Clear();
    }
}
