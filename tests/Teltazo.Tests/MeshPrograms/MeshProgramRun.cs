/*
 * Run and RunUntilLine both get their start info from Start, which launches the named program's
 * dll from the test output folder under the host in DOTNET_HOST_PATH, or under plain "dotnet" when
 * that is unset, with both output streams redirected. Run reads standard output to its end and
 * then waits for exit. RunUntilLine reads line by line on a task and kills the process tree once
 * the given line appears. Sphere builds one point and triangle list, and both writers format it
 * with the same number format, so the OBJ and STL files describe the same surface.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Xunit;

namespace Teltazo.Tests.MeshPrograms;

/// <summary>
/// Runs one of 023's built programs (copied beside the tests through their project references) as
/// its own process, and writes the small mesh files the runs read: a UV sphere of radius 10 with
/// 86 points and 168 triangles, as Wavefront OBJ or ASCII STL.
/// </summary>
internal static class MeshProgramRun
{
    /// <summary>
    /// The 12 segments give 12 triangles at each pole cap plus 24 in each of the 6 bands between
    /// the 7 rings: 24 + 6 × 24 = 168.
    /// </summary>
    public const int SphereTriangles = 168;

    public static string Run(string program, params string[] arguments)
    {
        using var process = Process.Start(Start(program, arguments))!;
        // Standard error is drained in the background so that output written to it cannot fill its
        // pipe and stall the program while standard output is read.
        _ = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), program + " did not finish");
        return output;
    }

    /// <summary>
    /// The programs print their usage and then wait 20 seconds for a console window to be read:
    /// the output is read up to the usage text's last line and the process is ended there.
    /// </summary>
    public static string RunUntilLine(string program, string lastLine, params string[] arguments)
    {
        using var process = Process.Start(Start(program, arguments))!;
        _ = process.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        try
        {
            // The reading runs on its own task so that the wait below can time out, even if
            // ReadLine blocks while the program sits in its wait.
            var reading = Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.AppendLine(line);
                    if (line.Contains(lastLine)) break;
                }
            });
            Assert.True(reading.Wait(60_000), program + " printed no usage");
        }
        finally
        {
            // This is done in finally, so a failed assertion also leaves no process running; the
            // kill also closes the pipe, which ends the reading task.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        return output.ToString();
    }

    static ProcessStartInfo Start(string program, string[] arguments)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // ArgumentList passes each entry as one argument, so temp paths containing spaces stay
        // whole.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }

    static (List<double[]> Points, List<int[]> Triangles) Sphere()
    {
        const int rings = 8, segments = 12;
        const double radius = 10.0;
        // Index 0 is the north pole, rings 1 to 7 follow at theta = π·i/8, and the south pole
        // comes last, giving 1 + 7 × 12 + 1 = 86 points.
        var points = new List<double[]> { new[] { 0, 0, radius } };
        for (int i = 1; i < rings; i++)
            for (int j = 0; j < segments; j++)
            {
                double theta = Math.PI * i / rings, phi = 2 * Math.PI * j / segments;
                points.Add(new[] { radius * Math.Sin(theta) * Math.Cos(phi), radius * Math.Sin(theta) * Math.Sin(phi), radius * Math.Cos(theta) });
            }
        points.Add(new[] { 0, 0, -radius });
        // The modulo closes each ring, so At(1, 12) wraps to At(1, 0) = 1.
        int At(int ring, int segment) => 1 + (ring - 1) * segments + segment % segments;
        var triangles = new List<int[]>();
        for (int j = 0; j < segments; j++) triangles.Add(new[] { 0, At(1, j), At(1, j + 1) });
        for (int i = 1; i < rings - 1; i++)
            for (int j = 0; j < segments; j++)
            {
                // Each band quad is split into two triangles along the same diagonal.
                triangles.Add(new[] { At(i, j), At(i + 1, j), At(i + 1, j + 1) });
                triangles.Add(new[] { At(i, j), At(i + 1, j + 1), At(i, j + 1) });
            }
        // The south cap takes the ring points in reverse order compared with the north cap.
        for (int j = 0; j < segments; j++) triangles.Add(new[] { points.Count - 1, At(rings - 1, j + 1), At(rings - 1, j) });
        return (points, triangles);
    }

    /// <summary>
    /// "R" with the invariant culture writes round-trip digits with a dot separator, whatever the
    /// machine culture is.
    /// </summary>
    static string Xyz(double[] p) => string.Join(" ", p.Select(c => c.ToString("R", CultureInfo.InvariantCulture)));

    public static void WriteSphereObj(string path)
    {
        var (points, triangles) = Sphere();
        var text = new StringBuilder("o sphere\n");
        foreach (var p in points) text.Append("v ").Append(Xyz(p)).Append('\n');
        // OBJ vertex indices start at 1.
        foreach (var t in triangles) text.Append($"f {t[0] + 1} {t[1] + 1} {t[2] + 1}\n");
        File.WriteAllText(path, text.ToString());
    }

    public static void WriteSphereStl(string path)
    {
        var (points, triangles) = Sphere();
        var text = new StringBuilder("solid sphere\n");
        foreach (var t in triangles)
        {
            text.Append(" facet normal 0 0 0\n  outer loop\n");
            foreach (int i in t) text.Append("   vertex ").Append(Xyz(points[i])).Append('\n');
            text.Append("  endloop\n endfacet\n");
        }
        File.WriteAllText(path, text.Append("endsolid sphere\n").ToString());
    }
}
