/*
 * A modal-style browser for picking an image file or one or more PBR material folders, or for
 * plain browsing, depending on the selection mode given to the constructor. A lazily filled
 * directory tree on the left and a tile panel on the right are kept in step by NavigateDirectory,
 * which lists a folder, rebuilds the tiles and then selects the matching tree node through
 * SynchronizeDirectoryTree. Clicks on tiles feed either a single selection
 * (selectedTile/selectedEntry) or, in multi-material mode, an anchor-based list of selected tiles.
 * ConfirmSelection turns the current selection into the public result properties and sets
 * DialogResult to true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Teltazo.AvaloniaUI
{
    public partial class TextureBitmapBrowserWindow : ApplicationWindow
    {
        /// <summary>
        /// Pixel size passed to the thumbnail cache and also the fixed height of each tile's
        /// preview row, so cached images and layout agree.
        /// </summary>
        private const int ThumbnailSize = 128;

        /// <summary>
        /// Single-selection state: the highlighted tile and its entry. selectedEntry can also be
        /// set with no tile when the open folder itself is selectable.
        /// </summary>
        private Border? selectedTile;
        private BrowserEntry? selectedEntry;
        /// <summary>
        /// Multi-selection state, used only when AllowMultipleMaterialSelection is true. The anchor
        /// is the tile that Shift-click ranges start from.
        /// </summary>
        private readonly List<Border> selectedMaterialTiles = [];
        private Border? materialSelectionAnchor;
        /// <summary>
        /// Absolute path of the folder shown in the tiles. It is null until the first successful
        /// navigation and is the base for resolving relative paths typed by the user.
        /// </summary>
        private string? currentDirectory;
        /// <summary>
        /// Set while code changes the tree's selection, so the selection-changed handler does not
        /// start a second navigation.
        /// </summary>
        private bool synchronizingTree;
        /// <summary>
        /// Set once the window closes, so the async Browse handler skips UI updates after its
        /// awaits return.
        /// </summary>
        private bool closed;

        public TextureBitmapBrowserWindow(TextureBitmapBrowserSelectionMode selectionMode, bool allowMultipleMaterialSelection = false)
        {
            SelectionMode = selectionMode;
            // Multi-selection is forced off outside PbrMaterial mode, so every later check of this
            // property also implies material mode.
            AllowMultipleMaterialSelection = selectionMode == TextureBitmapBrowserSelectionMode.PbrMaterial && allowMultipleMaterialSelection;
            InitializeComponent();
            Title = selectionMode switch
            {
                TextureBitmapBrowserSelectionMode.Bitmap => "Select Texture or Bitmap",
                TextureBitmapBrowserSelectionMode.PbrMaterial => AllowMultipleMaterialSelection ? "Select PBR Material Folders" : "Select PBR Material Folder",
                _ => "Texture and Bitmap Browser"
            };
            // Browse mode only views folders, so it has no button to confirm a choice.
            if (selectionMode == TextureBitmapBrowserSelectionMode.Browse)
            {
                selectButton.IsVisible = false;
            }
            else
            {
                selectButton.Content = selectionMode == TextureBitmapBrowserSelectionMode.Bitmap
                    ? "Select Image"
                    : AllowMultipleMaterialSelection ? "Select Materials" : "Select Material";
            }

            Closed += (_, _) => closed = true;
            // The handler is registered for the tunnel phase with handledEventsToo, so Alt+Up
            // reaches the window before child controls such as the location box. It still fires if
            // one of them has already marked the key handled.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key == Key.Up && e.KeyModifiers == KeyModifiers.Alt)
                {
                    e.Handled = true;
                    NavigateUp();
                }
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            // Runs after InitializeComponent, because it fills the named tree, tile panel and
            // status controls.
            PopulateRootDirectories();
        }

        public TextureBitmapBrowserSelectionMode SelectionMode { get; }
        public bool AllowMultipleMaterialSelection { get; }
        public string? SelectedBitmapPath { get; private set; }
        public string? SelectedMaterialDirectory { get; private set; }
        public IReadOnlyList<string> SelectedMaterialDirectories { get; private set; } = [];

        /// <summary>
        /// Adds one tree root for each configured library folder, then opens the first root. If
        /// none are configured, it shows an empty-state hint and leaves currentDirectory null.
        /// </summary>
        private void PopulateRootDirectories()
        {
            foreach (string directory in TextureBitmapDirectoryStore.GetBrowsableDirectories())
            {
                directoryTree.Items.Add(CreateDirectoryTreeItem(directory));
            }

            if (directoryTree.Items.Count == 0)
            {
                statusText.Text = "Choose Browse or enter a folder path to find materials.";
                tilePanel.Children.Add(CreateEmptyState("No library folders are configured. Use Browse to open a folder."));
                return;
            }

            if (directoryTree.Items[0] is not TreeViewItem firstRoot) return;
            // The first root starts expanded only when it is the sole root. With several roots,
            // the tree stays collapsed to keep them all visible.
            firstRoot.IsExpanded = directoryTree.Items.Count == 1;
            NavigateDirectory(firstRoot.Tag as string);
        }

        /// <summary>
        /// Builds a tree node whose Tag holds the full path that the rest of the code reads. The
        /// header falls back to the whole path when DirectoryInfo reports an empty name.
        /// </summary>
        private TreeViewItem CreateDirectoryTreeItem(string path)
        {
            var directory = new DirectoryInfo(path);
            var item = new TreeViewItem
            {
                Header = string.IsNullOrEmpty(directory.Name) ? path : directory.Name,
                Tag = path
            };
            // An empty TreeViewItem with a null Tag acts as a placeholder, so the expander arrow
            // shows before any children are loaded. EnsureDirectoryChildren later swaps it for
            // real nodes.
            if (HasSubdirectories(path))
            {
                item.Items.Add(new TreeViewItem());
                item.Expanded += DirectoryTreeItem_Expanded;
            }

            return item;
        }

        /// <summary>
        /// Any failure, such as a missing or denied folder, counts as having no subfolders, so the
        /// node is built without an expander instead of throwing.
        /// </summary>
        private static bool HasSubdirectories(string path)
        {
            try
            {
                return Directory.EnumerateDirectories(path).Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void DirectoryTreeItem_Expanded(object? sender, RoutedEventArgs e)
        {
            if (sender is TreeViewItem item) EnsureDirectoryChildren(item);
        }

        /// <summary>
        /// Replaces the lone placeholder child with one node for each subfolder, sorted
        /// case-insensitively. The guard makes repeat calls do nothing once real children, or no
        /// placeholder, are present.
        /// </summary>
        private void EnsureDirectoryChildren(TreeViewItem item)
        {
            if (item.Items.Count != 1 || item.Items[0] is not TreeViewItem placeholder || placeholder.Tag is not null)
            {
                return;
            }

            try
            {
                // Children are built into an array before Clear, so an enumeration error leaves
                // the placeholder in place and a later expand can retry.
                var children = Directory.EnumerateDirectories((string)item.Tag!)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .Select(CreateDirectoryTreeItem)
                    .ToArray();
                item.Items.Clear();
                foreach (var child in children) item.Items.Add(child);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Turns the TreeView's SelectionChanged arguments into old/new value arguments, taking the
        /// first removed and first added item, and passes them to the shared handler.
        /// </summary>
        private void DirectoryTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            DirectoryTree_SelectedItemChanged(sender, new RoutedPropertyChangedEventArgs<object?>(
                e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null,
                e.AddedItems.Count > 0 ? e.AddedItems[0] : null));
        }

        private void DirectoryTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
        {
            // Ignores tree changes made by SynchronizeDirectoryTree and nodes without a path Tag,
            // such as placeholders.
            if (synchronizingTree || e.NewValue is not TreeViewItem { Tag: string path }) return;
            NavigateDirectory(path);
        }

        /// <summary>
        /// Central navigation: resolves the path, lists subfolders first and then supported image
        /// files, each group sorted case-insensitively, and only then replaces the view. It returns
        /// false and leaves the current view as it was when the folder can't be read.
        /// </summary>
        internal bool NavigateDirectory(string? directory)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(directory)) throw new IOException("Enter a folder path.");
                // Relative input is resolved against the folder now shown. For example, " Wood\ "
                // while in C:\Textures becomes C:\Textures\Wood, since the trim and
                // TrimEndingDirectorySeparator drop the surrounding spaces and trailing slash. A
                // drive root such as C:\ keeps its separator.
                string directoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory.Trim(), currentDirectory ?? Environment.CurrentDirectory));
                // The listing is materialized with ToArray inside the try, so any I/O error
                // happens before ClearSelection or any change to the tiles.
                var entries = Directory.EnumerateDirectories(directoryPath)
                    .OrderBy(child => child, StringComparer.OrdinalIgnoreCase)
                    .Select(CreateDirectoryEntry)
                    .Concat(Directory.EnumerateFiles(directoryPath)
                        .Where(TextureBitmapBrowserScanner.IsSupportedImageFile)
                        .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                        .Select(file => new BrowserEntry { Path = file, Name = Path.GetFileName(file), IsDirectory = false }))
                    .ToArray();

                ClearSelection();
                currentDirectory = directoryPath;
                locationText.Text = directoryPath;
                // GetParent is null at a root, so the Up button is disabled there. NavigateUp
                // makes the same check.
                upButton.IsEnabled = Directory.GetParent(directoryPath) is not null;
                SynchronizeDirectoryTree(directoryPath);
                tilePanel.Children.Clear();
                foreach (var entry in entries) tilePanel.Children.Add(CreateTile(entry));
                if (entries.Length == 0) tilePanel.Children.Add(CreateEmptyState("This folder contains no subfolders or supported texture files."));
                statusText.Text = SelectionMode == TextureBitmapBrowserSelectionMode.Bitmap
                    ? "Select an image, or double-click a folder to browse it."
                    : SelectionMode == TextureBitmapBrowserSelectionMode.PbrMaterial
                        ? AllowMultipleMaterialSelection
                            ? "Select PBR material folders. Use Ctrl-click or Shift-click to select multiple."
                            : "Select a PBR material folder, or double-click a folder to browse it."
                        : "Double-click a folder to browse it.";
                // If the open folder itself counts as selectable, for example a PBR material
                // folder in material mode, it is preselected with no tile. Select is enabled and
                // its path replaces the usage hint in the status text.
                var directorySelection = CreateDirectoryEntry(directoryPath);
                if (CanSelect(directorySelection))
                {
                    selectedEntry = directorySelection;
                    selectButton.IsEnabled = true;
                    statusText.Text = directoryPath;
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                statusText.Text = $"Cannot browse '{directory}': {ex.Message}";
                // After a failed navigation, the tree is pointed back at the folder still shown,
                // in case the failure came from clicking a different node.
                if (currentDirectory is not null) SynchronizeDirectoryTree(currentDirectory);
                return false;
            }
        }

        /// <summary>
        /// Selects the tree node for path, expanding and filling ancestors on the way and adding
        /// nodes or a new root when they are missing. The synchronizingTree flag is reset in
        /// finally, so an exception can't leave tree navigation disabled.
        /// </summary>
        private void SynchronizeDirectoryTree(string path)
        {
            synchronizingTree = true;
            try
            {
                // Finds the most specific root that equals or contains path. With roots D:\Lib and
                // D:\Lib\Wood and a path of D:\Lib\Wood\Oak, both match, and the longer
                // D:\Lib\Wood wins, leaving only the "Oak" segment to walk.
                var item = directoryTree.Items.OfType<TreeViewItem>()
                    .Where(root =>
                    {
                        if (root.Tag is not string rootPath) return false;
                        rootPath = Path.TrimEndingDirectorySeparator(rootPath);
                        // Adding a separator to the prefix stops D:\Lib from matching D:\Library.
                        // A root such as C:\ already ends in one and is used as it is.
                        string rootPrefix = Path.EndsInDirectorySeparator(rootPath)
                            ? rootPath
                            : rootPath + Path.DirectorySeparatorChar;
                        return string.Equals(path, rootPath, PathComparison) || path.StartsWith(rootPrefix, PathComparison);
                    })
                    .OrderByDescending(root => ((string)root.Tag!).Length)
                    .FirstOrDefault() ?? CreateDirectoryTreeItem(path);
                if (!directoryTree.Items.Contains(item)) directoryTree.Items.Add(item);

                // GetRelativePath returns "." when path is the root itself, which skips the walk.
                string relativePath = Path.GetRelativePath((string)item.Tag!, path);
                if (relativePath != ".")
                {
                    string childPath = (string)item.Tag!;
                    foreach (string segment in relativePath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
                    {
                        childPath = Path.Combine(childPath, segment);
                        // Children are loaded before IsExpanded is set. The Expanded handler then
                        // finds no placeholder and does nothing.
                        EnsureDirectoryChildren(item);
                        item.IsExpanded = true;
                        var child = item.Items.OfType<TreeViewItem>()
                            .FirstOrDefault(candidate => candidate.Tag is string candidatePath
                                && string.Equals(candidatePath, childPath, PathComparison));
                        // A folder missing from the loaded children, for example one created after
                        // its parent was expanded, is added on the spot so the walk can go on.
                        if (child is null)
                        {
                            child = CreateDirectoryTreeItem(childPath);
                            item.Items.Add(child);
                        }
                        item = child;
                    }
                }

                directoryTree.SelectedItem = item;
                item.BringIntoView();
            }
            finally
            {
                synchronizingTree = false;
            }
        }

        /// <summary>
        /// Paths are compared case-insensitively on Windows and case-sensitively elsewhere, to
        /// follow the usual file-system rules.
        /// </summary>
        private static StringComparison PathComparison => OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        private void NavigateUp()
        {
            string? parent = currentDirectory is null ? null : Directory.GetParent(currentDirectory)?.FullName;
            if (parent is not null) NavigateDirectory(parent);
        }

        private void UpButton_Click(object? sender, RoutedEventArgs e) => NavigateUp();

        private void LocationText_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            NavigateDirectory(locationText.Text);
        }

        /// <summary>
        /// async void because it is an event handler. Every exception is caught so none escapes to
        /// the dispatcher. The button is disabled during the picker so only one picker is open at a
        /// time.
        /// </summary>
        private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            browseButton.IsEnabled = false;
            try
            {
                // The current folder is offered as the picker's start location when the storage
                // provider can resolve it. Otherwise the picker is given null.
                IStorageProvider storageProvider = StorageProvider;
                var currentFolder = currentDirectory is null
                    ? null
                    : await storageProvider.TryGetFolderFromPathAsync(currentDirectory);
                var selectedFolders = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Browse material and texture folders",
                    AllowMultiple = false,
                    SuggestedStartLocation = currentFolder
                });
                // The window may have closed while the picker was open. An empty result means the
                // user cancelled.
                if (closed || selectedFolders.Count == 0) return;

                // TryGetLocalPath returns null for folders that have no local file-system path,
                // and those can't be listed with System.IO.
                string? selectedDirectory = selectedFolders[0].TryGetLocalPath();
                if (selectedDirectory is null)
                {
                    statusText.Text = "Choose a folder available on this computer.";
                    return;
                }
                NavigateDirectory(selectedDirectory);
            }
            catch (Exception ex)
            {
                if (!closed) statusText.Text = $"Unable to open the folder browser: {ex.Message}";
            }
            finally
            {
                if (!closed) browseButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks the scanner whether the folder is a PBR material and which preview to show. This
        /// touches the disk for each subfolder listed.
        /// </summary>
        private static BrowserEntry CreateDirectoryEntry(string directory)
        {
            var info = TextureBitmapBrowserScanner.InspectDirectory(directory);
            return new BrowserEntry
            {
                Path = directory,
                Name = new DirectoryInfo(directory).Name,
                IsDirectory = true,
                IsPbrMaterial = info.IsPbrMaterial,
                PreviewPath = info.PreviewPath,
                PreviewIsPreRendered = info.PreviewIsPreRendered
            };
        }

        /// <summary>
        /// Builds a fixed 150×184 tile: a ThumbnailSize-high preview row, then the name and a type
        /// label. The tile's Tag holds the BrowserEntry that every click handler reads back.
        /// </summary>
        private Border CreateTile(BrowserEntry entry)
        {
            var tile = new Border
            {
                Width = 150,
                Height = 184,
                Margin = new Thickness(4),
                Padding = new Thickness(5),
                BorderThickness = new Thickness(1),
                BorderBrush = GetResourceBrush("ApplicationBorderBrush", Brushes.Gray),
                Background = GetResourceBrush("ApplicationAlternateSurfaceBrush", Brushes.Transparent),
                Tag = entry,
                Cursor = entry.IsDirectory ? Cursors.Hand : Cursors.Arrow
            };
            tile.PointerReleased += Tile_MouseLeftButtonUp;
            tile.PointerPressed += Tile_MouseLeftButtonDown;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ThumbnailSize) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var thumbnailBorder = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = GetResourceBrush("ApplicationBorderBrush", Brushes.Gray),
                Background = Brushes.Black
            };
            var thumbnail = LoadTileImage(entry);
            // When no thumbnail loads, a text placeholder names the kind of entry instead.
            thumbnailBorder.Child = thumbnail is not null
                ? new Image { Source = thumbnail, Stretch = Stretch.Uniform, UseLayoutRounding = true }
                : new TextBlock
                {
                    Text = entry.IsPbrMaterial ? "PBR" : entry.IsDirectory ? "Folder" : "Image",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = GetResourceBrush("ApplicationSecondaryForegroundBrush", Brushes.LightGray)
                };
            grid.Children.Add(thumbnailBorder);

            var labelPanel = new StackPanel { Margin = new Thickness(0, 5, 0, 0) };
            labelPanel.Children.Add(new TextBlock
            {
                Text = entry.Name,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxHeight = 34,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center
            });
            // Files show their extension in upper case without the dot, so wood.png gets "PNG".
            labelPanel.Children.Add(new TextBlock
            {
                Text = entry.IsPbrMaterial
                    ? "PBR material"
                    : entry.IsDirectory ? "Folder" : Path.GetExtension(entry.Path).TrimStart('.').ToUpperInvariant(),
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11,
                Foreground = GetResourceBrush("ApplicationSecondaryForegroundBrush", Brushes.LightGray)
            });
            Grid.SetRow(labelPanel, 1);
            grid.Children.Add(labelPanel);

            tile.Child = grid;
            return tile;
        }

        /// <summary>
        /// Chooses the tile image. A folder with no preview has none. A pre-rendered preview is
        /// loaded as it is. Otherwise a thumbnail is made from the folder's preview file, or from
        /// the image itself for files. It returns null when the cache can't supply one.
        /// </summary>
        private static BitmapSource? LoadTileImage(BrowserEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.PreviewPath) && entry.IsDirectory) return null;
            if (entry.PreviewIsPreRendered
                && TextureBitmapThumbnailCache.TryLoadImage(entry.PreviewPath, ThumbnailSize, out var preview))
            {
                return preview;
            }

            // This point is also reached when loading a pre-rendered preview failed, and then the
            // same PreviewPath is tried through TryGetThumbnail.
            string thumbnailPath = entry.IsDirectory && entry.PreviewPath is not null
                ? entry.PreviewPath
                : entry.Path;
            return TextureBitmapThumbnailCache.TryGetThumbnail(thumbnailPath, ThumbnailSize, out var thumbnail)
                ? thumbnail
                : null;
        }

        /// <summary>
        /// Single click handling, run on release of the left button. The Contains check drops
        /// releases from a tile already removed by a double-click navigation, and entries that
        /// can't be selected in this mode are ignored.
        /// </summary>
        private void Tile_MouseLeftButtonUp(object? sender, PointerEventArgs e)
        {
            if (e is not PointerReleasedEventArgs releasedEvent
                || releasedEvent.InitialPressMouseButton != MouseButton.Left
                || sender is not Border tile
                || !tilePanel.Children.Contains(tile)
                || tile.Tag is not BrowserEntry entry
                || !CanSelect(entry))
            {
                return;
            }

            if (AllowMultipleMaterialSelection)
            {
                SetMaterialTileSelection(tile, Keyboard.Modifiers);
                return;
            }
            SetSelectedTile(tile, entry);
        }

        /// <summary>
        /// Double-click handling, on the second press. A selectable entry is chosen and confirmed
        /// at once, and an unselectable folder is opened. Other unselectable entries do nothing.
        /// </summary>
        private void Tile_MouseLeftButtonDown(object? sender, PointerEventArgs e)
        {
            var pressedEvent = e as PointerPressedEventArgs;
            if (pressedEvent is null
                || pressedEvent.ClickCount != 2
                || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                || sender is not Border tile
                || tile.Tag is not BrowserEntry entry) return;

            if (CanSelect(entry))
            {
                SetSelectedTile(tile, entry);
                ConfirmSelection();
            }
            else if (entry.IsDirectory)
            {
                NavigateDirectory(entry.Path);
            }
        }

        /// <summary>
        /// Whether an entry may be picked is decided by the scanner from the mode and the entry's
        /// folder and PBR flags, so tile clicks, preselection and confirmation all share one rule.
        /// </summary>
        private bool CanSelect(BrowserEntry entry)
        {
            return TextureBitmapBrowserScanner.CanSelect(SelectionMode, entry.IsDirectory, entry.IsPbrMaterial);
        }

        /// <summary>
        /// Moves the single highlight to this tile and clears any multi-selection, so the two kinds
        /// of selection never show at once.
        /// </summary>
        private void SetSelectedTile(Border tile, BrowserEntry entry)
        {
            ClearMaterialTileSelection();
            if (selectedTile is not null) SetTileSelectedAppearance(selectedTile, false);
            selectedTile = tile;
            selectedEntry = entry;
            SetTileSelectedAppearance(selectedTile, true);
            selectButton.IsEnabled = true;
            statusText.Text = entry.Path;
        }

        /// <summary>
        /// Explorer-style multi-selection. Shift selects a range from the anchor among selectable
        /// tiles in panel order, Ctrl toggles one tile, and a plain click replaces the selection.
        /// Selectable tiles A–E with anchor B and Shift-click on E select B, C, D and E, and
        /// Ctrl+Shift adds them to what is already selected.
        /// </summary>
        private void SetMaterialTileSelection(Border tile, KeyModifiers modifiers)
        {
            bool extendRange = (modifiers & KeyModifiers.Shift) == KeyModifiers.Shift;
            bool toggle = (modifiers & KeyModifiers.Control) != KeyModifiers.None;
            // Any preselected open folder is dropped, so only the clicked tiles count from now on.
            selectedEntry = null;
            selectedTile = null;
            if (extendRange && materialSelectionAnchor is not null)
            {
                var materialTiles = tilePanel.Children.OfType<Border>()
                    .Where(candidate => candidate.Tag is BrowserEntry candidateEntry && CanSelect(candidateEntry))
                    .ToList();
                int anchorIndex = materialTiles.IndexOf(materialSelectionAnchor);
                int currentIndex = materialTiles.IndexOf(tile);
                // If the anchor is no longer among the tiles, for example after navigating, a
                // Shift-click changes nothing. The anchor is also left unchanged by range
                // selection, so further Shift-clicks pivot on the same tile.
                if (anchorIndex >= 0 && currentIndex >= 0)
                {
                    if (!toggle)
                    {
                        ClearMaterialTileSelection(clearAnchor: false);
                    }
                    int firstIndex = Math.Min(anchorIndex, currentIndex);
                    int lastIndex = Math.Max(anchorIndex, currentIndex);
                    for (int index = firstIndex; index <= lastIndex; index++)
                    {
                        AddMaterialTileToSelection(materialTiles[index]);
                    }
                }
            }
            else if (toggle)
            {
                if (selectedMaterialTiles.Remove(tile)) SetTileSelectedAppearance(tile, false);
                else AddMaterialTileToSelection(tile);
                // A Ctrl-click always moves the anchor, even when it deselects the tile.
                materialSelectionAnchor = tile;
            }
            else
            {
                ClearMaterialTileSelection();
                AddMaterialTileToSelection(tile);
                materialSelectionAnchor = tile;
            }

            selectButton.IsEnabled = selectedMaterialTiles.Count > 0;
            statusText.Text = selectedMaterialTiles.Count switch
            {
                0 => "Select one or more PBR material folders.",
                1 => ((BrowserEntry)selectedMaterialTiles[0].Tag!).Path,
                _ => $"{selectedMaterialTiles.Count} materials selected"
            };
        }

        /// <summary>
        /// Ignores duplicates, so overlapping Shift ranges don't add a tile twice.
        /// </summary>
        private void AddMaterialTileToSelection(Border tile)
        {
            if (selectedMaterialTiles.Contains(tile)) return;
            selectedMaterialTiles.Add(tile);
            SetTileSelectedAppearance(tile, true);
        }

        /// <summary>
        /// clearAnchor is false only for Shift range replacement, which must keep its pivot.
        /// </summary>
        private void ClearMaterialTileSelection(bool clearAnchor = true)
        {
            foreach (var tile in selectedMaterialTiles) SetTileSelectedAppearance(tile, false);
            selectedMaterialTiles.Clear();
            if (clearAnchor) materialSelectionAnchor = null;
        }

        private void SetTileSelectedAppearance(Border tile, bool isSelected)
        {
            tile.BorderBrush = isSelected
                ? GetResourceBrush("ApplicationAccentBrush", Brushes.DodgerBlue)
                : GetResourceBrush("ApplicationBorderBrush", Brushes.Gray);
            tile.BorderThickness = new Thickness(isSelected ? 2 : 1);
        }

        /// <summary>
        /// Resets both kinds of selection and disables Select. NavigateDirectory calls this before
        /// building new tiles, so no stale tile stays referenced.
        /// </summary>
        private void ClearSelection()
        {
            if (selectedTile is not null) SetTileSelectedAppearance(selectedTile, false);
            ClearMaterialTileSelection();
            selectedTile = null;
            selectedEntry = null;
            selectButton.IsEnabled = false;
        }

        private void SelectButton_Clicked(object? sender, RoutedEventArgs e)
        {
            SelectButton_Click(sender, e);
        }

        private void SelectButton_Click(object? sender, RoutedEventArgs e) => ConfirmSelection();

        /// <summary>
        /// Copies the selection into the result properties and sets DialogResult to true. It
        /// returns without setting DialogResult when nothing valid is chosen.
        /// </summary>
        private void ConfirmSelection()
        {
            if (AllowMultipleMaterialSelection)
            {
                var materialEntries = selectedMaterialTiles
                    .Select(tile => tile.Tag as BrowserEntry)
                    .Where(entry => entry is not null && CanSelect(entry));
                // The preselected open folder, if any, comes first, so it becomes
                // SelectedMaterialDirectory.
                if (selectedEntry is not null && CanSelect(selectedEntry))
                {
                    materialEntries = materialEntries.Prepend(selectedEntry);
                }

                // Duplicates are removed case-insensitively, so the open folder also picked as a
                // tile is listed once. An empty result returns before DialogResult is set.
                SelectedMaterialDirectories = materialEntries
                    .Select(entry => entry!.Path)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                SelectedMaterialDirectory = SelectedMaterialDirectories.FirstOrDefault();
                if (SelectedMaterialDirectories.Count == 0) return;

                DialogResult = true;
                return;
            }

            if (selectedEntry is null || !CanSelect(selectedEntry)) return;
            // Outside Bitmap mode, the single chosen folder fills both material properties, so
            // callers can read either one.
            if (SelectionMode == TextureBitmapBrowserSelectionMode.Bitmap) SelectedBitmapPath = selectedEntry.Path;
            else
            {
                SelectedMaterialDirectory = selectedEntry.Path;
                SelectedMaterialDirectories = [selectedEntry.Path];
            }
            DialogResult = true;
        }

        private Border CreateEmptyState(string text)
        {
            return new Border
            {
                Padding = new Thickness(16),
                Child = new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = GetResourceBrush("ApplicationSecondaryForegroundBrush", Brushes.LightGray)
                }
            };
        }

        /// <summary>
        /// Looks up a theme brush by key and uses the fallback when the key is missing or holds
        /// something other than a brush.
        /// </summary>
        private IBrush GetResourceBrush(string resourceKey, IBrush fallback)
        {
            return this.TryFindResource(resourceKey) as IBrush ?? fallback;
        }

        /// <summary>
        /// One tile's data: a subfolder or a supported image file. The PBR flag and preview fields
        /// are filled only for folders, from the scanner's inspection.
        /// </summary>
        private sealed class BrowserEntry
        {
            public required string Path { get; init; }
            public required string Name { get; init; }
            public required bool IsDirectory { get; init; }
            public bool IsPbrMaterial { get; init; }
            public string? PreviewPath { get; init; }
            /// <summary>
            /// Tells LoadTileImage to load PreviewPath as a ready-made image and not to generate a
            /// thumbnail from it first.
            /// </summary>
            public bool PreviewIsPreRendered { get; init; }
        }
    }
}
