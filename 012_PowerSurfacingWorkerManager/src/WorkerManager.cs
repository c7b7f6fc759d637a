/*
 * Runs a worker control script as a child process and provides the window that installs a render
 * worker. ScriptProcessRunner.Run collects the script's standard output and error into one text.
 * It polls every 100 ms until the process exits. On timeout it kills the process, and a nonzero
 * exit code becomes an exception carrying the collected text. SetupForm validates the install
 * folder and queue list, then runs the package's install script through WorkerInstallation. It
 * saves the queues, optionally creates a desktop shortcut, and opens the installed manager and
 * README, using a busy flag to lock its inputs and block closing meanwhile.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerSurfacing.WorkerManager;

internal static class ScriptProcessRunner
{
    /// <summary>
    /// The start info must redirect both standard output and standard error, since both streams are
    /// read below. Without redirection, reading StandardOutput throws.
    /// </summary>
    internal static async Task<string> Run(ProcessStartInfo start, TimeSpan timeout)
    {
        using Process process = Process.Start(start) ?? throw new IOException("Unable to start the worker control script.");
        using CancellationTokenSource reads = new();
        StringBuilder output = new();
        // Both streams are read at once, so neither pipe can fill and stall the child. Lines from
        // the two streams land in one builder in arrival order.
        Task drain = Task.WhenAll(
            Drain(process.StandardOutput, output),
            Drain(process.StandardError, output));
        Stopwatch elapsed = Stopwatch.StartNew();
        try
        {
            while (!process.HasExited)
            {
                // The timeout is checked between 100 ms sleeps, so a 5 s timeout may fire up to
                // about 100 ms late.
                if (elapsed.Elapsed >= timeout)
                {
                    // Kill can throw if the process exits between the check and the kill. That is
                    // ignored so the timeout is still reported.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException("Worker control timed out. Check the worker status and log; a started worker may still be running.");
                }
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }
            // After exit, the readers get up to one second to finish. If a pipe stays open longer,
            // the method goes on rather than waiting indefinitely.
            try { await drain.WaitAsync(TimeSpan.FromSeconds(1)); } catch (TimeoutException) { }
        }
        finally
        {
            // Cancelling on every path, including timeout, ends both readers so that awaiting them
            // cannot hang. Drain swallows only the cancellation caused by this token.
            reads.Cancel();
            await drain;
        }
        string result;
        // The lock matches the one the readers append under.
        lock (output) result = output.ToString().Trim();
        // On a nonzero exit, the collected output becomes the error message. The exit code is used
        // only when nothing was printed.
        if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrEmpty(result) ? $"Worker control exited with code {process.ExitCode}." : result);
        return result;

        async Task Drain(StreamReader reader, StringBuilder output)
        {
            try
            {
                while (true)
                {
                    string? line = await reader.ReadLineAsync(reads.Token);
                    if (line is null) break;
                    lock (output) output.AppendLine(line);
                }
            }
            catch (OperationCanceledException) when (reads.IsCancellationRequested) { }
        }
    }
}

/// <summary>
/// Setup window that installs the worker into a chosen folder and records the queue folders it
/// should watch.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly TextBox install = new() { Dock = DockStyle.Fill };
    private readonly TextBox queues = new() { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox desktop = new() { Text = "Create a desktop shortcut", Checked = true, AutoSize = true };
    private readonly CheckBox taskbar = new() { Text = "Show me how to pin the control window to the taskbar", AutoSize = true };
    private readonly TextBox output = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button installButton;
    /// <summary>
    /// Set while an install runs. It ignores repeated clicks and cancels closing the window.
    /// </summary>
    private bool busy;

    internal SetupForm(string package)
    {
        Text = "Install Power Surfacing VIZ/Studio/RE Render Worker"; Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(820, 670); MinimumSize = new(700, 580); StartPosition = FormStartPosition.CenterScreen;
        // Defaults to a per-user folder under LocalApplicationData\Programs.
        install.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PowerSurfacingRenderWorker");
        WorkerInstallation existing = new(install.Text);
        // Prefills the queue box when a settings file already exists in the default folder.
        if (File.Exists(existing.SettingsPath)) queues.Text = string.Join(Environment.NewLine, existing.Queues());
        TableLayoutPanel table = new() { Dock = DockStyle.Fill, Padding = new(18), RowCount = 8, ColumnCount = 1 };
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.RowStyles.Add(new(SizeType.AutoSize));
        // The queue box has a fixed 105 px height, while the output row takes the remaining space.
        table.RowStyles.Add(new(SizeType.Absolute, 105));
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.RowStyles.Add(new(SizeType.Percent, 100));
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = "Installation folder (no administrator rights required)", AutoSize = true }, 0, 0);
        table.Controls.Add(install, 0, 1);
        table.Controls.Add(new Label { Text = "Queue folders — one per line, such as \\\\SERVER\\RenderShare\\Queue", AutoSize = true, Margin = new(0, 12, 0, 5) }, 0, 2);
        table.Controls.Add(queues, 0, 3);
        table.Controls.Add(desktop, 0, 4);
        table.Controls.Add(taskbar, 0, 5);
        table.Controls.Add(output, 0, 6);
        FlowLayoutPanel buttons = MainForm.Row();
        installButton = MainForm.Button("Install", async () =>
        {
            if (busy) return;
            busy = true; installButton.Enabled = install.Enabled = queues.Enabled = desktop.Enabled = taskbar.Enabled = false;
            try
            {
                // Blank lines are dropped and each entry is normalized by QueuePath. Duplicates
                // that differ only in letter case are then counted once.
                string[] locations = queues.Lines.Where(line => !string.IsNullOrWhiteSpace(line)).Select(WorkerInstallation.QueuePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (locations.Length < 1 || locations.Length > 16) throw new ArgumentException("Enter between 1 and 16 queue folders.");
                if (!Path.IsPathFullyQualified(install.Text)) throw new ArgumentException("Use an absolute installation path.");
                string target = Path.GetFullPath(install.Text);
                output.Text = "Verifying package and installing. Stop the worker before updating an existing installation. No rendering is started by setup.";
                // The script receives only the first queue and is told not to make a shortcut. The
                // full queue list is saved and the optional shortcut created by the form
                // afterwards.
                output.Text = await new WorkerInstallation(package).RunScript("Install-RenderWorker.ps1", "-QueueDirectory", locations[0], "-InstallDirectory", target, "-NoDesktopShortcut");
                WorkerInstallation installation = new(target);
                installation.SaveQueues(locations);
                if (desktop.Checked) installation.CreateDesktopShortcut();
                // Opens the installed control window, which is where rendering is started.
                Process.Start(new ProcessStartInfo(installation.Manager) { UseShellExecute = true, WorkingDirectory = target });
                output.AppendText("\r\nInstalled. The control window is open; press Start worker when ready to render.");
                if (taskbar.Checked) MessageBox.Show(this, "Right-click the new Render Worker control window's icon on the Windows taskbar and choose “Pin to taskbar”. Windows requires you to approve pinning.", Text);
                string readme = Path.Combine(target, "README.txt");
                if (File.Exists(readme))
                {
                    // Failing to open the README is reported without turning the successful
                    // install into an error.
                    try { Process.Start(new ProcessStartInfo(readme) { UseShellExecute = true }); }
                    catch (Exception openError) { output.AppendText($"\r\nInstallation succeeded, but the README could not be opened: {openError.Message}\r\nOpen {readme} manually."); }
                }
            }
            catch (Exception error) { output.Text = error.Message; }
            finally { busy = false; installButton.Enabled = install.Enabled = queues.Enabled = desktop.Enabled = taskbar.Enabled = true; }
        });
        buttons.Controls.Add(installButton);
        buttons.Controls.Add(MainForm.Button("Close", Close));
        table.Controls.Add(buttons, 0, 7);
        Controls.Add(table);
        // Closing is refused while busy, so the window stays open until installation finishes.
        FormClosing += (_, e) =>
        {
            if (busy) { e.Cancel = true; MessageBox.Show(this, "Please wait for installation to finish.", Text); }
        };
    }
}
