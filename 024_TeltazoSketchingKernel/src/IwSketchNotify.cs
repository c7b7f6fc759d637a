/*
 * Defines an abstract callback through which subclasses receive sketch messages with up to two
 * optional objects.
 */
using System;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
    public abstract class IwSketchNotify
    {
        public abstract void NotifyMe(IwSketchNotifyMessage eMessage,/*[in]*/ IwSketch pExec, Object pObj1 = null, Object pObj2 = null);
    }
}
