using Teltazo.SolidsSharp.Applications;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// The kernel's mesh offset that the 023 programs and the app's mesh offset command run
/// (FileBasedCommands.OffsetMesh: offset poly, point cloud, wire mesh, faces, slider projection),
/// called directly, as the programs do after their key code check.
/// </summary>
public sealed class MeshOffsetKernelTests
{
    [Fact]
    public void OffsettingTheSphereMesh_GivesAClosedMeshAtTheOffsetDistance()
    {
        string folder = Directory.CreateTempSubdirectory("meshoffset-").FullName;
        try
        {
            string obj = Path.Combine(folder, "sphere.obj"), input = Path.Combine(folder, "sphere.IwMesh"), output = Path.Combine(folder, "offset.IwMesh");
            MeshProgramRun.WriteSphereObj(obj);
            IwMesh.ReadFromWavefrontObjFile(obj, 1e-06, true, out IwMesh sphere, new IwTArray<IwMaterialDefinition>(), null);
            sphere.WriteToFile(input, IwFileType.BinaryFileType, true, IwMesh.CurrentVersion);

            // Offset 1 with quads of 5 percent of the sphere's size and no extra smoothing levels.
            FileBasedCommands.OffsetMesh(new IwProgressPrinter(), input, output, 1.0, 10.0, 5.0, 0);

            IwMesh offset = IwMesh.ReadFromFile(output, IwFileType.BinaryFileType);
            Assert.True(offset.NumberOfFaces > 1000);
            Assert.Empty(offset.CreatePolyBrepFromMesh(false).GetLaminaEdges());
            // The points lie 1 off the faceted sphere: between 1 off its nearest face planes (9.49
            // from the centre) and 1 off its vertices (10), within the offset tolerance (0.17).
            foreach (IwVector3d point in offset.VertexPoints)
                Assert.InRange(point.Length(), 9.4 + 1.0 - 0.17, 10.0 + 1.0 + 0.17);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
