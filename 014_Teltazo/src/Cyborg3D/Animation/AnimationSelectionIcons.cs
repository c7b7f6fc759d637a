/*
 * Builds 32×32 vector icons for the animation selection filters from path strings. Create lays
 * down a transparent full-size square and then adds shapes chosen by the filter value, falling
 * back to a cube for any other value. Path adds each stroked shape twice: first with a wide white
 * pen as a halo, then filled with a thin dark outline on top. Diamond turns a centre point and
 * radius into a rhombus path and hands it to Path.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

/// <summary>
/// Each call to Create builds a new image; nothing is cached.
/// </summary>
internal static class AnimationSelectionIcons
{
	internal static IImage Create(AnimationSelectionFilter type)
	{
		var drawing = new DrawingGroup();
		// Keeps the drawing's bounds at the full 32×32 square whatever shapes follow, so every
		// icon has the same extent.
		drawing.Children.Add(new GeometryDrawing
		{
			Brush = Brushes.Transparent,
			Geometry = new RectangleGeometry(new Rect(0, 0, 32, 32))
		});
		// A single outline brush is shared by all shapes in one icon.
		var outline = new SolidColorBrush(Color.Parse("#344554"));

		if (type == AnimationSelectionFilter.Segments)
		{
			Path(drawing, "M 3,4 H 24 V 9 H 3 Z M 7,13 H 29 V 18 H 7 Z M 3,22 H 24 V 27 H 3 Z", "#9B8DE2", true, outline);
		}
		else if (type == AnimationSelectionFilter.Tracks)
		{
			// A null colour leaves these lines unfilled, so they are drawn by the pens alone.
			Path(drawing, "M 3,7 H 29 M 3,16 H 29 M 3,25 H 29", null, true, outline);
			Path(drawing, "M 8,3 H 13 V 11 H 8 Z M 20,12 H 25 V 20 H 20 Z M 11,21 H 16 V 29 H 11 Z", "#74C7EE", true, outline);
		}
		else if (type == AnimationSelectionFilter.Keyframes)
		{
			Diamond(drawing, 16, 16, 12, "#FFCA65", outline);
			// With stroke false these shading triangles get no halo and no outline and are painted
			// flat over the diamond.
			Path(drawing, "M 16,6 L 16,16 L 6,16 Z", "#FFE7AA", false, outline);
			Path(drawing, "M 16,26 L 16,16 L 26,16 Z", "#EFA745", false, outline);
		}
		else if (type == AnimationSelectionFilter.Handle)
		{
			Path(drawing, "M 5,13 H 27 V 19 H 5 Z", "#83CF9D", true, outline);
			Diamond(drawing, 5, 16, 4, "#FFCA65", outline);
			Diamond(drawing, 27, 16, 4, "#FFCA65", outline);
		}
		else if (type == AnimationSelectionFilter.All)
		{
			// A staggered segment/keyframe/handle arrangement represents several
			// selectable object classes without another generic panel symbol.
			Path(drawing, "M 4,5 H 24 V 9 H 4 Z", "#9B8DE2", true, outline);
			Path(drawing, "M 8,14 H 28 V 18 H 8 Z", "#74C7EE", true, outline);
			Path(drawing, "M 4,23 H 24 V 27 H 4 Z", "#83CF9D", true, outline);
			Diamond(drawing, 24, 7, 3, "#FFCA65", outline);
			Diamond(drawing, 8, 16, 3, "#FFCA65", outline);
			Diamond(drawing, 24, 25, 3, "#FFCA65", outline);
		}
		else
		{
			// Cube fallback used for any filter value not matched above.
			Path(drawing, "M 16,3 L 29,9 L 16,16 L 3,9 Z", "#C8E9F7", true, outline);
			Path(drawing, "M 3,9 L 16,16 V 30 L 3,23 Z", "#80BED9", true, outline);
			Path(drawing, "M 16,16 L 29,9 V 23 L 16,30 Z", "#4E91BB", true, outline);
		}
		return new DrawingImage { Drawing = drawing };
	}

	private static void Path(DrawingGroup drawing, string path, string? color = null, bool stroke = true,
		SolidColorBrush? outline = null)
	{
		// The path string is parsed once, and both drawings share the resulting geometry.
		var geometry = Geometry.Parse(path);
		if (stroke)
		{
			// The halo is added first so the outline drawing lies on top of it.
			drawing.Children.Add(new GeometryDrawing
			{
				Geometry = geometry,
				Pen = new Pen(Brushes.White, 3)
			});
		}
		drawing.Children.Add(new GeometryDrawing
		{
			Geometry = geometry,
			Brush = color is null ? null : new SolidColorBrush(Color.Parse(color)),
			Pen = stroke ? new Pen(outline!, 1.25) : null
		});
	}

	private static void Diamond(DrawingGroup drawing, double x, double y, double radius,
		string color = "#FFCA65", SolidColorBrush? outline = null)
	{
		// Invariant formatting keeps '.' as the decimal separator in any culture. Example: x=16,
		// y=16, radius=12 gives points (16,4), (28,16), (16,28), (4,16).
		Path(drawing, FormattableString.Invariant($"M {x},{y - radius} L {x + radius},{y} L {x},{y + radius} L {x - radius},{y} Z"),
			color, outline: outline);
	}
}
