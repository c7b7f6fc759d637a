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

    [Fact]
    public void ClosestPointAtDistanceOnAQuadFindsThePointStraightBelow()
    {
        string folder = Directory.CreateTempSubdirectory("meshquad-").FullName;
        try
        {
            // One unit square in z = 0, kept as a quad. The point (0.1, 0.5, 1) lies over its
            // upper-left half, so its closest point is (0.1, 0.5, 0), at distance 1.
            string obj = Path.Combine(folder, "quad.obj");
            File.WriteAllText(obj, "v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n");
            IwMesh.ReadFromWavefrontObjFile(obj, 1e-06, false, out IwMesh quad, new IwTArray<IwMaterialDefinition>(), null);
            Assert.Equal(4, quad.FaceVertexCounts[0]);

            quad.ClosestPointAtDistance(new IwVector3d(0.1, 0.5, 1.0), quad.Tolerance, 0.0, 10.0, out bool found, out IwVector3d closest, out _);

            Assert.True(found);
            Assert.Equal(0.0, closest.DistanceBetween(new IwVector3d(0.1, 0.5, 0.0)), 9);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
