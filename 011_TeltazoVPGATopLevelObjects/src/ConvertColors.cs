using Teltazo.SolidsSharp.Core;
using Avalonia.Media;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Converts Avalonia (Color struct) colors into PowerSurfacing colors.
/// </summary>
public static class ConvertColors
{
	/// <summary>
	/// IwColor takes its channels in alpha, red, green, blue order.
	/// </summary>
	public static IwColor IwColorFromWMColor(Color wmColor)
		{
		return new IwColor(wmColor.A, wmColor.R, wmColor.G, wmColor.B);
		}
}
