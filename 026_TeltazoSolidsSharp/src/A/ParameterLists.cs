/*
 * Holds two growable arrays of doubles, each created empty with the object.
 */
using Teltazo.SolidsSharp.Core;

namespace A
{
    internal sealed class ParameterLists
    {
        internal IwTArray<double> m_firstValues = new IwTArray<double>();
        internal IwTArray<double> m_secondValues = new IwTArray<double>();
    }
}
