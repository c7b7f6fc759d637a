/*
 * Scans a folder tree for saved material files and turns each into a catalog entry, then sorts the
 * entries for display. Each entry's category comes from its subfolder, and its preview path is
 * kept only if that image exists. Entries load their preview thumbnail lazily: reading
 * AsyncThumbnail queues a background load through ThumbnailWorkQueue. When the load finishes, a
 * change notification is raised on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PowerSurfacing.Automation;

namespace Teltazo.AvaloniaUI;

internal sealed class SavedMaterialCatalogEntry : INotifyPropertyChanged
{
    private readonly object thumbnailLock = new();
    private BitmapSource thumbnail;
    private bool thumbnailLoaded;
    private bool thumbnailRequested;

    public string MaterialFilePath { get; init; }

    public string DisplayName { get; init; }

    public string CategoryPath { get; init; }

    public string PreviewBitmapPath { get; init; }

    public bool HasPreview
    {
        get { return !string.IsNullOrWhiteSpace(PreviewBitmapPath); }
    }

    public string CategoryDisplayName
    {
        // An empty CategoryPath means the file sits directly in the scanned root folder.
        get { return string.IsNullOrWhiteSpace(CategoryPath) ? "Created Materials" : CategoryPath; }
    }

    public string SearchText
    {
        get { return DisplayName + " " + CategoryPath + " " + MaterialFilePath; }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public BitmapSource AsyncThumbnail
    {
        get
        {
            // Only the first read starts a load. Until it finishes, and whenever no image could be
            // loaded, this returns null.
            if (!thumbnailRequested)
            {
                thumbnailRequested = true;
                _ = LoadThumbnailAsync();
            }

            return thumbnail;
        }
    }

    private async Task LoadThumbnailAsync()
    {
        try
        {
            await ThumbnailWorkQueue.LoadAsync(() => Thumbnail);
            // Raised on the UI thread so bindings read AsyncThumbnail again and pick up the
            // now-cached bitmap.
            Dispatcher.UIThread.Post(() => PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(nameof(AsyncThumbnail))));
        }
        catch (Exception ex)
        {
            // Failures are only traced; thumbnailRequested stays true, so AsyncThumbnail never
            // retries.
            System.Diagnostics.Trace.WriteLine(ex);
        }
    }

    public BitmapSource Thumbnail
    {
        get
        {
            lock (thumbnailLock)
            {
                if (thumbnailLoaded)
                    return thumbnail;
                // The flag is set before loading, so a missing or unreadable preview is tried once
                // and then stays null.
                thumbnailLoaded = true;
                if (TextureBitmapThumbnailCache.TryLoadImage(PreviewBitmapPath, 220, out BitmapSource image))
                    thumbnail = image;
                return thumbnail;
            }
        }
    }
}

internal static class SavedMaterialCatalog
{
    internal static IReadOnlyList<SavedMaterialCatalogEntry> Scan(string rootDirectory,
        CancellationToken cancellation = default)
    {
        string root = Path.GetFullPath(rootDirectory ?? string.Empty);
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException(
                "The Created Materials folder is unavailable: " + root);

        List<SavedMaterialCatalogEntry> entries = new();
        foreach (string path in Directory.EnumerateFiles(root, "*.psmat",
                     SearchOption.AllDirectories))
        {
            // Checked once per file found; cancelling throws, so no partial list is returned.
            cancellation.ThrowIfCancellationRequested();
            string filePath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(filePath);
            // For example, root C:\M and file C:\M\Metal\Steel\a.psmat give "Metal\Steel". A file
            // directly in the root gives ".", which becomes empty.
            string relative = Path.GetRelativePath(root, directory);
            if (relative == ".")
                relative = string.Empty;
            string preview = MaterialFileSerializer.GetPreviewBitmapPath(filePath);
            entries.Add(new SavedMaterialCatalogEntry
            {
                MaterialFilePath = filePath,
                DisplayName = Path.GetFileNameWithoutExtension(filePath),
                CategoryPath = relative,
                PreviewBitmapPath = File.Exists(preview) ? preview : null
            });
        }

        // All three keys ignore case. The full path breaks ties between files with the same name
        // in the same category.
        return entries
            .OrderBy(entry => entry.CategoryPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.MaterialFilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
