/*
 * Builds and maintains a docked tool window's material library tree, and keeps its selection and
 * the material grid in step with the scene. LoadTreeFromContainer snapshots expansion and
 * selection by GUID, clears the tree, and rebuilds it through AddContainer. AddContainer recurses
 * through the observed material container, giving each material leaf a swatch, drag handlers and
 * nested variant rows made by AddMaterialChoice. The rebuildingMaterialTree flag keeps
 * OnFolderSelectionChanged from reacting while the tree is cleared or its selection is set in
 * code. Scene container notifications are merged into one dispatcher-posted RefreshSceneMaterials
 * call, which either rebuilds the whole tree or only repopulates the grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.AvaloniaUI
{
    public partial class MaterialViewer : ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow
    {
        /// <summary>
        /// Tree rows and node objects are recreated on every call, so expansion and selection are
        /// saved under GUID-based keys first and applied to the new rows afterwards.
        /// </summary>
        public void LoadTreeFromContainer()
        {
            ObserveCurrentMaterialContainer();
            // The handlers are swapped only when the container reference has changed, so repeated
            // loads never attach SceneContainerChanged twice to the same container.
            if (!ReferenceEquals(observedSceneContainer, Context?.GraphicObjContainer))
            {
                if (observedSceneContainer != null)
                    observedSceneContainer.ContainerChanged -= SceneContainerChanged;
                observedSceneContainer = Context?.GraphicObjContainer;
                if (observedSceneContainer != null)
                    observedSceneContainer.ContainerChanged += SceneContainerChanged;
            }
            // The selection is read before the Clear calls below, because clearing the items drops
            // it.
            var selectedChoice = (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as MaterialLibraryChoice;
            // Choice rows are keyed as "sourceGUID|variant", for example a Gold row with variant
            // "18K". ToDictionary throws if two rows anywhere in the tree produce the same key.
            var openRows = MaterialChoiceRows(myMaterialTree.Items)
                .ToDictionary(row =>
                {
                    var choice = (MaterialLibraryChoice)row.Tag;
                    return choice.Source.UniqueGUID + "|" + choice.Variant;
                }, row => row.IsExpanded);
            var selectedNode = ((myMaterialTree.SelectedItem as TreeViewItem)?.Tag as GraphNode)?.UniqueGUID;
            var selectedMaterialIds = selectedMaterials
                .Select(material => material.UniqueGUID)
                .ToHashSet();
            // Keying by GUID rather than by node object lets saved expansion apply to a rebuilt
            // node that is a different instance with the same GUID.
            var openContainers = materialTreeItems
                .ToDictionary(pair => pair.Key.UniqueGUID, pair => pair.Value.IsExpanded);
            // While this flag is set, OnFolderSelectionChanged returns at once. The finally block
            // clears it even if the rebuild throws.
            rebuildingMaterialTree = true;
            try
            {
                // Each material leaf is observed again inside AddContainer, so the old
                // observations are dropped before rebuilding.
                StopObservingMaterialDefinitions();
                myMaterialTree.Items.Clear();
                materialTreeItems.Clear();
                selectedMaterials.Clear();
                if (observedMaterialContainer != null)
                {
                    var root = AddContainer(observedMaterialContainer, null);
                    foreach (var pair in materialTreeItems)
                    {
                        // Saved state overrides the default expansion chosen in AddContainer.
                        // Nodes that were not in the old tree keep that default.
                        if (openContainers.TryGetValue(pair.Key.UniqueGUID, out var expanded))
                            pair.Value.IsExpanded = expanded;
                        // selectedMaterials is refilled with the new instances whose GUIDs were
                        // selected before the rebuild.
                        if (pair.Key is IwMaterial material &&
                            selectedMaterialIds.Contains(material.UniqueGUID))
                            selectedMaterials.Add(material);
                    }
                    foreach (var item in MaterialChoiceRows(myMaterialTree.Items))
                    {
                        var choice = (MaterialLibraryChoice)item.Tag;
                        if (openRows.TryGetValue(choice.Source.UniqueGUID + "|" + choice.Variant, out var expanded))
                            item.IsExpanded = expanded;
                    }
                    // Selection is restored in this order: the choice row with the same source and
                    // variant, then that source's own row, then the node with the saved GUID, then
                    // the root. The source lookup uses the saved source object itself as the key.
                    var selected = selectedChoice != null
                        && materialTreeItems.TryGetValue(selectedChoice.Source, out var parent)
                        ? MaterialChoiceRows(parent.Items).FirstOrDefault(row =>
                            ((MaterialLibraryChoice)row.Tag).Variant == selectedChoice.Variant) ?? parent
                        : materialTreeItems.FirstOrDefault(pair =>
                            pair.Key.UniqueGUID == selectedNode).Value ?? root;
                    // The handler is suppressed here, so selection state comes from the loop
                    // above, not from this assignment.
                    myMaterialTree.SelectedItem = selected;
                }
            }
            finally
            {
                rebuildingMaterialTree = false;
            }
            // These run after the flag is cleared, so the grid, the visuals and the inspector all
            // reflect the restored selection.
            PopulateMaterialGrid();
            UpdateMaterialSelectionVisuals();
            ShowMaterialParameters(GetSelectedMaterialForInspector());
        }

        /// <summary>
        /// Creates one row, registers it in materialTreeItems, and attaches it either to the tree
        /// root or to its parent row. It then adds variant rows for a material or recurses into a
        /// container's children. A null or disposed node adds nothing and returns null.
        /// </summary>
        private TreeViewItem AddContainer(GraphNode node, TreeViewItem? parent)
        {
            if (node == null || node.IsDisposed) return null!;

            var contentHost = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(2, 0),
                Tag = node
            };
            var swatch = node is IwMaterial swatchMaterial ? new Border
            {
                Width = 12, Height = 12,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                Background = CreateMaterialSwatchBrush(swatchMaterial)
            } : null;

            // Materials show GetMaterialName, the material container root shows "All Materials",
            // and any other node shows its Name.
            var header = new TextBlock
            {
                Text = node is IwMaterial material
                    ? GetMaterialName(material)
                    : node is IwMaterialContainer ? "All Materials" : node.Name,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (swatch != null)
                contentHost.Children.Add(swatch);
            contentHost.Children.Add(header);

            // Expanded by default are the root (no parent) and a "Basic" node directly under a
            // material container.
            var tvi = new TreeViewItem
            {
                Header = contentHost,
                Tag = node,
                IsExpanded = parent == null || (node.Name == "Basic" && node.Parent is IwMaterialContainer),
                Padding = new Thickness(2, 0),
                MinHeight = 22,
                BorderThickness = new Thickness(0)
            };

            tvi.Resources[node.GetType()] = node;
            materialTreeItems.Add(node, tvi);

            if (parent == null) myMaterialTree.Items.Add(tvi);
            else parent.Items.Add(tvi);

            if (node is IwMaterial leaf)
            {
                // A transparent background makes the whole panel hit-testable, so pointer events
                // fire in the gaps between the swatch and the text, not only over them.
                contentHost.Background = Brushes.Transparent;
                ObserveMaterialDefinition(leaf.MaterialDef);
                ToolTip.SetTip(contentHost, "Drag onto an object in the viewport or Scene panel to create an editable scene copy.");
                contentHost.ContextMenu = CreateMaterialContextMenu(leaf);
                contentHost.DoubleTapped += MaterialThumbnail_MouseDoubleClick;
                contentHost.PointerEntered += MaterialThumbnail_MouseEnter;
                contentHost.PointerExited += MaterialThumbnail_MouseLeave;
                // Tunnel routing runs this before the TreeViewItem handles the press. A left or
                // right press selects the material, and only a left press starts the drag
                // tracking.
                contentHost.AddHandler(InputElement.PointerPressedEvent, (sender, e) =>
                {
                    if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed ||
                        e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                        SelectLibraryMaterial(leaf);
                    if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                        MaterialThumbnail_PreviewMouseLeftButtonDown(sender, e);
                }, RoutingStrategies.Tunnel);
                contentHost.AddHandler(InputElement.PointerReleasedEvent,
                    MaterialThumbnail_PreviewMouseLeftButtonUp, RoutingStrategies.Tunnel);
                contentHost.AddHandler(InputElement.PointerMovedEvent,
                    MaterialThumbnail_PreviewMouseMove, RoutingStrategies.Tunnel);

                // Only leaves whose grandparent is "Basic" and whose parent is "Metals" or
                // "Ceramics" get finish rows here.
                if (leaf.Parent?.Parent?.Name == "Basic" &&
                    leaf.Parent.Name is "Metals" or "Ceramics")
                {
                    if (leaf.Name is "Gold" or "White Gold" or "Rose Gold")
                    {
                        // Each karat gets its own row, with one nested row per roughness value
                        // under it, such as "18K/" plus a roughness name. Gold gets three karat
                        // groups; White and Rose Gold get two.
                        var karatValues = leaf.Name == "Gold" ? new[] { "14K", "18K", "24K" } : new[] { "14K", "18K" };
                        foreach (var karat in karatValues)
                        {
                            var karatItem = AddMaterialChoice(tvi, leaf, karat);
                            foreach (IwMaterialRoughness roughness in Enum.GetValues<IwMaterialRoughness>())
                                AddMaterialChoice(karatItem, leaf, karat + "/" + roughness);
                        }
                    }
                    else
                    {
                        foreach (IwMaterialRoughness roughness in Enum.GetValues<IwMaterialRoughness>())
                            AddMaterialChoice(tvi, leaf, roughness.ToString());
                    }
                    // These special finishes are added after the roughness rows, as siblings of
                    // them.
                    if (leaf.Name == "Copper")
                        AddMaterialChoice(tvi, leaf, "AgedCopper");
                    if (leaf.Name == "Brass")
                        AddMaterialChoice(tvi, leaf, "AgedBrass");
                    if (leaf.Name == "Aluminum")
                        AddMaterialChoice(tvi, leaf, "BrushedAluminum");
                    if (leaf.Name == "Stainless Steel")
                        AddMaterialChoice(tvi, leaf, "BrushedStainlessSteel");
                    if (leaf.Name == "Steel")
                        AddMaterialChoice(tvi, leaf, "RustedSteel");
                }

                // This check and those below are independent, so a leaf matching several preset
                // groups gets rows from each of them.
                if (PlasticMaterialPresets.IsColor(leaf))
                {
                    foreach (IwMaterialRoughness roughness in Enum.GetValues<IwMaterialRoughness>())
                        AddMaterialChoice(tvi, leaf, roughness.ToString());
                }

                var optical = PlasticMaterialPresets.FindOptical(leaf);
                if (optical != null)
                {
                    // This replaces the generic drag tooltip set above with one that starts with
                    // the optical preset's reference text.
                    ToolTip.SetTip(contentHost, optical.Reference + " Drag to create an editable scene copy.");
                    foreach (var variant in PlasticMaterialPresets.OpticalVariants)
                        AddMaterialChoice(tvi, leaf, variant);
                }

                if (PowderCoatingPresets.IsLibraryMaterial(leaf))
                {
                    foreach (var finish in PowderCoatingPresets.Finishes)
                    {
                        // Variants are encoded as "Powder:" plus a finish id, with "/" plus a
                        // gloss id added for nested gloss rows when the finish supports gloss.
                        var finishItem = AddMaterialChoice(tvi, leaf, "Powder:" + finish.Id);
                        if (PowderCoatingPresets.SupportsGloss(finish))
                            foreach (var gloss in PowderCoatingPresets.GlossFinishes)
                                AddMaterialChoice(finishItem, leaf, "Powder:" + finish.Id + "/" + gloss.Id);
                    }
                }

                if (RubberMaterialPresets.Find(leaf) != null)
                    foreach (var variant in new[] { "Rubber:Original", "Rubber:Smooth", "Rubber:Dimples" })
                        AddMaterialChoice(tvi, leaf, variant);
            }
            else
            {
                // Containers sort before materials (0 before 1), then by display name, ignoring
                // case under the current culture.
                foreach (var child in node.GetChildren()
                    .OrderBy(child => child is IwMaterial ? 1 : 0)
                    .ThenBy(child => child is IwMaterial material
                        ? GetMaterialName(material)
                        : child.Name, StringComparer.CurrentCultureIgnoreCase))
                    AddContainer(child, tvi);
            }

            return tvi;
        }

        /// <summary>
        /// Walks the tree depth-first in pre-order. It descends into choice rows too, so the
        /// roughness rows nested under karat rows are also returned.
        /// </summary>
        private static IEnumerable<TreeViewItem> MaterialChoiceRows(IEnumerable<object?> items)
        {
            foreach (var item in items.OfType<TreeViewItem>())
            {
                if (item.Tag is MaterialLibraryChoice)
                    yield return item;
                foreach (var child in MaterialChoiceRows(item.Items))
                    yield return child;
            }
        }

        /// <summary>
        /// A temporary copy of the source definition has the variant applied to it, to get the
        /// row's label and swatch colour. The using declaration disposes the copy when the method
        /// returns.
        /// </summary>
        private TreeViewItem AddMaterialChoice(TreeViewItem parent, IwMaterial source, string variant)
        {
            var choice = new MaterialLibraryChoice { Source = source, Variant = variant };
            using var previewDefinition = new IwMaterialDefinition(source.MaterialDef);
            var displayName = ApplyLibraryVariant(previewDefinition, variant, source.Name, false);
            // A resolved powder finish supplies the label. Otherwise, for a "/" variant, the part
            // after the slash must parse as a roughness name (for example "18K/X" is labelled with
            // X's roughness name), or Enum.Parse throws.
            if (PowderCoatingPresets.TryResolveVariant(variant, out _, out var powderFinish) &&
                powderFinish != null)
                displayName = powderFinish.Name;
            else if (variant.Contains('/'))
            {
                // Non-powder surface roles keep their existing roughness-only labels.
                displayName = IwMaterialPresets.GetDisplayName(
                    Enum.Parse<IwMaterialRoughness>(variant.Split('/')[1]));
            }
            // The primary colour's x, y and z channels become the swatch's red, green and blue
            // bytes.
            var primaryColor = GetPrimaryDisplayColor(previewDefinition);
            var content = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0), Tag = choice };
            content.Children.Add(new Border
            {
                Width = 12, Height = 12,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                Background = new SolidColorBrush(Color.FromRgb(
                    ToColorByte(primaryColor.x),
                    ToColorByte(primaryColor.y),
                    ToColorByte(primaryColor.z)))
            });
            content.Children.Add(new TextBlock { Text = displayName, VerticalAlignment = VerticalAlignment.Center });
            var item = new TreeViewItem
            {
                Header = content,
                Tag = choice,
                Padding = new Thickness(2, 0),
                MinHeight = 22,
                BorderThickness = new Thickness(0)
            };
            parent.Items.Add(item);
            ToolTip.SetTip(content, "Drag onto an object to create a scene copy with this finish, then adjust its settings in the scene.");
            // Unlike material rows, a choice row reacts only to the left button. Setting
            // SelectedItem raises OnFolderSelectionChanged, which empties selectedMaterials
            // because this row's Tag is not a material.
            content.AddHandler(InputElement.PointerPressedEvent, (sender, e) =>
            {
                if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                {
                    myMaterialTree.SelectedItem = item;
                    MaterialThumbnail_PreviewMouseLeftButtonDown(sender, e);
                }
            }, RoutingStrategies.Tunnel);
            content.AddHandler(InputElement.PointerReleasedEvent,
                MaterialThumbnail_PreviewMouseLeftButtonUp, RoutingStrategies.Tunnel);
            content.AddHandler(InputElement.PointerMovedEvent,
                MaterialThumbnail_PreviewMouseMove, RoutingStrategies.Tunnel);
            return item;
        }

        /// <summary>
        /// Returns without doing anything if the material has no row. Otherwise it expands every
        /// ancestor that has a row, so the selected row is visible.
        /// </summary>
        private void SelectLibraryMaterial(IwMaterial material)
        {
            if (!materialTreeItems.TryGetValue(material, out var item)) return;
            for (var parent = material.Parent; parent != null; parent = parent.Parent)
                if (materialTreeItems.TryGetValue(parent, out var parentItem))
                    parentItem.IsExpanded = true;
            // This assignment can raise OnFolderSelectionChanged. The lines after it set the
            // single-material selection and the inspector again either way.
            myMaterialTree.SelectedItem = item;
            selectedMaterials.Clear();
            selectedMaterials.Add(material);
            materialSelectionAnchorIndex = GetMaterialThumbnailIndex(material);
            UpdateMaterialSelectionVisuals();
            ShowMaterialParameters(material);
        }

        /// <summary>
        /// Any tree selection replaces a multi-selection with at most one material. A non-material
        /// row gives an empty selection, and a null material is passed for the anchor and the
        /// inspector.
        /// </summary>
        private void OnFolderSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (rebuildingMaterialTree) return;
            selectedMaterials.Clear();
            if ((myMaterialTree.SelectedItem as TreeViewItem)?.Tag is IwMaterial selectedMaterial)
                selectedMaterials.Add(selectedMaterial);
            materialSelectionAnchorIndex = GetMaterialThumbnailIndex(
                (myMaterialTree.SelectedItem as TreeViewItem)?.Tag as IwMaterial);
            UpdateMaterialSelectionVisuals();
            ShowMaterialParameters((myMaterialTree.SelectedItem as TreeViewItem)?.Tag as IwMaterial);
        }

        private void ClearLibrarySelection()
        {
            // Clears the tree selection without the handler running, so selectedMaterials and the
            // inspector are left as they were.
            rebuildingMaterialTree = true;
            try { myMaterialTree.SelectedItem = null; }
            finally { rebuildingMaterialTree = false; }
        }

        /// <summary>
        /// The changed argument is ignored; every notification requests a refresh.
        /// </summary>
        private void SceneContainerChanged(bool changed)
        {
            RequestSceneMaterialRefresh();
        }

        /// <summary>
        /// Coalesces repeated scene notifications into a single refresh.
        /// </summary>
        public void RequestSceneMaterialRefresh()
        {
            // At most one refresh is queued at a time. The pending flag is cleared inside the
            // callback before refreshing, so a notification raised during the refresh queues
            // another one. UpdatingDisabled is checked again when the callback runs.
            if (UpdatingDisabled || sceneRefreshPending) return;
            sceneRefreshPending = true;
            Dispatcher.Post(() =>
            {
                sceneRefreshPending = false;
                if (!UpdatingDisabled) RefreshSceneMaterials();
            });
        }

        internal void RefreshSceneMaterials()
        {
            // If the material container has been replaced, a full tree rebuild is needed, and that
            // rebuild also repopulates the grid.
            if (!ReferenceEquals(observedMaterialContainer, Context?.MaterialContainer))
            {
                LoadTreeFromContainer();
                return;
            }
            var assignedMaterials = GetSceneMaterials(Context);
            // The comparison depends on order, so the same materials in a different order still
            // repopulate the grid.
            if (materialThumbnails.Select(thumbnail => thumbnail.Material)
                .SequenceEqual(assignedMaterials))
                return;

            PopulateMaterialGrid(assignedMaterials);
        }
    }
}
