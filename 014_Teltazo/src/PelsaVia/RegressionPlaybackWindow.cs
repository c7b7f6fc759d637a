/*
 * Replays a recorded session's commands against the currently open document, one step at a time,
 * from a window that lists those commands. The constructor loads the session input and its
 * commands, builds the controls and wires their events to PlayToAsync and ResetToStart. Both
 * operations set busy and the static runningWindow on entry and clear them in finally, so only one
 * window plays or resets at a time. The playback object is created on the first play and kept, so
 * later plays continue from the last completed command. ResetToStart discards it only after a
 * verified copy of the starting model has been opened.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Teltazo.Cyborg3D;

namespace Teltazo.PelsaVia;

internal sealed class RegressionPlaybackWindow : Teltazo.AvaloniaUI.ApplicationWindow
{
    /// <summary>
    /// Shared by every instance. It is non-null while any window is playing or resetting, and other
    /// windows refuse to start during that time.
    /// </summary>
    static RegressionPlaybackWindow runningWindow;
    readonly DiagnosticSessionInput input;
    readonly IReadOnlyList<DiagnosticScriptCommand> commands;
    readonly ListBox list = new() { Name = "RegressionCommands", SelectionMode = SelectionMode.Single };
    readonly NumericUpDown number = new()
    {
        Name = "PlayThroughCommand",
        Minimum = 1,
        Increment = 1,
        FormatString = "0",
        Width = 100
    };
    readonly Button all = new() { Name = "PlayAllCommands", Content = "Play All" };
    readonly Button throughNumber = new() { Content = "Play to number" };
    readonly Button throughSelection = new() { Name = "PlayThroughSelection", Content = "Play to selected" };
    readonly Button restart = new() { Name = "RestartRecordedModel", Content = "Reset To Start" };
    readonly Button pause = new() { Content = "Pause", IsEnabled = false };
    readonly TextBlock status = new() { Name = "PlaybackStatus", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly Action<string> openModel;
    /// <summary>
    /// Null until the first play and again after a successful reset. Its CompletedCommand is where
    /// the next play resumes.
    /// </summary>
    DiagnosticCurrentModelPlayback playback;
    bool busy;
    /// <summary>
    /// Set by Pause, or by closing while busy. It is checked only between steps, so the command in
    /// progress always finishes first.
    /// </summary>
    bool pauseRequested;
    bool closed;

    internal static string OutputRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TeltaZo", "PowerSurfacingAvalonia", "Sessions", "Replays");

    /// <summary>
    /// For example, prefix "Reset" gives "Reset-", then the local time as yyyyMMdd-HHmmss, a dash,
    /// and the first eight hex digits of a new GUID. The GUID part keeps two folders created in the
    /// same second apart.
    /// </summary>
    static string NewOutput(string prefix) => Path.Combine(
        OutputRoot,
        prefix + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
        Guid.NewGuid().ToString("N")[..8]);

    internal RegressionPlaybackWindow(string path, Action<string> openModel = null)
    {
        input = DiagnosticSessionInput.Resolve(path);
        commands = input.ReadCommands();
        SessionRecording.StopForPlayback();
        this.openModel = openModel ??
            Teltazo.AvaloniaUI.UISubdApplicationCommands.OpenForScriptPlayback;
        Title = "Regression Playback — " + Path.GetFileName(input.DirectoryPath);
        Width = 960;
        Height = 680;
        MinWidth = 670;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // With no commands, Maximum stays 1 and Value is null, so the box is empty.
        // RefreshControls also keeps the play controls disabled in that case.
        number.Maximum = Math.Max(1, commands.Count);
        number.Value = commands.Count == 0 ? null : 1;
        list.ItemsSource = commands;

        var layout = new Grid { Margin = new(16), RowDefinitions = new("Auto,Auto,*,Auto"), RowSpacing = 12 };
        layout.Children.Add(new TextBlock { Text = input.DirectoryPath, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (Control control in new Control[]
        {
            all, restart, throughSelection,
            new TextBlock { Text = "Command:", VerticalAlignment = VerticalAlignment.Center },
            number, throughNumber, pause
        })
        {
            control.Margin = new(0, 0, 8, 6);
            buttons.Children.Add(control);
        }
        Grid.SetRow(buttons, 1);
        layout.Children.Add(buttons);
        Grid.SetRow(list, 2);
        layout.Children.Add(list);
        Grid.SetRow(status, 3);
        layout.Children.Add(status);
        Content = layout;
        status.Text = "Loaded " + commands.Count +
            " commands. Play applies changes to the current document. A recovery copy is saved first. " +
            "Play-to includes the selected command; subsequent playback continues from there.";

        all.Click += async (_, _) => await PlayToAsync(commands.Count);
        throughNumber.Click += async (_, _) =>
        {
            // Rejects an empty box and fractional values. For example, 3.5 differs from its
            // truncation 3 and shows a message, while 3.0 passes and is cast to 3.
            if (number.Value is not { } requested || requested != decimal.Truncate(requested))
                status.Text = "Enter a whole command number.";
            else
                await PlayToAsync((int)requested);
        };
        throughSelection.Click += async (_, _) =>
        {
            if (list.SelectedItem is DiagnosticScriptCommand command)
                await PlayToAsync(command.Number);
        };
        // Copies the selected command's number into the box, so "Play to number" and "Play to
        // selected" target the same command.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is DiagnosticScriptCommand command)
                number.Value = command.Number;
            RefreshControls();
        };
        restart.Click += (_, _) => ResetToStart();
        pause.Click += (_, _) => pauseRequested = true;
        // Closing during playback is cancelled and turned into a pause request. The user must
        // close again once the loop has stopped and busy is false.
        Closing += (_, e) =>
        {
            if (busy)
            {
                pauseRequested = true;
                e.Cancel = true;
                status.Text = "Pausing after the current operation. Close the window once it has paused.";
            }
        };
        Closed += (_, _) => closed = true;
        RefreshControls();
    }

    void RefreshControls()
    {
        // Play needs an idle window, at least one command and no current
        // DiagnosticSessionRecorder. Reset ignores the command count but needs start.PwrSrf in the
        // session folder.
        var idle = !busy && commands.Count > 0 && DiagnosticSessionRecorder.Current is null;
        throughNumber.IsEnabled = number.IsEnabled = all.IsEnabled = idle;
        throughSelection.IsEnabled = idle && list.SelectedItem is DiagnosticScriptCommand;
        restart.IsEnabled = !busy && DiagnosticSessionRecorder.Current is null &&
            File.Exists(Path.Combine(input.DirectoryPath, "start.PwrSrf"));
        pause.IsEnabled = busy;
    }

    /// <summary>
    /// Advances the shared playback until StepThrough returns false or a pause is requested.
    /// recoveryDirectory matters only when the playback object is first created.
    /// </summary>
    internal async Task PlayToAsync(int target, string recoveryDirectory = null)
    {
        if (busy || closed) return;
        if (runningWindow is not null)
        {
            status.Text = "Another playback window is running. Pause it first.";
            return;
        }
        // With 10 commands, for example, 0 and 11 are rejected and 1 through 10 are accepted.
        if (target < 1 || target > commands.Count)
        {
            status.Text = "Choose a command number between 1 and " + commands.Count + ".";
            return;
        }
        // These flags are set before the try, so the finally always clears them, even when
        // playback throws.
        busy = true;
        runningWindow = this;
        pauseRequested = false;
        RefreshControls();
        try
        {
            playback ??= new DiagnosticCurrentModelPlayback(
                input.ScriptPath,
                Teltazo.VPGATopLevelObjects.Global.OpenContext,
                recoveryDirectory ?? NewOutput("Playback"),
                Teltazo.CommandModes.DiagnosticPrimitiveCommands.ReplayInCurrentModel);
            // Playback never rewinds. If CompletedCommand is 5, targets 1 to 5 only show this
            // message, and Reset To Start is the way back.
            if (target <= playback.CompletedCommand)
            {
                status.Text = "Already played through command " + playback.CompletedCommand +
                    ". Choose a later command, or Reset To Start.";
                return;
            }
            // Each pass refreshes the object viewer and repaints the views. The 16 ms delay yields
            // to the UI thread, so the display updates and the Pause button can be clicked between
            // commands.
            while (!pauseRequested && playback.StepThrough(target))
            {
                status.Text = "Played through command " + playback.CompletedCommand + " of " + commands.Count +
                    ". Target: " + target + ".";
                Teltazo.SolidsSharp.Core.GlobalCore.UICallback.RefreshObjectViewer();
                Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                await Task.Delay(16);
            }
            status.Text = (pauseRequested ? "Paused. " : "Done. ") +
                "Played through command " + playback.CompletedCommand + " of " + commands.Count +
                ".\nRecovery copy: " + playback.RecoveryModelPath;
        }
        catch (Exception ex)
        {
            // playback is null here if its constructor threw, which is why the fallback text is
            // shown.
            status.Text = "Playback stopped: " + ex.Message +
                "\nEarlier changes may remain. Recovery copy: " + (playback?.RecoveryModelPath ?? "No commands applied.");
        }
        finally
        {
            busy = false;
            runningWindow = null;
            RefreshControls();
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }
    }

    /// <summary>
    /// Checks the session's starting model through ReadPreview and refuses an output that equals
    /// the session folder, lies inside it, or already exists. It then copies start.PwrSrf to
    /// Replay-start.PwrSrf in the new folder and checks the copy's SHA-256 against the manifest.
    /// Paths are made full, stripped of a trailing separator and compared ignoring case.
    /// </summary>
    internal static string CopyStartingModel(DiagnosticSessionInput input, string output)
    {
        input.ReadPreview(requireStartingModel: true);
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(input.DirectoryPath));
        output = Path.TrimEndingDirectorySeparator(Path.GetFullPath(output));
        // The separator is appended before the prefix test, so a sibling such as "session2" is not
        // taken as inside "session".
        if (output.Equals(source, StringComparison.OrdinalIgnoreCase) ||
            output.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            Directory.Exists(output) || File.Exists(output))
            throw new IOException("Choose a new restart folder outside the script.");
        var manifest = JsonSerializer.Deserialize<DiagnosticSessionManifest>(
            File.ReadAllText(Path.Combine(source, "manifest.json")));
        Directory.CreateDirectory(output);
        var destination = Path.Combine(output, "Replay-start.PwrSrf");
        File.Copy(Path.Combine(source, "start.PwrSrf"), destination, overwrite: false);
        using var stream = File.OpenRead(destination);
        // Convert.ToHexString yields uppercase hex and the comparison is exact, so the manifest
        // value must be uppercase to match. On a mismatch, the copied file stays on disk.
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) != manifest.StartingDocumentSha256)
            throw new InvalidDataException("Starting model checksum differs from the recording. It was not opened.");
        return destination;
    }

    /// <summary>
    /// Copies and checks the starting model, opens it through openModel, and resets the playback
    /// state only if a different context was opened.
    /// </summary>
    internal void ResetToStart(string outputDirectory = null)
    {
        if (busy || closed) return;
        if (runningWindow is not null)
        {
            status.Text = "Another playback window is running. Pause it first.";
            return;
        }
        busy = true;
        runningWindow = this;
        RefreshControls();
        try
        {
            var destination = CopyStartingModel(
                input,
                outputDirectory ?? NewOutput("Reset"));
            var contextBefore = Teltazo.VPGATopLevelObjects.Global.OpenContext;
            using (SessionRecording.OpeningPlaybackModel())
            {
                openModel(destination);
                // The only test of success is whether Global.OpenContext changed. The same
                // reference means the open was cancelled or failed, and the existing playback
                // state is left as it was.
                if (ReferenceEquals(contextBefore, Teltazo.VPGATopLevelObjects.Global.OpenContext))
                {
                    status.Text = "Reset cancelled or the starting model could not be opened. Nothing was replayed.";
                    return;
                }
                // With playback cleared, the next PlayToAsync builds a new one against the newly
                // opened context, in a new recovery folder, starting from command 1.
                playback = null;
                pauseRequested = false;
                list.SelectedIndex = -1;
                number.Value = commands.Count == 0 ? null : 1;
                status.Text = "Reset to the saved starting model. No commands replayed. " +
                    "Choose Play All, a command number, or a command in the list to play to.";
            }
        }
        catch (Exception ex)
        {
            status.Text = "Could not reset: " + ex.Message;
        }
        finally
        {
            busy = false;
            runningWindow = null;
            RefreshControls();
            Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
        }
    }
}
