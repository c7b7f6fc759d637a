/*
 * Supplies a function of one parameter to the library's integration callback: a surface and a
 * first parameter value are held fixed, and each call evaluates the surface along the second
 * parameter.
 */
namespace SolidsSharpIssue
{
    internal sealed class SurfaceAreaIntegrand : Teltazo.SolidsSharp.Core.IwIntegFuncEvalObj
    {
        private Teltazo.SolidsSharp.Surface.IwSurface surface;
        private double fixedU;

        public SurfaceAreaIntegrand(Teltazo.SolidsSharp.Surface.IwSurface surface, double u)
        {
            this.surface = surface;
            fixedU = u;
        }

        public override void Evaluate(double dT, out double rdResult)
        {
            // Evaluates at (fixedU, dT), multiplies derivative entries [1,0] and [0,1], and
            // returns that product's length as the integrand value.
            Teltazo.SolidsSharp.Core.IwVector2d uv = new Teltazo.SolidsSharp.Core.IwVector2d(fixedU, dT);
            Teltazo.SolidsSharp.Core.IwVector3d[,] derivs = new Teltazo.SolidsSharp.Core.IwVector3d[2, 2];
            surface.Evaluate(uv, 1, 1, true, true, false, derivs);
            Teltazo.SolidsSharp.Core.IwVector3d cross = derivs[1, 0] * derivs[0, 1];
            rdResult = cross.Length();
        }
    }
}
