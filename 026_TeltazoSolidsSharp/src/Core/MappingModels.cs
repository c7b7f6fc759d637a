/*
 * Small value types used by texture mapping. MappingFrame maps source positions and normals into
 * mapping space. TextureMappingResult holds either one UV pair or three triplanar UV pairs with
 * blend weights. The options class holds init-only settings for drawing a projection gizmo.
 */
using System.Diagnostics.CodeAnalysis;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Source-space frame transformed by its mapping transform before evaluation.
    /// </summary>
    public readonly struct MappingFrame
    {
        public IwAxis2Placement SourceToMapping { get; }
        public IwAxis2Placement SourceNormalToMapping { get; }

        /// <summary>
        /// Rejects any scale component with magnitude below 1e-12, because the normal placement
        /// divides by each one. The normal placement keeps the X and Y axes, uses a zero origin and
        /// takes the reciprocal scale, so normals stay perpendicular under non-uniform scaling.
        /// Example: scale (2, 1, 1) doubles positions in x but halves the normal's x component
        /// before renormalising.
        /// </summary>
        public MappingFrame(IwAxis2Placement sourceToMapping)
        {
            IwVector3d scale = sourceToMapping.Scale;

            if(Math.Abs(scale.x) < 1.0e-12d || Math.Abs(scale.y) < 1.0e-12d || Math.Abs(scale.z) < 1.0e-12d)
            {
                throw new ArgumentException("The source-to-mapping placement must not contain a zero scale component.", nameof(sourceToMapping));
            }

            SourceToMapping = sourceToMapping;
            SourceNormalToMapping =  new
                (
                IwVector3d.Zero,
                sourceToMapping.XAxis,
                sourceToMapping.YAxis,
                new IwVector3d(1.0d / scale.x, 1.0d / scale.y, 1.0d / scale.z)
                );
        }

        public IwVector3d TransformPosition(IwVector3d sourcePosition)
        {
            return SourceToMapping.TransformPoint(sourcePosition);
        }

        /// <summary>
        /// Returns a unit vector. A result with squared length below 1e-20 (length below 1e-10),
        /// such as from a zero input, becomes UnitZ instead of being divided by almost zero.
        /// </summary>
        public IwVector3d TransformNormal(IwVector3d sourceNormal)
        {
            IwVector3d transformed = SourceNormalToMapping.TransformVector(sourceNormal);
            double lengthSquared = transformed.LengthSquared();

            if(lengthSquared < 1.0e-20d)
            {
                return IwVector3d.UnitZ;
            }

            return transformed / Math.Sqrt(lengthSquared);
        }
    }

    /// <summary>
    /// Kind says which fields carry data; fields that a factory does not set stay at their default
    /// values.
    /// </summary>
    public readonly struct TextureMappingResult
    {
        public MappingResultKind Kind { get; }
        public IwVector2d Uv { get; }
        public IwVector2d UvX { get; }
        public IwVector2d UvY { get; }
        public IwVector2d UvZ { get; }
        public IwVector3d TriplanarWeights { get; }
        public BoxFace BoxFace { get; }
        public bool IsValid { get; }

        private TextureMappingResult(MappingResultKind kind, IwVector2d uv, IwVector2d uvX, IwVector2d uvY, IwVector2d uvZ, IwVector3d triplanarWeights, BoxFace boxFace, bool isValid)
        {
            Kind = kind;
            Uv = uv;
            UvX = uvX;
            UvY = uvY;
            UvZ = uvZ;
            TriplanarWeights = triplanarWeights;
            BoxFace = boxFace;
            IsValid = isValid;
        }

        /// <summary>
        /// Fills only Uv, the optional box face and the validity flag.
        /// </summary>
        public static TextureMappingResult Single(IwVector2d uv, BoxFace boxFace = BoxFace.None, bool isValid = true)
        {
            return new TextureMappingResult(MappingResultKind.SingleUv, uv, default, default, default, default, boxFace, isValid);
        }

        /// <summary>
        /// Always valid with no box face; the weights are stored as given and are not normalised
        /// here.
        /// </summary>
        public static TextureMappingResult Triplanar(IwVector2d uvX, IwVector2d uvY, IwVector2d uvZ, IwVector3d weights)
        {
            return new TextureMappingResult(
                MappingResultKind.Triplanar,
                default,
                uvX,
                uvY,
                uvZ,
                weights,
                BoxFace.None,
                true);
        }
    }

    /// <summary>
    /// Settings are fixed once initialised; the defaults give a unit cube with 32 ring segments and
    /// a grid of 4 subdivisions.
    /// </summary>
    public sealed class TextureProjectionGizmoOptions
    {
        /// <summary>
        /// Width, height, and depth of the output-space gizmo.
        /// </summary>
        public IwVector3d Size { get; init; } = new(1.0, 1.0, 1.0);

        /// <summary>
        /// Circle resolution for planar and cylindrical gizmo rings.
        /// </summary>
        public int RadialSegments { get; init; } = 32;

        /// <summary>
        /// Subdivision count for the baked box interior grid.
        /// </summary>
        public int GridSubdivisions { get; init; } = 4;

        /// <summary>
        /// Optional transform applied after the natural gizmo frame is built.
        /// </summary>
        public IwAxis2Placement MappingToOutputTransform { get; init; } = IwAxis2Placement.Identity;

        /// <summary>
        /// The up axis of the mapping the gizmo shows (TextureMapping.UpAxis).
        /// </summary>
        public SignedMappingAxis UpAxis { get; init; } = SignedMappingAxis.PositiveZ;
    }
}
