using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Teltazo.CommandModes;
using Teltazo.Cyborg3D;
using Teltazo.PelsaVia;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Xunit;

namespace Teltazo.Tests.Workers;

/// <summary>
/// The program's worker modes on a recorded script: a new document in which the session recorder
/// records one box command (made and executed as the program's command catalog does), kept both as
/// the recording's folder and as the document saved with the script the recorder embeds in it.
/// </summary>
public sealed class ScriptWorkerTests
{
    internal static string NewPath(string name) =>
        Path.Combine(Path.GetTempPath(), "w27-" + name + "-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Records a 2 x 3 x 4 box command in a new open document, to disk and into the document; the
    /// recording stops and the document is saved. Returns the recording folder and the model.
    /// </summary>
    internal static (string Recording, string Model) RecordBox()
    {
        var (callback, repaints, container, open) = (GlobalCore.UICallback, GlobalCore.RepaintAllViewsDisabled, Global.OpenContextContainer, Global.OpenContext);
        GlobalCore.UICallback = new DiagnosticReplayCallbacks();
        GlobalCore.RepaintAllViewsDisabled = true;
        Global.OpenContextContainer = new PlatformContextContainer("Open Context");
        var context = new PlatformContext("Open Context", Global.OpenContextContainer);
        Global.OpenContext = context;
        string recording = NewPath("recording");
        var recorder = DiagnosticSessionRecorder.Start(context, recording, DiagnosticRecordingMode.Both);
        try
        {
            var box = new CreateBrepBoxCmd(context.GetPartForGeometryCreation())
            {
                XLength = new Distance(2), YWidth = new Distance(3), ZHeight = new Distance(4)
            };
            box.PublicExecuteInternal();
        }
        finally { recorder.Stop(); }
        Assert.True(recorder.Error is null, recorder.Error);
        string model = NewPath("model") + ".PwrSrf";
        new DocumentFileService().Save(model, context, new DocumentSaveOptions { ProductName = "Worker test" });
        // The program's own document and callbacks, where a window has them, come back.
        (GlobalCore.UICallback, GlobalCore.RepaintAllViewsDisabled) = (callback ?? GlobalCore.UICallback, repaints);
        if (open != null)
            (Global.OpenContextContainer, Global.OpenContext) = (container, open);
        return (recording, model);
    }

    /// <summary>The program's executable, started as the program starts its own workers, under Xvfb.</summary>
    private static (int ExitCode, string Output) RunProgram(params string[] arguments)
    {
        var start = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-a");
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PowerSurfacingStudio"));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result + error);
    }

    internal static void HasTheBox(string model)
    {
        using PlatformContext context = new DocumentFileService().Load(model, null).Context;
        VPGARealBrepObject box = Assert.Single(context.GetChildrenRecursive<VPGARealBrepObject>());
        Assert.Equal(6, box.Brep.GetFaces().Size);
    }

    [Fact]
    public void RegressScriptModel_ReplaysTheRecordedBoxAndVerifiesItAgainstTheModel()
    {
        string model = RecordBox().Model;
        string output = NewPath("regression");

        var (exitCode, log) = RunProgram("--regress-script-model", model, output);

        string result = File.ReadAllText(Path.Combine(output, "result.json"));
        Assert.True(exitCode == 0, log + result);
        Assert.Contains("\"CoveredStateVerified\"", result);
        HasTheBox(Path.Combine(output, "replay", "replayed.PwrSrf"));
    }

    /// <summary>
    /// A recording cut off while its last line was being written, which its preview accepts as
    /// incomplete, still lists the command recorded before the cut.
    /// </summary>
    [Fact]
    public void ReadCommands_OfACutOffRecordingListsTheCommandBeforeTheCut()
    {
        string recording = RecordBox().Recording;
        string script = DiagnosticSessionInput.Resolve(recording).ScriptPath;
        string last = File.ReadLines(script).Last();
        File.AppendAllText(script, (File.ReadAllText(script).EndsWith('\n') ? "" : "\n") + last[..(last.Length / 2)]);

        Assert.Single(DiagnosticSessionInput.Resolve(recording).ReadCommands());
    }

    /// <summary>
    /// A regression worker started with a missing or extra argument runs nothing and says 2.
    /// </summary>
    [Fact]
    public void RegressScriptModel_WithAnotherArgumentCount_Returns2()
    {
        Assert.Equal(2, RunProgram("--regress-script-model", NewPath("model")).ExitCode);
        Assert.Equal(2, RunProgram("--compare-script-models", NewPath("a"), NewPath("b")).ExitCode);
    }
}

/// <summary>
/// The Create From Script job: the folder prepared from the recording is what the job's command
/// line accepts. The app it starts goes through the licence check first; here the job runs in the
/// main window made as App makes it once the check has passed, the way that window runs it once
/// loaded.
/// </summary>
[Collection("Main window")]
public sealed class CreateFromScriptTests(MainWindowSession app)
{
    [Fact]
    public void CreateFromScript_BuildsTheScriptsModelInTheAppItStarts()
    {
        string directory = ScriptWorkerTests.NewPath("create-from-script");
        string outcome = Path.Combine(directory, $"outcome-{Environment.ProcessId}.json");
        app.Run(async () =>
        {
            // The window's own automatic recording stops, as it does for a recording started by hand.
            DiagnosticSessionRecorder.Current?.Stop();
            CreateFromScriptJob.Prepare(ScriptWorkerTests.RecordBox().Recording, compare: false, directory);
            CreateFromScriptJob.ConfigureStartup([CreateFromScriptJob.Argument, directory]);
            var job = new CreateFromScriptExecutionWindow(CreateFromScriptJob.Read(CreateFromScriptJob.StartupDirectory));
            try
            {
                _ = job.ShowDialog(app.Window);
                for (int i = 0; i < 600 && !File.Exists(outcome); i++) await Task.Delay(100);
            }
            finally
            {
                job.Close();
                typeof(CreateFromScriptJob).GetProperty(nameof(CreateFromScriptJob.StartupDirectory),
                    BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
            }
            return 0;
        });

        Assert.Contains("\"ReplayCompleted\"", File.ReadAllText(outcome));
        ScriptWorkerTests.HasTheBox(Path.Combine(directory, "Created.PwrSrf"));
    }
}
