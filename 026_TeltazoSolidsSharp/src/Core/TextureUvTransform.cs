/*
 * Transforms UVs: subtract the pivot, scale per axis, rotate by the angle (positive turns +U
 * toward +V), add the pivot back, then add the offset.
 */
using System;

namespace Teltazo.SolidsSharp.Core;

public static class TextureUvTransform
{
	/// <summary>
	/// Example: uv (1, 0.5) with pivot (0.5, 0.5), scale (2, 2) and 90° becomes (1, 0) after
	/// scaling, (0, 1) after rotating, and (0.5, 1.5) at the end.
	/// </summary>
	public static IwVector2d Apply(IwVector2d uv, IwVector2d scale, double rotationDegrees, IwVector2d offset, IwVector2d pivot)
	{
		IwVector2d scaled = uv - pivot;
		scaled = new IwVector2d(scaled.x * scale.x, scaled.y * scale.y);
		double radians = rotationDegrees * (Math.PI / 180.0);
		double cos = Math.Cos(radians);
		double sin = Math.Sin(radians);
		return new IwVector2d(cos * scaled.x - sin * scaled.y, sin * scaled.x + cos * scaled.y) + pivot + offset;
	}

	/// <summary>
	/// Invalid results come back unchanged. A single UV keeps its box face, and for triplanar all
	/// three UVs are transformed while the weights are kept.
	/// </summary>
	public static TextureMappingResult Apply(in TextureMappingResult mapping, IwVector2d scale, double rotationDegrees, IwVector2d offset, IwVector2d pivot)
	{
		if (!mapping.IsValid)
		{
			return mapping;
		}
		if (mapping.Kind == MappingResultKind.SingleUv)
		{
			return TextureMappingResult.Single(Apply(mapping.Uv, scale, rotationDegrees, offset, pivot), mapping.BoxFace);
		}
		return TextureMappingResult.Triplanar(Apply(mapping.UvX, scale, rotationDegrees, offset, pivot), Apply(mapping.UvY, scale, rotationDegrees, offset, pivot), Apply(mapping.UvZ, scale, rotationDegrees, offset, pivot), mapping.TriplanarWeights);
	}
}
