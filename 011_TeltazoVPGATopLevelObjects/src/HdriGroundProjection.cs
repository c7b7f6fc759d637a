using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

/// <summary>
/// Captures the bounds of the visible scene geometry and keeps its horizontal
/// centre, ground height and capture height, so downward view directions can be
/// projected onto the ground plane for a ground-projected HDRI environment.
/// </summary>
public sealed record HdriGroundProjection(
	double CenterX,
	double CenterY,
	double GroundZ,
	double CaptureHeight)
{
	/// <summary>
	/// Returns null when there is no open context or container, or when no finite, non-degenerate
	/// bounds come from the visible objects.
	/// </summary>
	public static HdriGroundProjection? Capture()
	{
		IwTArray<AbsGeometricObject>? visible = Global.OpenContext?.GraphicObjContainer?
			.GetVisibleGeomObjectsInTree();
		if (visible == null)
		{
			return null;
		}

		List<IwVector3d> points = [];
		foreach (AbsGeometricObject item in visible)
		{
			bool isHidden = false;
			// An object counts as hidden if it or any ancestor is not visible, even if the tree
			// query returned it.
			for (GraphNode? node = item; node != null; node = node.Parent)
			{
				if (!node.IsNodeVisible)
				{
					isHidden = true;
					break;
				}
			}
			if (isHidden || item.GraphicCache == null)
			{
				continue;
			}

			IwExtent3d extent = item.WorldSpaceBoundingBox;
			// The three low bits of corner pick min or max on each axis, so 0..7 visits all eight
			// box corners.
			for (int corner = 0; corner < 8; corner++)
			{
				points.Add(RenderCoordinateSystem.ToZUp(extent.Evaluate(
					corner & 1,
					(corner >> 1) & 1,
					(corner >> 2) & 1)));
			}
		}

		return FromPoints(points);
	}

	public static HdriGroundProjection? FromPoints(IEnumerable<IwVector3d> points)
	{
		double minX = double.PositiveInfinity;
		double minY = double.PositiveInfinity;
		double minZ = double.PositiveInfinity;
		double maxX = double.NegativeInfinity;
		double maxY = double.NegativeInfinity;
		double maxZ = double.NegativeInfinity;

		foreach (IwVector3d point in points)
		{
			if (!double.IsFinite(point.x) || !double.IsFinite(point.y) || !double.IsFinite(point.z))
			{
				continue;
			}

			minX = Math.Min(minX, point.x);
			minY = Math.Min(minY, point.y);
			minZ = Math.Min(minZ, point.z);
			maxX = Math.Max(maxX, point.x);
			maxY = Math.Max(maxY, point.y);
			maxZ = Math.Max(maxZ, point.z);
		}

		if (!double.IsFinite(minX))
		{
			return null;
		}

		// The capture height is the largest extent on any axis, not the vertical extent. Bounds 10
		// x 4 x 2 give 10.
		double height = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
		// Returns null when all points coincide, since a zero height cannot be projected.
		if (!double.IsFinite(height) || height <= 0.0)
		{
			return null;
		}

		double centerX = minX + ((maxX - minX) * 0.5);
		double centerY = minY + ((maxY - minY) * 0.5);

		return new HdriGroundProjection(centerX, centerY, minZ, height);
	}

	/// <summary>
	/// Estimates how many degrees below the horizon the photographed floor begins in an
	/// equirectangular map seen with the given tilt and rotation (degrees). Each degree of
	/// elevation from 1 to 80 below the horizon is averaged over 64 directions round the
	/// horizon; the boundary is the step with the largest change in log luminance. Returns false
	/// when the map is empty or no step changes the luminance by at least a quarter.
	/// </summary>
	public static bool TryEstimateFloorBoundary(int width, int height, Func<int, int, IwVector3f> pixel,
		double tiltDegrees, double rotationDegrees, out double boundaryDegrees)
	{
		boundaryDegrees = 0.0;
		if (width <= 0 || height <= 0 || pixel == null)
		{
			return false;
		}

		const int Azimuths = 64;
		double tilt = tiltDegrees * Math.PI / 180.0;
		double rotation = rotationDegrees * Math.PI / 180.0;
		double[] bands = new double[82];
		for (int band = 0; band < bands.Length; band++)
		{
			double elevation = -band * Math.PI / 180.0;
			double sum = 0.0;
			for (int a = 0; a < Azimuths; a++)
			{
				double azimuth = a * 2.0 * Math.PI / Azimuths;
				double x = Math.Cos(elevation) * Math.Cos(azimuth);
				double y = Math.Cos(elevation) * Math.Sin(azimuth);
				double z = Math.Sin(elevation);
				// The view direction is taken back into the map: first undo the tilt about X,
				// then the rotation about the vertical axis.
				double ty = (y * Math.Cos(tilt)) + (z * Math.Sin(tilt));
				double tz = (-y * Math.Sin(tilt)) + (z * Math.Cos(tilt));
				double mapAzimuth = Math.Atan2(ty, x) - rotation;
				double mapElevation = Math.Asin(Math.Clamp(tz, -1.0, 1.0));
				double u = mapAzimuth / (2.0 * Math.PI);
				u -= Math.Floor(u);
				int column = Math.Min(width - 1, (int)(u * width));
				int row = Math.Clamp((int)((0.5 - (mapElevation / Math.PI)) * height), 0, height - 1);
				IwVector3f color = pixel(column, row);
				double luminance = (0.2126 * color.x) + (0.7152 * color.y) + (0.0722 * color.z);
				sum += double.IsFinite(luminance) ? Math.Max(luminance, 0.0) : 0.0;
			}

			bands[band] = Math.Log((sum / Azimuths) + 1e-6);
		}

		double bestStep = 0.0;
		for (int band = 1; band <= 80; band++)
		{
			// The step between the bands just above and just below this elevation.
			double step = Math.Abs(bands[band + 1] - bands[band - 1]);
			if (step > bestStep)
			{
				bestStep = step;
				boundaryDegrees = band;
			}
		}

		return bestStep >= Math.Log(1.25);
	}

	public IwVector3d ProjectDirection(IwVector3d eye, IwVector3d direction)
	{
		// Only directions that point down reach the ground, and only from an eye above it. Any
		// other direction is returned unchanged.
		if (direction.z >= -1e-12 || eye.z <= GroundZ || CaptureHeight <= 0.0)
		{
			return direction;
		}

		// Both the numerator and direction.z are negative here, so distance is positive, the ray
		// length to the ground plane.
		double distance = (GroundZ - eye.z) / direction.z;
		// The ground hit is made relative to the scene centre and placed at -CaptureHeight. Eye
		// (0,0,5), ground 0, direction (1,0,-1) gives (5 - CenterX, -CenterY, -CaptureHeight).
		IwVector3d projected = new(
			eye.x + (distance * direction.x) - CenterX,
			eye.y + (distance * direction.y) - CenterY,
			-CaptureHeight);
		return double.IsFinite(projected.x) && double.IsFinite(projected.y)
			? projected
			: direction;
	}
}
