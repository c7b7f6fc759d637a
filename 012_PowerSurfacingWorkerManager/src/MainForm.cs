/*
 * Provides a Windows Forms window that controls a render worker through a WorkerInstallation: the
 * user edits the list of queue folders, starts and stops the worker, and watches its status and
 * log. A 1.5-second timer and the Shown event both call RefreshStatus, which reads a status
 * snapshot on a background thread and sets the running flag. EnableControls uses that flag to lock
 * queue editing while the worker runs. Start goes through Run, which sets busy, saves the queue
 * list first and refreshes afterwards, while Stop uses its own stopping flag. The dirty flag
 * tracks unsaved queue edits and is checked when the form closes.
 */
using System.Diagnostics;
namespace PowerSurfacing.WorkerManager;

sealed class MainForm : Form
{
    private readonly WorkerInstallation installation;
    private readonly ListBox queues = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true };
    private readonly TextBox path = new() { Dock = DockStyle.Fill };
    private readonly Label status = new() { AutoSize = true, Text = "Checking worker...", Font = new("Segoe UI", 16, FontStyle.Bold) };
    private readonly Label details = new() { AutoSize = true };
    private readonly TextBox log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    /// <summary>
    /// These are declared null! and assigned in the constructor, before any event handler that
    /// reaches EnableControls can fire.
    /// </summary>
    private readonly Button start = null!,
        stop = null!,
        save = null!,
        add = null!,
        remove = null!,
        browse = null!,
        cleanup = null!;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1500 };
    /// <summary>
    /// refreshing keeps timer ticks from overlapping a slow status read. dirty marks queue edits
    /// not yet saved. running mirrors the last snapshot read. stopping is set only while a stop
    /// request is in progress.
    /// </summary>
    private bool busy, refreshing, dirty, running, stopping, darkMode;

    internal MainForm(WorkerInstallation installation)
    {
        this.installation = installation;
        Text = "Power Surfacing Render Worker";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new(1000, 640);
        Size = new(1250, 780);
        StartPosition = FormStartPosition.CenterScreen;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(18), RowCount = 9, ColumnCount = 1 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Caps label width so long status and summary text wraps inside the panel, with 12 px
        // slack and a floor of 100. For example, a client width of 1000 minus 36 padding minus 12
        // gives 952.
        root.SizeChanged += delegate
        {
            int width = Math.Max(100, root.ClientSize.Width - root.Padding.Horizontal - 12);
            details.MaximumSize = new(width, 0);
            status.MaximumSize = new(width, 0);
        };
        // Nine styles match RowCount. Row 4 (the queue list) is fixed at 155 px, and row 7 (the
        // log) takes all remaining height.
        foreach (RowStyle row in new RowStyle[]{ new(SizeType.AutoSize), new(SizeType.AutoSize), new(SizeType.AutoSize),
            new(SizeType.AutoSize), new(SizeType.Absolute, 155), new(SizeType.AutoSize), new(SizeType.AutoSize),
            new(SizeType.Percent, 100), new(SizeType.AutoSize) })
            root.RowStyles.Add(row);
        root.Controls.Add(status, 0, 0);
        root.Controls.Add(details, 0, 1);
        var buttons = Row();
        start = Button("Start worker", async delegate { await Run(async delegate
        {
            // Queues are saved before the script runs, so the worker starts with the list shown on
            // screen. If Save throws, Run reports the error and the script is skipped.
            Save();
            TextBox currentLog = log;
            string output = await installation.RunScript("Start-RenderWorker.ps1");
            // The script output is shown only until the refresh in Run's finally block, which
            // replaces it whenever the snapshot log differs.
            currentLog.Text = output;
        }); });
        stop = Button("Stop after current frames", async delegate
        {
            // Ignores repeated clicks while a stop is already pending. Stop is not routed through
            // Run, so busy stays false, and the blocking Stop call runs on a pool thread.
            if (stopping) return;
            stopping = true;
            EnableControls();
            try
            {
                try { await Task.Run(installation.Stop); }
                catch (Exception problem) { Error(problem); }
            }
            finally
            {
                stopping = false;
                await RefreshStatus();
                EnableControls();
            }
        });
        // The click handler is attached separately because it needs the button itself, which
        // cannot be referenced inside its own initializer.
        var theme = Button("Dark mode", delegate { });
        theme.Click += delegate
        {
            darkMode = !darkMode;
            theme.Text = darkMode ? "Light mode" : "Dark mode";
            WorkerTheme.DarkMode = darkMode;
            WorkerTheme.Apply(this);
        };
        buttons.Controls.AddRange(new Control[]{ start, stop, theme });
        root.Controls.Add(buttons, 0, 2);
        root.Controls.Add(new Label { Text = "Render queue folders (local or NAS, e.g. \\\\SERVER\\RenderShare\\Queue — all share one resource budget)", AutoSize = true, Margin = new(0, 12, 0, 5) }, 0, 3);
        root.Controls.Add(queues, 0, 4);
        var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
        pathRow.ColumnStyles.Add(new(SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new(SizeType.AutoSize));
        pathRow.ColumnStyles.Add(new(SizeType.AutoSize));
        browse = Button("Browse...", delegate
        {
            using FolderBrowserDialog dialog = new() { Description = "Choose a render queue folder", UseDescriptionForTitle = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
        });
        add = Button("Add queue", delegate
        {
            try
            {
                // Any exception from QueuePath is shown by Error, and the typed text stays in the
                // box. A duplicate, compared case-insensitively, is dropped silently but still
                // clears the box, and the 16-entry limit applies only to new entries.
                string queue = WorkerInstallation.QueuePath(path.Text);
                if (!queues.Items.Cast<string>().Contains(queue, StringComparer.OrdinalIgnoreCase))
                {
                    if (queues.Items.Count >= 16)
                        throw new InvalidOperationException("At most 16 queue locations are supported.");
                    queues.Items.Add(queue); dirty = true;
                }
                path.Clear();
            }
            catch (Exception problem) { Error(problem); }
        });
        pathRow.Controls.Add(path, 0, 0);
        pathRow.Controls.Add(browse, 1, 0);
        pathRow.Controls.Add(add, 2, 0);
        root.Controls.Add(pathRow, 0, 5);
        var queueButtons = Row();
        // Does nothing when no queue is selected.
        remove = Button("Remove selected queue", delegate { if (queues.SelectedIndex >= 0) { queues.Items.RemoveAt(queues.SelectedIndex); dirty = true; } });
        save = Button("Save queue locations", delegate { try { Save(); status.Text = "Queue locations saved"; } catch (Exception problem) { Error(problem); } });
        cleanup = Button("Clean Up...", delegate
        {
            using CleanupForm dialog = new(installation);
            dialog.ShowDialog(this);
        });
        queueButtons.Controls.AddRange(new Control[]{ remove, save, cleanup });
        root.Controls.Add(queueButtons, 0, 6);
        root.Controls.Add(log, 0, 7);
        var actions = Row();
        actions.Controls.Add(Button("Desktop shortcut", delegate { try { installation.CreateDesktopShortcut(); WorkerTheme.ShowMessage(this,"Desktop shortcut created.",Text,MessageBoxButtons.OK,MessageBoxIcon.None); } catch(Exception error){Error(error);} }));
        actions.Controls.Add(Button("Pin to taskbar...", delegate { WorkerTheme.ShowMessage(this,"Right-click this window's icon on the Windows taskbar, then choose “Pin to taskbar”.\n\nWindows requires you to approve pinning; closing this window does not stop rendering.",Text,MessageBoxButtons.OK,MessageBoxIcon.None); }));
        actions.Controls.Add(Button("Open worker folder", delegate {
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { installation.Root }, UseShellExecute = true });
        }));
        root.Controls.Add(actions, 0, 8);
        Controls.Add(root);

        // Loading the saved list leaves dirty false, so only later edits count as unsaved.
        foreach (string queue in installation.Queues()) queues.Items.Add(queue);
        timer.Tick += async delegate { await RefreshStatus(); };
        // The first refresh runs as soon as the form is shown, instead of waiting for the first
        // 1.5-second tick.
        Shown += async delegate { timer.Start(); await RefreshStatus(); };
        FormClosing += delegate (object? sender, FormClosingEventArgs e)
        {
            // Closing is refused while a Run operation has busy set.
            if (busy)
            {
                e.Cancel = true;
                WorkerTheme.ShowMessage(this, "Wait for the current worker-control operation to finish.", Text, MessageBoxButtons.OK, MessageBoxIcon.None);
                return;
            }
            // The default button is No, so closing only proceeds with an explicit Yes when unsaved
            // edits exist.
            if (dirty && WorkerTheme.ShowMessage(this, "Discard unsaved queue changes?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                e.Cancel = true;
        };
        FormClosed += delegate { timer.Dispose(); };
    }

    /// <summary>
    /// Shared button row that wraps its buttons onto extra lines when the window is narrow.
    /// </summary>
    internal static FlowLayoutPanel Row() => new()
    {
        Dock = DockStyle.Fill,
        AutoSize = true,
        WrapContents = true,
        Margin = new(0, 6, 0, 6)
    };

    /// <summary>
    /// Builds a themed WorkerButton whose Click simply invokes the given action. It is internal so
    /// other forms can reuse it.
    /// </summary>
    internal static Button Button(string text, Action action)
    {
        WorkerButton result = new()
        {
            Text = text,
            AutoSize = true,
            Padding = new(8, 4, 8, 4),
            Margin = new(0, 0, 8, 3)
        };
        result.Click += (_, _) => action();
        return result;
    }

    /// <summary>
    /// dirty is cleared only after SaveQueues returns; if it throws, the edits still count as
    /// unsaved.
    /// </summary>
    private void Save()
    {
        installation.SaveQueues(queues.Items.Cast<string>());
        dirty = false;
    }
    /// <summary>
    /// A call made while busy returns immediately without running. The finally block refreshes
    /// status before re-enabling controls, so the buttons reflect the worker's new running state.
    /// </summary>
    private async Task Run(Func<Task> operation)
    {
        if (busy) return;
        busy = true;
        EnableControls();
        try
        {
            await operation();
        }
        catch (Exception problem)
        {
            Error(problem);
        }
        finally
        {
            busy = false;
            await RefreshStatus();
            EnableControls();
        }
    }
    private void EnableControls()
    {
        // With running true and stopping false, Start and all queue editing are off and Stop is
        // on. With both busy and running false, everything except Stop is enabled.
        start.Enabled = !busy && !running;
        stop.Enabled = running && !stopping;
        bool editable = !busy && !running;
        save.Enabled = add.Enabled = remove.Enabled = browse.Enabled = cleanup.Enabled = editable;
        path.ReadOnly = busy || running;
    }
    private async Task RefreshStatus()
    {
        // A call that arrives during an in-progress refresh simply returns. IsDisposed is checked
        // again after the await because the form may have closed while the read ran.
        if (refreshing || IsDisposed) return;
        refreshing = true;
        try
        {
            var snapshot = await Task.Run(installation.ReadStatus);
            if (IsDisposed) return;
            running = snapshot.Running;
            // Priority is Stopping, then Running, then busy; busy only shows while Run is active
            // and the worker is not yet reported running.
            status.Text = snapshot.Stopping ? "Finishing current frames, then stopping..."
                : snapshot.Running ? "Worker running"
                : busy ? "Starting / updating worker..." : "Worker stopped";
            details.Text = snapshot.Summary;
            // The log is rewritten only when its text changes, so scrolling is not reset on every
            // tick. On a change, the caret moves to the end to show the newest lines.
            if (log.Text != snapshot.Log)
            {
                log.Text = snapshot.Log;
                log.SelectionStart = log.TextLength;
                log.ScrollToCaret();
            }
            EnableControls();
        }
        catch (Exception problem)
        {
            if (!IsDisposed)
            {
                status.Text = "Status unavailable: " + problem.Message;
                // Start stays disabled until a later successful refresh calls EnableControls.
                start.Enabled = false;
            }
        }
        finally
        {
            refreshing = false;
        }
    }
    private void Error(Exception error) => WorkerTheme.ShowMessage(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
}
