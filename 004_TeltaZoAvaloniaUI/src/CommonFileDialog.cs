/*
 * Maps desktop-style open-file and folder-browse dialogs onto Avalonia's storage provider and an
 * OpenFileDialog class. Each ShowDialog passes an async delegate to AvaloniaDialogs.RunModal and
 * returns whatever that delegate produces. CommonOpenFileDialog branches on IsFolderPicker.
 * FolderBrowserDialog is its folder path reduced to one selection, and OpenFolderDialog wraps
 * FolderBrowserDialog. Results are written back onto the dialog object, so callers read FileName,
 * FileNames, SelectedPath or FolderName after ShowDialog returns.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System.Linq;

namespace Teltazo.AvaloniaUI
{
    public sealed class CommonOpenFileDialog : System.IDisposable
    {
        /// <summary>
        /// Starts as an empty array, not null, so callers can enumerate it before any dialog has
        /// been shown.
        /// </summary>
        public string[] FileNames { get; private set; } = System.Array.Empty<string>();

        public System.Collections.Generic.List<CommonFileDialogFilter> Filters { get; } = new System.Collections.Generic.List<CommonFileDialogFilter>();

        public CommonOpenFileDialog(string title = null)
        {
            Title = title;
        }

        public string Title { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultDirectory { get; set; }
        public string FileName { get; private set; }

        /// <summary>
        /// Both branches end in the same check: Ok when FileName ends up non-null, otherwise
        /// Cancel.
        /// </summary>
        public CommonFileDialogResult ShowDialog(object owner = null)
        {
            return Teltazo.VPGATopLevelObjects.AvaloniaDialogs.RunModal(async () =>
            {
                if (this.IsFolderPicker)
                {
                    // The owner is used only if it is a Window. Any other object, or null, falls
                    // back to AvaloniaDialogs.Owner.
                    Avalonia.Controls.TopLevel top = owner as Avalonia.Controls.Window
                        ?? Teltazo.VPGATopLevelObjects.AvaloniaDialogs.Owner;
                    Avalonia.Platform.Storage.IStorageProvider provider = top.StorageProvider;
                    // The first non-null of InitialDirectory and DefaultDirectory is used. If that
                    // value is blank, the picker gets no suggested start location.
                    Avalonia.Platform.Storage.IStorageFolder startLocation = string.IsNullOrWhiteSpace(this.InitialDirectory ?? this.DefaultDirectory)
                        ? null
                        : await provider.TryGetFolderFromPathAsync(this.InitialDirectory ?? this.DefaultDirectory);
                    System.Collections.Generic.IReadOnlyList<Avalonia.Platform.Storage.IStorageFolder> picked =
                        await provider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                        {
                            Title = this.Title ?? "Choose folder",
                            AllowMultiple = this.Multiselect,
                            SuggestedStartLocation = startLocation
                        });
                    // Folders with no local path are dropped. If none remain, FileNames is empty,
                    // FileName is null and the result is Cancel.
                    this.FileNames = picked.Select(f => f.TryGetLocalPath()).Where(p => p != null).ToArray();
                    this.FileName = this.FileNames.FirstOrDefault();
                }
                else
                {
                    OpenFileDialog dialog = new OpenFileDialog
                    {
                        Title = this.Title,
                        InitialDirectory = this.InitialDirectory ?? this.DefaultDirectory,
                        Multiselect = this.Multiselect,
                        Filter = string.Join("|", this.Filters.SelectMany(f => new[]
                        {
                            f.DisplayName,
                            string.Join(";", f.Extensions.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                                .Select(e => "*." + e.Trim().TrimStart('*', '.')))
                        }))
                    };
                    // FileName and FileNames are copied out before the using block disposes the
                    // dialog.
                    using (dialog)
                    {
                        await dialog.ShowDialogAsync(owner);
                        this.FileName = dialog.FileName;
                        this.FileNames = dialog.FileNames;
                    }
                }
                return this.FileName == null ? CommonFileDialogResult.Cancel : CommonFileDialogResult.Ok;
            });
        }

        /// <summary>
        /// Has no body. Implementing IDisposable only lets the class sit in a using block.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FolderBrowserDialog : System.IDisposable
    {
        public bool ShowNewFolderButton { get; set; } = true;
        public string Description { get; set; }
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; }

        /// <summary>
        /// SelectedPath is both the suggested start folder and, on success, the picked folder. On
        /// Cancel it keeps its previous value. Only one folder can be picked.
        /// </summary>
        public DialogResult ShowDialog(object owner = null)
        {
            return Teltazo.VPGATopLevelObjects.AvaloniaDialogs.RunModal(async () =>
            {
                Avalonia.Controls.TopLevel top = owner as Avalonia.Controls.Window
                    ?? Teltazo.VPGATopLevelObjects.AvaloniaDialogs.Owner;
                Avalonia.Platform.Storage.IStorageProvider provider = top.StorageProvider;
                Avalonia.Platform.Storage.IStorageFolder startLocation = string.IsNullOrWhiteSpace(this.SelectedPath)
                    ? null
                    : await provider.TryGetFolderFromPathAsync(this.SelectedPath);
                System.Collections.Generic.IReadOnlyList<Avalonia.Platform.Storage.IStorageFolder> picked =
                    await provider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                    {
                        Title = this.Description ?? "Choose folder",
                        SuggestedStartLocation = startLocation
                    });
                // Null when nothing was picked or when the first folder has no local path. Both
                // cases are reported as Cancel.
                string path = picked.FirstOrDefault()?.TryGetLocalPath();
                if (path == null)
                {
                    return DialogResult.Cancel;
                }
                this.SelectedPath = path;
                return DialogResult.OK;
            });
        }

        public void Dispose() { }
    }

    public sealed class OpenFolderDialog
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string FolderName { get; private set; }

        /// <summary>
        /// Cancellation returns false, never null, and leaves FolderName unchanged.
        /// </summary>
        public bool? ShowDialog(object owner = null)
        {
            // The title is passed as Description, which FolderBrowserDialog uses as the picker
            // title.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = this.Title, SelectedPath = this.InitialDirectory })
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return false;
                }
                this.FolderName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
