/*
 * Shows open and save file pickers through Avalonia's storage provider, while keeping
 * WinForms-style properties such as Filter, FilterIndex and FileName. ShowDialog passes
 * ShowDialogAsync to AvaloniaDialogs.RunModal. ShowDialogAsync logs the request and any failure
 * around ShowDialogCoreAsync. That method converts the filter string, resolves the start folder
 * and then branches on the subclass's Save flag. Saving on macOS uses a window built here rather
 * than the platform save picker. Each branch writes the chosen local paths back into FileName and
 * FileNames, and true comes back only once a local path was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;

/// <summary>Asynchronous Avalonia equivalent of WinForms FileDialog.</summary>
public abstract class FileDialog : IDisposable
{
    public string? Title { get; set; }
    public string? Filter { get; set; }
    public string? InitialDirectory { get; set; }
    public string? DefaultExt { get; set; }
    public string? FileName { get; set; }
    public bool RestoreDirectory { get; set; }
    public bool Multiselect { get; set; }
    public bool ReadOnlyChecked { get; set; }
    /// <summary>
    /// When set, the open picker runs inside a WindowsFilePickerSizing scope started on the parent
    /// window.
    /// </summary>
    internal bool RecoverOversizedWindow { get; set; }
    /// <summary>
    /// One-based, as in WinForms: 1 selects the first filter pair. The save paths subtract one and
    /// keep the result inside range.
    /// </summary>
    public int FilterIndex { get; set; } = 1;
    public string[] FileNames { get; protected set; } = Array.Empty<string>();
    /// <summary>
    /// Each subclass fixes this, and it selects the save or open branch in ShowDialogCoreAsync.
    /// </summary>
    protected abstract bool Save { get; }
    public bool AddExtension { get; set; } = true;
    public bool ValidateNames { get; set; } = true;
    public bool CheckFileExists { get; set; } = true;
    public bool CheckPathExists { get; set; } = true;
    public bool OverwritePrompt { get; set; } = true;

    /// <summary>
    /// Reads the WinForms "label|patterns|label|patterns" format in pairs. For example,
    /// "Text|*.txt; *.md|All|*" gives Text with [*.txt, *.md] and All with [*]. A trailing label
    /// with no pattern part is dropped by the index + 1 bound. A null filter becomes a single "All
    /// files" type matching "*".
    /// </summary>
    protected static List<FilePickerFileType> ParseFilters(string? filter)
    {
        var parts = (filter ?? "All files|*").Split('|');
        var result = new List<FilePickerFileType>();
        for (var index = 0; index + 1 < parts.Length; index += 2)
            result.Add(new FilePickerFileType(parts[index].Trim())
            {
                Patterns = parts[index + 1].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            });
        return result;
    }

    public bool? ShowDialog(object? owner = null) =>
        AvaloniaDialogs.RunModal(() => ShowDialogAsync(owner));

    /// <summary>
    /// Rethrows with a bare throw after logging "picker-failed", so callers see the original
    /// exception and stack trace.
    /// </summary>
    internal async Task<bool?> ShowDialogAsync(object? owner = null)
    {
        const string stage = "picker-request";
        var initialDirectory = InitialDirectory;
        DocumentFileDiagnostics.Write(
            stage,
            initialDirectory,
            $"mode={(Save ? "save" : "open")} title={Title} owner={owner?.GetType().FullName ?? "default"}");
        try
        {
            return await ShowDialogCoreAsync(owner);
        }
        catch (Exception exception)
        {
            DocumentFileDiagnostics.Write(
                "picker-failed",
                FileName,
                $"title={Title}",
                exception);
            throw;
        }
    }

    private async Task<bool?> ShowDialogCoreAsync(object? owner)
    {
        // An owner that is not a Window falls back to the shared AvaloniaDialogs.Owner window.
        var parent = owner as Window ?? AvaloniaDialogs.Owner;
        var storage = parent.StorageProvider;
        DocumentFileDiagnostics.Write(
            "picker-provider",
            detail: $"type={storage.GetType().FullName} canOpen={storage.CanOpen} canSave={storage.CanSave}");
        var filters = ParseFilters(Filter);
        // A blank InitialDirectory leaves the start location null, so the provider picks its own
        // default.
        var initial = string.IsNullOrWhiteSpace(InitialDirectory) ? null : await storage.TryGetFolderFromPathAsync(InitialDirectory);
        if (Save)
        {
            if (OperatingSystem.IsMacOS())
                return await ShowMacSaveDialogAsync(parent, filters, initial);

            var options = new FilePickerSaveOptions
            {
                Title = Title ?? "Save", FileTypeChoices = filters,
                SuggestedStartLocation = initial, SuggestedFileName = Path.GetFileName(FileName),
                DefaultExtension = AddExtension ? DefaultExt?.TrimStart('.') : null,
                ShowOverwritePrompt = OverwritePrompt,
                SuggestedFileType = filters.ElementAtOrDefault(Math.Max(0, FilterIndex - 1))
            };
            var file = await storage.SaveFilePickerAsync(options);
            // A picked item without a local path counts the same as a cancel here: FileName
            // becomes null and the method returns false.
            FileName = file?.TryGetLocalPath();
            FileNames = FileName is null ? Array.Empty<string>() : new[] { FileName };
        }
        else
        {
            const string showStage = "picker-show";
            DocumentFileDiagnostics.Write(
                showStage,
                detail: $"title={Title ?? "Open"} recoverOversized={RecoverOversizedWindow}");
            // Using with a null value is legal and disposes nothing, so the sizing scope exists
            // only when RecoverOversizedWindow is set.
            using var _ = RecoverOversizedWindow ? WindowsFilePickerSizing.Start(parent) : null;
            var options = new FilePickerOpenOptions
            {
                Title = Title ?? "Open", FileTypeFilter = filters,
                SuggestedStartLocation = initial, AllowMultiple = Multiselect
            };
            var files = await storage.OpenFilePickerAsync(options);
            DocumentFileDiagnostics.Write(
                "picker-returned",
                detail: $"selectedCount={files.Count}");
            var paths = new List<string>();
            foreach (var selected in files)
            {
                DocumentFileDiagnostics.Write(
                    "picker-raw-location",
                    selected.Path?.OriginalString,
                    $"name={selected.Name} storageType={selected.GetType().FullName}");
                var path = selected.TryGetLocalPath();
                DocumentFileDiagnostics.Write(
                    "picker-local-path",
                    path);
                // Items the provider cannot map to a local path are skipped rather than returned
                // as URIs.
                if (path is not null)
                    paths.Add(path);
            }
            FileNames = paths.ToArray();
            FileName = FileNames.FirstOrDefault();
            // Only when every selected item lacked a local path does this turn what would look
            // like a cancel into an error the user can act on.
            if (files.Count > 0 && FileNames.Length == 0)
                throw new IOException("The selected file does not provide a local path. Copy it to a local folder and try again.");
            DocumentFileDiagnostics.Write(
                FileName is null ? "picker-cancelled" : "picker-selected",
                FileName,
                $"selectedCount={files.Count}");
        }
        return FileName is not null;
    }

    /// <summary>
    /// Builds a modal folder, name and type form, and validates input in Accept before it closes
    /// the window with true. Closing by any other route clears the selection.
    /// </summary>
    private async Task<bool?> ShowMacSaveDialogAsync(Window owner, IReadOnlyList<FilePickerFileType> filters, IStorageFolder? initialFolder)
    {
        var initialDirectory = initialFolder?.TryGetLocalPath();
        // Falls back to the Documents folder when the storage folder has no local path or no
        // longer exists on disk.
        if (string.IsNullOrWhiteSpace(initialDirectory) || !Directory.Exists(initialDirectory))
            initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        var directory = new TextBox { Text = initialDirectory, MinWidth = 330 };
        var fileName = new TextBox { Text = Path.GetFileName(FileName), MinWidth = 330 };
        var typeLabels = filters.Select(filter => filter.Name).ToArray();
        var type = new ComboBox
        {
            ItemsSource = typeLabels,
            SelectedIndex = typeLabels.Length == 0 ? -1 : Math.Clamp(FilterIndex - 1, 0, typeLabels.Length - 1),
            MinWidth = 220
        };
        var error = new TextBlock { IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var dialog = new Window
        {
            Title = Title ?? "Save", Width = 560, MinWidth = 500, CanResize = true,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        void Error(string message)
        {
            error.Text = message;
            error.IsVisible = true;
        }
        // Takes the first "*.ext" pattern of the chosen type, otherwise DefaultExt. "*.txt" yields
        // "txt". "*.*" becomes "*" after slicing, and then empty after trimming, so nothing gets
        // appended.
        string? RequiredExtension()
        {
            var pattern = type.SelectedIndex >= 0 ? filters.ElementAtOrDefault(type.SelectedIndex)?.Patterns?.FirstOrDefault(
                value => value.StartsWith("*.", StringComparison.Ordinal)) : null;
            var extension = !string.IsNullOrWhiteSpace(pattern)
                ? pattern![2..]
                : DefaultExt?.Trim().TrimStart('*', '.');
            return extension?.Trim().TrimStart('*', '.') ?? null;
        }
        void Accept()
        {
            var typedName = fileName.Text?.Trim() ?? string.Empty;
            // Rejects empty names and any character invalid in a file name, which includes path
            // separators, so the folder can only come from the folder box.
            if (string.IsNullOrWhiteSpace(typedName) || typedName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                Error("Enter a valid file name.");
                fileName.Focus();
                return;
            }
            // Appends the extension only when the typed name has none: "report" with *.txt becomes
            // "report.txt", while "report.csv" stays as typed.
            if (AddExtension && string.IsNullOrEmpty(Path.GetExtension(typedName)))
            {
                var extension = RequiredExtension();
                if (!string.IsNullOrWhiteSpace(extension))
                    typedName += "." + extension;
            }
            try
            {
                // An empty folder box makes GetFullPath throw ArgumentException, which the catch
                // below shows as an inline error.
                var folder = Path.GetFullPath(directory.Text?.Trim() ?? string.Empty);
                if (CheckPathExists && !Directory.Exists(folder))
                {
                    Error("Choose an existing folder.");
                    directory.Focus();
                    return;
                }
                var candidate = Path.Combine(folder, typedName);
                // The prompt defaults to No, and any answer other than Yes returns early so the
                // form stays open for another name.
                if (OverwritePrompt && File.Exists(candidate) && MessageBox.Show(
                    dialog, "Replace the existing file?\n" + candidate, "Confirm Save",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                    520) != MessageBoxResult.Yes)
                    return;
                FileName = candidate;
                FileNames = new[] { candidate };
                // Closing with true is what makes ShowDialog return true. Only this line does so,
                // after FileName is set.
                dialog.Close(true);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                Error(ex.Message);
            }
        }

        var browse = new Button { Content = "Browse...", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 3) };
        DockPanel.SetDock(browse, Dock.Right);
        browse.Click += async (_, _) =>
        {
            try
            {
                // Only an existing folder is passed as the start location, since the typed text
                // may be partial or invalid.
                IStorageFolder? startFolder = Directory.Exists(directory.Text)
                    ? await owner.StorageProvider.TryGetFolderFromPathAsync(directory.Text)
                    : null;
                var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Choose save folder", AllowMultiple = false,
                    SuggestedStartLocation = startFolder
                });
                var selection = folders.FirstOrDefault()?.TryGetLocalPath();
                // A cancelled picker or a folder with no local path leaves the typed folder
                // unchanged.
                if (!string.IsNullOrWhiteSpace(selection))
                    directory.Text = selection;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Error(ex.Message);
            }
        };

        var content = new StackPanel { Margin = new Thickness(18), Spacing = 10 };
        content.Children.Add(new DockPanel
        {
            Children =
            {
                new TextBlock { Text = "Folder:", Width = 78, VerticalAlignment = VerticalAlignment.Center },
                browse,
                directory
            }
        });
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = "File name:", Width = 78, VerticalAlignment = VerticalAlignment.Center },
                fileName
            }
        });
        // The type row appears only when there is a choice. With one filter the combo still holds
        // index 0, so RequiredExtension still uses that filter.
        if (typeLabels.Length > 1)
        {
            content.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = "File type:", Width = 78, VerticalAlignment = VerticalAlignment.Center },
                    type
                }
            });
        }
        content.Children.Add(error);
        // IsCancel and IsDefault bind Escape and Enter to these buttons at the window level.
        var cancel = new Button { Content = "Cancel", MinWidth = 88, IsCancel = true };
        var save = new Button { Content = "Save", MinWidth = 88, IsDefault = true };
        cancel.Click += (_, _) => dialog.Close(false);
        save.Click += (_, _) => Accept();
        fileName.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marks Enter as handled inside the name box so the key is not routed further
                // after Accept runs.
                e.Handled = true;
                Accept();
            }
        };
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, save }
        });
        dialog.Content = content;
        // Posting at Input priority defers focus and selection until after the window has opened,
        // so the name can be retyped at once.
        dialog.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            fileName.Focus();
            fileName.SelectAll();
        }, DispatcherPriority.Input);
        var result = await dialog.ShowDialog<bool?>(owner);
        // Any result other than true, including null when the window is closed from its frame,
        // clears any previous selection.
        if (result != true)
        {
            FileName = null;
            FileNames = Array.Empty<string>();
        }
        return result;
    }

    /// <summary>
    /// The dialog holds no disposable state, so Dispose does nothing. It exists for WinForms-style
    /// using blocks.
    /// </summary>
    public void Dispose() { }
}

/// <summary>
/// Open mode: the platform picker, which may allow several files through Multiselect.
/// </summary>
public sealed class OpenFileDialog : FileDialog
{
    protected override bool Save => false;
}

/// <summary>
/// Save mode: the platform save picker, or the built-in form on macOS.
/// </summary>
public sealed class SaveFileDialog : FileDialog
{
    protected override bool Save => true;
}
