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

    /// <summary>
    /// A material library line naming its displacement texture after a single space: the texture
    /// file beside the library is the one loaded.
    /// </summary>
    [Fact]
    public void MtlDisplacementTextureAfterOneSpaceIsLoaded()
    {
        string folder = Directory.CreateTempSubdirectory("meshreaders-").FullName;
        try
        {
            string mtl = Path.Combine(folder, "stone.mtl");
            File.WriteAllBytes(Path.Combine(folder, "bumps.png"), new byte[] { 1, 2, 3 });
            File.WriteAllText(mtl, "newmtl stone\ndisp bumps.png\n");

            var materials = new IwTArray<IwMaterialDefinition>();
            IwPolyBrep.ReadDataFromWavefrontMTLFile(mtl, new IwTArray<string>(), materials);

            Assert.Equal(3, Assert.Single(materials).DisplacementTexture.MemStreamOfFile.Length);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Two objects read into two solids, the first holding a face on three points of one line that
    /// the reader drops: the second object's face is still the quad the file gives it.
    /// </summary>
    [Fact]
    public void ObjObjectAfterADroppedFaceKeepsItsOwnFace()
    {
        string folder = Directory.CreateTempSubdirectory("meshreaders-").FullName;
        try
        {
            string obj = Path.Combine(folder, "two.obj");
            File.WriteAllText(obj, string.Join("\n",
                "o A", "v 0 0 0", "v 1 0 0", "v 2 0 0", "v 0 1 0", "f 1 2 3", "f 1 2 4",
                "o B", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1", "f 5 6 7 8", ""));

            var polyBreps = new IwTArray<IwPolyBrep>();
            IwPolyBrep.ReadManyFromWavefrontObjFile(obj, 1e-08, polyBreps, new IwTArray<string>(), new IwTArray<IwMaterialDefinition>());

            Assert.Equal(2, polyBreps.Size);
            IwPolyFace quad = Assert.Single(polyBreps[1].GetPolyFaces());
            Assert.Equal(4, quad.GetNumberOfPolyEdges());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
