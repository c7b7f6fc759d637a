/*
 * Abstract base whose virtual relation-container lookup asserts and returns null unless a subclass
 * overrides it.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Core
{
  public abstract class CoreCallbackClass
    {

    public virtual IwRelationContainer GetRelationContainerFromOpenContext()
        {
            IwAssert.Fails("Should never be called.");
            return null;
        }
    }
}
