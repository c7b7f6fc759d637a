using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class serves as a container for
    /// the concept of MTN Application attributes. An MTN Application
    /// is a sample program that aids in the production of engineering quality NURBS fit
    /// models from UGMesh data. This attribute can be instantiated to
    /// represent information pertaining to the IwPolyEdge component of a
    /// IwPolyMesh.
    /// </summary>
    [System.Serializable]
    public class IwPolyEdgeMTNAttributes
    {
        #region Constructors ... public

        /// <summary>
        /// Constructs a MTN poly edge attribute object using explicity specifications. Use the MTN poly edge attribute class
        /// to add MTN related information to poly edges.
        /// </summary>
        public IwPolyEdgeMTNAttributes() { }
        #endregion

        #region Public Data Members ... methods

        /// <summary>
        /// Set together with isTangentEdge by IsTangentEdge; once true, isTangentEdge is returned
        /// without recomputing.
        /// </summary>
        public bool isTangentEdgeComputed = default(bool);
        public bool isTangentEdge = default(bool);
        public bool isVisible = default(bool);
        /// <summary>
        /// Read through IsSmooth; IsCornerVertex counts edges where this is false as sharp.
        /// </summary>
        public bool m_isSmooth = default(bool);
        public bool isCoplanar = default(bool);
        public bool isSilhouette = default(bool);
        public double radialAngleDeg = default(double);
        public IwVector3d startVertexNormal = default(IwVector3d);
        public IwMTNCompositeEdge compositeEdge = default(IwMTNCompositeEdge);
        /// <summary>
        /// Read by GetMinMaxRadiusOfCurvature for each edge of a face.
        /// </summary>
        public double radiusOfCurvature;
        public double averageCrossRadiusOfCurvatureNormalized = default(double);
        public double averageCrossRadiusOfCurvatureChangeNormalized = default(double);
        public IwVector3d midPoint = default(IwVector3d);
        public IwCurve baseCurve = default(IwCurve);
        public double startParameter = default(double);
        public double endParameter = default(double);
        public bool IsSmooth
        {
            get => m_isSmooth;
            set => m_isSmooth = value;
        }
        // The twist component is computed as the end point normal
        // crossed with the start point normal
        public IwVector3d twistComponent = default(IwVector3d);
        // Evaluates whether or not this poly edge violates 3-valence
        // subdivision criteria that would suggest it needs to move to
        // 4-valence. Note that when a poly mesh only consist of 3 valence
        // vertices or isolated loops within a 4-valence corner mesh, no
        // poly edge will fail to flag this attribute.
        public bool violatesMaxSubDTransitionEdgeRatio;
        #endregion
    }//end of IwPolyEdgeMTNAttributes
}//end of Teltazo.SolidsApplications
