using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance;

/// <summary>
/// Integrand along a u-isocurve of a surface at a given u value, as a function
/// of v (the integration variable). Returns the length of the cross product of
/// the first partial derivatives, i.e. the surface area element.
/// </summary>
internal class IwIsoCurveLengthIFEO : IwIntegFuncEvalObj
{
    private IwSurface m_surface;
    private double m_dUIsoValue;

    public IwIsoCurveLengthIFEO(IwSurface surface, double uIsoValue)
    {
        m_surface = surface;
        m_dUIsoValue = uIsoValue;
    }

    public override void Evaluate(double t, out double rdResult)
    {
        IwVector2d uv = new(m_dUIsoValue, t);
        IwVector3d[,] derivatives = new IwVector3d[2, 2];
        // Index [1,0] holds the partial in u and [0,1] the partial in v, so the array must be at
        // least 2 by 2.
        m_surface.Evaluate(uv, lHighestUDeriv: 1, lHighestVDeriv: 1, true, true, false, derivatives);

        double A = derivatives[1, 0].Dot(derivatives[1, 0]);
        double B = derivatives[1, 0].Dot(derivatives[0, 1]);
        double C = derivatives[0, 1].Dot(derivatives[0, 1]);

        // This first result is discarded; the cross-product length below overwrites it, though
        // both equal sqrt(EG - F^2) in exact arithmetic.
        rdResult = IwMath.Sqrt(A * C - B * B);

        IwVector3d cross = derivatives[1, 0] * derivatives[0, 1];
        rdResult = cross.Length();
    }
}
