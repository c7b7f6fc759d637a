using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;


namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// The scene tree: one row per object of the open context's GraphicObjContainer, with a
    /// visibility check box. Clicking a row selects its object (Ctrl adds to the selection);
    /// animation nodes are handed to the animation editor through the Animation* events.
    /// </summary>
    public class ObjectViewer : ToolWindow
    {
        private readonly ListBox list = new ListBox { SelectionMode = SelectionMode.Multiple };
        private GraphicObjContainer? subscribedContainer;
        private ObjectExecutive? subscribedExec;
        private bool applyingSelection;

        /// <summary>Raised when a row holding an animation node (not a geometric object) is clicked.</summary>
        public event Action<GraphNode?>? AnimationNodeSelected;
        /// <summary>Raised with the hovered row's track, and with null when the pointer leaves it.</summary>
        public event Action<IwAnimationTrack?>? AnimationTrackHovered;
        /// <summary>Raised when a track row is double-clicked.</summary>
        public event Action<IwAnimationTrack?>? AnimationTrackEditRequested;

        public ObjectViewer(DockSite dockSite, string? name = null, string? title = null)
            : base(dockSite, name ?? "objectViewer", title ?? "Scene")
        {
            Content = list;
        }

        /// <summary>Always reads Global.OpenContext, so it reflects whichever context is open.</summary>
        public PlatformContext Context => Global.OpenContext;

        /// <summary>While true, container and selection notifications are dropped, not queued.</summary>
        public bool UpdatingDisabled { get; set; }

        /// <summary>When false, geometric objects get no row.</summary>
        public bool ShowGeomObjects { get; set; } = true;

        public bool CanStandardMdiMinimize { get; set; } = true;

        /// <summary>The node of the row clicked last (null until a row is clicked).</summary>
        public static GraphNode? SelectedNode { get; private set; }

        /// <summary>Puts the theme's scene-tree brushes into this window's resources and paints the list with them.</summary>
        public void ApplyColorTheme(UIColorThemeType colorTheme)
        {
            ObjectViewerRow.ApplyColorTheme(Resources, colorTheme);
            list.Background = ObjectViewerRow.GetThemeAwareBrush(Resources, "White");
            list.Foreground = ObjectViewerRow.GetThemeAwareBrush(Resources, "Black");
        }

        public void ContainerChanged(bool nothing)
        {
            if (UpdatingDisabled) return;
            LoadTreeFromContainer();
        }

        /// <summary>Subscribes to the open context's container and selection, then rebuilds the list.</summary>
        public void ResetContainer()
        {
            if (Context?.GraphicObjContainer == null) return;
            if (subscribedContainer != null) subscribedContainer.ContainerChanged -= ContainerChanged;
            if (subscribedExec != null) subscribedExec.SelectionChanged -= SelectionChangeHandler;
            subscribedContainer = Context.GraphicObjContainer;
            subscribedContainer.ContainerChanged += ContainerChanged;
            subscribedExec = Context.ObjectExec;
            if (subscribedExec != null) subscribedExec.SelectionChanged += SelectionChangeHandler;
            LoadTreeFromContainer();
        }

        public void SelectionChangeHandler()
        {
            if (UpdatingDisabled || Context?.ObjectExec == null) return;
            var selected = new HashSet<GraphNode>();
            foreach (GraphNode node in Context.ObjectExec.CurrentObjectSelection.GetSelectedNodes())
                selected.Add(node);
            applyingSelection = true;
            try
            {
                list.SelectedItems?.Clear();
                foreach (var item in list.Items)
                    if (item is Control row && row.Tag is GraphNode node && selected.Contains(node))
                        list.SelectedItems?.Add(row);
            }
            finally { applyingSelection = false; }
        }

        /// <summary>Drops the highlight of animation rows; the scene selection is left as it is.</summary>
        public void ClearAnimationSelection()
        {
            applyingSelection = true;
            try
            {
                foreach (var item in list.Items)
                    if (item is Control row && row.Tag is GraphNode and not AbsGeometricObject)
                        list.SelectedItems?.Remove(row);
            }
            finally { applyingSelection = false; }
        }

        public void LoadTreeFromContainer()
        {
            list.Items.Clear();
            GraphicObjContainer? container = Context?.GraphicObjContainer;
            if (container?.Children == null) return;
            AddRows(container);
            SelectionChangeHandler();
        }

        private void AddRows(GraphNode parent)
        {
            foreach (GraphNode child in parent.Children)
            {
                if (child == null || child.IsDisposed) continue;
                // Top-level commands get no row; the objects under a node that shows its children
                // (the part history, each command's results) get theirs.
                if (child is not AbstractTopLevelCommand && (ShowGeomObjects || child is not AbsGeometricObject))
                    list.Items.Add(CreateRow(child));
                if (child.ShouldShowChildrenInViewer() && child.Children != null) AddRows(child);
            }
        }

        private Control CreateRow(GraphNode node)
        {
            var visible = new CheckBox { IsChecked = node.IsNodeVisible, VerticalAlignment = VerticalAlignment.Center };
            visible.IsCheckedChanged += (_, _) =>
            {
                if (applyingSelection) return;
                node.IsNodeVisible = visible.IsChecked == true;
                Global.RepaintAllViews();
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Tag = node };
            row.Children.Add(visible);
            row.Children.Add(new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center });
            row.PointerReleased += (_, e) => RowClicked(node, e.KeyModifiers.HasFlag(KeyModifiers.Control));
            row.DoubleTapped += (_, _) => { if (node is IwAnimationTrack track) AnimationTrackEditRequested?.Invoke(track); };
            row.PointerEntered += (_, _) => { if (node is IwAnimationTrack track) AnimationTrackHovered?.Invoke(track); };
            row.PointerExited += (_, _) => { if (node is IwAnimationTrack) AnimationTrackHovered?.Invoke(null); };
            return row;
        }

        private void RowClicked(GraphNode node, bool control)
        {
            SelectedNode = node;
            if (node is AbsGeometricObject)
            {
                // A plain click replaces the selection; with Ctrl held the object is added to it.
                Context?.ObjectExec?.Select(node, control ? SelectAction.AddToSelectionList : SelectAction.ClearSelectionListFirst);
                Global.RepaintAllViews();
            }
            else
            {
                AnimationNodeSelected?.Invoke(node);
            }
        }
    }
}
