using System.Reflection;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// 023's MeshToNurbsAPI program (Program.Main), run as a process the way a caller starts it. Its
/// conversions sit behind the caller's one-day key code, which stays in force: the test starts
/// behind it, with no code the program accepts; the work behind it is called as Main calls it
/// once the check has passed.
/// </summary>
public sealed class MeshToNurbsApiProgramTests
{
    [Fact]
    public void AConversionWithoutAValidKeyCodeFails_AndABadArgumentGetsTheUsage()
    {
        string folder = Directory.CreateTempSubdirectory("meshtonurbs-").FullName;
        try
        {
            string input = Path.Combine(folder, "sphere.stl"), output = Path.Combine(folder, "sphere-decimated.IwMesh");
            MeshProgramRun.WriteSphereStl(input);

            string refused = MeshProgramRun.Run("MeshToNurbsAPI", "-t", "DecimateMesh", "-i", input, "-m", output,
                "-w", Path.Combine(folder, "wrap.IwPoly"), "-q", "50");

            Assert.Contains("INVALID KEY CODE - ABORTING", refused);
            Assert.False(File.Exists(output));

            string usage = MeshProgramRun.RunUntilLine("MeshToNurbsAPI", "-b if this flag is set", "-help");
            Assert.Contains("The following arguments are required for ShellingAPI.exe", usage);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void OffsettingACubeMesh_GivesAClosedShellAtTheOffsetDistance()
    {
        string folder = Directory.CreateTempSubdirectory("meshtonurbs-").FullName;
        try
        {
            string obj = Path.Combine(folder, "cube.obj"), input = Path.Combine(folder, "cube.IwMesh"), output = Path.Combine(folder, "cube-offset.IwMesh");
            File.WriteAllText(obj, "v 0 0 0\nv 20 0 0\nv 20 20 0\nv 0 20 0\nv 0 0 20\nv 20 0 20\nv 20 20 20\nv 0 20 20\n" +
                "f 1 3 2\nf 1 4 3\nf 5 6 7\nf 5 7 8\nf 1 2 6\nf 1 6 5\nf 2 3 7\nf 2 7 6\nf 3 4 8\nf 3 8 7\nf 4 1 5\nf 4 5 8\n");
            IwMesh.ReadFromWavefrontObjFile(obj, 1e-06, true, out IwMesh cube, new IwTArray<IwMaterialDefinition>(), null);
            cube.WriteToFile(input, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);

            // -t OffsetMesh -i cube.IwMesh -m cube-offset.IwMesh -d 2 -c 1 -q 10, as Main runs it.
            Assembly.Load("MeshToNurbsAPI").GetType("MeshToNurbsAPI.Program")!
                .GetMethod("OffsetMesh", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { input, output, 2.0, 1.0, 10.0, -1 });

            // Closed, and every point 2 off the cube (the edges and corners rounded).
            IwMesh offset = IwMesh.ReadFromFile(output, IwFileType.BinaryFileType);
            Assert.Empty(offset.CreatePolyBrepFromMesh(false).GetLaminaEdges());
            foreach (IwVector3d point in offset.VertexPoints)
            {
                var off = new IwVector3d(point.x - Math.Clamp(point.x, 0, 20), point.y - Math.Clamp(point.y, 0, 20), point.z - Math.Clamp(point.z, 0, 20));
                Assert.InRange(off.Length(), 1.95, 2.05);
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
