/*
 * Three implicit curve kinds: line, arc and ellipse.
 */
namespace Teltazo.SolidsSharp.Core;

[PersistedEnum("psiw.solidsharp.core.implicitcurvetype")]
public enum ImplicitCurveType
{
    Line,
    Arc,
    Ellipse
}
