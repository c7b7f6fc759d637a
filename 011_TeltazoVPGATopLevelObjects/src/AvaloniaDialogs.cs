using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>Provides Avalonia implementations of common file dialogs and modal waits.</summary>
public static class AvaloniaDialogs
{
    /// <summary>Gets the active Avalonia window when one is available.</summary>
    public static Window TryOwner =>
        (Avalonia.Application.Current?.ApplicationLifetime as
            IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(w => w.IsActive)
        ?? (Avalonia.Application.Current?.ApplicationLifetime as
            IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>Gets the active Avalonia window.</summary>
    public static Window Owner =>
        TryOwner ?? throw new InvalidOperationException(
            "A desktop window is required to show a dialog.");

    /// <summary>Runs an asynchronous dialog and waits without blocking Avalonia's UI thread.</summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="action">Dialog action.</param>
    /// <returns>Dialog result.</returns>
    public static T RunModal<T>(Func<Task<T>> action)
    {
        // Off the UI thread the call is marshalled onto it and the calling thread blocks until the
        // result is returned.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            return Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => RunModal(action)).GetAwaiter().GetResult();
        var task = action();
        // An already finished task returns directly without pushing a nested frame.
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            // The continuation runs on the thread pool, so ending the frame is posted back to the
            // UI thread, where frame state is changed.
            task.ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => frame.Continue = false), TaskScheduler.Default);
            // Nested dispatcher loop: UI events keep being processed until the task ends, then
            // execution continues here.
            Avalonia.Threading.Dispatcher.UIThread.PushFrame(frame);
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Opens or saves a file with the active platform.</summary>
    /// <param name="title">Window title.</param>
    /// <param name="save">Whether the dialog saves.</param>
    /// <param name="extension">Required extension.</param>
    /// <param name="directory">Optional initial directory.</param>
    /// <returns>Selected path.</returns>
    public static string PickFile(string title, bool save, string extension,
        string directory = null) => RunModal(async () =>
    {
        var storage = Owner.StorageProvider;
        var initial = string.IsNullOrWhiteSpace(directory)
            ? null
            : await storage.TryGetFolderFromPathAsync(directory);
        var filter = new FilePickerFileType(extension + " files")
        {
            Patterns = ["*." + extension]
        };
        if (save)
        {
            var file = await storage.SaveFilePickerAsync(new()
            {
                Title = title,
                DefaultExtension = extension,
                FileTypeChoices = [filter],
                ShowOverwritePrompt = true,
                SuggestedStartLocation = initial
            });
            // Null when the dialog is cancelled or the picked item has no local file system path.
            return file?.TryGetLocalPath();
        }
        var files = await storage.OpenFilePickerAsync(new()
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [filter],
            SuggestedStartLocation = initial
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    });
}
