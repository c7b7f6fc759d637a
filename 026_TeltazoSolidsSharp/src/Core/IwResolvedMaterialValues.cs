/*
 * Immutable result of IwMaterialEvaluator.Resolve. The constructor stores its twelve arguments
 * without checking them, so the ranges hold only for values that came through Resolve.
 */
namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Final material values after defaults, fallbacks and clamping have been applied.
    /// </summary>
    public readonly struct IwResolvedMaterialValues
    {
        /// <summary>
        /// Resolve passes its arguments by position, so reordering parameters of the same type
        /// would silently swap their values.
        /// </summary>
        public IwResolvedMaterialValues(IwVector4d baseColor, IwVector3d backFaceColor, double metallic, double roughness,
            double normalScale, double ambientOcclusionStrength, IwVector3d emissiveFactor, double emissiveStrength,
            IwGltfAlphaMode alphaMode, double alphaCutoff, bool doubleSided, double displacementDistance)
        {
            BaseColor = baseColor;
            BackFaceColor = backFaceColor;
            Metallic = metallic;
            Roughness = roughness;
            NormalScale = normalScale;
            AmbientOcclusionStrength = ambientOcclusionStrength;
            EmissiveFactor = emissiveFactor;
            EmissiveStrength = emissiveStrength;
            AlphaMode = alphaMode;
            AlphaCutoff = alphaCutoff;
            DoubleSided = doubleSided;
            DisplacementDistance = displacementDistance;
        }

        public IwVector4d BaseColor { get; }
        public IwVector3d BackFaceColor { get; }
        /// <summary>
        /// Opacity has no field of its own and reads the base colour's alpha, so the two can never
        /// disagree.
        /// </summary>
        public double Opacity => BaseColor.w;
        public double Metallic { get; }
        public double Roughness { get; }
        public double NormalScale { get; }
        public double AmbientOcclusionStrength { get; }
        public IwVector3d EmissiveFactor { get; }
        public double EmissiveStrength { get; }
        public IwGltfAlphaMode AlphaMode { get; }
        /// <summary>
        /// Resolve clamps this value to [0,1] and defaults it to 0.5.
        /// </summary>
        public double AlphaCutoff { get; }
        public bool DoubleSided { get; }
        public double DisplacementDistance { get; }
    }
}
