/*
 * Wraps one equation table entry as a graph node child. EquationString is the entry's key in
 * IwEquationTable.Equations, and EquationParameter holds its value and equation. The copy
 * constructor builds a new parameter through EquationParameter's copy constructor, and Dispose
 * releases that parameter before the base node.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.iwequation", 1)]
    public class IwEquation : GraphNode
    {
        [field: PersistedField(1)]
        public string EquationString { get; set; }
        [field: PersistedField(2)]
        public EquationParameter EquationParameter { get; set; }
        public IwEquation(string equationString, EquationParameter parameter)
        {
            EquationString = equationString;
            EquationParameter = parameter;
        }
        public IwEquation(IwEquation source)
        {
            this.EquationString = source.EquationString;
            // A source with a null EquationParameter throws here, because the copy constructor
            // reads its properties.
            this.EquationParameter = new EquationParameter(source.EquationParameter);
        }
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    this.EquationParameter.Dispose();
                }
                base.Dispose(disposing);
            }
            return;
        }
    }
}
