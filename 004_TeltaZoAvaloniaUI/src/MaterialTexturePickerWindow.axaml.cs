/*
 * Lets the user pick, preview or clear the texture for one material slot. On load it previews the
 * current texture and then searches the library folders. Typing restarts a 350 ms delay before
 * searching, while Enter or the Search button search at once. Searches and preview loads run off
 * the UI thread, and version counters make late results from a replaced search or preview, or one
 * that finishes after the window closed, leave the controls alone. Confirming sets SelectedTexture
 * and DialogResult, and Remove returns true with a null texture.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI;

public partial class MaterialTexturePickerWindow : ApplicationWindow
{
    private readonly string[] _roots;
    private readonly IwTextureMap? _original;
    private IwTextureMap? _candidate;
    private readonly Avalonia.Threading.DispatcherTimer _searchDelay;
    private System.Threading.CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Raised by every cancel and by each finished search. A search compares the value it captured
    /// with this one and drops its results and progress text when they differ.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// Raised by each new preview and on close, so a preview load that finishes later can tell it
    /// is stale before touching controls.
    /// </summary>
    private int _previewVersion;
    private bool _closed;

    /// <summary>
    /// Null both before confirming and after Remove, so callers must also read DialogResult.
    /// </summary>
    public IwTextureMap? SelectedTexture { get; private set; }

    public MaterialTexturePickerWindow(
        IwMaterialTextureSlot slot,
        IwTextureMap? currentTexture,
        IEnumerable<string>? searchRoots = null)
    {
        InitializeComponent();

        var definition = IwMaterialSchema.GetTextureDefinition(slot);
        Title = $"Choose {definition.DisplayName} Texture";
        slotTitle.Text = $"{definition.DisplayName} texture";
        MaterialSettingHelp.Attach(slotTitle, MaterialSettingHelp.TextureTopicKey(slot), definition);
        mapUsageText.Text = $"{definition.ColorSpace} · {definition.ChannelUsage} · {definition.SupportDescription}";
        _original = currentTexture;
        // Caller-supplied roots replace the configured ones entirely. Blank entries are dropped
        // and duplicates are removed case-insensitively, so "C:\Tex" and "c:\tex" give one folder.
        _roots = (searchRoots ?? GetConfiguredRoots(currentTexture))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        rootsText.Text = _roots.Length == 0
            ? "No library folders configured. You can still browse for a file."
            : $"Search folders: {string.Join("; ", _roots)}";
        Avalonia.Controls.ToolTip.SetTip(rootsText, string.Join("\n", _roots));
        removeButton.IsEnabled = currentTexture is not null;

        _searchDelay = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Stopping first makes the timer fire once per pause in typing instead of repeating every
        // 350 ms.
        _searchDelay.Tick += async (_, _) =>
        {
            _searchDelay.Stop();
            await SearchAsync();
        };

        // The current texture's preview is started before the first search, and each is awaited in
        // turn.
        Loaded += async (_, _) =>
        {
            await SetCandidateAsync(_original);
            await SearchAsync();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _searchDelay.Stop();
            CancelSearch();
            // Bumping the version makes any preview still loading skip its UI update.
            _previewVersion++;
        };
    }

    /// <summary>
    /// Adds the material folder and the current texture's own folder, each only if it exists, so
    /// files beside the current texture can be found. Duplicates are removed by the constructor.
    /// </summary>
    private static IEnumerable<string> GetConfiguredRoots(IwTextureMap? texture)
    {
        var roots = TextureBitmapDirectoryStore.GetBrowsableDirectories().ToList();
        var materialRoot = MaterialDirectoryStore.DirectoryPath;
        if (Directory.Exists(materialRoot)) roots.Add(materialRoot);
        if (!string.IsNullOrWhiteSpace(texture?.FileName))
        {
            var folder = Path.GetDirectoryName(texture.FileName);
            if (Directory.Exists(folder)) roots.Add(folder!);
        }
        return roots;
    }

    private void CancelSearch()
    {
        // The version is raised before cancelling, so a search that never observes the token still
        // discards its result.
        _searchVersion++;
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = null;
    }

    private void SearchBox_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        // Avalonia can raise TextChanged while InitializeComponent attaches handlers,
        // before XAML-field initialization in the constructor has run.
        if (_searchDelay is null || _closed) return;
        CancelSearch();
        // The old results are cleared at once, so a stale list isn't shown while the delay runs.
        resultsList.ItemsSource = null;
        statusText.Text = "Waiting to search…";
        // Stop then Start restarts the interval, so the 350 ms counts from the last keystroke.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private async void SearchButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        _searchDelay.Stop();
        await SearchAsync();
    }

    private async void SearchBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter) return;
        e.Handled = true;
        _searchDelay.Stop();
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        if (_closed) return;
        CancelSearch();
        // Captured after CancelSearch raised the counter, so this search owns the current version.
        var version = _searchVersion;
        _searchCancellation = new System.Threading.CancellationTokenSource();
        var token = _searchCancellation.Token;
        var query = searchBox.Text;
        resultsList.ItemsSource = null;
        statusText.Text = "Searching library filenames and folders…";
        // Progress<T> posts reports to the UI thread it was created on. Reports queued before
        // completion can arrive afterwards, which is why the version is checked here.
        var progress = new Progress<MaterialTextureSearchProgress>(value =>
        {
            if (!_closed && version == _searchVersion)
                statusText.Text = $"Searching… {value.FilesChecked:N0} images checked; {value.Matches:N0} matches";
        });

        try
        {
            // Passing the token to Task.Run as well means a search cancelled before it starts
            // throws OperationCanceledException, which is ignored below.
            var result = await Task.Run(() =>
                MaterialTextureSearch.Search(_roots, query, token, progress), token);
            if (_closed || version != _searchVersion) return;
            // Moves past this search's version so late progress reports can't overwrite the final
            // count below.
            _searchVersion++;
            resultsList.ItemsSource = result.Items;
            statusText.Text = result.Items.Count == 0
                ? "No matching textures. Try fewer words or Browse files…"
                : $"{result.Items.Count:N0} matching textures. Select one to preview it.";
            if (result.SkippedFolders > 0)
                statusText.Text += $" {result.SkippedFolders:N0} unavailable or linked folders skipped.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Errors from a search that has since been replaced, or that ends after the window
            // closed, are not shown.
            if (!_closed && version == _searchVersion)
                statusText.Text = "Search could not finish: " + e.Message;
        }
    }

    private async void ResultsList_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (resultsList.SelectedItem is MaterialTextureSearchItem item)
            await SetCandidateAsync(TextureForPath(item.FullPath));
    }

    private void ResultsList_MouseDoubleClick(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Confirms only when the candidate already is this item, which SelectionChanged sets
        // before it awaits the preview.
        if (resultsList.SelectedItem is MaterialTextureSearchItem item &&
            string.Equals(_candidate?.FileName, item.FullPath, StringComparison.OrdinalIgnoreCase))
            Confirm();
    }

    /// <summary>
    /// A path matching the original case-insensitively returns the original object, keeping its
    /// existing map and letting Confirm skip the file check. Any other path gets a new map.
    /// </summary>
    private IwTextureMap? TextureForPath(string path) =>
        string.Equals(_original?.FileName, path, StringComparison.OrdinalIgnoreCase)
            ? _original
            : new IwTextureMap(path);

    private async Task SetCandidateAsync(IwTextureMap? texture)
    {
        var previewVersion = ++_previewVersion;
        _candidate = texture;
        useButton.IsEnabled = texture is not null;
        previewImage.Source = null;
        dimensionsText.Text = "";
        // A texture without a file name is shown as embedded.
        selectedPathText.Text = texture is null ? "No texture assigned" : texture.FileName ?? "Embedded texture";
        Avalonia.Controls.ToolTip.SetTip(selectedPathText, selectedPathText.Text);
        previewMessage.Text = texture is null ? "Choose a library result or browse for a file." : "Loading preview…";
        if (texture is not null)
        {
            var preview = await Task.Run(() => MaterialTextureImages.Load(texture, 512));
            if (_closed || previewVersion != _previewVersion) return;
            previewImage.Source = preview?.Image;
            previewMessage.Text = preview is null
                ? "Preview unavailable. The file may be missing or its format may not have an installed image decoder." : "";
            if (preview is not null)
            {
                dimensionsText.Text = $"{preview.Width:N0} × {preview.Height:N0} pixels";
                // Only newly created maps get the decoded size, so the original map is left as it
                // was.
                if (!ReferenceEquals(texture, _original))
                {
                    texture.width = preview.Width;
                    texture.height = preview.Height;
                }
            }
        }
    }

    private async void BrowseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Title,
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Texture images|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.tga;*.dds;*.hdr;*.exr|All files|*.*"
        };
        // The dialog opens in the candidate's folder if it exists, otherwise the first existing
        // search root, otherwise the dialog's default.
        var initialFolder = string.IsNullOrWhiteSpace(_candidate?.FileName)
            ? null
            : Path.GetDirectoryName(_candidate.FileName);
        dialog.InitialDirectory = Directory.Exists(initialFolder)
            ? initialFolder
            : _roots.FirstOrDefault(Directory.Exists);
        if (dialog.ShowDialog(this) == true)
        {
            // The "All files" filter lets any file through, so the type is checked again here.
            if (!TextureBitmapBrowserScanner.IsSupportedImageFile(dialog.FileName))
            {
                statusText.Text = "Choose a supported texture image file.";
                return;
            }
            // Clearing the list selection raises SelectionChanged with no item, which sets no
            // candidate. It stops an unrelated result from staying highlighted.
            resultsList.SelectedItem = null;
            await SetCandidateAsync(TextureForPath(dialog.FileName));
        }
    }

    private void Confirm()
    {
        if (_candidate is null) return;
        // The original is exempt, so a current texture that is embedded or has gone missing can
        // still be kept. New maps always carry a path, and a file deleted since it was chosen is
        // caught here.
        if (!ReferenceEquals(_candidate, _original) && !File.Exists(_candidate.FileName))
        {
            statusText.Text = "That file is no longer available. Choose another texture.";
            return;
        }
        SelectedTexture = _candidate;
        DialogResult = true;
    }

    private void UseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Confirm();

    private void RemoveButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SelectedTexture = null;
        DialogResult = true;
    }
}
