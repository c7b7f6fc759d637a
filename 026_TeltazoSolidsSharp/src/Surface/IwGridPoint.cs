using System.Xml.Serialization;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Surface
{
    /// <summary>
    /// Pairs a world point with surface UV coordinates. The constructor used decides whether a
    /// surface is assumed to lie under it.
    /// </summary>
    public class IwGridPoint
    {
        /// <summary>
        /// World space point
        /// </summary>
        public IwVector3d Point { get; set; }

        /// <summary>
        /// UV coords for projecting onto trimmed surface
        /// </summary>
        public IwVector2d UVPoint { get; set; }

        /// <summary>
        /// returns true if surface does not cover this grid point
        /// even if extend option was enabled when trimming grid
        /// 
        /// This value will never be true, if all trimmed grids
        /// are connected foundation grids for points
        /// Also does not apply to raster trimming
        /// </summary>
        public bool NoSurfaceUnderPoint { get; set; } = true;

        public IwGridPoint(IwVector3d pointIn3D)
        {
            Point = pointIn3D;
            // Without a surface, UV is zero and the point is flagged as having no surface under
            // it.
            UVPoint = IwVector2d.Zero;
            NoSurfaceUnderPoint = true;
        }

        public IwGridPoint(IwVector3d pointIn3D, IwVector2d uvPoint)
        {
            Point = pointIn3D;
            UVPoint = uvPoint;
            // A UV given here means the point is treated as lying on a surface.
            NoSurfaceUnderPoint = false;
        }

        public override string ToString()
        {
            return Point.ToString() + " UV = " + UVPoint.ToString();
        }
    }
}
