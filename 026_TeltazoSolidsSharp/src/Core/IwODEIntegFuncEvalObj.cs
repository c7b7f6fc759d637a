namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Right-hand side of a system of ordinary differential equations dy/dt = f(t, y), for
    /// IwODEIntegrator. Both arrays are indexed from 1 (slot 0 is unused); the integrator sizes
    /// them to the number of equations plus one.
    /// </summary>
    public abstract class IwODEIntegFuncEvalObj
    {
        /// <summary>
        /// Writes the derivatives at dT, for the values rYValues, into rDyDxValues.
        /// </summary>
        public abstract void Evaluate(double dT, IwTArray<double> rYValues, IwTArray<double> rDyDxValues);

        public IwODEIntegFuncEvalObj()
        {
        }
    }
}
