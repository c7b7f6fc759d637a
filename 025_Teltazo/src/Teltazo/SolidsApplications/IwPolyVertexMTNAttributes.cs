using System;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This data structure holds the curvature info of the vertex.
    /// </summary>
    [System.Serializable]
    public class IwPolyVertexCurvatureInfo
    {
        #region Constructors ... public

        /// <summary>
        /// Constructs a IwPolyVertexCurveInfo object. This instance is used to hold
        /// the vertex curvature property.
        /// </summary>
        public IwPolyVertexCurvatureInfo() { }
        #endregion
        #region Public Data Members ... methods
        /// <summary>
        /// Always holds a real value, starting at zero.
        /// </summary>
        public double gaussK = default(double);   // it always returns a real.
        public double normalK = default(double);  // it always returns a real.
        public double prinK1;
        public double prinK2;
        public IwVector3d prinK1Vec;
        public IwVector3d prinK2Vec;
        #endregion
    }

    /// <summary>
    /// This class serves as a container
    /// for adding this type of Additional Mesh Operations object.
    /// This IwPolyVertexMTNAttributes can be instantiated as an IwPolyVertex attribute in the
    /// mesh library,
    /// </summary>
    [System.Serializable]
    public class IwPolyVertexMTNAttributes
    {
        #region Constructors ... public

        /// <summary>
        /// Constructs a IwPolyVertexMTNAttributes object. Make call to this constructor to add
        /// identifiable information to a mesh vertex.
        /// </summary>
        public IwPolyVertexMTNAttributes() { }
        #endregion
        #region Public Data Members ... methods


        /// <summary>
        /// Type of the vertex.  We define 3-valence vertex, 5-valence vertex,
        /// and 6+ valence vertex.  Valence greater than 6 is treated as valence
        /// 6 in subdivision.
        /// </summary>
        public int valence;


        /// <summary>
        /// This indicates a T-junction vertex. By default, the value
        /// is "false" from constructor. If the value is modified to
        /// "true", it indicates a T-junction vertex.
        /// </summary>
        public bool isTVertex;

        /// <summary>
        /// This flag is for IwPolyVertexValenceRefiner to respect the "salient"
        /// vertex which is more than 3 valence.
        /// </summary>
        public bool skipValenceTrace;

        /// <summary>
        /// Left false and null by the default constructor until set elsewhere.
        /// </summary>
        public bool isBrepVertex;

        public IwSurface cornerSurface;

        public IwVertex brepVertex;

        #endregion


        private IwPolyVertexCurvatureInfo curvatureInfo = null;

        /// <summary>
        /// The curvature info is created on first request and the same instance is returned after
        /// that.
        /// </summary>
        public IwPolyVertexCurvatureInfo GetCurvatureInfo()
        {
            // Creating it lazily means a vertex whose curvature is never asked for holds no
            // curvature object.
            if (curvatureInfo == null) curvatureInfo = new IwPolyVertexCurvatureInfo();
            return curvatureInfo;
        }
    }
}
