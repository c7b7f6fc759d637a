using System;

namespace Teltazo.SolidsSharp.Applications
{
    /// <summary>
    /// This data structure holds general information about a polygon.
    /// An instance of this data structure is stored in a IwPolyFace
    /// as an attribute.
    /// </summary>
    [System.Serializable]
    public class IwPolyFaceMTNAttributes
    {
        #region Constructors ... public

        /// <summary>
        /// Constructs an MTN attribute for a poly face.
        /// object. This instance is used to hold curvature, aspect ratio and quality property.
        /// </summary>
        public IwPolyFaceMTNAttributes() { }
        #endregion
        #region Public Data Members ... methods


        /// <summary>
        /// Maximum absolute curvature magnitude for that polygon.
        /// </summary>
        public double majorCurvature;

        /// <summary>
        /// Minimum absolute curvature magnitude for that polygon.
        /// </summary>
        public double minorCurvature;

        /// <summary>
        /// The ratio of the major curvature vs. the minor curvature.
        /// </summary>
        public double aspectRatio;

        /// <summary>
        /// Interpolate quality value for this quad.
        /// </summary>
        public double quadQuality;

        /// <summary>
        /// Indicate whether this polygon is containing one
        /// of the vertices that have valence 5 or greater.
        /// </summary>
        public bool hasValenceVertex;
        #endregion



    }


}
