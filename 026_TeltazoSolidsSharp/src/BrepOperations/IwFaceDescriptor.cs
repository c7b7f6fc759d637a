using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Brep;



namespace Teltazo.SolidsSharp.BrepOperations {
    /// <summary>
    /// Attribute attached to a model face; for blend faces it records cross-section and solver
    /// settings, rails, neighbouring faces, rail direction and normal orientation.
    /// </summary>
    public class IwFaceDescriptor : IwAttribute {
        public IwFaceDescriptorType m_eFaceDescriptor;

        //
        // For blend faces 
        //
        public int m_lFilletCrossSection;
        public int m_lFilletSolverType;

        /// <summary>
        /// THe parametric direction of the rail curves
        /// </summary>
        public IwSrfParamType m_eFilletRailDirection;

        /// <summary>
        /// This is true if the fillet face normal is outward
        /// </summary>
        public bool m_bNormalIsOutward;

        /// <summary>
        /// Either m_pMinRail or m_pMaxRail is always populated with the one
        /// of the fillet rail curves.
        /// </summary>
        public IwBSplineCurve m_pMinRail;
        /// <summary>
        /// Callers must test both rails for null, since either one alone may hold the rail curve.
        /// </summary>
        public IwBSplineCurve m_pMaxRail;

        /// <summary>
        /// Either m_pMinFace or m_pMaxFace is always popualted with a adjacent
        /// face to the blend face.
        /// </summary>
        public IwFace m_pMinFace;
        /// <summary>
        /// Either neighbour slot may be the populated one, so callers check both.
        /// </summary>
        public IwFace m_pMaxFace;

        /// <summary>
        /// Optional parameter for multi-dimensional fillets.
        /// </summary>
        public IwTArray<IwCurve> m_v3DCurves;
        /// <summary>
        /// Orientation entries pair with the 3D curves in the preceding list, one per curve.
        /// </summary>
        public IwTArray<IwOrientationType> m_vCurveOrients;
        public IwTArray<IwBSplineCurve> m_vUVCurves;
        public IwTArray<IwSurface> m_vSurfaces;

        public IwFaceDescriptor(int lAttributeId) : base(lAttributeId) {
        }
    }
}
