using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
using Xunit;

namespace Teltazo.Tests.Workers;

/// <summary>
/// The program's worker modes on a recorded script: a document in which the session recorder
/// records one box command (created and executed as the program's command catalog does), saved
/// with its embedded script, then handed to the program's own executable.
/// </summary>
public sealed class ScriptWorkerTests
{
    private static string NewPath(string name) =>
        Path.Combine(Path.GetTempPath(), "w27-" + name + "-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// A new document in which a recording is running while a 2 x 3 x 4 box command executes; the
    /// recording stops and the document, with the script the recorder embedded, is saved.
    /// </summary>
    internal static string RecordBoxModel()
    {
        GlobalCore.RepaintAllViewsDisabled = true;
        Global.OpenContextContainer = new PlatformContextContainer("Open Context");
        var context = new PlatformContext("Open Context", Global.OpenContextContainer);
        Global.OpenContext = context;
        string recording = NewPath("recording");
        var recorder = DiagnosticSessionRecorder.Start(context, recording);
        try
        {
            var box = new CreateBrepBoxCmd(context.GetPartForGeometryCreation())
            {
                XLength = new Distance(2), YWidth = new Distance(3), ZHeight = new Distance(4)
            };
            box.PublicExecuteInternal();
        }
        finally { recorder.Stop(); }
        Assert.Null(recorder.Error);
        Assert.False(string.IsNullOrEmpty(context.RecordedScript));
        string model = NewPath("model") + ".PwrSrf";
        new DocumentFileService().Save(model, context, new DocumentSaveOptions { ProductName = "Worker test" });
        return model;
    }

    /// <summary>The program's executable, run as its own processes run the workers, under Xvfb.</summary>
    internal static (int ExitCode, string Output) RunProgram(params string[] arguments)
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

    [Fact]
    public void RegressScriptModel_ReplaysTheRecordedBoxAndVerifiesIt()
    {
        string model = RecordBoxModel();
        string output = NewPath("regression");

        var (exitCode, log) = RunProgram("--regress-script-model", model, output);

        string result = File.ReadAllText(Path.Combine(output, "result.json"));
        Assert.True(exitCode == 0, log + result);
        Assert.Contains("\"CoveredStateVerified\"", result);
        using PlatformContext replayed = new DocumentFileService().Load(Path.Combine(output, "replay", "replayed.PwrSrf"), null).Context;
        VPGABrepObject box = Assert.Single(replayed.GetChildrenRecursive<VPGABrepObject>());
        Assert.Equal(6, box.Brep.GetFaces().Size);
    }
}
