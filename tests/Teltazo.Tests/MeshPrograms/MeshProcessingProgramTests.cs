using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// 023's MeshProcessing program (ShellingProgram.Main), run as a process the way a caller starts it,
/// with a key code made the caller's way (GenerateExternalKeyCode.GenerateCode).
/// </summary>
public sealed class MeshProcessingProgramTests
{
    [Fact]
    public void ZeroDExecSubdividesAndSmoothsAnObjMeshIntoAMeshFile_AndABadArgumentGetsTheUsage()
    {
        string folder = Directory.CreateTempSubdirectory("meshprocessing-").FullName;
        try
        {
            string input = Path.Combine(folder, "sphere.obj"), output = Path.Combine(folder, "sphere-smooth.bin");
            MeshProgramRun.WriteSphereObj(input);

            MeshProgramRun.Run("MeshProcessing", "-mode", "zerodexec", "-in", input, "-out", output,
                "-key", GenerateExternalKeyCode.GenerateCode(), "-clear", "1", "-edge", "0.001", "-subd", "1");

            IwMesh mesh = IwMesh.ReadFromFile(output, IwFileType.BinaryFileType);
            // One split-and-smooth level adds faces; smoothing pulls the coarse sphere in a little,
            // it doesn't collapse it.
            Assert.True(mesh.NumberOfFaces > MeshProgramRun.SphereTriangles, $"{mesh.NumberOfFaces} faces");
            foreach (IwVector3d point in mesh.VertexPoints)
                Assert.InRange(point.Length(), 8.0, 10.0 + 1e-6);

            string usage = MeshProgramRun.RunUntilLine("MeshProcessing", "-distonly | -thicken | -log", "-help");
            Assert.Contains("Usage: ShellingAPI.exe -mode <mode> -in <input> -key <code> [options]", usage);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
