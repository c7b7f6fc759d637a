using System;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// The fixed floor onto which the viewport and the renderers project a raised HDRI panorama.
/// Anchor holds the scene placement captured by ResetToScene; the percentages scale and move it,
/// taking the captured model size (the anchor's CaptureHeight) as 100%.
/// </summary>
public sealed class ViewportHdriGroundSettings
{
	public const double DefaultEnvironmentSizePercent = 100.0;
	public const double DefaultCaptureHeightPercent = 25.0;
	public const double DefaultFloorBoundaryDegrees = 10.0;

	public bool Enabled { get; set; }
	public double EnvironmentSizePercent { get; set; } = DefaultEnvironmentSizePercent;
	public double CaptureHeightPercent { get; set; } = DefaultCaptureHeightPercent;
	public double FloorBoundaryDegrees { get; set; } = DefaultFloorBoundaryDegrees;
	public double OffsetXPercent { get; set; }
	public double OffsetYPercent { get; set; }
	public double FloorOffsetPercent { get; set; }

	/// <summary>
	/// The scene placement captured by ResetToScene; null until the first capture.
	/// </summary>
	public HdriGroundProjection? Anchor { get; set; }

	/// <summary>
	/// The projection the viewport and the renderers use, or null without an anchor. With a model
	/// size of 10, OffsetXPercent 50 moves the centre by 5, and EnvironmentSizePercent 200 with
	/// CaptureHeightPercent 25 puts the photographed camera 5 above the floor.
	/// </summary>
	public HdriGroundProjection? Placement
	{
		get
		{
			if (Anchor is not { } anchor)
			{
				return null;
			}

			double modelSize = anchor.CaptureHeight;
			double environmentSize = modelSize * EnvironmentSizePercent / 100.0;
			return new HdriGroundProjection(
				anchor.CenterX + (modelSize * OffsetXPercent / 100.0),
				anchor.CenterY + (modelSize * OffsetYPercent / 100.0),
				anchor.GroundZ + (modelSize * FloorOffsetPercent / 100.0),
				environmentSize * CaptureHeightPercent / 100.0);
		}
	}

	/// <summary>
	/// Captures the visible scene as the new anchor and puts size, height and offsets back to their
	/// defaults. Returns false, changing nothing, when no visible geometry gives a placement.
	/// </summary>
	public bool ResetToScene()
	{
		HdriGroundProjection? captured = HdriGroundProjection.Capture();
		if (captured == null)
		{
			return false;
		}

		Anchor = captured;
		EnvironmentSizePercent = DefaultEnvironmentSizePercent;
		CaptureHeightPercent = DefaultCaptureHeightPercent;
		OffsetXPercent = 0.0;
		OffsetYPercent = 0.0;
		FloorOffsetPercent = 0.0;
		return true;
	}

	/// <summary>
	/// Makes a new object and leaves this one unchanged. Values are clamped to the ranges the
	/// settings window offers; a non-finite value takes its default, and an anchor that is not
	/// finite or has no size is dropped.
	/// </summary>
	public ViewportHdriGroundSettings ValidatedCopy()
	{
		HdriGroundProjection? anchor = Anchor;
		if (anchor != null && !(double.IsFinite(anchor.CenterX) && double.IsFinite(anchor.CenterY)
			&& double.IsFinite(anchor.GroundZ) && double.IsFinite(anchor.CaptureHeight) && anchor.CaptureHeight > 0.0))
		{
			anchor = null;
		}

		return new ViewportHdriGroundSettings
		{
			Enabled = Enabled,
			EnvironmentSizePercent = Validate(EnvironmentSizePercent, 1.0, 10000.0, DefaultEnvironmentSizePercent),
			CaptureHeightPercent = Validate(CaptureHeightPercent, 1.0, 1000.0, DefaultCaptureHeightPercent),
			FloorBoundaryDegrees = Validate(FloorBoundaryDegrees, 1.0, 80.0, DefaultFloorBoundaryDegrees),
			OffsetXPercent = Validate(OffsetXPercent, -10000.0, 10000.0, 0.0),
			OffsetYPercent = Validate(OffsetYPercent, -10000.0, 10000.0, 0.0),
			FloorOffsetPercent = Validate(FloorOffsetPercent, -1000.0, 1000.0, 0.0),
			Anchor = anchor
		};
	}

	private static double Validate(double value, double min, double max, double fallback) =>
		double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
