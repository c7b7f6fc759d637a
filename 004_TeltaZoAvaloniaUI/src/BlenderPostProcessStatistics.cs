/*
 * Holds an integer histogram and the black and white clipping percentages.
 */
namespace Teltazo.AvaloniaUI;

internal sealed class BlenderPostProcessStatistics
{
    public int[] Histogram { get; set; }
    public double BlackClippingPercent { get; set; }
    public double WhiteClippingPercent { get; set; }
}
