/*
 * Carries validated render options and the camera for one render, and decides which edges and
 * vertices become primitives and how thick they are. Edges can be filtered by the dihedral angle
 * between the surfaces they touch. The surface index is built only when that angle filter is
 * narrower than 0 to 180 degrees.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    internal sealed class RenderPrimitiveContext
    {
        private readonly RenderSurfaceIndex surfaces;
        internal RenderPrimitiveOptions Options { get; }
        internal RenderPrimitiveCamera Camera { get; }
        /// <summary>
        /// A null options object is replaced by defaults, and only a validated copy is kept.
        /// </summary>
        internal RenderPrimitiveContext(RenderPrimitiveOptions options, RenderPrimitiveCamera camera, IEnumerable<RenderSurfaceTriangle> triangles) { Options = (options ?? new()).ValidatedCopy(); Camera = camera; if (Options.MinimumEdgeAngle > 0 || Options.MaximumEdgeAngle < 180) surfaces = new(triangles); }
        internal static RenderPrimitiveContext Capture(AbsGeometricObject node, BlenderRenderSettings settings)
        {
            if (settings == null) return null;
            var options = (settings.PrimitiveOptions ?? new()).ValidatedCopy();
            // Without tube rendering, the sharp and angle filters are reset so that no surface
            // index is built.
            if (!settings.RenderLinesAsTubes) { options.SharpOnly = false; options.MinimumEdgeAngle = 0; options.MaximumEdgeAngle = 180; }
            return new(options, RenderPrimitiveCamera.Capture(settings), RenderSurfaceTriangle.Capture(node.GraphicCache.MeshCaches));
        }
        internal bool AcceptEdge(Vector3 a, Vector3 b, uint flags, bool crossHatch = false, bool sketchCurve = false)
        {
            if (PrimitiveFlags.IsHidden(flags) || (Options.SelectedEdgesOnly && !PrimitiveFlags.IsHighlighted(flags))) return false;
            // Sketch curves and cross-hatching skip the angle test, as do all edges when no
            // surface index exists.
            if (sketchCurve || crossHatch || surfaces == null) return true;
            // The edge midpoint must touch at least one surface triangle, otherwise the edge is
            // rejected.
            var touches = surfaces.At((a + b) * .5f); if (touches.Count == 0) return false;
            // A lone touching triangle whose boundary lies there counts as a 180-degree edge.
            double angle = touches.Count == 1 && touches[0].Edge ? 180 : 0;
            // The result is the largest angle between any two touching normals; for example,
            // perpendicular faces give 90 degrees.
            for (int i = 0; i < touches.Count; i++) for (int j = 0; j < i; j++) angle = Math.Max(angle, Math.Acos(Math.Clamp(Vector3.Dot(touches[i].Normal, touches[j].Normal), -1, 1)) * 180 / Math.PI);
            // A tolerance of 0.0001 degrees keeps exact limits such as 0 and 180 inclusive despite
            // rounding.
            return angle >= Options.MinimumEdgeAngle - .0001 && angle <= Options.MaximumEdgeAngle + .0001;
        }
        /// <summary>
        /// In screen-size mode the camera turns a pixel width into a world radius at the point, and
        /// cross-hatching uses its own width or radius.
        /// </summary>
        internal float EdgeRadius(Vector3 point, double modelRadius, bool crossHatch = false) => Options.EdgeSizeSpace == RenderPrimitiveSizeSpace.Screen ? Camera.Radius(point, crossHatch ? Options.CrossHatchWidthPixels : Options.EdgeWidthPixels) : (float)(crossHatch ? Options.CrossHatchRadius : modelRadius);
        internal float VertexRadius(Vector3 point, double modelRadius) => Options.VertexSizeSpace == RenderPrimitiveSizeSpace.Screen ? Camera.Radius(point, Options.VertexDiameterPixels) : (float)modelRadius;
        internal bool AcceptVertex(uint flags) => !PrimitiveFlags.IsHidden(flags) && (!Options.SelectedVerticesOnly || PrimitiveFlags.IsHighlighted(flags));
        /// <summary>
        /// Uses the same column-major 4x4 transform as in RenderLineTubes, and any array not of
        /// length 16 leaves the point unchanged.
        /// </summary>
        internal static Vector3 World(IwVector3f v, float[] m) => m != null && m.Length == 16 ? new(m[0]*v.x+m[4]*v.y+m[8]*v.z+m[12], m[1]*v.x+m[5]*v.y+m[9]*v.z+m[13], m[2]*v.x+m[6]*v.y+m[10]*v.z+m[14]) : new(v.x, v.y, v.z);
        internal static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }
}
