using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Resolves per-scene render settings from the currently open model, so the result depends on
    /// which objects are visible at call time.
    /// </summary>
    public static class RenderSceneSettings
    {
        /// <summary>Creates an immutable effective configuration: primitive ownership is resolved per scene, while visible and hidden edges share each object generation.</summary>
        public static BlenderRenderSettings Resolve(BlenderRenderSettings settings, Action<string> report = null)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // This copies only the reference, so nothing is cloned here. ResolveForObjects makes
            // the working copy.
            BlenderRenderSettings copy = settings;
            // Ownership is decided after model cleanup has hidden build/helper
            // geometry and after inactive layers have been filtered. A face from
            // those transient objects cannot suppress physical curves.
            IEnumerable<AbsGeometricObject> objects = Global.OpenContext?.GraphicObjContainer?.GetVisibleGeomObjectsInTree(false);
            var resolved = ResolveForObjects(copy, objects ?? Enumerable.Empty<AbsGeometricObject>(), report);
            resolved.FreezeHdriGroundProjection();
            // Capture trial ownership once, together with the resolved render
            // scene.
            RenderLicensePolicy.CaptureTrialWatermark(resolved);
            return resolved;
        }

        /// <summary>
        /// Any face-bearing object that is visible in the tree keeps separate edge layers. Only a
        /// scene with exportable curves and no such faces switches to physical curves.
        /// </summary>
        internal static BlenderRenderSettings ResolveForObjects(BlenderRenderSettings settings, IEnumerable<AbsGeometricObject> objects, Action<string> report = null)
        {
            var resolved = settings.ResolvedCopy();
            // Ownership only matters when tubes, separate layers and a visible edge opacity are
            // all in effect. Otherwise the resolved copy is returned unchanged.
            if (!resolved.RenderLinesAsTubes || !resolved.PrimitiveOptions.SeparateEdgeLayers
                || resolved.PrimitiveOptions.EdgeOpacity <= 0)
            {
                return resolved;
            }

            bool curvesExist = false;
            foreach (var node in objects)
            {
                // A node is skipped if any ancestor is hidden, not only when the node itself is
                // hidden.
                if (node?.GraphicCache == null || !IsVisibleInTree(node)) continue;
                var cache = node.GraphicCache;
                // A hidden-face/surface-curve mode deliberately replaces the body
                // with physical curves even when faces are hidden. Otherwise an
                // otherwise invisible shell would silently retain edge ownership.
                if (!node.HideFaces && cache.DisplayType != GraphicsCacheDisplayType.CurveOnly
                    && RenderSurfaceTriangle.Capture(cache.MeshCaches).Any())
                {
                    return resolved;
                }
                curvesExist |= cache.MeshCaches.Any(source =>
                    RenderGeometryVisibility.ShouldExportCurveCache(source, node.HideEdges, cache.DisplayType)
                    // A physical object whose only curves are hidden but not
                    // highlighted is absent in this edge-state pass. Keep it
                    // on the edge-layer path, rather than allowing the inactive
                    // cache to resolve the scene as curve-owned.
                    && HasVisibleCurveSegment((ScreenSpaceEdgeGCM)source, resolved.PrimitiveOptions));
            }

            // When an object has no curves, or none has a visible segment, the scene stays on the
            // edge-layer path.
            if (curvesExist)
            {
                resolved.PrimitiveOptions.SeparateEdgeLayers = false;
                report?.Invoke("Curve-only scene: rendering physical curves instead of separate edge layers.");
            }
            return resolved;
        }

        /// <summary>
        /// Walks from the node up to the root, so a single hidden ancestor hides the whole subtree.
        /// </summary>
        private static bool IsVisibleInTree(Teltazo.SolidsSharp.Core.GraphNode node)
        {
            for (var current = node; current != null; current = current.Parent)
            {
                if (!current.IsNodeVisible) return false;
            }
            return true;
        }

        /// <summary>
        /// Lines are stored as vertex pairs with one attribute per pair. A missing attribute counts
        /// as 0, which means visible and not highlighted. With an odd vertex count, the last vertex
        /// is ignored.
        /// </summary>
        private static bool HasVisibleCurveSegment(ScreenSpaceEdgeGCM lines, RenderPrimitiveOptions options)
        {
            var vertices = lines.Mesh?.VBMesh?.Vertices;
            if (vertices == null) return false;
            var attributes = lines.GetAttributes();
            for (int first = 0; first + 1 < vertices.Size; first += 2)
            {
                uint attr = attributes != null && first / 2 < attributes.Length ? attributes[first / 2] : 0;
                if (PrimitiveFlags.IsHidden(attr)) continue;
                if (options.SelectedEdgesOnly && !PrimitiveFlags.IsHighlighted(attr)) continue;
                var a = RenderPrimitiveContext.World(vertices[first], lines.Mesh.ObjectToWorldTransform);
                var b = RenderPrimitiveContext.World(vertices[first + 1], lines.Mesh.ObjectToWorldTransform);
                // A segment counts only if both ends are finite and it has length. Squared length
                // above 1e-24 means length above 1e-12, so degenerate pairs are excluded.
                if (RenderPrimitiveContext.Finite(a) && RenderPrimitiveContext.Finite(b) && (b - a).LengthSquared() > 1e-24f) return true;
            }
            return false;
        }
    }
}
