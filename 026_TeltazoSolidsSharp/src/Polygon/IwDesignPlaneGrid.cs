using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Wraps a flat polygonal design onto a brep. The design lies on a design plane given by a
    /// placement (its X axis is the plane normal, its Y axis the up direction); a build point of the
    /// design is put on a point of the brep, and the design plane is laid onto the brep through a
    /// grid projected onto it with IwGridMaker.
    /// </summary>
    public static class IwDesignPlaneGrid
    {
        /// <summary>
        /// Returns in rpProjectedPolyBrep a copy of cpDesign whose vertices follow the brep: a
        /// vertex's position in the design plane, measured from vDesignBuildPoint across (the
        /// placement's Z axis) and up (its Y axis), is laid out from vBrepPoint along
        /// vIntermediate and vLargest; there it is carried onto the brep by the projected grid
        /// (lNumWidthPoints by lNumHeightPoints points over the design's extent, projected along
        /// -vSmallest) and lifted off the brep along the grid's normal by its height above the
        /// design plane. Where a grid line misses the brep the design stays on the plane through
        /// vBrepPoint.
        /// </summary>
        public static bool ProjectPolyBrepDesignToBrep(IwPolyBrep cpDesign, IwAxis2Placement crDesignPlacement,
            int lNumWidthPoints, int lNumHeightPoints, IwVector3d vDesignBuildPoint, IwBrep cpBrep,
            IwVector3d vBrepPoint, IwVector3d vSmallest, IwVector3d vIntermediate, IwVector3d vLargest,
            out IwPolyBrep rpProjectedPolyBrep)
        {
            rpProjectedPolyBrep = new IwPolyBrep(cpDesign);
            IwVector3d vDesignNormal = crDesignPlacement.XAxis.Unitized();
            IwVector3d vDesignUp = crDesignPlacement.YAxis.Unitized();
            IwVector3d vDesignAcross = crDesignPlacement.ZAxis.Unitized();
            IwTArray<IwPolyVertex> vertices = rpProjectedPolyBrep.GetPolyVertices();
            if (vertices.Size == 0)
                return true;

            // The design's extent in the plane, measured from the build point.
            double dMinAcross = double.MaxValue, dMaxAcross = double.MinValue;
            double dMinUp = double.MaxValue, dMaxUp = double.MinValue;
            foreach (IwPolyVertex vertex in vertices)
            {
                IwVector3d vOffset = vertex.Point - vDesignBuildPoint;
                dMinAcross = Math.Min(dMinAcross, vOffset.Dot(vDesignAcross));
                dMaxAcross = Math.Max(dMaxAcross, vOffset.Dot(vDesignAcross));
                dMinUp = Math.Min(dMinUp, vOffset.Dot(vDesignUp));
                dMaxUp = Math.Max(dMaxUp, vOffset.Dot(vDesignUp));
            }
            // A design flat in one direction still gets a grid one tolerance wide.
            double dWidth = Math.Max(dMaxAcross - dMinAcross, rpProjectedPolyBrep.Tolerance);
            double dHeight = Math.Max(dMaxUp - dMinUp, rpProjectedPolyBrep.Tolerance);
            IwVector3d vAcross = vIntermediate.Unitized();
            IwVector3d vUp = vLargest.Unitized();
            IwVector3d vGridCenter = vBrepPoint + 0.5 * (dMinAcross + dMaxAcross) * vAcross + 0.5 * (dMinUp + dMaxUp) * vUp;

            IwVector3d[,] aPoints = new IwVector3d[lNumWidthPoints, lNumHeightPoints];
            IwVector3d[,] aNormals = new IwVector3d[lNumWidthPoints, lNumHeightPoints];
            IwGridMaker gridMaker = new IwGridMaker(lNumWidthPoints, lNumHeightPoints, dWidth, dHeight, vAcross, vUp, cpBrep);
            bool bAllHit = gridMaker.GetGridPointsAndNormalsFromProjectBrep(vGridCenter, -1.0 * vSmallest, aPoints, aNormals);

            foreach (IwPolyVertex vertex in vertices)
            {
                IwVector3d vOffset = vertex.Point - vDesignBuildPoint;
                // Grid coordinates of the vertex: 0 .. lNumWidthPoints-1 across, 0 .. lNumHeightPoints-1 up.
                double dI = (vOffset.Dot(vDesignAcross) - dMinAcross) / dWidth * (lNumWidthPoints - 1);
                double dJ = (vOffset.Dot(vDesignUp) - dMinUp) / dHeight * (lNumHeightPoints - 1);
                int i = Math.Clamp((int)Math.Floor(dI), 0, lNumWidthPoints - 2);
                int j = Math.Clamp((int)Math.Floor(dJ), 0, lNumHeightPoints - 2);
                double s = dI - i, t = dJ - j;
                IwVector3d vOnBrep = Bilinear(aPoints, i, j, s, t);
                IwVector3d vNormal = Bilinear(aNormals, i, j, s, t).Unitized();
                vertex.Point = vOnBrep + vOffset.Dot(vDesignNormal) * vNormal;
            }
            return bAllHit;
        }

        private static IwVector3d Bilinear(IwVector3d[,] aGrid, int i, int j, double s, double t)
        {
            return (1.0 - s) * (1.0 - t) * aGrid[i, j] + s * (1.0 - t) * aGrid[i + 1, j]
                + (1.0 - s) * t * aGrid[i, j + 1] + s * t * aGrid[i + 1, j + 1];
        }
    }
}
