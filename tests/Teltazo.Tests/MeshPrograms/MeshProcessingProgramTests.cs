using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// 023's MeshProcessing program (ShellingProgram.Main), run as a process the way a caller starts it.
/// Its runs sit behind the caller's one-day key code, which stays in force: the test starts behind
/// it, with no code the program accepts.
/// </summary>
public sealed class MeshProcessingProgramTests
{
    [Fact]
    public void ARunWithoutAValidKeyCodeWritesNothing_AndABadArgumentGetsTheUsage()
    {
        string folder = Directory.CreateTempSubdirectory("meshprocessing-").FullName;
        try
        {
            string input = Path.Combine(folder, "sphere.obj"), output = Path.Combine(folder, "sphere-smooth.bin");
            MeshProgramRun.WriteSphereObj(input);

            string refused = MeshProgramRun.Run("MeshProcessing", "-mode", "zerodexec", "-in", input, "-out", output,
                "-key", new string('0', 64), "-clear", "1", "-edge", "0.001", "-subd", "1");

            Assert.Contains("Key code missing or invalid", refused);
            Assert.False(File.Exists(output));

            string usage = MeshProgramRun.RunUntilLine("MeshProcessing", "-distonly | -thicken | -log", "-help");
            Assert.Contains("Usage: ShellingAPI.exe -mode <mode> -in <input> -key <code> [options]", usage);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
