using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Temporary storage point in a tessellation grid
    /// </summary>
    public class IwTessGridPoint
    {
        public bool         m_bPointOnGrid; // Vertex freepoint if false, old if true
        public int                m_lU, m_lV;   // Grid coordinates

        public IwVector3d   m_vPnt;         // Concrete 3D vector in space

        public IwPolyVertex m_pVertex;      // Pointer to already created vertex if not free pt

        public IwTessGridPoint() { }
    }

    /// <summary>
    /// Base class to allow customization of the tessellation process
    /// </summary>
    public class IwTessCallback
    {
        public IwTessCallback() { }

        /// <summary>
        /// Not to be confused with IwSolid::PointAt3DDistInUV; in this special case, the points need not lie
        /// in a plane because the first argument is in surface space, this func is used for wireframe tess
        /// to transform surface-space points to 3D or model space.
        /// </summary>
        virtual public IwVector3d Get3DPoint(IwVector3d crInPoint) { return crInPoint; }

        /// <summary>
        /// Measures the distance between two points in 3D space, as opposed to topological space.
        /// Note that the first argument is always in surface space, so for wireframe tessellation
        /// we must make a conversion to 3D space in order to measure the distance.
        /// </summary>
        virtual public double Get3DLength(IwVector3d crStart, IwVector3d crEnd)
        {
            // Both ends are mapped through Get3DPoint, so an override that maps surface points
            // into model space changes the measured length.
            IwVector3d v1 = Get3DPoint(crStart);

            return v1.DistanceBetween(Get3DPoint(crEnd));
        }

        /// <summary>
        /// Returns the normal for the given face; the default returns a zero vector. Override to define custom behavior.
        /// </summary>
        virtual public IwVector3d GetNormal(IwPolyFace pPFace) { return new IwVector3d(0.0, 0.0, 0.0); }

        /// <summary>
        /// This property MUST be overridden to provide the correct behavior IF THE DEFAULT does not meet the desired behavior.
        /// </summary>
        virtual public int GetAge(IwPolyEdge pEdge) { return 0; }

        /// <summary>
        /// Calculates a 3D point based on another given a max size distance and a direction.
        /// </summary>
        virtual public IwVector3d PointAt3DDistInUV(IwVector3d crMid, IwVector3d crBin, double dQuadSize)
        {
            // Example: a midpoint of (1,1,0), a direction of (1,0,0) and a size of 0.5 give
            // (1.5,1,0).
            return crMid + dQuadSize * crBin;
        }

        /// <summary>
        /// This property MUST be overridden to provide the correct behavior IF THE DEFAULT does not meet the desired behavior.
        /// </summary>
        virtual public int GetInitialAge(IwPolyEdge pEdge) { return 0; }

        /// <summary>
        /// Determines if a given edge is short enough.
        /// </summary>
        virtual public bool IsEdgeShortEnough(IwVector3d crStartPt, IwVector3d crEndPt, double dRatio) { return true;  }

        /// <summary>
        /// This function just tweaks points so that an edge looks better.
        /// </summary>
        virtual public void Tweak(IwVector3d crStartPt, IwVector3d crEndPt, IwVector3d crOtherStartPt, IwVector3d crOtherEndPt, 
            ref IwTessGridPoint rNewEndPoint)
        {
            // The default keeps the proposed end point unchanged and marks it as a free point
            // rather than an existing grid vertex.
            rNewEndPoint.m_vPnt = crEndPt;
            rNewEndPoint.m_bPointOnGrid = false;
        }

        /// <summary>
        /// This function will tweak quad points to look better
        /// </summary>
        virtual public void TweakQuad(IwVector3d crStartPt, IwTessGridPoint crStartTop, IwVector3d crEndPt, IwTessGridPoint crEndTop,
            double dAngleStartDeg, double dAngleEndDeg,
            out IwVector3d rNewStartTop, out IwVector3d rNewEndTop)
        {
            rNewStartTop = crStartTop.m_vPnt;
            rNewEndTop   = crEndTop.m_vPnt;
        }

        /// <summary>
        /// Starts from dOrigSize and halves it until the edge is short enough or the size falls
        /// below one hundredth of dQuadSize. For example, with a quad size of 1 and an original
        /// size of 1, the sizes tried are 1, 0.5, and so on down to 0.0078125, at which point the
        /// loop stops.
        /// </summary>
        virtual public IwVector3d EdgeChopping(double dQuadSize, double dOrigSize, double dLengthFactor, IwVector3d crStart, IwVector3d crEdgeVector, out double rdFinalSize)
        {
            IwVector3d pTmp = new IwVector3d();
            rdFinalSize = dOrigSize;

            do
            {
                pTmp = PointAt3DDistInUV(crStart, crEdgeVector, rdFinalSize);

                // The size floor ensures the loop ends even if IsEdgeShortEnough never returns
                // true; a non-positive dQuadSize removes that guarantee.
                if (IsEdgeShortEnough(crStart, pTmp, dLengthFactor) || rdFinalSize < dQuadSize / 100.0)
                    break;

                rdFinalSize /= 2.0;
            }
            while (true);

            return pTmp;
        }

        /// <summary>
        /// Finds the grid point near the test point; the default returns the test point with zero indices.
        /// </summary>
        virtual public IwVector3d FindPointNear(IwVector3d crTest, out int rlUIndex, out int rlVIndex)
        {
            // The default reports grid index (0,0) for every point.
            rlUIndex = 0;
            rlVIndex = 0;
            return crTest;
        }

        virtual public void Draw() { }
    }
}
