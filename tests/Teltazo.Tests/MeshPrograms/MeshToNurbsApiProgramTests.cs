using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// 023's MeshToNurbsAPI program (Program.Main), run as a process the way a caller starts it, with a
/// key code made the caller's way (GenerateExternalKeyCode.GenerateCode).
/// </summary>
public sealed class MeshToNurbsApiProgramTests
{
    [Fact]
    public void DecimateMeshHalvesAnStlMeshIntoAnIwMeshFile_AndABadArgumentGetsTheUsage()
    {
        string folder = Directory.CreateTempSubdirectory("meshtonurbs-").FullName;
        try
        {
            string input = Path.Combine(folder, "sphere.stl"), output = Path.Combine(folder, "sphere-decimated.IwMesh");
            MeshProgramRun.WriteSphereStl(input);

            MeshProgramRun.Run("MeshToNurbsAPI", "-t", "DecimateMesh", "-i", input, "-m", output,
                "-w", Path.Combine(folder, "wrap.IwPoly"), "-k", GenerateExternalKeyCode.GenerateCode(), "-q", "50");

            IwMesh mesh = IwMesh.ReadFromFile(output, IwFileType.BinaryFileType);
            // -q 50 takes away about half the triangles; what is left still lies on the sphere.
            Assert.InRange(mesh.NumberOfFaces, MeshProgramRun.SphereTriangles * 4 / 10, MeshProgramRun.SphereTriangles * 6 / 10);
            foreach (IwVector3d point in mesh.VertexPoints)
                Assert.InRange(point.Length(), 9.5, 10.5);

            string usage = MeshProgramRun.RunUntilLine("MeshToNurbsAPI", "-b if this flag is set", "-help");
            Assert.Contains("The following arguments are required for ShellingAPI.exe", usage);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
