using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    public partial class IwQuadTessellator : IwQuadTessellatorCommon
    {
        /// <summary>
        /// The point at distance length from point along direction turned by angleDeg toward
        /// bendDirection (by 90 degrees when fullBend). Both directions should be unit vectors;
        /// tolerance is the distance under which the turned direction counts as degenerate, in
        /// which case the unturned step is returned.
        /// </summary>
        internal static IwVector3d MoveToMeshAngle(IwVector3d point, double tolerance, IwVector3d direction, IwVector3d bendDirection,
            double length, double angleDeg, bool fullBend)
        {
            double angle = (fullBend ? 90.0 : angleDeg) * Math.PI / 180.0;
            IwVector3d turned = Math.Cos(angle) * direction + Math.Sin(angle) * bendDirection;
            if (turned.Length() * length <= tolerance)
                return point + length * direction;
            turned.Unitize();
            return point + length * turned;
        }
    }
}
