/*
 * Abstract callback: subclasses implement NotifyMe to receive a sketch message, the sketch and two
 * optional objects.
 */
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [PersistedValueContract("psiw.solidsharp.sketch.iwsketchnotify", 1)]
    public abstract class IwSketchNotify
    {
        public abstract void NotifyMe(IwSketchNotifyMessage eMessage, IwSketch pExec, object pObj1 = null, object pObj2 = null);
    }
}
