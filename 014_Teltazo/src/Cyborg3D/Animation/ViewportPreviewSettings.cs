/*
 * Holds the preview resolution mode and custom pixel size, turns them into even encoder
 * dimensions, and stores them as JSON in the user's local application data folder. Resolve runs
 * Validate first. It then either scales the supplied viewport size or asks BlenderRenderSettings
 * for fixed and custom sizes, and finally enforces the 3840-pixel ceiling and evens the result.
 * Load and Save both go through Validate. A stored file with an unlisted mode or an out-of-range
 * size is replaced by defaults on load, and invalid values make Save throw before anything is
 * written.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>Options captured when starting a viewport animation preview.</summary>
internal sealed record ViewportPreviewSettings
{
	/// <summary>Largest width or height supported for preview frames.</summary>
	internal const int MaximumDimension = 3840;

	/// <summary>Selectable viewport-relative or fixed-resolution output sizes.</summary>
	internal static readonly Choice[] Choices =
	[
		new(BlenderResolutionMode.ViewportQuarter, "Viewport ×¼"),
		new(BlenderResolutionMode.ViewportThird, "Viewport ×⅓"),
		new(BlenderResolutionMode.ViewportHalf, "Viewport ×½"),
		new(BlenderResolutionMode.Viewport, "Viewport size"),
		new(BlenderResolutionMode.Hd720, "HD — 1280 × 720"),
		new(BlenderResolutionMode.FullHd1080, "Full HD — 1920 × 1080"),
		new(BlenderResolutionMode.Qhd1440, "QHD — 2560 × 1440"),
		new(BlenderResolutionMode.UltraHd4K, "4K UHD — 3840 × 2160"),
		new(BlenderResolutionMode.Custom, "Custom size")
	];

	/// <summary>Resolution strategy.</summary>
	public BlenderResolutionMode Resolution { get; init; } = BlenderResolutionMode.ViewportHalf;

	/// <summary>Custom preview width in pixels.</summary>
	public int Width { get; init; } = 1280;

	/// <summary>Custom preview height in pixels.</summary>
	public int Height { get; init; } = 720;

	/// <summary>Returns validated, even dimensions suitable for the MP4 encoder.</summary>
	internal (int Width, int Height) Resolve(double viewportWidth, double viewportHeight)
	{
		Validate();
		// Only the four viewport-relative modes get a nonzero factor; every fixed size and Custom
		// fall to 0 and take the else branch.
		double factor = Resolution switch
		{
			BlenderResolutionMode.ViewportQuarter => 0.25,
			BlenderResolutionMode.ViewportThird => 1.0 / 3.0,
			BlenderResolutionMode.ViewportHalf => 0.5,
			BlenderResolutionMode.Viewport => 1.0,
			_ => 0
		};
		double width, height;
		if (factor > 0)
		{
			// Zero, negative, NaN or infinite viewport sizes are rejected here, and the settings
			// window shows this message as its error text.
			if (!double.IsFinite(viewportWidth) || !double.IsFinite(viewportHeight)
				|| viewportWidth <= 0 || viewportHeight <= 0)
			{
				throw new InvalidOperationException("Activate a model viewport before creating a preview.");
			}
			width = viewportWidth * factor;
			height = viewportHeight * factor;
		}
		else
		{
			(width, height) = new BlenderRenderSettings
			{
				ResolutionMode = Resolution,
				Width = Width,
				Height = Height
			}.GetResolvedResolution();
		}

		// The limit is checked before evening, so a Viewport-size preview of a 4000-pixel-wide
		// viewport fails instead of being clamped.
		if (width > MaximumDimension || height > MaximumDimension)
		{
			throw new InvalidOperationException(
				$"Preview dimensions must not exceed {MaximumDimension} pixels. Choose a smaller resolution.");
		}
		// Truncates, then drops odd values by one. A 1366 × 769 viewport at one third gives 455.33
		// × 256.33, so the result is 454 × 256. A tiny result, such as 1.25 from a 5-pixel
		// viewport at a quarter, is raised to the floor of 2.
		return (Math.Max(2, ((int)width / 2) * 2), Math.Max(2, ((int)height / 2) * 2));
	}

	private void Validate()
	{
		// Width and Height are checked in every mode, including viewport-relative ones where they
		// go unused, so an out-of-range stored custom size invalidates the whole record.
		if (!Choices.Any(choice => choice.Mode == Resolution)
			|| Width is < 64 or > MaximumDimension || Height is < 64 or > MaximumDimension)
		{
			throw new InvalidDataException($"Enter dimensions between 64 and {MaximumDimension} pixels.");
		}
	}

	/// <summary>User-local persisted preview preferences.</summary>
	internal static string SettingsPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"lordeDex", "1.0.0.0", "ViewportAnimationPreview.json");

	/// <summary>Loads saved preferences or returns defaults when they are absent/corrupt.</summary>
	internal static ViewportPreviewSettings Load(string? path = null)
	{
		try
		{
			// A file holding the JSON literal null deserializes to null and falls back to
			// defaults.
			ViewportPreviewSettings settings = JsonSerializer.Deserialize<ViewportPreviewSettings>(
				File.ReadAllText(path ?? SettingsPath)) ?? new ViewportPreviewSettings();
			settings.Validate();
			return settings;
		}
		catch (Exception exception) when (exception is IOException or InvalidDataException
			or UnauthorizedAccessException or JsonException)
		{
			// Missing, unreadable, malformed or invalid files all end here with defaults; other
			// exception types propagate to the caller.
			return new ViewportPreviewSettings();
		}
	}

	/// <summary>Saves validated preferences for the next user session.</summary>
	internal void Save(string? path = null)
	{
		// Invalid values throw InvalidDataException to the caller before any directory or file is
		// touched.
		Validate();
		path ??= SettingsPath;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		ViewportPreviewJob.WriteText(path, JsonSerializer.Serialize(
			this, new JsonSerializerOptions { WriteIndented = true }));
	}

	internal sealed record Choice(BlenderResolutionMode Mode, string Label)
	{
		/// <summary>
		/// The ComboBox displays items through ToString, so this supplies the visible label.
		/// </summary>
		public override string ToString() => Label;
	}
}
