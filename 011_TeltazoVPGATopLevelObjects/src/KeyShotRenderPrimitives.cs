/*
 * Turns a visible graphics cache into a shaded mesh for rendering: curve caches become line tubes
 * when RenderGeometryVisibility allows it, and other caches become vertex spheres, with sizes
 * taken from the render settings. SourceKey builds a string key from a source's cache type and
 * sync id.
 */
using System.Globalization;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

internal static class KeyShotRenderPrimitives
{
	internal static ShadedGraphicsCacheMesh? Create(
		AbsGraphicsCacheMesh source,
		GraphicsCacheDisplayType displayType,
		bool hideEdges,
		bool hideVertices,
		BlenderRenderSettings settings)
	{
		// Passes a null RenderPrimitiveContext.
		return CreateWithOptions(source, displayType, hideEdges, hideVertices, settings, null);
	}

	internal static ShadedGraphicsCacheMesh? CreateWithOptions(
		AbsGraphicsCacheMesh source,
		GraphicsCacheDisplayType displayType,
		bool hideEdges,
		bool hideVertices,
		BlenderRenderSettings settings,
		RenderPrimitiveContext context)
	{
		// Hidden sources and the MeshOnly display type produce no primitive.
		if (source == null || !source.Visible || displayType == GraphicsCacheDisplayType.MeshOnly)
			return null;

		if (RenderGeometryVisibility.ShouldExportCurveCache(source, hideEdges, displayType))
		{
			// A radius of 0.0 is passed when tubes are turned off in the settings.
			double radius = settings.RenderLinesAsTubes
				? settings.LineTubeRadius
				: 0.0;
			var tube = RenderLineTubes.CreateWithOptions(
				source,
				radius,
				settings.LineAppearance,
				context,
				true);
			// If no tube is produced, the code falls through and tries vertex spheres.
			if (tube != null)
				return tube;
		}

		double sphereRadius = settings.RenderVerticesAsSpheres
			? settings.VertexSphereRadius
			: 0.0;
		return RenderVertexSpheres.CreateWithOptions(
			source,
			sphereRadius,
			hideVertices,
			settings.VertexAppearance,
			context);
	}

	internal static string SourceKey(AbsGraphicsCacheMesh source)
	{
		// Invariant culture keeps the numeric cache type the same in every locale, so a cache type
		// of 3 gives a key starting with "RenderPrimitive:3|CacheId:".
		string identity = ((int)source.CacheType).ToString(CultureInfo.InvariantCulture)
			+ "|CacheId:" + source.GeometrySyncId.ToString("N");
		return "RenderPrimitive:" + identity;
	}
}
