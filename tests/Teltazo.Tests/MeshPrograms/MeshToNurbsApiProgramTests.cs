using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// 023's MeshToNurbsAPI program (Program.Main), run as a process the way a caller starts it. Its
/// conversions sit behind the caller's one-day key code, which stays in force: the test starts
/// behind it, with no code the program accepts.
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
}
