/*
 * Shows a modal progress dialog while a SolidWorks read runs on a dedicated background STA thread,
 * and exposes the read result as a task. The worker reports progress through WindowProgress, which
 * posts updates to the UI thread. The Cancel button and closing the window only request
 * cancellation. The user cannot close the dialog until RunAsync's finally block sets finished.
 * ReadAsync picks between reading the active document and reading a named file.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Teltazo.VPGATopLevelObjects.ObjectLevel;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SolidworksImportWindow : Window {
    private readonly TextBlock status;
    private readonly ProgressBar progressBar;
    private readonly Button cancel;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Set only by RunAsync when the read ends; it lets Closing proceed and stops progress updates.
    /// </summary>
    private bool finished;

    private SolidworksImportWindow() {
        status = new TextBlock { Text = "Connecting to SolidWorks...", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        progressBar = new ProgressBar { IsIndeterminate = true, Height = 16 };
        cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right };
        Title = "Import from SolidWorks";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16,
            Children = { status, progressBar, cancel } };
        cancel.Click += (_, _) => RequestCancel();
        // User attempts to close are turned into a cancel request until the import has finished.
        Closing += (_, e) => { if(finished) return; e.Cancel = true; RequestCancel(); };
    }

    /// <summary>
    /// Only signals the token, so the reader decides when to stop; the button is disabled so the
    /// request is not repeated.
    /// </summary>
    private void RequestCancel() {
        cancellation.Cancel();
        cancel.IsEnabled = false;
        status.Text = "Canceling after the current geometry operation...";
    }

    internal static async Task<SolidworksImportResult> RunAsync(Window owner,
        Func<IProgress<SolidworksImportProgress>, CancellationToken, SolidworksImportResult> read) {
        SolidworksImportWindow window = new();
        // Continuations run asynchronously so the awaiting code does not resume on the worker
        // thread inside SetResult.
        TaskCompletionSource<SolidworksImportResult> completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        WindowProgress progress = new(window);
        // The dialog task is kept and awaited only after the window has been closed in the finally
        // block.
        Task modal = window.ShowDialog(owner);
        Thread worker = new(() => {
            try {
                SolidworksImportResult result = read(progress, window.cancellation.Token);
                // A cancel that arrives after the read returned still produces a canceled task,
                // and the unused result is disposed.
                if(window.cancellation.IsCancellationRequested) {
                    result.Dispose();
                    window.cancellation.Token.ThrowIfCancellationRequested();
                }
                completion.SetResult(result);
            } catch(OperationCanceledException) {
                completion.SetCanceled(window.cancellation.Token);
            } catch(Exception ex) {
                completion.SetException(ex);
            }
        }) { IsBackground = true, Name = "SolidWorks import" };
        // The apartment state must be set before Start.
        worker.SetApartmentState(ApartmentState.STA);
        try {
            worker.Start();
            return await completion.Task;
        } finally {
            // finished is set before Close so the Closing handler lets the window shut. The token
            // source is disposed only after the dialog task ends.
            window.finished = true;
            window.Close();
            await modal;
            window.cancellation.Dispose();
        }
    }

    internal static Task<SolidworksImportResult> ReadAsync(Window owner, string? fileName,
        SolidworksImportOptions? options = null)
        => RunAsync(owner, (progress, cancellation) => fileName == null
            ? SolidworksImporter.ReadActiveDocument(options, progress, cancellation)
            : SolidworksImporter.ReadFile(fileName, options, progress, cancellation));

    private sealed class WindowProgress : IProgress<SolidworksImportProgress> {
        public WindowProgress(SolidworksImportWindow window) => window_ = window;
        private readonly SolidworksImportWindow window_;
        public void Report(SolidworksImportProgress value) =>
            Dispatcher.UIThread.Post(() => {
                // Updates that arrive after finishing or cancellation are dropped so they do not
                // overwrite the cancel message.
                if(window_.finished || window_.cancellation.IsCancellationRequested) return;
                window_.status.Text = $"{value.Item} ({value.Completed} / {value.Total})";
                // A Total of zero or less shows an indeterminate bar with Maximum 1; Total 5 and
                // Completed 2 shows 2 of 5.
                window_.progressBar.IsIndeterminate = value.Total <= 0;
                window_.progressBar.Maximum = Math.Max(1, value.Total);
                window_.progressBar.Value = value.Completed;
        });
    }
}
