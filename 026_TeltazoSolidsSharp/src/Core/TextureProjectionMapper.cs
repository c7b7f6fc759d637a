/*
 * Computes texture coordinates for a surface point under a chosen projection, and builds line
 * gizmos that show each projection's shape. Generate passes mesh UVs through and maps perspective
 * through a projector placement. For the other projections it moves the point and normal into the
 * mapping frame, then picks a planar, cylindrical, spherical, box or triplanar mapper. Gizmo
 * curves are laid out around the mapping-space origin and all go through AddCurve. AddCurve
 * transforms them to output space and appends to three parallel arrays. The cylinder and sphere
 * point builders share MapCylindrical's and MapSpherical's angle conventions.
 */
using System;

namespace Teltazo.SolidsSharp.Core;

public static class TextureProjectionMapper
{
	private static readonly IwColor OutlineColor = new IwColor(alpha: 255, red: 230, green: 230, blue: 230);

	private static readonly IwColor UCurveColor = new IwColor(alpha: 255, red: 230, green: 70, blue: 70);

	private static readonly IwColor VCurveColor = new IwColor(alpha: 255, red: 70, green: 210, blue: 100);

	private static readonly IwColor XProjectionColor = new IwColor(alpha: 255, red: 230, green: 70, blue: 70);

	private static readonly IwColor YProjectionColor = new IwColor(alpha: 255, red: 70, green: 210, blue: 100);

	private static readonly IwColor ZProjectionColor = new IwColor(alpha: 255, red: 80, green: 130, blue: 240);

	private static readonly IwColor CylindricalColor = new IwColor(alpha: 255, red: 70, green: 190, blue: 220);

	private static readonly IwColor SphericalColor = new IwColor(alpha: 255, red: 150, green: 100, blue: 230);

	private static readonly IwColor PerspectiveColor = new IwColor(alpha: 255, red: 230, green: 90, blue: 210);

	private const double Pi = Math.PI;

	private const double TwoPi = Math.PI * 2.0;

	private const double Epsilon = 1E-08;

	/// <summary>
	/// UV and Perspective return before the mapping frame is used, and Perspective throws
	/// ArgumentException without a placement. Planar, cylindrical, spherical and box each give one
	/// UV, and box also names the face. Triplanar gives three UVs with weights. EnvironmentLatLong
	/// and EnvironmentCube are not in the switch and throw ArgumentOutOfRangeException.
	/// </summary>
	public static TextureMappingResult Generate(TextureProjection projection, IwVector3d sourcePosition, IwVector3d sourceNormal, IwVector2d meshUv, in MappingFrame mappingFrame, IwAxis2Placement? sourceToProjector = null, double triplanarSharpness = 4.0, bool flipProjectorV = true)
	{
		if (projection == TextureProjection.UV)
		{
			return TextureMappingResult.Single(meshUv);
		}
		if (projection == TextureProjection.Perspective)
		{
			if (!sourceToProjector.HasValue)
			{
				throw new ArgumentException("Perspective mapping requires a " + "source-to-projector placement.", "sourceToProjector");
			}
			return MapPerspective(sourcePosition, sourceToProjector.Value, flipProjectorV);
		}
		IwVector3d point = mappingFrame.TransformPosition(sourcePosition);
		IwVector3d normal = mappingFrame.TransformNormal(sourceNormal);
		return projection switch
		{
			TextureProjection.Planar => TextureMappingResult.Single(MapPlanar(point)), 
			TextureProjection.Cylindrical => TextureMappingResult.Single(MapCylindrical(point)), 
			TextureProjection.Spherical => TextureMappingResult.Single(MapSpherical(point)), 
			TextureProjection.Box => MapBox(point, normal), 
			TextureProjection.Triplanar => MapTriplanar(point, normal, triplanarSharpness), 
			_ => throw new ArgumentOutOfRangeException("projection", projection, "Unknown texture projection."), 
		};
	}

	/// <summary>
	/// The output arrays are cleared, not appended to. The cylinder's axis is Y, so its radius is
	/// the smaller of the X and Z half sizes, and the sphere must fit all three. Example: size (4,
	/// 2, 6) gives halves 2, 1 and 3, a cylinder of radius 2 spanning y from -1 to 1, and a sphere
	/// of radius 1.
	/// </summary>
	public static void CreateProjectionGizmo(TextureProjection projection, TextureProjectionGizmoOptions options, IwTArray<IwVector3d> curvePoints, IwTArray<int> curvePointCounts, IwTArray<IwColor> curveColors)
	{
		if (options == null)
		{
			throw new ArgumentNullException("options");
		}
		if (curvePoints == null)
		{
			throw new ArgumentNullException("curvePoints");
		}
		if (curvePointCounts == null)
		{
			throw new ArgumentNullException("curvePointCounts");
		}
		if (curveColors == null)
		{
			throw new ArgumentNullException("curveColors");
		}
		// Validation runs before ReSet, so bad options throw while the caller's arrays still hold
		// their previous contents.
		ValidateGizmoOptions(options);
		curvePoints.ReSet();
		curvePointCounts.ReSet();
		curveColors.ReSet();
		IwVector3d size = options.Size;
		double halfX = size.x * 0.5;
		double halfY = size.y * 0.5;
		double halfZ = size.z * 0.5;
		double cylinderRadius = Math.Min(halfX, halfZ);
		double sphereRadius = Math.Min(halfX, Math.Min(halfY, halfZ));
		IwAxis2Placement mappingToOutputTransform = options.MappingToOutputTransform;
		switch (projection)
		{
		case TextureProjection.UV:
		case TextureProjection.Planar:
			AddGridPlane(IwVector3d.Zero, new IwVector3d(halfX, 0.0, 0.0), new IwVector3d(0.0, halfY, 0.0), options.GridSubdivisions, OutlineColor, UCurveColor, VCurveColor, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			break;
		case TextureProjection.Cylindrical:
			AddCylinder(cylinderRadius, halfY, options.RadialSegments, options.GridSubdivisions, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			break;
		case TextureProjection.Spherical:
		case TextureProjection.EnvironmentLatLong:
			AddSphere(sphereRadius, options.RadialSegments, options.GridSubdivisions, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			break;
		case TextureProjection.Box:
		case TextureProjection.EnvironmentCube:
			AddBox(halfX, halfY, halfZ, OutlineColor, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			break;
		case TextureProjection.Triplanar:
			// Each triplanar plane is perpendicular to the axis it projects along (YZ for X, XZ
			// for Y, XY for Z) and is drawn in that axis's color.
			AddGridPlane(IwVector3d.Zero, new IwVector3d(0.0, halfY, 0.0), new IwVector3d(0.0, 0.0, halfZ), options.GridSubdivisions, XProjectionColor, XProjectionColor, XProjectionColor, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			AddGridPlane(IwVector3d.Zero, new IwVector3d(halfX, 0.0, 0.0), new IwVector3d(0.0, 0.0, halfZ), options.GridSubdivisions, YProjectionColor, YProjectionColor, YProjectionColor, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			AddGridPlane(IwVector3d.Zero, new IwVector3d(halfX, 0.0, 0.0), new IwVector3d(0.0, halfY, 0.0), options.GridSubdivisions, ZProjectionColor, ZProjectionColor, ZProjectionColor, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			break;
		case TextureProjection.Perspective:
			AddBox(halfX, halfY, halfZ, PerspectiveColor, mappingToOutputTransform, curvePoints, curvePointCounts, curveColors);
			break;
		default:
			throw new ArgumentOutOfRangeException("projection", projection, "Unknown texture projection.");
		}
	}

	/// <summary>
	/// Requires every size component above zero, at least three radial segments and at least one
	/// grid subdivision. Each failure throws ArgumentOutOfRangeException naming options.
	/// </summary>
	private static void ValidateGizmoOptions(TextureProjectionGizmoOptions options)
	{
		IwVector3d size = options.Size;
		if (size.x <= 0.0 || size.y <= 0.0 || size.z <= 0.0)
		{
			throw new ArgumentOutOfRangeException("options", "The gizmo size must be positive along every axis.");
		}
		if (options.RadialSegments < 3)
		{
			throw new ArgumentOutOfRangeException("options", "The gizmo must contain at least three radial segments.");
		}
		if (options.GridSubdivisions < 1)
		{
			throw new ArgumentOutOfRangeException("options", "The gizmo must contain at least one grid subdivision.");
		}
	}

	/// <summary>
	/// Draws the rectangle center ± halfU ± halfV as one closed five-point loop with the first
	/// corner repeated. It then adds subdivisions − 1 interior lines in each direction. Example:
	/// subdivisions 4 gives ratios 0.25, 0.5 and 0.75, so 1 + 2·3 = 7 curves; subdivisions 1 gives
	/// only the outline.
	/// </summary>
	private static void AddGridPlane(IwVector3d center, IwVector3d halfUDirection, IwVector3d halfVDirection, int subdivisions, IwColor outlineColor, IwColor uCurveColor, IwColor vCurveColor, IwAxis2Placement mappingToOutput, IwTArray<IwVector3d> curvePoints, IwTArray<int> curvePointCounts, IwTArray<IwColor> curveColors)
	{
		IwVector3d lowerLeft = center - halfUDirection - halfVDirection;
		IwVector3d lowerRight = center + halfUDirection - halfVDirection;
		IwVector3d upperRight = center + halfUDirection + halfVDirection;
		IwVector3d upperLeft = center - halfUDirection + halfVDirection;
		AddCurve(mappingToOutput, outlineColor, curvePoints, curvePointCounts, curveColors, lowerLeft, lowerRight, upperRight, upperLeft, lowerLeft);
		for (int i = 1; i < subdivisions; i++)
		{
			double ratio = i / (double)subdivisions;
			// This line holds a fixed fraction along U and runs bottom to top; the next holds a
			// fixed fraction along V and runs left to right.
			AddCurve(mappingToOutput, uCurveColor, curvePoints, curvePointCounts, curveColors, Interpolate(lowerLeft, lowerRight, ratio), Interpolate(upperLeft, upperRight, ratio));
			AddCurve(mappingToOutput, vCurveColor, curvePoints, curvePointCounts, curveColors, Interpolate(lowerLeft, upperLeft, ratio), Interpolate(lowerRight, upperRight, ratio));
		}
	}

	/// <summary>
	/// Draws two closed circles at y = ±halfHeight, then longitudinalCurves vertical lines at u =
	/// i/n for i from 0 to n − 1. u = 1 is left out because it lands on u = 0. Example: n = 4 puts
	/// lines at angles −180°, −90°, 0° and 90°.
	/// </summary>
	private static void AddCylinder(double radius, double halfHeight, int radialSegments, int longitudinalCurves, IwAxis2Placement mappingToOutput, IwTArray<IwVector3d> curvePoints, IwTArray<int> curvePointCounts, IwTArray<IwColor> curveColors)
	{
		IwVector3d[] bottomCircle = CreateCircle(radius, 0.0 - halfHeight, radialSegments);
		AddCurve(mappingToOutput, CylindricalColor, curvePoints, curvePointCounts, curveColors, bottomCircle);
		IwVector3d[] topCircle = CreateCircle(radius, halfHeight, radialSegments);
		AddCurve(mappingToOutput, CylindricalColor, curvePoints, curvePointCounts, curveColors, topCircle);
		for (int i = 0; i < longitudinalCurves; i++)
		{
			double u = i / (double)longitudinalCurves;
			IwVector3d bottomPoint = CreateCylinderPoint(radius, 0.0 - halfHeight, u);
			IwVector3d topPoint = CreateCylinderPoint(radius, halfHeight, u);
			AddCurve(mappingToOutput, UCurveColor, curvePoints, curvePointCounts, curveColors, bottomPoint, topPoint);
		}
	}

	/// <summary>
	/// Rings sit at v = i/(n + 1) for i = 1..n, which keeps them off the poles, where a ring would
	/// shrink to a point; n = 3 gives latitudes −45°, 0° and 45°. Each meridian passes its fixed
	/// value as u and sweeps v from 0 to 1, tracing a half circle from pole to pole. Meridians sit
	/// at longitudes of k/n of a turn, so n = 4 gives −180°, −90°, 0° and 90°.
	/// </summary>
	private static void AddSphere(double radius, int radialSegments, int gridSubdivisions, IwAxis2Placement mappingToOutput, IwTArray<IwVector3d> curvePoints, IwTArray<int> curvePointCounts, IwTArray<IwColor> curveColors)
	{
		for (int i = 1; i <= gridSubdivisions; i++)
		{
			double v = i / (double)((gridSubdivisions + 1) * 1);
			IwVector3d[] ringPoints = new IwVector3d[radialSegments + 1];
			for (int j = 0; j <= radialSegments; j++)
			{
				double u = j / (double)radialSegments;
				ringPoints[j] = CreateSpherePoint(radius, u, v);
			}
			AddCurve(mappingToOutput, SphericalColor, curvePoints, curvePointCounts, curveColors, ringPoints);
		}
		for (int k = 0; k < gridSubdivisions; k++)
		{
			double v2 = k / (double)gridSubdivisions;
			IwVector3d[] meridianPoints = new IwVector3d[radialSegments + 1];
			for (int l = 0; l <= radialSegments; l++)
			{
				double u2 = l / (double)radialSegments;
				meridianPoints[l] = CreateSpherePoint(radius, v2, u2);
			}
			AddCurve(mappingToOutput, SphericalColor, curvePoints, curvePointCounts, curveColors, meridianPoints);
		}
	}

	/// <summary>
	/// a to a4 are the corners of the z = −halfZ face, and a5 to a8 are those of the z = +halfZ
	/// face in the same order. The two loops plus four joining segments therefore draw all 12 edges
	/// in 6 curves.
	/// </summary>
	private static void AddBox(double halfX, double halfY, double halfZ, IwColor color, IwAxis2Placement mappingToOutput, IwTArray<IwVector3d> curvePoints, IwTArray<int> curvePointCounts, IwTArray<IwColor> curveColors)
	{
		IwVector3d a = new IwVector3d(0.0 - halfX, 0.0 - halfY, 0.0 - halfZ);
		IwVector3d a2 = new IwVector3d(halfX, 0.0 - halfY, 0.0 - halfZ);
		IwVector3d a3 = new IwVector3d(halfX, halfY, 0.0 - halfZ);
		IwVector3d a4 = new IwVector3d(0.0 - halfX, halfY, 0.0 - halfZ);
		IwVector3d a5 = new IwVector3d(0.0 - halfX, 0.0 - halfY, halfZ);
		IwVector3d a6 = new IwVector3d(halfX, 0.0 - halfY, halfZ);
		IwVector3d a7 = new IwVector3d(halfX, halfY, halfZ);
		IwVector3d a8 = new IwVector3d(0.0 - halfX, halfY, halfZ);
		AddCurve(mappingToOutput, color, curvePoints, curvePointCounts, curveColors, a, a2, a3, a4, a);
		AddCurve(mappingToOutput, color, curvePoints, curvePointCounts, curveColors, a5, a6, a7, a8, a5);
		AddCurve(mappingToOutput, color, curvePoints, curvePointCounts, curveColors, a, a5);
		AddCurve(mappingToOutput, color, curvePoints, curvePointCounts, curveColors, a2, a6);
		AddCurve(mappingToOutput, color, curvePoints, curvePointCounts, curveColors, a3, a7);
		AddCurve(mappingToOutput, color, curvePoints, curvePointCounts, curveColors, a4, a8);
	}

	private static IwVector3d[] CreateCircle(double radius, double y, int radialSegments)
	{
		IwVector3d[] circlePoints = new IwVector3d[radialSegments + 1];
		for (int i = 0; i <= radialSegments; i++)
		{
			circlePoints[i] = CreateCylinderPoint(radius, y, i / (double)radialSegments);
		}
		return circlePoints;
	}

	/// <summary>
	/// Maps u in [0, 1] to an angle from −π to π, measured from +Z toward +X, the inverse of
	/// MapCylindrical's U. Example: u = 0.5 gives (0, y, r), and u = 0.75 gives (r, y, 0).
	/// </summary>
	private static IwVector3d CreateCylinderPoint(double radius, double y, double u)
	{
		double angleRadians = Math.PI * 2.0 * (u - 0.5);
		return new IwVector3d(radius * Math.Sin(angleRadians), y, radius * Math.Cos(angleRadians));
	}

	/// <summary>
	/// v maps to latitude, from −90° at v = 0 to +90° (the +Y pole) at v = 1, and u maps to
	/// longitude as on the cylinder, matching MapSpherical; v = 0.5 lies on the equator.
	/// </summary>
	private static IwVector3d CreateSpherePoint(double radius, double u, double v)
	{
		double longitude = Math.PI * 2.0 * (u - 0.5);
		double latitude = Math.PI * (v - 0.5);
		double cosLatitude = Math.Cos(latitude);
		return new IwVector3d(radius * cosLatitude * Math.Sin(longitude), radius * Math.Sin(latitude), radius * cosLatitude * Math.Cos(longitude));
	}

	private static IwVector3d Interpolate(IwVector3d start, IwVector3d end, double ratio)
	{
		return start + (end - start) * ratio;
	}

	/// <summary>
	/// The count and color are appended once per curve, so entry i of each describes the i-th run
	/// of points. Each point is moved from mapping space to output space here, so the builders work
	/// only in canonical coordinates.
	/// </summary>
	private static void AddCurve(IwAxis2Placement mappingToOutput, IwColor color, IwTArray<IwVector3d> curvePoints, IwTArray<int> curvePointCounts, IwTArray<IwColor> curveColors, params IwVector3d[] canonicalPoints)
	{
		curvePointCounts.Add(canonicalPoints.Length);
		curveColors.Add(color);
		IwVector3d[] array = canonicalPoints;
		foreach (IwVector3d p in array)
		{
			curvePoints.Add(mappingToOutput.TransformPoint(p));
		}
	}

	/// <summary>
	/// Drops z and uses the mapping-frame x and y unscaled, so UV changes by 1 per unit of length
	/// in that frame.
	/// </summary>
	private static IwVector2d MapPlanar(IwVector3d p)
	{
		return new IwVector2d(p.x, p.y);
	}

	/// <summary>
	/// U is the angle around the Y axis as a fraction of a turn, with +Z at 0.5 and the seam at −Z,
	/// where U jumps between 0 and 1. Example: (1, y, 0) gives 0.75. V is the raw height, and
	/// distance from the axis has no effect.
	/// </summary>
	private static IwVector2d MapCylindrical(IwVector3d p)
	{
		double x = Math.Atan2(p.x, p.z) / (Math.PI * 2.0) + 0.5;
		double y = p.y;
		return new IwVector2d(x, y);
	}

	/// <summary>
	/// Points within 1e-4 of the origin have no direction and get the center (0.5, 0.5). U follows
	/// the cylindrical rule, and V is latitude scaled to [0, 1], so (0, 1, 0) gives 1. The clamp
	/// stops rounding just past ±1 from making Asin return NaN.
	/// </summary>
	private static IwVector2d MapSpherical(IwVector3d p)
	{
		double lengthSquared = p.LengthSquared();
		if (lengthSquared < 1E-08)
		{
			return new IwVector2d(0.5, 0.5);
		}
		IwVector3d unitDirection = p / Math.Sqrt(lengthSquared);
		double x = Math.Atan2(unitDirection.x, unitDirection.z) / (Math.PI * 2.0) + 0.5;
		double y = Math.Asin(Math.Clamp(unitDirection.y, -1.0, 1.0)) / Math.PI + 0.5;
		return new IwVector2d(x, y);
	}

	/// <summary>
	/// The face is the axis with the largest absolute normal component, with ties going to X and
	/// then Y; example: (0.6, −0.6, 0.5) picks +X. The sign picks the positive or negative face.
	/// U's direction flips with the sign, so the image reads unmirrored when each face is seen from
	/// outside.
	/// </summary>
	private static TextureMappingResult MapBox(IwVector3d p, IwVector3d n)
	{
		IwVector3d absNormal = new IwVector3d(Math.Abs(n.x), Math.Abs(n.y), Math.Abs(n.z));
		if (absNormal.x >= absNormal.y && absNormal.x >= absNormal.z)
		{
			if (n.x >= 0.0)
			{
				return TextureMappingResult.Single(new IwVector2d(0.0 - p.z, p.y), BoxFace.PositiveX);
			}
			return TextureMappingResult.Single(new IwVector2d(p.z, p.y), BoxFace.NegativeX);
		}
		if (absNormal.y >= absNormal.x && absNormal.y >= absNormal.z)
		{
			if (n.y >= 0.0)
			{
				return TextureMappingResult.Single(new IwVector2d(p.x, 0.0 - p.z), BoxFace.PositiveY);
			}
			return TextureMappingResult.Single(new IwVector2d(p.x, p.z), BoxFace.NegativeY);
		}
		if (n.z >= 0.0)
		{
			return TextureMappingResult.Single(new IwVector2d(p.x, p.y), BoxFace.PositiveZ);
		}
		return TextureMappingResult.Single(new IwVector2d(0.0 - p.x, p.y), BoxFace.NegativeZ);
	}

	/// <summary>
	/// Uses the same per-axis UVs as MapBox but blends all three, weighted by |n|^sharpness
	/// normalized to sum to 1; higher sharpness narrows the blend. Example: n = (0.8, 0.6, 0) with
	/// sharpness 4 gives 0.4096 and 0.1296, so the weights are about 0.76 and 0.24. Sharpness is
	/// held at 0.001 or more, and a near-zero normal falls back to pure Z.
	/// </summary>
	private static TextureMappingResult MapTriplanar(IwVector3d p, IwVector3d n, double sharpness)
	{
		sharpness = Math.Max(sharpness, 0.001);
		IwVector2d uvX = ((n.x >= 0.0) ? new IwVector2d(0.0 - p.z, p.y) : new IwVector2d(p.z, p.y));
		IwVector2d uvY = ((n.y >= 0.0) ? new IwVector2d(p.x, 0.0 - p.z) : new IwVector2d(p.x, p.z));
		IwVector2d uvZ = ((n.z >= 0.0) ? new IwVector2d(p.x, p.y) : new IwVector2d(0.0 - p.x, p.y));
		IwVector3d absNormal = new IwVector3d(Math.Abs(n.x), Math.Abs(n.y), Math.Abs(n.z));
		IwVector3d axisWeights = new IwVector3d(Math.Pow(absNormal.x, sharpness), Math.Pow(absNormal.y, sharpness), Math.Pow(absNormal.z, sharpness));
		double weightSum = axisWeights.x + axisWeights.y + axisWeights.z;
		if (weightSum < 1E-08)
		{
			axisWeights = new IwVector3d(0.0, 0.0, 1.0);
		}
		else
		{
			axisWeights /= weightSum;
		}
		return TextureMappingResult.Triplanar(uvX, uvY, uvZ, axisWeights);
	}

	/// <summary>
	/// The point's x and y in projector space are used as UV directly, with no division by depth.
	/// flipV turns y into 1 − y, so 0.2 becomes 0.8.
	/// </summary>
	private static TextureMappingResult MapPerspective(IwVector3d sourcePosition, IwAxis2Placement sourceToProjector, bool flipV)
	{
		IwVector3d projectorPoint = sourceToProjector.TransformPoint(sourcePosition);
		IwVector2d uv = new IwVector2d(projectorPoint.x, projectorPoint.y);
		if (flipV)
		{
			uv.y = 1.0 - uv.y;
		}
		return TextureMappingResult.Single(uv);
	}
}
