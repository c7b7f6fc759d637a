using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// A mesh in the main window's document (MainWindowSession), brought in by the program's import of
/// a Wavefront OBJ file as a reference mesh (the reader McpImportService's batch import runs), and
/// worked on with the ribbon's commands.
/// </summary>
[Collection("Main window")]
public sealed class MeshEditingTests(MainWindowSession app)
{
    /// <summary>Imports the OBJ text into the open document and returns the mesh object it made.</summary>
    internal static VPGAMeshObject ImportObj(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "mesh-" + Path.GetRandomFileName() + ".obj");
        File.WriteAllText(path, text);
        try
        {
            var command = new ImportObjectsCmd(null, path, true, false, false, false, false);
            using var worker = new BackgroundWorker { WorkerReportsProgress = true };
            UISubdApplicationCommands.ReadImportForAutomation(new FileTransInfo(command.FileNames, false) { m_importCmd = command }, worker);
            return Assert.IsType<VPGAMeshObject>(Assert.Single(command.GetOutputs()));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void EndEditingAMeshReturnsToTheBaseMode()
    {
        // The program's UI thread is the test's: a hang in End Editing shows as the wait running out.
        var run = Task.Run(() => app.Run(() =>
        {
            VPGAMeshObject mesh = ImportObj(string.Join("\n",
                "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
                "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
            Global.OpenContext.ObjectExec.Select(mesh, SelectAction.ClearSelectionListFirst);
            UIObjectLevelCommands.EditSelectedObjectRibbonCmd.Execute(null);
            var editing = (Global.CurrentEditingObject, Global.CommandModeController.CommandStackCount);
            // What the End Editing button does with no sub-mode open.
            GlobalCore.UICallback.EndEditing(false);
            return (editing, Global.CurrentEditingObject, Global.CommandModeController.CommandStackCount);
        }));

        Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "End Editing did not return.");
        var ((edited, stackWhileEditing), editingAfter, stackAfter) = run.Result;
        Assert.IsType<VPGAMeshObject>(edited);
        Assert.Equal(2, stackWhileEditing);
        Assert.Null(editingAfter);
        Assert.Equal(1, stackAfter);
    }
}
