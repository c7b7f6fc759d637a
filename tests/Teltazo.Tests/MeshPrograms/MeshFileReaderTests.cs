using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// The kernel's OBJ and ASCII STL readers that the 023 programs open their input with.
/// </summary>
public sealed class MeshFileReaderTests
{
    [Fact]
    public void ObjAndAsciiStlFilesAreReadWithEveryTriangle()
    {
        string folder = Directory.CreateTempSubdirectory("meshreaders-").FullName;
        try
        {
            string obj = Path.Combine(folder, "sphere.obj"), stl = Path.Combine(folder, "sphere.stl");
            MeshProgramRun.WriteSphereObj(obj);
            MeshProgramRun.WriteSphereStl(stl);

            IwMesh.ReadFromWavefrontObjFile(obj, 1e-06, true, out IwMesh mesh, new IwTArray<IwMaterialDefinition>(), null);
            Assert.Equal(MeshProgramRun.SphereTriangles, mesh.NumberOfFaces);

            IwPolyBrep.ReadFromSTLFile(stl, out IwPolyBrep polyBrep, false, 1, new IwProgressPrinter());
            Assert.Equal(MeshProgramRun.SphereTriangles, polyBrep.GetPolyFaces().Size);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
