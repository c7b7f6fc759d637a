using Teltazo.Imaging;
using Xunit;

namespace Teltazo.Tests.Rendering;

/// <summary>
/// Radiance environments read by 002's IwHDRIImage, as the environment lighting and the HDRI
/// browser load them.
/// </summary>
public sealed class HdriEnvironmentTests
{
    [Fact]
    public void FlatScanlinesOfAnEightWideFileAreReadAsLinearColours()
    {
        // 8 x 2 pixels of old-style (not run-length) data: R 128, G 64, B 32 with exponent 129,
        // which is 1, 0.5 and 0.25.
        string path = Path.Combine(Path.GetTempPath(), "HdriEnvironmentTests_" + Guid.NewGuid().ToString("N") + ".hdr");
        var bytes = new List<byte>(System.Text.Encoding.ASCII.GetBytes("#?RADIANCE\nFORMAT=32-bit_rle_rgbe\n\n-Y 2 +X 8\n"));
        for (int i = 0; i < 16; i++)
            bytes.AddRange(new byte[] { 128, 64, 32, 129 });
        File.WriteAllBytes(path, bytes.ToArray());
        try
        {
            var image = new IwHDRIImage(path);
            image.ReadFile();

            Assert.Equal((8, 2), (image.WidthOfScanLine, image.NumberOfScanlines));
            Assert.All(image.ImageData, pixel => Assert.Equal((1f, 0.5f, 0.25f), (pixel.x, pixel.y, pixel.z)));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
