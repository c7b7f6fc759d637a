/*
 * Extends the non-interactive sketching command with an abstract get/set pair, so that each
 * subclass exposes one numeric value that callers can read and overwrite.
 */
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using System;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable()]
    [PersistedContract("psiw.solidsharp.sketch.abstractinteractivesketchingcmd", version: 1)]
    public abstract class AbstractInteractiveSketchingCmd : AbstractNonInteractiveSketchingCmd
    {
        public abstract void SetValue(double value);
        public abstract double GetValue();

        public AbstractInteractiveSketchingCmd(SketchExecutive executive)
            : base(executive)
        {

        }

    }
}
