using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PowerSurfacing.WorkerManager;

/// <summary>
/// Clean Up dialog of the main window: deletes the job and scene folders the worker keeps in its
/// local cache and the job folders in the shared queues, one kind per check box.
/// </summary>
internal sealed class CleanupForm : Form
{
    private readonly WorkerInstallation installation;
    private readonly Dictionary<CleanupKind, CheckBox> kinds = new();
    private readonly TextBox output = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button cleanButton;
    private bool busy;

    internal CleanupForm(WorkerInstallation installation)
    {
        this.installation = installation;
        Text = "Clean Up Render Worker Files"; ShowInTaskbar = false; MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Size = new(760, 480); MinimumSize = new(560, 380); StartPosition = FormStartPosition.CenterParent;
        TableLayoutPanel table = new() { Dock = DockStyle.Fill, Padding = new(18), RowCount = 6, ColumnCount = 1 };
        for (int row = 0; row < 4; row++) table.RowStyles.Add(new(SizeType.AutoSize));
        table.RowStyles.Add(new(SizeType.Percent, 100));
        table.RowStyles.Add(new(SizeType.AutoSize));
        table.Controls.Add(new Label { Text = "Delete the checked folders. Deleted files cannot be restored.", AutoSize = true, Margin = new(0, 0, 0, 8) }, 0, 0);
        foreach (CleanupKind kind in Enum.GetValues(typeof(CleanupKind)))
        {
            kinds[kind] = new CheckBox { AutoSize = true, Checked = kind != CleanupKind.SharedJob };
            table.Controls.Add(kinds[kind], 0, 1 + (int)kind);
        }
        table.Controls.Add(output, 0, 4);
        FlowLayoutPanel buttons = MainForm.Row();
        cleanButton = MainForm.Button("Delete checked", async () =>
        {
            if (busy) return;
            CleanupKind[] chosen = kinds.Where(pair => pair.Value.Checked).Select(pair => pair.Key).ToArray();
            string[] folders = chosen.SelectMany(kind => Folders(installation, kind)).ToArray();
            if (folders.Length == 0) { output.Text = "Nothing to delete."; return; }
            if (WorkerTheme.ShowMessage(this, $"Permanently delete {folders.Length} folder(s)?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            busy = true; cleanButton.Enabled = false;
            try
            {
                // The worker must stay stopped: it reads and writes these folders while it renders.
                if (installation.IsRunning()) throw new InvalidOperationException("Stop the worker before cleaning up.");
                output.Text = await Task.Run(() => Delete(folders));
            }
            catch (Exception error) { output.Text = error.Message; }
            finally { busy = false; cleanButton.Enabled = true; Describe(); }
        });
        buttons.Controls.Add(cleanButton);
        buttons.Controls.Add(MainForm.Button("Close", Close));
        table.Controls.Add(buttons, 0, 5);
        Controls.Add(table);
        WorkerTheme.Apply(this);
        Describe();
        FormClosing += (_, e) => e.Cancel = busy;
    }

    /// <summary>
    /// The folders of one kind, one per job or scene: under jobs and scenes in the worker cache,
    /// and under jobs in each saved queue folder. A missing parent folder has none.
    /// </summary>
    internal static string[] Folders(WorkerInstallation installation, CleanupKind kind)
    {
        IEnumerable<string> parents = kind switch
        {
            CleanupKind.LocalJob => [Path.Combine(installation.Cache, "jobs")],
            CleanupKind.LocalScene => [Path.Combine(installation.Cache, "scenes")],
            _ => installation.Queues().Select(queue => Path.Combine(queue, "jobs"))
        };
        return [.. parents.Where(Directory.Exists).SelectMany(Directory.GetDirectories)];
    }

    private void Describe()
    {
        foreach (var (kind, box) in kinds)
        {
            string name = kind switch
            {
                CleanupKind.LocalJob => "Local job files in the worker cache",
                CleanupKind.LocalScene => "Local scene copies in the worker cache",
                _ => "Jobs in the shared queue folders (also removes them for other workers)"
            };
            try { box.Text = $"{name}: {Folders(installation, kind).Length} folder(s)"; }
            catch (Exception error) { box.Text = $"{name}: {error.Message}"; }
        }
    }

    /// <summary>
    /// Deletes each folder, going on past failures, and reports how many went and which did not.
    /// </summary>
    private static string Delete(string[] folders)
    {
        List<string> errors = new();
        foreach (string folder in folders)
        {
            try { Directory.Delete(folder, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { errors.Add($"{folder}: {error.Message}"); }
        }
        return string.Join(Environment.NewLine, new[] { $"Deleted {folders.Length - errors.Count} of {folders.Length} folder(s)." }.Concat(errors));
    }
}
