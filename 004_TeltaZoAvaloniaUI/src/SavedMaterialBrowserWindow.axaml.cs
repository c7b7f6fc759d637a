/*
 * Scans a material library folder on a worker thread, builds a category tree with per-folder
 * counts, and lets the user filter, browse and pick saved material files. The scan runs once, when
 * the window first loads; its result is stored in catalog, and the tree, search box and list are
 * enabled only after that. Both category selection and search text feed ApplyFilter, which
 * rebuilds the list source and the status line. Picking files, either from the list or through a
 * file dialog, stores their paths in SelectedMaterialFiles and sets DialogResult to true. The icon
 * size slider drives the five registered size and visibility properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI
{
    public partial class SavedMaterialBrowserWindow : ApplicationWindow
    {
        /// <summary>
        /// Default thumbnail edge of 112; replaced by UpdateIconPresentation from the constructor
        /// onward, and only its private setter writes it.
        /// </summary>
        public static readonly AvaloniaProperty MaterialThumbnailSizeProperty =
            UiProperty.Register(
                nameof(MaterialThumbnailSize),
                typeof(double),
                typeof(SavedMaterialBrowserWindow),
                new PropertyMetadata(112d, null, null),
                null);

        public static readonly AvaloniaProperty MaterialTileWidthProperty =
            UiProperty.Register(
                nameof(MaterialTileWidth),
                typeof(double),
                typeof(SavedMaterialBrowserWindow),
                new PropertyMetadata(130d, null, null),
                null);

        public static readonly AvaloniaProperty MaterialTileHeightProperty =
            UiProperty.Register(
                nameof(MaterialTileHeight),
                typeof(double),
                typeof(SavedMaterialBrowserWindow),
                new PropertyMetadata(166d, null, null),
                null);

        /// <summary>
        /// Registered under the name MaterialNameVisibility, matching the wrapper property rather
        /// than this field's name.
        /// </summary>
        public static readonly AvaloniaProperty MaterialNameIsVisibleProperty =
            UiProperty.Register(
                nameof(MaterialNameVisibility),
                typeof(bool),
                typeof(SavedMaterialBrowserWindow),
                new PropertyMetadata(true, null, null),
                null);

        public static readonly AvaloniaProperty MaterialDetailsIsVisibleProperty =
            UiProperty.Register(
                nameof(MaterialDetailsVisibility),
                typeof(bool),
                typeof(SavedMaterialBrowserWindow),
                new PropertyMetadata(false, null, null),
                null);

        /// <summary>
        /// One folder level of the category tree; children are keyed by segment case-insensitively,
        /// so "Metal" and "metal" merge into one node and list in alphabetical order.
        /// </summary>
        private sealed class CategoryNode
        {
            public string Name { get; init; } = string.Empty;
            public string Path { get; init; } = string.Empty;
            /// <summary>
            /// Counts entries in this folder and all folders below it, because each entry
            /// increments every node along its path.
            /// </summary>
            public int MaterialCount { get; set; }
            public SortedDictionary<string, CategoryNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        private readonly string libraryRoot;
        /// <summary>
        /// Its token is passed to the scan; OnClosed cancels and disposes it.
        /// </summary>
        private readonly CancellationTokenSource scanCancellation = new();
        private IReadOnlyList<SavedMaterialCatalogEntry> catalog = Array.Empty<SavedMaterialCatalogEntry>();
        /// <summary>
        /// Keeps the scan from starting twice if Loaded is raised again.
        /// </summary>
        private bool scanStarted;
        /// <summary>
        /// Empty means the root node is selected and no category filter applies.
        /// </summary>
        private string selectedCategory = string.Empty;

        /// <summary>
        /// Stays empty unless the user confirms a selection; read by the caller after the dialog
        /// ends.
        /// </summary>
        internal IReadOnlyList<string> SelectedMaterialFiles { get; private set; } = Array.Empty<string>();

        internal SavedMaterialBrowserWindow(string rootDirectory)
        {
            libraryRoot = Path.GetFullPath(rootDirectory ?? string.Empty);
            InitializeComponent();
            libraryPathText.Text = libraryRoot;
            // Applies the slider's starting value so the tile properties match it before any
            // change event.
            UpdateIconPresentation(iconSizeSlider.Value);
            this.Loaded += SavedMaterialBrowserWindow_Loaded;
        }

        public double MaterialThumbnailSize
        {
            get => (double)GetValue(MaterialThumbnailSizeProperty);
            private set => SetValue(MaterialThumbnailSizeProperty, value);
        }

        public double MaterialTileWidth
        {
            get => (double)GetValue(MaterialTileWidthProperty);
            private set => SetValue(MaterialTileWidthProperty, value);
        }

        public double MaterialTileHeight
        {
            get => (double)GetValue(MaterialTileHeightProperty);
            private set => SetValue(MaterialTileHeightProperty, value);
        }

        public bool MaterialNameVisibility
        {
            get => (bool)GetValue(MaterialNameIsVisibleProperty);
            private set => SetValue(MaterialNameIsVisibleProperty, value);
        }

        public bool MaterialDetailsVisibility
        {
            get => (bool)GetValue(MaterialDetailsIsVisibleProperty);
            private set => SetValue(MaterialDetailsIsVisibleProperty, value);
        }

        private void OnIconSizeSliderValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
        {
            IconSizeSlider_ValueChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
        }

        private void OnCategoryTreeSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Adapts list selection args to the tree handler, taking the first removed and added
            // items; an empty list becomes null.
            CategoryTree_SelectedItemChanged(
                sender,
                new RoutedPropertyChangedEventArgs<object?>(
                    e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null,
                    e.AddedItems.Count > 0 ? e.AddedItems[0] : null));
        }

        private void OnMaterialListDoubleTapped(object? sender, TappedEventArgs e)
        {
            MaterialList_MouseDoubleClick(sender, e);
        }

        private void OnOpenFilesButtonClick(object? sender, RoutedEventArgs e)
        {
            OpenFilesButton_Click(sender, e);
        }

        private void OnLoadButtonClick(object? sender, RoutedEventArgs e)
        {
            LoadButton_Click(sender, e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancel comes before Dispose so a running scan observes cancellation through its
            // token.
            scanCancellation.Cancel();
            scanCancellation.Dispose();
            base.OnClosed(e);
        }

        private async void SavedMaterialBrowserWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            if (scanStarted)
                return;

            scanStarted = true;
            try
            {
                // The scan runs on the thread pool; the await resumes here so the UI can be
                // touched afterwards.
                IReadOnlyList<SavedMaterialCatalogEntry> scanned =
                    await Task.Run(() => SavedMaterialCatalog.Scan(libraryRoot, scanCancellation.Token));
                catalog = scanned;
                // The window may have closed during the scan; then the result is kept but no
                // controls are updated.
                if (!IsLoaded)
                    return;

                PopulateCategoryTree();
                searchTextBox.IsEnabled = true;
                categoryTree.IsEnabled = true;
                materialList.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
                // The window was closed while scanning.
            }
            catch (Exception ex)
            {
                // Same closed-window check, so no message box appears over a window that is gone.
                if (!IsLoaded)
                    return;

                statusText.Text = ex.Message;
                MessageBox.Show(
                    this,
                    "The Created Materials folder could not be scanned." +
                        Environment.NewLine + Environment.NewLine + ex.Message,
                    "Browse Created Materials",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning,
                    MessageBoxResult.None,
                    520d);
            }
        }

        private void PopulateCategoryTree()
        {
            categoryTree.Items.Clear();

            // The root's empty Path means that selecting it clears the category filter.
            CategoryNode root = new() { Name = "All Materials", Path = string.Empty };
            foreach (SavedMaterialCatalogEntry entry in catalog)
            {
                root.MaterialCount++;
                CategoryNode node = root;
                string nodePath = string.Empty;

                // Splits on both separators and drops empties, so "Metals/Steel" and
                // "Metals\Steel\" both give Metals then Steel; an entry with an empty CategoryPath
                // is counted only at the root.
                foreach (string segment in entry.CategoryPath.Split(
                             new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                             StringSplitOptions.RemoveEmptyEntries))
                {
                    // Rejoins with the platform separator so each node's Path has the same form as
                    // the prefix that ApplyFilter builds.
                    nodePath = string.IsNullOrEmpty(nodePath)
                        ? segment
                        : nodePath + Path.DirectorySeparatorChar + segment;

                    // The lookup ignores case, so the first spelling seen sets the node's Name and
                    // Path.
                    if (!node.Children.TryGetValue(segment, out CategoryNode? child))
                    {
                        child = new CategoryNode { Name = segment, Path = nodePath };
                        node.Children.Add(segment, child);
                    }

                    child.MaterialCount++;
                    node = child;
                }
            }

            TreeViewItem rootItem = CreateCategoryTreeItem(root);
            rootItem.IsExpanded = true;
            categoryTree.Items.Add(rootItem);
            // Selecting the root once it is in the tree makes "All Materials" the starting view;
            // ApplyFilter then fills the list with the current category and search.
            rootItem.IsSelected = true;
            ApplyFilter();
        }

        private static TreeViewItem CreateCategoryTreeItem(CategoryNode node)
        {
            // The header shows the recursive count, for example "Steel (4)", and Tag carries the
            // path that the selection handler reads.
            TreeViewItem item = new()
            {
                Header = $"{node.Name} ({node.MaterialCount})",
                Tag = node.Path
            };

            foreach (CategoryNode child in node.Children.Values)
                item.Items.Add(CreateCategoryTreeItem(child));

            return item;
        }

        private void CategoryTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            // A null new value, such as a cleared selection, leaves the current filter in place.
            if (e.NewValue is TreeViewItem item && item.Tag is string path)
            {
                selectedCategory = path;
                ApplyFilter();
            }
        }

        private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            // The box stays disabled until the scan finishes, so earlier text changes do not
            // filter an empty catalog.
            if (searchTextBox.IsEnabled)
                ApplyFilter();
        }

        private void IconSizeSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateIconPresentation(e.NewValue);
        }

        private void UpdateIconPresentation(double requestedSize)
        {
            // Clamps to 64..220 and rounds. For example 150 gives width 168 and height 204 with
            // the name shown; 200 gives height 292 with details shown; 50 becomes 64, giving 82 by
            // 80 with icon only.
            double iconSize = Math.Round(Math.Clamp(requestedSize, 64d, 220d));
            bool showName = iconSize >= 96d;
            bool showStatus = iconSize >= 168d;
            MaterialThumbnailSize = iconSize;
            MaterialTileWidth = iconSize + 18d;
            MaterialTileHeight = iconSize + (showStatus ? 92d : showName ? 54d : 16d);
            MaterialNameVisibility = showName;
            MaterialDetailsVisibility = showStatus;
            if (iconSizeValueText != null)
                iconSizeValueText.Text = showStatus ? "Large — details" : showName ? "Medium — name" : "Small — icon";
        }

        private void ApplyFilter()
        {
            IEnumerable<SavedMaterialCatalogEntry> visible = catalog;
            if (!string.IsNullOrEmpty(selectedCategory))
            {
                // The trailing separator keeps "Metal" from matching "Metals" while still matching
                // "Metal\Steel".
                string prefix = selectedCategory + Path.DirectorySeparatorChar;
                visible = visible.Where(entry =>
                    entry.CategoryPath.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase) ||
                    entry.CategoryPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            }

            // Splits on spaces; every term must appear in SearchText (AND), and an empty box adds
            // no condition.
            string[] terms = (searchTextBox.Text ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string term in terms)
            {
                // The query is deferred until ToArray, and each Where keeps its own term.
                string filter = term;
                visible = visible.Where(entry => entry.SearchText.Contains(filter, StringComparison.OrdinalIgnoreCase));
            }

            // Materialised once so the list and the status count use the same set.
            SavedMaterialCatalogEntry[] filtered = visible.ToArray();
            materialList.ItemsSource = filtered;
            UpdateStatus(filtered.Length);
        }

        private void MaterialList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            loadButton.IsEnabled = materialList.SelectedItems.Count > 0;
            // The list's item count stands in for the number of visible materials.
            UpdateStatus(materialList.Items.Count);
        }

        private void MaterialList_MouseDoubleClick(object? sender, TappedEventArgs e)
        {
            // Double-click opens what's selected without making the user aim at
            // the filename or status line under the preview icon.
            if (ControlExtensions.ContainerFromElement(materialList, e.Source as AvaloniaObject) is ListBoxItem)
                ConfirmSelection();
        }

        private void LoadButton_Click(object? sender, RoutedEventArgs e) => ConfirmSelection();

        private void ConfirmSelection()
        {
            // Several selected entries may share a material file, so paths are deduplicated
            // case-insensitively.
            string[] files = materialList.SelectedItems
                .OfType<SavedMaterialCatalogEntry>()
                .Select(entry => entry.MaterialFilePath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // With nothing selected the window stays open and no result is set.
            if (files.Length == 0)
                return;

            SelectedMaterialFiles = files;
            DialogResult = true;
        }

        private void OpenFilesButton_Click(object? sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = MaterialViewer.CreateLoadSavedMaterialsDialog();
            // A cancelled file dialog leaves the browser open and SelectedMaterialFiles unchanged.
            if (dialog.ShowDialog(this) != true)
                return;

            SelectedMaterialFiles = dialog.FileNames;
            DialogResult = true;
        }

        private void UpdateStatus(int visibleCount)
        {
            int selected = materialList.SelectedItems.Count;
            // Counts previews across the whole catalog, not just the filtered entries.
            int iconCount = catalog.Count(entry => entry.HasPreview);
            statusText.Text = $"Showing {visibleCount:N0} of {catalog.Count:N0} materials.  " +
                              $"{selected:N0} selected.  {iconCount:N0} have saved icons.";
        }
    }
}
