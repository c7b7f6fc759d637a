using System.ComponentModel;
using System.IO;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.ImportExport;

[CollectionDefinition(nameof(ImportCommandTests), DisableParallelization = true)]
public sealed class ImportCommandCollection;

/// <summary>
/// The import command's readers as the program joins them for a file: an ImportObjectsCmd set to
/// import as a reference mesh, handed with its FileTransInfo to UISubdApplicationCommands'
/// reader for the file's extension (the path McpImportService's batch import takes).
/// </summary>
[Collection(nameof(ImportCommandTests))]
public sealed class ImportCommandTests
{
    private static IwMesh ImportAsMesh(string path)
    {
        Global.OpenContextContainer = new PlatformContextContainer("Open Context");
        Global.OpenContext = new PlatformContext("Open Context", Global.OpenContextContainer);
        var command = new ImportObjectsCmd(null, path, true, false, false, false, false);
        var info = new FileTransInfo(command.FileNames, false) { m_importCmd = command };
        using var worker = new BackgroundWorker { WorkerReportsProgress = true };
        UISubdApplicationCommands.ReadImportForAutomation(info, worker);
        // The reader links the mesh object it made to the command as the command's output.
        return Assert.IsType<VPGAMeshObject>(Assert.Single(command.GetOutputs())).Mesh;
    }

    [Fact]
    public void ObjFileIsImportedAsATriangulatedMesh()
    {
        // A unit cube of eight corners and six quads; the reader splits each quad in two.
        string path = Path.Combine(Path.GetTempPath(), "h24-cube-" + Path.GetRandomFileName() + ".obj");
        File.WriteAllText(path, string.Join("\n",
            "o cube",
            "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1",
            "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 2 3 7 6", "f 3 4 8 7", "f 4 1 5 8", ""));
        try
        {
            IwMesh mesh = ImportAsMesh(path);
            Assert.Equal(8, mesh.VertexPoints.Size);
            Assert.Equal(12, mesh.FaceVertexCounts.Size);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BinaryPlyFileIsImportedAsATriangulatedMesh()
    {
        // A square pyramid in binary little-endian PLY: five corners, a quad base and four sides.
        string path = Path.Combine(Path.GetTempPath(), "h24-pyramid-" + Path.GetRandomFileName() + ".ply");
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes(
                "ply\nformat binary_little_endian 1.0\ncomment made by the test\nelement vertex 5\nproperty float x\nproperty float y\nproperty float z\n" +
                "element face 5\nproperty list uchar int vertex_indices\nend_header\n"));
            float[][] corners = { new[] { 0f, 0f, 0f }, new[] { 2f, 0f, 0f }, new[] { 2f, 2f, 0f }, new[] { 0f, 2f, 0f }, new[] { 1f, 1f, 1.5f } };
            foreach (float[] corner in corners)
                foreach (float coordinate in corner)
                    writer.Write(coordinate);
            int[][] faces = { new[] { 0, 3, 2, 1 }, new[] { 0, 1, 4 }, new[] { 1, 2, 4 }, new[] { 2, 3, 4 }, new[] { 3, 0, 4 } };
            foreach (int[] face in faces)
            {
                writer.Write((byte)face.Length);
                foreach (int index in face)
                    writer.Write(index);
            }
        }
        try
        {
            IwMesh mesh = ImportAsMesh(path);
            Assert.Equal(5, mesh.VertexPoints.Size);
            Assert.Equal(6, mesh.FaceVertexCounts.Size);
        }
        finally { File.Delete(path); }
    }
}
