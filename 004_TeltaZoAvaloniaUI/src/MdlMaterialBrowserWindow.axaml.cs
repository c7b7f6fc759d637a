/*
 * Scans a folder tree for MDL materials on a background thread, groups the resulting entries into
 * a category tree, and filters the material list by the selected category and search words. The
 * caller reads the result as either SelectedMaterials or SelectedFiles, and the dialog fills
 * exactly one of the two before setting DialogResult. Each scan gets its own cancellation source,
 * and scanCancellation holds the one for the newest scan; when a scan finishes it compares its
 * source with that field by reference and throws away its result if a newer scan has started. The
 * closed, scanning and choosingFolder flags decide which navigation controls are enabled and make
 * late async continuations stop early. The thumbnail-size slider sets the tile size and visibility
 * properties.
 */
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// A standalone dialog for locating MDL modules and packages on a computer,
/// indexing the materials they declare, and choosing materials to import.
/// </summary>
public partial class MdlMaterialBrowserWindow : ApplicationWindow
{
  /// <summary>
  /// These defaults are replaced in the constructor by values worked out from the slider's starting
  /// value.
  /// </summary>
  public static readonly AvaloniaProperty MaterialThumbnailSizeProperty = UiProperty.Register(
    nameof(MaterialThumbnailSize), typeof(double), typeof(MdlMaterialBrowserWindow), new PropertyMetadata(112.0, null, null), null);

  public static readonly AvaloniaProperty MaterialTileWidthProperty = UiProperty.Register(
    nameof(MaterialTileWidth), typeof(double), typeof(MdlMaterialBrowserWindow), new PropertyMetadata(130.0, null, null), null);

  public static readonly AvaloniaProperty MaterialTileHeightProperty = UiProperty.Register(
    nameof(MaterialTileHeight), typeof(double), typeof(MdlMaterialBrowserWindow), new PropertyMetadata(166.0, null, null), null);

  public static readonly AvaloniaProperty MaterialNameIsVisibleProperty = UiProperty.Register(
    nameof(MaterialNameVisibility), typeof(bool), typeof(MdlMaterialBrowserWindow), new PropertyMetadata(true, null, null), null);

  public static readonly AvaloniaProperty MaterialDetailsIsVisibleProperty = UiProperty.Register(
    nameof(MaterialDetailsVisibility), typeof(bool), typeof(MdlMaterialBrowserWindow), new PropertyMetadata(false, null, null), null);

  /// <summary>
  /// Absolute path of the folder currently shown. It changes only after a scan of a new folder
  /// succeeds, so Up and Browse always start from a folder that was indexed.
  /// </summary>
  private string libraryRoot;
  /// <summary>
  /// Replaced as a whole after each successful scan; ApplyFilter and the category counts read only
  /// this list.
  /// </summary>
  private IReadOnlyList<MdlMaterialCatalogEntry> catalog = Array.Empty<MdlMaterialCatalogEntry>();
  /// <summary>
  /// Empty means the root "All Materials" node. Otherwise it holds a category path joined with the
  /// directory separator, the same string stored in a tree item's Tag.
  /// </summary>
  private string selectedCategory = string.Empty;
  /// <summary>
  /// Null when no scan is running. Its reference identity marks the newest scan.
  /// </summary>
  private CancellationTokenSource? scanCancellation;
  private int scanWarningCount;
  /// <summary>
  /// Makes sure the first scan runs only once, even if Loaded fires again.
  /// </summary>
  private bool scanStarted;
  private bool scanning;
  private bool choosingFolder;
  private bool closed;

  /// <summary>
  /// The definitions selected by the user. Empty when standalone files were
  /// chosen or when the dialog was cancelled.
  /// </summary>
  internal IReadOnlyList<MdlMaterialCatalogEntry> SelectedMaterials { get; private set; } = Array.Empty<MdlMaterialCatalogEntry>();

  /// <summary>
  /// Standalone files chosen through the ordinary file picker. Empty when
  /// catalogue entries were chosen or when the dialog was cancelled.
  /// </summary>
  internal IReadOnlyList<string> SelectedFiles { get; private set; } = Array.Empty<string>();

  /// <summary>
  /// Creates an independent material/module browser for a directory tree.
  /// </summary>
  public MdlMaterialBrowserWindow(string rootDirectory)
  {
    // The path is made absolute so Directory.GetParent and the path shown to the user are
    // consistent.
    libraryRoot = Path.GetFullPath(rootDirectory ?? string.Empty);
    InitializeComponent();
    libraryPathText.Text = libraryRoot;
    ToolTip.SetTip(libraryPathText, libraryRoot);
    // Applies the slider's starting value so the tile properties match it before the first layout.
    UpdateIconPresentation(iconSizeSlider.Value);
    // The first scan is put off until the window has loaded, so the dialog appears before indexing
    // starts.
    Loaded += MdlMaterialBrowserWindow_Loaded;
  }

  /// <summary>
  /// Square cached preview size for material image tiles.
  /// </summary>
  public double MaterialThumbnailSize
  {
    get => (double)GetValue(MaterialThumbnailSizeProperty)!;
    private set => SetValue(MaterialThumbnailSizeProperty, value);
  }

  /// <summary>
  /// Width of a material tile in the wrapped image grid.
  /// </summary>
  public double MaterialTileWidth
  {
    get => (double)GetValue(MaterialTileWidthProperty)!;
    private set => SetValue(MaterialTileWidthProperty, value);
  }

  /// <summary>
  /// Height of a material tile in the wrapped image grid.
  /// </summary>
  public double MaterialTileHeight
  {
    get => (double)GetValue(MaterialTileHeightProperty)!;
    private set => SetValue(MaterialTileHeightProperty, value);
  }

  /// <summary>
  /// Whether compact image tiles display their material name.
  /// </summary>
  public bool MaterialNameVisibility
  {
    get => (bool)GetValue(MaterialNameIsVisibleProperty)!;
    private set => SetValue(MaterialNameIsVisibleProperty, value);
  }

  /// <summary>
  /// Whether large image tiles display extra catalogue details.
  /// </summary>
  public bool MaterialDetailsVisibility
  {
    get => (bool)GetValue(MaterialDetailsIsVisibleProperty)!;
    private set => SetValue(MaterialDetailsIsVisibleProperty, value);
  }

  /// <summary>
  /// This and the next four handlers adapt Avalonia event signatures to the WPF-style handlers
  /// further down.
  /// </summary>
  private void IconSizeSlider_RangeValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
  {
    IconSizeSlider_ValueChanged(sender, new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue));
  }

  private void CategoryTree_SelectionChanged(object? sender, SelectionChangedEventArgs e)
  {
    // Only the first removed and first added items are passed on; the tree is used with one
    // selection at a time.
    CategoryTree_SelectedItemChanged(sender, new RoutedPropertyChangedEventArgs<object?>(
      e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null,
      e.AddedItems.Count > 0 ? e.AddedItems[0] : null));
  }

  private void MaterialList_DoubleTapped(object? sender, TappedEventArgs e)
  {
    MaterialList_MouseDoubleClick(sender, e);
  }

  private void OpenFilesButton_RoutedClick(object? sender, RoutedEventArgs e)
  {
    OpenFilesButton_Click(sender, e);
  }

  private void ImportButton_RoutedClick(object? sender, RoutedEventArgs e)
  {
    ImportButton_Click(sender, e);
  }

  protected override void OnClosed(EventArgs e)
  {
    // The flag is set before cancelling, so a scan that is still being awaited sees it and leaves
    // the controls alone.
    closed = true;
    scanCancellation?.Cancel();
    base.OnClosed(e);
  }

  private async void MdlMaterialBrowserWindow_Loaded(object? sender, RoutedEventArgs e)
  {
    if (scanStarted)
    {
      return;
    }

    scanStarted = true;
    await NavigateLibraryAsync(libraryRoot);
  }

  private async Task NavigateLibraryAsync(string directory)
  {
    if (closed)
    {
      return;
    }

    // Only the latest requested folder may populate the browser. This prevents
    // an old folder scan from replacing a newer one if folders are changed
    // quickly.
    scanCancellation?.Cancel();
    CancellationTokenSource currentScanCancellation = new();
    CancellationToken token = currentScanCancellation.Token;
    scanCancellation = currentScanCancellation;
    scanning = true;
    // The tree, search box and list stay disabled until this scan settles, so nobody can filter or
    // pick from a catalogue that is about to be replaced.
    categoryTree.IsEnabled = searchTextBox.IsEnabled = materialList.IsEnabled = false;
    importButton.IsEnabled = false;
    statusText.Text = "Scanning MDL material library...";
    UpdateNavigationControls();

    try
    {
      string requestedRoot = Path.GetFullPath(directory);

      // The token goes both to Task.Run and into Scan, so a newer request can stop a scan before
      // it starts or while it runs.
      MdlMaterialCatalogResult result = await Task.Run(
        () => MdlMaterialCatalog.Scan(requestedRoot, token),
        token);

      // A scan that has been superseded, or that finishes after the window closed, drops its
      // result here.
      if (closed || !ReferenceEquals(scanCancellation, currentScanCancellation))
      {
        return;
      }

      libraryRoot = requestedRoot;
      libraryPathText.Text = requestedRoot;
      ToolTip.SetTip(libraryPathText, requestedRoot);

      catalog = result.Entries;
      scanWarningCount = result.Warnings.Count;
      selectedCategory = string.Empty;
      materialList.SelectedItems.Clear();
      SelectedMaterials = Array.Empty<MdlMaterialCatalogEntry>();
      SelectedFiles = Array.Empty<string>();
      // Clearing the search box raises TextChanged, but the box is still disabled, so
      // SearchTextBox_TextChanged skips filtering. PopulateCategoryTree then filters once against
      // the new catalogue.
      searchTextBox.Text = string.Empty;
      PopulateCategoryTree();
    }
    catch (OperationCanceledException)
    {
      // A newer folder selection superseded this scan.
    }
    catch (Exception ex)
    {
      if (!closed && ReferenceEquals(scanCancellation, currentScanCancellation))
      {
        statusText.Text = "Cannot browse this MDL folder: " + ex.Message;
      }
    }
    finally
    {
      // Only the scan that still owns scanCancellation resets the shared state. A superseded scan
      // must not re-enable controls while the newer scan is still running.
      if (ReferenceEquals(scanCancellation, currentScanCancellation))
      {
        scanCancellation = null;
        scanning = false;
        if (!closed)
        {
          categoryTree.IsEnabled = searchTextBox.IsEnabled = materialList.IsEnabled = true;
          importButton.IsEnabled = materialList.SelectedItems.Count > 0;
          UpdateNavigationControls();
        }
      }

      // Each scan disposes its own source, whether it succeeded, failed or was superseded.
      currentScanCancellation.Dispose();
    }
  }

  private void UpdateNavigationControls()
  {
    // Up works either inside a subcategory, where it moves to the parent category, or at the root
    // category when the folder has a parent directory.
    upButton.IsEnabled = !closed
      && !scanning
      && (selectedCategory.Length > 0 || Directory.GetParent(libraryRoot) is not null);
    browseButton.IsEnabled = !closed && !choosingFolder;
  }

  private async Task NavigateUpAsync()
  {
    if (closed || scanning)
    {
      return;
    }

    // Up first climbs the category tree and only leaves the folder from the root category. For
    // example, "Metals\Steel" becomes "Metals", and "Metals" becomes the empty path, which matches
    // the root item's Tag.
    if (selectedCategory.Length > 0)
    {
      string parent = Path.GetDirectoryName(selectedCategory) ?? string.Empty;
      TreeViewItem? parentItem = FindCategoryTreeItem(categoryTree.Items, parent);
      if (parentItem is not null)
      {
        // Setting SelectedItem raises the tree's selection event, which updates selectedCategory
        // and refilters the list.
        categoryTree.SelectedItem = parentItem;
        parentItem.IsExpanded = true;
        parentItem.BringIntoView();
      }

      return;
    }

    DirectoryInfo? parentDirectory = Directory.GetParent(libraryRoot);
    if (parentDirectory is not null)
    {
      await NavigateLibraryAsync(parentDirectory.FullName);
    }
  }

  private async void UpButton_Click(object? sender, RoutedEventArgs e)
  {
    await NavigateUpAsync();
  }

  protected override async void OnKeyDown(KeyEventArgs e)
  {
    // Alt+Up does the same as the Up button, and marking the key handled keeps the base class from
    // acting on it too.
    if (e.Key == Key.Up && e.KeyModifiers == KeyModifiers.Alt)
    {
      e.Handled = true;
      await NavigateUpAsync();
      return;
    }

    base.OnKeyDown(e);
  }

  private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
  {
    if (closed || choosingFolder)
    {
      return;
    }

    // Browse is disabled while the picker is open, so a second picker cannot be started.
    choosingFolder = true;
    UpdateNavigationControls();
    try
    {
      IStorageProvider storage = StorageProvider;
      // The picker is offered the current folder as a starting point only if that folder still
      // exists.
      IStorageFolder? suggestedStart = Directory.Exists(libraryRoot)
        ? await storage.TryGetFolderFromPathAsync(libraryRoot)
        : null;
      if (closed)
      {
        return;
      }

      IReadOnlyList<IStorageFolder> results = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
      {
        Title = "Browse MDL material folders",
        AllowMultiple = false,
        SuggestedStartLocation = suggestedStart,
      });
      if (closed || results.Count == 0)
      {
        return;
      }

      // Storage items that have no local file-system path return null and cannot be scanned.
      string? selectedPath = results[0].TryGetLocalPath();
      if (selectedPath is null)
      {
        statusText.Text = "Choose a folder available on this computer.";
        return;
      }

      await NavigateLibraryAsync(selectedPath);
    }
    catch (Exception ex)
    {
      if (!closed)
      {
        statusText.Text = "Unable to open the folder browser: " + ex.Message;
      }
    }
    finally
    {
      choosingFolder = false;
      if (!closed)
      {
        UpdateNavigationControls();
      }
    }
  }

  /// <summary>
  /// Depth-first search of the category items by Tag, returning the first exact, case-sensitive
  /// match.
  /// </summary>
  private static TreeViewItem? FindCategoryTreeItem(IEnumerable<object?> items, string path)
  {
    foreach (TreeViewItem item in items.OfType<TreeViewItem>())
    {
      if (item.Tag is string itemPath && itemPath == path)
      {
        return item;
      }

      TreeViewItem? match = FindCategoryTreeItem(item.Items, path);
      if (match is not null)
      {
        return match;
      }
    }

    return null;
  }

  /// <summary>
  /// Every entry counts toward the root and toward each level of its category path. For example,
  /// entries in "Metals" and "Metals\Steel" give root 2, Metals 2 and Steel 1. An entry with an
  /// empty CategoryPath counts only at the root.
  /// </summary>
  private void PopulateCategoryTree()
  {
    categoryTree.Items.Clear();
    CategoryNode root = new() { Name = "All Materials", Path = string.Empty };
    foreach (MdlMaterialCatalogEntry entry in catalog)
    {
      root.MaterialCount++;
      CategoryNode current = root;
      string path = string.Empty;
      foreach (string segment in entry.CategoryPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
      {
        path = path.Length == 0 ? segment : path + Path.DirectorySeparatorChar + segment;
        // Children are keyed case-insensitively, so "metals" and "Metals" merge into one node that
        // keeps the name and path of whichever appeared first.
        if (!current.Children.TryGetValue(segment, out CategoryNode? child))
        {
          child = new CategoryNode { Name = segment, Path = path };
          current.Children.Add(segment, child);
        }

        child.MaterialCount++;
        current = child;
      }
    }

    TreeViewItem rootItem = CreateCategoryTreeItem(root);
    rootItem.IsExpanded = true;
    categoryTree.Items.Add(rootItem);
    rootItem.IsSelected = true;
    ApplyFilter();
  }

  private static TreeViewItem CreateCategoryTreeItem(CategoryNode node)
  {
    TreeViewItem item = new()
    {
      Header = $"{node.Name} ({node.MaterialCount})",
      Tag = node.Path,
    };
    // SortedDictionary gives the children in case-insensitive alphabetical order.
    foreach (CategoryNode child in node.Children.Values)
    {
      item.Items.Add(CreateCategoryTreeItem(child));
    }

    return item;
  }

  private void CategoryTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
  {
    if (e.NewValue is TreeViewItem item && item.Tag is string path)
    {
      selectedCategory = path;
      ApplyFilter();
      UpdateNavigationControls();
    }
  }

  private void SearchTextBox_TextChanged(object? sender, TextChangedEventArgs e)
  {
    // Searching is skipped while a scan runs, so clearing the box during navigation does not
    // filter the old catalogue.
    if (searchTextBox.IsEnabled)
    {
      ApplyFilter();
    }
  }

  private void IconSizeSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
  {
    UpdateIconPresentation(e.NewValue);
  }

  private void UpdateIconPresentation(double requestedSize)
  {
    // The size is clamped to 64–220, and that sets three tiers. For example, 150 gives a 168×204
    // tile with the name shown; 30 becomes 64, giving an 82×80 icon-only tile; 170 gives a 188×296
    // tile with details.
    double thumbnailSize = Math.Round(Math.Clamp(requestedSize, 64.0, 220.0));
    double additionalHeight = thumbnailSize >= 168.0 ? 126.0 : thumbnailSize >= 96.0 ? 54.0 : 16.0;
    bool showName = thumbnailSize >= 96.0;
    bool showDetails = thumbnailSize >= 168.0;

    MaterialThumbnailSize = thumbnailSize;
    MaterialTileWidth = thumbnailSize + 18.0;
    MaterialNameVisibility = showName;
    MaterialDetailsVisibility = showDetails;
    MaterialTileHeight = thumbnailSize + additionalHeight;
    // Guard in case the size label is not available when this runs.
    if (iconSizeValueText is not null)
    {
      string sizeName = showDetails ? "Large — details" : showName ? "Medium — name" : "Small — icon";
      iconSizeValueText.Text = sizeName;
    }
  }

  private void ApplyFilter()
  {
    IEnumerable<MdlMaterialCatalogEntry> filtered = catalog;
    if (selectedCategory.Length > 0)
    {
      // The trailing separator lets "Metal" match only its own descendants, not "Metals\...". Both
      // the exact match and the prefix test ignore case.
      string prefix = selectedCategory + Path.DirectorySeparatorChar;
      filtered = filtered.Where(entry =>
        entry.CategoryPath.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase)
        || entry.CategoryPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    string searchText = searchTextBox.Text ?? string.Empty;
    string[] terms = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    foreach (string term in terms)
    {
      string filter = term;
      // Every space-separated word must appear somewhere in SearchText, ignoring case. For
      // example, "oak floor" keeps only entries containing both words.
      filtered = filtered.Where(entry => entry.SearchText.Contains(filter, StringComparison.OrdinalIgnoreCase));
    }

    // The query is turned into an array so it runs once and its length can go straight into the
    // status line.
    MdlMaterialCatalogEntry[] visible = filtered.ToArray();
    materialList.ItemsSource = visible;
    UpdateStatus(visible.Length);
  }

  private void MaterialList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
  {
    // Import stays off during a scan even when items are selected, which matches the guard in
    // ConfirmSelection.
    importButton.IsEnabled = !scanning && materialList.SelectedItems.Count > 0;
    UpdateStatus(materialList.ItemCount);
  }

  private void MaterialList_MouseDoubleClick(object? sender, TappedEventArgs e)
  {
    // Only double-taps on an actual list item confirm; a double-tap on empty list space is
    // ignored.
    if (e.Source is Visual source &&
        Avalonia.VisualTree.VisualExtensions.FindAncestorOfType<ListBoxItem>(source, true) is { } item &&
        materialList.IndexFromContainer(item) >= 0)
    {
      ConfirmSelection();
    }
  }

  private void ImportButton_Click(object? sender, RoutedEventArgs e)
  {
    ConfirmSelection();
  }

  private void ConfirmSelection()
  {
    if (closed || scanning)
    {
      return;
    }

    // Duplicates are removed by module path and material name, ignoring case. The NUL separator
    // keeps different pairs from joining into the same key.
    MdlMaterialCatalogEntry[] selected = materialList.SelectedItems
      .OfType<MdlMaterialCatalogEntry>()
      .DistinctBy(entry => entry.ModulePath + '\0' + entry.MaterialName, StringComparer.OrdinalIgnoreCase)
      .ToArray();
    if (selected.Length == 0)
    {
      return;
    }

    // Only one of the two result lists is filled, so the caller can tell which kind of choice was
    // made.
    SelectedMaterials = selected;
    SelectedFiles = Array.Empty<string>();
    DialogResult = true;
  }

  private void OpenFilesButton_Click(object? sender, RoutedEventArgs e)
  {
    OpenFileDialog dialog = MaterialViewer.CreateLoadMdlMaterialDialog();
    dialog.Title = "Open MDL or Power Surfacing Material Files";
    if (dialog.ShowDialog(this) != true)
    {
      return;
    }

    SelectedMaterials = Array.Empty<MdlMaterialCatalogEntry>();
    // Picking files bypasses the catalogue completely, so any selected entries are thrown away.
    SelectedFiles = dialog.FileNames;
    DialogResult = true;
  }

  private void UpdateStatus(int visibleCount)
  {
    int selectedCount = materialList.SelectedItems.Count;
    // The warning sentence is added only when the last scan reported modules it could not index.
    string warnings = scanWarningCount == 0
      ? string.Empty
      : $"  {scanWarningCount} module(s) could not be indexed.";
    statusText.Text = $"Showing {visibleCount:N0} of {catalog.Count:N0} materials.  {selectedCount:N0} selected.{warnings}";
  }

  /// <summary>
  /// A temporary tree built from category paths. MaterialCount includes all descendants, which is
  /// the number shown in each tree item's header.
  /// </summary>
  private sealed class CategoryNode
  {
    public required string Name { get; init; }
    public required string Path { get; init; }
    public int MaterialCount { get; set; }
    public SortedDictionary<string, CategoryNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
  }
}
