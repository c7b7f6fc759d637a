namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The symmetry plane pick type for picking or publishing
    /// the symmetry plane.
    /// </summary>
    public enum SymmetryPlanePickType
    {
        /// <summary>
        /// Indicates that no symmetry plane is to be picked or published.
        /// </summary>
        None,

        /// <summary>
        /// Indicates that the symmetry plane is aligned to the coordinate system.
        /// </summary>
        Origin,

        /// <summary>
        /// Indicates that the symmetry plane is horizontal to the coordinate system
        /// cutting plane parallel to XY and passing through origin.
        /// </summary>
        ZAxis,

        /// <summary>
        /// Indicates that the symmetry plane is vertically aligned to the coordinate system
        /// cutting plane parallel to ZY and passing through origin.
        /// </summary>
        XYPlane
    }
}
