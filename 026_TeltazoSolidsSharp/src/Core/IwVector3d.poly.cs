using System;

namespace Teltazo.SolidsSharp.Core
{
    public partial struct IwVector3d
    {
        /// <summary>
        /// Returns this point turned by dAngle radians (right-handed) about the line through
        /// crOrigin along crAxis; this vector is not changed.
        /// </summary>
        public IwVector3d Rotate(IwVector3d crOrigin, IwVector3d crAxis, double dAngle)
        {
            IwVector3d k = crAxis;
            k.Unitize();
            IwVector3d v = this - crOrigin;
            double c = Math.Cos(dAngle);
            double s = Math.Sin(dAngle);
            return crOrigin + v * c + (k * v) * s + k * (k.Dot(v) * (1.0 - c));
        }
    }
}
