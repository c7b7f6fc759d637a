/*
 * Selects no end, the start, the end, or both ends of a curve.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.iwcurveend")]
public enum IwCurveEnd
{
    Neither,
    Start,
    End,
    Both
}
