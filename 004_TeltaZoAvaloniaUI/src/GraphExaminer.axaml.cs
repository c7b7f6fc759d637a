/*
 * A window for examining one object at a time. The object's members are listed in a data grid, and
 * a tree shows the objects it links to: graph hierarchy and relations, collection items and
 * embedded member values. Navigation records visited objects in a capped back/forward history.
 * Disposed graph nodes are refused or skipped. Tree branches below the top level are built only
 * when first expanded, and each branch tracks its own ancestor path so cycles are reported instead
 * of followed. Editing a member in the grid re-reads all values, rebuilds the tree and raises
 * ObjectChanged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

public partial class GraphExaminer : ApplicationWindow
{
    /// <summary>
    /// When adding an entry pushes the history past this cap, the oldest entry is removed.
    /// </summary>
    private const int MaximumHistoryEntries = 100;
    /// <summary>
    /// Enumeration of one collection stops after this many items, so a huge or endless sequence
    /// cannot block building the tree.
    /// </summary>
    private const int MaximumCollectionItems = 10000;
    /// <summary>
    /// A unique object used as the Tag of placeholder children. It is compared by reference, so a
    /// lazily filled item can tell it is still unpopulated, and navigation can ignore the
    /// placeholder.
    /// </summary>
    private static readonly object DeferredTreeItemMarker = new();
    /// <summary>
    /// Visited objects in order. historyIndex points at the current entry.
    /// </summary>
    private readonly List<object> history = [];
    private readonly List<GraphExaminerMember> members = [];
    private object? examinedObject;
    /// <summary>
    /// Holds the latest selection even when it is not examined right away, so checking the follow
    /// box later can still show it.
    /// </summary>
    private object? pendingObjectViewerSelection;
    /// <summary>
    /// -1 means there is no current entry, for example before the first navigation and after Clear.
    /// </summary>
    private int historyIndex = -1;

    public GraphExaminer()
    {
        InitializeComponent();
    }

    public event EventHandler? ObjectChanged;

    public object? ExaminedObject => examinedObject;

    /// <summary>
    /// The target is always remembered. It is examined at once only when the window is visible and
    /// the check box is not explicitly unchecked. A missing check box or an indeterminate state
    /// still follows the selection.
    /// </summary>
    public void FollowObjectViewerSelection(object? target)
    {
        pendingObjectViewerSelection = target;

        if (IsVisible && followSelectionCheckBox?.IsChecked != false)
        {
            Examine(target);
        }
    }

    private void FollowSelectionCheckBox_Checked(object? sender, RoutedEventArgs e)
    {
        // Raised on every change of the check box; only checking it follows the selection.
        if (sender is CheckBox { IsChecked: not true })
            return;
        if (IsVisible && pendingObjectViewerSelection is not null)
        {
            Examine(pendingObjectViewerSelection);
        }
    }

    public void Examine(object? target)
    {
        NavigateTo(target, addToHistory: true);
    }

    /// <summary>
    /// Emptying the history and resetting the index disables both navigation buttons, and
    /// RefreshExaminer then shows the empty state.
    /// </summary>
    public void Clear()
    {
        history.Clear();
        historyIndex = -1;
        examinedObject = null;
        pendingObjectViewerSelection = null;
        RefreshExaminer();
    }

    /// <summary>
    /// A null target is ignored and the current view stays. A disposed node is neither shown nor
    /// recorded; only the status text changes.
    /// </summary>
    private void NavigateTo(object? target, bool addToHistory)
    {
        if (target is null)
        {
            return;
        }

        if (target is GraphNode graphNode && graphNode.IsDisposed)
        {
            statusTextBlock.Text = "That graph object has been disposed and can no longer be examined.";
            UpdateNavigationButtons();
            return;
        }

        // Re-examining the object already shown adds no duplicate entry but still refreshes.
        // Entries after the current one are discarded first: with [A,B,C] at index 0, examining D
        // leaves [A,D] at index 1.
        if (addToHistory && !ReferenceEquals(examinedObject, target))
        {
            if (historyIndex + 1 < history.Count)
            {
                history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            }

            history.Add(target);

            // With 101 entries, removing index 0 leaves 100, and the next line makes historyIndex
            // 99, the last entry.
            if (history.Count > MaximumHistoryEntries)
            {
                history.RemoveAt(0);
            }

            historyIndex = history.Count - 1;
        }

        examinedObject = target;
        RefreshExaminer();
    }

    /// <summary>
    /// The grid source and tree are cleared before any early return, so no stale rows from the
    /// previous object remain visible.
    /// </summary>
    private void RefreshExaminer()
    {
        members.Clear();
        membersDataGrid.ItemsSource = null;
        objectLinksTreeView.Items.Clear();

        if (examinedObject is null)
        {
            objectNameTextBlock.Text = "No object selected";
            objectTypeTextBlock.Text = string.Empty;
            statusTextBlock.Text = "Select an object in the Scene panel, then open Graph Examiner.";
            UpdateNavigationButtons();
            return;
        }

        // This catches an object that was disposed after it was examined, for example when Refresh
        // is pressed later.
        if (examinedObject is GraphNode graphNode && graphNode.IsDisposed)
        {
            objectNameTextBlock.Text = "Disposed graph object";
            objectTypeTextBlock.Text = examinedObject.GetType().FullName;
            statusTextBlock.Text = "This object belonged to an earlier or modified model and is no longer available.";
            UpdateNavigationButtons();
            return;
        }

        objectNameTextBlock.Text = GraphExaminerReflection.DescribeObject(examinedObject);
        // RuntimeHelpers.GetHashCode ignores any GetHashCode override. Two equal but distinct
        // objects therefore show different identities, formatted as eight hex digits.
        string objectIdentity = RuntimeHelpers.GetHashCode(examinedObject).ToString("X8");
        objectTypeTextBlock.Text = $"{examinedObject.GetType().FullName}   identity 0x{objectIdentity}";

        // A value-typed object arrives here boxed, so it is a copy, and changing it would not
        // reach the value it was taken from.
        if (examinedObject.GetType().IsValueType)
        {
            objectTypeTextBlock.Text += "   read-only value copy";
        }

        // Subscribing to each member means an edit made in the grid reaches Member_ValueChanged.
        foreach (GraphExaminerMember member in GraphExaminerReflection.GetMembers(examinedObject))
        {
            member.ValueChanged += Member_ValueChanged;
            members.Add(member);
        }

        membersDataGrid.ItemsSource = members;

        // Reference equality keeps objects with overridden Equals from being mistaken for one
        // another. Seeding the set with the examined object makes a link back to it show as a
        // cycle. The members just read are passed as the snapshot so the embedded group needs no
        // second round of reflection and getter calls.
        HashSet<object> ancestors = new(ReferenceEqualityComparer.Instance) { examinedObject };
        AddObjectLinkGroups(
            objectLinksTreeView.Items,
            examinedObject,
            ancestors,
            expandGroups: true,
            memberSnapshot: members);

        statusTextBlock.Text = examinedObject.GetType().IsValueType
            ? $"Read-only boxed value copy. {members.Count} members. Reading properties invokes their getters."
            : $"{members.Count} members. Reading properties invokes getters; edits can bypass validation and undo. Use <null> to clear a reference.";
        UpdateNavigationButtons();
    }

    /// <summary>
    /// One edit can change what other getters return, so every member re-reads its value, not just
    /// the edited one.
    /// </summary>
    private void RefreshMemberValues()
    {
        foreach (GraphExaminerMember member in members)
        {
            member.Refresh();
        }
    }

    /// <summary>
    /// The member list is kept rather than rebuilt, so the grid rows stay in place while their
    /// values refresh. Members exist only after an object was examined, which is why examinedObject
    /// is taken as non-null below.
    /// </summary>
    private void Member_ValueChanged(object? sender, EventArgs e)
    {
        GraphExaminerMember? changedMember = sender as GraphExaminerMember;
        RefreshMemberValues();

        objectNameTextBlock.Text = GraphExaminerReflection.DescribeObject(examinedObject);

        objectLinksTreeView.Items.Clear();
        HashSet<object> ancestors = new(ReferenceEqualityComparer.Instance) { examinedObject! };
        AddObjectLinkGroups(
            objectLinksTreeView.Items,
            examinedObject!,
            ancestors,
            expandGroups: true,
            memberSnapshot: members);

        statusTextBlock.Text = changedMember is null
            ? "Member updated."
            : $"Updated {changedMember.Kind.ToLowerInvariant()} {changedMember.Name}. The change may bypass validation and undo.";

        // Raised after the view is updated so listeners can react to the edited object.
        ObjectChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Groups are added in a fixed order: hierarchy and relations for graph nodes, items for
    /// enumerables, then embedded objects for any target. Strings are left out so their characters
    /// are not listed, and enumerators are left out because enumerating one advances it. A null
    /// snapshot makes the embedded group read members afresh, as nested levels do.
    /// </summary>
    private void AddObjectLinkGroups(
        ItemCollection destination,
        object target,
        HashSet<object> ancestors,
        bool expandGroups,
        IReadOnlyList<GraphExaminerMember>? memberSnapshot = null)
    {
        if (target is GraphNode graphNode)
        {
            AddHierarchyGroup(destination, graphNode, ancestors, expandGroups);
            AddRelationshipGroup(destination, graphNode, ancestors, expandGroups);
        }

        if (target is System.Collections.IEnumerable enumerable && target is not string && target is not System.Collections.IEnumerator)
        {
            AddCollectionGroup(destination, enumerable, ancestors, expandGroups);
        }

        AddEmbeddedObjectsGroup(destination, target, ancestors, expandGroups, memberSnapshot);
    }

    /// <summary>
    /// Lists the parent, then the active child, then each child.
    /// </summary>
    private void AddHierarchyGroup(
        ItemCollection destination,
        GraphNode graphNode,
        HashSet<object> ancestors,
        bool isExpanded)
    {
        TreeViewItem groupItem = CreateGroupItem("Relationship hierarchy", isExpanded);

        try
        {
            if (graphNode.Parent is not null)
            {
                groupItem.Items.Add(
                    CreateReferenceItem(
                        "Parent: " + GraphExaminerReflection.DescribeObject(graphNode.Parent),
                        graphNode.Parent,
                        ancestors));
            }

            if (graphNode.ActiveChild is not null)
            {
                groupItem.Items.Add(
                    CreateReferenceItem(
                        "Active child: " + GraphExaminerReflection.DescribeObject(graphNode.ActiveChild),
                        graphNode.ActiveChild,
                        ancestors));
            }

            // A null child is skipped but still advances the index, so labels match positions: a
            // null at position 1 makes the next child [2].
            if (graphNode.Children is not null)
            {
                int childIndex = 0;
                foreach (GraphNode? child in graphNode.Children)
                {
                    if (child is not null)
                    {
                        groupItem.Items.Add(
                            CreateReferenceItem(
                                $"Child [{childIndex}]: {GraphExaminerReflection.DescribeObject(child)}",
                                child,
                                ancestors));
                    }

                    childIndex++;
                }
            }
        }
        catch (Exception exception)
        {
            groupItem.Items.Add(CreateMessageItem("Unable to read hierarchy: " + GraphExaminerReflection.GetExceptionMessage(exception)));
        }

        // An empty group is omitted. The header count includes any error message.
        if (groupItem.Items.Count > 0)
        {
            groupItem.Header = $"Relationship hierarchy ({groupItem.Items.Count})";
            destination.Add(groupItem);
        }
    }

    private void AddRelationshipGroup(
        ItemCollection destination,
        GraphNode graphNode,
        HashSet<object> ancestors,
        bool isExpanded)
    {
        TreeViewItem groupItem = CreateGroupItem("Graph relationships", isExpanded);

        try
        {
            // GetOrderedRelations fills a fresh array that was passed in, so this call's relations
            // are never mixed with earlier results.
            IwTArray<IwRelationHalf> relations = new();
            graphNode.GetOrderedRelations(relations);

            foreach (IwRelationHalf relation in relations)
            {
                GraphNode? mate = null;

                // Each mate is read in its own try, so one broken relation adds a message and the
                // others are still listed.
                try
                {
                    mate = relation?.MatesGraphNode;
                }
                catch (Exception exception)
                {
                    groupItem.Items.Add(CreateMessageItem("Broken relationship: " + GraphExaminerReflection.GetExceptionMessage(exception)));
                }

                // Both a null relation and a null mate end here. This is why the relation is known
                // to be non-null below.
                if (mate is null)
                {
                    continue;
                }

                string namePrefix = string.IsNullOrWhiteSpace(relation!.Name)
                    ? string.Empty
                    : " (" + relation.Name + ")";
                // The label gives the direction, then the name in parentheses when it has one,
                // then a description of the mate.
                string label = $"{relation.Direction}{namePrefix}: {GraphExaminerReflection.DescribeObject(mate)}";
                groupItem.Items.Add(CreateReferenceItem(label, mate, ancestors));
            }
        }
        catch (Exception exception)
        {
            groupItem.Items.Add(CreateMessageItem("Unable to read relationships: " + GraphExaminerReflection.GetExceptionMessage(exception)));
        }

        if (groupItem.Items.Count > 0)
        {
            groupItem.Header = $"Graph relationships ({groupItem.Items.Count})";
            destination.Add(groupItem);
        }
    }

    /// <summary>
    /// Items that are null or not inspectable become plain messages that cannot be navigated.
    /// </summary>
    private void AddCollectionGroup(
        ItemCollection destination,
        System.Collections.IEnumerable enumerable,
        HashSet<object> ancestors,
        bool isExpanded)
    {
        TreeViewItem groupItem = CreateGroupItem("Collection items", isExpanded);

        int itemIndex = 0;
        try
        {
            foreach (object? item in enumerable)
            {
                // With 12000 items, 10000 are listed and then this note is added.
                if (itemIndex >= MaximumCollectionItems)
                {
                    groupItem.Items.Add(CreateMessageItem($"Only the first {MaximumCollectionItems:N0} items are shown."));
                    break;
                }

                string label = $"[{itemIndex}]: {GraphExaminerReflection.DescribeObject(item)}";
                if (item is not null && GraphExaminerReflection.IsInspectableValue(item))
                {
                    groupItem.Items.Add(CreateReferenceItem(label, item, ancestors));
                }
                else
                {
                    groupItem.Items.Add(CreateMessageItem(label));
                }

                itemIndex++;
            }
        }
        catch (Exception exception)
        {
            groupItem.Items.Add(CreateMessageItem("Unable to enumerate collection: " + GraphExaminerReflection.GetExceptionMessage(exception)));
        }

        // An empty collection yields no group. The header counts listed items, not tree rows, so
        // limit and error notes are excluded: 12000 items show 10000.
        if (groupItem.Items.Count > 0)
        {
            groupItem.Header = $"Collection items ({itemIndex:N0})";
            destination.Add(groupItem);
        }
    }

    private void AddEmbeddedObjectsGroup(
        ItemCollection destination,
        object target,
        HashSet<object> ancestors,
        bool isExpanded,
        IReadOnlyList<GraphExaminerMember>? memberSnapshot)
    {
        TreeViewItem groupItem = CreateGroupItem("Embedded objects", isExpanded);

        IReadOnlyList<GraphExaminerMember> candidateMembers = memberSnapshot ?? GraphExaminerReflection.GetMembers(target);
        foreach (GraphExaminerMember member in candidateMembers)
        {
            // Members with nothing to navigate to are left out, which keeps this group to values
            // that can be examined further.
            if (!member.HasInspectableValue)
            {
                continue;
            }

            object value = member.CurrentValue;
            string label = member.Kind + " " + member.Name + ": " + GraphExaminerReflection.DescribeObject(value);
            groupItem.Items.Add(CreateReferenceItem(label, value, ancestors));
        }

        if (groupItem.Items.Count > 0)
        {
            groupItem.Header = $"Embedded objects ({groupItem.Items.Count})";
            destination.Add(groupItem);
        }
    }

    /// <summary>
    /// The Tag carries the target for navigation. A target that is not inspectable gets no
    /// children.
    /// </summary>
    private TreeViewItem CreateReferenceItem(
        string label,
        object target,
        HashSet<object> ancestors)
    {
        TreeViewItem item = new()
        {
            Header = label,
            Tag = target,
            [ToolTip.TipProperty] = "Double-click to examine this object"
        };

        if (!GraphExaminerReflection.IsInspectableValue(target))
        {
            return item;
        }

        // A target already on this branch's path gets a note instead of children, which prevents
        // endless nesting.
        if (ancestors.Contains(target))
        {
            item.Items.Add(CreateMessageItem("Cycle: this object already appears in the current path."));
            return item;
        }

        ItemCollection children = item.Items;
        // The placeholder makes the item show an expander. Real children are built only on
        // expansion.
        children.Add(new TreeViewItem { Header = "Expand to browse", Tag = DeferredTreeItemMarker });
        // The handler stays attached, but later expansions return early because the placeholder is
        // gone by then.
        item.Expanded += (_, _) => PopulateDeferredReferenceItem(item, target, ancestors);

        return item;
    }

    private void PopulateDeferredReferenceItem(
        TreeViewItem item,
        object target,
        HashSet<object> ancestors)
    {
        // Population only runs while exactly the placeholder remains, so it happens once per item.
        if (item.Items.Count != 1 ||
            item.Items[0] is not TreeViewItem placeholder ||
            !ReferenceEquals(placeholder.Tag, DeferredTreeItemMarker))
        {
            return;
        }

        item.Items.Clear();
        // Each branch gets its own copy of the path plus the target. Only a true ancestor counts
        // as a cycle, and the same object in a sibling branch can still expand. Nested groups
        // start collapsed and read their members afresh.
        HashSet<object> childAncestors = new(ancestors, ReferenceEqualityComparer.Instance) { target };
        AddObjectLinkGroups(item.Items, target, childAncestors, expandGroups: false);

        // Without this message an expanded item with nothing found would look blank.
        if (item.Items.Count == 0)
        {
            item.Items.Add(CreateMessageItem("No relationships or embedded objects."));
        }
    }

    private static TreeViewItem CreateGroupItem(string label, bool isExpanded)
    {
        return new TreeViewItem
        {
            Header = label,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            IsExpanded = isExpanded
        };
    }

    /// <summary>
    /// Message items ignore pointer input and carry no Tag, so they can never be navigated to.
    /// </summary>
    private static TreeViewItem CreateMessageItem(string message)
    {
        return new TreeViewItem
        {
            Header = message,
            IsHitTestVisible = false,
            FontWeight = Avalonia.Media.FontWeight.Normal
        };
    }

    private void ObjectLinksTreeView_MouseDoubleClick(object? sender, TappedEventArgs e)
    {
        // Resolves the tree item containing the tapped element. The event is marked handled only
        // when navigation happened.
        TreeViewItem? clickedItem = ControlExtensions.ContainerFromElement(objectLinksTreeView, e.Source as AvaloniaObject) as TreeViewItem;
        if (TryNavigateToTreeItem(clickedItem))
        {
            e.Handled = true;
        }
    }

    private void ObjectLinksTreeView_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        if (TryNavigateToTreeItem(objectLinksTreeView.SelectedItem as TreeViewItem))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Group headers and messages have no Tag, and placeholders carry the marker. All of these are
    /// refused. Navigation goes through Examine, so it is recorded in history.
    /// </summary>
    private bool TryNavigateToTreeItem(TreeViewItem? item)
    {
        object? target = item?.Tag;
        if (target is null ||
            ReferenceEquals(target, DeferredTreeItemMarker) ||
            !GraphExaminerReflection.IsInspectableValue(target))
        {
            return false;
        }

        Examine(target);
        return true;
    }

    private void MembersDataGrid_MouseDoubleClick(object? sender, TappedEventArgs e)
    {
        // Only taps inside a row are acted on, so a double-tap on a header does not open the
        // selected member.
        if (ControlExtensions.ContainerFromElement(membersDataGrid, e.Source as AvaloniaObject) is not DataGridRow)
        {
            return;
        }

        if (membersDataGrid.SelectedItem is GraphExaminerMember member && member.HasInspectableValue)
        {
            Examine(member.CurrentValue);
            e.Handled = true;
        }
    }

    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        // Null and disposed entries are skipped. With [A,B,C] at index 2 and B disposed, Back goes
        // to A at index 0. The index is set directly, so NavigateTo must not record the entry
        // again.
        int destinationIndex = FindNavigableHistoryIndex(historyIndex - 1, -1);
        if (destinationIndex < 0)
        {
            return;
        }

        historyIndex = destinationIndex;
        NavigateTo(history[historyIndex], addToHistory: false);
    }

    private void ForwardButton_Click(object? sender, RoutedEventArgs e)
    {
        int destinationIndex = FindNavigableHistoryIndex(historyIndex + 1, 1);
        if (destinationIndex < 0)
        {
            return;
        }

        historyIndex = destinationIndex;
        NavigateTo(history[historyIndex], addToHistory: false);
    }

    private void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        // Every value is re-read, and a node disposed since it was examined now shows the disposed
        // message.
        RefreshExaminer();
    }

    private void UpdateNavigationButtons()
    {
        // With historyIndex -1, the backward search starts at -2 and returns -1 at once, which
        // disables Back.
        backButton.IsEnabled = FindNavigableHistoryIndex(historyIndex - 1, -1) >= 0;
        forwardButton.IsEnabled = historyIndex >= 0 && FindNavigableHistoryIndex(historyIndex + 1, 1) >= 0;
    }

    /// <summary>
    /// The search walks from startIndex by increment while the index stays inside the list. It
    /// returns the first entry that is non-null and not a disposed node, or -1 when there is none
    /// or startIndex is already out of range.
    /// </summary>
    private int FindNavigableHistoryIndex(int startIndex, int increment)
    {
        for (int index = startIndex; index >= 0 && index < history.Count; index += increment)
        {
            object? candidate = history[index];
            if (candidate is null)
            {
                continue;
            }

            if (candidate is GraphNode candidateNode && candidateNode.IsDisposed)
            {
                continue;
            }

            return index;
        }

        return -1;
    }
}
