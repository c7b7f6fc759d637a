/*
 * Records modeling commands into named .PwrSrfScript folders, opens saved scripts, and replays
 * them in one of two ways: in a separate worker process, either as a plain replay or as a
 * regression test against a saved model, or directly in the open model. A 250 ms timer drives
 * ObserveRecording, which keeps the window's recorder field in step with
 * DiagnosticSessionRecorder.Current and the open document. The same timer refreshes the command
 * tail and the command count. The busy and recorder fields decide, through RefreshButtons, which
 * actions are offered. UI-workflow recording runs separately through a UiWorkflowSession and
 * shares only the busy flag and the results folder with the script features.
 */
using Teltazo.PelsaVia;
namespace Teltazo.Cyborg3D;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The window does not own the recording; it adopts whatever DiagnosticSessionRecorder.Current
/// holds, so closing the window leaves a running recording alone.
/// </summary>
internal sealed class SessionDiagnosticsWindow : Window
{
  private readonly TextBox recordingPath = new() { Name = "RegressionScriptPath", IsReadOnly = true, PlaceholderText = "Record a session or open a saved regression script" };
  private readonly TextBox status = new()
  {
    Name = "RegressionStatus", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120
  };
  private readonly RegressionResultHeading resultHeading = new();
  private readonly TextBox script = new()
  {
    Name = "LiveScript", IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
    VerticalContentAlignment = VerticalAlignment.Top, FontFamily = new("Consolas"), FontSize = 12, Height = 240
  };
  /// <summary>
  /// Passed by ref to GetScriptTail, which updates it; -1 is set whenever the text box is re-bound
  /// to another recorder or script, so the next call yields a full tail instead of null.
  /// </summary>
  private long scriptRevision = -1;
  private readonly Button record = new() { Content = "Record" };
  private readonly Button stop = new() { Content = "Stop recording", IsEnabled = false };
  private readonly Button choose = new() { Content = "Open script..." };
  private readonly Button chooseFolder = new() { Name = "ExecuteScript", Content = "Execute Script" };
  private readonly TextBox scriptDirectory = new() { Name = "ScriptDirectory", Text = DefaultScriptRoot };
  private readonly TextBox scriptName = new() { Name = "ScriptName" };
  /// <summary>
  /// Holds the last generated name; StartRecording and StopRecording compare scriptName.Text with
  /// it to tell whether the user has replaced the suggestion with a name of their own.
  /// </summary>
  private string automaticName;
  /// <summary>
  /// Keeps generated timestamps strictly increasing, so two names generated within the same
  /// millisecond still differ.
  /// </summary>
  private DateTime lastAutomaticTime;
  private readonly Button browseDirectory = new() { Content = "Browse..." };
  private readonly Button replay = new() { Content = "Run regression test", IsEnabled = false };
  private readonly Button replayScript = new() { Content = "Replay script in worker", IsEnabled = false };
  private readonly Button runCurrent = new() { Name = "RunInCurrentModel", Content = "Run in current model", IsEnabled = false };
  private readonly Button cancel = new() { Content = "Cancel test", IsEnabled = false };
  private readonly TextBox stopBefore = new() { Name = "StopBeforeCommand", PlaceholderText = "Blank = replay all", Width = 160 };
  private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
  private DiagnosticSessionRecorder recorder;
  private PlatformContext observedDocument;
  private CancellationTokenSource replayCancellation;
  /// <summary>
  /// True while a worker replay or a current-model run is in progress; RefreshButtons and every
  /// entry point check it to block overlapping work.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Set by the Closed handler and checked after awaits, so a replay that finishes late does not
  /// write to a closed window.
  /// </summary>
  private bool closed;
  /// <summary>
  /// Folder opened by "Open last replay results": a worker output folder, a current-model recovery
  /// folder or a UI workflow folder; it is cleared whenever another script or recording is bound.
  /// </summary>
  private string latestOutput;
  private readonly Button recordUi = new() { Name = "RecordUiWorkflow", Content = "Record UI workflow" };
  private readonly Button stopUi = new() { Name = "StopUiWorkflow", Content = "Stop UI workflow", IsEnabled = false };
  private UiWorkflowSession uiWorkflow;
  private readonly TextBlock uiStatus = new()
  {
    Name = "UiWorkflowStatus", TextWrapping = TextWrapping.Wrap,
    Text = "UI workflows record main-window input, including typed text, separately from model commands. Popup and native viewport input require additional test support."
  };
  /// <summary>
  /// Parent of worker output folders, exported model scripts and current-model recovery copies.
  /// </summary>
  private static string ReplayRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaZo", "PowerSurfacingAvalonia", "Sessions", "Replays");
  /// <summary>
  /// Fallback used before the Opened handler can ask the storage provider for the real Documents
  /// folder.
  /// </summary>
  internal static string DefaultScriptRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PowerSurfacingScripts");
  /// <summary>
  /// A timestamp to the second plus the first 8 hex digits of a new GUID, so two names created in
  /// the same second still differ.
  /// </summary>
  private static string NewName() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8];
  private void SetNextScriptName()
  {
    var time = DateTime.Now;
    // If the clock has not moved past the previous name's millisecond, start 1 ms after it. For
    // example, a previous time of 10:15:30.500 and a clock reading of 10:15:30.500 give
    // 10:15:30.501.
    if (time <= lastAutomaticTime.AddMilliseconds(1))
    {
      time = lastAutomaticTime.AddMilliseconds(1);
    }
    while (true)
    {
      automaticName = "Script_" + time.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture) + ".PwrSrfScript";
      lastAutomaticTime = time;
      time = time.AddMilliseconds(1);
      // Both a folder and a file are checked because a recording becomes a folder of that name,
      // and any existing entry with that name must be skipped.
      if (!Directory.Exists(Path.Combine(scriptDirectory.Text ?? "", automaticName)) &&
          !File.Exists(Path.Combine(scriptDirectory.Text ?? "", automaticName)))
      {
        break;
      }
    }
    scriptName.Text = automaticName;
  }

  /// <summary>
  /// Validates a user-typed folder name and returns the full path of the script folder; any
  /// rejection throws ArgumentException with text that is shown directly in the status box.
  /// </summary>
  internal static string RecordingDirectory(string parent, string name)
  {
    // A relative parent would resolve against the current working directory, so only fully
    // qualified paths are accepted.
    if (string.IsNullOrWhiteSpace(parent) || !Path.IsPathFullyQualified(parent))
    {
      throw new ArgumentException("Choose a full directory path for the scripts.");
    }
    // The platform's invalid characters are checked together with the fixed Windows set, so a name
    // is rejected the same way on every OS; leading or trailing spaces, a trailing dot, "." and
    // ".." also count as invalid.
    var invalid = string.IsNullOrWhiteSpace(name) || name != name.Trim() ||
      name.EndsWith('.') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
      name.IndexOfAny("<>:\"/\\|?*".ToCharArray()) >= 0 ||
      name is "." or "..";
    if (invalid || name.Any(char.IsControl))
    {
      throw new ArgumentException("Enter a script folder name, without a path, invalid characters or trailing dots/spaces.");
    }
    // Only the part before the first dot is compared, so "con.test" yields "CON" and is rejected
    // like "CON".
    var device = name.Split('.')[0].ToUpperInvariant();
    // COM and LPT names are reserved only with a single digit 1-9 or the superscripts ¹²³, so
    // "COM10" passes and "COM1" fails.
    if (device is "CON" or "PRN" or "AUX" or "NUL" ||
      (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && "123456789¹²³".Contains(device[3])))
    {
      throw new ArgumentException("That script name is reserved by Windows. Choose a different name.");
    }
    // A name made only of the suffix would produce a folder named just ".PwrSrfScript".
    if (string.Equals(name, ".PwrSrfScript", StringComparison.OrdinalIgnoreCase))
    {
      throw new ArgumentException("Enter a script name before .PwrSrfScript.");
    }
    // The check ignores case, so "Test.pwrsrfscript" is kept as typed, while "Test" becomes
    // "Test.PwrSrfScript".
    if (!name.EndsWith(".PwrSrfScript", StringComparison.OrdinalIgnoreCase))
    {
      name += ".PwrSrfScript";
    }
    return Path.Combine(Path.GetFullPath(parent), name);
  }

  /// <summary>
  /// Any exception, or a Documents folder with no local path, falls back to DefaultScriptRoot, so
  /// this never throws.
  /// </summary>
  internal static async Task<string> DefaultScriptRootAsync(IStorageProvider storage)
  {
    try
    {
      using var documents = await storage.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
      var path = documents?.TryGetLocalPath();
      if (path != null)
      {
        return Path.Combine(path, "PowerSurfacingScripts");
      }
    }
    catch (Exception)
    {
    }
    return DefaultScriptRoot;
  }

  internal static async Task<string> ChooseScriptFolderAsync(IStorageProvider storage)
  {
    var defaultScripts = await DefaultScriptRootAsync(storage);
    // Starts in the scripts folder if it exists, otherwise in its parent, which is normally the
    // Documents folder.
    using var initial = await storage.TryGetFolderFromPathAsync(Directory.Exists(defaultScripts) ? defaultScripts : Path.GetDirectoryName(defaultScripts));
    var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = "Open a Power Surfacing script folder (.PwrSrfScript)",
      AllowMultiple = false,
      SuggestedStartLocation = initial
    });
    // The finally block disposes every returned folder handle, even after the local path has been
    // read from the first one.
    try
    {
      return folders.FirstOrDefault()?.TryGetLocalPath();
    }
    finally
    {
      foreach (var folder in folders)
      {
        folder.Dispose();
      }
    }
  }

  internal SessionDiagnosticsWindow()
  {
    Title = "Script Creation"; Width = 950; Height = 800; MinWidth = 640; MinHeight = 500;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    // Field initializers have already run, so scriptDirectory.Text holds DefaultScriptRoot when
    // the first name's collision check runs.
    SetNextScriptName();
    var openButton = new Button { Content = "Open recording folder" };
    var resultsButton = new Button { Content = "Open last replay results" };
    var openUiFolder = new Button { Name = "OpenUiRecordingFolder", Content = "Open UI recording folder" };
    var scriptDirectoryRow = new DockPanel { LastChildFill = true };
    DockPanel.SetDock(browseDirectory, Dock.Right);
    browseDirectory.Margin = new Thickness(8, 0, 0, 0);
    scriptDirectoryRow.Children.Add(browseDirectory); scriptDirectoryRow.Children.Add(scriptDirectory);
    foreach (var button in new[] { record, stop, choose, chooseFolder, replay, replayScript, runCurrent, cancel })
    {
      button.Margin = new Thickness(0, 0, 8, 0);
    }
    var results = new ScrollViewer { Content = new StackPanel
    {
      Margin = new Thickness(18), Spacing = 12,
      Children =
      {
        new TextBlock { Text = "Scripts directory" }, scriptDirectoryRow,
        new TextBlock { Text = "Script name (.PwrSrfScript folder suffix is added automatically)" }, scriptName,
        new WrapPanel { Orientation = Orientation.Horizontal, Children = { record, stop, choose, chooseFolder } },
        new WrapPanel { Orientation = Orientation.Horizontal, Children = { recordUi, stopUi, openUiFolder } },
        uiStatus,
        recordingPath,
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Stop before command:", VerticalAlignment = VerticalAlignment.Center }, stopBefore } },
        new WrapPanel { Orientation = Orientation.Horizontal, Children = { replayScript, replay, runCurrent, cancel } },
        new TextBlock { Text = "Run in current model changes the open model and saves a recovery copy first. Worker replay only executes the script. Run regression test lets you choose a saved model with an embedded script and compares its replay against that model in a separate process.", TextWrapping = TextWrapping.Wrap },
        resultHeading,
        status,
        new TextBlock { Text = "Commands (read-only summary; distances in model units; full precision in the saved script)" },
        script,
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { openButton, resultsButton } }
      }
    }};
    Content = results;
    status.Text = SessionRecording.Error ?? "Recording starts automatically with a new or opened document. Closing this window keeps recording. Stop recording to choose a different script directory or name. Run regression test checks the saved model in a separate process. Test timeout: 10 minutes.";
    // Picks up a recording that was already running before the window opened.
    ObserveRecording();
    // Replaces the fallback directory with the storage provider's Documents path only if nothing
    // changed during the await: the text is still the fallback, no recording is adopted, no test
    // is running and the window is still open.
    base.Opened += async (_, _) =>
    {
      var requestedDirectory = scriptDirectory.Text;
      var defaultDirectory = await DefaultScriptRootAsync(StorageProvider);
      if (!closed && !busy && recorder == null && scriptDirectory.Text == requestedDirectory && requestedDirectory == DefaultScriptRoot)
      {
        scriptDirectory.Text = defaultDirectory;
      }
    };
    browseDirectory.Click += async (_, _) =>
    {
      try
      {
        using var initial = Directory.Exists(scriptDirectory.Text)
          ? await StorageProvider.TryGetFolderFromPathAsync(scriptDirectory.Text) : null;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
          Title = "Choose the parent directory for new scripts", AllowMultiple = false,
          SuggestedStartLocation = initial
        });
        try
        {
          var path = folders.FirstOrDefault()?.TryGetLocalPath();
          // A cancelled picker returns no folder, and the directory is then left unchanged.
          if (path != null)
          {
            scriptDirectory.Text = path;
          }
        }
        finally
        {
          foreach (var folder in folders)
          {
            folder.Dispose();
          }
        }
      }
      catch (Exception exception)
      {
        status.Text = exception.Message;
      }
    };
    chooseFolder.Click += async (_, _) => {
      try
      {
        // The open model's embedded script is preferred and is exported under ReplayRoot; the
        // folder picker appears only when the model has no script.
        var folder = PrepareModelScript() ?? await ChooseScriptFolderAsync(StorageProvider);
        if (folder != null) { OpenScript(folder); new RegressionPlaybackWindow(folder).Show(this); }
      }
      catch (Exception ex) { status.Text = ex.Message; }
    };
    record.Click += (_, _) => StartRecording();
    stop.Click += (_, _) => StopRecording();
    recordUi.Click += (_, _) =>
    {
      try
      {
        // The workflow folder goes under the scripts directory, named "UI_" plus NewName() and a
        // .PwrSrfWorkflow suffix; GetFullPath throws on an empty directory, and the message lands
        // in uiStatus.
        var path = Path.Combine(Path.GetFullPath(scriptDirectory.Text), "UI_" + NewName() + ".PwrSrfWorkflow");
        // Owner is passed as the recorded window; it is null if this window was shown without an
        // owner.
        StartUiWorkflow(Owner as Window, path);
      }
      catch (Exception exception)
      {
        uiStatus.Text = exception.Message;
      }
    };
    stopUi.Click += (_, _) => { uiWorkflow?.Stop(); RefreshUiWorkflow(); };
    openUiFolder.Click += (_, _) => OpenFolder(uiWorkflow?.DirectoryPath);
    // Only .jsonl journals are offered here, whereas "Execute Script" takes a whole script folder.
    choose.Click += async (_, _) => {
      try
      {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
          Title = "Open a Power Surfacing regression script", AllowMultiple = false,
          FileTypeFilter = [new FilePickerFileType("Power Surfacing regression script") { Patterns = ["*.jsonl"] }]
        });
        if (files.Count > 0) {
          var file = files[0].TryGetLocalPath();
          if (file != null) { OpenScript(file); new RegressionPlaybackWindow(file).Show(this); }
        }
      } catch (Exception ex) { status.Text = ex.Message; }
    };
    // true chooses a regression test against a saved model picked inside ReplayAsync; false
    // replays the loaded script in the worker.
    replay.Click += async (_, _) => await ReplayAsync(true);
    replayScript.Click += async (_, _) => await ReplayAsync(false);
    runCurrent.Click += (_, _) => RunInCurrentModel();
    // Cancels only a worker replay; RunInCurrentModel creates no token, so it cannot be cancelled.
    cancel.Click += (_, _) => replayCancellation?.Cancel();
    openButton.Click += (_, _) => OpenFolder(recordingPath.Text);
    resultsButton.Click += (_, _) => OpenFolder(latestOutput);
    // The order matters: ObserveRecording may adopt or drop the recorder before it is read, and
    // the script tail and count are updated only while a recorder is bound.
    timer.Tick += (_, _) => {
      RefreshUiWorkflow();
      ObserveRecording();
      if (recorder == null) return;
      RefreshScript();
      status.Text = (recorder.RecordingMode == DiagnosticRecordingMode.Disk ? "Disk Recording: " : recorder.RecordingMode == DiagnosticRecordingMode.Both ? "Memory Stream + Disk Recording: " : "Memory Stream Recording: ") + recorder.CommandCount + (recorder.CommandCount == 1 ? " command." : " commands.");
    };
    // Closing cancels a running worker so it is killed rather than left running after the window
    // is gone.
    Closing += (_, _) => replayCancellation?.Cancel();
    Closed += (_, _) => { closed = true; timer.Stop(); uiWorkflow?.Dispose(); };
    timer.Start();
  }

  /// <summary>
  /// Refuses to start while a test runs or a workflow is recording; a finished earlier session is
  /// disposed before it is replaced.
  /// </summary>
  internal void StartUiWorkflow(Window owner, string directory)
  {
    if (busy || uiWorkflow?.IsRecording == true)
    {
      throw new InvalidOperationException("A UI recording or regression test is already active.");
    }
    uiWorkflow?.Dispose();
    uiWorkflow = new UiWorkflowSession(owner, this, Global.OpenContext, directory);
    latestOutput = uiWorkflow.DirectoryPath;
    RefreshUiWorkflow();
  }

  private void RefreshUiWorkflow()
  {
    var active = uiWorkflow?.IsRecording == true;
    recordUi.IsEnabled = !busy && !active;
    stopUi.IsEnabled = active;
    if (uiWorkflow != null)
    {
      // A workflow-level problem takes precedence; otherwise the first step that reports a problem
      // is shown, and only while recording is active.
      var problem = uiWorkflow.Recorder.Workflow.Problem ?? uiWorkflow.Recorder.Workflow.Steps.FirstOrDefault(s => s.Problem != null)?.Problem;
      uiStatus.Text = uiWorkflow.Status +
        (active ? " Events: " + uiWorkflow.Recorder.Workflow.Steps.Count : "") +
        (active && problem != null ? "\r\nNot replayable: " + problem : "") + "\r\n" + uiWorkflow.DirectoryPath;
    }
  }

  /// <summary>
  /// Exports the open model's embedded script into a folder and returns that folder, or null when
  /// no document is open or the model has no recorded script.
  /// </summary>
  internal static string PrepareModelScript(string directory = null)
  {
    var context = Global.OpenContext;
    if (context == null) return null;
    // UpdateModelScript runs first so RecordedScript reflects the model's current state before the
    // emptiness check.
    DiagnosticSessionRecorder.UpdateModelScript(context);
    if (string.IsNullOrEmpty(context.RecordedScript)) return null;
    // Without a directory argument, a unique "Model-script-...PwrSrfScript" folder under
    // ReplayRoot is used.
    directory ??= Path.Combine(ReplayRoot, $"Model-script-{NewName()}.PwrSrfScript");
    DiagnosticModelScript.Export(context, directory);
    return directory;
  }

  internal void OpenScript(string path)
  {
    if (busy) throw new InvalidOperationException("Wait for the regression test before opening another script.");
    // The path is resolved and the preview read before any recording is stopped, so a bad path
    // throws without touching a running recording.
    var input = DiagnosticSessionInput.Resolve(path);
    var preview = input.ReadPreview();
    // StopForPlayback ends the global recording, and ObserveRecording then drops the window's
    // recorder as well.
    SessionRecording.StopForPlayback(); ObserveRecording();
    resultHeading.ClearOutcome();
    recordingPath.Text = input.ScriptPath;
    script.Text = preview;
    // stopBefore is cleared because its command numbers refer to the previously loaded script.
    script.CaretIndex = 0; scriptRevision = -1; stopBefore.Text = string.Empty; latestOutput = null;
    status.Text = "Script loaded. Run in current model applies commands to your open model with a recovery copy. Worker replay executes this script without geometry comparison. Run regression test instead asks for a saved model containing a script and compares its replay with that model. Opening a script runs nothing. Keep manifest.json, identity-only start-state.json and start.PwrSrf beside the journal.";
    RefreshButtons();
  }

  /// <summary>
  /// Recording and regression need only that nothing is running; worker replay additionally needs a
  /// loaded script with start.PwrSrf beside it; running in the current model needs a loaded script
  /// and an open document.
  /// </summary>
  private void RefreshButtons()
  {
    record.IsEnabled = !busy && recorder == null; stop.IsEnabled = recorder != null;
    choose.IsEnabled = chooseFolder.IsEnabled = !busy;
    scriptDirectory.IsEnabled = scriptName.IsEnabled = browseDirectory.IsEnabled = !busy && recorder == null;
    var ready = !string.IsNullOrWhiteSpace(recordingPath.Text);
    replay.IsEnabled = !busy && recorder == null;
    // Because of the && order, GetDirectoryName is evaluated only after ready confirms the path is
    // non-blank.
    replayScript.IsEnabled = !busy && recorder == null && ready &&
      File.Exists(Path.Combine(Path.GetDirectoryName(recordingPath.Text), "start.PwrSrf"));
    runCurrent.IsEnabled = !busy && recorder == null && ready && Global.OpenContext != null;
    cancel.IsEnabled = busy; stopBefore.IsEnabled = !busy;
  }

  /// <summary>
  /// An explicit directory bypasses name validation; all failures are shown in status, and
  /// RefreshButtons runs either way.
  /// </summary>
  internal void StartRecording(string directory = null)
  {
    try
    {
      if (busy || recorder != null)
      {
        throw new InvalidOperationException("A recording or regression test is already active.");
      }
      var context = Global.OpenContext ?? throw new InvalidOperationException("Open a document first.");
      // A name that is still the untouched suggestion is regenerated, so a new recording does not
      // reuse a timestamp from when the window opened.
      if (directory == null && scriptName.Text == automaticName)
      {
        SetNextScriptName();
      }
      recorder = DiagnosticSessionRecorder.Start(context, directory ?? RecordingDirectory(scriptDirectory.Text, scriptName.Text),
        SessionRecording.RecordingMode, continueModelScript: false);
      // Stores the parent folder of the new recording in SessionRecording.DirectoryRoot.
      SessionRecording.DirectoryRoot = Path.GetDirectoryName(recorder.DirectoryPath);
      scriptRevision = -1; RefreshScript();
      recordingPath.Text = Path.Combine(recorder.DirectoryPath, "events.jsonl");
      latestOutput = null; resultHeading.ClearOutcome();
      status.Text = "Recording started. Accept a primitive, finish Sub-D editing, move/rotate an object or change tessellation settings. Accepted commands appear below; hover previews are not recorded.";
    }
    catch (Exception exception) { status.Text = exception.Message; }
    RefreshButtons();
  }

  /// <summary>
  /// Stops and then reports one of three cases: an error, saved commands, or nothing recorded. The
  /// recorder is read before the field is cleared.
  /// </summary>
  private void StopRecording()
  {
    if (recorder == null) return;
    recorder.Stop();
    RefreshScript();
    status.Text = recorder.Error != null ? "Recording incomplete: " + recorder.Error :
      recorder.HasCommands ? "Recording saved. Replay checks covered state and save/reopen only, not the entire modeling session." :
      "No commands recorded. No script files or directory were created.";
    // With no commands, no files exist, so the journal path would point at nothing.
    if (!recorder.HasCommands) recordingPath.Text = string.Empty;
    recorder = null;
    // The next recording gets a fresh suggestion only if the user kept the automatic one.
    if (scriptName.Text == automaticName)
    {
      SetNextScriptName();
    }
    RefreshButtons();
  }
  private void RefreshScript()
  {
    var tail = recorder?.GetScriptTail(ref scriptRevision);
    if (tail == null) return;
    // Placing the caret at the end keeps the newest commands in view.
    script.Text = tail; script.CaretIndex = tail.Length;
  }
  /// <summary>
  /// Runs on every timer tick; it does nothing unless the global recorder or the open document
  /// differs from what was last seen.
  /// </summary>
  private void ObserveRecording()
  {
    var active = DiagnosticSessionRecorder.Current;
    var changed = observedDocument != Global.OpenContext;
    observedDocument = Global.OpenContext;
    if (active == recorder && !changed) return;
    resultHeading.ClearOutcome();
    // A recorder that is no longer the current one, for example after another document is opened,
    // is stopped and reported through StopRecording.
    if (recorder != null) StopRecording();
    if (active == null)
    {
      if (changed)
      {
        recordingPath.Text = string.Empty;
        // With no active recording, the new document's own embedded script summary is shown; a
        // read failure is reported but does not stop the refresh.
        try { script.Text = DiagnosticModelScript.Summary(observedDocument) ?? "No commands recorded yet.\r\n"; script.CaretIndex = 0; }
        catch (Exception exception) { status.Text = "Cannot read the model's script: " + exception.Message; }
        RefreshButtons();
      }
      return;
    }
    recorder = active; scriptRevision = -1;
    recordingPath.Text = Path.Combine(active.DirectoryPath, "events.jsonl");
    scriptDirectory.Text = Path.GetDirectoryName(active.DirectoryPath);
    // Setting automaticName to the adopted folder name makes StopRecording treat it as a
    // suggestion and regenerate it afterwards.
    scriptName.Text = automaticName = Path.GetFileName(active.DirectoryPath);
    latestOutput = null;
    RefreshScript(); RefreshButtons();
  }
  private void OpenFolder(string path)
  {
    try
    {
      // A journal file path is turned into its folder; missing or blank paths are ignored
      // silently.
      if (DiagnosticSessionInput.IsScriptFile(path))
      {
        path = Path.GetDirectoryName(path);
      }
      if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
      {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
      }
    }
    catch (Exception exception) { status.Text = exception.Message; }
  }
  /// <summary>
  /// Runs a replay in a child copy of this application, so the open model is not touched, then
  /// turns its result.json and exit code into an outcome shown in the window.
  /// </summary>
  private async Task ReplayAsync(bool regression)
  {
    if (busy || recorder != null || DiagnosticSessionRecorder.Current != null) return;
    long stopAt = long.MaxValue;
    var scriptPath = recordingPath.Text;
    if (regression)
    {
      try
      {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
          Title = "Choose a saved model with an embedded script to regression test",
          AllowMultiple = false,
          FileTypeFilter = [new FilePickerFileType("Power Surfacing model") { Patterns = ["*.PwrSrf"] }]
        });
        try
        {
          scriptPath = files.FirstOrDefault()?.TryGetLocalPath();
        }
        finally
        {
          foreach (var file in files)
          {
            file.Dispose();
          }
        }
      }
      catch (Exception exception) { status.Text = exception.Message; return; }
      // The picker is awaited, so the window, the busy state and the global recorder are checked
      // again before anything is started.
      if (scriptPath == null || closed || busy || DiagnosticSessionRecorder.Current != null) return;
    }
    else if (!TryGetStopSequence(out stopAt)) return;
    // A worker replay reaches this point only if the stop-before box parsed; the regression path
    // always replays the whole script.
    busy = true; resultHeading.ClearOutcome();
    using var cancellation = new CancellationTokenSource();
    // Publishing the token lets the Cancel button and the Closing handler stop this run.
    replayCancellation = cancellation; RefreshButtons();
    // These defaults stand if an exception occurs before the worker reports anything.
    var outcome = "WorkerFailed"; var message = "Worker did not start.";
    try
    {
      latestOutput = Path.Combine(ReplayRoot, NewName());
      var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot locate the current application executable.");
      var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
      // Under the dotnet host, ProcessPath is dotnet itself, so the application's assembly must be
      // passed as the first argument.
      if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
      {
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
      }
      start.ArgumentList.Add(regression ? "--regress-script-model" : "--replay-diagnostic-session");
      start.ArgumentList.Add(Path.GetFullPath(scriptPath));
      start.ArgumentList.Add(latestOutput);
      // The worker replay receives the stop sequence; long.MaxValue means the whole script.
      if (!regression) start.ArgumentList.Add(stopAt.ToString(CultureInfo.InvariantCulture));
      using var process = Process.Start(start) ?? throw new InvalidOperationException("Replay worker did not start.");
      // Both pipes are drained concurrently from the start, so a worker that fills one pipe does
      // not block while this method waits for it to exit.
      var stdoutTask = process.StandardOutput.ReadToEndAsync();
      var stderrTask = process.StandardError.ReadToEndAsync();
      // Either the user's cancel or the 10-minute limit ends the wait through the linked token.
      using var workerTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
      using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, workerTimeout.Token);
      status.Text = (regression ? "Comparing the saved model with its script replay" : "Replaying script without geometry comparison") +
        " in the background. The open model is untouched. Results: " + latestOutput;
      bool interrupted = false;
      try
      {
        await process.WaitForExitAsync(linked.Token);
      }
      catch (OperationCanceledException)
      {
        interrupted = true;
      }
      if (interrupted)
      {
        if (!process.HasExited)
        {
          // The whole process tree is killed, and the second wait ensures the exit code and output
          // streams are final before they are read.
          process.Kill(entireProcessTree: true);
        }
        await process.WaitForExitAsync(CancellationToken.None);
        // Only the user's token tells the two cases apart; if it was not cancelled, the timeout
        // fired.
        outcome = cancellation.IsCancellationRequested ? "Cancelled" : "TimedOut";
        message = "Only the diagnostics worker was stopped. No passing result was recorded.";
      }
      // The worker may have stopped before creating its output folder, and the logs still need
      // somewhere to go.
      Directory.CreateDirectory(latestOutput);
      var stdout = await stdoutTask;
      await WriteWorkerLog("worker-stdout.log", stdout);
      var stderr = await stderrTask;
      await WriteWorkerLog("worker-stderr.log", stderr);
      if (outcome is not ("Cancelled" or "TimedOut"))
      {
        var resultFile = Path.Combine(latestOutput, "result.json");
        if (File.Exists(resultFile))
        {
          var result = JsonSerializer.Deserialize<DiagnosticReplayResult>(await File.ReadAllTextAsync(resultFile));
          outcome = result?.Status ?? "InvalidResult";
          message = $"{result?.Detail}\r\nCommands checked: {result?.OperationsReplayed}\r\nView snapshots restored: {result?.ViewportSnapshotsRestored}\r\nElapsed: {result?.ElapsedSeconds.ToString("F2", CultureInfo.InvariantCulture)} seconds\r\n{string.Join("\r\n", result?.Warnings ?? [])}";
          // A result file whose status disagrees with the exit code is downgraded, so a pass is
          // never reported from a worker that exited abnormally.
          if (process.ExitCode != DiagnosticReplayWorker.ExitCodeFor(outcome))
          {
            outcome = "WorkerFailedOrCrashed";
            message += $"\r\nWorker exit code {process.ExitCode} conflicts with its result file. Do not treat this as verified.";
          }
        }
        else
        {
          outcome = "WorkerFailedOrCrashed";
          message = "Worker exited without a result. Exit code: " + process.ExitCode;
        }
      }
    }
    catch (Exception exception) { message = exception.ToString(); }
    finally
    {
      // worker-outcome.json is written on every path, including failures, and a write error is
      // appended to the message instead of being thrown.
      try
      {
        if (latestOutput != null)
        {
          Directory.CreateDirectory(latestOutput);
          var telemetry = new
          {
            outcome, message,
            coverage = "Semantic modeling inputs: B-rep history, sketch, Sub-D, mesh and reverse-engineering commands; previews, undo/redo and edit lifecycle; imports and their source files; assembly/object/material edits; volume clippers; authored animation; transforms, tessellation, visibility and command-boundary views. Recording stores commands and replay bindings, never geometry checkpoints. Detailed comparison is an explicit regression test against a saved reference model. Rendering, pixel output and inactive product commands are excluded; unregistered modeling commands stop recording explicitly."
          };
          await File.WriteAllTextAsync(Path.Combine(latestOutput, "worker-outcome.json"), JsonSerializer.Serialize(telemetry) + "\r\n", new UTF8Encoding(false));
        }
      }
      catch (Exception exception) { message += "\r\nCould not save worker outcome: " + exception.Message; }
      busy = false; replayCancellation = null;
    }
    // After the window closes, the outcome exists only in the output folder.
    if (!closed)
    {
      resultHeading.ShowOutcome(outcome);
      status.Text = $"{OutcomeLabel(outcome)} ({outcome})\r\n{message}\r\nResults: {latestOutput}"; RefreshButtons();
    }
  }
  /// <summary>
  /// Runs synchronously on the UI thread and changes the open model; the Cancel button is disabled
  /// because no token is passed.
  /// </summary>
  internal void RunInCurrentModel(string recoveryDirectory = null)
  {
    if (busy || recorder != null || DiagnosticSessionRecorder.Current != null) return;
    if (!TryGetStopSequence(out var stopAt)) return;
    busy = true; resultHeading.ClearOutcome(); RefreshButtons(); cancel.IsEnabled = false;
    try
    {
      var context = Global.OpenContext ?? throw new InvalidOperationException("Open a model first.");
      // Without a caller-supplied folder, the recovery copy and outputs go to a unique
      // "CurrentModel-" folder under ReplayRoot.
      latestOutput = recoveryDirectory ?? Path.Combine(ReplayRoot, "CurrentModel-" + NewName());
      var result = DiagnosticCurrentModelScript.Run(recordingPath.Text, context, latestOutput,
        DiagnosticPrimitiveCommands.ReplayInCurrentModel, stopAt);
      resultHeading.ShowOutcome(result.Status);
      // A null recovery path means no commands were applied, so no recovery copy was made.
      status.Text = $"{OutcomeLabel(result.Status)}\r\n{result.Detail}\r\nCommands applied: {result.OperationsReplayed}\r\nRecovery copy: {result.RecoveryModelPath ?? "Not created; no commands applied."}";
    }
    catch (Exception exception) { resultHeading.ShowOutcome("CurrentModelFailed"); status.Text = "Could not run in the current model: " + exception.Message; }
    finally { busy = false; RefreshButtons(); GlobalCore.UICallback.RefreshObjectViewer(); Global.RepaintAllViews(); }
  }
  /// <summary>
  /// Converts the stop-before box into a journal sequence number; returns false with a status
  /// message when the box is invalid.
  /// </summary>
  private bool TryGetStopSequence(out long sequence)
  {
    sequence = long.MaxValue;
    // A blank box means replay everything, so the sequence stays long.MaxValue.
    if (string.IsNullOrWhiteSpace(stopBefore.Text)) return true;
    // NumberStyles.None allows digits only, so signs, spaces and separators are rejected, as are
    // zero and values beyond int.
    if (!int.TryParse(stopBefore.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var command) || command <= 0)
    { status.Text = "Stop-before must be a positive command number from the list, or blank."; return false; }
    // The command number is mapped through the loaded script, so "3" becomes the sequence number
    // of the third listed command.
    try { sequence = DiagnosticSessionInput.Resolve(recordingPath.Text).SequenceForCommand(command); return true; }
    catch (Exception exception) { status.Text = exception.Message; return false; }
  }
  /// <summary>
  /// Any status not listed, including WorkerFailed, TimedOut and WorkerFailedOrCrashed, is labelled
  /// as a failure.
  /// </summary>
  internal static string OutcomeLabel(string outcome) => outcome switch { "AppliedToCurrentModel" => "DONE - applied to the open model (not a regression comparison)",
    "CurrentModelFailed" => "STOPPED - current-model execution failed; check the recovery copy",
    "CoveredStateVerified" => "PASS REGRESSION TEST - replay matches the saved reference model",
    "ReplayCompleted" => "Replay completed - no model comparison", "StoppedBeforeOperation" => "PARTIAL - stopped before the selected command",
    "Cancelled" => "CANCELLED - not a passing result", "IncompleteRecording" => "INCOMPLETE - not a passing result",
    _ => "FAIL - regression test did not pass" };
  /// <summary>
  /// Line endings are normalized to CRLF: CRLF first becomes LF, a lone CR becomes LF, and every LF
  /// then becomes CRLF, so "a\rb\r\nc" turns into "a\r\nb\r\nc"; the file is UTF-8 without a BOM
  /// and needs latestOutput to be set.
  /// </summary>
  private Task WriteWorkerLog(string name, string text) => File.WriteAllTextAsync(
    Path.Combine(latestOutput, name), text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n"),
    new UTF8Encoding(false));
}
