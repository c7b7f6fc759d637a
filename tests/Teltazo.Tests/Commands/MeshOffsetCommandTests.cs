using System.IO;
using System.Linq;
using Avalonia.Threading;
using Teltazo.AvaloniaUI;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.Tests.App;
using Teltazo.Tests.MeshPrograms;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.Commands;

/// <summary>
/// Mesh Editing ▸ Offset in the main window (MainWindowSession): its ribbon command on the selected
/// mesh opens the offset mode, the panel's distance is set and Accept runs the kernel's file-based
/// offset (FileBasedCommands.OffsetMesh) into the command's mesh with the panel's other defaults
/// (to the inside, quads of 1 percent).
/// </summary>
[Collection("Main window")]
public sealed class MeshOffsetCommandTests(MainWindowSession app)
{
    [Fact]
    public void OffsetOfASphereMeshByTwo_GivesTheMeshTwoInsideIt()
    {
        string folder = Directory.CreateTempSubdirectory("meshoffsetcmd-").FullName;
        string obj = Path.Combine(folder, "sphere.obj");
        MeshProgramRun.WriteSphereObj(obj);
        IwMesh.ReadFromWavefrontObjFile(obj, 1e-06, true, out IwMesh sphere, new IwTArray<IwMaterialDefinition>(), null);
        Directory.Delete(folder, true);

        double[] radii = app.Run(() =>
        {
            // The sphere as an imported mesh stands in the document.
            var source = new MeshContainerCmd(Global.OpenContext.ActivePart, null) { MeshObject = { Mesh = sphere } };
            Global.OpenContext.ObjectExec.Select(source.MeshObject, SelectAction.ClearSelectionListFirst);
            UIMeshCommands.OffsetMeshRibbonCmd.Execute(null);
            Dispatcher.UIThread.RunJobs();
            var mode = (MeshOffsetCmdMode)Global.CommandModeController.CurrentCommandMode;
            mode.MeshCommand.MeshOffsetDistance = new Distance(DistanceUnits.Inches, 2);
            mode.AcceptCmd.Execute(null);
            Global.OpenContext.ObjectExec.ClearSelection();
            return mode.MeshCommand.MeshObject.Mesh.VertexPoints.Select(point => point.Length()).ToArray();
        });

        // The points lie 2 inside the faceted sphere of radius 10 (its face planes 9.49 from the
        // centre), within the offset's tolerance.
        Assert.NotEmpty(radii);
        Assert.InRange(radii.Min(), 9.4 - 2.0 - 0.2, 8.0);
        Assert.InRange(radii.Max(), 9.4 - 2.0, 10.0 - 2.0 + 0.2);
    }
}
