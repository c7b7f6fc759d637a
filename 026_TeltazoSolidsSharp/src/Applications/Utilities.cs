using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Applications
{
  /// <summary>
  /// Small vector helpers of the direction-field optimizer (IwWrapOptimizer).
  /// </summary>
  internal static class Utilities
  {
    /// <summary>
    /// Quarter turn of q about the normal n (n × q).
    /// </summary>
    public static IwVector3d Rotate90(IwVector3d q, IwVector3d n)
    {
      return IwVector3d.Cross(n, q);
    }

    /// <summary>
    /// Turns v about the unit axis by the angle that takes n1 to n0 around that axis.
    /// </summary>
    public static IwVector3d Rotate(IwVector3d v, IwVector3d axis, IwVector3d n0, IwVector3d n1)
    {
      IwVector3d k = axis.Unitized();
      IwVector3d a = n1 - k * k.Dot(n1), b = n0 - k * k.Dot(n0);
      double angle = Math.Atan2(k.Dot(IwVector3d.Cross(a, b)), a.Dot(b));
      double c = Math.Cos(angle), s = Math.Sin(angle);
      return v * c + IwVector3d.Cross(k, v) * s + k * (k.Dot(v) * (1.0 - c));
    }

    /// <summary>
    /// Spherical interpolation between the unit vectors a (t = 0) and b (t = 1).
    /// </summary>
    public static IwVector3d slerp(IwVector3d a, IwVector3d b, double t)
    {
      double dot = Math.Max(-1.0, Math.Min(1.0, a.Dot(b)));
      double theta = Math.Acos(dot) * t;
      IwVector3d rel = b - a * dot;
      if (rel.Length() < 1e-12)
        return a;
      rel.Unitize();
      return a * Math.Cos(theta) + rel * Math.Sin(theta);
    }
  }
}
