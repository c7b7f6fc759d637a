namespace Teltazo.SolidsSharp.Brep
{
  using System;
  using Teltazo.SolidsSharp.Curve;
  using Teltazo.SolidsSharp.Core;
  using Teltazo.SolidsSharp.Surface;

  /// <summary>
  /// Integrand along one parameter-space boundary curve of a face for its area and moment
  /// properties (IwFace.ComputePreciseProperties). By Green's theorem the integral of f over the
  /// face domain equals the boundary integral of -F du, with F(u, v) the integral of f(u, s) for
  /// s from dVMin to v; F is integrated numerically here. Slots: 1 the area again, the slot whose
  /// error scale (the caller's area estimate) steers the outer steps, 2 the area, 3 the volume
  /// (see Integrand), 4..15 first and second moments, products and inertia of the area about the
  /// origin, 16..27 the same of the volume. dAccuracy is the relative accuracy of the inner
  /// integral; dParams, the error scales of the outer integration, are not needed by the integrand.
  /// </summary>
  public class IwODEAreaIFEO : IwODEIntegFuncEvalObj
  {
    public IwODEAreaIFEO(IwSurface pSurface, IwCurve pUVCurve, double dVMin, double dAccuracy,
      IwTArray<double> dParams, IwVector3d crOriginOfComputation, double dFaceThickness)
    {
      _surface = pSurface;
      _uvCurve = pUVCurve;
      _dVMin = dVMin;
      _dAccuracy = dAccuracy;
      _vOrigin = crOriginOfComputation;
      _dThickness = dFaceThickness;
      IwTArray<double> vKnots = new IwTArray<double>();
      pSurface.GetKnots(IwSrfParamType.VDirection, vKnots);
      _dVSpan = (vKnots[vKnots.Size - 1] - vKnots[0]) / (vKnots.Size - 1);
    }

    public override void Evaluate(double dT, IwTArray<double> rYValues, IwTArray<double> rDyDxValues)
    {
      for (int i = 0; i < rDyDxValues.Size; i++)
        rDyDxValues[i] = 0.0;

      IwVector3d[] vPos = new IwVector3d[2];
      _uvCurve.Evaluate(dT, 1, true, vPos);
      double u = vPos[0].x;
      double v = vPos[0].y;

      // Only the u component of the boundary direction contributes to -F du.
      if (vPos[1].x == 0.0 || v == _dVMin)
        return;
      double[] inner = IntegrateAlongV(u, _dVMin, v);
      for (int i = 1; i <= 27; i++)
        rDyDxValues[i] = -vPos[1].x * inner[i];
    }

    // The 27 integrand values at (u, s).
    private double[] Integrand(double u, double s)
    {
      double[] g = new double[28];
      IwVector3d[,] aDeriv = new IwVector3d[2, 2];
      _surface.Evaluate(new IwVector2d(u, s), 1, 1, true, true, false, aDeriv);
      double dArea = (aDeriv[1, 0] * aDeriv[0, 1]).Length();
      IwVector3d p = aDeriv[0, 0] - _vOrigin;
      // Without a thickness the volume is that of the cone from the origin over the element,
      // signed by the surface normal; its centroid lies at 3/4 of p and its second moments at 3/5.
      double dVolume = _dThickness == 0.0 ? p.Dot(aDeriv[1, 0] * aDeriv[0, 1]) / 3.0 : dArea * _dThickness;
      g[1] = g[2] = dArea;
      g[3] = dVolume;
      AddMoments(g, 4, p, dArea);
      AddMoments(g, 16, p, dVolume);
      for (int i = 16; i < 28 && _dThickness == 0.0; i++)
        g[i] *= i < 19 ? 0.75 : 0.6;
      return g;
    }

    private static void AddMoments(double[] g, int start, IwVector3d p, double w)
    {
      g[start] = p.x * w;
      g[start + 1] = p.y * w;
      g[start + 2] = p.z * w;
      g[start + 3] = p.x * p.x * w;
      g[start + 4] = p.y * p.y * w;
      g[start + 5] = p.z * p.z * w;
      g[start + 6] = p.y * p.z * w;
      g[start + 7] = p.x * p.z * w;
      g[start + 8] = p.x * p.y * w;
      g[start + 9] = (p.y * p.y + p.z * p.z) * w;
      g[start + 10] = (p.x * p.x + p.z * p.z) * w;
      g[start + 11] = (p.x * p.x + p.y * p.y) * w;
    }

    // Adaptive Simpson over [a, b], refined until the area alone and the values of all slots
    // together are within the relative accuracy and the piece is no longer than the surface's
    // mean v knot span (at most 20 halvings deep). Round a circle of equal arcs the samples of a
    // longer piece may all fall on knots, where the area density is the same and the two levels
    // agree; the moments there differ, but about a far point by terms that the second moments
    // swamp in the sum, which alone would hold the area only to their accuracy.
    private double[] IntegrateAlongV(double u, double a, double b)
    {
      double[] fa = Integrand(u, a);
      double[] fb = Integrand(u, b);
      double[] fm = Integrand(u, 0.5 * (a + b));
      double[] whole = Simpson(a, b, fa, fm, fb);
      return AdaptiveSimpson(u, a, b, fa, fm, fb, whole, 20);
    }

    private double[] AdaptiveSimpson(double u, double a, double b, double[] fa, double[] fm, double[] fb, double[] whole, int depth)
    {
      double m = 0.5 * (a + b);
      double[] flm = Integrand(u, 0.5 * (a + m));
      double[] frm = Integrand(u, 0.5 * (m + b));
      double[] left = Simpson(a, m, fa, flm, fm);
      double[] right = Simpson(m, b, fm, frm, fb);
      double[] sum = new double[28];
      double error = 0.0, size = 0.0;
      for (int i = 0; i < 28; i++)
      {
        sum[i] = left[i] + right[i];
        error += Math.Abs(sum[i] - whole[i]);
        size += Math.Abs(sum[i]);
      }
      if (depth <= 0 || (b - a <= _dVSpan && error <= 15.0 * _dAccuracy * Math.Max(size, 1e-300)
        && Math.Abs(sum[2] - whole[2]) <= 15.0 * _dAccuracy * Math.Max(Math.Abs(sum[2]), 1e-300)))
      {
        for (int i = 0; i < 28; i++)
          sum[i] += (sum[i] - whole[i]) / 15.0;
        return sum;
      }
      double[] l = AdaptiveSimpson(u, a, m, fa, flm, fm, left, depth - 1);
      double[] r = AdaptiveSimpson(u, m, b, fm, frm, fb, right, depth - 1);
      for (int i = 0; i < 28; i++)
        sum[i] = l[i] + r[i];
      return sum;
    }

    private static double[] Simpson(double a, double b, double[] fa, double[] fm, double[] fb)
    {
      double[] s = new double[28];
      double h = (b - a) / 6.0;
      for (int i = 0; i < 28; i++)
        s[i] = h * (fa[i] + 4.0 * fm[i] + fb[i]);
      return s;
    }

    private IwSurface _surface;
    private IwCurve _uvCurve;
    private double _dVMin;
    private double _dAccuracy;
    private IwVector3d _vOrigin;
    private double _dThickness;
    private double _dVSpan;
  }
}
