/*
 * Decides which graphics caches are exported for rendering, with one rule for line caches drawn as
 * curves and one for source mesh caches.
 */
namespace Teltazo.VPGATopLevelObjects;

internal static class RenderGeometryVisibility
{
    /// <summary>
    /// Requires a visible screen-space edge cache of a line type outside mesh-only display;
    /// hideEdges drops only Edges and SketchEdges caches.
    /// </summary>
    internal static bool ShouldExportCurveCache(AbsGraphicsCacheMesh cache, bool hideEdges,
        GraphicsCacheDisplayType displayType)
        => cache is ScreenSpaceEdgeGCM
           && cache.Visible
           && displayType != GraphicsCacheDisplayType.MeshOnly
           && RenderLineTubes.IsLineType(cache.CacheType)
           && !(hideEdges && cache.CacheType is GraphicsCacheObjType.Edges or GraphicsCacheObjType.SketchEdges);

    /// <summary>
    /// A null or hidden cache fails, and caches whose owner collection belongs to a volume clipper
    /// are skipped. Shaded meshes also need faces shown and a display type other than the default.
    /// </summary>
    internal static bool ShouldExportSourceCache(AbsGraphicsCacheMesh? cache, bool hideFaces,
        GraphicsCacheDisplayType displayType)
        => cache is
           { Visible: true, Owner: not MeshCollection
           {
               Owner: VolumeClipperGraphicObject
           } }
           && (cache is not ShadedGraphicsCacheMesh
               || (!hideFaces && displayType != default));
}
