/*
 * Abstract callback base: subclasses turn a parameter dT into one result.
 */
namespace Teltazo.SolidsSharp.Core
{
    public abstract class IwIntegFuncEvalObj
    {
        public abstract void Evaluate(double dT, out double rdResult);

        public IwIntegFuncEvalObj()
        {
        }
    }
}
