/*
 * Connects the core licensing package to Avalonia windows. AvaloniaLicenseDialogs keeps one
 * installed instance in a static field, and Install must run before ShowLicenseAsync or
 * EnsureStartupLicense, both of which throw otherwise. That instance supplies the core's
 * ShowLicenseDialog delegate and forwards network-invalidation events to the application callback
 * on the UI thread. LicenseDialog is the base window: it tracks busy, finished and message states
 * so only one operation or popup runs at a time. RunModal lets synchronous callers wait for
 * asynchronous dialog work by pumping a nested dispatcher frame. LicenseAccount passes every
 * account call straight through to a LicenseService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Teltazo.LicenseInterfaceCryptolens.UI;

/// <summary>
/// Installs the core package's replaceable UI delegates with Avalonia dialogs.
/// </summary>
/// <remarks>
/// Install once on the Avalonia UI thread and keep the returned object alive
/// for the life of the application. Dispose/uninstall before closing, hiding,
/// detaching or disposing the owning window.
/// </remarks>
public sealed class AvaloniaLicenseDialogs : IDisposable
{
    /// <summary>
    /// Holds the installed instance. Install unregisters any previous one first, and Unregister
    /// clears this field only if it still points to itself.
    /// </summary>
    private static AvaloniaLicenseDialogs? current;
    private readonly Func<Window?> owner;
    private readonly Action invalidated;
    private readonly Action show;
    /// <summary>
    /// Holds the task of the overview dialog that is currently open, so a second request waits on
    /// it instead of opening another window.
    /// </summary>
    private Task? open;
    private bool disposed;
    /// <summary>
    /// Stays null until StartMonitoring first runs, then holds LicenseService.Instance.
    /// </summary>
    private LicenseService? service;

    private AvaloniaLicenseDialogs(Func<Window?> owner, Action invalidated)
    {
        this.owner = owner; this.invalidated = invalidated;
        // Kept in a field so Unregister can clear the core delegate by reference only while it is
        // still this one. RunModal needs a result type, so the lambda returns a constant true.
        show = () => LicenseDialog.RunModal(async () => { await ShowAsync(null); return true; });
        LicenseUserInteraction.ShowLicenseDialog = show;
        LicenseUserInteraction.NetworkLicenseInvalidated += OnInvalidated;
        // When enforcement is off, monitoring waits until a dialog or the startup check needs it.
        if (ApplicationLicensePolicy.EnforcementEnabled) StartMonitoring();
    }

    public static AvaloniaLicenseDialogs Install(Func<Window?> owner, Action onInvalidated)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(onInvalidated);
        // The old instance is only unregistered: its handler and delegate are removed, but its
        // service is not shut down as Dispose would do.
        current?.Unregister();
        return current = new AvaloniaLicenseDialogs(owner, onInvalidated);
    }

    /// <summary>
    /// Opens the full licensing dialog. The application can call this at
    /// startup or from a Help menu item while keeping the main window hidden.
    /// </summary>
    public static Task ShowLicenseAsync(Window? owner = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        return (current ?? throw new InvalidOperationException("Install the licensing dialogs during startup."))
            .ShowAsync(owner);
    }

    /// <summary>
    /// Checks (after any optional server refresh) and, when needed, blocks the
    /// startup dispatcher frame until a valid license or trial has been accepted.
    /// </summary>
    public static bool EnsureStartupLicense()
    {
        Dispatcher.UIThread.VerifyAccess();
        var dialogs = current ?? throw new InvalidOperationException("Install the licensing dialogs during startup.");
        // RunModal blocks this call until the async check completes, which turns the async flow
        // into a plain bool.
        return LicenseDialog.RunModal(async () =>
        {
            dialogs.StartMonitoring();
            var account = new LicenseAccount(dialogs.service!);
            // Current is read on the thread pool so the nested UI frame keeps processing messages
            // meanwhile.
            if ((await Task.Run(() => account.Current)).IsValid) return true;
            var overview = new LicenseOverviewDialog(account, startup: true);
            var accepted = await overview.ShowAsync(null);
            // Closing the overview without accepting gives false. Accepting still needs a freshly
            // read, valid snapshot to give true.
            return accepted && (await Task.Run(() => account.Current)).IsValid;
        });
    }

    private async Task ShowAsync(Window? explicitOwner)
    {
        if (disposed) return;
        // A concurrent caller returns only after the already open dialog closes.
        if (open is not null) { await open; return; }
        StartMonitoring();
        // An explicit owner wins. Otherwise the owner callback is used, and a null or hidden owner
        // makes the dialog modeless.
        open = new LicenseOverviewDialog(new LicenseAccount(service!), false).ShowAsync(explicitOwner ?? owner());
        // The finally resets open even if the dialog task faults, so later calls can open a new
        // dialog.
        try { await open; } finally { open = null; }
    }

    private void StartMonitoring()
    {
        service ??= LicenseService.Instance;
        service.StartMonitoring();
    }
    private void OnInvalidated(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { if (!disposed && ApplicationLicensePolicy.EnforcementEnabled && sender == service) invalidated(); });

    private void Unregister()
    {
        Dispatcher.UIThread.VerifyAccess();
        if (disposed) return;
        disposed = true;
        LicenseUserInteraction.NetworkLicenseInvalidated -= OnInvalidated;
        // Leaves the delegate alone if a later installer has already replaced it.
        if (LicenseUserInteraction.ShowLicenseDialog == show) LicenseUserInteraction.ShowLicenseDialog = null;
        if (ReferenceEquals(current, this)) current = null;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (disposed) return;
        Unregister();
        if (service is null) return;
        try
        {
            // Blocks the calling thread for up to three seconds; a false result means the shutdown
            // timed out.
            var stopped = service.ShutdownAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            if (!stopped) System.Diagnostics.Trace.TraceWarning("Floating-license shutdown timed out; the server lease will expire automatically.");
            else if (!string.IsNullOrEmpty(service.LastError)) System.Diagnostics.Trace.TraceWarning("Licensing shutdown: " + service.LastError);
        }
        catch (Exception) { System.Diagnostics.Trace.TraceWarning("Licensing shutdown could not complete; any floating seat will expire automatically."); }
    }
}

/// <summary>
/// Adapts LicenseService to ILicenseAccount. Activate passes an empty string as the second argument
/// of ActivateOnline.
/// </summary>
internal sealed class LicenseAccount : ILicenseAccount
{
    private LicenseService at;

    public LicenseAccount(LicenseService service) => at = service;
    public IReadOnlyList<LicensedProduct> Products => at.Options.Products;
    public LicenseSnapshot Current => at.Current;
    public string MachineCode => at.MachineCode;
    public string LastError => at.LastError;
    public bool Activate(string key) => at.ActivateOnline(key, "");
    public bool BeginEvaluation(PowerSurfacingEdition edition, string email)
        => at.BeginEvaluation(edition, email);
    public bool CompleteEvaluation(PowerSurfacingEdition edition, string email, string code)
        => at.CompleteEvaluation(edition, email, code);
    public bool Refresh() => at.RefreshLicense();
    public bool Deactivate() => at.DeactivateOnline();
    public bool Import(string path) => at.ImportLicenseFile(path);
    public bool Export(string path) => at.ExportLicenseFile(path);
}

internal class LicenseDialog : Window
{
    /// <summary>
    /// Holds all dialog content and is disabled as a whole while PerformAsync runs.
    /// </summary>
    protected readonly StackPanel Body = new() { Spacing = 12, Margin = new Thickness(22) };
    internal readonly TextBlock Status = new() { IsVisible = false, TextWrapping = TextWrapping.Wrap };
    internal bool Busy { get; private set; }
    internal bool Finished { get; private set; }
    internal bool Accepted { get; private set; }
    internal LicenseMessageDialog? ActiveMessage { get; private set; }
    /// <summary>
    /// True while an operation runs, after the window has closed, or while a message popup is
    /// showing.
    /// </summary>
    protected bool CannotStartOperation => Busy || Finished || ActiveMessage is not null;

    protected LicenseDialog(string title, double width = 540)
    {
        Title = title; Width = width; MinWidth = 360; MaxHeight = 800;
        SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new ScrollViewer { Content = Body };
        // Refuses to close while an operation or popup is active, so their continuations never act
        // on a closed window.
        Closing += (_, e) => { if (Busy || ActiveMessage is not null) e.Cancel = true; };
        Closed += (_, _) => Finished = true;
    }

    protected void AddField(string label, Control input, Panel? panel = null)
    {
        (panel ?? Body).Children.Add(new TextBlock { Text = label });
        (panel ?? Body).Children.Add(input);
    }

    protected Button AddAction(string name, string label, Func<Task> action, Panel? panel = null)
    {
        var button = new Button { Name = name, Content = label, HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += async (_, _) =>
        {
            // Clicks are ignored while another operation is active. Exceptions become an error
            // popup instead of escaping the async event handler.
            if (CannotStartOperation) return;
            try { await action(); }
            catch (Exception ex) { await ShowNotificationAsync(ex.Message, true); }
        };
        (panel ?? Body).Children.Add(button);
        return button;
    }

    /// <summary>
    /// IsCancel lets the Escape key trigger this button.
    /// </summary>
    protected void AddClose(string label = "Close") => AddAction("CloseDialog", label, () => { Close(); return Task.CompletedTask; }).IsCancel = true;

    protected void Accept()
    {
        Accepted = true;
        Close();
    }

    internal async Task<bool> PerformAsync(Func<Task> operation)
    {
        if (CannotStartOperation) return false;
        // Returns false if refused or if the operation threw, and true otherwise. The finally
        // restores the enabled state and clears the status text in both cases.
        Busy = true; Body.IsEnabled = false; Status.Text = "Working..."; Status.IsVisible = true;
        try { await operation(); return true; }
        catch (Exception ex) { await ShowNotificationAsync(ex.Message, true); return false; }
        finally { Busy = false; Body.IsEnabled = true; Status.Text = ""; Status.IsVisible = false; }
    }

    protected async Task ShowNotificationAsync(string message, bool isError)
    {
        // Only one popup at a time: a message that arrives while one is showing, or after close,
        // is dropped.
        if (Finished || ActiveMessage is not null) return;
        Status.Text = ""; Status.IsVisible = false;
        // A blank message is replaced by generic error or success text, chosen by isError.
        var body = string.IsNullOrWhiteSpace(message)
            ? isError ? "The licensing operation could not be completed. Please try again or contact support." : "Operation completed successfully."
            : message;
        // The popup copies this window's current theme variant.
        var dialog = new LicenseMessageDialog(body, isError) { RequestedThemeVariant = ActualThemeVariant };
        ActiveMessage = dialog;
        try { await dialog.ShowDialog(this); }
        finally { ActiveMessage = null; }
    }

    internal async Task<bool> ShowAsync(Window? owner)
    {
        // A visible owner gives a true modal dialog. Otherwise the window is shown modeless, and
        // the Closed event completes the wait.
        if (owner?.IsVisible == true) await ShowDialog(owner);
        else
        {
            var completion = new TaskCompletionSource();
            // TrySetResult allows Closed to fire more than once, and the handler is detached in
            // the finally.
            EventHandler closed = (_, _) => completion.TrySetResult();
            this.Closed += closed;
            Show();
            try
            {
                await completion.Task;
            }
            finally
            {
                this.Closed -= closed;
            }
        }
        return Accepted;
    }

    internal static T RunModal<T>(Func<Task<T>> action)
    {
        // Called off the UI thread, it marshals itself there and blocks the caller until the
        // result is ready.
        if (!Dispatcher.UIThread.CheckAccess()) return Dispatcher.UIThread.InvokeAsync(() => RunModal(action)).GetAwaiter().GetResult();
        var task = action();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            // The continuation runs on the thread pool and posts the frame exit back to the UI
            // thread, ending PushFrame.
            task.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false), TaskScheduler.Default);
            // Processes UI messages here until the task finishes, so dialogs stay responsive while
            // the caller waits.
            Dispatcher.UIThread.PushFrame(frame);
        }
        // Rethrows the task's exception, if any, to the synchronous caller.
        return task.GetAwaiter().GetResult();
    }

    internal static Task<bool> ConfirmAsync(Window? owner, string message)
    {
        var dialog = new LicenseDialog("Confirm license deactivation", 540);
        dialog.Body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        // Only this button sets Accepted; Cancel or closing the window makes the task return
        // false.
        dialog.AddAction("Confirm", "Deactivate license", () => { dialog.Accept(); return Task.CompletedTask; });
        dialog.AddClose("Cancel");
        return dialog.ShowAsync(owner);
    }
}

/// <summary>
/// Simple result popup with a scrollable message and a single OK button.
/// </summary>
internal sealed class LicenseMessageDialog : Window
{
    internal LicenseMessageDialog(string message, bool isError)
    {
        Name = "LicenseResultDialog";
        Title = isError ? "Licensing error" : "Licensing successful";
        Width = 480;
        MinWidth = 360;
        MaxHeight = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Spacing = 20, Margin = new Thickness(22) };
        panel.Children.Add(new ScrollViewer
        {
            MaxHeight = 420,
            Content = new TextBlock
            {
                Name = "LicenseResultMessage",
                Text = message,
                TextWrapping = TextWrapping.Wrap
            }
        });

        // Being both default and cancel, OK closes the popup on either Enter or Escape.
        var ok = new Button
        {
            Name = "LicenseResultOK",
            Content = "OK",
            IsDefault = true,
            IsCancel = true,
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        ok.Click += (_, _) => Close();
        panel.Children.Add(ok);

        Content = panel;
    }
}
