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
			.GetVisibleGeomObjectsInTree(includeHiddenChildren: false);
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
